/*
 * Shrinks tool output inside a copied message list before it is sent on, and records every
 * replacement it makes. CloneAll makes the working copies. DedupAdjacent and PruneOld then replace
 * repetitive or oversized tool messages in place with short placeholders that keep the original
 * ToolCallId, and each returns (original, replacement) pairs. NormalizePairs strips assistant tool
 * calls that have no matching tool result and drops tool results left without a surviving call. It
 * returns a new list but changes the assistant messages it was given. PruneOld checks the
 * placeholder prefixes written by the first two methods to skip messages already handled.
 */
using System.Collections.Generic;
using System.Linq;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 自愈层的工具结果瘦身工具集（纯函数，无 IO）。
///
/// 经验来源：Opencode 的 compaction/prune（工具结果超额时替换为占位符）与
/// Claude Code 的 microCompact（清理旧工具输出）。OnLoopRound（每轮 API 调用）
/// 注入工具结果是 token 膨胀的主要来源，这里在循环的真实边界把膨胀控制在源头。
///
/// 设计约束：
///   - Clone 深拷贝：循环的项目加载/图片路径会原地改写 Content/ContentParts，
///     瘦身必须作用在本轮连续消息的私有副本上，绝不污染会话持久化版本
///   - 所有变更都把原本的 Content 挂在 (旧消息, 替换消息) 的元组里返回，
///     由循环记录进 AgentRunReport —— 行为全程可审计
///   - ToolCallId 完全不动：assistant.tool_calls 与 tool 结果的配对逻辑在循环里
///     以值传递，改动该字段会造成婴儿工具调用丢弃（见 ApiRequestSanitizer）
/// </summary>
public static class ToolResultPruner
{
    /// <summary>旧工具结果的正文上限（命中时替换为截断占位）</summary>
    public const int OldToolResultLimit = 1200;

    /// <summary>深拷贝一组消息（含 ToolCalls）</summary>
    public static List<AiMessage> CloneAll(IEnumerable<AiMessage> messages)
        => messages.Select(Clone).ToList();

    /// <summary>
    /// ToolCalls are rebuilt call by call, and a missing Function becomes an empty name with "{}"
    /// arguments; NormalizePairs later reassigns ToolCalls on these copies. Content and
    /// ContentParts are carried over by assignment.
    /// </summary>
    public static AiMessage Clone(AiMessage m) => new()
    {
        Role = m.Role,
        Content = m.Content,
        ToolCallId = m.ToolCallId,
        ReasoningContent = m.ReasoningContent,
        ToolCalls = m.ToolCalls == null
            ? null
            : m.ToolCalls.Select(tc => new ToolCallData
            {
                Id = tc.Id,
                Function = new FunctionCallData
                {
                    Name = tc.Function?.Name ?? "",
                    Arguments = tc.Function?.Arguments ?? "{}"
                }
            }).ToList(),
        ContentParts = m.ContentParts
    };

    /// <summary>
    /// 去重：相邻两条工具结果字符相似度 ≥70% 时，旧的那条替换为引用占位。
    /// <returns>每项 (被替换的原消息, 替换后的新消息)，仅在 list 内部操作</returns>
    /// </summary>
    public static List<(AiMessage Old, AiMessage Replacement)> DedupAdjacent(List<AiMessage> messages)
    {
        var changes = new List<(AiMessage, AiMessage)>();
        // Walks the pairs from the end: each step compares message i with i+1 and replaces i+1,
        // the later one. A replaced slot is never compared again, so each tool result is judged
        // against its original predecessor. For three near-identical results A, B and C, C is
        // replaced first, then B, and A stays in full.
        for (int i = messages.Count - 2; i >= 0; i--)
        {
            if (messages[i].Role != "tool" || messages[i + 1].Role != "tool") continue;
            var a = (messages[i].Content ?? "").Trim();
            var b = (messages[i + 1].Content ?? "").Trim();
            // Results shorter than 60 characters after trimming are never merged.
            if (a.Length < 60 || b.Length < 60) continue;
            var sim = CalcSimilarity(a, b);
            if (sim < 0.7) continue;
            var old = messages[i + 1];
            var replacement = new AiMessage
            {
                Role = "tool",
                Content = $"[已去重: 与前条相似度 {sim:P0}，省略 {b.Length} 字符]",
                ToolCallId = old.ToolCallId
            };
            messages[i + 1] = replacement;
            changes.Add((old, replacement));
        }
        return changes;
    }

    /// <summary>
    /// Prune：最近 preserveTail 条之外，超长工具结果替换为截断占位。
    /// 已处理过的占位（幂等）跳过，避免重复计量假成功。
    /// </summary>
    public static List<(AiMessage Old, AiMessage Replacement)> PruneOld(
        List<AiMessage> messages, int preserveTail, int maxChars = OldToolResultLimit)
    {
        var changes = new List<(AiMessage, AiMessage)>();
        // Only indices below Count minus preserveTail are touched. A negative tail counts as zero,
        // and a tail larger than the list leaves nothing to prune. For example, 10 messages with
        // preserveTail 4 have indices 0 to 5 examined.
        int cutoff = System.Math.Max(0, messages.Count - System.Math.Max(0, preserveTail));
        for (int i = 0; i < cutoff && i < messages.Count; i++)
        {
            var m = messages[i];
            if (m.Role != "tool") continue;
            var content = m.Content ?? "";
            // Results at or below maxChars (1200 by default) stay in full.
            if (content.Length <= maxChars) continue;
            // Skipping existing placeholders keeps repeated runs from replacing one placeholder
            // with another and reporting it as a new change.
            if (content.StartsWith("[已剪枝:") || content.StartsWith("[已去重:")) continue;
            var replacement = new AiMessage
            {
                Role = "tool",
                Content = $"[已剪枝: 旧工具结果 {content.Length} 字符，压缩前释放预算]",
                ToolCallId = m.ToolCallId
            };
            messages[i] = replacement;
            changes.Add((m, replacement));
        }
        return changes;
    }

    /// <summary>
    /// 清理婴儿工具调用：assistant 带 tool_calls 但没有任何配对 tool 结果。
    /// 来源：循环参数累积与工具执行之间的原子性缺口（中断/超时/过压）。
    ///
    /// 经验来源：Opencode 的 repair —— assistant 的工具调用没有真实执行结果时，
    /// 退化为文本。这是比「紧凑摘要新增一条系统消息」更细粒度的结构清理：
    /// 不丢正文，只把无真实执行结果的调用标记从意图语义里摘掉，后续通信层
    /// 不再发 tool_calls，模型看不到"自己上回合没做完"的虚线程。
    ///
    /// 只清 assistant 侧：tool 结果侧由
    /// ApiRequestSanitizer.CollapseInconsistentToolResults 处理。
    /// </summary>
    public static List<AiMessage> NormalizePairs(List<AiMessage> messages)
    {
        // Collects the ID of every tool result anywhere in the list, whatever its position
        // relative to the assistant message.
        var resultIds = new HashSet<string>();
        foreach (var m in messages)
            if (m.Role == "tool" && !string.IsNullOrEmpty(m.ToolCallId))
                resultIds.Add(m.ToolCallId);

        // 第一遍：摘掉无结果的 assistant 调用
        var kept = new HashSet<string>();
        foreach (var m in messages)
        {
            if (m.Role != "assistant" || m.ToolCalls == null || m.ToolCalls.Count == 0) continue;
            // One unmatched or ID-less call drops the assistant's whole ToolCalls list, not just
            // that call. A null Content gets a placeholder so the message still carries text.
            // These edits land on the message objects passed in.
            if (m.ToolCalls.Any(tc => string.IsNullOrEmpty(tc.Id) || !resultIds.Contains(tc.Id)))
            {
                m.ToolCalls = null;
                m.Content ??= "[工具调用已压缩]";
                continue;
            }
            // Only calls from fully matched assistant messages are recorded, so results for the
            // calls dropped above become orphans in the next pass.
            foreach (var tc in m.ToolCalls) kept.Add(tc.Id);
        }

        // 第二遍：摘掉失去匹配 assistant 调用的孤立 tool 结果
        // （原始输入已被污染时的兜底；发送侧终归也会校正）
        var result = new List<AiMessage>(messages.Count);
        foreach (var m in messages)
        {
            // Tool messages without a ToolCallId are kept as they are.
            if (m.Role == "tool" && !string.IsNullOrEmpty(m.ToolCallId) && !kept.Contains(m.ToolCallId))
                continue;
            result.Add(m);
        }
        return result;
    }

    private static double CalcSimilarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0) return 0;
        // Similarity is the Jaccard ratio of distinct whitespace-separated words longer than one
        // character. For example, {alpha, beta, gamma, delta} and {alpha, beta, gamma, epsilon}
        // share 3 of 5 words, giving 0.6, which is below the 0.7 dedup bar.
        var wordsA = new HashSet<string>(a.Split(new[] { ' ', '\n', '\r', '\t' }).Where(w => w.Length > 1));
        var wordsB = new HashSet<string>(b.Split(new[] { ' ', '\n', '\r', '\t' }).Where(w => w.Length > 1));
        if (wordsA.Count == 0 || wordsB.Count == 0) return 0;
        var intersection = wordsA.Intersect(wordsB).Count();
        var union = wordsA.Union(wordsB).Count();
        return (double)intersection / union;
    }
}
