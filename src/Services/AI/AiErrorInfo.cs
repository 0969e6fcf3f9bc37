/*
 * Carries one classified AI failure: its kind, the user-facing message, retry and model-switch
 * hints, and the raw response text.
 */
namespace AcademicPaperAssistant.Services.AI;

/// <summary>一次 AI 调用失败的归类结果：类别、给用户看的一句话、是否建议重试/换模型，以及原始响应。</summary>
public class AiErrorInfo
{
    public bool CanRetry { get; init; }

    public bool SuggestSwitchModel { get; init; }

    public AiErrorKind Kind { get; init; } = AiErrorKind.Unknown;

    public string Message { get; init; } = "";

    public string Raw { get; init; } = "";
}
