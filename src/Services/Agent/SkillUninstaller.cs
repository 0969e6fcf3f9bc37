/*
 * Uninstalls a skill in two stages so the skill is either fully present or gone from its folder.
 * DetachAsync checks that the skill folder sits directly under the skills root, then renames it
 * into a uniquely named folder under root/.trash; callers use the returned trashPath.
 * DeleteTrashWithRetry then removes that folder. Callers must detach first, and may delete later
 * or never, since a failed delete leaves only trash behind. Both stages share the same retry count
 * and delay.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 卸载技能目录：先整体移到技能根目录下的 .trash/（移动是原子的，失败时技能原样保留），
    /// 再尽力删除回收目录。文件可能刚被 MCP 子进程释放，移动和删除都带重试。
    /// </summary>
    public static class SkillUninstaller
    {
        /// <summary>
        /// Five attempts 300 ms apart give each stage roughly 1.5 s of waiting for file locks to
        /// clear.
        /// </summary>
        private const int Attempts = 5;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(300);

        /// <summary>把 dir 移到 root/.trash/ 下；dir 必须是 root 的直接子目录</summary>
        public static async Task<(bool success, string trashPath, string? error)> DetachAsync(string dir, string root, string name)
        {
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                return (false, "", $"技能目录不存在: {dir}");

            // Trailing separators are trimmed so GetDirectoryName yields the true parent: root
            // "C:\skills\" and dir "C:\skills\foo" compare as "C:\skills" on both sides. A dir
            // equal to root, or nested two levels down, fails the check.
            var fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(fullDir), fullRoot, StringComparison.OrdinalIgnoreCase))
                return (false, "", $"拒绝移动技能根目录之外的目录: {dir}");

            var trashRoot = Path.Combine(fullRoot, ".trash");
            // The GUID suffix keeps repeated uninstalls of the same skill name from colliding with
            // leftover trash folders.
            var trashPath = Path.Combine(trashRoot, $"{name}-{Guid.NewGuid():N}");
            string? error = null;
            for (int i = 0; i < Attempts; i++)
            {
                try
                {
                    // Called inside the loop so a trash root that is missing or was removed
                    // between attempts is created again.
                    Directory.CreateDirectory(trashRoot);
                    Directory.Move(fullDir, trashPath);
                    return (true, trashPath, null);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    error = ex.Message;
                    // The delay also runs after the last failure, so a full failure returns only
                    // after all five waits.
                    await Task.Delay(RetryDelay).ConfigureAwait(false);
                }
            }
            return (false, "", "技能目录被占用，无法移除: " + error);
        }

        /// <summary>删除回收目录；多次失败后留给下次清理</summary>
        public static void DeleteTrashWithRetry(string trashPath)
        {
            if (string.IsNullOrEmpty(trashPath)) return;
            // The loop also ends early once the folder no longer exists, for example after another
            // cleanup removed it.
            for (int i = 0; i < Attempts && Directory.Exists(trashPath); i++)
            {
                try
                {
                    Directory.Delete(trashPath, true);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // A blocking sleep: this method holds its calling thread for up to about 1.5
                    // s. Exceptions other than IO and access errors are not caught and propagate
                    // to the caller.
                    Thread.Sleep(RetryDelay);
                }
            }
        }
    }
}
