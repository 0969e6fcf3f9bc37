/*
 * Compacts a conversation around a model-written summary. SelectRecentStart splits the messages
 * into an older part and a recent tail sized by a token budget; with nothing older, the result
 * stays unapplied. The summary is tried in order: first by replaying the older messages to the
 * model with a checkpoint instruction, then by sending a character-capped digest with a format
 * prompt, and finally by a rule-built fallback around that digest. The summary is passed to the
 * continuation-memory callback, wrapped by BuildCheckpointContent between the system messages and
 * the tail, and normalized. It is marked Applied only if the estimate shrank.
 */
using System.Text;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>主路径压缩器：摘要模型生成摘要 + 近期 token 预算尾巴。没有更早的消息时不压缩。</summary>
public sealed class SummaryCompactor : IContextCompactor
{
    /// <summary>
    /// This prefix opens every checkpoint message; BuildCheckpointContent closes its parenthesis
    /// after the automatic-checkpoint label.
    /// </summary>
    public const string CompactionSummaryPrefix = "## 会话压缩（摘要";
    public const string CheckpointPreamble = "（这是自动生成的会话检查点，压缩了更早的对话。"
        + "把下面内容当作已确立的背景，直接基于后续消息继续；不要复述、不要提及这次压缩，也不要重新询问已决定的事项。）";

    /// <summary>
    /// For example, the summary "  X  " becomes a header line, the preamble line, and then "X"
    /// between compacted-summary tags. The replay instruction later tells the model how to merge
    /// such blocks.
    /// </summary>
    public static string BuildCheckpointContent(string summary)
        => $"{CompactionSummaryPrefix} · 自动检查点）\n{CheckpointPreamble}\n"
           + $"<compacted-summary>\n{summary.Trim()}\n</compacted-summary>";

    public async Task<CompactionResult> CompactAsync(CompactionRequest request, CancellationToken ct)
    {
        var before = ToolResultPruner.CloneAll(request.Messages);
        // A blank SummaryModel falls back to a built-in default model name. The chosen name is
        // recorded on the result either way.
        var model = string.IsNullOrWhiteSpace(request.SummaryModel) ? "deepseek-v4-flash" : request.SummaryModel!;
        var result = new CompactionResult
        {
            SessionId = request.SessionId,
            Provider = "summary",
            Model = model,
            Trigger = request.Trigger,
            TokensBefore = Estimate(before, request.ToolTokens)
        };

        var systemMsgs = before.Where(m => m.Role == "system" && !CompactionMessageFilter.IsSummary(m)).ToList();
        // A positive request.KeepTokens overrides the environment setting; otherwise
        // CompactionSettings.KeepTokens (15000 by default) applies.
        int keepTokens = request.KeepTokens > 0 ? request.KeepTokens : CompactionSettings.KeepTokens;
        int recentStart = SelectRecentStart(before, keepTokens);
        var recent = before.Skip(recentStart).Where(m => !CompactionMessageFilter.IsSummary(m)).ToList();
        var older = before.Take(recentStart).ToList();
        // Older is empty when recentStart is 0, for example when the whole history fits the
        // budget. The result then has Applied false, Status "ok" and an empty Messages list.
        if (older.Count == 0)
        {
            return result;
        }

        string todo = request.TodoSummary?.Invoke() ?? "";
        string summary = "";

        if (CanReplay(request, older))
        {
            summary = await BuildReplaySummaryAsync(request, older, todo, model, ct).ConfigureAwait(false);
        }

        string? digest = null;
        if (string.IsNullOrWhiteSpace(summary))
        {
            // The digest budget is at least 2000 characters, so a MaxSummaryInputChars of 0 still
            // yields a 2000-character digest.
            digest = BuildDigest(older, Math.Max(2000, request.MaxSummaryInputChars));
            summary = await BuildDigestSummaryAsync(request, digest, todo, model, ct).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(summary))
        {
            // The fallback guarantees a non-blank summary even when no AiCall is configured or
            // both model attempts fail.
            summary = BuildFallbackSummary(digest ?? "", todo);
        }

        try
        {
            // Any exception from the memory callback is discarded, and compaction continues.
            request.SaveContinuationMemory?.Invoke(summary);
        }
        catch
        {
        }

        var rebuilt = new List<AiMessage>();
        rebuilt.AddRange(systemMsgs);
        rebuilt.Add(new AiMessage { Role = "user", Content = BuildCheckpointContent(summary) });
        rebuilt.AddRange(recent);

        result.Summary = summary;
        result.Messages = ToolResultPruner.NormalizePairs(rebuilt);
        result.ShadowedStart = 0;
        result.ShadowedEnd = Math.Max(0, recentStart - 1);
        result.KeptRecent = recent.Count;
        result.TokensAfter = Estimate(result.Messages, request.ToolTokens);
        // With "not_smaller", Applied stays false even though Messages and Summary are filled in
        // and the memory callback has already run.
        if (result.TokensAfter >= result.TokensBefore)
        {
            result.Status = "not_smaller";
            return result;
        }

        result.Applied = true;
        result.Status = "ok";
        return result;
    }

    private static bool CanReplay(CompactionRequest request, List<AiMessage> replay)
    {
        if (request.AiCall is null || replay.Count == 0)
        {
            return false;
        }

        if (request.ContextWindow <= 0)
        {
            // A ContextWindow of zero or less disables the size check, so the replay path is
            // always attempted when AiCall is set.
            return true;
        }

        int estimated = ContextTokenEstimator.EstimateMessages(replay) + ContextTokenEstimator.EstimateTools(request.Tools);
        // For example, a window of 128000 allows at most 115200 estimated tokens for the replayed
        // messages plus the tool schemas.
        return estimated <= (int)(request.ContextWindow * 0.9);
    }

    /// <summary>从尾部往前按 token 预算累加（跳过 system 消息）。最新的非 system 消息始终保留。</summary>
    internal static int SelectRecentStart(IReadOnlyList<AiMessage> messages, int keepTokens)
    {
        if (messages.Count == 0)
        {
            return 0;
        }

        // Walks backward from the newest message, skipping system messages, and accumulates
        // estimated tokens.
        int total = 0;
        int start = messages.Count;
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            if (messages[i].Role == "system")
            {
                continue;
            }

            int msgTokens = ContextTokenEstimator.EstimateMessages(new[] { messages[i] });
            // The first non-system message is always taken, because start still equals Count.
            // Later messages stop the walk if they would push the total past the budget.
            if (start < messages.Count && total + msgTokens > keepTokens)
            {
                break;
            }

            total += msgTokens;
            start = i;
            // For example, with keepTokens 1000 and costs of 400, 500 and 300 from the end, the
            // walk keeps 400 and 500, then rejects the 300. A single newest message of 5000 is
            // kept alone and ends the walk here.
            if (total >= keepTokens)
            {
                break;
            }
        }

        // When every message is a system message, start stays at Count, so the recent tail is
        // empty.
        if (start >= messages.Count)
        {
            for (int i = messages.Count - 1; i >= 0; i--)
            {
                if (messages[i].Role != "system")
                {
                    start = i;
                    break;
                }
            }
        }

        return start;
    }

    private static async Task<string> BuildReplaySummaryAsync(
        CompactionRequest request, List<AiMessage> replay, string todo, string model, CancellationToken ct)
    {
        if (request.AiCall is null)
        {
            return "";
        }

        // The older messages are sent as they are, with the compaction instruction appended as a
        // final user message. Tools are included but ToolChoice is "none", with temperature 0 and
        // at most 1200 output tokens.
        var messages = new List<AiMessage>(replay)
        {
            new() { Role = "user", Content = BuildCompactionInstruction(todo) }
        };

        try
        {
            var response = await request.AiCall(
                new AiRequest
                {
                    Model = model,
                    Messages = messages,
                    Tools = request.Tools,
                    ToolChoice = "none",
                    Temperature = 0,
                    MaxTokens = 1200
                },
                ct).ConfigureAwait(false);
            // An unsuccessful response or any exception returns "", which makes CompactAsync fall
            // through to the digest path.
            return response.Success ? CleanSummary(response.Content) : "";
        }
        catch
        {
            return "";
        }
    }

    private static async Task<string> BuildDigestSummaryAsync(
        CompactionRequest request, string digest, string todo, string model, CancellationToken ct)
    {
        if (request.AiCall is null)
        {
            return "";
        }

        var systemMessage = new AiMessage { Role = "system", Content = "你是会话压缩器。严格按给定格式输出。" };
        // This path sends a standalone system-plus-user prompt with the digest inside history tags
        // and no tools, capped at 1000 output tokens.
        var user = $"<task>\n把下面的旧对话压缩成接手者可以直接继续工作的结构化摘要。只输出 8 节，不要客套话。\n</task>\n\n{BuildFormat(todo)}\n\n<history>\n{digest}\n</history>\n\n<rules>\n- 不要改写用户原话中的专名、数字、格式要求。\n- 不要编造未出现在历史中的操作或文件。\n- 总长度不超过 800 字。\n</rules>";

        try
        {
            var response = await request.AiCall(
                new AiRequest
                {
                    Model = model,
                    Messages = new List<AiMessage> { systemMessage, new() { Role = "user", Content = user } },
                    Temperature = 0,
                    MaxTokens = 1000
                },
                ct).ConfigureAwait(false);
            return response.Success ? CleanSummary(response.Content) : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Lists the eight summary headings. The to-do text is inserted verbatim under its heading, so
    /// an empty to-do leaves that section blank.
    /// </summary>
    private static string BuildFormat(string todo)
        => "<format>\n## 目标\n（用户真正要完成的事，保留关键专名与数值）\n\n"
           + "## 约束与决策\n（必须遵守的格式/范围/红线，以及已经做出的关键决定）\n\n"
           + "## 已完成\n（已经成功执行的操作与结论，禁止重复执行）\n\n"
           + "## 当前进行中\n（压缩时正在做、尚未收口的工作）\n\n"
           + "## 涉及文件\n（创建/修改/删除的文件路径）\n\n"
           + "## 错误与修复\n（失败过的工具、原因、已采用的替代方案）\n\n"
           + $"## 待办\n{todo}\n\n"
           + "## 下一步\n（具体到下一步动作；只能指向未完成事项）\n</format>";

    private static string BuildCompactionInstruction(string todo)
        => "<task>\n把上面的对话压缩成接手者可以直接继续工作的检查点。只输出检查点正文，不要客套话，不要调用任何工具。\n</task>\n\n"
           + BuildFormat(todo)
           + "\n\n<rules>\n"
           + "- 如果上面已经包含 &lt;compacted-summary&gt; 检查点：保留仍然成立的事实，丢弃过期内容，\n"
           + "  把新信息合并成一份摘要，不要照抄旧检查点。\n"
           + "- 保留专名、数字、文件路径、命令、错误原文与用户明确纠正过的地方。\n"
           + "- 不要提及这次压缩，不要解释你在做什么。\n"
           + "- 总长度不超过 800 字。\n"
           + "</rules>";

    private static string CleanSummary(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return "";
        }

        var text = content.Trim();
        // Everything up to and including the first closing analysis tag is removed. For example,
        // "<analysis>…</analysis>\n## 目标" becomes "## 目标"; text without the tag is only trimmed.
        var end = text.IndexOf("</analysis>", StringComparison.Ordinal);
        if (end >= 0)
        {
            text = text[(end + "</analysis>".Length)..].Trim();
        }

        return text;
    }

    /// <summary>
    /// Uses the format's headings except the in-progress one, and places the whole digest under the
    /// completed section.
    /// </summary>
    private static string BuildFallbackSummary(string digest, string todo)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## 目标");
        sb.AppendLine("（摘要模型不可用，以下为规则提取）");
        sb.AppendLine("## 约束与决策");
        sb.AppendLine("（见历史摘要）");
        sb.AppendLine("## 已完成");
        sb.AppendLine(digest);
        sb.AppendLine("## 涉及文件");
        sb.AppendLine("（见历史摘要）");
        sb.AppendLine("## 错误与修复");
        sb.AppendLine("（见历史摘要）");
        sb.AppendLine("## 待办");
        sb.AppendLine(string.IsNullOrWhiteSpace(todo) ? "（无待办清单）" : todo);
        sb.AppendLine("## 下一步");
        sb.AppendLine("继续执行用户最后请求。");
        return sb.ToString();
    }

    /// <summary>
    /// Writes one line per message part until maxChars is reached, counting one character for each
    /// newline. For example, with maxChars 2000, written 1990 and a 50-character line, only 10
    /// characters are written and the loop then stops.
    /// </summary>
    internal static string BuildDigest(IReadOnlyList<AiMessage> messages, int maxChars)
    {
        var sb = new StringBuilder();
        int written = 0;
        void Append(string line)
        {
            if (written >= maxChars)
            {
                return;
            }

            if (written + line.Length > maxChars)
            {
                line = line[..Math.Max(0, maxChars - written)];
            }

            sb.AppendLine(line);
            written += line.Length + 1;
        }

        foreach (var msg in messages)
        {
            if (msg.Role == "system")
            {
                continue;
            }

            if (msg.Role == "user")
            {
                Append("- 用户: " + Clip(msg.Content, 240));
            }
            else if (msg.Role == "assistant")
            {
                // Only non-blank tool-call names are listed; an assistant message can produce both
                // a call line and a content line.
                var calls = msg.ToolCalls?.Select(t => t.Function?.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
                if (calls is not null && calls.Count > 0)
                {
                    Append("- 助手调用: " + string.Join(", ", calls));
                }

                if (!string.IsNullOrWhiteSpace(msg.Content))
                {
                    Append("- 助手: " + Clip(msg.Content, 240));
                }
            }
            else if (msg.Role == "tool")
            {
                var content = msg.Content ?? "";
                // Unlike RuleCompactor, "error" is matched case-insensitively here. Matching
                // results are tagged with an error prefix.
                var prefix = content.Contains("error", StringComparison.OrdinalIgnoreCase)
                             || content.Contains("失败") || content.Contains("异常") ? "[错误] " : "";
                Append("- 工具结果: " + prefix + Clip(content, 300));
            }

            if (written >= maxChars)
            {
                break;
            }
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Blank text gives "". Otherwise CR and LF become spaces, and text over max is cut with an
    /// ellipsis, so a 300-character reply clipped at 240 keeps its first 240.
    /// </summary>
    private static string Clip(string? text, int max)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return "";
        }

        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length > max ? normalized[..max] + "…" : normalized;
    }

    private static int Estimate(List<AiMessage> messages, int toolTokens)
        => ContextTokenEstimator.EstimateMessages(messages) + toolTokens;
}
