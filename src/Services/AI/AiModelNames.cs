namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 合法模型名单 — 仅保留 DeepSeek 官方模型。
/// </summary>
public static class AiModelNames
{
    /// <summary>轻量模型（DeepSeek V4 Flash）</summary>
    public const string Light = "deepseek-v4-flash";

    /// <summary>快速模型 — 仅 DeepSeek V4 Flash</summary>
    public static readonly string[] FastModels = { "deepseek-v4-flash" };

    /// <summary>深度推理模型 — 同上</summary>
    public static readonly string[] ReasoningModels = { "deepseek-v4-flash" };
}
