using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// A tool call routed into the skip bucket (not executed), with the reason why.
/// </summary>
public sealed record ToolBatchSkip(ToolCallData Call, string Reason);

/// <summary>
/// The outcome of planning one batch of model-requested tool calls.
/// <see cref="Execute"/> are the calls to run (in request order);
/// <see cref="Skipped"/> are calls that were filtered before execution.
/// </summary>
public sealed record ToolBatchPlan(IReadOnlyList<ToolCallData> Execute, IReadOnlyList<ToolBatchSkip> Skipped);

/// <summary>
/// Pure quota planner for a batch of tool calls: a whole-batch tool cap and per-class
/// search quotas.
/// </summary>
public static class ToolBatchPlanner
{
    /// <summary>Default whole-batch tool cap for an ordinary (non-batch) turn.</summary>
    public const int DefaultMaxToolsPerBatch = 5;

    /// <summary>Whole-batch tool cap for a batch-mode turn.</summary>
    public const int BatchMaxToolsPerBatch = 10;

    /// <summary>Default per-class search quota for an ordinary turn.</summary>
    public const int DefaultMaxSearchCalls = 2;

    /// <summary>Per-class search quota for a batch-mode turn.</summary>
    public const int BatchMaxSearchCalls = 8;

    /// <summary>
    /// Partitions <paramref name="calls"/> into the calls that should execute and the ones
    /// that hit a quota. Order of <see cref="ToolBatchPlan.Execute"/> matches the input order.
    /// </summary>
    /// <param name="calls">Model-requested tool calls, in order.</param>
    /// <param name="batchMode">Whether this turn uses the batch-mode quotas.</param>
    public static ToolBatchPlan Plan(IReadOnlyList<ToolCallData> calls, bool batchMode)
    {
        // A null list plans as empty: nothing to execute and nothing skipped.
        calls ??= System.Array.Empty<ToolCallData>();

        // 1. Whole-batch cap.
        int maxToolsPerBatch = batchMode ? BatchMaxToolsPerBatch : DefaultMaxToolsPerBatch;
        var toolCapSkipped = new List<ToolBatchSkip>();
        IReadOnlyList<ToolCallData> workingCalls = calls;
        // The cap is positional and ignores tool names: with 7 calls in an ordinary turn, the
        // first 5 are kept and calls 6 and 7 are skipped.
        if (calls.Count > maxToolsPerBatch)
        {
            foreach (var call in calls.Skip(maxToolsPerBatch))
            {
                toolCapSkipped.Add(new ToolBatchSkip(
                    call,
                    $"超过单批工具上限 {maxToolsPerBatch}（本批请求 {calls.Count} 个），该工具未执行"));
            }

            workingCalls = calls.Take(maxToolsPerBatch).ToList();
        }

        // 2. Per-class search/fetch quotas over the calls that survived the cap.
        int maxSearchCalls = batchMode ? BatchMaxSearchCalls : DefaultMaxSearchCalls;
        var execute = new List<ToolCallData>(workingCalls.Count);
        var searchSkipped = new List<ToolBatchSkip>();
        int webSearchOrFetchCount = 0;
        int localSearchCount = 0;

        // Quotas count only calls that survived the cap, so calls the cap skipped never use up
        // search quota.
        foreach (var call in workingCalls)
        {
            // A call with no function gets an empty name, which matches no quota class and runs if
            // it is within the cap.
            var name = call.Function?.Name ?? "";
            string? quotaSkipReason = null;

            // web_search and web_fetch share one counter and match case-sensitively. Example: 3
            // web_search calls in an ordinary turn leave the third skipped. Two web calls plus two
            // scholar_ calls all run, because the classes count separately.
            if (name == "web_search" || name == "web_fetch")
            {
                webSearchOrFetchCount++;
                if (webSearchOrFetchCount > maxSearchCalls)
                    quotaSkipReason = $"同类网页搜索/抓取已达上限 {maxSearchCalls}，该工具未执行";
            }
            else if (name == "search" ||
                     name.StartsWith("scholar_", System.StringComparison.OrdinalIgnoreCase))
            {
                localSearchCount++;
                if (localSearchCount > maxSearchCalls)
                    quotaSkipReason = $"同类文献/网页搜索已达上限 {maxSearchCalls}，该工具未执行";
            }

            if (quotaSkipReason == null)
                execute.Add(call);
            else
                searchSkipped.Add(new ToolBatchSkip(call, quotaSkipReason));
        }

        // Cap skips come first and quota skips after them, so Skipped is not in overall request
        // order.
        var skipped = toolCapSkipped.Concat(searchSkipped).ToList();
        return new ToolBatchPlan(execute, skipped);
    }
}
