using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 单个 MCP Server 配置（支持 stdio 和 http 两种传输协议）
    /// </summary>
    public class McpServerConfig
    {
        /// <summary>启动命令（如 "npx"、"uvx"、"python"），stdio 模式使用</summary>
        public string? Command { get; set; }

        /// <summary>启动参数</summary>
        public string[]? Args { get; set; }

        /// <summary>环境变量</summary>
        public Dictionary<string, string>? Env { get; set; }

        /// <summary>服务 URL（如 "http://127.0.0.1:3001/rpc"），http 模式使用</summary>
        public string? Url { get; set; }

        public string? Description { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>
    /// MCP 配置根对象：单一数据源，持有 mcpServers 字典。
    /// </summary>
    public class ThirdPartyMcpConfigs
    {
        /// <summary>MCP 服务器配置字典（key=服务器名称，value=配置）</summary>
        public Dictionary<string, McpServerConfig> Servers { get; set; } = new();

        private static string FilePath => DataDirConfig.GetPath("mcp_configs.json");

        /// <summary>Set when the file exists but could not be read, so that Save does not write over it.</summary>
        private bool _unreadable;

        /// <summary>配置变更事件（保存后触发，订阅者可在主线程重新初始化连接）</summary>
        public static event Action? OnConfigChanged;

        /// <summary>
        /// 从 JSON 文件加载配置。文件不存在时返回空配置。
        /// A file that exists but cannot be read or parsed also gives an empty config, which Save
        /// will not write.
        /// </summary>
        public static ThirdPartyMcpConfigs Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    string json = File.ReadAllText(FilePath);
                    // Default options bind the property name Servers, not mcpServers. Standard
                    // .mcp.json text goes through ImportFromMcpJson instead.
                    var config = JsonSerializer.Deserialize<ThirdPartyMcpConfigs>(json);
                    return config ?? new ThirdPartyMcpConfigs();
                }
            }
            catch { return new ThirdPartyMcpConfigs { _unreadable = true }; }
            return new ThirdPartyMcpConfigs();
        }

        /// <summary>
        /// 保存配置到 JSON 文件并触发变更事件
        /// </summary>
        public void Save()
        {
            try
            {
                if (_unreadable) return;
                string dir = Path.GetDirectoryName(FilePath)!;
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(FilePath, json);
                // Raised only after a successful write. A failed save, or one refused because the
                // file could not be read, is swallowed and raises nothing.
                OnConfigChanged?.Invoke();
            }
            catch { }
        }

        /// <summary>
        /// 从标准 .mcp.json 格式导入服务器（合并模式，不删除已有服务器）
        /// </summary>
        public void ImportFromMcpJson(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json);
                // A root that is not an object throws here and is caught, so nothing is imported.
                // Servers read before a later failure stay added, and a name already present is
                // overwritten. Nothing is saved or announced, so Save must be called afterwards.
                if (doc.RootElement.TryGetProperty("mcpServers", out var servers))
                {
                    foreach (var prop in servers.EnumerateObject())
                    {
                        var server = JsonSerializer.Deserialize<McpServerConfig>(prop.Value.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (server != null)
                            Servers[prop.Name] = server;
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// MCP 工作目录运行时配置：持久化用户为 MCP 默认工作目录选择的路径。
    /// 默认值（未配置时）指向数据目录下的 workspace 子目录。
    /// </summary>
    public class WorkspaceConfig
    {
        /// <summary>自定义工作目录路径（空表示未配置，将回退到默认）</summary>
        public string FolderPath { get; set; } = "";

        /// <summary>最后选择工作目录的时间（用于 UI 诊断显示）</summary>
        public DateTime LastSet { get; set; }

        private static string ConfigPath => DataDirConfig.GetPath("workspace_config.json");

        /// <summary>
        /// 兜底目录：数据目录下的 workspace 子目录。当前进程未配置时所有 MCP 连接使用此路径。
        /// </summary>
        private static string DefaultPath => DataDirConfig.GetPath("workspace");

        /// <summary>
        /// 加载配置，文件不存在时返回默认值（兜底目录，确保数据可预期落盘）。
        /// </summary>
        public static WorkspaceConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    string json = File.ReadAllText(ConfigPath);
                    var config = JsonSerializer.Deserialize<WorkspaceConfig>(json);
                    return config ?? new WorkspaceConfig();
                }
            }
            catch { }
            // DefaultPath is filled in only when the file is missing or cannot be read; a saved
            // config keeps its own FolderPath, even when empty. IsConfigured compares against
            // DefaultPath, so this fallback counts as not configured.
            return new WorkspaceConfig { FolderPath = DefaultPath };
        }

        /// <summary>
        /// 保存到 JSON 文件
        /// </summary>
        public void Save()
        {
            try
            {
                string? dir = Path.GetDirectoryName(ConfigPath);
                if (dir != null) Directory.CreateDirectory(dir);
                // Written without indentation, unlike the other config files.
                string json = JsonSerializer.Serialize(this);
                File.WriteAllText(ConfigPath, json);
            }
            catch { }
        }

        /// <summary>
        /// 获取有效的工作目录路径：已配置则返回用户路径，否则返回兜底目录。
        /// 兜底目录会被自动创建（确保 MCP 连接数据可预期落盘）。
        /// </summary>
        public string GetEffectivePath()
        {
            // The user path is created as well as the fallback. A creation failure is ignored and
            // the path is still returned.
            string effective = string.IsNullOrWhiteSpace(FolderPath) ? DefaultPath : FolderPath;
            // 兜底目录必须存在，否则 MCP SDK 在监控文件系统时若目录不存在可能抛异常
            try { Directory.CreateDirectory(effective); } catch { }
            return effective;
        }

        /// <summary>
        /// 当前是否使用用户自定义路径（false 表示走兜底目录）
        /// </summary>
        public bool IsConfigured => !string.IsNullOrWhiteSpace(FolderPath) && FolderPath != DefaultPath;
    }
}
