/*
 * Scores text from 0 to 100 for AI-writing traits by combining regex phrase hits with statistics
 * on sentence rhythm and repetition. It also offers an automatic cleanup and builds advice for a
 * rewrite prompt. Analyze runs every entry of Patterns over the text, splits sentences and tokens
 * with SentenceSplit and TokenRx, and blends both parts into Score. AutoFix uses only the separate
 * Fixes table and does not rescore. BuildPromptInjection looks advice up in Patterns by name, so
 * pattern names must stay unique.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant;

/// <summary>一类 AI 写作痕迹在文本中的命中。</summary>
public class PatternMatch
{
    public string PatternName { get; set; } = string.Empty;
    /// <summary>每处命中的权重（1~3）。</summary>
    public double Weight { get; set; }
    /// <summary>
    /// Every matched string in order, duplicates kept; their count times Weight feeds the pattern
    /// score.
    /// </summary>
    public List<string> Matches { get; set; } = new();
}

/// <summary>AutoFix 的结果：修正后的文本和所做的每处修正。</summary>
public class AutoFixResult
{
    public string Text { get; set; } = string.Empty;
    public List<string> Fixes { get; set; } = new();
}

/// <summary>
/// 本地 AI 特征库：按套话、机械连接、空泛拔高等模式和句长节奏、词汇多样性等统计量
/// 给文本打 0~100 的 AI 指数，并能删去纯套话（AutoFix）、为改写提示词生成针对性建议。
/// </summary>
public static class AiPatternAnalyzer
{
    private sealed record Pattern(string Name, double Weight, Regex Rx, string Advice);

    /// <summary>
    /// Every pattern is compiled and case-insensitive; case matters only for the English
    /// alternatives.
    /// </summary>
    private static Pattern P(string name, double weight, string rx, string advice)
        => new(name, weight, new Regex(rx, RegexOptions.Compiled | RegexOptions.IgnoreCase), advice);

    private static readonly Pattern[] Patterns =
    {
        P("套话开头", 2.5, @"随着[^，。]{1,20}的(?:快速|飞速|迅猛|不断|蓬勃)?发展|在当今(?:社会|时代|世界)|众所周知|近年来，随着|In today's (?:rapidly|fast)[\w\- ]*world",
            "删去时代背景式开头，直接从研究对象或问题写起"),
        P("总结套话", 2.0, @"综上所述|总而言之|总的来说|由此可见|In conclusion|To sum up",
            "去掉总结提示语，让结论句本身承担总结"),
        P("机械连接词", 1.5, @"值得注意的是|需要指出的是|值得一提的是|不可否认|与此同时|此外，|另外，|It is worth noting that|Furthermore,|Moreover,|Additionally,",
            "减少机械连接词，用句间逻辑自然衔接"),
        P("首先其次最后", 2.0, @"首先[，,][^。]*?其次[，,][^。]*?(?:最后|再次)[，,]|First(?:ly)?,[^.]*?Second(?:ly)?,[^.]*?(?:Finally|Lastly),",
            "打破“首先…其次…最后”的并列模板，按内容轻重组织"),
        P("空泛拔高", 2.0, @"具有(?:十分|非常|极其)?重要的?(?:理论|现实|实践)?(?:意义|价值)|发挥着?(?:重要|关键|不可替代)的?作用|起到了?至关重要的作用|至关重要|不可或缺|plays? a (?:crucial|vital|pivotal) role",
            "把“具有重要意义”之类的评价换成具体作用或数据"),
        P("宏大叙事", 2.0, @"奠定了?坚实的?基础|提供了?(?:有力|重要|坚实)的?(?:支撑|保障|参考|借鉴)|具有广阔的?(?:应用)?前景|开辟了?新的?(?:道路|途径|思路)|paves? the way",
            "删去空泛的前景展望，写清楚具体贡献"),
        P("模板化表达", 1.0, @"进行了?深入的?(?:研究|探讨|分析)|从多个(?:维度|角度|层面)|全方位|多角度|多层次|不断(?:提升|提高|完善)|delve into|a myriad of",
            "换用具体动作和对象，少用“深入研究”“多维度”等笼统说法"),
    };

    /// <summary>可整段删除的纯套话（删去后句子仍通顺），以及可换成朴素说法的短语。</summary>
    private static readonly (Regex Rx, string Replacement, string Label)[] Fixes =
    {
        (new Regex(@"(?:值得注意的是|需要指出的是|值得一提的是|众所周知|不可否认)[，,]?", RegexOptions.Compiled), "", "删除填充语"),
        (new Regex(@"(?:综上所述|总而言之|总的来说)[，,]?", RegexOptions.Compiled), "", "删除总结套话"),
        (new Regex(@"It is worth noting that\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase), "", "删除填充语"),
        (new Regex(@"起到了?至关重要的作用", RegexOptions.Compiled), "起关键作用", "简化拔高表述"),
        (new Regex(@"进行了?深入的?(研究|探讨|分析)", RegexOptions.Compiled), "$1", "简化模板化表达"),
    };

    /// <summary>
    /// Splits after Chinese or ASCII sentence enders with a zero-width lookbehind, which keeps the
    /// punctuation on the sentence. It also splits after a lowercase letter or closing parenthesis
    /// followed by a period, where the whitespace after it is consumed.
    /// </summary>
    private static readonly Regex SentenceSplit = new(@"(?<=[。！？!?；;])|(?<=[a-z\)]\.)\s+", RegexOptions.Compiled);
    /// <summary>
    /// A token is one English word, one number with an optional decimal part, or one CJK character.
    /// Chinese is therefore counted per character and English per word.
    /// </summary>
    private static readonly Regex TokenRx = new(@"[A-Za-z]+|\d+(?:\.\d+)?|[\u4e00-\u9fff]", RegexOptions.Compiled);

    public static AiAnalysisResult Analyze(string text)
    {
        var result = new AiAnalysisResult();
        text ??= string.Empty;
        // Null or blank text returns a result whose scores all keep their defaults.
        if (string.IsNullOrWhiteSpace(text)) return result;

        foreach (var p in Patterns)
        {
            var hits = p.Rx.Matches(text).Select(m => m.Value).ToList();
            if (hits.Count > 0)
                result.Findings.Add(new PatternMatch { PatternName = p.Name, Weight = p.Weight, Matches = hits });
        }
        result.TotalMatches = result.Findings.Sum(f => f.Matches.Count);
        result.TemplateCount = result.TotalMatches;

        // 统计量：句长（字）、词元（汉字按字、英文按词）
        var sentences = SentenceSplit.Split(text).Select(s => s.Trim()).Where(s => TokenRx.IsMatch(s)).ToList();
        var lengths = sentences.Select(s => TokenRx.Matches(s).Count).ToList();
        var tokens = TokenRx.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();
        result.SentenceCount = sentences.Count;
        result.WordCount = tokens.Count;
        // Example: 3 hits in 600 tokens give 5.0 per thousand tokens.
        result.TemplateDensityPer1000 = tokens.Count > 0 ? Math.Round(result.TotalMatches * 1000.0 / tokens.Count, 1) : 0;
        if (lengths.Count > 0)
        {
            double mean = lengths.Average();
            // This is the population standard deviation of sentence lengths. Burstiness is that
            // deviation divided by the mean, so lower values mean more uniform sentences.
            double sd = Math.Sqrt(lengths.Average(l => (l - mean) * (l - mean)));
            result.AvgSentenceLength = mean;
            result.SentenceLengthVariation = sd;
            result.Burstiness = mean > 0 ? sd / mean : 0;
            result.CommasPerSentence = text.Count(c => c is '，' or ',') / (double)lengths.Count;
        }
        // 词汇多样性用相邻两词元组合计，避免汉字单字天然重复拉低比值
        var bigrams = tokens.Zip(tokens.Skip(1), (a, b) => a + b).ToList();
        // Example: tokens a b a b give the bigrams ab, ba and ab, so the ratio is 2/3. With fewer
        // than two tokens the ratio is 1.
        result.TypeTokenRatio = bigrams.Count > 0 ? bigrams.Distinct().Count() / (double)bigrams.Count : 1;
        var trigrams = tokens.Zip(tokens.Skip(1), tokens.Skip(2)).Select(t => t.First + t.Second + t.Third).ToList();
        // Each extra occurrence of a trigram counts once. A trigram seen three times adds 2 to the
        // numerator.
        result.TrigramRepetition = trigrams.Count > 0
            ? trigrams.GroupBy(t => t).Where(g => g.Count() > 1).Sum(g => g.Count() - 1) / (double)trigrams.Count : 0;

        // 模式分：加权命中数按篇幅开方归一（同样的套话，短文更显眼）
        double weighted = result.Findings.Sum(f => f.Weight * f.Matches.Count);
        // Texts of up to 100 tokens use a divisor of 1. Example: one opening hit (2.5) plus one
        // summary hit (2.0) in 400 tokens give 4.5 × 20 / √4 = 45. The result is capped at 100.
        result.PatternScore = (int)Math.Min(100, Math.Round(weighted * 20 / Math.Sqrt(Math.Max(1, tokens.Count / 100.0))));

        // 均匀度分：句长变化小、词汇重复多都更像模型输出；句子太少时不计
        if (result.SentenceCount >= 3)
        {
            // Burstiness below 0.6 earns up to 70 points, a bigram ratio below 0.7 up to 15, and
            // trigram repetition up to 15, reaching the maximum at 0.15. Example: burstiness 0.3
            // with a high bigram ratio and no repeats gives 35. Combined with a pattern score of
            // 45, the final score is round(31.5 + 10.5) = 42.
            double u = Math.Clamp((0.6 - result.Burstiness) / 0.6, 0, 1) * 70
                     + Math.Clamp((0.7 - result.TypeTokenRatio) / 0.4, 0, 1) * 15
                     + Math.Clamp(result.TrigramRepetition / 0.15, 0, 1) * 15;
            result.UniformityScore = (int)Math.Round(u);
            result.Score = (int)Math.Round(result.PatternScore * 0.7 + result.UniformityScore * 0.3);
        }
        else
        {
            result.Score = result.PatternScore;
        }

        // Pattern types are listed by weighted hit count, heaviest first.
        result.Summary = result.Findings.Count == 0
            ? "未发现明显的AI写作模式"
            : "发现 " + string.Join("、", result.Findings.OrderByDescending(f => f.Weight * f.Matches.Count)
                .Select(f => $"{f.PatternName}{f.Matches.Count}处"));
        return result;
    }

    /// <summary>删去纯填充的套话、把几种拔高说法换成朴素表达；不改动其余文字。</summary>
    public static AutoFixResult AutoFix(string text)
    {
        var fixedText = text ?? string.Empty;
        var fixes = new List<string>();
        foreach (var (rx, replacement, label) in Fixes)
        {
            // Fixes run in table order, each on the previous output. The evaluator records every
            // replaced span with its label before substituting. Result expands $1, so the last
            // entry keeps only its captured verb.
            fixedText = rx.Replace(fixedText, m =>
            {
                fixes.Add($"{label}：「{m.Value}」");
                return m.Result(replacement);
            });
        }
        return new AutoFixResult { Text = fixedText, Fixes = fixes };
    }

    /// <summary>把检测结果写成改写提示词里的针对性建议；没有命中时返回空串。</summary>
    public static string BuildPromptInjection(AiAnalysisResult analysis)
    {
        if (analysis == null || analysis.Findings.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        sb.AppendLine($"【本地检测到的AI痕迹】（AI指数 {analysis.Score}/100）");
        foreach (var f in analysis.Findings.OrderByDescending(f => f.Weight * f.Matches.Count))
        {
            // Advice is looked up by pattern name; a finding whose name has no pattern gets empty
            // advice.
            var advice = Patterns.FirstOrDefault(p => p.Name == f.PatternName)?.Advice ?? "";
            // Up to three distinct matched strings are quoted as examples.
            var examples = string.Join("、", f.Matches.Distinct().Take(3).Select(m => $"「{m}」"));
            sb.AppendLine($"   - {f.PatternName}（{f.Matches.Count}处，如{examples}）：{advice}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Bounds are inclusive: 60 and above is strong, 30 to 59 is medium, and below 30 is natural.
    /// </summary>
    public static string GetScoreLabel(int score) => score switch
    {
        >= 60 => "AI痕迹明显",
        >= 30 => "AI痕迹中等",
        _ => "较自然"
    };

    /// <summary>与页面阈值滑块同一配色：≥60 红、≥30 橙、其余绿。</summary>
    public static string GetScoreColor(int score) => score switch
    {
        >= 60 => "#E74C3C",
        >= 30 => "#E67E22",
        _ => "#27AE60"
    };
}
