/*
 * Decides whether one path lies inside another by comparing canonical absolute paths instead of
 * raw strings. Normalize resolves dot segments and strips trailing separators. Canonicalize builds
 * on it by walking each segment from the root, following links on existing segments and expanding
 * short names through the Win32 call. IsUnder canonicalizes both sides, then tests for equality or
 * a separator-terminated prefix, ignoring case. The public methods fall back instead of throwing:
 * Canonicalize returns the normalized path and IsUnder returns false.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AcademicPaperAssistant.Services.Agent.Runtime
{
    /// <summary>
    /// 路径包含判定工具。
    ///
    /// 替代原先到处散落的 `filePath.StartsWith(rootPath)`：那种检查是错误的、
    /// 字符串层面的包含判断，会被「前缀相同但实为兄弟目录」(C:\ws-evil 冒充 C:\ws)，
    /// 以及相对 `..`、大小写差异绕过。语义校验层与工具层都必须用同一套判定。
    /// </summary>
    public static class PathContainment
    {
        /// <summary>规范化路径：GetFullPath 解析 `..`/`.`，去掉尾部分隔符（根盘符保留）。</summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            var full = Path.GetFullPath(path);
            // 保留根目录（如 "C:\"）的尾部分隔符，其余去掉
            var root = Path.GetPathRoot(full);
            // For example, C:\ws\sub\..\ resolves to C:\ws\ and is trimmed to C:\ws. C:\ is the
            // same length as its root, so it keeps its separator.
            if (!string.IsNullOrEmpty(root) && full.Length > root.Length)
                full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full;
        }

        /// <summary>
        /// candidate 是否位于 root 之下（含相等）。
        /// 两侧都先 GetFullPath，再做 root + 分隔符 的边界判定——杜绝兄弟目录前缀绕过。
        /// </summary>
        public static bool IsUnder(string root, string candidate)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(candidate))
                return false;
            try
            {
                // 权威边界判定用 Canonicalize（解析盘符大小写/尾部路径符，并复用真实大小写），
                // 避免只解析 GetFullPath 的假目录大小写造成判定偏差，又兼容盘符大小写差异。
                var rootFull = Canonicalize(root);
                var candFull = Canonicalize(candidate);
                if (rootFull.Length == 0 || candFull.Length == 0) return false;
                if (candFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase)) return true;
                // Appending the separator is what sets the boundary. With root C:\data, C:\data\x
                // matches the prefix C:\data\ but C:\data2\x does not. A root like C:\ already
                // ends in a separator.
                var prefix = rootFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                    ? rootFull
                    : rootFull + Path.DirectorySeparatorChar;
                return candFull.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// 解析工作区边界：符号链接/联接点/8.3 短名全部归一后的真实路径（大小写以磁盘为准）。
        /// 逐级解析 ReparsePoint（含 Windows 引入的挂载点/符号链接/联接），结果不依赖调用方写法，
        /// 符号链接与指向彼此的路径解析结果一致。不存在的尾部段保留原值继续拼接。
        /// 任何失败回退 Normalize，保证不抛异常。
        /// </summary>
        public static string Canonicalize(string path)
        {
            var full = Normalize(path);
            if (full.Length == 0) return string.Empty;
            try
            {
                var root = Path.GetPathRoot(full) ?? string.Empty;
                var current = root.Length > 0 ? ToLongPath(root) : string.Empty;
                var rest = full.Length > root.Length ? full.Substring(root.Length) : string.Empty;
                // A bare root such as C:\ has no segments to walk.
                if (rest.Length == 0) return Normalize(current);

                var segments = rest.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
                // For example, take C:\ws\new\a.txt where only C:\ws exists. C:\ws is resolved to
                // its link target and long name, then new and a.txt are appended unchanged.
                foreach (var seg in segments)
                {
                    var candidate = current.Length > 0 ? Path.Combine(current, seg) : seg;
                    if (Directory.Exists(candidate) || System.IO.File.Exists(candidate))
                    {
                        // 已存在：解析其自身符号链接，并将 8.3 短名升级为磁盘真实长名
                        current = ToLongPath(ResolveLink(candidate));
                    }
                    else
                    {
                        // 不存在的段没有可解析的链接，直接拼接
                        current = candidate;
                    }
                }
                return Normalize(current);
            }
            catch { return full; }
        }

        /// <summary>解析单个路径项自身的符号链接/联接点；不存在或非链接则原样返回。</summary>
        private static string ResolveLink(string existingPath)
        {
            try
            {
                FileSystemInfo info = Directory.Exists(existingPath)
                    ? new DirectoryInfo(existingPath)
                    : new FileInfo(existingPath);
                // For a path that is not a link, FullName is returned. For a link, the final
                // target of the whole chain is used, or FullName when that cannot be resolved.
                if (info.LinkTarget == null) return info.FullName;
                var resolved = info.ResolveLinkTarget(returnFinalTarget: true);
                return resolved?.FullName ?? info.FullName;
            }
            catch { return existingPath; }
        }

        /// <summary>Win32 GetLongPathName：把 8.3 短名（如 ADMINI~1）升级为磁盘真实长名。</summary>
        private static string ToLongPath(string path)
        {
            try
            {
                var sb = new StringBuilder(512);
                uint len = GetLongPathNameW(path, sb, (uint)sb.Capacity);
                // A return value larger than the capacity means the buffer was too small, and the
                // value gives the size needed. For example, 600 leads to a 601-character buffer,
                // and a second result of 599 is then accepted.
                if (len > sb.Capacity)
                {
                    // 缓冲区不足：按返回值的大小重试，绝不能用（可能截断的）第一份结果，
                    // 否则长路径会被静默截断回弹。
                    sb = new StringBuilder((int)len + 1);
                    len = GetLongPathNameW(path, sb, (uint)sb.Capacity);
                }
                // 成功返回实际字符数（不含结尾 \0，且必 < 缓冲区）；0=失败；>=cap=不确定 → 原路径
                return (len > 0 && len < (uint)sb.Capacity) ? sb.ToString(0, (int)len) : path;
            }
            catch { return path; }
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetLongPathNameW(string shortPath, StringBuilder longPath, uint bufferLength);
    }
}
