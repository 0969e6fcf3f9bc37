/*
 * Immutable metadata for one tool: id, category, tier, minimum permission and alternate names.
 */
using System.Collections.Generic;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent
{
    public sealed record ToolDescriptor(
        string Id,
        ToolCategory Category,
        ToolTier Tier,
        PermissionLevel MinPermission,
        IReadOnlyList<string> Aliases);
}
