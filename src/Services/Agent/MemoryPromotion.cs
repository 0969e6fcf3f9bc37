/*
 * Data shapes for the promotion queue: one candidate per repeatedly recalled session memory, and
 * per-status counts.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>记忆晋升候选（被反复召回的会话记忆，等待用户决定是否晋升）。</summary>
public sealed class MemoryPromotionCandidate
{
    public long Id { get; set; }
    public long MemoryId { get; set; }
    public int HitCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public string Key { get; set; } = "";
    public string Content { get; set; } = "";
    public string Type { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Project { get; set; } = "";
    /// <summary>
    /// New candidates default to status "tracking" and to a suggested "project" scope.
    /// </summary>
    public string SuggestedScope { get; set; } = "project";
    public string Status { get; set; } = "tracking";
}

/// <summary>晋升队列各状态计数。</summary>
public sealed class MemoryPromotionStats
{
    public int Tracking { get; set; }
    public int Open { get; set; }
    public int Adopted { get; set; }
    public int Waived { get; set; }
}
