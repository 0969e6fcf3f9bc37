/*
 * Turns files into plain text plus metadata behind IDocumentParser. Parse checks that the file
 * exists and its extension is on the list, then dispatches on the lower-cased extension. PDFs go
 * wholly to PdfTextExtractor and keep its success flag. Office files are read through OpenXml,
 * HTML is stripped with regular expressions, and the other text types are read as UTF-8. Every
 * non-PDF branch then shares one rule: no extracted text means failure. ParseContent wraps Parse
 * for callers that only want the body and prefer exceptions.
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Documents;

/// <summary>文献/文档统一解析入口（知识库导入、文件夹监听、fs_read、评审等共用）。</summary>
public interface IDocumentParser
{
    /// <summary>按扩展名判断是否能解析。</summary>
    bool CanParse(string filePath);

    /// <summary>解析为统一结果；失败时 Success=false 并带 Error，不抛异常。</summary>
    DocumentParseResult Parse(string filePath);

    /// <summary>只要正文。不在解析清单里的扩展名按纯文本读取；解析失败时抛出带原因的异常。</summary>
    string ParseContent(string filePath);
}

/// <summary>
/// PDF 交给 PdfTextExtractor（含 OCR/密码处理）；Word/PowerPoint/Excel 用 OpenXml 取文字；
/// csv/txt/md/tex/bib 按文本读取；html 去标签取正文。
/// </summary>
public class DocumentParser : IDocumentParser
{
    /// <summary>
    /// The set ignores case, so ".PDF" passes CanParse; Parse lower-cases the extension separately
    /// for its switch.
    /// </summary>
    private static readonly HashSet<string> Supported = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".docx", ".pptx", ".xlsx", ".html", ".htm",
        ".txt", ".md", ".markdown", ".csv", ".tex", ".bib",
    };

    public bool CanParse(string filePath)
        => !string.IsNullOrWhiteSpace(filePath) && Supported.Contains(Path.GetExtension(filePath));

    public DocumentParseResult Parse(string filePath)
    {
        // A null path becomes "", so failure results still carry a non-null FilePath and FileType.
        var ext = Path.GetExtension(filePath ?? "").ToLowerInvariant();
        var result = new DocumentParseResult { FilePath = filePath ?? "", FileType = ext };
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return Fail(result, "文件不存在");
        if (!Supported.Contains(ext))
            return Fail(result, $"不支持的文件类型：{(ext.Length > 0 ? ext : "(无扩展名)")}");

        try
        {
            switch (ext)
            {
                // The PDF branch returns early, skipping the shared no-text check below. Its
                // Success, Error and Warning come straight from the extractor.
                case ".pdf":
                    var pdf = PdfTextExtractor.Extract(filePath);
                    result.Content = pdf.Text;
                    result.Metadata = pdf.Metadata;
                    result.PageSpans = pdf.PageSpans;
                    result.PageCount = pdf.PageCount;
                    result.IsScanned = pdf.ScannedPageCount > 0;
                    result.UsedOcr = pdf.UsedOcr;
                    result.PasswordRequired = pdf.PasswordRequired;
                    result.Warning = pdf.Warning;
                    result.Error = pdf.Error;
                    result.Success = pdf.HasText;
                    return result;
                case ".docx":
                    ReadDocx(filePath, result);
                    break;
                case ".pptx":
                    ReadPptx(filePath, result);
                    break;
                case ".xlsx":
                    ReadXlsx(filePath, result);
                    break;
                case ".html":
                case ".htm":
                    ReadHtml(filePath, result);
                    break;
                // Only the listed text types (.txt, .md, .markdown, .csv, .tex, .bib) reach this
                // branch, because unsupported extensions were rejected above.
                default:
                    result.Content = File.ReadAllText(filePath, Encoding.UTF8);
                    break;
            }
        }
        catch (Exception ex)
        {
            return Fail(result, "文档解析失败：" + ex.Message);
        }

        // A .docx with only blank paragraphs ends here with Success false; ??= keeps any error
        // already set.
        if (!result.HasText)
        {
            result.Success = false;
            result.Error ??= "未提取到文字";
        }
        return result;
    }

    public string ParseContent(string filePath)
    {
        // Unlisted extensions skip Parse and are read as UTF-8 text, so file errors surface as
        // ordinary IO exceptions.
        if (!CanParse(filePath))
            return File.ReadAllText(filePath, Encoding.UTF8);
        var r = Parse(filePath);
        // It throws only when there is no text and an error message; otherwise Content is
        // returned, even if empty.
        if (!r.HasText && !string.IsNullOrWhiteSpace(r.Error))
            throw new InvalidOperationException(r.Error);
        return r.Content;
    }

    private static DocumentParseResult Fail(DocumentParseResult r, string error)
    {
        r.Success = false;
        r.Error = error;
        return r;
    }

    private static void ReadDocx(string path, DocumentParseResult result)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var sb = new StringBuilder();
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body != null)
        {
            foreach (var p in body.Descendants<W.Paragraph>())
            {
                // Descendants also reaches paragraphs inside tables, so cell text comes out one
                // paragraph per line. Text runs are joined with no separator.
                var text = string.Concat(p.Descendants<W.Text>().Select(t => t.Text));
                if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
            }
        }
        result.Content = sb.ToString();
        var props = doc.PackageProperties;
        result.Metadata = new DocumentMetadata
        {
            Title = props.Title ?? "",
            Authors = props.Creator ?? "",
            Subject = props.Subject ?? "",
            Keywords = props.Keywords ?? "",
        };
    }

    private static void ReadPptx(string path, DocumentParseResult result)
    {
        using var doc = PresentationDocument.Open(path, false);
        var pres = doc.PresentationPart;
        var sb = new StringBuilder();
        var slideIds = pres?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>()
            ?? Enumerable.Empty<DocumentFormat.OpenXml.Presentation.SlideId>();
        // The counter advances for every slide id, even unresolvable ones. Headings therefore keep
        // their position number, and PageCount equals the number of ids.
        int no = 0;
        foreach (var id in slideIds)
        {
            no++;
            // pres is non-null inside the loop, because slideIds is empty whenever it is null.
            if (id.RelationshipId?.Value is not string rel || pres!.GetPartById(rel) is not SlidePart slide) continue;
            sb.AppendLine($"## 幻灯片 {no}");
            foreach (var para in slide.Slide.Descendants<A.Paragraph>())
            {
                var text = string.Concat(para.Descendants<A.Text>().Select(t => t.Text));
                if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(text);
            }
            sb.AppendLine();
        }
        result.Content = sb.ToString();
        result.PageCount = no;
        result.Metadata = new DocumentMetadata { Title = doc.PackageProperties.Title ?? "", Authors = doc.PackageProperties.Creator ?? "" };
    }

    private static void ReadXlsx(string path, DocumentParseResult result)
    {
        using var doc = SpreadsheetDocument.Open(path, false);
        var wb = doc.WorkbookPart;
        var sb = new StringBuilder();
        // Shared strings are loaded once per workbook and looked up by index in CellText.
        var shared = wb?.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(s => s.InnerText).ToList()
            ?? new List<string>();
        foreach (var sheet in wb?.Workbook?.Sheets?.Elements<Sheet>() ?? Enumerable.Empty<Sheet>())
        {
            if (sheet.Id?.Value is not string rel || wb!.GetPartById(rel) is not WorksheetPart ws) continue;
            sb.AppendLine($"## {sheet.Name?.Value}");
            // Cells are joined with tabs in stored order rather than placed by their column
            // reference.
            foreach (var row in ws.Worksheet.Descendants<Row>())
            {
                var cells = row.Elements<Cell>().Select(c => CellText(c, shared)).ToList();
                // Rows whose cells all yield empty text are left out.
                if (cells.Any(c => c.Length > 0)) sb.AppendLine(string.Join("\t", cells));
            }
            sb.AppendLine();
        }
        result.Content = sb.ToString();
    }

    private static string CellText(Cell c, List<string> shared)
    {
        var v = c.CellValue?.Text ?? "";
        // An index that fails to parse or is out of range falls through to the raw value: "3" with
        // only two shared strings returns "3".
        if (c.DataType?.Value == CellValues.SharedString && int.TryParse(v, out var i) && i >= 0 && i < shared.Count)
            return shared[i];
        if (c.DataType?.Value == CellValues.InlineString)
            return c.InlineString?.InnerText ?? "";
        // Other cell types return their stored value text unchanged.
        return v;
    }

    private static void ReadHtml(string path, DocumentParseResult result)
    {
        var html = File.ReadAllText(path, Encoding.UTF8);
        // Singleline lets the lazy pattern span newlines, and only the first title element is
        // taken.
        var title = Regex.Match(html, @"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Script and style blocks are removed with their contents first, so code never appears as
        // text; \1 requires the matching closing tag name.
        var text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Line breaks and block-closing tags become newlines before all other tags are stripped,
        // which keeps paragraph and row breaks.
        text = Regex.Replace(text, @"<(br|/p|/div|/h[1-6]|/li|/tr)[^>]*>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, @"<[^>]+>", " ");
        // Entities are decoded only after tags are stripped, so an encoded "&lt;b&gt;" survives as
        // literal text.
        text = WebUtility.HtmlDecode(text);
        // Runs of spaces, tabs and carriage returns collapse to one space per line, and empty
        // lines are dropped.
        var lines = text.Split('\n').Select(l => Regex.Replace(l, @"[ \t\r]+", " ").Trim()).Where(l => l.Length > 0);
        result.Content = string.Join("\n", lines);
        if (title.Success)
            result.Metadata = new DocumentMetadata { Title = WebUtility.HtmlDecode(title.Groups[1].Value).Trim() };
    }
}
