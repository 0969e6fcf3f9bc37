/*
 * Exposes a read_image_text tool that runs the registered OCR service over one image file.
 * GetDefinitions advertises the schema. ExecuteAsync resolves and checks the path, then picks
 * structured or plain recognition from with_boxes. The structured mode prints each text block with
 * its confidence and corner points. Empty output goes through Empty, which uses the engine's
 * IsInitialized flag to separate "no text found" from "engine failed to load". Every failure comes
 * back as a tool error string rather than an exception.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features.Ocr;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>read_image_text：本地 OCR（程序注册的 IOcrService 单例）识别图片中的文字，可带文本块坐标。</summary>
public class OcrTools : IToolHandler
{
    public List<ToolDefinition> GetDefinitions() =>
    [
        ChatAgentToolService.ToolDef("read_image_text",
            "本地 OCR 识别图片中的文字（png/jpg/bmp/gif/tif/webp，离线，不上传）。需要理解图片含义、图表趋势时用 image(action=analyze)",
            new
            {
                image_path = ChatAgentToolService.Str("图片路径（相对当前项目或绝对路径）"),
                with_boxes = ChatAgentToolService.Str("true=附带每个文本块的置信度与坐标，默认false"),
            }, "image_path"),
    ];

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement>? args, IAiProvider provider, CancellationToken ct = default)
    {
        args ??= new();
        // "path" is accepted as a fallback key when image_path is absent or null.
        var raw = ChatAgentToolService.GetStr(args, "image_path") ?? ChatAgentToolService.GetStr(args, "path");
        if (string.IsNullOrWhiteSpace(raw)) return ChatAgentToolService.ToolError("image_path 不能为空");
        // A null result means the raw path could not be resolved, and it is reported as outside
        // the workspace.
        var path = FileSystemReadTools.ResolvePathFullAccess(raw);
        if (path == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + raw));
        if (!File.Exists(path)) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.NotFound, path));

        var ocr = AppServiceProvider.TryGetService<IOcrService>();
        if (ocr == null) return ChatAgentToolService.ToolError("OCR 服务未注册");
        // Only the literal "true", in any casing, turns boxes on; "1", "yes" or a missing value
        // all give plain text.
        var withBoxes = string.Equals(ChatAgentToolService.GetStr(args, "with_boxes"), "true", StringComparison.OrdinalIgnoreCase);
        if (withBoxes)
        {
            var blocks = await ocr.RecognizeStructuredAsync(path, ct);
            if (blocks.Count == 0) return Empty(ocr, path);
            var sb = new StringBuilder($"识别到 {blocks.Count} 个文本块（{Path.GetFileName(path)}）：\n");
            foreach (var b in blocks)
            {
                // Each point prints its first two elements as (x,y), so four corners give "
                // @(10,20) (90,20) (90,40) (10,40)". A block with a null or empty point array gets
                // no suffix.
                var box = b.BoxPoints is { Length: > 0 } ? " @" + string.Join(" ", b.BoxPoints.Select(p => $"({p[0]},{p[1]})")) : "";
                sb.AppendLine($"- {b.Text} [置信度 {b.Score:F2}]{box}");
            }
            return sb.ToString().TrimEnd();
        }
        var text = await ocr.RecognizeImageAsync(path, ct);
        return string.IsNullOrWhiteSpace(text) ? Empty(ocr, path) : $"📄 {Path.GetFileName(path)} 的识别文字：\n{text.Trim()}";
    }

    /// <summary>
    /// When the engine is initialized and still finds nothing, the result is an ordinary message,
    /// not a tool error.
    /// </summary>
    private static string Empty(IOcrService ocr, string path) => ocr.IsInitialized
        ? $"未在 {Path.GetFileName(path)} 中识别到文字（或格式不受支持）"
        : ChatAgentToolService.ToolError("OCR 引擎不可用（模型未能加载），无法识别图片文字");
}
