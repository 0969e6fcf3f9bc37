/*
 * Sends chat-completion requests to an HTTP endpoint and turns the JSON replies into AiResponse
 * objects, either as one body or as a server-sent-event stream. Both send paths run the same
 * sequence. ValidateRequest checks the request, then BuildRequestBody, BuildSerializableMessages
 * and TruncateReasoningForRequest build the body. The body is posted through one shared
 * HttpClient. On failure, IsRetryable, IsRateLimited and IsServiceUnavailable read the error text
 * to decide whether to wait and try again. Only the non-streaming path may swap a model name
 * containing "pro" for its "flash" form after repeated rate limits. Failures come back as
 * unsuccessful responses rather than exceptions, except cancellation, which is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// DeepSeek 推理大模型 API Provider
    /// API 文档: https://api-docs.deepseek.com/
    /// 推荐模型: deepseek-v4-flash (1M 上下文)
    /// </summary>
    public class DeepSeekProvider : IAiProvider
    {
        private readonly string _apiKey;
        private readonly string _apiUrl;
        /// <summary>
        /// One client per provider instance, reused by every request and released in Dispose.
        /// </summary>
        private readonly HttpClient _httpClient;
        public const string DefaultApiUrl = "https://api.deepseek.com/v1/chat/completions";
        private const string DEFAULT_API_URL = DefaultApiUrl;
        /// <summary>
        /// 1048576 is 1024 × 1024 tokens and is reported as MaxContextTokens.
        /// </summary>
        public const int V4_CONTEXT = 1048576;
        /// <summary>
        /// ValidateRequest clamps MaxTokens to this value, but BuildRequestBody adds the thinking
        /// budget afterwards, so the max_tokens actually sent can be higher.
        /// </summary>
        public const int MAX_OUTPUT_TOKENS = 8192;
        /// <summary>
        /// The retry loops run attempt 0 through 3, which means up to four calls with at most three
        /// waits between them.
        /// </summary>
        private const int MaxRetries = 3;

        public string Name => "DeepSeek";

        /// <summary>
        /// A new array is created on every read of this property.
        /// </summary>
        public IReadOnlyList<string> SupportedModels => new[]
        {
            "deepseek-v4-flash"
        };

        public bool SupportVision => true; // deepseek-v4-flash 支持文本+图片→文本
        public int MaxContextTokens => V4_CONTEXT;

        /// <summary>
        /// Only "embedding" reports false; any name not listed falls to the default arm and also
        /// reports true.
        /// </summary>
        public bool SupportsCapability(string capability) => capability switch
        {
            "tool_call" => true,
            "extended_thinking" => true,
            "long_context" => true,
            "vision" => true,
            "embedding" => false,  // DeepSeek 不提供 embedding API
            _ => true
        };

        public DeepSeekProvider(string apiKey, string apiUrl = null)
        {
            // Only null is rejected here; an empty key is accepted and fails later at the server.
            _apiKey = apiKey ?? throw new ArgumentNullException(nameof(apiKey), "DeepSeek API Key 不能为空");
            // Only null selects the default endpoint; any other string, including an empty one, is
            // used as given.
            _apiUrl = apiUrl ?? DEFAULT_API_URL;

            // Only the key's length and whether it starts with "sk-" are logged, never the key
            // itself.
            LoggerService.Log("ds_provider_created", $"DeepSeekProvider created, key_len={_apiKey.Length}, is_sk={_apiKey.StartsWith("sk-")}", LogLevel.Info);

            // Pooled connections are replaced after five minutes. Connection setup is bounded at
            // 15 seconds, separately from the overall request timeout.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                EnableMultipleHttp2Connections = true,
                ConnectTimeout = TimeSpan.FromSeconds(15)
            };

            _httpClient = new HttpClient(handler);
            // This is a ten-minute overall limit per request, much larger than the connect
            // timeout.
            _httpClient.Timeout = TimeSpan.FromSeconds(600);
        }

        public async Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default)
        {
            // The model swap may happen once per call. It writes request.Model, so the caller's
            // request object keeps the swapped name after this method returns.
            bool ModelSwitched = false;
            string lastError = null;
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var response = await SendCoreAsync(request, ct);
                if (response.Success) return response;

                lastError = response.ErrorMessage;
                // An error that is not retryable returns at once, with its message rewritten by
                // AiErrorPresenter.Friendlyize.
                if (!IsRetryable(response.ErrorMessage))
                    return AiErrorPresenter.Friendlyize(response);

                // The swap applies from the third attempt (attempt 2) onward, after a rate-limit
                // error, when the model name contains "pro" in any case. For example, "x-pro"
                // becomes "x-flash".
                if (attempt >= 2 && !ModelSwitched && IsRateLimited(response.ErrorMessage))
                {
                    var model = request.Model;
                    if (model.Contains("pro", StringComparison.OrdinalIgnoreCase))
                    {
                        var fallback = model.Replace("pro", "flash", StringComparison.OrdinalIgnoreCase);
                        request.Model = fallback;
                        ModelSwitched = true;
                        // Decrementing before continue keeps the attempt number unchanged, so the
                        // swapped model is retried immediately, without a backoff, and does not
                        // use up a retry.
                        attempt--;
                        continue;
                    }
                }

                // There is no wait after the final attempt, because the loop is about to end.
                if (attempt < MaxRetries)
                {
                    // Base delays are 1000, 2000 and 4000 ms, doubled for unavailable or
                    // overloaded errors. For example, a 503 on attempt 1 waits 2000 × 2 = 4000 ms
                    // plus 0–499 ms of jitter.
                    int backoff = IsServiceUnavailable(response.ErrorMessage) ? RetryDelaysMs[attempt] * 2 : RetryDelaysMs[attempt];
                    await Task.Delay(backoff + _jitter.Next(0, 500), ct);
                }
            }
            // This line is reached only after every attempt failed with a retryable error;
            // lastError holds the last failure's text.
            return new AiResponse { Success = false, ErrorMessage = $"{FriendlyHint(lastError)}（已重试 {MaxRetries} 次）" };
        }

        private async Task<AiResponse> SendCoreAsync(AiRequest request, CancellationToken ct)
        {
            try
            {
                // Validation errors are thrown as ArgumentException and turned into a failed
                // response by the catch below. Their text matches none of the retryable patterns,
                // so they are not retried.
                ValidateRequest(request);
                var requestBody = BuildRequestBody(request);
                // Properties whose value is null are omitted instead of being written as JSON
                // null.
                var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                // The key goes on each request message rather than on the client's default
                // headers.
                httpRequest.Headers.Add("Authorization", $"Bearer {_apiKey}");

                var response = await _httpClient.SendAsync(httpRequest, ct);
                // The body is read before the status check so that an error response carries the
                // server's own text. IsRetryable scans that text; for example, "HTTP 429: ..."
                // matches "429".
                var responseText = await response.Content.ReadAsStringAsync(ct);

                if (!response.IsSuccessStatusCode)
                {
                    return new AiResponse { Success = false, ErrorMessage = $"HTTP {(int)response.StatusCode}: {responseText}" };
                }

                // A success body that is not valid JSON throws here and ends up as a "请求异常"
                // failure.
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // Every usage field is optional, and a missing one stays 0.
                int totalTokens = 0, promptTokens = 0, cacheHitTokens = 0, cacheMissTokens = 0;
                if (root.TryGetProperty("usage", out var usage))
                {
                    if (usage.TryGetProperty("total_tokens", out var tok)) totalTokens = tok.GetInt32();
                    if (usage.TryGetProperty("prompt_tokens", out var pt)) promptTokens = pt.GetInt32();
                    if (usage.TryGetProperty("prompt_cache_hit_tokens", out var ch)) cacheHitTokens = ch.GetInt32();
                    if (usage.TryGetProperty("prompt_cache_miss_tokens", out var cm)) cacheMissTokens = cm.GetInt32();
                }

                // If "choices" is absent, GetProperty throws, and the catch below converts that
                // into a failure.
                var choices = root.GetProperty("choices");
                if (choices.GetArrayLength() == 0)
                {
                    return new AiResponse { Success = false, ErrorMessage = "AI 响应中没有 choices" };
                }

                var message = choices[0].GetProperty("message");
                // A content value of JSON null, as in a tool-call reply, becomes an empty string.
                var content = message.TryGetProperty("content", out var contentEl) ? contentEl.GetString() ?? "" : "";
                var finishReason = choices[0].GetProperty("finish_reason").GetString() ?? "";

                // ReasoningContent stays null when the reply has no reasoning_content.
                string reasoningContent = message.TryGetProperty("reasoning_content", out var rcEl)
                    ? rcEl.GetString()
                    : null;

                List<ToolCallData> toolCalls = null;
                if (message.TryGetProperty("tool_calls", out var tcEl))
                {
                    // The tool_calls array is re-read from its raw JSON text into ToolCallData
                    // objects.
                    toolCalls = JsonSerializer.Deserialize<List<ToolCallData>>(tcEl.GetRawText());
                }

                return new AiResponse
                {
                    Success = true,
                    Content = content,
                    TotalTokens = totalTokens,
                    PromptTokens = promptTokens,
                    PromptCacheHitTokens = cacheHitTokens,
                    PromptCacheMissTokens = cacheMissTokens,
                    FinishReason = finishReason,
                    ToolCalls = toolCalls,
                    ReasoningContent = reasoningContent
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Only the exception message is kept. IsRetryable later judges it by words such as
                // "timeout", "connection" or "error occurred while sending".
                return new AiResponse { Success = false, ErrorMessage = "请求异常: " + ex.Message };
            }
        }

        // 429、5xx 以及超时/连接类错误视为可重试。
        private static bool IsRetryable(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            // Rate-limit markers are always retryable. IsRateLimited checks the same three
            // patterns.
            if (error.Contains("429") || error.Contains("rate_limit") || error.Contains("Rate limit"))
                return true;
            if (error.Contains("502") || error.Contains("503") || error.Contains("504"))
                return true;
            // This matches any standalone three-digit number starting with 5 anywhere in the text,
            // including the echoed response body. For example, "HTTP 500: ..." returns true.
            if (System.Text.RegularExpressions.Regex.IsMatch(error, @"\b5\d{2}\b"))
                return true;
            // These substring checks are case-sensitive, which is why several words appear in more
            // than one casing.
            return error.Contains("timeout") || error.Contains("Timeout") ||
                   error.Contains("connection") || error.Contains("Connection") ||
                   error.Contains("ServiceUnavailable") || error.Contains("Service Unavailable") ||
                   error.Contains("service_unavailable") || error.Contains("Internal Server Error") ||
                   error.Contains("server_error") || error.Contains("overloaded") || error.Contains("Overloaded") ||
                   error.Contains("too busy") ||
                   error.Contains("error occurred while sending") ||
                   error.Contains("HttpRequestException");
        }

        // 限流（429）自适应：多次失败后临时换更快的非 pro 模型。
        private static bool IsRateLimited(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            return error.Contains("429") || error.Contains("rate_limit") || error.Contains("Rate limit");
        }

        // 503 服务不可用：原地退避，退避要多于普通瞬时错误。
        private static bool IsServiceUnavailable(string error)
        {
            if (string.IsNullOrEmpty(error)) return false;
            // Overload wording counts here too, so an "overloaded" or "too busy" error also gets
            // the doubled backoff.
            return error.Contains("503") || error.Contains("ServiceUnavailable") ||
                   error.Contains("Service Unavailable") || error.Contains("service_unavailable") ||
                   error.Contains("overloaded") || error.Contains("Overloaded") || error.Contains("too busy");
        }

        // 可执行的友好降级进用户面板，避免把瞬时 503/timeout 当成"本文不支持"的误报。
        private static string FriendlyHint(string error)
        {
            // A missing error text falls back to a fixed generic hint; otherwise
            // AiErrorPresenter.Friendly rewrites the message.
            if (string.IsNullOrWhiteSpace(error))
                return "AI 服务暂时不可用，请稍后重试；持续失败请在 设置 → 模型服务 更换模型。";
            return AiErrorPresenter.Friendly(error);
        }

        /// <summary>
        /// 流式请求 (支持 OnChunk 回调和 reasoning_effort 透传)
        /// </summary>
        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default)
        {
            // A null callback becomes a no-op, and no reasoning callback is passed, so reasoning
            // text is only accumulated.
            onChunk ??= _ => { };
            // 退避与可重试错误判定与 SendAsync 共用
            return await SendStreamingWithReasoningAsync(request, onChunk, null, ct);
        }

        /// <summary>
        /// 带 thinking 内容回调的流式方法 — 区分 content 和 reasoning_content
        /// </summary>
        public async Task<AiResponse> SendStreamingWithReasoningAsync(AiRequest request, Action<string> onContentChunk, Action<string> onReasoningChunk, CancellationToken ct = default)
        {
            // This mirrors the loop in SendAsync but never swaps the model. Chunks a failed
            // attempt already passed to the callbacks are not withdrawn, so a retried stream
            // delivers its text again from the start.
            string lastError = null;
            for (int attempt = 0; attempt <= MaxRetries; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                var resp = await SendStreamingCoreAsync(request, onContentChunk, onReasoningChunk, ct);
                if (resp.Success) return resp;

                lastError = resp.ErrorMessage;
                if (!IsRetryable(resp.ErrorMessage))
                    return AiErrorPresenter.Friendlyize(resp);

                if (attempt < MaxRetries)
                {
                    int backoff = IsServiceUnavailable(resp.ErrorMessage) ? RetryDelaysMs[attempt] * 2 : RetryDelaysMs[attempt];
                    await Task.Delay(backoff + _jitter.Next(0, 500), ct);
                }
            }
            // 降级时给出可执行的友好提示（503/Timeout 等主因），而不是生硬的"请稍后重试"。
            return new AiResponse { Success = false, ErrorMessage = $"{FriendlyHint(lastError)}（已重试 {MaxRetries} 次）" };
        }

        private async Task<AiResponse> SendStreamingCoreAsync(AiRequest request, Action<string> onChunk, Action<string> onReasoningChunk = null, CancellationToken ct = default)
        {
            onChunk ??= _ => { };

            try
            {
                ValidateRequest(request);
                // The cast depends on BuildRequestBody returning a Dictionary<string, object>; the
                // stream flag is added only on this path.
                var requestBody = (Dictionary<string, object>)BuildRequestBody(request);
                requestBody["stream"] = true;
                var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions
                {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                httpRequest.Headers.Add("Authorization", $"Bearer {_apiKey}");

                // With ResponseHeadersRead, SendAsync returns as soon as the headers arrive, so
                // the body can be read line by line while it is still arriving.
                var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    // The status name is included, so "HTTP 503 (ServiceUnavailable): ..." matches
                    // both the "503" and "ServiceUnavailable" checks.
                    return new AiResponse { Success = false, ErrorMessage = $"HTTP {(int)response.StatusCode} ({response.StatusCode}): {errorBody}" };
                }

                int totalTokens = 0, promptTokens = 0, cacheHitTokens = 0, cacheMissTokens = 0;
                var accumulated = new StringBuilder();
                var reasoningAccum = new StringBuilder();
                // Tool-call fragments arrive spread over many deltas; entries are keyed by the
                // delta's index so the pieces of one call are joined together.
                var toolCallsAccum = new Dictionary<int, (string Id, string Name, StringBuilder Args)>();
                // This stays "stop" if no chunk carries a finish_reason.
                string finishReason = "stop";

                using (var stream = await response.Content.ReadAsStreamAsync(ct))
                using (var reader = new StreamReader(stream))
                {
                    // The loop ends at end of stream, at a "[DONE]" line, or on cancellation.
                    // Cancellation is turned into an exception just after the loop.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                        // Blank separators and any line not starting with "data:" are skipped.
                        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:")) continue;

                        // This strips the five-character "data:" prefix and any leading spaces, so
                        // "data: {...}" becomes "{...}".
                        var data = line.Substring(5).TrimStart();
                        if (data == "[DONE]") break;

                        try
                        {
                            using var chunkDoc = JsonDocument.Parse(data);
                            var root = chunkDoc.RootElement;

                            // An error object mid-stream ends the attempt as a failure. Text from
                            // earlier chunks has already reached the callbacks.
                            if (root.TryGetProperty("error", out var errorEl))
                            {
                                var msg = errorEl.TryGetProperty("message", out var errMsg) ? errMsg.GetString() : data;
                                return new AiResponse { Success = false, ErrorMessage = $"API 错误: {msg}" };
                            }

                            // Usage may appear in any chunk; a later value overwrites an earlier
                            // one.
                            if (root.TryGetProperty("usage", out var usage))
                            {
                                if (usage.TryGetProperty("total_tokens", out var tok)) totalTokens = tok.GetInt32();
                                if (usage.TryGetProperty("prompt_tokens", out var pt)) promptTokens = pt.GetInt32();
                                if (usage.TryGetProperty("prompt_cache_hit_tokens", out var ch)) cacheHitTokens = ch.GetInt32();
                                if (usage.TryGetProperty("prompt_cache_miss_tokens", out var cm)) cacheMissTokens = cm.GetInt32();
                            }

                            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                            {
                                var choice = choices[0];
                                // A finish_reason of JSON null in an intermediate chunk resets the
                                // value to "stop". The value kept is the one from the last chunk
                                // that has the property.
                                if (choice.TryGetProperty("finish_reason", out var fr))
                                    finishReason = fr.GetString() ?? "stop";

                                // A choice without "delta" throws KeyNotFoundException. That is
                                // not a JsonException, so the skip below does not catch it, and
                                // the whole attempt fails in the outer catch.
                                var delta = choice.GetProperty("delta");
                                if (delta.TryGetProperty("reasoning_content", out var rcDelta))
                                {
                                    var rcText = rcDelta.GetString();
                                    // Empty fragments are neither stored nor passed on, so
                                    // callbacks only ever receive non-empty text.
                                    if (!string.IsNullOrEmpty(rcText))
                                    {
                                        reasoningAccum.Append(rcText);
                                        onReasoningChunk?.Invoke(rcText);
                                    }
                                }
                                if (delta.TryGetProperty("content", out var deltaContent))
                                {
                                    var text = deltaContent.GetString();
                                    if (!string.IsNullOrEmpty(text))
                                    {
                                        accumulated.Append(text);
                                        onChunk(text);
                                    }
                                }
                                if (delta.TryGetProperty("tool_calls", out var tcDeltas))
                                {
                                    foreach (var tcDelta in tcDeltas.EnumerateArray())
                                    {
                                        int index = tcDelta.GetProperty("index").GetInt32();

                                        // The first fragment for an index creates an entry with
                                        // empty id and name and a new argument buffer.
                                        if (!toolCallsAccum.ContainsKey(index))
                                            toolCallsAccum[index] = ("", "", new StringBuilder());

                                        // The tuple is a value type, so acc is a copy. Id and Name
                                        // changes only take effect through the write-back at the
                                        // end of this loop body, while Append goes to the shared
                                        // StringBuilder.
                                        var acc = toolCallsAccum[index];
                                        if (tcDelta.TryGetProperty("id", out var idProp))
                                        {
                                            var id = idProp.GetString();
                                            // Only a non-empty id overwrites, so later fragments
                                            // with an empty id keep the one already seen.
                                            if (id != null && id.Length > 0) acc.Id = id;
                                        }
                                        if (tcDelta.TryGetProperty("function", out var funcProp))
                                        {
                                            if (funcProp.TryGetProperty("name", out var nameProp))
                                            {
                                                var name = nameProp.GetString();
                                                if (name != null && name.Length > 0) acc.Name = name;
                                            }
                                            if (funcProp.TryGetProperty("arguments", out var argsProp))
                                            {
                                                var argsChunk = argsProp.GetString();
                                                // Argument pieces are joined in arrival order. For
                                                // example, "{\"q\":" followed by "\"x\"}" gives
                                                // "{\"q\":\"x\"}".
                                                if (argsChunk != null)
                                                    acc.Args.Append(argsChunk);
                                            }
                                        }
                                        toolCallsAccum[index] = acc;
                                    }
                                }
                            }
                        }
                        catch (JsonException) { /* 跳过格式错误的 SSE 行 */ }
                    }
                }

                // After cancellation this throws instead of returning the partial text.
                ct.ThrowIfCancellationRequested();

                List<ToolCallData> finalToolCalls = null;
                if (toolCallsAccum.Count > 0)
                {
                    // The result is ordered by index, not by the order in which the first
                    // fragments arrived.
                    finalToolCalls = toolCallsAccum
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

                return new AiResponse
                {
                    Success = true,
                    Content = accumulated.ToString(),
                    TotalTokens = totalTokens,
                    PromptTokens = promptTokens,
                    PromptCacheHitTokens = cacheHitTokens,
                    PromptCacheMissTokens = cacheMissTokens,
                    FinishReason = finishReason,
                    ToolCalls = finalToolCalls,
                    ReasoningContent = reasoningAccum.Length > 0 ? reasoningAccum.ToString() : null
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                return new AiResponse { Success = false, ErrorMessage = "流式请求异常: " + ex.Message };
            }
        }

        private object BuildRequestBody(AiRequest request)
        {
            // 序列化前兜底清洗：丢弃 content/tool_calls 皆空的消息（兼容 DeepSeek V4 等
            // 不接受空内容消息的提供商，根治 "messages[N]: content or tool_calls must be set"）。
            var messages = AiMessageSanitizer.Sanitize(request.Messages);

            // 官方非思考回路语义：当前轮对话回填无 reasoning_content 的 assistant 时，
            // 须显式 thinking disabled，比直接下发 null 更健壮。
            bool missingReasoning = ReasoningPassback.IsMissing(messages);

            // Temperature and max_tokens are always set first. Thinking mode below may remove the
            // temperature or raise max_tokens.
            var body = new Dictionary<string, object>
            {
                ["model"] = request.Model,
                ["messages"] = BuildSerializableMessages(messages),
                ["temperature"] = request.Temperature,
                ["max_tokens"] = request.MaxTokens
            };

            if (request.ResponseFormat != null)
                body["response_format"] = request.ResponseFormat;

            string thinkingType = ReasoningPassback.ResolveThinkingType(
                missingReasoning, request.ExtendedThinking?.Type);

            // When ResolveThinkingType returns null, no thinking field is sent and the temperature
            // stays.
            if (thinkingType == "disabled")
            {
                body["thinking"] = new { type = "disabled" };
            }
            else if (thinkingType != null) // "enabled" 或默认
            {
                // Enabling thinking also removes the temperature key from the body.
                body["thinking"] = new { type = "enabled" };

                // thinking 模式下不支持 temperature 等采样参数
                body.Remove("temperature");

                if (request.ExtendedThinking is { BudgetTokens: > 0 })
                {
                    // The budget is added on top of the already clamped MaxTokens with no further
                    // cap. For example, 8192 + 4000 = 12192.
                    body["max_tokens"] = request.MaxTokens + request.ExtendedThinking.BudgetTokens;
                }
            }

            // reasoning_effort（缺失 reasoning 的续轮不能带它，否则服务端报
            // "reasoning_content ... Input should be a valid string"）
            if (!missingReasoning && !string.IsNullOrEmpty(request.ReasoningEffort))
            {
                body["reasoning_effort"] = request.ReasoningEffort;
            }

            // 工具调用（Function Calling）
            if (request.Tools != null && request.Tools.Count > 0)
            {
                // tool_choice is only sent when at least one tool is present.
                body["tools"] = request.Tools;
                if (request.ToolChoice != null)
                    body["tool_choice"] = request.ToolChoice;
            }

            return body;
        }

        /// <summary>
        /// 将消息序列化为 API 请求格式。
        /// 当消息含 ContentParts（多模态）时，输出 OpenAI Vision 兼容的 content 数组格式。
        /// </summary>
        private static List<object> BuildSerializableMessages(List<AiMessage> messages)
        {
            var result = new List<object>(messages.Count);
            foreach (var m in messages)
            {
                // Multimodal messages are emitted with only role and content. Parts that are
                // neither text nor image_url, or whose text or URL is null, are dropped; if all
                // parts are dropped, the content array is empty.
                if (m.ContentParts is { Count: > 0 })
                {
                    var parts = new List<object>(m.ContentParts.Count);
                    foreach (var part in m.ContentParts)
                    {
                        if (part.Type == "text" && part.Text != null)
                        {
                            parts.Add(new { type = "text", text = part.Text });
                        }
                        else if (part.Type == "image_url" && part.ImageUrl != null)
                        {
                            parts.Add(new
                            {
                                type = "image_url",
                                image_url = new { url = part.ImageUrl.Url, detail = part.ImageUrl.Detail }
                            });
                        }
                    }
                    result.Add(new { role = m.Role, content = parts });
                }
                else
                {
                    // Plain messages are passed through as AiMessage objects, shortened only when
                    // their reasoning is long.
                    result.Add(TruncateReasoningForRequest(m));
                }
            }
            return result;
        }

        /// <summary>
        /// 构建请求消息时对 ReasoningContent 超长的 assistant 消息截断。
        /// 返回一个浅拷贝，不改变调用方持有的原始消息对象。
        /// </summary>
        private static AiMessage TruncateReasoningForRequest(AiMessage msg)
        {
            // The limit is 2000 characters. A message at or under it is returned as the same
            // instance.
            if (string.IsNullOrEmpty(msg.ReasoningContent) || msg.ReasoningContent.Length <= 2000)
                return msg;
            // The copy carries only these five properties.
            return new AiMessage
            {
                Role = msg.Role,
                Content = msg.Content,
                ToolCalls = msg.ToolCalls,
                ToolCallId = msg.ToolCallId,
                ReasoningContent = ReasoningTruncation.Truncate(msg.ReasoningContent)
            };
        }

        private void ValidateRequest(AiRequest request)
        {
            if (string.IsNullOrEmpty(request.Model))
                throw new ArgumentException("模型名称不能为空", nameof(request.Model));

            if (request.Messages == null || request.Messages.Count == 0)
                throw new ArgumentException("消息列表不能为空", nameof(request.Messages));

            // Only the upper bound is enforced; a zero or negative MaxTokens is sent as is.
            if (request.MaxTokens > MAX_OUTPUT_TOKENS)
                request.MaxTokens = MAX_OUTPUT_TOKENS;

            long totalChars = 0;
            foreach (var msg in request.Messages)
            {
                if (!string.IsNullOrEmpty(msg.Content))
                    totalChars += msg.Content.Length;
                if (msg.ToolCalls != null)
                    totalChars += msg.ToolCalls.Sum(tc => (tc.Function?.Name?.Length ?? 0) + (tc.Function?.Arguments?.Length ?? 0));
            }
        }

        // 分级退避：常规/瞬时错误短退避；503(Service Unavailable)多给容量恢复时间，退避更长
        private static readonly int[] RetryDelaysMs = { 1000, 2000, 4000 };
        /// <summary>
        /// One generator is shared by all instances and supplies the 0–499 ms jitter added to each
        /// backoff.
        /// </summary>
        private static readonly Random _jitter = new Random();

        // SendAsync 与 SendStreamingWithReasoningAsync 共用此同一份可重试判定

        public void Dispose() => _httpClient?.Dispose();
    }
}
