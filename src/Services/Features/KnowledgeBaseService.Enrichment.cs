/*
 * Enriches knowledge-base items in place. A regex pass fills empty scholarly metadata fields and
 * records where each value came from. Uncategorized items get a category from their nearest
 * embedding neighbour, with an AI fallback. Three-layer summaries are produced through batched AI
 * calls, and missing tags are recomputed. Three instance helpers run SQLite queries that list file
 * paths, archive items in bulk, and page through metadata candidates by ascending id. The four
 * static entry points work through the shared Instance and catch and discard exceptions, so
 * callers see only a returned count or progress reports.
 */
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features;

public partial class KnowledgeBaseService : IFeatureService
{
    /// <summary>The id after which the next metadata backfill run looks; 0 starts from the first item.</summary>
    private static long _metadataBackfillAfterId;

    /// <summary>
    /// 元数据回填：扫一批候选条目，对其正文跑学术元数据正则提取，
    /// "只补空、不覆盖"写回 DOI / 期刊 / 卷期页码 / arXiv 号 / 年份。不调用 AI。
    /// 返回实际回填的条目数。
    /// </summary>
    public static int BackfillScholarlyMetadata(int limit = MetadataBackfillBatchLimit)
    {
        int backfilled = 0;
        try
        {
            var kb = Instance;
            // Returns at most limit ids in ascending order, all greater than the cursor, so
            // successive runs walk the table from low ids to high.
            var ids = kb.ListItemIdsNeedingMetadata(limit, _metadataBackfillAfterId);
            // The next run goes on after this batch, so items whose missing fields the extractor
            // cannot find do not hold every run at the lowest ids; a short batch starts over.
            _metadataBackfillAfterId = ids.Count < limit ? 0 : ids[^1];
            // By this point an empty batch has already reset the cursor, since zero is below any
            // positive limit. For example, with limit 20, a full batch ending at id 412 leaves the
            // cursor at 412, while a batch of 7 ids sends the next run back to the start.
            if (ids.Count == 0) return 0;
            foreach (long id in ids)
            {
                var item = kb.GetItem(id);
                // An id can point to an item that has since been deleted or rejected, so both
                // cases are skipped rather than written.
                if (item == null || item.QualityStatus == "rejected") continue;
                // Only items whose values or provenance actually changed are counted.
                if (ApplyMetadataBackfill(kb, item)) backfilled++;
            }
        }
        catch (Exception)
        {
        }
        // Because exceptions are swallowed, the count covers only the items written before any
        // failure.
        return backfilled;
    }

    /// <summary>
    /// 单条目"只补空、不覆盖"元数据回填，由 <see cref="BackfillScholarlyMetadata"/> 复用：
    /// 已有非空值的字段绝不被自动回填覆盖；没有来源记录的非空存量值补写来源标记为 manual；
    /// 空字段用正则提取到的值补上并记录其来源。返回本条目是否有变更写库。
    /// </summary>
    private static bool ApplyMetadataBackfill(KnowledgeBaseService kb, KnowledgeItem item)
    {
        // The provenance map is keyed by field name, changed in memory below and encoded back in
        // the single update at the end.
        var prov = kb.GetItemMetaProvenance(item.Id);
        // Extraction runs once over the whole content, and each field is then read from this one
        // result.
        var ext = KnowledgeMetadataExtractor.Extract(item.Content);
        // Holds only the values filled in this pass; a field not in it is passed as null to the
        // update call.
        var candidates = new Dictionary<string, string>(StringComparer.Ordinal);
        bool changed = false;
        foreach (var field in KnowledgeMetaProvenance.Fields)
        {
            string existing = MetaValue(item, field);
            // A field that already has a non-blank value is never replaced by an extracted one.
            if (!string.IsNullOrWhiteSpace(existing))
            {
                if (!prov.ContainsKey(field))
                {
                    // An existing value with no provenance record is credited to a manual source,
                    // and this alone is enough to make the item count as changed and be written.
                    prov[field] = new KnowledgeMetaProvenance.Entry("manual", 100, "");
                    changed = true;
                }
                continue;
            }
            // A field is filled only when the extractor both found a value and produced a
            // provenance entry for it.
            if (!ext.Has(field)) continue;
            var entry = ext.Entry(field);
            if (!entry.HasValue) continue;
            // The in-memory item is updated along with the provenance map and the candidate set.
            SetMetaValue(item, field, ext.Value(field));
            prov[field] = entry.Value;
            candidates[field] = ext.Value(field);
            changed = true;
        }
        // Nothing is written when every field was either already recorded or not found.
        if (!changed) return false;
        kb.UpdateItemScholarlyMetadata(item.Id,
            candidates.TryGetValue("doi", out var doi) ? doi : null,
            candidates.TryGetValue("journal", out var journal) ? journal : null,
            candidates.TryGetValue("volume_pages", out var vp) ? vp : null,
            candidates.TryGetValue("arxiv_id", out var arxiv) ? arxiv : null,
            candidates.TryGetValue("year", out var year) ? year : null,
            KnowledgeMetaProvenance.Encode(prov));
        return true;
    }

    /// <summary>
    /// AI 自动分类：基于 embedding 相似度匹配已有分类，匹配不上则 AI 推荐
    /// </summary>
    public static async Task AutoCategorizeAsync(bool force = false, float similarityThreshold = 0.7f,
        IProgress<(string Phase, int Done, int Total)>? progress = null, CancellationToken ct = default)
    {
        try
        {
            var kb = Instance;
            // Rejected items are left out both as targets and as category references.
            var allItems = kb.GetItems().Where(i => i.QualityStatus != "rejected").ToList();
            // In force mode, an already categorized item is matched against every reference except
            // its own entry in categoryEmbeddings.
            var targets = force ? allItems.ToList() : allItems.Where(i => string.IsNullOrWhiteSpace(i.CategoryPath)).ToList();
            // Every categorized item with an embedding serves as its own reference point. Matching
            // picks the single nearest item rather than an average per category.
            var withCategory = allItems.Where(i => !string.IsNullOrWhiteSpace(i.CategoryPath) && i.Embedding != null && i.Embedding.Length > 0).ToList();

            // Returns before any progress is reported when nothing needs categorizing.
            if (targets.Count == 0) return;

            int totalItems = targets.Count;
            progress?.Report(("分类进行中", 0, totalItems));

            // 收集所有已有分类
            var existingCategories = new HashSet<string>(withCategory.Select(i => i.CategoryPath).Distinct());
            int localMatched = 0, aiMatched = 0;
            var aiCandidates = new List<KnowledgeItem>();

            // 反序列化已有分类的 embedding
            var categoryEmbeddings = withCategory.Select(i => (item: i, emb: Services.AI.EmbeddingService.DeserializeEmbedding(i.Embedding))).ToList();

            foreach (var item in targets)
            {
                if (ct.IsCancellationRequested) break;
                // Targets without an embedding are neither matched locally nor sent to the AI, but
                // they still count in totalItems.
                if (item.Embedding == null || item.Embedding.Length == 0) continue;

                float[] itemEmb = Services.AI.EmbeddingService.DeserializeEmbedding(item.Embedding!);

                string? bestCategory = null;
                // Starting at zero means a best similarity of zero or below never selects a
                // category. Because only a strictly higher score replaces the current best, ties
                // keep the first reference found.
                float bestSim = 0;

                foreach (var (cat, catEmb) in categoryEmbeddings)
                {
                    // In force mode a target is also a reference, and without this check it would
                    // match itself with similarity 1.
                    if (ReferenceEquals(cat, item)) continue;
                    float sim = Services.AI.EmbeddingService.CosineSimilarity(itemEmb, catEmb);
                    if (sim > bestSim) { bestSim = sim; bestCategory = cat.CategoryPath; }
                }

                // With the default threshold of 0.7, a best score of 0.72 assigns the category
                // locally, while 0.65 sends the item to the AI batches.
                if (bestCategory != null && bestSim >= similarityThreshold)
                {
                    item.CategoryPath = bestCategory;
                    item.Tags = ExtractTags(item.Title, item.Content, bestCategory);
                    kb.UpdateItemCategoryOnly(item); // 只更新分类
                    localMatched++;
                }
                else
                {
                    aiCandidates.Add(item);
                }
            }

            if (localMatched > 0)
                progress?.Report(("本地匹配", localMatched, totalItems));

            // AI 分类（每次最多 10 条）
            if (aiCandidates.Count > 0)
            {
                var aiProvider = AiProviderFactory.Default;

                // 如果分类数太多，只取最常用的 50 个给 AI 参考
                var categoryList = existingCategories.Count > 50
                    ? allItems.Where(i => !string.IsNullOrWhiteSpace(i.CategoryPath)).GroupBy(i => i.CategoryPath).OrderByDescending(g => g.Count()).Take(50).Select(g => g.Key).OrderBy(c => c).ToList()
                    : existingCategories.OrderBy(c => c).ToList();

                string categoryContext = categoryList.Count > 0
                    ? string.Join("\n", categoryList.Select(c => $"  - {c}"))
                    : "（暂无已有分类，请根据内容创建新分类）";

                // The system prompt is built once, so categories the AI creates in one batch do
                // not appear in the list shown for later batches.
                string systemPrompt = $"""
                    你是知识分类助手。以下是知识库的已有分类体系。
                    请为每个条目选择最合适的已有分类，或创建新分类。
                    只返回每个条目的分类路径，每行一个，格式"条目N: 分类路径"。

                    已有分类:
                    {categoryContext}
                    """;

                // 按 BatchTriggerCount (10) 分批
                for (int batchStart = 0; batchStart < aiCandidates.Count; batchStart += BatchTriggerCount)
                {
                    if (ct.IsCancellationRequested) break;
                    // Items go to the AI in groups of BatchTriggerCount, with each group numbered
                    // from 1 in its own message.
                    var batch = aiCandidates.Skip(batchStart).Take(BatchTriggerCount).ToList();

                    try
                    {
                        var batchText = new System.Text.StringBuilder();
                        batchText.AppendLine("请为以下每个知识条目选择最合适的分类：");
                        batchText.AppendLine();

                        for (int b = 0; b < batch.Count; b++)
                        {
                            var item = batch[b];
                            batchText.AppendLine($"条目{b + 1}:");
                            batchText.AppendLine($"  标题: {item.Title}");
                            // Content longer than MetadataBackfillBatchLimit characters is cut to
                            // that length and followed by an ellipsis to keep the prompt short.
                            batchText.AppendLine($"  内容: {(item.Content.Length > MetadataBackfillBatchLimit ? item.Content[..MetadataBackfillBatchLimit] + "..." : item.Content)}");
                            batchText.AppendLine();
                        }

                        // A low temperature and a 200-token cap apply to the whole reply for the
                        // batch, not to each item.
                        var response = await aiProvider.SendAsync(new AiRequest
                        {
                            Messages = new List<AiMessage>
                            {
                                new() { Role = "system", Content = systemPrompt },
                                new() { Role = "user", Content = batchText.ToString() },
                            },
                            Temperature = 0.1,
                            MaxTokens = 200,
                        }, ct);

                        if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
                        {
                            var lines = response.Content.Trim().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                            foreach (var line in lines)
                            {
                                var match = System.Text.RegularExpressions.Regex.Match(
                                    line.Trim(), @"^条目(\d+)\s*[:：]\s*(.+)$");

                                // The N in each reply line counts from 1, in the order items were
                                // added to the batch. Half-width and full-width colons are both
                                // accepted, and numbers outside the batch are ignored. For
                                // example, "条目3: Methods/Survey" assigns "Methods/Survey" to
                                // batch[2].
                                if (match.Success && int.TryParse(match.Groups[1].Value, out int idx) && idx >= 1 && idx <= batch.Count)
                                {
                                    // Surrounding double or single quotes are removed from the
                                    // category the model returns.
                                    var newCategory = match.Groups[2].Value.Trim().Trim('"').Trim('\'');
                                    if (!string.IsNullOrWhiteSpace(newCategory))
                                    {
                                        var item = batch[idx - 1];
                                        // Items that no reply line names stay uncategorized, so a
                                        // later non-force run selects them again.
                                        item.CategoryPath = newCategory;
                                        item.Tags = ExtractTags(item.Title, item.Content, newCategory);
                                        kb.UpdateItemCategoryOnly(item);
                                        existingCategories.Add(newCategory);
                                        aiMatched++;
                                    }
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception) { }

                    // Progress is reported after each batch, including batches that failed or were
                    // unparsable.
                    progress?.Report(("AI分类", localMatched + aiMatched, totalItems));

                    // 批次间限流
                    if (batchStart + BatchTriggerCount < aiCandidates.Count)
                        await Task.Delay(1000, ct);
                }
            }

            // Reports every target as done, even those skipped for lacking an embedding or left
            // without a category.
            progress?.Report(("分类完成", totalItems, totalItems));
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// AI 自动摘要生成：满足条件的条目生成三层摘要（一句话 / 核心论点 / 证据链）。
    /// 候选：正文长度 &gt; 300 字、质量状态未被拒绝；非强制模式下还要求当前无三层摘要且未标记失败。
    /// <para>
    /// 固定 5 条一批发送，一次 API 调用产出所有条目摘要，再按 [条目N] 解析回写。
    /// 进度上报完整"摘要生成：X/Y"格式。
    /// </para>
    /// </summary>
    /// <param name="batchSize">本轮最多处理的条目数（默认与 BatchTriggerCount=10 一致）</param>
    public static async Task GenerateSummariesAsync(
        int batchSize = BatchTriggerCount,
        bool force = false,
        IProgress<(string Phase, int Done, int Total)>? progress = null,
        CancellationToken ct = default)
    {
        try
        {
            var kb = Instance;
            // The minimum content length reuses MetadataBackfillBatchLimit.
            var eligible = kb.GetItems()
                .Where(i => !string.IsNullOrWhiteSpace(i.Content) && i.Content.Length > MetadataBackfillBatchLimit
                            && i.QualityStatus != "rejected");
            // Outside force mode, items whose summary already begins with the one-sentence marker
            // are skipped, and so are items marked failed. Taking three times batchSize leaves
            // spare candidates for when some fail: with batchSize 10, up to 30 are loaded, and
            // work stops once 10 succeed.
            var candidates = (force ? eligible : eligible
                .Where(i => (string.IsNullOrWhiteSpace(i.Summary) || !i.Summary.StartsWith("[一句话]")) && i.SummaryStatus != "failed"))
                .Take(batchSize * 3) // 多取一些，逐条判断质量
                .ToList();

            if (candidates.Count == 0) return;

            // The progress total is capped at batchSize even when more candidates were loaded.
            int totalItems = Math.Min(candidates.Count, batchSize);
            progress?.Report(("摘要生成", 0, totalItems));

            var aiProvider = AiProviderFactory.Default;
            int processed = 0;

            // 固定 5 条一批：每批一次 LLM 调用
            const int summaryBatchSize = 5;
            for (int batchStart = 0; batchStart < candidates.Count; batchStart += summaryBatchSize)
            {
                // The target is checked only before each batch, so processed can go past
                // batchSize; for example, 8 successes plus a batch of 5 gives 13.
                if (ct.IsCancellationRequested || processed >= batchSize) break;
                var batch = candidates.Skip(batchStart).Take(summaryBatchSize).ToList();

                try
                {
                    string prompt = BuildBatchSummaryPrompt(batch);

                    var response = await aiProvider.SendAsync(new AiRequest
                    {
                        Messages = new List<AiMessage>
                        {
                            new() { Role = "system", Content = "你是学术摘要专家。只按指定格式输出每个条目的摘要，用 [条目N] 分隔，不输出其他内容。" },
                            new() { Role = "user", Content = prompt },
                        },
                        Temperature = 0.2,
                        MaxTokens = 600 * batch.Count,
                    }, ct);

                    if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
                    {
                        var results = ParseBatchSummaryResults(response.Content.Trim(), batch.Count);
                        for (int b = 0; b < batch.Count; b++)
                        {
                            // Missing parse results become empty strings, which fail the marker
                            // check and mark the item failed.
                            string summary = NormalizeSummary(b < results.Count ? results[b] : "");
                            if (!string.IsNullOrWhiteSpace(summary) && summary.Contains("[一句话]") && summary.Contains("[核心论点]"))
                            {
                                batch[b].Summary = summary;
                                batch[b].SummaryStatus = "done";
                                kb.UpdateItem(batch[b], null, false);
                                processed++;
                            }
                            else
                            {
                                // A failed status keeps the item out of later non-force runs. If
                                // the request itself fails, no item in the batch is marked, so all
                                // of them are retried later.
                                batch[b].SummaryStatus = "failed";
                                kb.UpdateItem(batch[b], null, false);
                            }
                        }
                    }
                    // Clamped so the reported count never goes above the total.
                    progress?.Report(("摘要生成", Math.Min(processed, totalItems), totalItems));
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { }

                // 批次间限流
                if (processed < batchSize && batchStart + summaryBatchSize < candidates.Count)
                    await Task.Delay(1000, ct);
            }

            progress?.Report(("摘要完成", processed, totalItems));
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

    /// <summary>
    /// 构建批量摘要提示词：一次传入 N 个条目，要求按 [条目N] 分隔输出
    /// </summary>
    private static string BuildBatchSummaryPrompt(List<KnowledgeItem> batch)
    {
        var sb = new System.Text.StringBuilder();
        // The format rules come first, and then each item is numbered from 1. The parser relies on
        // these numbers to map each section back to its batch index.
        sb.AppendLine("请对以下每个条目生成三层摘要，严格按格式输出，用 [条目N] 作为分隔标记：\n");
        sb.AppendLine("[一句话] 用一句话概括核心内容（不超过50字）");
        sb.AppendLine("[核心论点] 提炼主要论点和发现（不超过200字）");
        sb.AppendLine("[证据链] 简述支撑论点的关键证据或推导逻辑（不超过500字）\n");
        for (int b = 0; b < batch.Count; b++)
        {
            var item = batch[b];
            // 单条截取 2000 字，避免 5 条批量时上下文过长
            string text = item.Content.Length > 2000 ? item.Content[..2000] + "..." : item.Content;
            sb.AppendLine($"条目{b + 1}: {item.Title}");
            sb.AppendLine(text);
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// 解析批量摘要回复：按 "[条目N]" 或 "条目N:" 分隔章节
    /// 返回的结果列表中缺失条目为空串
    /// </summary>
    private static List<string> ParseBatchSummaryResults(string response, int expectedCount)
    {
        var results = new List<string>(expectedCount);
        // The lookahead split keeps each item marker at the start of its own section. It
        // recognizes both the bracketed form and the form with a colon.
        var sections = System.Text.RegularExpressions.Regex.Split(response, @"(?=\[条目\d+\]|条目\d+[:：])");
        foreach (var section in sections)
        {
            var trimmed = section.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;
            // The marker is stripped, and Singleline lets the captured body run across several
            // lines.
            var m = System.Text.RegularExpressions.Regex.Match(trimmed, @"^(?:\[)?条目(\d+)(?:\])?\s*[:：]?\s*(.*)", System.Text.RegularExpressions.RegexOptions.Singleline);
            if (m.Success && int.TryParse(m.Groups[1].Value, out int idx) && idx >= 1 && idx <= expectedCount)
            {
                while (results.Count < idx) results.Add("");
                results[idx - 1] = m.Groups[2].Value.Trim();
            }
        }
        // When no numbered section was found, the reply is split on the one-sentence marker and
        // the pieces are assigned to items in order. Any text before the first marker is dropped.
        if (results.Count == 0 || results.All(string.IsNullOrWhiteSpace))
        {
            var parts = response.Split(new[] { "[一句话]" }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length && results.Count < expectedCount; i++)
                results.Add("[一句话]" + parts[i].Trim());
        }
        return results;
    }

    /// <summary>
    /// 归一化 AI 返回的摘要：统一为半角方括号 [一句话]，去掉开头无关文字
    /// </summary>
    private static string NormalizeSummary(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";

        // 1. 统一方括号
        s = s.Replace("【", "[").Replace("】", "]").Trim();

        // 2. 找到真正的起始位（"[一句话]" 或 "一句话"）
        int start = s.IndexOf("[一句话]", StringComparison.Ordinal);
        // Falls back to the bare marker word when the bracketed form is missing.
        if (start < 0)
            start = s.IndexOf("一句话", StringComparison.Ordinal);
        // Any preamble before the marker is removed. A marker at position 0 or no marker at all
        // leaves the text unchanged.
        if (start > 0)
            s = s[start..];

        // 3. 如果开头不是 [，补上 [
        if (s.Length > 0 && !s.StartsWith("[", StringComparison.Ordinal))
        {
            // Only an opening bracket is added here; nothing else in the text is changed.
            s = "[" + s;
        }

        return s.Trim();
    }

    /// <summary>
    /// 回填标签（已有分类但缺少标签的条目）
    /// </summary>
    public static void BackfillTags()
    {
        try
        {
            var kb = Instance;
            // Tags count as missing when they are blank or an empty JSON-style array "[]".
            var items = kb.GetItems().Where(i => !string.IsNullOrWhiteSpace(i.CategoryPath) && (string.IsNullOrWhiteSpace(i.Tags) || i.Tags == "[]")).ToList();
            if (items.Count == 0) return;

            int updated = 0;
            foreach (var item in items)
            {
                // Tags are recomputed from title, content and the existing category, then written
                // through the same call used after categorizing.
                item.Tags = ExtractTags(item.Title, item.Content, item.CategoryPath);
                kb.UpdateItemCategoryOnly(item);
                updated++;
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 列出所有带本地文件路径的条目（file_path / is_anchored / quality_status），供扫描降级判定当前路径可访问性
    /// </summary>
    public List<(long Id, string FilePath, bool IsAnchored, string QualityStatus)> ListItemSourcePaths()
    {
        var results = new List<(long, string, bool, string)>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The query already leaves out null and blank paths. COALESCE ensures a null
        // quality_status is read as an empty string rather than a null.
        cmd.CommandText = @"SELECT id, file_path, is_anchored, COALESCE(quality_status, '')
                                FROM knowledge_items
                                WHERE file_path IS NOT NULL AND TRIM(file_path) <> ''";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (reader.IsDBNull(1)) continue;
            results.Add((
                reader.GetInt64(0),
                reader.GetString(1),
                !reader.IsDBNull(2) && reader.GetInt64(2) != 0,
                reader.GetString(3)));
        }
        return results;
    }

    /// <summary>
    /// 批量 UPDATE 目标条目的 quality_status/quality_reason（单事务 + 批量），返回实际更新行数。
    /// targets: (条目 ID, quality_reason) 列表。
    /// </summary>
    public int ArchiveItemsInBulk(IEnumerable<(long Id, string Reason)> targets)
    {
        // 按 reason 分组批量 UPDATE
        var grouped = targets
            .Where(t => t.Id > 0)
            .GroupBy(t => t.Reason)
            .Select(g => (Reason: g.Key, Ids: g.Select(x => x.Id).Distinct().ToList()))
            .ToList();
        // Non-positive ids are dropped and duplicate ids within a reason are removed. An empty
        // input returns 0 without opening a connection. If one id comes with two reasons, only the
        // first group applied changes it, because rows that are already rejected are excluded.
        if (grouped.Count == 0) return 0;

        int rows = 0;
        using var conn = OpenConnection();
        using var trans = conn.BeginTransaction();

        foreach (var (reason, ids) in grouped)
        {
            // Each statement updates at most 500 ids, so 1200 ids with one reason run as 500, 500
            // and 200.
            const int chunk = 500;
            for (int offset = 0; offset < ids.Count; offset += chunk)
            {
                var chunkIds = ids.GetRange(offset, Math.Min(chunk, ids.Count - offset));
                using var cmd = conn.CreateCommand();
                cmd.Transaction = trans;
                // The ids are long values joined into the SQL text, while the reason is passed as
                // a parameter. Rows that are already rejected are not counted in the total.
                cmd.CommandText = $"UPDATE knowledge_items SET quality_status='rejected', quality_reason=@qr WHERE id IN ({string.Join(",", chunkIds)}) AND COALESCE(quality_status, '') <> 'rejected'";
                cmd.Parameters.AddWithValue("@qr", reason);
                rows += cmd.ExecuteNonQuery();
            }
        }

        // Every chunk commits together. An exception before this point disposes the transaction
        // without committing, which rolls back all of the updates.
        trans.Commit();
        // 批量归档后失效缓存并通知 UI
        InvalidateCache();
        NotifyItemsChanged();
        return rows;
    }

    /// <summary>
    /// 列出需要元数据回填的候选条目 ID：未被拒绝、正文非空，且任一学术元数据字段或来源记录为空；按 id 升序，从 afterId 之后起，最多 limit 条
    /// </summary>
    public List<long> ListItemIdsNeedingMetadata(int limit, long afterId = 0)
    {
        var ids = new List<long>();
        // A limit of zero or below returns an empty list without querying.
        if (limit <= 0) return ids;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // An item qualifies when any of the five fields is blank or its provenance is empty.
        // Ordering by id combined with @after lets the caller continue from where the last batch
        // ended.
        cmd.CommandText = @"SELECT id FROM knowledge_items
                    WHERE id > @after AND COALESCE(quality_status, '') <> 'rejected'
                      AND TRIM(COALESCE(content, '')) <> ''
                      AND (TRIM(COALESCE(doi, '')) = '' OR TRIM(COALESCE(journal, '')) = ''
                           OR TRIM(COALESCE(volume_pages, '')) = '' OR TRIM(COALESCE(arxiv_id, '')) = ''
                           OR TRIM(COALESCE(year, '')) = '' OR COALESCE(meta_provenance, '') = '')
                    ORDER BY id LIMIT @limit";
        cmd.Parameters.AddWithValue("@limit", limit);
        cmd.Parameters.AddWithValue("@after", afterId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            ids.Add(reader.GetInt64(0));
        return ids;
    }
}
