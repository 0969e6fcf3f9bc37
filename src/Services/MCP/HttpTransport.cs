/*
 * Sends MCP JSON-RPC messages over Streamable HTTP. ConnectAsync only records the endpoint and
 * clears the session. SendAsync posts each message and turns the reply body into one JSON element.
 * DisconnectAsync ends the session. The session id taken from any response header is kept in
 * _sessionId and sent back on every later POST and on the closing DELETE, so ConnectAsync must run
 * first; SendAsync throws while no URL is set. Replies arrive either as plain JSON or as an SSE
 * body that ParseEventStream scans, and parse warnings go out through OnLog.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// Streamable HTTP 传输 — 每条 JSON-RPC 消息 POST 到同一 URL，
    /// 响应直接在 POST 的回复体中返回（application/json 或 text/event-stream）。
    /// 服务端下发的 Mcp-Session-Id 在后续请求中回传。
    /// </summary>
    public class HttpTransport : IDisposable
    {
        private readonly HttpClient _httpClient;
        private string? _url;
        /// <summary>
        /// Stays null until a response carries an Mcp-Session-Id header; ConnectAsync and
        /// DisconnectAsync reset it.
        /// </summary>
        private string? _sessionId;

        /// <summary>
        /// Receives (level, message) pairs, such as "warn" when an SSE event fails to parse.
        /// </summary>
        public event Action<string, string>? OnLog;

        public bool IsConnected { get; private set; }

        public HttpTransport(HttpClient httpClient)
        {
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        }

        /// <summary>Streamable HTTP 无长连接，只记下端点</summary>
        public Task ConnectAsync(string url, CancellationToken ct = default)
        {
            _url = url;
            _sessionId = null;
            // Set without any network call, so true here only means an endpoint is stored.
            IsConnected = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// POST 一条消息；有响应体时返回其中的 JSON-RPC 消息，通知（202/空体）返回 null
        /// </summary>
        public async Task<JsonElement?> SendAsync(string jsonMessage, CancellationToken ct = default)
        {
            if (_url == null)
                throw new InvalidOperationException("HTTP传输未连接");

            using var request = new HttpRequestMessage(HttpMethod.Post, _url)
            {
                Content = new StringContent(jsonMessage, Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            if (_sessionId != null)
                request.Headers.TryAddWithoutValidation("Mcp-Session-Id", _sessionId);

            // ResponseHeadersRead lets this call return once the headers arrive; the body is read
            // further down.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // If several header values come back, the last one wins and replaces any earlier
            // session id.
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var ids))
                foreach (var id in ids) _sessionId = id;

            // 202 Accepted is how the server acknowledges a notification, so it returns null
            // before the success check; an empty body also yields null below.
            if (response.StatusCode == System.Net.HttpStatusCode.Accepted)
                return null;
            response.EnsureSuccessStatusCode();

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body))
                return null;

            // A reply with no Content-Type falls through to the plain JSON branch.
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            if (mediaType.Equals("text/event-stream", StringComparison.OrdinalIgnoreCase))
                return ParseEventStream(body);

            using var doc = JsonDocument.Parse(body);
            // Clone lets the element outlive the JsonDocument disposed at the end of this method.
            return doc.RootElement.Clone();
        }

        /// <summary>从 SSE 格式的回复体中取出带 id 的那条 JSON-RPC 响应（没有则取最后一条）</summary>
        private JsonElement? ParseEventStream(string body)
        {
            JsonElement? last = null;
            var data = new StringBuilder();
            // Appending a blank line means the last event still ends in an empty line and is
            // dispatched, even when the body stops right after its final data line.
            foreach (var rawLine in (body + "\n\n").Split('\n'))
            {
                // Strips the CR left over from CRLF line endings.
                var line = rawLine.TrimEnd('\r');
                if (line.StartsWith("data:", StringComparison.Ordinal))
                {
                    // Drops the five-character "data:" prefix and any leading spaces; successive
                    // data lines of one event are joined with nothing between them.
                    data.Append(line.Substring(5).TrimStart());
                    continue;
                }
                // Only an empty line with buffered data ends an event; event:, id: and other
                // non-data lines are skipped.
                if (line.Length != 0 || data.Length == 0) continue;
                try
                {
                    using var doc = JsonDocument.Parse(data.ToString());
                    last = doc.RootElement.Clone();
                    // The first event that has an id is returned as the reply, so earlier events
                    // without an id, such as notifications, are passed over; if none has an id,
                    // the last parsed event is returned.
                    if (last.Value.TryGetProperty("id", out _)) return last;
                }
                catch (JsonException ex)
                {
                    // After a bad event the buffer is still cleared and scanning goes on with the
                    // next event.
                    Log("warn", "HTTP MCP 事件解析失败: " + ex.Message);
                }
                data.Clear();
            }
            return last;
        }

        /// <summary>结束会话：有会话标识时按规范发送 DELETE</summary>
        public async Task DisconnectAsync()
        {
            IsConnected = false;
            // A DELETE is sent only once a session id exists; any failure is swallowed so that
            // disconnecting always finishes and clears the id.
            if (_url != null && _sessionId != null)
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Delete, _url);
                    request.Headers.TryAddWithoutValidation("Mcp-Session-Id", _sessionId);
                    using var _ = await _httpClient.SendAsync(request).ConfigureAwait(false);
                }
                catch { }
            }
            _sessionId = null;
        }

        private void Log(string level, string message)
        {
            OnLog?.Invoke(level, message);
        }

        public void Dispose()
        {
            // Waits synchronously for DisconnectAsync, so an open session gets its DELETE before
            // disposal returns.
            DisconnectAsync().GetAwaiter().GetResult();
        }
    }
}
