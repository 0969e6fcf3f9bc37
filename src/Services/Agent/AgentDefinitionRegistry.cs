/*
 * Describes the kinds of sub-agent that can be spawned and looks them up by name. AgentDefinition
 * carries a tool whitelist, a permission cap, a model, a tool-choice flag and two budgets. Its
 * SelectTools filters the full tool list, and PickBudget chooses the short or long budget by task
 * length. AgentDefinitionRegistry is a singleton whose private constructor registers the built-in
 * types, and Resolve falls back to general-purpose for blank or unknown names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>子 Agent 的迭代与 token 预算。</summary>
public sealed record AgentBudget(int MaxIterations, int MaxBudgetTokens, int CompactTokenThreshold, int ResumeTokenThreshold);

/// <summary>
/// 子 Agent 类型定义（agent / agent_parallel 的 subagent_type）：工具白名单、权限上限、模型、预算。
/// </summary>
public sealed class AgentDefinition
{
    /// <summary>
    /// Registry key, matched ignoring case; registering the same type again replaces the earlier
    /// definition.
    /// </summary>
    public required string Type { get; init; }
    public string Description { get; init; } = "";
    /// <summary>允许的工具名；null 表示全部工具。</summary>
    public IReadOnlyCollection<string>? AllowedTools { get; init; }
    /// <summary>权限上限；null 表示沿用父级。</summary>
    public PermissionLevel? PermissionCap { get; init; }
    public string Model { get; init; } = "";
    public bool ForceToolChoice { get; init; }
    /// <summary>短任务预算。</summary>
    public AgentBudget Budget { get; init; } = new(10, 200_000, 60_000, 120_000);
    /// <summary>长任务（任务描述较长）预算。</summary>
    public AgentBudget LongBudget { get; init; } = new(20, 400_000, 80_000, 160_000);

    /// <summary>任务描述超过该字符数时用 LongBudget。</summary>
    public const int LongTaskChars = 600;

    public List<ToolDefinition> SelectTools(IEnumerable<ToolDefinition> allTools)
    {
        // A null whitelist returns every tool unchanged.
        if (AllowedTools == null) return allTools.ToList();
        var allowed = new HashSet<string>(AllowedTools, StringComparer.OrdinalIgnoreCase);
        return allTools.Where(t =>
        {
            var name = t.Function?.Name ?? "";
            // Strips exactly the five characters of a leading tool_ prefix, so a tool named
            // tool_fs_read passes when fs_read is allowed; either form matches, ignoring case.
            var bare = name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) ? name[5..] : name;
            return allowed.Contains(name) || allowed.Contains(bare);
        }).ToList();
    }

    /// <summary>
    /// Strictly greater: a 600-character task keeps the short budget, while 601 characters switch
    /// to LongBudget.
    /// </summary>
    public AgentBudget PickBudget(int taskChars) => taskChars > LongTaskChars ? LongBudget : Budget;

    /// <summary>调用方显式给出的迭代数优先（>0），否则用预算默认值。</summary>
    public static int ResolveMaxIterations(int requested, AgentBudget budget)
        => requested > 0 ? requested : budget.MaxIterations;
}

/// <summary>内置子 Agent 类型表。未知类型回退 general-purpose。</summary>
public sealed class AgentDefinitionRegistry
{
    public static AgentDefinitionRegistry Instance { get; } = new();

    public const string DefaultType = "general-purpose";

    private readonly Dictionary<string, AgentDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    private AgentDefinitionRegistry()
    {
        string[] search = { "search", "scholar_search", "web_fetch", "kb_search", "search_kb", "hybrid_search", "recall_memory", "fs_read", "fs_ls", "fs_glob", "fs_grep" };
        // Must stay registered, because Resolve indexes DefaultType directly and would throw if it
        // were absent.
        Register(new AgentDefinition { Type = DefaultType, Description = "通用子任务" });
        Register(new AgentDefinition
        {
            Type = "searcher", Description = "检索资料并汇总发现",
            AllowedTools = search, PermissionCap = PermissionLevel.ReadOnly,
            Budget = new(6, 120_000, 50_000, 100_000), LongBudget = new(10, 200_000, 60_000, 120_000)
        });
        Register(new AgentDefinition
        {
            Type = "scholar_search", Description = "学术文献检索",
            AllowedTools = search, PermissionCap = PermissionLevel.ReadOnly, ForceToolChoice = true,
            Budget = new(6, 120_000, 50_000, 100_000), LongBudget = new(10, 200_000, 60_000, 120_000)
        });
        Register(new AgentDefinition
        {
            Type = "research_plan", Description = "制定研究/写作计划",
            AllowedTools = search.Concat(new[] { "todo_write", "fs_write" }).ToArray(), PermissionCap = PermissionLevel.WorkspaceWrite
        });
        // No AllowedTools, so paper_writer and paper_reviewer get every tool, limited only by
        // their permission caps.
        Register(new AgentDefinition { Type = "paper_writer", Description = "撰写论文章节", PermissionCap = PermissionLevel.WorkspaceWrite });
        Register(new AgentDefinition
        {
            Type = "paper_reviewer", Description = "审阅论文并给出修改意见",
            PermissionCap = PermissionLevel.ReadOnly
        });
        Register(new AgentDefinition
        {
            Type = "drawio", Description = "绘制/修改 draw.io 图表",
            AllowedTools = new[] { "diagram", "display_diagram", "edit_diagram", "fs_read", "fs_write" },
            PermissionCap = PermissionLevel.WorkspaceWrite
        });
    }

    /// <summary>
    /// Uses the indexer, so a later call overwrites a built-in entry of the same type,
    /// general-purpose included.
    /// </summary>
    public void Register(AgentDefinition definition) => _definitions[definition.Type] = definition;

    public IReadOnlyCollection<AgentDefinition> All => _definitions.Values;

    public AgentDefinition Resolve(string? type)
    {
        // The name is trimmed and compared ignoring case, so " Searcher " resolves to searcher.
        if (!string.IsNullOrWhiteSpace(type) && _definitions.TryGetValue(type.Trim(), out var def)) return def;
        return _definitions[DefaultType];
    }
}
