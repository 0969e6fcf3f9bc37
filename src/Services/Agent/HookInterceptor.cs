/*
 * Adapts HookRunner to the tool interceptor seam. Before a call it runs the PreToolUse hook on the
 * tool name and arguments. After a call it runs PostToolUse with the output and error flag added.
 * A denial becomes Deny or Block carrying the hook's message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 钩子拦截器：把 HookRunner 两个事件接到工具生命周期接缝上。
/// 语义对齐 Claude Code（公开合约，只抄约定）：PreToolUse 阻断 → 模型这轮就看到；
/// PostToolUse 阻断 → 模型立刻重审输出。
/// </summary>
public sealed class HookInterceptor : IToolInterceptor
{
    private readonly HookRunner _runner;

    public HookInterceptor(HookRunner runner)
    {
        // A null runner fails at construction, so both hook methods can call it without checks.
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    public Task<PreDecision> PreAsync(ToolInvocation invocation, CancellationToken ct)
    {
        var result = _runner.RunPreToolUse(
            invocation.ToolName,
            invocation.ArgumentsJson);
        // The hook runs synchronously, and its result is wrapped in an already-completed task.
        return Task.FromResult(
            result.Denied ? PreDecision.Deny(result.Message) : PreDecision.Allow());
    }

    public Task<PostDecision> PostAsync(ToolInvocation invocation, ToolOutcome outcome, CancellationToken ct)
    {
        var result = _runner.RunPostToolUse(
            invocation.ToolName,
            invocation.ArgumentsJson,
            outcome.Content,
            outcome.IsError);
        return Task.FromResult(
            result.Denied ? PostDecision.Block(result.Message) : PostDecision.Accept());
    }
}
