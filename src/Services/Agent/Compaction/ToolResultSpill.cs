/*
 * Moves tool output longer than a configurable character threshold into a text file named by a
 * content hash, and returns a short marker with a preview and the handle. Read turns a handle back
 * into that file and returns a bounded slice with a header and a hint for the next offset, so
 * callers can page through the text. Prune deletes files whose last write time is older than a
 * retention window. The three methods turn failures into false, zero or an error string instead of
 * throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 溢出通道 —— 超大工具结果落盘，只把一个句柄留在上下文里。
///
/// 为什么需要这一层：工具输出进入上下文通常不可逆 —— AgenticLoop 会变形或折叠旧结果，
/// 最终一个工具里的信息可能依赖最近一条工具「保留它」。真正的修复不是「总是全文入上下文」，
/// 而是「溢出存储只是一个被托管的暂存引用」：规则层把大结果持久化，只保留一个句柄，
/// 按需再取回。由 LLM 语义实现另一半（按需重读句柄）。
///
/// 句柄是内容哈希（SHA-256 前 16 位十六进制），落盘为溢出目录下的 {句柄}.txt。
/// </summary>
public static class ToolResultSpill
{
    /// <summary>默认落盘阈值（字符数）；可用 AP_SPILL_THRESHOLD 覆盖，单位字符</summary>
    public const int DefaultThreshold = 8000;

    /// <summary>替换后上下文里保留的摘要前缀长度</summary>
    private const int PreviewChars = 500;

    public static int Threshold
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("AP_SPILL_THRESHOLD");
            // The variable is read on every access, so a change takes effect on the next call.
            // Unparsable, zero or negative values fall back to 8000.
            return int.TryParse(env, out var v) && v > 0 ? v : DefaultThreshold;
        }
    }

    /// <summary>
    /// Accepts exactly 16 lowercase hex characters. Uppercase hex does not match, and a value with
    /// path separators cannot pass.
    /// </summary>
    private static readonly Regex HandlePattern = new("^[a-f0-9]{16}$", RegexOptions.Compiled);

    /// <summary>溢出存储目录</summary>
    public static string SpillDir => DataDirConfig.GetPath("spills");

    /// <summary>
    /// 单条工具结果溢出 —— 过阈就落盘并替换为一个小标记。
    /// </summary>
    /// <param name="toolName">工具名（标记里显示，帮助自己回忆出处）</param>
    /// <param name="output">待落盘的原始输出</param>
    /// <param name="sessionId">保留给未来做归属关系的扩展，目前句柄只取内容哈希，不用它</param>
    /// <param name="marker">落盘后返回的小标记</param>
    /// <returns>是否发生了落盘</returns>
    public static bool TrySpill(string toolName, string output, string sessionId, out string marker)
    {
        marker = "";
        if (string.IsNullOrEmpty(output) || output.Length <= Threshold)
            return false;

        try
        {
            // The handle is the first 16 characters of the SHA-256 hex digest of the UTF-8 bytes.
            // It is lowercased because Convert.ToHexString emits uppercase and HandlePattern
            // accepts only lowercase.
            var handle = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(output))
            ).Substring(0, 16).ToLowerInvariant();

            var dir = SpillDir;
            Directory.CreateDirectory(dir);
            // An existing file is not rewritten, so it keeps the write time of its first spill,
            // and that time is what Prune compares.
            var path = Path.Combine(dir, $"{handle}.txt");
            // 句柄等同于内容哈希，同句柄 = 同内容，跳过重复落盘
            if (!File.Exists(path))
                File.WriteAllText(path, output, new UTF8Encoding(false));

            // The preview is the first 500 characters, with CR and LF turned into spaces so it
            // stays on the marker's summary line.
            var preview = output.Length <= PreviewChars ? output : output.Substring(0, PreviewChars);
            preview = preview.Replace("\r", " ").Replace("\n", " ");

            marker =
                $"[工具结果已溢出: {toolName} 共 {output.Length:N0} 字符，句柄 spill:{handle}]\n" +
                $"摘要（前 {PreviewChars} 字）：{preview}…\n" +
                $"需要全文请调用 spill_read(handle=\"spill:{handle}\", offset=0, length=4000)。";
            return true;
        }
        catch (Exception)
        {
            // Any hashing or I/O failure returns false with the marker still empty, the same
            // result as for short output.
            return false;
        }
    }

    /// <summary>
    /// 按句柄取回内容，可指定字符偏移截取一段。
    /// <param name="handle">spill:&lt;sha16&gt; 或裸 &lt;sha16&gt;</param>
    /// <param name="offset">起始字符偏移</param>
    /// <param name="length">最多返回字符数（1 – 20000）</param>
    /// </summary>
    public static string Read(string handle, int offset = 0, int length = 4000)
    {
        var key = NormalizeHandle(handle);
        if (key == null)
            return "错误: 无效的溢出句柄（应形如 spill:0123456789abcdef）";

        var path = Path.Combine(SpillDir, key + ".txt");
        if (!File.Exists(path))
            return $"错误: 句柄 {handle} 对应的溢出内容不存在（可能已清理）";

        try
        {
            var full = File.ReadAllText(path, Encoding.UTF8);
            // The offset is clamped to the range 0 to the text length. A length below 1 becomes
            // 4000, then it is capped at 20000 and at what remains. Example: a 10,000-character
            // file read at offset 0 returns 4000 characters, the header 0–4000/10000 and a hint of
            // 6,000 more at offset=4000. Reading at offset 8000 returns the last 2000 characters
            // with no hint.
            var off = Math.Clamp(offset, 0, full.Length);
            var len = length <= 0 ? 4000 : length;
            var hardCap = 20000;
            var take = Math.Min(Math.Clamp(len, 1, hardCap), full.Length - off);
            var body = full.Substring(off, take);
            var rest = off + body.Length < full.Length
                ? $"\n\n[... 还有 {full.Length - off - body.Length:N0} 字符，继续用 offset={off + body.Length} 读取 ...]"
                : "";
            return $"[spill:{key} {off}–{off + body.Length}/{full.Length}]\n{body}{rest}";
        }
        catch (Exception ex)
        {
            return "错误: 读取溢出内容失败: " + ex.Message;
        }
    }

    /// <summary>
    /// 按修改时间清旧 —— 清超出保留期的溢出文件，给磁盘设上限。
    /// </summary>
    public static int Prune(int keepDays = 7)
    {
        try
        {
            var dir = SpillDir;
            if (!Directory.Exists(dir)) return 0;
            // A negative keepDays counts as zero, so every file last written before now is
            // deleted.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(0, keepDays));
            int removed = 0;
            foreach (var f in Directory.EnumerateFiles(dir, "*.txt"))
            {
                if (File.GetLastWriteTimeUtc(f) >= cutoff) continue;
                // A file that cannot be deleted is skipped and not counted.
                try { File.Delete(f); removed++; } catch { }
            }
            return removed;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static string? NormalizeHandle(string handle)
    {
        if (string.IsNullOrWhiteSpace(handle)) return null;
        var h = handle.Trim();
        // The spill: prefix is optional and is matched case-insensitively.
        if (h.StartsWith("spill:", StringComparison.OrdinalIgnoreCase))
            h = h["spill:".Length..];
        return HandlePattern.IsMatch(h) ? h.ToLowerInvariant() : null;
    }
}
