using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Compaction;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Tools.Prompt;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 多轮工具调用 Agent 核心。管理对话历史、工具定义和循环配置。
/// </summary>
public partial class AgentRuntime
{
    private int EstimateComplexityScore()
    {
        var score = 0;

        int todoCount = GetRemainingTodoCount();
        if (todoCount >= 8) score += 3;
        else if (todoCount >= 4) score += 2;
        else if (todoCount >= 2) score += 1;

        if (_isBatchMode) score += 2;

        // Message or tool-call access that throws leaves the score gathered so far; the catch does
        // not reset it.
        try
        {
            // 检测最近 6 轮消息里是否有特别深的工具调用
            foreach (var m in _messages.Skip(Math.Max(0, _messages.Count - 6)))
            {
                // Messages without tool calls iterate an empty list, so no null check is needed
                // inside the loop.
                foreach (var tc in m.ToolCalls ?? new List<ToolCallData>())
                {
                    var name = tc.Function?.Name ?? "";
                    if (VeryDeepTools.Contains(name))
                    {
                        return Math.Min(score + 2, 5); // 极深工具直接加 2 分并结束检测
                    }
                    if (name == "agent_parallel" || name == "agent" || name == "synthesize")
                    {
                        score += 1;
                    }
                }
            }
        }
        catch { }

        return Math.Min(score, 5);
    }

    // 仅保留非常基础的模型名映射（用户显式指定时使用）
    private static string NormalizeExplicitModel(string model)
    {
        // The four aliases "flash", "light", "pro" and "deep" (case-insensitive, after trimming)
        // all map to the same fixed model name. Any other text is passed on trimmed but otherwise
        // unchanged.
        var m = model.Trim();
        if (m.Equals("flash", StringComparison.OrdinalIgnoreCase) ||
            m.Equals("light", StringComparison.OrdinalIgnoreCase) ||
            m.Equals("pro", StringComparison.OrdinalIgnoreCase) ||
            m.Equals("deep", StringComparison.OrdinalIgnoreCase))
        {
            return "deepseek-v4-flash";
        }
        return m; // 原样传递给 API
    }

    /// <summary>
    /// Checks run in order: iteration above 3 or more than 10 tools gives "reasoning" before the
    /// text is looked at. Otherwise a summary keyword gives "summary", e.g. "请帮我总结这篇论文" at
    /// iteration 1 with 4 tools. Everything else falls back to "chat".
    /// </summary>
    private static string ClassifyTask(string userMessage, int iteration, int toolCount)
    {
        // 复杂任务标志
        if (iteration > 3 || toolCount > 10)
            return "reasoning";

        // Lower-casing only matters for the English keywords; the Chinese ones match as written.
        var msgLower = userMessage.ToLowerInvariant();
        // 总结/摘要
        if (msgLower.Contains("总结") || msgLower.Contains("摘要") || msgLower.Contains("概括") ||
            msgLower.Contains("压缩") || msgLower.Contains("compact") || msgLower.Contains("summarize"))
            return "summary";

        return "chat";
    }

    /// <summary>扫最后一条含内容的助手消息，看有没有显式思考强度标记</summary>
    private string DetectThinkingHint()
    {
        // Walks backward over assistant messages and skips those that are empty or
        // whitespace-only. The first assistant message with real content decides the result, and
        // if it has no marker the scan stops with null. Marker precedence inside one message is
        // max, then high/deep, then low.
        for (int i = _messages.Count - 1; i >= 0; i--)
        {
            if (_messages[i].Role != "assistant") continue;
            var content = _messages[i].Content ?? "";
            if (content.Contains("[model=max]")) return "max";
            if (content.Contains("[model=high]") || content.Contains("[model=deep]")) return "high";
            if (content.Contains("[model=low]")) return "low";
            if (!string.IsNullOrWhiteSpace(content)) break;
        }
        return null;
    }

    // ===== 增量持久化 + 用量追踪 =====

    /// <summary>返回当前消息列表（含本轮全部消息）</summary>
    public List<AiMessage> GetMessages() => new(_messages);

    /// <summary>
    /// 仅返回尚未持久化的消息，用于增量持久化；已持久化的消息跳过。
    /// </summary>
    public List<AiMessage> GetNewMessages()
    {
        // Membership in _persistedMessages decides what is new. Callers are expected to save this
        // list and then call MarkAllPersisted, so the next call returns only messages added
        // afterwards.
        return _messages.Where(m => !_persistedMessages.Contains(m)).ToList();
    }

    /// <summary>将当前全部消息标记为已持久化</summary>
    public void MarkAllPersisted()
    {
        foreach (var m in _messages)
            _persistedMessages.Add(m);
    }

    /// <summary>获取本轮全部用量统计汇总</summary>
    public string GetUsageSummary() => _usageTracker.GetStatus();

    /// <summary>
    /// 取出本轮工具调用中的“查阅笔记”（topic, 原始输出），交调用方沉淀到 KC。
    /// 事实源仍是会话记录，故笔记内容取自工具原始输出而非模型改写，零漂移。
    /// </summary>
    public List<(string Topic, string Content)> TakeResearchNotes()
    {
        // Copies the notes and then empties the buffer, so each note is handed out once. A second
        // call returns an empty list until new tool calls are captured.
        var notes = new List<(string, string)>(_researchNotes);
        _researchNotes.Clear();
        return notes;
    }

    /// <summary>
    /// 从一个工具调用提取“查阅笔记”：topic + 原始输出。
    /// 仅沉淀实质性文本型结果（文件/知识库条目/检索/网页）；写工具与短输出不沉淀。
    /// </summary>
    private void CaptureResearchNote(string toolName, string toolInput, string toolOutput)
    {
        try
        {
            // Outputs that are blank or shorter than 200 characters are never kept as notes.
            if (string.IsNullOrWhiteSpace(toolOutput) || toolOutput.Length < 200) return;

            // The topic is a category prefix plus a shortened input argument. A missing argument
            // still yields a non-empty topic such as "文件:". Only unknown tools, or a tool_call
            // whose inner call is not a read, produce null and are skipped.
            string? topic = toolName switch
            {
                "fs_read" => "文件:" + ShortenForTopic(TryGetJsonString(toolInput, "filepath"), 80),
                "get_item" => "知识库:" + ShortenForTopic(TryGetJsonString(toolInput, "id"), 40),
                "search_kb" or "hybrid_search" or "search_content" => "检索:" + ShortenForTopic(TryGetJsonString(toolInput, "query"), 40),
                "web_fetch" => "网页:" + ShortenForTopic(TryGetJsonString(toolInput, "url"), 60),
                "wanfang_search" or "scholar_search" or "search" or "web_search" or
                "cnki_search" or "cqvip_search" or "citation_search" => "搜索:" + ShortenForTopic(TryGetJsonString(toolInput, "query"), 40),
                // 默认精简工具集下真实工具常被 tool_call 二跳调用——从内层解析取真实查阅主题
                "tool_call" => CaptureInnerReadTopic(toolInput),
                _ => null // write_file/export_document/enact 等：产物已落盘，非事实
            };
            if (string.IsNullOrWhiteSpace(topic)) return;

            // A repeat topic replaces the older entry and moves to the end, so re-reading the same
            // file keeps only the latest output. The buffer holds at most 6 notes, and the oldest
            // is dropped first.
            _researchNotes.RemoveAll(n => n.Item1 == topic);
            _researchNotes.Add((topic, toolOutput));
            if (_researchNotes.Count > 6)
                _researchNotes.RemoveAt(0);
        }
        catch { /* 笔记沉淀为尽力而为，绝不影响主流程 */ }
    }

    /// <summary>
    /// 从 tool_call 二跳结果解析内层真实工具，按其含义产出查阅主题。
    /// 仅沉淀实质读取/检索类内层工具，写类（enact/write/create…）不沉淀。
    /// </summary>
    private static string? CaptureInnerReadTopic(string toolInput)
    {
        // When ResolveInnerCall reports a document operation, that branch decides the result on
        // its own. Only the five read operations give a "文档:" topic; any other docOp returns null
        // without checking the inner tool name.
        var (innerName, docOp) = ResolveInnerCall(toolInput);

        // 文档读取类内层工具（doc_op）→ 文档主题
        if (!string.IsNullOrEmpty(docOp))
        {
            if (docOp is not ("get_paragraph" or "get_structure" or "get_comments"
                or "get_table_content" or "get_outline")) return null; // 改写操作不沉淀
            return "文档:" + docOp;
        }

        if (string.IsNullOrEmpty(innerName)) return null;
        // The query is looked up under "query", then "q", then "keyword"; the first string value
        // found wins. For example, inner cnki_search with query "深度学习" gives
        // "搜索:cnki_search:深度学习". Without a query the topic is just "搜索:cnki_search".
        var q = TryGetInnerArgString(toolInput, "query") ?? TryGetInnerArgString(toolInput, "q")
                ?? TryGetInnerArgString(toolInput, "keyword");
        var qTail = string.IsNullOrWhiteSpace(q) ? "" : ":" + ShortenForTopic(q, 40);
        return innerName switch
        {
            "search" or "cnki_search" or "wanfang_search" or "scholar_search" or
            "search_content" or "cqvip_search" or "citation_search" or "web_search" or
            "search_kb" or "hybrid_search"
                => "搜索:" + innerName + qTail,
            "web_fetch"
                => "网页:" + ShortenForTopic(TryGetInnerArgString(toolInput, "url"), 60),
            _ => null
        };
    }

    /// <summary>从 tool_call 的 input JSON 的 arguments 字段里取字符串参数（兼容裸对象）</summary>
    private static string? TryGetInnerArgString(string toolInput, string key)
    {
        // Looks first inside "arguments" when it is a JSON-encoded string, then falls back to the
        // same key on the root object. An "arguments" value that is an object is not descended
        // into. Invalid JSON anywhere, including inside the arguments string, ends in the catch
        // and returns null.
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            if (doc.RootElement.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.String)
            {
                using var ad = JsonDocument.Parse(a.GetString() ?? "{}");
                if (ad.RootElement.TryGetProperty(key, out var av) && av.ValueKind == JsonValueKind.String)
                    return av.GetString();
            }
            if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads only a top-level string property. A non-object root, a non-string value or unparsable
    /// JSON all return null.
    /// </summary>
    private static string? TryGetJsonString(string json, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                return v.GetString();
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Blank input becomes "" so callers can always concatenate. Line breaks become spaces before
    /// trimming, and text longer than max keeps the first max characters plus "…". For example, a
    /// 100-character path with max 80 keeps 80 characters.
    /// </summary>
    private static string ShortenForTopic(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        s = s.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return s.Length > max ? s[..max] + "…" : s;
    }

    /// <summary>强制下轮进行压缩（用户主动触发或模型主动调用 system_compact 工具）</summary>
    public bool ForceCompactNextTurn { get; set; }

    /// <summary>
    /// 强制本轮事件落盘到的会话标识（覆盖 CurrentSessionId）。主 orchestrator 的交接派发
    /// 会用新 Agent session 的标识临时切换 ChatAgentToolService 的会话作用域，其内部工具调用
    /// （含 enact 的事件落盘）必须仍归原会话系统日志，否则交接事件丢失。
    /// </summary>
    internal string? JournalSessionIdOverride { get; set; }

    /// <summary>
    /// 用户/模型覆盖的上下文 token 阈值（从聊天框「压缩Ntoken」+「恢复N」解析）。
    /// 触发压缩/会话恢复的 token 阈值。
    /// </summary>
    public int CompactionThresholdTokens { get; set; }

    /// <summary>
    /// 压缩/恢复后保留在对话中的 token 预算。
    /// </summary>
    public int CompactionRetainTokens { get; set; }

    /// <summary>
    /// Starts from the provider's window, or UnknownContextTokens when the provider reports none. A
    /// server-learned cap can only lower it: provider 128000 with a server cap of 32768 gives
    /// 32768.
    /// </summary>
    private int ContextWindow
    {
        get
        {
            var w = _aiProvider?.MaxContextTokens ?? 0;
            if (w <= 0) w = UnknownContextTokens;   // provider 没填就当 8 k
            if (_ctxCapFromServer > 0 && _ctxCapFromServer < w) w = _ctxCapFromServer;  // 服务器 context_length 自学习
            return w;
        }
    }

    /// <summary>
    /// Large-context status follows the effective window, so a server cap below LargeContextFloor
    /// puts the runtime into the small-window rules.
    /// </summary>
    private bool HasLargeContext => ContextWindow >= LargeContextFloor;

    private int EffectiveMaxTokensPerRound
    {
        // For windows below LargeContextFloor the per-round output limit becomes
        // min(MaxTokensPerRound, max(PromptSafetyMargin, 40% of the window)). For example, a 32000
        // window allows at most 12800 output tokens, or less if MaxTokensPerRound is lower.
        get
        {
            // 小窗口（< 128 k）下：把输出保留量限到窗口的 40 %，
            // 防止 system + history + max_tokens 一起超窗被服务器拒掉
            if (!HasLargeContext)
                return Math.Min(MaxTokensPerRound, Math.Max(PromptSafetyMargin,
                    (int)(ContextWindow * 0.4)));
            // Large windows use the configured per-round limit unchanged.
            return MaxTokensPerRound;
        }
    }

    // ===== 阈值计算（小窗口自动收紧）=====

    /// <summary>
    /// 输出保留量：窗口的 25 %（但不超每轮最大输出量，也不小于安全边际）。
    /// 这是"模型生成阶段需要的 token 空间"，不能被 prompt 占满。
    /// </summary>
    private int OutputReserveTokens =>
        Math.Min(EffectiveMaxTokensPerRound, Math.Max(PromptSafetyMargin, (int)(ContextWindow * 0.25)));

    /// <summary>
    /// Prompt 预算：窗口 - 输出保留 - 安全边际（至少 1024）。
    /// </summary>
    private int PromptTokenBudget =>
        Math.Max(1024, ContextWindow - OutputReserveTokens - PromptSafetyMargin);

    /// <summary>
    /// 当前 provider 是否有已知上下文窗口。指向自定义本地模型但用户没填时，
    /// HasCustomProvider 仍为 true，所以不能用它判定是否自动压缩。
    /// </summary>
    private bool HasProviderContextWindow => _aiProvider != null && _aiProvider.MaxContextTokens > 0;

    /// <summary>
    /// Gives 0 when the provider did not set a window, even if a server cap has been learned.
    /// CompactionPolicy then works from the configured or default thresholds instead of a derived
    /// window.
    /// </summary>
    private int KnownContextWindow => HasProviderContextWindow ? ContextWindow : 0;

    private int EffectiveCompactTokenThreshold =>
        CompactionPolicy.ThresholdTokens(KnownContextWindow, CompactionThresholdTokens, CompactTokenThreshold);

    private int EffectiveResumeTokenThreshold =>
        CompactionPolicy.ResumeTokens(KnownContextWindow, CompactionThresholdTokens, ResumeTokenThreshold);

    /// <summary>
    /// 压缩 / resume 后保留在 history 尾部的消息 token 上限（按已知窗口与配置值计算）。
    /// </summary>
    internal int EffectiveRetainTokens =>
        CompactionPolicy.RetainTokens(KnownContextWindow, CompactionRetainTokens, CompactionSettings.KeepTokens);

    // 公开 FeatureId 属性（必须在构造之后设置，用于解析 model + UI 标识）
    public string FeatureId { set; get; }

    /// <summary>
    /// 显式模型覆盖（DeepSeek 视角的原始名字，要求 capability 支持该模型）。
    /// 多智能体「节点级模型」在这里下发：同一智能体在不同交接节点可用不同能力
    /// （快模型编排/审核，思考模型做学术判断）。优先级高于 FeatureId / capability / provider。
    /// </summary>
    public string? ExplicitModel { get; set; }

    /// <summary>用户级长期记忆后缀，追加到 system prompt 末尾（不影响代码侧的 SystemPrompt）。</summary>
    public string? UserTurnMemorySuffix { get; set; }

    /// <summary>
    /// PromptComposer 注入的结构化系统提示词段（身份/工程/场景/规则/技能/记忆/工作区）。
    /// 非空时 BuildSystemPrompt 用它替代旧的 BuildEnhancedSystemPrompt 串联。
    /// </summary>
    public IReadOnlyList<PromptSection>? PromptSections { get; set; }

    /// <summary>
    /// 本轮按当前高层功能（回复/写论文…）解析出的工具场景。非空时按工具类目过滤给工具
    /// schema，把每轮可见工具收敛到该场景，提升工具精度（与工具路由场景同义）。null=不过滤。
    /// </summary>
    public ToolCategory? PromptScene { get; set; }

    // 静态全局 AsyncLocal，让智能体工具能访问当前 session 的 AgentRuntime（用于创建 sub-agent）
    internal static AgentRuntime CurrentRuntime
    {
        // The value follows the async flow that set it, so concurrent sessions each see their own
        // runtime.
        get => _currentRuntime.Value;
        private set => _currentRuntime.Value = value;
    }

    // 批处理模式：一次性解除工具输出截断、并行/搜索并发、静默轮次限制等所有硬限制。
    // 用于老师一次交给很多任务的场景，允许 AI 完整、充分地执行。
    // 大窗口下所有阈值已经会自动放宽（见各处 HasLargeContext 分支）；
    // 本标志位是**显式**的逃生口——用户明确说"要全力跑"时优先启用。
    internal void EnableBatchMode()
    {
        // Repeated calls do nothing and fire no status event. MaxIterations is raised to at least
        // 50 and is never lowered here.
        if (_isBatchMode) return;
        _isBatchMode = true;
        // 进入批处理模式时临时把迭代轮数抬到大窗口档位，防止在跑到一半被外层循环砍掉。
        MaxIterations = Math.Max(MaxIterations, 50);
        OnToolStatus?.Invoke("📦 AI 主动启用批处理模式，已放宽工具调用限制");
    }

    internal void DisableBatchMode()
    {
        // Clearing _batchNudgeCounter makes a later batch session start its nudge count from zero.
        if (!_isBatchMode) return;
        _isBatchMode = false;
        _batchNudgeCounter = 0;
        OnToolStatus?.Invoke("📦 批处理模式已关闭，恢复默认限制");
    }

    // 工具执行事件（通知 UI 显示工具执行状态）
    public event Action<string>? OnToolStatus;

    // 任务列表更新事件（AI 规划时触发）
    public event Action<List<TodoItem>>? OnTodoUpdated;

    // 权限模式变更事件（plan/build 切换）
    public event Action<PermissionLevel>? OnPermissionLevelChanged;

    /// <summary>AI 一轮开始事件（迭代序号 + UTC ms），用于 UI 时间记录</summary>
    public event Action<int, long>? OnIterationStart;

    // 子 Agent 进度事件（pattern, sub_agent_name, status）
    public event Action<string, string, string>? OnSubAgentProgress;
    /// <summary>是否是子 Agent 模式（由父 Agent 的智能体工具设置）</summary>
    internal bool IsSubAgent => !string.IsNullOrWhiteSpace(_subAgentName);

    /// <summary>
    /// 每轮用户消息处理前重置的短期/会话级状态。
    /// 跨用户轮次保留的只有 TodoStore（任务列表）、_harvestLedger（信息源账本）、
    /// _completedStepFacts（已沉淀事实）这些"长期化"数据。
    /// </summary>
    private void ResetTurnScopedState()
    {
        // Runs at the start of every user message. Everything reset here applies to one request
        // only; tool errors and trips recorded afterwards are what RecordPitfallsToMemory reports
        // for this turn.
        _toolResultCache.InvalidateLocal();
        _wasCompressed = false;
        _wasResumed = false;
        _lastModelUsed = null;
        _emptyReplyRetried = false;
        _pendingReasoningDraft = null;
        _docxReadCount = 0;
        _docxOutlineInjected = false;

        // 本轮工具治理状态：跨用户轮次不沿用；错误记录只归属本轮产生的问题。
        _toolLastError.Clear();
        _trippedToolsThisTurn.Clear();

        // Lever 4：只读-空转连胜 —新用户请求本身就是一个进展，重新计数。
        _readOnlyIterationStreak = 0;
        _resumeCountThisTurn = 0;   // 每轮用户消息重置：允许跨主题的新请求再尝试一次会话恢复
        // The learned server cap is dropped only when the provider's saved window is now larger
        // than it. A cap at or above the provider window stays in place.
        _overflowRecoveryThisTurn = 0;
        // Lever 1：上下文上限锁要在每轮用户消息重置，避免某次误锁让整个会话永久降级。
        if (_ctxCapFromServer > 0 && (_aiProvider?.MaxContextTokens ?? 0) > _ctxCapFromServer)
            _ctxCapFromServer = 0;    // 用户保存的窗口已经比锁高 → 解锁

        // 落盘+拦截熔断的计数只统计当前这一轮；跨轮保留会让长会话后期
        // 几乎每轮都因为前面累计了几次写入动作就早早被熔断。
        _writeOpsThisTurn = 0;
        _noProgressStopInjected = false;
        _deliverableFactsInjected = false;
        _wroteDeliverableThisTurn = false;
        _readBackAfterWrite = false;
        _deliverableReadBackPrompted = false;
    }

    /// <summary>连续工具轮次过多/任务复杂 → 自动开启批处理，提升并行度与一次通过率</summary>
    private void TryAutoEnableBatchMode(int consecutiveToolTurns)
    {
        if (_isBatchMode) return;
        // 工具轮数本身已很多，或待办任务多（量大）→ 自动批处理
        if (consecutiveToolTurns < 5)
        {
            try
            {
                var sid = ChatAgentToolService.CurrentSessionId ?? "";
                if (TodoStore.Get(sid).Count >= 8) { consecutiveToolTurns = 5; }
            }
            catch { /* 忽略 */ }
        }
        if (!(consecutiveToolTurns >= 5)) return;
        EnableBatchMode();
        OnToolStatus?.Invoke("📦 检测到批量/长任务，已自动启用批处理模式（并行5→10、搜索2→8、静默轮次放宽）");
    }

    /// <summary>当前会话剩余未完成（pending/in_progress）待办数</summary>
    private int GetRemainingTodoCount()
    {
        // Anything whose status is not "completed" counts as remaining. A store failure reports 0,
        // which adds nothing to the complexity score.
        try { return TodoStore.Get(ChatAgentToolService.CurrentSessionId ?? "").Count(t => t.Status != "completed"); }
        catch { return 0; }
    }

    /// <summary>
    /// 专注焦点：把"当前该推进哪一项"钉死在下一轮 system prompt 里，
    /// 作用于轮次之间一切模型决策（迭代内循环控制改不了模型看到的内容）。
    /// 不受批处理放宽影响；同一焦点 3 轮内只注入一次，避免 prompt 累积作噪音。
    /// 无进行中的未完成待办时返回 null（不干预：计划未铺开 / 简单问答）。
    /// </summary>
    private string? BuildFocusPrompt(int currentIteration)
    {
        try
        {
            var sid = ChatAgentToolService.CurrentSessionId ?? "";
            var todos = TodoStore.Get(sid);
            if (todos.Count == 0) return null;

            var pending = todos.Where(t => t.Status != "completed").ToList();
            if (pending.Count == 0) return null;

            // 不替用户选尚未解锁的待办：优先在办且已解锁，其次任意已解锁，
            // 都没有再回退显示原 in_progress 项（保持知情而非空白）。
            var focus = pending.FirstOrDefault(t => t.Status == "in_progress"
                                                    && !TaskPlanTools.UnmetDeps(t, todos).Any())
                        ?? pending.FirstOrDefault(t => !TaskPlanTools.UnmetDeps(t, todos).Any())
                        ?? pending[0];
            // The Id is the key for deciding whether a focus repeats; the subject stands in when
            // Id is null.
            var fid = focus.Id ?? focus.Subject;
            if (fid == _lastFocusTodoId && currentIteration - _lastFocusShownIteration < 3)
                return null;   // 同一焦点刚提示过，不刷屏

            _lastFocusTodoId = fid;
            _lastFocusShownIteration = currentIteration;

            var done = todos.Count - pending.Count;
            // Integer division rounds down: 3 done out of 8 gives 37%.
            var pct = todos.Count == 0 ? 0 : done * 100 / todos.Count;
            var mark = focus.Status == "in_progress" ? "🔄" : "⬜";
            return $"\n\n> 📌 **当前焦点（待办 {done}/{todos.Count}，进度 {pct}%）**：{mark} [{fid}] {focus.Subject}\n" +
                   $"> 请**只推进这一项**，完成后用 `todo_write`(action=update 传 id+status=completed) 标记，再做下一项。不要因「确认/再想想」而反复读取同一文档或搜索同一内容。";
        }
        catch { return null; }
    }

    /// <summary>从 TodoStore 重载当前会话任务并通知 UI（统一任务栏的 todo_* 写入后刷新）</summary>
    private void RefreshTodosFromStore()
    {
        try
        {
            var sid = ChatAgentToolService.CurrentSessionId ?? "";
            _currentTodos = TodoStore.Get(sid);
            OnTodoUpdated?.Invoke(_currentTodos);
        }
        catch { }
    }

    /// <summary>可做内容核验的交付物类型（.js/.py 等"存在即核验"的文件不在其内）</summary>
    private static bool IsVerifiableFile(string path)
    {
        // Only fully qualified paths with one of the listed extensions qualify; relative paths are
        // always rejected.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) return false;
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".docx" or ".json" or ".md" or ".txt" or ".csv" or ".xml" or ".tex" or ".bib" or ".drawio";
    }

    /// <summary>从 todo_write 输入 JSON 中 diff 出新转为 completed 的条目，将其事实收集起来</summary>
    private void RecycleCompletedStepsFromTodoInput(string argumentsJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            if (!doc.RootElement.TryGetProperty("todos", out var arr) || arr.ValueKind != JsonValueKind.Array) return;

            var newlyCompleted = new List<TodoItem>();
            foreach (var el in arr.EnumerateArray())
            {
                var id = el.TryGetProperty("id", out var vid) ? vid.GetString() ?? "" : "";
                var status = el.TryGetProperty("status", out var vs) ? vs.GetString() ?? "" : "";
                if (status != "completed") continue;
                if (string.IsNullOrWhiteSpace(id)) continue;
                if (_recycledTodoIds.Contains(id)) continue;
                // 该条目可能是本次刚从 pending 转 completed 的；
                // 需要从 _currentTodos（应在调用前已刷新）里捞出来它之前的状态与主题
                var subject = _currentTodos?.FirstOrDefault(x => x.Id == id)?.Subject
                              ?? (el.TryGetProperty("subject", out var vsubj) ? vsubj.GetString() ?? "" : "");
                newlyCompleted.Add(new TodoItem { Id = id, Subject = subject });
            }

            foreach (var item in newlyCompleted)
            {
                RecycleCompletedStep(item);
                _recycledTodoIds.Add(item.Id);
            }

            // 有新完成的待办时尝试沉淀任务结论（全部完成才会真正写入记忆）
            if (newlyCompleted.Count > 0)
            {
                // The conclusion is attempted only when something new was completed;
                // SaveTaskConclusionToMemory itself decides whether all work is done.
                SaveTaskConclusionToMemory();
            }
        }
        catch { }
    }

    /// <summary>
    /// 长任务总结与记忆沉淀：当任务清单中已无待办/进行中的任务后，
    /// 自动将本次复杂任务执行的完整总结与变更结论存入长期记忆库，
    /// 避免历史冗余上下文膨胀。
    /// </summary>
    private void SaveTaskConclusionToMemory()
    {
        try
        {
            var sid = ChatAgentToolService.CurrentSessionId ?? "";
            var todos = TodoStore.Get(sid);

            if (todos.Count == 0) return;

            // 仍有 pending/in_progress 的任务时不触发记忆沉淀
            bool hasOpen = todos.Any(t => t.Status is "pending" or "in_progress");
            if (hasOpen) return;

            var completedTodos = todos.Where(t => t.Status == "completed").ToList();
            var projectName = WorkspaceService.ActiveProjectName;
            var memWriter = MemoryService.Instance.Writer;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("## 任务完成结论（变更史）");

            foreach (var todo in completedTodos)
            {
                sb.AppendLine($"- ✅ {Truncate(todo.Subject, 80)}");
            }

            if (_completedStepFacts.Count > 0)
            {
                sb.AppendLine($"### 已沉淀事实");
                // At most the 10 most recent facts go into the episode.
                foreach (var fact in _completedStepFacts.TakeLast(10))
                {
                    sb.AppendLine($"- {fact}");
                }
            }

            var lastUserMsg = _messages.LastOrDefault(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content));
            if (lastUserMsg?.Content != null)
            {
                sb.AppendLine($"### 本次任务\n{Truncate(lastUserMsg.Content.Trim(), 200)}");
            }

            memWriter.Episode("task-conclusion", "任务结论", sb.ToString(), projectName, sid, importance: 7, "task");

            // ===== 难任务攻克策略沉淀：仅当完成的待办不少于 2 项时，
            // 额外把「可复用做法」沉淀为 skill，便于下次类似任务直接套用。
            if (completedTodos.Count >= 2)
            {
                var pb = new System.Text.StringBuilder();
                pb.AppendLine("## 任务执行经验（可复用做法）");
                pb.AppendLine($"**适用场景**: {Truncate(lastUserMsg?.Content?.Trim() ?? "", 120)}");
                pb.AppendLine("**执行步骤**:");
                int stepNo = 1;
                foreach (var todo in completedTodos)
                    pb.AppendLine($"{stepNo++}. {Truncate(todo.Subject, 80)}");

                // 信息源（查了什么资料）——来自统一账本，跨压缩完整；
                // 已完成的待办 Subject 通常已含出处，账本兜底补充原始工具调用。
                var sourceSummary = _harvestLedger.BuildSummary();
                if (!string.IsNullOrWhiteSpace(sourceSummary))
                {
                    pb.AppendLine("**关键结论/信息源**:");
                    pb.AppendLine(Truncate(sourceSummary, 600));
                }

                memWriter.Skill(
                    "playbook-" + MemoryHash.ContentHash(lastUserMsg?.Content ?? sid).Substring(0, 8),
                    pb.ToString(),
                    projectName,
                    type: "lesson",
                    importance: 6,
                    source: "task");
                OnToolStatus?.Invoke("🧠 复杂任务已完成，经验已沉淀为可复用做法");
            }
            else
            {
                OnToolStatus?.Invoke("🧠 复杂任务已全部完成，变更结论已存入长期记忆");
            }
        }
        catch (Exception)
        {
        }
    }

    // =====================================================================
    // 工具错误 → 踩坑教训沉淀（仅记"为什么不好/不要这样做"，不记"怎么做好"）
    // =====================================================================

    /// <summary>取工具错误输出中第一条有意义的行作为简短摘要。</summary>
    private static string SummarizeToolError(string output)
    {
        // Uses the first trimmed line with at least 6 characters, or the whole output when none
        // qualifies, cut to 120 characters. For example, "Error\n  File not found: a.docx" gives
        // "File not found: a.docx".
        if (string.IsNullOrWhiteSpace(output)) return "";
        var firstMeaningful = output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .FirstOrDefault(l => l.Length >= 6);
        return Truncate(firstMeaningful ?? output, 120);
    }

    /// <summary>
    /// 把本轮工具失败沉淀为反向教训写入记忆。
    /// 「怎么做好」由 playbook 记录，这里只记准确的失败与改进方向。
    /// </summary>
    private void RecordPitfallsToMemory()
    {
        try
        {
            // Writes only when at least one tool tripped this turn, or when two or more different
            // tools failed. A single failure from one tool that did not trip is not recorded.
            if (_toolLastError.Count == 0) return;
            // 单次瞬时错误但任务仍然成功时不沉淀，只记录"熔断"或"重复失败"的工具，避免噪声
            if (_trippedToolsThisTurn.Count == 0 && _toolLastError.Count < 2) return;

            var projectName = WorkspaceService.ActiveProjectName;
            var lastUserMsg = _messages.LastOrDefault(m => m.Role == "user" && !string.IsNullOrWhiteSpace(m.Content));

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("## 踩坑教训（应避免）");
            if (lastUserMsg?.Content != null)
                sb.AppendLine("**场景**: " + Truncate(lastUserMsg.Content.Trim(), 120));
            foreach (var kv in _toolLastError)
            {
                var trippedNote = _trippedToolsThisTurn.Contains(kv.Key) ? "（已熔断，优先改用替代方案）" : "";
                sb.AppendLine($"- 工具 `{kv.Key}` 失败{trippedNote}：{kv.Value}");
            }

            // The id hashes the sorted names of the failing tools plus the last user message. The
            // same failing tool set under the same request therefore gets the same id, whatever
            // order the errors happened in.
            var id = "pitfall-" + MemoryHash
                .ContentHash(string.Join("|", _toolLastError.Keys.OrderBy(x => x)) + (lastUserMsg?.Content))
                .Substring(0, 8);
            MemoryService.Instance.Writer.Skill(id, sb.ToString(), projectName,
                type: "lesson", importance: 7, source: "pitfall");
            OnToolStatus?.Invoke("⚠️ 已沉淀本轮踩坑教训，供后续复用");
        }
        catch (Exception)
        {
        }
    }
}
