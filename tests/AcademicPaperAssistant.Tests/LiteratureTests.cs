/*
 * Tests the literature library service end to end, through the same service calls the literature
 * pages make. A class fixture writes a two-entry BibTeX file and a one-page PDF into a temporary
 * directory, imports both with one LiteratureService call, and keeps the import report. Every test
 * in LiteratureTests shares that service and its records, and finds them by title through IdOf
 * rather than by position. Tests that add files write them into the fixture's directory, which is
 * deleted when the fixture is disposed. The review test uses LiteratureReviewService with the AI
 * server fixture instead of the shared library.
 */
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>The library the literature page shows, imported once: a BibTeX file with two entries and a PDF that cites the first.</summary>
public sealed class LiteratureLibraryFixture : IAsyncLifetime
{
    /// <summary>
    /// Tests find records by these exact titles. CitedTitle also appears word for word in the PDF's
    /// first reference line, so reference extraction can link that line to the BibTeX record.
    /// </summary>
    public const string CitedTitle = "Graph Neural Networks for Molecular Property Prediction";
    public const string OtherTitle = "Sparse Attention Transformers for Long Document Summarization";
    public const string PdfTitle = "Photonic Lattice Thermalization Under Periodic Driving";

    /// <summary>
    /// This is created when the fixture is constructed, before InitializeAsync runs, so the BibTeX
    /// and PDF files and any files the tests add later all land in one folder.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("apa-literature-").FullName;
    /// <summary>
    /// One instance is shared by every test in LiteratureTests, so records added or moved by one
    /// test are visible to the others.
    /// </summary>
    public readonly LiteratureService Service = new(null);
    /// <summary>
    /// ImportAsync sets this during InitializeAsync. The null! initializer only covers the time
    /// before xUnit has awaited initialization.
    /// </summary>
    public LiteratureImportReport Report = null!;

    public Task InitializeAsync()
    {
        var bib = Path.Combine(Dir, "library.bib");
        // With $$ the single braces stay literal BibTeX, and {{{CitedTitle}}} yields one literal
        // brace followed by the interpolated title, giving a braced title field.
        File.WriteAllText(bib, $$"""
            @article{smith2019graph,
              title = {{{CitedTitle}}},
              author = {Smith, John and Doe, Alice},
              journal = {Journal of Chemical Informatics},
              year = {2019},
              volume = {12},
              pages = {45--67}
            }

            @inproceedings{lee2021sparse,
              title = {{{OtherTitle}}},
              author = {Lee, Min and Park, Ji},
              booktitle = {Proceedings of the Conference on Language Models},
              year = {2021}
            }
            """);
        // "thermalization" appears only in this PDF's body. Reference [1] matches the BibTeX
        // record and [2] matches nothing in the library, so extraction should yield one linked and
        // one external reference.
        var pdf = LiteratureTests.MakePdf(Path.Combine(Dir, "photonic.pdf"), PdfTitle,
            PdfTitle,
            "We drive a photonic lattice periodically and observe thermalization of the light field.",
            "Earlier work on learned molecular representations motivated the graph encoder used here [1].",
            "References",
            "[1] J. Smith, A. Doe. " + CitedTitle + ". Journal of Chemical Informatics, 2019, 12: 45-67.",
            "[2] K. Brandt, L. Osei. Quantum Spin Liquids in Kagome Lattice Magnets. Physical Review Letters, 2015, 114: 147-201.");
        // Both files go through a single import, so the report counts two BibTeX entries plus one
        // PDF: the 3 the first test expects.
        return ImportAsync(bib, pdf);
    }

    private async Task ImportAsync(string bib, string pdf) => Report = await Service.ImportFilesAsync([bib, pdf]);

    /// <summary>
    /// The search is by title, and Single keeps only exact matches, so this throws if the title is
    /// missing or matches more than one record.
    /// </summary>
    public async Task<long> IdOf(string title)
        => (await Service.QueryAsync(new LiteratureQuery(Search: title))).Items.Single(i => i.Title == title).Id;

    public Task DisposeAsync()
    {
        // An IOException while deleting is caught and ignored, so a failed cleanup does not fail
        // the test class.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }
}

/// <summary>Literature library and literature review jobs, through the services the pages call.</summary>
public class LiteratureTests : IClassFixture<LiteratureLibraryFixture>, IClassFixture<AiServerFixture>
{
    private readonly LiteratureLibraryFixture _library;
    private readonly AiServerFixture _server;
    private LiteratureService Service => _library.Service;

    public LiteratureTests(LiteratureLibraryFixture library, AiServerFixture server)
    {
        _library = library;
        _server = server;
    }

    /// <summary>
    /// This builds a one-page A4 PDF that carries the title in its document information and draws
    /// each line in 9-point Helvetica. Lines start at y = 780 and step down by 16, so the fixture's
    /// seven lines sit at 780, 764, … 684. The path is returned so the call can be passed straight
    /// on.
    /// </summary>
    internal static string MakePdf(string path, string title, params string[] lines)
    {
        var builder = new PdfDocumentBuilder();
        builder.DocumentInformation.Title = title;
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        var y = 780.0;
        foreach (var line in lines)
        {
            page.AddText(line, 9, new PdfPoint(30, y), font);
            y -= 16;
        }
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public async Task ImportBibTeXAndPdf_AddsThreeRecords_FoundByMetadataAndFullTextSearch()
    {
        // These counts come from the fixture's single import, not from anything in this test.
        Assert.Equal(3, _library.Report.Imported);
        Assert.Equal(0, _library.Report.Failed);

        // Metadata search (the page's plain search) matches the title, not the body.
        var byTitle = await Service.QueryAsync(new LiteratureQuery(Search: "Sparse Attention Transformers"));
        Assert.Equal(LiteratureLibraryFixture.OtherTitle, Assert.Single(byTitle.Items).Title);
        Assert.Empty((await Service.QueryAsync(new LiteratureQuery(Search: "thermalization of the light field"))).Items);

        // Full-text search finds the PDF by a word of its body, and the page then filters by those ids.
        var pdfId = await _library.IdOf(LiteratureLibraryFixture.PdfTitle);
        // The ids from full-text search are passed as QueryAsync's second argument, which limits
        // the page to those records.
        var hits = await Service.SearchFullTextIdsAsync("thermalization");
        Assert.Equal(pdfId, Assert.Single(hits));
        var page = await Service.QueryAsync(new LiteratureQuery(Sort: "title", PageSize: 200), hits);
        Assert.Equal(LiteratureLibraryFixture.PdfTitle, Assert.Single(page.Items).Title);

        // Importing the same files again finds duplicates and adds nothing.
        var again = await Service.ImportFilesAsync([Path.Combine(_library.Dir, "library.bib"), Path.Combine(_library.Dir, "photonic.pdf")]);
        Assert.Equal(3, again.Duplicates);
        Assert.Equal(0, again.Imported);
    }

    [Fact]
    public async Task ExportRis_ThenImportIt_GivesTheSameTitles_AndBibTeXExportReadsThem()
    {
        // These titles differ from the fixture's, so this test's deletions remove only its own
        // records.
        var titles = new[] { "Coral Reef Acoustics and Fish Settlement", "Soil Carbon Fluxes in Boreal Peatlands" };
        var bib = Path.Combine(_library.Dir, "roundtrip.bib");
        File.WriteAllText(bib, $$"""
            @article{reef2018, title = {{{titles[0]}}}, author = {Nakamura, Aiko}, journal = {Marine Ecology}, year = {2018}, doi = {10.5555/reef.2018.7} }
            @book{peat2020, title = {{{titles[1]}}}, author = {Virtanen, Eero and Berg, Lena}, publisher = {Nordic Press}, year = {2020} }
            """);
        var imported = await Service.ImportBibTeXAsync(new StringReader(File.ReadAllText(bib)));
        // The report's Items give the new record ids, which are then used for export and delete.
        var ids = imported.Items.Select(i => i.ItemId).ToList();
        Assert.Equal(2, imported.Imported);

        var ris = await Service.ExportRisAsync(ids);
        // The records are deleted before the RIS import so it is not reported as duplicates and
        // Imported is 2.
        Assert.Equal(2, await Service.DeleteAsync(ids));
        Assert.Empty((await Service.QueryAsync(new LiteratureQuery(Search: "Coral Reef Acoustics"))).Items);

        var back = await Service.ImportRisAsync(new StringReader(ris));
        Assert.Equal(2, back.Imported);
        var items = await Task.WhenAll(back.Items.Select(i => Service.GetAsync(i.ItemId)));
        // The expected array is already in sorted order, so sorting the loaded titles makes the
        // comparison independent of import order.
        Assert.Equal(titles, items.Select(i => i!.Title).Order());
        // Year 2018 selects the article, whose DOI must survive the RIS round trip.
        Assert.Equal("10.5555/reef.2018.7", items.Single(i => i!.Year == "2018")!.Doi);

        // The RIS-imported authors come out joined by "and", and no raw RIS tag comes out as a field.
        var bibBack = await Service.ExportBibTeXAsync(items.Select(i => i!.Id).ToList());
        Assert.Contains("author = {Virtanen, Eero and Berg, Lena},", bibBack);
        // The pattern fails on any indented field whose name is exactly two characters, a letter
        // then a letter or digit, followed by " = ".
        Assert.DoesNotMatch(@"(?m)^\s+[a-z][a-z0-9] = ", bibBack);
    }

    [Fact]
    public async Task Collection_IsCreatedRenamedAndHoldsAMovedRecord()
    {
        var citedId = await _library.IdOf(LiteratureLibraryFixture.CitedTitle);
        var first = await Service.CreateCollectionAsync("Reading list");
        var second = await Service.CreateCollectionAsync("Thesis chapter 2");
        Assert.True(await Service.RenameCollectionAsync(first, "GNN papers"));

        // The call returns how many records were moved: one here.
        Assert.Equal(1, await Service.MoveToCollectionAsync(first, [citedId]));
        // Moving again takes the record out of the first collection.
        Assert.Equal(1, await Service.MoveToCollectionAsync(second, [citedId]));
        var inSecond = await Service.QueryAsync(new LiteratureQuery(CollectionId: second));
        Assert.Equal(citedId, Assert.Single(inSecond.Items).Id);
        Assert.Empty((await Service.QueryAsync(new LiteratureQuery(CollectionId: first))).Items);

        var collections = await Service.GetCollectionsAsync();
        Assert.Equal(0, collections.Single(c => c.Id == first).ItemCount);
        Assert.Equal("GNN papers", collections.Single(c => c.Id == first).Name);

        // Dragging a collection: into another works, under its own child does not.
        Assert.True(await Service.MoveCollectionAsync(second, first, 0));
        Assert.Equal(first, (await Service.GetCollectionsAsync()).Single(c => c.Id == second).ParentId);
        Assert.False(await Service.MoveCollectionAsync(first, second, 0));
    }

    [Fact]
    public async Task CitationNetwork_ListsTheMatchedReference_AndAnExternalOneThatCanBePromoted()
    {
        var pdfId = await _library.IdOf(LiteratureLibraryFixture.PdfTitle);
        var citedId = await _library.IdOf(LiteratureLibraryFixture.CitedTitle);

        var result = await Service.ExtractReferencesAsync(pdfId);
        // The extraction summary is the failure message if nothing was linked.
        Assert.True(result.Linked >= 1, result.Summary());

        var network = await Service.GetCitationNetworkAsync(pdfId);
        // Only reference [1] matches a library record. Reference [2] is listed separately as
        // external.
        Assert.Equal(citedId, Assert.Single(network.References).ItemId);
        var external = Assert.Single(network.ExternalReferences);
        Assert.Contains("Kagome", external.Title);
        // The cited record sees the PDF from the other side.
        Assert.Equal(pdfId, Assert.Single((await Service.GetCitationNetworkAsync(citedId)).CitedBy).ItemId);

        // Promoting turns the external reference into a library record whose ItemId can be loaded.
        var promoted = await Service.PromoteExternalReferenceAsync(external.ExternalId);
        Assert.True(promoted.Success, promoted.Message);
        Assert.Contains("Kagome", (await Service.GetAsync(promoted.ItemId))!.Title);
    }

    [Fact]
    public async Task EncryptedPdf_AsksForAPassword_AndOpensWithTheRightOne()
    {
        var path = Path.Combine(_library.Dir, "locked.pdf");
        // The encrypted file ships with the test output under Data. It is copied into the fixture
        // folder, and the password store is queried by this copied path.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Data", "encrypted.pdf"), path);

        // The checks PdfPasswordDialog.TryUnlock makes before and after asking.
        Assert.True(PdfTextExtractor.RequiresPassword(path));
        Assert.False(PdfTextExtractor.TryPassword(path, "wrong"));
        // A wrong password leaves nothing remembered for the path.
        Assert.Null(PdfPasswordStore.Get(path));
        // A correct TryPassword remembers the password under this path, and the import below
        // relies on it.
        Assert.True(PdfTextExtractor.TryPassword(path, "open-sesame"));
        Assert.Equal("open-sesame", PdfPasswordStore.Get(path));

        // Import then reads the body with the remembered password.
        var report = await Service.ImportFilesAsync([path]);
        Assert.Equal(1, report.Imported);
        var id = Assert.Single(report.Items).ItemId;
        Assert.Equal(id, Assert.Single(await Service.SearchFullTextIdsAsync("quasicrystal")));
    }

    [Fact]
    public async Task ReviewOutline_ComesBackThroughTheProvider_AndExportsToWord()
    {
        // The AI server fixture is set up through WritingTests before the review service is
        // constructed.
        WritingTests.UseStandIn(_server);
        var service = new LiteratureReviewService();

        // The outline must echo the research field and also contain a fixed phrase that comes back
        // through the provider.
        var outline = await service.GenerateOutlineAsync("图神经网络药物发现", "分子图, 性质预测", 20, "按主题分类", null);
        Assert.Contains("图神经网络药物发现", outline);
        Assert.Contains("请先生成综述提纲", outline);

        var docx = Path.Combine(_library.Dir, "review.docx");
        await service.ExportToWordAsync(outline, docx);
        using (var doc = WordprocessingDocument.Open(docx, false))
            Assert.Contains("图神经网络药物发现", doc.MainDocumentPart!.Document.Body!.InnerText);

        // The full review needs the confirmed outline.
        var missing = await service.ExecuteAsync(new Dictionary<string, object> { ["action"] = "full_review", ["researchField"] = "图神经网络" });
        // Without an "outline" entry the full_review action fails. The same call with one
        // succeeds.
        Assert.False(missing.Success);
        var full = await service.ExecuteAsync(new Dictionary<string, object>
        {
            ["action"] = "full_review", ["researchField"] = "图神经网络", ["outline"] = "# 一、分子表示学习",
        });
        Assert.True(full.Success, full.Message);
    }
}
