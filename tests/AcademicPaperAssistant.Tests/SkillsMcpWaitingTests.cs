/*
 * Tests the skill installer, SkillRegistry state handling and the program's own MCP server. The
 * constructor initialises SkillRegistry before every test. Tests then install skills from
 * temporary folders or ZIP files through the shared SkillInstallerService and uninstall them
 * again, mostly in finally, so the registry holds only built-in skills for the next test. Refused
 * installs are checked through SkillInstallerService.LastInstallError, which holds the reason for
 * the latest failure. The server test reaches McpServerService once with the program's HTTP MCP
 * client and once with a plain HttpClient, and shows how a generated McpAuth token gates requests.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.MCP;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Skill install and the program's own MCP server; they wait for SkillRegistry and ToolRegistry to build.</summary>
public class SkillsMcpWaitingTests
{
    public SkillsMcpWaitingTests()
    {
        // xUnit builds a new instance for each test, so the registry is initialised before every
        // test, and the built-in skill checks rely on that.
        SkillRegistry.Initialize();
    }

    /// <summary>
    /// Writes a minimal SKILL.md whose front matter sets name, display_name, description and
    /// version, followed by the instruction body; the folder is named after the skill.
    /// </summary>
    private static string WriteSkill(string root, string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
        File.WriteAllText(Path.Combine(dir, "SKILL.md"),
            $"---\nname: {name}\ndisplay_name: 读书笔记\ndescription: 整理读书笔记\nversion: 1.0.0\n---\n按章节整理要点。\n");
        return dir;
    }

    [Fact]
    public async Task SkillFolder_IsInstalledListedDisabledAndUninstalled_LikeTheSkillPageDoes()
    {
        var source = WriteSkill(Directory.CreateTempSubdirectory("ap-skill-").FullName, "reading-notes");

        // A local folder path is passed where a URL is accepted; the second argument stays null.
        var info = await SkillInstallerService.Instance.InstallFromUrlAsync(source, null);
        Assert.NotNull(info);
        // The listing must hold exactly one entry for the new skill: installed, enabled by default
        // and not built in.
        var status = Assert.Single(SkillRegistry.GetSkillStatuses(), s => s.Name == "reading-notes");
        Assert.Equal(SkillInstallState.Installed, status.InstallState);
        Assert.True(status.IsEnabled);
        Assert.False(status.IsBuiltIn);

        // The card's toggle: flip IsEnabled and save the state file; a reload from disk keeps it.
        var skill = SkillRegistry.FindAgentSkill("reading-notes")!;
        skill.IsEnabled = false;
        SkillRegistry.UpdateSkillState(skill);
        // Reloading from the install folder proves UpdateSkillState wrote the disabled flag to
        // disk, not only to the cached object.
        Assert.False(SkillRegistry.LoadAgentSkillFromDir(info!.InstallDir)!.IsEnabled);

        // Uninstalling removes the install folder as well as the listing entry.
        Assert.True(await SkillRegistry.UninstallSkillAsync("reading-notes"));
        Assert.False(Directory.Exists(info.InstallDir));
        Assert.DoesNotContain(SkillRegistry.GetSkillStatuses(), s => s.Name == "reading-notes");

        // Built-in skills ship under Assets/Skills, are listed, and cannot be uninstalled.
        Assert.Contains(SkillRegistry.GetSkillStatuses(), s => s.Name == "patent-disclosure" && s.IsBuiltIn);
        // The built-in patent-disclosure skill stays listed, and UninstallSkillAsync returns false
        // for it.
        Assert.False(await SkillRegistry.UninstallSkillAsync("patent-disclosure"));
    }

    [Fact]
    public async Task SkillAllowedTools_AreGranted_AndOnceDisabledTheSkillIsNotMatchedListedOrActivated()
    {
        var dir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory("ap-skill-").FullName, "lab-notebook")).FullName;
        // allowed-tools is a YAML flow sequence; the registry has to read it as two tool names, in
        // this order.
        File.WriteAllText(Path.Combine(dir, "SKILL.md"),
            "---\nname: lab-notebook\ndisplay_name: 实验记录\ndescription: 整理实验记录\nallowed-tools: [fs_read, recall_memory]\n---\n按日期整理。\n");
        Assert.NotNull(await SkillInstallerService.Instance.InstallFromUrlAsync(dir, null));
        // The message repeats the skill's name and display name so the matcher picks the skill
        // while it is enabled.
        const string message = "lab notebook lab notebook 实验记录";
        try
        {
            // Activation returns text headed 已激活技能 and records the skill's allowed tools in
            // LastActivatedAllowedTools.
            Assert.StartsWith("## 已激活技能", SkillRegistry.ActivateSkillAndApplyAllowlist("lab-notebook"));
            Assert.Equal(new[] { "fs_read", "recall_memory" }, SkillRegistry.LastActivatedAllowedTools);
            Assert.Contains(await SkillMatcher.MatchAsync(message), m => m.SkillName == "lab-notebook");

            // The skill page's 禁用: flip IsEnabled, save the state file and notify.
            var skill = SkillRegistry.FindAgentSkill("lab-notebook")!;
            skill.IsEnabled = false;
            SkillRegistry.UpdateSkillState(skill);
            SkillRegistry.NotifySkillsChanged();

            // Once disabled, the same message no longer matches, GetSkillList omits the skill and
            // activation answers with text starting 未找到.
            Assert.DoesNotContain(await SkillMatcher.MatchAsync(message), m => m.SkillName == "lab-notebook");
            Assert.DoesNotContain("lab-notebook", SkillRegistry.GetSkillList());
            Assert.StartsWith("未找到", SkillRegistry.ActivateSkillAndApplyAllowlist("lab-notebook"));
        }
        finally
        {
            await SkillRegistry.UninstallSkillAsync("lab-notebook");
        }
    }

    [Fact]
    public async Task SkillList_MarksADisabledSkillNotReady()
    {
        var source = WriteSkill(Directory.CreateTempSubdirectory("ap-skill-").FullName, "off-notes");
        Assert.NotNull(await SkillInstallerService.Instance.InstallFromUrlAsync(source, null));
        try
        {
            var skill = SkillRegistry.FindAgentSkill("off-notes")!;
            skill.IsEnabled = false;
            SkillRegistry.UpdateSkillState(skill);
            SkillRegistry.NotifySkillsChanged();
            // The agent's skill tool with name list shows a disabled skill by its display name
            // followed by the [○] marker.
            Assert.Contains("**读书笔记** [○]", await ChatAgentToolService.ExecuteAsync("skill", """{"name":"list"}"""));
        }
        finally { await SkillRegistry.UninstallSkillAsync("off-notes"); }
    }

    [Fact]
    public async Task SkillFolder_RefusedForItsManifest_SaysWhy()
    {
        var root = Directory.CreateTempSubdirectory("ap-skill-").FullName;
        var empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
        // A folder without SKILL.md returns null and leaves a reason naming the missing file.
        Assert.Null(await SkillInstallerService.Instance.IngestFromDirectoryAsync(empty));
        Assert.Contains("未找到 SKILL.md", SkillInstallerService.LastInstallError);

        var unnamed = Directory.CreateDirectory(Path.Combine(root, "unnamed")).FullName;
        File.WriteAllText(Path.Combine(unnamed, "SKILL.md"), "---\ndescription: 无名技能\n---\nx\n");
        // A manifest whose front matter lacks name is refused with a 缺少 name reason.
        Assert.Null(await SkillInstallerService.Instance.IngestFromDirectoryAsync(unnamed));
        Assert.Contains("缺少 name", SkillInstallerService.LastInstallError);
    }

    [Fact]
    public async Task SkillZip_WithAParentDirectoryEntry_IsRefusedBeforeExtraction()
    {
        var work = Directory.CreateTempSubdirectory("ap-zip-").FullName;
        var zipPath = Path.Combine(work, "evil.zip");
        // The archive holds a well-formed skill plus a ../ entry that would resolve outside any
        // extraction folder.
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("evil/SKILL.md").Open()))
                w.Write("---\nname: evil\nversion: 1.0.0\n---\nx\n");
            using (var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
                w.Write("outside");
        }

        // The whole install is refused for the parent-directory entry, even though the skill
        // itself is valid, and the error mentions the .. segment.
        Assert.Null(await SkillInstallerService.Instance.InstallFromUrlAsync(zipPath, null));
        Assert.Contains("..", SkillInstallerService.LastInstallError);
        Assert.Null(SkillRegistry.FindAgentSkill("evil"));
        // Nothing was registered, and no escaped.txt appeared in the temp root.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "escaped.txt")));
    }

    [Fact]
    public async Task SkillZip_WithoutSkillMd_SaysWhy()
    {
        var zipPath = Path.Combine(Directory.CreateTempSubdirectory("ap-zip-").FullName, "notes.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("notes/README.md").Open()))
            w.Write("# 不是技能\n");

        // A ZIP that carries only a README is refused with a reason naming the missing SKILL.md.
        Assert.Null(await SkillInstallerService.Instance.InstallFromUrlAsync(zipPath, null));
        Assert.Contains("ZIP 中未找到 SKILL.md", SkillInstallerService.LastInstallError);
    }

    [Fact]
    public async Task McpServer_AnswersMcpClients_AndRefusesCallsWithoutTheToken()
    {
        var server = McpServerService.Instance;
        // With the token cleared, the HTTP client below connects without an Authorization header.
        McpAuth.Clear();
        await server.StartServiceAsync();
        try
        {
            // An outside MCP client over streamable HTTP (the program's own client and HttpTransport).
            using (var client = new ExternalMcpClient("self", McpTransportType.Http, server.ServerUrl + "/mcp"))
            {
                // Start succeeds over streamable HTTP, and discovery lists mcp_service_list among
                // the server's tools.
                Assert.True(await client.StartAsync());
                Assert.Contains(client.DiscoveredTools, t => t.Name == "mcp_service_list");
                var listed = await client.CallToolAsync("mcp_service_list", new Dictionary<string, object>());
                Assert.Contains("MCP", listed);
            }

            // Once a token is generated, the same kind of tools/list request the client just made
            // is refused with 401 when it carries no Authorization header.
            var token = McpAuth.Generate();
            using var http = new HttpClient();
            var body = """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""";
            var refused = await http.PostAsync(server.ServerUrl + "/mcp", new StringContent(body, Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);

            // The /call endpoint takes a tool name and parameters; with the bearer token it
            // returns 200 and a JSON body whose Success property is true.
            var call = new HttpRequestMessage(HttpMethod.Post, server.ServerUrl + "/call")
            {
                Content = new StringContent("""{"tool":"mcp_service_list","parameters":{}}""", Encoding.UTF8, "application/json")
            };
            call.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var answered = await http.SendAsync(call);
            Assert.Equal(HttpStatusCode.OK, answered.StatusCode);
            using var doc = JsonDocument.Parse(await answered.Content.ReadAsStringAsync());
            Assert.True(doc.RootElement.GetProperty("Success").GetBoolean());
        }
        finally
        {
            // The token is cleared before stopping, so later tests start the server without one.
            McpAuth.Clear();
            await server.StopServiceAsync();
        }
        // Status reads Stopped once StopServiceAsync has completed.
        Assert.Equal(ServerStatus.Stopped, server.Status);
    }
}
