/*
 * Turns the memory tool calls (save, recall, list, delete, restore, export, purge) into checks on
 * JSON arguments and calls on the shared MemoryService. Each call returns a user-facing result
 * string, and errors also come back as strings rather than exceptions. Save, recall, list, delete
 * and restore pick a project through ResolveProject, which prefers an explicit project argument
 * and otherwise uses the active workspace project. Export and purge share one filter builder, and
 * purge needs a second call with confirm=1 after a preview. Recall and list output pass through
 * FormatMemoryResults, which groups entries and marks [[key]] links.
 */
using AcademicPaperAssistant.Services.Features;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆操作服务：save_memory / recall_memory / list_memory / delete_memory / restore_memory / 导出 / 永久删除。
/// </summary>
public class MemoryOperationService
{
    private readonly IToolServiceContext _ctx;

    /// <summary>
    /// The singleton is read on every access, so all handlers operate on the same store.
    /// </summary>
    private MemoryService Memory => MemoryService.Instance;

    /// <summary>
    /// The context supplies argument readers and the current session id, which may be null and is
    /// then passed on as an empty string.
    /// </summary>
    public MemoryOperationService(IToolServiceContext ctx) => _ctx = ctx;

    // ========== 记忆操作工具 ==========

    public string HandleSaveMemory(Dictionary<string, JsonElement> args)
    {
        var key = _ctx.GetStr(args, "key");
        var content = _ctx.GetStr(args, "content");
        var type = _ctx.GetStr(args, "type");
        // Out-of-range values are pulled into 1–10: 0 becomes 1 and 15 becomes 10. The default
        // when the argument is absent is 5.
        var importance = Math.Clamp(_ctx.GetInt(args, "importance", 5), 1, 10);

        // The default is applied before scope resolution, so an entry with no type is routed as a
        // semantic fact.
        if (string.IsNullOrWhiteSpace(type)) type = "fact";

        if (string.IsNullOrWhiteSpace(key))
            return "错误: 缺少必填参数 key（记忆标识，建议 kebab-case）";
        if (string.IsNullOrWhiteSpace(content))
            return "错误: 缺少必填参数 content（要记住的内容）";

        // 写入前敏感扫描（MemorySensitivity）：凭证/私钥一律遮罩，只记遮罩后版本
        var scan = MemorySensitivity.Scan(content);
        // The reassignment means the write request, the profile sync and the reply all see only
        // the masked text.
        content = scan.Masked;

        var project = ResolveProject(args);

        // This is checked before ResolveScope because its fallback arm would otherwise store a
        // project-scoped request as Global whenever no project resolves.
        if (_ctx.GetStr(args, "scope")?.Trim().ToLowerInvariant() == "project" && string.IsNullOrWhiteSpace(project))
            return "错误: 当前没有活跃项目，不能写入 project 作用域。请先切换项目，或显式传 project 参数";

        var (kind, scope, proj, session) = ResolveScope(_ctx.GetStr(args, "scope"), type, project);

        // tags 走受控词表（未知标签给提示，不阻塞写入）
        var tagsArg = _ctx.GetStr(args, "tags");
        // Only the rejected tags are used here, for the warning. The stored tags come from
        // Normalize on the raw argument.
        var (_, ignoredTags) = MemoryTags.Split(tagsArg);

        var req = new MemoryWriteRequest
        {
            Kind = kind,
            Scope = scope,
            SessionId = session,
            Project = proj,
            Type = type,
            Key = key,
            Content = content,
            Tags = MemoryTags.Normalize(tagsArg),
            Importance = importance,
            Source = "tool",
        };
        // Besides Rejected and Created, any other outcome is reported as an existing entry that
        // was merged.
        var outcome = Memory.Writer.WriteWithOutcome(req);
        if (outcome == MemoryWriter.MemoryWriteOutcome.Rejected)
            return $"错误: 内容太短（不足 15 个可见字符），未写入记忆 [{type}] {key}。请把要记住的内容补完整再保存。";
        var wasCreated = outcome == MemoryWriter.MemoryWriteOutcome.Created;
        // This runs only after a successful write and receives the masked content.
        AgentProfileService.SyncFromMemory(type, content);

        var scopeLabel = scope == MemoryScope.Project ? $"项目: {proj}" : scope == MemoryScope.Session ? "会话" : "全局";
        var action = wasCreated ? "" : "（内容已存在，已合并提升）";
        // Stored tags are comma-separated and are shown space-separated in brackets.
        var tagLine = req.Tags.Length > 0 ? " [" + req.Tags.Replace(",", " ") + "]" : "";
        var warn = ignoredTags.Count == 0 ? "" : $"\n⚠️ 标签「{string.Join("、", ignoredTags)}」不在词表内已忽略。可用：{MemoryTags.Describe()}（留空则自动从内容推断）";
        var redactNote = scan.HasFindings ? $"\n🔒 已遮罩敏感信息：{scan.Summary}（原文不会落库）" : "";
        return $"✅ 已保存记忆 [{type}] {key} ({scopeLabel}){tagLine}{action}{warn}{redactNote}";
    }

    /// <summary>
    /// project 解析顺序：
    /// 1) 显式传参优先（Agent 按需指定）
    /// 2) 否则跟随用户当前激活项目
    /// 3) 无激活项目则为空 → 全局兜底
    /// </summary>
    private string ResolveProject(Dictionary<string, JsonElement> args)
    {
        var explicitProject = _ctx.GetStr(args, "project");
        // The explicit value is trimmed. Without one, the active project name is returned as is
        // and may be empty.
        if (!string.IsNullOrWhiteSpace(explicitProject)) return explicitProject.Trim();
        return WorkspaceService.ActiveProjectName;
    }

    /// <summary>
    /// 作用域解析：
    /// - soul → Semantic/Global
    /// - user/profile → UserModel/Global（无视显式 scope）
    /// - scope=global/session → Semantic 对应作用域
    /// - scope=procedural/skill → Procedural；其余 → Semantic（有项目进项目，否则全局）
    /// </summary>
    private (MemoryKind kind, MemoryScope scope, string proj, string session) ResolveScope(
        string? scope, string type, string? projectOverride)
    {
        var proj = projectOverride ?? "";
        // The session id is used only by the "session" arm below.
        var session = _ctx.CurrentSessionId ?? "";

        // soul and profile/user types ignore both the scope argument and the project.
        if (type == "soul")
            return (MemoryKind.Semantic, MemoryScope.Global, "", "");

        // 画像只存 user_model，无视显式 scope（用户画像与项目无关）
        if (type == "profile" || type == "user")
            return (MemoryKind.UserModel, MemoryScope.Global, "", "");

        // Example: type "fact", no scope and active project "P" give Semantic/Project/"P". The
        // same call with no active project gives Semantic/Global/"". An unrecognised scope string
        // such as "project" falls to the default arm.
        return (scope ?? "").Trim().ToLowerInvariant() switch
        {
            "global" => (MemoryKind.Semantic, MemoryScope.Global, "", ""),
            "session" => (MemoryKind.Semantic, MemoryScope.Session, "", session),
            "procedural" or "skill" => (MemoryKind.Procedural, string.IsNullOrEmpty(proj) ? MemoryScope.Global : MemoryScope.Project, proj, ""),
            _ => (MemoryKind.Semantic, string.IsNullOrEmpty(proj) ? MemoryScope.Global : MemoryScope.Project, proj, ""),
        };
    }

    public string HandleRecallMemory(Dictionary<string, JsonElement> args)
    {
        var query = _ctx.GetStr(args, "query");
        var project = ResolveProject(args);
        if (string.IsNullOrWhiteSpace(query))
            return "错误: query 不能为空";

        // tags 走受控词表（不在词表里的给提示）
        var tagsArg = _ctx.GetStr(args, "tags");
        var (tags, ignoredTags) = MemoryTags.Split(tagsArg);
        // Tags were given but none is in the vocabulary, so recall is refused. A mix of valid and
        // unknown tags proceeds, and the unknown ones are reported at the end.
        if (!string.IsNullOrWhiteSpace(tagsArg) && tags.Count == 0)
            return $"错误: 标签「{string.Join("、", ignoredTags)}」不在词表内。可用标签：{MemoryTags.Describe()}";

        // scope/date 过滤
        var scope = ParseScopeArg(_ctx.GetStr(args, "scope"), out var scopeErr);
        if (scopeErr != null) return scopeErr;
        var dateFrom = ParseDateArg(_ctx.GetStr(args, "dateFrom"), endOfDay: false, out var fromOk);
        if (!fromOk) return "错误: dateFrom 不是可识别的日期（如 2026-01-01）";
        var dateTo = ParseDateArg(_ctx.GetStr(args, "dateTo"), endOfDay: true, out var toOk);
        if (!toOk) return "错误: dateTo 不是可识别的日期（如 2026-12-31）";
        // Both bounds are inclusive. dateTo was already moved to the end of its day.
        if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value > dateTo.Value)
            return "错误: dateFrom 不能晚于 dateTo";

        // At most 8 results. Tags inferred from the query only boost ranking, while explicit tags
        // filter. Superseded and archived entries are included.
        var results = Memory.RecallAll(
            sessionId: _ctx.CurrentSessionId ?? "",
            query: query,
            limit: 8,
            project: project,
            boostTags: MemoryTags.Infer(query),
            filterTags: tags.Count > 0 ? tags : null,
            scope: scope,
            dateFrom: dateFrom,
            dateTo: dateTo,
            includeSuperseded: true,   // 历史过程需要可寻回，不删
            includeArchived: true);

        var ignoredNote = ignoredTags.Count > 0
            ? $"\n（已忽略词表外标签：{string.Join("、", ignoredTags)}）" : "";
        if (results.Count == 0)
            return $"未找到相关记忆{ignoredNote}";

        return FormatMemoryResults(results) + ignoredNote;
    }

    /// <summary>
    /// A null result with no error means no scope filter. Matching trims and ignores case.
    /// </summary>
    private static MemoryScope? ParseScopeArg(string? raw, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        switch (raw.Trim().ToLowerInvariant())
        {
            case "session": return MemoryScope.Session;
            case "project": return MemoryScope.Project;
            case "global": return MemoryScope.Global;
            default:
                error = "错误: scope 只能是 session / project / global";
                return null;
        }
    }

    /// <summary>日期参数解析：endOfDay 时取当天最后一刻（[dateFrom, dateTo] 闭区间）。</summary>
    private static DateTime? ParseDateArg(string? raw, bool endOfDay, out bool ok)
    {
        ok = true;
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // DateTime.TryParse uses the current culture's formats.
        if (!DateTime.TryParse(raw, out var parsed))
        {
            ok = false;
            return null;
        }
        // For dateTo, a parsed midnight becomes 23:59:59.9999999 of the same day, so entries
        // created during that day still match. A time-of-day in the input is discarded by .Date.
        return endOfDay ? parsed.Date.AddDays(1).AddTicks(-1) : parsed;
    }

    public string HandleListMemory(Dictionary<string, JsonElement> args)
    {
        var type = _ctx.GetStr(args, "type");
        var tags = _ctx.GetStr(args, "tags");
        var project = ResolveProject(args);

        // archived=1 switches to the retired pool: up to 20 entries, each labelled as superseded
        // or evicted.
        if (_ctx.GetInt(args, "archived", 0) == 1)
        {
            // 被归档淘汰或被更新条目取代的条目仍可读
            var dead = Memory.ListArchived(_ctx.CurrentSessionId ?? "", project, 20);
            if (dead.Count == 0) return "没有已归档或被取代的记忆";
            var dsb = new StringBuilder();
            foreach (var r in dead)
            {
                var icon = MemoryEnums.Icon(r.Type);
                var why = r.IsSuperseded ? "被更新的一条取代" : "容量/时效淘汰";
                dsb.Append($"{icon} **{r.Key}**: {Truncate(r.Content, 80)}〔{why}〕");
                // The current replacement is shown only for superseded entries that have an
                // excerpt.
                if (r.IsSuperseded && r.SupersedingExcerpt.Length > 0)
                    dsb.Append($" ← 现行：{Truncate(r.SupersedingExcerpt, 60)}");
                dsb.AppendLine();
            }
            dsb.AppendLine($"\n共 {dead.Count} 条退场记忆。恢复用 restore_memory(key)，恢复后旧的现行条目会自动让位。");
            return dsb.ToString().TrimEnd();
        }

        // 传了 tags 就按标签过滤；不传走原有 type 过滤路径。
        var (tagList, tagIgnored) = MemoryTags.Split(tags);
        // Same rule as recall: given tags with none valid is an error, while partial validity
        // proceeds with a note.
        if (!string.IsNullOrWhiteSpace(tags) && tagList.Count == 0)
            return $"错误: 标签「{string.Join("、", tagIgnored)}」不在词表内。可用标签：{MemoryTags.Describe()}";

        List<MemoryEntry> entries;
        var ignoredNote = "";
        if (tagList.Count > 0)
        {
            // type 也可一起给（list_memory(tags="foo", type="episode") 筛"过去发生的这类事"）
            var typeFilter = string.IsNullOrWhiteSpace(type) ? null
                : string.Equals(type, "episodic", StringComparison.OrdinalIgnoreCase) ? "episode"
                : type;
            entries = Memory.ListByTags(tagList, _ctx.CurrentSessionId ?? "", project, 20, typeFilter);
            ignoredNote = "\n标签过滤: " + string.Join(" ", tagList) + (typeFilter == null ? "" : " + type=" + typeFilter);
            if (tagIgnored.Count > 0) ignoredNote += "（已忽略词表外: " + string.Join("、", tagIgnored) + "）";
        }
        else if (string.Equals(type, "episodic", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(type, "episode", StringComparison.OrdinalIgnoreCase))
        {
            entries = Memory.Episodic.List(project, _ctx.CurrentSessionId, 20);
        }
        else if (string.Equals(type, "procedural", StringComparison.OrdinalIgnoreCase))
        {
            entries = Memory.Procedural.List(project, 20);
        }
        else if (string.Equals(type, "profile", StringComparison.OrdinalIgnoreCase)
                 || string.Equals(type, "user", StringComparison.OrdinalIgnoreCase))
        {
            entries = Memory.UserProfile.Entries(20);
        }
        else
        {
            entries = Memory.ListByType(
                _ctx.CurrentSessionId ?? "",
                string.IsNullOrWhiteSpace(type) ? null : type,
                limit: 20,
                project: project);
        }
        // The note is appended only on the tag path. The other branches leave it empty.
        if (entries.Count == 0)
            return tagList.Count > 0 ? $"暂无带这些标签的记忆{ignoredNote}" : "暂无记忆";

        return FormatMemoryResults(entries) + ignoredNote;
    }

    private string FormatMemoryResults(List<MemoryEntry> results)
    {
        // 构建关联查询表
        var allKeys = Memory.ListAll(500)
            .GroupBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Captures the text between [[ and ]], which may not contain ']'.
        var refRegex = new Regex(@"\[\[([^\]]+)\]\]");

        var sb = new StringBuilder();
        // soul entries are always printed first. The second heading is written only when a soul
        // section precedes it.
        var soulResults = results.Where(r => r.Type == "soul").ToList();
        var otherResults = results.Where(r => r.Type != "soul").ToList();

        if (soulResults.Count > 0)
        {
            sb.AppendLine("## 🧬 核心设定");
            foreach (var r in soulResults)
            {
                sb.AppendLine($"- **{r.Key}**: {r.Content}{TagSuffix(r)}");
                AppendRefs(sb, r, refRegex, allKeys);
            }
            sb.AppendLine();
        }

        if (otherResults.Count > 0)
        {
            if (soulResults.Count > 0) sb.AppendLine("## 📌 学习记忆");
            foreach (var r in otherResults)
            {
                var icon = MemoryEnums.Icon(r.Type);
                sb.Append($"{icon} **{r.Key}**: {r.Content}{TagSuffix(r)}");
                // The retrieval count is shown only once an entry has been accessed at least once.
                if (r.AccessCount > 0) sb.Append($" (检索{r.AccessCount}次)");
                sb.AppendLine();
                AppendRefs(sb, r, refRegex, allKeys);
            }
        }

        sb.AppendLine($"\n共 {results.Count} 条记忆 (soul: {soulResults.Count}, 其他: {otherResults.Count})");
        return sb.ToString().TrimEnd();
    }

    private static string TagSuffix(MemoryEntry r)
    {
        // Only vocabulary tags are displayed. Unknown stored tags are dropped from the suffix.
        var ts = MemoryTags.Split(r.Tags).Item1;
        return ts.Count == 0 ? "" : " [#" + string.Join(" #", ts) + "]";
    }

    private static void AppendRefs(
        StringBuilder sb, MemoryEntry r, Regex refRegex, Dictionary<string, MemoryEntry> allKeys)
    {
        var refMatches = refRegex.Matches(r.Content);
        if (refMatches.Count == 0) return;

        var refs = new List<string>();
        foreach (Match m in refMatches)
        {
            var refKey = m.Groups[1].Value;
            // Every match is listed in content order, duplicates included, each marked with
            // whether its key is in the table.
            refs.Add(allKeys.ContainsKey(refKey) ? $"[[{refKey}]](✓)" : $"[[{refKey}]](✗)");
        }
        sb.AppendLine($"  ↳ 关联: {string.Join(" ", refs)}");
    }

    public string HandleDeleteMemory(Dictionary<string, JsonElement> args)
    {
        var key = _ctx.GetStr(args, "key");
        if (string.IsNullOrWhiteSpace(key))
            return "错误: key 不能为空";

        var project = ResolveProject(args);
        // An exact key hit deletes through the session/project-aware call. The fuzzy paths below
        // delete by Id instead.
        if (Memory.Exists(key))
        {
            Memory.Delete(_ctx.CurrentSessionId ?? "", key, project);
            return $"✅ 已删除记忆: {key}";
        }

        // 模糊匹配提示：列出相似 key 或相关内容
        var allEntries = Memory.ListAll(500);
        // Fallback order: key substring, then content substring. Exactly one match is deleted at
        // once, several are listed for the user to choose, and no match ends with a hint.
        var candidates = allEntries.Where(e =>
            e.Key.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();

        if (candidates.Count == 1)
        {
            Memory.DeleteById(candidates[0].Id);
            return $"✅ 已删除记忆: {candidates[0].Key}\n内容: {Truncate(candidates[0].Content, 60)}";
        }

        if (candidates.Count > 1)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"🔍 找到 {candidates.Count} 条 key 匹配的记忆，请指定精确 key 后重试：");
            foreach (var c in candidates)
                sb.AppendLine($"- `{c.Key}`: {Truncate(c.Content, 50)}");
            return sb.ToString();
        }

        // 尝试匹配 content
        var contentMatches = allEntries.Where(e =>
            e.Content.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (contentMatches.Count == 1)
        {
            Memory.DeleteById(contentMatches[0].Id);
            return $"✅ 已通过内容匹配删除记忆: {contentMatches[0].Key}\n内容: {Truncate(contentMatches[0].Content, 60)}";
        }

        if (contentMatches.Count > 1)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"🔍 找到 {contentMatches.Count} 条内容包含「{key}」的记忆，请指定精确 key 后重试：");
            foreach (var c in contentMatches)
                sb.AppendLine($"- `{c.Key}`: {Truncate(c.Content, 50)}");
            return sb.ToString();
        }

        return $"未找到与「{key}」匹配的记忆（已搜索 key 和 content）。用 list_memory 查看所有记忆。";
    }

    /// <summary>取消归档 / 恢复被取代的记忆。key 精确匹配优先，其次 key/content 模糊匹配。</summary>
    public string HandleRestoreMemory(Dictionary<string, JsonElement> args)
    {
        var key = _ctx.GetStr(args, "key");
        if (string.IsNullOrWhiteSpace(key))
            return "错误: key 不能为空";

        // 只在「已退场」池里找目标（归档降级 / 被更新条目取代）
        var all = Memory.ListArchived(_ctx.CurrentSessionId ?? "", ResolveProject(args), 200);
        // An exact case-insensitive key wins. Only when there is none are key or content
        // substrings tried, and restoring still needs a single match.
        var candidates = all.Where(e => e.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (candidates.Count == 0)
            candidates = all.Where(e =>
                e.Key.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                e.Content.Contains(key, StringComparison.OrdinalIgnoreCase)).ToList();

        if (candidates.Count == 0)
            return $"未找到与「{key}」匹配的退场记忆（已搜索 key 和 content）。用 list_memory(archived=1) 查看有哪些。";
        if (candidates.Count > 1)
        {
            var sb1 = new StringBuilder();
            sb1.AppendLine($"🔍 找到 {candidates.Count} 条匹配，请指定精确 key 后重试：");
            foreach (var c in candidates) sb1.AppendLine($"- `{c.Key}`: {Truncate(c.Content, 50)}");
            return sb1.ToString();
        }

        var target = candidates[0];
        // A DisplacedId of 0 means no current entry had to give way.
        var res = Memory.RestoreById(target.Id);
        if (!res.Restored) return "❌ " + res.Message;

        var extra = "";
        if (res.DisplacedId != 0)
        {
            var displaced = Memory.GetById(res.DisplacedId);
            if (displaced != null)
                extra = $"\n原先取代它的那条已让位：{Truncate(displaced.Content, 60)}";
        }
        return $"✅ 已恢复记忆: {target.Key}\n内容: {Truncate(target.Content, 80)}{extra}";
    }

    /// <summary>导出记忆快照。<c>outputPath</c> 存在时落盘，否则以 JSON 返回。</summary>
    public string HandleExportMemory(Dictionary<string, JsonElement> args)
    {
        // error is always set when this returns false.
        if (!TryBuildPrivacyFilter(args, out var filter, out var error)) return error!;
        var bundle = Memory.BuildExport(filter);
        // The whole bundle is serialised before the path is looked at, so the JSON is the returned
        // value when no path is given.
        var json = System.Text.Json.JsonSerializer.Serialize(bundle, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        var path = _ctx.GetStr(args, "outputPath");
        if (!string.IsNullOrWhiteSpace(path))
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(path);
                // A bare file name has no directory part, so nothing is created and the file lands
                // in the working directory.
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                // UTF-8 without a byte-order mark.
                System.IO.File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
                return $"✅ 已导出 {bundle.Count} 条记忆到 {path}（{bundle.Schema}，不含向量）";
            }
            catch (Exception ex)
            {
                return $"错误: 写入导出文件失败: {ex.Message}";
            }
        }
        return json;
    }

    /// <summary>
    /// 指定范围永久删除记忆。
    /// 安全阀：必须先无 confirm 调一次拿预览，确认后再带 confirm=1 调。
    /// </summary>
    public string HandlePurgeMemory(Dictionary<string, JsonElement> args)
    {
        if (!TryBuildPrivacyFilter(args, out var filter, out var error)) return error!;

        // Any confirm other than 1 only previews and changes nothing. The same filter then runs
        // for real once confirm=1 is passed.
        if (_ctx.GetInt(args, "confirm", 0) != 1)
        {
            var plan = Memory.PreviewPurge(filter);
            if (plan.Count == 0) return $"没有匹配的记忆（{plan.Filter}），未做任何修改。";
            var sample = plan.SampleKeys.Count == 0 ? "" : "\n样例：" + string.Join("、", plan.SampleKeys);
            return $"⚠️ 预览：将永久删除 {plan.Count} 条记忆（{plan.Filter}）。{sample}\n" +
                   "确认无误后传 confirm=1 再次调用；此操作不可恢复。";
        }

        var purged = Memory.Purge(filter);
        // A zero count after confirmation means nothing matched the filter.
        return purged == 0
            ? $"没有匹配的记忆（{filter.Describe()}），未做任何修改。"
            : $"✅ 已永久删除 {purged} 条记忆（{filter.Describe()}）。审计事件 purged 已记录。";
    }

    private bool TryBuildPrivacyFilter(Dictionary<string, JsonElement> args, out MemoryExportFilter filter, out string? error)
    {
        filter = new MemoryExportFilter();
        error = null;

        var scope = _ctx.GetStr(args, "scope");
        if (!string.IsNullOrWhiteSpace(scope))
        {
            var normalized = scope.Trim().ToLowerInvariant();
            // The scope is checked but kept as the lowercase string on the filter, not as a
            // MemoryScope.
            if (normalized is not ("session" or "project" or "global"))
            {
                error = "错误: scope 只能是 session / project / global";
                return false;
            }
            filter.Scope = normalized;
        }

        var dateFrom = ParseDateArg(_ctx.GetStr(args, "dateFrom"), endOfDay: false, out var fromOk);
        if (!fromOk) { error = "错误: dateFrom 不是可识别的日期（如 2026-01-01）"; return false; }
        var dateTo = ParseDateArg(_ctx.GetStr(args, "dateTo"), endOfDay: true, out var toOk);
        if (!toOk) { error = "错误: dateTo 不是可识别的日期（如 2026-12-31）"; return false; }
        if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value > dateTo.Value)
        { error = "错误: dateFrom 不能晚于 dateTo"; return false; }

        filter.Type = _ctx.GetStr(args, "type");
        filter.Tags = _ctx.GetStr(args, "tags");
        var project = _ctx.GetStr(args, "project");
        // Unlike the other handlers, the active project is not used here. Only an explicit project
        // argument is set.
        filter.Project = string.IsNullOrWhiteSpace(project) ? null : project.Trim();
        filter.Key = _ctx.GetStr(args, "key");
        filter.DateFrom = dateFrom;
        filter.DateTo = dateTo;
        // Both the camelCase and snake_case spellings turn on archived entries.
        filter.IncludeArchived = _ctx.GetInt(args, "includeArchived", 0) == 1 || _ctx.GetInt(args, "include_archived", 0) == 1;
        // Defaults to 5000 when not given.
        filter.Limit = _ctx.GetInt(args, "limit", 5000);
        return true;
    }

    private static string Truncate(string text, int maxLen)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Truncate("abcdef", 3) returns "abc...". Text at or under the limit is returned
        // unchanged.
        return text.Length > maxLen ? text[..maxLen] + "..." : text;
    }
}
