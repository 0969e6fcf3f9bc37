/*
 * Probes the machine for RAM, free space on the data directory's drive, and an NVIDIA GPU with its
 * CUDA version, to choose a CPU or Cuda12 backend and a context size. Each probe sits in its own
 * try block, so a failure leaves only its own field at its default. GPU detection runs nvidia-smi
 * twice through RunTool, which limits each run to five seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.AI.LocalModel
{
    /// <summary>本机推理后端：有 CUDA 12 及以上驱动的 NVIDIA 显卡时走 Cuda12，否则 CPU 推理。</summary>
    public enum LocalBackend
    {
        Cpu,
        Cuda12
    }

    /// <summary>本机配置快照：内存、显卡、CUDA、可用磁盘。字段为 0 / 空表示未检出。</summary>
    public class LocalMachineInfo
    {
        public int TotalRamGiB { get; set; }
        public string GpuName { get; set; } = "";
        /// <summary>驱动报告的 CUDA 版本，如 "12.4"。</summary>
        public string CudaTag { get; set; } = "";
        public LocalBackend Backend { get; set; } = LocalBackend.Cpu;
        /// <summary>数据目录所在盘的可用空间。</summary>
        public long FreeDiskBytes { get; set; }

        /// <summary>
        /// 按内存给出的建议上下文窗口：内存未知按 8192，&lt;8 GB 4096，&lt;16 GB 8192，&lt;32 GB 16384，其余 32768。
        /// </summary>
        public int SuggestedContextTokens()
        {
            // For example, 12 GiB returns 8192, 31 GiB returns 16384, and 32 GiB returns 32768.
            if (TotalRamGiB <= 0) return 8192;
            if (TotalRamGiB < 8) return 4096;
            if (TotalRamGiB < 16) return 8192;
            if (TotalRamGiB < 32) return 16384;
            return 32768;
        }
    }

    /// <summary>
    /// 读取本机配置。每一项单独兜底：读不到就留空，整个方法不抛异常。
    /// </summary>
    public static class LocalMachineProbe
    {
        private const long GiB = 1024L * 1024 * 1024;

        public static LocalMachineInfo Detect()
        {
            var info = new LocalMachineInfo();
            try
            {
                // TotalAvailableMemoryBytes is the memory the GC considers available, which can be
                // below physical RAM when a container or job limit applies.
                var total = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
                // Rounded to the nearest GiB, so 15.6 GiB becomes 16 and lands in the 16384-token
                // tier.
                if (total > 0) info.TotalRamGiB = (int)Math.Round((double)total / GiB);
            }
            catch { }

            try
            {
                // The path is resolved to a full path first, so a relative base directory resolves
                // against the current directory before its root is taken.
                var root = Path.GetPathRoot(Path.GetFullPath(DataDirConfig.BaseDirectory));
                if (!string.IsNullOrEmpty(root)) info.FreeDiskBytes = new DriveInfo(root).AvailableFreeSpace;
            }
            catch { }

            try
            {
                // nvidia-smi ships with the NVIDIA driver on Windows and Linux; without it there is no CUDA GPU.
                var name = RunTool("nvidia-smi", "--query-gpu=name --format=csv,noheader");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // nvidia-smi prints one line per GPU; only the first GPU's name is kept.
                    info.GpuName = name.Split('\n')[0].Trim();
                    // The argument-less call prints the summary table whose header holds the
                    // driver's CUDA version; the regex captures major and minor.
                    var m = Regex.Match(RunTool("nvidia-smi", "") ?? "", @"CUDA Version:\s*(\d+)\.(\d+)");
                    if (m.Success)
                    {
                        info.CudaTag = m.Groups[1].Value + "." + m.Groups[2].Value;
                        // "CUDA Version: 12.4" gives the tag "12.4" and Cuda12, while "11.8" sets
                        // the tag but keeps Cpu.
                        if (int.Parse(m.Groups[1].Value) >= 12) info.Backend = LocalBackend.Cuda12;
                    }
                }
            }
            catch { }

            return info;
        }

        /// <summary>运行命令行工具并返回标准输出；工具不存在、超时或失败时返回 null。</summary>
        private static string? RunTool(string file, string args)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo(file, args)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (p == null) return null;
                // Stdout is read asynchronously before waiting, so the child cannot block on a
                // full output pipe while this method waits for it to exit.
                var output = p.StandardOutput.ReadToEndAsync();
                // A tool that runs past 5000 ms is killed and treated as absent.
                if (!p.WaitForExit(5000))
                {
                    try { p.Kill(); } catch { }
                    return null;
                }
                // A nonzero exit code discards whatever output was produced.
                return p.ExitCode == 0 ? output.Result : null;
            }
            catch
            {
                // Process.Start throws when the tool cannot be found, and that also becomes null.
                return null;
            }
        }
    }
}
