/*
 * Tracks session-scoped semantic memories that keep coming up in recall, so that the user can be
 * offered their promotion. RecordHits bumps a per-memory counter and opens the candidate once the
 * count reaches Threshold. List and Get read candidates joined to their memory rows, Resolve
 * closes an open candidate, and Stats counts rows per status. Every call goes through Open, which
 * adds the project column once per database path. All public methods swallow exceptions and fall
 * back to an empty result, false or zero counts.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 晋升建议（memory_promotion_candidates）：会话记忆每被召回一次记一次命中，
/// 达到 <see cref="Threshold"/> 次后 tracking → open，等用户在记忆页采纳（adopted）或搁置（waived）。
/// 召回时才有项目可知，所以建议的目标项目也记在这里。
/// </summary>
public static class MemoryPromotionStore
{
    /// <summary>晋升所需召回次数</summary>
    public static int Threshold { get; } = 3;

    /// <summary>
    /// Database path whose schema has already been checked; if MemoryDb.Path changes, the next Open
    /// runs the column check again for the new file.
    /// </summary>
    private static string? _schemaFor;

    private static SqliteConnection Open()
    {
        var conn = MemoryDb.Open();
        if (_schemaFor != MemoryDb.Path)
        {
            using var cmd = conn.CreateCommand();
            // Tables created without a project column get one, defaulting to empty, so reads of
            // older rows return "" rather than failing.
            MemoryDb.AddColumnIfMissing(cmd, "memory_promotion_candidates", "project", "TEXT DEFAULT ''");
            _schemaFor = MemoryDb.Path;
        }
        return conn;
    }

    /// <summary>为召回结果里的会话记忆记一次命中。失败即吞 —— 不得拖累召回。</summary>
    public static void RecordHits(IEnumerable<MemoryEntry> entries, string? sessionId, string? project)
    {
        // Only active, session-scope, semantic entries count, so recalling a project or global
        // memory never creates a candidate.
        var hits = entries.Where(e => e.Scope == MemoryScope.Session && !e.IsArchived && e.Kind == MemoryKind.Semantic).ToList();
        if (hits.Count == 0) return;
        try
        {
            using var conn = Open();
            // All hits share one transaction; an exception before Commit discards every hit in the
            // batch and is then swallowed.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Round-trip "o" format, which Query parses back with RoundtripKind.
            var now = DateTime.UtcNow.ToString("o");
            foreach (var e in hits)
            {
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@mid", e.Id);
                cmd.Parameters.AddWithValue("@at", now);
                cmd.Parameters.AddWithValue("@proj", project ?? "");
                // Used only when a new row is inserted: no project means the suggestion targets
                // global scope.
                cmd.Parameters.AddWithValue("@scope", string.IsNullOrWhiteSpace(project) ? "global" : "project");
                cmd.Parameters.AddWithValue("@th", Threshold);
                // SET expressions see the old row values. With Threshold 3, the third hit moves
                // hit_count from 2 to 3, and 2+1>=3 flips tracking to open. Project and suggested
                // scope are overwritten only when this recall knows a project, so a hit without
                // one keeps the earlier target.
                cmd.CommandText = @"UPDATE memory_promotion_candidates
                        SET hit_count=hit_count+1, last_hit_at=@at,
                            project=CASE WHEN @proj<>'' THEN @proj ELSE project END,
                            suggested_scope=CASE WHEN @proj<>'' THEN 'project' ELSE suggested_scope END,
                            status=CASE WHEN status='tracking' AND hit_count+1>=@th THEN 'open' ELSE status END
                        WHERE memory_id=@mid AND status IN ('tracking','open')";
                if (cmd.ExecuteNonQuery() > 0) continue;
                // 已裁决过的不再重新跟踪
                cmd.CommandText = "SELECT COUNT(*) FROM memory_promotion_candidates WHERE memory_id=@mid";
                if (Convert.ToInt64(cmd.ExecuteScalar()) > 0) continue;
                // A new candidate starts at one hit and is open at once only if Threshold is 1 or
                // less, so the threshold rule holds for any value.
                cmd.CommandText = @"INSERT INTO memory_promotion_candidates
                        (memory_id, hit_count, suggested_scope, status, created_at, last_hit_at, project)
                        VALUES (@mid, 1, @scope, CASE WHEN 1>=@th THEN 'open' ELSE 'tracking' END, @at, @at, @proj)";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns null when the id is unknown, when its memory row no longer exists (the join is
    /// inner), or when the query fails.
    /// </summary>
    public static MemoryPromotionCandidate? Get(long id) =>
        Query("WHERE c.id=@id", cmd => cmd.Parameters.AddWithValue("@id", id)).FirstOrDefault();

    /// <summary>待用户决定的建议（open，且记忆仍是活跃的会话记忆）。</summary>
    public static List<MemoryPromotionCandidate> List(int limit = 20) => Query(
        @"WHERE c.status='open' AND m.is_archived=0 AND m.scope='session'
              ORDER BY c.hit_count DESC, c.id DESC LIMIT @lim",
        cmd => cmd.Parameters.AddWithValue("@lim", Math.Max(1, limit)));

    /// <summary>open → adopted / waived。</summary>
    public static bool Resolve(long id, string status)
    {
        // Only a positive id and a non-blank status are checked. The WHERE clause limits the
        // change to open rows, so tracking, adopted or waived candidates return false.
        if (id <= 0 || string.IsNullOrWhiteSpace(status)) return false;
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE memory_promotion_candidates SET status=@s, resolved_at=@at
                    WHERE id=@id AND status='open'";
            cmd.Parameters.AddWithValue("@s", status);
            cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@id", id);
            return cmd.ExecuteNonQuery() > 0;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Statuses outside the four known names are ignored; on error, whatever was counted before the
    /// failure is returned.
    /// </summary>
    public static MemoryPromotionStats Stats()
    {
        var s = new MemoryPromotionStats();
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT status, COUNT(*) FROM memory_promotion_candidates GROUP BY status";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                int n = r.GetInt32(1);
                switch (r.GetString(0))
                {
                    case "tracking": s.Tracking = n; break;
                    case "open": s.Open = n; break;
                    case "adopted": s.Adopted = n; break;
                    case "waived": s.Waived = n; break;
                }
            }
        }
        catch (Exception) { }
        return s;
    }

    /// <summary>
    /// The where text is appended as is after the join; values reach it only through bind, which
    /// runs after CommandText is set.
    /// </summary>
    private static List<MemoryPromotionCandidate> Query(string where, Action<SqliteCommand> bind)
    {
        var list = new List<MemoryPromotionCandidate>();
        try
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT c.id, c.memory_id, c.hit_count, c.created_at, m.key, m.content, m.type,
                        m.session_id, c.project, c.suggested_scope, c.status
                    FROM memory_promotion_candidates c
                    JOIN memories m ON m.id=c.memory_id
                    " + where;
            bind(cmd);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                // Null text columns read as "".
                string S(int i) => rd.IsDBNull(i) ? "" : rd.GetString(i);
                // An unparsable created_at becomes default(DateTime) instead of skipping the row.
                list.Add(new MemoryPromotionCandidate
                {
                    Id = rd.GetInt64(0), MemoryId = rd.GetInt64(1), HitCount = rd.GetInt32(2),
                    CreatedAt = DateTime.TryParse(S(3), null, System.Globalization.DateTimeStyles.RoundtripKind, out var at) ? at : default,
                    Key = S(4), Content = S(5), Type = S(6), SessionId = S(7), Project = S(8),
                    SuggestedScope = S(9), Status = S(10)
                });
            }
        }
        catch (Exception) { }
        return list;
    }
}
