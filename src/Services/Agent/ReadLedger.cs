/*
 * Tracks recently read files per session. Record stamps a normalized absolute path, under a key
 * prefixed with the current session id, with the UTC time. WasRead checks that stamp against a
 * time window. All state is one process-wide dictionary, and every access happens under a single
 * lock.
 */
namespace AcademicPaperAssistant.Services.Agent;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 会话级（读会话 id）的读收据：key = 会话 id + 规范化绝对路径。
/// 换会话或重开软件后同名路径会重新要求读取，避免跨会话误判已读。
/// </summary>
public static class ReadLedger
{
    private static readonly object _lock = new();
    /// <summary>
    /// Keys compare without case, so "C:\A.txt" and "c:\a.txt" count as the same file in the same
    /// session.
    /// </summary>
    private static readonly Dictionary<string, DateTime> _map =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(30);

    public static void Record(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var full = TryNormalize(path);
        if (full == null) return;
        lock (_lock)
        {
            _map[BuildKey(full)] = DateTime.UtcNow;
            PruneExpiredLocked();
        }
    }

    public static bool WasRead(string path, TimeSpan? window = null)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var full = TryNormalize(path);
        if (full == null) return false;
        lock (_lock)
        {
            if (!_map.TryGetValue(BuildKey(full), out var ts)) return false;
            // With the 30-minute default, a read 31 minutes ago returns false, yet its entry stays
            // until pruning removes it.
            return DateTime.UtcNow - ts <= (window ?? DefaultWindow);
        }
    }

    public static void Reset()
    {
        lock (_lock)
        {
            _map.Clear();
        }
    }

    private static string BuildKey(string fullPath)
    {
        var sid = SessionContext.CurrentSessionId;
        // Without a session id, every read falls into one shared "background" bucket.
        return (string.IsNullOrWhiteSpace(sid) ? "background" : sid) + "|" + fullPath;
    }

    private static void PruneExpiredLocked()
    {
        // Pruning only runs once the map holds 2000 entries or more. It then drops entries older
        // than 40 minutes (window plus 10), so stale entries under 40 minutes stay.
        if (_map.Count < 2000) return;
        DateTime cutoff = DateTime.UtcNow - DefaultWindow - TimeSpan.FromMinutes(10);
        foreach (var k in _map.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
            _map.Remove(k);
    }

    private static string? TryNormalize(string path)
    {
        // Paths that GetFullPath rejects become null, which makes Record a no-op and WasRead
        // false.
        try { return Path.GetFullPath(path); }
        catch { return null; }
    }
}
