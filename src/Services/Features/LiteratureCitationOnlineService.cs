/*
 * Looks up a paper online by DOI or title and collects its references, the works that cite it, and
 * related works into one OnlineCitationBundle. FetchAsync tries OpenAlex first and uses Semantic
 * Scholar only when OpenAlex yields nothing. Each source first resolves the paper to its own
 * identifier, then issues list queries, and every JSON record is mapped to an OnlineCitationItem
 * by a source-specific converter. Both sources share one static HttpClient and one static result
 * cache keyed by normalized DOI or title, so all instances of the service see the same cached
 * bundles.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 开放学术图谱查询服务（OpenAlex + Semantic Scholar）。
    /// 用于为文献提供互联网参考文献 / 被引用文献补充。
    /// </summary>
    public sealed class LiteratureCitationOnlineService
    {
        /// <summary>
        /// Shared by every instance and every request; the 18-second timeout surfaces as an
        /// exception that FetchAsync swallows.
        /// </summary>
        private static readonly HttpClient _http = CreateHttpClient();
        /// <summary>
        /// Static and case-insensitive, so DOIs differing only in letter case share an entry; each
        /// value carries its own UTC expiry, checked on read rather than evicted.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime Expires, OnlineCitationBundle Value)> _cache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upper bounds on references, citing works and related works kept per bundle; MaxCitations
        /// also becomes the page size of the single citing-works query.
        /// </summary>
        private const int MaxRefs = 80;
        private const int MaxCitations = 60;
        private const int MaxRelated = 30;

        private static HttpClient CreateHttpClient()
        {
            // Pooled connections are recycled every two minutes and at most eight run in parallel
            // per host.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer = 8
            };
            // The socket handler is wrapped by ScholarApiBase, so every request passes through
            // that handler before reaching the network.
            var client = new HttpClient(new Citation.ScholarApiBase(handler))
            {
                Timeout = TimeSpan.FromSeconds(18)
            };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "AcademicPaperAssistant/1.0 (mailto:support@example.com)");
            return client;
        }

        public async Task<OnlineCitationBundle?> FetchAsync(KnowledgeItem item, CancellationToken ct = default)
        {
            // A paper can only be looked up with a DOI or a title of at least six characters;
            // otherwise null is returned without any request.
            if (item == null) return null;

            var doi = NormalizeDoi(item.Doi);
            var title = (item.Title ?? "").Trim();
            if (doi.Length == 0 && title.Length < 6) return null;

            var cacheKey = doi.Length > 0 ? "doi:" + doi : "title:" + NormalizeTitle(title);
            if (_cache.TryGetValue(cacheKey, out var cached) && cached.Expires > DateTime.UtcNow)
                return cached.Value;

            OnlineCitationBundle? result = null;
            try
            {
                // OpenAlex is queried first; Semantic Scholar replaces its result only if it
                // actually found something, so an empty OpenAlex bundle survives when both come
                // back empty.
                result = await FetchOpenAlexAsync(doi, title, ct);
                if (result == null || !result.HasAny)
                {
                    var s2 = await FetchSemanticScholarAsync(doi, title, ct);
                    if (s2 != null && s2.HasAny)
                        result = s2;
                }
            }
            catch
            {
            }

            // Only bundles with data are cached, so a miss is retried on the next call instead of
            // being remembered for six hours.
            if (result != null && result.HasAny)
            {
                _cache[cacheKey] = (DateTime.UtcNow.AddHours(6), result);
                // Instead of evicting single entries, the whole cache is emptied once it grows
                // past 256 entries.
                if (_cache.Count > 256) _cache.Clear();
            }

            return result;
        }

        private async Task<OnlineCitationBundle?> FetchOpenAlexAsync(string doi, string title, CancellationToken ct)
        {
            // Returns null when neither the DOI lookup nor the title search produced a matching
            // work.
            JsonElement? work = await ResolveOpenAlexWorkAsync(doi, title, ct);
            if (work == null) return null;

            // The work id is needed for the citing-works filter, so a record without a usable "W…"
            // id gives no bundle.
            var workId = OpenAlexId(GetString(work.Value, "id"));
            if (workId.Length == 0) return null;

            var bundle = new OnlineCitationBundle
            {
                Source = "OpenAlex",
                ResolvedTitle = GetString(work.Value, "title"),
                ResolvedDoi = NormalizeDoi(GetString(work.Value, "doi"))
            };

            // Reference ids are capped at 80 before fetching; works OpenAlex cannot return are
            // simply absent, so the final count may be lower.
            var refIds = GetStringArray(work.Value, "referenced_works")
                .Select(OpenAlexId)
                .Where(x => x.Length > 0)
                .Take(MaxRefs)
                .ToList();
            foreach (var w in await FetchOpenAlexWorksAsync(refIds, ct))
                bundle.References.Add(ToOnlineItem(w));

            foreach (var w in await FetchOpenAlexCitingAsync(workId, ct))
                bundle.Citations.Add(ToOnlineItem(w));

            var related = GetStringArray(work.Value, "related_works")
                .Select(OpenAlexId)
                .Where(x => x.Length > 0)
                .Take(MaxRelated)
                .ToList();
            foreach (var w in await FetchOpenAlexWorksAsync(related, ct))
                bundle.Related.Add(ToOnlineItem(w));

            return bundle;
        }

        private async Task<JsonElement?> ResolveOpenAlexWorkAsync(string doi, string title, CancellationToken ct)
        {
            if (doi.Length > 0)
            {
                // OpenAlex accepts a full doi.org URL as a work key; a non-success reply (e.g. an
                // unknown DOI) gives null and falls through to the title search.
                var w = await GetJsonAsync($"https://api.openalex.org/works/https://doi.org/{Uri.EscapeDataString(doi)}", ct);
                if (w != null) return w;
            }

            // Reached when there was no DOI or the DOI lookup failed, so the title rule from
            // FetchAsync is checked again here.
            if (title.Length < 6) return null;
            var search = await GetJsonAsync($"https://api.openalex.org/works?search={Uri.EscapeDataString(title)}&per_page=5&select=id,doi,title,publication_year,authorships,cited_by_count,referenced_works,related_works,primary_location,abstract_inverted_index", ct);
            // The comparison with true also covers a null response, where the conditional access
            // yields null.
            if (search?.TryGetProperty("results", out var results) != true) return null;

            var want = NormalizeTitle(title);
            foreach (var cand in results.EnumerateArray())
            {
                var t = NormalizeTitle(GetString(cand, "title"));
                if (t.Length == 0) continue;
                // Among the first five search hits, the first whose normalized title equals,
                // contains or is contained in the wanted title is accepted.
                if (t == want || t.Contains(want) || want.Contains(t))
                    return cand;
            }
            return null;
        }

        private async Task<List<JsonElement>> FetchOpenAlexWorksAsync(List<string> ids, CancellationToken ct)
        {
            var list = new List<JsonElement>();
            // The id filter is sent in batches of 50, so 80 reference ids cost two requests (50
            // and 30) and an empty list costs none.
            foreach (var chunk in ids.Chunk(50))
            {
                var filter = "openalex_id:" + string.Join("|", chunk);
                var json = await GetJsonAsync($"https://api.openalex.org/works?filter={Uri.EscapeDataString(filter)}&per_page=50&select=id,doi,title,publication_year,authorships,cited_by_count,primary_location,abstract_inverted_index", ct);
                if (json?.TryGetProperty("results", out var results) != true) continue;
                // Each element is cloned so it stays usable independently of the response it came
                // from.
                list.AddRange(results.EnumerateArray().Select(x => x.Clone()));
            }
            return list;
        }

        private async Task<List<JsonElement>> FetchOpenAlexCitingAsync(string workId, CancellationToken ct)
        {
            var list = new List<JsonElement>();
            var json = await GetJsonAsync($"https://api.openalex.org/works?filter=cites:{Uri.EscapeDataString(workId)}&per_page={MaxCitations}&select=id,doi,title,publication_year,authorships,cited_by_count,primary_location,abstract_inverted_index", ct);
            if (json?.TryGetProperty("results", out var results) != true) return list;
            list.AddRange(results.EnumerateArray().Select(x => x.Clone()));
            return list;
        }

        private static OnlineCitationItem ToOnlineItem(JsonElement work)
        {
            var oaId = OpenAlexId(GetString(work, "id"));
            var doi = NormalizeDoi(GetString(work, "doi"));
            // At most six non-empty author names are joined with commas; authorships without an
            // author object are dropped.
            var authors = work.TryGetProperty("authorships", out var az)
                ? string.Join(", ", az.EnumerateArray().Select(a => a.TryGetProperty("author", out var au) ? GetString(au, "display_name") : "")
                    .Where(x => !string.IsNullOrWhiteSpace(x)).Take(6))
                : "";
            var venue = work.TryGetProperty("primary_location", out var pl) && pl.ValueKind == JsonValueKind.Object
                ? GetString(pl, "source", "display_name")
                : "";
            var year = work.TryGetProperty("publication_year", out var y) && y.ValueKind == JsonValueKind.Number
                ? y.GetInt32().ToString()
                : "";
            var cited = work.TryGetProperty("cited_by_count", out var c) && c.ValueKind == JsonValueKind.Number
                ? c.GetInt32() : 0;
            var title = GetString(work, "title");
            // The DOI is preferred for the identifier so the same paper gets the same id from
            // either source; without a DOI it falls back to the OpenAlex id.
            var stableId = doi.Length > 0 ? "doi:" + doi : "oa:" + oaId;

            return new OnlineCitationItem(
                stableId,
                title,
                authors,
                year,
                doi,
                venue,
                cited,
                oaId.Length > 0 ? "https://openalex.org/" + oaId : "",
                AbstractFromOpenAlex(work));
        }

        /// <summary>
        /// Rebuilds abstract text from OpenAlex's word-to-positions index.
        /// </summary>
        private static string AbstractFromOpenAlex(JsonElement work)
        {
            if (!work.TryGetProperty("abstract_inverted_index", out var inv) || inv.ValueKind != JsonValueKind.Object)
                return "";

            // Sorting by position restores word order, e.g. {"deep":[0],"learning":[1,3],"is":[2]}
            // gives "deep learning is learning"; if two words claim one position, the later one
            // wins.
            var arr = new SortedDictionary<int, string>();
            foreach (var prop in inv.EnumerateObject())
            {
                if (prop.Value.ValueKind != JsonValueKind.Array) continue;
                foreach (var pos in prop.Value.EnumerateArray())
                {
                    if (pos.ValueKind == JsonValueKind.Number)
                        arr[pos.GetInt32()] = prop.Name;
                }
            }
            return string.Join(" ", arr.Values);
        }

        private async Task<OnlineCitationBundle?> FetchSemanticScholarAsync(string doi, string title, CancellationToken ct)
        {
            JsonElement? paper = null;
            if (doi.Length > 0)
            {
                // Semantic Scholar calls retry once on HTTP 429, unlike the OpenAlex calls.
                paper = await GetJsonAsync($"https://api.semanticscholar.org/graph/v1/paper/DOI:{Uri.EscapeDataString(doi)}?fields=paperId,title,year,authors,externalIds,citationCount,venue", ct, retry429: true);
            }

            if (paper == null && title.Length >= 6)
            {
                // Unlike the OpenAlex path, the first search hit is taken without comparing
                // titles.
                var search = await GetJsonAsync($"https://api.semanticscholar.org/graph/v1/paper/search?query={Uri.EscapeDataString(title)}&limit=3&fields=paperId,title,year,authors,externalIds,citationCount,venue", ct, retry429: true);
                if (search?.TryGetProperty("data", out var arr) == true && arr.GetArrayLength() > 0)
                    paper = arr[0].Clone();
            }

            if (paper == null) return null;
            var paperId = GetString(paper.Value, "paperId");
            if (paperId.Length == 0) return null;

            var bundle = new OnlineCitationBundle
            {
                Source = "Semantic Scholar",
                ResolvedTitle = GetString(paper.Value, "title"),
                ResolvedDoi = NormalizeDoi(GetString(paper.Value, "externalIds", "DOI"))
            };

            foreach (var item in await FetchS2ListAsync(paperId, "references", MaxRefs, ct))
                bundle.References.Add(item);
            foreach (var item in await FetchS2ListAsync(paperId, "citations", MaxCitations, ct))
                bundle.Citations.Add(item);

            // Recommendations form the related list; the response is also capped with Take in case
            // more than the requested limit come back.
            var rec = await GetJsonAsync($"https://api.semanticscholar.org/recommendations/v1/papers/forpaper/{paperId}?limit={MaxRelated}&fields=paperId,title,year,authors,externalIds,citationCount,venue", ct, retry429: true);
            if (rec?.TryGetProperty("recommendedPapers", out var recArr) == true)
            {
                foreach (var p in recArr.EnumerateArray().Take(MaxRelated))
                    bundle.Related.Add(ToOnlineItemS2(p));
            }

            return bundle;
        }

        /// <summary>
        /// Shared by the references and citations endpoints, which differ only in the kind path
        /// segment.
        /// </summary>
        private async Task<List<OnlineCitationItem>> FetchS2ListAsync(string paperId, string kind, int limit, CancellationToken ct)
        {
            var list = new List<OnlineCitationItem>();
            var json = await GetJsonAsync($"https://api.semanticscholar.org/graph/v1/paper/{paperId}/{kind}?limit={limit}&fields=paperId,title,year,authors,externalIds,citationCount,venue,abstract", ct, retry429: true);
            if (json?.TryGetProperty("data", out var data) != true) return list;

            foreach (var row in data.EnumerateArray())
            {
                JsonElement paper;
                // Each row wraps the paper in citedPaper or citingPaper depending on the endpoint;
                // a row with neither key is treated as the paper itself.
                if (row.TryGetProperty("citedPaper", out var cp))
                    paper = cp;
                else if (row.TryGetProperty("citingPaper", out var ci))
                    paper = ci;
                else
                    paper = row;

                var item = ToOnlineItemS2(paper);
                // Rows without a title are dropped here, though recommendation items are added
                // without this check.
                if (item.Title.Length > 0) list.Add(item);
            }
            return list;
        }

        private static OnlineCitationItem ToOnlineItemS2(JsonElement paper)
        {
            var paperId = GetString(paper, "paperId");
            var doi = NormalizeDoi(GetString(paper, "externalIds", "DOI"));
            var authors = paper.TryGetProperty("authors", out var az)
                ? string.Join(", ", az.EnumerateArray().Select(a => GetString(a, "name")).Where(x => !string.IsNullOrWhiteSpace(x)).Take(6))
                : "";
            var year = paper.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetInt32().ToString() : "";
            var cited = paper.TryGetProperty("citationCount", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            var title = GetString(paper, "title");
            // Same identifier scheme as the OpenAlex converter, with the "s2:" prefix when no DOI
            // is known.
            var stableId = doi.Length > 0 ? "doi:" + doi : "s2:" + paperId;

            return new OnlineCitationItem(
                stableId,
                title,
                authors,
                year,
                doi,
                GetString(paper, "venue"),
                cited,
                paperId.Length > 0 ? "https://www.semanticscholar.org/paper/" + paperId : "",
                GetString(paper, "abstract"));
        }

        /// <summary>
        /// Any non-success status yields null rather than an exception; transport failures and
        /// timeouts still throw to the caller.
        /// </summary>
        private static async Task<JsonElement?> GetJsonAsync(string url, CancellationToken ct, bool retry429 = false)
        {
            using var resp = await _http.GetAsync(url, ct);
            if (resp.StatusCode == HttpStatusCode.TooManyRequests && retry429)
            {
                // A single retry after a 1.2-second pause; its result is final, and the delay
                // honours cancellation.
                await Task.Delay(1200, ct);
                using var retry = await _http.GetAsync(url, ct);
                if (!retry.IsSuccessStatusCode) return null;
                return await ParseJsonAsync(retry, ct);
            }
            if (!resp.IsSuccessStatusCode) return null;
            return await ParseJsonAsync(resp, ct);
        }

        private static async Task<JsonElement?> ParseJsonAsync(HttpResponseMessage resp, CancellationToken ct)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            if (string.IsNullOrWhiteSpace(body)) return null;
            using var doc = JsonDocument.Parse(body);
            // The root is cloned so the returned element stays valid after the document is
            // disposed at the end of this method.
            return doc.RootElement.Clone();
        }

        /// <summary>
        /// With nested set, reads e[name][nested], e.g. ("source", "display_name"); a missing or
        /// non-object parent, or a JSON null, gives "".
        /// </summary>
        private static string GetString(JsonElement e, string name, string? nested = null)
        {
            if (!e.TryGetProperty(name, out var v)) return "";
            if (nested != null)
            {
                if (v.ValueKind != JsonValueKind.Object) return "";
                return v.TryGetProperty(nested, out var n) ? n.GetString() ?? "" : "";
            }
            return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }

        private static List<string> GetStringArray(JsonElement e, string name)
        {
            if (!e.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
                return new List<string>();
            // Empty strings are removed so callers only see real values.
            return v.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToList();
        }

        private static string OpenAlexId(string idOrUrl)
        {
            var s = (idOrUrl ?? "").Trim().TrimEnd('/');
            if (s.Length == 0) return "";
            var last = s.LastIndexOf('/');
            var id = last < 0 ? s : s[(last + 1)..];
            return id.StartsWith("W", StringComparison.OrdinalIgnoreCase) ? id : "";
        }

        private static string NormalizeDoi(string doi)
        {
            return (doi ?? "").Trim()
                .Replace("https://doi.org/", "", StringComparison.OrdinalIgnoreCase)
                .Replace("http://doi.org/", "", StringComparison.OrdinalIgnoreCase)
                .Replace("doi:", "", StringComparison.OrdinalIgnoreCase)
                .Trim();
        }

        /// <summary>
        /// Lowercases and keeps only letters and digits, e.g. "Deep Learning: A Review" becomes
        /// "deeplearningareview", so punctuation and spacing do not affect matching or cache keys.
        /// </summary>
        private static string NormalizeTitle(string title)
        {
            return new string((title ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
