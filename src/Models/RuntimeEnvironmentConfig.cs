/*
 * Persists the choice between bundled and custom Python and Node.js runtimes as JSON in the data
 * directory, and falls back to "builtin" for both when the file is absent or unreadable. Save
 * writes the file and then raises the static OnConfigChanged event so listeners can refresh.
 */
using System;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 运行时环境装配配置（Python/Node 内置 vs 自定义路径）
    /// </summary>
    public class RuntimeEnvironmentConfig
    {
        /// <summary>Python 来源：builtin（内置便携版）或 custom（自定义路径）</summary>
        public string PythonSource { get; set; } = "builtin";

        /// <summary>Node.js 来源：builtin（内置便携版）或 custom（自定义路径）</summary>
        public string NodeSource { get; set; } = "builtin";

        /// <summary>
        /// The path is resolved through DataDirConfig on every access.
        /// </summary>
        private static string FilePath => DataDirConfig.GetPath("runtime_environment_config.json");

        /// <summary>加载配置（不存在时返回默认值）</summary>
        public static RuntimeEnvironmentConfig Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<RuntimeEnvironmentConfig>(File.ReadAllText(FilePath)) ?? new RuntimeEnvironmentConfig();
            }
            catch { }
            return new RuntimeEnvironmentConfig();
        }

        /// <summary>保存配置并触发 OnConfigChanged 事件</summary>
        public void Save()
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
                // The event fires only after a successful write; a failed write is swallowed and
                // raises nothing.
                OnConfigChanged?.Invoke();
            }
            catch { }
        }

        /// <summary>配置变更事件（UI 侧监听以刷新状态 chip）</summary>
        public static event Action? OnConfigChanged;
    }
}
