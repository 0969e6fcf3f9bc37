/*
 * Immutable records that carry literature fields as plain strings: one with reading status,
 * citation key, rating and tags, and one with bibliographic fields only.
 */
namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// When omitted, Rating defaults to 0 and Tags to an empty string.
/// </summary>
public sealed record LiteratureMetadataDraft(
    string Title,
    string Authors,
    string Year,
    string Journal,
    string Doi,
    string ArxivId,
    string VolumePages,
    string AbstractText,
    string Url,
    string ReadingStatus,
    string CitationKey,
    int Rating = 0,
    string Tags = "");

/// <summary>
/// Holds the same fields as the record above up to Url, with the abstract named Abstract rather
/// than AbstractText.
/// </summary>
public sealed record LiteratureRecordDraft(
    string Title,
    string Authors,
    string Year,
    string Journal,
    string Doi,
    string ArxivId,
    string VolumePages,
    string Abstract,
    string Url);
