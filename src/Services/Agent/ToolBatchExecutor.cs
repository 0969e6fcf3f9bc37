/*
 * Results go into an array slot chosen by each item's Index, so input order survives whatever
 * order parallel calls finish in. ExecuteOneAsync times every call and turns exceptions into
 * outcomes, so one failing tool does not end the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Runs a batch of tool calls. Serial items run one at a time; each run of consecutive
/// parallel-safe items runs concurrently, bounded by <c>maxParallel</c>.
/// </summary>
public sealed class ToolBatchExecutor
{
    public async Task<IReadOnlyList<ToolBatchExecution<T>>> ExecuteAsync<T>(
        IReadOnlyList<ToolBatchItem<T>> items,
        Func<T, CancellationToken, Task<ToolOutcome>> execute,
        int maxParallel,
        CancellationToken ct = default)
    {
        // Null and empty input return an empty array without calling the delegate.
        if (items == null || items.Count == 0)
            return Array.Empty<ToolBatchExecution<T>>();

        var results = new ToolBatchExecution<T>[items.Count];
        // Clamped because SemaphoreSlim needs a positive maximum, so a maxParallel of 0 or -3 runs
        // each group one call at a time.
        int parallelLimit = Math.Max(1, maxParallel);
        int index = 0;

        while (index < items.Count)
        {
            ct.ThrowIfCancellationRequested();

            if (items[index].Concurrency == ToolConcurrency.Serial)
            {
                results[index] = await ExecuteOneAsync(items[index], execute, ct).ConfigureAwait(false);
                index++;
                continue;
            }

            var group = new List<ToolBatchItem<T>>();
            while (index < items.Count && items[index].Concurrency == ToolConcurrency.ParallelSafe)
            {
                group.Add(items[index]);
                index++;
            }

            // Each group gets a fresh gate: with 7 items and a limit of 3, at most 3 calls run at
            // once, and the next serial item waits for all 7.
            using var gate = new SemaphoreSlim(parallelLimit, parallelLimit);
            var tasks = group.Select(async item =>
            {
                await gate.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    return await ExecuteOneAsync(item, execute, ct).ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            }).ToList();

            foreach (var execution in await Task.WhenAll(tasks).ConfigureAwait(false))
                results[execution.Index] = execution;
        }

        return results;
    }

    private static async Task<ToolBatchExecution<T>> ExecuteOneAsync<T>(
        ToolBatchItem<T> item,
        Func<T, CancellationToken, Task<ToolOutcome>> execute,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var outcome = await execute(item.Item, ct).ConfigureAwait(false);
            // The with expression keeps the delegate's outcome but replaces ElapsedMs with the
            // measured time.
            return new ToolBatchExecution<T>(item.Index, item.Item, outcome with { ElapsedMs = sw.ElapsedMilliseconds });
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown by the delegate becomes a CANCELLED outcome with the elapsed
            // time instead of propagating.
            return new ToolBatchExecution<T>(item.Index, item.Item,
                new ToolOutcome(true, "工具执行被取消", "CANCELLED", sw.ElapsedMilliseconds, false, null, false));
        }
        catch (Exception e)
        {
            // Any other exception becomes an EXCEPTION outcome carrying its message.
            return new ToolBatchExecution<T>(item.Index, item.Item,
                new ToolOutcome(true, e.Message, "EXCEPTION", sw.ElapsedMilliseconds, false, null, false));
        }
    }
}
