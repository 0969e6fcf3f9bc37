using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>Memory injection telemetry.
/// Previously the memory section was silently truncated past the char limit.
/// Now every injection records the actual char count, the applied limit and the
/// entry counts.
///
/// This static class keeps the key metrics in memory so that health views can
/// read them without scanning logs.
///
/// Still concession, not contract: the window is 50 operations, and a restart
/// clears it.
/// **Invariant**: Record/Summarize use the same gate; Summarize produces a
/// snapshot copy (no in-place mutation) to avoid health endpoint ↔ executor
/// concurrency issues.</summary>
public static class MemoryInjectionTelemetry
{
    /// <summary>
    /// Fixed window length: once 50 samples are held, each new Record evicts the oldest, so
    /// summaries cover at most the last 50 injections.
    /// </summary>
    public const int WindowSize = 50;
    private static readonly object Gate = new();
    /// <summary>
    /// FIFO order matters because the tail is always the newest sample, which Summarize reads as
    /// copy[^1]. It is only touched while holding Gate.
    /// </summary>
    private static readonly Queue<Sample> Samples = new();

    /// <summary>One injection build's metrics.
    /// Chars = section char count after injection; Limit = applied char limit;
    /// Entries = number of entries injected; Dropped = entries dropped due to limit;
    /// Generic = whether the section is a universal list (no chat entries) — the
    /// off-topic tax signal.
    /// Stale/Truncated/ConflictSkipped/AvgAgeDays: the health-dimension
    /// signal of this build — how many stale entries were marked, how many
    /// over-long ones were truncated, how many conflicts got skipped, the average
    /// entry age in days.
    /// DroppedDetail: the content previews of the entries dropped by this injection.</summary>
    public readonly record struct Sample(
        int Chars,
        int Limit,
        int Entries,
        int Dropped,
        bool Generic,
        int Stale = 0,
        int Truncated = 0,
        int ConflictSkipped = 0,
        int AvgAgeDays = 0,
        string DroppedDetail = "");

    public static void Record(Sample s)
    {
        lock (Gate)
        {
            // Enqueue before trimming so the newest sample always survives. The loop leaves at
            // most WindowSize entries.
            Samples.Enqueue(s);
            while (Samples.Count > WindowSize) Samples.Dequeue();
        }
    }

    public static void Reset()
    {
        // After Reset, Summarize returns an all-zero summary until the next Record.
        lock (Gate) Samples.Clear();
    }

    public static InjectionSummary Summarize()
    {
        List<Sample> copy;
        // Copy under the lock, then aggregate outside it. Record is blocked only for the copy, and
        // the summary works on a stable snapshot.
        lock (Gate) copy = Samples.ToList();
        // This guard is required because Average and Max throw on an empty sequence. The empty
        // result has zero counts, false flags and an empty LastDroppedDetail.
        if (copy.Count == 0) return new InjectionSummary();
        // Math.Round here uses banker's rounding, so averages of 2.5 and 3.5 become 2 and 4.
        return new InjectionSummary
        {
            Samples = copy.Count,
            LastChars = copy[^1].Chars,
            LastLimit = copy[^1].Limit,
            LastGeneric = copy[^1].Generic,
            AvgChars = (int)System.Math.Round(copy.Average(s => s.Chars)),
            MaxChars = copy.Max(s => s.Chars),
            AvgEntries = (int)System.Math.Round(copy.Average(s => s.Entries)),
            AvgDropped = (int)System.Math.Round(copy.Average(s => s.Dropped)),
            LastDroppedDetail = copy[^1].DroppedDetail,
            GenericSamples = copy.Count(s => s.Generic),
            LastStale = copy[^1].Stale,
            LastTruncated = copy[^1].Truncated,
            LastConflictSkipped = copy[^1].ConflictSkipped,
            LastAgeDays = copy[^1].AvgAgeDays,
            AvgStale = (int)System.Math.Round(copy.Average(s => s.Stale)),
            AvgTruncated = (int)System.Math.Round(copy.Average(s => s.Truncated)),
            AvgConflictSkipped = (int)System.Math.Round(copy.Average(s => s.ConflictSkipped)),
            AvgAgeDays = (int)System.Math.Round(copy.Average(s => s.AvgAgeDays)),
        };
    }
}

/// <summary>Summary of injection telemetry.
/// The blind spot this exposes: a fixture only verifies that memory wasn't
/// truncated **at that moment**; it won't tell you a new entry landed and the
/// section ballooned to the truncation limit. The telemetry turns that into a
/// numeric signal.
/// **Conceded**: the window is 50 operations, reset on restart, no persistence.</summary>
public class InjectionSummary
{
    /// <summary>
    /// Number of samples actually in the window, from 0 to WindowSize. GenericSamples is a count
    /// out of this total.
    /// </summary>
    public int Samples { get; set; }
    public int LastChars { get; set; }
    public int LastLimit { get; set; }
    public int AvgChars { get; set; }
    public int MaxChars { get; set; }
    public int AvgEntries { get; set; }
    public int AvgDropped { get; set; }
    public int GenericSamples { get; set; }

    /// <summary>Whether the last injection was the generic section (the observable
    /// evidence of the universal-memory injection path actually being hit).</summary>
    public bool LastGeneric { get; set; }

    /// <summary>The health dimension of the most recent injection build —
    /// how many stale entries were marked, how many over-long ones truncated,
    /// how many conflicts were skipped, the average entry age in days.
    /// 0 = none.</summary>
    public int LastStale { get; set; }
    public int LastTruncated { get; set; }
    public int LastConflictSkipped { get; set; }
    public int LastAgeDays { get; set; }

    /// <summary>Health-dimension averages over the window.
    /// LastDroppedDetail: the content previews of dropped entries from the most recent injection.</summary>
    public int AvgStale { get; set; }
    public int AvgTruncated { get; set; }
    public int AvgConflictSkipped { get; set; }
    public int AvgAgeDays { get; set; }
    public string LastDroppedDetail { get; set; } = "";
}
