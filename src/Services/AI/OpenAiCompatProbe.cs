/*
 * Checks an OpenAI-compatible endpoint in a fixed order and gathers every finding into one
 * EndpointProbeResult that each step writes into. The base URL is normalized first. One
 * HttpClient, carrying the key, is then reused for four steps: a connectivity check, a model-list
 * read, a /props read that can identify a llama.cpp server and its context size, and a small
 * chat/completions trial that offers one tool. The connectivity step is the one that stops the run
 * on failure; the later steps mostly turn problems into notes. Props runs before the trial because
 * the trial sizes max_tokens from the context it found, and models runs before it because the
 * first listed model is the trial's fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// OpenAI 兼容端点预检：填妥地址/Key 后自动探测，
    /// 尽量把能力元数据填成机器可验证的事实而不是用户臆断。
    ///
    /// 探测项：
    /// - 服务类型与思考风格：GET /props（llama.cpp 独有）→ ChatTemplateKwargs + n_ctx；
    /// - 模型列表：GET /v1/models；
    /// - 能力试调用：一次极小的带 tools（指向虚构工具）的 chat/completions，
    ///   请求失败且文案含 tools/function → 不支持工具调用；
    ///   返回含 reasoning_content → 支持思考输出。
    ///
    /// 测得的值都只是“建议预填”，用户可在表单中覆盖任一项。
    /// </summary>
    public static class OpenAiCompatProbe
    {
        /// <summary>
        /// Applies to each health candidate URL separately, so two candidates can take up to 16
        /// seconds in total.
        /// </summary>
        private static readonly TimeSpan HealthTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Shared by the /models fallback in the health step, the model-list step and the props
        /// step; each request gets its own full window.
        /// </summary>
        private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(15);
        // 试调用要后端真生成几个 token：本地小模型加载/编译上下文可能较慢。
        private static readonly TimeSpan TrialTimeout = TimeSpan.FromSeconds(180);

        private static readonly JsonSerializerOptions JsonRead = new() { PropertyNameCaseInsensitive = true };

        // -------------------------------------------------------------- 入口 --

        /// <summary>按已保存的服务配置探测。</summary>
        public static Task<EndpointProbeResult> ProbeAsync(ProviderConfig? cfg, CancellationToken ct = default)
            => ProbeAsync(cfg?.BaseUrl ?? "", cfg?.ApiKey ?? "", cfg?.SelectedModel, ct);

        /// <summary>探测结果，字段为 null 表示“探测失败/未提供，沿用手填与注册表推断”。</summary>
        public static async Task<EndpointProbeResult> ProbeAsync(
            string baseUrl, string? apiKey, string? preferredModel = null, CancellationToken ct = default)
        {
            // Its fields start unset; a field that stays null means the probe learned nothing
            // about it.
            var result = new EndpointProbeResult();

            // A bad URL returns before any network call, with only Error filled in.
            if (!TryNormalizeBase(baseUrl, out var normalized, out var err))
            {
                result.Error = err;
                return result;
            }

            // Headers added by ApplyAuth are client defaults, so every step sends the key; the
            // client is disposed when the probe returns.
            using var client = CreateClient();
            ApplyAuth(client, apiKey);

            // Order matters: the trial step reads Models and ContextTokens, which the earlier
            // steps fill in.
            try
            {
                // 1) 连通性
                if (!await ProbeHealthAsync(client, normalized, result, ct))
                    return result;

                // 2) 模型名（/v1/models）
                await ProbeModelsAsync(client, normalized, result, ct);

                // 3) llama.cpp 标志 + n_ctx（/props 在服务根上，不在 /v1 下）
                await ProbePropsAsync(client, normalized, result, ct);

                // 4) 能力试调用（工具调用 / 思考）
                await ProbeCapabilitiesAsync(client, normalized, preferredModel, result, ct);

                // This line is reached even when later steps only left failure notes, so Ok means
                // the endpoint answered, not that every capability was found.
                result.Ok = true;
            }
            catch (OperationCanceledException)
            {
                // Also catches the 15-second timeouts of the models and props steps, because their
                // filters let OperationCanceledException through; a timeout there is reported as a
                // cancellation.
                result.Error = "探测已取消。";
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        // -------------------------------------------------------------- 步骤 --

        /// <summary>探测连通性：优先 /health（llama.cpp），404 则降级 GET /v1/models（OpenAI 官方）。</summary>
        private static async Task<bool> ProbeHealthAsync(
            HttpClient client, string normalized, EndpointProbeResult result, CancellationToken ct)
        {
            // For "…:8080" this tries "…:8080/health" and then "…:8080/v1/health"; if the base
            // already ends in /v1, WithV1 leaves it unchanged and the same URL is requested twice.
            var candidates = new[] { normalized + "/health", WithV1(normalized) + "/health" };
            foreach (var url in candidates)
            {
                // A new linked source per candidate gives each one the full health timeout while
                // still honouring the caller's token.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(HealthTimeout);
                try
                {
                    using var resp = await client.GetAsync(url, cts.Token);
                    if (resp.IsSuccessStatusCode)
                        return true;
                    // Only a 404 moves on to the next candidate; any other error status, for
                    // example 500, ends the whole probe.
                    if (resp.StatusCode == HttpStatusCode.NotFound)
                        continue; // 该候选不存在健康端点，试下一个
                    result.Error = $"服务返回 {(int)resp.StatusCode} {resp.StatusCode}，请检查地址与 Key。";
                    return false;
                }
                catch (Exception ex)
                {
                    // Timeouts and caller cancellation land here too, so at this stage they become
                    // a connect error rather than the "cancelled" message.
                    result.Error = DescribeConnectError(ex, url);
                    return false;
                }
            }

            // 无 /health 端点时（OpenAI 官方等），以 /v1/models 作连通性兜底。
            using var listCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Reached only when every health candidate returned 404.
            listCts.CancelAfter(ListTimeout);
            try
            {
                using var resp = await client.GetAsync(WithV1(normalized) + "/models", listCts.Token);
                if (resp.IsSuccessStatusCode)
                    return true;
                // 401 and 403 count as reachable: the note asks the user to confirm the key, and
                // the probe goes on.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // 不少云端服务保护 /models，但主调用仍可能成功。
                    result.Notes.Add("服务要求鉴权（" + (int)resp.StatusCode + "），已按可用处理，请确认 Key 正确。");
                    return true;
                }
                result.Error = $"服务返回 {(int)resp.StatusCode} {resp.StatusCode}，请检查地址。";
                return false;
            }
            catch (Exception ex)
            {
                result.Error = DescribeConnectError(ex, WithV1(normalized) + "/models");
                return false;
            }
        }

        /// <summary>
        /// Issues its own GET to /models even when the health fallback already fetched it, and
        /// keeps the string ids from a {"data":[{"id":…}]} body.
        /// </summary>
        private static async Task ProbeModelsAsync(
            HttpClient client, string normalized, EndpointProbeResult result, CancellationToken ct)
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ListTimeout);
            try
            {
                using var resp = await client.GetAsync(WithV1(normalized) + "/models", cts.Token);
                // A non-success status leaves Models untouched and adds only a note; it does not
                // fail the probe.
                if (!resp.IsSuccessStatusCode)
                {
                    result.Notes.Add("该服务不提供 /models 列表，模型名需手动填写。");
                    return;
                }

                var json = await resp.Content.ReadAsStringAsync(cts.Token);
                using var doc = JsonDocument.Parse(json);
                // Any other JSON shape yields no models and no error; the empty-list note below
                // then covers it.
                if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in data.EnumerateArray())
                    {
                        if (item.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
                        {
                            var id = idEl.GetString();
                            // Blank ids are skipped; duplicate ids are not removed.
                            if (!string.IsNullOrWhiteSpace(id))
                                result.Models.Add(id!);
                        }
                    }
                }

                if (result.Models.Count == 0)
                    result.Notes.Add("/models 返回为空，模型名需手动填写。");
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                result.Notes.Add("读取 /models 失败：" + ex.Message);
            }
        }

        private static async Task ProbePropsAsync(
            HttpClient client, string normalized, EndpointProbeResult result, CancellationToken ct)
        {
            // /props sits on the server root, so "…:8080/v1" becomes "…:8080" and the request goes
            // to "…:8080/props".
            var root = normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
                ? normalized[..^3].TrimEnd('/')
                : normalized;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ListTimeout);
            try
            {
                using var resp = await client.GetAsync(root + "/props", cts.Token);
                // No note here, so a server without /props leaves no trace in the result.
                if (!resp.IsSuccessStatusCode)
                    return; // OpenAI 官方等无此端点，属预期

                var json = await resp.Content.ReadAsStringAsync(cts.Token);
                using var doc = JsonDocument.Parse(json);
                var rootEl = doc.RootElement;

                // Set before the llama.cpp check, so a context size is kept even when none of the
                // marker keys appear.
                result.ContextTokens = ReadPropsContext(rootEl);

                // Any one of these three keys is enough to treat the server as llama.cpp and to
                // choose the chat-template thinking style.
                if (HasProp(rootEl, "build_info") || HasProp(rootEl, "chat_template") || HasProp(rootEl, "default_generation_settings"))
                {
                    result.ServerKind = "llama.cpp";
                    result.ThinkingStyle = ThinkingParamStyle.ChatTemplateKwargs;

                    // model_ftype takes precedence, and the label is appended to the note only if
                    // one of the two keys is a string.
                    var ftype = ReadStringProp(rootEl, "model_ftype") ?? ReadStringProp(rootEl, "model_type");
                    result.Notes.Add("检测到 llama.cpp 服务" + (ftype == null ? "" : "（" + ftype + "）"));

                    if (result.ContextTokens == null)
                        result.Notes.Add("/props 未给出 n_ctx，上下文需手动填写。");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Same filter as the models step: only non-cancellation failures become notes.
                result.Notes.Add("读取 /props 失败：" + ex.Message);
            }
        }

        // llama.cpp 的 /props 结构漂移过（旧版顶层 n_ctx，新版在 default_generation_settings 下），多层兜底。
        private static int? ReadPropsContext(JsonElement rootEl)
        {
            // The top level wins; after that, the nested objects are tried in the listed order and
            // the first positive value is returned. For example,
            // {"default_generation_settings":{"n_ctx":8192}} gives 8192.
            var top = ReadIntProp(rootEl, "n_ctx");
            if (top != null)
                return top;

            foreach (var nested in new[] { "default_generation_settings", "general", "params" })
            {
                if (rootEl.TryGetProperty(nested, out var child) && child.ValueKind == JsonValueKind.Object)
                {
                    var v = ReadIntProp(child, "n_ctx");
                    if (v != null)
                        return v;
                }
            }

            return null;
        }

        private static bool HasProp(JsonElement el, string name) => el.TryGetProperty(name, out _);

        private static string? ReadStringProp(JsonElement el, string name)
            => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// Accepts a JSON number or a numeric string. Zero, negatives, fractions and values outside
        /// Int32 give null, so "4096" becomes 4096 while 0 becomes null.
        /// </summary>
        private static int? ReadIntProp(JsonElement el, string name)
        {
            if (!el.TryGetProperty(name, out var v))
                return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) && i > 0)
                return i;
            if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out var j) && j > 0)
                return j;
            return null;
        }

        /// <summary>
        /// 能力试调用：带 tools 发一次极小请求。
        /// 工具：请求失败且文案含 tools/function → 不支持；返回里出现 tool_calls → 支持。
        /// 思考：非流式返回里出现 message.reasoning_content → 支持。
        /// </summary>
        private static async Task ProbeCapabilitiesAsync(
            HttpClient client, string normalized, string? preferredModel,
            EndpointProbeResult result, CancellationToken ct)
        {
            // The long trial timeout also covers model loading on the backend; it starts counting
            // before the request body is built.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TrialTimeout);

            // A preferred model is used trimmed; otherwise the first listed model is used, and if
            // none was listed, a fixed default name.
            var model = string.IsNullOrWhiteSpace(preferredModel)
                ? (result.Models.FirstOrDefault() ?? "gpt-3.5-turbo")
                : preferredModel.Trim();

            // max_tokens is min(128, context/4). A 256-token context gives 64 and 4096 gives 128;
            // a context below 4 gives 0.
            var probeBody = new Dictionary<string, object?>
            {
                ["model"] = model,
                ["messages"] = new object[]
                {
                    new Dictionary<string, object?> { ["role"] = "user", ["content"] = "现在请调用 get_probe_time 工具查询时间，不要直接回答。" }
                },
                ["max_tokens"] = result.ContextTokens != null
                    ? Math.Min(128, result.ContextTokens.Value / 4)
                    : 128,
                ["temperature"] = 0.2,
                ["stream"] = false,
                ["tools"] = new object[]
                {
                    new Dictionary<string, object?>
                    {
                        ["type"] = "function",
                        ["function"] = new Dictionary<string, object?>
                        {
                            ["name"] = "get_probe_time",
                            ["description"] = "查询当前时间",
                            ["parameters"] = new Dictionary<string, object?> { ["type"] = "object", ["properties"] = new Dictionary<string, object?>(), ["required"] = Array.Empty<string>() }
                        }
                    }
                }
            };

            var url = WithV1(normalized) + "/chat/completions";
            try
            {
                // The nested dictionaries and arrays are serialized as-is into an OpenAI chat
                // request body with a single no-argument tool.
                using var content = new StringContent(JsonSerializer.Serialize(probeBody), Encoding.UTF8, "application/json");
                using var resp = await client.PostAsync(url, content, cts.Token);
                // The body is read before the status check so that error text is available for the
                // keyword test and the note.
                var resultJson = await resp.Content.ReadAsStringAsync(cts.Token);

                if (!resp.IsSuccessStatusCode)
                {
                    // A plain substring test on the error body: any failing response that mentions
                    // "tools" or "function" sets SupportsToolCall to false, while other failures
                    // leave it null.
                    if (resultJson.Contains("tools", StringComparison.OrdinalIgnoreCase) ||
                        resultJson.Contains("function", StringComparison.OrdinalIgnoreCase))
                    {
                        result.SupportsToolCall = false;
                        result.Notes.Add($"服务端拒绝了 tools 字段（{(int)resp.StatusCode}），已判定为不支持工具调用。");
                    }
                    else
                    {
                        result.Notes.Add($"能力试调用失败（{(int)resp.StatusCode}），工具/思考能力请手动确认：{Truncate(resultJson, 200)}");
                    }
                    return;
                }

                using var doc = JsonDocument.Parse(resultJson);
                var rootEl = doc.RootElement;
                // If choices[0] has no "message", GetProperty throws, and the generic catch below
                // records it as a note; an empty or missing choices array gives a default element.
                var messageEl = rootEl.TryGetProperty("choices", out var ch)
                    && ch.ValueKind == JsonValueKind.Array && ch.GetArrayLength() > 0
                    ? ch[0].GetProperty("message")
                    : default;

                // A default JsonElement has ValueKind Undefined, which marks the missing-choices
                // case.
                if (messageEl.ValueKind == JsonValueKind.Undefined)
                {
                    result.Notes.Add("试调用返回结构异常，工具/思考能力请手动确认。");
                    return;
                }

                // Tool support is set to false, not left null, when the model simply did not call
                // the tool; the note explains that this may be the model's choice.
                var hasToolCalls = messageEl.TryGetProperty("tool_calls", out var tc) && tc.ValueKind == JsonValueKind.Array && tc.GetArrayLength() > 0;
                result.SupportsToolCall = hasToolCalls;
                if (!hasToolCalls)
                {
                    result.Notes.Add("试调用未触发工具（模型可能只是没有调用），如确认服务端支持请手动勾选\"支持工具调用\"。");
                }

                // 思考内容（llama.cpp / DeepSeek 格式）
                if (messageEl.TryGetProperty("reasoning_content", out var rc) && rc.ValueKind == JsonValueKind.String
                    || messageEl.TryGetProperty("reasoning", out var r2) && r2.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(r2.GetString()))
                {
                    // reasoning_content counts whenever it is a string, even an empty one, but the
                    // "reasoning" field must also be non-blank.
                    result.SupportsThinking = true;
                    result.Notes.Add("检测到思考输出（reasoning_content）。");
                }
                else
                {
                    result.SupportsThinking = false;
                    result.Notes.Add("本次未返回思考内容；若模型带 thinking 版本，可在\"支持思考输出\"中手动开启。");
                }
            }
            catch (OperationCanceledException)
            {
                // Covers both the 180-second timeout and caller cancellation; either way it is
                // only a note, and ProbeAsync still sets Ok afterwards.
                result.Notes.Add("能力试调用超时（本地模型首次加载较慢），工具/思考能力请手动确认后重试检测。");
            }
            catch (Exception ex)
            {
                // Also receives a JSON parse failure of a success body and a missing message
                // property.
                result.Notes.Add("能力试调用异常：" + ex.Message);
            }
        }

        // -------------------------------------------------------------- 工具 --

        /// <summary>
        /// 归一化用户输入的 baseUrl：去掉尾部斜杠与 `/chat/completions` 后缀；
        /// 各步骤按需再拼 `/v1/...`。
        /// </summary>
        internal static bool TryNormalizeBase(string? rawBaseUrl, out string normalized, out string error)
        {
            // Both out values are empty on every failure path.
            normalized = "";
            error = "";

            var raw = (rawBaseUrl ?? "").Trim();
            if (string.IsNullOrEmpty(raw))
            {
                error = "请填写模型服务地址，例如 http://127.0.0.1:8080/v1";
                return false;
            }

            // The scheme is checked before Uri parsing, so a non-http scheme gets the more
            // specific message.
            if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                error = "地址必须以 http:// 或 https:// 开头";
                return false;
            }

            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                error = "地址格式不正确";
                return false;
            }

            // Trailing slashes go first so that the suffix test matches; "…/v1/chat/completions/"
            // becomes "…/v1".
            normalized = raw.TrimEnd('/');
            const string strip = "/chat/completions";
            if (normalized.EndsWith(strip, StringComparison.OrdinalIgnoreCase))
                normalized = normalized[..^strip.Length].TrimEnd('/');

            return true;
        }

        // 只补 `/v1` 后缀，不会破坏已有路径。
        private static string WithV1(string normalized)
            => normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? normalized : normalized + "/v1";

        private static HttpClient CreateClient()
        {
            // Bounds only connection setup; reading the response is limited by each step's own
            // token.
            var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) };
            // HttpClient 总超时设为无限，仍受各调用自有 CancellationTokenSource（短探测/试调用）约束。
            return new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// A blank key adds no headers; otherwise the same trimmed key is sent both as a Bearer
        /// token and as x-api-key.
        /// </summary>
        private static void ApplyAuth(HttpClient client, string? apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
                return;
            client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Bearer " + apiKey.Trim());
            client.DefaultRequestHeaders.TryAddWithoutValidation("x-api-key", apiKey.Trim());
        }

        /// <summary>
        /// TaskCanceledException is matched first so that it is reported as a timeout; for
        /// HttpRequestException the inner exception's message is preferred when there is one.
        /// </summary>
        private static string DescribeConnectError(Exception ex, string url) => ex switch
        {
            TaskCanceledException => "连接超时：" + url + "（本地模型首次启动会较慢，可稍后重试）",
            HttpRequestException { InnerException: not null } hre => "无法连接 " + url + "：" + hre.InnerException.Message,
            HttpRequestException hre => "无法连接 " + url + "：" + hre.Message,
            _ => "探测 " + url + " 失败：" + ex.Message,
        };

        /// <summary>
        /// A 250-character body becomes its first 200 characters followed by "…".
        /// </summary>
        private static string Truncate(string s, int max)
            => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");
    }
}
