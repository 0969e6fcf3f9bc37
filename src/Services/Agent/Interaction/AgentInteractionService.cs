/*
 * Routes blocking agent interactions to handlers that the UI registers, through one process-wide
 * instance. There are three kinds: questions, single reviews and batch reviews. Each public call
 * returns its fallback at once when no handler is registered. Otherwise it takes the one-slot
 * gate, sets CurrentState, runs the handler through GuardAsync, and in finally restores Idle and
 * releases the gate, even when the handler throws. GuardAsync returns the same fallback when the
 * session is unattended or the ten-minute wait runs out, so callers get a result instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Agent.Interaction;

/// <summary>
/// Agent 交互服务。UI 层通过 RegisterHandlers 注入实际处理器，
/// 本服务只负责派发、串行化与超时兜底。
/// </summary>
public class AgentInteractionService : IInteractionHandler
{
    private static AgentInteractionService? _instance;
    private static readonly object _lock = new();

    private AskQuestionHandler? _askHandler;
    private OpenReviewPageHandler? _reviewHandler;
    private OpenBatchReviewHandler? _batchReviewHandler;

    // 提问/审核是阻塞式、人机交互点；并发调用会让两个弹窗叠加抢焦点、结果归属错乱。
    // 用信号量串行化所有交互——同一时间只放行一个提问/审核，后来的排队等前一个完成。
    private readonly System.Threading.SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// 交互等待上限。人有可能去开会/睡觉，不能让工具线程无限挂死：
    /// 超时后按「交互被取消」语义放行，由调用方按默认/拒绝处理。
    /// </summary>
    private static readonly TimeSpan InteractionTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 无人值守时直接返回兜底值，不阻塞工具线程（定时任务借此跳过所有弹窗）。
    /// 有人时用超时防护等一个上限——人正常几分钟内响应，10 分钟仍无回应便放行兜底。
    /// </summary>
    private async Task<TResult> GuardAsync<TResult>(Func<Task<TResult>> call, TResult fallback, string what)
    {
        if (AcademicPaperAssistant.Services.Infrastructure.SessionContext.CurrentUnattended)
        {
            System.Diagnostics.Debug.WriteLine($"[AgentInteraction] 无人值守跳过{what}");
            return fallback;
        }
        try
        {
            // WaitAsync only stops waiting. The handler's task is not cancelled and may still
            // complete after the fallback has been returned and the gate released.
            return await call().WaitAsync(InteractionTimeout);
        }
        catch (TimeoutException)
        {
            System.Diagnostics.Debug.WriteLine($"[AgentInteraction] {what}等待超时，按兜底放行");
            return fallback;
        }
    }

    public static AgentInteractionService Instance
    {
        // The instance is created lazily on first access, and the lock stops concurrent first
        // reads from building two instances.
        get { lock (_lock) { _instance ??= new(); return _instance; } }
    }

    public InteractionState CurrentState { get; private set; } = InteractionState.Idle;

    /// <summary>
    /// IsBusy is true only while one call holds the gate. Callers still queued on the gate leave
    /// the state at Idle.
    /// </summary>
    public bool IsBusy => CurrentState != InteractionState.Idle;

    public void RegisterHandlers(AskQuestionHandler askHandler, OpenReviewPageHandler reviewHandler)
    {
        _askHandler = askHandler;
        _reviewHandler = reviewHandler;
    }

    public async Task<QuestionResult> AskQuestionAsync(QuestionRequest request)
    {
        // With no registered handler, this returns the unconfirmed default at once, without taking
        // the gate or changing CurrentState.
        if (_askHandler == null)
            return new QuestionResult { Confirmed = false, SelectedOption = request.DefaultOption };
        await _gate.WaitAsync();
        CurrentState = InteractionState.WaitingForAnswer;
        try
        {
            // The delegate is read once into a local after the gate is taken, and GuardAsync
            // invokes that copy.
            var handler = _askHandler;
            return await GuardAsync(() => handler(request),
                new QuestionResult { Confirmed = false, SelectedOption = request.DefaultOption },
                "ask_user 提问");
        }
        finally
        {
            CurrentState = InteractionState.Idle;
            _gate.Release();
        }
    }

    public async Task<ReviewPageResult> OpenReviewPageAsync(ReviewPageRequest request)
    {
        if (_reviewHandler == null)
            return new ReviewPageResult { Confirmed = false };
        await _gate.WaitAsync();
        CurrentState = InteractionState.WaitingForReview;
        try
        {
            var handler = _reviewHandler;
            return await GuardAsync(() => handler(request), new ReviewPageResult { Confirmed = false }, "审核页");
        }
        finally
        {
            CurrentState = InteractionState.Idle;
            _gate.Release();
        }
    }

    public void RegisterBatchReviewHandler(OpenBatchReviewHandler handler) => _batchReviewHandler = handler;

    public async Task<BatchReviewPageResult> OpenBatchReviewPageAsync(List<PendingDiagramEntry> entries)
    {
        // Without a handler, each entry gets its own unconfirmed result, so IndividualResults
        // stays index-aligned with entries.
        if (_batchReviewHandler == null)
            return new BatchReviewPageResult
            {
                IndividualResults = entries.Select(_ => new ReviewPageResult { Confirmed = false }).ToList(),
            };
        await _gate.WaitAsync();
        CurrentState = InteractionState.WaitingForReview;
        try
        {
            var handler = _batchReviewHandler;
            return await GuardAsync(() => handler(entries),
                new BatchReviewPageResult
                {
                    IndividualResults = entries.Select(_ => new ReviewPageResult { Confirmed = false }).ToList(),
                }, "批量审核页");
        }
        finally
        {
            CurrentState = InteractionState.Idle;
            _gate.Release();
        }
    }
}
