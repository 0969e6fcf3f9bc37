using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 临时产出目录（数据目录下 temp，24h 自动清理）与带时间戳的输出路径。
/// </summary>
public static class TempFileManager
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    private static int _cleaned;

    /// <summary>临时目录。首次取用时删除其中超过 24 小时的文件。</summary>
    public static string TempDir
    {
        get
        {
            var dir = DataDirConfig.EnsureDir("temp");
            if (Interlocked.Exchange(ref _cleaned, 1) == 0)
                CleanOld(dir);
            return dir;
        }
    }

    /// <summary>临时目录下的子目录（创建后返回绝对路径）。</summary>
    public static string EnsureDir(string subDir)
    {
        var dir = Path.Combine(TempDir, subDir);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>临时目录下的新文件路径，如 chart_20260101_120000_123.png。</summary>
    public static string GetTimestampedPath(string prefix, string extension)
        => Path.Combine(TempDir, FileName(prefix, extension));

    /// <summary>
    /// 工作区（当前项目 &gt; 会话临时目录 &gt; 工作区根）下的新文件路径，用户可直接看到的交付物放这里。
    /// </summary>
    public static string GetWorkspacePath(string prefix, string extension)
    {
        var dir = WorkspaceService.GetEffectiveDir();
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, FileName(prefix, extension));
    }

    private static string FileName(string prefix, string extension)
        => $"{prefix}_{DateTime.Now:yyyyMMdd_HHmmss_fff}.{extension.TrimStart('.')}";

    private static void CleanOld(string dir)
    {
        var cutoff = DateTime.Now - MaxAge;
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
            }
        }
        catch { }
    }
}
