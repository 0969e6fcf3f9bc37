/*
 * Parse opens the document read-only and flattens each top-level paragraph to trimmed text, then
 * uses the last reference heading to split body from references. Reference entries are read first
 * because the body scan looks author-year marks up in that list. The same scan numbers endnote
 * references by first appearance, and those numbers order the fallback list built from endnote
 * text. The kinds of marks found then decide the reported style.
 */
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant;

/// <summary>
/// Reads the citations of a .docx: the reference list after the reference heading, the in-text
/// marks before it, and the citation style they follow. Paragraph indices count the body's
/// top-level paragraphs, the same numbering NumericCitationRenderer uses.
/// </summary>
public static class WordCitationParser
{
    /// <summary>GB/T 7714 document-type marks such as [J], [M], [C], [D], [EB/OL]. Unanchored, so
    /// CitationParser can splice it after a title.</summary>
    public static readonly Regex DocTypeMarkRe = new(@"\[(?:J|M|C|D|R|S|P|N|G|Z|A|K|DB|CP|EB)(?:/OL)?\]", RegexOptions.IgnoreCase);

    /// <summary>
    /// Anchored at both ends, so only a whole-line heading matches, such as "第五章 参考文献：" or "参 考 文
    /// 献", never a sentence that mentions the words.
    /// </summary>
    private static readonly Regex RefHeadingRe = new(
        @"^(?:第?[一二三四五六七八九十\d]+[章、.．\s]*)?(?:参\s*考\s*文\s*献|引\s*用\s*文\s*献|References?|Bibliography|Works\s+Cited)\s*[:：]?$",
        RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored only at the start; Parse adds a length limit so a long entry beginning with these
    /// words is still kept.
    /// </summary>
    private static readonly Regex AfterRefsHeadingRe = new(@"^(?:致\s*谢|附\s*录|Acknowledge?ments?|Appendix)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Opening and closing brackets need not pair. For "[1-3, 5]" the group captures "1-3, 5".
    /// </summary>
    private static readonly Regex NumberMarkRe = new(@"[\[\(（【]\s*(\d[\d,，、\-–—~～\s]*)\s*[\]\)）】]");
    /// <summary>
    /// Group 1 is a capitalised surname or one to four CJK characters, and group 2 is a year from
    /// 1900 to 2099. A trailing letter as in "2020a" is allowed but not captured. "(Smith et al.,
    /// 2019)" gives Smith and 2019.
    /// </summary>
    private static readonly Regex AuthorYearMarkRe = new(
        @"[\(（]([A-Z][A-Za-z'\-]+|[\u4e00-\u9fff]{1,4})(?:\s*(?:et al\.?|等|&|and|和)\s*(?:[A-Z][A-Za-z'\-]+)?)?\s*[,，]\s*((?:19|20)\d{2})[a-z]?[\)）]");
    private static readonly Regex RefNumberRe = new(@"^\s*[\[\(（【]?\s*(\d{1,3})\s*[\]\)）】\.．、]");

    public static WordDocumentAnalysis Parse(string filePath)
    {
        var analysis = new WordDocumentAnalysis { FilePath = filePath };
        using var doc = WordprocessingDocument.Open(filePath, false);
        var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("DOCX 不包含有效正文。");
        // Only direct children of the body are taken, so paragraphs inside tables get no index.
        var paragraphs = body.Elements<W.Paragraph>().ToList();
        // Field codes and deleted text are not part of what the reader sees.
        var texts = paragraphs.Select(p => string.Concat(p.Descendants<W.Text>().Select(t => t.Text)).Trim()).ToList();

        // Empty paragraphs are left out of this count but keep their slots in the index numbering.
        analysis.TotalParagraphs = texts.Count(t => t.Length > 0);
        analysis.RefSectionStartIndex = FindRefSectionStart(texts);
        int bodyEnd = analysis.RefSectionStartIndex >= 0 ? analysis.RefSectionStartIndex : texts.Count;
        analysis.BodyParagraphs = texts.Take(bodyEnd).ToList();
        // Each CJK character counts as one word, and so does each run of ASCII letters or digits:
        // "AI模型2024" counts 4.
        analysis.TotalWords = analysis.BodyParagraphs.Sum(t => Regex.Matches(t, @"[\u4e00-\u9fff]|[A-Za-z0-9]+").Count);

        if (analysis.RefSectionStartIndex >= 0)
        {
            foreach (var text in texts.Skip(analysis.RefSectionStartIndex + 1))
            {
                if (text.Length == 0) continue;
                // Only a short line of at most 20 characters ends the list.
                if (AfterRefsHeadingRe.IsMatch(text) && text.Length <= 20) break;
                var m = RefNumberRe.Match(text);
                // Entries numbered by Word's own list numbering carry no digits: their position counts.
                int number = m.Success ? int.Parse(m.Groups[1].Value) : analysis.RefList.Count + 1;
                analysis.RefList.Add(new RefListItem { Number = number, RawText = text, Parsed = CitationParser.Parse(text) });
            }
        }

        bool numeric = false, authorYear = false;
        for (int i = 0; i < bodyEnd; i++)
        {
            string text = texts[i];
            foreach (Match m in NumberMarkRe.Matches(text))
            {
                if (IsLabelOrVolumeIssue(text, m)) continue;
                var numbers = ParseNumbers(m.Groups[1].Value);
                // A parenthesised year such as "(2020)" also matches NumberMarkRe; the 999 limit
                // drops it.
                if (numbers.Count == 0 || numbers.Any(n => n > 999)) continue;
                numeric = true;
                foreach (int n in numbers) analysis.InTextMarks.Add(NewMark(i, n, text, m));
            }
            foreach (Match m in AuthorYearMarkRe.Matches(text))
            {
                authorYear = true;
                string name = m.Groups[1].Value, year = m.Groups[2].Value;
                // The first entry whose text holds both the name (ignoring case) and the year is
                // taken. With no match, RefNumber is 0.
                var item = analysis.RefList.FirstOrDefault(r => r.RawText.Contains(name, StringComparison.OrdinalIgnoreCase) && r.RawText.Contains(year));
                var mark = NewMark(i, item?.Number ?? 0, text, m);
                mark.RefAuthorYear = $"{name}, {year}";
                analysis.InTextMarks.Add(mark);
            }
            foreach (var note in paragraphs[i].Descendants<W.EndnoteReference>())
            {
                int id = (int)(note.Id?.Value ?? 0);
                // Endnote ids with ids 5, 3, 5 in order get numbers 1, 2, 1, so a repeated note
                // reuses its number.
                if (!analysis.EndnoteIdToRefNum.ContainsKey(id)) analysis.EndnoteIdToRefNum[id] = analysis.EndnoteIdToRefNum.Count + 1;
                analysis.InTextMarks.Add(new InTextCitationMark
                {
                    ParagraphIndex = i, RefNumber = analysis.EndnoteIdToRefNum[id], ParagraphText = text,
                    MarkerText = $"[{analysis.EndnoteIdToRefNum[id]}]", Context = text.Length > 120 ? text[..120] : text
                });
            }
        }

        // Without a reference heading, references kept as Word endnotes form the list, in citation order.
        var endnotes = doc.MainDocumentPart?.EndnotesPart?.Endnotes;
        // This also runs when a heading was found but no entries followed it.
        if (analysis.RefList.Count == 0 && endnotes != null)
        {
            foreach (var (id, number) in analysis.EndnoteIdToRefNum.OrderBy(kv => kv.Value))
            {
                var note = endnotes.Elements<W.Endnote>().FirstOrDefault(e => e.Id?.Value == id);
                string text = note == null ? "" : string.Concat(note.Descendants<W.Text>().Select(t => t.Text)).Trim();
                if (text.Length > 0) analysis.RefList.Add(new RefListItem { Number = number, RawText = text, Parsed = CitationParser.Parse(text) });
            }
        }

        // Endnote citations count as numeric. Numeric marks win even when author-year marks were
        // also found.
        analysis.DetectedFormat = DetectFormat(analysis, numeric || analysis.EndnoteIdToRefNum.Count > 0, authorYear);
        return analysis;
    }

    /// <summary>Index of the reference-list heading among the lines, or -1. The last heading
    /// wins, so a table-of-contents line with the same words does not cut the body short.</summary>
    public static int FindRefSectionStart(List<string> paragraphs)
    {
        for (int i = paragraphs.Count - 1; i >= 0; i--)
        {
            // Leading '#' characters are stripped, and lines longer than 30 characters are never
            // taken as headings.
            var t = paragraphs[i].Trim().TrimStart('#').Trim();
            if (t.Length > 0 && t.Length <= 30 && RefHeadingRe.IsMatch(t)) return i;
        }
        return -1;
    }

    private static string DetectFormat(WordDocumentAnalysis analysis, bool numeric, bool authorYear)
    {
        if (numeric) return "GB/T 7714-2015 顺序制";
        if (!authorYear) return "Unknown";
        var refs = analysis.RefList.Select(r => r.RawText).ToList();
        // More than half of the entries must match: with 5 entries, 3 matches give 6 > 5.
        if (refs.Count(r => Regex.IsMatch(r, @"\((?:19|20)\d{2}[a-z]?\)")) * 2 > refs.Count) return "APA";
        if (refs.Count(r => Regex.IsMatch(r, "[\"“][^\"”]{4,}[\"”]")) * 2 > refs.Count) return "MLA";
        return "GB/T 7714-2015 著者-出版年制";
    }

    private static InTextCitationMark NewMark(int paragraphIndex, int refNumber, string text, Match m)
    {
        // The context is the sentence holding the mark.
        int start = text.LastIndexOfAny("。！？；.!?;".ToCharArray(), Math.Max(0, m.Index - 1)) + 1;
        // '.' is left out here, so English context runs to the next '!', '?', ';' or the
        // paragraph's end.
        int end = text.IndexOfAny("。！？；!?;".ToCharArray(), m.Index + m.Length);
        string context = text[start..(end < 0 ? text.Length : end + 1)].Trim();
        return new InTextCitationMark
        {
            ParagraphIndex = paragraphIndex,
            RefNumber = refNumber,
            ParagraphText = text,
            MarkerText = m.Value,
            Position = m.Index,
            Context = context.Length > 200 ? context[..200] : context
        };
    }

    /// <summary>"(1) ..." at the start of a paragraph is an enumeration, and "22(5):" a volume and issue.</summary>
    public static bool IsLabelOrVolumeIssue(string text, Match m)
    {
        int after = m.Index + m.Length;
        // The label case short-circuits first, which guarantees text[m.Index - 1] exists. "22(5):"
        // has a digit before the mark and a colon after it.
        return string.IsNullOrWhiteSpace(text[..m.Index])
            || (char.IsDigit(text[m.Index - 1]) && after < text.Length && ":：".Contains(text[after]));
    }

    private static List<int> ParseNumbers(string inner)
    {
        var numbers = new List<int>();
        // Whitespace is removed first, so "1 - 3" becomes "1-3" before splitting.
        foreach (var part in Regex.Replace(inner, @"\s+", "").Split(',', '，', '、'))
        {
            var range = Regex.Match(part, @"^(\d+)[\-–—~～](\d+)$");
            if (range.Success)
            {
                int a = int.Parse(range.Groups[1].Value), b = int.Parse(range.Groups[2].Value);
                // A range gives at most 51 numbers, and a reversed one such as "5-3" gives none.
                for (int n = a; n <= Math.Min(b, a + 50); n++) numbers.Add(n);
            }
            else if (int.TryParse(part, out int n)) numbers.Add(n);
        }
        // Distinct keeps the first occurrence order: "3,1-3" yields 3, 1, 2.
        return numbers.Distinct().ToList();
    }
}
