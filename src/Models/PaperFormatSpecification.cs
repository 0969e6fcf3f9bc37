/*
 * Gathers every part of one paper format and turns a style key into a ResolvedParagraphStyle. The
 * parts are layout, fonts, paragraph spacing, structure, numbering, abstract, references, figures,
 * formulas, header and footer, and writing style. ResolveStyle finds the key's font through
 * GetFontByKey and fills spacing, indent and break settings from Paragraphs and Structure case by
 * case. PageBreakStyles then gets the last word on the page break. ResolveHeadingSpacingBefore and
 * ApplyHeadingIndent serve the heading cases, and CloneFont is used whenever a font must change,
 * because the looked-up FontSpec is the object stored in Fonts. BuildStyleMap runs ResolveStyle
 * over every key in StyleKeys.AllEntries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 格式规范外壳类
    /// </summary>
    public class PaperFormatSpecification
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Category { get; set; } = "thesis";
        public string Version { get; set; } = "";
        public string Description { get; set; } = "";

        /// <summary>
        /// Each sub-spec starts as a fresh default instance, so ResolveStyle can read Fonts,
        /// Paragraphs and Structure on a new object without null checks.
        /// </summary>
        public PageLayoutSpec PageLayout { get; set; } = new PageLayoutSpec();
        public FontSpecCollection Fonts { get; set; } = new FontSpecCollection();
        public ParagraphSpecCollection Paragraphs { get; set; } = new ParagraphSpecCollection();
        public PaperStructureSpec Structure { get; set; } = new PaperStructureSpec();
        public NumberingSpec Numbering { get; set; } = new NumberingSpec();
        public AbstractSpec Abstract { get; set; } = new AbstractSpec();
        public ReferenceSpec References { get; set; } = new ReferenceSpec();
        public FigureTableSpec FigureTable { get; set; } = new FigureTableSpec();
        public FormulaSpec Formula { get; set; } = new FormulaSpec();
        public HeaderFooterSpec HeaderFooter { get; set; } = new HeaderFooterSpec();
        /// <summary>需按字间空格排版的标题样式名列表</summary>
        public List<string> SpacedTitleStyles { get; set; } = new();

        /// <summary>分节排版配置列表</summary>
        public List<SectionLayoutSpec> Sections { get; set; } = new();

        public WritingStyleSpec WritingStyle { get; set; } = new WritingStyleSpec();

        /// <summary>
        /// Returns null for any key GetFontByKey does not know. Otherwise the result holds the
        /// looked-up font plus only the settings its case below assigns; all other fields keep
        /// their ResolvedParagraphStyle defaults.
        /// </summary>
        public ResolvedParagraphStyle ResolveStyle(string styleKey)
        {
            var font = GetFontByKey(styleKey);
            // Unknown keys stop here, before any spacing work, which is how BuildStyleMap leaves
            // them out.
            if (font == null) return null;

            // The key itself becomes the display name when no entry supplies one.
            string displayName = StyleKeys.AllEntries.FirstOrDefault(e => e.Key == styleKey).Name ?? styleKey;

            // Font is the same object held in Fonts, not a copy. Any case that alters it must swap
            // in a clone instead.
            var style = new ResolvedParagraphStyle
            {
                StyleKey = styleKey,
                DisplayName = displayName,
                Font = font
            };

            switch (styleKey)
            {
                // Body text takes all five paragraph settings, including the first-line indent in
                // characters (default 2).
                case "body_text":
                    style.LineSpacingType = Paragraphs.BodyLineSpacingType;
                    style.LineSpacingValue = Paragraphs.BodyLineSpacingValue;
                    style.FirstLineIndentChars = Paragraphs.BodyFirstLineIndent;
                    style.SpacingBefore = Paragraphs.BodySpacingBefore;
                    style.SpacingAfter = Paragraphs.BodySpacingAfter;
                    break;
                case "abstract_body_cn":
                case "abstract_body_en":
                    style.LineSpacingType = Paragraphs.BodyLineSpacingType;
                    style.LineSpacingValue = Paragraphs.BodyLineSpacingValue;
                    style.SpacingBefore = Paragraphs.BodySpacingBefore;
                    style.SpacingAfter = Paragraphs.BodySpacingAfter;
                    // A positive value sets hanging and left indent to the same count. Zero or
                    // less uses the body first-line indent instead.
                    if (Paragraphs.AbstractHangingIndentChars > 0)
                    {
                        style.HangingIndentChars = Paragraphs.AbstractHangingIndentChars;
                        style.LeftIndentChars = Paragraphs.AbstractHangingIndentChars;
                    }
                    else
                    {
                        // 摘要正文首行缩进为正文缩进（行业惯例：摘要段落首行缩进 2 字符）
                        style.FirstLineIndentChars = Paragraphs.BodyFirstLineIndent;
                    }
                    break;
                // Only level 1 takes the chapter page break from Structure. Levels 2 to 5 never
                // set PageBreakBefore here.
                case "heading1":
                    // Example: SpacingBeforeLines["heading1"] = 2 with the 15 pt heading font
                    // gives 2 × 15 × 1.2 = 36. With no entry, the default 24 is used.
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.ChapterTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.ChapterTitleSpacingAfter;
                    style.PageBreakBefore = Structure.ChapterStartsNewPage;
                    ApplyHeadingIndent(style, styleKey);
                    break;
                case "heading2":
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.SectionTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.SectionTitleSpacingAfter;
                    ApplyHeadingIndent(style, styleKey);
                    break;
                case "heading3":
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.SubSectionTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.SubSectionTitleSpacingAfter;
                    ApplyHeadingIndent(style, styleKey);
                    break;
                // Levels 4 and 5 reuse the level-3 spacing values, as there are no separate
                // settings for them.
                case "heading4":
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.SubSectionTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.SubSectionTitleSpacingAfter;
                    ApplyHeadingIndent(style, styleKey);
                    break;
                case "heading5":
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.SubSectionTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.SubSectionTitleSpacingAfter;
                    ApplyHeadingIndent(style, styleKey);
                    break;
                // The reference title copies heading1's spacing and page break. It also asks for a
                // next-page section break and gets no heading indent.
                case "ref_title":
                    style.SpacingBefore = ResolveHeadingSpacingBefore(styleKey, Paragraphs.ChapterTitleSpacingBefore);
                    style.SpacingAfter = Paragraphs.ChapterTitleSpacingAfter;
                    style.PageBreakBefore = Structure.ChapterStartsNewPage;
                    // 参考文献标题应独立成页起始
                    style.SectionBreakNextPage = true;
                    break;
                // Line spacing comes from the reference settings (default Multiple 1.25). Spacing
                // before and after is not set, and the hanging indent applies only when positive.
                case "ref_item":
                    style.LineSpacingType = Paragraphs.ReferenceLineSpacingType;
                    style.LineSpacingValue = Paragraphs.ReferenceLineSpacingValue;
                    if (Paragraphs.ReferencesHangingIndentChars > 0)
                    {
                        style.HangingIndentChars = Paragraphs.ReferencesHangingIndentChars;
                        style.LeftIndentChars = Paragraphs.ReferencesHangingIndentChars;
                    }
                    break;
                // The table-of-contents title always breaks before itself unless PageBreakStyles
                // says otherwise. It uses chapter spacing directly, without the SpacingBeforeLines
                // lookup.
                case "toc_title":
                    style.PageBreakBefore = true;
                    style.SpacingBefore = Paragraphs.ChapterTitleSpacingBefore;
                    style.SpacingAfter = Paragraphs.ChapterTitleSpacingAfter;
                    break;
                // Acknowledgment and appendix titles use chapter spacing without the lines lookup,
                // and both ask for a next-page section break.
                case "acknowledgment_title":
                    style.SpacingBefore = Paragraphs.ChapterTitleSpacingBefore;
                    style.SpacingAfter = Paragraphs.ChapterTitleSpacingAfter;
                    style.PageBreakBefore = Structure.ChapterStartsNewPage;
                    style.SectionBreakNextPage = true;
                    break;
                case "appendix_title":
                    style.SpacingBefore = Paragraphs.ChapterTitleSpacingBefore;
                    style.SpacingAfter = Paragraphs.ChapterTitleSpacingAfter;
                    style.PageBreakBefore = Structure.ChapterStartsNewPage;
                    style.SectionBreakNextPage = true;
                    break;
                // Equation values are fixed and ignore Paragraphs: single spacing, no first-line
                // indent, 6 before and after.
                case "equation":
                    style.LineSpacingType = "Single"; style.LineSpacingValue = 1; style.FirstLineIndentChars = 0; style.SpacingBefore = 6; style.SpacingAfter = 6;
                    break;
                case "footnote":
                case "figure_caption":
                case "table_caption":
                case "caption_note":
                    // 表 / 图注均要求单倍行距、无缩进；字体若未显式设定对齐，按国标图表注习惯默认对齐
                    style.LineSpacingType = "Single";
                    style.LineSpacingValue = 1;
                    style.FirstLineIndentChars = 0;
                    // FontSpec defaults to Left, so this fires only when a format sets a blank
                    // alignment. The clone keeps the object in Fonts untouched.
                    if (string.IsNullOrWhiteSpace(style.Font.Alignment))
                    {
                        var aligned = CloneFont(font);
                        // Figure and table captions become Center; footnotes and caption notes
                        // become Left.
                        aligned.Alignment = (styleKey == "figure_caption" || styleKey == "table_caption") ? "Center" : "Left";
                        style.Font = aligned;
                    }
                    // 字号与正文相同时降一档，字号名随之更新
                    if (font.FontSize > 0 && Fonts.BodyText.FontSize > 0 && Math.Abs(font.FontSize - Fonts.BodyText.FontSize) < 0.01)
                    {
                        // Clones style.Font rather than font, so an alignment filled in just above
                        // survives the step-down.
                        var stepped = CloneFont(style.Font);
                        // The size comes from the original font. With a body of 14 and a caption
                        // at 14, this gives 12.
                        stepped.FontSize = ChineseFontSizes.StepDownOne((float)font.FontSize);
                        // The name is refreshed only when the source had one. A size the ladder
                        // cannot step keeps its value and gets an empty name.
                        if (!string.IsNullOrEmpty(font.FontSizeName))
                            stepped.FontSizeName = ChineseFontSizes.ToSizeName((float)stepped.FontSize);
                        style.Font = stepped;
                    }
                    break;
                default:
                    break;
            }

            // 按样式显式配置的段前分页覆盖默认值
            if (Paragraphs?.PageBreakStyles != null && Paragraphs.PageBreakStyles.TryGetValue(styleKey, out bool pageBreak))
                style.PageBreakBefore = pageBreak;

            // By here any PageBreakStyles entry for this key has replaced the page break set in
            // the switch. For example, toc_title mapped to false drops its forced break.
            return style;
        }

        /// <summary>优先从配置读段前间距"行数"，未指定则回退默认配置</summary>
        private double ResolveHeadingSpacingBefore(string styleKey, double defaultBefore)
        {
            // An entry is used only when present and positive; zero or negative falls through to
            // the given default.
            if (Paragraphs.SpacingBeforeLines != null && Paragraphs.SpacingBeforeLines.TryGetValue(styleKey, out double lines) && lines > 0)
            {
                // The key's own font size drives the conversion, with 12 used if no font is found.
                var style = GetFontByKey(styleKey);
                double ptSize = style?.FontSize ?? 12;
                // 1 Word 标题行约为 1.2 × 字号（磅）
                return lines * ptSize * 1.2;
            }
            return defaultBefore;
        }

        /// <summary>应用标题缩进：左缩进大于 0 时同时设置左缩进与首行缩进，否则仅设置首行缩进</summary>
        private void ApplyHeadingIndent(ResolvedParagraphStyle style, string styleKey)
        {
            // Both values come from per-level settings, which return 0 for keys outside heading1
            // to heading5.
            double l = Paragraphs.GetHeadingLeftIndentChars(styleKey);
            double f = Paragraphs.GetHeadingFirstLineIndentChars(styleKey);
            // Both branches set the first-line indent. The left indent is written only when
            // positive, so a zero leaves the style's existing left indent as it was.
            if (l > 0)
            {
                style.LeftIndentChars = l;
                style.FirstLineIndentChars = f;
            }
            else
            {
                style.FirstLineIndentChars = f;
            }
        }

        // styleKey → FontSpec 反查
        public FontSpec GetFontByKey(string styleKey)
        {
            // Keys match exactly and case-sensitively. Any key not listed returns null, which
            // ResolveStyle passes on as a null result.
            return styleKey switch
            {
                "cover_type" => Fonts.CoverType,
                "cover_title" => Fonts.CoverTitle,
                "cover_info" => Fonts.CoverInfo,
                "heading1" => Fonts.Heading1,
                "heading2" => Fonts.Heading2,
                "heading3" => Fonts.Heading3,
                "heading4" => Fonts.Heading4,
                "heading5" => Fonts.Heading5,
                "body_text" => Fonts.BodyText,
                "abstract_title_cn" => Fonts.AbstractTitle,
                "abstract_body_cn" => Fonts.AbstractBody,
                "abstract_title_en" => Fonts.AbstractTitleEn,
                "abstract_body_en" => Fonts.AbstractBodyEn,
                "keyword_label" => Fonts.KeywordLabel,
                "keyword_content" => Fonts.KeywordContent,
                "keyword_label_en" => Fonts.KeywordLabelEn,
                "keyword_content_en" => Fonts.KeywordContentEn,
                "figure_caption" => Fonts.FigureCaption,
                "table_caption" => Fonts.TableCaption,
                "table_header" => Fonts.TableHeader,
                "table_body" => Fonts.TableBody,
                "ref_title" => Fonts.ReferenceTitle,
                "ref_item" => Fonts.ReferenceBody,
                "header_text" => Fonts.Header,
                "page_number" => Fonts.PageNumber,
                "footnote" => Fonts.Footnote,
                "caption_note" => Fonts.CaptionNote,
                "toc_title" => Fonts.TocTitle,
                "acknowledgment_title" => Fonts.AcknowledgementTitle,
                "acknowledgement" => Fonts.AcknowledgementBody,
                "appendix_title" => Fonts.AppendixTitle,
                "appendix_body" => Fonts.AppendixBody,
                "equation" => Fonts.Equation,
                _ => null,
            };
        }

        /// <summary>克隆字体（避免就地修改 FontSpecCollection 内部的默认字体对象）</summary>
        private static FontSpec CloneFont(FontSpec f)
        {
            // Copies each FontSpec property by hand. A property added to FontSpec must be added
            // here too, or clones fall back to its default.
            return new FontSpec
            {
                FontName = f.FontName,
                FontNameWestern = f.FontNameWestern,
                FontSize = f.FontSize,
                FontSizeName = f.FontSizeName,
                Bold = f.Bold,
                Italic = f.Italic,
                Color = f.Color,
                Alignment = f.Alignment,
            };
        }

        /// <summary>
        /// The map compares keys ignoring case, though ResolveStyle needs the exact key. Keys
        /// without a font are left out, and a repeated key keeps its last result.
        /// </summary>
        public Dictionary<string, ResolvedParagraphStyle> BuildStyleMap()
        {
            var map = new Dictionary<string, ResolvedParagraphStyle>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, _, _) in StyleKeys.AllEntries)
            {
                var resolved = ResolveStyle(key);
                if (resolved != null) map[key] = resolved;
            }
            return map;
        }

        /// <summary>
        /// Builds a new list on each call, so changing it leaves StyleKeys.AllEntries untouched.
        /// </summary>
        public List<(string Key, string DisplayName, string Type)> GetAllStyleEntries()
            => StyleKeys.AllEntries.ToList();
    }
}
