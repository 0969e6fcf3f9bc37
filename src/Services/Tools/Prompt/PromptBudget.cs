using System.Collections.Generic;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Tools.Prompt;

/// <summary>
/// 一次请求的 prompt token 分账：system、工具 schema、历史、本轮用户消息、记忆注入、焦点提示。
/// 估算口径与 ContextTokenEstimator 相同。
/// </summary>
public sealed class PromptBudget
{
    public int SystemPromptTokens { get; init; }
    public int ToolSchemaTokens { get; init; }
    public int HistoryTokens { get; init; }
    public int UserMessageTokens { get; init; }
    public int MemoryHandoffTokens { get; init; }
    public int FocusTokens { get; init; }

    public int TotalPromptTokens =>
        SystemPromptTokens + ToolSchemaTokens + HistoryTokens + UserMessageTokens + MemoryHandoffTokens + FocusTokens;

    /// <param name="userTurnIndex">本轮用户消息在 messages 中的下标（其中含记忆后缀）。</param>
    /// <param name="focusIndex">焦点提示的下标，-1 表示没有。</param>
    public static PromptBudget Measure(
        IReadOnlyList<AiMessage> messages,
        IReadOnlyList<ToolDefinition>? tools,
        string? memorySuffix,
        int userTurnIndex,
        int focusIndex)
    {
        int system = 0, history = 0, user = 0, memory = 0, focus = 0;
        for (int i = 0; i < messages.Count; i++)
        {
            var m = messages[i];
            int tokens = ContextTokenEstimator.EstimateMessage(m);
            if (i == focusIndex) focus += tokens;
            else if (m.Role == "system") system += tokens;
            else if (i == userTurnIndex)
            {
                // The memory suffix rides inside the user message; it is counted apart.
                int mem = string.IsNullOrEmpty(memorySuffix) || !(m.Content?.Contains(memorySuffix) ?? false)
                    ? 0 : ContextTokenEstimator.EstimateText(memorySuffix);
                memory += mem;
                user += tokens - mem;
            }
            else history += tokens;
        }

        return new PromptBudget
        {
            SystemPromptTokens = system,
            ToolSchemaTokens = ContextTokenEstimator.EstimateTools(tools),
            HistoryTokens = history,
            UserMessageTokens = user,
            MemoryHandoffTokens = memory,
            FocusTokens = focus
        };
    }
}
