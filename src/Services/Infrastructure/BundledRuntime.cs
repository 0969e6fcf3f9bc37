/*
 * Deploys portable runtimes shipped as versioned zip archives in the runtime folder next to the
 * executable. FindZip picks an archive by prefix, and ParseVersion takes the version from its file
 * name. IsDeployed compares that version with the .version marker in the target folder. TryExtract
 * unpacks into a sibling temporary folder, writes the marker there and swaps it in for the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace AcademicPaperAssistant.Services.Infrastructure
{
    /// <summary>内置便携运行时部署（续做 59：开箱即用）。
    /// 首次启动时，若程序目录存在内嵌的运行时归档（重建/conda-pack 产物，
    /// 工具内置进 zip 而非内嵌二进制）且尚未部署，则解压到目标目录。
    /// 无归档（开发环境）时调用方回落 .env 配置或现有 runtime 目录。
    ///
    /// 可部署多个独立运行时族（当前 ocr + markitdown）。部署幂等：目标目录 .version
    /// 文件记录当前解包版本，一致即跳过；首解包用临时目录原子改名，崩溃不破坏在位
    /// 目录；版本变更覆盖时记 Info 日志并提示（Gotcha：conda 安装进 runtime 的内容
    /// 会随重解包丢失）。</summary>
    public static class BundledRuntime
    {
        /// <summary>程序目录下的内嵌运行时根目录（归档所在目录）。</summary>
        public static string RuntimeRoot => Path.Combine(AppContext.BaseDirectory, "runtime");

        /// <summary>在 runtime 目录中查找前缀匹配的归档（prefix-*.zip）。
        /// 多个匹配取路径按序数比较最大的（文件名尾缀含版本，如 ocr-4.zip）。无则 null。</summary>
        public static string? FindZip(string prefix)
        {
            if (!Directory.Exists(RuntimeRoot)) return null;
            var matches = Directory.GetFiles(RuntimeRoot, prefix + "-*.zip");
            // All matches share one folder, so the ordinal sort orders by file name: given
            // ocr-3.zip and ocr-4.zip, this returns ocr-4.zip.
            return matches.OrderByDescending(f => f, StringComparer.Ordinal).FirstOrDefault();
        }

        /// <summary>从归档文件名解析版本号（如 ocr-4.zip → "4"）：即去掉扩展名后再去掉 "prefix-" 前缀，
        /// 建议用于磁盘路径、判断升级。文件名不以 "prefix-" 开头时抛 InvalidDataException。</summary>
        public static string ParseVersion(string zipPath, string prefix)
        {
            var fileName = Path.GetFileNameWithoutExtension(zipPath);
            if (!fileName.StartsWith(prefix + "-", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"无法解析运行时版本号: {fileName}");
            // For ocr-4.zip with prefix ocr, the file name is ocr-4, and slicing from index 4
            // returns "4"; the prefix check ignores case.
            return fileName[(prefix.Length + 1)..];
        }

        /// <summary>幂等判断：目标目录 .version 一致且可执行文件 exeFileName 存在。</summary>
        public static bool IsDeployed(string targetDir, string version, string exeFileName)
        {
            var marker = Path.Combine(targetDir, ".version");
            if (!File.Exists(marker)) return false;
            if (!File.Exists(Path.Combine(targetDir, exeFileName))) return false;
            // Both files must exist and the trimmed marker must equal the version exactly, so a
            // folder whose executable was removed counts as not deployed.
            return File.ReadAllText(marker).Trim() == version;
        }

        /// <summary>解压 zip 到目标目录（临时目录原子改名覆盖，支持版本变更覆盖）。
        /// 磁盘空间不足时直接返回 false。目标目录已存在时先整体删除
        /// （含其内后装的第三方包）。</summary>
        /// <returns>true 已部署完成；false 空间不足或解压失败。</returns>
        public static bool TryExtract(string zipPath, string targetDir, string version, IProgress<string>? progress = null)
        {
            // The temporary folder sits beside the target under the same parent, so the final Move
            // is a rename.
            var tempDir = targetDir + ".extract.tmp";
            var sw = Stopwatch.StartNew();
            try
            {
                if (!HasEnoughSpace(zipPath, targetDir))
                {
                    progress?.Report("磁盘可用空间不足，无法部署运行时（需要约 2.5 GB 空闲空间），请清理后重试");
                    return false;
                }
                TryDeleteDir(tempDir); // 清掉上次崩溃残留
                progress?.Report($"正在解压内置运行时 {Path.GetFileName(zipPath)}（首次约需数分钟）...");
                ZipFile.ExtractToDirectory(zipPath, tempDir);
                // 先在临时目录写入 .version 标记，整体原子改名
                File.WriteAllText(Path.Combine(tempDir, ".version"), version);
                if (Directory.Exists(targetDir))
                {
                    LoggerService.Log("内置运行时覆盖重建",
                        $"{targetDir} 将被删除重建，该目录内后装的第三方包需重新安装",
                        LogLevel.Info);
                    progress?.Report("正在覆盖重建旧版运行时目录（其内后装的第三方包会一并清除）");
                }
                // If the old folder cannot be removed, the error is swallowed; Move then throws
                // because the target still exists, and the catch returns false.
                TryDeleteDir(targetDir);
                Directory.Move(tempDir, targetDir);
                progress?.Report($"内置运行时 {version} 部署完成（耗时 {sw.Elapsed.TotalSeconds:F0}s）");
                return true;
            }
            catch (Exception)
            {
                // Only the temporary folder is removed on failure, and no progress message is
                // sent.
                TryDeleteDir(tempDir);
                return false;
            }
        }

        /// <summary>目标盘可用空间是否足够（zip 体积×4 近似解压后体量）。</summary>
        private static bool HasEnoughSpace(string zipPath, string targetDir)
        {
            try
            {
                var zipSize = new FileInfo(zipPath).Length;
                // For example, a 600 MB archive requires 2.4 GB free.
                var required = zipSize * 4; // 解压后体量近似乘 4
                // 取目标目录所在盘（targetDir 尚未创建时用其父目录）
                var probe = Directory.Exists(targetDir) ? targetDir : Path.GetDirectoryName(targetDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))!;
                var root = Path.GetFullPath(probe ?? ".");
                // 逐级向上查找可读取的盘符
                string? cur = root;
                // Starts at long.MaxValue, so if no drive along the path reports ready, the check
                // passes.
                long available = long.MaxValue;
                while (!string.IsNullOrEmpty(cur))
                {
                    var drive = new DriveInfo(Path.GetPathRoot(cur)!.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    if (drive.IsReady) { available = drive.AvailableFreeSpace; break; }
                    cur = Path.GetDirectoryName(cur);
                }
                return available >= required;
            }
            catch (Exception) { return true; } // 探测失败时不阻断，让解压自己报错
        }
        /// <summary>清理碎片：删除 parentDir 下所有 *.extract.tmp 目录（上次崩溃残留）。</summary>
        public static void CleanupExtractTemps(string parentDir)
        {
            if (!Directory.Exists(parentDir)) return;
            // Only direct children of parentDir match, which is where TryExtract places temporary
            // folders for targets inside it.
            foreach (var tmp in Directory.GetDirectories(parentDir, "*.extract.tmp"))
                TryDeleteDir(tmp);
        }
        private static void TryDeleteDir(string dir)
        {
            if (!Directory.Exists(dir)) return;
            // Errors such as locked files are swallowed; callers notice them only through later
            // steps, such as the Move in TryExtract.
            try { Directory.Delete(dir, recursive: true); } catch (Exception) { }
        }

    }
}
