/*
 * Holds agent tuning numbers in one process-wide instance backed by a JSON file in the data
 * directory. Instance loads the file on first access under a lock and caches the result. Load
 * returns defaults when the file is missing, unreadable or invalid, and Save writes indented JSON,
 * creating the directory first. Calling Load directly builds a new object and does not replace the
 * cached Instance.
 */
using System;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Agent 数值调优参数（迭代上限、Token 预算、压缩/续接阈值）。
/// 保存在数据目录的 agent_tuning.json，可手工编辑或用 config_get(key="set_...") 修改，下轮对话生效。
/// </summary>
public class AgentTuningConfig
{
    /// <summary>单轮最大迭代次数</summary>
    public int MaxIterations { get; set; } = 20;

    /// <summary>单轮累计 Token 预算</summary>
    public int MaxBudgetTokens { get; set; } = 600_000;

    /// <summary>超出预算时是否强制停止</summary>
    public bool HardBudgetStop { get; set; } = true;

    /// <summary>上下文压缩阈值（未知模型窗口时使用）</summary>
    public int CompactTokenThreshold { get; set; } = 100_000;

    /// <summary>AI 续接（会话恢复）阈值</summary>
    public int ResumeTokenThreshold { get; set; } = 250_000;

    /// <summary>显式压缩阈值；0 = 按模型上下文窗口自动计算</summary>
    public int CompactionThresholdTokens { get; set; }

    /// <summary>压缩后保留的 Token 数；0 = 自动</summary>
    public int CompactionRetainTokens { get; set; }

    private static readonly object _lock = new();
    private static AgentTuningConfig? _instance;

    private static string FilePath => DataDirConfig.GetPath("agent_tuning.json");

    /// <summary>当前配置（首次访问时从数据目录加载）</summary>
    public static AgentTuningConfig Instance
    {
        get
        {
            // The lock makes the first load happen once even when several threads ask at the same
            // time.
            lock (_lock) return _instance ??= Load();
        }
    }

    /// <summary>从数据目录加载（文件不存在或无效时返回默认值）</summary>
    public static AgentTuningConfig Load()
    {
        try
        {
            // A JSON literal null falls back to defaults; properties absent from the file keep
            // their initializer values.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AgentTuningConfig>(File.ReadAllText(FilePath)) ?? new AgentTuningConfig();
        }
        catch { }
        return new AgentTuningConfig();
    }

    /// <summary>保存到数据目录</summary>
    public void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
