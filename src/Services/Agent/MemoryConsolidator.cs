/*
 * Consolidates duplicate and conflicting memories in the SQLite memory store, under a process-wide
 * mode read from AP_MEMORY_CONSOLIDATE. Run snapshots that mode, then walks each (scope, session,
 * project) bucket of semantic and procedural memories. Each bucket is classified pairwise.
 * Duplicates are either marked superseded in one transaction (auto) or only recorded as
 * suggestions (dry-run). Contradictions go to the review store, and both sides stay live. Every
 * decision also writes a ledger entry, and preference distillation is recomputed at the end of a
 * run.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 记忆巩固运行模式（对应环境变量 AP_MEMORY_CONSOLIDATE）。
    /// </summary>
    public static class MemoryConsolidationSettings
    {
        /// <summary>
        /// Initialised once from the environment when the class is first used. Later changes to the
        /// variable take effect only through RefreshFromEnvironment or the Mode setter.
        /// </summary>
        private static ConsolidationMode _mode = Parse(Environment.GetEnvironmentVariable("AP_MEMORY_CONSOLIDATE"));

        /// <summary>
        /// Static and shared by every consolidator. Run reads it once per call, so changing it
        /// mid-run does not affect a run already in progress.
        /// </summary>
        public static ConsolidationMode Mode
        {
            get => _mode;
            set => _mode = value;
        }

        /// <summary>解析模式字符串；无法识别时取 auto。</summary>
        public static ConsolidationMode Parse(string? raw)
        {
            // Null, empty and unrecognised values all fall to Auto. For example, "  DRY " trims
            // and lowercases to "dry", which gives DryRun.
            return (raw?.Trim().ToLowerInvariant()) switch
            {
                "off" or "0" or "false" or "none" => ConsolidationMode.Off,
                "dry" or "dryrun" or "suggest" => ConsolidationMode.DryRun,
                _ => ConsolidationMode.Auto
            };
        }

        /// <summary>从环境变量重读。</summary>
        public static ConsolidationMode RefreshFromEnvironment()
        {
            _mode = Parse(Environment.GetEnvironmentVariable("AP_MEMORY_CONSOLIDATE"));
            return _mode;
        }

        /// <summary>
        /// Describes the current shared Mode, not the LastMode of any particular run.
        /// </summary>
        public static string Describe() => Mode switch
        {
            ConsolidationMode.Off => "off（关闭）",
            ConsolidationMode.DryRun => "dry（只建议，不合并）",
            _ => "auto（自动合并）"
        };
    }

    /// <summary>
    /// 记忆巩固器：把记忆库里的重复/矛盾记忆收敛掉。
    ///
    /// 三档语义（环境变量 AP_MEMORY_CONSOLIDATE，详见 MemoryConsolidationSettings）：
    /// - off：不做任何事，一字节不入库。
    /// - auto（★默认）：重复直接自动收敛（被覆盖方 SupersededBy 指向保留方）；
    ///   真矛盾先登记 MemoryReviewStore 待用户确认，本轮两边都保持可召回，
    ///   绝不替用户拍板。
    /// - dry-run：只把候选登记到 MemoryConsolidationCandidateStore，库一字节不改。
    ///
    /// 永不碰 pinned 与受保护类型（soul/profile）；每次决策都写 MemoryLedger。
    /// </summary>
    public class MemoryConsolidator
    {
        /// <summary>贪心配对上限，防止极端数据量下 O(n²) 拖死 UI。</summary>
        private const int PairwiseCap = 800;

        /// <summary>
        /// Gram-set Jaccard score at or above which two same-type, same-key memories count as
        /// conflicting rather than unrelated.
        /// </summary>
        public double SimilarityThreshold { get; } = 0.82;

        /// <summary>
        /// Only chooses the reason label. For example, 0.85 gives "possible-conflict", 0.95 gives
        /// "strong-conflict", and 0.5 is unrelated because it is below SimilarityThreshold.
        /// </summary>
        public double StrongConflictThreshold { get; } = 0.92;

        /// <summary>上一轮 Run 登记的待审数量。</summary>
        public int LastReviewCount { get; private set; }

        /// <summary>上一轮 Run 的建议数量（dry-run）。</summary>
        public int LastDryRunCount { get; private set; }

        /// <summary>上一轮 Run 的实际模式（默认取 Mode 快照）。</summary>
        public ConsolidationMode LastMode { get; private set; } = MemoryConsolidationSettings.Mode;

        private readonly SemanticMemoryStore _semantic;
        private readonly UserModel _userModel;

        public MemoryConsolidator(SemanticMemoryStore semantic, UserModel userModel)
        {
            _semantic = semantic;
            _userModel = userModel;
        }

        /// <summary>
        /// Runs the synchronous Run on the thread pool. The token is also passed to Task.Run, so a
        /// token that is already cancelled means Run never starts.
        /// </summary>
        public Task<int> RunAsync(CancellationToken ct = default) => Task.Run(() => Run(ct), ct);

        public int Run(CancellationToken ct = default)
        {
            // Counters are reset before the Off check, so an Off run reports zero reviews and zero
            // suggestions.
            LastReviewCount = 0;
            LastDryRunCount = 0;
            var mode = MemoryConsolidationSettings.Mode;
            // ConsolidateBucket reads LastMode, not the shared setting, so every bucket in this
            // run uses the same snapshot.
            LastMode = mode;
            if (mode == ConsolidationMode.Off)
                return 0;

            var merged = 0;
            try
            {
                // If a kind throws, including a cancellation from ConsolidateKind, its count is
                // never added. The catch swallows the exception, and Run returns the total from
                // kinds that already finished.
                merged += ConsolidateKind(MemoryKind.Semantic, ct);
                merged += ConsolidateKind(MemoryKind.Procedural, ct);

                // 重算偏好蒸馏
                _userModel.DistillFromPreferences(_semantic.List("", null, 50, null)
                    .Where(e => e.Type == "preference"));
            }
            catch { /* best-effort */ }
            _ = LastMode;
            return merged;
        }

        private int ConsolidateKind(MemoryKind kind, CancellationToken ct)
        {
            // 按 (scope, session, project) 分副本，保证不跨会话/项目合并
            var groups = new List<(string scope, string session, string project)>();
            // Group keys are read into a list and this connection is disposed before any bucket
            // runs. Each bucket then opens its own connection.
            using (var conn = MemoryDb.Open())
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText =
                    "SELECT DISTINCT scope, session_id, project FROM memories WHERE kind=@k AND is_archived=0";
                cmd.Parameters.AddWithValue("@k", (int)kind);
                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                    groups.Add((rd.GetString(0), rd.GetString(1), rd.GetString(2)));
            }

            var total = 0;
            foreach (var g in groups)
            {
                // Cancellation is checked only between buckets. A bucket that has started always
                // runs through to its own apply step.
                ct.ThrowIfCancellationRequested();
                total += ConsolidateBucket(kind, g.scope, g.session, g.project);
            }
            return total;
        }

        /// <summary>
        /// Returns how many memories were superseded. It returns 0 in dry-run mode or when no
        /// duplicates are found.
        /// </summary>
        private int ConsolidateBucket(MemoryKind kind, string scope, string session, string project)
        {
            List<MemoryEntry> pool;
            using (var conn = MemoryDb.Open())
            using (var cmd = conn.CreateCommand())
            {
                // 只在未归档记忆中比较
                cmd.CommandText = "SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories" +
                                  "\n                    WHERE kind=@k AND scope=@s AND session_id=@sid AND project=@proj AND is_archived=0" +
                                  "\n                    ORDER BY importance DESC, access_count DESC";
                // Exact matches on all four keys keep merges inside one scope, session and
                // project.
                cmd.Parameters.AddWithValue("@k", (int)kind);
                cmd.Parameters.AddWithValue("@s", scope);
                cmd.Parameters.AddWithValue("@sid", session);
                cmd.Parameters.AddWithValue("@proj", project);
                pool = new List<MemoryEntry>();
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) pool.Add(MemoryMapper.Read(rd));
            }

            // pinned 不参与候选；受保护类型也不参与
            var candidates = pool.Where(e => !e.IsPinned).ToList();
            // The query orders by importance and then access count, so the cap keeps the most
            // important 800 entries. Pairwise work is then at most 800·799/2 = 319,600 Classify
            // calls.
            if (candidates.Count > PairwiseCap)
                candidates = candidates.GetRange(0, PairwiseCap);

            // 预计算 norm 与字切片集合，配对时避免每对重复算
            var items = Prepare(candidates);

            // IDs already marked as losers in this pass. They are skipped so that a memory is
            // superseded at most once per run.
            var consumed = new HashSet<long>();
            // (loser, winner, loserHash, winnerHash, decision, session, project)
            var decisions = new List<(long lose, long win, string loserHash, string winnerHash, string decision, string sess, string proj)>();

            for (var i = 0; i < items.Count; i++)
            {
                // Contradictions do not consume either entry. Both stay available for later pairs,
                // and the same pair could be registered again on a future run.
                if (consumed.Contains(items[i].Entry.Id)) continue;
                for (var j = i + 1; j < items.Count; j++)
                {
                    if (consumed.Contains(items[j].Entry.Id)) continue;
                    var a = items[i];
                    var b = items[j];
                    var dec = Classify(a, b);
                    if (dec.Relation == Relation.Unrelated) continue;

                    MemoryEntry winner, loser;
                    if (dec.Relation == Relation.Contradiction)
                    {
                        // On a tie in UpdatedAt, entry a, which is the higher-ranked one, becomes
                        // the "winner" passed to the review store.
                        winner = a.Entry.UpdatedAt <= b.Entry.UpdatedAt ? a.Entry : b.Entry;
                        loser = ReferenceEquals(winner, a.Entry) ? b.Entry : a.Entry;

                        // 真矛盾：登记待审，绝不替用户拍板
                        var reviewOk = MemoryReviewStore.Upsert(
                            winner.Id, loser.Id, dec.Score, dec.Reason);
                        // The ledger entry and review count are recorded only when the review
                        // store accepts the upsert.
                        if (reviewOk)
                        {
                            MemoryLedger.Append(winner.Id, "review", "consolidator",
                                "consolidation",
                                beforeHash: winner.ContentHash, afterHash: loser.ContentHash,
                                payloadJson: MemoryLedger.Json(("other", loser.Id), ("score", Math.Round(dec.Score, 3)),
                                    ("reason", dec.Reason)),
                                session: winner.SessionId, project: winner.Project);
                            LastReviewCount++;
                        }
                        continue;
                    }

                    // Duplicate：排序靠前者保留；包含关系保留更完整者
                    var winnerP = a;
                    var loserP = b;
                    // For containment, the longer text wins even if it ranks lower. For example,
                    // if a is "likes tea" and b is "likes tea with milk", then a is consumed.
                    if (dec.Reason == "containment" && b.Entry.Content.Length > a.Entry.Content.Length)
                    {
                        winnerP = b;
                        loserP = a;
                    }

                    consumed.Add(loserP.Entry.Id);
                    decisions.Add((loserP.Entry.Id, winnerP.Entry.Id, loserP.Entry.ContentHash, winnerP.Entry.ContentHash,
                        "merged", loserP.Entry.SessionId, loserP.Entry.Project));

                    // Once i has lost, comparing it with later entries would only chain more
                    // merges onto a superseded memory, so the inner loop stops.
                    if (consumed.Contains(items[i].Entry.Id)) break; // 当前 i 已被合并 -> 跳出
                }
            }

            if (decisions.Count == 0) return 0;

            // Pairs are chosen exactly as in auto mode, so dry-run suggestions match what auto
            // would apply.
            if (LastMode == ConsolidationMode.DryRun)
            {
                // 只建议，不改库
                foreach (var d in decisions)
                {
                    // Suggestions carry a fixed score of 1.0 and the reason "duplicate". A ledger
                    // entry is appended whether or not Suggest reports success.
                    if (MemoryConsolidationCandidateStore.Suggest(d.lose, d.win, 1.0, "duplicate"))
                        LastDryRunCount++;
                    MemoryLedger.Append(d.lose, "suggest_merge", "consolidator",
                        "consolidation-dryrun",
                        beforeHash: d.loserHash, afterHash: d.winnerHash,
                        payloadJson: MemoryLedger.Json(("winner", d.win), ("mode", "dry-run")),
                        session: d.sess, project: d.proj);
                }
                return 0;
            }

            ApplySupersede(decisions);
            return decisions.Count;
        }

        /// <summary>把池子预处理为可复用的 (条目, norm, 字切片集)，避免每对重复计算。</summary>
        private static List<Item> Prepare(List<MemoryEntry> pool)
        {
            var items = new List<Item>(pool.Count);
            foreach (var e in pool)
                items.Add(new Item(e, MemoryHash.Normalize(e.Content), MemoryHash.Grams(e.Content)));
            return items;
        }

        /// <summary>
        /// Checks run from cheapest to most expensive. Type and key must match case-insensitively,
        /// protected types are excluded, then exact or normalised equality, then substring
        /// containment. Only after that is the Jaccard score computed.
        /// </summary>
        private ConsolidationDecision Classify(Item a, Item b)
        {
            var e1 = a.Entry;
            var e2 = b.Entry;
            if (!string.Equals(e1.Type, e2.Type, StringComparison.OrdinalIgnoreCase))
                return new ConsolidationDecision(Relation.Unrelated, 0, "cross-type");
            if (!string.Equals(e1.Key, e2.Key, StringComparison.OrdinalIgnoreCase))
                return new ConsolidationDecision(Relation.Unrelated, 0, "cross-key");

            if (IsProtectedType(e1.Type) || IsProtectedType(e2.Type))
                return new ConsolidationDecision(Relation.Unrelated, 0, "protected-type");

            // The length check stops two entries whose text normalises to an empty string from
            // counting as exact duplicates.
            if (e1.ContentHash == e2.ContentHash || (a.Norm.Length > 0 && a.Norm == b.Norm))
                return new ConsolidationDecision(Relation.Duplicate, 1.0, "exact");
            // This is an ordinal, case-sensitive substring test on the raw content, unlike the
            // normalised comparison just above.
            if (e1.Content.Contains(e2.Content) || e2.Content.Contains(e1.Content))
                return new ConsolidationDecision(Relation.Duplicate, 1.0, "containment");

            // 字切片集合的 Jaccard 相似度
            var sim = MemoryHash.Jaccard(a.Grams, b.Grams);
            if (sim < SimilarityThreshold)
                return new ConsolidationDecision(Relation.Unrelated, sim, "below-threshold");
            return new ConsolidationDecision(Relation.Contradiction, sim,
                sim >= StrongConflictThreshold ? "strong-conflict" : "possible-conflict");
        }

        /// <summary>
        /// The comparison is exact and case-sensitive, while Classify matches types
        /// case-insensitively. Types are already equal (ignoring case) when this runs.
        /// </summary>
        private static bool IsProtectedType(string type)
            => type == "soul" || type == "profile";

        /// <summary>把决策提交到记忆库（auto 档唯一会改库的入口）。</summary>
        private static void ApplySupersede(
            List<(long lose, long win, string loserHash, string winnerHash, string decision, string sess, string proj)> pairs)
        {
            using var conn = MemoryDb.Open();
            // All supersede marks and their ledger rows share one command and one transaction. An
            // exception before Commit leaves them uncommitted, and disposal rolls them back.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;

            // One timestamp is shared by every pair in the batch, in round-trip ISO 8601 format.
            var at = DateTime.UtcNow.ToString("o");
            foreach (var (lose, win, loserHash, winnerHash, decision, sess, proj) in pairs)
            {
                MemoryDb.MarkSuperseded(cmd, lose, win, at);
                MemoryLedger.Append(cmd, lose, decision, "consolidator",
                    "consolidation",
                    beforeHash: loserHash, afterHash: winnerHash,
                    payloadJson: MemoryLedger.Json(("winner", win),
                        ("reason", decision == "merged" ? "duplicate" : "contradiction")),
                    session: sess, project: proj);
            }
            tx.Commit();
        }

        /// <summary>预处理后的条目：原记忆、归一化文本与字切片集合。</summary>
        private readonly record struct Item(MemoryEntry Entry, string Norm, HashSet<string> Grams);

        /// <summary>一对记忆的判定结果。</summary>
        private readonly record struct ConsolidationDecision(Relation Relation, double Score, string Reason);

        /// <summary>两条记忆之间的关系。</summary>
        private enum Relation
        {
            /// <summary>
            /// Both non-matches and below-threshold similarity map to this value. The decision's
            /// Reason says which one applied.
            /// </summary>
            Unrelated = 0,
            Duplicate = 1,      // 重复：自动收敛（覆盖链）
            Contradiction = 2   // 矛盾：待用户审核；本轮两边都保持可召回
        }
    }
}
