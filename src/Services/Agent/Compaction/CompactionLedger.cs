/*
 * Persists compaction results and cache-hit probes in two SQLite tables reached through
 * MemoryDb.Open, and reads them back. Each method opens its own connection and swallows every
 * exception. On failure it returns a neutral value: nothing, an empty list, 0 or false. Rows are
 * written with status 'ok'; Rollback turns them into 'rolled_back', and Count sees only 'ok' rows.
 * Timestamps are stored as round-trip ("o") UTC strings and parsed back with DateTime.Parse.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 一条缓存命中探测记录。
/// </summary>
public sealed class CacheProbeRecord
{
    public long Id { get; set; }
    public string SessionId { get; set; } = "";
    public string Phase { get; set; } = "";
    public int HitTokens { get; set; }
    public int MissTokens { get; set; }
    /// <summary>
    /// hit / (hit + miss), from 0 to 1.
    /// </summary>
    public double CachedRatio { get; set; }
    /// <summary>
    /// Stored as at least 0, so the default -1 reads back as 0.
    /// </summary>
    public int GapMs { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// One row of session_compactions, carrying the same fields that Record takes from a
/// CompactionResult.
/// </summary>
public sealed class CompactionRecord
{
    public long Id { get; set; }
    public string SessionId { get; set; } = "";
    public string Trigger { get; set; } = "";
    public string Provider { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Truncated to 2000 characters plus an ellipsis when written.
    /// </summary>
    public string Summary { get; set; } = "";
    public int TokensBefore { get; set; }
    public int TokensAfter { get; set; }
    public int ShadowedStart { get; set; }
    public int ShadowedEnd { get; set; }
    public int KeptRecent { get; set; }
    /// <summary>
    /// Either 'ok' or 'rolled_back' for rows written and updated here.
    /// </summary>
    public string Status { get; set; } = "";
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// 压缩账本持久化器（读写 session_compactions 表）。
/// </summary>
public static class CompactionLedger
{
    public static void Record(CompactionResult result)
    {
        // Only applied results are written; a null or unapplied result is ignored.
        if (result == null || !result.Applied) return;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO session_compactions
                    (session_id,trigger,provider,model,summary,tokens_before,tokens_after,
                     shadowed_start,shadowed_end,kept_recent,status,created_at)
                    VALUES (@sid,@tr,@pr,@mo,@su,@tb,@ta,@ss,@se,@kr,@st,@at)";
            cmd.Parameters.AddWithValue("@sid", result.SessionId ?? "");
            cmd.Parameters.AddWithValue("@tr", result.Trigger ?? "");
            cmd.Parameters.AddWithValue("@pr", result.Provider ?? "");
            cmd.Parameters.AddWithValue("@mo", result.Model ?? "");
            cmd.Parameters.AddWithValue("@su", Truncate(result.Summary, 2000));
            cmd.Parameters.AddWithValue("@tb", result.TokensBefore);
            cmd.Parameters.AddWithValue("@ta", result.TokensAfter);
            cmd.Parameters.AddWithValue("@ss", result.ShadowedStart);
            cmd.Parameters.AddWithValue("@se", result.ShadowedEnd);
            cmd.Parameters.AddWithValue("@kr", result.KeptRecent);
            // A null status is stored as "ok", so Count and Rollback will see the row.
            cmd.Parameters.AddWithValue("@st", result.Status ?? "ok");
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception) { /* 账本写入失败不应阻塞主流程 */ }
    }

    public static void RecordCacheProbe(
        string sessionId,
        string phase,
        int hitTokens,
        int missTokens,
        int gapMs = -1)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // A probe with no positive hit or miss tokens is not stored.
        if (hitTokens <= 0 && missTokens <= 0) return;
        var total = hitTokens + missTokens;
        // 300 hit and 100 miss tokens give 0.75; the guard avoids dividing by zero.
        var ratio = total > 0 ? (double)hitTokens / total : 0;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO session_cache_probes
                    (session_id,phase,hit_tokens,miss_tokens,cached_ratio,gap_ms,created_at)
                    VALUES (@sid,@ph,@hit,@miss,@ratio,@gap,@at)";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            // A blank phase is stored as "normal".
            cmd.Parameters.AddWithValue("@ph", string.IsNullOrWhiteSpace(phase) ? "normal" : phase);
            cmd.Parameters.AddWithValue("@hit", hitTokens);
            cmd.Parameters.AddWithValue("@miss", missTokens);
            cmd.Parameters.AddWithValue("@ratio", ratio);
            cmd.Parameters.AddWithValue("@gap", Math.Max(0, gapMs));
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception) { }
    }

    public static List<CacheProbeRecord> ListCacheProbes(string? sessionId = null, int limit = 50)
    {
        var list = new List<CacheProbeRecord>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // An empty @sid matches every row, which is how a null sessionId lists all sessions;
            // results are newest first by id.
            cmd.CommandText = @"SELECT id,session_id,phase,hit_tokens,miss_tokens,cached_ratio,gap_ms,created_at
                    FROM session_cache_probes
                    WHERE (@sid='' OR session_id=@sid)
                    ORDER BY id DESC LIMIT @lim";
            cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
            // limit is raised to at least 1, so 0 still returns up to one row.
            cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new CacheProbeRecord
                {
                    Id = r.GetInt64(0),
                    SessionId = r.IsDBNull(1) ? "" : r.GetString(1),
                    Phase = r.IsDBNull(2) ? "" : r.GetString(2),
                    HitTokens = r.IsDBNull(3) ? 0 : r.GetInt32(3),
                    MissTokens = r.IsDBNull(4) ? 0 : r.GetInt32(4),
                    CachedRatio = r.IsDBNull(5) ? 0 : r.GetDouble(5),
                    GapMs = r.IsDBNull(6) ? 0 : r.GetInt32(6),
                    CreatedAt = r.IsDBNull(7) ? default : DateTime.Parse(r.GetString(7)),
                });
            }
        }
        catch (Exception) { }
        return list;
    }

    public static int Count(string? sessionId = null)
    {
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT COUNT(*) FROM session_compactions
                    WHERE (@sid='' OR session_id=@sid) AND status='ok'";
            cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
            // ExecuteScalar returns the COUNT as a 64-bit value, which is narrowed here.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
        }
        catch (Exception) { return 0; }
    }

    public static List<CompactionRecord> List(string? sessionId = null, int limit = 20)
    {
        var list = new List<CompactionRecord>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id,session_id,trigger,provider,model,summary,
                        tokens_before,tokens_after,shadowed_start,shadowed_end,kept_recent,status,created_at
                    FROM session_compactions
                    WHERE (@sid='' OR session_id=@sid)
                    ORDER BY id DESC LIMIT @lim";
            cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
            cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit));
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new CompactionRecord
                {
                    Id = r.GetInt64(0),
                    SessionId = r.IsDBNull(1) ? "" : r.GetString(1),
                    Trigger = r.IsDBNull(2) ? "" : r.GetString(2),
                    Provider = r.IsDBNull(3) ? "" : r.GetString(3),
                    Model = r.IsDBNull(4) ? "" : r.GetString(4),
                    Summary = r.IsDBNull(5) ? "" : r.GetString(5),
                    TokensBefore = r.IsDBNull(6) ? 0 : r.GetInt32(6),
                    TokensAfter = r.IsDBNull(7) ? 0 : r.GetInt32(7),
                    ShadowedStart = r.IsDBNull(8) ? 0 : r.GetInt32(8),
                    ShadowedEnd = r.IsDBNull(9) ? 0 : r.GetInt32(9),
                    KeptRecent = r.IsDBNull(10) ? 0 : r.GetInt32(10),
                    Status = r.IsDBNull(11) ? "" : r.GetString(11),
                    CreatedAt = r.IsDBNull(12) ? default : DateTime.Parse(r.GetString(12)),
                });
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>回滚某次压缩：把记录标为 rolled_back。</summary>
    public static bool Rollback(long id)
    {
        // Non-positive ids are rejected without opening the database.
        if (id <= 0) return false;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE session_compactions SET status='rolled_back'
                    WHERE id=@id AND status='ok'";
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>清理超过保留期的账本记录。返回删除条数。</summary>
    public static int Prune(int keepDays = 180)
    {
        try
        {
            // The cutoff is compared as text. Values written by Record use the fixed-width UTC
            // round-trip format, whose text order follows time order. A negative keepDays is
            // treated as 0, which deletes every row older than now.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, keepDays)).ToString("o");
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // Only compaction rows are pruned; cache probe rows stay.
            cmd.CommandText = "DELETE FROM session_compactions WHERE created_at < @cut";
            cmd.Parameters.AddWithValue("@cut", cutoff);
            return cmd.ExecuteNonQuery();
        }
        catch (Exception) { return 0; }
    }

    /// <summary>
    /// A 2500-character summary becomes its first 2000 characters plus "…"; null or empty becomes
    /// "".
    /// </summary>
    private static string Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");
}
