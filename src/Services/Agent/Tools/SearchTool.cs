/*
 * Implements the agent's "search" tool, which splits the requested sources into web engines and
 * academic databases. Web engines are queried through an external MCP tool and academic databases
 * through CitationSearchService, while an AI provider may expand the query so that a few variants
 * are searched too. Results are then merged, filtered by year, deduplicated, ranked and trimmed to
 * the limit. When nothing comes back it tries alternative engines, default academic sources and
 * finally the local record store. Returned academic items are saved to CitationSearchStore, and
 * each non-empty JSON report is memoised for ten minutes in a static cache keyed by a hash of the
 * normalised arguments.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 统一检索工具：多源学术检索 + 多引擎网页检索 + 跨库去重。
/// 学术库：知网/万方/维普/OpenAlex/Semantic Scholar/arXiv/PubMed/CrossRef/CORE。
/// 网页：Baidu/360/Bing/CSDN（通过 web_search_cn MCP）。学术结果落库，与 cite verify 的本地记录库共享。
/// 数据源标注为 [SOURCE_UNAVAILABLE] 表示该源失败（接口/网络/跨域），不影响其余源。
/// </summary>
public class SearchTool : IToolHandler
{
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Process-wide cache shared by every instance: the key is the SHA-256 hex from BuildCacheKey,
    /// the value is the serialized report plus its UTC expiry. Only non-empty reports are stored,
    /// and the whole map is cleared once it holds more than 128 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Expires, string Value)> _cache = new();

    /// <summary>
    /// Lookup is case-insensitive and maps user-facing names to the internal source labels. Any
    /// name not listed passes through ParseSources unchanged. Note that "web" expands to three
    /// academic databases, while "web_cn" and "chinese_web" expand to the web engines baidu and
    /// 360.
    /// </summary>
    private static readonly Dictionary<string, string[]> SourceAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cnki"] = new[] { "CNKI" },
        ["wanfang"] = new[] { "Wanfang" },
        ["cqvip"] = new[] { "CQVIP" },
        ["semantic"] = new[] { "SemanticScholar" },
        ["semanticscholar"] = new[] { "SemanticScholar" },
        ["arxiv"] = new[] { "arXiv" },
        ["pubmed"] = new[] { "PubMed", "EuropePMC" },
        ["web"] = new[] { "OpenAlex", "CrossRef", "CORE" },
        ["openalex"] = new[] { "OpenAlex" },
        ["crossref"] = new[] { "CrossRef" },
        ["core"] = new[] { "CORE" },
        ["europepmc"] = new[] { "EuropePMC" },
        ["dblp"] = new[] { "DBLP" },
        ["web_cn"] = new[] { "baidu", "360" }, // 中文网页「一站式」：百度 + 360
        ["chinese_web"] = new[] { "baidu", "360" },
    };

    // 网页引擎（不走学术数据库）：baidu / 360 / bing / csdn / juejin
    private static readonly HashSet<string> WebEngines = new(StringComparer.OrdinalIgnoreCase)
    {
        "baidu", "360", "bing", "csdn", "juejin",
    };

    /// <summary>
    /// Matches the lowercase engine names that callers pass in, case-insensitively, so "Baidu" and
    /// "baidu" both route to the web path instead of the academic search.
    /// </summary>
    private static bool IsWebEngine(string s) => !string.IsNullOrWhiteSpace(s) && WebEngines.Contains(s);

    /// <summary>
    /// Unlike IsWebEngine, this compares the display labels produced by DisplayWebEngine exactly,
    /// which is how stored results are told apart from academic ones before saving.
    /// </summary>
    private static bool IsWebSource(string source) =>
        source == "Baidu" || source == "360" || source == "Bing" || source == "CSDN" || source == "Juejin";

    /// <summary>
    /// Declares a single tool, "search", with only query required. Numeric and boolean options are
    /// declared as strings, but GetInt and GetBool also accept real JSON numbers and booleans.
    /// </summary>
    public List<ToolDefinition> GetDefinitions() =>
    [
        ChatAgentToolService.ToolDef("search",
            "统一检索入口。学术库：cnki/wanfang/cqvip/semantic/arxiv/pubmed/web（web=OpenAlex+CrossRef+CORE 学术跨库）；" +
            "中文网页：baidu/360/bing/csdn/juejin（或 web_cn=百度+360）。" +
            "中文默认知网+万方+维普+OpenAlex，英文默认 Semantic+arXiv+PubMed+OpenAlex+CrossRef。" +
            "结果自动去重；学术结果落库供 cite verify 复用。" +
            "返回统一字段：title/authors/year/venue/doi/abstract/url/source/citedBy。",
            new
            {
                query = ChatAgentToolService.Str("检索词（中文或英文）"),
                sources = ChatAgentToolService.StrArr("数据源数组，如 [\"cnki\",\"wanfang\"] 或 [\"baidu\",\"360\"]；不传按语言自动选择"),
                year_from = ChatAgentToolService.Str("起始年份（可选）"),
                year_to = ChatAgentToolService.Str("结束年份（可选）"),
                limit = ChatAgentToolService.Str("返回条数，默认 20，最大 50"),
                sort = ChatAgentToolService.Str("relevance / year / cited，默认 relevance"),
                fetch_abstract = ChatAgentToolService.Str("是否返回摘要，默认 true"),
                expand = ChatAgentToolService.Str("检索词扩写：auto(默认，中文或结果不足时扩写) / true / false"),
                type = ChatAgentToolService.Str("journal/thesis/conference/all（当前仅标注）"),
            }, "query"),
    ];

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        // An empty or whitespace query ends the call at once with a plain-text marker instead of
        // JSON.
        var query = ChatAgentToolService.GetStr(args, "query");
        if (string.IsNullOrWhiteSpace(query)) return "[NO_RESULT] 缺少 query 参数";

        // 引擎与学术库分离：web 引擎走 web_search_cn，学术库走 MultiSourceSearch，合并后落库
        var requested = ParseSources(args, query);
        // Web engines are deduplicated here. Academic sources are already distinct because
        // ParseSources removes duplicates after expanding aliases.
        var webEngines = requested.Where(IsWebEngine).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var sources = requested.Where(s => !IsWebEngine(s)).ToList();
        if (sources.Count == 0 && webEngines.Count == 0) return "[SEARCH_FAILED] 未解析到有效数据源";

        // Missing or unparsable limit becomes 20, and the value is clamped, so 100 becomes 50 and
        // 0 becomes 1.
        var limit = Math.Clamp(GetInt(args, "limit") ?? 20, 1, 50);
        var fetchAbstract = GetBool(args, "fetch_abstract") ?? true;
        var sort = (ChatAgentToolService.GetStr(args, "sort") ?? "relevance").Trim().ToLowerInvariant();
        // Any unrecognised sort value silently becomes relevance rather than causing an error.
        if (sort is not ("relevance" or "year" or "cited")) sort = "relevance";
        var from = GetInt(args, "year_from");
        var to = GetInt(args, "year_to");
        var expandMode = (ChatAgentToolService.GetStr(args, "expand") ?? "auto").Trim().ToLowerInvariant();
        // Accepted expand values are true, false, auto, 1 and 0; anything else is treated as auto.
        if (expandMode is not ("true" or "false" or "auto" or "1" or "0")) expandMode = "auto";
        // The key uses the alias-expanded source list, so the same sources given in a different
        // order hash to different keys.
        var cacheKey = BuildCacheKey(query, requested, from, to, limit, sort, fetchAbstract, expandMode);
        if (_cache.TryGetValue(cacheKey, out var cached) && cached.Expires > DateTime.UtcNow)
            return cached.Value;

        var expandedQueries = new List<string>();
        var searchedExpandedQueries = new List<string>();
        var expansionUsed = false;
        var crossLanguageExpanded = false;
        var expansionCandidates = 0;
        var expansionKept = 0;
        var expansionFiltered = 0;
        var expansionSkippedReason = "";
        var expansionMs = 0L;
        // 有学术源时，检索词扩写与 web 搜索并行启动
        // 调用方未传 provider 时回落到默认 provider
        var expandProvider = provider;
        // Only forced expansion or an auto-mode query containing CJK is started before the primary
        // search, so the model call overlaps with the database calls. Auto mode for non-CJK
        // queries waits until the primary result count is known.
        var expandAllowed = sources.Count > 0 &&
            (expandMode is "true" or "1" || (expandMode == "auto" && ContainsCjk(query)));
        Task<(List<string> Queries, string SkipReason)>? expandTask = null;

        // Local function that writes its elapsed time into the captured expansionMs, which ends up
        // in the report as expansion_ms.
        async Task<(List<string> Queries, string SkipReason)> ExpandAsync()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var r = await QueryExpansionService.ExpandWithStatusAsync(query, expandProvider, ct);
            expansionMs = sw.ElapsedMilliseconds;
            return r;
        }

        if (expandAllowed)
        {
            if (expandProvider == null)
            {
                // When no provider was passed, the default factory is tried. If it throws, the
                // message is kept as the skip reason and expansion is not started.
                try { expandProvider = AiProviderFactory.Default; }
                catch (Exception ex) { expansionSkippedReason = "provider_unavailable: " + ex.Message; }
            }
            if (expandProvider != null)
                expandTask = ExpandAsync();
        }

        // The web search is started now and awaited only after the academic and expansion work, so
        // the three can run concurrently.
        var webTask = webEngines.Count > 0 ? SearchWebAsync(query, webEngines, limit, ct) : null;

        List<CitationResult> raw;
        List<CitationSearchService.SourceSearchStatus> statuses;
        if (sources.Count > 0)
        {
            // At least 10 items are requested even for small limits, giving deduplication and
            // ranking more to work with. An exception here ends the whole call with a
            // SEARCH_FAILED string.
            try
            {
                (raw, statuses) = await CitationSearchService.MultiSourceSearchWithStatusAsync(query, Math.Max(limit, 10), sources.ToArray());
            }
            catch (Exception ex)
            {
                return "[SEARCH_FAILED] 检索失败：" + ex.Message;
            }
        }
        else
        {
            raw = new List<CitationResult>();
            statuses = new List<CitationSearchService.SourceSearchStatus>();
        }

        // Auto mode expands for CJK queries or when primary results are sparse. For example, with
        // limit 20 the threshold is max(5, 10) = 10, so 7 results trigger expansion and 12 do not.
        // Without academic sources there is never expansion.
        var shouldExpand = sources.Count > 0 &&
            (expandMode is "true" or "1" ||
             (expandMode == "auto" && (ContainsCjk(query) || raw.Count < Math.Max(5, limit / 2))));
        // Records why expansion did not run for web-only requests, so the report distinguishes
        // this from a provider problem.
        if (!shouldExpand && sources.Count == 0 && webEngines.Count > 0)
            expansionSkippedReason = "web_only";
        // Late start for the sparse-results case decided above; the early task is reused when it
        // already exists.
        if (shouldExpand && expandTask == null)
        {
            if (expandProvider == null)
            {
                try { expandProvider = AiProviderFactory.Default; }
                catch (Exception ex) { expansionSkippedReason = "provider_unavailable: " + ex.Message; }
            }
            if (expandProvider != null)
                expandTask = ExpandAsync();
        }
        // Gives a generic reason when no provider could be obtained and no factory error message
        // was captured.
        if (shouldExpand && expandProvider == null && string.IsNullOrEmpty(expansionSkippedReason))
            expansionSkippedReason = "provider_unavailable";
        if (shouldExpand && expandProvider != null && expandTask != null)
        {
            // A non-empty reason from the expansion service takes priority over the "no_queries"
            // marker for an empty variant list.
            var (variants, reason) = await expandTask;
            if (!string.IsNullOrWhiteSpace(reason)) expansionSkippedReason = reason;
            else if (variants.Count == 0) expansionSkippedReason = "no_queries";
            var explicitSources = args.ContainsKey("sources");
            // Up to three variants that differ from the original, ignoring case, are kept. All of
            // them are reported and feed relevance ranking, but only the subset chosen below is
            // actually searched.
            var takenVariants = variants
                .Where(v => !v.Equals(query, StringComparison.OrdinalIgnoreCase))
                .Take(3)
                .ToList();
            expandedQueries.AddRange(takenVariants);
            // 只补查库语言（CJK↔非CJK）与原词相反的扩写，配额 2 个；
            // 没有跨语言变体时，保底补查 1 个同语言变体以控耗时。
            var crossVariants = takenVariants.Where(v => ContainsCjk(v) != ContainsCjk(query)).Take(2).ToList();
            var queriesToSearch = crossVariants.Count > 0
                ? crossVariants
                : takenVariants.Where(v => ContainsCjk(v) == ContainsCjk(query)).Take(1).ToList();
            searchedExpandedQueries.AddRange(queriesToSearch);
            // Variants are searched in parallel. Any exception for one variant yields an empty
            // entry, so one failed variant never fails the whole call.
            var expansionResults = await Task.WhenAll(queriesToSearch.Select(async variant =>
            {
                // Each variant is routed to its own source list so that, without explicit sources,
                // an English variant of a Chinese query goes to English databases and vice versa.
                var variantSources = ChooseExpansionSources(variant, query, sources, explicitSources);
                var isCrossLanguage = ContainsCjk(variant) != ContainsCjk(query);
                try
                {
                    var (items, variantStatuses) = await CitationSearchService.MultiSourceSearchWithStatusAsync(variant, Math.Max(limit, 10), variantSources);
                    var candidates = items.Count;
                    var filtered = 0;
                    // Cross-language hits are kept only if a variant term appears in the title or
                    // abstract. The number dropped is counted for expansion_filtered.
                    if (isCrossLanguage)
                    {
                        items = items.Where(r => IsRelevantToQuery(r, variant)).ToList();
                        filtered = candidates - items.Count;
                    }
                    return (Items: items, Statuses: variantStatuses, IsCrossLanguage: isCrossLanguage, Filtered: filtered, Candidates: candidates);
                }
                catch { return (Items: new List<CitationResult>(), Statuses: new List<CitationSearchService.SourceSearchStatus>(), IsCrossLanguage: isCrossLanguage, Filtered: 0, Candidates: 0); }
            }).ToList());
            // Candidate, kept and filtered counters include every variant, but a variant's results
            // and source statuses are merged only when it returned items. Only such variants set
            // expansion_used and cross_language_expanded.
            foreach (var (items, expandedStatuses, cross, filtered, candidates) in expansionResults)
            {
                expansionCandidates += candidates;
                expansionKept += items.Count;
                expansionFiltered += filtered;
                if (items.Count == 0) continue;
                raw.AddRange(items);
                statuses.AddRange(expandedStatuses);
                expansionUsed = true;
                if (cross) crossLanguageExpanded = true;
            }
        }
        // Web results and their per-engine statuses are appended after expansion, so every source
        // takes part in the same deduplication below.
        if (webTask != null) { var (web, webStatuses) = await webTask; raw.AddRange(web); statuses.AddRange(webStatuses); }
        var fallbackUsed = new List<string>();
        var degradedReason = "";
        var hadUnavailableSource = statuses.Any(s => !s.Success);
        // Fallback chain, used only when every search so far returned nothing. Academic requests
        // fall back to default academic sources. Web-only requests try other engines first and
        // then academic sources.
        if (raw.Count == 0)
        {
            // The academic fallback runs only if some source failed or expansion was skipped for a
            // reason. Sources already requested are excluded; if all three were requested, nothing
            // is retried.
            if (sources.Count > 0 && (hadUnavailableSource || !string.IsNullOrWhiteSpace(expansionSkippedReason)))
            {
                var fallbackSources = new[] { "OpenAlex", "CrossRef", "arXiv" }.Where(s => !sources.Contains(s, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (fallbackSources.Length > 0)
                    try
                    {
                        var (fb, fbStatuses) = await CitationSearchService.MultiSourceSearchWithStatusAsync(query, Math.Max(limit, 10), fallbackSources);
                        statuses.AddRange(fbStatuses);
                        if (fb.Count > 0)
                        {
                            raw.AddRange(fb);
                            fallbackUsed.AddRange(fallbackSources);
                            degradedReason = string.IsNullOrWhiteSpace(expansionSkippedReason) ? "requested_sources_empty" : "expansion_or_sources_empty";
                        }
                    }
                    catch { }
            }
            else if (webEngines.Count > 0)
            {
                // 所请求的网页引擎无结果时，回退其它引擎（360→bing→baidu）
                var altEngines = new[] { "360", "bing", "baidu" }.Where(e => !webEngines.Contains(e, StringComparer.OrdinalIgnoreCase)).ToList();
                // The engine list excludes engines already tried. For example, a request for
                // "baidu" retries "360" and "bing" in one call.
                if (altEngines.Count > 0)
                    try
                    {
                        var (webFb, webFbStatuses) = await SearchWebAsync(query, altEngines, limit, ct);
                        statuses.AddRange(webFbStatuses);
                        if (webFb.Count > 0)
                        {
                            raw.AddRange(webFb);
                            fallbackUsed.AddRange(altEngines.Select(DisplayWebEngine));
                            degradedReason = "web_engine_fallback";
                        }
                    }
                    catch { }
                // Reached whether the engine fallback found nothing, was skipped or threw. The
                // three academic sources are tried unconditionally here.
                if (raw.Count == 0)
                {
                    // 网页引擎确无结果时，回退学术源
                    var fallbackSources = new[] { "OpenAlex", "CrossRef", "arXiv" };
                    try
                    {
                        var (fb, fbStatuses) = await CitationSearchService.MultiSourceSearchWithStatusAsync(query, Math.Max(limit, 10), fallbackSources);
                        statuses.AddRange(fbStatuses);
                        if (fb.Count > 0)
                        {
                            raw.AddRange(fb);
                            fallbackUsed.AddRange(fallbackSources);
                            degradedReason = "web_engine_empty_academic_fallback";
                        }
                    }
                    catch { }
                }
            }
        }

        // Sets a reason when the chain above still found nothing; this field does not by itself
        // mark the report as degraded.
        if (raw.Count == 0 && string.IsNullOrWhiteSpace(degradedReason))
            degradedReason = webEngines.Count > 0 && sources.Count == 0 ? "web_engine_empty" : "sources_empty";

        // A source counts as failed only if none of its calls succeeded: sorting by Success
        // descending puts any success first in the group. This matters because one source may be
        // called for the primary search, several variants and a fallback.
        var sourceResults = statuses
            .GroupBy(s => s.Source, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(s => s.Success).First())
            .Where(s => !s.Success)
            .Select(s => new { source = s.Source, code = "[SOURCE_UNAVAILABLE]", message = s.Error })
            .ToList();

        // 年份区间过滤必须在以下两条路径之前应用，否则缓存库 fallback 与缓存回写会混入区间外结果
        bool InRange(CitationResult r)
        {
            // No bounds means every result passes.
            if (!from.HasValue && !to.HasValue) return true;
            // Results whose year does not parse, such as web items with an empty year, are always
            // kept rather than excluded.
            if (!int.TryParse(r.Year, out var y)) return true;
            return (!from.HasValue || y >= from.Value) && (!to.HasValue || y <= to.Value);
        }

        // Despite the name, this list is only year-filtered here; duplicate removal happens in the
        // loop below.
        var deduped = raw.Where(InRange).ToList();

        // 无可用结果时从本地记录库兜底（降级策略：不阻断 LLM，至少返回缓存结果）
        var libraryFallback = false;
        if (deduped.Count == 0)
        {
            try
            {
                // Stored records are year-filtered too, and the fallback flag is set only if
                // something survives that filter. Store errors are ignored so the tool still
                // answers.
                var stored = CitationSearchStore.Search(query, limit);
                if (stored.Count > 0)
                {
                    deduped = stored.Select(x => x.Record).Where(InRange).ToList();
                    libraryFallback = deduped.Count > 0;
                }
            }
            catch { }
        }

        // 跨库去重：优先按 DOI，否则按标准化标题 + 年份
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var merged = new List<CitationResult>();
        foreach (var r in deduped)
        {
            // A DOI key ignores case and surrounding spaces. Without a DOI the key is the
            // normalised title plus the year string, so "Deep Learning!" from 2020 gives
            // "t:deeplearning|2020".
            var key = !string.IsNullOrWhiteSpace(r.Doi)
                ? $"doi:{r.Doi.Trim().ToLowerInvariant()}"
                : $"t:{NormalizeTitle(r.Title)}|{r.Year}";
            // An exact key repeat is dropped outright without merging fields. Items with different
            // keys still go through the fuzzy IsSameCitation check, and a match fills blank fields
            // of the earlier item instead of adding a new one.
            if (!seen.Add(key)) continue;
            var existing = merged.FirstOrDefault(existing => IsSameCitation(existing, r));
            if (existing != null)
            {
                MergeCitation(existing, r);
                continue;
            }
            merged.Add(r);
        }

        // 排序：cited 全为 0 或 year 全部无法解析时不排序，并标注原因
        var sortApplied = true;
        var sortNote = "";
        // Sorting by citations is skipped when every count is zero, and by year when no year
        // parses, because such a sort would carry no information. The note explains the skip in
        // the report.
        if (sort == "cited" && merged.Count > 0 && merged.All(r => r.CitedByCount == 0))
        {
            sortApplied = false;
            sortNote = "no_cited_data";
        }
        if (sort == "year" && merged.Count > 0 && merged.All(r => !int.TryParse(r.Year, out _)))
        {
            sortApplied = false;
            sortNote = "no_year_data";
        }
        // Year sort treats unparsable years as 0, so they sink to the bottom. Relevance ranking
        // also scores against the expansion variants, not only the original query.
        if (sortApplied)
        {
            if (sort == "year")
                merged = merged.OrderByDescending(r => int.TryParse(r.Year, out var y) ? y : 0).ToList();
            else if (sort == "cited")
                merged = merged.OrderByDescending(r => r.CitedByCount).ToList();
            else
                merged = RankByRelevance(merged, query, expandedQueries);
        }

        // Normally the top items up to the limit are taken. After cross-language expansion a quota
        // instead reserves a few slots for results from the other language's sources.
        var near = merged.Take(limit).ToList();
        if (crossLanguageExpanded)
            near = ApplyCrossLanguageQuota(merged, limit, !ContainsCjk(query));

        // 学术结果落库，web 结果（CSDN/Bing/360/Baidu）不落库（非学术来源）
        var savedNew = 0;
        var savedUpdated = 0;
        // Web-engine results are excluded from saving. A store failure leaves both counters at
        // zero and does not affect the response.
        try
        {
            (savedNew, savedUpdated) = CitationSearchStore.SaveWithStats(near.Where(r => !IsWebSource(r.Source)).ToList(), query);
        }
        catch { }

        // One local timestamp in round-trip ISO 8601 format is shared by every item of this
        // response.
        var now = DateTimeOffset.Now.ToString("o");
        // Abstracts are cut to 800 characters plus an ellipsis, or blanked when fetch_abstract is
        // false. recordKey comes from the same store that is used for saving, so items can be
        // looked up there later.
        var results = near.Select(r => new
        {
            title = r.Title,
            authors = r.Authors,
            year = r.Year,
            venue = r.Journal,
            doi = r.Doi,
            doiUrl = string.IsNullOrWhiteSpace(r.Doi) ? "" : $"https://doi.org/{r.Doi}",
            @abstract = fetchAbstract ? Truncate(r.Abstract, 800) : "",
            url = r.Url,
            source = r.Source,
            citedBy = r.CitedByCount,
            volumePages = r.VolumePages,
            recordKey = CitationSearchStore.BuildKey(r),
            retrievedAt = now,
        }).ToList();

        // Source list and language mix describe the whole merged set, before the limit; the later
        // returned_* fields describe only the items sent back.
        var resultSources = merged.Select(r => r.Source).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var recallLanguageMix = new { cjk = merged.Count(r => ContainsCjk(r.Title ?? "")), other = merged.Count(r => !ContainsCjk(r.Title ?? "")) };
        // An empty answer is never cached. It is marked not ok with SOURCE_UNAVAILABLE only when
        // at least one status exists and every status failed; otherwise it is a plain NO_RESULT.
        if (results.Count == 0)
        {
            var allFailed = statuses.Count > 0 && statuses.All(s => !s.Success);
            return JsonSerializer.Serialize(new
            {
                ok = !allFailed,
                code = allFailed ? "[SOURCE_UNAVAILABLE]" : "[NO_RESULT]",
                query,
                sources_requested = requested,
                sources_failed = sourceResults,
                expanded_queries = expandedQueries,
                expansion_queries_searched = searchedExpandedQueries,
                expansion_used = expansionUsed,
                cross_language_expanded = crossLanguageExpanded,
                expansion_candidates = expansionCandidates,
                expansion_kept = expansionKept,
                expansion_filtered = expansionFiltered,
                expansion_skipped_reason = expansionSkippedReason,
                expansion_ms = expansionMs,
                degraded = fallbackUsed.Count > 0,
                degraded_reason = degradedReason,
                fallback_sources = fallbackUsed,
                cache_fallback = libraryFallback,
                total = 0,
                returned = 0,
                items = Array.Empty<object>(),
            }, JsonOpts);
        }

        // Per-source status sums counts and elapsed time over all calls to a source, including
        // expansion and fallback calls, and marks it ok if any call succeeded.
        var output = JsonSerializer.Serialize(new
        {
            ok = true,
            query,
            sources_requested = requested,
            sources_with_results = resultSources,
            sources_failed = sourceResults,
            expanded_queries = expandedQueries,
            expansion_queries_searched = searchedExpandedQueries,
            expansion_used = expansionUsed,
            cross_language_expanded = crossLanguageExpanded,
            expansion_candidates = expansionCandidates,
            expansion_kept = expansionKept,
            expansion_filtered = expansionFiltered,
            expansion_skipped_reason = expansionSkippedReason,
            expansion_ms = expansionMs,
            degraded = fallbackUsed.Count > 0,
            degraded_reason = degradedReason,
            fallback_sources = fallbackUsed,
            cache_fallback = libraryFallback,
            stored = savedNew + savedUpdated,
            stored_new = savedNew,
            stored_updated = savedUpdated,
            returned_sources = near.Select(r => r.Source).ToList(),
            returned_language_mix = new { cjk = near.Count(r => ContainsCjk(r.Title ?? "")), other = near.Count(r => !ContainsCjk(r.Title ?? "")) },
            recall_language_mix = recallLanguageMix,
            first_screen = near.Select(r => new { title = Truncate(r.Title, 80), source = r.Source, year = r.Year }).ToList(),
            sort,
            sort_applied = sortApplied,
            sort_fallback = sortNote,
            source_status = statuses
                .GroupBy(s => s.Source, StringComparer.OrdinalIgnoreCase)
                .Select(g => new { source = g.Key, ok = g.Any(s => s.Success), count = g.Sum(s => s.Count), calls = g.Count(), elapsedMs = g.Sum(s => s.ElapsedMs) })
                .ToList(),
            total = merged.Count,
            returned = results.Count,
            deduped = raw.Count - merged.Count,
            items = results,
        }, JsonOpts);

        // Eviction clears the whole cache instead of single entries once it grows past 128. Each
        // new entry expires ten minutes after it is written.
        if (_cache.Count > 128) _cache.Clear();
        _cache[cacheKey] = (DateTime.UtcNow.AddMinutes(10), output);
        return output;
    }

    /// <summary>
    /// 中文网页检索：走 web_search_cn MCP（必要时先激活对应 MCP），
    /// 解析 MCP 返回的 results 数组、分源状态和可见 partialFailures；未知工具自动回退 web_search。
    /// </summary>
    private static async Task<(List<CitationResult> Items, List<CitationSearchService.SourceSearchStatus> Statuses)> SearchWebAsync(
        string query, List<string> engines, int limit, CancellationToken ct)
    {
        // Each engine status reports the same total elapsed time, since all engines go through one
        // MCP call.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var results = new List<CitationResult>();
        var statuses = new List<CitationSearchService.SourceSearchStatus>();
        // Errors are keyed by engine name, ignoring case. A top-level error marks every engine,
        // while partialFailures entries override or add individual engines.
        var failures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var enginesStr = string.Join(",", engines);
            var mcpArgs = new Dictionary<string, object?>
            {
                ["query"] = query,
                ["engines"] = enginesStr,
                ["max_results"] = Math.Clamp(limit, 1, 20),
            };
            // The check is needed because calling an inactive tool would not find it. Any failure
            // of the activation call is ignored and the call below still runs.
            var mgr = ExternalMcpManager.Instance;
            // 先确保 web_search_cn 已激活，否则 CallToolAsync 会找不到工具
            if (!mgr.ListTools().Any(t => t.Name.Equals("web_search_cn", StringComparison.OrdinalIgnoreCase)
                                          || t.Name.Equals("web_search", StringComparison.OrdinalIgnoreCase)))
            {
                try { await mgr.ActivateCnkiWanfangMcpAsync(); } catch { }
            }
            // The "web_search" tool is tried instead when the reply is blank, contains an "error"
            // field or contains one of the listed not-found messages.
            var raw = await mgr.CallToolAsync("web_search_cn", mcpArgs);
            if (string.IsNullOrWhiteSpace(raw) || raw.Contains("\"error\"") || raw.Contains("未找到支持工具") || raw.Contains("未找到。已激活"))
                raw = await mgr.CallToolAsync("web_search", mcpArgs);
            // The JSON object is cut from the first '{' to the last '}', so text the MCP wraps
            // around it is ignored.
            var jStart = raw.IndexOf('{');
            var jEnd = raw.LastIndexOf('}');
            if (jStart >= 0 && jEnd > jStart)
            {
                using var doc = JsonDocument.Parse(raw.Substring(jStart, jEnd - jStart + 1));
                var root = doc.RootElement;
                if (root.TryGetProperty("error", out var errEl))
                {
                    var message = errEl.ValueKind == JsonValueKind.String ? errEl.GetString() ?? "MCP error" : errEl.ToString();
                    foreach (var e in engines) failures[e] = message;
                }
                if (root.TryGetProperty("partialFailures", out var pf) && pf.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in pf.EnumerateArray())
                    {
                        var engine = GetJsonString(f, "engine");
                        var message = GetJsonString(f, "message");
                        if (!string.IsNullOrWhiteSpace(engine)) failures[engine] = string.IsNullOrWhiteSpace(message) ? "engine_error" : message;
                    }
                }
                if (root.TryGetProperty("results", out var arr) && arr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in arr.EnumerateArray())
                    {
                        var title = GetJsonString(item, "title");
                        var url = GetJsonString(item, "url");
                        // Entries with neither title nor URL are skipped. Source is the display
                        // label, which the status loop below matches when counting.
                        if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(url)) continue;
                        var engine = GetJsonString(item, "engine");
                        results.Add(new CitationResult
                        {
                            Title = title,
                            Url = url,
                            Abstract = GetJsonString(item, "description"),
                            Source = DisplayWebEngine(engine),
                            Year = "",
                        });
                    }
                }
            }
            else
            {
                foreach (var e in engines) failures[e] = "MCP 未返回有效 JSON";
            }
        }
        catch (Exception ex)
        {
            // An exception marks every requested engine as failed with the exception message and a
            // zero count.
            foreach (var e in engines)
                statuses.Add(new CitationSearchService.SourceSearchStatus(DisplayWebEngine(e), false, 0, sw.ElapsedMilliseconds, ex.Message));
            return (results, statuses);
        }

        foreach (var e in engines)
        {
            var label = DisplayWebEngine(e);
            var count = results.Count(r => r.Source.Equals(label, StringComparison.OrdinalIgnoreCase));
            failures.TryGetValue(e, out var error);
            // An engine counts as successful when it produced items even if it also reported an
            // error. For example, three results plus a partial failure still give ok, and zero
            // results with no recorded error also give ok.
            statuses.Add(new CitationSearchService.SourceSearchStatus(label, count > 0 || string.IsNullOrEmpty(error), count, sw.ElapsedMilliseconds, error));
        }
        return (results, statuses);
    }

    /// <summary>
    /// Unknown engines keep their original, untrimmed text; null becomes an empty string.
    /// </summary>
    private static string DisplayWebEngine(string engine) => (engine ?? "").Trim().ToLowerInvariant() switch
    {
        "baidu" => "Baidu",
        "360" => "360",
        "bing" => "Bing",
        "csdn" => "CSDN",
        "juejin" => "Juejin",
        _ => engine ?? "",
    };

    /// <summary>
    /// Returns an empty string when the property is missing or is not a JSON string, so callers
    /// never see null.
    /// </summary>
    private static string GetJsonString(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// The parameters are joined with '|' and hashed with SHA-256. The key is the uppercase hex
    /// digest, so long queries still give fixed-length keys.
    /// </summary>
    private static string BuildCacheKey(
        string query,
        List<string> sources,
        int? from,
        int? to,
        int limit,
        string sort,
        bool fetchAbstract,
        string expandMode)
    {
        var raw = $"{query}|{string.Join(",", sources)}|{from}|{to}|{limit}|{sort}|{fetchAbstract}|{expandMode}";
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Words dropped before term matching in IsRelevantToQuery and RelevanceScore. Words shorter
    /// than three characters are already removed by the length filter, so only the longer ones here
    /// have any effect.
    /// </summary>
    private static readonly HashSet<string> QueryStopWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "from", "into", "using", "based", "via", "of", "in",
        "on", "to", "a", "an", "by", "at", "as", "is", "are",
    };

    /// <summary>
    /// 判断命中结果是否与改写词相关：改写词按分隔符切词（至少 3 个字符且非停用词），
    /// 任一词出现在标题或摘要中即视为相关；没有可用词时不过滤。
    /// </summary>
    private static bool IsRelevantToQuery(CitationResult r, string query)
    {
        // Title and abstract are lowercased together. If both are empty, the text is a single
        // space, and the result is treated as not relevant.
        var text = (r.Title + " " + r.Abstract).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(text)) return false;

        // For example, "deep learning for image" yields deep, learning and image, since "for" is a
        // stop word; one of those in the text is enough.
        var terms = (query ?? "").ToLowerInvariant()
            .Split(new[] { ' ', '\t', ',', '，', ';', '；', '、', '(', ')', '[', ']', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(t => t.Length >= 3 && !QueryStopWords.Contains(t))
            .ToList();
        // A variant that yields no usable terms filters nothing out.
        if (terms.Count == 0) return true;
        return terms.Any(t => text.Contains(t, StringComparison.Ordinal));
    }

    /// <summary>
    /// Classifies by source label: the Chinese databases and the Chinese-facing web engines count
    /// as CJK sources, and every other label does not.
    /// </summary>
    private static bool IsCjkSource(string source) => source switch
    {
        "CNKI" or "Bing" or "CSDN" or "Wanfang" or "CQVIP" or "Baidu" or "360" or "Juejin" => true,
        _ => false,
    };

    /// <summary>
    /// Builds the returned list as the top-ranked item, then up to quota items from the
    /// opposite-language pool, then the remaining items in rank order until the limit. wantCjk is
    /// true for non-CJK queries, so English queries get some Chinese-source items.
    /// </summary>
    private static List<CitationResult> ApplyCrossLanguageQuota(List<CitationResult> deduped, int limit, bool wantCjk)
    {
        if (limit <= 0 || deduped.Count == 0) return new List<CitationResult>();
        var pool = deduped.Where(r => IsCjkSource(r.Source) == wantCjk).ToList();
        // With no items from the wanted language, this is the same as a plain top-N cut.
        if (pool.Count == 0) return deduped.Take(limit).ToList();
        // The quota is one third of the limit rounded up, bounded to 1 or 2. For example, limit 20
        // gives min(2, 22/3 = 7) = 2, and limit 1 gives (1+2)/3 = 1.
        var quota = Math.Min(2, Math.Max(1, (limit + 2) / 3));
        var result = new List<CitationResult>();
        var picked = new HashSet<CitationResult>();
        void Add(CitationResult r)
        {
            // The HashSet keeps an item picked in an earlier phase from being added twice. The
            // count check keeps the result within the limit.
            if (result.Count >= limit || !picked.Add(r)) return;
            result.Add(r);
        }
        Add(deduped[0]);
        foreach (var r in pool)
        {
            // The first item plus quota picks: pool items already added, such as the top item, do
            // not count toward the quota.
            if (result.Count >= 1 + quota) break;
            Add(r);
        }
        foreach (var r in deduped)
        {
            if (result.Count >= limit) break;
            Add(r);
        }
        return result;
    }

    /// <summary>
    /// Only when the caller gave no sources are cross-language variants redirected: a Latin variant
    /// of a Chinese query goes to five English databases, and a Chinese variant of an English query
    /// goes to the Chinese ones plus OpenAlex. Same-language variants reuse the base list.
    /// </summary>
    private static string[] ChooseExpansionSources(string variant, string original, List<string> baseSources, bool explicitSources)
    {
        if (!explicitSources)
        {
            var variantCjk = ContainsCjk(variant);
            var originalCjk = ContainsCjk(original);
            if (!variantCjk && originalCjk)
                return new[] { "SemanticScholar", "OpenAlex", "CrossRef", "arXiv", "CORE" };
            if (variantCjk && !originalCjk)
                return new[] { "CNKI", "Wanfang", "CQVIP", "OpenAlex" };
        }
        return baseSources.ToArray();
    }

    private static List<string> ParseSources(Dictionary<string, JsonElement> args, string query)
    {
        var sources = new List<string>();
        // Accepts either a JSON array of strings or one string separated by commas, full-width
        // commas, spaces or semicolons. Blank array entries are ignored.
        if (args.TryGetValue("sources", out var el))
        {
            if (el.ValueKind == JsonValueKind.Array)
            {
                foreach (var s in el.EnumerateArray())
                {
                    var v = s.GetString();
                    if (!string.IsNullOrWhiteSpace(v)) sources.Add(v);
                }
            }
            else if (el.ValueKind == JsonValueKind.String)
            {
                sources.AddRange((el.GetString() ?? "")
                    .Split(new[] { ',', '，', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries));
            }
        }

        // Without sources, defaults depend on whether the query contains CJK characters.
        if (sources.Count == 0)
        {
            sources = ContainsCjk(query)
                ? new List<string> { "cnki", "wanfang", "cqvip", "openalex" }
                : new List<string> { "semantic", "arxiv", "pubmed", "openalex", "crossref" };
        }

        var expanded = new List<string>();
        foreach (var raw in sources)
        {
            var key = raw.Trim();
            // Aliases expand to one or more labels, and unknown names such as "bing" or "CNKI"
            // pass through trimmed. For example, ["web","openalex"] becomes OpenAlex, CrossRef,
            // CORE, and the duplicate OpenAlex is removed below.
            if (SourceAliases.TryGetValue(key, out var mapped)) expanded.AddRange(mapped);
            else expanded.Add(key);
        }
        return expanded.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Only the CJK Unified Ideographs block U+4E00 to U+9FFF counts, so kana, Hangul and
    /// full-width punctuation alone do not make text CJK.
    /// </summary>
    private static bool ContainsCjk(string text) =>
        text.Any(c => c >= '\u4e00' && c <= '\u9fff');

    /// <summary>
    /// Items are ordered by their best score over the original query and every expansion variant.
    /// Ties keep the incoming order through the index tiebreak.
    /// </summary>
    private static List<CitationResult> RankByRelevance(
        List<CitationResult> results,
        string query,
        List<string> expandedQueries)
    {
        if (results.Count <= 1) return results;
        var queries = new List<string> { query };
        queries.AddRange(expandedQueries.Where(q => !string.IsNullOrWhiteSpace(q)));
        return results
            .Select((r, index) => new { Result = r, Index = index, Score = RelevanceScore(r, queries) })
            .OrderByDescending(x => x.Score)
            .ThenBy(x => x.Index)
            .Select(x => x.Result)
            .ToList();
    }

    /// <summary>
    /// Scores are 0.7 times the fraction of query units found in the title, plus 0.3 times the
    /// fraction found in title-plus-abstract, plus 0.2 when the title contains the query text
    /// verbatim. The maximum over all queries is returned, and 1.2 is the top possible value.
    /// </summary>
    private static double RelevanceScore(CitationResult r, List<string> queries)
    {
        var title = (r.Title ?? "").ToLowerInvariant();
        var body = title + " " + (r.Abstract ?? "").ToLowerInvariant();
        double best = 0;
        foreach (var query in queries)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0) continue;
            if (ContainsCjk(q))
            {
                // CJK queries are scored on character bigrams of their ideographs only. For
                // example, 深度学习 gives 深度, 度学 and 学习; a title holding all three scores 0.7 + 0.3 +
                // 0.2 = 1.2.
                var chars = new string(q.Where(c => c >= '一' && c <= '鿿').ToArray());
                // A query with a single ideograph has no bigram and contributes nothing.
                if (chars.Length < 2) continue;
                var grams = new HashSet<string>();
                for (var i = 0; i + 2 <= chars.Length; i++) grams.Add(chars.Substring(i, 2));
                if (grams.Count == 0) continue;
                var titleHits = grams.Count(g => title.Contains(g, StringComparison.Ordinal));
                var bodyHits = grams.Count(g => body.Contains(g, StringComparison.Ordinal));
                var score = 0.7 * titleHits / grams.Count + 0.3 * bodyHits / grams.Count;
                if (title.Contains(q, StringComparison.Ordinal)) score += 0.2;
                best = Math.Max(best, score);
                continue;
            }

            // Non-CJK queries use distinct lowercase terms of at least three characters. For
            // example, "graph neural network" with "graph" and "network" in the title scores
            // 0.7*2/3 + 0.3*2/3 ≈ 0.67, because the body includes the title.
            var terms = q.ToLowerInvariant()
                .Split(new[] { ' ', '\t', ',', '，', ';', '；', '、', '(', ')', '[', ']', '/', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(t => t.Length >= 3 && !QueryStopWords.Contains(t))
                .Distinct()
                .ToList();
            if (terms.Count == 0) continue;
            var titleHits2 = terms.Count(t => title.Contains(t, StringComparison.Ordinal));
            var bodyHits2 = terms.Count(t => body.Contains(t, StringComparison.Ordinal));
            var score2 = 0.7 * titleHits2 / terms.Count + 0.3 * bodyHits2 / terms.Count;
            if (title.Contains(q, StringComparison.Ordinal)) score2 += 0.2;
            best = Math.Max(best, score2);
        }
        return best;
    }

    /// <summary>
    /// Keeps only lowercase letters and digits, so "Deep-Learning: A Survey" becomes
    /// "deeplearningasurvey". Both the dedup key and the fuzzy match use this form.
    /// </summary>
    private static string NormalizeTitle(string? s) =>
        new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static bool IsSameCitation(CitationResult a, CitationResult b)
    {
        // When both items carry a DOI, the DOI alone decides, even if the titles match.
        if (!string.IsNullOrWhiteSpace(a.Doi) && !string.IsNullOrWhiteSpace(b.Doi))
            return a.Doi.Trim().Equals(b.Doi.Trim(), StringComparison.OrdinalIgnoreCase);

        var na = NormalizeTitle(a.Title);
        var nb = NormalizeTitle(b.Title);
        // Normalised titles shorter than six characters are never fuzzy-matched. Differing years
        // rule out a match only when both years are present.
        if (na.Length < 6 || nb.Length < 6) return false;
        if (!string.IsNullOrWhiteSpace(a.Year) && !string.IsNullOrWhiteSpace(b.Year)
            && !a.Year.Equals(b.Year, StringComparison.OrdinalIgnoreCase)) return false;
        // 复用 Verify 的标题相似度，阈值更严格以防同名异义
        return CitationVerifyService.TitleSimilarity(a.Title ?? "", b.Title ?? "") >= 0.92;
    }

    /// <summary>
    /// Fills only blank fields of the kept item from the duplicate, so the first item's values win.
    /// The citation count is the exception: it takes the larger of the two.
    /// </summary>
    private static void MergeCitation(CitationResult target, CitationResult source)
    {
        if (string.IsNullOrWhiteSpace(target.Doi)) target.Doi = source.Doi;
        if (string.IsNullOrWhiteSpace(target.Journal)) target.Journal = source.Journal;
        if (string.IsNullOrWhiteSpace(target.VolumePages)) target.VolumePages = source.VolumePages;
        if (string.IsNullOrWhiteSpace(target.Url)) target.Url = source.Url;
        if (string.IsNullOrWhiteSpace(target.Abstract)) target.Abstract = source.Abstract;
        if (string.IsNullOrWhiteSpace(target.Year)) target.Year = source.Year;
        if (target.Authors.Count == 0 && source.Authors.Count > 0) target.Authors = source.Authors;
        if (source.CitedByCount > target.CitedByCount) target.CitedByCount = source.CitedByCount;
        if (string.IsNullOrWhiteSpace(target.Source)) target.Source = source.Source;
    }

    /// <summary>
    /// Null or empty input gives "". A longer string is cut to max characters plus an ellipsis, so
    /// the output can be max+1 characters long.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max] + "…";

    /// <summary>
    /// Accepts a JSON integer that fits in Int32 or a string that int.TryParse accepts. Anything
    /// else, such as 20.5 or "abc", returns null so the caller's default applies.
    /// </summary>
    private static int? GetInt(Dictionary<string, JsonElement> args, string key)
    {
        if (!args.TryGetValue(key, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Number && el.TryGetInt32(out var v)) return v;
        if (el.ValueKind == JsonValueKind.String && int.TryParse(el.GetString(), out var v2)) return v2;
        return null;
    }

    /// <summary>
    /// Accepts JSON booleans or strings that bool.TryParse accepts, such as "true" or "False".
    /// Values like "1" return null, so fetch_abstract then falls back to true.
    /// </summary>
    private static bool? GetBool(Dictionary<string, JsonElement> args, string key)
    {
        if (!args.TryGetValue(key, out var el)) return null;
        if (el.ValueKind is JsonValueKind.True or JsonValueKind.False) return el.GetBoolean();
        if (el.ValueKind == JsonValueKind.String && bool.TryParse(el.GetString(), out var v)) return v;
        return null;
    }
}
