/*
 * Keeps the last delivered assistant text for each session id in a process-wide dictionary guarded
 * by one lock, so a later request to repeat can reuse it. Record overwrites, GetLast reads and
 * Clear removes. Session ids compare without regard to letter case, and all records live only in
 * process memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>单轮已交付内容记录（进程内，按会话保留最近一轮）。</summary>
public sealed class DeliveryRecord
{
    /// <summary>交付时的轮次序号。</summary>
    public int Turn { get; init; }
    /// <summary>交付产生的 UTC 时间戳。</summary>
    public DateTime At { get; init; }
    /// <summary>交付的完整可见正文。</summary>
    public string Content { get; init; } = "";
    /// <summary>交付正文的总字符数。</summary>
    public int CharCount => Content.Length;
    /// <summary>用于提示的短摘要（首个非空行，截断）。</summary>
    public string Head
    {
        get
        {
            // Takes the first line that is non-empty after trimming, strips leading markdown
            // markers and spaces, and cuts it to 60 characters plus an ellipsis.
            var firstLine = Content.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .FirstOrDefault(s => s.Length > 0) ?? "";
            firstLine = firstLine.TrimStart('#', '>', '-', '*', ' ');
            return firstLine.Length > 60 ? firstLine[..60] + "…" : firstLine;
        }
    }
}

/// <summary>
/// 交付物账本（进程内，按 sessionId 保留最近一轮）。
/// 用户显式要求重发/再说一遍时，可直接复用上一轮交付内容。
/// </summary>
public static class DeliveryLedger
{
    private static readonly object _lock = new();
    /// <summary>
    /// One record per session; ids that differ only in letter case share an entry.
    /// </summary>
    private static readonly Dictionary<string, DeliveryRecord> _last = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>取最近一轮交付记录；会话无记录返回 null。</summary>
    public static DeliveryRecord? GetLast(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        lock (_lock)
        {
            return _last.TryGetValue(sessionId!, out var rec) ? rec : null;
        }
    }

    /// <summary>记录当前轮交付的完整可见正文（覆盖该会话的上一轮记录）。</summary>
    public static void Record(string? sessionId, string content, int turn)
    {
        // Blank session ids or blank content are ignored, so that session's previous record stays
        // in place.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(content)) return;
        lock (_lock)
        {
            _last[sessionId!] = new DeliveryRecord
            {
                Content = content,
                Turn = turn,
                At = DateTime.UtcNow,
            };
        }
    }

    /// <summary>清除某会话的交付记录。</summary>
    public static void Clear(string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        lock (_lock) _last.Remove(sessionId!);
    }
}
