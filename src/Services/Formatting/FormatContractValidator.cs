/*
 * Checks declarative format profiles and plans before use, collecting problems into a
 * FormatContractValidation as errors or warnings instead of throwing. ValidateProfile replaces
 * null collections on the profile with empty ones. It then checks the schema tag, identity fields,
 * enumerated kinds, capability declarations, part paths, region regexes and style sizes.
 * ValidatePlan does the same for a plan and then cross-checks it against its profile: id and
 * version must match, the output must not overwrite the input or the profile, and each enabled
 * operation must name a registered capability that the profile does not reject. Risky capabilities
 * must require confirmation, and dependencies must exist and form no cycle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcademicPaperAssistant.Models.Formatting;
using System.Text.Json.Nodes;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>
/// Validates declarative format contracts.
/// Validation checks capability and safety boundaries, not just JSON shape.
/// </summary>
public static class FormatContractValidator
{
    public static FormatContractValidation ValidateProfile(FormatProfile profile)
    {
        var result = new FormatContractValidation();
        // A null profile yields a single error. Otherwise every check below runs and errors
        // accumulate, so one call reports all problems together.
        if (profile == null) { result.Errors.Add("FormatProfile 为空。"); return result; }

        // These assignments mutate the caller's profile, which lets the loops below iterate
        // without null guards.
        profile.Sources ??= new List<FormatProfileSource>();
        profile.Regions ??= new List<FormatRegionProfile>();
        profile.FrontParts ??= new List<FormatPartProfile>();
        profile.BackParts ??= new List<FormatPartProfile>();
        profile.Layout ??= new FormatLayoutProfile();
        profile.Styles ??= new Dictionary<string, FormatStyleProfile>();
        profile.Numbering ??= new FormatNumberingProfile();
        profile.Citations ??= new FormatCitationProfile();
        profile.Capabilities ??= new Dictionary<string, string>();
        profile.Evidence ??= new List<FormatEvidence>();
        profile.Unknowns ??= new List<string>();

        if (profile.Schema != "format-profile/v1") result.Errors.Add($"不支持的 Profile schema: {profile.Schema}");
        if (string.IsNullOrWhiteSpace(profile.Id)) result.Errors.Add("Profile.id 不能为空。");
        if (string.IsNullOrWhiteSpace(profile.Name)) result.Errors.Add("Profile.name 不能为空。");
        if (profile.Version < 1) result.Errors.Add("Profile.version 必须大于 0。");
        if (profile.DocumentKind is not ("thesis" or "journal" or "report" or "custom")) result.Errors.Add($"未知的 documentKind: {profile.DocumentKind}");
        if (profile.Backend is not ("docx" or "latex")) result.Errors.Add($"未知的 backend: {profile.Backend}");
        // The relational pattern rejects zero or negative values. A null value, if the type allows
        // one, fails the pattern and passes.
        if (profile.Layout.Columns is <= 0) result.Errors.Add("layout.columns 必须大于 0。");

        // An unregistered capability name only warns, while a state outside CapabilityStates is an
        // error. Both sets ignore case, so "Supported" is accepted.
        foreach (var (capability, state) in profile.Capabilities)
        {
            if (!KnownCapabilities.Contains(capability))
                result.Warnings.Add($"Profile 声明了尚未注册的能力: {capability}");
            if (!CapabilityStates.Contains(state))
                result.Errors.Add($"能力 {capability} 的状态非法: {state}");
        }

        // The single optional cover is wrapped in an array and filtered, so a null cover is
        // skipped while any present cover gets the same id and sourcePath checks as front and back
        // parts.
        var parts = new[] { profile.Cover }.Where(p => p != null).Concat(profile.FrontParts).Concat(profile.BackParts).ToList();
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part.Id)) result.Errors.Add("part.id 不能为空。");
            if (string.IsNullOrWhiteSpace(part.SourcePath)) result.Warnings.Add($"part {part.Id} 未声明 sourcePath，装配时会被跳过。");
        }

        foreach (var region in profile.Regions)
        {
            if (string.IsNullOrWhiteSpace(region.Role)) result.Errors.Add("region.role 不能为空。");
            foreach (var pattern in region.Patterns)
            {
                // Matching against an empty string forces the pattern to be parsed. An invalid
                // pattern throws ArgumentException, which becomes an error naming the region.
                try { System.Text.RegularExpressions.Regex.IsMatch("", pattern); }
                catch (ArgumentException ex) { result.Errors.Add($"区域 {region.Role} 的正则无效: {ex.Message}"); }
            }
        }

        foreach (var (role, style) in profile.Styles)
        {
            if (style.SizePt is <= 0) result.Errors.Add($"样式 {role} 的 sizePt 必须大于 0。");
            if (style.LineSpacingValue is <= 0) result.Errors.Add($"样式 {role} 的行距必须大于 0。");
        }

        return result;
    }

    public static FormatContractValidation ValidatePlan(FormatPlan plan, FormatProfile? profile)
    {
        var result = new FormatContractValidation();
        if (plan == null) { result.Errors.Add("FormatPlan 为空。"); return result; }

        plan.Operations ??= new List<FormatPlanOperation>();
        plan.UnresolvedQuestions ??= new List<string>();
        foreach (var operation in plan.Operations)
        {
            operation.Scope ??= new List<string>();
            operation.DependsOn ??= new List<string>();
            operation.Options ??= new JsonObject();
            operation.Messages ??= new List<string>();
        }

        if (plan.Schema != "format-plan/v1") result.Errors.Add($"不支持的 Plan schema: {plan.Schema}");
        if (string.IsNullOrWhiteSpace(plan.PlanId)) result.Errors.Add("Plan.planId 不能为空。");
        if (string.IsNullOrWhiteSpace(plan.InputPath)) result.Errors.Add("Plan.inputPath 不能为空。");
        if (string.IsNullOrWhiteSpace(plan.OutputPath)) result.Errors.Add("Plan.outputPath 不能为空。");

        // Plan-level checks run before this point, so their errors are still reported when the
        // profile is missing.
        if (profile == null)
        {
            result.Errors.Add("缺少 Plan 对应的 FormatProfile。");
            return result;
        }

        // The id comparison ignores case, but versions must match exactly. For example, a plan
        // built against version 2 fails against profile version 3.
        if (!string.Equals(plan.ProfileId, profile.Id, StringComparison.OrdinalIgnoreCase))
            result.Errors.Add("Plan.profileId 与当前 Profile 不匹配。");
        if (plan.ProfileVersion != profile.Version)
            result.Errors.Add("Plan 引用的 Profile 版本已变化，请重新生成计划。");
        if (PathEquals(plan.InputPath, plan.OutputPath))
            result.Errors.Add("输入与输出路径相同；默认禁止覆盖源文档。");
        if (PathEquals(plan.ProfilePath, plan.OutputPath))
            result.Errors.Add("输出路径不能覆盖计划使用的 Profile。");

        // Disabled operations are skipped entirely. They are never added to byId, so an enabled
        // step depending on one is reported as missing.
        var enabled = plan.Operations.Where(o => o.Enabled).ToList();
        var byId = new Dictionary<string, FormatPlanOperation>(StringComparer.OrdinalIgnoreCase);
        foreach (var op in enabled)
        {
            if (string.IsNullOrWhiteSpace(op.Id)) result.Errors.Add("operation.id 不能为空。");
            else if (!byId.TryAdd(op.Id, op)) result.Errors.Add($"Plan 中 operation.id 重复: {op.Id}");

            if (!KnownCapabilities.Contains(op.Capability))
            {
                result.Errors.Add($"未注册的能力: {op.Capability}");
                // An unregistered capability skips the state and confirmation checks, but its id
                // is already in byId, so other steps may still depend on it.
                continue;
            }

            // A capability absent from the profile map is treated as "unknown" and only warns. A
            // "supported" state or a declared null state matches none of the branches below.
            var state = profile.Capabilities.TryGetValue(op.Capability, out var declared) ? declared?.ToLowerInvariant() : "unknown";
            if (state == "unsupported")
                result.Errors.Add($"模板声明能力不支持: {op.Capability}");
            else if (state == "unknown")
                result.Warnings.Add($"模板尚未确认能力: {op.Capability}");
            else if (state == "not_applicable")
                result.Errors.Add($"该能力对当前模板不适用: {op.Capability}");

            // Risky capabilities are valid only when the operation sets RequiresConfirmation.
            if (RiskyCapabilities.Contains(op.Capability) && !op.RequiresConfirmation)
                result.Errors.Add($"能力 {op.Capability} 必须要求用户确认。");
        }

        // Dependencies are checked in a second pass, so an operation may depend on one listed
        // after it.
        foreach (var op in enabled)
        {
            foreach (var dependency in op.DependsOn)
                if (!byId.ContainsKey(dependency))
                    result.Errors.Add($"能力 {op.Id} 依赖未启用/不存在的步骤: {dependency}");
        }
        // The cycle check only follows dependencies that resolve to enabled operations, so a
        // missing dependency cannot cause a false cycle report.
        if (HasDependencyCycle(enabled))
            result.Errors.Add("Plan.operations 存在依赖循环。");

        return result;
    }

    private static readonly HashSet<string> CapabilityStates = new(StringComparer.OrdinalIgnoreCase)
        { "supported", "unsupported", "unknown", "not_applicable" };

    private static readonly HashSet<string> KnownCapabilities = new(StringComparer.OrdinalIgnoreCase)
    {
        "apply_styles",
        "apply_page_layout",
        "renumber_headings",
        "format_numeric_citations",
        "assemble_regions",
        "build_toc",
        "validate_format",
        "two_column_layout"
    };

    /// <summary>
    /// A subset of KnownCapabilities for which ValidatePlan demands user confirmation.
    /// </summary>
    private static readonly HashSet<string> RiskyCapabilities = new(StringComparer.OrdinalIgnoreCase)
    {
        "renumber_headings",
        "format_numeric_citations",
        "assemble_regions"
    };

    /// <summary>
    /// Depth-first search: visiting holds the ids on the current path and visited holds every id
    /// already entered. If A depends on B and B depends on A, Visit(A) enters B, which finds A
    /// still in visiting and returns true.
    /// </summary>
    private static bool HasDependencyCycle(IReadOnlyList<FormatPlanOperation> operations)
    {
        // Null ids are skipped and duplicate ids collapse to their first operation, matching how
        // ValidatePlan builds its own byId.
        var byId = operations.Where(o => o.Id != null).GroupBy(o => o.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        bool Visit(string id)
        {
            if (visiting.Contains(id)) return true;
            // A node already fully explored returns false at once, so each operation is expanded
            // only once across all roots.
            if (!visited.Add(id)) return false;
            visiting.Add(id);
            if (byId.TryGetValue(id, out var operation))
            {
                foreach (var dependency in operation.DependsOn)
                    if (byId.ContainsKey(dependency) && Visit(dependency)) return true;
            }
            // Leaving the path here matters. In a diamond where A depends on B and C and both
            // depend on D, reaching D again from C would otherwise be read as a cycle.
            visiting.Remove(id);
            return false;
        }

        return operations.Any(o => o.Id != null && Visit(o.Id));
    }

    /// <summary>
    /// GetFullPath resolves relative paths against the current directory before comparing. If it
    /// throws, as it does for a null or empty path, the raw strings are compared instead.
    /// </summary>
    private static bool PathEquals(string left, string right)
    {
        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }
}
