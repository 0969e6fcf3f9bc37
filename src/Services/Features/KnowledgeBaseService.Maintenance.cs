/*
 * Maintains the knowledge base's stored items. It deletes items together with every dependent row,
 * prunes orphaned rows, runs the dedupe-then-quality review pass and removes two legacy demo
 * items. It also builds embedded chunks incrementally, locates the best-matching sub-chunk for a
 * query and rebuilds citation edges from an item's parsed reference section. Semantic search and
 * chunking are forwarded to services resolved lazily from the app service provider. Every write
 * path that changes items ends by invalidating the cache and notifying listeners, so views reload
 * after deletions, reviews and anchor toggles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库服务。语义检索委托 <see cref="KnowledgeSemanticService"/>，分块委托
    /// <see cref="KnowledgeChunkingService"/>。
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService
    {
        /// <summary>
        /// 两条文献合并时，把「被合并方」的引用关系按原方向迁到「留下方」。
        /// 指向留下方自己的边跳过；外部引用也一并改指留下方。
        /// </summary>
        private static void MigrateRelations(KnowledgeBaseService kb, long fromId, long toId)
        {
            // Edges are copied to the kept item, not removed from the merged one; for example,
            // with fromId=7 and toId=3, edge 7→9 becomes 3→9, edge 9→7 becomes 9→3, and edge 7→3
            // is skipped.
            foreach (var e in kb.GetRelationEdges(fromId))
            {
                long other = e.OtherId(fromId);
                // Re-pointing an edge whose other end is already the kept item would create a
                // self-loop on toId.
                if (other == toId) continue;
                // 方向：fromId 是 source 还是 target
                if (e.IsOutgoing(fromId))
                    kb.AddRelation(toId, other, e.RelationType, e.Origin, e.Confidence); // (to → other)
                else
                    kb.AddRelation(other, toId, e.RelationType, e.Origin, e.Confidence);  // (other → to)
            }
            // 指向被合并方的外部引用也要改指留下方
            kb.MigrateExternalCitations(fromId, toId);
        }

        /// <summary>质量状态排序权重：rejected &lt; pending &lt; 其它。</summary>
        private static int QualityRank(KnowledgeItem i) => i.QualityStatus switch
        { "rejected" => 0, "pending" => 1, _ => 2 };

        /// <summary>
        /// 先去重合并，再做智能质量判定，最后刷新缓存并通知条目变更。
        /// </summary>
        public static async Task ReviewAndPruneAsync(IProgress<string> progress = null,
            CancellationToken ct = default)
        {
            // The order matters: duplicates are merged first so the quality judge does not score
            // items that are about to disappear.
            progress?.Report("去重合并...");
            await DeduplicateItemsAsync(ct);
            // If cancellation arrives during dedupe, the method returns here, skipping the quality
            // pass, the cache refresh and the final progress message.
            if (ct.IsCancellationRequested) return;

            progress?.Report("智能质量判定...");
            await KnowledgeQualityFilter.JudgePendingAsync(ct);

            // The cache is invalidated before the notification so listeners that reload on the
            // event read fresh data.
            InvalidateCache();
            NotifyItemsChanged();
            progress?.Report("清理完成");
        }

        /// <summary>
        /// 清掉指向已删除条目的配套行（标注、附件、采集集条目、关联条目），返回删除行数。
        /// </summary>
        public int PruneOrphanLiteratureRows()
        {
            // All four deletes share one transaction and are committed together at the end; any
            // exception is caught and the method returns instead of throwing.
            int removed = 0;
            try
            {
                using var conn = OpenConnection();
                using var tx = conn.BeginTransaction();
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Collection membership rows are also removed when their collection is gone, and
                // link rows go when either end is missing.
                string[] stmts =
                {
                    "DELETE FROM literature_annotations WHERE item_id NOT IN (SELECT id FROM knowledge_items)",
                    "DELETE FROM literature_attachments WHERE item_id NOT IN (SELECT id FROM knowledge_items)",
                    "DELETE FROM literature_collection_items WHERE item_id NOT IN (SELECT id FROM knowledge_items) OR collection_id NOT IN (SELECT id FROM literature_collections)",
                    "DELETE FROM knowledge_links WHERE source_item_id NOT IN (SELECT id FROM knowledge_items) OR target_item_id NOT IN (SELECT id FROM knowledge_items)",
                };
                foreach (var sql in stmts)
                {
                    cmd.CommandText = sql;
                    removed += cmd.ExecuteNonQuery();
                }
                tx.Commit();
            }
            catch (Exception) { }
            return removed;
        }

        /// <summary>
        /// Removes the item and every row that references it in one transaction, children first,
        /// then the item row itself.
        /// </summary>
        public void DeleteItem(long id)
        {
            RunInTransaction((conn, cmd) =>
            {
                // The single @id parameter is bound once and reused by every statement below,
                // because only CommandText changes.
                cmd.Parameters.AddWithValue("@id", id);
                cmd.CommandText = "DELETE FROM knowledge_chunks WHERE item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM knowledge_item_tags WHERE item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM knowledge_relations WHERE source_id=@id OR target_id=@id";
                cmd.ExecuteNonQuery();
                // Only citations the item makes are removed here; external reference rows left
                // unused are handled after the transaction by PruneOrphanExternalRefs.
                cmd.CommandText = "DELETE FROM knowledge_external_citations WHERE source_item_id=@id";
                cmd.ExecuteNonQuery();
                // 条目级常规配套：标注 / 附件 / 采集集 / 关联条目
                cmd.CommandText = "DELETE FROM literature_annotations WHERE item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM literature_attachments WHERE item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM literature_collection_items WHERE item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM knowledge_links WHERE source_item_id=@id OR target_item_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM knowledge_items WHERE id=@id";
                cmd.ExecuteNonQuery();
            });
            // These run after the transaction so pruning and reloads see the committed deletions.
            PruneOrphanExternalRefs();
            InvalidateCache();
            NotifyItemsChanged();
        }

        /// <summary>
        /// Batch form of DeleteItem: all ids share one transaction, and pruning, cache invalidation
        /// and notification happen once at the end rather than per id.
        /// </summary>
        public void DeleteItems(IReadOnlyList<long> ids)
        {
            // An empty list returns early, with no transaction and no change notification.
            if (ids.Count == 0) return;
            RunInTransaction((conn, cmd) =>
            {
                foreach (var id in ids)
                {
                    // Parameters must be cleared for each id; otherwise AddWithValue would add a
                    // second @id to the same command.
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@id", id);
                    cmd.CommandText = "DELETE FROM knowledge_chunks WHERE item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM knowledge_item_tags WHERE item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM knowledge_relations WHERE source_id=@id OR target_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM knowledge_external_citations WHERE source_item_id=@id";
                    cmd.ExecuteNonQuery();
                    // 条目级常规配套：标注 / 附件 / 采集集 / 关联条目
                    cmd.CommandText = "DELETE FROM literature_annotations WHERE item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM literature_attachments WHERE item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM literature_collection_items WHERE item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM knowledge_links WHERE source_item_id=@id OR target_item_id=@id";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "DELETE FROM knowledge_items WHERE id=@id";
                    cmd.ExecuteNonQuery();
                }
            });
            PruneOrphanExternalRefs();
            InvalidateCache();
            NotifyItemsChanged();
        }

        /// <summary>
        /// 一次性清理旧版本写入 <c>knowledge_items</c> 的两条示例知识
        /// （"Transformer 注意力机制" 和 "学术论文引言写作要点"）。
        /// 标题和正文开头都对得上才删，避免误伤用户自己同标题的条目。
        /// 返回删除行数，好让设置页面给出反馈。
        /// </summary>
        public int RemoveLegacyDemoItems()
        {
            // 用 GetItemsPaged 而不是 GetItems：前者走 SELECT LIMIT，
            // 后者把整张表读进内存只为找两条示例
            var items = GetItemsPaged(1, 5000).Item1;
            // 用条目自身的 ID 删除，不通过 title 查表反查（title 查表可能命中别的重名条目）
            var toRemove = items
                .Where(i => (i.Title == "Transformer 注意力机制" &&
                             (i.Content ?? "").StartsWith("Transformer 架构的核心是自注意力机制", StringComparison.Ordinal)) ||
                            (i.Title == "学术论文引言写作要点" &&
                             (i.Content ?? "").StartsWith("引言三段式结构：1.背景与问题", StringComparison.Ordinal)))
                .Select(i => i.Id).ToList();
            // Each match goes through DeleteItem, so every deletion gets its own transaction,
            // pruning and change notification; the returned count is the number of matches.
            foreach (var id in toRemove) DeleteItem(id);
            return toRemove.Count;
        }

        /// <summary>
        /// Flips the anchored flag and writes the whole item back; an unknown id does nothing.
        /// </summary>
        public void ToggleAnchor(long id)
        {
            var item = GetItem(id);
            if (item == null) return;
            item.IsAnchored = !item.IsAnchored;
            UpdateItem(item);
        }

        public async Task ChunkAllItemsAsync(IProgress<string> progress = null, CancellationToken ct = default,
            long? scopeId = null)
        {
            // Incremental: an item is chunked only when its content has at least 30 characters and
            // no chunk row with an embedding exists for it yet.
            var items = GetItems(scopeId: scopeId);
            var chunkedIds = GetChunkedItemIds();
            int done = 0;
            foreach (var item in items)
            {
                // Cancellation is checked between items; a chunking call already running receives
                // the same token.
                if (ct.IsCancellationRequested) break;
                if (!string.IsNullOrWhiteSpace(item.Content) && item.Content.Length >= 30
                    && !chunkedIds.Contains(item.Id))
                {
                    await ChunkAndEmbedItem(item, ct);
                    done++;
                    // The progress count covers only items actually chunked in this run, not
                    // skipped ones.
                    progress?.Report($"已分块 {done} 条");
                }
            }
        }

        /// <summary>已有嵌入分块的 chunk 行所属 item id 集（增量分块用）。</summary>
        private HashSet<long> GetChunkedItemIds()
        {
            // Any database error yields an empty or partial set, which makes ChunkAllItemsAsync
            // treat the affected items as not yet chunked.
            var ids = new HashSet<long>();
            try
            {
                using var conn = OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT DISTINCT item_id FROM knowledge_chunks WHERE embedding IS NOT NULL";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) ids.Add(reader.GetInt64(0));
            }
            catch (Exception) { }
            return ids;
        }

        /// <summary>
        /// 是否还有未分块（没有嵌入）的条目。
        /// </summary>
        public bool HasUnchunkedItems()
        {
            try
            {
                using var conn = OpenConnection();
                using var cmd = conn.CreateCommand();
                // Uses the same 30-character threshold as ChunkAllItemsAsync but also excludes
                // items whose quality status is rejected; a NULL status is coalesced to empty so
                // it counts as not rejected.
                cmd.CommandText = @"
                    SELECT COUNT(*) FROM knowledge_items i
                     WHERE COALESCE(i.quality_status, '') <> 'rejected'
                       AND length(i.content) >= @min
                       AND NOT EXISTS (SELECT 1 FROM knowledge_chunks c
                                        WHERE c.item_id = i.id AND c.embedding IS NOT NULL)";
                cmd.Parameters.AddWithValue("@min", 30);
                // Any exception is reported as false, meaning no pending chunking.
                return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Resolved on first access and cached in the field, so later calls reuse the same
        /// instance.
        /// </summary>
        private KnowledgeSemanticService SemanticSvc => _semanticSvc ??= AppServiceProvider.GetService<KnowledgeSemanticService>();

        public async Task<List<ChunkSearchResult>> SemanticSearchChunksAsync(string query, int topK = 5,
            CancellationToken ct = default, long? scopeId = null, VectorRecallReport recall = null)
        {
            return await SemanticSvc.SemanticSearchChunksAsync(query, topK, ct, scopeId, recall);
        }

        /// <summary>
        /// Forwards to the semantic service; the pair's meaning is defined there.
        /// </summary>
        public (int, int) CountEmbedded(long? scopeId = null) => SemanticSvc.CountEmbedded(scopeId);

        /// <summary>
        /// Resolved lazily and cached, like SemanticSvc.
        /// </summary>
        private KnowledgeChunkingService ChunkingSvc => _chunkingSvc ??= AppServiceProvider.GetService<KnowledgeChunkingService>();

        public async Task ChunkAndEmbedItem(KnowledgeItem item, CancellationToken ct = default)
        {
            await ChunkingSvc.ChunkAndEmbedItem(item, ct);
        }

        /// <summary>
        /// Ignores its parameters and always reports the ready result.
        /// </summary>
        public Task<ServiceResult> ExecuteAsync(params object[] parameters)
            => Task.FromResult(ServiceResult.Ok("knowledge_base_ready", null));

        /// <summary>把查询切成去重的小写词：长度 ≥ 3 的为强词，其余为弱词。</summary>
        internal static (List<string> strong, List<string> weak) SplitQueryTerms(string query)
        {
            // Terms are lowercased and de-duplicated; int.MaxValue is passed as the tokenizer's
            // limit argument.
            var terms = KnowledgeTokenizer.Tokenize(query, int.MaxValue)
                .Select(t => t.ToLowerInvariant()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Split by character length: if tokenization yields "bert" and "is", then strong =
            // ["bert"] and weak = ["is"]; a two-character CJK term is counted as weak.
            return (terms.Where(t => t.Length >= 3).ToList(), terms.Where(t => t.Length < 3).ToList());
        }

        /// <summary>
        /// 块级词面定位：在给定条目的子块里找包含强查询词最多的一块（同数取 chunk_index 更小的），
        /// 并补上其父块正文。按条目 id 返回。
        /// </summary>
        public Dictionary<long, BlockPassage> LocateBlockPassages(string query, IReadOnlyCollection<long> itemIds, long? scopeId)
        {
            var result = new Dictionary<long, BlockPassage>();
            // Empty input, or a query with no strong terms, gives an empty dictionary, never null.
            if (itemIds == null || itemIds.Count == 0) return result;
            var ids = itemIds.Distinct().ToList();
            var terms = SplitQueryTerms(query).strong;
            if (terms.Count == 0) return result;

            var rows = new List<(long itemId, long childId, long parentId, int childIndex, string content,
                int? pageStart, int? pageEnd, int charStart, int charEnd)>();
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // The ids and terms are bound as numbered parameters (@k0, @k1, …, @t0, …) rather
                // than spliced into the SQL text.
                var idParams = ids.Select((_, i) => "@k" + i).ToArray();
                var termParams = terms.Select((_, i) => "@t" + i).ToArray();
                // Only rows with a parent are read, and SQL pre-filters to chunks containing at
                // least one strong term; exact hit counts are computed in C# below.
                cmd.CommandText =
                    "SELECT c.item_id, c.id, c.parent_id, c.chunk_index, c.content, c.page_start, c.page_end, c.char_start, c.char_end " +
                    "FROM knowledge_chunks c WHERE c.parent_id IS NOT NULL AND c.item_id IN (" + string.Join(",", idParams) + ") AND (" +
                    string.Join(" OR ", termParams.Select(p => "instr(lower(c.content), " + p + ") > 0")) + ")";
                var sc = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "c.");
                if (sc != null) cmd.CommandText += " AND " + sc;
                for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(idParams[i], ids[i]);
                for (int i = 0; i < terms.Count; i++) cmd.Parameters.AddWithValue(termParams[i], terms[i]);
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    // Chunks with NULL content are skipped, so row.content is never null later.
                    if (reader.IsDBNull(4)) continue;
                    rows.Add((
                        reader.GetInt64(0),
                        reader.GetInt64(1),
                        reader.GetInt64(2),
                        reader.GetInt32(3),
                        reader.GetString(4),
                        reader.IsDBNull(5) ? null : reader.GetInt32(5),
                        reader.IsDBNull(6) ? null : reader.GetInt32(6),
                        reader.IsDBNull(7) ? -1 : reader.GetInt32(7),
                        reader.IsDBNull(8) ? -1 : reader.GetInt32(8)));
                }
            }
            if (rows.Count == 0) return result;

            foreach (var group in rows.GroupBy(r => r.itemId))
            {
                BlockPassage best = null;
                // Starting at -1 makes the first row of each group always become the candidate.
                int bestHits = -1;
                foreach (var row in group)
                {
                    var lower = row.content.ToLowerInvariant();
                    int hits = terms.Count(t => lower.Contains(t, StringComparison.Ordinal));
                    // Ties go to the lower chunk index: with hits 2 at index 5 followed by hits 2
                    // at index 3, the index-3 chunk replaces the first.
                    if (hits > bestHits || hits == bestHits && best != null && row.childIndex < best.ChildIndex)
                    {
                        bestHits = hits;
                        best = new BlockPassage
                        {
                            ItemId = row.itemId,
                            ChildId = row.childId,
                            ParentId = row.parentId,
                            ChildIndex = row.childIndex,
                            ChildContent = row.content,
                            ParentContent = "",
                            PageStart = row.pageStart,
                            PageEnd = row.pageEnd,
                            CharStart = row.charStart,
                            CharEnd = row.charEnd
                        };
                    }
                }
                // A winner with zero hits is not returned, so an item appears only if some chunk
                // contains a strong term.
                if (best != null && bestHits > 0) result[group.Key] = best;
            }

            // Parent texts are fetched in one second query for all winners; a passage whose parent
            // row is not found keeps an empty ParentContent.
            var parentIds = result.Values.Select(v => v.ParentId).Distinct().ToList();
            if (parentIds.Count > 0)
            {
                using var parentConn = OpenConnection();
                using var parentCmd = parentConn.CreateCommand();
                var parentParams = parentIds.Select((_, i) => "@p" + i).ToArray();
                parentCmd.CommandText = "SELECT id, content FROM knowledge_chunks WHERE id IN (" + string.Join(",", parentParams) + ")";
                for (int i = 0; i < parentIds.Count; i++) parentCmd.Parameters.AddWithValue(parentParams[i], parentIds[i]);
                var parentContents = new Dictionary<long, string>();
                using var reader = parentCmd.ExecuteReader();
                while (reader.Read())
                    parentContents[reader.GetInt64(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
                foreach (var passage in result.Values)
                {
                    if (parentContents.TryGetValue(passage.ParentId, out var parentContent))
                        passage.ParentContent = parentContent;
                }
            }
            return result;
        }

        /// <summary>抽一条条目的参考文献。条目不存在 → 返回带原因的空结果（调用方别拿 null 判断）。</summary>
        public ReferenceExtractionResult ExtractReferences(long itemId)
        {
            var item = GetItem(itemId);
            // A missing item yields a skipped result carrying the id and a reason instead of null.
            if (item == null) return new ReferenceExtractionResult { ItemId = itemId, SkipReason = $"库里没有 id={itemId} 这条条目。" };
            // A single extraction builds its own match index; the batch path builds one and shares
            // it.
            return ExtractCore(item, BuildReferenceIndex());
        }

        /// <summary>批量抽引文：逐条抽取并汇总，末尾清理悬空的外部引用。</summary>
        public ReferenceBatchResult ExtractReferencesBatch(long? scopeId = null,
            IProgress<(int done, int total, string title)> progress = null, CancellationToken ct = default)
        {
            var result = new ReferenceBatchResult();
            // Candidates come in ascending id order, which fixes the order of progress reports.
            var ids = ListReferenceCandidateIds(scopeId);
            if (ids.Count == 0) return result;

            // 匹配池只建一次，整批共用
            var index = BuildReferenceIndex();
            for (int i = 0; i < ids.Count; i++)
            {
                // Cancellation stops the loop and sets Cancelled; items already processed keep
                // their written edges, and orphan pruning still runs.
                if (ct.IsCancellationRequested) { result.Cancelled = true; break; }
                var item = GetItem(ids[i]);
                // An id whose item has vanished since listing is skipped without being counted.
                if (item is null) continue;
                // The reported done value is the number of items finished before this one; the
                // final report below sends total/total.
                progress?.Report((i, ids.Count, item.Title));
                var one = ExtractCore(item, index);
                result.Details.Add(one);
                // Skipped items add only to ItemsSkipped; the parse and link totals sum over
                // scanned items only.
                if (one.Skipped) result.ItemsSkipped++;
                else { result.ItemsScanned++; result.ReferencesParsed += one.Parsed; result.EdgesLinked += one.Linked; result.ExternalEdges += one.External; }
            }
            progress?.Report((ids.Count, ids.Count, "收尾"));
            result.OrphanRefsPruned = PruneOrphanExternalRefs();
            return result;
        }

        /// <summary>扫描范围：开了引文图的分区里的文献/文档（笔记、翻译、草稿不抽），排除已判为 rejected 的。</summary>
        private List<long> ListReferenceCandidateIds(long? scopeId)
        {
            var list = new List<long>();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // The join drops items whose scope row is missing, and a NULL quality status is
            // coalesced so it is not treated as rejected.
            cmd.CommandText = @"SELECT i.id FROM knowledge_items i
                JOIN knowledge_scopes s ON s.id = i.scope_id
                WHERE s.graph_enabled = 1 AND i.type IN ('literature','document')
                  AND COALESCE(i.quality_status,'') <> 'rejected'";
            var sc = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "i.");
            if (sc != null) cmd.CommandText += " AND " + sc;
            cmd.CommandText += " ORDER BY i.id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetInt64(0));
            return list;
        }

        /// <summary>扣 scope.graph_enabled 闸门的抽取实现（单条就是批量的一格）。</summary>
        private ReferenceExtractionResult ExtractCore(KnowledgeItem item, ReferenceMatchIndex index)
        {
            var result = new ReferenceExtractionResult { ItemId = item.Id, ItemTitle = item.Title };

            // scope.graph_enabled 闸门
            var scope = GetScopes().FirstOrDefault(s => s.Id == item.ScopeId);
            if (scope == null || !scope.GraphEnabled)
            {
                result.SkipReason = $"所在分区「{scope?.Name ?? item.ScopeId.ToString()}」没开引文图，不抽引文。";
                return result;
            }

            var section = KnowledgeReferenceExtractor.Extract(item.Content);
            result.Dropped = section.Dropped;
            result.Truncated = section.Truncated;
            // A skip reported by the extractor returns before any write, leaving existing edges
            // intact.
            if (section.SkipReason != null)
            {
                result.SkipReason = section.SkipReason;
                return result;
            }
            result.Parsed = section.References.Count;
            // Likewise, a section with no usable entries returns before deletion, so the item's
            // old citation data survives.
            if (result.Parsed == 0)
            {
                result.SkipReason = "找到了参考文献段，但里面没有一条够长的条目（可能只有标题或全是断行残片）。这条条目没被改动。";
                return result;
            }

            // 以下写库：先清掉本条目旧的引文边和外部引用，再重建
            DeleteRelationsByOrigin("reference", item.Id);
            DeleteExternalCitations(item.Id);

            var hits = new List<(long id, double confidence)>();
            foreach (var p in section.References)
            {
                var match = MatchReference(p, index, item.Id);
                // A reference matching the item itself is counted and dropped rather than becoming
                // a self-loop.
                if (match.Self) { result.SelfSkipped++; continue; }   // 不建自环
                if (match.Hit != null)
                {
                    hits.Add((match.Hit.Id, match.Confidence));
                }
                else
                {
                    // Unmatched references become external reference rows, linked to this item
                    // with the parse confidence and evidence.
                    var extId = UpsertExternalReference(p);
                    result.External += InsertExternalCitation(item.Id, extId, p.ParseConfidence,
                        BuildEvidence(p, match));
                }
            }

            // Internal edges are added in descending confidence, with ties broken by ascending id,
            // and Linked sums what AddRelation returns for each.
            foreach (var hit in hits.OrderByDescending(x => x.confidence).ThenBy(x => x.id))
                result.Linked += AddRelation(item.Id, hit.id, "cites", "reference", hit.confidence);
            return result;
        }
    }
}
