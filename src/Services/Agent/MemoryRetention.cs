/*
 * Scores how much a memory is worth keeping at a given moment, and fills in missing tags on old
 * rows. EffectiveImportance combines an exponential decay over idle days with a logarithmic bonus
 * for access count; AgeDays and Explain reuse the same timing helpers. The maintenance side loads
 * every active row through ActiveRows. Preview only counts rows with blank tags. Apply infers tags
 * from key and content, writes them, and logs one ledger entry per changed row.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆保留价值：重要性随闲置时间按半衰期衰减，被访问越多衰减越慢。
/// 容量治理与容量预报按它从低到高淘汰。
/// </summary>
public static class MemoryRetention
{
    /// <summary>闲置多少天后重要性减半</summary>
    public const double HalfLifeDays = 90;

    /// <summary>at 时刻的有效重要性（保留两位小数）。</summary>
    public static double EffectiveImportance(MemoryEntry e, DateTime at)
    {
        // Idle time, not age, drives the decay, so a recent access or update resets it.
        double idle = IdleDays(e, at);
        double decayed = e.Importance * Math.Pow(0.5, idle / HalfLifeDays);
        // Example: importance 5, idle 90 days, 9 accesses gives 5×0.5 + log10(10) = 2.5 + 1 = 3.5.
        // An entry never accessed gets log10(1) = 0 bonus.
        return Math.Round(decayed + Math.Log10(e.AccessCount + 1), 2);
    }

    /// <summary>创建至 at 的整天数。</summary>
    public static int AgeDays(MemoryEntry e, DateTime at)
        => e.CreatedAt == default ? 0 : Math.Max(0, (int)(at.ToUniversalTime() - e.CreatedAt.ToUniversalTime()).TotalDays);

    public static string Explain(MemoryEntry e, DateTime at)
        => $"有效重要性 {EffectiveImportance(e, at):0.##}（原 {e.Importance}，闲置 {(int)IdleDays(e, at)} 天，访问 {e.AccessCount} 次）";

    private static double IdleDays(MemoryEntry e, DateTime at)
    {
        // Idle time counts from the later of last access and last update.
        var last = e.LastAccessAt is { } la && la > e.UpdatedAt ? la : e.UpdatedAt;
        // If both timestamps are unset, idle time is 0, so the entry keeps its full importance.
        return last == default ? 0 : Math.Max(0, (at.ToUniversalTime() - last.ToUniversalTime()).TotalDays);
    }
}

/// <summary>历史记忆的标签补齐：预览不写，应用时只填空标签且每条记一笔账。</summary>
public static class MemoryMaintenance
{
    public static TagBackfillPlan PreviewTagBackfill()
    {
        var plan = new TagBackfillPlan();
        foreach (var (_, key, content, tags, _, _, _) in ActiveRows())
        {
            plan.Total++;
            if (!string.IsNullOrWhiteSpace(tags)) continue;
            plan.Missing++;
            // Keeps only the first ten keys, in id order.
            if (plan.SampleKeys.Count < 10) plan.SampleKeys.Add(key);
        }
        return plan;
    }

    /// <summary>返回实际补上标签的条数（推断不出的保持空）。</summary>
    public static int ApplyTagBackfill()
    {
        int done = 0;
        // ActiveRows uses its own connection and returns a fully read list, so these updates never
        // run while a reader is still open on the table.
        using var conn = MemoryDb.Open();
        foreach (var (id, key, content, tags, hash, sid, proj) in ActiveRows())
        {
            if (!string.IsNullOrWhiteSpace(tags)) continue;
            // The empty first argument means tags come only from the key and content text.
            var inferred = MemoryTags.Resolve("", key + " " + content);
            if (inferred.Length == 0) continue;
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE memories SET tags=@t WHERE id=@id";
            cmd.Parameters.AddWithValue("@t", inferred);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // The ledger row is written with the same command object. The before and after hashes
            // are the same because only tags change, never content.
            MemoryLedger.Append(cmd, id, "tagged", "user", "tag-backfill", hash, hash,
                MemoryLedger.Json(("key", key), ("tags", inferred)), sid, proj);
            done++;
        }
        return done;
    }

    private static List<(long Id, string Key, string Content, string Tags, string Hash, string Sid, string Proj)> ActiveRows()
    {
        var rows = new List<(long, string, string, string, string, string, string)>();
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, key, content, tags, content_hash, session_id, project FROM memories WHERE is_archived=0 ORDER BY id";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            string S(int i) => r.IsDBNull(i) ? "" : r.GetString(i);
            rows.Add((r.GetInt64(0), S(1), S(2), S(3), S(4), S(5), S(6)));
        }
        return rows;
    }
}
