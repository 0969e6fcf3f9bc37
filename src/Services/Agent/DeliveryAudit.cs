/*
 * Stateless checks that decide whether an assistant round is a summary-style delivery that nearly
 * repeats the previous one. Texts are normalized to lower-case letters and digits and compared by
 * character-bigram Jaccard similarity, and IsDuplicate adds minimum-length and threshold gates.
 * IsExplicitRepeatRequest and IsSummaryLike are keyword tests, and BuildFoldedNotice produces the
 * replacement text. Callers decide how to combine them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 交付物去重的纯逻辑判定器（无状态，可独立测试）。
/// 目的：识别"交付轮"——整轮只交付汇总/结论/验收报告类内容，且与上一交付轮近乎相同；
/// 用户没显式要求重复时返回占位符，省掉这种纯转述轮次的输出 token。
/// </summary>
public static class DeliveryAudit
{
    /// <summary>参与相似度比较的最小字符数；更短的回复不视为可比交付物。</summary>
    public const int MinComparableChars = 200;
    /// <summary>归一化字符双字母组相似度达到该值判定为重复。</summary>
    public const double DuplicateThreshold = 0.95;
    /// <summary>超过该长度且带汇总语气的纯文本轮次才算"交付轮"。</summary>
    public const int SummaryMinChars = 400;

    /// <summary>
    /// Phrases whose presence anywhere in a user message counts as an explicit request to repeat.
    /// </summary>
    private static readonly string[] RepeatCues =
        { "再说一遍", "再发一遍", "再贴一次", "再来一遍", "再讲一遍", "重复一遍",
          "重新发", "重发", "复述", "原样输出", "全文再" };

    /// <summary>
    /// Keywords that mark a long enough reply as a summary or report.
    /// </summary>
    private static readonly string[] SummaryCues =
        { "汇总", "总结", "结论", "验收报告", "复测报告", "交付报告", "结果如下", "汇报" };

    /// <summary>归一化：只保留字母与数字（含中文），统一小写。</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>
    /// 两段文本的字符双字母组 Jaccard 相似度（0~1）；对措辞微变也稳健。
    /// 空文本或归一化后为空视为 0。
    /// </summary>
    public static double Similarity(string? a, string? b)
    {
        var na = Normalize(a);
        var nb = Normalize(b);
        if (na.Length == 0 || nb.Length == 0) return 0;
        if (string.Equals(na, nb, StringComparison.Ordinal)) return 1;
        // 长度相差过大直接判不重复，省去构建双字母组集合
        if (Math.Min(na.Length, nb.Length) * 2 < Math.Max(na.Length, nb.Length)) return 0;

        var ga = Bigrams(na);
        var gb = Bigrams(nb);
        if (ga.Count == 0 || gb.Count == 0) return 0;
        // Counts bigrams of a that also occur in b; e.g. 'abcd' and 'abce' share ab and bc out of
        // {ab, bc, cd} and {ab, bc, ce}, giving 2 / 4 = 0.5.
        var inter = ga.Count(gb.Contains);
        var union = ga.Count + gb.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    private static HashSet<string> Bigrams(string s)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i + 1 < s.Length; i++) set.Add(s.Substring(i, 2));
        return set;
    }

    /// <summary>当前交付与上一交付相似度达到阈值即判重复。</summary>
    public static bool IsDuplicate(string? current, string? previous)
    {
        if (current == null || previous == null) return false;
        // Length is measured on the trimmed raw text before normalization, so punctuation and
        // inner spaces still count toward the 200.
        if (current.Trim().Length < MinComparableChars ||
            previous.Trim().Length < MinComparableChars) return false;
        return Similarity(current, previous) >= DuplicateThreshold;
    }

    /// <summary>用户消息是否显式要求"再发/再说一遍"（忽略大小写的子串包含）。</summary>
    public static bool IsExplicitRepeatRequest(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage)) return false;
        return RepeatCues.Any(c => userMessage.Contains(c, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>一轮纯文本回复是否属于"汇总/结论/验收报告"交付轮（长度+语气 或 表格密集）。</summary>
    public static bool IsSummaryLike(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Trim().Length < SummaryMinChars) return false;
        if (SummaryCues.Any(c => text.Contains(c, StringComparison.Ordinal))) return true;
        // 表格密集：以 | 开头的行 ≥ 4（≥2 个竖线）视为汇总/报告类结构化输出
        var tableRows = text.Split('\n').Count(line =>
        {
            var t = line.TrimStart();
            // A table row is a line that starts with a pipe after its leading whitespace and
            // contains at least two pipes.
            return t.StartsWith("|", StringComparison.Ordinal) && t.Count(ch => ch == '|') >= 2;
        });
        return tableRows >= 4;
    }

    /// <summary>汇总类纯文本轮次计数。</summary>
    public static int CountSummarySegments(IEnumerable<string?> assistantTexts) =>
        assistantTexts.Count(IsSummaryLike);

    /// <summary>
    /// 生成替换重复汇总的折叠占位符。
    /// </summary>
    public static string BuildFoldedNotice(int currentChars, int previousChars, double similarity)
    {
        // Similarity is clamped to 0..1 and rounded to a whole percent, e.g. 0.956 shows as 96.
        var pct = (int)Math.Round(Math.Clamp(similarity, 0, 1) * 100);
        return $"> ♻️ 本轮内容与上一轮已交付的汇总重复（相似度 {pct}%，{currentChars} 字 vs {previousChars} 字），" +
               "已折叠，不再重复展开。需要重看请回复「重发上一轮汇总」。";
    }
}
