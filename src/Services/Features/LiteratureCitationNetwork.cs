/*
 * Groups a literature item's citation links into three lists: references, citing links and
 * external references.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

public sealed record LiteratureCitationNetwork(
	IReadOnlyList<LiteratureCitationLink> References,
	IReadOnlyList<LiteratureCitationLink> CitedBy,
	IReadOnlyList<LiteratureCitationLink> ExternalReferences);
