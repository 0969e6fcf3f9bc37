/*
 * Turns a PDF into plain text, per-page texts and per-page character spans, using PdfPig and
 * falling back to OCR for pages that look scanned. Extract checks that the file exists and its
 * size, then opens it with an explicit or cached password. It walks the pages in order: each
 * page's text is rebuilt from word coordinates, OCR text replaces it when the page has few visible
 * characters and some images, and the trimmed text is appended with a trailing newline while its
 * span is recorded. RequiresPassword and TryPassword let a caller detect encryption and confirm a
 * password first; a successful TryPassword caches the password for later Extract and
 * ExtractMetadata calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Features.Ocr;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Exceptions;

namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// PDF 文本提取核心：PdfPig 逐页抽取 + 扫描件整页 OCR 回退。
/// </summary>
public static class PdfTextExtractor
{
    /// <summary>超过此大小不尝试解析，避免大文件冻结服务（100 MB）。</summary>
    public const long MaxFileBytes = 100L * 1024 * 1024;

    /// <summary>最多提取页数，防止超长文档把 UI/内存拖垮。</summary>
    public const int MaxPages = 800;

    /// <summary>OCR 最多识别页数（成本/时间护栏）。</summary>
    public const int MaxOcrPages = 30;

    /// <summary>单页嵌入图最多识别张数（防止一页几百张图独占时间）。</summary>
    private const int MaxImagesPerPage = 4;

    /// <summary>单页提取字符若低于该阈值且含图片，视为扫描页。</summary>
    private const int ScannedPageMinChars = 10;

    /// <summary>该 PDF 是否需要密码（打开即失败）。</summary>
    public static bool RequiresPassword(string path)
    {
        // Opening without a password is the test: only the encrypted-document exception means a
        // password is needed, and any other failure, such as corruption or a missing file, reports
        // false.
        try
        {
            using var doc = PdfDocument.Open(path, BuildOptions(null));
            return false;
        }
        catch (PdfDocumentEncryptedException)
        {
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>尝试用密码打开（验证密码是否正确）。</summary>
    public static bool TryPassword(string path, string password)
    {
        try
        {
            using var doc = PdfDocument.Open(path, BuildOptions(password));
            // Touching NumberOfPages makes the check go beyond Open; an exception from either one
            // counts as a wrong password.
            _ = doc.NumberOfPages;
            // The password is cached only after the open succeeded, so later calls that pass a
            // null password reuse it.
            if (!string.IsNullOrEmpty(password))
                PdfPasswordStore.Set(path, password);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 解析 PDF 全部基础信息（文本 / 页数 / OCR 标记 / 元数据 / 文件大小）。
    /// password=null 时先查进程内缓存。
    /// </summary>
    public static PdfParseResult Extract(string? path, string? password = null)
    {
        var result = new PdfParseResult();

        // Each early exit returns with Error set and Text empty, so HasText is false for the
        // caller.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            result.Error = "文件不存在";
            return result;
        }

        long fileBytes;
        try
        {
            fileBytes = new FileInfo(path).Length;
        }
        catch (Exception ex)
        {
            result.Error = "无法读取文件信息：" + ex.Message;
            return result;
        }

        // 大小护栏
        if (fileBytes > MaxFileBytes)
        {
            // Example: a 150 MB file exceeds the 104,857,600-byte limit and is rejected before
            // PdfPig opens it, and the message shows its size as "150 MB".
            result.TooLarge = true;
            result.Error =
                $"PDF 文件过大（{FormatSize(fileBytes)}），超过 {FormatSize(MaxFileBytes)} 上限，请先拆分或压缩后再导入";
            return result;
        }

        // An explicit password wins over the cached one; with neither, pwd stays null and
        // BuildOptions sets no password.
        var pwd = password ?? PdfPasswordStore.Get(path);

        PdfDocument document;
        try
        {
            document = PdfDocument.Open(path, BuildOptions(pwd));
        }
        catch (PdfDocumentEncryptedException)
        {
            // PasswordRequired lets callers tell encryption apart from corruption and ask the user
            // for a password.
            result.PasswordRequired = true;
            result.Error = "PDF 已加密，需要密码才能解析。请解除密码保护后再导入，或使用支持输入密码的入口重新上传";
            return result;
        }
        catch (Exception ex)
        {
            result.Error = "PDF 无法解析（文件可能已损坏或使用了不支持的格式）：" + ex.Message;
            return result;
        }

        // 释放与 OCR 收尾必须只走一条路径
        using (document)
        {
            IOcrService? ocr = null;
            try
            {
                // OCR is optional: when the service is missing or its lookup throws, ocr stays
                // null, pages are still read, and scanned pages keep whatever text was extracted.
                ocr = AppServiceProvider.TryGetService<IOcrService>();
            }
            catch (Exception)
            {
                ocr = null;
            }

            var pageTexts = new List<string>();
            var pageSpans = new List<CharSpan>();
            var sb = new StringBuilder();
            int totalPages = 0;
            int scannedPages = 0;
            int ocrPages = 0;

            try
            {
                foreach (var page in document.GetPages())
                {
                    // The check runs before the increment, so exactly MaxPages pages are read and
                    // the warning is added only when an 801st page is actually reached.
                    if (totalPages >= MaxPages)
                    {
                        result.Warning = AppendWarning(result.Warning, $"文档超过 {MaxPages} 页，仅解析前 {MaxPages} 页");
                        break;
                    }
                    totalPages++;

                    var pageText = ExtractPageText(page, totalPages);
                    int visible = CountVisible(pageText);

                    int imageCount = 0;
                    try { imageCount = page.NumberOfImages; } catch { /* 图片数枚举失败忽略 */ }

                    // A page counts as scanned only with under 10 visible characters and at least
                    // one image; for example, a page with 3 stray characters and one image
                    // qualifies, but a blank page with no images does not.
                    bool looksScanned = visible < ScannedPageMinChars && imageCount > 0;
                    if (looksScanned)
                    {
                        scannedPages++;
                        // Every page OCR runs on uses up the budget, whether it recognised text
                        // or not.
                        if (ocr != null && ocrPages < MaxOcrPages)
                        {
                            var ocrText = TryOcrPage(page, ocr, totalPages);
                            ocrPages++;
                            if (!string.IsNullOrWhiteSpace(ocrText))
                            {
                                // OCR text replaces the page text only when it is non-blank;
                                // otherwise the few extracted characters are kept.
                                pageText = ocrText;
                                result.UsedOcr = true;
                            }
                        }
                    }

                    // 统一换行符为 \n（PDF 常出现 \r\n / \r），否则注入上下文里会残留 \r
                    pageText = KnowledgeDbHelper.NormalizeNewlines(pageText);

                    // 记录每页在拼接结果中的区间；空页保留 PageTexts 下标，并用空 span 对齐。
                    int spanStart = sb.Length;
                    // pageTexts keeps the untrimmed, normalized text with one entry per page read,
                    // so its indexes match pageSpans.
                    pageTexts.Add(pageText);
                    if (!string.IsNullOrWhiteSpace(pageText))
                    {
                        // Example: if the first page trims to "Intro" (5 characters), its span is
                        // [0,5), the '\n' sits at index 5, and the next page starts at 6; spans
                        // never include the separator.
                        var pageBody = pageText.Trim();
                        sb.Append(pageBody).Append('\n');
                        pageSpans.Add(new CharSpan(spanStart, spanStart + pageBody.Length));
                    }
                    else
                    {
                        pageSpans.Add(new CharSpan(spanStart, spanStart));
                    }
                }
            }
            catch (Exception ex)
            {
                // 枚举阶段的异常（例如损坏的 xref 导致 GetPages 中途失败）
                if (sb.Length == 0)
                {
                    // With no text collected the whole parse fails, but PageCount still reports
                    // how many pages were reached.
                    result.PageCount = totalPages;
                    result.Error = "PDF 页面读取失败（文件可能已损坏）：" + ex.Message;
                    return result;
                }
                // Pages appended before the failure are kept, so the text and spans gathered so
                // far stay consistent.
                result.Warning = AppendWarning(result.Warning, "部分页面读取失败，内容可能不完整");
            }

            try
            {
                // The document's page count is capped at MaxPages but never falls below the pages
                // actually read; for example, 1000 pages gives 800, and if NumberOfPages throws,
                // the count of pages read is used.
                result.PageCount = Math.Max(totalPages, Math.Min(document.NumberOfPages, MaxPages));
            }
            catch
            {
                result.PageCount = totalPages;
            }

            result.PageTexts = pageTexts;
            result.PageSpans = pageSpans;
            // Every page body is already trimmed, so trimming here only drops the final '\n', and
            // spans of non-empty pages still point at the same characters.
            result.Text = sb.ToString().Trim();

            // 元数据独立 try/catch（异常时给默认实例）
            try
            {
                result.Metadata = ReadMetadata(document);
            }
            catch
            {
                result.Metadata = new DocumentMetadata();
            }

            result.ScannedPageCount = scannedPages;

            // Error is set only when no text was gathered at all; the message tells apart scanned
            // pages with no OCR service, scanned pages with OCR present, and documents with no
            // scanned pages.
            if (!result.HasText)
            {
                if (scannedPages > 0 && ocr == null)
                    result.Error = "该 PDF 疑似扫描件，需要 OCR 识别，但 OCR 组件当前不可用；请提供 Word 版或稍后重试";
                else if (scannedPages > 0)
                    result.Error = "该 PDF 为扫描件，已尝试 OCR 但未识别到文字；请提供更清晰的扫描件或 Word 版";
                else
                    result.Error = "未能从 PDF 提取到文字（可能为图片型 PDF、字体/编码不支持或内容为空）；请尝试转为 Word 后再导入";
            }
            else if (result.UsedOcr)
            {
                // ocrPages counts every OCR attempt, including attempts that found nothing, so it
                // can exceed the number of pages whose text was replaced.
                result.Warning = AppendWarning(result.Warning, $"已对 {ocrPages} 个扫描页使用 OCR 识别，结果可能存在误差");
            }
            else if (scannedPages > 0)
            {
                // Reached when scanned pages exist but no OCR text was used, while other pages
                // still supplied text.
                result.Warning = AppendWarning(result.Warning, $"文档包含 {scannedPages} 个扫描页，未参与 OCR，内容可能缺失");
            }

            return result;
        }
    }

    /// <summary>
    /// 仅读取 PDF 元数据（标题 / 作者 / 关键词），单独 try/catch。
    /// </summary>
    public static DocumentMetadata ExtractMetadata(string path)
    {
        // Every failure, including a missing or wrong cached password, yields an empty metadata
        // object instead of an exception.
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return new DocumentMetadata();
            var pwd = PdfPasswordStore.Get(path);
            using var document = PdfDocument.Open(path, BuildOptions(pwd));
            return ReadMetadata(document);
        }
        catch
        {
            return new DocumentMetadata();
        }
    }

    /// <summary>
    /// Height in PDF points of each baseline bucket that ExtractPageText uses to group words into
    /// lines.
    /// </summary>
    private const int ParagraphVerticalTolerance = 2; // PDF 点

    private static ParsingOptions BuildOptions(string? password)
    {
        // Lenient parsing and skipping missing fonts let damaged or partly embedded PDFs open; an
        // empty password is treated as none.
        var opt = new ParsingOptions { UseLenientParsing = true, SkipMissingFonts = true };
        if (!string.IsNullOrEmpty(password))
            opt.Password = password;
        return opt;
    }

    private static string ExtractPageText(Page page, int pageNo)
    {
        // 1) 按词坐标重排（比 page.Text 更接近真实阅读顺序）
        try
        {
            var words = page.GetWords().ToList();
            if (words.Count > 0)
            {
                // Words are bucketed into lines by rounding their baseline to a multiple of 2
                // points, so bottoms of 699.3 and 700.8 both land in 700. Lines are ordered by
                // descending key, because PDF y grows upward. Within a line, words are ordered
                // left to right and joined by spaces.
                var lines = words
                    .GroupBy(w => Math.Round(w.BoundingBox.Bottom / ParagraphVerticalTolerance) * ParagraphVerticalTolerance)
                    .OrderByDescending(g => g.Key)
                    .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));

                var sb2 = new StringBuilder();
                foreach (var line in lines)
                {
                    var t = line.Trim();
                    if (t.Length > 0) sb2.AppendLine(t);
                }
                // If the words form only blank lines, or word extraction throws, page.Text is used
                // instead.
                if (sb2.Length > 0) return sb2.ToString();
            }
        }
        catch (Exception)
        {
            // 坐标重排失败则回退 Text
        }

        // 2) 直接 Text
        try
        {
            return page.Text ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Only the title, author, subject and keywords are copied, with null values becoming empty;
    /// Year keeps its empty default.
    /// </summary>
    private static DocumentMetadata ReadMetadata(PdfDocument pdf)
    {
        var info = pdf.Information;
        return new DocumentMetadata
        {
            Title    = info.Title   ?? "",
            Authors  = info.Author  ?? "",
            Subject  = info.Subject ?? "",
            Keywords = info.Keywords ?? ""
        };
    }

    /// <summary>
    /// Joins the trimmed text of the first images that yield text and stops after four of them; it
    /// returns an empty string rather than null when nothing is recognized.
    /// </summary>
    private static string? TryOcrPage(Page page, IOcrService ocr, int pageNo)
    {
        var sb = new StringBuilder();
        int used = 0;
        try
        {
            foreach (var img in page.GetImages())
            {
                if (used >= MaxImagesPerPage) break;   // 每页 OCR 上限
                byte[]? png;
                try
                {
                    if (!img.TryGetPng(out png) || png == null || png.Length == 0) continue;
                }
                catch (Exception)
                {
                    continue;
                }
                var text = RecognizePng(ocr, png);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    sb.AppendLine(text.Trim());
                    used++;   // 只对真正识别到文字的图张数计数
                }
            }
        }
        catch (Exception)
        {
            // 图片枚举失败时返回已识别部分
        }
        return sb.ToString().Trim();
    }

    private static string RecognizePng(IOcrService ocr, byte[] png)
    {
        try
        {
            // Task.Run 包装以避免在调用方同步上下文上等待
            var task = Task.Run(() => ocr.RecognizeImageBytesAsync(png, CancellationToken.None));
            // Blocks until OCR finishes, with no cancellation or timeout; any exception becomes an
            // empty string, which callers treat as no text.
            return task.GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// Counts characters that are neither whitespace nor control characters, so a page of only line
    /// breaks scores 0.
    /// </summary>
    private static int CountVisible(string text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        int n = 0;
        foreach (var c in text)
        {
            if (!char.IsWhiteSpace(c) && !char.IsControl(c)) n++;
        }
        return n;
    }

    /// <summary>
    /// Warnings are joined with a full-width semicolon, for example a page-limit warning followed
    /// by the OCR warning.
    /// </summary>
    private static string AppendWarning(string? current, string message)
        => string.IsNullOrEmpty(current) ? message : current + "；" + message;

    /// <summary>
    /// Uses 1024-based units with at most one decimal, so 1536 gives "1.5 KB" and 104857600 gives
    /// "100 MB".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:0.#} KB";
        return $"{bytes / (1024.0 * 1024):0.#} MB";
    }
}
