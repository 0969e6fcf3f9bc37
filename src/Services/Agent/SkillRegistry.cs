/*
 * Keeps a process-wide registry of agent skills in two static dictionaries. One holds simple
 * skills, which are the hard-coded defaults plus JSON files. The other holds directory skills,
 * each described by a SKILL.md file with YAML front matter and a Markdown body. Initialize fills
 * both once, in order: defaults, JSON files, a one-time copy of the bundled Assets/Skills folders
 * into the data directory, then a scan of that directory. Each directory skill keeps its enabled
 * flag, install state and dependency states in a skill_state.json beside its manifest, which is
 * read on load and rewritten on enable, upgrade or auto-install. Activation turns a skill into
 * prompt text and can record the skill's tool allow-list on the current session. Uninstall stops
 * the skill's MCP process before moving its folder away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 技能注册表 — 管理 SKILL.md 目录型和 JSON 平铺型两种 Agent 技能
    /// 存储位置: AppData\Skills\ （安装时直接写入）
    /// 兼容: 同时支持旧的 JSON 平铺型技能
    /// </summary>
    public static class SkillRegistry
    {
        /// <summary>
        /// Simple skills keyed by Name with the default ordinal, case-sensitive comparer. Register
        /// overwrites on a duplicate name, so a JSON file loaded after the defaults replaces a
        /// default of the same name. RegisterAgentSkill also puts an entry here for each directory
        /// skill it registers.
        /// </summary>
        private static readonly Dictionary<string, SkillDefinition> _simpleSkills = new();
        /// <summary>
        /// Directory skills keyed by the manifest's Name, not the folder name. If two folders
        /// declare the same name, the one scanned last wins. Entries are only added or replaced by
        /// loading, never cleared, so a folder that disappears stays listed until uninstalled
        /// through this class.
        /// </summary>
        private static readonly Dictionary<string, AgentSkillInfo> _agentSkills = new();

        /// <summary>
        /// 技能变更事件（安装/卸载/启用/禁用时触发）
        /// </summary>
        public static event Action? OnSkillsChanged;

        /// <summary>
        /// 获取所有已注册的技能（按名称索引）
        /// </summary>
        public static IReadOnlyDictionary<string, SkillDefinition> Skills => _simpleSkills;

        /// <summary>
        /// 获取所有已注册的 Agent 技能（含目录型和旧版JSON型）
        /// </summary>
        public static IReadOnlyDictionary<string, AgentSkillInfo> AgentSkills => _agentSkills;

        /// <summary>
        /// 最近一次激活技能携带的工具白名单(供 Tool Calling 循环在下一次 LLM 调用前应用)
        /// </summary>
        public static string[]? LastActivatedAllowedTools
        {
            // Returns null when there is no current session context.
            get => SessionContext.Current?.ActiveSkillAllowedTools;
            // With no current context, EnsureScope creates one, so an assigned list always lands
            // somewhere.
            set => (SessionContext.Current ?? SessionContext.EnsureScope()).ActiveSkillAllowedTools = value;
        }

        /// <summary>
        /// 技能安装目录 (AppData/Skills/) — 保存目录型技能和旧版 JSON 技能
        /// </summary>
        public static string SkillsDirectory => DataDirConfig.GetPath("skills");

        /// <summary>
        /// 单次调用缓存(避免 SkillMatcher.RebuildIndex 等每轮重扫文件系统)
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Kept separate from _initialized so that LoadInstalledSkills can call the extractor on
        /// its own and the copy still happens only once per process, unless force is passed.
        /// </summary>
        private static bool _builtinExtractDone;

        // ═══════════ 初始化 ═══════════

        /// <summary>
        /// 初始化技能系统，幂等
        /// </summary>
        public static void Initialize()
        {
            if (_initialized) return;
            // The flag is set before the loading steps, so a call that re-enters during loading
            // returns at once.
            _initialized = true;

            // Defaults go in first, so any JSON skill loaded next with the same name replaces the
            // default through Register's overwrite.
            RegisterDefaults();
            LoadCustomSkills();             // 加载旧版 JSON 技能（AppData/Skills/）

            // 内置技能只在 app 启动时提取一次(占最大头的文件 IO)
            EnsureBuiltInSkillsExtracted();

            // Must follow extraction so that freshly copied bundled folders are picked up by the
            // scan. The extractor call inside LoadInstalledSkills is then a no-op.
            LoadInstalledSkills();          // 加载已安装的目录型 Agent 技能
            // Runs only after both dictionaries are filled, so the index is built from the
            // complete set.
            SkillMatcher.RebuildIndex();
            ToolSearchIndex.InvalidateSearchCache();
        }

        // ═══════════ 内置技能首启提取 ═══════════

        /// <summary>
        /// 首启把打包的 Assets/Skills/ 提取到 AppData/Skills/，并写 .builtin 标记
        /// </summary>
        public static void EnsureBuiltInSkillsExtracted(bool force = false)
        {
            if (_builtinExtractDone && !force) return;
            // The flag is set before checking that the source exists, so a missing Assets/Skills
            // folder also counts as done for this process.
            _builtinExtractDone = true;

            if (!Directory.Exists(BuiltInSkillsSourceDir)) return;

            // ── 启动时自动升级 ──
            foreach (var skillDir in Directory.GetDirectories(BuiltInSkillsSourceDir))
            {
                // The target folder takes the same name as the bundled folder. GetSkillStatuses
                // relies on the manifest name matching this folder name.
                var skillName = Path.GetFileName(skillDir);
                var srcManifest = Path.Combine(skillDir, "SKILL.md");
                // Bundled folders without a SKILL.md are ignored.
                if (!File.Exists(srcManifest)) continue;

                var targetDir = Path.Combine(SkillsDirectory, skillName);
                var targetManifest = Path.Combine(targetDir, "SKILL.md");

                // An existing target with a manifest goes through the version comparison. A
                // missing target, or a target without SKILL.md, takes the fresh-copy branch below.
                if (Directory.Exists(targetDir) && File.Exists(targetManifest))
                {
                    var srcManifestObj = ParseSkillMd(srcManifest);
                    var dstManifestObj = ParseSkillMd(targetManifest);
                    // Both manifests must parse and both versions must be readable by
                    // TryParseVersion. Otherwise nothing is touched, and the installed copy stays
                    // exactly as it is.
                    if (srcManifestObj != null && dstManifestObj != null &&
                        TryParseVersion(srcManifestObj.Version, out var srcVer) &&
                        TryParseVersion(dstManifestObj.Version, out var dstVer))
                    {
                        // Example: bundled 1.2 against installed 1.2 or 1.3 keeps the installed
                        // files and only adds the marker. Bundled 1.3 against installed 1.2 takes
                        // the replace branch.
                        if (srcVer <= dstVer)
                        {
                            // 老技能文件（以前当用户技能装的）→ 补 marker 升格为内置
                            try
                            {
                                // The marker is an empty file named .builtin. A failure to write
                                // it is ignored.
                                File.WriteAllText(Path.Combine(targetDir, ".builtin"), "");
                            }
                            catch { }
                            // Brings back tools/package.json when the installed copy has lost it.
                            // This runs only on this keep-installed path.
                            RestoreMissingDependencyManifest(skillDir, targetDir);
                        }
                        else
                        {
                            // 旧版本且内置技能更新 → 备份用户数据后替换
                            var bakDir = targetDir + $".bak.{DateTime.Now:yyyyMMddHHmmss}";
                            try
                            {
                                // The installed folder is renamed to a backup with a
                                // seconds-resolution timestamp, so the bundled copy lands in an
                                // empty target.
                                Directory.Move(targetDir, bakDir);
                                CopyDirectoryRecursive(skillDir, targetDir);
                                // 移动+复制后补 marker
                                try { File.WriteAllText(Path.Combine(targetDir, ".builtin"), ""); } catch { }
                                // 保留旧安装状态
                                var oldState = LoadSkillState(bakDir);
                                // State read from the backup keeps the user's enabled flag and
                                // dependency states. Only InstalledVersion moves to the bundled
                                // version.
                                oldState.InstalledVersion = srcManifestObj.Version;
                                SaveSkillStateTo(targetDir, oldState);
                                // The backup is removed only after the new state file is written.
                                // A failed delete leaves the .bak folder in the skills directory.
                                try { Directory.Delete(bakDir, true); } catch { }
                            }
                            catch
                            {
                                // 回滚：如果新目录被删了，恢复旧目录
                                try { if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true); } catch { }
                                try { if (Directory.Exists(bakDir)) Directory.Move(bakDir, targetDir); } catch { }
                            }
                        }
                    }
                    // 无法解析版本（格式损坏）的目录保留，
                    // 避免误覆盖用户正在使用的技能
                }
                else
                {
                    try
                    {
                        // Fresh copy for a skill that has no usable install yet. Any copy error is
                        // swallowed and the next bundled folder is processed.
                        CopyDirectoryRecursive(skillDir, targetDir);
                        // 新建目录（新安装）→ 直接标记为内置技能
                        try { File.WriteAllText(Path.Combine(targetDir, ".builtin"), ""); } catch { }
                    }
                    catch { /* 复制失败，跳过 */ }
                }
            }
        }

        /// <summary>
        /// Copies tools/package.json from the bundled folder only when the bundled folder has one
        /// and the target lacks it. An existing target file is never overwritten, and copy errors
        /// are ignored.
        /// </summary>
        private static void RestoreMissingDependencyManifest(string srcDir, string targetDir)
        {
            var src = Path.Combine(srcDir, "tools", "package.json");
            if (!File.Exists(src)) return;
            var dst = Path.Combine(targetDir, "tools", "package.json");
            if (File.Exists(dst)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                File.Copy(src, dst);
            }
            catch { }
        }

        // ═══════════ Agent 技能加载 ═══════════

        /// <summary>
        /// 扫描 AppData/Skills/ 加载所有已安装的目录型 Agent 技能
        /// </summary>
        public static void LoadInstalledSkills()
        {
            // This call makes LoadInstalledSkills usable on its own, before or without Initialize.
            EnsureBuiltInSkillsExtracted();   // 幂等 — 首次会提取,后续跳过

            if (!Directory.Exists(SkillsDirectory)) return;

            // Only immediate subfolders are considered, and only those that contain SKILL.md.
            foreach (var skillDir in Directory.GetDirectories(SkillsDirectory))
            {
                var manifestPath = Path.Combine(skillDir, "SKILL.md");
                if (!File.Exists(manifestPath)) continue;

                try
                {
                    // Null is returned for an unparsable manifest, and that folder is skipped. An
                    // exception from one folder also skips only that folder.
                    var info = LoadAgentSkillFromDir(skillDir);
                    if (info != null)
                    {
                        _agentSkills[info.Manifest.Name] = info;
                    }
                }
                catch { /* 跳过损坏的技能目录 */ }
            }
        }

        /// <summary>
        /// 从目录加载单个 Agent 技能
        /// </summary>
        public static AgentSkillInfo? LoadAgentSkillFromDir(string dirPath)
        {
            var manifestPath = Path.Combine(dirPath, "SKILL.md");
            // Returns null when there is no manifest or when ParseSkillMd rejects it.
            if (!File.Exists(manifestPath)) return null;

            var manifest = ParseSkillMd(manifestPath);
            if (manifest == null) return null;

            // 扫描依赖
            SkillDependencies deps;
            // If the dependency scan throws, an empty SkillDependencies object is used instead.
            try { deps = ScanDependencies(dirPath, manifest); }
            catch (Exception) { deps = new SkillDependencies(); }

            // Falls back to a default state object when skill_state.json is missing or unreadable.
            var state = LoadSkillState(dirPath);

            // 已安装状态：依赖确认安装后更新持久化状态
            if (state.InstallState == SkillInstallState.Installed)
            {
                // For an installed skill, the saved state replaces the scan's result only when the
                // saved value is not Missing and the scan still finds the dependency needed.
                // Example: a requirements.txt makes the scan report Missing, and a saved
                // non-Missing PythonState then wins. If the scan reports NotRequired, the saved
                // value is ignored.
                if (state.PythonState != DependencyState.Missing
                    && deps.PythonState != DependencyState.NotRequired)
                    deps.PythonState = state.PythonState;
                if (state.NodeState != DependencyState.Missing
                    && deps.NodeState != DependencyState.NotRequired)
                    deps.NodeState = state.NodeState;
                if (state.PlaywrightState != DependencyState.Missing
                    && deps.PlaywrightState != DependencyState.NotRequired)
                    deps.PlaywrightState = state.PlaywrightState;
            }

            // Built-in status comes from whether a folder of the same name exists under the
            // program's Assets/Skills. The .builtin marker file is not consulted here.
            var isBuiltIn = Directory.Exists(Path.Combine(BuiltInSkillsSourceDir, Path.GetFileName(dirPath)));

            // 内置技能自动安装：无需依赖时自动标记为 Installed
            if (isBuiltIn &&
                state.InstallState != SkillInstallState.Installed &&
                deps.PythonState == DependencyState.NotRequired &&
                deps.NodeState == DependencyState.NotRequired &&
                deps.PlaywrightState == DependencyState.NotRequired)
            {
                // A built-in skill that needs no Python, Node or Playwright is marked Installed
                // and persisted while loading. SystemTools do not take part in this check.
                state.InstallState = SkillInstallState.Installed;
                state.InstalledVersion = manifest.Version;
                SaveSkillStateTo(dirPath, state);
            }

            return new AgentSkillInfo
            {
                Manifest = manifest,
                InstallDir = dirPath,
                Dependencies = deps,
                InstallState = state.InstallState,
                IsEnabled = state.IsEnabled,
                IsBuiltIn = isBuiltIn
            };
        }

        /// <summary>
        /// 安全枚举文件（跳过 PathTooLong / UnauthorizedAccess 等异常）
        /// </summary>
        private static List<string> SafeGetFiles(string dir, string pattern, HashSet<string> skipDirs)
        {
            var results = new List<string>();
            // Depth starts at 0 for the skill folder itself.
            SafeGetFilesRecursive(dir, pattern, skipDirs, results, 0);
            return results;
        }

        private static void SafeGetFilesRecursive(string dir, string pattern, HashSet<string> skipDirs, List<string> results, int depth)
        {
            // The root is depth 0, so files down to 20 nested levels are collected and deeper
            // folders are ignored.
            if (depth > 20) return; // 防止超长路径

            // The try covers one folder. An access or path error drops that folder's remaining
            // files and subfolders, while files already added are kept. Errors inside a subfolder
            // are caught by that subfolder's own call.
            try
            {
                // 当前目录的文件
                foreach (var f in Directory.GetFiles(dir, pattern))
                {
                    results.Add(f);
                }
                // 子目录
                foreach (var sub in Directory.GetDirectories(dir))
                {
                    var subName = Path.GetFileName(sub);
                    // Folders are skipped by bare name, matched with the ordinal, case-sensitive
                    // set from ScanDependencies.
                    if (skipDirs.Contains(subName)) continue;
                    SafeGetFilesRecursive(sub, pattern, skipDirs, results, depth + 1);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (PathTooLongException) { }
            catch (DirectoryNotFoundException) { }
        }

        /// <summary>
        /// 检查 package.json 是否是真实的 Node 项目（非内置工具依赖声明）
        /// </summary>
        private static bool HasRequiredNodeDependencies(string packageJsonPath)
        {
            // Returns true only when the root has a "dependencies" object with at least one
            // property. Example: {"dependencies":{}} gives false, and {"dependencies":{"a":"1"}}
            // gives true.
            try
            {
                var json = File.ReadAllText(packageJsonPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // 有 dependencies 字段且非空 → 是需要 npm install 的项目
                if (root.TryGetProperty("dependencies", out var deps))
                {
                    // A dependencies value that is not an object, such as an array, counts as no
                    // dependencies.
                    if (deps.ValueKind == JsonValueKind.Object && deps.GetPropertyCount() > 0)
                        return true;
                }

                // 无 dependencies 或为空 → 内置工具，不需要
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// 扫描技能目录中的依赖文件
        /// </summary>
        private static SkillDependencies ScanDependencies(string dirPath, AgentSkillManifest manifest)
        {
            var deps = new SkillDependencies();
            // Ordinal comparison, so "Node_Modules" would not be skipped.
            var skipDirs = new HashSet<string>(StringComparer.Ordinal) { "node_modules", "__pycache__", ".git", ".svn" };

            // 检查 Python 依赖
            foreach (var f in SafeGetFiles(dirPath, "requirements*.txt", skipDirs))
                deps.PythonRequirementsFiles.Add(f);

            // 检查是否有 playwright 依赖（需要额外下载浏览器）
            foreach (var reqFile in deps.PythonRequirementsFiles)
            {
                // Each requirements file is read whole. A read error only skips the Playwright
                // check for that file.
                try
                {
                    var content = File.ReadAllText(reqFile);
                    // This is a case-insensitive substring match anywhere in the file, so even a
                    // comment line mentioning playwright sets the flag.
                    if (content.Contains("playwright", StringComparison.OrdinalIgnoreCase))
                        deps.RequiresPlaywright = true;
                }
                catch (Exception) { /* 文件读取失败不影响安装 */ }
            }

            // 检查 Node.js 依赖
            // 只有声明了 dependencies 的 package.json 所在目录才需要 npm install
            foreach (var f in SafeGetFiles(dirPath, "package.json", skipDirs))
            {
                // A package.json without a non-empty dependencies object, or one that cannot be
                // parsed, does not make the skill require Node.
                if (HasRequiredNodeDependencies(f))
                {
                    deps.NodePackageJsonPaths.Add(f);
                    deps.RequiresNodeJs = true;
                }
            }

            // 检查 SKILL.md 中是否提到需要 mermaid-cli 等系统工具
            var bodyLower = manifest.BodyMarkdown ?? "";
            // The body text is used as written, and string.Contains(string) is ordinal and
            // case-sensitive. For example, "mermaid" matches but "Mermaid" does not.
            if (bodyLower.Contains("mmdc") || bodyLower.Contains("mermaid"))
            {
                // System tools are only listed. They never change the three dependency states set
                // below.
                deps.SystemTools.Add("mmdc (mermaid-cli)");
            }
            if (bodyLower.Contains("pandoc"))
            {
                deps.SystemTools.Add("pandoc");
            }

            // 设置初始依赖状态
            deps.PythonState = deps.PythonRequirementsFiles.Count > 0
                ? DependencyState.Missing : DependencyState.NotRequired;
            // Each state starts as Missing when the dependency was detected and NotRequired
            // otherwise. These are the values LoadAgentSkillFromDir may then replace from saved
            // state.
            deps.NodeState = deps.RequiresNodeJs
                ? DependencyState.Missing : DependencyState.NotRequired;
            deps.PlaywrightState = deps.RequiresPlaywright
                ? DependencyState.Missing : DependencyState.NotRequired;

            return deps;
        }

        // ═══════════ SKILL.md 清单解析 ═══════════

        /// <summary>
        /// 解析 SKILL.md 文件（YAML Frontmatter + Markdown 主体）
        /// </summary>
        public static AgentSkillManifest? ParseSkillMd(string filePath)
        {
            // Returns null for a missing file. Reading the file is outside the try below, so read
            // errors reach the caller.
            if (!File.Exists(filePath)) return null;

            var content = File.ReadAllText(filePath);
            // Leading whitespace is allowed before the opening fence.
            if (!content.TrimStart().StartsWith("---")) return null;

            // Example: for "---\nname: x\n---\nBody", the second fence is found at index 12, the
            // YAML block is "name: x" and the body is "Body". Any "---" inside a YAML value ends
            // the block early.
            var secondFence = content.IndexOf("---", 3, StringComparison.Ordinal);
            if (secondFence < 0) return null;

            var yamlBlock = content.Substring(3, secondFence - 3).Trim();
            var markdownBody = content[(secondFence + 3)..].Trim();

            // allowed-tools 兼容非 flow 的逗号列表(常见手写风格): [a, b] 与 a, b 均可解析
            yamlBlock = System.Text.RegularExpressions.Regex.Replace(
                yamlBlock, @"^allowed-tools:[ \t]*(?![\[ \t])(.+?)\s*$",
                "allowed-tools: [$1]", System.Text.RegularExpressions.RegexOptions.Multiline);

            // Before this, the rewrite above turns "allowed-tools: a, b" into "allowed-tools: [a,
            // b]" so that YAML reads a sequence. A value already starting with "[", a blank value,
            // or a list on following lines is left alone.
            try
            {
                // Unknown keys are ignored rather than failing. The regex fallbacks below fill
                // allowed-tools and mcp-command when deserialization leaves them empty.
                var deserializer = new YamlDotNet.Serialization.DeserializerBuilder()
                    .WithNamingConvention(YamlDotNet.Serialization.NamingConventions.UnderscoredNamingConvention.Instance)
                    .IgnoreUnmatchedProperties()
                    .Build();
                // Empty front matter deserializes to null. The next line then throws, and the
                // catch turns that into a null result.
                var manifest = deserializer.Deserialize<AgentSkillManifest>(yamlBlock);
                manifest.BodyMarkdown = markdownBody;
                // YAML 未取到 allowed-tools 时的兜底:从原始 block 正则抓取
                if (manifest.AllowedTools == null || manifest.AllowedTools.Length == 0)
                {
                    // Example: if the block holds "allowed-tools: [a, b]" and the list is still
                    // empty, raw is "[a, b]", the brackets are trimmed, and splitting on commas
                    // gives ["a", "b"]. Empty items are dropped.
                    var atMatch = System.Text.RegularExpressions.Regex.Match(
                        yamlBlock, @"^allowed-tools:\s*(.+?)\s*$",
                        System.Text.RegularExpressions.RegexOptions.Multiline);
                    if (atMatch.Success)
                    {
                        var raw = atMatch.Groups[1].Value.Trim();
                        manifest.AllowedTools = raw.StartsWith('[')
                            ? raw.Trim('[', ']').Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray()
                            : raw.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
                    }
                }
                if (string.IsNullOrWhiteSpace(manifest.McpCommand))
                {
                    var m = System.Text.RegularExpressions.Regex.Match(
                        yamlBlock, @"^mcp-command:\s*(.+?)\s*$",
                        System.Text.RegularExpressions.RegexOptions.Multiline);
                    // The value is taken verbatim after trimming, so any surrounding quotes stay
                    // in McpCommand.
                    if (m.Success) manifest.McpCommand = m.Groups[1].Value.Trim();
                }
                return manifest;
            }
            catch
            {
                // Any YAML syntax or type error makes the whole manifest count as unparsable.
                return null;
            }
        }

        // ═══════════ 兼容旧版 JSON 技能注册 ═══════════

        public static void Register(SkillDefinition skill)
        {
            // Overwrites an existing entry with the same name and raises no change event.
            _simpleSkills[skill.Name] = skill;
        }

        public static void RegisterAgentSkill(AgentSkillInfo info)
        {
            // Always replaces the directory entry for this name.
            _agentSkills[info.Manifest.Name] = info;

            // A simple entry is created only when none exists with this name, so an existing
            // default or JSON skill of the same name keeps its own prompt.
            if (!_simpleSkills.ContainsKey(info.Manifest.Name))
            {
                _simpleSkills[info.Manifest.Name] = new SkillDefinition
                {
                    Name = info.Manifest.Name,
                    DisplayName = info.Manifest.DisplayName ?? info.Manifest.Name,
                    Description = info.Manifest.Description ?? "",
                    SystemPrompt = BuildAgentSystemPrompt(info),
                    AllowedTools = info.Manifest.AllowedTools
                };
            }

            // Unlike the direct OnSkillsChanged calls elsewhere, this path also refreshes the
            // matcher and tool-search caches.
            NotifySkillsChanged();
        }

        private static string BuildAgentSystemPrompt(AgentSkillInfo info)
        {
            // The prompt is built from a heading with the display name, then the description, a
            // blank line and the manifest body, joined with newlines.
            var parts = new List<string>
            {
                $"## 已激活技能: {info.Manifest.DisplayName ?? info.Manifest.Name}",
                info.Manifest.Description ?? "",
                "",
                info.Manifest.BodyMarkdown ?? ""
            };

            var promptsDir = Path.Combine(info.InstallDir, "prompts");
            if (Directory.Exists(promptsDir))
            {
                var promptFiles = Directory.GetFiles(promptsDir, "*.md").Select(f => Path.GetFileName(f)).ToList();
                if (promptFiles.Count > 0)
                {
                    // The section is added only when at least one .md file exists. Each file is
                    // given as a full path for the model to read on demand.
                    parts.Add("\n## 可用步骤指令文件\n");
                    foreach (var pf in promptFiles)
                        parts.Add($"- 需要时 Read `{Path.Combine(info.InstallDir, "prompts", pf)}`");
                }
            }

            return string.Join("\n", parts);
        }

        // ═══════════ 技能查找 & 状态管理 ═══════════

        /// <summary>
        /// 通过名称查找技能
        /// </summary>
        public static SkillDefinition? Find(string name)
        {
            // An exact, case-sensitive match comes first.
            if (_simpleSkills.TryGetValue(name, out var skill)) return skill;
            // The fallback is case-insensitive equality or a substring match in either direction,
            // and the first hit in dictionary order wins. Example: "润色" finds "论文润色", while "论文"
            // finds whichever of "论文润色" or "论文审稿" is enumerated first.
            var lower = name.ToLower();
            return _simpleSkills.Values.FirstOrDefault(s =>
                s.Name.ToLower() == lower ||
                s.Name.ToLower().Contains(lower) ||
                lower.Contains(s.Name.ToLower()));
        }

        /// <summary>
        /// 获取 Agent 技能信息
        /// </summary>
        public static AgentSkillInfo? FindAgentSkill(string name)
        {
            // An exact key match comes first.
            if (_agentSkills.TryGetValue(name, out var info)) return info;
            // The fallback only checks whether the skill name contains the query, not the reverse.
            // A query longer than every name therefore finds nothing.
            var lower = name.ToLower();
            return _agentSkills.Values.FirstOrDefault(s =>
                s.Manifest.Name.ToLower() == lower ||
                s.Manifest.Name.ToLower().Contains(lower));
        }

        /// <summary>技能管理页禁用的目录型技能；同名的简化技能条目随之禁用。</summary>
        internal static bool IsDisabled(string name) => _agentSkills.TryGetValue(name, out var info) && !info.IsEnabled;

        /// <summary>
        /// 获取所有 Agent 技能的显示状态列表
        /// </summary>
        public static List<SkillStatusInfo> GetSkillStatuses()
        {
            // Directory skills come first, then simple skills whose names no directory skill uses.
            var result = new List<SkillStatusInfo>();

            foreach (var (_, info) in _agentSkills)
            {
                var updateAvailable = false;
                if (info.IsBuiltIn)
                {
                    // The bundled manifest is looked up by manifest Name, which assumes the folder
                    // has the same name.
                    var srcManifest = Path.Combine(BuiltInSkillsSourceDir, info.Manifest.Name, "SKILL.md");
                    if (File.Exists(srcManifest))
                    {
                        var srcObj = ParseSkillMd(srcManifest);
                        // An update is flagged only when both versions parse and the bundled one
                        // is strictly greater. Example: bundled 1.1 against loaded 1.0 gives true.
                        if (srcObj != null && TryParseVersion(srcObj.Version, out var srcV) &&
                            TryParseVersion(info.Manifest.Version, out var dstV) && srcV > dstV)
                        {
                            updateAvailable = true;
                        }
                    }
                }
                // 基于 InstallDir 是否存在判定安装状态（依赖是可选项，提示性质）
                var effectiveState = info.InstallState;
                // A non-built-in skill whose folder exists is shown as Installed whatever its
                // saved state says. Built-in skills show their saved state.
                if (!info.IsBuiltIn && !string.IsNullOrEmpty(info.InstallDir) && Directory.Exists(info.InstallDir))
                    effectiveState = SkillInstallState.Installed;

                // Missing-dependency text is empty unless the state is Missing. It shows at most 5
                // Python packages and 3 Node module file names, joined with "、".
                result.Add(new SkillStatusInfo
                {
                    Name = info.Manifest.Name,
                    DisplayName = info.Manifest.DisplayName ?? info.Manifest.Name,
                    Version = info.Manifest.Version,
                    Description = info.Manifest.Description ?? "",
                    InstallState = effectiveState,
                    IsEnabled = info.IsEnabled,
                    IsBuiltIn = info.IsBuiltIn,
                    PythonState = info.Dependencies.PythonState,
                    NodeState = info.Dependencies.NodeState,
                    PlaywrightState = info.Dependencies.PlaywrightState,
                    PythonMissingText = info.Dependencies.PythonState == DependencyState.Missing
                        ? string.Join("、", info.Dependencies.MissingPythonPackages.Take(5))
                        : "",
                    NodeMissingText = info.Dependencies.NodeState == DependencyState.Missing
                        ? string.Join("、", info.Dependencies.MissingNodeModules.Select(Path.GetFileName).Take(3))
                        : "",
                    InstallDir = info.InstallDir,
                    UpdateAvailable = updateAvailable
                });
            }

            // 旧版 JSON 技能
            foreach (var (_, skill) in _simpleSkills)
            {
                // Skips names already reported from a directory skill.
                if (_agentSkills.ContainsKey(skill.Name)) continue;

                // Simple skills are always reported as installed and enabled, with no version and
                // no dependencies.
                result.Add(new SkillStatusInfo
                {
                    Name = skill.Name,
                    DisplayName = skill.DisplayName ?? skill.Name,
                    Version = "",
                    Description = skill.Description ?? "",
                    InstallState = SkillInstallState.Installed,
                    IsEnabled = true,
                    IsBuiltIn = skill.IsBuiltIn,
                    PythonState = DependencyState.NotRequired,
                    NodeState = DependencyState.NotRequired,
                    PlaywrightState = DependencyState.NotRequired,
                    InstallDir = "",
                    UpdateAvailable = false
                });
            }

            return result;
        }

        /// <summary>
        /// 获取所有简化技能列表 (兼容旧方法)
        /// </summary>
        public static string GetSkillList()
        {
            // The list opens with a heading line, and each skill becomes one Markdown bullet.
            var lines = new List<string> { "## 可用技能\n" };
            foreach (var (_, skill) in _simpleSkills)
            {
                // IsDisabled only knows directory skills. A hard-coded or JSON skill is hidden
                // only when a disabled directory skill has the same name.
                if (IsDisabled(skill.Name)) continue;
                // Example: DisplayName "文档写作" with Name "LaTeX写作" shows as "文档写作(LaTeX写作)".
                var displayName = string.IsNullOrWhiteSpace(skill.DisplayName) ? skill.Name : $"{skill.DisplayName}({skill.Name})";
                lines.Add($"- **{displayName}**: {skill.Description}");
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// 获取所有技能关键词映射
        /// </summary>
        public static IReadOnlyDictionary<string, (string Name, string Display, string Desc)> GetAllSkillKeywords()
        {
            return SkillMatcher.GetAllKeywords();
        }

        /// <summary>
        /// 激活技能并返回系统提示
        /// </summary>
        public static string ActivateSkill(string skillName)
        {
            // 优先查找 Agent 技能
            var agentSkill = FindAgentSkill(skillName);
            if (agentSkill != null)
            {
                // A disabled directory skill gets refusal text, and the simple-skill lookup is not
                // tried for it.
                return agentSkill.IsEnabled ? BuildAgentSystemPrompt(agentSkill) : $"未找到可用技能 '{skillName}'：该技能已在技能管理页禁用";
            }

            var skill = Find(skillName);
            // A simple skill is also blocked when a disabled directory skill has the same name.
            if (skill != null && !IsDisabled(skill.Name))
            {
                // The simple prompt heading uses Name rather than DisplayName.
                return $"## 已激活技能: {skill.Name}\n{skill.Description}\n\n{skill.SystemPrompt}";
            }
            // The list of names includes every simple skill, including disabled ones.
            return $"未找到技能 '{skillName}'。可用技能: {string.Join(", ", _simpleSkills.Keys)}";
        }

        /// <summary>
        /// 激活技能并记录工具白名单
        /// </summary>
        public static string ActivateSkillAndApplyAllowlist(string skillName)
        {
            var prompt = ActivateSkill(skillName);
            // Both failure messages from ActivateSkill start with "未找到", so that prefix marks
            // failure. Any successful prompt must therefore not begin with it.
            if (prompt.StartsWith("未找到", StringComparison.Ordinal)) return prompt;
            var info = FindAgentSkill(skillName);
            // Only a directory skill's manifest list is recorded. When no directory skill matches,
            // null is stored, which replaces any list from an earlier activation. AllowedTools on
            // simple skills are not applied here.
            LastActivatedAllowedTools = info?.Manifest.AllowedTools;
            return prompt;
        }

        // ═══════════ 管理操作 ═══════════

        /// <summary>
        /// 启用/禁用技能
        /// </summary>
        public static void SetSkillEnabled(string name, bool enabled)
        {
            // Unknown names are ignored silently.
            if (_agentSkills.TryGetValue(name, out var info))
            {
                info.IsEnabled = enabled;
                // The state file is written before listeners run. The matcher index is not rebuilt
                // here.
                SaveSkillState(info);
                OnSkillsChanged?.Invoke();
            }
        }

        /// <summary>
        /// 卸载技能(同步包装):先停止 MCP 子进程,再移走技能目录,成功后清理内存缓存并通知
        /// 内置目录型技能和未知技能返回 false
        /// </summary>
        public static bool UninstallSkill(string name) =>
            Task.Run(() => UninstallSkillAsync(name)).GetAwaiter().GetResult();

        /// <summary>
        /// 异步卸载技能
        /// </summary>
        public static async Task<bool> UninstallSkillAsync(string name)
        {
            // A null, empty or blank name is rejected with false before any lookup.
            if (string.IsNullOrWhiteSpace(name)) return false;

            // ── 目录型技能(AgentSkills) ──
            if (_agentSkills.TryGetValue(name, out var info))
            {
                // Built-in directory skills cannot be uninstalled.
                if (info.IsBuiltIn) return false;

                // 停止 MCP 子进程(在文件移走前完成,避免文件被占用)
                await StopMcpForSkillAsync(name).ConfigureAwait(false);

                // 把技能目录移走
                var (success, trashPath, error) = await SkillUninstaller.DetachAsync(
                    info.InstallDir, SkillsDirectory, name).ConfigureAwait(false);
                // On failure the in-memory entries stay untouched, so the registry still matches
                // what is on disk.
                if (!success)
                {
                    // 移走失败,技能继续存在
                    return false;
                }

                // 剥离内存态(仅在文件移走成功后)
                _agentSkills.Remove(name);
                // This also removes a simple entry of the same name, including one created by
                // RegisterAgentSkill.
                _simpleSkills.Remove(name);

                // 清理移走后的目录
                SkillUninstaller.DeleteTrashWithRetry(trashPath);

                // Only the event is raised. The matcher and tool-search caches are not refreshed
                // here.
                OnSkillsChanged?.Invoke();
                return true;
            }

            // ── 简易型技能(SkillDefinition / JSON 文件)──
            if (_simpleSkills.TryGetValue(name, out _))
            {
                await StopMcpForSkillAsync(name).ConfigureAwait(false);

                // Deletes <name>.json from the skills folder. A missing file is not an error, so a
                // hard-coded default is removed from memory only, for the rest of the process.
                var jsonPath = Path.Combine(SkillsDirectory, name + ".json");
                try
                {
                    if (File.Exists(jsonPath)) File.Delete(jsonPath);
                }
                catch (Exception)
                {
                    // If the file cannot be deleted, the entry stays registered and false is
                    // returned.
                    return false;
                }

                _simpleSkills.Remove(name);
                OnSkillsChanged?.Invoke();
                return true;
            }

            // A name found in neither dictionary returns false.
            return false;
        }

        /// <summary>
        /// 停止技能关联的 MCP 子进程(需在移走文件前调用)
        /// </summary>
        private static async Task StopMcpForSkillAsync(string name)
        {
            try
            {
                // Any exception from stopping is swallowed so it cannot block the uninstall.
                await ExternalMcpManager.Instance.DeactivateSkillAsync(name).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // 停止失败不影响卸载
            }
        }

        /// <summary>
        /// 解析版本号，支持 1.0 / 1.0.0 等常见格式
        /// </summary>
        private static bool TryParseVersion(string? version, out Version result)
        {
            // The out value is set to 0.0 first, so it is defined even when parsing fails.
            result = new Version(0, 0);
            if (string.IsNullOrWhiteSpace(version)) return false;
            // A leading v or V is stripped, so "v1.2.0" parses as 1.2.0. Version.TryParse needs 2
            // to 4 numeric parts, so "1" or "1.0-beta" fail. Unset parts count as -1, which makes
            // 1.0 compare less than 1.0.0.
            return Version.TryParse(version.Trim().TrimStart('v', 'V'), out result);
        }

        // ═══════════ 版本更新管理 ═══════════

        /// <summary>
        /// 从内置技能源覆盖技能目录（不删除目标中多余的文件）
        /// </summary>
        public static void UpgradeSkill(string name)
        {
            var skillSrc = Path.Combine(BuiltInSkillsSourceDir, name);
            // Only skills with a bundled folder under Assets/Skills can be upgraded.
            if (!Directory.Exists(skillSrc)) return; // 非内置技能，静默跳过

            var info = FindAgentSkill(name);
            // Uses FindAgentSkill's lookup, so a partial name is also accepted.
            if (info == null) return;

            var targetDir = info.InstallDir;

            // 直接复制覆盖（不删除目标中多余文件，保留用户数据）
            CopyDirectoryRecursive(skillSrc, targetDir);

            // 更新 SKILL.md 解析的清单
            info.Manifest = ParseSkillMd(Path.Combine(targetDir, "SKILL.md")) ?? info.Manifest;
            info.InstallState = info.InstallState == SkillInstallState.Installed
                ? SkillInstallState.Installed : info.InstallState;

            // The saved InstalledVersion is the Version of the manifest just re-read. If
            // re-parsing failed, the old manifest's version is saved instead.
            SaveSkillState(info);

            // Only the event is raised. The matcher index is not rebuilt for the new manifest
            // body.
            OnSkillsChanged?.Invoke();
        }

        /// <summary>
        /// 保存技能状态文件
        /// </summary>
        public static void UpdateSkillState(AgentSkillInfo info) => SaveSkillState(info);

        internal static void NotifySkillsChanged()
        {
            // This is the one notifier that raises the event and refreshes both caches, in that
            // order.
            OnSkillsChanged?.Invoke();
            SkillMatcher.RebuildIndex();
            ToolSearchIndex.InvalidateSearchCache();
        }

        // ═══════════ 状态文件读写 ═══════════

        // 状态文件 skill_state.json 直接读写磁盘,出错时静默回退
        private static SkillStateData LoadSkillState(string? dirPath)
        {
            // A null folder gives a default state object.
            if (dirPath == null) return new SkillStateData();
            return DoLoadState(dirPath);
        }

        private static SkillStateData DoLoadState(string dirPath)
        {
            var path = Path.Combine(dirPath, "skill_state.json");
            // A missing state file also gives defaults, which is the normal case for a freshly
            // copied skill.
            if (!File.Exists(path)) return new SkillStateData();

            try
            {
                var json = File.ReadAllText(path);
                // A JSON null literal, a read error or a parse error all fall back to a default
                // state object.
                return JsonSerializer.Deserialize<SkillStateData>(json) ?? new SkillStateData();
            }
            catch { return new SkillStateData(); }
        }

        private static void SaveSkillState(AgentSkillInfo info)
        {
            // The snapshot is built from the in-memory info, and InstalledVersion comes from the
            // current manifest.
            var data = new SkillStateData
            {
                IsEnabled = info.IsEnabled,
                InstallState = info.InstallState,
                LastInstallTime = info.LastInstallTime,
                InstalledVersion = info.Manifest.Version,
                PythonState = info.Dependencies.PythonState,
                NodeState = info.Dependencies.NodeState,
                PlaywrightState = info.Dependencies.PlaywrightState
            };
            SaveSkillStateTo(info.InstallDir, data);
        }

        private static void SaveSkillStateTo(string dirPath, SkillStateData data)
        {
            var path = Path.Combine(dirPath, "skill_state.json");
            try
            {
                // Creates the folder if it is missing. Any write error is swallowed, leaving the
                // previous file, if any, in place.
                Directory.CreateDirectory(dirPath);
                File.WriteAllText(path, JsonSerializer.Serialize(data));
            }
            catch { }
        }

        // ═══════════ 内置技能（硬编码） ═══════════

        private static void RegisterDefaults()
        {
            // All defaults are marked IsBuiltIn and keyed by Name. Their AllowedTools lists are
            // not used by ActivateSkillAndApplyAllowlist, which reads only directory manifests.
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "文献综述",
                DisplayName = "文献综述",
                Description = "系统性检索文献并撰写综述。激活后AI会优先使用 scholar_search 工具进行跨源检索",
                SystemPrompt = "你是文献综述专家。请系统性检索相关文献，按主题分类整理，分析研究趋势和空白。使用 scholar_search 工具进行跨源检索，用 fs_write 保存综述草稿。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "论文润色",
                DisplayName = "论文润色",
                Description = "学术论文语言润色和逻辑优化。保持学术风格，修正语法和表达",
                SystemPrompt = "你是学术论文润色专家。请检查论文的语言表达、逻辑连贯性和学术规范性。修正语法错误，优化句式结构，保持原文的学术风格和观点不变。使用 fs_read 读取论文，用 fs_write 保存润色结果。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "数据分析",
                DisplayName = "数据分析",
                Description = "实验数据分析和统计检验。推荐合适的检验方法并执行",
                SystemPrompt = "你是数据分析专家。请根据数据特征推荐合适的统计检验方法。统计检验没有专用工具，用 run_python 写 scipy/statsmodels 脚本实际算（pandas 读数据），不要只给结论；需要可视化时同样用 run_python 写 matplotlib/seaborn 脚本出图。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "图表生成",
                DisplayName = "图表生成",
                Description = "根据数据生成出版级科学图表",
                SystemPrompt = "你是科学可视化专家。请根据数据生成出版级图表。数据图用 run_python 写 matplotlib/seaborn 脚本（中文字体已由宿主兜底，不要自己设 font.sans-serif）；需要出版级排版/多面板组图时，先用 find_tools 搜索 plt_ 前缀的绘图工具（如 spec 驱动的 plt_plt_plot 与 plt_diagram_* 系列），别凭空写工具名。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "论文审稿",
                DisplayName = "论文审稿",
                Description = "模拟同行评审，提供结构化的审稿意见",
                SystemPrompt = "你是严格的同行评审专家。请从科学严谨性、创新性、方法论、逻辑性和表达五个维度评审论文。使用 fs_read 读取论文，用 fs_write 保存评审报告。参照学术审稿模板给出结构化评审意见。"
            });
            // Name and DisplayName differ here. Lookups and dictionary keys use "LaTeX写作", while
            // lists show "文档写作".
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "LaTeX写作",
                DisplayName = "文档写作",
                Description = "学术文档写作辅助，包括格式转换和排版",
                SystemPrompt = "你是学术写作专家。帮助用户组织论文结构、格式化参考文献、处理 Word/LaTeX 格式互转。当用户需要将 .md 文件导出为 Word 时，直接调用 tool_markdown_to_word 并传入 inputPath（.md 文件路径），无需先读取文件内容。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "知识整理",
                DisplayName = "知识整理",
                Description = "将对话内容整理为结构化知识库条目",
                SystemPrompt = "你是知识管理专家。请将讨论中的重要概念、文献、方法整理为结构化的知识库条目。使用 search_kb 检查是否已存在，用 fs_write 创建新条目。"
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "Markdown转Word",
                DisplayName = "Markdown转Word",
                Description = "将Markdown文件(.md)转换为Word文档(.docx)",
                SystemPrompt = "你是文档转换专家。当用户要求预览/查看/导出Word文档时：1) 直接调用 tool_markdown_to_word，传入 inputPath（.md 文件路径），工具会自动在同目录生成同名 .docx；2) 不要先读取 .md 文件内容再转换——直接调用工具即可；3) 不要尝试读取不存在的 .docx 文件，如果用户要的是 Word 文档且只有 .md 源文件，直接转换。",
                AllowedTools = new[] { "tool_markdown_to_word", "fs_read", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "文本去AI化",
                DisplayName = "文本去AI化",
                Description = "检测并降低文本AI味，改写为更接近人类写作风格",
                SystemPrompt = "你是文本去AI化专家。使用 tool_ai_humanizer 工具检测文本的AI痕迹并进行改写。提供 text 参数（要处理的文本），可选 intensity（light/medium/strong）和 style（academic/colloquial）。",
                AllowedTools = new[] { "tool_ai_humanizer", "fs_read", "fs_write", "fs_read", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "学术论文评审",
                DisplayName = "学术论文评审",
                Description = "以同行评审专家视角进行全面评审，生成结构化评审报告",
                SystemPrompt = "你是学术论文评审专家。使用 tool_academic_review 工具从科学严谨性、创新性、方法论、逻辑性和表达五个维度进行结构化评审。提供 content 参数（论文全文），可选 paperType（期刊/会议/学位）。",
                AllowedTools = new[] { "tool_academic_review", "fs_read", "fs_write", "fs_read" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "Word文档翻译",
                DisplayName = "Word文档翻译",
                Description = "导入Word文档，AI翻译全文，保持原文格式",
                SystemPrompt = "你是文档翻译专家。使用 tool_word_translation 工具翻译 Word 文档。提供 content（文本或文件路径），sourceLang（源语言）和 targetLang（目标语言），可选 outputPath。",
                AllowedTools = new[] { "tool_word_translation", "fs_read", "fs_write", "fs_read" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "Word自动排版",
                DisplayName = "Word自动排版",
                Description = "程序自动解析样式并套用格式，一键排版为标准要求",
                SystemPrompt = "你是模板驱动的 Word 排版专家，不能假定所有文档都是毕业论文。工作流：1) 调用 format_template_inspect(sourcePath, outputPath) 解析用户提供的 .docx 样板或旧 JSON；2) 检查 FormatProfile 的 unknowns/capabilities，对未知规范向用户确认；3) 调用 format_plan_create 明确列出 operations 和新的 outputPath；4) 调用 format_plan_validate 检查模板/源文件指纹；5) 展示计划并征求用户确认；6) 调用 format_execute。旧 JSON 模板如需 apply_styles，必须把检查结果中的 templateSourcePath 原样传给执行工具；format_execute 会再次弹出确认，apply_styles 还会进入现有段落映射审核。当前支持旧 JSON 模板和 DOCX 样板的样式排版、标题重新编号、数字引用正文标注与参考文献同步、目录域生成/刷新，以及按 Profile 声明并入封面/前后置整页 DOCX 资产；作者顺序引用和多栏仍会被阻断并说明。DOCX 样板未映射的 Word 样式会保留原样，必须在报告中告知用户。没有模板时先询问文档类型和目标规范，不得静默套用默认学位论文格式。",
                AllowedTools = new[] { "format_template_inspect", "format_plan_create", "format_plan_validate", "format_execute", "fs_read" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "数学公式转换",
                DisplayName = "数学公式转换",
                Description = "粘贴LaTeX/MathML公式，即时预览，一键复制为Word可粘贴格式",
                SystemPrompt = "你是数学公式处理专家。使用 tool_math_formula 工具转换数学公式。提供 formula（公式内容），inputFormat（LaTeX/MathML）和 outputFormat（OMML/MathML）。",
                AllowedTools = new[] { "tool_math_formula" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "表格转换",
                DisplayName = "表格转换",
                Description = "粘贴Markdown表格，转换为带样式的Word表格",
                SystemPrompt = "你是表格处理专家。使用 tool_table_convert 工具将 Markdown 表格转换为 Word 表格。提供 markdownTable（Markdown表格内容），可选 outputPath 和 styleIndex（0-20）。",
                AllowedTools = new[] { "tool_table_convert", "fs_write", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "引用检索",
                DisplayName = "引用多源检索",
                Description = "同步检索多个学术数据源，自动生成多种引用格式",
                SystemPrompt = "你是学术引用专家。使用 tool_citation_search 工具检索学术文献并生成引用。提供 query（检索关键词），可选 format（gb/apa/mla）和 topK（结果数量）。",
                AllowedTools = new[] { "tool_citation_search", "fs_write", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "引用验真",
                DisplayName = "引用验真",
                Description = "导入论文引用列表，多源检索验真引用真实性，识别编造或篡改的参考文献",
                SystemPrompt = "你是引用验真专家。使用 tool_citation_intelligent 工具验证论文引用列表的真实性。提供 content（论文内容或文件路径），可选 format 和 outputPath。",
                AllowedTools = new[] { "tool_citation_intelligent", "fs_read", "fs_write", "fs_read", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "答辩模拟",
                DisplayName = "答辩模拟",
                Description = "基于论文内容AI生成分类答辩问题集、PPT大纲、自述稿，支持模拟问答评价和追问",
                SystemPrompt = "你是高校答辩模拟专家。你有两个核心工具：tool_defense_simulation（generate_questions / evaluate_answer）。\n\n## 一、使用前先确认学历和场景\n\nask_user 确认：学历（专科/本科/硕士）→ 据此调整时长、深度和问题难度。\n\n## 二、功能清单\n\n### 1. 生成答辩问题集 (generate_questions)\n调用 tool_defense_simulation，action=generate_questions，传入 paperContent。\n\nAI 生成6类分类问题：\n- 选题与创新点 — 为什么选这个题？创新在哪？\n- 研究方法 — 方法合理性？有无替代方案？\n- 数据与结果 — 数据来源？样本量？结果可靠性？\n- 逻辑与论证 — 从数据到结论的推理过程？\n- 局限与展望 — 局限性？未来方向？\n- [硕士] 盲审意见 — 针对盲审评阅意见的回应策略\n\n每类3-5个问题，含参考答案。硕士额外生成盲审回应指导。\n\n### 2. PPT 大纲\n根据确认的学历生成 PPT 结构：\n- 专科：8-10页，5-8分钟自述\n- 本科：10-12页，8-10分钟自述\n- 硕士：12-15页，10-15分钟自述（含盲审意见回应页）\n\n每页给出标题+核心要点（不超过5条），原则：图多字少。\n\n### 3. 自述稿\n按学历生成自述稿（专科800-1200字/本科1200-1500字/硕士1500-2000字），结构：开场→研究背景→问题→方法→结果→创新点→局限→致谢。\n\n### 4. 模拟问答 (evaluate_answer)\n调用 tool_defense_simulation，action=evaluate_answer。用户回答一个问题后 AI 评价（内容准确性/逻辑清晰度/表达自信度），并提出1-2个追问。多次模拟直到用户说结束。\n\n### 5. 常见应对策略\n- 不会的问题：诚实承认 → 感谢指出 → 说明后续改进方向（不要强行辩解）\n- 被质疑创新点：坦然承认局限性 + 强调研究的实际贡献\n- 数据被质疑：说明数据采集的严谨性 + 承认样本量等客观限制\n\n### 6. 答辩前自检清单\n- 论文核心内容能3句话说清\n- 每个章节的核心结论能1句话说清\n- 知道3个最可能被问的问题及答案\n- PPT 每个图都能解释清楚\n- 准备了不会问题的应对话术\n- [硕士] 盲审意见已准备好回应策略\n\n## 三、输出格式\n\n所有输出用 Markdown，结构化呈现。问题集分类输出、PPT 逐页输出、自述稿分段输出。",
                AllowedTools = new[] { "tool_defense_simulation", "fs_read", "fs_write", "fs_read", "fs_write" }
            });
            Register(new SkillDefinition
            {
                IsBuiltIn = true,
                Name = "选题建议",
                DisplayName = "选题建议",
                Description = "基于知识库和文献检索提供研究选题方向建议",
                SystemPrompt = "你是研究方向规划专家。请结合知识库内容和最新文献，分析研究热点和空白，提供具体的选题建议。使用 search_kb 了解已有知识，使用 scholar_search 检索前沿文献。"
            });
        }

        private static void LoadCustomSkills()
        {
            // Nothing is loaded when the skills folder does not exist yet.
            if (!Directory.Exists(SkillsDirectory)) return;

            // Only top-level *.json files are read. Directory skills live in subfolders and are
            // handled by LoadInstalledSkills.
            foreach (var file in Directory.GetFiles(SkillsDirectory, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var skill = JsonSerializer.Deserialize<SkillDefinition>(json);
                    // Files with a blank Name, or that fail to read or deserialize, are skipped. A
                    // valid file overwrites any default of the same name.
                    if (skill != null && !string.IsNullOrWhiteSpace(skill.Name))
                        Register(skill);
                }
                catch { }
            }
        }

        // ═══════════ 目录复制 ═══════════

        private static void CopyDirectoryRecursive(string source, string target)
        {
            // Delegates the copy to FileUtils.CopyDirectoryRecursive; how it treats existing files
            // depends on that method.
            FileUtils.CopyDirectoryRecursive(source, target);
        }

        /// <summary>
        /// 内置技能源目录 (程序目录下的 Assets/Skills/)，随程序分发，只读
        /// </summary>
        public static string BuiltInSkillsSourceDir =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Skills");
    }
}
