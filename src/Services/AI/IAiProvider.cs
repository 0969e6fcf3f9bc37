using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// AI 服务提供者接口
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// 服务提供者名称
    /// </summary>
    string Name { get; }

    /// <summary>
    /// 支持的模型列表
    /// </summary>
    IReadOnlyList<string> SupportedModels { get; }

    /// <summary>
    /// 是否支持多模态（图片）
    /// </summary>
    bool SupportVision { get; }

    /// <summary>
    /// 发送请求并获取回复
    /// </summary>
    Task<AiResponse> SendAsync(AiRequest request, CancellationToken ct = default);

    /// <summary>
    /// 发送请求并流式返回回复（实时输出）
    /// </summary>
    Task<AiResponse> SendStreamingAsync(AiRequest request, Action<string> onChunk, CancellationToken ct = default);

    /// <summary>
    /// Context window size in tokens (0 = unknown).
    /// </summary>
    int MaxContextTokens => 0;

    /// <summary>
    /// 检查是否支持指定功能
    /// </summary>
    bool SupportsCapability(string capability) => true;

    /// <summary>
    /// 流式接收，同时区分 content 和 reasoning_content（思维链）。
    /// 默认实现只转发正文。
    /// </summary>
    Task<AiResponse> SendStreamingWithReasoningAsync(AiRequest request, 
        Action<string> onContentChunk, Action<string> onReasoningChunk,
        CancellationToken ct = default)
    {
        // The default never calls onReasoningChunk. Reasoning text reaches callers only when an
        // implementation overrides this method. Content chunks, the request and cancellation pass
        // straight to SendStreamingAsync.
        return SendStreamingAsync(request, onContentChunk, ct);
    }
}
