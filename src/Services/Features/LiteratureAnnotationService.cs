/*
 * Records describe an annotation on a literature item: a quote, note and color, with an optional
 * page and a list of rectangles.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

public sealed record LiteratureAnnotationRect(double X, double Y, double W, double H);

public sealed record LiteratureAnnotation(
	long Id,
	long ItemId,
	int? Page,
	string Quote,
	string Note,
	string Color,
	DateTime CreatedAt)
{
	/// <summary>
	/// Starts as an empty array when the initializer does not set it.
	/// </summary>
	public IReadOnlyList<LiteratureAnnotationRect> Rects { get; init; } = Array.Empty<LiteratureAnnotationRect>();
}
