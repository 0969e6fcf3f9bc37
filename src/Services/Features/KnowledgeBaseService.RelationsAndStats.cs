/*
 * Manages the relation graph between knowledge items, computes aggregate counts over the local
 * SQLite store, and runs the keyword (BM25) leg of search. Each public method opens its own
 * connection through OpenConnection, builds one parameterized command (or one per batch), and
 * disposes both before returning, so no connection state carries over between calls. Relation
 * queries join knowledge_relations to knowledge_items to attach endpoint titles, and ReadRelation
 * maps the eight selected columns by position. Most stats methods catch every exception and fall
 * back to zeros. Bm25Search splits the query, ranks either through the FTS5 index or through
 * title/summary matching, passes the ranked ids to LoadRanked, and returns a diagnostic string
 * that describes the branch taken.
 */
using AcademicPaperAssistant.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace AcademicPaperAssistant.Services.Features {
    /// <summary>
    /// 知识库服务：管理两层知识（文献 + 文档子集）
    /// 使用本地 SQLite 数据库
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService {
        // 关系查询的 SELECT 列：显式列名，ReadRelation 按列号 0-7 读取
        private const string RelationColumns = "r.id, r.source_id, r.target_id, r.relation_type, r.origin, r.confidence, s.title, t.title";

        // ================================================================
        // 关系管理
        // ================================================================

        /// <summary>
        /// 删除指定来源的关系（按 origin 模块名过滤）。
        /// sourceId 为 null 时删除该来源的全部关系，否则仅删除指定条目的。
        /// </summary>
        public int DeleteRelationsByOrigin(string origin, long? sourceId = null) {
            // Returns the number of rows ExecuteNonQuery reports as deleted, so a caller can tell
            // whether the origin had any relations.
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                cmd.CommandText = "DELETE FROM knowledge_relations WHERE origin = @o";
                cmd.Parameters.AddWithValue("@o", origin);
                // The source filter is appended with AND so it narrows the origin filter. With
                // origin "x" and sourceId 5 the statement becomes "... WHERE origin = @o AND
                // source_id = @s".
                if (sourceId.HasValue) {
                    cmd.CommandText += " AND source_id = @s";
                    cmd.Parameters.AddWithValue("@s", sourceId.Value);
                }
                return cmd.ExecuteNonQuery();
            }
        }

        // ================================================================
        // 关系查询
        // ================================================================

        /// <summary>获取与指定条目相关的条目列表</summary>
        public List<KnowledgeItem> GetRelatedItems(long itemId) {
            var items = new List<KnowledgeItem>();
            // The same column list feeds both halves of the UNION below, so their result shapes
            // match for UNION and for ReadKnowledgeItem.
            var qualified = KnowledgeDbHelper.Qualify("id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id", "i");

            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                // The first half finds items that itemId points to, and the second finds items
                // that point to itemId. UNION rather than UNION ALL drops identical rows, so with
                // edges 1→2 and 2→1 a lookup for item 1 returns item 2 once. No ORDER BY is given,
                // so the order of the result is unspecified.
                cmd.CommandText = $@"SELECT {qualified} FROM knowledge_relations r JOIN knowledge_items i ON i.id = r.target_id WHERE r.source_id = @id
                UNION
                SELECT {qualified} FROM knowledge_relations r JOIN knowledge_items i ON i.id = r.source_id WHERE r.target_id = @id";
                // The one @id parameter serves both halves of the UNION.
                cmd.Parameters.AddWithValue("@id", itemId);
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) items.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
                }
            }
            return items;
        }

        /// <summary>获取知识库中的所有关系（含标题）</summary>
        public List<KnowledgeRelation> GetAllRelations() {
            var relations = new List<KnowledgeRelation>();
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                // Inner joins drop any relation whose source or target item no longer exists.
                // Results are sorted by source title.
                cmd.CommandText = @"SELECT r.id, r.source_id, r.target_id, r.relation_type, r.origin, r.confidence, s.title, t.title
                FROM knowledge_relations r
                JOIN knowledge_items s ON s.id = r.source_id
                JOIN knowledge_items t ON t.id = r.target_id
                ORDER BY s.title";
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) relations.Add(ReadRelation(reader));
                }
            }
            return relations;
        }

        /// <summary>获取与指定条目相关的所有关系边（含标题）</summary>
        public List<KnowledgeRelation> GetRelationEdges(long itemId) {
            var relations = new List<KnowledgeRelation>();
            // A non-positive id returns an empty list without opening a connection.
            if (itemId <= 0) return relations;
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                // Each edge is sorted by the title of its other end: an outgoing edge (source =
                // @i) sorts by target title, and an incoming edge sorts by source title. The inner
                // joins skip edges with a missing endpoint.
                cmd.CommandText = @"SELECT r.id, r.source_id, r.target_id, r.relation_type, r.origin, r.confidence, s.title, t.title
                FROM knowledge_relations r
                JOIN knowledge_items s ON s.id = r.source_id
                JOIN knowledge_items t ON t.id = r.target_id
                WHERE r.source_id = @i OR r.target_id = @i
                ORDER BY CASE WHEN r.source_id = @i THEN t.title ELSE s.title END";
                cmd.Parameters.AddWithValue("@i", itemId);
                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) relations.Add(ReadRelation(reader));
                }
            }
            return relations;
        }

        /// <summary>批量获取多个条目的关系边，用 WHERE IN 查询取代逐条查询，保留单条查询的全字段读取行为</summary>
        public List<KnowledgeRelation> GetRelationEdgesFor(IReadOnlyCollection<long> itemIds) {
            var relations = new List<KnowledgeRelation>();
            // Null and empty input both return an empty list before any connection is opened.
            if (itemIds == null || itemIds.Count == 0) return relations;
            // 每批 500 个参数分开查询，避免单条语句超出 SQLite 的参数数量上限
            foreach (var batch in SplitForInClause(itemIds)) {
                // Each batch opens and closes its own connection, and every row is added to the
                // one shared result list.
                using (var connection = OpenConnection())
                using (var cmd = connection.CreateCommand()) {
                    var parameterNames = new List<string>(batch.Count);
                    for (int i = 0; i < batch.Count; i++) {
                        // Parameters are named @i0 to @i{n-1}, and the same names serve both IN
                        // lists. A batch of three ids gives the list "@i0,@i1,@i2".
                        var name = $"@i{i}";
                        parameterNames.Add(name);
                        cmd.Parameters.AddWithValue(name, batch[i]);
                    }
                    var idList = string.Join(",", parameterNames);
                    // Unlike GetRelationEdges, this query uses LEFT JOINs, so an edge whose
                    // endpoint item is missing is still returned. ReadRelation then reads its NULL
                    // title as "".
                    cmd.CommandText = $@"SELECT {RelationColumns}
                    FROM knowledge_relations r
                    LEFT JOIN knowledge_items s ON s.id = r.source_id
                    LEFT JOIN knowledge_items t ON t.id = r.target_id
                    WHERE r.source_id IN ({idList}) OR r.target_id IN ({idList})";
                    // The reader is disposed at the end of the enclosing block, before the command
                    // and connection.
                    using var reader = cmd.ExecuteReader();
                    while (reader.Read()) relations.Add(ReadRelation(reader));
                }
            }
            return relations;
        }

        /// <summary>把大量 id 按批次切开，使 SQLite IN 子句不超出单条语句的参数数量限制。逐批返回而不整个先具体化，未处理的批次不必分配内存。</summary>
        internal static IEnumerable<List<long>> SplitForInClause(IEnumerable<long> ids, int batchSize = 500) {
            // This is a lazy iterator: ids are pulled only as batches are requested, and each
            // yielded list is a new instance the caller may keep. With 1200 ids and batchSize 500
            // it yields 500, 500, then 200, and empty input yields nothing. With batchSize 0,
            // every list reaches the limit after one add, so each batch holds a single id.
            List<long> current = new List<long>(batchSize);
            foreach (long id in ids) {
                current.Add(id);
                if (current.Count >= batchSize) {
                    yield return current;
                    current = new List<long>(batchSize);
                }
            }
            // Emits the partial final batch. The check on Count keeps an exact multiple of
            // batchSize from producing an extra empty batch.
            if (current.Count > 0) yield return current;
        }

        /// <summary>
        /// Column positions must match RelationColumns and the two inline SELECTs: id, source,
        /// target, type, origin, confidence, source title, target title. Ids are read as non-null,
        /// NULL text becomes "", and a NULL confidence stays null.
        /// </summary>
        private static KnowledgeRelation ReadRelation(SqliteDataReader reader) {
            return new KnowledgeRelation {
                Id = reader.GetInt64(0),
                SourceId = reader.GetInt64(1),
                TargetId = reader.GetInt64(2),
                RelationType = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Origin = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Confidence = reader.IsDBNull(5) ? null : reader.GetDouble(5),
                SourceTitle = reader.IsDBNull(6) ? "" : reader.GetString(6),
                TargetTitle = reader.IsDBNull(7) ? "" : reader.GetString(7),
            };
        }
        // ================================================================
        // 高级查询
        // ================================================================

        /// <summary>获取关系数量；指定 scopeId 时只统计两端条目都在该作用域内的关系</summary>
        public int GetRelationCount(long? scopeId = null) {
            try {
                using (var connection = OpenConnection())
                using (var cmd = connection.CreateCommand()) {
                    // Without a scope, every row in knowledge_relations is counted, including
                    // edges whose endpoints are missing.
                    if (!scopeId.HasValue) {
                        cmd.CommandText = "SELECT COUNT(*) FROM knowledge_relations";
                        // SQLite returns COUNT as a boxed Int64, so the value is unboxed to long
                        // first and then narrowed to int.
                        return (int)(long)cmd.ExecuteScalar();
                    }
                    // An edge is counted only when both ends lie in the scope. An edge from an
                    // item in scope 1 to one in scope 2 is excluded from both scopes' counts.
                    cmd.CommandText = @"SELECT COUNT(*) FROM knowledge_relations r
                    JOIN knowledge_items s ON s.id = r.source_id
                    JOIN knowledge_items t ON t.id = r.target_id
                    WHERE s.scope_id = @scopeFilter AND t.scope_id = @scopeFilter";
                    cmd.Parameters.AddWithValue("@scopeFilter", scopeId.Value);
                    return (int)(long)cmd.ExecuteScalar();
                }
            } catch (Exception) {
                // A failure also returns 0, so an error cannot be told apart from an empty store.
                return 0;
            }
        }

        /// <summary>批量查询一批条目各自关联的关系数，一条 SQL 代替 N 次单条查询</summary>
        public Dictionary<long, int> GetRelationCounts(IEnumerable<long> itemIds) {
            var counts = new Dictionary<long, int>();
            // The ids are materialized once because they are enumerated twice. Duplicate ids
            // collapse into one dictionary key.
            var ids = itemIds.ToList();
            if (ids.Count == 0) return counts;
            // Pre-filling with 0 means every requested id appears in the result, even one with no
            // relations.
            foreach (var id in ids) counts[id] = 0;

            using var connection = OpenConnection();
            using var cmd = connection.CreateCommand();
            // 把一条边的两端各拆成一行，再按 id 归并计数
            string idList = string.Join(",", ids);
            // The ids are longs and are written into the SQL as plain digits rather than as
            // parameters, and the list is not batched. With edges 1→2 and 2→3 and ids [2], id 2
            // appears once as a source and once as a target, giving a count of 2. A self-loop 4→4
            // also counts 2 for id 4.
            cmd.CommandText = $@"SELECT relation_id, COUNT(*) FROM (
                SELECT source_id AS relation_id FROM knowledge_relations WHERE source_id IN ({idList})
                UNION ALL
                SELECT target_id AS relation_id FROM knowledge_relations WHERE target_id IN ({idList})
            ) GROUP BY relation_id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) {
                // Rows exist only for ids that matched, and each one overwrites its pre-filled
                // zero.
                counts[reader.GetInt64(0)] = reader.GetInt32(1);
            }
            return counts;
        }

        /// <summary>统计条目总数、各类型数量、锚定条目数量，以及入库时被质量门挡下（列表不显示）的条目数、
        /// 有效条目数与其中待向量化的条目数</summary>
        public (int Total, int Literature, int Document, int Concept, int Anchored, int Intake, int PaperCount, int PendingEmbedding) GetStats(long? scopeId = null) {
            try {
                using (var connection = OpenConnection())
                using (var cmd = connection.CreateCommand()) {
                    // AddScopeCondition 已把 scopeId 转成参数，这里只拼接条件片段
                    var scope = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
                    // SUM over zero rows yields NULL, so each SUM is wrapped in COALESCE, which
                    // lets GetInt32 read 0. A NULL quality_status is treated as ''. Intake counts
                    // rejected rows, and PaperCount counts all other rows. For example, 10 items
                    // with 2 rejected give Intake 2 and PaperCount 8. PendingEmbedding counts
                    // non-rejected items whose embedding is NULL or empty and whose trimmed
                    // content is non-empty. When scope is null, no WHERE clause is added.
                    cmd.CommandText = "SELECT\n                    COUNT(*),\n                    COALESCE(SUM(CASE WHEN type='literature' THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN type='document'   THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN type='concept'    THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN is_anchored=1     THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN COALESCE(quality_status,'') = 'rejected' THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN COALESCE(quality_status,'') <> 'rejected' THEN 1 ELSE 0 END), 0),\n                    COALESCE(SUM(CASE WHEN (embedding IS NULL OR length(embedding) = 0) AND TRIM(content) <> '' AND COALESCE(quality_status,'') <> 'rejected' THEN 1 ELSE 0 END), 0)\n                FROM knowledge_items" + (scope == null ? "" : " WHERE " + scope);
                    using (var reader = cmd.ExecuteReader()) {
                        // An aggregate query without GROUP BY returns exactly one row, so this
                        // return is reached whenever the query runs.
                        if (reader.Read()) return (reader.GetInt32(0), reader.GetInt32(1), reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4), reader.GetInt32(5), reader.GetInt32(6), reader.GetInt32(7));
                    }
                }
            } catch (Exception) { }
            // Reached only after an exception, which reports every figure as zero.
            return (0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>处理队列：向量 / 章节 / 一句话摘要 待办计数，以及摘要失败、质量驳回计数</summary>
        public (int EmbeddingPending, int CategoryPending, int SummaryPending, int SummaryFailed, int QualityRejected) GetProcessingStats(long? scopeId = null, bool excludeLiterature = false) {
            try {
                using (var connection = OpenConnection())
                using (var cmd = connection.CreateCommand()) {
                    // The scope parameter, if any, is attached to this command, so the condition
                    // text is valid only inside this command.
                    var scopeCond = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
                    var conditions = new System.Collections.Generic.List<string>(2);
                    if (!string.IsNullOrWhiteSpace(scopeCond)) conditions.Add(scopeCond);
                    // excludeLiterature 时文献条目不计入任何一项计数
                    if (excludeLiterature) conditions.Add("type <> 'literature'");
                    // The literature filter here tests the type column. When neither filter
                    // applies, the WHERE clause is omitted.
                    var where = conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "";
                    // These SUMs are not wrapped in COALESCE, so an empty selection gives NULLs,
                    // which the reads below turn into 0. An item is pending a summary when its
                    // content is longer than 300 characters, summary_status is empty or NULL, and
                    // its summary is blank or lacks the "[一句话]" prefix. For example, 500
                    // characters of content with summary "abc" is counted, but the same item with
                    // a summary starting with that prefix is not.
                    cmd.CommandText = "SELECT\n                    SUM(CASE WHEN (embedding IS NULL OR length(embedding) = 0) AND TRIM(content) <> '' AND COALESCE(quality_status,'') <> 'rejected' THEN 1 ELSE 0 END),\n                    SUM(CASE WHEN (category_path IS NULL OR TRIM(category_path) = '') THEN 1 ELSE 0 END),\n                    SUM(CASE WHEN length(content) > 300 AND COALESCE(summary_status, '') = ''\n                             AND (summary IS NULL OR TRIM(summary) = '' OR summary NOT LIKE '[一句话]%') THEN 1 ELSE 0 END),\n                    SUM(CASE WHEN COALESCE(summary_status, '') = 'failed' THEN 1 ELSE 0 END),\n                    SUM(CASE WHEN COALESCE(quality_status, '') = 'rejected' THEN 1 ELSE 0 END)\n                FROM knowledge_items" + where;
                    using (var reader = cmd.ExecuteReader()) {
                        // The element names in this tuple literal differ from the declared return
                        // names. Conversion is positional, so callers see EmbeddingPending,
                        // CategoryPending and the other declared names.
                        if (reader.Read()) return (
                            embedding: reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            category: reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                            summary: reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                            failed: reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                            rejected: reader.IsDBNull(4) ? 0 : reader.GetInt32(4));
                    }
                }
            } catch (Exception) { }
            return (0, 0, 0, 0, 0);
        }

        /// <summary>重试已失败的摘要生成：清除 summary_status='failed' 标记让下次入队时重新尝试</summary>
        public int ResetFailedSummaries() {
            try {
                using (var connection = OpenConnection())
                using (var cmd = connection.CreateCommand()) {
                    // Clears the failed mark across all scopes and returns the number of rows
                    // changed.
                    cmd.CommandText = "UPDATE knowledge_items SET summary_status='' WHERE summary_status='failed'";
                    var reset = cmd.ExecuteNonQuery();
                    // Runs only after the update succeeds. An exception skips it and returns 0.
                    InvalidateCache();
                    return reset;
                }
            } catch (Exception) { return 0; }
        }

        /// <summary>按 category_path 分组计数，供树形导航显示每个分类的条目数量</summary>
        public (int AllCount, List<(string CategoryPath, int Count)> CategoryCounts) GetCategoryNavigation(long? scopeId = null, bool excludeLiterature = false) {
            // Both values are declared outside the try, so a failure partway through still returns
            // whatever was gathered. If the second query throws, allCount is set but the list is
            // empty.
            var categories = new List<(string CategoryPath, int Count)>();
            int allCount = 0;
            try {
                using (var connection = OpenConnection()) {
                    // The literature filter in this method tests item_kind.
                    var extra = excludeLiterature ? "item_kind <> 'literature'" : null;
                    using (var cmd = connection.CreateCommand()) {
                        // Scope parameters belong to a single command, so each of the two commands
                        // calls AddScopeCondition again.
                        var scopeCond = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
                        var conditions = new List<string>();
                        if (scopeCond != null) conditions.Add(scopeCond);
                        if (extra != null) conditions.Add(extra);
                        var where = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
                        cmd.CommandText = "SELECT COUNT(*) FROM knowledge_items" + where;
                        // This count includes items with no category, so it can exceed the sum of
                        // the per-category counts.
                        allCount = (int)(long)cmd.ExecuteScalar();
                    }

                    // 分类计数使用与总数相同的作用域和文献过滤条件
                    using (var cmd = connection.CreateCommand()) {
                        var scopeCond = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
                        // Items with a NULL or blank category_path are excluded from the tree
                        // counts.
                        var conditions = new List<string> { "category_path IS NOT NULL", "TRIM(category_path) <> ''" };
                        if (scopeCond != null) conditions.Add(scopeCond);
                        if (extra != null) conditions.Add(extra);
                        cmd.CommandText = @"SELECT category_path, COUNT(*) FROM knowledge_items
                        WHERE " + string.Join(" AND ", conditions) + @"
                        GROUP BY category_path";
                        using (var reader = cmd.ExecuteReader()) {
                            while (reader.Read()) {
                                // Grouping uses the untrimmed value and trimming happens
                                // afterwards. Paths that differ only by surrounding spaces
                                // therefore become two entries with the same trimmed name.
                                var cat = reader.GetString(0).Trim();
                                var cnt = reader.GetInt32(1);
                                categories.Add((cat, cnt));
                            }
                        }
                    }
                }
            } catch (Exception) { }
            return (allCount, categories);
        }

        // ================================================================
        // BM25 关键词检索（FTS5 + trigram，BM25 侧）
        // ----------------------------------------------------------------
        // 路由：
        //   查询词里有 ≥ 3 字的词 → FTS5 bm25()，不足 3 字的词不参与；
        //   全部词都不足 3 字 → 退回标题/摘要匹配，正文不参与打分。
        // ================================================================

        /// <summary>
        /// BM25 关键词检索：返回至多 topK 条候选、所走的分支和诊断说明。
        /// SQL 异常不向外抛出，而是写进诊断说明。
        /// </summary>
        public (List<(KnowledgeItem Item, float Bm25Score)> Results, Bm25Branch Branch, string Diag)
            Bm25Search(string query, int topK, long? scopeId) {
            var results = new List<(KnowledgeItem, float)>();
            // A non-positive topK returns branch None with a note and never touches the database.
            if (topK <= 0) {
                return (results, Bm25Branch.None, "top_k 传了 0，关键词腿没跑");
            }

            // SplitQueryTerms returns two lists: terms usable against the FTS5 trigram index, and
            // terms too short for it.
            var (ftsTerms, shortTerms) = SplitQueryTerms(query);
            var searchable = ftsTerms.Concat(shortTerms).ToList();
            // If both lists are empty, no search is attempted, and the note explains what the
            // tokenizer discarded.
            if (searchable.Count == 0) {
                return (results, Bm25Branch.None, "查询分词后一个关键词都没有（只剩标点，或英文不足 3 字母被分词规则丢掉）");
            }

            try {
                // If at least one term is long enough, only the long terms are searched. Short
                // terms are only named in the diagnostic.
                if (ftsTerms.Count > 0) {
                    var ranked = RankByFts(ftsTerms, topK, scopeId);
                    var loaded = LoadRanked(ranked);
                    // CountSearchable runs only when the FTS5 branch loaded nothing, so the extra
                    // query is paid only for empty results.
                    var diag = "走 knowledge_items_fts 的 bm25()（列权重 2.0, 1.0, 1.0，长度归一化按全库统计、不分分区）"
                        + (loaded.Count == 0 ? " · " + EmptyNote(CountSearchable(scopeId), "没有任何条目的标题/摘要/正文前 100000 字匹配这些词") : "");
                    if (shortTerms.Count > 0) {
                        diag += $"；「{string.Join("、", shortTerms)}」不足 3 字，"
                            + "trigram 切片里没有它们的 token，本腿不带";
                    }
                    return (loaded, Bm25Branch.Fts5, diag);
                }

                // 查询词全都不足三字：trigram 索引无法命中，退回标题/摘要匹配，正文不参与打分
                var noFtsRanked = RankByShortColumns(searchable, topK, scopeId);
                var noFts = LoadRanked(noFtsRanked);
                var noFtsDiag = "每个查询词都不足 3 字，trigram 索引无法命中，退回标题/摘要匹配（正文不参与打分）"
                    + (noFts.Count == 0 ? " · " + EmptyNote(CountSearchable(scopeId), "没有条目的标题或摘要包含这些词") : "");
                return (noFts, Bm25Branch.ShortColumns, noFtsDiag);
            } catch (Exception ex) {
                // Exceptions from ranking, loading or counting all end here. The result is an
                // empty list with branch None, and the exception type and message are placed in
                // the diagnostic.
                return (results, Bm25Branch.None, "关键词腿 SQL 异常：" + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>可检索条目数：正文够长且未被标为低质的条目，EmptyNote 靠它区分「0 条可检索」和「条数 > 0 但一个都没命中」。</summary>
        private int CountSearchable(long? scopeId) {
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                // The 30-character minimum and the rejected filter match those in RankByFts, so
                // this count is the set the FTS5 branch could have returned.
                cmd.CommandText = "SELECT COUNT(*) FROM knowledge_items WHERE length(content) >= @min AND COALESCE(quality_status, '') <> 'rejected'";
                var condition = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
                // The scope condition is appended after the base WHERE clause, joined with AND.
                if (condition != null) {
                    cmd.CommandText += " AND " + condition;
                }
                // Named parameters can be added after the command text is finished, because
                // binding is by name, not order.
                cmd.Parameters.AddWithValue("@min", 30);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>空结果的尾注，区分「没有检索对象」与「条数 > 0 但没有命中」两种空结果语义。</summary>
        private static string EmptyNote(int eligible, string noMatchReason) =>
            eligible == 0 ? "没有可检索的条目（正文不足 30 字，或全被标为低质）" : $"{eligible} 条可检索条目，{noMatchReason}";

        /// <summary>
        /// Builds the MATCH expression, runs the FTS5 query, and returns rowids with scores, most
        /// relevant first. For terms neural and he"llo, the expression is "neural" OR "he""llo".
        /// </summary>
        private List<(long RowId, float Bm25Score)> RankByFts(List<string> terms, int topK, long? scopeId) {
            // 每个查询词包成 FTS5 短语（内部双引号转义），各词之间用 OR 连接，而非 FTS5 默认的 AND
            string match = string.Join(" OR ", terms.Select(t => "\"" + t.Replace("\"", "\"\"") + "\""));
            var ranked = new List<(long RowId, float Bm25Score)>();

            // The join to knowledge_items applies the same length and quality filters used by
            // CountSearchable.
            using (var connection = OpenConnection())
            using (var cmd = connection.CreateCommand()) {
                // bm25() 是越小越相关（常为负），这里取反让分数方向和向量的余弦一致：越大越好，混合公式不用分侧
                cmd.CommandText = @"
                SELECT knowledge_items_fts.rowid, bm25(knowledge_items_fts, 2.0, 1.0, 1.0)
                  FROM knowledge_items_fts
                  JOIN knowledge_items i ON i.id = knowledge_items_fts.rowid
                 WHERE knowledge_items_fts MATCH @match
                   AND length(i.content) >= @min
                   AND COALESCE(i.quality_status, '') <> 'rejected'";
                // 作用域条件必须拼在 ORDER BY/LIMIT 之前，否则截断发生在过滤之前
                var condition = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "i.");
                if (condition != null) {
                    cmd.CommandText += " AND " + condition;
                }
                // ORDER BY 2 sorts by the raw bm25 value ascending, so the most negative and
                // therefore most relevant rows come first before LIMIT cuts to topK. In the
                // weights passed to bm25(), the first indexed column counts twice as much as the
                // other two.
                cmd.CommandText += " ORDER BY 2 LIMIT @topK";
                cmd.Parameters.AddWithValue("@match", match);
                cmd.Parameters.AddWithValue("@min", 30);
                cmd.Parameters.AddWithValue("@topK", topK);

                using (var reader = cmd.ExecuteReader()) {
                    while (reader.Read()) {
                        // The sign is flipped after sorting, so a bm25 value of -3.2 is returned
                        // as 3.2 and the list runs in descending score order.
                        ranked.Add((reader.GetInt64(0), Bm25Score: (float)-reader.GetDouble(1)));
                    }
                }
            }
            return ranked;
        }
    }

    /// <summary>关键词腿走了哪条路：没跑 / 全文索引（FTS5 trigram）/ 短列（标题、摘要）兜底。</summary>
    public enum Bm25Branch { None, Fts5, ShortColumns }
}
