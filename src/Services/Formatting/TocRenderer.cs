/*
 * Builds a Word table of contents as a live TOC field in a copy of a DOCX and reports what it did.
 * Apply copies the input and opens the copy. It looks for an existing contents heading using the
 * profile's patterns. If that heading already has a TOC field it keeps it; otherwise it strips
 * static entry lines and inserts a fresh field. With no heading, a title, the field and a page
 * break go before the detected body start, or near the end of the body. Heading levels come only
 * from paragraph style ids. A page break after the contents is ensured before field updating is
 * requested and the document is saved.
 */
using System.IO;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>目录 Field Code 渲染；严禁生成静态条目。</summary>
public static class TocRenderer
{
    public sealed class Result
    {
        public bool Inserted { get; set; }

        public bool Updated { get; set; }

        /// <summary>
        /// Counts paragraphs styled as heading levels 1–3 from the body start onward, whatever
        /// TocDepth the profile sets.
        /// </summary>
        public int ExpectedEntries { get; set; }

        public List<string> Warnings { get; set; } = new();
    }

    /// <summary>
    /// Every edit goes to the copy. File.Copy without overwrite throws if outputPath already
    /// exists.
    /// </summary>
    public static Result Apply(string inputPath, string outputPath, FormatProfile profile)
    {
        // Full paths are compared case-insensitively, so "a.docx" and "A.DOCX" in the same folder
        // count as the same file.
        if (string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("输出路径不能覆盖输入文件。");

        File.Copy(inputPath, outputPath, overwrite: false);
        var result = new Result();
        using var document = WordprocessingDocument.Open(outputPath, true);
        var body = document.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("DOCX 不包含有效正文。");
        // This is a snapshot of top-level body paragraphs only, so paragraphs inside tables are
        // never examined. Later removals from the document do not shrink this list.
        var paragraphs = body.Elements<Paragraph>().ToList();
        var tocPatterns = BuildTocPatterns(profile);
        var bodyStart = FindBodyStart(paragraphs, profile);
        // A bodyStart of -1 means no body was found, so every paragraph is counted.
        result.ExpectedEntries = paragraphs.Skip(bodyStart >= 0 ? bodyStart : 0)
            .Count(p => { var l = ResolveHeadingLevel(p); return l >= 1 && l <= 3; });
        var heading = paragraphs.FirstOrDefault(p => tocPatterns.Any(r => r.IsMatch(ReadText(p))));
        if (heading != null)
        {
            var index = paragraphs.IndexOf(heading);
            // The field is searched in the heading itself first, then in the following paragraphs
            // up to the next heading-styled one.
            var field = HasTocField(heading)
                ? heading
                : (paragraphs.Skip(index + 1).TakeWhile(p => !IsHeading(p)).FirstOrDefault(HasTocField));
            if (field != null)
            {
                result.Updated = true;
                result.Warnings.Add("目录已存在 TOC 域，已标记为打开时更新。");
            }
            else
            {
                // Static entries are removed first so the new field sits directly after the
                // heading.
                RemoveStaticEntries(paragraphs, heading);
                field = BuildField(profile.Numbering.TocDepth);
                heading.InsertAfterSelf(field);
                result.Inserted = true;
            }
            // When the field is inside the heading paragraph, the search for a break starts from
            // the heading.
            EnsurePageBreakAfter(field);
        }
        else
        {
            var title = BuildTitle(profile);
            var field = BuildField(profile.Numbering.TocDepth);
            var pageBreak = new Paragraph(new Run(new Break { Type = BreakValues.Page }));
            // Each InsertBeforeSelf lands just before the body-start paragraph, so the final order
            // is title, field, page break.
            if (bodyStart >= 0 && bodyStart < paragraphs.Count)
            {
                paragraphs[bodyStart].InsertBeforeSelf(title);
                paragraphs[bodyStart].InsertBeforeSelf(field);
                paragraphs[bodyStart].InsertBeforeSelf(pageBreak);
            }
            else
            {
                // Inserting before the last SectionProperties keeps it as the body's final child.
                var sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
                if (sectionProperties != null)
                {
                    sectionProperties.InsertBeforeSelf(title);
                    sectionProperties.InsertBeforeSelf(field);
                    sectionProperties.InsertBeforeSelf(pageBreak);
                }
                else
                {
                    body.AppendChild(title);
                    body.AppendChild(field);
                    body.AppendChild(pageBreak);
                }

                result.Warnings.Add("未定位到正文起始标题，目录已追加到文末；请在 Word 中移动到正确位置。");
            }

            result.Inserted = true;
        }

        if (result.ExpectedEntries == 0)
            result.Warnings.Add("未发现 Heading 1–3 标题；目录域可能为空，请先应用标题样式。");
        WordDocumentOperationService.MarkUpdateFields(document);
        document.MainDocumentPart!.Document!.Save();
        return result;
    }

    private static List<Regex> BuildTocPatterns(FormatProfile profile)
    {
        var patterns = profile.Regions
            .Where(r => r.Role.Equals("tableOfContents", StringComparison.OrdinalIgnoreCase) || r.Role.Equals("toc", StringComparison.OrdinalIgnoreCase))
            .SelectMany(r => r.Patterns)
            .Select(ToRegex)
            .Where(r => r != null)
            .Cast<Regex>()
            .ToList();
        // The fallback accepts a whole line reading "目录" (spaces allowed between the characters),
        // "Contents" or "Table of Contents".
        if (patterns.Count == 0) patterns.Add(new Regex(@"^\s*(目\s*录|Contents|Table\s+of\s+Contents)\s*$", RegexOptions.IgnoreCase));
        return patterns;
    }

    private static Regex? ToRegex(string raw)
    {
        // Invalid regex text yields null, and the callers filter that out, so a bad profile
        // pattern is ignored.
        try { return new Regex(raw, RegexOptions.IgnoreCase | RegexOptions.Compiled); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Runs two passes. The first returns the first paragraph whose text matches a body pattern;
    /// the defaults catch "第1章"/"第三节" and "1 Introduction". The second returns the first Heading 1
    /// whose text does not open with a front- or back-matter word. Returns -1 if neither pass finds
    /// one.
    /// </summary>
    private static int FindBodyStart(List<Paragraph> paragraphs, FormatProfile profile)
    {
        var bodyPatterns = profile.Regions
            .Where(r => r.Role.Equals("body", StringComparison.OrdinalIgnoreCase)
                        || r.Role.Equals("introduction", StringComparison.OrdinalIgnoreCase)
                        || r.Role.Equals("conclusion", StringComparison.OrdinalIgnoreCase))
            .SelectMany(r => r.Patterns)
            .Select(ToRegex)
            .Where(r => r != null).Cast<Regex>().ToList();
        if (bodyPatterns.Count == 0)
        {
            bodyPatterns.Add(new Regex(@"^第\s*[一二三四五六七八九十百\d]+\s*[章节]", RegexOptions.IgnoreCase));
            bodyPatterns.Add(new Regex(@"^\d+\s+\S+"));
        }
        for (var i = 0; i < paragraphs.Count; i++)
        {
            var text = ReadText(paragraphs[i]);
            if (bodyPatterns.Any(r => r.IsMatch(text))) return i;
        }

        for (var i = 0; i < paragraphs.Count; i++)
        {
            var level = ResolveHeadingLevel(paragraphs[i]);
            var text = ReadText(paragraphs[i]);
            if (level == 1 && !Regex.IsMatch(text, @"^(摘\s*要|Abstract|关键词|Key\s*words?|参考文献|References?|致\s*谢|Acknowledge?ments?|附\s*录|Appendix|目\s*录|Contents)", RegexOptions.IgnoreCase))
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Each FieldCode element is checked on its own, so an instruction split across runs is found
    /// only if a piece begins with "TOC".
    /// </summary>
    private static bool HasTocField(Paragraph paragraph) =>
        paragraph.Descendants<FieldCode>().Any(fc => fc.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// Deletes consecutive entry paragraphs after the heading and stops at the first heading or
    /// non-entry line; a blank line ends the removal.
    /// </summary>
    private static void RemoveStaticEntries(List<Paragraph> paragraphs, Paragraph heading)
    {
        var index = paragraphs.IndexOf(heading);
        for (var i = index + 1; i < paragraphs.Count; i++)
        {
            var paragraph = paragraphs[i];
            if (IsHeading(paragraph) || !IsTocEntry(paragraph)) break;
            paragraph.Remove();
        }
    }

    private static bool IsTocEntry(Paragraph paragraph)
    {
        var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (!string.IsNullOrWhiteSpace(style) && Regex.IsMatch(style, @"^TOC\d*$", RegexOptions.IgnoreCase)) return true;
        // Needs three or more leader characters (dot, full-width dot, ellipsis or tab) before a
        // trailing page number of up to six digits or Roman letters, e.g. "1 Introduction......12"
        // or "Preface....iv".
        return Regex.IsMatch(ReadText(paragraph), @"[.．…\t]{3,}\s*[\dIVXLCivxlc]{1,6}\s*$");
    }

    private static void EnsurePageBreakAfter(Paragraph tocHeading)
    {
        var next = tocHeading.NextSibling<Paragraph>();
        // The walk skips blank lines, entry lines and field paragraphs to reach the first real
        // content paragraph. NextSibling<Paragraph> steps over non-paragraph siblings such as
        // tables.
        while (next != null && !HasPageBreak(next) && (string.IsNullOrWhiteSpace(ReadText(next)) || IsTocEntry(next) || HasTocField(next)))
            next = next.NextSibling<Paragraph>();
        // An existing page break paragraph already separates the contents from what follows.
        if (next != null && HasPageBreak(next)) return;
        // If nothing follows, the break paragraph goes directly after the starting paragraph,
        // ahead of any trailing blanks.
        if (next == null)
        {
            tocHeading.InsertAfterSelf(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
            return;
        }
        // The ??= operators keep existing paragraph properties and any page-break-before already
        // present.
        next.ParagraphProperties ??= new ParagraphProperties();
        next.ParagraphProperties.PageBreakBefore ??= new PageBreakBefore();
    }

    private static bool HasPageBreak(Paragraph paragraph) =>
        paragraph.Descendants<Break>().Any(b => b.Type != null && b.Type.Value == BreakValues.Page);

    private static Paragraph BuildTitle(FormatProfile profile)
    {
        // Style names are tried in order; when none is found, the fallbacks are 黑体, Times New
        // Roman, 16 pt and bold.
        var style = FindStyle(profile, "toc_title", "title", "heading1");
        var fontCn = style?.FontCn ?? "黑体";
        var fontLatin = style?.FontLatin ?? "Times New Roman";
        var size = style?.SizePt ?? 16;
        var bold = style?.Bold ?? true;
        var runProperties = new RunProperties(
            new RunFonts { EastAsia = fontCn, Ascii = fontLatin, HighAnsi = fontLatin },
            new FontSize { Val = ((int)(size * 2)).ToString() });
        if (bold) runProperties.AppendChild(new Bold());
        var paragraphProperties = new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { After = "200" });
        return new Paragraph(paragraphProperties,
            new Run(runProperties, new Text("目  录") { Space = SpaceProcessingModeValues.Preserve }));
    }

    private static Paragraph BuildField(int depth)
    {
        var begin = new Run(new FieldChar { FieldCharType = FieldCharValues.Begin, Dirty = true });
        var instruction = new Run(new FieldCode($" TOC \\o \"1-{Math.Clamp(depth, 1, 9)}\" \\h \\z \\u ") { Space = SpaceProcessingModeValues.Preserve });
        var separate = new Run(new FieldChar { FieldCharType = FieldCharValues.Separate });
        // This cached result text is what shows until Word refreshes the field; Dirty on the begin
        // run asks for that refresh.
        var cached = new Run(new Text("更新目录") { Space = SpaceProcessingModeValues.Preserve });
        var end = new Run(new FieldChar { FieldCharType = FieldCharValues.End });
        return new Paragraph(begin, instruction, separate, cached, end);
    }

    /// <summary>
    /// For each name, an exact key is tried and then a case-insensitive scan. The first name that
    /// matches wins.
    /// </summary>
    private static FormatStyleProfile? FindStyle(FormatProfile profile, params string[] names)
    {
        foreach (var name in names)
        {
            if (profile.Styles.TryGetValue(name, out var style)) return style;
            var keyValue = profile.Styles.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase));
            if (keyValue.Value != null) return keyValue.Value;
        }

        return null;
    }

    private static bool IsHeading(Paragraph paragraph) => ResolveHeadingLevel(paragraph) > 0;

    private static int ResolveHeadingLevel(Paragraph paragraph)
    {
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (string.IsNullOrWhiteSpace(styleId)) return 0;
        // The match can occur anywhere in the id and takes a single digit: "Heading2" gives 2, "标题
        // 1" gives 1, "MyHeading3" gives 3, and "Heading10" gives 1.
        var match = Regex.Match(styleId, @"(?:Heading|标题)\s*([1-9])", RegexOptions.IgnoreCase);
        return match.Success ? int.Parse(match.Groups[1].Value) : 0;
    }

    /// <summary>
    /// Only Text elements are joined, so field instruction text (FieldCode) never contributes to
    /// the matched text.
    /// </summary>
    private static string ReadText(Paragraph paragraph) => string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)).Trim();
}
