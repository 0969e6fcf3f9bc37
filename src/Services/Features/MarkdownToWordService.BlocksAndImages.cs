/*
 * Holds the block writers and image helpers of the Markdown-to-Word export. Before Markdown
 * parsing, colored span tags are turned into marker-delimited text. Mermaid and display-math
 * blocks are swapped for placeholders recorded in a shared dictionary, which the matching Restore
 * call later uses to put them back. Headings, rules, list items, quotes and code lines are each
 * appended to the Body as new paragraphs with their own OpenXML properties. Inline images are
 * found by LoadImageFromPath, identified by their leading bytes and inserted into a paragraph,
 * with bracketed alt text as the fallback. The file and error helpers pick an output path that is
 * not locked and turn write exceptions into user-facing messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
{
    /// <summary>
    /// Markdown 中的 span 标签会被这个库当成未知 HTML 原样吐出来，于是正文里就出现真标签。
    /// 这里先把这类标签换成占位符，转完正文再用 Word 的文字颜色属性补回去。
    /// 只是粗体强调（strong）交给 Word 自己的加粗属性，不在此范围内。
    /// </summary>
    private static string ProtectColorSpans(string markdown)
    {
        // Null and empty input come back unchanged, so callers need no separate guard.
        if (string.IsNullOrEmpty(markdown)) return markdown;

        // The content group is lazy and RegexOptions.Singleline is set, so a span ends at its
        // first closing tag and its content may run across lines.
        const string pattern = @"<span\s+style=""(?<style>[^""]+)""[^>]*>(?<content>.*?)</span>";

        return Regex.Replace(markdown, pattern, m =>
        {
            var style = m.Groups["style"].Value;
            var content = m.Groups["content"].Value;

            // The six-digit form is tried first, and the trailing \b rejects longer runs. "#abcd"
            // therefore matches neither form, and the span is dropped with only its text kept.
            var colorMatch = Regex.Match(style, @"color\s*:\s*(#[0-9a-fA-F]{6}|#[0-9a-fA-F]{3})\b");
            // A span with no usable color keeps its inner text but loses the tag, so no raw HTML
            // reaches the document.
            if (!colorMatch.Success) return content;

            var hex = colorMatch.Groups[1].Value.Substring(1).ToUpperInvariant();
            // Three-digit shorthand is widened by doubling each digit. For example, "#f0a" becomes
            // "F0A" and then "FF00AA", so later code always sees six upper-case hex digits.
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => new string(c, 2)));

            // 内容里可能还会换行，转之前先压成一行，免得段落被切开
            content = content.Replace("\r\n", "\n").Replace("\r", "\n")
                             .Replace("\n", PlaceholderAtStart);

            // 自定义占位符：\uE100 开始、\uE101 颜色 hex、\uE001 原换行、\uE102 结束
            return $"{MarkerBefore}{hex}{MarkerAfter}{content}{MarkerEnd}";
        }, RegexOptions.Singleline);
    }

    // 这些边界字符要选「不是真实排版字符」的 Unicode，免得包含误伤原文
    private const string MarkerBefore = "\uE100";
    private const string MarkerAfter = "\uE101";
    private const string MarkerEnd = "\uE102";
    private const string PlaceholderAtStart = "\uE001";

    /// <summary>
    /// Mermaid 源常含 <code>[标签]</code> 节点、<code>|连线文字|</code> 等，若原样走下面的 markdown 转换，
    /// <code>[...]</code> / <code>|...|</code> 会被当成链接或表格，产出错误的 OOXML，Word 会判定文件损坏。
    /// 这里先整块抽走，下游只收到一行单独的占位符（下面会用同样的 HTML 转义规则再放回占位符，避免和「已知 HTML 块」冲突）。
    /// </summary>
    private static string ProtectMermaidBlocks(string markdown, Dictionary<string, string> ph)
    {
        // The same ph dictionary must later be passed to RestoreMermaidBlocks so each placeholder
        // can be mapped back to its block.
        return MathMermaidProtector.ProtectMermaidBlocks(markdown, ph);
    }

    private static string RestoreMermaidBlocks(string markdown, Dictionary<string, string> ph)
    {
        return MathMermaidProtector.RestoreMermaidBlocks(markdown, ph);
    }

    /// <summary>
    /// $$…$$ 抽走（正文没段首时 <code>$</code> 嵌在文里会被 Markdig 当段内代码吃掉，导致 Word 里全是黑点）。
    /// 公式本身留给基础文本走原生 OMML 写进 w:m。
    /// </summary>
    private static string ProtectDisplayMathBlocks(string markdown, Dictionary<string, string> ph)
    {
        // Like the Mermaid pair, this shares ph with RestoreDisplayMathBlocks, which must run
        // after conversion using the same dictionary.
        return MathMermaidProtector.ProtectDisplayMathBlocks(markdown, ph);
    }

    private static string RestoreDisplayMathBlocks(string markdown, Dictionary<string, string> ph)
    {
        return MathMermaidProtector.RestoreDisplayMathBlocks(markdown, ph);
    }

    /// <summary>
    /// 添加标题到 Word 文档（基于 OpenXML）
    /// </summary>
    private void AddHeadingToWord(Body body, string text, string fontSize, int level, ExportOptions options)
    {
        var para = body.AppendChild(new Paragraph());
        var pPr = para.InsertAt(new ParagraphProperties(), 0);

        // 标题也要可设为大纲，供 Word「导航」侧栏与可访问性用
        int outlineHeadingLevel = Math.Clamp(level, 1, 6);
        pPr.AppendChild(new ParagraphStyleId { Val = $"Heading{outlineHeadingLevel}" });

        // 清除首行缩进
        var indentation = new Indentation { FirstLine = "0", FirstLineChars = 0 };
        var spacing = new SpacingBetweenLines();
        // The option value is multiplied by 240 to get twentieths of a point. A value of 0.5 gives
        // "120", which is 6 pt. Levels above 3 get an empty spacing element and keep the style's
        // own spacing.
        switch (level)
        {
            case 1: spacing.Before = ((int)(options.Heading1SpacingBefore * 240)).ToString(); spacing.After = ((int)(options.Heading1SpacingAfter * 240)).ToString(); break;
            case 2: spacing.Before = ((int)(options.Heading2SpacingBefore * 240)).ToString(); spacing.After = ((int)(options.Heading2SpacingAfter * 240)).ToString(); break;
            case 3: spacing.Before = ((int)(options.Heading3SpacingBefore * 240)).ToString(); spacing.After = ((int)(options.Heading3SpacingAfter * 240)).ToString(); break;
        }
        // Spacing is appended before indentation because the WordprocessingML schema orders
        // w:spacing ahead of w:ind inside paragraph properties.
        pPr.Append(spacing);
        pPr.Append(indentation);

        AddHeadingRun(para, text, fontSize, level, options);
    }

    /// <summary>
    /// 把字典里不同来源的值（字符串、JsonElement、数字、null）统一转成字符串
    /// </summary>
    private static string? GetDictStr(Dictionary<string, object> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw) || raw == null) return null;
        if (raw is string s) return s;
        // A string-kind JsonElement is unwrapped with GetString so the value carries no JSON
        // quotes. Any other kind falls to ToString, so a boxed int 12 becomes "12".
        if (raw is JsonElement el && el.ValueKind == JsonValueKind.String) return el.GetString();
        return raw.ToString();
    }

    /// <summary>
    /// 导出时写盘前：若目标路径的文件已被 Word/WPS 打开（无法删除），改用「名-2.docx」之类避免报错。
    /// </summary>
    private static string ResolveOutputPath(string outputPath)
    {
        if (string.IsNullOrEmpty(outputPath)) return outputPath;
        var dir = Path.GetDirectoryName(outputPath) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(outputPath);
        var ext = Path.GetExtension(outputPath);
        var cur = outputPath;
        var n = 1;
        // A missing file ends the loop at once. An existing file is opened exclusively: if that
        // works, it is unlocked and is returned to be overwritten.
        while (File.Exists(cur))
        {
            try
            {
                using (File.Open(cur, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return cur;
            }
            catch (IOException)
            {
                // Only IOException moves to the next name. A locked "report.docx" is followed by
                // "report-1.docx", then "report-2.docx", and so on. Other exceptions, such as
                // UnauthorizedAccessException, reach the caller.
                cur = Path.Combine(dir, $"{baseName}-{n++}{ext}");
            }
        }
        return cur;
    }

    private static string PtToHalfPt(double pt) =>
        ((int)Math.Round(pt * 2.0)).ToString();

    /// <summary>
    /// 向标题段落添加带样式的 Run（文字必须单独一个 Run）
    /// </summary>
    private void AddHeadingRun(Paragraph para, string text, string fontSize, int level, ExportOptions options)
    {
        var run = para.AppendChild(new Run());
        var runProps = run.AppendChild(new RunProperties());

        // Levels outside 1 to 3 fall back to the level-1 font and are always bold.
        var fontName = level switch
        {
            1 => options.Heading1FontName,
            2 => options.Heading2FontName,
            3 => options.Heading3FontName,
            _ => options.Heading1FontName
        };
        // The font is set for the ASCII, high-ANSI and East Asian slots, so Chinese text in a
        // heading uses the same face as Latin text.
        runProps.AppendChild(new RunFonts { Ascii = fontName, HighAnsi = fontName, EastAsia = fontName });

        var bold = level switch
        {
            1 => options.Heading1Bold,
            2 => options.Heading2Bold,
            3 => options.Heading3Bold,
            _ => true
        };
        if (bold) runProps.AppendChild(new Bold());
        // fontSize is expected already in half-points. It is written to both the normal and
        // complex-script size, so mixed-script headings keep one size.
        runProps.AppendChild(new FontSize { Val = fontSize });
        runProps.AppendChild(new FontSizeComplexScript { Val = fontSize });

        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    /// <summary>
    /// 添加分隔线到 Word 文档（基于 OpenXML）
    /// </summary>
    private void AddHorizontalLineToWord(Body body)
    {
        var para = body.AppendChild(new Paragraph());
        var pPr = para.InsertAt(new ParagraphProperties(), 0);

        var borders = new ParagraphBorders();
        // Size is in eighths of a point, so 6 draws a 0.75 pt light-grey bottom border on an empty
        // paragraph.
        borders.AppendChild(new BottomBorder { Val = BorderValues.Single, Size = 6, Color = "CCCCCC" });
        pPr.AppendChild(borders);
    }

    /// <summary>
    /// 添加列表项到 Word 文档（基于 OpenXML）
    /// </summary>
    private void AddListItemToWord(Body body, string text)
    {
        var para = body.AppendChild(new Paragraph());
        var pPr = para.InsertAt(new ParagraphProperties(), 0);
        // The left indent is 720 twips, or half an inch. No numbering or bullet is attached, so
        // the item is marked only by its indent.
        pPr.AppendChild(new Indentation { Left = "720" });

        AddFormattedTextToRun(para, text);
    }

    /// <summary>
    /// 添加引用文本到 Word 文档（基于 OpenXML）
    /// </summary>
    private void AddQuoteToWord(Body body, string text)
    {
        // Unlike list items, an empty quote writes no paragraph at all.
        if (string.IsNullOrEmpty(text)) return;

        var para = body.AppendChild(new Paragraph());
        var pPr = para.InsertAt(new ParagraphProperties(), 0);
        pPr.AppendChild(new Indentation { Left = "720" });

        AddFormattedTextToRun(para, text);
    }

    /// <summary>
    /// 添加代码块到 Word 文档（基于 OpenXML）
    /// </summary>
    private void AddCodeBlockToWord(Body body, List<string> codeLines)
    {
        // Each source line becomes its own shaded paragraph, so line breaks survive without break
        // runs. An empty list still produces the trailing blank paragraph.
        foreach (var line in codeLines)
        {
            var para = body.AppendChild(new Paragraph());
            var pPr = para.InsertAt(new ParagraphProperties(), 0);
            // 浅灰背景
            pPr.AppendChild(new Shading { Val = ShadingPatternValues.Clear, Fill = "F3F4F6" });

            var run = para.AppendChild(new Run());
            var runProps = run.AppendChild(new RunProperties());
            runProps.AppendChild(new RunFonts { Ascii = "Consolas", HighAnsi = "Consolas", EastAsia = "Consolas" });
            runProps.AppendChild(new FontSize { Val = "20" }); // 10 pt = 20 半点
            run.AppendChild(new Text(line) { Space = SpaceProcessingModeValues.Preserve });
        }

        // 空段分隔
        body.AppendChild(new Paragraph());
    }

    /// <summary>
    /// 把写盘时的原始异常换成「用户看得懂、知道该怎么办」的话。
    /// 只覆盖导出最常见的几类真实原因；说不出原因的情况回落到异常原话，别用假解释。
    /// </summary>
    public static string ExplainFailure(Exception? ex)
    {
        if (ex == null) return "导出没有成功，也没有拿到失败原因。请重试一次。";

        // The type name and message are lower-cased together, so the English tokens below must be
        // written in lower case. Chinese tokens are unaffected by lower-casing.
        var text = $"{ex.GetType().Name} {ex.Message}".ToLowerInvariant();

        string? reason = null;

        // The first matching branch wins. The specific IOException subtypes are tested by type
        // before the general "used by another process" text test.
        if (ex is UnauthorizedAccessException || ContainsAny(text, "没有权限写入", "permission denied", "access to the path"))
            reason = "⚠️ 这个位置不让写（只读目录、需要更高权限，或被安全软件拦下）。请换一个文件夹再导出，例如桌面或文档目录。";
        else if (ex is PathTooLongException)
            reason = "⚠️ 保存路径太长，Word 写不进去。请把文件导出到更靠外、更短的目录（例如 D:\\papers\\），或换个短一点的文件名。";
        else if (ex is DirectoryNotFoundException || text.Contains("那个目录可能已经不在了"))
            reason = "⚠️ 保存路径里的文件夹不存在（可能是移动硬盘或网络盘已经断开）。请重新选一个本机目录再导出。";
        else if (ContainsAny(text, "being used by another process", "正由另一进程", "另一个进程使用", "used by another process", "the process cannot access the file"))
            reason = "⚠️ 目标文件正被别的程序打开着（多半是 Word 或 WPS）。请先关闭那个文档再导出一次，或另选一个文件名。";
        else if (ContainsAny(text, "not enough space", "磁盘空间不足", "there is not enough space", "insufficient disk"))
            reason = "⚠️ 磁盘剩余空间不够，这份稿子写不下。请清理出空间或换一块盘后再导出。";
        else if (ex.GetType().FullName?.Contains("OpenXml") == true)
            reason = "⚠️ 正文里有 Word 不接受的内容，文档写到一半停住了。请删掉可疑的特殊字符或图片后重试；具体原因已写进日志。";

        // Unrecognised exceptions return their own message unchanged, not an invented explanation.
        if (reason == null) return ex.Message;

        return reason;
    }

    private static void TryDeleteQuietly(string path)
    {
        // Every exception is swallowed, so this is fit only for cleanup on a path that is already
        // failing.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception) { /* 本身就是失败路径，删不掉也无妨 */ }
    }

    private static bool ContainsAny(string lower, params string[] tokens)
    {
        // string.Contains(string) compares ordinally, so the input must already be lower-cased to
        // match the lower-case tokens.
        foreach (var token in tokens)
            if (lower.Contains(token)) return true;
        return false;
    }

    /// <summary>
    /// 安全地处理内联图片，避免复杂文本导致失败
    /// </summary>
    private void ProcessInlineImage(OpenXmlCompositeElement parent, string altText, string imagePath)
    {
        // 清理图片路径（去除可能存在的标题属性）
        imagePath = imagePath.Trim();
        // This strips a Markdown image title. For example, `fig.png "Figure 1"` becomes `fig.png`.
        // A path with no quoted suffix is left as is.
        var titleMatch = Regex.Match(imagePath, @"^(.+)\s+""[^""]*""$");
        if (titleMatch.Success)
        {
            imagePath = titleMatch.Groups[1].Value.Trim();
        }

        // 安全处理图片 - 如果 parent 是 Paragraph，使用插入图片的方法
        if (parent is Paragraph paragraph)
        {
            // Relative paths are resolved against the instance's current Markdown base path, so
            // that field must be set before images are processed.
            var imageBytes = LoadImageFromPath(imagePath, _currentMarkdownBasePath);
            if (imageBytes != null)
            {
                // Empty alt text is replaced with "图片" only for the inserted image. The fallback
                // text below still shows the raw alt text, which may give "[]".
                InsertImageToWord(imageBytes, string.IsNullOrEmpty(altText) ? "图片" : altText, paragraph);
            }
            else
            {
                // 图片加载失败，插入替代文本
                var run = paragraph.AppendChild(new Run());
                var runProps = run.AppendChild(new RunProperties());
                runProps.AppendChild(new Italic());
                runProps.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "999999" });
                // When the image cannot be loaded, the alt text appears in grey italics inside
                // brackets, so the reader still sees where the image was.
                run.AppendChild(new Text($"[{altText}]") { Space = SpaceProcessingModeValues.Preserve });
            }
        }
        else
        {
            // 如果 parent 不是 Paragraph，降级为普通文本
            OutputPlainText(parent, $"[{altText}]");
        }
    }

    /// <summary>
    /// 从图片字节检测图片类型和扩展名
    /// </summary>
    private static (string contentType, string extension) DetectImageType(byte[] bytes)
    {
        // Magic bytes are checked in a fixed order. Unknown formats, and inputs shorter than four
        // bytes, are labelled PNG.
        if (bytes.Length >= 4)
        {
            // PNG: 89 50 4E 47
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return ("image/png", ".png");

            // JPG: FF D8 FF
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return ("image/jpeg", ".jpg");

            // GIF: 47 49 46
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                return ("image/gif", ".gif");

            // BMP: 42 4D
            if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                return ("image/bmp", ".bmp");
        }
        return ("image/png", ".png"); // 默认
    }

    /// <summary>
    /// 从图片字节检测类型，返回 MIME Content-Type 字符串
    /// </summary>
    private static string DetectImageContentType(byte[] bytes)
    {
        // This applies the same byte checks as DetectImageType but returns only the MIME type.
        if (bytes.Length >= 4)
        {
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return "image/png";
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return "image/jpeg";
            if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                return "image/gif";
            if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                return "image/bmp";
        }
        return "image/png";
    }

    /// <summary>
    /// 从图片字节读取宽高（像素）
    /// </summary>
    private static void ReadImageDimensions(byte[] bytes, out int width, out int height)
    {
        // These defaults are kept whenever the header is too short or of an unknown type.
        width = 600;
        height = 400;

        if (bytes.Length < 8) return;

        // PNG IHDR chunk at offset 16
        if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
        {
            if (bytes.Length >= 24)
            {
                // PNG stores the IHDR width and height as big-endian 32-bit values at offsets 16
                // and 20.
                width = (bytes[16] << 24) | (bytes[17] << 16) | (bytes[18] << 8) | bytes[19];
                height = (bytes[20] << 24) | (bytes[21] << 16) | (bytes[22] << 8) | bytes[23];
            }
            return;
        }

        // JPEG - 查找 SOF0/SOF1/SOF2 marker
        if (bytes[0] == 0xFF && bytes[1] == 0xD8)
        {
            // The upper bound keeps i + 8 inside the array for the SOF read below.
            for (int i = 2; i < bytes.Length - 9; i++)
            {
                if (bytes[i] == 0xFF)
                {
                    byte marker = bytes[i + 1];
                    if (marker == 0xC0 || marker == 0xC1 || marker == 0xC2)
                    {
                        // In an SOF segment, the marker is followed by two length bytes, one
                        // precision byte, then a big-endian height and width, which gives offsets
                        // 5 to 8.
                        height = (bytes[i + 5] << 8) | bytes[i + 6];
                        width = (bytes[i + 7] << 8) | bytes[i + 8];
                        return;
                    }
                    // Skip the whole segment, so markers inside it (such as an embedded thumbnail) are not read.
                    if (marker != 0x00 && marker != 0xFF && marker != 0x01 && (marker < 0xD0 || marker > 0xD9))
                        i += 1 + ((bytes[i + 2] << 8) | bytes[i + 3]);
                }
            }
            return;
        }

        // GIF
        if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes.Length >= 10)
        {
            // GIF stores the logical screen width and height as little-endian 16-bit values
            // starting at offset 6.
            width = bytes[6] | (bytes[7] << 8);
            height = bytes[8] | (bytes[9] << 8);
            return;
        }

        // BMP
        if (bytes[0] == 0x42 && bytes[1] == 0x4D && bytes.Length >= 26)
        {
            width = bytes[18] | (bytes[19] << 8) | (bytes[20] << 16) | (bytes[21] << 24);
            // BMP height may be negative for top-down bitmaps, so its absolute value is taken.
            height = Math.Abs(bytes[22] | (bytes[23] << 8) | (bytes[24] << 16) | (bytes[25] << 24));
            return;
        }
    }

    /// <summary>
    /// 从路径加载图片
    /// </summary>
    private static byte[]? LoadImageFromPath(string imagePath, string? basePath)
    {
        // 清理路径
        if (imagePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var uri = new Uri(imagePath);
                imagePath = uri.LocalPath;
            }
            catch
            {
                // If the URI cannot be parsed, the scheme and leading slashes are stripped by hand
                // instead.
                imagePath = imagePath.Substring("file://".Length).TrimStart('/');
            }
        }

        // 去除开头的 ./ 或 .\
        if (imagePath.StartsWith("./") || imagePath.StartsWith(".\\"))
        {
            imagePath = imagePath.Substring(2);
        }

        // 如果是绝对路径直接加载
        bool isAbsolute = Path.IsPathRooted(imagePath);
        if (isAbsolute)
        {
            // An absolute path is tried as given, then with each slash style swapped, and returns
            // null without searching the candidate folders.
            if (File.Exists(imagePath))
                return File.ReadAllBytes(imagePath);
            var swapSlash = imagePath.Replace('/', '\\');
            if (swapSlash != imagePath && File.Exists(swapSlash))
                return File.ReadAllBytes(swapSlash);
            swapSlash = imagePath.Replace('\\', '/');
            if (swapSlash != imagePath && File.Exists(swapSlash))
                return File.ReadAllBytes(swapSlash);
            return null;
        }

        // 收集候选基础路径
        var candidates = new List<string>();

        // 1. 稿件所在目录（及其父目录）
        if (!string.IsNullOrEmpty(basePath))
        {
            candidates.Add(basePath);
            try
            {
                candidates.Add(Path.GetFullPath(Path.Combine(basePath, "..")));
            }
            catch { }
        }

        // 2. 当前工作区目录
        try
        {
            var workspaceDir = WorkspaceService.GetWorkspaceDir();
            if (!string.IsNullOrEmpty(workspaceDir))
            {
                // Duplicates are skipped by exact string comparison, so the same folder spelled
                // differently can be tried twice.
                if (!candidates.Contains(workspaceDir))
                    candidates.Add(workspaceDir);
                // 也把 工作区\项目名 加入候选
                var projName = WorkspaceService.ActiveProjectName;
                if (!string.IsNullOrEmpty(projName))
                {
                    var projDir = Path.Combine(workspaceDir, projName);
                    if (!candidates.Contains(projDir))
                        candidates.Add(projDir);
                }
            }
        }
        catch { }

        // 3. 当前目录（兜底）
        var currentDir = Directory.GetCurrentDirectory();
        if (!candidates.Contains(currentDir))
            candidates.Add(currentDir);

        // 按候选路径逐一尝试
        foreach (var dir in candidates)
        {
            try
            {
                var fullPath = Path.Combine(dir, imagePath);
                // Exceptions from bad path characters are caught per candidate, so one malformed
                // combination does not stop the search.
                fullPath = Path.GetFullPath(fullPath);
                if (File.Exists(fullPath))
                    return File.ReadAllBytes(fullPath);
            }
            catch { }
        }

        // 最后尝试原样（作为相对路径从当前目录查找）
        if (File.Exists(imagePath))
            return File.ReadAllBytes(imagePath);

        // Null tells ProcessInlineImage to write the bracketed alt text instead of an image.
        return null;
    }

}
