/*
 * Immutable records for prompt context: the request inputs for a turn, the assembled base,
 * variable and suffix prompt parts with optional memory, project and handoff context and sections,
 * and a per-section token report.
 */
namespace AcademicPaperAssistant.Services.Agent;

using System.Collections.Generic;

public sealed record ContextRequest(
    string SessionId,
    string UserMessage,
    string SystemPrompt,
    string Project,
    string WorkspaceRules,
    int HistoryCount,
    ToolCategory? Scene = null);

public sealed record ContextAssembly(
    string BasePrompt,
    string VariablePrompt,
    string UserTurnSuffix,
    ToolCategory? Scene,
    string? MemoryContext,
    string? ProjectContext,
    string? HandoffContext,
    IReadOnlyList<PromptSection> PromptSections);

public sealed record PromptSectionReport(
    string Id,
    string Scope,
    int Priority,
    int Budget,
    int Tokens);
