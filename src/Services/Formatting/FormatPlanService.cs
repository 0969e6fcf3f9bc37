/*
 * Builds, saves, loads and re-checks format plans for a paper-formatting job. Create confirms that
 * the input, profile and optional analysis files exist and stores their full paths and SHA-256
 * hashes. It then turns the requested capabilities into ordered operations, flagging the ones that
 * need user confirmation. ValidatePlan later recomputes the same hashes, so a plan is rejected
 * once any referenced file has changed. Every save and load goes through the shared JsonOptions,
 * so plans, profiles and analyses round-trip with camelCase names and enums written as names.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;

namespace AcademicPaperAssistant.Services.Formatting;

public static class FormatPlanService
{
    /// <summary>
    /// Writing uses camelCase and reading ignores case, so files saved by SavePlan or SaveProfile
    /// load back through LoadPlan and LoadAnalysis with the same property mapping.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Case-insensitive: a capability in this set is always marked RequiresConfirmation, whatever
    /// support the profile declares for it.
    /// </summary>
    private static readonly HashSet<string> ConfirmationRequired = new(StringComparer.OrdinalIgnoreCase)
    {
        "renumber_headings", "format_numeric_citations", "assemble_regions", "build_toc"
    };

    /// <summary>
    /// Sort keys used by Create. A capability missing from this table gets 80, the same as
    /// assemble_regions. OrderBy is stable, so ties keep their request order:
    /// ["validate_format","custom","apply_styles"] becomes apply_styles(10), custom(80),
    /// validate_format(90).
    /// </summary>
    private static readonly Dictionary<string, int> OperationOrder = new(StringComparer.OrdinalIgnoreCase)
    {
        ["apply_styles"] = 10,["apply_page_layout"] = 20,["renumber_headings"] = 30,
        ["format_numeric_citations"] = 40,["build_toc"] = 60,["assemble_regions"] = 80,["validate_format"] = 90
    };

    public static FormatPlan Create(
        FormatProfile profile, string inputPath, string outputPath, string profilePath,
        IEnumerable<string> requestedCapabilities, string? analysisPath = null)
    {
        // A null sequence becomes an empty list and blank entries are dropped; an empty request
        // yields a draft plan with no operations.
        var requested = requestedCapabilities?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? [];
        // Existence is checked before hashing, so a missing file raises FileNotFoundException
        // carrying its path; the output path is not checked here.
        if (!File.Exists(inputPath)) throw new FileNotFoundException("计划输入文档不存在。", inputPath);
        if (!File.Exists(profilePath)) throw new FileNotFoundException("计划 Profile 不存在。", profilePath);
        if (!string.IsNullOrWhiteSpace(analysisPath) && !File.Exists(analysisPath))
            throw new FileNotFoundException("计划段落映射文件不存在。", analysisPath);

        // These hashes are the baseline ValidatePlan compares against; AnalysisPath and
        // AnalysisSha256 are both null when no analysis file was given.
        var plan = new FormatPlan
        {
            PlanId = Guid.NewGuid().ToString("N"),
            ProfileId = profile.Id, ProfileVersion = profile.Version,
            ProfilePath = Path.GetFullPath(profilePath), ProfileSha256 = ComputeFileSha256(profilePath),
            InputPath = Path.GetFullPath(inputPath), InputSha256 = ComputeFileSha256(inputPath),
            OutputPath = Path.GetFullPath(outputPath),
            AnalysisPath = string.IsNullOrWhiteSpace(analysisPath) ? null : Path.GetFullPath(analysisPath),
            AnalysisSha256 = string.IsNullOrWhiteSpace(analysisPath) ? null : ComputeFileSha256(analysisPath),
            Status = "draft"
        };

        // Duplicates differing only in case collapse to the first spelling seen.
        var ordered = requested.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => OperationOrder.TryGetValue(x, out var order) ? order : 80).ToList();
        foreach (var capability in ordered)
        {
            // A capability the profile does not list counts as "unknown": it forces confirmation
            // and adds an unresolved question to the plan.
            var support = profile.Capabilities.TryGetValue(capability, out var value) ? value : "unknown";
            var operation = new FormatPlanOperation
            {
                Id = capability, Capability = capability,
                RequiresConfirmation = ConfirmationRequired.Contains(capability) || support == "unknown"
            };
            // The apply_styles dependency is added only when apply_styles itself is among the
            // requested operations.
            if ((capability is "apply_page_layout" or "renumber_headings" or "format_numeric_citations"
                    or "build_toc" or "assemble_regions")
                && ordered.Contains("apply_styles", StringComparer.OrdinalIgnoreCase))
                operation.DependsOn.Add("apply_styles");
            plan.Operations.Add(operation);
            if (support == "unknown") plan.UnresolvedQuestions.Add($"模板尚未确认能力 {capability} 是否适用。");
        }

        return plan;
    }

    /// <summary>
    /// The adapter reads either the current profile JSON or a compatible legacy template; a null
    /// result, or any contract validation error, becomes InvalidDataException, with the errors
    /// joined one per line.
    /// </summary>
    public static FormatProfile LoadProfile(string path)
    {
        var json = File.ReadAllText(path);
        var profile = LegacyPaperFormatProfileAdapter.TryReadTemplateJson(json, Path.GetFullPath(path))
                      ?? throw new InvalidDataException("无法解析 FormatProfile 或兼容的旧 JSON 模板。");
        var validation = FormatContractValidator.ValidateProfile(profile);
        if (!validation.IsValid)
            throw new InvalidDataException(string.Join(Environment.NewLine, validation.Errors));
        return profile;
    }

    /// <summary>
    /// No consistency checks happen here; pass the result to ValidatePlan before acting on it.
    /// </summary>
    public static FormatPlan LoadPlan(string path)
        => JsonSerializer.Deserialize<FormatPlan>(File.ReadAllText(path), JsonOptions)
           ?? throw new InvalidDataException("无法解析 FormatPlan。");

    /// <summary>
    /// Never throws for the problems it finds; it appends messages to the contract validator's
    /// result and the caller inspects IsValid or Errors. A completed plan needs its output file to
    /// exist, while any other status needs it absent so an existing file is never overwritten.
    /// </summary>
    public static FormatContractValidation ValidatePlan(FormatPlan plan, FormatProfile profile)
    {
        var validation = FormatContractValidator.ValidatePlan(plan, profile);
        if (!File.Exists(plan.InputPath))
            validation.Errors.Add("计划输入文档已不存在。");
        else if (!string.Equals(plan.InputSha256, ComputeFileSha256(plan.InputPath), StringComparison.OrdinalIgnoreCase))
            validation.Errors.Add("计划生成后输入文档已变化，请重新分析并创建计划。");

        if (plan.Status == "completed" && !File.Exists(plan.OutputPath))
            validation.Errors.Add("计划标记为已完成，但输出文件不存在。");
        else if (plan.Status != "completed" && File.Exists(plan.OutputPath))
            validation.Errors.Add("计划输出文件已存在；请选择新的输出路径，默认禁止覆盖。");

        if (!File.Exists(plan.ProfilePath))
            validation.Errors.Add("计划引用的 Profile 文件已不存在。");
        else if (!string.Equals(plan.ProfileSha256, ComputeFileSha256(plan.ProfilePath), StringComparison.OrdinalIgnoreCase))
            validation.Errors.Add("计划生成后 Profile 已变化，请重新创建计划。");

        // The analysis hash is compared only when the plan stored one, so a plan with a path but a
        // blank hash passes once the file exists.
        if (!string.IsNullOrWhiteSpace(plan.AnalysisPath))
        {
            if (!File.Exists(plan.AnalysisPath))
                validation.Errors.Add("计划引用的段落映射文件已不存在。");
            else if (!string.IsNullOrWhiteSpace(plan.AnalysisSha256) &&
                     !string.Equals(plan.AnalysisSha256, ComputeFileSha256(plan.AnalysisPath), StringComparison.OrdinalIgnoreCase))
                validation.Errors.Add("计划生成后段落映射已变化，请重新创建计划。");
        }

        return validation;
    }

    /// <summary>
    /// Creates the parent directory first, then replaces any existing file at the path.
    /// </summary>
    public static void SaveAnalysis(List<ParagraphAnalysis> analyses, string path)
    {
        EnsureParentDirectory(path);
        File.WriteAllText(path, JsonSerializer.Serialize(analyses, JsonOptions));
    }

    public static List<ParagraphAnalysis> LoadAnalysis(string path)
        => JsonSerializer.Deserialize<List<ParagraphAnalysis>>(File.ReadAllText(path), JsonOptions)
           ?? throw new InvalidDataException("无法解析计划段落映射文件。");

    public static void SaveProfile(FormatProfile profile, string path)
    {
        EnsureParentDirectory(path);
        File.WriteAllText(path, JsonSerializer.Serialize(profile, JsonOptions));
    }

    public static void SavePlan(FormatPlan plan, string path)
    {
        EnsureParentDirectory(path);
        File.WriteAllText(path, JsonSerializer.Serialize(plan, JsonOptions));
    }

    public static string Serialize(object value) => JsonSerializer.Serialize(value, JsonOptions);

    /// <summary>
    /// GetFullPath runs first so a bare name such as "plan.json" still resolves to the current
    /// directory; a root path gives no directory and nothing is created.
    /// </summary>
    private static void EnsureParentDirectory(string path)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
    }

    /// <summary>
    /// Returns 64 upper-case hex characters; stored hashes are compared ignoring case.
    /// </summary>
    public static string ComputeFileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        return Convert.ToHexString(hash);
    }
}
