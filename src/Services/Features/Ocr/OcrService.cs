/*
 * Wraps one PaddleOCR engine per service instance behind lazy, one-time initialization. Every
 * recognition method first awaits EnsureInitializedAsync and returns an empty string or list if
 * the engine could not be created. Engine use is serialized through _ocrLock, and recognition
 * errors become empty results rather than exceptions. EnrichMessageWithOcrAsync builds on
 * RecognizeImageAsync to append text from images referenced in a message.
 */
using System.Text.RegularExpressions;
using PaddleOCRSharp;

namespace AcademicPaperAssistant.Services.Features.Ocr;

public class OcrService : IOcrService
{
    private static readonly HashSet<string> ImageExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tiff", ".tif", ".webp" };

    private PaddleOCREngine? _engine;
    private readonly SemaphoreSlim _initLock = new(1, 1);
    private readonly SemaphoreSlim _ocrLock = new(1, 1);   // 同一时刻只允许一个识别任务，避免并发使用单例引擎
    private bool _initAttempted;
    private bool _initSucceeded;

    public bool IsInitialized => _initSucceeded;


    // ── 单图 OCR ──────────────────────────────────────────

    public async Task<string> RecognizeImageAsync(string imagePath, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        // Checks run in this order: engine, file existence, then extension. An unsupported type
        // such as .pdf returns "" without loading anything.
        if (!_initSucceeded) return "";

        if (!File.Exists(imagePath)) return "";

        var ext = Path.GetExtension(imagePath);
        if (!ImageExtensions.Contains(ext)) return "";

        // The wait sits outside the try, so a cancelled wait throws OperationCanceledException to
        // the caller without releasing a slot it never took. Once acquired, the token is not
        // passed on and recognition runs to completion.
        await _ocrLock.WaitAsync(ct);
        try
        {
            using var bitmap = new System.Drawing.Bitmap(imagePath);
            var result = _engine!.DetectText(bitmap);
            return result?.Text ?? "";
        }
        catch (Exception)
        {
            return "";
        }
        finally { _ocrLock.Release(); }
    }

    /// <summary>从内存中的图片字节做 OCR（如未落盘的 Word 图片，避免临时文件）。</summary>
    public async Task<string> RecognizeImageBytesAsync(byte[] imageBytes, CancellationToken ct = default)
    {
        // Empty input returns before initialization, so it never triggers engine creation.
        if (imageBytes == null || imageBytes.Length == 0) return "";
        await EnsureInitializedAsync();
        if (!_initSucceeded) return "";
        await _ocrLock.WaitAsync(ct);
        try
        {
            using var ms = new MemoryStream(imageBytes);
            using var bitmap = new System.Drawing.Bitmap(ms);
            return _engine!.DetectText(bitmap)?.Text ?? "";
        }
        catch (Exception) { return ""; }
        finally { _ocrLock.Release(); }
    }

    // ── 结构化 OCR（文本块 + 坐标）──

    public async Task<List<OcrTextBlock>> RecognizeStructuredAsync(string imagePath, CancellationToken ct = default)
    {
        var result = new List<OcrTextBlock>();
        await EnsureInitializedAsync();
        if (!_initSucceeded) return result;

        if (!File.Exists(imagePath)) return result;

        var ext = Path.GetExtension(imagePath);
        if (!ImageExtensions.Contains(ext)) return result;

        await _ocrLock.WaitAsync(ct);
        try
        {
            using var bitmap = new System.Drawing.Bitmap(imagePath);
            var raw = _engine!.DetectText(bitmap);
            if (raw?.TextBlocks == null) return result;

            foreach (var tb in raw.TextBlocks)
            {
                var block = new OcrTextBlock
                {
                    Text = tb.Text ?? "",
                    Score = tb.Score,
                };

                // Blocks without points keep BoxPoints null. Coordinates are rounded to one
                // decimal, so (123.46, 78.04) becomes [123.5, 78.0].
                if (tb.BoxPoints is { Count: > 0 })
                {
                    block.BoxPoints = tb.BoxPoints
                        .Select(p => new[] { Math.Round((double)p.X, 1), Math.Round((double)p.Y, 1) })
                        .ToArray();
                }

                result.Add(block);
            }
        }
        catch (Exception)
        {
            // 静默失败
        }
        finally { _ocrLock.Release(); }
        // If an exception hits midway, the blocks added before it are still returned.
        return result;
    }

    // ── 消息增强：识别 📄 文件: 中引用的图片并追加 OCR 结果 ──

    // 行首「📄 文件: …」，路径可能含空格
    private static readonly Regex FileRefPattern = new(
        @"📄\s*文件:\s*(.+)$", RegexOptions.Multiline | RegexOptions.Compiled);

    public async Task<string> EnrichMessageWithOcrAsync(string message, CancellationToken ct = default)
    {
        // This quick test needs exactly one space after the emoji and none before the colon, while
        // the pattern tolerates other spacing. Text failing it is returned unchanged.
        if (!message.Contains("📄 文件:"))
            return message;

        var matches = FileRefPattern.Matches(message);
        if (matches.Count == 0) return message;

        // 先收集需要 OCR 的图片（保留原始顺序）
        var toOcr = new List<(string Path, string Name)>();
        foreach (Match m in matches)
        {
            // The greedy capture takes the rest of the line, including a trailing \r with CRLF
            // endings, which Trim removes. Relative paths are then checked against the process's
            // current directory.
            var path = m.Groups[1].Value.Trim();
            var ext = Path.GetExtension(path);
            if (ImageExtensions.Contains(ext))
                toOcr.Add((path, Path.GetFileName(path)));
        }
        // Non-image references are skipped, and if none remain the message is returned without an
        // OCR section.
        if (toOcr.Count == 0) return message;

        var ocrBlock = new System.Text.StringBuilder();
        ocrBlock.AppendLine();
        ocrBlock.AppendLine("---");
        ocrBlock.AppendLine("🔍 图片文字识别结果：");

        foreach (var (path, filename) in toOcr)
        {
            // Cancellation stops before the next image, and results already gathered are still
            // appended.
            if (ct.IsCancellationRequested) break;

            var ocrText = await RecognizeImageAsync(path, ct);
            ocrBlock.AppendLine();
            ocrBlock.AppendLine($"--- 图片: {filename} ---");
            ocrBlock.Append(string.IsNullOrEmpty(ocrText) ? "⚠️ 无法识别此图片的文本" : ocrText.Trim());
        }

        return message + ocrBlock.ToString();
    }

    // ── 引擎初始化 ──

    private async Task EnsureInitializedAsync()
    {
        // Fast path without the lock, rechecked under it. The flag is set only once the attempt
        // has ended, so concurrent callers wait on the lock for it and a failure is not retried.
        if (_initAttempted) return;

        await _initLock.WaitAsync();
        try
        {
            if (_initAttempted) return;

            // Returning IntPtr.Zero for any other library, or when no file is found, hands
            // resolution back to the runtime's default probing.
            static IntPtr ResolvePaddleOCR(string name,
                System.Reflection.Assembly assembly,
                System.Runtime.InteropServices.DllImportSearchPath? path)
            {
                // PaddleOCR.dll 可能在 app 根目录、win-x64/ 或 runtimes/win-x64/native/ 下
                if (name == "PaddleOCR" || name == "PaddleOCR.dll")
                {
                    var baseDir = AppContext.BaseDirectory;
                    var searchPaths = new[]
                    {
                        Path.Combine(baseDir, "PaddleOCR.dll"),               // 发布后 app 根目录
                        Path.Combine(baseDir, "win-x64", "PaddleOCR.dll"),   // 兼容旧布局
                        Path.Combine(baseDir, "runtimes", "win-x64", "native", "PaddleOCR.dll"), // 开发模式回退
                    };
                    foreach (var p in searchPaths)
                    {
                        if (File.Exists(p))
                            return System.Runtime.InteropServices.NativeLibrary.Load(p);
                    }
                }
                return IntPtr.Zero;
            }

            // Runs on the thread pool so that constructing the engine does not block the calling
            // thread. Any exception leaves _initSucceeded false, and OCR stays off for this
            // instance.
            await Task.Run(() =>
            {
                try
                {
                    System.Runtime.InteropServices.NativeLibrary.SetDllImportResolver(
                        System.Reflection.Assembly.GetAssembly(typeof(PaddleOCREngine))!,
                        ResolvePaddleOCR);
                    _engine = new PaddleOCREngine();
                    _initSucceeded = true;
                }
                catch (Exception)
                {
                    // 引擎初始化失败时静默降级——OCR 功能不可用，
                    // 但主流程不受影响
                }
            });
            // Set even when construction failed and before the lock is released, so waiting
            // callers find the finished attempt on their recheck.
            _initAttempted = true;
        }
        finally
        {
            _initLock.Release();
        }
    }
}
