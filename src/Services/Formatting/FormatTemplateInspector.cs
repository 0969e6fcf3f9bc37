/*
 * Turns a template file into a FormatProfile. Inspect checks that the file exists and picks a path
 * by its extension. Legacy JSON goes through an adapter and a validator. A DOCX template is opened
 * read-only and read in fixed steps: page setup from the section properties, then paragraph styles
 * from styles.xml, with the theme fonts and document defaults used as fallbacks, then fixed
 * capability flags. Every private helper is a pure conversion or lookup on Open XML values, so the
 * only state they share is the profile being filled in and the open document.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>Builds a FormatProfile from a user-owned DOCX template or a legacy JSON template.</summary>
public static class FormatTemplateInspector
{
    public static FormatProfile Inspect(string sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            throw new FileNotFoundException("模板文件不存在。", sourcePath);
        // The extension is lowercased, so ".JSON" and ".DOCX" take the same paths as their
        // lowercase forms.
        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        if (extension == ".json")
        {
            // A JSON file that the adapter can't read yields null and becomes an
            // InvalidDataException. One that it can read must still pass contract validation, and
            // all validation errors are joined one per line into a single exception.
            var legacyProfile = LegacyPaperFormatProfileAdapter.TryReadTemplateJson(File.ReadAllText(sourcePath), Path.GetFullPath(sourcePath))
                ?? throw new InvalidDataException("JSON 既不是 FormatProfile，也无法解析为旧格式模板。");
            var legacyValidation = FormatContractValidator.ValidateProfile(legacyProfile);
            if (!legacyValidation.IsValid)
                throw new InvalidDataException(string.Join(Environment.NewLine, legacyValidation.Errors));
            return legacyProfile;
        }
        if (extension != ".docx")
            throw new NotSupportedException("首版模板解析支持 .docx 和旧版 .json；当前文件类型不支持。");
        return InspectDocx(sourcePath);
    }

    /// <summary>
    /// Reads a DOCX template into a new profile. Its Id and Name come from the file name, and the
    /// file's SHA-256 is recorded as its source. The document is opened read-only and disposed when
    /// the method returns.
    /// </summary>
    private static FormatProfile InspectDocx(string path)
    {
        using var document = WordprocessingDocument.Open(path, false);
        var body = document.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("DOCX 模板不包含有效的文档正文。");
        var profile = new FormatProfile
        {
            Id = MakeId(Path.GetFileNameWithoutExtension(path)),
            Name = Path.GetFileNameWithoutExtension(path),
            DocumentKind = "custom",
            Backend = "docx"
        };
        profile.Sources.Add(new FormatProfileSource
        {
            Path = Path.GetFullPath(path),
            Kind = "word-template",
            Sha256 = FormatPlanService.ComputeFileSha256(path)
        });

        // Page setup
        var sections = body.Descendants<SectionProperties>().ToList();
        // A sectPr that is a direct child of the body describes the document's final section, so
        // it is preferred. If there is none, the last sectPr found anywhere (for example inside
        // paragraph properties) is used instead.
        var sectionProperties = body.Elements<SectionProperties>().LastOrDefault() ?? sections.LastOrDefault();
        if (sectionProperties != null)
        {
            var pageSize = sectionProperties.GetFirstChild<PageSize>();
            var margin = sectionProperties.GetFirstChild<PageMargin>();
            // Missing size or margin attributes come through as null rather than zero, so unknown
            // values stay distinguishable from real ones.
            var widthMm = TwipsToMm(pageSize?.Width?.Value);
            var heightMm = TwipsToMm(pageSize?.Height?.Value);
            // ClassifyPaper needs both dimensions. If either is missing, PageSize stays null.
            profile.Layout.PageSize = ClassifyPaper(widthMm, heightMm);
            profile.Layout.MarginsMm = new FormatMarginsProfile
            {
                Top = TwipsToMm(margin?.Top?.Value),
                Bottom = TwipsToMm(margin?.Bottom?.Value),
                Left = TwipsToMm(margin?.Left?.Value),
                Right = TwipsToMm(margin?.Right?.Value)
            };
            profile.Layout.HeaderDistanceMm = TwipsToMm(margin?.Header?.Value);
            profile.Layout.FooterDistanceMm = TwipsToMm(margin?.Footer?.Value);
            var columns = sectionProperties.GetFirstChild<Columns>();
            // No w:cols element means one column, which is Word's implicit layout.
            profile.Layout.Columns = columns == null ? 1 : ParseColumnCount(columns);
            var headerReferences = sectionProperties.Elements<HeaderReference>().ToList();
            var footerReferences = sectionProperties.Elements<FooterReference>().ToList();
            var settings = document.MainDocumentPart?.DocumentSettingsPart?.Settings;
            profile.Layout.HeaderFooter = new FormatHeaderFooterProfile
            {
                Enabled = headerReferences.Count > 0,
                FooterEnabled = footerReferences.Any(),
                DifferentOddEven = settings?.GetFirstChild<EvenAndOddHeaders>() != null,
                DifferentFirstPage = sectionProperties.GetFirstChild<TitlePage>() != null,
                EvenHeader = ReadHeaderText(document, headerReferences.FirstOrDefault(h => h.Type?.Value == HeaderFooterValues.Even)),
                OddHeader = ReadHeaderText(document, headerReferences.FirstOrDefault(h => h.Type?.Value == HeaderFooterValues.Default))
            };
            // The section evidence is stored with confidence 1 because it is read straight from
            // sectPr attributes.
            profile.Capabilities["apply_page_layout"] = "supported";
            profile.Capabilities["two_column_layout"] = profile.Layout.Columns > 1 ? "supported" : "not_applicable";
            profile.Evidence.Add(new FormatEvidence { Field = "layout", Source = "word/document.xml/sectPr", Method = "openxml-direct", Confidence = 1 });
        }
        else
        {
            profile.Unknowns.Add("未找到分节属性，页面尺寸、页边距和栏数未知。");
            profile.Capabilities["apply_page_layout"] = "unknown";
            profile.Capabilities["two_column_layout"] = "unknown";
        }

        // Explicit and document-defaults paragraph styles.
        var stylesPart = document.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        if (stylesPart != null)
        {
            // Collects the style ids that body paragraphs actually reference, ignoring case. The
            // loop below uses this set to drop unmapped styles the document never uses.
            var usedStyleIds = body.Descendants<Paragraph>()
                .Select(p => p.ParagraphProperties?.ParagraphStyleId?.Val?.Value)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The document defaults and theme fonts are read once before the loop. They fill in
            // any property a style leaves unset.
            var defaultRunProperties = stylesPart.DocDefaults?.RunPropertiesDefault?.RunPropertiesBaseStyle;
            var defaultFontSize = ParseDouble(defaultRunProperties?.FontSize?.Val?.Value);
            var defaultEastAsiaFont = defaultRunProperties?.RunFonts?.EastAsia?.Value;
            var defaultAsciiFont = defaultRunProperties?.RunFonts?.Ascii?.Value;
            var defaultSpacing = stylesPart.DocDefaults?.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle?.SpacingBetweenLines;
            var fontScheme = document.MainDocumentPart?.ThemePart?.Theme?.ThemeElements?.FontScheme;
            var majorEastAsiaFont = ResolveThemeEastAsia(fontScheme?.MajorFont);
            var minorEastAsiaFont = ResolveThemeEastAsia(fontScheme?.MinorFont);
            var majorLatinFont = fontScheme?.MajorFont?.LatinFont?.Typeface?.Value;
            var minorLatinFont = fontScheme?.MinorFont?.LatinFont?.Typeface?.Value;

            foreach (var style in stylesPart.Elements<Style>())
            {
                // A style with no type attribute is treated as a paragraph style. Only explicitly
                // typed character, table and numbering styles are skipped.
                if (style.Type != null && style.Type.Value != StyleValues.Paragraph) continue;
                var styleId = style.StyleId?.Value;
                if (string.IsNullOrWhiteSpace(styleId)) continue;
                var styleName = style.StyleName?.Val?.Value;
                var role = ResolveStyleRole(styleId, styleName);
                // An unmapped style ("wordStyle:" role) is kept only if the body uses it or its id
                // is Normal. Mapped roles are kept even when unused.
                if (role.StartsWith("wordStyle:", StringComparison.OrdinalIgnoreCase)
                    && !usedStyleIds.Contains(styleId)
                    && !styleId.Equals("Normal", StringComparison.OrdinalIgnoreCase))
                    continue;
                // When several styles map to the same role, the first one in styles.xml wins and
                // later ones are ignored.
                if (profile.Styles.ContainsKey(role)) continue;

                var style2 = style.StyleRunProperties;
                var pPr = style.StyleParagraphProperties;
                var sizeHalfPoints = ParseDouble(style2?.FontSize?.Val?.Value);
                var spacing = pPr?.SpacingBetweenLines;

                // If the style has its own rFonts, that element replaces the default one entirely.
                // It is not merged attribute by attribute.
                var runFonts = style2?.RunFonts ?? defaultRunProperties?.RunFonts;
                profile.Styles[role] = new FormatStyleProfile
                {
                    FontCn = ResolveThemeFont(runFonts, true, majorEastAsiaFont, minorEastAsiaFont, defaultEastAsiaFont),
                    FontLatin = ResolveThemeFont(runFonts, false, majorLatinFont, minorLatinFont, defaultAsciiFont),
                    SizePt = sizeHalfPoints == null ? defaultFontSize == null ? null : defaultFontSize.Value / 2 : sizeHalfPoints.Value / 2,
                    Bold = style2?.Bold == null ? null : style2.Bold.Val?.Value ?? true,
                    Italic = style2?.Italic == null ? null : style2.Italic.Val?.Value ?? true,
                    Alignment = ResolveAlignment(pPr?.Justification),
                    LineSpacingType = ResolveLineRule(spacing?.Line != null ? spacing : defaultSpacing),
                    LineSpacingValue = ResolveLineSpacing(spacing?.Line != null ? spacing : defaultSpacing),
                    SpaceBeforePt = TwipsStringToPt(spacing?.Before?.Value ?? defaultSpacing?.Before?.Value),
                    SpaceAfterPt = TwipsStringToPt(spacing?.After?.Value ?? defaultSpacing?.After?.Value),
                    PageBreakBefore = pPr?.PageBreakBefore == null ? null : pPr.PageBreakBefore.Val?.Value ?? true
                };
                // Style evidence gets confidence 0.85, lower than the layout evidence.
                profile.Evidence.Add(new FormatEvidence
                {
                    Field = $"styles.{role}",
                    Source = $"word/styles.xml#{styleId}",
                    Method = "openxml-direct-style-properties",
                    Confidence = 0.85
                });
            }

            profile.Capabilities["apply_styles"] = "supported";
            // The summary message lists only the roles that were mapped, leaving out the
            // "wordStyle:" entries.
            var mapped = profile.Styles.Keys.Where(k => !k.StartsWith("wordStyle:", StringComparison.OrdinalIgnoreCase)).ToList();
            profile.Unknowns.Add("DOCX 样式已提取并可直接应用；未映射的 Word 样式保留原样（已映射角色: " + string.Join(", ", mapped) + "）。");
        }
        else
        {
            profile.Capabilities["apply_styles"] = "unsupported";
            profile.Unknowns.Add("DOCX 未包含 styles.xml，无法提取段落样式。");
        }

        // TryAdd keeps any renumber_headings value already present. The three assignments after it
        // always overwrite their keys.
        profile.Capabilities.TryAdd("renumber_headings", "unknown");
        profile.Capabilities["format_numeric_citations"] = "supported";
        profile.Capabilities["assemble_regions"] = "supported";
        profile.Capabilities["build_toc"] = "supported";
        profile.Unknowns.Add("仅从 DOCX 样板无法可靠判断文档类型、区域语义、引用风格或学校特有材料；请审核并补充。");
        return profile;
    }

    // Map Chinese-university-thesis Word style names (e.g. "封面-标题(楷体四号,中文)", "1.2.2 标题3 ...")
    // to FormatProfile roles so that paragraph roles (cover/abstract/heading/body) receive correct formatting.
    private static string ResolveStyleRole(string styleId, string? styleName)
    {
        // Matching uses the trimmed style name when there is one and falls back to the style id.
        // The checks run in order and the first match wins, so the keyword-pair rules for specific
        // titles must stay ahead of the broader single-keyword rules below.
        var raw = string.IsNullOrWhiteSpace(styleName) ? styleId : styleName.Trim();
        var id = styleId.Trim();

        // Fine-grained known roles by keywords in the name/id.
        if (raw.Contains("参考文献") && raw.Contains("标题")) return "references_title";
        if (raw.Contains("致谢") && raw.Contains("标题")) return "acknowledgment_title";
        if (raw.Contains("附录") && raw.Contains("标题")) return "appendix_title";
        if (raw.Contains("摘要") && raw.Contains("标题")) return "abstract_title";
        if (raw.Contains("封面") && raw.Contains("标题")) return "cover_title";
        if (raw.Contains("封面") && (raw.Contains("信息") || raw.Contains("作者"))) return "cover_info";
        if (raw.Contains("封面") && raw.Contains("类型")) return "cover_type";

        // Heading levels: "三级标题" / "第2级标题" / "标题"
        var levelMatch = Regex.Match(raw, @"^(?:第?([一二三四五六七八九十1-9]+)级)?标题$");
        if (levelMatch.Success)
        {
            var levelRaw = levelMatch.Groups[1].Success ? levelMatch.Groups[1].Value : "";
            var level = ParseChineseLevel(levelRaw);
            if (level <= 0) return "title";
            return "heading" + level;
        }
        // Normal is matched against the id as well as the name, because built-in styles often
        // carry a localized name over the English id.
        if (id.Equals("Normal", StringComparison.OrdinalIgnoreCase) || raw.Equals("Normal", StringComparison.OrdinalIgnoreCase)
            || raw.Equals("Body Text", StringComparison.OrdinalIgnoreCase) || raw.Equals("正文", StringComparison.OrdinalIgnoreCase))
            return "body";
        if (id.Equals("Title", StringComparison.OrdinalIgnoreCase) || raw.Equals("Title", StringComparison.OrdinalIgnoreCase) || raw.Equals("标题", StringComparison.OrdinalIgnoreCase))
            return "title";
        if (id.Equals("Subtitle", StringComparison.OrdinalIgnoreCase) || raw.Equals("Subtitle", StringComparison.OrdinalIgnoreCase) || raw.Equals("副标题", StringComparison.OrdinalIgnoreCase))
            return "subtitle";
        if (raw.Contains("Author", StringComparison.OrdinalIgnoreCase) || raw.Contains("作者", StringComparison.OrdinalIgnoreCase))
            return "authors";
        if (raw.Contains("Abstract", StringComparison.OrdinalIgnoreCase) || raw.Contains("摘要", StringComparison.OrdinalIgnoreCase))
            return "abstract";
        if (raw.Contains("Keyword", StringComparison.OrdinalIgnoreCase) || raw.Contains("关键词", StringComparison.OrdinalIgnoreCase))
            return "keywords";
        if (raw.Contains("Reference", StringComparison.OrdinalIgnoreCase) || raw.Contains("Bibliography", StringComparison.OrdinalIgnoreCase) || raw.Contains("参考文献", StringComparison.OrdinalIgnoreCase))
            return "references";
        if (raw.Contains("Caption", StringComparison.OrdinalIgnoreCase) || raw.Contains("题注", StringComparison.OrdinalIgnoreCase))
            return "caption";
        // Built-in "Heading 1" / "Heading 2"
        if (id.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("标题", StringComparison.OrdinalIgnoreCase))
        {
            // When the id starts with "Heading", the digit is taken from the id; otherwise it
            // comes from the name. For example, id "Heading2" gives heading2. A name starting with
            // the heading word but with no digit 1–9 after it falls through to "wordStyle:".
            var embedded = Regex.Match(id.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ? id : raw, @"(?:Heading|标题)\s*([1-9])", RegexOptions.IgnoreCase);
            if (embedded.Success) return "heading" + embedded.Groups[1].Value;
        }
        // Any name not recognized above is kept as a "wordStyle:" role under its raw name.
        return "wordStyle:" + raw;
    }

    /// <summary>
    /// Returns 0 for empty or unrecognized text, and callers treat 0 as "no level". Arabic digits
    /// parse directly, so "12" gives 12. Only single Chinese numerals one to ten are mapped, so
    /// compound numerals such as "十二" give 0.
    /// </summary>
    private static int ParseChineseLevel(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        if (int.TryParse(text, out var digit)) return digit;
        return text switch
        {
            "一" => 1, "二" => 2, "三" => 3, "四" => 4, "五" => 5,
            "六" => 6, "七" => 7, "八" => 8, "九" => 9, "十" => 10,
            _ => 0
        };
    }

    /// <summary>
    /// Prefers the theme's East Asian typeface. If that is empty, it uses the supplemental font for
    /// the "Hans" script, and returns null if neither exists.
    /// </summary>
    private static string? ResolveThemeEastAsia(DocumentFormat.OpenXml.Drawing.FontCollectionType? font)
    {
        var typeface = font?.EastAsianFont?.Typeface?.Value;
        if (!string.IsNullOrWhiteSpace(typeface)) return typeface;
        return font?.Elements<DocumentFormat.OpenXml.Drawing.SupplementalFont>()
            .FirstOrDefault(f => string.Equals(f.Script?.Value, "Hans", StringComparison.OrdinalIgnoreCase))
            ?.Typeface?.Value;
    }

    /// <summary>
    /// Resolves in this order: an explicit font name, then the major or minor theme font named by
    /// the theme attribute, then the fallback, which callers set to the document-default explicit
    /// font. For example, asciiTheme="minorHAnsi" with no ascii name returns the theme's minor
    /// Latin typeface, or the fallback if the theme has none.
    /// </summary>
    private static string? ResolveThemeFont(RunFonts? fonts, bool isEastAsia, string? major, string? minor, string? fallback)
    {
        var explicitFont = isEastAsia ? fonts?.EastAsia?.Value : fonts?.Ascii?.Value;
        if (!string.IsNullOrWhiteSpace(explicitFont)) return explicitFont;
        var theme = isEastAsia ? fonts?.EastAsiaTheme?.Value : fonts?.AsciiTheme?.Value;
        if (theme == ThemeFontValues.MajorEastAsia || theme == ThemeFontValues.MajorHighAnsi || theme == ThemeFontValues.MajorBidi)
            return major ?? fallback;
        if (theme == ThemeFontValues.MinorEastAsia || theme == ThemeFontValues.MinorHighAnsi || theme == ThemeFontValues.MinorBidi)
            return minor ?? fallback;
        return fallback;
    }

    /// <summary>
    /// Maps the common justification values to fixed lowercase names. Any other value falls back to
    /// its enum text in lowercase.
    /// </summary>
    private static string? ResolveAlignment(Justification? justification)
    {
        var value = justification?.Val?.Value;
        if (value == null) return null;
        if (value == JustificationValues.Both) return "justify";
        if (value == JustificationValues.Center) return "center";
        if (value == JustificationValues.Right) return "right";
        if (value == JustificationValues.Left) return "left";
        if (value == JustificationValues.Distribute) return "distribute";
        return value.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Explicit w:col children take precedence when there are more than one. Otherwise w:num is
    /// used if it is positive, and anything else counts as a single column.
    /// </summary>
    private static int ParseColumnCount(Columns columns)
    {
        var directColumnCount = columns.ChildElements.Count(e => e.LocalName == "col");
        if (directColumnCount > 1) return directColumnCount;
        var numberedColumnCount = columns.ColumnCount?.Value;
        return numberedColumnCount is > 0 ? numberedColumnCount.Value : 1;
    }

    /// <summary>
    /// Joins the text runs of every paragraph in the header with no separator and trims the result.
    /// A missing reference, part or text returns null.
    /// </summary>
    private static string? ReadHeaderText(WordprocessingDocument document, HeaderReference? reference)
    {
        var id = reference?.Id?.Value;
        if (id == null) return null;
        var header = document.MainDocumentPart?.GetPartById(id) as HeaderPart;
        var text = header?.Header?.Descendants<Text>().Select(t => t.Text).Aggregate("", (a, b) => a + b).Trim();
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }

    /// <summary>
    /// A twip is 1/1440 inch, so millimetres = twips × 25.4 / 1440. For example, 11906 × 25.4 /
    /// 1440 ≈ 210.0 mm, which is the A4 width.
    /// </summary>
    private static double? TwipsToMm(uint? twips) => twips == null ? null : twips.Value * 25.4 / 1440.0;
    private static double? TwipsToMm(int? twips) => twips == null ? null : twips.Value * 25.4 / 1440.0;
    /// <summary>
    /// Spacing before and after is stored in twentieths of a point. For example, "312" becomes 15.6
    /// pt. Text that can't be parsed gives null.
    /// </summary>
    private static double? TwipsStringToPt(string? value)
    {
        var dxa = ParseDouble(value);
        return dxa == null ? null : dxa.Value / 20.0;
    }

    /// <summary>
    /// Word's "auto" rule means a multiple of single spacing, so it is reported as Multiple. With
    /// no rule at all the result is null, even if w:line is set.
    /// </summary>
    private static string? ResolveLineRule(SpacingBetweenLines? spacing)
    {
        var rule = spacing?.LineRule?.Value;
        if (rule == null) return null;
        if (rule == LineSpacingRuleValues.Auto) return "Multiple";
        if (rule == LineSpacingRuleValues.Exact) return "Exact";
        if (rule == LineSpacingRuleValues.AtLeast) return "AtLeast";
        return null;
    }

    /// <summary>
    /// The value's unit depends on the rule. With auto, w:line is in 240ths of a line, so 360 gives
    /// 1.5. With exact or atLeast it is in twips, so 400 gives 20 pt.
    /// </summary>
    private static double? ResolveLineSpacing(SpacingBetweenLines? spacing)
    {
        var value = ParseDouble(spacing?.Line?.Value);
        if (value == null) return null;
        if (spacing?.LineRule?.Value == LineSpacingRuleValues.Auto) return value.Value / 240.0;
        if (spacing?.LineRule?.Value == LineSpacingRuleValues.Exact || spacing?.LineRule?.Value == LineSpacingRuleValues.AtLeast)
            return value.Value / 20.0;
        return null;
    }

    /// <summary>
    /// Uses the invariant culture, so "12.5" parses the same on any system locale. Null or
    /// unparseable text gives null.
    /// </summary>
    private static double? ParseDouble(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : null;

    private static string? ClassifyPaper(double? widthMm, double? heightMm)
    {
        if (widthMm == null || heightMm == null) return null;
        // Comparing the short and long sides makes the match independent of orientation, so
        // landscape A4 is still A4. Each side may be up to 3 mm off the nominal size.
        var shortSide = Math.Min(widthMm.Value, heightMm.Value);
        var longSide = Math.Max(widthMm.Value, heightMm.Value);
        if (Math.Abs(shortSide - 210) < 3 && Math.Abs(longSide - 297) < 3) return "A4";
        if (Math.Abs(shortSide - 176) < 3 && Math.Abs(longSide - 250) < 3) return "B5";
        // Unrecognized sizes keep the original width × height order with at most one decimal, for
        // example "custom:215.9x279.4mm".
        return $"custom:{widthMm.Value:0.#}x{heightMm.Value:0.#}mm";
    }

    private static string MakeId(string value)
    {
        // Lowercases the name, replaces every non-letter, non-digit character with a hyphen, then
        // trims hyphens from both ends. For example, "My Thesis v2" becomes "my-thesis-v2". CJK
        // characters count as letters and are kept. A name made only of symbols falls back to the
        // fixed id.
        var safe = new string(value.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return string.IsNullOrWhiteSpace(safe) ? "user-docx-template" : safe;
    }

    private static string? EmptyToNull(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
