/*
 * Builds the tool list an agent sees and runs whatever tool the model names. The list merges
 * handler definitions, ToolRegistry entries exposed as tool_ names, tools discovered on external
 * MCP clients, the built-in scheduler tools and the formatting specs, filtered by scene and cached
 * per scene against a fingerprint of the MCP clients. ExecuteAsync dispatches one name through, in
 * order, ToolCatalog, the tool_ prefix branch, find_tools, the tool_call wrapper, the handlers,
 * the external MCP clients and the scheduler, and turns thrown exceptions into error text. The
 * same class runs sub-agents, one at a time or up to four in parallel, through AgentRuntime. Each
 * sub-agent gets a narrowed tool set, a permission level capped against the session policy, an
 * optional sandbox and blackboard topics, and its tool calls come back into ExecuteAsync. Session
 * id and permission policy are read from SessionContext's async-scoped state, which scheduled
 * tasks and sub-agent policies depend on.
 */
using System.IO;
using System.Text.Json;
using System.Diagnostics;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Agent工具服务：汇总各工具处理器、本地工具注册表与外部 MCP 工具的定义，并统一分发执行。
/// 
/// 工具命名规范：
///   find_tools          — 工具发现（按关键词搜索工具目录）
///   tool_call           — 统一工具调用入口（参数: name, arguments）
///   tool_*             — 本地注册表工具（参数: 各自Schema），执行时去掉 tool_ 前缀查找
///   外部 MCP 工具       — 按原始工具名暴露
/// </summary>
public static class ChatAgentToolService
{
    // ================================================================
    //  静态依赖注入
    // ================================================================

    private static KnowledgeSearchService? _knowledgeService;
    /// <summary>
    /// Filled on first use by the SkillService property through AppServiceProvider, then reused by
    /// every later skill call; it stays null until some skill pass-through runs.
    /// </summary>
    private static SkillOperationService? _skillService;
    /// <summary>
    /// Resolved lazily by the MemoryService property in the same way as the skill service, so
    /// nothing is resolved until the first memory tool call.
    /// </summary>
    private static MemoryOperationService? _memoryService;

    /// <summary>
    /// Added as the only role prompt for sub-agents whose resolved definition type is "drawio", in
    /// place of the generic sub-agent prompt. It tells the model to call display_diagram or
    /// edit_diagram at once with defer_review=true; HandleAgentParallel later collects diagrams
    /// from the pending_diagrams blackboard topic for one batch review.
    /// </summary>
    private const string DrawIOSystemPrompt = "You are a draw.io diagram assistant. The engine handles all XML generation internally.\n\nFor NEW diagrams: call display_diagram(description=\"用户原始需求\", defer_review=true). Pass the user's exact description. Use defer_review=true to skip individual review — the parent agent will batch-review all diagrams together.\n\nFor EDITING existing diagrams: call edit_diagram(instruction=\"自然语言编辑指令\", defer_review=true). The engine will internally apply changes to the current diagram XML. Example: edit_diagram(instruction=\"把登录框的颜色改为绿色\", defer_review=true).\n\nRULES:\n1. No text analysis, no planning — just call the tool immediately.\n2. After the tool returns, report success/failure briefly.\n3. Always set defer_review=true — individual review is disabled in parallel mode.";

    // ================================================================
    //  统一会话上下文（通过 AsyncLocal 隔离，支持并发调用）
    // ================================================================

    /// <summary>当前会话ID（SessionScoped，已合并到 SessionContext.AsyncScoped）</summary>
    public static string? CurrentSessionId
    {
        // Reads the async-scoped value from SessionContext. HandleScheduleAdd stores it with each
        // new task, and RunSingleSubAgentAsync passes it to the memory lookup, using an empty
        // string when it is null.
        get => SessionContext.CurrentSessionId;
        // Assignment goes through EnsureScope(value) and then writes SessionId on the scope that
        // call returns, so the value lives in the async-local scope rather than in a static field
        // shared by all sessions.
        set => SessionContext.EnsureScope(value).SessionId = value;
    }

    /// <summary>当前权限策略（SessionScoped，已合并到 SessionContext.AsyncScoped）</summary>
    public static PermissionPolicy? CurrentPermissionPolicy
    {
        // RunSingleSubAgentAsync copies only this policy's CurrentLevel into a new child policy;
        // when it is null the child starts from PermissionPolicy.CreateDefault().
        get => SessionContext.CurrentPermissionPolicy;
        // Like CurrentSessionId, the setter writes onto the scope returned by EnsureScope, passing
        // null for the session id and the policy as the second argument.
        set => SessionContext.EnsureScope(null, value).PermissionPolicy = value;
    }

    /// <summary>父Agent上下文摘要（SessionScoped，已合并到 SessionContext.AsyncScoped）</summary>
    [Obsolete("使用 SessionContext.CurrentParentContextSummary 替代")]
    public static string ParentContextSummary
    {
        // Sub-agent setup reads SessionContext.CurrentParentContextSummary directly, and this
        // property only forwards to and from that same scoped value.
        get => SessionContext.CurrentParentContextSummary;
        set => SessionContext.EnsureScope().ParentContextSummary = value;
    }

    // ================================================================
    //  工具处理器
    // ================================================================

    // 工具处理器列表（每个子类通过 IToolHandler.HandledTools 声明自己处理的工具名）
    private static readonly List<Tools.IToolHandler> _toolHandlers = new()
    {
        new Tools.KbTools(),
        new Tools.CredentialTools(),
        new Tools.PlotTools(),
        new Tools.DrawIOAgentTools(),
        new Tools.SkillAndMemoryTools(),
        new Tools.FileSystemReadTools(),
        new Tools.FileSystemWriteTools(),
        new Tools.FormatConversionTools(),
        new Tools.UtilityTools(),
        new Tools.SearchTool(),
        new Tools.TaskPlanTools(),
        new Tools.WorkflowExecutionTools(),
        new Tools.ProjectTools(),
        new Tools.OcrTools(),
        new Tools.MultimodalTools(),
        new Tools.PythonExecutionTool(),
    };
    /// <summary>工具处理器只读视图。</summary>
    internal static IReadOnlyList<Tools.IToolHandler> ToolHandlers => _toolHandlers;

    /// <summary>统一参数解析：单一 object 反序列化，浅拷贝 JsonElement 保持原始类型。
    /// 解析失败返回空字典。</summary>
    internal static Dictionary<string, JsonElement> ParseArgumentsForTool(string argumentsJson)
    {
        // The case-insensitive comparer lets handlers look up "query" even when the model sent
        // "Query".
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        // Null, empty or whitespace input gives an empty dictionary, so callers see "no arguments"
        // rather than an exception.
        if (string.IsNullOrWhiteSpace(argumentsJson)) return result;
        try
        {
            // The document is disposed when this scope ends, which is why each value is cloned
            // below; an uncloned element would point into freed buffers.
            using var doc = JsonDocument.Parse(argumentsJson);
            // A root such as an array, a number or a string is not an argument object, so it also
            // yields the empty dictionary.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
            foreach (var prop in doc.RootElement.EnumerateObject())
                result[prop.Name] = prop.Value.Clone();
        }
        catch (Exception) { /* 解析失败返回空字典，由调用方处理 */ }
        // Because of the catch, malformed JSON and an empty argument list look the same here;
        // callers that need to tell them apart have to check the raw text themselves.
        return result;
    }

    /// <summary>
    /// Flattens the names every handler declares and removes duplicates case-insensitively, so a
    /// name claimed by two handlers, or spelled in two cases, is listed once.
    /// </summary>
    public static IReadOnlyCollection<string> GetHandledToolNames()
    {
        return _toolHandlers
            .SelectMany(h => h.HandledTools)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    // ================================================================
    //  工具定义
    // ================================================================

    // 跨调用缓存：根据"用户 scene + MCP 工具签名"决定是否重新构建工具列表
    // 构造大量 ToolDefinition 对象很昂贵，且同一 scene 下工具几乎不变
    private static readonly Dictionary<string, (List<ToolDefinition> Value, string Fingerprint)> _toolDefCache = new();

    /// <summary>获取 Agent 可用的工具列表（全部场景，不做过滤）。
    /// 各工具通过 IToolHandler 子类提供定义。
    /// 同一 scene 下结果会被缓存（受 MCP 工具变化影响时自动失效）。</summary>
    public static List<ToolDefinition> GetToolDefinitions()
        => GetToolDefinitionsForScene(null);

    /// <summary>按当前 Agent 场景过滤工具集。
    /// scene=null 时返回全部工具（向后兼容）；传入 ToolCategory 枚举值时只保留该场景可见的工具。
    /// 结果按 scene 缓存，同一 scene 下重复调用走 O(1) 查表。</summary>
    public static List<ToolDefinition> GetToolDefinitionsForScene(ToolCategory? scene)
    {
        // A null scene is cached under "__full__", so the unfiltered list and each scene's
        // filtered list are separate cache entries.
        var sceneKey = scene?.ToString() ?? "__full__";
        // The fingerprint is computed on every call, outside the lock, from the current MCP
        // clients; loading or unloading a client changes it and forces a rebuild on the next read.
        var fingerprint = GetMcpFingerprint();

        // The cache is a plain Dictionary, so every read and write goes through this lock.
        lock (_toolDefCache)
        {
            // A hit needs both the scene key and a matching fingerprint; a stale fingerprint falls
            // through to a rebuild, which then overwrites the entry.
            if (_toolDefCache.TryGetValue(sceneKey, out var cached)
                && cached.Fingerprint == fingerprint)
            {
                // A new list is returned, so a caller that adds or removes entries cannot change
                // the cached list; the ToolDefinition objects inside are still shared.
                return cached.Value.ToList();
            }
        }

        // Building happens outside the lock, so two threads that miss at the same moment can both
        // build, and whichever stores second wins.
        var built = BuildToolDefinitions(scene);

        lock (_toolDefCache)
        {
            // The cache keeps its own copy, separate from the list handed back, for the same
            // reason as the copy returned on a hit.
            _toolDefCache[sceneKey] = (built.ToList(), fingerprint);
        }
        return built.ToList();
    }

    /// <summary>清空工具定义缓存 — 外部服务加载/卸载后主动调用，保证下次读取新鲜。</summary>
    public static void InvalidateToolDefCache()
    {
        // Clearing drops every scene at once, so the next GetToolDefinitionsForScene call for any
        // scene rebuilds.
        lock (_toolDefCache) { _toolDefCache.Clear(); }
    }

    /// <summary>计算 MCP 工具集的指纹（服务名 + 工具数 + 前10个工具名），检测是否变化。</summary>
    private static string GetMcpFingerprint()
    {
        // The fingerprint reads the same ExternalMcpManager clients that BuildToolDefinitions
        // reads for its MCP section.
        var manager = ExternalMcpManager.Instance;
        var sb = new System.Text.StringBuilder();
        // Each client adds "skill:count|" and then tool names, each followed by a comma. For
        // example a client "chart" with 12 tools gives "chart:12|" followed by up to ten of its
        // names in name order.
        foreach (var client in manager.ActiveClients)
        {
            sb.Append(client.SkillName).Append(':').Append(client.DiscoveredTools.Count).Append('|');
            foreach (var tool in client.DiscoveredTools.Take(10).OrderBy(t => t.Name))
                sb.Append(tool.Name).Append(',');
        }
        // With no active clients the fingerprint is the empty string, which still matches a cache
        // entry stored while there were no clients.
        return sb.ToString();
    }

    /// <summary>
    /// Collects five sources in a fixed order (handlers, ToolRegistry, external MCP, scheduler,
    /// formatting specs), then validates and sorts by name. Only the MCP step checks for duplicate
    /// names, so an external tool never replaces a name an earlier source already added.
    /// </summary>
    private static List<ToolDefinition> BuildToolDefinitions(ToolCategory? scene)
    {
        var tools = new List<ToolDefinition>();

        // 1. 通过各 IToolHandler 子类提供工具定义
        foreach (var handler in _toolHandlers)
        {
            // Handler definitions are filtered one tool name at a time, so a handler can have some
            // of its tools visible in a scene and others hidden.
            foreach (var tool in handler.GetDefinitions())
            {
                // 按工具名匹配可见性
                if (scene == null || ToolExposureConfig.IsVisibleInScene(tool.Function.Name, scene.Value))
                    tools.Add(tool);
            }
        }

        // 2. tool_* 系列本地工具定义（从 ToolRegistry + McpConstants 读取）
        // 注意：只加载本地工具注册表中的，外部MCP在下面统一加载
        var localToolNames = ToolRegistry.GetAllToolNames();
        // Registry names are exposed with a "tool_" prefix, and scene visibility is checked on
        // that prefixed name. A name gets a definition only if McpConstants has both a description
        // and a parameter list for the bare name.
        foreach (var toolName in localToolNames)
        {
            var aiToolName = "tool_" + toolName;
            // 按工具名匹配可见性
            if (scene != null && !ToolExposureConfig.IsVisibleInScene(aiToolName, scene.Value)) continue;

            // 从 McpConstants 获取标准描述与参数表
            if (McpConstants.ToolDescriptions.TryGetValue(toolName, out var toolDesc) &&
                McpConstants.ToolParameterSchemas.TryGetValue(toolName, out var paramSchemas))
            {
                try
                {
                    // The schema is rebuilt from McpConstants' parameter list. For example a
                    // parameter {Name:"keywords", Type:"array"} becomes {type:"array",
                    // description, items:{type:"string"}}, and any other type is copied through as
                    // {type, description}.
                    var properties = new Dictionary<string, object>();
                    var requiredParams = new List<string>();
                    foreach (var param in paramSchemas)
                    {
                        properties[param.Name] = string.Equals(param.Type, "array", StringComparison.OrdinalIgnoreCase)
                            ? new { type = "array", description = param.Description, items = new { type = "string" } }
                            : new { type = param.Type, description = param.Description };
                        // Only parameters flagged Required go into the required array, and the
                        // array keeps the order of the parameter list.
                        if (param.Required)
                            requiredParams.Add(param.Name);
                    }

                    // ToolDef wraps these properties into an object schema. An exception anywhere
                    // in this block drops just this one tool, not the whole list.
                    tools.Add(ToolDef(aiToolName, toolDesc.Description, properties, requiredParams.ToArray()));
                }
                catch (Exception)
                {
                    // 跳过无效的工具定义
                }
            }
        }

        // 3. MCP 外部工具定义
        //    外部工具名直接作为 AI 可见名；与已有工具重名时跳过。
        var hiddenMcp = McpToolGate.HiddenNames(
            ExternalMcpManager.Instance.ActiveClients.SelectMany(c => c.DiscoveredTools.Select(t => t.Name)).ToList());
        // External tools keep their raw names. A tool is skipped when McpToolGate hides it, when
        // the scene hides it, or when an earlier source already used the same name, compared
        // case-insensitively.
        foreach (var client in ExternalMcpManager.Instance.ActiveClients)
        {
            foreach (var tool in client.DiscoveredTools)
            {
                // MCP 工具名直接作为 AI 可见名
                var aiToolName = tool.Name;
                // hiddenMcp is computed once from all discovered names before the loop, so
                // McpToolGate is not consulted again for each client.
                if (hiddenMcp.Contains(aiToolName)) continue;
                if (scene != null && !ToolExposureConfig.IsVisibleInScene(aiToolName, scene.Value)) continue;

                // A linear scan of the list built so far, run once for each external tool, is how
                // earlier sources win a name clash.
                if (tools.Any(t => t.Function.Name.Equals(aiToolName, StringComparison.OrdinalIgnoreCase))) continue;

                // A failure while turning one external schema into a definition drops only that
                // tool; the other tools of the same client are still added.
                try
                {
                    var properties = new Dictionary<string, object>();
                    var requiredParams = new List<string>();
                    // Only an InputSchema whose root is an object is read; any other kind gives a
                    // tool with no properties and no required list.
                    var schema = tool.InputSchema;
                    if (schema.ValueKind == JsonValueKind.Object)
                    {
                        // Each property schema is copied by deserializing its raw JSON into an
                        // object, which keeps nested shapes such as enums or item types as the
                        // server declared them.
                        if (schema.TryGetProperty("properties", out var props) && props.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var prop in props.EnumerateObject())
                            {
                                // A property that fails to deserialize, or comes out null, falls
                                // back to a plain {type:"string"} so the tool is still offered.
                                try { properties[prop.Name] = JsonSerializer.Deserialize<object>(prop.Value.GetRawText()) ?? new { type = "string" }; }
                                catch { properties[prop.Name] = new { type = "string" }; }
                            }
                        }
                        // A required entry that is not a string has no usable name; GetString then
                        // either returns null, which is stored as "", or throws, which drops the
                        // whole tool.
                        if (schema.TryGetProperty("required", out var requiredArr) && requiredArr.ValueKind == JsonValueKind.Array)
                        {
                            // The required names are copied without checking that they appear in
                            // properties; ToolSchemaValidator runs over the whole list afterwards.
                            foreach (var req in requiredArr.EnumerateArray())
                                requiredParams.Add(req.GetString() ?? "");
                        }
                    }

                    // A null description becomes "" here.
                    tools.Add(ToolDef(
                        aiToolName,
                        tool.Description ?? "",
                        properties,
                        requiredParams.ToArray()
                    ));
                }
                catch (Exception)
                {
                    // 跳过外部工具定义构建失败
                }
            }
        }

        // 4. Agent 内置工具（调度器），不在 ToolRegistry 中
        if (scene == null || scene == ToolCategory.System)
        {
            // The three scheduler tools are only offered in the full list and in the System scene.
            // They are also reachable by name through HandleScheduleTool, whatever list the model
            // was shown.
            tools.Add(ToolDef("schedule_add", "创建定时任务，让 Agent 按 cron 表达式或固定间隔自动执行对话。interval 支持：完整 cron \"分 时 日 月 星期\"（如 \"0 9 * * 1\"=每周一9点，字段用 * 通配）/ 简单 \"分 时\"（每天）/ \"every Nmin|Nh|Nd\"（如 every 2h）。返回创建结果", new
            {
                name = Str("任务名称（唯一标识）"),
                prompt = Str("触发时要发送给 AI 的提示词"),
                cron = Str("cron 表达式（5段：分 时 日 月 周），如 '0 9 * * *' 每天上午9点执行。与 interval_minutes 二选一"),
                interval_minutes = Int("固定间隔分钟数，如 60 表示每小时。与 cron 二选一"),
                enabled = Str("是否创建后立即启用，默认 true。可选: true / false"),
            }, "name", "prompt"));

            // An empty anonymous object gives an object schema with no properties and an empty
            // required array.
            tools.Add(ToolDef("schedule_list", "列出当前所有定时任务，包含名称、cron、下次执行时间、最近执行结果等", new { }));

            // Only name is required; HandleScheduleRemove lowercases and trims it, the same way
            // HandleScheduleAdd stored it.
            tools.Add(ToolDef("schedule_remove", "删除指定的定时任务", new { name = Str("要删除的任务名称") }, "name"));
        }

        // 5. 格式化引擎工具（ToolSpec 体系，与 tool_* 统一治理）
        foreach (var fmt in FormattingToolSpecs.CreateAll())
        {
            // Formatting specs are filtered by their Id and bring their own definitions through
            // ToDefinition.
            if (scene == null || ToolExposureConfig.IsVisibleInScene(fmt.Id, scene.Value))
                tools.Add(fmt.ToDefinition());
        }

        // 校验并过滤残缺工具定义，防止 LLM API 报错
        ToolSchemaValidator.ValidateAndFilter(tools);

        // 按工具名稳定排序:保证工具数组序列化恒定 → Provider 前缀缓存(Anthropic cache_control / 本地 KV 复用)
        // 不会因工具集在不同阶段/MCP 加载顺序不同而失效 —— 成本与速度的核心优化
        return tools.OrderBy(t => t.Function.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>统一构造 ToolDefinition。</summary>
    public static ToolDefinition ToolDef(string name, string desc, object props, params string[] required)
        => new()
        {
            Function = new FunctionDef
            {
                Name = name,
                Description = desc,
                Parameters = new { type = "object", properties = props, required },
            }
        };

    /// <summary>
    /// These four helpers build JSON-schema fragments used as property values passed to ToolDef.
    /// Arr is the odd one: its items are an object whose properties are the given fields, whereas
    /// StrArr's items are plain strings.
    /// </summary>
    public static object Str(string desc) => new { type = "string", description = desc };
    public static object Int(string desc) => new { type = "integer", description = desc };
    public static object Arr(string desc, object items) => new { type = "array", description = desc, items = new { type = "object", properties = items } };
    public static object StrArr(string desc) => new { type = "array", description = desc, items = new { type = "string" } };

    // ================================================================
    //  工具执行
    // ================================================================

    /// <summary>执行指定工具（参数为原始 JSON 字符串）。</summary>
    public static async Task<string> ExecuteAsync(string toolName, string argumentsJson, Services.AI.IAiProvider? provider = null, CancellationToken ct = default)
    {
        // 在执行开始前检查取消
        ct.ThrowIfCancellationRequested();

        // The outer catch turns any exception, including OperationCanceledException raised after
        // dispatch starts, into readable text; only the ThrowIfCancellationRequested call above,
        // which runs before it, propagates to the caller.
        try
        {
            // This parsed form feeds handlers and the scheduler; the catalog path, the MCP path
            // and the registry path below work from the raw JSON text instead.
            Dictionary<string, JsonElement>? args;
            try
            {
                // Blank input is treated as "{}". Valid JSON whose root is not an object, such as
                // an array, throws here and gets the same quote-escaping error as malformed JSON.
                args = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
            }
            catch (Exception)
            {
                // 反序列化失败提供更详细的错误信息
                var preview = argumentsJson ?? "";
                // Only the first 200 characters of the bad input are echoed, followed by "…", so a
                // huge payload does not flood the model's context.
                if (preview.Length > 200) preview = preview[..200] + "…";
                return "错误：工具参数 JSON 格式有误（常见原因是参数值内包含未转义的英文双引号，如 title=\"xxx\"）。请重试：要么把内部双引号改为转义 \\\"，要么去掉内部引号改用其他措辞。原始参数片段：" + preview;
            }

            // Reached for the literal JSON null, which deserializes to a null dictionary without
            // throwing.
            if (args == null) return "错误：无法解析工具参数";

            // 通过工具目录解析第一方/直接执行工具（tool_call 与 mcp 门禁工具除外）
            var resolved = ToolCatalog.Instance.Resolve(toolName);
            // The catalog gets the first try. A first-party tool, or one marked DirectExecute,
            // that has a delegate runs with the raw JSON and skips every branch below. tool_call
            // and mcp are excluded so they always reach their own unpacking logic.
            if (resolved?.Execute != null && (resolved.Source == ToolSource.FirstParty || resolved.DirectExecute)
                && toolName is not ("tool_call" or "mcp"))
                return await resolved.Execute(argumentsJson ?? "{}", provider, ct).ConfigureAwait(false);

            // ---- tool_* 前缀：去掉前缀后按真实名称分发（tool_call 除外）----
            if (toolName.StartsWith("tool_"))
            {
                // Strips the five-character "tool_" prefix: "tool_image_to_text" becomes
                // "image_to_text".
                var realName = toolName[5..];
                // tool_call is left for its own branch further down, which unpacks the target name
                // before calling back in.
                if (realName != "call")
                {
                    // Normally the bare name is used from here on. For example tool_search stays
                    // "tool_search" for the local handler unless an external MCP tool named
                    // "search" exists, in which case "search" is dispatched.
                    var effectiveName = realName;
                    // search/describe 没有同名外部工具时保留原名，交给本地处理器
                    if (effectiveName is "search" or "describe"
                        && !ExternalMcpManager.Instance.ListTools().Any(t => t.Name.Equals(effectiveName, StringComparison.OrdinalIgnoreCase)))
                        effectiveName = toolName;

                    // Handlers are tried before the scheduler, external MCP and the registry, so a
                    // handler that claims the bare name wins over an external or registry tool
                    // with the same name.
                    foreach (var handler in _toolHandlers)
                    {
                        if (handler.HandledTools.Contains(effectiveName))
                            return await handler.ExecuteAsync(effectiveName, args, provider, ct);
                    }

                    // The scheduler tools are built in, as a direct call reaches them.
                    if (HandleScheduleTool(effectiveName, args) is { } scheduled)
                        return scheduled;

                    // External and registry calls get the arguments as an object dictionary built
                    // again from the raw JSON, whose values are boxed JsonElements.
                    var arguments = JsonSerializer.Deserialize<Dictionary<string, object>>(argumentsJson ?? "{}") ?? new();
                    var mcpManager = ExternalMcpManager.Instance;
                    // The external check matches the name case-insensitively, and a tool
                    // McpToolGate marks as broken is refused with the gate's reason before any
                    // call is made.
                    if (mcpManager.ListTools().Any(t => t.Name.Equals(effectiveName, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (McpToolGate.IsBroken(effectiveName))
                            return ToolError(McpToolGate.BlockReason(effectiveName));
                        try
                        {
                            // Any exception from the client call is turned into an error string by
                            // the catch below, so it never reaches the outer catch.
                            var mcpResult = await mcpManager.CallToolAsync(effectiveName, arguments, 120);
                            // A result that contains the substring "\"error\"" anywhere counts as
                            // a failure and is wrapped with the tool name. For example
                            // {"error":"timeout"} becomes an execution-failed message that quotes
                            // the whole result.
                            if (!mcpResult.Contains("\"error\""))
                                return mcpResult;
                            return $"错误：工具 '{effectiveName}' 执行失败: {mcpResult}";
                        }
                        catch (Exception ex)
                        {
                            return $"错误：MCP 工具 '{effectiveName}' 调用异常: {ex.Message}";
                        }
                    }

                    // ---- 本地工具注册表按真实名称查找 ----
                    var localResult = await ToolRegistry.CallAsync(effectiveName, arguments);
                    if (localResult.Success)
                        return AppendDataEmbeds(localResult.Message, localResult.Data);
                    // 只有真正的"工具不存在"才给出未找到提示，其他业务失败直接报错
                    if (!string.IsNullOrWhiteSpace(localResult.Message) && !localResult.Message.Contains("未找到"))
                        return $"错误：工具 '{effectiveName}' 执行失败: {localResult.Message}";

                    // 给出更明确的错误: 列出已激活的MCP服务
                    var activeServices = string.Join(", ", mcpManager.ActiveClients.Select(c => c.SkillName));
                    // The not-found reply lists the active MCP service names, or a placeholder
                    // when there are none, and points the model to find_tools.
                    return $"错误：工具 '{effectiveName}' 未找到。已激活的MCP服务: {(string.IsNullOrEmpty(activeServices) ? "无" : activeServices)}。请用 find_tools 搜索可用工具。";
                }
            }

            // ---- 搜索/描述本地工具 ----
            if (toolName is "find_tools" or "tool_describe")
            {
                // The handler receives the full name, unlike the tool_ branch above, which passes
                // the bare one.
                foreach (var handler in _toolHandlers)
                {
                    if (handler.HandledTools.Contains(toolName))
                        return await handler.ExecuteAsync(toolName, args, provider, ct);
                }
                // Uses ToolError so this reply starts with the same error prefix as other errors
                // from this class.
                return ToolError("搜索/描述工具未注册");
            }

            // ---- tool_call 统一入口（从 LLM JSON 参数直接分发） ----
            // LLM 调用格式: tool_call(name="image_to_text", arguments="{...}")
            if (toolName == "tool_call")
            {
                // "tool" is read before "name", so when both are given, tool decides the target.
                var innerToolName = GetStr(args, "tool") ?? GetStr(args, "name") ?? "";
                if (string.IsNullOrWhiteSpace(innerToolName))
                    return "错误: tool_call 需要 tool 参数指定目标工具名";
                // 兼容: 用户可能传入不带 tool_ 前缀的名称(如 image_to_text)
                if (!innerToolName.StartsWith("tool_"))
                    innerToolName = "tool_" + innerToolName;

                // The inner arguments end up as one JSON text, because ExecuteAsync is called
                // again and parses from scratch.
                string innerArgsJson;
                // A string value is taken as the JSON it contains, and any other value as its raw
                // JSON. For example arguments:"{\"x\":1}" and arguments:{"x":1} both give {"x":1}.
                if (args.TryGetValue("arguments", out var innerArgsEl))
                {
                    innerArgsJson = innerArgsEl.ValueKind == System.Text.Json.JsonValueKind.String
                        ? innerArgsEl.GetString() ?? "{}"
                        : innerArgsEl.GetRawText();
                }
                else
                {
                    // With no arguments key, every other key except tool and name becomes the
                    // inner argument object. For example tool_call(name="image_to_text",
                    // path="a.png") gives {"path":"a.png"}.
                    var freeArgs = args
                        .Where(kv => kv.Key != "tool" && kv.Key != "name")
                        .ToDictionary(kv => kv.Key, kv => (object?)kv.Value);
                    // When nothing is left after removing tool and name, the inner call gets "{}".
                    innerArgsJson = freeArgs.Count > 0
                        ? JsonSerializer.Serialize(freeArgs) : "{}";
                }

                // A string arguments value that is blank is turned into "{}" so the recursive call
                // does not send empty text on to the dispatch paths.
                if (string.IsNullOrWhiteSpace(innerArgsJson)) innerArgsJson = "{}";

                // 递归派发: tool_call(name=xxx) → tool_xxx 的标准执行路径
                return await ExecuteAsync(innerToolName, innerArgsJson, provider, ct);
            }

            // ---- 本地工具处理器 ----
            foreach (var handler in _toolHandlers)
            {
                // Names without a tool_ prefix, other than the special ones above, go to the first
                // handler that claims the exact name.
                if (handler.HandledTools.Contains(toolName))
                    return await handler.ExecuteAsync(toolName, args, provider, ct);
            }

            // ---- MCP 外部工具（按原始名称）----
            var extManager = ExternalMcpManager.Instance;
            // Raw external names are matched case-insensitively. Unlike the tool_ branch, a result
            // here is returned as is, even when it contains "\"error\"".
            if (extManager.ListTools().Any(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase)))
            {
                if (McpToolGate.IsBroken(toolName))
                    return ToolError(McpToolGate.BlockReason(toolName));
                // Built the same way as in the tool_ branch: JsonElement values boxed in an object
                // dictionary.
                var arguments = JsonSerializer.Deserialize<Dictionary<string, object>>(argumentsJson ?? "{}") ?? new();
                try
                {
                    return await extManager.CallToolAsync(toolName, arguments, 120);
                }
                catch (Exception ex)
                {
                    return $"错误：MCP 工具 '{toolName}' 调用异常: {ex.Message}";
                }
            }

            // ---- Agent 内置定时任务工具 ----
            return HandleScheduleTool(toolName, args) ?? ToolError($"未知工具 '{toolName}'");
        }
        catch (Exception ex)
        {
            // The catch-all reply echoes the full argument text, without the 200-character cut
            // used for parse errors, and asks the model to check its arguments.
            return $"工具执行异常: {ex.Message}\n\n参数: {argumentsJson}\n\n请检查参数格式后重试，或使用其他工具。";
        }
    }

    /// <summary>Agent 内置定时任务工具；其它名称返回 null。</summary>
    private static string? HandleScheduleTool(string toolName, Dictionary<string, JsonElement> args) => toolName switch
    {
        "schedule_add" => HandleScheduleAdd(args),
        "schedule_list" => HandleScheduleList(args),
        "schedule_remove" => HandleScheduleRemove(args),
        _ => null,
    };

    /// <summary>构建标准化的工具错误消息 — 统一格式，LLM 更容易恢复。</summary>
    public static string ToolError(string message) => $"错误：{message}";

    /// <summary>将工具返回的结构化数据追加到 Markdown 消息末尾。
    /// - 字典数据：只追加 markdownEmbed_* 键的值（已是完整 Markdown 片段）
    /// - 非字典数据：序列化为 JSON 代码块追加，便于 LLM 读取数值</summary>
    internal static string AppendDataEmbeds(string message, object? data)
    {
        // Without data the message is returned unchanged, so most registry results pass through
        // untouched.
        if (data == null) return message;
        // The type test matches any Dictionary<string, object> at run time. Other dictionary
        // types, such as Dictionary<string, string>, go down the JSON branch.
        if (data is not Dictionary<string, object?> dict)
        {
            // 非字典数据：尝试序列化为 JSON 代码块
            try
            {
                // Compact JSON keeps numbers readable to the model while using fewer characters.
                var json = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
                // JSON over 3000 characters is cut and ends with "…", so the fence may enclose
                // JSON that no longer parses.
                if (json.Length > 3000) json = json[..3000] + "…";
                // If serialization throws, the catch returns the message alone and the data is
                // dropped.
                return message + "\n\n```json\n" + json + "\n```";
            }
            catch { return message; }
        }

        // Only string values that are not blank, under keys starting with markdownEmbed_, are
        // kept, in the dictionary's own enumeration order; every other key, whatever its value, is
        // ignored.
        var parts = new List<string>();
        foreach (var kvp in dict)
        {
            // 只处理约定好的 Markdown 嵌入键
            if (kvp.Key.StartsWith("markdownEmbed_"))
            {
                if (kvp.Value is string s && !string.IsNullOrWhiteSpace(s))
                    parts.Add(s);
            }
        }

        // 没有 markdownEmbed_ 键时原样返回消息
        if (parts.Count == 0) return message;
        // Each embed goes after a blank line. For example one embed "![chart](a.png)" gives
        // message + "\n\n![chart](a.png)".
        return message + "\n\n" + string.Join("\n\n", parts);
    }

    // ================================================================
    //  通用 JSON 参数取值助手 — 替代散落的 GetStr/GetInt 定义
    // ================================================================

    internal static string? GetStr(Dictionary<string, JsonElement> args, string key)
    {
        // A missing key gives null. A string gives its text, and any other kind gives
        // JsonElement.ToString(): a number 3 gives "3", a JSON false gives "False", and an object
        // gives its raw JSON.
        if (!args.TryGetValue(key, out var el)) return null;
        try { return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString(); }
        catch { return null; }
    }

    internal static int GetInt(Dictionary<string, JsonElement> args, string key, int def = 0)
    {
        if (!args.TryGetValue(key, out var el)) return def;
        // JSON numbers need to fit in Int32, otherwise the catch returns def; 2.5 or 3000000000
        // both give def. Strings are parsed instead, so "42" gives 42 and "abc" gives def.
        try { return el.ValueKind == JsonValueKind.Number ? el.GetInt32() : (int.TryParse(el.ToString(), out var n) ? n : def); }
        catch { return def; }
    }

    /// <summary>安全取 long（LMDB map_size 等超大整数不再溢出）</summary>
    internal static long GetLong(Dictionary<string, JsonElement> args, string key)
    {
        if (!args.TryGetValue(key, out var el)) return 0;
        // Same rules with Int64 and a default of 0, so 3000000000 survives where GetInt would
        // return its default.
        try { return el.ValueKind == JsonValueKind.Number ? el.GetInt64() : (long.TryParse(el.ToString(), out var n) ? n : 0); }
        catch { return 0; }
    }

    /// <summary>截取一行指定长度的文本（LLM 生成的工具说明可能很长） </summary>
    internal static string OneLine(string s) => s.Length > 80 ? s[..80] + "..." : s;

    // ================================================================
    //  以下为方法组【薄代理】= 向后兼容入口。
    //  实现统一在 Agent/Tools/ 下的 IToolHandler 子类。
    // ================================================================

    private static KnowledgeSearchService KnowledgeService =>
        _knowledgeService ??= AppServiceProvider.GetService<KnowledgeSearchService>();

    /// <summary>
    /// This and the pass-throughs below forward to KnowledgeSearchService unchanged. The
    /// KnowledgeService property resolves the service through AppServiceProvider on its first use
    /// and keeps it in _knowledgeService for later calls.
    /// </summary>
    internal static string SearchKb(Dictionary<string, JsonElement> args)
        => KnowledgeService.SearchKb(args);
    internal static async Task<string> SearchContentAsync(Dictionary<string, JsonElement> args)
        => await KnowledgeService.SearchContentAsync(args);
    internal static async Task<string> GetItemAsync(Dictionary<string, JsonElement> args)
        => await KnowledgeService.GetItemAsync(args);
    internal static string ListCategory(Dictionary<string, JsonElement> args)
        => KnowledgeService.ListCategory(args);
    internal static string GetRelatedItems(Dictionary<string, JsonElement> args)
        => KnowledgeService.GetRelatedItems(args);
    internal static string FindPath(Dictionary<string, JsonElement> args)
        => KnowledgeService.FindPath(args);
    internal static async Task<string> SummarizeTopicAsync(
        Dictionary<string, JsonElement> args, AcademicPaperAssistant.Services.AI.IAiProvider provider)
        => await KnowledgeService.SummarizeTopicAsync(args, provider);
    internal static string OpenWikiPage(Dictionary<string, JsonElement> args)
        => KnowledgeService.OpenWikiPage(args);
    internal static List<string> SearchWorkspaceFiles(string query, int maxResults = 4)
        => KnowledgeService.SearchWorkspaceFiles(query, maxResults);
    internal static string GetConfig() => KnowledgeService.GetConfig();
    internal static string GetStats(Dictionary<string, JsonElement> args)
        => KnowledgeService.GetStats(args);

    /// <summary>
    /// The first skill pass-through that runs fills _skillService; every later one reuses that
    /// instance.
    /// </summary>
    private static SkillOperationService SkillService =>
        _skillService ??= AppServiceProvider.GetService<SkillOperationService>();

    /// <summary>
    /// Each skill pass-through hands the parsed arguments to SkillOperationService without changing
    /// them.
    /// </summary>
    internal static string HandleSkill(Dictionary<string, JsonElement> args)
        => SkillService.HandleSkill(args);
    internal static string HandleCreateSkill(Dictionary<string, JsonElement> args)
        => SkillService.HandleCreateSkill(args);
    internal static string HandleReadSkill(Dictionary<string, JsonElement> args)
        => SkillService.HandleReadSkill(args);
    internal static async Task<string> HandleEditSkillAsync(Dictionary<string, JsonElement> args)
        => await SkillService.HandleEditSkillAsync(args);
    internal static async Task<string> HandleInstallSkill(Dictionary<string, JsonElement> args)
        => await SkillService.HandleInstallSkill(args);
    internal static string HandleUninstallSkill(Dictionary<string, JsonElement> args)
        => SkillService.HandleUninstallSkill(args);
    internal static string HandleReloadSkills()
        => SkillService.HandleReloadSkills();

    /// <summary>
    /// Memory pass-throughs resolve and cache MemoryOperationService in the same way as the skill
    /// service.
    /// </summary>
    private static MemoryOperationService MemoryService =>
        _memoryService ??= AppServiceProvider.GetService<MemoryOperationService>();

    /// <summary>
    /// Each memory pass-through forwards the parsed arguments without changing them.
    /// </summary>
    internal static string HandleSaveMemory(Dictionary<string, JsonElement> args)
        => MemoryService.HandleSaveMemory(args);
    internal static string HandleRecallMemory(Dictionary<string, JsonElement> args)
        => MemoryService.HandleRecallMemory(args);
    internal static string HandleListMemory(Dictionary<string, JsonElement> args)
        => MemoryService.HandleListMemory(args);
    internal static string HandleDeleteMemory(Dictionary<string, JsonElement> args)
        => MemoryService.HandleDeleteMemory(args);
    internal static string HandleRestoreMemory(Dictionary<string, JsonElement> args)
        => MemoryService.HandleRestoreMemory(args);

    // ================================================================
    //  辅助方法
    // ================================================================

    // 缓存工具名 -> 短描述（和工具定义同一来源，保证一致）
    private static Dictionary<string, string>? _toolDescLookup;
    /// <summary>
    /// Guards the one-time build of _toolDescLookup in EnsureToolDescLookup.
    /// </summary>
    private static readonly object _toolDescLock = new();

    /// <summary>根据工具名查表返回短句描述（最大 40 字，用于 UI 条目显示）。
    /// 查找策略：直接名称 → tool_ 前缀变体 → 不带 tool_ 前缀变体 → 外部MCP服务（跨前缀匹配）。
    /// 失败时返回空字符串。</summary>
    public static string GetToolShortDescription(string toolName)
    {
        // Null or blank names return "" at once, without building the lookup.
        if (string.IsNullOrWhiteSpace(toolName)) return "";
        // The lookup is built at most once; tools that appear later can still be found by the
        // external MCP step below.
        EnsureToolDescLookup();

        // 1. 直接名称查内部工具描述
        foreach (var key in GetNameVariants(toolName))
        {
            // Name variants are tried as given first, then with the tool_ prefix toggled. For
            // example "search_kb" also tries "tool_search_kb", and "tool_search_kb" also tries
            // "search_kb".
            if (_toolDescLookup!.TryGetValue(key, out var desc)) return desc!;
        }

        // 2. 直接名称查 McpConstants.ToolDescriptions（兜底：tool_describe 能查到的工具）
        foreach (var key in GetNameVariants(toolName))
        {
            // McpConstants is keyed by bare registry names, so it is the stripped variant that
            // usually hits here.
            if (McpConstants.ToolDescriptions.TryGetValue(key, out var mcpDesc))
                return ExtractShortDesc(mcpDesc.Description);
        }

        // 3. 外部 MCP 服务（支持原始名与 tool_ 前缀跨匹配）
        try
        {
            // Enumerating clients can throw while they change; the catch below then returns ""
            // instead of failing the UI.
            foreach (var client in ExternalMcpManager.Instance.ActiveClients)
            {
                foreach (var rawName in GetNameVariants(toolName))
                {
                    var ext = client.DiscoveredTools.FirstOrDefault(t => t.Name.Equals(rawName, StringComparison.OrdinalIgnoreCase));
                    if (ext != null && !string.IsNullOrWhiteSpace(ext.Description))
                        return ExtractShortDesc(ext.Description);
                }
            }
        }
        catch { /* 描述查询不影响执行 */ }

        // No match in any of the three sources gives "", which the UI can show as no description.
        return "";
    }

    /// <summary>返回工具名的两个等价形态：原始名 和 带 tool_ 前缀名。</summary>
    private static IEnumerable<string> GetNameVariants(string toolName)
    {
        // Always yields exactly two names: the input, then the input with tool_ removed or added.
        yield return toolName;
        if (toolName.StartsWith("tool_"))
            yield return toolName[5..];
        else
            yield return "tool_" + toolName;
    }

    /// <summary>当 AI 通过 tool_call 通用包装器调用工具时，
    /// 输入里含真实工具名 (name 字段)。此方法取出真实名（去掉 tool_ 前缀），
    /// 用于进度面板显示。
    ///
    /// 输入示例:
    ///   tool_call({"name":"tool_image_to_text","arguments":"{}"})
    ///   → 返回 "image_to_text"
    ///
    /// 非 tool_call 时返回原始 toolName。解析失败也回退到原始 toolName。</summary>
    public static string UnpackToolCallName(string toolName, string toolInput)
    {
        // Every name except tool_call is returned unchanged without parsing.
        if (toolName != "tool_call") return toolName;
        try
        {
            // Unlike the tool_call branch of ExecuteAsync, name is checked before tool here. A
            // non-string value throws inside GetString, and the catch below then falls back to
            // tool_call.
            using var doc = System.Text.Json.JsonDocument.Parse(toolInput);
            var root = doc.RootElement;
            // AI 可能用 name 或 tool 作为目标工具名字段
            var name = root.TryGetProperty("name", out var np) ? np.GetString()
                     : root.TryGetProperty("tool", out var tp) ? tp.GetString() : null;
            // The prefix is stripped case-insensitively: "TOOL_image_to_text" gives
            // "image_to_text".
            if (!string.IsNullOrWhiteSpace(name))
                return name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
                    ? name[5..]
                    : name;
        }
        catch { }
        // Blank or unparseable input leaves the progress panel showing "tool_call".
        return toolName; // 解析失败，回退
    }

    /// <summary>构建工具名 → 短描述的查表 Dictionary（懒加载，一次性）。</summary>
    private static void EnsureToolDescLookup()
    {
        // Double-checked lock: the first check avoids locking once the table exists, and the
        // second stops two threads that waited on the lock from both building it.
        if (_toolDescLookup != null) return;
        lock (_toolDescLock)
        {
            if (_toolDescLookup != null) return;
            var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Built from the full, unfiltered definitions through the cached path, so every
            // scene's tools are covered.
            foreach (var def in GetToolDefinitions())
            {
                var name = def.Function.Name;
                var desc = def.Function.Description ?? "";
                var shortDesc = ExtractShortDesc(desc);
                // Tools whose short form is blank are left out, so a lookup for them goes on to
                // McpConstants and external MCP.
                if (!string.IsNullOrWhiteSpace(shortDesc))
                    lookup[name] = shortDesc;
            }
            // The finished dictionary is published in one assignment only after it is full, so
            // readers outside the lock never see it half built.
            _toolDescLookup = lookup;
        }
    }

    /// <summary>从工具描述中提取首个短句，不超过 40 字。</summary>
    private static string ExtractShortDesc(string desc)
    {
        // Blank descriptions give "".
        if (string.IsNullOrWhiteSpace(desc)) return "";
        // 截止到第一个句号、逗号或换行
        var end = desc.IndexOfAny(new[] { '。', '.', '\n', '，' });
        // end == 0, a description starting with a stop character, keeps the whole text rather than
        // returning an empty string.
        var part = end > 0 ? desc[..end] : desc;
        // The 40-character cut happens before Trim, so leading spaces count toward the limit.
        if (part.Length > 40) part = part[..40] + "…";
        return part.Trim();
    }

    /// <summary>创建定时任务：interval 为 "every N单位" 时按固定间隔，否则按 cron 表达式。</summary>
    internal static string HandleScheduleAdd(Dictionary<string, JsonElement> args)
    {
        // Trimmed and lowercased so "Daily Report " and "daily report" refer to the same task;
        // HandleScheduleRemove uses the same normalization.
        var name = GetStr(args, "name")?.Trim().ToLower();
        if (string.IsNullOrWhiteSpace(name)) return "错误: name 不能为空";

        // The prompt is stored as sent, without trimming.
        var prompt = GetStr(args, "prompt");
        if (string.IsNullOrWhiteSpace(prompt)) return "错误: prompt 不能为空";

        // The schema offers cron or interval_minutes; interval stays for the forms the description names.
        var minutes = GetInt(args, "interval_minutes");
        // The first non-blank of interval, cron and interval_minutes wins. For example cron "0 9 *
        // * *" with interval_minutes 60 uses the cron; interval_minutes 60 alone gives "every
        // 60min".
        var interval = new[] { GetStr(args, "interval"), GetStr(args, "cron"), minutes > 0 ? $"every {minutes}min" : "" }.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
        // Only the text "false", in any case, disables the task; a missing value enables it. A
        // JSON false is read by GetStr as "False", so it disables too.
        var enabled = !string.Equals(GetStr(args, "enabled"), "false", StringComparison.OrdinalIgnoreCase);
        // Reached when interval, cron and interval_minutes are all missing or blank, or
        // interval_minutes is zero or negative.
        if (string.IsNullOrWhiteSpace(interval))
            return "错误: interval 不能为空。如 every 2h / 0 8 * * *";

        // 传入当前 session ID，让定时任务在正确的项目会话上下文中执行
        var sessionId = CurrentSessionId ?? "";

        // The "every " prefix, in any case, selects a fixed interval. Anything else, including "9
        // 30", is passed to the scheduler as a cron expression. The task is stored with the
        // current session id, or "" when there is none.
        if (interval.StartsWith("every ", StringComparison.OrdinalIgnoreCase))
        {
            // Leading digits give the count, and the rest, lowercased, gives the unit. For example
            // "every 90min" is 90 minutes, and "every hour" has no digits, so the count stays 1
            // and the unit "hour" gives one hour.
            var intervalStr = interval["every ".Length..].Trim();
            var num = 1;
            var numStr = new string(intervalStr.TakeWhile(char.IsDigit).ToArray());
            if (!string.IsNullOrEmpty(numStr)) int.TryParse(numStr, out num);
            var unit = intervalStr[numStr.Length..].ToLower();
            // Units other than min/m, h/hour and d/day fall back to one hour.
            var ts = unit switch
            {
                "min" or "m" => TimeSpan.FromMinutes(num),
                "h" or "hour" => TimeSpan.FromHours(num),
                "d" or "day" => TimeSpan.FromDays(num),
                _ => TimeSpan.FromHours(1),
            };
            // The interval form passes only the TimeSpan; the cron form below passes TimeSpan.Zero
            // and the expression.
            AgentScheduler.Add(name!, prompt, sessionId, interval: ts, enabled: enabled);
        }
        else
        {
            AgentScheduler.Add(name!, prompt, sessionId, TimeSpan.Zero, cronExpression: interval, enabled: enabled);
        }

        // Read back after Add so the reply can show the next run time that the scheduler computed.
        var task = AgentScheduler.Get(name!)!;
        // No next run means the scheduler could not parse the time and stored the task disabled with its warning.
        if (task.NextRunAt == DateTime.MaxValue) return task.LastResult ?? "";
        // The next run is shown as month-day and hour:minute, for example 03-14 09:00.
        return $"✅ 定时任务 '{name}' 已创建。下次执行: {task.NextRunAt:MM-dd HH:mm}";
    }

    internal static string HandleScheduleList(Dictionary<string, JsonElement> args)
        => AgentScheduler.GetSummary();

    internal static string HandleScheduleRemove(Dictionary<string, JsonElement> args)
    {
        // The name is normalized the same way as in HandleScheduleAdd, so names that differ only
        // in case or surrounding spaces match.
        var name = GetStr(args, "name")?.Trim().ToLower();
        if (string.IsNullOrWhiteSpace(name)) return "错误: name 不能为空";
        // Remove's boolean chooses between the cancelled message and a not-found message; neither
        // starts with an error prefix.
        return AgentScheduler.Remove(name) ? $"✅ 已取消定时任务: {name}" : $"未找到任务: {name}";
    }

    /// <summary>
    /// Runs one sub-agent after the user confirms. subagent_type sets both the display name and the
    /// type, "task" is preferred over "prompt", and zero iteration or timeout values leave the
    /// defaults to the run.
    /// </summary>
    internal static async Task<string> HandleSubAgentAsync(Dictionary<string, JsonElement> args, IAiProvider provider)
    {
        // A null provider is refused before any prompt is shown, since AgentRuntime needs one.
        if (provider == null) return "错误: 子Agent需要AI Provider";

        var task = new SubAgentTask
        {
            Name = GetStr(args, "subagent_type") ?? "sub",
            Task = GetStr(args, "task") ?? GetStr(args, "prompt") ?? "",
            Type = GetStr(args, "subagent_type") ?? "general-purpose",
            Model = GetStr(args, "model") ?? "",
            Tools = GetStr(args, "tools") ?? "",
            Isolation = GetStr(args, "isolation") ?? "shared",
            MaxIterations = GetInt(args, "max_iterations"),
            TimeoutSeconds = GetInt(args, "timeout"),
        };

        // An empty task is refused before the confirmation dialog is shown.
        if (string.IsNullOrWhiteSpace(task.Task))
            return "错误: 子Agent任务描述不能为空";

        // ---- 知情同意: 子Agent 可执行读写操作，创建前确认一次，避免误触发 ----
        try
        {
            // Every line of the task is prefixed with "> " so the whole task shows as one quote
            // block in the dialog.
            var preview = $"即将启动子Agent [{task.Type}] 执行以下任务：\n\n> {task.Task.Replace("\n", "\n> ")}\n\n" +
                          $"{(task.MaxIterations > 0 ? $"预估最多 {task.MaxIterations} 轮迭代" : "迭代轮数自动")}，确认启动？";
            var answer = await Interaction.AgentInteractionService.Instance.AskQuestionAsync(new Interaction.QuestionRequest
            {
                Question = preview,
                Type = Interaction.QuestionType.Confirm,
                ToolName = "agent",
                ToolInputPreview = "类型: " + task.Type + (task.MaxIterations > 0 ? $", 最大迭代: {task.MaxIterations}" : ""),
            });
            // A declined confirmation returns a plain message rather than an error, so the model
            // can tell a user refusal from a failure.
            if (!answer.Confirmed)
                return "用户取消了子Agent执行。";
        }
        catch { /* 交互通道异常时不阻塞（无 UI 环境，如测试） */ }

        // No blackboard topics or outer token are passed, so only the sub-agent's own timeout
        // limits this run.
        var result = await RunSingleSubAgentAsync(task, provider);

        // Success or failure only changes the icon and the heading text; the content is included
        // either way.
        var status = result.Success ? "✅" : "❌";
        var content = result.Success
            ? $"## {status} 子Agent [{task.Type}] 完成\n\n{result.Content}"
            : $"## {status} 子Agent [{task.Type}] 失败\n\n{result.Content}";
        // The footer reports iterations, tokens and elapsed milliseconds, the last measured from
        // before tool selection began.
        return content + $"\n\n(迭代 {result.Iterations} 轮, Token: {result.TotalTokens}, 耗时 {result.ElapsedMs}ms)";
    }

    /// <summary>子Agent任务定义</summary>
    private class SubAgentTask
    {
        /// <summary>
        /// Used as the trace-id segment, the sandbox folder key, the blackboard publisher and the
        /// research-note title prefix.
        /// </summary>
        public string Name = "";
        public string Task = "";
        public string Type = "";
        public string Model = "";
        /// <summary>
        /// A comma-separated list that can only narrow the tool set from the agent definition; it
        /// never adds tools.
        /// </summary>
        public string Tools = "";
        /// <summary>
        /// Only the exact, case-sensitive value "sandbox" turns on sandboxing; every other value
        /// runs without it.
        /// </summary>
        public string Isolation = "";
        public int MaxIterations;      // 最大迭代次数(0=按类型默认)
        public int TimeoutSeconds;     // 超时秒数(0=默认120s)
    }

    /// <summary>子Agent执行结果</summary>
    private class SubAgentResult
    {
        /// <summary>
        /// Set from SubAgentOutcome and then possibly forced false when the run was aborted or hit
        /// an exception.
        /// </summary>
        public bool Success;
        public string Content = "";
        public int Iterations;
        public int TotalTokens;
        /// <summary>
        /// Filled from a stopwatch started before the definition lookup, so setup time is included.
        /// </summary>
        public long ElapsedMs;
    }

    // ----------------------------------------------------------------
    //  并行子Agent — 弥补会话隔离的局限
    // ----------------------------------------------------------------

    /// <summary>并行启动多个子Agent（最多4个），通过黑板共享发现，汇总各Agent报告与待审核图表。
    /// strategy=any 时任一完成即取消其余；timeout 为全局超时秒数。</summary>
    internal static async Task<string> HandleAgentParallel(Dictionary<string, JsonElement> args, IAiProvider provider)
    {
        // The provider is checked before anything else, as in HandleSubAgentAsync.
        if (provider == null) return "错误: 并行子Agent需要AI Provider";

        // More than four valid tasks are refused outright rather than trimmed.
        const int maxParallel = 4;
        var tasks = new List<SubAgentTask>();
        // Items without task text are dropped, but the index still counts them. For example with
        // tasks [{task:""},{task:"x"}] the kept item is named agent_2.
        if (args.TryGetValue("tasks", out var tasksEl) && tasksEl.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in tasksEl.EnumerateArray())
            {
                index++;
                var subTask = new SubAgentTask
                {
                    Name = item.TryGetProperty("name", out var nameEl) ? nameEl.GetString() ?? $"agent_{index}" : $"agent_{index}",
                    Task = item.TryGetProperty("task", out var taskEl) ? taskEl.GetString() ?? "" : "",
                    Type = item.TryGetProperty("subagent_type", out var typeEl) ? typeEl.GetString() ?? "general-purpose" : "general-purpose",
                    Tools = item.TryGetProperty("tools", out var toolsEl) ? toolsEl.GetString() ?? "" : "",
                    Isolation = item.TryGetProperty("isolation", out var isoEl) ? isoEl.GetString() ?? "shared" : "shared",
                    MaxIterations = item.TryGetProperty("max_iterations", out var iterEl) && iterEl.TryGetInt32(out var iterVal) ? iterVal : 0,
                    TimeoutSeconds = item.TryGetProperty("timeout", out var timeoutEl) && timeoutEl.TryGetInt32(out var timeoutVal) ? timeoutVal : 0,
                };
                if (!string.IsNullOrWhiteSpace(subTask.Task))
                    tasks.Add(subTask);
            }
        }

        // Reached when tasks is missing, is not an array, or every item lacks task text.
        if (tasks.Count == 0)
            return "错误: agent_parallel 需要 tasks 数组，每项含 task 和 subagent_type";
        if (tasks.Count > maxParallel)
            return $"错误: 一次最多并行 {maxParallel} 个子Agent，当前 {tasks.Count} 个。请分批执行。";

        // ---- 知情同意: 启动前一次性确认全部子Agent ----
        try
        {
            // Each task is shortened to 80 characters in the dialog list, so long tasks do not
            // hide the others.
            var taskList = string.Join("\n", tasks.Select(t => $"  - **{t.Name}** [{t.Type}]: {(t.Task.Length > 80 ? t.Task[..80] + "..." : t.Task)}"));
            var answer = await Interaction.AgentInteractionService.Instance.AskQuestionAsync(new Interaction.QuestionRequest
            {
                Question = $"即将并行启动 {tasks.Count} 个子Agent：\n\n{taskList}\n\n确认启动全部子Agent？",
                Type = Interaction.QuestionType.Confirm,
                ToolName = "agent_parallel",
                ToolInputPreview = $"{tasks.Count} 个子Agent, 类型: {string.Join(", ", tasks.Select(t => t.Type).Distinct())}",
            });
            if (!answer.Confirmed)
                return "用户取消了并行子Agent执行。";
        }
        catch { /* 交互通道异常时不阻塞 */ }

        // These two topics are cleared before any sub-agent starts, so the summary shows only
        // entries published during this run.
        BlackboardService.Instance.Clear("search_results");
        BlackboardService.Instance.Clear("files_created");
        // Only "any" changes how the run waits; every other value waits for all sub-agents.
        var strategy = (GetStr(args, "strategy") ?? "all").Trim().ToLowerInvariant();
        // 0 or a missing value means no global deadline; each sub-agent's own timeout still
        // applies.
        var globalTimeout = GetInt(args, "timeout");
        // Every sub-agent's linked token hangs off this source, so cancelling it, by the deadline
        // or by the "any" strategy, stops them all.
        using var globalCts = new CancellationTokenSource();
        if (globalTimeout > 0)
            globalCts.CancelAfter(TimeSpan.FromSeconds(globalTimeout));

        var startedAt = DateTime.UtcNow;
        var progressReports = new List<string>();
        var lockObj = new object();

        // Each sub-agent shares the two blackboard topics and the global token. A thrown exception
        // becomes a failed result, so Task.WhenAll below never faults.
        Func<SubAgentTask, Task<(string Name, SubAgentResult Result)>> runOne = async subTask =>
        {
            var subStartedAt = DateTime.UtcNow;
            try
            {
                var subResult = await RunSingleSubAgentAsync(subTask, provider, new[] { "search_results", "files_created" }, globalCts.Token);
                var seconds = (DateTime.UtcNow - subStartedAt).TotalSeconds;
                lock (lockObj)
                {
                    progressReports.Add($"- {(subResult.Success ? "✅" : "❌")} **{subTask.Name}** [{subTask.Type}]: {subResult.Iterations}轮/{subResult.TotalTokens}token/{seconds:F1}s");
                }
                return (subTask.Name, subResult);
            }
            catch (Exception ex)
            {
                lock (lockObj)
                {
                    progressReports.Add($"- ❌ **{subTask.Name}**: {ex.Message}");
                }
                return (subTask.Name, new SubAgentResult { Success = false, Content = ex.Message });
            }
        };

        // The Select runs runOne for each task as ToArray enumerates it, so all sub-agents start
        // before anything is awaited.
        var running = tasks.Select(runOne).ToArray();
        // With "any", the first sub-agent to finish, whether it succeeded or failed, cancels the
        // rest through the shared token.
        if (string.Equals(strategy, "any", StringComparison.OrdinalIgnoreCase))
        {
            await Task.WhenAny(running);
            globalCts.Cancel();
        }
        // Still awaits every task after an "any" cancel so their cancelled results can be
        // reported; the results keep the order of the input tasks.
        var results = await Task.WhenAll(running);
        var elapsedSeconds = (DateTime.UtcNow - startedAt).TotalSeconds;

        // ---- 子Agent 产出的待审核图表：批量打开审核页 ----
        var pendingDiagrams = new List<Interaction.PendingDiagramEntry>();
        // Reads up to 100 pending diagrams. Entries that do not deserialize, or whose file no
        // longer exists, are skipped without notice.
        foreach (var entry in BlackboardService.Instance.Read("pending_diagrams", 100))
        {
            try
            {
                var diagram = JsonSerializer.Deserialize<Interaction.PendingDiagramEntry>(entry.Content);
                if (diagram != null && File.Exists(diagram.FilePath))
                    pendingDiagrams.Add(diagram);
            }
            catch { }
        }

        var diagramReport = "";
        if (pendingDiagrams.Count > 0)
        {
            try
            {
                // The review results are matched to the diagrams by index; a diagram with no
                // matching result is marked as not confirmed.
                var review = await Interaction.AgentInteractionService.Instance.OpenBatchReviewPageAsync(pendingDiagrams);
                // Cleared after the review is opened so the next parallel run does not review the
                // same diagrams again.
                BlackboardService.Instance.Clear("pending_diagrams");
                var reviewSb = new System.Text.StringBuilder();
                reviewSb.AppendLine($"\n## 📊 批量图表审核 ({pendingDiagrams.Count} 张)");
                for (int i = 0; i < pendingDiagrams.Count; i++)
                {
                    var itemResult = i < review.IndividualResults.Count ? review.IndividualResults[i] : null;
                    var mark = itemResult?.Confirmed == true ? "✅" : "❌";
                    // The output path is shown only for a confirmed diagram whose result has a
                    // non-null path.
                    var output = itemResult?.Confirmed == true && itemResult?.OutputPath != null ? " → `" + itemResult.OutputPath + "`" : "";
                    reviewSb.AppendLine($"- {mark} **{pendingDiagrams[i].Title}**{output}");
                }
                diagramReport = reviewSb.ToString();
            }
            catch
            {
                // When the review page fails, the topic is still cleared and the diagrams are only
                // listed by title and path.
                BlackboardService.Instance.Clear("pending_diagrams");
                diagramReport = $"\n## 📊 图表已生成 ({pendingDiagrams.Count} 张，审核页不可用)\n";
                foreach (var diagram in pendingDiagrams)
                    diagramReport += $"- 📄 **{diagram.Title}**: `{diagram.FilePath}`\n";
            }
        }

        // ---- 黑板协作汇总 ----
        var blackboardSummary = "";
        // At most 20 search entries and 10 file entries go into the summary.
        var searchEntries = BlackboardService.Instance.Read("search_results", 20);
        var fileEntries = BlackboardService.Instance.Read("files_created", 10);
        if (searchEntries.Count > 0 || fileEntries.Count > 0)
        {
            blackboardSummary = "\n\n## 🤝 黑板协作汇总\n";
            if (searchEntries.Count > 0)
            {
                blackboardSummary += "### 搜索发现\n";
                foreach (var entry in searchEntries)
                    blackboardSummary += $"- [{entry.Publisher}] {entry.Content}\n";
            }
            if (fileEntries.Count > 0)
            {
                blackboardSummary += "### 文件产出\n";
                foreach (var entry in fileEntries)
                    blackboardSummary += $"- [{entry.Publisher}] {entry.Content}\n";
            }
        }

        // The report order is: header, one section per agent, blackboard summary, diagram review,
        // the synthesize hint, and a warning when any sub-agent failed.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## 🚀 并行子Agent完成 ({tasks.Count}个, {elapsedSeconds:F1}s)\n");
        sb.AppendLine("### 各Agent报告");
        foreach (var (name, subResult) in results)
        {
            var icon = subResult.Success ? "✅" : "❌";
            sb.AppendLine($"\n#### {icon} {name}");
            // A short conclusion is pulled out and shown before the full content so the parent can
            // scan results quickly.
            var conclusion = ExtractSubAgentConclusion(subResult.Content);
            if (!string.IsNullOrWhiteSpace(conclusion))
                sb.AppendLine($"📌 **结论**: {conclusion}");
            sb.AppendLine(subResult.Content);
            if (subResult.Iterations > 0)
                sb.AppendLine($"*(迭代{subResult.Iterations}轮, Token:{subResult.TotalTokens})*");
        }
        if (!string.IsNullOrWhiteSpace(blackboardSummary))
            sb.AppendLine(blackboardSummary);
        if (!string.IsNullOrWhiteSpace(diagramReport))
            sb.AppendLine(diagramReport);
        sb.AppendLine("\n---");
        sb.AppendLine("> 💡 **汇总提示**：以上是各子Agent的独立结果。如需把它们整合为一份统一产出（合并去重 / 拼装文档 / 归纳要点 / 生成报告），请调用 `synthesize(results=[{name,content},...], goal=\"...\", format=\"...\")` 完成最后汇总。");
        // The warning line is added only when at least one sub-agent reported failure.
        if (results.Any(r => !r.Result.Success))
            sb.AppendLine("> ⚠\uFE0F 有子Agent失败，汇总时请说明失败项的影响，并视情况建议重跑或调整方案。");
        return sb.ToString();
    }

    /// <summary>子 Agent 禁用的工具：agent/mcp/agent_parallel 以及技能安装/卸载/编辑类工具，
    /// 带不带 tool_ 前缀都一律禁用（tool_call 是派发壳，不做前缀归一化）。</summary>
    private static bool IsSubAgentForbiddenTool(string? toolName)
    {
        // A definition without a name is dropped from the sub-agent's tools rather than sent on.
        if (string.IsNullOrWhiteSpace(toolName)) return true; // 没名字保守禁用,而非放行
        // The tool_ prefix is removed case-insensitively, except from tool_call. For example
        // "TOOL_mcp_call" becomes "mcp_call" and is blocked, while "tool_call" stays as it is and
        // passes this check.
        var norm = toolName.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
                   && !toolName.Equals("tool_call", StringComparison.OrdinalIgnoreCase)
            ? toolName[5..] : toolName; // tool_call 是派发壳,不归一化
        // Blocks agent, agent_parallel and every name starting with "mcp", so a sub-agent cannot
        // start further agents or reach the mcp entry point.
        if (norm.Equals("agent", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("agent_parallel", StringComparison.OrdinalIgnoreCase)
            || norm.StartsWith("mcp", StringComparison.OrdinalIgnoreCase)) return true;
        // Skill install, uninstall, manage, edit and create names are blocked as well; reading and
        // using skills stays allowed.
        return norm.Equals("skill_install", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("install_skill", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("uninstall_skill", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("skill_manage", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("edit_skill", StringComparison.OrdinalIgnoreCase)
            || norm.Equals("create_skill", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>执行单个子Agent（从 HandleSubAgent 提取，支持并行调用）。
    /// CancellationToken 联动：外部取消或子Agent自身超时都会中止执行。</summary>
    private static async Task<SubAgentResult> RunSingleSubAgentAsync(SubAgentTask task, Services.AI.IAiProvider provider, string[]? blackboardTopics = null, CancellationToken outerCt = default)
    {
        // The result starts out as failed with empty content and is filled in as the run goes.
        var result = new SubAgentResult();
        // The stopwatch covers the whole run, including setup, and is read even after an
        // exception.
        var sw = Stopwatch.StartNew();

        // The catch at the end turns any failure during setup or reporting, such as an unknown
        // definition type, into a failed result instead of an exception.
        try
        {
            // 查找子Agent定义 — 在 try 内部加载,避免构造期异常
            var agentDef = AgentDefinitionRegistry.Instance.Resolve(task.Type);
            // Draw.io handling depends on the resolved definition's Type, not on the text the
            // caller passed.
            var isDrawio = agentDef.Type.Equals("drawio", StringComparison.OrdinalIgnoreCase);
            // Starts from the full, unfiltered cached list; the definition's SelectTools then
            // narrows it.
            var allTools = GetToolDefinitions();
            // 按定义白名单过滤;白名单之外/被禁用的一律不下发
            var subTools = agentDef.SelectTools(allTools).Where(t => !IsSubAgentForbiddenTool(t.Function?.Name)).ToList();
            // 可选: 调用方额外收窄 (LLM 传 tools 参数)。空白交集回退定义集,
            // 避免调用方收窄引入规则定义之外的工具。
            if (!string.IsNullOrWhiteSpace(task.Tools))
            {
                // The caller's list can only narrow further. For example "fs_read, web_search"
                // where only fs_read is allowed keeps [fs_read]; an empty intersection, such as
                // "unknown", keeps the definition set.
                var toolNames = task.Tools.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
                var filtered = subTools.Where(t => toolNames.Contains(t.Function?.Name ?? "")).ToList();
                subTools = filtered.Count == 0 ? subTools : filtered;
            }

            // ========== 隔离: 沙箱工作目录 ==========
            string? sandboxDir = null;
            var sandboxNote = "";
            // The sandbox folder depends on the workspace and the task name, so two sub-agents
            // with the same name resolve to the same root.
            if (task.Isolation == "sandbox")
            {
                try
                {
                    // If resolving or creating the folder throws, sandboxDir stays null and the
                    // sub-agent runs without a sandbox and without the sandbox note.
                    var wsDir = WorkspaceService.GetWorkspaceDir();
                    sandboxDir = AcademicPaperAssistant.Services.Agent.Runtime.SandboxPathPolicy.ResolveRoot(wsDir, task.Name);
                    Directory.CreateDirectory(sandboxDir);
                    // The note asks for absolute paths because relative paths are resolved from
                    // the workspace root and would count as outside the sandbox.
                    sandboxNote = $"\n## 沙箱隔离\n你工作在一个隔离的沙箱目录中：`{sandboxDir}`\n所有写入、删除、移动必须在此目录下进行；读写文件请用绝对路径（相对路径按工作区根目录解析，会被判为越界）。沙箱内禁止联网与启动子进程。";
                }
                catch { sandboxDir = null; }
            }
            // 叠加上限: min(父套件权限, 类型上限) — 取较严格者,谁都不提升对方。
            // 无父套件时以默认套件为基。
            var childPolicy = CurrentPermissionPolicy != null
                ? new PermissionPolicy(CurrentPermissionPolicy.CurrentLevel)
                : PermissionPolicy.CreateDefault();
            // Caps the copied level at the definition's PermissionCap; neither value can raise the
            // other.
            childPolicy.CurrentLevel = ApplyPermissionCap(childPolicy.CurrentLevel, agentDef.PermissionCap);
            // SandboxRoot is set only when the folder was actually created.
            if (sandboxDir != null) childPolicy.SandboxRoot = sandboxDir;

            // 创建子 AgentRuntime — 独立 context、独立递归计数
            var subAgent = new AgentRuntime(provider, subTools, async (name, input, subCt) => await ExecuteAsync(name, input, provider, subCt), childPolicy);
            // Tool calls from the sub-agent go back through ExecuteAsync with the same provider
            // and their own token. The topics passed here let the runtime take part in the
            // blackboard; they are null for a single sub-agent.
            subAgent.SetSubAgentIdentity(task.Name, blackboardTopics);
            // 追踪ID: 继承父链路并拼接自己的名字,供嵌套派发识别祖先身份
            var parentTraceId = AgentRuntime.CurrentRuntime?.TraceId ?? "";
            // Whitespace is removed from the name for the trace id. For example parent "main" with
            // name "web search" gives "main.websearch"; no parent gives "websearch"; an
            // all-whitespace name gives "sub".
            var cleanName = new string(task.Name.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (string.IsNullOrEmpty(cleanName)) cleanName = "sub";
            subAgent.TraceId = string.IsNullOrEmpty(parentTraceId) ? cleanName : parentTraceId + "." + cleanName;
            // The budget is picked from the task's length in characters, so longer task text can
            // select a larger budget.
            var parsedTask = task.Task.Length;
            var budget = agentDef.PickBudget(parsedTask);
            // An explicit max_iterations is combined with the budget's default through
            // ResolveMaxIterations; 0 leaves it to the budget.
            subAgent.MaxIterations = AgentDefinition.ResolveMaxIterations(task.MaxIterations, budget);
            subAgent.MaxBudgetTokens = budget.MaxBudgetTokens;
            subAgent.CompactTokenThreshold = budget.CompactTokenThreshold;
            subAgent.ForceToolChoice = agentDef.ForceToolChoice;
            subAgent.ResumeTokenThreshold = budget.ResumeTokenThreshold;

            // The task text is sent unchanged as the first user message.
            var effectivePrompt = task.Task;

            // 使用子Agent定义的模型（如果任务没指定）
            var taskModel = !string.IsNullOrWhiteSpace(task.Model) ? task.Model : agentDef.Model;

            // 为子Agent指定模型
            if (!string.IsNullOrWhiteSpace(taskModel))
            {
                // The task's model wins over the definition's; when both are blank ExplicitModel
                // is left unset.
                subAgent.ExplicitModel = taskModel;
            }

            // 父上下文摘要注入子system prompt（确保子Agent知道已完成的工作）
            var parentSummary = SessionContext.CurrentParentContextSummary;
            // Each optional section is added only when its source is non-blank, so an empty
            // context adds no empty headings.
            var parentContext = !string.IsNullOrWhiteSpace(parentSummary)
                ? "\n## 父Agent上下文（已完成的工作，请勿重复）\n" + parentSummary + "\n"
                : "";

            // 同会话工具采集缓存 — 反重复采集
            var parentHarvest = SessionContext.CurrentHarvestSummary;
            // The harvest summary is added as its own section so the sub-agent can reuse results
            // the parent already collected instead of fetching them again.
            var harvestContext = !string.IsNullOrWhiteSpace(parentHarvest)
                ? "\n## 父Agent已收集的信息（直接复用，不要重复采集）\n" + parentHarvest + "\n"
                : "";

            // 记忆查询：查询共享记忆传递相关上下文
            var sessionId = CurrentSessionId ?? "";
            // The memory lookup uses the session id, the task text and the active project name, so
            // what is injected depends on the task.
            var memInjection = Agent.MemoryService.Instance.BuildInjection(sessionId, task.Task, WorkspaceService.ActiveProjectName).Text;
            var memoryContext = !string.IsNullOrWhiteSpace(memInjection) ? "\n## 相关记忆\n" + memInjection + "\n" : "";

            // 黑板协作上下文
            var blackboardContext = "";
            // Blackboard context is only added when topics were given, which happens on the
            // parallel path.
            if (blackboardTopics != null && blackboardTopics.Length > 0)
            {
                try
                {
                    // Blackboard errors are swallowed, so a failing blackboard only leaves this
                    // section out of the prompt.
                    var bbSummary = BlackboardService.Instance.GetCollaborationContext(blackboardTopics, 5);
                    if (!string.IsNullOrWhiteSpace(bbSummary))
                    {
                        blackboardContext = "\n## 协作黑板（其他并行Agent的发现）\n" + bbSummary + "\n";
                    }
                }
                catch { }
            }

            // Draw.io sub-agents get the fixed English prompt and the current diagram XML instead
            // of the generic prompt, so the parent, harvest, memory, blackboard and sandbox
            // sections are not given to them.
            if (isDrawio)
            {
                subAgent.AddSystemPrompt(DrawIOSystemPrompt);
                // The current XML is fetched only for draw.io sub-agents and added as a second
                // prompt only when it is non-blank.
                var drawioXml = await Tools.DrawIOAgentTools.GetCurrentXmlAsync();
                if (!string.IsNullOrWhiteSpace(drawioXml))
                {
                    subAgent.AddSystemPrompt($"Current diagram XML (AUTHORITATIVE - the source of truth):\n\"\"\"xml\n{drawioXml}\n\"\"\"\n\nIMPORTANT: The \"Current diagram XML\" is the SINGLE SOURCE OF TRUTH. When using edit_diagram, reference this XML. The engine will internally apply your natural language edits.");
                }
            }
            else
            {
                // The generic prompt puts all the context sections first, then the numbered rules
                // that keep the sub-agent to one narrow job.
                subAgent.AddSystemPrompt($"你是学术智能助手的子Agent（名称: {task.Name}, 类型: {task.Type}）。严格遵守以下规则：{parentContext}{harvestContext}{memoryContext}{blackboardContext}{sandboxNote}\n1. **只做被委派的一件事**，不要扩展范围\n2. **最多调用3个工具**，优先用一个工具完成。绝对不要在同一轮中调用多个搜索工具\n3. **不要调用 agent/mcp/todo_write**，这是子Agent内部\n4. **工具失败时直接报告错误**，不要重试或换工具\n5. **结构化输出**：按以下格式回复（无内容节可省略）：\n   **关键发现**：1-3条核心结果\n   **来源**：URL/文件路径列表\n   **建议后续**：基于发现的下一步建议\n6. **不要访问工作区**查看/创建文件，除非任务明确要求\n7. **搜索类任务**：先用1个工具搜索，根据结果决定是否需要更多，避免同时调多个搜索\n8. **共享发现**：搜索到有用信息时，在回复中标注 ##findings 以便其他并行Agent协作");
            }

            // 执行子Agent（联动 outerCt + 子 Agent 自身超时，任一触发即中止）
            var timeout = task.TimeoutSeconds > 0 ? task.TimeoutSeconds : 120;
            // Linked to the outer token, and below to a timeout that defaults to 120 seconds, so
            // whichever fires first stops the turn.
            using var ctsOuter = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
            ctsOuter.CancelAfter(TimeSpan.FromSeconds(timeout));
            // The sandbox scope blocks network access and subprocesses. It stays in force until
            // the enclosing try block ends, which includes the sandbox listing and cleanup further
            // down.
            using var subEnter = sandboxDir == null ? null : ToolSandbox.Enter(sandboxDir, blockNetwork: true, blockSubprocess: true);
            try
            {
                // Streamed chunks are thrown away; only the final turn result is used.
                var turnResult = await subAgent.RunTurnAsync(
                    effectivePrompt,
                    onChunk: _ => { },
                    onReasoningChunk: null,
                    ct: ctsOuter.Token);

                // SubAgentOutcome decides success; the unfinished check below can still overturn
                // it.
                result.Success = SubAgentOutcome.IsSuccess(turnResult);

                // 未成功且被中止（超时/取消）或用户手动停止 → 标记为未形成有效结论
                var unfinished = !result.Success
                    && (turnResult.Aborted || string.Equals(turnResult.TruncationReason, "用户手动停止", StringComparison.Ordinal));

                // 收集子Agent写入的文件与生成的图表路径
                var files = turnResult.ToolCallRecords
                    .Where(r => (r.ToolName is "fs_write" or "fs_edit" or "fs_section") && !r.IsError)
                    .Select(r => ExtractFilePathFromInput(r.Input))
                    .OfType<string>()
                    .Distinct()
                    .ToList();
                // Only the first display_diagram output that yields a .drawio path is added, and
                // only when the file list does not already contain it.
                var drawioPath = turnResult.ToolCallRecords
                    .Where(r => r.ToolName == "display_diagram" && !r.IsError)
                    .Select(r => ExtractDrawioPath(r.Output))
                    .FirstOrDefault(f => f != null);
                // Files come from successful fs_write, fs_edit and fs_section calls, reading
                // filepath or path from each call's input, with duplicates removed.
                if (drawioPath != null && !files.Contains(drawioPath))
                    files.Add(drawioPath);

                // Content is formatted first; for an unfinished run it is replaced with a fixed
                // abort message that states the timeout.
                result.Content = FormatSubAgentOutput(turnResult.FinalContent ?? "", task, files);
                // Unfinished means the run was not judged successful and was either aborted or
                // stopped by hand by the user.
                if (unfinished)
                {
                    result.Success = false;
                    result.Content = $"⏱ 子Agent执行被中止（超时或取消，上限 {timeout}s），未形成有效结论。";
                }
                // Iterations and tokens are recorded even for an unfinished run.
                result.Iterations = turnResult.Iterations;
                result.TotalTokens = turnResult.TotalTokens;

                // 研究笔记：子Agent完成后保存调研摘要
                try
                {
                    // At most three research notes are saved, each titled "子Agent:<name>:<topic>"
                    // with the note's category; any failure here is ignored.
                    var notes = subAgent.TakeResearchNotes();
                    if (notes.Count > 0)
                    {
                        foreach (var (notesTopic, notesCategory) in notes.Take(3)) // 最多保存3个笔记
                        {
                            ConversationHandoffService.SaveResearchNote($"子Agent:{task.Name}:{notesTopic}", notesCategory);
                        }
                    }
                }
                catch { }
            }
            catch (OperationCanceledException)
            {
                // Any cancellation thrown out of the turn, whether from the outer token or the
                // timeout, is reported as a timeout.
                result.Success = false;
                result.Content = $"⏱ 子Agent超时（{timeout}s），已取消执行";
            }

            // ========== 黑板通知: 子Agent完成事件 ==========
            // 父Agent或同僚可通过 read_blackboard 订阅 task_completed 主题获得通知，无需轮询。
            if (!string.IsNullOrWhiteSpace(task.Name))
            {
                // A task_completed entry with the first 100 characters of the content is published
                // whether the run succeeded or failed.
                var bb = BlackboardService.Instance;
                var topic = "task_completed";
                bb.Publish(topic,
                    $"{task.Name}: {(result.Success ? "完成" : "失败")} — {result.Content.Substring(0, Math.Min(result.Content.Length, 100))}",
                    task.Name, BlackboardEntryType.Result);
            }

            // ========== 沙箱产物清点 + 清理 ==========
            if (sandboxDir != null && result.Success)
            {
                // 成功: 向结果追加产出文件清单
                try
                {
                    // On success every file under the sandbox, searched recursively, is listed
                    // after the result.
                    var produced = Directory.GetFiles(sandboxDir, "*", SearchOption.AllDirectories);
                    if (produced.Length > 0)
                        result.Content += $"\n\n**沙箱产出** ({sandboxDir})：\n" + string.Join("\n", produced.Select(f => "- `" + f + "`"));
                }
                catch { }
            }
            else if (sandboxDir != null && !result.Success)
            {
                // 失败: 清理沙箱 (策略不允许删除时保留)
                try
                {
                    // On failure the sandbox is deleted only when SandboxPathPolicy allows it;
                    // errors while deleting are ignored.
                    if (Agent.Runtime.SandboxPathPolicy.CanDelete(WorkspaceService.GetWorkspaceDir(), sandboxDir))
                        Directory.Delete(sandboxDir, recursive: true);
                }
                catch { }
            }
        }
        catch (Exception ex)
        {
            // Only failures outside the inner try, such as definition lookup or setup, end up
            // here.
            result.Success = false;
            result.Content = $"子Agent异常: {ex.Message}";
        }

        sw.Stop();
        // Elapsed time is recorded on every path, including the exception path.
        result.ElapsedMs = sw.ElapsedMilliseconds;
        return result;
    }

    /// <summary>从 tool_input JSON 中提取 filepath 或 path 字段。</summary>
    private static string? ExtractFilePathFromInput(string input)
    {
        // filepath is preferred over path; a non-string value makes GetString throw, and the catch
        // returns null, so that call is left out of the file list.
        try
        {
            using var doc = JsonDocument.Parse(input);
            return doc.RootElement.TryGetProperty("filepath", out var d) ? d.GetString()
                 : doc.RootElement.TryGetProperty("path", out var p) ? p.GetString()
                 : null;
        }
        catch { return null; }
    }

    /// <summary>从 display_diagram 的 JSON 结果中提取文件路径。</summary>
    private static string? ExtractDrawioPath(string? toolOutput)
    {
        // Both the "detail" and the "message" field are checked, in that order, for a .drawio
        // path.
        if (string.IsNullOrWhiteSpace(toolOutput)) return null;
        try
        {
            using var doc = JsonDocument.Parse(toolOutput);
            var msg = doc.RootElement.TryGetProperty("detail", out var d) ? d.GetString()
                    : doc.RootElement.TryGetProperty("message", out var m) ? m.GetString()
                    : null;
            if (msg == null) return null;
            // 匹配 .drawio 路径
            var match = System.Text.RegularExpressions.Regex.Match(msg, @"[A-Za-z]:\\[^`*\s]+\.drawio|`([^`]+\.drawio)`");
            return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Value.Trim('`')) : null;
        }
        catch { return null; }
    }

    /// <summary>从子Agent输出中提取结论段（关键发现 / 核心结论 / 结论），
    /// 找不到标题时取第一段正文。最多 120 字。</summary>
    private static string ExtractSubAgentConclusion(string content)
    {
        // Empty content gives "" so the report skips the conclusion line.
        if (string.IsNullOrWhiteSpace(content)) return "";
        // 优先找常见标题: **关键发现** **核心结论** **结论** 等
        var lines = content.Split('\n');
        // Headings are looked for only in the first 40 lines. A heading with no text after it is
        // passed over and the search goes on.
        for (int i = 0; i < lines.Length && i < 40; i++)
        {
            var l = lines[i].Trim();
            if (l.StartsWith("**关键发现") || l.StartsWith("**核心结论") || l.StartsWith("**结论")
                || l.StartsWith("关键发现") || l.StartsWith("核心结论"))
            {
                // 抓后续 ≤4 行正文（遇到标题/表格/分隔线停止）
                var sb = new System.Text.StringBuilder();
                // Takes up to four lines after the heading. It stops at another heading, a table,
                // a rule or bold text, at a blank line once over 50 characters are collected, or
                // once past 140 characters. For example "**关键发现**" followed by "1. A", "2. B" and
                // "**来源**" gives "1. A 2. B".
                for (int j = i + 1; j < lines.Length && j < i + 5; j++)
                {
                    var tr = lines[j].Trim();
                    if (tr.StartsWith("**") || tr.StartsWith("#") || tr.StartsWith("|") || tr.StartsWith("---")) break;
                    if (tr.Length == 0 && sb.Length > 50) break;
                    sb.Append(tr.Length > 0 ? tr + " " : "");
                    if (sb.Length > 140) break;
                }
                var s = sb.ToString().Trim();
                // The result is capped at 120 characters, ending with "…".
                if (s.Length > 0) return s.Length <= 120 ? s : s[..120] + "…";
            }
        }
        // 找不到显式标题: 退而求其次抓第一段非空行（>8 字且不是目录/标题/列表）
        foreach (var raw in lines)
        {
            // The fallback takes the first line longer than eight characters that does not start
            // with heading, list, quote, table or rule markup.
            var l = raw.Trim();
            if (l.Length <= 8) continue;
            if (l.StartsWith("#") || l.StartsWith("*") || l.StartsWith(">") || l.StartsWith("|") || l.StartsWith("---")) continue;
            return l.Length <= 120 ? l : l[..120] + "…";
        }
        return "";
    }

    /// <summary>格式化子Agent输出 — 结构化 + 截断 + 引用文件。</summary>
    private static string FormatSubAgentOutput(string rawOutput, SubAgentTask task, List<string> files)
    {
        // Output that is already structured is kept whole; only free-form text is shortened.
        var sb = new System.Text.StringBuilder();

        // 结构化: 如果输出已含 **关键发现** **来源** 则保留原始结构
        var text = rawOutput.Trim();
        // Either marker counts as structured. Unstructured text over 1500 characters is cut, and a
        // note gives the original length.
        if (!text.Contains("**关键发现**") && !text.Contains("**来源**"))
        {
            // 非结构化输出: 截断过长内容
            if (text.Length > 1500)
                text = text[..1500] + $"\n\n... (输出截断，完整 {rawOutput.Length} 字符)";
            sb.AppendLine(text);
        }
        else
        {
            sb.AppendLine(text);
        }

        // 引用产出的文件路径
        if (files.Count > 0)
        {
            // Output files are listed after the text so the parent sees them even when the model
            // did not mention them.
            sb.AppendLine("\n**产出文件**：");
            foreach (var f in files)
                sb.AppendLine($"- `{f}`");
        }

        return sb.ToString();
    }

    /// <summary>按子Agent类型的工具白名单过滤。类型规则见 Agent/AgentDefinition.cs。</summary>
    private static List<ToolDefinition> GetToolsForSubAgentType(string type)
        => AgentDefinitionRegistry.Instance.Resolve(type).SelectTools(GetToolDefinitions());

    /// <summary>权限叠加上限: 取 min(父套件权限, 类型上限)。
    /// 两者取较严格者，谁都不提升对方: 上限不能抬高父套件，父套件也不能绕过上限。</summary>
    private static AcademicPaperAssistant.Models.PermissionLevel ApplyPermissionCap(AcademicPaperAssistant.Models.PermissionLevel parent, AcademicPaperAssistant.Models.PermissionLevel? cap)
    {
        // Compares by the enum's numeric order and returns the smaller value. For example parent 3
        // with cap 1 gives 1, and parent 1 with cap 3 or no cap keeps 1.
        if (cap == null || cap.Value >= parent) return parent; // 上限≥父(或无上限) → 保持父
        return cap.Value; // 上限更严 → 收紧到上限
    }

    // ================================================================
    //  图表绘制工具处理器 — 先检查依赖是否齐全，未安装则提示安装
    // ================================================================

    /// <summary>chart-gateway 工具：按需检查 Node.js 运行时，确保 chart-mcp 服务已激活，
    /// 然后转发调用；依赖缺失或服务启动失败时返回清晰的提示</summary>
    internal static async Task<string> CallChartMcpWithPrerequisiteCheck(string gatewayToolName, string featureName, bool requiresNode, string argumentsJson)
    {
        // 检查 Node.js
        if (requiresNode && !SkillInstallerService.IsNodeAvailable())
        {
            // The Node.js check runs only when the caller says the tool needs it, and it stops
            // before any service starts.
            return $"错误：{gatewayToolName} 工具缺少 Node.js 运行时。\n\n" +
                   $"请在首页点击「技能与Python服务」安装 Node.js。";
        }

        // 依赖齐全 — 激活并转发请求
        var client = ExternalMcpManager.Instance.ActiveClients.FirstOrDefault(c => c.SkillName == "chart-mcp");
        // The client is found by its skill name; one that is missing or stopped is activated on
        // demand before the call.
        if (client == null || !client.IsRunning)
        {
            client = await ExternalMcpManager.Instance.ActivateForSkillAsync("chart-mcp");
            if (client == null)
                return "错误：绘图与格式转换服务启动失败。请在「技能管理」页面检查该服务状态。";
        }

        try
        {
            // 用单一 object 反序列化替代多 DOM 读取，保留原始类型
            var parsed = ParseArguments(argumentsJson);
            return await client.CallToolAsync(gatewayToolName, parsed, 120);
        }
        catch (Exception ex)
        {
            // Call failures come back as error text instead of being thrown.
            return $"错误：绘图工具调用失败: {ex.Message}";
        }
    }

    /// <summary>chart-gateway 的 touch-and-call：先检查服务存活，自动注入临时文件路径。
    /// touch-and-call 是统一网关的典型封装 — 参数透传由 chart-mcp 负责。</summary>
    internal static async Task<string> TouchAndCallChartMcp(string gatewayToolName, string argumentsJson)
    {
        // 注入临时路径: 根据目标工具和参数自动补充输出路径
        argumentsJson = InjectTempPaths(gatewayToolName, argumentsJson);

        // Activation works as in CallChartMcpWithPrerequisiteCheck, but a failure here returns a
        // JSON-shaped error.
        var client = ExternalMcpManager.Instance.ActiveClients.FirstOrDefault(c => c.SkillName == "chart-mcp");
        if (client == null || !client.IsRunning)
        {
            client = await ExternalMcpManager.Instance.ActivateForSkillAsync("chart-mcp");
            if (client == null)
                return "{\"error\": \"绘图与格式转换服务未运行\"}";
        }

        var parsed = ParseArguments(argumentsJson);
        // There is no try here, so an exception from the call goes up to the caller.
        return await client.CallToolAsync(gatewayToolName, parsed, 120);
    }

    // ---- 安全的 JsonElement 类型转换 ----

    /// <summary>单次解析 JSON 为 Dictionary，保留原始类型（避免 Dictionary&lt;string,string&gt; 丢失数字/布尔/null）。</summary>
    private static Dictionary<string, object?> ParseArguments(string argumentsJson)
    {
        // Integers inside the Int32 range become int, larger integers long, and other numbers
        // double; arrays and objects are passed on as raw JSON text. For example 5 gives int 5,
        // 3000000000 gives a long, and 1.5 gives a double.
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var result = new Dictionary<string, object?>();
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l)
                        ? (l > int.MaxValue || l < int.MinValue ? (object)l : (int)l)
                        : prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Null => null,
                    _ => prop.Value.GetRawText()
                };
            }
            return result;
        }
        catch
        {
            // A non-object root makes EnumerateObject throw, so that case also gives an empty
            // dictionary.
            return new();
        }
    }

    // ---- 临时路径注入 ----

    /// <summary>自动补充工具参数中的输出文件路径，让生成的文件放到临时目录。
    /// 已有用户指定路径则不覆盖。
    /// 适用于 scholar_fetch_pdf (output_dir) 和 chart 渲染工具 (output_path)。</summary>
    private static string InjectTempPaths(string toolName, string argumentsJson)
    {
        // The arguments are rebuilt and serialized again only when a path is actually added;
        // otherwise the original text is returned byte for byte.
        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            var dict = new Dictionary<string, object?>();
            foreach (var prop in root.EnumerateObject())
            {
                // 保留原始类型：避免 Dictionary<string,string> 把数字/布尔/null 强转坏，
                // 导致 MCP 调用类型错误。
                if (prop.Value.ValueKind == JsonValueKind.String) dict[prop.Name] = prop.Value.GetString();
                else if (prop.Value.ValueKind == JsonValueKind.Number) dict[prop.Name] = prop.Value.GetInt32();
                else dict[prop.Name] = prop.Value.GetRawText();
            }

            var changed = false;

            // 学术文献下载类 —— 工具自带 output_dir 参数
            if (toolName == "scholar_fetch_pdf")
            {
                // scholar_fetch_pdf gets the downloads folder only when neither output_dir nor
                // save_path was given.
                if (!dict.ContainsKey("output_dir") && !dict.ContainsKey("save_path"))
                {
                    dict["output_dir"] = TempFileManager.EnsureDir("downloads");
                    changed = true;
                }
            }
            // 绘图工具 —— 只有工具 schema 明确声明 output_path 且用户未指定时才注入
            else if (McpToolGate.IsPlotTool(toolName)
                     && !dict.ContainsKey("output_path")
                     && DeclaresParam(toolName, "output_path"))
            {
                // A plot tool gets an output path only if McpToolGate counts it as a plot tool,
                // the caller gave none, and its external schema declares output_path.
                dict["output_path"] = TempFileManager.GetWorkspacePath("chart", "png");
                changed = true;
            }

            if (changed)
            {
                return JsonSerializer.Serialize(dict);
            }
        }
        catch { }

        return argumentsJson;
    }

    /// <summary>判断外部工具的 inputSchema 中是否声明了某个参数名</summary>
    private static bool DeclaresParam(string toolName, string paramName)
    {
        // Only external tools are searched, so a local tool never counts as declaring a parameter.
        var tool = ExternalMcpManager.Instance.ListTools().FirstOrDefault(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase));
        if (tool == null) return false;

        try
        {
            // A schema without a properties object counts as not declaring anything; a schema that
            // is not an object throws and the catch gives false as well.
            if (!tool.InputSchema.TryGetProperty("properties", out var props)) return false;
            return props.TryGetProperty(paramName, out _);
        }
        catch { return false; }
    }

    /// <summary>MCP 工具入口：list=true 时列出可用工具（内部+外部子进程MCP），否则调用指定工具</summary>
    internal static async Task<string> HandleMcpTool(Dictionary<string, JsonElement> args)
    {
        // Only the exact text "true" selects listing; every other value, including a missing one,
        // goes on to the call branch.
        var action = GetStr(args, "list");
        if (action == "true")
        {
            var localTools = ToolRegistry.GetAllToolNames().ToList();
            var extManager = ExternalMcpManager.Instance;
            var sb = new System.Text.StringBuilder();
            // Hidden tools are left out of both the total and the per-client lists, matching what
            // BuildToolDefinitions exposes.
            var hiddenMcp = McpToolGate.HiddenNames(
                extManager.ActiveClients.SelectMany(c => c.DiscoveredTools.Select(t => t.Name)));
            // The total counts registry names plus visible external tools, so it can be nonzero
            // even with no clients.
            var total = localTools.Count + extManager.ListTools().Count(t => !hiddenMcp.Contains(t.Name));

            if (total == 0)
                return "当前没有可用的 MCP 工具";

            sb.AppendLine($"## 可用 MCP 工具 ({total} 个)\n");

            if (localTools.Count > 0)
            {
                sb.AppendLine($"### 内部工具（{localTools.Count} 个）");
                sb.AppendLine(string.Join(", ", localTools.Select(t => $"`{t}`")));
                sb.AppendLine();
            }

            foreach (var client in extManager.ActiveClients)
            {
                var tools = client.DiscoveredTools.Where(t => !hiddenMcp.Contains(t.Name)).ToList();
                // A client whose tools are all hidden gets no section.
                if (tools.Count == 0) continue;

                sb.AppendLine($"### {client.SkillName}（{tools.Count} 个工具）");
                // 超过 30 个工具时只列前 15 个，否则完整列出
                if (tools.Count <= 30)
                {
                    foreach (var t in tools)
                        sb.AppendLine($"- **{t.Name}**: {t.Description}");
                }
                else
                {
                    // A client with more than 30 visible tools lists only its first 15 and a count
                    // of the rest.
                    foreach (var t in tools.Take(15))
                        sb.AppendLine($"- **{t.Name}**: {t.Description}");
                    sb.AppendLine($"  ... 及其他 {tools.Count - 15} 个工具。提示: 用关键词 mcp(tool=\"xxx\") 直接调用");
                }
                sb.AppendLine();
            }

            sb.AppendLine("💡 用 mcp(tool=\"工具名\", arguments=\"{...}\") 调用任意工具。");
            return sb.ToString();
        }

        // 调用指定工具
        var toolName = GetStr(args, "tool");
        // GetStr returns a string value's contents, or the raw JSON of an object, so arguments can
        // be sent either way.
        var argsJson = GetStr(args, "arguments");
        if (string.IsNullOrWhiteSpace(toolName))
            return "请指定 MCP 工具名称。使用 list=true 查看可用工具列表";

        Dictionary<string, object?> arguments;
        if (!string.IsNullOrWhiteSpace(argsJson))
        {
            // Values are deserialized as boxed JsonElements inside an object dictionary; a JSON
            // null here gives an empty argument set.
            arguments = JsonSerializer.Deserialize<Dictionary<string, object?>>(argsJson) ?? new();
        }
        else
        {
            arguments = new();
        }

        try
        {
            // 优先尝试外部 MCP（原始名直接匹配）
            var extManager = ExternalMcpManager.Instance;
            // External tools are tried first only while some client is active. A broken tool
            // returns the gate's reason text without an error prefix.
            if (extManager.HasActiveClient && extManager.ListTools().Any(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase)))
            {
                if (McpToolGate.IsBroken(toolName))
                    return McpToolGate.BlockReason(toolName);
                return await extManager.CallToolAsync(toolName, arguments, 120);
            }

            // 回退到本地工具注册表
            var result = await ToolRegistry.CallAsync(toolName, arguments);
            if (!result.Success)
                return $"MCP 工具 '{toolName}' 执行失败: {result.Message}";
            return AppendDataEmbeds(result.Message, result.Data);
        }
        catch (Exception ex)
        {
            return $"MCP 工具调用异常: {ex.Message}";
        }
    }

    /// <summary>按关键词搜索可用工具</summary>
    internal static string HandleFindTools(string query)
    {
        // At most ten matches are returned, in the catalog's search order.
        var matches = ToolCatalog.Instance.Search(query, 10);

        if (matches.Count == 0)
            return $"未找到匹配 '{query}' 的工具。试试用不同关键词搜索。";

        // 工具→Skill 反向映射 — 搜索结果中注入 skill 激活建议
        var toolToSkill = new Dictionary<string, (string SkillName, string DisplayName)>(StringComparer.OrdinalIgnoreCase);
        // Maps bare tool names to the first skill that lists them in AllowedTools, with any tool_
        // prefix removed, so a later skill naming the same tool does not replace it.
        foreach (var (_, info) in SkillRegistry.AgentSkills)
        {
            if (info.Manifest.AllowedTools is { Length: > 0 } tools)
            {
                foreach (var raw in tools)
                {
                    var t = raw.StartsWith("tool_") ? raw[5..] : raw;
                    if (!toolToSkill.ContainsKey(t))
                        toolToSkill[t] = (info.Manifest.Name, info.Manifest.DisplayName ?? info.Manifest.Name);
                }
            }
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## 找到 {matches.Count} 个匹配工具\n");

        // 关键词意图提示：检测是否需要文档读取
        var lowerQuery = query.ToLowerInvariant();
        // These are substring checks, so "doc" also matches "docx" and "document". The fs_read
        // hint appears only when fs_read itself is not among the matches.
        var docKeywords = new[] { "pdf", "docx", "doc", "xlsx", "xls", "pptx", "ppt", "word", "excel", "文档", "发票" };
        var needsDocRead = docKeywords.Any(k => lowerQuery.Contains(k));
        var hasFsRead = matches.Any(r => r.Id.Equals("fs_read", StringComparison.OrdinalIgnoreCase));
        if (needsDocRead && !hasFsRead)
        {
            sb.AppendLine("💡 读取/查看文档内容请直接用 `fs_read(filepath=\"文件路径\", mode=\"full\")`" +
                         "（支持 PDF/Word/Excel/PPT，PDF 自动提取文字，扫描件自动 OCR）\n");
        }

        // 记录已给出激活建议的 skill，同一 skill 只建议一次
        var discoveredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var t in matches)
        {
            // First-party tools get no tag; others show their source in brackets after the name.
            var srcIcon = t.Source == ToolSource.FirstParty ? "" : $" [{t.Source}]";
            var shortDesc = t.Description.Length > 80 ? t.Description[..80] + "..." : t.Description;
            sb.AppendLine($"- **{t.Id}**{srcIcon}: {shortDesc}");

            // 如果此名称对应的底层工具属于某个 skill 的 AllowedTools，注入激活建议
            var baseName = t.Id.StartsWith("tool_") ? t.Id[5..] : t.Id;
            // Each skill is suggested at most once, on the first match that belongs to it.
            if (toolToSkill.TryGetValue(baseName, out var skillHint) && discoveredNames.Add(skillHint.SkillName))
            {
                sb.AppendLine($"  💡 建议先 `skill(name=\"{skillHint.SkillName}\")` 激活「{skillHint.DisplayName}」专用模式");
            }
        }

        // 参数自示：带出首个匹配工具的 JSON Schema 摘要
        // 模型可直接 tool_call(name, arguments) 执行，无需 tool_describe
        if (matches.Count > 0)
        {
            // Only the top match's schema is shown, cut at 1200 characters, so the model can call
            // it directly.
            var first = matches[0];
            try
            {
                var schemaJson = System.Text.Json.JsonSerializer.Serialize(first.ParametersSchema);
                if (schemaJson.Length > 1200) schemaJson = schemaJson[..1200] + "…";
                sb.AppendLine($"\n### 最匹配工具参数（可直接调用）\n`{first.Id}`: {schemaJson}");
            }
            catch { /* Schema 序列化失败不影响主输出 */ }
        }

        if (matches.Count > 0)
        {
            // Up to five matched ids are written inside an HTML comment, which Markdown rendering
            // hides from the user.
            sb.AppendLine($"<!--discovered:{string.Join(",", matches.Take(5).Select(r => r.Id))}-->");
        }

        sb.AppendLine("\n💡 已知参数可直接 `tool_call(name=\"工具名\", arguments=\"...\")` 调用，不确定参数时用 `tool_describe`");

        return sb.ToString();
    }

    /// <summary>描述指定工具（经 ToolSearchIndex 统一解析本地/第一方/外部工具）。</summary>
    internal static string HandleToolDescribe(string toolName)
        => ToolSearchIndex.Describe(toolName) ?? $"未找到工具 '{toolName}'。用 `find_tools` 搜索可用工具。";

    /// <summary>统一工具调用入口：先查外部MCP工具，再查本地工具注册表与工具处理器</summary>
    internal static async Task<string> HandleToolCall(Dictionary<string, JsonElement> args, Services.AI.IAiProvider? provider)
    {
        // Only "name" is read here, not "tool", and arguments defaults to "{}".
        var inputToolName = GetStr(args, "name") ?? "";
        var toolName = inputToolName;
        var argumentsJson = GetStr(args, "arguments") ?? "{}";

        if (string.IsNullOrWhiteSpace(toolName))
            return "错误：缺少 name 参数";

        // 参数名归一化 — 避免 LLM 用 action 代替 operation 导致常见失败
        argumentsJson = NormalizeToolArguments(toolName, argumentsJson);

        // 参数校验
        var validationError = ValidateToolArguments(toolName, argumentsJson);
        // Only citation_search, math_formula and table_convert are checked, so this returns null
        // for every other name.
        if (validationError != null) return validationError;

        // 1. 先从外部 MCP 工具中查找（外部无 tool_ 前缀，直接按原始名）
        var extManager = ExternalMcpManager.Instance;
        // External tools go first and take the typed dictionary from ParseArgumentsInternal; no
        // gate check or explicit timeout is applied here.
        if (extManager.ListTools().Any(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase)))
        {
            // Values go to the external call with their JSON types: strings as text, integers as
            // long, other numbers as double, and booleans as booleans.
            var arguments = ParseArgumentsInternal(argumentsJson);
            try
            {
                return await extManager.CallToolAsync(toolName, arguments);
            }
            catch (Exception ex)
            {
                return $"错误：MCP 工具 '{toolName}' 调用异常: {ex.Message}";
            }
        }

        // 2. 通过 ToolRegistry 检查本地MCP工具 — 带 tool_ 前缀直接提取，裸名先试原样再试加前缀
        string localToolName;
        // For example "tool_x" gives "x"; a bare "x" is used as is if the registry has it,
        // otherwise "tool_x" is tried.
        if (toolName.StartsWith("tool_"))
        {
            localToolName = toolName[5..]; // 移除前缀
        }
        else
        {
            // 裸名工具先用原样查找，裸名无效时再加前缀
            var bareNames = ToolRegistry.GetAllToolNames();
            localToolName = bareNames.Contains(toolName) ? toolName : "tool_" + toolName;
        }
        // A failed registry call, for any reason, falls through to the handlers rather than being
        // reported.
        var localResult = await ToolRegistry.CallAsync(localToolName, ParseArgumentsInternal(argumentsJson));
        if (localResult.Success)
            return AppendDataEmbeds(localResult.Message, localResult.Data);

        // 3. 尝试由本地工具处理器执行
        foreach (var handler in _toolHandlers)
        {
            // Handlers match the name as given. The arguments are round-tripped through
            // ParseArgumentsInternal, so array and object values reach the handler as JSON
            // strings.
            if (handler.HandledTools.Contains(toolName))
            {
                // 将 string argumentsJson 转换为 Dictionary<string, JsonElement>
                var argsDict = new Dictionary<string, JsonElement>();
                var parsed = ParseArgumentsInternal(argumentsJson);
                if (parsed != null)
                {
                    using var doc = JsonDocument.Parse(JsonSerializer.Serialize(parsed));
                    foreach (var prop in doc.RootElement.EnumerateObject())
                        argsDict[prop.Name] = prop.Value.Clone();
                }
                // No cancellation token is passed, so a handler reached through this path cannot
                // be cancelled by the caller.
                return await handler.ExecuteAsync(toolName, argsDict, provider);
            }
        }

        var activeServices = string.Join(", ", extManager.ActiveClients.Select(c => c.SkillName));
        return $"错误：工具 '{toolName}' 未找到。已激活的MCP服务: {(string.IsNullOrEmpty(activeServices) ? "无" : activeServices)}。请用 find_tools 搜索可用工具。";
    }

    /// <summary>统一参数归一化 — 只对 docx_edit 做 action→operation 兼容，
    /// 并把 file_path/path/input 别名归一为 filepath。</summary>
    private static string NormalizeToolArguments(string toolName, string argumentsJson)
    {
        // Only docx_edit arguments, matched case-insensitively, are rewritten; every other tool's
        // JSON is returned unchanged.
        if (!toolName.Equals("docx_edit", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(argumentsJson)) return argumentsJson;
        try
        {
            var parsed = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(argumentsJson);
            if (parsed == null) return argumentsJson;
            // action → operation 兼容兜底
            if (!parsed.ContainsKey("operation") && parsed.TryGetValue("action", out var action))
                parsed["operation"] = action;
            // filepath 参数别名: 兼容 LLM 常用的 file_path/path 写法
            if (!parsed.ContainsKey("filepath"))
            {
                // Aliases are tried in order, and only when filepath is missing. For example
                // {"action":"replace","path":"a.docx"} gains operation "replace" and filepath
                // "a.docx" and keeps both original keys.
                foreach (var alias in new[] { "file_path", "path", "input" })
                {
                    if (parsed.TryGetValue(alias, out var aliasValue))
                    {
                        parsed["filepath"] = aliasValue;
                        break;
                    }
                }
            }
            // The rewritten JSON is serialized again; any parse failure returns the input
            // unchanged.
            return JsonSerializer.Serialize(parsed);
        }
        catch { return argumentsJson; }
    }

    /// <summary>校验工具调用参数 — 指定工具的必填参数不能为空。</summary>
    private static string? ValidateToolArguments(string toolName, string argumentsJson)
    {
        // 必须有非空参数的工具
        string[]? required = toolName switch
        {
            "citation_search" => new[] { "query" },
            "math_formula" => new[] { "formula" },
            "table_convert" => new[] { "markdownTable" },
            _ => null
        };
        // Tools not listed in the switch skip validation entirely, including the JSON syntax
        // check.
        if (required == null) return null;

        try
        {
            using var doc = JsonDocument.Parse(argumentsJson);
            var root = doc.RootElement;
            foreach (var field in required)
            {
                // A missing key, a JSON null or a blank string fails the check; numbers, booleans,
                // arrays and objects pass.
                if (!root.TryGetProperty(field, out var v) ||
                    v.ValueKind == JsonValueKind.Null ||
                    (v.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(v.GetString())))
                {
                    return $"错误: {toolName} 缺少必要参数 '{field}'，不能为空。";
                }
            }
        }
        catch
        {
            // Invalid JSON is reported only for the three validated tools.
            return $"错误: {toolName} 参数 JSON 格式无效";
        }
        return null;
    }

    /// <summary>反序列化 JSON 为 Dictionary，保留原始值类型 — 替代 JsonElement→string 丢数字/布尔的做法</summary>
    private static Dictionary<string, object?> ParseArgumentsInternal(string json)
    {
        // Unlike ParseArguments, integers always stay long here and are never narrowed to int.
        // Arrays and objects become raw JSON text, and non-integers become double.
        try
        {
            var result = new Dictionary<string, object?>();
            using var doc = JsonDocument.Parse(json);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                result[prop.Name] = prop.Value.ValueKind switch
                {
                    JsonValueKind.String => prop.Value.GetString(),
                    JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (long?)l :
                                              (object?)prop.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Array => prop.Value.GetRawText(),
                    JsonValueKind.Object => prop.Value.GetRawText(),
                    _ => prop.Value.GetRawText()
                };
            }
            return result;
        }
        catch
        {
            // Any parse failure, including a non-object root, gives an empty dictionary, never
            // null.
            return new Dictionary<string, object?>();
        }
    }
}
