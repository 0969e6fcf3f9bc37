/*
 * Covers two shared services: SessionContext, which carries the current session scope through
 * async code, and DocumentParser, which turns each accepted file type into text with metadata.
 * RunTurnAsync mimics one chat turn by setting a scope and then hopping threads, and two turns run
 * at once to show that each keeps its own values. The parser tests build real docx, pptx, xlsx and
 * pdf files with the OpenXML SDK and PdfPig and write the text formats directly. They check
 * content, file type, metadata and the failure results.
 */
using System.Text;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Infrastructure;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Tests;

/// <summary>SessionContext and DocumentParser: these wait for PermissionPolicy and PdfTextExtractor to build.</summary>
public class SharedTypesWaitingTests
{
    // ── SessionContext ──

    private static async Task<(string? id, bool unattended, string? project)> RunTurnAsync(string sessionId, bool scheduled)
    {
        // As AgentScheduler does for a scheduled task, then as ChatSessionService opens the turn.
        if (scheduled) SessionContext.MarkUnattended(sessionId);
        // Unattended is read from CurrentUnattended before the new scope is assigned, and only the
        // turn that called MarkUnattended is expected to see true.
        SessionContext.Current = new SessionScope
        {
            SessionId = sessionId,
            ActiveProjectName = "proj-" + sessionId,
            Unattended = SessionContext.CurrentUnattended
        };
        // A delay, a yield and a Task.Run body with ConfigureAwait(false) move the work onto other
        // threads, so the values must travel with the execution context rather than the thread.
        await Task.Delay(20);
        await Task.Yield();
        var inner = await Task.Run(async () =>
        {
            await Task.Delay(10).ConfigureAwait(false);
            return (SessionContext.CurrentSessionId, SessionContext.CurrentUnattended, SessionContext.CurrentProjectName);
        });
        // After the hops, the outer turn still sees its own session, even though the other turn
        // set a different one meanwhile.
        Assert.Equal(sessionId, SessionContext.CurrentSessionId);
        return inner;
    }

    [Fact]
    public async Task SessionContext_FlowsAcrossAwaitsAndStaysInsideItsSession()
    {
        // Starts from no scope, so the final checks can show that the turns did not leak theirs.
        SessionContext.Current = null;
        // Both turns start before either is awaited, so their awaits interleave.
        var a = RunTurnAsync("A", scheduled: true);
        var b = RunTurnAsync("B", scheduled: false);
        var results = await Task.WhenAll(a, b);

        Assert.Equal(("A", true, "proj-A"), results[0]);
        Assert.Equal(("B", false, "proj-B"), results[1]);
        // A turn's scope never reaches back into the flow that started it.
        Assert.Null(SessionContext.Current);
        Assert.False(SessionContext.CurrentUnattended);
    }

    [Fact]
    public void SessionContext_EnsureScope_NeverReusesAnotherSessionsScope()
    {
        SessionContext.Current = null;
        // EnsureScope with an id creates a scope for A. Called with no id, it returns that current
        // scope rather than a new one.
        SessionContext.MarkUnattended("A");
        SessionContext.EnsureScope("A").ParentContextSummary = "A did step 1";
        Assert.Same(SessionContext.Current, SessionContext.EnsureScope());

        // Switching to B gives a fresh scope: A's unattended mark and parent summary do not carry
        // over.
        var b = SessionContext.EnsureScope("B");
        Assert.Equal("B", SessionContext.CurrentSessionId);
        Assert.False(SessionContext.CurrentUnattended);
        Assert.Null(SessionContext.CurrentParentContextSummary);
        Assert.Same(b, SessionContext.Current);
        // Clears the scope so it does not reach later tests that run on this thread.
        SessionContext.Current = null;
    }

    // ── DocumentParser ──

    private static string Dir()
    {
        // A unique directory per call keeps the generated files of separate tests apart.
        var d = Path.Combine(Path.GetTempPath(), "ap-parse-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    private static string MakeDocx(string dir)
    {
        var path = Path.Combine(dir, "thesis.docx");
        // The using declaration disposes the package when the method returns, which saves it
        // before the caller parses the path.
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        // A heading paragraph, a table cell, and a paragraph split over two runs: the parser must
        // read table text and join runs without a gap.
        doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
            new W.Paragraph(new W.Run(new W.Text("第一章 绪论"))),
            new W.Table(new W.TableRow(new W.TableCell(new W.Paragraph(new W.Run(new W.Text("表格单元")))))),
            new W.Paragraph(new W.Run(new W.Text("深度学习")), new W.Run(new W.Text("方法")))));
        // Title and creator are checked later as Metadata.Title and Metadata.Authors.
        doc.PackageProperties.Title = "毕业论文";
        doc.PackageProperties.Creator = "张三";
        return path;
    }

    private static string MakePptx(string dir)
    {
        var path = Path.Combine(dir, "talk.pptx");
        using var doc = PresentationDocument.Create(path, PresentationDocumentType.Presentation);
        var pres = doc.AddPresentationPart();
        pres.Presentation = new P.Presentation();
        var ids = new P.SlideIdList();
        // Slide ids in the id list start at 256, the lowest value the OOXML schema allows.
        uint id = 256;
        foreach (var title in new[] { "研究背景", "实验结果" })
        {
            var slide = pres.AddNewPart<SlidePart>();
            // Each slide holds a minimal shape tree: group properties plus one text shape carrying
            // the title.
            slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                    new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                new P.GroupShapeProperties(),
                new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "t" },
                        new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(),
                    new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text(title))))))));
            // The id list links each slide part by its relationship id, in order.
            ids.Append(new P.SlideId { Id = id++, RelationshipId = pres.GetIdOfPart(slide) });
        }
        pres.Presentation.Append(ids);
        return path;
    }

    private static string MakeXlsx(string dir)
    {
        var path = Path.Combine(dir, "data.xlsx");
        using var doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = doc.AddWorkbookPart();
        wb.Workbook = new S.Workbook();
        var sst = wb.AddNewPart<SharedStringTablePart>();
        // A1 holds shared-string index 0, which refers to the only item in the table, while B1
        // holds its number directly. The expected text shows the row as the two values joined by a
        // tab.
        sst.SharedStringTable = new S.SharedStringTable(new S.SharedStringItem(new S.Text("样本量")));
        var ws = wb.AddNewPart<WorksheetPart>();
        ws.Worksheet = new S.Worksheet(new S.SheetData(new S.Row(
            new S.Cell { CellReference = "A1", DataType = S.CellValues.SharedString, CellValue = new S.CellValue("0") },
            new S.Cell { CellReference = "B1", CellValue = new S.CellValue("128") })));
        // The sheet entry links the worksheet part by relationship id and supplies the sheet name
        // the parser is expected to print.
        wb.Workbook.AppendChild(new S.Sheets(new S.Sheet { Id = wb.GetIdOfPart(ws), SheetId = 1, Name = "结果" }));
        return path;
    }

    private static string MakePdf(string dir)
    {
        var path = Path.Combine(dir, "paper.pdf");
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Two A4-sized pages of 595 by 842 points, one line each, so the parser can report two
        // pages and two page spans.
        builder.AddPage(595, 842).AddText("Attention Is All You Need", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        builder.AddPage(595, 842).AddText("Second page results", 12, new UglyToad.PdfPig.Core.PdfPoint(50, 700), font);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    [Fact]
    public void DocumentParser_ReadsEachKindItAccepts()
    {
        var dir = Dir();
        IDocumentParser parser = new DocumentParser();
        // Text fixtures are written as UTF-8 so the Chinese content reads back unchanged.
        void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text, Encoding.UTF8);
        Write("notes.txt", "纯文本笔记");
        Write("readme.md", "# 标题\n正文段落");
        Write("table.csv", "name,score\n李四,95");
        Write("main.tex", @"\section{引言} 本文研究");
        Write("refs.bib", "@article{vaswani2017, title={Attention}}");
        // The title holds an entity and the script holds text that must not appear. The body holds
        // escaped angle brackets that must come out decoded.
        Write("page.html", "<html><head><title>Page &amp; Title</title><script>var x='hidden';</script></head>" +
                           "<body><p>正文&lt;一&gt;</p><div>第二段</div></body></html>");

        var cases = new (string file, string[] expected)[]
        {
            (MakeDocx(dir), new[] { "第一章 绪论", "表格单元", "深度学习方法" }),
            (MakePptx(dir), new[] { "研究背景", "实验结果" }),
            (MakeXlsx(dir), new[] { "结果", "样本量\t128" }),
            (MakePdf(dir), new[] { "Attention Is All You Need", "Second page results" }),
            (Path.Combine(dir, "notes.txt"), new[] { "纯文本笔记" }),
            (Path.Combine(dir, "readme.md"), new[] { "# 标题", "正文段落" }),
            (Path.Combine(dir, "table.csv"), new[] { "李四,95" }),
            (Path.Combine(dir, "main.tex"), new[] { @"\section{引言}" }),
            (Path.Combine(dir, "refs.bib"), new[] { "vaswani2017" }),
            (Path.Combine(dir, "page.html"), new[] { "正文<一>", "第二段" }),
        };
        // For every accepted type, CanParse agrees and Parse succeeds. FileType must be the
        // extension with its dot, each expected fragment must be present, and ParseContent must
        // return the same text as Parse.
        foreach (var (file, expected) in cases)
        {
            Assert.True(parser.CanParse(file), file);
            var r = parser.Parse(file);
            Assert.True(r.Success, file + ": " + r.Error);
            Assert.Equal(Path.GetExtension(file), r.FileType);
            foreach (var e in expected) Assert.Contains(e, r.Content);
            Assert.Equal(r.Content, parser.ParseContent(file));
        }

        var docx = parser.Parse(cases[0].file);
        Assert.Equal("毕业论文", docx.Metadata.Title);
        Assert.Equal("张三", docx.Metadata.Authors);
        // The PDF reports one page span per page.
        var pdf = parser.Parse(cases[3].file);
        Assert.Equal(2, pdf.PageCount);
        Assert.Equal(2, pdf.PageSpans.Count);
        var html = parser.Parse(cases[9].file);
        Assert.Equal("Page & Title", html.Metadata.Title);
        Assert.DoesNotContain("hidden", html.Content);
    }

    [Fact]
    public void DocumentParser_UnknownOrMissingFile_FailsWithReason()
    {
        var dir = Dir();
        var parser = new DocumentParser();
        var unknown = Path.Combine(dir, "script.xyz");
        // With an unknown extension, CanParse is false and Parse fails with the extension named in
        // the error.
        File.WriteAllText(unknown, "print('hi')");

        Assert.False(parser.CanParse(unknown));
        var r = parser.Parse(unknown);
        Assert.False(r.Success);
        Assert.Contains(".xyz", r.Error);
        // fs_read reads any other file as plain text through ParseContent.
        Assert.Equal("print('hi')", parser.ParseContent(unknown));

        // A missing file gives a failed result with a non-empty error, not an exception.
        var missing = parser.Parse(Path.Combine(dir, "gone.pdf"));
        Assert.False(missing.Success);
        Assert.False(string.IsNullOrWhiteSpace(missing.Error));

        var broken = Path.Combine(dir, "broken.docx");
        // A docx that is not a zip archive makes Parse return a failure, while ParseContent throws
        // InvalidOperationException instead of returning text.
        File.WriteAllText(broken, "not a zip");
        var b = parser.Parse(broken);
        Assert.False(b.Success);
        Assert.Throws<InvalidOperationException>(() => parser.ParseContent(broken));
    }
}
