/*
 * Stores knowledge items in SQLite and runs background upkeep on them: counting new items to start
 * a quality, categorisation and summary pipeline, filling in missing embeddings and then chunking,
 * and building relations between items. Relation building compares stored embeddings by cosine
 * similarity, asks the AI provider to label the strongest pairs, and writes the rest as capped
 * related_to edges. New-item counting is shared across threads through static counters guarded by
 * a lock. Long-running methods catch and log their own exceptions instead of throwing to the
 * caller.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 知识库服务（SQLite 版）
/// 存储结构：知识条目 + 来源追溯 + 向量嵌入
/// 设计目标：
/// 1. 支持向量检索（语义匹配）
/// 2. 完整追踪知识来源
/// 3. 支持标签、分类、相关性评分
/// </summary>
public partial class KnowledgeBaseService : IFeatureService
{
    #region 单例

    private static KnowledgeBaseService? _instanceCache;

    private static List<KnowledgeItem>? _cachedItems;
    private readonly KnowledgeDbContext _db;
    internal const int SchemaVersion = 9;
    private KnowledgeSemanticService? _semanticSvc;
    private KnowledgeChunkingService? _chunkingSvc;

    /// <summary>
    /// Selects fourteen columns in a fixed order: seven citation fields with the source item title,
    /// then seven external reference fields. Because both joins are inner joins, a citation whose
    /// source item or external reference row is missing is left out.
    /// </summary>
    private const string ExternalCitationSelect =
        "SELECT\n" +
        "                c.id, c.source_item_id, i.title, c.external_id, c.confidence, c.evidence, c.origin,\n" +
        "                e.match_key, e.doi, e.title, e.authors, e.year, e.journal, e.raw_text\n" +
        "            FROM knowledge_external_citations c\n" +
        "            JOIN knowledge_items i ON i.id = c.source_item_id\n" +
        "            JOIN knowledge_external_refs e ON e.id = c.external_id";
    /// <summary>
    /// Kept as comma-separated text so it can be spliced straight into an SQL function argument
    /// list. The first column is weighted twice as heavily as the other two.
    /// </summary>
    private const string Bm25ColumnWeights = "2.0, 1.0, 1.0";
    /// <summary>
    /// Lists eleven columns in one fixed order, so every query that uses this string returns them
    /// in the same positions.
    /// </summary>
    private const string WikiPageColumns = "id, slug, kind, title, item_id, source_item_ids, scope_keys, content_hash, source_hash, compiled_at, updated_at";

    // ==================== 批处理管线 ====================
    // 累积 10 条新知识且距上次 batch ≥ 1 小时时自动触发一次批处理（fire-and-forget）
    public const int BatchTriggerCount = 10;
    public const int BatchCooldownMinutes = 60;
    public const int MetadataBackfillBatchLimit = 300;

    /// <summary>
    /// 通知服务有新条目入库，累积阈值后异步触发批处理管线（极低API开销，每10条才触发一次）
    /// </summary>
    public static void NotifyItemAdded()
    {
        // The decision is made inside the lock, but the task is started after the lock is
        // released, so the lock is never held while work is scheduled.
        bool shouldTrigger = false;
        lock (_batchLock)
        {
            // Every call counts, even while the cooldown blocks a run, so the count keeps growing.
            // For example, 15 adds within 30 minutes of the last run do not trigger a run and
            // leave the counter at 15. The first add after 60 minutes then sees 16 ≥ 10, fires and
            // resets the counter.
            _pendingNewItems++;
            if (_pendingNewItems >= BatchTriggerCount &&
                (DateTime.Now - _lastBatchRun).TotalMinutes >= BatchCooldownMinutes)
            {
                // The counter is reset and the time stamped inside the same lock, so two
                // concurrent callers cannot both see the threshold met and start two pipelines.
                _pendingNewItems = 0;
                _lastBatchRun = DateTime.Now;
                shouldTrigger = true;
            }
        }
        if (!shouldTrigger) return;

        // Nothing awaits this task, so its exceptions must be caught and logged inside it.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try
            {
                // The steps run one after another. An exception in any step skips the remaining
                // steps for this run.
                await KnowledgeQualityFilter.JudgePendingAsync();
                await AutoCategorizeAsync();
                await GenerateSummariesAsync(5);
            }
            catch (Exception ex)
            {
                Services.Diagnostics.AppLog.Exception("KnowledgeBase.BatchPipeline", ex);
            }
        });
    }

    /// <summary>
    /// Embeds each item that has content, no embedding and a status other than rejected, one at a
    /// time. When not cancelled it then chunks all items, and finally invalidates the cache.
    /// </summary>
    public async System.Threading.Tasks.Task BatchEmbedAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var items = GetItems();
        var needEmbed = items.Where(i => i.Embedding == null && !string.IsNullOrWhiteSpace(i.Content)
            && i.QualityStatus != "rejected").ToList();
        int done = 0;
        foreach (var item in needEmbed)
        {
            // On cancellation the loop breaks but still falls through to InvalidateCache, because
            // some rows may already have been written.
            if (ct.IsCancellationRequested) break;
            try
            {
                var emb = await EmbeddingService.GetEmbeddingAsync(TruncateForEmbedding(item.Content), ct);
                // A null embedding writes nothing but is still counted and reported, and the loop
                // moves on to the next item rather than stopping.
                if (emb != null)
                {
                    // A new connection is opened per item, so each update stands alone and earlier
                    // writes survive a later item's failure.
                    using var conn = OpenConnection();
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "UPDATE knowledge_items SET embedding=@em, embedding_model=@eml WHERE id=@id";
                    cmd.Parameters.AddWithValue("@em", EmbeddingService.SerializeEmbedding(emb));
                    cmd.Parameters.AddWithValue("@eml", EmbeddingService.GetModelName());
                    cmd.Parameters.AddWithValue("@id", item.Id);
                    cmd.ExecuteNonQuery();
                }
                done++;
                progress?.Report($"已处理 {done}/{needEmbed.Count}: {item.Title}");
            }
            catch (OperationCanceledException) { Services.Diagnostics.AppLog.Warn("KnowledgeBase.BatchEmbed cancelled"); break; }
            catch (Exception ex) { Services.Diagnostics.AppLog.Exception($"KnowledgeBase.BatchEmbed id={item.Id}", ex); }
        }

        // Chunking runs after the embedding pass even if some items failed, but only when the pass
        // was not cancelled.
        if (!ct.IsCancellationRequested)
            await ChunkAllItemsAsync(progress, ct);

        // Rows were updated by direct SQL rather than through the listed items, so this call is
        // always made at the end.
        InvalidateCache();
    }

    /// <summary>
    /// 知识条目添加后的后台向量化处理（非阻塞）
    /// </summary>
    public static async System.Threading.Tasks.Task ProcessPendingEmbeddingsAsync(int batchSize = 20, CancellationToken ct = default)
    {
        // Exceptions other than cancellation are logged and never rethrown. A cancelled Task.Delay
        // throws OperationCanceledException, which the inner handler rethrows and this outer
        // handler catches.
        try
        {
            var kb = Instance;
            var pending = kb.GetItems().Where(i => i.Embedding == null && !string.IsNullOrWhiteSpace(i.Content)
                && i.QualityStatus != "rejected").ToList();

            // The first null embedding or the first non-cancellation exception clears this flag.
            // That stops all later batches and also skips chunking.
            bool embeddingUsable = true;
            // With batchSize 20 and 45 pending items, batches start at 0, 20 and 40 and hold 20,
            // 20 and 5 items.
            for (int start = 0; start < pending.Count && embeddingUsable; start += batchSize)
            {
                if (ct.IsCancellationRequested) break;
                var batch = pending.Skip(start).Take(batchSize).ToList();
                int done = 0;

                foreach (var item in batch)
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        var emb = await EmbeddingService.GetEmbeddingAsync(TruncateForEmbedding(item.Content), ct);
                        if (emb == null)
                        {
                            Diagnostics.AppLog.Warn("KnowledgeBase.ProcessEmbedding skipped; embedding service unavailable");
                            embeddingUsable = false;
                            break;
                        }
                        // The in-memory item is updated before it is saved, so the snapshot in
                        // pending carries the new vector.
                        item.Embedding = EmbeddingService.SerializeEmbedding(emb);
                        item.EmbeddingModel = EmbeddingService.GetModelName();
                        kb.UpdateItemEmbeddingOnly(item);
                        done++;
                        // Items are spaced 50 ms apart, and whole batches are spaced one second
                        // apart by the delay below.
                        await System.Threading.Tasks.Task.Delay(50, ct); // 限速：每条间隔50ms
                    }
                    catch (OperationCanceledException) { Services.Diagnostics.AppLog.Warn("KnowledgeBase.ProcessEmbedding cancelled"); throw; }
                    catch (Exception ex) { Services.Diagnostics.AppLog.Exception($"KnowledgeBase.ProcessEmbedding id={item.Id}", ex); embeddingUsable = false; break; }
                }

                // A batch that stopped early, through cancellation or failure, ends the outer loop
                // as well.
                if (done < batch.Count) break;
                await System.Threading.Tasks.Task.Delay(1000, ct);
            }

            // Chunking runs only if every embedding request succeeded and HasUnchunkedItems
            // reports work left.
            if (embeddingUsable && !ct.IsCancellationRequested && kb.HasUnchunkedItems())
                await kb.ChunkAllItemsAsync(null, ct);
        }
        catch (OperationCanceledException) { Services.Diagnostics.AppLog.Warn("KnowledgeBase.ProcessPendingEmbeddings cancelled"); }
        catch (Exception ex) { Services.Diagnostics.AppLog.Exception("KnowledgeBase.ProcessPendingEmbeddings", ex); }
    }

    private static string TruncateForEmbedding(string content)
    {
        // Content is cut to its first 8000 characters, so 10,000 characters become 8000. Null,
        // blank and shorter strings are returned unchanged.
        const int maxChars = 8000;
        return string.IsNullOrWhiteSpace(content) || content.Length <= maxChars ? content : content[..maxChars];
    }

    /// <summary>
    /// Maps Chinese relation labels onto the English identifiers. Any other string passes through
    /// unchanged so the later IsValid check can decide on it.
    /// </summary>
    private static string NormalizeLegacyRelationType(string t) => t switch
    {
        "引用"                                   => "cites",
        "佐证" or "支持"                          => "supports",
        "反驳" or "矛盾"                          => "contradicts",
        "扩展" or "后续" or "延续"                 => "extends",
        "包含" or "子集"                          => "part_of",
        "相关" or "前提"                          => "related_to",
        _ => t,
    };

    // ==================== 关系图谱自动化 ====================

    /// <summary>
    /// 基于 Embedding 余弦相似度 + AI 自动建立知识条目间的关联关系。
    /// 相似度阈值可调（默认 0.75），只在同一知识库、尚未建立关系的条目对间进行。
    /// </summary>
    public static async System.Threading.Tasks.Task AutoGenerateRelationsAsync(float threshold = 0.75f, CancellationToken ct = default)
    {
        try
        {
            var kb = Instance;
            // Only items in scopes with GraphEnabled take part in relation building.
            var graphScopeIds = new HashSet<long>(kb.GetScopes().Where(s => s.GraphEnabled).Select(s => s.Id));

            // 判断是否应该纳入图谱构建的条目
            bool isEligible(KnowledgeItem i) => graphScopeIds.Contains(i.ScopeId) && i.QualityStatus != "rejected";
            // At most 1000 items are used, taken in the order GetItems returns them. With fewer
            // than two items there are no pairs to compare.
            var allItems = kb.GetItems().Where(isEligible).Take(1000).ToList();
            if (allItems.Count < 2) return;

            // 构建现有关系映射（双向去重）
            var existingRelations = new HashSet<(long, long)>();
            // Every existing related_to edge adds one to the count of both of its ends.
            var relatedDegree = new Dictionary<long, int>(); // 每个条目的低权重近邻关系数
            foreach (var rel in kb.GetAllRelations())
            {
                // The key stores the smaller id first, so A→B and B→A count as the same pair.
                existingRelations.Add((Math.Min(rel.SourceId, rel.TargetId), Math.Max(rel.SourceId, rel.TargetId)));
                if (rel.RelationType == "related_to")
                {
                    relatedDegree[rel.SourceId] = relatedDegree.GetValueOrDefault(rel.SourceId) + 1;
                    relatedDegree[rel.TargetId] = relatedDegree.GetValueOrDefault(rel.TargetId) + 1;
                }
            }

            var candidates = new List<(KnowledgeItem a, KnowledgeItem b, float sim)>();

            // 批量反序列化所有 embedding
            var parsed = new List<(KnowledgeItem item, float[] emb)>(allItems.Count);
            foreach (var it in allItems) parsed.Add((it, EmbeddingService.DeserializeEmbedding(it.Embedding)));
            // All pairs are compared, so 1000 items mean 499,500 similarity checks. Cancellation
            // is checked once per outer row, and on cancellation the candidates gathered so far
            // are still processed.
            for (int i = 0; i < parsed.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                var (ia, embA) = parsed[i];
                for (int j = i + 1; j < parsed.Count; j++)
                {
                    var (ib, embB) = parsed[j];
                    if (ia.ScopeId != ib.ScopeId) continue; // 只在同库条目间建关系

                    float sim = EmbeddingService.CosineSimilarity(embA, embB);
                    // The threshold is inclusive: a pair whose similarity exactly equals it is
                    // kept.
                    if (sim < threshold) continue;

                    var key = (Math.Min(ia.Id, ib.Id), Math.Max(ia.Id, ib.Id));
                    if (existingRelations.Contains(key)) continue;

                    candidates.Add((ia, ib, sim));
                }
                if ((i + 1) % 50 == 0) Services.Diagnostics.AppLog.Trace($"KnowledgeBase.AutoRelate.batch {i+1}/{allItems.Count}");
            }

            // Sorting by descending similarity sends the strongest 20 pairs to the model and lets
            // the degree cap below spend its budget on the closest pairs first.
            candidates = candidates.OrderByDescending(c => c.sim).ToList();

            // 对前20对高潜力条目对批量调用AI来判断语义关系类型
            var llmCandidates = candidates.Take(20).ToList();
            var llmResults = new Dictionary<(long, long), string>(); // pair -> relationType
            // All pairs go in one request, each side's content cut to 600 characters. Any failure
            // here is logged and leaves llmResults empty, so every pair takes the similarity path.
            if (llmCandidates.Count > 0)
            {
                try
                {
                    var provider = AiProviderFactory.Default;
                    var sb = new System.Text.StringBuilder();
                    sb.AppendLine("请为以下知识条目对判断语义关系类型。");
                    sb.AppendLine("类型定义（必须原样返回英文标识符）:");
                    sb.AppendLine("- cites: A 明确使用了 B 的结论、方法或数据");
                    sb.AppendLine("- supports: A 与 B 观点一致，互为佐证");
                    sb.AppendLine("- contradicts: A 与 B 的观点矛盾或互相证伪");
                    sb.AppendLine("- extends: A 在 B 基础上做了改进、泛化或延续");
                    sb.AppendLine("- part_of: A 是 B 的子集或具体案例");
                    sb.AppendLine("- related_to: 同领域但无明显上述关系（默认）");
                    sb.AppendLine();
                    sb.AppendLine("只返回逗号分隔的类型列表，如: cites,extends,related_to");

                    for (int ci = 0; ci < llmCandidates.Count; ci++)
                    {
                        var (ia, ib, _) = llmCandidates[ci];
                        sb.AppendLine($"{ci+1}. [{ia.Title}] [{ia.Type}] vs [{ib.Title}] [{ib.Type}]");
                        sb.AppendLine($"   A: {ia.Content[..Math.Min(ia.Content.Length, 600)]}");
                        sb.AppendLine($"   B: {ib.Content[..Math.Min(ib.Content.Length, 600)]}");
                    }

                    var resp = await provider.SendAsync(new AcademicPaperAssistant.Services.AI.Models.AiRequest
                    {
                        Messages = new()
                        {
                            new() { Role = "system", Content = "你是语义关系分析专家。严格按类型定义判断，优先选择非 related_to 的类型。只返回逗号分隔的英文标识符列表。" },
                            new() { Role = "user", Content = sb.ToString() },
                        },
                        Temperature = 0.2,
                        MaxTokens = 1000,
                    }, ct);

                    if (resp.Success && !string.IsNullOrWhiteSpace(resp.Content))
                    {
                        try
                        {
                            var raw = resp.Content.Trim();
                            // Strips a Markdown code fence: the first line is dropped, then the
                            // text is cut at the closing fence, shifted by the dropped length. For
                            // "```\ncites,extends\n```", firstNl is 3 and lastFence is 18. After
                            // the first cut the text starts at old index 4, so it is cut at 14,
                            // leaving "cites,extends".
                            if (raw.StartsWith("```"))
                            {
                                var firstNl = raw.IndexOf('\n');
                                var lastFence = raw.LastIndexOf("```");
                                raw = firstNl < 0 ? raw : raw[(firstNl + 1)..].Trim();
                                if (lastFence > 0 && lastFence > (firstNl >= 0 ? firstNl : 0)) raw = raw[..(lastFence - (firstNl >= 0 ? firstNl + 1 : 0))].Trim();
                            }
                            // Newlines become commas, so one-type-per-line answers parse the same
                            // way. Quotes are removed, text is lowercased, Chinese labels are
                            // mapped, and tokens that are still not valid become null.
                            var rawTypes = raw.Replace("\r", "").Replace("\n", ",")
                                .Split(',', StringSplitOptions.RemoveEmptyEntries)
                                .Select(t => t.Trim().Replace("'", "").Replace("\"", "").ToLowerInvariant())
                                .Select(NormalizeLegacyRelationType)
                                .Select(t => KnowledgeRelationTypes.IsValid(t) ? t : null)
                                .ToList();
                            // An unrecognised token keeps its slot; if the token count then differs
                            // from the pair count, positions cannot be trusted and no label is used.
                            if (rawTypes.Contains(null) && rawTypes.Count != llmCandidates.Count) rawTypes.Clear();

                            // Labels are matched to pairs by position only: the i-th token
                            // goes to the i-th candidate, unrecognised tokens leave their pair
                            // unlabelled. Extra types are ignored, and pairs past
                            // the end of the list get no LLM label and fall back to the similarity
                            // path below.
                            for (int ti = 0; ti < Math.Min(rawTypes.Count, llmCandidates.Count); ti++)
                            {
                                if (rawTypes[ti] == null) continue;
                                var (a, b, _) = llmCandidates[ti];
                                // The key uses the same smaller-first ordering as the candidate
                                // loop, so the lookup below finds it.
                                llmResults[(Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id))] = rawTypes[ti]!;
                            }
                            Services.Diagnostics.AppLog.Info($"KnowledgeBase.AutoRelate.llm classified {llmResults.Count}/{llmCandidates.Count} pairs");
                        }
                        catch (Exception ex) { Services.Diagnostics.AppLog.Exception("KnowledgeBase.AutoRelate.llm.parse", ex); }
                    }
                    else
                    {
                        Services.Diagnostics.AppLog.Warn($"KnowledgeBase.AutoRelate.llm failed: {resp.ErrorMessage}");
                    }
                }
                catch (OperationCanceledException) { Services.Diagnostics.AppLog.Warn("KnowledgeBase.AutoRelate.llm cancelled"); }
                catch (Exception ex) { Services.Diagnostics.AppLog.Exception("KnowledgeBase.AutoRelate.llm", ex); }
            }

            int created = 0;
            int skippedSimilar = 0;
            foreach (var (a, b, sim) in candidates)
            {
                if (ct.IsCancellationRequested) break;
                var pairKey = (Math.Min(a.Id, b.Id), Math.Max(a.Id, b.Id));
                // A pair with a model label is saved with origin "llm" and ignores the degree cap;
                // it also does not add to relatedDegree, even when labelled related_to. An
                // unlabelled pair becomes related_to with origin "similarity" and is skipped once
                // either end already has 20 related_to edges.
                bool hasLlmType = llmResults.TryGetValue(pairKey, out var relType);
                if (!hasLlmType)
                {
                    // 未经LLM判断的条目：只保留少量低权重近邻边，避免整张图变成球。
                    if (relatedDegree.GetValueOrDefault(a.Id) >= 20 || relatedDegree.GetValueOrDefault(b.Id) >= 20)
                    {
                        skippedSimilar++;
                        continue;
                    }
                    relType = "related_to";
                    relatedDegree[a.Id] = relatedDegree.GetValueOrDefault(a.Id) + 1;
                    relatedDegree[b.Id] = relatedDegree.GetValueOrDefault(b.Id) + 1;
                }

                // The first item of the pair is the A shown to the model, so a directed label such
                // as cites reads from a to b.
                kb.AddRelation(a.Id, b.Id, relType, hasLlmType ? "llm" : "similarity", sim);
                existingRelations.Add(pairKey);
                created++;
            }

            // A summary is logged only when at least one relation was created.
            if (created > 0)
                Services.Diagnostics.AppLog.Info($"KnowledgeBase.AutoRelate created={created}, skippedSimilar={skippedSimilar}");
        }
        catch (OperationCanceledException) { Services.Diagnostics.AppLog.Warn("KnowledgeBase.AutoRelate cancelled"); }
        catch (Exception ex) { Services.Diagnostics.AppLog.Exception("KnowledgeBase.AutoRelate", ex); }
    }
}
#endregion
