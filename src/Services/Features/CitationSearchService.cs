/*
 * Runs a literature search across several scholarly sources in parallel and renders the hits as
 * Markdown, with one citation string per hit. ExecuteAsync reads the query, format, topK and
 * optional source names from either a dictionary or positional arguments. It calls
 * MultiSourceSearchWithStatusAsync, which starts one timed task per selected searcher and merges
 * the results sorted by citation count. International searchers call public HTTP APIs through one
 * static HttpClient; the Chinese sources go through an external MCP tool call and are normalized
 * into the same CitationResult shape. Most searchers swallow their errors and return what they
 * collected, while arXiv and Semantic Scholar rethrow, so their failures show up in the per-source
 * status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 文献检索服务 — 真实 API 多源检索 + 中文引用生成
    /// 国际：8 源（OpenAlex/arXiv/CrossRef/S2/PubMed/DBLP/CORE/Europe PMC）
    /// 中文：CNKI/万方/维普 通过 MCP 协议获取
    /// 引用：GB/T 7714 / APA / MLA 格式输出
    /// </summary>
    public class CitationSearchService : IFeatureService
    {
        public string FeatureId => "citation_search";

        /// <summary>并行检索共享的 HttpClient，暴露给策略层使用</summary>
        public static HttpClient SharedHttpClient => _http;

        // ★ 共享 HttpClient，避免高频创建/销毁耗尽端口；启用连接池
        private static readonly HttpClient _http = CreateSearchHttpClient();

        /// <summary>
        /// Runs once, from the static field initializer, so every searcher shares one handler and
        /// its connection pool.
        /// </summary>
        private static HttpClient CreateSearchHttpClient()
        {
            // Pooled connections are recycled after two minutes, so the pool does not stay bound
            // to one resolved address indefinitely. At most 10 connections are opened per host;
            // further concurrent requests to that host wait for a free one.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 10,
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                    {
                        // 证书有错误时一律拒绝并记录
                        if (errors == System.Net.Security.SslPolicyErrors.None)
                            return true;
                        // Any policy error, such as a name mismatch or an untrusted chain, is
                        // logged and then fails the TLS handshake. The request then throws, and
                        // the calling searcher's catch decides whether that failure is swallowed
                        // or reported in the source status.
                        LoggerService.LogError("citation_search_ssl", new InvalidOperationException($"SSL 证书验证失败: {errors}"));
                        return false;
                    }
                }
            };
            // The socket handler is passed into Citation.ScholarApiBase, and the client sends
            // every request through that wrapper.
            var client = new HttpClient(new Citation.ScholarApiBase(handler));
            // The timeout is per request, not per search. PubMed makes two sequential requests, so
            // it can take up to twice this long, and Semantic Scholar can add a retry plus a
            // delay.
            client.Timeout = TimeSpan.FromSeconds(20);
            // Set once on the shared client, so every request from every searcher carries the same
            // User-Agent.
            client.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent", "AcademicPaperAssistant/1.0 (mailto:support@example.com)");
            // Returned client is stored in _http and exposed unchanged through SharedHttpClient.
            return client;
        }

        /// <summary>学术来源白名单</summary>
        private static readonly HashSet<string> AcademicDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "semanticscholar.org", "api.semanticscholar.org", "arxiv.org", "export.arxiv.org",
            "pubmed.ncbi.nlm.nih.gov", "eutils.ncbi.nlm.nih.gov", "doi.org", "dx.doi.org",
            "crossref.org", "api.crossref.org", "openalex.org", "api.openalex.org",
            "core.ac.uk", "api.core.ac.uk", "europepmc.org", "ebi.ac.uk",
            "dblp.org", "cnki.net", "wanfangdata.com.cn", "cqvip.com"
        };

        /// <summary>
        /// Parses the arguments, rejects an empty query, runs the multi-source search and trims the
        /// merged list to topK. It saves that list, then builds both a Markdown report and a
        /// structured data object from the same ordered results.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object?[] parameters)
        {
            // Any exception not handled inside the searchers, such as a bad positional topK,
            // becomes a failed ServiceResult carrying the message and the exception.
            try
            {
                // Defaults apply when an argument is absent: GB/T format and 5 results.
                string format = "gb", query;
                int topK = 5;
                // Null means no source filter, so every entry in the source map is queried.
                string[]? sources = null;

                // 统一 Dictionary 解析：兼容字符串和强类型
                if (parameters.Length > 0 && parameters[0] is System.Collections.Generic.Dictionary<string, object?> dict)
                {
                    // Dictionary path: a missing query becomes empty and is rejected below. A
                    // missing format becomes "gb", and a missing or unparseable topK becomes 5.
                    query = GetDictString(dict, "query") ?? "";
                    format = GetDictString(dict, "format") ?? "gb";
                    topK = GetDictInt(dict, "topK", 5);
                    sources = GetDictStringArray(dict, "sources");
                }
                else
                {
                    // Positional path expects [query, format, topK, sources]. A null first or
                    // second element falls back to "" and "gb".
                    query = parameters.Length > 0 ? parameters[0]?.ToString() ?? "" : "";
                    format = parameters.Length > 1 ? parameters[1]?.ToString() ?? "gb" : "gb";
                    // Convert.ToInt32 throws on a non-numeric value, and the outer catch turns
                    // that into a failure result.
                    topK = parameters.Length > 2 ? Convert.ToInt32(parameters[2]) : 5;
                    // Only a real string[] is accepted; any other collection type yields null,
                    // which means all sources.
                    sources = parameters.Length > 3 ? parameters[3] as string[] : null;
                }

                // A whitespace-only query is rejected before any network request is made.
                if (string.IsNullOrWhiteSpace(query))
                    return ServiceResult.Fail("检索词不能为空");

                // Every source receives the same topK, so the merged list can hold up to topK hits
                // per source. For example, topK 5 with eight sources returning 5 each gives up to
                // 40 hits sorted by citation count, and the check below keeps the 5 most cited.
                var allResults = await MultiSourceSearchAsync(query, topK, sources);

                // ★ 输出截断值守：多源拼接可能超预期，兜底截断到 topK
                if (allResults.Count > topK)
                    allResults = allResults.Take(topK).ToList();

                // ★ 持久化检索结果，供「插入引用」功能后续使用
                try { CitationSearchStore.Save(allResults, query); }
                catch (Exception) { /* 持久化失败不中断主流程 */ }

                // Saving happens after truncation, so the stored list has the same entries in the
                // same order as the numbered items printed below.
                var formatted = allResults.Select(r =>
                {
                    // The format is lower-cased before matching, so "APA" and "apa" both select
                    // ToAPA. Any unrecognized value, including "gb", falls through to the GB/T
                    // form.
                    string citation = format.ToLower() switch
                    {
                        "apa" => r.ToAPA(),
                        "mla" => r.ToMLA(),
                        _ => r.ToGBT()
                    };

                    // The field is named abstract_ because abstract is a C# keyword. These objects
                    // feed both the Markdown loop and the data payload.
                    return new
                    {
                        title = r.Title, authors = r.Authors, year = r.Year,
                        journal = r.Journal, doi = r.Doi, url = r.Url,
                        abstract_ = r.Abstract, source = r.Source,
                        citedByCount = r.CitedByCount, citation
                    };
                }).ToList();

                // ★ 展示的数据源 = 调用方指定，否则为代码默认列表
                var effectiveSources = (sources != null && sources.Length > 0)
                    ? sources
                    : new[] { "OpenAlex", "arXiv", "CrossRef", "Semantic Scholar", "CORE", "EuropePMC", "PubMed", "DBLP" };

                // Markdown 格式输出（多源检索结果）
                var sb = new StringBuilder();
                // The query is embedded verbatim inside quotes in the Markdown heading.
                sb.AppendLine($"## 文献检索: \"{query}\"");
                // The count is taken after truncation. The source list shows what was requested,
                // or the fixed default list, not which sources actually returned hits.
                sb.AppendLine($"共 {formatted.Count} 条，来源: {string.Join(", ", effectiveSources)}");
                sb.AppendLine();

                // Entries are numbered from 1 in merged order, which is descending citation count.
                for (int i = 0; i < formatted.Count; i++)
                {
                    // Each entry renders title, authors, year, source and citation count, followed
                    // by the optional fields only when they are non-blank.
                    var r = formatted[i];
                    sb.AppendLine($"### [{i + 1}] {r.title}");
                    // Authors are joined with commas. A Europe PMC hit holds its whole author
                    // string as a single entry, so it prints as one item.
                    sb.AppendLine($"- 作者: {string.Join(", ", r.authors)}");
                    // Year and citation count print as-is, even when a source left them empty or
                    // unset.
                    sb.AppendLine($"- 年份: {r.year} | 来源: {r.source} | 引用: {r.citedByCount}");
                    if (!string.IsNullOrWhiteSpace(r.journal))
                        sb.AppendLine($"- 期刊: {r.journal}");
                    if (!string.IsNullOrWhiteSpace(r.doi))
                        sb.AppendLine($"- DOI: {r.doi}");
                    if (!string.IsNullOrWhiteSpace(r.abstract_))
                    {
                        // Long abstracts are shortened for display only. A 450-character abstract
                        // prints its first 300 characters plus "…", while the data payload keeps
                        // the full text.
                        string abstractPreview = r.abstract_.Length > 300
                            ? r.abstract_.Substring(0, 300) + "…"
                            : r.abstract_;
                        sb.AppendLine($"- 摘要: {abstractPreview}");
                    }
                    // The citation string is the one chosen by the format switch above.
                    sb.AppendLine($"- 引用格式: {r.citation}");
                    // A blank line separates entries; the last one is removed by TrimEnd before
                    // returning.
                    sb.AppendLine();
                }

                // With no results, the header still reports a count of 0 and this hint is appended
                // after it.
                if (allResults.Count == 0)
                    sb.AppendLine("未找到匹配文献，建议调整关键词重试。");

                // TrimEnd strips the trailing blank line. The data object carries the parsed
                // arguments, the post-truncation count, the displayed source list and the
                // formatted entries.
                return ServiceResult.Ok(sb.ToString().TrimEnd(), new { query, format, totalResults = allResults.Count, sources = effectiveSources, results = formatted });
            }
            catch (Exception ex) { return ServiceResult.Fail("检索失败: " + ex.Message, ex); }
        }

        /// <summary>
        /// Convenience wrapper that runs the status-tracking search and discards the per-source
        /// statuses.
        /// </summary>
        public static async Task<List<CitationResult>> MultiSourceSearchAsync(string query, int topK = 10, string[]? sources = null)
        {
            // Statuses are dropped here; callers that need timings or error text use
            // MultiSourceSearchWithStatusAsync directly.
            var (results, _) = await MultiSourceSearchWithStatusAsync(query, topK, sources);
            return results;
        }

        /// <summary>
        /// 多源并行检索，带每源状态（耗时/数量/失败原因），供检索面板展示"哪个库命中了、哪个超时失败"。
        /// 中文库（CNKI/万方/维普）经 MCP bridge；其余为国际 API。
        /// </summary>
        public static async Task<(List<CitationResult> Results, List<SourceSearchStatus> Statuses)>
            MultiSourceSearchWithStatusAsync(string query, int topK = 10, string[]? sources = null)
        {
            // 数据源 = 国际 API + 中文 MCP 库（CNKI/Wanfang/CQVIP 通过 MCP 协议获取）
            var sourceMap = new Dictionary<string, Func<string, int, Task<List<CitationResult>>>>(StringComparer.OrdinalIgnoreCase)
            {
                ["OpenAlex"] = SearchOpenAlexAsync,
                ["arXiv"] = SearchArXivAsync,
                ["CrossRef"] = SearchCrossRefAsync,
                ["SemanticScholar"] = SearchSemanticScholarAsync,
                ["CORE"] = SearchCoreAsync,
                ["EuropePMC"] = SearchEuropePmcAsync,
                ["PubMed"] = SearchPubMedAsync,
                ["DBLP"] = SearchDblpAsync,
                ["CNKI"] = SearchCnkiAsync,
                ["Wanfang"] = SearchWanfangAsync,
                ["CQVIP"] = SearchCqvipAsync,
            };

            // Requested names are matched case-insensitively against the map keys, and unknown
            // names are ignored. For example, ["arxiv", "Foo"] queries only arXiv; if nothing
            // matches, no tasks run and both lists come back empty. Select is lazy, so the
            // searches actually start when ToArray runs below.
            var tasks = (sources != null && sources.Length > 0
                ? sourceMap.Where(kv => sources.Contains(kv.Key, StringComparer.OrdinalIgnoreCase)).ToList()
                : sourceMap.ToList())
                .Select(async kv =>
                {
                    // Each source has its own stopwatch, so ElapsedMs measures that source alone,
                    // not the whole batch.
                    var sw = Stopwatch.StartNew();
                    try
                    {
                        // Every searcher gets the same query and topK. The Chinese searchers cap
                        // the count further themselves.
                        var items = await kv.Value(query, topK);
                        sw.Stop();
                        // Success is recorded whenever the searcher returns. A searcher that
                        // swallowed its own error and returned an empty list still shows Success
                        // with Count 0.
                        var status = new SourceSearchStatus(kv.Key, Success: true, Count: items.Count,
                            ElapsedMs: sw.ElapsedMilliseconds, Error: null);
                        // The tuple pairs the status with the items so both can be split apart
                        // after WhenAll.
                        return (status, Items: items);
                    }
                    catch (Exception ex)
                    {
                        // A thrown exception becomes a failed status carrying its message. Because
                        // every task catches its own errors, WhenAll below never faults and one
                        // failing source cannot hide the others.
                        sw.Stop();
                        var status = new SourceSearchStatus(kv.Key, Success: false, Count: 0,
                            ElapsedMs: sw.ElapsedMilliseconds, Error: ex.Message);
                        // A failed source contributes an empty list, so the flattening step below
                        // needs no null check.
                        return (status, Items: new List<CitationResult>());
                    }
                });

            // Waits for every selected source, so total latency is set by the slowest one, bounded
            // by the client timeout plus any retry delay.
            var done = await Task.WhenAll(tasks.ToArray());
            // Hits are flattened in task order, then sorted by descending citation count.
            // OrderByDescending is stable, so hits with equal counts keep their flattened order.
            var merged = done
                .SelectMany(x => x.Items)
                .OrderByDescending(r => r.CitedByCount)
                .ToList();
            // Statuses come out in the same order as the tasks, one per queried source.
            var statuses = done.Select(x => x.status).ToList();
            return (merged, statuses);
        }

        /// <summary>
        /// 单源检索的状态/耗时/失败原因
        /// </summary>
        public sealed record SourceSearchStatus(
            string Source,
            bool Success,
            int Count,
            long ElapsedMs,
            string? Error
        );

        // ===== OpenAlex =====
        /// <summary>
        /// OpenAlex 检索
        /// • 从 biblio 对象解析卷期页填入 VolumePages
        /// </summary>
        public static async Task<List<CitationResult>> SearchOpenAlexAsync(string query, int topK = 10)
        {
            // Hits are appended as they are parsed. If parsing throws partway through, the catch
            // returns the hits gathered so far.
            var results = new List<CitationResult>();
            try
            {
                // per_page limits OpenAlex to topK works, and the query is URL-escaped.
                var url = $"https://api.openalex.org/works?search={Uri.EscapeDataString(query)}&per_page={topK}";
                var response = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(response);
                // A response without a results array yields an empty list rather than an error.
                if (!doc.RootElement.TryGetProperty("results", out var arr)) return results;

                foreach (var item in arr.EnumerateArray())
                {
                    var r = new CitationResult { Source = "OpenAlex" };

                    if (item.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                    // The resolver prefix is removed, so Doi holds the bare identifier like the
                    // other sources.
                    if (item.TryGetProperty("doi", out var d))
                        r.Doi = d.GetString()?.Replace("https://doi.org/", "") ?? "";
                    // GetInt32 throws when the year is null or non-numeric. The outer catch then
                    // ends the loop and returns the hits parsed before this one.
                    if (item.TryGetProperty("publication_year", out var y))
                        r.Year = y.GetInt32().ToString();
                    if (item.TryGetProperty("cited_by_count", out var c)) r.CitedByCount = c.GetInt32();
                    // The journal name is read only when both primary_location and its source are
                    // JSON objects, because either can be absent or null.
                    if (item.TryGetProperty("primary_location", out var pl)
                        && pl.ValueKind == JsonValueKind.Object
                        && pl.TryGetProperty("source", out var s)
                        && s.ValueKind == JsonValueKind.Object
                        && s.TryGetProperty("display_name", out var jn))
                        r.Journal = jn.GetString() ?? "";
                    // biblio may be an object or an array; VolumePagesFromOpenAlex handles both.
                    if (item.TryGetProperty("biblio", out var biblio))
                        r.VolumePages = VolumePagesFromOpenAlex(biblio);

                    // Author names are added in the order of the authorships array.
                    if (item.TryGetProperty("authorships", out var auth))
                        foreach (var a in auth.EnumerateArray())
                            if (a.TryGetProperty("author", out var au) && au.TryGetProperty("display_name", out var dn))
                                r.Authors.Add(dn.GetString() ?? "");

                    results.Add(r);
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Reached both on normal completion and after a swallowed error, so an empty list can
            // mean no hits or a failed request.
            return results;
        }

        // ===== arXiv =====
        public static async Task<List<CitationResult>> SearchArXivAsync(string query, int topK = 10)
        {
            // Unlike most searchers, errors here propagate, so the caller records a failed status
            // with the message.
            var results = new List<CitationResult>();
            try
            {
                // The request uses plain http and searches all fields; the response is an Atom
                // feed, not JSON.
                var url = $"http://export.arxiv.org/api/query?search_query=all:{Uri.EscapeDataString(query)}&start=0&max_results={topK}";
                using var response = await _http.GetAsync(url);
                // A non-success status becomes an HttpRequestException with the code and reason,
                // which the catch rethrows.
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException($"arXiv HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                }
                // The body is read only after the status check has passed.
                var xmlStr = await response.Content.ReadAsStringAsync();

                var doc = XDocument.Parse(xmlStr);
                // Every element lookup must use the Atom namespace; without it, entry, title and
                // the other elements would not be found.
                XNamespace atom = "http://www.w3.org/2005/Atom";

                foreach (var entry in doc.Descendants(atom + "entry"))
                {
                    var r = new CitationResult { Source = "arXiv" };
                    // Missing title or summary elements become empty strings, and surrounding
                    // whitespace is trimmed.
                    r.Title = entry.Element(atom + "title")?.Value.Trim() ?? "";
                    r.Abstract = entry.Element(atom + "summary")?.Value.Trim() ?? "";
                    // The entry id element is used as the result URL.
                    r.Url = entry.Element(atom + "id")?.Value.Trim() ?? "";

                    // The year is the first four characters of the published timestamp, taken only
                    // when at least four characters are present.
                    var published = entry.Element(atom + "published")?.Value;
                    if (!string.IsNullOrEmpty(published) && published.Length >= 4)
                        r.Year = published.Substring(0, 4);

                    // Authors with an empty or missing name element are skipped.
                    foreach (var author in entry.Elements(atom + "author"))
                    {
                        var name = author.Element(atom + "name")?.Value.Trim();
                        if (!string.IsNullOrEmpty(name)) r.Authors.Add(name);
                    }
                    // arXiv entries set no journal, DOI or citation count here.
                    results.Add(r);
                }
            }
            catch (Exception) { throw; }
            // Reached only on success, because the catch above rethrows.
            return results;
        }

        // ===== CrossRef =====
        /// <summary>
        /// CrossRef 检索：
        /// 提取卷(期)页（volume/issue/page）到 CitationResult.VolumePages，
        /// 年份优先 published-print，降级 published-online。
        /// </summary>
        public static async Task<List<CitationResult>> SearchCrossRefAsync(string query, int topK = 10)
        {
            // Errors are swallowed, so a failed CrossRef request shows up as a successful source
            // with zero hits.
            var results = new List<CitationResult>();
            try
            {
                // rows limits the result count to topK.
                var url = $"https://api.crossref.org/works?query={Uri.EscapeDataString(query)}&rows={topK}";
                var response = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(response);
                // Results are nested under message.items; if either level is missing, the result
                // is an empty list.
                if (!doc.RootElement.TryGetProperty("message", out var msg)) return results;
                if (!msg.TryGetProperty("items", out var items)) return results;

                foreach (var item in items.EnumerateArray())
                {
                    var r = new CitationResult { Source = "CrossRef" };
                    // CrossRef returns title as an array, so only its first element is used, and
                    // only when the array is non-empty.
                    if (item.TryGetProperty("title", out var t) && t.GetArrayLength() > 0)
                        r.Title = t[0].GetString() ?? "";
                    // CrossRef DOIs come back without a resolver prefix, so no stripping is
                    // needed.
                    if (item.TryGetProperty("DOI", out var d)) r.Doi = d.GetString() ?? "";
                    if (item.TryGetProperty("URL", out var u)) r.Url = u.GetString() ?? "";
                    // is-referenced-by-count is the citation count used for sorting after the
                    // merge.
                    if (item.TryGetProperty("is-referenced-by-count", out var c)) r.CitedByCount = c.GetInt32();
                    if (item.TryGetProperty("container-title", out var ct) && ct.GetArrayLength() > 0)
                        r.Journal = ct[0].GetString() ?? "";

                    // Volume, issue and page fields sit directly on the item, which is the layout
                    // VolumePagesFromCrossRef reads.
                    r.VolumePages = VolumePagesFromCrossRef(item);

                    // 年份：优先 published-print（出版刊年），降级 published-online
                    if (item.TryGetProperty("published-print", out var pp)
                        && pp.TryGetProperty("date-parts", out var dp))
                    {
                        // date-parts is an array of arrays, and the first entry of the first inner
                        // array is the year. NormalizeYear turns that value into a four-digit year
                        // or an empty string.
                        var first = dp.EnumerateArray().FirstOrDefault();
                        if (first.ValueKind == JsonValueKind.Array && first.GetArrayLength() > 0)
                            r.Year = NormalizeYear(first[0].ToString());
                    }
                    // The online date is consulted only when the print date gave no usable year.
                    if (string.IsNullOrWhiteSpace(r.Year)
                        && item.TryGetProperty("published-online", out var po)
                        && po.TryGetProperty("date-parts", out var dpo))
                    {
                        var first = dpo.EnumerateArray().FirstOrDefault();
                        if (first.ValueKind == JsonValueKind.Array && first.GetArrayLength() > 0)
                            r.Year = NormalizeYear(first[0].ToString());
                    }

                    if (item.TryGetProperty("author", out var auth))
                        foreach (var a in auth.EnumerateArray())
                        {
                            // A missing given or family name becomes empty, and Trim removes the
                            // leftover space. An author entry with neither name still adds an
                            // empty string.
                            var given = a.TryGetProperty("given", out var gn) ? gn.GetString() : "";
                            var family = a.TryGetProperty("family", out var fn) ? fn.GetString() : "";
                            r.Authors.Add($"{given} {family}".Trim());
                        }

                    // Items with no title are still added, with an empty title.
                    results.Add(r);
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Reached on completion or after a swallowed error.
            return results;
        }

        // ===== Semantic Scholar =====
        public static async Task<List<CitationResult>> SearchSemanticScholarAsync(string query, int topK = 10)
        {
            // The fields parameter limits the response to exactly the properties that
            // ParseSemanticScholar reads.
            var url = $"https://api.semanticscholar.org/graph/v1/paper/search?query={Uri.EscapeDataString(query)}&limit={topK}&fields=title,authors,year,journal,externalIds,citationCount,abstract";
            // Errors here propagate to the caller, so rate limits and HTTP failures appear in the
            // source status.
            try
            {
                using var response = await _http.GetAsync(url);
                // On a 429 the search waits 1.2 seconds and retries exactly once; a second failure
                // of any kind throws.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    // 无 API key 的全局限流，退避后重试一次
                    await Task.Delay(1200);
                    // The retry reuses the same URL and has its own response disposal scope.
                    using var retry = await _http.GetAsync(url);
                    if (!retry.IsSuccessStatusCode)
                        throw new HttpRequestException($"Semantic Scholar HTTP {(int)retry.StatusCode} {retry.ReasonPhrase}（无 API key 时限流）");
                    return ParseSemanticScholar(await retry.Content.ReadAsStringAsync());
                }
                // Any other non-success status throws with its code and reason.
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Semantic Scholar HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                return ParseSemanticScholar(await response.Content.ReadAsStringAsync());
            }
            catch (Exception) { throw; }
        }

        /// <summary>
        /// Parse errors are swallowed here, so malformed JSON yields an empty or partial list
        /// rather than a failed status.
        /// </summary>
        private static List<CitationResult> ParseSemanticScholar(string json)
        {
            var results = new List<CitationResult>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Hits are read from the data array; without it the result is empty.
                if (!doc.RootElement.TryGetProperty("data", out var arr)) return results;
                foreach (var item in arr.EnumerateArray())
                {
                    var r = new CitationResult { Source = "SemanticScholar" };
                    if (item.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                    // The year, citationCount and abstract fields can be JSON null, so each is
                    // checked before being read.
                    if (item.TryGetProperty("year", out var y) && y.ValueKind != JsonValueKind.Null) r.Year = y.GetInt32().ToString();
                    if (item.TryGetProperty("citationCount", out var c) && c.ValueKind != JsonValueKind.Null) r.CitedByCount = c.GetInt32();
                    if (item.TryGetProperty("abstract", out var a) && a.ValueKind != JsonValueKind.Null) r.Abstract = a.GetString() ?? "";
                    // The journal can be null, or an object without a name; both cases leave
                    // Journal empty.
                    if (item.TryGetProperty("journal", out var j) && j.ValueKind != JsonValueKind.Null)
                        r.Journal = j.TryGetProperty("name", out var jn) ? jn.GetString() ?? "" : "";
                    // A DOI is taken only from externalIds.DOI, when present.
                    if (item.TryGetProperty("externalIds", out var ex) && ex.TryGetProperty("DOI", out var doi))
                        r.Doi = doi.GetString() ?? "";
                    if (item.TryGetProperty("authors", out var auth))
                        foreach (var ae in auth.EnumerateArray())
                            if (ae.TryGetProperty("name", out var an)) r.Authors.Add(an.GetString() ?? "");
                    results.Add(r);
                }
            }
            catch (Exception) { /* 解析失败返回已收集结果 */ }
            // Returns whatever was parsed before any error.
            return results;
        }

        // ===== CORE API =====
        private static string? _coreApiKey;
        /// <summary>
        /// The flag is set after the first lookup even if it threw, so the configuration is read at
        /// most once per process. Later calls return the cached value, including null.
        /// </summary>
        private static bool _coreApiKeyLoaded = false;

        private static async Task<string?> GetCoreApiKeyAsync()
        {
            if (!_coreApiKeyLoaded)
            {
                // A lookup failure leaves _coreApiKey null, which makes the search skip CORE.
                try { _coreApiKey = await ConfigService.GetConfigValueAsync<string>("core_api_key"); }
                catch (Exception) { /* 未配置 API key，返回空 */ }
                _coreApiKeyLoaded = true;
            }
            return _coreApiKey;
        }

        /// <summary>
        /// CORE 开放获取搜索
        /// 需要配置项 "core_api_key"
        /// </summary>
        public static async Task<List<CitationResult>> SearchCoreAsync(string query, int topK = 10)
        {
            // With no key configured, CORE returns an empty list without sending a request, and
            // its status shows success with zero hits.
            var results = new List<CitationResult>();
            try
            {
                var apiKey = await GetCoreApiKeyAsync();
                if (string.IsNullOrEmpty(apiKey)) return results;

                var url = $"https://api.core.ac.uk/v3/search/works?q={Uri.EscapeDataString(query)}&limit={topK}";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The bearer token is added to this request only, not to the shared client's
                // default headers, so other hosts never receive it.
                request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {apiKey}");

                // The status code is not checked here; a body without a results array gives an
                // empty list, and a non-JSON body throws into the catch.
                var response = await _http.SendAsync(request);
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);

                // CORE results sit in a top-level results array.
                if (!doc.RootElement.TryGetProperty("results", out var arr)) return results;

                foreach (var item in arr.EnumerateArray())
                {
                    var r = new CitationResult { Source = "CORE" };
                    if (item.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                    // yearPublished can be null, so it is checked before GetInt32.
                    if (item.TryGetProperty("yearPublished", out var y) && y.ValueKind != JsonValueKind.Null)
                        r.Year = y.GetInt32().ToString();
                    if (item.TryGetProperty("doi", out var d)) r.Doi = d.GetString() ?? "";
                    if (item.TryGetProperty("abstract", out var ab)) r.Abstract = ab.GetString() ?? "";

                    // Authors are read from the name property of each author object.
                    if (item.TryGetProperty("authors", out var auth))
                        foreach (var ae in auth.EnumerateArray())
                            if (ae.TryGetProperty("name", out var an)) r.Authors.Add(an.GetString() ?? "");

                    // CORE hits set no journal or citation count here.
                    results.Add(r);
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Returns the hits gathered before any error.
            return results;
        }

        // ===== Europe PMC =====
        public static async Task<List<CitationResult>> SearchEuropePmcAsync(string query, int topK = 10)
        {
            var results = new List<CitationResult>();
            try
            {
                // resultType=core asks for full records; pageSize limits the count to topK.
                var url = $"https://www.ebi.ac.uk/europepmc/webservices/rest/search?query={Uri.EscapeDataString(query)}&resultType=core&pageSize={topK}&format=json";
                var response = await _http.GetStringAsync(url);
                using var doc = JsonDocument.Parse(response);
                // Hits are nested under resultList.result; a missing level yields an empty list.
                if (!doc.RootElement.TryGetProperty("resultList", out var rl)) return results;
                if (!rl.TryGetProperty("result", out var results_arr)) return results;

                foreach (var item in results_arr.EnumerateArray())
                {
                    var r = new CitationResult { Source = "EuropePMC" };
                    if (item.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                    if (item.TryGetProperty("doi", out var d)) r.Doi = d.GetString() ?? "";
                    if (item.TryGetProperty("journalTitle", out var j)) r.Journal = j.GetString() ?? "";
                    // pubYear is read as a string. If it is not a JSON string, GetString throws
                    // and the loop stops with partial results.
                    if (item.TryGetProperty("pubYear", out var y)) r.Year = y.GetString() ?? "";
                    if (item.TryGetProperty("citedByCount", out var c) && c.ValueKind != JsonValueKind.Null)
                        r.CitedByCount = c.GetInt32();
                    // The whole author string is stored as one Authors entry rather than split
                    // into names.
                    if (item.TryGetProperty("authorString", out var auth)) r.Authors.Add(auth.GetString() ?? "");
                    results.Add(r);
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Returns the hits gathered before any error.
            return results;
        }

        // ===== PubMed (NCBI E-utilities, 无需API key) =====
        public static async Task<List<CitationResult>> SearchPubMedAsync(string query, int topK = 10)
        {
            // Two-step search: esearch returns matching PubMed IDs, then esummary returns details
            // for those IDs.
            var results = new List<CitationResult>();
            try
            {
                // Step 1: esearch 获取 PMIDs
                var searchUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esearch.fcgi?db=pubmed&term={Uri.EscapeDataString(query)}&retmax={topK}&retmode=json";
                // retmax limits the ID list to topK; the query is URL-escaped.
                var searchResp = await _http.GetStringAsync(searchUrl);
                using var searchDoc = System.Text.Json.JsonDocument.Parse(searchResp);
                var esearch = searchDoc.RootElement;
                if (!esearch.TryGetProperty("esearchresult", out var er)) return results;
                if (!er.TryGetProperty("idlist", out var idList)) return results;

                var ids = new List<string>();
                foreach (var id in idList.EnumerateArray()) ids.Add(id.GetString() ?? "");
                // No IDs means no hits, so the second request is skipped.
                if (ids.Count == 0) return results;

                // Step 2: esummary 获取论文详情
                var summaryUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esummary.fcgi?db=pubmed&id={string.Join(",", ids)}&retmode=json";
                // All IDs go into one comma-separated request, so the details cost a single round
                // trip.
                var summaryResp = await _http.GetStringAsync(summaryUrl);
                using var sumDoc = System.Text.Json.JsonDocument.Parse(summaryResp);
                if (!sumDoc.RootElement.TryGetProperty("result", out var sumResult)) return results;

                // Iterating the ID list keeps esearch's order. IDs missing from the summary result
                // are skipped.
                foreach (var pmid in ids)
                {
                    if (sumResult.TryGetProperty(pmid, out var paper))
                    {
                        var r = new CitationResult { Source = "PubMed" };
                        if (paper.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                        if (paper.TryGetProperty("source", out var j)) r.Journal = j.GetString() ?? "";
                        if (paper.TryGetProperty("pubdate", out var d))
                        {
                            var dateStr = d.GetString() ?? "";
                            // The year is the first four characters of pubdate, when that string
                            // is long enough.
                            if (dateStr.Length >= 4) r.Year = dateStr.Substring(0, 4);
                        }
                        if (paper.TryGetProperty("elocationid", out var doiProp))
                        {
                            var loc = doiProp.GetString() ?? "";
                            // Only elocationid values beginning with "doi:" set a DOI; the prefix
                            // is removed and the rest trimmed. Other identifier forms are ignored.
                            if (loc.StartsWith("doi:")) r.Doi = loc[4..].Trim();
                        }
                        if (paper.TryGetProperty("authors", out var auth))
                            foreach (var a in auth.EnumerateArray())
                                if (a.TryGetProperty("name", out var an)) r.Authors.Add(an.GetString() ?? "");

                        results.Add(r);
                    }
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Returns the hits gathered before any error.
            return results;
        }

        // ===== 参数字典读取 =====

        /// <summary>读取字符串参数；兼容 JsonElement 与普通对象，缺失返回 null。</summary>
        private static string? GetDictString(Dictionary<string, object?> dict, string key)
        {
            // A missing key or null value yields null, which lets the caller apply its default.
            if (!dict.TryGetValue(key, out var v) || v == null) return null;
            if (v is JsonElement je)
                return je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString();
            return v.ToString();
        }

        /// <summary>读取整数参数；无法解析时返回默认值。</summary>
        private static int GetDictInt(Dictionary<string, object?> dict, string key, int def = 0)
        {
            // A missing key or null value returns the default.
            if (!dict.TryGetValue(key, out var v) || v == null) return def;
            if (v is JsonElement je)
            {
                // A JSON number is read directly. Other kinds are parsed from their text, so a
                // JSON string "8" gives 8, while "abc" gives the default.
                if (je.ValueKind == JsonValueKind.Number) return je.GetInt32();
                return int.TryParse(je.ToString(), out var n) ? n : def;
            }
            // Non-JSON values go through Convert, so a long 7 gives 7 and a double 2.6 rounds to
            // 3. Anything unconvertible returns the default.
            try { return Convert.ToInt32(v); }
            catch { return def; }
        }

        /// <summary>读取字符串数组参数；兼容 JSON 数组与 string[]。</summary>
        private static string[]? GetDictStringArray(Dictionary<string, object?> dict, string key)
        {
            // A missing key or null value yields null, which the caller treats as all sources.
            if (!dict.TryGetValue(key, out var v) || v == null) return null;
            if (v is JsonElement je && je.ValueKind == JsonValueKind.Array)
                return je.EnumerateArray().Select(x => x.GetString()!).ToArray();
            // A non-array value that is not a string[] yields null.
            return v as string[];
        }

        // ===== DBLP (无需API key) =====
        public static async Task<List<CitationResult>> SearchDblpAsync(string query, int topK = 10)
        {
            // Errors are swallowed, so a failed DBLP request appears as a successful source with
            // zero hits.
            var results = new List<CitationResult>();
            try
            {
                // h limits the hit count to topK, and format=json selects a JSON response.
                var url = $"https://dblp.org/search/publ/api?q={Uri.EscapeDataString(query)}&h={topK}&format=json";
                var response = await _http.GetStringAsync(url);
                using var doc = System.Text.Json.JsonDocument.Parse(response);
                var root = doc.RootElement;
                // Hits are nested under result.hits.hit; any missing level, as with zero hits,
                // yields an empty list.
                if (!root.TryGetProperty("result", out var result)) return results;
                if (!result.TryGetProperty("hits", out var hits)) return results;
                if (!hits.TryGetProperty("hit", out var hitArr)) return results;

                foreach (var item in hitArr.EnumerateArray())
                {
                    var r = new CitationResult { Source = "DBLP" };
                    // All fields sit under info. A hit without info is still added, with empty
                    // fields.
                    if (item.TryGetProperty("info", out var info))
                    {
                        if (info.TryGetProperty("title", out var t)) r.Title = t.GetString() ?? "";
                        if (info.TryGetProperty("year", out var y)) r.Year = y.GetString() ?? "";
                        if (info.TryGetProperty("doi", out var d)) r.Doi = d.GetString() ?? "";
                        if (info.TryGetProperty("url", out var u)) r.Url = u.GetString() ?? "";
                        if (info.TryGetProperty("authors", out var auths))
                        {
                            if (auths.TryGetProperty("author", out var auth))
                            {
                                // DBLP gives an array when there are several authors and a single
                                // object when there is one; both shapes are handled.
                                if (auth.ValueKind == System.Text.Json.JsonValueKind.Array)
                                {
                                    foreach (var a in auth.EnumerateArray())
                                        if (a.TryGetProperty("text", out var at)) r.Authors.Add(at.GetString() ?? "");
                                }
                                else if (auth.TryGetProperty("text", out var single)) r.Authors.Add(single.GetString() ?? "");
                            }
                        }
                    }
                    // DBLP hits set no citation count here.
                    results.Add(r);
                }
            }
            catch (Exception) { /* 静默降级：返回已收集结果 */ }
            // Returns the hits gathered before any error.
            return results;
        }

        // ============================================================
        // 中文文献库检索 (CNKI/Wanfang/CQVIP)
        // 统一走 MCP 协议 —— 复用 ExternalMcpManager 的连接与工具调用，
        // 响应由本服务做字段归一化
        // ============================================================

        /// <summary>CNKI 检索（经 MCP 工具 cnki_search）</summary>
        private static async Task<List<CitationResult>> SearchCnkiAsync(string query, int topK = 5)
            => await SearchChineseMCPAsync("cnki_search", "CNKI", query, topK);

        /// <summary>万方 检索（经 MCP 工具 wanfang_search）</summary>
        private static async Task<List<CitationResult>> SearchWanfangAsync(string query, int topK = 5)
            => await SearchChineseMCPAsync("wanfang_search", "Wanfang", query, topK);

        /// <summary>维普 检索（经 MCP 工具 cqvip_search）</summary>
        private static async Task<List<CitationResult>> SearchCqvipAsync(string query, int topK = 5)
            => await SearchChineseMCPAsync("cqvip_search", "CQVIP", query, topK);

        /// <summary>
        /// 通用中文文献库检索：通过 MCP 协议调用工具并解析 results 数组。
        /// 连接/调用失败时返回已收集的结果（不抛出异常）。
        /// </summary>
        private static async Task<List<CitationResult>> SearchChineseMCPAsync(
            string toolName, string sourceLabel, string query, int topK)
        {
            // Never throws. Any failure in the tool call or in parsing returns the hits collected
            // so far.
            var results = new List<CitationResult>();
            try
            {
                // The requested count is capped at 5, so topK 10 asks the tool for 5 and topK 3
                // asks for 3. The value 60 is passed as CallToolAsync's third argument.
                var resp = await ExternalMcpManager.Instance.CallToolAsync(toolName,
                    new Dictionary<string, object?> { ["query"] = query, ["max_results"] = Math.Min(topK, 5) }, 60);

                // An empty response, or one whose text contains a quoted error key anywhere, is
                // treated as no hits.
                if (string.IsNullOrWhiteSpace(resp) || resp.Contains("\"error\""))
                    return results;

                // Two response shapes are accepted: a top-level results array, or a content array
                // whose text items hold JSON with results.
                using var doc = System.Text.Json.JsonDocument.Parse(resp);
                System.Text.Json.JsonElement? arr = null;

                // bridge 返回 results 数组
                if (doc.RootElement.TryGetProperty("results", out var r0))
                    arr = r0;
                // 兼容内容包裹格式（由 CallToolAsync 的 ContentText 解码）
                else if (doc.RootElement.TryGetProperty("content", out var c0) && c0.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    // Content items are scanned in order, and the first text item whose inner JSON
                    // has a results array wins.
                    foreach (var item in c0.EnumerateArray())
                    {
                        if (item.TryGetProperty("text", out var tp))
                        {
                            try
                            {
                                using var doc2 = System.Text.Json.JsonDocument.Parse(tp.GetString() ?? "");
                                if (doc2.RootElement.TryGetProperty("results", out var r1))
                                {
                                    // Clone is needed because doc2 is disposed when its using
                                    // scope ends; without the copy, arr would refer to released
                                    // memory.
                                    arr = r1.Clone();
                                    break;
                                }
                            }
                            catch { /* 受控容错：内层 JSON 非法时跳过 */ }
                        }
                    }
                }

                // Neither response shape matched, so there are no hits.
                if (arr == null) return results;

                foreach (var item in arr.Value.EnumerateArray())
                {
                    // GetProp turns missing or non-scalar fields into empty strings.
                    // VolumePagesFromCrossRef is reused because these items use the same volume,
                    // issue and page names.
                    var r = new CitationResult
                    {
                        Source = sourceLabel,
                        Title = GetProp(item, "title"),
                        Journal = GetProp(item, "journal"),
                        Year = GetProp(item, "year"),
                        Doi = GetProp(item, "doi"),
                        VolumePages = VolumePagesFromCrossRef(item),
                        Url = GetProp(item, "url"),
                        Abstract = GetProp(item, "abstract"),
                    };
                    // The author string is split on ASCII and full-width commas and semicolons and
                    // then trimmed. For example, "张三，李四; Wang" becomes three names.
                    var authors = GetProp(item, "authors");
                    if (!string.IsNullOrWhiteSpace(authors))
                        r.Authors = authors.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                                           .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();

                    // Items without a title are dropped.
                    if (!string.IsNullOrWhiteSpace(r.Title)) results.Add(r);
                }
            }
            catch { /* 静默降级：返回已收集结果 */ }
            // Returns whatever was collected, which may be empty.
            return results;
        }

        // ===== 规范引用所需字段抽取 =====

        /// <summary>
        /// 从 MCP/JSON 元素读取字符串属性；缺失或  非字符串时返回空串。
        /// 数值字段（year/volume/page）一律转 string，便于统一归一化。
        /// </summary>
        private static string GetProp(System.Text.Json.JsonElement el, string name)
        {
            // A missing property yields an empty string.
            if (!el.TryGetProperty(name, out var v)) return "";
            // Strings yield their text and numbers their JSON text, so the number 12 becomes "12".
            // Booleans become "true" or "false", and objects, arrays and null become empty.
            return v.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => v.GetString() ?? "",
                System.Text.Json.JsonValueKind.Number => v.ToString(),
                System.Text.Json.JsonValueKind.True => "true",
                System.Text.Json.JsonValueKind.False => "false",
                _ => ""
            };
        }

        /// <summary>从出版日期文本提取四位年份（如 "2024-03"/"2024"）。</summary>
        private static string NormalizeYear(string raw)
        {
            // A null input is treated as empty.
            var trimmed = (raw ?? "").Trim();
            // The first four characters are used when they parse to a year from 1900 to 2100, so
            // "2019-05" gives "2019".
            if (trimmed.Length >= 4 && int.TryParse(trimmed.Substring(0, 4), out var y) && y is >= 1900 and <= 2100)
                return y.ToString();
            // Otherwise a standalone 19xx or 20xx anywhere in the text is used: "Spring 2019"
            // fails the prefix test but matches "2019". With no match, the result is empty.
            var m = Regex.Match(trimmed, @"\b(19|20)\d{2}\b");
            return m.Success ? m.Value : "";
        }

        /// <summary>
        /// 合成「卷(期), 页」：缺 volume 时只返回页码。
        /// 仅当有页码时生成。
        /// </summary>
        private static string VolumePagesFromCrossRef(System.Text.Json.JsonElement item)
        {
            // Values come through GetProp, so numeric JSON fields become strings as well.
            var volume = GetProp(item, "volume");
            var page = GetProp(item, "page");
            // Without a page range nothing is produced, even when volume and issue are present.
            if (string.IsNullOrWhiteSpace(page)) return "";
            var issue = GetProp(item, "issue");
            // The issue is shown only when a volume exists, so issue "3" with no volume is
            // dropped.
            var tail = string.IsNullOrWhiteSpace(volume) ? "" : volume + (string.IsNullOrWhiteSpace(issue) ? "" : $"({issue})");
            // Volume "12", issue "3" and page "45-67" give "12(3), 45-67"; with no volume, the
            // result is just "45-67".
            return string.IsNullOrEmpty(tail) ? page : tail + ", " + page;
        }

        /// <summary>
        /// 从 OpenAlex `biblio` 取 first_page / last_page 与 volume / issue，
        /// 回填到 VolumePages。
        /// </summary>
        private static string VolumePagesFromOpenAlex(System.Text.Json.JsonElement biblio)
        {
            // For an array, the first element that yields a non-empty value wins. For an object it
            // is read directly, and any other kind yields empty.
            if (biblio.ValueKind == System.Text.Json.JsonValueKind.Array)
                foreach (var item in biblio.EnumerateArray())
                {
                    var one = VolumePagesFromOpenAlexOne(item);
                    if (one.Length > 0) return one;
                }
            else if (biblio.ValueKind == System.Text.Json.JsonValueKind.Object)
                return VolumePagesFromOpenAlexOne(biblio);
            return "";
        }
        /// <summary>
        /// Reads one biblio object; the same page-then-volume rules apply as in the CrossRef
        /// variant.
        /// </summary>
        private static string VolumePagesFromOpenAlexOne(System.Text.Json.JsonElement b)
        {
            var first = GetProp(b, "first_page");
            var last = GetProp(b, "last_page");
            // A missing first page gives no pages. A missing last page, or one equal to the first,
            // gives just the first page: "45" and "67" become "45-67", while "45" and "45" become
            // "45".
            var pages = string.IsNullOrWhiteSpace(first) ? "" : string.IsNullOrWhiteSpace(last) || last == first ? first : first + "-" + last;
            if (pages.Length == 0) return "";
            var vol = GetProp(b, "volume");
            var issue = GetProp(b, "issue");
            // Volume "12" with an empty issue and pages "45-67" gives "12, 45-67"; with no volume,
            // only the page range is returned.
            return vol.Length == 0 ? pages : vol + (issue.Length == 0 ? "" : "(" + issue + ")") + ", " + pages;
        }
    }
}
