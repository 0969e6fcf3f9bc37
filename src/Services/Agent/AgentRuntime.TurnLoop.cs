/*
 * Runs one user turn of a ReAct-style agent loop. The user message is appended to the shared
 * history. Each iteration then compacts or budgets the context, builds an AiRequest with tools,
 * routed model, temperature and thinking settings, and streams the reply. A reply without tool
 * calls ends the turn; one with tool calls runs them in parallel or in sequence and loops.
 * Instance fields such as _messages, _usageTracker, _proTriggerReason, _nextTurnDeepThink and
 * _pendingReasoningDraft carry state between iterations. After the loop the TurnResult is filled,
 * the final assistant message is persisted, and telemetry is logged.
 */
using System.Diagnostics;
using System.Text;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Compaction;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Agent 运行时：管理 ReAct 循环，编排工具调用和流式输出
/// </summary>
public partial class AgentRuntime
{
    /// <summary>
    /// Returns a TurnResult even on cancellation or a crash inside the loop, because both are
    /// caught and turned into a truncated result. Only exceptions thrown after the loop reach the
    /// caller.
    /// </summary>
    public async Task<TurnResult> RunTurnAsync(
        string userMessage,
        Action<string>? onChunk,
        Action<string>? onReasoningChunk,
        Func<PermissionRequest, Task<PermissionElevationChoice>>? asyncPrompter,
        int turn,
        CancellationToken ct)
    {
        // Null callbacks become no-ops so every later call can invoke them without a null check.
        onChunk ??= _ => { };
        onReasoningChunk ??= _ => { };
        // Stored so the stream catch filter below can tell a user cancellation from an
        // OperationCanceledException raised for another reason.
        _ct = ct;
        // Published for the length of the turn; the finally block clears it only if it still
        // points at this instance.
        CurrentRuntime = this;

        // A turn of zero or less gets an empty session id. Otherwise the explicit override wins,
        // then the current chat session, then empty.
        string sessionId = turn <= 0
            ? ""
            : (JournalSessionIdOverride ?? ChatAgentToolService.CurrentSessionId ?? "");

        // Usage, budget and compaction flags are per-turn, so they are reset before the first
        // request.
        _usageTracker.Reset();
        _usageTracker.MaxBudgetTokens = MaxBudgetTokens;
        _budgetStopIssued = false;
        _compactedThisTurn = false;
        _cacheProbeAfterCompactionSent = false;
        _backgroundCompactionStarted = false;
        _compactionIneffective = false;
        _requestTools = new List<ToolDefinition>();

        // A trace id is made only once and then reused by later turns: the first 12 of the 32 hex
        // digits of a GUID in "N" format.
        if (string.IsNullOrWhiteSpace(TraceId))
        {
            TraceId = Guid.NewGuid().ToString("N").Substring(0, 12);
        }
        // The trace_start entry is written only for a real session and a positive turn number.
        if (!string.IsNullOrWhiteSpace(sessionId) && turn > 0)
        {
            _journal.Append(sessionId, turn, 0, "trace_start", new { trace = TraceId });
        }

        var sw = Stopwatch.StartNew();
        // Set once, via ??=, by whichever comes first: streamed text, a streamed reasoning chunk,
        // or the start of a parallel tool.
        long? ttfbMs = null;
        int toolCallCount = 0;
        int outputTokens = 0;
        int inputTokens = 0;
        int cacheHitTokens = 0;
        var result = new TurnResult();
        _isBatchMode = false;
        _batchNudgeCounter = 0;
        EmbeddedActionCardCollector.BeginTurn();
        var traces = new List<TurnTrace>();
        TurnTrace? currentTrace = null;
        string? finalAssistantContent = null;

        // The memory suffix is joined after a blank line. For example, "hi" with suffix "S"
        // becomes "hi\n\nS". Hint and task detection below still read the raw userMessage.
        string userContent = string.IsNullOrWhiteSpace(UserTurnMemorySuffix)
            ? userMessage
            : userMessage + "\n\n" + UserTurnMemorySuffix;
        _messages.Add(new AiMessage { Role = "user", Content = userContent });
        // Remembered so prompt measurement can locate this turn's user message in the request.
        int userMessageIndex = _messages.Count - 1;
        ResetTurnScopedState();

        int iteration = 0;
        int segmentIndex = 0;
        List<ToolDefinition> allTools = _tools;
        int consecutiveErrors = 0;
        int silentTurns = 0;
        string accumulatedText = "";
        var userContentBuffer = new StringBuilder();
        // Both collections live for the whole turn and are handed to every tool batch, so call
        // counts and signatures build up across iterations.
        var toolCallCounts = new Dictionary<string, int>();
        var executedSignatures = new HashSet<string>();

        Action onParallelToolStarted = () => ttfbMs ??= sw.ElapsedMilliseconds;
        // Text produced during a parallel batch is streamed and also added to accumulatedText, so
        // it can end up in the trace content or the final reply.
        Action<string> onParallelToolText = text =>
        {
            accumulatedText += text;
            onChunk(text);
        };

        // The outer try exists only for the finally that releases CurrentRuntime. The inner try
        // turns failures into result fields so the assembly code after the loop still runs.
        try
        {
            try
            {
                // Several retry paths below decrement iteration before continue, so those retries
                // do not use up MaxIterations.
                while (iteration < MaxIterations)
                {
                    bool streamingStarted = false;
                    List<ToolDefinition> currentTools = null!;

                    // A local function rather than a stored value, so each call re-estimates and
                    // reflects any compaction that just happened.
                    int EstimatePromptTokens() => _usageTracker.EstimateContextTokens();

                    void OnStreamText(string chunk)
                    {
                        ttfbMs ??= sw.ElapsedMilliseconds;
                        streamingStarted = true;
                        accumulatedText += chunk;
                        onChunk(chunk);
                    }

                    // Cancellation is checked before any work in each iteration; the exception
                    // lands in the OperationCanceledException catch at the bottom.
                    ct.ThrowIfCancellationRequested();
                    iteration++;
                    _journal.Append(sessionId, turn, iteration, "step/start", new { step = iteration });
                    ClaimInboxForStep(sessionId, turn, iteration);

                    // Batch mode raises the error limit to at least 10. With MaxConsecutiveErrors
                    // 3 the limit becomes 10; with 15 it stays 15.
                    int maxConsecutiveErrors = _isBatchMode ? Math.Max(MaxConsecutiveErrors, 10) : MaxConsecutiveErrors;
                    // The loop stops only if StopForConsecutiveErrors also agrees.
                    if (consecutiveErrors >= maxConsecutiveErrors && StopForConsecutiveErrors(consecutiveErrors, result, onChunk))
                    {
                        break;
                    }

                    TryAutoEnableBatchMode(silentTurns);
                    currentTools = ResolveToolDefinitions(allTools, iteration, userMessage);
                    _requestTools = currentTools;
                    // Taken before any compaction in this iteration. It is reused for the
                    // threshold test, the budget branch and the overflow log.
                    int estimatedContextTokens = Math.Max(_usageTracker.EstimateContextTokens(), EstimatePromptTokens());
                    NotifySmallContextIfNeeded();
                    MaybeStartBackgroundCompaction(estimatedContextTokens);
                    await HandleForcedCompactionAsync(EstimatePromptTokens, onReasoningChunk).ConfigureAwait(false);

                    // Skipped once compaction has been flagged as ineffective, so compaction does
                    // not repeat every iteration without freeing space.
                    if (estimatedContextTokens > EffectiveCompactTokenThreshold && !_compactionIneffective)
                    {
                        onReasoningChunk($"\n📦 上下文超过窗口的 80%，正在生成检查点（保留约 {EffectiveRetainTokens} tokens 原文）...\n");
                        OnToolStatus?.Invoke("📦 正在压缩上下文...");
                        await CompactContextAsync().ConfigureAwait(false);
                        OnToolStatus?.Invoke("✅ 上下文已压缩");
                        // After compaction the tracker is told the new prompt size, so later
                        // estimates start from the smaller history.
                        _usageTracker.NoteEstimatedPrompt(EstimatePromptTokens());
                    }

                    // The budget reaction happens at most once per turn, guarded by
                    // _budgetStopIssued.
                    if (_usageTracker.IsOverBudget && !_budgetStopIssued)
                    {
                        _budgetStopIssued = true;
                        if (estimatedContextTokens > EffectiveCompactTokenThreshold)
                        {
                            await CompactContextAsync().ConfigureAwait(false);
                            _usageTracker.NoteEstimatedPrompt(EstimatePromptTokens());
                        }

                        // With enforcement on, the turn ends truncated. Otherwise a warning is
                        // added to the reply text and the loop goes on.
                        if (EnforceBudgetLimit)
                        {
                            _journal.Append(sessionId, turn, iteration, "budget_stop", new { total = _usageTracker.TotalTokens, budget = MaxBudgetTokens });
                            OnToolStatus?.Invoke($"⛔ 累计 Token 已超预算 ({_usageTracker.TotalTokens}/{MaxBudgetTokens})，本轮已停止");
                            accumulatedText += "\n\n> 💰 本轮累计 token 已超预算，任务已停止。可在 agent_tuning.json 中调高 MaxBudgetTokens，或把 HardBudgetStop 设为 false 继续执行。";
                            result.WasTruncated = true;
                            result.TruncationReason = "Token 预算已用尽";
                            result.TruncationHint = "预算用尽，已停止";
                            break;
                        }

                        _journal.Append(sessionId, turn, iteration, "budget_warn", new { total = _usageTracker.TotalTokens, budget = MaxBudgetTokens });
                        OnToolStatus?.Invoke($"⚠️ 累计 Token 已超预算 ({_usageTracker.TotalTokens}/{MaxBudgetTokens})，已压缩上下文；任务继续，注意成本");
                        accumulatedText += "\n\n> 💰 本轮累计 token 已超预算，已压缩上下文。任务继续执行，如需暂停可手动停止或 /compact。";
                    }

                    streamingStarted = false;
                    // The history is copied into a new list, so the focus prompt and draft
                    // messages added below reach only this request and never enter _messages.
                    var request = new AiRequest
                    {
                        Messages = new List<AiMessage>(_messages),
                        Temperature = Temperature,
                        MaxTokens = EffectiveMaxTokensPerRound,
                        Tools = currentTools
                    };
                    // "required" applies only to the first iteration; later iterations let the
                    // model choose to answer in text.
                    request.ToolChoice = (ForceToolChoice && iteration == 1) ? "required" : "auto";

                    string? focusPrompt = null;
                    // If BuildFocusPrompt throws, the exception is ignored and the request is sent
                    // without a focus prompt.
                    try
                    {
                        focusPrompt = BuildFocusPrompt(iteration);
                        if (!string.IsNullOrEmpty(focusPrompt))
                        {
                            request.Messages.Add(new AiMessage { Role = "user", Content = focusPrompt });
                        }
                    }
                    catch (Exception)
                    {
                    }

                    var promptBudget = MeasureAndJournalPrompt(request, userMessageIndex, focusPrompt, iteration, sessionId, turn, result);
                    if (!HasLargeContext)
                    {
                        // For small windows the output cap is shrunk to fit. With ContextWindow
                        // 8192, prompt 6000 and margin 1024, the cap becomes min(MaxTokens, 1168).
                        // If the prompt already fills the window, the floor of 256 applies.
                        request.MaxTokens = Math.Max(256, Math.Min(request.MaxTokens, ContextWindow - promptBudget.TotalPromptTokens - PromptSafetyMargin));
                    }

                    string lowered = userMessage.ToLowerInvariant();
                    string? thinkingHint = null;
                    // The order matters: "极深" is tested before "深思考", because text containing
                    // "极深思考" also contains "深思考" and should map to max.
                    if (lowered.Contains("极深") || lowered.Contains("[model=max]"))
                    {
                        thinkingHint = "max";
                    }
                    else if (lowered.Contains("浅思考") || lowered.Contains("[model=low]"))
                    {
                        thinkingHint = "low";
                    }
                    else if (lowered.Contains("深思考") || lowered.Contains("[model=high]"))
                    {
                        thinkingHint = "high";
                    }
                    // An explicit keyword or tag in the message wins; DetectThinkingHint is
                    // consulted only when none matched.
                    if (thinkingHint == null)
                    {
                        string detected = DetectThinkingHint();
                        if (detected != null)
                        {
                            thinkingHint = detected;
                        }
                    }

                    string taskType = ClassifyTask(userMessage, iteration, currentTools.Count);
                    // A complexity score of 3 or more upgrades any task to reasoning and records
                    // "complexity" as the trigger reason.
                    if (taskType != "reasoning" && EstimateComplexityScore() >= 3)
                    {
                        taskType = "reasoning";
                        _proTriggerReason = "complexity";
                    }
                    // The second tuple item from the router is the model name. ExplicitModel,
                    // after normalization, overrides the routed choice.
                    string routedModel = _router.RouteForTask(taskType).Item2;
                    request.Model = string.IsNullOrWhiteSpace(ExplicitModel) ? routedModel : NormalizeExplicitModel(ExplicitModel);

                    bool supportsThinking = _aiProvider.SupportsCapability("extended_thinking");
                    // The flag set by a deep tool in the previous iteration is consumed here.
                    // Because the model was chosen above, it changes only temperature and effort,
                    // not the routed model.
                    if (_nextTurnDeepThink)
                    {
                        _nextTurnDeepThink = false;
                        taskType = "reasoning";
                    }
                    else if (taskType == "reasoning" && supportsThinking && _proTriggerReason == null)
                    {
                        _proTriggerReason = "iteration";
                    }
                    _lastModelUsed = request.Model;
                    // This replaces the configured Temperature: 0.3 for reasoning tasks, 0.7
                    // otherwise.
                    request.Temperature = (taskType == "reasoning") ? 0.3 : 0.7;

                    if (supportsThinking)
                    {
                        request.ReasoningEffort = ResolveReasoningEffort(_proTriggerReason, thinkingHint, _proTriggerTool);
                        // Remembered for the idle-turn counter at the end of the iteration; a null
                        // effort counts as "low".
                        _lastTurnEffort = request.ReasoningEffort ?? "low";
                        bool idleWrapUp = _thinkIdleTurns >= 2 && (thinkingHint == null || thinkingHint == "low");
                        if (idleWrapUp && GetRemainingTodoCount() == 0 && request.ReasoningEffort != "low")
                        {
                            request.ReasoningEffort = "low";
                            _thinkIdleTurns = 0;
                            _proTriggerReason = null;
                            OnToolStatus?.Invoke("⬇ 任务收尾阶段，思考深度降级");
                        }
                        if (!(thinkingHint == "low" || string.Equals(ProviderRouter.UserEffortPreference, "low", StringComparison.OrdinalIgnoreCase)) || GetRemainingTodoCount() > 0)
                        {
                            string effort = request.ReasoningEffort ?? "low";
                            int thinkingBudget = GetThinkingBudget(_proTriggerReason ?? "default", _proTriggerTool);
                            if (effort == "low" && thinkingBudget > PromptSafetyMargin)
                            {
                                thinkingBudget = PromptSafetyMargin;
                            }
                            int remainingTodos = GetRemainingTodoCount();
                            int complexity = EstimateComplexityScore();
                            if ((remainingTodos >= 4 || complexity >= 4) && thinkingBudget < 2048)
                            {
                                thinkingBudget = 2048;
                            }
                            else if ((remainingTodos >= 1 || complexity >= 2) && thinkingBudget < 1536)
                            {
                                thinkingBudget = 1536;
                            }
                            request.ExtendedThinking = new ExtendedThinkingConfig
                            {
                                Type = "enabled",
                                BudgetTokens = thinkingBudget
                            };
                        }
                    }
                    // Trigger reason and tool apply to one request only. They are cleared here and
                    // may be set again by the error or deep-tool paths.
                    _proTriggerReason = null;
                    _proTriggerTool = null;

                    // On repeated errors, this replaces whatever thinking config and effort were
                    // chosen above with the error budget, max effort and a low temperature.
                    if (TurnErrorPolicy.ShouldEscalate(consecutiveErrors))
                    {
                        int errorBudget = GetThinkingBudget("error", null);
                        request.ExtendedThinking = new ExtendedThinkingConfig
                        {
                            Type = "enabled",
                            BudgetTokens = errorBudget
                        };
                        request.ReasoningEffort = "max";
                        request.Temperature = 0.3;
                        _proTriggerReason = "error";
                        OnToolStatus?.Invoke("⚠️ 连续失败，提升思考深度重试...");
                        onChunk("\n\n> ⚠️ 已提升思考深度重试\n\n");
                    }

                    // A draft exists only after an empty reply that had reasoning. Its handling
                    // runs after escalation, so it overrides it: thinking off, low effort,
                    // temperature 0.7. The draft is used once and then cleared.
                    if (_pendingReasoningDraft != null)
                    {
                        request.Messages.Add(new AiMessage
                        {
                            Role = "assistant",
                            Content = "【未完成的思考草稿】\n" + _pendingReasoningDraft
                        });
                        request.Messages.Add(new AiMessage
                        {
                            Role = "user",
                            Content = "以上是你刚才对本任务的思考草稿（思考已完成但未输出结果）。请直接基于草稿继续，立即输出最终结果或发起工具调用，不要重新分析、不要重复思考。"
                        });
                        request.ExtendedThinking = new ExtendedThinkingConfig
                        {
                            Type = "disabled"
                        };
                        request.ReasoningEffort = "low";
                        request.Temperature = 0.7;
                        _pendingReasoningDraft = null;
                    }

                    _journal.Append(sessionId, turn, iteration, "request/header", new
                    {
                        model = request.Model,
                        temperature = request.Temperature,
                        maxTokens = request.MaxTokens,
                        reasoningEffort = request.ReasoningEffort,
                        contextWindow = ContextWindow,
                        toolCount = request.Tools?.Count ?? 0,
                        tools = request.Tools?.Select(t => t.Function?.Name).ToArray()
                    });

                    // Text is collected per request. segmentIndex grows on every request, retries
                    // included, so each streamed segment gets a new index.
                    accumulatedText = "";
                    segmentIndex++;
                    long iterationStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    OnIterationStart?.Invoke(segmentIndex, iterationStartMs);

                    AiResponse response;
                    try
                    {
                        var reasoningBuffer = new StringBuilder();

                        void OnStreamReasoning(string chunk)
                        {
                            ttfbMs ??= sw.ElapsedMilliseconds;
                            reasoningBuffer.Append(chunk);
                            onReasoningChunk(chunk);
                        }

                        // Created before sending so the tool executors below can attach records to
                        // this iteration's trace.
                        currentTrace = new TurnTrace
                        {
                            TurnNumber = iteration,
                            StartTimestamp = iterationStartMs,
                            ModelUsed = request.Model,
                            Tools = new List<ToolCallRecord>()
                        };
                        response = await _aiProvider.SendStreamingWithReasoningAsync(request, OnStreamText, OnStreamReasoning, ct).ConfigureAwait(false);
                        currentTrace.Reasoning = reasoningBuffer.ToString();
                        if (currentTrace.Reasoning.Length > 0)
                        {
                            // The end marker is emitted only when some reasoning was streamed.
                            onReasoningChunk("\n<!-- REASONING_END -->");
                        }
                    }
                    catch (OperationCanceledException) when (_ct.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        LoggerService.Log("perf_turn", $"error={ex.GetType().Name} ttfb={ttfbMs}ms totalMs={sw.ElapsedMilliseconds}", LogLevel.Info);
                        // Failures are reported to the router under the fixed key "deepseek",
                        // whatever model was used.
                        _router.ReportFailure("deepseek");
                        _journal.Append(sessionId, turn, iteration, "error", new { stage = "stream", message = ex.Message });
                        result.FinalContent = GetFriendlyAiError(ex.Message);
                        result.WasTruncated = true;
                        result.TruncationReason = ex.Message;
                        result.TruncationHint = AiErrorPresenter.ShortLabel(ex.Message);
                        break;
                    }

                    if (!response.Success)
                    {
                        int? overflowTokens = response.OverflowContextTokens;
                        // Up to two overflow recoveries per turn. Each records the server's
                        // context cap, compacts, and auto-continues at most three times per turn.
                        // It then retries without counting the iteration.
                        if (overflowTokens.HasValue && overflowTokens.Value > 0 && _overflowRecoveryThisTurn < 2)
                        {
                            _overflowRecoveryThisTurn++;
                            _ctxCapFromServer = overflowTokens.Value;
                            OnToolStatus?.Invoke($"⚠️ 端点报告上下文上限 {_ctxCapFromServer} tokens，已按 prompt 预算 {PromptTokenBudget} 压缩后重发…");
                            await LoggerService.LogAsync("agent_context_overflow", $"端点拒绝：n_ctx={_ctxCapFromServer} 估算={estimatedContextTokens} 迭代={iteration}", LogLevel.Info);
                            await CompactContextAsync().ConfigureAwait(false);
                            if (EstimatePromptTokens() > EffectiveResumeTokenThreshold && _resumeCountThisTurn < 3)
                            {
                                _resumeCountThisTurn++;
                                await AutoContinueAsync().ConfigureAwait(false);
                            }
                            _usageTracker.NoteEstimatedPrompt(EstimatePromptTokens());
                            accumulatedText = "";
                            iteration--;
                            continue;
                        }

                        _router.ReportFailure("deepseek");
                        _journal.Append(sessionId, turn, iteration, "error", new { stage = "model", message = response.ErrorMessage });
                        // An overflow reported after both recoveries are spent gets a dedicated
                        // message about the local server's window. Other errors go through
                        // AiErrorPresenter, and only output-budget errors allow auto-continue.
                        if (overflowTokens.HasValue && overflowTokens.Value > 0)
                        {
                            result.FinalContent = "⚠️ 本地服务上下文不足：压缩两次后系统提示 + 工具定义仍超过它的 n_ctx="
                                + $"{overflowTokens.Value}。本地模型能连上也能出字，只是窗口太小，装不下这么多轮工具调用。"
                                + "可以在 设置 → 模型服务 → 本地模型 重新启动并把上下文调大（例如 llama-server -c 32768），或改用平台托管模型继续这个任务。";
                            result.TruncationHint = "本地服务上下文不足";
                        }
                        else
                        {
                            AiErrorInfo errorInfo = AiErrorPresenter.Explain(response.ErrorMessage);
                            result.FinalContent = errorInfo.Message;
                            result.TruncationHint = AiErrorPresenter.ShortLabel(errorInfo);
                            result.CanAutoContinue = errorInfo.Kind == AiErrorKind.OutputBudget;
                        }
                        result.WasTruncated = true;
                        result.TruncationReason = response.ErrorMessage;
                        break;
                    }

                    _router.ReportSuccess("deepseek");
                    RecordResponseUsage(response, request.Model, sessionId, turn, iteration, promptBudget, ref outputTokens, ref inputTokens, ref cacheHitTokens);
                    RecordCacheProbe(response, sessionId, turn, iteration);

                    // With no native tool calls, the text is tried as tool calls. If that recovery
                    // succeeds, the code below reads response.ToolCalls as a tool-calling reply.
                    if ((response.ToolCalls == null || response.ToolCalls.Count == 0)
                        && !TryRecoverTextToolCalls(response, accumulatedText))
                    {
                        // A read-back prompt triggers a retry that does not count as an iteration.
                        if (TryPromptDeliverableReadBack())
                        {
                            accumulatedText = "";
                            iteration--;
                            continue;
                        }

                        bool hasReasoning = !string.IsNullOrWhiteSpace(response.ReasoningContent);
                        if (string.IsNullOrWhiteSpace(accumulatedText))
                        {
                            // An empty reply is retried once while _emptyReplyRetried is unset. If
                            // the model produced reasoning, a truncated copy is carried into the
                            // retry as a draft.
                            if (!_emptyReplyRetried)
                            {
                                _emptyReplyRetried = true;
                                OnToolStatus?.Invoke(hasReasoning ? "⚠️ 思考未产出结果，携带已有思考继续生成…" : "⚠️ 未产出内容，自动重试一次…");
                                if (hasReasoning)
                                {
                                    _pendingReasoningDraft = TruncateReasoningDraft(response.ReasoningContent);
                                }
                                iteration--;
                                continue;
                            }
                            // The second empty reply shows a fallback text and marks streaming as
                            // started, so CompleteFinalTurn treats it as visible output.
                            string fallback = BuildEmptyReplyFallback(response, hasReasoning);
                            onChunk(fallback);
                            streamingStarted = true;
                            accumulatedText = fallback;
                        }
                        // Finishes the turn and returns the content later used when persisting the
                        // final assistant message.
                        finalAssistantContent = CompleteFinalTurn(response, result, traces, currentTrace, onChunk, streamingStarted, accumulatedText, sessionId, turn, iteration, consecutiveErrors);
                        break;
                    }

                    bool hasToolCalls = response.ToolCalls != null && response.ToolCalls.Count > 0;
                    // Updates the count of iterations that produced tool calls but no user-facing
                    // text; the limit is enforced after tools run.
                    bool hadUserContent = AccumulateUserContent(accumulatedText, hasToolCalls, ref silentTurns, userContentBuffer);
                    // Only text that was actually streamed is kept as the assistant content next
                    // to the tool calls.
                    string assistantContent = streamingStarted ? accumulatedText.Trim() : "";
                    DiscardPlanningSegmentIfNeeded(hasToolCalls, ref assistantContent, segmentIndex, sessionId, turn, iteration);
                    accumulatedText = "";
                    AppendAssistantToolCallMessage(response, assistantContent, sessionId, turn, iteration);
                    // Counts the calls the model issued, before any guard removes or changes them.
                    toolCallCount += response.ToolCalls.Count;

                    List<ToolCallData> toolCalls = response.ToolCalls.ToList();
                    // batchSize and the batch id are taken after the guards, so they describe the
                    // calls that really run.
                    toolCalls = ApplyToolSelectionGuards(toolCalls, result, sessionId, turn, iteration);
                    string batchId = $"b{iteration}";
                    int batchSize = toolCalls.Count;

                    // The parallel path returns a failure count that is folded into the streak.
                    // The sequential path returns the updated streak directly.
                    if (CanRunToolsInParallel(toolCalls))
                    {
                        int parallelFailures = await ExecuteParallelSafeBatchAsync(toolCalls, result, sessionId, turn, iteration, batchId, asyncPrompter, toolCallCounts, executedSignatures, currentTrace, () => OnPermissionLevelChanged?.Invoke(_permissionPolicy.CurrentLevel), s => OnToolStatus?.Invoke(s)).ConfigureAwait(false);
                        consecutiveErrors = AccountParallelFailures(consecutiveErrors, parallelFailures);
                    }
                    else
                    {
                        consecutiveErrors = await ExecuteToolCallsSequentiallyAsync(toolCalls, result, sessionId, turn, iteration, ct, batchId, batchSize, maxConsecutiveErrors, consecutiveErrors, toolCallCounts, executedSignatures, currentTrace, asyncPrompter);
                    }

                    // segmentIndex starts at 1, so 0 marks records from this iteration that have
                    // not yet been stamped; earlier records keep their own segment.
                    foreach (ToolCallRecord record in result.ToolCallRecords)
                    {
                        if (record.SegmentIndex == 0)
                        {
                            record.SegmentIndex = segmentIndex;
                            record.StartTimestamp = iterationStartMs;
                        }
                    }

                    ApplyPostToolNudge(toolCalls);
                    // Schedules deeper thinking for the next iteration. The reason and tool set
                    // here survive until the next request reads them.
                    if (!_nextTurnDeepThink && toolCalls.Any(IsDeepReasoningCall))
                    {
                        _nextTurnDeepThink = true;
                        _proTriggerReason = "deep_tool";
                        string deepToolName = toolCalls.First(IsDeepReasoningCall).Function.Name;
                        _proTriggerTool = deepToolName;
                        OnToolStatus?.Invoke("🧠 检测到深度工具 (" + deepToolName + ")，下轮提升思考深度");
                    }
                    EnforceSilentTurnLimit(hadUserContent, ref silentTurns);
                    UpdateDeliverableTracking(toolCalls);
                    PublishDeliverablesIfAny(toolCalls);
                    CheckNoProgressLoop(toolCalls);
                    _journal.Append(sessionId, turn, iteration, "step/end", new { step = iteration, toolCalls = toolCalls.Count, errors = consecutiveErrors });

                    // Content was cleared after the tool-call message, so it holds mainly text
                    // streamed during a parallel batch. Traces with no reasoning, tools or content
                    // are dropped.
                    if (currentTrace != null)
                    {
                        currentTrace.Content = accumulatedText;
                        if (currentTrace.Reasoning.Length > 0 || currentTrace.Tools.Count > 0 || !string.IsNullOrWhiteSpace(currentTrace.Content))
                        {
                            traces.Add(currentTrace);
                        }
                    }

                    // Idle iterations are counted only when thinking effort was above low; any
                    // tool call resets the count.
                    if (_lastTurnEffort != "low")
                    {
                        if (!hasToolCalls)
                        {
                            _thinkIdleTurns++;
                        }
                        else
                        {
                            _thinkIdleTurns = 0;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // The user stopped the turn: marked aborted and truncated, and a stop marker is
                // added to the reply text.
                _journal.Append(sessionId, turn, iteration, "interrupt", new { reason = "用户手动停止" });
                result.WasTruncated = true;
                result.Aborted = true;
                result.TruncationReason = "用户手动停止";
                result.TruncationHint = "已停止";
                accumulatedText += "\n\n> ⏹ *已停止*";
            }
            catch (Exception ex)
            {
                // Any other failure becomes a truncated result with a friendly message appended to
                // the text.
                _journal.Append(sessionId, turn, iteration, "error", new { message = ex.Message });
                result.WasTruncated = true;
                result.TruncationReason = "Agent 循环异常: " + ex.Message;
                result.TruncationHint = AiErrorPresenter.ShortLabel(ex.Message);
                LoggerService.LogError("agent_loop_crash", ex);
                accumulatedText += "\n\n> " + AiErrorPresenter.Friendly(ex.Message) + "\n> 本次执行已中断，请重试；若反复出现，请在 设置 → 模型服务 更换模型。";
            }
        }
        finally
        {
            // Cleared only if still this instance, so a newer runtime that replaced it stays in
            // place.
            if (ReferenceEquals(CurrentRuntime, this))
            {
                CurrentRuntime = null;
            }
        }

        result.Iterations = iteration;
        result.TotalTokens = _usageTracker.TotalTokens;
        result.Trace = traces;
        // An untruncated turn with no final content falls back to the streamed text. If that is
        // still blank, a truncated turn keeps its text, which may be empty, and an untruncated one
        // gets a fixed apology.
        if (string.IsNullOrWhiteSpace(result.FinalContent) && !result.WasTruncated)
        {
            result.FinalContent = accumulatedText;
        }
        if (string.IsNullOrWhiteSpace(result.FinalContent))
        {
            result.FinalContent = result.WasTruncated ? accumulatedText : "抱歉，未能生成回复。";
        }
        // Persists the turn's assistant message from the final content, the streamed text, the
        // text buffered across tool iterations and the content CompleteFinalTurn returned.
        PersistFinalAssistantMessage(result, accumulatedText, userContentBuffer, finalAssistantContent, sessionId, turn);

        sw.Stop();
        LoggerService.Log("perf_turn",
            $"ttfb={ttfbMs}ms totalMs={sw.ElapsedMilliseconds} iterations={iteration} toolCalls={toolCallCount} outputTokens={outputTokens} totalTokens={_usageTracker.TotalTokens} ctxTokens={_usageTracker.EstimateContextTokens()} promptTotal={result.PromptTotalTokens} promptSystem={result.PromptSystemTokens} promptTools={result.PromptToolSchemaTokens} promptHistory={result.PromptHistoryTokens} promptMemory={result.PromptMemoryTokens}",
            LogLevel.Info);
        ReportTurnTelemetry(result, iteration, toolCallCount, outputTokens, inputTokens, cacheHitTokens, sw.ElapsedMilliseconds, ttfbMs);

        // Uses the chat session id directly, not JournalSessionIdOverride.
        string statusJson = AgentTelemetryService.GetStatusJson(ChatAgentToolService.CurrentSessionId);
        if (!string.IsNullOrEmpty(statusJson))
        {
            OnToolStatus?.Invoke("agent:status:" + statusJson);
        }
        RecordPitfallsToMemory();
        // Ends the collection started at the beginning of the turn and attaches the cards to the
        // result.
        result.EmbeddedActionCards = EmbeddedActionCardCollector.EndTurn();
        result.IsBatchMode = _isBatchMode;
        return result;
    }
}
