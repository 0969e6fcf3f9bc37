/*
 * Declares what tool services read from their surroundings: the current session id, the permission
 * policy and a parent context summary. It also declares helpers that read string, int and long
 * values from tool arguments by key.
 */
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 工具服务上下文：当前会话、权限策略与参数读取 helper。
/// ToolServiceContext 读 SessionContext；McpMemoryToolContext 以固定会话 ID 构造。
/// </summary>
public interface IToolServiceContext
{
    string? CurrentSessionId { get; }
    PermissionPolicy? CurrentPermissionPolicy { get; }
    string? ParentContextSummary { get; }
    string? GetStr(Dictionary<string, JsonElement> args, string key);
    int GetInt(Dictionary<string, JsonElement> args, string key, int def);
    long GetLong(Dictionary<string, JsonElement> args, string key);
    string OneLine(string s);
}
