/*
 * Shared vocabulary for the agent's tool pipeline: enums that classify tools by scene, exposure
 * tier, source and concurrency, enums for permission-rule origin and interceptor decisions, and
 * the guard, interceptor, catalog and hook contracts that tool execution and prompt building
 * program against.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>工具所属场景（系统提示词与工具曝光按场景过滤）。</summary>
public enum ToolCategory
{
    /// <summary>
    /// General is the zero member, so a ToolCategory that is never assigned counts as General.
    /// </summary>
    General,
    Writing,
    Review,
    Format,
    Diagram,
    System
}

/// <summary>工具曝光层级：Core 始终下发，其余按需发现。</summary>
public enum ToolTier
{
    /// <summary>
    /// Core is the zero member, so an unassigned tier counts as always sent.
    /// </summary>
    Core,
    Common,
    Advanced,
    System
}

/// <summary>工具来源。</summary>
public enum ToolSource
{
    FirstParty,
    Internal,
    McpExternal
}

/// <summary>工具并发类别（见 ToolConcurrencyPolicy）。</summary>
public enum ToolConcurrency
{
    ParallelSafe,
    Serial,
    Exclusive
}

/// <summary>权限规则的来源，按 PermissionPolicy 的解析顺序排列。</summary>
public enum PermissionRuleSource
{
    /// <summary>
    /// Members are declared in resolution order, so their numeric values also run in that order.
    /// </summary>
    Instance,
    Action,
    DynamicPath,
    Catalog,
    Exact,
    Prefix,
    Inference
}

/// <summary>
/// The decision an interceptor returns before a tool runs.
/// </summary>
public enum PreDecisionKind
{
    Allow,
    Deny
}

/// <summary>
/// The decision an interceptor returns after a tool runs, given the tool's outcome.
/// </summary>
public enum PostDecisionKind
{
    Accept,
    Block,
    Replace
}

/// <summary>同步安全守卫：返回非空文本即拒绝该调用。</summary>
public interface IToolGuard
{
    /// <summary>
    /// A null result lets the invocation continue.
    /// </summary>
    string? Check(ToolInvocation invocation);
}

/// <summary>工具执行前后的拦截器。</summary>
public interface IToolInterceptor
{
    Task<PreDecision> PreAsync(ToolInvocation invocation, CancellationToken ct);
    Task<PostDecision> PostAsync(ToolInvocation invocation, ToolOutcome outcome, CancellationToken ct);
}

/// <summary>工具目录：全部工具、按 id/别名解析、名字归一化。</summary>
public interface IToolCatalog
{
    IReadOnlyList<ToolSpec> All { get; }
    ToolSpec? Resolve(string? idOrAlias);
    /// <summary>
    /// Returns a set, so duplicate or aliased names collapse to one entry.
    /// </summary>
    HashSet<string> NormalizeNames(IEnumerable<string> names);
}

/// <summary>HookRunner 挂载的钩子。</summary>
public interface IHook
{
    /// <summary>
    /// output and isError default to null and false, so the same hook can be called before a tool
    /// runs, with only the name and input.
    /// </summary>
    HookResult Execute(string toolName, string input, string? output = null, bool isError = false);
}

/// <summary>Prompt 段的作用范围。</summary>
public enum PromptScope
{
    /// <summary>
    /// Global is the zero member, so an unassigned scope applies to all scenes.
    /// </summary>
    Global,
    Writing,
    Review,
    Format,
    Diagram
}

/// <summary>本轮对话的 Prompt 场景；零值 General。</summary>
public enum PromptScene
{
    General,
    Writing,
    Review,
    Format,
    Diagram,
    System
}

/// <summary>Prompt 规模：Full 全量，Slim 只保留必需段。</summary>
public enum PromptProfile
{
    /// <summary>
    /// Full is the zero member, so the full prompt is used unless Slim is chosen.
    /// </summary>
    Full,
    Slim
}
