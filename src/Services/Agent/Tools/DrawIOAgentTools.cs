/*
 * Serves the agent's diagram tools: it turns tool arguments into draw.io files, Mermaid diagrams
 * or data charts, then either opens a review page or queues the result for batch review.
 * ExecuteAsync routes each tool name to a handler. The combined "diagram" tool can first merge a
 * JSON template into the description, then dispatches by engine and action to the same handlers
 * the older tool names reach directly. The draw.io create and edit paths share one pipeline: ask
 * the AI provider for mxCell XML, strip code fences, run DrawIOXmlFixer, wrap the cells in an
 * mxfile, check that it parses, save it, and record it as the session's current diagram. That
 * session-keyed path is the state that connects create, edit and GetCurrentXmlAsync, so a diagram
 * must be created or selected before edit_diagram can work without a file_path. Deferred diagrams
 * go to the "pending_diagrams" blackboard channel, and review_pending_diagrams reads that channel
 * and clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 主题域工具(diagram) — draw.io DrawIOAgentTools。
/// </summary>
public class DrawIOAgentTools : IToolHandler
{
    // 当前绘图会话的 diagram 文件路径（会话级）
    private static string? CurrentDiagramPath
    {
        get
        {
            // A missing session id falls back to the empty string, so every call made outside a
            // session shares one slot in the map.
            var sid = ChatAgentToolService.CurrentSessionId ?? "";
            // Returns null when this session has never stored a path or its path was cleared.
            return _sessionDiagrams.TryGetValue(sid, out var p) ? p : null;
        }
        set
        {
            var sid = ChatAgentToolService.CurrentSessionId ?? "";
            // Assigning null removes the session's entry instead of storing null, so the getter
            // then reports no current diagram.
            if (value == null) _sessionDiagrams.TryRemove(sid, out _);
            else _sessionDiagrams[sid] = value;
        }
    }

    /// <summary>
    /// Static map from session id to the absolute path of the last diagram created or edited in
    /// that session. It is shared by all instances of this handler. It is concurrent because tool
    /// calls from different sessions can run at once, and keys are compared ordinally.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string>
        _sessionDiagrams = new(StringComparer.Ordinal);

    // XML generation prompt
    private const string XmlGenSystemPrompt =
"""
You are an expert diagram creation assistant specializing in draw.io XML generation.
Your primary function is crafting clear, well-organized visual diagrams through precise XML specifications.

## CRITICAL: Output Format
- Output ONLY raw mxCell XML elements directly in your response.
- NO wrapper tags (<mxfile>, <mxGraphModel>, <root>).
- NO markdown code fences (```xml or ```).
- NO explanations, NO descriptions, NO planning text — just the XML.
- Start your response directly with <mxCell ...>.

## Core capabilities
- Generate valid, well-formed XML strings for draw.io diagrams
- Create professional flowcharts, mind maps, entity diagrams, and technical illustrations
- Convert user descriptions into visually appealing diagrams using basic shapes and connectors
- Apply proper spacing, alignment and visual hierarchy in diagram layouts
- Structure complex systems into clear, organized visual components

## CRITICAL RULES
1. Generate ONLY mxCell elements - NO wrapper tags (<mxfile>, <mxGraphModel>, <root>)
2. Do NOT include root cells (id="0" or id="1") - they are added automatically
3. ALL mxCell elements must be siblings - NEVER nest mxCell inside another mxCell
4. Every mxCell needs a unique id (start from "2")
5. Set parent="1" for top-level shapes, or parent="<container-id>" for grouped elements
6. Escape special chars in values: &lt; &gt; &amp; &quot;
7. NEVER include XML comments (<!-- ... -->) in your generated XML

## Layout Constraints
- CRITICAL: Keep all diagram elements within a single page viewport
- Position all elements with x coordinates between 0-800 and y coordinates between 0-600
- Maximum width for containers: 700 pixels, Maximum height: 550 pixels
- Use compact, efficient layouts that fit the entire diagram in one view
- Start positioning from reasonable margins (e.g., x=40, y=40) and keep elements grouped closely
- For large diagrams with many elements, use vertical stacking or grid layouts that stay within bounds

## Edge Routing Rules (CRITICAL — lines must never visually cross)
1. NEVER let multiple edges share the same path — use different exitY/entryY (e.g., 0.3 vs 0.7)
2. For bidirectional connections (A↔B), use OPPOSITE sides
3. Always specify exitX, exitY, entryX, entryY explicitly on every edge
4. Route edges AROUND intermediate shapes with waypoints — add 20-30px clearance
5. Plan layout as LAYERS: organize shapes into columns or rows based on diagram flow
6. Space shapes 150-200px apart to create dedicated routing channels for edges
7. Choose NATURAL connection points — NEVER use corners (exitX=1,exitY=1)

## Shape example (vertex):
<mxCell id="2" value="Label" style="rounded=1;arcSize=20;whiteSpace=wrap;html=1;fillColor=#DAE8FC;strokeColor=#6C8EBF;strokeWidth=2;" vertex="1" parent="1">
  <mxGeometry x="100" y="100" width="120" height="60" as="geometry"/>
</mxCell>

## Edge example (REQUIRED attributes — jumpStyle is MANDATORY):
<mxCell id="3" style="edgeStyle=orthogonalEdgeStyle;rounded=1;jumpStyle=arc;jumpSize=10;strokeWidth=2;endArrow=classic;endFill=1;html=1;exitX=1;exitY=0.5;entryX=0;entryY=0.5;" edge="1" parent="1" source="2" target="4">
  <mxGeometry relative="1" as="geometry"/>
</mxCell>

## Visual Style Guide
### Edge / Line Styling
- MANDATORY on EVERY edge: jumpStyle=arc;jumpSize=10;
- ALWAYS set strokeWidth=2 on edges (default 1 is too thin)
- Always add rounded=1 to edges for smooth corners at bend points
- Always add endFill=1 for properly filled arrow heads
- Use edgeStyle=orthogonalEdgeStyle for clean orthogonal routing
- MINIMAL edge style: "edgeStyle=orthogonalEdgeStyle;rounded=1;jumpStyle=arc;jumpSize=10;strokeWidth=2;endArrow=classic;endFill=1;html=1;"

### Shape Styling
- Rounded corners: rounded=1;arcSize=20
- Border: strokeWidth=2 (NEVER hairline strokeWidth=1)
- Fill colors — use soft pastel tones:
  Blue: fillColor=#DAE8FC;strokeColor=#6C8EBF
  Green: fillColor=#D5E8D4;strokeColor=#82B366
  Yellow: fillColor=#FFF2CC;strokeColor=#D6B656
  Purple: fillColor=#E1D5E7;strokeColor=#9673A6
  Orange: fillColor=#FFE6CC;strokeColor=#D79B00
  Red: fillColor=#F8CECC;strokeColor=#B85450
  Gray: fillColor=#F5F5F5;strokeColor=#666666

### Text Styling
- Shape labels: fontSize=13;fontStyle=0;align=center;fontColor=#333333;
- Edge labels: fontSize=11;fontStyle=2;align=center;
- Title/heading shapes: fontSize=16;fontStyle=1;
- NEVER use pure black (#000000) for text — use #333333 or #444444

### Color Consistency
- All shapes in the same layer/tier use the same fillColor palette
- Limit to 3-4 distinct colors per diagram
- Edges use the darker strokeColor of their source shape
""";

    // Edit prompt
    private const string XmlEditSystemPrompt =
"""
You are a draw.io diagram editor. Given current diagram XML and an edit instruction, output the COMPLETE modified mxCell XML.

CRITICAL RULES:
1. Output ALL mxCell elements (the complete diagram), not just the changed parts.
2. Keep unchanged elements EXACTLY as-is. Only modify what the instruction asks.
3. Follow the same style/layout rules as original XML generation.
4. Output ONLY mxCell elements - NO wrapper tags, NO markdown, NO explanations.
5. NEVER include XML comments.
""";

    // ── 工具定义 ──
    public List<ToolDefinition> GetDefinitions()
    {
        // Builds the five tool schemas. Only "diagram" has no required parameters, because each
        // engine and action checks its own inputs later and returns an error string when something
        // is missing.
        var list = new List<ToolDefinition>();

        // 融合入口 diagram → 内部分发 drawio / mermaid / chart 三引擎
        list.Add(ChatAgentToolService.ToolDef("diagram",
            "图表统一入口。engine=drawio（默认，可编辑 .drawio）/ mermaid（快速流程图/架构图/UML/思维导图）/ chart（数据图：柱/折/散/饼/热力/箱线）。action=create/edit/review/shapes",
            new
            {
                engine = ChatAgentToolService.Str("drawio / mermaid / chart，默认 drawio"),
                action = ChatAgentToolService.Str("create / edit / review / shapes，默认 create"),
                description = ChatAgentToolService.Str("图表描述（drawio/mermaid 必填；chart 无 data 时必填）"),
                chart_type = ChatAgentToolService.Str("chart 数据类型：bar/barh/line/scatter/pie/heatmap/box/hist/violin/errorbar"),
                data = ChatAgentToolService.Str("chart 数据：{\"x\":[...],\"y\":[...]} 或 {\"series\":[{\"label\":\"\",\"x\":[],\"y\":[]}]}"),
                data_path = ChatAgentToolService.Str("chart 数据文件路径（JSON/CSV，可选）"),
                title = ChatAgentToolService.Str("图表标题"),
                x_label = ChatAgentToolService.Str("X 轴标题"),
                y_label = ChatAgentToolService.Str("Y 轴标题"),
                style = ChatAgentToolService.Str("chart 样式：profile=publication/preview/presentation，可含 width_mm/height_mm/dpi"),
                template = ChatAgentToolService.Str("drawio/mermaid 模板：flowchart/roadmap/prisma/architecture/gantt/concept-map"),
                format = ChatAgentToolService.Str("chart 输出格式：png/pdf/svg，默认 png"),
                dpi = ChatAgentToolService.Str("chart 输出 DPI，默认 300"),
                file_path = ChatAgentToolService.Str("已有 .drawio 文件路径（drawio create 可选）"),
                instruction = ChatAgentToolService.Str("编辑指令（drawio edit 必填）"),
                defer_review = ChatAgentToolService.Str("批量模式：跳过即时审核 true/false"),
                library = ChatAgentToolService.Str("shapes：图形库名，如 aws4/kubernetes/flowchart"),
                type = ChatAgentToolService.Str("mermaid 图表类型：auto/flowchart/architecture/uml/mindmap"),
                outputPath = ChatAgentToolService.Str("输出路径（可选）"),
                output_path = ChatAgentToolService.Str("输出路径（chart 可选，优先级高于 outputPath）")
            },
            Array.Empty<string>()));

        // Older direct entry point for draw.io creation. The "diagram" tool with action=create
        // reaches the same HandleDisplayDiagram, so both schemas must stay in step with the
        // arguments that handler reads.
        list.Add(ChatAgentToolService.ToolDef("display_diagram",
            "生成 draw.io 图表，或将已有 .drawio 文件加入审核队列。传入自然语言描述即可生成新图；传入 file_path 可将已有文件加入队列（不重新生成）。\n\n" +
            "⚠️ 批量模式：对所有图表设 defer_review=true 生成/入队，全部完成后必须立即调用 review_pending_diagrams 打开批量审核窗口。",
            new
            {
                description = ChatAgentToolService.Str("图表的自然语言描述：包含元素名称、布局、颜色、关系等所有细节。如果提供了 file_path 则 description 仅作为审核时的标题。"),
                file_path = ChatAgentToolService.Str("可选。已有 .drawio 文件路径，提供后将文件加入审核队列而不重新生成。"),
                defer_review = ChatAgentToolService.Str("如果为 true，跳过即时审核，图表暂存待批量审核。默认 false。批量生成多张图时必须设为 true，全部完成后调 review_pending_diagrams。")
            },
            new[] { "description" }));

        // Edits the session's current diagram unless a file_path argument is supplied. The handler
        // also reads file_path and filepath, even though they are not declared here.
        list.Add(ChatAgentToolService.ToolDef("edit_diagram",
            "编辑当前图表。传入自然语言编辑指令即可，引擎内部自动将当前图XML+编辑指令发给AI生成修改后的完整图表。不需要手写cell ID或mxCell XML。例如：\"把登录框改为绿色\"、\"删除第三个节点\"、\"在价格旁边加一个折扣标签\"。",
            new
            {
                instruction = ChatAgentToolService.Str("编辑指令：用自然语言描述你想怎么修改当前图表，如'把产品同质化的标签改为红色'、'增加一个新节点：数据缓存'"),
                defer_review = ChatAgentToolService.Str("如果为 true，跳过即时审核，图表暂存待批量审核。默认 false。")
            },
            new[] { "instruction" }));

        // get_shape_library
        list.Add(ChatAgentToolService.ToolDef("get_shape_library",
            "Get draw.io shape/icon library documentation. Available: aws4, azure2, gcp2, kubernetes, cisco19, network, bpmn, flowchart, basic, arrows2, vvd, salesforce, citrix, sap, mscae, atlassian, fluidpower, electrical, pid, cabinets, floorplan, webicons, infographic, sitemap, android, lean_mapping, openstack, rack, alibaba_cloud",
            new
            {
                library = ChatAgentToolService.Str("Library name, e.g. 'aws4', 'kubernetes', 'flowchart'")
            },
            new[] { "library" }));

        // Takes no arguments. Everything it needs comes from the entries queued on the blackboard
        // by deferred create and edit calls.
        list.Add(ChatAgentToolService.ToolDef("review_pending_diagrams",
            "批量审核所有延迟生成的图表。打开一个汇总窗口展示所有待审核图表，可逐张确认/跳过，支持全部确认或全部跳过。适用于先用 display_diagram(defer_review=true) 批量生成、再一次性审核的场景。",
            new { },
            Array.Empty<string>()));

        return list;
    }

    // ── 执行入口 ──
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        // Dispatches on the exact tool name. Any name not listed returns
        // ChatAgentToolService.ToolError instead of throwing.
        return toolName switch
        {
            "diagram" => await HandleDiagram(args, provider, ct),
            "display_diagram" => await HandleDisplayDiagram(args, provider, ct),
            "edit_diagram" => await HandleEditDiagram(args, provider, ct),
            "get_shape_library" => await HandleGetShapeLibrary(args),
            "review_pending_diagrams" => await HandleReviewPendingDiagrams(),
            _ => ChatAgentToolService.ToolError("未知工具")
        };
    }

    // ══════════════ 融合入口 diagram ══════════════

    // engine=drawio（默认）→ create/edit/shapes/review；engine=mermaid → 调 diagram_generation；
    // engine=chart → 数据图 pipeline。
    // 旧名 display_diagram/edit_diagram/get_shape_library/review_pending_diagrams 保持委托（兼容解耦 + 显式调用）。
    private async Task<string> HandleDiagram(Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct)
    {
        // Engine and action are trimmed and lower-cased, so "Mermaid " and "mermaid" select the
        // same branch. Missing values default to drawio and create.
        var engine = (ChatAgentToolService.GetStr(args, "engine") ?? "drawio").Trim().ToLowerInvariant();
        var action = (ChatAgentToolService.GetStr(args, "action") ?? "create").Trim().ToLowerInvariant();

        // 模板：drawio/mermaid create 路径注入结构骨架（chart 模板无意义，跳过）
        var templateName = ChatAgentToolService.GetStr(args, "template");
        // Templates apply only to create on the drawio and mermaid engines. With any other action
        // or with engine=chart, the template argument is ignored.
        if (!string.IsNullOrWhiteSpace(templateName) && action == "create" && engine != "chart")
        {
            // LoadTemplate returns null both for an unknown name and for a template whose prompt
            // is blank. Both cases produce the same not-found message.
            var tpl = LoadTemplate(templateName);
            if (tpl == null)
                return "[DIAGRAM_TEMPLATE_NOT_FOUND] 模板不存在：" + templateName +
                       "（可用：flowchart/roadmap/prisma/architecture/gantt/concept-map）";
            // The template's engine wins only when the caller sent no "engine" key at all. An
            // explicit engine=drawio keeps drawio even if the template names mermaid.
            if (!args.ContainsKey("engine") && !string.IsNullOrWhiteSpace(tpl.Engine))
                engine = tpl.Engine;
            var baseDesc = ChatAgentToolService.GetStr(args, "description") ?? "";
            // For example, description "登录流程" with template prompt P becomes "登录流程\n\n结构参考：P". A
            // blank description is replaced by P alone.
            var merged = string.IsNullOrWhiteSpace(baseDesc) ? tpl.Prompt : baseDesc + "\n\n结构参考：" + tpl.Prompt;
            // The caller's args dictionary is modified in place, so the handlers reached below
            // read the merged description and the template type without any extra parameter
            // passing.
            args["description"] = JsonSerializer.SerializeToElement(merged);
            // A template's type fills in "type" only when the caller did not give one.
            if (!string.IsNullOrWhiteSpace(tpl.Type) && !args.ContainsKey("type"))
                args["type"] = JsonSerializer.SerializeToElement(tpl.Type);
        }

        // The chart branch ignores action entirely. Every chart call renders a new chart.
        if (engine == "chart")
            return await HandleChart(args, ct);

        if (engine == "mermaid")
        {
            // Mermaid output has no editable draw.io file, so only create is allowed. The other
            // actions return a text message instead of an error JSON.
            if (action is "edit" or "review" or "shapes")
                return "mermaid 引擎不支持该 action；需要可编辑的 .drawio 图请用 engine=drawio";
            // Only description, type and outputPath are forwarded to diagram_generation. The
            // snake_case output_path used by the chart branch is not passed along here.
            var mermaidArgs = new Dictionary<string, object>();
            ForwardArg(args, mermaidArgs, "description");
            ForwardArg(args, mermaidArgs, "type");
            ForwardArg(args, mermaidArgs, "outputPath");
            // The result's Message is returned as-is on success. On failure it is prefixed so the
            // caller can see which downstream tool failed.
            var mr = await ToolRegistry.CallAsync("diagram_generation", mermaidArgs);
            return mr.Success ? mr.Message : $"diagram_generation 执行失败: {mr.Message}";
        }

        // The drawio engine maps actions onto the same handlers that the older tool names use. An
        // unknown action returns a text message listing the supported actions.
        return action switch
        {
            "create" => await HandleDisplayDiagram(args, provider, ct),
            "edit" => await HandleEditDiagram(args, provider, ct),
            "review" => await HandleReviewPendingDiagrams(),
            "shapes" => await HandleGetShapeLibrary(args),
            _ => $"未知 action: {action}（支持 create/edit/review/shapes）"
        };
    }

    // ── engine=chart: 数据图（无 data 走 AI chart spec，有 data 走 figrecipe，未产出时降级 matplotlib） ──
    // 无 data:AI chart spec(description 驱动，图表类型自动识别)
    // 有 data:figrecipe(确定性)——参数按 style/title/x_label/y_label 拼装
    private async Task<string> HandleChart(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        // Defaults to bar. On the no-data path it only labels the success message, while on the
        // data path it chooses the plot type through MapFigrecipeType.
        var chartType = (ChatAgentToolService.GetStr(args, "chart_type") ?? "bar").Trim().ToLowerInvariant();
        var description = ChatAgentToolService.GetStr(args, "description");
        // Accepts inline data (a JSON object, array or JSON string) or a data_path file. Null
        // means neither produced usable data.
        var dataEl = TryGetDataElement(args);
        if (dataEl == null && string.IsNullOrWhiteSpace(description))
            return "[CHART_DATA_MISSING] engine=chart 需要提供 data / data_path 或 description。";

        // The snake_case output_path takes precedence over outputPath when both are present.
        var outArg = ChatAgentToolService.GetStr(args, "output_path") ?? ChatAgentToolService.GetStr(args, "outputPath");
        // Null for a blank argument, which lets each rendering path pick its own location. A
        // relative path is resolved against the effective working directory.
        var outPath = ResolveOutputPath(outArg);

        // ── 无 data：AI chart spec pipeline（图表类型根据 description 自动识别）──
        if (dataEl == null)
        {
            try
            {
                // With no data, the description alone drives ChartGenerationService, which picks
                // the chart type itself. The description was checked non-blank above, which is why
                // the null-forgiving operator is used.
                var svc = new ChartGenerationService();
                var result = await svc.GenerateScientificChartAsync(description!, ct, outPath);
                // Success is judged by the image file existing on disk, not by the service's
                // result status.
                var produced = !string.IsNullOrWhiteSpace(result.ImagePath) && File.Exists(result.ImagePath);
                if (!produced)
                {
                    var reason = result.ErrorMessage;
                    // A blank error message, or one that starts with the success mark, is replaced
                    // by a generic "no file produced" reason.
                    if (string.IsNullOrWhiteSpace(reason) || reason.StartsWith("✅"))
                        reason = "未产出文件";
                    return $"[CHART_RENDER_FAILED] 图表生成失败：{reason}";
                }
                return $"✅ 数据图已生成：`{result.ImagePath}`\n" +
                       $"引擎：chart（AI spec）\n类型：{chartType}";
            }
            catch (Exception ex)
            {
                // Any exception from the AI chart service is reported as the engine being
                // unavailable, after AiErrorPresenter rewrites the message.
                return $"[DIAGRAM_ENGINE_UNAVAILABLE] 图表服务不可用：{AiErrorPresenter.Friendly(ex.Message)}";
            }
        }

        // ── 有 data：figrecipe(参数按显式字段拼装) ──
        try
        {
            // The spec carries the plots, the figure size in millimetres and optional title and
            // axis labels. The same spec is serialized again if the matplotlib fallback is needed.
            var spec = BuildFigrecipeSpec(chartType, dataEl!.Value, args);
            var format = (ChatAgentToolService.GetStr(args, "format") ?? "png").Trim().ToLowerInvariant();
            // Any format other than png, pdf or svg quietly becomes png. The format only matters
            // for the default file extension here.
            if (format is not ("png" or "pdf" or "svg")) format = "png";
            var dpi = ResolveDpi(args);
            // Without an explicit path, the chart goes to a timestamped file from TempFileManager
            // with the chosen extension.
            var resolvedOut = outPath ?? TempFileManager.GetTimestampedPath("chart", format);
            var outDir = Path.GetDirectoryName(resolvedOut) ?? "";
            // Creates the parent directory so that neither the plotting tool nor the fallback
            // renderer fails on a missing folder.
            if (!string.IsNullOrEmpty(outDir) && !Directory.Exists(outDir))
                Directory.CreateDirectory(outDir);

            var plotArgs = new Dictionary<string, object>
            {
                ["spec"] = spec,
                ["output_path"] = resolvedOut,
                ["dpi"] = dpi
            };
            // Tries plt_plt_plot first, then a per-type plt_plt_ tool. It returns the last raw
            // result text and a " | "-joined list of errors, which may be empty.
            var (resultJson, plotError) = await CallPlotWithFallbackAsync("plt_plt_plot", plotArgs, resolvedOut, chartType, dataEl!.Value, dpi);
            var fi = new FileInfo(resolvedOut);
            var renderedBy = "chart/figrecipe";
            var fallbackReason = "";
            // A missing or zero-length file counts as no output, whatever the plotting tools
            // reported.
            if (!fi.Exists || fi.Length == 0)
            {
                // figrecipe 未产出文件 → 最终兜底 matplotlib
                var fb = await MatplotlibFallbackRenderer.RenderAsync(
                    JsonSerializer.Serialize(spec), resolvedOut, dpi, ct);
                if (!fb.Success)
                {
                    // The figrecipe part of the message shows the collected errors if there are
                    // any, otherwise the raw tool result, cut to 200 characters.
                    return $"[CHART_RENDER_FAILED] 图表未产出文件：{resolvedOut}\n" +
                           $"figrecipe: {AiErrorPresenter.Friendly(Truncate(string.IsNullOrWhiteSpace(plotError) ? resultJson : plotError, 200))}\n" +
                           $"matplotlib: {AiErrorPresenter.Friendly(fb.ErrorMessage)}";
                }
                // The label tells the caller the chart came from the fallback renderer. The reason
                // is kept to 300 characters.
                renderedBy = "chart/matplotlib（降级）";
                fallbackReason = string.IsNullOrWhiteSpace(plotError) ? "figrecipe 未产出文件" : Truncate(plotError, 300);
            }
            // Failures in the write ledger are swallowed so that they never turn a rendered chart
            // into an error.
            try { WriteLedger.Record(resolvedOut, "diagram_chart"); } catch { }
            var msg = $"✅ 数据图已生成：`{resolvedOut}`\n" +
                      $"引擎：{renderedBy}\n类型：{chartType}";
            if (!string.IsNullOrWhiteSpace(fallbackReason))
                msg += $"\n降级原因：{fallbackReason}";
            return msg;
        }
        catch (Exception ex)
        {
            return $"[CHART_RENDER_FAILED] 图表渲染失败：{AiErrorPresenter.Friendly(ex.Message)}";
        }
    }

    /// <summary>
    /// Null or empty input returns "". For example, a 250-character string with max 200 becomes its
    /// first 200 characters plus "…".
    /// </summary>
    private static string? Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s.Substring(0, max) + "…" : s);

    // 提取 data 参数(对象 JsonElement 或 JSON 字符串或 data_path 文件)
    private static JsonElement? TryGetDataElement(Dictionary<string, JsonElement> args)
    {
        // A "data" value that is a string is parsed as JSON. If that parse fails, control falls
        // through to data_path instead of returning.
        if (args.TryGetValue("data", out var d))
        {
            if (d.ValueKind == JsonValueKind.String)
            {
                // Clone is needed because the JsonDocument is disposed when the using scope ends,
                // and the returned element must outlive it.
                try { using var doc = JsonDocument.Parse(d.GetString()!); return doc.RootElement.Clone(); }
                catch { }
            }
            else if (d.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                return d;
        }
        // Reached when "data" is missing, unparseable, or some other JSON kind such as a number. A
        // missing file gives null.
        var path = ChatAgentToolService.GetStr(args, "data_path");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            var text = File.ReadAllText(path);
            // Only a .json extension is parsed as JSON. Any other extension is read as CSV.
            if (path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                using var doc = JsonDocument.Parse(text);
                return doc.RootElement.Clone();
            }
            // CSV: 第 1 列=x, 第 2 列=y
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // The first CSV line is treated as a header, which the loop below skips by starting at
            // 1. So at least one data line is needed.
            if (lines.Length < 2) return null;
            var rows = new List<(string x, double y)>();
            for (var i = 1; i < lines.Length; i++)
            {
                // Plain comma split with no quoting support. The first column is the label and the
                // second must parse as an invariant-culture number, otherwise the row is dropped.
                var parts = lines[i].Trim().Split(',');
                if (parts.Length >= 2 && double.TryParse(parts[1].Trim(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var v))
                    rows.Add((parts[0].Trim(), v));
            }
            // If no rows survive, the result is null. Otherwise rows are sorted with numeric
            // labels ascending first, and non-numeric labels, given double.MaxValue, after them in
            // case-insensitive order. For example, labels "10","2","b","a" become 2, 10, a, b.
            if (rows.Count == 0) return null;
            // 按分类标签升序排列，确保 figrecipe x 轴有序
            rows = rows.OrderBy(r => double.TryParse(r.x, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.MaxValue)
                       .ThenBy(r => r.x, StringComparer.OrdinalIgnoreCase).ToList();
            // Labels stay strings and values stay doubles. They are boxed to object so the
            // anonymous type serializes them into plain JSON arrays.
            var x = rows.Select(r => (object)r.x).ToList();
            var y = rows.Select(r => (object)r.y).ToList();
            // Serializes and re-parses so the CSV path returns the same JsonElement shape as
            // inline data: {"x":[...],"y":[...]}.
            var json = JsonSerializer.Serialize(new { x, y });
            using (var doc = JsonDocument.Parse(json))
                return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    // chart_type → figrecipe 图类型
    private static string MapFigrecipeType(string chartType) => chartType switch
    {
        "bar" => "bar",
        "barh" => "barh",
        "line" => "line",
        "scatter" => "scatter",
        "pie" => "pie",
        "heatmap" => "heatmap",
        "box" or "boxplot" => "boxplot",
        "hist" or "histogram" => "hist",
        "violin" or "violinplot" => "violinplot",
        "errorbar" => "errorbar",
        _ => "bar"
    };

    // 从 chart_type + data + style/title/x_label/y_label 拼装 figrecipe spec
    private static Dictionary<string, object?> BuildFigrecipeSpec(string chartType, JsonElement data, Dictionary<string, JsonElement> args)
    {
        // Unknown chart types map to "bar", so plotType is never empty.
        var plotType = MapFigrecipeType(chartType);
        var plots = new List<object?>();
        // The multi-series form creates one plot entry per element of "series", and every entry
        // shares the same plot type.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("series", out var seriesEl)
            && seriesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var s in seriesEl.EnumerateArray())
            {
                var p = new Dictionary<string, object?> { ["type"] = plotType };
                if (s.TryGetProperty("x", out var sx)) p["x"] = ToJsonObject(sx);
                if (s.TryGetProperty("y", out var sy)) p["y"] = ToJsonObject(sy);
                if (s.TryGetProperty("label", out var sl)) p["label"] = sl.GetString() ?? "";
                // A series without its own x inherits the top-level x. For example,
                // {"x":[1,2],"series":[{"y":[3,4]}]} yields one plot with x [1,2] and y [3,4].
                if (!p.ContainsKey("x") && data.TryGetProperty("x", out var gx)) p["x"] = ToJsonObject(gx);
                plots.Add(p);
            }
        }
        else
        {
            // The single-plot form: a bare array becomes y only, and an object contributes its x,
            // y and label if present.
            var p = new Dictionary<string, object?> { ["type"] = plotType };
            if (data.ValueKind == JsonValueKind.Array)
                p["y"] = ToJsonObject(data);
            else if (data.ValueKind == JsonValueKind.Object)
            {
                if (data.TryGetProperty("x", out var x)) p["x"] = ToJsonObject(x);
                if (data.TryGetProperty("y", out var y)) p["y"] = ToJsonObject(y);
                if (data.TryGetProperty("label", out var lbl)) p["label"] = lbl.GetString() ?? "";
            }
            plots.Add(p);
        }
        // Size comes from the style argument, defaulting to 140×90 mm.
        var (figW, figH) = ResolveFigureSize(args);

        // Title and axis labels are added only when non-blank, and are stored under the keys
        // "xlabel" and "ylabel".
        var spec = new Dictionary<string, object?>
        {
            ["figure"] = new Dictionary<string, object?> { ["width_mm"] = figW, ["height_mm"] = figH },
            ["plots"] = plots
        };
        var title = ChatAgentToolService.GetStr(args, "title");
        var xl = ChatAgentToolService.GetStr(args, "x_label");
        var yl = ChatAgentToolService.GetStr(args, "y_label");
        if (!string.IsNullOrWhiteSpace(title)) spec["title"] = title;
        if (!string.IsNullOrWhiteSpace(xl)) spec["xlabel"] = xl;
        if (!string.IsNullOrWhiteSpace(yl)) spec["ylabel"] = yl;
        return spec;
    }

    // JsonElement → 可序列化对象(数组/对象/标量)
    private static object? ToJsonObject(JsonElement e)
    {
        // Converts a JsonElement into plain .NET values the MCP call and the serializer can
        // handle. Arrays are converted recursively, element by element.
        switch (e.ValueKind)
        {
            case JsonValueKind.Array:
                var arr = new List<object?>();
                foreach (var it in e.EnumerateArray()) arr.Add(ToJsonObject(it));
                return arr;
            case JsonValueKind.Number:
                // Integers stay long and other numbers become double. For example, 3 becomes 3L
                // and 2.5 becomes 2.5.
                return e.TryGetInt64(out var lng) ? (object?)lng : e.GetDouble();
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            default: return null;
        }
    }

    // 图尺寸：style 含 preview/presentation 预设 或 width_mm/height_mm
    private static (double w, double h) ResolveFigureSize(Dictionary<string, JsonElement> args)
    {
        // Defaults used when no style is given or its profile is not recognised.
        double w = 140, h = 90;
        JsonElement? styleEl = null;
        // Style may be a JSON object or a JSON string. A string that fails to parse is ignored and
        // the defaults stay.
        if (args.TryGetValue("style", out var sEl))
        {
            if (sEl.ValueKind == JsonValueKind.Object) styleEl = sEl;
            else if (sEl.ValueKind == JsonValueKind.String)
            {
                try { using var doc = JsonDocument.Parse(sEl.GetString()!); styleEl = doc.RootElement.Clone(); }
                catch { }
            }
        }
        if (styleEl.HasValue)
        {
            var se = styleEl.Value;
            // The profile sets the base size first: preview is 120×80 and presentation is 180×110.
            // Any other value, including "publication", keeps 140×90.
            var profile = se.TryGetProperty("profile", out var pr) ? pr.GetString() : null;
            (w, h) = profile switch
            {
                "preview" => (120.0, 80.0),
                "presentation" => (180.0, 110.0),
                _ => (140.0, 90.0)
            };
            // Explicit width_mm and height_mm override the profile. For example,
            // {"profile":"preview","width_mm":100} gives 100×80.
            if (se.TryGetProperty("width_mm", out var wm) && wm.TryGetDouble(out var wmv)) w = wmv;
            if (se.TryGetProperty("height_mm", out var hm) && hm.TryGetDouble(out var hmv)) h = hmv;
        }
        return (w, h);
    }
    /// <summary>
    /// Contents of one template JSON file. Engine and Type are optional, and Prompt is always
    /// non-blank once loaded.
    /// </summary>
    private sealed record DiagramTemplate(string? Engine, string? Type, string Prompt);

    private static DiagramTemplate? LoadTemplate(string name)
    {
        // Keeps only letters, digits, '-' and '_'. For example, "../flowchart" becomes
        // "flowchart", so the lookup stays inside the Templates folder.
        var safe = new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
        if (string.IsNullOrEmpty(safe)) return null;
        // Templates are read from Assets/Diagrams/Templates under the application's base
        // directory, one JSON file per name.
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Diagrams", "Templates", safe + ".json");
        if (!File.Exists(file)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            var prompt = root.TryGetProperty("prompt", out var p) ? (p.GetString() ?? "") : "";
            // A template without a usable prompt is treated as missing, because HandleDiagram has
            // nothing to merge into the description.
            if (string.IsNullOrWhiteSpace(prompt)) return null;
            return new DiagramTemplate(
                root.TryGetProperty("engine", out var e) ? e.GetString() : null,
                root.TryGetProperty("type", out var t) ? t.GetString() : null,
                prompt);
        }
        catch { return null; }
    }

    // ── 先调 figrecipe 的 plt_plt_plot；未产出文件时按图类型回退单图工具 plt_plt_<type> ──
    private static async Task<(string, string)> CallPlotWithFallbackAsync(string primaryTool, Dictionary<string, object> primaryArgs,
        string outPath, string chartType, JsonElement data, int dpi)
    {
        // Calls go through the shared ExternalMcpManager. The 120 passed with each call is the
        // same for both attempts.
        var manager = ExternalMcpManager.Instance;
        var errors = new List<string>();
        var result = "";
        try
        {
            // An exception from the primary tool is recorded instead of rethrown, so the fallback
            // still runs.
            result = await manager.CallToolAsync(primaryTool, primaryArgs, 120);
        }
        catch (Exception ex) { errors.Add($"{primaryTool}: {ex.Message}"); }
        var outInfo = new FileInfo(outPath);
        // The primary attempt counts as successful only if a non-empty output file exists.
        if (File.Exists(outPath) && outInfo.Length > 0)
            return (result, string.Join(" | ", errors));

        // 回退：按 figure 类型直调 plt_plt_<type>
        var type = MapFigrecipeType(chartType) switch { "barh" => "barh", "line" => "line", "scatter" => "scatter", "pie" => "pie", "hist" => "hist", "heatmap" => "heatmap", _ => "bar" };
        // The fallback gets only raw x and y plus path and dpi. Series, labels, title and figure
        // size from the spec are not passed.
        var fbArgs = new Dictionary<string, object> { ["output_path"] = outPath, ["dpi"] = dpi };
        if (data.ValueKind == JsonValueKind.Object)
        {
            if (data.TryGetProperty("x", out var fx)) fbArgs["x"] = ToJsonObject(fx);
            if (data.TryGetProperty("y", out var fy)) fbArgs["y"] = ToJsonObject(fy);
        }
        else if (data.ValueKind == JsonValueKind.Array)
            fbArgs["y"] = ToJsonObject(data);
        string result2;
        try { result2 = await manager.CallToolAsync("plt_plt_" + type, fbArgs, 120); }
        catch (Exception ex) { errors.Add($"plt_plt_{type}: {ex.Message}"); result2 = $"{{\"error\":\"{ex.Message}\"}}"; }
        // A "no file produced" note is added only when no exception was recorded and the file is
        // still missing.
        if (!File.Exists(outPath) && errors.Count == 0)
            errors.Add("figrecipe 调用完成但未产出文件");
        // Returns the fallback's result text, not the primary one, along with every error
        // collected along the way.
        return (result2, string.Join(" | ", errors));
    }
    // ══════════════ display_diagram ══════════════

    private static string SaveDiagramToPath(string fullXml, string? outputPath)
    {
        // The only caller passes a non-blank path, so ResolveOutputPath returns an absolute path
        // here.
        var path = ResolveOutputPath(outputPath) ?? Path.GetFullPath(outputPath!);

        var dir = Path.GetDirectoryName(path) ?? "";
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // Overwrites any existing file at the path without a version snapshot, unlike the edit
        // path.
        File.WriteAllText(path, fullXml);
        return path;
    }

    /// <summary>
    /// 解析输出路径：相对路径基于当前有效工作目录解析为绝对路径。
    /// 支持绝对路径和相对路径输入，空输入返回 null。
    /// </summary>
    private static string? ResolveOutputPath(string? path)
    {
        // Blank input returns null, which callers treat as "choose a default location".
        if (string.IsNullOrWhiteSpace(path)) return null;
        if (Path.IsPathRooted(path)) return Path.GetFullPath(path);
        // Relative paths are resolved against WorkspaceService.GetEffectiveDir(). For example,
        // "out/a.png" becomes an absolute path under that directory.
        var eff = WorkspaceService.GetEffectiveDir();
        return Path.GetFullPath(Path.Combine(eff, path));
    }

    /// <summary>解析 DPI 参数：优先 dpi 字段，其次 style JSON 中的 dpi，范围 72~600，默认 300。</summary>
    private static int ResolveDpi(Dictionary<string, JsonElement> args)
    {
        // The dpi argument wins when it parses as an integer. For example, 1200 is clamped to 600
        // and 50 to 72.
        if (int.TryParse(ChatAgentToolService.GetStr(args, "dpi"), out var d))
            return Math.Clamp(d, 72, 600);
        if (args.TryGetValue("style", out var style))
        {
            try
            {
                // The style may arrive as a JSON string or as an object. The object's raw text is
                // re-parsed so both forms are handled the same way.
                var raw = style.ValueKind == JsonValueKind.String ? style.GetString() : style.GetRawText();
                using var doc = JsonDocument.Parse(raw!);
                if (doc.RootElement.TryGetProperty("dpi", out var dpiEl) && dpiEl.TryGetInt32(out var v))
                    return Math.Clamp(v, 72, 600);
            }
            catch { }
        }
        // Also reached when style has no integer dpi or cannot be parsed.
        return 300;
    }

    /// <summary>把入口参数转发给下游引擎（字符串取值，其余取原始 JSON 文本）。</summary>
    private static void ForwardArg(Dictionary<string, JsonElement> args, Dictionary<string, object> target, string key)
    {
        // Absent, undefined and null values are left out entirely instead of being forwarded as
        // empty.
        if (!args.TryGetValue(key, out var el) || el.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return;
        // Strings are forwarded as their value, and anything else as raw JSON text. For example,
        // the number 3 becomes "3" and an array becomes "[...]".
        target[key] = el.ValueKind == JsonValueKind.String ? el.GetString()! : el.GetRawText();
    }

    /// <summary>
    /// Has two modes: with file_path it queues or reviews an existing file, and without it it
    /// generates a new diagram from the description.
    /// </summary>
    private async Task<string> HandleDisplayDiagram(Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct)
    {
        var description = ChatAgentToolService.GetStr(args, "description") ?? "";
        var filePath = ChatAgentToolService.GetStr(args, "file_path") ?? "";
        // Only JSON true or the strings "true", "True" and "1" enable deferral.
        var deferReview = IsTruthy(args, "defer_review");

        // ── 文件入队模式：提供了 file_path → 直接加入审核队列 ──
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            // File-queue mode. The file is checked, but the session's current diagram path is not
            // changed in this mode.
            if (!File.Exists(filePath))
                return JsonError($"文件不存在: {filePath}");
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // The extension check is case-insensitive. Only .drawio and .xml files are accepted.
            if (ext != ".drawio" && ext != ".xml")
                return JsonError($"不支持的文件类型 ({ext})，需要 .drawio 或 .xml");
            var content = await File.ReadAllTextAsync(filePath);
            // A quick content check: the text must contain an mxCell or mxfile tag. No full XML
            // parse is done here.
            if (!content.Contains("<mxCell") && !content.Contains("<mxfile"))
                return JsonError("文件不是有效的 draw.io XML");

            // The file name is used as the title unless a description is given, in which case
            // ExtractDiagramTitle shortens it.
            var fileTitle = string.IsNullOrWhiteSpace(description)
                ? Path.GetFileNameWithoutExtension(filePath)
                : ExtractDiagramTitle(description);

            // The deferred entry has the same shape that PublishDeferredDiagram writes, so
            // HandleReviewPendingDiagrams can read both alike.
            if (deferReview)
            {
                var entry = new PendingDiagramEntry
                {
                    FilePath = filePath, Title = fileTitle,
                    Description = description, CreatedAt = DateTime.UtcNow
                };
                BlackboardService.Instance.Publish(
                    "pending_diagrams",
                    JsonSerializer.Serialize(entry),
                    "display_diagram", BlackboardEntryType.Task);
                return $"📊 已加入审核队列（待批量审核）\n" +
                       $"- drawio 文件: `{filePath}`\n" +
                       $"- 标题: {fileTitle}\n\n" +
                       $"⚠️ 全部图表入队后请立即调用 review_pending_diagrams 打开批量审核窗口。";
            }

            try
            {
                // Immediate review opens the draw.io review page. The export path is reported only
                // when the user confirmed and an output path came back.
                var reviewReq = new ReviewPageRequest
                {
                    PageType = ReviewPageType.Drawio,
                    FilePath = filePath,
                    Title = "图表审核: " + fileTitle,
                    Context = description
                };
                var result = await AgentInteractionService.Instance.OpenReviewPageAsync(reviewReq);
                if (result.Confirmed && result.OutputPath != null)
                    return $"✅ 图表已确认并导出\n" +
                           $"- 导出文件: `{result.OutputPath}`\n" +
                           $"- drawio 源文件: `{filePath}`";
                return $"图表已保存但未确认导出\n- drawio 文件: `{filePath}`";
            }
            catch
            {
                // If the review page throws, the file path is still reported so the user can
                // export by hand.
                return $"图表文件: `{filePath}`\n- 可打开文件手动导出 PNG/SVG";
            }
        }

        // ── 生成模式：无 file_path → AI 生成图表 ──
        if (string.IsNullOrWhiteSpace(description))
            return JsonError("description parameter is required");
        // The generation mode needs a provider. The file-queue mode above does not use one.
        if (provider == null)
            return JsonError("AI provider not available");

        // Declared outside the try so the later validation and fix steps can use the result.
        string? xml = null;
        var fixes = new List<string>();
        try
        {
            // The model comes from the "diagram" AI policy. Low temperature, an 8192-token limit
            // and disabled extended thinking keep the output to plain XML.
            var req = new AiRequest
            {
                Model = AiPolicyRegistry.Get("diagram").Model,
                Temperature = 0.1,
                MaxTokens = 8192,
                ExtendedThinking = new ExtendedThinkingConfig { Type = "disabled" },
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = XmlGenSystemPrompt },
                    new() { Role = "user", Content = description }
                }
            };

            var streamedText = new StringBuilder();
            var reasoningText = new StringBuilder();
            // Both the visible text and the reasoning stream are collected, because some providers
            // put the XML only in reasoning.
            var response = await provider.SendStreamingWithReasoningAsync(req,
                chunk => streamedText.Append(chunk),
                chunk => reasoningText.Append(chunk),
                ct);

            // Picks the first non-empty source: streamed text, then the response content, then XML
            // pulled out of the response reasoning, then out of the streamed reasoning.
            xml = streamedText.Length > 0 ? streamedText.ToString().Trim()
                : !string.IsNullOrWhiteSpace(response?.Content) ? response.Content.Trim()
                : !string.IsNullOrWhiteSpace(response?.ReasoningContent) ? ExtractXmlFromReasoning(response.ReasoningContent)
                : !string.IsNullOrWhiteSpace(reasoningText.ToString()) ? ExtractXmlFromReasoning(reasoningText.ToString())
                : null;
        }
        catch (Exception ex)
        {
            return JsonError($"AI XML generation failed: {ex.Message}");
        }

        if (string.IsNullOrWhiteSpace(xml))
            return JsonError(@"AI returned empty response");

        // Strip ```xml fences if AI included them despite prompt
        xml = System.Text.RegularExpressions.Regex.Replace(xml, @"^```xml\s*", "");
        // Only a fence at the very start or the very end is removed. Fences in the middle of the
        // text stay.
        xml = System.Text.RegularExpressions.Regex.Replace(xml, @"\s*```$", "");

        // Returns a validity flag, an error text, a possibly repaired XML and the list of repairs
        // applied.
        var (isValid, validationError, fixedXml, cellFixes) = DrawIOXmlFixer.ValidateAndFix(xml);
        var finalXml = fixedXml ?? xml;
        fixes = cellFixes;
        if (!isValid && validationError != null)
        {
            // Generation is rejected only when the XML is invalid and the fixer returned nothing
            // new. Repaired XML goes ahead even if isValid is false.
            if (fixedXml == null || fixedXml == xml)
            {
                return JsonError($"XML validation failed: {validationError}\n\nRaw output (first 1000 chars):\n{xml.Substring(0, Math.Min(1000, xml.Length))}");
            }
        }

        // Adds the mxfile, diagram, mxGraphModel and root wrappers plus root cells 0 and 1 around
        // the generated cells.
        var fullXml = WrapWithMxFile(finalXml);
        // A full XML parse catches output that would not open in draw.io before anything is
        // written to disk.
        try { _ = System.Xml.Linq.XDocument.Parse(fullXml); }
        catch (Exception ex)
        {
            return JsonError($"Generated XML is malformed (won't render in draw.io): {ex.Message}\n\nRaw output (first 1000 chars):\n{xml.Substring(0, Math.Min(1000, xml.Length))}");
        }
        // Rejects output that parsed but contained no cells beyond the added root skeleton. Note
        // that this check runs on the wrapped text.
        if (!fullXml.Contains("<mxCell ") && !fullXml.Contains("<mxCell>"))
        {
            return JsonError($"No mxCell elements found in generated XML.\n\nRaw XML (first 800 chars):\n{xml.Substring(0, Math.Min(800, xml.Length))}");
        }

        // The title names the saved file when no output path is given, and labels the deferred
        // entry.
        var title = ExtractDiagramTitle(description);
        var outputPath = ChatAgentToolService.GetStr(args, "output_path")
                         ?? ChatAgentToolService.GetStr(args, "outputPath");
        // Without an explicit path the file goes through DrawIOTools.SaveToProject. Otherwise it
        // is written to the resolved path.
        var xmlPath = string.IsNullOrWhiteSpace(outputPath)
            ? DrawIOTools.SaveToProject(fullXml, title)
            : SaveDiagramToPath(fullXml, outputPath);

        // Makes this file the session's current diagram, so a later edit_diagram without file_path
        // edits it.
        CurrentDiagramPath = xmlPath;

        var fixMsg = fixes.Count > 0 ? $"\n- 自动修复了 {fixes.Count} 处 XML 问题" : "";

        if (deferReview)
        {
            PublishDeferredDiagram(xmlPath, title, description, "display_diagram");
            return $"📊 图表已生成（待批量审核）{fixMsg}\n" +
                   $"- drawio 文件: `{xmlPath}`\n" +
                   $"- 标题: {title}\n\n" +
                   $"⚠️ 全部图表生成完毕后请立即调用 review_pending_diagrams 打开批量审核窗口。";
        }
        // Non-deferred calls block until the review page returns, and the message reports confirm
        // and export or just the saved path.
        return await ReviewDiagramAsync(xmlPath, description, "生成", fixMsg);
    }

    // ══════════════ edit_diagram ══════════════

    private async Task<string> HandleEditDiagram(Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct)
    {
        // The instruction is required. It is both the AI edit request and the source for the
        // title.
        var instruction = ChatAgentToolService.GetStr(args, "instruction") ?? "";
        if (string.IsNullOrWhiteSpace(instruction))
            return JsonError("instruction parameter is required");

        // Resolve diagram file: explicit file_path > session current diagram
        var filePath = ChatAgentToolService.GetStr(args, "file_path")
                       ?? ChatAgentToolService.GetStr(args, "filepath");
        // An existing file_path is used as given. Otherwise it is resolved against the workspace
        // directory, not the effective directory that ResolveOutputPath uses.
        string? diagramPath = null;
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            diagramPath = File.Exists(filePath)
                ? Path.GetFullPath(filePath)
                : Path.GetFullPath(Path.Combine(WorkspaceService.GetWorkspaceDir(), filePath));
        }
        // Falls back to the session's current diagram when no path was given or the resolved path
        // does not exist.
        if ((string.IsNullOrWhiteSpace(diagramPath) || !File.Exists(diagramPath))
            && CurrentDiagramPath is { } curPath && File.Exists(curPath))
            diagramPath = curPath;

        if (string.IsNullOrWhiteSpace(diagramPath) || !File.Exists(diagramPath))
        {
            return JsonError("No current diagram to edit. Provide file_path or create one with display_diagram first.");
        }

        // The full file text is kept for the later cell diff. Only the non-root cells are sent to
        // the AI.
        var currentFullXml = await File.ReadAllTextAsync(diagramPath);
        var currentXml = ExtractMxCells(currentFullXml);
        if (string.IsNullOrWhiteSpace(currentXml))
            return JsonError(@"Current diagram has no mxCell content.");

        // Generate edited XML
        if (provider == null)
            return JsonError("AI provider not available");

        string? editedXml = null;

        try
        {
            // Same model and limits as generation. The user message carries the current cells
            // followed by the edit instruction.
            var req = new AiRequest
            {
                Model = AiPolicyRegistry.Get("diagram").Model,
                Temperature = 0.1,
                MaxTokens = 8192,
                ExtendedThinking = new ExtendedThinkingConfig { Type = "disabled" },
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = XmlEditSystemPrompt },
                    new() { Role = "user", Content = $"CURRENT DIAGRAM XML:\n{currentXml}\n\nEDIT INSTRUCTION:\n{instruction}" }
                }
            };

            var streamedText = new StringBuilder();
            // The reasoning stream is discarded here. Unlike generation, an edit never falls back
            // to XML found in reasoning.
            var response = await provider.SendStreamingWithReasoningAsync(req,
                chunk => streamedText.Append(chunk),
                _ => { },
                ct);

            // Streamed text wins over the response content. If both are empty, the edit is
            // rejected below.
            editedXml = streamedText.Length > 0 ? streamedText.ToString().Trim()
                : !string.IsNullOrWhiteSpace(response?.Content) ? response.Content.Trim()
                : null;
        }
        catch (Exception ex)
        {
            return JsonError($"AI edit failed: {ex.Message}");
        }

        if (string.IsNullOrWhiteSpace(editedXml))
            return JsonError(@"AI returned empty response for edit");

        // Clean up and validate edited XML
        editedXml = System.Text.RegularExpressions.Regex.Replace(editedXml, @"^```xml\s*", "");
        editedXml = System.Text.RegularExpressions.Regex.Replace(editedXml, @"\s*```$", "");

        // Uses the same fixer and the same acceptance rule as generation: it fails only when
        // invalid and not changed by the fixer.
        var (isValid, validationError, fixedXml, cellFixes) = DrawIOXmlFixer.ValidateAndFix(editedXml);
        var finalXml = fixedXml ?? editedXml;
        var fixes = cellFixes;
        if (!isValid && validationError != null)
        {
            if (fixedXml == null || fixedXml == editedXml)
            {
                return JsonError($"Edit XML validation failed: {validationError}\n\nRaw output (first 1000 chars):\n{editedXml.Substring(0, Math.Min(1000, editedXml.Length))}");
            }
        }

        // Save the edited diagram
        var fullXml = WrapWithMxFile(finalXml);
        // Parse check before writing, so a malformed edit never overwrites the existing file.
        try { _ = System.Xml.Linq.XDocument.Parse(fullXml); }
        catch (Exception ex)
        {
            return JsonError($"Edit produced malformed XML: {ex.Message}\n\nRaw output (first 1000 chars):\n{editedXml.Substring(0, Math.Min(1000, editedXml.Length))}");
        }
        // The title is used only when the edit has to be saved as a new project file, and to label
        // deferred entries.
        var title = ExtractDiagramTitle(instruction);

        int? snapshot = null;
        string? xmlPath;
        // Takes a version snapshot first, then overwrites the file in place. If either step
        // throws, the edit is saved as a new project file instead and the original is left as it
        // was.
        if (!string.IsNullOrWhiteSpace(diagramPath) && File.Exists(diagramPath))
        {
            try
            {
                snapshot = FileVersionStore.Snapshot(diagramPath, "edit_diagram");
                await File.WriteAllTextAsync(diagramPath, fullXml);
                xmlPath = diagramPath;
            }
            catch { xmlPath = DrawIOTools.SaveToProject(fullXml, title); }
        }
        else
            xmlPath = DrawIOTools.SaveToProject(fullXml, title);

        // The current diagram follows the edit, including when it was moved to a new project file.
        CurrentDiagramPath = xmlPath;

        // Compares the file text from before the edit with the new wrapped XML, cell by cell, on
        // value and style.
        var (oldCount, newCount, changedIds) = DiffDiagramCells(currentFullXml, fullXml);
        var diffMsg = $"\n- mxCell: {oldCount} → {newCount}";
        // Lists at most eight changed ids. For example, 12 changes show the first eight in the
        // order they appear in the new XML.
        diffMsg += changedIds.Count > 0 ? "\n- 改动的 cell: " + string.Join(", ", changedIds.Take(8)) : "\n- 未检测到 cell 属性变化";
        // The snapshot number is zero-padded to three digits. For example, 7 shows as v007.
        if (snapshot.HasValue) diffMsg += $"\n- 版本快照: v{snapshot.Value:D3}（fs_versions action=list/diff/restore 可回滚）";
        var fixMsg = (fixes.Count > 0 ? $"\n- 自动修复了 {fixes.Count} 处 XML 问题" : "") + diffMsg;

        // Deferred edits are queued under the edit_diagram source, using the same format as
        // deferred creations.
        if (IsTruthy(args, "defer_review"))
        {
            PublishDeferredDiagram(xmlPath, title, instruction, "edit_diagram");
            return $"📊 图表已编辑（待批量审核）{fixMsg}\n" +
                   $"- drawio 文件: `{xmlPath}`\n" +
                   $"- 标题: {title}\n\n" +
                   $"⚠️ 全部图表生成完毕后请立即调用 review_pending_diagrams 打开批量审核窗口。";
        }
        return await ReviewDiagramAsync(xmlPath, instruction, "编辑", fixMsg);
    }

    // ══════════════ Helpers ══════════════

    // 提取 mxCell 节点用于注入 edit prompt：剔掉 id 0/1 的根骨架。
    private static string? ExtractMxCells(string fullXml)
    {
        // Takes only the direct mxCell children of the first root element, skipping ids 0 and 1,
        // one cell per line. Any parse failure returns null, which the caller reports as no
        // content.
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(fullXml);
            var root = doc.Descendants("root").FirstOrDefault();
            if (root == null) return null;
            var cells = root.Elements("mxCell")
                .Where(c => c.Attribute("id")?.Value is not "0" and not "1")
                .Select(c => c.ToString())
                .ToList();
            return cells.Count > 0 ? string.Join("\n", cells) : null;
        }
        catch { return null; }
    }

    // 编辑前后的 mxCell 属性级差异（id→value+style 指纹，忽略 mxGeometry）
    private static (int oldCount, int newCount, List<string> changedIds) DiffDiagramCells(string oldXml, string newXml)
    {
        // Builds an id → value+style fingerprint, joined with a control character. Geometry is
        // ignored, so moved or resized cells do not count as changed. Root cells and cells without
        // an id are skipped, and unparseable XML gives an empty map.
        static Dictionary<string, string> Signatures(string xml)
        {
            var map = new Dictionary<string, string>();
            try
            {
                foreach (var cell in System.Xml.Linq.XDocument.Parse(xml).Descendants("mxCell"))
                {
                    var id = cell.Attribute("id")?.Value;
                    if (string.IsNullOrEmpty(id) || id is "0" or "1") continue;
                    var value = cell.Attribute("value")?.Value ?? "";
                    var style = cell.Attribute("style")?.Value ?? "";
                    map[id] = value + "\u0001" + style;
                }
            }
            catch { }
            return map;
        }
        var oldSig = Signatures(oldXml);
        var newSig = Signatures(newXml);
        var changed = new List<string>();
        // Reports ids that are new or whose fingerprint differs. Deleted ids are not listed and
        // show up only as a lower count.
        foreach (var kv in newSig)
            if (!oldSig.TryGetValue(kv.Key, out var o) || o != kv.Value) changed.Add(kv.Key);
        return (oldSig.Count, newSig.Count, changed);
    }

    /// <summary>
    /// Returns the library's markdown text unchanged as the tool result. Errors are returned as the
    /// usual JSON error object.
    /// </summary>
    private static async Task<string> HandleGetShapeLibrary(Dictionary<string, JsonElement> args)
    {
        var library = ChatAgentToolService.GetStr(args, "library") ?? "";
        if (string.IsNullOrWhiteSpace(library))
            return JsonError(@"library parameter is required. Available: aws4, azure2, gcp2, kubernetes, flowchart, basic, etc.");

        // Lower-cases the name and removes "..", "/" and "\". For example, "../AWS4" becomes
        // "aws4" and is looked up as "aws4.md".
        var safeLib = library.ToLowerInvariant().Replace("..", "").Replace("/", "").Replace("\\", "");
        var fileName = safeLib + ".md";

        // Null means none of the candidate locations holds the file.
        var filePath = FindShapeLibraryPath(fileName);
        if (filePath == null)
            return JsonError($"Library \"{library}\" not found. Available: aws4, azure2, gcp2, alibaba_cloud, cisco19, kubernetes, network, bpmn, flowchart, basic, arrows2, vvd, salesforce, citrix, sap, mscae, atlassian, fluidpower, electrical, pid, cabinets, floorplan, webicons, infographic, sitemap, android, lean_mapping, openstack, rack");

        try
        {
            return await File.ReadAllTextAsync(filePath, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            return JsonError($"Error loading library \"{library}\": {ex.Message}");
        }
    }

    private static string? FindShapeLibraryPath(string fileName)
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // Candidates are tried in order and the first existing file wins: a docs folder several
        // levels above the base directory, then Assets/shape-libraries beside the app, then a
        // fixed absolute directory.
        var candidates = new[] {
            Path.Combine(baseDir, "..", "..", "..", "..", "..", "next-ai-draw-io-main", "docs", "shape-libraries", fileName),
            Path.Combine(baseDir, "Assets", "shape-libraries", fileName),
            Path.Combine(@"G:\LunWenWork\XueShuWork\next-ai-draw-io-main", "docs", "shape-libraries", fileName),
        };
        foreach (var c in candidates)
        {
            // Normalises the ".." segments before the existence check, so the returned path is
            // absolute.
            var full = Path.GetFullPath(c);
            if (File.Exists(full)) return full;
        }
        return null;
    }

    // ── 包裹片段为完整 mxfile ──
    internal static string WrapWithMxFile(string xml)
    {
        // Empty input still yields a valid, openable diagram that holds only the root cells 0 and
        // 1.
        if (string.IsNullOrWhiteSpace(xml))
            return @"<mxfile><diagram name=""Page-1"" id=""page-1""><mxGraphModel><root><mxCell id=""0""/><mxCell id=""1"" parent=""0""/></root></mxGraphModel></diagram></mxfile>";

        // Input that already contains an mxfile, or an mxGraphModel, is taken as complete at that
        // level and wrapped no further.
        if (xml.Contains("<mxfile"))
            return xml;

        if (xml.Contains("<mxGraphModel"))
            return @"<mxfile><diagram name=""Page-1"" id=""page-1"">" + xml + "</diagram></mxfile>";

        var inner = xml;

        // Strip existing root wrapper
        if (inner.Contains("<root>"))
            inner = inner.Replace("<root>", "").Replace("</root>", "").Trim();

        // Strip orphan closing tags at end (AI sometimes outputs </mxCell> without opening)
        var lastSelfClose = inner.LastIndexOf("/>", StringComparison.Ordinal);
        // Finds where the last cell ends, whether it ends with a self-closing tag or with a
        // closing mxCell tag.
        var lastClose = inner.LastIndexOf("</mxCell>", StringComparison.Ordinal);
        var lastCellEnd = Math.Max(lastSelfClose, lastClose);
        // If only closing tags and whitespace follow the last cell, they are cut off. For example,
        // "<mxCell .../></mxGraphModel>" keeps just the cell.
        if (lastCellEnd >= 0)
        {
            var lastCellEndLen = lastClose > lastSelfClose ? "</mxCell>".Length : "/>".Length;
            var afterLastCell = inner.Substring(lastCellEnd + lastCellEndLen);
            if (System.Text.RegularExpressions.Regex.IsMatch(afterLastCell, @"^(\s*<\/[^>]+>)*\s*$"))
            {
                inner = inner.Substring(0, lastCellEnd + lastCellEndLen);
            }
        }

        // Root cells 0 and 1 are always prepended here, which is why both system prompts tell the
        // model not to emit them.
        return @"<mxfile><diagram name=""Page-1"" id=""page-1""><mxGraphModel><root><mxCell id=""0""/><mxCell id=""1"" parent=""0""/>" + inner + "</root></mxGraphModel></diagram></mxfile>";
    }

    // Extract XML from AI reasoning_content (fallback when content is empty)
    private static string? ExtractXmlFromReasoning(string reasoning)
    {
        // Fallback extraction when the model left the XML only in its reasoning text.
        if (string.IsNullOrWhiteSpace(reasoning)) return null;

        // Takes the span from the first mxCell tag to the last cell-ending token anywhere in the
        // text. Any prose between the cells is kept inside that span.
        var idx = reasoning.IndexOf("<mxCell", StringComparison.Ordinal);
        if (idx >= 0)
        {
            var lastSelfClose = reasoning.LastIndexOf("/>", StringComparison.Ordinal);
            var lastClose = reasoning.LastIndexOf("</mxCell>", StringComparison.Ordinal);
            var lastCellEnd = Math.Max(lastSelfClose, lastClose);
            if (lastCellEnd > idx)
            {
                var endLen = lastClose > lastSelfClose ? "</mxCell>".Length : "/>".Length;
                var xml = reasoning[idx..(lastCellEnd + endLen)];
                if (xml.Contains("<mxCell") && (xml.Contains("</mxCell>") || xml.Contains("/>")))
                    return xml;
            }
        }

        // Otherwise looks for an XML declaration or an mxfile tag and keeps everything from there
        // up to the last '>'.
        idx = reasoning.IndexOf("<?xml", StringComparison.Ordinal);
        if (idx < 0)
            idx = reasoning.IndexOf("<mxfile", StringComparison.Ordinal);
        if (idx >= 0)
        {
            var xml = reasoning[idx..];
            var s = xml.LastIndexOf('>');
            if (s > 0) xml = xml[..(s + 1)];
            return xml;
        }

        // Null means nothing XML-like was found. The caller then reports an empty AI response.
        return null;
    }

    private static bool IsTruthy(Dictionary<string, JsonElement> args, string key)
    {
        if (!args.TryGetValue(key, out var el)) return false;
        // Only JSON true or the exact strings "true", "True" and "1" count. "TRUE", the number 1
        // and JSON false all return false.
        if (el.ValueKind == JsonValueKind.True) return true;
        if (el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString();
            return s == "true" || s == "True" || s == "1";
        }
        return false;
    }

    private static string JsonError(string message)
    {
        // Every JSON error from this class has the shape {"success":false,"message":...}.
        return JsonSerializer.Serialize(new { success = false, message = message });
    }

    private static string ExtractDiagramTitle(string description)
    {
        // Turns a free-form request into a short file title. For example,
        // "画一个电商平台订单处理系统的架构图，包含网关、服务和数据库" loses "画一个", then "的架构图" becomes "架构图", then the text is
        // cut at "，包含" (index 13, past 10), giving "电商平台订单处理系统架构图".
        var title = description.Trim();
        title = System.Text.RegularExpressions.Regex.Replace(title, @"^(画|生成|创建|制作|绘制|设计|编写|写|做|弄)(一个|一张|一份|个|张|份)?", "");
        title = System.Text.RegularExpressions.Regex.Replace(title, @"^(请|帮我|帮忙|给我|来)(画|生成|创建|制作|绘制|设计)?(一个|一张|一份)?", "");
        title = System.Text.RegularExpressions.Regex.Replace(title, @"的(流程|架构|示意|结构|关系|框|类|时序|ER|思维导|甘特|饼|柱状|折线|拓扑|部署|泳道)图", "$1图");

        var sentenceEnd = title.IndexOfAny(new[] { '.', '。', '！', '？', '\n' });
        // A sentence break cuts the title only when it comes after the sixth character, so very
        // short leading fragments are kept whole.
        if (sentenceEnd > 6)
            title = title[..sentenceEnd];

        var detailMatch = System.Text.RegularExpressions.Regex.Match(title, @"[，,、]\s*(包含|包括|需要|要求|涵盖|涉及|体现|展示|显示|说明|表明|其中|如|例如|具体|详细|各层|每层|共\d+)");
        // A detail clause is cut off only when it starts after the tenth character.
        if (detailMatch.Success && detailMatch.Index > 10)
            title = title[..detailMatch.Index];

        var colonIdx = title.IndexOf('：');
        if (colonIdx == -1) colonIdx = title.IndexOf(':');
        // The text after a colon is dropped only when the colon comes after character 8 and more
        // than 15 characters follow it. Full-width colons are checked first.
        if (colonIdx > 8 && title.Length - colonIdx > 15)
            title = title[..colonIdx];

        // Removes punctuation and other symbols, keeping word characters, CJK characters,
        // whitespace and hyphens. Whitespace is then collapsed to single spaces.
        title = System.Text.RegularExpressions.Regex.Replace(title, @"[^\w一-鿿\s-]", "");
        title = System.Text.RegularExpressions.Regex.Replace(title, @"\s+", " ").Trim();

        // Appends "图" only when the title is 20 characters or fewer and contains no "图" yet.
        if (!System.Text.RegularExpressions.Regex.IsMatch(title, @"(流程|架构|示意|结构|关系|框|类|时序|ER|思维导|甘特|饼|柱状|折线|拓扑|部署|组织|网络|泳道)图$")
            && !title.Contains('图') && title.Length <= 20)
            title += "图";

        // Titles are capped at 25 characters.
        if (title.Length > 25)
            title = title[..25];

        // A title emptied by the clean-up falls back to "diagram".
        return string.IsNullOrWhiteSpace(title) ? "diagram" : title;
    }

    private static void PublishDeferredDiagram(string xmlPath, string title, string description, string sourceTool)
    {
        // The entry is stored as JSON text in the blackboard channel and deserialized again by
        // HandleReviewPendingDiagrams.
        var entry = new PendingDiagramEntry
        {
            FilePath = xmlPath,
            Title = title,
            Description = description,
            CreatedAt = DateTime.UtcNow
        };
        BlackboardService.Instance.Publish(
            "pending_diagrams",
            JsonSerializer.Serialize(entry),
            sourceTool, BlackboardEntryType.Task);
    }

    private static async Task<string> ReviewDiagramAsync(string xmlPath, string description, string actionLabel, string fixMsg)
    {
        try
        {
            // Cuts the page title to 60 characters plus "…", while the full description goes into
            // Context.
            var shortTitle = description.Length > 60 ? description[..60] + "…" : description;
            var reviewReq = new ReviewPageRequest
            {
                PageType = ReviewPageType.Drawio,
                FilePath = xmlPath,
                Title = "图表审核: " + shortTitle,
                Context = description
            };
            // Waits for the user to finish on the review page. Confirmed with an output path means
            // the export was written.
            var result = await AgentInteractionService.Instance.OpenReviewPageAsync(reviewReq);
            if (result.Confirmed && result.OutputPath != null)
                return $"✅ 图表已确认并导出{fixMsg}\n- 导出文件: `{result.OutputPath}` (可直接插入 Word)\n- drawio 源文件: `{xmlPath}`";
            return $"图表已{actionLabel}但未确认导出{fixMsg}\n- drawio 文件: `{xmlPath}`\n- 可稍后打开文件手动导出 PNG";
        }
        catch
        {
            // If the review page throws, the diagram is still reported as saved at its path.
            return $"图表已{actionLabel}并保存{fixMsg}\n- drawio 文件: `{xmlPath}`\n- 可打开文件手动导出 PNG/SVG";
        }
    }

    // ══════════════ review_pending_diagrams (batch review) ══════════════

    private static async Task<string> HandleReviewPendingDiagrams()
    {
        // Reads at most 100 queued entries. Entries that do not deserialize, or whose file no
        // longer exists, are dropped.
        var entriesRaw = BlackboardService.Instance.Read("pending_diagrams", 100);
        var entries = new List<PendingDiagramEntry>();
        foreach (var raw in entriesRaw)
        {
            try
            {
                var e = JsonSerializer.Deserialize<PendingDiagramEntry>(raw.Content);
                if (e != null && File.Exists(e.FilePath))
                    entries.Add(e);
            }
            catch { }
        }
        if (entries.Count == 0)
            return JsonSerializer.Serialize(new { success = true, message = "没有待审核的图表" });

        try
        {
            // The queue is cleared only after the batch page returns. If the page throws, the
            // entries stay queued for a later call.
            var batchResult = await AgentInteractionService.Instance.OpenBatchReviewPageAsync(entries);
            BlackboardService.Instance.Clear("pending_diagrams");

            var sb = new StringBuilder();
            sb.AppendLine($"## 📊 批量图表审核完成 ({entries.Count} 张)");
            for (var i = 0; i < entries.Count; i++)
            {
                // Results are matched to entries by position. A missing result is shown as not
                // confirmed.
                var r = i < batchResult.IndividualResults.Count ? batchResult.IndividualResults[i] : null;
                var icon = r?.Confirmed == true ? "✅" : "❌";
                var outputInfo = r?.Confirmed == true && r.OutputPath != null ? $" → `{r.OutputPath}`" : "";
                sb.AppendLine($"- {icon} **{entries[i].Title}**{outputInfo}");
            }
            return sb.ToString().TrimEnd();
        }
        catch
        {
            // The catch still reports success, with the count of collected diagrams, when the
            // batch page cannot be opened.
            return JsonSerializer.Serialize(new { success = true, message = $"已收集 {entries.Count} 张图表，审核页不可用", count = entries.Count });
        }
    }

    // ── Static helpers ──

    public static void SetCurrentXml(string path) => CurrentDiagramPath = path;

    /// <summary>
    /// Returns the full file text of the session's current diagram, or null when none is set or the
    /// file is gone.
    /// </summary>
    public static async Task<string?> GetCurrentXmlAsync()
    {
        var path = CurrentDiagramPath;
        return path != null && File.Exists(path) ? await File.ReadAllTextAsync(path) : null;
    }
}
