/*
 * Defines the JSON shapes exchanged with a chat-completion endpoint in the OpenAI-compatible
 * layout. These are a per-feature policy, a request with messages, optional thinking settings and
 * tool definitions, and a response with token usage and tool calls. Tool calls returned in an
 * AiResponse can be carried back on an assistant AiMessage, and a tool-role message links its
 * result to a call through ToolCallId matching the call's Id. Properties ignored when null drop
 * out of the written JSON. Fully ignored properties are runtime-only and the serializer never
 * writes them.
 */
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.AI.Models
{
    /// <summary>AI 功能策略配置。</summary>
    public class AiFeaturePolicy
    {
        /// <summary>
        /// Each property carries an explicit camelCase JSON name, so stored keys stay fixed
        /// whatever naming policy the serializer uses, and keys missing from the JSON keep the
        /// defaults assigned here.
        /// </summary>
        [JsonPropertyName("featureId")] public string FeatureId { get; set; } = "chat";
        [JsonPropertyName("version")] public int Version { get; set; } = 1;
        [JsonPropertyName("providerId")] public string ProviderId { get; set; } = "deepseek";
        [JsonPropertyName("capability")] public string Capability { get; set; } = "light";
        [JsonPropertyName("requiredCapabilities")] public List<string> RequiredCapabilities { get; set; } = new();
        [JsonPropertyName("model")] public string Model { get; set; } = "deepseek-v4-flash";
        [JsonPropertyName("temperature")] public double Temperature { get; set; } = 0.7;
        [JsonPropertyName("thinkingEnabled")] public bool ThinkingEnabled { get; set; }
        [JsonPropertyName("thinkingBudgetTokens")] public int ThinkingBudgetTokens { get; set; } = 1024;
        [JsonPropertyName("reasoningEffort")] public string? ReasoningEffort { get; set; }
        /// <summary>
        /// The JSON key autoEscalate binds to AutoEscalateMultiTool, and idleDowngrade on the next
        /// line binds to AllowIdleDowngrade, so JSON config must use the short keys.
        /// </summary>
        [JsonPropertyName("autoEscalate")] public bool AutoEscalateMultiTool { get; set; }
        [JsonPropertyName("idleDowngrade")] public bool AllowIdleDowngrade { get; set; }
        /// <summary>
        /// Has no initializer, so a policy without pointsMultiplier reads as 0.
        /// </summary>
        [JsonPropertyName("pointsMultiplier")] public double PointsMultiplier { get; set; }
        [JsonPropertyName("description")] public string Description { get; set; } = "";
    }

    /// <summary>
    /// The first six properties have no JsonPropertyName, so their written names follow the
    /// serializer's naming policy, while reasoning_effort, tools and tool_choice are pinned. A new
    /// request defaults to temperature 0.1 and 4000 max tokens, unlike the policy default of 0.7.
    /// </summary>
    public class AiRequest
    {
        public string Model { get; set; } = "deepseek-v4-flash";
        public List<AiMessage> Messages { get; set; } = new();
        public double Temperature { get; set; } = 0.1;
        public int MaxTokens { get; set; } = 4000;
        /// <summary>
        /// Typed as object so any shape can be assigned; System.Text.Json writes it using its
        /// runtime type.
        /// </summary>
        public object? ResponseFormat { get; set; }

        /// <summary>Thinking 模式配置</summary>
        public ExtendedThinkingConfig? ExtendedThinking { get; set; }

        /// <summary>thinking 模式努力程度</summary>
        [JsonPropertyName("reasoning_effort")]
        public string? ReasoningEffort { get; set; }

        /// <summary>工具定义列表（function calling）</summary>
        [JsonPropertyName("tools")]
        public List<ToolDefinition>? Tools { get; set; }

        /// <summary>工具调用策略</summary>
        [JsonPropertyName("tool_choice")]
        public object? ToolChoice { get; set; }
    }

    /// <summary>
    /// Written as type and budget_tokens; a new instance is enabled with a 2000-token budget, while
    /// AiFeaturePolicy defaults ThinkingBudgetTokens to 1024.
    /// </summary>
    public class ExtendedThinkingConfig
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "enabled";
        [JsonPropertyName("budget_tokens")]
        public int BudgetTokens { get; set; } = 2000;
    }

    /// <summary>
    /// Because ContentParts is ignored, default serialization writes only the string Content, and
    /// the parts list is not part of the written JSON.
    /// </summary>
    public class AiMessage
    {
        [JsonPropertyName("role")]
        public string Role { get; set; } = "user";

        [JsonPropertyName("content")]
        public string Content { get; set; } = "";

        /// <summary>Assistant 消息携带的工具调用列表（function calling 回传时使用）</summary>
        [JsonPropertyName("tool_calls")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<ToolCallData>? ToolCalls { get; set; }

        /// <summary>工具结果消息关联的 tool_call_id（role="tool" 时使用）</summary>
        [JsonPropertyName("tool_call_id")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ToolCallId { get; set; }

        /// <summary>
        /// 推理内容（thinking 模式返回）。
        /// </summary>
        [JsonPropertyName("reasoning_content")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? ReasoningContent { get; set; }

        /// <summary>
        /// 多部分内容（文本 + 图片）。
        /// 为 null 表示普通文本消息。
        /// </summary>
        [JsonIgnore]
        public List<ContentPart>? ContentParts { get; set; }

        /// <summary>
        /// 原始内容，不参与序列化。
        /// </summary>
        [JsonIgnore]
        public string? RawContent { get; set; }

        /// <summary>
        /// 运行时注入的消息标记，不参与序列化。
        /// </summary>
        [JsonIgnore]
        public bool RuntimeInjected { get; set; }
    }

    /// <summary>
    /// Token counts stay 0 when nothing sets them. CacheHitRate divides hits by hits plus misses,
    /// so 300 hit and 100 missed gives 0.75, and it returns 0 when both are 0, avoiding a division
    /// by zero. PointsDeducted and OverflowContextTokens are never written.
    /// </summary>
    public class AiResponse
    {
        public bool Success { get; set; }
        public string Content { get; set; } = "";
        public string FinishReason { get; set; } = "";
        public int TotalTokens { get; set; }
        public int PromptTokens { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>工具调用列表（function calling 返回时非 null）</summary>
        public List<ToolCallData>? ToolCalls { get; set; }

        /// <summary>
        /// 推理内容（thinking 模式返回）。
        /// </summary>
        public string? ReasoningContent { get; set; }

        /// <summary>本次请求是否已扣点</summary>
        [JsonIgnore]
        public bool PointsDeducted { get; set; }

        /// <summary>
        /// 上下文缓存命中 token 数。
        /// 0 表示未命中或该模型不支持缓存。
        /// </summary>
        public int PromptCacheHitTokens { get; set; }

        /// <summary>上下文缓存未命中 token 数（同上）。</summary>
        public int PromptCacheMissTokens { get; set; }

        /// <summary>
        /// 上下文溢出的 token 数。
        /// </summary>
        [JsonIgnore]
        public int? OverflowContextTokens { get; set; }

        /// <summary>缓存命中率（0.0–1.0）。0 当无缓存数据时。</summary>
        public double CacheHitRate
            => (PromptCacheHitTokens + PromptCacheMissTokens) > 0
                ? (double)PromptCacheHitTokens / (PromptCacheHitTokens + PromptCacheMissTokens)
                : 0.0;
    }

    // ── Function Calling 数据模型 ─────────────────────────────────────────────

    /// <summary>请求中发送的工具定义（OpenAI 兼容格式）</summary>
    public class ToolDefinition
    {
        /// <summary>
        /// Get-only, so the serializer always writes "function" and has nowhere to store a type
        /// value when reading.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type => "function";

        [JsonPropertyName("function")]
        public FunctionDef Function { get; set; } = new();
    }

    /// <summary>
    /// Parameters is object-typed; the default anonymous object writes as an object schema with
    /// empty properties and an empty required array.
    /// </summary>
    public class FunctionDef
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("description")]
        public string Description { get; set; } = "";

        /// <summary>JSON Schema 参数定义（用匿名类型或字典表示）</summary>
        [JsonPropertyName("parameters")]
        public object Parameters { get; set; } = new
        {
            type = "object",
            properties = new { },
            required = Array.Empty<string>()
        };
    }

    /// <summary>模型返回的工具调用</summary>
    public class ToolCallData
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = "";

        /// <summary>
        /// As in ToolDefinition, the type is fixed and is not read back from JSON.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type => "function";

        [JsonPropertyName("function")]
        public FunctionCallData Function { get; set; } = new();
    }

    public class FunctionCallData
    {
        /// <summary>
        /// Arguments stays raw JSON text, defaulting to an empty object, and nothing here parses
        /// it, so callers deserialize it themselves.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        /// <summary>JSON 字符串形式的参数，例如 {"keyword":"AUTOSAR","status":"SATISFIED"}</summary>
        [JsonPropertyName("arguments")]
        public string Arguments { get; set; } = "{}";
    }

    // ── OpenAI 兼容多部分内容模型 ──

    /// <summary>消息内容部分（文本块或图像块）。</summary>
    public class ContentPart
    {
        /// <summary>
        /// Type selects whether Text or ImageUrl is meaningful; both are dropped when null, so a
        /// text part writes only type and text.
        /// </summary>
        [JsonPropertyName("type")]
        public string Type { get; set; } = "text";

        /// <summary>文本块正文（type="text" 时必填）。</summary>
        [JsonPropertyName("text")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Text { get; set; }

        /// <summary>图像块（type="image_url" 时必填）。</summary>
        [JsonPropertyName("image_url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ImageUrlPart? ImageUrl { get; set; }
    }

    /// <summary>image_url 块：URL 可为 https:// 或 data:image/png;base64,...</summary>
    public class ImageUrlPart
    {
        /// <summary>
        /// Has no ignore condition, so the url is written even when empty, while Detail is omitted
        /// when null.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; } = "";

        /// <summary>可选，解码质量档：low/auto/high</summary>
        [JsonPropertyName("detail")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Detail { get; set; }
    }
}
