/*
 * Provides eight agent tools: Jupyter notebook cell editing, reading and adjusting app
 * configuration, a bounded wait, previewing a Python script or reading its run log, rule-based
 * content checks, English academic search, plain-text web page fetching, and file downloads.
 * GetDefinitions advertises the tools and ExecuteAsync routes a tool name to one private handler.
 * Each handler returns a readable string, and most failures are reported as text instead of being
 * thrown. The three web tools share one static HttpClient whose certificate callback refuses any
 * TLS policy error. Both handlers that overwrite files call FileVersionStore.SnapshotIfVersioned
 * before writing and WriteLedger.Record after.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;
using static AcademicPaperAssistant.Services.Agent.ChatAgentToolService;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// Stateless apart from static members, so every handler is static and can be called from any
/// instance.
/// </summary>
public class UtilityTools : IToolHandler
{
    /// <summary>由 (属性名, schema) 对组装工具参数的 properties 对象。</summary>
    private static Dictionary<string, object> Obj(params (string Name, object Schema)[] props)
        => props.ToDictionary(p => p.Name, p => p.Schema);

    /// <summary>
    /// Every argument schema comes from Str with only a description, so numeric inputs such as
    /// cell_index, ms, max_results and max_chars are read back through GetInt with a default. The
    /// last array of each definition lists the required argument names.
    /// </summary>
    public List<ToolDefinition> GetDefinitions()
    {
        // Each name here must also appear as a case in ExecuteAsync's switch. A name that is
        // listed here but missing there returns 未知工具.
        return
        [
            ChatAgentToolService.ToolDef("notebook_edit", "编辑 Jupyter Notebook(.ipynb)：替换/插入/删除单元格",
                Obj(("notebook_path", Str("notebook文件绝对路径")), ("cell_index", Str("单元格序号(0-based)")), ("new_source", Str("新源码(替换/插入时)")), ("cell_type", Str("code或markdown")), ("edit_mode", Str("replace/insert/delete"))), ["notebook_path", "edit_mode"]),
            ChatAgentToolService.ToolDef("config_get", "读取应用配置。需要文件路径时先用 config_get(paths) 获取完整目录地图。key=compression 查看上下文压缩阈值，key=set_compact_threshold=80000 可调整压缩阈值",
                Obj(("key", Str("配置项: model/temperature/kb_enabled/workspace/theme/paths/compression。调整类: set_compact_threshold=数值 / set_resume_threshold=数值 / set_max_budget=数值 / set_max_iterations=数值"))), ["key"]),
            ChatAgentToolService.ToolDef("sleep", "等待指定时长（毫秒），用于定时操作或延迟执行",
                Obj(("ms", Str("等待毫秒数"))), ["ms"]),
            ChatAgentToolService.ToolDef("verify_content", "验证生成内容是否符合基本要求。传 file_path 时自动读取文件内容，无需 fs_read。",
                Obj(("content", Str("要验证的内容（传 file_path 时可省略）")), ("content_type", Str("内容类型: markdown/tex/bibtex/word/text")), ("requirements", Str("要求列表(逗号分隔)")), ("file_path", Str("文件路径（传此参数时自动读取文件内容，优先于 content）"))), ["requirements"]),
            ChatAgentToolService.ToolDef("scholar_search", "英文学术论文搜索（Semantic Scholar/arXiv/PubMed），免费无需Key。中文论文用 search(sources=[\"cnki\",\"wanfang\",\"cqvip\"])，中文网页用 search(sources=[\"baidu\",\"360\"])",
                Obj(("query", Str("搜索关键词（英文效果最好）")), ("source", Str("数据源: semanticscholar/arxiv/pubmed/auto，默认auto自动选择")), ("max_results", Str("最大返回数，默认5"))), ["query"]),
            ChatAgentToolService.ToolDef("web_fetch", "HTTP获取网页正文（纯文本提取，快但无法渲染JS）。JS重页面/反爬站点请用browser_fetch（Playwright浏览器渲染）",
                Obj(("url", Str("网页URL")), ("max_chars", Str("最大返回字符数，默认5000"))), ["url"]),
            ChatAgentToolService.ToolDef("web_download", "下载学术文件。支持arXiv ID/URL（自动获取PDF和源码包）、直接文件链接（.pdf/.tex/.bib/.csv/.json/.png等）",
                Obj(("url", Str("文件链接 / arXiv ID / arXiv URL / DOI URL")), ("filename", Str("保存文件名（可选，默认从URL提取）")), ("file_type", Str("文件类型提示(可选): pdf/tex_source/bib/default。仅对arXiv ID生效"))), ["url"]),
            ChatAgentToolService.ToolDef("run_script", "Python脚本管理（不能直接执行）。mode=preview预览脚本内容（带行号） / mode=output查看run.log运行日志。用户需手动右键.py文件→「▶ 运行」来执行",
                Obj(("path", Str("工作目录路径（脚本所在目录），默认当前项目目录")), ("command", Str("Python脚本文件名，如'experiment.py'")), ("mode", Str("操作模式: preview(预览,默认)/output(查看日志)"))), ["command"]),
        ];
    }

    /// <summary>
    /// The synchronous handlers run inline. Only the search, fetch and download tools receive the
    /// token, and the other tools see it only through the check made on entry.
    /// </summary>
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider? provider, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        // An unrecognised tool name produces a plain message instead of an exception.
        return toolName switch
        {
            "notebook_edit" => HandleNotebookEdit(args),
            "config_get" => HandleConfigGet(args),
            "sleep" => await HandleSleep(args),
            "run_script" => await HandleRunScript(args),
            "verify_content" => HandleVerifyContent(args),
            "scholar_search" => await WebSearchAsync(args, ct),
            "web_fetch" => await WebFetchAsync(args, ct),
            "web_download" => await WebDownloadAsync(args, ct),
            _ => "未知工具"
        };
    }

    // ========== 工具实现 ==========

    private static string HandleNotebookEdit(Dictionary<string, JsonElement> args)
    {
        var nbPath = ChatAgentToolService.GetStr(args, "notebook_path");
        if (string.IsNullOrWhiteSpace(nbPath) || !File.Exists(nbPath)) return "错误：notebook 文件不存在";
        // The defaults are replace mode, index -1, an empty source and a code cell. With the -1
        // index, replace and delete fail the range check, while insert appends at the end.
        var mode = ChatAgentToolService.GetStr(args, "edit_mode") ?? "replace";
        var cellIdx = ChatAgentToolService.GetInt(args, "cell_index", -1);
        var newSource = ChatAgentToolService.GetStr(args, "new_source") ?? "";
        var cellType = ChatAgentToolService.GetStr(args, "cell_type") ?? "code";
        try
        {
            // The raw text is kept so it can be parsed a second time below as a mutable JsonNode
            // tree for the rewrite.
            var json = File.ReadAllText(nbPath);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("cells", out var cellsEl)) return "错误：无效的 notebook 格式";
            // Cells are held as raw JsonElement dictionaries only to keep their positions.
            // Untouched cells are serialised back with their original content.
            var cells = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(cellsEl.GetRawText()) ?? new();
            // Holds at most one new cell. It is read only when the mode is not delete.
            var newCells = new List<object>();
            switch (mode)
            {
                case "insert":
                    // Any out-of-range index, including the -1 default, turns into an append. For
                    // example, with 3 cells and cell_index 7 the new cell goes to index 3.
                    if (cellIdx < 0 || cellIdx > cells.Count) cellIdx = cells.Count;
                    // An empty placeholder reserves the slot. It is swapped for newCells[0] when
                    // the list is serialised.
                    cells.Insert(cellIdx, new());
                    // The lookbehind split cuts after each newline and keeps it, which gives the
                    // list-of-lines source form notebooks use. For example, "a\nb" becomes ["a\n",
                    // "b"], and a trailing newline leaves an extra empty last element.
                    newCells.Add(new { cell_type = cellType, source = Regex.Split(newSource, "(?<=\n)").ToList(), metadata = new { }, execution_count = (int?)null, outputs = new List<object>() });
                    break;
                case "delete":
                    // Delete and replace both need an existing cell. Unlike insert, they never
                    // clamp the index.
                    if (cellIdx < 0 || cellIdx >= cells.Count) return "错误：单元格索引超出范围";
                    cells.RemoveAt(cellIdx);
                    break;
                default: // replace
                    if (cellIdx < 0 || cellIdx >= cells.Count) return "错误：单元格索引超出范围";
                    cells[cellIdx] = new();
                    newCells.Add(new { cell_type = cellType, source = Regex.Split(newSource, "(?<=\n)").ToList(), metadata = new { }, execution_count = (int?)null, outputs = new List<object>() });
                    break;
            }
            // 重新构建并保存：只换 cells，保留原来的其他属性
            var notebook = System.Text.Json.Nodes.JsonNode.Parse(json)!;
            // In delete mode the item now at cellIdx is the cell that followed the removed one, so
            // nothing is substituted. In the other modes the placeholder at cellIdx is replaced by
            // the new cell object.
            notebook["cells"] = JsonSerializer.SerializeToNode(cells.Select((c, i) => mode != "delete" && i == cellIdx ? newCells[0] : c));
            // The snapshot happens before the overwrite so the previous file contents can be
            // captured.
            FileVersionStore.SnapshotIfVersioned(nbPath, "notebook_edit");
            File.WriteAllText(nbPath, notebook.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            WriteLedger.Record(nbPath, "notebook_edit");
            // For insert, the index reported is the adjusted one. For example, an out-of-range 7
            // is reported as 3.
            return $"Notebook 已更新: {nbPath} (单元格 {cellIdx} {mode})";
        }
        catch (Exception ex) { return "Notebook 编辑失败: " + ex.Message; }
    }

    private static string HandleConfigGet(Dictionary<string, JsonElement> args)
    {
        // When the key is missing it defaults to "all", which has no case of its own and falls
        // through to the summary in the default branch.
        var key = ChatAgentToolService.GetStr(args, "key") ?? "all";
        var sb = new StringBuilder();

        // ── 支持设置压缩阈值：key="set_compact_threshold=80000"
        if (key.StartsWith("set_", StringComparison.OrdinalIgnoreCase))
        {
            // The set_ prefix is matched case-insensitively and handled before the lowercase
            // switch. Any "set_..." key never reaches the read cases.
            return HandleConfigSet(key);
        }

        switch (key.ToLower())
        {
            case "compression":
                // This is the same tuning instance that HandleConfigSet changes, so values set
                // there show up here in the same process.
                var aT = AgentTuningConfig.Instance;
                sb.AppendLine($"上下文压缩阈值 (CompactTokenThreshold): {aT.CompactTokenThreshold}");
                sb.AppendLine($"AI 续接阈值 (ResumeTokenThreshold): {aT.ResumeTokenThreshold}");
                sb.AppendLine($"Token 预算 (MaxBudgetTokens): {aT.MaxBudgetTokens}");
                sb.AppendLine($"单轮最大迭代 (MaxIterations): {aT.MaxIterations}");
                sb.AppendLine();
                sb.AppendLine("调整方式（阈值越大压缩越少、前缀缓存命中率越高，但上下文 token 成本越高）：");
                sb.AppendLine("- config_get(key=\"set_compact_threshold=80000\")");
                sb.AppendLine("- config_get(key=\"set_resume_threshold=160000\")");
                break;
            // The model, temperature and kb_enabled cases return fixed text without reading any
            // setting.
            case "model": sb.AppendLine("模型已由系统按当前任务自动适配（功能策略），用户无需手动切换。"); break;
            case "temperature": sb.AppendLine("Temperature: 0.7 (默认)"); break;
            case "workspace": sb.AppendLine($"工作区: {Features.WorkspaceService.GetWorkspaceDir()}"); break;
            case "data_dir": sb.AppendLine($"数据目录: {Infrastructure.DataDirConfig.BaseDirectory}"); break;
            case "kb_enabled": sb.AppendLine("知识库: 已启用"); break;
            case "theme": sb.AppendLine($"主题: {(IsDarkTheme() ? "深色" : "浅色")}"); break;
            case "paths":
                AppendDirectoryMap(sb);
                break;
            // Handles "all" and any key that is not recognised, printing the model, workspace,
            // data directory and theme lines together.
            default:
                sb.AppendLine($"模型: 系统自动适配（按任务功能策略选择深度/速度）");
                sb.AppendLine($"工作区: {Features.WorkspaceService.GetWorkspaceDir()}");
                sb.AppendLine($"数据目录: {Infrastructure.DataDirConfig.BaseDirectory}");
                sb.AppendLine($"主题: {(IsDarkTheme() ? "深色" : "浅色")}");
                break;
        }
        // Drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>App 派生自 WPF 的 Application：单独放在不内联的方法里，读主题之外的配置不必加载 WPF。</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool IsDarkTheme() => App.IsDarkTheme;

    /// <summary>设置 Agent 调优参数（CompactTokenThreshold等）。key=set_xxx=value</summary>
    private static string HandleConfigSet(string key)
    {
        var aT = AgentTuningConfig.Instance;
        // Only the first '=' splits name from value. For example, "set_compact_threshold=80000"
        // gives param "set_compact_threshold" and valStr "80000".
        var eqIdx = key.IndexOf('=');
        if (eqIdx < 0) return "错误：设置格式应为 set_<参数名>=<数值>";

        var param = key.Substring(0, eqIdx).ToLower();
        var valStr = key.Substring(eqIdx + 1);
        // Text that is not an integer, text too large for an int, zero and negatives all stop here
        // before any range check.
        if (!int.TryParse(valStr, out var val) || val <= 0) return "错误：数值 '" + valStr + "' 无效，需为正整数";

        switch (param)
        {
            case "set_compact_threshold":
                // Each parameter has its own inclusive range. For example, 5000 for the compact
                // threshold is rejected because it is below 8000, and 80000 is accepted.
                if (val < 8000 || val > 500000) return $"错误：CompactTokenThreshold 需在 8000~500000 之间，当前 {val}";
                aT.CompactTokenThreshold = val; break;
            case "set_resume_threshold":
                if (val < 20000 || val > 1000000) return $"错误：ResumeTokenThreshold 需在 20000~1000000 之间，当前 {val}";
                aT.ResumeTokenThreshold = val; break;
            case "set_max_budget":
                if (val < 50000 || val > 2000000) return $"错误：MaxBudgetTokens 需在 50000~2000000 之间，当前 {val}";
                aT.MaxBudgetTokens = val; break;
            case "set_max_iterations":
                if (val < 5 || val > 100) return $"错误：MaxIterations 需在 5~100 之间，当前 {val}";
                aT.MaxIterations = val; break;
            default:
                return "错误：未知参数 '" + param + "'。支持: set_compact_threshold / set_resume_threshold / set_max_budget / set_max_iterations";
        }

        // Save runs only after one valid assignment, because every error path above returns first.
        aT.Save();
        return $"✅ 已更新 {param} = {val}。下轮对话生效。\n" +
               $"当前: Compact={aT.CompactTokenThreshold} Resume={aT.ResumeTokenThreshold} Budget={aT.MaxBudgetTokens} MaxIter={aT.MaxIterations}";
    }

    /// <summary>追加完整目录地图</summary>
    private static void AppendDirectoryMap(StringBuilder sb)
    {
        var workspace = Features.WorkspaceService.GetWorkspaceDir();
        var dataDir = Infrastructure.DataDirConfig.BaseDirectory;
        var tempDir = TempFileManager.TempDir;
        var skillsDir = SkillRegistry.SkillsDirectory;
        var plansDir = Infrastructure.DataDirConfig.GetPath("plans");
        // The watch-folder config is loaded again on every call. When no folder path is set, the
        // knowledge base falls back to the data directory's knowledge_base path.
        var watchFolderRaw = Models.WatchFolderConfig.Load().FolderPath;
        var kbDir = string.IsNullOrWhiteSpace(watchFolderRaw)
            ? Infrastructure.DataDirConfig.GetPath("knowledge_base") : watchFolderRaw;

        sb.AppendLine("## 目录地图");
        sb.AppendLine();
        sb.AppendLine("### 用户工作区（文件读写主战场）");
        sb.AppendLine($"- 工作区: `{workspace}`");
        sb.AppendLine($"  - 论文/文档/代码等存放于此，fs_write/read/edit 默认在此操作");
        var activeProject = Features.WorkspaceService.ActiveProjectName;
        // The active-project line is printed only when a project is selected.
        if (!string.IsNullOrWhiteSpace(activeProject))
            sb.AppendLine($"  - **活跃项目**: `{activeProject}/` — 相对路径自动解析到此目录下");
        sb.AppendLine($"  - 项目子目录: project(action=create) 创建，project(action=switch) 切换");
        sb.AppendLine($"- 临时目录: `{tempDir}`（24h 自动清理）");
        sb.AppendLine($"  - 中间文件、下载缓存、草稿放这里");
        sb.AppendLine();
        sb.AppendLine($"### 应用数据目录: `{dataDir}`");
        sb.AppendLine($"- 技能: `{skillsDir}` — SKILL.md + tools/ + prompts/");
        sb.AppendLine($"- 计划: `{plansDir}` — todos_*.json 待办清单；enter_plan_mode 的方案说明写入活跃项目目录（便于查看/追溯）");
        sb.AppendLine($"- 知识库: `{kbDir}` — kb_* 工具管理的知识条目");
        // These paths are joined with backslashes inside the string, not with Path.Combine, so
        // they are shown in Windows form.
        sb.AppendLine($"- 调用日志: `{dataDir}\\tool_call_log.jsonl` — 每次工具调用的 call/result 与权限决策");
        sb.AppendLine($"- Python: `{dataDir}\\python\\` — 嵌入式 Python + pip 包");
        sb.AppendLine($"- Node.js: `{dataDir}\\nodejs\\` — 便携版 Node.js + npm");
        sb.AppendLine();
        sb.AppendLine("### 路径使用规则");
        sb.AppendLine("- fs_write/read/edit/section → 默认工作区，也可绝对路径写任意位置");
        sb.AppendLine("- fs_ls/glob/grep → 默认工作区，path 参数指定子目录");
        sb.AppendLine($"- 临时文件 → `{tempDir}`");
        sb.AppendLine($"- 读技能文件 → fs_read + `{skillsDir}\\技能名\\SKILL.md`");
    }

    /// <summary>sleep — 等待指定毫秒（上限 60 秒）</summary>
    private static async Task<string> HandleSleep(Dictionary<string, JsonElement> args)
    {
        // The default is 1000 ms. Values are clamped to 0..60000, so 90000 waits 60 s and -5
        // returns immediately.
        var ms = ChatAgentToolService.GetInt(args, "ms", 1000);
        if (ms > 60000) ms = 60000;
        if (ms < 0) ms = 0;
        await Task.Delay(ms);
        return $"已等待 {ms}ms";
    }

    /// <summary>run_script — 脚本管理：预览脚本内容 + 查看 run.log 输出。Agent 不能直接执行脚本。</summary>
    private static async Task<string> HandleRunScript(Dictionary<string, JsonElement> args)
    {
        var workDir = ChatAgentToolService.GetStr(args, "path");
        // An empty path falls back to the file-system tools' effective root. GetFullPath then
        // makes relative input absolute before the existence check.
        if (string.IsNullOrWhiteSpace(workDir)) workDir = FileSystemReadTools.GetEffectiveRoot();
        workDir = Path.GetFullPath(workDir);
        // Takes either a bare file name like "experiment.py" or a command such as "python
        // experiment.py". _ExtractScriptPath strips the interpreter prefix.
        var scriptFile = ChatAgentToolService.GetStr(args, "command") ?? "";
        var mode = ChatAgentToolService.GetStr(args, "mode") ?? "preview";

        // 目录不存在提示
        if (!Directory.Exists(workDir))
            return $"错误：目录不存在 - {workDir}\n请检查路径是否正确，或先用 project_create 创建项目。";

        // Output mode ignores command and only reads run.log in the working directory.
        if (mode == "output")
        {
            var logPath = Path.Combine(workDir, "run.log");
            if (!File.Exists(logPath))
                return $"暂无运行日志。\n预期路径: {logPath}\n请在右侧工作区右键 .py 文件 →「▶ 运行」来执行脚本。";
            var logContent = await File.ReadAllTextAsync(logPath, Encoding.UTF8);
            // Log text is cut at 4000 characters and the full path is appended so the whole file
            // can still be opened.
            if (logContent.Length > 4000) logContent = logContent.Substring(0, 4000) + "\n... (截断，完整文件: " + logPath + ")";
            return $"📄 {logPath}\n\n{logContent}";
        }

        // preview：脚本预览
        if (mode == "preview")
        {
            var scriptPath = _ExtractScriptPath(scriptFile, workDir);
            // A null path means the command did not name a .py file, and the message then shows
            // "无法解析".
            if (scriptPath == null || !File.Exists(scriptPath))
                return $"错误：找不到脚本文件\n命令: {scriptFile}\n工作目录: {workDir}\n尝试路径: {scriptPath ?? "无法解析"}";

            var fileName = Path.GetFileName(scriptPath);
            var fileSize = new FileInfo(scriptPath).Length;
            string fileContent;
            try
            {
                fileContent = File.ReadAllText(scriptPath);
                // Script text is cut at 3000 characters. A read failure produces placeholder text,
                // not an error.
                if (fileContent.Length > 3000) fileContent = fileContent.Substring(0, 3000) + "\n... (截断)";
            }
            catch { fileContent = "(无法读取文件)"; }
            var ext = Path.GetExtension(scriptPath).ToLower();
            // The extension picks the language tag for the Markdown code fence in the reply.
            var lang = ext switch { ".py" => "python", ".cs" => "csharp", ".js" => "javascript", ".json" => "json", ".xml" => "xml", ".html" => "html", ".css" => "css", _ => "" };

            // 生成操作按钮卡片
            EmbeddedActionCardCollector.Add($"📄 {fileName} ({_FormatSize(fileSize)})", "查看代码", "open_file", scriptPath, "📝", "accent");
            // A file card with the "查看代码" label is always added before this. A second "▶ 运行" card
            // is added only for .py files, and both use the open_file action on the same path.
            if (ext == ".py") EmbeddedActionCardCollector.Add($"📄 {fileName}", "▶ 运行", "open_file", scriptPath, "▶\uFE0F", "");

            // Any mode other than output or preview, run included, skips both branches and gets
            // the refusal message below.
            return $"✅ 脚本文件: **{fileName}** ({_FormatSize(fileSize)})\n\n```{lang}\n{fileContent}\n```";
        }

        // 不支持的 mode
        return "⛔ Agent 不能自动执行脚本。请用户在右侧工作区右键 .py 文件 →「▶ 运行」来手动执行。执行后可用 mode=output 查看日志。";
    }

    /// <summary>从 python 命令中提取脚本路径</summary>
    private static string? _ExtractScriptPath(string command, string workDir)
    {
        var cmd = command.Trim();
        // The prefix lengths 7 and 11 are the lengths of "python " and "python.exe ".
        if (cmd.StartsWith("python ", StringComparison.OrdinalIgnoreCase)) cmd = cmd.Substring(7).TrimStart();
        else if (cmd.StartsWith("python.exe ", StringComparison.OrdinalIgnoreCase)) cmd = cmd.Substring(11).TrimStart();

        // Only the first space-separated token is used, with surrounding quotes trimmed. For
        // example, "run.py --epochs 3" gives "run.py", while a quoted path that contains a space
        // is cut at that space.
        var candidate = cmd.Split(' ')[0].Trim('"');
        if (!candidate.EndsWith(".py", StringComparison.OrdinalIgnoreCase)) return null;

        // A relative name resolves under workDir. An absolute name stays as it is, because
        // Path.Combine returns a rooted second argument unchanged.
        return Path.GetFullPath(Path.Combine(workDir, candidate));
    }

    /// <summary>
    /// Integer division rounds down. For example, 1536 bytes gives "1KB" and 5 MB plus one byte
    /// gives "5MB".
    /// </summary>
    private static string _FormatSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes}B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024}KB";
        return $"{bytes / (1024 * 1024)}MB";
    }

    /// <summary>verify_content — 自检内容是否符合基本要求</summary>
    private static string HandleVerifyContent(Dictionary<string, JsonElement> args)
    {
        var filePath = ChatAgentToolService.GetStr(args, "file_path");
        var content = ChatAgentToolService.GetStr(args, "content") ?? "";
        var _ = ChatAgentToolService.GetStr(args, "content_type");
        var reqList = ChatAgentToolService.GetStr(args, "requirements") ?? "";

        // Requirements are split only on the ASCII comma. A list separated by "，" stays as one
        // requirement.
        var reqs = reqList.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(r => r.Trim()).ToList();
        var issues = new List<string>();
        var passed = new List<string>();

        // ── 支持 file_path 参数传入文件路径 ──
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            passed.Add($"✓ 文件存在: {Path.GetFileName(filePath)}");
            // Explicit content wins. The file is read only when content is empty; otherwise the
            // file only confirms that it exists.
            if (string.IsNullOrWhiteSpace(content))
            {
                try
                {
                    var fileContent = File.ReadAllText(filePath);
                    if (fileContent.Length > 8000) fileContent = fileContent[..8000]; // verify_content 截断上限8K
                    content = fileContent;
                    passed.Add($"✓ 已读取文件内容 ({content.Length} 字符)");
                }
                catch { issues.Add("✗ 读取文件失败"); }
            }
        }
        else if (!string.IsNullOrWhiteSpace(filePath))
        {
            issues.Add($"✗ 文件不存在: {filePath}");
        }

        // Empty content ends the check before any requirement is looked at.
        if (string.IsNullOrWhiteSpace(content))
        {
            issues.Add("✗ 内容为空");
            return FormatVerifyResult(passed, issues);
        }
        passed.Add("✓ 内容非空");

        // Each requirement goes to the first keyword family it contains, in the order below. For
        // example, "内容完整无占位符" is handled by the completeness branch. Keywords are matched against
        // the lowercased requirement, but the searches in the content are case-sensitive except in
        // the final fallback.
        foreach (var req in reqs)
        {
            var r = req.ToLowerInvariant();
            if (r.Contains("完整") || r.Contains("complete"))
            {
                if (content.Contains("TODO") || content.Contains("待补充") || content.Contains("占位") || content.Contains("[待"))
                    issues.Add("✗ 内容不完整: 存在占位符（TODO/待补充）");
                else passed.Add("✓ 完整性检查通过");
            }
            else if (r.Contains("无占位符") || r.Contains("no placeholder"))
            {
                if (content.Contains("[待") || content.Contains("TODO") || content.Contains("TBD") || content.Contains("占位"))
                    issues.Add("✗ 存在占位符");
                else passed.Add("✓ 无占位符");
            }
            else if (r.Contains("摘要") || r.Contains("abstract"))
            {
                if (content.Contains("摘要") || content.Contains("Abstract") || content.Contains("## 摘要")) passed.Add("✓ 含摘要");
                else issues.Add("✗ 缺少摘要");
            }
            else if (r.Contains("参考文献") || r.Contains("reference"))
            {
                if (content.Contains("参考文献") || content.Contains("References") || content.Contains("## 参考")) passed.Add("✓ 含参考文献");
                else issues.Add("✗ 缺少参考文献");
            }
            else if (r.Contains("字数") || r.Contains("长度"))
            {
                int minLen = 100;
                // The first run of digits in the original requirement sets the minimum. For
                // example, "字数3000" requires 3000 characters. Without digits the minimum is 100,
                // and the count is in UTF-16 characters, not words.
                var m = System.Text.RegularExpressions.Regex.Match(req, "(\\d+)");
                if (m.Success) minLen = int.Parse(m.Value);
                if (content.Length >= minLen) passed.Add($"✓ 字数满足 (>{minLen})");
                else issues.Add($"✗ 字数不足 (当前{content.Length}，需要>{minLen})");
            }
            else if (r.Contains("标题") || r.Contains("title"))
            {
                // "## " always contains "# ", so any Markdown heading passes, as does the literal
                // word 标题.
                if (content.Contains("# ") || content.Contains("## ") || content.Contains("标题")) passed.Add("✓ 含标题");
                else issues.Add("✗ 缺少标题");
            }
            else
            {
                // Any requirement outside the keyword families becomes a case-insensitive
                // substring search for its trimmed text.
                if (content.Contains(req, StringComparison.OrdinalIgnoreCase)) passed.Add($"✓ 含: {req}");
                else issues.Add($"✗ 缺少: {req}");
            }
        }

        return FormatVerifyResult(passed, issues);
    }

    /// <summary>
    /// Failures are listed first with a count. The passed list is always printed, even when every
    /// check passed.
    /// </summary>
    private static string FormatVerifyResult(List<string> passed, List<string> issues)
    {
        var sb = new System.Text.StringBuilder();
        // The embedded "\n" plus AppendLine's own newline leaves a blank line after each heading.
        sb.AppendLine("## 验证结果\n");
        if (issues.Count == 0)
        {
            sb.AppendLine("✅ **全部通过！** 内容满足所有要求。\n");
        }
        else
        {
            sb.AppendLine($"⚠️ **{issues.Count} 项未通过**，请修复后重新验证。\n");
            sb.AppendLine("### ❌ 未通过");
            foreach (var i in issues) sb.AppendLine($"- {i}");
            sb.AppendLine();
        }
        sb.AppendLine("### ✅ 通过");
        foreach (var p in passed) sb.AppendLine($"- {p}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 所有联网搜索共享的 HttpClient（单例）。
    /// SocketsHttpHandler 连接池 2 分钟回收，防止 stale 连接导致 "Error while copying content"。
    /// 证书验证失败时记录安全事件并拒绝连接。
    /// </summary>
    private static readonly HttpClient _http = CreateSearchHttpClient();

    /// <summary>
    /// Builds the single client behind _http. Its handler is wrapped in ScholarApiBase, so every
    /// request from this class goes through that handler first.
    /// </summary>
    private static HttpClient CreateSearchHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 10,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) =>
                {
                    if (errors == System.Net.Security.SslPolicyErrors.None) return true;
                    // 记录安全事件（LoggerService 内置节流，每 5 分钟最多 1 次）
                    LoggerService.LogError("web_search_ssl", new InvalidOperationException($"SSL 证书验证失败: {errors}"));
                    // Returning false makes the TLS handshake fail, and the request reports it as
                    // an exception, which each caller turns into a failure message.
                    return false; // 拒绝证书，防止中间人攻击
                },
            },
        };
        var client = new HttpClient(new AcademicPaperAssistant.Services.Features.Citation.ScholarApiBase(handler));
        // The 20-second timeout covers every use of the client, including large downloads in
        // WebDownloadAsync.
        client.Timeout = TimeSpan.FromSeconds(20);
        client.DefaultRequestHeaders.Add("User-Agent", "AcademicPaperAssistant/1.0");
        return client;
    }

    private static readonly HashSet<string> AcademicDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "semanticscholar.org", "api.semanticscholar.org",
        "arxiv.org", "export.arxiv.org",
        "pubmed.ncbi.nlm.nih.gov", "eutils.ncbi.nlm.nih.gov",
        "doi.org", "dx.doi.org",
        "crossref.org", "api.crossref.org",
        "openalex.org", "api.openalex.org",
        "core.ac.uk", "api.core.ac.uk",
        "europepmc.org", "ebi.ac.uk",
        "dblp.org",
        "cnki.net", "wanfangdata.com.cn", "cqvip.com"
    };

    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private static async Task<string> WebSearchAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        var query = ChatAgentToolService.GetStr(args, "query") ?? "";
        if (string.IsNullOrWhiteSpace(query)) return "错误：query 不能为空";
        var source = ChatAgentToolService.GetStr(args, "source") ?? "auto";
        // max_results is clamped to 1..10. For example, 50 becomes 10 and 0 becomes 1.
        var max = Math.Clamp(ChatAgentToolService.GetInt(args, "max_results", 5), 1, 10);

        if (source == "auto")
        {
            // A single character in the CJK Unified Ideographs block U+4E00..U+9FFF is enough to
            // route an auto query to PubMed.
            bool hasChinese = query.Any(c => c >= '\u4e00' && c <= '\u9fff');
            source = hasChinese ? "pubmed" : "semanticscholar"; // 中文优先 PubMed，英文优先 Semantic Scholar
        }

        try
        {
            ct.ThrowIfCancellationRequested();
            // An unsupported source comes back as a message listing the valid ones, not as an
            // exception.
            return source switch
            {
                "semanticscholar" => await SearchSemanticScholar(query, max, ct),
                "arxiv" => await SearchArxiv(query, max, ct),
                "pubmed" => await SearchPubMed(query, max, ct),
                _ => $"不支持的数据源: {source}。可用: semanticscholar, arxiv, pubmed, auto"
            };
        }
        catch (Exception ex)
        {
            // The catch also covers cancellation and XML or JSON parse errors, so a cancelled
            // search comes back as this text.
            return $"搜索失败 [{source}]: " + ex.Message;
        }
    }

    // ==================== Semantic Scholar API (免费, 无需Key) ====================
    private static async Task<string> SearchSemanticScholar(string query, int max, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var encoded = Uri.EscapeDataString(query);
        var url = $"https://api.semanticscholar.org/graph/v1/paper/search?query={encoded}&limit={max}&fields=title,authors,year,abstract,url,venue,citationCount,externalIds";
        // The loop makes at most three requests. Two 429 replies are followed by waits of 2000 and
        // 4000 ms. A third 429, or any other error status at any attempt, throws through
        // EnsureSuccessStatusCode.
        for (int attempt = 0; ; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var resp = await _http.GetAsync(url, ct);
            // A successful body is formatted directly, and the loop exits through this return.
            if (resp.IsSuccessStatusCode) return ProcessSemanticScholarResponse(await resp.Content.ReadAsStringAsync(), query);
            if (resp.StatusCode != HttpStatusCode.TooManyRequests || attempt >= 2)
                resp.EnsureSuccessStatusCode(); // Throw on other errors
            await Task.Delay(2000 * (attempt + 1), ct); // 429 backoff: 2s,4s
        }
    }

    private static string ProcessSemanticScholarResponse(string resp, string query)
    {
        using var doc = JsonDocument.Parse(resp);
        var root = doc.RootElement;
        // A missing or empty data array is reported as no results, not as an error.
        if (!root.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
            return $"Semantic Scholar 未找到结果: \"{query}\"";

        var sb = new StringBuilder();
        sb.AppendLine($"## Semantic Scholar: \"{query}\" ({data.GetArrayLength()} 条)\n");
        foreach (var paper in data.EnumerateArray())
        {
            var title = S(paper, "title");
            // A year or citationCount that is not a number becomes "?" or "0" instead of throwing.
            var year = paper.TryGetProperty("year", out var y) && y.ValueKind == JsonValueKind.Number ? y.GetInt32().ToString() : "?";
            var venue = S(paper, "venue");
            var cit = paper.TryGetProperty("citationCount", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32().ToString() : "0";
            var doi = "";
            if (paper.TryGetProperty("externalIds", out var ext) && ext.ValueKind == JsonValueKind.Object && ext.TryGetProperty("DOI", out var dv))
                doi = dv.GetString() ?? "";
            // S returns "?" for a missing or null abstract. Since "?" is not blank, a "摘要: ?" line
            // is then printed.
            var abstract_ = S(paper, "abstract");
            if (abstract_.Length > 200) abstract_ = abstract_[..200] + "…";

            var authors = "";
            if (paper.TryGetProperty("authors", out var a) && a.ValueKind == JsonValueKind.Array)
                authors = string.Join(", ", a.EnumerateArray().Select(a => S(a, "name")).Where(n => n != "?").Take(4));

            sb.AppendLine($"### {title}");
            sb.AppendLine($"- 作者: {authors} | 年份: {year} | 引用: {cit}");
            if (!string.IsNullOrWhiteSpace(venue)) sb.AppendLine($"- 来源: {venue}");
            if (!string.IsNullOrWhiteSpace(doi)) sb.AppendLine($"- DOI: {doi}");
            if (!string.IsNullOrWhiteSpace(abstract_)) sb.AppendLine($"- 摘要: {abstract_}");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    // ==================== arXiv API (免费, 无需Key) ====================
    private static async Task<string> SearchArxiv(string query, int max, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var encoded = Uri.EscapeDataString(query);
        var url = $"http://export.arxiv.org/api/query?search_query=all:{encoded}&start=0&max_results={max}&sortBy=relevance";
        // Atom responses put every element in the Atom namespace, so each lookup below adds ns.
        // Without it no entries would match.
        var resp = await _http.GetStringAsync(url);

        var ns = XNamespace.Get("http://www.w3.org/2005/Atom");
        var entries = XDocument.Parse(resp).Descendants(ns + "entry").ToList();
        if (entries.Count == 0) return $"arXiv 未找到结果: \"{query}\"";

        var sb = new StringBuilder();
        sb.AppendLine($"## arXiv: \"{query}\" ({entries.Count} 条)\n");
        foreach (var entry in entries)
        {
            var title = entry.Element(ns + "title")?.Value.Trim().Replace("\n", " ") ?? "?";
            var summary = entry.Element(ns + "summary")?.Value.Trim() ?? "";
            if (summary.Length > 200) summary = summary[..200] + "…";
            // Takes the first four characters of the published timestamp as the year, so
            // "2023-01-05T00:00:00Z" gives "2023".
            var published = entry.Element(ns + "published")?.Value[..4] ?? "?";
            var id = entry.Element(ns + "id")?.Value ?? "";
            // Empty author names are dropped, and at most four are kept.
            var authors = string.Join(", ", entry.Elements(ns + "author").Select(a => a.Element(ns + "name")?.Value ?? "").Where(n => n != "").Take(4));

            sb.AppendLine($"### {title}");
            sb.AppendLine($"- 作者: {authors} | 年份: {published}");
            sb.AppendLine($"- arXiv: {id}");
            if (!string.IsNullOrWhiteSpace(summary)) sb.AppendLine($"- 摘要: {summary}");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    // ==================== PubMed API (免费, 无需Key) ====================
    private static async Task<string> SearchPubMed(string query, int max, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var searchUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esearch.fcgi?db=pubmed&retmax={max}&sort=relevance&term={Uri.EscapeDataString(query)}";
        // esearch returns only PubMed IDs. A second esummary request fetches titles, dates and
        // authors for all of them in one comma-separated call.
        var idXml = await _http.GetStringAsync(searchUrl);
        var ids = XDocument.Parse(idXml).Descendants("Id").Select(x => x.Value).ToList();
        if (ids.Count == 0) return $"PubMed 未找到结果: \"{query}\"";

        ct.ThrowIfCancellationRequested();
        var summaryUrl = $"https://eutils.ncbi.nlm.nih.gov/entrez/eutils/esummary.fcgi?db=pubmed&id={string.Join(",", ids)}";
        var sumXml = await _http.GetStringAsync(summaryUrl);
        // The heading count uses the summaries actually returned, which can differ from the number
        // of IDs.
        var docs = XDocument.Parse(sumXml).Descendants("DocSum").ToList();

        var sb = new StringBuilder();
        sb.AppendLine($"## PubMed: \"{query}\" ({docs.Count} 条)\n");
        foreach (var doc in docs)
        {
            var title = doc.Descendants("Item").FirstOrDefault(x => x.Attribute("Name")?.Value == "Title")?.Value ?? "?";
            var pubDate = doc.Descendants("Item").FirstOrDefault(x => x.Attribute("Name")?.Value == "PubDate")?.Value ?? "?";
            var source = doc.Descendants("Item").FirstOrDefault(x => x.Attribute("Name")?.Value == "Source")?.Value ?? "";
            var pmid = doc.Element("Id")?.Value ?? "";
            // Author names are the nested Item children of the item whose Name is AuthorList,
            // capped at four.
            var authors = string.Join(", ", doc.Descendants("Item").Where(x => x.Attribute("Name")?.Value == "AuthorList").Elements("Item").Select(x => x.Value).Take(4));

            sb.AppendLine($"### {title}");
            sb.AppendLine($"- 作者: {authors} | 年份: {pubDate}");
            sb.AppendLine($"- 来源: {source} | PMID: {pmid}");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>HTTP GET 网页，提取纯文本正文</summary>
    private static async Task<string> WebFetchAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        var url = ChatAgentToolService.GetStr(args, "url") ?? "";
        if (string.IsNullOrWhiteSpace(url)) return "错误：url 不能为空";
        if (!url.StartsWith("http://") && !url.StartsWith("https://"))
            return "错误：URL 必须以 http:// 或 https:// 开头";

        // max_chars is clamped to 500..15000. For example, 20000 extracted characters with the
        // default 5000 give the first 5000 plus a note saying 20,000 in total and 15,000 left out.
        var effectiveMax = Math.Clamp(ChatAgentToolService.GetInt(args, "max_chars", 5000), 500, 15000);

        try
        {
            ct.ThrowIfCancellationRequested();
            var resp = await _http.GetStringAsync(url);
            var text = ExtractText(resp);
            if (text.Length > effectiveMax) text = text[..effectiveMax] + $"\n\n[... 已截断，原文 {text.Length:N0} 字符，省略 {text.Length - effectiveMax:N0} 字符 ...]";
            return $"## {url}\n\n{text}";
        }
        catch (Exception ex)
        {
            // The browser_fetch hint is added only when the exception message contains "timeout"
            // or "cancel".
            var hint = (ex.Message.Contains("timeout") || ex.Message.Contains("cancel")) ? "\n提示：该网站可能需要浏览器渲染（JS/反爬），请改用 browser_fetch 工具。" : "";
            return "获取网页失败: " + ex.Message + hint;
        }
    }

    /// <summary>智能下载：支持直接文件链接、arXiv PDF、arXiv ID 等多种输入</summary>
    private static async Task<string> WebDownloadAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        var input = ChatAgentToolService.GetStr(args, "url") ?? "";
        if (string.IsNullOrWhiteSpace(input)) return "错误：url 不能为空";
        var filename = ChatAgentToolService.GetStr(args, "filename") ?? "";
        var fileType = ChatAgentToolService.GetStr(args, "file_type") ?? "";

        // ── 解析输入类型 ──
        var (downloadUrl, detectedType) = ResolveDownloadUrl(input, fileType);
        // An empty URL means no rule in ResolveDownloadUrl matched, which includes a DOI with no
        // open-access PDF.
        if (string.IsNullOrWhiteSpace(downloadUrl))
            return $"无法解析链接: {input}\n支持: 直接文件链接、arXiv ID (2301.12345)、arXiv URL、DOI URL";

        // ── 自动文件名 ──
        if (string.IsNullOrWhiteSpace(filename)) filename = ExtractFilename(downloadUrl, input, detectedType);

        var workspace = Features.WorkspaceService.GetWorkspaceDir();
        var activeProject = Features.WorkspaceService.ActiveProjectName;
        // Downloads go under the active project folder when one is set, otherwise straight under
        // the workspace.
        var projectDir = !string.IsNullOrWhiteSpace(activeProject) ? Path.Combine(workspace, activeProject) : workspace;

        // ── 自动识别子目录 ──
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        // Path.GetExtension returns only the last extension, so the ".tar.gz" arm never matches
        // and such files reach "archives" through ".gz". For example, an arXiv source named
        // "2301.12345.tar.gz" lands there, while "2301.12345.pdf" goes to pdfs.
        var subfolder = ext switch
        {
            ".pdf" => "pdfs",
            ".tex" or ".bib" or ".cls" or ".sty" or ".bst" or ".bibtex" => "tex",
            ".csv" or ".json" or ".xlsx" or ".xls" => "data",
            ".png" or ".jpg" or ".jpeg" or ".svg" or ".gif" => "images",
            ".zip" or ".tar" or ".gz" or ".tar.gz" => "archives",
            _ => "downloads"
        };

        var targetDir = Path.Combine(projectDir, subfolder);
        // The folder is created before the download starts, so it exists even when the request
        // later fails.
        Directory.CreateDirectory(targetDir);
        // Only the file name is sanitised; the directory part comes from the workspace settings.
        var filePath = Path.Combine(targetDir, SanitizeFilename(filename));

        try
        {
            ct.ThrowIfCancellationRequested();
            // The whole response is held in memory and then written in one call.
            var bytes = await _http.GetByteArrayAsync(downloadUrl);

            // A file with the same name is overwritten, after a snapshot of its current contents.
            FileVersionStore.SnapshotIfVersioned(filePath, "web_download_overwrite");
            File.WriteAllBytes(filePath, bytes);
            WriteLedger.Record(filePath, "web_download");
            var sizeKb = bytes.Length / 1024.0;
            // Sizes above 1024 KB are shown in MB with one decimal. For example, 1,536,000 bytes
            // is 1500 KB and is shown as "1.5 MB".
            var sizeStr = sizeKb > 1024 ? $"{sizeKb / 1024:F1} MB" : $"{sizeKb:F1} KB";
            return $"✅ 已下载: {Path.GetFileName(filePath)}\n路径: {filePath}\n大小: {sizeStr} ({bytes.Length:N0} bytes)\n类型: {detectedType}\n来源: {downloadUrl}";
        }
        catch (Exception ex)
        {
            return $"下载失败: {ex.Message}\nURL: {downloadUrl}";
        }
    }

    /// <summary>
    /// The rules are tried in a fixed order and the first match wins: a direct file extension, an
    /// arXiv pdf or src link, an extension in the parsed URL path, a bare or abs-URL arXiv ID, and
    /// then a DOI. The returned type is a short label such as "pdf" or "tar.gz", with no leading
    /// dot.
    /// </summary>
    private static (string url, string type) ResolveDownloadUrl(string input, string fileType)
    {
        // 1. 已经是文件直链（包括 URL 中含扩展名的场景）
        var directExts = new[] { ".pdf", ".tex", ".bib", ".bibtex", ".csv", ".json", ".png", ".jpg", ".jpeg",
            ".svg", ".tar.gz", ".zip", ".cls", ".sty", ".bst", ".xlsx" };
        foreach (var ext in directExts)
        {
            // The ext + "?" test also catches links where a query string follows the extension,
            // such as "paper.pdf?download=1".
            if (input.EndsWith(ext, StringComparison.OrdinalIgnoreCase) || input.Contains(ext + "?"))
                return (input, ext.TrimStart('.'));
        }

        // 2. arXiv PDF 直链
        if (input.Contains("arxiv.org/pdf/"))
            return (input, "pdf");

        // 3. arXiv 源码包直链
        if (input.Contains("arxiv.org/src/"))
            return (input, "tex_source");

        // 3b. 其他 URL 含文件扩展名但非上述case
        if (input.StartsWith("http"))
        {
            try
            {
                var uri = new Uri(input);
                var path = uri.AbsolutePath;
                foreach (var ext in directExts)
                { if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return (input, ext.TrimStart('.')); }
            }
            catch (Exception) { }
        }

        // 4. arXiv ID 格式: 2301.12345 或 2301.12345v2
        var arxivIdMatch = System.Text.RegularExpressions.Regex.Match(input,
            @"^(\d{4}\.\d{4,5})(v\d+)?$");
        string arxivId = "";
        // The bare-ID pattern is anchored, so only an exact ID like "2301.12345v2" matches. Group
        // 1 leaves out the version, so the URLs built below use "2301.12345".
        if (arxivIdMatch.Success)
            arxivId = arxivIdMatch.Groups[1].Value;
        // 5. arXiv abs URL: https://arxiv.org/abs/2301.12345
        else
        {
            var absMatch = System.Text.RegularExpressions.Regex.Match(input,
                @"arxiv\.org/abs/(\d{4}\.\d{4,5})");
            if (absMatch.Success) arxivId = absMatch.Groups[1].Value;
        }

        if (!string.IsNullOrWhiteSpace(arxivId))
        {
            // Only "tex_source" or "tex" selects the source package. Every other file_type, "bib"
            // included, downloads the PDF.
            return fileType switch
            {
                "tex_source" or "tex" => ($"https://arxiv.org/src/{arxivId}", "tex_source"),
                "bib" => ($"https://arxiv.org/pdf/{arxivId}.pdf", "pdf"),
                _ => ($"https://arxiv.org/pdf/{arxivId}.pdf", "pdf")
            };
        }

        // 6. DOI 链接 → 尝试获取开放获取PDF
        var doiMatch = System.Text.RegularExpressions.Regex.Match(input, @"doi\.org/(10\.\d+/[^/\s#?]+)");
        if (doiMatch.Success)
        {
            // The DOI capture stops at '/', whitespace, '#' or '?', and percent-escapes such as
            // %2F are then decoded before lookup.
            var doi = Uri.UnescapeDataString(doiMatch.Groups[1].Value);
            // The async lookup is waited on synchronously so ResolveDownloadUrl can stay
            // non-async. It runs with CancellationToken.None.
            var resolved = TryResolveDoiToPdf(doi, CancellationToken.None).GetAwaiter().GetResult();
            // The type is "pdf" even when the lookup returned empty. The caller's empty-URL check
            // reports that case.
            return (resolved, "pdf");
        }

        // Nothing matched. The caller turns the empty pair into its "无法解析链接" message.
        return ("", "");
    }

    /// <summary>尝试从 DOI 解析 PDF 直链（通过 Semantic Scholar API）</summary>
    private static async Task<string> TryResolveDoiToPdf(string doi, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            var apiUrl = $"https://api.semanticscholar.org/graph/v1/paper/DOI:{Uri.EscapeDataString(doi)}?fields=openAccessPdf";
            var json = await _http.GetStringAsync(apiUrl);
            using var doc = JsonDocument.Parse(json);
            // If openAccessPdf is JSON null, TryGetProperty on it throws
            // InvalidOperationException. The catch below turns that into the same empty result as
            // a paper with no open-access PDF.
            if (doc.RootElement.TryGetProperty("openAccessPdf", out var oap) &&
                oap.TryGetProperty("url", out var pdfUrl))
            {
                var url = pdfUrl.GetString();
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
        }
        catch (Exception) { }
        // 无开放获取 PDF 或查询失败：返回空，由调用方报告无法解析
        return "";
    }

    private static string ExtractFilename(string downloadUrl, string originalInput, string fileType)
    {
        // 从 URL 路径提取
        try
        {
            var uri = new Uri(downloadUrl);
            var segments = uri.AbsolutePath.TrimEnd('/');
            var name = Path.GetFileName(segments);
            if (!string.IsNullOrWhiteSpace(name) && name.Contains('.')) return fileType == "tex_source" && !name.EndsWith(".tar.gz") ? name + ".tar.gz" : name;
        }
        catch (Exception) { }

        // 从 arXiv ID 构造文件名
        var idMatch = System.Text.RegularExpressions.Regex.Match(originalInput + downloadUrl, @"(\d{4}\.\d{4,5})");
        if (idMatch.Success)
        {
            var id = idMatch.Groups[1].Value;
            return fileType == "tex_source" ? id + ".tar.gz" : id + ".pdf";
        }

        // The last resort is a local-time timestamp name. Only the listed types get an extension,
        // and any other type leaves the name with none.
        var ext = fileType switch { "pdf" => ".pdf", "tex_source" => ".tar.gz", "bib" => ".bib", "csv" => ".csv", "json" => ".json", "png" => ".png", _ => "" };
        return $"download_{DateTime.Now:yyyyMMddHHmmss}{ext}";
    }

    private static string SanitizeFilename(string name)
    {
        // Each character the platform forbids in file names, path separators included, becomes
        // '_'.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        return name;
    }

    private static string ExtractText(string html)
    {
        // Script and style blocks are removed whole first. Later tag stripping would otherwise
        // leave their code in the text.
        html = Regex.Replace(html, "<script[^>]*>.*?</script>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        html = Regex.Replace(html, "<style[^>]*>.*?</style>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        // Tags become spaces so words in neighbouring elements do not merge. For example,
        // "<p>a&amp;b</p><p>c</p>" ends up as "a&b c" after decoding and whitespace collapsing.
        html = Regex.Replace(html, "<[^>]+>", " ");
        // Entities are decoded only after tags are gone, so an encoded "&lt;p&gt;" stays as
        // visible text instead of being stripped as a tag.
        html = WebUtility.HtmlDecode(html);
        html = Regex.Replace(html, "\\s+", " ").Trim();
        return html;
    }

    private static string S(JsonElement e, string prop)
    {
        // A missing property or a JSON null both give "?", which callers use as the marker for
        // absent values.
        return e.TryGetProperty(prop, out var v) ? v.GetString() ?? "?" : "?";
    }
}
