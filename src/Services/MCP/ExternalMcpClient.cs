/*
 * Runs a client for an MCP server over one of two routes: a child process whose stdin and stdout
 * carry newline-ended JSON-RPC, or a remote endpoint reached through SseTransport or
 * HttpTransport. StartAsync picks the route from the transport type, runs the initialize
 * handshake, sends the initialized notification and caches the tools/list result, and the client
 * reports Running only after all of these succeed. Each request gets an integer id from NextId. On
 * the stdio route, a TaskCompletionSource keyed by that id waits in _pendingRequests until the
 * stdout read loop parses a message with the same id. On the remote route, the reply comes
 * straight back from the transport's SendAsync, or in SSE mode through a source registered with
 * the transport. A pipe-closed signal made for each start is set by process exit, the end of the
 * read loop or cleanup, and it releases waiting stdio calls early; StopAsync or Dispose tears down
 * the process or HTTP resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// 外部 MCP 客户端 — 支持 Stdio/HTTP/SSE 三种传输方式，
    ///
    /// Stdio 模式：启动外部进程（如 npx chrome-devtools-mcp），通过 stdin/stdout 交换 JSON-RPC。
    /// HTTP/SSE  模式：连接远程 MCP 服务器（如 GitHub MCP），通过 HTTP POST 发送 / SSE 接收。
    /// </summary>
    public class ExternalMcpClient : IDisposable
    {
        /// <summary>
        /// Fixed at construction and placed in every log prefix and in status messages.
        /// </summary>
        private readonly string _skillName;
        private readonly string _nodeExe;
        private readonly string _arguments;
        private readonly string _workingDirectory;
        private readonly McpTransportType _transportType;
        private readonly string _baseUrl;
        /// <summary>
        /// Never null, because both constructors substitute an empty dictionary; on the stdio route
        /// each entry is copied into the child's environment before start.
        /// </summary>
        private readonly Dictionary<string, string> _envVars;
        /// <summary>
        /// When not null or empty, it is placed before _arguments with one space between them.
        /// </summary>
        private readonly string _preArgs;
        private static readonly JsonSerializerOptions _stdioJsonOpts = new()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        };
        /// <summary>
        /// Set only between a stdio start and cleanup; the read loops stop once cleanup sets it
        /// back to null.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Every write goes through SendRequestStdio under _lock, so lines from concurrent requests
        /// cannot interleave.
        /// </summary>
        private StreamWriter _stdin;
        /// <summary>
        /// Maps a stdio request id to the source that completes it. An entry is added before its
        /// request is written and removed by the matching reply, a timeout or a pipe close, always
        /// under _lock.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pendingRequests = new();
        private readonly object _lock = new();
        private McpClientStatus _status = McpClientStatus.Stopped;
        /// <summary>
        /// Incremented atomically before use, so the first id handed out is 1, and it is never
        /// reset, even across restarts.
        /// </summary>
        private int _requestId = 0;
        private readonly List<McpExternalTool> _discoveredTools = new();
        /// <summary>
        /// Created on each start. Cancelling it stops the stdout loop and marks the shutdown as
        /// deliberate, so the Exited handler and the read loop do not switch the status to Error.
        /// </summary>
        private CancellationTokenSource _readCts;
        private Task _readLoopTask;
        private Task _stderrTask;
        /// <summary>
        /// Replaced on each stdio start. RunContinuationsAsynchronously keeps waiters from running
        /// inline on the Exited or read-loop thread that sets it.
        /// </summary>
        private TaskCompletionSource<bool> _pipeClosedTcs;

        // ── 远程传输字段 ──
        private HttpClient _httpClient;
        private SseTransport _sseTransport;
        private HttpTransport _httpTransport;
        /// <summary>
        /// These two fields are the non-error stderr count since the last reset and the TickCount
        /// of the last logged stderr line; together they throttle ReadStderrLoopAsync.
        /// </summary>
        private int _stderrCount;
        private int _lastStderrLogTick;

        /// <summary>
        /// Subscribers receive the level and a message already prefixed by Log; StopAsync and
        /// Dispose clear every subscriber.
        /// </summary>
        public event Action<string, string> OnLog;
        public event Action<McpClientStatus> OnStatusChanged;

        /// <summary>当前客户端状态</summary>
        public McpClientStatus Status => _status;

        /// <summary>是否正在运行</summary>
        public bool IsRunning => _status == McpClientStatus.Running;

        /// <summary>技能名称</summary>
        public string SkillName => _skillName;

        /// <summary>传输类型</summary>
        public McpTransportType TransportType => _transportType;

        /// <summary>远程基础 URL（仅 HTTP/SSE 模式）</summary>
        public string BaseUrl => _baseUrl;

        /// <summary>发现的工具列表</summary>
        public IReadOnlyList<McpExternalTool> DiscoveredTools => _discoveredTools;

        /// <summary>
        /// Stdio 模式构造函数 — 启动外部进程（如 npx chrome-devtools-mcp）
        /// </summary>
        /// <param name="skillName">技能名称</param>
        /// <param name="nodeExe">node.exe 绝对路径</param>
        /// <param name="arguments">包装脚本路径，绝对路径用引号包裹</param>
        /// <param name="envVars">额外环境变量（如 CHROME_PATH）</param>
        /// <param name="preArgs">node.exe 参数前缀（如 --max-old-space-size=2048）</param>
        /// <param name="workingDirectory">子进程工作目录，留空则继承父进程</param>
        public ExternalMcpClient(string skillName, string nodeExe, string arguments, Dictionary<string, string> envVars = null, string preArgs = null, string workingDirectory = null)
        {
            _skillName = skillName;
            _nodeExe = nodeExe;
            _arguments = arguments;
            _workingDirectory = workingDirectory;
            _envVars = envVars ?? new Dictionary<string, string>();
            _preArgs = preArgs;
            // Marks the stdio route; _baseUrl stays null for this constructor.
            _transportType = McpTransportType.Stdio;
        }

        /// <summary>
        /// HTTP/SSE 远程传输构造函数 — 连接远程 MCP 服务器（如 GitHub MCP）
        /// </summary>
        /// <param name="skillName">技能名称</param>
        /// <param name="transportType">传输类型 (Sse 或 Http)</param>
        /// <param name="baseUrl">远程 MCP 服务器地址</param>
        /// <param name="envVars">额外环境变量</param>
        public ExternalMcpClient(string skillName, McpTransportType transportType, string baseUrl, Dictionary<string, string> envVars = null)
        {
            // Rejecting Stdio here means an instance built by this constructor always uses Sse or
            // Http.
            if (transportType == McpTransportType.Stdio)
                throw new ArgumentException("Stdio传输请使用另一个构造函数并提供nodeExe和serverScriptPath", nameof(transportType));
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new ArgumentException("HTTP/SSE传输必须提供baseUrl", nameof(baseUrl));

            _skillName = skillName;
            _transportType = transportType;
            _baseUrl = baseUrl;
            _envVars = envVars ?? new Dictionary<string, string>();
            // The stdio-only strings are set to empty, while _preArgs and _workingDirectory stay
            // null.
            _nodeExe = "";
            _arguments = "";
        }

        // ═══════════════════════════════════════════
        // 公共 API
        // ═══════════════════════════════════════════

        /// <summary>
        /// 启动外部 MCP 服务器（Stdio 子进程或 HTTP/SSE 连接）
        /// </summary>
        public async Task<bool> StartAsync(int initializeTimeoutSeconds = 15)
        {
            // A call while Running reports success without restarting, and a call during Starting
            // returns false instead of starting a second time; Stopped and Error fall through to a
            // fresh start.
            if (_status == McpClientStatus.Running) return true;
            if (_status == McpClientStatus.Starting) return false;

            if (_transportType != McpTransportType.Stdio)
                return await StartRemoteAsync(initializeTimeoutSeconds);

            return await StartStdioAsync(initializeTimeoutSeconds);
        }

        /// <summary>Stdio 子进程模式启动</summary>
        private async Task<bool> StartStdioAsync(int initializeTimeoutSeconds = 15)
        {
            // Starting is set before the process exists, and the Exited handler and the read loop
            // treat that state as a live session.
            SetStatus(McpClientStatus.Starting);
            Log("info", $"启动外部 MCP 服务器 [{_skillName}]: {_nodeExe} {_arguments}");

            try
            {
                _readCts = new CancellationTokenSource();
                // 每次启动独立的 pipe-closed TCS，子进程退出或读循环结束时置位
                _pipeClosedTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

                // Example: preArgs "--max-old-space-size=2048" with arguments
                // "\"C:\\x\\server.js\"" gives Arguments "--max-old-space-size=2048
                // \"C:\\x\\server.js\"". UTF8Encoding(false) writes no byte-order mark, so the
                // first JSON line starts cleanly, and an empty WorkingDirectory inherits the
                // parent's directory.
                var psi = new ProcessStartInfo
                {
                    FileName = _nodeExe,
                    Arguments = string.IsNullOrEmpty(_preArgs) ? _arguments : (_preArgs + " " + _arguments),
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardInputEncoding = new UTF8Encoding(false),
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    CreateNoWindow = true,
                    WorkingDirectory = _workingDirectory ?? "",
                };

                // 注入环境变量
                foreach (var kv in _envVars)
                    psi.EnvironmentVariables[kv.Key] = kv.Value;

                // EnableRaisingEvents is required for the Exited handler below to fire at all.
                _process = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // Completing the pipe-closed TCS releases every pending request right away instead
                // of letting each one wait out its timeout. The status only changes to Error while
                // it is Running or Starting and the client is not being stopped.
                _process.Exited += (_, _) =>
                {
                    _pipeClosedTcs?.TrySetResult(true);
                    // 子进程意外退出时标记状态
                    if (_readCts?.IsCancellationRequested != true && (_status == McpClientStatus.Running || _status == McpClientStatus.Starting))
                    {
                        Log("warn", $"外部 MCP 进程 [{_skillName}] 意外退出 (exit code: {_process?.ExitCode})");
                        SetStatus(McpClientStatus.Error);
                    }
                };
                // If the executable cannot be launched, Start throws; the catch below then sets
                // Error and runs cleanup.
                _process.Start();
                // The writer is captured only after start, and SendRequestStdio skips writes while
                // it is null.
                _stdin = _process.StandardInput;

                // 启动 stdout 异步读取循环（带 CancellationToken，Dispose 时可终止）
                _readLoopTask = ReadStdioLoopAsync(_readCts.Token);
                // 启动 stderr 异步读取
                _stderrTask = ReadStderrLoopAsync();

                // MCP 握手: initialize
                if (!await InitializeAsync(initializeTimeoutSeconds))
                {
                    // A failed or timed-out handshake kills the child and returns false, leaving
                    // the status at Error for callers to inspect.
                    SetStatus(McpClientStatus.Error);
                    await CleanupAsync();
                    return false;
                }

                // 发送 initialized 通知
                await SendNotificationAsync("notifications/initialized");

                // 发现工具
                var tools = await DiscoverToolsAsync();
                // tools/list failures come back as an empty list rather than an exception, so a
                // server with zero tools still counts as a successful start.
                _discoveredTools.Clear();
                _discoveredTools.AddRange(tools);
                // Running is set last, after the tools are cached, because CallToolAsync refuses
                // to send anything until IsRunning is true.
                SetStatus(McpClientStatus.Running);
                Log("info", $"外部 MCP 服务器 [{_skillName}] 就绪，{tools.Count} 个工具可用");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from Process.Start or from a stdin write to a child that has already
                // died end up here.
                Log("error", $"启动外部 MCP 服务器 [{_skillName}] 失败: {ex.Message}");
                SetStatus(McpClientStatus.Error);
                await CleanupAsync();
                return false;
            }
        }

        /// <summary>远程 MCP 传输模式启动（SSE 或 HTTP）</summary>
        private async Task<bool> StartRemoteAsync(int initializeTimeoutSeconds = 15)
        {
            SetStatus(McpClientStatus.Starting);
            var transportLabel = _transportType == McpTransportType.Sse ? "SSE" : "HTTP";
            Log("info", $"启动远程 MCP 客户端 [{_skillName}] ({transportLabel}): {_baseUrl}");

            try
            {
                // The thirty-second HttpClient timeout limits each HTTP call separately from the
                // per-request wait passed to SendAndWaitAsync.
                _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                // CleanupRemoteAsync cancels this token, which aborts in-flight sends and the SSE
                // connection.
                _readCts = new CancellationTokenSource();

                if (_transportType == McpTransportType.Sse)
                {
                    // SSE 传输模式
                    _sseTransport = new SseTransport(_httpClient);
                    _sseTransport.OnLog += (level, msg) => Log(level, msg);
                    // Each message pushed over SSE is handed back to the same transport through
                    // OnSseMessage.
                    _sseTransport.OnMessage += OnSseMessage;
                    // The connection is awaited before the handshake, so initialize is sent only
                    // over an established transport.
                    await _sseTransport.ConnectAsync(_baseUrl, _readCts.Token);
                }
                else
                {
                    // Streamable HTTP 传输模式
                    _httpTransport = new HttpTransport(_httpClient);
                    _httpTransport.OnLog += (level, msg) => Log(level, msg);
                    await _httpTransport.ConnectAsync(_baseUrl, _readCts.Token);
                }

                // MCP 握手: initialize
                if (!await InitializeAsync(initializeTimeoutSeconds))
                {
                    SetStatus(McpClientStatus.Error);
                    await CleanupRemoteAsync();
                    return false;
                }

                // 发送 initialized 通知
                await SendNotificationAsync("notifications/initialized");

                // 发现工具
                var tools = await DiscoverToolsAsync();
                _discoveredTools.Clear();
                _discoveredTools.AddRange(tools);
                SetStatus(McpClientStatus.Running);
                Log("info", $"远程 MCP 客户端 [{_skillName}] 就绪，{tools.Count} 个工具可用");
                return true;
            }
            catch (HttpRequestException httpEx)
            {
                // The nullable cast prints an empty status when the exception carries no HTTP
                // status code.
                Log("error", $"远程 MCP 连接失败 [{_skillName}]: HTTP {(int?)httpEx.StatusCode} {httpEx.Message}");
                SetStatus(McpClientStatus.Error);
                await CleanupRemoteAsync();
                return false;
            }
            catch (Exception ex)
            {
                Log("error", $"启动远程 MCP 客户端 [{_skillName}] 失败: {ex.Message}");
                SetStatus(McpClientStatus.Error);
                await CleanupRemoteAsync();
                return false;
            }
        }

        /// <summary>
        /// 处理 SSE 传输层推送的 JSON-RPC 消息
        /// </summary>
        private void OnSseMessage(JsonElement root)
        {
            // The null-conditional call drops messages that arrive after cleanup has set
            // _sseTransport to null.
            _sseTransport?.TryDispatchResponse(root);
        }

        /// <summary>
        /// MCP 初始化握手
        /// </summary>
        private async Task<bool> InitializeAsync(int timeoutSeconds = 15)
        {
            // The request is an anonymous object; SendAndWaitAsync recovers its id later through
            // GetRequestId.
            var request = new
            {
                jsonrpc = "2.0",
                id = NextId(),
                method = "initialize",
                @params = new
                {
                    protocolVersion = "2024-11-05",
                    capabilities = new { tools = new { } },
                    clientInfo = new
                    {
                        name = "AcademicPaperAssistant",
                        version = "1.0.0"
                    }
                }
            };

            // A null result covers timeout, closed pipe and send failure, and each of them counts
            // as a failed handshake.
            var response = await SendAndWaitAsync(request, TimeSpan.FromSeconds(timeoutSeconds));
            if (!response.HasValue) return false;

            try
            {
                // GetProperty throws when result or serverInfo is missing, for example on an error
                // reply, and the catch turns that into false; the name and version fields are
                // optional.
                var result = response.Value.GetProperty("result");
                var serverInfo = result.GetProperty("serverInfo");
                var serverName = serverInfo.TryGetProperty("name", out var n) ? n.GetString() : "unknown";
                var serverVersion = serverInfo.TryGetProperty("version", out var v) ? v.GetString() : "unknown";
                Log("info", $"MCP 握手成功: {serverName} v{serverVersion}");
                return true;
            }
            catch (Exception ex)
            {
                Log("error", $"MCP initialize 响应解析失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 调用 tools/list 接口获取工具定义
        /// </summary>
        public async Task<List<McpExternalTool>> DiscoverToolsAsync()
        {
            var request = new
            {
                jsonrpc = "2.0",
                id = NextId(),
                method = "tools/list",
                @params = new { }
            };

            // A fixed 30-second wait is used here, whatever start timeout was given.
            var response = await SendAndWaitAsync(request, TimeSpan.FromSeconds(30));
            // Timeout or failure yields an empty list, never null.
            if (!response.HasValue) return new List<McpExternalTool>();

            try
            {
                var result = response.Value.GetProperty("result");
                var tools = result.GetProperty("tools");
                var list = new List<McpExternalTool>();
                foreach (var tool in tools.EnumerateArray())
                {
                    // A tool without a name throws and abandons the whole list through the catch.
                    // A missing description becomes an empty string, and a missing inputSchema
                    // stays a default JsonElement whose ValueKind is Undefined.
                    list.Add(new McpExternalTool
                    {
                        Name = tool.GetProperty("name").GetString() ?? "",
                        Description = tool.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                        InputSchema = tool.TryGetProperty("inputSchema", out var s) ? s.Clone() : default(JsonElement)
                    });
                }
                return list;
            }
            catch (Exception ex)
            {
                Log("error", $"解析 tools/list 响应失败: {ex.Message}");
                return new List<McpExternalTool>();
            }
        }

        /// <summary>
        /// 调用外部 MCP 工具（tools/call）
        /// </summary>
        public async Task<string> CallToolAsync(string toolName, Dictionary<string, object> arguments, int timeoutSeconds = 120)
        {
            // This is checked before an id is allocated, so calls made before start or after an
            // error get an error JSON string instead of an exception.
            if (!IsRunning)
                return "{\"error\": \"外部 MCP 服务器未运行\"}";

            var request = new
            {
                jsonrpc = "2.0",
                id = NextId(),
                method = "tools/call",
                @params = new
                {
                    name = toolName,
                    arguments
                }
            };

            // With the default 120-second wait, any null response is reported as a timeout,
            // including a closed pipe or a failed send.
            var response = await SendAndWaitAsync(request, TimeSpan.FromSeconds(timeoutSeconds));
            if (!response.HasValue)
                return "{\"error\": \"外部 MCP 工具调用超时\"}";

            try
            {
                // A JSON-RPC error member takes priority over result; its message, or "Unknown
                // error" when it has none, becomes the error text.
                if (response.Value.TryGetProperty("error", out var err))
                {
                    var msg = err.TryGetProperty("message", out var m) ? m.GetString() : "Unknown error";
                    return "{\"error\": \"" + msg + "\"}";
                }

                var result = response.Value.GetProperty("result");
                // MCP tools/call 返回 { content: [{ type: "text", text: "..." }], isError: false }
                if (result.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                {
                    // Example: content [{"type":"text","text":"a"},{"type":"image"},{"text":"b"}]
                    // yields "a\nb", because the image item has neither a text property nor type
                    // "text". An item typed text but lacking text would add an empty line.
                    var textParts = new List<string>();
                    foreach (var item in content.EnumerateArray())
                    {
                        // A text property is taken whatever the item's type is.
                        if (item.TryGetProperty("text", out var text))
                            textParts.Add(text.GetString() ?? "");
                        else if (item.TryGetProperty("type", out var t) && t.GetString() == "text")
                            textParts.Add(item.TryGetProperty("text", out var txt) ? txt.GetString() ?? "" : "");
                    }
                    return string.Join("\n", textParts);
                }
                // Without a content array, the raw result JSON is returned unchanged.
                return result.GetRawText();
            }
            catch (Exception ex)
            {
                // This branch is reached, for example, when a reply has neither error nor result,
                // because GetProperty then throws.
                return "{\"error\": \"解析工具响应失败: " + ex.Message + "\"}";
            }
        }

        /// <summary>
        /// 优雅停止外部 MCP 服务器
        /// </summary>
        public async Task StopAsync()
        {
            Log("info", $"停止外部 MCP [{_skillName}]");

            // Both routes differ only in which cleanup they run. Handlers are detached before the
            // final SetStatus, so subscribers never receive the Stopped notification.
            if (_transportType != McpTransportType.Stdio)
            {
                await CleanupRemoteAsync();
                OnLog = null;
                OnStatusChanged = null;
                SetStatus(McpClientStatus.Stopped);
                return;
            }

            await CleanupAsync();

            OnLog = null;
            OnStatusChanged = null;
            SetStatus(McpClientStatus.Stopped);
        }

        // ═══════════════════════════════════════════
        // 内部: 通信
        // ═══════════════════════════════════════════

        private async Task CleanupAsync()
        {
            // 1. 触发读循环的取消信号（即使管道不关、循环会在下一次读时立刻退出）
            try { _readCts?.Cancel(); } catch { }
            // 2. 同时 complete 管道关闭 TCS，让仍挂起的 SendAndWaitAsync 立即返回
            _pipeClosedTcs?.TrySetResult(true);

            // 3. 杀子进程并释放
            try
            {
                // HasExited throws when no process was ever started; the empty catch absorbs that.
                if (_process != null && !_process.HasExited)
                {
                    // Killing the whole tree also ends processes the server launched itself; the
                    // 300 ms pause gives the exit time to settle before disposal.
                    _process.Kill(entireProcessTree: true);
                    await Task.Delay(300);
                }
            }
            catch { }
            // Each disposal is wrapped separately, so a broken process handle does not stop the
            // stdin writer from being disposed.
            try { _process?.Dispose(); } catch { }
            try { _stdin?.Dispose(); } catch { }

            // After these are set to null, SendRequestStdio skips writes and both read loops stop
            // at their next check.
            _process = null;
            _stdin = null;
        }

        /// <summary>清理远程 MCP 资源（SSE/HTTP 传输 + HttpClient）</summary>
        private async Task CleanupRemoteAsync()
        {
            try
            {
                // Cancelling first aborts any send or SSE read still running before the transports
                // are disconnected.
                _readCts?.Cancel();
            }
            catch { }

            // 关闭 SSE 传输（断开长连接，触发端点消费循环退出）
            if (_sseTransport != null)
            {
                // Unsubscribing before disconnecting keeps late SSE messages from reaching this
                // client.
                _sseTransport.OnMessage -= OnSseMessage;
                try { await _sseTransport.DisconnectAsync(); } catch { }
            }

            // 关闭 HTTP 传输（清除 session 标识）
            if (_httpTransport != null)
            {
                try { await _httpTransport.DisconnectAsync(); } catch { }
            }

            try { _httpClient?.Dispose(); } catch { }

            // With both transports null, later remote requests fall to the "no transport" path in
            // SendAndWaitRemoteAsync and return null.
            _httpClient = null;
            _sseTransport = null;
            _httpTransport = null;
        }

        /// <summary>
        /// 发送 JSON-RPC 请求并等待对应 id 的响应。
        /// 传输方式由 <see cref="_transportType"/> 自动选择：
        ///   - Stdio: 通过 stdin/stdout 管道收发
        ///   - HTTP/SSE: 走 <see cref="_httpClient"/> 发送，响应按 id 匹配返回
        /// </summary>
        private async Task<JsonElement?> SendAndWaitAsync(object request, TimeSpan timeout)
        {
            if (_transportType != McpTransportType.Stdio)
                return await SendAndWaitRemoteAsync(request, timeout);

            return await SendAndWaitStdioAsync(request, timeout);
        }

        private async Task<JsonElement?> SendAndWaitStdioAsync(object request, TimeSpan timeout)
        {
            // The id is read back from the request object, so callers only need to embed it there.
            int id = GetRequestId(request);
            var tcs = new TaskCompletionSource<JsonElement>();

            // The entry is registered before writing, so a reply that arrives immediately still
            // finds it.
            lock (_lock) _pendingRequests[id] = tcs;

            // If _stdin is null the write is skipped, and the call waits out the timeout or the
            // pipe close.
            SendRequestStdio(request);

            // The timeout is made a cancellable delay: cancelling timeoutCts completes the delay
            // as cancelled, and WhenAny returns that task without throwing.
            using var timeoutCts = new CancellationTokenSource(timeout);
            var closed = _pipeClosedTcs?.Task;
            // This is a three-way race between reply, timeout and pipe close; without a
            // pipe-closed source only reply and timeout compete. For example, with a 15-second
            // timeout and a child that dies at second 2, the closed task wins at second 2.
            var completed = closed != null
                ? await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token), closed)
                : await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token));

            // The IsCompleted check keeps a reply that landed just as the timer or pipe signal
            // won, and that reply is still returned.
            if (completed != tcs.Task && !tcs.Task.IsCompleted)
            {
                // 超时或连接关闭
                lock (_lock) _pendingRequests.Remove(id);
                // Which task won decides whether the log reports a closed pipe or a plain timeout.
                Log("warn", completed == closed
                    ? $"子进程输出已结束，请求 id={id} 未获响应（[{_skillName}] 已退出或崩溃）"
                    : $"MCP 请求 id={id} 超时 ({timeout.TotalSeconds}s)");
                return null;
            }

            var response = await tcs.Task;
            return response;
        }

        private async Task<JsonElement?> SendAndWaitRemoteAsync(object request, TimeSpan timeout)
        {
            int id = GetRequestId(request);
            // Default serializer options are used here, unlike the relaxed ones on the stdio
            // route.
            var json = JsonSerializer.Serialize(request);

            TaskCompletionSource<JsonElement>? tcs = null;

            // SSE 模式：预先注册 pending，由 SSE 推送的响应分发
            if (_transportType == McpTransportType.Sse && _sseTransport != null)
            {
                // For SSE, the source is registered with the transport before sending, so a pushed
                // reply has something to complete.
                tcs = new TaskCompletionSource<JsonElement>();
                _sseTransport.RegisterPendingRequest(id, tcs);
            }

            JsonElement? sent = null;
            try
            {
                if (_transportType == McpTransportType.Sse && _sseTransport != null)
                {
                    // A returned value is treated as the reply itself; null means the reply must
                    // come back over the SSE stream.
                    sent = await _sseTransport.SendAsync(json, _readCts?.Token ?? default);
                }
                else if (_httpTransport != null)
                {
                    sent = await _httpTransport.SendAsync(json, _readCts?.Token ?? default);
                }
            }
            catch (Exception ex)
            {
                Log("warn", $"远程MCP发送失败 id={id}: {ex.Message}");
                if (tcs != null) lock (_lock) _pendingRequests.Remove(id);
                return null;
            }

            // An inline reply is returned directly, without waiting on tcs.
            if (sent.HasValue) return sent.Value;

            // 响应不在同步流中，通过独立信道等待响应
            if (tcs == null)
            {
                // Reached when the HTTP transport returns no value or when neither transport
                // exists, because only SSE registers a source to wait on.
                Log("warn", $"MCP 请求 id={id} 无可用传输");
                return null;
            }

            // This uses the same cancellable-delay timeout as the stdio route, but with no
            // pipe-closed signal.
            using var timeoutCts = new CancellationTokenSource(timeout);
            var wait = await Task.WhenAny(tcs.Task, Task.Delay(Timeout.Infinite, timeoutCts.Token));

            if (wait != tcs.Task)
            {
                Log("warn", $"SSE MCP 请求 id={id} 超时 ({timeout.TotalSeconds}s)");
                return null;
            }

            var response = await tcs.Task;
            return response;
        }

        private async Task SendNotificationAsync(string method)
        {
            // Notifications carry no id, so nothing is registered, and any reply or send exception
            // is ignored.
            if (_transportType != McpTransportType.Stdio)
            {
                // 远程传输：fire-and-forget，无需等待 200 响应
                var json = JsonSerializer.Serialize(new { jsonrpc = "2.0", method = method });
                try
                {
                    if (_sseTransport != null)
                        await _sseTransport.SendAsync(json, _readCts?.Token ?? default);
                    else if (_httpTransport != null)
                        await _httpTransport.SendAsync(json, _readCts?.Token ?? default);
                }
                catch { }
                return;
            }

            var notification = new
            {
                jsonrpc = "2.0",
                method = method
            };
            // The stdio write is synchronous; the awaited CompletedTask only keeps the method
            // asynchronous.
            SendRequestStdio(notification);
            await Task.CompletedTask;
        }

        private void SendRequestStdio(object request)
        {
            // Serialization happens outside the lock; only the write and flush are held under it.
            var json = JsonSerializer.Serialize(request, _stdioJsonOpts);
            lock (_lock)
            {
                // Skipping the write when stdin is gone lets callers fall through to their timeout
                // or pipe-closed wait.
                if (_stdin == null) return;
                _stdin.Write(json);
                // The newline ends the message, since MCP stdio frames each JSON-RPC message as
                // one line.
                _stdin.Write('\n');
                // Flushing pushes the line to the child at once instead of leaving it in the
                // writer's buffer.
                _stdin.Flush();
            }
        }

        private async Task ReadStdioLoopAsync(CancellationToken ct)
        {
            // Raw bytes are read from the base stream instead of lines, so message boundaries come
            // from JSON parsing rather than from newlines.
            var byteBuffer = new byte[8192];
            var memStream = new MemoryStream();
            try
            {
                // The loop stops on cancellation, when cleanup sets _process to null, or on
                // process exit, which is checked on every pass.
                while (!ct.IsCancellationRequested && _process != null && !_process.HasExited)
                {
                    var read = await _process.StandardOutput.BaseStream
                        .ReadAsync(byteBuffer, 0, byteBuffer.Length, ct)
                        .ConfigureAwait(false);
                    // Zero bytes means the child closed its stdout.
                    if (read == 0) break;

                    // 将新读到的字节追加到内存流
                    memStream.Write(byteBuffer, 0, read);
                    // The earlier remainder and the new bytes are copied out together, and the
                    // position is then set back to the end so the next write appends.
                    memStream.Position = 0;

                    // 尝试按字节级连续 JSON 文档切分，处理跨读取边界的 JSON-RPC 消息
                    var accumulated = new byte[memStream.Length];
                    memStream.Read(accumulated, 0, (int)memStream.Length);
                    memStream.Position = memStream.Length;

                    // Example: reading {"id":1}\n{"id" (14 bytes) consumes 9, the object plus its
                    // newline, and keeps {"id". The next read of :2}\n completes {"id":2}\n, and
                    // all 9 bytes are consumed.
                    int consumed = TryParseJsonMessages(accumulated);
                    // When nothing is consumed, the buffer keeps growing until a complete message
                    // arrives.
                    if (consumed > 0)
                    {
                        // 移除已消费部分，保留尾部未完整部分
                        var remaining = new byte[accumulated.Length - consumed];
                        Array.Copy(accumulated, consumed, remaining, 0, remaining.Length);
                        // SetLength(0) followed by Write leaves only the unconsumed tail, with the
                        // position at its end.
                        memStream.SetLength(0);
                        memStream.Write(remaining, 0, remaining.Length);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常取消
            }
            catch (Exception ex)
            {
                Log("warn", "stdout 读取异常: " + ex.Message);
            }
            finally
            {
                memStream.Dispose();
            }

            // 读循环结束（管道关闭 / 异常 / 取消）— 通知挂起的请求
            _pipeClosedTcs?.TrySetResult(true);
            // This is the same guard as in the Exited handler: a cancelled token means a
            // deliberate stop, so only an unexpected close during Starting or Running switches to
            // Error.
            if (!ct.IsCancellationRequested && (_status == McpClientStatus.Running || _status == McpClientStatus.Starting))
            {
                Log("warn", $"stdout 管道关闭，MCP 服务器 [{_skillName}] 可能已崩溃");
                SetStatus(McpClientStatus.Error);
            }
        }

        /// <summary>尝试从字节数组中连续解析多个完整的 JSON 对象，返回成功解析的字节数（已消费部分）</summary>
        private int TryParseJsonMessages(byte[] bytes)
        {
            // The method walks the buffer message by message, and offset always points just past
            // the last fully handled message.
            int offset = 0;

            while (offset < bytes.Length)
            {
                var span = new ReadOnlySpan<byte>(bytes, offset, bytes.Length - offset);

                // 使用 Utf8JsonReader 读取，直到找到完整 JSON 对象的边界
                var reader = new Utf8JsonReader(span, isFinalBlock: false, state: default);
                try
                {
                    // A false return means the bytes end in the middle of a value; the loop stops
                    // and the tail stays for the next read.
                    if (JsonDocument.TryParseValue(ref reader, out var doc))
                    {
                        // The root is handled before the document is disposed, and
                        // ProcessJsonMessage clones whatever it keeps.
                        ProcessJsonMessage(doc.RootElement);
                        doc.Dispose();
                        // TryParseValue 返回后，reader.BytesConsumed 表示当前 JSON 对象的长度
                        offset += (int)reader.BytesConsumed;
                        // 跳过尾随空白字符（\n、\r、空格等）
                        while (offset < bytes.Length && bytes[offset] <= 0x20) offset++;
                    }
                    else
                    {
                        break;
                    }
                }
                catch (JsonException)
                {
                    // 跳过无法解析的一行（如日志输出）；尚无换行则等待更多数据
                    int nl = Array.IndexOf(bytes, (byte)'\n', offset);
                    // If no newline follows offset, the bad bytes are kept so that a later read
                    // can supply the rest of that line.
                    if (nl < 0) break;
                    // Example: Loading...\n{"id":3} throws at the L, skips past the newline, and
                    // the next pass parses the object.
                    offset = nl + 1;
                }
            }

            // The returned count is how many leading bytes the caller may drop, including the
            // whitespace after the last message.
            return offset;
        }

        /// <summary>尝试解析并处理一个完整的 JSON 字符串，返回是否解析成功</summary>
        private bool TryProcessCompleteJson(string json)
        {
            // Null or whitespace input returns false without parsing; otherwise a whole string is
            // parsed at once and dispatched.
            if (string.IsNullOrWhiteSpace(json)) return false;
            try
            {
                using var doc = JsonDocument.Parse(json);
                ProcessJsonMessage(doc.RootElement);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>处理已解析的 JSON 消息（响应或通知）</summary>
        private void ProcessJsonMessage(JsonElement root)
        {
            // Any message with an id is treated as a reply; a message with only a method is a
            // server notification and is logged at debug level.
            if (root.TryGetProperty("id", out var idProp))
            {
                // Numeric and string ids are both accepted, so "7" matches request 7. A null id
                // becomes 0, which never matches because ids start at 1.
                int id = idProp.ValueKind == JsonValueKind.Number ? (int)idProp.GetInt64() : int.Parse(idProp.GetString() ?? "0");

                TaskCompletionSource<JsonElement> tcs;
                lock (_lock)
                {
                    // The entry is removed under the lock, so only one reply can claim a given id.
                    if (_pendingRequests.TryGetValue(id, out tcs))
                        _pendingRequests.Remove(id);
                }

                // Replies for unknown or already timed-out ids are dropped.
                if (tcs != null)
                {
                    // Clone is needed because the caller disposes the document as soon as this
                    // returns.
                    tcs.TrySetResult(root.Clone());
                }
            }
            else if (root.TryGetProperty("method", out var methodProp))
            {
                Log("debug", $"MCP 通知: {methodProp.GetString()}");
            }
        }

        private async Task ReadStderrLoopAsync()
        {
            // Any read error ends the loop quietly, since stderr only feeds logging.
            try
            {
                while (_process != null && !_process.HasExited)
                {
                    var line = await _process.StandardError.ReadLineAsync().ConfigureAwait(false);
                    if (line == null) break;

                    // A line that contains "error" in any letter case is logged at error level;
                    // every other line is treated as info.
                    var level = (line.Contains("error", StringComparison.OrdinalIgnoreCase) || line.Contains("Error"))
                        ? "error" : "info";

                    // 频率限制：避免高频 stderr 刷屏
                    int now = Environment.TickCount;
                    // Example: the first two info lines are logged. From the third on, lines are
                    // counted and dropped until more than 1000 ms have passed since the last
                    // logged line; then a single summary reports the count, including the current
                    // line, and the counter returns to 0.
                    if (level != "error" && Interlocked.Increment(ref _stderrCount) > 2)
                    {
                        if (now - _lastStderrLogTick > 1000)
                        {
                            var suppressed = Interlocked.Exchange(ref _stderrCount, 0);
                            Log("info", $"stderr: (已抑制 {suppressed} 条非error消息)");
                            _lastStderrLogTick = now;
                        }
                        continue;
                    }

                    if (level == "error") Interlocked.Exchange(ref _stderrCount, 0);
                    // Every logged line restarts the 1000 ms window, and an error line has already
                    // reset the counter above.
                    _lastStderrLogTick = now;

                    // 截断过长的 info 级别 stderr
                    if (level == "info" && line.Length > 200) line = line.Substring(0, 200) + "...";

                    // Info lines longer than 200 characters were already shortened to 200 plus
                    // "..." just above.
                    Log(level, $"stderr: {line.Truncate(500)}");
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Interlocked makes concurrent callers get distinct ids.
        /// </summary>
        private int NextId() => Interlocked.Increment(ref _requestId);

        private static int GetRequestId(object request)
        {
            // The anonymous request is round-tripped through JSON to read its id; an object
            // without an "id" member makes GetProperty throw KeyNotFoundException.
            var json = JsonSerializer.Serialize(request);
            using var doc = JsonDocument.Parse(json);
            var idProp = doc.RootElement.GetProperty("id");
            return idProp.ValueKind == JsonValueKind.Number ? (int)idProp.GetInt64() : int.Parse(idProp.GetString() ?? "0");
        }

        /// <summary>
        /// OnStatusChanged is raised synchronously on the thread that changed the status, which can
        /// be the process Exited thread or the read loop.
        /// </summary>
        private void SetStatus(McpClientStatus status)
        {
            _status = status;
            OnStatusChanged?.Invoke(status);
        }

        private void Log(string level, string message)
        {
            // Example: skill "web" and message "ready" produce "[ExtMCP:web] ready".
            OnLog?.Invoke(level, $"[ExtMCP:{_skillName}] {message}");
        }

        public void Dispose()
        {
            // Disposal blocks on async cleanup. Stdio runs StopAsync, which also logs and sets
            // Stopped, while remote runs only CleanupRemoteAsync and leaves the status unchanged.
            if (_transportType != McpTransportType.Stdio)
            {
                CleanupRemoteAsync().GetAwaiter().GetResult();
            }
            else
            {
                StopAsync().GetAwaiter().GetResult();
            }
            OnLog = null;
            OnStatusChanged = null;
            // _readCts is disposed only here; the field is then null, so a later start creates a
            // new one.
            _readCts?.Dispose();
            _readCts = null;
            try { _httpClient?.Dispose(); } catch { }
        }
    }
}
