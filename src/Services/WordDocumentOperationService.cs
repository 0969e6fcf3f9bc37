/*
 * Static helpers that edit Word documents through the OpenXML SDK: page size and margins, headers
 * and footers, PAGE and TOC fields, section breaks, removal of page breaks, copying content
 * between files, and converting .doc files through a Word or WPS COM automation object. Most
 * methods take an open WordprocessingDocument or a SectionProperties and change it in memory. Each
 * header or footer setter creates a new HeaderPart or FooterPart, saves its XML, and then links it
 * through a reference placed by AppendHeaderFooterReferenceInOrder. Page-wide setters work on the
 * body's last direct-child SectionProperties, found or created by GetOrCreateSectionProperties,
 * while ApplyHeaderFooterPerSection walks every paragraph-level section. The spec-driven entry
 * points translate a PaperFormatSpecification into calls to the lower-level setters, turning
 * millimetres into twips and points into half-points with truncation.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// OOXML 文档操作服务（使用 OpenXML SDK）
    /// 支持：页面设置、页眉页脚、页码、目录、分节等
    /// </summary>
    public class WordDocumentOperationService
    {
        // ─── 常量 ─────────────────────────────────────────────────────────────
        /// <summary>毫米转 Twips（1 毫米 ≈ 56.692 Twips）</summary>
        public const float MmToTwips = 56.692f;
        /// <summary>磅转 Twips（1 磅 = 20 Twips）</summary>
        public const float PtToTwips = 20f;

        // ─── 页眉页脚 Reference 插入排序 ──────────────────────────────────────
        /// <summary>
        /// 确保 HeaderReference/FooterReference 按 OOXML Schema 顺序插入。
        /// 根据 ECMA-376 规范，Header/Footer Reference 位于 sectPr 的最前部，
        /// 因此插在第一个非 Reference 元素之前。
        /// </summary>
        private static void AppendHeaderFooterReferenceInOrder(SectionProperties sectPr, OpenXmlElement reference)
        {
            // 找到第一个非 Header/Footer Reference 的元素作为插入锚点
            var anchor = sectPr.ChildElements
                .FirstOrDefault(e => e is not HeaderReference && e is not FooterReference);
            // The anchor is the first child that is not a header or footer reference, so the new
            // reference joins the end of the existing reference block: children [headerRef, pgSz,
            // pgMar] plus a new footerRef become [headerRef, footerRef, pgSz, pgMar].
            if (anchor != null)
            {
                sectPr.InsertBefore(reference, anchor);
            }
            else
            {
                // Reached only when the sectPr is empty or holds nothing but references, so
                // appending still keeps every reference ahead of any other setting.
                sectPr.AppendChild(reference);
            }
        }

        // ─── 文本提取 ─────────────────────────────────────────────────────────
        /// <summary>
        /// 提取文档完整文本（通过 IDocumentParser 统一管线，支持 docx/doc/pdf）
        /// </summary>
        public static string ExtractFullText(string path)
        {
            // Resolves the parser from the application's service provider on every call and
            // returns whatever its ParseContent yields for the path; format detection and reading
            // are done by that parser, not here.
            var svc = AppServiceProvider.GetService<Services.Documents.IDocumentParser>();
            return svc.ParseContent(path);
        }

        /// <summary>
        /// 仅提取 DOCX 文本（保留作用户向后兼容）
        /// </summary>
        public static string ExtractDocxText(string path)
        {
            var sb = new StringBuilder();
            // Opened read-only, so nothing is written back; the using declaration disposes the
            // package when the method returns.
            using var doc = WordprocessingDocument.Open(path, false);
            var mainPart = doc.MainDocumentPart;
            // A package without a main document part yields an empty string rather than an
            // exception.
            if (mainPart == null) return string.Empty;

            var body = mainPart.Document?.Body;
            if (body != null)
            {
                // Descendants also reaches paragraphs inside tables and other containers, so table
                // cell text is emitted too, one line per non-blank paragraph in document order.
                foreach (var para in body.Descendants<Paragraph>())
                {
                    var text = GetParagraphText(para);
                    if (!string.IsNullOrWhiteSpace(text))
                        sb.AppendLine(text);
                }
            }

            // 批注
            var commentsPart = mainPart.WordprocessingCommentsPart;
            if (commentsPart != null)
            {
                // Comment paragraphs are emitted after all body text and are tagged with a prefix
                // so they can be told apart; whitespace-only ones are skipped as in the body.
                foreach (var para in commentsPart.Comments.Descendants<Paragraph>())
                {
                    var text = GetParagraphText(para);
                    if (!string.IsNullOrWhiteSpace(text))
                        sb.AppendLine($"[批注] {text}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 提取 PDF 文本（使用 PdfPig）
        /// </summary>
        public static string ExtractPdfText(string path)
        {
            // 通过统一的 PdfTextExtractor 解析 PDF
            var res = Documents.PdfTextExtractor.Extract(path, null);
            // Throws only when the extractor found no text and also reported an error; a result
            // with no text and no error is returned as is, so the caller may receive an empty
            // string.
            if (!res.HasText && !string.IsNullOrWhiteSpace(res.Error))
            {
                throw new InvalidOperationException(res.Error);
            }
            return res.Text;
        }

        /// <summary>
        /// Concatenates every Text element under the paragraph's runs, including runs wrapped in
        /// hyperlinks or other containers, with no separators; tabs, breaks and FieldCode
        /// instructions are not Text elements and add nothing, and an empty paragraph gives an
        /// empty string.
        /// </summary>
        public static string GetParagraphText(Paragraph para)
        {
            var sb = new StringBuilder();
            foreach (var run in para.Descendants<Run>())
            {
                foreach (var textEl in run.Descendants<Text>())
                {
                    sb.Append(textEl.Text);
                }
            }
            return sb.ToString();
        }

        // ─── 页面设置 ─────────────────────────────────────────────────────────
        /// <summary>
        /// 设置纸张大小和方向（SectionProperties）
        /// </summary>
        public static void SetPageSize(SectionProperties secProps, string paperSize,
            float? widthMm = null, float? heightMm = null, string? orientation = null)
        {
            // Prepending puts a new PageSize ahead of the existing children; references added
            // later still land before it, because AppendHeaderFooterReferenceInOrder inserts them
            // before the first non-reference child.
            var pageSize = secProps.GetFirstChild<PageSize>() ?? secProps.PrependChild(new PageSize());

            // 宽高
            if (widthMm.HasValue)
                pageSize.Width = (UInt32Value)(UInt32)(widthMm.Value * MmToTwips);
            else if (paperSize?.ToUpper() == "A4")
                pageSize.Width = (UInt32Value)11906u;
            else if (paperSize?.ToUpper() == "B5")
                pageSize.Width = (UInt32Value)9922u;

            // Height uses the same precedence as width: an explicit millimetre value wins, then
            // the A4 or B5 preset, and otherwise the current value is kept. Explicit values are
            // truncated, so 297 mm gives 297 × 56.692 = 16837.5, stored as 16837 twips, and 210 mm
            // gives 11905 rather than the preset 11906.
            if (heightMm.HasValue)
                pageSize.Height = (UInt32Value)(UInt32)(heightMm.Value * MmToTwips);
            else if (paperSize?.ToUpper() == "A4")
                pageSize.Height = (UInt32Value)16838u;
            else if (paperSize?.ToUpper() == "B5")
                pageSize.Height = (UInt32Value)14032u;

            // 方向
            if (!string.IsNullOrEmpty(orientation))
            {
                // Only the orient attribute changes; width and height are not swapped here. Any
                // value other than "landscape" in any case becomes portrait.
                pageSize.Orient = orientation.ToLower() == "landscape"
                    ? PageOrientationValues.Landscape
                    : PageOrientationValues.Portrait;
            }
        }

        /// <summary>
        /// 设置页边距（SectionProperties）
        /// </summary>
        public static void SetPageMargins(SectionProperties secProps,
            float? topMm = null, float? bottomMm = null,
            float? leftMm = null, float? rightMm = null,
            float? gutterMm = null)
        {
            // Each side is written only when its argument has a value, so the other sides keep
            // what the document already had; a missing PageMargin is appended empty first.
            var margin = secProps.GetFirstChild<PageMargin>() ?? secProps.AppendChild(new PageMargin());

            // Millimetres become twips by multiplying and truncating toward zero: 25 mm gives 25 ×
            // 56.692 = 1417.3, stored as 1417. Top and bottom use a signed type and the other
            // sides an unsigned one.
            if (topMm.HasValue) margin.Top = (Int32Value)(Int32)(topMm.Value * MmToTwips);
            if (bottomMm.HasValue) margin.Bottom = (Int32Value)(Int32)(bottomMm.Value * MmToTwips);
            if (leftMm.HasValue) margin.Left = (UInt32Value)(UInt32)(leftMm.Value * MmToTwips);
            if (rightMm.HasValue) margin.Right = (UInt32Value)(UInt32)(rightMm.Value * MmToTwips);
            if (gutterMm.HasValue) margin.Gutter = (UInt32Value)(UInt32)(gutterMm.Value * MmToTwips);
        }

        /// <summary>
        /// 设置页眉页脚距页边距离
        /// </summary>
        public static void SetHeaderFooterDistance(SectionProperties secProps,
            float? headerMm = null, float? footerMm = null)
        {
            // Uses the same PageMargin element as SetPageMargins, so calling both methods in
            // either order edits one element rather than creating two.
            var margin = secProps.GetFirstChild<PageMargin>() ?? secProps.AppendChild(new PageMargin());
            // A 15 mm header distance becomes 15 × 56.692 = 850.38, truncated to 850 twips.
            if (headerMm.HasValue) margin.Header = (UInt32Value)(UInt32)(headerMm.Value * MmToTwips);
            if (footerMm.HasValue) margin.Footer = (UInt32Value)(UInt32)(footerMm.Value * MmToTwips);
        }

        // ─── 统一页面设置（接受 PaperFormatSpecification）──────────────────
        /// <summary>
        /// 按 PaperFormatSpecification.PageLayout 统一设置页面：纸张/方向/边距
        /// </summary>
        public static void ApplyPageSettings(Body body, Models.PaperFormatSpecification spec)
        {
            var pl = spec.PageLayout;

            // 只有当边距非默认值(> 0)或纸张大小不为空时才执行设置，避免默认构造出的全 0 对象覆盖 word 自身配置。
            // A4：宽 210mm，高 297mm；方向 portrait
            bool applyMargins = pl.MarginTop > 0 || pl.MarginBottom > 0 || pl.MarginLeft > 0 || pl.MarginRight > 0;
            // When every margin is zero and no paper size is named, the method returns before
            // touching the document, so header, footer and gutter distances on their own are
            // ignored in that case.
            if (!applyMargins && string.IsNullOrEmpty(pl.PaperSize))
                return;

            // This is the body-level sectPr of the final section; the paragraph-level section
            // properties of earlier sections are not changed.
            var secProps = body.Elements<SectionProperties>().LastOrDefault()
                ?? body.AppendChild(new SectionProperties());

            // 页面大小
            if (!string.IsNullOrEmpty(pl.PaperSize))
            {
                // Only the exact names "A4" and "B5" map to millimetres here; any other name
                // passes nulls, and SetPageSize then applies its own case-insensitive presets, so
                // "a4" reaches the preset 11906 twips while an unknown name leaves the size
                // unchanged.
                float? widthMm = pl.PaperSize switch
                {
                    "A4" => 210f,
                    "B5" => 182f,
                    _ => null
                };
                float? heightMm = pl.PaperSize switch
                {
                    "A4" => 297f,
                    "B5" => 257f,
                    _ => null
                };
                // Orientation is always set to portrait here, whatever the document had.
                SetPageSize(secProps, pl.PaperSize, widthMm, heightMm, "portrait");
            }

            // 页边距（只有当有默认值或者被明确指望改变时）
            if (applyMargins || pl.HeaderDistance > 0 || pl.FooterDistance > 0 || pl.GutterWidth > 0)
            {
                // The four margins are passed as they are, zeros included, while gutter, header
                // and footer distances are passed only when positive, so the ones left unset keep
                // the document's values.
                SetPageMargins(secProps,
                    topMm: (float)pl.MarginTop,
                    bottomMm: (float)pl.MarginBottom,
                    leftMm: (float)pl.MarginLeft,
                    rightMm: (float)pl.MarginRight,
                    gutterMm: pl.GutterWidth > 0 ? (float)pl.GutterWidth : null);

                SetHeaderFooterDistance(secProps,
                    headerMm: pl.HeaderDistance > 0 ? (float)pl.HeaderDistance : null,
                    footerMm: pl.FooterDistance > 0 ? (float)pl.FooterDistance : null);
            }
        }

        // ─── 页眉 ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 设置页眉（OOXML HeaderPart）
        /// </summary>
        /// <param name="doc">文档对象</param>
        /// <param name="text">页眉文字</param>
        /// <param name="alignment">对齐方式（对象）</param>
        /// <param name="fontName">字体名称（可选）</param>
        /// <param name="fontSizePt">字体大小 pt（可选）</param>
        public static void SetHeader(WordprocessingDocument doc, string text,
            JustificationValues? alignment = null,
            string? fontName = null, float? fontSizePt = null)
        {
            // Centred text is the default when no alignment is given.
            SetHeaderInternal(doc, text, alignment ?? JustificationValues.Center, fontName, fontSizePt);
        }

        private static void SetHeaderInternal(WordprocessingDocument doc, string text,
            JustificationValues alignment,
            string? fontName = null, float? fontSizePt = null)
        {
            // The document must have a main part, document and body; the null-forgiving operators
            // mean a missing one ends in a NullReferenceException.
            var mainPart = doc.MainDocumentPart!;

            // 获取/创建 SectionProperties
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // 移除已有 default 页眉引用（避免重复）
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);

            // 创建新 HeaderPart
            var headerPart = mainPart.AddNewPart<HeaderPart>();
            var headerDoc = new Header();
            // Space=Preserve keeps leading and trailing spaces of the header text, which XML
            // whitespace handling could otherwise drop.
            var runForStyle = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

            // 字体属性（RunProperties）
            if (!string.IsNullOrEmpty(fontName) || fontSizePt.HasValue)
            {
                // The same face is set for the ASCII, high-ANSI and East Asian slots, so Latin and
                // CJK characters both use it.
                var runProps = new RunProperties();
                if (!string.IsNullOrEmpty(fontName))
                {
                    runProps.RunFonts = new RunFonts
                    {
                        Ascii = fontName,
                        HighAnsi = fontName,
                        EastAsia = fontName
                    };
                }
                // FontSize is in half-points: 10.5 pt becomes 21, and 9.25 pt becomes 18 after
                // truncation.
                if (fontSizePt.HasValue)
                    runProps.FontSize = new FontSize { Val = ((int)(fontSizePt.Value * 2)).ToString() };
                // Run properties must be the first child of a run, so they go in at index 0, ahead
                // of the Text already there.
                runForStyle.InsertAt(runProps, 0);
            }

            // 段落对齐
            headerDoc.AppendChild(new Paragraph(
                new ParagraphProperties(new Justification { Val = alignment }),
                runForStyle));

            // The part gets its root element and is saved before the reference is built, so
            // GetIdOfPart below returns the relationship id of the new part.
            headerPart.Header = headerDoc;
            headerDoc.Save(headerPart);

            // 关联 SectionProperties
            AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(headerPart)
            });
        }

        /// <summary>
        /// 设置首页不同页眉
        /// </summary>
        public static void SetDifferentFirstPageHeader(WordprocessingDocument doc,
            string firstPageText, string otherPagesText,
            JustificationValues? alignment = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);
            // Both headers share this alignment and carry no font settings. The TitlePage flag
            // added next is what makes the First header apply to the section's first page; it is
            // appended only when absent.
            var a = alignment ?? JustificationValues.Center;

            // 确保存在 TitlePage（首页不同）
            if (secProps.GetFirstChild<TitlePage>() == null)
                secProps.AppendChild(new TitlePage());

            // 首页页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.First);
            // The first-page header is rebuilt each time: old First references and their parts are
            // deleted just above, so repeated calls do not pile up parts.
            var firstPart = mainPart.AddNewPart<HeaderPart>();
            var firstDoc = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = a }),
                    new Run(new Text(firstPageText) { Space = SpaceProcessingModeValues.Preserve })));
            firstPart.Header = firstDoc;
            firstDoc.Save(firstPart);
            AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
            {
                Type = HeaderFooterValues.First,
                Id = mainPart.GetIdOfPart(firstPart)
            });

            // 其他页页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);
            // The Default header covers every page other than the first while TitlePage is set.
            var otherPart = mainPart.AddNewPart<HeaderPart>();
            var otherDoc = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = a }),
                    new Run(new Text(otherPagesText) { Space = SpaceProcessingModeValues.Preserve })));
            otherPart.Header = otherDoc;
            otherDoc.Save(otherPart);
            AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(otherPart)
            });
        }

        /// <summary>
        /// 设置奇偶页页眉（EvenAndOddHeaders）
        /// </summary>
        public static void SetOddEvenHeaders(WordprocessingDocument doc,
            string oddPageText, string evenPageText,
            JustificationValues? alignment = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);
            var a = alignment ?? JustificationValues.Center;

            // 启用奇偶页不同设置
            var settingsPart = mainPart.DocumentSettingsPart;
            // The document-wide flag is written only when a settings part with a Settings root
            // already exists; otherwise no flag is added and only the section's references change.
            if (settingsPart?.Settings is Settings settings)
            {
                if (settings.GetFirstChild<EvenAndOddHeaders>() == null)
                    settings.AppendChild(new EvenAndOddHeaders());
            }

            // 奇数页页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);
            // Odd pages use the Default header type, since OOXML has no separate odd type; the
            // Even header is used only once the settings flag is on.
            var oddPart = mainPart.AddNewPart<HeaderPart>();
            var oddDoc = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = a }),
                    new Run(new Text(oddPageText) { Space = SpaceProcessingModeValues.Preserve })));
            oddPart.Header = oddDoc;
            oddDoc.Save(oddPart);
            AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(oddPart)
            });

            // 偶数页页眉
            RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Even);
            // The even-page header replaces any earlier Even reference in this section, together
            // with its part.
            var evenPart = mainPart.AddNewPart<HeaderPart>();
            var evenDoc = new Header(
                new Paragraph(
                    new ParagraphProperties(new Justification { Val = a }),
                    new Run(new Text(evenPageText) { Space = SpaceProcessingModeValues.Preserve })));
            evenPart.Header = evenDoc;
            evenDoc.Save(evenPart);
            AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
            {
                Type = HeaderFooterValues.Even,
                Id = mainPart.GetIdOfPart(evenPart)
            });
        }

        // ─── 页脚 ─────────────────────────────────────────────────────────────

        /// <summary>
        /// 设置页脚（通常为页码）
        /// </summary>
        public static void SetFooter(WordprocessingDocument doc, string text,
            JustificationValues? alignment = null,
            string? fontName = null, float? fontSizePt = null)
        {
            // Centred by default, the same as SetHeader.
            SetFooterInternal(doc, text, alignment ?? JustificationValues.Center, fontName, fontSizePt);
        }

        private static void SetFooterInternal(WordprocessingDocument doc, string text,
            JustificationValues alignment,
            string? fontName = null, float? fontSizePt = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // The current Default footer reference and its part are deleted first, so the final
            // section keeps a single default footer.
            RemoveFooterReferences(mainPart, secProps, HeaderFooterValues.Default);

            var footerPart = mainPart.AddNewPart<FooterPart>();
            var footerDoc = new Footer(new Paragraph(
                new ParagraphProperties(new Justification { Val = alignment }),
                new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve })));

            // Font settings are applied after the footer tree is built, by reaching into its only
            // paragraph and only run.
            if (!string.IsNullOrEmpty(fontName) || fontSizePt.HasValue)
            {
                var runProps = new RunProperties();
                if (!string.IsNullOrEmpty(fontName))
                {
                    runProps.RunFonts = new RunFonts
                    {
                        Ascii = fontName,
                        HighAnsi = fontName,
                        EastAsia = fontName
                    };
                }
                // 12 pt becomes 24 half-points; fractional sizes are truncated after doubling.
                if (fontSizePt.HasValue)
                    runProps.FontSize = new FontSize { Val = ((int)(fontSizePt.Value * 2)).ToString() };
                // The run must exist because the footer was built just above with exactly one
                // paragraph and one run; the properties go at index 0 so they come before the
                // text.
                footerDoc.GetFirstChild<Paragraph>()!.GetFirstChild<Run>()!.InsertAt(runProps, 0);
            }

            footerPart.Footer = footerDoc;
            footerDoc.Save(footerPart);

            AppendHeaderFooterReferenceInOrder(secProps, new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = mainPart.GetIdOfPart(footerPart)
            });
        }

        /// <summary>
        /// 插入页码
        /// </summary>
        public static void InsertPageNumbers(WordprocessingDocument doc,
            string position = "bottom-center",
            int? startNum = null)
        {
            var mainPart = doc.MainDocumentPart!;
            var secProps = GetOrCreateSectionProperties(mainPart.Document!.Body!);

            // 设置起始页码
            if (startNum.HasValue)
            {
                // The start number is kept on the final section's PageNumberType, which is created
                // and appended when absent; without startNum the existing numbering is left as is.
                var pgNumType = secProps.GetFirstChild<PageNumberType>()
                    ?? secProps.AppendChild(new PageNumberType());
                pgNumType.Start = (Int32Value)startNum.Value;
            }

            // "top-right" gives a header with right alignment and "bottom-left" a footer with left
            // alignment; anything not starting with "top", including an unknown string, goes to
            // the footer, and anything without "right" or "left" is centred. A null position
            // throws here.
            string pos = position.ToLower();
            bool isTop = pos.StartsWith("top");
            JustificationValues alignment = pos.Contains("right")
                ? JustificationValues.Right
                : pos.Contains("left") ? JustificationValues.Left : JustificationValues.Center;

            // 构建页码字段（PAGE）
            var pageFieldPara = BuildPageNumberParagraph(alignment);

            // The chosen Default header or footer is replaced entirely, so any text it held before
            // is lost; the other one is not touched.
            if (isTop)
            {
                RemoveHeaderReferences(mainPart, secProps, HeaderFooterValues.Default);
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                var headerDoc = new Header();
                headerDoc.AppendChild(pageFieldPara);
                headerPart.Header = headerDoc;
                headerDoc.Save(headerPart);
                AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(headerPart)
                });
            }
            else
            {
                RemoveFooterReferences(mainPart, secProps, HeaderFooterValues.Default);
                var footerPart = mainPart.AddNewPart<FooterPart>();
                var footerDoc = new Footer();
                footerDoc.AppendChild(pageFieldPara);
                footerPart.Footer = footerDoc;
                footerDoc.Save(footerPart);
                AppendHeaderFooterReferenceInOrder(secProps, new FooterReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(footerPart)
                });
            }
        }

        /// <summary>
        /// 构建页码 Paragraph（包含 PAGE 字段代码）
        /// 内部用 OpenXML FieldChar 结构实现 { PAGE }
        /// </summary>
        /// <remarks>
        /// 段落由段落属性和 3 个 Run 组成：
        ///   ParagraphProperties（对齐）
        ///   Run 1 : FieldChar Begin（带 RunProperties）
        ///   Run 2 : FieldCode " PAGE "（带 RunProperties）
        ///   Run 3 : FieldChar End（带 RunProperties）
        /// 字段代码必须在 Begin → End 之间，不能是空 Text Run。
        /// </remarks>
        public static Paragraph BuildPageNumberParagraph(JustificationValues alignment)
        {
            // Each field character and the instruction sit in their own run with empty properties;
            // there is no Separate character and no cached result, so the paragraph holds no
            // pre-rendered number and relies on the field being evaluated.
            return new Paragraph(
                // 对齐方式（由段落属性控制）
                new ParagraphProperties(
                    new Justification { Val = alignment }),

                // { PAGE }：Begin → FieldCode → End（各带独立 RunProperties）
                new Run(
                    new RunProperties(),
                    new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(
                    new RunProperties(),
                    new FieldCode(" PAGE ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(
                    new RunProperties(),
                    new FieldChar { FieldCharType = FieldCharValues.End }));
        }

        // ─── 目录（TOC）────────────────────────────────────────────────────────

        /// <summary>
        /// 插入目录（TOC）字段
        /// </summary>
        public static void InsertTableOfContents(WordprocessingDocument doc,
            string title = "目  录",
            int levels = 3,
            int insertAfterParagraphIndex = -1)
        {
            var body = doc.MainDocumentPart!.Document!.Body!;

            // 目录标题
            var tocTitle = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = JustificationValues.Center },
                    new SpacingBetweenLines { After = "200" }),
                new Run(
                    new RunProperties(new Bold(), new FontSize { Val = "32" }, new RunFonts { EastAsia = "黑体" }),
                    new Text(title)));

            // TOC 字段 Paragraph：Begin → FieldCode → Separate → 占位文字 → End
            var tocField = new Paragraph(
                new Run(new FieldChar { FieldCharType = FieldCharValues.Begin }),
                new Run(new FieldCode($" TOC \\o \"1-{levels}\" \\h \\z \\u ") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.Separate }),
                new Run(new Text("【请在 Word 中按 F9 更新目录】") { Space = SpaceProcessingModeValues.Preserve }),
                new Run(new FieldChar { FieldCharType = FieldCharValues.End }));

            // 插入分页符（目录后与正文之间）
            var pageBreakPara = new Paragraph(
                new Run(new Break { Type = BreakValues.Page }));

            // Each InsertAt at position 0 pushes earlier inserts down, so inserting break, field
            // and then title leaves title, field, break at the top of the body. The text between
            // Separate and End is placeholder output until the table is updated.
            if (insertAfterParagraphIndex < 0)
            {
                // 插入到 body 开头
                body.InsertAt(pageBreakPara, 0);
                body.InsertAt(tocField, 0);
                body.InsertAt(tocTitle, 0);
            }
            else
            {
                // The index counts only direct Paragraph children of the body, so tables and the
                // body-level section properties are skipped: index 2 means the third top-level
                // paragraph.
                var paras = body.Elements<Paragraph>().ToList();
                if (insertAfterParagraphIndex < paras.Count)
                {
                    var anchor = paras[insertAfterParagraphIndex];
                    // InsertAfterSelf on a fixed anchor also reverses the order, so inserting
                    // break, field and then title gives anchor, title, field, break.
                    anchor.InsertAfterSelf(pageBreakPara);
                    anchor.InsertAfterSelf(tocField);
                    anchor.InsertAfterSelf(tocTitle);
                }
                else
                {
                    // An index at or past the paragraph count appends all three paragraphs at the
                    // very end of the body in their natural order.
                    body.AppendChild(tocTitle);
                    body.AppendChild(tocField);
                    body.AppendChild(pageBreakPara);
                }
            }
        }

        // ─── 字段更新 ─────────────────────────────────────────────────────────

        /// <summary>
        /// 标记需要更新字段（打开文档时更新 TOC、页码等）
        /// 在 Settings 中添加 UpdateFieldsOnOpen 元素。
        /// 注意：此方法仅标记，不重新保存 doc，避免覆盖已写入内容。
        /// </summary>
        public static void MarkUpdateFields(WordprocessingDocument doc)
        {
            // The settings part and its Settings root are created when missing, so the flag can
            // always be written.
            var settingsPart = doc.MainDocumentPart!.DocumentSettingsPart;
            if (settingsPart == null)
            {
                settingsPart = doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();
            }

            var settings = settingsPart.Settings;
            if (settings == null)
            {
                settings = new Settings();
                settingsPart.Settings = settings;
            }

            // The flag is added only once, so repeated calls leave a single UpdateFieldsOnOpen
            // element; prepending puts it at the start of Settings.
            if (settings.GetFirstChild<UpdateFieldsOnOpen>() == null)
            {
                settings.PrependChild(new UpdateFieldsOnOpen { Val = true });
            }

            // 立即保存XML到Part中
            settings.Save(settingsPart);
        }

        // ─── 分节符 ───────────────────────────────────────────────────────────

        /// <summary>
        /// 在段落后插入分节符（默认下一页）
        /// </summary>
        public static SectionProperties AddSectionBreak(Paragraph afterParagraph,
            SectionMarkValues? sectionType = null)
        {
            // Existing paragraph properties are reused; otherwise new ones are inserted at index
            // 0, since paragraph properties must be the paragraph's first child.
            var pProps = afterParagraph.ParagraphProperties ?? new ParagraphProperties();
            if (afterParagraph.ParagraphProperties == null)
                afterParagraph.InsertAt(pProps, 0);

            // The returned object holds the properties of the section that ends at this paragraph;
            // it carries only the type, NextPage unless another is given, so size, margins and
            // references are for the caller to add to it.
            var newSecProps = new SectionProperties(
                new SectionType { Val = sectionType ?? SectionMarkValues.NextPage });
            pProps.AppendChild(newSecProps);
            return newSecProps;
        }

        // ─── 辅助方法 ─────────────────────────────────────────────────────────

        public static SectionProperties GetOrCreateSectionProperties(Body body)
        {
            // Only direct children of the body are considered, so this is the body-level section
            // properties of the final section; paragraph-level ones of earlier sections are never
            // returned. When none exists, an empty one is appended at the end of the body.
            var lastSec = body.Elements<SectionProperties>().LastOrDefault();
            return lastSec ?? body.AppendChild(new SectionProperties());
        }

        /// <summary>
        /// 统一设置页眉、页脚及页码（参数化 PaperFormatSpecification）
        /// </summary>
        public static void ApplyHeaderFooter(WordprocessingDocument doc, Models.PaperFormatSpecification spec)
        {
            var headerFooterSpec = spec.HeaderFooter;
            if (headerFooterSpec == null) return;

            // Nothing happens unless there is a page number position or an enabled header with
            // text; the header text always comes from EvenPageHeader, which is the only header
            // text this method reads.
            bool pageNumAvailable = !string.IsNullOrEmpty(headerFooterSpec.PageNumberPosition);
            bool headerTextAvailable = headerFooterSpec.EnableHeader
                && !string.IsNullOrEmpty(headerFooterSpec.EvenPageHeader);
            if (!pageNumAvailable && !headerTextAvailable) return;

            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;
            // New references and the page-number restart go only on this final-section sectPr,
            // while every section loses its references in the loop below.
            var secProps = GetOrCreateSectionProperties(body);

            // 清除旧的页眉/页脚 Part ——防止重复被叠加（现象：页眉出现两遍）
            foreach (var oldHeaderPart in mainPart.HeaderParts.ToList())
            {
                // Every header and footer part in the package is deleted before any new one is
                // made, including parts used by earlier sections.
                mainPart.DeletePart(oldHeaderPart);
            }
            foreach (var oldFooterPart in mainPart.FooterParts.ToList())
            {
                mainPart.DeletePart(oldFooterPart);
            }

            // 清除 SectionProperties 中所有旧的页眉/页脚引用
            // References are cleared on every sectPr, since all parts were deleted above.
            foreach (var anySectPr in body.Descendants<SectionProperties>())
            {
                anySectPr.RemoveAllChildren<HeaderReference>();
                anySectPr.RemoveAllChildren<FooterReference>();
            }

            // 解析页码位置
            string pos = (headerFooterSpec.PageNumberPosition ?? "bottom-center").ToLower();
            // A null position falls back to "bottom-center" here, but a null position also makes
            // pageNumAvailable false, so no number is placed and only header text can be built.
            bool isTop = pos.StartsWith("top");
            bool isBottom = !isTop;
            JustificationValues alignment = pos.Contains("right")
                ? JustificationValues.Right
                : pos.Contains("left") ? JustificationValues.Left : JustificationValues.Center;

            // A missing start setting counts as "Introduction". Any value other than "Cover" or
            // "FrontMatter" (any case) restarts numbering at 1 on the final section; those two
            // leave the existing PageNumberType alone.
            var pageNumStart = headerFooterSpec.PageNumberStartFrom ?? "Introduction";

            // 页码起始覆盖（不从封面或前置部分开始时重置为 1）
            if (!pageNumStart.Equals("Cover", StringComparison.OrdinalIgnoreCase) &&
                !pageNumStart.Equals("FrontMatter", StringComparison.OrdinalIgnoreCase))
            {
                var pgNumType = secProps.GetFirstChild<PageNumberType>()
                                 ?? secProps.AppendChild(new PageNumberType());
                pgNumType.Start = (Int32Value)1;
            }

            // 页眉 - 只有当页码在上方时，页眉才包含页码 ；否则只包含报头
            if (headerTextAvailable || (pageNumAvailable && isTop))
            {
                // A single Default header holds the header text paragraph first and, when the
                // number is on top, the PAGE paragraph below it.
                var headerPart = mainPart.AddNewPart<HeaderPart>();
                var headerDoc = new Header();

                // 插入报头文字
                if (headerTextAvailable)
                {
                    // The text still contains any {chapter_title} placeholder at this point, so
                    // BuildHeaderTextParagraph turns it into a STYLEREF field.
                    headerDoc.AppendChild(BuildHeaderTextParagraph(doc, spec, headerFooterSpec.EvenPageHeader!));
                }

                // 在报头下面且顶部时插入页码
                if (pageNumAvailable && isTop)
                {
                    headerDoc.AppendChild(BuildPageNumberParagraph(alignment));
                }

                headerPart.Header = headerDoc;
                headerDoc.Save(headerPart);

                AppendHeaderFooterReferenceInOrder(secProps, new HeaderReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(headerPart)
                });
            }

            // 页脚 - 若页码设置为下方
            if (pageNumAvailable && isBottom)
            {
                // The footer holds only the PAGE paragraph; when the number is on top no footer is
                // created, so the final section ends up with no footer reference at all.
                var footerPart = mainPart.AddNewPart<FooterPart>();
                var footerDoc = new Footer();
                footerDoc.AppendChild(BuildPageNumberParagraph(alignment));
                footerPart.Footer = footerDoc;
                footerDoc.Save(footerPart);

                AppendHeaderFooterReferenceInOrder(secProps, new FooterReference
                {
                    Type = HeaderFooterValues.Default,
                    Id = mainPart.GetIdOfPart(footerPart)
                });
            }
        }

        // ─── Per-Section 页眉页脚 ──────────────────────────────────

        /// <summary>
        /// 按节独立设置页眉、页脚及页码。
        /// 依次遍历各节；节配置缺失时按节序号回退到默认策略。
        /// </summary>
        public static void ApplyHeaderFooterPerSection(WordprocessingDocument doc,
            Models.PaperFormatSpecification spec, List<ParagraphAnalysis>? mapping = null)
        {
            var hf = spec.HeaderFooter;
            if (hf == null) return;

            bool hasPageNum = !string.IsNullOrEmpty(hf.PageNumberPosition);
            bool hasHeaderTxt = hf.EnableHeader && !string.IsNullOrEmpty(hf.EvenPageHeader);
            if (!hasPageNum && !hasHeaderTxt) return;

            var mainPart = doc.MainDocumentPart!;
            var body = mainPart.Document!.Body!;
            // Only direct body paragraphs are listed; their indices are the positions passed to
            // ApplySection and FindNextChapterTitle.
            var paragraphs = body.Elements<Paragraph>().ToList();

            // 统一的单节点策略执行器
            void ApplySection(SectionProperties sectPr, int sectionIndex, int paraIdx)
            {
                // This section's references are cleared before anything new is attached, so it
                // ends with only what the rules below create.
                sectPr.RemoveAllChildren<HeaderReference>();
                sectPr.RemoveAllChildren<FooterReference>();

                // sectionIndex is 1-based: section 1 reads spec.Sections[0], and an index past the
                // end of the list yields null, which selects the fallback rules.
                var currentSecSpec = (sectionIndex - 1 < spec.Sections.Count) ? spec.Sections[sectionIndex - 1] : null;

                // 无节配置时按节序号回退
                bool isFirst = sectionIndex == 1;
                // isSecond is true only when the second section has no configuration of its own,
                // so a configured second section never gets the roman fallback.
                bool isSecond = (currentSecSpec == null) && sectionIndex == 2;

                // 页眉启用：优先以 Section 配置为准；省略则回退至类型策略
                bool hasHeader = currentSecSpec != null
                                 ? currentSecSpec.HeaderEnabled
                                 : (hasHeaderTxt && !isFirst && !isSecond);

                // 页脚启用
                bool hasFooter = currentSecSpec != null
                                 ? currentSecSpec.FooterEnabled
                                 : true;

                // Without configuration, section 1 gets nothing; section 2 gets no header, a
                // footer page number and upper-case roman numbering; sections from 3 on get the
                // header text when enabled and a decimal footer number. A configured section
                // follows its own HeaderEnabled, FooterEnabled and format, lowercased.
                string? currentFmt = currentSecSpec != null && !string.IsNullOrEmpty(currentSecSpec.PageNumberFormat)
                                     ? currentSecSpec.PageNumberFormat.ToLower()
                                     : null;
                // A null start leaves any start number already on the section unchanged.
                int? currentStart = currentSecSpec?.PageNumberStart;

                // 推断摘要落在第二节时自动启用罗马页码格式
                if (currentFmt == null && isSecond)
                    currentFmt = "roman";

                // 首节无配置时不设置页眉页脚
                if (currentSecSpec == null && isFirst)
                    return;

                // The early return for an unconfigured first section comes after its references
                // were cleared, so that section ends with no header or footer.
                string nearestTitle = "";

                if (hasHeader)
                {
                    // The title search looks at the paragraphs after the one holding this sectPr,
                    // and it runs even when no header text will be built.
                    nearestTitle = FindNextChapterTitle(paragraphs, paraIdx);

                    if (hasHeaderTxt)
                    {
                        var headerPart = mainPart.AddNewPart<HeaderPart>();
                        var headerDoc = new Header();

                        // The placeholder is replaced with literal text before
                        // BuildHeaderTextParagraph runs, so per-section headers hold a fixed title
                        // instead of a STYLEREF field. A title longer than 15 characters is cut,
                        // so a 20-character title becomes its first 15 characters followed by
                        // "..."; an empty search result replaces the placeholder with nothing.
                        string resolved = (hf.EvenPageHeader ?? "")
                            .Replace("{chapter_title}", nearestTitle.Length > 15
                                ? nearestTitle.Substring(0, 15) + "..." : nearestTitle)
                            .Replace("{thesis_type}", "硕士学位论文");

                        headerDoc.AppendChild(BuildHeaderTextParagraph(doc, spec, resolved));

                        headerPart.Header = headerDoc;
                        headerDoc.Save(headerPart);

                        AppendHeaderFooterReferenceInOrder(sectPr, new HeaderReference
                        {
                            Type = HeaderFooterValues.Default,
                            Id = mainPart.GetIdOfPart(headerPart)
                        });
                    }
                }

                // The position is read for each section; a top position turns off the footer
                // number here, and this method builds no page number in headers.
                string pos = (hf.PageNumberPosition ?? "bottom-center").ToLower();
                bool isTop = pos.StartsWith("top");

                // A "none" format turns off the footer number. FooterEnabled false also turns it
                // off, but the numbering format below is still applied in that case.
                if (hasPageNum && hasFooter && !isTop && currentFmt != "none")
                {
                    var align = pos.Contains("right") ? JustificationValues.Right
                        : pos.Contains("left") ? JustificationValues.Left : JustificationValues.Center;

                    var footerPart = mainPart.AddNewPart<FooterPart>();
                    var footerDoc = new Footer();
                    footerDoc.AppendChild(BuildPageNumberParagraph(align));
                    footerPart.Footer = footerDoc;
                    footerDoc.Save(footerPart);

                    AppendHeaderFooterReferenceInOrder(sectPr, new FooterReference
                    {
                        Type = HeaderFooterValues.Default,
                        Id = mainPart.GetIdOfPart(footerPart)
                    });
                }

                if (hasPageNum && currentFmt != "none")
                {
                    ApplySectionPageNumber(sectPr, currentFmt, currentStart);
                }
            }

            // 统一遍历段落（区分 SectionProperties 与 Body 尾部的节点）
            int explicitSecCount = 0;
            // Each paragraph whose properties contain a sectPr closes one section, so the running
            // count is that section's 1-based index; only direct body paragraphs are scanned.
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var sectPr = paragraphs[i].ParagraphProperties?.GetFirstChild<SectionProperties>();
                if (sectPr != null)
                {
                    explicitSecCount++;
                    ApplySection(sectPr, explicitSecCount, i);
                }
            }

            // Body 尾部隐含节
            if (explicitSecCount < spec.Sections.Count)
            {
                // The body-level sectPr describes the last section and is handled only when the
                // configuration lists more sections than there are explicit breaks: two breaks and
                // three configured sections give it index 3. Its paragraph index is the last
                // paragraph, so the following-title search finds nothing and the title is empty.
                // With an empty section list it keeps its existing references.
                var lastSectPr = body.Elements<SectionProperties>().LastOrDefault();
                if (lastSectPr != null)
                {
                    ApplySection(lastSectPr, explicitSecCount + 1, Math.Max(0, paragraphs.Count - 1));
                }
            }
        }

        /// <summary>
        /// 将节配置的页码格式和起始页码应用到节级 PageNumberType
        /// </summary>
        private static void ApplySectionPageNumber(SectionProperties sectPr, string format, int? start)
        {
            // Names are matched in any case: "roman" or "upperroman" give I, II, III; "lowerroman"
            // gives i, ii, iii; "arabic", "decimal", null and any unknown name give decimal.
            var numFmt = (format ?? "decimal").ToLower() switch
            {
                "roman" or "upperroman" => NumberFormatValues.UpperRoman,
                "lowerroman" => NumberFormatValues.LowerRoman,
                "arabic" or "decimal" => NumberFormatValues.Decimal,
                _ => NumberFormatValues.Decimal
            };

            // The section's PageNumberType is reused when present, so an earlier start value
            // survives when start is null.
            var pgNum = sectPr.GetFirstChild<PageNumberType>()
                        ?? sectPr.AppendChild(new PageNumberType());
            pgNum.Format = new EnumValue<NumberFormatValues>(numFmt);
            if (start.HasValue) pgNum.Start = (Int32Value)start.Value;
        }

        /// <summary>
        /// 构建页眉首段：支持嵌入 STYLEREF 字段显示当前章标题
        /// 将占位符 {chapter_title} 替换为 OOXML STYLEREF 域，
        /// 使 Word 自动取当前段落的标题1样式文本（格式：STYLEREF "heading 1" \*MERGEFORMAT）
        /// </summary>
        private static Paragraph BuildHeaderTextParagraph(
            WordprocessingDocument doc,
            Models.PaperFormatSpecification spec,
            string text)
        {
            // {thesis_type} is replaced with a fixed Chinese degree label by ordinal,
            // case-sensitive matching, while the {chapter_title} search below ignores case.
            string resolved = (text ?? "").Replace("{thesis_type}", "硕士学位论文");

            const string ChapterTitle = "{chapter_title}";
            string headingStyleName = ResolveHeadingStyleName(doc);

            var paraProps = new ParagraphProperties(
                new Justification { Val = JustificationValues.Center });
            var para = new Paragraph(paraProps);

            // The text is split around each placeholder: "A{chapter_title}B" gives a text run "A",
            // a STYLEREF run and a text run "B"; adjacent placeholders give consecutive field runs
            // with no text run between them.
            int cursor = 0;
            int idx = -1;
            while ((idx = resolved.IndexOf(ChapterTitle, cursor, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                // 占位符前面的文本
                if (idx > cursor)
                    para.AppendChild(MakeHeaderTextRun(spec, resolved.Substring(cursor, idx - cursor)));

                // STYLEREF 字段：取当前页所属的标题1样式文本
                para.AppendChild(MakeStylerefRun(spec, headingStyleName));

                // Moving the cursor past the placeholder keeps the search going forward, so the
                // loop ends after the last occurrence.
                cursor = idx + ChapterTitle.Length;
            }

            // 剩余文本
            if (cursor < resolved.Length)
                para.AppendChild(MakeHeaderTextRun(spec, resolved.Substring(cursor)));

            // 保证至少有一个 Run
            if (para.Elements<Run>().Count() == 0)
                para.AppendChild(MakeHeaderTextRun(spec, " "));

            // Empty input has become a single-space run by now, so the paragraph always has a run
            // to format; the bottom border goes onto the properties created at the top.
            ApplyHeaderBottomBorder(para, spec);
            return para;
        }

        /// <summary>创建页眉文本 Run，按规范：英文 Times New Roman，中文宋体，小五（9pt）</summary>
        private static Run MakeHeaderTextRun(Models.PaperFormatSpecification spec, string text)
        {
            var run = new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            var headerFont = spec.Fonts?.Header;
            var hfFont = spec.HeaderFooter;
            if (string.IsNullOrEmpty(text)) return run;

            // Fonts and size are applied only when the header font has a main or Western name;
            // otherwise the run keeps default formatting even if a size is set. The Western slots
            // fall back to the main name, and the East Asian slot falls back to a hard-coded face.
            if (headerFont != null
                && (!string.IsNullOrEmpty(headerFont.FontName) || !string.IsNullOrEmpty(headerFont.FontNameWestern)))
            {
                var fonts = new RunFonts
                {
                    Ascii = string.IsNullOrEmpty(headerFont.FontNameWestern)
                              ? headerFont.FontName : headerFont.FontNameWestern,
                    HighAnsi = string.IsNullOrEmpty(headerFont.FontNameWestern)
                              ? headerFont.FontName : headerFont.FontNameWestern,
                    EastAsia = string.IsNullOrEmpty(headerFont.FontName) ? "宋体" : headerFont.FontName
                };
                var rp = new RunProperties { RunFonts = fonts };
                // The HeaderFooter size takes precedence, and the font's own size is used only
                // when that setting yields no value. 9 pt becomes 18 half-points, and a size of
                // zero or less adds no FontSize.
                double fs = hfFont?.HeaderFontSizePt ?? headerFont.FontSize;
                if (fs > 0)
                    rp.FontSize = new FontSize { Val = ((int)(fs * 2.0)).ToString() };
                run.InsertAt(rp, 0);
            }
            return run;
        }

        /// <summary>
        /// 构建 STYLEREF 域代码 Run（<c>{ STYLEREF "样式名" \n \* MERGEFORMAT }</c>）。
        /// </summary>
        /// <remarks>
        /// 生成的 Run 依次包含：
        /// <list type="number">
        /// <item><description>RunProperties：页眉文字的字号与字体属性</description></item>
        /// <item><description>FieldChar Begin</description></item>
        /// <item><description>FieldCode（包含 STYLEREF 语法）</description></item>
        /// <item><description>FieldChar Separate 与空占位文本</description></item>
        /// <item><description>FieldChar End</description></item>
        /// </list>
        /// </remarks>
        private static Run MakeStylerefRun(Models.PaperFormatSpecification spec, string headingName)
        {
            var run = new Run();

            // 继承页眉字号 / 字体
            var rProps = new RunProperties();
            var headerFont = spec.Fonts?.Header;
            var hfFont = spec.HeaderFooter;
            // Unlike MakeHeaderTextRun, fonts here need the main FontName; a font with only a
            // Western name leaves the field run without fonts.
            if (headerFont != null && !string.IsNullOrEmpty(headerFont.FontName))
            {
                rProps.RunFonts = new RunFonts
                {
                    Ascii = string.IsNullOrEmpty(headerFont.FontNameWestern)
                              ? headerFont.FontName : headerFont.FontNameWestern,
                    HighAnsi = string.IsNullOrEmpty(headerFont.FontNameWestern)
                              ? headerFont.FontName : headerFont.FontNameWestern,
                    EastAsia = headerFont.FontName
                };
            }
            // The size falls back from the HeaderFooter size to the font size and then to 9 pt, so
            // the field run gets a size whenever that value is positive: 9 pt gives "18".
            double fs = hfFont?.HeaderFontSizePt ?? headerFont?.FontSize ?? 9.0;
            if (fs > 0)
                rProps.FontSize = new FontSize { Val = ((int)(fs * 2.0)).ToString() };

            // Properties come first, then every field character sits in this one run in the order
            // Begin, instruction, Separate, result, End.
            run.Append(rProps);

            // Begin
            run.AppendChild(new FieldChar { FieldCharType = FieldCharValues.Begin });

            // FieldCode：STYLEREF
            run.AppendChild(new FieldCode(
                    $" STYLEREF \"{headingName}\" \\n \\* MERGEFORMAT ")
                { Space = SpaceProcessingModeValues.Preserve });

            // Separate + placeholder
            run.AppendChild(new FieldChar { FieldCharType = FieldCharValues.Separate });
            // The empty Text between Separate and End is the field's cached result, so the chapter
            // title shows nothing until the field is evaluated.
            run.AppendChild(new Text(""));

            // End
            run.AppendChild(new FieldChar { FieldCharType = FieldCharValues.End });

            return run;
        }

        /// <summary>
        /// 探测当前文档标题1样式的实际名称（兼容 "heading 1"、"Heading1" 等大小写变体）。
        /// 常见名称是 "heading 1"（小写 h）</summary>
        private static string ResolveHeadingStyleName(WordprocessingDocument doc)
        {
            // Any exception while reading styles is swallowed and the default name is returned, so
            // an unreadable styles part does not stop the header from being built.
            try
            {
                var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
                if (styles != null)
                {
                    foreach (var s in styles.Elements<Style>())
                    {
                        // The style is matched only by the ids "Heading1" or "heading1", and its
                        // display name is returned because STYLEREF names a style; a match with no
                        // name is skipped and the search goes on.
                        if (s.StyleId?.Value == "Heading1" || s.StyleId?.Value == "heading1")
                        {
                            var name = s.StyleName?.Val?.Value;
                            if (!string.IsNullOrEmpty(name)) return name;
                        }
                    }
                }
            }
            catch { }
            return "heading 1"; // 安全的通用小写版
        }

        /// <summary>为页眉段落添加底部细横线</summary>
        private static void ApplyHeaderBottomBorder(
            Paragraph para, Models.PaperFormatSpecification spec)
        {
            // A null style setting means a single line, while an empty string or "None" in any
            // case adds no border.
            string border = spec.HeaderFooter?.HeaderBorderStyle ?? "Single";
            if (string.IsNullOrEmpty(border) || border.Equals("None", StringComparison.OrdinalIgnoreCase))
                return;

            var paraProps = para.ParagraphProperties ?? new ParagraphProperties();
            if (para.ParagraphProperties == null)
                para.InsertAt(paraProps, 0);

            // Only "Double" in any case gives a double rule; every other value, unknown names
            // included, gives a single line. Size 6 is in eighths of a point, so 0.75 pt, with a 1
            // pt gap from the text.
            var bottomBorder = border.Equals("Double", StringComparison.OrdinalIgnoreCase)
                ? new BottomBorder { Val = BorderValues.Double, Size = 6U, Color = "000000", Space = 1U }
                : new BottomBorder { Val = BorderValues.Single, Size = 6U, Color = "000000", Space = 1U };

            // Assigning ParagraphBorders replaces any borders the paragraph already had with this
            // single bottom border.
            paraProps.ParagraphBorders = new ParagraphBorders(bottomBorder);
        }

        /// <summary>
        /// 寻找锚点位置之前的【现有章节标题】（向上搜索，最多 100 段）。
        /// 找不到时返回空字符串。
        /// </summary>
        private static string FindNearestChapterTitle(List<Paragraph> paragraphs, int sectionParaIndex)
        {
            int searchStart = Math.Max(0, sectionParaIndex - 100);
            for (int i = sectionParaIndex - 1; i >= searchStart; i--)
            {
                var para = paragraphs[i];
                string paraText = GetParagraphText(para).Trim();
                if (string.IsNullOrWhiteSpace(paraText)) continue;

                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    if (styleId.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase)) return paraText;
                    if (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase)
                        && Regex.Match(styleId, @"(\d+)", RegexOptions.RightToLeft).Success
                        && Regex.Match(styleId, @"(\d+)", RegexOptions.RightToLeft).Groups[1].Value == "1")
                        return paraText;
                    if (styleId == "1" || styleId == "Heading1") return paraText; // 通用 fallback
                }

                // 内容层标题识别
                if (Regex.IsMatch(paraText, @"^第\s*[一二三四五六七八九十百0-9零一二三四五六七八九十]+\s*[章节]"))
                    return paraText;
                if (Regex.IsMatch(paraText, @"^第\s+\d+\s+章")) return paraText;
                if (Regex.IsMatch(paraText, @"^Chapter\s+\d+", RegexOptions.IgnoreCase)) return paraText;
                // 带数字前缀的标题（如"1 引言..."）
                if (Regex.IsMatch(paraText, @"^\d+\s+[一-龥]") && paraText.Length <= 20)
                    return paraText;
                // 常见无编号主要章节
                if (Regex.IsMatch(paraText, @"^(结论|结语|致谢|附录)") && paraText.Length <= 10)
                    return paraText;
            }
            return "";
        }

        /// <summary>
        /// Scans at most the 50 paragraphs from startFromIndex+1 through startFromIndex+50 and
        /// returns the trimmed text of the first non-blank one that looks like a chapter heading,
        /// or an empty string; style checks are tried before text patterns.
        /// </summary>
        private static string FindNextChapterTitle(List<Paragraph> paragraphs, int startFromIndex)
        {
            // 从节起始位置之后 50 段内寻找章标题
            for (int i = startFromIndex + 1; i < paragraphs.Count && i <= startFromIndex + 50; i++)
            {
                var para = paragraphs[i];
                string paraText = GetParagraphText(para).Trim();

                if (string.IsNullOrWhiteSpace(paraText)) continue;

                var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                if (!string.IsNullOrEmpty(styleId))
                {
                    // A style counts as level one when its id is "1", begins with "Heading1" in
                    // any case, or begins with the Chinese word for heading and its last run of
                    // digits is exactly "1": an id ending in " 1" matches, while one ending in
                    // "11" does not.
                    if (styleId == "1" || styleId == "Heading1" || styleId.StartsWith("Heading1", StringComparison.OrdinalIgnoreCase)
                        || (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase) && Regex.Match(styleId, @"(\d+)", RegexOptions.RightToLeft) is var m2 && m2 != null && m2.Success && m2.Groups[1].Value == "1"))
                        return paraText;
                }

                // The text patterns catch headings without styles: a leading 第 followed by Chinese
                // or Arabic numerals and then 章 or 节, a spaced form such as "第 3 章", or "Chapter
                // 3" in any case.
                if (Regex.IsMatch(paraText, @"^第\s*[一二三四五六七八九十百0-9]+\s*[章节]"))
                    return paraText;
                if (Regex.IsMatch(paraText, @"^第\s+\d+\s+章")) return paraText;
                if (Regex.IsMatch(paraText, @"^Chapter\s+\d+", RegexOptions.IgnoreCase)) return paraText;
            }
            return "";
        }

        /// <summary>
        /// 移除文档中所有分页符（包括段落首位的分页控制和样式定义中的硬性分页）
        /// 解决论文标准[4.5 章首页不强制从新页开始] 的问题
        /// </summary>
        public static void RemoveAllPageBreaks(WordprocessingDocument doc)
        {
            // Paragraphs are listed before the loop because the loop removes some of them. Any
            // paragraph left with no visible text and no drawing is removed, not only those that
            // held a break, unless it ends a section or is the only paragraph of a table cell.
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return;

            // 1. 移除样式中的硬性分页控制
            var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
            // Clearing PageBreakBefore on every style removes page breaks that paragraphs inherit
            // from styles, not only those set on the paragraph itself.
            if (stylesPart?.Styles != null)
            {
                foreach (var style in stylesPart.Styles.Elements<Style>())
                {
                    var styleProps = style.StyleParagraphProperties;
                    if (styleProps?.PageBreakBefore != null)
                    {
                        styleProps.PageBreakBefore = null;
                    }
                }
            }

            // 2. 遍历正文段落
            foreach (var para in body.Descendants<Paragraph>().ToList())
            {
                // Section properties are not changed, so a next-page section break still starts a
                // new page afterwards; only explicit breaks and page-break-before flags are
                // removed.
                var paraProps = para.ParagraphProperties;

                // 移除段落自带的分页控制
                if (paraProps?.PageBreakBefore != null)
                {
                    paraProps.PageBreakBefore = null;
                }

                // 3. 移除内部的 <w:br w:type="page"/> 和 <w:br w:type="column"/>
                foreach (var run in para.Elements<Run>().Where(r => r.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column)).ToList())
                {
                    // Only page and column breaks are affected; line breaks and other break types
                    // stay. Both lists are built before anything is removed, so the tree is not
                    // changed while it is being enumerated.
                    var breaksInRun = run.Descendants<Break>().Where(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column).ToList();
                    
                    // 检查该 Run 里是否还有文本或绘图
                    bool hasOtherContent = run.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)) || run.Descendants<Drawing>().Any();

                    // A run with visible text or a drawing loses only its breaks; otherwise the
                    // whole run is removed, along with anything else in it, such as tabs or
                    // whitespace-only text.
                    if (hasOtherContent)
                    {
                        // 如果有其他内容，只移除分页符
                        foreach (var b in breaksInRun)
                        {
                            b.Remove();
                        }
                    }
                    else
                    {
                        // 如果该 Run 纯粹是分页符，则移除整个 Run
                        run.Remove();
                    }
                }

                // 4. 清理可能完全为空的段落 (例如原本只用于分页的段落)
                // 除非它是 Body 里最后一个段落
                if (string.IsNullOrEmpty(string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim()) &&
                    !para.Descendants<Drawing>().Any() &&
                    para.ParagraphProperties?.GetFirstChild<SectionProperties>() == null &&
                    !(para.Parent is TableCell && para.Parent.Elements<Paragraph>().Count() == 1))
                {
                    // The list of remaining paragraphs is rebuilt for each candidate, so the
                    // paragraph that is last at that moment, even one inside a table, is kept; the
                    // cost grows with the number of paragraphs.
                    var allParas = body.Descendants<Paragraph>().ToList();
                    if (para != allParas.LastOrDefault())
                    {
                        para.Remove();
                    }
                }
            }
        }

        public static int InsertDocxContent(WordprocessingDocument targetDoc, string sourceDocxPath,
            bool insertAtBeginning = true)
        {
            var targetBody = targetDoc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("目标文档 Body 为空");

            // The source is opened read-only and disposed when the method returns; its elements
            // are deep-cloned into the target, keeping paragraph-level section properties but
            // leaving out the source's body-level one.
            using var sourceDoc = WordprocessingDocument.Open(sourceDocxPath, false);
            var sourceBody = sourceDoc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("源文档 Body 为空");

            int inserted = 0;
            var sourceElements = sourceBody.ChildElements.Where(e => e is not SectionProperties).ToList();
            OpenXmlElement? afterInserted = null;

            // In beginning mode the anchor is the first body child that is not section properties,
            // and each clone goes just before it, which keeps the source order; an empty target
            // body falls back to appending.
            if (insertAtBeginning)
            {
                // 插入到目标文档的最开头
                var anchor = targetBody.ChildElements
                    .FirstOrDefault(e => e is not SectionProperties);
                afterInserted = anchor;
                if (anchor != null)
                {
                    // 顺序插入到同一锚点之前，保证内容顺序不变
                    for (int i = 0; i < sourceElements.Count; i++)
                    {
                        var clone = sourceElements[i].CloneNode(true);
                        anchor.InsertBeforeSelf(clone);
                        inserted++;
                    }
                }
                else
                {
                    foreach (var element in sourceElements)
                    {
                        targetBody.AppendChild(element.CloneNode(true));
                        inserted++;
                    }
                }
            }
            else
            {
                // 追加到目标文档的最末尾（在 SectionProperties 之前）
                var lastSecProps = targetBody.Elements<SectionProperties>().LastOrDefault();
                // In end mode the clones go before the last body-level sectPr, so they stay inside
                // the final section; without one they are appended.
                afterInserted = lastSecProps;
                if (lastSecProps != null)
                {
                    // 顺序插入：每次插入到 lastSecProps 之前即可维持顺序
                    foreach (var element in sourceElements)
                    {
                        lastSecProps.InsertBeforeSelf(element.CloneNode(true));
                        inserted++;
                    }
                }
                else
                {
                    foreach (var element in sourceElements)
                    {
                        targetBody.AppendChild(element.CloneNode(true));
                        inserted++;
                    }
                }
            }

            // 重新获取 allParas（插入后 Body 中有了新克隆节点）
            var allParas = targetBody.ChildElements.ToList();
            // The inserted block is the run of inserted elements that ends just before
            // afterInserted. Example: target [P0, P1, sectPr] with source S0, S1 appended becomes
            // [P0, P1, S0, S1, sectPr]; sectPr sits at 4, so the block is positions 2 and 3 and S1
            // is the last new paragraph.
            int insertEnd = afterInserted != null ? allParas.IndexOf(afterInserted) : allParas.Count;
            // With no anchor, the block is taken as the last inserted children of the body. The
            // block may contain tables; OfType keeps only paragraphs, and the last of them is
            // chosen.
            var newLastPara = allParas.Skip(insertEnd - inserted).Take(inserted).OfType<Paragraph>().LastOrDefault();

            // 插入内容的最后一段需确保有分节符（否则章节结构断裂）
            if (newLastPara != null && allParas.Skip(insertEnd).OfType<Paragraph>().Any())
            {
                // The paragraph chosen is the last paragraph among the inserted elements. The
                // guard requires at least one more target paragraph after the inserted block.
                var lastProps = newLastPara.ParagraphProperties ?? new ParagraphProperties();
                // In the beginning-mode case [S0, S1, P0, P1, sectPr], P0 follows the block, so S1
                // gets a next-page section break; in the end-mode example only sectPr follows, so
                // no break is added.
                if (newLastPara.ParagraphProperties == null)
                    newLastPara.InsertAt(lastProps, 0);
                // A section break already on that paragraph is kept as it is.
                if (lastProps.GetFirstChild<SectionProperties>() == null)
                {
                    lastProps.AppendChild(new SectionProperties(
                        new SectionType { Val = SectionMarkValues.NextPage }));
                }
            }

            // 始终保存，保证克隆写入的元素被持久化
            targetDoc.MainDocumentPart!.Document!.Save();
            // The count is of top-level elements such as paragraphs and tables, not of paragraphs
            // only.
            return inserted;
        }

        /// <summary>
        /// 将源 DOCX 中的全部元素插入到指定段落之后（不依赖 body/SectionProperties 查找）。
        /// 用于排版服务中按精确段落位置插入内容，避免因 body 无 SectionProperties 导致插入失败。
        /// </summary>
        /// <param name="targetDoc">目标文档（填写范本）</param>
        /// <param name="sourceDocxPath">源 DOCX 路径</param>
        /// <param name="afterParagraph">插入位置锚点段落</param>
        /// <returns>成功插入的元素数量</returns>
        public static int InsertDocxContentAfter(WordprocessingDocument targetDoc,
            string sourceDocxPath, Paragraph afterParagraph)
        {
            var targetBody = targetDoc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("目标文档 Body 为空");

            using var sourceDoc = WordprocessingDocument.Open(sourceDocxPath, false);
            var sourceBody = sourceDoc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("源文档 Body 为空");

            int inserted = 0;
            var sourceElements = sourceBody.ChildElements.Where(e => e is not SectionProperties).ToList();

            // insertPos moves to each new clone so the next one lands after it, keeping the source
            // order: anchor, S0, S1, S2.
            OpenXmlElement insertPos = afterParagraph;
            foreach (var element in sourceElements)
            {
                var clone = element.CloneNode(true);
                insertPos.InsertAfterSelf(clone);
                insertPos = clone;
                inserted++;
            }

            targetDoc.MainDocumentPart!.Document!.Save();
            return inserted;
        }

        public static void CopyParagraphs(string srcPath, string targetPath,
            int srcStartIndex, int srcEndIndex, int targetInsertIndex = 0)
        {
            using var srcDoc = WordprocessingDocument.Open(srcPath, false);
            var srcBody = srcDoc.MainDocumentPart?.Document?.Body;
            if (srcBody == null) return;

            var srcParas = srcBody.Elements<Paragraph>().ToList();
            // Indices are inclusive and refer to direct body paragraphs of the source; an invalid
            // range returns before the target is opened, so nothing is written.
            if (srcStartIndex < 0 || srcEndIndex >= srcParas.Count || srcStartIndex > srcEndIndex)
                return;

            using var targetDoc = WordprocessingDocument.Open(targetPath, true);
            var targetBody = targetDoc.MainDocumentPart?.Document?.Body;
            if (targetBody == null) return;

            var targetParas = targetBody.Elements<Paragraph>().ToList();
            // targetInsertIndex is a position among the target's direct paragraphs: 2 inserts
            // after the paragraph at index 1, so the first copy becomes the third paragraph. Zero,
            // negative or past-the-count values mean the very start of the body.
            OpenXmlElement? insertAnchor = targetInsertIndex > 0 && targetInsertIndex <= targetParas.Count
                ? targetParas[targetInsertIndex - 1]
                : null;

            for (int i = srcStartIndex; i <= srcEndIndex; i++)
            {
                var clone = (Paragraph)srcParas[i].CloneNode(true);
                if (insertAnchor != null)
                {
                    insertAnchor.InsertAfterSelf(clone);
                    insertAnchor = clone;
                }
                else
                {
                    // Only the first copy goes in at position 0; it then becomes the anchor, so
                    // the later copies follow it in order.
                    targetBody.InsertAt(clone, 0);
                    insertAnchor = clone;
                }
            }

            // The target was opened for editing and is saved explicitly before the using
            // declarations close both packages.
            targetDoc.MainDocumentPart!.Document!.Save();
        }

        // ─── 页眉/页脚清理 ─────────────────────────────────────────────────

        /// <summary>
        /// 移除 SectionProperties 中指定类型的 HeaderReference，并从 MainDocumentPart 删除对应 HeaderPart
        /// </summary>
        private static void RemoveHeaderReferences(MainDocumentPart mainPart,
            SectionProperties secProps, HeaderFooterValues type)
        {
            // Only references of the given type in this one sectPr are affected; other types and
            // other sections keep theirs.
            var refs = secProps.Elements<HeaderReference>()
                .Where(r => r.Type != null && r.Type.Value == type)
                .ToList();
            foreach (var r in refs)
            {
                // The part is deleted by the reference's relationship id; a failure, such as an id
                // that no longer points at a part, is ignored, and the reference is removed either
                // way.
                try { mainPart.DeletePart((string)r.Id!); } catch { /* 忽略删除失败 */ }
                r.Remove();
            }
        }

        /// <summary>
        /// 移除 SectionProperties 中指定类型的 FooterReference，并逐个删除对应 FooterPart
        /// </summary>
        private static void RemoveFooterReferences(MainDocumentPart mainPart,
            SectionProperties secProps, HeaderFooterValues type)
        {
            // Works like RemoveHeaderReferences but for footers: deletion errors are ignored and
            // the matching reference is always removed.
            var refs = secProps.Elements<FooterReference>()
                .Where(r => r.Type != null && r.Type.Value == type)
                .ToList();
            foreach (var r in refs)
            {
                try { mainPart.DeletePart((string)r.Id!); } catch { /* 忽略删除失败 */ }
                r.Remove();
            }
        }

        // ─── .doc 格式兼容 ────────────────────────────────────────────────
        /// <summary>
        /// 将 .doc（OLE2 复合文档）转换为 .docx 格式，以便后续 OpenXML SDK 读写。
        /// <para>
        /// 扩展名已是 .docx 时直接返回原路径；临时目录中已有不旧于源文件的转换结果时直接复用。
        /// 否则使用 Word/WPS COM 进行转换：
        /// </para>
        /// <list type="number">
        ///   <item>创建 Word.Application COM 对象（设 Visible=false, DisplayAlerts=wdAlertsNone）</item>
        ///   <item>以只读模式打开 .doc 文件</item>
        ///   <item>另存为 .docx（FileFormat=12 = wdFormatXMLDocument）到临时目录</item>
        ///   <item>释放 COM 对象</item>
        /// </list>
        /// </summary>
        /// <param name="docPath">原始 .doc 文件绝对路径</param>
        /// <returns>转换后的 .docx 临时文件路径（如果文件已经是 .docx 则直接返回原路径）</returns>
        /// <exception cref="InvalidOperationException">当系统中未安装 Word/WPS 或转换失败时抛出</exception>
        public static string ConvertDocToDocx(string docPath)
        {
            // A missing file throws FileNotFoundException before any other check; the extension
            // test ignores case, so "X.DOCX" is returned unchanged.
            if (!File.Exists(docPath))
                throw new FileNotFoundException("文件不存在", docPath);

            // 文件已是正确的 .docx 扩展名 → 直接返回
            if (Path.GetExtension(docPath).ToLowerInvariant() == ".docx")
                return docPath;

            // Converted files are cached in a temp folder keyed by the source path, and a cached
            // copy whose write time is not older than the source is reused without starting an
            // automation server.
            var outputDocx = ConvertedDocxTempPath(docPath);
            if (File.Exists(outputDocx) && File.GetLastWriteTime(outputDocx) >= File.GetLastWriteTime(docPath))
                return outputDocx;

            object? wordApp = null;
            object? wordDoc = null;
            try
            {
                // 创建 COM 对象
                wordApp = CreateComWordApplication();

                // If no Word or WPS object can be created, the InvalidOperationException thrown
                // here passes through the catch filter below unwrapped.
                if (wordApp == null)
                    throw new InvalidOperationException(
                        "未检测到 Microsoft Word 或 WPS，无法转换 .doc 文件。\n" +
                        "请先安装 Microsoft Office / WPS，或手动将文件另存为 .docx 格式。");

                // Calls go through dynamic late binding, so member names are resolved at run time
                // against whichever application was created; DisplayAlerts 0 suppresses dialogs.
                dynamic word = wordApp;
                word.Visible = false;
                word.DisplayAlerts = 0;
                // Absolute paths are passed, so the result does not depend on the automation
                // server's working directory.
                string sourceFullPath = Path.GetFullPath(docPath);
                string outputFullPath = Path.GetFullPath(outputDocx);
                wordDoc = word.Documents.Open(sourceFullPath, ReadOnly: true);
                dynamic document = wordDoc!;
                try
                {
                    // SaveAs2 is tried first; if the binder cannot find it or the COM call fails,
                    // SaveAs is called with the same arguments.
                    document.SaveAs2(outputFullPath, FileFormat: 12);
                }
                catch (Exception ex) when (ex is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                                             || ex is System.Runtime.InteropServices.COMException)
                {
                    document.SaveAs(outputFullPath, FileFormat: 12);
                }

                // Setting wordDoc to null after a normal close keeps the finally block from
                // closing the document a second time.
                document.Close(false);
                wordDoc = null;

                return outputDocx;
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Every other failure, binder and COM errors included, is wrapped in
                // InvalidOperationException with the original as inner exception, so callers deal
                // with one exception type.
                throw new InvalidOperationException(
                    $"转换 .doc 文件失败：{ex.Message}\n请尝试手动使用 Word/WPS 将文件另存为 .docx 格式。", ex);
            }
            finally
            {
                // 清理 COM 对象，避免 Word 进程残留
                try
                {
                    // Cleanup runs on success and on failure; each close or quit call is wrapped
                    // on its own, so one failing call does not skip the rest, and Quit(false)
                    // exits without saving.
                    if (wordDoc != null)
                    {
                        ((dynamic)wordDoc).Close(false);
                    }
                }
                catch { }
                try
                {
                    if (wordApp != null)
                    {
                        ((dynamic)wordApp).Quit(false);
                    }
                }
                catch { }

                // ReleaseComObject drops the runtime wrapper's reference to each COM object still
                // held.
                if (wordDoc != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wordDoc);
                }
                if (wordApp != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(wordApp);
                }
            }
        }

        private static string ConvertedDocxTempPath(string docPath)
        {
            // Results go into one fixed subfolder of the temp directory; CreateDirectory does
            // nothing when it already exists.
            var tempDir = Path.Combine(Path.GetTempPath(), "liaowangta_doc_convert");
            Directory.CreateDirectory(tempDir);
            var normalizedPath = Path.GetFullPath(docPath);
            // The name is the lowercased file stem, cut to 40 characters, plus the first 12 hex
            // digits of a SHA-256 hash of the lowercased full path, so same-named files in
            // different folders get separate entries and paths differing only in case share one. A
            // source named Thesis.doc becomes "thesis_" followed by 12 hex digits and ".docx".
            var pathHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(normalizedPath.ToLowerInvariant())));
            var safeStem = Path.GetFileNameWithoutExtension(normalizedPath).ToLowerInvariant();
            if (safeStem.Length > 40) safeStem = safeStem[..40];
            return Path.Combine(tempDir, safeStem + "_" + pathHash[..12] + ".docx");
        }

        /// <summary>
        /// 检测当前计算机是否已安装 Microsoft Word 或 WPS（通过 COM ProgID）
        /// </summary>
        /// <returns>true=可用，false=未安装</returns>
        public static bool IsWordInstalled()
        {
            try
            {
                // Checks only that one of the three ProgIDs is registered and starts nothing; any
                // failure during lookup counts as not installed.
                return Type.GetTypeFromProgID("Word.Application") != null
                    || Type.GetTypeFromProgID("Kwps.Application") != null
                    || Type.GetTypeFromProgID("WPS.Application") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// 尝试实例化 Word/WPS COM 对象（依次尝试 Word 与 WPS 的 ProgID）
        /// </summary>
        private static object? CreateComWordApplication()
        {
            // The ProgIDs are tried in order, and the first one that both resolves and
            // instantiates is used; failures are swallowed, and null is returned when none works.
            var progIds = new[] { "Word.Application", "Kwps.Application", "WPS.Application" };
            foreach (var progId in progIds)
            {
                try
                {
                    var type = Type.GetTypeFromProgID(progId);
                    if (type == null) continue;
                    var app = Activator.CreateInstance(type);
                    if (app != null) return app;
                }
                catch { /* 继续尝试下一个 */ }
            }
            return null;
        }

    }
}
