/*
 * Starts a local scholarly-API server in a child process and tests citation search, verification,
 * Word reference parsing, renumbering and checking against it. ScholarApiFixture walks up from the
 * test binaries to stubs/scholar-apis, runs its newest build on a free loopback port, polls until
 * it answers and then points AP_SCHOLAR_API_BASE at it. CitationTests shares one fixture per
 * class, writes its .docx inputs into the fixture's temporary folder with one text run per
 * paragraph, and reads each output paragraph back as its inner text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

/// <summary>Starts stubs/scholar-apis on a free loopback port and points AP_SCHOLAR_API_BASE at it.</summary>
public sealed class ScholarApiFixture : IDisposable
{
    private readonly Process _server;
    /// <summary>
    /// A fresh temporary folder per fixture; every document and output of the class lives here.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("ap-citation-").FullName;

    public ScholarApiFixture()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "scholar-apis", "works.json"))) root = Path.GetDirectoryName(root.TrimEnd('/', '\\'))!;
        // Several builds may sit under bin, for example one per configuration; the most recently
        // written ScholarApis.dll is the one started.
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "scholar-apis", "bin"), "ScholarApis.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        // Binding port 0 lets the OS choose a free port, which is read back and released so the
        // server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        // Standard output is redirected and drained by BeginOutputReadLine so the server never
        // stalls on a full pipe.
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { RedirectStandardOutput = true, UseShellExecute = false })!;
        _server.BeginOutputReadLine();
        using var http = new HttpClient();
        // Polls up to 100 times, 100 ms apart, about ten seconds in all; any HTTP response counts
        // as ready, while a refused connection throws and waits.
        for (int i = 0; i < 100; i++)
        {
            try { http.GetAsync(url + "/dblp.org/search/publ/api?q=x").Wait(); break; }
            catch { Thread.Sleep(100); }
        }
        // The variable is process-wide, so it is set only once the server answers or the polling
        // ends.
        Environment.SetEnvironmentVariable("AP_SCHOLAR_API_BASE", url);
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree, the dotnet host and anything it started.
        _server.Kill(true);
        _server.Dispose();
    }
}

public class CitationTests : IClassFixture<ScholarApiFixture>
{
    private readonly ScholarApiFixture _fx;
    public CitationTests(ScholarApiFixture fx) => _fx = fx;

    /// <summary>
    /// Each string becomes its own paragraph with a single run, so paragraph indexes in the
    /// assertions match argument positions.
    /// </summary>
    private string Docx(string name, params string[] paragraphs)
    {
        var path = Path.Combine(_fx.Dir, name);
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new W.Document(new W.Body(paragraphs.Select(p => new W.Paragraph(new W.Run(new W.Text(p))))));
        main.Document.Save();
        return path;
    }

    private static List<string> Paragraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // InnerText joins all runs, so a paragraph the formatter wrote as several runs still
        // compares as one string.
        return doc.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText).ToList();
    }

    [Fact]
    public async Task Search_MergesSeveralSourcesByCitationCount()
    {
        // Asks six sources for five hits each and gets one merged list.
        var results = await CitationSearchService.MultiSourceSearchAsync("deep learning", 5,
            new[] { "OpenAlex", "CrossRef", "SemanticScholar", "EuropePMC", "PubMed", "DBLP" });

        // At least five distinct sources must appear, and the order must equal the list sorted by
        // CitedByCount descending.
        Assert.True(results.Select(r => r.Source).Distinct().Count() >= 5);
        Assert.Equal(results.Select(r => r.CitedByCount).OrderByDescending(c => c), results.Select(r => r.CitedByCount));
        // OpenAlex volume and pages come from "biblio"; PubMed's elocationid is "doi: <doi>".
        var openAlex = results.First(r => r.Source == "OpenAlex" && r.Doi == "10.1038/nature14539");
        // VolumePages is volume, issue in parentheses, then the first and last page joined by a
        // hyphen.
        Assert.Equal("521(7553), 436-444", openAlex.VolumePages);
        // ToGBT joins the authors, the title marked [J], journal, year and DOI.
        Assert.Equal("Yann LeCun, Yoshua Bengio, Geoffrey Hinton. Deep learning[J]. Nature, 2015. DOI:10.1038/nature14539", openAlex.ToGBT());
        Assert.Contains(results, r => r.Source == "PubMed" && r.Doi == "10.1038/nature14539");
        Assert.Contains(results, r => r.Source == "SemanticScholar");
    }

    [Fact]
    public async Task SearchTool_ReturnsFormattedHitsAndKeepsThemForVerification()
    {
        // sources is passed as a JsonElement array, as parsed tool arguments would carry it, and
        // topK as an int.
        var result = await new CitationSearchService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["query"] = "attention is all you need", ["format"] = "apa", ["topK"] = 3,
            ["sources"] = JsonDocument.Parse("[\"OpenAlex\",\"arXiv\"]").RootElement,
        });

        Assert.True(result.Success, result.Message);
        Assert.Contains("### [1] Attention Is All You Need", result.Message);
        Assert.Contains("(2017)", result.Message);
        // The hit is kept in CitationSearchStore, so a lookup by title and year, with an empty
        // first argument, finds it for later verification.
        Assert.NotNull(CitationSearchStore.FindBest("", "Attention Is All You Need", "2017"));
    }

    [Fact]
    public async Task Verify_DoiHitIsVerified_WrongYearIsMismatch_UnknownIsNotFound()
    {
        // One reference matches by DOI, one has a year differing from the found record, and one
        // matches nothing; statuses come back in input order.
        var results = await CitationVerifyService.VerifyBatchAsync(new[]
        {
            "[1] LeCun Y, Bengio Y, Hinton G. Deep learning[J]. Nature, 2015, 521(7553): 436-444. DOI: 10.1038/nature14539",
            "[2] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 2003, 9(8): 1735-1780.",
            "[3] Quigley P, Marsh T. Lunar cooperative agriculture under blockchain governance[J]. Selenic Review, 2021, 4(2): 1-9.",
        });

        Assert.Equal(new[] { VerifyStatus.Verified, VerifyStatus.Mismatch, VerifyStatus.NotFound }, results.Select(r => r.Status));
        Assert.Equal("CrossRef", results[0].MatchedRecord!.Source);
        // The mismatch text names both the cited year and the record's year.
        Assert.Contains(results[1].Mismatches, m => m.Contains("2003") && m.Contains("1997"));
        Assert.Equal("⚠\uFE0F 字段不符", results[1].StatusLabel);
    }

    [Fact]
    public async Task VerifyTool_CountsMismatchAsSuspicious()
    {
        var result = await new CitationIntelligentService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["content"] = "[1] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 2003, 9(8): 1735-1780.",
        });

        Assert.True(result.Success, result.Message);
        // Data is serialized to a JsonElement so its fields can be read whatever its runtime type;
        // a field mismatch counts as suspicious and brings a 疑似篡改 suggestion.
        var json = JsonSerializer.SerializeToElement(result.Data);
        Assert.Equal(1, json.GetProperty("suspicious").GetInt32());
        Assert.Contains("疑似篡改", json.GetProperty("suggestions")[0].GetString());
    }

    [Fact]
    public async Task FormatPage_CompressesAdjacentMarkersAndWritesTheDocx()
    {
        var path = Docx("format.docx",
            "已有多项研究[1][2][3]。后续工作[5]与[4]。",
            "参考文献",
            "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.", "[3] C. Third[J]. J, 2003.",
            "[4] D. Fourth[J]. J, 2004.", "[5] E. Fifth[J]. J, 2005.");
        var service = new CitationFormattingService();
        // Plain brackets stay on the markers, and ~ joins a compressed range.
        var settings = new CitationFormatSettings { MarkerStyle = "None", ConsecutiveConnector = "~" };

        var analysis = WordCitationParser.Parse(path);
        // Every marker maps to a listed reference, so detection reports no warnings.
        Assert.Empty(service.DetectCitations(analysis).Warnings);
        var output = await service.GenerateFormattedDocxAsync(analysis, settings, Path.Combine(_fx.Dir, "format-out.docx"));

        var paragraphs = Paragraphs(output);
        // Renumbered by first appearance: 5 becomes 4 and 4 becomes 5, and the list follows.
        // The run of three is joined with the connector the page chose.
        Assert.Equal("已有多项研究[1~3]。后续工作[4]与[5]。", paragraphs[0]);
        // Index 0 is the body and 1 the heading, so indexes 2 to 6 are the five references and [4]
        // sits at 5.
        Assert.StartsWith("[4] E. Fifth", paragraphs[5]);
        Assert.StartsWith("[5] D. Fourth", paragraphs[6]);
    }

    [Fact]
    public async Task FormatPage_ReadsEmDashRangesWhenFormattingAgain()
    {
        // The input already holds the em-dash range [1—3], which must be read as 1, 2 and 3;
        // numbers already follow first appearance, so the output equals the input.
        var path = Docx("emdash.docx", "甲[1—3]。乙[4]。丙[2]。", "参考文献",
            "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.", "[3] C. Third[J]. J, 2003.", "[4] D. Fourth[J]. J, 2004.");
        var service = new CitationFormattingService();
        var analysis = WordCitationParser.Parse(path);

        Assert.Empty(service.DetectCitations(analysis).Warnings);
        var output = await service.GenerateFormattedDocxAsync(analysis,
            new CitationFormatSettings { MarkerStyle = "None", ConsecutiveConnector = "—" }, Path.Combine(_fx.Dir, "emdash-out.docx"));

        var paragraphs = Paragraphs(output);
        Assert.Equal("甲[1—3]。乙[4]。丙[2]。", paragraphs[0]);
        Assert.StartsWith("[1] A. First", paragraphs[2]);
        Assert.StartsWith("[4] D. Fourth", paragraphs[5]);
    }

    [Fact]
    public async Task FormatPage_ExportOntoTheInputItself_IsRefusedAndKeepsTheInput()
    {
        var path = Docx("in-place.docx", "研究[2]与[1]。", "参考文献", "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.");
        var service = new CitationFormattingService();

        // Output path and input path are the same file, so generation throws InvalidDataException
        // and the input's first paragraph stays untouched.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            service.GenerateFormattedDocxAsync(WordCitationParser.Parse(path), new CitationFormatSettings(), path));

        Assert.Equal("研究[2]与[1]。", Paragraphs(path)[0]);
    }

    [Fact]
    public async Task FormatPage_LeavesAListLabelAndAYearInParenthesesAlone()
    {
        var path = Docx("labels.docx", "（1）研究背景", "已有研究[2]，其后的工作[1]发表于(2015)年。",
            "参考文献", "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.");
        var service = new CitationFormattingService();

        // （1） opening a paragraph and the year in parentheses are not marks, so only [2] and [1]
        // swap; FormatPlainText gives the same result on the same lines joined by \n.
        var output = await service.GenerateFormattedDocxAsync(WordCitationParser.Parse(path), new CitationFormatSettings(), Path.Combine(_fx.Dir, "labels-out.docx"));

        Assert.Equal(new[] { "（1）研究背景", "已有研究[1]，其后的工作[2]发表于(2015)年。" }, Paragraphs(output).Take(2));
        Assert.Equal("（1）研究背景\n已有研究[1]，其后的工作[2]发表于(2015)年。",
            service.FormatPlainText("（1）研究背景\n已有研究[2]，其后的工作[1]发表于(2015)年。", new CitationFormatSettings()));
    }

    [Fact]
    public async Task FormatPage_WithAcknowledgmentAndAppendixAfterTheReferences_ReordersOnlyTheReferences()
    {
        var path = Docx("ack.docx", "已有研究[2]，其后的工作[1]。",
            "参考文献", "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.", "致谢", "感谢导师。", "附录", "1. 原始数据");

        // Only the list between 参考文献 and 致谢 is reordered; acknowledgments and the appendix,
        // including its numbered 1. line, stay in place, and Skip(2) drops the body and heading.
        var output = await new CitationFormattingService().GenerateFormattedDocxAsync(WordCitationParser.Parse(path), new CitationFormatSettings(), Path.Combine(_fx.Dir, "ack-out.docx"));

        Assert.Equal(new[] { "[1] B. Second[J]. J, 2002.", "[2] A. First[J]. J, 2001.", "致谢", "感谢导师。", "附录", "1. 原始数据" }, Paragraphs(output).Skip(2));
    }

    [Fact]
    public async Task FormatTool_PlainTextRenumbersAndCompresses()
    {
        var input = Path.Combine(_fx.Dir, "draft.md");
        // In the plain text, [3][1][2] renumbers by first appearance and compresses to [1-3] with
        // the default hyphen; [4] stays, and the reference list line is left as written.
        File.WriteAllText(input, "见文献[3][1][2]及[4]。\n\n## 参考文献\n[1] A.\n");

        var result = await new CitationFormattingService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["inputPath"] = input, ["outputPath"] = "draft-formatted.md",
        });

        Assert.True(result.Success, result.Message);
        // The relative outputPath ends up in the fixture folder, beside the input.
        Assert.Equal("见文献[1-3]及[4]。\n\n## 参考文献\n[1] A.\n", File.ReadAllText(Path.Combine(_fx.Dir, "draft-formatted.md")));
    }

    [Fact]
    public async Task FormatTool_DocxWithAnEmptyOutputPath_WritesTheDefaultOutput()
    {
        var input = Docx("tool.docx", "研究[2]与[1]。", "参考文献", "[1] A. First[J]. J, 2001.", "[2] B. Second[J]. J, 2002.");

        // An empty outputPath makes the tool write formatted_ plus the input's name beside it:
        // tool.docx gives formatted_tool.docx.
        var result = await new CitationFormattingService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["inputPath"] = input, ["outputPath"] = "",
        });

        Assert.True(result.Success, result.Message);
        Assert.Equal("研究[1]与[2]。", Paragraphs(Path.Combine(_fx.Dir, "formatted_tool.docx"))[0]);
    }

    [Fact]
    public void WordParser_ReadsNumberedReferencesAndInTextMarks()
    {
        var path = Docx("parse.docx",
            "（1）研究背景",
            "深度学习已广泛用于图像识别[1]。残差网络进一步提升了精度[2,3]，见《学报》22(5):106-116。",
            "长短期记忆网络适合序列建模[3-4]。",
            "参考文献",
            "[1] LeCun Y, Bengio Y, Hinton G. Deep learning[J]. Nature, 2015, 521(7553): 436-444.",
            "[2] He K, Zhang X, Ren S, et al. Deep residual learning for image recognition[C]//CVPR. 2016: 770-778.",
            "[3] Krizhevsky A, Sutskever I, Hinton G E. ImageNet classification with deep convolutional neural networks[J]. Communications of the ACM, 2017, 60(6): 84-90.",
            "[4] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 1997, 9(8): 1735-1780.",
            "致谢",
            "感谢导师。");

        // Paragraphs 0 to 2 are body and 3 the heading, so the reference section starts at 3; 致谢
        // ends the list after four entries.
        var analysis = WordCitationParser.Parse(path);

        Assert.Equal(3, analysis.RefSectionStartIndex);
        Assert.Equal(3, analysis.BodyParagraphs.Count);
        Assert.Equal(new[] { 1, 2, 3, 4 }, analysis.RefList.Select(r => r.Number));
        Assert.Equal("Deep residual learning for image recognition", analysis.RefList[1].Parsed.Title);
        // "（1）" opening a paragraph and the volume-issue "22(5):" are not citation marks.
        Assert.Equal(new[] { (1, 1), (1, 2), (1, 3), (2, 3), (2, 4) }, analysis.InTextMarks.Select(m => (m.ParagraphIndex, m.RefNumber)));
        // The context is the whole paragraph that holds the mark.
        Assert.Equal("残差网络进一步提升了精度[2,3]，见《学报》22(5):106-116。", analysis.InTextMarks[1].Context);
        Assert.Equal("GB/T 7714-2015 顺序制", analysis.DetectedFormat);
    }

    [Fact]
    public async Task WordCheck_SuggestsReplacingAFabricatedReferenceWithAFoundOne()
    {
        var path = Docx("check.docx",
            "深度学习综述见文献[1]。自适应优化方法见文献[2]。",
            "另有研究[3]。",
            "References",
            "[1] LeCun Y, Bengio Y, Hinton G. Deep learning[J]. Nature, 2015, 521(7553): 436-444. DOI: 10.1038/nature14539",
            "[2] Moreau L, Dubois C. Stochastic optimization with adaptive moments[J]. Optimization Letters, 2018, 7(3): 12-19.",
            "[3] Quigley P, Marsh T. Lunar cooperative agriculture under blockchain governance[J]. Selenic Review, 2021, 4(2): 1-9.",
            "[4] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 1997, 9(8): 1735-1780.");

        // The heading is the English References here. [1] is verified and kept; [2] is not found
        // but a matching work exists, so it is replaced; [3] matches nothing and is removed; [4]
        // is never cited in the body and is removed as unused.
        var report = await CitationContextAnalyzer.AnalyzeExistingAsync(WordCitationParser.Parse(path));

        Assert.Equal(new[] { CitationAction.Keep, CitationAction.Replace, CitationAction.Remove, CitationAction.Remove },
            report.FixSuggestions.Select(s => s.RecommendedAction));
        Assert.Equal(VerifyStatus.NotFound, report.FixSuggestions[1].RefItem.VerifyResult.Status);
        // The replacement keeps the original number [2] in front of the found work's text.
        Assert.StartsWith("[2] Diederik P. Kingma, Jimmy Ba. Adam: A Method for Stochastic Optimization[J]", report.FixSuggestions[1].SuggestedFormatted);
        // Two fabricated entries, [2] and [3], of which one gets a replacement, one verified entry
        // and one unused.
        Assert.Equal((1, 2, 1, 1), (report.VerifiedCount, report.FabricatedCount, report.ReplaceCount, report.UnusedRefCount));
    }

    [Fact]
    public async Task WordCheck_WritesSuggestionsInTheChosenTargetFormat()
    {
        var path = Docx("check-apa.docx", "深度学习综述见文献[1]。", "References",
            "[1] LeCun Y, Bengio Y, Hinton G. Deep learning[J]. Nature, 2015, 521(7553): 436-444. DOI: 10.1038/nature14539");

        // With targetFormat APA the suggestion is the matched record's ToAPA text, still prefixed
        // by the original [1].
        var report = await CitationContextAnalyzer.AnalyzeExistingAsync(WordCitationParser.Parse(path), targetFormat: "APA");

        var suggestion = Assert.Single(report.FixSuggestions);
        Assert.Equal(CitationAction.Keep, suggestion.RecommendedAction);
        Assert.Equal("[1] " + suggestion.RefItem.VerifyResult!.MatchedRecord!.ToAPA(), suggestion.SuggestedFormatted);
    }
}
