/*
 * Builds one reference-list entry as a single string: an optional "[n] " ordinal, then authors and
 * title, a type marker, then journal, year and volume/pages, and finally DOI and arXiv labels.
 * Each field's trailing period is trimmed first so the separators added here are not doubled.
 */
using System.Collections.Generic;
using System.Text;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>Generates a GB/T style reference entry from one scholarly record.</summary>
public static class CitationReferenceFormatter
{
    public const string SectionTitle = "参考文献";
    public const string JournalMarker = "[J]";
    public const string ElectronicMarker = "[EB/OL]";
    public const string DoiLabel = "DOI:";
    public const string ArxivLabel = "arXiv:";

    public static string FormatEntry(int ordinal, CitationTarget t, bool includeOrdinal = true)
    {
        var sb = new StringBuilder();
        if (includeOrdinal)
            sb.Append('[').Append(ordinal).Append("] ");

        var authors = TrimTrailingPeriod(t.Authors);
        var title = TrimTrailingPeriod(t.Title);
        if (authors.Length > 0)
            sb.Append(authors).Append(". ");
        sb.Append(title);

        var arxiv = TrimTrailingPeriod(t.ArxivId);
        var journal = TrimTrailingPeriod(t.Journal);
        // A journal takes precedence over arXiv for the marker, and with neither no marker is
        // written. Example: authors "A B", title "T", journal "J", year "2020" and volume/pages
        // "5(2):1-10" give "[1] A B. T[J]. J, 2020, 5(2):1-10."
        if (journal.Length > 0)
            sb.Append(JournalMarker);
        else if (arxiv.Length > 0)
            sb.Append(ElectronicMarker);

        var tail = new List<string>();
        if (journal.Length > 0) tail.Add(journal);
        var year = TrimTrailingPeriod(t.Year);
        if (year.Length > 0) tail.Add(year);
        var volPages = TrimTrailingPeriod(t.VolumePages);
        // Volume/pages appear only alongside a journal, so an arXiv-only entry shows just the
        // year.
        if (journal.Length > 0 && volPages.Length > 0) tail.Add(volPages);
        if (tail.Count > 0)
            sb.Append(". ").Append(string.Join(", ", tail));
        sb.Append('.');

        var doi = TrimTrailingPeriod(t.Doi);
        if (doi.Length > 0)
            sb.Append(' ').Append(DoiLabel).Append(doi).Append('.');
        if (arxiv.Length > 0)
            sb.Append(' ').Append(ArxivLabel).Append(arxiv).Append('.');

        return sb.ToString();
    }

    private static string TrimTrailingPeriod(string? text)
    {
        // Null becomes empty, and only one final ASCII or full-width period is removed, so
        // "Title.." becomes "Title.".
        var value = (text ?? "").Trim();
        if (value.EndsWith(".", System.StringComparison.Ordinal) ||
            value.EndsWith("。", System.StringComparison.Ordinal))
            value = value[..^1].TrimEnd();
        return value;
    }
}
