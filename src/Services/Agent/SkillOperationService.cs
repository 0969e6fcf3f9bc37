/*
 * Carries out the agent's skill tool calls: listing and activating skills, creating, reading and
 * editing them, installing them from outside sources, uninstalling them and reloading them. Every
 * handler reads its arguments through the injected context's GetStr and returns a message string
 * for the user; where file or install work happens, it catches exceptions instead of letting them
 * escape. All shared state lives in the static SkillRegistry. A handler that changes files on disk
 * re-registers or reloads the registry, then calls NotifySkillsChanged so listeners see the
 * change. There are two kinds of skill: agent skills, backed by a SKILL.md in an install directory
 * and always looked up first, and simple skills, stored as JSON definitions.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// Holds no state except the injected context, so one instance can serve every tool call.
/// </summary>
public class SkillOperationService
{
    private readonly IToolServiceContext _ctx;
    public SkillOperationService(IToolServiceContext ctx) { _ctx = ctx; }

    /// <summary>
    /// Activates a skill by name, or returns the catalogue when either name or activate equals
    /// "list". A successful activation of an agent skill records that skill's allowed tools in
    /// SkillRegistry.LastActivatedAllowedTools. A not-found result, or a match that is not an agent
    /// skill, resets the field to null so an earlier skill's tool limit does not carry over.
    /// </summary>
    public string HandleSkill(Dictionary<string, JsonElement> args)
    {
        var name = _ctx.GetStr(args, "name");
        // Either argument can ask for the list, so activate="list" works even when a name is also
        // given.
        if (_ctx.GetStr(args, "activate") == "list" || name == "list")
        {
            var list = SkillRegistry.GetSkillList();
            var statuses = SkillRegistry.GetSkillStatuses();
            if (statuses.Count > 0)
            {
                list += "\n## 已安装技能包\n";
                foreach (var s in statuses)
                {
                    // A check mark appears only when the package is both installed and enabled;
                    // anything else, such as installed but disabled, shows the hollow circle.
                    var icon = s.InstallState == SkillInstallState.Installed && s.IsEnabled ? "✓" : "○";
                    list += $"- **{s.DisplayName}** [{icon}]: {s.Description}\n";
                }
            }
            return list;
        }
        // A blank name without the list keyword returns the plain list, without the
        // installed-package section, and leaves LastActivatedAllowedTools unchanged.
        if (string.IsNullOrWhiteSpace(name)) return SkillRegistry.GetSkillList();

        var skillResult = SkillRegistry.ActivateSkill(name);
        // Success is judged from the registry's message text: a result that begins with the
        // not-found prefix counts as a failure.
        if (!skillResult.StartsWith("未找到"))
        {
            var agentSkill = SkillRegistry.FindAgentSkill(name);
            if (agentSkill != null)
            {
                // The tools are stored even when the skill is not installed yet; in that case the
                // warning below is only appended to the message.
                SkillRegistry.LastActivatedAllowedTools = agentSkill.Manifest.AllowedTools;
                if (agentSkill.InstallState != SkillInstallState.Installed)
                {
                    skillResult += $"\n\n⚠️ 该技能尚未安装依赖（当前状态: {agentSkill.InstallState}）。部分功能可能不可用。";
                }
            }
            else SkillRegistry.LastActivatedAllowedTools = null;

            // 若技能声明了 mcp 工具且已安装，后台启动匹配的 MCP 服务器
            if (agentSkill?.Manifest.AllowedTools?.Contains("mcp", StringComparer.OrdinalIgnoreCase) == true
                && agentSkill.InstallState == SkillInstallState.Installed)
            {
                // Only installed agent skills whose allowed tools include mcp, in any letter case,
                // get here. The MCP start runs in the background and the handler returns at once;
                // any exception from it is caught and discarded, so it never reaches the caller.
                _ = Task.Run(async () =>
                {
                    try { await Services.MCP.ExternalMcpManager.Instance.ActivateForSkillAsync(name); }
                    catch (Exception) { }
                });
            }
        }
        else SkillRegistry.LastActivatedAllowedTools = null;
        return skillResult;
    }

    /// <summary>
    /// Creates a simple skill from tool arguments, writes it as indented JSON named after the
    /// normalized name, and registers it in memory. Checks run in order and return the first error
    /// message; nothing is written unless every check passes.
    /// </summary>
    public string HandleCreateSkill(Dictionary<string, JsonElement> args)
    {
        // The name is trimmed and lower-cased before any check, so " Paper-Translation " becomes
        // "paper-translation", which serves as both the registry key and the file name.
        var name = _ctx.GetStr(args, "name").Trim().ToLower();
        var displayName = _ctx.GetStr(args, "display_name");
        var description = _ctx.GetStr(args, "description");
        var systemPrompt = _ctx.GetStr(args, "system_prompt");
        var allowedToolsStr = _ctx.GetStr(args, "allowed_tools");

        if (string.IsNullOrWhiteSpace(name))
            return "错误: name 不能为空。请提供技能英文标识(kebab-case)，如 paper-translation";
        if (string.IsNullOrWhiteSpace(displayName))
            return "错误: display_name 不能为空。请提供技能中文显示名";
        if (string.IsNullOrWhiteSpace(description))
            return "错误: description 不能为空。请一句话说明技能用途";
        if (string.IsNullOrWhiteSpace(systemPrompt))
            return "错误: system_prompt 不能为空。请提供技能的系统提示词";
        // GetFileName drops any directory part, so a name such as "a/b" yields "b" and is
        // rejected; the file therefore stays directly inside the skills directory.
        if (Path.GetFileName(name) != name)
            return "错误: name 不能包含路径分隔符。请提供技能英文标识(kebab-case)，如 paper-translation";
        // An existing name is refused rather than overwritten; changes have to go through
        // edit_skill.
        if (SkillRegistry.Skills.ContainsKey(name))
            return $"技能 '{name}' 已存在。请使用 edit_skill(name=\"{name}\", ...) 修改，或联系用户手动删除后重建";

        string[]? allowedTools = null;
        // The value is a comma-separated list: "search, ,read" becomes ["search", "read"]. Blank
        // input leaves AllowedTools null, which the read handler shows as unrestricted.
        if (!string.IsNullOrWhiteSpace(allowedToolsStr))
            allowedTools = allowedToolsStr.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToArray();

        var skillDef = new SkillDefinition
        {
            Name = name,
            DisplayName = displayName,
            Description = description,
            SystemPrompt = systemPrompt,
            AllowedTools = allowedTools,
        };

        // 写入 .json 文件
        try
        {
            // The directory is created on demand, so the first skill can be written into a fresh
            // data directory.
            var dir = DataDirConfig.GetPath("skills");
            Directory.CreateDirectory(dir);
            var filePath = Path.Combine(dir, $"{name}.json");
            File.WriteAllText(filePath, JsonSerializer.Serialize(skillDef, new JsonSerializerOptions { WriteIndented = true }));
            // The skill is registered only after the file write succeeds, so a failed write leaves
            // the registry unchanged.
            SkillRegistry.Register(skillDef);

            // The tool line appears only when at least one tool survived parsing.
            var toolsInfo = allowedTools?.Length > 0 ? $"\n限定工具: {string.Join(", ", allowedTools)}" : "";
            return $"✅ 技能 '{name}' ({displayName}) 创建成功并已注册。{toolsInfo}\n文件: {filePath}\n\n现在可以通过 skill 工具激活该技能: skill(name=\"{name}\")";
        }
        catch (Exception ex)
        {
            return $"创建技能失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Describes a skill by name. Agent skills are checked first and shown with their manifest
    /// details and the raw SKILL.md; simple skills are shown with their definition fields. An agent
    /// skill therefore hides a simple skill that has the same name.
    /// </summary>
    public string HandleReadSkill(Dictionary<string, JsonElement> args)
    {
        var name = _ctx.GetStr(args, "name")?.Trim().ToLower();
        if (string.IsNullOrWhiteSpace(name)) return "请提供技能名称";

        var agentSkill = SkillRegistry.FindAgentSkill(name);
        if (agentSkill != null)
        {
            var skillMdPath = System.IO.Path.Combine(agentSkill.InstallDir, "SKILL.md");
            // A missing SKILL.md does not fail the call; a placeholder text is embedded in its
            // place.
            var content = File.Exists(skillMdPath) ? File.ReadAllText(skillMdPath) : "SKILL.md 不存在";
            return $"## AgentSkill: {agentSkill.Manifest.Name}\n" +
                   $"版本: {agentSkill.Manifest.Version}\n" +
                   $"安装状态: {agentSkill.InstallState}\n" +
                   $"允许工具: {(agentSkill.Manifest.AllowedTools != null ? string.Join(", ", agentSkill.Manifest.AllowedTools) : "无限制")}\n" +
                   $"\n```markdown\n{content}\n```";
        }

        SkillDefinition? skill = null;
        SkillRegistry.Skills.TryGetValue(name, out skill);
        if (skill != null)
        {
            return $"## 简单技能: {skill.Name}\n" +
                   $"显示名: {skill.DisplayName}\n" +
                   $"描述: {skill.Description}\n" +
                   $"允许工具: {(skill.AllowedTools != null ? string.Join(", ", skill.AllowedTools) : "无限制")}\n" +
                   $"\n系统提示词:\n```\n{skill.SystemPrompt}\n```";
        }

        return $"未找到技能: {name}";
    }

    /// <summary>
    /// Updates a skill partly: only arguments that are not blank are applied. Agent skills are
    /// edited by rewriting the SKILL.md text and simple skills by rewriting their JSON. Both paths
    /// then refresh the registry and notify listeners.
    /// </summary>
    public async Task<string> HandleEditSkillAsync(Dictionary<string, JsonElement> args)
    {
        var name = _ctx.GetStr(args, "name")?.Trim().ToLower();
        if (string.IsNullOrWhiteSpace(name)) return "请提供技能名称";

        var displayName = _ctx.GetStr(args, "display_name");
        var description = _ctx.GetStr(args, "description");
        var systemPrompt = _ctx.GetStr(args, "system_prompt");
        var allowedToolsStr = _ctx.GetStr(args, "allowed_tools");

        var agentSkill = SkillRegistry.FindAgentSkill(name);
        if (agentSkill != null)
        {
            // AgentSkill：更新 SKILL.md 的 YAML frontmatter 和/或 body
            var skillMdPath = Path.Combine(agentSkill.InstallDir, "SKILL.md");
            if (!File.Exists(skillMdPath))
                return $"SKILL.md 不存在: {skillMdPath}";

            var mdContent = File.ReadAllText(skillMdPath);

            // 解析 YAML frontmatter（--- ... ---）
            if (!mdContent.TrimStart().StartsWith("---"))
                return "SKILL.md 格式异常：缺少 YAML frontmatter";

            // The search for the closing delimiter starts at index 3, just past an opening "---"
            // at the very start of the file.
            var fmEnd = mdContent.IndexOf("---", 3);
            if (fmEnd < 0)
                return "SKILL.md 格式异常：frontmatter 未闭合";

            // fmBlock is the text between the two delimiters; body is everything after the closing
            // one, including its leading newline.
            var fmBlock = mdContent.Substring(3, fmEnd - 3);
            var body = mdContent[(fmEnd + 3)..];

            // 修改 frontmatter 字段
            if (!string.IsNullOrWhiteSpace(displayName))
                fmBlock = System.Text.RegularExpressions.Regex.Replace(fmBlock, @"^display-name:.*$", $"display-name: \"{displayName}\"", System.Text.RegularExpressions.RegexOptions.Multiline);

            // A description is replaced in place when the key exists and appended as a new line
            // otherwise. display-name, above, is only ever replaced, never added.
            if (!string.IsNullOrWhiteSpace(description))
            {
                if (fmBlock.Contains("description:"))
                    fmBlock = System.Text.RegularExpressions.Regex.Replace(fmBlock, @"^description:.*$", $"description: \"{description}\"", System.Text.RegularExpressions.RegexOptions.Multiline);
                else
                    fmBlock += $"\ndescription: \"{description}\"";
            }

            if (!string.IsNullOrWhiteSpace(allowedToolsStr))
            {
                // Each comma-separated entry is trimmed and written as a bracketed list, so "a, b"
                // becomes allowed-tools: [a, b].
                var tools = allowedToolsStr.Split(',').Select(t => t.Trim()).ToArray();
                if (fmBlock.Contains("allowed-tools:"))
                    fmBlock = System.Text.RegularExpressions.Regex.Replace(fmBlock, @"^allowed-tools:.*$", $"allowed-tools: [{string.Join(", ", tools)}]", System.Text.RegularExpressions.RegexOptions.Multiline);
                else
                    fmBlock += $"\nallowed-tools: [{string.Join(", ", tools)}]";
            }

            // Rebuilds the file around the edited frontmatter and keeps the original body exactly
            // as it was.
            var newContent = $"---\n{fmBlock.Trim()}\n---{body}";

            // 如果提供了新 system_prompt，替换 body
            bool bodyChanged = false;
            if (!string.IsNullOrWhiteSpace(systemPrompt))
            {
                // A new system prompt replaces the whole body and is separated from the
                // frontmatter by one blank line.
                newContent = $"---\n{fmBlock.Trim()}\n---\n\n{systemPrompt}";
                bodyChanged = true;
            }

            await File.WriteAllTextAsync(skillMdPath, newContent);
            // Reloading from disk makes the edited manifest take effect without a restart.
            SkillRegistry.LoadInstalledSkills();
            SkillRegistry.NotifySkillsChanged();

            return $"✅ AgentSkill '{name}' 已更新。\n" +
                   (bodyChanged ? "系统提示词已替换。\n" : "") +
                   "已热加载，立即生效。";
        }

        // 简单技能：修改 .json 文件
        var skillDef = SkillRegistry.Find(name);
        // The definition returned by Find is changed in place, then written to disk and registered
        // again.
        if (skillDef != null)
        {
            var filePath = Path.Combine(SkillRegistry.SkillsDirectory, $"{skillDef.Name}.json");
            if (!File.Exists(filePath))
                return $"技能文件不存在: {filePath}";

            // 部分更新：只有非空字段才覆盖原始值
            if (!string.IsNullOrWhiteSpace(displayName))
                skillDef.DisplayName = displayName;
            if (!string.IsNullOrWhiteSpace(description))
                skillDef.Description = description;
            if (!string.IsNullOrWhiteSpace(systemPrompt))
                skillDef.SystemPrompt = systemPrompt;
            if (!string.IsNullOrWhiteSpace(allowedToolsStr))
                skillDef.AllowedTools = allowedToolsStr.Split(',').Select(t => t.Trim()).ToArray();

            await File.WriteAllTextAsync(filePath, JsonSerializer.Serialize(skillDef, new JsonSerializerOptions { WriteIndented = true }));
            SkillRegistry.Register(skillDef);
            SkillRegistry.NotifySkillsChanged();

            // The labels come from the same blank checks used for the update above, so they name
            // exactly the fields that were applied.
            var updated = new List<string>();
            if (!string.IsNullOrWhiteSpace(displayName)) updated.Add("显示名称");
            if (!string.IsNullOrWhiteSpace(description)) updated.Add("描述");
            if (!string.IsNullOrWhiteSpace(systemPrompt)) updated.Add("系统提示词");
            if (!string.IsNullOrWhiteSpace(allowedToolsStr)) updated.Add("允许工具");

            return $"✅ Simple Skill '{name}' 已更新（{string.Join("、", updated)}）。已热加载，立即生效。";
        }

        return $"未找到技能: {name}（支持修改 AgentSkill 和 Simple Skill）";
    }

    /// <summary>
    /// Checks the source format locally, then hands the download and dependency setup to
    /// SkillInstallerService, and reloads the registry only when that succeeds.
    /// </summary>
    public async Task<string> HandleInstallSkill(Dictionary<string, JsonElement> args)
    {
        var source = _ctx.GetStr(args, "source");
        if (string.IsNullOrWhiteSpace(source))
            return "错误: source 不能为空。\n支持的格式：\n- GitHub 仓库: https://github.com/user/repo 或 user/repo\n- Gitee 仓库: https://gitee.com/user/repo\n- 本地目录: C:\\path\\to\\skill\n- npm 包: npm:package-name\n- npx MCP: npx:package-name";

        // 识别来源类型
        var isGithub = source.Contains("github.com/") || source.Contains("gitlab.com/") || source.Contains("gitee.com/") || source.StartsWith("git@") || source.EndsWith(".git");
        // This is decided by the file system, not the text, so any path that exists as a directory
        // is treated as local.
        var isLocal = Directory.Exists(source);
        var isNpxNpm = source.StartsWith("npm:") || source.StartsWith("npx:");
        // The short owner/repo form needs exactly one slash and no scheme, space, backslash or
        // colon. "user/repo" passes; "npm:pkg" and "C:\x" fail.
        var isShortGithub = !source.Contains("://") && source.Count(c => c == '/') == 1 && !source.Contains(' ') && !source.Contains('\\') && !source.Contains(':');

        if (isLocal)
        {
            var hasSkillMd = File.Exists(Path.Combine(source, "SKILL.md"));
            if (!hasSkillMd)
                return $"错误: 目录中未找到 SKILL.md: {source}。请确保这是有效的技能目录";
        }
        else if (!isGithub && !isShortGithub && !isNpxNpm)
        {
            return $"错误: 无法识别来源格式 '{source}'。\n\n支持的格式：\n- GitHub 仓库: https://github.com/user/repo 或 user/repo\n- Gitee 仓库: https://gitee.com/user/repo\n- 本地目录路径（包含 SKILL.md）\n- npm 包: npm:package-name\n- npx MCP 服务: npx:package-name";
        }

        try
        {
            // A null result means failure; the installer's static LastInstallError then holds the
            // reason, if there is one.
            var result = await SkillInstallerService.Instance.InstallFromUrlAsync(source, null, CancellationToken.None);
            if (result != null)
            {
                var depStatus = new List<string>();
                if (result.Dependencies.PythonRequirementsFiles.Count > 0) depStatus.Add("Python 依赖");
                if (result.Dependencies.RequiresNodeJs) depStatus.Add("Node.js 依赖");
                if (result.Dependencies.RequiresPlaywright) depStatus.Add("Playwright 浏览器");

                // Lists the dependency kinds found. For example, Python plus Playwright gives both
                // labels joined with "、" followed by the pip note; no dependencies gives the
                // no-dependency line.
                var depInfo = depStatus.Count > 0
                    ? $"\n\n依赖状态: {string.Join("、", depStatus)}" + (depStatus.Contains("Node.js 依赖") ? "（已自动 npm install）" : "") + (depStatus.Contains("Python 依赖") ? "（已自动 pip install）" : "")
                    : "\n（无额外依赖）";

                SkillRegistry.LoadInstalledSkills();
                SkillRegistry.NotifySkillsChanged();

                return $"✅ 技能 '{result.Manifest.Name}' ({result.Manifest.DisplayName ?? result.Manifest.Name}) 安装成功。{depInfo}\n\n现在可以通过 skill 工具激活: skill(name=\"{result.Manifest.Name}\")";
            }

            var lastError = SkillInstallerService.LastInstallError;
            return string.IsNullOrWhiteSpace(lastError)
                ? "技能安装失败。请检查来源是否正确，或查看日志了解详情"
                : $"技能安装失败: {lastError}";
        }
        catch (Exception ex)
        {
            return $"技能安装失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Agent skills are looked up first. A name found only among simple skills is removed through
    /// the same UninstallSkill call. Built-in agent skills are refused.
    /// </summary>
    public string HandleUninstallSkill(Dictionary<string, JsonElement> args)
    {
        var name = _ctx.GetStr(args, "name");
        if (string.IsNullOrWhiteSpace(name))
            return "错误: name 不能为空。请提供技能英文标识名";

        var agentSkill = SkillRegistry.FindAgentSkill(name);
        if (agentSkill == null)
        {
            var simpleSkill = SkillRegistry.Find(name);
            if (simpleSkill != null)
            {
                SkillRegistry.UninstallSkill(name);
                return $"✅ 简单技能 '{name}' 已卸载。注意：内置技能在应用重启后会重新注册。如需永久禁用，请在技能管理页面操作";
            }
            // The not-found message offers the simple skill keys as alternatives.
            return $"未找到技能: {name}。可用技能: {string.Join(", ", SkillRegistry.Skills.Keys)}";
        }

        if (agentSkill.IsBuiltIn)
            return $"技能 '{name}' ({agentSkill.Manifest.DisplayName}) 是内置技能，不能卸载。可以在技能管理页面禁用";

        try
        {
            var displayName = agentSkill.Manifest.DisplayName ?? name;
            // A false return is reported as a failed file deletion.
            var ok = SkillRegistry.UninstallSkill(name);
            return ok
                ? $"✅ 技能 '{displayName}' 已卸载。文件已从磁盘删除，运行时已注销"
                : $"卸载技能 '{displayName}' 失败：文件删除异常";
        }
        catch (Exception ex)
        {
            return $"卸载失败: {ex.Message}";
        }
    }

    /// <summary>
    /// Reloads from disk and notifies listeners, then reports the count of each skill kind and the
    /// agent skill names, using the display name when there is one and the name otherwise.
    /// </summary>
    public string HandleReloadSkills()
    {
        try
        {
            SkillRegistry.LoadInstalledSkills();
            SkillRegistry.NotifySkillsChanged();
            var agentSkillCount = SkillRegistry.AgentSkills.Count;
            var skillCount = SkillRegistry.Skills.Count;
            var names = SkillRegistry.AgentSkills.Values.Select(s => s.Manifest.DisplayName ?? s.Manifest.Name ?? "").ToList();
            return $"✅ 技能热加载完成。\nAgent 技能: {agentSkillCount} 个\n简单技能: {skillCount} 个\n已加载: {string.Join(", ", names)}";
        }
        catch (Exception ex)
        {
            return $"热加载失败: {ex.Message}";
        }
    }
}
