/*
 * Converts a Word .docx package into a Markdown string by walking the body's top-level paragraphs,
 * tables and content-control blocks in order. Paragraphs become headings, list items, quoted
 * indents or plain lines. Run formatting, hyperlinks, equations, tracked revisions and text colour
 * are carried over as inline markup. Review comments are loaded up front and anchored inline as
 * footnote references, and their text is appended as footnote definitions after the body. A legend
 * paragraph is prepended when anchors or colour spans were emitted, and per-call state lives in
 * instance fields that each Convert resets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using DrawingType = DocumentFormat.OpenXml.Drawing;

namespace AcademicPaperAssistant.Services
{
    public class DocxToMarkdownConverter
    {
        /// <summary>
        /// WordprocessingML main namespace, used to read the revision author and highlight value as
        /// raw attributes through GetAttribute.
        /// </summary>
        private const string W_NS = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        // ── 批注（Word 审阅批注）──
        private Dictionary<string, (string Author, string Text)> _comments = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        /// <summary>
        /// Ids of comments actually anchored in the body, in first-seen order and without
        /// duplicates; this list, not the full map, decides which footnote definitions are written
        /// and in what order.
        /// </summary>
        private readonly List<string> _citedComments = new();
        private string _mediaDir;
        private int _imageCounter;
        /// <summary>
        /// Set by CommentAnchor and by ProcessRun when a colour span is written; when true, Convert
        /// prepends the legend to the output.
        /// </summary>
        private bool _usedAnnotations;

        /// <summary>
        /// Opens the file read-only and disposes the package once the conversion returns.
        /// </summary>
        public string Convert(string docxPath, string mediaOutputDir = null)
        {
            using var doc = WordprocessingDocument.Open(docxPath, false);
            return Convert(doc, mediaOutputDir);
        }

        /// <summary>
        /// Same as the path overload but reads the package from a stream, opened read-only.
        /// </summary>
        public string Convert(Stream docxStream, string mediaOutputDir = null)
        {
            using var doc = WordprocessingDocument.Open(docxStream, false);
            return Convert(doc, mediaOutputDir);
        }

        /// <summary>
        /// Resets the per-call fields before anything else so a reused instance carries no anchors,
        /// cited ids or legend flag over from a previous document. Returns an empty string when the
        /// package has no body.
        /// </summary>
        public string Convert(WordprocessingDocument doc, string mediaOutputDir = null)
        {
            _mediaDir      = mediaOutputDir;
            _imageCounter  = 0;
            _usedAnnotations = false;
            _citedComments.Clear();
            _comments = LoadComments(doc);

            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return "";

            var sb = new StringBuilder();
            var styleDef = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            var numberingDef = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;

            // Only direct body children are visited, and block elements other than the three
            // handled here add nothing. Paragraphs that convert to blank text are dropped, so
            // empty Word lines do not become empty Markdown lines.
            foreach (var element in body.Elements())
            {
                if (element is Paragraph para)
                {
                    var line = ConvertParagraph(para, styleDef, numberingDef, doc.MainDocumentPart);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        sb.AppendLine(line);
                    }
                }
                else if (element is Table table)
                {
                    // ConvertTable already ends with a newline, so AppendLine leaves a blank line
                    // after each table.
                    sb.AppendLine(ConvertTable(table, doc.MainDocumentPart));
                }
                else if (element is SdtBlock sdt)
                {
                    // Descendants rather than Elements, so paragraphs nested at any depth inside
                    // the content control, including those in tables within it, are flattened to
                    // plain lines.
                    foreach (var p in sdt.Descendants<Paragraph>())
                    {
                        var line = ConvertParagraph(p, styleDef, numberingDef, doc.MainDocumentPart);
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            sb.AppendLine(line);
                        }
                    }
                }
            }

            // The body is trimmed before footnotes are added; the leading AppendLine in the notes
            // only ends the body's last line, so the first definition starts on the next line.
            var result = sb.ToString().Trim();

            // 批注以脚注形式附于文末（正文锚点见 CommentAnchor）
            if (_citedComments.Count > 0)
            {
                var notes = new StringBuilder();
                notes.AppendLine();
                foreach (var id in _citedComments)
                {
                    // Every id here was checked against _comments by CommentAnchor, so this lookup
                    // finds it. For id 3 by author A the line reads [^批注3]: 批注（A）：text; a blank
                    // author drops the parenthesised part.
                    var (author, text) = _comments[id];
                    notes.AppendLine($"[^批注{id}]: 批注{(string.IsNullOrWhiteSpace(author) ? "" : $"（{author}）")}：{text}");
                }
                result += notes.ToString();
            }

            // 修订/颜色标记的图例
            if (_usedAnnotations)
            {
                // The legend goes before both the body and the footnotes, separated from them by a
                // blank line.
                result = "> 转换说明：本文保留 Word 审查痕迹 —— `{+文字+}`/`{-文字-}` 为跟踪修订的插入/删除，" +
                         "`<span style=\"color:#RRGGBB\">` / `background:颜色名` 为该处文字颜色与底色（标红、荧光笔即修改提示），" +
                         "`[^批注N]` 为批注锚点、原文见文末。判断文档状态时须一并考虑这些标注。\n\n" + result;
            }

            return result;
        }

        /// <summary>
        /// 读取 Word 批注（word/comments.xml）：{id -> (作者, 正文纯文本)}；读取失败返回空表（容错）。
        /// </summary>
        private static Dictionary<string, (string Author, string Text)> LoadComments(WordprocessingDocument doc)
        {
            // Ordinal keys match ids exactly as written in both the comments part and the body's
            // range-start elements.
            var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
            try
            {
                var comments = doc.MainDocumentPart?.WordprocessingCommentsPart?.Comments;
                if (comments == null) return map;
                foreach (var c in comments.Elements<Comment>())
                {
                    var id = c.Id?.Value;
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // Paragraph texts are trimmed, empties dropped and the rest joined with single
                    // spaces, so a multi-paragraph comment becomes one footnote line. Comments
                    // with no text are skipped, so their anchors are never emitted either.
                    var text = string.Join(" ", c.Descendants<Paragraph>()
                        .Select(p => p.InnerText.Trim())
                        .Where(t => t.Length > 0)).Trim();
                    if (text.Length == 0) continue;
                    // A repeated id overwrites the earlier entry.
                    map[id] = (c.Author?.Value ?? "", text);
                }
            }
            catch (Exception) { /* 批注读取失败不影响正文转换 */ }
            return map;
        }

        // ──────────────────────────────────────────
        //  段落转换（含标题层级 + 列表）
        // ──────────────────────────────────────────

        private string ConvertParagraph(Paragraph p, Styles styles, Numbering numbering,
            MainDocumentPart mainPart)
        {
            var styleId   = p.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
            // Heading detection takes priority over numbering and indentation, so a numbered
            // heading becomes a plain '#' line with no list marker.
            var headingLevel = GetHeadingLevel(styleId, styles);
            var text      = ConvertParagraphContent(p, mainPart);

            // Checked before the heading test, so an empty heading paragraph produces no bare '#'.
            if (string.IsNullOrWhiteSpace(text)) return "";

            // 标题
            if (headingLevel > 0)
            {
                // Level n gives n '#' characters, e.g. Heading3 with text T gives '### T'.
                return new string('#', headingLevel) + " " + text;
            }

            // 列表
            var (listPrefix, _) = GetListPrefix(p, numbering);
            if (listPrefix != null)
            {
                // Nested levels are indented four spaces each: level 2 gives eight spaces before
                // the marker.
                var listLevel = p.ParagraphProperties?.NumberingProperties?.NumberingLevelReference?.Val?.Value ?? 0;
                return new string(' ', listLevel * 4) + listPrefix + " " + text;
            }

            // 缩进段落
            int indentLeft;
            var indentStr = p.ParagraphProperties?.Indentation?.Left?.Value;
            // Left indentation is in twentieths of a point; anything over 720 (half an inch)
            // becomes a blockquote. Values TryParse rejects fall through to plain text.
            if (int.TryParse(indentStr, out indentLeft) && indentLeft > 720)
                return "> " + text;

            return text;
        }

        /// <summary>
        /// Bold and italic state is carried across runs through two ref flags, so adjacent runs
        /// with the same formatting share one pair of markers instead of each being wrapped
        /// separately.
        /// </summary>
        private string ConvertParagraphContent(Paragraph p, MainDocumentPart mainPart)
        {
            var sb      = new StringBuilder();
            var hasBold = false;
            var hasItalic = false;

            // Children not matched below, apart from equations and revision containers, add
            // nothing to the output.
            foreach (var child in p.Elements())
            {
                switch (child)
                {
                    case Run run:
                        sb.Append(ProcessRun(run, ref hasBold, ref hasItalic));
                        break;

                    case Hyperlink hl:
                        sb.Append(ProcessHyperlink(hl));
                        break;

                    case SimpleField field:
                        // A simple field contributes its displayed text without formatting.
                        sb.Append(field.InnerText);
                        break;

                    case CommentRangeStart crs:
                        // Only the range start produces the anchor, so the marker sits where the
                        // commented text begins.
                        sb.Append(CommentAnchor(crs.Id?.Value));
                        break;
                    default:
                        // 公式：直译为 LaTeX 内联
                        if (child.LocalName == "oMath" || child.LocalName == "oMathPara")
                        {
                            // Equations are wrapped in single dollar signs as inline maths, even
                            // for a display-level oMathPara; an empty conversion adds nothing.
                            var latex = Documents.Conversion.OmmlToLatexConverter.Convert(child);
                            if (!string.IsNullOrWhiteSpace(latex))
                                sb.Append("$").Append(latex).Append("$");
                            break;
                        }

                        // 修订标记
                        // 插入/移动目标 → {+…+}
                        // 删除/移动源   → {-…-}
                        switch (child.LocalName)
                        {
                            case "ins":
                            case "moveTo":
                                sb.Append(RevisionMarkdown(child, inserted: true));
                                break;
                            case "del":
                            case "moveFrom":
                                sb.Append(RevisionMarkdown(child, inserted: false));
                                break;
                        }
                        break;
                }
            }

            // 关闭未关闭的粗体/斜体
            if (hasItalic)
                sb.Append("*");
            if (hasBold)
                sb.Append("**");

            // The trim also strips leading and trailing tabs and newlines produced by runs.
            return sb.ToString().Trim();
        }

        /// <summary>批注锚点：`[^批注N]`（批注正文进文档末脚注区）。
        /// 只给批注表中存在的 id 打标；否则返回空串（不留无意义的空锚）。</summary>
        private string CommentAnchor(string id)
        {
            if (string.IsNullOrWhiteSpace(id) || !_comments.ContainsKey(id)) return "";
            // Recording only on first sight keeps the footnote list free of duplicates when one id
            // has several range starts, while every occurrence still gets its inline marker.
            if (!_citedComments.Contains(id)) _citedComments.Add(id);
            _usedAnnotations = true;
            return $"[^批注{id}]";
        }

        /// <summary>把 ins/del/moveTo/moveFrom 标记转成 Markdown 文本。
        /// inserted=true：{+文字+|作者}（插入，或移动目标）；
        /// inserted=false：{-文字-|作者}（删除，或移动源）。</summary>
        private static string RevisionMarkdown(OpenXmlElement el, bool inserted)
        {
            var sb = new StringBuilder();
            // Collects both normal and deleted text elements at any depth, so inserted runs
            // (holding t) and deleted runs (holding delText) both yield their words; formatting,
            // tabs and breaks inside the revision are dropped.
            foreach (var t in el.Descendants())
            {
                if (t.LocalName == "t" || t.LocalName == "delText") sb.Append(t.InnerText);
            }
            var txt = sb.ToString();
            if (string.IsNullOrWhiteSpace(txt)) return "";
            // Author is read as a raw attribute so one method serves all four element types.
            // Inserted 'abc' by R gives {+abc+|R}; with no author it gives {+abc+}.
            var author = el.GetAttribute("author", W_NS).Value;
            var a = string.IsNullOrWhiteSpace(author) ? "" : "|" + author;
            return inserted ? $"{{+{txt}+{a}}}" : $"{{-{txt}-{a}}}";
        }

        private string ProcessRun(Run run, ref bool hasBold, ref bool hasItalic)
        {
            var rp = run.RunProperties;
            // An on/off property counts as set when the element is present with no val or with val
            // true; present with val false means explicitly off.
            var bold   = rp?.Bold != null && (rp.Bold.Val == null || rp.Bold.Val.Value);
            var italic = rp?.Italic != null && (rp.Italic.Val == null || rp.Italic.Val.Value);
            var strike = (rp?.Strike != null && (rp.Strike.Val == null || rp.Strike.Val.Value))
                      || (rp?.DoubleStrike != null && (rp.DoubleStrike.Val == null || rp.DoubleStrike.Val.Value));

            var sb    = new StringBuilder();

            foreach (var child in run.Elements())
            {
                switch (child)
                {
                    case DocumentFormat.OpenXml.Wordprocessing.Text t:
                        sb.Append(t.Text);
                        break;
                    case Break _:
                        // A break becomes a newline in the paragraph text; ConvertTable later
                        // turns it into a space inside cells.
                        sb.AppendLine();
                        break;
                    case TabChar _:
                        sb.Append('\t');
                        break;
                    case DocumentFormat.OpenXml.Wordprocessing.Drawing drawing:
                        // 图像：输出图像占位标记
                        var imgMd = ExtractImageMarkdown(drawing);
                        if (!string.IsNullOrEmpty(imgMd))
                            sb.Append(imgMd);
                        break;
                }
            }

            var txt = sb.ToString();
            // A run with no text returns nothing and leaves the bold/italic state unchanged unless
            // it is struck through, in which case the '~~' pair is still written.
            if (txt.Length == 0 && !strike)
                return "";

            var prefix = new StringBuilder();
            var suffix = new StringBuilder();

            // Markdown uses the same marker to open and close, so a change in either direction
            // emits '**'. Bold 'A' then plain 'B' gives '**A' then '**B', read together as
            // '**A**B'.
            if (bold != hasBold)
            {
                if (bold)
                    prefix.Append("**");
                else
                    prefix.Append("**");
                hasBold = bold;
            }
            if (italic != hasItalic)
            {
                if (italic)
                    prefix.Append("*");
                else
                    prefix.Append("*");
                hasItalic = italic;
            }
            // Strikethrough is not carried across runs: each struck run gets its own pair.
            if (strike)
            {
                prefix.Append("~~");
                suffix.Append("~~");
            }

            // 文字颜色 / 荧光笔：直出 <span style="…">，保留标红与荧光笔色块
            var colorStyle = RunColorStyle(rp);
            // The span wraps only the text, inside the bold/italic markers and the strike pair;
            // whitespace-only runs skip it so a coloured space adds no markup.
            if (colorStyle != null && txt.Trim().Length > 0)
            {
                _usedAnnotations = true;
                txt = $"<span style=\"{colorStyle}\">{txt}</span>";
            }

            return prefix.Append(txt).Append(suffix).ToString();
        }

        /// <summary>从 w:rPr 提取文字颜色与底色（荧光笔），合成 CSS 样式片段；都没有返回 null。</summary>
        private static string RunColorStyle(RunProperties rp)
        {
            if (rp == null) return null;
            var parts = new List<string>();
            var c = rp.Color?.Val?.Value?.Trim().TrimStart('#');
            // Only six-digit hex values are accepted, so non-hex values such as 'auto' give no
            // colour part. 'ff0000' becomes 'color:#FF0000'.
            if (!string.IsNullOrEmpty(c) && c.Length == 6 && c.All(Uri.IsHexDigit))
            {
                var up = c.ToUpperInvariant();
                if (up != "000000") parts.Add("color:#" + up);     // 黑是默认色，不输出
            }
            // The highlight name is lower-cased and used directly as the CSS background value;
            // both parts join with ';', e.g. 'color:#FF0000;background:yellow'.
            var hl = rp.Highlight?.GetAttribute("val", W_NS).Value;
            if (!string.IsNullOrWhiteSpace(hl) && !hl.Equals("none", StringComparison.OrdinalIgnoreCase))
                parts.Add("background:" + hl.ToLowerInvariant());
            return parts.Count == 0 ? null : string.Join(";", parts);
        }

        private static string ProcessHyperlink(Hyperlink hl)
        {
            var sb = new StringBuilder();
            // Only the text elements of the link's direct runs are used; formatting, tabs and
            // images inside the link are dropped.
            foreach (var run in hl.Elements<Run>())
            {
                foreach (var t in run.Elements<DocumentFormat.OpenXml.Wordprocessing.Text>())
                    sb.Append(t.Text);
            }

            var txt = sb.ToString().Trim();
            if (string.IsNullOrEmpty(txt)) return "";

            // 有关系 id 时解析其外部链接目标
            var rid = hl.Id?.Value;
            string href = null;
            if (!string.IsNullOrEmpty(rid))
            {
                // The main part is reached through the element's Document ancestor; when no
                // relationship matches, or the link has no relationship id, only the link text is
                // returned.
                var part = hl.Ancestors<Document>().FirstOrDefault()?.MainDocumentPart;
                var rel = part?.HyperlinkRelationships.FirstOrDefault(r => r.Id == rid);
                href = rel?.Uri?.OriginalString;
            }

            if (!string.IsNullOrEmpty(href))
                return $"[{txt}]({href})";

            return txt;
        }

        // ──────────────────────────────────────────
        //  表格
        // ──────────────────────────────────────────

        private string ConvertTable(Table table, MainDocumentPart mainPart)
        {
            // The first row is treated as the header and followed by a separator holding one '---'
            // per cell of that row; every row gets leading and trailing pipes.
            var rows = table.Elements<TableRow>().ToList();
            if (rows.Count == 0) return "";

            var sb       = new StringBuilder();
            var headerDone = false;

            foreach (var row in rows)
            {
                sb.Append("| ");
                var cells = row.Elements<TableCell>().ToList();
                foreach (var cell in cells)
                {
                    // All paragraphs in a cell, including those of nested tables, are joined with
                    // spaces, pipes escaped and line breaks flattened so each row stays on one
                    // line. Going through ConvertParagraphContent means anchors and colour spans
                    // in cells still update the footnote list and legend flag.
                    var cellText = string.Join(" ", cell.Descendants<Paragraph>()
                        .Select(p => ConvertParagraphContent(p, mainPart)
                            .Replace("|", "\\|")
                            .Replace("\r", " ")
                            .Replace("\n", " ")));
                    sb.Append(cellText);
                    sb.Append(" | ");
                }
                sb.AppendLine();

                // 表头后加分隔线
                if (!headerDone)
                {
                    sb.Append("| ");
                    foreach (var cell in cells)
                        sb.Append("--- | ");
                    sb.AppendLine();
                    headerDone = true;
                }
            }

            return sb.ToString();
        }

        // ──────────────────────────────────────────
        //  图像处理
        // ──────────────────────────────────────────

        /// <summary>
        /// 从 Drawing 元素中提取图像引用并输出占位标记 `![名称]({image:关系id})`。
        /// </summary>
        private static string ExtractImageMarkdown(DocumentFormat.OpenXml.Wordprocessing.Drawing drawing)
        {
            try
            {
                // Only the first picture in the drawing is referenced, by its relationship id,
                // leaving the consumer to resolve the placeholder. Alt-text description is
                // preferred over the shape name, falling back to 'image'.
                var blip = drawing.Descendants<DrawingType.Blip>().FirstOrDefault();
                if (blip?.Embed?.Value == null) return null;

                var nonVisual = drawing.Descendants<DrawingType.NonVisualDrawingProperties>().FirstOrDefault();
                var name       = nonVisual?.Description?.Value ?? nonVisual?.Name?.Value ?? "image";

                return $"![{name}]({{image:{blip.Embed.Value}}})";
            }
            catch
            {
                // Any failure yields null, which ProcessRun treats as no output.
                return null;
            }
        }

        // ──────────────────────────────────────────
        //  样式/列表 辅助
        // ──────────────────────────────────────────

        private static int GetHeadingLevel(string styleId, Styles styles)
        {
            if (string.IsNullOrEmpty(styleId)) return 0;

            // 直接匹配 Heading1 ~ Heading6
            if (styleId.StartsWith("Heading") || styleId.StartsWith("heading") || styleId.StartsWith("标题") || styleId.StartsWith("标题"))
            {
                // Digits are taken from anywhere in the id: 'Heading2' gives 2, while a
                // heading-named id with no digits or a number outside 1 to 6 becomes level 1.
                var numPart = new string(styleId.Where(char.IsDigit).ToArray());
                if (int.TryParse(numPart, out var level) && level >= 1 && level <= 6)
                    return level;
                return 1;
            }

            // 通过样式定义链找 basedOn
            if (styles != null)
            {
                // Otherwise the style's basedOn chain is followed recursively, so a custom style
                // derived from Heading2 renders as level 2; a style with no basedOn ends the
                // search at 0.
                var style = styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
                if (style != null)
                {
                    var basedOn = style.BasedOn?.Val?.Value;
                    if (!string.IsNullOrEmpty(basedOn))
                        return GetHeadingLevel(basedOn, styles);
                }
            }

            return 0;
        }

        /// <summary>
        /// Resolves numbering through the chain numId, num instance, abstractNum, level definition;
        /// a break anywhere in the chain means the paragraph is not a list item.
        /// </summary>
        private static (string prefix, bool isOrdered) GetListPrefix(Paragraph p, Numbering numbering)
        {
            try
            {
                var numProps = p.ParagraphProperties?.NumberingProperties;
                if (numProps == null) return (null, false);

                var numId = numProps.NumberingId?.Val?.Value;
                var level = numProps.NumberingLevelReference?.Val?.Value ?? 0;
                if (!numId.HasValue || numbering == null) return (null, false);

                var instance = numbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId.Value);
                if (instance == null) return (null, false);

                var abstractNumId = instance.AbstractNumId?.Val?.Value;
                if (!abstractNumId.HasValue) return (null, false);

                var abstractNum = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractNumId.Value);
                if (abstractNum == null) return (null, false);

                var level_elem = abstractNum.Elements<DocumentFormat.OpenXml.Wordprocessing.Level>().FirstOrDefault(l => l.LevelIndex?.Value == level);
                if (level_elem == null) return (null, false);

                var numFmt = level_elem.NumberingFormat?.Val?.Value;
                var startVal = level_elem.StartNumberingValue?.Val?.Value;

                // Decimal, letter and roman formats all become an ordered marker built from the
                // level's start value, defaulting to 1, so a list starting at 3 is written '3.';
                // any other format, bullets included, becomes '-'.
                if (numFmt == NumberFormatValues.Decimal ||
                    numFmt == NumberFormatValues.LowerLetter ||
                    numFmt == NumberFormatValues.UpperLetter ||
                    numFmt == NumberFormatValues.LowerRoman ||
                    numFmt == NumberFormatValues.UpperRoman)
                {
                    return ((startVal ?? 1) + ".", true);
                }
                return ("-", false);
            }
            catch
            {
                // Any exception while resolving the chain is treated as not a list item.
                return (null, false);
            }
        }
    }
}
