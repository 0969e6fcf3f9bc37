/*
 * Declares immutable records that carry outcomes of literature operations: success flags,
 * messages, counts and item identifiers, plus collection and citation-link data.
 */
namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// ItemId defaults to 0 when a caller leaves it out.
/// </summary>
public sealed record LiteratureImportItem(string Source, bool Success, bool Duplicate, string Message, long ItemId = 0);
public sealed record LiteratureAttachmentMigrationResult(int Migrated, int Skipped, int Missing);
public sealed record LiteratureCollection(long Id, string Name, long? ParentId, int SortOrder, int ItemCount);
public sealed record LiteratureEnrichmentResult(bool Success, string Message, int Written);
public sealed record LiteratureCitationLink(long ItemId, string Title, string Authors, string Year, string Doi, string Direction, string Origin, double? Confidence, string Evidence)
{
    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a
    /// with-expression, and otherwise stays 0.
    /// </summary>
    public long ExternalId { get; init; }
}
public sealed record LiteraturePromotionResult(bool Success, long ItemId, string Message);
