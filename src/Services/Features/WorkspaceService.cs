/*
 * Decides where file work happens for the current conversation session and keeps project AGENTS.md
 * files current. The effective directory is a project folder inside the workspace root when one is
 * bound, otherwise a per-session temporary folder, otherwise the root. Session state comes from
 * SessionContext, with a process-wide dictionary as a fallback store for temporary folders keyed
 * by session ID. LoadProjectContext concatenates AGENTS.md files from the project, its ancestors
 * and the root, while UpdateProjectSummary, called directly or through the debounced
 * ScheduleSummaryUpdate, rewrites only the generated summary section.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features;

public static class WorkspaceService
{
    // 当前活跃项目名 — 每个对话会话独立绑定，委托 SessionContext。
    public static string? ActiveProjectName
    {
        get => SessionContext.CurrentProjectName;
        // With no current session the setter does nothing. A non-blank name clears the temporary
        // folder both on the session object and in the dictionary, but clearing the name leaves
        // any temporary folder in place.
        set { var s = SessionContext.Current; if (s != null) { s.ActiveProjectName = value;
                // 绑定项目时清掉临时目录（项目优先）
                if (!string.IsNullOrWhiteSpace(value)) { s.TempWriteBase = null; ClearSessionTempWriteBase(s.SessionId); }
              } }
    }

    // 临时目录写入基准 — 每个会话独立
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _tempWriteBases = new(StringComparer.OrdinalIgnoreCase);

    public static void SetSessionTempWriteBase(string sessionId, string? absDir)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // A blank directory removes the entry. A non-blank one is stored and also copied onto the
        // current session object, but only if that is the session being set, compared
        // case-insensitively.
        if (string.IsNullOrWhiteSpace(absDir)) _tempWriteBases.TryRemove(sessionId, out _);
        else
        {
            _tempWriteBases[sessionId] = absDir;
            var s = SessionContext.Current;
            if (s != null && string.Equals(s.SessionId, sessionId, StringComparison.OrdinalIgnoreCase))
                s.TempWriteBase = absDir;
        }
    }

    public static string? GetSessionTempWriteBase(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return null;
        return _tempWriteBases.TryGetValue(sessionId, out var v) ? v : null;
    }

    public static void ClearSessionTempWriteBase(string sessionId)
    {
        if (!string.IsNullOrWhiteSpace(sessionId))
            _tempWriteBases.TryRemove(sessionId, out _);
    }

    public static string? CurrentTempWriteBase
    {
        get
        {
            // The session object's own value wins, and the dictionary is consulted only when it is
            // blank.
            var current = SessionContext.CurrentTempWriteBase;
            if (!string.IsNullOrWhiteSpace(current)) return current;
            return GetSessionTempWriteBase(SessionContext.CurrentSessionId);
        }
    }

    /// <summary>返回工作区根目录（来自 WorkspaceConfig）。</summary>
    public static string GetWorkspaceDir()
    {
        return WorkspaceConfig.Load().GetEffectivePath();
    }

    /// <summary>返回当前有效的工作目录。
    /// 优先级：项目名 > 当前会话的临时目录 > 工作区根目录。</summary>
    public static string GetEffectiveDir()
    {
        var ws = GetWorkspaceDir();
        var proj = ActiveProjectName;
        // 项目名绑定优先：tempWriteBase 仅在没有项目绑定时才当作回退。
        if (string.IsNullOrWhiteSpace(proj))
        {
            var tempWrite = CurrentTempWriteBase;
            if (!string.IsNullOrWhiteSpace(tempWrite)) return tempWrite;
            return ws;
        }
        try
        {
            // Example: workspace D:\W and project "..\Other" resolve to D:\Other, which is outside
            // D:\W\, so the root is returned instead. Appending the separator before the prefix
            // test stops a sibling such as D:\W2 from passing as inside D:\W. Path errors also
            // fall back to the root.
            var full = Path.GetFullPath(Path.Combine(ws, proj));
            var wsFull = Path.GetFullPath(ws).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.StartsWith(wsFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || full.Equals(wsFull, StringComparison.OrdinalIgnoreCase) ? full : ws;
        }
        catch { return ws; }
    }

    // ========== 项目上下文加载器 ==========
    // 加载顺序: 当前项目 → 父目录 → 全局工作区的 AGENTS.md
    public static string? LoadProjectContext()
    {
        var workspace = GetWorkspaceDir();
        var projDir = ActiveProjectName;
        var contexts = new List<string>();

        // 1. 当前项目目录的 AGENTS.md
        if (!string.IsNullOrWhiteSpace(projDir))
        {
            var projAgents = Path.Combine(workspace, projDir, "AGENTS.md");
            if (File.Exists(projAgents))
                contexts.Add(File.ReadAllText(projAgents, Encoding.UTF8));

            // 2. 父目录的 AGENTS.md (递归向上查找)
            try
            {
                var parent = Path.GetDirectoryName(Path.Combine(workspace, projDir));
                // Walks upward from the project's parent, adding each ancestor's AGENTS.md under a
                // heading. It stops at the root itself, which is handled below, or once the path
                // no longer starts with the root string.
                while (parent != null && parent.StartsWith(workspace) && parent != workspace)
                {
                    var parentAgents = Path.Combine(parent, "AGENTS.md");
                    if (File.Exists(parentAgents))
                    {
                        var content = File.ReadAllText(parentAgents, Encoding.UTF8);
                        contexts.Add($"## 上级目录: {Path.GetFileName(parent)}\n\n{content}");
                    }
                    parent = Path.GetDirectoryName(parent);
                }
            }
            catch { }
        }

        // 3. 全局工作区 AGENTS.md (与第一条内容相同时跳过)
        var globalAgents = Path.Combine(workspace, "AGENTS.md");
        if (File.Exists(globalAgents))
        {
            var globalContent = File.ReadAllText(globalAgents, Encoding.UTF8);
            // The root file is skipped only when its text equals the first collected entry, which
            // is the project's raw AGENTS.md when that file exists.
            if (contexts.Count == 0 || !contexts[0].Equals(globalContent))
                contexts.Add($"## 全局上下文\n\n{globalContent}");
        }

        if (contexts.Count <= 0) return null;
        // Null means no file was found; otherwise entries are joined with rule separators in the
        // order project, nearest ancestor first, then root.
        return string.Join("\n\n---\n\n", contexts);
    }

    // ========== 项目 AGENTS.md 模板生成 ==========
    // 已存在的 AGENTS.md 不覆盖。
    public static void CreateProjectContextTemplate(string projectDir, string projectName)
    {
        var p = Path.Combine(projectDir, "AGENTS.md");
        // An existing file is never overwritten, so user edits survive. The write and the summary
        // that follows are best-effort, and any IO errors are swallowed.
        if (File.Exists(p)) return;
        var content = $"# {projectName}\n\n" +
            "## 项目概述\n_(Agent 了解项目后自动填充：研究目标、背景、预期产出)_\n\n" +
            "## 行为规则\n_(类似 CLAUDE.md 的行为指令，Agent 必须遵守。由用户或 Agent 根据项目需要设定。示例：)_\n" +
            "<!--\n- 所有回复使用中文\n- 优先使用 LaTeX 而非 Word 撰写论文\n- 参考文献格式统一用 GB/T 7714\n" +
            "- 数据图表使用 matplotlib，不用 Excel\n-->\n\n" +
            "## 工作约定\n_(Agent 发现项目工作流、命名规范、格式偏好后自动记录)_\n\n" +
            "## 关键文件\n_(Agent 识别核心文件后自动添加，标注用途)_\n\n" +
            "## 备注\n_(需要长期记住的重要事项、截止日期、特殊要求)_\n\n" +
            "---\n*AGENTS.md — 每次会话自动加载到 Agent 上下文。Agent 发现新信息时主动用 fs_section 更新对应 section。*";
        try
        {
            File.WriteAllText(p, content, Encoding.UTF8);
            UpdateProjectSummary(projectDir);  // 自动摘要
        }
        catch { }
    }

    // ========== 项目摘要自动更新 ==========
    // 设计原则:
    //   1. 摘要只在 AGENTS.md 的 "## 📊 项目摘要" section 里更新
    //   2. section 标题 ## xxx，下一个 ## 或文件尾 = section 边界
    //   3. 不碰其他内容 — 用户配置/行为规则/工作约定 完全不变
    //   4. 通过 ScheduleSummaryUpdate 防抖更新
    //   5. 摘要内容简洁: 文件数、总大小、最近修改、文件类型分布

    private static CancellationTokenSource? _summaryCts;
    private static readonly object _summaryLock = new();

    public static void ScheduleSummaryUpdate()
    {
        lock (_summaryLock)
        {
            // Debounce: each call cancels the pending run and starts a fresh 5-second wait, so a
            // burst of calls produces one update five seconds after the last. The lock keeps
            // concurrent callers from swapping the token source at the same time.
            _summaryCts?.Cancel();
            _summaryCts?.Dispose();
            _summaryCts = new CancellationTokenSource();
            var ct = _summaryCts.Token;
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(5000, ct);
                    if (ct.IsCancellationRequested) return;
                    var active = ActiveProjectName;
                    if (string.IsNullOrWhiteSpace(active)) return;
                    var projectDir = GetEffectiveDir();
                    // Skips when the effective directory has fallen back to the root, for example
                    // because the project name resolves outside it, so the root's AGENTS.md is not
                    // summarized this way.
                    if (string.Equals(projectDir, GetWorkspaceDir(), StringComparison.OrdinalIgnoreCase)) return;
                    if (!Directory.Exists(projectDir)) return;
                    UpdateProjectSummary(projectDir);
                }
                catch (OperationCanceledException) { }
                catch (Exception) { }
            });
        }
    }

    public static void UpdateProjectSummary(string projectDir)
    {
        try
        {
            var agentsPath = Path.Combine(projectDir, "AGENTS.md");
            var projectName = Path.GetFileName(projectDir);

            // 收集文件统计
            var allFiles = Directory.GetFiles(projectDir, "*", SearchOption.AllDirectories)
                .Select(f => new FileInfo(f))
                .Where(f => !f.Name.StartsWith("."))
                .ToList();
            // Every subfolder is searched, and only files whose own name starts with a dot are
            // excluded, so files inside dot-named folders still count. The five newest are taken,
            // but only four are listed below.
            var fileCount = allFiles.Count;
            var totalSize = allFiles.Sum(f => f.Length);
            var recentFiles = allFiles.OrderByDescending(f => f.LastWriteTime).Take(5).ToList();
            // Extensions are grouped case-insensitively, and at most six types appear, most
            // frequent first. Extensionless files are left out of this list but still count in the
            // total.
            var fileTypes = allFiles
                .GroupBy(f => Path.GetExtension(f.Name).ToLowerInvariant())
                .Where(g => !string.IsNullOrEmpty(g.Key))
                .OrderByDescending(g => g.Count())
                .Take(6)
                .Select(g => $"{g.Key}({g.Count()})");

            // 构建摘要 section（纯摘要，绝对不含用户内容）
            var sb = new StringBuilder();
            sb.AppendLine("## 📊 项目摘要");
            sb.AppendLine($"_自动刷新 · {DateTime.Now:yyyy-MM-dd HH:mm} · 此section由系统自动更新，Agent无需手动编辑_");
            sb.AppendLine($"- {fileCount} 个文件 · {FormatSize(totalSize)}" + (fileTypes.Any() ? " · " + string.Join(" ", fileTypes) : ""));

            if (recentFiles.Count > 0)
            {
                var recent = string.Join(" · ", recentFiles.Take(4).Select(f =>
                {
                    // The relative path comes from deleting the project path text wherever it
                    // occurs in the full name and then stripping leading separators.
                    var rel = f.FullName.Replace(projectDir, "").TrimStart('\\', '/');
                    return $"`{rel}` {FormatTime(f.LastWriteTime)}";
                }));
                sb.AppendLine($"- 最近: {recent}");
            }

            var summaryContent = sb.ToString();

            // 读取现有 AGENTS.md，只替换摘要 section
            if (File.Exists(agentsPath))
            {
                var existing = File.ReadAllText(agentsPath, Encoding.UTF8);
                var sectionStart = existing.IndexOf("## 📊 项目摘要");

                if (sectionStart >= 0)
                {
                    // 找摘要 section 的边界: 从当前位置到下一个 "\n## " 或文件尾
                    var sectionEnd = existing.IndexOf("\n## ", sectionStart + 1, StringComparison.Ordinal);
                    string before = existing[..sectionStart];
                    string after = sectionEnd >= 0 ? existing[sectionEnd..] : "";

                    // 只替换摘要 section，其他内容保持不变
                    File.WriteAllText(agentsPath, before.TrimEnd() + "\n\n" + summaryContent + after, Encoding.UTF8);
                }
                else
                {
                    // 没有摘要 section —— 追加到文件末尾
                    File.WriteAllText(agentsPath, existing.TrimEnd() + "\n\n" + summaryContent, Encoding.UTF8);
                }
            }
            else
            {
                // AGENTS.md 不存在 —— 创建完整模板
                var template = $"# {projectName}\n\n## 项目概述\n_(Agent 了解项目后自动填充)_\n\n" +
                    "## 行为规则\n_(类似 CLAUDE.md 的行为指令。由用户或 Agent 设定。示例：所有回复使用中文、优先用 LaTeX、参考文献 GB/T 7714)_\n\n" +
                    "## 工作约定\n_(格式偏好、命名规范、工作流 — Agent 发现后自动记录)_\n\n" +
                    "## 备注\n_(需要长期记住的事项)_\n\n" +
                    "---\n*AGENTS.md — 每次会话自动加载，Agent 发现新信息时用 fs_section 更新。*\n\n" + summaryContent;
                // When no AGENTS.md exists, a shorter template is created with the summary at its
                // end.
                File.WriteAllText(agentsPath, template, Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// Uses binary units with thresholds at 1024: 800 gives "800B", 1536 gives "1.5KB", 5,242,880
    /// gives "5.0MB", and sizes from 1 GiB up use two decimals.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes < 1024 * 1024 ? (bytes < 1024 ? $"{bytes}B" : $"{bytes / 1024.0:F1}KB") :
        bytes < 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024):F1}MB" :
        $"{bytes / (1024.0 * 1024 * 1024):F2}GB";

    private static string FormatTime(DateTime dt)
    {
        // Example: a file written 90 minutes ago is 1.5 hours old, truncated to "1小时前". Future
        // times give a negative difference and fall into the first branch. From seven days on, a
        // month-day time without the year is shown.
        var diff = DateTime.Now - dt;
        if (diff.TotalMinutes < 1) return "刚刚";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}分钟前";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}小时前";
        if (diff.TotalDays < 7) return $"{(int)diff.TotalDays}天前";
        return dt.ToString("MM-dd HH:mm");
    }
}
