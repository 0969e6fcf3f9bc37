/*
 * Maps free-form tag input onto six canonical tags and scores how well a stored entry's tags fit a
 * query. Split is the common core: it splits on the separator list, maps aliases
 * case-insensitively to canonical tags, keeps unknown parts separately, and caps canonical tags at
 * three in All order; Normalize and Resolve build on it. When no supplied tag is recognized,
 * Resolve falls back to Infer, which counts keyword hits per rule in the text. Parse and Boost
 * read stored comma strings back and turn any overlap with the query tags into a ranking
 * multiplier.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆类型标签 —— 每条可选地带几个固定 tag，
/// 召回/搜索时若查询者也关心同一类型则命中加权（0.35 助推，见 <see cref="Boost"/>）。
/// 系统规模化（几百上千条）时能用 tag 预过滤/汇总，而不是全靠向量噪声近邻。
/// </summary>
public static class MemoryTags
{
    public const string Manuscript = "manuscript";
    public const string Journal = "journal";
    public const string Advisor = "advisor";
    public const string Citation = "citation";
    public const string Term = "term";
    public const string Method = "method";

    /// <summary>主 tag 集合（全小写英文规范值）。</summary>
    public static readonly IReadOnlyList<string> All =
        new[] { "manuscript", "journal", "advisor", "citation", "term", "method" };

    // ---------- 别名（归一化）：归一化字典 ----------
    // 键按 OrdinalIgnoreCase 比较（中文不受影响）；
    // 仅规范到 6 个主标签，不识别的 tag 原样保留（用户自由打，命名有意义即可）。
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        // manuscript
        ["manuscript"] = "manuscript", ["稿件"] = "manuscript", ["正文"] = "manuscript",
        ["初稿"] = "manuscript", ["草稿"] = "manuscript", ["draft"] = "manuscript",
        ["paper"] = "manuscript", ["论文"] = "manuscript", ["降重"] = "manuscript",
        // journal
        ["journal"] = "journal", ["期刊"] = "journal", ["投稿"] = "journal",
        ["发表"] = "journal", ["venue"] = "journal", ["杂志"] = "journal", ["学报"] = "journal",
        // advisor
        ["advisor"] = "advisor", ["导师"] = "advisor", ["指导老师"] = "advisor",
        ["评审"] = "advisor", ["答辩"] = "advisor", ["意见"] = "advisor", ["teacher"] = "advisor",
        // citation
        ["citation"] = "citation", ["引用"] = "citation", ["参考文献"] = "citation",
        ["文献"] = "citation", ["引文"] = "citation", ["reference"] = "citation",
        ["references"] = "citation", ["ref"] = "citation",
        // term
        ["term"] = "term", ["术语"] = "term", ["定义"] = "term", ["概念"] = "term",
        ["名词"] = "term", ["glossary"] = "term", ["concept"] = "term",
        // method
        ["method"] = "method", ["方法"] = "method", ["流程"] = "method", ["经验"] = "method",
        ["技巧"] = "method", ["skill"] = "method", ["lesson"] = "method", ["procedural"] = "method",
    };

    /// <summary>
    /// ASCII and full-width commas and semicolons both separate tags, as does any whitespace, so a
    /// multi-word tag is split into separate parts.
    /// </summary>
    private static readonly char[] Separators = { ',', '，', ';', '；', '/', '|', ' ', '\t', '\r', '\n' };

    /// <summary>归一化用户输入的标签串 → (recognized, others)。已知主标签按 <see cref="All"/> 顺序去重并取前 3，
    /// 杂标签原样去重。</summary>
    public static (List<string> recognized, List<string> others) Split(string? raw)
    {
        var recognized = new List<string>();
        var others = new List<string>();
        if (string.IsNullOrWhiteSpace(raw)) return (recognized, others);

        foreach (var part in raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var cleaned = part.Trim();
            if (cleaned.Length == 0) continue;

            if (Aliases.TryGetValue(cleaned, out var canon))
            {
                // Several aliases map to one canonical tag, so 论文 and draft given together add
                // manuscript only once.
                if (!recognized.Contains(canon, StringComparer.Ordinal)) recognized.Add(canon);
            }
            else
            {
                // Unknown tags are deduplicated ignoring case but keep the spelling of their first
                // occurrence.
                if (!others.Contains(cleaned, StringComparer.OrdinalIgnoreCase)) others.Add(cleaned);
            }
        }

        // recognized 按 All 的固定顺序排序（稳定 tag 展示）
        var picked = recognized;
        // Reordering by All before the cap means the three kept tags are the first ones in
        // canonical order, not in typing order: citation,term,method,paper gives
        // manuscript,citation,term.
        recognized = All.Where(t => picked.Contains(t, StringComparer.Ordinal)).ToList();

        return (recognized.Take(MaxPerEntry).ToList(), others);
    }

    /// <summary>这一条最多取几个 tag（从输入枚举到 canonical 序的前 N）。</summary>
    public const int MaxPerEntry = 3;

    /// <summary>查询 tag 命中时的排序助推倍数（0.35 足以反转小差距的相关性排序）。</summary>
    public const double MatchBoost = 1.35;

    /// <summary>把用户输入的 tag 规范化为展示串（"mAnuScRiPt,   期刊, xyz"
    /// → "manuscript,journal"，不识别的 tag 不计入）。为空白时返回空串。</summary>
    public static string Normalize(string? raw)
    {
        // Unknown tags are dropped here, so input made only of unknown tags produces an empty
        // string.
        var (recognized, others) = Split(raw);
        return string.Join(",", recognized);
    }

    /// <summary>"记忆写入时顺便自动打 tag"：用户显式给的 tag 优先（<see cref="Normalize"/>），
    /// 为空时按文本关键词推断主类型（多个仅当命中多组关键词才多打，最多 3 个）；推断不到留空。</summary>
    public static string Resolve(string? supplied, string? text)
    {
        var (recognized, _) = Split(supplied);
        // Supplied tags win only if at least one of them is recognized; input like xyz on its own
        // is treated as absent, and tags are inferred from the text instead.
        if (recognized.Count > 0) return string.Join(",", recognized);
        return string.Join(",", Infer(text));
    }

    /// <summary>由文本关键词推断主类型（按 <see cref="All"/> 顺序，最多 3 个，无命中返回空）。
    /// 中文关键词直接子串匹配；英文词用字母数字边界子串匹配（避免 "ref" 命中 "preference"、
    /// "sci" 命中 "science"）。关键词取自产品语义：稿件/期刊/导师/引文/术语/方法。</summary>
    public static IReadOnlyList<string> Infer(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Array.Empty<string>();
        // Matching runs on a lowercased copy, so a keyword must itself be lowercase to ever hit.
        string lower = text.ToLowerInvariant();
        // ASCII 字母数字词集合（一次扫描建好）
        HashSet<string> ascii = AsciiWords(lower);

        // (tag, 命中数, 规则下标) — 按命中数降序取前 3；同分按 All 固定下标排序
        var hits = new List<(string tag, int count, int rule)>();
        for (int r = 0; r < InferRules.Length; r++)
        {
            int count = 0;
            foreach (var kw in InferRules[r].keywords)
            {
                // ASCII keywords need a whole-token match, so sci hits in "SCI 期刊" but not in
                // science; other keywords match as plain substrings, so 核心期刊 in the text also
                // counts 期刊 for the same rule.
                bool hit = IsAscii(kw) ? ascii.Contains(kw) : lower.Contains(kw, StringComparison.Ordinal);
                if (hit) count++;
            }
            // A rule scores one point for each distinct keyword found, not for each occurrence.
            if (count > 0) hits.Add((InferRules[r].tag, count, r));
        }
        var picked = hits
            .OrderByDescending(h => h.count)
            .ThenBy(h => h.rule)
            .Take(MaxPerEntry)
            .Select(h => h.tag)
            .ToHashSet(StringComparer.Ordinal);
        // Example: counts of manuscript 1, journal 2, citation 1 and method 1 keep journal first,
        // then manuscript and citation by rule order, and return them as manuscript, journal,
        // citation.
        return All.Where(t => picked.Contains(t)).ToList();
    }

    /// <summary>把字母数字连续段收集进 HashSet（英文推断词边界用）。</summary>
    private static HashSet<string> AsciiWords(string lower)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        var cur = new System.Text.StringBuilder();
        void Flush() { if (cur.Length > 0) { set.Add(cur.ToString()); cur.Clear(); } }
        foreach (char c in lower)
        {
            // Only a–z and 0–9 build tokens; any other character, CJK included, ends the current
            // token, so "doi号10" yields doi and 10.
            if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) cur.Append(c);
            else Flush();
        }
        // The final flush keeps a token that runs to the end of the string.
        Flush();
        return set;
    }

    private static bool IsAscii(string s)
    {
        // Digit-only keywords such as 7714 count as ASCII and so also need a whole-token match.
        foreach (var c in s) if (c > 127) return false;
        return true;
    }

    /// <summary>关键词 → 主 tag。英文关键词（sci/ei/doi/apa 等）的匹配一律词边界
    /// （<see cref="Infer"/> 走 AsciiWords 哈希查询），中文词保持 Contains。</summary>
    private static readonly (string tag, string[] keywords)[] InferRules =
    {
        ("manuscript", new[] { "稿件", "正文", "初稿", "草稿", "章节", "摘要", "引言", "绪论", "结论", "降重", "查重", "重复率", "改写", "润色", "字数", "全文",
                               "manuscript", "abstract", "draft" }),
        ("journal",    new[] { "期刊", "投稿", "杂志", "学报", "sci", "ei", "核心期刊", "影响因子", "分区", "审稿", "录用", "拒稿", "退修", "版面费", "发表",
                               "journal", "submission" }),
        ("advisor",    new[] { "导师", "指导老师", "老师", "评审", "答辩", "批注", "修改意见", "审阅", "开题", "中期检查",
                               "advisor", "supervisor" }),
        ("citation",   new[] { "参考文献", "引文", "引用", "文献", "7714", "apa", "mla", "endnote", "noteexpress", "zotero", "doi", "脚注", "出处",
                               "citation", "bibliography" }),
        ("term",       new[] { "术语", "定义", "概念", "名词", "缩写", "译名", "英文对照", "是指",
                               "definition", "glossary" }),
        ("method",     new[] { "方法", "流程", "步骤", "实验", "算法", "数据分析", "统计", "问卷", "仿真", "复现", "技巧", "经验", "工具",
                               "method", "methodology", "experiment", "workflow" }),
    };

    /// <summary>把存储值（"a,b"）切回 tag 集合。</summary>
    public static HashSet<string> Parse(string? stored)
    {
        // The set ignores case, so Boost matches query tags against stored ones
        // case-insensitively; unknown stored tags take part as well.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(stored)) return set;
        foreach (var part in stored.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            var cleaned = part.Trim();
            if (cleaned.Length <= 0) continue;
            set.Add(cleaned);
        }
        return set;
    }

    /// <summary>查询 tag 集 vs 行 tag 集求交；命中（任一 query tag 在行 tag 里）则返回
    /// <see cref="MatchBoost"/>，否则 1.0。空查询集 / 空行 tag → 恒 1.0。</summary>
    public static double Boost(string? storedTags, IReadOnlyCollection<string>? queryTags)
    {
        if (queryTags == null || queryTags.Count == 0) return 1.0;
        var stored = Parse(storedTags);
        // An entry with no tags is neither boosted nor penalized.
        if (stored.Count == 0) return 1.0;
        // The result is a multiplier, and one matching tag or several both give 1.35.
        return queryTags.Any(q => stored.Contains(q)) ? MatchBoost : 1.0;
    }

    /// <summary>模型提示用 ："manuscript/journal/advisor/citation/term/method"（Recall 的 tag 条款）</summary>
    public static string Describe() => string.Join("/", All);
}
