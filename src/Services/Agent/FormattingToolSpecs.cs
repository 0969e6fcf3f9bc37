/*
 * Exposes four formatting agent tools that form a pipeline: inspecting a template writes a
 * FormatProfile file, creating a plan reads that profile and writes a FormatPlan file, validating
 * checks both read-only, and executing runs the plan. Each tool's Execute delegate passes its own
 * id to ExecuteNamedJsonAsync, which parses the argument JSON and dispatches in ExecuteNamedAsync.
 * Every case resolves its path arguments to full paths through RequiredPath, enforces
 * preconditions by throwing, calls the formatting services, and returns a serialized JSON object.
 * Exceptions thrown after parsing starts are turned into a tool error string instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models.Formatting;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Formatting;

namespace AcademicPaperAssistant.Services.Agent;

static class FormattingToolSpecs
{
    /// <summary>
    /// Builds a new array on each call. Only format_plan_validate needs ReadOnly permission; the
    /// three tools that write files need WorkspaceWrite.
    /// </summary>
    public static IReadOnlyList<ToolSpec> CreateAll()
    {
        return new[]
        {
            new ToolSpec
            {
                // Aliases are alternate names only; the delegate passes the literal Id, so a call
                // through an alias reaches the same switch case.
                Id = "format_template_inspect", Aliases = new[] { "tool_format_template_inspect" },
                DisplayName = "检查排版模板",
                Description = "解析 .docx 样板或旧 JSON 排版模板，输出 FormatProfile 文件；DOCX 中不能确定的语义信息会标记为 unknown，不会猜测毕业论文结构。",
                ParametersSchema = new { type = "object", properties = new { sourcePath = ChatAgentToolService.Str("用户提供的 .docx 样板或旧格式 .json 模板绝对路径"), outputPath = ChatAgentToolService.Str("FormatProfile JSON 输出绝对路径") }, required = new[] { "sourcePath", "outputPath" } },
                Source = ToolSource.FirstParty, Category = ToolCategory.Format, Tier = ToolTier.Common, MinPermission = Models.PermissionLevel.WorkspaceWrite,
                Execute = (a, _, ct) => ExecuteNamedJsonAsync("format_template_inspect", a, ct)
            },
            new ToolSpec
            {
                Id = "format_plan_create", Aliases = new[] { "tool_format_plan_create" },
                DisplayName = "创建排版计划",
                Description = "根据 FormatProfile 和用户明确选择的操作创建可审阅 FormatPlan；仅生成计划，不修改论文。operations 可选 apply_styles、apply_page_layout、renumber_headings、format_numeric_citations、assemble_regions、build_toc。apply_styles 支持旧 JSON 模板和 DOCX 样板；format_numeric_citations 支持数字引用重编号/压缩并同步参考文献条目；build_toc 支持生成/刷新 Word 目录域；assemble_regions 支持按 Profile 声明并入封面/前后置整页 DOCX 资产；其余能力如未实现会在计划中标记为阻断。",
                ParametersSchema = new { type = "object", properties = new { sourcePath = ChatAgentToolService.Str("待处理的 DOCX 绝对路径"), profilePath = ChatAgentToolService.Str("format_template_inspect 生成的 FormatProfile JSON 路径"), outputPath = ChatAgentToolService.Str("计划中指定的最终 DOCX 输出绝对路径"), operations = ChatAgentToolService.StrArr("明确选择的能力 ID 数组，不传则拒绝创建空计划"), planPath = ChatAgentToolService.Str("FormatPlan JSON 输出绝对路径") }, required = new[] { "sourcePath", "profilePath", "outputPath", "operations", "planPath" } },
                Source = ToolSource.FirstParty, Category = ToolCategory.Format, Tier = ToolTier.Common, MinPermission = Models.PermissionLevel.WorkspaceWrite,
                Execute = (a, _, ct) => ExecuteNamedJsonAsync("format_plan_create", a, ct)
            },
            new ToolSpec
            {
                Id = "format_plan_validate", Aliases = new[] { "tool_format_plan_validate" },
                DisplayName = "校验排版计划",
                Description = "只读校验 FormatPlan 与 FormatProfile 的 schema、能力支持状态、依赖、版本及输入输出路径；不执行文档修改。",
                ParametersSchema = new { type = "object", properties = new { planPath = ChatAgentToolService.Str("FormatPlan JSON 绝对路径"), profilePath = ChatAgentToolService.Str("FormatProfile JSON 绝对路径") }, required = new[] { "planPath", "profilePath" } },
                Source = ToolSource.FirstParty, Category = ToolCategory.Format, Tier = ToolTier.Common, MinPermission = Models.PermissionLevel.ReadOnly,
                Execute = (a, _, ct) => ExecuteNamedJsonAsync("format_plan_validate", a, ct)
            },
            new ToolSpec
            {
                Id = "format_execute", Aliases = new[] { "tool_format_execute" },
                DisplayName = "执行排版计划",
                Description = "校验计划与源文件指纹后向用户确认，再执行当前明确支持的操作；不覆盖源文件或已有输出。支持旧 JSON 模板和 DOCX 样板的样式/页面布局、标题重新编号、数字引用的正文标注重编号/压缩与参考文献条目同步、目录域生成/刷新，以及按 Profile 声明并入封面/前后置整页 DOCX 资产；作者顺序引用仍会被阻断并说明。",
                ParametersSchema = new { type = "object", properties = new { planPath = ChatAgentToolService.Str("已审核 FormatPlan JSON 路径"), profilePath = ChatAgentToolService.Str("FormatProfile JSON 路径，必须与计划引用版本一致"), sourcePath = ChatAgentToolService.Str("计划的源 DOCX 路径，用于权限校验并与计划核对"), outputPath = ChatAgentToolService.Str("计划的目标 DOCX 路径，用于权限校验并与计划核对"), templateSourcePath = ChatAgentToolService.Str("旧 JSON 样式模板原始路径；计划包含 apply_styles 时必填，须与 Profile 来源一致") }, required = new[] { "planPath", "profilePath", "sourcePath", "outputPath" } },
                Source = ToolSource.FirstParty, Category = ToolCategory.Format, Tier = ToolTier.Common, MinPermission = Models.PermissionLevel.WorkspaceWrite,
                Execute = (a, _, ct) => ExecuteNamedJsonAsync("format_execute", a, ct)
            }
        };
    }

    private static async Task<string> ExecuteNamedJsonAsync(string name, string argumentsJson, System.Threading.CancellationToken ct)
    {
        // This check sits outside the try, so cancellation before work starts propagates.
        // Cancellation raised later inside the try is caught below and reported as an ordinary
        // failure message.
        ct.ThrowIfCancellationRequested();
        try
        {
            // Blank arguments are treated as "{}", so a missing argument is reported by
            // RequiredPath as a missing parameter rather than as a JSON syntax error. The await
            // stays inside the using scope, so RootElement remains valid until the handler
            // finishes.
            using var json = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            return await ExecuteNamedAsync(name, json.RootElement, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches every failure from the handlers, including missing files,
            // InvalidDataException from the checks, IOException on existing outputs and malformed
            // JSON, and returns the message as a tool error.
            return ChatAgentToolService.ToolError("排版工具执行失败: " + ex.Message);
        }
    }

    private static async Task<string> ExecuteNamedAsync(string name, JsonElement args, System.Threading.CancellationToken ct)
    {
        switch (name)
        {
            case "format_template_inspect":
            {
                string source = RequiredPath(args, "sourcePath");
                string output = RequiredPath(args, "outputPath");
                // The template must exist. The output must differ from it and must not exist yet,
                // so inspection never overwrites a file.
                if (!File.Exists(source)) throw new FileNotFoundException("模板文件不存在。", source);
                EnsureDifferentPath(source, output);
                EnsureOutputDoesNotExist(output);
                var profile = FormatTemplateInspector.Inspect(source);
                // The profile is validated before SaveProfile, so an invalid profile throws and
                // leaves no output file behind.
                var contract = FormatContractValidator.ValidateProfile(profile);
                if (!contract.IsValid) throw new InvalidDataException(string.Join("; ", contract.Errors));
                FormatPlanService.SaveProfile(profile, output);
                // templateSourcePath is the path of the first source whose Kind is legacy-json, or
                // null when there is none, as with a DOCX sample.
                return FormatPlanService.Serialize(new
                {
                    success = true,
                    profilePath = Path.GetFullPath(output),
                    profileId = profile.Id,
                    templateSourcePath = profile.Sources.FirstOrDefault(s => s.Kind == "legacy-json")?.Path,
                    documentKind = profile.DocumentKind,
                    regions = profile.Regions.Select(r => r.Role).ToArray(),
                    capabilities = profile.Capabilities,
                    unknowns = profile.Unknowns,
                    warnings = contract.Warnings
                });
            }
            case "format_plan_create":
            {
                string source = RequiredPath(args, "sourcePath");
                string profilePath = RequiredPath(args, "profilePath");
                string output = RequiredPath(args, "outputPath");
                string planPath = RequiredPath(args, "planPath");
                if (!File.Exists(source)) throw new FileNotFoundException("输入论文不存在。", source);
                if (!File.Exists(profilePath)) throw new FileNotFoundException("FormatProfile 不存在。", profilePath);
                // Pairwise checks keep the output and plan paths apart from each other and from
                // the inputs. Both new files must not exist yet.
                EnsureDifferentPath(source, output);
                EnsureOutputDoesNotExist(output);
                EnsureDifferentPath(source, planPath);
                EnsureDifferentPath(profilePath, planPath);
                EnsureDifferentPath(output, planPath);
                EnsureDifferentPath(profilePath, output);
                EnsureOutputDoesNotExist(planPath);
                // ReadStringArray drops blank entries, so ["", " "] ends up empty and is rejected
                // on the next line just like [].
                var operations = ReadStringArray(args, "operations");
                if (operations.Count == 0) throw new InvalidDataException("operations 不能为空；请明确选择要执行的能力。");
                var profile = FormatPlanService.LoadProfile(profilePath);
                var plan = FormatPlanService.Create(profile, source, output, profilePath, operations);

                // Only the first enabled renumber_headings operation receives preview options.
                var numberingOp = plan.Operations.FirstOrDefault(o => o.Enabled && o.Capability == "renumber_headings");
                if (numberingOp != null)
                {
                    var headings = PaperBatchNumberingTool.LoadHeadings(source);
                    if (headings.Count == 0)
                        throw new InvalidDataException("未识别到 Heading 1–5 标题，无法创建重新编号计划。");
                    // The return value is unused. Only the first five heading-level settings from
                    // the profile are passed, matching the Heading 1–5 limit above. The preview
                    // below reads ResultPreview and Skip from the same heading objects.
                    PaperBatchNumberingTool.BuildPreview(headings, profile.Numbering.HeadingLevels.Take(5).ToArray());
                    // previewCount is the total number of headings, while preview lists at most
                    // the first 20. For example, 57 headings give previewCount 57 and 20 preview
                    // items.
                    numberingOp.Options["previewCount"] = headings.Count;
                    numberingOp.Options["preview"] = JsonSerializer.SerializeToNode(headings.Take(20).Select(h => new
                    {
                        paragraph = h.Index,
                        level = h.Level,
                        oldText = h.CurrentText,
                        newText = h.ResultPreview,
                        skipped = h.Skip
                    }));
                }

                // Validation runs after the preview options are attached. An invalid plan throws
                // before SavePlan, so no plan file is written.
                var contract = FormatPlanService.ValidatePlan(plan, profile);
                if (!contract.IsValid) throw new InvalidDataException(string.Join("; ", contract.Errors));
                FormatPlanService.SavePlan(plan, planPath);
                // Blockers are computed after saving, so a blocked plan is still written. It is
                // then reported with executionAvailable false and the blocker list.
                var blockers = FormatPlanExecutor.GetExecutionBlockers(plan, profile);
                return FormatPlanService.Serialize(new
                {
                    success = true,
                    planPath = Path.GetFullPath(planPath),
                    planId = plan.PlanId,
                    templateSourcePath = profile.Sources.FirstOrDefault(s => s.Kind == "legacy-json")?.Path,
                    status = plan.Status,
                    operations = plan.Operations,
                    requiresConfirmation = plan.Operations.Any(o => o.RequiresConfirmation),
                    questions = plan.UnresolvedQuestions,
                    warnings = contract.Warnings,
                    executionAvailable = contract.IsValid && blockers.Count == 0,
                    executionBlockers = blockers
                });
            }
            case "format_plan_validate":
            {
                string planPath = RequiredPath(args, "planPath");
                string profilePath = RequiredPath(args, "profilePath");
                // Existence is not checked here. A missing or unreadable file makes the load
                // throw, and that surfaces as a tool error.
                var plan = FormatPlanService.LoadPlan(planPath);
                var profile = FormatPlanService.LoadProfile(profilePath);
                var result = FormatPlanService.ValidatePlan(plan, profile);
                var blockers = FormatPlanExecutor.GetExecutionBlockers(plan, profile);
                // success reflects structural validity only. executionAvailable also requires no
                // blockers and a status other than "completed" or "running", so a valid completed
                // plan reports success true but executionAvailable false.
                return FormatPlanService.Serialize(new
                {
                    success = result.IsValid,
                    planId = plan.PlanId,
                    errors = result.Errors,
                    warnings = result.Warnings,
                    structurallyValid = result.IsValid,
                    executionAvailable = result.IsValid && blockers.Count == 0
                            && plan.Status is not "completed" and not "running",
                    executionBlockers = blockers
                });
            }
            case "format_execute":
            {
                string planPath = RequiredPath(args, "planPath");
                string profilePath = RequiredPath(args, "profilePath");
                string docPath = RequiredPath(args, "sourcePath");
                string outputPath = RequiredPath(args, "outputPath");
                // Optional argument read raw. It is null when absent or not a string, and unlike
                // the required paths it is not converted to a full path.
                string? templateInput = ReadString(args, "templateSourcePath");
                var execution = await FormatPlanExecutor.ExecuteAsync(
                    planPath, profilePath, docPath, outputPath, templateInput, ct).ConfigureAwait(false);
                // The executor's result object is serialized as is, with no success wrapper added
                // here.
                return FormatPlanService.Serialize(execution);
            }
            default:
                // Reached only for a name with no case above. The four delegates built in
                // CreateAll each pass a handled name.
                return ChatAgentToolService.ToolError("未知排版工具: " + name);
        }
    }

    /// <summary>
    /// Missing, non-string, empty and whitespace-only values all throw. Otherwise GetFullPath
    /// resolves relative paths against the current directory, and any exception it throws for a
    /// malformed path is caught in ExecuteNamedJsonAsync.
    /// </summary>
    private static string RequiredPath(JsonElement args, string name)
    {
        string? value = ReadString(args, name);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidDataException("参数 " + name + " 不能为空。");
        return Path.GetFullPath(value);
    }

    private static string? ReadString(JsonElement root, string name)
    {
        // A missing property, JSON null, or a non-string such as 5 all yield null rather than an
        // exception.
        if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    private static List<string> ReadStringArray(JsonElement root, string name)
    {
        // A missing property or a non-array value throws, so operations must always be sent as an
        // array.
        if (!root.TryGetProperty(name, out var v) || v.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("参数 " + name + " 必须是字符串数组。");
        var list = new List<string>();
        foreach (var item in v.EnumerateArray())
        {
            // One non-string element, such as a number or null, rejects the whole array.
            if (item.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("参数 " + name + " 只能包含字符串。");
            var s = item.GetString();
            // Whitespace-only entries are dropped silently. Duplicates are kept.
            if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
        }
        return list;
    }

    private static void EnsureDifferentPath(string inputPath, string outputPath)
    {
        // Both sides are converted to full paths and compared ignoring case, so a relative path
        // and an absolute path to the same file, or two paths differing only in letter case, count
        // as equal.
        if (string.Equals(Path.GetFullPath(inputPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("输出路径不能覆盖输入文件。");
    }

    private static void EnsureOutputDoesNotExist(string outputPath)
    {
        // File.Exists only detects an existing file; the check happens once, before any write.
        if (File.Exists(outputPath)) throw new IOException("输出文件已存在，拒绝覆盖: " + outputPath);
    }
}
