/*
 * Runs knowledge base jobs against the shared data directory through singleton services:
 * KnowledgeBaseService.Instance, the watch-folder service and the local HTTP API. They are called
 * in the same order as their UI callers. ImportLikePage repeats the page's import steps: parse,
 * title fallback, duplicate check, scope advice, then AddItem with page spans. WriteDocx and
 * WritePdf build the input files for it. Tests that need the model first save and register a
 * custom OpenAI-chat provider pointing at the fixture's server. State persists across tests, so
 * assertions look for each test's own items, and tests that change the watch configuration restore
 * it in finally.
 */
using System.Net;
using System.Text;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// Knowledge base jobs, driven through the services the knowledge base page, the watch folder
/// and the browser clipper call, on a temporary data directory.
/// </summary>
public class KnowledgeBaseTests : IClassFixture<AiServerFixture>
{
    /// <summary>
    /// The fixture's local server; its Open.BaseUrl becomes the base URL of the custom provider
    /// that the model-driven tests register.
    /// </summary>
    private readonly AiServerFixture _server;

    public KnowledgeBaseTests(AiServerFixture server) => _server = server;

    /// <summary>
    /// A process-wide singleton, so every test here writes into one store. Assertions therefore
    /// find their own items by id or title rather than by totals.
    /// </summary>
    private static readonly KnowledgeBaseService Kb = KnowledgeBaseService.Instance;

    /// <summary>
    /// Each call makes a new, uniquely named directory under the temp folder; nothing here deletes
    /// it afterwards.
    /// </summary>
    private static string NewDir() => Directory.CreateTempSubdirectory("ap-kb-files-").FullName;

    /// <summary>The page's import step for one file (KnowledgeBasePage.ImportFilesAsync).</summary>
    private static (DuplicateCheck Dup, KnowledgeItem? Item) ImportLikePage(string file)
    {
        var parser = new DocumentParser();
        var result = parser.Parse(file);
        // When the parser finds no title, the file name without its extension is used, e.g.
        // "quokka-notes.md" gives "quokka-notes".
        var title = string.IsNullOrWhiteSpace(result.Metadata.Title)
            ? Path.GetFileNameWithoutExtension(file) : result.Metadata.Title;
        // The duplicate check runs before anything is stored. An exact match returns (dup, null),
        // so callers tell a skipped import by the null item.
        var dup = Kb.CheckDuplicate(title, result.Content);
        if (dup.IsExact) return (dup, null);
        // The advised scope key is only used when HasSuggestion is true; otherwise GetScopeId gets
        // null.
        var advice = KnowledgeScopeAdvisor.Advise(result.Content, file);
        // The extension is lowercased before matching, so ".PDF" also gives Literature. Every
        // extension other than pdf and docx, such as .md, gives Concept.
        var type = Path.GetExtension(file).ToLower() switch
        {
            ".pdf" => KnowledgeType.Literature,
            ".docx" => KnowledgeType.Document,
            _ => KnowledgeType.Concept,
        };
        // The parser's page spans go in with the item, which is what lets its chunks carry page
        // numbers later.
        var item = Kb.AddItem(new KnowledgeItem
        {
            Title = title, Type = type, Content = result.Content, FilePath = file,
            ScopeId = Kb.GetScopeId(advice.HasSuggestion ? advice.ScopeKey : null),
        }, pageSpans: result.PageSpans);
        return (dup, item);
    }

    /// <summary>
    /// Builds a minimal package: one main part whose body holds one single-run paragraph per
    /// string. The using declaration disposes the document at the end of the method, which writes
    /// it to disk.
    /// </summary>
    private static void WriteDocx(string path, params string[] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body(paragraphs.Select(p => new Paragraph(new Run(new Text(p))))));
    }

    /// <summary>
    /// Writes one A4 page per string, each drawn at the same point in 12-point Helvetica, so page N
    /// of the file holds pages[N-1].
    /// </summary>
    private static void WritePdf(string path, params string[] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var text in pages)
        {
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            page.AddText(text, 12, new PdfPoint(40, 700), font);
        }
        // Build returns the whole PDF as a byte array, which is written in one call.
        File.WriteAllBytes(path, builder.Build());
    }

    [Fact]
    public void Import_MdDocxPdf_AddsItemsWithTextAndPages_AndSecondImportIsExactDuplicate()
    {
        var dir = NewDir();
        var md = Path.Combine(dir, "quokka-notes.md");
        File.WriteAllText(md, "# Quokka habitats\n\nQuokkas live on Rottnest Island and feed on grasses at night.");
        var docx = Path.Combine(dir, "wombat-report.docx");
        WriteDocx(docx, "Wombat burrow survey", "Wombats dig burrows with strong claws in dry forests.");
        var pdf = Path.Combine(dir, "numbat-paper.pdf");
        WritePdf(pdf, "Numbat foraging ecology first page", "Numbats eat termites second page");

        // The three imports run in sequence; the null-forgiving Item uses below assume none of
        // them was an exact duplicate of earlier data.
        var mdItem = ImportLikePage(md).Item;
        var docxItem = ImportLikePage(docx).Item;
        var pdfItem = ImportLikePage(pdf).Item;

        Assert.Contains("Rottnest", Kb.GetItem(mdItem!.Id)!.Content);
        Assert.Contains("claws", Kb.GetItem(docxItem!.Id)!.Content);
        var stored = Kb.GetItem(pdfItem!.Id)!;
        Assert.Contains("termites", stored.Content);
        Assert.Equal(KnowledgeType.Literature, stored.Type);
        // The PDF's page spans were stored: its chunks carry pages (item-level targets carry none),
        // so a citation of its first chunk resolves to page 1.
        var outline = Kb.GetChunkOutline(pdfItem.Id);
        // Chunks appear after AddItem returns, so the outline is polled up to 50 times at 100 ms,
        // about 5 seconds, before the NotEmpty assertion.
        for (int i = 0; i < 50 && outline.Count == 0; i++) { Thread.Sleep(100); outline = Kb.GetChunkOutline(pdfItem.Id); }
        Assert.NotEmpty(outline);
        Assert.True(Kb.TryGetCitationTarget(pdfItem.Id, outline[0].Id, out var target, out _));
        Assert.Equal(1, target.PageStart);

        // The same PDF gives the same title and content again, so the check reports an exact
        // duplicate and ImportLikePage adds nothing.
        var again = ImportLikePage(pdf);
        Assert.True(again.Dup.IsExact);
        Assert.Null(again.Item);
    }

    /// <summary>Custom mode with the ai-server stand-in, applied as App.ReapplyProvidersAsync does (the fixture resets the mode).</summary>
    private void UseStandInModel()
    {
        // Any earlier "kb-custom" entry is removed first, so repeated calls leave one provider
        // rather than piling up copies.
        var settings = ApiSettings.Load();
        settings.Providers.RemoveAll(p => p.Id == "kb-custom");
        settings.Providers.Add(new ProviderConfig
        {
            Id = "kb-custom", DisplayName = "本机服务", BaseUrl = _server.Open.BaseUrl,
            SelectedModel = AiServerFixture.Model, Protocol = ApiProtocolType.OpenAiChat,
        });
        settings.KeySource = ApiSettings.ModeCustom;
        settings.DefaultProviderId = "kb-custom";
        settings.Save();
        // The provider is built from settings reloaded after Save, so it reflects what was
        // persisted, and it is registered as the default.
        AiProviderFactory.Register(new OpenAiProvider(ApiSettings.Load().GetActiveCustomProvider()!), asDefault: true);
    }

    [Fact]
    public async Task HybridSearch_FindsItemByAWordItContains_AndReportsBm25AndVectorLegs()
    {
        // Embedding on add runs only in custom mode (or signed in): a custom provider at the stand-in.
        UseStandInModel();
        // No autoEmbed argument is passed here, so the item is embedded on add through the
        // registered provider; the vector leg below needs that.
        var item = Kb.AddItem(new KnowledgeItem
        {
            Title = "Cassowary casque acoustics", Type = KnowledgeType.Concept,
            Content = "The cassowary casque may amplify low-frequency booming calls that carry through dense rainforest.",
        });

        // The trace collects each retrieval path's hits by name; the assertions read it after the
        // search returns.
        var trace = new RetrievalTrace();
        // Both query words occur in the content. The search asks for at most 5 results with a
        // default cancellation token and null as the fourth argument.
        var results = await new HybridRAGService().HybridSearchAsync("cassowary booming", 5, default, null, trace);

        Assert.Contains(results, r => r.ItemId == item.Id);
        // Single throws unless exactly one path has each name, so a "BM25" path and a "向量" path
        // must each exist once and contain the item.
        Assert.Contains(trace.Paths.Single(p => p.Name == "BM25").Hits, h => h.ItemId == item.Id);
        Assert.Contains(trace.Paths.Single(p => p.Name == "向量").Hits, h => h.ItemId == item.Id);
    }

    [Fact]
    public async Task SummarizeAndCategorize_ThroughTheModel_FillSummaryAndCategory()
    {
        UseStandInModel();
        // The two sentences are repeated three times, giving the summarizer a longer body than one
        // line.
        var item = Kb.AddItem(new KnowledgeItem
        {
            Title = "Lyrebird vocal mimicry", Type = KnowledgeType.Concept,
            Content = string.Concat(Enumerable.Repeat(
                "Male lyrebirds copy the calls of other forest birds during courtship displays. "
                + "Recordings show that mimicked songs follow a fixed order learned from older males. ", 3)),
        });

        // The page's 摘要 and 分类 buttons (KnowledgeBasePage.ProcessingAndModal / .ImportAndProcessing).
        await KnowledgeBaseService.GenerateSummariesAsync(10, false);
        // Both jobs run over the whole store rather than this item alone; categorizing runs after
        // the summaries are written.
        await KnowledgeBaseService.AutoCategorizeAsync(false, 0.7f);

        var stored = Kb.GetItem(item.Id)!;
        Assert.Equal("done", stored.SummaryStatus);
        Assert.StartsWith("[一句话]", stored.Summary);
        Assert.Contains("[核心论点]", stored.Summary);
        Assert.False(string.IsNullOrWhiteSpace(stored.CategoryPath));
    }

    [Fact]
    public void ExtractReferences_MatchesLibraryItemsByDoiAndByTitle_AndKeepsTheRestExternal()
    {
        // autoEmbed: false keeps the reference tests off the model; matching here works on stored
        // fields and text only.
        var byDoi = Kb.AddItem(new KnowledgeItem
        {
            Title = "Platypus electroreception in murky rivers", Type = KnowledgeType.Literature,
            Content = "Platypus bills sense weak electric fields.", Doi = "10.5555/platy.2019.77", Year = "2019",
        }, autoEmbed: false);
        var byTitle = Kb.AddItem(new KnowledgeItem
        {
            Title = "Echidna spines and thermoregulation", Type = KnowledgeType.Literature,
            Content = "Echidnas regulate heat through their spines.", Authors = "Brown, K.", Year = "2021",
        }, autoEmbed: false);
        // The references follow the "参考文献" heading. Entry 1's DOI differs only in letter case from
        // byDoi's, so that match has to ignore case. Entry 2 carries byTitle's exact title, and
        // entry 3 matches no item.
        var citing = Kb.AddItem(new KnowledgeItem
        {
            Title = "Monotreme review", Type = KnowledgeType.Literature,
            Content = "Monotremes are egg-laying mammals.\n\n参考文献\n" +
                "[1] Smith J, Lee K. Electroreception revisited[J]. Journal of Zoology, 2019, 12(3): 1-9. doi:10.5555/PLATY.2019.77\n" +
                "[2] Brown K. Echidna spines and thermoregulation[J]. Animal Physiology, 2021, 5: 10-20.\n" +
                "[3] Green P. Marsupial pouch microbiota in captivity[J]. Microbes, 2018, 2: 3-4.\n",
        }, autoEmbed: false);

        var result = Kb.ExtractReferences(citing.Id);

        Assert.Null(result.SkipReason);
        // Parsed counts all three entries; the two matched ones count as Linked and the remaining
        // one as External.
        Assert.Equal(3, result.Parsed);
        Assert.Equal(2, result.Linked);
        Assert.Equal(1, result.External);
        // Each matched reference becomes a relation edge from the citing item to the library item.
        var targets = Kb.GetRelationEdges(citing.Id).Select(e => e.TargetId).ToList();
        Assert.Contains(byDoi.Id, targets);
        Assert.Contains(byTitle.Id, targets);
    }

    [Fact]
    public void ExtractReferences_WithoutReferenceSection_SkipsAndWritesNothing()
    {
        var item = Kb.AddItem(new KnowledgeItem
        {
            Title = "Bilby field notes", Type = KnowledgeType.Concept,
            Content = "Bilbies dig spiral burrows. No bibliography here.",
        }, autoEmbed: false);

        // With no reference heading in the text, the result carries a SkipReason and no edges are
        // written.
        var result = Kb.ExtractReferences(item.Id);

        Assert.NotNull(result.SkipReason);
        Assert.Equal(0, result.Linked);
        Assert.Empty(Kb.GetRelationEdges(item.Id));
    }

    [Fact]
    public async Task WatchFolder_FileDroppedIntoWatchedFolder_IsImported()
    {
        var dir = NewDir();
        var watch = KnowledgeWatchService.Instance;
        // The ItemsImported event completes this source; TrySetResult ignores later firings, so
        // repeated imports do no harm.
        var imported = new TaskCompletionSource();
        Action onImported = () => imported.TrySetResult();
        watch.ItemsImported += onImported;
        // The previous folder and enabled flag are kept so that finally can restore and save them
        // even when an assertion fails.
        var (oldPath, oldEnabled) = (watch.Config.FolderPath, watch.Config.IsEnabled);
        watch.Config.FolderPath = dir;
        watch.Config.IsEnabled = true;
        watch.Start(dir);
        try
        {
            var file = Path.Combine(dir, "dingo-tracks.md");
            File.WriteAllText(file,
                "# Dingo tracks\n\nDingo tracks show four toes and visible claw marks in sandy soil along the river bank, "
                + "which distinguishes them from kangaroo prints that have two long toes. Tracking surveys record "
                + "dingo movement each season across the desert and along the coast.");
            // Waits for the import event or 20 seconds, whichever comes first; on timeout the
            // assertion below fails instead of the test hanging.
            await Task.WhenAny(imported.Task, Task.Delay(TimeSpan.FromSeconds(20)));
            // A plain-text file has no title metadata: the item is named after the file.
            Assert.Contains(Kb.GetItems(), i => i.FilePath == file && i.Title == "dingo-tracks" && i.Content.Contains("four toes"));
        }
        finally
        {
            watch.Stop();
            watch.ItemsImported -= onImported;
            (watch.Config.FolderPath, watch.Config.IsEnabled) = (oldPath, oldEnabled);
            watch.Config.Save();
        }
    }

    [Fact]
    public async Task Clipper_PostKbAdd_AddsItem_AndRejectsWebPages()
    {
        // The API is a singleton listening on localhost port 9876, the address the requests below
        // use; finally stops it.
        var api = KnowledgeBaseApiService.Instance;
        api.Start();
        try
        {
            using var http = new HttpClient();
            var body = new StringContent(
                "{\"title\":\"Kookaburra calls\",\"url\":\"https://example.org/kookaburra\",\"content\":\"Kookaburras laugh at dawn to mark territory.\"}",
                Encoding.UTF8, "application/json");
            // Shaped like the shipped extension's popup.js request.
            var fromPopup = new HttpRequestMessage(HttpMethod.Post, "http://localhost:9876/kb/add") { Content = body };
            // A request carrying a browser-extension origin is accepted: status 200, a message
            // starting "已添加", and the item in the store.
            fromPopup.Headers.Add("Origin", "chrome-extension://abcdefghijklmnopabcdefghijklmnop");
            var resp = await http.SendAsync(fromPopup);
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.StartsWith("已添加", System.Text.Json.JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("message").GetString());
            Assert.Contains(Kb.GetItems(), i => i.Title == "Kookaburra calls" && i.Content.Contains("dawn"));

            var fromWeb = new HttpRequestMessage(HttpMethod.Post, "http://localhost:9876/kb/add")
            {
                Content = new StringContent("{\"title\":\"x\",\"content\":\"y\"}", Encoding.UTF8, "application/json"),
            };
            // The same endpoint answers 403 Forbidden to a request whose origin is an ordinary web
            // page.
            fromWeb.Headers.Add("Origin", "https://evil.example");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(fromWeb)).StatusCode);
        }
        finally { api.Stop(); }
    }

    [Fact]
    public void ExtensionInstaller_CopiesShippedExtension_WithKeyInManifest()
    {
        // The installer copies into LocalApplicationData (XDG_DATA_HOME here), read once on first use.
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        var home = NewDir();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // On Linux the registry step then fails; the files are copied before it.
        var (_, message) = BrowserExtensionInstaller.Install();
        // The variable is restored right after Install and before the assertions, so a failing
        // assertion cannot leave it changed.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", old);

        // The install must have found the extension's source directory; the registry failure on
        // this platform is allowed.
        Assert.DoesNotContain("未找到扩展源目录", message);
        // The files land under the data-home directory, in LiaoWangTa/BrowserExtension.
        var dir = Path.Combine(home, "LiaoWangTa", "BrowserExtension");
        var manifest = System.Text.Json.JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "manifest.json"))).RootElement;
        Assert.Equal(3, manifest.GetProperty("manifest_version").GetInt32());
        Assert.Equal("瞭望塔科研", manifest.GetProperty("name").GetString());
        Assert.False(string.IsNullOrEmpty(manifest.GetProperty("key").GetString()));
        // The popup file named in action.default_popup must have been copied alongside the
        // manifest.
        Assert.True(File.Exists(Path.Combine(dir, manifest.GetProperty("action").GetProperty("default_popup").GetString()!)));
        Assert.True(File.Exists(Path.Combine(dir, "popup.js")));
    }

    [Fact]
    public void QualityFilter_RejectsEmptyAndGarbled_MarksShortAsBorderline()
    {
        // Four cases: whitespace only is rejected, and so are 40 replacement characters followed
        // by 26 letters. One short real sentence is borderline, and a sentence repeated 20 times
        // is accepted.
        Assert.Equal(QualityVerdict.Reject, KnowledgeQualityFilter.Evaluate("t", "  ").Verdict);
        Assert.Equal(QualityVerdict.Reject, KnowledgeQualityFilter.Evaluate("t", new string('\uFFFD', 40) + "abcdefghijklmnopqrstuvwxyz").Verdict);
        Assert.Equal(QualityVerdict.Borderline, KnowledgeQualityFilter.Evaluate("t", "A short but real note about koalas.").Verdict);
        Assert.Equal(QualityVerdict.Accept, KnowledgeQualityFilter.Evaluate("t", string.Concat(Enumerable.Repeat("Koalas sleep most of the day. ", 20))).Verdict);
    }

    [Fact]
    public void MetadataBackfill_MovesOnPastItemsItCannotComplete()
    {
        // Two rows from before the metadata columns: the DOI stands only in the text, and neither text has an arXiv id.
        var items = Enumerable.Range(1, 2).Select(i => Kb.AddItem(new KnowledgeItem
        {
            Title = $"Tide pools {i}", Type = KnowledgeType.Literature, Content = $"Tide pools, part {i}.\nDOI: 10.1234/tide.{i}",
        }, autoEmbed: false)).ToList();
        Assert.False(string.IsNullOrEmpty(items[1].Doi));
        // Raw SQL blanks doi and meta_provenance for both rows through parameters @a and @b,
        // leaving the DOI only in the text.
        using (var conn = Kb.OpenConnectionForLiterature())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE knowledge_items SET doi='', meta_provenance='' WHERE id IN (@a, @b)";
            cmd.Parameters.AddWithValue("@a", items[0].Id);
            cmd.Parameters.AddWithValue("@b", items[1].Id);
            cmd.ExecuteNonQuery();
        }

        // Runs of one item each, as many as there are items, reach the second row.
        for (int run = 0; run <= Kb.GetItems().Count && string.IsNullOrEmpty(Kb.GetItem(items[1].Id)!.Doi); run++)
            KnowledgeBaseService.BackfillScholarlyMetadata(1);
        // The restored value must equal the Doi that AddItem extracted before the columns were
        // cleared.
        Assert.Equal(items[1].Doi, Kb.GetItem(items[1].Id)!.Doi);
    }

    [Fact]
    public void ScopeAdvisor_AcademicFromIdentifiers_OfficeFromFileType_NoneOtherwise()
    {
        // A DOI line in the text gives "academic" even for a .md file; an .xlsx name gives
        // "office"; plain text with a .txt name gives no suggestion.
        Assert.Equal("academic", KnowledgeScopeAdvisor.Advise("Title\nDOI: 10.1000/xyz123\nBody", "a.md").ScopeKey);
        Assert.Equal("office", KnowledgeScopeAdvisor.Advise("quarterly numbers", "plan.xlsx").ScopeKey);
        Assert.False(KnowledgeScopeAdvisor.Advise("just a shopping list", "list.txt").HasSuggestion);
    }

    [Fact]
    public void CitationLedger_AnswerAfterAWordExport_KeepsOneNumberPerSource()
    {
        // The chat records each saved answer's anchors (ChatSessionService → RecordAnswer, on the table its start
        // creates); exporting the session's draft to Word records the document's own numbering (MarkdownToWordService
        // → RecordArtifact).
        var chatDb = Services.Infrastructure.DataDirConfig.GetPath("chat.db");
        // The ledger table is created in chat.db first, since the recorder calls below write into
        // it.
        using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={chatDb}"))
        {
            conn.Open();
            CitationRecorder.EnsureTable(conn);
        }
        // The id is "kb-cite-" plus the first 8 hex digits of a GUID, so entries left by other
        // runs in chat.db never join this session.
        var sessionId = "kb-cite-" + Guid.NewGuid().ToString("N")[..8];
        var wombat = Kb.AddItem(new KnowledgeItem { Title = "Wombat burrow climate", Type = KnowledgeType.Literature, Content = "Wombat burrows stay cool in summer." }, autoEmbed: false);
        var numbat = Kb.AddItem(new KnowledgeItem { Title = "Numbat termite diet", Type = KnowledgeType.Literature, Content = "Numbats eat termites every day." }, autoEmbed: false);

        // Answer 1 cites the wombat item. The exported draft then numbers the numbat item first
        // and the wombat item second, and answer 2 cites the numbat item. The ledger must still
        // give wombat 1 and numbat 2, the order of first citation.
        CitationRecorder.RecordAnswer(chatDb, sessionId, 1, $"袋熊洞穴夏季凉爽[kb:{wombat.Id}]。");
        CitationRecorder.RecordArtifact(chatDb, sessionId, Path.Combine(NewDir(), "draft.docx"), $"袋食蚁兽以白蚁为食[kb:{numbat.Id}]，袋熊穴居[kb:{wombat.Id}]。");
        CitationRecorder.RecordAnswer(chatDb, sessionId, 2, $"袋食蚁兽每天都吃白蚁[kb:{numbat.Id}]。");

        // ToDictionary throws if an item id occurs in more than one entry, so the session's
        // records must list each source once.
        var ordinals = CitationRecorder.LoadForSession(chatDb, sessionId).Values.SelectMany(l => l).ToDictionary(e => e.ItemId, e => e.Ordinal);
        Assert.Equal(1, ordinals[wombat.Id]);
        Assert.Equal(2, ordinals[numbat.Id]);
    }

    [Fact]
    public void PartOfRelation_KeepsItsDirection_WhenThePartWasAddedAfterTheWhole()
    {
        var whole = Kb.AddItem(new KnowledgeItem
        {
            Title = "Marsupial field guide", Type = KnowledgeType.Document, Content = "A guide to marsupials of Australia.",
        }, autoEmbed: false);
        // The part is added after the whole, so it carries the later id; the relation below still
        // runs from part to whole.
        var part = Kb.AddItem(new KnowledgeItem
        {
            Title = "Marsupial field guide, chapter on bilbies", Type = KnowledgeType.Document, Content = "Bilbies dig spiral burrows.",
        }, autoEmbed: false);

        // As the agent's relate tool does: the chapter is part of the guide.
        Assert.Equal(1, Kb.AddRelation(part.Id, whole.Id, KnowledgeRelationTypes.PartOf));

        // Exactly one edge is stored for the part, pointing from the part to the whole as
        // AddRelation was called.
        var edge = Assert.Single(Kb.GetRelationEdges(part.Id));
        Assert.Equal((part.Id, whole.Id), (edge.SourceId, edge.TargetId));
    }
}
