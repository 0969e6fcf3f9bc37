using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 把一串对话消息清洗成「能被模型 API 直接接受」的形态 —— 发送前的最后一道闸。
///
/// 为什么单独抽一层：工具调用历史有一条硬约束 ——「assistant.tool_calls」之后必须**紧跟着**与
/// 每个 tool_call_id 一一对应的 tool 消息。而上下文裁剪会逐条判断「这条留不留」——
/// 它只看单条、看不见「assistant 发出 → tool 结果 → assistant 总结」是一个不可拆的整组，于是会出现：
///   · 救回了一条 tool 结果，却把发出它的 assistant 丢了 → 孤儿 tool 消息；
///   · 反过来，assistant 还在、结果却不在 → tool_calls 后跟的不再是 tool 消息；
/// 两种情况接口都会 400。
///
/// 所以这里不相信调用方，在真正发出请求的那一刻再检查一遍，并把任何打断组的消息一并摘掉。
/// </summary>
public static class AiMessageSanitizer
{
    /// <summary>
    /// 把 system 消息合并成最前面的一条。
    /// 多处都会追加 system 片段，system 消息很容易不止一条；而不少渠道只接受一条、且必须位于最前。
    /// 直接发出去轻则被 400 拒绝，重则退化成上游 500。
    /// 这是厂商的硬约束，所以在发送前的唯一出口处集中处理，不让每个渠道各管各的。
    /// </summary>
    private static List<AiMessage> ConsolidateSystemMessages(List<AiMessage> messages)
    {
        // Texts are joined in their original order with a blank line between them. System messages
        // "A" and "B" become one message "A\n\nB" at index 0, and blank ones are dropped.
        string? merged = null;
        var rest = new List<AiMessage>(messages.Count);
        for (var i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];
            if (msg.Role != "system") { rest.Add(msg); continue; }
            // Content takes priority; text parts are used only when Content is blank.
            var text = string.IsNullOrWhiteSpace(msg.Content) ? SystemContentText(msg) : msg.Content;
            if (string.IsNullOrWhiteSpace(text)) continue;
            merged = merged == null ? text.Trim() : merged + "\n\n" + text.Trim();
        }
        if (merged == null) return rest;
        // A new object is inserted, so the caller's system messages are never modified.
        rest.Insert(0, new AiMessage { Role = "system", Content = merged });
        return rest;
    }

    /// <summary>ContentParts 只有文本片才并回系统消息（目前系统消息不带图片）。</summary>
    private static string? SystemContentText(AiMessage msg)
    {
        if (msg.ContentParts == null) return null;
        var parts = new List<string>();
        foreach (var p in msg.ContentParts)
            if (p.Type == "text" && !string.IsNullOrEmpty(p.Text)) parts.Add(p.Text!);
        return parts.Count > 0 ? string.Join("\n", parts) : null;
    }

    /// <param name="messages">即将发送的消息序列。</param>
    /// <returns>
    /// 清洗后的序列：孤儿 / 未应答的 tool_call 一律摘掉。
    /// 对象引用尽量保留 —— 只有无法配平的 assistant 才会被重建一份去掉 tool_calls 的拷贝，
    /// 调用方拿到的消息对象不会被改动。
    /// </returns>
    public static List<AiMessage> Sanitize(List<AiMessage> messages)
    {
        var output = new List<AiMessage>(messages.Count);

        // 当前由最近一条 assistant.tool_calls 预告的 tool 消息数量。归零之后的每条 tool，
        // 都是没有发送方认领的孤儿。
        int pending = 0;
        // output 中最近一条带 tool_calls 的 assistant 的位置。
        int groupStart = -1;
        // 第一份里出现过的 tool_call_id。后文若真有重复，再据此决定「顶替」还是「摘掉」。
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);

        for (int i = 0; i < messages.Count; i++)
        {
            var msg = messages[i];

            if (msg.Role == "tool")
            {
                // 空的 tool_call_id 不参与去重
                if (!string.IsNullOrEmpty(msg.ToolCallId))
                {
                    // The at < output.Count guard only uses a recorded position if it still exists
                    // in output. The duplicate replaces the earlier copy in its place, so the
                    // group keeps its position and size, and pending is not decremented.
                    if (seen.TryGetValue(msg.ToolCallId, out var at) && at < output.Count)
                    {
                        // 同一 tool_call_id 的响应会冲突。顶替法：留下最后一份，摘掉第一份 ——
                        // 两份同在会被上游拒绝。
                        output[at] = msg;
                        continue;
                    }
                    // The position is recorded before it is known whether the message is added;
                    // when pending is 0 the entry is removed on the next line.
                    seen[msg.ToolCallId] = output.Count;
                }

                // Tool messages beyond the announced count, or with no assistant before them, are
                // dropped.
                if (pending > 0) { output.Add(msg); pending--; }
                else seen.Remove(msg.ToolCallId ?? "");        // 归零过的 id 没位置了，允许顶替重入
            }
            else
            {
                // 任何非 tool 消息都会打断当前这一组：前面预告过却没兑现的 tool_calls 作废。
                if (pending > 0 && groupStart >= 0)
                {
                    output[groupStart] = DropToolCalls(output[groupStart]);
                    output.RemoveRange(groupStart + 1, output.Count - groupStart - 1);
                    foreach (var key in seen.Where(kv => kv.Value > groupStart).Select(kv => kv.Key).ToList())
                        seen.Remove(key);
                }
                pending = 0;

                if (msg.Role == "assistant" && msg.ToolCalls is { Count: > 0 })
                {
                    // 数一下紧随其后「到底有几条 tool 消息」：够数就整组保留，不够就摘掉这条 assistant。
                    int answered = 0;
                    // This counts consecutive tool messages only and does not compare ids. For
                    // example, 3 tool_calls followed by 2 tool messages rebuild the assistant
                    // without tool_calls and skip both tool messages.
                    for (int j = i + 1; j < messages.Count && messages[j].Role == "tool"; j++) answered++;

                    // Extra tool messages beyond the count are dropped later, once pending reaches
                    // 0.
                    if (answered >= msg.ToolCalls.Count)
                    {
                        output.Add(msg);
                        groupStart = output.Count - 1;
                        pending = msg.ToolCalls.Count;
                    }
                    else
                    {
                        output.Add(DropToolCalls(msg));
                        i += answered;            // 孤儿 assistant 连同它掉了队的结果一起跳过
                    }
                    continue;
                }

                output.Add(msg);
            }
        }

        // 序列尾部仍挂着未配平组（正常不会出现，但防御兜底）
        if (pending > 0 && output.Count > 0 && output[^1] is { Role: "assistant" } tail
            && tail.ToolCalls is { Count: > 0 })
        {
            // This only applies when the assistant is still the last message, i.e. no tool message
            // was emitted after it.
            output[^1] = DropToolCalls(tail);
        }

        // 最后一步：把所有 system 消息合并到最前面。
        return ConsolidateSystemMessages(output);
    }

    /// <summary>
    /// 摘掉 assistant 的工具调用字段。不能是空消息 —— 空 content 过不了部分渠道的
    /// 非空校验，于是改成带一句中性占位。
    /// 思维链一并带走（见 AiMessage.ReasoningContent）。
    /// </summary>
    private static AiMessage DropToolCalls(AiMessage msg) => new()
    {
        Role = "assistant",
        Content = msg.Content ?? "[工具调用结果已省略]",
        ReasoningContent = msg.ReasoningContent,
    };
}
