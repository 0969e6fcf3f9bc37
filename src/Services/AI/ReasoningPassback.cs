using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 思考模式回传守卫（纯函数）。
/// 多轮对话下，若 assistant 消息有内容或 tool_calls 却缺 reasoning_content，
/// 就把 thinking 强制关掉。
/// </summary>
public static class ReasoningPassback
{
    /// <summary>
    /// 是否缺思考内容：存在有内容或 tool_calls 的 assistant 消息而无 ReasoningContent。
    /// </summary>
    public static bool IsMissing(IEnumerable<AiMessage>? messages)
    {
        if (messages == null) return false;
        foreach (var m in messages)
        {
            // Null entries and other roles are skipped. The role match is exact and
            // case-sensitive.
            if (m == null || m.Role != "assistant") continue;
            bool hasPayload = (m.ToolCalls != null && m.ToolCalls.Count > 0)
                              || !string.IsNullOrWhiteSpace(m.Content);
            // One such message anywhere in the history is enough to turn thinking off for the
            // whole request.
            if (hasPayload && string.IsNullOrWhiteSpace(m.ReasoningContent))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 解析最终 thinking 模式：缺思考时强制 "disabled"，否则沿用请求值。
    /// </summary>
    public static string ResolveThinkingType(bool missingReasoning, string requestedType)
    {
        return missingReasoning ? "disabled" : requestedType;
    }
}
