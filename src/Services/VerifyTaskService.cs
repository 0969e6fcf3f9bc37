/*
 * Manages a Windows scheduled task that runs the repository's verify wrapper script once a day,
 * and reads the log that run leaves behind to build status text. Everything depends on `RepoRoot`,
 * which is found once, during type initialization, by walking up from the application base
 * directory. When it is not found, the wrapper and log paths are null, and the public methods
 * return a failure message or empty text instead of throwing. Every `schtasks` or `cmd` call goes
 * through `Run`, which captures output and turns exceptions into exit code -1. The public async
 * methods just move that blocking work onto `Task.Run`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 核心探针的「定时自动跑」：注册成一个 Windows 计划任务，每天静默跑一遍，
    /// 结果落 _verify\runner-last.log，下次直接读，不用每次手工敲命令。
    ///
    /// 设计要点（别改成启动就跑——那会拖慢冷启动）：
    /// - 每天固定时间跑 1 次，用当前用户身份。
    /// - 不做开机/登录触发——电脑开机/唤醒时不会立刻跑。
    /// - 任务命令走仓库里的 scripts\run-verify.cmd（随仓库走，机器上不多塞一份脚本），
    ///   具体跑哪些探针写在 wrapper 里，改名/增探针时改 wrapper 即可。
    /// </summary>
    public static class VerifyTaskService
    {
        /// <summary>
        /// Used to create, query and delete the task, so changing it leaves any task registered
        /// under the old name in place, out of reach of `UninstallAsync`.
        /// </summary>
        public const string TaskName = "LunWenWork-VerifyCore";

        /// <summary>
        /// 仓库根目录（含 scripts\verify-core.ps1）。
        /// 从应用 base 目录往上最多找 8 层（覆盖 bin\Debug\net8.0-windows 的深度）；
        /// 找不到就返回 null——这种场景下后台任务没意义。
        /// </summary>
        public static string? RepoRoot { get; } = LocateRepoRoot();
        /// <summary>
        /// Counts directories checked, including the base directory itself. The loop looks at the
        /// base directory plus up to seven parents. As a `const` it is inlined, so `RepoRoot`'s
        /// initializer can use it regardless of declaration order.
        /// </summary>
        private const int MaxParentWalk = 8;

        /// <summary>
        /// Only says the marker script was found. It does not check that `run-verify.cmd` exists,
        /// which the other methods test separately.
        /// </summary>
        public static bool Available => RepoRoot is not null;

        /// <summary>wrapper 路径（找不到仓库根返 null）。任务命令调这个 cmd。</summary>
        public static string? WrapperPath => RepoRoot is null
            ? null
            : Path.Combine(RepoRoot, "scripts", "run-verify.cmd");

        /// <summary>落盘日志路径（找不到仓库根返 null）。</summary>
        public static string? LogPath => RepoRoot is null
            ? null
            : Path.Combine(RepoRoot, "_verify", "runner-last.log");

        /// <summary>
        /// The marker is `verify-core.ps1`, not the wrapper. Trace with base
        /// `repo\src\App\bin\Debug\net8.0-windows`: i=0 net8.0-windows, 1 Debug, 2 bin, 3 App, 4
        /// src, 5 repo, where the marker matches. Any exception, such as denied access, is
        /// swallowed and yields null.
        /// </summary>
        private static string? LocateRepoRoot()
        {
            try
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Also stops early at a drive root, where `Parent` is null.
                for (var i = 0; i < MaxParentWalk && dir is not null; i++, dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "scripts", "verify-core.ps1")))
                    {
                        return dir.FullName;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>查询任务注册状态（不抛异常）。</summary>
        public static Task<VerifyTaskStatus> QueryAsync() => Task.Run(() =>
        {
            // Checks the wrapper before calling `schtasks` at all, so a missing script reports
            // "not installed" with an empty last-run field.
            if (!Available || WrapperPath is null || !File.Exists(WrapperPath))
            {
                return new VerifyTaskStatus(false, "找不到仓库里的 scripts\\run-verify.cmd，自动核验只在开发仓内可用。", "");
            }

            // Discards the query output. Any nonzero code, including `Run`'s -1 when `schtasks`
            // cannot start, reads as not installed.
            var installed = QueryExists().exists;
            var description = installed
                ? $"已注册：任务名 {TaskName}，每天用当前用户身份跑一遍核心探针。"
                : "还没有注册。";

            // Read whether or not the task is registered, since a manual `RunNowAsync` also writes
            // the log.
            var lastRun = ReadLastRunSummary();
            return new VerifyTaskStatus(installed, description, lastRun);
        });

        /// <summary>注册（已存在则覆盖）。每天定时跑一次，闲时在后台发生。</summary>
        public static Task<(bool ok, string message)> InstallAsync(string timeText) => Task.Run(() =>
        {
            if (WrapperPath is null || !File.Exists(WrapperPath))
            {
                return (false, "找不到 scripts\\run-verify.cmd，无法注册。");
            }

            // Blank input becomes "", which fails to parse. The range check matters because
            // `TimeSpan` accepts "1" as one day, and "1" is rejected here. "23:59:30" passes, but
            // its seconds are dropped when formatting `/ST`.
            if (!TimeSpan.TryParse(string.IsNullOrWhiteSpace(timeText) ? "" : timeText.Trim(), out var daily)
                || daily < TimeSpan.Zero
                || daily >= TimeSpan.FromDays(1))
            {
                return (false, "时间写法不对，要像 03:00 这样（24 小时制）。");
            }

            // 关键参数：
            //   /ST HH:mm        每天这个时间跑
            //   /F               覆盖已有任务
            //   不传 /RU         默认以当前用户身份跑。
            // 不设 /SC ONSTART，也不设 /SC ONLOGON——只在指定时间跑，平时不打扰。
            var (createCode, createOut) = Run("schtasks.exe", new[]
            {
                "/Create",
                "/TN", TaskName,
                "/SC", "DAILY",
                "/ST", $"{(int)daily.TotalHours:00}:{daily.Minutes:00}",
                "/TR", $"\"{WrapperPath}\"",
                "/F",
            });

            // A nonzero code, including -1 from `Run`, is a failure. The `schtasks` text is
            // appended only if its first line is pure ASCII; otherwise only the exit code is
            // shown.
            if (createCode != 0)
            {
                return (false, $"注册失败（schtasks 退出码 {createCode}）。{AsciiOnly(FirstLine(createOut))}");
            }

            // Same HH:mm formatting as `/ST`. For 3:30, `TotalHours` is 3.5, which casts to 3, and
            // `Minutes` is 30, giving "03:30". The range check keeps the hours at 23 or below.
            return (true, $"已注册：每天 {(int)daily.TotalHours:00}:{daily.Minutes:00} 跑一遍核心探针。");
        });

        public static Task<(bool ok, string message)> UninstallAsync() => Task.Run(() =>
        {
            // `/F` skips the confirmation prompt, so the call never waits for input.
            var (code, output) = Run("schtasks.exe", new[] { "/Delete", "/TN", TaskName, "/F" });
            return code == 0
                ? (true, "已取消注册。")
                : (false, $"取消失败（schtasks 退出码 {code}）。{AsciiOnly(FirstLine(output))}");
        });

        /// <summary>立刻跑一次（用于「先看看能不能跑」，不等下次定时）。</summary>
        public static Task<(bool ok, string message)> RunNowAsync() => Task.Run(() =>
        {
            var wrapper = WrapperPath;
            if (wrapper is null || !File.Exists(wrapper))
            {
                return (false, "找不到 scripts\\run-verify.cmd。");
            }
            // Blocks until the wrapper exits. The summary is read afterwards, so it reflects
            // whatever the log holds at that point.
            var (code, output) = Run("cmd.exe", new[] { "/c", wrapper });
            var summary = ReadLastRunSummary();
            return code == 0
                ? (true, $"核验通过。{summary}")
                : (false, $"核验失败（退出码 {code}）。{summary}{Environment.NewLine}{AsciiOnly(FirstLine(output))}");
        });

        public static string ReadLogTail(int maxLines = 6)
        {
            var path = LogPath;
            if (path is null || !File.Exists(path))
            {
                return "";
            }
            try
            {
                var lines = new Queue<string>();
                foreach (var line in File.ReadLines(path, System.Text.Encoding.UTF8))
                {
                    if (lines.Count == maxLines)
                    {
                        lines.Dequeue();
                    }
                    lines.Enqueue(line.TrimEnd());
                }
                return string.Join(Environment.NewLine, lines);
            }
            catch (Exception ex)
            {
                return $"读取日志失败：{ex.Message}";
            }
        }

        /// <summary>
        /// 日志里最后一条含「结束：」的行——
        /// 用于在 UI 摘要「上次跑了什么、是不是绿」。
        /// </summary>
        private static string ReadLastRunSummary()
        {
            // Scans the whole log and keeps the last line containing the marker. For example "===
            // 结束：X ===" is trimmed to "结束：X" and returned as "上次核验：结束：X". Errors and a missing
            // marker both yield "".
            var path = LogPath;
            if (path is null || !File.Exists(path))
            {
                return "";
            }
            try
            {
                string? lastLine = null;
                foreach (var line in File.ReadLines(path, System.Text.Encoding.UTF8))
                {
                    if (line.Contains("结束：", StringComparison.Ordinal))
                    {
                        lastLine = line.Trim();
                    }
                }
                return string.IsNullOrWhiteSpace(lastLine)
                    ? ""
                    : $"上次核验：{lastLine.TrimStart('=').Trim().TrimEnd('=').Trim()}";
            }
            catch (Exception) { return ""; }
        }

        // --- 底层工具 ---

        private static (bool exists, string output) QueryExists()
        {
            // Existence rests only on exit code 0; the output is returned but only used for
            // diagnostics.
            var (code, output) = Run("schtasks.exe", new[] { "/Query", "/TN", TaskName });
            return (code == 0, output);
        }

        /// <summary>
        /// Never throws. A failed start or any exception gives code -1, with an empty message or
        /// the exception message respectively.
        /// </summary>
        private static (int code, string output) Run(string file, IEnumerable<string> args)
        {
            try
            {
                // ProcessStartInfo[ArgumentList] 走 Windows 标准引用规则；
                // 不再上一层 Arguments 字符串拼接（避免引号嵌套炸）
                var psi = new ProcessStartInfo(file)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var a in args)
                {
                    psi.ArgumentList.Add(a);
                }
                using var process = Process.Start(psi);
                if (process is null)
                {
                    return (-1, "");
                }
                // Stderr is drained asynchronously while stdout is read synchronously, so neither
                // pipe can fill up and stall the child process.
                var stderrTask = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                var stderr = stderrTask.Result;
                process.WaitForExit();
                // Prefers stdout; stderr is returned only when stdout is blank.
                return (process.ExitCode, string.IsNullOrWhiteSpace(stdout) ? stderr : stdout);
            }
            catch (Exception ex)
            {
                return (-1, ex.Message);
            }
        }

        /// <summary>
        /// Splits on '\n' only; a trailing '\r' from Windows output is removed by `Trim`. Null
        /// input becomes "".
        /// </summary>
        private static string FirstLine(string text)
        {
            // 截首条非空行给 UI 就好。
            var lines = (text ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
            return lines.Length > 0 ? lines[0].Trim() : "";
        }

        /// <summary>
        /// Null or whitespace is returned unchanged. A single character of 128 or above blanks the
        /// whole string instead of removing just that character.
        /// </summary>
        private static string AsciiOnly(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            return text.All(c => c < 128) ? text : "";
        }
    }
}
