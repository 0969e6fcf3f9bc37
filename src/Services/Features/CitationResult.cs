/*
 * Holds one reference's bibliographic fields and renders them as GB/T 7714, APA or MLA strings.
 * Each formatter builds its string with a StringBuilder, adding a piece only when its field is
 * non-empty; Title is always written. APA authors are first reshaped by FormatAPAAuthor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 引用结果模型 — 支持多种引用格式输出
/// </summary>
public class CitationResult
{
    /// <summary>
    /// String fields default to empty, so the IsNullOrEmpty checks in the formatters skip unset
    /// parts.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public List<string> Authors { get; set; } = new();
    public string Year { get; set; } = string.Empty;
    public string Journal { get; set; } = string.Empty;
    public string Doi { get; set; } = string.Empty;
    public string VolumePages { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Abstract { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public int CitedByCount { get; set; }

    /// <summary>
    /// 生成 GB/T 7714 格式引用
    /// </summary>
    public string ToGBT()
    {
        var sb = new StringBuilder();

        // 作者
        if (Authors.Count > 0)
        {
            // At most three authors are listed; five authors give "A, B, C, 等. Title[J]. Journal,
            // 2020".
            sb.Append(string.Join(", ", Authors.Take(3)));
        }

        if (Authors.Count > 3)
        {
            sb.Append(", 等");
        }

        // With no authors the result begins with ". " before the title.
        sb.Append($". {Title}");

        if (!string.IsNullOrEmpty(Journal))
        {
            sb.Append($"[J]. {Journal}");
        }

        if (!string.IsNullOrEmpty(Year))
        {
            sb.Append($", {Year}");
        }

        if (!string.IsNullOrEmpty(Doi))
        {
            sb.Append($". DOI:{Doi}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// 生成 APA 格式引用
    /// </summary>
    public string ToAPA()
    {
        var sb = new StringBuilder();

        // 作者
        if (Authors.Count > 0)
        {
            // At most seven authors are listed. With eight or more, the eighth and later ones are
            // skipped except the last, giving "A1, …, A7, ... A9" for nine.
            var authorNames = Authors.Take(7).Select(FormatAPAAuthor);
            sb.Append(string.Join(", ", authorNames));
            if (Authors.Count > 7)
            {
                sb.Append(", ... " + FormatAPAAuthor(Authors.Last()));
            }
        }

        if (!string.IsNullOrEmpty(Year))
        {
            sb.Append($" ({Year}).");
        }

        sb.Append($" {Title}.");

        if (!string.IsNullOrEmpty(Journal))
        {
            sb.Append($" {Journal}.");
        }

        if (!string.IsNullOrEmpty(Doi))
        {
            // The DOI is written as a doi.org link instead of the "DOI:" prefix used by the other
            // formats.
            sb.Append($" https://doi.org/{Doi}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// 生成 MLA 格式引用
    /// </summary>
    public string ToMLA()
    {
        var sb = new StringBuilder();

        // 作者
        if (Authors.Count > 0)
        {
            // Only the first author is named; any further authors collapse into ", et al".
            sb.Append($"{Authors[0]}");
        }

        if (Authors.Count > 1)
        {
            sb.Append(", et al");
        }

        sb.Append($". \"{Title}.\"");

        if (!string.IsNullOrEmpty(Journal))
        {
            sb.Append($" {Journal},");
        }

        if (!string.IsNullOrEmpty(Year))
        {
            sb.Append($" {Year}.");
        }

        if (!string.IsNullOrEmpty(Doi))
        {
            sb.Append($" DOI:{Doi}.");
        }

        return sb.ToString();
    }

    private static string FormatAPAAuthor(string name)
    {
        // 简单处理：将 "First Last" 转为 "Last, F."
        var parts = name.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        // A single-word name is returned as passed, without trimming.
        if (parts.Length < 2)
        {
            return name;
        }

        var last = parts[^1];
        // Every word before the surname gives one initial: "John Ronald Tolkien" becomes "Tolkien,
        // J.R.".
        var initials = string.Concat(parts.Take(parts.Length - 1).Select(p => p[0] + "."));
        return last + ", " + initials;
    }
}
