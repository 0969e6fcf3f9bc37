/*
 * Implements the per-step helpers the agent turn loop relies on. Tool exposure is handled in two
 * stages: a skill whitelist narrows `_tools`, then each step picks definitions by scene plus any
 * tools discovered earlier in the turn. Mid-turn user input is drained from the inbox into
 * `_messages`, and token usage and turn telemetry are recorded. The final assistant answer is
 * persisted, with a near-duplicate of the previous delivery folded into a notice. The three public
 * `RunTurnAsync` overloads only adapt the permission prompter and forward to `_turnRunner`. Most
 * helpers also append events to `_journal` under the session, turn and step they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Tools.Prompt;

namespace AcademicPaperAssistant.Services.Agent
{
    public partial class AgentRuntime
    {
        /// <summary>
        /// Blank or whitespace input gets a fixed generic message that points the user at the model
        /// settings; any other text is passed to `AiErrorPresenter.Friendly`.
        /// </summary>
        private static string GetFriendlyAiError(string rawError)
        {
            if (string.IsNullOrWhiteSpace(rawError))
                return "AI 服务出现未知错误，请稍后重试；持续失败请在 设置 → 模型服务 更换模型。";
            return AiErrorPresenter.Friendly(rawError);
        }

        public void SetActiveSkillTools(string[] allowedTools)
        {
            // A null or empty whitelist clears the skill restriction and restores the full tool
            // list.
            if (allowedTools == null || allowedTools.Length == 0)
            {
                _activeAllowedTools = null;
                _tools.Clear();
                _tools.AddRange(_fullToolList);
                return;
            }

            // Known names come from the full tool list, compared case-insensitively; definitions
            // with no function name are skipped.
            var knownTools = new HashSet<string>(
                _fullToolList.Select(t => t.Function?.Name ?? string.Empty).Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // The declared names are normalized against the registered names. The result is
            // extended below with Core-tier and workflow-control tools, so it must be a mutable
            // set.
            var normalized = ToolNameResolver.Normalize(allowedTools, knownTools);
            // When no declared name matches a registered tool, the whitelist is dropped rather
            // than leaving the model with no tools. The declared names are echoed in the status
            // message so the mismatch is visible.
            if (normalized.Count == 0)
            {
                _activeAllowedTools = null;
                _tools.Clear();
                _tools.AddRange(_fullToolList);
                OnToolStatus?.Invoke($"⚠️ 技能工具白名单未匹配到任何可用工具，已回退为全部工具（声明: {string.Join(", ", allowedTools)}）");
                return;
            }

            // Skill 白名单只锁业务工具；控制工具始终可用。
            foreach (var name in knownTools)
                if (ToolExposureConfig.GetClassification(name).Tier == ToolTier.Core)
                    normalized.Add(name);

            // Skill execution must preserve workflow-control tools, otherwise a skill can
            // narrow itself into a non-terminating "narration without side effects" loop.
            foreach (var alias in new[] { "skill", "find_tools", "tool_describe", "tool_call", "ask_user", "tool_ask_user", "todo_write", "todo_read" })
            {
                // Each alias is mapped to its registered spelling; an alias with no registered
                // counterpart resolves to null and is skipped.
                var actual = ToolNameResolver.Resolve(alias, knownTools);
                if (actual != null) normalized.Add(actual);
            }

            _activeAllowedTools = normalized;
            _tools.Clear();
            // The rebuilt list keeps the order of `_fullToolList`, filtered to the final
            // whitelist.
            _tools.AddRange(_fullToolList.Where(t => normalized.Contains(t.Function?.Name ?? "")));
            OnToolStatus?.Invoke($"技能工具白名单已生效: {string.Join(", ", normalized)}");
        }

        /// <summary>
        /// Picks the tool definitions to send for one step. Tools chosen by `ToolResolver` for the
        /// current scene and step come first, then tools discovered earlier in the turn. Only
        /// definitions already present in `effectiveTools` are ever returned.
        /// </summary>
        private List<ToolDefinition> ResolveToolDefinitions(
            List<ToolDefinition> effectiveTools, int iterations, string userMessage)
        {
            var effectiveNames = new HashSet<string>(
                effectiveTools.Select(t => t.Function?.Name ?? "").Where(n => n.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // A pinned scene overrides scene detection from the user message.
            var scene = PinnedScene ?? ToolExposureConfig.DetectScene(userMessage);
            var ctx = new ToolStepContext
            {
                Scene = scene,
                StepIndex = iterations,
                ActiveSkills = SkillRegistry.LastActivatedAllowedTools ?? Array.Empty<string>(),
                Permission = _permissionPolicy.CurrentLevel,
            };
            // If several definitions share a name (ignoring case), only the first one is used.
            var definitionsByName = effectiveTools
                .Where(t => t.Function != null)
                .GroupBy(t => t.Function.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var resolved = new List<ToolDefinition>();
            foreach (var spec in ToolResolver.Resolve(ToolCatalog.Instance, ctx))
            {
                // A resolver spec is kept only if the same name exists among the effective tools.
                // This lets the resolver reorder or drop tools but never add one the skill
                // whitelist excluded.
                if (effectiveNames.Contains(spec.Id)
                    && definitionsByName.TryGetValue(spec.Id, out var def))
                    resolved.Add(def);
            }
            // Previously discovered extended tools (tool_describe/find_tools)
            // must remain callable for the rest of the turn, otherwise the expected
            // discovery -> inspect -> true-call sequence breaks at step 3.
            foreach (var name in _discoveredToolNames)
            {
                // A discovered name that is absent from the effective tools is skipped. One that
                // is already resolved is skipped too, so no definition is sent twice.
                if (!definitionsByName.TryGetValue(name, out var discoveredDef)) continue;
                if (resolved.Any(r => r.Function != null && r.Function.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    continue;
                resolved.Add(discoveredDef);
            }

            // If nothing resolved, the effective tools are returned unchanged instead of sending
            // an empty tool list.
            return resolved.Count > 0 ? resolved : effectiveTools;
        }

        /// <summary>
        /// Runs a tool and always yields a string result, so failures reach the model as tool
        /// output instead of exceptions.
        /// </summary>
        private async Task<string> ExecuteToolBodyAsync(
            string toolName, string toolInput, int timeoutSeconds, CancellationToken ct)
        {
            try
            {
                return await _toolExecutor(toolName, toolInput, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!_ct.IsCancellationRequested)
            {
                // Cancellation while the turn token `_ct` is still live is reported as a timeout,
                // quoting `timeoutSeconds`. Any other exception, including a cancellation caught
                // when `_ct` is cancelled, goes to the general handler below.
                return $"⏱ 工具执行超时 ({timeoutSeconds}s): {toolName}。请简化参数或分步执行。";
            }
            catch (Exception ex) { return "工具执行异常: " + ex.Message; }
        }

        private static List<ToolCallData> TryParseTextToolCalls(string text) => ChatSessionService.TryParseTextToolCalls(text);

        public Task<TurnResult> RunTurnAsync(
            string userMessage,
            Action<string> onChunk,
            Action<string> onReasoningChunk = null,
            CancellationToken ct = default)
        {
            // Without a prompter, a null async prompter is forwarded.
            return _turnRunner.RunTurnAsync(userMessage, onChunk, onReasoningChunk, null, ct);
        }

        public Task<TurnResult> RunTurnAsync(
            string userMessage,
            Action<string> onChunk,
            Action<string> onReasoningChunk,
            Func<PermissionRequest, bool> prompter,
            CancellationToken ct = default)
        {
            // Adapts a synchronous yes/no prompter. Yes maps to `TemporaryAllowTurn` and no maps
            // to `Deny`; a null prompter stays null.
            Func<PermissionRequest, Task<PermissionElevationChoice>> asyncPrompter = prompter == null
                ? null
                : req => Task.FromResult(prompter(req) ? PermissionElevationChoice.TemporaryAllowTurn : PermissionElevationChoice.Deny);
            return _turnRunner.RunTurnAsync(
                userMessage,
                onChunk,
                onReasoningChunk,
                asyncPrompter,
                ct);
        }

        public Task<TurnResult> RunTurnAsync(
            string userMessage,
            Action<string> onChunk,
            Action<string> onReasoningChunk,
            Func<PermissionRequest, Task<PermissionElevationChoice>> asyncPrompter,
            CancellationToken ct = default)
        {
            return _turnRunner.RunTurnAsync(
                userMessage,
                onChunk,
                onReasoningChunk,
                asyncPrompter,
                ct);
        }

        // ── Input Inbox ──

        /// <summary>
        /// Drains pending inbox items into the message list right before the next model request is
        /// built. Steers are combined into a single user message, each inject is added as its own
        /// user message, and each item is journaled as claimed. No-op when the inbox is empty.
        /// </summary>
        private void ClaimInboxForStep(string sessionId, int turn, int step)
        {
            // Without a session id there is no inbox to read, so nothing is claimed.
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            var claimed = 0;

            // Steers are drained and added before injects, so the steer message precedes any
            // background context in the same step.
            var steers = InputInbox.Instance.DrainSteering(sessionId);
            if (steers.Count > 0)
            {
                // A single steer is sent verbatim. Several are numbered, e.g. steers "a" and "b"
                // become "1. a\n2. b", all in one user message.
                var steerText = steers.Count == 1
                    ? steers[0].Text
                    : string.Join("\n", steers.Select((s, i) => $"{i + 1}. {s.Text}"));
                _messages.Add(new AiMessage
                {
                    Role = "user",
                    Content = "【用户中途插话 · 请优先遵循】\n" + steerText,
                    RuntimeInjected = true
                });
                foreach (var it in steers)
                {
                    _journal.Append(sessionId, turn, step, "inbox/claimed",
                        new { id = it.Id, kind = InputInbox.KindName(it.Kind), text = ClipForJournal(it.Text) });
                    claimed++;
                }
                // The status event carries the combined steer text as JSON after the
                // "inbox:steer:" prefix.
                OnToolStatus?.Invoke("inbox:steer:" + System.Text.Json.JsonSerializer.Serialize(new { text = steerText }));
            }

            // Each inject becomes its own user message, marked as background that does not change
            // the current task.
            var injects = InputInbox.Instance.DrainInjects(sessionId);
            foreach (var it in injects)
            {
                _messages.Add(new AiMessage
                {
                    Role = "user",
                    Content = "【补充上下文 · 仅作背景，不改变当前任务】\n" + it.Text,
                    RuntimeInjected = true
                });
                _journal.Append(sessionId, turn, step, "inbox/claimed",
                    new { id = it.Id, kind = InputInbox.KindName(it.Kind), text = ClipForJournal(it.Text) });
                claimed++;
            }

            // The refresh signal and the count notice are sent only when at least one item was
            // claimed.
            if (claimed > 0)
            {
                OnToolStatus?.Invoke("inbox:refresh");
                OnToolStatus?.Invoke($"📨 已接收 {claimed} 条中途输入，将在本步生效");
            }
        }

        /// <summary>
        /// Discards pending inbox items that the current turn has not yet consumed: steers/injects
        /// are always dropped; all other items are kept only when
        /// <paramref name="keepFollowups"/> is true. Called by the UI on a user-stop.
        /// </summary>
        public int DiscardPendingInputs(string sessionId = null, bool keepFollowups = true)
        {
            // With no explicit session id, the current chat session's id is used; if that is also
            // empty, nothing is dropped and 0 is returned.
            if (string.IsNullOrWhiteSpace(sessionId))
                sessionId = ChatAgentToolService.CurrentSessionId;
            if (string.IsNullOrWhiteSpace(sessionId)) return 0;
            // With `keepFollowups`, only Steer and Inject items are cleared and their counts
            // summed; otherwise the whole session inbox is cleared.
            var dropped = keepFollowups
                ? InputInbox.Instance.ClearKind(sessionId, InboxKind.Steer) + InputInbox.Instance.ClearKind(sessionId, InboxKind.Inject)
                : InputInbox.Instance.Clear(sessionId);
            // The drop is journaled at step 0 of the running turn, and only when something was
            // actually removed.
            if (dropped > 0)
                _journal.Append(sessionId, _journal.RunningTurn(sessionId), 0, "inbox/dropped",
                    new { count = dropped, keepFollowups });
            return dropped;
        }

        private static string ClipForJournal(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "";
            // CR and LF become spaces so each journal entry stays on one line. Text longer than
            // 400 characters is cut to 400 plus an ellipsis, e.g. a 500-character input yields 401
            // characters.
            var oneLine = text.Replace("\r", " ").Replace("\n", " ").Trim();
            return oneLine.Length > 400 ? oneLine.Substring(0, 400) + "…" : oneLine;
        }

        private void RecordResponseUsage(AiResponse response,
            string model,
            string journalSessionId,
            int turn,
            int iterations,
            PromptBudget promptBudget,
            ref int totalOutputTokens,
            ref int totalInputTokens,
            ref int cacheHitTokens)
        {
            // A response reporting no total tokens is ignored entirely: no accumulation, no
            // tracker update and no journal entries.
            if (response.TotalTokens <= 0)
                return;

            // Despite its name, `totalOutputTokens` accumulates the response's total tokens.
            // Telemetry later subtracts the input accumulator to get output, e.g. total 1500 with
            // prompt 1200 gives output 300.
            totalOutputTokens += response.TotalTokens;
            totalInputTokens += response.PromptTokens;
            cacheHitTokens += response.PromptCacheHitTokens;
            _usageTracker.Record(response.TotalTokens, response.PromptTokens);
            _journal.Append(journalSessionId, turn, iterations, "usage", new
            {
                model,
                totalTokens = response.TotalTokens,
                promptTokens = response.PromptTokens,
                cacheHitTokens = response.PromptCacheHitTokens
            });
            // The estimate-versus-actual comparison needs a provider-reported prompt count. A
            // positive delta means the budget underestimated, e.g. estimated 1000 and actual 1200
            // gives delta 200.
            if (response.PromptTokens <= 0)
                return;

            _journal.Append(journalSessionId, turn, iterations, "prompt/actual", new
            {
                estimated = promptBudget.TotalPromptTokens,
                actual = response.PromptTokens,
                delta = response.PromptTokens - promptBudget.TotalPromptTokens,
                cacheHit = response.PromptCacheHitTokens,
                cacheMiss = response.PromptCacheMissTokens
            });
        }

        private void PersistFinalAssistantMessage(TurnResult result,
            string accumulatedText,
            StringBuilder fullResponseBuilder,
            string finalIterationReasoning,
            string journalSessionId,
            int turn)
        {
            // Nothing is persisted unless text was actually produced this turn. Stored content
            // prefers the accumulated multi-segment builder over `result.FinalContent`.
            var hasVisibleContent = fullResponseBuilder.Length > 0 || !string.IsNullOrWhiteSpace(accumulatedText);
            var persistedContent = fullResponseBuilder.Length > 0 ? fullResponseBuilder.ToString() : result.FinalContent;
            if (!hasVisibleContent || string.IsNullOrWhiteSpace(persistedContent))
                return;

            var reasoningToPersist = finalIterationReasoning;
            // When the final step had no reasoning, the reasoning of the most recent assistant
            // message that has any is reused, scanning backwards from the end.
            if (string.IsNullOrWhiteSpace(reasoningToPersist))
            {
                for (var i = _messages.Count - 1; i >= 0; i--)
                {
                    if (_messages[i].Role == "assistant" &&
                        !string.IsNullOrWhiteSpace(_messages[i].ReasoningContent))
                    {
                        reasoningToPersist = _messages[i].ReasoningContent;
                        break;
                    }
                }
            }

            // 交付去重：本轮正文≈前轮交付正文 → 折叠为一句合并说明（去重开）+ 可审计留痕。写回与展示保持一致。
            var contentToPersist = persistedContent;
            // Folding needs three things: the option enabled, a previous delivery recorded, and
            // `DeliveryAudit` judging the two texts duplicates. The stored message then becomes a
            // short notice built from both lengths and the similarity.
            if (FoldDuplicateDelivery &&
                !string.IsNullOrWhiteSpace(PreviousDeliveredContent) &&
                DeliveryAudit.IsDuplicate(persistedContent, PreviousDeliveredContent))
            {
                var sim = DeliveryAudit.Similarity(persistedContent, PreviousDeliveredContent);
                result.DuplicateOfPrevious = true;
                contentToPersist = DeliveryAudit.BuildFoldedNotice(persistedContent.Length, PreviousDeliveredContent.Length, sim);
                _journal.Append(journalSessionId, turn, 0, "duplicate_delivery",
                    new { currentChars = persistedContent.Length, previousChars = PreviousDeliveredContent.Length, similarity = Math.Round(sim, 3) });
                LoggerService.Log("delivery_dedup",
                    $"session={journalSessionId} turn={turn} similarity={sim:F3} " +
                    $"current={persistedContent.Length} previous={PreviousDeliveredContent.Length}",
                    LogLevel.Info);
            }

            _messages.Add(new AiMessage
            {
                Role = "assistant",
                Content = contentToPersist,
                ReasoningContent = string.IsNullOrWhiteSpace(reasoningToPersist) ? null : reasoningToPersist
            });
            // `FinalContent` is overwritten so the caller displays exactly what was stored,
            // including a folded notice.
            result.FinalContent = contentToPersist;

            // 本轮 assistant 正文分段计数（单轮需求 ≠ 单条记录；此处仅统计本轮新增 assistant 消息）。
            var roundAssistantTexts = GetNewMessages()
                .Where(m => m.Role == "assistant")
                .Select(m => m.Content ?? "")
                .ToList();
            result.SummarySegments = DeliveryAudit.CountSummarySegments(roundAssistantTexts);
            // The multi-summary event is journaled only when the turn produced more than one
            // summary segment.
            if (result.SummarySegments > 1)
            {
                _journal.Append(journalSessionId, turn, 0, "multi_summary_turn",
                    new { segments = result.SummarySegments, chars = roundAssistantTexts.Sum(t => t.Length) });
            }
        }

        private void ReportTurnTelemetry(TurnResult result,
            int iterations,
            int toolCallsMade,
            int totalOutputTokens,
            int totalInputTokens,
            int cacheHitTokens,
            long elapsedMs,
            long? ttfbMs)
        {
            var sessionId = AcademicPaperAssistant.Services.Agent.ChatAgentToolService.CurrentSessionId;
            // Per-session telemetry is recorded only when a current session id exists; the
            // chat-service metrics below are attempted regardless.
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                // Tool records without a trace id are stamped with the turn's `TraceId` before the
                // metrics snapshot copies them.
                foreach (var toolRecord in result.ToolCallRecords)
                {
                    if (string.IsNullOrEmpty(toolRecord.TraceId))
                        toolRecord.TraceId = TraceId;
                }
                var metrics = new TurnMetrics
                {
                    TraceId = TraceId,
                    Iterations = iterations,
                    ToolCallCount = toolCallsMade,
                    ToolErrorCount = result.ToolCallRecords.Count(r => r.IsError),
                    WasCompressed = _wasCompressed,
                    WasResumed = _wasResumed,
                    WasTruncated = result.WasTruncated,
                    OutputTokens = totalOutputTokens - totalInputTokens,
                    InputTokens = totalInputTokens,
                    TotalTimeMs = elapsedMs,
                    ModelUsed = _lastModelUsed,
                    PromptSystemTokens = result.PromptSystemTokens,
                    PromptToolSchemaTokens = result.PromptToolSchemaTokens,
                    PromptHistoryTokens = result.PromptHistoryTokens,
                    PromptMemoryTokens = result.PromptMemoryTokens,
                    PromptTotalTokens = result.PromptTotalTokens,
                    ToolRecords = result.ToolCallRecords.Select(r => new TurnToolRecord
                    {
                        ToolName = r.ToolName,
                        IsError = r.IsError,
                        ElapsedMs = r.ElapsedMs,
                        TraceId = r.TraceId ?? TraceId
                    }).ToList()
                };
                AgentTelemetryService.RecordTurn(sessionId, metrics);
            }

            try
            {
                var chatService = AppServiceProvider.GetService<ChatSessionService>();
                if (chatService != null)
                {
                    // `SetLastTurnMetrics` receives the raw total-token accumulator as its output
                    // figure, while `RecordTrace` below receives the input-subtracted difference.
                    chatService.SetLastTurnMetrics(
                        _lastModelUsed ?? "unknown",
                        totalInputTokens,
                        totalOutputTokens,
                        cacheHitTokens,
                        ttfbMs ?? 0,
                        elapsedMs,
                        iterations,
                        result.ToolCallRecords.Select(tr => (tr.ToolName, tr.ElapsedMs, !tr.IsError)).ToList());
                    chatService.RecordTrace(
                        ChatAgentToolService.CurrentSessionId ?? string.Empty,
                        TraceId,
                        _lastModelUsed ?? "unknown",
                        iterations,
                        toolCallsMade,
                        result.ToolCallRecords.Count(r => r.IsError),
                        totalInputTokens,
                        totalOutputTokens - totalInputTokens,
                        cacheHitTokens,
                        elapsedMs,
                        _wasCompressed,
                        result.WasTruncated);
                }
            }
            catch (Exception)
            {
                // 指标记录失败不应影响主流程
            }
        }

        private string BuildEmptyReplyFallback(AiResponse response, bool hasReasoning)
        {
            // Without reasoning there is nothing to salvage, so the user is asked to reply
            // "continue" or give more detail.
            if (!hasReasoning)
            {
                return "⚠️ 本轮未产出内容。请回复「继续」让我重试，或补充更具体的要求。";
            }

            // With reasoning, it is tracked for a later resume, turned into fallback text, and
            // suffixed with a continue hint.
            ConversationHandoffService.TrackReasoningForResume(response.ReasoningContent, true);
            return AppendInterruptedContinueHint(GenerateFallbackFromReasoning(response.ReasoningContent), "思考未产出结果");
        }

        private void DiscardPlanningSegmentIfNeeded(
            bool hasToolCalls,
            ref string segmentText,
            int segmentSeq,
            string journalSessionId,
            int turn,
            int iterations)
        {
            // `PlanningSegmentPolicy` decides, from whether tool calls follow and the segment
            // length, whether the streamed text was just planning narration.
            if (!PlanningSegmentPolicy.ShouldDiscard(hasToolCalls, segmentText.Length))
                return;

            OnToolStatus?.Invoke($"segment-discard:{segmentSeq}");
            _journal.Append(journalSessionId, turn, iterations, "assistant/segment-discard",
                new { chars = segmentText.Length });
            // Clearing through `ref` keeps the discarded text out of the caller's later tool-call
            // message; the UI is told which segment to remove via the status event.
            segmentText = "";
        }

        /// <summary>
        /// 工具调用登记：将本轮 AI 给出的工具请求登记回对话；
        /// 分段已发送给用户的文本仅作为原始内容保留，不写入 assistant 正文。
        /// </summary>
        private void AppendAssistantToolCallMessage(
            AiResponse response,
            string segmentText,
            string journalSessionId,
            int turn,
            int iterations)
        {
            // The assistant body stays null so streamed segment text is not replayed as answer
            // content; it survives only as `RawContent`. Tool calls are copied into fresh
            // `ToolCallData` objects.
            var assistantMsg = new AiMessage
            {
                Role = "assistant",
                Content = null,
                RawContent = segmentText.Length > 0 ? segmentText : null,
                ToolCalls = response.ToolCalls.Select(tc => new ToolCallData
                {
                    Id = tc.Id,
                    Function = new FunctionCallData { Name = tc.Function.Name, Arguments = tc.Function.Arguments }
                }).ToList(),
                ReasoningContent = response.ReasoningContent
            };
            _messages.Add(assistantMsg);
            _journal.Append(journalSessionId, turn, iterations, "assistant/message", new
            {
                contentChars = assistantMsg.Content?.Length ?? 0,
                rawChars = assistantMsg.RawContent?.Length ?? 0,
                reasoningChars = assistantMsg.ReasoningContent?.Length ?? 0,
                toolCalls = assistantMsg.ToolCalls?.Select(t => t.Function?.Name).ToArray(),
                totalTokens = response.TotalTokens
            });
        }

        /// <summary>
        /// 兼容处理：部分模型可能将工具调用写在 response.Content 中（非标准）
        /// 若 ToolCalls 为空但 Content 含有可识别的工具调用模式，则尝试文本解析
        /// </summary>
        private bool TryRecoverTextToolCalls(AiResponse response, string accumulatedText)
        {
            // Parses the accumulated streamed text, not `response.Content`. On success the
            // caller's response is mutated so later steps treat the parsed calls as native ones.
            var textToolCalls = TryParseTextToolCalls(accumulatedText);
            if (textToolCalls.Count == 0)
                return false;

            response.ToolCalls = textToolCalls;
            return true;
        }

        /// <summary>Completes a final assistant answer after the runtime has received accumulated output.</summary>
        private string CompleteFinalTurn(AiResponse response,
            TurnResult result,
            List<TurnTrace> trace,
            TurnTrace currentTurnTrace,
            Action<string> onChunk,
            bool streamingStarted,
            string accumulatedText,
            string journalSessionId,
            int turn,
            int iterations,
            int consecutiveErrors)
        {
            // The step trace is kept only if it captured reasoning, tool activity or non-blank
            // content.
            if (currentTurnTrace != null)
            {
                currentTurnTrace.Content = accumulatedText;
                if (currentTurnTrace.Reasoning.Length > 0 || currentTurnTrace.Tools.Count > 0 || !string.IsNullOrWhiteSpace(currentTurnTrace.Content))
                    trace.Add(currentTurnTrace);
            }

            // When nothing was streamed, the whole text is delivered in one chunk so the user
            // still sees it.
            if (!streamingStarted)
                onChunk(accumulatedText);

            result.FinalContent = accumulatedText;
            _journal.Append(journalSessionId, turn, iterations, "step/end",
                new { step = iterations, toolCalls = 0, errors = consecutiveErrors });
            // The response's reasoning is handed back to the caller; `FinalContent` has already
            // been set above.
            return response.ReasoningContent;
        }

        /// <summary>
        /// 用户 turn 内容累积：本轮仅输出正文且无工具调用时，把本条文本并入最终回答，并清零连续工具轮计数。
        /// 返回值指示是否已并入。
        /// </summary>
        private static bool AccumulateUserContent(
            string accumulatedText, bool hasToolCalls, ref int consecutiveToolTurns, StringBuilder fullResponseBuilder)
        {
            // Whitespace-only text, or a step that also made tool calls, is not merged, and the
            // tool-turn counter is left untouched.
            if (string.IsNullOrWhiteSpace(accumulatedText) || hasToolCalls)
                return false;
            consecutiveToolTurns = 0;
            // Segments are trimmed and joined by a blank line, e.g. "A" followed by " B " gives
            // "A\n\nB".
            if (fullResponseBuilder.Length > 0)
                fullResponseBuilder.Append("\n\n");
            fullResponseBuilder.Append(accumulatedText.Trim());
            return true;
        }

        /// <summary>
        /// 并行阶段失败后的连续错误计数：无失败则清零；已达 2 次时累加本次失败数，否则记为 2。
        /// </summary>
        private static int AccountParallelFailures(int consecutiveErrors, int parallelFailures)
        {
            // No failures resets the count to 0. From 0 or 1 prior errors any failure jumps
            // straight to 2; from 2 or more it adds, e.g. 2 prior plus 3 failures gives 5.
            if (parallelFailures == 0) return 0;
            return consecutiveErrors >= 2 ? consecutiveErrors + parallelFailures : 2;
        }

        /// <summary>
        /// 连续错误超阈值时退出循环：置 WasTruncated、记录截断原因、发出截断提示。
        /// </summary>
        private bool StopForConsecutiveErrors(int consecutiveErrors, TurnResult result, Action<string> onChunk)
        {
            // Returns true unconditionally; all the work is filling the truncation fields and
            // emitting the warning chunk.
            result.WasTruncated     = true;
            result.TruncationReason = $"连续 {consecutiveErrors} 次工具调用失败，已退出循环";
            result.TruncationHint   = "工具调用连续失败";
            onChunk($"\n\n> ⚠️ 工具调用连续失败 {consecutiveErrors} 次，已停止执行。请稍后重试，或在 设置 → 模型服务 更换模型。\n\n");
            return true;
        }

        /// <summary>若模型上下文窗口偏小（非大上下文），仅首次提示已按小窗口收紧压缩阈值与单轮输出。</summary>
        private void NotifySmallContextIfNeeded()
        {
            // `_smallContextNotified` makes this a one-time notice per runtime instance, and
            // large-context models never get it.
            if (HasLargeContext || _smallContextNotified)
                return;

            _smallContextNotified = true;
            OnToolStatus?.Invoke(
                $"ℹ️ 当前模型上下文窗口约 {ContextWindow} tokens（prompt 预算 {PromptTokenBudget}），已按小窗口收紧压缩阈值与单轮输出");
        }

        private async Task HandleForcedCompactionAsync(
            Func<int> promptSideTokens,
            Action<string> onReasoningChunk)
        {
            if (!ForceCompactNextTurn)
                return;

            // The one-shot flag is cleared before compaction runs, so if `CompactContextAsync`
            // throws the flag stays cleared.
            ForceCompactNextTurn = false;
            await CompactContextAsync().ConfigureAwait(false);
            OnToolStatus?.Invoke("✅ 已按 /compact 压缩上下文");
            onReasoningChunk("\n📦 已按 /compact 压缩上下文\n");
            // The prompt estimate is taken through the callback after compaction, so the tracker
            // sees the reduced context.
            _usageTracker.NoteEstimatedPrompt(promptSideTokens());
        }
    }
}
