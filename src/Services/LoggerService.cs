/*
 * Writes log entries to a daily file and queues them for upload to the backend. LogAsync formats
 * each entry and appends it to the active file through SafeAppendAsync. That method retries, then
 * switches from the data-directory path to a fallback path chosen at startup. LogAsync then adds
 * the entry to a bounded in-memory queue and starts a background upload of up to 10 queued
 * entries. Every file append passes through a one-slot semaphore so concurrent writers cannot
 * interleave, and _lockObject guards the queue and the path switch. The synchronous wrappers only
 * start the async versions on the thread pool and do not wait.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 统一日志服务
    /// </summary>
    public static class LoggerService
    {
        /// <summary>
        /// The file name carries the date on which the class was initialised and stays fixed
        /// afterwards. GetAllLogFiles and CleanOldLogs scan this file's folder.
        /// </summary>
        private static readonly string _localLogPath;     // 主路径（数据目录）
        /// <summary>
        /// Starts equal to _localLogPath. It is swapped to _fallbackLogPath once, under
        /// _lockObject, after the primary path keeps failing.
        /// </summary>
        private static string _activeLogPath;             // 当前实际写入的路径（主不可写时回退）
        private static readonly string _fallbackLogPath;  // 最后降级路径
        /// <summary>
        /// Cap on the upload queue; when the queue is full, the oldest entries are dropped to make
        /// room.
        /// </summary>
        private const int MaxQueueSize = 500;
        private static readonly Queue<LogEntry> _logQueue;
        private static readonly object _lockObject;
        // 单飞写锁：异步写入 + 重试
        private static readonly System.Threading.SemaphoreSlim _writeLock;

        static LoggerService()
        {
            _logQueue = new Queue<LogEntry>();
            _lockObject = new object();
            _writeLock = new System.Threading.SemaphoreSlim(1, 1);

            // 日志路径：数据目录下的日志文件夹
            string logDirectory = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("Logs");
            // Creation errors are swallowed here, because AppendLineAsync creates the folder again
            // before each write and SafeAppendAsync falls back if that fails too.
            try { Directory.CreateDirectory(logDirectory); } catch { }
            _localLogPath = Path.Combine(logDirectory, $"{DateTime.Now:yyyy-MM-dd}.log");
            _activeLogPath = _localLogPath;
            _fallbackLogPath = ResolveFallbackLogPath();
        }

        /// <summary>
        /// 挑一个可写的降级日志目录（启动期调用一次）
        /// </summary>
        internal static string ResolveFallbackLogPath()
        {
            // Candidates are tried in order: a folder under the temp path, a subfolder of a
            // data-directory path, then the application folder.
            string[] candidates =
            {
                Path.Combine(Path.GetTempPath(), "AcademicPaperAssistant", "Logs"),
                Path.Combine(AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("python_cache", "syrotro"), "logs"),
                Path.Combine(AppContext.BaseDirectory, "logs")
            };
            foreach (var dir in candidates)
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // 可写性探针
                    string probe = Path.Combine(dir, ".probe");
                    // Writing and deleting a probe file shows the folder is writable, not just
                    // that it exists, and any failure moves on to the next candidate.
                    File.WriteAllText(probe, "1");
                    File.Delete(probe);
                    return Path.Combine(dir, $"{DateTime.Now:yyyy-MM-dd}.log");
                }
                catch { }
            }
            // If no candidate passes the probe, a single file directly in the temp folder is used
            // without probing.
            return Path.Combine(Path.GetTempPath(), "AcademicPaperAssistant.log");
        }
        
        /// <summary>
        /// 记录日志（异步，不阻塞调用线程）
        /// </summary>
        public static async Task LogAsync(string action, string details = "", LogLevel level = LogLevel.Info)
        {
            var entry = new LogEntry
            {
                Timestamp = DateTime.Now,
                Level = level,
                Action = action,
                Details = details
            };
            
            // SafeAppendAsync does not throw, so a failed file write still lets the entry be
            // queued for upload.
            await WriteLocalLogAsync(entry);
            
            // 互斥写入云端队列
            lock (_lockObject)
            {
                // Drops the oldest entries until there is room, so the queue never holds more than
                // 500; at exactly 500, one entry is removed before the new one is added.
                while (_logQueue.Count >= MaxQueueSize)
                    _logQueue.Dequeue();
                _logQueue.Enqueue(entry);
            }

            // 触发上传（后台运行）
            _ = Task.Run(() => UploadLogsToServer());
        }
        
        /// <summary>
        /// 记录日志（同步兼容，内部发起异步）
        /// </summary>
        public static void Log(string action, string details = "", LogLevel level = LogLevel.Info)
        {
            // 内部异步执行
            _ = Task.Run(async () => await LogAsync(action, details, level));
        }

        /// <summary>
        /// 记录异常（异步）
        /// </summary>
        public static async Task LogErrorAsync(string action, Exception ex)
        {
            // Message and stack trace are joined with a newline, so one error entry spans several
            // lines in the file.
            string details = $"Error: {ex.Message}\nStackTrace: {ex.StackTrace}";
            await LogAsync(action, details, LogLevel.Error);
        }
        
        /// <summary>
        /// 记录异常（同步兼容）
        /// </summary>
        public static void LogError(string action, Exception ex)
        {
            // Any exception from the background task is not seen by the caller.
            _ = Task.Run(async () => await LogErrorAsync(action, ex));
        }
        
        /// <summary>
        /// 带标签的调试日志（仅DEBUG模式输出）
        /// </summary>
        [Conditional("DEBUG")]
        public static void LogDebug(string message, string tag) => Debug($"{tag} {message}");

        /// <summary>
        /// 调试日志（仅DEBUG模式输出）
        /// </summary>
        [Conditional("DEBUG")]
        public static void Debug(string message)
        {
            // DEBUG 构建也走同一安全写入，并同步等待 I/O 结束
            SafeAppendAsync($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [DEBUG] {message}{Environment.NewLine}", "debug")
                .GetAwaiter().GetResult();
        }
        
        /// <summary>
        /// 写入本地日志文件（异步 + 重试到回退路径，绝不抛出）
        /// </summary>
        private static async Task WriteLocalLogAsync(LogEntry entry)
        {
            // Builds "[time] [Level] Action" and appends " - Details" only when details are
            // non-empty; for example, action "login" with no details gives "[time] [Info] login".
            string logLine = $"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss}] [{entry.Level}] {entry.Action}";
            if (!string.IsNullOrEmpty(entry.Details))
                logLine += " - " + entry.Details;
            logLine += Environment.NewLine;

            // The action is passed only so the final debugger message can name it if every write
            // fails.
            await SafeAppendAsync(logLine, entry.Action);
        }

        /// <summary>
        /// 安全追加一行日志（绝不向上抛，也不调用自身）
        /// </summary>
        private static async Task SafeAppendAsync(string logLine, string action)
        {
            // 瞬时 IOException 重试 3 次，间隔退避
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                // Attempts 1 and 2 wait 20 ms and 40 ms after a failure. After attempt 3 fails,
                // the code tries the fallback path once, or else reports to the debugger and gives
                // up.
                try
                {
                    await AppendLineAsync(logLine).ConfigureAwait(false);
                    return;
                }
                catch (Exception e)
                {
                    if (attempt < 3)
                    {
                        await Task.Delay(20 * attempt).ConfigureAwait(false); // 20ms, 40ms 退避
                        continue;
                    }
                    // 数据目录路径最终仍写不进去 → 切换到回退路径再试一次
                    if (!string.Equals(_activeLogPath, _fallbackLogPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // Runs only while the active path still differs from the fallback. Once
                        // the switch has happened, a later failure goes straight to debugger
                        // output instead of retrying the fallback.
                        try
                        {
                            // The switch lasts for the rest of the process, so every later append
                            // targets the fallback file.
                            lock (_lockObject) { _activeLogPath = _fallbackLogPath; }
                            // A warning naming the fallback path and the error is written first,
                            // then the original line.
                            await AppendLineAsync($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [WARN] 数据目录日志不可写，" +
                                                  $"已切换到 {_fallbackLogPath}（{e.GetType().Name}: {e.Message}）{Environment.NewLine}").ConfigureAwait(false);
                            await AppendLineAsync(logLine).ConfigureAwait(false);
                            return;
                        }
                        catch { /* 回退路径也写不动 → 静默丢弃，绝不递归 */ }
                    }
                    // Debugger output is the last resort, and it is wrapped too so SafeAppendAsync
                    // never throws.
                    try { System.Diagnostics.Debug.WriteLine($"写入日志失败({action}): {e.GetType().Name}: {e.Message}"); }
                    catch { }
                    return;
                }
            }
        }

        /// <summary>
        /// 单飞互斥追加（无递归）
        /// </summary>
        private static async Task AppendLineAsync(string logLine)
        {
            await _writeLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The path is read inside the semaphore, so a switch to the fallback takes effect
                // from the next writer on.
                string path = _activeLogPath;
                string? dir = Path.GetDirectoryName(path);
                if (dir != null) Directory.CreateDirectory(dir);
                // FileShare.ReadWrite：日志查看器正在读时也能写
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                // StreamWriter writes the UTF-8 byte-order mark only at position zero, so
                // appending to a non-empty file adds no mark mid-file, while a new file starts
                // with one.
                using var writer = new StreamWriter(fs, Encoding.UTF8);
                await writer.WriteAsync(logLine).ConfigureAwait(false);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        /// <summary>
        /// 上传日志到服务器（后台运行）
        /// </summary>
        private static async Task UploadLogsToServer()
        {
            // 取出待上传日志
            List<LogEntry> logsToUpload;
            // Takes at most 10 entries per run while holding the lock.
            lock (_lockObject)
            {
                if (_logQueue.Count == 0) return;
                
                int count = Math.Min(_logQueue.Count, 10);
                logsToUpload = new List<LogEntry>(count);
                for (int i = 0; i < count; i++)
                    logsToUpload.Add(_logQueue.Dequeue());
            }
            
            // When not logged in, the batch already taken off the queue is discarded, not put
            // back.
            if (!BackendApiClient.IsLoggedIn()) return;

            try
            {
                foreach (var log in logsToUpload)
                {
                    // 上传单条（失败则入队待下次）
                    try
                    {
                        // Only action and details are sent; timestamp and level stay local.
                        var body = new { action = log.Action, details = log.Details };
                        // 仅传递 action 和 details，后端会自动加上 user_id
                        await BackendApiClient.PostFireAndForgetAsync("logs/usage", body, true);
                    }
                    catch
                    {
                        // A failed entry goes to the back of the queue unless the queue is full,
                        // and it waits for a later LogAsync call to trigger another upload.
                        lock (_lockObject)
                        {
                            if (_logQueue.Count < MaxQueueSize)
                                _logQueue.Enqueue(log);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取本地日志路径
        /// </summary>
        public static string GetLocalLogPath() => _localLogPath;
        
        /// <summary>
        /// 获取本地所有日志文件
        /// </summary>
        public static string[] GetAllLogFiles()
        {
            // Lists only the primary log folder, so files written to the fallback path are not
            // included.
            return Directory.GetFiles(Path.GetDirectoryName(_localLogPath)!, "*.log");
        }
        
        /// <summary>
        /// 清理超过指定天数的日志
        /// </summary>
        public static void CleanOldLogs(int daysToKeep = 30)
        {
            try
            {
                var logFiles = Directory.GetFiles(Path.GetDirectoryName(_localLogPath)!, "*.log");
                // Age is judged by last write time; with 30 days, a file last written 31 days ago
                // is deleted.
                var cutoff = DateTime.Now.AddDays(-daysToKeep);
                
                foreach (var file in logFiles)
                {
                    var info = new FileInfo(file);
                    if (info.LastWriteTime < cutoff)
                    {
                        File.Delete(file);
                    }
                }
            }
            catch { }
        }
    }
    
    /// <summary>
    /// 日志条目
    /// </summary>
    public class LogEntry
    {
        public DateTime Timestamp { get; set; }
        public LogLevel Level { get; set; }
        public string Action { get; set; }
        public string Details { get; set; }
    }

    /// <summary>
    /// These names are written into each line as the [Level] tag.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Warning,
        Error
    }
}
