/*
 * Serves three tool names that all end in two paths. ExecuteAsync maps each name's argument keys
 * to a target, input, output and theme. ConvertAsync normalizes the target and either sends
 * Markdown to the registered markdown_to_* service or hands .docx input to ToMarkdown. ToMarkdown
 * converts in process and writes the .md file itself. Paths are resolved and checked before any
 * work is done, and every failure comes back as a tool-error string instead of an exception.
 */
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 文档格式转换总线：doc_convert(target=word/pptx/xlsx/md)，以及合并前的旧名 docx_to_md、format_convert。
/// Markdown → Word/PPT/Excel 交给注册表里的转换服务（markdown_to_word/pptx/xlsx），
/// Word → Markdown 用 <see cref="DocxToMarkdownConverter"/>（图片导出到同名 _media 目录）。
/// </summary>
public class FormatConversionTools : IToolHandler
{
    /// <summary>目标格式 → 说明（format_convert list_profiles 列出的就是这张表）。</summary>
    private static readonly (string Target, string Desc)[] Targets =
    {
        ("word", ".md → .docx（markdown_to_word）"),
        ("pptx", ".md → .pptx（markdown_to_pptx，可传 theme）"),
        ("xlsx", ".md → .xlsx（markdown_to_xlsx，可传 theme）"),
        ("md", ".docx → .md（图片导出到 <文件名>_media/）"),
    };

    /// <summary>
    /// doc_convert requires target and inputPath and docx_to_md requires input; format_convert
    /// declares no required arguments.
    /// </summary>
    public List<ToolDefinition> GetDefinitions() =>
    [
        ChatAgentToolService.ToolDef("doc_convert",
            "文档格式转换。target=word/pptx/xlsx：把 .md 转成 Word/PPT/Excel（传 inputPath，默认同目录同名输出）；target=md：把 .docx 提取为 Markdown。已有 .md 直接传路径，无需先 fs_read",
            new
            {
                target = ChatAgentToolService.Str("word / pptx / xlsx / md"),
                inputPath = ChatAgentToolService.Str("源文件路径"),
                outputPath = ChatAgentToolService.Str("输出路径（可选）"),
                theme = ChatAgentToolService.Str("pptx/xlsx 主题（可选）"),
            }, "target", "inputPath"),
        ChatAgentToolService.ToolDef("docx_to_md", "把 Word(.docx) 提取为 Markdown（同 doc_convert target=md）",
            new { input = ChatAgentToolService.Str(".docx 路径"), output = ChatAgentToolService.Str("输出 .md 路径（可选）") }, "input"),
        ChatAgentToolService.ToolDef("format_convert", "文档格式转换（同 doc_convert）。list_profiles=true 列出支持的转换",
            new
            {
                input = ChatAgentToolService.Str("源文件路径"),
                target = ChatAgentToolService.Str("word / pptx / xlsx / md"),
                output_dir = ChatAgentToolService.Str("输出目录（可选，默认源文件目录）"),
                list_profiles = ChatAgentToolService.Str("true=只列出支持的转换"),
            }),
    ];

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement>? args, IAiProvider provider, CancellationToken ct = default)
    {
        // A null argument map becomes empty, so every lookup below yields null instead of
        // throwing.
        args ??= new();
        string? S(string key) => ChatAgentToolService.GetStr(args, key);
        switch (toolName)
        {
            case "docx_to_md":
                // Alternate key names are tried left to right, so "input" wins over "inputPath"
                // when both are present.
                return ToMarkdown(S("input") ?? S("inputPath") ?? S("filepath"), S("output") ?? S("outputPath"));
            case "format_convert":
            {
                // list_profiles arrives as a string, so only the text "true" (in any case) lists
                // the targets.
                if (string.Equals(S("list_profiles"), "true", StringComparison.OrdinalIgnoreCase))
                    return "支持的转换（target）：\n" + string.Join("\n", Targets.Select(t => $"- {t.Target}: {t.Desc}"));
                var input = S("input") ?? S("inputPath");
                // With no target, a .docx input becomes md and anything else, including a missing
                // path, becomes word.
                var target = S("target") ?? Infer(input);
                string? output = null;
                var dir = S("output_dir");
                if (!string.IsNullOrWhiteSpace(dir) && !string.IsNullOrWhiteSpace(input))
                    output = Path.Combine(dir, Path.GetFileNameWithoutExtension(input) + Extension(target));
                return await ConvertAsync(target, input, output, null);
            }
            default:
            {
                var input = S("inputPath") ?? S("input") ?? S("path");
                // Handles doc_convert and any other name routed here. "action" is an alternate key
                // for the target, and a theme is only passed on from this path.
                return await ConvertAsync(S("target") ?? S("action") ?? Infer(input), input, S("outputPath") ?? S("output_path"), S("theme"));
            }
        }
    }

    private static async Task<string> ConvertAsync(string? target, string? input, string? output, string? theme)
    {
        // Aliases collapse to four canonical targets, e.g. "PPT" → "pptx". Unknown values pass
        // through unchanged so the error below can quote them.
        target = (target ?? "").Trim().ToLowerInvariant() switch
        {
            "docx" or "word" => "word",
            "ppt" or "pptx" => "pptx",
            "excel" or "xlsx" => "xlsx",
            "md" or "markdown" => "md",
            var t => t,
        };
        // The md target is checked first because ToMarkdown validates its own input and output.
        if (target == "md") return ToMarkdown(input, output);
        if (target is not ("word" or "pptx" or "xlsx"))
            return ChatAgentToolService.ToolError($"不支持的 target '{target}'，可用: word / pptx / xlsx / md");
        if (string.IsNullOrWhiteSpace(input)) return ChatAgentToolService.ToolError("inputPath 不能为空");
        var src = FileSystemReadTools.ResolvePathFullAccess(input);
        // A null from the resolver means the path was rejected, which is reported as outside the
        // workspace.
        if (src == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + input));
        if (!File.Exists(src)) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.NotFound, src));

        var parameters = new Dictionary<string, object> { ["inputPath"] = src };
        if (!string.IsNullOrWhiteSpace(output))
        {
            var dst = FileSystemReadTools.ResolvePathFullAccess(output);
            if (dst == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + output));
            parameters["outputPath"] = dst;
        }
        // Theme is forwarded only for pptx and xlsx.
        if (!string.IsNullOrWhiteSpace(theme) && target != "word") parameters["theme"] = theme;

        // The service name is built from the target, e.g. markdown_to_xlsx. Without outputPath,
        // the service chooses the output location.
        var result = await ToolRegistry.CallAsync("markdown_to_" + target, parameters);
        return result.Success
            ? ChatAgentToolService.AppendDataEmbeds(result.Message, result.Data)
            : ChatAgentToolService.ToolError($"转换失败: {result.Message}");
    }

    private static string ToMarkdown(string? input, string? output)
    {
        if (string.IsNullOrWhiteSpace(input)) return ChatAgentToolService.ToolError("input 不能为空");
        var src = FileSystemReadTools.ResolvePathFullAccess(input);
        if (src == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + input));
        if (!File.Exists(src)) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.NotFound, src));
        if (!src.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            return ChatAgentToolService.ToolError("target=md 只支持 .docx 源文件");
        // With no output given, the .md goes beside the source: "C:\d\paper.docx" →
        // "C:\d\paper.md".
        var dst = string.IsNullOrWhiteSpace(output) ? Path.ChangeExtension(src, ".md") : FileSystemReadTools.ResolvePathFullAccess(output);
        if (dst == null) return ChatAgentToolService.ToolError(FsErrorCodes.Wrap(FsErrorCodes.PathOutsideWorkspace, "路径不合法: " + output));

        // Images go to a folder named after the output: "C:\d\paper.md" → "C:\d\paper_media".
        var mediaDir = Path.Combine(Path.GetDirectoryName(dst)!, Path.GetFileNameWithoutExtension(dst) + "_media");
        string md;
        // Only conversion errors become tool errors; exceptions from writing the file below
        // propagate to the caller.
        try { md = new DocxToMarkdownConverter().Convert(src, mediaDir); }
        catch (Exception ex) { return ChatAgentToolService.ToolError("读取 Word 文档失败: " + ex.Message); }
        // An existing file is snapshotted before being overwritten.
        if (File.Exists(dst)) FileVersionStore.SnapshotIfVersioned(dst, "docx_to_md");
        Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(dst, md, new UTF8Encoding(false));
        WriteLedger.Record(dst, "doc_convert");
        // Counts "\n"-separated pieces, so text ending in a newline reports one extra line.
        var lines = md.Split('\n').Length;
        // The media folder is only mentioned if the converter actually created it.
        return $"✅ 已转换为 Markdown：{dst}（{lines} 行）" + (Directory.Exists(mediaDir) ? $"，图片在 {mediaDir}" : "");
    }

    /// <summary>
    /// Only the .docx extension (any case) selects md; every other extension selects word.
    /// </summary>
    private static string Infer(string? input) =>
        Path.GetExtension(input ?? "").ToLowerInvariant() == ".docx" ? "md" : "word";

    /// <summary>
    /// Unknown or missing targets fall back to .docx, matching word being the default target.
    /// </summary>
    private static string Extension(string? target) => (target ?? "").ToLowerInvariant() switch
    {
        "md" or "markdown" => ".md",
        "pptx" or "ppt" => ".pptx",
        "xlsx" or "excel" => ".xlsx",
        _ => ".docx",
    };
}
