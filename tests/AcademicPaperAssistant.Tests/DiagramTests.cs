using System.Text.Json;
using System.Xml.Linq;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Diagrams and charts: the draw.io XML fixer and the matplotlib fallback renderer.</summary>
public class DiagramTests
{
    public DiagramTests() => UseSystemPythonAsEmbedded();

    /// <summary>
    /// The program runs Python from its own environment (data/python, a venv of the system python3 off Windows).
    /// Debian's python3-matplotlib lives in the system interpreter (.ci/run installs it), so the tests link it there.
    /// </summary>
    internal static void UseSystemPythonAsEmbedded()
    {
        var exe = PythonEnvironment.EmbeddedPythonExe;
        if (File.Exists(exe) || !File.Exists("/usr/bin/python3")) return;
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        try { File.CreateSymbolicLink(exe, "/usr/bin/python3"); } catch (IOException) { }
    }

    private static List<XElement> Cells(string xml) => XElement.Parse("<root>" + xml + "</root>").Elements().ToList();

    [Fact]
    public void XmlFixer_RepairsDuplicateIdNestedCellAndUnescapedLessThan_ReportingEachFix()
    {
        // As an AI answers despite the prompt: prose, a fence, a comment, a nested cell, a reused id and a raw "<".
        var raw = """
            下面是图：
            ```xml
            <!-- shapes -->
            <mxCell id="2" value="输入 x<10" style="rounded=1;" vertex="1" parent="1">
              <mxGeometry x="40" y="40" width="120" height="60" as="geometry"/>
              <mxCell id="5" value="子步骤" vertex="1">
                <mxGeometry x="10" y="10" width="60" height="30" as="geometry"/>
              </mxCell>
            </mxCell>
            <mxCell id="2" value="输出" vertex="1" parent="1"><mxGeometry x="240" y="40" width="120" height="60" as="geometry"/></mxCell>
            <mxCell id="3" edge="1" parent="1" source="2" target="9"><mxGeometry relative="1" as="geometry"/></mxCell>
            ```
            """;

        var (isValid, error, fixedXml, fixes) = DrawIOXmlFixer.ValidateAndFix(raw);

        Assert.False(isValid);
        Assert.NotNull(error);
        Assert.NotNull(fixedXml);
        var cells = Cells(fixedXml!);
        Assert.Equal(4, cells.Count);
        Assert.All(cells, c => Assert.Empty(c.Elements("mxCell")));
        var ids = cells.Select(c => c.Attribute("id")!.Value).ToList();
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(int.Parse(id) >= 2));
        Assert.Equal("输入 x<10", cells[0].Attribute("value")!.Value);
        Assert.Contains("&lt;", fixedXml);
        // The nested cell becomes a sibling inside its container; the dangling edge end is dropped.
        Assert.Equal("2", cells.Single(c => c.Attribute("id")!.Value == "5").Attribute("parent")!.Value);
        Assert.Null(cells.Single(c => c.Attribute("edge") != null).Attribute("target"));

        Assert.Contains(fixes, f => f.Contains("代码块"));
        Assert.Contains(fixes, f => f.Contains("注释"));
        Assert.Contains(fixes, f => f.Contains("说明文字"));
        Assert.Contains(fixes, f => f.Contains("转义"));
        Assert.Contains(fixes, f => f.Contains("嵌套") && f.Contains("5"));
        Assert.Contains(fixes, f => f.Contains("重复") && f.Contains("2"));
        Assert.Contains(fixes, f => f.Contains("target"));
    }

    [Fact]
    public void XmlFixer_KeepsValidCells_StripsWrappersAndRootCells_AndRejectsTextWithoutCells()
    {
        var valid = """<mxCell id="2" value="A" vertex="1" parent="1"><mxGeometry x="0" y="0" width="80" height="40" as="geometry"/></mxCell>""";
        var ok = DrawIOXmlFixer.ValidateAndFix(valid);
        Assert.True(ok.isValid);
        Assert.Null(ok.error);
        Assert.Equal(valid, ok.fixedXml);
        Assert.Empty(ok.fixes);

        // A whole file handed back: wrappers and the 0/1 skeleton go, since WrapWithMxFile adds them again.
        var wrapped = "<mxfile><diagram name=\"p\"><mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" + valid +
                      "</root></mxGraphModel></diagram></mxfile>";
        var unwrapped = DrawIOXmlFixer.ValidateAndFix(wrapped);
        Assert.Equal("2", Assert.Single(Cells(unwrapped.fixedXml!)).Attribute("id")!.Value);
        Assert.Contains(unwrapped.fixes, f => f.Contains("mxfile"));
        Assert.Equal(2, unwrapped.fixes.Count(f => f.Contains("根节点")));

        var none = DrawIOXmlFixer.ValidateAndFix("抱歉，我无法生成这个图。");
        Assert.False(none.isValid);
        Assert.NotNull(none.error);
        Assert.Null(none.fixedXml);
    }

    [Fact]
    public async Task MatplotlibFallback_DrawsBarChartOfThreePointsToPng_AndReportsPythonErrors()
    {
        var dir = Directory.CreateTempSubdirectory("ap-chart-").FullName;
        var png = Path.Combine(dir, "bar.png");
        // The spec DrawIOAgentTools.BuildFigrecipeSpec builds for chart_type=bar and data {"x":[..],"y":[..]}.
        var spec = JsonSerializer.Serialize(new
        {
            figure = new { width_mm = 140, height_mm = 90 },
            plots = new[] { new { type = "bar", x = new[] { "A组", "B组", "C组" }, y = new[] { 12, 30, 21 } } },
            title = "三组对比", xlabel = "组别", ylabel = "数值"
        });

        var ok = await MatplotlibFallbackRenderer.RenderAsync(spec, png, 100, CancellationToken.None);

        Assert.True(ok.Success, ok.ErrorMessage);
        var bytes = File.ReadAllBytes(png);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);

        var bad = await MatplotlibFallbackRenderer.RenderAsync(
            """{"plots":[{"type":"sankey","y":[1,2]}]}""", Path.Combine(dir, "bad.png"), 100, CancellationToken.None);
        Assert.False(bad.Success);
        Assert.Contains("sankey", bad.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(dir, "bad.png")));
    }
}
