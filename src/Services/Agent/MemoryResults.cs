/*
 * Result and payload types passed between the memory services and the memory pages: write
 * notifications, overview counts, daily series, the injected prompt block with its drop
 * statistics, the outcome of a restore, and the capacity forecast. None of them holds logic; every
 * value, including totals that could be derived from others, is whatever the code that fills them
 * sets.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>MemoryWriter.OnWritten 的载荷：本次写入的层、作用域与 key。</summary>
public sealed class MemoryWriteEvent
{
    public MemoryKind Kind { get; set; }
    public MemoryScope Scope { get; set; }
    public string Type { get; set; } = "";
    public string Key { get; set; } = "";
    public string Project { get; set; } = "";
    public string Source { get; set; } = "";
    /// <summary>
    /// IsNew and IsDuplicate are independent flags; nothing here stops both being set, so readers
    /// should check each one.
    /// </summary>
    public bool IsNew { get; set; }
    public bool IsDuplicate { get; set; }
}

/// <summary>概览页统计卡片。</summary>
public sealed class MemoryStats
{
    public int TotalCount { get; set; }
    public int WeekNewCount { get; set; }
    public int WeekActiveCount { get; set; }
    public int StaleCount { get; set; }
    public int CurrentSessionCount { get; set; }
}

/// <summary>按日新增 / 访问 / 更新。</summary>
public sealed class DailyActivity
{
    public string Date { get; set; } = "";
    public int NewCount { get; set; }
    public int AccessCount { get; set; }
    public int UpdateCount { get; set; }
    /// <summary>
    /// Stored alongside the three counts rather than computed from them, so it need not equal their
    /// sum.
    /// </summary>
    public int TotalActivity { get; set; }
}

/// <summary>按日类型分布（fact / preference / feedback / soul）。</summary>
public sealed class DailyTypeBreakdown
{
    public string Date { get; set; } = "";
    public int FactCount { get; set; }
    public int PreferenceCount { get; set; }
    public int FeedbackCount { get; set; }
    public int SoulCount { get; set; }
}

/// <summary>一轮对话注入的记忆块及其统计。</summary>
public sealed class MemoryInjection
{
    public string Text { get; set; } = "";
    public int CharCount { get; set; }
    public int CharLimit { get; set; }
    public int EntryCount { get; set; }
    /// <summary>
    /// DroppedCount is a separate number from DroppedDetails, so the two can differ if a producer
    /// fills only one.
    /// </summary>
    public int DroppedCount { get; set; }
    /// <summary>丢弃明细，形如 "id:原因"</summary>
    public List<string> DroppedDetails { get; set; } = new();
    public int StaleCount { get; set; }
    public int TruncatedCount { get; set; }
    public int ConflictSkippedCount { get; set; }
    public int AvgAgeDays { get; set; }
}

/// <summary>注入块中的一个分区：标题、候选行、分区预算与各行对应的记忆 id。</summary>
public sealed record MemorySegment(string Heading, List<string> Lines, int Budget, List<long>? Ids);

/// <summary>恢复结果：是否恢复、让位的那条 id（0 = 无）与提示。</summary>
public sealed record MemoryRestore(bool Restored, long DisplacedId, string Message);

/// <summary>容量规划预报。</summary>
public sealed class MemoryCapacityReport
{
    public int HorizonDays { get; set; }
    public DateTime GeneratedAt { get; set; }
    public List<MemoryCapacityBucket> Buckets { get; set; } = new();
    public int ForecastCount { get; set; }
    public int ForecastChars { get; set; }
}

/// <summary>一个作用域桶的字数与预计淘汰的条目。</summary>
public sealed class MemoryCapacityBucket
{
    public string Scope { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Project { get; set; } = "";
    public int Chars { get; set; }
    public int Limit { get; set; }
    /// <summary>
    /// A plain field, not computed from Chars and Limit.
    /// </summary>
    public int OverBy { get; set; }
    public string Label { get; set; } = "";
    public List<MemoryEvictionItem> Items { get; set; } = new();
}

/// <summary>
/// One entry the forecast expects to drop from its bucket. It carries the values behind that
/// choice: raw and effective importance, age in days and a reason text.
/// </summary>
public sealed class MemoryEvictionItem
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public int Chars { get; set; }
    public int Importance { get; set; }
    public double EffectiveImportance { get; set; }
    public int AgeDays { get; set; }
    public string Reason { get; set; } = "";
}
