/*
 * Turns a knowledge item's Content into a two-level chunk tree and stores it in SQLite with
 * embeddings. ChunkAndEmbedItem gets the scope's chunk policy, which is cached per scope id. It
 * splits the text into parents and then children through SplitIntoChunks, Part and Finish, and
 * embeds every child concurrently. It keeps only vectors of the most common byte length, then
 * rewrites the item's knowledge_chunks rows in one transaction. Each block carries a map from its
 * own characters back to Content indices, so char_start/char_end and page numbers can be derived
 * from the item's stored page spans; when that mapping is lost, the position columns are written
 * as NULL.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.Text;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Documents;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 文档分块和向量化服务。
    ///
    /// 职责：
    /// - 将知识条目分割成小块（parent-child 结构）
    /// - 为每个 child chunk 计算向量嵌入（embedding）
    /// - 存储到数据库供检索使用
    ///
    /// 分块策略：
    /// - parent: 较大块，用于保留上下文
    /// - child: 较小块，用于精确检索
    ///
    /// 为什么使用 parent-child：
    /// - parent 提供上下文
    /// - child 用于检索定位
    /// - 避免传统分块导致上下文断裂
    ///
    /// 分块策略可按知识库独立配置。
    ///
    /// 注意：
    /// - 只测量文本不够，换 embedding 模型后必须重新计算 chunk embedding
    /// - 检索查询和 chunk 必须使用同一个 embedding model
    /// </summary>
    public class KnowledgeChunkingService
    {
        private readonly IKnowledgeDbContext _db;

        /// <summary>
        /// 缓存作用域的分块策略。
        /// 避免批量向量化时，
        /// 对上千条条目重复执行数据库查询（WHERE id = @scopeId）。
        /// </summary>
        private readonly ConcurrentDictionary<long, KnowledgeChunkPolicy.Settings> _policyCache = new();

        public KnowledgeChunkingService(IKnowledgeDbContext db)
        {
            _db = db;
        }

        /// <summary>
        /// 为知识条目进行分块和向量化。
        ///
        /// 流程：
        /// 1. 检查条目 ID 是否有效
        /// 2. 长度保护（避免极小条目无意义）
        /// 3. 使用 parent-child 分块策略
        /// 4. 并发向量化所有 child chunks
        /// 5. 删除该条目的旧 chunks
        /// 6. 插入新 chunks 到数据库
        ///
        /// 为什么过滤极小条目：
        /// - 如基础短词、损毁文件名会被切出噪声片段
        /// - 避免向量化占用检索结果
        ///
        /// 并发控制：
        /// - SemaphoreSlim(3) 限制同时请求数
        /// - 避免连接被拒绝
        ///
        /// 事务保证：
        /// - 使用 SQLite 事务
        /// - 成功则 COMMIT，失败则 ROLLBACK
        /// - 保持数据一致性
        /// </summary>
        public async Task ChunkAndEmbedItem(KnowledgeItem item, CancellationToken ct = default)
        {
            // Items with Id 0 are skipped entirely: nothing is read, deleted or written for them.
            if (item.Id == 0) return;

            // 按来源作用域解析分块策略。
            var policy = ResolvePolicy(item.ScopeId);

            // Blank content, or content under 30 characters, produces no chunks, but the item's
            // existing rows are still deleted so chunks of earlier, longer content do not stay
            // searchable.
            if (string.IsNullOrWhiteSpace(item.Content) || item.Content.Length < 30)
            {
                DeleteAllChunks(item.Id);
                return;
            }


            // 先取分块几何。分块只看 item.Content，不引用 Title。
            //
            // 【为什么先分块、后向量化】
            // embedding 与 chunk 绑定 EmbeddingModel。只测量文本不够：
            // 不同 embedding 模型的向量互不兼容，换 embedding 模型后必须重算向量。
            // 先得到本次将写入的 child 文本集合进行统一计算，避免把不同向量空间混入同一条检索路径。
            var blocks = BuildParentChildTree(item, policy);
            // The tree can come back empty, for example when MaxChildren is 0 and the budget is
            // used up before the first parent; old chunks are then removed as in the short-content
            // case.
            if (blocks.Count == 0)
            {
                DeleteAllChunks(item.Id);
                return;
            }

            // 取本次分块对应的页码范围。空串（非 PDF 或旧条目）→ 空集合 → 各块页码自然走 NULL。
            var pageSpans = LoadPageSpans(item.Id, item.Content.Length);

            // 每个 child 块作为独立 embedding input。
            //
            // 并发向量化（SemaphoreSlim(3)）：本地模型与远程一致保守并发，避免连接被拒绝。
            var children = blocks.SelectMany(b => b.Item2).ToList();
            // The model name is read once, before any embedding call, and stored as
            // embedding_model on every child row of this run.
            var childModel = EmbeddingService.GetModelName();
            // At most three embedding requests run at once; each task releases its slot in
            // finally, so a failed or cancelled request does not hold a slot.
            var semaphore = new SemaphoreSlim(3);
            // Results stay index-aligned with children: embResults[i] belongs to children[i], and
            // the insert loop depends on this when it walks the tree in the same order.
            var tasks = Enumerable.Range(0, children.Count).Select(async i =>
            {
                await semaphore.WaitAsync(ct);
                try
                {
                    var emb = await EmbeddingService.GetEmbeddingAsync(children[i].Text, ct);
                    // A null embedding becomes a null entry, and that child is later skipped
                    // rather than stored without a vector.
                    return emb != null ? EmbeddingService.SerializeEmbedding(emb) : null;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so Task.WhenAll fails and nothing is written; any
                    // other exception is logged and becomes a null entry.
                    throw;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[Knowledge] 向量化失败 item={item.Id} text={children[i].Text.Length}\n{ex.Message}");
                    return null;
                }
                finally
                {
                    semaphore.Release();
                }
            });
            var embResults = await Task.WhenAll(tasks);

            // 至少一个 child 拿到向量才算数；全挂则不落库。
            if (!embResults.Any(x => x != null))
            {
                // When every child failed, the method returns before the transaction, so the
                // item's previous chunks are left in place rather than deleted.
                Debug.WriteLine($"[Knowledge] 条目 {item.Id} 所有块向量化均失败，不落库");
                return;
            }

            // 不同向量空间不能混入同一检索路径。
            var (dominantBlob, discarded) = KeepDominantVectorSpace(embResults);
            // KeepDominantVectorSpace has already set the minority-length entries of embResults to
            // null, so the insert loop skips those children just like failed ones.
            if (discarded > 0)
                Debug.WriteLine($"[Knowledge] 条目 {item.Id}: 丢弃 {discarded} 个异向量空间 chunk（{dominantBlob} bytes）");

            // The dominant byte length is saved under a per-model key in knowledge_meta on a
            // separate connection, outside the chunk transaction, so it stays written even if the
            // inserts below roll back.
            RecordLiveVectorBytes(childModel, dominantBlob);

            using (var conn = _db.OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // BEGIN IMMEDIATE takes SQLite's write lock up front, so the delete and all the
                // inserts run as one unit with no other writer in between.
                cmd.CommandText = "BEGIN IMMEDIATE";
                cmd.ExecuteNonQuery();

                try
                {
                    // 在事务内仅修改派生 chunks；不得覆盖知识条目原文或状态。
                    DeleteAllChunks(cmd, item.Id);

                    // 落库。
                    // child 文本不携带结构前缀。
                    var childIndex = -1;
                    // Parents get chunk_index = bi, their position in the tree, while children get
                    // one running index across all parents, so the two kinds of row use separate
                    // index sequences.
                    for (int bi = 0; bi < blocks.Count; bi++)
                    {
                        var (parent, childList) = blocks[bi];
                        cmd.Parameters.Clear();

                        // parent 存上下文，不参与检索。
                        cmd.CommandText = @"INSERT INTO knowledge_chunks (item_id, scope_id, parent_id, chunk_index, content, embedding, embedding_model, token_count, page_start, page_end, char_start, char_end)
                                           VALUES (@ii, @sc, NULL, @ci, @c, NULL, NULL, @tc, @p1, @p2, @cs, @ce); SELECT last_insert_rowid();";
                        cmd.Parameters.AddWithValue("@ii", item.Id);
                        cmd.Parameters.AddWithValue("@sc", item.ScopeId);
                        cmd.Parameters.AddWithValue("@ci", bi);
                        cmd.Parameters.AddWithValue("@c", parent.Text);
                        cmd.Parameters.AddWithValue("@tc", EstimateTokenCount(parent.Text));
                        AddPositionParameters(cmd, parent, pageSpans);
                        // Parent rows have NULL embedding and model; the trailing SELECT
                        // last_insert_rowid() returns the new row id, which each of the parent's
                        // children stores as parent_id.
                        var parentId = Convert.ToInt64(cmd.ExecuteScalar());

                        foreach (var child in childList)
                        {
                            // childIndex advances before the null check so it keeps matching
                            // embResults even for skipped children, which means stored child
                            // chunk_index values can have gaps.
                            childIndex++;
                            var blob = embResults[childIndex];
                            if (blob == null) continue;
                            var embedding = EmbeddingService.DeserializeEmbedding(blob);
                            // An int8 quantised copy is stored in embedding_q8 next to the full
                            // blob; if QuantizeToInt8 returns null, that column is written as
                            // NULL.
                            var q8 = EmbeddingService.QuantizeToInt8(embedding);
                            cmd.Parameters.Clear();
                            cmd.CommandText = @"INSERT INTO knowledge_chunks (item_id, scope_id, parent_id, chunk_index, content, embedding, embedding_q8, embedding_model, token_count, page_start, page_end, char_start, char_end)
                                               VALUES (@ii, @sc, @pi, @ci, @c, @em, @emq, @emk, @tc, @p1, @p2, @cs, @ce)";
                            cmd.Parameters.AddWithValue("@ii", item.Id);
                            cmd.Parameters.AddWithValue("@sc", item.ScopeId);
                            cmd.Parameters.AddWithValue("@pi", parentId);
                            cmd.Parameters.AddWithValue("@ci", childIndex);
                            cmd.Parameters.AddWithValue("@c", child.Text);  // 纯内容，无块头
                            cmd.Parameters.AddWithValue("@em", blob);
                            cmd.Parameters.AddWithValue("@emq", q8 ?? (object)DBNull.Value);
                            cmd.Parameters.AddWithValue("@emk", childModel);
                            cmd.Parameters.AddWithValue("@tc", EstimateTokenCount(child.Text));
                            // Child positions come through the parent's map, so they are Content
                            // indices, not offsets into the parent text.
                            AddPositionParameters(cmd, child, pageSpans);  // 页码用逻辑块的范围
                            cmd.ExecuteNonQuery();
                        }
                    }

                    cmd.Parameters.Clear();
                    // COMMIT is reached only after every row is inserted; any exception before
                    // that goes to the ROLLBACK branch and is rethrown to the caller.
                    cmd.CommandText = "COMMIT";
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                    cmd.Parameters.Clear();
                    cmd.CommandText = "ROLLBACK";
                    // 回滚本身也必须保护：若连接已损坏，回滚失败会把原始异常吞掉，
                    // 调用方只会看到一条误导性的 "no transaction is active"。
                    try { cmd.ExecuteNonQuery(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// 向量空间只能保留主导模型的向量。
        /// 同一条目的 chunk 必须来自同一个 embedding 模型。
        /// </summary>
        internal static (int DominantByteLength, int Discarded) KeepDominantVectorSpace(byte[][] vectors)
        {
            // Vectors are grouped by serialized byte length, and each distinct length is treated
            // as a separate vector space; null entries from failed children are ignored.
            var groups = vectors
                .Where(x => x != null)
                .GroupBy(x => x!.Length)
                .ToList();
            if (groups.Count == 0) return (0, 0);
            if (groups.Count == 1) return (groups[0].Key, 0);

            // The largest group wins, and on a tie the shorter byte length wins. Example: lengths
            // [4096, 4096, 3072, 3072] form two groups of 2, so 3072 is kept, both 4096 entries
            // are nulled, and the result is (3072, 2).
            var dominant = groups
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .First()
                .Key;

            var discarded = 0;
            for (int i = 0; i < vectors.Length; i++)
            {
                if (vectors[i] is { } v && v.Length != dominant)
                {
                    // The caller's array is changed in place, which is how discarded children drop
                    // out of the later insert loop.
                    vectors[i] = null!;
                    discarded++;
                }
            }
            return (dominant, discarded);
        }

        private void RecordLiveVectorBytes(string model, int bytes)
        {
            // A length of 0 or less is not recorded; KeepDominantVectorSpace returns 0 only when
            // it saw no non-null vector.
            if (bytes <= 0) return;
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // INSERT OR REPLACE overwrites any earlier value for the same model key, so the row
            // holds the byte length from the latest run for that model.
            cmd.CommandText = "INSERT OR REPLACE INTO knowledge_meta (key, value) VALUES (@k, @v)";
            cmd.Parameters.AddWithValue("@k", KnowledgeBaseService.LiveVectorBytesKey(model));
            cmd.Parameters.AddWithValue("@v", bytes.ToString());  // 必须是整数字符串，Convert.ToInt32 才能读
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 分块：只输入条目自己的 Content。
        ///   - 条目极长：先自然切成 parent（完整覆盖全文），再把每个 parent 内部切成 child，child 总数有上限
        ///   - 条目较短：整条目当一个 parent，只按 child 体积切分
        /// </summary>
        private static List<(Block Parent, List<Block> Children)> BuildParentChildTree(KnowledgeItem item, KnowledgeChunkPolicy.Settings policy)
        {
            var tree = new List<(Block Parent, List<Block> Children)>();
            var maxChildren = policy.MaxChildren;
            // 按长度预估 child 个数，据此扩展 child 预算；
            // 预算最多扩展到 MaxChildren 的 20 倍。
            var estChildren = (int)Math.Ceiling(item.Content.Length / (double)Math.Max(1, policy.ChildSize - policy.Overlap));
            // The child budget grows with the estimated child count but stays between MaxChildren
            // and 20 × MaxChildren. Example: MaxChildren 50, ChildSize 500, Overlap 100 and 10,000
            // characters give est = ceil(10000 / 400) = 25 and a budget of min(1000, max(50, 75))
            // = 75.
            var parentBudget = Math.Min(maxChildren * 20, Math.Max(maxChildren, estChildren + maxChildren));
            var parentBudgetExtended = parentBudget > maxChildren;
            var budgetExceeded = false;

            // 双粒度：parent 是上下文单元，child 是检索与向量化单元。
            // parent 不带 overlap；child 在 parent 内部按策略 overlap 切分。
            var parents = SplitIntoChunks(item.Content, policy.ParentSize, 0, IdentityPositions);
            foreach (var parent in parents)
            {
                // Once the budget reaches zero, all remaining parents are dropped, so the tail of
                // a very long item gets no chunks.
                if (parentBudget <= 0) { budgetExceeded = true; break; }
                // Children are split from the parent's text, and ChildPositions turns each index
                // in that text into a Content index through the parent's Map.
                var children = SplitIntoChunks(parent.Text, policy.ChildSize, policy.Overlap, ChildPositions(parent.Map));
                if (children.Count > parentBudget)
                {
                    // The parent that crosses the budget keeps only its earliest children, up to
                    // the remaining budget.
                    children = children.Take(parentBudget).ToList();
                    budgetExceeded = true;
                }
                parentBudget -= children.Count;
                // Parents with no children are not added, so every tree entry has at least one
                // child to embed.
                if (children.Count > 0) tree.Add((parent, children));
            }

            if (parentBudgetExtended)
            {
                Debug.WriteLine($"[Knowledge] 条目 {item.Id}: 预算自动扩展（估{estChildren}块）");
            }
            if (budgetExceeded)
            {
                Debug.WriteLine($"[Knowledge] 条目 {item.Id}: parent 数超预算 {maxChildren}，消耗 {tree.Sum(t => t.Children.Count)} 块");
            }
            return tree;
        }

        /// <summary>
        /// This overload opens its own connection, for deletes outside the chunk transaction; the
        /// overload below runs the same delete on a command the caller supplies.
        /// </summary>
        private void DeleteAllChunks(long itemId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            DeleteAllChunks(cmd, itemId);
        }

        private static void DeleteAllChunks(SqliteCommand cmd, long itemId)
        {
            // Parameters are cleared first because the transaction reuses one command for the
            // delete and for every insert.
            cmd.Parameters.Clear();
            cmd.CommandText = "DELETE FROM knowledge_chunks WHERE item_id = @id";
            cmd.Parameters.AddWithValue("@id", itemId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 取条目的页码范围。文本编码里没有记录时返回空集合——
        /// 调用方拿到空集合后，块的页码会落成 NULL，gate 自然判定"未确认"，不会错报为 0。
        /// </summary>
        private IReadOnlyList<CharSpan> LoadPageSpans(long itemId, int contentLength)
        {
            string? encoded;
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT page_spans FROM knowledge_items WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", itemId);
            var val = cmd.ExecuteScalar();
            // A missing row and a NULL column both become an empty string.
            encoded = val == null || val == DBNull.Value ? "" : (string)val;

            if (string.IsNullOrEmpty(encoded)) return Array.Empty<CharSpan>();   // 非 PDF / 旧条目
            var spans = KnowledgePageSpans.Decode(encoded);
            // If the last span ends past the current Content length, the spans are treated as not
            // matching this text and all of them are dropped.
            if (spans.Count > 0 && spans[^1].End > contentLength) return Array.Empty<CharSpan>();  // 与正文不一致，丢弃
            return spans;
        }

        /// <summary>块的逻辑文本范围 → 页码参数。范围未知（char_start = -1）时两列都写 NULL。</summary>
        private static void AddPositionParameters(SqliteCommand cmd, Block block, IReadOnlyList<CharSpan> spans)
        {
            // Negative Start/End values, used for blocks whose positions could not be mapped, are
            // written as NULL instead of -1.
            cmd.Parameters.AddWithValue("@cs", block.Start >= 0 ? block.Start : DBNull.Value);
            cmd.Parameters.AddWithValue("@ce", block.End >= 0 ? block.End : DBNull.Value);
            var (p1, p2) = KnowledgePageSpans.PageRange(spans, block.Start, block.End);
            // Pages come from KnowledgePageSpans.PageRange over the block's Content range; a
            // missing value at either end is stored as NULL.
            cmd.Parameters.AddWithValue("@p1", p1.HasValue ? p1.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@p2", p2.HasValue ? p2.Value : DBNull.Value);
        }

        /// <summary>查条目所属作用域的分块策略；查询失败时退回通用默认档。</summary>
        private KnowledgeChunkPolicy.Settings ResolvePolicy(long scopeId) => _policyCache.GetOrAdd(scopeId, id =>
        {
            // GetOrAdd caches whatever the factory returns, including the GeneralSettings fallback
            // after a failed query, so a scope keeps that result for the lifetime of this service
            // instance.
            try
            {
                using var conn = _db.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT chunk_policy FROM knowledge_scopes WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", id);
                var val = cmd.ExecuteScalar();
                // A missing row or a NULL chunk_policy is passed to KnowledgeChunkPolicy.Resolve
                // as null.
                return KnowledgeChunkPolicy.Resolve(val == null || val == DBNull.Value ? null : (string)val);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[Kb分块策略查询失败] scope={id}: {ex.Message}");
                return KnowledgeChunkPolicy.GeneralSettings;
            }
        });

        // ── 分块算法 ─────────────────────────

        /// <summary>块内位置映射：块文本下标 → item.Content 下标。记录块文本究竟是从原文哪几段拼出来的，
        /// 由 <see cref="SplitIntoChunks"/> / <see cref="Part"/> 统一维护，分块时顺手算出来。</summary>
        private static readonly Func<int, int> IdentityPositions = i => i;
        /// <summary>
        /// NoPositions marks every index as unmapped, which makes Finish produce blocks with
        /// Start/End -1 and no Map.
        /// </summary>
        private static readonly Func<int, int> NoPositions = _ => -1;
        /// <summary>
        /// The uint cast rejects negative and out-of-range indices in a single comparison, mapping
        /// both to -1.
        /// </summary>
        private static Func<int, int> ChildPositions(int[]? map)
            => map == null ? NoPositions : i => (uint)i < (uint)map.Length ? map[i] : -1;

        /// <summary>输出一块。块内位置映射一路累积，经 <paramref name="toContent"/> 换到原文下标，
        /// 无法映射的位置对应 -1。</summary>
        private static Block Finish(Part part, Func<int, int> toContent)
        {
            // Leading and trailing whitespace is cut first; lead and tail bound the text that
            // survives, and every map index below is relative to lead.
            var text = part.Text;
            var lead = 0;
            while (lead < text.Length && char.IsWhiteSpace(text[lead])) lead++;
            var tail = text.Length;
            while (tail > lead && char.IsWhiteSpace(text[tail - 1])) tail--;
            var trimmedLen = tail - lead;
            var trimmed = trimmedLen == text.Length ? text : text.Substring(lead, trimmedLen);

            if (trimmedLen == 0) return new Block(trimmed, -1, -1, null);

            var map = new int[trimmedLen];
            Array.Fill(map, -1);
            int minPos = -1, maxPos = -1;
            foreach (var (partStart, contentStart, len) in part.Real)
            {
                var vs = Math.Max(partStart, lead);
                var ve = Math.Min(partStart + len, tail);
                if (ve <= vs) continue;
                // Only the part of each recorded segment that lies inside [lead, tail) is mapped.
                // Both its first and last characters go through toContent, and if either is
                // unmapped the whole block loses its positions.
                var mapped = toContent(contentStart + (vs - partStart));
                var mapped2 = toContent(contentStart + (ve - partStart) - 1);
                if (mapped < 0 || mapped2 < 0) return new Block(trimmed, -1, -1, null);
                // minPos comes from the first overlapping segment and maxPos from the last, so
                // Start/End cover the outermost real text even when the segments are not
                // contiguous in Content.
                if (minPos < 0) minPos = mapped;
                maxPos = mapped2;
                for (var k = vs; k < ve; k++) map[k - lead] = mapped + (k - vs);
            }
            if (minPos < 0) return new Block(trimmed, -1, -1, null);

            var fill = -1;                                       // 裁剪后空掉的边角用相邻真实位置补齐，
            for (var k = trimmedLen - 1; k >= 0; k--)            // 范围仍然只是真实段落的外壳。
            {
                // Walking backwards, each unmapped character (a separator) takes the position of
                // the next real character after it; any character with no real one after it is set
                // to minPos in the following loop.
                if (map[k] >= 0) fill = map[k];
                else if (fill >= 0) map[k] = fill;
            }
            for (var k = 0; k < trimmedLen; k++)
            {
                if (map[k] < 0) map[k] = minPos;
            }
            // Example: text "  ab\n\ncd " with segments (2, 100, 2) and (6, 110, 2) trims to
            // "ab\n\ncd". It maps a, b to 100, 101 and c, d to 110, 111, fills both newlines with
            // 110, and returns Start 100 and End 112 (exclusive).
            return new Block(trimmed, minPos, maxPos + 1, map);
        }

        /// <summary>段落切分：返回 (段落文本, 在原文中的起始下标)。</summary>
        private static List<(string Text, int Start)> SplitParagraphs(string content)
        {
            var paragraphs = new List<(string, int)>();

            int offset = 0;
            // The split is on the two-character "\n\n", so the offset advances by each piece's
            // length plus 2. Example: "A\n\n\n\nB" gives pieces "A", "" and "B" starting at 0, 3
            // and 5; the empty piece is dropped and "B" keeps start 5.
            foreach (var raw in content.Split("\n\n"))
            {
                var start = offset;
                offset += raw.Length + 2;

                var leadTrimmed = raw.TrimStart();
                // Start moves past leading whitespace so it points at the first kept character;
                // trimming trailing whitespace does not change Start.
                var leadWs = raw.Length - leadTrimmed.Length;
                var para = leadTrimmed.TrimEnd();
                if (para.Length > 0)
                    paragraphs.Add((para, start + leadWs));
            }
            return paragraphs;
        }

        /// <summary>
        /// 按段落累积切分文本。返回的 <see cref="Block.Start"/>/<see cref="Block.End"/> 经 <paramref name="toContent"/> 换算。
        /// 理由：
        /// 1. 避免切断段落
        /// 2. 语义完整性 → embedding 质量更好
        /// </summary>
        private static List<Block> SplitIntoChunks(string content, int targetSize, int overlap, Func<int, int> toContent)
        {
            var chunks = new List<Block>();
            if (string.IsNullOrWhiteSpace(content)) return chunks;

            // Line endings are unified so that "\r\n\r\n" paragraph breaks are found too; if this
            // changes the length, the indices no longer line up and positions are turned off for
            // this call.
            var normalized = content.Replace("\r\n", "\n").Replace("\r", "\n");
            if (normalized.Length != content.Length)
                toContent = NoPositions;
            // 归一化改变了下标，索引链会错位；宁可丢页码也不写错。
            var paragraphs = SplitParagraphs(normalized);
            var part = new Part();

            foreach (var (para, paraStart) in paragraphs)
            {
                // Only paragraphs over 800 characters are pre-split, and a piece can still be
                // longer than targetSize, so chunks can end up over the target.
                foreach (var (seg, segOffset) in SplitLongParagraph(para, paraStart, targetSize))
                {
                    if (part.Length + seg.Length > targetSize && part.Length > 0)
                    {
                        chunks.Add(Finish(part, toContent));
                        // On overflow the finished part is cut down to its last overlap characters
                        // (or kept whole if shorter), then joined to the new piece with one space.
                        // Example: with overlap 100, a 480-character part keeps characters 380 to
                        // 479.
                        var overlapStart = Math.Max(0, part.Length - overlap);
                        part.Slice(overlapStart, part.Length - overlapStart);
                        part.AppendSeparator(" ");
                        part.Append(seg, segOffset);
                    }
                    else
                    {
                        // Pieces that still fit are joined with "\n\n"; the separator gets no map
                        // entry, so Finish fills its positions from the neighbouring text.
                        if (part.Length > 0) part.AppendSeparator("\n\n");
                        part.Append(seg, segOffset);
                    }
                }
            }

            // What is left becomes the last chunk unless it is all whitespace.
            if (!string.IsNullOrWhiteSpace(part.Text))
                chunks.Add(Finish(part, toContent));

            return chunks;
        }

        /// <summary>粗略 token 计数：CJK/全角 1 token ≈ 1 字符，其余英文/数字 ≈ 4 字符 1 token。中英混排约值。</summary>
        internal static int EstimateTokenCount(string? text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int cjk = 0, ascii = 0;
            foreach (var c in text)
            {
                // Characters in these ranges (CJK radicals through unified ideographs,
                // compatibility ideographs, and halfwidth/fullwidth forms) count as one token
                // each.
                if ((c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFF00 && c <= 0xFFEF))
                    cjk++;
                else
                    ascii++;
            }
            // All other characters are divided by four, rounding up. Example: "中文abcde" gives 2 +
            // (5 + 3) / 4 = 4.
            return cjk + (ascii + 3) / 4;
        }

        /// <summary>
        /// 将超长段落（超过 800 字符）切分成片段，返回 (片段文本, 片段在原文中的起始偏移)。
        /// 优先在句尾（中英）或换行处断开，其次在固定长度处硬切。
        /// </summary>
        private static List<(string Text, int Start)> SplitLongParagraph(string paragraph, int paragraphStart, int targetSize)
        {
            // The 800-character threshold is fixed and does not depend on targetSize, so a
            // paragraph under 800 characters is never split, even when targetSize is smaller.
            if (paragraph.Length <= 800)
                return new List<(string, int)> { (paragraph, paragraphStart) };

            var pieces = new List<(string, int)>();
            int pos = 0;
            while (pos < paragraph.Length)
            {
                var remaining = paragraph.Length - pos;
                if (remaining <= targetSize)
                {
                    var text = paragraph[pos..];
                    pieces.Add((text, paragraphStart + pos));
                    break;
                }

                // 找断点：在目标长度之后 300 字符内找第一个句尾标点或换行
                int cut = -1;
                // The search covers offsets targetSize through targetSize + 299 from pos, limited
                // by the remaining length; the cut falls just after the first sentence end or
                // newline found.
                for (int i = targetSize; i < Math.Min(remaining, targetSize + 300); i++)
                {
                    char c = paragraph[pos + i];
                    if (".!?。！？\n".Contains(c))
                    {
                        cut = i + 1;
                        break;
                    }
                }

                // Example: targetSize 500 and a 1000-character paragraph whose first '.' at or
                // after offset 500 is at 620 give a first piece of characters 0 to 620; the
                // remaining 379 characters fit, so they become the last piece.
                if (cut < 0) cut = targetSize; // 硬切

                var seg = paragraph[pos..(pos + cut)];
                var trimmed = seg.Trim();
                // The piece is trimmed on both sides, and its recorded start moves past the
                // leading whitespace it had.
                pieces.Add((trimmed, paragraphStart + pos + (seg.Length - seg.TrimStart().Length)));

                // After a cut, pos skips whitespace so the next piece starts on real text.
                pos += cut;
                // 跳过前导空白
                while (pos < paragraph.Length && char.IsWhiteSpace(paragraph[pos])) pos++;
            }
            return pieces;
        }

        /// <summary>流水累加器：文本与「它在原文哪段」同步维护。</summary>
        private sealed class Part
        {
            private readonly StringBuilder _sb = new();
            /// <summary>
            /// Each entry records where a run of text starts in the builder, the Content index it
            /// came from, and its length; separators get no entry.
            /// </summary>
            private readonly List<(int Start, int Content, int Length)> _real = new();

            public int Length => _sb.Length;

            public void Append(string text, int contentStart)
            {
                if (text.Length == 0) return;
                // Empty text is ignored, so no zero-length entries reach Finish.
                _real.Add((_sb.Length, contentStart, text.Length));
                _sb.Append(text);
            }

            /// <summary>连接词：只进文本，不记映射——它不属于原文任何一段，
            /// 也不属于前后哪一段，混上来会把范围撑大一截。</summary>
            public void AppendSeparator(string separator) => _sb.Append(separator);

            /// <summary>
            /// Keeps only the builder window [from, from + length). Entries outside it are dropped,
            /// partly covered entries are clipped, and each entry's Content index moves forward by
            /// the amount clipped from its front.
            /// </summary>
            public void Slice(int from, int length)
            {
                if (from > 0) _sb.Remove(0, from);
                if (_sb.Length > length) _sb.Length = length;
                var shifted = new List<(int, int, int)>();
                foreach (var r in _real)
                {
                    var vs = Math.Max(r.Start, from);
                    var ve = Math.Min(r.Start + r.Length, from + length);
                    if (ve > vs) shifted.Add((vs - from, r.Content + (vs - r.Start), ve - vs));
                }
                _real.Clear();
                _real.AddRange(shifted);
            }

            public string Text => _sb.ToString();
            public IReadOnlyList<(int Start, int Content, int Length)> Real => _real;
        }

        /// <summary>Block 携带 Map：Map[i] 是块 Text 第 i 个字符对应的 item.Content 下标。
        /// 这是子块页码改写的根据——Start/End 是外壳，真实范围只能从 Map 里切出来。</summary>
        private readonly record struct Block(string Text, int Start, int End, int[]? Map);
    }
}
