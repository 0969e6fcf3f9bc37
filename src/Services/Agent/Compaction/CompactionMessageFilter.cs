/*
 * Recognizes checkpoint or summary messages left by earlier compactions, using three fixed content
 * prefixes.
 */
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 统一识别压缩生成的摘要/检查点消息，避免后续压缩把旧摘要继续当成普通对话保留或嵌套。
/// </summary>
public static class CompactionMessageFilter
{
    public static bool IsSummary(AiMessage? message)
    {
        if (message == null) return false;
        // Assistant and tool messages are never treated as summaries, whatever their content.
        if (message.Role != "system" && message.Role != "user") return false;
        var content = message.Content;
        if (string.IsNullOrEmpty(content)) return false;

        // 兼容三种压缩产物前缀。
        return content.StartsWith("[会话压缩]", StringComparison.Ordinal)
            || content.StartsWith("[会话续接]", StringComparison.Ordinal)
            || content.StartsWith("## 会话压缩（摘要", StringComparison.Ordinal);
    }
}
