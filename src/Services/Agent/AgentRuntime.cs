/*
 * Keeps the agent runtime's per-turn flags and limits, and shares tool signals between sub-agents
 * through the blackboard. It records facts taken from listing tools, shortens or spills long tool
 * output, and builds fallback reply text and short write-operation labels. Its main job is
 * compacting the message history. CompactNowAsync, CompactContextAsync and AutoContinueAsync all
 * go through CompactCoreAsync. That method first tries a summary that
 * MaybeStartBackgroundCompaction prepared earlier on a cloned snapshot and that TryApplyPrepared
 * checks again, then the summary compactor, then the rule compactor. The steps share _messages and
 * the one-shot flags _compactionIneffective and _backgroundCompactionStarted.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Compaction;

namespace AcademicPaperAssistant.Services.Agent;

public partial class AgentRuntime
{
    /// <summary>本轮已发生过压缩(用于禁用会破坏已采用压缩缓存骨架的局部裁剪)。</summary>
    private bool _compactedThisTurn;
    /// <summary>压缩后是否已发过缓存探测轮(压缩后 1 次禁用工具看 api_cached_tokens)。</summary>
    private bool _cacheProbeAfterCompactionSent;
    /// <summary>本轮是否已触发过 background 预压缩(单次)。</summary>
    private bool _backgroundCompactionStarted;
    /// <summary>窗口已小到即便极限压缩也无法容纳:停止重试一次压缩,避免最终摘要阶段再跑一轮无用摘要请求。</summary>
    private bool _compactionIneffective;

    private readonly IAiProvider _aiProvider;
    private readonly List<ToolDefinition> _tools;
    /// <summary>动态工具池(工具策略引擎):完整工具列表存档。</summary>
    private readonly List<ToolDefinition> _fullToolList;
    private readonly Func<string, string, CancellationToken, Task<string>> _toolExecutor;
    private readonly List<AiMessage> _messages;
    private readonly PermissionPolicy _permissionPolicy;
    private readonly HookRunner _hookRunner;
    private readonly UsageTracker _usageTracker;
    private readonly ProviderRouter _router;
    private readonly TurnJournal _journal;
    private readonly AgentTurnRunner _turnRunner;
    private HashSet<string>? _activeAllowedTools;
    private bool _resumeMode;
    private string? _proTriggerReason;

    /// <summary>step-recycle 触发所需的最近工具调用轨迹窗口。</summary>
    private const int StepRecycleScanWindow = 14;
    /// <summary>累计工具产物超过该阈值才允许回收（避免短对话被回收）。</summary>
    private const int StepRecycleMinOutputChars = 2000;
    /// <summary>本轮是否已发过「预算耗尽」收尾指示（防循环）。</summary>
    private bool _budgetStopIssued;
    /// <summary>压缩时尽量保留的最近消息条数 + 1（含本次用户消息）。</summary>
    private const int PreserveRecentMessages = 6;
    /// <summary>默认 8K（约），探测窗口与 GetModelContextLimit 一致，避免 Qwen/GPT 4K 模型上误压。</summary>
    private const int UnknownContextTokens = 8192;
    /// <summary>幂等：构造时已打印提示，不重复触发。</summary>
    private bool _smallContextNotified;
    /// <summary>已注入方案 A 建议（防重复）。</summary>
    private bool _planSuggestedInjected;
    /// <summary>docx 类工具读取次数计数（用于大文档降级通知）。</summary>
    private int _docxReadCount;
    /// <summary>已发过「全局大纲可用」注入标记（防重复）。</summary>
    private bool _docxOutlineInjected;
    private const int DocxReadOutlineThreshold = 6;
    /// <summary>≥128K 模型预算地板：避免短旧窗口派生的 token 预算拖死小上下文外的大窗口模型。</summary>
    private const int LargeContextFloor = 128000;
    /// <summary>单轮自动续接次数封顶，防"续接→再溢出→再续接"死循环。</summary>
    private const int MaxResumePerTurn = 3;
    /// <summary>本轮已自动续接次数。</summary>
    private int _resumeCountThisTurn;

    /// <summary>本轮已做的溢出压缩重试次数（防无限重试）。</summary>
    private int _overflowRecoveryThisTurn;
    /// <summary>从错误消息解析出的上下文上限（0=未解析）。</summary>
    private int _ctxCapFromServer;
    /// <summary>预留给系统提示/策略头部的 token 余量（防止压缩后仍超量）。</summary>
    private const int PromptSafetyMargin = 512;
    /// <summary>只读探索轮次计数（用于无进展停止判定）。</summary>
    private int _readOnlyIterationStreak;
    /// <summary>写入操作计数器（页面操作/文件写入/导出）。</summary>
    private int _writeOpsThisTurn;
    /// <summary>已发过"停止重复探索"注入（防重复）。</summary>
    private bool _noProgressStopInjected;
    /// <summary>只读轮阈值：连续 N 轮只读且无写入时触发停止。</summary>
    private const int NoProgressIterationThreshold = 3;
    /// <summary>已发过"事实兜底"注入（防重复）。</summary>
    private bool _deliverableFactsInjected;
    /// <summary>本轮是否创建过需要交付的文件（是否触发交付兜底）。</summary>
    private bool _wroteDeliverableThisTurn;
    /// <summary>本轮已发生写入后，是否已读回核验（read-back gate）。</summary>
    private bool _readBackAfterWrite;
    /// <summary>已发过“读回核验”提示（防重复）。</summary>
    private bool _deliverableReadBackPrompted;
    /// <summary>是否处于可见工具批量模式（倒序）—— 不返回摘要，只有崩溃/退出时才触发处理完成弹窗。</summary>
    private bool _isBatchMode;
    private int _batchNudgeCounter;
    private const int BatchNudgeInterval = 8;
    /// <summary>
    /// Passed to both foreground compactors in CompactCoreAsync. The background task in
    /// MaybeStartBackgroundCompaction uses CancellationToken.None instead, so cancelling this token
    /// does not stop a compaction that has already started.
    /// </summary>
    private CancellationToken _ct;
    /// <summary>单轮工具失败再注入（500 容忍：禁止过程摘要进入主 agent 上下文）。</summary>
    private string? _pendingInnerToolFail;
    /// <summary>
    /// Set to true at the start of every CompactCoreAsync call, even when that call is skipped
    /// because of the fixed prompt.
    /// </summary>
    private bool _wasCompressed;
    /// <summary>
    /// Set only when CompactCoreAsync runs with isResume true, which AutoContinueAsync passes on
    /// the overflow path.
    /// </summary>
    private bool _wasResumed;
    private string? _lastModelUsed;
    /// <summary>下一轮是否启用深度思考。</summary>
    private bool _nextTurnDeepThink;
    /// <summary>连续思考指示（控制台 /think 或用户消息关键词）转发次数。
    /// 防「请好好思考」这类前言被误判后整轮强制 thinking 直到空输出。</summary>
    private int _thinkIdleTurns;
    /// <summary>空回复回收（EmptyReply）本轮已发生（禁止把旧 tools 续接状态带入新 turn）。</summary>
    private bool _emptyReplyRetried;
    /// <summary>暂存的「可见推理」草稿（ReasoningContent）。若本轮只有 tool_calls 而无 content，
    /// 则用它构造一句 content（合入工具执行日志而非独立块），再视为「有可见内容」。</summary>
    private string? _pendingReasoningDraft;
    /// <summary>强制工具调用标志（因意图判定：暂强制搜索工具）。
    /// 由 AgentLoop 设置，AgentRuntime 在每轮请求时强制 tool_choice = default（必须用 tool）。
    /// 下一轮开始后由调用方重置（因意图调用通常只需一次强制）。</summary>
    internal bool ForceToolChoice = false;
    /// <summary>上次触发 focus 提示时对应的 todo ID（防重复出现）。</summary>
    private string? _lastFocusTodoId;
    /// <summary>上次 focus 注入的 iteration，用于防止同一 todo 连续两轮输出。</summary>
    private int _lastFocusShownIteration = -1;
    /// <summary>本次自动 Pro 升级由哪个工具引起（通用元组，不预设工具形状）。</summary>
    private string? _proTriggerTool;

    /// <summary>
    /// 设置当前 sub-agent 身份，每轮推理前由 SubAgentRunner 调用。
    /// 主 agent 保持默认 ""（用户级 blackboard 可写 shared namespace）。
    /// </summary>
    public void SetSubAgentIdentity(string name, string[]? blackboardTopics = null)
    {
        _subAgentName = name;
        // The old topics are cleared before the new ones are added, so nothing carries over from a
        // previous identity. A null array leaves the list empty, and GetBlackboardContext then
        // returns an empty string.
        _blackboardTopics.Clear();
        if (blackboardTopics != null) _blackboardTopics.AddRange(blackboardTopics);
    }

    // ---- Blackboard 助手方法：per-session/iteration 共享协作 ----

    /// <summary>
    /// 写入黑板条目，供其他 sub-agent（同一 session 内）通过 GetRecent 读取。
    /// 主 agent（_subAgentName 为空）不写入。
    /// </summary>
    private void PublishToBlackboard(string topic, string content,
        BlackboardEntryType entryType = BlackboardEntryType.Finding)
    {
        // An empty or whitespace name publishes nothing. A failure from Publish is caught and only
        // written to debug output, so it cannot end the turn.
        if (string.IsNullOrWhiteSpace(_subAgentName)) return;
        try
        {
            BlackboardService.Instance.Publish(topic, content, _subAgentName, entryType);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[AgentRuntime.PublishToBlackboard] " + ex.Message); }
    }

    /// <summary>
    /// 获取订阅的 blackboard topics 上下文，用于 sub-agent 迭代开始时注入。
    /// 回答"其他 sub-agent 发现了什么"。
    /// </summary>
    private string GetBlackboardContext()
    {
        // With no subscribed topics, the service is not called at all and the injected context is
        // empty.
        if (_blackboardTopics.Count == 0) return "";
        try
        {
            // The topics are passed as an array with maxPerTopic set to 5. An exception from the
            // service is logged, and an empty string is returned.
            return BlackboardService.Instance.GetCollaborationContext(
                _blackboardTopics.ToArray(), maxPerTopic: 5);
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[AgentRuntime.GetBlackboardContext] " + ex.Message); return ""; }
    }

    /// <summary>
    /// 根据工具调用结果类型，自动将关键信号（搜索结果、文件变更）写入 shared blackboard。
    /// 供后续 sub-agent 读取共享上下文使用。
    /// </summary>
    private void PublishToolResultToBlackboard(string toolName, string output, string input)
    {
        try
        {
            if (toolName == "web_search" || toolName == "web_fetch" ||
                toolName == "search_kb" || toolName == "search_content")
            {
                // Search-type output is cut to its first 200 characters plus "...". For example, a
                // 350-character result is published as 203 characters.
                string summary = output.Length > 200 ? output[..200] + "..." : output;
                BlackboardService.Instance.Publish(
                    "search_results", summary, _subAgentName, BlackboardEntryType.Finding);
            }
            else if (toolName == "fs_write" || toolName == "fs_edit" || toolName == "fs_section")
            {
                try
                {
                    // The tool input is read as JSON, and "filepath" is preferred over "path". Bad
                    // JSON, or a value that is not a string, is caught by the inner catch, and
                    // nothing is published.
                    using var doc = JsonDocument.Parse(input);
                    var filePath = doc.RootElement.TryGetProperty("filepath", out var fp) ? fp.GetString()
                                 : doc.RootElement.TryGetProperty("path", out var pp) ? pp.GetString() : null;
                    if (!string.IsNullOrWhiteSpace(filePath))
                    {
                        BlackboardService.Instance.Publish(
                            "files_created", filePath, _subAgentName, BlackboardEntryType.Finding);
                    }
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>代码级自动追踪：从工具调用中自动提取并记录关键事实，无需模型自觉写文本。
    /// 只处理确定性的信号——目录列表、文件列表等——模型不再需要"记笔记"。</summary>
    private static void AutoTrackFactFromTool(string toolName, string toolInput, string toolOutput, bool isError)
    {
        // A failed call or blank output records no fact.
        if (isError || string.IsNullOrWhiteSpace(toolOutput)) return;

        try
        {
            if (toolName == "fs_ls")
            {
                // 检测目录结构
                var lines = toolOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                // A line counts as a file if it starts with "###" or has " (" followed by a size
                // suffix such as "KB)". A line starting with "### 目录" therefore matches both this
                // count and the directory count.
                var fileCount = lines.Count(l => l.TrimStart().StartsWith("###") || (l.Contains(" (") && (l.Contains("KB)") || l.Contains("MB)") || l.Contains("B)"))));
                var dirCount = lines.Count(l => l.TrimStart().StartsWith("### 目录"));
                if (fileCount > 0 || dirCount > 0)
                {
                    // The "path" value from the JSON input labels the fact. When it is missing,
                    // the label falls back to "工作区".
                    var parentDir = ExtractPathFromToolInput(toolInput, "path");
                    ConversationHandoffService.TrackFact($"fs_ls({parentDir ?? "工作区"}) → {dirCount}个目录, {fileCount}个文件（禁止重复列出）");
                }
            }
            else if (toolName == "fs_glob")
            {
                // Every non-empty line that contains a dot and does not start with '#' counts as a
                // match. Zero matches records nothing.
                var matchCount = toolOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                    .Count(l => l.Contains('.') && !l.StartsWith("#"));
                if (matchCount > 0) ConversationHandoffService.TrackFact($"fs_glob → 匹配到 {matchCount} 个文件（禁止重复搜索）");
            }
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[AgentRuntime.AutoTrackFactFromTool] " + ex.Message); }
    }

    /// <summary>
    /// Returns the string value of the key. Malformed JSON, or a value that is not a string
    /// (GetString throws on it), is logged, and null is returned.
    /// </summary>
    private static string? ExtractPathFromToolInput(string jsonInput, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonInput);
            if (doc.RootElement.TryGetProperty(key, out var val))
                return val.GetString();
        }
        catch (Exception ex) { System.Diagnostics.Debug.WriteLine("[AgentRuntime.ExtractPathFromToolInput] " + ex.Message); }
        return null;
    }

    /// <summary>
    /// 工具输出截断：优先落盘后把磁盘路径送给模型（spill_read 回读）；
    /// 落盘失败时退回头+尾截断。可避免超长输出挤满上下文。
    /// 返回 (bool Truncated) 由调用方标记为 IsError。
    /// </summary>
    private (string output, bool truncated) TruncateToolOutput(string toolName, string output)
    {
        // spill_read 必须原样返回，否则自己读落盘文件会被再次段落化→死循环。
        if (toolName == "spill_read") return (output, false);
        // 短的文档类工具输出无需截断，完整保留供段落寻址。
        if (toolName == "fs_read" && output.Length <= 20000) return (output, false);
        // 优先落盘：把完整输出写到磁盘，模型只拿路径；需要时用 spill_read 回读分页。
        if (ToolResultSpill.TrySpill(toolName, output, ChatAgentToolService.CurrentSessionId, out var pointer))
            return (pointer, true);
        // 落盘失败时退回头+尾截断（保留原行为）。
        var maxChars = toolName switch
        {
            "fs_read" => 20000,
            "fs_grep" or "fs_glob" or "web_fetch" or "web_search" or "search" => 6000,
            "search_kb" or "get_item" or "project_list" or "fs_versions" => 5000,
            "get_structure" or "get_paragraph" or "find_in_table" or "get_table_content" or "list_images"
                => 8000,
            "get_comments" or "list_operations" or "extract_formulas" => 5000,
            "list_versions" or "diff_versions" or "get_revisions" => 5000,
            _ => toolName.StartsWith("scholar_") ? 6000
                : int.MaxValue,
        };
        // Reached only when spilling to disk fails. Tools that are not listed get int.MaxValue and
        // are never cut. Both the disk pointer and cut text come back with truncated set to true.
        if (output.Length <= maxChars) return (output, false);

        // 头尾截断：保留文档开头 + 末尾，中间用摘要标记替代
        if (maxChars <= 4000)
        {
            var head = output[..Math.Min(maxChars, output.Length)];
            var tailLen = Math.Min(500, output.Length - maxChars);
            var tail = tailLen > 0 ? output[^tailLen..] : "";
            var omitted = output.Length - maxChars - tailLen;
            return ($"{head}\n\n... [... 省略 {omitted:N0} 字符 ...]\n\n...\n{tail}", true);
        }
        else
        {
            // For example, a 10,000-character web_search result with a 6000 limit keeps its first
            // 6000 characters, and the marker reports 4,000 omitted. The digits are grouped in the
            // current culture's format.
            var omitted = output.Length - maxChars;
            return (output[..maxChars] + $"\n\n[... 省略 {omitted:N0} 字符 ...]", true);
        }
    }

    /// <summary>
    /// 在重试都失败后，从 reasoning_content 中提取思考的核心结论，
    /// 生成一个有意义的兜底回复，而不是显示机械文本。
    /// </summary>
    private static string GenerateFallbackFromReasoning(string reasoning)
    {
        // 提取推理中最有价值的结论——取末尾几段
        var lines = reasoning.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 10 && !l.StartsWith("#") && !l.StartsWith("```"))
            .ToArray();
        // Only trimmed lines longer than 10 characters are kept, and headings and code fences are
        // dropped. If none remain, the fixed "ask again" text is returned.
        if (lines.Length == 0)
            return "（思考已结束但未生成回复，请重新描述您的问题。）";
        // 取最后 3 条有意义的结论行
        var tail = string.Join("；", lines.TakeLast(3).Select(l => l.Length > 150 ? l[..150] + "…" : l));
        return "（思考过程已完成，核心判断：" + tail + "。如需更详细的回答，请告诉我继续。）";
    }

    /// <summary>
    /// Treats blank content, and both texts produced by GenerateFallbackFromReasoning, as an empty
    /// reply. This stops a fallback from being counted as a real answer.
    /// </summary>
    private static bool IsEmptyReplyFallback(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
            return true;
        return content.StartsWith("抱歉，未能生成回复")
            || content.StartsWith("（思考过程已完成")
            || content.StartsWith("（思考已结束但未生成回复")
            || content.Contains("思考未产出结果");
    }

    /// <summary>
    /// The content is trimmed, and a markdown block asking the user to send "继续" is appended. A
    /// non-blank reason is added in full-width parentheses.
    /// </summary>
    private static string AppendInterruptedContinueHint(string content, string reason)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("---");
        sb.AppendLine("> ⏳ **本轮未能生成有效回复**" + (string.IsNullOrWhiteSpace(reason) ? "" : "（" + reason + "）"));
        sb.AppendLine("> 可能是模型长时间深入思考而未返回结果，或运行被中断。");
        sb.AppendLine("> 我已保留本次思考过程。请发送 **「继续」** 让我接着推进，无需从头再来。");
        sb.AppendLine("> 提示：直接回复「继续」即可基于上次的思路续写；也可补充新要求后继续。");
        return content.Trim() + "\n" + sb.ToString();
    }

    /// <summary>
    /// 从 fs_edit/docx_edit 工具调用的 JSON 中提取操作类型（operation）。
    /// 返回类似 "docx_edit find_replace" 的描述，用于在内层模型失败时注入给主模型，
    /// 让主模型知道具体是哪个操作失败了。
    /// </summary>
    private static string? ExtractWriteOpDetail(string? toolInput)
    {
        // Blank input returns null without parsing.
        if (string.IsNullOrWhiteSpace(toolInput)) return null;
        try
        {
            using var doc = JsonDocument.Parse(toolInput);
            var root = doc.RootElement;
            string? toolName = null;
            string? operation = null;
            JsonElement lookup = root;

            // 包装格式 {"name":"docx_edit","arguments":"{...}"}：直接 lookup 会找不到
            // name，必须先解出 arguments 内层 JSON 再取 name/operation/定位参数。
            if (root.TryGetProperty("arguments", out var argsEl) && argsEl.ValueKind == JsonValueKind.String)
            {
                // Handles the wrapped form, where "arguments" is itself a JSON string. A null
                // string parses as an empty object.
                using var inner = JsonDocument.Parse(argsEl.GetString() ?? "{}");
                var innerRoot = inner.RootElement;
                if (innerRoot.TryGetProperty("name", out var n2) && n2.ValueKind == JsonValueKind.String)
                    toolName = n2.GetString();
                if (innerRoot.TryGetProperty("operation", out var op2) && op2.ValueKind == JsonValueKind.String)
                    operation = op2.GetString();
                // Clone is needed here. The inner document is disposed when this block ends, but
                // lookup is still read further down.
                lookup = innerRoot.Clone();
            }
            else
            {
                // Flat form: name and operation are read straight from the root, which also serves
                // as lookup.
                if (root.TryGetProperty("name", out var n1) && n1.ValueKind == JsonValueKind.String)
                    toolName = n1.GetString();
                if (root.TryGetProperty("operation", out var op1) && op1.ValueKind == JsonValueKind.String)
                    operation = op1.GetString();
            }

            // Only docx_edit and batch_numbering get a label. Every other tool returns null.
            if (toolName != "docx_edit" && toolName != "batch_numbering") return null;
            // Without an operation, the label is just the tool name.
            if (string.IsNullOrEmpty(operation)) return toolName;

            var parts = new List<string> { operation };
            // 提取定位参数（find_text/find/pattern/indices/para_index 等）
            foreach (var key in new[] { "find_text", "find", "pattern", "indices", "para_index" })
            {
                // String locators are cut to 36 characters and quoted, while numbers and booleans
                // are written raw. For example,
                // {"name":"docx_edit","operation":"find_replace","find_text":"abc"} gives
                // docx_edit find_replace find_text="abc".
                if (lookup.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var s = v.GetString() ?? "";
                    if (s.Length > 0) parts.Add($"{key}=\"{Truncate(s, 36)}\"");
                }
                else if (lookup.TryGetProperty(key, out var nv) && nv.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    parts.Add($"{key}={nv}");
            }
            // indices 数组摘要（前几个序号）
            if (lookup.TryGetProperty("indices", out var idxEl) && idxEl.ValueKind == JsonValueKind.Array)
            {
                // An indices array lists its first 10 entries, plus "…" when there are more. A
                // number that is not an Int32 makes GetInt32 throw, and the outer catch then
                // returns null for the whole label.
                var nums = idxEl.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number ? e.GetInt32().ToString() : e.ToString()).ToList();
                if (nums.Count > 0) parts.Add($"indices=[{string.Join(",", nums.Take(10))}{(nums.Count > 10 ? "…" : "")}]");
            }
            return $"{toolName} " + string.Join(" ", parts);
        }
        catch { return null; }
    }

    /// <summary>
    /// The appended "…" means a cut result is maxLen + 1 characters long.
    /// </summary>
    private static string Truncate(string s, int maxLen) => s.Length > maxLen ? s[..maxLen] + "…" : s;

    /// <summary>生成待办进度摘要。</summary>
    private string BuildTodoProgressSummary()
    {
        try
        {
            // A null session id is looked up as an empty string. Any exception yields an empty
            // summary.
            var todos = AcademicPaperAssistant.Services.Agent.Tools.TodoStore.Get(ChatAgentToolService.CurrentSessionId ?? "");
            if (todos.Count == 0) return "";
            var completed = todos.Count(t => t.Status == "completed");
            var active = todos.Where(t => t.Status is "in_progress" or "pending").ToList();
            var sb = new System.Text.StringBuilder();
            // The header shows completed out of total. For example, 3 of 8 done gives "3/8".
            sb.AppendLine($"## 待办进度（{completed}/{todos.Count} 已完成）");
            // At most 3 in-progress items and at most 10 pending items are listed, with subjects
            // cut to 60 characters.
            foreach (var t in todos.Where(t => t.Status == "in_progress").Take(3))
                sb.AppendLine($"- 🔄 [{t.Id}] {Truncate(t.Subject, 60)}（执行中）");
            foreach (var t in todos.Where(t => t.Status == "pending").Take(10))
                sb.AppendLine($"- ⬜ [{t.Id}] {Truncate(t.Subject, 60)}");
            // The overflow line counts in-progress and pending items together, minus 10.
            if (active.Count > 10) sb.AppendLine($"- ... 还有 {active.Count - 10} 项待办");
            return sb.ToString();
        }
        catch { return ""; }
    }

    /// <summary>
    /// Uses the "manual" trigger, which skips the fixed-prefix check in CompactCoreAsync entirely.
    /// </summary>
    public async Task<CompactionResult> CompactNowAsync()
    {
        var res = await CompactCoreAsync("manual", isResume: false).ConfigureAwait(false);
        // An applied result with no summary text is filled from LastCompactSummary before it is
        // returned.
        if (res.Applied && string.IsNullOrWhiteSpace(res.Summary))
            res.Summary = LastCompactSummary;
        return res;
    }

    private async Task<CompactionResult> CompactCoreAsync(string trigger, bool isResume)
    {
        _wasCompressed = true;
        if (isResume) _wasResumed = true;
        var sid = ChatAgentToolService.CurrentSessionId ?? "";

        // 固定前缀（系统提示+工具）超过阈值 90% 则压缩没有意义，
        // 只提示一次用户调高阈值。
        // 溢出恢复(overflow)不做阈值判断，仅在已判定压缩无效时跳过。
        var threshold = EffectiveCompactTokenThreshold;
        var fixedTokens = EstimateFixedPrefixTokens();
        // A non-manual call is skipped if compaction is already marked ineffective, or if it is
        // not an overflow, the threshold is positive, and the fixed prefix reaches 90% of it. For
        // example, with threshold 10000 and fixed 9200, a "pressure" call is skipped, but an
        // "overflow" call still runs.
        if (trigger != "manual" && (_compactionIneffective ||
            (trigger != "overflow" && threshold > 0 && fixedTokens >= threshold * 0.9)))
        {
            // The user notice and the journal entry are written only the first time. Once the flag
            // is set, every later non-manual call in the turn returns at once.
            if (!_compactionIneffective)
            {
                _compactionIneffective = true;
                OnToolStatus?.Invoke(
                    $"⚠️ 固定提示+工具约 {fixedTokens} tokens，已接近压缩阈值 {threshold}，压缩无法腾出空间；" +
                    "请提高 CompactionThresholdTokens 或减少工具/提示。");
                _journal.Append(sid, 0, 0, "compaction_skipped_fixed_prompt", new { fixedTokens, threshold, trigger });
            }
            // The skip result reports the fixed-prefix estimate as both the before and after token
            // count.
            return new CompactionResult
            {
                SessionId = sid, Trigger = trigger,
                Provider = "none", Applied = false,
                Status = "skipped_fixed_prompt", TokensBefore = fixedTokens, TokensAfter = fixedTokens
            };
        }

        // 1) background 预压缩命中缓存 → 瞬切（秒级替换）
        if (!string.IsNullOrWhiteSpace(sid))
        {
            // 渐进等待：若后台预压缩仍在跑，给一点时间
            var prepared = await CompactionCache.TakeAsync(sid, TimeSpan.FromSeconds(8)).ConfigureAwait(false);
            // TakeAsync waits up to 8 seconds for a background job that is still running. A null
            // result, or one that TryApplyPrepared rejects, falls through to the next stage.
            if (prepared != null)
            {
                var applied = TryApplyPrepared(prepared);
                if (applied != null) return applied;
            }
        }

        // 2) Summary 阶段（仅当配置开启 + 有压缩专用 AI 调用时）
        var baseReq = BuildCompactionRequest(trigger, isResume, cloneSnapshot: null, fromCurrent: true);
        // The summary stage needs the setting switched on and an AI call present in the request.
        if (CompactionSettings.SummaryEnabled && baseReq.AiCall != null)
        {
            try
            {
                var summaryRes = await _summaryCompactor.CompactAsync(baseReq, _ct).ConfigureAwait(false);
                // A result that was not applied is not passed on, so the messages stay unchanged
                // for the rule stage.
                if (summaryRes.Applied)
                {
                    ApplyCompactionResult(summaryRes);
                    return summaryRes;
                }
                // 未生效：直接落到规则线
            }
            catch (Exception ex)
            {
                // A summary failure is only logged, and control falls through to the rule stage.
                System.Diagnostics.Debug.WriteLine("[AgentRuntime.CompactCoreAsync] " + ex.Message);
            }
        }

        // 3) 规则线：先做一次工具输出裁剪，再压缩
        ApplyToolPruning(PreserveRecentMessages, true);
        // The request is built again after pruning, so the rule compactor sees the pruned messages
        // rather than the state captured in baseReq.
        var ruleReq = BuildCompactionRequest(trigger, isResume, cloneSnapshot: null, fromCurrent: true);
        var ruleRes = await _ruleCompactor.CompactAsync(ruleReq, _ct).ConfigureAwait(false);
        // The rule result is passed to ApplyCompactionResult whatever its Applied flag is.
        ApplyCompactionResult(ruleRes);
        return ruleRes;
    }

    /// <summary>
    /// Compaction under context pressure, with no resume marking.
    /// </summary>
    private async Task<CompactionResult> CompactContextAsync() => await CompactCoreAsync("pressure", isResume: false).ConfigureAwait(false);
    /// <summary>
    /// Overflow recovery marks the turn as resumed and discards the result. The "overflow" trigger
    /// avoids only the 90% check, not the ineffective flag.
    /// </summary>
    private async Task AutoContinueAsync() => await CompactCoreAsync("overflow", isResume: true).ConfigureAwait(false);

    /// <summary>system prompt + 工具定义的大致 token 数（压不掉的固定开销）。
    /// 已注入的压缩 summary 不计入固定开销。
    /// </summary>
    private int EstimateFixedPrefixTokens()
    {
        // Summary messages are excluded, so an injected checkpoint does not count as fixed cost.
        var sys = _messages.Where(m => m.Role == "system" && !CompactionMessageFilter.IsSummary(m)).ToList();
        // Uses the tools for the current request when there are any, and the full tool list
        // otherwise.
        var tools = _requestTools.Count > 0 ? _requestTools : _tools;
        return ContextTokenEstimator.EstimateMessages(sys) + ContextTokenEstimator.EstimateTools(tools);
    }

    /// <summary>
    /// background 预压缩：上下文达阈值 60% 时触发一次（每轮仅一次）。
    /// 后台 Task 对当前消息快照做 summary；前台命中后瞬切。
    /// 固定前缀（系统提示+工具）超阈值 90% 时跳过 —— 此时压缩无法腾出空间。
    /// </summary>
    private void MaybeStartBackgroundCompaction(int estimatedCtx)
    {
        // Runs at most once per turn, and never after compaction has been judged ineffective.
        if (_backgroundCompactionStarted || _compactionIneffective) return;
        var threshold = EffectiveCompactTokenThreshold;
        // Starts only in the window from 60% up to, but not including, the threshold. For example,
        // with threshold 10000 it runs for estimates from 6000 to 9999.
        if (threshold <= 0 || estimatedCtx < threshold * 0.6 || estimatedCtx >= threshold) return;
        if (EstimateFixedPrefixTokens() >= threshold * 0.9) return;
        var sid = ChatAgentToolService.CurrentSessionId ?? "";
        // Needs a session id and at least 10 messages.
        if (string.IsNullOrWhiteSpace(sid) || _messages.Count < 10) return;
        // Skips if the cache already has a job running for this session.
        if (CompactionCache.IsBusy(sid)) return;

        // The flag is set before the task is launched, so a second call in the same turn returns
        // early.
        _backgroundCompactionStarted = true;
        // The summary works on a clone, so foreground edits to _messages do not affect it. The
        // clone is also what the prefix hash is taken from.
        var snapshot = ToolResultPruner.CloneAll(_messages);
        var request = BuildCompactionRequest("background", false, snapshot, fromCurrent: false);
        // RunContinuationsAsynchronously stops waiters in CompactionCache from running inline
        // inside TrySetResult on the background thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CompactionCache.MarkRunning(sid, completion.Task);
        // Fire-and-forget: completion is signalled only through the TaskCompletionSource in the
        // finally block, which runs on success, early return or failure.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await _summaryCompactor.CompactAsync(request, CancellationToken.None).ConfigureAwait(false);
                if (!result.Applied) return;
                // ShadowedEnd is the index of the last message covered, so adding 1 gives the
                // prefix length. For example, 17 gives 18 messages.
                var shadowedCount = result.ShadowedEnd + 1; // 前缀消息数
                if (shadowedCount <= 0) return;
                // The hash covers the same prefix of the snapshot, so TryApplyPrepared can detect
                // a foreground prefix that has changed since.
                CompactionCache.Store(new PreparedCompaction
                {
                    SessionId = sid,
                    Summary = result.Summary,
                    ShadowedCount = shadowedCount,
                    PrefixHash = CompactionCache.HashPrefix(snapshot, shadowedCount),
                    TokensBefore = result.TokensBefore,
                    TokensAfter = result.TokensAfter,
                    CreatedAt = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Background failures are only logged. No prepared entry is stored, and the
                // foreground falls back to its own stages.
                System.Diagnostics.Debug.WriteLine("[AgentRuntime.MaybeStartBackgroundCompaction] " + ex.Message);
            }
            finally { completion.TrySetResult(); }
        });
    }

    /// <summary>
    /// 尝试把后台预压缩的结果瞬切到当前会话：前缀哈希须一致（校验前缀未被改写），
    /// 且 summary 路径的结果不劣于现状（替换后总估算仍小于替换前）。
    /// </summary>
    private CompactionResult? TryApplyPrepared(PreparedCompaction prepared)
    {
        // A count of zero or less, or one larger than the current history, cannot be applied.
        var n = prepared.ShadowedCount;
        if (n <= 0 || n > _messages.Count) return null;
        // Hashes are compared ordinally. Any change inside the first n messages discards the
        // prepared summary.
        if (!string.Equals(CompactionCache.HashPrefix(_messages, n), prepared.PrefixHash, StringComparison.Ordinal))
            return null; // 前缀已变（新消息挤入 / 工具裁剪）→ 作废

        // Non-summary system messages are kept first, then one user checkpoint message, then the
        // messages after the prefix with old summaries removed.
        var sys = _messages.Where(m => m.Role == "system" && !CompactionMessageFilter.IsSummary(m)).ToList();
        var newList = new List<AiMessage>();
        newList.AddRange(sys);
        newList.Add(new AiMessage { Role = "user", Content = SummaryCompactor.BuildCheckpointContent(prepared.Summary) });
        newList.AddRange(_messages.Skip(n).Where(m => !CompactionMessageFilter.IsSummary(m)));

        var tools = _requestTools.Count > 0 ? _requestTools : _tools;
        // The estimate is taken the same way as the fixed-prefix estimate, so the two numbers can
        // be compared.
        var newEst = ContextTokenEstimator.EstimateMessages(newList) + ContextTokenEstimator.EstimateTools(tools);
        // Must be strictly smaller than the token count before compaction. For example, if 12000
        // before became 12000 after, it is rejected.
        if (newEst >= prepared.TokensBefore)
            return null;

        // KeptRecent counts the messages after the system messages and the checkpoint.
        var result = new CompactionResult
        {
            SessionId = ChatAgentToolService.CurrentSessionId ?? "",
            Trigger = "background",
            Provider = "summary_prepared",
            Summary = prepared.Summary,
            Messages = ToolResultPruner.NormalizePairs(newList),
            TokensBefore = prepared.TokensBefore,
            TokensAfter = newEst,
            ShadowedStart = 0,
            ShadowedEnd = n - 1,
            KeptRecent = Math.Max(0, newList.Count - sys.Count - 1),
            Applied = true,
            Status = "ok"
        };
        // The history is replaced only after the prefix check and the size check have both passed.
        ApplyCompactionResult(result);
        return result;
    }
}
