/*
 * Records suspected duplicate memory pairs in memory_consolidation_candidates for a user to
 * confirm or ignore; nothing here merges or edits memories. Suggest inserts or refreshes an open
 * pair, and Get and List read pairs joined with both memory rows. Resolve moves an open pair to a
 * final status once. Every database error is caught and becomes false, null or an empty list.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>一条待裁决的疑似重复对（含两侧正文）。</summary>
public sealed class MemoryConsolidationCandidate
{
    public long Id { get; set; }
    public long LoserId { get; set; }
    public long WinnerId { get; set; }
    /// <summary>
    /// Similarity score as passed to Suggest; List sorts by it, highest first, and a NULL column
    /// reads as 0.
    /// </summary>
    public double Score { get; set; }
    public string Reason { get; set; } = "";
    public string Status { get; set; } = "open";
    /// <summary>
    /// Parsed from the stored round-trip string; it is default(DateTime) when missing or
    /// unparsable.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public string LoserKey { get; set; } = "";
    /// <summary>
    /// Read from the joined memory rows at query time, so these show the memories' current text,
    /// not the text when the pair was suggested.
    /// </summary>
    public string LoserContent { get; set; } = "";
    public string WinnerKey { get; set; } = "";
    public string WinnerContent { get; set; } = "";
}

/// <summary>
/// 记忆整理的候选对"落库"层：待人工裁决的疑似重复对。
///
/// <b>落库 ≠ 合并</b>：这里只记录候选对及其裁决状态（open → confirmed / ignored），
/// 由用户在记忆页确认或忽略。winner 在建候选时就定死（<c>loser_id</c>/<c>winner_id</c>）。
///
/// 纯静态：不依赖任何 UI 程序集。
/// </summary>
public static class MemoryConsolidationCandidateStore
{
    /// <summary>记一条候选；已存在同一条待裁决对时更新分数（不重复插行）。写失败即吞 —— 整理不得挡用户。</summary>
    public static bool Suggest(long loserId, long winnerId, double score, string reason)
    {
        // Zero, negative or self-paired ids are refused before the database is opened.
        if (loserId <= 0 || winnerId <= 0 || loserId == winnerId) return false;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // The conflict target carries WHERE status='open', so only an open row for the same
            // ordered pair is refreshed; SQLite needs a matching partial unique index for this.
            // Order matters: (1,2) and (2,1) are separate candidates.
            cmd.CommandText = @"INSERT INTO memory_consolidation_candidates
                        (loser_id, winner_id, score, reason, status, created_at)
                    VALUES (@l, @w, @s, @r, 'open', @at)
                    ON CONFLICT(loser_id, winner_id) WHERE status='open' DO UPDATE SET
                        score=excluded.score, reason=excluded.reason";
            cmd.Parameters.AddWithValue("@l", loserId);
            cmd.Parameters.AddWithValue("@w", winnerId);
            cmd.Parameters.AddWithValue("@s", score);
            cmd.Parameters.AddWithValue("@r", reason ?? "");
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            // True when a row was inserted or updated.
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>单条候选（含两侧正文）；取不到或读库出错就是 null。</summary>
    public static MemoryConsolidationCandidate? Get(long id) =>
        Query(@"WHERE c.id=@id", cmd => cmd.Parameters.AddWithValue("@id", id), 1).FirstOrDefault();

    /// <summary>
    /// 待裁决列表（记忆页只读）。只列出状态为 open 且两侧记忆都未归档的候选，
    /// 免得界面上挂着一条已经无法确认的候选。
    /// </summary>
    public static List<MemoryConsolidationCandidate> List(int limit = 50) => Query(
        @"WHERE c.status='open'
                        AND l.is_archived=0 AND w.is_archived=0
                      ORDER BY c.score DESC, c.id DESC LIMIT @lim",
        cmd => cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit)), limit);

    /// <summary>裁决后落状态（confirmed / ignored）；只放行 open → 终局，不可逆。</summary>
    public static bool Resolve(long id, string status)
    {
        // Only a blank status is refused; any other text is written as given.
        if (id <= 0 || string.IsNullOrWhiteSpace(status)) return false;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // The status='open' guard means a second Resolve on the same id updates nothing and
            // returns false.
            cmd.CommandText = @"UPDATE memory_consolidation_candidates
                    SET status=@s, resolved_at=@at WHERE id=@id AND status='open'";
            cmd.Parameters.AddWithValue("@s", status);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Inner joins drop any candidate whose loser or winner row no longer exists. Get adds no
    /// status or archive filter, while List filters on both.
    /// </summary>
    private static List<MemoryConsolidationCandidate> Query(string where, Action<SqliteCommand> bind, int limit)
    {
        var list = new List<MemoryConsolidationCandidate>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT c.id, c.loser_id, c.winner_id, c.score, c.reason,
                        c.status, c.created_at,
                        l.key, l.content, w.key, w.content
                    FROM memory_consolidation_candidates c
                    JOIN memories l ON l.id=c.loser_id
                    JOIN memories w ON w.id=c.winner_id
                    " + where;
            // bind may be null when the where clause has no parameters.
            bind?.Invoke(cmd);
            using var rd = cmd.ExecuteReader();
            // If reading fails partway, the catch keeps the rows already read and returns them.
            while (rd.Read())
            {
                list.Add(new MemoryConsolidationCandidate
                {
                    Id = rd.GetInt64(0), LoserId = rd.GetInt64(1), WinnerId = rd.GetInt64(2),
                    Score = rd.IsDBNull(3) ? 0 : rd.GetDouble(3),
                    Reason = rd.IsDBNull(4) ? "" : rd.GetString(4),
                    Status = rd.IsDBNull(5) ? "" : rd.GetString(5),
                    CreatedAt = ParseTime(rd.IsDBNull(6) ? null : rd.GetString(6)),
                    LoserKey = rd.IsDBNull(7) ? "" : rd.GetString(7),
                    LoserContent = rd.IsDBNull(8) ? "" : rd.GetString(8),
                    WinnerKey = rd.IsDBNull(9) ? "" : rd.GetString(9),
                    WinnerContent = rd.IsDBNull(10) ? "" : rd.GetString(10),
                });
            }
        }
        catch (Exception) { }
        return list;
    }

    /// <summary>
    /// RoundtripKind keeps the UTC kind of strings written with the "o" format.
    /// </summary>
    private static DateTime ParseTime(string? raw) =>
        DateTime.TryParse(raw, null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : default;
}
