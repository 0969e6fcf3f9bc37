using System;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>One row in a memory's lifecycle.
/// Why an event and not just a column: columns tell you "what it is" (what the
/// row looks like now), events tell you "how it got there" — who wrote it, who
/// decayed it, who edited it, were any conflicts skipped. The current row does
/// not keep this history; the events table is the forensic base.
/// Two-source relationship: the Source column on agent_memory occupies the
/// "manual/agent" dimension (what persists), and an event's Source is the
/// in-process call-site taxon (human/executor/distill/decay/health/curator...).</summary>
public sealed class MemoryEvent
{
	/// <summary>
	/// Id identifies the event itself, while MemoryId points at the memory row, so one memory can
	/// own many events.
	/// </summary>
	public long Id { get; set; }
	public long MemoryId { get; set; }
	/// <summary>
	/// No default is assigned, so a CreatedAt left unset stays DateTime.MinValue.
	/// </summary>
	public DateTime CreatedAt { get; set; }
	// Event name (frozen strings, do not hand-write SQL).
	public string Event { get; set; } = "";
	// Who triggered it: human / executor / distill / decay / health
	public string Actor { get; set; } = "";
	// In-process call-site taxon (distill / executor / decay / human / health)
	public string Source { get; set; } = "";
	// All empty string, not NULL — matching the agent_memory NOT NULL convention.
	public string BeforeHash { get; set; } = "";
	public string AfterHash { get; set; } = "";
	// JSON payload describing the event; machine-readable at all times.
	public string Payload { get; set; } = "";
	// The session ID / project active while the caller did the write.
	public string SessionId { get; set; } = "";
	/// <summary>
	/// SessionId and Project also default to empty, so an event written outside any session still
	/// keeps the non-null convention.
	/// </summary>
	public string Project { get; set; } = "";
}

/// <summary>A memory's replay result.</summary>
public sealed record MemoryReplay(
	bool Found,
	long Id,
	string Content,
	string ContentHash,
	bool IsArchived,
	long SupersededBy,
	DateTime UpdatedAt,
	int EventCount,
	string LastEvent,
	// Whether the current content hash matches the latest hash recorded in the
	// events table. A manual DB edit that bypassed the event chain yields false.
	bool HashMatches,
	// Whether the row's content/archived state no longer reflects what the
	// latest events say (e.g. an archive event while the row is not archived).
	bool RowDrift);
