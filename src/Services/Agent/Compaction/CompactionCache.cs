/*
 * Holds, per session and in process-wide static dictionaries, background compaction tasks and
 * their finished results, all guarded by one lock with case-insensitive keys. MarkRunning
 * registers a task that removes itself when done; Store parks a result. TakeAsync waits a bounded
 * time for a running task, then removes the parked result and returns it unless it is older than
 * MaxAge. HashPrefix fingerprints the first messages of a conversation.
 */
using System.Security.Cryptography;
using System.Text;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

public sealed class PreparedCompaction
{
    public string SessionId { get; init; } = "";
    public int ShadowedCount { get; init; }
    public string Summary { get; init; } = "";
    public string PrefixHash { get; init; } = "";
    public int TokensBefore { get; init; }
    public int TokensAfter { get; init; }
    /// <summary>
    /// TakeAsync compares this with DateTime.UtcNow.
    /// </summary>
    public DateTime CreatedAt { get; init; }
}

public static class CompactionCache
{
    private static readonly Dictionary<string, PreparedCompaction> _prepared = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Task> _running = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();
    public static TimeSpan MaxAge { get; } = TimeSpan.FromMinutes(30);

    public static bool IsBusy(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        // A session counts as busy while a task runs or while a stored result is still waiting to
        // be taken.
        lock (_lock) return _running.ContainsKey(sessionId) || _prepared.ContainsKey(sessionId);
    }

    public static void MarkRunning(string sessionId, Task task)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || task == null) return;
        lock (_lock) _running[sessionId] = task;
        // The continuation runs however the task ends, including faults and cancellation.
        _ = task.ContinueWith(_ =>
        {
            lock (_lock)
            {
                // The reference check keeps an older task from removing a newer task registered
                // for the same session.
                if (_running.TryGetValue(sessionId, out var current) && ReferenceEquals(current, task))
                    _running.Remove(sessionId);
            }
        }, TaskScheduler.Default);
    }

    public static void Store(PreparedCompaction prepared)
    {
        if (prepared == null || string.IsNullOrWhiteSpace(prepared.SessionId)) return;
        lock (_lock) _prepared[prepared.SessionId] = prepared;
    }

    public static async Task<PreparedCompaction?> TakeAsync(string sessionId, TimeSpan timeout)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        Task? running;
        lock (_lock) _running.TryGetValue(sessionId, out running);
        if (running is { IsCompleted: false })
        {
            var delay = Task.Delay(timeout);
            // The timeout only stops waiting; the task keeps running.
            await Task.WhenAny(running, delay).ConfigureAwait(false);
        }
        lock (_lock)
        {
            if (!_prepared.TryGetValue(sessionId, out var v)) return null;
            // The entry is removed even when stale, so each stored result can be taken at most
            // once; one created 31 minutes ago is removed and null is returned.
            _prepared.Remove(sessionId);
            return DateTime.UtcNow - v.CreatedAt > MaxAge ? null : v;
        }
    }

    public static void Clear(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // Removes the bookkeeping only; a running task is not stopped.
        lock (_lock) { _prepared.Remove(sessionId); _running.Remove(sessionId); }
    }

    public static string HashPrefix(IReadOnlyList<AiMessage> messages, int count)
    {
        if (messages == null || count <= 0) return "";
        count = Math.Min(count, messages.Count);
        using var sha = SHA256.Create();
        // The separator keeps role "ab" with content "c" from hashing the same as role "a" with
        // content "bc".
        var delim = Encoding.UTF8.GetBytes("\u0001");
        for (var i = 0; i < count; i++)
        {
            var m = messages[i];
            var role = Encoding.UTF8.GetBytes(m.Role ?? "");
            var content = Encoding.UTF8.GetBytes(m.Content ?? "");
            sha.TransformBlock(role, 0, role.Length, null, 0);
            sha.TransformBlock(delim, 0, delim.Length, null, 0);
            sha.TransformBlock(content, 0, content.Length, null, 0);
            sha.TransformBlock(delim, 0, delim.Length, null, 0);
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The result is 64 uppercase hex characters, or "" for null messages or a non-positive
        // count.
        return Convert.ToHexString(sha.Hash ?? Array.Empty<byte>());
    }
}
