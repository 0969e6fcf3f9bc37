/*
 * Converts Markdown into Word, PowerPoint and spreadsheet packages and back, and covers the edit
 * tools, formula conversion and translation. Each service is called through ExecuteAsync with a
 * string-keyed argument dictionary, and the result is checked through Success, Message and
 * properties read from Data. The outputs are then opened with the Open XML SDK and checked element
 * by element. xUnit builds a new instance for each test, so every test gets its own temp
 * directory, deleted in Dispose. The translation test registers a custom provider at the fixture's
 * server and restores the saved settings afterwards.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;
using M = DocumentFormat.OpenXml.Math;
using P = DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;

namespace AcademicPaperAssistant.Tests;

/// <summary>Markdown → Word / PPTX / XLSX, the office edit tools, formulas, tables and translation.</summary>
public class MarkdownOfficeTests : IClassFixture<AiServerFixture>, IDisposable
{
    private readonly AiServerFixture _server;
    /// <summary>
    /// Created once per test instance and removed by Dispose; Write and the tests put inputs and
    /// outputs here.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apa-office-").FullName;

    // A 1×1 PNG.
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    public MarkdownOfficeTests(AiServerFixture server)
    {
        _server = server;
    }

    public void Dispose()
    {
        // Deletion failures are swallowed so cleanup cannot fail a test that passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Reads a named property of the result's Data object by reflection and returns it as a string.
    /// A missing Data object or property throws rather than returning null.
    /// </summary>
    private static string Data(ServiceResult r, string name) =>
        r.Data!.GetType().GetProperty(name)!.GetValue(r.Data)!.ToString()!;

    [Fact]
    public async Task MarkdownToWordTool_WritesHeadingBoldTableImageFormulaAndList_AndConvertsBack()
    {
        // The image goes beside the Markdown file because the Markdown refers to it by the
        // relative name "fig.png".
        File.WriteAllBytes(Path.Combine(_dir, "fig.png"), Png);
        var md = Write("paper.md", string.Join("\n",
            "# 实验结果",
            "",
            "本文的 **关键** 结论如下，误差为 $x^2$。",
            "",
            "| 方法 | 精度 |",
            "|---|---|",
            "| A | 0.91 |",
            "",
            "![流程图](fig.png)",
            "",
            "- 第一项",
            "- 第二项"));

        // Only inputPath is given, so the output path is derived from it: the same directory and
        // name with a .docx extension, as asserted next.
        var result = await new MarkdownToWordService(MarkdownRenderService.Instance)
            .ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md });

        Assert.True(result.Success, result.Message);
        var docx = Data(result, "outputPath");
        Assert.Equal(Path.Combine(_dir, "paper.docx"), docx);
        using (var doc = WordprocessingDocument.Open(docx, false))
        {
            var body = doc.MainDocumentPart!.Document.Body!;
            var heading = body.Elements<Paragraph>().First(p => p.ParagraphProperties?.ParagraphStyleId?.Val == "Heading1");
            Assert.Equal("实验结果", heading.InnerText);
            // "**关键**" must become a run whose text is exactly 关键 with Bold set.
            Assert.Contains(body.Descendants<Run>(), r => r.InnerText == "关键" && r.RunProperties?.Bold != null);
            var table = Assert.Single(body.Elements<Table>());
            // Cells come in document order, the header row first, then the data row.
            Assert.Equal(new[] { "方法", "精度", "A", "0.91" }, table.Descendants<TableCell>().Select(c => c.InnerText));
            var blip = Assert.Single(body.Descendants<A.Blip>());
            // The blip's relationship id leads to the image part, whose bytes must equal the
            // source PNG.
            Assert.Equal(Png, ReadAll(doc.MainDocumentPart.GetPartById(blip.Embed!.Value!)));
            var math = Assert.Single(body.Descendants<M.OfficeMath>());
            // "$x^2$" becomes a single OfficeMath holding a superscript, and no "$" is left in the
            // body text.
            Assert.NotNull(math.Descendants<M.Superscript>().SingleOrDefault());
            Assert.DoesNotContain("$", body.InnerText);
            // A list item becomes a paragraph whose text starts with "• ".
            Assert.Contains(body.Elements<Paragraph>(), p => p.InnerText == "• 第一项");
        }

        // Converts the new document back to Markdown, passing null as the second argument.
        var back = new DocxToMarkdownConverter().Convert(docx, null);
        // Heading runs and header cells are bold, so they come back wrapped in **.
        Assert.Matches(@"(?m)^# \**实验结果\**$", back);
        Assert.Matches(@"\|\s*\**方法\**\s*\|\s*\**精度\**\s*\|", back);
        Assert.Matches(@"\|\s*A\s*\|\s*0\.91\s*\|", back);
        // The pattern allows optional braces around x and 2, so both "x^2" and "{x}^{2}" pass.
        Assert.Matches(@"\$\{?x\}?\^\{?2\}?\$", back);
    }

    private static byte[] ReadAll(OpenXmlPart part)
    {
        using var s = part.GetStream();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    [Fact]
    public async Task MarkdownToWordTool_WithoutContent_Fails_AndExportSettingsReachTheDocument()
    {
        // Markdown that is only whitespace gives a failed result rather than an empty document.
        var empty = await new MarkdownToWordService().ExecuteAsync(new Dictionary<string, object> { ["markdown"] = " " });
        Assert.False(empty.Success);

        // The tool reads the settings the export settings window saved.
        var settings = ExportSettings.Load();
        settings.BodyFontName = "仿宋";
        settings.TableStyle = "Grid";
        settings.Save();
        // The "out" subdirectory does not exist yet, so the call succeeding means the tool creates
        // it.
        var output = Path.Combine(_dir, "out", "settings.docx");
        var result = await new MarkdownToWordService().ExecuteAsync(new Dictionary<string, object>
        {
            ["markdown"] = "正文一段\n\n| 列 |\n|---|\n| 值 |",
            ["outputPath"] = output,
        });
        // Saving a new ExportSettings instance before the assertions ensures a failure cannot
        // leave 仿宋 and Grid saved for later tests.
        new ExportSettings().Save();

        Assert.True(result.Success, result.Message);
        using var doc = WordprocessingDocument.Open(output, false);
        var body = doc.MainDocumentPart!.Document.Body!;
        var bodyRun = body.Elements<Paragraph>().SelectMany(p => p.Elements<Run>()).First(r => r.InnerText == "正文一段");
        Assert.Equal("仿宋", bodyRun.RunProperties!.RunFonts!.EastAsia!.Value);
        var headerCell = body.Descendants<TableCell>().First();
        // With the Grid table style, the header cell is shaded 2E74B5.
        Assert.Equal("2E74B5", headerCell.TableCellProperties!.Shading!.Fill!.Value);
        // Run properties stay in schema order (fonts, bold, colour, size).
        var rPr = headerCell.Descendants<RunProperties>().First().ChildElements.Select(e => e.LocalName).ToList();
        Assert.Equal(new[] { "rFonts", "b", "color", "sz", "szCs" }, rPr);
    }

    [Fact]
    public async Task MarkdownToPptx_OneSlidePerSection_ThenPptxEditReplacesText()
    {
        // A title and three sections; the third section, 方法, holds a table with alignment markers
        // in its second row.
        var md = Write("talk.md", "# 答辩\n\n## 研究背景\n- 问题一\n\n## 方法\n正文内容\n\n| 方法 | 精度 |\n|:---|---:|\n| A | 0.91 |\n\n## 结论\n- 结论一\n");
        var pptx = Path.Combine(_dir, "talk.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx });
        Assert.True(made.Success, made.Message);
        Assert.Equal(4, SlideTexts(pptx).Count); // the cover and three sections
        // Index 2 is the 方法 section: the cover is 0 and 研究背景 is 1.
        Assert.Contains("方法", SlideTexts(pptx)[2]);
        Assert.Contains("0.91", SlideTexts(pptx)[2]);
        Assert.DoesNotContain("---", SlideTexts(pptx)[2]); // the alignment row is no data row

        // replace_text_all works across all slides, so no slide may keep the old text afterwards.
        var edit = await new PptxEditService().ExecuteAsync(new Dictionary<string, object>
        {
            ["filepath"] = pptx, ["operation"] = "replace_text_all", ["find_text"] = "正文内容", ["replace_text"] = "新的内容",
        });
        Assert.True(edit.Success, edit.Message);
        Assert.Contains("新的内容", SlideTexts(pptx)[2]);
        Assert.DoesNotContain("正文内容", string.Join("", SlideTexts(pptx)));

        // The deck serves as a template: its title/body placeholders are found and refilled.
        var md2 = Write("talk2.md", "## 第二版\n- 要点甲\n");
        var fromTemplate = Path.Combine(_dir, "talk2.pptx");
        var filled = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object>
        {
            ["inputPath"] = md2, ["outputPath"] = fromTemplate, ["templatePath"] = pptx,
        });
        Assert.True(filled.Success, filled.Message);
        var texts = SlideTexts(fromTemplate);
        // Given a template, the output has one slide per section of md2; md2 has no # title and a
        // single section, giving one slide.
        Assert.Single(texts);
        Assert.Contains("第二版", texts[0]);
        Assert.Contains("要点甲", texts[0]);
    }

    /// <summary>
    /// Slides are read in SlideIdList order, the order they are shown in, not the order the parts
    /// were created, so reorders are visible here.
    /// </summary>
    private static List<string> SlideTexts(string pptx)
    {
        using var doc = PresentationDocument.Open(pptx, false);
        var pres = doc.PresentationPart!;
        return pres.Presentation.SlideIdList!.Elements<P.SlideId>()
            .Select(id => ((SlidePart)pres.GetPartById(id.RelationshipId!.Value!)).Slide.InnerText)
            .ToList();
    }

    [Fact]
    public async Task MarkdownTableToXlsx_ThenXlsxEditSetsAndReplacesCells()
    {
        // The last row's value cell starts with "=", so it is written as a formula.
        var md = Write("data.md", "| 样本 | 数值 |\n|---|---|\n| S1 | 3.5 |\n| S2 | 4.0 |\n| 合计 | =SUM(B2:B3) |\n");
        var xlsx = Path.Combine(_dir, "data.xlsx");
        var made = await new MarkdownToXlsxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = xlsx });
        Assert.True(made.Success, made.Message);
        var sheet = SheetName(xlsx);
        Assert.Equal("S1", CellText(xlsx, "A2"));

        // set_cell addresses the sheet by the name read from the workbook and overwrites B3.
        var edit = await new XlsxEditService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["filepath"] = xlsx, ["operation"] = "set_cell", ["sheet_name"] = sheet, ["cell"] = "B3", ["value"] = "9.9",
        });
        Assert.True(edit.Success, edit.Message);
        Assert.Equal("9.9", CellText(xlsx, "B3"));

        // New rows and cells, and replaced ones, go in ascending order; a formula is stored without its "=".
        var cells = await new XlsxEditService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["filepath"] = xlsx, ["operation"] = "set_cells", ["sheet_name"] = sheet,
            ["params_json"] = """{"cells":[{"cell":"D9","value":"1"},{"cell":"D7","value":"=B4*2"},{"cell":"B7","value":"x"}]}""",
        });
        Assert.True(cells.Success, cells.Message);
        var replaced = await new XlsxEditService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["filepath"] = xlsx, ["operation"] = "find_replace", ["find_text"] = "S1", ["replace_text"] = "样本1",
        });
        Assert.True(replaced.Success, replaced.Message);
        using var doc = SpreadsheetDocument.Open(xlsx, false);
        var ws = doc.WorkbookPart!.WorksheetParts.Single().Worksheet;
        var refs = ws.Descendants<S.Cell>().Select(c => c.CellReference!.Value!).ToList();
        // The expected order sorts by row number, then puts the shorter reference first within a
        // row, then compares ordinally. Row 7 thus gives B7 before D7, and B7 would also come
        // before AA7.
        Assert.Equal(refs.OrderBy(r => int.Parse(string.Concat(r.SkipWhile(char.IsLetter)))).ThenBy(r => r.Length).ThenBy(r => r, StringComparer.Ordinal), refs);
        // Both formulas are stored without a leading "=", in document order: the original SUM,
        // then the new B4*2.
        Assert.Equal(new[] { "SUM(B2:B3)", "B4*2" }, ws.Descendants<S.CellFormula>().Select(f => f.Text));
    }

    [Fact]
    public async Task XlsxEdit_SheetsKeepUniqueIdsAndNames_AndCsvKeepsQuotedCommas()
    {
        // The workbook starts with one sheet, Sheet1, holding id 1.
        var xlsx = ExcelLikeXlsx("sheets.xlsx");
        Task<ServiceResult> Edit(string op, string json) => new XlsxEditService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["filepath"] = xlsx, ["operation"] = op, ["params_json"] = json,
        });
        // Deleting B between additions leaves Sheet1 and C with ids 1 and 3, so D has to take an
        // id C does not already hold.
        await Edit("add_sheet", """{"sheet_name":"B"}""");
        await Edit("add_sheet", """{"sheet_name":"C"}""");
        await Edit("delete_sheet", """{"sheet_name":"B"}""");
        await Edit("add_sheet", """{"sheet_name":"D"}""");
        // The CSV's second field is quoted to keep its comma, and its third row doubles the quotes
        // inside a quoted field.
        await Edit("csv_to_sheet", """{"sheet_name":"数据","csv_content":"作者,年份\n\"Smith, J.\",2020\n\"说 \"\"好\"\"\",2021\n"}""");
        // An existing name is refused, not added again nor imported into.
        Assert.Contains("已存在", (await Edit("csv_to_sheet", """{"sheet_name":"数据","csv_content":"x,y\n"}""")).Message);
        // "c" is refused while "C" exists, so the name check ignores letter case.
        Assert.Contains("已存在", (await Edit("add_sheet", """{"sheet_name":"c"}""")).Message);
        Assert.Contains("已存在", (await Edit("rename_sheet", """{"old_name":"D","new_name":"C"}""")).Message);

        using var doc = SpreadsheetDocument.Open(xlsx, false);
        var sheets = doc.WorkbookPart!.Workbook.Sheets!.Elements<S.Sheet>().ToList();
        // B is gone, and the refused rename and adds changed nothing, leaving Sheet1, C, D and 数据
        // in that order.
        Assert.Equal(new[] { "Sheet1", "C", "D", "数据" }, sheets.Select(s => s.Name!.Value));
        Assert.Equal(sheets.Count, sheets.Select(s => s.SheetId!.Value).Distinct().Count());
        // sheets[3] is the sheet imported from the CSV.
        var rows = ((WorksheetPart)doc.WorkbookPart.GetPartById(sheets[3].Id!)).Worksheet.Descendants<S.Row>()
            .Select(r => r.Elements<S.Cell>().Select(c => c.InnerText).ToArray()).ToList();
        // "Smith, J." stays one field, and each doubled quote inside a quoted field becomes a
        // single quote.
        Assert.Equal(new[] { new[] { "作者", "年份" }, new[] { "Smith, J.", "2020" }, new[] { "说 \"好\"", "2021" } }, rows);
    }

    [Fact]
    public async Task XlsxEdit_NumbersAreTakenAsValues_AndColumnWidthKeepsTheSheetValid()
    {
        var xlsx = ExcelLikeXlsx("values.xlsx");
        Task<ServiceResult> Edit(string op, string json) => new XlsxEditService().ExecuteAsync(new Dictionary<string, object?>
        {
            ["filepath"] = xlsx, ["operation"] = op, ["params_json"] = json,
        });
        // A JSON number like 3.5 is accepted as a cell value alongside strings, and the message
        // counts the cells set.
        Assert.Equal("✅ 已设置 2 个单元格", (await Edit("set_cells", """{"sheet_name":"Sheet1","cells":[{"cell":"A1","value":3.5},{"cell":"B1","value":"x"}]}""")).Message);
        // Row 1 is already filled, so the appended row becomes row 2.
        Assert.Equal("✅ 已追加第 2 行", (await Edit("add_row", """{"sheet_name":"Sheet1","values":[7,"y"]}""")).Message);
        await Edit("set_column_width", """{"sheet_name":"Sheet1","column":"AB","width":30}""");

        using var doc = SpreadsheetDocument.Open(xlsx, false);
        // The sheet already has dimension, view and format elements, so the new column settings
        // only validate if placed between the format element and the data.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description));
        var ws = doc.WorkbookPart!.WorksheetParts.Single().Worksheet;
        Assert.Equal(new[] { "3.5", "x", "7", "y" }, ws.Descendants<S.Cell>().Select(c => c.InnerText));
        // Column letters count in base 26 from A=1: Z is 26, AA is 27, so AB is 28.
        Assert.Equal(28u, ws.Descendants<S.Column>().Single().Min!.Value);
    }

    // A sheet as Excel writes it: dimension, view and format ahead of the data.
    private string ExcelLikeXlsx(string name)
    {
        var path = Path.Combine(_dir, name);
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        var ws = wb.AddNewPart<WorksheetPart>();
        ws.Worksheet = new S.Worksheet(new S.SheetDimension { Reference = "A1" }, new S.SheetViews(new S.SheetView { WorkbookViewId = 0u }),
            new S.SheetFormatProperties { DefaultRowHeight = 15 }, new S.SheetData());
        wb.Workbook = new S.Workbook(new S.Sheets(new S.Sheet { Name = "Sheet1", SheetId = 1u, Id = wb.GetIdOfPart(ws) }));
        return path;
    }

    private static string SheetName(string xlsx)
    {
        using var doc = SpreadsheetDocument.Open(xlsx, false);
        return doc.WorkbookPart!.Workbook.Sheets!.Elements<S.Sheet>().First().Name!.Value!;
    }

    /// <summary>
    /// Reads the first sheet only. A shared-string cell's text is its index into the shared string
    /// table, which is looked up; other cells return their text as stored.
    /// </summary>
    private static string CellText(string xlsx, string reference)
    {
        using var doc = SpreadsheetDocument.Open(xlsx, false);
        var wb = doc.WorkbookPart!;
        var ws = (WorksheetPart)wb.GetPartById(wb.Workbook.Sheets!.Elements<S.Sheet>().First().Id!.Value!);
        var cell = ws.Worksheet.Descendants<S.Cell>().First(c => c.CellReference == reference);
        var shared = wb.SharedStringTablePart?.SharedStringTable;
        if (cell.DataType?.Value == S.CellValues.SharedString)
            return shared!.Elements<S.SharedStringItem>().ElementAt(int.Parse(cell.InnerText)).InnerText;
        return cell.InnerText;
    }

    [Fact]
    public async Task MathFormula_LatexFractionBecomesOmmlDocx_AndMathMLIsAccepted()
    {
        var output = Path.Combine(_dir, "formula.docx");
        // The fraction's numerator must hold a+1 and its denominator a radical for the square
        // root.
        var result = await new MathFormulaService().ExecuteAsync(new Dictionary<string, object>
        {
            ["formula"] = @"\frac{a+1}{\sqrt{b}}", ["outputPath"] = output,
        });
        Assert.True(result.Success, result.Message);
        using (var doc = WordprocessingDocument.Open(output, false))
        {
            var math = Assert.Single(doc.MainDocumentPart!.Document.Body!.Descendants<M.OfficeMath>());
            var fraction = Assert.Single(math.Elements<M.Fraction>());
            Assert.Equal("a+1", fraction.Numerator!.InnerText);
            Assert.NotNull(fraction.Denominator!.GetFirstChild<M.Radical>());
        }

        // The string overload names MathML as input and OMML as output, and writes to the same
        // path, replacing the earlier document.
        var fromMathML = await new MathFormulaService().ExecuteAsync("<math><msub><mi>x</mi><mn>2</mn></msub></math>", "MathML", "OMML", output);
        Assert.True(fromMathML.Success, fromMathML.Message);
        using var doc2 = WordprocessingDocument.Open(output, false);
        Assert.NotNull(doc2.MainDocumentPart!.Document.Body!.Descendants<M.Subscript>().SingleOrDefault());

        // AsciiMath is not an accepted input, so the call fails.
        var unknown = await new MathFormulaService().ExecuteAsync(@"x", "AsciiMath", "OMML", output);
        Assert.False(unknown.Success);
    }

    [Fact]
    public void LatexConverter_BuildsScriptsSumsMatricesAndText()
    {
        // PreprocessLatex turns the LaTeX into MathML markup, which is wrapped in math and mrow
        // elements and then converted to OMML.
        var omml = MathOmmlConverter.MathMLToOmml("<math><mrow>" +
            MathOmmlConverter.PreprocessLatex(@"\sum_{i=1}^{n} x_i^2 + \begin{pmatrix} a & b \\ c & d \end{pmatrix} \text{ if } \alpha \leq 1") + "</mrow></math>");
        var math = new M.OfficeMath(omml);
        var nary = Assert.Single(math.Descendants<M.Nary>());
        // The sum sign is stored as the n-ary's AccentChar, with i=1 and n as its lower and upper
        // limits.
        Assert.Equal("∑", nary.NaryProperties!.GetFirstChild<M.AccentChar>()!.Val!.Value);
        Assert.Equal("i=1", nary.SubArgument!.InnerText);
        Assert.Equal("n", nary.SuperArgument!.InnerText);
        // The summand is the operand of the sum.
        Assert.NotNull(nary.Base!.Descendants<M.SubSuperscript>().SingleOrDefault());
        var matrix = Assert.Single(math.Descendants<M.Matrix>());
        Assert.Equal(2, matrix.Elements<M.MatrixRow>().Count());
        // \text{ if } becomes a run flagged as normal text that keeps its surrounding spaces.
        Assert.Contains(math.Descendants<M.Run>(), r => r.InnerText == " if " && r.MathRunProperties?.GetFirstChild<M.NormalText>() != null);
        Assert.Contains("α", math.InnerText);
        Assert.Contains("≤", math.InnerText);
    }

    [Fact]
    public void DocxToMarkdown_KeepsTheLimitsOfIntegralsAndSums()
    {
        // Builds an n-ary with the given limits and base, which defaults to a run "x". A null chr
        // leaves the properties without an AccentChar.
        static M.Nary Op(string? chr, string sub, string sup, OpenXmlElement? e = null) => new(chr == null ? new M.NaryProperties() : new M.NaryProperties(new M.AccentChar { Val = chr }),
            new M.SubArgument(new M.Run(new M.Text(sub))), new M.SuperArgument(new M.Run(new M.Text(sup))), new M.Base(e ?? new M.Run(new M.Text("x"))));
        var docx = Path.Combine(_dir, "limits.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new M.OfficeMath(Op(null, "0", "1", Op("∑", "", "")))), new Paragraph(new M.OfficeMath(Op("∑", "", "")))));

        var md = new DocxToMarkdownConverter().Convert(docx, null);
        Assert.Contains(@"$\int_{0}^{1} \sum x$", md); // Word writes no chr for ∫, the OMML default
        Assert.Contains(@"$\sum x$", md); // hidden (empty) limits are left out
    }

    [Fact]
    public void DocxToMarkdown_KeepsDelimiterKindsAndArguments_AndEndsGreekCommands()
    {
        static M.Run R(string t) => new(new M.Text(t));
        var docx = Path.Combine(_dir, "delims.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new M.OfficeMath(new M.Delimiter(new M.DelimiterProperties(new M.BeginChar { Val = "{" }, new M.SeparatorChar { Val = "," }, new M.EndChar { Val = "]" }),
                    new M.Base(R("a")), new M.Base(R("b"))), R("+"), new M.Delimiter(new M.Base(R("c")), new M.Base(R("d"))))),
                new Paragraph(new M.OfficeMath(R("αx")))));

        var md = new DocxToMarkdownConverter().Convert(docx, null);
        // The delimiter without properties comes out with round brackets and "|" between its
        // bases.
        Assert.Contains(@"$\left\{a,b\right]+\left(c|d\right)$", md);
        // "αx" gives "\alpha x": the space ends the command so x is not read as part of its name.
        Assert.Contains(@"$\alpha x$", md);
    }

    [Fact]
    public void DocxToMarkdown_KeepsTheDegreeOfARoot()
    {
        static M.Run R(string t) => new(new M.Text(t));
        var docx = Path.Combine(_dir, "roots.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new M.OfficeMath(
                new M.Radical(new M.Degree(R("3")), new M.Base(R("x"))), R("+"),
                new M.Radical(new M.RadicalProperties(new M.HideDegree { Val = M.BooleanValues.One }), new M.Degree(), new M.Base(R("y")))))));

        var md = new DocxToMarkdownConverter().Convert(docx, null);
        Assert.Contains(@"$\sqrt[3]{x}+\sqrt{y}$", md);
    }

    [Fact]
    public async Task FormulaReplacement_NumberedBlockAndParagraphOpeningFormulas_KeepAValidDocument()
    {
        // Paragraphs as the Word export writes them, with spacing and indentation in their properties.
        static Paragraph P(string text) => new(new ParagraphProperties(new SpacingBetweenLines { Line = "360" }, new Indentation { FirstLineChars = 200 }),
            new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
        var docx = Path.Combine(_dir, "numbered.docx");
        // The "$$", tagged formula, "$$" paragraphs form one display block, and the last paragraph
        // opens with the inline formula $y$.
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(P("$$"), P(@"E=m \tag{1}"), P("$$"), P("$y$ 为输出。")));
        // The cache maps each formula's LaTeX text to ready OMML, one entry for the tagged block
        // and one for y.
        var cache = new Dictionary<string, string>
        {
            [@"E=m \tag{1}"] = MathOmmlConverter.MathMLToOmml("<math><mi>E</mi><mo>=</mo><mi>m</mi></math>"),
            ["y"] = MathOmmlConverter.MathMLToOmml("<math><mi>y</mi></math>"),
        };

        await new WordFormulaReplacementService(cache).ReplaceFormulasInWordAsync(docx);

        using var result = WordprocessingDocument.Open(docx, false);
        var paras = result.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ToList();
        // The three block paragraphs collapse into one with text "E=m(1)", the tag becoming "(1)";
        // the inline formula keeps the rest of its paragraph.
        Assert.Equal(new[] { "E=m(1)", "y 为输出。" }, paras.Select(p => p.InnerText));
        // The numbered block carries tab stops, and the validator then confirms they sit validly
        // beside the existing spacing and indentation.
        Assert.NotNull(paras[0].ParagraphProperties!.Tabs);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(result).Select(e => e.Description));
    }

    [Fact]
    public async Task TableConvert_CsvAndMarkdownTablesBecomeStyledWordTables()
    {
        var output = Path.Combine(_dir, "table.docx");
        // The table's second row holds only alignment markers, so three rows remain: a header and
        // two data rows.
        var result = await new TableConvertService().ExecuteAsync(new Dictionary<string, object>
        {
            ["markdownTable"] = "| 指标 | 值 |\n|:--|--:|\n| 准确率 | 0.9 |\n| 召回率 | 0.8 |", ["outputPath"] = output, ["styleIndex"] = 3,
        });
        Assert.True(result.Success, result.Message);
        using (var doc = WordprocessingDocument.Open(output, false))
        {
            var table = Assert.Single(doc.MainDocumentPart!.Document.Body!.Elements<Table>());
            var rows = table.Elements<TableRow>().ToList();
            Assert.Equal(3, rows.Count);
            // Style 3 shades the header 2A6EBB and makes it bold.
            Assert.Equal("2A6EBB", rows[0].Descendants<Shading>().First().Fill!.Value);
            Assert.NotNull(rows[0].Descendants<Bold>().FirstOrDefault());
            // The second body row is the banded one.
            Assert.Equal("FFFFFF", rows[1].Descendants<Shading>().First().Fill!.Value);
            Assert.Equal("EFF6FF", rows[2].Descendants<Shading>().First().Fill!.Value);
        }

        // A row shorter than the header is padded with empty strings: "a,b" under "x,y,z" gives a,
        // b and "".
        Assert.Equal(new[] { "a", "b", "" }, TableConvertService.ParseTable("x,y,z\na,b")[1]);
        // Tab-separated text is split on tabs as well.
        Assert.Equal(new[] { "1", "2" }, TableConvertService.ParseTable("h1\th2\n1\t2")[1]);
        Assert.False((await new TableConvertService().ExecuteAsync(new Dictionary<string, object> { ["markdownTable"] = "" })).Success);
    }

    [Fact]
    public async Task WordTranslation_ParagraphTranslatedThroughAiServer_IsWrittenIntoACopyKeepingItsRuns()
    {
        var settings = ApiSettings.Load();
        var cfg = new ProviderConfig
        {
            Id = "custom-translate", DisplayName = "本机服务", BaseUrl = _server.Open.BaseUrl,
            SelectedModel = AiServerFixture.Model, Protocol = ApiProtocolType.OpenAiChat, MaxContextTokens = 2048,
        };
        var (oldSource, oldDefault) = (settings.KeySource, settings.DefaultProviderId);
        settings.Providers.RemoveAll(p => p.Id == cfg.Id);
        settings.Providers.Add(cfg);
        settings.KeySource = ApiSettings.ModeCustom;
        settings.DefaultProviderId = cfg.Id;
        settings.Save();
        // The provider is built from settings reloaded after Save and registered as the default
        // for the translation call.
        AiProviderFactory.Register(new OpenAiProvider(ApiSettings.Load().GetActiveCustomProvider()!), asDefault: true);
        try
        {
            await TranslateAndCheckAsync();
        }
        finally
        {
            settings.Providers.RemoveAll(p => p.Id == cfg.Id);
            (settings.KeySource, settings.DefaultProviderId) = (oldSource, oldDefault);
            settings.Save();
        }
    }

    /// <summary>
    /// The source has one centred paragraph of two runs: the first bold at size 28, the second
    /// plain.
    /// </summary>
    private async Task TranslateAndCheckAsync()
    {

        var source = Path.Combine(_dir, "zh.docx");
        using (var doc = WordprocessingDocument.Create(source, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Center }),
                    new Run(new RunProperties(new Bold(), new FontSize { Val = "28" }), new Text("石墨烯导热")),
                    new Run(new Text("性能研究")))));
        }

        var result = await new WordTranslationService().ExecuteAsync(new Dictionary<string, object>
        {
            ["content"] = source, ["targetLang"] = "英文",
        });

        Assert.True(result.Success, result.Message);
        Assert.Equal("1", Data(result, "translatedCount"));
        var output = Data(result, "outputPath");
        // The copy goes beside the source, named with "_translated_" and the target language
        // appended to the source name.
        Assert.Equal(Path.Combine(_dir, "zh_translated_英文.docx"), output);
        using var translated = WordprocessingDocument.Open(output, false);
        var para = translated.MainDocumentPart!.Document.Body!.Elements<Paragraph>().Single();
        // The translated text is written into a single run that keeps the first run's bold and
        // size 28, while the paragraph keeps its centring.
        var run = Assert.Single(para.Elements<Run>());
        Assert.NotNull(run.RunProperties!.Bold);
        Assert.Equal("28", run.RunProperties.FontSize!.Val!.Value);
        Assert.Equal(JustificationValues.Center, para.ParagraphProperties!.Justification!.Val!.Value);
        Assert.NotEqual("石墨烯导热性能研究", para.InnerText);
        Assert.False(string.IsNullOrWhiteSpace(para.InnerText));
        // The source is left as it was.
        using var original = WordprocessingDocument.Open(source, false);
        Assert.Equal("石墨烯导热性能研究", original.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public void DocxToMarkdown_KeepsLinkTargets_AndLeavesSwitchedOffBoldPlain()
    {
        var docx = Path.Combine(_dir, "links.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            // An external hyperlink relationship; the Hyperlink element refers to it by its id.
            var rel = main.AddHyperlinkRelationship(new Uri("https://example.org/paper"), true);
            // Word writes <w:b w:val="0"/> where text in a bold style is set back to plain.
            main.Document = new Document(new Body(new Paragraph(
                new Run(new RunProperties(new Bold { Val = false }), new Text("详见")),
                new Hyperlink(new Run(new Text("论文主页"))) { Id = rel.Id })));
        }

        var md = new DocxToMarkdownConverter().Convert(docx, null);
        // Bold with Val false is written as plain text without "**", and the link becomes
        // [text](target); the whole output must equal this line.
        Assert.Equal("详见[论文主页](https://example.org/paper)", md);
    }

    [Fact]
    public async Task MarkdownToWordTool_KeepsTheStarsOfAFencedCodeBlock()
    {
        var output = Path.Combine(_dir, "code.docx");
        // The stars inside the fenced block must survive as text rather than be read as bold
        // markers.
        var result = await new MarkdownToWordService().ExecuteAsync(new Dictionary<string, object>
        {
            ["markdown"] = "示例代码：\n\n```c\nint *p = a * b;\n```\n",
            ["outputPath"] = output,
        });

        Assert.True(result.Success, result.Message);
        using var doc = WordprocessingDocument.Open(output, false);
        Assert.Contains("int *p = a * b;", doc.MainDocumentPart!.Document.Body!.InnerText);
    }

    [Fact]
    public async Task PptxEdit_AfterReorder_DeletesTheSlideShown_AndAddsAValidSlide()
    {
        var md = Write("deck.md", "# 答辩\n\n## 甲部分\n正文甲\n\n## 乙部分\n正文乙\n");
        var pptx = Path.Combine(_dir, "deck.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx });
        Assert.True(made.Success, made.Message);

        // The deck is cover, 甲, 乙. Moving index 2 to 0 gives 乙, cover, 甲, and deleting index 0
        // removes 乙, the slide shown first. add_slide then appends 致谢, leaving cover, 甲, 致谢.
        foreach (var args in new[]
        {
            new Dictionary<string, object> { ["filepath"] = pptx, ["operation"] = "reorder_slide", ["from_index"] = 2, ["to_index"] = 0 },
            new Dictionary<string, object> { ["filepath"] = pptx, ["operation"] = "delete_slide", ["slide_index"] = 0 },
            new Dictionary<string, object> { ["filepath"] = pptx, ["operation"] = "add_slide", ["title"] = "致谢" },
        })
        {
            var r = await new PptxEditService().ExecuteAsync(args);
            Assert.True(r.Success, r.Message);
        }

        var texts = SlideTexts(pptx);
        Assert.Equal(3, texts.Count);
        Assert.DoesNotContain(texts, t => t.Contains("乙部分"));
        Assert.Contains("甲部分", texts[1]);
        using var doc = PresentationDocument.Open(pptx, false);
        var pres = doc.PresentationPart!;
        // The last SlideIdList entry is the added slide; only validation errors in that slide's
        // part are counted.
        var added = (SlidePart)pres.GetPartById(pres.Presentation.SlideIdList!.Elements<P.SlideId>().Last().RelationshipId!.Value!);
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Where(e => e.Part?.Uri == added.Uri));
    }

    [Fact]
    public async Task MarkdownToPptx_WritesAValidPackage_WithLayoutThemeAndBoldRuns()
    {
        File.WriteAllBytes(Path.Combine(_dir, "fig.png"), Png);
        var md = Write("valid.md", "# 答辩\n\n## 结果\n**要点**\n\n![图](fig.png)\n");
        var pptx = Path.Combine(_dir, "valid.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx });
        Assert.True(made.Success, made.Message);

        using var doc = PresentationDocument.Open(pptx, false);
        var pres = doc.PresentationPart!;
        // The whole package must validate, with a theme on its single master, a layout on every
        // slide, and at least one bold run.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(doc).Select(e => e.Description));
        Assert.NotNull(pres.SlideMasterParts.Single().ThemePart);
        Assert.All(pres.SlideParts, s => Assert.NotNull(s.SlideLayoutPart));
        Assert.Contains(pres.SlideParts.SelectMany(s => s.Slide.Descendants<A.RunProperties>()), r => r.Bold?.Value == true);
    }

    [Fact]
    public async Task MarkdownToPptx_TemplateWithOneContentSlide_KeepsEverySection()
    {
        var tpl = Path.Combine(_dir, "tpl.pptx");
        // The template deck built here has a cover and one content slide.
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = Write("tpl.md", "# 模板\n\n## 样例\n样例正文\n"), ["outputPath"] = tpl });
        Assert.True(made.Success, made.Message);

        var md = Write("three.md", "# 答辩\n\n## 背景\n- 背景要点\n\n## 方法\n- 方法要点\n\n## 结论\n- 结论要点\n");
        var output = Path.Combine(_dir, "three.pptx");
        var filled = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = output, ["templatePath"] = tpl });
        Assert.True(filled.Success, filled.Message);

        var texts = SlideTexts(output);
        // Four slides come out, the cover and three sections, although the template has only one
        // content slide.
        Assert.Equal(4, texts.Count);
        Assert.Contains("答辩", texts[0]);
        Assert.Contains("背景要点", texts[1]);
        Assert.Contains("方法要点", texts[2]);
        Assert.Contains("结论要点", texts[3]);
    }

    [Fact]
    public async Task MarkdownToPptx_JpegImage_KeepsItsAspectRatio()
    {
        // A JPEG start and frame header for 960 × 480 pixels.
        File.WriteAllBytes(Path.Combine(_dir, "wide.jpg"), Convert.FromHexString("FFD8FFC000110801E003C003012200021101031101FFD9"));
        var md = Write("photo.md", "## 照片\n![](wide.jpg)\n");
        var pptx = Path.Combine(_dir, "photo.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx });
        Assert.True(made.Success, made.Message);

        using var doc = PresentationDocument.Open(pptx, false);
        var size = doc.PresentationPart!.SlideParts.Single().Slide.Descendants<P.Picture>().Single().ShapeProperties!.Transform2D!.Extents!;
        // The picture's width in EMU is twice its height, the 2:1 proportion of the JPEG header.
        Assert.Equal(2 * size.Cy!.Value, size.Cx!.Value);
    }

    [Fact]
    public async Task MarkdownToPptx_ThreeColumns_KeepEachBlockInsideItsCardAndAboveIt()
    {
        // A quote, a paragraph and a list item, one block for each of the three columns.
        var md = Write("cols.md", "## 三栏\n> 甲引文\n\n乙段正文\n\n- 丙项\n");
        var pptx = Path.Combine(_dir, "cols.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx, ["layout"] = "three-column" });
        Assert.True(made.Success, made.Message);

        using var doc = PresentationDocument.Open(pptx, false);
        var shapes = doc.PresentationPart!.SlideParts.Single().Slide.CommonSlideData!.ShapeTree!.Elements<P.Shape>().ToList();
        (long x, long r) Span(P.Shape s) => (s.ShapeProperties!.Transform2D!.Offset!.X!.Value, s.ShapeProperties.Transform2D.Offset.X!.Value + s.ShapeProperties.Transform2D.Extents!.Cx!.Value);
        // The column cards are the shapes filled with solid 1B2A4A.
        var cards = shapes.Where(s => s.ShapeProperties!.GetFirstChild<A.SolidFill>()?.RgbColorModelHex?.Val == "1B2A4A").ToList();
        foreach (var text in new[] { "甲引文", "乙段正文", "• 丙项" })
        {
            var shape = shapes.Single(s => s.InnerText == text);
            // Single requires exactly one card whose horizontal span contains the block's left
            // edge.
            var card = cards.Single(c => Span(c).x <= Span(shape).x && Span(shape).x < Span(c).r);
            Assert.True(Span(shape).r <= Span(card).r, text);
            Assert.True(shapes.IndexOf(card) < shapes.IndexOf(shape), text); // the card is drawn behind
        }
    }

    [Fact]
    public async Task MarkdownToPptx_GridOfFiveImages_StaysOnTheSlideWithoutOverlap()
    {
        // A PNG start and header for 1600 × 1200 pixels.
        File.WriteAllBytes(Path.Combine(_dir, "photo.png"), Convert.FromHexString("89504E470D0A1A0A0000000D4948445200000640000004B00802000000"));
        // Five copies of the same image on one slide with the grid layout.
        var md = Write("grid.md", "## 图集\n" + string.Concat(Enumerable.Repeat("![](photo.png)\n", 5)));
        var pptx = Path.Combine(_dir, "grid.pptx");
        var made = await new MarkdownToPptxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = pptx, ["layout"] = "grid" });
        Assert.True(made.Success, made.Message);

        using var doc = PresentationDocument.Open(pptx, false);
        var boxes = doc.PresentationPart!.SlideParts.Single().Slide.Descendants<P.Picture>().Select(p => p.ShapeProperties!.Transform2D!)
            .Select(t => (x: t.Offset!.X!.Value, y: t.Offset.Y!.Value, r: t.Offset.X.Value + t.Extents!.Cx!.Value, b: t.Offset.Y.Value + t.Extents.Cy!.Value)).ToList();
        Assert.Equal(5, boxes.Count);
        // 6858000 EMU is 7.5 inches at 914400 EMU per inch; no picture may reach below it.
        Assert.All(boxes, b => Assert.True(b.b <= 6858000, $"bottom {b.b}"));
        for (int i = 0; i < boxes.Count; i++)
            for (int j = i + 1; j < boxes.Count; j++)
                Assert.False(boxes[i].x < boxes[j].r && boxes[j].x < boxes[i].r && boxes[i].y < boxes[j].b && boxes[j].y < boxes[i].b, $"{i} and {j} overlap");
    }

    [Fact]
    public async Task MarkdownToXlsx_TwoSectionsWithTheSameHeading_GetDistinctSheetNames()
    {
        var md = Write("twice.md", "## 数据\n| 样本 | 数值 |\n|---|---|\n| S1 | 3.5 |\n\n## 数据\n| 样本 | 数值 |\n|---|---|\n| S2 | 4.0 |\n");
        var xlsx = Path.Combine(_dir, "twice.xlsx");
        var made = await new MarkdownToXlsxService().ExecuteAsync(new Dictionary<string, object> { ["inputPath"] = md, ["outputPath"] = xlsx });
        Assert.True(made.Success, made.Message);

        using var doc = SpreadsheetDocument.Open(xlsx, false);
        // The second sheet with the heading 数据 is named "数据 (2)", since sheet names in a workbook
        // must differ.
        Assert.Equal(new[] { "数据", "数据 (2)" }, doc.WorkbookPart!.Workbook.Sheets!.Elements<S.Sheet>().Select(s => s.Name!.Value));
    }
}
