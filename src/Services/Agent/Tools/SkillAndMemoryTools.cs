/*
 * Exposes skill management, memory, spill reading, sub-agent, MCP, tool discovery and batch-mode
 * tools to the agent, and routes each call to the code that does the work. GetDefinitions
 * publishes the schemas the model sees, and ExecuteAsync picks a handler by exact tool name. Most
 * names go straight to static handlers on ChatAgentToolService. The unified entries (skill_manage,
 * skill_install, cite, formula, mcp) trim and lowercase an "action" argument, then hand off to
 * those same handlers, to ToolRegistry, or to the ExternalMcpManager singleton. Forward and
 * ElementToObject turn JsonElement arguments into plain objects for the registry, while
 * BuildForwardJson serializes them back into a JSON string for ChatAgentToolService.ExecuteAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>技能管理 + 记忆系统 + 子Agent + MCP 委托</summary>
public class SkillAndMemoryTools : IToolHandler
{
    /// <summary>
    /// Builds a new list on each call. Every entry gives a name, a description, a properties object
    /// and the names of required properties. The unified entries sit next to their older
    /// single-purpose names, so either form of call can be executed. The action words in each
    /// description must match the case labels in the matching handler, or the model will be steered
    /// to actions that only return a hint.
    /// </summary>
    public List<ToolDefinition> GetDefinitions()
    {
        // The unified entries require only "action" (skill_manage also requires "name").
        // Per-action fields such as query for search are checked, if at all, by the handler the
        // call is forwarded to.
        return new List<ToolDefinition>
        {
            ChatAgentToolService.ToolDef("skill", "激活学术技能。name='list'列出所有可用技能",
                new { name = ChatAgentToolService.Str("技能名称"), activate = ChatAgentToolService.Str("'list'或技能名") }, new[] { "name" }),
            ChatAgentToolService.ToolDef("skill_manage", "技能管理统一入口。action=create（name/display_name/description/system_prompt，可选 allowed_tools）/ read（name）/ edit（name + 可选字段）",
                new
                {
                    action = ChatAgentToolService.Str("create / read / edit"),
                    name = ChatAgentToolService.Str("技能标识"),
                    display_name = ChatAgentToolService.Str("中文显示名（create 必填）"),
                    description = ChatAgentToolService.Str("说明"),
                    system_prompt = ChatAgentToolService.Str("系统提示词（create 必填）"),
                    allowed_tools = ChatAgentToolService.Str("可用工具列表，逗号分隔"),
                }, new[] { "action", "name" }),
            ChatAgentToolService.ToolDef("cite", "引用工具统一入口。action=search（query；可选 format/topK）/ verify（content 支持 .docx/.pdf/.md/.txt 或纯文本；可选 format/outputPath）/ format（inputPath；可选 outputPath/settings）",
                new
                {
                    action = ChatAgentToolService.Str("search / verify / format"),
                    query = ChatAgentToolService.Str("检索关键词（search 必填）"),
                    content = ChatAgentToolService.Str("论文内容或文件路径（verify 必填）"),
                    inputPath = ChatAgentToolService.Str("输入文件路径（format 必填）"),
                    outputPath = ChatAgentToolService.Str("输出路径（可选）"),
                    format = ChatAgentToolService.Str("引用格式 gb/apa/mla，默认 gb"),
                    topK = ChatAgentToolService.Str("search 返回数量，默认5"),
                    settings = ChatAgentToolService.Str("format 设置 JSON（可选）"),
                }, new[] { "action" }),
            ChatAgentToolService.ToolDef("formula", "公式工具统一入口。action=generate（formula；可选 inputFormat/outputFormat）/ insert（filepath + latex + position；可选 display_mode/tag）/ extract（filepath）/ replace（filepath；可选 output_path）",
                new
                {
                    action = ChatAgentToolService.Str("generate / insert / extract / replace"),
                    formula = ChatAgentToolService.Str("LaTeX/MathML 公式内容（generate 必填）"),
                    inputFormat = ChatAgentToolService.Str("输入格式 LaTeX/MathML（generate 可选）"),
                    outputFormat = ChatAgentToolService.Str("输出格式 OMML/MathML（generate 可选）"),
                    filepath = ChatAgentToolService.Str(".docx 文件路径（insert/extract/replace 必填）"),
                    latex = ChatAgentToolService.Str("LaTeX 公式（insert 必填）"),
                    position = ChatAgentToolService.Str("插入位置 JSON（insert 必填）"),
                    display_mode = ChatAgentToolService.Str("块级公式 true/false（insert 可选）"),
                    tag = ChatAgentToolService.Str("公式编号（insert 可选）"),
                    output_path = ChatAgentToolService.Str("输出路径（replace 可选）"),
                }, new[] { "action" }),
            ChatAgentToolService.ToolDef("skill_install", "技能安装维护统一入口。action=install（source：本地路径/仓库URL/简写/npm:包名）/ uninstall（name）/ reload",
                new
                {
                    action = ChatAgentToolService.Str("install / uninstall / reload"),
                    source = ChatAgentToolService.Str("技能来源（install 必填）"),
                    name = ChatAgentToolService.Str("技能名（uninstall 必填）"),
                }, new[] { "action" }),
            ChatAgentToolService.ToolDef("create_skill", "创建自定义技能并持久化",
                new
                {
                    name = ChatAgentToolService.Str("技能英文标识"),
                    display_name = ChatAgentToolService.Str("中文显示名"),
                    description = ChatAgentToolService.Str("说明"),
                    system_prompt = ChatAgentToolService.Str("系统提示词"),
                    allowed_tools = ChatAgentToolService.Str("可用工具列表"),
                }, new[] { "name", "display_name", "description", "system_prompt" }),
            ChatAgentToolService.ToolDef("read_skill", "读取指定技能的 SKILL.md 内容",
                new { name = ChatAgentToolService.Str("技能名称") }, new[] { "name" }),
            ChatAgentToolService.ToolDef("edit_skill", "修改已有技能的配置",
                new
                {
                    name = ChatAgentToolService.Str("技能名称"),
                    display_name = ChatAgentToolService.Str("显示名(可选)"),
                    description = ChatAgentToolService.Str("说明(可选)"),
                    system_prompt = ChatAgentToolService.Str("提示词(可选)"),
                    allowed_tools = ChatAgentToolService.Str("工具列表(可选)"),
                }, new[] { "name" }),
            ChatAgentToolService.ToolDef("install_skill", "安装技能。支持: ①本地目录路径 ②GitHub/Gitee/GitLab仓库URL(如https://github.com/user/repo) ③简写(如user/repo) ④npm:npm包名。自动下载ZIP、解压、安装依赖(Python/Node/Playwright)。支持分支指定: url#branch(如user/repo#develop)",
                new { source = ChatAgentToolService.Str("技能来源: 本地路径/仓库URL/GitHub简写/npm包名") }, new[] { "source" }),
            ChatAgentToolService.ToolDef("uninstall_skill", "卸载指定技能",
                new { name = ChatAgentToolService.Str("技能名") }, new[] { "name" }),
            ChatAgentToolService.ToolDef("reload_skills", "热加载：重新扫描技能目录",
                new { }, Array.Empty<string>()),

            // 记忆系统
            ChatAgentToolService.ToolDef("save_memory", "保存结构化记忆（同 key 就地修订；与既有内容高度近似却换了 key 的，多半是改口，旧的一条会被标记为「被这条取代」而不是拼接共存，仍可用 restore_memory 找回）。content 建议包含 **Why:** 原因 和 **How-to-apply:** 应用方式。用 [[key]] 引用其他记忆建立关联。type:fact(事实)/preference(偏好)/feedback(反馈)/soul(核心设定)/profile(用户画像)/skill|lesson(程序经验)。scope:global(全局)/project(当前项目,默认)/session(当前会话)/procedural(程序层)。tags 是领域标签，封闭词表 " + MemoryTags.Describe() + "，留空会自动从内容推断",
                new
                {
                    key = ChatAgentToolService.Str("记忆标识(kebab-case)"),
                    content = ChatAgentToolService.Str("记忆内容，建议含 **Why:** 和 **How-to-apply:** 两节"),
                    type = ChatAgentToolService.Str("类型:fact/preference/feedback/soul/profile/skill/lesson"),
                    scope = ChatAgentToolService.Str("作用域:global/project/session/procedural，默认fact/preference为project，soul/profile为global"),
                    tags = ChatAgentToolService.Str("可选:领域标签，逗号分隔，词表 " + MemoryTags.Describe() + "；留空自动推断"),
                    importance = ChatAgentToolService.Int("可选:重要度 1-10，默认 5；越高越晚被容量淘汰、越容易进注入"),
                    project = ChatAgentToolService.Str("可选:项目名（默认当前活跃项目）；无 UI 上下文的调用方用它显式指定"),
                }, new[] { "key", "content" }),
            ChatAgentToolService.ToolDef("recall_memory", "通过关键词检索记忆（语义+程序两层，标签命中会加权；可选按 tags/scope/dateFrom/dateTo 硬过滤，Top20 会重排）。返回内容中的 [[key]] 引用标注了关联记忆",
                new
                {
                    query = ChatAgentToolService.Str("检索关键词"),
                    tags = ChatAgentToolService.Str("可选:领域标签硬过滤，逗号分隔，词表 " + MemoryTags.Describe()),
                    scope = ChatAgentToolService.Str("可选:作用域 session/project/global"),
                    dateFrom = ChatAgentToolService.Str("可选:更新时间下界，如 2026-01-01"),
                    dateTo = ChatAgentToolService.Str("可选:更新时间上界，如 2026-12-31"),
                }, new[] { "query" }),
            ChatAgentToolService.ToolDef("list_memory", "列出记忆（含关联引用）。type筛选:fact/preference/feedback/soul/profile，或按层:episodic(项目事件)/procedural(技能经验)/profile(画像)。tags 是硬过滤，可与 type 同时用，词表 " + MemoryTags.Describe() + "。archived=1 改列已退场（归档或被取代）的记忆，附「被哪条取代」",
                new
                {
                    type = ChatAgentToolService.Str("可选:筛选类型或层级"),
                    tags = ChatAgentToolService.Str("可选:按领域标签硬过滤，逗号分隔，词表 " + MemoryTags.Describe()),
                    archived = ChatAgentToolService.Str("可选:传 1 只列已退场的条目"),
                }, Array.Empty<string>()),
            ChatAgentToolService.ToolDef("delete_memory", "删除记忆。支持精确key匹配、key模糊匹配、内容关键词匹配。若不确定key可先用list_memory查看",
                new { key = ChatAgentToolService.Str("记忆标识或内容关键词") }, new[] { "key" }),
            ChatAgentToolService.ToolDef("restore_memory", "恢复一条已退场（容量淘汰或被更新条目取代）的记忆，它仍留在库里没被删。取代它的那条会自动让位。先用 list_memory(archived=1) 看有哪些",
                new { key = ChatAgentToolService.Str("退场记忆的 key 或内容关键词") }, new[] { "key" }),
            ChatAgentToolService.ToolDef("spill_read", "读取被溢出落盘的大工具结果。上下文里出现「句柄 spill:xxxx」时用它取回全文；offset/length 分页读取，默认 4000 字",
                new
                {
                    handle = ChatAgentToolService.Str("句柄，如 spill:0123456789abcdef"),
                    offset = ChatAgentToolService.Str("起始字符偏移，默认 0"),
                    length = ChatAgentToolService.Str("本次读取长度，默认 4000，最大 20000"),
                }, new[] { "handle" }),

            // 子Agent
            ChatAgentToolService.ToolDef("agent", "委派子Agent执行独立任务。图表用drawio，搜索用searcher/scholar_search。并行多任务用agent_parallel更高效",
                new
                {
                    task = ChatAgentToolService.Str("完整任务指令"),
                    subagent_type = ChatAgentToolService.Str("searcher/scholar_search/research_plan/paper_writer/paper_reviewer/drawio/general-purpose"),
                    model = ChatAgentToolService.Str("可选模型 ID；pro/flash 等旧别名当前统一映射到 Light"),
                    tools = ChatAgentToolService.Str("逗号分隔的自定义工具列表，如'web_search,fs_read,fs_write'"),
                    max_iterations = ChatAgentToolService.Str("最大迭代数，默认自动(3-8)"),
                    timeout = ChatAgentToolService.Str("超时秒数，默认120"),
                    isolation = ChatAgentToolService.Str("工作区隔离：'sandbox'(子目录隔离)/'shared'(共享，默认)"),
                }, new[] { "task" }),
            ChatAgentToolService.ToolDef("agent_parallel", "并行启动多个子Agent分工协作，通过黑板共享发现。tasks数组每项含task/subagent_type",
                new
                {
                    tasks = ChatAgentToolService.Arr("子Agent任务数组", new
                    {
                        name = ChatAgentToolService.Str("Agent标识名(如'文献搜索A')"),
                        task = ChatAgentToolService.Str("完整任务指令"),
                        subagent_type = ChatAgentToolService.Str("searcher/scholar_search/drawio/general-purpose等"),
                        tools = ChatAgentToolService.Str("逗号分隔的自定义工具列表"),
                        max_iterations = ChatAgentToolService.Str("最大迭代数"),
                        timeout = ChatAgentToolService.Str("单个超时秒数"),
                        isolation = ChatAgentToolService.Str("'sandbox'/'shared'"),
                    }),
                    strategy = ChatAgentToolService.Str("\"all\"(等全部)/\"any\"(任一完成即返回)"),
                    timeout = ChatAgentToolService.Str("全局超时秒数"),
                }, new[] { "tasks" }),

            // MCP 委托工具
            ChatAgentToolService.ToolDef("mcp", "MCP 统一入口。调用工具：tool + arguments；运维：action=list/add/remove/configure/start/stop（configure 需 port，stop 需 name）",
                new
                {
                    action = ChatAgentToolService.Str("运维动作: list/add/remove/configure/start/stop（可选）"),
                    tool = ChatAgentToolService.Str("MCP工具名称"),
                    arguments = ChatAgentToolService.Str("工具参数(JSON)"),
                    list = ChatAgentToolService.Str("传'true'列出所有可用工具"),
                    name = ChatAgentToolService.Str("MCP 服务名（stop 时必填，如 chart-mcp）"),
                    port = ChatAgentToolService.Str("代理端口（configure 时必填）"),
                }, Array.Empty<string>()),
            ChatAgentToolService.ToolDef("mcp_configure_proxy", "配置网络代理端口",
                new { port = ChatAgentToolService.Str("代理端口号，如 7890、10809") }, new[] { "port" }),
            ChatAgentToolService.ToolDef("mcp_start_chart", "启动/重启绘图与格式转换 MCP 服务（科研绘图 figrecipe + Word/LaTeX 转换）。服务未运行、崩溃，或环境已就绪但工具列表里没有 plt_ 绘图工具时使用；首次部署 Python 环境需数分钟",
                new { }, Array.Empty<string>()),

            // 程序调用模式 — 找工具 / 查参数 / 调工具
            ChatAgentToolService.ToolDef("find_tools", "按关键词搜索可用工具，返回匹配的工具名和描述", new { query = ChatAgentToolService.Str("搜索关键词，如 '柱状图'、'小提琴图'、'流程图'、'格式转换'") }, new[] { "query" }),
            ChatAgentToolService.ToolDef("tool_describe", "获取指定工具的完整参数 schema", new { name = ChatAgentToolService.Str("工具名称（从 find_tools 获取）") }, new[] { "name" }),
            ChatAgentToolService.ToolDef("tool_call", "调用指定工具，参数按 tool_describe 返回的 schema 填写", new { name = ChatAgentToolService.Str("工具名称"), arguments = ChatAgentToolService.Str("JSON 格式的参数") }, new[] { "name" }),

            // 批处理模式
            ChatAgentToolService.ToolDef("enable_batch_mode", "启用批处理模式：放宽并行工具数（5→10）、搜索上限（2→8）、最大迭代（20→50）、熔断阈值（3→5）。适用于批量处理文件、批量搜索、批量格式转换等场景。完成后用 disable_batch_mode 恢复默认限制", new { }, Array.Empty<string>()),
            ChatAgentToolService.ToolDef("disable_batch_mode", "关闭批处理模式，恢复默认工具调用限制", new { }, Array.Empty<string>()),
        };
    }

    /// <summary>
    /// Dispatches on the exact, case-sensitive tool name. A name not in the table returns the plain
    /// string "未知工具" instead of throwing. Only formula, agent, agent_parallel and tool_call receive
    /// the provider.
    /// </summary>
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args,
        IAiProvider provider, CancellationToken ct = default)
    {
        // Synchronous handlers return their string directly and async ones are awaited inline, so
        // every arm yields a string for the switch expression.
        return toolName switch
        {
            // 统一入口（旧名作为 alias 保留，模型调历史会话/缓存的旧名也能执行）
            "skill" => ChatAgentToolService.HandleSkill(args),
            "skill_manage" => await HandleSkillManage(args),
            "skill_install" => await HandleSkillInstall(args),
            "cite" => await HandleCite(args),
            "formula" => await HandleFormula(args, provider),
            "create_skill" => ChatAgentToolService.HandleCreateSkill(args),
            "read_skill" => ChatAgentToolService.HandleReadSkill(args),
            "edit_skill" => await ChatAgentToolService.HandleEditSkillAsync(args),
            "install_skill" => await ChatAgentToolService.HandleInstallSkill(args),
            "uninstall_skill" => ChatAgentToolService.HandleUninstallSkill(args),
            "reload_skills" => ChatAgentToolService.HandleReloadSkills(),
            "save_memory" => ChatAgentToolService.HandleSaveMemory(args),
            "recall_memory" => ChatAgentToolService.HandleRecallMemory(args),
            "list_memory" => ChatAgentToolService.HandleListMemory(args),
            "delete_memory" => ChatAgentToolService.HandleDeleteMemory(args),
            "restore_memory" => ChatAgentToolService.HandleRestoreMemory(args),
            "spill_read" => HandleSpillRead(args),
            "agent" => await ChatAgentToolService.HandleSubAgentAsync(args, provider),
            "agent_parallel" => await ChatAgentToolService.HandleAgentParallel(args, provider),
            "mcp" => await HandleMcpUnified(args),
            "mcp_configure_proxy" => await HandleMcpConfigureProxy(args),
            "mcp_start_chart" => await HandleMcpStartChart(),
            "find_tools" => ChatAgentToolService.HandleFindTools(ChatAgentToolService.GetStr(args, "query") ?? ""),
            "tool_describe" => ChatAgentToolService.HandleToolDescribe(ChatAgentToolService.GetStr(args, "name") ?? ""),
            "tool_call" => await ChatAgentToolService.HandleToolCall(args, provider),
            "enable_batch_mode" => HandleEnableBatchMode(),
            "disable_batch_mode" => HandleDisableBatchMode(),
            _ => "未知工具"
        };
    }

    /// <summary>model 手动取回工具结果的落盘全文（上下文里出现「句柄 spill:xxxx」时用它）。</summary>
    private static string HandleSpillRead(Dictionary<string, JsonElement> args)
    {
        // The handle is passed on as given; how a handle is looked up is left to ToolResultSpill.
        var handle = ChatAgentToolService.GetStr(args, "handle");
        // If offset is absent it defaults to 0 and length to 4000. For example, offset=4000 and
        // length=4000 asks for the second page of a spilled result.
        var offset = ChatAgentToolService.GetInt(args, "offset", 0);
        var length = ChatAgentToolService.GetInt(args, "length", 4000);
        // No clamping happens here; the offset and length window goes to ToolResultSpill.Read
        // unchanged.
        return Compaction.ToolResultSpill.Read(handle, offset, length);
    }

    /// <summary>cite 统一入口：search / verify / format → 已有注册工具。</summary>
    private static async Task<string> HandleCite(Dictionary<string, JsonElement> args)
    {
        // Normalizes the action so that " Search " matches "search". A missing action becomes ""
        // and falls through to the default hint.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        switch (action)
        {
            case "search":
            {
                // Only keys that are present and not null are copied, so the registry tool never
                // receives the other actions' fields or explicit nulls.
                var dict = new Dictionary<string, object>();
                Forward(args, dict, "query");
                Forward(args, dict, "format");
                // topK keeps its JSON kind. The string "5" stays a string and the number 5 becomes
                // a long, so the registry tool has to accept either form.
                Forward(args, dict, "topK");
                Forward(args, dict, "sources");
                return await CallRegistry("citation_search", dict);
            }
            // "intelligent" is accepted as an alias of verify, and both go to
            // citation_intelligent.
            case "verify":
            case "intelligent":
            {
                var dict = new Dictionary<string, object>();
                Forward(args, dict, "content");
                Forward(args, dict, "format");
                Forward(args, dict, "outputPath");
                return await CallRegistry("citation_intelligent", dict);
            }
            case "format":
            {
                var dict = new Dictionary<string, object>();
                Forward(args, dict, "inputPath");
                Forward(args, dict, "outputPath");
                Forward(args, dict, "settings");
                return await CallRegistry("citation_format", dict);
            }
            // An unknown or empty action returns a usage hint instead of a tool error.
            default:
                return "请指定 action：search / verify / format";
        }
    }

    /// <summary>formula 统一入口：generate → 注册工具；insert/extract/replace → 内置公式工具。</summary>
    private static async Task<string> HandleFormula(Dictionary<string, JsonElement> args, IAiProvider provider)
    {
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        // Only generate goes through the registry, with its three fields converted by Forward.
        if (action == "generate")
        {
            var dict = new Dictionary<string, object>();
            Forward(args, dict, "formula");
            Forward(args, dict, "inputFormat");
            Forward(args, dict, "outputFormat");
            return await CallRegistry("math_formula", dict);
        }
        // Rejects anything other than the three document actions before any file is touched, so an
        // empty action gets the hint.
        if (action is not ("insert" or "extract" or "replace"))
            return "请指定 action：generate / insert / extract / replace";

        // 交给内置公式工具实现（拼回它期望的 JSON 参数串）
        var legacy = action switch
        {
            "insert" => "insert_formula",
            "extract" => "extract_formulas",
            _ => "docx_replace_formulas",
        };
        // The built-in formula tools take a JSON string, so every argument except action is
        // re-serialized and forwarded, including fields meant for other actions. The discard arm
        // maps only "replace", because the guard above lets through nothing else.
        return await ChatAgentToolService.ExecuteAsync(legacy, BuildForwardJson(args), provider);
    }

    /// <summary>统一入口转发单个参数（保留原始类型）。</summary>
    private static void Forward(Dictionary<string, JsonElement> args, Dictionary<string, object> target, string key)
    {
        // Undefined and Null elements are skipped, so Forward never adds a null value to the
        // target dictionary.
        if (args.TryGetValue(key, out var el)
            && el.ValueKind != JsonValueKind.Undefined
            && el.ValueKind != JsonValueKind.Null)
        {
            // Overwrites any existing entry under the same key.
            target[key] = ElementToObject(el);
        }
    }

    /// <summary>把统一入口收到的参数（除 action 外）序列化回 JSON 串，交给 ChatAgentToolService.ExecuteAsync。</summary>
    private static string BuildForwardJson(Dictionary<string, JsonElement> args)
    {
        // The action key is dropped case-insensitively, so "Action" is removed too. Every other
        // key, including null-valued ones, is kept.
        var filtered = args.Where(kv => !kv.Key.Equals("action", System.StringComparison.OrdinalIgnoreCase))
                           .ToDictionary(kv => kv.Key, kv => kv.Value);
        // JsonElement values serialize as their raw JSON, so numbers, booleans and nested objects
        // keep their original types in the forwarded string.
        return JsonSerializer.Serialize(filtered);
    }

    /// <summary>调工具注册表并按成功/失败格式化。</summary>
    private static async Task<string> CallRegistry(string tool, Dictionary<string, object> parameters)
    {
        // Calls the registry tool by name with the plain-object parameters.
        var r = await ToolRegistry.CallAsync(tool, parameters);
        // On success, the message and any data go through AppendDataEmbeds. On failure, the tool
        // name is put in front of the message so the model can tell which delegated tool failed.
        return r.Success
            ? ChatAgentToolService.AppendDataEmbeds(r.Message, r.Data)
            : $"工具 {tool} 执行失败: {r.Message}";
    }

    /// <summary>mcp 统一入口：action 路由到 list/add/remove/configure/start/stop 的既有 handler；
    /// 无 action 时走 MCP 工具调用。</summary>
    private static async Task<string> HandleMcpUnified(Dictionary<string, JsonElement> args)
    {
        // Same normalization as the other unified entries. A blank or missing action means the
        // call is a tool invocation, not an admin action.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(action))
            return await ChatAgentToolService.HandleMcpTool(args);

        switch (action)
        {
            case "list":
            {
                // Copies the arguments into a new dictionary before setting list to the JSON
                // string "true". The caller's dictionary stays unchanged, and any list value the
                // model passed is overridden.
                var newArgs = new Dictionary<string, JsonElement>(args)
                {
                    ["list"] = JsonSerializer.SerializeToElement("true"),
                };
                return await ChatAgentToolService.HandleMcpTool(newArgs);
            }
            case "add":
            case "remove":
            {
                // add and remove share one path and differ only in the registry tool name.
                var tool = action == "add" ? "mcp_service_add" : "mcp_service_remove";
                // Unlike Forward, this keeps null-valued arguments and converts them to null
                // entries, and it passes every key except action, including ones the registry tool
                // may ignore.
                var dict = args.Where(kv => !kv.Key.Equals("action", System.StringComparison.OrdinalIgnoreCase))
                               .ToDictionary(kv => kv.Key, kv => ElementToObject(kv.Value));
                var r = await ToolRegistry.CallAsync(tool, dict);
                // The registry message is returned as-is on success. On failure it is prefixed so
                // the model sees an admin failure.
                return r.Success ? r.Message : $"MCP 运维失败: {r.Message}";
            }
            case "configure":
                return await HandleMcpConfigureProxy(args);
            case "start":
            {
                // A missing name becomes "", which takes the no-name path below.
                var name = ChatAgentToolService.GetStr(args, "name") ?? "";
                var mgr = ExternalMcpManager.Instance;
                // 按服务名分流：cnki-wanfang-search 单独激活；其余走绘图服务启动
                if (name.Contains("cnki", StringComparison.OrdinalIgnoreCase))
                {
                    // A null client means activation failed. Exceptions from this call are not
                    // caught here.
                    var client = await mgr.ActivateCnkiWanfangMcpAsync();
                    return client != null
                        ? $"已启动 MCP 服务：cnki-wanfang-search，{client.DiscoveredTools.Count} 个工具可用。"
                        : "cnki-wanfang-search 启动失败，请查看「技能管理」页日志。";
                }
                // Any other name, or no name at all, starts or reports the chart service first.
                var startResult = await HandleMcpStartChart();
                // A non-empty name that is not cnki, such as "chart-mcp", stops after the chart
                // step without touching cnki.
                if (!string.IsNullOrWhiteSpace(name))
                    return startResult;
                // With no name, start also tries to bring back cnki-wanfang-search. A failure is
                // added to the chart result as text, so the chart status is still returned.
                try
                {
                    var cnki = await mgr.ActivateCnkiWanfangMcpAsync();
                    if (cnki != null)
                        startResult += $"\ncnki-wanfang-search 已恢复，{cnki.DiscoveredTools.Count} 个工具可用。";
                }
                catch (Exception ex)
                {
                    startResult += $"\ncnki-wanfang-search 恢复失败：{ex.Message}";
                }
                return startResult;
            }
            case "stop":
            {
                // The service name falls back from name to skill to tool, so a stop call written
                // with either of the other keys still works.
                var svcName = ChatAgentToolService.GetStr(args, "name")
                              ?? ChatAgentToolService.GetStr(args, "skill")
                              ?? ChatAgentToolService.GetStr(args, "tool");
                if (string.IsNullOrWhiteSpace(svcName))
                    return "stop 需要 name，例如 mcp(action=\"stop\", name=\"chart-mcp\")";
                var mgr = ExternalMcpManager.Instance;
                // 按名查：SkillName 精确匹配，或以该名开头的前缀匹配
                var existing = mgr.ActiveClients.FirstOrDefault(c =>
                    c.SkillName.Equals(svcName, StringComparison.OrdinalIgnoreCase) ||
                    c.SkillName.StartsWith(svcName, StringComparison.OrdinalIgnoreCase));
                // Uses the matched client's full SkillName when one was found, otherwise the name
                // as given.
                var target = existing?.SkillName ?? svcName;
                // Deactivation is requested even when nothing matched, so any leftover
                // registration under that name is cleaned up. Only the reply text differs between
                // the two cases.
                await mgr.DeactivateSkillAsync(target);
                return existing != null
                    ? $"已停止 MCP 服务：{target}。需要恢复时用 mcp(action=\"start\")。"
                    : $"未找到运行中的 MCP 服务「{svcName}」，已按同名清理（若本来就没运行可忽略）。";
            }
            default:
                return $"未知 action: {action}（支持 list/add/remove/configure/start/stop）";
        }
    }

    /// <summary>
    /// Converts a JsonElement into the object shape the registry receives. Strings become string.
    /// Numbers become long when they fit in Int64, otherwise double, so 3 becomes 3L and 2.5
    /// becomes 2.5. true and false become bool and Null becomes null. Arrays and objects stay as
    /// JsonElement, and any other kind falls back to its raw JSON text.
    /// </summary>
    private static object ElementToObject(JsonElement el)
    {
        return el.ValueKind switch
        {
            JsonValueKind.String => el.GetString()!,
            JsonValueKind.Number => el.TryGetInt64(out var l) ? l : el.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null!,
            JsonValueKind.Array => el,
            JsonValueKind.Object => el,
            _ => el.GetRawText()
        };
    }

    /// <summary>skill_manage 统一入口：create / read / edit → 既有 handler。</summary>
    private static async Task<string> HandleSkillManage(Dictionary<string, JsonElement> args)
    {
        // Normalizes the action the same way as cite. The chosen handler receives the full
        // argument dictionary, including the action key.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        // An empty action gets a plain usage hint. An unrecognized one is wrapped with ToolError,
        // so the two cases come back in different formats.
        return action switch
        {
            "create" => ChatAgentToolService.HandleCreateSkill(args),
            "read" => ChatAgentToolService.HandleReadSkill(args),
            "edit" => await ChatAgentToolService.HandleEditSkillAsync(args),
            "" => "请指定 action：create / read / edit",
            _ => ChatAgentToolService.ToolError($"未知 action: {action}（支持 create/read/edit）"),
        };
    }

    /// <summary>skill_install 统一入口：install / uninstall / reload → 既有 handler。</summary>
    private static async Task<string> HandleSkillInstall(Dictionary<string, JsonElement> args)
    {
        // Same routing pattern as skill_manage. The install, uninstall and reload handlers get the
        // full argument dictionary.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        return action switch
        {
            "install" => await ChatAgentToolService.HandleInstallSkill(args),
            "uninstall" => ChatAgentToolService.HandleUninstallSkill(args),
            "reload" => ChatAgentToolService.HandleReloadSkills(),
            "" => "请指定 action：install / uninstall / reload",
            _ => ChatAgentToolService.ToolError($"未知 action: {action}（支持 install/uninstall/reload）"),
        };
    }

    /// <summary>
    /// Used both as its own tool and as mcp(action="configure").
    /// </summary>
    private static async Task<string> HandleMcpConfigureProxy(Dictionary<string, JsonElement> args)
    {
        var port = ChatAgentToolService.GetStr(args, "port");
        // The port must parse as an int in 1–65535. "7890" passes; "0", "70000", "abc" and a
        // missing port all return the usage hint.
        if (string.IsNullOrWhiteSpace(port) || !int.TryParse(port, out var p) || p < 1 || p > 65535)
            return "请提供有效的端口号（1-65535），如 mcp_configure_proxy(port=7890)";
        // Setting the proxy and restarting are both delegated to the manager, and its message is
        // returned unchanged.
        return await ExternalMcpManager.Instance.SetProxyAndRestartAsync(p);
    }

    private static async Task<string> HandleMcpStartChart()
    {
        try
        {
            var manager = ExternalMcpManager.Instance;
            // Looks for a client whose SkillName is exactly "chart-mcp", compared
            // case-sensitively.
            var chart = manager.ActiveClients.FirstOrDefault(c => c.SkillName == "chart-mcp");

            // 已在运行则复用，直接报告就绪状态
            if (chart != null && chart.IsRunning)
            {
                // Counts only discovered chart tools that McpToolGate does not mark as broken.
                var plt = chart.DiscoveredTools.Count(t => !McpToolGate.IsBroken(t.Name));
                // This count covers every running MCP client, chart-mcp included.
                var others = manager.ActiveClients.Count(c => c.IsRunning);
                return $"绘图与格式转换服务已就绪，{plt} 个 plt_ 绘图工具可调用，{others} 个 MCP 服务运行中。可通过 mcp(list=true) 查看全部工具。";
            }

            // 后台触发 chart-mcp 激活（含 Python 环境部署），不阻塞当前轮对话
            _ = Task.Run(async () =>
            {
                try { await manager.ActivateChartMcpAsync(); }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[MCP] start chart 跳过: {ex.Message}"); }
            });

            // The model is told to check later with mcp(list=true), because this reply cannot
            // report whether the background start succeeded.
            return "绘图与格式转换服务正在后台启动。首次安装依赖约需 1-2 分钟，请稍后通过 mcp(list=true) 确认状态。也可打开「技能管理」页面查看进度。";
        }
        catch (Exception ex)
        {
            return $"绘图与格式转换服务启动异常: {ex.Message}";
        }
    }

    private static string HandleEnableBatchMode()
    {
        // Batch mode applies to whichever AgentRuntime is current at the time of the call.
        var runtime = AgentRuntime.CurrentRuntime;
        // With no current runtime, an error string is returned and nothing changes.
        if (runtime == null) return "错误：当前没有活跃的 Agent 运行时";
        runtime.EnableBatchMode();
        // The limit figures in this reply are fixed text and are not read from the runtime.
        return "✅ 批处理模式已启用：并行工具数 5→10，搜索上限 2→8，最大迭代 20→50，熔断阈值 3→5。完成后请调用 disable_batch_mode 恢复默认。";
    }

    private static string HandleDisableBatchMode()
    {
        var runtime = AgentRuntime.CurrentRuntime;
        // Same null guard as enabling. Disabling when batch mode is already off still calls
        // DisableBatchMode.
        if (runtime == null) return "错误：当前没有活跃的 Agent 运行时";
        runtime.DisableBatchMode();
        return "✅ 批处理模式已关闭，已恢复默认工具调用限制。";
    }
}
