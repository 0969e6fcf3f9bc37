/*
 * Pure checks applied to a skill before or while it is installed, each returning an error message
 * or null when the input passes. IsSafeSkillName limits a name to one directory segment.
 * ValidateDirectoryTree walks a folder without following links, enforcing a containment check and
 * size limits. ValidateZipEntries inspects archive entries without extracting them.
 * ValidateRemoteSource trims a source string, classifies it as npm, GitHub shorthand or https URL,
 * and leaves anything else as Unknown for the caller to handle.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>远程技能来源的种类</summary>
    public enum SkillSourceKind
    {
        Unknown,
        Npm,
        GitHubShorthand,
        RepositoryUrl
    }

    /// <summary>
    /// 技能安装来源的安全规则（纯函数）：技能名只能是单段目录名；目录树与 ZIP 不得逃逸（绝对路径、..、链接）
    /// 且不超限；远程来源只接受 https 仓库、user/repo 简写与 npm/npx 包名。违规时返回错误说明，通过返回 null。
    /// </summary>
    public static class SkillSourcePolicy
    {
        /// <summary>
        /// Shared by the folder walk and the ZIP check.
        /// </summary>
        public const int MaxFiles = 20_000;
        /// <summary>
        /// 1L&lt;&lt;30 bytes, which error messages report as 1024 MB through &gt;&gt;20.
        /// </summary>
        public const long MaxTotalBytes = 1L << 30;

        private static readonly Regex NpmName = new(@"^(@[a-z0-9][a-z0-9._~-]*/)?[a-z0-9][a-z0-9._~-]*(@[A-Za-z0-9._~^<>=-]+)?$", RegexOptions.Compiled);
        private static readonly Regex Shorthand = new(@"^[A-Za-z0-9_.-]+/[A-Za-z0-9_.-]+(@[A-Za-z0-9_./-]+)?$", RegexOptions.Compiled);

        /// <summary>技能名可作为 skills/ 下的单段目录名</summary>
        public static bool IsSafeSkillName(string? name)
        {
            // Surrounding whitespace is rejected rather than trimmed, so the name used is exactly
            // the name checked.
            if (string.IsNullOrWhiteSpace(name) || name != name.Trim()) return false;
            if (name is "." or ".." || name.Length > 128) return false;
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            // Both separators and the drive colon are refused on every platform, so a name that is
            // safe here is safe on Windows too.
            return name.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0
                   && !name.Any(char.IsControl);
        }

        /// <summary>目录树检查：不得含符号链接/联接点，文件数与总大小不超限</summary>
        public static string? ValidateDirectoryTree(string dir)
        {
            if (!Directory.Exists(dir)) return $"目录不存在: {dir}";
            // The trailing separator stops a sibling folder like skills/foo2 from passing a prefix
            // check against skills/foo.
            var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int files = 0;
            long bytes = 0;
            var pending = new System.Collections.Generic.Stack<string>();
            // An explicit stack instead of recursion, so deep trees cannot overflow the call
            // stack.
            pending.Push(dir);
            while (pending.Count > 0)
            {
                var current = pending.Pop();
                foreach (var entry in new DirectoryInfo(current).EnumerateFileSystemInfos())
                {
                    // Checked before an entry is pushed, so a linked directory is never descended
                    // into.
                    if (entry.LinkTarget != null || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                        return $"技能目录含链接，拒绝安装: {Path.GetRelativePath(dir, entry.FullName)}";
                    if (!Path.GetFullPath(entry.FullName).StartsWith(root, StringComparison.Ordinal))
                        return $"技能目录中的路径逃逸出目录，拒绝安装: {entry.FullName}";
                    // Directories are walked but count toward neither limit.
                    if (entry is DirectoryInfo)
                    {
                        pending.Push(entry.FullName);
                        continue;
                    }
                    // Any entry that is neither a directory nor a regular file stops the check.
                    if (entry is not FileInfo file)
                        return $"技能目录含特殊文件，拒绝安装: {entry.Name}";
                    files++;
                    bytes += file.Length;
                    if (files > MaxFiles) return $"技能目录文件数超过 {MaxFiles}，拒绝安装";
                    // Checked after every file, so the walk stops at the first file that passes a
                    // limit instead of finishing the tree.
                    if (bytes > MaxTotalBytes) return $"技能目录超过 {MaxTotalBytes >> 20} MB，拒绝安装";
                }
            }
            return null;
        }

        /// <summary>解压前检查 ZIP 条目：拒绝绝对路径、含 .. 的路径、符号链接与超限</summary>
        public static string? ValidateZipEntries(string zipPath)
        {
            try
            {
                using var zip = ZipFile.OpenRead(zipPath);
                // Entry count is checked before any entry is examined.
                if (zip.Entries.Count > MaxFiles) return $"ZIP 条目数超过 {MaxFiles}，拒绝安装";
                long total = 0;
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName;
                    // Any colon is rejected, which catches drive-letter paths such as C:x on every
                    // platform.
                    if (name.StartsWith('/') || name.StartsWith('\\') || name.Contains(':') || Path.IsPathRooted(name))
                        return $"ZIP 含绝对路径条目，拒绝安装: {name}";
                    // Both separators are split, so a..\ segment written with backslashes is
                    // caught too.
                    if (name.Split('/', '\\').Any(part => part == ".."))
                        return $"ZIP 含 .. 路径条目，拒绝安装: {name}";
                    // Unix file type bits live in the high 16 bits of the external attributes;
                    // 0xA000 marks a symbolic link.
                    if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                        return $"ZIP 含符号链接条目，拒绝安装: {name}";
                    // Length is the entry's uncompressed size as recorded in the archive.
                    total += entry.Length;
                    if (total > MaxTotalBytes) return $"ZIP 解压后超过 {MaxTotalBytes >> 20} MB，拒绝安装";
                }
                return null;
            }
            catch (InvalidDataException ex)
            {
                return "ZIP 文件损坏: " + ex.Message;
            }
        }

        /// <summary>
        /// 远程来源检查与规范化（去空白）。npm:/npx: 包名须合法；URL 只接受 https 且不带账号口令；
        /// 其余交给调用方按格式识别。
        /// </summary>
        public static string? ValidateRemoteSource(string source, out SkillSourceKind kind, out string normalized)
        {
            kind = SkillSourceKind.Unknown;
            // A null source is treated as empty.
            normalized = (source ?? "").Trim();
            if (normalized.Length == 0) return "安装来源为空";
            // Whitespace anywhere in the string is rejected, not just at the ends, since trimming
            // already ran.
            if (normalized.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
                return "安装来源含空白或控制字符: " + normalized;
            if (normalized.StartsWith('-'))
                return "安装来源不能以 - 开头: " + normalized;

            if (normalized.StartsWith("npm:") || normalized.StartsWith("npx:"))
            {
                var pkg = normalized[4..];
                if (!NpmName.IsMatch(pkg)) return "npm 包名不合法: " + pkg;
                kind = SkillSourceKind.Npm;
                return null;
            }

            // Strips github: (7 characters) or gh: (3); any other string gives null here.
            var shorthand = normalized.StartsWith("github:") ? normalized[7..]
                : normalized.StartsWith("gh:") ? normalized[3..] : null;
            // Handles an explicit shorthand or any string without "://". For example,
            // owner/repo@main becomes GitHubShorthand, while a bare word like tool is accepted
            // with kind Unknown.
            if (shorthand != null || !normalized.Contains("://"))
            {
                var candidate = shorthand ?? normalized;
                // The .. segment test splits on '/' and '@', so a ref like owner/repo@.. is
                // refused as well.
                if (candidate.Split('/', '@').Any(p => p == ".."))
                    return "仓库简写含 .. : " + candidate;
                // Only prefixed shorthands must match the pattern; unprefixed strings that fail it
                // still pass, as Unknown.
                if (shorthand != null && !Shorthand.IsMatch(shorthand))
                    return "GitHub 简写不合法: " + shorthand;
                if (Shorthand.IsMatch(candidate)) kind = SkillSourceKind.GitHubShorthand;
                return null;
            }

            if (!Uri.TryCreate(normalized, UriKind.Absolute, out var uri))
                return "安装地址不合法: " + normalized;
            // Plain http and any other scheme, such as git or ssh, are refused.
            if (uri.Scheme != Uri.UriSchemeHttps)
                return $"只支持 https 地址，拒绝 {uri.Scheme}: {normalized}";
            if (!string.IsNullOrEmpty(uri.UserInfo))
                return "安装地址不能包含账号口令";
            kind = SkillSourceKind.RepositoryUrl;
            return null;
        }
    }
}
