/*
 * Copies a directory tree, first copying the files at each level with overwrite and then recursing
 * into each subdirectory unless skipDir returns true for it.
 */
using System.IO;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 文件操作工具方法。
/// </summary>
public static class FileUtils
{
    /// <summary>
    /// 递归复制目录（含子目录）。
    /// </summary>
    public static void CopyDirectoryRecursive(string source, string target,
        Func<string, bool>? skipDir = null)
    {
        Directory.CreateDirectory(target);

        foreach (var file in Directory.GetFiles(source))
        {
            var dest = Path.Combine(target, Path.GetFileName(file));
            File.Copy(file, dest, overwrite: true);
        }

        foreach (var dir in Directory.GetDirectories(source))
        {
            // skipDir receives the full source path of the subdirectory, and a skipped directory's
            // whole subtree is left out.
            if (skipDir != null && skipDir(dir)) continue;
            var dest = Path.Combine(target, Path.GetFileName(dir));
            CopyDirectoryRecursive(dir, dest, skipDir);
        }
    }
}
