/*
 * Runs a saved formatting plan against a Word document one enabled step at a time, after checking
 * that the plan, profile, input, output and style source still match what was planned and that
 * someone has confirmed the run. ExecuteAsync allows only one run at a time and hands off to
 * ExecuteCoreAsync, which validates, asks for confirmation, then chains the steps so each step's
 * output file becomes the next step's input. Plan and step status is saved to the plan file before
 * and after each step. On failure, completed steps are marked rolled back, the output is deleted
 * if this run created it, and intermediate files are removed either way.
 */
using System.Text.Json.Nodes;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>表单驱动的受控排版执行器。同一时间只允许一个执行任务。</summary>
public static class FormatPlanExecutor
{
    /// <summary>
    /// A single permit shared by every caller of this static class, so a second ExecuteAsync waits
    /// until the running one releases it.
    /// </summary>
    private static readonly SemaphoreSlim ExecutionGate = new(1, 1);

    /// <summary>列出计划中尚未有受控执行器的启用步骤。</summary>
    public static List<string> GetExecutionBlockers(FormatPlan plan, FormatProfile profile)
    {
        List<string> blockers = new();
        foreach (FormatPlanOperation operation in plan.Operations.Where(o => o.Enabled))
        {
            switch (operation.Capability)
            {
                case "apply_styles":
                    // The style-source check comes before the capability check, so a profile
                    // lacking both reports only the missing source.
                    if (!profile.Sources.Any(s => (s.Kind == "legacy-json" || s.Kind == "word-template") && !string.IsNullOrWhiteSpace(s.Path)))
                    {
                        blockers.Add("apply_styles 需要旧 JSON 模板或 DOCX 样板作为样式来源。");
                    }
                    else if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 apply_styles 标记为 supported。");
                    }
                    break;
                case "renumber_headings":
                    // Both an empty level list and a list made only of blank patterns count as
                    // nothing to number.
                    if (profile.Numbering.HeadingLevels.Count == 0 ||
                        profile.Numbering.HeadingLevels.All(string.IsNullOrWhiteSpace))
                    {
                        blockers.Add("模板没有可执行的标题编号层级。");
                    }
                    else if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 renumber_headings 标记为 supported。");
                    }
                    break;
                case "apply_page_layout":
                    // Page layout has no executor of its own and is only accepted alongside an
                    // enabled apply_styles, whose branch in ExecuteCoreAsync marks it completed.
                    if (!plan.Operations.Any(o => o.Enabled && o.Capability == "apply_styles"))
                    {
                        blockers.Add("单独应用页面布局的执行器尚未接入；如需按旧模板完整排版，请选择 apply_styles。");
                    }
                    else if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 apply_page_layout 标记为 supported。");
                    }
                    break;
                case "format_numeric_citations":
                    if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 format_numeric_citations 标记为 supported。");
                    }
                    else if (string.IsNullOrWhiteSpace(profile.Citations?.Ordering) ||
                             !profile.Citations.Ordering.Contains("author", StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    else
                    {
                        blockers.Add("作者顺序引用重排尚未实现，不能执行 format_numeric_citations。");
                    }
                    break;
                case "assemble_regions":
                    if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 assemble_regions 标记为 supported。");
                    }
                    else if (!HasAssemblableParts(profile))
                    {
                        blockers.Add("Profile 未声明可用的封面/前置件/后置件 SourcePath。");
                    }
                    break;
                case "build_toc":
                    if (!IsCapabilitySupported(profile, operation.Capability))
                    {
                        blockers.Add("Profile 尚未将 build_toc 标记为 supported。");
                    }
                    break;
                case "validate_format":
                    // Blocked whatever the profile says, so any plan with validate_format enabled
                    // cannot run.
                    blockers.Add("计划级最终校验能力尚未接入执行器。");
                    break;
                default:
                    // Any capability name not handled above is refused rather than ignored.
                    blockers.Add($"没有注册能力执行器: {operation.Capability}");
                    break;
            }
        }
        return blockers;
    }

    /// <summary>
    /// On success, returns an anonymous summary object; every failure surfaces as an exception. The
    /// wait sits outside the try, so a cancelled wait never releases a permit it did not take.
    /// </summary>
    public static async Task<object> ExecuteAsync(
        string planPath,
        string profilePath,
        string inputPath,
        string outputPath,
        string? templateSourcePath,
        CancellationToken ct = default,
        Func<FormatPlan, Task<bool>>? confirmAsync = null,
        IProgress<FormatProgress>? progress = null)
    {
        await ExecutionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ExecuteCoreAsync(planPath, profilePath, inputPath, outputPath, templateSourcePath, ct, confirmAsync, progress).ConfigureAwait(false);
        }
        finally
        {
            ExecutionGate.Release();
        }
    }

    /// <summary>
    /// Every check up to the output-existence test runs before the confirmation prompt, and nothing
    /// is written to disk until the plan is saved as running.
    /// </summary>
    private static async Task<object> ExecuteCoreAsync(
        string planPath,
        string profilePath,
        string inputPath,
        string outputPath,
        string? templateSourcePath,
        CancellationToken ct,
        Func<FormatPlan, Task<bool>>? confirmAsync,
        IProgress<FormatProgress>? progress)
    {
        FormatPlan plan = FormatPlanService.LoadPlan(planPath);
        FormatProfile profile = FormatPlanService.LoadProfile(profilePath);
        // Only completed and running plans are refused, so a plan whose status is failed can be
        // started again.
        if (plan.Status is "completed" or "running")
        {
            throw new InvalidOperationException($"计划状态为 {plan.Status}，不能重复启动执行。");
        }
        // Compared through SamePath, so a relative and an absolute spelling of the same file are
        // treated as a match.
        if (!SamePath(plan.ProfilePath, profilePath) || !SamePath(plan.InputPath, inputPath) ||
            !SamePath(plan.OutputPath, outputPath))
        {
            throw new InvalidDataException("执行参数与已保存的 FormatPlan 不一致；拒绝执行。");
        }
        // The first source of each kind is used, and the legacy JSON source takes precedence over
        // the DOCX template when both exist.
        FormatProfileSource? legacyTemplate = profile.Sources.FirstOrDefault(s => s.Kind == "legacy-json");
        FormatProfileSource? wordTemplate = profile.Sources.FirstOrDefault(s => s.Kind == "word-template");
        if (plan.Operations.Any(o => o.Enabled && o.Capability == "apply_styles"))
        {
            if (legacyTemplate != null)
            {
                // For the legacy source, the caller must pass the template path explicitly and it
                // must equal the profile's path. The DOCX branch below reads its path from the
                // profile instead.
                if (string.IsNullOrWhiteSpace(templateSourcePath) ||
                    !SamePath(legacyTemplate.Path, templateSourcePath))
                {
                    throw new InvalidDataException("apply_styles 使用旧 JSON 模板时必须显式提供与 Profile 来源一致的 templateSourcePath。");
                }
                if (!File.Exists(templateSourcePath))
                {
                    throw new FileNotFoundException("旧版样式模板源文件不存在。", templateSourcePath);
                }
                // The hash check only runs when the profile recorded a hash. The comparison
                // ignores case, so upper- and lower-case hex digests still match.
                if (!string.IsNullOrWhiteSpace(legacyTemplate.Sha256) &&
                    !string.Equals(legacyTemplate.Sha256, FormatPlanService.ComputeFileSha256(templateSourcePath), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("旧版样式模板源文件已变化；请重新解析模板并创建计划。");
                }
            }
            else if (wordTemplate != null)
            {
                if (!File.Exists(wordTemplate.Path))
                {
                    throw new FileNotFoundException("DOCX 样式模板源文件不存在。", wordTemplate.Path);
                }
                if (!string.IsNullOrWhiteSpace(wordTemplate.Sha256) &&
                    !string.Equals(wordTemplate.Sha256, FormatPlanService.ComputeFileSha256(wordTemplate.Path), StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("DOCX 样式模板源文件已变化；请重新解析模板并创建计划。");
                }
            }
            else
            {
                throw new InvalidDataException("Profile 没有可用于 apply_styles 的样式来源。");
            }
        }
        // Refused whenever any DOCX template source exists, even if a legacy source is also
        // present and would be the one used.
        if (!string.IsNullOrWhiteSpace(plan.AnalysisPath) && wordTemplate != null)
        {
            throw new NotSupportedException("预生成段落映射目前只支持旧 JSON 模板；DOCX 样板请使用确定性角色识别。");
        }
        FormatContractValidation validation = FormatPlanService.ValidatePlan(plan, profile);
        if (!validation.IsValid) throw new InvalidDataException("FormatPlan 校验失败: " + string.Join("; ", validation.Errors));
        List<string> blockers = GetExecutionBlockers(plan, profile);
        if (blockers.Count > 0)
        {
            throw new NotSupportedException("当前计划包含尚未实现的能力，未修改文档: " + string.Join("; ", blockers));
        }
        if (!plan.Operations.Any(o => o.Enabled)) throw new InvalidDataException("计划没有启用的操作。");
        // Refusing an existing output also guarantees that the deletion in the catch block only
        // removes a file this run produced.
        if (File.Exists(plan.OutputPath)) throw new IOException("目标文件已存在，拒绝覆盖: " + plan.OutputPath);
        // A supplied callback replaces the interactive question entirely; returning false cancels
        // the run before any file is written.
        if (confirmAsync != null)
        {
            if (!await confirmAsync(plan).ConfigureAwait(false))
            {
                throw new OperationCanceledException("用户取消排版计划；未修改源文件。");
            }
        }
        else
        {
            // Without a callback, an unattended session cannot be asked, so it fails instead of
            // proceeding unconfirmed.
            if (AcademicPaperAssistant.Services.Infrastructure.SessionContext.CurrentUnattended)
                throw new InvalidOperationException("无人值守运行不能确认排版计划；未修改文档。请在交互会话中由用户确认。");
            QuestionResult confirmation = await AgentInteractionService.Instance.AskQuestionAsync(new QuestionRequest {
                Question = BuildConfirmation(plan), Type = QuestionType.Confirm, ToolName = "format_execute",
                ToolInputPreview = Path.GetFileName(plan.InputPath) + " → " + Path.GetFileName(plan.OutputPath) }).ConfigureAwait(false);
            if (!confirmation.Confirmed) throw new OperationCanceledException("用户取消排版计划；未修改源文件。");
        }
        // The profile is reloaded from disk because confirmation can take arbitrarily long. The
        // steps below still use the profile loaded at the start.
        FormatContractValidation confirmedValidation = FormatPlanService.ValidatePlan(plan, FormatPlanService.LoadProfile(profilePath));
        if (!confirmedValidation.IsValid) throw new InvalidDataException("确认期间计划输入发生变化，已拒绝执行: " + string.Join("; ", confirmedValidation.Errors));
        // Saved before any file is written, so a later call sees "running" and is refused by the
        // status check.
        plan.Status = "running"; FormatPlanService.SavePlan(plan, planPath);
        List<string> tempFiles = new();
        // Page layout operations are left out of the loop because the apply_styles case completes
        // them. For example, enabling apply_styles, apply_page_layout and renumber_headings yields
        // two loop steps: step 0 writes an intermediate file and step 1 writes the output.
        var enabled = plan.Operations.Where(o => o.Enabled && o.Capability != "apply_page_layout").ToList();
        // Advances to each step's destination after that step, so the input document is only ever
        // read.
        string sourcePath = plan.InputPath;
        bool outputCreated = false;
        try
        {
            for (int i = 0; i < enabled.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                FormatPlanOperation operation = enabled[i];
                bool final = i == enabled.Count - 1;
                // Only the last step writes straight to the output path; earlier steps write to
                // intermediate files, which are tracked for deletion in finally.
                string destination = final ? plan.OutputPath : CreateIntermediatePath(plan, i);
                if (!final) tempFiles.Add(destination);
                // Marked running and saved before the step starts, so a failure can be recorded
                // against this step.
                operation.Status = "running"; operation.OutputPath = destination;
                FormatPlanService.SavePlan(plan, planPath);
                // Set before the final step runs, so the catch block still deletes a partly
                // written output if that step throws midway.
                if (SamePath(destination, plan.OutputPath)) outputCreated = true;
                switch (operation.Capability)
                {
                    case "apply_styles":
                        if (legacyTemplate != null)
                        {
                            await ApplyLegacyStylesAsync(templateSourcePath!, sourcePath, destination,
                                plan.AnalysisPath, progress, ct).ConfigureAwait(false);
                            operation.Messages.Add(string.IsNullOrWhiteSpace(plan.AnalysisPath)
                                ? "已使用旧 JSON 模板完成样式排版。"
                                : "已使用旧 JSON 模板和预生成段落映射完成样式排版。");
                        }
                        else
                        {
                            DocxProfileStyleRenderer.Result result = DocxProfileStyleRenderer.Apply(sourcePath, destination, profile);
                            operation.Messages.Add($"已应用 {result.Applied} 个段落样式，跳过 {result.Skipped} 个段落。");
                            foreach (string warning in result.Warnings) operation.Messages.Add(warning);
                        }
                        // Every enabled, pending page layout operation is completed together with
                        // this styles step and records the same destination file.
                        foreach (FormatPlanOperation pageLayout in plan.Operations.Where(o =>
                            o.Enabled && o.Capability == "apply_page_layout" && o.Status == "pending"))
                        {
                            pageLayout.Status = "completed"; pageLayout.OutputPath = destination;
                            pageLayout.Messages.Add("随 apply_styles 一并应用页面布局。");
                        }
                        break;
                    case "renumber_headings":
                        ApplyHeadingNumbers(profile, sourcePath, destination, operation);
                        break;
                    case "format_numeric_citations":
                        NumericCitationRenderer.Result citation = NumericCitationRenderer.Apply(sourcePath, destination, profile);
                        operation.Messages.Add($"正文引用改写 {citation.InTextChanged} 段，参考文献改号 {citation.ReferenceChanged} 条，重排 {citation.Reordered} 条。");
                        foreach (string warning in citation.Warnings) operation.Messages.Add(warning);
                        break;
                    case "build_toc":
                        TocRenderer.Result toc = TocRenderer.Apply(sourcePath, destination, profile);
                        operation.Messages.Add(toc.Inserted
                            ? $"已插入目录域，预计 {toc.ExpectedEntries} 条标题。"
                            : $"已标记现有目录域更新，预计 {toc.ExpectedEntries} 条标题。");
                        foreach (string warning in toc.Warnings) operation.Messages.Add(warning);
                        break;
                    case "assemble_regions":
                        DocxRegionAssembler.Result assembled = DocxRegionAssembler.Apply(sourcePath, destination, profile);
                        operation.Messages.Add($"已装配 {assembled.Inserted} 件封面/前后置材料。");
                        foreach (string warning in assembled.Warnings) operation.Messages.Add(warning);
                        break;
                }
                // Each renderer is expected to have produced its destination file; a missing file
                // fails the whole run.
                if (!File.Exists(destination)) throw new IOException("步骤 " + operation.Id + " 未生成预期输出文件。");
                if (SamePath(destination, plan.OutputPath)) outputCreated = true;
                operation.Status = "completed"; operation.Messages.Add("已完成。");
                sourcePath = destination; FormatPlanService.SavePlan(plan, planPath);
            }
            // File.Copy is called with overwrite false, so it throws rather than replace a file
            // already at the output path.
            if (!SamePath(sourcePath, plan.OutputPath)) File.Copy(sourcePath, plan.OutputPath, false);
            // The intermediate paths recorded per step are replaced with the final output path,
            // since the intermediates are deleted in finally.
            foreach (var operation in plan.Operations.Where(o => o.Enabled && o.Status == "completed")) operation.OutputPath = plan.OutputPath;
            plan.Status = "completed"; FormatPlanService.SavePlan(plan, planPath);
            // The warnings returned come from the first validation, not from the revalidation
            // after confirmation.
            return new { success = true, planId = plan.PlanId, outputPath = plan.OutputPath, operations = plan.Operations, warnings = validation.Warnings };
        }
        catch (Exception ex)
        {
            plan.Status = "failed";
            // The failing step becomes "failed" with the exception text. Every completed step,
            // including page layout operations completed by apply_styles, becomes "rolled_back".
            foreach (var operation in enabled.Where(o => o.Status == "running"))
            {
                operation.Status = "failed"; operation.Messages.Add(ex.Message);
            }
            foreach (var operation in plan.Operations.Where(o => o.Status == "completed"))
            {
                operation.Status = "rolled_back"; operation.Messages.Add("本次执行失败，中间产物已清理；源文档保持不变。");
            }
            // The plan is saved before the output is deleted, and a deletion error is swallowed so
            // that the original exception is the one rethrown.
            FormatPlanService.SavePlan(plan, planPath);
            if (outputCreated)
            {
                try { if (File.Exists(plan.OutputPath)) File.Delete(plan.OutputPath); }
                catch (Exception) { }
            }
            throw;
        }
        finally
        {
            // Runs after both success and failure, and ignores deletion errors so cleanup cannot
            // mask the result.
            foreach (string temp in tempFiles)
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (Exception) { }
            }
        }
    }

    /// <summary>
    /// Has two paths. With an analysis file, the legacy JSON is parsed into a specification and
    /// applied together with the precomputed paragraph analyses. Without one, the work is delegated
    /// to WordFormatService through an argument dictionary, and an unsuccessful result is turned
    /// into an exception carrying its message.
    /// </summary>
    private static async Task ApplyLegacyStylesAsync(string legacyTemplatePath, string inputPath, string outputPath,
        string? analysisPath, IProgress<FormatProgress>? progress, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(analysisPath))
        {
            // A null template and a template with no specification both end in the same exception.
            PaperFormatSpecification? specification = SpecificationParseService.DeserializeTemplateFromJson(File.ReadAllText(legacyTemplatePath))?.Specification;
            if (specification == null) throw new InvalidDataException("旧版样式模板无法解析为 PaperFormatSpecification。");
            List<ParagraphAnalysis> analyses = FormatPlanService.LoadAnalysis(analysisPath);
            progress?.Report(new FormatProgress { Message = "应用预生成段落映射...", Percent = 10 });
            await PaperFormatEngine.ApplyFormatAsync(inputPath, outputPath, specification, analyses, progress, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
        }
        else
        {
            var word = new WordFormatService();
            var legacyArguments = new Dictionary<string, object?>
            {
                ["templatePath"] = legacyTemplatePath,
                ["sourcePath"] = inputPath,
                ["outputPath"] = outputPath,
                // 计划确认已经在执行前完成。不能把内部执行误当作“无人工对话通道”。
                ["mode"] = "require_review"
            };
            ServiceResult result = await word.ExecuteAsync(new object?[] { legacyArguments }).ConfigureAwait(false);
            // The token is not passed to WordFormatService, so cancellation is only noticed after
            // that call returns.
            ct.ThrowIfCancellationRequested();
            if (!result.Success) throw new InvalidOperationException(result.Message);
        }
    }

    /// <summary>
    /// Fails when the input has no recognised headings. The same heading list is passed to
    /// BuildPreview with the profile's level patterns and then to ApplyItems, which writes the
    /// output. The message reports changed and total counts, for example "3/5".
    /// </summary>
    private static void ApplyHeadingNumbers(FormatProfile profile, string inputPath, string outputPath, FormatPlanOperation operation)
    {
        List<PaperBatchNumberingTool.HeadingItem> headings = PaperBatchNumberingTool.LoadHeadings(inputPath);
        if (headings.Count == 0) throw new InvalidDataException("未识别到可编号的 Heading 1–5 标题。");
        // At most the first five level patterns are used, one for each of Heading 1 to 5.
        var levels = profile.Numbering.HeadingLevels.Take(5).ToArray();
        PaperBatchNumberingTool.BuildPreview(headings, levels);
        int changed = PaperBatchNumberingTool.ApplyItems(inputPath, outputPath, headings);
        operation.Messages.Add($"重新编号 {changed}/{headings.Count} 个标题。");
    }

    /// <summary>
    /// The intermediate file sits beside the output and is dot-prefixed, with a 1-based step
    /// number. For example, output C:\out\thesis.docx, plan id abc and step 0 give
    /// C:\out\.thesis.abc.1.tmp.docx.
    /// </summary>
    private static string CreateIntermediatePath(FormatPlan plan, int step)
    {
        // Falls back to the current directory when the output path yields no directory.
        var directory = Path.GetDirectoryName(plan.OutputPath) ?? ".";
        var stem = Path.GetFileNameWithoutExtension(plan.OutputPath);
        return Path.Combine(directory, $".{stem}.{plan.PlanId}.{step + 1}.tmp.docx");
    }

    /// <summary>
    /// Builds the confirmation text from the enabled capabilities joined with "、", an optional
    /// heading preview, any unresolved questions and the output path.
    /// </summary>
    private static string BuildConfirmation(FormatPlan plan)
    {
        var operations = string.Join("、", plan.Operations.Where(o => o.Enabled).Select(o => o.Capability));
        var questions = plan.UnresolvedQuestions.Count == 0 ? "" :
            "\n\n待确认项：\n- " + string.Join("\n- ", plan.UnresolvedQuestions);
        string preview = "";
        // Only the first enabled renumber operation is read, and only when its "preview" option is
        // a JSON array. Entries that are not objects are skipped, and each remaining entry becomes
        // a line such as "L2: old → new".
        if (plan.Operations.FirstOrDefault(o => o.Enabled && o.Capability == "renumber_headings")?.Options["preview"] is JsonArray array)
        {
            var items = array.OfType<JsonObject>().Select(entry =>
                $"L{entry["level"]?.GetValue<int>()}: {entry["oldText"]?.GetValue<string>()} → {entry["newText"]?.GetValue<string>()}").ToList();
            if (items.Count > 0) preview = "\n\n编号预览：\n" + string.Join("\n", items);
        }
        return $"将按模板“{plan.ProfileId}”对 {Path.GetFileName(plan.InputPath)} 执行：{operations}{preview}{questions}\n\n新文件将保存为：{plan.OutputPath}\n\n确认执行？";
    }

    /// <summary>
    /// Compares full paths ignoring case, so with current directory C:\work, "out\a.docx" matches
    /// "C:\work\out\A.DOCX". If GetFullPath throws, the raw strings are compared instead.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        try { return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase); }
        catch { return string.Equals(left, right, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// A capability missing from the map counts as unsupported; only the value "supported" passes,
    /// in any letter case.
    /// </summary>
    private static bool IsCapabilitySupported(FormatProfile profile, string capability)
    {
        return profile.Capabilities.TryGetValue(capability, out string? state) &&
               string.Equals(state, "supported", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Treats a null cover and null part lists as empty. Returns true when any cover, front part or
    /// back part names a source file that currently exists.
    /// </summary>
    private static bool HasAssemblableParts(FormatProfile profile)
    {
        return new[] { profile.Cover }.Where(p => p != null)
            .Concat(profile.FrontParts ?? new List<FormatPartProfile>())
            .Concat(profile.BackParts ?? new List<FormatPartProfile>())
            .Any(p => !string.IsNullOrWhiteSpace(p.SourcePath) && File.Exists(p.SourcePath!));
    }
}
