/*
 * Holds pairs of memories flagged as possibly contradicting each other until a user decides on
 * them. Upsert registers a pair or refreshes it while it is still open. OpenMemoryIds gives the
 * ids involved in undecided pairs. List and Get join both memories so the page can show their key
 * and content side by side. Resolve and ResolveByPair both go through Update, which changes only
 * open rows. Every method catches exceptions and falls back to false or an empty result.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>一对待复核的疑似矛盾记忆（含两侧 key 与正文）。</summary>
public sealed class MemoryReview
{
    public long Id { get; set; }
    public long MemoryA { get; set; }
    public long MemoryB { get; set; }
    public double Score { get; set; }
    public string Reason { get; set; } = "";
    public string Status { get; set; } = "open";
    public DateTime CreatedAt { get; set; }
    public string KeyA { get; set; } = "";
    public string ContentA { get; set; } = "";
    public string KeyB { get; set; } = "";
    public string ContentB { get; set; } = "";
}

/// <summary>
/// 矛盾复核队列（memory_reviews）：巩固器登记，用户在记忆页裁决（open → dismissed / merged）。
/// 处于 open 的两条记忆不进入注入块。
/// </summary>
public static class MemoryReviewStore
{
    /// <summary>登记一对；同一对仍 open 时只更新分数与原因，已裁决的不再打扰。</summary>
    public static bool Upsert(long memoryA, long memoryB, double score, string reason)
    {
        // Rejects non-positive ids and self-pairs. Pair order is kept as given, so (a,b) and (b,a)
        // are different rows, and ResolveByPair checks both orders.
        if (memoryA <= 0 || memoryB <= 0 || memoryA == memoryB) return false;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // The conflict target requires a unique constraint on (memory_a, memory_b). The WHERE
            // on DO UPDATE leaves a dismissed or merged pair untouched, so ExecuteNonQuery returns
            // 0 and Upsert returns false.
            cmd.CommandText = @"INSERT INTO memory_reviews (memory_a, memory_b, score, reason, status, created_at)
                    VALUES (@a, @b, @s, @r, 'open', @at)
                    ON CONFLICT(memory_a, memory_b) DO UPDATE SET score=excluded.score, reason=excluded.reason
                    WHERE memory_reviews.status='open'";
            cmd.Parameters.AddWithValue("@a", memoryA);
            cmd.Parameters.AddWithValue("@b", memoryB);
            cmd.Parameters.AddWithValue("@s", score);
            cmd.Parameters.AddWithValue("@r", reason ?? "");
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            // True both for a new row and for a refreshed open row.
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>所有 open 复核项涉及的记忆 id。</summary>
    public static HashSet<long> OpenMemoryIds()
    {
        var ids = new HashSet<long>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT memory_a, memory_b FROM memory_reviews WHERE status='open'";
            using var r = cmd.ExecuteReader();
            // Each open row adds both of its ids; the set removes repeats when one memory appears
            // in several pairs.
            while (r.Read()) { ids.Add(r.GetInt64(0)); ids.Add(r.GetInt64(1)); }
        }
        catch (Exception) { }
        return ids;
    }

    /// <summary>open 且两侧都仍活跃的复核项。</summary>
    public static List<MemoryReview> List(int limit = 50) => Query(
        @"WHERE v.status='open' AND a.is_archived=0 AND b.is_archived=0
              ORDER BY v.score DESC, v.id DESC LIMIT @lim",
        cmd => cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit)));

    /// <summary>
    /// No status filter, so resolved pairs are returned too. The result is null if either memory
    /// row is gone, because both joins are inner.
    /// </summary>
    public static MemoryReview? Get(long id) =>
        Query("WHERE v.id=@id", cmd => cmd.Parameters.AddWithValue("@id", id)).FirstOrDefault();

    /// <summary>裁决：只放行 open → 终局。</summary>
    public static bool Resolve(long id, string status) => Update("id=@id", cmd => cmd.Parameters.AddWithValue("@id", id), status);

    /// <summary>按记忆对裁决（两种顺序都算）。</summary>
    public static bool ResolveByPair(long a, long b, string status) => Update(
        "((memory_a=@a AND memory_b=@b) OR (memory_a=@b AND memory_b=@a))",
        cmd => { cmd.Parameters.AddWithValue("@a", a); cmd.Parameters.AddWithValue("@b", b); }, status);

    /// <summary>
    /// The where text is inserted into the SQL as is, with values bound through bind. The result is
    /// false for a blank status, no match, an already resolved pair, or an error.
    /// </summary>
    private static bool Update(string where, Action<SqliteCommand> bind, string status)
    {
        if (string.IsNullOrWhiteSpace(status)) return false;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"UPDATE memory_reviews SET status=@st, resolved_at=@at WHERE {where} AND status='open'";
            cmd.Parameters.AddWithValue("@st", status);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            bind(cmd);
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    private static List<MemoryReview> Query(string where, Action<SqliteCommand> bind)
    {
        var list = new List<MemoryReview>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT v.id, v.memory_a, v.memory_b, v.score, v.reason, v.status, v.created_at,
                        a.key, a.content, b.key, b.content
                    FROM memory_reviews v
                    JOIN memories a ON a.id=v.memory_a
                    JOIN memories b ON b.id=v.memory_b
                    " + where;
            bind(cmd);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                string S(int i) => rd.IsDBNull(i) ? "" : rd.GetString(i);
                list.Add(new MemoryReview
                {
                    Id = rd.GetInt64(0), MemoryA = rd.GetInt64(1), MemoryB = rd.GetInt64(2),
                    Score = rd.IsDBNull(3) ? 0 : rd.GetDouble(3), Reason = S(4), Status = S(5),
                    CreatedAt = DateTime.TryParse(S(6), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : default,
                    KeyA = S(7), ContentA = S(8), KeyB = S(9), ContentB = S(10)
                });
            }
        }
        catch (Exception) { }
        return list;
    }
}
