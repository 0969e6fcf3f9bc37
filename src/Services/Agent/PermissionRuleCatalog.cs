/*
 * Builds the static permission catalog for agent tools. Exact levels come from
 * ToolDescriptorCatalog, and a short table of name prefixes adds broader levels; both are turned
 * into sorted default rules. FindConflicts checks the exact table against the prefix table, and
 * Snapshot renders the default rules as text. NormalizeToolName strips one tool_ prefix before
 * name checks such as RequiresContentScan. Static initializers run in declaration order, so
 * ToolLevels and Prefixes are already set when DefaultRules calls BuildDefaultRules; moving
 * DefaultRules above them would make it read unset tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Describes a tool whose exact level differs from the level of a prefix its name starts with, as
/// reported by FindConflicts.
/// </summary>
public sealed record PermissionRuleConflict(
    string ToolName,
    PermissionLevel ExactLevel,
    string Prefix,
    PermissionLevel PrefixLevel);

public static class PermissionRuleCatalog
{
    /// <summary>
    /// Keys compare ignoring case, so lookups ignore case too, and ToDictionary throws during type
    /// initialization if two descriptor Ids differ only in case.
    /// </summary>
    public static IReadOnlyDictionary<string, PermissionLevel> ToolLevels { get; } =
        ToolDescriptorCatalog.All.ToDictionary(d => d.Id, d => d.MinPermission, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each prefix covers any tool name that starts with it, and its rule uses the prefix followed
    /// by * as its pattern.
    /// </summary>
    public static IReadOnlyList<(string Prefix, PermissionLevel Level)> Prefixes { get; } = new[]
    {
        ("scholar_", PermissionLevel.WorkspaceWrite),
        ("mcp_", PermissionLevel.SystemAccess)
    };

    public static IReadOnlySet<string> NoSessionElevationTools { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "run_python" };

    public static IReadOnlyList<PermissionRule> DefaultRules { get; } = BuildDefaultRules();

    private static IReadOnlyList<PermissionRule> BuildDefaultRules()
    {
        var rules = new List<PermissionRule>();
        foreach (var entry in ToolLevels)
        {
            // The exact: and prefix: Id prefixes keep the two kinds of rule Ids apart, and content
            // scanning is set for any key that normalizes to run_python.
            rules.Add(new PermissionRule(
                Id: "exact:" + entry.Key,
                ToolPattern: entry.Key,
                Level: entry.Value,
                Source: PermissionRuleSource.Exact,
                Reason: "工具默认登记",
                RequiresContentScan: RequiresContentScan(entry.Key)));
        }

        foreach (var (prefix, level) in Prefixes)
        {
            // Prefix rules leave RequiresContentScan at its default of false.
            rules.Add(new PermissionRule(
                Id: "prefix:" + prefix,
                ToolPattern: prefix + "*",
                Level: level,
                Source: PermissionRuleSource.Prefix,
                Reason: "匹配前缀规则"));
        }

        // 按来源排序；同源内按 ID 排序。
        return rules
            .OrderBy(r => r.Source)
            .ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Example: tool_run_python and RUN_PYTHON both return true, because the name is normalized
    /// first and compared ignoring case, while null or blank input normalizes to an empty string
    /// and returns false.
    /// </summary>
    public static bool RequiresContentScan(string toolName) =>
        NormalizeToolName(toolName).Equals("run_python", StringComparison.OrdinalIgnoreCase);

    /// <summary>检测前缀规则与精确规则是否有冲突。</summary>
    public static IReadOnlyList<PermissionRuleConflict> FindConflicts()
    {
        // A tool can match several prefixes and yields one conflict for each prefix whose level
        // differs. For example, a tool scholar_x registered at SystemAccess conflicts with
        // scholar_ at WorkspaceWrite, and a tool at the same level as its prefix yields nothing.
        var conflicts = new List<PermissionRuleConflict>();
        foreach (var exact in ToolLevels)
        {
            foreach (var (prefix, prefixLevel) in Prefixes)
            {
                if (!exact.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                if (exact.Value != prefixLevel)
                    conflicts.Add(new PermissionRuleConflict(exact.Key, exact.Value, prefix, prefixLevel));
            }
        }
        return conflicts;
    }

    /// <summary>默认规则的文本快照。</summary>
    public static string Snapshot() => string.Join("\n",
        DefaultRules.Select(r => $"{r.Source}|{r.ToolPattern}|{r.Level}|{r.Reason}" + (r.RequiresContentScan ? "|scan" : "")));

    /// <summary>统一工具名规范化：去掉 tool_ 前缀（tool_call 除外）。</summary>
    public static string NormalizeToolName(string toolName)
    {
        // Null, empty or whitespace names give an empty string instead of throwing.
        if (string.IsNullOrWhiteSpace(toolName)) return "";
        // 只剥离一层前缀，避免 "tool_tool_read_file" 被错误规范化。
        if (toolName.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) &&
            !toolName.Equals("tool_call", StringComparison.OrdinalIgnoreCase))
            return toolName[5..];
        return toolName;
    }

    /// <summary>
    /// Maps each rule source to a lowercase token, and any value outside the listed members yields
    /// unknown.
    /// </summary>
    public static string SourceToken(PermissionRuleSource source) => source switch
    {
        PermissionRuleSource.Instance => "instance",
        PermissionRuleSource.Action => "action",
        PermissionRuleSource.DynamicPath => "dynamic",
        PermissionRuleSource.Catalog => "catalog",
        PermissionRuleSource.Exact => "exact",
        PermissionRuleSource.Prefix => "prefix",
        PermissionRuleSource.Inference => "inference",
        _ => "unknown"
    };
}
