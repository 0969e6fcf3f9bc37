/*
 * Records that describe a filtered, sorted and paged literature listing request and the page of
 * items it returns.
 */
using AcademicPaperAssistant.Models;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Every filter is optional and null by default. Sort defaults to "updated", Page to 1 and PageSize
/// to 50.
/// </summary>
public sealed record LiteratureQuery(
    string? Search = null,
    long? CollectionId = null,
    string? ReadingStatus = null,
    string? Year = null,
    string? Author = null,
    string? Venue = null,
    string? Domain = null,
    string Sort = "updated",
    int Page = 1,
    int PageSize = 50);

/// <summary>
/// TotalCount is stored as its own value beside the Items list.
/// </summary>
public sealed record LiteratureListResult(IReadOnlyList<KnowledgeItem> Items, int TotalCount);
