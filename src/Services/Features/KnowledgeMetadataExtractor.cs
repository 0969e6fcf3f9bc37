/*
 * Pulls bibliographic identifiers (DOI, arXiv id, volume/pages, journal, year) out of the opening
 * of a paper's text with regexes, and separately turns remote search hits into the same result
 * shape. Extract normalizes newlines, cuts a front region that stops before any reference section,
 * then runs DOI, arXiv, volume-line, labeled-journal and labeled-year extraction in that order.
 * Every step writes into one shared ExtractionResult, whose Add keeps the higher-confidence value
 * per field. FromRemoteRecords admits records by exact DOI or by title similarity, picks a single
 * best record, and writes all of its fields with that record's one confidence.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 知识库题录自整理的本地抽取：从论文正文开头 <see cref="FrontMatterChars"/> 字符里抽取结构化标识符。
/// <para>
/// 这是「本地优先」原则在预处理阶段的落点：正文预处理（PDF / Word / markdown 解析）之后，
/// DOI / arXiv 编号 / 卷期页码 / 出版年份都能在文首区直接抽到，
/// 且远程搜索命中率取决于这里抽到的质量，所以刻意留在本地。
/// </para>
/// <para>
/// 纯静态、无 I/O、可独立单测。
/// </para>
/// </summary>
public static class KnowledgeMetadataExtractor
{
    /// <summary>正文只看开头这么多字符 ——DOI / 卷期页码 / 年份都在文首区，
    /// 而且避免整篇 megabyte 级文本参与正则。</summary>
    public const int FrontMatterChars = 3000;

    /// <summary>远程候选入库的合理性阈值：与候选库条目的标题相似度（弱于此值的整条跳过，不填字段也不落库，
    /// 免得生成一条空壳候选）。</summary>
    public const double RemoteAdmissionThreshold = 0.6;

    // 置信度取值口径集中于此。
    // 标注型证据「如实高」（作者自己写的 DOI: 行）；推断型证据随锚点紧凑度递减，让远程权威数据能覆盖。
    public const int ConfDoiLabeledFront = 90;
    public const int ConfDoiBareFront = 75;
    public const int ConfArxivFront = 90;
    public const int ConfJournalLabeled = 80;
    public const int ConfJournalFromVolumeLine = 55;
    public const int ConfVolumePages = 70;
    public const int ConfYearLabeled = 80;
    public const int ConfYearFromVolumeLine = 70;
    /// <summary>与候选库精确匹配到同一 DOI 的远程命中：高于任何从正文抽到的值。</summary>
    public const int ConfRemoteExactDoi = 95;

    // DOI：doi.org 链接与 "DOI:" 标注行算标注型证据；裸 10.x/... 作为兜底，
    // 前面紧跟数字、点或斜杠时不算——避免误吃 "Vol.10/..." 之类。
    private static readonly Regex DoiUrlRegex = new(
        @"(?:dx\.)?doi\.org/(10\.\d{4,9}/[^\s<>""'），。；]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The lookbehind rejects a "doi" that follows a letter, so only a standalone label counts. The
    /// value stops at whitespace, angle brackets, quotes, or a full-width closing paren, full stop
    /// or semicolon.
    /// </summary>
    private static readonly Regex DoiLabelRegex = new(
        @"(?<![A-Za-z])doi\s*[:：]\s*(10\.\d{4,9}/[^\s<>""'），。；]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Case-sensitive fallback: the suffix must begin with a letter or digit and run at least four
    /// characters. A slash before "10." blocks a match, so DOIs inside doi.org links are not
    /// counted a second time here.
    /// </summary>
    private static readonly Regex DoiBareRegex = new(
        @"(?<![\d./])(10\.\d{4,9}/[A-Za-z0-9][A-Za-z0-9._;/()\-]{3,})",
        RegexOptions.Compiled);

    /// <summary>
    /// The label form captures into group 1 and the abs/pdf URL form into group 2; ExtractArxiv
    /// reads whichever group succeeded. The version suffix is optional.
    /// </summary>
    private static readonly Regex ArxivRegex = new(
        @"arxiv\s*[:：]?\s*(\d{4}\.\d{4,5}(?:v\d{1,3})?)|arxiv\.org/(?:abs|pdf)/(\d{4}\.\d{4,5}(?:v\d{1,3})?)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Captures 4 to 120 characters up to a newline or stop punctuation; the capture still has to
    /// pass CleanJournal.
    /// </summary>
    private static readonly Regex JournalLabelRegex = new(
        @"(?:journal|期刊名?|published\s+in|source)\s*[:：]\s*([^\n。;,，；]{4,120})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 「卷(期), 页」形态：`28(3), 1-12` / `28 (3): pp. 1-12`。
    private static readonly Regex VolumeIssuePagesRegex = new(
        @"(\d{1,3})\s*\(\s*(\d{1,3})\s*\)\s*[,:]?\s*(?:pp?\.?\s*)?(\d{1,4})\s*[-–—]\s*(\d{1,4})",
        RegexOptions.Compiled);

    /// <summary>
    /// The issue number is matched but not captured, so the formatted value keeps only the volume
    /// and the page range.
    /// </summary>
    private static readonly Regex VolumeNamedRegex = new(
        @"(?:vol(?:ume)?\.?)\s*(\d{1,3})\s*,?\s*(?:no\.?|issue)\s*\d{1,3}\s*,?\s*(?:pp?\.?\s*)?(\d{1,4})\s*[-–—]\s*(\d{1,4})",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex VolumeColonPagesRegex = new(
        // "10:2-13" 形态：前面不能直接是点或数字（防止把年份、小数之类误识）
        @"(?<![\d.])(\d{1,3})\s*:\s*(?:pp?\.?\s*)?(\d{1,4})\s*[-–—]\s*(\d{1,4})",
        RegexOptions.Compiled);

    // 年份只认带标签的形态（Published 2019 / 出版年月:2023-08），裸四位数会把编号、页码吃进来。
    private static readonly Regex YearLabelRegex = new(
        @"(?:published|出版(?:年|日期)?|发表(?:时间)?|发布(?:时间)?|年份)\s*[:：]?\s*\(?\s*((?:19|20)\d{2})\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // 「2023 年」形态，仅在文首区使用。
    private static readonly Regex YearCnSuffixRegex = new(
        @"((?:19|20)\d{2})\s*年",
        RegexOptions.Compiled);

    // 推断型证据：卷期页码行尾部括号里的年份，如 `28(3), 1-12 (2019)`。
    private static readonly Regex YearInParenRegex = new(
        @"\(\s*((?:19|20)\d{2})\s*\)",
        RegexOptions.Compiled);

    /// <summary>
    /// A single letter followed by a period and whitespace marks author initials; CleanJournal
    /// rejects any candidate containing one.
    /// </summary>
    private static readonly Regex AuthorInitialsRegex = new(
        @"\b[A-Za-z]\.\s",
        RegexOptions.Compiled);

    /// <summary>
    /// Includes a plain space, so both TrimTail and CleanJournal also strip trailing blanks along
    /// with punctuation.
    /// </summary>
    private static readonly char[] TrailingNoise = { ',', '.', ';', ':', '，', '。', '；', '、', ' ' };

    // 卷期中常见的分隔用的标记（半/全角组合逗号、分号）。
    private static readonly char[] Separators = { ',', ';', '，', '；' };

    /// <summary>抽取结果：字段值 + 每字段的置信度/来源。</summary>
    public readonly record struct ExtractionResult(
        Dictionary<string, string> Values,
        Dictionary<string, KnowledgeMetaProvenance.Entry> Provenance)
    {
        /// <summary>
        /// Has needs a present, non-blank value; Value returns "" for a missing field rather than
        /// null.
        /// </summary>
        public bool Has(string field) => Values.ContainsKey(field) && !string.IsNullOrWhiteSpace(Values[field]);
        public string Value(string field) => Values.TryGetValue(field, out var v) ? v : "";
        public KnowledgeMetaProvenance.Entry? Entry(string field)
            => Provenance.TryGetValue(field, out var e) ? e : null;

        /// <summary>
        /// A property, not a cached instance: every access builds fresh dictionaries, so separate
        /// results never share state.
        /// </summary>
        public static ExtractionResult Empty => new(
            new Dictionary<string, string>(StringComparer.Ordinal),
            new Dictionary<string, KnowledgeMetaProvenance.Entry>(StringComparer.Ordinal));

        /// <summary>
        /// The struct only holds dictionary references, so a by-value copy passed to a helper still
        /// writes into the caller's dictionaries. Ties overwrite because the test is a strict
        /// greater-than: a later value at equal confidence replaces the earlier one. Blank values
        /// are ignored, and the stored confidence is clamped to 0–100.
        /// </summary>
        internal void Add(string field, string value, string origin, int confidence, string provider = "")
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // 同字段已有更高置信度的值就不覆盖。
            if (Provenance.TryGetValue(field, out var existing) && existing.Confidence > confidence) return;
            Values[field] = value;
            Provenance[field] = new KnowledgeMetaProvenance.Entry(origin, Math.Clamp(confidence, 0, 100), provider);
        }
    }

    /// <summary>从正文抽取题录结构化字段。入参先经 <see cref="KnowledgeDbHelper"/> 的
    /// <c>NormalizeNewlines</c> 处理。</summary>
    public static ExtractionResult Extract(string content)
    {
        var result = ExtractionResult.Empty;
        var text = KnowledgeDbHelper.NormalizeNewlines(content);
        // Input that is empty after newline normalization yields an empty result.
        if (text.Length == 0) return result;

        // 正文开头：优先按参考文献起点切开，这样抽到的 DOI、卷期页码
        // 不会来自参考文献列表里的引用条目。无参考文献锚点时退化成 FrontMatterChars 头盒。
        var front = FrontRegion(text);

        var doi = ExtractDoi(front);
        if (doi.HasValue) result.Add("doi", doi.Value.doi, "extract", doi.Value.confidence);

        var arxiv = ExtractArxiv(front);
        if (arxiv is not null) result.Add("arxiv_id", arxiv, "extract", ConfArxivFront);

        // Runs before the labeled journal and year so those values can replace the inferred ones.
        // A labeled journal (80) overwrites a volume-line journal (55), and a labeled year (80)
        // overwrites a volume-line year (70).
        ExtractFromVolumeLine(front, result);

        // Only the first label match is tried; if it fails cleaning, no later label is considered.
        var journalLabel = JournalLabelRegex.Match(front);
        if (journalLabel.Success)
        {
            var cleaned = CleanJournal(journalLabel.Groups[1].Value);
            if (cleaned is not null) result.Add("journal", cleaned, "extract", ConfJournalLabeled);
        }

        var year = ExtractLabeledYear(front);
        if (year is not null) result.Add("year", year, "extract", ConfYearLabeled);

        return result;
    }

    /// <summary>取文首区：先截到 <see cref="FrontMatterChars"/> 字符，再从参考文献起点前截断；
    /// 找不到起点则保留整个头盒。截断后参考文献条目里的 DOI、arXiv 号不会被当成本文的标识符。</summary>
    private static string FrontRegion(string text)
    {
        // Lines are trimmed before the reference-start search. A start of zero or less keeps the
        // raw truncated text instead of the rejoined lines.
        var truncated = text.Length > FrontMatterChars ? text[..FrontMatterChars] : text;
        var lines = truncated.Split('\n').Select(l => l.Trim()).ToList();
        int start = WordCitationParser.FindRefSectionStart(lines);
        return start > 0 ? string.Join("\n", lines.Take(start)) : truncated;
    }

    private static (string doi, int confidence)? ExtractDoi(string front)
    {
        // Each regex adds at most its first match. The earliest position wins regardless of
        // confidence, so a bare DOI at offset 40 beats a "DOI:" label at offset 200 and gets 75.
        // OrderBy is stable, so at equal positions the URL candidate wins, then the label
        // candidate.
        var candidates = new List<(int pos, string doi, int confidence)>();
        AddDoiCandidate(DoiUrlRegex, ConfDoiLabeledFront, front, candidates);
        AddDoiCandidate(DoiLabelRegex, ConfDoiLabeledFront, front, candidates);
        AddDoiCandidate(DoiBareRegex, ConfDoiBareFront, front, candidates);
        if (candidates.Count == 0) return null;
        var first = candidates.OrderBy(c => c.pos).First();
        return (first.doi, first.confidence);
    }

    private static void AddDoiCandidate(Regex regex, int conf, string front, List<(int, string, int)> into)
    {
        var m = regex.Match(front);
        if (!m.Success) return;
        var raw = TrimTail(m.Groups[1].Value);
        // Matches shorter than eight characters after tail trimming are discarded.
        if (raw.Length >= 8) into.Add((m.Index, raw, conf));
    }

    private static string? ExtractArxiv(string front)
    {
        var m = ArxivRegex.Match(front);
        if (!m.Success) return null;
        var raw = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
        return raw.Length > 0 ? raw : null;
    }

    private static void ExtractFromVolumeLine(string front, ExtractionResult result)
    {
        Match vp;
        string volPages;

        // The volume(issue) form is taken outright even if another form appears earlier. Otherwise
        // the earlier of the named and colon forms is used, with a tie going to the named form.
        var issuePageMatch = VolumeIssuePagesRegex.Match(front);
        if (issuePageMatch.Success)
        {
            vp = issuePageMatch;
            // For example, "28 (3): pp. 1-12" becomes "28(3), 1-12", "Vol. 12, No. 4, pp. 100-110"
            // becomes "12, 100-110", and "10:2-13" becomes "10: 2-13".
            volPages = $"{issuePageMatch.Groups[1].Value}({issuePageMatch.Groups[2].Value}), {issuePageMatch.Groups[3].Value}-{issuePageMatch.Groups[4].Value}";
        }
        else
        {
            var volNamed = VolumeNamedRegex.Match(front);
            var volColon = VolumeColonPagesRegex.Match(front);
            if (volNamed.Success &&
                (!volColon.Success || volNamed.Index <= volColon.Index))
            {
                vp = volNamed;
                volPages = $"{volNamed.Groups[1].Value}, {volNamed.Groups[2].Value}-{volNamed.Groups[3].Value}";
            }
            else if (volColon.Success)
            {
                vp = volColon;
                volPages = $"{volColon.Groups[1].Value}: {volColon.Groups[2].Value}-{volColon.Groups[3].Value}";
            }
            else
            {
                return;
            }
        }

        result.Add("volume_pages", volPages, "extract", ConfVolumePages);

        // Searching backward from the match start finds the preceding newline; adding one gives
        // the line start, or 0 when there is none.
        var lineStart = front.LastIndexOf('\n', Math.Max(0, vp.Index)) + 1;
        // The text before the numbers, with trailing separators removed, gives the journal
        // candidate as its last separator-delimited segment. "Smith J, Journal of Foo, 28(3),
        // 1-12" yields "Journal of Foo".
        var before = front[lineStart..vp.Index].Trim().TrimEnd(Separators);
        var lastSep = before.LastIndexOfAny(Separators);
        var candidateRaw = lastSep >= 0 ? before[(lastSep + 1)..] : before;
        var jr = CleanJournal(candidateRaw);
        if (jr is not null) result.Add("journal", jr, "extract", ConfJournalFromVolumeLine);

        // The year is looked for only from the match start to the end of that line. Four patterns
        // are tried in order: a parenthesized year, a labeled year, a year followed by 年, and a
        // year after the page range. For "10:2-13; 2020" the last pattern matches "-13; 2020" and
        // gives 2020.
        var lineEnd = front.IndexOf('\n', vp.Index);
        if (lineEnd < 0) lineEnd = front.Length;
        var trailing = front[vp.Index..lineEnd];
        var inParen = YearInParenRegex.Match(trailing);
        var inStandard = inParen.Success ? inParen : YearLabelRegex.Match(trailing);
        var inCnSuffix = inStandard.Success ? inStandard : YearCnSuffixRegex.Match(trailing);
        var inOtherTrailing = inCnSuffix.Success ? inCnSuffix : System.Text.RegularExpressions.Regex.Match(
            trailing, @"[-–—]\s*\d{1,4}\s*[;,]\s*((?:19|20)\d{2})\b");
        if (inOtherTrailing.Success && IsPlausibleYear(inOtherTrailing.Groups[1].Value))
            result.Add("year", inOtherTrailing.Groups[1].Value, "extract", ConfYearFromVolumeLine);
    }

    /// <summary>
    /// Whichever of the labeled form and the 年 form appears first is used, with a tie going to the
    /// label. If that earliest year is implausible, the result is null and the other match is not
    /// tried.
    /// </summary>
    private static string? ExtractLabeledYear(string front)
    {
        var labeled = YearLabelRegex.Match(front);
        var cn = YearCnSuffixRegex.Match(front);
        if (labeled.Success && (!cn.Success || labeled.Index <= cn.Index))
            return IsPlausibleYear(labeled.Groups[1].Value) ? labeled.Groups[1].Value : null;
        return cn.Success && IsPlausibleYear(cn.Groups[1].Value) ? cn.Groups[1].Value : null;
    }

    private static bool IsPlausibleYear(string? value)
    {
        // NumberStyles.None rejects signs and whitespace. The upper bound is next year by the
        // local clock, so "2019-05" fails the length check and 1799 fails the range.
        if (value?.Length != 4) return false;
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var y)
               && y >= 1800 && y <= DateTime.Now.Year + 1;
    }

    /// <summary>清洗期刊名原始串（Journal: 标签后的字段、卷期页码行前的最后一段）。
    /// 判伪的口径：含数字、含 http/doi/arxiv/et al、含 @ &amp; 或括号、含作者首字母缩写（`A. `）、
    /// 没有字母、长度不在 4~120 或超过 14 个词的都不采。</summary>
    private static string? CleanJournal(string raw)
    {
        // Leading dashes, bullets and colons are stripped before trailing noise. Length and the
        // remaining tests apply to the trimmed string.
        var trimmed = (raw ?? "").Trim()
            .TrimStart('-', '–', '·', '>', ':', '：')
            .Trim()
            .Trim(TrailingNoise);
        if (trimmed.Length < 4 || trimmed.Length > 120) return null;
        // 含数字（引用编号、年、volume）
        if (trimmed.Any(char.IsDigit)) return null;
        // 超匹配模式
        if (trimmed.Contains("http", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("doi", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("arxiv", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("et al", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains('@') || trimmed.Contains('&') ||
            trimmed.Contains('(') || trimmed.Contains(')') ||
            trimmed.Contains('[') || trimmed.Contains(']'))
        {
            return null;
        }
        // `A. B.` 作者缩写
        if (AuthorInitialsRegex.IsMatch(trimmed)) return null;
        // 至少一个字母
        if (!trimmed.Any(char.IsLetter)) return null;

        // Words are counted by splitting on plain spaces only, so a name of 15 or more words is
        // rejected.
        var tokenCount = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;
        if (tokenCount > 14) return null;
        return trimmed;
    }

    /// <summary>去掉匹配尾部跟进的分隔符/括号：DOI 正则的值部分会把标题内、行尾的括号吃进来。</summary>
    private static string TrimTail(string value)
    {
        // Trailing parentheses are dropped one at a time while unbalanced. "10.1/x.)" loses the
        // ")" and then the ".", giving "10.1/x", while "10.1002/(SICI)abc" stays intact.
        var cleaned = value.Trim(TrailingNoise);
        // DOI 后缀本身可能合法含括号：
        // 只在括号不配对时才截掉尾括号，如句末的 `10.1/x.)`
        while (cleaned.EndsWith(")") && !HasBalancedParens(cleaned))
        {
            cleaned = cleaned[..^1].TrimEnd(TrailingNoise);
        }
        return cleaned;
    }

    private static bool HasBalancedParens(string s)
    {
        // Balanced means no ")" ever closes before a matching "(" and the depth ends at zero.
        int depth = 0;
        foreach (var ch in s)
        {
            if (ch == '(') depth++;
            else if (ch == ')')
            {
                depth--;
                if (depth < 0) return false;
            }
        }
        return depth == 0;
    }

    // ─────────────────────────────────────────────────────────────────
    // 远程结果折算（纯函数、不依赖网络：把「候选库命中记录」整形成 ExtractionResult）
    // 联网搜索在别处完成，这里只做字段折算与标题相似度判定，可用假记录完整单测。
    // ─────────────────────────────────────────────────────────────────

    /// <summary>候选库的一条命中记录（供折算纯函数消费）。</summary>
    public readonly record struct RemoteRecord(
        string Title,
        string Journal,
        string Year,
        string Doi,
        string VolumePages,
        string Url,
        string Provider);

    /// <summary>把「按标题搜 + 按 DOI 精确反查」得到的远程记录折成题录字段。
    /// <para>口径：记录之间取最优一条（置信度降序 → 有标题/期刊/年/DOI/卷期的「字段密度」降序 →
    /// provider 名字典序，保证结果可复现）；标题弱相关（<see cref="RemoteAdmissionThreshold"/> 以下）
    /// 且 DOI 不一致的整条丢掉；与已知 DOI 精确一致的命中取 <see cref="ConfRemoteExactDoi"/>，
    /// 其余按标题相似度折算，最高 90。</para></summary>
    public static ExtractionResult FromRemoteRecords(string wantedTitle, IEnumerable<RemoteRecord> records, string? knownDoi = null)
    {
        var result = ExtractionResult.Empty;
        var list = records?.ToList();
        // A null or empty record sequence yields an empty result.
        if (list is null || list.Count == 0) return result;

        var admitted = new List<(RemoteRecord Record, int Score)>();
        bool exactDoi = !string.IsNullOrWhiteSpace(knownDoi);
        // The known DOI and each record's DOI both go through TrimTail and are compared
        // case-insensitively, so trailing punctuation or case differences do not break an exact
        // match.
        string trimmedWanted = exactDoi ? TrimTail(knownDoi!) : "";
        foreach (var r in list)
        {
            // A record without a title is skipped even when its DOI would match.
            if (string.IsNullOrWhiteSpace(r.Title)) continue;
            var sim = TitleSimilarity(wantedTitle, r.Title);
            // 同 DOI 是硬证据；否则按标题相似度折算置信度，标题弱相关就跳过整条。
            bool matchesDoi = exactDoi && string.Equals(TrimTail(r.Doi), trimmedWanted, StringComparison.OrdinalIgnoreCase);
            if (!matchesDoi && sim < RemoteAdmissionThreshold) continue;
            // An exact DOI scores 95. Otherwise the score is similarity times 100, rounded and
            // capped at 90: 0.734 gives 73, and 1.0 gives 90. Similarity exactly 0.6 is admitted,
            // since only values below the threshold are skipped.
            int conf = matchesDoi ? ConfRemoteExactDoi : Math.Clamp((int)Math.Round(sim * 100), 0, 90);
            admitted.Add((r, conf));
        }
        if (admitted.Count == 0) return result;

        // Ties on score go to the record with more filled fields, then to the ordinally smaller
        // provider name. Equal providers keep input order because OrderBy is stable.
        var (best, confidence) = admitted
            .OrderByDescending(s => s.Score)
            .ThenByDescending(s => FilledFieldCount(s.Item1))
            .ThenBy(s => s.Item1.Provider, StringComparer.Ordinal)
            .First();

        // Every field from the chosen record carries that record's single confidence and provider.
        // Nothing is mixed in from other admitted records.
        const string origin = "remote";
        var doi = TrimTail(best.Doi);
        if (doi.Length > 0) result.Add("doi", doi, origin, confidence, best.Provider);
        var journal = CleanRemoteJournal(best.Journal);
        if (journal is not null) result.Add("journal", journal, origin, confidence, best.Provider);
        var year = best.Year;
        // A remote year must be exactly four digits in range, so a value like "2019-05" is
        // dropped.
        if (IsPlausibleYear(year)) result.Add("year", year, origin, confidence, best.Provider);
        var vp = (best.VolumePages ?? "").Trim();
        if (vp.Length > 0) result.Add("volume_pages", vp, origin, confidence, best.Provider);

        // The arXiv id comes only from the record URL; no other remote field is parsed for it.
        var arxiv = ArxivIdFromUrl(best.Url);
        if (arxiv is not null) result.Add("arxiv_id", arxiv, origin, confidence, best.Provider);
        return result;
    }

    /// <summary>远程期刊名清洗：空、过短过长、含 URL、缺字母一律不采。</summary>
    private static string? CleanRemoteJournal(string? raw)
    {
        var s = (raw ?? "").Trim();
        // Looser than CleanJournal: digits, brackets and longer names up to 200 characters are
        // allowed.
        if (s.Length < 2 || s.Length > 200) return null;
        if (s.Contains("http", StringComparison.OrdinalIgnoreCase)) return null;
        if (!s.Any(char.IsLetter)) return null;
        return s;
    }

    /// <summary>
    /// Only these five fields count toward density; Url and Provider do not.
    /// </summary>
    private static int FilledFieldCount(RemoteRecord r)
        => new[] { r.Title, r.Journal, r.Year, r.Doi, r.VolumePages }.Count(s => !string.IsNullOrWhiteSpace(s));

    /// <summary>从 URL（如 <c>arxiv.org/1806.04823v3</c> 所在的 abs/pdf 链接）取 arXiv 编号，
    /// 只认 abs/pdf 路径下的 New-style 号（<c>2101.01234v2</c>）。</summary>
    public static string? ArxivIdFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Only new-style four-digit-dot ids under abs or pdf paths match, with an optional version
        // suffix.
        var m = Regex.Match(url, @"arxiv\.org/(?:abs|pdf)/(\d{4}\.\d{4,5}(?:v\d{1,3})?)", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>两个标题的相似度：小写 + 只留字母数字 + 空白折叠后的 token 级 Jaccard，
    /// 与字符 bigram Dice 取最大——前者抗词序差异、后者对无空格分词的标题更稳。</summary>
    public static double TitleSimilarity(string? a, string? b)
    {
        var na = NormalizeTitle(a);
        var nb = NormalizeTitle(b);
        // Either title empty after normalization gives 0; identical normalized titles give 1
        // without further work.
        if (na.Length == 0 || nb.Length == 0) return 0;
        if (string.Equals(na, nb, StringComparison.Ordinal)) return 1;

        // "deep learning" against "learning deep models" gives sets {deep, learning} and
        // {learning, deep, models}: intersection 2, union 3, Jaccard about 0.667.
        var ta = na.Split(' ');
        var tb = nb.Split(' ');
        var sa = new HashSet<string>(ta, StringComparer.Ordinal);
        var sb = new HashSet<string>(tb, StringComparer.Ordinal);
        int inter = sa.Intersect(sb).Count();
        int union = sa.Count + sb.Count - inter;
        double jaccard = union == 0 ? 0 : (double)inter / union;
        double dice = Dice(na, nb);
        return Math.Max(jaccard, dice);
    }

    public static string NormalizeTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Punctuation is dropped rather than spaced, so "state-of-the-art" becomes
            // "stateoftheart". char.ToLower here uses the current culture.
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLower(ch));
            else if (char.IsWhiteSpace(ch)) sb.Append(' ');
        }
        return string.Join(' ', sb.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    private static double Dice(string a, string b)
    {
        // With fewer than two characters there are no bigrams, so only exact equality scores.
        if (a.Length < 2 || b.Length < 2) return a == b ? 1 : 0;
        var bigrams = new Dictionary<string, int>(StringComparer.Ordinal);
        // Counts bigrams of a as a multiset; each matching bigram of b uses up one count, so
        // repeats are not overcounted. "abab" against "ab" has bigrams {ab: 2, ba: 1} and a single
        // match, giving 2×1/(3+1) = 0.5.
        for (int i = 0; i + 1 < a.Length; i++)
        {
            var bg = a.Substring(i, 2);
            bigrams[bg] = bigrams.GetValueOrDefault(bg) + 1;
        }
        int matches = 0;
        for (int i = 0; i + 1 < b.Length; i++)
        {
            var bg = b.Substring(i, 2);
            if (bigrams.TryGetValue(bg, out var count) && count > 0)
            {
                bigrams[bg] = count - 1;
                matches++;
            }
        }
        // The denominator is the total number of bigrams in both strings, so the result stays
        // within 0–1.
        return 2.0 * matches / (a.Length - 1 + b.Length - 1);
    }
}
