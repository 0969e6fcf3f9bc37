/*
 * Gathers scripts into one buffer under a lock and runs each batch on the UI thread through the
 * injected delegate. A flag allows only one scheduled flush at a time. Streaming-related scripts
 * schedule it at once, and others after 50 ms. Each flush waits for the previous batch's dispatch
 * marker, so batches run in order. Every sixth flush pauses 100 ms, and scripts left in the buffer
 * trigger another flush after 10 ms.
 */
using System.Text;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// JS 调用批处理队列：以 50ms 窗口合并多次 InvokeJS，通过注入的脚本执行回调转发。
/// 高频事件（流式 token）走立即触发路径，其余延迟合并。
/// </summary>
public class ChatJsBatchQueue
{
    private readonly object _jsLock = new();
    private readonly StringBuilder _jsBatch = new();
    private int _jsFlushScheduled;
    private int _jsFlushCount;
    private Task _lastDispatch = Task.CompletedTask;
    private readonly Func<string, Task> _executeScriptAsync;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;

    public ChatJsBatchQueue(Func<string, Task> executeScriptAsync, System.Windows.Threading.Dispatcher dispatcher)
    {
        _executeScriptAsync = executeScriptAsync;
        _dispatcher = dispatcher;
    }

    public void InvokeJS(string script)
    {
        if (string.IsNullOrEmpty(script)) return;
        // The prefix only sets the delay of a flush that this call schedules. If a flush is
        // already pending, the script joins it with that flush's delay.
        bool isHighFreq = script.StartsWith("onStreamChunk") ||
                         script.StartsWith("onReasoningChunk") ||
                         script.StartsWith("onToolStatus") ||
                         script.StartsWith("onStreamDone") ||
                         script.StartsWith("onStreamSegmentBegin") ||
                         script.StartsWith("onTodoUpdated");
        lock (_jsLock)
        {
            _jsBatch.Append(script);
            // Adds a separator so concatenated scripts stay separate statements.
            if (!script.EndsWith(";")) _jsBatch.Append(';');
            if (Interlocked.CompareExchange(ref _jsFlushScheduled, 1, 0) == 0)
                _ = FlushJsBatchAsync(isHighFreq ? 0 : 50);
        }
    }

    private async Task FlushJsBatchAsync(int delayMs)
    {
        if (delayMs > 0)
            await Task.Delay(delayMs);

        string batch;
        Task previous = Task.CompletedTask;
        // Runs continuations asynchronously, so the next flush awaiting this marker does not
        // resume inside this method's finally block.
        var dispatched = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_jsLock)
        {
            batch = _jsBatch.ToString();
            _jsBatch.Clear();
            if (batch.Length > 0)
            {
                previous = _lastDispatch;
                _lastDispatch = dispatched.Task;
            }
            // Resetting the flag inside the lock lets any script appended after the swap schedule
            // its own flush.
            Interlocked.Exchange(ref _jsFlushScheduled, 0);
        }

        if (string.IsNullOrEmpty(batch)) return;
        try
        {
            await previous;
            var priority = delayMs == 0
                ? System.Windows.Threading.DispatcherPriority.Normal
                : System.Windows.Threading.DispatcherPriority.Background;
            await _dispatcher.InvokeAsync(async () => await _executeScriptAsync(batch), priority);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The marker is set even after a failed dispatch, so later batches are never left
            // waiting on it.
            dispatched.TrySetResult(true);
        }
        // The counter is shared by all flushes. The sixth increment resets it and inserts a 100 ms
        // pause.
        if (Interlocked.Increment(ref _jsFlushCount) > 5)
        {
            Interlocked.Exchange(ref _jsFlushCount, 0);
            await Task.Delay(100);
        }

        bool hasMore;
        lock (_jsLock) { hasMore = _jsBatch.Length > 0; }
        // A follow-up flush that finds the buffer already emptied returns without dispatching
        // anything.
        if (hasMore) _ = FlushJsBatchAsync(10);
    }
}
