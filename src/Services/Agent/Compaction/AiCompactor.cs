/*
 * Compresses a conversation into a nine-section model-written summary, then rebuilds the message
 * list as kept system messages, one checkpoint user message and the most recent messages. One pass
 * over the messages collects user requests, tool calls with written paths, error-like tool output
 * and the last substantial assistant reply. These are pasted into the prompt so the model only
 * fills the remaining sections. If the model callback is missing, fails or returns nothing, a
 * shorter summary is built from the same collected text and the result is still marked applied.
 */
using System.Text;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// AI 9 节摘要压缩器。
/// </summary>
public sealed class AiCompactor : IContextCompactor
{
    public async Task<CompactionResult> CompactAsync(
        CompactionRequest request, CancellationToken ct)
    {
        var messages = ToolResultPruner.CloneAll(request.Messages);
        // A blank SummaryModel falls back to a fixed default model name, and that name is what the
        // result records.
        var summaryModel = string.IsNullOrWhiteSpace(request.SummaryModel)
            ? "deepseek-v4-flash" : request.SummaryModel!;

        var result = new CompactionResult
        {
            SessionId = request.SessionId,
            Provider = "ai",
            Model = summaryModel,
            Trigger = request.Trigger,
            TokensBefore = Estimate(messages, request.ToolTokens),
        };

        // Earlier compaction summaries are excluded so they don't nest inside the new checkpoint.
        var systemMsgs = messages
            .Where(m => m.Role == "system" && !CompactionMessageFilter.IsSummary(m))
            .ToList();

        // ── 收集关键信息 ──
        var allUserMessages = new StringBuilder();
        var allToolCalls = new StringBuilder();
        var errors = new StringBuilder();
        var lastAssistantText = "";

        foreach (var m in messages)
        {
            var c = m.Content ?? "";
            // User messages starting with these markers are injected text rather than real
            // requests, so they stay out of section 1.
            if (m.Role == "user" && !c.StartsWith("[会话续接]")
                && !c.StartsWith("[操作摘要]")
                && !c.StartsWith("⚠\uFE0F"))
            {
                // A 250-character request contributes its first 100 characters plus "…".
                allUserMessages.AppendLine($"- {(c.Length > 100 ? c[..100] + "…" : c)}");
            }
            else if (m.Role == "assistant")
            {
                var toolNames = m.ToolCalls?.Select(t => t.Function.Name).ToList() ?? new List<string>();
                if (toolNames.Count > 0)
                    allToolCalls.AppendLine($"- 调用了 {string.Join(", ", toolNames)}");

                foreach (var tc in m.ToolCalls ?? [])
                {
                    // A null path means the extractor doesn't count the call as a modification, so
                    // nothing is listed.
                    var path = request.WriteOpExtractor?.Invoke(tc.Function?.Arguments ?? "");
                    if (path != null) allToolCalls.AppendLine($"  · 已修改: {path}");
                }

                // Overwritten on each qualifying message, so after the loop it holds the latest
                // assistant reply longer than five characters.
                if (!string.IsNullOrWhiteSpace(c) && c.Length > 5) lastAssistantText = c;
            }
            else if (m.Role == "tool")
            {
                // 只提取错误摘要
                if (c.Contains("error") || c.Contains("失败") || c.Contains("异常"))
                {
                    // Matching is a case-sensitive substring check, and matches are cut to 80
                    // characters without an ellipsis.
                    var line = c.Length > 80 ? c[..80] : c;
                    errors.AppendLine($"- {line}");
                }
            }
        }

        // ── 待办清单（结构化注入，替代 AI 自行 grep） ──
        var todoSummary = request.TodoSummary?.Invoke() ?? "";
        if (string.IsNullOrEmpty(todoSummary))
            todoSummary = "（无待办清单）";

        // ── 构建摘要 prompt ──
        // 待办清单直接程序化注入（第 7 节），不经 AI 自行 grep，确保不遗漏
        var summaryPrompt =
            "<task>\n将以下对话历史压缩为结构化摘要，严格按以下 9 节输出。每节用 ## 标题。\n" +
            "省略号表示该节无内容时可写「无」。\n" +
            "</task>\n\n" +
            "<format>\n" +
            "## 1. 用户请求与意图\n" + allUserMessages + "\n\n" +
            "## 2. 已完成的操作\n" +
            "（列出已成功完成的具体操作和结果）\n\n" +
            "## 3. 当前进度\n" +
            "（精确描述压缩时刻的工作状态——正在做什么，做到哪一步）\n\n" +
            "## 3b. 最后回复片段\n" +
            (lastAssistantText.Length > 0 ? lastAssistantText[..Math.Min(lastAssistantText.Length, 200)] : "无") + "\n\n" +
            "## 4. 工具调用记录\n" + allToolCalls + "\n\n" +
            "## 5. 错误与修复\n" + errors + "\n\n" +
            "## 6. 修改过的文件\n" +
            "（列出被修改/创建/删除的文件路径）\n\n" +
            "## 7. 待办事项\n" +
            todoSummary + "\n\n" +
            "## 8. 下一步\n" +
            "（给出足够具体的下一步操作指令，让接手者无需查状态直接执行；" +
            "只能指向未完成的待办项，禁止重复已完成的操作）\n\n" +
            "## 9. 关键上下文\n" +
            "（保留任何可能被压缩丢弃但后续必需的信息：数值、约束、决策原因）\n" +
            "</format>\n\n" +
            "<rules>\n" +
            "- 用户请求原文不要改写，直接引用\n" +
            "- 下一步必须具体到「调用工具X，参数Y」\n" +
            "- 不要添加建议或客套话\n" +
            "- 总计不超过 300 字\n" +
            "</rules>";

        string summary;
        try
        {
            // Throwing here lands in the catch below, so a request without a model callback still
            // gets the fallback summary.
            if (request.AiCall == null)
                throw new InvalidOperationException("未提供 AI 调用回调");

            var aiRequest = new AiRequest
            {
                Model = summaryModel,
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = "你是会话压缩器。严格按给定格式输出，不要添加额外内容。" },
                    new() { Role = "user", Content = summaryPrompt },
                },
                Temperature = 0,
                MaxTokens = 400,
            };

            var resp = await request.AiCall(aiRequest, ct).ConfigureAwait(false);
            // An unsuccessful response is treated like empty content, which then triggers the
            // fallback.
            var raw = resp.Success ? resp.Content?.Trim() ?? "" : "";
            var aEnd = raw.IndexOf("</analysis>", StringComparison.Ordinal);
            // Text up to and including "</analysis>" is dropped: "<analysis>x</analysis>\n## 1..."
            // becomes "## 1...".
            summary = aEnd >= 0 ? raw[(aEnd + "</analysis>".Length)..].Trim() : raw;
            if (string.IsNullOrWhiteSpace(summary))
                throw new InvalidOperationException("摘要模型未返回内容");
        }
        catch
        {
            // The bare catch also absorbs cancellation.
            summary = "## 已完成\n" + allToolCalls + "\n## 下一步\n继续执行用户最后请求。"
                      + "\n## 用户请求\n" + allUserMessages;
        }

        // ── 步骤 7.5：保存续接记忆到磁盘 ──
        try { request.SaveContinuationMemory?.Invoke(summary); } catch { }

        // ── 步骤 8：组装压缩后的消息列表 ──
        var preserveCount = Math.Max(1, request.PreserveRecent);
        // preserveCount is at least 1. With 20 messages and 6 preserved, the first 14 are skipped;
        // with fewer messages than preserveCount, all are kept.
        var recentMsgs = messages.Skip(Math.Max(0, messages.Count - preserveCount)).ToList();

        var result2 = new List<AiMessage>();
        foreach (var m in systemMsgs) result2.Add(m);

        result2.Add(new AiMessage
        {
            Role = "user",
            Content = SummaryCompactor.BuildCheckpointContent(summary),
        });

        // Old summaries in the recent window are dropped so they don't pile up beside the new
        // checkpoint.
        foreach (var m in recentMsgs)
            if (!CompactionMessageFilter.IsSummary(m)) result2.Add(m);

        result.Applied = true;
        result.Summary = summary;
        result.Messages = ToolResultPruner.NormalizePairs(result2);
        result.ShadowedStart = 0;
        // With 20 messages and 6 kept this is 13, so messages 0 to 13 are shadowed; it is clamped
        // to 0 for short lists.
        result.ShadowedEnd = Math.Max(0, messages.Count - preserveCount - 1);
        result.KeptRecent = recentMsgs.Count;
        // Both TokensBefore and TokensAfter include ToolTokens, so they compare like with like.
        result.TokensAfter = Estimate(result.Messages, request.ToolTokens);
        return result;
    }

    private static int Estimate(List<AiMessage> messages, int toolTokens)
        => ContextTokenEstimator.EstimateMessages(messages) + toolTokens;
}
