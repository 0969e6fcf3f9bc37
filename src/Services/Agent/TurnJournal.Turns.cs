/*
 * Journals agent turns in SQLite. agent_turn_events is an append-only event log ordered by seq,
 * and agent_turns holds one status row per session and turn. BeginTurn and EndTurn each append a
 * turn/start or turn/end event, then insert or update the status row. Read replays events for
 * incremental tailing, while RunningTurn, FindOpenTurns and FindSessionsWithOpenTurns query rows
 * still marked running, which exposes turns a run left open. Every method opens its own connection
 * through Open and swallows database errors, returning 0, 1 or an empty list so journaling never
 * stops the agent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

public sealed partial class TurnJournal
{
    /// <summary>
    /// EnsureInitialized runs before every connection so the tables exist. busy_timeout makes
    /// SQLite wait up to 5 s on a locked file instead of failing, since many short connections can
    /// overlap.
    /// </summary>
    private SqliteConnection Open()
    {
        EnsureInitialized();
        var conn = new SqliteConnection("Data Source=" + _dbPath + ";Pooling=True;Default Timeout=10");
        conn.Open();
        using var pragma = conn.CreateCommand();
        pragma.CommandText = "PRAGMA busy_timeout=5000;";
        pragma.ExecuteNonQuery();
        return conn;
    }

    /// <summary>
    /// 追加一条轮次事件，返回单调递增的 seq。payload 序列化成 JSON。
    /// 写入失败不抛异常（返回 0，不影响主链路）。
    /// </summary>
    public long Append(string sessionId, int turn, int step,
                       string type, object? payload = null)
    {
        // Blank input returns 0, the same value as a write failure, so callers cannot tell the two
        // apart.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(type)) return 0;
        try
        {
            var json = SerializePayload(payload);
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO agent_turn_events(session_id, turn, step, type, payload, created_at)
                    VALUES(@sid, @turn, @step, @type, @payload, @at);";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@turn", turn);
            cmd.Parameters.AddWithValue("@step", step);
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@payload", json);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();

            // The query reuses the same connection because last_insert_rowid is per connection;
            // the id is returned as the event's seq.
            cmd.CommandText = "SELECT last_insert_rowid();";
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }
        catch (Exception)
        {
            return 0; // 写失败不影响回合继续
        }
    }

    /// <summary>
    /// 读取下一个 turn 编号（MAX(turn)+1）。
    /// </summary>
    public int NextTurn(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return 1;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // This counts status rows, not events: no turns gives 1, and turns 1 to 3 give 4. An
            // error also gives 1.
            cmd.CommandText = "SELECT COALESCE(MAX(turn), 0) + 1 FROM agent_turns WHERE session_id=@sid;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
        }
        catch (Exception)
        {
            return 1;
        }
    }

    /// <summary>
    /// 启动（或重新开始）一个回合，注册到 agent_turns 表，状态置 'running'。
    /// </summary>
    public void BeginTurn(string sessionId, int turn, string? model = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // The event is appended first, so it stays in the log even if the status upsert below
        // fails.
        Append(sessionId, turn, 0, "turn/start", new { model });

        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Restarting an existing turn sets it to running, replaces model and start time, and
            // clears ended_at. end_reason and total_tokens keep their earlier values.
            cmd.CommandText = @"
                    INSERT INTO agent_turns(session_id, turn, status, model, started_at)
                    VALUES(@sid, @turn, 'running', @model, @at)
                    ON CONFLICT(session_id, turn) DO UPDATE SET
                        status='running', model=excluded.model, started_at=excluded.started_at, ended_at=NULL;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@turn", turn);
            cmd.Parameters.AddWithValue("@model", (object?)model ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 结束一个回合，记录终止原因和最终状态。
    /// </summary>
    public void EndTurn(string sessionId, int turn, string status,
                        string? reason = null, string? model = null, int totalTokens = 0)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        Append(sessionId, turn, 0, "turn/end", new { status, reason, model, totalTokens });

        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // This is an UPDATE only, so a turn never begun changes nothing here beyond the
            // appended event. COALESCE keeps the stored model when null is passed.
            cmd.CommandText = @"
                    UPDATE agent_turns SET
                        status=@status, end_reason=@reason,
                        model=COALESCE(@model, model),
                        total_tokens=@total, ended_at=@at
                    WHERE session_id=@sid AND turn=@turn;";
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@reason", (object?)reason ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@model", (object?)model ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@total", totalTokens);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@turn", turn);
            cmd.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 读取某会话（可选指定轮次）的事件流，按 seq 排序。afterSeq 可实现增量 tail。
    /// </summary>
    public IReadOnlyList<TurnEvent> Read(
        string sessionId, int? turn = null, long afterSeq = 0)
    {
        var list = new List<TurnEvent>();
        if (string.IsNullOrWhiteSpace(sessionId)) return list;

        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // seq>@after with the default 0 returns everything; passing the last seen seq, say 42,
            // returns 43 onward.
            cmd.CommandText = turn.HasValue
                ? @"SELECT seq, session_id, turn, step, type, payload, created_at
                        FROM agent_turn_events
                        WHERE session_id=@sid AND turn=@turn AND seq>@after
                        ORDER BY seq;"
                : @"SELECT seq, session_id, turn, step, type, payload, created_at
                        FROM agent_turn_events
                        WHERE session_id=@sid AND seq>@after
                        ORDER BY seq;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@after", afterSeq);
            if (turn.HasValue)
                cmd.Parameters.AddWithValue("@turn", turn.Value);

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var payloadJson = reader.GetString(5);
                var doc = ParsePayload(payloadJson);
                // An unparseable timestamp falls back to the current time instead of dropping the
                // event.
                var createdAt = DateTimeOffset.TryParse(reader.GetString(6), out var parsedDt)
                    ? parsedDt : DateTimeOffset.UtcNow;
                list.Add(new TurnEvent(
                    Seq: reader.GetInt64(0),
                    SessionId: reader.GetString(1),
                    Turn: reader.GetInt32(2),
                    Step: reader.GetInt32(3),
                    Type: reader.GetString(4),
                    Payload: doc,
                    Time: createdAt));
            }
        }
        catch (Exception)
        {
        }

        // After an error mid-read, the rows collected so far are still returned, so the list may
        // be partial.
        return list;
    }

    /// <summary>
    /// 读取某会话当前状态为 'running' 的最新轮次编号；无则返回 0。
    /// </summary>
    public int RunningTurn(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return 0;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // With several turns still running, MAX returns the highest one, and 0 means none.
            cmd.CommandText = @"SELECT COALESCE(MAX(turn), 0) FROM agent_turns
                    WHERE session_id=@sid AND status='running';";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// 查找所有状态为 'running' 的轮次（上次未正常关闭的残留）。
    /// </summary>
    public IReadOnlyList<int> FindOpenTurns(string sessionId)
    {
        var list = new List<int>();
        if (string.IsNullOrWhiteSpace(sessionId)) return list;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT turn FROM agent_turns
                    WHERE session_id=@sid AND status='running' ORDER BY turn;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetInt32(0));
        }
        catch (Exception)
        {
        }
        return list;
    }

    /// <summary>
    /// 查找所有存在未闭合轮次的会话 ID 列表（用于启动恢复）。
    /// </summary>
    public IReadOnlyList<string> FindSessionsWithOpenTurns()
    {
        var list = new List<string>();
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // No session filter applies here; DISTINCT lists each affected session once.
            cmd.CommandText = "SELECT DISTINCT session_id FROM agent_turns WHERE status='running';";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetString(0));
        }
        catch { }
        return list;
    }
}
