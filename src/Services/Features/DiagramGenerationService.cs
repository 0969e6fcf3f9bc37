/*
 * Turns a natural-language description into Mermaid code with one AI call, then can save the code
 * and render a PNG preview. ExecuteAsync normalizes its parameters and builds a system prompt from
 * fixed rules plus a per-type guide. It sends the request and passes the reply to ExtractMermaid,
 * which accepts code only if its first meaningful line is a known diagram header. Any exception
 * becomes a failed ServiceResult instead of propagating.
 */
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 图表生成（diagram_generation）：自然语言描述 → Mermaid 代码（流程图 / 架构图 / UML / 思维导图）。
/// 参数为工具执行器传来的一个字典 {description, type, outputPath}，或直接调用时的 (description, type[, outputPath])。
/// Data 含 mermaidCode、markdown（```mermaid 代码块）、xmlContent（同 mermaidCode，ChartGenerationService 读这个名字）、
/// type；给了 outputPath 时把代码写入该 .mmd 文件并给出 filePath；渲染页可用时另出 PNG 预览 imagePath。
/// </summary>
public class DiagramGenerationService : IFeatureService
{
    public string FeatureId => "diagram_generation";

    /// <summary>
    /// IsHeader accepts a line equal to one of these, or one starting with it followed by a space,
    /// '-v2' or ':'.
    /// </summary>
    private static readonly string[] Headers =
    {
        "flowchart", "graph", "sequenceDiagram", "classDiagram", "stateDiagram", "erDiagram", "gantt", "mindmap",
        "pie", "timeline", "journey", "quadrantChart", "gitGraph", "block-beta", "architecture-beta", "requirementDiagram"
    };

    private const string SystemPrompt = """
你是学术论文图表助手。根据用户描述输出一段 Mermaid 图表代码。
规则：
1. 只输出 Mermaid 代码，放在 ```mermaid 代码块中，不要解释。
2. 节点文字用中文或用户使用的语言；含括号、引号等特殊字符的文字用双引号包住，如 A["输入(文本)"]。
3. 节点 id 用简短的英文字母数字，连线用 -->，判断节点用花括号。
4. 布局紧凑、层次清楚，节点不超过 30 个。
""";

    /// <summary>
    /// Unknown types and 'auto' fall to the default guide, which lets the model pick the diagram
    /// kind.
    /// </summary>
    private static string TypeGuide(string type) => type switch
    {
        "flowchart" => "图表类型：流程图。用 flowchart TD，开始/结束用圆角节点，判断用菱形节点。",
        "architecture" => "图表类型：架构图。用 flowchart TB，每一层用一个 subgraph，层内模块并排，层间用箭头表示调用或数据流。",
        "uml" => "图表类型：UML。描述类和关系时用 classDiagram，描述交互过程时用 sequenceDiagram。",
        "mindmap" => "图表类型：思维导图。用 mindmap，根节点为主题，分支不超过 4 层。",
        _ => "图表类型：按描述自行选择最合适的 Mermaid 图（flowchart / sequenceDiagram / classDiagram / mindmap / gantt 等）。"
    };

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? description, type, outputPath;
            // A single dictionary argument is the tool-executor form; anything else is read by
            // position, and missing positions become null.
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
            {
                description = dict.TryGetValue("description", out var d) ? d?.ToString() : null;
                type = dict.TryGetValue("type", out var t) ? t?.ToString() : null;
                outputPath = dict.TryGetValue("outputPath", out var o) ? o?.ToString() : null;
            }
            else
            {
                description = parameters.Length > 0 ? parameters[0]?.ToString() : null;
                type = parameters.Length > 1 ? parameters[1]?.ToString() : null;
                outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(description))
                return ServiceResult.Fail("图表描述不能为空");
            // Trimmed and lower-cased, so ' UML ' selects the uml guide; a blank value becomes
            // 'auto'.
            type = string.IsNullOrWhiteSpace(type) ? "auto" : type.Trim().ToLowerInvariant();

            var request = new AiRequest
            {
                Model = AiPolicyRegistry.Get("diagram").Model,
                Temperature = 0.3,
                MaxTokens = 4000,
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = SystemPrompt + "\n" + TypeGuide(type) },
                    new() { Role = "user", Content = description }
                }
            };
            var response = await AiProviderFactory.Default.SendAsync(request);
            if (!response.Success)
                return ServiceResult.Fail("AI 生成失败: " + AiErrorPresenter.Friendly(response.ErrorMessage ?? ""));

            // A reply without a recognizable header gives null and a failure result, so nothing is
            // written to disk.
            var code = ExtractMermaid(response.Content);
            if (code == null)
                return ServiceResult.Fail("AI 未返回有效的 Mermaid 代码");

            var markdown = "```mermaid\n" + code + "\n```";
            string? filePath = null;
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // Relative paths resolve against the effective workspace directory. Any other
                // extension is replaced by .mmd, e.g. 'a/flow.txt' becomes 'a/flow.mmd'.
                filePath = Path.IsPathRooted(outputPath) ? Path.GetFullPath(outputPath)
                    : Path.GetFullPath(Path.Combine(WorkspaceService.GetEffectiveDir(), outputPath));
                if (!filePath.EndsWith(".mmd", StringComparison.OrdinalIgnoreCase))
                    filePath = Path.ChangeExtension(filePath, ".mmd");
                Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
                await File.WriteAllTextAsync(filePath, code);
            }

            // PNG 预览：渲染页（MarkdownRenderService）已就绪时才有，否则为空。
            string? imagePath = null;
            // Only the first rendered image is used; null here means there is no preview.
            var png = (await MermaidRenderService.Instance.ExtractAndRenderAllAsync(markdown)).Values.FirstOrDefault();
            if (png != null)
            {
                // The PNG goes beside the .mmd file, or to a workspace temp path when no output
                // path was given.
                imagePath = filePath != null ? Path.ChangeExtension(filePath, ".png") : Infrastructure.TempFileManager.GetWorkspacePath("diagram", "png");
                await File.WriteAllBytesAsync(imagePath, png);
            }

            var message = "已生成 Mermaid 图表：\n" + markdown + (filePath != null ? $"\n已保存到 `{filePath}`" : "")
                          + (imagePath != null ? $"\nPNG 预览：`{imagePath}`" : "");
            // xmlContent repeats mermaidCode for readers that look up that key.
            return ServiceResult.Ok(message, new Dictionary<string, object?>
            {
                ["type"] = type,
                ["mermaidCode"] = code,
                ["xmlContent"] = code,
                ["markdown"] = markdown,
                ["filePath"] = filePath,
                ["imagePath"] = imagePath,
                ["tokensUsed"] = response.TotalTokens
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail("图表生成失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// ```mermaid 代码块优先，其次任意代码块，最后从第一行 Mermaid 图头起取到结尾；首行不是图头时返回 null。
    /// </summary>
    internal static string? ExtractMermaid(string reply)
    {
        var text = reply ?? "";
        // The lazy match takes only the first fence; a generic fence is tried when no
        // mermaid-tagged one exists.
        var fence = Regex.Match(text, @"```mermaid[^\n]*\n([\s\S]*?)```");
        if (!fence.Success) fence = Regex.Match(text, @"```[^\n]*\n([\s\S]*?)```");
        string code;
        if (fence.Success) code = fence.Groups[1].Value;
        else
        {
            // With no fence, everything from the first header line to the end of the reply is
            // taken.
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var start = Array.FindIndex(lines, IsHeader);
            if (start < 0) return null;
            code = string.Join("\n", lines.Skip(start));
        }
        code = code.Replace("\r\n", "\n").Trim();
        // The first non-blank line that is not a '%%' comment must be a header; e.g. '%% note'
        // followed by 'flowchart TD' passes, while a block opening with 'A --> B' is rejected.
        var firstLine = code.Split('\n').FirstOrDefault(l => l.Trim().Length > 0 && !l.TrimStart().StartsWith("%%"));
        return firstLine != null && IsHeader(firstLine) ? code : null;
    }

    private static bool IsHeader(string line)
    {
        var t = line.Trim();
        // E.g. 'graph TD' matches 'graph', and 'stateDiagram-v2' matches 'stateDiagram'.
        return Headers.Any(h => t == h || t.StartsWith(h + " ") || t.StartsWith(h + "-v2") || t.StartsWith(h + ":"));
    }
}
