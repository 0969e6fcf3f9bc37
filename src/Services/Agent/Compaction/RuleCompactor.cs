/*
 * Compacts a conversation without any model call. The messages are cloned and counted, and short
 * histories are returned unapplied. Otherwise the older part is walked once to build a metadata
 * summary, using request callbacks for file paths, write operations and the to-do list. That
 * summary is wrapped by SummaryCompactor.BuildCheckpointContent and placed between the kept system
 * messages and the recent tail. The rebuilt list is then passed to
 * ToolResultPruner.NormalizePairs. CompactAsync just wraps the synchronous Compact.
 */
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 无 AI 兜底 / 规则压缩（透明名 <c>rule</c>）。
/// 摘要式压缩用 <see cref="SummaryCompactor"/>；需要确定性的"丢掉太老的消息"时才用本类
/// （只依赖 <see cref="ContextTokenEstimator"/> + Pairing/Pruning 共享工具）。
/// 行为：消息数不超过 PreserveRecent + 4 时不压缩；否则保留 system 消息 → 尾部保留 PreserveRecent 条 →
/// 中间出元数据摘要 user 消息 → 结果经 ToolResultPruner.NormalizePairs 过 Pairing。
/// 防重放：摘要显式列出"已完成修改"并标记禁止重做。
/// </summary>
public sealed class RuleCompactor : IContextCompactor
{
    public Task<CompactionResult> CompactAsync(CompactionRequest request, CancellationToken ct)
        => Task.FromResult(Compact(request));

    public CompactionResult Compact(CompactionRequest request)
    {
        var before = ToolResultPruner.CloneAll(request.Messages);
        var result = new CompactionResult
        {
            SessionId = request.SessionId,
            Provider = "rule",
            Trigger = request.Trigger,
            TokensBefore = Estimate(before, request.ToolTokens)
        };

        // A PreserveRecent of 0 or less is treated as 1, so lists of 5 or fewer messages are never
        // compacted. With 6, anything up to 10 messages is left alone.
        int preserve = Math.Max(1, request.PreserveRecent);
        if (before.Count <= preserve + 4)
        {
            // This early result keeps Applied false and the default empty Messages list, so
            // callers must check Applied before using Messages.
            return result;
        }

        // Earlier checkpoint summaries are dropped here and in the tail, so only the new
        // checkpoint built below carries the old history forward.
        var systemMsgs = before.Where(m => m.Role == "system" && !CompactionMessageFilter.IsSummary(m)).ToList();
        // Because of the early return, this is at least 5. For example, with 20 messages and a
        // preserve value of 6, tail is 14: indices 0–13 are summarized and 14–19 are kept.
        int tail = Math.Max(1, before.Count - preserve);
        var recent = before.Skip(tail).Where(m => !CompactionMessageFilter.IsSummary(m)).ToList();
        var middle = before.Take(tail).ToList();

        var userRequests = new List<string>();
        var doneOps = new List<string>();
        var writeOps = new List<string>();
        var errors = new List<string>();
        var files = new HashSet<string>();
        var usedTools = new HashSet<string>();
        var keyContext = new List<string>();
        var keySeen = new HashSet<string>(StringComparer.Ordinal);

        // Collects up to 8 distinct trimmed lines of 8–160 characters that contain one of the
        // decision, constraint, limit or reason keywords. The cap is shared across all messages,
        // so later messages add nothing once 8 lines are found.
        void CollectKeyContext(string? text)
        {
            if (string.IsNullOrEmpty(text) || keyContext.Count >= 8)
            {
                return;
            }

            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length < 8 || line.Length > 160)
                {
                    continue;
                }

                if (line.Contains("决定") || line.Contains("结论") || line.Contains("必须")
                    || line.Contains("不能") || line.Contains("禁止") || line.Contains("不超过")
                    || line.Contains("上限") || line.Contains("约束") || line.Contains("红线")
                    || line.Contains("关键") || line.Contains("原因"))
                {
                    if (keySeen.Add(line))
                    {
                        keyContext.Add(line);
                    }

                    if (keyContext.Count >= 8)
                    {
                        return;
                    }
                }
            }
        }

        // Counts only the middle messages that are actually summarized; system and summary
        // messages are excluded from the number shown in the header.
        int count = 0;
        foreach (var msg in middle)
        {
            if (msg.Role == "system" || CompactionMessageFilter.IsSummary(msg))
            {
                continue;
            }

            count++;
            if (msg.Role == "user")
            {
                var text = msg.Content ?? "";
                CollectKeyContext(text);
                // User messages that start with one of these marker prefixes are still scanned for
                // key context but are not listed as requests. Other requests are cut to 300
                // characters plus an ellipsis, so a 500-character request keeps its first 300.
                if (!text.StartsWith("[会话续接]") && !text.StartsWith("[操作摘要]") && !text.StartsWith("⚠️") && !text.StartsWith("⏩"))
                {
                    var trimmed = text.Length > 300 ? text[..300] + "…" : text;
                    if (!string.IsNullOrWhiteSpace(trimmed))
                    {
                        userRequests.Add(trimmed);
                    }
                }
                continue;
            }

            if (msg.Role == "assistant")
            {
                var names = (msg.ToolCalls ?? new List<ToolCallData>()).Select(t => t.Function.Name).ToList();
                foreach (var name in names)
                {
                    usedTools.Add(name);
                }

                if (names.Count > 0)
                {
                    var content = msg.Content ?? "";
                    var snippet = content.Length > 60 ? content[..60] + "…" : content;
                    // For example, calls named a and b with content "checking" produce the entry
                    // "调用 a, b: checking". Content longer than 60 characters is cut with an
                    // ellipsis.
                    doneOps.Add("调用 " + string.Join(", ", names) + (snippet.Length > 0 ? ": " + snippet : ""));
                }

                if (msg.Content is not null)
                {
                    // FilePathExtractor adds any paths it finds into the shared files set; a null
                    // callback simply skips extraction.
                    request.FilePathExtractor?.Invoke(msg.Content, files);
                }

                CollectKeyContext(msg.Content);

                foreach (var tc in msg.ToolCalls ?? new List<ToolCallData>())
                {
                    var args = tc.Function?.Arguments ?? "";
                    request.FilePathExtractor?.Invoke(args, files);
                    // WriteOpExtractor returns null for arguments it does not treat as a write.
                    // Non-null strings become the "completed, do not redo" entries.
                    var writeSummary = request.WriteOpExtractor?.Invoke(args);
                    if (writeSummary is not null)
                    {
                        writeOps.Add(writeSummary);
                    }
                }
                continue;
            }

            if (msg.Role == "tool")
            {
                var content = msg.Content ?? "";
                // The "error" match is case-sensitive here. Tool results without these markers
                // still feed file-path extraction below.
                if (content.Contains("error") || content.Contains("失败") || content.Contains("异常"))
                {
                    var snippet = content.Length > 80 ? content[..80] + "…" : content;
                    errors.Add(snippet.Replace("\n", " "));
                }

                request.FilePathExtractor?.Invoke(content, files);
            }
        }

        // Each section is capped (5 requests, 10 operations, 15 writes, 5 errors, 8 files, 8 key
        // lines) and is left out entirely when its list is empty.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"[会话压缩] 已压缩 {count} 条消息。");
        if (userRequests.Count > 0)
        {
            sb.AppendLine("## 用户请求");
            foreach (var item in userRequests.Take(5))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (doneOps.Count > 0)
        {
            sb.AppendLine("## 已完成操作");
            foreach (var item in doneOps.Take(10))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (writeOps.Count > 0)
        {
            sb.AppendLine("## 已完成修改（禁止重做）");
            foreach (var item in writeOps.Take(15))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (errors.Count > 0)
        {
            sb.AppendLine("## 错误与警告");
            foreach (var item in errors.Take(5))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (files.Count > 0)
        {
            sb.AppendLine("## 涉及文件");
            foreach (var item in files.Take(8))
            {
                sb.AppendLine($"- {item}");
            }
        }

        if (keyContext.Count > 0)
        {
            sb.AppendLine("## 关键上下文（决策/约束）");
            foreach (var item in keyContext)
            {
                sb.AppendLine($"- {item}");
            }
        }

        var todoSummaryText = request.TodoSummary?.Invoke() ?? "";
        if (!string.IsNullOrEmpty(todoSummaryText))
        {
            sb.AppendLine(todoSummaryText);
        }

        // The anti-replay warning is appended on every run, even when no write operations were
        // found.
        sb.AppendLine("> ⚠️ **防重放**：以上「已完成修改」与待办中已标记 completed 的项都已执行完毕，"
                      + "禁止再次执行或重复替换/删除同一内容；只推进未完成项。");

        var summaryText = sb.ToString();

        // Collects the ids of tool results that survive in the tail. An assistant message whose
        // calls have none of their results in the tail loses its ToolCalls. Its content gets a
        // placeholder only if it was null.
        var toolIds = new HashSet<string>(
            recent.Where(m => m.Role == "tool" && m.ToolCallId is not null).Select(m => m.ToolCallId!));
        foreach (var msg in recent)
        {
            if (msg.Role == "assistant" && msg.ToolCalls?.Count > 0
                && !msg.ToolCalls.Any(tc => toolIds.Contains(tc.Id)))
            {
                msg.ToolCalls = null;
                msg.Content ??= "[工具调用已压缩]";
            }
        }

        var rebuilt = new List<AiMessage>();
        foreach (var msg in systemMsgs)
        {
            rebuilt.Add(msg);
        }

        // The checkpoint sits after every system message and before the recent tail, which is the
        // same layout SummaryCompactor produces.
        rebuilt.Add(new AiMessage { Role = "user", Content = SummaryCompactor.BuildCheckpointContent(summaryText) });
        rebuilt.AddRange(recent);

        result.Applied = true;
        result.Summary = summaryText;
        result.Messages = ToolResultPruner.NormalizePairs(rebuilt);
        result.ShadowedStart = 0;
        // For example, with tail 14 the shadowed range is 0–13 of the original list.
        result.ShadowedEnd = Math.Max(0, tail - 1);
        result.KeptRecent = recent.Count;
        // Unlike SummaryCompactor, this path sets Applied to true without checking that
        // TokensAfter is below TokensBefore.
        result.TokensAfter = Estimate(result.Messages, request.ToolTokens);
        return result;
    }

    /// <summary>
    /// Adds the caller-supplied tool schema token count to the message estimate, so before and
    /// after values include the same fixed overhead.
    /// </summary>
    private static int Estimate(List<AiMessage> messages, int toolTokens)
        => ContextTokenEstimator.EstimateMessages(messages) + toolTokens;
}
