/*
 * Keeps knowledge base items in step with the files under one watched folder tree. Start attaches
 * a FileSystemWatcher. Its Created, Changed and Renamed events go through TryBeginHandling and
 * HandleFileEventAsync, and Deleted and Renamed archive the old item. ScanExistingAsync catches up
 * on the whole tree in two passes: a cheap size-and-mtime gate with no lock held, then import
 * under the lock. PurgeLegacyPollution archives items outside the ingest whitelist once per
 * whitelist fingerprint. All paths share the FileHashes, FileMeta and FileItemMap dictionaries of
 * _config, change them under ConfigLock and persist them with _config.Save; successful imports
 * raise ItemsImported and start the post-import pipeline, which is limited to two concurrent runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 监控文件夹服务 — 监听文件变化并自动导入知识库
    /// </summary>
    public class KnowledgeWatchService : IDisposable
    {
        // 限制收录后处理管道的并发数
        private static readonly System.Threading.SemaphoreSlim _pipelineSemaphore = new(2, 2);

        /// <summary>
        /// Created on the first read of Instance; the constructor is private, so every caller
        /// shares this one object and its _config.
        /// </summary>
        private static KnowledgeWatchService? _instance;
        public static KnowledgeWatchService Instance => _instance ??= new KnowledgeWatchService();

        private FileSystemWatcher? _watcher;
        /// <summary>
        /// Loaded once in the constructor; its dictionaries are changed from watcher callbacks,
        /// scan tasks and the purge, so every access to them should hold ConfigLock.
        /// </summary>
        private WatchFolderConfig _config;
        /// <summary>监控文件夹中去重的绝对路径集合，避免重复触发</summary>
        private readonly ConcurrentDictionary<string, byte> _importingPaths = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>允许扩展名 HashSet（避免重复创建）</summary>
        private HashSet<string>? _allowedExtSet;

        /// <summary>
        /// Every *Core method assumes the caller already holds this lock. Monitor locks are
        /// reentrant, so TryImportOrUpdate can be called while the lock is held.
        /// </summary>
        private object ConfigLock => _config.SyncRoot;

        /// <summary>
        /// Arguments are the message and whether it is an error; Stop raises it with an empty
        /// message and false.
        /// </summary>
        public event Action<string, bool>? StatusChanged;
        public event Action? ItemsImported;

        /// <summary>
        /// Stays false when the FileSystemWatcher constructor throws in Start, because _watcher is
        /// then never assigned.
        /// </summary>
        public bool IsWatching => _watcher != null;
        public WatchFolderConfig Config => _config;

        private KnowledgeWatchService()
        {
            _config = WatchFolderConfig.Load();
        }

        public void Start(string folderPath)
        {
            // Disposes any previous watcher first, so at most one watcher is live even when Start
            // is called again for the same folder.
            Stop();

            try
            {
                // The FileSystemWatcher constructor throws for a missing or invalid folder; the
                // catch below reports it and leaves _watcher null. The 64 KB buffer lowers the
                // chance of the Error event for buffer overflow during bursts of changes.
                _watcher = new FileSystemWatcher(folderPath)
                {
                    EnableRaisingEvents = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                    Filter = "*.*", // 监听全部文件，由代码过滤扩展名
                    IncludeSubdirectories = true,
                    InternalBufferSize = 65536
                };

                // Created and Changed share the per-path handling in TryBeginHandling; Deleted
                // only archives; Renamed archives the old path and imports the new one.
                _watcher.Created += OnFileCreated;
                _watcher.Changed += OnFileChanged;
                _watcher.Deleted += OnFileDeleted;
                _watcher.Renamed += OnFileRenamed;
                _watcher.Error += (s, e) =>
                {
                    StatusChanged?.Invoke($"监控出错: {e.GetException().Message}", true);
                };

                StatusChanged?.Invoke($"监视中: {folderPath}", false);
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke($"监视失败: {ex.Message}", true);
            }
        }

        public void Stop()
        {
            if (_watcher != null)
            {
                // Events are switched off before Dispose so no further callbacks arrive once
                // _watcher is cleared.
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
                _watcher = null;
                StatusChanged?.Invoke("", false);
            }
        }

        /// <summary>
        /// 把收录白名单（KnowledgeConstants.IngestAllowedExtensions）之外、或位于依赖/构建目录中的
        /// 已收录知识条目批量归档，并清掉其监控增量缓存。
        /// 用户自管的条目保留；已为 rejected 的条目不再处理。
        /// 以白名单指纹保证幂等：白名单未变时直接跳过。
        /// </summary>
        public async Task<bool> EnsureLegacyPollutionPurgedAsync()
        {
            // The purge runs on the thread pool. Any exception is logged and leaves purged false,
            // so the caller treats a failed purge as "nothing removed".
            bool purged = false;
            await Task.Run(() =>
            {
                try { purged = PurgeLegacyPollution(); }
                catch (Exception ex) { LogHelper.Warn("收录监控", $"存量污染清理失败: {ex.Message}"); }
            });
            return purged;
        }

        /// <summary>
        /// 扫描监控文件夹中所有支持的文件，首次运行时全量导入并记录哈希，
        /// 后续运行仅处理新文件或哈希变化的文件
        /// </summary>
        public async Task ScanExistingAsync()
        {
            // The purge runs before the folder-existence check, so a configured path whose
            // directory no longer exists can still have its stale items archived.
            bool purged = await EnsureLegacyPollutionPurgedAsync();

            if (string.IsNullOrWhiteSpace(_config.FolderPath) || !Directory.Exists(_config.FolderPath))
            {
                // 监控未配置时：存量清理仍可执行（启动迁移），但不扫描导入
                if (purged) ItemsImported?.Invoke();
                return;
            }

            // Set inside the Task.Run closure and read after it completes; it becomes true only
            // when the locked pass saved at least one change.
            bool processedAny = false; // 本轮是否处理了文件（用于决定是否触发后处理管道）
            await Task.Run(() =>
            {
                try
                {
                    // The folder path and parser are read once per scan; AllowedExtensions returns
                    // the cached set, so changes to the configured extensions are not seen here.
                    string root = _config.FolderPath;
                    var parser = AppServiceProvider.GetService<IDocumentParser>();
                    var allowedExts = AllowedExtensions();

                    // 第1轮：枚举 + 判定无变化文件 + 计算有变化文件的哈希（磁盘 IO 密集阶段不持锁）
                    var toProcess = new List<(string FilePath, string Ext, string Hash, string Meta)>();
                    // Pass 1 touches the disk for every file without holding ConfigLock and only
                    // takes the lock briefly to compare signatures.
                    foreach (var filePath in EnumerateWatchFiles(root))
                    {
                        string ext = Path.GetExtension(filePath).ToLowerInvariant();
                        if (!IsWatchCandidate(ext, filePath, allowedExts, parser)) continue;
                        if (IsSkippedFile(filePath)) continue; // 跳过临时/生成/超大文件

                        // 廉价门控：size+mtime 与缓存一致 → 文件未变，免去全量哈希
                        string meta;
                        // A file that vanished or cannot be read for its signature is skipped this
                        // round and is seen again on the next scan.
                        try { meta = FileSignature(filePath); }
                        catch { continue; }
                        bool metaMatch;
                        lock (ConfigLock)
                        {
                            // Example: a cached "2048|500" that equals the fresh signature means
                            // size and mtime are unchanged, so the file is skipped without
                            // hashing.
                            metaMatch = _config.FileMeta.TryGetValue(filePath, out var oldMeta) && oldMeta == meta;
                        }
                        if (metaMatch) continue; // 绝大多数文件走这里，无感

                        string currentHash;
                        // A hash failure, such as a locked file, skips the file; with no new hash
                        // or signature stored, it is retried on the next scan.
                        try { currentHash = KnowledgeDbHelper.ComputeFileHash(filePath); }
                        catch { continue; }
                        toProcess.Add((filePath, ext, currentHash, meta));
                    }

                    // 第2轮：持锁更新 Config 共享字典
                    lock (ConfigLock)
                    {
                        // Counts archived orphans plus successful imports; the config is saved
                        // only when this is above zero.
                        int count = 0;

                        // 删除文件已不存在的 FileHashes/FileItemMap/FileMeta 孤儿条目
                        var orphanKeys = _config.FileItemMap.Keys
                            .Where(k => !File.Exists(k))
                            .ToList();
                        // Orphans are map entries whose file no longer exists on disk.
                        foreach (var k in orphanKeys)
                        {
                            // Must run before FileItemMap.Remove, because it finds the item id
                            // through that map.
                            ArchiveKnowledgeItemCore(k);
                            _config.FileHashes.Remove(k);
                            _config.FileMeta.Remove(k);
                            _config.FileItemMap.Remove(k);
                            count++;
                        }

                        foreach (var (filePath, ext, currentHash, meta) in toProcess)
                        {
                            bool isNew = !_config.FileHashes.TryGetValue(filePath, out var oldHash);
                            // Same content under a new size or mtime (for example a touch) only
                            // refreshes the signature. This is not counted, so it is persisted
                            // only if some other change in this round triggers Save.
                            if (!isNew && oldHash == currentHash) { _config.FileMeta[filePath] = meta; continue; }

                            // Runs under the scan lock through the Core variant. The hash and
                            // signature are recorded only on success, so a failed import is tried
                            // again on the next scan.
                            if (TryImportOrUpdateCore(filePath, ext))
                            {
                                _config.FileHashes[filePath] = currentHash;
                                _config.FileMeta[filePath] = meta;
                                count++;
                            }
                        }

                        if (count > 0)
                        {
                            _config.Save();
                            processedAny = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("监控", $"扫描失败: {ex.Message}");
                }
            });

            // 无新文件需要处理时不触发后处理管道（由文件变化事件驱动），也不重复刷库；
            // 但若本轮删除了污染条目而无任何文件处理，仍要刷一次库（列表即时移除已删除项）
            if (processedAny)
            {
                // Files changed, so the list is refreshed and embeddings, relations and Wiki
                // compilation run once for the whole batch.
                ItemsImported?.Invoke();
                TriggerPostImportPipeline();
            }
            else if (purged)
            {
                // Nothing was imported but the purge archived items, so only the list is
                // refreshed.
                ItemsImported?.Invoke();
            }
        }

        /// <summary>
        /// 文件签名：大小 + 修改时间 ticks。用于扫描缓存的廉价门控。
        /// </summary>
        internal static string FileSignature(string path)
        {
            // Example: a 2048-byte file with LastWriteTimeUtc.Ticks of 500 gives "2048|500". An
            // edit that keeps both values passes the gate unnoticed.
            var fi = new FileInfo(path);
            return $"{fi.Length}|{fi.LastWriteTimeUtc.Ticks}";
        }

        /// <summary>
        /// 遍历监控树的文件：跳过符号链接/交接点目录，剪枝依赖与构建目录。
        /// 替代 SearchOption.AllDirectories（无法跳过依赖目录，会把 node_modules
        /// 等数万文件全部枚举出来再在内存里排除）。
        /// </summary>
        internal static IEnumerable<string> EnumerateWatchFiles(string root)
        {
            // An explicit stack walks the tree depth-first without recursion. Files are yielded
            // lazily, directory by directory, in no sorted order.
            var dirs = new Stack<string>();
            dirs.Push(root);
            while (dirs.Count > 0)
            {
                string dir = dirs.Pop();
                IEnumerable<string> subDirs;
                // A directory whose children cannot be listed is logged and skipped as a whole,
                // its files included, because of the continue.
                try { subDirs = Directory.EnumerateDirectories(dir); }
                catch (Exception ex) { LogHelper.Debug("监控扫描", $"枚举子目录失败: {dir} ({ex.Message})"); continue; }
                foreach (var sub in subDirs)
                {
                    // The cheap name check runs before reading attributes. Only subdirectories are
                    // tested, so the root itself is never pruned by name.
                    if (IsSkippedDirectory(Path.GetFileName(sub))) continue;
                    try
                    {
                        // Symbolic links and junctions are not entered, which keeps the walk from
                        // looping or leaving the tree. If the attributes cannot be read, the
                        // directory is skipped.
                        if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue; // 不进入链接/交接点
                    }
                    catch { continue; }
                    dirs.Push(sub);
                }
                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(dir); }
                catch (Exception ex) { LogHelper.Debug("监控扫描", $"枚举子文件失败: {dir} ({ex.Message})"); continue; }
                // The files of dir are yielded after its subdirectories are pushed, so they come
                // out before any of those subdirectories are visited.
                foreach (var f in files) yield return f;
            }
        }

        /// <summary>
        /// 目录名是否属于监控扫描跳过集（KnowledgeConstants.SkippedDirectoryNames）。
        /// </summary>
        internal static bool IsSkippedDirectory(string directoryName)
        {
            // Matches the single directory name against the shared skip set, so the scanner, the
            // event handler and the purge all agree on which directories to skip.
            return KnowledgeConstants.SkippedDirectoryNames.Contains(directoryName);
        }

        /// <summary>
        /// 监控收录的扩展名集合（来自监控配置，首次访问时缓存为 HashSet）。
        /// </summary>
        private HashSet<string> AllowedExtensions()
        {
            lock (ConfigLock)
            {
                // Built once on first use. Case-insensitive matching comes from the comparer, so
                // ".PDF" matches a configured ".pdf".
                return _allowedExtSet ??= new HashSet<string>(_config.AllowedExtensions, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 扫描/增量共用的候选判定：扩展名白名单且解析器支持。
        /// </summary>
        internal static bool IsWatchCandidate(string ext, string filePath, HashSet<string> allowedExts, IDocumentParser parser)
        {
            // A file with no extension is never a candidate.
            if (string.IsNullOrEmpty(ext)) return false;
            if (!allowedExts.Contains(ext)) return false;
            // The parser is asked last, after the cheap set lookup has passed.
            return parser.CanParse(filePath);
        }

        /// <summary>
        /// 相对 root 的上层目录树是否命中跳过集（KnowledgeConstants.SkippedDirectoryNames）。
        /// 不在 root 之下或路径异常时按跳过处理。
        /// </summary>
        internal static bool HasSkippedDirectory(string root, string filePath)
        {
            string rel;
            // Example: root C:\W and file C:\W\node_modules\a.js give rel "node_modules\a.js" and
            // parts ["node_modules", "a.js"]; only index 0 is tested, so the result is true.
            try { rel = Path.GetRelativePath(root, filePath); }
            catch { return true; } // 路径异常（盘符/权限）按跳过处理
            // A file outside root yields a rel starting with "..", or an absolute path when it is
            // on another drive; both count as skipped, so events from outside the tree are
            // ignored.
            if (string.IsNullOrEmpty(rel) || rel.StartsWith("..") || Path.IsPathRooted(rel)) return true;
            var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            // 排除文件本身的文件名（最后一段），只看它的父目录树
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (IsSkippedDirectory(parts[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// 判定一条收录行是否属于"非白名单"的历史污染：
        /// (1) 相对 root 的父目录命中 KnowledgeConstants.SkippedDirectoryNames（监控扫描跳过集）；
        /// (2) 扩展名不在传入的收录集合内。
        /// 命中返回 reason（用于回收站与审计的可读提示），未命中或无法判定返回 null。
        /// </summary>
        internal static string? LegacyPollutionReason(string root, string filePath, ISet<string> allowedExts)
        {
            // Unlike HasSkippedDirectory, uncertain input returns null, which here means "keep":
            // blank input, paths that cannot be resolved, and files outside root are never treated
            // as pollution.
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(filePath))
                return null;
            // (1) 先看目录段：依赖/构建目录（与扫描器同源）
            string rel;
            try { rel = Path.GetRelativePath(root, filePath); }
            catch { return null; } // 路径异常不判定，避免误伤
            if (string.IsNullOrEmpty(rel) || rel.StartsWith("..") || Path.IsPathRooted(rel)) return null;
            var parts = rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length - 1; i++)
            {
                // The first skipped directory segment wins, so a file in a skipped directory is
                // reported for the directory even if its extension is also outside the whitelist.
                if (IsSkippedDirectory(parts[i]))
                    return $"监控归档：依赖/构建目录 {parts[i]}";
            }
            // (2) 收录类型侧
            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            if (string.IsNullOrEmpty(ext) || !allowedExts.Contains(ext))
                return $"监控归档：非收录类型 {(string.IsNullOrEmpty(ext) ? "无扩展名" : ext)}";
            return null;
        }

        private bool PurgeLegacyPollution()
        {
            // 指纹幂等：收录白名单没变就跳过整轮全量扫描。
            string fingerprint = KnowledgeConstants.IngestWhitelistFingerprint;
            // Once a fingerprint is stored, later calls return false at once until the whitelist
            // fingerprint changes.
            if (string.Equals(_config.PurgedWhitelistFingerprint, fingerprint, StringComparison.Ordinal))
                return false;

            // 用当前监控根算相对路径判定；无监控根则无需清理
            string? root = _config.FolderPath;
            // Returns before the fingerprint is stored, so the purge runs again once a watch
            // folder is configured.
            if (string.IsNullOrWhiteSpace(root))
                return false;

            // 批量归档所有污染条目（一条 SQL、绕开逐条的 UpdateItem）
            var kb = KnowledgeBaseService.Instance;
            var allowed = KnowledgeConstants.IngestAllowedExtensions;

            var rows = new List<(long ItemId, string Reason)>();
            int rejectedSkipped = 0;

            // Items already marked rejected are left out; each other item whose path yields a
            // reason is either kept, when user-managed, or queued for archiving.
            foreach (var (itemId, sourcePath, userManaged, status) in kb.ListItemSourcePaths())
            {
                if (status == "rejected") continue;
                string? reason = LegacyPollutionReason(root, sourcePath, allowed);
                if (reason == null) continue;
                // User-managed items are only counted, in rejectedSkipped, and stay untouched.
                if (userManaged)
                {
                    // 用户自管的文档保留，不搬进回收站
                    rejectedSkipped++;
                    continue;
                }
                rows.Add((itemId, reason));
            }

            if (rejectedSkipped > 0)
                LogHelper.Debug("收录监控", $"官方白名单外的用户自管文档 {rejectedSkipped} 条保留（待 RAG 审计）");

            // All queued items go to the archive in one bulk call, and the count it returns feeds
            // the log and the result.
            int archived = rows.Count > 0 ? kb.ArchiveItemsInBulk(rows) : 0;

            // 同步清理监控增量缓存里指向这些文件的条目（它们已非白名单，不该再入库）
            int deletedCache = 0;
            lock (ConfigLock)
            {
                // The same rule is applied to cache keys, so the scanner does not treat those
                // files as known. Keys outside root get a null reason and stay.
                foreach (var k in _config.FileHashes.Keys.Where(p => LegacyPollutionReason(root, p, allowed) != null).ToList())
                {
                    _config.FileHashes.Remove(k);
                    _config.FileMeta.Remove(k);
                    _config.FileItemMap.Remove(k);
                    deletedCache++;
                }
                // 清理完成，落指纹 → 后续启动走快路。
                _config.PurgedWhitelistFingerprint = fingerprint;
                // The fingerprint is stored and saved even when nothing matched, so the next start
                // skips the full pass.
                _config.Save();
            }

            if (archived + deletedCache > 0)
                LogHelper.Info("收录监控", $"已将白名单外的历史内容归档 {archived} 条{(deletedCache > 0 ? $"，并清理监控缓存 {deletedCache} 条" : "")}");
            // True tells ScanExistingAsync to refresh the list even if no file was imported.
            return archived > 0 || deletedCache > 0;
        }

        /// <summary>
        /// 判断文件是否应跳过（临时文件、生成文件、超大文件）
        /// </summary>
        private static bool IsSkippedFile(string path)
        {
            string fileName = Path.GetFileName(path);

            // 跳过 Office 临时锁文件和临时文件
            if (fileName.StartsWith("~$") || fileName.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                return true;

            // 跳过转换缓存文件
            if (fileName.EndsWith("_converted.docx", StringComparison.OrdinalIgnoreCase))
                return true;

            // 跳过超大文件（>50MB）
            try
            {
                var fi = new FileInfo(path);
                // 52428800 is 50 × 1024 × 1024 bytes. If the size cannot be read, the file is not
                // skipped here, and the later hash or parse step fails instead.
                if (fi.Length > 52428800L)
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Public entry that takes ConfigLock; the scan calls the Core variant directly because it
        /// already holds the lock.
        /// </summary>
        public bool TryImportOrUpdate(string filePath, string ext)
        { lock (ConfigLock) { return TryImportOrUpdateCore(filePath, ext); } }
        private bool TryImportOrUpdateCore(string filePath, string ext)
        {
            try
            {
                var kb = KnowledgeBaseService.Instance;
                var parser = AppServiceProvider.GetService<IDocumentParser>();
                // Parsing runs while the caller holds ConfigLock, so other events and scans wait
                // for it.
                var parseResult = parser.Parse(filePath);

                // Empty content returns false, so callers record no hash and the file is tried
                // again on its next event or scan.
                if (string.IsNullOrWhiteSpace(parseResult.Content))
                    return false;
                // 带 Warning 的部分收录（如 PDF 过长）仍入库，不再丢弃

                string title = string.IsNullOrWhiteSpace(parseResult.Metadata.Title)
                    ? Path.GetFileNameWithoutExtension(filePath)
                    : parseResult.Metadata.Title;

                // Example: ".bib" maps to Literature and ".csv" to Document; any other allowed
                // extension, such as ".md", falls back to Concept.
                KnowledgeType knType = ext switch
                {
                    ".pdf" or ".tex" or ".bib" => KnowledgeType.Literature,
                    ".doc" or ".docx" or ".pptx" or ".xlsx" or ".csv" => KnowledgeType.Document,
                    _ => KnowledgeType.Concept
                };

                var qual = KnowledgeQualityFilter.Evaluate(title, parseResult.Content);
                // Reject maps to "rejected", Borderline to "pending", and anything else to "ok";
                // only "rejected" also carries qual.Reason.
                string qStatus = qual.Verdict == QualityVerdict.Reject ? "rejected"
                               : qual.Verdict == QualityVerdict.Borderline ? "pending"
                               : "ok";
                // 入口门控 — rejected 时额外写 QualityReason 便于回收站/导出可追溯。
                bool qualityRejected = qStatus == "rejected";

                // ========== 变更通知路径：这是文件变化本身，必须直接覆盖旧条目 ==========
                if (_config.FileItemMap.TryGetValue(filePath, out long existingId))
                {
                    // A mapped file overwrites its own item. Clearing Embedding lets the
                    // post-import pipeline regenerate it, and Year is replaced only when the
                    // parser found one.
                    var existingItem = kb.GetItem(existingId);
                    if (existingItem != null)
                    {
                        existingItem.Title = title;
                        existingItem.Content = parseResult.Content;
                        existingItem.Authors = parseResult.Metadata.Authors;
                        if (!string.IsNullOrWhiteSpace(parseResult.Metadata.Year))
                            existingItem.Year = parseResult.Metadata.Year;
                        existingItem.Type = knType;
                        existingItem.Embedding = null;
                        existingItem.QualityStatus = qStatus;
                        existingItem.QualityReason = qStatus == "rejected" ? qual.Reason : "";
                        kb.UpdateItem(existingItem, parseResult.PageSpans);
                        LogHelper.Info("监控知识库", $"已更新: {existingItem.Title} ({kb.CurrentScope})");
                        return true;
                    }
                    // The mapped item no longer exists, so the stale mapping is dropped and the
                    // file is handled as a first import below.
                    _config.FileItemMap.Remove(filePath);
                }

                // ========== 首次收录：走 CheckDuplicate ==========
                var dupCheck = kb.CheckDuplicate(title, parseResult.Content);
                // An exact duplicate is relinked to this path instead of being added again; its
                // content is left as is, and only the path, source and quality fields change.
                if (dupCheck.IsExact)
                {
                    var matched = dupCheck.Item!;
                    matched.FilePath = filePath;
                    matched.Source = filePath;
                    // 已有条目重新收录时也应用当前质量判定
                    matched.QualityStatus = qStatus;
                    matched.QualityReason = qStatus == "rejected" ? qual.Reason : "";
                    kb.UpdateItem(matched);
                    // 写回 fileItemMap，保证下次文件变更可命中"变更通知路径"
                    _config.FileItemMap[filePath] = matched.Id;
                    LogHelper.Info("监控知识库", $"已恢复/关联: {matched.Title} ({kb.CurrentScope})" + (qualityRejected ? " [质量:rejected]" : ""));
                    return true;
                }
                // A suspected duplicate is only logged and still added as a new item.
                if (dupCheck.IsSuspected)
                    LogHelper.Warn("监控知识库", $"疑似重复，仍收录: {title} — {dupCheck.Reason}");

                // 监控目录新收录时使用监控目录配置的 scope；
                // 配置为 "auto" 时按内容推断
                var adviceAuto = _config.ScopeKey == "auto"
                    ? KnowledgeScopeAdvisor.Advise(parseResult.Content, filePath)
                    : KnowledgeScopeAdvisor.None;
                // With ScopeKey "auto" and no suggestion from the advisor, the key passed to
                // GetScopeId is "auto" itself.
                string effectiveScope = adviceAuto.HasSuggestion ? adviceAuto.ScopeKey : _config.ScopeKey;
                bool scopeInferred = adviceAuto.HasSuggestion;
                // The second argument is false only for rejected items; PageSpans are passed on to
                // the knowledge base.
                var newItem = kb.AddItem(new KnowledgeItem
                {
                    ScopeId = kb.GetScopeId(effectiveScope),
                    Title = title,
                    Type = knType,
                    Content = parseResult.Content,
                    Authors = parseResult.Metadata.Authors,
                    Year = parseResult.Metadata.Year,
                    FilePath = filePath,
                    // 新收录也应用当前质量判定
                    QualityStatus = qStatus,
                    QualityReason = qStatus == "rejected" ? qual.Reason : ""
                }, qStatus != "rejected", parseResult.PageSpans);

                // A null result from AddItem returns false, so no hash is recorded and the file is
                // retried later.
                if (newItem != null)
                {
                    // 记录文件→条目映射，后续变更文件直接走 UpdateItem 而非再次 AddItem
                    _config.FileItemMap[filePath] = newItem.Id;
                    string qTag = qualityRejected ? " [质量:rejected]" : "";
                    LogHelper.Info("监控知识库", $"已导入: {newItem.Title} ({kb.CurrentScope})" + qTag + (scopeInferred ? " [范围:推断]" : ""));
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any failure in parsing or the database is logged and returns false; callers then
                // store no hash, so the file is retried.
                LogHelper.Warn("监控", $"导入失败: {filePath} => {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 归档知识库中对应文件已删除的条目，保留历史引用。
        /// </summary>
        private void ArchiveKnowledgeItem(string filePath)
        { lock (ConfigLock) { ArchiveKnowledgeItemCore(filePath); } }
        /// <summary>
        /// Needs ConfigLock held and a FileItemMap entry; a path with no entry is ignored, so the
        /// map must still hold the path when this runs.
        /// </summary>
        private void ArchiveKnowledgeItemCore(string filePath)
        {
            try
            {
                if (!_config.FileItemMap.TryGetValue(filePath, out long itemId))
                    return;

                var kb = KnowledgeBaseService.Instance;
                var item = kb.GetItem(itemId);
                // The prefix check keeps repeated calls harmless: "Paper" becomes "[已删除] Paper"
                // once, and a second call changes nothing.
                if (item != null && !item.Title.StartsWith("[已删除]"))
                {
                    // 不做物理删除，仅打上"已删除"标记并取消锚定
                    item.Title = "[已删除] " + item.Title;
                    item.IsAnchored = false;
                    kb.UpdateItem(item);
                    // The log shows the title without the added prefix.
                    LogHelper.Info("监控知识库", $"已归档: {item.Title.Replace("[已删除] ", "")}");
                }
            }
            catch (Exception ex) { LogHelper.Warn("监控知识库", $"归档失败: {ex.Message}"); }
        }

        /// <summary>
        /// 收录后自动触发的后续处理管道：
        /// 1) 为新收录条目批量生成 Embedding（使其立即可被 RAG 引擎检索）
        /// 2) 自动生成条目间关系（基于 Embedding 相似度）
        /// 3) 自动触发 Wiki 编译（若开启）
        ///
        /// 通过 SemaphoreSlim 限制最多 2 路并发，避免连续文件变化触发 N 个管道并发抢占 GPU。
        /// 错误只记日志，不阻塞主流程。
        /// </summary>
        private static void TriggerPostImportPipeline()
        {
            // 后台执行：不阻塞 Watcher 回调线程
            _ = Task.Run(async () =>
            {
                // 限制总并发数为 2，防止用户快速连续放入文件时多个管道同时抢占 GPU
                // 超时 30s：等待期间若其他管道仍在运行，直接跳过避免管道堆积
                if (!await _pipelineSemaphore.WaitAsync(TimeSpan.FromSeconds(30)))
                {
                    // Returns before the try block, so Release in finally runs only when a slot
                    // was acquired and the count never goes above 2.
                    LogHelper.Debug("监控管道", "并发已满（30s 未获得槽位），跳过本轮后处理（下次 IndexingPipelineService 驱动兜底）");
                    return;
                }
                try
                {
                    // 1. 批量补生成 Embedding
                    await KnowledgeBaseService.ProcessPendingEmbeddingsAsync();

                    // 2. 自动生成关系（阈值 0.75）
                    await KnowledgeBaseService.AutoGenerateRelationsAsync(0.75f);

                    // 3. 触发 Wiki 编译（若开启）
                    var cfg = AssistantConfig.Load();
                    // Settings are reloaded on each run, so switching AutoWikiEnabled takes effect
                    // from the next pipeline run.
                    if (cfg.AutoWikiEnabled)
                        await WikiCompilerService.CompileAllAsync();
                }
                catch (Exception ex)
                {
                    LogHelper.Warn("收录后管道", $"{ex.GetType().Name}: {ex.Message}");
                }
                finally
                {
                    // Runs whether or not a step threw, so a failed run always frees its slot for
                    // the next one.
                    _pipelineSemaphore.Release();
                }
            });
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            // Only one handler per path runs at a time. A single save usually raises several
            // Created/Changed events, and any that arrive while a handler for the same path is
            // still waiting or importing only mark the path so that the handler runs once more.
            // The entry is removed in HandleFileEventAsync's finally block.
            if (!TryBeginHandling(e.FullPath)) return;
            // Fire-and-forget: HandleFileEventAsync catches its own exceptions and always releases
            // the path in finally.
            _ = HandleFileEventAsync(e.FullPath, "created");
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            // Changed events use the same gate as Created, so a save that raises both starts only
            // one handler for the path.
            if (!TryBeginHandling(e.FullPath)) return;
            _ = HandleFileEventAsync(e.FullPath, "changed");
        }

        /// <summary>
        /// True when the caller should start a handler; otherwise the running handler is marked
        /// (value 1) to run again after it finishes.
        /// </summary>
        private bool TryBeginHandling(string path)
        {
            // Value 0 means a handler is running and 1 means it must run again. Trace: path absent
            // → TryAdd succeeds → true; value 0 → TryUpdate sets 1 → false; value already 1 →
            // false. If the entry is removed between calls, the loop retries TryAdd.
            while (!_importingPaths.TryAdd(path, 0))
            {
                if (_importingPaths.TryUpdate(path, 1, 0)) return false;
                if (_importingPaths.TryGetValue(path, out var v) && v == 1) return false;
            }
            return true;
        }

        private void OnFileDeleted(object sender, FileSystemEventArgs e)
        {
            // Archives before removing the map entry, which the archive lookup needs, then
            // persists at once and refreshes the list.
            lock (ConfigLock)
            {
                ArchiveKnowledgeItemCore(e.FullPath);
                _config.FileHashes.Remove(e.FullPath);
                _config.FileMeta.Remove(e.FullPath);
                _config.FileItemMap.Remove(e.FullPath);
                _config.Save();
            }
            ItemsImported?.Invoke();
        }

        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            // 旧路径按删除处理，新路径按新文件处理
            lock (ConfigLock)
            {
                // The old path's entries are removed but not saved here; they are persisted by the
                // next Save, for example after the new path is imported.
                ArchiveKnowledgeItemCore(e.OldFullPath);
                _config.FileHashes.Remove(e.OldFullPath);
                _config.FileMeta.Remove(e.OldFullPath);
                _config.FileItemMap.Remove(e.OldFullPath);
            }
            // Claims the new path with a plain TryAdd instead of TryBeginHandling, so if a handler
            // for that path is already running this event is dropped without marking a rerun.
            if (!_importingPaths.TryAdd(e.FullPath, 0)) return;
            _ = HandleFileEventAsync(e.FullPath, "renamed");
        }

        private async Task HandleFileEventAsync(string filePath, string eventType)
        {
            try
            {
                // The 500 ms wait lets the writer finish. Created/Changed events for this path start
                // no second handler; TryBeginHandling marks the path so that this one runs again.
                await Task.Delay(500); // 等待文件写入完成

                // The filters below run before any hashing. HasSkippedDirectory also rejects paths
                // outside the watch root, such as events whose path is not under
                // _config.FolderPath.
                string ext = Path.GetExtension(filePath).ToLower();

                // 目录+文件双重过滤（与扫描的 EnumerateWatchFiles/IsSkippedFile 同一判定）
                if (HasSkippedDirectory(_config.FolderPath, filePath))
                    return;
                if (IsSkippedFile(filePath))
                    return;
                if (!IsWatchCandidate(ext, filePath, AllowedExtensions(), AppServiceProvider.GetService<IDocumentParser>()))
                    return;

                // Hashing runs outside the lock. If it throws, for example on a file still locked
                // by its writer, the catch logs it and finally releases the path.
                string currentHash = KnowledgeDbHelper.ComputeFileHash(filePath);

                // 检查哈希是否变化
                bool hashUnchanged;
                lock (ConfigLock) { hashUnchanged = _config.FileHashes.TryGetValue(filePath, out var oldHash) && oldHash == currentHash; }
                // Same hash as the stored one: only the signature is refreshed and saved, so the
                // next scan skips the file at the cheap gate.
                if (hashUnchanged)
                {
                    // 哈希一致（如访问时间/状态变化）→ 只刷新廉价元数据门控，避免每次都重算
                    try
                    {
                        string meta = FileSignature(filePath);
                        lock (ConfigLock) { _config.FileMeta[filePath] = meta; _config.Save(); }
                    }
                    catch { }
                    return;
                }

                // TryImportOrUpdate takes ConfigLock itself; the hash and signature are written in
                // a second locked section only after success.
                if (TryImportOrUpdate(filePath, ext))
                {
                    lock (ConfigLock)
                    {
                        _config.FileHashes[filePath] = currentHash;
                        try { _config.FileMeta[filePath] = FileSignature(filePath); } catch { }
                        _config.Save();
                    }

                    // List refresh first, then the pipeline in the background; this handler does
                    // not wait for it.
                    ItemsImported?.Invoke();

                    // 单文件变化也触发完整管道
                    TriggerPostImportPipeline();
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warn("监控", $"处理文件事件失败: {ex.Message}");
            }
            finally
            {
                // Removing the path lets later events for this file be handled again, including
                // after a failed import. If events arrived meanwhile, the handler runs once more.
                var idle = new KeyValuePair<string, byte>(filePath, 0);
                // Removing the exact pair (path, 0) succeeds only if no event marked the path.
                // Trace: value 1 → Remove fails → TryUpdate sets 0 → a new handler starts and
                // keeps the entry, so events that follow are still marked; key gone → loop ends.
                while (!((ICollection<KeyValuePair<string, byte>>)_importingPaths).Remove(idle))
                {
                    if (_importingPaths.TryUpdate(filePath, 0, 1)) { _ = HandleFileEventAsync(filePath, eventType); break; }
                    if (!_importingPaths.ContainsKey(filePath)) break;
                }
            }
        }

        public void Dispose()
        {
            // Clearing the map makes the finally loops of running handlers stop at their
            // ContainsKey check without starting reruns.
            Stop();
            _importingPaths.Clear();
        }
    }
}
