/*
 * Runs one tool call through guards, pre-interceptors, the tool body, post-interceptors and the
 * ToolCallJournal, and turns the body's result, cancellation or exception into a ToolOutcome.
 * ToolExecutionPipeline keeps process-wide guard and interceptor lists, filled by the Register
 * methods and copied under a lock for each call. ToolPipeline takes fixed lists at construction
 * and keeps checking apart from execution, so its callers must run CheckAsync before
 * ExecuteBodyAsync. In both, a journal entry is opened only after pre-checks pass, and elapsed
 * time covers the body alone.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 一次工具调用的描述：调用编号、工具名、参数、会话与轮次信息。
/// </summary>
public sealed record ToolInvocation(
    string CallId,
    string ParentCallId,
    string ToolName,
    string CanonicalToolId,
    string ArgumentsJson,
    string SessionId,
    int Turn,
    int Step,
    bool IsBatchMode = false,
    string? InnerToolName = null,
    string? InnerArgumentsJson = null);
public sealed record PreDecision(
    PreDecisionKind Kind,
    string? Reason = null,
    string? AuthNote = null)
{
    public static PreDecision Allow() => new(PreDecisionKind.Allow);
    public static PreDecision Deny(string reason) => new(PreDecisionKind.Deny, Reason: reason);
}
/// <summary>
/// Accept keeps the outcome, Block turns it into a BLOCKED error carrying Feedback, and Replace
/// swaps in Content while keeping the outcome's error state.
/// </summary>
public sealed record PostDecision(
    PostDecisionKind Kind,
    string? Content = null,
    string? Feedback = null)
{
    public static PostDecision Accept() => new(PostDecisionKind.Accept);
    public static PostDecision Block(string feedback) => new(PostDecisionKind.Block, Feedback: feedback);
    public static PostDecision Replace(string content) => new(PostDecisionKind.Replace, Content: content);
}

/// <summary>
/// 工具执行管线：
/// 安全守卫 → 前置拦截 → 执行体 → 后置拦截 → 执行日志
/// </summary>
public static class ToolExecutionPipeline
{
    /// <summary>
    /// ExecuteAsync never loops over the lists directly, only over copies taken under this lock, so
    /// a registration during a running call cannot disturb its loops.
    /// </summary>
    private static readonly object _lock = new();
    private static readonly List<IToolInterceptor> _interceptors = [];
    private static readonly List<IToolGuard> _guards = [];

    /// <summary>
    /// Null is ignored and duplicates are kept, so registering the same interceptor twice makes it
    /// run twice per call.
    /// </summary>
    public static void RegisterInterceptor(IToolInterceptor interceptor)
    {
        if (interceptor is null) return;
        lock (_lock) _interceptors.Add(interceptor);
    }

    public static void RegisterGuard(IToolGuard guard)
    {
        if (guard is null) return;
        lock (_lock) _guards.Add(guard);
    }

    /// <summary>包裹一次工具体执行。返回统一的 ToolOutcome，body 的异常/取消在这里被转成结构化结果而不是崩出。</summary>
    public static async Task<ToolOutcome> ExecuteAsync(
        ToolInvocation invocation,
        Func<CancellationToken, Task<string>> body,
        CancellationToken ct)
    {
        // 安全守卫
        foreach (var guard in SnapshotGuards())
        {
            // The first guard that returns a non-blank string wins and later guards are skipped.
            // The denial returns before Begin, so it leaves no journal entry and reports 0 ms.
            var deny = guard.Check(invocation);
            if (!string.IsNullOrWhiteSpace(deny))
                return new ToolOutcome(true, "已被安全策略拒绝：" + deny, "DENIED", 0, false);
        }

        // One snapshot serves both the pre and post phases, so an interceptor registered mid-call
        // gets neither phase.
        var interceptors = SnapshotInterceptors();

        // 前置拦截器
        foreach (var itc in interceptors)
        {
            var pre = await itc.PreAsync(invocation, ct);
            // Only Deny stops the call; any other pre kind lets it go on. Exceptions from guards
            // or PreAsync are outside the try and reach the caller.
            if (pre.Kind == PreDecisionKind.Deny)
                return new ToolOutcome(true, "已被拦截：" + pre.Reason, "DENIED", 0, false);
        }

        // 执行日志（经 ToolCallJournal 统一门面）
        var logId = ToolCallJournal.Begin(invocation.CallId, invocation.SessionId, invocation.Turn, invocation.Step,
                                          invocation.ToolName, invocation.CanonicalToolId, invocation.ArgumentsJson);
        // The watch stops right after the body, so post-interceptor time is excluded: a 120 ms
        // body followed by 30 ms of post work reports 120.
        var sw = Stopwatch.StartNew();

        try
        {
            var content = await body(ct);
            sw.Stop();

            var outcome = new ToolOutcome(IsError: false, Content: content, ErrorCode: null, ElapsedMs: sw.ElapsedMilliseconds);

            // 后置拦截
            foreach (var itc in interceptors)
            {
                // An exception or cancellation thrown here falls into the catch blocks, which turn
                // the outcome into EXCEPTION or CANCELLED.
                var post = await itc.PostAsync(invocation, outcome, ct);
                if (post.Kind == PostDecisionKind.Block)
                {
                    outcome = new ToolOutcome(true, post.Feedback ?? outcome.Content, "BLOCKED", sw.ElapsedMilliseconds, false);
                    // The loop continues after Block, so later interceptors receive the blocked
                    // outcome. A later Replace changes its Content but keeps IsError true and the
                    // BLOCKED code.
                    continue;
                }

                // A Replace with null Content is ignored.
                if (post.Kind == PostDecisionKind.Replace && post.Content is not null)
                {
                    outcome = outcome with { Content = post.Content };
                }
            }

            ToolCallJournal.End(logId, outcome.IsError, outcome.ErrorCode, outcome.Content, outcome.ElapsedMs);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException from the body or a post-interceptor is reported as
            // CANCELLED and not rethrown. The journal gets the same code and text that is
            // returned.
            sw.Stop();
            ToolCallJournal.End(logId, true, "CANCELLED", "工具执行被取消", sw.ElapsedMilliseconds);
            return new ToolOutcome(true, "工具执行被取消", "CANCELLED", sw.ElapsedMilliseconds, false);
        }
        catch (Exception ex)
        {
            sw.Stop();
            // Callers and the journal receive only ex.Message.
            ToolCallJournal.End(logId, true, "EXCEPTION", ex.Message, sw.ElapsedMilliseconds);
            return new ToolOutcome(true, ex.Message, "EXCEPTION", sw.ElapsedMilliseconds, false);
        }
    }

    private static List<IToolGuard> SnapshotGuards()
    {
        lock (_lock) return new List<IToolGuard>(_guards);
    }

    private static List<IToolInterceptor> SnapshotInterceptors()
    {
        lock (_lock) return new List<IToolInterceptor>(_interceptors);
    }
}

/// <summary>基于对象实例的管线。</summary>
public sealed class ToolPipeline
{
    private readonly List<IToolGuard> _guards;
    private readonly List<IToolInterceptor> _interceptors;

    /// <summary>
    /// The sequences are copied here, so later changes to the caller's collections do not affect
    /// this pipeline; null gives an empty stage.
    /// </summary>
    public ToolPipeline(IEnumerable<IToolGuard>? guards = null, IEnumerable<IToolInterceptor>? interceptors = null)
    {
        _guards = guards?.ToList() ?? [];
        _interceptors = interceptors?.ToList() ?? [];
    }

    /// <summary>
    /// Returns the first guard denial or the first non-Allow pre decision unchanged, so here any
    /// kind other than Allow stops the chain, not only Deny.
    /// </summary>
    public async Task<PreDecision> CheckAsync(ToolInvocation invocation, CancellationToken ct)
    {
        foreach (var guard in _guards)
        {
            var deny = guard.Check(invocation);
            if (!string.IsNullOrWhiteSpace(deny))
                return PreDecision.Deny(deny);
        }
        foreach (var itc in _interceptors)
        {
            var pre = await itc.PreAsync(invocation, ct);
            if (pre.Kind != PreDecisionKind.Allow) return pre;
        }
        return PreDecision.Allow();
    }

    /// <summary>
    /// Returns the first non-Accept decision and skips the remaining interceptors, which all see
    /// the same unmodified outcome.
    /// </summary>
    public async Task<PostDecision> PostAsync(ToolInvocation invocation, ToolOutcome outcome, CancellationToken ct)
    {
        foreach (var itc in _interceptors)
        {
            var post = await itc.PostAsync(invocation, outcome, ct);
            if (post.Kind != PostDecisionKind.Accept) return post;
        }
        return PostDecision.Accept();
    }

    /// <summary>执行带管线的工具体。</summary>
    public async Task<ToolOutcome> ExecuteBodyAsync(
        ToolInvocation invocation,
        Func<CancellationToken, Task<string>> body,
        CancellationToken ct)
    {
        // No guards or pre-interceptors run here; the caller has to call CheckAsync first.
        var logId = ToolCallJournal.Begin(invocation.CallId, invocation.SessionId, invocation.Turn, invocation.Step,
                                          invocation.ToolName, invocation.CanonicalToolId, invocation.ArgumentsJson);
        var sw = Stopwatch.StartNew();

        try
        {
            var content = await body(ct);
            sw.Stop();

            var outcome = new ToolOutcome(IsError: false, Content: content, ErrorCode: null, ElapsedMs: sw.ElapsedMilliseconds);

            // Only one post decision is applied. A Replace with null Content still ends the chain
            // but leaves the outcome unchanged.
            var post = await PostAsync(invocation, outcome, ct);
            if (post.Kind == PostDecisionKind.Block)
            {
                outcome = new ToolOutcome(true, post.Feedback ?? outcome.Content, "BLOCKED", sw.ElapsedMilliseconds, false);
            }
            else if (post.Kind == PostDecisionKind.Replace && post.Content is not null)
            {
                outcome = outcome with { Content = post.Content };
            }

            ToolCallJournal.End(logId, outcome.IsError, outcome.ErrorCode, outcome.Content, outcome.ElapsedMs);
            return outcome;
        }
        catch (OperationCanceledException)
        {
            sw.Stop();
            ToolCallJournal.End(logId, true, "CANCELLED", "工具执行被取消", sw.ElapsedMilliseconds);
            return new ToolOutcome(true, "工具执行被取消", "CANCELLED", sw.ElapsedMilliseconds, false);
        }
        catch (Exception ex)
        {
            sw.Stop();
            ToolCallJournal.End(logId, true, "EXCEPTION", ex.Message, sw.ElapsedMilliseconds);
            return new ToolOutcome(true, ex.Message, "EXCEPTION", sw.ElapsedMilliseconds, false);
        }
    }

    public IReadOnlyList<IToolInterceptor> Interceptors => _interceptors;
}
