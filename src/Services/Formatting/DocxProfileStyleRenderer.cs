/*
 * Copies a .docx to a new path and rewrites the copy so each styled top-level paragraph takes the
 * font, spacing, indent and page-break setting of the profile style for its detected role. After
 * that it adjusts page settings and columns, wraps oversized tables and pictures in single-column
 * continuous sections, and centers figures and tables. Apply drives everything in a fixed order.
 * It builds a legacy spec from the profile and a heading-level map from the style part. It then
 * feeds paragraphs in document order to one stateful RoleClassifier, whose current region carries
 * from one paragraph to the next. Each role resolves to a profile style through alias chains and
 * is converted into the legacy style shape before being applied. Counts and warnings collect in a
 * Result.
 */
using System.IO;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;
using DocumentFormat.OpenXml.Packaging;
using D = DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>
/// 把用户级格式规格（FormatProfile）就地写入 .docx 正文结构：
/// 按角色识别段落并套用样式，设置页面、分栏与跨栏分节，并使图片与表格居中。
/// 本渲染器不处理目录与页码，目录段落会被跳过。
///  - 有标题样式（Heading1..5 / 中文“标题N”）优先按样式识别章节标题，
///    无样式时回退到文字模式（第X章/一、/1./1.1 等）；
///  - 摘要、关键词、参考文献、附录、致谢按区域标记识别，英文摘要/关键词单独归类。
/// </summary>
public static class DocxProfileStyleRenderer
{
    /// <summary>
    /// Run summary returned by Apply; warnings are informational as well as cautionary, since
    /// applied column layouts and inserted span sections are also reported here.
    /// </summary>
    public sealed class Result
    {
        /// <summary>
        /// Number of paragraphs that received a resolved style.
        /// </summary>
        public int Applied { get; set; }
        /// <summary>
        /// Counts paragraphs left untouched: empty text, no role (table-of-contents entries), or a
        /// role with no matching profile style.
        /// </summary>
        public int Skipped { get; set; }
        /// <summary>
        /// Applied paragraphs per role; the comparer is case-insensitive, so roles differing only
        /// in case share a counter.
        /// </summary>
        public Dictionary<string, int> RoleCounts { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>把 inputPath 复制到 outputPath，再将 profile 就地应用到该副本。</summary>
    public static Result Apply(string inputPath, string outputPath, FormatProfile profile)
    {
        // Both paths are normalized and compared case-insensitively, so "a.docx" and "A.DOCX" in
        // the same folder are rejected before anything is copied.
        if (string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("输出路径不能覆盖输入文件。");
        }

        // Null collections on the caller's profile are replaced in place, so FindStyle and
        // BuildRegionPatterns can enumerate them without null checks.
        profile.Styles ??= new Dictionary<string, FormatStyleProfile>();
        profile.Regions ??= new List<FormatRegionProfile>();

        // With overwrite false, File.Copy throws if outputPath already exists, so an earlier
        // result is never silently replaced.
        File.Copy(inputPath, outputPath, overwrite: false);
        var result = new Result();
        // The copy is opened for editing; nothing is written back until the Save at the end.
        using var doc = WordprocessingDocument.Open(outputPath, true);
        var body = doc.MainDocumentPart?.Document?.Body
            ?? throw new InvalidDataException("DOCX 不包含有效正文。");

        // The spec is built once and shared by paragraph styling and page layout, so both read the
        // same margins and paper size.
        var spec = BuildLegacySpec(profile);

        // Only direct children of the body are visited, so paragraphs inside table cells or other
        // containers are never classified or styled.
        var paragraphs = body.Elements<W.Paragraph>().ToList();
        // One classifier instance serves the whole loop because its region and title flags must
        // persist across paragraphs in document order.
        var classifier = new RoleClassifier(profile, BuildHeadingStyleMap(doc));
        var warnedMissingRoleStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var paragraph in paragraphs)
        {
            // Blank paragraphs are counted as skipped here and never reach the classifier, so they
            // cannot advance its front-matter or keyword state.
            if (string.IsNullOrWhiteSpace(ReadText(paragraph))) { result.Skipped++; continue; }
            var role = classifier.Classify(paragraph);
            if (string.IsNullOrWhiteSpace(role)) { result.Skipped++; continue; }

            // Tries the role name itself and then its alias chain, for example heading3 falls back
            // to body when no heading3 slot exists.
            var style = ResolveStyle(profile, role);
            if (style is null)
            {
                result.Warnings.Add($"模板未声明角色 {role} 的样式，段落保持原样。");
                result.Skipped++;
                continue;
            }

            // HashSet.Add returns false for a role already warned about, so the font warning
            // appears once per role, not once per paragraph.
            if (string.IsNullOrWhiteSpace(style.FontCn)
                && string.IsNullOrWhiteSpace(style.FontLatin)
                && warnedMissingRoleStyles.Add(role))
            {
                result.Warnings.Add($"角色 {role} 使用模板主题字体，当前按默认宋体/Times New Roman 应用；建议在 Profile 中显式设置字体。");
            }

            var resolved = ToLegacyStyle(role, style);
            // The style is applied through the shared paragraph engine; the spec supplies the
            // keyword fonts that engine expects.
            PaperFormatEngine.ApplyStyleToParagraph(paragraph, resolved, spec);
            // Runs after the engine so the profile's page-break flag is the one left on the
            // paragraph, whether it adds or removes the break.
            ApplyPageBreakBefore(paragraph, resolved.PageBreakBefore);
            result.Applied++;
            // GetValueOrDefault yields 0 for a role's first paragraph, so the counter starts at 1.
            result.RoleCounts[role] = result.RoleCounts.GetValueOrDefault(role) + 1;
        }

        // Layout runs after styling because it inserts new section-break paragraphs that the
        // styling loop must not see.
        ApplyPageLayout(body, spec, profile, result);
        CenterFiguresAndTables(body);

        doc.MainDocumentPart!.Document!.Save();
        return result;
    }

    /// <summary>
    /// 图片和表格作为整块视觉元素保持居中：
    /// 1. 含图/公式图片的段落强制居中，左右缩进归零；
    /// 2. 表格在表格级别设置居中，表格左右缩进归零，避免受段落缩进影响。
    /// </summary>
    private static void CenterFiguresAndTables(W.Body body)
    {
        // Only top-level paragraphs are centered, but tables are found with Descendants below, so
        // nested tables are centered too.
        foreach (var paragraph in body.Elements<W.Paragraph>())
        {
            if (IsInlineFigureParagraph(paragraph))
            {
                // Centering alone would still be offset by an inherited indent, so left and
                // first-line indents are forced to zero as well.
                paragraph.ParagraphProperties ??= new W.ParagraphProperties();
                paragraph.ParagraphProperties.Justification = new W.Justification
                {
                    Val = W.JustificationValues.Center
                };
                var indentation = paragraph.ParagraphProperties.Indentation
                    ?? (paragraph.ParagraphProperties.Indentation = new W.Indentation());
                indentation.Left = "0";
                indentation.FirstLine = "0";
                // The character-based and hanging attributes are cleared so that only the zero
                // twip values remain to describe the indent.
                indentation.LeftChars = null;
                indentation.FirstLineChars = null;
                indentation.Hanging = null;
                indentation.HangingChars = null;
            }
        }

        // 表格统一居中、表格缩进设为 0（DXA），不修改表格网格。
        foreach (var table in body.Descendants<W.Table>())
        {
            // Table justification and a zero indent are set on every table regardless of its
            // current settings; column widths are untouched.
            var properties = table.TableProperties ?? (table.TableProperties = new W.TableProperties());
            properties.TableJustification = new W.TableJustification
            {
                Val = W.TableRowAlignmentValues.Center
            };
            properties.TableIndentation = new W.TableIndentation
            {
                Width = 0,
                Type = W.TableWidthUnitValues.Dxa
            };
        }
    }

    private static bool IsInlineFigureParagraph(W.Paragraph paragraph)
    {
        // DrawingML inline pictures count as figures; anchored (floating) drawings are not checked
        // here.
        if (paragraph.Descendants<D.Drawing.Wordprocessing.Inline>().Any()) return true;
        foreach (var image in paragraph.Descendants<D.Vml.ImageData>())
        {
            // A VML image counts as inline unless its shape style contains position:absolute; an
            // image with no enclosing shape gets an empty style and so also counts.
            var shape = image.Ancestors<D.Vml.Shape>().FirstOrDefault();
            var style = shape?.Style?.Value ?? "";
            if (!style.Contains("position:absolute", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static void ApplyPageLayout(
        W.Body body,
        PaperFormatSpecification spec,
        FormatProfile profile,
        Result result)
    {
        var layout = spec.PageLayout;
        if (layout is null) return;
        // Page size and margins are written only when the paper size is set and all four margins
        // are positive; otherwise the existing settings stay and a warning is added.
        if (string.IsNullOrWhiteSpace(layout.PaperSize)
            || layout.MarginTop <= 0 || layout.MarginBottom <= 0
            || layout.MarginLeft <= 0 || layout.MarginRight <= 0)
        {
            result.Warnings.Add("模板页面尺寸或页边距不完整，未修改页面设置。");
        }
        else
        {
            WordDocumentOperationService.ApplyPageSettings(body, spec);
        }

        // Columns and span sections depend on profile.Layout, so a profile without a layout block
        // changes neither even when page settings were applied.
        if (profile.Layout is null) return;
        ApplyColumns(body, profile, result);
        ApplyColumnSpans(body, profile, result);
    }

    private static void ApplyColumns(W.Body body, FormatProfile profile, Result result)
    {
        // The column count is clamped to 1..9. A 4 mm default gap converts as 4 × 1440 / 25.4 =
        // 226.77, rounded to 227 twips.
        var columns = Math.Clamp(profile.Layout.Columns ?? 1, 1, 9);
        var gapTwips = (int)Math.Round((profile.Layout.ColumnGapMm ?? 4) * 1440d / 25.4d);
        // Every section, including section breaks stored inside paragraph properties, gets the
        // same column count, so a count of 1 also resets existing multi-column sections.
        foreach (var section in body.Descendants<W.SectionProperties>())
        {
            var layout = section.GetFirstChild<W.Columns>();
            if (layout is null)
            {
                layout = new W.Columns();
                section.AppendChild(layout);
            }

            layout.ColumnCount = (short)columns;
            layout.Space = gapTwips.ToString();
            layout.EqualWidth = true;
        }

        if (columns > 1)
        {
            // Reported only for real multi-column layouts; a single column adds no warning.
            result.Warnings.Add($"已应用 {columns} 栏版式，栏间距约 {profile.Layout.ColumnGapMm ?? 4:0.##}mm。");
        }
    }

    private static void ApplyColumnSpans(W.Body body, FormatProfile profile, Result result)
    {
        var columns = Math.Clamp(profile.Layout.Columns ?? 1, 1, 9);
        // Span sections are only inserted for multi-column layouts when the span mode is auto,
        // with null treated as auto.
        if (columns <= 1 || !string.Equals(profile.Layout.ColumnSpanMode ?? "auto", "auto", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Despite its name this holds the sum of the left and right margins, which is subtracted
        // from the paper width below.
        var bodyWidthMm = profile.Layout.MarginsMm.Left.GetValueOrDefault()
            + profile.Layout.MarginsMm.Right.GetValueOrDefault();
        var paperWidthMm = ParsePaperWidthMm(profile.Layout.PageSize);
        // Paper sizes other than A4, B5 or CUSTOM:WxH, or missing side margins, give no width and
        // stop the span pass.
        if (paperWidthMm is null || bodyWidthMm <= 0)
        {
            result.Warnings.Add("无法计算双栏宽度，未自动插入跨栏分节。");
            return;
        }

        // Example: A4 at 210 mm with 25 mm margins each side gives 160 mm, which truncates to 9070
        // twips of body width.
        var bodyWidthTwips = (int)((paperWidthMm.Value - bodyWidthMm) * 1440d / 25.4d);
        // Continuing the example with two columns and a 4 mm gap: (9070 − 226) / 2 = 4422 twips
        // per column, using integer division.
        var columnWidthTwips = (bodyWidthTwips - (int)((profile.Layout.ColumnGapMm ?? 4) * 1440d / 25.4d)) / columns;
        // A gap wider than the body yields a non-positive width; nothing is inserted and no
        // warning is added.
        if (columnWidthTwips <= 0)
        {
            return;
        }

        // Cloned from the final body-level section after ApplyColumns has run, so the template
        // already carries the column setting, page size and margins.
        var baseSection = body.Elements<W.SectionProperties>().LastOrDefault()?.CloneNode(true) as W.SectionProperties;
        // The children are snapshotted because the loop inserts break paragraphs into the same
        // collection it walks.
        var blocks = body.ChildElements.ToList();
        var spanned = 0;
        foreach (var block in blocks)
        {
            if (block is not W.Table && block is not W.Paragraph) continue;
            // Paragraphs that already end a section are left alone so existing section boundaries
            // are not split.
            if (block is W.Paragraph paragraph && paragraph.ParagraphProperties?.SectionProperties is not null) continue;
            if (!IsWideElement(block, columnWidthTwips)) continue;

            var start = new List<D.OpenXmlElement> { block };
            // The nearest paragraph siblings on each side join the group when they look like
            // captions, so a caption stays in the same single-column section as its object.
            if (block.PreviousSibling<W.Paragraph>() is { } previous && IsCaption(previous)) start.Insert(0, previous);
            if (block.NextSibling<W.Paragraph>() is { } next && IsCaption(next)) start.Add(next);
            // If a caption itself closes a section, wrapping the group would nest breaks, so the
            // element is skipped.
            if (start.Any(e => e is W.Paragraph p && p.ParagraphProperties?.SectionProperties is not null)) continue;

            // A paragraph's section properties close the section before it. This break closes the
            // preceding content as multi-column and starts a new section at the wide element.
            var beforeBreak = new W.Paragraph(new W.ParagraphProperties(BuildSpanSection(
                baseSection,
                columns,
                (int)Math.Round((profile.Layout.ColumnGapMm ?? 4) * 1440d / 25.4d))));
            // This break closes the section holding the wide element and its captions as a single
            // column. Content after it continues into the following section.
            var afterBreak = new W.Paragraph(new W.ParagraphProperties(BuildSpanSection(baseSection, 1, 0)));
            start[0].InsertBeforeSelf(beforeBreak);
            start[^1].InsertAfterSelf(afterBreak);
            spanned++;
        }

        if (spanned > 0)
        {
            result.Warnings.Add($"已为 {spanned} 个超宽表格/图片插入跨栏连续分节，请在 Word 中复核分页与题注位置。");
        }
    }

    private static W.SectionProperties BuildSpanSection(
        W.SectionProperties? baseSection,
        int columns,
        int gapTwips)
    {
        // Each break paragraph gets its own clone so the two inserted sections never share one
        // element; without a template a bare section is used.
        var section = baseSection?.CloneNode(true) as W.SectionProperties ?? new W.SectionProperties();
        // Any existing section type is removed first so the section carries exactly one type,
        // continuous, and no page break is introduced.
        section.RemoveAllChildren<W.SectionType>();
        DocxRegionAssembler.InsertSectionType(section, new W.SectionType { Val = W.SectionMarkValues.Continuous });
        var cols = section.GetFirstChild<W.Columns>();
        if (cols is null)
        {
            cols = new W.Columns();
            section.AppendChild(cols);
        }

        // The column element is reused when present so its other attributes survive, with count,
        // spacing and equal width overwritten.
        cols.ColumnCount = (short)columns;
        cols.Space = gapTwips.ToString();
        cols.EqualWidth = true;
        return section;
    }

    private static bool IsWideElement(D.OpenXmlElement element, int columnWidthTwips)
    {
        if (element is W.Table table)
        {
            // Table width is the sum of its grid column widths; unparsable widths count as 0, and
            // a table without a grid has width 0 and is never wide.
            var grid = table.Elements<W.TableGrid>().FirstOrDefault();
            var total = grid?.Elements<W.GridColumn>()
                .Sum(c => int.TryParse(c.Width?.Value, out var w) ? w : 0) ?? 0;
            // An element must exceed the column width by more than 15%; with the 4422-twip column
            // above the threshold is 5085.3 twips.
            return total > columnWidthTwips * 1.15d;
        }

        if (element is W.Paragraph paragraph)
        {
            foreach (var inline in paragraph.Descendants<D.Drawing.Wordprocessing.Inline>())
            {
                // Both inline and anchored drawings are measured; the first one wider than the
                // threshold marks the paragraph as wide.
                if (EmuToTwips(inline.Extent?.Cx?.Value) > columnWidthTwips * 1.15d) return true;
            }
            foreach (var anchor in paragraph.Descendants<D.Drawing.Wordprocessing.Anchor>())
            {
                if (EmuToTwips(anchor.Extent?.Cx?.Value) > columnWidthTwips * 1.15d) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 914400 EMU and 1440 twips both make one inch, so a 6-inch picture of 5486400 EMU is 8640
    /// twips; the result is truncated and null gives 0.
    /// </summary>
    private static int EmuToTwips(long? emu) => emu is null ? 0 : (int)(emu.Value / 914400d * 1440d);

    private static double? ParsePaperWidthMm(string? paperSize)
    {
        // The value is upper-cased, so "custom:180x260" is accepted and later split on the
        // upper-case X.
        var value = paperSize?.Trim().ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (value == "A4") return 210;
        if (value == "B5") return 176;
        if (value.StartsWith("CUSTOM:", StringComparison.OrdinalIgnoreCase))
        {
            // Only the width part is parsed; the height must be present to give two parts but is
            // not otherwise read, so CUSTOM:180X260 yields 180.
            var parts = value["CUSTOM:".Length..].Split('X');
            if (parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var width))
            {
                return width;
            }
        }
        return null;
    }

    private static bool IsCaption(W.Paragraph paragraph)
    {
        // Looser than DetectCaptionRole: any style id containing Caption, or text beginning with a
        // figure/table label and a number, counts, with no length or adjacency check.
        var text = ReadText(paragraph);
        return (paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "")
                   .Contains("Caption", StringComparison.OrdinalIgnoreCase)
               || Regex.IsMatch(text, @"^\s*(图|表|Figure|Table)\s*[\d一二三四五六七八九十]+");
    }

    /// <summary>构造现有段落编码所需的最小旧格式规格（页面设置与关键词字体）。</summary>
    private static PaperFormatSpecification BuildLegacySpec(FormatProfile profile)
    {
        // Missing layout or margins become empty objects so every field below has a value; zero
        // margins here later make ApplyPageLayout skip page settings with a warning.
        var layout = profile.Layout ?? new FormatLayoutProfile();
        var margins = layout.MarginsMm ?? new FormatMarginsProfile();
        var spec = new PaperFormatSpecification
        {
            Id = profile.Id,
            Name = profile.Name,
            PageLayout = new PageLayoutSpec
            {
                PaperSize = layout.PageSize ?? "",
                MarginTop = margins.Top ?? 0,
                MarginBottom = margins.Bottom ?? 0,
                MarginLeft = margins.Left ?? 0,
                MarginRight = margins.Right ?? 0,
                HeaderDistance = layout.HeaderDistanceMm ?? 15,
                FooterDistance = layout.FooterDistanceMm ?? 15,
                GutterWidth = margins.Gutter ?? 0
            },
            SpacedTitleStyles = new List<string>()
        };
        var keywordLabel = FindStyle(profile, "keywords_label", "keyword_label", "keywords_cn_label");
        var keywordContent = FindStyle(profile, "keywords", "keyword_content", "keywords_cn");
        // The English candidate lists end with the Chinese keys, so English keywords borrow the
        // Chinese keyword style when no English slot exists.
        var keywordLabelEn = FindStyle(profile, "keyword_label_en", "keywords_label_en", "keyword_label");
        var keywordContentEn = FindStyle(profile, "keyword_content_en", "keywords_en", "keyword_content");
        // Defaults differ by script: Chinese label and content at 12 pt, English label and content
        // at 14 pt in Times New Roman.
        spec.Fonts.KeywordLabel = ToFontSpec(keywordLabel, "黑体", 12d);
        spec.Fonts.KeywordContent = ToFontSpec(keywordContent, "宋体", 12d);
        spec.Fonts.KeywordLabelEn = ToFontSpec(keywordLabelEn, "Times New Roman", 14d);
        spec.Fonts.KeywordContentEn = ToFontSpec(keywordContentEn, "Times New Roman", 14d);
        return spec;
    }

    /// <summary>
    /// A missing style yields a font made entirely of the defaults, with left alignment and no bold
    /// or italic.
    /// </summary>
    private static FontSpec ToFontSpec(FormatStyleProfile? style, string defaultCn, double defaultSize) => new()
    {
        FontName = style?.FontCn ?? defaultCn,
        FontNameWestern = style?.FontLatin ?? "Times New Roman",
        FontSize = style?.SizePt ?? defaultSize,
        Bold = style?.Bold ?? false,
        Italic = style?.Italic ?? false,
        Alignment = style?.Alignment ?? "Left"
    };

    /// <summary>把 profile slot 适配为现有段落编码接受的 ResolvedParagraphStyle。</summary>
    private static ResolvedParagraphStyle ToLegacyStyle(string role, FormatStyleProfile style) => new()
    {
        StyleKey = ToLegacyStyleKey(role),
        DisplayName = role,
        Font = new FontSpec
        {
            FontName = style.FontCn ?? "宋体",
            FontNameWestern = style.FontLatin ?? "Times New Roman",
            FontSize = style.SizePt ?? 12d,
            Bold = style.Bold ?? false,
            Italic = style.Italic ?? false,
            Alignment = style.Alignment ?? "Left"
        },
        LineSpacingType = style.LineSpacingType ?? "Multiple",
        LineSpacingValue = style.LineSpacingValue ?? 1.5d,
        SpacingBefore = style.SpaceBeforePt ?? 0d,
        SpacingAfter = style.SpaceAfterPt ?? 0d,
        FirstLineIndentChars = style.FirstLineIndentChars ?? 0d,
        PageBreakBefore = style.PageBreakBefore ?? false
    };

    private static void ApplyPageBreakBefore(W.Paragraph paragraph, bool pageBreakBefore)
    {
        // Properties are created if absent so the page-break element can always be written or
        // removed.
        var properties = paragraph.ParagraphProperties ?? (paragraph.ParagraphProperties = new W.ParagraphProperties());
        if (pageBreakBefore)
        {
            // The old element is removed before adding a new one so the paragraph never carries
            // two page-break elements.
            properties.PageBreakBefore?.Remove();
            properties.PageBreakBefore = new W.PageBreakBefore { Val = true };
        }
        else
        {
            // Removing the explicit element lets the paragraph's style decide; it does not write
            // an explicit "off".
            properties.PageBreakBefore?.Remove();
        }
    }

    /// <summary>把用户骨架角色键翻译为段落编码接受的遗留样式键。</summary>
    private static string ToLegacyStyleKey(string role) => role switch
    {
        "title" => "cover_title",
        "subtitle" => "cover_type",
        "authors" or "affiliations" => "cover_info",
        "abstract_title" => "abstract_title_cn",
        "abstract_title_en" => "abstract_title_en",
        "abstract" => "abstract_body_cn",
        "abstract_en" => "abstract_body_en",
        "keywords" => "keyword_content",
        "keywords_en" => "keyword_content_en",
        "heading1" => "heading1",
        "heading2" => "heading2",
        "heading3" => "heading3",
        "heading4" => "heading4",
        "heading5" => "heading5",
        "references_title" => "ref_title",
        "references" => "ref_item",
        "appendix_title" => "appendix_title",
        "acknowledgment_title" => "acknowledgment_title",
        "caption" => "figure_caption",
        "figure_caption" => "figure_caption",
        "table_caption" => "table_caption",
        _ => "body_text"
    };

    /// <summary>
    /// The role itself is tried before its aliases, so an exact slot always wins over a fallback.
    /// </summary>
    private static FormatStyleProfile? ResolveStyle(FormatProfile profile, string role)
        => FindStyle(profile, new[] { role }.Concat(RoleAliases(role)).ToArray());

    private static FormatStyleProfile? FindStyle(FormatProfile profile, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (profile.Styles.TryGetValue(candidate, out var style)) return style;
            var match = profile.Styles.FirstOrDefault(kv => string.Equals(kv.Key, candidate, StringComparison.OrdinalIgnoreCase));
            // A failed FirstOrDefault returns a default pair whose Value is null, which is how a
            // miss is detected.
            if (match.Value is not null) return match.Value;
        }
        return null;
    }

    /// <summary>
    /// Fallback chains per role. Most end in body or heading1; caption roles have no body fallback,
    /// and roles not listed have no aliases except heading roles, which fall back to body.
    /// </summary>
    private static IEnumerable<string> RoleAliases(string role)
    {
        switch (role)
        {
            case "title":
                yield return "cover_title"; yield return "heading1"; yield return "body";
                break;
            case "subtitle":
                yield return "cover_type"; yield return "heading2"; yield return "body";
                break;
            case "authors":
            case "affiliations":
                yield return "author"; yield return "cover_info"; yield return "body";
                break;
            case "abstract_title":
                yield return "abstract_title_cn"; yield return "abstract_title_en";
                yield return "heading1"; yield return "title";
                break;
            case "abstract_title_en":
                yield return "abstract_title_en"; yield return "abstract_title_cn";
                yield return "heading1"; yield return "title";
                break;
            case "abstract":
                // The Chinese abstract body may borrow the English body slot, but abstract_en
                // never falls back to the Chinese slot.
                yield return "abstract_body_cn"; yield return "abstract_body_en"; yield return "abstract"; yield return "body";
                break;
            case "abstract_en":
                yield return "abstract_body_en"; yield return "abstract"; yield return "body";
                break;
            case "keywords":
                yield return "keyword_content"; yield return "keyword_content_en";
                yield return "keyword_label"; yield return "keywords_cn"; yield return "body";
                break;
            case "keywords_en":
                yield return "keyword_content_en"; yield return "keyword_label_en";
                yield return "keywords"; yield return "body";
                break;
            case "references_title":
                yield return "ref_title"; yield return "references_label"; yield return "reference_title"; yield return "heading1";
                break;
            case "references":
                yield return "ref_item"; yield return "references_body"; yield return "reference_body"; yield return "body";
                break;
            case "appendix_title":
                yield return "appendix_title"; yield return "appendix"; yield return "heading1";
                break;
            case "acknowledgment_title":
                yield return "acknowledgement_title"; yield return "acknowledgment"; yield return "acknowledgement"; yield return "heading1";
                break;
            case "caption":
                yield return "figure_caption"; yield return "table_caption"; yield return "caption_note";
                break;
            case "figure_caption":
                yield return "caption"; yield return "caption_note";
                break;
            case "table_caption":
                yield return "caption"; yield return "figure_caption"; yield return "caption_note";
                break;
            case "body":
                yield return "body_text";
                break;
            default:
                // Covers heading1 through heading5 and any other heading-prefixed role produced by
                // the classifier.
                if (role.StartsWith("heading", StringComparison.OrdinalIgnoreCase)) yield return "body";
                break;
        }
    }

    /// <summary>
    /// Joins only w:t text and trims it; tabs, breaks and field results stored in other elements
    /// are not included.
    /// </summary>
    private static string ReadText(W.Paragraph paragraph)
        => string.Concat(paragraph.Descendants<W.Text>().Select(t => t.Text)).Trim();

    /// <summary>样式身份层：从文档样式表读取 StyleId→标题级别 的映射（段落样式及未声明类型的样式）。</summary>
    private static Dictionary<string, int> BuildHeadingStyleMap(WordprocessingDocument document)
    {
        // Maps style ids whose display names read like "Heading 2" or "标题 2" to level 2, so
        // renamed or localized heading styles are still recognized.
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var styles = document.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (styles is null) return map;
        foreach (var style in styles.Elements<W.Style>())
        {
            // Styles with no declared type are kept alongside paragraph styles; character, table
            // and numbering styles are skipped.
            if (style.Type is not null && style.Type.Value != W.StyleValues.Paragraph) continue;
            var id = style.StyleId?.Value;
            var name = style.StyleName?.Val?.Value;
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
            // The match is unanchored and case-insensitive, so any name containing heading plus a
            // digit 1–9 qualifies; later duplicate ids overwrite earlier ones.
            var match = Regex.Match(name, @"(?:Heading|标题)\s*([1-9])", RegexOptions.IgnoreCase);
            if (!match.Success) continue;
            map[id] = int.Parse(match.Groups[1].Value);
        }
        return map;
    }

    /// <summary>有状态角色分类器：区域标记 × 样式身份 × 受控模式，优先级固定。</summary>
    private sealed class RoleClassifier
    {
        private readonly FormatProfile _profile;
        private readonly Dictionary<string, int> _headingStyleMap;
        private readonly List<(string Role, Regex Pattern)> _regionPatterns;
        /// <summary>
        /// Set once a title line has been chosen; institution lines and the
        /// first-unstyled-paragraph rule apply only before that.
        /// </summary>
        private bool _titleAssigned;
        /// <summary>
        /// Records that the single continuation line after the Chinese keywords marker has been
        /// used. The flag is never reset, so a later keywords marker gets no continuation line.
        /// </summary>
        private bool _keywordsSeen;
        private bool _keywordsSeenEn;
        /// <summary>
        /// Caps author-block detection at 20 short lines after the title.
        /// </summary>
        private int _frontInfoLines;
        /// <summary>
        /// The region starts as front, so the first paragraphs are classified as title-page
        /// material until a marker or heading moves it on.
        /// </summary>
        private string _region = "front";

        public RoleClassifier(FormatProfile profile, Dictionary<string, int> headingStyleMap)
        {
            _profile = profile;
            _headingStyleMap = headingStyleMap;
            _regionPatterns = BuildRegionPatterns(profile);
        }

        public string? Classify(W.Paragraph paragraph)
        {
            var text = DocxProfileStyleRenderer.ReadText(paragraph);
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Table-of-contents entries get no role and are counted as skipped by Apply.
            if (IsTocEntry(paragraph, text)) return null;  // 目录段落跳过

            // The heading level and region match are computed before any branching because several
            // later branches need them.
            var headingLevel = ResolveHeadingLevel(paragraph);
            var region = MatchRegion(text);
            var caption = DetectCaptionRole(paragraph, text);
            // A caption wins over every other rule, but only when the profile has a slot for it;
            // otherwise the paragraph falls through to normal region handling.
            if (caption is not null && HasStyle(caption)) return caption;

            if (region is not null)
            {
                switch (region)
                {
                    case "abstract":
                        _region = "abstract";
                        return "abstract_title";
                    case "abstractEnglish":
                        _region = "abstractEnglish";
                        return "abstract_title_en";
                    case "keywords":
                        _region = "keywords";
                        return "keywords";
                    case "keywordsEnglish":
                        _region = "keywordsEnglish";
                        return "keywords_en";
                    case "references":
                        _region = "references";
                        return "references_title";
                    case "appendix":
                        _region = "appendix";
                        return "appendix_title";
                    case "acknowledgment":
                        _region = "acknowledgment";
                        return "acknowledgment_title";
                    case "body":
                        _region = "body";
                        // A body marker, such as an introduction heading, switches to body and
                        // keeps its heading level when it has one.
                        return headingLevel > 0 ? $"heading{headingLevel}" : "body";
                }
            }

            // In the abstract regions every paragraph is abstract text until the first heading,
            // which ends the region and switches to body.
            if (_region == "abstract")
            {
                if (headingLevel > 0) { _region = "body"; return $"heading{headingLevel}"; }
                return "abstract";
            }
            if (_region == "abstractEnglish")
            {
                if (headingLevel > 0) { _region = "body"; return $"heading{headingLevel}"; }
                return "abstract_en";
            }
            // The marker line itself already returned keywords. The next non-heading line is
            // treated as a wrapped continuation, and the one after that ends the region as body
            // text.
            if (_region == "keywords")
            {
                if (headingLevel > 0) { _region = "body"; return $"heading{headingLevel}"; }
                if (_keywordsSeen) { _region = "body"; return "body"; }
                _keywordsSeen = true;
                return "keywords";
            }
            if (_region == "keywordsEnglish")
            {
                if (headingLevel > 0) { _region = "body"; return $"heading{headingLevel}"; }
                if (_keywordsSeenEn) { _region = "body"; return "body"; }
                _keywordsSeenEn = true;
                return "keywords_en";
            }
            // References absorb every following paragraph, headings included, until another region
            // marker matches.
            if (_region == "references")
            {
                return "references";
            }
            // The appendix keeps headings as headings and stays in the appendix region.
            if (_region == "appendix")
            {
                return headingLevel > 0 ? $"heading{headingLevel}" : "body";
            }
            // Every acknowledgment paragraph, headings included, is body text until another marker
            // matches.
            if (_region == "acknowledgment")
            {
                return "body";
            }

            // 标题页：带“题目：”标签的行或首个非标题段落视为题目。
            if (_region == "front")
            {
                // A labeled title line is accepted even when a title was already assigned.
                if (Regex.IsMatch(text, @"^(题\s*目|论文题目|Title)\s*[:：]?"))
                {
                    _titleAssigned = true;
                    return "title";
                }
                // 题目之前的学院/学校行与“毕业设计/论文”类短行使用副标题样式槽，没有该槽时使用题目样式。
                if (!_titleAssigned
                    && (Regex.IsMatch(text, @"(大学|学院|学校)$") || (Regex.IsMatch(text, @"(毕业设计|毕业论文|学位论文|本科论文)"))))
                {
                    // This branch never sets the title flag, so several institution lines can
                    // precede the real title.
                    return HasStyle("subtitle") ? "subtitle" : "title";
                }
                // Without a label, the first front paragraph that is neither a heading nor an
                // institution line becomes the title.
                if (!_titleAssigned && headingLevel == 0)
                {
                    _titleAssigned = true;
                    return "title";
                }
                // 题目之后的短行视为作者区
                if (_titleAssigned && headingLevel == 0 && text.Length <= 80 && _frontInfoLines < 20)
                {
                    _frontInfoLines++;
                    // 作者区独立槽；Profile 没有该槽时按正文处理
                    return HasStyle("authors") ? "authors" : "body";
                }
            }

            // A heading anywhere in the front or body regions moves the classifier into the body
            // region.
            if (headingLevel > 0)
            {
                _region = "body";
                return $"heading{headingLevel}";
            }
            return "body";
        }

        /// <summary>
        /// A role counts as available when it or any of its aliases resolves to a style.
        /// </summary>
        private bool HasStyle(string role) => DocxProfileStyleRenderer.ResolveStyle(_profile, role) is not null;

        private static string? DetectCaptionRole(W.Paragraph paragraph, string text)
        {
            var normalized = text.Trim();
            // Captions are short: empty text or more than 60 characters, or text ending in 。；;, is
            // never a caption.
            if (normalized.Length == 0 || normalized.Length > 60) return null;
            if (Regex.IsMatch(normalized, @"[。；;]$")) return null;

            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "";
            var hasStyleMarker = Regex.IsMatch(styleId, @"Caption|题注", RegexOptions.IgnoreCase);
            var tableLabel = Regex.IsMatch(normalized, @"^(续\s*表|表|Table|Tab\.)\s*[0-9一二三四五六七八九十]");
            var imageLabel = Regex.IsMatch(normalized, @"^(续\s*图|图|Figure|Fig\.)\s*[0-9一二三四五六七八九十]");

            // 优先级：题注样式 > 紧邻对应对象的类型标签。续表/续图也属于对应 caption。
            if (Regex.IsMatch(styleId, @"表题注|TableCaption|Table\s*Caption", RegexOptions.IgnoreCase))
                return "table_caption";
            if (Regex.IsMatch(styleId, @"图题注|FigureCaption|Figure\s*Caption", RegexOptions.IgnoreCase))
                return "figure_caption";
            if (tableLabel)
            {
                // A plain "表1"-style label only counts when a generic caption style is present or
                // a table is nearby, so body sentences starting with 表 are not misread.
                if (!hasStyleMarker && !IsNearTable(paragraph)) return null;
                return "table_caption";
            }
            if (imageLabel)
            {
                if (!hasStyleMarker && !IsNearPicture(paragraph)) return null;
                return "figure_caption";
            }
            return null;
        }

        private static bool IsNearPicture(W.Paragraph paragraph)
        {
            // The paragraph itself holding a picture counts, for captions typed in the same
            // paragraph as the image.
            if (IsPictureElement(paragraph)) return true;
            return ScanSiblingFor(paragraph, false, IsPictureElement)
                   || ScanSiblingFor(paragraph, true, IsPictureElement);
        }

        private static bool IsNearTable(W.Paragraph paragraph)
        {
            // 表题常位于表格上方，因此先向后查找表格，再向前查找。
            return ScanSiblingFor(paragraph, true, element => element is W.Table)
                   || ScanSiblingFor(paragraph, false, element => element is W.Table);
        }

        /// <summary>
        /// Walks up to five siblings in one direction, skipping only empty paragraphs; the first
        /// non-empty sibling that does not match ends the search. Example: caption, empty, empty,
        /// table succeeds; caption, text line, table fails.
        /// </summary>
        private static bool ScanSiblingFor(W.Paragraph paragraph, bool forward, Func<D.OpenXmlElement, bool> match)
        {
            var sibling = forward
                ? paragraph.NextSibling()
                : paragraph.PreviousSibling();
            for (var i = 0; i < 5 && sibling is not null; i++)
            {
                // The match is tested before the emptiness check, so a picture paragraph with no
                // text still matches.
                if (match(sibling)) return true;
                if (sibling is W.Paragraph p && DocxProfileStyleRenderer.ReadText(p).Length == 0)
                {
                    sibling = forward
                        ? sibling.NextSibling()
                        : sibling.PreviousSibling();
                    continue;
                }
                return false;
            }
            return false;
        }

        private static bool IsPictureElement(D.OpenXmlElement element)
        {
            if (element is not W.Paragraph paragraph) return false;
            // Inline and anchored DrawingML, VML image data and legacy w:pict all count as
            // pictures.
            return paragraph.Descendants<D.Drawing.Wordprocessing.Inline>().Any()
                || paragraph.Descendants<D.Drawing.Wordprocessing.Anchor>().Any()
                || paragraph.Descendants<D.Vml.ImageData>().Any()
                || paragraph.Descendants<W.Picture>().Any();
        }

        private static bool IsTocEntry(W.Paragraph paragraph, string text)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            // Matches TOC, TOC1, toc2 and similar ids, the usual ids of Word's table-of-contents
            // levels.
            if (!string.IsNullOrWhiteSpace(styleId) && Regex.IsMatch(styleId, @"^TOC\d*$", RegexOptions.IgnoreCase))
            {
                return true;
            }
            var trimmed = text.Trim();
            // Any paragraph containing a tab whose text ends in 1 to 4 digits is treated as a TOC
            // entry, e.g. "1.1 方法⇥12".
            if (paragraph.Descendants<W.TabChar>().Any() && Regex.IsMatch(trimmed, @"\d{1,4}\s*$"))
            {
                return true;
            }
            // Dot or ellipsis leaders of at least three characters followed by a page number also
            // mark a TOC entry.
            if (Regex.IsMatch(trimmed, @"[.．…]{3,}\s*\d{1,4}\s*$"))
            {
                return true;
            }
            return false;
        }

        private string? MatchRegion(string text)
        {
            // The first matching pattern wins; profile patterns come first and fallback patterns
            // last.
            foreach (var (role, pattern) in _regionPatterns)
            {
                if (pattern.IsMatch(text)) return role;
            }
            return null;
        }

        private static List<(string Role, Regex Pattern)> BuildRegionPatterns(FormatProfile profile)
        {
            var patterns = new List<(string Role, Regex Pattern)>();
            foreach (var region in profile.Regions)
            {
                // Profile region names are folded into the classifier's region keys; unrecognized
                // roles are ignored.
                var role = region.Role switch
                {
                    "abstractChinese" or "abstract" => "abstract",
                    "abstractEnglish" => "abstractEnglish",
                    "keywordsChinese" or "keywords" => "keywords",
                    "keywordsEnglish" => "keywordsEnglish",
                    "references" => "references",
                    "appendix" => "appendix",
                    "acknowledgment" => "acknowledgment",
                    "introduction" or "body" => "body",
                    _ => null
                };
                if (role is null) continue;
                foreach (var pattern in region.Patterns)
                {
                    // 含 Abstract / Key words 的模式归入英文区域
                    var effectiveRole = role == "abstract" && Regex.IsMatch(pattern, "Abstract", RegexOptions.IgnoreCase)
                        ? "abstractEnglish"
                        : role == "keywords" && Regex.IsMatch(pattern, "Key\\s*words?", RegexOptions.IgnoreCase)
                            ? "keywordsEnglish"
                            : role;
                    try
                    {
                        // Profile patterns match case-insensitively; an invalid pattern throws
                        // ArgumentException and is dropped without a warning.
                        patterns.Add((effectiveRole, new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled)));
                    }
                    catch (ArgumentException) { }
                }
            }
            // 兜底区域模式（无 regions 配置时仍保持可用）
            if (!patterns.Any(p => p.Role == "abstract")) patterns.Add(("abstract", new Regex(@"^\s*(摘\s*要|中文摘要)\s*$", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "abstractEnglish")) patterns.Add(("abstractEnglish", new Regex(@"^\s*(Abstract|ABSTRACT)\s*$", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "keywords")) patterns.Add(("keywords", new Regex(@"^\s*(关键词|关键字)\s*[:：]", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "keywordsEnglish")) patterns.Add(("keywordsEnglish", new Regex(@"^\s*Key\s*words?\s*[:：]", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "references")) patterns.Add(("references", new Regex(@"^\s*(参考文献|References?|Bibliography)\s*$", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "appendix")) patterns.Add(("appendix", new Regex(@"^\s*(附\s*录|Appendix)\b", RegexOptions.IgnoreCase)));
            if (!patterns.Any(p => p.Role == "acknowledgment")) patterns.Add(("acknowledgment", new Regex(@"^\s*(致\s*谢|Acknowledge?ments?)\s*$", RegexOptions.IgnoreCase)));
            return patterns;
        }

        private int ResolveHeadingLevel(W.Paragraph paragraph)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (!string.IsNullOrWhiteSpace(styleId))
            {
                // The style-table map is consulted before the id itself, so a style whose id is
                // opaque but whose name says Heading 3 still yields level 3.
                if (_headingStyleMap.TryGetValue(styleId, out var mapped) && mapped > 0) return mapped;
                // Ids such as Heading2 or 标题3 are read directly when they are missing from the
                // map.
                var match = Regex.Match(styleId, @"(?:Heading|标题)\s*([1-9])", RegexOptions.IgnoreCase);
                if (match.Success) return int.Parse(match.Groups[1].Value);
            }

            var text = DocxProfileStyleRenderer.ReadText(paragraph);
            // Text rules are reached only when the style gives no level. Long lines and lines
            // ending in sentence or colon punctuation are never headings.
            if (text.Length > 80 || Regex.IsMatch(text, @"[。！？；;：:]$")) return 0;
            if (Regex.IsMatch(text, @"^第\s*[一二三四五六七八九十百\d]+\s*[章节]")) return 1;
            if (Regex.IsMatch(text, @"^[一二三四五六七八九十]+、")) return 1;
            // Deeper numbering is tested first because "2.3.1 方法" would also match the two-level
            // and one-level patterns; it yields 3, "2.3 结果" yields 2, and "2 引言" yields 1.
            if (Regex.IsMatch(text, @"^\d+\.\d+\.\d+")) return 3;
            if (Regex.IsMatch(text, @"^\d+\.\d+")) return 2;
            // A single number needs a following space, 、 or dot, so "1. 绪论" and "1、绪论" are level 1
            // while "2023年" is not.
            if (Regex.IsMatch(text, @"^\d+[\s、.]")) return 1;
            return 0;
        }
    }
}
