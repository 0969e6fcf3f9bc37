using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using Xunit;

namespace AcademicPaperAssistant.Tests;

// The citation tests whose services wait in src's Not built yet (CitationPathResolver needs WorkspaceService,
// CitationIntelligentService needs PdfTextExtractor); they join CitationTests.cs once those build.
public partial class CitationTests
{
    [Fact]
    public async Task VerifyTool_CountsMismatchAsSuspicious()
    {
        var result = await new CitationIntelligentService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["content"] = "[1] Hochreiter S, Schmidhuber J. Long short-term memory[J]. Neural Computation, 2003, 9(8): 1735-1780.",
        });

        Assert.True(result.Success, result.Message);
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
        var settings = new CitationFormatSettings { MarkerStyle = "None" };

        var analysis = WordCitationParser.Parse(path);
        Assert.Empty(service.DetectCitations(analysis).Warnings);
        var output = await service.GenerateFormattedDocxAsync(analysis, settings, Path.Combine(_fx.Dir, "format-out.docx"));

        var paragraphs = Paragraphs(output);
        // Renumbered by first appearance: 5 becomes 4 and 4 becomes 5, and the list follows.
        Assert.Equal("已有多项研究[1-3]。后续工作[4]与[5]。", paragraphs[0]);
        Assert.StartsWith("[4] E. Fifth", paragraphs[5]);
        Assert.StartsWith("[5] D. Fourth", paragraphs[6]);
    }

    [Fact]
    public async Task FormatTool_PlainTextRenumbersAndCompresses()
    {
        var input = Path.Combine(_fx.Dir, "draft.md");
        File.WriteAllText(input, "见文献[3][1][2]及[4]。\n\n## 参考文献\n[1] A.\n");

        var result = await new CitationFormattingService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["inputPath"] = input, ["outputPath"] = "draft-formatted.md",
        });

        Assert.True(result.Success, result.Message);
        Assert.Equal("见文献[1-3]及[4]。\n\n## 参考文献\n[1] A.\n", File.ReadAllText(Path.Combine(_fx.Dir, "draft-formatted.md")));
    }
}
