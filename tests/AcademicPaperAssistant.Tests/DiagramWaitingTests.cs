using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>The diagram tools and services as the agent and the diagram page call them.</summary>
public class DiagramWaitingTests : IClassFixture<AiServerFixture>
{
    private static readonly string RepoRoot = FindRepoRoot();
    private readonly AiServerFixture _server;

    public DiagramWaitingTests(AiServerFixture server)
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

    private OpenAiProvider StandIn() => new(new ProviderConfig
    {
        Id = "diagram-custom", DisplayName = "本机服务", BaseUrl = _server.Open.BaseUrl,
        SelectedModel = AiServerFixture.Model, Protocol = ApiProtocolType.OpenAiChat, MaxContextTokens = 8192,
    });

    private static Dictionary<string, JsonElement> Args(params (string Key, object Value)[] pairs)
        => pairs.ToDictionary(p => p.Key, p => JsonSerializer.SerializeToElement(p.Value));

    private static string ReportedPath(string reply)
        => Regex.Match(reply, @"drawio 文件: `([^`]+)`").Groups[1].Value;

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

        var reply = await new DrawIOAgentTools().ExecuteAsync("display_diagram",
            Args(("description", description), ("defer_review", "true")), StandIn());

        Assert.Contains("自动修复了", reply);
        var path = ReportedPath(reply);
        Assert.Equal(WorkspaceService.GetEffectiveDir(), Path.GetDirectoryName(path));
        Assert.EndsWith(Path.Combine(WorkspaceService.GetWorkspaceDir(), "图表项目"), Path.GetDirectoryName(path));
        var doc = XDocument.Load(path);
        Assert.Equal("mxfile", doc.Root!.Name.LocalName);
        var ids = doc.Descendants("mxCell").Select(c => c.Attribute("id")!.Value).ToList();
        Assert.Equal(new[] { "0", "1", "2", "3" }, ids);
        Assert.Contains(doc.Descendants("mxCell"), c => c.Attribute("value")?.Value == "账号 < 20 位");
        Assert.Contains(Services.Agent.BlackboardService.Instance.Read("pending_diagrams", 100), e => e.Content.Contains(Path.GetFileName(path)));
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
            var current = prompt.Split("CURRENT DIAGRAM XML:\n")[1].Split("\n\nEDIT INSTRUCTION:")[0];
            var cells = XElement.Parse("<r>" + current + "</r>").Elements().ToList();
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
        var file = Path.Combine(WorkspaceService.GetEffectiveDir(), "流程.drawio");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var original = DrawIOAgentToolsWrap(
            "<mxCell id=\"2\" value=\"提交\" style=\"rounded=1;\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"40\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>" +
            "<mxCell id=\"3\" value=\"审核\" style=\"rounded=1;\" vertex=\"1\" parent=\"1\"><mxGeometry x=\"240\" y=\"40\" width=\"120\" height=\"60\" as=\"geometry\"/></mxCell>");
        File.WriteAllText(file, original);

        var reply = await new DrawIOAgentTools().ExecuteAsync("edit_diagram",
            Args(("instruction", "把审核节点改为绿色"), ("file_path", file), ("defer_review", "true")), new RecolouringProvider());

        Assert.Contains("mxCell: 2 → 2", reply);
        Assert.Contains("改动的 cell: 3", reply);
        Assert.Contains("版本快照: v001", reply);
        Assert.Equal(file, ReportedPath(reply));
        var cells = XDocument.Load(file).Descendants("mxCell").ToDictionary(c => c.Attribute("id")!.Value);
        Assert.Contains("#D5E8D4", cells["3"].Attribute("style")!.Value);
        Assert.Equal("rounded=1;", cells["2"].Attribute("style")!.Value);
        var versions = FileVersionStore.ListVersions(file);
        Assert.Contains("v001", versions);
        Assert.Contains("edit_diagram", versions);
        Services.Agent.BlackboardService.Instance.Clear("pending_diagrams");
    }

    private static string DrawIOAgentToolsWrap(string cells)
        => "<mxfile><diagram name=\"Page-1\" id=\"page-1\"><mxGraphModel><root><mxCell id=\"0\"/><mxCell id=\"1\" parent=\"0\"/>" +
           cells + "</root></mxGraphModel></diagram></mxfile>";

    [Fact]
    public async Task ChartFromData_IsDrawnByChartMcpStandIn()
    {
        Environment.SetEnvironmentVariable("AP_CHART_MCP_CMD",
            $"/usr/bin/python3 \"{Path.Combine(RepoRoot, "stubs", "chart-mcp", "server.py")}\"");
        var png = Path.Combine(Directory.CreateTempSubdirectory("ap-chart-").FullName, "bar.png");

        var reply = await new DrawIOAgentTools().ExecuteAsync("diagram", Args(
            ("engine", "chart"), ("chart_type", "bar"), ("data", """{"x":["A","B","C"],"y":[3,7,5]}"""),
            ("title", "三组"), ("output_path", png)), StandIn());

        Assert.Contains("引擎：chart/figrecipe", reply);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png)[..4]);
    }

    [Fact]
    public async Task DiagramGeneration_ReturnsMermaidCodeForFlowchart_ToTheToolAndToTheDiagramPage()
    {
        AiProviderFactory.Register(StandIn(), asDefault: true);
        // The stand-in repeats the request, so the request carries the flowchart it should answer with.
        var request = "用户登录流程：\n```mermaid\nflowchart TD\n  A[打开登录页] --> B{密码正确?}\n  B -->|是| C[进入首页]\n  B -->|否| A\n```";

        // As FeatureServiceExecutor calls it for the diagram_generation tool.
        var result = await new DiagramGenerationService().ExecuteAsync(new object[]
        {
            new Dictionary<string, object> { ["description"] = request, ["type"] = "flowchart" }
        });
        Assert.True(result.Success, result.Message);
        Assert.Contains("```mermaid\nflowchart TD", result.Message);
        var data = JsonSerializer.SerializeToElement(result.Data);
        Assert.StartsWith("flowchart TD", data.GetProperty("mermaidCode").GetString());
        Assert.EndsWith("B -->|否| A", data.GetProperty("mermaidCode").GetString());

        // As the diagram page asks for a flowchart in a conversation.
        var chart = await new ChartGenerationService().GenerateFromConversationAsync(new ConversationRequest
        {
            History = new() { new ChatTurn { Role = "user", Content = request } },
            ForcedChartType = "diagram"
        });
        Assert.True(chart.Success);
        Assert.Equal("mermaid", chart.ChartType);
        Assert.StartsWith("flowchart TD", chart.XmlContent);

        // A reply with no Mermaid in it is a failure, not a diagram.
        var none = await new DiagramGenerationService().ExecuteAsync("画一个简单的流程图", "flowchart");
        Assert.False(none.Success);
        Assert.Contains("Mermaid", none.Message);
    }
}
