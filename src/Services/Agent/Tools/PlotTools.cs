/*
 * Exposes external MCP tools whose names start with plt_ as agent tools and forwards calls to
 * them. HandledTools filters the ExternalMcpManager tool list and caches the result, rebuilding it
 * when a fingerprint of the list changes or after the status handler clears it. GetDefinitions
 * adds no definitions. ExecuteAsync turns JSON arguments into plain objects, roots a relative
 * output_path in the workspace, picks a per-tool timeout and returns call failures as an error
 * string.
 */
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Tools
{
    /// <summary>
    /// 绘图工具
    /// </summary>
    public class PlotTools : IToolHandler
    {
        // 允许的工具前缀（视觉类工具）
        private static readonly HashSet<string> AllowedModules = new(StringComparer.OrdinalIgnoreCase)
        {
            "plt_"  // 通用绘图工具
        };

        // MCP 状态变化时清空工具名缓存
        static PlotTools()
        {
            // Subscribed once from the static constructor. Clearing both fields forces the next
            // HandledTools read to rebuild the set.
            Services.MCP.ExternalMcpManager.Instance.OnStatusChanged += _ =>
            {
                _cachedNames.Clear();
                _lastFingerprint = "";
            };
        }

        public IReadOnlySet<string> HandledTools
        {
            get
            {
                var externalTools = Services.MCP.ExternalMcpManager.Instance.ListTools();
                // The fingerprint is the first 20 names in sorted order plus the total count, e.g.
                // "plt_bar,plt_line|2". A change outside those 20 names that keeps the count
                // leaves it equal, and in that case only the status handler clears the cache.
                var fingerprint = string.Join(",", externalTools.Select(t => t.Name).OrderBy(n => n).Take(20))
                                  + "|" + externalTools.Count;
                // An empty set never counts as cached, so when no tool passes the filter, the list
                // is filtered again on every read.
                if (_cachedNames.Count > 0 && fingerprint == _lastFingerprint)
                    return _cachedNames;

                _lastFingerprint = fingerprint;
                // A name is kept only if it has an underscore, does not begin with search or
                // fetch, is not reported broken by McpToolGate, and starts with plt_ in any letter
                // case.
                _cachedNames = externalTools
                    .Select(t => t.Name)
                    .Where(n => n.Contains("_") 
                        && !n.StartsWith("search") 
                        && !n.StartsWith("fetch")
                        && !McpToolGate.IsBroken(n)
                        && AllowedModules.Any(m => n.StartsWith(m, StringComparison.OrdinalIgnoreCase)))
                    .Distinct()
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                return _cachedNames;
            }
        }

        public List<ToolDefinition> GetDefinitions() => new();

        /// <summary>
        /// 绘图工具执行超时（秒）
        /// 复杂图可能需要较长渲染时间，需要足够长的超时
        /// </summary>
        private static readonly Dictionary<string, int> ToolTimeouts = new(StringComparer.OrdinalIgnoreCase)
        {
            // 默认超时 120 秒
            // 以下工具可能需要更长时间
            ["plt_plt_specgram"] = 180,    // 光谱图渲染较慢
            ["plt_plt_psd"] = 180,         // 功率谱密度计算较慢
        };

        public async Task<string> ExecuteAsync(string toolName, Dictionary<string, System.Text.Json.JsonElement> args, IAiProvider provider, CancellationToken ct = default)
        {
            ct.ThrowIfCancellationRequested();
            var inputParams = new Dictionary<string, object>();
            foreach (var kv in args)
            {
                inputParams[kv.Key] = ConvertJsonElement(kv.Value);
            }

            // 相对路径 output_path 钉进工作区。
            // MCP 跑在独立进程，进程级 CWD 未必是当前工作区，裸文件名会写到不可预测的位置。
            if (inputParams.TryGetValue("output_path", out var opVal)
                && opVal is string opStr
                && !string.IsNullOrWhiteSpace(opStr)
                && !System.IO.Path.IsPathRooted(opStr))
            {
                // Example: output_path figs/a.png becomes <workspace>/figs/a.png, and the figs
                // folder is created first. Rooted paths pass through unchanged.
                var abs = System.IO.Path.Combine(Features.WorkspaceService.GetEffectiveDir(), opStr);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(abs)!);
                inputParams["output_path"] = abs;
            }

            // Names missing from ToolTimeouts get 120 seconds. The lookup ignores case, so
            // PLT_PLT_PSD also gets 180.
            var timeout = ToolTimeouts.TryGetValue(toolName, out var t) ? t : 120;

            try
            {
                return await Services.MCP.ExternalMcpManager.Instance.CallToolAsync(toolName, inputParams, timeout);
            }
            catch (Exception ex)
            {
                // Failures come back as a JSON-shaped error string instead of an exception, so the
                // caller still receives a tool result.
                return $"{{\"error\": \"绘图工具调用失败: {ex.Message}\"}}";
            }
        }

        private static object? ConvertJsonElement(System.Text.Json.JsonElement element)
        {
            // Numbers that fit a long become long and all others become double: 3 gives 3L, while
            // 2.5 and 1e30 give double. Arrays and objects convert recursively into lists and
            // string-keyed dictionaries, and any other kind falls back to its raw JSON text.
            return element.ValueKind switch
            {
                System.Text.Json.JsonValueKind.String => element.GetString(),
                System.Text.Json.JsonValueKind.Number => element.TryGetInt64(out var l) ? (object)l : element.GetDouble(),
                System.Text.Json.JsonValueKind.True => true,
                System.Text.Json.JsonValueKind.False => false,
                System.Text.Json.JsonValueKind.Null => null,
                System.Text.Json.JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToList(),
                System.Text.Json.JsonValueKind.Object => element.EnumerateObject().ToDictionary(p => p.Name, p => ConvertJsonElement(p.Value)),
                _ => element.GetRawText(),
            };
        }

        // 工具名缓存及其对应的工具列表指纹
        private static HashSet<string> _cachedNames = new(StringComparer.OrdinalIgnoreCase);
        private static string _lastFingerprint = "";
    }
}
