/*
 * Adds a third-party MCP server entry from tool parameters once the user confirms it. It loads the
 * saved config, builds the server from command, url, description, args and env, and asks a yes/no
 * question that shows the target. Only after confirmation does it store the entry under its name
 * and save the config; the server is not started here.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Interaction;
using System.Linq;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP.Tools;

public class McpServiceAddExecutor : IToolExecutor
{
    public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // A missing, null or whitespace name is rejected before the config is loaded or the user
        // is asked anything.
        var name = parameters.TryGetValue("name", out var n) ? n?.ToString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(name))
            return new ToolCallResult { Success = false, Message = "缺少 name 参数" };

        var cfg = ThirdPartyMcpConfigs.Load();
        var server = new McpServerConfig
        {
            Command = parameters.TryGetValue("command", out var c) ? c?.ToString() : null,
            Url = parameters.TryGetValue("url", out var u) ? u?.ToString() : null,
            Description = parameters.TryGetValue("description", out var d) ? d?.ToString() : null,
        };

        if (parameters.TryGetValue("args", out var argsObj))
        {
            // args may arrive as a JSON array or as one space-separated string; for example, "-y
            // pkg --flag" becomes three entries. Any other shape leaves Args untouched.
            if (argsObj is JsonElement jeArr && jeArr.ValueKind == JsonValueKind.Array)
                server.Args = jeArr.EnumerateArray().Select(e => e.GetString()).ToArray();
            else if (argsObj is string argsJson && !string.IsNullOrWhiteSpace(argsJson))
                server.Args = argsJson.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        if (parameters.TryGetValue("env", out var envObj) && envObj is JsonElement jeEnv)
        {
            server.Env = jeEnv.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString() ?? "");
        }

        var argsText = server.Args != null ? string.Join(" ", server.Args) : string.Empty;
        // A URL takes priority over a command, both in the prompt and in the reported transport,
        // so a server given both is described as remote.
        var target = server.Url != null
            ? $"地址: {server.Url}"
            : $"命令: {server.Command} {argsText}".TrimEnd();
        var answer = await AgentInteractionService.Instance.AskQuestionAsync(new QuestionRequest
        {
            Question = $"是否添加 MCP 服务 '{name}'？\n{target}",
            Type = QuestionType.Confirm,
        });
        if (!answer.Confirmed)
        {
            return new ToolCallResult { Success = false, Message = $"用户取消了添加 MCP 服务 '{name}'。" };
        }

        // Assigning by key replaces any existing server with the same name instead of failing.
        cfg.Servers[name] = server;
        cfg.Save();

        var transport = server.Url != null ? "远程" : "stdio";
        return new ToolCallResult
        {
            Success = true,
            Message = $"✅ MCP 服务 '{name}' 已添加 ({transport})。重启应用或点击「启动」按钮激活。"
        };
    }
}
