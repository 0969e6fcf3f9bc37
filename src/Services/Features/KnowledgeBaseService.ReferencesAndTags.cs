/*
 * Matches parsed bibliography entries against the knowledge base, stores the resulting citation
 * edges, and maintains item tags and item-to-item relations. BuildReferenceIndex reads every
 * non-rejected item once into a ReferenceMatchIndex. MatchReference then probes that index for
 * each reference: DOI first, then arXiv id, then the normalized title, then bigram recall scored
 * by title similarity. IdentifierHit and TitleHit fill the ReferenceMatch, and BuildEvidence turns
 * it into a readable evidence string. The remaining methods persist or clean rows in the citation,
 * tag and relation tables, and each one opens its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库服务功能模块
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService
    {
        /// <summary>
        /// One knowledge item prepared for matching; TitleKey, AuthorTokens and Grams are computed
        /// once in BuildReferenceIndex so each lookup only compares them.
        /// </summary>
        internal sealed class ReferenceCandidate
        {
            public long Id;
            public string Title = "";
            /// <summary>
            /// When the title normalizes to an empty string, the candidate stays in All but is left
            /// out of ByTitleKey and ByGram, so only DOI or arXiv can find it.
            /// </summary>
            public string TitleKey = "";
            public string Authors = "";
            public string Year = "";
            public HashSet<string> AuthorTokens = new();
            public HashSet<string> Grams = new();
        }

        /// <summary>
        /// Filled by BuildReferenceIndex and only read by MatchReference afterwards, so one index
        /// can serve every reference of a run.
        /// </summary>
        internal sealed class ReferenceMatchIndex
        {
            // 全部候选；byGram 里存的是下标，省掉重复对象和重建集合的开销。
            public List<ReferenceCandidate> All = new();

            // 精确标识（DOI / arXiv）：一次哈希查表即可命中。
            public Dictionary<string, ReferenceCandidate> ByDoi = new();
            /// <summary>
            /// Both identifier maps keep the first row seen for an identifier; a later row with the
            /// same DOI or arXiv id can only be reached through the title lookups.
            /// </summary>
            public Dictionary<string, ReferenceCandidate> ByArxiv = new();

            // 标题归一化后的精确相同。
            public Dictionary<string, List<ReferenceCandidate>> ByTitleKey = new();

            // 标题 gram 的倒排：参考文献经常带副标题/前缀差异，再兜这一层召回。
            public Dictionary<string, List<int>> ByGram = new();
        }

        /// <summary>
        /// Hit null with Self false means no match, and Reason then says why; Self true means the
        /// only match found was the item being processed, and Reason stays empty.
        /// </summary>
        internal sealed class ReferenceMatch
        {
            public ReferenceCandidate? Hit;
            public bool Self;
            public double BestSimilarity;
            public string BestTitle = "";
            public double Confidence;
            public string Reason = "";
        }

        // 一整库比「参考文献 → 知识库旧条目」要建一次倒排，再对每条引用查一遍；
        // 否则就是条目数与参考文献数的乘积。
        private ReferenceMatchIndex BuildReferenceIndex()
        {
            // A NULL quality_status becomes '' through COALESCE, so only rows explicitly marked
            // 'rejected' are excluded.
            var index = new ReferenceMatchIndex();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id, title, authors, year, doi, arxiv_id FROM knowledge_items
                WHERE COALESCE(quality_status,'') <> 'rejected'";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var cand = new ReferenceCandidate
                {
                    Id = reader.GetInt64(0),
                    Title = reader.IsDBNull(1) ? "" : reader.GetString(1),
                    Authors = reader.IsDBNull(2) ? "" : reader.GetString(2),
                    Year = KnowledgeReferenceExtractor.FirstYear(reader.IsDBNull(3) ? "" : reader.GetString(3))
                };
                // Identifiers are normalized before they become dictionary keys, so lookups in
                // MatchReference compare normalized forms.
                var doi = KnowledgeReferenceExtractor.NormalizeDoi(reader.IsDBNull(4) ? "" : reader.GetString(4));
                var arxiv = KnowledgeReferenceExtractor.NormalizeArxivId(reader.IsDBNull(5) ? "" : reader.GetString(5));
                cand.TitleKey = KnowledgeMetadataExtractor.NormalizeTitle(KnowledgeReferenceExtractor.StripDocTypeMark(cand.Title));
                cand.AuthorTokens = KnowledgeReferenceExtractor.AuthorTokens(cand.Authors);
                cand.Grams = KnowledgeReferenceExtractor.Bigrams(cand.TitleKey);

                index.All.Add(cand);
                if (doi.Length > 0 && !index.ByDoi.ContainsKey(doi)) index.ByDoi[doi] = cand;
                if (arxiv.Length > 0 && !index.ByArxiv.ContainsKey(arxiv)) index.ByArxiv[arxiv] = cand;
                // An empty TitleKey would put unrelated untitled items into one bucket, so it is
                // kept out of both title structures.
                if (cand.TitleKey.Length > 0)
                {
                    if (!index.ByTitleKey.TryGetValue(cand.TitleKey, out var byKey)) index.ByTitleKey[cand.TitleKey] = byKey = new List<ReferenceCandidate>();
                    byKey.Add(cand);
                    foreach (var gram in cand.Grams)
                    {
                        if (!index.ByGram.TryGetValue(gram, out var hits)) index.ByGram[gram] = hits = new List<int>();
                        // Count - 1 is the position of the candidate just added above; this relies
                        // on All.Add running before this loop. Grams is a set, so a position
                        // appears at most once per gram list.
                        hits.Add(index.All.Count - 1);
                    }
                }
            }
            return index;
        }

        // 命中方式：DOI/arXiv 一致 / 标题归一化后相同 / 相似度 ≥0.9 / 没命中。
        //  - DOI、arXiv 一致=同一篇论文，给 1.0；
        //  - 标题命中的，年份与作者都对上给 0.9，否则只给 0.75，留作灰边让学生自己点头。
        private ReferenceMatch MatchReference(ParsedReference r, ReferenceMatchIndex index, long selfId)
        {
            var res = new ReferenceMatch();

            // ① DOI / arXiv：参考文献里解析出来的标识符一步命中，不退化成标题比对。
            if (r.Doi.Length > 0 && index.ByDoi.TryGetValue(r.Doi, out var hitDoi))
                return IdentifierHit(res, hitDoi, selfId, $"DOI 完全一致（{r.Doi}）");
            // A DOI that is present but not in the index falls through to the arXiv check instead
            // of ending the match.
            if (r.ArxivId.Length > 0 && index.ByArxiv.TryGetValue(r.ArxivId, out var hitArxiv))
                return IdentifierHit(res, hitArxiv, selfId, $"arXiv 编号完全一致（{r.ArxivId}）");

            // Identifiers were already tried, so a reference without a title cannot be compared
            // any further.
            if (!r.HasTitle)
            {
                res.Reason = "标题没解析出来，DOI/arXiv 也没有，无从与库内条目比对。";
                return res;
            }

            // ② 标题归一化后的精确相等：倒排查表。
            if (index.ByTitleKey.TryGetValue(r.TitleKey, out var titleSame))
            {
                // A bucket is created only when a candidate is added, so null here means every
                // candidate in it was the item itself.
                var hit = PickByYearAndAuthors(titleSame, r, selfId);
                if (hit == null)
                {
                    // 同名的只有本条目自己，不画边。
                    res.Self = true;
                    return res;
                }
                res.BestSimilarity = 1.0;
                res.BestTitle = hit.Title;
                // An exact title match still goes through TitleHit, so its confidence is 0.9 or
                // 0.75, never the 1.0 of an identifier hit.
                return TitleHit(res, hit, r, 1.0,
                    "标题归一化后完全一致", titleSame.Count);
            }

            // ③ 余下按 bigram 召回候选再算相似度。
            var grams = KnowledgeReferenceExtractor.Bigrams(r.TitleKey);
            if (grams.Count > 0)
            {
                // Counts shared grams per candidate position. Example: sharing 5 grams with
                // position 3 and 2 with position 7 gives {3:5, 7:2}.
                var recall = new Dictionary<int, int>();
                foreach (var gram in grams)
                {
                    if (!index.ByGram.TryGetValue(gram, out var hits)) continue;
                    foreach (var pos in hits) recall[pos] = recall.GetValueOrDefault(pos) + 1;
                }
                // Positions below GraylistMinGrams are dropped, and only the eight with the most
                // shared grams are scored, which bounds the TitleSimilarity calls per reference.
                foreach (var pos in recall.Where(kv => kv.Value >= KnowledgeReferenceExtractor.GraylistMinGrams)
                        .OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key))
                {
                    var cand = index.All[pos];
                    // The item's own entry is skipped and does not count toward BestTitle.
                    if (cand.Id == selfId) continue;
                    // Similarity is computed on the original titles, not the normalized keys used
                    // for recall.
                    var sim = KnowledgeMetadataExtractor.TitleSimilarity(r.Title, cand.Title);
                    if (sim > res.BestSimilarity) { res.BestSimilarity = sim; res.BestTitle = cand.Title; }
                    // The first candidate reaching 0.90 in recall order is returned at once, so a
                    // later candidate with higher similarity is never scored.
                    if (sim >= 0.90) return TitleHit(res, cand, r, sim, $"标题相似度 {sim:P0}", 1);
                }
            }

            // BestTitle stays empty when recall produced no scorable candidate, and that case gets
            // the second message.
            res.Reason = res.BestTitle.Length > 0
                ? $"库内最接近的是《{res.BestTitle}》（相似度 {res.BestSimilarity:P0}），" +
                  $"低于 {0.9:P0} 门槛；DOI/arXiv 也没有对上的。"
                : "库里没有标题沾边的条目，DOI/arXiv 也没有对上的。";
            return res;
        }

        /// <summary>
        /// A self hit sets only Self and leaves Hit null, Confidence 0 and Reason empty.
        /// </summary>
        private static ReferenceMatch IdentifierHit(ReferenceMatch res, ReferenceCandidate cand, long selfId, string reason)
        {
            if (cand.Id == selfId) { res.Self = true; return res; }
            res.Hit = cand; res.Confidence = 1.0; res.BestSimilarity = 1.0; res.BestTitle = cand.Title; res.Reason = reason;
            return res;
        }

        private static ReferenceMatch TitleHit(ReferenceMatch res, ReferenceCandidate cand, ParsedReference r,
            double sim, string reason, int sameTitleCount)
        {
            // A year counts as matching only when both sides are non-empty and equal.
            var yearMatch = r.Year.Length > 0 && cand.Year.Length > 0 && r.Year == cand.Year;
            // Author tokens of the reference are rebuilt on each call; any shared token is enough.
            var authorMatch = r.Authors.Length > 0 && cand.AuthorTokens.Count > 0
                && KnowledgeReferenceExtractor.AuthorTokens(r.Authors).Overlaps(cand.AuthorTokens);
            res.Hit = cand;
            // 两维都对上的才给 0.9，只对上一维的守在 0.75 的灰边上。
            res.Confidence = yearMatch && authorMatch ? 0.90d : 0.75d;
            res.Reason = reason
                + (yearMatch ? "，年份一致" : "，年份对不上或没解析出")
                + (authorMatch ? "，作者有重合" : "，作者对不上或没解析出")
                + (sameTitleCount > 1 ? $"；库里有 {sameTitleCount} 条同名条目，按年份/作者择一" : "");
            return res;
        }

        // 同一标题多条是常事（会议版本 vs 期刊版本、预印本 vs 正式版本都是两条）；
        // 按「年份一致 > 作者重合 > 其它」择一。
        private static ReferenceCandidate? PickByYearAndAuthors(List<ReferenceCandidate> bucket, ParsedReference r, long selfId)
        {
            // Boolean keys sort true first. Example: ids 5 (year matches), 9 (year and authors
            // match) and 2 (neither) give 9, then 5, then 2; remaining ties go to the smallest Id
            // so the pick is stable.
            var refAuthors = KnowledgeReferenceExtractor.AuthorTokens(r.Authors);
            return bucket.Where(c => c.Id != selfId)
                .OrderByDescending(c => r.Year.Length > 0 && c.Year == r.Year)
                .ThenByDescending(c => refAuthors.Count > 0 && refAuthors.Overlaps(c.AuthorTokens))
                .ThenBy(c => c.Id)
                .FirstOrDefault();
        }

        // 边的证据记成可核查句：解析出的字段 + 库内比对结果 + 置信度来源。
        private static string BuildEvidence(ParsedReference r, ReferenceMatch match)
        {
            // Empty fields are shown with a placeholder so that each evidence line has the same
            // shape.
            static string Or(string s) => s.Length > 0 ? s : "未认出";
            return $"第{r.Number}条原文：{r.Raw}\n" +
                $"解析：标题={Or(r.Title)}｜作者={Or(r.Authors)}｜年份={Or(r.Year)}｜" +
                $"DOI={(r.Doi.Length > 0 ? r.Doi : "无")}｜arXiv={(r.ArxivId.Length > 0 ? r.ArxivId : "无")}\n" +
                $"库内比对：{match.Reason}\n" +
                $"灰边置信度 {r.ParseConfidence:P0} 说的是这条参考文献的解析质量，不是与库内某篇的相似度。";
        }

        // ── 图谱引用边 ───────────────────────────────────────

        private long UpsertExternalReference(ParsedReference r)
        {
            // Timestamps are local time in round-trip ISO format, the same format
            // InsertExternalCitation uses.
            var now = DateTime.Now.ToString("o");
            using var conn = OpenConnection();
            using (var cmd = conn.CreateCommand())
            {
                // match_key 冲突时标题/作者/期刊取更长的，年份只补空。
                cmd.CommandText = @"INSERT INTO knowledge_external_refs
                    (match_key, doi, title, authors, year, journal, raw_text, created_at, updated_at)
                    VALUES (@k, @d, @t, @a, @y, @j, @r, @now, @now)
                    ON CONFLICT(match_key) DO UPDATE SET
                        title = CASE WHEN length(excluded.title) > length(knowledge_external_refs.title)
                                     THEN excluded.title ELSE knowledge_external_refs.title END,
                        authors = CASE WHEN length(excluded.authors) > length(knowledge_external_refs.authors)
                                       THEN excluded.authors ELSE knowledge_external_refs.authors END,
                        journal = CASE WHEN length(excluded.journal) > length(knowledge_external_refs.journal)
                                       THEN excluded.journal ELSE knowledge_external_refs.journal END,
                        year = CASE WHEN knowledge_external_refs.year = '' THEN excluded.year
                                    ELSE knowledge_external_refs.year END,
                        updated_at = excluded.updated_at";
                cmd.Parameters.AddWithValue("@k", r.MatchKey);
                cmd.Parameters.AddWithValue("@d", r.Doi);
                cmd.Parameters.AddWithValue("@t", r.Title);
                cmd.Parameters.AddWithValue("@a", r.Authors);
                cmd.Parameters.AddWithValue("@y", r.Year);
                cmd.Parameters.AddWithValue("@j", r.Journal);
                cmd.Parameters.AddWithValue("@r", r.Raw);
                cmd.Parameters.AddWithValue("@now", now);
                cmd.ExecuteNonQuery();
            }
            // The id is read by a separate SELECT because the statement may have updated an
            // existing row instead of inserting one.
            using var sel = conn.CreateCommand();
            sel.CommandText = "SELECT id FROM knowledge_external_refs WHERE match_key = @k";
            sel.Parameters.AddWithValue("@k", r.MatchKey);
            return Convert.ToInt64(sel.ExecuteScalar());
        }

        private int InsertExternalCitation(long itemId, long externalId, double confidence, string evidence)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE returns 0 when the row breaks a uniqueness constraint and 1 when it
            // is inserted; origin is always "reference" here.
            cmd.CommandText = @"INSERT OR IGNORE INTO knowledge_external_citations
                (source_item_id, external_id, confidence, evidence, origin, created_at)
                VALUES (@s, @e, @c, @ev, @o, @now)";
            cmd.Parameters.AddWithValue("@s", itemId);
            cmd.Parameters.AddWithValue("@e", externalId);
            cmd.Parameters.AddWithValue("@c", confidence);
            cmd.Parameters.AddWithValue("@ev", evidence);
            cmd.Parameters.AddWithValue("@o", "reference");
            cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o"));
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Only the edges are removed; knowledge_external_refs rows they pointed to stay until
        /// PruneOrphanExternalRefs runs.
        /// </summary>
        private void DeleteExternalCitations(long itemId)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM knowledge_external_citations WHERE source_item_id = @s";
            cmd.Parameters.AddWithValue("@s", itemId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>单篇论文引用的库外边。</summary>
        public List<ExternalCitationEdge> GetExternalCitationEdges(long itemId)
        {
            var list = new List<ExternalCitationEdge>();
            // A non-positive id returns an empty list without touching the database.
            if (itemId <= 0) return list;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // ReadExternalCitation reads columns by position, so ExternalCitationSelect has to
            // keep that column order.
            cmd.CommandText = ExternalCitationSelect + " WHERE c.source_item_id = @i ORDER BY c.id";
            cmd.Parameters.AddWithValue("@i", itemId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(ReadExternalCitation(reader));
            return list;
        }

        /// <summary>库内全部库外引用边。作用域收窄时只保留本作用域条目引用过的那些边。</summary>
        public List<ExternalCitationEdge> GetAllExternalCitationEdges(long? scopeId = null)
        {
            var list = new List<ExternalCitationEdge>();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = ExternalCitationSelect;
            // The helper returns null when there is no scope, and then no WHERE is added; the "i."
            // prefix is the alias that ORDER BY also uses.
            var scope = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "i.");
            if (scope != null) cmd.CommandText += " WHERE " + scope;
            cmd.CommandText += " ORDER BY i.title, c.id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(ReadExternalCitation(reader));
            return list;
        }

        /// <summary>
        /// Column 3 fills both ExternalId and Reference.Id, and NULL text columns become empty
        /// strings.
        /// </summary>
        private static ExternalCitationEdge ReadExternalCitation(SqliteDataReader reader)
        {
            return new ExternalCitationEdge
            {
                Id = reader.GetInt64(0),
                SourceItemId = reader.GetInt64(1),
                SourceItemTitle = reader.IsDBNull(2) ? "" : reader.GetString(2),
                ExternalId = reader.GetInt64(3),
                Confidence = reader.IsDBNull(4) ? 0 : reader.GetDouble(4),
                Evidence = reader.IsDBNull(5) ? "" : reader.GetString(5),
                Origin = reader.IsDBNull(6) ? "" : reader.GetString(6),
                Reference = new ExternalReference
                {
                    Id = reader.GetInt64(3),
                    MatchKey = reader.IsDBNull(7) ? "" : reader.GetString(7),
                    Doi = reader.IsDBNull(8) ? "" : reader.GetString(8),
                    Title = reader.IsDBNull(9) ? "" : reader.GetString(9),
                    Authors = reader.IsDBNull(10) ? "" : reader.GetString(10),
                    Year = reader.IsDBNull(11) ? "" : reader.GetString(11),
                    Journal = reader.IsDBNull(12) ? "" : reader.GetString(12),
                    RawText = reader.IsDBNull(13) ? "" : reader.GetString(13),
                }
            };
        }

        /// <summary>
        /// Deletes external references that no citation row points to any more; returns the number
        /// removed.
        /// </summary>
        public int PruneOrphanExternalRefs()
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"DELETE FROM knowledge_external_refs
                WHERE id NOT IN (SELECT external_id FROM knowledge_external_citations)";
            return cmd.ExecuteNonQuery();
        }

        /// <summary>清掉指向已不存在条目的子表孤儿行。</summary>
        public int PruneOrphanChildRows()
        {
            using var conn = OpenConnection();
            // All deletes share one transaction: if one throws, the transaction is disposed
            // without Commit and none of them persist. The return value sums rows across all
            // tables.
            using var tx = conn.BeginTransaction();
            int total = 0;
            void Delete(string sql)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = sql;
                total += cmd.ExecuteNonQuery();
            }
            Delete("DELETE FROM knowledge_item_tags WHERE item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM knowledge_chunks WHERE item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM knowledge_relations WHERE source_id NOT IN (SELECT id FROM knowledge_items) OR target_id NOT IN (SELECT id FROM knowledge_items)");
            // Removing these citations can leave external references unreferenced;
            // PruneOrphanExternalRefs removes those afterwards.
            Delete("DELETE FROM knowledge_external_citations WHERE source_item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM literature_annotations WHERE item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM literature_attachments WHERE item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM literature_collection_items WHERE item_id NOT IN (SELECT id FROM knowledge_items)");
            Delete("DELETE FROM knowledge_links WHERE source_item_id NOT IN (SELECT id FROM knowledge_items) OR target_item_id NOT IN (SELECT id FROM knowledge_items)");
            tx.Commit();
            return total;
        }

        /// <summary>把库外边从重复条目并过去；目标已有的同 external_id 直接跳过。</summary>
        internal int MigrateExternalCitations(long fromId, long toId)
        {
            // Moving an item's edges onto itself would change nothing, so it returns 0 without a
            // query.
            if (fromId == toId) return 0;
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // UPDATE OR IGNORE skips rows that would duplicate an edge the target already has;
            // those rows stay on fromId, and the return value counts only the moved rows.
            cmd.CommandText = @"UPDATE OR IGNORE knowledge_external_citations
                SET source_item_id = @to WHERE source_item_id = @from";
            cmd.Parameters.AddWithValue("@to", toId);
            cmd.Parameters.AddWithValue("@from", fromId);
            return cmd.ExecuteNonQuery();
        }

        // ── 条目标签 ─────────────────────────────────────────

        private static string SerializeTags(IEnumerable<string> tags) =>
            JsonSerializer.Serialize(tags.ToList(), TagJsonOptions);

        public bool AddItemTag(long itemId, string tag)
        {
            // A null tag becomes empty and is rejected like a blank one.
            var clean = tag?.Trim() ?? "";
            if (clean.Length == 0) return false;
            var item = GetItem(itemId);
            if (item == null) return false;
            var tags = ParseTags(item.Tags);
            // Ordinal comparison is case-sensitive, so "AI" and "ai" are kept as separate tags; a
            // duplicate returns false without writing.
            if (tags.Contains(clean, StringComparer.Ordinal)) return false;
            tags.Add(clean);
            item.Tags = SerializeTags(tags);
            // The changed JSON tag list is written back through UpdateItemCategoryOnly.
            UpdateItemCategoryOnly(item);
            return true;
        }

        public bool RemoveItemTag(long itemId, string tag)
        {
            var clean = tag?.Trim() ?? "";
            if (clean.Length == 0) return false;
            var item = GetItem(itemId);
            if (item == null) return false;
            var tags = ParseTags(item.Tags);
            // Every ordinal-equal occurrence is removed; when none is found, false is returned and
            // nothing is written.
            if (tags.RemoveAll(t => string.Equals(t, clean, StringComparison.Ordinal)) == 0) return false;
            item.Tags = SerializeTags(tags);
            UpdateItemCategoryOnly(item);
            return true;
        }

        /// <summary>全库已用标签（tag, count），按频次降序；被驳回的条目不算。</summary>
        public List<(string Tag, int Count)> GetAllTags(long? scopeId = null)
        {
            // Any exception is swallowed, and the method returns whatever rows were read before
            // the failure, possibly none.
            var list = new List<(string, int)>();
            try
            {
                using var conn = OpenConnection();
                using var cmd = conn.CreateCommand();
                var scope = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "i.");
                // Counts come from the knowledge_item_tags table, not from the item's JSON Tags
                // field; equal counts are ordered by tag text.
                cmd.CommandText = @"SELECT t.tag, COUNT(*) FROM knowledge_item_tags t
                    JOIN knowledge_items i ON i.id = t.item_id
                    WHERE COALESCE(i.quality_status,'') <> 'rejected'
                    " + (scope == null ? "" : "AND " + scope) + @"
                    GROUP BY t.tag ORDER BY COUNT(*) DESC, t.tag";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) list.Add((reader.GetString(0), reader.GetInt32(1)));
            }
            catch (Exception) { }
            return list;
        }

        internal static List<string> ParseTags(string? tagsJson)
        {
            // Null or blank input, invalid JSON, or JSON that is not a string array gives an empty
            // list. Example: ["a"," b ",""] becomes ["a","b"].
            if (string.IsNullOrWhiteSpace(tagsJson)) return new List<string>();
            try
            {
                return JsonSerializer.Deserialize<string[]>(tagsJson)?
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim()).ToList() ?? new List<string>();
            }
            catch
            {
                return new List<string>();
            }
        }

        // ── 可编辑关系边 ─────────────────────────────────────

        /// <summary>
        /// 手动加条目之间的关系边（默认 origin=manual）。重复的边由 INSERT OR IGNORE 静默忽略。
        /// 关系类型必须在 <see cref="KnowledgeRelationTypes"/> 里、origin 必须是 <see cref="KnowledgeRelationTypes.OriginAll"/> 之一，
        /// 否则抛出 <see cref="ArgumentException"/>。
        /// 对称关系（<see cref="KnowledgeRelationTypes.Symmetric"/>）按 source ≤ target 归一化方向，
        /// 避免 A-B 和 B-A 存成两行。
        /// </summary>
        public int AddRelation(long sourceId, long targetId, string relationType, string origin = "manual", double? confidence = null)
        {
            // A self-loop returns 0 before any validation.
            if (sourceId == targetId) return 0;
            if (!KnowledgeRelationTypes.IsValid(relationType))
                throw new ArgumentException($"未知的关系类型「{relationType}」，这条边没有添加。只能是：{KnowledgeRelationTypes.Hint}", nameof(relationType));
            if (!Array.Exists(KnowledgeRelationTypes.OriginAll, o => o == origin))
                throw new ArgumentException($"未知的边来源「{origin}」，这条边没有添加。只能是：{string.Join("/", KnowledgeRelationTypes.OriginAll)}", nameof(origin));
            // Example: a symmetric relation requested as (7, 3) is stored as (3, 7), so both
            // orders land on the same row and INSERT OR IGNORE drops the repeat.
            if (KnowledgeRelationTypes.Symmetric.Contains(relationType) && targetId < sourceId)
                (sourceId, targetId) = (targetId, sourceId);
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT OR IGNORE INTO knowledge_relations (source_id, target_id, relation_type, origin, confidence, created_at)
                VALUES (@s, @t, @r, @o, @cf, @ca)";
            cmd.Parameters.AddWithValue("@s", sourceId);
            cmd.Parameters.AddWithValue("@t", targetId);
            cmd.Parameters.AddWithValue("@r", relationType);
            cmd.Parameters.AddWithValue("@o", origin);
            // A missing confidence is stored as NULL.
            cmd.Parameters.AddWithValue("@cf", confidence.HasValue ? confidence.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
            // Returns 1 when the row is inserted and 0 when it is ignored as a duplicate.
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Matches the stored direction only; AddRelation stores symmetric relations with the
        /// smaller id as source, so the ids have to be given in that order.
        /// </summary>
        public void DeleteRelation(long sourceId, long targetId)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM knowledge_relations WHERE source_id = @s AND target_id = @t";
            cmd.Parameters.AddWithValue("@s", sourceId);
            cmd.Parameters.AddWithValue("@t", targetId);
            cmd.ExecuteNonQuery();
        }
    }
}
