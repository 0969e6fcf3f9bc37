/*
 * Exercises the diagram pipeline from two sides. DiagramTests calls the draw.io XML fixer, the
 * link encoder and the matplotlib renderer directly. DiagramToolTests drives the agent tools by
 * name through ChatAgentToolService, using an OpenAiProvider aimed at the AiServerFixture server
 * or small in-file IAiProvider classes that script the reply. The tool tests share process-wide
 * state: SessionContext.Current picks the project folder, BlackboardService holds deferred review
 * entries, and AiProviderFactory and ToolRegistry are set before the Mermaid path runs.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Diagrams and charts: the draw.io XML fixer and the matplotlib fallback renderer.</summary>
public class DiagramTests
{
    public DiagramTests() => UseSystemPythonAsEmbedded();

    /// <summary>
    /// The program runs Python from its own environment (data/python, a venv of the system python3 off Windows).
    /// Debian's python3-matplotlib lives in the system interpreter (.ci/run installs it), so the tests link it there.
    /// </summary>
    internal static void UseSystemPythonAsEmbedded()
    {
        var exe = PythonEnvironment.EmbeddedPythonExe;
        // Leaves an existing embedded interpreter alone, and does nothing on machines without
        // /usr/bin/python3.
        if (File.Exists(exe) || !File.Exists("/usr/bin/python3")) return;
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // An IOException is ignored and the existing file serves, for example when the other test
        // class's constructor created the link after the check above.
        try { File.CreateSymbolicLink(exe, "/usr/bin/python3"); } catch (IOException) { }
    }

    /// <summary>
    /// Wraps the fragment in a throwaway root because a run of sibling mxCell elements is not one
    /// XML document. Only top-level cells are returned, so a cell still nested inside another would
    /// not be counted.
    /// </summary>
    private static List<XElement> Cells(string xml) => XElement.Parse("<root>" + xml + "</root>").Elements().ToList();

    [Fact]
    public void XmlFixer_RepairsDuplicateIdNestedCellAndUnescapedLessThan_ReportingEachFix()
    {
        // As an AI answers despite the prompt: prose, a fence, a comment, a nested cell, a reused id and a raw "<".
        var raw = """
            下面是图：
            ```xml
            <!-- shapes -->
            <mxCell id="2" value="输入 x<10" style="rounded=1;" vertex="1" parent="1">
              <mxGeometry x="40" y="40" width="120" height="60" as="geometry"/>
              <mxCell id="5" value="子步骤" vertex="1">
                <mxGeometry x="10" y="10" width="60" height="30" as="geometry"/>
              </mxCell>
            </mxCell>
            <mxCell id="2" value="输出" vertex="1" parent="1"><mxGeometry x="240" y="40" width="120" height="60" as="geometry"/></mxCell>
            <mxCell id="3" edge="1" parent="1" source="2" target="9"><mxGeometry relative="1" as="geometry"/></mxCell>
            ```
            """;

        // The tuple holds whether the input was already valid, an error text, the repaired cells
        // as a fragment without wrappers or root cells, and one note per repair.
        var (isValid, error, fixedXml, fixes) = DrawIOXmlFixer.ValidateAndFix(raw);

        // isValid describes the input, not the result: any repair makes it false even though
        // fixedXml is usable.
        Assert.False(isValid);
        Assert.NotNull(error);
        Assert.NotNull(fixedXml);
        var cells = Cells(fixedXml!);
        // There are four cells: the first id 2, the lifted nested cell 5, the second id 2 under a
        // new id, and the edge 3.
        Assert.Equal(4, cells.Count);
        Assert.All(cells, c => Assert.Empty(c.Elements("mxCell")));
        var ids = cells.Select(c => c.Attribute("id")!.Value).ToList();
        // Ids end up unique and none falls to 0 or 1, which are left for the root cells the
        // wrapper adds.
        Assert.Equal(ids.Count, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(int.Parse(id) >= 2));
        // The attribute reads back with a literal less-than sign while the serialized text carries
        // the entity, so the raw character was escaped rather than stripped.
        Assert.Equal("输入 x<10", cells[0].Attribute("value")!.Value);
        Assert.Contains("&lt;", fixedXml);
        // The nested cell becomes a sibling inside its container; the dangling edge end is dropped.
        Assert.Equal("2", cells.Single(c => c.Attribute("id")!.Value == "5").Attribute("parent")!.Value);
        // Target 9 names no cell, so that attribute is removed while the edge itself is kept.
        Assert.Null(cells.Single(c => c.Attribute("edge") != null).Attribute("target"));

        // The fix notes are in Chinese. Each assertion matches the keyword for one repair: code
        // fence, comment, surrounding prose, escaping, the nested cell 5, the duplicate id 2 and
        // the dropped target.
        Assert.Contains(fixes, f => f.Contains("代码块"));
        Assert.Contains(fixes, f => f.Contains("注释"));
        Assert.Contains(fixes, f => f.Contains("说明文字"));
        Assert.Contains(fixes, f => f.Contains("转义"));
        Assert.Contains(fixes, f => f.Contains("嵌套") && f.Contains("5"));
        Assert.Contains(fixes, f => f.Contains("重复") && f.Contains("2"));
        Assert.Contains(fixes, f => f.Contains("target"));
    }

    [Fact]
    public void XmlFixer_KeepsValidCells_StripsWrappersAndRootCells_AndRejectsTextWithoutCells()
    {
        var valid = """<mxCell id="2" value="A" vertex="1" parent="1"><mxGeometry x="0" y="0" width="80" height="40" as="geometry"/></mxCell>""";
        var ok = DrawIOXmlFixer.ValidateAndFix(valid);
        Assert.True(ok.isValid);
        Assert.Null(ok.error);
        // Input that is already valid comes back unchanged, character for character.
        Assert.Equal(valid, ok.fixedXml);
        Assert.Empty(ok.fixes);

        // A whole file handed back: wrappers and the 0/1 skeleton go, since WrapWithMxFile adds them again.
        var wrapped = "<mxfile><diagram name=\"p\"><mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" + valid +
                      "</root></mxGraphModel></diagram></mxfile>";
        var unwrapped = DrawIOXmlFixer.ValidateAndFix(wrapped);
        // Only cell 2 is left once the mxfile, diagram, mxGraphModel and root wrappers and cells 0
        // and 1 are removed.
        Assert.Equal("2", Assert.Single(Cells(unwrapped.fixedXml!)).Attribute("id")!.Value);
        Assert.Contains(unwrapped.fixes, f => f.Contains("mxfile"));
        // There is one root-node note for each removed cell, 0 and 1.
        Assert.Equal(2, unwrapped.fixes.Count(f => f.Contains("根节点")));

        var none = DrawIOXmlFixer.ValidateAndFix("抱歉，我无法生成这个图。");
        Assert.False(none.isValid);
        Assert.NotNull(none.error);
        // With no mxCell to salvage there is no fixed XML at all, so callers must check for null
        // before wrapping.
        Assert.Null(none.fixedXml);
    }

    [Fact]
    public void DrawioLink_IsPlainBase64OfTheRawDeflatedUriEncodedXml_AsDrawioReadsIt()
    {
        // The review window opens app.diagrams.net with #R and this text, which draw.io decodes with atob, inflates and URI-decodes.
        var xml = "<mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" + string.Concat(Enumerable.Range(2, 4).Select(i =>
            $"<mxCell id=\"{i}\" value=\"精度 9{i}%\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"{i * 90}\" y=\"40\" width=\"80\" height=\"40\" as=\"geometry\"/></mxCell>")) + "</root></mxGraphModel>";
        // The assertions below undo the encoding in reverse order: base64, then raw inflate, then
        // URI unescaping.
        var encoded = DrawIOTools.EncodeDrawioXml(xml);
        // Only the standard base64 alphabet and padding may appear, with no URL-safe characters or
        // percent escapes.
        Assert.Matches("^[A-Za-z0-9+/]+=*$", encoded);
        // DeflateStream reads raw deflate with no zlib header, so the encoder's output must be in
        // that form for this to inflate.
        using var inflated = new System.IO.Compression.DeflateStream(new MemoryStream(Convert.FromBase64String(encoded)), System.IO.Compression.CompressionMode.Decompress);
        var text = new StreamReader(inflated).ReadToEnd();
        Assert.DoesNotMatch("%(?![0-9A-F]{2})", text); // a bare % makes decodeURIComponent throw "URI malformed"
        // Every value holds a percent sign, for example 精度 92% for i = 2. The round trip passes
        // only if that sign was escaped as %25 before deflating.
        Assert.Equal(xml, Uri.UnescapeDataString(text));
    }

    [Fact]
    public async Task MatplotlibFallback_DrawsBarChartOfThreePointsToPng_AndReportsPythonErrors()
    {
        var dir = Directory.CreateTempSubdirectory("ap-chart-").FullName;
        var png = Path.Combine(dir, "bar.png");
        // The spec DrawIOAgentTools.BuildFigrecipeSpec builds for chart_type=bar and data {"x":[..],"y":[..]}.
        var spec = JsonSerializer.Serialize(new
        {
            figure = new { width_mm = 140, height_mm = 90 },
            plots = new[] { new { type = "bar", x = new[] { "A组", "B组", "C组" }, y = new[] { 12, 30, 21 } } },
            title = "三组对比", xlabel = "组别", ylabel = "数值"
        });

        var ok = await MatplotlibFallbackRenderer.RenderAsync(spec, png, 100, CancellationToken.None);

        Assert.True(ok.Success, ok.ErrorMessage);
        var bytes = File.ReadAllBytes(png);
        // The first four bytes must be the PNG signature, so an empty file or a text file fails
        // here.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, bytes[..4]);

        // An unsupported plot type gives a failed result whose message names the type, and no
        // output file is written.
        var bad = await MatplotlibFallbackRenderer.RenderAsync(
            """{"plots":[{"type":"sankey","y":[1,2]}]}""", Path.Combine(dir, "bad.png"), 100, CancellationToken.None);
        Assert.False(bad.Success);
        Assert.Contains("sankey", bad.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(dir, "bad.png")));
    }
}

/// <summary>The diagram tools and services as the agent and the diagram page call them.</summary>
public class DiagramToolTests : IClassFixture<AiServerFixture>
{
    /// <summary>
    /// Found once per process by walking up from the test binary folder until an ancestor holds
    /// stubs/chart-mcp, so that folder must exist somewhere above the build output.
    /// </summary>
    private static readonly string RepoRoot = FindRepoRoot();
    private readonly AiServerFixture _server;

    public DiagramToolTests(AiServerFixture server)
    {
        _server = server;
        DiagramTests.UseSystemPythonAsEmbedded();
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "chart-mcp")))
            dir = dir.Parent;
        return dir!.FullName;
    }

    /// <summary>
    /// Returns a fresh OpenAiProvider aimed at the fixture's server on each call. That server
    /// answers with the user's text, so tests put the answer they want inside the request.
    /// </summary>
    private OpenAiProvider StandIn() => new(new ProviderConfig
    {
        Id = "diagram-custom", DisplayName = "本机服务", BaseUrl = _server.Open.BaseUrl,
        SelectedModel = AiServerFixture.Model, Protocol = ApiProtocolType.OpenAiChat, MaxContextTokens = 8192,
    });

    /// <summary>As the agent loop calls a tool: ChatAgentToolService.ExecuteAsync(name, arguments JSON, provider).</summary>
    private static Task<string> Run(string tool, IAiProvider provider, params (string Key, object Value)[] pairs)
        => Services.Agent.ChatAgentToolService.ExecuteAsync(tool, JsonSerializer.Serialize(pairs.ToDictionary(p => p.Key, p => p.Value)), provider);

    /// <summary>
    /// Reads the saved path from the backticks after the drawio-file label. It returns an empty
    /// string when the reply has none, so File.Exists on the result is then false.
    /// </summary>
    private static string ReportedPath(string reply)
        => Regex.Match(reply, @"drawio 文件: `([^`]+)`").Groups[1].Value;

    /// <summary>
    /// Sets the session whose project folder WorkspaceService.GetEffectiveDir resolves, so saved
    /// files land in a workspace folder named after the project.
    /// </summary>
    private static void EnterProject(string session, string project)
        => SessionContext.Current = new SessionScope { SessionId = session, ActiveProjectName = project };

    [Fact]
    public async Task DisplayDiagram_ThroughStandIn_IsFixedIntoValidMxfileSavedInProjectFolder()
    {
        EnterProject("diagram-draw", "图表项目");
        // The stand-in answers with the user's words around the cells, like a model that explains itself.
        var description = "画一个登录流程图：" +
            "<mxCell id=\"2\" value=\"账号 &lt; 20 位\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"40\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>" +
            "<mxCell id=\"2\" value=\"校验\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"240\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>";

        // The description puts prose before two cells that share id 2, so the tool has to repair
        // it before saving.
        var reply = await Run("display_diagram", StandIn(), ("description", description), ("defer_review", "true"));

        Assert.Contains("自动修复了", reply);
        var path = ReportedPath(reply);
        Assert.Equal(WorkspaceService.GetEffectiveDir(), Path.GetDirectoryName(path));
        Assert.EndsWith(Path.Combine(WorkspaceService.GetWorkspaceDir(), "图表项目"), Path.GetDirectoryName(path));
        var doc = XDocument.Load(path);
        Assert.Equal("mxfile", doc.Root!.Name.LocalName);
        var ids = doc.Descendants("mxCell").Select(c => c.Attribute("id")!.Value).ToList();
        // Cells 0 and 1 come from the mxfile wrapper, and the second id 2 was renumbered to 3.
        Assert.Equal(new[] { "0", "1", "2", "3" }, ids);
        // The &lt; entity written in the description reads back as a plain less-than sign in the
        // saved value.
        Assert.Contains(doc.Descendants("mxCell"), c => c.Attribute("value")?.Value == "账号 < 20 位");
        // Deferred for the batch review.
        Assert.Contains(Services.Agent.BlackboardService.Instance.Read("pending_diagrams", 100),
            e => JsonSerializer.Deserialize<Services.Agent.Interaction.PendingDiagramEntry>(e.Content)!.FilePath == path);
        // The blackboard is a process-wide singleton, so the queued entry is removed for later
        // tests.
        Services.Agent.BlackboardService.Instance.Clear("pending_diagrams");
    }

    /// <summary>An AI that recolours the cell the instruction names, keeping the rest as given.</summary>
    private sealed class RecolouringProvider : IAiProvider
    {
        public string Name => "recolour";
        public IReadOnlyList<string> SupportedModels => new[] { "m" };
        public bool SupportVision => false;
        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            var prompt = request.Messages.Last().Content;
            // Only the last message is read, and the current cells are cut out between the CURRENT
            // DIAGRAM XML and EDIT INSTRUCTION markers. If the edit prompt changes that layout,
            // Split yields fewer parts and the index throws.
            var current = prompt.Split("CURRENT DIAGRAM XML:\n")[1].Split("\n\nEDIT INSTRUCTION:")[0];
            var cells = XElement.Parse("<r>" + current + "</r>").Elements().ToList();
            // Single requires exactly one cell valued 审核. Only that cell's style changes, and
            // every other cell is echoed back as parsed.
            cells.Single(c => c.Attribute("value")?.Value == "审核").SetAttributeValue("style", "rounded=1;fillColor=#D5E8D4;");
            return Task.FromResult(new AiResponse { Success = true, Content = string.Join("\n", cells) });
        }
        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            var r = await SendAsync(request, ct);
            onChunk(r.Content);
            return r;
        }
    }

    [Fact]
    public async Task EditDiagram_ChangesOneCell_AndKeepsAVersionSnapshot()
    {
        EnterProject("diagram-edit", "编辑项目");
        // The file sits in the effective directory of the project just entered, so the edit and
        // the version store both work inside that project.
        var file = Path.Combine(WorkspaceService.GetEffectiveDir(), "流程.drawio");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var original = DrawIOAgentToolsWrap(
            "<mxCell id=\"2\" value=\"提交\" style=\"rounded=1;\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"40\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>" +
            "<mxCell id=\"3\" value=\"审核\" style=\"rounded=1;\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"240\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>");
        File.WriteAllText(file, original);

        var reply = await Run("edit_diagram", new RecolouringProvider(),
            ("instruction", "把审核节点改为绿色"), ("file_path", file), ("defer_review", "true"));

        // There are two content cells before and after the edit, cell 3 is the only one changed,
        // and the first snapshot is numbered v001.
        Assert.Contains("mxCell: 2 → 2", reply);
        Assert.Contains("改动的 cell: 3", reply);
        Assert.Contains("版本快照: v001", reply);
        Assert.Equal(file, ReportedPath(reply));
        var cells = XDocument.Load(file).Descendants("mxCell").ToDictionary(c => c.Attribute("id")!.Value);
        Assert.Contains("#D5E8D4", cells["3"].Attribute("style")!.Value);
        // Cell 2's style is exactly what the file held, so untouched cells are not rewritten.
        Assert.Equal("rounded=1;", cells["2"].Attribute("style")!.Value);
        // The version listing names both the snapshot and the tool that made it.
        var versions = FileVersionStore.ListVersions(file);
        Assert.Contains("v001", versions);
        Assert.Contains("edit_diagram", versions);
        Services.Agent.BlackboardService.Instance.Clear("pending_diagrams");
    }

    /// <summary>
    /// Builds a complete mxfile around the given cells, including the 0 and 1 root cells, as a
    /// saved diagram file holds them.
    /// </summary>
    private static string DrawIOAgentToolsWrap(string cells)
        => "<mxfile><diagram name=\"Page-1\" id=\"page-1\"><mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" +
           cells + "</root></mxGraphModel></diagram></mxfile>";

    [Fact]
    public async Task ChartFromData_IsDrawnByChartMcpStandIn()
    {
        // Points the chart engine at the Python server under stubs/chart-mcp. The variable is set
        // for the whole process and stays set after the test.
        Environment.SetEnvironmentVariable("AP_CHART_MCP_CMD",
            $"/usr/bin/python3 \"{Path.Combine(RepoRoot, "stubs", "chart-mcp", "server.py")}\"");
        var png = Path.Combine(Directory.CreateTempSubdirectory("ap-chart-").FullName, "bar.png");

        var reply = await Run("diagram", StandIn(),
            ("engine", "chart"), ("chart_type", "bar"), ("data", """{"x":["A","B","C"],"y":[3,7,5]}"""),
            ("title", "三组"), ("output_path", png));

        Assert.Contains("引擎：chart/figrecipe", reply);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);

        // The raw plt_* tools the chat offers once chart-mcp runs; a relative output path lands in the project.
        EnterProject("diagram-plot", "绘图项目");
        Assert.Contains("plt_plt_bar", new PlotTools().HandledTools);
        var raw = await Run("plt_plt_bar", StandIn(), ("x", new[] { "A", "B", "C" }), ("y", new[] { 3, 7, 5 }),
            ("output_path", "figs/raw.png"));
        // A relative output_path is resolved against the project's effective directory, and the
        // figs subfolder is created for it.
        var rawPng = Path.Combine(WorkspaceService.GetEffectiveDir(), "figs", "raw.png");
        Assert.True(File.Exists(rawPng), raw);
        Assert.EndsWith("绘图项目", WorkspaceService.GetEffectiveDir());
    }

    /// <summary>An AI that answers with one cell and keeps the prompt it was given.</summary>
    private sealed class RecordingProvider : IAiProvider
    {
        public string? LastPrompt;
        public string Name => "record";
        public IReadOnlyList<string> SupportedModels => new[] { "m" };
        public bool SupportVision => false;
        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            LastPrompt = request.Messages.Last().Content;
            return Task.FromResult(new AiResponse { Success = true, Content =
                "<mxCell id=\"2\" value=\"检索\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"40\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>" });
        }
        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            var r = await SendAsync(request, ct);
            onChunk(r.Content);
            return r;
        }
    }

    [Fact]
    public async Task DiagramTool_TakesTemplatesAndShapeLibrariesFromShippedAssets()
    {
        EnterProject("diagram-template", "模板项目");
        var ai = new RecordingProvider();
        var reply = await Run("diagram", ai,
            ("action", "create"), ("template", "prisma"), ("description", "系统综述筛选"), ("defer_review", "true"));
        // The prisma template appends its structure reference after the user's description,
        // separated by a blank line.
        Assert.Contains("系统综述筛选\n\n结构参考：PRISMA", ai.LastPrompt);
        Assert.True(File.Exists(ReportedPath(reply)), reply);
        Services.Agent.BlackboardService.Instance.Clear("pending_diagrams");

        // An unknown template name returns a prefixed error code instead of throwing.
        var missing = await Run("diagram", ai, ("template", "nope"), ("description", "x"));
        Assert.StartsWith("[DIAGRAM_TEMPLATE_NOT_FOUND]", missing);

        var shapes = await Run("diagram", ai, ("action", "shapes"), ("library", "kubernetes"));
        Assert.Contains("shape=mxgraph.kubernetes.icon", shapes);
        var unknown = await Run("get_shape_library", ai, ("library", "nosuchlib"));
        Assert.Contains("not found", unknown);
    }

    [Fact]
    public async Task DiagramGeneration_ReturnsMermaidCodeForFlowchart_ToTheToolAndToTheDiagramPage()
    {
        // Registered as the default so the services below, which are built without a provider,
        // reach the fixture's server.
        AiProviderFactory.Register(StandIn(), asDefault: true);
        // The stand-in repeats the request, so the request carries the flowchart it should answer with.
        var request = "用户登录流程：\n```mermaid\nflowchart TD\n  A[打开登录页] --> B{密码正确?}\n  B -->|是| C[进入首页]\n  B -->|否| A\n```";

        // The agent's diagram tool with engine=mermaid goes through the diagram_generation tool the start registers.
        Services.MCP.Tools.ToolRegistry.Initialize();
        // The echoed request carries the fenced flowchart, and the tool returns it inside its own
        // mermaid fence.
        var reply = await Run("diagram", StandIn(), ("engine", "mermaid"), ("type", "flowchart"), ("description", request));
        Assert.Contains("```mermaid\nflowchart TD\n  A[打开登录页] --> B{密码正确?}", reply);
        Assert.Contains("B -->|否| A\n```", reply);

        // As the diagram page asks for a flowchart in a conversation.
        var chart = await new ChartGenerationService().GenerateFromConversationAsync(new ConversationRequest
        {
            History = new() { new ChatTurn { Role = "user", Content = request } },
            ForcedChartType = "diagram"
        });
        // The page receives the Mermaid source without its fence, with chart type mermaid, in the
        // XmlContent field.
        Assert.True(chart.Success);
        Assert.Equal("mermaid", chart.ChartType);
        Assert.StartsWith("flowchart TD", chart.XmlContent);

        // A reply with no Mermaid in it is a failure, not a diagram.
        var none = await new DiagramGenerationService().ExecuteAsync("画一个简单的流程图", "flowchart");
        Assert.False(none.Success);
        Assert.Contains("Mermaid", none.Message);
    }
}
