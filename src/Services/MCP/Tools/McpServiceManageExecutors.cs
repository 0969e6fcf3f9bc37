/*
 * Two tool executors manage third-party MCP servers. One removes a server by name from the saved
 * ThirdPartyMcpConfigs and then deactivates it through ExternalMcpManager. The other combines the
 * saved configuration with ExternalMcpManager's active clients to report each server's state. Both
 * return a readable message, and the list also returns structured rows in Data.
 */
using AcademicPaperAssistant.Models;
using System.Linq;
using System.Text;

namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// Removes a third-party MCP server from the saved configuration and stops it if it runs.
/// </summary>
public class McpServiceRemoveExecutor : IToolExecutor
{
    public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // A missing or null name becomes an empty string, which the next check rejects.
        var name = parameters.TryGetValue("name", out var n) ? n?.ToString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(name))
            return new ToolCallResult { Success = false, Message = "缺少 name 参数" };

        var cfg = ThirdPartyMcpConfigs.Load();
        // Remove returns false when no server has that key, and then nothing is saved.
        if (!cfg.Servers.Remove(name))
            return new ToolCallResult { Success = false, Message = $"未找到 MCP 服务 '{name}'" };
        // The configuration is saved before deactivation, so the server is already gone from it
        // even if stopping it throws.
        cfg.Save();
        await ExternalMcpManager.Instance.DeactivateSkillAsync(name);
        return new ToolCallResult { Success = true, Message = $"✅ 已删除 MCP 服务 '{name}'" };
    }
}

/// <summary>
/// Lists the configured third-party MCP servers and whether each one runs.
/// </summary>
public class McpServiceListExecutor : IToolExecutor
{
    public Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var servers = ThirdPartyMcpConfigs.Load().Servers;
        var clients = ExternalMcpManager.Instance.ActiveClients;
        // With nothing configured the call still succeeds, returning an empty Data list.
        if (servers.Count == 0)
            return Task.FromResult(new ToolCallResult { Success = true, Message = "尚未配置第三方 MCP 服务。", Data = new List<object>() });

        var sb = new StringBuilder($"已配置 {servers.Count} 个 MCP 服务：\n");
        var rows = new List<object>();
        foreach (var (name, server) in servers)
        {
            // A server is paired with a running client whose SkillName equals its configuration
            // key.
            var client = clients.FirstOrDefault(c => c.SkillName == name);
            var running = client?.IsRunning ?? false;
            // A Url takes precedence; otherwise command and args are shown, e.g. Command "node"
            // with Args ["server.js"] gives "node server.js", and with no Args just "node".
            var target = server.Url ?? $"{server.Command} {string.Join(" ", server.Args ?? Array.Empty<string>())}".TrimEnd();
            // In the text Disabled wins over running, although the row below still reports running
            // and the tool count.
            var state = server.Disabled ? "已禁用" : running ? $"运行中（{client!.DiscoveredTools.Count} 个工具）" : "已停止";
            sb.AppendLine($"- {name}: {state} — {target}");
            // The tool count is zero whenever no running client is found.
            rows.Add(new { name, running, disabled = server.Disabled, target, tools = running ? client!.DiscoveredTools.Count : 0 });
        }
        return Task.FromResult(new ToolCallResult { Success = true, Message = sb.ToString().TrimEnd(), Data = rows });
    }
}
