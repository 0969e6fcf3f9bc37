using System.Collections.Generic;

namespace AcademicPaperAssistant.Models;

/// <summary>
/// LLM 提供商配置 - 完全从外部配置文件读取，无硬编码
/// </summary>
public class ProviderConfig
{
    /// <summary>提供商唯一标识</summary>
    public string Id { get; set; } = "";

    /// <summary>显示名称</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>API 基础 URL</summary>
    public string BaseUrl { get; set; } = "";

    /// <summary>API 密钥（为空时表示使用本地模型，无需认证）</summary>
    public string ApiKey { get; set; } = "";

    /// <summary>当前选中的模型ID</summary>
    public string SelectedModel { get; set; } = "";

    /// <summary>嵌入模型 ID（可选，为空时从 LLM 模型列表中自动推断）</summary>
    public string EmbeddingModel { get; set; } = "";

    /// <summary>
    /// API 协议类型。执行、上下文和前端能力必须读取这个字段，不能再从 ThinkingStyle 反推。
    /// </summary>
    public ApiProtocolType Protocol { get; set; }

    /// <summary>
    /// 由程序固化信任的内置配置。用户 JSON、Base URL、自定义 Header 和额外请求字段都不会改变它。
    /// </summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// 按 Base URL 中是否包含回环地址判断本地端点。
    /// 本地端点用于协议探测的短超时，避免同主机进程队列放大嗅探时间。
    /// </summary>
    public bool IsLoopbackEndpoint
    {
        get
        {
            // This is a substring test over the whole URL, so the words may match in the path or
            // query as well as the host. A null BaseUrl gives false.
            return BaseUrl != null
                && (BaseUrl.Contains("127.0.0.1", System.StringComparison.OrdinalIgnoreCase)
                || BaseUrl.Contains("localhost", System.StringComparison.OrdinalIgnoreCase)
                || BaseUrl.Contains("::1", System.StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// 模型映射表：统一模型ID → 提供商特定ID
    /// 例如 { "deepseek-ai/DeepSeek-R1": "deepseek-reasoner" }
    /// </summary>
    public Dictionary<string, string> ModelMappings { get; set; } = new();

    /// <summary>可用模型列表</summary>
    public List<string> AvailableModels { get; set; } = new();

    /// <summary>
    /// 解析模型ID：优先用映射表转换，无映射则使用选中的模型，都没有时直接使用
    /// </summary>
    public System.Func<string, string> BuildModelResolver()
    {
        // SelectedModel is copied now, so later changes to it do not reach the resolver. The
        // mappings dictionary is the same object, so entries added to it later are seen.
        var mappings = ModelMappings ?? new Dictionary<string, string>();
        var fallback = SelectedModel;

        return canonical =>
        {
            // Example: with no mapping for "a" and SelectedModel "m", every unmapped ID resolves
            // to "m". The input comes back unchanged only when SelectedModel is blank.
            if (!string.IsNullOrEmpty(canonical) && mappings.TryGetValue(canonical, out var mapped))
                return mapped;

            // 无映射时退回用户配置中选中的 SelectedModel
            if (!string.IsNullOrWhiteSpace(fallback))
                return fallback;

            return canonical;
        };
    }

    /// <summary>是否启用</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>是否支持 Tool Call</summary>
    public bool SupportsToolCall { get; set; } = true;

    /// <summary>模型最大上下文窗口 token 数（0 = 未知，使用默认保守值）</summary>
    public int MaxContextTokens { get; set; } = 0;

    /// <summary>是否支持视觉（图片理解）能力</summary>
    public bool SupportsVision { get; set; }

    /// <summary>是否支持思考链（Reasoning/Thinking）能力</summary>
    public bool SupportsThinking { get; set; }

    /// <summary>思考模式参数注入风格</summary>
    public ThinkingParamStyle ThinkingStyle { get; set; } = ThinkingParamStyle.ChatTemplateKwargs;
}
