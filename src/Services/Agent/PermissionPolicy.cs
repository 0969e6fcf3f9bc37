/*
 * Decides whether an agent tool call may run by comparing the policy's CurrentLevel with a
 * required level that Resolve builds from a layered rule chain: caller overrides, per-action
 * rules, path-based rules, the tool catalog, the default registry, prefix rules and name
 * inference. Authorize and AuthorizeAsync first run a sandbox check and a content-risk scan, and
 * either can deny outright. A call is allowed when the level suffices and no risk flags were
 * raised; otherwise the decision goes to the caller's prompter. Path arguments are read from the
 * JSON input and classified by the zone they resolve into (workspace, knowledge base, app data,
 * temp directories), using root directories cached statically until InvalidatePathCache. Level
 * changes made through SetLevel or session elevation are written to a JSON settings file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 权限策略注册表：为每个工具声明所需的最低权限等级
    /// </summary>
    public class PermissionPolicy
    {
        /// <summary>
        /// Expression-bodied, so the path is looked up again on every access; SavePersistedLevel
        /// creates its directory before writing to it.
        /// </summary>
        private static string _settingsPath => DataDirConfig.GetPath("permission_level.json");
        /// <summary>
        /// Starts at WorkspaceWrite. Assigning the property directly does not persist anything,
        /// whereas SetLevel and session elevation in AuthorizeAsync also save the level through
        /// SavePersistedLevel.
        /// </summary>
        public PermissionLevel CurrentLevel { get; set; } = PermissionLevel.WorkspaceWrite;

        /// <summary>沙箱隔离根目录。非空时，写类工具的目标路径必须落在该目录内，否则直接拒绝。</summary>
        public string? SandboxRoot { get; set; }

        /// <summary>
        /// Resolved root directories shared by every instance. Each getter fills its field on first
        /// use with the root trimmed of its trailing separator. If resolution throws, the field is
        /// set to an empty string, so the lookup is not retried until InvalidatePathCache clears
        /// it.
        /// </summary>
        private static string? _cachedWsRoot;
        private static string? _cachedKbRoot;
        private static string? _cachedSandboxRoot;
        private static string? _cachedTmpRoot;
        private static string? _cachedSysTmpRoot;
        private static string? _cachedWindowsRoot;

        /// <summary>
        /// Views onto PermissionRuleCatalog: exact per-tool levels, the tools for which session
        /// elevation is never offered, and ordered prefix rules in which the first matching prefix
        /// wins.
        /// </summary>
        private static IReadOnlyDictionary<string, PermissionLevel> DefaultToolPermissions => PermissionRuleCatalog.ToolLevels;
        private static IReadOnlySet<string> NoSessionElevationTools => PermissionRuleCatalog.NoSessionElevationTools;
        private static IReadOnlyList<(string Prefix, PermissionLevel Level)> DefaultPrefixPermissions => PermissionRuleCatalog.Prefixes;

        /// <summary>
        /// Plot tools are recognised by the plt_ prefix, ignoring case. The sandbox check treats
        /// every one of them as a writer of output_path or outputPath, even though their names are
        /// not listed in SandboxWriteTools.
        /// </summary>
        private static bool IsPlotTool(string name)
            => name.StartsWith("plt_", StringComparison.OrdinalIgnoreCase);

        /// <summary>持久化已保存的权限等级。</summary>
        internal static void SavePersistedLevel(PermissionLevel level)
        {
            // Every failure is swallowed: directory creation, serialization or the file write. A
            // level change therefore still takes effect in memory even when it cannot be saved.
            try
            {
                var dir = Path.GetDirectoryName(_settingsPath);
                if (dir != null) Directory.CreateDirectory(dir);
                // The file records the numeric enum value alongside a display name and the local
                // time of the save.
                var data = new
                {
                    level = (int)level,
                    name = PermissionDisplayMeta.GetName(level),
                    updatedAt = DateTime.Now
                };
                var json = JsonSerializer.Serialize(data);
                File.WriteAllText(_settingsPath, json);
            }
            catch { }
        }

        // 工具权限注册：每个工具声明所需的最低权限等级
        private readonly Dictionary<string, PermissionLevel> _toolRequirements = new();

        /// <summary>
        /// The parameterless constructor keeps the WorkspaceWrite default. Neither constructor
        /// reads the persisted level file.
        /// </summary>
        public PermissionPolicy() { }
        public PermissionPolicy(PermissionLevel level) => CurrentLevel = level;

        /// <summary>注册工具的权限需求</summary>
        public PermissionPolicy WithTool(string toolName, PermissionLevel required)
        {
            // Overrides are keyed by the raw, unnormalized tool name and are checked before every
            // other rule in Resolve. Registering the same name again replaces the earlier level.
            _toolRequirements[toolName] = required;
            return this;
        }

        /// <summary>注册工具族的权限需求（前缀匹配）</summary>
        public PermissionPolicy WithToolPattern(string pattern, PermissionLevel required)
        {
            // Patterns share the dictionary with exact names. Only keys ending in * act as
            // prefixes in Resolve: the stars are trimmed and the remaining stem is matched
            // case-sensitively against the raw name, so "fs_*" covers fs_write. A pattern without
            // a trailing star behaves like an exact name.
            _toolRequirements[pattern] = required;
            return this;
        }

        /// <summary>动态切换权限等级</summary>
        public void SetLevel(PermissionLevel level)
        {
            // Returning early when the level is unchanged avoids rewriting the settings file.
            if (CurrentLevel == level)
                return;
            CurrentLevel = level;
            SavePersistedLevel(level);
        }

        /// <summary>
        /// 检查工具调用是否允许执行（无交互：需审批时直接拒绝）。
        /// </summary>
        public PermissionOutcome Authorize(string toolName, string input)
            => Authorize(toolName, input, null);

        /// <summary>
        /// 检查工具调用是否允许执行；当前等级不足或存在内容风险时，交由 <paramref name="prompter"/> 让用户确认。
        /// 返回 <see cref="PermissionOutcome"/>：<c>Allow</c>=放行；<c>Deny</c>=拒绝（无 prompter 时同样拒绝）。
        /// </summary>
        public PermissionOutcome Authorize(string toolName, string input, Func<PermissionRequest, bool>? prompter, PermissionDecisionDetail? detail = null)
        {
            // Resolve runs first so that every journal entry, including sandbox and content-risk
            // denials, records the required level next to the current one.
            var resolution = Resolve(toolName, input);
            var requiredLevel = resolution.Required;
            // The sandbox check comes before any level comparison. A target outside the sandbox is
            // denied even at the highest level, and the prompter is never asked about it.
            if (TryGetSandboxViolation(NormalizeToolName(toolName), input, out var sandboxTarget))
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "sandbox", sandboxTarget);
                return DenyBlocked(detail, "沙箱隔离只允许写入 " + SandboxRoot + "，本次目标越界：" + sandboxTarget);
            }
            // A blocked risk result ends the call here without a prompt. A risk that only carries
            // flags falls through and forces a prompt even when the level suffices.
            var risk = AssessContentRisk(toolName, input);
            if (risk != null && risk.Blocked)
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "content_risk", risk.BlockReason);
                return DenyBlocked(detail, risk.BlockReason!);
            }

            // There are two reasons to ask the user: the level is short, or the scanner raised
            // flags. When CurrentLevel is below the resolved level, levelShort is true and the
            // call needs the prompter even with no risk flags.
            var levelShort = CurrentLevel < requiredLevel;
            if (!levelShort && !HasRiskFlags(risk))
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "allow", "level_ok", null);
                if (detail != null) detail.GrantedBy = "level_ok";
                return PermissionOutcome.Allow;
            }

            // In this synchronous path the prompter's answer is a plain yes or no. Approval counts
            // only for this single call, and CurrentLevel never changes here.
            if (prompter != null)
            {
                bool ok = prompter(BuildRequest(toolName, input, resolution, risk, levelShort));
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, ok ? "allow_once" : "deny", "prompt", null);
                if (ok && detail != null) detail.GrantedBy = "allow_once";
                return ok ? PermissionOutcome.Allow : PermissionOutcome.Deny;
            }
            // Without a prompter, any call that needs approval is denied. The two-argument
            // Authorize overload passes no prompter, so it always ends here in that case.
            ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "no_prompter", null);
            return PermissionOutcome.Deny;
        }

        /// <summary>
        /// 异步版授权：当触发需审批时弹出权限确认框并等待用户选择，不冻结 UI 线程。
        /// </summary>
        public async Task<PermissionOutcome> AuthorizeAsync(
            string toolName,
            string input,
            Func<PermissionRequest, Task<PermissionElevationChoice>>? prompter,
            PermissionDecisionDetail? detail = null)
        {
            // Same checks in the same order as the synchronous Authorize, so a change to one path
            // usually needs the same change in the other. Only the prompt step differs: here the
            // user can also raise the session level, and the UI is awaited instead of blocked.
            var resolution = Resolve(toolName, input);
            var requiredLevel = resolution.Required;
            if (TryGetSandboxViolation(NormalizeToolName(toolName), input, out var sandboxTarget))
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "sandbox", sandboxTarget);
                return DenyBlocked(detail, "沙箱隔离只允许写入 " + SandboxRoot + "，本次目标越界：" + sandboxTarget);
            }
            var risk = AssessContentRisk(toolName, input);
            if (risk != null && risk.Blocked)
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "content_risk", risk.BlockReason);
                return DenyBlocked(detail, risk.BlockReason!);
            }

            var levelShort = CurrentLevel < requiredLevel;
            // With no flags and a sufficient level, the prompter is not awaited at all.
            if (!levelShort && !HasRiskFlags(risk))
            {
                ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "allow", "level_ok", null);
                if (detail != null) detail.GrantedBy = "level_ok";
                return PermissionOutcome.Allow;
            }

            if (prompter != null)
            {
                var request = BuildRequest(toolName, input, resolution, risk, levelShort);
                var choice = await prompter(request);
                // An ElevateSession answer is downgraded to a one-time allow when the request did
                // not offer elevation. That happens when the prompt came from risk flags rather
                // than a short level, or when the tool is in the catalog's no-session-elevation
                // set. This keeps a prompt that never offered elevation from changing
                // CurrentLevel.
                if (choice == PermissionElevationChoice.ElevateSession && !request.AllowSessionElevation)
                {
                    ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "allow_once", "no_session_elevation", null);
                    if (detail != null) detail.GrantedBy = "allow_once";
                    return PermissionOutcome.Allow;
                }
                switch (choice)
                {
                    case PermissionElevationChoice.AllowOnce:
                        ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "allow_once", "prompt", null);
                        if (detail != null) detail.GrantedBy = "allow_once";
                        return PermissionOutcome.Allow;

                    // Reached only when levelShort was true, so requiredLevel is above
                    // CurrentLevel and this step raises it. The new level is persisted and applies
                    // to every later call on this policy. The journal entry logs the level held
                    // before the raise.
                    case PermissionElevationChoice.ElevateSession:
                        var oldLevel = CurrentLevel;
                        CurrentLevel = requiredLevel;
                        SavePersistedLevel(requiredLevel);
                        ToolCallJournal.Permission(toolName, requiredLevel, oldLevel, "elevate_session", "prompt", null);
                        if (detail != null) detail.GrantedBy = "elevate_session";
                        return PermissionOutcome.Allow;

                    // Any other choice, including values not named above, is treated as a denial.
                    default:
                        ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "prompt", null);
                        return PermissionOutcome.Deny;
                }
            }
            ToolCallJournal.Permission(toolName, requiredLevel, CurrentLevel, "deny", "no_prompter", null);
            return PermissionOutcome.Deny;
        }

        /// <summary>
        /// Only tools with a registered assessor are scanned, looked up case-insensitively by
        /// normalized name. The table shown maps only run_python to the Python script scanner.
        /// </summary>
        private static ToolContentRisk? AssessContentRisk(string toolName, string input)
        {
            var name = NormalizeToolName(toolName);
            if (!ContentRiskAssessors.TryGetValue(name, out var assess))
                return null;
            // A scanner that throws yields null. That counts as no risk: the call is neither
            // blocked nor flagged and is judged on level alone.
            try { return assess(input); } catch { return null; }
        }

        private static bool HasRiskFlags(ToolContentRisk? risk)
            => risk != null && risk.Flags.Count > 0;

        /// <summary>
        /// RiskDrivenPrompt marks prompts raised only by risk flags. AllowSessionElevation is true
        /// only when the level is short and the tool may be elevated, and AuthorizeAsync relies on
        /// this flag when it interprets the answer. Risks is never null for the prompter.
        /// </summary>
        private PermissionRequest BuildRequest(
            string toolName,
            string input,
            PermissionResolution resolution,
            ToolContentRisk? risk,
            bool levelShort)
            => new()
            {
                ToolName = toolName,
                Input = input,
                RequiredLevel = resolution.Required,
                CurrentLevel = CurrentLevel,
                Risks = risk?.Flags ?? new List<string>(),
                RiskDrivenPrompt = !levelShort,
                AllowSessionElevation = levelShort && OffersSessionElevation(toolName),
                RuleId = resolution.RuleId,
                RuleSource = resolution.RuleSource,
                RuleReason = resolution.Reason,
            };

        /// <summary>
        /// Records the reason in the optional detail object so the caller can show why the call was
        /// refused. GrantedBy stays unset for these denials.
        /// </summary>
        private static PermissionOutcome DenyBlocked(PermissionDecisionDetail? detail, string reason)
        {
            if (detail != null) detail.BlockReason = reason;
            return PermissionOutcome.Deny;
        }

        // ── 默认工具-权限映射表 ──

        /// <summary>缺省口径：默认登记 → 前缀规则 → 按工具名推断。</summary>
        public static PermissionLevel GetDefaultToolLevel(string toolName)
        {
            // Unlike Resolve, this static lookup ignores instance overrides, the action and path
            // rules and the tool catalog. Its answer can therefore differ from what Authorize
            // enforces for the same tool.
            var normalized = NormalizeToolName(toolName);
            if (DefaultToolPermissions.TryGetValue(normalized, out var level))
                return level;
            foreach (var (prefix, prefixLevel) in DefaultPrefixPermissions)
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return prefixLevel;
            }
            return InferLevel(normalized);
        }

        /// <summary>未登记工具的兜底推断（保守）：执行类需系统级，写类需工作区写，其余只读</summary>
        public static PermissionLevel InferLevel(string toolName)
        {
            // Matching is by substring on the lowercased normalized name, so it is broad: a name
            // such as address_lookup contains add and is treated as WorkspaceWrite. Execution-type
            // names are checked first, so run_generate_plot resolves to SystemAccess rather than
            // WorkspaceWrite.
            var n = NormalizeToolName(toolName).ToLowerInvariant();
            // 高危执行类
            if (n.StartsWith("mcp") || n.StartsWith("run_") || n.StartsWith("schedule_")
                || n == "agent" || n == "agent_parallel")
                return PermissionLevel.SystemAccess;
            // 含写/改/建/删/转换语义 → 工作区写
            if (n.Contains("write") || n.Contains("edit") || n.Contains("delete") || n.Contains("create")
                || n.Contains("convert") || n.Contains("format") || n.Contains("export")
                || n.Contains("import") || n.Contains("insert") || n.Contains("replace")
                || n.Contains("merge") || n.Contains("move") || n.Contains("copy") || n.Contains("mkdir")
                || n.Contains("compile") || n.Contains("install") || n.Contains("uninstall")
                || n.Contains("reload") || n.Contains("start") || n.Contains("add")
                || n.Contains("remove") || n.Contains("update") || n.Contains("restore")
                || n.Contains("translate") || n.Contains("generate") || n.Contains("humanize")
                || n.Contains("review") || n.Contains("check") || n.Contains("fix")
                || n.Contains("render") || n.Contains("plot") || n.Contains("save")
                || n.Contains("upload") || n.Contains("download") || n.Contains("apply")
                || n.Contains("style") || n.Contains("numbering"))
                return PermissionLevel.WorkspaceWrite;
            // A name with no matching fragment, such as paper_search, needs only ReadOnly.
            return PermissionLevel.ReadOnly;
        }

        /// <summary>
        /// All lookups compare against this normalized form, including registry keys, prefix rules,
        /// risk assessors and sandbox tool names. The instance overrides in Resolve are the
        /// exception: they use the raw name.
        /// </summary>
        private static string NormalizeToolName(string toolName)
            => PermissionRuleCatalog.NormalizeToolName(toolName);

        /// <summary>
        /// True unless the normalized name is listed in the catalog's no-session-elevation set.
        /// </summary>
        private static bool OffersSessionElevation(string toolName)
            => !NoSessionElevationTools.Contains(NormalizeToolName(toolName));

        /// <summary>
        /// 解析工具调用所需权限：调用方覆盖 → 按 action → 按入参路径 → 工具目录 → 默认登记 → 前缀 → 推断。
        /// </summary>
        public PermissionResolution Resolve(string toolName, string? input = null)
        {
            // The elevation and scan flags are computed once here. The local Make helper copies
            // them into every resolution, whichever rule decides the level.
            var normalized = NormalizeToolName(toolName);
            var allowsElevation = OffersSessionElevation(toolName);
            // RequiresScan mirrors whether a content-risk assessor is registered for this tool.
            var requiresScan = ContentRiskAssessors.ContainsKey(normalized);

            PermissionResolution Make(PermissionLevel level, string id, PermissionRuleSource source, string reason)
                => new(toolName, level, id, PermissionRuleCatalog.SourceToken(source), reason, allowsElevation, requiresScan);

            // Exact overrides use the raw name with the dictionary's default case-sensitive
            // comparer. CreateDefault registers agent and format_convert here, so under that
            // policy format_convert resolves to SystemAccess before its action rule is ever
            // consulted.
            if (_toolRequirements.TryGetValue(toolName, out var exact))
                return Make(exact, "instance:exact:" + toolName, PermissionRuleSource.Instance, "调用方覆盖");

            // The loop stops at the first star-suffixed key whose stem prefixes the name. With
            // overlapping patterns, the winner depends on dictionary enumeration order.
            foreach (var (pattern, patternLevel) in _toolRequirements)
            {
                if (pattern.EndsWith("*") && toolName.StartsWith(pattern.TrimEnd('*')))
                    return Make(patternLevel, "instance:prefix:" + pattern, PermissionRuleSource.Instance, "调用方覆盖");
            }

            // Multi-purpose tools are judged by their action and path arguments before the static
            // tables. A known tool such as kb_item thus gets a level that tracks what this
            // particular call does.
            if (TryGetActionLevel(normalized, input, out var actionLevel, out var actionReason))
                return Make(actionLevel, "action:" + normalized, PermissionRuleSource.Action, actionReason);

            // File-system and document tools get a level from the zone their path arguments fall
            // in. docx_to_md also appears in the action rule, which returns first.
            var dynamicLevel = TryGetDynamicLevel(normalized, input);
            if (dynamicLevel.HasValue)
                return Make(dynamicLevel.Value, "dynamic:" + normalized, PermissionRuleSource.DynamicPath, "按入参路径判定工作区内外");

            // Catalog specs take precedence over the default registry and the prefix table.
            var spec = ToolCatalog.Instance.Resolve(normalized);
            if (spec != null)
                return Make(spec.MinPermission, "catalog:" + normalized, PermissionRuleSource.Catalog, "工具目录声明");

            if (DefaultToolPermissions.TryGetValue(normalized, out var defaultLevel))
                return Make(defaultLevel, "exact:" + normalized, PermissionRuleSource.Exact, "工具默认登记");

            foreach (var (prefix, prefixLevel) in DefaultPrefixPermissions)
            {
                if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return Make(prefixLevel, "prefix:" + prefix, PermissionRuleSource.Prefix, "匹配前缀规则");
            }

            // Inference is the last resort and always produces a level, so Resolve always returns
            // a resolution.
            return Make(InferLevel(normalized), "inference:" + normalized, PermissionRuleSource.Inference, "未登记，按工具名推断");
        }

        /// <summary>
        /// Wrapper that keeps the level and drops the rule metadata.
        /// </summary>
        private PermissionLevel GetRequiredLevel(string toolName, string? input = null)
            => Resolve(toolName, input).Required;

        /// <summary>按 action / 读写路径参数判定多用途工具的权限等级。</summary>
        private static bool TryGetActionLevel(string normalized, string? input, out PermissionLevel level, out string reason)
        {
            // Defaults are assigned first because the out parameters must be set on every branch,
            // including the default branch, whose false result makes Resolve move on.
            level = PermissionLevel.ReadOnly;
            reason = "";
            var action = ReadAction(input);
            switch (normalized)
            {
                // An empty action, list or get only reads; any other action writes entries and
                // needs KnowledgeWrite. For import, the source file is also classified as a read,
                // so a filepath outside every managed zone raises the level to SystemAccess.
                case "kb_item":
                {
                    var readOnly = action is "" or "list" or "get";
                    level = readOnly ? PermissionLevel.ReadOnly : PermissionLevel.KnowledgeWrite;
                    if (action == "import")
                        level = MaxLevel(level, EvaluatePaths(input, new[] { "filepath", "path" }, false, PermissionLevel.ReadOnly));
                    reason = "kb_item action=" + action + "（条目写/删需要知识库写权限）";
                    return true;
                }
                // Generate and extract only produce text. Any other action writes a Word document:
                // both the filepath/path keys and the shared write keys are classified as writes,
                // and with none present the WorkspaceWrite floor applies.
                case "formula":
                {
                    if (action is "generate" or "extract" or "")
                    {
                        level = PermissionLevel.ReadOnly;
                        reason = "formula action=" + action + "（只生成/提取，不落盘）";
                        return true;
                    }
                    // Both evaluations use the WorkspaceWrite floor, so the result is never below
                    // it for writing actions.
                    level = EvaluatePaths(input, new[] { "filepath", "path" }, true, PermissionLevel.WorkspaceWrite);
                    level = MaxLevel(level, EvaluatePaths(input, WritePathKeys, true, PermissionLevel.WorkspaceWrite));
                    reason = "formula action=" + action + "（写 Word 文档）";
                    return true;
                }
                // Search and verify read their input paths and may also read a file named directly
                // in content or text. Other actions additionally write formatted output.
                case "cite":
                {
                    if (action is "" or "search" or "verify")
                    {
                        level = MaxLevel(
                            EvaluatePaths(input, ReadPathKeys, false, PermissionLevel.ReadOnly),
                            EvaluateContentPath(input, PermissionLevel.ReadOnly));
                        reason = "cite action=" + action + "（只检索/核对）";
                        return true;
                    }
                    level = MaxLevel(
                        EvaluatePaths(input, ReadPathKeys, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, WritePathKeys, true, PermissionLevel.WorkspaceWrite));
                    reason = "cite action=" + action + "（生成格式化文档）";
                    return true;
                }
                // Source paths count as reads and output paths as writes. Content or text that
                // holds a file path adds one more read.
                case "word_translation":
                    level = MaxLevel(
                        EvaluatePaths(input, ReadPathKeys, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, WritePathKeys, true, PermissionLevel.WorkspaceWrite));
                    level = MaxLevel(level, EvaluateContentPath(input, PermissionLevel.ReadOnly));
                    reason = "word_translation 会生成译文文档";
                    return true;
                // The action value appears only in the reason text; the level depends on the paths
                // alone.
                case "doc_convert":
                    level = MaxLevel(
                        EvaluatePaths(input, new[] { "inputPath", "input", "path" }, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, WritePathKeys, true, PermissionLevel.WorkspaceWrite));
                    reason = "doc_convert target=" + action + "（读入源文件并写产物）";
                    return true;
                // Each converter reads one input and writes one product under its own key
                // spellings, so the keys are listed per tool instead of using the shared key
                // arrays.
                case "docx_to_md":
                    level = MaxLevel(
                        EvaluatePaths(input, new[] { "input", "filepath", "inputPath", "path" }, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, new[] { "output", "outputPath", "output_path" }, true, PermissionLevel.WorkspaceWrite));
                    reason = "docx_to_md 会写 Markdown 产物";
                    return true;
                case "format_convert":
                    level = MaxLevel(
                        EvaluatePaths(input, new[] { "input", "inputPath", "path" }, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, new[] { "output_dir", "outputPath", "output" }, true, PermissionLevel.WorkspaceWrite));
                    reason = "format_convert 会写转换产物";
                    return true;
                case "markdown_to_word":
                    level = MaxLevel(
                        EvaluatePaths(input, new[] { "inputPath", "input" }, false, PermissionLevel.ReadOnly),
                        EvaluatePaths(input, new[] { "outputPath", "output_path" }, true, PermissionLevel.WorkspaceWrite));
                    reason = "markdown_to_word 会写 Word 产物";
                    return true;
                // Analysis is chosen either explicitly or by an empty action together with an
                // image_path. Everything else generates an image, with the WorkspaceWrite floor
                // when no output path is given.
                case "image":
                {
                    var hasImagePath = HasString(input, "image_path");
                    if (action == "analyze" || (action == "" && hasImagePath))
                    {
                        level = EvaluatePaths(input, new[] { "image_path", "path" }, false, PermissionLevel.ReadOnly);
                        reason = "image analyze 只读取图片";
                        return true;
                    }
                    level = EvaluatePaths(input, new[] { "output_path", "outputPath" }, true, PermissionLevel.WorkspaceWrite);
                    reason = "image action=" + action + "（生成图片）";
                    return true;
                }
                // Review and shapes are read-only only when no output path is given. With an
                // output, or with any other action, both the diagram file and the output are
                // classified as writes.
                case "diagram":
                {
                    var hasOutput = HasString(input, "output_path") || HasString(input, "outputPath");
                    var readOnly = action is "review" or "shapes";
                    if (readOnly && !hasOutput)
                    {
                        level = PermissionLevel.ReadOnly;
                        reason = "diagram action=" + action + "（只读）";
                        return true;
                    }
                    level = MaxLevel(
                        EvaluatePaths(input, new[] { "file_path", "filepath", "path" }, true, PermissionLevel.WorkspaceWrite),
                        EvaluatePaths(input, new[] { "output_path", "outputPath" }, true, PermissionLevel.WorkspaceWrite));
                    reason = "diagram action=" + action + "（写图表文件）";
                    return true;
                }
                case "edit_diagram":
                    level = EvaluatePaths(input, new[] { "file_path", "filepath", "path" }, true, PermissionLevel.WorkspaceWrite);
                    reason = "edit_diagram 会改写图表文件";
                    return true;
                // Even without save_to, the WorkspaceWrite floor is returned.
                case "synthesize":
                    level = EvaluatePaths(input, new[] { "save_to" }, true, PermissionLevel.WorkspaceWrite);
                    reason = "synthesize save_to 会写文件";
                    return true;
                case "notebook_edit":
                    level = EvaluatePaths(input, new[] { "notebook_path" }, true, PermissionLevel.WorkspaceWrite);
                    reason = "notebook_edit 会改写 notebook";
                    return true;
                // Always at least KnowledgeWrite because the file goes into the knowledge base;
                // the source path is judged as a read.
                case "kb_import_file":
                    level = MaxLevel(PermissionLevel.KnowledgeWrite,
                        EvaluatePaths(input, new[] { "filepath", "path" }, false, PermissionLevel.ReadOnly));
                    reason = "kb_import_file 会读源文件并写入知识库";
                    return true;
                // Tools not listed return false, so Resolve falls through to the path-based rule.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Trimmed and lowercased, so " List " matches list. A missing action becomes the empty
        /// string, which several cases treat as the default read action.
        /// </summary>
        private static string ReadAction(string? input)
            => (ExtractString(input, "action") ?? "").Trim().ToLowerInvariant();

        private static bool HasString(string? input, string key)
            => !string.IsNullOrWhiteSpace(ExtractString(input, key));

        /// <summary>读取顶层字符串参数；顶层没有时再查字符串形式的 arguments。</summary>
        private static string? ExtractString(string? input, string key)
        {
            // Tool input may wrap its parameters in a JSON string field named arguments. The top
            // level wins, and the nested string is checked only when the key is absent there or
            // not a string. Only string values are returned, so a numeric or boolean value reads
            // as absent, and malformed JSON at either level gives null.
            if (string.IsNullOrWhiteSpace(input)) return null;
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return null;
                if (root.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString();
                if (root.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(args.GetString()))
                {
                    using var inner = JsonDocument.Parse(args.GetString()!);
                    if (inner.RootElement.ValueKind == JsonValueKind.Object
                        && inner.RootElement.TryGetProperty(key, out var nested)
                        && nested.ValueKind == JsonValueKind.String)
                        return nested.GetString();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects every non-blank string under any of the keys: top-level values first, then
        /// those from the nested arguments string. Duplicates are kept; callers take the maximum
        /// level, so repeats do not change the result.
        /// </summary>
        private static List<string> ExtractPathValues(string? input, string[] keys)
        {
            var values = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return values;
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return values;
                foreach (var key in keys)
                {
                    if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(v.GetString()))
                        values.Add(v.GetString()!);
                }
                // If the nested string fails to parse, the catch below keeps the top-level values
                // already collected.
                if (root.TryGetProperty("arguments", out var args) && args.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(args.GetString()))
                {
                    using var inner = JsonDocument.Parse(args.GetString()!);
                    if (inner.RootElement.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var key in keys)
                        {
                            if (inner.RootElement.TryGetProperty(key, out var n) && n.ValueKind == JsonValueKind.String
                                && !string.IsNullOrWhiteSpace(n.GetString()))
                                values.Add(n.GetString()!);
                        }
                    }
                }
            }
            catch { }
            return values;
        }

        /// <summary>
        /// Starts at the floor and only raises it; with none of the keys present, the floor is
        /// returned. Path keys are read from the top level and from a nested arguments
        /// string.
        /// </summary>
        private static PermissionLevel EvaluatePaths(string? input, string[] keys, bool write, PermissionLevel floor)
        {
            // For a write with a WorkspaceWrite floor and an outputPath in the knowledge base,
            // ResolvePathPermission gives KnowledgeWrite, and the result is whichever of the two
            // levels is higher.
            var level = floor;
            foreach (var path in ExtractPathValues(input, keys))
                level = MaxLevel(level, ResolvePathPermission(path, write, false));
            return level;
        }

        /// <summary>content/text 本身是一个文件路径时，按读取该路径判定。</summary>
        private static PermissionLevel EvaluateContentPath(string? input, PermissionLevel floor)
        {
            // content is preferred over text. A value longer than 1024 characters is assumed to be
            // prose and is skipped without touching the file system.
            var content = ExtractString(input, "content") ?? ExtractString(input, "text");
            if (string.IsNullOrWhiteSpace(content) || content.Length > 1024)
                return floor;
            try
            {
                // A relative value counts as a path only if such a file exists relative to the
                // process's current directory. A rooted value is classified even if nothing exists
                // there, and the classification then resolves relative values against the
                // workspace.
                if (!Path.IsPathRooted(content) && !File.Exists(content))
                    return floor;
                return MaxLevel(floor, ResolvePathPermission(content, false, false));
            }
            catch
            {
                return floor;
            }
        }

        /// <summary>
        /// Returns the higher of the two levels by enum order; equal inputs return that level.
        /// </summary>
        private static PermissionLevel MaxLevel(PermissionLevel a, PermissionLevel b)
            => a <= b ? b : a;

        /// <summary>按入参路径判定文件/文档类工具的权限；不适用时返回 null。</summary>
        private static PermissionLevel? TryGetDynamicLevel(string normalized, string? input)
        {
            // Listing and reading tools are classified as reads. fs_delete uses the stricter
            // delete scale, and the remaining fs tools are writes.
            if (normalized is "fs_read" or "fs_glob" or "fs_grep" or "fs_ls")
                return GetFsRequiredLevel(input, false, false);
            if (normalized == "fs_delete")
                return GetFsRequiredLevel(input, false, true);
            if (normalized is "fs_write" or "fs_mkdir" or "fs_merge" or "fs_mv" or "fs_cp"
                or "fs_mv_batch" or "fs_versions" or "fs_edit" or "fs_section")
                return GetFsRequiredLevel(input, true, false);
            // Only the listed inspection operations count as reads. Any other operation, including
            // a missing one, is a write, and matching is case-sensitive.
            if (normalized == "docx_edit")
            {
                var operation = ExtractDocxOperation(input);
                var readOnly = operation is "get_structure" or "get_paragraph" or "find_in_table"
                    or "list_versions" or "diff_versions" or "get_revisions" or "get_comments"
                    or "get_table_content" or "list_table_styles" or "list_images"
                    or "extract_formulas" or "list_operations";
                return GetDocxRequiredLevel(input, !readOnly);
            }
            // These tools only read their document paths.
            if (normalized is "docx_to_md" or "list_table_styles" or "extract_formulas" or "list_images")
                return GetDocxRequiredLevel(input, false);
            if (normalized is "format_template_inspect" or "format_plan_create" or "format_plan_validate" or "format_execute")
                return GetFormatToolRequiredLevel(normalized, input);
            // Tools that always modify the document are writes regardless of operation.
            if (normalized is "style_table" or "insert_formula" or "docx_replace_formulas" or "insert_image")
                return GetDocxRequiredLevel(input, true);
            if (normalized is "pptx_edit" or "xlsx_edit")
            {
                var operation = ExtractDocxOperation(input);
                var readOnly = operation is "get_info" or "get_structure" or "get_slide" or "get_sheet" or "list_operations";
                return GetDocxRequiredLevel(input, !readOnly);
            }
            if (normalized is "markdown_to_pptx" or "markdown_to_xlsx")
                return GetDocxRequiredLevel(input, true);
            return null;
        }

        /// <summary>
        /// A write with no recognisable path gets SystemAccess rather than the WorkspaceWrite
        /// floor. A read with no path stays ReadOnly.
        /// </summary>
        private static PermissionLevel GetDocxRequiredLevel(string? input, bool isWrite)
        {
            var paths = ExtractDocxPaths(input);
            if (paths.Count == 0)
                return isWrite ? PermissionLevel.SystemAccess : PermissionLevel.ReadOnly;

            // Every path is classified with the same write flag, so for a write operation the
            // input document is judged as a write target too.
            var level = isWrite ? PermissionLevel.WorkspaceWrite : PermissionLevel.ReadOnly;
            foreach (var path in paths)
            {
                var pathLevel = ResolvePathPermission(path, isWrite, false);
                if (pathLevel > level) level = pathLevel;
            }
            return level;
        }

        private static PermissionLevel GetFormatToolRequiredLevel(string toolName, string? input)
        {
            // Empty input, input carrying none of the tool's keys, or input that is not a JSON
            // object all resolve to SystemAccess. In the last case TryGetProperty throws and the
            // catch below runs.
            if (string.IsNullOrWhiteSpace(input))
                return PermissionLevel.SystemAccess;
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                (string Key, bool IsWrite)[] keys = toolName switch
                {
                    "format_template_inspect" => new[] { ("sourcePath", false), ("outputPath", true) },
                    "format_plan_create" => new[] { ("sourcePath", false), ("profilePath", false), ("outputPath", true), ("planPath", true) },
                    "format_plan_validate" => new[] { ("planPath", false), ("profilePath", false) },
                    "format_execute" => new[] { ("planPath", false), ("profilePath", false), ("sourcePath", false), ("templateSourcePath", false), ("outputPath", true) },
                    _ => Array.Empty<(string, bool)>()
                };

                // Each tool has its own keys tagged as read or write, and only non-blank string
                // values count. For example, format_plan_validate has only read keys, so a
                // planPath inside the workspace resolves to ReadOnly.
                var present = keys
                    .Select(k => (k.Key, k.IsWrite,
                        Value: root.TryGetProperty(k.Key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null))
                    .Where(x => !string.IsNullOrWhiteSpace(x.Value))
                    .ToList();
                if (present.Count == 0)
                    return PermissionLevel.SystemAccess;

                // The starting floor is WorkspaceWrite as soon as any write key is present, even
                // if that key's path lies in a zone that needs less.
                var level = present.Any(p => p.IsWrite) ? PermissionLevel.WorkspaceWrite : PermissionLevel.ReadOnly;
                foreach (var p in present)
                {
                    var pathLevel = ResolvePathPermission(p.Value!, p.IsWrite, false);
                    if (pathLevel > level) level = pathLevel;
                }
                return level;
            }
            catch
            {
                return PermissionLevel.SystemAccess;
            }
        }

        /// <summary>
        /// Only top-level keys are read here, not the nested arguments string. Read and write keys
        /// are mixed together, and the caller decides whether all of them count as writes.
        /// </summary>
        private static List<string> ExtractDocxPaths(string? input)
        {
            var paths = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return paths;
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                foreach (var key in new[] { "filepath", "input", "inputPath", "path", "sourcePath", "outputPath", "output_path",
                             "templatePath", "templateSourcePath", "profilePath", "planPath", "new_image_path" })
                {
                    if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                    {
                        var p = v.GetString();
                        if (!string.IsNullOrWhiteSpace(p))
                            paths.Add(p);
                    }
                }
            }
            catch { }
            return paths;
        }

        /// <summary>
        /// The operation is returned exactly as given, without trimming or lowercasing, so callers
        /// must match it exactly.
        /// </summary>
        private static string ExtractDocxOperation(string? input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                if (root.TryGetProperty("operation", out var v) && v.ValueKind == JsonValueKind.String)
                    return v.GetString() ?? "";
            }
            catch { }
            return "";
        }

        private static PermissionLevel GetFsRequiredLevel(string? input, bool isWrite, bool isDelete = false)
        {
            // Empty input puts writes and deletes at FullAccess, while reads stay ReadOnly.
            if (string.IsNullOrWhiteSpace(input))
                return isDelete || isWrite ? PermissionLevel.FullAccess : PermissionLevel.ReadOnly;

            var paths = new List<string>();
            void TryAddPath(JsonElement el, string key)
            {
                if (el.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var p = v.GetString();
                    if (!string.IsNullOrWhiteSpace(p))
                        paths.Add(p);
                }
            }
            void AddCsv(string? csv)
            {
                if (string.IsNullOrWhiteSpace(csv)) return;
                foreach (var part in csv.Split(','))
                {
                    var p = part.Trim();
                    if (!string.IsNullOrWhiteSpace(p))
                        paths.Add(p);
                }
            }

            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                // Keys are gathered from the top level only; this method does not look inside an
                // arguments string.
                TryAddPath(root, "path");
                TryAddPath(root, "filepath");
                TryAddPath(root, "source");
                // fs_read also takes its path under these names.
                foreach (var key in new[] { "src", "input", "filename", "file" })
                    TryAddPath(root, key);
                TryAddPath(root, "dest");
                TryAddPath(root, "dest_dir");
                // sources and source_files are comma-separated lists. If either key is present but
                // not a JSON string, GetString throws, the catch ends collection, and the paths
                // gathered so far are kept.
                var sources = root.TryGetProperty("sources", out var s) ? s.GetString() : null;
                AddCsv(sources);
                TryAddPath(root, "target_file");
                var sourceFiles = root.TryGetProperty("source_files", out var sf) ? sf.GetString() : null;
                AddCsv(sourceFiles);
            }
            catch { }

            // JSON 解析不完整时，按键名兜底抓取路径
            if (paths.Count == 0)
            {
                try
                {
                    // The fallback scans the raw text for quoted values under a fixed set of path
                    // keys, allowing backslash escapes inside the value, and then unescapes them.
                    // It runs only when parsing produced no paths, such as for truncated JSON.
                    foreach (Match m in Regex.Matches(input,
                                 "\"(?:filepath|file_path|filePath|path|source|dest|dest_dir|target_file)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\""))
                    {
                        var p = Regex.Unescape(m.Groups[1].Value);
                        if (!string.IsNullOrWhiteSpace(p))
                            paths.Add(p);
                    }
                }
                catch { }
            }

            // If there is still no path, writes and deletes become SystemAccess and reads stay
            // ReadOnly.
            if (paths.Count == 0)
                return isDelete || isWrite ? PermissionLevel.SystemAccess : PermissionLevel.ReadOnly;

            // A delete starts at SystemAccess and each path can only raise it: a delete inside a
            // managed zone stays at SystemAccess, while one outside becomes FullAccess.
            var level = isDelete ? PermissionLevel.SystemAccess
                : isWrite ? PermissionLevel.WorkspaceWrite
                : PermissionLevel.ReadOnly;
            foreach (var path in paths)
            {
                var pathLevel = ResolvePathPermission(path, isWrite, isDelete);
                if (pathLevel > level) level = pathLevel;
            }
            return level;
        }

        /// <summary>
        /// 沙箱预检：设置了沙箱时，写类/出图类工具的目标路径必须落在沙箱内；
        /// 目标出界或写类工具没有给出任何写目标时返回 true，供 <see cref="Authorize"/> 在放行前拒绝。
        /// 相对路径按工作区（当前项目）目录解析；只读模式的调用不受限制。
        /// </summary>
        private bool TryGetSandboxViolation(string normalized, string input, out string? target)
        {
            // target starts empty and is meaningful only when the method returns true.
            target = "";
            if (string.IsNullOrWhiteSpace(SandboxRoot)) return false;
            // Tools outside the write set that are not plot tools are never checked, whatever
            // their paths.
            if (!SandboxWriteTools.Contains(normalized) && !IsPlotTool(normalized))
                return false;
            var paths = ExtractSandboxWritePaths(normalized, input);
            if (paths == null) return false; // 只读模式 → 不产生写
            if (paths.Count == 0)
            {
                // 写类工具却没能抽出任何写目标：不放行，默认产物可能落在沙箱外。
                target = "未指定输出路径，默认产物可能落在沙箱外";
                return true;
            }
            // The first offending path is reported. A path that cannot be resolved to a full path
            // counts as a violation and is reported in its raw form.
            foreach (var raw in paths)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var resolved = ResolveFullPath(raw);
                if (resolved == null || !ToolSandbox.IsWithin(SandboxRoot, resolved))
                {
                    target = resolved ?? raw;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 抽取写类工具的目标路径（未给输出路径时以输入文件所在目录代替）。
        /// 返回 null = 本次调用不写盘，空列表 = 需要写但没给路径。
        /// </summary>
        private static List<string>? ExtractSandboxWritePaths(string toolName, string input)
        {
            // Empty input yields an empty list, which the caller treats as a violation. A parse
            // failure also falls through to the return below with whatever was collected, possibly
            // nothing.
            var paths = new List<string>();
            if (string.IsNullOrWhiteSpace(input)) return paths;
            try
            {
                using var doc = JsonDocument.Parse(input);
                var root = doc.RootElement;
                string? S(string key) => root.TryGetProperty(key, out var v)
                    && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                void Add(string key) { var p = S(key); if (!string.IsNullOrWhiteSpace(p)) paths.Add(p!); }
                void AddCsv(string key)
                {
                    var csv = S(key);
                    if (string.IsNullOrWhiteSpace(csv)) return;
                    foreach (var part in csv.Split(','))
                    {
                        var p = part.Trim();
                        if (!string.IsNullOrWhiteSpace(p))
                            paths.Add(p);
                    }
                }
                // When no output key is given, the input file's directory stands in for the output
                // location; an inputPath of papers/a.docx adds papers. With neither key present,
                // nothing is added.
                void AddOutputOrInputDir(string outputKey, string inputKey)
                {
                    var output = S(outputKey);
                    if (!string.IsNullOrWhiteSpace(output))
                    {
                        paths.Add(output!);
                        return;
                    }
                    var inputPath = S(inputKey);
                    if (string.IsNullOrWhiteSpace(inputPath)) return;
                    var dir = Path.GetDirectoryName(inputPath);
                    if (!string.IsNullOrWhiteSpace(dir))
                        paths.Add(dir!);
                }

                // Plot tools are handled before the switch because their names are not listed
                // individually.
                if (IsPlotTool(toolName))
                {
                    Add("output_path");
                    Add("outputPath");
                    return paths;
                }

                switch (toolName)
                {
                    case "fs_write":
                    case "fs_edit":
                    case "fs_delete":
                        // For these tools the edited or deleted file itself is the write target,
                        // under either key.
                        Add("filepath"); Add("path");
                        break;
                    case "fs_section":
                        if (string.Equals(S("mode"), "read", StringComparison.OrdinalIgnoreCase))
                            return null; // 只读模式不产生写
                        Add("filepath");
                        break;
                    case "fs_versions":
                        if (!string.Equals(S("action"), "restore", StringComparison.OrdinalIgnoreCase))
                            return null; // list 只读
                        Add("filepath");
                        break;
                    case "fs_mkdir":
                        Add("path");
                        break;
                    case "fs_merge":
                        Add("target_file");
                        break;
                    case "fs_cp":
                        Add("dest");
                        break;
                    // A move changes both the source and the destination, so both must lie inside
                    // the sandbox.
                    case "fs_mv":
                        Add("source"); Add("dest");
                        break;
                    // Each entry of the comma list of sources is checked, as well as the
                    // destination directory.
                    case "fs_mv_batch":
                        AddCsv("sources");
                        Add("dest_dir");
                        break;
                    case "doc_convert":
                        AddOutputOrInputDir("outputPath", "inputPath");
                        break;
                    case "format_convert":
                        if (string.Equals(S("list_profiles"), "true", StringComparison.OrdinalIgnoreCase))
                            return null;
                        AddOutputOrInputDir("output_dir", "input");
                        break;
                    case "docx_to_md":
                        AddOutputOrInputDir("output", "input");
                        break;
                    case "docx_edit":
                        // Operations in DocxReadOnlyOperations, matched case-insensitively, do not
                        // write. A missing operation counts as a write.
                        if (DocxReadOnlyOperations.Contains(S("operation") ?? "")) return null;
                        Add("filepath"); Add("path");
                        break;
                    case "style_table":
                    case "insert_formula":
                    case "insert_image":
                        Add("filepath"); Add("path");
                        break;
                    case "docx_replace_formulas":
                        Add("filepath"); Add("path");
                        Add("output_path");
                        break;
                    // Both output key spellings are tried. When neither is present, the input
                    // directory is added once per call, so it can appear twice, which does not
                    // change the outcome.
                    case "tool_markdown_to_word":
                    case "markdown_to_word":
                        AddOutputOrInputDir("outputPath", "inputPath");
                        AddOutputOrInputDir("output_path", "inputPath");
                        break;
                    case "image":
                        if (string.Equals(S("action"), "analyze", StringComparison.OrdinalIgnoreCase))
                            return null;
                        Add("output_path"); Add("outputPath");
                        break;
                    case "generate_image":
                    case "diagram":
                    case "edit_diagram":
                    case "display_diagram":
                        Add("output_path"); Add("outputPath");
                        break;
                    default:
                        break;
                }
            }
            catch { }
            return paths;
        }

        /// <summary>绝对路径直接规范化；相对路径按工作区（含当前项目）解析。失败返回 null。</summary>
        private static string? ResolveFullPath(string path)
        {
            // Relative paths are anchored at the workspace root, plus the active project folder
            // when one is set: figs/a.png with project P becomes the workspace's P/figs/a.png.
            // Rooted paths ignore the project.
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                if (Path.IsPathRooted(path))
                    return Path.GetFullPath(path);
                var baseDir = GetWorkspaceRoot();
                var project = WorkspaceService.ActiveProjectName;
                if (!string.IsNullOrWhiteSpace(project))
                    baseDir = Path.Combine(baseDir, project);
                return Path.GetFullPath(Path.Combine(baseDir, path));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>按路径所在区域（工作区/知识库/应用数据/临时目录）判定所需权限。</summary>
        private static PermissionLevel ResolvePathPermission(string path, bool isWrite, bool isDelete)
        {
            // A path that cannot be resolved is classified in its raw form. Managed zones are the
            // workspace, the knowledge base, the app data directory, the app temp directory, and
            // the system temp directory unless it lies under the Windows folder.
            var resolved = ResolveFullPath(path) ?? path;
            var inWorkspace = IsUnderPath(resolved, GetWorkspaceRoot());
            var inKb = IsUnderPath(resolved, GetKbRoot());
            var inAppSandbox = IsUnderPath(resolved, GetAppSandboxRoot());
            var inTmp = IsUnderPath(resolved, GetTmpRoot());
            var inSysTmp = IsUnderPath(resolved, GetSystemTempRoot());
            var inWindows = IsUnderPath(resolved, GetWindowsRoot());
            var inManaged = inWorkspace || inKb || inAppSandbox || inTmp || (inSysTmp && !inWindows);

            // Deletes never drop below SystemAccess, even in managed zones.
            if (isDelete)
                return inManaged ? PermissionLevel.SystemAccess : PermissionLevel.FullAccess;
            if (isWrite)
            {
                // Knowledge-base writes are checked before the general managed test, so they need
                // KnowledgeWrite rather than WorkspaceWrite.
                if (inKb) return PermissionLevel.KnowledgeWrite;
                return inManaged ? PermissionLevel.WorkspaceWrite : PermissionLevel.FullAccess;
            }
            // Reads need no more than ReadOnly in managed zones and in the system temp directory,
            // even when that directory lies under Windows. Any other read, such as a file outside
            // all of these roots, needs SystemAccess.
            return inManaged || inSysTmp ? PermissionLevel.ReadOnly : PermissionLevel.SystemAccess;
        }

        /// <summary>
        /// Containment is decided by PathContainment, given the cached root first and the resolved
        /// path second.
        /// </summary>
        private static bool IsUnderPath(string resolved, string root)
            => Runtime.PathContainment.IsUnder(root, resolved);

        /// <summary>清空路径缓存（工作区或知识库目录变更后调用）。</summary>
        public static void InvalidatePathCache()
        {
            // Clears the cached roots so that the next lookup re-reads the current settings. The
            // Windows root is left as it is.
            _cachedWsRoot = null;
            _cachedKbRoot = null;
            _cachedSandboxRoot = null;
            _cachedTmpRoot = null;
            _cachedSysTmpRoot = null;
        }

        /// <summary>
        /// Trailing separators are trimmed so that every cached root has the same form before
        /// containment checks.
        /// </summary>
        private static string GetWorkspaceRoot()
        {
            if (_cachedWsRoot == null)
            {
                try
                {
                    _cachedWsRoot = Path.GetFullPath(WorkspaceService.GetWorkspaceDir()).TrimEnd(Path.DirectorySeparatorChar);
                }
                catch
                {
                    _cachedWsRoot = "";
                }
            }
            return _cachedWsRoot;
        }

        private static string GetKbRoot()
        {
            if (_cachedKbRoot == null)
            {
                try
                {
                    // The knowledge-base root comes from the watch-folder setting; an unset folder
                    // yields an empty root.
                    var config = WatchFolderConfig.Load();
                    _cachedKbRoot = !string.IsNullOrWhiteSpace(config.FolderPath)
                        ? Path.GetFullPath(config.FolderPath).TrimEnd(Path.DirectorySeparatorChar)
                        : "";
                }
                catch
                {
                    _cachedKbRoot = "";
                }
            }
            return _cachedKbRoot;
        }

        /// <summary>
        /// DataDirConfig.BaseDirectory is trimmed but, unlike the other roots, not passed through
        /// GetFullPath.
        /// </summary>
        private static string GetAppSandboxRoot()
        {
            if (_cachedSandboxRoot == null)
            {
                try
                {
                    _cachedSandboxRoot = DataDirConfig.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                }
                catch
                {
                    _cachedSandboxRoot = "";
                }
            }
            return _cachedSandboxRoot;
        }

        /// <summary>
        /// The application's own temp directory from TempFileManager, which counts as a managed
        /// zone.
        /// </summary>
        private static string GetTmpRoot()
        {
            if (_cachedTmpRoot == null)
            {
                try
                {
                    _cachedTmpRoot = Path.GetFullPath(TempFileManager.TempDir).TrimEnd(Path.DirectorySeparatorChar);
                }
                catch
                {
                    _cachedTmpRoot = "";
                }
            }
            return _cachedTmpRoot;
        }

        /// <summary>
        /// The system temp folder. It counts as managed unless it lies under the Windows folder,
        /// and reads from it are always at ReadOnly.
        /// </summary>
        private static string GetSystemTempRoot()
        {
            if (_cachedSysTmpRoot == null)
            {
                try
                {
                    _cachedSysTmpRoot = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
                }
                catch
                {
                    _cachedSysTmpRoot = "";
                }
            }
            return _cachedSysTmpRoot;
        }

        /// <summary>
        /// The Windows folder is used only to keep system temp locations beneath it out of the
        /// managed zones for writes and deletes.
        /// </summary>
        private static string GetWindowsRoot()
        {
            if (_cachedWindowsRoot == null)
            {
                try
                {
                    _cachedWindowsRoot = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.Windows))
                        .TrimEnd(Path.DirectorySeparatorChar);
                }
                catch
                {
                    _cachedWindowsRoot = "";
                }
            }
            return _cachedWindowsRoot;
        }

        /// <summary>默认策略：工作区写；agent 需完全访问，format_convert 需系统级。</summary>
        public static PermissionPolicy CreateDefault()
            => new PermissionPolicy(PermissionLevel.WorkspaceWrite)
                .WithTool("agent", PermissionLevel.FullAccess)
                .WithTool("format_convert", PermissionLevel.SystemAccess);

        /// <summary>
        /// Tools whose write targets the sandbox check inspects. Each name needs a case in
        /// ExtractSandboxWritePaths; otherwise the default branch returns an empty list and every
        /// call of that tool is treated as a violation.
        /// </summary>
        private static readonly HashSet<string> SandboxWriteTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "fs_write", "fs_edit", "fs_section", "fs_merge", "fs_mv", "fs_mv_batch", "fs_cp", "fs_mkdir",
            "fs_delete", "fs_versions", "doc_convert", "format_convert", "docx_to_md", "docx_edit",
            "style_table", "insert_formula", "docx_replace_formulas", "insert_image",
            "tool_markdown_to_word", "markdown_to_word", "image", "generate_image", "diagram",
            "display_diagram", "edit_diagram"
        };

        /// <summary>
        /// Consulted only by the sandbox check. Level resolution for docx_edit uses its own inline
        /// list in TryGetDynamicLevel.
        /// </summary>
        private static readonly HashSet<string> DocxReadOnlyOperations = new(StringComparer.OrdinalIgnoreCase)
        {
            "list_operations", "get_outline", "get_structure", "get_paragraph", "verify_highlight",
            "get_comments", "get_table_content", "find_in_table", "list_versions", "diff_versions",
            "get_revisions"
        };

        /// <summary>
        /// Maps a tool name to its scanner. Any tool listed here has RequiresScan set in its
        /// resolution and its input scanned on every authorization.
        /// </summary>
        private static readonly Dictionary<string, Func<string, ToolContentRisk>> ContentRiskAssessors = new(StringComparer.OrdinalIgnoreCase)
        {
            ["run_python"] = PythonScriptRiskScanner.ScanToolInput
        };

        /// <summary>
        /// Shared key names whose values are classified as read targets by the action rules.
        /// </summary>
        private static readonly string[] ReadPathKeys =
        {
            "inputPath", "input", "filepath", "path", "file_path", "sourcePath", "source", "templatePath",
            "templateSourcePath", "profilePath", "planPath", "image_path", "notebook_path"
        };

        /// <summary>
        /// Shared key names whose values are classified as write targets by the action rules.
        /// </summary>
        private static readonly string[] WritePathKeys =
        {
            "outputPath", "output_path", "output", "save_to", "dest", "dest_dir", "output_dir", "new_image_path"
        };
    }
}
