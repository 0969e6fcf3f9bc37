/*
 * Sends HTTP requests through one shared HttpClient that sits on a pooled SocketsHttpHandler and
 * has a 15-second timeout. Each GET or POST helper builds an HttpRequestMessage and attaches
 * either a raw "token" header or a Bearer Authorization header. POST bodies are serialized to
 * UTF-8 JSON. The helper then hands the request to SendAsync. SendAsync chooses the client by
 * timeout: a value above 15 seconds gets a short-lived HttpClient over the same handler, while a
 * shorter value adds a cancellation token on the shared client.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace AcademicPaperAssistant.Services
{
    public static class HttpClientManager
    {
        /// <summary>
        /// Serves every request whose timeout is at most the default, and its Timeout caps each
        /// call made through it at 15 seconds.
        /// </summary>
        private static readonly HttpClient _client;

        /// <summary>
        /// Shared by the default client and by each temporary long-timeout client, so they all draw
        /// from one connection pool. Connections are recycled after 5 minutes, dropped after 2 idle
        /// minutes, and capped at 10 per server.
        /// </summary>
        private static readonly SocketsHttpHandler _sharedHandler;

        private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        static HttpClientManager()
        {
            _sharedHandler = new SocketsHttpHandler
            {
                PooledConnectionLifetime    = TimeSpan.FromMinutes(5),
                PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
                MaxConnectionsPerServer     = 10,
            };

            _client = new HttpClient(_sharedHandler)
            {
                Timeout = DefaultTimeout
            };

            // 设置默认请求头
            _client.DefaultRequestHeaders.UserAgent.ParseAdd("WeldaniaResearch/2.0");
        }

        /// <summary>
        /// 发送 GET 请求，可选添加 token 头
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsync(string url, string? token = null, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            AddTokenHeader(request, token);
            try
            {
                return await SendAsync(request, timeout).ConfigureAwait(false);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// 发送 POST JSON 请求，可选添加 token 头
        /// </summary>
        public static async Task<HttpResponseMessage> PostJsonAsync(string url, object body, string? token = null, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            AddTokenHeader(request, token);
            // Default JsonSerializer options are used, so property names keep the casing they have
            // on the object.
            var json = JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            try
            {
                return await SendAsync(request, timeout).ConfigureAwait(false);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// 发送流式 GET 请求（用于 SSE）
        /// </summary>
        public static async Task<HttpResponseMessage> GetStreamAsync(string url, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            try
            {
                // ResponseHeadersRead returns as soon as the headers arrive, so the caller can
                // read the body as a stream. No token header is added on this path.
                return await SendAsync(request, timeout, completionOption: HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// 发送 POST JSON 请求，使用 Bearer 认证
        /// </summary>
        public static async Task<HttpResponseMessage> PostJsonWithBearerAsync(string url, object body, string bearerToken, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            // The Bearer value is applied exactly as passed; unlike AddTokenHeader there is no
            // empty check.
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            var json = JsonSerializer.Serialize(body);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            try
            {
                return await SendAsync(request, timeout).ConfigureAwait(false);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// 发送 GET 请求，使用 Bearer 认证
        /// </summary>
        public static async Task<HttpResponseMessage> GetWithBearerAsync(string url, string bearerToken, TimeSpan? timeout = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            try
            {
                return await SendAsync(request, timeout).ConfigureAwait(false);
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// 通用发送方法，支持自定义超时
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, TimeSpan? timeout = null, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead)
        {
            // _client could not honour a longer timeout, because its own 15-second Timeout would
            // fire first. A throwaway client with the longer Timeout is made instead, and
            // disposeHandler: false keeps the shared pool alive when it is disposed. For example,
            // 60 seconds takes this branch and 5 seconds takes the shortCts path.
            if (timeout.HasValue && timeout.Value > DefaultTimeout)
            {
                using var longClient = new HttpClient(_sharedHandler, disposeHandler: false)
                {
                    Timeout = timeout.Value
                };
                using var cts = new CancellationTokenSource(timeout.Value);
                return await longClient.SendAsync(request, completionOption, cts.Token).ConfigureAwait(false);
            }
            // With no timeout given, only _client's own 15-second Timeout applies.
            if (!timeout.HasValue) return await _client.SendAsync(request, completionOption).ConfigureAwait(false);
            // A timeout of 15 seconds or less is enforced by this token, and the client's
            // 15-second limit still stands as the upper bound.
            using var shortCts = new CancellationTokenSource(timeout.Value);
            return await _client.SendAsync(request, completionOption, shortCts.Token).ConfigureAwait(false);
        }

        /// <summary>
        /// Adds the custom "token" header without format validation, and only for a non-empty
        /// token; null or empty leaves the request unchanged.
        /// </summary>
        private static void AddTokenHeader(HttpRequestMessage request, string? token)
        {
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation("token", token);
            }
        }
    }
}
