/*
 * Rewrites numeric in-text citations in a DOCX so that references are numbered by first
 * appearance, then renumbers and reorders the reference list to match. Apply copies the input to
 * the output path and edits only the copy. The marks, the reference heading index and the entry
 * list come from WordCitationParser's analysis of the input. BuildNumberMap turns that analysis
 * into an old-to-new number map, which ReplaceMarkers uses on body paragraphs up to and including
 * the heading and UpdateReferences uses on the entries after it. MarkerSettings formats the
 * rewritten markers from the profile's citation options.
 */
using System.IO;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Formatting;

public static class NumericCitationRenderer
{
    /// <summary>
    /// Accepts ASCII and full-width brackets, which need not pair. The inner part must start with a
    /// digit. Adjacent markers such as [1][2][3] form one match, one group-1 capture each.
    /// </summary>
    private static readonly Regex CiteMarkerRe = new(@"(?:[\[\(（【]\s*(\d[\d,，、\-–—~～\s]*)\s*[\]\)）】])+", RegexOptions.Compiled);
    /// <summary>
    /// Group 2 is the entry's number of one to three digits. Groups 1 and 3 take an optional
    /// opening bracket and any closing brackets, periods, spaces or 、 after it, and only group 2 is
    /// read.
    /// </summary>
    private static readonly Regex RefPrefixRe = new(@"^\s*([\[\(（【]?)(\d{1,3})([\]\)）】\.\s、]*)", RegexOptions.Compiled);

    /// <summary>
    /// InTextChanged counts paragraphs, not markers, whose marker text changed. ReferenceChanged
    /// counts entries whose leading number was rewritten. Reordered counts every entry moved during
    /// reordering, including entries that end up where they started.
    /// </summary>
    public sealed class Result
    {
        public int InTextChanged { get; set; }
        public int ReferenceChanged { get; set; }
        public int Reordered { get; set; }
        public List<string> Warnings { get; set; } = new();
    }

    public static Result Apply(string inputPath, string outputPath, FormatProfile profile)
    {
        // The comparison ignores case, so paths that differ only in letter case are also refused
        // and the input is never edited in place.
        if (string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("输出路径不能覆盖输入文件。");
        }

        var citations = profile.Citations ?? new FormatCitationProfile();
        // Any Ordering value containing "author" is rejected before any file is written.
        if (!string.IsNullOrWhiteSpace(citations.Ordering) && citations.Ordering.Contains("author", StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException("当前只支持按出现顺序重编号；作者顺序需要参考文献著录重排，尚未实现。");
        }

        var analysis = WordCitationParser.Parse(inputPath);
        var result = new Result();
        if (analysis.InTextMarks.Count == 0)
        {
            result.Warnings.Add("未检测到数字型正文引用标注，未修改引用。");
            // Overwrite is false here and below, so an existing output file makes File.Copy throw.
            File.Copy(inputPath, outputPath, false);
            return result;
        }

        // Marks with no number (RefNumber 0 or less) are dropped, and the rest are sorted into
        // reading order so that the first-cited reference gets 1.
        var numberMap = BuildNumberMap(
            analysis.InTextMarks.Where(m => m.RefNumber > 0).OrderBy(m => m.ParagraphIndex).ThenBy(m => m.Position).ToList(),
            analysis.RefList);
        if (numberMap.Count == 0)
        {
            result.Warnings.Add("未能建立引用编号映射，未修改引用。");
            File.Copy(inputPath, outputPath, false);
            return result;
        }

        File.Copy(inputPath, outputPath, false);
        using var document = WordprocessingDocument.Open(outputPath, true);
        var body = document.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("DOCX 不包含有效正文。");
        // Only direct children of the body are visited, so paragraphs inside tables are not
        // renumbered.
        var allParagraphs = body.Elements<W.Paragraph>().ToList();
        int refSectionStart = analysis.RefSectionStartIndex;
        var settings = new MarkerSettings(citations);

        for (int i = 0; i < allParagraphs.Count; i++)
        {
            // The heading paragraph itself (i == refSectionStart) is still processed. A
            // refSectionStart below zero means no heading was found, so every paragraph is
            // processed.
            if (refSectionStart >= 0 && i > refSectionStart) break;
            var paragraph = allParagraphs[i];
            // The rebuild in ReplaceMarkers would drop fields, drawings, note references, tabs and
            // breaks, and would repeat text held outside direct runs (hyperlinks, tracked changes),
            // so paragraphs containing any of these are left untouched.
            if (HasUnsafeContent(paragraph))
            {
                // The warning is raised only when a marker is likely present, ignoring text that
                // DocTypeMarkRe accepts.
                if (ContainsCitation(paragraph.InnerText))
                {
                    result.Warnings.Add($"段落 {i} 含域/图片/脚注/制表符/超链接/修订，未改写正文引用。");
                }
                continue;
            }
            if (ReplaceMarkers(paragraph, numberMap, settings))
            {
                result.InTextChanged++;
            }
        }

        if (refSectionStart >= 0)
        {
            UpdateReferences(body, allParagraphs, analysis, numberMap, result);
        }

        document.MainDocumentPart!.Document!.Save();
        return result;
    }

    /// <summary>
    /// References cited earliest get the lowest new numbers, and references never cited follow in
    /// ascending old order. Example: marks citing 3, 1, 3, 2 with entries 1 to 5 give 3→1, 1→2,
    /// 2→3, 4→4, 5→5.
    /// </summary>
    private static Dictionary<int, int> BuildNumberMap(IReadOnlyList<InTextCitationMark> orderedMarks, IReadOnlyList<RefListItem> references)
    {
        var map = new Dictionary<int, int>();
        int next = 1;
        foreach (var mark in orderedMarks)
        {
            if (!map.ContainsKey(mark.RefNumber)) map[mark.RefNumber] = next++;
        }
        foreach (var number in references.Select(r => r.Number).Where(n => n > 0).Distinct().OrderBy(n => n))
        {
            if (!map.ContainsKey(number)) map[number] = next++;
        }
        return map;
    }

    private static bool ReplaceMarkers(W.Paragraph paragraph, IReadOnlyDictionary<int, int> map, MarkerSettings settings)
    {
        string text = paragraph.InnerText;
        var matches = CiteMarkerRe.Matches(text);
        if (matches.Count == 0) return false;

        // The first run that has properties supplies the formatting for every rebuilt run, so the
        // formatting of other runs is not kept.
        var baseline = paragraph.Elements<W.Run>().Select(r => r.Elements<W.RunProperties>().FirstOrDefault()).FirstOrDefault(rp => rp != null);
        // Removing only the direct runs loses no text, because HasUnsafeContent has checked that
        // their text equals the paragraph's InnerText. Non-run children such as bookmarks stay,
        // and the new runs are appended after them.
        foreach (var run in paragraph.Elements<W.Run>().ToList()) run.Remove();

        int pos = 0;
        bool changed = false;
        foreach (Match match in matches)
        {
            if (match.Index > pos) AppendRun(paragraph, text[pos..match.Index], false, baseline);
            string raw = match.Value;
            // Each adjacent bracket contributes one capture, so [1][2][3] is read as "1,2,3" and
            // rewritten as one marker, for example [1-3].
            var found = ParseNumbers(string.Join(",", match.Groups[1].Captures.Select(c => c.Value)));
            // Matches accepted by DocTypeMarkRe are copied unchanged rather than renumbered, and so
            // is what WordCitationParser reads as no citation: a label opening the paragraph such as
            // "（1）", a volume and issue such as "22(5):", and numbers above 999 such as a year.
            if (WordCitationParser.DocTypeMarkRe.IsMatch(raw) || WordCitationParser.IsLabelOrVolumeIssue(text, match)
                || found.Count == 0 || found.Any(n => n > 999))
            {
                AppendRun(paragraph, raw, false, baseline);
                pos = match.Index + match.Length;
                continue;
            }
            // Numbers missing from the map keep their old value.
            var numbers = found.Select(n => map.TryGetValue(n, out int mapped) ? mapped : n).ToList();
            string replacement = settings.Format(numbers);
            AppendRun(paragraph, replacement, settings.Superscript, baseline);
            // The runs are rebuilt even when nothing differs; the return value reports only
            // whether any marker text changed.
            changed = changed || replacement != raw;
            pos = match.Index + match.Length;
        }
        if (pos < text.Length) AppendRun(paragraph, text[pos..], false, baseline);
        return changed;
    }

    private static void UpdateReferences(W.Body body, List<W.Paragraph> allParagraphs, WordDocumentAnalysis analysis, IReadOnlyDictionary<int, int> map, Result result)
    {
        // The entries end where the parser's list ends, before a heading such as 致谢 or 附录.
        var candidates = allParagraphs.Skip(analysis.RefSectionStartIndex + 1)
            .Where(p => !string.IsNullOrWhiteSpace(p.InnerText))
            .Take(analysis.RefList.Count)
            .ToList();
        if (candidates.Count == 0)
        {
            result.Warnings.Add("找到参考文献标题，但没有可重排的参考文献条目。");
            return;
        }

        var pairs = new List<(W.Paragraph Paragraph, int OldNumber, int NewNumber)>();
        // When the counts agree, candidates are paired with parsed entries by position, and an
        // entry parsed with no number (0 or less) gets no pair.
        if (candidates.Count == analysis.RefList.Count)
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                int old = analysis.RefList[i].Number;
                if (old > 0) pairs.Add((candidates[i], old, map.GetValueOrDefault(old, old)));
            }
        }
        else
        {
            result.Warnings.Add($"参考文献段落数 {candidates.Count} 与解析条目数 {analysis.RefList.Count} 不一致，只改编号不重排。");
            foreach (var paragraph in candidates)
            {
                // Here each paragraph's own leading number is read instead, and paragraphs whose
                // number is not in the map are skipped.
                var match = RefPrefixRe.Match(paragraph.InnerText);
                if (!match.Success) continue;
                int old = int.Parse(match.Groups[2].Value);
                if (map.TryGetValue(old, out int mapped)) pairs.Add((paragraph, old, mapped));
            }
        }

        foreach (var pair in pairs)
        {
            if (ReplaceLeadingNumber(pair.Paragraph, pair.OldNumber, pair.NewNumber)) result.ReferenceChanged++;
        }

        // Reordering needs every candidate paired and all new numbers distinct; otherwise entries
        // keep their order and only their numbers change.
        if (pairs.Count == candidates.Count && pairs.Select(p => p.NewNumber).Distinct().Count() == pairs.Count)
        {
            // The sorted entries are reinserted after the element just before the first entry.
            // Blank paragraphs between entries are not moved, so they end up after the sorted
            // block.
            var anchor = pairs[0].Paragraph.PreviousSibling();
            if (anchor == null)
            {
                result.Warnings.Add("无法定位参考文献重排锚点，未重排条目顺序。");
                return;
            }
            foreach (var pair in pairs.OrderBy(p => p.NewNumber))
            {
                pair.Paragraph.Remove();
                anchor.InsertAfterSelf(pair.Paragraph);
                anchor = pair.Paragraph;
                result.Reordered++;
            }
        }
        else if (candidates.Count == analysis.RefList.Count)
        {
            result.Warnings.Add("参考文献编号存在重复/缺失，未重排条目顺序。");
        }
    }

    private static bool ReplaceLeadingNumber(W.Paragraph paragraph, int oldNumber, int newNumber)
    {
        if (oldNumber == newNumber) return false;
        // Only the first occurrence of the old digits in the first Text node that contains them is
        // edited. If the number is split across Text nodes, no node contains it and false is
        // returned.
        var match = RefPrefixRe.Match(paragraph.InnerText);
        if (!match.Success) return false;
        string old = match.Groups[2].Value;
        foreach (var text in paragraph.Descendants<W.Text>())
        {
            int idx = text.Text.IndexOf(old, StringComparison.Ordinal);
            if (idx < 0) continue;
            text.Text = text.Text[..idx] + newNumber + text.Text[(idx + old.Length)..];
            // Preserve keeps leading or trailing spaces in the edited text.
            text.Space = SpaceProcessingModeValues.Preserve;
            return true;
        }
        return false;
    }

    private static List<int> ParseNumbers(string inner)
    {
        var numbers = new List<int>();
        // Only ASCII spaces are stripped, and int.TryParse tolerates other leading or trailing
        // whitespace.
        foreach (string part in inner.Replace(" ", "").Split(new[] { ',', '，', '、' }))
        {
            var range = Regex.Match(part, @"^(\d+)[\-–—~～](\d+)$");
            if (range.Success)
            {
                int start = int.Parse(range.Groups[1].Value), end = int.Parse(range.Groups[2].Value);
                // A range expands to at most 51 numbers, and a reversed range such as 5-3 adds
                // none. For example, "1-3,5" gives 1, 2, 3, 5. A digit run too large for int makes
                // int.Parse throw.
                for (int n = start; n <= Math.Min(end, start + 50); n++) numbers.Add(n);
            }
            else if (int.TryParse(part, out int n))
            {
                numbers.Add(n);
            }
        }
        return numbers.Distinct().ToList();
    }

    private sealed class MarkerSettings
    {
        private readonly string _left, _right;
        private readonly bool _compress;
        private readonly string _connector;
        public bool Superscript { get; }

        public MarkerSettings(FormatCitationProfile citations)
        {
            // A missing MarkerStyle means superscript, and so does any value containing "super" in
            // any letter case. Unknown bracket names fall back to square brackets.
            Superscript = (citations.MarkerStyle ?? "superscript").Contains("super", StringComparison.OrdinalIgnoreCase);
            (_left, _right) = (citations.Brackets ?? "square").ToLowerInvariant() switch
            {
                "round" => ("(", ")"),
                "chineseangle" => ("【", "】"),
                "none" => ("", ""),
                _ => ("[", "]"),
            };
            // Compression is on and the connector is "-" unless the profile sets them.
            _compress = citations.CompressConsecutive ?? true;
            _connector = citations.ConsecutiveConnector ?? "-";
        }

        public string Format(IReadOnlyList<int> numbers)
        {
            // An empty list still yields the bare brackets, for example "[]".
            if (numbers.Count == 0) return $"{_left}{_right}";
            var sorted = numbers.Distinct().OrderBy(n => n).ToList();
            if (!_compress || sorted.Count <= 1) return _left + string.Join(",", sorted) + _right;
            var parts = new List<string>();
            for (int i = 0; i < sorted.Count; i++)
            {
                int start = sorted[i], end = start;
                while (i + 1 < sorted.Count && sorted[i + 1] == end + 1) end = sorted[++i];
                // Runs of three or more consecutive numbers collapse to start, connector, end,
                // while a run of two stays as two numbers. Example: 1,2,3,5,6,9 gives [1-3,5,6,9].
                parts.Add(end - start >= 2 ? $"{start}{_connector}{end}" : start == end ? $"{start}" : $"{start},{end}");
            }
            return _left + string.Join(",", parts) + _right;
        }
    }

    /// <summary>
    /// The last test catches text held outside direct runs, such as in hyperlinks or revision
    /// elements, because that text appears in InnerText but not in the runs' own text.
    /// </summary>
    private static bool HasUnsafeContent(W.Paragraph paragraph) =>
        paragraph.Descendants<W.FieldCode>().Any() ||
        paragraph.Descendants<W.Drawing>().Any() ||
        paragraph.Descendants<W.FootnoteReference>().Any() ||
        paragraph.Descendants<W.EndnoteReference>().Any() ||
        paragraph.Descendants<W.TabChar>().Any() ||
        paragraph.Descendants<W.Break>().Any() ||
        paragraph.InnerText != string.Concat(paragraph.Elements<W.Run>().Select(r => r.InnerText));

    /// <summary>
    /// Used only to decide whether a skipped paragraph deserves a warning.
    /// </summary>
    private static bool ContainsCitation(string text) => CiteMarkerRe.IsMatch(text) && !WordCitationParser.DocTypeMarkRe.IsMatch(text);

    private static void AppendRun(W.Paragraph paragraph, string text, bool superscript, W.RunProperties? baseline)
    {
        var run = new W.Run();
        // Cloned properties go into an empty run and so come first, as run properties must; with
        // no baseline, new properties are prepended for the same reason.
        if (baseline != null) run.AppendChild(baseline.CloneNode(true));
        if (superscript)
        {
            var rp = run.Elements<W.RunProperties>().FirstOrDefault();
            if (rp == null) { rp = new W.RunProperties(); run.PrependChild(rp); }
            // Any vertical alignment from the baseline is removed first, so the run holds only
            // one.
            rp.Elements<W.VerticalTextAlignment>().FirstOrDefault()?.Remove();
            rp.AppendChild(new W.VerticalTextAlignment { Val = W.VerticalPositionValues.Superscript });
        }
        // Preserve keeps the spaces at the edges of the text segments between markers.
        run.AppendChild(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve });
        paragraph.AppendChild(run);
    }
}
