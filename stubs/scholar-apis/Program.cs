// Stand-in for the scholarly search APIs that AcademicPaperAssistant calls: OpenAlex, Crossref, arXiv,
// Semantic Scholar, CORE, Europe PMC, PubMed (E-utilities) and DBLP. It searches the works in works.json
// beside it and answers in each API's own JSON (or Atom/XML) shape, for the fields the program reads.
// The program reaches it through AP_SCHOLAR_API_BASE=http://127.0.0.1:<port>, which turns
// https://api.openalex.org/works?... into http://127.0.0.1:<port>/api.openalex.org/works?...
// Start: dotnet run --project stubs/scholar-apis -- --urls http://127.0.0.1:5199
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var works = JsonSerializer.Deserialize<List<Work>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "works.json")),
    new JsonSerializerOptions { PropertyNameCaseInsensitive = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;

var app = WebApplication.CreateBuilder(args).Build();
app.MapGet("/{**rest}", (HttpContext ctx) =>
{
    // Kestrel leaves %2F encoded in the path, so a DOI escaped into one segment stays one segment.
    var raw = ctx.Request.Path.Value ?? "/";
    int slash = raw.IndexOf('/', 1);
    string host = slash < 0 ? raw[1..] : raw[1..slash];
    string path = slash < 0 ? "" : Uri.UnescapeDataString(raw[(slash + 1)..]);
    var q = ctx.Request.Query;
    // Every size parameter is clamped to 0–100, and a non-number falls back to the default, while
    // OpenAlex allows per_page up to 200 and Crossref allows rows up to 1000; paging parameters
    // such as offset, cursor, start or retstart are never read, so each request gets only the
    // first page.
    int Limit(string key, int def) => int.TryParse(q[key], out var n) ? Math.Clamp(n, 0, 100) : def;

    switch (host)
    {
        case "api.openalex.org":
            if (path.StartsWith("works/"))
            {
                var key = path[6..];
                // Only a doi.org/ key or a bare or URL-form work id is recognised, while OpenAlex
                // also resolves keys such as doi:10..., which this code cuts down to their last
                // path segment.
                var w = key.Contains("doi.org/") ? ByDoi(key[(key.IndexOf("doi.org/") + 8)..]) : works.FirstOrDefault(x => x.Id == OaId(key));
                return w == null ? NotFound() : Json(OpenAlex(w));
            }
            if (path != "works") break;
            string filter = q["filter"].ToString();
            var oa = filter.StartsWith("openalex_id:") ? filter[12..].Split('|').Select(OaId).Select(id => works.FirstOrDefault(x => x.Id == id)).OfType<Work>()
                : filter.StartsWith("cites:") ? works.Where(x => x.References.Contains(OaId(filter[6..])))
                : Search(q["search"].ToString(), _ => true);
            var list = oa.Take(Limit("per_page", 25)).ToList();
            // Here meta.count is the number of works on this page, while OpenAlex reports the
            // total number of matches.
            return Json(new JsonObject { ["meta"] = new JsonObject { ["count"] = list.Count }, ["results"] = Arr(list.Select(OpenAlex)) });

        case "api.crossref.org":
            if (path.StartsWith("works/"))
            {
                var w = ByDoi(path[6..]);
                return w == null ? Results.Text("Resource not found.", statusCode: 404) : Json(new JsonObject { ["status"] = "ok", ["message"] = Crossref(w) });
            }
            if (path != "works") break;
            var items = Search(q["query"].ToString(), x => x.Doi != "").Take(Limit("rows", 20)).Select(Crossref);
            return Json(new JsonObject { ["status"] = "ok", ["message"] = new JsonObject { ["items"] = Arr(items) } });

        case "export.arxiv.org":
            if (path != "api/query") break;
            XNamespace atom = "http://www.w3.org/2005/Atom";
            var feed = new XElement(atom + "feed", new XElement(atom + "title", "arXiv Query"),
                Search(Regex.Replace(q["search_query"].ToString(), @"\b(all|ti|abs|au):", " "), x => x.Arxiv != "")
                    .Take(Limit("max_results", 10))
                    .Select(w => new XElement(atom + "entry",
                        new XElement(atom + "id", $"http://arxiv.org/abs/{w.Arxiv}v1"),
                        new XElement(atom + "published", $"{w.ArxivPublished}T00:00:00Z"),
                        new XElement(atom + "title", w.Title),
                        new XElement(atom + "summary", w.Abstract),
                        w.Authors.Select(a => new XElement(atom + "author", new XElement(atom + "name", a))))));
            return Results.Text(feed.ToString(), "application/atom+xml");

        case "api.semanticscholar.org":
            if (path == "graph/v1/paper/search")
                return Json(new JsonObject { ["data"] = Arr(Search(q["query"].ToString(), _ => true).Take(Limit("limit", 10)).Select(S2)) });
            var m = Regex.Match(path, @"^graph/v1/paper/(.+?)(?:/(references|citations))?$");
            var rec = Regex.Match(path, @"^recommendations/v1/papers/forpaper/(.+)$");
            if (rec.Success)
            {
                var w = works.FirstOrDefault(x => x.Id == rec.Groups[1].Value);
                return w == null ? NotFound() : Json(new JsonObject { ["recommendedPapers"] = Arr(Related(w).Take(Limit("limit", 30)).Select(S2)) });
            }
            if (!m.Success) break;
            var id = m.Groups[1].Value;
            // Only DOI: and plain paper ids are resolved, while Semantic Scholar also accepts ids
            // such as ARXIV:, PMID: or CorpusId:, which give a 404 here.
            var paper = id.StartsWith("DOI:", StringComparison.OrdinalIgnoreCase) ? ByDoi(id[4..]) : works.FirstOrDefault(x => x.Id == id);
            if (paper == null) return NotFound();
            if (m.Groups[2].Value == "references")
                return Json(new JsonObject { ["data"] = Arr(paper.References.Select(r => works.FirstOrDefault(x => x.Id == r)).OfType<Work>()
                    .Take(Limit("limit", 100)).Select(r => new JsonObject { ["citedPaper"] = S2(r) })) });
            if (m.Groups[2].Value == "citations")
                return Json(new JsonObject { ["data"] = Arr(works.Where(x => x.References.Contains(paper.Id))
                    .Take(Limit("limit", 100)).Select(c => new JsonObject { ["citingPaper"] = S2(c) })) });
            return Json(S2(paper));

        case "api.core.ac.uk":
            if (path != "v3/search/works") break;
            // Any Bearer value passes and the key itself is never checked, unlike CORE, which
            // rejects unknown keys.
            if (!ctx.Request.Headers.Authorization.ToString().StartsWith("Bearer "))
                return Results.Json(new { message = "Missing API key" }, statusCode: 401);
            var core = Search(q["q"].ToString(), _ => true).Take(Limit("limit", 10)).Select(w => new JsonObject
            {
                ["id"] = w.Id, ["title"] = w.Title, ["yearPublished"] = w.Year, ["doi"] = w.Doi == "" ? null : w.Doi,
                ["abstract"] = w.Abstract, ["authors"] = Arr(w.Authors.Select(a => new JsonObject { ["name"] = a })),
            });
            return Json(new JsonObject { ["results"] = Arr(core) });

        case "www.ebi.ac.uk":
            if (path != "europepmc/webservices/rest/search") break;
            var epmc = Search(q["query"].ToString(), x => x.Pmid != "").Take(Limit("pageSize", 25)).Select(w => new JsonObject
            {
                ["id"] = w.Pmid, ["source"] = "MED", ["pmid"] = w.Pmid, ["doi"] = w.Doi, ["title"] = w.Title,
                ["authorString"] = string.Join(", ", w.Authors.Select(Initials)) + ".", ["journalTitle"] = w.Venue,
                ["pubYear"] = w.Year.ToString(), ["citedByCount"] = w.CitedBy,
            });
            return Json(new JsonObject { ["resultList"] = new JsonObject { ["result"] = Arr(epmc) } });

        case "eutils.ncbi.nlm.nih.gov":
            bool json = q["retmode"] == "json";
            if (path == "entrez/eutils/esearch.fcgi")
            {
                var ids = Search(q["term"].ToString(), x => x.Pmid != "").Take(Limit("retmax", 20)).Select(w => w.Pmid).ToList();
                // Count is the number of ids returned, capped by retmax, while PubMed's Count is
                // the total number of matching records.
                return json
                    ? Json(new JsonObject { ["esearchresult"] = new JsonObject { ["count"] = ids.Count.ToString(), ["idlist"] = Arr(ids.Select(i => JsonValue.Create(i))) } })
                    : Results.Text(new XElement("eSearchResult", new XElement("Count", ids.Count), new XElement("IdList", ids.Select(i => new XElement("Id", i)))).ToString(), "text/xml");
            }
            if (path != "entrez/eutils/esummary.fcgi") break;
            var found = q["id"].ToString().Split(',').Select(i => works.FirstOrDefault(x => x.Pmid != "" && x.Pmid == i)).OfType<Work>().ToList();
            if (!json)
                return Results.Text(new XElement("eSummaryResult", found.Select(w => new XElement("DocSum", new XElement("Id", w.Pmid),
                    new XElement("Item", new XAttribute("Name", "PubDate"), w.Year),
                    new XElement("Item", new XAttribute("Name", "Source"), w.Venue),
                    new XElement("Item", new XAttribute("Name", "AuthorList"), w.Authors.Select(a => new XElement("Item", new XAttribute("Name", "Author"), Initials(a)))),
                    new XElement("Item", new XAttribute("Name", "Title"), w.Title)))).ToString(), "text/xml");
            var result = new JsonObject { ["uids"] = Arr(found.Select(w => JsonValue.Create(w.Pmid))) };
            foreach (var w in found)
                result[w.Pmid] = new JsonObject
                {
                    ["uid"] = w.Pmid, ["title"] = w.Title, ["source"] = w.Venue, ["pubdate"] = w.Year.ToString(),
                    ["elocationid"] = w.Doi == "" ? "" : "doi: " + w.Doi,
                    ["authors"] = Arr(w.Authors.Select(a => new JsonObject { ["name"] = Initials(a), ["authtype"] = "Author" })),
                };
            return Json(new JsonObject { ["result"] = result });

        case "dblp.org":
            if (path != "search/publ/api") break;
            var hits = Search(q["q"].ToString(), x => x.Dblp).Take(Limit("h", 30)).Select(w =>
            {
                var authors = w.Authors.Select(a => (JsonNode)new JsonObject { ["text"] = a }).ToList();
                var info = new JsonObject
                {
                    // DBLP gives a single author as an object, several as an array.
                    ["authors"] = new JsonObject { ["author"] = authors.Count == 1 ? authors[0] : new JsonArray(authors.ToArray()) },
                    ["title"] = w.Title + ".", ["venue"] = w.Venue, ["year"] = w.Year.ToString(),
                    ["url"] = $"https://dblp.org/rec/{w.Id}",
                };
                if (w.Doi != "") info["doi"] = w.Doi;
                return new JsonObject { ["info"] = info };
            });
            return Json(new JsonObject { ["result"] = new JsonObject { ["hits"] = new JsonObject { ["hit"] = Arr(hits) } } });
    }
    return NotFound();
});
app.Run();

// Matching: the share of the query's words (CJK characters count one each) found among a work's
// title, abstract, authors and venue words; a work needs at least 60 %. Best first, then by citations.
IEnumerable<Work> Search(string query, Func<Work, bool> inSource)
{
    var terms = Words(query).Where(t => !Stop.Contains(t)).Distinct().ToList();
    if (terms.Count == 0) return Enumerable.Empty<Work>();
    return works.Where(inSource)
        .Select(w => (w, score: terms.Count(Words($"{w.Title} {w.Abstract} {string.Join(" ", w.Authors)} {w.Venue}").ToHashSet().Contains) / (double)terms.Count))
        .Where(x => x.score >= 0.6)
        .OrderByDescending(x => x.score).ThenByDescending(x => x.w.CitedBy)
        .Select(x => x.w).ToList();
}

static IEnumerable<string> Words(string s) =>
    Regex.Matches(s.ToLowerInvariant(), @"[\u4e00-\u9fff]|[a-z0-9]+").Select(m => m.Value);

Work? ByDoi(string doi) => doi.Trim() == "" ? null : works.FirstOrDefault(w => w.Doi.Equals(doi.Trim(), StringComparison.OrdinalIgnoreCase));

IEnumerable<Work> Related(Work w) =>
    works.Where(x => x != w && (x.References.Intersect(w.References).Any() || x.References.Contains(w.Id) || w.References.Contains(x.Id)));

static string OaId(string s) => s.Trim().Split('/').Last();

static string Initials(string name)
{
    var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    return parts[^1] + " " + string.Concat(parts[..^1].Select(p => p[0]));
}

JsonObject OpenAlex(Work w)
{
    var index = new JsonObject();
    var words = w.Abstract.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    for (int i = 0; i < words.Length; i++)
    {
        if (index[words[i]] is not JsonArray at) index[words[i]] = at = new JsonArray();
        at.Add(i);
    }
    return new JsonObject
    {
        ["id"] = "https://openalex.org/" + w.Id,
        ["doi"] = w.Doi == "" ? null : "https://doi.org/" + w.Doi,
        ["title"] = w.Title, ["display_name"] = w.Title,
        ["publication_year"] = w.Year, ["cited_by_count"] = w.CitedBy,
        ["primary_location"] = new JsonObject { ["source"] = new JsonObject { ["display_name"] = w.Venue } },
        ["biblio"] = new JsonObject { ["volume"] = Null(w.Volume), ["issue"] = Null(w.Issue), ["first_page"] = Null(w.FirstPage), ["last_page"] = Null(w.LastPage) },
        ["authorships"] = Arr(w.Authors.Select(a => new JsonObject { ["author"] = new JsonObject { ["display_name"] = a } })),
        ["abstract_inverted_index"] = index,
        ["referenced_works"] = Arr(w.References.Select(r => JsonValue.Create("https://openalex.org/" + r))),
        ["related_works"] = Arr(Related(w).Select(r => JsonValue.Create("https://openalex.org/" + r.Id))),
    };
}

static JsonObject Crossref(Work w)
{
    var parts = new JsonObject { ["date-parts"] = new JsonArray(new JsonArray(w.Year)) };
    var item = new JsonObject
    {
        ["DOI"] = w.Doi, ["URL"] = "https://doi.org/" + w.Doi, ["title"] = new JsonArray(w.Title),
        ["container-title"] = new JsonArray(w.Venue), ["is-referenced-by-count"] = w.CitedBy,
        ["published-print"] = parts, ["published"] = parts.DeepClone(),
        ["author"] = Arr(w.Authors.Select(a => new JsonObject { ["given"] = a.Contains(' ') ? a[..a.LastIndexOf(' ')] : "", ["family"] = a.Split(' ')[^1] })),
    };
    if (w.Volume != "") item["volume"] = w.Volume;
    if (w.Issue != "") item["issue"] = w.Issue;
    if (w.FirstPage != "") item["page"] = w.LastPage == "" ? w.FirstPage : $"{w.FirstPage}-{w.LastPage}";
    return item;
}

static JsonObject S2(Work w) => new()
{
    ["paperId"] = w.Id, ["title"] = w.Title, ["year"] = w.Year, ["citationCount"] = w.CitedBy,
    ["abstract"] = w.Abstract, ["venue"] = w.Venue, ["url"] = "https://www.semanticscholar.org/paper/" + w.Id,
    ["journal"] = new JsonObject { ["name"] = w.Venue, ["volume"] = Null(w.Volume) },
    ["externalIds"] = new JsonObject { ["DOI"] = Null(w.Doi), ["ArXiv"] = Null(w.Arxiv), ["PubMed"] = Null(w.Pmid) },
    ["authors"] = Arr(w.Authors.Select(a => new JsonObject { ["name"] = a })),
    ["openAccessPdf"] = null,
};

static string? Null(string s) => s == "" ? null : s;
static JsonArray Arr(IEnumerable<JsonNode?> nodes) => new(nodes.ToArray());
static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
static IResult NotFound() => Results.Json(new { error = "Not found" }, statusCode: 404);

partial class Program
{
    static readonly HashSet<string> Stop = new() { "a", "an", "the", "of", "for", "and", "in", "on", "with", "to", "is", "by", "via", "from" };
}

record Work
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public List<string> Authors { get; init; } = new();
    public int Year { get; init; }
    public string Venue { get; init; } = "";
    public string Volume { get; init; } = "";
    public string Issue { get; init; } = "";
    public string FirstPage { get; init; } = "";
    public string LastPage { get; init; } = "";
    public string Doi { get; init; } = "";
    public string Arxiv { get; init; } = "";
    public string ArxivPublished { get; init; } = "";
    public string Pmid { get; init; } = "";
    public bool Dblp { get; init; }
    public int CitedBy { get; init; }
    public string Abstract { get; init; } = "";
    public List<string> References { get; init; } = new();
}
