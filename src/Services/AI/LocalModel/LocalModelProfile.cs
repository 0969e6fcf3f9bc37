/*
 * Estimates whether a quantized local model fits this machine. LocalModelProfile holds four fixed
 * tiers, each with a file size, a minimum RAM and a per-token KV cache cost. RecommendFor picks
 * the largest tier whose MinRamGiB fits the reported RAM. LocalFitAssessor.Assess adds the file
 * size, the KV cache for the chosen context and a 1 GiB runtime allowance. It compares that total
 * with total RAM, then free disk, then RAM minus a 3 GiB reserve, and returns the first level that
 * fails. LocalModelFormat.Size renders the byte counts used in the headline and advice text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.AI.LocalModel
{
    /// <summary>
    /// 教程里的本地模型档位（Q4_K_M 量化的 GGUF 文件）：文件大小、起步内存、每个上下文 token 的 KV 缓存开销。
    /// </summary>
    public class LocalModelProfile
    {
        /// <summary>
        /// Binary units: every size in All and in LocalFitAssessor is a multiple of 1024, so 1100 *
        /// MiB is 1,153,433,600 bytes.
        /// </summary>
        private const long MiB = 1024L * 1024;
        private const long GiB = 1024L * MiB;

        public string DisplayName { get; init; } = "";
        public string Description { get; init; } = "";
        public long FileBytes { get; init; }
        public int MinRamGiB { get; init; }
        /// <summary>
        /// Multiplied by the requested context in Assess; for the 4B tier at 8192 tokens this is
        /// 144 KiB × 8192 = 1152 MiB of KV cache.
        /// </summary>
        public long KvBytesPerToken { get; init; }

        /// <summary>由小到大。</summary>
        public static readonly IReadOnlyList<LocalModelProfile> All = new[]
        {
            new LocalModelProfile { DisplayName = "1.5B 量化版（Q4_K_M）", FileBytes = 1100 * MiB, MinRamGiB = 4, KvBytesPerToken = 28 * 1024,
                Description = "模型文件约 1.1 GB，4 GB 内存即可运行，适合改写、润色与摘要，复杂推理和工具调用能力有限" },
            new LocalModelProfile { DisplayName = "4B 量化版（Q4_K_M）", FileBytes = 2500 * MiB, MinRamGiB = 8, KvBytesPerToken = 144 * 1024,
                Description = "模型文件约 2.5 GB，8 GB 内存可用，能完成日常写作与简单的工具调用" },
            new LocalModelProfile { DisplayName = "8B 量化版（Q4_K_M）", FileBytes = 5 * GiB, MinRamGiB = 16, KvBytesPerToken = 128 * 1024,
                Description = "模型文件约 5 GB，建议 16 GB 内存，写作、检索与多步工具调用都比较稳" },
            new LocalModelProfile { DisplayName = "14B 量化版（Q4_K_M）", FileBytes = 9 * GiB, MinRamGiB = 32, KvBytesPerToken = 192 * 1024,
                Description = "模型文件约 9 GB，建议 32 GB 内存或 12 GB 以上显存，长文审阅与复杂任务效果最好" },
        };

        /// <summary>内存放得下的最大一档；内存未知时给最小一档。</summary>
        public static LocalModelProfile RecommendFor(LocalMachineInfo info)
        {
            // A null info or an unread RAM size becomes 0, which no tier's MinRamGiB satisfies, so
            // the fallback below returns the smallest tier.
            var ram = info?.TotalRamGiB ?? 0;
            // LastOrDefault relies on All being ordered by ascending MinRamGiB (4, 8, 16, 32);
            // with 12 GiB of RAM the first two tiers qualify and the 4B tier is returned.
            return All.LastOrDefault(p => p.MinRamGiB <= ram) ?? All[0];
        }
    }

    /// <summary>模型能否装下的结论：Comfortable 不提示；RamTooSmall 红色；其余黄色。</summary>
    public enum LocalFitLevel
    {
        Comfortable,
        Tight,
        DiskTooSmall,
        Unknown,
        RamTooSmall
    }

    public class LocalFitResult
    {
        public LocalFitLevel Level { get; init; }
        public string Headline { get; init; } = "";
        public string Advice { get; init; } = "";
    }

    /// <summary>
    /// 估算模型在本机的占用：模型文件 + 上下文 KV 缓存 + 约 1 GB 运行时，
    /// 与内存、磁盘对比。系统和本程序按 3 GB 预留。
    /// </summary>
    public static class LocalFitAssessor
    {
        private const long GiB = 1024L * 1024 * 1024;
        private const long RuntimeBytes = 1 * GiB;
        private const long SystemReserveBytes = 3 * GiB;

        public static LocalFitResult Assess(LocalModelProfile profile, LocalMachineInfo info, int contextTokens)
        {
            // Negative context counts as zero. Example: the 8B tier at 8192 tokens needs 5 GiB +
            // 128 KiB × 8192 (1 GiB) + 1 GiB runtime = 7 GiB.
            var need = profile.FileBytes + profile.KvBytesPerToken * Math.Max(0, contextTokens) + RuntimeBytes;
            var needText = LocalModelFormat.Size(need);

            // Zero or negative RAM is treated as unread; this returns before any comparison, so
            // disk space is not assessed either.
            if (info.TotalRamGiB <= 0)
            {
                return new LocalFitResult
                {
                    Level = LocalFitLevel.Unknown,
                    Headline = "没能读到本机内存大小",
                    Advice = $"{profile.DisplayName} 在上下文 {contextTokens} 时约需 {needText} 内存，请对照教程自行确认。"
                };
            }

            // Converted to bytes so it can be compared directly with need.
            var ram = info.TotalRamGiB * GiB;
            if (need > ram)
            {
                return new LocalFitResult
                {
                    Level = LocalFitLevel.RamTooSmall,
                    Headline = $"内存 {info.TotalRamGiB} GB 装不下 {profile.DisplayName}（上下文 {contextTokens} 时约需 {needText}）",
                    Advice = "请换更小一档的模型，或把上下文调小（如 -c 4096）；也可以继续用平台托管模型。"
                };
            }

            // A FreeDiskBytes of zero or less skips this check; otherwise the file plus 1 GiB of
            // headroom must fit. RAM is checked first, so a machine short on both reports
            // RamTooSmall.
            if (info.FreeDiskBytes > 0 && info.FreeDiskBytes < profile.FileBytes + GiB)
            {
                return new LocalFitResult
                {
                    Level = LocalFitLevel.DiskTooSmall,
                    Headline = $"磁盘只剩 {LocalModelFormat.Size(info.FreeDiskBytes)}，放不下 {profile.DisplayName} 的模型文件（约 {LocalModelFormat.Size(profile.FileBytes)}）",
                    Advice = "请先清理磁盘，或把模型放到空间更大的盘上。"
                };
            }

            // Fits in total RAM but not after reserving 3 GiB: on an 8 GiB machine the 7 GiB 8B
            // example passes the RAM check, since 7 ≤ 8, and lands here, since 7 > 5.
            if (need > ram - SystemReserveBytes)
            {
                return new LocalFitResult
                {
                    Level = LocalFitLevel.Tight,
                    Headline = $"内存偏紧：{profile.DisplayName} 约需 {needText}，本机共 {info.TotalRamGiB} GB",
                    Advice = "运行模型时请关掉其它大型程序；卡顿明显时换更小一档或把上下文调小。"
                };
            }

            return new LocalFitResult
            {
                Level = LocalFitLevel.Comfortable,
                Headline = $"{profile.DisplayName} 约需 {needText}，本机内存充足",
                Advice = ""
            };
        }
    }

    public static class LocalModelFormat
    {
        /// <summary>按 1024 进位显示字节数，如 "12.3 GB"、"512 MB"。</summary>
        public static string Size(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or reaches TB. Plain bytes get no
            // decimals and larger units get at most one. Example: 1,153,433,600 bytes gives 1100
            // MB and then 1.07 GB, shown as "1.1 GB". Negative input shows as "0 B".
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = Math.Max(0, bytes);
            var i = 0;
            while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
            return i == 0 ? $"{v:0} {units[i]}" : $"{v:0.#} {units[i]}";
        }
    }
}
