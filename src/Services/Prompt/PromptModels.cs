/*
 * Plain data shapes for a prompt template file and its messages; each property carries a JSON key
 * name, and the defaults apply whenever a file omits that key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.Prompt;

/// <summary>
/// 提示词模板
/// </summary>
public class PromptTemplate
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// The default model, temperature and token limit are used when the file omits them and no
    /// feature policy or override replaces them.
    /// </summary>
    [JsonPropertyName("model")]
    public string Model { get; set; } = "deepseek-v4-flash";

    [JsonPropertyName("temperature")]
    public double Temperature { get; set; } = 0.1;

    [JsonPropertyName("maxTokens")]
    public int MaxTokens { get; set; } = 4000;

    /// <summary>
    /// The order here is the order sent in the request; an empty list yields a request with no
    /// messages.
    /// </summary>
    [JsonPropertyName("messages")]
    public List<MessageTemplate> Messages { get; set; } = new();

    /// <summary>
    /// 功能标识（对应注册表 AiPolicyRegistry 的键，如 polish / interpret_page）——
    /// 有值时按功能策略覆盖 model/temperature/thinking，调用方显式 override 优先（见 Render）
    /// </summary>
    [JsonPropertyName("feature")]
    public string? Feature { get; set; }

    /// <summary>
    /// 思考配置（有值时覆盖功能注册表的 thinking 配置）
    /// </summary>
    [JsonPropertyName("thinking")]
    public string? Thinking { get; set; }

    /// <summary>
    /// 响应格式
    /// </summary>
    [JsonPropertyName("responseFormat")]
    public object? ResponseFormat { get; set; }
}

/// <summary>
/// 消息模板
/// </summary>
public class MessageTemplate
{
    [JsonPropertyName("role")]
    public string Role { get; set; } = "user";

    [JsonPropertyName("content")]
    public string Content { get; set; } = "";
}
