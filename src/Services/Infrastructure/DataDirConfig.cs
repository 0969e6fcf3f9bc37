/*
 * Decides the single root folder for persisted data and lets other code build paths under it
 * through GetPath. The root comes from the AP_DATA_DIR variable, then a pointer file in roaming
 * application data, then a fixed local application data folder. It is cached in a static field
 * that SetDirectory overwrites, but paths built earlier keep the old root. The migration helpers
 * copy a whole tree between roots, either synchronously or on a worker thread with progress and
 * cancellation.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Infrastructure
{
    /// <summary>
    /// 持久化数据目录统一配置（续做 17 新增）。
    ///
    /// 设计动机：此前各服务散落 %LOCALAPPDATA%/AcademicPaperAssistant/{logs,data,...} 硬编码，
    /// 用户无法更改存储位置，且多处使用 Path.GetTempPath() 临时目录易被系统清理。
    /// 集中后各服务通过 GetPath("xxx") 获取统一根目录下的子路径。
    ///
    /// 优先级：环境变量 AP_DATA_DIR > 配置文件 datadir.txt > 默认 %LOCALAPPDATA%/AcademicPaperAssistant。
    /// </summary>
    public static class DataDirConfig
    {
        /// <summary>缓存的当前根目录（SetDirectory 后刷新）。</summary>
        private static string? _baseDirectory;

        /// <summary>
        /// Taken only while the root is first resolved; SetDirectory writes the cache without it.
        /// </summary>
        private static readonly object _lock = new();

        /// <summary>配置文件保存位置（固定在 %APPDATA%/AcademicPaperAssistant/ 目录，不随数据目录变化）。</summary>
        private static readonly string _configFile =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "AcademicPaperAssistant", "datadir.txt");

        /// <summary>默认数据根目录。</summary>
        public static readonly string DefaultDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "AcademicPaperAssistant");

        /// <summary>
        /// 智能推荐一个存储位置（续做 73·78：默认目录在 C 盘）。优先非 C 系统盘（D/E/…
        /// 固定磁盘，可用空间最大者），无则返 null（调用方回落默认目录）。首启动时由
        /// App 调用，符合"用户期望大模型默认放更大空间"。
        /// </summary>
        public static string? GetSmartDefaultDirectory()
        {
            try
            {
                // Picks fixed, ready drives whose name does not start with C, largest free space
                // first. With D: at 200 GB free and E: at 500 GB, the result is
                // E:\AcademicPaperAssistant. The folder is not created, and any drive query error
                // returns null.
                var drive = System.IO.DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Fixed && d.IsReady
                                && !d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.AvailableFreeSpace)
                    .FirstOrDefault();
                if (drive != null)
                    return Path.Combine(drive.Name, "AcademicPaperAssistant");
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 是否首次使用（续做 75：启动向导触发条件）——既无配置文件（未确认过存储位置），
        /// 也无论文库数据，即全新状态。
        /// </summary>
        public static bool IsFirstRun()
        {
            // A pointer file means a location was already chosen. Otherwise only non-empty files
            // in the default folder count, so a folder holding only empty files still reads as a
            // first run; AP_DATA_DIR is not consulted.
            if (File.Exists(_configFile)) return false;
            return !DirectoryHasContent(DefaultDirectory);
        }

        /// <summary>
        /// 当前持久化数据根目录（绝对路径）。读取顺序：环境变量 AP_DATA_DIR > 配置文件 > 默认。
        /// 调用后即缓存，SetDirectory 会刷新。
        /// </summary>
        public static string BaseDirectory
        {
            get
            {
                // The unlocked read serves every call after the first, and the second check inside
                // the lock stops two first callers from both resolving.
                if (_baseDirectory != null) return _baseDirectory;
                lock (_lock)
                {
                    if (_baseDirectory != null) return _baseDirectory;
                    try
                    {
                        // 1. 环境变量最优先（CI/开发自定义）
                        var env = Environment.GetEnvironmentVariable("AP_DATA_DIR");
                        if (!string.IsNullOrWhiteSpace(env))
                        {
                            // The variable's folder is created and made absolute, whereas the
                            // pointer file's path is used exactly as written.
                            Directory.CreateDirectory(env);
                            _baseDirectory = Path.GetFullPath(env);
                            return _baseDirectory;
                        }
                        // 2. 配置文件
                        if (File.Exists(_configFile))
                        {
                            var saved = File.ReadAllText(_configFile).Trim();
                            // A saved folder that no longer exists is passed over without touching
                            // the pointer file, so the default is used for this process and the
                            // saved path is tried again next time.
                            if (!string.IsNullOrWhiteSpace(saved) && Directory.Exists(saved))
                            {
                                _baseDirectory = saved;
                                return _baseDirectory;
                            }
                        }
                    }
                    catch { }
                    // Also reached when reading the variable or the file throws; the default
                    // folder is not created here.
                    _baseDirectory = DefaultDirectory;
                    return _baseDirectory;
                }
            }
        }

        /// <summary>当前是否使用了非默认目录（启动迁移判定用）。</summary>
        public static bool IsCustomDirectory => BaseDirectory != DefaultDirectory;

        /// <summary>
        /// 判定路径是否全为 ASCII（含数字/空格/下划线/英文/数字+符号）。
        /// 非 ASCII 路径（中文等）易致 llama.cpp 启动失败、PyMuPDF 等下载异常，部署前告警。
        /// </summary>
        public static bool IsAsciiPath(string path)
            => path.All(c => c <= 127);

        /// <summary>更改存储位置：创建目标目录并写入配置文件。设为默认目录时删除 datadir.txt。
        /// 返回 false 表示目标路径不可用（含非 ASCII 字符/无法创建目录/ACL 权限拒绝）。</summary>
        public static bool SetDirectory(string newPath)
        {
            // The path is made absolute before the ASCII check, so a relative path is judged by
            // where it resolves from the current directory.
            if (string.IsNullOrWhiteSpace(newPath)) return false;
            var full = Path.GetFullPath(newPath);
            if (!IsAsciiPath(full))
                return false;
            // On an exact match with DefaultDirectory, the pointer file is removed instead of
            // written; a failed delete returns false and leaves the cache unchanged.
            if (full == DefaultDirectory)
            {
                try
                {
                    File.Delete(_configFile);
                }
                catch { return false; }
                _baseDirectory = DefaultDirectory;
                return true;
            }
            try
            {
                // Both folders and the pointer file are written before the cache changes, so any
                // failure returns false and the old root stays in use.
                Directory.CreateDirectory(full);
                Directory.CreateDirectory(Path.GetDirectoryName(_configFile)!);
                File.WriteAllText(_configFile, full);
                _baseDirectory = full;
                return true;
            }
            catch { return false; }
        }

        /// <summary>在数据根目录下拼接子路径（不创建目录）。</summary>
        public static string GetPath(params string[] parts)
        {
            // The root goes first, then the parts in order: GetPath("scheduler_state.json") gives
            // <root>\scheduler_state.json, and no parts gives the root itself. As with
            // Path.Combine, a rooted part replaces everything before it.
            var all = new string[parts.Length + 1];
            all[0] = BaseDirectory;
            Array.Copy(parts, 0, all, 1, parts.Length);
            return Path.Combine(all);
        }

        /// <summary>在数据根目录下创建子目录（含中间层级）并返回绝对路径。</summary>
        public static string EnsureDir(params string[] parts)
        {
            var path = GetPath(parts);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>从默认目录迁移到新目录（向后兼容包装）。
        /// 续做 69（数据目录 src/dst 参数化）：实际实现下沉到 MigrateDirectory。
        /// 迁移用 Copy(overwrite:false)，避免覆盖目标已有文件。完成后不删除旧目录（旧目录数据保留，
        /// 用户可确认后点"清理"按钮手动删除）。</summary>
        public static bool MigrateFromDefault(string newPath)
            => MigrateDirectory(DefaultDirectory, newPath);

        /// <summary>把 src 目录整体拷贝到 dst（同步）。src 不存在或两者相同返回 true；
        /// dst 已有内容返回 false；拷贝出错返回 false。</summary>
        public static bool MigrateDirectory(string src, string dst)
        {
            if (!Directory.Exists(src)) return true;
            // Compared case-insensitively after trimming separators, so D:\Data\ and d:\data count
            // as the same folder and nothing is copied.
            if (string.Equals(Path.GetFullPath(src).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                              Path.GetFullPath(dst).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                              StringComparison.OrdinalIgnoreCase))
                return true;
            // Any non-empty file in dst refuses the copy, so source data is never mixed with
            // existing data there.
            if (DirectoryHasContent(dst)) return false;
            try
            {
                // Copies without overwrite, so a zero-length file already at the same relative
                // path makes File.Copy throw. The method then returns false and leaves the files
                // copied so far in dst.
                CopyDirectoryRecursive(src, dst);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 续做 86（用户反馈）：更改数据目录后拷贝导致界面卡住——原 File.Copy 全量同步无进度，
        /// 上千 MB 时主线程阻塞数十秒致卡死报错。改为在 Task.Run 中执行 + IProgress（当前/总数/当前文件），
        /// 支持 CancellationToken 取消（取消时返回 false，已拷贝部分保留），碰到被占用锁定的文件（WebView2 缓存/Local Storage 等）时
        /// 跳过而非崩溃（同步版直接 throw 中止迁移致用户可能丢失文件）。
        /// </summary>
        public static async Task<bool> MigrateDirectoryAsync(string src, string dst,
            IProgress<(int current, int total, string fileName)>? progress = null,
            CancellationToken cancellationToken = default)
        {
            if (!Directory.Exists(src)) return true;
            if (string.Equals(Path.GetFullPath(src).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                              Path.GetFullPath(dst).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                              StringComparison.OrdinalIgnoreCase))
                return true;
            if (DirectoryHasContent(dst)) return false;
            try
            {
                // Counts copy failures over the whole loop; they appear only in the progress text,
                // since the method still returns true.
                int skipped = 0;
                await Task.Run(() =>
                {
                    // 1. 扫描收集全部文件路径（排除重字节运行时：node_modules/__pycache__/.git/WebView2/EBWebView 浏览器子文件夹）
                    var allFiles = new System.Collections.Generic.List<string>();
                    // The full list is gathered first so progress can report a fixed total;
                    // folders that cannot be listed are skipped during the scan.
                    CollectFiles(src, src, allFiles);
                    int total = allFiles.Count;
                    progress?.Report((0, total, "扫描完成"));

                    // 2. 逐个拷贝，遇锁定文件跳过（不破坏旧目录 + 不因迁移中断丢失配置）
                    for (int i = 0; i < total; i++)
                    {
                        // Checked before each file, so cancelling stops between files and keeps
                        // those already copied; the token given to Task.Run also stops a run that
                        // has not started.
                        cancellationToken.ThrowIfCancellationRequested();
                        var srcFile = allFiles[i];
                        // Expects src without a trailing separator: for src D:\old and file
                        // D:\old\a\b.txt, slicing from index 7 gives a\b.txt.
                        var relPath = srcFile[(src.Length + 1)..];
                        var dstFile = Path.Combine(dst, relPath);
                        try
                        {
                            // 源文件被锁定（SQLite/WebView2 缓存/Local Storage 等）时拷贝失败 → 跳过
                            Directory.CreateDirectory(Path.GetDirectoryName(dstFile)!);
                            // Overwrite is allowed here because the empty-dst check already
                            // passed, so zero-length leftovers are replaced rather than raising an
                            // error.
                            File.Copy(srcFile, dstFile, overwrite: true);
                        }
                        catch (Exception)
                        {
                            skipped++;
                        }
                        // Sent from the worker thread after every file, copied or skipped, with
                        // the running skip count in the text.
                        progress?.Report((i + 1, total, skipped > 0 ? $"(跳过 {skipped} 个锁定文件) {relPath}" : relPath));
                    }
                }, cancellationToken);
                return true;
            }
            catch (OperationCanceledException) { return false; }
        }

        /// <summary>目标包装（迁移默认目录）的 Async 版。</summary>
        public static Task<bool> MigrateFromDefaultAsync(string newPath,
            IProgress<(int current, int total, string fileName)>? progress = null,
            CancellationToken cancellationToken = default)
            => MigrateDirectoryAsync(DefaultDirectory, newPath, progress, cancellationToken);

        /// <summary>
        /// 原用途：清理旧默认目录（AcademicPaperAssistant）。续做 69（数据目录 v3）语义
        /// 已改变——那里现在常存新数据目录 datastore/，不可再清（会删除用户数据）。
        /// 新代码请用 CleanDirectory(path)。保留此方法仅做向后兼容，调用方逐步迁移。
        /// </summary>
        [Obsolete("续做 69：目录语义已改变，此方法会清理 datastore 等新数据层。请用 CleanDirectory(path)。")]
        public static int CleanOldDefaultDirectory() => CleanDirectory(DefaultDirectory);

        /// <summary>清空目录下所有文件并删除子目录（WebView2 子目录除外）。返回删除失败的条目数，不存在时返回 0。</summary>
        public static int CleanDirectory(string directory)
        {
            // A missing folder returns 0 at once; otherwise each entry that fails to delete adds
            // one instead of throwing.
            int failed = 0;
            if (!Directory.Exists(directory)) return 0;
            // The first pass deletes files at every depth. The second removes top-level folders,
            // keeping the root itself and any folder named exactly WebView2.
            foreach (var f in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try { File.Delete(f); }
                catch { failed++; }
            }
            // 删除子目录（保留根目录本身，防止外部程序找不到）
            foreach (var sub in Directory.EnumerateDirectories(directory, "*", SearchOption.TopDirectoryOnly))
            {
                var name = Path.GetFileName(sub);
                if (name == "WebView2") continue;
                try { Directory.Delete(sub, recursive: true); }
                catch { failed++; }
            }
            return failed;
        }

        /// <summary>判断目录下是否存在且包含非空文件。</summary>
        public static bool DirectoryHasContent(string directory)
        {
            // A missing folder has no content. Any error while listing or reading sizes counts as
            // content, so callers that refuse non-empty targets lean toward refusing; zero-length
            // files alone give false.
            if (!Directory.Exists(directory)) return false;
            try
            {
                foreach (var f in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        if (new FileInfo(f).Length > 0) return true;
                    }
                    catch { return true; }
                }
            }
            catch { return true; }
            return false;
        }

        /// <summary>
        /// 递归收集目录内全部文件路径，跳过重字节运行时子目录（续做 86）：
        /// node_modules(MarkItDown) / __pycache__(OCR) / .git / WebView2,EBWebView（浏览器子文件夹）。
        /// </summary>
        private static void CollectFiles(string rootDir, string currentDir, System.Collections.Generic.List<string> result)
        {
            // Files are added before descending, and a folder that cannot be listed is skipped
            // silently rather than ending the scan.
            try { foreach (var f in Directory.EnumerateFiles(currentDir)) result.Add(f); } catch { }
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(currentDir))
                {
                    var name = Path.GetFileName(sub);
                    // Exact, case-sensitive name match at any depth, so these folders are never
                    // part of the asynchronous copy.
                    if (name == "node_modules" || name == "__pycache__" || name == ".git"
                        || name == "WebView2" || name == "EBWebView")
                        continue;
                    CollectFiles(rootDir, sub, result);
                }
            }
            catch { }
        }

        /// <summary>
        /// 计算目录树总大小（字节）。
        /// 续做 69（数据目录 src/dst 参数化）：params string[] parts 下钻子路径（无参=根目录总大小）。
        /// </summary>
        public static long GetDirectorySize(params string[] parts)
        {
            // Resolved under the current root. A missing folder gives 0, unreadable file lengths
            // are skipped, and an error listing the tree returns 0.
            var path = GetPath(parts);
            if (!Directory.Exists(path)) return 0;
            try
            {
                long total = 0;
                foreach (var f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try { total += new FileInfo(f).Length; } catch { }
                }
                return total;
            }
            catch { return 0; }
        }

        /// <summary>
        /// 计算数据目录总大小（字节）。向后兼容包装 = GetDirectorySize()。
        /// </summary>
        public static long GetTotalSize() => GetDirectorySize();

        /// <summary>
        /// Copies files first, then recurses into every subfolder with no exclusions, unlike
        /// CollectFiles; the first error propagates to MigrateDirectory.
        /// </summary>
        private static void CopyDirectoryRecursive(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                var targetFile = Path.Combine(target, Path.GetFileName(file));
                File.Copy(file, targetFile, overwrite: false);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                var targetDir = Path.Combine(target, Path.GetFileName(dir));
                CopyDirectoryRecursive(dir, targetDir);
            }
        }
    }
}
