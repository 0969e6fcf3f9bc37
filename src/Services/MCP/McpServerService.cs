/*
 * Runs a local HTTP endpoint that exposes ToolRegistry tools. StartServiceAsync opens an
 * HttpListener on ServerUrl and starts AcceptLoopAsync, which passes each request to HandleAsync
 * on the thread pool. HandleAsync checks authorization, method and path, parses the body once and
 * routes it to HandleCallAsync or HandleRpcAsync, and both run tools through McpPointsMiddleware.
 * Every reply goes out through WriteJsonAsync, which also closes the response. Status changes and
 * log lines are published through static events, so subscribers don't need the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>本机 MCP 服务状态</summary>
    public enum ServerStatus
    {
        Stopped,
        Running,
        Error
    }

    /// <summary>
    /// 本机 MCP 服务（单例）：在 http://127.0.0.1:8765 上把 ToolRegistry 的工具提供给外部 MCP 客户端。
    ///   POST /mcp   MCP JSON-RPC（initialize、notifications/initialized、tools/list、tools/call、ping）
    ///   POST /call  {"tool": ..., "parameters": {...}} → ToolCallResult
    /// 启用令牌（McpAuth）时请求须带 Bearer 头；工具调用经 McpPointsMiddleware 做算力检查。
    /// </summary>
    public class McpServerService
    {
        private const string ProtocolVersion = "2024-11-05";

        /// <summary>
        /// Lazy builds the single instance on first access to Instance, and the private constructor
        /// keeps other code from creating more.
        /// </summary>
        private static readonly Lazy<McpServerService> _instance = new(() => new McpServerService());
        public static McpServerService Instance => _instance.Value;

        public static event Action<ServerStatus>? OnStatusChanged;
        public static event Action<string, string>? OnLog;

        /// <summary>
        /// StartServiceAsync sets _listener, _cts and _loop together, and StopServiceAsync nulls
        /// the listener and loop again; a null _listener means the service is not started.
        /// </summary>
        private HttpListener? _listener;
        private CancellationTokenSource? _cts;
        private Task? _loop;
        private DateTime _startedAt;

        public ServerStatus Status { get; private set; } = ServerStatus.Stopped;

        /// <summary>服务地址（无结尾斜杠）</summary>
        public string ServerUrl => $"{McpConstants.ServerPrefix}:{McpConstants.DefaultPort}";

        /// <summary>
        /// Measured in local time; outside Running it is zero.
        /// </summary>
        public TimeSpan RunningTime => Status == ServerStatus.Running ? DateTime.Now - _startedAt : TimeSpan.Zero;

        private McpServerService() { }

        public Task StartServiceAsync()
        {
            // A second start while running does nothing; after an Error status it tries again.
            if (Status == ServerStatus.Running) return Task.CompletedTask;
            // The registry is filled before listening, so the tool count in the log and the first
            // requests both see the tools.
            ToolRegistry.Initialize();
            try
            {
                _listener = new HttpListener();
                // HttpListener prefixes must end in a slash, which ServerUrl leaves off.
                _listener.Prefixes.Add(ServerUrl + "/");
                _listener.Start();
            }
            catch (Exception ex)
            {
                _listener = null;
                SetStatus(ServerStatus.Error);
                Log("error", $"MCP 服务启动失败: {ex.Message}");
                // The listener is dropped and Error published before rethrowing, so subscribers
                // see the state and the caller still gets the exception.
                throw;
            }
            _cts = new CancellationTokenSource();
            _startedAt = DateTime.Now;
            // The loop task is stored rather than awaited, so StartServiceAsync returns at once.
            _loop = AcceptLoopAsync(_listener, _cts.Token);
            SetStatus(ServerStatus.Running);
            Log("info", $"MCP 服务监听 {ServerUrl}（{ToolRegistry.GetAllToolNames().Count()} 个工具，鉴权{(McpAuth.IsEnabled ? "已启用" : "未启用")}）");
            return Task.CompletedTask;
        }

        public async Task StopServiceAsync(CancellationToken ct = default)
        {
            // Stopping a service that was never started only republishes Stopped.
            if (_listener == null) { SetStatus(ServerStatus.Stopped); return; }
            // Cancelling before stopping the listener means the pending GetContextAsync fails
            // while cancellation is already set, which the loop's filter turns into a plain exit.
            _cts?.Cancel();
            try { _listener.Stop(); _listener.Close(); } catch { }
            if (_loop != null)
            {
                // Waits at most five seconds for the loop to end; a timeout or cancellation is
                // ignored and shutdown continues.
                try { await _loop.WaitAsync(TimeSpan.FromSeconds(5), ct); } catch { }
            }
            _listener = null;
            _loop = null;
            SetStatus(ServerStatus.Stopped);
            Log("info", "MCP 服务已停止");
        }

        private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && listener.IsListening)
            {
                HttpListenerContext ctx;
                // Exceptions raised once stopping has begun end the loop; other
                // HttpListenerExceptions are logged and accepting continues.
                try { ctx = await listener.GetContextAsync(); }
                catch (Exception) when (ct.IsCancellationRequested || !listener.IsListening) { break; }
                catch (HttpListenerException ex)
                {
                    Log("error", "接收请求失败: " + ex.Message);
                    continue;
                }
                // Each request runs on its own unawaited task, so a slow tool call doesn't hold up
                // accepting the next request; HandleAsync catches its own errors.
                _ = Task.Run(() => HandleAsync(ctx));
            }
        }

        private async Task HandleAsync(HttpListenerContext ctx)
        {
            try
            {
                // Trailing slashes are trimmed so "/mcp/" matches "/mcp"; a null Url gives an
                // empty path that fails the route check.
                var path = ctx.Request.Url?.AbsolutePath.TrimEnd('/') ?? "";
                // Authorization is checked before routing, so an unauthorized caller gets 401 even
                // for unknown paths.
                if (!McpAuth.IsAuthorized(ctx.Request.Headers["Authorization"]))
                {
                    Log("warn", $"拒绝未授权请求 {ctx.Request.HttpMethod} {path}");
                    await WriteJsonAsync(ctx, 401, new { error = "unauthorized" });
                    return;
                }
                if (ctx.Request.HttpMethod != "POST" || (path != "/mcp" && path != "/call"))
                {
                    await WriteJsonAsync(ctx, 404, new { error = "POST /mcp 或 POST /call" });
                    return;
                }

                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();

                JsonDocument doc;
                try { doc = JsonDocument.Parse(body); }
                catch (JsonException ex)
                {
                    // Bad JSON on /mcp is answered in JSON-RPC form with code -32700 and a null
                    // id, and on /call with a plain error object; both use HTTP 400.
                    await WriteJsonAsync(ctx, 400, path == "/mcp"
                        ? RpcError(null, -32700, "Parse error: " + ex.Message)
                        : new { error = "请求体不是 JSON: " + ex.Message });
                    return;
                }

                // The document is disposed only after the handler finishes, because RootElement
                // and its children read from it.
                using (doc)
                {
                    if (path == "/call")
                        await HandleCallAsync(ctx, doc.RootElement);
                    else
                        await HandleRpcAsync(ctx, doc.RootElement);
                }
            }
            catch (Exception ex)
            {
                Log("error", "处理请求异常: " + ex.Message);
                // Writing the 500 can fail if the response was already sent or closed, and that
                // failure is ignored.
                try { await WriteJsonAsync(ctx, 500, new { error = ex.Message }); } catch { }
            }
        }

        /// <summary>POST /call：{tool, parameters}</summary>
        private async Task HandleCallAsync(HttpListenerContext ctx, JsonElement root)
        {
            // Default System.Text.Json options match the "tool" and "parameters" names
            // case-sensitively; a JSON null body gives null args, which the check below rejects.
            var args = root.Deserialize<ToolCallArgs>();
            if (string.IsNullOrWhiteSpace(args?.tool))
            {
                await WriteJsonAsync(ctx, 400, new ToolCallResult { Success = false, Message = "缺少 tool" });
                return;
            }
            Log("info", $"/call {args.tool}");
            // Missing parameters become an empty dictionary, and tool failures still come back as
            // HTTP 200 with Success false.
            var result = await McpPointsMiddleware.ExecuteAsync(args.tool, args.parameters ?? new());
            await WriteJsonAsync(ctx, 200, result);
        }

        /// <summary>POST /mcp：MCP JSON-RPC</summary>
        private async Task HandleRpcAsync(HttpListenerContext ctx, JsonElement msg)
        {
            var hasId = msg.TryGetProperty("id", out var idEl);
            // The id is cloned so it outlives the request document, and it is echoed back as
            // whatever JSON type the client sent, number or string.
            object? id = hasId ? idEl.Clone() : null;
            var method = msg.TryGetProperty("method", out var m) ? m.GetString() ?? "" : "";
            // Without params, prms stays a default element of Undefined kind, so each case checks
            // its kind before reading properties.
            var prms = msg.TryGetProperty("params", out var p) ? p : default;

            // Notifications carry no id and get no JSON-RPC reply.
            if (!hasId)
            {
                // Any message without an id, whatever its method, gets 202 and no body.
                ctx.Response.StatusCode = 202;
                ctx.Response.Close();
                return;
            }

            switch (method)
            {
                case "initialize":
                    // The client's requested protocol version is echoed back, and ProtocolVersion
                    // is used only when params or that field is missing.
                    var version = prms.ValueKind == JsonValueKind.Object && prms.TryGetProperty("protocolVersion", out var pv)
                        ? pv.GetString() ?? ProtocolVersion : ProtocolVersion;
                    await WriteJsonAsync(ctx, 200, RpcResult(id, new
                    {
                        protocolVersion = version,
                        capabilities = new { tools = new { } },
                        serverInfo = new { name = "AcademicPaperAssistant", version = typeof(McpServerService).Assembly.GetName().Version?.ToString() ?? "1.0.0" }
                    }));
                    return;
                case "ping":
                    await WriteJsonAsync(ctx, 200, RpcResult(id, new { }));
                    return;
                case "tools/list":
                    await WriteJsonAsync(ctx, 200, RpcResult(id, new { tools = ListTools() }));
                    return;
                case "tools/call":
                    // In tools/call a non-object params yields no name and returns here, so the
                    // arguments lookup below only ever runs on an object.
                    var name = prms.ValueKind == JsonValueKind.Object && prms.TryGetProperty("name", out var n) ? n.GetString() : null;
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        await WriteJsonAsync(ctx, 200, RpcError(id, -32602, "缺少工具名 name"));
                        return;
                    }
                    // Values deserialized as object come out as JsonElement, so tools receive
                    // JsonElement arguments.
                    var arguments = prms.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object
                        ? a.Deserialize<Dictionary<string, object>>() ?? new()
                        : new Dictionary<string, object>();
                    Log("info", $"tools/call {name}");
                    var result = await McpPointsMiddleware.ExecuteAsync(name, arguments);
                    // Data, when present, is serialized onto a line after the message: message
                    // "ok" with Data [1,2] gives "ok\n[1,2]".
                    var text = result.Data == null ? result.Message
                        : result.Message + "\n" + JsonSerializer.Serialize(result.Data);
                    // A tool failure, including a refused points check, is sent as a successful
                    // RPC result with isError true rather than as a JSON-RPC error.
                    await WriteJsonAsync(ctx, 200, RpcResult(id, new
                    {
                        content = new[] { new { type = "text", text } },
                        isError = !result.Success
                    }));
                    return;
                default:
                    // Unknown methods that carry an id get -32601, still with HTTP 200 since
                    // JSON-RPC errors travel in the body.
                    await WriteJsonAsync(ctx, 200, RpcError(id, -32601, "Method not found: " + method));
                    return;
            }
        }

        /// <summary>ToolRegistry 的工具，配上 McpConstants 中的说明与参数表</summary>
        private static List<object> ListTools()
        {
            var tools = new List<object>();
            foreach (var name in ToolRegistry.GetAllToolNames())
            {
                // Without an McpConstants entry the tool's own name serves as its description.
                var description = McpConstants.ToolDescriptions.TryGetValue(name, out var d) ? $"{d.Name}：{d.Description}" : name;
                var properties = new Dictionary<string, object>();
                var required = new List<string>();
                if (McpConstants.ToolParameterSchemas.TryGetValue(name, out var schemas))
                {
                    foreach (var s in schemas)
                    {
                        // Array parameters are declared as arrays of strings; every other type
                        // string passes through unchanged as the schema type.
                        properties[s.Name] = string.Equals(s.Type, "array", StringComparison.OrdinalIgnoreCase)
                            ? new { type = "array", description = s.Description, items = new { type = "string" } }
                            : new { type = s.Type, description = s.Description };
                        if (s.Required) required.Add(s.Name);
                    }
                }
                // A tool with no schema entry gets an empty properties object and an empty
                // required list.
                tools.Add(new { name, description, inputSchema = new { type = "object", properties, required } });
            }
            return tools;
        }

        /// <summary>
        /// id is serialized as given, so a cloned JsonElement is written as its original JSON and a
        /// null id as null.
        /// </summary>
        private static object RpcResult(object? id, object result) => new { jsonrpc = "2.0", id, result };

        private static object RpcError(object? id, int code, string message) => new { jsonrpc = "2.0", id, error = new { code, message } };

        private static async Task WriteJsonAsync(HttpListenerContext ctx, int status, object payload)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            // The length is set before writing, so the response goes out with a fixed
            // Content-Length.
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes);
            // Close sends the response and ends the exchange; nothing can be written to ctx
            // afterwards.
            ctx.Response.Close();
        }

        private void SetStatus(ServerStatus status)
        {
            Status = status;
            // Subscribers run synchronously on whichever thread changes the status.
            OnStatusChanged?.Invoke(status);
        }

        private static void Log(string level, string message) => OnLog?.Invoke(level, message);
    }
}
