/*
 * Exposes one combined image tool plus two legacy names. All three reduce to an action of analyze
 * or generate, which goes to a helper that validates its arguments and calls the multimodal
 * service. Generated bytes are written to disk here, with an earlier version snapshotted and the
 * write recorded. Every outcome comes back as a plain string, either a result or a tool error,
 * never an exception for bad input.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 多模态工具（DashScopeMultimodal）：image(action=analyze 图片理解 / generate 文生图)，
/// 以及合并前的旧名 analyze_image、generate_image。生成的图片写进当前项目（或 output_path）。
/// </summary>
public class MultimodalTools : IToolHandler
{
    public List<ToolDefinition> GetDefinitions() =>
    [
        ChatAgentToolService.ToolDef("image",
            "图片工具。action=analyze：多模态大模型理解本地图片（内容/文字/图表含义），传 image_path 与 question；action=generate：按文字描述生成概念插图/封面/示意草图，传 prompt，可选 size(如 1024*1024) 与 output_path。数据图/统计图不得用文生图",
            new
            {
                action = ChatAgentToolService.Str("analyze / generate"),
                image_path = ChatAgentToolService.Str("analyze：图片路径"),
                question = ChatAgentToolService.Str("analyze：要问的问题（缺省为详细描述图片）"),
                prompt = ChatAgentToolService.Str("generate：图片描述"),
                size = ChatAgentToolService.Str("generate：尺寸，默认 1024*1024"),
                output_path = ChatAgentToolService.Str("generate：保存路径（可选，默认当前项目下 image_时间戳.png）"),
            }, "action"),
        ChatAgentToolService.ToolDef("analyze_image", "多模态大模型理解本地图片（同 image action=analyze）",
            new { image_path = ChatAgentToolService.Str("图片路径"), question = ChatAgentToolService.Str("要问的问题") }, "image_path"),
        ChatAgentToolService.ToolDef("generate_image", "按文字描述生成图片（同 image action=generate）",
            new
            {
                prompt = ChatAgentToolService.Str("图片描述"),
                size = ChatAgentToolService.Str("尺寸，默认 1024*1024"),
                output_path = ChatAgentToolService.Str("保存路径（可选）"),
            }, "prompt"),
    ];

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement>? args, IAiProvider provider, CancellationToken ct = default)
    {
        args ??= new();
        // The legacy names fix their action; for "image" any action argument is trimmed and
        // lower-cased, so "Analyze " works.
        var action = toolName switch
        {
            "analyze_image" => "analyze",
            "generate_image" => "generate",
            _ => (ChatAgentToolService.GetStr(args, "action") ?? "").Trim().ToLowerInvariant(),
        };
        // 与权限判定同一口径：未给 action 时有 image_path 即为理解图片
        if (action == "") action = string.IsNullOrWhiteSpace(ChatAgentToolService.GetStr(args, "image_path")) ? "generate" : "analyze";
        // Any other action string, e.g. "edit", produces an error that lists the valid actions.
        return action switch
        {
            "analyze" => await AnalyzeAsync(args, ct),
            "generate" => await GenerateAsync(args, ct),
            _ => ChatAgentToolService.ToolError($"未知 action '{action}'，可用: analyze / generate"),
        };
    }

    private static async Task<string> AnalyzeAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        // "path" is accepted as an alternate key for the image path.
        var raw = ChatAgentToolService.GetStr(args, "image_path") ?? ChatAgentToolService.GetStr(args, "path");
        if (string.IsNullOrWhiteSpace(raw)) return ChatAgentToolService.ToolError("image_path 不能为空");
        var path = FileSystemReadTools.ResolvePathFullAccess(raw);
        if (path == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + raw));
        if (!File.Exists(path)) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.NotFound, path));
        // Checked after the path, so a bad path is reported even when no vision key is configured.
        if (!DashScopeMultimodal.IsVisionConfigured)
            return ChatAgentToolService.ToolError("未配置可用于图片理解的 API Key（千问或 DeepSeek），请在「模型服务设置」中配置");
        // A missing question is sent as an empty string, leaving the default wording to the
        // service.
        return await DashScopeMultimodal.AnalyzeImageAsync(path, ChatAgentToolService.GetStr(args, "question") ?? "", ct);
    }

    private static async Task<string> GenerateAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        var prompt = ChatAgentToolService.GetStr(args, "prompt");
        if (string.IsNullOrWhiteSpace(prompt)) return ChatAgentToolService.ToolError("prompt 不能为空");
        // "outputPath" is accepted as an alternate key for the output path.
        var outRaw = ChatAgentToolService.GetStr(args, "output_path") ?? ChatAgentToolService.GetStr(args, "outputPath");
        string outPath;
        // With no output path, a new .png path with an "image" prefix is taken from the workspace.
        if (string.IsNullOrWhiteSpace(outRaw)) outPath = TempFileManager.GetWorkspacePath("image", ".png");
        else
        {
            var resolved = FileSystemReadTools.ResolvePathFullAccess(outRaw);
            if (resolved == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + outRaw));
            outPath = resolved;
        }

        // A missing size is sent as an empty string; the service chooses the default.
        var (ok, message, bytes) = await DashScopeMultimodal.GenerateImageRawAsync(prompt, ChatAgentToolService.GetStr(args, "size") ?? "", ct);
        // Null bytes are treated as a failure even when ok is true, so nothing is written.
        if (!ok || bytes == null) return ChatAgentToolService.ToolError(message);
        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
        // An existing file at the target is snapshotted before it is overwritten.
        if (File.Exists(outPath)) FileVersionStore.SnapshotIfVersioned(outPath, "image_generate");
        // Cancellation can interrupt the write after the image has already been generated.
        await File.WriteAllBytesAsync(outPath, bytes, ct);
        WriteLedger.Record(outPath, "image");
        // Size is reported in KB to one decimal (153600 bytes → "150.0 KB"), followed by a
        // Markdown image link so the chat can show the picture.
        return $"✅ 图片已生成：{outPath}（{bytes.Length / 1024.0:F1} KB）。AI 生成图用于论文时需标注\n\n![{Path.GetFileNameWithoutExtension(outPath)}]({outPath})";
    }
}
