/*
 * Turns a free-text or multi-turn chart request into either a rendered scientific figure or a
 * flow/architecture diagram. For scientific charts, the AI model writes a figrecipe spec JSON,
 * ExtractJson isolates it, the external MCP tool plt_plt_plot renders it to a PNG, and
 * ParseRenderResult reads the tool's reply. If neither the tool's reply nor a file on disk
 * confirms output, MatplotlibFallbackRenderer redraws the same spec at the same path.
 * GenerateFromConversationAsync picks the branch, using DetectChartTypeAsync unless a type is
 * forced, and sends diagram requests to DiagramGenerationService.
 */
using AcademicPaperAssistant.Services.AI;
using System.IO;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Features;

public class ChartGenerationService
{
    /// <summary>生成科研数据图表 — 通过 MCP plot 工具</summary>
    public async Task<ChartResult> GenerateScientificChartAsync(string description, CancellationToken ct = default, string? outputPath = null)
    {
        // Any exception reaches the caller unchanged through the rethrow below, including an AI
        // failure or a spec that is not valid JSON (Deserialize<object> throws before the tool is
        // called).
        try
        {
            // 通过 AI 生成 figrecipe 声明式 spec JSON
            var provider = AiProviderFactory.Default;
            var model = AiPolicyRegistry.Get("chart").Model;

            var systemPrompt = """
你是一个数据图表生成助手。根据用户需求，输出一个 figrecipe 声明式 spec JSON。

## 单图格式
{"figure":{"width_mm":80,"height_mm":60},"plots":[{"type":"bar","x":["A","B","C"],"y":[10,20,15],"label":"系列1"}],"xlabel":"类别","ylabel":"数值","title":"标题"}

## 多子图格式（figure 设 nrows/ncols，plots 按顺序自动分配到各子图）
{"figure":{"width_mm":140,"height_mm":60,"nrows":1,"ncols":2},"plots":[{"type":"line","x":[1,2,3],"y":[1,4,9]},{"type":"bar","x":["A","B"],"y":[10,20]}],"xlabel":"X","ylabel":"Y","title":"对比图"}

⚠️ 多子图关键：plots 数组中每个对象对应一个子图（按行优先顺序自动分配），不要在任何 plot 里加 subplot/ax/pos 字段，否则报错。
支持的 type: line, scatter, bar, barh, pie, hist, boxplot, violinplot, errorbar, heatmap, fill_between, step, stem, stackplot, imshow, contour, contourf, quiver
规则：
1. 误差线图 type=errorbar 需加 yerr=[...] 字段
2. 所有 plot 共享同一组 xlabel/ylabel/title（装饰自动应用到当前活跃子图）
3. 输出纯 JSON，不含代码块标记，不含解释文字
""";

            var request = new AI.Models.AiRequest
            {
                Model = model,
                Messages = new List<AI.Models.AiMessage>
                {
                    new() { Role = "system", Content = systemPrompt },
                    new() { Role = "user", Content = "请生成图表 spec：" + description }
                },
                Temperature = 0.3,
                MaxTokens = 2000
            };

            var response = await provider.SendAsync(request, ct);
            if (!response.Success)
                throw new InvalidOperationException("AI生成失败: " + response.ErrorMessage);

            // 解析 AI 返回的 JSON
            var specJson = ExtractJson(response.Content);

            // 拼出输出路径给 MCP
            var resolvedPath = string.IsNullOrWhiteSpace(outputPath)
                ? Infrastructure.TempFileManager.GetTimestampedPath("chart", "png")
                : (Path.IsPathRooted(outputPath) ? Path.GetFullPath(outputPath)
                    : Path.GetFullPath(Path.Combine(WorkspaceService.GetEffectiveDir(), outputPath)));
            // The parent directory is created first so that both the MCP tool and the fallback
            // renderer can write to the resolved path.
            var dir = Path.GetDirectoryName(resolvedPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);

            // 调用 MCP plot 工具
            var rawResult = await MCP.ExternalMcpManager.Instance.CallToolAsync("plt_plt_plot", new Dictionary<string, object?>
            {
                ["spec"] = JsonSerializer.Deserialize<object>(specJson),
                ["output_path"] = resolvedPath,
                ["dpi"] = 300
            }, 120);

            var renderResult = ParseRenderResult(rawResult, resolvedPath);

            // MCP plot 失败且文件未落盘则 matplotlib 兜底画图
            var producedExpected = renderResult.Success || File.Exists(resolvedPath);
            var mcpError = "";
            if (!producedExpected)
            {
                var fb = await MatplotlibFallbackRenderer.RenderAsync(specJson, resolvedPath, 300, ct);
                producedExpected = fb.Success;
                mcpError = fb.ErrorMessage;
            }

            return new ChartResult
            {
                ImagePath = string.IsNullOrEmpty(renderResult.ImagePath) ? resolvedPath : renderResult.ImagePath,
                SvgPath = null,
                ChartType = "scientific",
                Success = producedExpected,
                ErrorMessage = producedExpected ? null : (string.IsNullOrWhiteSpace(renderResult.ErrorMessage) ? ("figrecipe 未产出文件；matplotlib: " + mcpError) : ("figrecipe: " + renderResult.ErrorMessage + "；matplotlib: " + mcpError)),
                AssistantReply = producedExpected ? "✅ 已生成 " + model + " 数据图表" : "图表渲染未产出文件"
            };
        }
        catch (Exception ex)
        {
            throw;
        }
    }

    /// <summary>
    /// Pulls the JSON payload out of a model reply by taking the first '{' (or '[' if there is
    /// none) through the last '}' (or ']'). For example, "Here: {"a":1} ok" gives braceStart 6 and
    /// braceEnd 12, which yields {"a":1}. The code-fence branches run only when that scan finds no
    /// usable span, and they recurse on the fenced body. If nothing matches, the trimmed text is
    /// returned as is.
    /// </summary>
    private static string ExtractJson(string raw)
    {
        var trimmed = raw.Trim();
        // 直接是 JSON 对象/数组
        var braceStart = trimmed.IndexOf('{');
        if (braceStart < 0) braceStart = trimmed.IndexOf('[');
        if (braceStart >= 0)
        {
            var braceEnd = trimmed.LastIndexOf('}');
            if (braceEnd < 0) braceEnd = trimmed.LastIndexOf(']');
            if (braceEnd > braceStart)
                return trimmed.Substring(braceStart, braceEnd - braceStart + 1);
        }
        // ```json 代码块
        var start = trimmed.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            // If no newline follows the fence, IndexOf returns -1 and start becomes 0, so the
            // search for the closing fence begins at the start of the text.
            start = trimmed.IndexOf('\n', start) + 1;
            var end = trimmed.IndexOf("```", start);
            if (end > start)
                return ExtractJson(trimmed.Substring(start, end - start));
        }
        // ``` 通用代码块
        start = trimmed.IndexOf("```");
        if (start >= 0)
        {
            start = trimmed.IndexOf('\n', start) + 1;
            var end = trimmed.IndexOf("```", start);
            if (end > start)
                return ExtractJson(trimmed.Substring(start, end - start));
        }
        return trimmed;
    }

    /// <summary>
    /// Success is true only when the reply has a boolean "success" set to true. A missing or null
    /// image_path falls back to expectedPath.
    /// </summary>
    private static RenderResult ParseRenderResult(string json, string expectedPath)
    {
        try
        {
            // Invalid JSON, or a "success" value that is not a boolean, throws here and is handled
            // by the catch below.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var success = root.TryGetProperty("success", out var s) && s.GetBoolean();
            var path = root.TryGetProperty("image_path", out var p) ? p.GetString() : expectedPath;
            return new RenderResult { ImagePath = path ?? expectedPath, Success = success };
        }
        catch
        {
            // 真正落盘才权威：用 expectedPath 实查。
            return File.Exists(expectedPath)
                ? new RenderResult { ImagePath = expectedPath, Success = true }
                : new RenderResult { Success = false, ErrorMessage = AiErrorPresenter.Friendly("解析失败: " + json[..Math.Min(json.Length, 200)]) };
        }
    }

    /// <summary>检测图表类型（数据图表 or 流程图）</summary>
    public async Task<string> DetectChartTypeAsync(string description, bool hasDataFile, CancellationToken ct = default)
    {
        // Returns "scientific" or "diagram" by plain substring matching on the lowercased text;
        // nothing is awaited. Scientific keywords are checked first, so "bar chart of state data"
        // matches "bar" before the diagram keyword "state" is reached.
        if (hasDataFile) return "scientific"; // 有数据文件则优先出数据图

        var lower = description.ToLowerInvariant();
        // 科研数据图关键词
        string[] scientificKw = { "bar", "line", "scatter", "heatmap", "histogram", "柱状", "折线", "散点", "直方图", "分布",
            "趋势", "对比", "饼图", "pie", "箱线", "box", "小提琴", "violin", "热力", "correlation", "相关", "回归", "regression" };
        foreach (var kw in scientificKw)
            if (lower.Contains(kw)) return "scientific";

        // 流程图关键词
        string[] diagramKw = { "流程", "架构", "时序", "类图", "脑图", "思维导图", "甘特", "状态", "er图", "实体关系",
            "flowchart", "sequence", "class diagram", "gantt", "state", "mind map", "er diagram", "uml", "组件", "部署", "拓扑" };
        foreach (var kw in diagramKw)
            if (lower.Contains(kw)) return "diagram";

        // Text that matches no keyword at all is treated as a diagram.
        return "diagram"; // 默认 Mermaid
    }

    /// <summary>基于多轮对话生成图表（前端图集 tab 主入口）</summary>
    public async Task<ChartResult> GenerateFromConversationAsync(ConversationRequest request, CancellationToken ct = default)
    {
        // The newest turn is the prompt for diagram generation, while every turn joined by
        // newlines feeds type detection, so an early "scatter" still selects a scientific chart.
        if (request.History.Count == 0)
            throw new ArgumentException("对话历史为空");

        var currentPrompt = request.History[^1].Content;
        var combined = string.Join("\n", request.History.ConvertAll(t => t.Content));

        var resolvedType = request.ForcedChartType;
        if (string.IsNullOrEmpty(resolvedType))
            resolvedType = await DetectChartTypeAsync(combined, !string.IsNullOrEmpty(request.DataFileServerPath), ct);

        // 科研数据图 → figrecipe / matplotlib
        if (resolvedType == "scientific")
            return await GenerateScientificFromConversationAsync(request, ct);

        // 流程/架构图 → DiagramGenerationService
        try
        {
            // This first attempt reads the xmlContent and drawioFile keys. Any exception,
            // including GetString on a non-string value, is swallowed, and the second attempt
            // follows.
            var pythonResult = await new DiagramGenerationService().ExecuteAsync(currentPrompt, "flowchart");
            if (pythonResult.Success && pythonResult.Data != null)
            {
                using var json = JsonDocument.Parse(JsonSerializer.Serialize(pythonResult.Data));
                var mermaidCode = json.RootElement.TryGetProperty("xmlContent", out var xml) ? xml.GetString() : "";
                var outputPath = json.RootElement.TryGetProperty("drawioFile", out var dio) ? dio.GetString() : "";
                return new ChartResult
                {
                    ChartType = "mermaid",
                    Success = true,
                    XmlContent = mermaidCode,
                    ImagePath = outputPath,
                    AssistantReply = pythonResult.Message
                };
            }
        }
        catch { }

        try
        {
            // The second attempt runs only if the first threw or returned no success or no data.
            // It reads the mermaidCode and markdown keys instead.
            var serviceResult = await new DiagramGenerationService().ExecuteAsync(currentPrompt, "flowchart");
            if (serviceResult.Success && serviceResult.Data != null)
            {
                var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                    JsonSerializer.Serialize(serviceResult.Data));
                var mermaidCode = dict?.TryGetValue("mermaidCode", out var code) == true ? code.GetString() : "";
                var markdown = dict?.TryGetValue("markdown", out var md) == true ? md.GetString() : "";
                return new ChartResult
                {
                    ChartType = "mermaid",
                    Success = true,
                    XmlContent = mermaidCode,
                    AssistantReply = markdown ?? "```mermaid\n" + mermaidCode + "\n```"
                };
            }
        }
        catch { }

        // Reached when both attempts fail or throw; diagram errors never propagate to the caller.
        return new ChartResult
        {
            ChartType = "diagram",
            Success = false,
            AssistantReply = "流程图生成失败，请检查网络连接后重试。"
        };
    }

    /// <summary>多轮对话 → figrecipe / matplotlib 科研图</summary>
    private async Task<ChartResult> GenerateScientificFromConversationAsync(ConversationRequest request, CancellationToken ct)
    {
        // Works like GenerateScientificChartAsync, with three differences: the whole history is
        // sent with each turn's own role, the output always goes to a timestamped temp path, and
        // no ErrorMessage is set on failure.
        var provider = AiProviderFactory.Default;
        var model = AiPolicyRegistry.Get("chart").Model;

        var systemPrompt = """
你是一个数据图表生成助手。根据用户需求输出 figrecipe 声明式 spec JSON。

## 单图格式
{"figure":{"width_mm":80,"height_mm":60},"plots":[{"type":"bar","x":["A","B"],"y":[10,20]}],"xlabel":"X","ylabel":"Y","title":"标题"}

## 多子图格式（figure 设 nrows/ncols，plots 按顺序自动分配，禁止在 plot 内加 subplot/ax/pos）
{"figure":{"width_mm":140,"height_mm":60,"nrows":1,"ncols":2},"plots":[{"type":"line","x":[1,2,3],"y":[1,4,9]},{"type":"bar","x":["A","B"],"y":[10,20]}],"xlabel":"X","ylabel":"Y"}

误差线图: type=errorbar 加 yerr=[...] 字段
支持的 type: line, scatter, bar, barh, pie, hist, boxplot, violinplot, errorbar, heatmap, fill_between, imshow, contour, quiver, stem
输出纯 JSON，不含代码块标记。
""";

        // Only the file name is added to the prompt; the file contents are not sent to the model.
        if (!string.IsNullOrEmpty(request.DataFileServerPath))
            systemPrompt += $"\n\n用户上传了数据文件: {request.DataFileName}。spec 中应引用真实列名。";

        var messages = new List<AI.Models.AiMessage>
        {
            new() { Role = "system", Content = systemPrompt }
        };
        // Roles are passed through unchanged from ChatTurn.Role, so they must be values the
        // provider accepts, such as user or assistant.
        foreach (var turn in request.History)
            messages.Add(new AI.Models.AiMessage { Role = turn.Role, Content = turn.Content });

        var aiRequest = new AI.Models.AiRequest
        {
            Model = model,
            Messages = messages,
            Temperature = 0.3,
            MaxTokens = 2000
        };

        var aiResponse = await provider.SendAsync(aiRequest, ct);
        if (!aiResponse.Success)
            throw new InvalidOperationException("AI生成失败: " + aiResponse.ErrorMessage);

        var specJson = ExtractJson(aiResponse.Content);
        var outputPath = Infrastructure.TempFileManager.GetTimestampedPath("chart", "png");

        var rawResult = await MCP.ExternalMcpManager.Instance.CallToolAsync("plt_plt_plot", new Dictionary<string, object?>
        {
            ["spec"] = JsonSerializer.Deserialize<object>(specJson),
            ["output_path"] = outputPath,
            ["dpi"] = 300
        }, 120);

        var renderResult = ParseRenderResult(rawResult, outputPath);
        var ok = renderResult.Success || File.Exists(outputPath);
        if (!ok)
        {
            var fb = await MatplotlibFallbackRenderer.RenderAsync(specJson, outputPath, 300, ct);
            ok = fb.Success;
        }

        return new ChartResult
        {
            ImagePath = string.IsNullOrEmpty(renderResult.ImagePath) ? outputPath : renderResult.ImagePath,
            ChartType = "scientific",
            Success = ok,
            AssistantReply = ok
                ? (string.IsNullOrEmpty(request.DataFileName) ? "已生成数据图表。如需更换图型或调整样式，请继续提问。" : $"已基于数据文件 {request.DataFileName} 生成图表。如需调整，请继续提问。")
                : "图表渲染未产出文件"
        };
    }
}

/// <summary>
/// Result shared by all chart paths; ChartType is set to scientific, mermaid or diagram in this
/// file.
/// </summary>
public class ChartResult
{
    public string ImagePath { get; set; } = "";
    public string SvgPath { get; set; } = "";
    public string ChartType { get; set; } = ""; // scientific | diagram
    public string? XmlContent { get; set; }
    public string? PythonCode { get; set; }
    public int TokensUsed { get; set; }
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? AssistantReply { get; set; }
    public bool NeedsRedirect { get; set; }
    public string? RedirectFeatureId { get; set; }
}

public class ChatTurn
{
    public string Role { get; set; } = "user"; // user | assistant
    public string Content { get; set; } = "";
}

public class ConversationRequest
{
    /// <summary>
    /// GenerateFromConversationAsync rejects an empty list and treats the last entry as the current
    /// prompt.
    /// </summary>
    public List<ChatTurn> History { get; set; } = new();
    public string? DataFileServerPath { get; set; }
    public string? DataFileName { get; set; }
    /// <summary>
    /// When set, this value is used as is instead of keyword detection; only "scientific" takes the
    /// figure path.
    /// </summary>
    public string? ForcedChartType { get; set; }
}


/// <summary>
/// Its properties map to the snake_case keys of the plot tool's reply, the same keys
/// ParseRenderResult reads by hand.
/// </summary>
public class RenderResult
{
    [System.Text.Json.Serialization.JsonPropertyName("success")]
    public bool Success { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("image_path")]
    public string? ImagePath { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("svg_path")]
    public string SvgPath { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("format")]
    public string Format { get; set; } = "png";
    [System.Text.Json.Serialization.JsonPropertyName("error_message")]
    public string? ErrorMessage { get; set; }
}
