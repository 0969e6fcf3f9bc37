/*
 * Converts a FormatProfile into a PaperFormatSpecification by copying it section by section,
 * supplying a fixed default wherever the profile leaves a value unset. ToSpecification fills page
 * layout, references and abstract inline and hands paragraphs, numbering, structure, header/footer
 * and fonts to private helpers. Each helper reads only the profile; all but ApplyFonts return new
 * objects, while ApplyFonts writes into the font collection the spec already holds. Style keys in
 * profile.Styles act as role names matched against fixed literals, so a style under any other key
 * only affects page breaks.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>
/// 将新的 FormatProfile 投影回现有编排器仍可执行的旧内部规格。
/// </summary>
public static class FormatProfileLegacyWriter
{
    /// <summary>
    /// Version is stored as its string form. Each margin defaults to 25 mm, header and footer
    /// distances to 15 mm and the gutter to 0.
    /// </summary>
    public static PaperFormatSpecification ToSpecification(FormatProfile profile)
    {
        var spec = new PaperFormatSpecification
        {
            Id = profile.Id, Name = profile.Name, Category = profile.DocumentKind, Version = profile.Version.ToString()
        };
        spec.PageLayout = new PageLayoutSpec
        {
            PaperSize = profile.Layout.PageSize ?? "A4",
            MarginTop = profile.Layout.MarginsMm.Top ?? 25,
            MarginBottom = profile.Layout.MarginsMm.Bottom ?? 25,
            MarginLeft = profile.Layout.MarginsMm.Left ?? 25,
            MarginRight = profile.Layout.MarginsMm.Right ?? 25,
            HeaderDistance = profile.Layout.HeaderDistanceMm ?? 15,
            FooterDistance = profile.Layout.FooterDistanceMm ?? 15,
            GutterWidth = profile.Layout.MarginsMm.Gutter ?? 0,
        };
        spec.Paragraphs = BuildParagraphs(profile);
        spec.Numbering = BuildNumbering(profile);
        spec.Structure = BuildStructure(profile);
        spec.HeaderFooter = BuildHeaderFooter(profile);
        // Sections are copied one-to-one in profile order; a null page-number format becomes an
        // empty string.
        spec.Sections = profile.Layout.Sections.Select(s => new SectionLayoutSpec
        {
            Name = s.Name, HeaderEnabled = s.HeaderEnabled, FooterEnabled = s.FooterEnabled,
            PageNumberFormat = s.PageNumberFormat ?? "", PageNumberStart = s.PageNumberStart
        }).ToList();
        // With no citation settings the result is GB/T 7714-2015, Inline, ByAppearance. Any marker
        // style other than "superscript" maps to Inline, and any ordering other than "author" maps
        // to ByAppearance.
        spec.References = new ReferenceSpec
        {
            FormatStandard = profile.Citations?.BibliographyStyle ?? "GB/T 7714-2015",
            CitationStyle = profile.Citations?.MarkerStyle == "superscript" ? "Superscript" : "Inline",
            NumberOrdering = profile.Citations?.Ordering == "author" ? "ByAuthor" : "ByAppearance"
        };
        // Matches by substring, ignoring case, so a role such as "abstractEnglishTitle" also makes
        // the English abstract required.
        spec.Abstract = new AbstractSpec { RequireEnglishAbstract = profile.Regions.Any(r => r.Role.Contains("abstractEnglish", StringComparison.OrdinalIgnoreCase)) };
        // Font roles the profile does not define keep whatever spec.Fonts already held.
        ApplyFonts(spec.Fonts, profile);
        return spec;
    }

    private static ParagraphSpecCollection BuildParagraphs(FormatProfile profile)
    {
        var result = new ParagraphSpecCollection();
        // "body_text" wins; "body" is read only when "body_text" is missing, and with neither the
        // body fields keep their defaults. Fonts are mapped only from "body_text".
        if (profile.Styles.TryGetValue("body_text", out var body) || profile.Styles.TryGetValue("body", out body))
        {
            result.BodyLineSpacingType = body.LineSpacingType ?? "Multiple";
            result.BodyLineSpacingValue = body.LineSpacingValue ?? 1.5;
            result.BodyFirstLineIndent = body.FirstLineIndentChars ?? 2;
            result.BodySpacingBefore = body.SpaceBeforePt ?? 0;
            result.BodySpacingAfter = body.SpaceAfterPt ?? 0;
        }
        // The 0 fallbacks apply only when the style exists; a missing heading style leaves the
        // collection's own spacing untouched.
        if (profile.Styles.TryGetValue("heading1", out var h1))
        {
            result.ChapterTitleSpacingBefore = h1.SpaceBeforePt ?? 0;
            result.ChapterTitleSpacingAfter = h1.SpaceAfterPt ?? 0;
        }
        if (profile.Styles.TryGetValue("heading2", out var h2))
        {
            result.SectionTitleSpacingBefore = h2.SpaceBeforePt ?? 0;
            result.SectionTitleSpacingAfter = h2.SpaceAfterPt ?? 0;
        }
        if (profile.Styles.TryGetValue("heading3", out var h3))
        {
            result.SubSectionTitleSpacingBefore = h3.SpaceBeforePt ?? 0;
            result.SubSectionTitleSpacingAfter = h3.SpaceAfterPt ?? 0;
        }
        if (profile.Styles.TryGetValue("ref_item", out var reference))
        {
            result.ReferenceLineSpacingType = reference.LineSpacingType ?? "Multiple";
            result.ReferenceLineSpacingValue = reference.LineSpacingValue ?? 1.25;
        }
        // Makes sure the dictionary exists before entries are added.
        result.PageBreakStyles ??= new();
        // Only an explicit true adds an entry, keyed by the style name as written; false or null
        // never removes one.
        foreach (var (style, proposal) in profile.Styles)
            if (proposal.PageBreakBefore == true) result.PageBreakStyles[style] = true;
        return result;
    }

    private static NumberingSpec BuildNumbering(FormatProfile profile)
    {
        var numbering = profile.Numbering;
        // The first heading pattern decides the chapter format: a leading "第" gives
        // ChineseChapter, otherwise "{cn}" anywhere gives ChineseNumber, otherwise Arabic. An
        // empty list yields "" and so Arabic; for example "第{n}章" gives ChineseChapter. Levels two
        // to five are copied verbatim, falling back to the defaults shown when the list is
        // shorter.
        var first = numbering.HeadingLevels.ElementAtOrDefault(0) ?? "";
        return new NumberingSpec
        {
            ChapterNumberFormat = first.StartsWith("第", StringComparison.Ordinal) ? "ChineseChapter" : (first.Contains("{cn}") ? "ChineseNumber" : "Arabic"),
            SectionNumberFormat = numbering.HeadingLevels.ElementAtOrDefault(1) ?? "1.1",
            SubSectionNumberFormat = numbering.HeadingLevels.ElementAtOrDefault(2) ?? "1.1.1",
            Heading4NumberFormat = numbering.HeadingLevels.ElementAtOrDefault(3) ?? "(1)",
            Heading5NumberFormat = numbering.HeadingLevels.ElementAtOrDefault(4) ?? "①",
            FigureNumbering = numbering.FigureMode ?? "ByChapter",
            FigureNumberFormat = numbering.FigureFormat ?? "图{chapter}-{number}",
            TableNumbering = numbering.TableMode ?? "ByChapter",
            TableNumberFormat = numbering.TableFormat ?? "表{chapter}-{number}",
            FormulaNumbering = numbering.EquationMode ?? "ByChapter",
            FormulaNumberFormat = numbering.EquationFormat ?? "({chapter}-{number})",
            SeparatorAfterNumber = numbering.SeparatorAfterNumber ?? " ",
            TocDepth = numbering.TocDepth
        };
    }

    private static PaperStructureSpec BuildStructure(FormatProfile profile)
    {
        var result = new PaperStructureSpec();
        // Regions are taken in Order. A role that does not parse as PaperSectionType (ignoring
        // case) is skipped silently, so the structure can hold fewer sections than the profile; a
        // numeric string also parses as an enum value.
        foreach (var region in profile.Regions.OrderBy(r => r.Order))
        {
            if (!Enum.TryParse<PaperSectionType>(region.Role, true, out var role)) continue;
            result.Sections.Add(new SectionDefinition
            {
                Type = role, DisplayName = region.DisplayName, IsRequired = region.Required,
                Order = region.Order, TitlePatterns = region.Patterns.ToList(),
                StartsNewPage = region.StartsNewPage, AllowMultiple = region.AllowMultiple
            });
        }
        return result;
    }

    private static HeaderFooterSpec BuildHeaderFooter(FormatProfile profile)
    {
        var hf = profile.Layout.HeaderFooter;
        // Without header/footer settings the result keeps HeaderFooterSpec's own defaults, not the
        // fallbacks listed below.
        if (hf == null) return new HeaderFooterSpec();
        return new HeaderFooterSpec
        {
            EnableHeader = hf.Enabled,
            DifferentOddEven = hf.DifferentOddEven,
            EvenPageHeader = hf.EvenHeader ?? "",
            OddPageHeader = hf.OddHeader ?? "",
            HeaderBorderStyle = hf.BorderStyle ?? "Single",
            PageNumberStartFrom = hf.PageNumberStartFrom ?? "Introduction",
            FrontMatterPageNumberFormat = hf.FrontMatterPageNumberFormat ?? "Roman",
            BodyPageNumberFormat = hf.BodyPageNumberFormat ?? "Arabic",
            PageNumberPosition = hf.PageNumberPosition ?? "Bottom-Center"
        };
    }

    private static void ApplyFonts(FontSpecCollection fonts, FormatProfile profile)
    {
        // Keys are matched exactly as written, with case, and unrecognised keys are ignored. Each
        // key appears once in the dictionary, so each font slot is set at most once.
        foreach (var (role, style) in profile.Styles)
        {
            var font = ToFont(style);
            switch (role)
            {
                case "cover_type": fonts.CoverType = font; break;
                case "cover_title": fonts.CoverTitle = font; break;
                case "cover_info": fonts.CoverInfo = font; break;
                case "heading1": fonts.Heading1 = font; break;
                case "heading2": fonts.Heading2 = font; break;
                case "heading3": fonts.Heading3 = font; break;
                case "heading4": fonts.Heading4 = font; break;
                case "heading5": fonts.Heading5 = font; break;
                case "body_text": fonts.BodyText = font; break;
                case "abstract_title_cn": fonts.AbstractTitle = font; break;
                case "abstract_body_cn": fonts.AbstractBody = font; break;
                case "abstract_title_en": fonts.AbstractTitleEn = font; break;
                case "abstract_body_en": fonts.AbstractBodyEn = font; break;
                case "keyword_label": fonts.KeywordLabel = font; break;
                case "keyword_content": fonts.KeywordContent = font; break;
                case "keyword_label_en": fonts.KeywordLabelEn = font; break;
                case "keyword_content_en": fonts.KeywordContentEn = font; break;
                case "figure_caption": fonts.FigureCaption = font; break;
                case "table_caption": fonts.TableCaption = font; break;
                case "table_header": fonts.TableHeader = font; break;
                case "table_body": fonts.TableBody = font; break;
                case "ref_title": fonts.ReferenceTitle = font; break;
                case "ref_item": fonts.ReferenceBody = font; break;
                case "header_text": fonts.Header = font; break;
                case "page_number": fonts.PageNumber = font; break;
                case "footnote": fonts.Footnote = font; break;
                case "caption_note": fonts.CaptionNote = font; break;
                case "toc_title": fonts.TocTitle = font; break;
                case "acknowledgement": fonts.AcknowledgementBody = font; break;
                case "acknowledgment_title": fonts.AcknowledgementTitle = font; break;
                case "appendix_body": fonts.AppendixBody = font; break;
                case "appendix_title": fonts.AppendixTitle = font; break;
                case "equation": fonts.Equation = font; break;
            }
        }
    }

    /// <summary>
    /// Unset values fall back to 宋体, Times New Roman, 12 pt, not bold, not italic and Left
    /// alignment; FontSizeName is always left empty.
    /// </summary>
    private static FontSpec ToFont(FormatStyleProfile style) => new()
    {
        FontName = style.FontCn ?? "宋体", FontNameWestern = style.FontLatin ?? "Times New Roman",
        FontSize = style.SizePt ?? 12, FontSizeName = "", Bold = style.Bold ?? false,
        Italic = style.Italic ?? false, Alignment = style.Alignment ?? "Left"
    };
}
