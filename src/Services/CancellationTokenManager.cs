/*
 * Hands out one process-wide cancellation token and provides small helpers for checking a token
 * and for delays. GetToken and RequestCancellation share one source under a lock. Tokens taken
 * before a cancel all observe it, and the next GetToken call creates a fresh source, so work
 * started afterwards is not already cancelled.
 */
using System.Threading;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 统一的取消令牌管理器
/// </summary>
public static class CancellationTokenManager
{
    /// <summary>
    /// Null until the first GetToken call; it is replaced by a new source after each cancellation.
    /// </summary>
    private static CancellationTokenSource? _globalTokenSource;
    private static readonly object _lock = new();

    /// <summary>
    /// 获取全局取消令牌
    /// </summary>
    public static CancellationToken GetToken(string moduleName = "Global")
    {
        lock (_lock)
        {
            // For example, after RequestCancellation the next call builds a new source: earlier
            // tokens stay cancelled while newly issued ones are live.
            if (_globalTokenSource == null || _globalTokenSource.IsCancellationRequested)
            {
                _globalTokenSource = new CancellationTokenSource();
            }
            return _globalTokenSource.Token;
        }
    }

    /// <summary>
    /// 请求取消所有操作
    /// </summary>
    public static void RequestCancellation(string reason = "")
    {
        lock (_lock)
        {
            // Calling this before any GetToken, or twice in a row, does nothing.
            if (_globalTokenSource != null && !_globalTokenSource.IsCancellationRequested)
            {
                _globalTokenSource.Cancel();
            }
        }
    }

    /// <summary>
    /// 创建新的模块级取消令牌源
    /// </summary>
    public static (CancellationTokenSource, CancellationToken) CreateModuleToken(string moduleName)
    {
        // Independent of the global source: RequestCancellation does not reach it, and the caller
        // owns and disposes the returned source.
        var cts = new CancellationTokenSource();
        return (cts, cts.Token);
    }

    /// <summary>
    /// 检查取消请求
    /// </summary>
    public static bool IsCancellationRequested(CancellationToken token)
    {
        return token.IsCancellationRequested;
    }

    /// <summary>
    /// 如果已取消则抛出异常，用于阻止后续操作
    /// </summary>
    public static void ThrowIfCancelled(CancellationToken token)
    {
        if (token.IsCancellationRequested)
        {
            throw new OperationCanceledException("操作已被用户取消");
        }
    }

    /// <summary>
    /// 安全的延迟函数（支持取消）
    /// </summary>
    public static async Task DelayAsync(int milliseconds, CancellationToken token)
    {
        try
        {
            // Cancellation ends the delay early without throwing, so callers must check the token
            // afterwards to stop their work.
            await Task.Delay(milliseconds, token);
        }
        catch (OperationCanceledException)
        {
            // 用户取消，正常返回
        }
    }

    /// <summary>
    /// 检查并在已取消时抛出异常
    /// </summary>
    public static bool CheckAndThrow(CancellationToken token, string operation = "")
    {
        // Returns true whenever it does not throw, so the call can sit inside a condition.
        if (token.IsCancellationRequested)
        {
            throw new OperationCanceledException($"操作已取消: {operation}");
        }
        return true;
    }
}

/// <summary>
/// 操作取消事件参数
/// </summary>
public class OperationCancelledEventArgs : EventArgs
{
    public string? ModuleName { get; set; }
    public string? Reason { get; set; }
    public DateTime CancelledAt { get; set; } = DateTime.Now;
}

/// <summary>
/// 操作进度事件参数
/// </summary>
public class OperationProgressEventArgs : EventArgs
{
    public string? ModuleName { get; set; }
    public int Current { get; set; }
    public int Total { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// For example, Current 3 and Total 4 give 75.0; a Total of 0 or less returns 0 instead of
    /// dividing.
    /// </summary>
    public double ProgressPercent => Total > 0 ? (Current * 100.0 / Total) : 0;
}
