/*
 * Provides shared helpers for an agent's tool layer. Tool arguments are read out of a JSON-element
 * dictionary, with fallbacks instead of exceptions. ToolSpec describes a tool and turns into the
 * definition format the chat service sends. Tool events are appended as lines to per-session JSONL
 * files that roll over by size. An in-process blackboard lets agents publish, read and subscribe
 * to topic entries, which are filtered by the current session id and trimmed to capacity limits. A
 * static recommender keeps keyword sets from messages sent while no project is active, saves them
 * as JSON, and groups recent ones by Jaccard similarity to suggest a project name.
 */
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using MemoryScope = AcademicPaperAssistant.Services.Agent.MemoryScope;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Holds no fields of its own; each property reads SessionContext again on every access, so the
/// value always belongs to whichever async flow is asking.
/// </summary>
public class ToolServiceContext : IToolServiceContext
{
    /// <summary>当前会话 ID（task/sub_agent 权限继承）。由 SessionContext AsyncLocal 提供
    /// （并发安全：不再是全局可变静态字段）。</summary>
    public string? CurrentSessionId => SessionContext.CurrentSessionId;

    /// <summary>当前会话权限策略（sub_agent 继承）。同样来自 AsyncLocal。</summary>
    public PermissionPolicy CurrentPermissionPolicy =>
        SessionContext.CurrentPermissionPolicy;

    /// <summary>深思迭代：当前父轮次上下文摘要（供 sub_agent/task 注入），来自 AsyncLocal。</summary>
    public string? ParentContextSummary => SessionContext.CurrentParentContextSummary;

    /// <summary>从参数字典按 key 取字符串。元素非字符串时回退 ToString；key 不存在或解析异常返回 null。</summary>
    public string? GetStr(Dictionary<string, JsonElement> args, string key)
    {
        // A missing key gives null rather than an empty string, so callers can tell an absent
        // argument apart from an empty one.
        if (!args.TryGetValue(key, out var el)) return null;
        // Elements that are not strings, such as numbers, booleans or objects, come back as their
        // JSON text, so a number 5 is returned as "5".
        try { return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString(); }
        catch { return null; }
    }

    /// <summary>从参数字典按 key 取整数。元素非数字且无法解析时返回默认值。</summary>
    public int GetInt(Dictionary<string, JsonElement> args, string key, int def)
    {
        if (!args.TryGetValue(key, out var el)) return def;
        // A JSON number with a fraction or one outside the Int32 range makes GetInt32 throw, which
        // the catch turns into def. A string element is parsed instead, so "12" gives 12 and "abc"
        // gives def.
        try { return el.ValueKind == JsonValueKind.Number ? el.GetInt32() : (int.TryParse(el.ToString(), out var v) ? v : def); }
        catch { return def; }
    }

    /// <summary>从参数字典按 key 取长整数（供 SchedulerToolService 毫秒时间戳使用）。</summary>
    public long GetLong(Dictionary<string, JsonElement> args, string key)
    {
        // Unlike GetInt there is no default parameter: a missing or unparsable value gives 0,
        // which cannot be told apart from a real 0.
        if (!args.TryGetValue(key, out var el)) return 0;
        try { return el.ValueKind == JsonValueKind.Number ? el.GetInt64() : (long.TryParse(el.ToString(), out var v) ? v : 0L); }
        catch { return 0; }
    }

    /// <summary>截断到 80 字符（>80 追加 "..."，≤80 原样返回）— 公共格式化 helper。</summary>
    public string OneLine(string s) =>
        s.Length <= 80 ? s : s.Substring(0, 80) + "...";
}
/// <summary>
/// Id, Description and ParametersSchema must be set when the object is created. ToDefinition copies
/// only those three, so tier, permission, aliases, When and Execute never appear in the definition
/// sent to the model.
/// </summary>
public sealed class ToolSpec
{
    public required string Id { get; init; }
    public required string Description { get; init; }
    /// <summary>
    /// Typed as object and passed unchanged into FunctionDef.Parameters, so the schema serializes
    /// in whatever shape the registering code built.
    /// </summary>
    public required object ParametersSchema { get; init; }
    public ToolSource Source { get; init; }
    public ToolCategory Category { get; init; }
    /// <summary>
    /// Tools that do not set Tier or MinPermission fall back to Advanced and WorkspaceWrite.
    /// </summary>
    public ToolTier Tier { get; init; } = ToolTier.Advanced;
    public PermissionLevel MinPermission { get; init; } = PermissionLevel.WorkspaceWrite;

    /// <summary>
    /// 工具别名列表。支持中文别名和英文简写，
    /// 按 Hermes 模式匹配——只要参数包含任意一个别名，就视为匹配。
    /// </summary>
    public string[] Aliases { get; init; } = Array.Empty<string>();

    /// <summary>
    /// 工具显示名称，用于 UI 展示和 slash 命令。
    /// </summary>
    public string DisplayName { get; init; } = "";

    /// <summary>工具所需的 MCP 服务名称（精确匹配 McpServerConfig.Name）。
    /// 非空时：AI 工具列表只返回已启用且已安装的工具；执行时前置校验必须启用。
    /// 空=内置工具或 MCP 无头模式工具（不依赖 uvx/npx）。</summary>
    public string? RequiredMcp { get; init; }

    /// <summary>是否允许 AI 直接调用（不走 HandleAsync，走 SubAgent 分支）。
    /// false 时 AI 只能通过其他工具间接使用，用户可通过 slash 命令直接调用。</summary>
    public bool DirectExecute { get; init; } = false;

    /// <summary>
    /// 条件激活谓词（对标 Claude Code isAgenticSearchEnabled 等 20+ 处）。
    /// 返回 true → 工具可用；false → 自动卸载。null = 始终可用。
    /// 基于当前会话上下文判断（项目状态/MCP 就绪/Python 可用等）。
    /// </summary>
    public Func<ToolStepContext, bool>? When { get; init; }

    /// <summary>
    /// 统一执行体（消除 Dispatch 巨型 switch）。
    /// 由对应 *ToolService 静态类提供，将原 switch 分支体抽为方法后以委托形式注册。
    /// 不变式：Aliases 仍同义匹配，Execute 与 AI 的 JSON tool_calls 入口签名一致。
    /// output: ["工具返回字符串"]
    /// </summary>
    public Func<string, IAiProvider, CancellationToken, Task<string>>? Execute { get; init; }

    /// <summary>
    /// 转为 AiChatService 使用的 ToolDefinition 格式（与 BuiltInTools.All 一致）。
    /// </summary>
    public ToolDefinition ToDefinition() => new()
    {
        Function = new FunctionDef
        {
            Name = Id,
            Description = Description,
            Parameters = ParametersSchema
        }
    };
}

/// <summary>
/// 工具执行事件的 transcript 持久化（导出报告复原用）。
/// 原先工具事件只走 LiveEvents↔UI 实时通道，导出报告与历史回放都拿不到，
/// 复原后 Thinking.vue 只剩文字推理无标签流程 -> 报告不可读。
/// 此处把每次 ExecutionStart/ExecutionComplete 事件按会话追加到轻量侧车文件
/// (data/tool_events/{sessionId}.jsonl)，与聊天 transcript 完全解耦：
/// 不动 UiMessage/会话存储/正常UI，仅供 Thinking 复原与报告导出读取。
/// </summary>
public static class ToolUiEventStore
{
    /// <summary>
    /// A single lock serves every session. Appends to different session files therefore also wait
    /// on each other, and the size check, roll and write run as one step within this process.
    /// </summary>
    private static readonly object _lock = new();
    // 单会话上限 20MB：复杂任务可上万条工具事件，避免报告复原缺步骤（ET-改）
    private const long MaxBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Resolved again on every call through DataDirConfig rather than cached.
    /// </summary>
    private static string Dir => DataDirConfig.GetPath("tool_events");

    /// <summary>追加一行事件 JSON（已是 UiMessage 形状 {id,type,...}）。sessionId 为空则丢弃（临时单例）。
    /// 单个会话文件超上限时滚动：当前重命名为 .1（覆盖旧的 .1）。</summary>
    public static void Append(string? sessionId, string json)
    {
        // Blank input returns silently, so callers get no signal that an event was dropped.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(json)) return;
        try
        {
            var dir = Dir;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, sessionId + ".jsonl");
            lock (_lock)
            {
                // Rolling happens before the write. Once the file reaches 20 × 1024 × 1024 =
                // 20,971,520 bytes it becomes the .1 file, and this line starts a fresh file.
                RollIfNeeded(path);
                // Every event is one line ended by "\n". The json must contain no raw newline, or
                // Read would return it as several entries.
                File.AppendAllText(path, json + "\n", System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>读当前会话文件的事件行（按追加顺序，跳过空行）。
    /// 保留最近 max 条（默认 2000），防止上万条事件塞爆内存与 prompt。</summary>
    public static IReadOnlyList<string> Read(string? sessionId, int max = 2000)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return Array.Empty<string>();
        try
        {
            var path = Path.Combine(Dir, sessionId + ".jsonl");
            if (!File.Exists(path)) return Array.Empty<string>();
            // Only the current file is read, never the .1 backup, so after a roll the earlier
            // events are no longer returned.
            var all = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            var start = Math.Max(0, all.Length - max);
            var list = new List<string>(all.Length - start);
            for (var i = start; i < all.Length; i++) if (!string.IsNullOrWhiteSpace(all[i])) list.Add(all[i]);
            return list;
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Called only from Append while _lock is held. Any IO failure is swallowed, and the append
    /// then proceeds on the unrolled file.
    /// </summary>
    private static void RollIfNeeded(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length < MaxBytes) return;
            var bak = path + ".1";
            // The old backup is deleted first because File.Move without overwrite throws when the
            // destination exists. Only one previous generation is kept.
            if (File.Exists(bak)) File.Delete(bak);
            File.Move(path, bak);
        }
        catch { }
    }
}

/// <summary>告警块/错误块分流（错误升级 Nudge）：
/// 连续 2 个错误块 → 注入 nudge 引导 AI 换思路/换方案/换工具，不再机械重试。
/// </summary>
public static class TurnErrorPolicy
{
    /// <summary>连续错误块达此数时触发错误升级 nudge（第 2 个错误块起引导换方案）。
    /// 首个错误仍自然传给模型自纠；第 2 个起建议换思路/工具，减少无效重试。</summary>
    public const int EscalationThreshold = 2;

    /// <summary>连续错误块数恰好达到 EscalationThreshold 时返回 true（触发升级）。</summary>
    public static bool ShouldEscalate(int consecutiveErrors) => consecutiveErrors == EscalationThreshold;
}
/// <summary>
/// 多Agent协作黑板 — 协调 Agent（SubAgent/Chat/Lecture）间的实时数据共享。
/// 参考 tmux 集群模型：每个 Agent 是一个 session，
/// 通过黑板读写协同完成复杂任务。
/// </summary>
public class BlackboardService
{
    /// <summary>
    /// Created on first access of Instance; later accesses reuse that same object, so all agents
    /// share one board.
    /// </summary>
    private static BlackboardService? _instance;
    public static BlackboardService Instance => _instance ??= new BlackboardService();

    /// <summary>
    /// Keyed by entry Id. Lookups by topic or session scan all values.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, BlackboardEntry> _entries =
        new();

    /// <summary>订阅者：各 Agent 可注册感兴趣的 topic</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<Action<BlackboardEntry>>> _subscribers =
        new();

    /// <summary>每个 topic 最大条目数（超出则自动裁剪最旧的条目）</summary>
    private const int MaxEntriesPerTopic = 100;
    /// <summary>全局最大条目总数（防止内存无限增长）</summary>
    private const int MaxTotalEntries = 1000;

    /// <summary>发布条目（各 Agent 调用）</summary>
    public void Publish(string topic, string content, string publisher = "unknown",
        BlackboardEntryType entryType = BlackboardEntryType.Finding)
    {
        // The Id is the first 8 hex digits of a GUID in "N" format. Errors get priority 10 and
        // tasks 5; every other type gets 1, which is what Read sorts on first.
        var entry = new BlackboardEntry
        {
            Id = Guid.NewGuid().ToString("N")[..8],
            Topic = topic,
            Content = content,
            Publisher = publisher,
            Type = entryType,
            Timestamp = DateTime.UtcNow,
            Priority = entryType == BlackboardEntryType.Error ? 10
                          : entryType == BlackboardEntryType.Task ? 5 : 1,
        };
        // 会话作用域：标记发布者会话，跨会话 Agent 不串读
        entry.SessionId = ChatAgentToolService.CurrentSessionId ?? "";
        // The entry is stored before capacity is enforced, so it counts toward the limits. Being
        // the newest, the oldest-first trimming normally keeps it.
        _entries[entry.Id] = entry;
        // 容量管理：按 topic 裁剪 + 全局裁剪
        EnforceCapacity(topic);
        // 通知订阅者
        if (_subscribers.TryGetValue(topic, out var handlers))
            foreach (var h in handlers)
                try
                {
                    // Handlers run synchronously on the publisher's thread after the entry is
                    // stored. A throwing handler is swallowed so the rest still run. The
                    // subscriber lookup matches the topic key exactly, while reads ignore case.
                    h(entry);
                }
                catch { }
    }

    /// <summary>订阅指定 topic：有新条目发布时回调 handler</summary>
    public void Subscribe(string topic, Action<BlackboardEntry> handler)
    {
        // A new topic gets a bag holding this handler; an existing topic's bag receives it too.
        // Subscribing the same handler twice makes it run twice per publish.
        _subscribers.AddOrUpdate(topic,
            _ => new System.Collections.Concurrent.ConcurrentBag<Action<BlackboardEntry>> { handler },
            (_, bag) =>
            {
                bag.Add(handler);
                return bag;
            });
    }

    /// <summary>容量管理：单 topic 上限 + 全局上限，淘汰最旧条目</summary>
    private void EnforceCapacity(string topic)
    {
        // Topics are compared ignoring case, and this trim ignores sessions, so all sessions share
        // the 100-entry cap per topic. With 101 entries sorted newest first, Skip(100) removes
        // only the oldest.
        var topicEntries = _entries.Values
            .Where(e => e.Topic.Equals(topic, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Timestamp).ToList();
        if (topicEntries.Count > MaxEntriesPerTopic)
        {
            foreach (var old in topicEntries.Skip(MaxEntriesPerTopic))
                _entries.TryRemove(old.Id, out _);
        }
        // The global cap spans all topics and sessions. At 1003 entries, the 3 with the earliest
        // timestamps are removed.
        if (_entries.Count > MaxTotalEntries)
        {
            var overflow = _entries.Values
                .OrderBy(e => e.Timestamp).Take(_entries.Count - MaxTotalEntries).ToList();
            foreach (var o in overflow) _entries.TryRemove(o.Id, out _);
        }
    }

    /// <summary>当前会话作用域（空=单例/无会话上下文，不过滤）。</summary>
    private static string CurrentScope => ChatAgentToolService.CurrentSessionId ?? "";

    /// <summary>读取黑板上指定 topic 的最近条目（会话作用域过滤）。</summary>
    public List<BlackboardEntry> Read(string? topic = null, int maxEntries = 20)
    {
        // An empty scope means no session context, and then entries from every session are
        // visible.
        var scope = CurrentScope;
        var q = _entries.Values.AsEnumerable();
        // 会话隔离：只看本会话或无来源条目（旧数据/单例）
        if (scope.Length > 0) q = q.Where(e => string.IsNullOrEmpty(e.SessionId) || e.SessionId == scope);
        if (!string.IsNullOrWhiteSpace(topic)) q = q.Where(e => e.Topic.Equals(topic, StringComparison.OrdinalIgnoreCase));
        // Priority comes before recency. An old error outranks a new finding, so with maxEntries
        // 20 recent findings can be pushed out by higher-priority entries.
        return q.OrderByDescending(e => e.Priority).ThenByDescending(e => e.Timestamp)
            .Take(maxEntries).ToList();
    }

    /// <summary>读取指定 topic 的最新条目</summary>
    public BlackboardEntry? GetLatest(string topic)
    {
        // Applies the same session filter as Read but ignores priority: the newest matching entry
        // wins.
        var scope = CurrentScope;
        return _entries.Values
            .Where(e => scope.Length == 0 || string.IsNullOrEmpty(e.SessionId) || e.SessionId == scope)
            .Where(e => e.Topic.Equals(topic, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(e => e.Timestamp).FirstOrDefault();
    }

    /// <summary>构建供 Agent 注入的共享上下文</summary>
    public string GetCollaborationContext(string[] topics, int maxPerTopic = 3)
    {
        var sb = new System.Text.StringBuilder();
        // The heading is always written, so a call where no topic has entries still returns this
        // one line.
        sb.AppendLine("## 多Agent协作黑板");
        foreach (var topic in topics)
        {
            var entries = Read(topic, maxPerTopic);
            if (entries.Count == 0) continue;
            // The leading "\n" plus AppendLine puts a blank line before each topic heading.
            sb.AppendLine($"\n### {topic}");
            foreach (var e in entries)
                sb.AppendLine($"- [{e.Publisher}] {e.Content}");
        }
        return sb.ToString();
    }

    /// <summary>将黑板条目持久化到长期记忆（复杂任务写入经验，跨会话共享）。</summary>
    public void PublishMemory(string topic, string key, string content, string publisher = "unknown",
        string type = "fact", string section = "积累知识")
    {
        // 1) 同步到黑板（会话级）
        Publish(topic, content, publisher, BlackboardEntryType.Finding);
        // 2) 写入长期记忆（跨会话共享）
        try
        {
            // Publish already ran before this call, so a failed memory write still leaves the
            // entry on the board.
            MemoryService.Instance.Writer.Fact(key, content, WorkspaceService.ActiveProjectName, null, 5, "blackboard", "");
        }
        catch
        {
            // 黑板消息比记忆更重要，记忆写入失败时静默降级
        }
    }

    /// <summary>清除黑板（任务完成后）。只清本会话条目，不动其他会话共享数据。</summary>
    public void Clear(string? topic = null)
    {
        var scope = CurrentScope;
        // A null topic clears every topic in scope. Entries with an empty SessionId count as in
        // scope for every caller, so any session's Clear removes them.
        var toRemove = _entries.Where(kv => (topic == null || kv.Value.Topic.Equals(topic, StringComparison.OrdinalIgnoreCase))
            && (scope.Length == 0 || string.IsNullOrEmpty(kv.Value.SessionId) || kv.Value.SessionId == scope))
            .Select(kv => kv.Key).ToList();
        foreach (var k in toRemove)
            _entries.TryRemove(k, out _);
    }

    /// <summary>按时效清理：删除早于指定时长的条目。
    /// 适用于防止黑板无限积累旧任务中间数据。返回清理的条目数。</summary>
    public int RemoveOlderThan(TimeSpan age)
    {
        // The cutoff uses UtcNow to match the UTC Timestamp set in Publish. This removal ignores
        // session scope and prunes entries from all sessions.
        var cutoff = DateTime.UtcNow - age;
        var stale = _entries.Where(kv => kv.Value.Timestamp < cutoff).Select(kv => kv.Key).ToList();
        foreach (var k in stale) _entries.TryRemove(k, out _);
        return stale.Count;
    }

    /// <summary>当前总条目数（用于健康检查/裁剪后回归验证）。</summary>
    public int Count => _entries.Count;

    /// <summary>按 topic 分组统计（诊断/观测）。</summary>
    public Dictionary<string, int> GetTopicStats() =>
        _entries.Values.GroupBy(e => e.Topic).ToDictionary(g => g.Key, g => g.Count());
}

/// <summary>
/// Plain data holder. Publish fills every field, and readers order by Priority and Timestamp.
/// </summary>
public class BlackboardEntry
{
    public string Id { get; set; } = "";
    public string Topic { get; set; } = "";
    public string Content { get; set; } = "";
    public string Publisher { get; set; } = "";
    /// <summary>会话作用域：发布时的会话 ID，读取时只返本会话条目（防跨任务串扰）。
    /// 空串=无会话上下文（单例/隔离任务），不参与过滤。</summary>
    public string SessionId { get; set; } = "";
    public BlackboardEntryType Type { get; set; }
    public int Priority { get; set; } = 1; // Error=10, Task=5, Finding=1
    public DateTime Timestamp { get; set; }
}
/// <summary>
/// All state is static and shared by the process. History is loaded from the JSON store once, by
/// the static constructor, and saved after each tracked message.
/// </summary>
public static class ProjectRecommender
{
    private static readonly List<SessionPattern> _sessions = new();
    private static readonly string StorePath =
        AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("project_recommend_tracker.json");
    /// <summary>
    /// The same threshold serves two checks: the minimum number of stored sessions, and the minimum
    /// cluster size for a suggestion.
    /// </summary>
    private const int SuggestThreshold = 3; // 3次同主题对话后建议
    /// <summary>
    /// Two sessions count as the same topic when their keyword sets reach a Jaccard similarity of
    /// 0.4.
    /// </summary>
    private const double TopicSimilarityThreshold = 0.4;

    /// <summary>
    /// Runs before the first use of the class. A missing or unreadable store leaves the history
    /// empty.
    /// </summary>
    static ProjectRecommender() { Load(); }

    public static void TrackSession(string? activeProject, string userMessage,
                                      List<string> skillsActivated)
    {
        // Tracking happens only while no project is active; once one is set, messages are ignored.
        if (!string.IsNullOrWhiteSpace(activeProject)) return;

        var topic = ExtractTopicKeywords(userMessage);
        // Needs at least 3 distinct keywords after stop-word filtering, otherwise the message is
        // skipped.
        if (topic.Count < 3) return; // 消息太短或太随意

        _sessions.Add(new SessionPattern
        {
            Time = DateTime.Now,
            Keywords = topic,
            SkillsActivated = skillsActivated,
            MessagePreview = userMessage.Length > 80
                ? userMessage[..80] + "..." : userMessage
        });
        // Keeps the newest 20 by removing index 0. A loaded history longer than 20 shrinks by one
        // per added session.
        if (_sessions.Count > 20)
            _sessions.RemoveAt(0);
        Save();
    }

    public static ProjectSuggestion? CheckForSuggestion()
    {
        if (_sessions.Count < SuggestThreshold)
            return null;

        // Only the last 6 sessions are clustered. With 10 stored, Skip(4) keeps indexes 4–9.
        var clusters = ClusterByTopic(_sessions.Skip(Math.Max(0, _sessions.Count - 6)).ToList());
        foreach (var cluster in clusters)
        {
            if (cluster.Count >= SuggestThreshold)
            {
                // The first qualifying cluster, in creation order, is the one suggested.
                var projectName = GenerateProjectName(cluster);
                return new ProjectSuggestion
                {
                    ProjectName = projectName,
                    Description = $"检测到你最近 {cluster.Count} 次工作在「{cluster[0].MainTopic}」相关主题，建议创建项目「{projectName}」来组织工作。",
                    RelatedSessions = cluster.Count,
                    SampleTopics = cluster.Select(c => c.MainTopic).Distinct().Take(3).ToList()
                };
            }
        }
        return null;
    }

    public static string GetSuggestionMessage(ProjectSuggestion s) =>
        $"\n\n---\n> 📁 **项目建议**：{s.Description}\n> " +
        $"相关主题：{string.Join("、", s.SampleTopics)}\n> " +
        $"输入 `/创建项目 {s.ProjectName}` 快速创建。";

    // ── 聚类 ──

    private static List<List<SessionPattern>> ClusterByTopic(List<SessionPattern> sessions)
    {
        // Greedy single pass: a session joins the first cluster holding any member at least 0.4
        // similar to it, so the order of input affects the grouping. For example, {a,b,c} against
        // {b,c,d} gives 2/4 = 0.5 and joins.
        var clusters = new List<List<SessionPattern>>();
        foreach (var s in sessions)
        {
            var merged = false;
            foreach (var cluster in clusters)
            {
                if (cluster.Any(c => ComputeKeywordJaccard(c.Keywords, s.Keywords)
                                     >= TopicSimilarityThreshold))
                {
                    cluster.Add(s);
                    merged = true; break;
                }
            }
            if (!merged) clusters.Add(new List<SessionPattern> { s });
        }
        // Only clusters with 3 or more sessions are returned; smaller groups are discarded.
        return clusters.Where(c => c.Count >= SuggestThreshold).ToList();
    }

    private static string GenerateProjectName(List<SessionPattern> cluster)
    {
        // Keywords are distinct within each session, so freq counts how many sessions in the
        // cluster contain each word.
        var freq = new Dictionary<string, int>();
        foreach (var s in cluster)
            foreach (var kw in s.Keywords)
                freq[kw] = freq.TryGetValue(kw, out var f) ? f + 1 : 1;
        // LINQ ordering is stable, so tied keywords keep first-seen order. The top 3 are joined
        // with "·" to form the name.
        var topKeywords = freq.OrderByDescending(kv => kv.Value).Take(3).Select(kv => kv.Key).ToList();
        return string.Join("·", topKeywords);
    }

    // ── 工具方法 ──

    private static double ComputeKeywordJaccard(List<string> a, List<string> b)
    {
        var setA = new HashSet<string>(a);
        var setB = new HashSet<string>(b);
        var intersection = setA.Intersect(setB).Count();
        var union = setA.Union(setB).Count();
        // Two empty sets give 0 instead of dividing by zero.
        return union > 0 ? (double)intersection / union : 0;
    }

    /// <summary>从用户消息中提取主题关键词（2-4字的中文词 + 英文术语）</summary>
    private static List<string> ExtractTopicKeywords(string text)
    {
        var keywords = new List<string>();
        // 提取中文词（2-4字，排除太常见的词）
        foreach (System.Text.RegularExpressions.Match m in
            System.Text.RegularExpressions.Regex.Matches(text, @"[一-鿿]{2,4}"))
        {
            var w = m.Value;
            if (!IsStopTopicWord(w))
                keywords.Add(w);
        }
        // 提取英文术语（3+ 字符的独立词）
        foreach (System.Text.RegularExpressions.Match m in
            System.Text.RegularExpressions.Regex.Matches(text, @"[a-zA-Z]{3,}"))
        {
            // Lowercased, so "Model" and "model" become one keyword after Distinct.
            var w = m.Value.ToLowerInvariant();
            if (w is not ("the" or "and" or "for" or "with" or "this" or "that"))
                keywords.Add(w);
        }
        // Distinct keeps first occurrences and Chinese words are added before English ones. The
        // list is capped at 8, and element 0 becomes the session's MainTopic.
        return keywords.Distinct().Take(8).ToList();
    }

    /// <summary>过滤主题无关的常见词（口语/疑问词）</summary>
    private static bool IsStopTopicWord(string w) => w is
        "这个" or "这样" or "那个" or "那样" or "一个" or "一些" or "一下" or
        "什么" or "怎么" or "可以" or "能够" or "能否" or "如何" or "是否" or "没有" or
        "已经" or "因为" or "所以" or "但是" or "而且" or "不过" or "虽然" or
        "然后" or "之后" or "之前" or "时候" or "帮我" or "帮忙" or "你好" or "谢谢" or
        "请帮" or "我想" or "需要" or "现在" or "刚刚" or "马上" or "我想问";

    // ── 持久化 ──

    private static void Load()
    {
        try
        {
            if (!File.Exists(StorePath)) return;
            // Deserialized entries are appended to whatever _sessions already holds. A null result
            // adds nothing.
            var loaded = System.Text.Json.JsonSerializer.Deserialize<List<SessionPattern>>(
                File.ReadAllText(StorePath));
            if (loaded != null) _sessions.AddRange(loaded);
        }
        catch { }
    }

    private static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (dir != null) Directory.CreateDirectory(dir);
            // Rewrites the whole file with the full list each time.
            File.WriteAllText(StorePath, System.Text.Json.JsonSerializer.Serialize(_sessions));
        }
        catch { }
    }
}
/// <summary>
/// The stored shape of one tracked message. MainTopic is computed from Keywords[0], falling back to
/// "未知" when there are no keywords.
/// </summary>
public class SessionPattern
{
    public DateTime Time { get; set; }
    public List<string> Keywords { get; set; } = new();
    public List<string> SkillsActivated { get; set; } = new();
    public string MessagePreview { get; set; } = "";
    public string MainTopic => Keywords.Count > 0 ? Keywords[0] : "未知";
}

/// <summary>
/// Result of CheckForSuggestion. GetSuggestionMessage reads Description, SampleTopics and
/// ProjectName from it.
/// </summary>
public class ProjectSuggestion
{
    public string ProjectName { get; set; } = "";
    public string Description { get; set; } = "";
    public int RelatedSessions { get; set; }
    public List<string> SampleTopics { get; set; } = new();
}

// ── 已有项目匹配 ──

public class ExistingProjectMatch
{
    public string ProjectName { get; set; } = "";
    public string ProjectPath { get; set; } = "";
    public double RelevanceScore { get; set; }
    public DateTime LastModified { get; set; }
}
