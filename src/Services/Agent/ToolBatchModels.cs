namespace AcademicPaperAssistant.Services.Agent;

/// <summary>One stable input slot in a concurrency-partitioned tool batch.</summary>
public sealed record ToolBatchItem<T>(
    int Index,
    T Item,
    ToolConcurrency Concurrency);

/// <summary>One completed input slot in its original batch order.</summary>
public sealed record ToolBatchExecution<T>(
    int Index,
    T Item,
    ToolOutcome Outcome);
