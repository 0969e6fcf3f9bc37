/*
 * Finds the last reference heading in a text, splits the lines after it into entries, and parses
 * each entry into comparable fields. Extract decides whether the list is numbered, joins
 * continuation lines, drops short fragments and caps the count. Parse tries, in order, IEEE quoted
 * titles, APA year-in-brackets, GB/T type marks and plain sentence splitting, then derives a
 * confidence and a match key. The public helpers normalize DOIs, arXiv ids, years, author names
 * and title bigrams, so callers can compare references against library entries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>参考文献表里的一条，拆成可比对的字段。字段没认出时是空串。</summary>
public sealed class ParsedReference
{
    /// <summary>在参考文献表中的序号（从 1 起）。</summary>
    public int Number { get; init; }
    public string Raw { get; init; } = "";
    public string Title { get; init; } = "";
    /// <summary>去掉文献类型标识后归一化的标题，用于精确比对与 bigram 召回。</summary>
    public string TitleKey { get; init; } = "";
    /// <summary>
    /// E.g. a three-character TitleKey counts as having no title.
    /// </summary>
    public bool HasTitle => TitleKey.Length >= KnowledgeReferenceExtractor.MinTitleKeyChars;
    public string Authors { get; init; } = "";
    public string Year { get; init; } = "";
    public string Doi { get; init; } = "";
    public string ArxivId { get; init; } = "";
    public string Journal { get; init; } = "";
    /// <summary>外部文献去重键：DOI &gt; arXiv &gt; 标题+年份 &gt; 原文哈希。</summary>
    public string MatchKey { get; init; } = "";
    /// <summary>这条解析得有多完整（0-1），不是与库内条目的相似度。</summary>
    public double ParseConfidence { get; init; }
}

/// <summary>
/// 从条目正文里找参考文献段，逐条拆出作者、标题、年份、期刊、DOI、arXiv 号，
/// 供 KnowledgeBaseService 与库内条目比对建引文边。
/// </summary>
public static class KnowledgeReferenceExtractor
{
    /// <summary>单条目一轮最多解析的参考文献数，余下计入 Truncated。</summary>
    public const int MaxReferences = 400;
    /// <summary>短于此长度的条目当作断行残片丢弃。</summary>
    public const int MinEntryChars = 20;
    /// <summary>
    /// Minimum normalized title length for HasTitle, the 0.8 and 0.6 confidences, and the title
    /// match key.
    /// </summary>
    public const int MinTitleKeyChars = 4;
    /// <summary>bigram 召回时候选至少要共享这么多个标题 bigram。</summary>
    public const int GraylistMinGrams = 4;

    public sealed class Section
    {
        public List<ParsedReference> References { get; } = new();
        /// <summary>
        /// Count of entries shorter than MinEntryChars.
        /// </summary>
        public int Dropped { get; set; }
        public int Truncated { get; set; }
        /// <summary>非 null 表示没做抽取，写明原因。</summary>
        public string? SkipReason { get; set; }
    }

    /// <summary>
    /// The whole line must be the heading. It may start with '#', a section number or a Chinese
    /// numeral, and may end with a colon.
    /// </summary>
    private static readonly Regex HeadingRegex = new(
        @"^(?:#+\s*|\d+(?:\.\d+)*[.、]?\s*|[一二三四五六七八九十]+[、.]\s*)?(?:参考文献|参考资料|引用文献|references?|bibliography|literature cited|works cited)\s*[:：]?$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Entry numbers such as '[12]', the full-width bracket form, or '3. ' and '3) ', with up to
    /// three digits.
    /// </summary>
    private static readonly Regex EntryStartRegex = new(
        @"^(?:\[\s*(\d{1,3})\s*\]|［\s*(\d{1,3})\s*］|(\d{1,3})[.)、．]\s)", RegexOptions.Compiled);
    private static readonly Regex DoiRegex = new(
        @"(10\.\d{4,9}/[^\s<>""'）)，。；,;]+)", RegexOptions.Compiled);
    private static readonly Regex ArxivRegex = new(
        @"arxiv\s*[:：]?\s*(?:abs/)?(\d{4}\.\d{4,5})(?:v\d+)?|arxiv\.org/(?:abs|pdf)/(\d{4}\.\d{4,5})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Four-digit years from 1800 to 2099 that are not part of a longer run of digits.
    /// </summary>
    private static readonly Regex YearRegex = new(@"(?<!\d)(1[89]\d{2}|20\d{2})(?!\d)", RegexOptions.Compiled);
    private static readonly Regex DocTypeMarkRegex = new(@"\s*[\[［]\s*[A-Z]{1,2}(?:\s*/\s*OL)?\s*[\]］]", RegexOptions.Compiled);
    /// <summary>
    /// A quoted title of at least six characters; a comma just before the closing quote is left out
    /// of the capture.
    /// </summary>
    private static readonly Regex QuotedTitleRegex = new(@"[""“](.{6,}?)[,，]?[""”]", RegexOptions.Compiled);
    /// <summary>
    /// Groups: authors, the bracketed year with an optional letter suffix, and the rest of the
    /// entry.
    /// </summary>
    private static readonly Regex ApaRegex = new(@"^(.+?)\s*[(（]((?:1[89]|20)\d{2})[a-z]?[)）]\.?\s*(.+)$", RegexOptions.Compiled);

    public static Section Extract(string? content)
    {
        var section = new Section();
        // Lines are trimmed and CR is removed, so blank lines below are empty strings.
        var lines = (content ?? "").Replace("\r", "").Split('\n').Select(l => l.Trim()).ToList();
        // 取最后一个参考文献标题行：目录里的同名行在前面
        int heading = -1;
        for (int i = lines.Count - 1; i >= 0; i--)
        {
            // Only lines of 40 characters or fewer count, so a sentence that mentions references
            // is not taken as the heading.
            if (lines[i].Length <= 40 && HeadingRegex.IsMatch(lines[i])) { heading = i; break; }
        }
        if (heading < 0)
        {
            section.SkipReason = "正文里没找到参考文献段（没有「参考文献」/References 标题行）。";
            return section;
        }

        var entries = new List<string>();
        // If any later line starts with an entry number, only numbered lines start entries and
        // other lines are appended. Otherwise every non-blank line is its own entry.
        bool numbered = lines.Skip(heading + 1).Any(l => EntryStartRegex.IsMatch(l));
        StringBuilder? current = null;
        foreach (var line in lines.Skip(heading + 1))
        {
            if (line.Length == 0) { if (!numbered) Flush(); continue; }
            if (!numbered || EntryStartRegex.IsMatch(line))
            {
                Flush();
                // Removes the number prefix once; in unnumbered mode no line matches, so the line
                // is kept whole.
                current = new StringBuilder(EntryStartRegex.Replace(line, "", 1).Trim());
            }
            else if (current != null) current.Append(' ').Append(line);
            // 编号表第一条之前的散行不算
        }
        Flush();

        foreach (var raw in entries)
        {
            // Short entries are counted before the cap is checked, so they never use a slot; the
            // numbers given to Parse count kept entries only.
            if (raw.Length < MinEntryChars) { section.Dropped++; continue; }
            if (section.References.Count >= MaxReferences) { section.Truncated++; continue; }
            section.References.Add(Parse(raw, section.References.Count + 1));
        }
        return section;

        void Flush()
        {
            if (current != null && current.Length > 0) entries.Add(current.ToString());
            current = null;
        }
    }

    private static ParsedReference Parse(string raw, int number)
    {
        var doiMatch = DoiRegex.Match(raw);
        var doi = doiMatch.Success ? NormalizeDoi(doiMatch.Groups[1].Value) : "";
        var arxivMatch = ArxivRegex.Match(raw);
        // The first alternative captures the 'arXiv:' form and the second the URL form.
        var arxiv = arxivMatch.Success ? NormalizeArxivId(arxivMatch.Groups[1].Success ? arxivMatch.Groups[1].Value : arxivMatch.Groups[2].Value) : "";
        var year = FirstYear(raw);

        string authors = "", title = "", journal = "";
        var quoted = QuotedTitleRegex.Match(raw);
        var apa = ApaRegex.Match(raw);
        // Formats are tried in this order, so an entry with a quoted title is parsed as IEEE even
        // if it also has an APA-style year.
        if (quoted.Success)
        {
            // IEEE：A. Author, B. Author, "Title," Journal, ...
            authors = raw[..quoted.Index].Trim().TrimEnd(',', '，', ' ');
            title = quoted.Groups[1].Value.Trim();
            // The journal is the first comma- or period-delimited segment after the closing quote,
            // with a leading 'in ' removed.
            journal = Regex.Replace(FirstSegment(raw[(quoted.Index + quoted.Length)..]), @"^in\s+", "", RegexOptions.IgnoreCase);
        }
        else if (apa.Success)
        {
            // APA：Author, A., & Author, B. (2020). Title. Journal, ...
            authors = apa.Groups[1].Value.Trim().TrimEnd(',', '.');
            var rest = SplitSentences(apa.Groups[3].Value);
            title = rest.Count > 0 ? rest[0] : "";
            journal = rest.Count > 1 ? FirstSegment(rest[1]) : "";
        }
        else if (DocTypeMarkRegex.Match(raw) is { Success: true } mark)
        {
            // GB/T 7714：作者. 题名[J]. 刊名, 年, 卷(期): 页码. 题名是类型标识前最后一句
            var before = raw[..mark.Index];
            // Cuts at the last '. ', full-width period or ideographic full stop before the type
            // mark; e.g. 'Zhang S. Deep models[J]. ...' gives authors 'Zhang S' and title 'Deep
            // models'.
            int cut = Math.Max(before.LastIndexOf(". ", StringComparison.Ordinal), Math.Max(before.LastIndexOf('．'), before.LastIndexOf('。')));
            authors = cut > 0 ? before[..cut].Trim() : "";
            title = cut > 0 ? before[(cut + 1)..].Trim() : before.Trim();
            journal = FirstSegment(raw[(mark.Index + mark.Length)..]);
        }
        else
        {
            // Fallback: the first sentence is the authors, the second the title, and the start of
            // the third the journal; a single sentence becomes the title.
            var parts = SplitSentences(raw);
            if (parts.Count >= 2)
            {
                authors = parts[0];
                title = parts[1];
                journal = parts.Count > 2 ? FirstSegment(parts[2]) : "";
            }
            else if (parts.Count == 1) title = parts[0];
        }
        title = StripDocTypeMark(title).Trim().TrimEnd('.', ',', '，', '。');
        // A journal that is only a short year-like segment, such as '2020', is cleared.
        if (YearRegex.IsMatch(journal) && journal.Length <= 6) journal = "";
        var titleKey = KnowledgeMetadataExtractor.NormalizeTitle(title);

        // E.g. no DOI or arXiv id, but a title, authors and year gives 0.8; a title alone gives
        // 0.6.
        double confidence = doi.Length > 0 || arxiv.Length > 0 ? 0.95
            : titleKey.Length >= MinTitleKeyChars && authors.Length > 0 && year.Length > 0 ? 0.8
            : titleKey.Length >= MinTitleKeyChars ? 0.6 : 0.3;
        // Priority is DOI, then arXiv, then title plus year, then the lowercase SHA-1 hex of the
        // normalized raw text. With no year found, the title key ends in a bare '|'.
        string matchKey = doi.Length > 0 ? "doi:" + doi
            : arxiv.Length > 0 ? "arxiv:" + arxiv
            : titleKey.Length >= MinTitleKeyChars ? "title:" + titleKey + "|" + year
            : "raw:" + Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(KnowledgeMetadataExtractor.NormalizeTitle(raw)))).ToLowerInvariant();

        return new ParsedReference
        {
            Number = number, Raw = raw, Title = title, TitleKey = titleKey, Authors = authors,
            Year = year, Doi = doi, ArxivId = arxiv, Journal = journal, MatchKey = matchKey,
            ParseConfidence = confidence,
        };
    }

    /// <summary>按英文句点+空格或全角句点切段；缩写首字母（"A. Smith"）的句点不切。</summary>
    private static List<string> SplitSentences(string s)
    {
        // Splits on whitespace after a period that follows a character other than a space or a
        // capital letter, and directly after a full-width period. 'A. Smith' stays together
        // because 'A' is a capital.
        var parts = Regex.Split(s, @"(?<=[^\sA-Z][.．。])\s+|(?<=[．。])")
            .Select(p => p.Trim().TrimEnd('.', '．', '。').Trim())
            .Where(p => p.Length > 0).ToList();
        return parts;
    }

    private static string FirstSegment(string s)
    {
        var seg = s.Trim().TrimStart(',', '，', '.', ' ');
        // A cut at index 0 means the segment starts with a delimiter that TrimStart keeps, and
        // then the whole segment is returned.
        int cut = seg.IndexOfAny(new[] { ',', '，', '.', '。', ';', '；' });
        return (cut > 0 ? seg[..cut] : seg).Trim();
    }

    /// <summary>文中第一个像年份的四位数（1800-2099），没有则空串。</summary>
    public static string FirstYear(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var m = YearRegex.Match(s);
        return m.Success ? m.Value : "";
    }

    /// <summary>DOI 归一：去 doi.org 前缀与 "doi:" 标注、去尾部标点、小写；不是 10. 开头的返回空串。</summary>
    public static string NormalizeDoi(string? doi)
    {
        if (string.IsNullOrWhiteSpace(doi)) return "";
        var s = doi.Trim().ToLowerInvariant();
        s = Regex.Replace(s, @"^(?:https?://)?(?:dx\.)?doi\.org/", "");
        s = Regex.Replace(s, @"^doi\s*[:：]\s*", "");
        s = s.TrimEnd('.', ',', ';', '。', '，', '；', ')', ']');
        return s.StartsWith("10.") && s.Contains('/') ? s : "";
    }

    /// <summary>arXiv 号归一：去 "arXiv:" 前缀与版本号；不是 YYMM.NNNNN 形式的返回空串。</summary>
    public static string NormalizeArxivId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        // Finds an id anywhere in the text; e.g. 'arXiv:2101.01234v2' gives '2101.01234'.
        var m = Regex.Match(id.Trim(), @"(\d{4}\.\d{4,5})(?:v\d+)?", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : "";
    }

    /// <summary>去掉 [J]、[M]、[C]、[J/OL] 之类的文献类型标识。</summary>
    public static string StripDocTypeMark(string? title)
        => string.IsNullOrEmpty(title) ? "" : DocTypeMarkRegex.Replace(title, "");

    /// <summary>作者串拆成姓名记号：西文取每位作者最长的词（多为姓）、中文取整个名字，小写。</summary>
    public static HashSet<string> AuthorTokens(string? authors)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrWhiteSpace(authors)) return set;
        // Splits on commas, semicolons, '&', 'and', 'et al' and '等', and drops one-letter words
        // such as initials. E.g. 'J. Smith and A. B. Jones' gives {smith, jones}.
        foreach (var name in Regex.Split(authors, @"[,;，；、&]|\band\b|\bet al\.?|等"))
        {
            var words = Regex.Split(name.Trim(), @"[\s.]+").Where(w => w.Length > 1).ToList();
            if (words.Count == 0) continue;
            set.Add(words.OrderByDescending(w => w.Length).First().ToLowerInvariant());
        }
        return set;
    }

    /// <summary>归一化标题（去空格）的字符 bigram 集合。</summary>
    public static HashSet<string> Bigrams(string? titleKey)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var s = (titleKey ?? "").Replace(" ", "");
        // E.g. 'deep net' becomes 'deepnet', giving de, ee, ep, pn, ne, et.
        for (int i = 0; i + 1 < s.Length; i++) set.Add(s.Substring(i, 2));
        return set;
    }
}
