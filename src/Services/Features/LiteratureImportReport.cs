/*
 * Summarizes an import as per-item results, recomputing each count from the items' Success and
 * Duplicate flags on every read.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Features;

public sealed record LiteratureImportReport(IReadOnlyList<LiteratureImportItem> Items)
{
	/// <summary>
	/// A successful duplicate counts as a duplicate, not as imported.
	/// </summary>
	public int Imported => Items.Count(i => i.Success && !i.Duplicate);
	public int Duplicates => Items.Count(i => i.Duplicate);
	/// <summary>
	/// Duplicate is not checked here, so a failed duplicate counts in both Duplicates and Failed.
	/// </summary>
	public int Failed => Items.Count(i => !i.Success);
}
