/*
 * Keeps a JSON registry of projects (top-level workspace directories) in the data directory
 * outside the workspace, and exposes it to the agent as tools and to the UI as static helpers.
 * Tool calls enter through ExecuteAsync and are routed to handlers. Handlers read the registry
 * through LoadProjects, which swallows errors and returns an empty list, or through
 * LoadProjectsForSave, which throws, and they write through SaveProjects; every load and save
 * takes one static lock. The first load in the process runs a one-time migration from the legacy
 * workspace-root file. The active project comes from WorkspaceService.ActiveProjectName, falling
 * back to the UI's in-memory value, and changes raise ActiveProjectChanged. ProjectWriteGuard
 * rejects writes that would create a new top-level workspace entry while neither a project nor a
 * temp base is set.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

public class ProjectTools : IToolHandler
{
    // --- 项目持久化 ---
    // 项目登记表在工作区之外（与 workspace 同级的 data 目录）。历史上它位于工作区根目录，
    // 导致「项目」变成工作区里的第一个一级目录 → 递归扫描把它算进文件统计 + 文件树显示为「项目文件」。
    private static readonly object _storeLock = new();
    /// <summary>
    /// Set to true inside the lock before the migration is tried, so a failed migration is logged
    /// once and not retried until the process restarts.
    /// </summary>
    private static bool _migratedFromLegacy;
    /// <summary>
    /// Both paths are expression-bodied, so they are evaluated again on every access rather than
    /// cached.
    /// </summary>
    private static string ProjectsConfigPath => DataDirConfig.GetPath("projects.json");
    private static string LegacyProjectsConfigPath => Path.Combine(WorkspaceService.GetWorkspaceDir(), "projects.json");

    // UI 侧活跃项目只在内存里保存，避免被 workspace_settings.json 重新加载覆盖。
    public static string? UiActiveProject { get; set; }

    /// <summary>
    /// Raised with the new project name, or with an empty string when the binding is cleared.
    /// Invoke runs the handlers synchronously on the caller's thread.
    /// </summary>
    public static event Action<string>? ActiveProjectChanged;

    /// <summary>
    /// Null, whitespace or "none" in any case clears the UI selection. This sets only
    /// UiActiveProject, so GetActiveProject still prefers a non-empty
    /// WorkspaceService.ActiveProjectName. Selecting a real project also clears the current
    /// session's temp write base; clearing the selection leaves it as it is.
    /// </summary>
    public static void SetActiveProject(string? name)
    {
        var value = string.IsNullOrWhiteSpace(name) || name.Equals("none", StringComparison.OrdinalIgnoreCase) ? null : name;
        UiActiveProject = value;
        if (!string.IsNullOrWhiteSpace(value))
            WorkspaceService.ClearSessionTempWriteBase(SessionContext.CurrentSessionId);
        // Listeners get "" instead of null when the selection is cleared.
        ActiveProjectChanged?.Invoke(value ?? "");
    }

    public List<ToolDefinition> GetDefinitions()
    {
        var tools = new List<ToolDefinition>();

        // "project" is the unified entry point with an action argument. The four tools after it
        // call the same handlers directly.
        tools.Add(ChatAgentToolService.ToolDef("project", "项目管理统一入口。action=create（需 name，可选 description）/ list（可选 limit）/ switch（name，传空或 none 清除绑定）/ adopt（把已存在的一级目录显式登记为项目）", new
        {
            action = ChatAgentToolService.Str("create / list / switch / adopt"),
            name = ChatAgentToolService.Str("项目名称（create/switch/adopt 必填）"),
            description = ChatAgentToolService.Str("项目描述（create 可选）"),
            limit = ChatAgentToolService.Str("list 显示数量，默认20，0为全部")
        }, "action"));

        tools.Add(ChatAgentToolService.ToolDef("project_create", "创建新项目目录。论文/课题可各自独立管理", new
        {
            name = ChatAgentToolService.Str("项目名称，如 '论文-深度学习'"),
            description = ChatAgentToolService.Str("项目描述(可选)")
        }, "name"));

        tools.Add(ChatAgentToolService.ToolDef("project_list", "列出项目和文件统计，标记当前活跃项目。默认显示最近20个", new {
            limit = ChatAgentToolService.Str("显示项目数，默认20。传0显示全部")
        }));

        tools.Add(ChatAgentToolService.ToolDef("project_switch", "切换活跃项目（仅已登记项目，支持模糊匹配）。传空字符串或 'none' 清除绑定", new
        {
            name = ChatAgentToolService.Str("项目名称或关键词，如 'AR' 可匹配 '专利-AR沙漠动物互动系统'")
        }, "name"));

        tools.Add(ChatAgentToolService.ToolDef("temp_outputs_migrate", "把本会话在 _temp 临时目录的产出文件归入指定项目（用户确认文件归属后调用）。只做搬移，不整目录搬迁；无产出时不做任何事", new
        {
            name = ChatAgentToolService.Str("目标项目名称（必须已登记）")
        }, "name"));

        return tools;
    }

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        // Handled before the switch because its handler is asynchronous, while every switch arm
        // returns a string synchronously.
        if (toolName == "temp_outputs_migrate")
            return await HandleMigrateTempOutputs(args);
        return toolName switch
        {
            "project" => HandleProject(args),
            "project_create" => HandleCreate(args),
            "project_list" => HandleList(args),
            "project_switch" => HandleSwitch(args),
            _ => ChatAgentToolService.ToolError("未知工具")
        };
    }

    private static async Task<string> HandleMigrateTempOutputs(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name") ?? "";
        var projects = LoadProjects();
        // Resolves the target with an exact case-insensitive match first, then falls back to the
        // first registered project whose name contains the argument.
        var project = projects.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                      ?? projects.FirstOrDefault(p => p.Name.Contains(name, StringComparison.OrdinalIgnoreCase));
        if (project == null)
            return ChatAgentToolService.ToolError($"未找到已登记项目「{name}」。先用 project(action=create) 建项目，或 project(action=list) 查看名单。");
        // A null result from the migration service means this session has no registered temp
        // outputs, so the fixed message is returned and nothing is moved.
        return await TempOutputService.MigrateToProjectAsync(SessionContext.CurrentSessionId, project.Name)
               ?? "本会话在临时目录没有登记的产出文件，未做任何改动。";
    }

    private static string HandleProject(Dictionary<string, JsonElement> args)
    {
        // The action is trimmed and lower-cased, so " Switch " is accepted. An empty action gets a
        // plain prompt rather than a ToolError.
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        return action switch
        {
            "create" => HandleCreate(args),
            "list"   => HandleList(args),
            "switch" => HandleSwitch(args),
            "adopt"  => AdoptDirectory(ChatAgentToolService.GetStr(args, "name") ?? ""),
            ""       => "请指定 action：create / list / switch / adopt",
            _        => ChatAgentToolService.ToolError($"未知 action: {action}（支持 create/list/switch/adopt）")
        };
    }

    private static string HandleCreate(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name") ?? "";
        var desc = ChatAgentToolService.GetStr(args, "description") ?? "";
        // Creation requested by the agent also switches to the new project. The UI path below does
        // not switch, so the UI keeps control of its own selection.
        return CreateProjectCore(name, desc, switchTo: true, out _);
    }

    public static string CreateProjectForUi(string name, string desc = "")
        => CreateProjectCore(name, desc, switchTo: false, out _);

    // 非项目的保留目录名（以 . 或 _ 开头、bin/obj/node_modules）。
    // Agent 自动发现 / 自动补登记 / 改名时统一跳过。
    public static bool IsExcludedDirName(string? name)
        => string.IsNullOrEmpty(name)
           || name.StartsWith(".")
           || name.Equals("bin", StringComparison.OrdinalIgnoreCase)
           || name.Equals("obj", StringComparison.OrdinalIgnoreCase)
           || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
           || name.StartsWith("_");

    /// <summary>工作区一级目录能否被登记为「项目」（用户可造成的那类）。</summary>
    public static bool IsProjectEligibleDirName(string? name)
        => !IsExcludedDirName(name);

    /// <summary>已登记、存在、名称合法的项目列表。用于校验切换 / 绑定一律走它，不再靠目录存在性猜。</summary>
    public static List<ProjectInfo> GetRegisteredProjects()
    {
        var list = new List<ProjectInfo>();
        foreach (var p in LoadProjects())
        {
            // Drops entries with blank or reserved names (leading '.' or '_', bin, obj,
            // node_modules), so an entry named "_temp" never counts as a project.
            if (string.IsNullOrWhiteSpace(p.Name) || !IsProjectEligibleDirName(p.Name)) continue;
            // Entries whose directory is gone are skipped here but stay in the file. Only
            // LoadProjectsForUi prunes them.
            if (string.IsNullOrWhiteSpace(p.Path) || !Directory.Exists(p.Path)) continue;
            list.Add(p);
        }
        return list;
    }

    /// <summary>连名称存在即算（读旧会话记录时宽松处理：项目目录被手动移走也不丢绑定）。</summary>
    public static HashSet<string> GetRegisteredProjectNames()
    {
        // The comparer is case-insensitive, so "Thesis" and "thesis" collapse into one entry.
        // Directory existence is not checked.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in LoadProjects()) if (!string.IsNullOrWhiteSpace(p.Name)) set.Add(p.Name);
        return set;
    }

    /// <summary>把一级目录显式登记为项目（需用户先选了「登记为项目」）。返回用户可读结果。</summary>
    public static string AdoptDirectory(string name)
    {
        name = (name ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name)) return "目录名不能为空";
        // Checks run in this order: empty name, reserved name, missing directory, registry read,
        // duplicate.
        if (!IsProjectEligibleDirName(name)) return $"「{name}」是保留目录，不能登记为项目。";
        var wsDir = WorkspaceService.GetWorkspaceDir();
        var dir = Path.Combine(wsDir, name);
        if (!Directory.Exists(dir)) return $"目录「{name}」不存在，无法登记。";
        List<ProjectInfo> list;
        // Uses the throwing loader. LoadProjects would turn an unreadable registry into an empty
        // list, and the save below would then overwrite every existing entry with just this one.
        try { list = LoadProjectsForSave(); }
        catch (Exception ex) { return $"注册表读取失败，未登记：{ex.Message}"; }
        if (list.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            return $"项目「{name}」已在注册表中。";
        // CreatedAt is the folder's creation time, so project_list orders an adopted folder by
        // when it was made, not by when it was adopted.
        list.Add(new ProjectInfo { Name = name, Description = "", CreatedAt = Directory.GetCreationTime(dir), Path = dir });
        try { SaveProjects(list); }
        catch (Exception ex) { return $"目录已存在，但注册表写入失败：{ex.Message}"; }
        return $"✅ 目录「{name}」已登记为项目。";
    }

    /// <summary>
    /// created becomes true only after the registry save succeeds. Both callers discard it.
    /// </summary>
    private static string CreateProjectCore(string name, string desc, bool switchTo, out bool created)
    {
        created = false;
        if (string.IsNullOrWhiteSpace(name))
            return ChatAgentToolService.ToolError("项目名称不能为空");
        // Each invalid file-name character becomes '_'; for example "a/b" becomes "a_b". The name
        // is checked again after trimming because the replacement can leave only whitespace.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        if (string.IsNullOrWhiteSpace(name))
            return ChatAgentToolService.ToolError("项目名称不能为空");
        // 护栏：已有同名一级目录绝不覆盖。已登记 → 提示切换；未登记 → 要求前端确认后登记。
        var wsDir = WorkspaceService.GetWorkspaceDir();
        var dir = Path.Combine(wsDir, name);
        // An existing top-level directory is never reused or overwritten. The reply is a plain
        // guidance string, not a ToolError, and points to switch or adopt depending on whether the
        // registry knows the name.
        if (Directory.Exists(dir))
        {
            bool registered = LoadProjects().Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            return registered
                ? $"项目「{name}」已存在。使用 project(action=switch, name=\"{name}\") 切换。"
                : $"目录「{name}」已存在但未登记为项目。请先显式登记：project(action=adopt, name=\"{name}\")，或改用其他项目名。";
        }
        // The folder, README and context template are written before the registry. If the save
        // fails the folder stays on disk unregistered, and a retry with the same name then reaches
        // the existing-directory branch and suggests adopt.
        Directory.CreateDirectory(dir);
        // The description appears as a blockquote only when it is not blank. The timestamp uses
        // local time.
        var readme = $"# {name}\n\n" +
                     (!string.IsNullOrWhiteSpace(desc) ? $"> {desc}\n\n" : "") +
                     $"创建时间: {DateTime.Now:yyyy-MM-dd HH:mm}\n\n" +
                     "## 建议目录结构\n\n后续需要时可用 `fs_mkdir` 创建：\n\n" +
                     "| 目录 | 用途 |\n|------|------|\n" +
                     "| `notes/` | 研究笔记、文献阅读记录 |\n" +
                     "| `references/` | 参考文献、BibTeX 文件 |\n" +
                     "| `drafts/` | 论文草稿、LaTeX/Word 文档 |\n" +
                     "| `data/` | 实验数据、问卷结果 |\n" +
                     "| `figures/` | 图表、插图、流程图 |\n";
        File.WriteAllText(Path.Combine(dir, "README.md"), readme, Encoding.UTF8);
        WorkspaceService.CreateProjectContextTemplate(dir, name);
        try
        {
            // Uses the throwing loader so that a corrupt registry makes this step fail instead of
            // being replaced by a one-entry list.
            var list = LoadProjectsForSave();
            list.Add(new ProjectInfo { Name = name, Description = desc, CreatedAt = DateTime.Now, Path = dir });
            SaveProjects(list);
        }
        catch (Exception ex) { return ChatAgentToolService.ToolError($"项目目录已创建，但注册表写入失败（项目不会出现在列表中）：{ex.Message}"); }
        created = true;
        // 创建并切换：与 switch 保持一致，同步内存态
        if (switchTo)
        {
            // Sets the agent-side active name, not UiActiveProject. Unlike SetActiveProject, it
            // does not clear the session's temp write base.
            WorkspaceService.ActiveProjectName = name;
            ActiveProjectChanged?.Invoke(name);
        }
        return switchTo
            ? $"✅ 项目 **{name}** 已创建（含 README.md），已自动切换为活跃项目。"
            : $"✅ 项目「{name}」已创建（含 README.md）。";
    }

    private static string HandleList(Dictionary<string, JsonElement> args)
    {
        var all = LoadProjects();
        if (!all.Any())
            return "暂无项目。使用 project_create 创建第一个项目。\n\n未绑定项目时，相对路径写入会先询问文件归属（现有项目 / 新建项目 / 临时目录）。";

        var active = GetActiveProject();
        // The default is 20; 0 or a negative value shows every project.
        int limit = ChatAgentToolService.GetInt(args, "limit", 20);
        var sb = new StringBuilder();
        sb.AppendLine("## 项目列表\n");

        // Newest first by CreatedAt. For example, with 25 projects and limit 20, the 20 newest are
        // shown and hidden is 5.
        var sorted = all.OrderByDescending(p => p.CreatedAt).ToList();
        var displayed = limit > 0 ? sorted.Take(limit).ToList() : sorted;
        int hidden = sorted.Count - displayed.Count;

        foreach (var p in displayed)
        {
            // The active marker uses exact, case-sensitive equality.
            string marker = p.Name == active ? " **← 活跃**" : "";
            int fileCount = 0;
            if (Directory.Exists(p.Path))
            {
                // Counting stops at 5000 files so a huge tree does not stall the listing. An
                // exception during enumeration leaves the count at 0, because the assignment never
                // runs.
                try { fileCount = Directory.EnumerateFiles(p.Path, "*", SearchOption.AllDirectories)
                                         .Take(5000).Count(); } catch { }
            }
            var subdirs = Directory.Exists(p.Path)
                ? string.Join(", ", Directory.GetDirectories(p.Path).Take(3).Select(d => Path.GetFileName(d)))
                : "";
            // Only the first three subdirectory names are shown; ", ..." marks that there are
            // more.
            if (Directory.Exists(p.Path) && Directory.GetDirectories(p.Path).Length > 3)
                subdirs += ", ...";

            sb.AppendLine($"- 📁 **{p.Name}**{marker} ({fileCount} 文件)");
            if (!string.IsNullOrWhiteSpace(p.Description)) sb.AppendLine($"  {p.Description}");
            if (!string.IsNullOrWhiteSpace(subdirs)) sb.AppendLine($"  📂 {subdirs}");
        }
        if (hidden > 0) sb.AppendLine($"\n> 还有 {hidden} 个项目未显示。用 limit=0 查看全部。");
        if (!string.IsNullOrEmpty(active))
            sb.AppendLine($"\n活跃项目：**{active}**。相对路径的 fs_* 写入以此项目目录为基准，绝对路径不受影响。");
        return sb.ToString().TrimEnd();
    }

    private static string HandleSwitch(Dictionary<string, JsonElement> args)
    {
        var name = ChatAgentToolService.GetStr(args, "name") ?? "";
        // Clears only WorkspaceService.ActiveProjectName. UiActiveProject is untouched, so
        // GetActiveProject may still return the UI's value afterwards.
        if (string.IsNullOrWhiteSpace(name) || name.Equals("none", StringComparison.OrdinalIgnoreCase))
        {
            WorkspaceService.ActiveProjectName = null;
            ActiveProjectChanged?.Invoke("");
            return "✅ 已清除项目绑定。后续相对路径写入将先询问文件归属（不会再直接写入工作区根目录）。";
        }
        // 模糊匹配：精确匹配优先，否则查找包含关键词的项目。
        // 只在已登记的项目里找，不会误切到没登记的目录。
        var all = LoadProjects();
        // An exact case-insensitive name wins. Otherwise substring matches decide: with "AR", one
        // match switches to it, while two matches return both names and change nothing.
        var project = all.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (project == null)
        {
            var matches = all.Where(p => p.Name.Contains(name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matches.Count == 1)
                project = matches[0];
            else if (matches.Count > 1)
            {
                var names = string.Join("、", matches.Select(p => $"**{p.Name}**"));
                return $"找到 {matches.Count} 个匹配「{name}」的项目：{names}。请使用更具体的名称。";
            }
        }
        if (project == null)
        {
            // 已登记项目里没有时，才报目录存在但未登记（提示走登记流程）
            var wsDir = WorkspaceService.GetWorkspaceDir();
            // Reached only when no registered project matches. Eligible top-level folders
            // containing the keyword are reported with an adopt suggestion but are never switched
            // to.
            if (Directory.Exists(wsDir))
            {
                var matchDirs = Directory.GetDirectories(wsDir).Select(Path.GetFileName!)
                    .Where(n => IsProjectEligibleDirName(n)
                             && n.Contains(name, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (matchDirs.Count >= 1)
                {
                    var rel = string.Join("、", matchDirs.Select(n => $"**{n}**"));
                    var suggest = matchDirs.Count == 1
                        ? $"如需把它登记为项目，请调用 project(action=adopt, name=\"{matchDirs[0]}\") 或让用户在右侧文件树中右键「登记为项目」。"
                        : $"找到 {matchDirs.Count} 个匹配的未登记目录，需要用户确认后才能登记为项目。";
                    return $"目录 {rel} 存在但未登记为项目。{suggest}";
                }
            }
            return $"未找到匹配「{name}」的项目。使用 project_list 查看所有项目。";
        }
        WorkspaceService.ActiveProjectName = project.Name;
        ActiveProjectChanged?.Invoke(project.Name);
        // A hint about this session's temp outputs is appended so the model can ask whether they
        // belong to the new project.
        return $"✅ 已切换到项目 **{project.Name}**。相对路径的 fs_* 操作将在项目目录下进行，绝对路径不受影响。" + TempOutputsHint(project.Name);
    }

    /// <summary>本会话在 _temp 按天分桶临时目录登记的产出 → 追加给模型的归属提问提示（只提示，不搬）。</summary>
    private static string TempOutputsHint(string projectName)
    {
        // Shows at most six file names and appends " 等" when there are more. For example, 8
        // outputs gives a count of 8 with six names listed.
        var outputs = TempOutputService.GetOutputs(SessionContext.CurrentSessionId);
        if (outputs.Count == 0) return "";
        var names = string.Join("、", outputs.Take(6).Select(p => $"`{Path.GetFileName(p)}`"));
        return $"\n\n⚠️ 本会话此前在临时目录有 {outputs.Count} 个产出（{names}{(outputs.Count > 6 ? " 等" : "")}）。请用 tool_ask_user 询问用户是否归入项目「{projectName}」；同意后调用 temp_outputs_migrate(name=\"{projectName}\")，它会列出清单并再确认一次。用户不同意就不要调用。";
    }

    // --- 项目辅助方法 ---
    /// <summary>
    /// 读取项目登记表。首次访问时若旧位置（工作区根 projects.json）存在且新位置不存在，
    /// 自动迁移：剔除伪项目并把旧文件改名为 .migrated.bak 归档。
    /// </summary>
    private static List<ProjectInfo> LoadProjects()
    {
        // Any read or parse failure yields an empty list. Use this only for reads; a save based on
        // it could wipe the registry.
        try
        {
            return LoadProjectsForSave();
        }
        catch (Exception) { }
        return new List<ProjectInfo>();
    }

    /// <summary>
    /// Loads the registry for a following save. Throws when the stored file cannot be read or parsed.
    /// </summary>
    private static List<ProjectInfo> LoadProjectsForSave()
    {
        // The lock covers both migration and reading, so two threads cannot migrate at the same
        // time or read a half-written file during migration.
        lock (_storeLock)
        {
            if (!_migratedFromLegacy)
            {
                _migratedFromLegacy = true;
                TryMigrateLegacyStore();
            }
            // The new location is preferred. The legacy file is read only while the new one is
            // missing, for example after a failed migration that was only logged.
            if (File.Exists(ProjectsConfigPath))
                return JsonSerializer.Deserialize<List<ProjectInfo>>(File.ReadAllText(ProjectsConfigPath)) ?? new();
            if (File.Exists(LegacyProjectsConfigPath))
                return JsonSerializer.Deserialize<List<ProjectInfo>>(File.ReadAllText(LegacyProjectsConfigPath)) ?? new();
        }
        // When neither file exists the result is an empty registry, not an error.
        return new List<ProjectInfo>();
    }

    private static void TryMigrateLegacyStore()
    {
        try
        {
            if (File.Exists(ProjectsConfigPath)) return;       // 新位置已有，不动
            if (!File.Exists(LegacyProjectsConfigPath)) return; // 无旧文件，无需迁移
            var all = JsonSerializer.Deserialize<List<ProjectInfo>>(File.ReadAllText(LegacyProjectsConfigPath)) ?? new();
            // Entries judged pseudo-projects are dropped during migration. All other entries,
            // including those with missing directories, are kept.
            var keep = all.Where(p => !IsPseudoProject(p)).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(ProjectsConfigPath)!);
            // The new file is written before the old one is renamed. If the rename fails, the new
            // file already exists and later migration attempts return early. The move's overwrite
            // flag replaces any earlier .migrated.bak.
            File.WriteAllText(ProjectsConfigPath, JsonSerializer.Serialize(keep));
            // 旧文件改名归档（不删，保留可回退）。
            File.Move(LegacyProjectsConfigPath, LegacyProjectsConfigPath + ".migrated.bak", true);
        }
        catch (Exception ex) { LoggerService.LogError("projects_store_migrate_failed", ex); }
    }

    /// <summary>
    /// 「伪项目」判定：登记表里但从未被用户当项目管理的条目。
    /// 条件：目录存在 + 无项目标志文件（README.md/AGENTS.md）+ 无会话引用记录。
    /// 不会冤枉真项目（真项目 README.md 由 project_create 初始创建；有标志文件即放行）。
    /// </summary>
    private static bool IsPseudoProject(ProjectInfo p)
    {
        // An entry with no path or a missing directory is not treated as pseudo, so migration
        // keeps it.
        if (string.IsNullOrWhiteSpace(p.Path) || !Directory.Exists(p.Path)) return false;
        // Either marker file is enough to keep the entry.
        if (File.Exists(Path.Combine(p.Path, "README.md")) || File.Exists(Path.Combine(p.Path, "AGENTS.md"))) return false;
        return !HasSessionReference(p.Name);
    }

    /// <summary>会话库里是否有会话绑定本项目。任何异常返回 true（宁可保留条目，不可误删）。</summary>
    private static bool HasSessionReference(string projectName)
    {
        try
        {
            var dbPath = DataDirConfig.GetPath("chat.db");
            // With no chat database there can be no reference, so a marker-less entry counts as
            // pseudo and is dropped.
            if (!File.Exists(dbPath)) return false;
            // Opened read-only with pooling off, so the file handle is released when the
            // connection is disposed.
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbPath};Pooling=False;Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COLLATE NOCASE matches the name case-insensitively, but SQLite folds only ASCII
            // letters this way.
            cmd.CommandText = "SELECT COUNT(*) FROM chat_sessions WHERE active_project = @n COLLATE NOCASE";
            cmd.Parameters.AddWithValue("@n", projectName);
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Replaces the whole file with the given list. Failures are logged and rethrown so callers can
    /// report that the registry was not written.
    /// </summary>
    private static void SaveProjects(List<ProjectInfo> projects)
    {
        lock (_storeLock)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ProjectsConfigPath)!);
                File.WriteAllText(ProjectsConfigPath, JsonSerializer.Serialize(projects));
            }
            catch (Exception ex)
            {
                LoggerService.LogError("projects_store_save_failed", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// The agent-side name takes priority, then the UI's in-memory value, then "".
    /// </summary>
    public static string GetActiveProject()
    {
        var v = WorkspaceService.ActiveProjectName;
        if (!string.IsNullOrEmpty(v)) return v!;
        return UiActiveProject ?? "";
    }

    // UI 用：返回所有项目（按名称排序），活跃项目标记 isActive
    public static List<ProjectUiInfo> LoadProjectsForUi()
    {
        var all = LoadProjects();
        var active = GetActiveProject();
        // 顺便把已不存在的项目条目（目录被手动删了）从登记表清掉，防止下拉里残留
        var existing = all.Where(p => Directory.Exists(p.Path)).ToList();
        if (existing.Count < all.Count)
        {
            try { SaveProjects(existing); } catch { /* 仅清理，失败无伤大雅 */ }
        }
        // Names are sorted with the current culture. IsActive compares case-insensitively, and
        // FileCount is a full recursive count with no cap, unlike project_list.
        return existing
            .OrderBy(p => p.Name, StringComparer.CurrentCulture)
            .Select(p => new ProjectUiInfo
            {
                Name = p.Name,
                Description = p.Description ?? "",
                IsActive = string.Equals(p.Name, active, StringComparison.OrdinalIgnoreCase),
                Path = p.Path ?? "",
                FileCount = Directory.Exists(p.Path) ? Directory.GetFiles(p.Path, "*", SearchOption.AllDirectories).Length : 0,
            })
            .ToList();
    }
}

/// <summary>
/// One registry entry as serialized to projects.json. Path holds the absolute directory built from
/// the workspace directory at creation or adoption time.
/// </summary>
public class ProjectInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public string Path { get; set; } = "";
}

/// <summary>
/// Shape returned to the UI by LoadProjectsForUi. It is built on each call and not persisted.
/// </summary>
public class ProjectUiInfo
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsActive { get; set; }
    public string Path { get; set; } = "";
    public int FileCount { get; set; }
}

/// <summary>
/// 项目绑定写入护栏。
///
/// 规则：**已绑定项目或已设临时基准一律放行；未绑定时只拦截在工作区根新建一级目录/文件**，
/// `_temp` 临时目录（按天分桶 `_temp/<yyyyMMdd>_<session>/`）与已存在的一级目录/文件放行。
/// 未绑定时想落地新顶层目录就得先绑定已有项目、新建一个或设置临时目录。
/// </summary>
internal static class ProjectWriteGuard
{
    /// <summary>会话专属临时目录（_temp/<yyyyMMdd>_<session>/）。时间戳前缀 = 按天分桶，后缀 = 会话 id 前 8 位。</summary>
    internal static string DefaultTempRel(string? sessionId)
    {
        // Hyphens are removed so a GUID contributes its first 8 hex digits, for example
        // "1a2b3c4d-…" gives "_temp/<yyyyMMdd>_1a2b3c4d". An empty id gives "bg". The date is
        // local, so the same session gets a new folder name after midnight.
        var raw = (sessionId ?? "").Replace("-", "").Trim();
        var sid = raw.Length == 0 ? "bg" : raw.Substring(0, Math.Min(8, raw.Length));
        return Path.Combine("_temp", DateTime.Now.ToString("yyyyMMdd") + "_" + sid);
    }

    /// <summary>
    /// 返回 null 表示放行；否则返回留给模型看的错误串。
    /// resolvedAbsPath：已解析的绝对路径。
    /// </summary>
    internal static string? Check(string? resolvedAbsPath, string opName)
    {
        // A path that could not be resolved is left for the caller to handle.
        if (resolvedAbsPath == null) return null;
        // Once a project is bound, every write passes.
        if (!string.IsNullOrWhiteSpace(WorkspaceService.ActiveProjectName)) return null; // 已绑定项目
        if (!string.IsNullOrWhiteSpace(WorkspaceService.CurrentTempWriteBase)) return null; // 本会话已设临时基准 → 放行

        var wsDir = Path.GetFullPath(WorkspaceService.GetWorkspaceDir());
        string full;
        try { full = Path.GetFullPath(resolvedAbsPath); } catch { return null; }   // 解析不了 → 放行交底层处理
        string rel;
        try { rel = Path.GetRelativePath(wsDir, full); } catch { return null; }    // 跨盘 → 放行
        if (rel.StartsWith("..")) return null;                        // 工作区外：非本护栏职责，放行

        // Only the first segment decides: "drafts/a.md" is judged by "drafts", and "notes.md" by
        // "notes.md".
        var firstSeg = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar })[0];
        if (string.IsNullOrEmpty(firstSeg)) return null;              // 写工作区根自身，放行
        if (firstSeg.Equals("_temp", StringComparison.OrdinalIgnoreCase)) return null; // 临时目录按天分桶，放行
        var firstSegDir = Path.Combine(wsDir, firstSeg);
        // Writes under an existing top-level entry pass, so only creating a new top-level entry is
        // blocked. For example, while unbound a new root "notes.md" is rejected, but a write under
        // an existing "Thesis" folder passes.
        if (Directory.Exists(firstSegDir) || File.Exists(firstSegDir)) return null; // 已有目录/文件 → 是覆盖，放行
        // The label distinguishes a new top-level file from a new top-level directory created on
        // the way to a deeper path.
        var firstLevelLabel = rel.Contains(Path.DirectorySeparatorChar)
            ? $"{firstSeg}（经由新顶层目录写入）"
            : firstSeg;

        // 无人值守会话 → 不走 tool_ask_user，直接要求改写到会话临时目录。
        if (SessionContext.CurrentUnattended)
        {
            var tmp = DefaultTempRel(SessionContext.CurrentSessionId);
            return FsErrorCodes.Wrap("PROJECT_UNBOUND_WRITE_ROOT",
                $"无人值守会话未绑定项目，禁止在工作区根新建「{firstLevelLabel}」。请把路径改到 {tmp}/ 下重试" +
                $"（原路径「{rel}」→「{tmp}/{rel}」），本会话后续相对路径写入也将以该临时目录为基准。");
        }

        // An interactive session gets the three ownership choices to offer through tool_ask_user.
        // Both branches use the same error code.
        return FsErrorCodes.Wrap("PROJECT_UNBOUND_WRITE_ROOT",
            $"未绑定项目，禁止在工作区根新建「{firstLevelLabel}」。请用 tool_ask_user 询问用户文件归属，选项：\n" +
            $"1) 现有项目（project(action=switch, name=…)）\n" +
            $"2) 新建项目（project(action=create, name=…)，可给出建议名）\n" +
            $"3) 临时目录（fs_set_temp_base(path=\"{DefaultTempRel(SessionContext.CurrentSessionId)}\")，用户确认后设置）\n" +
            $"得到答案后重试原写入。读取、删除、整理既有文件不受此限制。");
    }
}
