/*
 * Data shapes for skills. SkillDefinition is a flat skill that supplies a system prompt and an
 * optional tool whitelist. AgentSkillManifest holds the YAML header of a skill folder's SKILL.md,
 * with the Markdown body attached separately. AgentSkillInfo ties a manifest to its install
 * folder, the dependency scan results and the install state. The two enums track dependency checks
 * and installation progress.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// JSON 平铺型技能（skills/*.json 与内置技能）：激活后把 SystemPrompt 注入对话，AllowedTools 限定可用工具
/// </summary>
public class SkillDefinition
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string SystemPrompt { get; set; } = "";
    /// <summary>允许使用的工具名；null = 不限制</summary>
    public string[]? AllowedTools { get; set; }
    public bool IsBuiltIn { get; set; }
}

/// <summary>
/// SKILL.md 的 YAML 头（下划线命名：display_name、allowed_tools、mcp_command …）加 Markdown 主体
/// </summary>
public class AgentSkillManifest
{
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? Description { get; set; }
    public string? Version { get; set; }
    public string[]? AllowedTools { get; set; }
    /// <summary>技能自带的 MCP 服务启动命令</summary>
    public string? McpCommand { get; set; }
    /// <summary>声明的目录内容 SHA-256（SkillIntegrity 校验）</summary>
    public string? Sha256 { get; set; }
    public string? Publisher { get; set; }
    public string? Signature { get; set; }
    public SkillCapabilities? Capabilities { get; set; }

    /// <summary>SKILL.md 中 YAML 头之后的正文，解析后另行赋值</summary>
    [YamlIgnore]
    public string? BodyMarkdown { get; set; }
}

/// <summary>依赖检测/安装状态</summary>
public enum DependencyState
{
    /// <summary>
    /// First member, so every DependencyState field starts as NotChecked until something assigns
    /// it.
    /// </summary>
    NotChecked,
    Checking,
    NotRequired,
    Missing,
    Installing,
    Installed,
    Failed
}

/// <summary>技能安装状态</summary>
public enum SkillInstallState
{
    /// <summary>
    /// Default value, so a new AgentSkillInfo reads as not installed.
    /// </summary>
    NotInstalled,
    Installing,
    PartialInstalled,
    Installed
}

/// <summary>技能目录扫描出的依赖及各自状态</summary>
public class SkillDependencies
{
    public List<string> PythonRequirementsFiles { get; set; } = new();
    public List<string> NodePackageJsonPaths { get; set; } = new();
    public List<string> SystemTools { get; set; } = new();
    public List<string> MissingPythonPackages { get; set; } = new();
    public List<string> MissingNodeModules { get; set; } = new();
    public bool RequiresNodeJs { get; set; }
    public bool RequiresPlaywright { get; set; }
    public DependencyState PythonState { get; set; }
    public DependencyState NodeState { get; set; }
    public DependencyState PlaywrightState { get; set; }
}

/// <summary>目录型技能（AgentSkills/&lt;name&gt;/SKILL.md）</summary>
public class AgentSkillInfo
{
    public AgentSkillManifest Manifest { get; set; } = new();
    public string InstallDir { get; set; } = "";
    public SkillDependencies Dependencies { get; set; } = new();
    public SkillInstallState InstallState { get; set; }
    /// <summary>
    /// A newly created record counts as enabled unless set otherwise.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public bool IsBuiltIn { get; set; }
    public DateTime? LastInstallTime { get; set; }
}
