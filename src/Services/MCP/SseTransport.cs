/*
 * Connects to a server over Server-Sent Events: a GET stream carries events, and JSON-RPC messages
 * go out by POST to an endpoint the stream announces. ConnectAsync opens the stream and starts
 * ReadSseLoopAsync, which builds events from lines and hands them to ProcessSseEvent. That method
 * either records the POST endpoint or raises OnMessage with the parsed JSON. SendAsync first waits
 * for the endpoint, and callers may store a TaskCompletionSource per request id and complete it
 * through TryDispatchResponse. When the stream drops, reconnection is tried up to three times with
 * growing delays, and DisconnectAsync cancels the loop and any waiting requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// SSE (Server-Sent Events) 传输实现 — 基于字典的请求-响应关联。
    /// POST 到 endpoint 返回 202 Accepted，响应通过 SSE 流的 event: message 推送。
    /// </summary>
    public class SseTransport : IDisposable
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Maps JSON-RPC request ids to their waiting completion sources; every read and write
        /// takes _lock because the read loop and callers run on different threads.
        /// </summary>
        private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pendingRequests = new();
        private readonly object _lock = new();
        private CancellationTokenSource? _readCts;
        private Task? _readLoopTask;
        private string? _baseUrl;
        private string? _postEndpoint;
        /// <summary>
        /// Each connection gets a new one; it completes when an endpoint event arrives, when the
        /// 10-second fallback fires, or it is cancelled when the GET fails.
        /// </summary>
        private TaskCompletionSource<bool>? _endpointReceivedTcs;
        private bool _disposed;

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// 服务端 URL (GET 端点)
        /// </summary>
        public string? BaseUrl => _baseUrl;

        /// <summary>
        /// POST 端点 URL 由 event: endpoint 动态设置
        /// </summary>
        public string? PostEndpoint => _postEndpoint;

        /// <summary>
        /// 所有消息统一入口（通知、requestId、事件）
        /// </summary>
        public event Action<JsonElement>? OnMessage;

        /// <summary>
        /// 日志事件
        /// </summary>
        public event Action<string, string>? OnLog;

        public SseTransport(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>
        /// Together with _reconnectAttempts this caps the reconnect chain at three tries; each
        /// successful connection sets the counter back to zero.
        /// </summary>
        private const int MaxReconnectAttempts = 3;
        private int _reconnectAttempts;

        /// <summary>
        /// 尝试建立 SSE GET 连接，启动读取循环
        /// </summary>
        public async Task ConnectAsync(string url, CancellationToken ct = default)
        {
            _baseUrl = url;
            _reconnectAttempts = 0;
            await ConnectInternalAsync(ct).ConfigureAwait(false);
        }

        /// <summary>
        /// 内部连接方法（供 ConnectAsync 和 TryReconnectAsync 共用）
        /// </summary>
        private async Task ConnectInternalAsync(CancellationToken ct)
        {
            // A fresh source per connection makes SendAsync wait for the endpoint of the current
            // stream rather than a completed one from an earlier connection.
            _endpointReceivedTcs = new TaskCompletionSource<bool>();
            // The linked source lets both the caller's token and DisconnectAsync stop the request,
            // the read loop and the endpoint wait.
            _readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            var request = new HttpRequestMessage(HttpMethod.Get, _baseUrl!);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

            HttpResponseMessage response;
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body can be read as a
                // live stream instead of being buffered to the end.
                response = await _httpClient
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _readCts.Token)
                    .ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
            }
            catch
            {
                // Cancelling the endpoint source releases any SendAsync already waiting on it;
                // SendAsync swallows the cancellation and falls back to _baseUrl.
                _endpointReceivedTcs?.TrySetCanceled();
                throw;
            }

            IsConnected = true;
            _reconnectAttempts = 0;
            // The loop is started without awaiting so that it runs for the life of the connection
            // while this method goes on to wait for the endpoint event.
            _readLoopTask = ReadSseLoopAsync(response, _readCts.Token);

            // 等待 endpoint event（10 秒超时）
            var timeoutTask = Task.Delay(TimeSpan.FromSeconds(10), _readCts.Token);
            if (await Task.WhenAny(_endpointReceivedTcs.Task, timeoutTask).ConfigureAwait(false) == timeoutTask)
            {
                Log("warn", "等待SSE endpoint事件超时，将使用baseUrl作为POST端点");
                // With no endpoint event, posts go to the same URL as the GET stream.
                _postEndpoint = _baseUrl;
                _endpointReceivedTcs.TrySetResult(true);
            }
        }

        /// <summary>
        /// SSE 流式读取循环
        /// </summary>
        private async Task ReadSseLoopAsync(HttpResponseMessage response, CancellationToken ct)
        {
            try
            {
                using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                // ReadLineAsync takes no token here, so disposing the stream on cancellation is
                // what unblocks a pending read and ends the loop.
                using var registration = ct.Register(() => stream.Dispose());
                var eventType = "";
                var dataBuilder = new StringBuilder();
                string? line;

                // Lines are collected per SSE framing: event: sets the type, data: lines
                // accumulate, and a blank line dispatches the event.
                while (!ct.IsCancellationRequested)
                {
                    line = await reader.ReadLineAsync().ConfigureAwait(false);

                    // A null line means the server closed the stream; the loop hands over to the
                    // reconnect logic and then ends.
                    if (line == null)
                    {
                        Log("warn", "SSE流关闭，尝试重连...");
                        await TryReconnectAsync().ConfigureAwait(false);
                        return;
                    }

                    if (line.StartsWith("event:"))
                    {
                        eventType = line.Substring(6).Trim();
                    }
                    else if (line.StartsWith("data:"))
                    {
                        // Several data lines in one event are joined with a newline, so "data: a"
                        // followed by "data: b" yields "a\nb".
                        if (dataBuilder.Length > 0)
                            dataBuilder.Append('\n');
                        dataBuilder.Append(line.Substring(5).Trim());
                    }
                    else if (line.Length == 0)
                    {
                        if (dataBuilder.Length > 0)
                        {
                            var data = dataBuilder.ToString();
                            dataBuilder.Clear();
                            ProcessSseEvent(eventType, data);
                        }
                        // The event type resets at every blank line, even when no data was
                        // collected, so a later event without an event: line is processed with an
                        // empty type.
                        eventType = "";
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // 正常停止
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // 正常停止（流已随取消关闭）
            }
            catch (HttpRequestException ex)
            {
                Log("warn", $"SSE HTTP异常: {ex.Message}");
                await TryReconnectAsync().ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                Log("warn", $"SSE IO异常: {ex.Message}");
                await TryReconnectAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("error", $"SSE读取异常: {ex.Message}");
            }
            finally
            {
                // After a reconnect, _readCts belongs to the new connection, so this old loop must
                // not clear IsConnected; only the loop that owns the current token does.
                if (_readCts?.Token == ct)
                    IsConnected = false;
            }
        }

        /// <summary>
        /// 尝试断线重连（指数退避，最多 MaxReconnectAttempts 次）
        /// </summary>
        private async Task TryReconnectAsync()
        {
            if (_reconnectAttempts >= MaxReconnectAttempts)
            {
                Log("error", $"SSE重连失败，已达最大尝试次数({MaxReconnectAttempts})");
                return;
            }

            _reconnectAttempts++;
            // The delay doubles with each attempt: attempt 1 waits 2^1 = 2 seconds, attempt 2
            // waits 4, attempt 3 waits 8.
            double delaySec = Math.Pow(2, _reconnectAttempts); // 2s, 4s, 8s
            Log("info", $"SSE连接断开，{delaySec}s后进行第{_reconnectAttempts}/{MaxReconnectAttempts}次重连...");

            try
            {
                // Waiting on the current read token lets DisconnectAsync cut the back-off short,
                // in which case no reconnect happens.
                await Task.Delay(TimeSpan.FromSeconds(delaySec), _readCts?.Token ?? CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            try
            {
                // CancellationToken.None means the new connection is not tied to the token
                // originally passed to ConnectAsync; only DisconnectAsync can stop it.
                await ConnectInternalAsync(CancellationToken.None).ConfigureAwait(false);
                Log("info", $"SSE重连成功 (第{_reconnectAttempts}次)");

                // 重连成功后，清理可能残留的 pending 任务
                lock (_lock)
                {
                    // Requests registered before the drop are cancelled, so their awaiters see a
                    // cancellation instead of waiting on responses from the old stream.
                    foreach (var kvp in _pendingRequests)
                    {
                        if (!kvp.Value.Task.IsCompleted)
                            kvp.Value.TrySetCanceled();
                    }
                    _pendingRequests.Clear();
                }
            }
            catch (Exception ex)
            {
                Log("error", $"SSE重连失败: {ex.Message}");
                IsConnected = false;
                // A failed attempt schedules the next one with a longer delay; the chain ends once
                // the attempt counter reaches MaxReconnectAttempts.
                await TryReconnectAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 处理单条 SSE event，支持 event: endpoint 和 JSON-RPC 消息分发
        /// </summary>
        private void ProcessSseEvent(string eventType, string data)
        {
            // event: endpoint — 设置 POST 端点
            if (string.Equals(eventType, "endpoint", StringComparison.OrdinalIgnoreCase))
            {
                _postEndpoint = data.Trim();
                if (!_postEndpoint.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    && !_postEndpoint.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                    && _baseUrl != null)
                {
                    _postEndpoint = new Uri(new Uri(_baseUrl), _postEndpoint).ToString();
                }
                Log("info", $"SSE端点已设置: {_postEndpoint}");
                // Completing this source releases any SendAsync calls that are waiting for the
                // endpoint.
                _endpointReceivedTcs?.TrySetResult(true);
                return;
            }

            // Events of any type other than endpoint are treated the same way, as JSON payloads;
            // an empty payload is dropped.
            if (string.IsNullOrWhiteSpace(data))
                return;

            try
            {
                using var doc = JsonDocument.Parse(data);
                // Clone copies the element out of the JsonDocument, which is disposed at the end
                // of this block, so subscribers can keep it.
                var root = doc.RootElement.Clone();
                // No pending request is matched here; linking a message to its request id is left
                // to whoever calls TryDispatchResponse.
                OnMessage?.Invoke(root);
            }
            catch (JsonException)
            {
                // data 不是 JSON（纯文本帧等），忽略
            }
        }

        /// <summary>
        /// 发送 JSON-RPC 消息到 SSE 端点。
        /// 等待 endpoint event 后，向 POST 端点发送请求。
        /// 202 Accepted 表示请求已接受，响应会通过 SSE 流返回。
        /// 非 202 状态码时尝试解析 JSON 响应体。
        /// </summary>
        public async Task<JsonElement?> SendAsync(string jsonMessage, CancellationToken ct = default)
        {
            // 等待 endpoint event（最多等待已设置的 TCS）
            if (_endpointReceivedTcs != null)
            {
                try
                {
                    // The wait does not observe ct. It ends when ConnectInternalAsync sets the
                    // endpoint, takes its 10-second fallback or fails.
                    await _endpointReceivedTcs.Task.ConfigureAwait(false);
                }
                catch { }
            }

            // If no endpoint event has been seen, the stream URL itself is used for the POST.
            var postUrl = _postEndpoint ?? _baseUrl;
            if (postUrl == null)
                throw new InvalidOperationException("SSE传输未连接，无可用POST端点");

            var content = new StringContent(jsonMessage, Encoding.UTF8, "application/json");
            var response = await _httpClient.PostAsync(postUrl, content, ct).ConfigureAwait(false);

            // 202 means the reply will come later on the SSE stream through OnMessage, so the
            // caller receives null.
            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                return null; // 异步响应，通过 SSE 流返回

            // Any other non-success status throws HttpRequestException; success codes other than
            // 202 may carry the reply directly in the body.
            response.EnsureSuccessStatusCode();

            // 非 202 状态码：尝试解析 JSON 响应体
            var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(responseBody))
                return null;

            // The cloned root stays valid after the document is disposed by the using declaration.
            using var doc = JsonDocument.Parse(responseBody);
            return doc.RootElement.Clone();
        }

        /// <summary>
        /// 注册一个正在等待响应的请求
        /// </summary>
        public void RegisterPendingRequest(int id, TaskCompletionSource<JsonElement> tcs)
        {
            lock (_lock)
            {
                // Registering the same id again replaces the earlier source, which is then never
                // completed by this class.
                _pendingRequests[id] = tcs;
            }
        }

        /// <summary>
        /// 尝试分发响应消息到正在等待的请求
        /// </summary>
        /// <returns>是否匹配到待处理请求</returns>
        public bool TryDispatchResponse(JsonElement root)
        {
            if (!root.TryGetProperty("id", out var idEl))
                return false;

            int id;
            // Numeric ids are cast to int; a string id that does not parse as an int becomes -1,
            // and ids of other kinds such as null are not dispatched.
            if (idEl.ValueKind == JsonValueKind.Number)
                id = (int)idEl.GetInt64();
            else if (idEl.ValueKind == JsonValueKind.String)
                id = int.TryParse(idEl.GetString(), out var parsed) ? parsed : -1;
            else
                return false;

            TaskCompletionSource<JsonElement>? tcs;
            lock (_lock)
            {
                // Removing the entry inside the lock means a response completes its request at
                // most once, even if the same id arrives twice.
                if (_pendingRequests.TryGetValue(id, out tcs))
                    _pendingRequests.Remove(id);
            }

            if (tcs != null)
            {
                // The result is set outside the lock, so continuations of the awaiting caller do
                // not run while _lock is held.
                tcs.TrySetResult(root.Clone());
                return true;
            }
            return false;
        }

        /// <summary>
        /// 断开 SSE 连接，取消读取循环
        /// </summary>
        public async Task DisconnectAsync()
        {
            // Cancellation comes first, then awaiting the loop, and waiting requests are cancelled
            // only after that, so no response can be dispatched after the map is cleared.
            IsConnected = false;
            try
            {
                _readCts?.Cancel();
            }
            catch { }

            if (_readLoopTask != null)
            {
                try
                {
                    await _readLoopTask.ConfigureAwait(false);
                }
                catch { }
            }

            lock (_lock)
            {
                foreach (var kvp in _pendingRequests)
                {
                    if (!kvp.Value.Task.IsCompleted)
                        kvp.Value.TrySetCanceled();
                }
                _pendingRequests.Clear();
            }

            _readLoopTask = null;
        }

        private void Log(string level, string message)
        {
            OnLog?.Invoke(level, message);
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing; the first one blocks until DisconnectAsync has
            // finished before the token source is released.
            if (_disposed) return;
            _disposed = true;
            DisconnectAsync().GetAwaiter().GetResult();
            _readCts?.Dispose();
            _readCts = null;
        }

    }
}
