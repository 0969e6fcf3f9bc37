/*
 * Plain data types for agent usage metrics. SessionTelemetry holds running totals for a session,
 * TurnMetrics describes one turn, TurnToolRecord describes one tool call within a turn, and
 * ToolStat holds aggregate figures for one tool. None of these types contains any logic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent
{
    public class SessionTelemetry
    {
        public string SessionId { get; set; } = "";
        public DateTime StartTime { get; set; }
        /// <summary>
        /// The counters are public fields rather than properties, so they can be passed by ref, for
        /// example to Interlocked methods. They start at zero.
        /// </summary>
        public long TotalTurns;
        public long TotalIterations;
        public long TotalToolCalls;
        public long TotalToolErrors;
        public long CompressionCount;
        public long ResumeCount;
        public long TruncationCount;
        public long TotalOutputTokens;
        public long TotalInputTokens;
        public long TotalCacheHitTokens;
        public long TotalCacheMissTokens;
        public long TotalTimeMs;
        public long TotalPromptSystemTokens;
        public long TotalPromptToolSchemaTokens;
        public long TotalPromptHistoryTokens;
        public long TotalPromptMemoryTokens;
        public long LastPromptTotalTokens;
        /// <summary>
        /// Concurrent dictionaries can be updated from several threads without outside locking, but
        /// the public setters can still swap out a whole dictionary.
        /// </summary>
        public ConcurrentDictionary<string, int> ModelUsage { get; set; } = new();
        public ConcurrentDictionary<string, ToolStat> ToolStats { get; set; } = new();
        public ConcurrentDictionary<string, long> TraceTokens { get; set; } = new();
    }

    /// <summary>
    /// ToolStat is a mutable class, so changing an instance stored in ToolStats changes that entry
    /// in place without reassigning it.
    /// </summary>
    public class ToolStat
    {
        public int Count;
        public int Errors;
        public long TotalMs;
    }

    /// <summary>
    /// Per-turn counts are int, while the session totals are long.
    /// </summary>
    public class TurnMetrics
    {
        public int Iterations { get; set; }
        public int ToolCallCount { get; set; }
        public int ToolErrorCount { get; set; }
        public bool WasCompressed { get; set; }
        public bool WasResumed { get; set; }
        public bool WasTruncated { get; set; }
        public int OutputTokens { get; set; }
        public int InputTokens { get; set; }
        public int CacheHitTokens { get; set; }
        public int CacheMissTokens { get; set; }
        public long TotalTimeMs { get; set; }
        public string? ModelUsed { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a turn with no tool calls can be enumerated
        /// directly.
        /// </summary>
        public List<TurnToolRecord> ToolRecords { get; set; } = new();
        public string TraceId { get; set; } = "";
        public int PromptSystemTokens { get; set; }
        public int PromptToolSchemaTokens { get; set; }
        public int PromptHistoryTokens { get; set; }
        public int PromptMemoryTokens { get; set; }
        public int PromptTotalTokens { get; set; }
    }

    public class TurnToolRecord
    {
        public string ToolName { get; set; } = "";
        public string TraceId { get; set; } = "";
        public bool IsError { get; set; }
        public long ElapsedMs { get; set; }
    }
}
