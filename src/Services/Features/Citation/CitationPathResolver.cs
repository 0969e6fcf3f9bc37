/*
 * Maps a path string from the user or model to an absolute path. ResolveExistingFile accepts a
 * rooted path only if that file exists. Otherwise it walks the lazily built Candidates sequence
 * and stops at the first existing file, so the costlier subdirectory scan runs only when earlier
 * probes miss. ResolveOutputPath picks a location without checking existence.
 */
namespace AcademicPaperAssistant.Services.Features.Citation;

/// <summary>
/// 引用文件路径解析 —— 把用户/模型写的路径统一解析为绝对路径。
///
/// 相对路径若直接按进程当前目录解析几乎必然找不到，因此统一由此类解析，按优先级支持：
///   · 绝对路径
///   · 相对当前项目（工作区/&lt;项目&gt;/&lt;rel&gt;）
///   · 相对当前工作区（工作区/&lt;rel&gt;）
///   · 工作区下一到两层子目录内的同名文件
///   · 最后相对进程当前目录兜底
///
/// 写入类（insert）则只负责「确定一个合理的输出路径」，文件不需要已存在。
/// </summary>
internal static class CitationPathResolver
{
    /// <summary>
    /// 解析一个已经存在的输入文件（docx / md / txt）。
    /// 命中返回绝对路径，未命中返回 null。
    /// </summary>
    public static string? ResolveExistingFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Trims whitespace first and then surrounding double quotes, so a pasted path wrapped in
        // quotes resolves like the bare path.
        path = path.Trim().Trim('"');

        if (Path.IsPathRooted(path))
        {
            // 仍然只接受真实存在的文件（不放宽为任意绝对路径写入）
            return File.Exists(path) ? Path.GetFullPath(path) : null;
        }

        foreach (var cand in Candidates(path))
        {
            if (File.Exists(cand)) return cand;
        }
        return null;
    }

    /// <summary>
    /// 解析一个「准备写入的输出路径」（insert 用）。
    /// 文件不需要已存在：找到「父目录」确定位置即可（缺失的目录由调用方按需创建）。
    /// 规则：
    ///   · 绝对路径 → 原样
    ///   · 相对路径 + 提供了源文件 → 解析到源文件所在目录下
    ///     （源文件在 ws/proj/sub/paper.md 时，"result.md" 落到 ws/proj/sub/）
    ///   · 其余情况 → 当前工作区/项目 + 该相对路径
    /// </summary>
    public static string ResolveOutputPath(string path, string? inputFilePath = null)
    {
        // Blank input is returned as given rather than resolved, with null becoming "", so callers
        // must check for an empty result.
        if (string.IsNullOrWhiteSpace(path)) return path ?? "";
        path = path.Trim().Trim('"');

        if (Path.IsPathRooted(path)) return Path.GetFullPath(path);

        if (!string.IsNullOrWhiteSpace(inputFilePath) && Path.IsPathRooted(inputFilePath))
        {
            var inputDir = Path.GetDirectoryName(inputFilePath);
            // 相对路径不带目录，或其末级目录与源文件所在目录同名时，只取文件名放到源文件目录下。
            if (!string.IsNullOrEmpty(inputDir))
            {
                var rel = Path.GetDirectoryName(path);
                // Example: with source C:\ws\proj\sub\paper.md, both "result.md" and
                // "sub\result.md" become C:\ws\proj\sub\result.md, while "out\result.md" falls
                // through to the project directory below.
                if (string.IsNullOrEmpty(rel) || string.Equals(
                        Path.GetFileName(rel), Path.GetFileName(inputDir), StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(Path.Combine(inputDir, Path.GetFileName(path)));
                }
            }
        }

        // Without an active project name, the relative path is placed under the workspace root.
        var ws = WorkspaceService.GetWorkspaceDir();
        var proj = WorkspaceService.ActiveProjectName;
        string projDir = !string.IsNullOrWhiteSpace(proj)
            ? Path.Combine(ws, proj)
            : ws;
        return Path.GetFullPath(Path.Combine(projDir, path));
    }

    /// <summary>
    /// 路径候选列表 —— 按此优先级依次构造并逐个 File.Exists。
    /// relativePath 已保证是相对路径（含正斜杠/反斜杠）。
    /// </summary>
    private static IEnumerable<string> Candidates(string relativePath)
    {
        var ws = WorkspaceService.GetWorkspaceDir();
        var proj = WorkspaceService.ActiveProjectName;

        // ① 工作区/项目/<rel>
        if (!string.IsNullOrWhiteSpace(proj))
        {
            yield return Path.GetFullPath(Path.Combine(ws, proj, relativePath));
        }
        // ② 工作区/<rel>
        yield return Path.GetFullPath(Path.Combine(ws, relativePath));

        // ③ 在工作区下一到两层子目录内匹配同名文件。
        //    枚举失败（无权限等）时静默跳过，不影响主流程。
        var target = relativePath.TrimStart('\\', '/');
        // Level-one hits are yielded before that directory's own subdirectories are checked, and
        // among siblings the first match in enumeration order wins.
        foreach (var dir in SafeDirs(ws))
        {
            var hit1 = Path.Combine(dir, target);
            if (File.Exists(hit1)) yield return hit1;

            foreach (var sub in SafeDirs(dir))
            {
                var hit2 = Path.Combine(sub, target);
                if (File.Exists(hit2)) yield return hit2;
            }
        }

        // ④ 最后一道兜底：相对当前工作目录解析一次（CLI 场景可能是对的）
        string? cwd = null;
        // The value is computed in its own try because yield return is not allowed inside a try
        // block that has a catch. An invalid path just drops this candidate.
        try { cwd = Path.GetFullPath(relativePath); } catch { }
        if (cwd != null) yield return cwd;
    }

    private static IEnumerable<string> SafeDirs(string dir)
    {
        // ToArray forces enumeration inside the try, so errors raised while listing are caught
        // here instead of surfacing later in the caller's loop.
        try { return Directory.EnumerateDirectories(dir).ToArray(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// 判断一段文本「看起来是个文件路径」。用于决定把 instruction 当路径解析，
    /// 还是当「描述性提示」自动选文件。
    /// 含已知后缀、或含路径分隔符且不过长时为 true。
    /// </summary>
    public static bool LooksLikePath(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // 换行符是「描述句」的强信号：路径不会含换行，而描述/指令几乎必然含
        // （含跨行的引用文本本身也是在描述），据此把它与路径区分开。
        if (text.Contains('\n') || text.Contains('\r')) return false;

        var t = text.Trim().Trim('"');
        // 已知扩展名 → 视为路径（如 我的论文.docx、notes.md）
        var ext = Path.GetExtension(t);
        // Extension matching ignores case, so "notes.MD" counts. Text without a known extension
        // counts only through a separator and a length of at most 260.
        if (KnownExt.Contains(ext, StringComparer.OrdinalIgnoreCase)) return true;

        // 路径分隔符本身（盘符/目录）也算路径信号
        return (t.Contains('\\') || t.Contains('/')) && t.Length <= 260;
    }

    private static readonly string[] KnownExt = { ".md", ".txt", ".docx", ".pdf", ".doc" };
}
