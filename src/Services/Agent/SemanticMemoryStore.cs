/*
 * Stores and searches free-form memory rows in a SQLite `memories` table, always limited to kind=0
 * and grouped into buckets by scope, session and project. Save upserts a row by its
 * scope/session/project/key coordinates, writes a ledger entry, queues the content for embedding,
 * and then checks the bucket's total characters against BucketCharLimit. Recall tokenizes the
 * query and collects keyword candidates bucket by bucket in session, project, global order. It
 * adds vector neighbours, fuses the two rankings with reciprocal rank fusion, multiplies by a
 * per-entry score and cuts to the limit. A key-based seen set shared by both legs keeps only the
 * first entry per key, so bucket order decides which duplicate survives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆 2.0 持久化 core。**kind 无类型**（ADR-I1）：所有记忆同一张表，默认层级 =
/// 会话 > 项目 > 全局。
///
/// 硬约束收敛于 <see cref="Save"/>：长度、去重、淘汰。
/// </summary>
public class SemanticMemoryStore
{
    /// <summary>字符量上限（LENGTH(content) 之和）。默认 8000；AP_LAB=1 → 200000。</summary>
    public int BucketCharLimit { get; } =
        Environment.GetEnvironmentVariable("AP_LAB") == "1" ? 200_000 : 8_000;

    // ─── 写入/去重 ─────────────────────────────────────────────────

    /// <summary>写入一条语义记忆（UPSERT）。</summary>
    public bool Save(MemoryWriteRequest req)
    {
        // Content must be non-blank and hold at least 15 non-whitespace characters. Otherwise
        // false is returned before any database, ledger or embedding work happens.
        if (!ShouldSave(req.Content)) return false;

        var scopeStr = MemoryEnums.Wire(req.Scope);
        var hash = MemoryHash.ContentHash(req.Content);
        // The round-trip "o" format in UTC makes updated_at strings sort chronologically, which
        // the date filters in AppendHardFilters rely on.
        var now = DateTime.UtcNow.ToString("o");

        using var conn = MemoryDb.Open();
        // UPSERT：四坐标（scope + session_id + project + key）已存在则 UPDATE，不存在则 INSERT
        using (var lookup = conn.CreateCommand())
        {
            // The lookup does not filter on is_archived, so it can match an archived row. The
            // UPDATE below then revives that row by setting is_archived=0.
            lookup.CommandText = @"SELECT id, content_hash FROM memories
                WHERE kind=0 AND scope=@scope AND session_id=@sid AND project=@proj AND key=@key LIMIT 1";
            Bind(lookup, scopeStr, req);
            // Zero marks "not found"; SQLite assigns rowids from 1 for ordinary inserts.
            long exId = 0; string oldHash = "";
            using (var r = lookup.ExecuteReader())
                if (r.Read())
                { exId = r.GetInt64(0); oldHash = r.IsDBNull(1) ? "" : r.GetString(1); }
            // The same command object is reused for the write, so the coordinate parameters bound
            // for the lookup are dropped first.
            lookup.Parameters.Clear();

            long targetId;
            if (exId != 0)
            {
                // Scope, session, project, key and created_at are left untouched because they are
                // the lookup coordinates and the original creation time.
                lookup.CommandText = @"UPDATE memories SET content=@c, type=@t, tags=@tags, source=@src,
                        importance=@imp, is_pinned=@pin, content_hash=@hash, updated_at=@ua, is_archived=0
                    WHERE id=@id";
                lookup.Parameters.AddWithValue("@c", req.Content);
                lookup.Parameters.AddWithValue("@t", req.Type);
                lookup.Parameters.AddWithValue("@tags", req.Tags);
                lookup.Parameters.AddWithValue("@src", req.Source);
                lookup.Parameters.AddWithValue("@imp", req.Importance);
                lookup.Parameters.AddWithValue("@pin", req.Pinned ? 1 : 0);
                lookup.Parameters.AddWithValue("@hash", hash);
                lookup.Parameters.AddWithValue("@ua", now);
                lookup.Parameters.AddWithValue("@id", exId);
                // The old and new content hashes both go to the ledger, so an unchanged re-save
                // shows up as an update with identical hashes.
                lookup.ExecuteNonQuery();
                targetId = exId;
                // memory ledger（UPDATED）
                MemoryLedger.Append(lookup, targetId, "updated", "agent", req.Source, oldHash, hash,
                    MemoryLedger.Json(("key", req.Key), ("type", req.Type), ("scope", scopeStr)), req.SessionId, req.Project);
            }
            else
            {
                lookup.CommandText = @"INSERT INTO memories
                    (kind, scope, session_id, project, type, key, content, tags, source,
                     importance, created_at, updated_at, is_pinned, content_hash)
                    VALUES (0, @scope, @sid, @proj, @t, @key, @c, @tags, @src, @imp, @now, @now, @pin, @hash)";
                lookup.Parameters.AddWithValue("@scope", scopeStr);
                lookup.Parameters.AddWithValue("@sid", req.SessionId);
                lookup.Parameters.AddWithValue("@proj", req.Project);
                lookup.Parameters.AddWithValue("@t", req.Type);
                lookup.Parameters.AddWithValue("@key", req.Key);
                lookup.Parameters.AddWithValue("@c", req.Content);
                lookup.Parameters.AddWithValue("@tags", req.Tags);
                lookup.Parameters.AddWithValue("@src", req.Source);
                lookup.Parameters.AddWithValue("@imp", req.Importance);
                lookup.Parameters.AddWithValue("@now", now);
                lookup.Parameters.AddWithValue("@pin", req.Pinned ? 1 : 0);
                lookup.Parameters.AddWithValue("@hash", hash);
                lookup.ExecuteNonQuery();
                lookup.Parameters.Clear();
                // last_insert_rowid is per connection, so it must run on this same connection
                // right after the INSERT.
                lookup.CommandText = "SELECT last_insert_rowid();";
                targetId = Convert.ToInt64(lookup.ExecuteScalar());
                // memory ledger（CREATED）
                MemoryLedger.Append(lookup, targetId, "created", "agent", req.Source, "", hash,
                    MemoryLedger.Json(("key", req.Key), ("type", req.Type), ("scope", scopeStr)), req.SessionId, req.Project);
            }

            // 入队 embedding —— 新记忆 & 内容变了都重算
            MemoryEmbeddingIndex.Enqueue(targetId, req.Content);

            // The bound is checked after the write so the new or changed content counts toward the
            // bucket total.
            EnforceBound(scopeStr, req.SessionId, req.Project);
            return true;
        }
    }

    /// <summary>
    /// Binds the four coordinate parameters used by the upsert lookup; values are passed as given,
    /// not normalised.
    /// </summary>
    private static void Bind(SqliteCommand cmd, string scope, MemoryWriteRequest req)
    {
        cmd.Parameters.AddWithValue("@scope", scope);
        cmd.Parameters.AddWithValue("@sid", req.SessionId);
        cmd.Parameters.AddWithValue("@proj", req.Project);
        cmd.Parameters.AddWithValue("@key", req.Key);
    }

    /// <summary>无类型记忆按**字符量**限桶：超 BucketCharLimit 淘最低价值。</summary>
    private void EnforceBound(string scope, string sessionId, string project)
    {
        // The bucket is the exact (scope, session_id, project) triple for every scope, including
        // global, and only active rows count.
        long used;
        using (var conn = MemoryDb.Open())
        using (var cnt = conn.CreateCommand())
        {
            cnt.CommandText = @"SELECT COALESCE(SUM(LENGTH(content)),0) FROM memories
                    WHERE kind=0 AND scope=@s and session_id=@sid AND project=@proj AND is_archived=0";
            cnt.Parameters.AddWithValue("@s", scope);
            cnt.Parameters.AddWithValue("@sid", sessionId);
            cnt.Parameters.AddWithValue("@proj", project);
            used = Convert.ToInt64(cnt.ExecuteScalar());
        }
        // Example with the default limit of 8000: if active content totals 8350 characters,
        // MemoryService is asked to archive 350 characters' worth.
        if (used <= BucketCharLimit) return;
        // 委托服务层逐条归档（写账本）
        MemoryService.Instance.ArchiveLowestValue(scope, sessionId, project, used - BucketCharLimit);
    }

    /// <summary>
    /// "hello world" has 10 non-whitespace characters and is rejected; whitespace is ignored, so
    /// spacing cannot inflate the count.
    /// </summary>
    private static bool ShouldSave(string content) =>
        !string.IsNullOrWhiteSpace(content)
        && content.Count(c => !char.IsWhiteSpace(c)) >= 15;

    // ─── 检索 ────────────────────────────────────────────────────

    /// <summary>
    /// 语义记忆检索：FTS 候选 + LIKE 单词 OR 关键词路径，加向量召回路径，RRF 融合后排序截断。
    /// 可选传入 BoostTags 时，命中 tag 的候选乘一个 ∈[1,2.0] 的加权因子（见 <see cref="MemoryTags.Boost"/>）。
    /// </summary>
    public List<MemoryEntry> Recall(MemoryRecallRequest req)
    {
        var results = new List<MemoryEntry>();
        if (string.IsNullOrWhiteSpace(req.Query)) return results;

        // Tokens shorter than 2 characters are dropped here, including the single CJK characters
        // Tokenize keeps. For "RAG 检索" the words are "rag" and "检索", while "a 图" yields none.
        var words = MemoryFts.LimitWords(Tokenize(req.Query).Where(w => w.Length >= 2).Distinct());
        if (words.Count == 0) return results;

        // ── 召回轨迹：req.Trace 为 null → 全程 no-op。
        var trace = req.Trace;
        // Trace fields are filled before any query runs, so even an empty result still records the
        // request and its filters.
        if (trace != null)
        {
            trace.Query = req.Query;
            trace.SessionId = req.SessionId ?? "";
            trace.Project = req.Project ?? "";
            trace.Scope = req.Scope.HasValue ? MemoryEnums.Wire(req.Scope.Value) : null;
            trace.FilterTags = req.Tags == null ? "" : string.Join(",", req.Tags);
            trace.BoostTags = req.BoostTags == null ? "" : string.Join(",", req.BoostTags);
            trace.Limit = req.Limit;
            trace.Words = words;

            if (req.Tags is { Count: > 0 })
                trace.Filters.Add("tags=" + string.Join(",", req.Tags));
            if (req.Scope != null) trace.Filters.Add("scope=" + MemoryEnums.Wire(req.Scope.Value));
            if (req.DateFrom != null) trace.Filters.Add("from=" + req.DateFrom.Value.ToString("yyyy-MM-dd"));
            if (req.DateTo != null) trace.Filters.Add("to=" + req.DateTo.Value.ToString("yyyy-MM-dd"));
        }

        // One connection serves the FTS lookup, every keyword bucket, the vector leg and the id
        // back-fetch.
        using var conn = MemoryDb.Open();

        // FTS5 候选集。
        var idFilter = MemoryFts.MatchIds(conn, "memories_fts", words);

        // 作用域按 session → project → global 顺序搜索；请求指定了 Scope 时只查该层。
        var effective = new List<(MemoryScope Scope, bool SessionOnly, bool ProjectOnly)>();
        // An explicit Project scope with an empty project adds no bucket, so the keyword leg finds
        // nothing and only the vector leg can return results.
        if (req.Scope is { } s)
        {
            switch (s) {
                case MemoryScope.Session: effective.Add((MemoryScope.Session, true, false)); break;
                case MemoryScope.Project: if (!string.IsNullOrEmpty(req.Project)) effective.Add((MemoryScope.Project, false, true)); break;
                case MemoryScope.Global: effective.Add((MemoryScope.Global, false, false)); break;
            }
        }
        else
        {
            // Session comes first, so a session entry hides project or global entries with the
            // same key via the shared seenKeys.
            effective.Add((MemoryScope.Session, true, false));
            if (!string.IsNullOrEmpty(req.Project)) effective.Add((MemoryScope.Project, false, true));
            effective.Add((MemoryScope.Global, false, false));
        }
        // Key deduplication ignores case, so "Style" and "style" count as one memory.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 关键词路径排名 map（RRF 的输入）。
        var keywordRank = new Dictionary<long, int>();

        foreach (var (scope, sessionOnly, projectOnly) in effective)
        {
            MergeBucket(conn, results, seenKeys, req, scope, sessionOnly, projectOnly, words, idFilter, keywordRank, trace);
        }

        // 向量召回路径：高于阈值的候选并入候选池
        var vecRank = MergeVectorLeg(conn, results, seenKeys, req, trace);

        // Runs over every merged candidate, including ones the Top-K cut below later drops.
        MemoryService.Instance.BoostAccess(results);

        // RRF 融合（关键词 + 向量，等权）。
        var rrfBoost = FuseRrf(keywordRank, vecRank);

        // scope 权重 / 重要性 / 访问 / 时效 / pin / tag 加权；最终 LIMIT 截断在此（融合后）。
        var now = DateTime.UtcNow;
        // Final score is ScoreOf times the RRF multiplier in (1, 2]. Sorting happens in memory
        // after both legs, so SQL ordering only shapes which candidates arrive.
        var ranked = results
            .Select(r => new { Entry = r, Effective = ScoreOf(r, req.ScopeWeighted, now, req.BoostTags) * rrfBoost.GetValueOrDefault(r.Id, 1.0) })
            .OrderByDescending(x => x.Effective)
            .ToList();
        // Take with a Limit of zero or less yields an empty list.
        var survivors = ranked.Take(req.Limit).Select(x => x.Entry).ToList();

        // ── 轨迹（RRF 分数 + Top-K 截断原因）──
        if (trace != null)
        {
            // Candidates from both legs get the same fused multiplier, so an id found by both
            // shows one shared value.
            foreach (var c in trace.Keyword.Concat(trace.Vector))
                c.Rrf = rrfBoost.GetValueOrDefault(c.Id, 1.0);
            // Every ranked entry past the limit is logged with its final score as cut by Top-K.
            foreach (var x in ranked.Skip(req.Limit))
                trace.Filtered.Add(new RecallTraceFiltered
                {
                    Id = x.Entry.Id,
                    Key = x.Entry.Key,
                    Reason = $"最终 Top-K 截断（limit={req.Limit}）",
                    Score = x.Effective
                });
        }

        MemoryService.StampRankRelevance(survivors, 1.0);
        return survivors;
    }

    // ─── 向量召回 ──────────

    /// <summary>
    /// 向量召回路径：取余弦 Top-20 近邻（含 scope/session/project/tags/date 硬过滤），
    /// 余弦低于阈值 0.42 的丢弃，其余按 id 回查补全并按 key 去重并入结果，
    /// 返回 rank map（id→0 起名次）供 RRF 融合。
    /// </summary>
    private static Dictionary<long, int> MergeVectorLeg(
        SqliteConnection conn,
        List<MemoryEntry> results,
        HashSet<string> seenKeys,
        MemoryRecallRequest req,
        MemoryRecallTrace trace)
    {
        // Hits below this cosine are discarded and get no vector rank.
        const float similarityThreshold = 0.42f;
        var vecRank = new Dictionary<long, int>();
        var qVec = MemoryEmbeddingIndex.EmbedQuery(req.Query);
        if (qVec == null) return vecRank;

        // The neighbour search gets the same scope, session, project, tag and date constraints as
        // the keyword leg and asks for at most 20 ids.
        var vecHits = MemoryEmbeddingIndex.NearestIds(conn, qVec,
            req.SessionId, req.Project ?? "", req.Tags, req.Scope, req.DateFrom, req.DateTo,
            20, trace != null);
        if (vecHits.Count == 0) return vecRank;

        // FetchByIds returns only active kind=0 rows. Neighbours missing from that map are skipped
        // silently, without a trace entry.
        var byId = FetchByIds(conn, vecHits.Select(n => n.Id).ToList());
        var vecIndex = 0;
        for (int hi = 0; hi < vecHits.Count; hi++)
        {
            if (!byId.TryGetValue(vecHits[hi].Id, out var r)) continue;
            // vecIndex advances only for accepted hits, so ranks stay contiguous. Cosines 0.8,
            // 0.3, 0.6 give ranks 0 and 1.
            if (vecHits[hi].Cosine < similarityThreshold)
            {
                trace?.Filtered.Add(new RecallTraceFiltered
                {
                    Id = r.Id,
                    Key = r.Key,
                    Score = vecHits[hi].Cosine,
                    Reason = $"向量余弦低于阈值 {similarityThreshold:0.00}"
                });
                continue;
            }

            // The rank is recorded even when the key was already taken by the keyword leg, so an
            // entry found by both legs gets two RRF contributions.
            vecRank[r.Id] = vecIndex;
            trace?.Vector.Add(new RecallTraceCandidate
            {
                Leg = "vector",
                Id = r.Id,
                Key = r.Key,
                Type = r.Type,
                Scope = MemoryEnums.Wire(r.Scope),
                Rank = vecIndex + 1,
                Score = vecHits[hi].Cosine
            });
            vecIndex++;
            if (seenKeys.Add(r.Key)) results.Add(r);
        }
        return vecRank;
    }

    /// <summary>按 id 批量回查（仅 active、kind=0 的条目）。</summary>
    private static Dictionary<long, MemoryEntry> FetchByIds(SqliteConnection conn, List<long> ids)
    {
        var result = new Dictionary<long, MemoryEntry>();
        if (ids.Count == 0) return result;
        using var cmd = conn.CreateCommand();
        // The ids are longs read from the index and joined straight into the IN list; an empty
        // list returns early to avoid "IN ()".
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE kind=0 AND is_archived=0 AND id IN ({string.Join(",", ids)})";
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var e = MemoryMapper.Read(r);
            result[e.Id] = e;
        }
        return result;
    }

    // ─── RRF 融合 ──────────

    /// <summary>
    /// RRF 融合：关键词与向量两路等权 1/(60+rank+1) 累加，
    /// 再按最大值比例映射为 1 + score/max 的乘子（全 0 或空时原样返回）。
    /// </summary>
    private static Dictionary<long, double> FuseRrf(
        Dictionary<long, int> keywordRank, Dictionary<long, int> vectorRank)
    {
        var rrf = new Dictionary<long, double>();

        // Ranks are 0-based with k=60, so rank 0 contributes 1/61 ≈ 0.0164. An id at keyword rank
        // 0 and vector rank 2 sums to about 0.0323.
        foreach (var (id, rank) in keywordRank)
            rrf[id] = rrf.GetValueOrDefault(id) + 1.0 / (60 + rank + 1);
        foreach (var (id, rank) in vectorRank)
            rrf[id] = rrf.GetValueOrDefault(id) + 1.0 / (60 + rank + 1);

        if (rrf.Count == 0) return rrf;
        var maxRrf = rrf.Values.Max();
        if (maxRrf <= 0) return rrf;
        // Each sum is scaled by the maximum. In the example above, that top id maps to 2.0, and an
        // id only at keyword rank 5 (1/66 ≈ 0.0152) maps to about 1.47.
        foreach (var key in rrf.Keys.ToList())
            rrf[key] = 1.0 + rrf[key] / maxRrf;
        return rrf;
    }

    /// <summary>单个 scope 桶合并：FTS id 候选 ∪ LIKE 单词 OR 候选 → 追加到结果（去重）。</summary>
    private static void MergeBucket(
        SqliteConnection conn,
        List<MemoryEntry> results,
        HashSet<string> seenKeys,
        MemoryRecallRequest req,
        MemoryScope scope, bool sessionOnly, bool projectOnly,
        List<string> words,
        HashSet<long>? idFilter,
        Dictionary<long, int> keywordRank,
        MemoryRecallTrace trace)
    {
        // Session buckets add session_id and project buckets add project; the global bucket
        // matches all sessions and projects.
        var cond = new List<string> { "kind=0", "is_archived=0", "scope=@s" };
        var cmd = conn.CreateCommand();
        // Scope 过滤：
        cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(scope));
        if (sessionOnly) { cond.Add("session_id=@sid"); cmd.Parameters.AddWithValue("@sid", req.SessionId); }
        if (projectOnly) { cond.Add("project=@proj"); cmd.Parameters.AddWithValue("@proj", req.Project ?? ""); }

        AppendHardFilters(cmd, cond, req);

        // Words are OR-ed, so one matching word is enough. Tokenize emits only letters and digits,
        // so no LIKE wildcard reaches the pattern, and SQLite LIKE ignores case only for ASCII.
        var wordConds = words.Select((_, i) => $"(key LIKE @w{i} OR content LIKE @w{i})");
        for (int i = 0; i < words.Count; i++)
            cmd.Parameters.AddWithValue($"@w{i}", $"%{words[i]}%");

        // 最长检索词作为排序锚点
        var anchor = words.OrderByDescending(w => w.Length).FirstOrDefault() ?? "";
        cmd.Parameters.AddWithValue("@anchor", $"%{anchor}%");

        // FTS ids widen the match through OR rather than restrict it. At most 500 are used, and a
        // null or empty set falls back to LIKE only.
        if (idFilter != null && idFilter.Count > 0)
        {
            IEnumerable<long> chosen =
                idFilter.Count <= 500 ? idFilter : idFilter.Take(500);
            cond.Add($"(id IN ({string.Join(",", chosen)}) OR ({string.Join(" OR ", wordConds)}))");
        }
        else cond.Add("(" + string.Join(" OR ", wordConds) + ")");

        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE {string.Join(" AND ", cond)}
                ORDER BY CASE WHEN key LIKE @anchor OR content LIKE @anchor THEN 0 ELSE 1 END,
                         is_pinned DESC, importance DESC, access_count DESC LIMIT @lim";
        // Each bucket fetches up to twice the final limit, so fusion and rescoring pick from more
        // than the final cut.
        cmd.Parameters.AddWithValue("@lim", req.Limit * 2);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var e = MemoryMapper.Read(reader);
            // The rank is results.Count, the running position across all buckets, so earlier
            // buckets' hits get better RRF ranks. The trace shows it 1-based.
            if (seenKeys.Add(e.Key))
            {
                // 关键词路径排名（RRF 输入）
                keywordRank[e.Id] = results.Count;
                trace?.Keyword.Add(new RecallTraceCandidate
                {
                    Leg = "keyword",
                    Id = e.Id,
                    Key = e.Key,
                    Type = e.Type,
                    Scope = MemoryEnums.Wire(e.Scope),
                    Rank = results.Count + 1,
                    Score = ScoreOf(e, req.ScopeWeighted, DateTime.UtcNow, req.BoostTags)
                });
                results.Add(e);
            }
        }
    }

    /// <summary>硬过滤：tags / date 追加为 SQL 谓词，收紧 WHERE。</summary>
    internal static void AppendHardFilters(SqliteCommand cmd, List<string> cond, MemoryRecallRequest req)
    {
        // Stored tags have spaces removed and are wrapped in commas, so tag "ml" matches "ai, ml"
        // as ",ai,ml," but not "html". Several tags are OR-ed.
        if (req.Tags is { Count: > 0 })
        {
            var tagConds = new List<string>();
            int ti = 0;
            foreach (var t in req.Tags)
            {
                // The hf prefix keeps these parameter names apart from the bucket and word
                // parameters added to the same command.
                tagConds.Add($"(',' || REPLACE(tags,' ','') || ',') LIKE @hfTag{ti}");
                cmd.Parameters.AddWithValue($"@hfTag{ti}", $"%,{t},%");
                ti++;
            }
            cond.Add("(" + string.Join(" OR ", tagConds) + ")");
        }
        // Bounds are converted to UTC "o" strings and compared lexically with updated_at, which
        // Save writes in the same format.
        if (req.DateFrom != null)
        {
            cond.Add("updated_at >= @hfFrom");
            cmd.Parameters.AddWithValue("@hfFrom", req.DateFrom.Value.ToUniversalTime().ToString("o"));
        }
        if (req.DateTo != null)
        {
            cond.Add("updated_at <= @hfTo");
            cmd.Parameters.AddWithValue("@hfTo", req.DateTo.Value.ToUniversalTime().ToString("o"));
        }
    }

    /// <summary>
    /// 排序融合：scope 权重(仅 scopeWeighted) × 重要性(0.5 + imp/10) × 访问强化(1+log10)
    /// × 时效(1.0–1.5，30 天指数衰减) × pin(1.5) × tag 加权（无 BoostTags 时乘子恒 1）。
    /// </summary>
    private static double ScoreOf(
        MemoryEntry e, bool scopeWeighted, DateTime now, IReadOnlyCollection<string>? boostTags = null)
    {
        // Example: importance 5 gives 1.0, access count 9 gives 1 + log10(10) = 2, just updated
        // gives 1.5, pinned gives 1.5. Unweighted and without boost tags the score is 1 × 1.0 × 2
        // × 1.5 × 1.5 = 4.5.
        double scope = scopeWeighted ? MemoryEnums.ScopeWeight(e.Scope) : 1.0;
        double imp = 0.5 + (e.Importance / 10.0);
        double acc = 1.0 + Math.Log10(e.AccessCount + 1);
        // A default UpdatedAt counts as zero days old, which gives full recency. At 30 days
        // recency is about 1.18.
        double days = (now - (e.UpdatedAt == default ? now : e.UpdatedAt)).TotalDays;
        double recency = 1.0 + 0.5 * Math.Exp(-days / 30.0); // 范围 [1.0, 1.5]
        double pin = e.IsPinned ? 1.5 : 1.0;
        double tag = MemoryTags.Boost(e.Tags, boostTags);       // ∈ [1.0, 2.0]
        return scope * imp * acc * recency * pin * tag;
    }

    /// <summary>按当前 session + project 取记忆（含 global）。
    /// ORDER BY is_pinned DESC, importance DESC（置顶 + 高重要性排前）。</summary>
    public List<MemoryEntry> List(string sessionId, string? type, int limit, string? project)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        var typeCond = string.IsNullOrEmpty(type) ? "" : "AND type=@type";
        // Inside the parentheses AND binds tighter than OR, so each scope is paired with its own
        // session or project condition; a null project matches project rows stored with "".
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE kind=0 AND is_archived=0
                  AND (scope='session' AND session_id=@sid
                       OR scope='project' AND project=@proj
                       OR scope='global')
                  {typeCond}
                ORDER BY is_pinned DESC, importance DESC, access_count DESC, updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@sid", sessionId);
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@lim", limit);
        if (!string.IsNullOrEmpty(type)) cmd.Parameters.AddWithValue("@type", type);
        return ReadAll(cmd);
    }

    /// <summary>只读取某个 scope 桶的全部 active 条目（归档/治理专用）。</summary>
    public List<MemoryEntry> ListBucket(string scope, string? sessionId, string? project)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        var cond = new List<string> { "kind=0", "is_archived=0", "scope=@s" };
        cmd.Parameters.AddWithValue("@s", scope);
        // Global has no session or project condition here, unlike the exact triple EnforceBound
        // sums. Oldest rows come first, with id breaking ties.
        if (scope == "session") { cond.Add("session_id=@sid"); cmd.Parameters.AddWithValue("@sid", sessionId ?? ""); }
        else if (scope == "project") { cond.Add("project=@proj"); cmd.Parameters.AddWithValue("@proj", project ?? ""); }
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE {string.Join(" AND ", cond)}
                ORDER BY updated_at ASC, id ASC";
        return ReadAll(cmd);
    }

    /// <summary>始终注入记忆：Global scope 中 type=soul/profile 的条目。</summary>
    public List<MemoryEntry> GetSoulMemories()
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // The type match is exact and the result is capped at 50 rows.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE kind=0 AND is_archived=0 AND scope='global' AND type IN ('soul','profile')
                ORDER BY is_pinned DESC, importance DESC LIMIT 50";
        return ReadAll(cmd);
    }

    /// <summary>active 条目数，可按 scope / session / project 过滤。</summary>
    public int Count(string? scope = null, string? sessionId = null, string? project = null)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        var cond = new List<string> { "kind=0", "is_archived=0" };
        // A null argument means no filter, while an empty string filters for rows stored with "".
        if (scope != null) { cond.Add("scope=@s"); cmd.Parameters.AddWithValue("@s", scope); }
        if (sessionId != null) { cond.Add("session_id=@sid"); cmd.Parameters.AddWithValue("@sid", sessionId); }
        if (project != null) { cond.Add("project=@proj"); cmd.Parameters.AddWithValue("@proj", project); }
        cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE " + string.Join(" AND ", cond);
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ─── 只读共享查询 ────────────

    /// <summary>某 (scope,session,project) 桶内非 pin、价值最低（重要性、访问、更新时间升序）的至多 limit 条（遗忘流程用）。</summary>
    public List<MemoryEntry> LowestValue(string scope, string sessionId, string project, int limit)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // Pinned rows are never returned. The least important rows come first, then the least
        // accessed, then the oldest, within the exact (scope, session, project) triple.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE kind=0 AND is_archived=0 AND is_pinned=0 AND scope=@s AND session_id=@sid AND project=@proj
                ORDER BY importance ASC, access_count ASC, updated_at ASC LIMIT @lim";
        cmd.Parameters.AddWithValue("@s", scope);
        cmd.Parameters.AddWithValue("@sid", sessionId);
        cmd.Parameters.AddWithValue("@proj", project);
        cmd.Parameters.AddWithValue("@lim", limit);
        return ReadAll(cmd);
    }

    /// <summary>当前 session+project 的 active 记忆按**类型**分组（注入侧共用）。
    /// 每类型至多 <paramref name="perGroup"/> 条，沿用 <see cref="List"/> 的排序。</summary>
    public Dictionary<string, List<MemoryEntry>> GroupedForInjection(string sessionId, string? project, int perGroup = 20)
    {
        var result = new Dictionary<string, List<MemoryEntry>>(StringComparer.OrdinalIgnoreCase);
        // Groups are filled only from the first 200 rows in List's order, so a type whose rows
        // fall beyond that gets nothing. Type keys ignore case, and the first spelling seen
        // becomes the key.
        foreach (var e in List(sessionId, null, 200, project))
        {
            if (!result.TryGetValue(e.Type, out var bucket)) result[e.Type] = bucket = new List<MemoryEntry>();
            if (bucket.Count < perGroup) bucket.Add(e);
        }
        return result;
    }

    // ─── 共享工具 ─────────────────────────────────────

    private static List<MemoryEntry> ReadAll(SqliteCommand cmd)
    {
        // The caller owns the command and its connection; only the reader is disposed here.
        var list = new List<MemoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        return list;
    }

    /// <summary>双语分词：字母数字连续段（≥2 字，转小写）、U+4E00–U+9FFF 双字符 bigram、
    /// 单个汉字原样保留。结果去重。</summary>
    public static List<string> Tokenize(string text)
    {
        // Only U+4E00–U+9FFF counts as CJK. Other letters and digits, such as accented Latin or
        // kana, go to the ascii builder.
        var words = new List<string>();
        var ascii = new StringBuilder();
        var cjk = new StringBuilder();

        void FlushAscii()
        {
            if (ascii.Length >= 2)
                words.Add(ascii.ToString().ToLowerInvariant());
            ascii.Clear();
        }

        // "深度学习" yields 深度, 度学, 学习; a lone character such as "图" is kept as is.
        void FlushCjk()
        {
            // 双字符 bigram；单字原样保留。
            if (cjk.Length == 1)
                words.Add(cjk.ToString());
            else
            {
                for (int i = 0; i + 2 <= cjk.Length; i++)
                    words.Add(cjk.ToString(i, 2));
            }
            cjk.Clear();
        }

        foreach (var ch in text)
        {
            // A character from a surrogate pair is neither in this range nor a letter or digit, so
            // it acts as a separator.
            if (ch is >= '\u4E00' and <= '\u9FFF') // CJK Unified Ideographs
            {
                FlushAscii();
                cjk.Append(ch);
            }
            else if (char.IsLetterOrDigit(ch))
            {
                FlushCjk();
                ascii.Append(ch);
            }
            else
            {
                FlushAscii();
                FlushCjk();
            }
        }

        FlushAscii();
        FlushCjk();
        // Duplicates are removed while keeping first-seen order, so "rag RAG" gives one "rag".
        return words.Distinct().ToList();
    }
}
