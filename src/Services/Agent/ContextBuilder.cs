/*
 * Turns stored chat history into the message list sent to the model. Build first asks
 * SelectClearableIndexes which tool-result positions may be blanked; it walks history from newest
 * to oldest, and IsClearable and ResolveToolName veto unnamed results, error-looking results and
 * listed tools. Build then copies each message, skips marked system summaries, swaps in the
 * placeholder, and rebuilds assistant tool calls from JSON. A second pass removes tool calls from
 * assistant messages that have no matching tool result.
 */
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 将会话历史（含工具结果、文件上下文等）转换为模型输入。
/// 三个职责：
///  ① 过滤内部标记消息（压缩摘要/续接/历史摘要）；
///  ② 需要时旧工具结果折叠——保留最近 N 条消息与最近上下文窗口内的工具结果，
///     更早的工具结果替换为占位符，大幅节省上下文；工具调用记录（assistant 的 tool_calls + 工具名）始终保留；
///  ③ 构建带 tool_call 配对的轮次（assistant.tool_calls + role:"tool"），长任务不丢工具链路。
/// </summary>
public static class ContextBuilder
{
    /// <summary>
    /// Replaces the content of a cleared tool message. The message keeps its role and ToolCallId,
    /// so the pairing with the assistant call survives.
    /// </summary>
    public const string ClearedPlaceholder = "[工具结果已清理以节省上下文 —— 如需该内容，请重新调用对应工具获取；调用记录仍然保留]";

    /// <summary>
    /// Thresholds read only by SelectClearableIndexes. When IsResume is set, the recent-message
    /// floor rises to at least 12 and the character budget doubles.
    /// </summary>
    public sealed class Options
    {
        /// <summary>最近 N 条消息一律不折叠（含其中的工具结果与文件上下文）。</summary>
        public int PreserveRecentMessages { get; init; } = 6;

        /// <summary>从最近的工具结果起累计 ~160k 字符的上下文始终保留（不折叠）。</summary>
        public int ProtectToolChars { get; init; } = 160_000;

        /// <summary>是否将旧工具结果折叠为占位符。</summary>
        public bool ClearOldToolResults { get; init; } = true;

        /// <summary>续接路径（恢复历史会话）加大保护：丢记忆比费 token 贵得多。</summary>
        public bool IsResume { get; init; }
    }

    /// <summary>
    /// 构建发送给模型的消息列表。
    /// 规则：
    /// ① 过滤 [会话压缩]/[会话续接]/历史摘要 等内部标记  ② 需要时旧工具结果折叠为占位符
    /// ③ 保留 tool_call 配对的轮次  ④ 孤儿 tool_call 被移除（保留文本）
    /// </summary>
    public static List<AiMessage> Build(IReadOnlyList<ChatMessage> history, Options options)
    {
        var result = new List<AiMessage>(history.Count);
        // Computed once before the copy loop, against the original history indexes, so skipped
        // system messages do not shift the positions.
        var clearableIndexes = SelectClearableIndexes(history, options);

        for (int i = 0; i < history.Count; i++)
        {
            var msg = history[i];
            // Only system messages starting with one of these three markers are dropped; other
            // system messages pass through unchanged.
            if (msg.Role == "system")
            {
                // 跳过摘要/续接系统消息
                if (msg.Content?.StartsWith("[会话压缩]") == true) continue;
                if (msg.Content?.StartsWith("[会话续接]") == true) continue;
                if (msg.Content?.StartsWith("## 📦 历史对话摘要") == true) continue;
            }

            var content = msg.Content ?? "";
            // Only tool-role messages are ever replaced, even though the index set is checked by
            // position.
            if (msg.Role == "tool" && clearableIndexes.Contains(i))
                content = ClearedPlaceholder;

            var aiMsg = new AiMessage
            {
                Role = msg.Role,
                Content = content,
                ToolCallId = msg.ToolCallId,
            };

            if (msg.Role == "assistant")
            {
                // 从 ToolCallsJson 恢复完整的 tool_calls 数组（多个 tool_call）
                if (!string.IsNullOrWhiteSpace(msg.ToolCallsJson))
                {
                    // Malformed JSON is swallowed, which leaves ToolCalls null, so the message is
                    // sent as plain text.
                    try
                    {
                        aiMsg.ToolCalls = JsonSerializer.Deserialize<List<ToolCallData>>(msg.ToolCallsJson);
                    }
                    catch { }
                }
                aiMsg.ReasoningContent = msg.ReasoningContent;
            }

            result.Add(aiMsg);
        }

        // ④ 移除没有对应 tool 结果的 assistant tool_calls（保留文本）
        // 例如用户取消的对话——assistant 发起了 tool_calls 但没有 tool 结果返回
        var toolIds = new HashSet<string>(
            result.Where(m => m.Role == "tool" && m.ToolCallId != null).Select(m => m.ToolCallId!),
            StringComparer.Ordinal);

        // An assistant message keeps all of its calls if at least one call id matches a tool
        // message. Ids are compared ordinally, so a difference in case counts as no match.
        foreach (var m in result)
        {
            if (m.Role != "assistant") continue;
            if (m.ToolCalls == null || m.ToolCalls.Count == 0) continue;
            bool hasPaired = m.ToolCalls.Any(tc => toolIds.Contains(tc.Id));
            if (hasPaired) continue;
            m.ToolCalls = null;
            m.Content ??= "[工具调用已压缩]";
        }

        return result;
    }

    /// <summary>
    /// 旧工具结果折叠。
    /// 始终保留：最近 PreserveRecentMessages 条消息内的工具结果；最近上下文窗口内
    /// （从最新工具结果起累计 ~ProtectToolChars chars）的工具结果。更早的工具结果替换为占位符。
    /// 工具调用记录（assistant 的 tool_call/工具名）不受影响，模型仍知道自己用过什么工具。
    /// </summary>
    private static HashSet<int> SelectClearableIndexes(IReadOnlyList<ChatMessage> history, Options options)
    {
        var result = new HashSet<int>();
        // With folding off or an empty history, the empty set means no message is replaced.
        if (!options.ClearOldToolResults || history.Count == 0) return result;

        // Example: defaults on resume give max(6, 12) = 12 recent messages and 160000 * 2 = 320000
        // protected characters.
        int preserveRecent = options.IsResume
            ? Math.Max(options.PreserveRecentMessages, 12)
            : options.PreserveRecentMessages;
        int protectChars = options.IsResume
            ? options.ProtectToolChars * 2
            : options.ProtectToolChars;

        // Example: with 20 messages and 6 preserved, indexes 14 to 19 are never cleared.
        int protectedFromIndex = Math.Max(0, history.Count - preserveRecent);
        // 从最近工具结果起累计字符数，超过 protectChars 的更早工具结果才清理
        int accumulated = 0;
        for (int i = history.Count - 1; i >= 0; i--)
        {
            var m = history[i];
            if (m.Role != "tool") continue;
            // Both the shown content and the raw content count toward the budget.
            int size = (m.Content?.Length ?? 0) + (m.RawContent?.Length ?? 0);
            // protect is decided before size is added, so the result that crosses the budget is
            // still kept. Example: with a 160000 budget and sizes 100k, 70k, 50k from newest, the
            // first two are protected because 0 and 100k are below 160k. The third, at 170k, can
            // be cleared if it lies outside the recent window.
            bool protect = i >= protectedFromIndex || accumulated < protectChars;
            accumulated += size;
            if (protect) continue;
            // Results past the budget still count toward accumulated, so every older result is
            // also past it.
            if (!IsClearable(m)) continue;
            result.Add(i);
        }
        return result;
    }

    private static bool IsClearable(ChatMessage toolMsg)
    {
        // 从 ToolCallsJson 解析工具名
        var toolName = ResolveToolName(toolMsg);
        // A tool message whose name cannot be resolved is kept.
        if (string.IsNullOrEmpty(toolName)) return false;

        // 错误/取消结果不折叠
        if (toolMsg.Content != null)
        {
            // Results that look like errors stay visible: an exception or timer prefix, or a short
            // text containing the word for failure.
            if (toolMsg.Content.StartsWith("工具执行异常") ||
                toolMsg.Content.StartsWith("⏱") ||
                (toolMsg.Content.Contains("失败") && toolMsg.Content.Length < 200))
                return false;
        }

        // 永不清理的工具
        if (NeverClearTools.Contains(toolName)) return false;
        // 结果值得保留的工具（批改/摘要/图片等）
        if (KeepResultTools.Contains(toolName)) return false;

        return true;
    }

    private static string? ResolveToolName(ChatMessage toolMsg)
    {
        // The name is read from the message's own ToolCallsJson. Only the first array element is
        // used, with a capitalised or lower-case Name property.
        if (string.IsNullOrWhiteSpace(toolMsg.ToolCallsJson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(toolMsg.ToolCallsJson);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
            {
                var first = root[0];
                if (first.TryGetProperty("Name", out var n) && n.ValueKind == JsonValueKind.String)
                    return n.GetString();
                if (first.TryGetProperty("name", out var n2) && n2.ValueKind == JsonValueKind.String)
                    return n2.GetString();
            }
        }
        catch { }
        // Reached on empty, non-array or unparsable JSON, or when no string name is found.
        return null;
    }

    // 永不清理的工具（受保护工具 + 写操作 + Skill 全文）
    private static readonly HashSet<string> NeverClearTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "skill", "todo_write", "todo_read", "enter_plan_mode", "exit_plan_mode",
        "fs_write", "fs_edit", "fs_section", "fs_merge", "fs_mv", "fs_cp", "fs_mkdir", "fs_delete",
        "docx_edit", "xlsx_edit", "pptx_edit",
        // 知识库变更：结果值得保留
        "kb_add_item", "kb_update_item", "kb_delete_item",
        // 记忆操作：写操作结果不清理
        "save_memory", "delete_memory", "restore_memory",
        // 扩展安装
        "install_skill", "uninstall_skill", "create_skill"
    };

    // 结果值得保留的工具（学术批改/摘要/图片）
    private static readonly HashSet<string> KeepResultTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "tool_paper_review", "tool_academic_review", "tool_literature_review",
        "tool_defense_simulation", "citation_intelligent", "citation_verify",
        "synthesize", "summarize_topic",
        "image", "analyze_image",
        "display_diagram"  // 已渲染完成的图表，永久保留
    };
}
