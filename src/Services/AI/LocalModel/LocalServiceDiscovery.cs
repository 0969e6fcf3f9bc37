/*
 * Probes fixed loopback ports for OpenAI-compatible inference servers. ScanAsync runs
 * ScanPortAsync on every port at once and sorts each outcome into found services or blocked ports;
 * a port with nothing listening ends up in neither list. ScanPortAsync sends GET /v1/models under
 * a 4-second limit. It reuses the API key of a registered non-built-in provider on the same
 * loopback port and sorts 401/403 answers by calling /health. It parses model ids and, on a hit,
 * reads the context window from /props. EnrichAsync is a separate, later step that runs
 * OpenAiCompatProbe against a ProviderConfig and copies the detected capabilities into it and into
 * the candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.AI.LocalModel
{
    /// <summary>在本机端口上找到的 OpenAI 兼容推理服务。</summary>
    public class LocalServiceCandidate
    {
        public string DisplayName { get; set; } = "";
        /// <summary>形如 http://127.0.0.1:8080/v1。</summary>
        public string BaseUrl { get; set; } = "";
        public int Port { get; set; }
        public List<string> Models { get; set; } = new();
        /// <summary>服务报告的上下文窗口（/props 的 n_ctx），0 = 未报告。</summary>
        public int ContextTokens { get; set; }
        /// <summary>EnrichAsync 是否测到了工具/思考能力。</summary>
        public bool CapabilitiesProbed { get; set; }
    }

    /// <summary>
    /// 端口上有东西在监听、但没拿到模型清单。Reason：needs-key（401/403 而 /health 能通）、
    /// no-answer（几秒内没回应）、not-openai（其它）。
    /// </summary>
    public class LocalScanBlockedPort
    {
        public int Port { get; set; }
        public string Reason { get; set; } = "";
        public string Text { get; set; } = "";
    }

    public class LocalScanResult
    {
        public List<LocalServiceCandidate> Found { get; set; } = new();
        public List<LocalScanBlockedPort> Blocked { get; set; } = new();
    }

    /// <summary>
    /// 检测本机常见推理服务端口：8080（llama.cpp server）、11434（Ollama）、1234（LM Studio）。
    /// 每个端口 GET /v1/models；已登记的同端口服务带上它的 Key。
    /// </summary>
    public static class LocalServiceDiscovery
    {
        /// <summary>
        /// Task.WhenAll returns results in input order, so this order is also the order of entries
        /// in Found and Blocked.
        /// </summary>
        public static readonly int[] Ports = { 8080, 11434, 1234 };
        /// <summary>
        /// Applied to each request through its own linked token source, because the HttpClient
        /// below has no timeout of its own.
        /// </summary>
        private static readonly TimeSpan ScanTimeout = TimeSpan.FromSeconds(4);

        public static async Task<LocalScanResult> ScanAsync(List<ProviderConfig> known, CancellationToken ct = default)
        {
            // A null known list is replaced by an empty one, so no request carries an
            // Authorization header. Cancellation by the caller's token is not swallowed by the
            // port scans and surfaces from WhenAll.
            var results = await Task.WhenAll(Ports.Select(p => ScanPortAsync(p, known ?? new List<ProviderConfig>(), ct)));
            var scan = new LocalScanResult();
            foreach (var (found, blocked) in results)
            {
                if (found != null) scan.Found.Add(found);
                if (blocked != null) scan.Blocked.Add(blocked);
            }
            return scan;
        }

        /// <summary>
        /// 对已登记的服务做一次完整探测（同 OpenAiCompatProbe），把工具、思考、思考参数样式和上下文窗口写进 cfg。
        /// 没测出能力时 candidate.CapabilitiesProbed 为 false，cfg 不变。
        /// </summary>
        public static async Task EnrichAsync(LocalServiceCandidate candidate, ProviderConfig cfg, CancellationToken ct = default)
        {
            // A failed probe leaves both cfg and candidate untouched.
            var result = await OpenAiCompatProbe.ProbeAsync(cfg, ct);
            if (!result.Ok) return;

            // Each field is copied only when the probe reported a value, so anything undetected
            // keeps cfg's existing setting.
            if (result.ContextTokens is { } ctx)
            {
                cfg.MaxContextTokens = ctx;
                candidate.ContextTokens = ctx;
            }
            if (result.SupportsToolCall is { } tools) cfg.SupportsToolCall = tools;
            if (result.SupportsThinking is { } thinking)
            {
                cfg.SupportsThinking = thinking;
                // ThinkingStyle is overwritten only when thinking is supported; a false result
                // keeps the earlier style.
                if (thinking) cfg.ThinkingStyle = result.ThinkingStyle;
            }
            // A reported context size alone does not count: a probe that found neither tool nor
            // thinking support leaves this false even though ContextTokens was updated.
            candidate.CapabilitiesProbed = result.SupportsToolCall != null || result.SupportsThinking != null;
        }

        private static async Task<(LocalServiceCandidate? Found, LocalScanBlockedPort? Blocked)> ScanPortAsync(
            int port, List<ProviderConfig> known, CancellationToken ct)
        {
            var root = $"http://127.0.0.1:{port}";
            // Built-in providers are excluded; the first match supplies both the key and the
            // display name.
            var registered = known.FirstOrDefault(p => !p.IsBuiltIn && IsSamePort(p.BaseUrl, port));
            // An infinite client timeout leaves the linked token sources as the only bound on each
            // request. The client lives until the method returns, so the /health and /props calls
            // reuse it and its Authorization header.
            using var client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
            if (!string.IsNullOrWhiteSpace(registered?.ApiKey))
                client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + registered!.ApiKey.Trim());

            HttpStatusCode status;
            string body;
            // Combines the caller's token with ScanTimeout, so the catch below can tell a caller
            // cancellation from the 4-second limit expiring.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(ScanTimeout);
                try
                {
                    using var resp = await client.GetAsync(root + "/v1/models", cts.Token);
                    status = resp.StatusCode;
                    body = await resp.Content.ReadAsStringAsync(cts.Token);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // The caller did not cancel, so ScanTimeout fired: something was reachable but
                    // sent no complete answer in time.
                    return (null, Blocked(port, "no-answer"));
                }
                catch (HttpRequestException)
                {
                    return (null, null); // 没有服务在监听
                }
            }

            // On 401/403, a successful /health marks the port needs-key and anything else marks it
            // not-openai; a registered key that the server rejects also ends up here.
            if (status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return (null, Blocked(port, await HealthOkAsync(client, root, ct) ? "needs-key" : "not-openai"));

            // Any other status, or a body without a data array, is reported as not-openai.
            var models = status == HttpStatusCode.OK ? ReadModelIds(body) : null;
            if (models == null)
                return (null, Blocked(port, "not-openai"));

            // DisplayName takes the registered provider's non-empty name, else a per-port default;
            // ContextTokens stays 0 when /props yields nothing.
            return (new LocalServiceCandidate
            {
                DisplayName = registered?.DisplayName is { Length: > 0 } name ? name : DefaultName(port),
                BaseUrl = root + "/v1",
                Port = port,
                Models = models,
                ContextTokens = await ReadContextAsync(client, root, ct)
            }, null);
        }

        private static LocalScanBlockedPort Blocked(int port, string reason)
            => new() { Port = port, Reason = reason, Text = $"127.0.0.1:{port}" };

        private static string DefaultName(int port) => port switch
        {
            8080 => "本机 llama.cpp 服务",
            11434 => "本机 Ollama 服务",
            1234 => "本机 LM Studio 服务",
            _ => $"本机服务（{port}）"
        };

        /// <summary>
        /// Uri.TryCreate fails on null or relative text, so those never match. A URL without an
        /// explicit port gets the scheme default, such as 80 for http, and so does not match these
        /// ports.
        /// </summary>
        private static bool IsSamePort(string? baseUrl, int port)
            => Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
               && (uri.IsLoopback || uri.Host == "127.0.0.1") && uri.Port == port;

        /// <summary>data[].id 列表；不是 OpenAI 模型清单的结构时返回 null。</summary>
        private static List<string>? ReadModelIds(string body)
        {
            // Entries that are not objects, lack a string id, or have a blank id are skipped. An
            // empty data array gives an empty list, which still counts as a found service.
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
                    return null;
                return data.EnumerateArray()
                    .Where(m => m.ValueKind == JsonValueKind.Object && m.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    .Select(m => m.GetProperty("id").GetString()!)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList();
            }
            catch (JsonException)
            {
                // Bodies that are not JSON at all make the port count as not-openai.
                return null;
            }
        }

        private static async Task<bool> HealthOkAsync(HttpClient client, string root, CancellationToken ct)
        {
            // Has its own 4-second budget; any failure other than caller cancellation counts as
            // unhealthy.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ScanTimeout);
            try
            {
                using var resp = await client.GetAsync(root + "/health", cts.Token);
                return resp.IsSuccessStatusCode;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                return false;
            }
        }

        /// <summary>llama.cpp 的 /props 给出 n_ctx（顶层或 default_generation_settings 下）；其它服务返回 0。</summary>
        private static async Task<int> ReadContextAsync(HttpClient client, string root, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ScanTimeout);
            try
            {
                using var resp = await client.GetAsync(root + "/props", cts.Token);
                if (!resp.IsSuccessStatusCode) return 0;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(cts.Token));
                var el = doc.RootElement;
                // The top-level n_ctx wins; a missing, non-integer, zero or negative value falls
                // through to the nested settings.
                if (el.TryGetProperty("n_ctx", out var n) && n.TryGetInt32(out var top) && top > 0) return top;
                if (el.TryGetProperty("default_generation_settings", out var d) && d.ValueKind == JsonValueKind.Object
                    && d.TryGetProperty("n_ctx", out var n2) && n2.TryGetInt32(out var nested) && nested > 0) return nested;
                return 0;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // Timeouts, network errors and malformed JSON all give 0, meaning not reported.
                return 0;
            }
        }
    }
}
