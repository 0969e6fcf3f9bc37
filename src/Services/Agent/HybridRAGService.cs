/*
 * Answers a knowledge-base query by running four retrieval legs at once: keyword (BM25), vector
 * similarity, relation-graph expansion from keyword seeds, and scoring of compiled Wiki markdown
 * pages. HybridSearchAsync starts the legs as parallel tasks, then merges their ranked lists with
 * reciprocal rank fusion in RrfFusion. RerankFusedAsync then reorders the head of the fused list
 * with a reranker model if the scope enables one, and cuts it to topK. When a RetrievalTrace is
 * passed, every stage writes timings, per-path ranks, notes and warnings into it. Without a trace
 * the same results come back and no diagnostics are collected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 混合 RAG（BM25 + 向量检索 + 图谱检索 + Wiki 页面检索）。
    /// </summary>
    public class HybridRAGService
    {
        /// <summary>
        /// Shared knowledge-base singleton that every leg reads from, including the ones running on
        /// pool threads.
        /// </summary>
        private readonly KnowledgeBaseService _kb;

        /// <summary>
        /// Path names used as the keys of FusedEntry.RankByPath and the input to BodyPrecedence;
        /// they also name the PathTrace entries.
        /// </summary>
        private const string PathBm25 = "BM25";
        private const string PathVector = "向量";
        private const string PathGraph = "图谱";
        private const string PathWiki = "Wiki";
        /// <summary>
        /// Length cap for the fallback passage taken from the start of an item's Content when no
        /// block-level passage was located.
        /// </summary>
        private const int ItemHeadChars = 200;
        /// <summary>
        /// Length cap for the Wiki section supplied as a hit's body; TakeBestSection truncates
        /// longer sections to this many characters.
        /// </summary>
        private const int WikiSupplySectionChars = 1200;

        public HybridRAGService()
        {
            _kb = KnowledgeBaseService.Instance;
        }

        /// <summary>
        /// Entry point. topK &lt;= 0 means "use the scope's setting". Each leg over-fetches (three
        /// times topK for BM25, vector and graph; twice for Wiki) so fusion has candidates to
        /// spare. With the default 5 that is 15, 15, 15 and 10. The result holds at most topK
        /// fused, possibly reranked, hits. scopeKey selects the partition, and an invalid or null
        /// key searches all partitions.
        /// </summary>
        public async Task<List<ChunkSearchResult>> HybridSearchAsync(string query, int topK = 0, CancellationToken ct = default, string scopeKey = null, RetrievalTrace trace = null)
        {
            // The numeric scope filter is resolved once and shared by the BM25, vector and graph
            // legs; the Wiki leg filters by the key string instead.
            long? scopeId = _kb.ResolveScopeFilter(scopeKey);
            // Example: with no topK passed and a scope whose TopK is 8, legs fetch 24/24/24/16 and
            // eight results are returned; without a usable scope setting ResolveTopK gives 5.
            if (topK <= 0)
                topK = ResolveTopK(scopeKey);

            // When trace is null the PathTrace locals below stay null and every trace write is
            // skipped or null-guarded.
            if (trace != null)
            {
                trace.Query = query;
                trace.TopK = topK;
                trace.ScopeLabel = KnowledgeScopeKeys.IsValid(scopeKey)
                    ? _kb.GetScopes().FirstOrDefault(s => s.Key == scopeKey)?.Name ?? scopeKey
                    : "全部分区";
            }

            // The four paths are created here, before any task starts. Each task then writes only
            // to its own PathTrace.
            PathTrace pBm25 = trace?.NewPath(PathBm25);
            PathTrace pVector = trace?.NewPath(PathVector);
            PathTrace pGraph = trace?.NewPath(PathGraph);
            PathTrace pWiki = trace?.NewPath(PathWiki);
            var swTotal = Stopwatch.StartNew();

            // The BM25 leg is synchronous work pushed onto the thread pool so it overlaps the
            // async vector call. The token only stops the task if cancellation happens before it
            // starts.
            var bm25Task = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var leg = _kb.Bm25Search(query, topK * 3, scopeId);
                var (hits, note) = SupplyKeywordLeg(leg, query, scopeId);
                sw.Stop();
                RetrievalTrace.Record(pBm25, sw.Elapsed.TotalMilliseconds, hits, note);
                // Note is only filled here if it is still empty after Record, so a note set
                // earlier is kept.
                if (pBm25 != null)
                    pBm25.Note ??= note;
                return hits;
            }, ct);

            // Vector leg. The recall report is only allocated when tracing, so the knowledge base
            // gets null otherwise.
            var vectorTask = Task.Run(async () =>
            {
                var recall = pVector != null ? new VectorRecallReport() : null;
                var sw = Stopwatch.StartNew();
                var results = await _kb.SemanticSearchChunksAsync(query, topK * 3, ct, scopeId, recall);
                sw.Stop();
                RetrievalTrace.Record(pVector, sw.Elapsed.TotalMilliseconds, results, results.Count == 0 ? VectorEmptyNote(scopeId) : null);
                if (pVector != null && recall != null)
                {
                    pVector.Note ??= VectorRecallNote(recall);
                    // Codeless counts comparable child blocks that went straight to exact ranking
                    // without the coarse filter; it is surfaced as a warning instead of an empty
                    // result.
                    if (recall.Codeless > 0)
                    {
                        trace?.Warnings.Add($"向量腿有 {recall.Codeless} 个可比子块没有可用粗筛码（缺码或码长与本轮查询不同代），它们绕过粗筛直送精排"
                            + "（结果是对的，只是这一趟省不出读取；重跑一次分块嵌入就会补上码）");
                    }
                }
                return results;
            }, ct);

            // Graph leg; GraphPathSearch writes its own note into pGraph.
            var graphTask = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var results = GraphPathSearch(query, topK * 3, scopeId, pGraph);
                sw.Stop();
                RetrievalTrace.Record(pGraph, sw.Elapsed.TotalMilliseconds, results, null);
                return results;
            }, ct);

            // Wiki leg; it gets the scope key rather than scopeId because page scope is stored as
            // key lists on the page record.
            var wikiTask = Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                var results = WikiPageSearch(query, topK * 2, scopeKey, pWiki);
                sw.Stop();
                RetrievalTrace.Record(pWiki, sw.Elapsed.TotalMilliseconds, results, null);
                return results;
            }, ct);

            // Waits for all four legs. A leg that throws or is cancelled makes this await throw,
            // and nothing is fused.
            await Task.WhenAll(bm25Task, vectorTask, graphTask, wikiTask);

            var bm25Results = bm25Task.Result;
            var vectorResults = vectorTask.Result;
            var graphResults = graphTask.Result;
            var wikiResults = wikiTask.Result;

            // RRF constant k = 60: a hit at rank r in a leg adds 1/(60 + r) to its fused score.
            var fused = RrfFusion(query, bm25Results, vectorResults, graphResults, wikiResults, 60, trace);
            // Reranking and the topK cut both happen inside RerankFusedAsync, so final is already
            // at most topK long.
            var final = await RerankFusedAsync(query, fused, topK, scopeKey, ct, trace);

            // Warnings are collected after final ranks are assigned, because CollectWarnings reads
            // FinalRank to count what was cut off.
            if (trace != null)
            {
                trace.TotalMs = swTotal.Elapsed.TotalMilliseconds;
                CollectWarnings(trace, wikiResults, final);
            }
            return final;
        }

        /// <summary>
        /// Lower wins: when several paths return the same fusion key, the hit from the
        /// lowest-numbered path supplies the displayed body. Vector beats BM25, BM25 beats graph,
        /// and Wiki and any other name rank last.
        /// </summary>
        private static int BodyPrecedence(string path) => path switch
        {
            PathVector => 0,
            PathBm25 => 1,
            PathGraph => 2,
            _ => 3
        };

        /// <summary>
        /// Returns at most ItemHeadChars characters from the start of Content; shorter content is
        /// returned whole.
        /// </summary>
        private static string ItemHead(KnowledgeItem item)
        {
            if (item.Content.Length <= ItemHeadChars)
                return item.Content;
            return item.Content.Substring(0, ItemHeadChars);
        }

        /// <summary>
        /// Turns raw BM25 hits into search results and chooses what text each one supplies. The
        /// Fts5 branch looks up the best matching child block and supplies its parent block. The
        /// ShortColumns branch supplies title plus summary. Any other case, or an Fts5 hit with no
        /// located passage, falls back to ItemHead. The returned note is the leg's own note with a
        /// suffix describing that choice.
        /// </summary>
        private (List<ChunkSearchResult> Results, string Note) SupplyKeywordLeg(
            (List<(KnowledgeItem Item, float Score)> Hits, Bm25Branch Branch, string Note) leg, string query, long? scopeId)
        {
            var results = new List<ChunkSearchResult>(leg.Hits.Count);
            // Block lookup only happens for the Fts5 branch; other branches get an empty map so
            // TryGetValue below always misses.
            var passages = leg.Branch == Bm25Branch.Fts5
                ? _kb.LocateBlockPassages(query, leg.Hits.Select(h => h.Item.Id).ToList(), scopeId)
                : new Dictionary<long, BlockPassage>();

            // Counts how many hits got a block-level passage, for the Fts5 note (for example
            // "3/15").
            int blockLevel = 0;
            foreach (var (item, score) in leg.Hits)
            {
                var result = new ChunkSearchResult
                {
                    ItemId = item.Id,
                    Title = item.Title,
                    ChunkContent = ItemHead(item),
                    Score = score,
                    CategoryPath = item.CategoryPath,
                    Authors = item.Authors,
                    Year = item.Year
                };

                // A passage with blank child text is treated as not found, so the hit keeps its
                // item head.
                if (passages.TryGetValue(item.Id, out var passage) && !string.IsNullOrWhiteSpace(passage.ChildContent))
                {
                    result.MatchedContent = passage.ChildContent;
                    // The parent block is preferred as the body for context; the matched child
                    // stays in MatchedContent. If the parent is blank, the child serves as both.
                    result.ChunkContent = string.IsNullOrWhiteSpace(passage.ParentContent) ? passage.ChildContent : passage.ParentContent;
                    result.ChunkId = passage.ChildId;
                    result.ChunkIndex = passage.ChildIndex;
                    result.PageStart = passage.PageStart;
                    result.PageEnd = passage.PageEnd;
                    result.CharStart = passage.CharStart;
                    result.CharEnd = passage.CharEnd;
                    blockLevel++;
                }
                else if (leg.Branch == Bm25Branch.ShortColumns)
                {
                    string text = (item.Title + " " + item.Summary).Trim();
                    result.ChunkContent = text;
                    result.MatchedContent = text;
                }
                results.Add(result);
            }

            // The suffix is only added for the two known branches; otherwise the leg's note is
            // returned unchanged.
            string note = leg.Note;
            if (leg.Branch == Bm25Branch.Fts5)
                note += $"｜供文=命中子块所在的父块（块级 {blockLevel}/{results.Count}，其余退回条目开头：还没分块、命中只在标题里、或正文超出索引的 10 万字）";
            else if (leg.Branch == Bm25Branch.ShortColumns)
                note += "｜供文=命中的标题+摘要（正文不参与本分支匹配）";
            return (results, note);
        }

        /// <summary>
        /// Explains an empty vector leg from counts in the knowledge base. No items, no embedded
        /// blocks, and embedded blocks with no query vector are reported in that order of
        /// precedence.
        /// </summary>
        private string VectorEmptyNote(long? scopeId)
        {
            var (embedded, items) = _kb.CountEmbedded(scopeId);
            if (items == 0)
                return "该分区内一条条目都没有";
            if (embedded == 0)
                return $"该分区有 {items} 条条目、0 个已嵌入子块（跑一次分块与嵌入；P3-B 起短条目也建块，这里为空通常就是还没跑过嵌入）";
            return $"库里有 {embedded} 个已嵌入子块，但查询向量没拿到（嵌入服务未配置或调用失败）";
        }

        /// <summary>
        /// Formats the vector recall funnel, from coarse-scanned and codeless rows to
        /// exact-reranked rows to returned rows, plus the candidate count and coarse width.
        /// </summary>
        private static string VectorRecallNote(VectorRecallReport r)
        {
            return $"粗筛读码 {r.CodedScanned} 行、无码直行 {r.Codeless} 行 → 精排 {r.ExactReranked} 行 → 供文 {r.Returned} 条"
                + $"｜可比候选 {r.CandidateCount}、粗筛宽度 {r.CoarseWidth}（精排用真余弦，近似分不外传）";
        }

        /// <summary>
        /// Turns the trace's fused entries and per-path hits into human-readable warnings. It must
        /// run after final ranks are assigned.
        /// </summary>
        private static void CollectWarnings(RetrievalTrace trace, List<ChunkSearchResult> wikiResults, List<ChunkSearchResult> returned)
        {
            // Every path with zero hits gets a warning carrying its note, or a generic reason when
            // the note is null.
            foreach (var path in trace.Paths.Where(p => p.Hits.Count == 0))
                trace.Warnings.Add("「" + path.Name + "」路 0 命中：" + (path.Note ?? "原因未知"));

            // Because vector hits are added first and hold the lowest precedence, any fused entry
            // with a vector rank should take its body from the vector path. This counts entries
            // where that did not happen.
            int vectorBodyLost = trace.Fused.Count(f => f.RankByPath.ContainsKey(PathVector) && f.BodyFromPath != PathVector);
            if (vectorBodyLost > 0)
                trace.Warnings.Add($"内部不变量破了：{vectorBodyLost} 条被向量路召回的结果，正文来源却不是向量路（BodyPrecedence 里向量为 0，任何一路都不该盖过它）");

            // Wiki pages count as dropped when they received a Wiki rank in fusion but their page
            // id is not among the returned results.
            var returnedPages = new HashSet<long>(returned.Where(r => r.WikiPageId > 0).Select(r => r.WikiPageId));
            int wikiDropped = trace.Fused.Count(f => f.WikiPageId > 0 && f.RankByPath.ContainsKey(PathWiki) && !returnedPages.Contains(f.WikiPageId));
            if (wikiDropped > 0)
                trace.Warnings.Add($"{wikiDropped} 个 Wiki 页面进了融合但没进最终结果");

            // Wiki hits are fused by page id, so a hit without a positive id would be keyed by
            // ItemId together with regular items.
            int wikiWithoutId = wikiResults.Count(w => w.WikiPageId <= 0);
            if (wikiWithoutId > 0)
                trace.Warnings.Add($"内部不变量破了：{wikiWithoutId} 个 Wiki 命中没有 wiki_pages.id（WikiPageSearch 应当只从登记簿出结果）");

            // Two hits with the same positive page id share one fusion key, so their RRF terms add
            // up and only one survives.
            var wikiIds = wikiResults.Select(w => w.WikiPageId).Where(id => id > 0).ToList();
            int duplicateIds = wikiIds.Count - wikiIds.Distinct().Count();
            if (duplicateIds > 0)
                trace.Warnings.Add($"内部不变量破了：{duplicateIds} 个 Wiki 命中带着同一个 wiki_pages.id，它们在融合时被当成了同一条");

            // FinalRank stays 0 for every fused entry that AssignFinalRanks did not reach, meaning
            // it was cut beyond topK.
            int cutOff = trace.Fused.Count(f => f.FinalRank == 0);
            if (cutOff > 0)
            {
                trace.Warnings.Add(trace.RerankApplied
                    ? $"重排把 {cutOff} 条截在 top_k 之外（终分是重排相关度：实测同一查询 22 条里 4 条 >0.99，" + "分数饱和到分不出档位，所以只用名次排序、不设分数门槛）"
                    : $"融合 {trace.Fused.Count} 条、只供出前 {trace.TopK} 条：{cutOff} 条按融合名次截在 top_k 之外");
            }
        }

        /// <summary>
        /// Takes the scope's own TopK when the key is valid, the scope exists and its TopK is
        /// positive; otherwise returns 5.
        /// </summary>
        private int ResolveTopK(string scopeKey)
        {
            if (KnowledgeScopeKeys.IsValid(scopeKey))
            {
                var scope = _kb.GetScopes().FirstOrDefault(s => s.Key == scopeKey);
                if (scope != null && scope.TopK > 0)
                    return scope.TopK;
            }
            return 5;
        }

        /// <summary>
        /// Graph leg. Items matching the query by BM25 become seeds with a fixed score. Their
        /// relation edges are then followed one hop, and neighbours are added with a score derived
        /// from the strongest edge to them. Neighbours are taken greedily by strength under a
        /// per-seed cap and a total cap of topK. After that, all results get block-level passages
        /// where one can be located.
        /// </summary>
        private List<ChunkSearchResult> GraphPathSearch(string query, int topK, long? scopeId, PathTrace trace = null)
        {
            // Seeds all share this flat score. The note below describes the neighbour score range
            // as lower than this, which keeps seeds ahead of neighbours after the final sort.
            const float SeedScore = 0.5f;
            // Cap on how many neighbours any single seed may bring in.
            const int MaxNeighboursPerSeed = 4;

            var results = new List<ChunkSearchResult>();
            // Seeds are fetched wider than topK, at max(10, 2 × topK). With a caller topK of 5 the
            // leg topK is 15, so up to 30 seeds are used. Only the items are kept; BM25 scores are
            // discarded.
            var seeds = _kb.Bm25Search(query, Math.Max(10, topK * 2), scopeId).Item1.Select(h => h.Item1).ToList();
            if (seeds.Count == 0)
            {
                if (trace != null)
                    trace.Note = "没有条目命中查询词（FTS 与标题都不匹配），图谱路无从扩展";
                return results;
            }

            // Duplicate item ids in the BM25 hits are added only once.
            var seedIds = new HashSet<long>();
            foreach (var seed in seeds)
            {
                if (seedIds.Add(seed.Id))
                {
                    results.Add(new ChunkSearchResult
                    {
                        ItemId = seed.Id,
                        Title = seed.Title,
                        ChunkContent = ItemHead(seed),
                        Score = SeedScore,
                        CategoryPath = seed.CategoryPath,
                        Authors = seed.Authors,
                        Year = seed.Year
                    });
                }
            }

            var edges = _kb.GetRelationEdgesFor(seedIds);
            var strengthBySeed = new Dictionary<long, Dictionary<long, float>>();
            var seedsByNeighbour = new Dictionary<long, List<long>>();
            var bestStrength = new Dictionary<long, float>();
            var bestOrigin = new Dictionary<long, string>();
            var seedsWithEdges = new HashSet<long>();
            // Edges from an item to itself are counted and marked on the seed, but they never
            // produce a neighbour.
            int selfEdges = 0;

            foreach (var edge in edges)
            {
                if (edge.SourceId == edge.TargetId)
                {
                    selfEdges++;
                    seedsWithEdges.Add(edge.SourceId);
                    continue;
                }

                // The seed end of the edge is the source if the source is a seed, otherwise the
                // target. This assumes GetRelationEdgesFor returns only edges touching a seed.
                long seedId = seedIds.Contains(edge.SourceId) ? edge.SourceId : edge.TargetId;
                long neighbourId = edge.OtherId(seedId);
                seedsWithEdges.Add(seedId);
                // Edges between two seeds are skipped after marking the seed, so seeds are never
                // re-added as neighbours.
                if (seedIds.Contains(neighbourId))
                    continue;

                // Strength comes from the edge's origin and confidence; its range is whatever
                // GraphEdgeStrength returns.
                float strength = KnowledgeConstants.GraphEdgeStrength(edge.Origin, edge.Confidence);

                if (!strengthBySeed.TryGetValue(seedId, out var perSeed))
                    strengthBySeed[seedId] = perSeed = new Dictionary<long, float>();
                // Per seed, only the strongest edge to each neighbour is kept.
                if (!perSeed.TryGetValue(neighbourId, out var previous) || strength > previous)
                    perSeed[neighbourId] = strength;

                // Records every seed that reaches a neighbour, in edge order. The quota loop below
                // tries them in this order.
                if (!seedsByNeighbour.TryGetValue(neighbourId, out var via))
                    seedsByNeighbour[neighbourId] = via = new List<long>();
                if (!via.Contains(seedId))
                    via.Add(seedId);

                // Across all seeds, the neighbour's overall strength and its origin label come
                // from its single strongest edge. On equal strength the first edge seen wins.
                if (!bestStrength.TryGetValue(neighbourId, out var best) || strength > best)
                {
                    bestStrength[neighbourId] = strength;
                    bestOrigin[neighbourId] = edge.Origin ?? "";
                }
            }

            // Loads all candidate neighbours in one call. Ids absent from this map were deleted
            // and are counted as missing below.
            var neighbourItems = _kb.GetItemsByIds(bestStrength.Keys.ToList()).ToDictionary(i => i.Id);

            int seedsOnlyOutOfScope = 0;
            int seedsOnlyDangling = 0;
            // These counts are only for the trace note. A seed is "dangling" when none of its
            // neighbours still exist. It is "out of scope" when, under a scope filter, all of its
            // neighbours are missing or in another scope. Seeds that only had self-edges or
            // seed-to-seed edges never enter strengthBySeed.
            foreach (var kv in strengthBySeed)
            {
                var neighbours = kv.Value.Keys.ToList();
                if (neighbours.All(id => !neighbourItems.ContainsKey(id)))
                    seedsOnlyDangling++;
                else if (scopeId.HasValue && neighbours.All(id => neighbourItems.TryGetValue(id, out var n) && n.ScopeId != scopeId.Value))
                    seedsOnlyOutOfScope++;
            }

            // Quota bookkeeping for the greedy pass plus counters that explain in the trace why
            // candidates were dropped.
            var takenPerSeed = new Dictionary<long, int>();
            var originCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            int outOfScope = 0, missing = 0, overQuota = 0, taken = 0;

            // Strongest neighbours are taken first, and ties are broken by ascending id so the
            // order is deterministic.
            foreach (var (neighbourId, strength) in bestStrength
                         .Select(kv => (kv.Key, kv.Value))
                         .OrderByDescending(x => x.Value)
                         .ThenBy(x => x.Key))
            {
                if (!neighbourItems.TryGetValue(neighbourId, out var neighbour))
                {
                    missing++;
                    continue;
                }
                if (scopeId.HasValue && neighbour.ScopeId != scopeId.Value)
                {
                    outOfScope++;
                    continue;
                }

                long viaSeed = 0;
                // The neighbour is credited to the first seed reaching it that still has quota.
                // Example: if seed A already has 4 neighbours and seed B has 1, a neighbour
                // reachable from both goes to B.
                foreach (long candidate in seedsByNeighbour.GetValueOrDefault(neighbourId) ?? new List<long>())
                {
                    if (takenPerSeed.GetValueOrDefault(candidate, 0) < MaxNeighboursPerSeed)
                    {
                        viaSeed = candidate;
                        break;
                    }
                }
                // A neighbour is dropped when every seed reaching it is full, or when topK
                // neighbours have already been taken.
                if (viaSeed == 0 || taken >= topK)
                {
                    overQuota++;
                    continue;
                }

                // Seed ids are assumed to be positive, since viaSeed == 0 above is used as the "no
                // seed found" marker.
                takenPerSeed[viaSeed] = takenPerSeed.GetValueOrDefault(viaSeed, 0) + 1;
                taken++;
                string origin = bestOrigin.GetValueOrDefault(neighbourId, "");
                originCounts[origin] = originCounts.GetValueOrDefault(origin, 0) + 1;

                results.Add(new ChunkSearchResult
                {
                    ItemId = neighbour.Id,
                    Title = neighbour.Title,
                    ChunkContent = ItemHead(neighbour),
                    Score = KnowledgeConstants.GraphNeighbourScore(strength),
                    CategoryPath = neighbour.CategoryPath,
                    Authors = neighbour.Authors,
                    Year = neighbour.Year
                });
            }

            // Passages are located for seeds and neighbours alike. A result with a found,
            // non-blank child passage gets block-level text and position; the rest keep ItemHead.
            var passages = _kb.LocateBlockPassages(query, results.Select(r => r.ItemId).ToList(), scopeId);
            foreach (var result in results)
            {
                if (passages.TryGetValue(result.ItemId, out var passage) && !string.IsNullOrWhiteSpace(passage.ChildContent))
                {
                    result.MatchedContent = passage.ChildContent;
                    result.ChunkContent = string.IsNullOrWhiteSpace(passage.ParentContent) ? passage.ChildContent : passage.ParentContent;
                    result.ChunkId = passage.ChildId;
                    result.ChunkIndex = passage.ChildIndex;
                    result.PageStart = passage.PageStart;
                    result.PageEnd = passage.PageEnd;
                    result.CharStart = passage.CharStart;
                    result.CharEnd = passage.CharEnd;
                }
            }

            // Builds a single note joined with semicolons. When no seed had any edge, it only says
            // that the leg echoes the seeds.
            if (trace != null)
            {
                int blockLevel = results.Count(r => r.ChunkId > 0);
                var parts = new List<string>();
                // In that case results holds only seeds, and each still counts as one RRF vote for
                // that item.
                if (seedsWithEdges.Count == 0)
                {
                    parts.Add($"{seeds.Count} 个种子一个关联边都没有，这一路只是把种子自身再报一遍（照样占 RRF 一票）");
                }
                else
                {
                    var dropped = new List<string>();
                    if (outOfScope > 0)
                        dropped.Add($"分区筛掉 {outOfScope}");
                    if (missing > 0)
                        dropped.Add($"对端已不在库里 {missing}");
                    if (overQuota > 0)
                        dropped.Add($"名额夹掉 {overQuota}（单种子最多 {MaxNeighboursPerSeed} 个、邻居总数最多 {topK} 个）");
                    if (selfEdges > 0)
                        dropped.Add($"自边 {selfEdges}");

                    parts.Add($"种子 {seeds.Count} 个（{seedsWithEdges.Count} 个有边）→ 候选邻居 {bestStrength.Count} 个 → 带出 {taken} 个"
                        + (dropped.Count > 0 ? "（" + string.Join("、", dropped) + "）" : ""));

                    if (seedsOnlyOutOfScope > 0)
                        parts.Add($"{seedsOnlyOutOfScope} 个种子不是没有边，是边那头全在别的分区——" + "换到「全部」分区或直接查那批条目才有用");
                    if (seedsOnlyDangling > 0)
                        parts.Add($"{seedsOnlyDangling} 个种子的边全指向已删除的条目（删条目时的清边靠显式 DELETE，这里只报不修）");

                    parts.Add($"打分｜种子={SeedScore:0.##}：词面命中，与几条边无关"
                        + $"｜邻居={KnowledgeConstants.GraphNeighbourScore(0f):0.##}~{KnowledgeConstants.GraphNeighbourScore(1f):0.##}"
                        + "：来源硬度×置信度（同一邻居几条边取最强），上限低于种子分");

                    if (originCounts.Count > 0)
                    {
                        parts.Add("邻居边的来源：" + string.Join("、", originCounts
                            .OrderByDescending(t => t.Value)
                            .ThenBy(t => t.Key)
                            .Select(t => $"{KnowledgeRelationTypes.OriginLabel(t.Key)}×{t.Value}")));
                    }
                }
                parts.Add($"供文：{blockLevel}/{results.Count} 条定位到词面命中的子块并供其父块，" + "其余是图谱扩展节点或标题级命中（无块级命中，供文取条目开头）");
                trace.Note = string.Join("；", parts);
            }

            // Seeds can outnumber topK (up to max(10, topK*2)), so the seed list is cut back to
            // topK here and the neighbours are kept on top of it. Example: leg topK 15 → up to 30
            // seeds at 0.5, of which 15 are returned, plus up to 15 neighbours.
            return results.Take(Math.Min(seedIds.Count, topK))
                .Concat(results.Skip(seedIds.Count))
                .OrderByDescending(r => r.Score)
                .ToList();
        }

        /// <summary>
        /// Wiki leg. It scores every registered page by title and term frequency, with no
        /// embeddings. Pages whose file is missing, whose scope list excludes the requested scope,
        /// or whose read throws are skipped and counted. The top topK pages by score are returned.
        /// Each hit carries its page id, which is what RrfFusion keys Wiki results on.
        /// </summary>
        internal static List<ChunkSearchResult> WikiPageSearch(string query, int topK, string scopeKey = null, PathTrace trace = null)
        {
            var results = new List<ChunkSearchResult>();
            string wikiDir = DataDirConfig.GetPath("wiki");
            if (!Directory.Exists(wikiDir))
            {
                if (trace != null)
                    trace.Note = "Wiki 目录不存在（" + wikiDir + "），还没编译过知识百科";
                return results;
            }

            // Called before reading the register so page files on disk are adopted into it first.
            // That is why an empty register with files on disk is reported separately below.
            WikiCompilerService.EnsurePagesAdopted();
            // Reads all pages without a scope argument; scope filtering is done per page in the
            // loop.
            var pages = KnowledgeBaseService.Instance.GetWikiPages(null);
            if (pages.Count == 0)
            {
                // Dot-prefixed markdown files are left out of the on-disk count.
                int onDisk = Directory.GetFiles(wikiDir, "*.md").Count(f => !Path.GetFileNameWithoutExtension(f).StartsWith("."));
                if (trace != null)
                {
                    trace.Note = onDisk > 0
                        ? $"磁盘上有 {onDisk} 个 .md 但登记簿一条都没有（页面没登记成功，召回腿认不出身份；跑一次全量编译或看 AdoptExistingPages 日志）"
                        : "还没有任何 Wiki 页面";
                }
                return results;
            }

            // An invalid or null key means no scope filtering at all.
            string scopeFilter = KnowledgeScopeKeys.IsValid(scopeKey) ? scopeKey : null;
            string lowerQuery = query.ToLowerInvariant();
            var terms = Tokenize(query);
            // Skip counters reported in the trace note; truncated counts sections cut to
            // WikiSupplySectionChars.
            int scopeFiltered = 0, readFailed = 0, missingFiles = 0, truncated = 0;

            foreach (var page in pages)
            {
                try
                {
                    string path = WikiPaths.PathFor(page.Slug);
                    if (!File.Exists(path))
                    {
                        missingFiles++;
                        continue;
                    }
                    string content = File.ReadAllText(path, Encoding.UTF8);
                    // A page with an empty scope list passes any scope filter; a non-empty list
                    // must contain the requested key.
                    if (scopeFilter != null && page.ScopeKeys.Count > 0 && !page.ScopeKeys.Contains(scopeFilter))
                    {
                        scopeFiltered++;
                        continue;
                    }

                    string lowerContent = content.ToLowerInvariant();
                    // A blank title falls back to the slug for both matching and display.
                    string title = string.IsNullOrWhiteSpace(page.Title) ? page.Slug : page.Title;
                    float score = 0f;
                    // Scoring: +5 if the whole query appears in the title or slug, ignoring case.
                    // Then +3 for each run of 2–8 CJK ideographs in the title that occurs in the
                    // query. Then, for each query term found in the body, 0.5 per occurrence
                    // capped at 8 occurrences. Example: query in title (5) + one title run in the
                    // query (3) + a term found 10 times (8 × 0.5 = 4) gives 12.
                    if (title.Contains(lowerQuery, StringComparison.OrdinalIgnoreCase) || page.Slug.Contains(lowerQuery, StringComparison.OrdinalIgnoreCase))
                        score += 5f;

                    foreach (Match match in Regex.Matches(title, "[一-鿿]{2,8}"))
                    {
                        if (lowerQuery.Contains(match.Value.ToLowerInvariant()))
                            score += 3f;
                    }

                    // bodyHits totals all term occurrences without the cap; it only tells
                    // TakeBestSection whether any term matched the body.
                    int bodyHits = 0;
                    foreach (string term in terms)
                    {
                        int count = KnowledgeTokenizer.CountOccurrences(lowerContent, term);
                        if (count > 0)
                            score += Math.Min(count, 8) * 0.5f;
                        bodyHits += count;
                    }

                    // A page scoring zero is never returned, even if it is the only page.
                    if (score > 0f)
                    {
                        // The supplied body is the section with the most term hits, cut to the
                        // length cap. The matched snippet is the first sentence in that section
                        // containing a term.
                        var (section, wasTruncated) = TakeBestSection(SplitWikiSections(content), terms, bodyHits);
                        if (wasTruncated)
                            truncated++;
                        results.Add(new ChunkSearchResult
                        {
                            WikiPageId = page.Id,
                            WikiKind = page.Kind,
                            ItemId = page.ItemId,
                            Title = title,
                            ChunkContent = section.Length > 0 ? section : title,
                            MatchedContent = SentenceAround(section, terms),
                            Score = score,
                            CategoryPath = "[Wiki]"
                        });
                    }
                }
                catch
                {
                    // Any exception for a page, from the path lookup through building the result,
                    // skips that page only and is counted as a read failure.
                    readFailed++;
                }
            }

            if (trace != null)
            {
                var notes = new List<string>();
                if (scopeFiltered > 0)
                    notes.Add($"{scopeFiltered}/{pages.Count} 个页面属于别的分区被过滤");
                if (missingFiles > 0)
                    notes.Add($"{missingFiles} 个登记页在磁盘上找不到文件（身份没清掉，本轮跳过）");
                if (readFailed > 0)
                    notes.Add($"{readFailed} 个页面读取失败被跳过");
                if (results.Count == 0 && notes.Count == 0)
                    notes.Add($"{pages.Count} 个页面都没匹配上查询词（Wiki 打分只看标题与词频，不做语义）");
                if (results.Count > 0)
                {
                    notes.Add($"供文=词面命中最密的那个 ## 小节（上限 {WikiSupplySectionChars} 字"
                        + (truncated > 0 ? $"，本轮 {truncated} 条被截" : "，本轮没有截断")
                        + "）、命中片段取小节内首个含查询词的句子（Wiki 没有分块，块 id 恒 0）");
                }
                if (notes.Count > 0)
                    trace.Note = string.Join("；", notes);
            }

            // Sorted by score, then cut to topK (the caller passes 2 × its topK).
            return results.OrderByDescending(r => r.Score).Take(topK).ToList();
        }

        /// <summary>
        /// Splits on Chinese and ASCII sentence punctuation and on newlines, and returns the first
        /// trimmed sentence containing any term (ordinal, lower-cased). With no match it returns
        /// the whole text trimmed; blank text returns "".
        /// </summary>
        private static string SentenceAround(string text, IReadOnlyList<string> terms)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";

            var lowerTerms = terms.Select(t => t.ToLowerInvariant()).ToList();
            foreach (string piece in text.Split(new[] { '。', '！', '？', '\n', '；', ';', '!', '?' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string sentence = piece.Trim();
                if (sentence.Length == 0)
                    continue;
                string lower = sentence.ToLowerInvariant();
                if (lowerTerms.Any(t => lower.Contains(t, StringComparison.Ordinal)))
                    return sentence;
            }
            return text.Trim();
        }

        /// <summary>
        /// Splits a markdown page into sections for TakeBestSection.
        /// </summary>
        private static List<string> SplitWikiSections(string content)
        {
            var sections = new List<string>();
            if (string.IsNullOrWhiteSpace(content))
                return sections;

            // Everything from the last "\n---\n" onward is treated as a footer and dropped.
            int footer = content.LastIndexOf("\n---\n", StringComparison.Ordinal);
            string body = footer >= 0 ? content.Substring(0, footer) : content;

            StringBuilder current = null;
            foreach (string raw in body.Split('\n'))
            {
                string line = raw.TrimEnd();
                // Only level-1 and level-2 headings start a new section; "### " fails both prefix
                // checks. The heading line belongs to the section it opens.
                if (line.StartsWith("## ") || line.StartsWith("# "))
                {
                    if (current != null)
                    {
                        string text = current.ToString().Trim();
                        if (text.Length > 0)
                            sections.Add(text);
                    }
                    current = new StringBuilder();
                }
                // Text before the first heading becomes its own section.
                current ??= new StringBuilder();
                current.AppendLine(line);
            }

            // The last section is flushed after the loop. Whitespace-only sections are never
            // added, so a blank page yields an empty list.
            string last = current?.ToString().Trim() ?? "";
            if (last.Length > 0)
                sections.Add(last);
            return sections;
        }

        /// <summary>
        /// Picks the section with the most term occurrences, where the first section wins ties. If
        /// the body had no hits at all, the scan is skipped and the first section is used. The
        /// choice is truncated to WikiSupplySectionChars and flagged when cut.
        /// </summary>
        private static (string Section, bool Truncated) TakeBestSection(List<string> sections, IReadOnlyList<string> terms, int bodyHits)
        {
            if (sections.Count == 0)
                return ("", false);

            int bestIndex = 0;
            int bestHits = 0;
            if (bodyHits > 0)
            {
                for (int i = 0; i < sections.Count; i++)
                {
                    string lower = sections[i].ToLowerInvariant();
                    int hits = terms.Sum(t => KnowledgeTokenizer.CountOccurrences(lower, t));
                    // Strict comparison keeps the earliest section among equal counts, and a
                    // section with zero hits never replaces index 0.
                    if (hits > bestHits)
                    {
                        bestHits = hits;
                        bestIndex = i;
                    }
                }
            }

            string section = sections[bestIndex];
            // Example: a 1500-character section is returned as its first 1200 characters with
            // Truncated = true.
            if (section.Length <= WikiSupplySectionChars)
                return (section, false);
            return (section.Substring(0, WikiSupplySectionChars), true);
        }

        /// <summary>
        /// Wiki hits are keyed by page id and all other hits by item id. The IsWiki flag keeps a
        /// Wiki page separate from an item with the same numeric id.
        /// </summary>
        private static FusionKey KeyOf(ChunkSearchResult r)
        {
            if (r.WikiPageId <= 0)
                return new FusionKey(false, r.ItemId);
            return new FusionKey(true, r.WikiPageId);
        }

        private static FusionKey KeyOf(FusedEntry f)
        {
            if (f.WikiPageId <= 0)
                return new FusionKey(false, f.ItemId);
            return new FusionKey(true, f.WikiPageId);
        }

        /// <summary>
        /// Reciprocal rank fusion. Each hit adds 1/(k + rank) to its key's score; ranks are 1-based
        /// within each leg. Example with k = 60: rank 1 in vector (1/61 ≈ 0.0164) plus rank 3 in
        /// BM25 (1/63 ≈ 0.0159) gives ≈ 0.0323. The result is one ChunkSearchResult per key,
        /// ordered by fused score, with Score overwritten by that fused score.
        /// </summary>
        private List<ChunkSearchResult> RrfFusion(string query, List<ChunkSearchResult> bm25Results, List<ChunkSearchResult> vectorResults, List<ChunkSearchResult> graphResults, List<ChunkSearchResult> wikiResults, int k = 60, RetrievalTrace trace = null)
        {
            var fusedScores = new Dictionary<FusionKey, float>();
            var fusedItems = new Dictionary<FusionKey, ChunkSearchResult>();
            var bodyPrecedence = new Dictionary<FusionKey, int>();
            // Trace entries are only built when tracing. Each new key is appended to trace.Fused
            // in first-seen order.
            var entries = trace == null ? null : new Dictionary<FusionKey, FusedEntry>();

            void Add(string path, int rank, ChunkSearchResult hit)
            {
                var key = KeyOf(hit);
                // A key returned twice by the same leg gets both RRF terms added.
                fusedScores[key] = fusedScores.GetValueOrDefault(key) + 1f / (k + rank);

                int precedence = BodyPrecedence(path);
                // Strict "<" means that on equal precedence the first hit seen keeps the body.
                // Within one leg, that is the higher-ranked one.
                bool takesBody = !bodyPrecedence.TryGetValue(key, out int current) || precedence < current;
                if (takesBody)
                {
                    bodyPrecedence[key] = precedence;
                    fusedItems[key] = hit;
                }

                if (entries == null)
                    return;

                if (!entries.TryGetValue(key, out var entry))
                {
                    entry = new FusedEntry
                    {
                        ItemId = hit.ItemId,
                        WikiPageId = hit.WikiPageId,
                        WikiKind = hit.WikiKind,
                        Title = fusedItems[key].Title
                    };
                    entries[key] = entry;
                    trace.Fused.Add(entry);
                }
                // Body details in the trace are updated together with the body itself, so they
                // always describe the hit that supplies the text.
                if (takesBody)
                {
                    entry.BodyFromPath = path;
                    entry.BodyChars = fusedItems[key].ChunkContent?.Length ?? 0;
                    entry.MatchedChars = fusedItems[key].MatchedContent?.Length ?? 0;
                    entry.Position = RetrievalTrace.PositionOf(fusedItems[key]);
                }
                // Overwritten on a repeat hit from the same path, so it then holds the later rank.
                entry.RankByPath[path] = rank;
            }

            // Adding vector hits first together with the precedence rule means a key the vector
            // leg returned always shows the vector hit's body.
            for (int i = 0; i < vectorResults.Count; i++)
                Add(PathVector, i + 1, vectorResults[i]);
            for (int i = 0; i < bm25Results.Count; i++)
                Add(PathBm25, i + 1, bm25Results[i]);
            for (int i = 0; i < graphResults.Count; i++)
                Add(PathGraph, i + 1, graphResults[i]);
            for (int i = 0; i < wikiResults.Count; i++)
                Add(PathWiki, i + 1, wikiResults[i]);

            // Equal fused scores keep no defined relative order beyond what OrderByDescending does
            // with dictionary enumeration order.
            var fused = fusedScores
                .OrderByDescending(kv => kv.Value)
                .Select(kv =>
                {
                    var item = fusedItems[kv.Key];
                    // Mutates the result object the leg returned, so its leg score is lost after
                    // fusion.
                    item.Score = kv.Value;
                    if (entries != null)
                        entries[kv.Key].RrfScore = kv.Value;
                    return item;
                })
                .ToList();

            if (entries != null)
            {
                for (int i = 0; i < fused.Count; i++)
                    entries[KeyOf(fused[i])].FusedRank = i + 1;
            }
            return fused;
        }

        /// <summary>
        /// Optional reranking of the head of the fused list. It is skipped, with a reason in the
        /// trace, when there is no valid scope, when the scope cannot be read, when the scope has
        /// reranking off, or when the model is unavailable or fails. Otherwise the first 16 fused
        /// hits are reordered by reranker score, and the rest follow in fused order. Either path
        /// returns at most topK.
        /// </summary>
        private async Task<List<ChunkSearchResult>> RerankFusedAsync(string query, List<ChunkSearchResult> fused, int topK, string scopeKey, CancellationToken ct, RetrievalTrace trace)
        {
            // Only this many fused hits are sent to the reranker. Passages are limited to this
            // many tokens, and the model name is used only in the trace note.
            const int RerankWindow = 16;
            const int RerankMaxTokens = 128;
            const string RerankModel = "bge-reranker-base";

            // An empty fused list is returned as is; no ranks or rerank note are written.
            if (fused.Count == 0)
                return fused;

            // A global search has no scope settings to read, so reranking is treated as off.
            if (!KnowledgeScopeKeys.IsValid(scopeKey))
                return FinishWithoutRerank(fused, topK, trace, "全局搜索（不限分区）没有分区设置可认，重排按关处理");

            var scope = _kb.GetScopes().FirstOrDefault(s => s.Key == scopeKey);
            if (scope == null)
                return FinishWithoutRerank(fused, topK, trace, "读不到分区 " + scopeKey + " 的设置，重排按关处理");
            if (!scope.RerankEnabled)
                return FinishWithoutRerank(fused, topK, trace, "分区「" + scope.Name + "」没开重排，名次就是融合名次");

            if (!RerankService.IsAvailable)
            {
                string reason = RerankService.UnavailableReason ?? "未知原因";
                trace?.Warnings.Add("分区开了重排但模型不可用：" + reason + "（名次沿用融合结果，不是重排过了）");
                return FinishWithoutRerank(fused, topK, trace, "重排未执行：" + reason);
            }

            // Example: 22 fused hits give a window of 16, so hits 17–22 keep fused order behind
            // the reranked 16.
            int window = Math.Min(RerankWindow, fused.Count);
            var passages = fused.Take(window).Select(RerankPassage).ToList();
            var outcome = await RerankService.RerankAsync(query, passages, RerankMaxTokens, ct);
            if (!outcome.Success || outcome.Scores == null)
            {
                trace?.Warnings.Add("重排没跑成：" + outcome.Error + "（名次沿用融合结果）");
                return FinishWithoutRerank(fused, topK, trace, "重排未执行：" + outcome.Error);
            }

            // Assumes outcome.Scores has at least window entries, aligned with the passages sent.
            // Ties keep fused order through the original index.
            var reranked = Enumerable.Range(0, window)
                .Select(i => (Item: fused[i], Index: i, Score: outcome.Scores[i]))
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Index)
                .ToList();
            // Items beyond the window keep their RRF score, while window items get reranker
            // scores, so Score is not on one scale across the list.
            var ordered = reranked.Select(x => x.Item).Concat(fused.Skip(window)).ToList();
            foreach (var x in reranked)
                x.Item.Score = x.Score;

            if (trace != null)
            {
                trace.RerankApplied = true;
                var entries = trace.Fused.ToDictionary(f => KeyOf(f));
                foreach (var x in reranked)
                    entries[KeyOf(x.Item)].RerankScore = x.Score;

                trace.RerankNote = $"重排：{RerankModel} 窗口 {window}/{fused.Count} 对 @{RerankMaxTokens} token、{outcome.ElapsedMs:F0}ms（逐对无补齐；截断 {outcome.TruncatedPairs} 对、最长 {outcome.LongestPairTokens} token）"
                    + "——终分是重排相关度，只用来排名次，不设阈值门槛";

                // Counts window items whose position changed. Example: swapping the top two gives
                // 2.
                int moved = reranked.Select((x, to) => (From: x.Index, To: to)).Count(t => t.From != t.To);
                if (moved > 0)
                    trace.RerankNote += $"｜窗口内 {moved} 条名次有变化";
            }

            // Final ranks must be recorded before the list is cut so the trace matches the
            // returned order.
            AssignFinalRanks(trace, ordered, topK);
            return ordered.Take(topK).ToList();
        }

        /// <summary>
        /// Returns the first topK hits in fused order. The trace records that no rerank happened,
        /// why, and the final ranks.
        /// </summary>
        private List<ChunkSearchResult> FinishWithoutRerank(List<ChunkSearchResult> fused, int topK, RetrievalTrace trace, string note)
        {
            if (trace != null)
            {
                trace.RerankApplied = false;
                trace.RerankNote = note;
                AssignFinalRanks(trace, fused, topK);
            }
            return fused.Take(topK).ToList();
        }

        /// <summary>
        /// Writes 1-based FinalRank and FinalScore for the first min(topK, count) results. Entries
        /// left untouched keep FinalRank 0, which CollectWarnings reads as "cut off".
        /// </summary>
        private static void AssignFinalRanks(RetrievalTrace trace, List<ChunkSearchResult> ordered, int topK)
        {
            if (trace == null)
                return;

            var entries = trace.Fused.ToDictionary(f => KeyOf(f));
            for (int i = 0; i < Math.Min(topK, ordered.Count); i++)
            {
                if (entries.TryGetValue(KeyOf(ordered[i]), out var entry))
                {
                    entry.FinalRank = i + 1;
                    entry.FinalScore = ordered[i].Score;
                }
            }
        }

        /// <summary>
        /// Reranker input is "title。text". Text is the matched snippet if present, else the body;
        /// the title alone is used when both are blank.
        /// </summary>
        private static string RerankPassage(ChunkSearchResult c)
        {
            string text = !string.IsNullOrWhiteSpace(c.MatchedContent) ? c.MatchedContent
                : !string.IsNullOrWhiteSpace(c.ChunkContent) ? c.ChunkContent
                : "";
            if (!string.IsNullOrEmpty(text))
                return c.Title + "。" + text;
            return c.Title;
        }

        /// <summary>
        /// Tokenizes with no limit on the number of terms.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            return KnowledgeTokenizer.Tokenize(text, int.MaxValue);
        }

        /// <summary>
        /// Value-equality key, so equal (IsWiki, Id) pairs collapse into one dictionary entry
        /// during fusion.
        /// </summary>
        private readonly record struct FusionKey(bool IsWiki, long Id);
    }
}
