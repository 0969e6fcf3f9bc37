/*
 * Keeps the agent's message list within budget and steers each turn with runtime facts and gate
 * messages. The constructor wires the provider, tools, executor, policy, hooks and journal.
 * Compaction requests are built from a snapshot of the messages, and an applied result replaces
 * the live list while persisted markers are carried across by role, tool call id, content length
 * and content. Other helpers measure and journal prompt budgets and cache hits, spot tool errors
 * and discovered tool names, and pick thinking budgets and reasoning effort. Per-turn flags such
 * as _compactedThisTurn, _writeOpsThisTurn and _deliverableFactsInjected are shared across these
 * helpers, so their order within a turn matters.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Tools.Prompt;
using AcademicPaperAssistant.Services.Agent.Compaction;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent;

public partial class AgentRuntime
{
    public string? PreviousDeliveredContent { get; set; }
    public bool FoldDuplicateDelivery { get; set; }
    public ToolCategory? PinnedScene { get; set; }

    /// <summary>
    /// Each compactor strategy is created once and reused for the whole lifetime of this runtime.
    /// </summary>
    private readonly IContextCompactor _ruleCompactor = new RuleCompactor();
    private readonly IContextCompactor _aiCompactor = new AiCompactor();
    private readonly IContextCompactor _summaryCompactor = new SummaryCompactor();
    /// <summary>
    /// When non-empty this list is used instead of _tools for compaction, so the tool token
    /// estimate follows the request's actual tool set.
    /// </summary>
    private List<ToolDefinition> _requestTools = new();
    private readonly HashSet<string> _discoveredToolNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced by the summary of each applied compaction and read through LastCompactSummary.
    /// </summary>
    private string _previousCompactSummary = "";
    public int ProtectToolChars { get; set; } = 160_000;
    public bool CompactPlaceholderEnabled { get; set; } = true;

    /// <summary>
    /// Reference equality means two messages with equal text are tracked separately; only the exact
    /// objects added here count as persisted.
    /// </summary>
    private readonly HashSet<AiMessage> _persistedMessages = new(ReferenceEqualityComparer.Instance);
    private readonly List<(string key, string entry)> _researchNotes = new();
    private readonly List<string> _completedStepFacts = new();
    private readonly HashSet<string> _recycledTodoIds = new(StringComparer.Ordinal);
    public string TraceId { get; set; } = "";
    public int MaxIterations { get; set; } = 20;
    /// <summary>
    /// The constructor copies the value current at that moment (600,000 by default) into the usage
    /// tracker.
    /// </summary>
    public int MaxBudgetTokens { get; set; } = 600_000;
    public bool EnforceBudgetLimit { get; set; } = true;
    public int MaxConsecutiveErrors { get; set; } = 5;
    public int DefaultToolTimeoutSeconds { get; set; } = 60;
    public int CompactTokenThreshold { get; set; } = 100_000;
    /// <summary>
    /// BuildCompactionRequest budgets with the effective resume threshold when resuming and the
    /// effective compact threshold otherwise.
    /// </summary>
    public int ResumeTokenThreshold { get; set; } = 250_000;
    public double Temperature { get; set; } = 0.7;
    public int MaxTokensPerRound { get; set; } = 8000;
    private readonly InfoHarvestLedger _harvestLedger = new();
    private readonly Dictionary<string, string> _toolLastError = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _trippedToolsThisTurn = new(StringComparer.OrdinalIgnoreCase);

    private List<TodoItem> _currentTodos = new();
    private readonly ToolResultCache _toolResultCache = new();
    private string _subAgentName = "";
    private readonly List<string> _blackboardTopics = new();
    private string _lastTurnEffort = "low";   // 本轮实际使用的推理强度

    /// <summary>
    /// _fullToolList is a separate list built by ToList, while _tools shares the caller's list; a
    /// null policy, hook runner or journal falls back to its default.
    /// </summary>
    public AgentRuntime(
        IAiProvider aiProvider,
        List<ToolDefinition> tools,
        Func<string, string, CancellationToken, Task<string>> toolExecutor,
        PermissionPolicy? permissionPolicy = null,
        HookRunner? hookRunner = null,
        TurnJournal? journal = null)
    {
        _aiProvider = aiProvider;
        _fullToolList = tools.ToList();
        _tools = tools;
        _toolExecutor = toolExecutor;
        _messages = new List<AiMessage>();
        _permissionPolicy = permissionPolicy ?? PermissionPolicy.CreateDefault();
        _hookRunner = hookRunner ?? HookRunner.CreateDefault();
        _usageTracker = new UsageTracker { MaxBudgetTokens = MaxBudgetTokens };
        // Budget warnings are forwarded to OnToolStatus with a warning sign, and are dropped when
        // no listener is attached.
        _usageTracker.OnWarning += msg => OnToolStatus?.Invoke("⚠\uFE0F " + msg);
        _router = new ProviderRouter();
        _journal = journal ?? TurnJournal.Instance;
        // Created last, so every field above is already assigned when the runner receives this
        // instance.
        _turnRunner = new AgentTurnRunner(this, _journal);
    }

    private CompactionRequest BuildCompactionRequest(string trigger, bool isResume, List<AiMessage>? cloneSnapshot = null, bool fromCurrent = true)
    {
        var tools = _requestTools.Count > 0 ? _requestTools : _tools;
        return new CompactionRequest
        {
            SessionId = ChatAgentToolService.CurrentSessionId ?? "",
            Trigger = trigger,
            TokenBudget = isResume ? EffectiveResumeTokenThreshold : EffectiveCompactTokenThreshold,
            PreserveRecent = PreserveRecentMessages,
            KeepTokens = EffectiveRetainTokens,
            MaxSummaryInputChars = 20000,
            ToolTokens = ContextTokenEstimator.EstimateTools(tools),
            Tools = new List<ToolDefinition>(tools),
            ContextWindow = ContextWindow,
            IsResume = isResume,
            SummaryModel = SafeSummaryModel(),
            Messages = cloneSnapshot ?? new List<AiMessage>(_messages),
            TodoSummary = BuildTodoProgressSummary,
            WriteOpExtractor = ExtractWriteOpDetail,
            FilePathExtractor = ExtractFilePaths,
            AiCall = (req, ct) => _aiProvider.SendAsync(req, ct),
            SaveContinuationMemory = fromCurrent
                ? new Action<string>(summary =>
                {
                    // Any exception from the memory store is swallowed so it never escapes the
                    // compaction callback.
                    try
                    {
                        MemoryService.Instance.Writer.Episode(
                            "session-continuation", "会话续接", summary,
                            WorkspaceService.ActiveProjectName,
                            ChatAgentToolService.CurrentSessionId ?? "", 6, "compression");
                    }
                    catch (Exception)
                    {
                    }
                })
                : null
        };
    }

    /// <summary>
    /// Returns an empty model name when the summary policy lookup throws, so building a request
    /// never fails on it.
    /// </summary>
    private static string SafeSummaryModel()
    {
        try
        {
            return AiPolicyRegistry.Get("summary").Model;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Adjacent duplicate tool results are always deduplicated; old results outside the
    /// preserveRecent window are pruned only when v2 is set.
    /// </summary>
    private void ApplyToolPruning(int preserveRecent, bool v2)
    {
        var replaced = ToolResultPruner.DedupAdjacent(_messages);
        if (v2)
            replaced.AddRange(ToolResultPruner.PruneOld(_messages, preserveRecent, 1200));
        foreach (var (original, replacement) in replaced)
        {
            // A replacement of a persisted message inherits the mark, because the reference-based
            // set would not otherwise recognise the new object.
            if (_persistedMessages.Contains(original))
                _persistedMessages.Add(replacement);
        }
    }

    private void RecordCacheProbe(AiResponse response, string sessionId, int turn, int iterations)
    {
        if (response == null) return;
        var hit = response.PromptCacheHitTokens;
        var miss = response.PromptCacheMissTokens;
        // Responses that carry no cache counters are skipped entirely.
        if (hit <= 0 && miss <= 0) return;
        // Only the first probe after a compaction in this turn is tagged post_compaction; any
        // later probe is normal until the next compaction resets the flag.
        var scenario = _compactedThisTurn && !_cacheProbeAfterCompactionSent ? "post_compaction" : "normal";
        if (scenario == "post_compaction") _cacheProbeAfterCompactionSent = true;
        var now = DateTime.UtcNow;
        int elapsed = 0;
        if (_lastCacheProbeAt.TryGetValue(sessionId, out var last))
            elapsed = (int)Math.Min(int.MaxValue, (now - last).TotalMilliseconds);
        _lastCacheProbeAt[sessionId] = now;
        CompactionLedger.RecordCacheProbe(sessionId, scenario, hit, miss, elapsed);
        // Example: hit 3000, miss 1000 gives total 4000 and ratio 0.75.
        var total = hit + miss;
        _journal.Append(sessionId, turn, iterations, "cache/probe",
            new { phase = scenario, hit, miss, ratio = total > 0 ? Math.Round((double)hit / total, 3) : 0, gapMs = elapsed });
    }

    private void ApplyCompactionResult(CompactionResult result)
    {
        if (!result.Applied) return;
        _compactedThisTurn = true;
        _cacheProbeAfterCompactionSent = false;
        // The copy is taken before Clear, because MigratePersistedMarkers needs the old message
        // objects.
        var previous = new List<AiMessage>(_messages);
        _messages.Clear();
        _messages.AddRange(result.Messages);
        MigratePersistedMarkers(previous);
        _previousCompactSummary = result.Summary;
        CompactionLedger.Record(result);

        // 无效压缩熔断：若压缩后在上下文里几乎没省下 token（<10% 且绝对量很小），
        // 提示高层收口且本轮停止后续压缩，而不是无限反复「暂停-压缩」
        // （典型症状：工具结果即使被摘要化，其对话上下文仍然巨大，压缩杯水车薪）。
        var saved = result.TokensBefore - result.TokensAfter;
        // decile = 10%；仅当压缩「几乎未生效」时熔断，避免本来就很紧的会话被误杀
        if (saved < Math.Max(1000, (int)(result.TokensBefore * 0.1)))
        {
            // Example: TokensBefore 50,000 sets the bar at max(1000, 5000) = 5000, so saving 4,000
            // trips it; at 8,000 before, the bar is 1000, since 800 is below the floor.
            _compactionIneffective = true;
            OnToolStatus?.Invoke(
                $"⚠\uFE0F 本次压缩仅节省 {saved} tokens，本轮已暂停后续自动压缩（避免反复压缩）");
        }
    }

    /// <summary>
    /// 压缩常把保留的旧用户消息替换成摘要包；保留计数与 _persistedMessages 需按内容键迁移，
    /// 否则下一轮 committed 计数会漏存或误存。仅在同角色且 Content 相同时才认作「同一条历史」。
    /// </summary>
    private void MigratePersistedMarkers(List<AiMessage> previous)
    {
        if (previous.Count == 0 || _messages.Count == 0) return;
        // Old persisted messages are grouped by MarkerKey, and each group is a list because
        // several messages can share one key.
        var oldPersistedByKey = new Dictionary<string, List<AiMessage>>(StringComparer.Ordinal);
        foreach (var m in previous)
        {
            if (!_persistedMessages.Contains(m)) continue;
            var key = MarkerKey(m);
            if (!oldPersistedByKey.TryGetValue(key, out var list))
                oldPersistedByKey[key] = list = new();
            list.Add(m);
        }
        if (oldPersistedByKey.Count == 0) return;
        foreach (var msg in _messages)
        {
            // Messages that kept their object identity through compaction are already marked and
            // need no match.
            if (_persistedMessages.Contains(msg)) continue;
            var key = MarkerKey(msg);
            if (!oldPersistedByKey.TryGetValue(key, out var list)) continue;
            for (var i = 0; i < list.Count; i++)
            {
                var orig = list[i];
                // The reference check is a shortcut; otherwise an ordinal text comparison decides.
                if (ReferenceEquals(orig.Content, msg.Content) || string.Equals(orig.Content, msg.Content, StringComparison.Ordinal))
                {
                    _persistedMessages.Add(msg);
                    // Removing the matched entry lets each old marker be claimed by at most one
                    // new message.
                    list.RemoveAt(i);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Example: a user message with content "hello" and no tool call id gives "user", separator,
    /// empty, separator, "5"; null content uses -1, so it never collides with empty content.
    /// </summary>
    private static string MarkerKey(AiMessage m) =>
        m.Role + "\u0001" + m.ToolCallId + "\u0001" + (m.Content?.Length ?? -1);

    /// <summary>从工具输出解析可操作按钮：存在的输出文件 → open_file（图表为打开图表编辑）。</summary>
    private static object? BuildInlineActionCard(string toolName, string toolOutput)
    {
        string? fileActionPath = null;
        string buttonIcon = "📄";
        string buttonText = "打开文件";

        // Only the first backtick-quoted absolute drive path with a 2 to 7 character extension
        // counts, such as `C:\out\report.docx`; output without one gets no card.
        var filePathMatch = Regex.Match(toolOutput, @"`([A-Za-z]:[\\/][^\s`]+\.\w{2,7})`");
        if (!filePathMatch.Success) return null;
        fileActionPath = filePathMatch.Groups[1].Value;
        // A path that does not exist on disk yields no card.
        if (!File.Exists(fileActionPath)) return null;

        if (toolName == "display_diagram" || toolName == "edit_diagram")
        {
            buttonIcon = "📐";
            buttonText = "打开图表编辑";
        }
        else
        {
            buttonText = $"打开 {Path.GetFileName(fileActionPath)}";
        }

        return new { action = "open_file", path = fileActionPath, label = buttonText, icon = buttonIcon };
    }

    /// <summary>从文本中提取文件路径（去重追加到集合）。</summary>
    private static void ExtractFilePaths(string text, HashSet<string> files)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Matching is case-sensitive and runs across word characters, dots, slashes and hyphens;
        // "see docs/plan.md." yields "docs/plan.md", and the set drops repeats.
        var filePaths = Regex.Matches(text, @"[\w./\\-]+\.(?:md|cs|py|js|ts|json|xml|yaml|yml|txt|csv|tex|bib|docx|pdf)");
        foreach (Match m in filePaths)
        {
            var fp = m.Value;
            if (fp.Contains('/') || fp.Contains('\\') || fp.Contains('.')) files.Add(fp);
        }
    }

    private static string TruncateReasoningDraft(string reasoning)
    {
        // Example: a 25,000-character draft keeps the first 3,000 and the last 17,000 characters,
        // with a marker saying 5,000 were omitted.
        if (reasoning.Length <= 20000) return reasoning;
        var head = reasoning[..3000];
        var marker = $"\n\n[... 中间 {reasoning.Length - 20000} 字符已省略 ...]\n\n";
        var tail = reasoning[^17000..];
        return head + marker + tail;
    }

    public void AddSystemPrompt(string systemPrompt)
    {
        // Blank or whitespace-only prompts add nothing.
        if (!string.IsNullOrWhiteSpace(systemPrompt))
            _messages.Add(new AiMessage { Role = "system", Content = systemPrompt });
    }

    // ── Context window management ──────────────────────────────────────────

    /// <summary>
    /// Append a runtime-observed fact (e.g. the real path of a deliverable) without breaking the
    /// message-role state machine. Folds into the nearest pending assistant/tool block when possible;
    /// otherwise appends a plain user message (never a system message mid-loop).
    /// </summary>
    private void AppendRuntimeFact(string fact)
    {
        if (string.IsNullOrWhiteSpace(fact)) return;
        // The walk goes backwards and passes over system messages; it stops at the first user
        // message found.
        for (var i = _messages.Count - 1; i >= 0; i--)
        {
            var msg = _messages[i];
            if (msg.Role == "tool" || msg.Role == "assistant")
            {
                // Example: with user, assistant with tool calls, tool at the end, the fact is
                // appended to that tool message's content in place.
                msg.Content = string.IsNullOrEmpty(msg.Content) ? fact : msg.Content + "\n\n" + fact;
                return;
            }
            if (msg.Role == "user")
                break;
        }

        // Reached when the latest user message comes before any assistant or tool reply, or when
        // no such message exists.
        _messages.Add(new AiMessage { Role = "user", Content = fact });
    }

    /// <summary>
    /// 从已持久化的历史恢复上下文；由 <see cref="ContextBuilder"/> 归一化后追加，
    /// 并把当前全部消息标记为已持久化。
    /// </summary>
    public void LoadHistory(List<ChatMessage> history)
    {
        var normalized = ContextBuilder.Build(history, new ContextBuilder.Options
        {
            PreserveRecentMessages = PreserveRecentMessages,
            ProtectToolChars = ProtectToolChars,
            ClearOldToolResults = CompactPlaceholderEnabled,
            IsResume = _resumeMode
        });
        // Normalized history is appended after any messages already present, such as a system
        // prompt.
        _messages.AddRange(normalized);
        // Every message in the list is marked, including ones that were added before this call.
        foreach (var m in _messages) _persistedMessages.Add(m);
    }

    /// <summary>从当前上下文中提取摘要（用于 resume 时保存，便于下次加载）。</summary>
    public string GenerateContextSummary()
    {
        var sb = new StringBuilder();
        var recentUserMsgs = new List<string>();
        var completedActions = new List<string>();
        var filesMentioned = new HashSet<string>();

        int collected = 0;
        // At most 20 messages are counted; summary messages and system notes starting with "[会话"
        // are skipped without counting.
        for (int i = _messages.Count - 1; i >= 0 && collected < 20; i--)
        {
            var msg = _messages[i];
            if (CompactionMessageFilter.IsSummary(msg)) continue;
            if (msg.Role == "system" && (msg.Content?.StartsWith("[会话") ?? false)) continue;
            collected++;
            if (msg.Role == "user" && !(msg.Content?.StartsWith("⏩") ?? false))
                recentUserMsgs.Add(msg.Content?.Length > 100 ? msg.Content[..100] + "..." : msg.Content ?? "");
            if (msg.Role == "assistant" && msg.ToolCalls?.Count > 0)
                completedActions.Add($"调用 {string.Join(", ", msg.ToolCalls.Select(t => t.Function.Name))}");
            // Paths are taken only from tool outputs that contain the text "filepath".
            if (msg.Role == "tool" && (msg.Content?.Contains("filepath") ?? false))
                ExtractFilePaths(msg.Content, filesMentioned);
        }

        // After reversing, the lists run oldest first, so Take keeps the earliest entries among
        // those collected. With nothing collected, the result is an empty string.
        recentUserMsgs.Reverse(); completedActions.Reverse();
        if (recentUserMsgs.Count > 0) { sb.AppendLine("### 最近用户请求"); foreach (var m in recentUserMsgs.Take(5)) sb.AppendLine($"- {m}"); }
        if (completedActions.Count > 0) { sb.AppendLine("### 已完成操作"); foreach (var a in completedActions.Take(8)) sb.AppendLine($"- {a}"); }
        if (filesMentioned.Count > 0) { sb.AppendLine("### 涉及文件"); foreach (var f in filesMentioned.Take(5)) sb.AppendLine($"- {f}"); }
        return sb.ToString();
    }

    private PromptBudget MeasureAndJournalPrompt(
        AiRequest request,
        int userTurnIndex,
        string focusNote,
        int iterations,
        string journalSessionId,
        int turn,
        TurnResult result
    )
    {
        // The focus index is the last request message when a focus note is present, and -1
        // otherwise.
        var budget = PromptBudget.Measure(
            request.Messages,
            request.Tools,
            UserTurnMemorySuffix,
            userTurnIndex,
            string.IsNullOrEmpty(focusNote) ? -1 : request.Messages.Count - 1);
        // The per-section breakdown is copied into the result and journaled only on the first
        // iteration; the budget entry below is journaled on every call.
        if (iterations == 1)
        {
            result.PromptSystemTokens = budget.SystemPromptTokens;
            result.PromptToolSchemaTokens = budget.ToolSchemaTokens;
            result.PromptHistoryTokens = budget.HistoryTokens;
            result.PromptUserMessageTokens = budget.UserMessageTokens;
            result.PromptMemoryTokens = budget.MemoryHandoffTokens;
            result.PromptFocusTokens = budget.FocusTokens;

            var sections = PromptSections;
            if (sections != null && sections.Count > 0)
            {
                _journal.Append(journalSessionId, turn, iterations, "prompt/sections", new
                {
                    version = "2026-11-22.4",
                    profile = PromptCatalog.ActiveProfileName,
                    scene = PromptScene?.ToString() ?? "General",
                    sections = PromptCatalog.Report(PromptSections)
                });
            }
        }

        _journal.Append(journalSessionId, turn, iterations, "prompt/budget", new
        {
            version = "2026-11-22.4",
            profile = PromptCatalog.ActiveProfileName,
            system = budget.SystemPromptTokens,
            tools = budget.ToolSchemaTokens,
            history = budget.HistoryTokens,
            user = budget.UserMessageTokens,
            memory = budget.MemoryHandoffTokens,
            focus = budget.FocusTokens,
            total = budget.TotalPromptTokens,
            cacheablePrefix = budget.CacheablePrefixTokens,
            messages = budget.MessageCount
        });
        return budget;
    }

    public bool IsToolAllowed(string toolName)
    {
        // A null allow-list means every tool is allowed.
        if (_activeAllowedTools == null) return true;
        if (_activeAllowedTools.Contains(toolName)) return true;
        var normalized = PermissionRuleCatalog.NormalizeToolName(toolName);
        // Falls back to the normalized name; an empty normalized name is always rejected.
        return normalized.Length > 0 && _activeAllowedTools.Contains(normalized);
    }

    public string LastCompactSummary => _previousCompactSummary ?? "";

    public void SetResumeMode(bool resume)
    {
        _resumeMode = resume;
    }

    /// <summary>连续只读且零写操作达到 3 轮时注入无进展熔断指令；出现写操作即清零。</summary>
    private void CheckNoProgressLoop(List<ToolCallData> toolsToExecute)
    {
        if (toolsToExecute.Count == 0) return;
        // Any write in the batch counts one write and resets the streak, so _writeOpsThisTurn
        // counts batches, not calls.
        if (toolsToExecute.Any(IsWriteCall))
        {
            _writeOpsThisTurn++;
            _readOnlyIterationStreak = 0;
            return;
        }
        // A batch with neither writes nor read-only calls leaves the streak unchanged.
        if (!toolsToExecute.Any(IsReadOnlyCall)) return;

        _readOnlyIterationStreak++;
        // Example: three read-only batches in a row with no writes this turn inject the stop
        // message on the third; the flag keeps it to once.
        if (_readOnlyIterationStreak >= 3 && _writeOpsThisTurn == 0 && !_noProgressStopInjected)
        {
            _noProgressStopInjected = true;
            _messages.Add(new AiMessage
            {
                Role = "user",
                Content = $"\n\n🛑 **无进展熔断**：你已连续 {_readOnlyIterationStreak} 轮仅做只读读取（本轮尚无任何写操作）。"
                    + "重复读取不会产生修改结果——这正是“跑很久却没改出内容”的原因。\n现在必须停止继续读取，转为：① 信息已足够 → 立即用写操作落盘（docx_edit 的 highlight_changes / replace_paragraph / insert_after，或 fs_write）；② 确实缺关键信息 → 一次并行补齐后立刻落盘；③ 无法推进 → 向用户说明阻塞点并请求指示。禁止再重复调用已有只读工具。"
            });
            OnToolStatus?.Invoke("🛑 连续只读且零写操作，触发无进展熔断");
        }
    }

    /// <summary>本轮首次出现写操作时，把最近落盘的文件清单作为事实注入上下文。</summary>
    private void PublishDeliverablesIfAny(List<ToolCallData> toolsToExecute)
    {
        if (_deliverableFactsInjected) return;
        if (!toolsToExecute.Any(IsWriteCall)) return;
        // The write ledger is asked for up to 8 recent entries.
        var recent = WriteLedger.Recent(null, 8);
        if (recent.Count == 0) return;

        // The flag is set only when entries exist, so a later write batch can try again if the
        // ledger was empty.
        _deliverableFactsInjected = true;
        var sb = new StringBuilder();
        sb.AppendLine("📄 [交付物清单] 本轮已落盘以下文件（这才是最终产物，汇报与《修改报告》必须以它们为准）：");
        foreach (var (path, time, source) in recent)
            sb.AppendLine($"- {path}（{source}，{time.ToLocalTime():HH:mm:ss}）");
        sb.AppendLine("⚠\uFE0F 生成本轮《修改报告》前，必须用 docx_edit get_paragraph(with_format=true) 或 verify_highlight 对上述文件读回校验：只有能读回的新文本/已标红才算“已落地”，否则标注“未生效”，禁止按计划或意图宣称已完成。");
        AppendRuntimeFact(sb.ToString().TrimEnd());
    }

    private void UpdateDeliverableTracking(List<ToolCallData> toolsToExecute)
    {
        // Calls are checked in order, so a read after a write in the same batch already counts as
        // read-back; every call's arguments go to ExtractAnyPath.
        foreach (var call in toolsToExecute)
        {
            var isWrite = IsWriteCall(call);
            ExtractAnyPath(call.Function?.Arguments);
            if (isWrite)
                _wroteDeliverableThisTurn = true;
            else if (_wroteDeliverableThisTurn && IsReadOnlyCall(call))
                _readBackAfterWrite = true;
        }
    }

    private bool TryPromptDeliverableReadBack()
    {
        // Prompts only when something was written this turn, nothing has been read back since, and
        // no prompt was sent yet.
        if (!_wroteDeliverableThisTurn || _readBackAfterWrite || _deliverableReadBackPrompted)
            return false;

        _deliverableReadBackPrompted = true;
        OnToolStatus?.Invoke("🔎 交付物尚未读回校验，要求先验证再汇报");
        _messages.Add(new AiMessage
        {
            Role = "user",
            Content = "\n\n🔎 **交付物读回门禁**：本轮已对文件执行写操作，但尚未读回校验。请先对交付物用 docx_edit `get_paragraph(with_format=true)`（或 `verify_highlight`、`fs_read`）确认改动确实落盘/已标红，再生成汇报或《修改报告》。未读回前不要宣称“已完成/已修改”。"
        });
        // True tells the caller a gate message was just added.
        return true;
    }

    private static string TruncateForTrace(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Text longer than 500 characters is cut to 500 followed by an ellipsis.
        return text.Length > 500 ? text[..500] + "…" : text;
    }

    private void JournalToolCall(string sessionId, int turn, int step, string callId, string toolName, string argumentsJson)
    {
        // Arguments are cut by TruncateForTrace before journaling.
        _journal.Append(sessionId, turn, step, "tool/call",
            new { callId, tool = toolName, args = TruncateForTrace(argumentsJson) });
    }

    private void JournalToolResult(string sessionId, int turn, int step, string callId, string toolName, bool isError, string output, long elapsedMs)
    {
        _journal.Append(sessionId, turn, step, "tool/result",
            new { callId, tool = toolName, isError, output = TruncateForTrace(output), elapsedMs });
    }

    private static bool IsToolErrorContent(string output)
    {
        // Each check is a plain substring or prefix test on the whole output, so any one phrase
        // anywhere in it marks the result as an error.
        return output.Contains("\"success\": false")
            || output.Contains("\"error\":")
            || output.StartsWith("错误：")
            || output.StartsWith("工具执行异常")
            || output.Contains("工具执行超时")
            || output.Contains("\"timedOut\": true")
            || output.Contains("执行失败")
            || output.Contains("工具未找到")
            || output.Contains("MCP 工具调用超时")
            || output.Contains("服务未启动")
            || output.Contains("验证码")
            || output.Contains("An item with the same key")
            || output.Contains("已经添加了具有相同键")
            || output.Contains("NullReferenceException")
            || output.Contains("未将对象引用");
    }

    private static IEnumerable<string> ParseDiscoveredTools(string? output)
    {
        // Only the first discovered marker is read, and execution is deferred until the sequence
        // is enumerated.
        var match = Regex.Match(output ?? "", @"<!--discovered:([^>]*)-->");
        if (!match.Success) yield break;
        // Example: "<!--discovered:a, b,,c-->" yields "a", "b" and "c"; empty parts and
        // whitespace-only names are dropped.
        foreach (var part in match.Groups[1].Value.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var name = part.Trim();
            if (name.Length > 0) yield return name;
        }
    }

    private static int GetThinkingBudget(string triggerReason, string? toolName = null)
    {
        // Only deep_tool varies: 2048 for a tool in VeryDeepTools, 512 for any other tool or a
        // null name; every other reason gets 1024.
        return triggerReason switch
        {
            "error" => 1024,
            "deep_tool" => toolName != null && VeryDeepTools.Contains(toolName) ? 2048 : 512,
            "complexity" => 1024,
            _ => 1024
        };
    }

    private static string ResolveReasoningEffort(string triggerReason, string? userOverride, string? toolName = null)
    {
        var preference = ProviderRouter.UserEffortPreference;
        // A non-blank global preference wins over everything else.
        if (!string.IsNullOrWhiteSpace(preference)) return preference;
        // An override is used only when it is exactly "max", "high" or "low"; any other value
        // falls through to the trigger mapping.
        if (userOverride is "max" or "high" or "low") return userOverride;

        return triggerReason switch
        {
            "error" => "max",
            "deep_tool" => toolName != null && VeryDeepTools.Contains(toolName) ? "max" : "high",
            "complexity" => "high",
            _ => "low"
        };
    }
}
