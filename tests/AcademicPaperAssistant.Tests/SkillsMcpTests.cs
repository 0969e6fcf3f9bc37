/*
 * Tests the credential vault and the external MCP server manager, using Python scripts under the
 * repository's stubs folder. ExternalMcpManager.Instance is shared across the process, and so is
 * the AP_CHART_MCP_CMD variable. Each test that starts a server therefore deactivates it in a
 * finally block, so that later tests find nothing left running. Two file tests put malformed JSON
 * into the shared data directory and check that the saving code leaves it byte for byte unchanged.
 * The last test starts a client directly and checks that a plain line on stdout before the
 * protocol replies does not stop startup.
 */
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Credential vault, and the external MCP manager driving the stdio stand-ins in stubs/.</summary>
public class SkillsMcpTests
{
    private static readonly string RepoRoot = FindRepoRoot();

    /// <summary>
    /// Walks up from the test output directory until an ancestor contains stubs/chart-mcp. If no
    /// ancestor has it, dir ends as null and reading FullName throws.
    /// </summary>
    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "chart-mcp")))
            dir = dir.Parent;
        return dir!.FullName;
    }

    /// <summary>Debian's python3-matplotlib lives in the system interpreter (.ci/run installs it).</summary>
    private static string SystemPython => File.Exists("/usr/bin/python3") ? "/usr/bin/python3" : "python3";

    [Fact]
    public void Vault_HidesPasswordsWhileLocked_AndRevealsThemOnlyWithTheMasterPassword()
    {
        // Every test in the run shares one data directory, so the vault file is deleted first; the
        // service then starts with no master password.
        File.Delete(DataDirConfig.GetPath("credential_vault.json"));
        var page = new CredentialService();
        Assert.False(page.HasMasterPassword());
        Assert.Throws<ArgumentException>(() => page.SetMasterPassword("12345"));

        // Setting the password also unlocks this instance, which is what lets the Add below
        // succeed.
        page.SetMasterPassword("master-pw");
        Assert.True(page.IsUnlocked);
        page.Add(new CredentialEntry { Name = "知网", Account = "alice", Password = "p@ss 中文", Category = "数据库" });

        // A fresh service (the agent's list tool, the reveal dialog) sees names and accounts but no password.
        var locked = new CredentialService();
        // GetAll takes a filter string. On this locked instance it returns the entry added above,
        // with its account but an empty Password.
        var listed = Assert.Single(locked.GetAll("知网"));
        Assert.Equal("alice", listed.Account);
        Assert.Equal("", listed.Password);
        Assert.Throws<InvalidOperationException>(() => locked.Add(new CredentialEntry { Name = "x", Account = "y", Password = "z" }));

        // A wrong password returns false and leaves the instance locked. The right one unlocks the
        // same instance, and a password with spaces and non-ASCII characters then comes back
        // intact.
        Assert.False(locked.Unlock("wrong-pw"));
        Assert.False(locked.IsUnlocked);
        Assert.True(locked.Unlock("master-pw"));
        Assert.Equal("p@ss 中文", locked.GetAll().Single().Password);

        // The agent's store tool writes without the master password; only an unlock reads it back.
        var agent = new CredentialService();
        // UnlockForAgent allows writes, but GetAll on this instance still returns empty passwords.
        agent.UnlockForAgent();
        agent.Add(new CredentialEntry { Name = "万方", Account = "bob", Password = "typed-in-dialog" });
        Assert.All(agent.GetAll(), c => Assert.Equal("", c.Password));
        // The instance unlocked with the master password reads the agent's entry back, so separate
        // service instances share the stored data.
        Assert.Equal("typed-in-dialog", locked.GetAll("万方").Single().Password);

        var wanfang = locked.GetAll("万方").Single();
        // Delete by Id works from the agent instance. Lock then hides passwords again on the
        // instance that was unlocked.
        Assert.True(agent.Delete(wanfang.Id));
        locked.Lock();
        Assert.Equal("", Assert.Single(locked.GetAll()).Password);
    }

    [Fact]
    public async Task ChartMcpStandIn_StartsOnDemand_ListsItsTools_AndDrawsThroughCallToolAsync()
    {
        // The path is quoted so that a repository root containing spaces still counts as one
        // argument.
        Environment.SetEnvironmentVariable("AP_CHART_MCP_CMD",
            $"{SystemPython} \"{Path.Combine(RepoRoot, "stubs", "chart-mcp", "server.py")}\"");
        // The manager is a process-wide singleton, so a server started here keeps running until
        // the finally block deactivates it.
        var manager = ExternalMcpManager.Instance;
        // A fresh temp folder per run keeps an output file from an earlier run from passing the
        // size check.
        var output = Path.Combine(Directory.CreateTempSubdirectory("ap-chart-").FullName, "fig.png");
        try
        {
            // ChartGenerationService calls plt_plt_plot without activating chart-mcp first.
            var spec = JsonSerializer.Deserialize<object>("""
                {"figure":{"width_mm":80,"height_mm":60},"plots":[{"type":"bar","x":["A","B","C"],"y":[10,20,15],"label":"s"}],"title":"t"}
                """);
            // No activation happens first, so this call has to start chart-mcp on demand; the next
            // asserts find it active and listing its other tools.
            var raw = await manager.CallToolAsync("plt_plt_plot",
                new Dictionary<string, object?> { ["spec"] = spec, ["output_path"] = output, ["dpi"] = 100 }, 60);

            Assert.Contains("chart-mcp", manager.ActiveSkillNames);
            Assert.Contains(manager.ListTools(), t => t.Name == "plt_plt_line");
            using var doc = JsonDocument.Parse(raw);
            Assert.True(doc.RootElement.GetProperty("success").GetBoolean(), raw);
            Assert.True(new FileInfo(output).Length > 0);

            // A tool no running service owns and no built-in service provides is reported as the
            // search tool expects, not thrown.
            var missing = await manager.CallToolAsync("no_such_tool", new Dictionary<string, object?>());
            // The not-found reply is checked by a fixed substring, so changing that wording in the
            // manager breaks this test.
            Assert.Contains("未找到。已激活", missing);
        }
        finally
        {
            await manager.DeactivateSkillAsync(ExternalMcpManager.ChartMcpName);
        }
        Assert.DoesNotContain(manager.ActiveClients, c => c.SkillName == ExternalMcpManager.ChartMcpName);
    }

    [Fact]
    public async Task ImportedMcpJsonServer_StartsFromItsConfig_AndOwnsTheToolsItDeclares()
    {
        var script = Path.Combine(RepoRoot, "stubs", "cnki-wanfang-search", "server.py");
        var configs = new ThirdPartyMcpConfigs();
        // The anonymous object serializes to
        // {"mcpServers":{"lit":{"command":...,"args":[script]}}}, which the import turns into a
        // Servers entry keyed lit.
        configs.ImportFromMcpJson(JsonSerializer.Serialize(new
        {
            mcpServers = new { lit = new { command = SystemPython, args = new[] { script } } }
        }));
        var cfg = configs.Servers["lit"];
        var manager = ExternalMcpManager.Instance;
        try
        {
            // cnki_search is then served by the lit process, and the built-in cnki-wanfang skill
            // stays inactive.
            Assert.NotNull(await manager.ActivateThirdPartyMcpAsync("lit", cfg));
            var raw = await manager.CallToolAsync("cnki_search",
                new Dictionary<string, object?> { ["query"] = "residual learning", ["max_results"] = 3 }, 30);
            using var doc = JsonDocument.Parse(raw);
            var first = doc.RootElement.GetProperty("results")[0];
            Assert.Equal("Deep Residual Learning for Image Recognition", first.GetProperty("title").GetString());
            Assert.DoesNotContain(ExternalMcpManager.CnkiWanfangMcpName, manager.ActiveSkillNames);
        }
        finally
        {
            await manager.DeactivateSkillAsync("lit");
        }
        // This holds only because the chart test also deactivated its server on the shared
        // singleton.
        Assert.False(manager.HasActiveClient);
    }

    [Fact]
    public void CustomCommands_AFileThatDoesNotParse_IsNotOverwrittenWhenASkillCommandIsRemoved()
    {
        // A hand-edited commands file with a trailing comma, which the JSON reader refuses.
        var file = DataDirConfig.GetPath("custom", "commands.json");
        // The custom folder may not exist yet in a fresh data directory.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        const string text = "[\n  { \"Cmd\": \"/润色\", \"Prompt\": \"请润色：\" },\n]";
        File.WriteAllText(file, text);
        try
        {
            // As the skill page's uninstall button does after removing the skill.
            CustomCommandService.RemoveCommand("/other-skill");
            // Equal text shows that RemoveCommand left the unreadable file alone and did not
            // rewrite it as a shorter list.
            Assert.Equal(text, File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void McpConfigs_AFileThatDoesNotParse_IsNotOverwrittenByAnImport()
    {
        // A hand-edited config with a trailing comma, which the JSON reader refuses.
        var file = DataDirConfig.GetPath("mcp_configs.json");
        const string text = "{\n  \"Servers\": { \"lit\": { \"Command\": \"python\" } },\n}";
        File.WriteAllText(file, text);
        try
        {
            // As the skill page's mcp.json import does.
            var configs = ThirdPartyMcpConfigs.Load();
            // The imported server is disabled and its command is none, so nothing is launched;
            // Save must still not replace the file it failed to parse.
            configs.ImportFromMcpJson("{\"mcpServers\":{\"other\":{\"command\":\"none\",\"disabled\":true}}}");
            configs.Save();
            Assert.Equal(text, File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public async Task StdioServer_ThatPrintsALogLineBeforeItsReplies_StillStartsAndListsItsTools()
    {
        // The cnki stand-in, started through a wrapper that first writes a plain log line to stdout.
        var script = Path.Combine(RepoRoot, "stubs", "cnki-wanfang-search", "server.py");
        var wrapper = Path.Combine(Directory.CreateTempSubdirectory("ap-mcp-").FullName, "logging_server.py");
        // The wrapper prints with flush=True so the log line reaches stdout ahead of any protocol
        // message. The JSON-serialized script path is a double-quoted, escaped literal that Python
        // also reads, so backslashes survive. run_name __main__ runs the server as if it were
        // started directly.
        File.WriteAllText(wrapper,
            $"import runpy, sys\nprint('cnki stand-in starting', flush=True)\nsys.argv = [{JsonSerializer.Serialize(script)}]\nrunpy.run_path(sys.argv[0], run_name='__main__')\n");

        using var client = new ExternalMcpClient("logging-lit", SystemPython, $"\"{wrapper}\"");
        // Success, followed by cnki_search being discovered, shows that the client skipped the
        // leading log line instead of failing on it.
        Assert.True(await client.StartAsync(10));
        Assert.Contains(client.DiscoveredTools, t => t.Name == "cnki_search");
    }
}
