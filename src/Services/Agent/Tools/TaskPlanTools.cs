using System.IO;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Interaction;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>任务计划工具：会话待办清单（todo_write/todo_read）与规划模式（enter_plan_mode/exit_plan_mode）</summary>
public class TaskPlanTools : IToolHandler
{
    public List<ToolDefinition> GetDefinitions()
    {
        return new List<ToolDefinition>
        {
            ChatAgentToolService.ToolDef("todo_write", "【写】创建/更新待办清单（会话级单一清单，唯一的进度权威源，替代旧 task_*/plan_* 工具）。action=write 全量替换；action=update 按 id 定向更新（只传要改的项，其余保留，自动合并）；action=clear 清空。创建计划用 write 一次写全部步骤；执行中每完成一步必须用 update 只传 {id,status}（传 write 会覆盖整个计划）。⚠️本工具只写不读：仅查看清单/进度请用 todo_read，不要用 todo_write（会触发防护并报错）。",
                new
                {
                    action = ChatAgentToolService.Str("write(默认,全量替换) / update(按id定向更新合并) / clear(清空)"),
                    todos = ChatAgentToolService.Arr("任务数组", new
                    {
                        id = ChatAgentToolService.Str("任务ID(update时必填；省略则自动生成)"),
                        subject = ChatAgentToolService.Str("任务标题(新增待办必填)"),
                        description = ChatAgentToolService.Str("任务描述"),
                        status = ChatAgentToolService.Str("状态: pending/in_progress/completed"),
                        depends_on = ChatAgentToolService.Str("依赖的任务ID(逗号分隔,可选)"),
                        estimated_iterations = ChatAgentToolService.Str("预估轮次(可选,通常由计划步骤带入)"),
                        tools_needed = ChatAgentToolService.Str("该步骤所需工具(逗号分隔,可选)")
                    })
                }, new[] { "todos" }),
            ChatAgentToolService.ToolDef("todo_read", "【读】读取当前会话待办清单（含状态与进度百分比）。纯只读、不修改清单；执行前/续接时先读它，避免重复已完成的步骤。要变更计划请用 todo_write",
                new { filter = ChatAgentToolService.Str("all(默认,完整清单+进度) / pending / in_progress / completed") }, Array.Empty<string>()),
            ChatAgentToolService.ToolDef("enter_plan_mode", "进入规划模式，先制定方案再编码。调用后按模板输出结构化计划，用 exit_plan_mode 提交用户审核",
                new { }, Array.Empty<string>()),
            ChatAgentToolService.ToolDef("exit_plan_mode", "退出规划模式，提交用户审核。审核通过后自动把计划步骤写入待办清单（todo_write/todo_read 追踪执行）。优先传 plan_json（结构化JSON，解析可靠、依赖/工具/文件直接生效）；也可传 plan（Markdown）。若用户取消，请用 tool_ask_user 收集修改意见，更新计划后重新 exit_plan_mode 提交修订版",
                new
                {
                    plan = ChatAgentToolService.Str("完整的结构化实施计划(Markdown)，含步骤/风险/涉及文件（与 plan_json 二选一）"),
                    plan_json = ChatAgentToolService.Str("结构化计划 JSON：{goal, context, files_involved[], steps:[{title, description, depends_on(数组或逗号字符串), estimated_iterations, tools_needed[], files_involved[]}]}（推荐，依赖与工具字段直接映射到待办）")
                }, Array.Empty<string>()),
        };
    }

    // 计划工件目录位于数据目录下
    private static readonly string _planDir = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.EnsureDir("plans");

    /// <summary>
    /// Routes by tool name and returns every result, errors included, as a string. An unknown name
    /// yields a tool error rather than an exception.
    /// </summary>
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        return toolName switch
        {
            "todo_write" => HandleTodoWrite(args),
            "todo_read" => HandleTodoRead(args),
            "enter_plan_mode" => HandleEnterPlanMode(),
            "exit_plan_mode" => await HandleExitPlanModeAsync(args),
            _ => ChatAgentToolService.ToolError("未知工具"),
        };
    }

    // ===== 统一待办清单（唯一的进度权威源）=====
    // 清单绑定「当前会话」(ChatAgentToolService.CurrentSessionId)，
    // 切换会话自动换清单；write=全量替换，update=按 id 定向更新（避免全量重传易出错）。

    internal static string HandleTodoWrite(Dictionary<string, JsonElement> args)
    {
        // Any action other than clear or update, including a missing one, takes the write (full
        // replace) path below.
        var action = ChatAgentToolService.GetStr(args, "action") ?? "write";
        // A missing session id becomes the empty string, so all calls without a session share one
        // list key.
        var sid = ChatAgentToolService.CurrentSessionId ?? "";
        if (action == "clear")
        {
            TodoStore.Clear(sid);
            ConversationHandoffService.ClearTaskState(sid);
            return "✅ 待办清单已清空。";
        }
        // Rejects the call before any state is touched.
        if (!args.TryGetValue("todos", out var todosEl) || todosEl.ValueKind != JsonValueKind.Array)
            return ChatAgentToolService.ToolError("缺少 todos 数组参数");

        var incoming = ParseItems(todosEl);

        // 守门：若本次提交的项全部携带调用方指定的 id —— 即看似「定向更新」，
        // 而模型常忘设 action=update —— 自动降级为 update，避免 write 全量替换抹掉既有计划项。
        var existingForAction = TodoStore.Get(sid);
        // IdFromCaller is true only for a non-blank string id the caller sent; ids generated in
        // ParseItems do not count, and an empty batch gives false.
        var allIdsProvided = incoming.Count > 0 && incoming.All(i => i.IdFromCaller);
        // 提交项中存在空标题
        var hasBlankSubject = incoming.Any(i => string.IsNullOrWhiteSpace(i.Subject));
        // 若本次提交量小于现有计划（典型把单步 in_progress/completed 更新当作全量重建），
        // 自动降级为 update 合并，避免现有项被抹掉。
        var writeCollapses = existingForAction.Count > 0 && incoming.Count < existingForAction.Count;
        // Example: the stored list has 5 items and the model sends a write with only {id:"a",
        // status:"completed"}. All ids are given and 1 < 5, so the call becomes an update and only
        // item a changes. An explicit update is not flagged as a fallback.
        var demotedToUpdate = allIdsProvided && (hasBlankSubject || writeCollapses) && action != "update";
        var fellbackToUpdate = false;
        if (demotedToUpdate)
        {
            action = "update";
            fellbackToUpdate = true;
        }

        // 计划确认守门（拦下且不改任何状态）：未经用户确认的方案不得建立「多项计划」，
        // 必须经 `enter_plan_mode` → `exit_plan_mode` 让用户审核确认（确认后步骤会自动写入清单）。
        // 门禁只针对 write 整批写入 / update 新增多项；`update` 对已有 id 的更新一律放行。
        if (!PlanConfirmedStore.IsConfirmed(sid))
        {
            // Items with neither subject nor description are dropped later, so they never count
            // toward expansion.
            var substantive = incoming.Where(i => !string.IsNullOrWhiteSpace(i.Subject) || !string.IsNullOrWhiteSpace(i.Description)).ToList();
            var knownIds = existingForAction.Select(x => x.Id).ToHashSet();
            // 「扩张」判定：write 写入 ≥2 个实质项；
            // update 新增不存在的 id 且使总项数达到 ≥2。
            var wouldExpand = action == "update"
                ? substantive.Count(i => !i.IdFromCaller || !knownIds.Contains(i.Id)) > 0 && existingForAction.Count + substantive.Count(i => !i.IdFromCaller || !knownIds.Contains(i.Id)) >= 2
                : substantive.Count >= 2;
            // Under update, only substantive items whose id is missing or unknown count as new.
            // Example: an empty list plus one new item gives 0+1=1 and is allowed; one stored item
            // plus one new gives 2 and is refused. A write is refused once it has two or more
            // substantive items.
            if (wouldExpand)
                return ChatAgentToolService.ToolError("方案确认门禁：本会话尚未有经用户确认的方案，不能新建/扩张待办计划（只更新已有 id 的 status 不受限制）。复合任务请先 `enter_plan_mode` → `exit_plan_mode` 提交方案，用户确认后步骤会自动写入待办清单再逐项执行；简单单步任务可直接执行、无需建清单。");
        }

        // Counts dropped blank items for the warning appended to the summary.
        int blankSkipped = 0;
        List<TodoItem> items;
        if (action == "update")
        {
            // 定向更新：按 id 合并进现有清单（只改提交字段，其余保留）。
            // 原子化：全程在 TodoStore 锁内「读-改-写」(Mutate)。
            items = TodoStore.Mutate(sid, live =>
            {
                foreach (var item in incoming)
                {
                    // Matching is by exact, case-sensitive id. An item without a caller id carries
                    // a random id from ParseItems, so it never matches and is treated as new.
                    var existing = live.FirstOrDefault(x => !string.IsNullOrWhiteSpace(item.Id) && x.Id == item.Id);
                    if (existing != null)
                    {
                        // Only non-blank strings and positive iteration counts overwrite, so an
                        // update can change a field but never empty it.
                        if (!string.IsNullOrWhiteSpace(item.Subject)) existing.Subject = item.Subject;
                        if (!string.IsNullOrWhiteSpace(item.Description)) existing.Description = item.Description;
                        // 仅对非空值生效，防止空字符串覆盖原有字段
                        if (!string.IsNullOrWhiteSpace(item.Status)) existing.Status = item.Status;
                        if (!string.IsNullOrWhiteSpace(item.DependsOn)) existing.DependsOn = item.DependsOn;
                        if (item.EstimatedIterations > 0) existing.EstimatedIterations = item.EstimatedIterations;
                        if (!string.IsNullOrWhiteSpace(item.ToolsNeeded)) existing.ToolsNeeded = item.ToolsNeeded;
                        continue;
                    }
                    // 新增
                    if (string.IsNullOrWhiteSpace(item.Id))
                        item.Id = Guid.NewGuid().ToString("N")[..8];
                    // A new item sent without status starts as pending.
                    if (string.IsNullOrWhiteSpace(item.Status)) item.Status = "pending";
                    // Blank new items are counted and dropped, but an existing item matched by id
                    // is updated even if the submitted entry is blank.
                    if (string.IsNullOrWhiteSpace(item.Subject) && string.IsNullOrWhiteSpace(item.Description))
                        blankSkipped++;
                    else
                        live.Add(item);
                }
                // The Mutate result becomes items and is passed to Set below together with the
                // write path's result.
                return TodoStore.Clone(live);
            });
        }
        else
        {
            // Write replaces the whole list with the substantive items, keeping their caller-given
            // or generated ids.
            items = incoming.Where(i => !string.IsNullOrWhiteSpace(i.Subject) || !string.IsNullOrWhiteSpace(i.Description)).ToList();
            blankSkipped = incoming.Count - items.Count;
            foreach (var i in items)
                if (string.IsNullOrWhiteSpace(i.Status)) i.Status = "pending";
        }

        // An empty result, for example a write whose items are all blank, clears the list and the
        // handoff task state just as action=clear does.
        if (items.Count > 0)
        {
            TodoStore.Set(sid, items);
        }
        else
        {
            TodoStore.Clear(sid);
            ConversationHandoffService.ClearTaskState(sid);
        }

        var summary = BuildTodoSummary(items);

        // 依赖顺序告警：
        // 若本次将某项标记为 in_progress/completed，但其 depends_on 指向的项尚未 completed，
        // 则在返回摘要中追加依赖未满足告警，引导模型先完成前置步骤，勿跳步。
        // 只看本次调用的显式 status。
        var violations = new List<string>();
        // Checks only items this call explicitly set to in_progress or completed. Items dropped as
        // blank are not found in items and are skipped.
        foreach (var inc in incoming)
        {
            if (inc.Status != "in_progress" && inc.Status != "completed") continue;
            var item = items.FirstOrDefault(x => x.Id == inc.Id);
            if (item == null) continue;
            var unmet = UnmetDeps(item, items);
            if (unmet.Count > 0)
                violations.Add($"[{item.Id}] 标记为 {inc.Status}，但其依赖 {string.Join(", ", unmet)} 尚未完成");
        }
        // Warnings are advisory only; the list has already been stored above.
        if (violations.Count > 0)
            summary += $"\n\n> ⚠️ 依赖顺序告警（请按依赖序执行，勿跳步）：\n" + string.Join("\n", violations.Select(w => "> - " + w)) +
                       $"\n> 若确需调整顺序，先用 todo_write(action=update) 修正 depends_on 或先完成前置项。";

        // 守门提示：检测到 update-intent（带 id）但未指定 action
        if (fellbackToUpdate)
            summary += $"\n\n> ⚠️ 检测到待办更新调用未指定 `action=update`，已按「定向更新」处理，避免覆盖已有计划。单步进度更新请显式传 `action=update` + `id` + `status`。";
        // Tells the model that blank entries were ignored and how to address existing items by
        // exact id.
        if (blankSkipped > 0)
            summary += $"\n\n> ⚠️ 已忽略 {blankSkipped} 个缺少标题(`subject`)的待办项，避免计划出现空条目。新增待办必须填 `subject`；只更新进度请先 `todo_read` 查看现有 `id` 并使用完全一致的 `id`。";
        return summary;
    }

    /// <summary>解析 todos 数组为 TodoItem 列表（含兼容旧 title 字段、和新增 depends_on/estimated_iterations/tools_needed）</summary>
    private static List<TodoItem> ParseItems(JsonElement todosEl)
    {
        var items = new List<TodoItem>();
        foreach (var el in todosEl.EnumerateArray())
        {
            // A numeric or blank id is treated as absent and replaced below, and IdFromCaller
            // stays false.
            var idFromCaller = el.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(idEl.GetString());
            var id = idFromCaller ? idEl.GetString()! : "";
            // subject wins over the legacy title field; when neither is present the subject is
            // empty.
            var subject = (el.TryGetProperty("subject", out var sEl) ? sEl.GetString() : null)
                         ?? (el.TryGetProperty("title", out var tEl) ? tEl.GetString() : null)
                         ?? "";
            var desc = (el.TryGetProperty("description", out var dEl) ? dEl.GetString() : null) ?? "";
            // A missing status stays blank so update keeps the stored status; new items default to pending later.
            var status = (el.TryGetProperty("status", out var stEl) ? stEl.GetString() : null) ?? "";
            // depends_on 接受 逗号分隔字符串 或 JSON 数组（LLM 两种写法都支持）
            var depsOn = ReadCsvOrArray(el, "depends_on");
            // estimated_iterations 接受数字或字符串数字
            int estIter = el.TryGetProperty("estimated_iterations", out var ei)
                ? (ei.ValueKind == JsonValueKind.Number ? ei.GetInt32()
                   : (ei.ValueKind == JsonValueKind.String && int.TryParse(ei.GetString(), out var ein) ? ein : 0))
                : 0;
            // Stored as a comma-separated string, the same form as depends_on.
            var toolsNeeded = ReadCsvOrArray(el, "tools_needed");

            // The generated id is the first 8 hex characters of a new GUID.
            if (string.IsNullOrWhiteSpace(id))
                id = Guid.NewGuid().ToString("N")[..8];

            items.Add(new TodoItem
            {
                Id = id,
                Subject = subject,
                Description = desc,
                Status = status,
                DependsOn = depsOn,
                EstimatedIterations = estIter,
                ToolsNeeded = toolsNeeded,
                IdFromCaller = idFromCaller
            });
        }
        return items;
    }

    /// <summary>读取 CSV 或 JSON 数组字段，返回逗号分隔字符串</summary>
    private static string ReadCsvOrArray(JsonElement obj, string propName)
    {
        // Example: ["a"," b ",3,""] becomes "a,b" and " a, b " becomes "a, b". Any other kind, or
        // a missing property, gives "".
        if (!obj.TryGetProperty(propName, out var arr)) return "";
        if (arr.ValueKind == JsonValueKind.Array)
            return string.Join(",", arr.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => (e.GetString() ?? "").Trim())
                .Where(x => x.Length > 0));
        return arr.ValueKind == JsonValueKind.String ? (arr.GetString() ?? "").Trim() : "";
    }

    /// <summary>计算未完成的前置依赖（供 UI 显示 🔒）</summary>
    internal static List<string> UnmetDeps(TodoItem item, List<TodoItem> all)
    {
        // Returns the dependency ids that exist in the list and are not yet completed. Example:
        // depends_on "s1, s2, x", with s1 completed, s2 pending and x absent, yields ["s2"]. A
        // self-reference is ignored, and comparison is case-sensitive.
        if (string.IsNullOrWhiteSpace(item.DependsOn)) return new();
        var ids = all.Select(x => x.Id).ToHashSet();
        var completed = all.Where(x => x.Status == "completed").Select(x => x.Id).ToHashSet();
        return item.DependsOn.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim())
            .Where(d => d.Length > 0 && d != item.Id && ids.Contains(d) && !completed.Contains(d))
            .ToList();
    }

    internal static string BuildTodoSummary(List<TodoItem> items)
    {
        // Any status other than completed or in_progress counts as pending. Example: 5 items with
        // 2 completed and 1 in progress give "🔄 1 进行中 ⬜ 2 待办 ✅ 2 已完成".
        if (items.Count == 0) return "📋 待办清单为空。";
        var completed = items.Count(i => i.Status == "completed");
        var inProgress = items.Count(i => i.Status == "in_progress");
        var pending = items.Count - completed - inProgress;
        var parts = new List<string>();
        if (inProgress > 0) parts.Add($"🔄 {inProgress} 进行中");
        if (pending > 0) parts.Add($"⬜ {pending} 待办");
        if (completed > 0) parts.Add($"✅ {completed} 已完成");

        var sb = new StringBuilder();
        sb.AppendLine($"📋 待办清单 ({items.Count} 项): {string.Join(" ", parts)}");
        // 计划项较少（≤8）时直接在摘要内内联展示，便于模型回看当前计划
        if (items.Count <= 8)
        {
            foreach (var i in items)
            {
                var m = i.Status switch { "completed" => "✅", "in_progress" => "🔄", _ => "⬜" };
                sb.AppendLine($"- {m} [{i.Id}] {i.Subject}" +
                    (string.IsNullOrWhiteSpace(i.Description) ? "" : " — " + i.Description) +
                    (string.IsNullOrWhiteSpace(i.DependsOn) ? "" : $" (依赖 {i.DependsOn})"));
            }
        }
        sb.AppendLine($"完整清单与进度: todo_read");
        // Removes the newline AppendLine leaves after the last line.
        return sb.ToString().TrimEnd();
    }

    private static string HandleTodoRead(Dictionary<string, JsonElement> args)
    {
        // An unrecognised filter falls through to the full list.
        var filter = ChatAgentToolService.GetStr(args, "filter") ?? "all";
        var sid = ChatAgentToolService.CurrentSessionId ?? "";
        var all = TodoStore.Get(sid);

        List<TodoItem> display = filter switch
        {
            "pending" => all.Where(i => i.Status == "pending").ToList(),
            "in_progress" => all.Where(i => i.Status == "in_progress").ToList(),
            "completed" => all.Where(i => i.Status == "completed").ToList(),
            _ => all
        };

        // When the feedback file for this session exists, either empty-result message also asks
        // the model to gather revision comments from the user.
        if (display.Count == 0)
        {
            var pendingHint0 = string.IsNullOrWhiteSpace(GetLastPlanFeedback(sid))
                ? ""
                : "\n\n> ⚠️ 上次计划未确认，请用 tool_ask_user(type=text) 询问用户修改意见，据其更新后重新 `exit_plan_mode` 提交修订版计划。";
            return all.Count == 0
                ? "📋 暂无待办。用 todo_write 创建清单。" + pendingHint0
                : $"📋 没有状态为「{filter}」的待办。(总 {all.Count} 项){pendingHint0}";
        }

        var completed = all.Count(i => i.Status == "completed");
        // The percentage covers the whole list, not the filtered view. Example: 1 of 3 completed
        // rounds to 33.
        var pct = all.Count > 0 ? (int)Math.Round(completed * 100.0 / all.Count) : 0;

        var sb = new StringBuilder();
        sb.AppendLine($"📋 当前待办 ({all.Count} 项, 完成 {pct}%)");
        sb.AppendLine($"提示: 🔒=依赖未完成的项请先完成其依赖再执行；⏱=计划预估轮次");
        foreach (var item in display)
        {
            var marker = item.Status switch { "completed" => "✅", "in_progress" => "🔄", _ => "⬜" };
            var statusText = item.Status switch { "completed" => "已完成", "in_progress" => "进行中", _ => "待办" };
            // Completed items skip the dependency check, so they never show a lock.
            var unmetDeps = item.Status != "completed" ? UnmetDeps(item, all) : new List<string>();
            // Items with no depends_on get no dependency marker at all.
            var depMarker = string.IsNullOrWhiteSpace(item.DependsOn) ? "" :
                unmetDeps.Count > 0 ? $" 🔒依赖未完成({string.Join(",", unmetDeps)})" : " ✔依赖已满足";
            sb.AppendLine($"{marker} [{item.Id}] {item.Subject} ({statusText})" +
                (item.EstimatedIterations > 0 ? $" ⏱{item.EstimatedIterations}轮" : "") +
                (string.IsNullOrWhiteSpace(item.Description) ? "" : " — " + item.Description) +
                depMarker);
        }
        return sb.ToString().TrimEnd();
    }

    private static string HandleEnterPlanMode()
    {
        return "已进入规划模式。请先制定结构化方案，再用 `exit_plan_mode` 提交审核。\r\n\r\n推荐做法：调用 `exit_plan_mode` 时传 `plan_json` 结构化 JSON（解析可靠，依赖/工具/文件直接生效），结构如下：\r\n\r\n```json\r\n{\r\n  \"goal\": \"一句话描述要完成什么\",\r\n  \"context\": \"相关背景/已知限制\",\r\n  \"steps\": [\r\n    {\r\n      \"title\": \"步骤标题\",\r\n      \"description\": \"具体操作内容\",\r\n      \"depends_on\": [\"step1\"],\r\n      \"estimated_iterations\": 3,\r\n      \"tools_needed\": [\"tool1\", \"tool2\"],\r\n      \"files_involved\": [\"path/file1\"]\r\n    }\r\n  ],\r\n  \"files_involved\": [\"path/file1\"]\r\n}\r\n```\r\n\r\n要点：\r\n- 每个步骤写明 estimated_iterations（预估轮次）\r\n- 步骤间有依赖的，用 depends_on 标注前置步骤\r\n- 复合任务（≥3 步/删改/结构调整）必须先出方案让用户确认，确认后才建立待办执行\r\n- 用户确认后步骤会自动写入待办清单，执行中用 todo_write/todo_read 标记进度";
    }

    /// <summary>方案输出目录：优先当前项目目录（无活跃项目时用工作区根），不存在则退回计划目录</summary>
    private static string GetPlanOutputDir()
    {
        // Uses the active project's folder under the workspace, or the workspace root when no
        // project is active. A named project whose folder is missing, an empty workspace path, or
        // any exception falls back to the plans directory.
        try
        {
            var workspaceDir = AcademicPaperAssistant.Services.Features.WorkspaceService.GetWorkspaceDir();
            var projectName = AcademicPaperAssistant.Services.Features.WorkspaceService.ActiveProjectName;
            if (!string.IsNullOrWhiteSpace(workspaceDir))
            {
                var dir = !string.IsNullOrWhiteSpace(projectName) ? Path.Combine(workspaceDir, projectName) : workspaceDir;
                if (Directory.Exists(dir))
                    return dir;
            }
        }
        catch { /* 忽略 */ }
        return _planDir;
    }

    private static async Task<string> HandleExitPlanModeAsync(Dictionary<string, JsonElement> args)
    {
        // When both arguments are given, plan_json is used and plan is ignored.
        var plan = ChatAgentToolService.GetStr(args, "plan") ?? "";
        var planJson = ChatAgentToolService.GetStr(args, "plan_json");
        if (string.IsNullOrWhiteSpace(plan) && string.IsNullOrWhiteSpace(planJson))
            return ChatAgentToolService.ToolError("需要提供 plan（Markdown）或 plan_json（结构化JSON）参数");

        // 计划资产：优先用结构化 plan_json（解析可靠），其次回退 Markdown 解析
        var sessionId = ChatAgentToolService.CurrentSessionId ?? "";
        PlanDocument? doc;
        string planContent;
        if (!string.IsNullOrWhiteSpace(planJson))
        {
            // A parse failure returns before any file is written or state changed.
            doc = PlanDocument.FromCompactJson(planJson, sessionId);
            if (doc == null)
                return ChatAgentToolService.ToolError("plan_json 解析失败，请按 {goal, steps:[{title, description, depends_on, estimated_iterations, tools_needed, files_involved}]} 结构提供，或改用 plan 传 Markdown");
            planContent = doc.ToMarkdownSummary();
        }
        else
        {
            doc = PlanDocument.FromMarkdown(plan, sessionId);
            planContent = plan; // Markdown 即其自身的摘要视图
        }

        // 保存方案：优先存到当前项目目录下，
        // 无活跃项目时退回计划目录根（_planDir）
        var outDir = GetPlanOutputDir();
        // The file name carries a local timestamp to the second.
        var planFile = Path.Combine(outDir, $"方案说明_{DateTime.Now:yyyyMMdd_HHmmss}.md");
        // The file is written before review because the review page previews this file. It stays
        // on disk whether the plan is later confirmed or cancelled.
        Directory.CreateDirectory(outDir);
        File.WriteAllText(planFile, planContent);

        // 无人值守（定时任务等）：无人能点击确认，将方案当作已确认放行，
        // 否则后续 todo_write 的方案确认门禁会阻断计划，任务卡住。
        if (Infrastructure.SessionContext.CurrentUnattended)
        {
            // Marks the plan confirmed and clears any stale cancel feedback before the steps are
            // appended, exactly like a user confirmation.
            PlanConfirmedStore.MarkConfirmed(sessionId);
            StoreLastPlanFeedback(sessionId, null);
            return await ApplyConfirmedPlanAsync(sessionId, doc, planFile,
                "⚠️ 本次为定时任务等无人值守触发，方案未经用户点击确认，已按提交内容自动放行并留档。");
        }

        // 打开统一规划审核页做预览，用户选择后返回
        ReviewPageResult confirm;
        try
        {
            // Awaits the user's choice on the review page.
            confirm = await AgentInteractionService.Instance.OpenReviewPageAsync(new ReviewPageRequest
            {
                PageType = ReviewPageType.MarkdownPreview,
                FilePath = planFile,
                Title = $"实施计划审核 — {doc.Goal}",
                AcceptLabel = "确认执行"
            });
        }
        catch (Exception ex)
        {
            // 审核页打开失败 → 不做默认确认，明确阻断并引导重试/走用户确认流程
            return ChatAgentToolService.ToolError(
                $"审核页打开失败（{ex.Message}），计划未获确认，不能开始执行。" +
                $"计划文件已保存: {planFile}。请重试 exit_plan_mode，或先用 tool_ask_user 与用户确认后再提交");
        }

        if (!confirm.Confirmed)
        {
            // 用户取消：记录待反馈状态，
            // 引导模型询问修改意见后更新计划/重提。
            StoreLastPlanFeedback(sessionId, "用户取消了执行，尚未给出具体修改意见");
            return $"计划已保存但用户取消了执行。请用 tool_ask_user(type=text) 询问用户的具体修改意见（哪些步骤要调整/增删/改顺序），根据意见用 `todo_write` 更新待办清单或重新调用 `exit_plan_mode` 提交修订版计划。计划文件: {planFile}";
        }

        // 用户确认通过 — 方案放行，直接将方案步骤写入待办清单
        PlanConfirmedStore.MarkConfirmed(sessionId);
        StoreLastPlanFeedback(sessionId, null);
        return await ApplyConfirmedPlanAsync(sessionId, doc, planFile);
    }

    /// <summary>方案放行后的待办落地（供「用户确认」与「无人值守自动放行」共用）。
    /// preamble：自动放行时写在返回串前的留档说明。</summary>
    private static async Task<string> ApplyConfirmedPlanAsync(string sessionId, PlanDocument doc, string planFile, string? preamble = null)
    {
        // Appends plan steps to the current list rather than replacing it, and skips steps whose
        // trimmed title matches an existing subject case-sensitively.
        var existing = TodoStore.Get(sessionId);
        var existingContents = existing.Select(t => t.Subject.Trim()).ToHashSet();
        var seenIds = existing.Select(t => t.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var idMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        int added = 0;
        int ordinalIndex = 0;
        foreach (var step in doc.Steps)
        {
            if (string.IsNullOrWhiteSpace(step.Title) || existingContents.Contains(step.Title.Trim()))
                continue; // 按标题去重（已存在则跳过）
            // The ordinal counts only steps that are actually added, so it gives plan1, plan2 and
            // so on to steps without an id.
            ordinalIndex++;
            var baseId = string.IsNullOrWhiteSpace(step.Id) ? $"plan{ordinalIndex}" : step.Id!.Trim();
            var newId = baseId;
            // Example: if plan1 already exists, a new step with base id plan1 becomes plan1_1, or
            // plan1_2 if that is taken too. The check is case-insensitive.
            for (int n = 1; seenIds.Contains(newId) || idMap.ContainsValue(newId); n++)
                newId = baseId + "_" + n;
            // Records the renaming so later steps' depends_on entries pointing to this base id are
            // rewritten; references to later or skipped steps pass through unchanged.
            idMap[baseId] = newId;
            existing.Add(new TodoItem
            {
                Id = newId,
                Subject = step.Title,
                Description = step.Description,
                Status = "pending",
                DependsOn = string.Join(",", step.DependsOn.Select(d => idMap.TryGetValue(d, out var m) ? m : d)),
                EstimatedIterations = step.EstimatedIterations,
                ToolsNeeded = string.Join(",", step.ToolsNeeded)
            });
            seenIds.Add(newId);
            existingContents.Add(step.Title.Trim());
            added++;
        }

        // With nothing stored and no steps added, nothing is written.
        if (existing.Count > 0)
            TodoStore.Set(sessionId, existing);

        // Reports how many steps were added, or that all titles were already on the list.
        var result = $"计划已确认并保存: {planFile}\n" +
            (added > 0 ? $"已把 {added} 个计划步骤写入待办清单。todo_read 查看进度，每完成一步用 todo_write(action=update) 标记。" : "计划步骤已存在待办清单中。todo_read 查看进度。");
        return string.IsNullOrEmpty(preamble) ? result : preamble + "\n" + result;
    }

    /// <summary>获取上次未确认计划的修改意见（供 todo_read 提示模型先询问用户）</summary>
    internal static string? GetLastPlanFeedback(string sessionId)
    {
        // Reads the cancel feedback stored for the session, keyed by its sanitized id. A missing
        // file or any I/O error gives null.
        try
        {
            var path = Path.Combine(_planDir, "_feedback_" + SanitizePlanKey(sessionId) + ".txt");
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch { return null; }
    }

    private static void StoreLastPlanFeedback(string sessionId, string? feedback)
    {
        try
        {
            var path = Path.Combine(_planDir, "_feedback_" + SanitizePlanKey(sessionId) + ".txt");
            // A null or blank value deletes the file, which is how confirmation clears a previous
            // cancel.
            if (string.IsNullOrWhiteSpace(feedback))
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            // Creates the directory before writing; any failure is swallowed, so the feedback
            // prompt can be lost without error.
            Directory.CreateDirectory(_planDir);
            File.WriteAllText(path, feedback);
        }
        catch { /* 忽略 */ }
    }

    // ===== 删除会话时的配套清理：待办清单 / 方案确认标记随会话一同清掉 =====

    /// <summary>删除某会话时调用：清除其待办清单与方案确认标记，防止死会话留残。</summary>
    public static void PurgeSession(string sessionId)
    {
        // A blank id is ignored.
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        TodoStore.Purge(sessionId);
        PlanConfirmedStore.Reset(sessionId);
        // 同步删磁盘上的上次方案反馈文件，避免孤儿文件残留。
        TryDeleteFile(Path.Combine(_planDir, "_feedback_" + SanitizePlanKey(sessionId) + ".txt"));
    }

    /// <summary>扫描计划目录，删除「所对应会话已不存在」的孤儿文件。
    /// 传入现存会话的全部 ID；不在其中的 _confirmed_/todos_/_feedback_ 文件视为孤儿，一并清。
    /// 返回清理数量。</summary>
    public static int CleanupOrphanPlanFiles(IEnumerable<string> existingSessionIds)
    {
        int cleaned = 0;
        try
        {
            if (!Directory.Exists(_planDir)) return 0;
            // Keys are compared ordinally after the same sanitizing used to build file names.
            var aliveKeys = new HashSet<string>(existingSessionIds.Where(s => !string.IsNullOrWhiteSpace(s)).Select(SanitizePlanKey), StringComparer.Ordinal);
            // An empty live set deletes nothing, so a call made before sessions are known cannot
            // wipe every file.
            if (aliveKeys.Count == 0) return 0; // 防御：会话未加载时绝不清扫，避免误删真实会话的文件
            foreach (var path in Directory.GetFiles(_planDir))
            {
                var fileNoExt = Path.GetFileNameWithoutExtension(Path.GetFileName(path));
                // todos_<key>.json / _confirmed_<key>.txt / _feedback_<key>.txt
                var key = fileNoExt.StartsWith("todos_") ? fileNoExt[6..]
                          : fileNoExt.StartsWith("_confirmed_") ? fileNoExt[11..]
                          : fileNoExt.StartsWith("_feedback_") ? fileNoExt[10..]
                          : null;
                if (key == null) continue; // 不是 per-session 约定文件，不动
                if (aliveKeys.Contains(key)) continue;
                // A file counts only when it existed and was deleted, and only then is its
                // confirmation key forgotten.
                if (TryDeleteFile(path))
                {
                    PlanConfirmedStore.ForgetKey(key);
                    cleaned++;
                }
            }
        }
        catch (Exception) { /* 清理失败不影响调用方 */ }
        return cleaned;
    }

    private static bool TryDeleteFile(string path)
    {
        // Returns true only when the file existed and was deleted; errors give false.
        try { if (File.Exists(path)) { File.Delete(path); return true; } } catch { /* 忽略 */ }
        return false;
    }

    internal static string SanitizePlanKey(string? sessionId)
    {
        // Removes every character invalid in a file name, so "a/b" becomes "ab" and null becomes
        // "". Ids differing only by such characters share one key.
        var invalid = Path.GetInvalidFileNameChars();
        return new string((sessionId ?? "").Where(c => !invalid.Contains(c)).ToArray());
    }
}
