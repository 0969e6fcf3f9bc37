using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Linq;
using System.Threading;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 对话交接服务 — 在大轮次/上下文截断/用户新会话之间传递关键状态，
/// 避免重复读取文件和重复调用 find_tools。
///
/// 存储:
///   - 位置: 应用数据目录 data/handoff/<会话ID>.json（不写入项目目录，项目文件夹保持干净）。
///     未设置会话 ID 时使用 default.json。
///     旧位置 <项目>/.Agent/handoff/<会话ID>.json、<项目>/.Agent/handoff.json、<项目>/.claude/handoff.json
///     中属于本会话的文件会在首次访问时自动搬迁到上述目录。
///   - 格式: JSON（最简，无外部依赖）
///   - 隔离: 按会话 ID 隔离文件。当前会话 ID 通过 AsyncLocal 传递，
///     由 AgentService / 聊天调用方在每个 turn 前设置，天然随 Task 继承。
///
/// 自动写入触发点:
///   1. AgentService 完成一轮工具调用后 → 更新 ActiveFiles
///   2. AgentService 会话结束时 → 更新 TaskContext
///   3. FindTools 返回结果后 → 更新 RecentlyUsedTools
///
/// 自动读取触发点:
///   1. AgentService.RunStreamAsync 开头 → 读取交接状态，有则构建 hint 注入 prompt
/// </summary>
public class ConversationHandoffService
{
    // ══════════════════════════════════════════════════════
    //  常量
    // ══════════════════════════════════════════════════════

    private const string HandoffFileName = "handoff.json";
    /// <summary>
    /// Subdirectory name under the data directory. It is also the folder name searched inside a
    /// project's state directory when looking for session files to migrate.
    /// </summary>
    private const string HandoffDirName = "handoff";
    /// <summary>会话状态命名空间（项目级 .Agent 目录名；整个相关空间目录名）</summary>
    public const string StateDirName = ".Agent";
    /// <summary>
    /// Caps used by the Track helpers. Files and tools keep their newest entries at the front of
    /// their lists, while facts and notes keep their newest at the end. A note body is cut to
    /// MaxResearchNoteLength characters before it is stored.
    /// </summary>
    private const int MaxRecentFiles = 10;
    private const int MaxRecentTools = 15;
    private const int MaxKnownFacts = 20;
    private const int MaxResearchNotes = 6;
    private const int MaxResearchNoteLength = 6000;

    /// <summary>当前会话 ID（异步 Task 流向自动继承）</summary>
    private static readonly AsyncLocal<string> _currentSessionId = new();

    /// <summary>当前会话 ID（所有 I/O 按它读写独立文件；由聊天调用方在每个 turn 前设置）
    /// 未设置时 → "default"（传统 CLI/无 sessionId 调用方共享同一份）。
    /// </summary>
    public static string? CurrentSessionId
    {
        // AsyncLocal makes the value visible to code that runs after the setter in the same flow
        // and to tasks started from it. A value set inside a child task does not flow back to the
        // caller.
        get => _currentSessionId.Value;
        set => _currentSessionId.Value = value;
    }

    // ══════════════════════════════════════════════════════
    //  存储路径（会话隔离）
    // ══════════════════════════════════════════════════════

    /// <summary>会话状态目录（全局）。</summary>
    public static string GetHandoffDir()
        => DataDirConfig.GetPath(HandoffDirName);

    /// <summary>
    /// Resolves the file for CurrentSessionId. When the ID is unset, null is passed on and
    /// default.json is used.
    /// </summary>
    public static string GetHandoffPath()
        => GetHandoffPath(CurrentSessionId);

    /// <summary>每个会话独立一份 JSON，文件名 = 会话 ID（清理所有权归属会话生命周期）。</summary>
    public static string GetHandoffPath(string? sessionId)
    {
        // Every call can trigger migration, so Load, Save, Clear and the Track helpers all perform
        // it lazily the first time a session is touched.
        var dir = GetHandoffDir();
        // Blank IDs share the default file. Any other ID is reduced to a filename-safe form, so
        // two IDs that differ only in removed characters map to the same file.
        var safeId = string.IsNullOrWhiteSpace(sessionId) ? "default" : SanitizeSessionId(sessionId!);
        var target = Path.Combine(dir, safeId + ".json");
        // Migration runs before the path is returned, so the first Load for a session already sees
        // data moved out of a project folder.
        MigrateFromProjectFolders(dir, target, sessionId);
        return target;
    }

    /// <summary>清洗会话 ID 为安全文件名（字母/数字/-/_）。</summary>
    private static string SanitizeSessionId(string sessionId)
    {
        // Keeps only characters accepted by char.IsLetterOrDigit, which includes non-ASCII
        // letters, plus '-' and '_'. For example "ab/c:1" becomes "abc1", and "/.." becomes empty
        // and falls back to "default".
        var safe = new string(sessionId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        return string.IsNullOrEmpty(safe) ? "default" : safe;
    }

    /// <summary>把旧 .Agent/handoff.json / .claude/handoff.json 里属于本会话的数据搬入 target（历史兼容）。</summary>
    private static void MigrateFromProjectFolders(string handoffDir, string target, string? sessionId)
    {
        // Any exception, such as unparsable legacy JSON or a failed move, ends migration silently,
        // and the caller carries on with the target path unchanged.
        try
        {
            // Nothing is migrated for the default file or once the target exists, so an existing
            // global file is never replaced by legacy data.
            if (string.IsNullOrWhiteSpace(sessionId) || File.Exists(target))
                return;
            var projectDir = GetProjectDir();
            if (string.IsNullOrWhiteSpace(projectDir))
                return;
            // 新版会话级文件（.Agent/handoff/<sessionId>.json）优先，其次旧项目级，按会话 ID 吻合性搬迁
            var sessionCandidate = Path.Combine(projectDir, StateDirName, HandoffDirName, SanitizeSessionId(sessionId!) + ".json");
            // A session-level legacy file is matched by its name alone and is moved without being
            // parsed.
            if (File.Exists(sessionCandidate))
            {
                MoveInto(sessionCandidate, target, "会话级");
                return;
            }
            // Project-level legacy files are shared by sessions. Each one is parsed and moved only
            // if its stored LastSessionId equals this session ID, ignoring case. The first match
            // wins and any later candidate is not checked.
            foreach (var legacy in new[] { Path.Combine(projectDir, StateDirName, HandoffFileName), Path.Combine(projectDir, ".claude", HandoffFileName) })
            {
                if (!File.Exists(legacy))
                    continue;
                var state = JsonSerializer.Deserialize<HandoffState>(File.ReadAllText(legacy, Encoding.UTF8));
                if (state != null && string.Equals(state.LastSessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                {
                    MoveInto(legacy, target, "旧版项目级");
                    return;
                }
            }
        }
        catch (Exception) { }
    }

    /// <summary>从源文件搬出。</summary>
    private static void MoveInto(string source, string target, string kind)
    {
        // Creates the handoff directory on demand, because migration can run before anything has
        // been saved.
        var dir = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
        // Overwrite is allowed, but callers only reach this point when the target does not exist.
        // The move removes the source from the project folder.
        File.Move(source, target, overwrite: true);
    }

    /// <summary>当前项目目录（无活动项目时为工作区目录；失败则 null）。</summary>
    private static string? GetProjectDir()
    {
        try
        {
            // Any exception from the workspace lookup becomes null, which turns migration into a
            // no-op. With no active project, the workspace root itself is searched for legacy
            // folders.
            var ws = WorkspaceService.GetWorkspaceDir();
            var project = WorkspaceService.ActiveProjectName;
            return !string.IsNullOrWhiteSpace(project) ? Path.Combine(ws, project!) : ws;
        }
        catch (Exception) { return null; }
    }

    // ══════════════════════════════════════════════════════
    //  读取 / 写入
    // ══════════════════════════════════════════════════════

    public static HandoffState? Load()
        => Load(CurrentSessionId);

    /// <summary>
    /// Returns null when the file is missing, unreadable or not valid JSON. Callers treat null as
    /// an empty state, so a corrupt file is replaced by a fresh state on the next Save.
    /// </summary>
    public static HandoffState? Load(string? sessionId)
    {
        try
        {
            var path = GetHandoffPath(sessionId);
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path, Encoding.UTF8);
            return JsonSerializer.Deserialize<HandoffState>(json);
        }
        catch (Exception) { return null; }
    }

    public static void Save(HandoffState state)
        => Save(state, CurrentSessionId);

    public static void Save(HandoffState state, string? sessionId)
    {
        try
        {
            // Stamps the state in local time before writing. BuildContextPrompt measures its age
            // against DateTime.Now, and this value is separate from the file timestamp that
            // CleanupStale uses.
            state.LastUpdated = DateTime.Now;
            var path = GetHandoffPath(sessionId);
            var dir = Path.GetDirectoryName(path);
            if (dir != null)
                Directory.CreateDirectory(dir);
            var json = JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            });
            // I/O and serialization failures are swallowed, so the caller is never told that a
            // write did not happen.
            File.WriteAllText(path, json, Encoding.UTF8);
        }
        catch (Exception) { }
    }

    /// <summary>删除交接文件（对话结束时可调用）</summary>
    public static void Clear(string? sessionId = null)
    {
        try
        {
            // A null argument resolves to default.json, not to CurrentSessionId, so calling this
            // without arguments removes the shared default file.
            var path = GetHandoffPath(sessionId);
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 只清掉任务型易漂移残留字段（PendingTodos / TaskContext），
    /// 保留 RecentlyUsedTools、ActiveFiles 等访问记录。
    /// 用于 /clear 表达"清掉旧任务上下文"时不连带抹掉有价值的访问记录。
    /// </summary>
    public static void ClearTaskState(string? sessionId = null)
    {
        try
        {
            // As with Clear, a null sessionId means the default file. A missing or unreadable file
            // leaves nothing to clear.
            var state = Load(sessionId);
            if (state == null)
                return;
            if (state.PendingTodos == null && state.TaskContext == null)
                return; // 已是空状态，跳过无谓写盘
            state.PendingTodos = null;
            state.TaskContext = null;
            Save(state, sessionId);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 清理过期的会话交接文件。
    /// 以交接文件自身的修改时间为准（而非目录修改时间），删除超过 N 天未更新的文件。
    /// </summary>
    public static void CleanupStale(int days = 30)
    {
        try
        {
            // GetHandoffPath(null) is used here only to find the directory, and a null ID skips
            // migration.
            var dir = Path.GetDirectoryName(GetHandoffPath(null));
            if (dir == null || !Directory.Exists(dir))
                return;
            // Example: with days = 30, every *.json in the directory, default.json included, is
            // deleted if it was last written more than 30 days ago.
            var cutoff = DateTime.Now.AddDays(-days);
            var deleted = 0;
            foreach (var f in Directory.GetFiles(dir, "*.json"))
            {
                try
                {
                    // Age is judged by the file's last write time, which every Save refreshes.
                    if (File.GetLastWriteTime(f) < cutoff)
                    {
                        File.Delete(f);
                        deleted++;
                    }
                }
                catch { /* 单文件（锁定等）失败不影响其余 */ }
            }
        }
        catch (Exception) { }
    }

    // ══════════════════════════════════════════════════════
    //  构建 Prompt 注入文本
    // ══════════════════════════════════════════════════════

    /// <summary>
    /// 从交接状态构建 compact 的上下文文本，用于注入 system prompt 头部。
    /// 只提取最有价值的信息以最小化 token 开销。
    ///
    /// 基本原则：交接状态只承载「本会话内」的辅助状态 —— 它可能带着
    /// 别的会话/旧任务的记忆。因此：
    ///  1. 绝不为了指代消解而注入他会话事实 —— 指代消解由本会话 history 本身完成；
    ///     直接让模型基于本会话 history 作答即可。
    ///  2. 会话标识不匹配 → 整份状态视为过期、一律不注入。
    ///  3. 每一段都明确标注「可能过时/不确定」，把最终真值交还模型自己的本会话证据
    ///     （history/记忆/当前文件/重新读取），杜绝“确定信任这份文件”式的过度自信。
    /// </summary>
    public static string? BuildContextPrompt(string? currentUserMessage = null)
    {
        // Reads the current session's file, so CurrentSessionId must be set first; otherwise the
        // default file is read.
        var state = Load();
        // A null state means no file or an unreadable one, and no preamble is produced. The next
        // check rejects the state only when both the stored and current IDs are non-blank and
        // differ ignoring case. A blank on either side lets the state through.
        if (state == null)
            return null;
        // 防御：会话标识不匹配 → 整份状态视为过期
        if (!string.IsNullOrWhiteSpace(state.LastSessionId) &&
            !string.IsNullOrWhiteSpace(CurrentSessionId) &&
            !string.Equals(state.LastSessionId, CurrentSessionId, StringComparison.OrdinalIgnoreCase))
            return null;

        // 没有任何有价值的状态存在 → 不注入
        var hasAnyState =
            (state.ActiveFiles is { Count: > 0 }) ||
            (state.PendingTodos is { Count: > 0 }) ||
            !string.IsNullOrWhiteSpace(state.TaskContext) ||
            (state.RecentlyUsedTools is { Count: > 0 }) ||
            (state.KnownFacts is { Count: > 0 }) ||
            (state.ResearchNotes is { Count: > 0 }) ||
            !string.IsNullOrWhiteSpace(state.LastReplySummary);

        // This check covers the sections emitted below. LastReasoning and LastTurnInterrupted are
        // never emitted here, so a state holding only those two produces no text.
        if (!hasAnyState)
            return null;

        // 判断本轮是否"续接任务"：是 → 已收集的正文/结论属"任务进展记忆"，应直接使用并从中断处继续；
        // 否 → 那些正文仅属"本会话辅助"，模型仍应以当前文件为准。
        var isContinuation = IsContinuationMessage(currentUserMessage);

        var sb = new StringBuilder();
        // The continuation test picks the header. In continuation mode, cached notes are presented
        // as content to use directly; otherwise they are low-authority reference.
        sb.AppendLine(isContinuation
            ? "## 本会话此前的工作状态（续接模式 — 请直接从上次中断处继续，不要重新读取/检索下方已缓存的内容）"
            : "## 本会话此前的工作状态（低权威参考 — 仅在延续本会话时需要；与用户当前要求或文件实际内容冲突时，以当前要求/重新读取为准）");

        // 非续接且引用了文件时提醒：不能拿状态代替读取
        if (!isContinuation && ReferencesFile(currentUserMessage))
        {
            // Added only outside continuation mode, and only when the message names a document by
            // header or by extension, because the state records paths and sizes but never file
            // bodies.
            sb.AppendLine("**⚠️ 本次消息引用了文件。即使此前读过，也必须实际调用 `fs_read` 读取其内容后再作答；以上状态只记录“读过哪些文件”，不含文件正文，凭它回答会答错或答不出。**");
        }

        // 1. 上次结论（可参考）
        if (!string.IsNullOrEmpty(state.LastReplySummary))
        {
            // The summary is already capped at 500 characters by TrackLastReply.
            sb.AppendLine("**上次结论（可参考，任务已变化时可忽略）**:");
            sb.AppendLine($"  {state.LastReplySummary}");
        }

        // 2. 活跃文件
        if (state.ActiveFiles is { Count: > 0 })
        {
            // 续接模式下，下方「已收集的关键内容」才是已读文件的正文，这里仅是路径+统计 → 不与"基于原文作答"规则冲突
            sb.AppendLine(isContinuation
                ? "**本会话读过的文件（正文见下方「已收集的关键内容」，可直接使用；仅在需要最新版本时才重新 fs_read）**:"
                : "**本会话读过的文件（仅记录路径与元信息，不含文件正文；如需查看/基于其内容作答，必须重新 fs_read）**:");
            // Files appear in stored order, where TrackFileAccess puts newly added files first.
            // Each line shows the path, section count, a size from FormatSize and any known
            // issues.
            foreach (var file in state.ActiveFiles)
            {
                var issues = file.KnownIssues is { Count: > 0 }
                    ? $" ⚠️已知问题: {string.Join(", ", file.KnownIssues)}"
                    : "";
                sb.AppendLine($"  - `{file.Path}` — {file.SectionCount}章节, {FormatSize(file.FileSize)}{issues}");
            }
        }

        // 3. 待完成任务
        if (state.PendingTodos is { Count: > 0 })
        {
            sb.AppendLine($"**未完成的任务**: {string.Join(" → ", state.PendingTodos)}");
        }

        // 4. 任务上下文（仅在没有待完成任务时注入）
        if (!string.IsNullOrWhiteSpace(state.TaskContext))
        {
            if (state.PendingTodos == null || state.PendingTodos.Count == 0)
            {
                sb.AppendLine($"**任务背景**: {state.TaskContext}");
            }
        }

        // 5. 已知事实（可能过时）
        if (state.KnownFacts is { Count: > 0 })
        {
            sb.AppendLine("**本会话已知事实（可能过时，冲突时以实际为准）**:");
            foreach (var fact in state.KnownFacts)
                sb.AppendLine($"  - {fact}");
        }

        // 5.5 已收集的研究笔记 — 上次调研的“任务进展 checkpoint”，避免重调。
        if (state.ResearchNotes is { Count: > 0 })
        {
            // Outside continuation mode, a note is included only when its topic name appears in
            // the message. With no message, nothing is selected.
            var selected = SelectNotesForInjection(state.ResearchNotes, currentUserMessage, isContinuation);
            if (selected.Count > 0)
            {
                sb.AppendLine("**本会话已收集的关键内容（可直接使用，避免重复读取/检索）**:");
                // One budget of 12000 characters covers all notes. For example, with three
                // 5000-character notes, the third is cut to the 2000 left plus a truncation
                // marker. The budget then goes negative and any further note is skipped.
                var budget = 12000;
                foreach (var note in selected)
                {
                    if (budget <= 0) break;
                    var content = note.Content;
                    if (content.Length > budget)
                        content = content[..budget] + "\n…[已截断]…";
                    budget -= content.Length;
                    sb.AppendLine($"  ▶ 【{note.Topic}】(保存于 {note.SavedAt:HH:mm}):");
                    sb.AppendLine(content);
                }
            }
        }

        // 6. 最近使用的工具（避免重复 find_tools）
        if (state.RecentlyUsedTools is { Count: > 0 })
        {
            // TrackToolUsage keeps the most recent tool first, so Take(5) shows the five latest.
            var recent = state.RecentlyUsedTools.Take(5).ToList();
            sb.AppendLine($"**本会话最近使用工具**: {string.Join(", ", recent)}（可直接使用，无需 find_tools 重新搜索）");
        }

        // 7. 时间戳
        if (state.LastSessionId != null)
        {
            // Example: a state 45 minutes old shows the minutes form, and one 150 minutes old
            // shows the hours form with (int)TotalHours = 2. The line is written only when a
            // session ID was recorded.
            var age = DateTime.Now - state.LastUpdated;
            var agoStr = age.TotalMinutes < 1 ? "刚刚" :
                         age.TotalMinutes < 60 ? $"{(int)age.TotalMinutes}分钟前" : $"{(int)age.TotalHours}小时前";
            sb.AppendLine($"*状态更新时间: {agoStr}*");
        }

        sb.AppendLine("**说明**: 以上仅为减少重复劳动的辅助信息，非强制；不确定或需要最新内容时，以重新读取为准。");

        return sb.ToString();
    }

    // ══════════════════════════════════════════════════════
    //  便捷方法（供 AgentService 调用）
    // ══════════════════════════════════════════════════════

    /// <summary>记录一次文件访问（由 AgentService 在工具调用后自动调用）</summary>
    public static void TrackFileAccess(string filePath, long fileSize, int sectionCount = 0, List<string>? knownIssues = null, bool isWrite = false)
    {
        // Loads the current session's state, or starts a new HandoffState when none can be read,
        // and saves the whole object at the end.
        var state = Load() ?? new HandoffState();

        // 去重：同一文件更新而不是重复添加
        var existing = state.ActiveFiles?.FirstOrDefault(f =>
            f.Path.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        // Paths are matched ignoring case. An existing entry is updated in place and keeps its
        // list position. A zero section count or a null issue list leaves the stored value
        // unchanged.
        if (existing != null)
        {
            existing.FileSize = fileSize;
            if (sectionCount > 0) existing.SectionCount = sectionCount;
            if (knownIssues != null) existing.KnownIssues = knownIssues;
            existing.LastAccessTime = DateTime.Now;
        }
        else
        {
            var files = state.ActiveFiles ?? new List<HandoffFileState>();
            // New files go to the front of the list. Once it exceeds 10 entries, the tail is
            // dropped, so an 11th distinct file removes the last one.
            files.Insert(0, new HandoffFileState
            {
                Path = filePath,
                FileSize = fileSize,
                SectionCount = sectionCount,
                KnownIssues = knownIssues ?? new List<string>(),
                LastAccessTime = DateTime.Now
            });
            // 保留最近 N 个
            if (files.Count > MaxRecentFiles)
                files = files.Take(MaxRecentFiles).ToList();
            state.ActiveFiles = files;
        }

        Save(state);
    }

    /// <summary>记录一次工具使用（供 AgentService 在 find_tools 后调用）</summary>
    public static void TrackToolUsage(string toolName)
    {
        var state = Load() ?? new HandoffState();
        var tools = state.RecentlyUsedTools ?? new List<string>();

        // 去重后移到最前
        tools.RemoveAll(t => t == toolName);
        tools.Insert(0, toolName);
        if (tools.Count > MaxRecentTools)
            tools = tools.Take(MaxRecentTools).ToList();

        state.RecentlyUsedTools = tools;
        Save(state);
    }

    /// <summary>记录 AI 本轮的速答摘要（供 AgentService 生成回复后调用）</summary>
    public static void TrackLastReply(string summary)
    {
        if (string.IsNullOrWhiteSpace(summary))
            return;
        var state = Load() ?? new HandoffState();
        var trimmed = summary.Trim();
        // Keeps the first 500 characters of the trimmed summary and appends an ellipsis. A blank
        // summary returns early, so the previous summary is kept.
        if (trimmed.Length > 500)
            trimmed = trimmed[..500] + "…";
        state.LastReplySummary = trimmed;
        Save(state);
    }

    /// <summary>
    /// 记录本轮的推理链/中间思考（供 AgentService 在生成回复后调用）。
    /// 不写入用户可见文件，而是并入会话状态 JSON（按会话隔离）。
    /// 超过 5000 字符时保留开头 800 与结尾 4000 字符。
    /// </summary>
    public static void TrackReasoning(string reasoning)
    {
        if (string.IsNullOrWhiteSpace(reasoning))
            return;
        var state = Load() ?? new HandoffState();
        var trimmed = reasoning.Trim();
        // Example: a 6000-character trace keeps characters 0–799 and the final 4000 (2000–5999),
        // with an omission marker between them. Traces of 5000 characters or fewer are kept whole.
        if (trimmed.Length > 5000)
            trimmed = trimmed[..800] + "\n…[中间省略]…\n" + trimmed[^4000..];
        state.LastReasoning = trimmed;
        Save(state);
    }

    /// <summary>记录一个确认为真的事实（供 AgentService 识别）</summary>
    public static void TrackFact(string fact)
    {
        var state = Load() ?? new HandoffState();
        var facts = state.KnownFacts ?? new List<string>();
        // 去重
        facts.RemoveAll(f => f.Equals(fact, StringComparison.OrdinalIgnoreCase));
        facts.Add(fact);
        if (facts.Count > MaxKnownFacts)
            facts = facts.Skip(facts.Count - MaxKnownFacts).ToList();
        state.KnownFacts = facts;
        Save(state);
    }

    /// <summary>
    /// 标记上一轮是否被中断（File Loop 停止 / 用户取消 / 工具超额）。
    /// 供聊天服务在每个 AI 回合结束时调用，给"继续上次输出"的推理链续接打标。
    /// </summary>
    public static void MarkInterrupted(bool interrupted)
    {
        var state = Load() ?? new HandoffState();
        // Only the flag changes; every other field is saved back as loaded.
        state.LastTurnInterrupted = interrupted;
        Save(state);
    }

    /// <summary>
    /// 便捷方法：记录推理链 + 标记中断状态。
    /// 供流式回复在收尾时一次性写入；为空 / 空白的推理不会覆盖上一份有效推理。
    /// </summary>
    public static void TrackReasoningForResume(string? reasoning, bool interrupted)
    {
        // Blank reasoning leaves LastReasoning as it was and only updates the interrupted flag.
        if (string.IsNullOrWhiteSpace(reasoning))
        {
            MarkInterrupted(interrupted);
            return;
        }

        // Each of the two calls loads and saves the file, so this produces two writes in sequence.
        TrackReasoning(reasoning);
        MarkInterrupted(interrupted);
    }

    /// <summary>更新待办任务列表</summary>
    public static void UpdateTodos(List<string> pendingTodos, string? taskContext = null)
    {
        var state = Load() ?? new HandoffState();
        state.PendingTodos = pendingTodos;
        if (taskContext != null)
            state.TaskContext = taskContext;
        Save(state);
    }

    /// <summary>记录会话开始（由 AgentService 在会话开始时调用）</summary>
    public static void SetSessionId(string sessionId)
    {
        var state = Load() ?? new HandoffState();
        // This stored ID is what BuildContextPrompt compares with CurrentSessionId, and what
        // migration matches in legacy project-level files.
        state.LastSessionId = sessionId;
        Save(state);
    }

    /// <summary>保存一条研究笔记（协议化研究 checkpoint，供下次注入）</summary>
    public static void SaveResearchNote(string topic, string content)
    {
        var state = Load() ?? new HandoffState();
        var notes = state.ResearchNotes ?? new List<ResearchNote>();
        // Topics are replaced by exact, case-sensitive match. The new note is appended, so the cap
        // of 6 drops the oldest notes from the front.
        notes.RemoveAll(n => n.Topic == topic);
        var trimmed = content?.Trim() ?? "";
        if (trimmed.Length > MaxResearchNoteLength) trimmed = trimmed[..MaxResearchNoteLength] + "\n…[已截断]…";
        // Empty or null content returns before Save, so nothing is written for it.
        if (string.IsNullOrEmpty(trimmed))
            return;
        notes.Add(new ResearchNote { Topic = topic, Content = trimmed, SavedAt = DateTime.Now });
        if (notes.Count > MaxResearchNotes)
            notes = notes.Skip(notes.Count - MaxResearchNotes).ToList();
        state.ResearchNotes = notes;
        Save(state);
    }

    // ══════════════════════════════════════════════════════
    //  注入判定 / 常量
    // ══════════════════════════════════════════════════════

    /// <summary>本轮消息是否引用了文件（前端附加的文件头或带文件扩展名）。</summary>
    private static bool ReferencesFile(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        // Both the full-width and the ASCII colon forms of the attached-file header are checked
        // before falling back to the extension pattern.
        if (message.Contains("📄 文件:") || message.Contains("📄 文件：")) // 含前端附加的文件头
            return true;
        // The word boundary after the extension means "paper.pdf," matches but "notes.mdx" does
        // not.
        return System.Text.RegularExpressions.Regex.IsMatch(message,
            @"\.(pdf|docx|doc|docm|xlsx|xls|xlsm|pptx|pptm|md|txt|csv|json|xml|tex|bib)\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>本轮是否“续接任务”（很短 & 含续接指代）。</summary>
    private static bool IsContinuationMessage(string? message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;
        var t = message.Trim();
        // A message longer than 24 characters after trimming is never a continuation, whatever it
        // contains.
        if (t.Length > 24)
            return false;
        // The Chinese keywords match anywhere in the short message. "continue" and "go on" count
        // only when they are the whole trimmed message, ignoring case.
        return t.Contains("继续") || t.Contains("接着") || t.Contains("上次") || t.Contains("刚才") ||
               t.Contains("中断") || t.Contains("未完成") || t.Contains("没写完") || t.Contains("再写") ||
               t.Contains("接着做") || t.Contains("往下") ||
               t.Equals("continue", StringComparison.OrdinalIgnoreCase) ||
               t.Equals("go on", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>选取注入笔记：续接模式取最近几条；否则匹配消息中提及的文件名/主题。</summary>
    private static List<ResearchNote> SelectNotesForInjection(List<ResearchNote> all, string? currentUserMessage, bool isContinuation)
    {
        if (all == null || all.Count == 0)
            return new List<ResearchNote>();
        // TakeLast(6) returns every note, since storage caps the list at 6.
        if (isContinuation)
            return all.TakeLast(6).ToList();
        if (string.IsNullOrWhiteSpace(currentUserMessage))
            return new List<ResearchNote>();
        // Matching uses lowercased text. For the topic "read:docs/paper.pdf", the name is
        // "docs/paper.pdf" and the file part is "paper.pdf", so a message mentioning "Paper.pdf"
        // selects the note.
        var msg = currentUserMessage.ToLowerInvariant();
        return all.Where(n =>
        {
            // 主题里的文件名（冒号后那段）出现在本轮消息中 → 注入。
            // 理由：用户既然还在讨论它，其已读/已收集的关键内容就值得带上。
            var topic = n.Topic ?? "";
            // Only the text after the first colon is used; a topic with no colon is used whole.
            // Names shorter than 2 characters never match.
            var name = topic.Contains(':') ? topic[(topic.IndexOf(':') + 1)..] : topic;
            if (name.Length < 2)
                return false;
            var file = Path.GetFileName(name); // 去掉路径部分，只取文件名
            // The bare file name is tried only if it has at least 3 characters. Otherwise the
            // whole name after the colon must appear in the message.
            if (file.Length >= 3 && msg.Contains(file.ToLowerInvariant()))
                return true;
            return msg.Contains(name.ToLowerInvariant());
        }).ToList();
    }

    /// <summary>批量保存研究笔记（FinishFileToolLoopAsync 收尾使用，避免重复读写）</summary>
    public static void SaveResearchNotes(IEnumerable<(string topic, string content)>? notes)
    {
        // Materialises the sequence once, so it can be counted and then iterated.
        var noteList = notes?.ToList();
        if (noteList == null || noteList.Count == 0)
            return;

        try
        {
            var state = Load() ?? new HandoffState();
            var existingNotes = state.ResearchNotes ?? new List<ResearchNote>();

            foreach (var (topic, content) in noteList)
            {
                // Entries with a blank topic or blank content are skipped. SaveResearchNote, by
                // contrast, checks only the content.
                if (string.IsNullOrWhiteSpace(topic) || string.IsNullOrWhiteSpace(content))
                    continue;
                // Each note replaces any earlier note with the same topic, including one added
                // earlier in this batch. The cap of 6 is applied once after the loop, so the 6
                // notes that remain may all come from this batch.
                existingNotes.RemoveAll(n => n.Topic == topic);
                var trimmed = content.Trim();
                if (trimmed.Length > MaxResearchNoteLength)
                    trimmed = trimmed[..MaxResearchNoteLength] + "\n…[已截断]…";
                existingNotes.Add(new ResearchNote { Topic = topic, Content = trimmed, SavedAt = DateTime.Now });
            }

            if (existingNotes.Count > MaxResearchNotes)
                existingNotes = existingNotes.Skip(existingNotes.Count - MaxResearchNotes).ToList();
            state.ResearchNotes = existingNotes;
            Save(state);
        }
        catch (Exception) { }
    }

    private static string FormatSize(long bytes)
    {
        // Uses 1024-based units with one decimal place: 512 gives "512B", 1536 gives "1.5KB" and
        // 3145728 gives "3.0MB".
        return bytes >= 1024
            ? bytes >= 1024 * 1024 ? $"{bytes / 1048576.0:F1}MB" : $"{bytes / 1024.0:F1}KB"
            : $"{bytes}B";
    }
}

/// <summary>交接状态数据模型（存为 JSON）</summary>
public class HandoffState
{
    /// <summary>最后会话 ID</summary>
    public string? LastSessionId { get; set; }

    /// <summary>当前任务背景描述（可选，如"润色 draft_01.pdf 的第三章"）</summary>
    public string? TaskContext { get; set; }

    /// <summary>上一轮 AI 的速答摘要（≤500 字，便于续接判断消息是否指代之前的结果）</summary>
    public string? LastReplySummary { get; set; }

    /// <summary>
    /// 本轮的推理链 / 中间思考（仅在本会话内续接用，不跨会话）。
    /// 由 TrackReasoning 写入，用于下一轮模型"自己也想不起来刚思考了什么"时自我接续。
    /// </summary>
    public string? LastReasoning { get; set; }

    /// <summary>最近一轮是否被中断（File Loop 停止 / 用户取消 / 工具调用超额）。
    /// true 时下一轮的系统提示会明确要求模型接着刚才的工具输出继续。</summary>
    public bool LastTurnInterrupted { get; set; }

    /// <summary>待完成的任务队列</summary>
    public List<string>? PendingTodos { get; set; }

    /// <summary>本会话活跃总览 — 最近访问/检索的文件列表</summary>
    public List<HandoffFileState>? ActiveFiles { get; set; }

    /// <summary>本会话最近使用的工具列表（去重后保留）</summary>
    public List<string>? RecentlyUsedTools { get; set; }

    /// <summary>本会话已知的事实列表（本会话内检索过的信息，可能过时，仅作延续时的线索）</summary>
    public List<string>? KnownFacts { get; set; }

    /// <summary>研究笔记 — 上次调研的"任务进展 checkpoint"，供下次回访注入，避免重调。</summary>
    public List<ResearchNote>? ResearchNotes { get; set; }

    /// <summary>最后更新时间</summary>
    public DateTime LastUpdated { get; set; } = DateTime.Now;
}

/// <summary>研究笔记 — 内部 checkpoint</summary>
public class ResearchNote
{
    /// <summary>笔记主题（文件名或对象，用于注入匹配）</summary>
    public string Topic { get; set; } = "";

    /// <summary>笔记内容（研究结论摘要）</summary>
    public string Content { get; set; } = "";

    /// <summary>保存时间</summary>
    public DateTime SavedAt { get; set; } = DateTime.Now;
}

/// <summary>单个文件在交接状态中的摘要</summary>
public class HandoffFileState
{
    /// <summary>文件路径</summary>
    public string Path { get; set; } = "";

    /// <summary>文件大小（字节）</summary>
    public long FileSize { get; set; }

    /// <summary>章节数</summary>
    public int SectionCount { get; set; }

    /// <summary>已知问题列表</summary>
    public List<string> KnownIssues { get; set; } = new();

    /// <summary>最后访问时间</summary>
    public DateTime LastAccessTime { get; set; }
}
