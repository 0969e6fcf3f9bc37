/*
 * Sends chat requests to the Anthropic Messages API over one HttpClient, either as a single JSON
 * reply or as a server-sent event stream. Both send paths share the same steps: ValidateRequest
 * checks and clamps the request, BuildRequestBody moves system messages into the top-level system
 * field and converts the rest through BuildAnthropicContent, the body is serialised, and key and
 * version headers are added. Results come back as AiResponse; HTTP errors and exceptions other
 * than caller cancellation pass through AiErrorPresenter.Friendlyize instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI {
    /// <summary>
    /// Anthropic Claude API 请求处理器。
    /// 完整适配 Messages API 格式，处理 system prompt、content blocks 响应。
    /// </summary>
    public class AnthropicHandler {
        /// <summary>
        /// Sent as the anthropic-version header on every request.
        /// </summary>
        private const string ANTHROPIC_VERSION = "2023-06-01";

        /// <summary>
        /// 客户端使用的 max_tokens 上限（16384 tokens）。
        /// 调用方传更大值时会被 clamp 到此值。
        /// </summary>
        private const int MAX_OUTPUT_TOKENS = 16384;

        private readonly HttpClient _httpClient;
        private readonly string _apiUrl;
        private readonly string _apiKey;
        /// <summary>
        /// Optional mapping applied to request.Model just before sending; a null result keeps the
        /// original name.
        /// </summary>
        private readonly Func<string, string>? _modelResolver;

        public AnthropicHandler(string baseUrl, string apiKey, int timeoutSeconds = 300, Func<string, string>? modelResolver = null) {
            _apiKey = apiKey ?? "";
            _modelResolver = modelResolver;
            var messagesUrl = baseUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(baseUrl));
            if (!messagesUrl.EndsWith("/messages", StringComparison.OrdinalIgnoreCase)) {
                messagesUrl += "/messages";
            }
            _apiUrl = messagesUrl;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
        }

        private string ResolveModel(string model) => _modelResolver?.Invoke(model) ?? model;

        /// <summary>
        /// 发送请求到 Claude API 并等待返回（非流式）
        /// </summary>
        public async Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default) {
            try {
                // Runs before BuildRequestBody so an oversize MaxTokens is already clamped on the
                // caller's request object when max_tokens is written.
                ValidateRequest(request);

                var requestBody = BuildRequestBody(request);
                var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    PropertyNamingPolicy = new AnthropicSnakeCasePolicy()
                });

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl) {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                httpRequest.Headers.Add("x-api-key", _apiKey);
                httpRequest.Headers.Add("anthropic-version", ANTHROPIC_VERSION);

                var response = await _httpClient.SendAsync(httpRequest, ct);
                // The body is read before the status check so an error reply's text can go into
                // ErrorMessage.
                var respJson = await response.Content.ReadAsStringAsync(ct);

                if (!response.IsSuccessStatusCode) {
                    return AiErrorPresenter.Friendlyize(new AiResponse {
                        Success = false,
                        ErrorMessage = $"HTTP {(int)response.StatusCode}: {respJson}"
                    });
                }
                return ParseResponse(respJson);
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                // Only cancellation requested through ct is rethrown; a TaskCanceledException from
                // the HttpClient timeout, with ct not signalled, falls to the general catch and
                // becomes a failed response.
                throw;
            } catch (Exception ex) {
                return AiErrorPresenter.Friendlyize(new AiResponse { Success = false, ErrorMessage = "请求异常: " + ex.Message });
            }
        }

        /// <summary>
        /// 发送流式请求到 Claude API，通过 callback 实时返回内容片段
        /// </summary>
        public async Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default) {
            // A null callback is replaced with a no-op so the loop can call onChunk
            // unconditionally.
            if (onChunk == null) onChunk = _ => { };
            try {
                ValidateRequest(request);

                var requestBody = BuildRequestBody(request);
                // The stream flag is added after building so both send paths share
                // BuildRequestBody.
                requestBody["stream"] = true;
                var json = JsonSerializer.Serialize(requestBody, new JsonSerializerOptions {
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                    PropertyNamingPolicy = new AnthropicSnakeCasePolicy()
                });

                var httpRequest = new HttpRequestMessage(HttpMethod.Post, _apiUrl) {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                httpRequest.Headers.Add("x-api-key", _apiKey);
                httpRequest.Headers.Add("anthropic-version", ANTHROPIC_VERSION);

                // ResponseHeadersRead returns once headers arrive, so the body can be read line by
                // line as events come in.
                var response = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead, ct);

                if (!response.IsSuccessStatusCode) {
                    var respJson = await response.Content.ReadAsStringAsync(ct);
                    return AiErrorPresenter.Friendlyize(new AiResponse {
                        Success = false,
                        ErrorMessage = $"HTTP {(int)response.StatusCode} ({response.StatusCode}): {respJson}"
                    });
                }

                int inputTokens = 0, outputTokens = 0;
                var contentAccum = new StringBuilder();
                // Defaults kept when no message_delta carries a stop_reason or usage.
                string stopReason = "end_turn";
                bool messageStopped = false;

                using (var stream = await response.Content.ReadAsStreamAsync(ct))
                using (var reader = new StreamReader(stream)) {
                    // Cancellation seen at this check ends the loop and is thrown after it, as
                    // during ReadLineAsync.
                    while (!reader.EndOfStream && !ct.IsCancellationRequested) {
                        var line = await reader.ReadLineAsync(ct);
                        // Only data: lines carry JSON; event: lines and blank separators are
                        // skipped.
                        if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("data:"))
                            continue;

                        // Strips the five-character data: prefix and the space after it, e.g.
                        // data: {...} gives {...}.
                        var chunkStr = line.Substring(5).TrimStart();
                        // Each payload is parsed on its own; a line that is not valid JSON is
                        // dropped by the JsonException catch and the loop continues.
                        try {
                            using var doc = JsonDocument.Parse(chunkStr);
                            var root = doc.RootElement;
                            var eventType = root.TryGetProperty("type", out var t) ? t.GetString() : "";

                            // An error event ends the stream at once and returns failure, dropping
                            // any text gathered so far.
                            if (eventType == "error") {
                                return AiErrorPresenter.Friendlyize(new AiResponse {
                                    Success = false,
                                    ErrorMessage = "流式响应错误: " + root.GetRawText()
                                });
                            } else if (eventType == "message_stop") {
                                messageStopped = true;
                            } else if (eventType == "message_start") {
                                // Input tokens come from message_start's message.usage and output
                                // tokens from message_delta's top-level usage; their sum becomes
                                // TotalTokens.
                                if (root.TryGetProperty("message", out var msgElem)
                                    && msgElem.TryGetProperty("usage", out var usage)
                                    && usage.TryGetProperty("input_tokens", out var inTok))
                                    inputTokens = inTok.GetInt32();
                            } else if (eventType == "content_block_delta") {
                                // Only text_delta deltas are appended and forwarded; other delta
                                // kinds are ignored, and empty text triggers no callback.
                                if (root.TryGetProperty("delta", out var delta)
                                    && delta.TryGetProperty("type", out var dt)
                                    && dt.GetString() == "text_delta"
                                    && delta.TryGetProperty("text", out var textElem)) {
                                    var text = textElem.GetString();
                                    if (!string.IsNullOrEmpty(text)) {
                                        contentAccum.Append(text);
                                        onChunk(text);
                                    }
                                }
                            } else if (eventType == "message_delta") {
                                if (root.TryGetProperty("delta", out var delta2)
                                    && delta2.TryGetProperty("stop_reason", out var sr))
                                    stopReason = sr.GetString() ?? "end_turn";
                                if (root.TryGetProperty("usage", out var usage)
                                    && usage.TryGetProperty("output_tokens", out var outTok))
                                    outputTokens = outTok.GetInt32();
                            }
                        } catch (JsonException) { }
                    }
                }

                // Checked before the message_stop test so a stream cut short by cancellation is
                // thrown as cancellation rather than reported as an early end.
                ct.ThrowIfCancellationRequested();

                // A stream that ends without message_stop, e.g. a dropped connection, returns
                // failure with the partial text in the error message.
                if (!messageStopped) {
                    return AiErrorPresenter.Friendlyize(new AiResponse {
                        Success = false,
                        ErrorMessage = "⚠️ 流式响应提前结束: " + contentAccum.ToString()
                    });
                }

                return new AiResponse {
                    Success = true,
                    Content = contentAccum.ToString(),
                    TotalTokens = inputTokens + outputTokens,
                    FinishReason = stopReason
                };
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
                throw;
            } catch (Exception ex) {
                return AiErrorPresenter.Friendlyize(new AiResponse { Success = false, ErrorMessage = "流式请求异常: " + ex.Message });
            }
        }

        /// <summary>
        /// 构建 Anthropic Messages API 请求体。
        /// Anthropic 规范：
        /// - system 消息放在顶层 system 字段（字符串或数组）
        /// - 对话消息放在 messages 数组，不含 system 角色
        /// - max_tokens 为必填字段
        /// </summary>
        private Dictionary<string, object> BuildRequestBody(AiRequest request) {
            var systemParts = new List<string>();
            var messages = new List<Dictionary<string, object>>();

            // System messages are pulled out and joined with a blank line into the top-level
            // system field, with blank ones dropped; every other role passes through with its role
            // string unchanged.
            foreach (var msg in request.Messages) {
                if (msg.Role == "system") {
                    if (!string.IsNullOrWhiteSpace(msg.Content))
                        systemParts.Add(msg.Content.Trim());
                } else {
                    var content = BuildAnthropicContent(msg);
                    messages.Add(new Dictionary<string, object> {
                        ["role"] = msg.Role,
                        ["content"] = content
                    });
                }
            }

            // max_tokens and temperature are always sent; the model name goes through
            // ResolveModel.
            var body = new Dictionary<string, object> {
                ["model"] = ResolveModel(request.Model),
                ["max_tokens"] = request.MaxTokens,
                ["messages"] = messages,
                ["temperature"] = request.Temperature
            };

            if (systemParts.Count > 0)
                body["system"] = string.Join("\n\n", systemParts);

            // Each tool's function name, description and parameter schema map to name, description
            // and input_schema.
            if (request.Tools != null && request.Tools.Count > 0) {
                var toolDefs = new List<Dictionary<string, object>>();
                foreach (var tool in request.Tools) {
                    toolDefs.Add(new Dictionary<string, object> {
                        ["name"] = tool.Function.Name,
                        ["description"] = tool.Function.Description,
                        ["input_schema"] = tool.Function.Parameters
                    });
                }
                body["tools"] = toolDefs;
            }

            return body;
        }

        /// <summary>
        /// 构建 Anthropic 格式的消息内容。
        /// 支持纯文本和多模态（文本 + 图片）。
        /// Anthropic 多模态格式：content 为数组，每项为 {"type":"text"} 或 {"type":"image","source":{"type":"base64",...}}
        /// </summary>
        private object BuildAnthropicContent(AiMessage msg) {
            // ContentParts take precedence: when present, msg.Content and ToolCallId are not used,
            // and parts that are neither text nor image_url, or lack their payload, are left out.
            if (msg.ContentParts != null && msg.ContentParts.Count > 0) {
                var parts = new List<object>();
                foreach (var p in msg.ContentParts) {
                    if (p.Type == "text" && p.Text != null) {
                        parts.Add(new { type = "text", text = p.Text });
                    } else if (p.Type == "image_url" && p.ImageUrl != null) {
                        var url = p.ImageUrl.Url;
                        string mediaType = "image/png";
                        string base64Data = url;
                        // For a data URL such as data:image/jpeg;base64,AAAA the text after the
                        // first comma becomes data (AAAA) and the media type is cut from image/ up
                        // to the next semicolon (image/jpeg). Any other URL is sent unchanged in
                        // data with image/png.
                        if (url.StartsWith("data:")) {
                            var semicolonIdx = url.IndexOf(',');
                            if (semicolonIdx > 0) {
                                var meta = url.Substring(0, semicolonIdx);
                                base64Data = url.Substring(semicolonIdx + 1);
                                if (meta.Contains("image/")) {
                                    var typeStart = meta.IndexOf("image/");
                                    var typeEnd = meta.IndexOf(';', typeStart);
                                    // Without a semicolon after image/, the media type runs to the
                                    // end of the metadata.
                                    mediaType = typeEnd > typeStart ? meta.Substring(typeStart, typeEnd - typeStart) : meta.Substring(typeStart);
                                }
                            }
                        }
                        parts.Add(new {
                            type = "image",
                            source = new {
                                type = "base64",
                                media_type = mediaType,
                                data = base64Data
                            }
                        });
                    }
                }
                return parts;
            }

            // Anthropic tool_result 格式：role="user" 且带 tool_call_id 时，
            // 包装为 [{type:"tool_result", tool_use_id, content}] content blocks 数组
            if (msg.Role == "user" && !string.IsNullOrEmpty(msg.ToolCallId)) {
                return new[] {
                    new { type = "tool_result", tool_use_id = msg.ToolCallId, content = msg.Content ?? "" }
                };
            }

            // Plain messages send their text as a string; null becomes empty.
            return msg.Content ?? "";
        }

        /// <summary>
        /// 解析 Claude API 响应
        /// </summary>
        private AiResponse ParseResponse(string respJson) {
            // Malformed JSON throws here and becomes a failed response in SendAsync's catch.
            using var doc = JsonDocument.Parse(respJson);
            var root = doc.RootElement;

            int inputTokens = 0, outputTokens = 0;
            if (root.TryGetProperty("usage", out var usage)) {
                if (usage.TryGetProperty("input_tokens", out var inTok))
                    inputTokens = inTok.GetInt32();
                if (usage.TryGetProperty("output_tokens", out var outTok))
                    outputTokens = outTok.GetInt32();
            }

            var stopReason = root.TryGetProperty("stop_reason", out var sr) ? sr.GetString() ?? "" : "";

            var contentBlocks = new StringBuilder();
            var toolCalls = new List<ToolCallData>();

            if (root.TryGetProperty("content", out var contentArray)) {
                // Text blocks are concatenated in order without a separator; tool_use blocks
                // become ToolCallData with the raw input JSON as Arguments. Other block types are
                // skipped.
                foreach (var block in contentArray.EnumerateArray()) {
                    var blockType = block.TryGetProperty("type", out var bt) ? bt.GetString() : "";

                    switch (blockType) {
                        case "text":
                            if (block.TryGetProperty("text", out var text)) {
                                contentBlocks.Append(text.GetString());
                            }
                            break;

                        case "tool_use":
                            toolCalls.Add(new ToolCallData {
                                Id = block.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                                Function = new FunctionCallData {
                                    Name = block.TryGetProperty("name", out var name) ? name.GetString() ?? "" : "",
                                    Arguments = block.TryGetProperty("input", out var inp) ? inp.GetRawText() : "{}"
                                }
                            });
                            break;
                    }
                }
            }

            // ToolCalls stays null rather than empty when no tool_use block was present.
            return new AiResponse {
                Success = true,
                Content = contentBlocks.ToString(),
                TotalTokens = inputTokens + outputTokens,
                FinishReason = stopReason,
                ToolCalls = toolCalls.Count > 0 ? toolCalls : null
            };
        }

        /// <summary>
        /// 验证请求有效性。
        /// max_tokens 超过上限（MAX_OUTPUT_TOKENS）时客户端静默 clamp 而不是抛异常，
        /// 让调用方无感知地得到尽可能长的输出。
        /// </summary>
        private void ValidateRequest(AiRequest request) {
            if (string.IsNullOrEmpty(request.Model)) throw new ArgumentException("模型名称不能为空");
            if (request.Messages == null || request.Messages.Count == 0) throw new ArgumentException("消息列表不能为空");
            // Example: MaxTokens 32000 becomes 16384; values at or below the cap, including zero
            // or negative ones, are left as they are.
            if (request.MaxTokens > MAX_OUTPUT_TOKENS) {
                request.MaxTokens = MAX_OUTPUT_TOKENS;
            }
        }

        /// <summary>
        /// Disposes the HttpClient, after which this handler can no longer send.
        /// </summary>
        public void Dispose() {
            _httpClient?.Dispose();
        }
    }
}
