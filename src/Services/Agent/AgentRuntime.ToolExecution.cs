/*
 * Runs the tool half of each agent turn: a batch of model tool calls is trimmed by a planner, then
 * executed in parallel when every call is parallel-safe, or one at a time otherwise, and each
 * result is fed back into _messages as a tool message for the next model response. Both paths
 * share PassPreExecutionAsync (circuit breaker, guard and interceptor pipeline, result cache) and
 * RecordToolResult (truncation, journal, cache, records, failure counting, UI events). Because of
 * this, the shared message list, the per-tool fail counts and the tripped-tool set change the same
 * way on either path. Static helpers unwrap tool_call/mcp wrappers and read the operation argument
 * to classify calls as read-only, write or deep-reasoning, and to pick timeouts and the AI feature
 * policy for the next turn. After a step is done, RecycleCompletedStep shrinks that step's large
 * tool outputs and records a completed-step fact.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 模型工具编排运行时。
/// Paper/Web 共用同一条 AI 工具执行主链：模型响应 → 工具调用 → 结果反馈 → 续接响应。
/// </summary>
public partial class AgentRuntime
{
    /// <summary>步骤 DONE 后立即回收该步骤执行期消息（真正的「事后压缩」），
    /// 兜底 10K/20K 阈值。当前步骤的在途消息始终保留（正在基于其行动）。
    ///
    /// 回收策略（已 DONE 步骤只保留产出摘要；当前步骤保留精确的
    /// 修改事实；为后续 Review 保留可读的修改记录）：
    /// 1. 收集本步骤的「修改指纹」——每次写操作的详情，
    ///    注入 [已完成事实] 到跨步骤事实区。这样本步骤被回收后，模型在内的所有
    ///    agent 都能从已完成事实区看到「这一步做了什么改动」。
    /// 2. 收集涉及的文件路径。
    /// 3. 大块 tool 消息（> 2000 字符，文档内容/搜索正文等）替换为短占位——
    ///    结论已进入 [已完成事实]，原文回收不影响。
    /// </summary>
    private void RecycleCompletedStep(TodoItem step)
    {
        // Any exception abandons the recycle silently; tool messages already replaced by
        // placeholders before the failure stay replaced.
        try
        {
            // Only the last StepRecycleScanWindow messages are scanned, and the final two are
            // never touched. Example: 50 messages and a window of 30 give scanStart 20 and scanEnd
            // 48, so indices 47 down to 20 are visited. With fewer than two messages, scanEnd
            // equals scanStart and nothing is scanned.
            int scanStart = Math.Max(0, _messages.Count - StepRecycleScanWindow);
            int scanEnd = Math.Max(scanStart, _messages.Count - 2);
            var modifications = new List<string>();
            var sawFiles = new HashSet<string>();
            int recycled = 0;

            // The walk runs newest to oldest, so the modification list is ordered newest first,
            // and the later Take(8) keeps the eight newest distinct fingerprints.
            for (int i = scanEnd - 1; i >= scanStart; i--)
            {
                var m = _messages[i];
                if (m.Role == "assistant")
                {
                    // A null ToolCalls list is treated as empty, so assistant messages with only
                    // text still contribute file paths.
                    foreach (var tc in m.ToolCalls ?? new List<ToolCallData>())
                    {
                        var args = tc.Function?.Arguments ?? "";
                        // A null detail means the call is not counted as a write. Duplicates are
                        // dropped by a linear Contains check, which keeps only the first (newest)
                        // occurrence.
                        var mod = ExtractWriteOpDetail(args);
                        if (mod != null && !modifications.Contains(mod))
                            modifications.Add(mod);
                        ExtractFilePaths(args, sawFiles);
                    }
                    if (m.Content != null) ExtractFilePaths(m.Content, sawFiles);
                }
                else if (m.Role == "tool")
                {
                    var content = m.Content ?? "";
                    // Only outputs longer than StepRecycleMinOutputChars are replaced. File paths
                    // are still extracted afterwards from the original text held in content, not
                    // from the placeholder.
                    if (content.Length > StepRecycleMinOutputChars)
                    {
                        // The message object is mutated in place, so later requests carry only
                        // this placeholder with the original length instead of the full output.
                        m.Content = $"[已回收: 步骤完成，原始结果({content.Length} 字符)已收敛到已完成事实区]";
                        recycled++;
                    }
                    ExtractFilePaths(content, sawFiles);
                }
            }

            // The subject is preferred; a blank or whitespace subject falls back to the step Id.
            var label = string.IsNullOrWhiteSpace(step.Subject) ? "「" + step.Id + "」" : "「" + step.Subject + "」";
            var fact = new System.Text.StringBuilder($"✅ 已完成步骤 {label}");
            // At most eight fingerprints and six files go into the fact. HashSet enumeration order
            // decides which six files are shown.
            if (modifications.Count > 0)
                fact.Append($"；修改指纹: {string.Join("；", modifications.Take(8))}");
            if (sawFiles.Count > 0)
                fact.Append($"；涉及文件: {string.Join(", ", sawFiles.Take(6))}");
            // 自检：验证步骤产出文件存在且非空，把自检信号写进事实区，
            // 免得模型盲做修改后又不读回。
            var outputIssues = new List<string>();
            // The self-check runs over every collected path, not only the six listed in the fact.
            foreach (var p in sawFiles)
            {
                try
                {
                    // Paths that IsVerifiableFile rejects are skipped. Any I/O or path exception
                    // for one file is swallowed, and the loop moves on to the next file.
                    if (!IsVerifiableFile(p)) continue;
                    var fi = new FileInfo(p);
                    // A missing file and a zero-length file are reported the same way, by file
                    // name only.
                    if (!fi.Exists || fi.Length == 0) outputIssues.Add(System.IO.Path.GetFileName(p) + "(不存在或空)");
                }
                catch { /* 自检失败不影响主流程 */ }
            }
            // Only the first three problems are listed; the warning tells the model to roll back
            // to a checkpoint rather than keep editing.
            if (outputIssues.Count > 0)
                fact.Append($"；⚠️ 产出验证异常: {string.Join(", ", outputIssues.Take(3))}。可回滚到最近检查点核对，勿继续叠加修改");
            // The same text is kept in _completedStepFacts and appended as a runtime fact with the
            // [已完成事实] prefix.
            _completedStepFacts.Add(fact.ToString());
            AppendRuntimeFact($"[已完成事实] {fact}");

            // The status line is raised only if something was recycled or a write fingerprint was
            // found.
            if (recycled > 0 || modifications.Count > 0)
                OnToolStatus?.Invoke($"♻️ 步骤完成，已回收 {recycled} 条中间结果 → 已完成事实区");
        }
        catch { /* 回收是优化，失败不影响主流程 */ }
    }

    #region 已开格保护：以工具性质/参数驱动，不绑步骤情报

    /// <summary>
    /// Closed list of docx operations treated as read-only; any other operation, unknown ones
    /// included, returns false.
    /// </summary>
    private static bool IsDocxReadOnlyOp(string op) => op switch
    {
        "get_structure" or "get_paragraph" or "find_in_table" or
        "list_versions" or "diff_versions" or "get_revisions" or
        "get_outline" or "list_images" or "get_comments" or
        "verify_highlight" or "get_table_content" or "list_table_styles" => true,
        _ => false
    };

    /// <summary>
    /// Returns (path, operation) from a tool call's JSON. When a string-valued "arguments" property
    /// holds nested JSON, that inner object is read. If the inner text is blank or fails to parse,
    /// the top-level object is read instead. Blank or unparseable input yields (null, null).
    /// </summary>
    private static (string? FilePath, string? Operation) ParseDocxCallArgs(string? toolInput)
    {
        if (string.IsNullOrWhiteSpace(toolInput)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            var root = doc.RootElement;
            // Only a string-valued "arguments" is unwrapped; an object-valued one leaves the
            // top-level object as the source.
            if (root.TryGetProperty("arguments", out var innerArgs) &&
                innerArgs.ValueKind == JsonValueKind.String)
            {
                var innerStr = innerArgs.GetString();
                if (!string.IsNullOrWhiteSpace(innerStr))
                {
                    try
                    {
                        using var innerDoc = JsonDocument.Parse(innerStr);
                        return ReadOperationAndPath(innerDoc.RootElement);
                    }
                    catch { }
                }
            }
            return ReadOperationAndPath(root);
        }
        catch { return (null, null); }
    }

    /// <summary>
    /// Unpacks a wrapper call. Example:
    /// {"name":"docx_edit","arguments":"{\"operation\":\"get_structure\"}"} yields ("docx_edit",
    /// "get_structure"). The top-level "name" wins; the inner "name" is used only when the
    /// top-level one is missing or empty.
    /// </summary>
    private static (string? ToolName, string? Operation) ResolveInnerCall(string? toolInput)
    {
        if (string.IsNullOrWhiteSpace(toolInput)) return (null, null);
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            var root = doc.RootElement;
            string? innerName = null, innerOp = null;
            if (root.TryGetProperty("name", out var nameProp) &&
                nameProp.ValueKind == JsonValueKind.String)
                innerName = nameProp.GetString();
            // With a string "arguments", the operation comes only from the inner JSON. The
            // top-level "operation" is read only when "arguments" is absent or not a string.
            if (root.TryGetProperty("arguments", out var argsProp) &&
                argsProp.ValueKind == JsonValueKind.String)
            {
                try
                {
                    // A null argument string is parsed as "{}". Inner parse errors are swallowed,
                    // keeping whatever name was already found.
                    using var argsDoc = JsonDocument.Parse(argsProp.GetString() ?? "{}");
                    if (argsDoc.RootElement.TryGetProperty("operation", out var opProp) &&
                        opProp.ValueKind == JsonValueKind.String)
                        innerOp = opProp.GetString();
                    if (string.IsNullOrEmpty(innerName) &&
                        argsDoc.RootElement.TryGetProperty("name", out var nameProp2) &&
                        nameProp2.ValueKind == JsonValueKind.String)
                        innerName = nameProp2.GetString();
                }
                catch { }
            }
            else if (root.TryGetProperty("operation", out var op) &&
                op.ValueKind == JsonValueKind.String)
                innerOp = op.GetString();
            // Either element may be null; invalid top-level JSON yields (null, null).
            return (innerName, innerOp);
        }
        catch { return (null, null); }
    }

    /// <summary>判定一个 ToolCallData 是否实质执行了深度推理工具。
    /// 直接工具名/[tool] 超管标量名参与 IsDeepReasoningTool；mcp/tool_call 封装层必须继续反解析内部目标。</summary>
    private static bool IsDeepReasoningCall(ToolCallData tc)
    {
        // The top-level function name is checked first, so a direct deep-reasoning tool needs no
        // argument parsing.
        var topName = tc.Function?.Name ?? "";

        // 直接工具名 / [tool] / sandbox_* 兼容标量名：统一走规范化集合。
        if (IsDeepReasoningTool(topName)) return true;

        // 只有 mcp/tool_call 是 wrapper；wrapper 内目标工具要继续判。
        if (topName != "tool_call" && topName != "mcp") return false;

        // Only tool_call and mcp get this far; their argument JSON is unpacked to find the real
        // target.
        var (innerName, innerOp) = ResolveInnerCall(tc.Function?.Arguments);
        // For a docx_edit or batch_numbering target, the result is true when the operation is
        // empty or is in BatchWriteOperations, and false for any other operation.
        if (string.IsNullOrEmpty(innerName)) return false;

        // exec(name="docx_edit"/"batch_numbering", operation="get_structure") → read-only
        if (innerName == "docx_edit" || innerName == "batch_numbering")
            return string.IsNullOrEmpty(innerOp) || BatchWriteOperations.Contains(innerOp);

        // 其他目标工具保持原行为；wrapper 是否 deep reasoning 由其目标工具决定。
        return IsDeepReasoningTool(innerName);
    }

    /// <summary>
    /// Strips a "tool_" prefix and lower-cases the rest, then matches the fixed list, or any name
    /// starting with fs_read. Example: "tool_FS_READ_LINES" becomes "fs_read_lines" and counts as
    /// read-only.
    /// </summary>
    private static bool IsReadOnlyExploreTool(string displayName)
    {
        var lowerName = displayName.StartsWith("tool_")
            ? displayName["tool_".Length..].ToLowerInvariant()
            : displayName.ToLowerInvariant();

        // docx_edit 和 batch_numbering 在侦查阶段使用时也算只读工具
        var isReadOnlyDocxTool = new[]
        {
            "get_structure", "get_paragraph", "find_in_table",
            "tool_describe", "recall_memory", "get_outline",
            "list_images", "list_memory", "get_comments",
            "get_table_content", "list_table_styles", "list_operations",
            "extract_formulas", "verify_highlight",
            "fs_read", "fs_glob", "fs_grep", "fs_ls", "find_tools",
            "get_info"   // docx_edit.get_info：无参读取文档长度/页数/草稿状态
        };

        return isReadOnlyDocxTool.Contains(lowerName) || lowerName.StartsWith("fs_read");
    }

    /// <summary>
    /// 尝试从工具调用中提取 docx_edit 的 operation 值。
    /// CanonicalToolId 可能是 tool_docx_edit、docx_edit 或 mcp__lwt__docx_edit。
    /// InputJson 中 operation 字段可能在顶层（直接工具调用）或
    /// 嵌套在 arguments 字符串内（tool_call 工具调用）。
    /// </summary>
    private static string? ResolveExploreTarget(string displayName, string toolInput)
    {
        // Looks for a top-level "operation" first, then for one inside a string "arguments". A
        // blank top-level value falls through to the inner check. Example:
        // {"operation":"","arguments":"{\"operation\":\"get_outline\"}"} returns "get_outline".
        if (string.IsNullOrWhiteSpace(toolInput)) return null;

            try
            {
                using var doc = JsonDocument.Parse(toolInput);
                var root = doc.RootElement;

                // 尝试顶层 operation（直接 tool_docx_edit 调用）
                if (root.TryGetProperty("operation", out var opProp) &&
                    opProp.ValueKind == JsonValueKind.String)
                {
                    var op = opProp.GetString();
                    if (!string.IsNullOrWhiteSpace(op)) return op;
                }

                // 尝试 arguments 字符串内的 operation（通过 tool_call 调用）
                if (root.TryGetProperty("arguments", out var argsProp) &&
                    argsProp.ValueKind == JsonValueKind.String)
                {
                    try
                    {
                        // A null inner argument string is parsed as "{}", which has no operation.
                        using var argsDoc = JsonDocument.Parse(argsProp.GetString() ?? "{}");
                        var argsRoot = argsDoc.RootElement;
                        if (argsRoot.TryGetProperty("operation", out var innerOp) &&
                            innerOp.ValueKind == JsonValueKind.String)
                        {
                            var op = innerOp.GetString();
                            if (!string.IsNullOrWhiteSpace(op)) return op;
                        }
                    }
                    catch
                    {
                        // arguments 字段非 JSON，忽略
                    }
                }
            }
            catch
            {
                // 解析失败不影响主流程
            }

        // Null covers blank input, invalid JSON and the case where neither level has a non-blank
        // operation.
        return null;
    }

    /// <summary>
    /// Reads only top-level properties. "filepath" is tried before "path", and a blank filepath
    /// falls through to path. Example: {"filepath":"","path":"a.docx"} returns "a.docx". Invalid
    /// JSON returns null.
    /// </summary>
    private static string? ExtractDocxPath(string toolInput)
    {
        if (string.IsNullOrWhiteSpace(toolInput)) return null;
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            var root = doc.RootElement;

            // 优先 filepath（写操作一致），回退 path
            foreach (var field in new[] { "filepath", "path" })
            {
                if (root.TryGetProperty(field, out var val) &&
                    val.ValueKind == JsonValueKind.String)
                {
                    var path = val.GetString();
                    if (!string.IsNullOrWhiteSpace(path)) return path;
                }
            }
        }
        catch { }
        return null;
    }

    #endregion


    /// <summary>
    /// 判断工具是否为深度推理类（映射到 Pro 模型）
    /// </summary>
    private static bool IsDeepReasoningTool(string toolName)
    {
        // 兼容 tool_ 前缀。
        var cleanName = toolName.StartsWith("tool_") ? toolName[5..] : toolName;
        // Here the "tool_" prefix test is case-sensitive, unlike GetToolTimeoutSeconds; "Tool_x"
        // is looked up unchanged.
        return DeepReasoningTools.Contains(cleanName);
    }

    /// <summary>
    /// 根据工具名映射到 AI 特性标识。
    /// 超深审查工具 → review。
    /// 计划编排类工具（enter_plan_mode/todo_write/project_create/topic_selection）→ plan。
    /// 其余 → deep_reasoning。
    /// </summary>
    private static string MapToolToFeature(string toolName)
    {
        var cleanName = toolName.StartsWith("tool_") ? toolName[5..] : toolName;

        // 先查超深任务集（oversample 专属）
        if (VeryDeepTools.Contains(cleanName))
            return "review";

        // 自动模式计划编排 = plan；超管目标工具和旧调试出口归 deep_reasoning。
        var feature = (cleanName == "enter_plan_mode" || cleanName == "todo_write" || cleanName == "project_create" || cleanName == "topic_selection") ? "plan" : "deep_reasoning";
        return feature;
    }

    /// <summary>
    /// 解析本轮应使用的 AiFeaturePolicy。
    /// 优先级：
    /// 1. FeatureId 显式 → 用它（设置页 per-feature 指定）
    /// 2. _nextTurnDeepThink=true → 按 trigger 工具映射 feature（VeryDeepTool 用 review，
    ///    计划编排类用 plan，其余用 deep_reasoning）；无 trigger 工具则用 deep_reasoning
    /// 3. chat 特性已 AutoEscalateMultiTool=true 且 iteration>3 或 toolCount>10 → 内部升级 deep_reasoning
    /// 4. fallback → AiPolicyRegistry 解析 "chat"
    /// 同时也报告降级决策（degraded/reason）。
    /// </summary>
    private AiFeaturePolicy ResolvePolicyForNextTurn(int iteration, int toolCount, out bool degraded, out string? degradeReason)
    {
        // Every branch passes these out parameters on to ResolveForProvider, so the caller gets
        // the degrade state of the policy actually returned.
        degraded = false;
        degradeReason = null;

        // (1) 显式 feature_id（设置页/ plan triggerModelDowngrade 重定向设置）
        if (!string.IsNullOrEmpty(FeatureId))
            return AiPolicyRegistry.ResolveForProvider(FeatureId, _aiProvider, out degraded, out degradeReason);

        // (2) bool _nextTurnDeepThink = true → 根据 trigger 工具决定具体 feature
        if (_nextTurnDeepThink)
        {
            // 独立 VeryDeepTool trigger（oversample/diversity_check/poetize_step）→ review
            var feature = _proTriggerTool != null ? MapToolToFeature(_proTriggerTool) : "deep_reasoning";
            // Without a trigger tool recorded, the deep-think turn uses deep_reasoning.
            return AiPolicyRegistry.ResolveForProvider(feature, _aiProvider, out degraded, out degradeReason);
        }

        // (3) chat.AutoEscalateMultiTool 自动升级
        var chatPolicy = AiPolicyRegistry.ResolveForProvider("chat", _aiProvider, out degraded, out degradeReason);
        // The chat policy is resolved first, because its own flag decides whether escalation is
        // allowed.
        if (chatPolicy.AutoEscalateMultiTool)
        {
            // Either condition is enough. Example: iteration 4 with 2 tools escalates, while
            // iteration 3 with 10 tools stays on chat. On escalation, the degrade outputs are
            // overwritten by the deep_reasoning resolution.
            if (iteration > 3 || toolCount > 10)
            {
                return AiPolicyRegistry.ResolveForProvider("deep_reasoning", _aiProvider, out degraded, out degradeReason);
            }
        }

        // (4) fallback
        return chatPolicy;
    }

    /// <summary>
    /// Plans the tool batch before execution. Calls the planner skips get a tool
    /// message, journal entries and an error record; the rest are returned for execution.
    /// </summary>
    private List<ToolCallData> ApplyToolSelectionGuards(
        List<ToolCallData> toolsToExecute,
        TurnResult result,
        string? journalSessionId,
        int turn,
        int step)
    {
        // The planner's split depends on _isBatchMode. Each skipped call still gets a tool reply
        // carrying its call id, so the history keeps one tool message for every tool call the
        // model issued.
        var plan = ToolBatchPlanner.Plan(toolsToExecute, _isBatchMode);
        foreach (var skipped in plan.Skipped)
        {
            var msg = skipped.Reason + "。请调整调用方式后重试。";
            _messages.Add(new AiMessage
            {
                Role = "tool",
                Content = msg,
                ToolCallId = skipped.Call.Id
            });
            // Skipped calls are journaled as a call plus an error result with 0 ms elapsed, which
            // matches how executed calls appear.
            JournalToolCall(journalSessionId, turn, step, skipped.Call.Id, skipped.Call.Function?.Name ?? "", skipped.Call.Function?.Arguments ?? "");
            JournalToolResult(journalSessionId, turn, step, skipped.Call.Id, skipped.Call.Function?.Name ?? "", true, msg, 0);
            result.ToolCallRecords.Add(new ToolCallRecord
            {
                ToolName = skipped.Call.Function?.Name ?? "",
                CallId = skipped.Call.Id,
                CanonicalToolId = skipped.Call.Function?.Name ?? "",
                Input = skipped.Call.Function?.Arguments ?? "",
                Output = msg,
                IsError = true
            });
        }
        // The counts tell the user how many calls were dropped and how many go on to run.
        if (plan.Skipped.Count > 0)
            OnToolStatus?.Invoke($"⚠️ 工具批次超过上限，已跳过 {plan.Skipped.Count} 个（执行 {plan.Execute.Count} 个）");
        // A new list is returned, so the caller owns it apart from the plan.
        return plan.Execute.ToList();
    }

    /// <summary>
    /// One call that is not ParallelSafe makes the whole batch sequential. A single call also
    /// always takes the sequential path, as does any batch when parallelism is globally disabled.
    /// </summary>
    private static bool CanRunToolsInParallel(List<ToolCallData> calls)
    {
        return ToolConcurrencyPolicy.ParallelEnabled &&
               calls.Count > 1 &&
               calls.All(c => ToolConcurrencyPolicy.Classify(c.Function?.Name) == ToolConcurrency.ParallelSafe);
    }

    /// <summary>
    /// Works in three phases. First, pre-execution checks run one call after another, since each is
    /// awaited in the loop. Next, the surviving bodies run together through ToolBatchExecutor.
    /// Last, results are recorded one by one. The return value is the number of failed calls in
    /// this batch, not a consecutive-error count.
    /// </summary>
    private async Task<int> ExecuteParallelSafeBatchAsync(
        List<ToolCallData> calls,
        TurnResult result,
        string? journalSessionId,
        int turn,
        int step,
        string toolBatchId,
        Func<PermissionRequest, Task<PermissionElevationChoice>> asyncPrompter,
        Dictionary<string, int> toolFailCounts,
        HashSet<string> trippedTools,
        AcademicPaperAssistant.Models.TurnTrace? currentTurnTrace,
        Action onPermissionLevelChanged,
        Action<string> onToolStatus)
    {
        var prepared = new List<PreparedParallelTool>();
        var total = calls.Count;
        var failures = 0;

        for (int batchIndex = 0; batchIndex < calls.Count; batchIndex++)
        {
            var tc = calls[batchIndex];
            // isBatch is passed as false on this path, while the sequential path passes
            // _isBatchMode.
            var (invocation, authNote, failed) = await PassPreExecutionAsync(tc, batchIndex, false, result, journalSessionId,
                turn, step, trippedTools, asyncPrompter, onPermissionLevelChanged, onToolStatus, _ct).ConfigureAwait(false);
            // A null invocation means the tool message was already written: failed=true for a
            // tripped or denied call, failed=false for a cache hit.
            if (invocation == null)
            {
                if (failed) failures++;
                continue;
            }

            var toolName = tc.Function?.Name ?? "";
            var toolInput = tc.Function?.Arguments ?? "";
            var displayName = ChatAgentToolService.UnpackToolCallName(toolName, toolInput);
            var displayDesc = ChatAgentToolService.GetToolShortDescription(displayName);
            prepared.Add(new PreparedParallelTool
            {
                Call = tc,
                ToolName = toolName,
                ToolInput = toolInput,
                BatchIndex = batchIndex,
                DisplayName = displayName,
                DisplayDesc = displayDesc,
                Invocation = invocation,
                PreAuthNote = authNote,
            });

            // Start events for every prepared call are emitted before any body runs.
            EmitToolCallUi(tc, displayName, displayDesc, toolBatchId, batchIndex, total, onToolStatus);
        }

        // When every call was tripped, denied or cached, there is nothing to execute.
        if (prepared.Count == 0)
            return failures;

        // The item index is the position within prepared, not the original batchIndex in calls.
        var batchItems = prepared.Select((p, i) => new ToolBatchItem<PreparedParallelTool>(i, p, ToolConcurrency.ParallelSafe)).ToList();
        var batchExecutor = new ToolBatchExecutor();
        var executions = await batchExecutor.ExecuteAsync(
            batchItems,
            async (p, ct) =>
            {
                // Each body gets its own token source linked to _ct; a timeout of zero or less
                // means no extra deadline.
                var timeoutSec = GetToolTimeoutSeconds(p.ToolName);
                using var execCts = CancellationTokenSource.CreateLinkedTokenSource(_ct);
                if (timeoutSec > 0) execCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
                var raw = await ExecuteToolBodyAsync(p.ToolName, p.ToolInput, timeoutSec, execCts.Token).ConfigureAwait(false);
                // The raw text is passed through unchanged; RecordToolResult later treats it as an
                // error if IsToolErrorContent flags it.
                return new ToolOutcome(false, raw, null, 0, false, null, false);
            },
            _isBatchMode ? 10 : 5,
            _ct).ConfigureAwait(false);

        // Recording happens one execution at a time after the whole batch finishes, so shared
        // state (_messages, fail counts, tripped set) is not touched by concurrent bodies.
        foreach (var execution in executions)
        {
            var p = execution.Item;
            if (RecordToolResult(p.Call, p.ToolName, p.ToolInput, p.DisplayName, p.DisplayDesc, p.PreAuthNote, execution.Outcome,
                    result, journalSessionId, turn, step, toolFailCounts, trippedTools, currentTurnTrace, onToolStatus))
                failures++;
        }

        return failures;
    }

    /// <summary>
    /// 执行前关卡（并行与串行路径共用）：熔断、执行前检查流水线、结果缓存。熔断或拒绝时记下失败（Failed），
    /// 命中缓存时记下缓存结果，两者都不返回 Invocation；放行时返回 Invocation 与授权备注，由调用方执行。
    /// </summary>
    private async Task<(ToolInvocation? Invocation, string? AuthNote, bool Failed)> PassPreExecutionAsync(
        ToolCallData tc,
        int batchIndex,
        bool isBatch,
        TurnResult result,
        string? journalSessionId,
        int turn,
        int step,
        HashSet<string> trippedTools,
        Func<PermissionRequest, Task<PermissionElevationChoice>>? asyncPrompter,
        Action onPermissionLevelChanged,
        Action<string> onToolStatus,
        CancellationToken ct)
    {
        // The call is journaled before any check, so tripped, denied and cached calls all appear
        // in the journal.
        var toolName = tc.Function?.Name ?? "";
        var toolInput = tc.Function?.Arguments ?? "";
        JournalToolCall(journalSessionId, turn, step, tc.Id, toolName, toolInput);

        // 熔断检查
        if (trippedTools.Contains(toolName))
        {
            // A tripped tool is rejected before the pipeline is built, so no permission prompt is
            // shown for it.
            var tripMsg = $"⚠️ 工具 '{toolName}' 已被暂时熔断，本轮跳过";
            AddSyntheticToolFailure(result, tc, toolName, toolInput, tripMsg);
            JournalToolResult(journalSessionId, turn, step, tc.Id, toolName, true, tripMsg, 0);
            return (null, null, true);
        }

        // 统一预执行流水线：guard/interceptor 关注点分离。
        var oldLevel = _permissionPolicy.CurrentLevel;
        // A new pipeline is built for every call; it captures the live tripped set and the
        // prompter passed in.
        var fp = BuildPreExecutionPipeline(trippedTools, asyncPrompter);
        // For tool_call, guards and permissions see the wrapped tool's name and arguments rather
        // than the wrapper.
        var target = ResolveDispatchTarget(toolName, toolInput);

        var invocation = new ToolInvocation(
            tc.Id,
            null,
            toolName,
            toolName,
            toolInput,
            ChatAgentToolService.CurrentSessionId ?? "",
            turn,
            batchIndex,
            isBatch,
            target.Name,
            target.ArgumentsJson);

        // The permission level is compared before and after the checks, so that a change made
        // while prompting (such as a session elevation) is reported to the caller.
        var pre = await fp.CheckAsync(invocation, ct).ConfigureAwait(false);
        if (_permissionPolicy.CurrentLevel != oldLevel)
            onPermissionLevelChanged();

        if (pre.Kind == PreDecisionKind.Deny)
        {
            // A deny without a reason falls back to a generic message naming the tool.
            var denyMsg = pre.Reason ?? $"工具 `{toolName}` 未通过执行前检查。";
            AddSyntheticToolFailure(result, tc, toolName, toolInput, denyMsg, PermissionOutcome.Deny);
            JournalToolResult(journalSessionId, turn, step, tc.Id, toolName, true, denyMsg, 0);
            return (null, null, true);
        }

        // 检查缓存
        if (_toolResultCache.TryGet(toolName, toolInput, out var cachedOut))
        {
            // A cache hit is looked up only after the checks pass, so cached output is never
            // returned for a denied call. It emits no start or result UI event and does not touch
            // fail counts.
            _messages.Add(new AiMessage { Role = "tool", Content = cachedOut, ToolCallId = tc.Id });
            result.ToolCallRecords.Add(new ToolCallRecord { ToolName = toolName, CallId = tc.Id, CanonicalToolId = toolName, Input = toolInput, Output = cachedOut, IsError = false });
            JournalToolResult(journalSessionId, turn, step, tc.Id, toolName, false, cachedOut, 0);
            onToolStatus("📦 缓存命中: " + toolName);
            return (null, null, false);
        }

        // The auth note is later used by RecordToolResult to prefix the output.
        return (invocation, pre.AuthNote, false);
    }

    /// <summary>
    /// 记下一次已执行调用的结果（并行与串行路径共用）：消息、日志、缓存、记录、熔断计数与界面事件。返回是否出错。
    /// </summary>
    private bool RecordToolResult(
        ToolCallData tc,
        string toolName,
        string toolInput,
        string displayName,
        string displayDesc,
        string? authNote,
        ToolOutcome outcome,
        TurnResult result,
        string? journalSessionId,
        int turn,
        int step,
        Dictionary<string, int> toolFailCounts,
        HashSet<string> trippedTools,
        AcademicPaperAssistant.Models.TurnTrace? currentTurnTrace,
        Action<string> onToolStatus)
    {
        // Null content is treated as empty text.
        var output = outcome.Content ?? "";
        // An outcome not flagged as an error can still count as one when its content looks like an
        // error.
        var isErr = outcome.IsError || IsToolErrorContent(output);

        // Only the two note values shown add a prefix; any other note leaves the output unchanged.
        // The prefix is added after the error check, so it does not change isErr.
        if (authNote is "allow_once" or "elevate_session")
        {
            var authDesc = authNote == "allow_once" ? "允许本次" : "提升权限并允许";
            output = "[用户已" + authDesc + "执行]\n" + output;
        }
        // The timeout banner depends on this exact JSON fragment, with one space after the colon.
        if (output.Contains("\"timedOut\": true"))
            output = "⏱ 工具执行超时: " + toolName + "\n" + output;
        // Research notes are taken only from successful calls, using the output before truncation.
        if (!isErr)
            CaptureResearchNote(toolName, toolInput, output);

        var fullOutput = output;
        // The full text is kept as RawContent on the message. The journal, cache, records, trace
        // and UI all get the truncated version.
        var (truncated, wasTruncated) = TruncateToolOutput(toolName, output);
        output = truncated;

        JournalToolResult(journalSessionId, turn, step, tc.Id, toolName, isErr, output, outcome.ElapsedMs);
        // Error results are passed to the cache too, together with their error flag.
        _toolResultCache.Set(toolName, toolInput, output, isErr);

        _messages.Add(new AiMessage { Role = "tool", Content = output, RawContent = fullOutput, ToolCallId = tc.Id });
        // Extra context messages are appended right after the tool message they belong to.
        if (outcome.AdditionalContexts != null)
            _messages.AddRange(outcome.AdditionalContexts);
        result.ToolCallRecords.Add(new ToolCallRecord
        {
            ToolName = toolName,
            CallId = tc.Id,
            CanonicalToolId = toolName,
            Input = toolInput,
            Output = output,
            IsError = isErr,
            IsTruncated = wasTruncated,
            PermissionResult = PermissionOutcome.Allow,
            ElapsedMs = outcome.ElapsedMs,
        });
        // The trace stores a truncated copy of the input, but the same output as the turn record.
        currentTurnTrace?.Tools.Add(new AcademicPaperAssistant.Models.ToolCallRecord
        {
            ToolName = toolName,
            CallId = tc.Id,
            CanonicalToolId = toolName,
            Input = TruncateForTrace(toolInput),
            Output = output,
            IsError = isErr,
            IsTruncated = wasTruncated,
            PermissionResult = PermissionOutcome.Allow,
            ElapsedMs = outcome.ElapsedMs,
        });
        // Fact tracking runs for errors as well, with the flag passed along.
        AutoTrackFactFromTool(toolName, toolInput, output, isErr);

        if (isErr)
        {
            // The last error summary is kept per tool name and is overwritten on each new failure.
            _toolLastError[toolName] = SummarizeToolError(output);
            // Consecutive failures are counted per tool name across batches; e.g. outside
            // batch mode the third failure in a row trips the tool, and later calls are
            // skipped by PassPreExecutionAsync.
            var failCount = toolFailCounts.GetValueOrDefault(toolName) + 1;
            toolFailCounts[toolName] = failCount;
            if (failCount >= (_isBatchMode ? 5 : 3))
            {
                // A tripped tool is added both to the set checked before later calls and to the
                // per-turn list.
                trippedTools.Add(toolName);
                _trippedToolsThisTurn.Add(toolName);
            }
            onToolStatus("⚠️ 工具失败: " + toolName);
            OnSubAgentProgress?.Invoke(_subAgentName, "tool_error", toolName);
        }
        else
        {
            // Any success clears the tool's count and trip, so three failures must happen in a row
            // to trip it.
            toolFailCounts.Remove(toolName);
            trippedTools.Remove(toolName);
            OnSubAgentProgress?.Invoke(_subAgentName, "tool_done", toolName);
            // Publishing to the blackboard happens only when this runtime is running as a named
            // sub-agent.
            if (!string.IsNullOrWhiteSpace(_subAgentName))
                PublishToolResultToBlackboard(toolName, output, toolInput);
        }

        // The result event is emitted last, after the message and the records exist.
        EmitToolResultUi(tc, toolName, displayName, displayDesc, output, isErr, outcome.ElapsedMs, onToolStatus);
        return isErr;
    }

    /// <summary>
    /// Writes a failure tool message and record but neither journals it nor counts it toward fail
    /// counts; callers journal it themselves.
    /// </summary>
    private void AddSyntheticToolFailure(
        TurnResult result,
        ToolCallData tc,
        string toolName,
        string toolInput,
        string message,
        PermissionOutcome permission = PermissionOutcome.Allow)
    {
        _messages.Add(new AiMessage { Role = "tool", Content = message, ToolCallId = tc.Id });
        result.ToolCallRecords.Add(new ToolCallRecord
        {
            ToolName = toolName,
            CallId = tc.Id,
            CanonicalToolId = toolName,
            Input = toolInput,
            Output = message,
            IsError = true,
            PermissionResult = permission,
        });
    }

    /// <summary>
    /// Sends two payloads: a versioned event stored in ToolUiEventStore and sent with the
    /// "tool:event:" prefix, then a compact one with the "tool:start:" prefix. The event is sent
    /// first.
    /// </summary>
    private void EmitToolCallUi(
        ToolCallData tc,
        string displayName,
        string displayDesc,
        string batchId,
        int batchIndex,
        int batchTotal,
        Action<string> onToolStatus)
    {
        var json = JsonSerializer.Serialize(new
        {
            id = tc.Id,
            n = displayName,
            d = displayDesc,
            bid = batchId,
            bi = batchIndex,
            bt = batchTotal,
        });
        // The category is looked up by display name, so wrapped calls are classified by their
        // inner tool.
        var (category, tier) = ToolExposureConfig.GetClassification(displayName);
        var aguiJson = JsonSerializer.Serialize(new
        {
            v = 1,
            type = "call",
            callId = tc.Id,
            tool = new { id = displayName, name = displayName, category = category.ToString() },
            args = new { summary = displayDesc },
            bid = batchId,
            bi = batchIndex,
            bt = batchTotal,
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        // The event is stored under the current session id, along with being sent to the status
        // callback.
        ToolUiEventStore.Append(ChatAgentToolService.CurrentSessionId, aguiJson);
        onToolStatus("tool:event:" + aguiJson);
        onToolStatus("tool:start:" + json);
    }

    /// <summary>
    /// Emits the result in the same two forms as EmitToolCallUi, using "tool:done:" for the compact
    /// form.
    /// </summary>
    private void EmitToolResultUi(
        ToolCallData tc,
        string toolName,
        string displayName,
        string displayDesc,
        string output,
        bool isError,
        long elapsedMs,
        Action<string> onToolStatus)
    {
        var json = JsonSerializer.Serialize(new
        {
            id = tc.Id,
            n = displayName,
            d = displayDesc,
            s = isError ? "error" : "ok",
        });
        var preview = output ?? "";
        // The preview is capped at 1,200 characters; for example, a 5,000-character output shows
        // its first 1,200 followed by "…".
        if (preview.Length > 1_200) preview = preview[..1_200] + "…";
        var aguiJson = JsonSerializer.Serialize(new
        {
            v = 1,
            type = "result",
            callId = tc.Id,
            tool = new { id = displayName, name = displayName },
            result = new
            {
                status = isError ? "error" : "ok",
                summary = displayDesc,
                content = preview,
                errorCode = (string?)null,
                elapsedMs,
            },
            action = isError ? null : BuildInlineActionCard(toolName, output),
            ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        });
        ToolUiEventStore.Append(ChatAgentToolService.CurrentSessionId, aguiJson);
        onToolStatus("tool:event:" + aguiJson);
        onToolStatus("tool:done:" + json);
    }

    /// <summary>
    /// 串行执行一批工具调用（并行条件不满足时）：逐个做熔断、执行前检查、缓存，再带超时执行。
    /// 返回更新后的连续错误数：失败累加，成功清零。
    /// </summary>
    private async Task<int> ExecuteToolCallsSequentiallyAsync(
        List<ToolCallData> calls,
        TurnResult result,
        string? journalSessionId,
        int turn,
        int step,
        CancellationToken ct,
        string toolBatchId,
        int batchSize,
        int maxConsecutiveErrors,
        int consecutiveErrors,
        Dictionary<string, int> toolFailCounts,
        HashSet<string> trippedTools,
        AcademicPaperAssistant.Models.TurnTrace? currentTurnTrace,
        Func<PermissionRequest, Task<PermissionElevationChoice>>? asyncPrompter)
    {
        // Wraps the nullable event so that the shared helpers can call it without a null check.
        Action<string> onToolStatus = s => OnToolStatus?.Invoke(s);
        for (int batchIndex = 0; batchIndex < calls.Count; batchIndex++)
        {
            // Cancellation is checked before each call starts, so a cancel stops the loop between
            // calls.
            ct.ThrowIfCancellationRequested();
            var tc = calls[batchIndex];
            // Unlike the parallel path, isBatch here follows _isBatchMode, and the level callback
            // reports the new permission level.
            var (invocation, authNote, failed) = await PassPreExecutionAsync(tc, batchIndex, _isBatchMode, result, journalSessionId,
                turn, step, trippedTools, asyncPrompter, () => OnPermissionLevelChanged?.Invoke(_permissionPolicy.CurrentLevel),
                onToolStatus, ct).ConfigureAwait(false);
            if (invocation == null)
            {
                // A tripped or denied call counts as a consecutive error; a cache hit leaves the
                // count unchanged.
                if (failed) consecutiveErrors++;
                continue;
            }

            var toolName = tc.Function?.Name ?? "";
            var toolInput = tc.Function?.Arguments ?? "";
            var displayName = ChatAgentToolService.UnpackToolCallName(toolName, toolInput);
            var displayDesc = ChatAgentToolService.GetToolShortDescription(displayName);
            // batchSize is shown as the batch total, which may differ from calls.Count after
            // planning.
            EmitToolCallUi(tc, displayName, displayDesc, toolBatchId, batchIndex, batchSize, onToolStatus);

            var timeoutSec = GetToolTimeoutSeconds(toolName);
            // The body runs inside ToolExecutionPipeline with its own timeout source, linked to
            // the pipeline's token.
            var outcome = await ToolExecutionPipeline.ExecuteAsync(invocation, async bodyCt =>
            {
                using var execCts = CancellationTokenSource.CreateLinkedTokenSource(bodyCt);
                if (timeoutSec > 0) execCts.CancelAfter(TimeSpan.FromSeconds(timeoutSec));
                return await ExecuteToolBodyAsync(toolName, toolInput, timeoutSec, execCts.Token).ConfigureAwait(false);
            }, ct).ConfigureAwait(false);

            // Example: fail, fail, succeed gives 1, 2, then 0; the count resets on any success.
            consecutiveErrors = RecordToolResult(tc, toolName, toolInput, displayName, displayDesc, authNote, outcome,
                result, journalSessionId, turn, step, toolFailCounts, trippedTools, currentTurnTrace, onToolStatus)
                ? consecutiveErrors + 1 : 0;
        }
        // The updated count goes back to the caller, which passed in the previous value.
        return consecutiveErrors;
    }

    /// <summary>长耗时工具（子 Agent、深度推理、脚本）放宽超时，其余用 DefaultToolTimeoutSeconds。</summary>
    private int GetToolTimeoutSeconds(string toolName)
    {
        // The prefix test ignores case here.
        var name = toolName.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) ? toolName[5..] : toolName;
        // Agent tools get at least 900 s. Example: with a 120 s default they get 900 s; with a
        // 1200 s default they keep 1200 s.
        if (name is "agent" or "agent_parallel") return Math.Max(DefaultToolTimeoutSeconds, 900);
        // Deep-reasoning and the named long-running tools get at least 300 s.
        if (DeepReasoningTools.Contains(name) || name is "run_python" or "web_download" or "tool_call" or "mcp")
            return Math.Max(DefaultToolTimeoutSeconds, 300);
        return DefaultToolTimeoutSeconds;
    }

    /// <summary>工具名与 operation（mcp/tool_call 包装层取内层目标）。</summary>
    private static (string Name, string? Op) ResolveCallTarget(ToolCallData call)
    {
        // The "tool_" prefix is stripped except on "tool_call" itself, so the wrapper is still
        // recognised.
        var name = call.Function?.Name ?? "";
        if (name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) && name != "tool_call") name = name[5..];
        // For a wrapper, the inner name is used when it is found; otherwise the wrapper's own name
        // is kept.
        if (name is "tool_call" or "mcp")
        {
            var (innerName, innerOp) = ResolveInnerCall(call.Function?.Arguments);
            return (innerName ?? name, innerOp);
        }
        // For direct calls, the operation is the second element from ParseDocxCallArgs.
        var (_, op) = ParseDocxCallArgs(call.Function?.Arguments);
        return (name, op);
    }

    /// <summary>The pre-execution checks every tool call passes, in the parallel and the sequential path alike.</summary>
    private ToolPipeline BuildPreExecutionPipeline(HashSet<string> trippedTools,
        Func<PermissionRequest, Task<PermissionElevationChoice>>? asyncPrompter) =>
        new(
            new IToolGuard[]
            {
                new CircuitBreakerGuard(n => trippedTools.Contains(n)),
                new SkillAllowlistGuard(n => IsToolAllowed(n)),
            },
            new IToolInterceptor[]
            {
                new PermissionInterceptor(_permissionPolicy, asyncPrompter, () => new PermissionDecisionDetail()),
                new HookInterceptor(_hookRunner),
            });

    /// <summary>tool_call 包装层解包：守卫与权限按内层工具名与参数判定（见 PermissionInterceptor）。</summary>
    private static (string Name, string ArgumentsJson) ResolveDispatchTarget(string toolName, string toolInput)
    {
        // Only tool_call is unwrapped; mcp and all other calls pass through unchanged.
        if (toolName != "tool_call") return (toolName, toolInput);
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            var root = doc.RootElement;
            // A missing, non-string or blank inner name keeps the wrapper's name and input.
            if (!root.TryGetProperty("name", out var n) || n.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(n.GetString()))
                return (toolName, toolInput);
            // String arguments are used as they are, an object's raw JSON text is used as is, and
            // absent arguments become "{}". Example: {"name":"fs_read","arguments":{"path":"a"}}
            // gives ("fs_read", "{\"path\":\"a\"}").
            var args = root.TryGetProperty("arguments", out var a)
                ? (a.ValueKind == JsonValueKind.String ? a.GetString() ?? "{}" : a.GetRawText()) : "{}";
            return (n.GetString()!, args);
        }
        catch (JsonException) { return (toolName, toolInput); }
    }

    /// <summary>是否为写操作：文件写入/移动/删除、文档编辑的写 operation、导出转换。</summary>
    private static bool IsWriteCall(ToolCallData call)
    {
        // Document tools count as writes only when a non-empty operation is in
        // BatchWriteOperations; all other tools are looked up in WriteTools.
        var (name, op) = ResolveCallTarget(call);
        if (name is "docx_edit" or "batch_numbering")
            return !string.IsNullOrEmpty(op) && BatchWriteOperations.Contains(op);
        return WriteTools.Contains(name);
    }

    /// <summary>是否为只读调用（读取、检索、结构查看）。</summary>
    private static bool IsReadOnlyCall(ToolCallData call)
    {
        // A docx_edit call with no operation is neither read-only nor a write under these two
        // checks.
        var (name, op) = ResolveCallTarget(call);
        if (name is "docx_edit" or "batch_numbering")
            return !string.IsNullOrEmpty(op) && IsDocxReadOnlyOp(op);
        return ToolConcurrencyPolicy.IsReadOnly(name) || IsReadOnlyExploreTool(name);
    }

    /// <summary>批处理模式下每 BatchNudgeInterval 个工具批次提醒一次：按待办推进，勿中途总结。</summary>
    private void ApplyPostToolNudge(List<ToolCallData> calls)
    {
        // Nudges apply only in batch mode and only after a non-empty batch.
        if (!_isBatchMode || calls.Count == 0) return;
        _batchNudgeCounter++;
        // The counter grows once per batch. With an interval of 5, the nudge fires after the 5th,
        // 10th, 15th batch and so on.
        if (_batchNudgeCounter % BatchNudgeInterval != 0) return;
        var remaining = GetRemainingTodoCount();
        AppendRuntimeFact(remaining > 0
            ? $"📦 [批处理提醒] 还有 {remaining} 项待办未完成：继续按待办逐项推进并及时更新状态，不要中途输出总结。"
            : "📦 [批处理提醒] 待办已全部完成：请读回校验产物后向用户汇报结果。");
    }

    /// <summary>
    /// 连续多轮只调工具、没有给用户任何正文时，提醒模型先简要汇报进展（批处理模式放宽）。
    /// </summary>
    private void EnforceSilentTurnLimit(bool hadUserContent, ref int silentTurns)
    {
        // Any user-visible text in the turn resets the count, which is kept by the caller through
        // the ref parameter.
        if (hadUserContent) { silentTurns = 0; return; }
        silentTurns++;
        // Batch mode allows 16 silent turns; otherwise the limit is 8.
        int limit = _isBatchMode ? 16 : 8;
        if (silentTurns < limit) return;
        // The counter resets after a reminder. With a limit of 8, reminders fire on the 8th and
        // then the 16th silent turn in a row.
        silentTurns = 0;
        AppendRuntimeFact($"⏳ 你已连续 {limit} 轮只调用工具而没有向用户说明任何内容。请用一两句话告诉用户当前进展与下一步，然后继续。");
        OnToolStatus?.Invoke("⏳ 长时间静默执行，已提醒模型汇报进展");
    }
}
