/*
 * Tracks, per session, output files written under the workspace's _temp directory and offers to
 * move them into an existing project. Record adds a full path to the current session's set, or to
 * the "background" set when there is no session. GetOutputs returns the ones that still exist.
 * MigrateToProjectAsync builds a move plan, asks the user a single choice question, moves the
 * files and removes the moved ones from the registry. The registry and its sets are only touched
 * under _lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 临时产出登记 + 会话结束时的迁移询问。
/// Agent 把话在对话框里说完 ≠ 事情做完：临时查询类工作（各种检索结果、探针
/// 输出）落到了 _temp 而没被整理就结束，用户以为"什么都没干"。本服务
/// 询问一次：要不要把这些临时产出迁移进一个项目。
/// </summary>
public static class TempOutputService
{
    public const string TempRootName = "_temp";

    private static string TempRootAbs() =>
        Path.Combine(Path.GetFullPath(WorkspaceService.GetWorkspaceDir()), TempRootName);

    /// <summary>判断路径是否位于工作区的 _temp 目录下。</summary>
    public static bool IsUnderTempRoot(string absPath)
    {
        if (string.IsNullOrWhiteSpace(absPath)) return false;
        try
        {
            // Both paths are trimmed, and the root must be followed by a separator. This rejects
            // the _temp folder itself and a sibling such as _temp2\a.txt.
            var root = TempRootAbs().TrimEnd('\\', '/');
            var p = Path.GetFullPath(absPath).TrimEnd('\\', '/');
            return p.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>登记：当前会话在 _temp 下落了一个产出文件。</summary>
    public static void Record(string absPath)
    {
        if (!IsUnderTempRoot(absPath)) return;
        // Work done outside any session is grouped under the fixed key "background".
        var sid = SessionContext.CurrentSessionId ?? "background";
        string full;
        try { full = Path.GetFullPath(absPath); } catch { return; }
        lock (_lock)
        {
            if (!_bySession.TryGetValue(sid, out var set))
                _bySession[sid] = set = new(StringComparer.OrdinalIgnoreCase);
            set.Add(full);
        }
    }

    public static List<string> GetOutputs(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return new();
        lock (_lock)
        {
            // Returns a new sorted list, so callers can iterate it outside the lock while Record
            // keeps adding.
            if (!_bySession.TryGetValue(sessionId, out var set)) return new();
            // 只返回登记过且仍然存在的文件
            return set.Where(File.Exists).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    public static void PurgeSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        lock (_lock) _bySession.Remove(sessionId);
    }

    /// <summary>向用户发一次迁移确认。返回给前台的提示文字（无产出则 null）。</summary>
    public static async Task<string?> MigrateToProjectAsync(string sessionId, string projectName)
    {
        // The checks run in this order: no outputs yields null, and a blank project name or a
        // missing project directory returns a message without moving anything.
        var outs = GetOutputs(sessionId);
        if (outs.Count == 0) return null;
        if (string.IsNullOrWhiteSpace(projectName))
            return "未指定项目，临时产出保持原样，未做任何改动。";

        // 先解析目标项目目录：已存在才继续
        var wsRoot = Path.GetFullPath(WorkspaceService.GetWorkspaceDir());
        var projectDir = Path.GetFullPath(Path.Combine(wsRoot, projectName));
        if (!Directory.Exists(projectDir))
            return $"项目目录不存在：{projectName}，临时产出保持原样，未做任何改动。";

        // 计划 = 去掉临时目录下的第一级目录，其余结构放到项目根下
        var plan = outs.Select(src =>
        {
            // For example, _temp\search\sub\a.csv splits into [search, sub, a.csv] and targets
            // sub\a.csv under the project, while a file directly in _temp keeps just its name.
            var rel = Path.GetRelativePath(TempRootAbs().TrimEnd('\\', '/'), src)
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToList();
            var target = rel.Count >= 2
                ? Path.Combine(rel.Skip(1).ToArray()) : rel[0];
            // 防穿越：拼出来仍须在 projectDir 内
            var dst = Path.GetFullPath(Path.Combine(projectDir, target));
            if (!dst.StartsWith(projectDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                dst = Path.Combine(projectDir, Path.GetFileName(src));
            return (Src: src, Dst: dst);
        }).ToList();

        // Only the first ten planned moves are listed, and the question then states how many more
        // there are.
        var listText = string.Join("\n", plan
            .Take(10).Select(p => $"- `{Path.GetFileName(p.Src)}` → `{Path.GetRelativePath(wsRoot, p.Dst)}`"));
        var q = $"本会话在临时目录有 {plan.Count} 个产出，绑定项目「{projectName}」后是否归入该项目？\n{listText}" +
                (plan.Count > 10 ? $"\n- …另有 {plan.Count - 10} 个" : "") +
                "\n只搬本会话登记的产出文件，不会动临时目录里的其他内容。请选择：";

        // Unattended sessions return before any question is sent, leaving every file in place.
        if (SessionContext.CurrentUnattended)
            return $"无人值守场景不弹迁移确认卡，{plan.Count} 个临时产出保持原样未迁移。";

        QuestionResult r;
        try
        {
            r = await AgentInteractionService.Instance.AskQuestionAsync(new QuestionRequest
            {
                Question = q,
                Type = QuestionType.Choice,
                Options = new[] { $"归入项目「{projectName}」", "保持在临时目录" },
                AllowCustom = false,
                ToolName = "temp_outputs_migrate",
                ToolInputPreview = plan[0].Dst
            });
        }
        catch
        {
            return $"迁移确认不可用，{plan.Count} 个临时产出保持原样未迁移。";
        }
        // Declining, or an answer containing 保持 as the second option does, leaves everything
        // untouched.
        if (!r.Confirmed || (r.FinalAnswer ?? "").Contains("保持"))
            return $"按用户选择，{plan.Count} 个临时产出保持在临时目录，未做任何改动。";

        // 执行：移动 + 覆盖快照 + 释放登记
        var okN = 0;
        var failN = 0;
        var moved = new List<string>();
        var movedSources = new List<string>();
        foreach (var (src, dst) in plan)
        {
            try
            {
                // A file that disappeared between planning and execution is skipped and not
                // counted as a failure.
                if (!File.Exists(src)) continue;
                var final = EnsureFreePath(dst);
                var parent = Path.GetDirectoryName(final);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                // EnsureFreePath returns the original path only when all 999 suffixed names are
                // taken, so the target can still exist here, and in that case a snapshot of the
                // existing file is taken first.
                if (File.Exists(final)) FileVersionStore.SnapshotIfVersioned(final, "temp_migrate_overwrite");
                File.Move(src, final);
                WriteLedger.Record(final, "temp_migrate");
                moved.Add($"`{Path.GetFileName(src)}` → `{Path.GetRelativePath(wsRoot, final)}`");
                movedSources.Add(src);
                okN++;
            }
            catch { failN++; }
        }
        // Only sources that were actually moved leave the registry, so failed ones stay registered
        // and a later call can offer them again.
        lock (_lock)
        {
            if (sessionId != null && _bySession.TryGetValue(sessionId, out var set))
            {
                foreach (var s in movedSources) set.Remove(s);
            }
        }
        var listTextOk = string.Join("\n", moved.Take(10).Select(m => "- " + m));
        // Reports failure only when nothing moved. Otherwise it lists up to ten moves and appends
        // the failure count if there is one.
        return okN == 0
            ? $"迁移未成功（{failN} 个文件保持原样），请检查权限或磁盘状态。"
            : $"✅ 已将 {okN} 个临时产出归入项目「{projectName}」{(failN > 0 ? $"，{failN} 个未能移动" : "")}\n" + listTextOk;
    }

    /// <summary>
    /// Returns the path unchanged if neither a file nor a directory occupies it. For report.md it
    /// otherwise tries report_1.md, report_2.md and so on up to report_999.md, and falls back to
    /// the original path if all of them are taken.
    /// </summary>
    private static string EnsureFreePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? ""; var stem = Path.GetFileNameWithoutExtension(path); var ext = Path.GetExtension(path);
        for (var i = 1; i <= 999; i++)
        {
            var c = Path.Combine(dir, $"{stem}_{i}{ext}");
            if (!File.Exists(c) && !Directory.Exists(c)) return c;
        }
        return path;
    }

    /// <summary>
    /// Maps a session id to the full paths recorded for it; both keys and paths compare
    /// case-insensitively.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<string>> _bySession = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _lock = new();
}
