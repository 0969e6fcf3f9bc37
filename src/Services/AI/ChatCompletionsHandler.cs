/*
 * Talks to Chat Completions style endpoints, both buffered and as a server-sent event stream, and
 * turns every outcome into an AiResponse rather than an exception, except for cancellation. Each
 * public entry point hands a core method to WithRetriesAsync, which reruns it on transient
 * failures. Each attempt builds the body with BuildRequestBody (sanitize, convert messages, cap
 * tokens, thinking and tool parameters), serializes it in BuildHttpRequest, then parses choices,
 * usage and tool calls. All calls on an instance share one HttpClient and the limits fixed in the
 * constructor.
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
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// Chat Completions 协议实现：
    ///   OpenAI 官方 / DeepSeek / Kimi / Gemini / 硅基流动 / 通义 / 智谱 / 百川 /
    ///   MiniMax / 本地模型（Ollama、LM Studio、llama.cpp server …）
    /// 同一份代码，差异只体现在 keyless、模型名别名、思考参数样式这类设置
    /// </summary>
    public class ChatCompletionsHandler
    {
        /// <summary>
        /// Upper bound on max_tokens no matter how large the configured context is.
        /// </summary>
        private const int HARD_MAX_OUTPUT_TOKENS = 16_384;
        /// <summary>
        /// Context size assumed when the config reports zero or a negative value.
        /// </summary>
        private const int UNKNOWN_CONTEXT_TOKENS = 8_192;
        private const int MaxRetries = 2;
        /// <summary>
        /// One delay per retry, indexed by attempt, so its length must cover MaxRetries.
        /// </summary>
        private static readonly int[] RetryDelaysMs = { 1500, 3000 };
        private static readonly Random _jitter = new();

        private readonly string _apiKey;
        private readonly string _apiUrl;
        private readonly HttpClient _httpClient;
        private readonly Func<string, string> _modelResolver;
        private readonly int _contextTokens;
        private readonly int _maxOutputTokens;
        private readonly bool _supportsToolCall;
        private readonly bool _supportsThinking;
        private readonly ThinkingParamStyle _thinkingStyle;

        public ChatCompletionsHandler(ProviderConfig cfg, Func<string, string> modelResolver = null, int timeoutSeconds = 600)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            _apiKey = cfg.ApiKey ?? "";
            _modelResolver = modelResolver;
            _supportsToolCall = cfg.SupportsToolCall;
            _supportsThinking = cfg.SupportsThinking;
            _thinkingStyle = cfg.ThinkingStyle;
            // With an 8192 context the output cap is max(1024, 4096) = 4096. With 200000 it is
            // 100000, clipped to 16384. With 1500 it is 750, raised to 1024.
            _contextTokens = cfg.MaxContextTokens > 0 ? cfg.MaxContextTokens : UNKNOWN_CONTEXT_TOKENS;
            _maxOutputTokens = Math.Min(HARD_MAX_OUTPUT_TOKENS, Math.Max(1024, _contextTokens / 2));

            // baseUrl 允许用户只填到 /v1（或更上层），这里统一补到 /chat/completions
            var baseUrl = (cfg.BaseUrl ?? throw new ArgumentException("端点地址不能为空", nameof(cfg))).TrimEnd('/');
            if (!baseUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                baseUrl += "/chat/completions";
            _apiUrl = baseUrl;

            // Pooled connections are recycled every 5 minutes so DNS changes are picked up.
            // ConnectTimeout bounds connection setup separately from the whole-request Timeout
            // below.
            _httpClient = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                ConnectTimeout = TimeSpan.FromSeconds(15)
            })
            {
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        /// <summary>把内部模型名（如 "@cf/google/gemma-4-26b-a4b-it"）换成该端点认的名字（别名优先）</summary>
        private string ResolveModel(string model) => _modelResolver?.Invoke(model) ?? model;

        public Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            return WithRetriesAsync(() => SendCoreAsync(request, ct), "请求", ct);
        }

        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            // A null content callback becomes a no-op. Passing null for reasoning means reasoning
            // deltas are only accumulated, never forwarded.
            onChunk ??= _ => { };
            return await SendStreamingWithReasoningAsync(request, onChunk, null, ct);
        }

        public Task<AiResponse> SendStreamingWithReasoningAsync(AiRequest request, Action<string> onContentChunk, Action<string> onReasoningChunk, CancellationToken ct = default)
        {
            // The lambda runs again on every attempt, so each retry builds a new
            // HttpRequestMessage, since one message cannot be sent twice.
            return WithRetriesAsync(() => SendStreamingCoreAsync(request, onContentChunk, onReasoningChunk, ct), "流式请求", ct);
        }

        // ========== 重试（只挡瞬时故障：429 / 网络抖动）==========
        private static async Task<AiResponse> WithRetriesAsync(Func<Task<AiResponse>> action, string label, CancellationToken ct)
        {
            string lastError = null;
            // Runs at most MaxRetries + 1 = 3 attempts. The core methods turn ordinary exceptions
            // into failed responses, so only cancellation escapes this loop.
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var result = await action();
                if (result.Success) return result;

                lastError = result.ErrorMessage;
                // A non-retryable error is returned at once, passed through AiErrorPresenter; for
                // example "HTTP 401 ..." matches no transient pattern.
                if (!IsRetryable(lastError)) return AiErrorPresenter.Friendlyize(result);
                if (attempt < MaxRetries)
                    await Task.Delay(RetryDelaysMs[attempt] + _jitter.Next(0, 500), ct);
            }
            // Reached only when every attempt failed with a retryable error; the retry count is
            // appended to the last message.
            return AiErrorPresenter.Friendlyize(new AiResponse { Success = false,
                ErrorMessage = $"{lastError}（已重试 {MaxRetries} 次）" });
        }

        // ========== 非流式 ==========
        private async Task<AiResponse> SendCoreAsync(AiRequest request, CancellationToken ct)
        {
            try
            {
                var requestBody = BuildRequestBody(request, false);
                var httpRequest = BuildHttpRequest(requestBody, false);
                // Without a completion option the whole body is buffered before this returns.
                using var response = await _httpClient.SendAsync(httpRequest, ct);
                var responseText = await response.Content.ReadAsStringAsync(ct);
                // The status code and body snippet go into the error text, which IsRetryable then
                // inspects.
                if (!response.IsSuccessStatusCode)
                    return Fail(response.StatusCode, responseText);

                // A malformed body throws JsonException, which the general catch below turns into
                // a "请求异常" failure.
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;
                int tokens = 0;
                // Stays 0 when the endpoint sends no numeric usage.total_tokens.
                if (root.TryGetProperty("usage", out var usage) &&
                    usage.TryGetProperty("total_tokens", out var tt) &&
                    tt.ValueKind == JsonValueKind.Number)
                    tokens = tt.GetInt32();

                if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                    return new AiResponse { Success = false, ErrorMessage = "AI 响应中没有 choices" };

                var first = choices[0];
                // A missing message object throws, which is also caught below as a failed
                // response.
                var message = first.GetProperty("message");
                // ReadString gives null for a missing, JSON-null or non-string content.
                string content = ReadString(message, "content");
                string finishReason = ReadString(first, "finish_reason") ?? "";
                string reasoning = ReadString(message, "reasoning_content");

                List<ToolCallData> toolCalls = null;
                if (message.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
                    toolCalls = JsonSerializer.Deserialize<List<ToolCallData>>(tcs.GetRawText());

                // content 为空但又没有 tool_calls = 模型真的没说话（常见于本地模型刚启动、还在加载权重）
                if (string.IsNullOrWhiteSpace(content) && (toolCalls == null || toolCalls.Count == 0))
                {
                    return new AiResponse { Success = false,
                        ErrorMessage = "⚠️ 模型这次没有返回内容。请重试一次；如果用的是本地模型，它可能正在载入权重或显存不足，请先确认 设置 → 模型服务 → 本地模型 已启动完成。" };
                }

                // Null content becomes "" when the reply holds only tool calls.
                return new AiResponse { Success = true, Content = content ?? "", TotalTokens = tokens,
                    FinishReason = finishReason, ToolCalls = toolCalls, ReasoningContent = reasoning };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // IsRetryable sees this text, so an exception message mentioning a timeout or
                // connection, for example, leads to another attempt.
                return new AiResponse { Success = false, ErrorMessage = $"请求异常: {ex.Message}" };
            }
        }

        // ========== 流式 ==========
        private async Task<AiResponse> SendStreamingCoreAsync(AiRequest request, Action<string> onChunk, Action<string> onReasoningChunk, CancellationToken ct)
        {
            onChunk ??= _ => { };
            try
            {
                var requestBody = BuildRequestBody(request, true);
                var httpRequest = BuildHttpRequest(requestBody, true);
                // ResponseHeadersRead returns once headers arrive, so the body can be consumed
                // line by line as it streams.
                using var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);

                if (!response.IsSuccessStatusCode)
                {
                    // The body is read in full only on failure, for the error snippet.
                    var errBody = await response.Content.ReadAsStringAsync(ct);
                    return Fail(response.StatusCode, errBody);
                }

                int totalTokens = 0;
                var accumulated = new StringBuilder();
                var reasoningAccum = new StringBuilder();
                // Fragments of one tool call arrive spread over many chunks; the key is the call's
                // index.
                var toolCallsAccum = new Dictionary<int, (string Id, string Name, StringBuilder Args)>();
                // Kept as "stop" when no chunk carries a finish_reason.
                string finishReason = "stop";

                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var reader = new System.IO.StreamReader(stream);
                // Cancellation noticed between lines ends the loop and is thrown after it, as
                // during a read.
                while (!reader.EndOfStream && !ct.IsCancellationRequested)
                {
                    var line = await reader.ReadLineAsync(ct);
                    // Skips blank lines and any SSE line other than data, such as comments or
                    // event lines. "data: {...}" yields "{...}" after the slice and TrimStart.
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:")) continue;
                    var data = line[5..].TrimStart();
                    // The [DONE] sentinel ends the stream before any further parsing.
                    if (data == "[DONE]") break;

                    try
                    {
                        using var doc = JsonDocument.Parse(data);
                        var root = doc.RootElement;

                        // An error object in the stream ends the call as a failure and discards
                        // the text gathered so far. It uses error.message when present, else the
                        // raw JSON.
                        if (root.TryGetProperty("error", out var err))
                        {
                            var errMsg = err.TryGetProperty("message", out var em) ? (em.GetString() ?? err.GetRawText()) : err.GetRawText();
                            return new AiResponse { Success = false, ErrorMessage = "API 错误: " + errMsg };
                        }

                        // With include_usage the total usually arrives in the final chunk; a later
                        // value overwrites an earlier one.
                        if (root.TryGetProperty("usage", out var usage) &&
                            usage.TryGetProperty("total_tokens", out var tt) &&
                            tt.ValueKind == JsonValueKind.Number)
                            totalTokens = tt.GetInt32();

                        // Usage-only chunks have an empty choices array and are skipped after
                        // their tokens are read.
                        if (!root.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array || choices.GetArrayLength() == 0)
                            continue;

                        var choice = choices[0];
                        var fr = ReadString(choice, "finish_reason");
                        // The last non-empty finish_reason wins.
                        if (!string.IsNullOrEmpty(fr)) finishReason = fr;

                        if (!choice.TryGetProperty("delta", out var delta)) continue;

                        var reasoningDelta = ReadString(delta, "reasoning_content");
                        if (!string.IsNullOrEmpty(reasoningDelta))
                        {
                            reasoningAccum.Append(reasoningDelta);
                            onReasoningChunk?.Invoke(reasoningDelta);
                        }

                        var contentDelta = ReadString(delta, "content");
                        if (!string.IsNullOrEmpty(contentDelta))
                        {
                            accumulated.Append(contentDelta);
                            onChunk(contentDelta);
                        }

                        if (delta.TryGetProperty("tool_calls", out var tcs) && tcs.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var tcEl in tcs.EnumerateArray())
                            {
                                // A fragment without a numeric index is filed under 0, merging
                                // with any other index-less fragments.
                                int index = tcEl.TryGetProperty("index", out var idxProp) && idxProp.ValueKind == JsonValueKind.Number
                                    ? idxProp.GetInt32() : 0;
                                if (!toolCallsAccum.ContainsKey(index))
                                    toolCallsAccum[index] = ("", "", new StringBuilder());
                                // tc is a copy of the tuple. Id and Name changes persist only
                                // through the write-back after the loop body, while Args is the
                                // same StringBuilder instance.
                                var tc = toolCallsAccum[index];
                                if (tcEl.TryGetProperty("id", out var idEl))
                                {
                                    var id = idEl.GetString();
                                    // Only a non-empty id or name overwrites, so later fragments
                                    // carrying empty values do not erase earlier ones.
                                    if (!string.IsNullOrEmpty(id)) tc.Id = id;
                                }
                                if (tcEl.TryGetProperty("function", out var fn))
                                {
                                    if (fn.TryGetProperty("name", out var nameEl))
                                    {
                                        var name = nameEl.GetString();
                                        if (!string.IsNullOrEmpty(name)) tc.Name = name;
                                    }
                                    if (fn.TryGetProperty("arguments", out var argEl))
                                    {
                                        var args = argEl.GetString();
                                        // Argument pieces join in arrival order, e.g. "{\"q\":"
                                        // then "\"x\"}" gives "{\"q\":\"x\"}".
                                        if (args != null) tc.Args.Append(args);
                                    }
                                }
                                toolCallsAccum[index] = tc;
                            }
                        }
                    }
                    catch (JsonException)
                    {
                        // 忽略单行解析失败
                    }
                }

                ct.ThrowIfCancellationRequested();

                List<ToolCallData> toolCalls = null;
                if (toolCallsAccum.Count > 0)
                {
                    // Sorting by index gives the calls in index order whatever order their
                    // fragments arrived in.
                    toolCalls = toolCallsAccum
                        .OrderBy(kv => kv.Key)
                        .Select(kv => new ToolCallData
                        {
                            Id = kv.Value.Id,
                            Function = new FunctionCallData
                            {
                                Name = kv.Value.Name,
                                Arguments = kv.Value.Args.ToString()
                            }
                        })
                        .ToList();
                }

                // Reasoning is null rather than "" when none was streamed.
                return new AiResponse
                {
                    Success = true,
                    Content = accumulated.ToString(),
                    TotalTokens = totalTokens,
                    FinishReason = finishReason,
                    ToolCalls = toolCalls,
                    ReasoningContent = reasoningAccum.Length > 0 ? reasoningAccum.ToString() : null
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                return new AiResponse { Success = false, ErrorMessage = $"流式请求异常: {ex.Message}" };
            }
        }

        // ========== 请求构建 ==========
        private HttpRequestMessage BuildHttpRequest(Dictionary<string, object> body, bool stream)
        {
            // Null values are omitted from the JSON, including nested ones such as an image part
            // whose detail is null.
            var json = JsonSerializer.Serialize(body, new JsonSerializerOptions
            {
                DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
            });
            var req = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // Keyless endpoints get no Authorization header at all.
            if (!string.IsNullOrEmpty(_apiKey)) // 本地模型可以没有 key
                req.Headers.Add("Authorization", "Bearer " + _apiKey);
            if (stream)
                req.Headers.Add("Accept", "text/event-stream");
            return req;
        }

        private Dictionary<string, object> BuildRequestBody(AiRequest request, bool stream = false)
        {
            // Both throws happen inside the core methods' try blocks, so they come back as failed
            // responses, e.g. "请求异常: 消息列表不能为空".
            if (request.Messages == null || request.Messages.Count == 0)
                throw new ArgumentException("消息列表不能为空");
            var modelName = ResolveModel(request.Model);
            if (string.IsNullOrWhiteSpace(modelName))
                throw new ArgumentException("端点未配置模型名，请在模型服务设置里填写默认模型");

            var sanitized = AiMessageSanitizer.Sanitize(request.Messages);
            var body = new Dictionary<string, object>
            {
                ["model"] = modelName,
                ["messages"] = BuildMessages(sanitized),
                ["temperature"] = request.Temperature,
                ["max_tokens"] = Math.Min(request.MaxTokens, _maxOutputTokens),
            };
            if (stream)
            {
                body["stream"] = true;
                // 让流里最后一个 chunk 带 total_tokens（OpenAI 官方和大多数兼容端点都认）
                body["stream_options"] = new Dictionary<string, object> { ["include_usage"] = true };
            }
            if (request.ResponseFormat != null)
                body["response_format"] = request.ResponseFormat;

            // 思考模式参数
            ApplyThinkingParams(body, request);

            // Tools are left out entirely when the endpoint does not support tool calls, and
            // tool_choice is sent only together with tools.
            if (_supportsToolCall && request.Tools != null && request.Tools.Count > 0)
            {
                body["tools"] = request.Tools;
                if (request.ToolChoice != null)
                    body["tool_choice"] = request.ToolChoice;
            }
            return body;
        }

        /// <summary>
        /// 思考模式请求参数：按端点的参数样式下发「开」或「关」，
        /// 参数样式为 None 时什么都不加。
        /// </summary>
        private void ApplyThinkingParams(Dictionary<string, object> body, AiRequest request)
        {
            // Thinking is on only when the endpoint supports it, ExtendedThinking is set, and its
            // Type is not "disabled" in any letter case; a null Type counts as on.
            bool wantOn = _supportsThinking && request.ExtendedThinking != null
                && !string.Equals(request.ExtendedThinking.Type, "disabled", StringComparison.OrdinalIgnoreCase);

            if (!wantOn)
            {
                // 未要求思考（或端点不支持思考）→ 按样式下发「关」
                switch (_thinkingStyle)
                {
                    case ThinkingParamStyle.ChatTemplateKwargs:
                        body["chat_template_kwargs"] = new Dictionary<string, object> { ["enable_thinking"] = false };
                        break;
                    case ThinkingParamStyle.ThinkingField:
                        body["thinking"] = new Dictionary<string, object> { ["type"] = "disabled" };
                        break;
                    default:
                        break; // None：不下发任何参数
                }
                return;
            }

            switch (_thinkingStyle)
            {
                case ThinkingParamStyle.ChatTemplateKwargs:
                    body["chat_template_kwargs"] = new Dictionary<string, object> { ["enable_thinking"] = true };
                    // The budget goes out only in this style, and only when positive.
                    if (request.ExtendedThinking.BudgetTokens > 0)
                        body["thinking_budget_tokens"] = request.ExtendedThinking.BudgetTokens;
                    break;
                case ThinkingParamStyle.ThinkingField:
                    body["thinking"] = new Dictionary<string, object> { ["type"] = "enabled" };
                    // reasoning_effort is sent only with the ThinkingField style, and only when
                    // non-empty.
                    if (!string.IsNullOrEmpty(request.ReasoningEffort))
                        body["reasoning_effort"] = request.ReasoningEffort;
                    break;
                default:
                    break; // None：不下发参数
            }
        }

        private List<object> BuildMessages(List<AiMessage> messages)
        {
            var result = new List<object>(messages.Count);
            foreach (var msg in messages)
            {
                // Only role and content parts are sent for such a message. Parts of other types,
                // or with missing text or image data, are skipped.
                if (msg.ContentParts != null && msg.ContentParts.Count > 0)
                {
                    // Multimodal content - build array of typed parts
                    var contentArray = new List<object>(msg.ContentParts.Count);
                    foreach (var part in msg.ContentParts)
                    {
                        if (part.Type == "text" && part.Text != null)
                        {
                            contentArray.Add(new { type = "text", text = part.Text });
                        }
                        else if (part.Type == "image_url" && part.ImageUrl != null)
                        {
                            contentArray.Add(new { type = "image_url", image_url = new { url = part.ImageUrl.Url, detail = part.ImageUrl.Detail } });
                        }
                    }
                    result.Add(new { role = msg.Role, content = contentArray });
                }
                else
                {
                    // Text-only messages are sent as AiMessage objects, copied only when their
                    // reasoning needs trimming.
                    result.Add(TruncateReasoningForRequest(msg));
                }
            }
            return result;
        }

        /// <summary>
        /// 过大的思考内容只在**上传**时截断（副本），已持久化的原文绝不改动
        /// </summary>
        private static AiMessage TruncateReasoningForRequest(AiMessage msg)
        {
            // Reasoning of up to 2000 characters keeps the same instance.
            if (string.IsNullOrEmpty(msg.ReasoningContent) || msg.ReasoningContent.Length <= 2000)
                return msg;
            // A new object is sent, so the stored message is never changed. ContentParts is empty
            // on this path, so it is not copied.
            return new AiMessage
            {
                Role = msg.Role,
                Content = msg.Content,
                ToolCalls = msg.ToolCalls,
                ToolCallId = msg.ToolCallId,
                ReasoningContent = ReasoningTruncation.Truncate(msg.ReasoningContent)
            };
        }

        // ========== 辅助 ==========
        private static string ReadString(JsonElement el, string prop)
        {
            // Returns null for a missing property and for any non-string value, including JSON
            // null and numbers.
            if (!el.TryGetProperty(prop, out var p) || p.ValueKind != JsonValueKind.String) return null;
            return p.GetString();
        }

        /// <summary>把 HTTP 失败塞进 AiResponse.ErrorMessage（AiErrorPresenter 会再翻译成人话）</summary>
        private static AiResponse Fail(HttpStatusCode status, string body)
        {
            // A 1000-character body is cut to its first 300 characters, e.g. "HTTP 429
            // (TooManyRequests): ...". ParseOverflowContext still gets the full body.
            var snippet = string.IsNullOrWhiteSpace(body) ? "" : (body.Length > 300 ? body.Substring(0, 300) : body);
            return new AiResponse { Success = false, ErrorMessage = $"HTTP {(int)status} ({status}): {snippet}",
                OverflowContextTokens = ParseOverflowContext(body) };
        }

        /// <summary>llama.cpp / 本地引擎明确回显真实 n_ctx 时读出来（窄匹配）</summary>
        private static int? ParseOverflowContext(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            // Only bodies naming a context-size overflow are searched, so stray numbers elsewhere
            // are not taken for n_ctx.
            if (!body.Contains("exceed_context_size_error", StringComparison.OrdinalIgnoreCase)
                && !body.Contains("exceeds the available context size", StringComparison.OrdinalIgnoreCase))
                return null;
            // "\"n_ctx\": 4096" yields 4096. Failing that, "available context size (4096" yields
            // 4096. Zero or an unparsable value gives null.
            var m = System.Text.RegularExpressions.Regex.Match(body, "\"n_ctx\"\\s*:\\s*(\\d+)");
            if (!m.Success)
                m = System.Text.RegularExpressions.Regex.Match(body, "available context size\\s*\\((\\d+)");
            if (m.Success && int.TryParse(m.Groups[1].Value, out var v) && v > 0) return v;
            return null;
        }

        /// <summary>瞬时故障判定（429 / 网络抖动 / 5xx 过载）</summary>
        private static bool IsRetryable(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            // Word boundaries keep e.g. "4290" from matching, while "HTTP 503
            // (ServiceUnavailable)" matches.
            if (System.Text.RegularExpressions.Regex.IsMatch(error, @"\b(429|502|503|504)\b")) return true;
            // Case-insensitive substring checks, so any message containing "connection" or
            // "timeout" counts as transient.
            return error.Contains("rate_limit", StringComparison.OrdinalIgnoreCase)
                || error.Contains("overloaded", StringComparison.OrdinalIgnoreCase)
                || error.Contains("ServiceUnavailable", StringComparison.OrdinalIgnoreCase)
                || error.Contains("timeout", StringComparison.OrdinalIgnoreCase)
                || error.Contains("connection", StringComparison.OrdinalIgnoreCase)
                || error.Contains("HttpRequestException", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disposes the client together with the SocketsHttpHandler it was given.
        /// </summary>
        public void Dispose() => _httpClient?.Dispose();
    }
}
