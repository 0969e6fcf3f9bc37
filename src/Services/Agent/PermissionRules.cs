/*
 * Immutable records for one permission rule and for the result of resolving a tool's required
 * permission level.
 */
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// ToolPattern holds either an exact tool name or a prefix ending in *.
/// </summary>
public sealed record PermissionRule(
    string Id,
    string ToolPattern,
    PermissionLevel Level,
    PermissionRuleSource Source,
    string Reason,
    bool RequiresContentScan = false);

public sealed record PermissionResolution(
    string ToolName,
    PermissionLevel Required,
    string RuleId,
    string RuleSource,
    string Reason,
    bool AllowsSessionElevation,
    bool RequiresContentScan);
