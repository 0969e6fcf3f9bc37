/*
 * Keeps an append-only event log per memory in the memory_events table and checks it against the
 * live memories row. Append either joins a caller's command, so the event shares that caller's
 * connection and transaction, or opens its own connection. Json builds the payload string. History
 * reads one memory's events in insertion order. Replay compares the newest content hash and the
 * newest archive-state event with the current row to report hash mismatch and state drift.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆变更账本（memory_events 表，只增不改）：每次创建 / 修改 / 归档 / 合并 / 删除都记一行，
/// 供生命周期轨迹与回放核对。
/// </summary>
public static class MemoryLedger
{
    /// <summary>在调用方的命令（连接与事务）上追加一行；先清掉该命令已有的参数。</summary>
    public static void Append(SqliteCommand cmd, long memoryId, string ev, string actor, string source,
        string beforeHash, string afterHash, string payloadJson, string session = "", string project = "")
    {
        // Clearing both before and after the insert lets the caller reuse the same command for its
        // own statements without leftover parameters.
        cmd.Parameters.Clear();
        cmd.CommandText = """
            INSERT INTO memory_events
                (memory_id, event, actor, source, before_hash, after_hash, payload, session_id, project, created_at)
                VALUES (@mid, @ev, @actor, @src, @bh, @ah, @p, @sid, @proj, @at)
            """;
        cmd.Parameters.AddWithValue("@mid", memoryId);
        cmd.Parameters.AddWithValue("@ev", ev ?? "");
        cmd.Parameters.AddWithValue("@actor", actor ?? "");
        cmd.Parameters.AddWithValue("@src", source ?? "");
        cmd.Parameters.AddWithValue("@bh", beforeHash ?? "");
        cmd.Parameters.AddWithValue("@ah", afterHash ?? "");
        cmd.Parameters.AddWithValue("@p", payloadJson ?? "");
        cmd.Parameters.AddWithValue("@sid", session ?? "");
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        // Stored as UTC in round-trip format so that History can parse it back with RoundtripKind.
        cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
        cmd.Parameters.Clear();
    }

    /// <summary>自开连接追加一行。</summary>
    public static void Append(long memoryId, string ev, string actor, string source,
        string beforeHash, string afterHash, string payloadJson, string session = "", string project = "")
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        Append(cmd, memoryId, ev, actor, source, beforeHash, afterHash, payloadJson, session, project);
    }

    /// <summary>字段对 → JSON 对象串。</summary>
    public static string Json(params (string Field, object? Value)[] fields)
    {
        var dict = new Dictionary<string, object?>();
        // A repeated field name keeps its last value.
        foreach (var (field, value) in fields) dict[field] = value;
        return JsonSerializer.Serialize(dict);
    }

    /// <summary>某条记忆的事件，按发生顺序。</summary>
    public static List<MemoryEvent> History(long memoryId, int limit = 200)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT id, memory_id, event, actor, source, before_hash, after_hash, payload, session_id, project, created_at
                FROM memory_events WHERE memory_id=@mid ORDER BY id LIMIT @lim
            """;
        cmd.Parameters.AddWithValue("@mid", memoryId);
        // Limits below 1 are raised to 1; ordering by id gives append order, so LIMIT keeps the
        // oldest events.
        cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
        var list = new List<MemoryEvent>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string S(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
            // NULL text columns read as empty strings, and an unparsable created_at becomes the
            // default DateTime instead of failing the read.
            list.Add(new MemoryEvent
            {
                Id = r.GetInt64(0), MemoryId = r.GetInt64(1), Event = S(2), Actor = S(3), Source = S(4),
                BeforeHash = S(5), AfterHash = S(6), Payload = S(7), SessionId = S(8), Project = S(9),
                CreatedAt = DateTime.TryParse(S(10), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : default
            });
        }
        return list;
    }

    /// <summary>
    /// Events that leave a memory inactive; the next set holds those that leave it active, and any
    /// other event name is ignored by the drift check.
    /// </summary>
    private static readonly HashSet<string> ArchivingEvents = new() { "archived", "merged", "superseded" };
    private static readonly HashSet<string> ActivatingEvents = new() { "created", "updated", "restored" };

    /// <summary>回放：把现行行与账本最后的记录对照，找出绕过账本的改动。</summary>
    public static MemoryReplay Replay(long memoryId)
    {
        // The events are loaded through History's own connection before the row query, with a
        // 100000 limit.
        var events = History(memoryId, 100000);
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT content, content_hash, is_archived, superseded_by, updated_at FROM memories WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", memoryId);
        using var r = cmd.ExecuteReader();
        var last = events.Count > 0 ? events[^1].Event : "";
        // No row: the result is flagged as not found, and the final two flags are false, while the
        // event count and last event are still filled in.
        if (!r.Read())
            return new MemoryReplay(false, memoryId, "", "", false, 0, default, events.Count, last, false, false);

        var content = r.IsDBNull(0) ? "" : r.GetString(0);
        var hash = r.IsDBNull(1) ? "" : r.GetString(1);
        var archived = !r.IsDBNull(2) && r.GetInt32(2) != 0;
        var supersededBy = r.IsDBNull(3) ? 0 : r.GetInt64(3);
        var updatedAt = !r.IsDBNull(4) && DateTime.TryParse(r.GetString(4), null,
            System.Globalization.DateTimeStyles.RoundtripKind, out var ua) ? ua : default;

        // 最近一次写下内容哈希的事件应与现行哈希一致
        var lastHash = events.LastOrDefault(e => e.AfterHash.Length > 0)?.AfterHash;
        // With no event carrying a hash there is nothing to contradict, so this counts as
        // matching. Example: created with hash A and then updated to B in the ledger while the row
        // still holds A gives false.
        bool hashMatches = lastHash == null || lastHash == hash;
        // 最近一次改变活跃状态的事件应与 is_archived 一致
        var lastState = events.LastOrDefault(e => ArchivingEvents.Contains(e.Event) || ActivatingEvents.Contains(e.Event))?.Event;
        // Drift means the latest state-changing event disagrees with is_archived, for example
        // restored last while is_archived is 1. superseded_by and updated_at are returned but not
        // checked.
        bool drift = lastState != null && ArchivingEvents.Contains(lastState) != archived;
        return new MemoryReplay(true, memoryId, content, hash, archived, supersededBy, updatedAt,
            events.Count, last, hashMatches, drift);
    }
}
