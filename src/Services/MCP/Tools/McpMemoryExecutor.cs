/*
 * Runs MCP memory tools by passing them to MemoryOperationService, using a context built from the
 * caller's session id. When MemoryPrivacySettings.IsMcpReadOnly is set, the four write tools are
 * refused before any work is done. Parameters are turned into JsonElements, the handler is chosen
 * by the tool name given at construction, and success is judged from the handler's text: a result
 * starting with "错误" counts as failure. McpMemoryToolContext supplies the session id and the typed
 * argument readers.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Agent;
namespace AcademicPaperAssistant.Services.MCP.Tools
{
    /// <summary>
    /// MCP 记忆工具执行器 - 委托 MemoryOperationService
    /// 只读模式下拒绝写操作
    /// </summary>
    internal sealed class McpMemoryExecutor : IToolExecutor
    {
        private readonly string _toolName;

        public McpMemoryExecutor(string toolName)
        {
            _toolName = toolName;
        }

        public Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
        {
            // The session id is taken from "session_id" first, then "sessionId", and is "mcp" when
            // neither is present or both are null.
            var ctx = new McpMemoryToolContext(GetObjectStr(parameters, "session_id") ?? GetObjectStr(parameters, "sessionId") ?? "mcp");

            // 只读模式保护：写操作被拒绝
            if (MemoryPrivacySettings.IsMcpReadOnly && IsMutating(_toolName))
            {
                return Task.FromResult(new ToolCallResult
                {
                    Success = false,
                    Message = $"错误: MCP 记忆服务处于只读模式（AP_MCP_MEMORY_READONLY=1），{_toolName} 不可用",
                    Data = null
                });
            }

            // Null values map to a shared JSON null element; every other value is serialized, so a
            // string "x" becomes a JSON string element.
            var dict = parameters.ToDictionary(kv => kv.Key, kv =>
                kv.Value == null ? NullElement : JsonSerializer.SerializeToElement(kv.Value));
            var svc = new MemoryOperationService(ctx);

            string result = _toolName switch
            {
                "save_memory" => svc.HandleSaveMemory(dict),
                "recall_memory" => svc.HandleRecallMemory(dict),
                "list_memory" => svc.HandleListMemory(dict),
                "delete_memory" => svc.HandleDeleteMemory(dict),
                "restore_memory" => svc.HandleRestoreMemory(dict),
                "export_memory" => svc.HandleExportMemory(dict),
                "purge_memory" => svc.HandlePurgeMemory(dict),
                _ => $"错误: 未知记忆工具 {_toolName}"
            };

            return Task.FromResult(new ToolCallResult
            {
                Success = !result.StartsWith("错误", System.StringComparison.Ordinal),
                Message = result,
                Data = result
            });
        }

        /// <summary>
        /// Exactly four names count as writes; recall, list and export stay allowed in read-only
        /// mode.
        /// </summary>
        private static bool IsMutating(string toolName)
        {
            return toolName == "save_memory"
                || toolName == "delete_memory"
                || toolName == "restore_memory"
                || toolName == "purge_memory";
        }

        private static string GetObjectStr(Dictionary<string, object> parameters, string key)
        {
            if (!parameters.TryGetValue(key, out var val) || val == null) return null;
            return val.ToString();
        }

        /// <summary>
        /// Parsed once and cloned so the element outlives its disposed document and can be shared
        /// by every call.
        /// </summary>
        private static readonly JsonElement NullElement = JsonDocument.Parse("null").RootElement.Clone();
    }

    /// <summary>
    /// MCP 记忆工具上下文 - 以会话 ID 构造
    /// </summary>
    internal sealed class McpMemoryToolContext : AcademicPaperAssistant.Services.Agent.IToolServiceContext
    {
        public McpMemoryToolContext(string sessionId)
        {
            CurrentSessionId = sessionId;
        }

        public string CurrentSessionId { get; }
        public PermissionPolicy CurrentPermissionPolicy => null;
        public string ParentContextSummary => null;

        /// <summary>
        /// Strings are unwrapped, JSON null gives null, and any other kind returns its raw JSON
        /// text, so the number 5 becomes "5".
        /// </summary>
        public string GetStr(Dictionary<string, JsonElement> args, string key)
        {
            if (!args.TryGetValue(key, out var el)) return null;
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Null or JsonValueKind.Undefined => null,
                _ => el.ToString()
            };
        }

        /// <summary>
        /// Only JSON numbers that fit in an int are read; a string "5" or the number 3000000000
        /// returns def.
        /// </summary>
        public int GetInt(Dictionary<string, JsonElement> args, string key, int def)
        {
            if (!args.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.Number) return def;
            return el.TryGetInt32(out var v) ? v : def;
        }

        public long GetLong(Dictionary<string, JsonElement> args, string key)
        {
            if (!args.TryGetValue(key, out var el) || el.ValueKind != JsonValueKind.Number) return 0;
            return el.TryGetInt64(out var v) ? v : 0;
        }

        /// <summary>
        /// Strings up to 80 characters are returned unchanged; a 100-character string becomes its
        /// first 80 characters plus "...", 83 in all.
        /// </summary>
        public string OneLine(string s) => s.Length <= 80 ? s : s[..80] + "...";
    }
}
