/*
 * Turns one free-text reference line into a ParsedCitation. It strips any leading list number,
 * then takes a DOI and a year by regex, picks a title, and treats the text before that title as
 * the author list. The title is found first because ExtractAuthors needs it to cut the author
 * segment. Journal is left empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services;

public static class CitationParser
{
    /// <summary>
    /// Group 1 takes the DOI that follows "doi:", "doi " or a doi.org URL; Parse trims a trailing
    /// period, which the character class would otherwise keep.
    /// </summary>
    private static readonly Regex _doiRe = new(@"(?:doi[:\s/]+|https?://doi\.org/)([\w.\-/()]+)", RegexOptions.IgnoreCase);
    /// <summary>
    /// Only 19xx or 20xx, bounded by start, space, comma or bracket on the left and by punctuation
    /// or the end on the right, so digits inside a longer number are skipped. The first match wins.
    /// </summary>
    private static readonly Regex _yearRe = new(@"(?:^|[\s,\(\[])((19|20)\d{2})(?:[\s,\.\)\]]|$)");
    private static readonly Regex _gbTitleRe = new(@"(?:^|\.\s*)([^.\[\]]{4,}?)\s*" + WordCitationParser.DocTypeMarkRe.ToString(), RegexOptions.IgnoreCase);

    public static ParsedCitation Parse(string line)
    {
        var result = new ParsedCitation { Raw = line?.Trim() ?? string.Empty };
        if (string.IsNullOrWhiteSpace(line)) return result;

        // Removes list markers such as "[12] ", "(3)" or "7. " before anything is matched.
        var text = Regex.Replace(line.Trim(), @"^[\[\(]?\d+[\]\)\.\s]+", "");
        text = text.Trim();

        var doiMatch = _doiRe.Match(text);
        if (doiMatch.Success)
            result.Doi = doiMatch.Groups[1].Value.TrimEnd('.');

        var yearMatch = _yearRe.Match(text);
        if (yearMatch.Success)
            result.Year = yearMatch.Groups[1].Value;

        result.Title = ExtractTitle(text);
        result.Authors = ExtractAuthors(text, result.Title);

        return result;
    }

    private static string ExtractTitle(string text)
    {
        // Title sources are tried in order: a double-quoted run of at least 8 characters, then a
        // single-quoted one, then a run ending at a WordCitationParser.DocTypeMarkRe match, then
        // the first sentence segment that passes the filters below.
        var quotedMatch = Regex.Match(text, @"[""""]([^""""]{8,})[""""]");
        if (quotedMatch.Success)
            return quotedMatch.Groups[1].Value.Trim();

        quotedMatch = Regex.Match(text, @"'([^']{8,})'");
        if (quotedMatch.Success)
            return quotedMatch.Groups[1].Value.Trim();

        var gbMatch = _gbTitleRe.Match(text);
        if (gbMatch.Success)
            return gbMatch.Groups[1].Value.Trim();

        // The first dot-separated segment is skipped because it normally holds the authors.
        // Results are capped at 200 characters.
        var parts = text.Split('.');
        foreach (var part in parts.Skip(1))
        {
            var trimmed = part.Trim();
            if (trimmed.Length < 4) continue;
            if (_notTitleRe.IsMatch(trimmed)) continue;
            // Skips segments ending in a comma and a capital initial, such as "Smith, J".
            if (Regex.IsMatch(trimmed, @",\s*\p{Lu}$")) continue;
            if (trimmed.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;
            return trimmed.Length > 200 ? trimmed[..200] : trimmed;
        }

        return text.Length > 200 ? text[..200] : text;
    }

    private static List<string> ExtractAuthors(string text, string title)
    {
        var authors = new List<string>();

        // 取标题之前的作者段
        int titleIdx = title.Length > 0 ? text.IndexOf(title, StringComparison.OrdinalIgnoreCase) : -1;
        // Uses the whole text when the title is missing or starts at index 0.
        string authorPart = titleIdx > 0 ? text[..titleIdx] : text;

        var parts = authorPart.Replace("；", ";").Replace("，", ",").Split(new[] { ';', ',', '&' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var p in parts)
        {
            // Drops years like "(2020a)", then keeps pieces of 2 to 49 characters that are not a
            // bare four-digit number.
            var trimmed = Regex.Replace(p, @"\((?:19|20)\d{2}[a-z]?\)", "").Trim().TrimEnd('.', ' ');
            if (trimmed.Length > 1 && trimmed.Length < 50 && !Regex.IsMatch(trimmed, @"^\d{4}$"))
                authors.Add(trimmed);
        }

        return authors;
    }

    /// <summary>
    /// Matches segments holding only a year and page or volume numbers, for example "2020, 15(3):
    /// 45-67".
    /// </summary>
    private static readonly Regex _notTitleRe = new(@"^\(?(?:19|20)\d{2}[a-z]?\)?[\s\d,;:：\(\)\-–—]*$");
}
