using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Token splitter for knowledge text: ASCII words of length ≥3 and CJK runs
/// of 2–4 characters. Shorter Latin words are not returned.
/// </summary>
public static class KnowledgeTokenizer
{
    /// <summary>
    /// The Latin part is ASCII only, so accented letters and digits split words. CJK runs are cut
    /// greedily without overlap. A 7-character run gives 4 + 3. A 5-character run gives one
    /// 4-character token, and the fifth character is lost because a single character never matches.
    /// </summary>
    private const string TokenPattern = @"[a-zA-Z]{3,}|[\u4E00-\u9FFF]{2,4}";

    /// <summary>Distinct tokens (case-insensitive), at most <paramref name="max"/>.</summary>
    public static List<string> Tokenize(string text, int max = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();
        // Distinct keeps the first casing seen. Take runs after it, so max counts unique tokens,
        // and max ≤ 0 yields an empty list.
        return Regex.Matches(text, TokenPattern)
            .Select(m => m.Value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(max)
            .ToList();
    }

    /// <summary>Occurrences of <paramref name="term"/> in <paramref name="text"/> (ordinal, case-insensitive).</summary>
    public static int CountOccurrences(string text, string term)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(term)) return 0;
        int count = 0, idx = 0;
        // Matches do not overlap: "aaaa" contains "aa" twice, not three times.
        while ((idx = text.IndexOf(term, idx, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            count++;
            idx += term.Length;
        }
        return count;
    }
}
