namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 路径安全判定：路径穿越（..）与系统敏感路径（盘符根/系统目录/系统关键文件/应用自身目录）。
/// </summary>
public static class PathSecurity
{
    /// <summary>路径中是否有 ".." 段（/ 与 \ 都算分隔符）。</summary>
    public static bool HasTraversal(string? path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        return path.Split('/', '\\').Any(seg => seg.Trim() == "..");
    }

    private static readonly string[] SystemFiles =
        { "pagefile.sys", "hiberfil.sys", "swapfile.sys", "bootmgr", "ntldr", "boot.ini" };

    private static readonly string[] UnixSystemDirs =
        { "/bin", "/boot", "/dev", "/etc", "/lib", "/lib64", "/proc", "/sbin", "/sys", "/usr" };

    /// <summary>
    /// 盘符根、系统关键目录（及其内部）、系统关键文件、应用自身目录（及其内部）返回 true。
    /// </summary>
    public static bool IsSystemProtected(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        try { full = Path.GetFullPath(path); } catch { return true; }
        var trimmed = Trim(full);

        var root = Path.GetPathRoot(full);
        if (!string.IsNullOrEmpty(root) && string.Equals(Trim(root), trimmed, StringComparison.OrdinalIgnoreCase))
            return true;

        if (SystemFiles.Contains(Path.GetFileName(trimmed), StringComparer.OrdinalIgnoreCase)
            && string.Equals(Trim(Path.GetDirectoryName(trimmed) ?? ""), Trim(root ?? ""), StringComparison.OrdinalIgnoreCase))
            return true;

        return ProtectedDirs().Any(d => IsSameOrUnder(trimmed, d));
    }

    private static IEnumerable<string> ProtectedDirs()
    {
        var dirs = new List<string?>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            AppContext.BaseDirectory,
        };
        if (!OperatingSystem.IsWindows()) dirs.AddRange(UnixSystemDirs);
        return dirs.Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => Trim(Path.GetFullPath(d!)));
    }

    private static bool IsSameOrUnder(string path, string dir)
    {
        if (dir.Length == 0) return false;
        return string.Equals(path, dir, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string Trim(string p)
    {
        var t = p.TrimEnd('/', '\\');
        return t.Length == 0 ? p : t;
    }
}
