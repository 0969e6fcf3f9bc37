/*
 * Assembles the agent's system prompt from a fixed list of sections, each with an id, scope,
 * priority, token budget, text and required flag. Build sorts the sections by priority. Under the
 * Slim profile it keeps only required sections whose scope fits the given scene. Compose joins the
 * section texts in priority order, and Report lists each section's budget and estimate. The
 * profile is read from the environment once, when the type initializes, so later changes to the
 * variable have no effect in the running process; callers can still pass a profile on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>Prompt 段目录。所有入口共享同一份排序和过滤规则。</summary>
public static class PromptCatalog
{
    /// <summary>环境变量 AP_PROMPT_PROFILE=slim 时启用精简 Prompt。</summary>
    public const string ProfileEnvVar = "AP_PROMPT_PROFILE";

    /// <summary>
    /// Fixed for the process lifetime because it is read in a static readonly initializer.
    /// </summary>
    private static readonly PromptProfile _activeProfile = ParseProfile(
        Environment.GetEnvironmentVariable(ProfileEnvVar));

    /// <summary>基于环境变量选择的静态 Profile；可通过 Build 的显式参数覆盖。</summary>
    public static PromptProfile ActiveProfile => _activeProfile;

    public static string ActiveProfileName => _activeProfile == PromptProfile.Slim ? "slim" : "full";

    /// <summary>构建按优先级排序的 Prompt 段列表；Slim 模式下只保留必需且命中场景的段。</summary>
    public static IReadOnlyList<PromptSection> Build(
        string? workspaceRules,
        PromptProfile? profile = null,
        PromptScene? scene = null)
    {
        // A null workspaceRules gives an empty workspace section instead of dropping it. Only the
        // suggestions section is not required, so Slim always leaves it out.
        var sections = new List<PromptSection>
        {
            new("task-flow", PromptScope.Global, 10, 1300, SystemPrompts.TaskPhaseRules, true),
            new("reasoning", PromptScope.Global, 20, 600, SystemPrompts.ReasoningRules, true),
            new("ambiguity", PromptScope.Global, 30, 500, SystemPrompts.AmbiguityRules, true),

            // 身份与工作区规则
            new("identity", PromptScope.Global, 40, 80, SystemPrompts.IdentityRule, true),
            new("workspace", PromptScope.Global, 50, 1500, workspaceRules ?? "", true),

            // 工具使用规则
            new("tool-rules.top", PromptScope.Global, 60, 500, SystemPrompts.ToolRulesTop, true),
            new("tool-rules.diagram", PromptScope.Diagram, 61, 220, SystemPrompts.ToolRulesDiagram, true),
            new("tool-rules.creation", PromptScope.Global, 62, 120, SystemPrompts.ToolRulesCreation, true),
            new("tool-rules.format", PromptScope.Format, 63, 700, SystemPrompts.ToolRulesFormat, true),
            new("tool-rules.inspection", PromptScope.Global, 64, 120, SystemPrompts.ToolRulesInspection, true),
            new("tool-rules.delivery", PromptScope.Global, 65, 200, SystemPrompts.ToolRulesDelivery, true),
            new("tool-rules.office", PromptScope.Format, 66, 300, SystemPrompts.ToolRulesOffice, true),
            new("tool-rules.fileops", PromptScope.Global, 67, 450, SystemPrompts.ToolRulesFileOps, true),
            new("tool-rules.data", PromptScope.Global, 68, 100, SystemPrompts.ToolRulesData, true),
            new("tool-rules.citation", PromptScope.Writing, 69, 250, SystemPrompts.CitationRule, true),
            new("tool-rules.discovery", PromptScope.Global, 70, 200, SystemPrompts.ToolRulesDiscovery, true),
            new("tool-rules.search", PromptScope.Writing, 71, 180, SystemPrompts.ToolRulesSearch, true),
            new("tool-rules.python", PromptScope.Global, 72, 220, SystemPrompts.ToolRulesPython, true),
            new("tool-rules.ban", PromptScope.Global, 73, 100, SystemPrompts.ToolRulesBan, true),

            new("output", PromptScope.Global, 80, 350, SystemPrompts.FlashGuidanceRules, true),
            new("suggestions", PromptScope.Global, 90, 100, SystemPrompts.SuggestionRules, false)
        };

        // List.Sort is not stable, so sections with equal priority could come out in any order,
        // but every priority here is distinct.
        sections.Sort((a, b) => a.Priority.CompareTo(b.Priority));

        // An explicit profile takes precedence over the environment value, and Full returns every
        // section, including those scoped to other scenes.
        if ((profile ?? _activeProfile) == PromptProfile.Slim)
        {
            sections = sections
                .Where(s => s.Required && IsIncludedInScene(s.Scope, scene))
                .ToList();
        }

        return sections;
    }

    /// <summary>
    /// Global sections are part of every scene. Example with scene Format under Slim: the Global
    /// sections stay along with tool-rules.format and tool-rules.office, while the diagram,
    /// citation and search rules are dropped.
    /// </summary>
    public static bool IsIncludedInScene(PromptScope scope, PromptScene? scene)
    {
        if (scope == PromptScope.Global) return true;
        // A null scene becomes the enum's default value, and any scene not matched below falls
        // back to including Writing-scoped sections only; Review also takes Writing sections, and
        // System takes no scoped sections.
        return scene.GetValueOrDefault() switch
        {
            PromptScene.Writing => scope is PromptScope.Writing or PromptScope.Review,
            PromptScene.Review => scope is PromptScope.Writing or PromptScope.Review,
            PromptScene.Format => scope == PromptScope.Format,
            PromptScene.Diagram => scope == PromptScope.Diagram,
            PromptScene.System => false,
            _ => scope == PromptScope.Writing
        };
    }

    /// <summary>将段列表连接为最终 system 内容。空输入返回空字符串。</summary>
    public static string Compose(IEnumerable<PromptSection> sections) =>
        sections == null ? "" : string.Concat(sections.OrderBy(s => s.Priority).Select(s => s.Text));

    /// <summary>使用完整 Profile 组合基础 Prompt。</summary>
    public static string BuildBasePrompt(string? workspaceRules) =>
        Compose(Build(workspaceRules, PromptProfile.Full));

    /// <summary>提供只读报告，列出各段的 token 预算与优先级。</summary>
    public static IReadOnlyList<PromptSectionReport> Report(IReadOnlyList<PromptSection> sections)
    {
        // Null input yields an empty report. Entries are ordered by priority and show each
        // section's EstimatedTokens next to its budget.
        if (sections == null) return Array.Empty<PromptSectionReport>();
        return sections
            .OrderBy(s => s.Priority)
            .Select(s => new PromptSectionReport(s.Id, s.Scope.ToString(), s.Priority, s.TokenBudget, s.EstimatedTokens))
            .ToList();
    }

    /// <summary>
    /// Surrounding whitespace is ignored and case does not matter, so " SLIM " selects Slim; null,
    /// unset or any other value selects Full.
    /// </summary>
    private static PromptProfile ParseProfile(string? raw) =>
        string.Equals(raw?.Trim(), "slim", StringComparison.OrdinalIgnoreCase)
            ? PromptProfile.Slim
            : PromptProfile.Full;
}
