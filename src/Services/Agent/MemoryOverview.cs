/*
 * Plain data holders for memory statistics. MemoryOverview carries totals per layer, per scope and
 * per state, together with character use, limits and bucket figures for each of the four layers,
 * plus vector coverage and tag counts. DailyLayerBreakdown holds per-layer counts for one day.
 * Neither type has logic of its own.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>记忆库总览统计。</summary>
public class MemoryOverview
{
    public int TotalCount { get; set; }
    public int SemanticCount { get; set; }
    public int EpisodicCount { get; set; }
    public int ProceduralCount { get; set; }
    public int UserModelCount { get; set; }
    public int SessionCount { get; set; }
    public int ProjectCount { get; set; }
    public int GlobalCount { get; set; }
    public int PinnedCount { get; set; }
    public int ArchivedCount { get; set; }
    public int SupersededCount { get; set; }
    /// <summary>
    /// Each layer has a Chars/CharLimit pair and a BucketMaxChars/OverLimitBuckets pair, both
    /// following the same naming pattern.
    /// </summary>
    public int SemanticChars { get; set; }
    public int SemanticCharLimit { get; set; }
    public int EpisodicChars { get; set; }
    public int EpisodicCharLimit { get; set; }
    public int ProceduralChars { get; set; }
    public int ProceduralCharLimit { get; set; }
    public int UserModelChars { get; set; }
    public int UserModelCharLimit { get; set; }
    public int VectorCandidateCount { get; set; }
    public int VectorCoveredCount { get; set; }
    public int VectorStaleCount { get; set; }
    public int TaggedCount { get; set; }
    public int SemanticBucketMaxChars { get; set; }
    public int SemanticOverLimitBuckets { get; set; }
    public int EpisodicBucketMaxChars { get; set; }
    public int EpisodicOverLimitBuckets { get; set; }
    public int ProceduralBucketMaxChars { get; set; }
    public int ProceduralOverLimitBuckets { get; set; }
    public int UserModelBucketMaxChars { get; set; }
    public int UserModelOverLimitBuckets { get; set; }
    /// <summary>
    /// Initialised to an empty instance, so it is never null unless a caller assigns null.
    /// </summary>
    public InjectionSummary Injection { get; set; } = new InjectionSummary();
}

/// <summary>按日分层计数。</summary>
public class DailyLayerBreakdown
{
    public int SemanticCount { get; set; }
    public int EpisodicCount { get; set; }
    public int ProceduralCount { get; set; }
    public int UserModelCount { get; set; }
    /// <summary>
    /// The date is kept as a string and defaults to empty.
    /// </summary>
    public string Date { get; set; } = "";
}
