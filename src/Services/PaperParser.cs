/*
 * Turns a .docx, .pdf or .doc file into a flat list of ParagraphInfo records holding text, an
 * estimated page number, style, paragraph type and heading level. ParseDocument dispatches on the
 * lowercased extension. A .doc file is converted to a temporary .docx, parsed by the Word path,
 * then deleted. The Word path walks body paragraphs in order and counts pages from explicit
 * breaks, plus one page for every thirty paragraphs. The PDF path takes page numbers from per-page
 * text and treats each line as a paragraph. Both paths label text through PaperFilter and
 * ParagraphAnalyzer, dropping only blank or very short text.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services.Documents;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WordBreakValues = DocumentFormat.OpenXml.Wordprocessing.BreakValues;

namespace AcademicPaperAssistant.Services
{
    public class PaperParser
    {
        private readonly Action<string> _log;

        public PaperParser(Action<string> log = null)
        {
            // A null callback becomes a no-op, so the parsing code can log without null checks.
            _log = log ?? (_ => { });
        }

        /// <summary>
        /// 解析文档（自动识别文件格式）
        /// </summary>
        public List<ParagraphInfo> ParseDocument(string filePath)
        {
            // GetExtension includes the dot, and lowercasing lets ".DOCX" match. An unknown or
            // missing extension throws NotSupportedException.
            var ext = System.IO.Path.GetExtension(filePath).ToLower();

            return ext switch
            {
                ".docx" => ParseWordDocument(filePath),
                ".pdf" => ParsePdfDocument(filePath),
                ".doc" => ParseDocDocument(filePath),
                _ => throw new NotSupportedException($"不支持的文件格式: {ext}")
            };
        }

        /// <summary>
        /// 解析 Word 文档 - 精确检测页码
        /// </summary>
        public List<ParagraphInfo> ParseWordDocument(string filePath)
        {
            var paragraphs = new List<ParagraphInfo>();

            // The package is opened read-only (the false argument) and disposed when parsing ends.
            using (var doc = WordprocessingDocument.Open(filePath, false))
            {
                var body = doc.MainDocumentPart?.Document.Body;
                // A package without a main part or body yields an empty list rather than an error.
                if (body == null) return paragraphs;

                // The numbering map is built once per document. GetFullText receives wordIndex, so
                // wordIndex must count every body paragraph, blank ones included.
                var numberingPrefixMap = WordNumberingHelper.BuildNumberingPrefixMap(body, doc);

                // wordIndex counts every body paragraph, while validIndex counts only kept ones.
                // Index is therefore dense, and WordDocumentIndex points back to the body
                // position.
                int wordIndex = 0;
                int validIndex = 0;
                int pageNumber = 1;

                // Elements returns only direct children of the body, so paragraphs nested inside
                // tables or other containers are not visited.
                foreach (var para in body.Elements<Paragraph>())
                {
                    // 获取段落文本（包含自动编号前缀）
                    string text = WordNumberingHelper.GetFullText(para, numberingPrefixMap, wordIndex);

                    // 检查段落样式
                    string styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal";

                    // 检查分页符 - 多种方式检测
                    bool hasPageBreak = false;

                    // 检查段落内的分页符（<w:br w:type="page"/>）
                    foreach (var run in para.Elements<Run>())
                    {
                        // Only the first Break in each run is inspected. A page break that follows
                        // a line break in the same run is not counted.
                        var breakEl = run.Elements<Break>().FirstOrDefault();
                        if (breakEl != null && breakEl.Type?.Value == WordBreakValues.Page)
                        {
                            hasPageBreak = true;
                            break;
                        }
                    }

                    // 检查段落属性中的分页符（<w:pageBreakBefore/>）
                    if (!hasPageBreak)
                    {
                        var pageBreakBefore = para.ParagraphProperties?.PageBreakBefore;
                        // The flag counts only when its value is explicitly true.
                        if (pageBreakBefore != null && pageBreakBefore.Val?.Value == true)
                        {
                            hasPageBreak = true;
                        }
                    }

                    // 检查是否有分节符（分节通常意味着新页）
                    if (!hasPageBreak)
                    {
                        var sectionProps = para.ParagraphProperties?.SectionProperties;
                        // Section properties inside a paragraph count as a page break only when
                        // they carry a SectionType child.
                        if (sectionProps != null && sectionProps.Elements<SectionType>().Any())
                        {
                            hasPageBreak = true;
                        }
                    }

                    // 如果检测到分页符，增加页码
                    if (hasPageBreak)
                    {
                        // A paragraph adds at most one page, however many of the break forms it
                        // has.
                        pageNumber++;
                        if (wordIndex < 50) // 只在前50段日志
                        {
                            // Math.Min keeps Substring in range for text shorter than 30
                            // characters.
                            _log($"[分页符] 段落{wordIndex}: {text.Substring(0, Math.Min(30, text.Length))}...");
                        }
                    }

                    if (wordIndex < 20 && !string.IsNullOrWhiteSpace(text))
                    {
                        _log($"段落{wordIndex}: 文本='{text.Substring(0, Math.Min(30, text.Length))}...', 样式='{styleId}'");
                    }

                    // 跳过完全空白的段落
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        // Blank paragraphs still advance wordIndex, and may already have advanced
                        // the page above, but get no entry and no validIndex.
                        wordIndex++;
                        continue;
                    }

                    // 不再过滤段落，保留所有段落用于位置判断
                    // 在段落信息中标记段落类型
                    string paragraphType = PaperFilter.DetectParagraphType(text);

                    // 判断标题
                    bool isHeadingByContent = ParagraphAnalyzer.IsHeading(text, styleId);
                    // Level stays 0 for non-headings. Detected headings have their style replaced
                    // by "Heading" whatever the Word style was.
                    int headingLevel = isHeadingByContent ? ParagraphAnalyzer.GetHeadingLevel(text) : 0;
                    string effectiveStyle = isHeadingByContent ? "Heading" : styleId;

                    // Fallback page estimate: paragraphs 0–29 stay on page 1, and paragraph 30
                    // moves to page 2 unless it had its own break. A multiple of 30 that lands on
                    // a blank paragraph adds nothing, because that paragraph continued above.
                    if (!hasPageBreak && wordIndex > 0 && wordIndex % 30 == 0)
                    {
                        pageNumber++;
                    }

                    paragraphs.Add(new ParagraphInfo
                    {
                        Index = validIndex,
                        Text = text,
                        PageNumber = pageNumber,
                        ParagraphId = para.ParagraphId?.Value ?? $"p{wordIndex}",
                        StyleId = effectiveStyle,
                        WordDocumentIndex = wordIndex,
                        ParagraphType = paragraphType,
                        IsHeadingByContent = isHeadingByContent,
                        HeadingLevel = headingLevel
                    });

                    wordIndex++;
                    validIndex++;
                }
            }

            return paragraphs;
        }

        /// <summary>
        /// 提取段落文本，排除已有批注区域（避免重复评审）
        /// </summary>
        private string ExtractParagraphTextWithoutComments(Paragraph para)
        {
            var sb = new StringBuilder();
            
            foreach (var run in para.Elements<Run>())
            {
                // 检查run是否在批注区域内
                var commentRefs = run.Descendants<CommentReference>();
                // Any run with a CommentReference descendant is dropped whole, including its text.
                if (commentRefs.Any())
                {
                    // 这个run在批注区域内，跳过
                    continue;
                }
                
                foreach (var text in run.Elements<Text>())
                {
                    // Only Text elements directly under the run are appended. Tabs, breaks and
                    // other run children add nothing.
                    sb.Append(text.Text);
                }
            }
            
            // The joined result is trimmed, so leading or trailing spaces split across runs are
            // removed.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// 解析 PDF 文档
        /// </summary>
        public List<ParagraphInfo> ParsePdfDocument(string filePath)
        {
            var paragraphs = new List<ParagraphInfo>();
            var result = PdfTextExtractor.Extract(filePath, null);

            // When no text comes back, the extractor's error, or a default message, is logged and
            // then thrown.
            if (!result.HasText)
            {
                var message = result.Error ?? "未能从 PDF 提取到文字，请尝试转换为 Word 格式后再解析";
                _log($"PDF解析失败: {message}");
                throw new InvalidOperationException(message);
            }

            if (!string.IsNullOrWhiteSpace(result.Warning))
                _log($"PDF解析提示: {result.Warning}");

            int wordIndex = 0;
            // Pages are zero-based here and reported one-based. A blank page produces no entries
            // but still advances the numbering.
            for (int pageIdx = 0; pageIdx < result.PageTexts.Count; pageIdx++)
            {
                var pageText = result.PageTexts[pageIdx];
                if (string.IsNullOrWhiteSpace(pageText)) continue;

                int pageNumber = pageIdx + 1;
                // Splitting on '\n' alone leaves any '\r', which Trim then removes from each line.
                var lines = pageText.Split('\n');

                foreach (var line in lines)
                {
                    var text = line.Trim();

                    // Lines shorter than two characters are dropped, so stray single glyphs never
                    // become paragraphs.
                    if (string.IsNullOrWhiteSpace(text) || text.Length < 2)
                        continue;

                    string paragraphType = PaperFilter.DetectParagraphType(text);
                    // PDF text has no style, so heading detection relies on content alone.
                    bool isHeadingByContent = ParagraphAnalyzer.IsHeading(text, null);
                    int headingLevel = isHeadingByContent ? ParagraphAnalyzer.GetHeadingLevel(text) : 0;

                    // Index and WordDocumentIndex share one running count across all pages, and
                    // ids use the "pdf_p" prefix.
                    paragraphs.Add(new ParagraphInfo
                    {
                        Index = wordIndex,
                        Text = text,
                        PageNumber = pageNumber,
                        ParagraphId = $"pdf_p{wordIndex}",
                        StyleId = isHeadingByContent ? "Heading" : "Normal",
                        WordDocumentIndex = wordIndex,
                        ParagraphType = paragraphType,
                        IsHeadingByContent = isHeadingByContent,
                        HeadingLevel = headingLevel
                    });

                    wordIndex++;
                }
            }

            return paragraphs;
        }

        /// <summary>
        /// 解析 DOC 文档（通过转换为 DOCX）
        /// </summary>
        public List<ParagraphInfo> ParseDocDocument(string filePath)
        {
            var convertedPath = WordDocumentOperationService.ConvertDocToDocx(filePath);
            try
            {
                // Parsing goes through the .docx path on the converted copy, so page counting and
                // labelling match .docx input.
                return ParseWordDocument(convertedPath);
            }
            finally
            {
                try
                {
                    // Deletion runs even when parsing throws. Any deletion failure is swallowed so
                    // it cannot replace the parse result or the original exception.
                    System.IO.File.Delete(convertedPath);
                }
                catch { }
            }
        }
    }
}
