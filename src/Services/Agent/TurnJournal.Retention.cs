/*
 * Deletes stored turn history from the SQLite journal in three ways: per session, by age and row
 * cap, and for sessions the caller no longer lists. It also has payload helpers that keep event
 * rows bounded and parseable. Every delete skips events whose turn is still marked running in
 * agent_turns, so an in-progress turn keeps its evidence. PurgeSessionsNotIn sends each stale
 * session through PurgeSession, and every public method swallows exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

public sealed partial class TurnJournal
{
    /// <summary>
    /// 删除某会话在 agent_turn_events / agent_turns 中的记录（用于会话被删除后的清理）。
    /// 返回删除的事件行数。仅清理与指定 session 严格匹配的行。
    /// </summary>
    public int PurgeSession(string sessionId)
    {
        // Blank ids return 0 before the database is opened, so a blank id never issues a delete.
        if (string.IsNullOrWhiteSpace(sessionId)) return 0;
        try
        {
            using var conn = Open();
            int removed;
            // 均显式带 session_id，防止误删同编号其他会话；
            // 且只清已完结轮次（status<>'running'），绝不删可能还在运行的轮次要回溯的事件（与 Prune 同口径）。
            using (var cmd = conn.CreateCommand())
            {
                // Events are matched to their turn by session and turn number; events with no
                // agent_turns row are deleted too, since NOT EXISTS is then true.
                cmd.CommandText = @"
                        DELETE FROM agent_turn_events
                        WHERE session_id=@sid
                          AND NOT EXISTS (SELECT 1 FROM agent_turns t
                                          WHERE t.session_id=agent_turn_events.session_id
                                            AND t.turn=agent_turn_events.turn
                                            AND t.status='running');";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                removed = cmd.ExecuteNonQuery();
            }
            using (var cmd = conn.CreateCommand())
            {
                // Only the event count is returned; the number of turn rows removed is discarded.
                cmd.CommandText = "DELETE FROM agent_turns WHERE session_id=@sid AND status<>'running';";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.ExecuteNonQuery();
            }
            return removed;
        }
        catch (Exception)
        {
            // The two deletes share no transaction, so this 0 can follow an event delete that
            // already took effect.
            return 0;
        }
    }

    /// <summary>
    /// 事件数据库常驻保留期。默认 30 天，可用 AP_AGENT_EVENT_RETENTION_DAYS 调整：
    /// 正数=天数，0 或负数=关闭时间裁剪。
    /// </summary>
    public static TimeSpan DefaultRetention { get; } = ReadRetention();

    /// <summary>
    /// 事件行数上限。默认 20 万条，可用 AP_AGENT_EVENT_MAX_ROWS 调整（0/负数=关闭数量裁剪）。
    /// 时间和数量任一超限即裁剪；运行中轮次的证据永不删除。
    /// </summary>
    public static int DefaultMaxEvents { get; } = ReadMaxEvents();

    /// <summary>
    /// 按保留期裁剪已结束轮次的事件（running 轮次始终保留，供恢复／回溯）。
    /// 返回删除的事件行数。retention 为零或负数时禁用时间裁剪。
    /// </summary>
    /// <param name="retention">保留时长；事件早于 now-retention 的被删除</param>
    /// <param name="maxEvents">可选：限制 agent_turn_events 总行数上限，超限则删最旧的（0=不限制）</param>
    public int Prune(TimeSpan retention, int maxEvents = 0)
    {
        int removed = 0;
        try
        {
            using var conn = Open();
            if (retention > TimeSpan.Zero)
            {
                // The cutoff is a UTC round-trip string, compared as text with created_at and
                // started_at. Example: a 30-day retention makes every finished-turn event older
                // than 30 days eligible.
                var cutoff = DateTime.UtcNow.Subtract(retention).ToString("o");
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"
                        DELETE FROM agent_turn_events
                        WHERE created_at < @cutoff
                          AND NOT EXISTS (SELECT 1 FROM agent_turns t
                                          WHERE t.session_id=agent_turn_events.session_id
                                            AND t.turn=agent_turn_events.turn
                                            AND t.status='running');
                        DELETE FROM agent_turns
                        WHERE status <> 'running' AND started_at < @cutoff;";
                cmd.Parameters.AddWithValue("@cutoff", cutoff);
                removed += cmd.ExecuteNonQuery();
            }

            if (maxEvents > 0)
            {
                // 估算阈值：取第 maxEvents 条事件的 seq（按 seq 倒序第 maxEvents 条），
                // 删除比它更旧且不属于 running 轮次的事件。
                long threshold;
                using (var cnt = conn.CreateCommand())
                {
                    // Because seq rises with each insert, this picks the maxEvents-th newest
                    // event. Example: maxEvents 3 with seqs 1 to 10 gives OFFSET 2 and threshold
                    // 8, so seqs 1 to 7 go and 8 to 10 stay.
                    cnt.CommandText = "SELECT seq FROM agent_turn_events ORDER BY seq DESC LIMIT 1 OFFSET @offset;";
                    cnt.Parameters.AddWithValue("@offset", maxEvents - 1);
                    var val = cnt.ExecuteScalar();
                    // Fewer rows than maxEvents leave no result, the threshold is 0, and the count
                    // step is skipped.
                    threshold = val == null ? 0 : Convert.ToInt64(val);
                }
                if (threshold > 0)
                {
                    using var cmd = conn.CreateCommand();
                    // Events of running turns survive this delete, so the table can still hold
                    // more than maxEvents rows.
                    cmd.CommandText = @"
                            DELETE FROM agent_turn_events
                            WHERE seq < @threshold
                              AND NOT EXISTS (SELECT 1 FROM agent_turns t
                                              WHERE t.session_id=agent_turn_events.session_id
                                                AND t.turn=agent_turn_events.turn
                                                AND t.status='running');";
                    cmd.Parameters.AddWithValue("@threshold", threshold);
                    removed += cmd.ExecuteNonQuery();
                }
            }
        }
        catch (Exception)
        {
        }
        // Exceptions are swallowed; removed holds whatever was deleted before the failure.
        return removed;
    }

    /// <summary>
    /// 清理已经不存在会话文件的残留事件，防止删除会话后旧事件永远堆积。
    /// 调用方必须提供调用时刻已确认存在的会话 ID 集合；集合为空时不做任何清理。
    /// </summary>
    public int PurgeSessionsNotIn(IEnumerable<string> existingSessionIds)
    {
        // 会话 ID 比较不区分大小写，因此在 C# 侧过滤，而不是交给 SQL NOT IN。
        var existing = (existingSessionIds ?? Array.Empty<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // An empty set would mark every session stale, so it is treated as nothing to clean.
        if (existing.Count == 0) return 0;

        int removed = 0;
        var toPurge = new List<string>();
        try
        {
            using var conn = Open();

            // 1) 已经完结轮次所属的会话 (status <> 'running')
            using (var cmd = conn.CreateCommand())
            {
                // Only sessions with a finished turn are taken here; a session seen only through
                // running turns is left alone.
                cmd.CommandText = "SELECT DISTINCT session_id FROM agent_turns WHERE status<>'running';";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var sid = reader.GetString(0);
                    if (!existing.Contains(sid, StringComparer.OrdinalIgnoreCase))
                        toPurge.Add(sid);
                }
            }

            // 2) 事件表中出现的会话（含未写 agent_turns 的孤立事件）
            using (var cmd = conn.CreateCommand())
            {
                // Catches sessions whose events exist without any finished agent_turns row.
                cmd.CommandText = "SELECT DISTINCT session_id FROM agent_turn_events;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    var sid = reader.GetString(0);
                    if (!existing.Contains(sid, StringComparer.OrdinalIgnoreCase)
                        && !toPurge.Contains(sid))
                        toPurge.Add(sid);
                }
            }

            // Each stale session goes through PurgeSession, which opens its own connection and
            // still keeps running-turn rows.
            foreach (var sid in toPurge)
                removed += PurgeSession(sid);
        }
        catch (Exception)
        {
        }
        return removed;
    }

    // ── 工具方法 ───────────────────────────────────────────────────────

    private static string SerializePayload(object? payload)
    {
        if (payload == null) return "{}";
        try
        {
            var json = JsonSerializer.Serialize(payload);
            // payload 超过 4000 字符时截断，防止单个事件行异常大
            if (json.Length > 4000)
            {
                return JsonSerializer.Serialize(new
                {
                    truncated = true,
                    length = json.Length,
                    preview = json[..4000]
                });
            }
            return json;
        }
        catch
        {
            // A serialization failure stores an empty object, the same as a null payload.
            return "{}";
        }
    }

    private static JsonElement ParsePayload(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // Clone detaches the element from the document disposed on return; blank or malformed
            // JSON falls back to an empty object.
            return doc.RootElement.Clone();
        }
        catch
        {
            using var doc = JsonDocument.Parse("{}");
            return doc.RootElement.Clone();
        }
    }
}
