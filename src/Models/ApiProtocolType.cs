namespace AcademicPaperAssistant.Models;

/// <summary>自定义接口的 API 协议：OpenAI 兼容 Chat Completions（0）或 Anthropic Messages（1），与协议下拉框顺序一致。</summary>
public enum ApiProtocolType
{
    OpenAiChat,
    Anthropic
}
