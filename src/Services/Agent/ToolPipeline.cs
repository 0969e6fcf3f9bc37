/*
 * Defines the stages a tool call passes through and the rules that pick which tools the model is
 * offered. ToolOutcome records one call's result. The two guards return refusal text, or null,
 * based on a predicate the caller supplies. PermissionInterceptor asks PermissionPolicy before
 * execution, keeps the decision detail, and words any denial by its cause. ToolResolver builds
 * each step's visible list: it restricts by scene and skills, applies each spec's condition,
 * permission, legacy status and tier, then ranks and caps the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 一次工具调用在接缝层面的结构化结果。
///
/// Content 保持为纯字符串；其余结构化字段给调用方做决策用（熔断、审计、截断提示）。
/// </summary>
public sealed record ToolOutcome(
    bool IsError,
    string Content,
    string? ErrorCode,
    long ElapsedMs,
    bool IsTruncated = false,
    IReadOnlyList<AiMessage>? AdditionalContexts = null,
    bool ConcludesTurn = false);

/// <summary>
/// 纯基础设施拦截器：熔断。无论谁调工具都成立。
/// </summary>
public sealed class CircuitBreakerGuard : IToolGuard
{
    /// <summary>
    /// Supplied by the caller; returning true for a tool name makes Check refuse that call.
    /// </summary>
    private readonly Func<string, bool> _isTripped;

    public CircuitBreakerGuard(Func<string, bool> isTripped)
        => _isTripped = isTripped ?? throw new ArgumentNullException(nameof(isTripped));

    /// <summary>
    /// Null means no objection. This guard checks the outer ToolName, not the inner name.
    /// </summary>
    public string? Check(ToolInvocation invocation)
        => _isTripped(invocation.ToolName) ? "该工具在本轮已熔断（连续失败），请改用替代方案" : null;
}

/// <summary>
/// 纯基础设施拦截器：技能白名单。无论谁调工具都成立。
/// 校验锚定内层名字（InnerToolName），dispatch 包装层不决定允许哪些工具。
/// </summary>
public sealed class SkillAllowlistGuard : IToolGuard
{
    private readonly Func<string, bool> _isAllowed;

    public SkillAllowlistGuard(Func<string, bool> isAllowed)
        => _isAllowed = isAllowed ?? throw new ArgumentNullException(nameof(isAllowed));

    public string? Check(ToolInvocation invocation)
    {
        // Falls back to the outer name when nothing was unwrapped, so direct calls are checked
        // under their own name.
        var innerToolName = invocation.InnerToolName ?? invocation.ToolName;
        return _isAllowed(innerToolName) ? null : $"工具 `{innerToolName}` 不在当前激活技能允许的范围内";
    }
}

/// <summary>
/// 权限拦截器：把 PermissionPolicy 接到工具执行管线上。
/// 有 prompter 时走异步授权（可请求用户提升权限），否则同步授权。
/// </summary>
public sealed class PermissionInterceptor : IToolInterceptor
{
    private readonly PermissionPolicy _policy;

    /// <summary>最近一次授权的决策详情。</summary>
    public PermissionDecisionDetail? LastDetail { get; private set; }
    /// <summary>
    /// When this is null, PreAsync never prompts and uses synchronous authorization instead.
    /// </summary>
    private readonly Func<PermissionRequest, Task<PermissionElevationChoice>>? _prompter;
    private readonly Func<PermissionDecisionDetail> _detailFactory;

    public PermissionInterceptor(
        PermissionPolicy policy,
        Func<PermissionRequest, Task<PermissionElevationChoice>>? prompter,
        Func<PermissionDecisionDetail>? detailFactory = null)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _prompter = prompter;
        _detailFactory = detailFactory ?? (() => new PermissionDecisionDetail());
    }

    public async Task<PreDecision> PreAsync(ToolInvocation invocation, CancellationToken ct)
    {
        // 安全语义锚定到内层名字：dispatch 包装层已解包，这里的 ToolName 未必是真实工具
        var toolName = invocation.InnerToolName ?? invocation.ToolName;
        // Arguments are unwrapped the same way as the name, so the policy sees the inner tool's
        // own arguments.
        var argumentsJson = invocation.InnerArgumentsJson ?? invocation.ArgumentsJson;

        var detail = _detailFactory();
        var outcome = _prompter != null
            ? await _policy.AuthorizeAsync(toolName, argumentsJson, _prompter, detail)
            : _policy.Authorize(toolName, argumentsJson, null, detail);
        // Overwritten on every call, whether allowed or denied, so it only reflects the latest
        // authorization.
        LastDetail = detail;

        if (outcome == PermissionOutcome.Allow)
        {
            return PreDecision.Allow() with { AuthNote = detail.GrantedBy };
        }

        // A sandbox denial is recognized only by an ordinal prefix match on BlockReason. Any other
        // non-empty reason gets the content-rule message.
        var isSandbox = detail.BlockReason?.StartsWith("沙箱隔离", StringComparison.Ordinal) == true;
        if (isSandbox)
        {
            // Only sandbox denials are written to the turn journal, tagged with the session, turn,
            // step and the policy's sandbox root.
            TurnJournal.Instance.Append(
                invocation.SessionId,
                invocation.Turn,
                invocation.Step,
                "permission/deny",
                new { tool = toolName, rule = "sandbox", reason = detail.BlockReason, sandboxRoot = _policy.SandboxRoot });
        }

        // 拒绝消息按原因区分：沙箱边界、内容安全规则、删除类工具、权限级别。
        var message = !string.IsNullOrWhiteSpace(detail.BlockReason)
            ? isSandbox
                ? $"⛔ `{toolName}` 被沙箱边界拒绝：{detail.BlockReason} 请把产物写到沙箱目录，或如实告知用户需要手动操作。"
                : $"⛔ `{toolName}` 被内容安全规则拒绝执行：{detail.BlockReason} 这不只是授权问题，用户批准也不会放行，请改用安全的做法或如实告知用户。"
            : toolName.StartsWith("fs_delete", StringComparison.OrdinalIgnoreCase)
                ? "⚠️ 文件删除需要用户手动操作。请告知用户需要删除的具体文件路径。"
                : $"工具 `{toolName}` 被权限策略拒绝（当前级别: {_policy.CurrentLevel}）。请告知用户手动操作。";

        // Any outcome other than Allow reaches this Deny. The fs_delete notice is used only when
        // BlockReason is blank, so a delete refused by a content rule gets the content-rule text
        // instead.
        return PreDecision.Deny(message);
    }

    /// <summary>
    /// Permission is settled before execution, so every outcome is accepted afterwards.
    /// </summary>
    public Task<PostDecision> PostAsync(ToolInvocation invocation, ToolOutcome outcome, CancellationToken ct)
        => Task.FromResult(PostDecision.Accept());
}

/// <summary>
/// 工具注册项：工具描述符与发给模型的工具定义。
/// </summary>
public sealed record ToolRegistration(ToolDescriptor Descriptor, ToolDefinition Definition);

/// <summary>
/// 单步解析上下文：每个工具按它声明可见条件，由解析器统一过滤。
/// </summary>
public sealed class ToolStepContext
{
    /// <summary>任务场景。null ⇒ 无场景收敛。</summary>
    public ToolCategory? Scene { get; init; }

    /// <summary>当前轮已用步数（按步数逐级暴露工具）。</summary>
    public int StepIndex { get; init; }

    /// <summary>当前轮次。</summary>
    public int TurnIndex { get; init; }

    /// <summary>本次用户消息命中的意图。</summary>
    public string[] Intents { get; init; } = Array.Empty<string>();

    /// <summary>当前已激活的技能 ID（绕过场景收敛：技能是用户显式表态）。</summary>
    public string[] ActiveSkills { get; init; } = Array.Empty<string>();

    /// <summary>当前权限级别 —— 工具级权限门控的数据源。
    /// 默认 WorkspaceWrite。</summary>
    public PermissionLevel Permission { get; init; } = PermissionLevel.WorkspaceWrite;

    /// <summary>模型名。空字符串表示未知模型。</summary>
    public string ModelId { get; init; } = "";
}

/// <summary>
/// 工具解析器：ToolSpec 集合按步骤上下文过滤、排序并按上限截断。
/// </summary>
public static class ToolResolver
{
    /// <summary>计算当次步骤的限制器。null 表示不限制（完整工具集）。</summary>
    public static ToolRestriction? ResolveRestriction(IToolCatalog catalog, ToolStepContext ctx)
    {
        // Stays empty when there is neither a scene nor an active skill.
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (ctx.Scene is { } scene)
            foreach (var s in catalog.All.Where(s => ToolExposureConfig.IsVisibleInScene(s.Id, scene)))
                allowed.Add(s.Id);

        // Skill tools are added on top of the scene's tools, so a skill can widen a scene but
        // never narrow it.
        if (ctx.ActiveSkills.Length > 0)
            allowed.UnionWith(catalog.NormalizeNames(ctx.ActiveSkills));

        // An empty set returns null, meaning no restriction. For example, a scene with no visible
        // tools and no skills leaves the whole catalog available.
        return allowed.Count > 0 ? ToolRestriction.AllowOnly(allowed) : null;
    }

    /// <summary>默认最大暴露工具数 45。可通过环境变量 LWT_MAX_VISIBLE_TOOLS 覆盖。</summary>
    private static int MaxVisibleTools =>
        int.TryParse(
            Environment.GetEnvironmentVariable("LWT_MAX_VISIBLE_TOOLS"),
            out var v) && v > 0
            ? v
            : 45;

    /// <summary>元工具：始终优先暴露，确保模型在找不到方向时仍有路可查。</summary>
    private static readonly HashSet<string> MetaTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "find_tools",
        "tool_describe",
        "tool_call",
        "skill",
        "ask_user",
        "tool_ask_user",
    };

    public static IReadOnlyList<ToolSpec> Resolve(IToolCatalog catalog, ToolStepContext ctx)
    {
        var restriction = ResolveRestriction(catalog, ctx);
        // A tool is dropped if the restriction rejects it, if its own When predicate fails for
        // this context, or if its MinPermission ranks above ctx.Permission by enum order.
        var candidates = catalog.All
            .Where(s => restriction is null || restriction.Allows(s.Id))
            .Where(s => s.When is null || s.When(ctx))
            .Where(s => (int)s.MinPermission <= (int)ctx.Permission)
            .ToList();

        if (!ToolLegacyMap.LegacyVisible)
            candidates = candidates.Where(s => !ToolLegacyMap.IsLegacy(s.Id)).ToList();

        // 系统工具默认隐藏，Scene == System 时保留。
        // LWT_STEP_TOOL_DISCLOSURE=1 时改为按步数逐级暴露。
        var stepDisclosure = string.Equals(
            Environment.GetEnvironmentVariable("LWT_STEP_TOOL_DISCLOSURE"),
            "1",
            StringComparison.OrdinalIgnoreCase);
        // In the default mode, System-tier tools appear only in the System scene, and every other
        // tier is kept.
        if (!stepDisclosure)
        {
            candidates = candidates
                .Where(s => s.Tier != ToolTier.System || (ctx.Scene is { } sceneForSys && sceneForSys == ToolCategory.System))
                .ToList();
        }
        else if (ctx.StepIndex <= 3)
        {
            var stepSkillIds = ctx.ActiveSkills.Length > 0
                ? catalog.NormalizeNames(ctx.ActiveSkills)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // For StepIndex 3 or below, the list keeps only Core tools, tools in the scene's
            // category, skill tools and meta tools.
            candidates = candidates
                .Where(s =>
                    s.Tier == ToolTier.Core
                    || (ctx.Scene is { } sc1 && s.Category == sc1)
                    || stepSkillIds.Contains(s.Id)
                    || MetaTools.Contains(s.Id))
                .ToList();
        }
        else if (ctx.StepIndex <= 6)
        {
            var stepSkillIds = ctx.ActiveSkills.Length > 0
                ? catalog.NormalizeNames(ctx.ActiveSkills)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // StepIndex 4 through 6 keeps the same set plus the Common tier.
            candidates = candidates
                .Where(s => s.Tier is ToolTier.Core or ToolTier.Common
                    || (ctx.Scene is { } sc && s.Category == sc)
                    || stepSkillIds.Contains(s.Id)
                    || MetaTools.Contains(s.Id))
                .ToList();
        }
        else
        {
            // Construction context: all tools up to MaxVisibleTools
            candidates = candidates
                .Where(s => s.Tier != ToolTier.System
                    || (ctx.Scene is { } scene && scene == ToolCategory.System))
                .ToList();
        }

        if (candidates.Count == 0)
        {
            // If the filters removed everything, Core and meta tools are taken from the whole
            // catalog. This bypasses the restriction, When, permission and legacy filters.
            candidates = catalog.All
                .Where(s => s.Tier == ToolTier.Core || MetaTools.Contains(s.Id))
                .ToList();
        }

        var skillIds = ctx.ActiveSkills.Length > 0
            ? catalog.NormalizeNames(ctx.ActiveSkills)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Tools are ordered meta first, then skill tools, then the scene's category, then tier
        // (Core, Common, Advanced, others), then id. The first MaxVisibleTools are kept. With the
        // default cap of 45 and 60 candidates, the 15 lowest-ranked are cut. A value for
        // LWT_MAX_VISIBLE_TOOLS that is not a positive integer leaves the cap at 45.
        var ranked = candidates
            .OrderByDescending(s => MetaTools.Contains(s.Id))
            .ThenByDescending(s => skillIds.Contains(s.Id))
            .ThenByDescending(s => ctx.Scene is { } scene && s.Category == scene)
            .ThenBy(s => s.Tier == ToolTier.Core ? 0 : s.Tier == ToolTier.Common ? 1 : s.Tier == ToolTier.Advanced ? 2 : 3)
            .ThenBy(s => s.Id, StringComparer.OrdinalIgnoreCase)
            .Take(MaxVisibleTools);

        return ranked.ToList();
    }
}
