/*
 * Turns a flat, ordered list of stored chat messages into two shapes. One is a flat list of
 * anonymous objects for the front end, where each user message is followed by at most one
 * assistant entry with grouped steps; the other is a tree of ConversationTrace, TurnTrace and
 * ToolCallRecord. Both builders walk the messages once, in order, and track the latest assistant
 * with tool calls, so each tool message is tied to that assistant and matched to its call by
 * ToolCallId inside its ToolCallsJson. ResolveOutput supplies tool output text on both paths, and
 * fixed text prefixes mark injected or runtime-fact messages so they can be relabelled, hidden or
 * skipped. Nothing is stored here; callers serialize or persist the results.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// 对话轨迹构建器：把一条条 ChatMessage 拼装成 conversations → turns → tools 的树，
    /// 以及前端渲染用的增强消息序列；纯静态，只负责拼装不负责持久化。
    /// </summary>
    public static class ConversationTraceBuilder
    {
        /// <summary>工具输出截断上限。</summary>
        public const int MaxOutputChars = 8000;
        /// <summary>
        /// Tool arguments longer than this are cut in both the render objects and the trace
        /// records; e.g. 450 characters of JSON become the first 300 plus an ellipsis marker.
        /// </summary>
        public const int MaxArgsChars = 300;

        /// <summary>
        /// 取消息的可渲染文本：优先 Content，老数据降级到 RawContent。
        /// 老版本流式中断只落库了 RawContent（无结尾标签），气泡/详情/轨迹都读 Content
        /// 就会整条丢失——这里统一归一，所有渲染路径见同一份文本。
        /// </summary>
        public static string ResolveOutput(ChatMessage m)
        {
            // Content wins whenever it is non-empty, even if it is only whitespace; otherwise
            // RawContent is used, and null becomes an empty string so the length checks below
            // hold.
            var raw = !string.IsNullOrEmpty(m.Content) ? m.Content : (m.RawContent ?? "");
            if (raw.Length <= MaxOutputChars) return raw;
            // The suffix reports the full original length with group separators, e.g. a
            // 12345-character output keeps 8000 characters and then a note with 12,345, so the
            // result is a little longer than MaxOutputChars.
            return raw.Substring(0, MaxOutputChars) + $"\n…[已截断，原文 {raw.Length:N0} 字符]";
        }

        /// <summary>
        /// Null or empty gives an empty string; otherwise the text is cut at max and one ellipsis
        /// character is appended, so the result can be max + 1 characters long.
        /// </summary>
        private static string TruncateText(string text, int max)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length > max ? text[..max] + "…" : text;
        }

        /// <summary>
        /// 构建带步骤分组的增强消息序列（用于前端渲染）。
        /// 规则：
        ///   assistant 有文本+无工具 → 最终回复标记
        ///   assistant 有文本+有工具调用 → 过程文本 (step type="text")
        ///   assistant 有工具调用 → 工具步骤 (step type="tool")
        ///   tool 结果 → 合并到工具步骤中
        ///   user 消息 → 与前面的步骤合并为一轮
        /// 返回格式：[{"role":"user","content":"..."},{"role":"assistant","content":"...","toolCallsJson":"...","steps":[...]}]
        /// </summary>
        public static List<object> BuildEnrichedMessages(IReadOnlyList<ChatMessage> allMsgs)
        {
            // Output list: user or interjection entries, each followed by at most one assistant
            // entry per flushed round.
            var enriched = new List<object>();
            ChatMessage? pendingFinal = null;       // 最终回复
            ChatMessage? pendingToolAssistant = null; // 有工具调用的 assistant
            ChatMessage? lastToolAssistant = null;   // 上一个有工具调用的 assistant（tool 结果归属）
            // Steps (reasoning, text, tool) gathered since the last user message; Flush replaces
            // the list instead of clearing it, so the list already handed to BuildEnrichedMessage
            // is not changed afterwards.
            var pendingSteps = new List<object>();
            string? pendingTurnText = null;       // 回合中只有 RawContent 的纯文本，延后作为 text 步骤

            // Turns deferred RawContent-only text into a text step exactly once; runtime-fact text
            // is dropped instead of shown.
            void CarryTurnText()
            {
                if (pendingTurnText == null) return;
                if (!IsRuntimeFact(pendingTurnText))  // 运行时事实不是用户/AI 内容，不进气泡
                    pendingSteps.Add(new { type = "text", content = pendingTurnText });
                pendingTurnText = null;
            }
            void Flush()
            {
                CarryTurnText(); // 末尾残留的纯文本也别丢
                // A round with nothing collected emits no assistant entry, so two user messages in
                // a row stay adjacent in the output.
                if (pendingFinal != null || pendingToolAssistant != null || pendingSteps.Count > 0)
                {
                    // Without a final reply, a blank assistant shell takes the tool-calling
                    // assistant's Id (0 if none), so the entry still carries its steps but has
                    // empty content and a null ToolCallsJson.
                    var asst = pendingFinal ?? new ChatMessage
                    {
                        Id = pendingToolAssistant?.Id ?? 0,
                        Role = "assistant",
                        Content = "",
                    };
                    enriched.Add(BuildEnrichedMessage(asst, pendingSteps));
                    // All round state is reset, lastToolAssistant included, so tool messages after
                    // a user message are never matched against the previous round's calls.
                    pendingFinal = null; pendingToolAssistant = null; lastToolAssistant = null;
                    pendingSteps = new List<object>();
                }
            }

            foreach (var m in allMsgs)
            {
                switch (m.Role)
                {
                    case "assistant":
                        // Deferred raw text from an earlier assistant comes before this message's
                        // reasoning, so it is emitted first and step order follows message order.
                        CarryTurnText(); // 上一条 assistant 留下的纯文本先落成步骤
                        bool hasTools = !string.IsNullOrWhiteSpace(m.ToolCallsJson);
                        if (!string.IsNullOrWhiteSpace(m.ReasoningContent))
                            pendingSteps.Add(new { type = "reasoning", content = m.ReasoningContent });

                        // Only messages with blank Content but some RawContent are deferred; the
                        // text is not emitted now, but by the next assistant's CarryTurnText or by
                        // Flush.
                        if (string.IsNullOrWhiteSpace(m.Content) && !string.IsNullOrWhiteSpace(m.RawContent))
                        {
                            // 只落库了 RawContent：暂存，等下一条 assistant 或本轮收尾时作为 text 步骤
                            pendingTurnText = m.RawContent;
                        }

                        if (!string.IsNullOrWhiteSpace(m.Content))
                        {
                            if (hasTools)
                            {
                                // 有文本 + 有工具调用：Content 是本轮过程性文本
                                if (!IsRuntimeFact(m.Content))
                                    pendingSteps.Add(new { type = "text", content = m.Content });
                                // 不在此处清 pending* —— 等工具结果到达时再更新
                                pendingToolAssistant = m;
                                // lastToolAssistant is what the tool case below uses to look up
                                // names and arguments; pendingToolAssistant only supplies the Id
                                // when there is no final reply.
                                lastToolAssistant = m;
                            }
                            else
                            {
                                // 有文本 + 无工具调用：可能是最终回复，也可能是中间的纯文本输出
                                // 先把之前的候选最终回复降为 text step，再更新 pendingFinal
                                if (pendingFinal != null && !string.IsNullOrWhiteSpace(pendingFinal.Content)
                                    && !IsRuntimeFact(pendingFinal.Content))
                                    pendingSteps.Add(new { type = "text", content = pendingFinal.Content });
                                // Only the latest text-only assistant becomes the round's final
                                // reply; e.g. A1 with 'draft' then A2 with 'answer' makes A1 a
                                // text step and A2 the assistant entry's content.
                                pendingFinal = m;
                            }
                        }
                        else if (hasTools)
                        {
                            // 纯工具调用，无文本
                            pendingToolAssistant = m;
                            lastToolAssistant = m;
                        }
                        break;

                    case "tool":
                        // tool 结果 → 合并到 pendingSteps（用 lastToolAssistant 的 tool call 信息）
                        if (!string.IsNullOrWhiteSpace(m.Content) && lastToolAssistant != null)
                            pendingSteps.Add(BuildToolRenderObject(lastToolAssistant.ToolCallsJson, m));
                        break;

                    case "user":
                        // A user message with blank content neither flushes nor appears, so the
                        // steps on both sides of it merge into one round.
                        if (!string.IsNullOrWhiteSpace(m.Content))
                        {
                            // 新一轮开始 → flush 上一轮，累积结果
                            Flush();
                            // 注入消息（插话/补充上下文）带固定头部，单独标记角色并去掉头部
                            bool isInterjection = IsInjectedUserMessage(m.Content);
                            // User entries carry only role, content and id; interjections get the
                            // role interjection and keep just the text after their header line.
                            enriched.Add(new
                            {
                                role = isInterjection ? "interjection" : "user",
                                content = isInterjection ? StripInjectionHeader(m.Content) : m.Content,
                                id = m.Id,
                            });
                        }
                        break;
                }
            }

            // The last round has no following user message to trigger it, so it is emitted here.
            Flush(); // 残留
            return enriched;
        }

        /// <summary>
        /// 构建工具调用的渲染对象。
        /// </summary>
        public static object BuildToolRenderObject(string? toolCallsJson, ChatMessage toolMsg)
        {
            // Name and arguments stay empty if the JSON is missing or unparsable, or has no entry
            // whose Id equals the tool message's ToolCallId.
            var tcName = "";
            var tcArgs = "";
            if (!string.IsNullOrWhiteSpace(toolCallsJson))
            {
                try
                {
                    // Expects a JSON array of objects whose Id, Name and Arguments are string
                    // properties, matched by exact property name.
                    var calls = JsonSerializer.Deserialize<List<JsonElement>>(toolCallsJson);
                    if (calls != null)
                    {
                        foreach (var tc in calls)
                        {
                            if (tc.TryGetProperty("Id", out var id) && id.GetString() == toolMsg.ToolCallId)
                            {
                                tcName = tc.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
                                tcArgs = tc.TryGetProperty("Arguments", out var a) ? a.GetString() ?? "" : "";
                                break;
                            }
                        }
                    }
                }
                catch { /* ignore */ }
            }
            // When arguments are present, the outer tool name is replaced by the name
            // ChatAgentToolService unpacks from them.
            tcName = ResolveInnerToolName(tcName, tcArgs);
            // 单一来源 ResolveOutput（优先 Content，超长截断）
            var output = ResolveOutput(toolMsg);
            var resultText = toolMsg.Content ?? "";
            // Error detection is a case-sensitive substring test on the untruncated Content, so
            // any output that merely mentions one of these words is flagged.
            var isError = resultText.Contains("[错误]") || resultText.Contains("Error") || resultText.Contains("失败");

            // Properties type, callId, name, desc, args, output and isError form the tool step
            // shape; args over MaxArgsChars keep their first 300 characters plus three dots.
            return new
            {
                type = "tool",
                callId = toolMsg.ToolCallId ?? "",
                name = tcName,
                desc = ChatAgentToolService.GetToolShortDescription(tcName),
                args = tcArgs.Length > MaxArgsChars ? tcArgs[..MaxArgsChars] + "..." : tcArgs,
                output = output,
                isError = isError
            };
        }

        public static object BuildEnrichedMessage(ChatMessage assistant, List<object> steps)
        {
            // Steps are wrapped in an object with a single steps property, so the serialized form
            // nests steps.steps; with no steps the property is null.
            object? stepsData = null;
            if (steps != null && steps.Count > 0)
                stepsData = new
                {
                    steps = steps
                };
            return new
            {
                role = "assistant",
                content = assistant.Content ?? "",
                id = assistant.Id,
                toolCallsJson = assistant.ToolCallsJson,
                steps = stepsData
            };
        }

        // ── 轨迹树构建 ──────────────────────────
        // 与 ConversationTrace / TurnTrace / ToolCallRecord 模型配合使用

        /// <summary>
        /// 从消息序列构建轨迹树。
        /// </summary>
        public static List<ConversationTrace> BuildTrace(IReadOnlyList<ChatMessage> allMsgs)
        {
            var conversations = new List<ConversationTrace>();
            // Starts null despite the null-forgiving mark; it stays null until a user message or
            // an assistant creates a conversation, and the null checks below rely on that.
            ConversationTrace current = null!;

            // Each call creates and appends a new conversation numbered from 1, with a preview of
            // at most 40 characters plus three dots, and also sets current.
            ConversationTrace EnsureConversation(string userMsg)
            {
                var preview = userMsg.Length > 40 ? userMsg[..40] + "..." : userMsg;
                current = new ConversationTrace
                {
                    Index = conversations.Count + 1,
                    UserMessagePreview = preview,
                };
                conversations.Add(current);
                return current;
            }

            TurnTrace? currentTurn = null;
            ChatMessage? lastAssistant = null;
            var turnNumber = 0;

            foreach (var m in allMsgs)
            {
                if (m.Role == "user")
                {
                    // Compaction checkpoints and injected messages are skipped entirely, so they
                    // neither start a conversation nor reset the turn counter; a blank user
                    // message resets state but creates no conversation.
                    if ((string.IsNullOrWhiteSpace(m.Content) || !IsCompactionCheckpoint(m.Content)) &&
                        (string.IsNullOrWhiteSpace(m.Content) || !IsInjectedUserMessage(m.Content)))
                    {
                        if (!string.IsNullOrWhiteSpace(m.Content))
                            EnsureConversation(m.Content);
                        turnNumber = 0;
                        currentTurn = null;
                        lastAssistant = null;
                    }
                }
                else if (m.Role == "assistant")
                {
                    // Assistant messages before any real user message go into a placeholder
                    // conversation.
                    if (current == null)
                    {
                        current = EnsureConversation("(对话)");
                        turnNumber = 0;
                    }
                    // The counter grows for every assistant message, empty ones too, so turn
                    // numbers can have gaps; e.g. an empty A1 followed by A2 with tools gives one
                    // turn numbered 2.
                    turnNumber++;
                    var hasToolCalls = !string.IsNullOrWhiteSpace(m.ToolCallsJson);
                    var hasReasoning = !string.IsNullOrWhiteSpace(m.ReasoningContent);
                    var hasContent = !string.IsNullOrWhiteSpace(m.Content);
                    // content 可为空，只要推理或工具列表非空都该建轨迹轮次
                    if (hasContent || hasToolCalls || hasReasoning)
                    {
                        // ModelUsed is a fixed string, not read from the message, so every turn
                        // reports the same model.
                        currentTurn = new TurnTrace
                        {
                            TurnNumber = turnNumber,
                            ModelUsed = "deepseek-v4-flash",
                            Reasoning = m.ReasoningContent ?? "",
                            Content = m.Content ?? "",
                        };
                        current.Turns.Add(currentTurn);
                    }
                    else
                    {
                        // An empty assistant clears currentTurn so that later tool messages are
                        // not attached to an earlier turn.
                        currentTurn = null;
                    }
                    // lastAssistant is kept even when empty; tool messages that follow it then
                    // find no ToolCallsJson and are skipped.
                    lastAssistant = m;
                }
                else if (m.Role == "tool")
                {
                    // Tool messages with no open conversation or turn are discarded.
                    if (current == null) continue;
                    if (currentTurn == null) continue;
                    if (!string.IsNullOrWhiteSpace(lastAssistant?.ToolCallsJson))
                    {
                        var (toolName, toolArgs) = ResolveToolNameArgs(lastAssistant?.ToolCallsJson, m.ToolCallId);
                        // Output comes from ResolveOutput, which prefers Content, while
                        // IsTruncated checks RawContent's length first and uses Content only when
                        // RawContent is null; IsError checks fewer substrings than
                        // BuildToolRenderObject.
                        currentTurn.Tools.Add(new ToolCallRecord
                        {
                            ToolName = toolName,
                            Input = TruncateText(toolArgs, MaxArgsChars),
                            Output = ResolveOutput(m),
                            IsError = (m.Content ?? "").Contains("失败") || (m.Content ?? "").Contains("Error"),
                            IsTruncated = (m.RawContent?.Length ?? m.Content?.Length ?? 0) > MaxOutputChars,
                        });
                    }
                }
            }
            return conversations;
        }

        /// <summary>去掉 [补充上下文]/[用户中途插话] 头部行，只留用户原话用于展示。</summary>
        private static string StripInjectionHeader(string content)
        {
            // Keeps everything after the first newline, trimmed; with no newline, or a newline as
            // the last character, the content is returned unchanged with its header.
            var nl = content.IndexOf('\n');
            return nl < 0 || nl + 1 >= content.Length ? content : content[(nl + 1)..].Trim();
        }

        /// <summary>运行时事实性消息（不是用户/AI 内容）——不渲染气泡。</summary>
        private static bool IsRuntimeFact(string? text) =>
            !string.IsNullOrWhiteSpace(text) && (
                text.StartsWith("[已完成事实]", StringComparison.Ordinal) ||
                text.StartsWith("📄 [交付物清单]", StringComparison.Ordinal) ||
                text.StartsWith("[会话压缩]", StringComparison.Ordinal) ||
                text.StartsWith("⏩", StringComparison.Ordinal));

        /// <summary>中途插话/补充上下文注入的 user 消息。</summary>
        private static bool IsInjectedUserMessage(string? content) =>
            content.StartsWith("【用户中途插话", StringComparison.Ordinal) ||
            content.StartsWith("【补充上下文", StringComparison.Ordinal);

        /// <summary>
        /// 会话压缩消息
        /// (## 会话压缩（摘要 / [会话压缩] / [会话续接] 校验点)。
        /// </summary>
        private static bool IsCompactionCheckpoint(string content) =>
            content.StartsWith("## 会话压缩（摘要", StringComparison.Ordinal) ||
            content.StartsWith("[会话压缩]", StringComparison.Ordinal) ||
            content.StartsWith("[会话续接]", StringComparison.Ordinal);
        /// <summary>
        /// 从入口工具参数解包真实工具名（委托 ChatAgentToolService.UnpackToolCallName）；
        /// 参数为空时返回原名。
        /// </summary>
        private static string ResolveInnerToolName(string? toolName, string? toolArgs)
        {
            // Blank arguments skip unpacking and return the incoming name as is.
            if (!string.IsNullOrWhiteSpace(toolArgs))
                return ChatAgentToolService.UnpackToolCallName(toolName, toolArgs);
            return toolName!;
        }

        /// <summary>
        /// 匹配工具调用参数：多工具同轮情况下按 ToolCallId 精确取对应的 Name/Args。
        /// </summary>
        private static (string name, string args) ResolveToolNameArgs(string? toolCallsJson, string? toolCallId)
        {
            // Same lookup as BuildToolRenderObject, but it returns a tuple and unpacks the name
            // only on a match; no match or bad JSON yields two empty strings.
            if (string.IsNullOrWhiteSpace(toolCallsJson)) return ("", "");
            try
            {
                var calls = JsonSerializer.Deserialize<List<JsonElement>>(toolCallsJson);
                if (calls != null)
                {
                    foreach (var tc in calls)
                    {
                        if (tc.TryGetProperty("Id", out var id) && id.GetString() == toolCallId)
                        {
                            var toolName = tc.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
                            var args = tc.TryGetProperty("Arguments", out var a) ? a.GetString() ?? "" : "";
                            return (ResolveInnerToolName(toolName, args), args);
                        }
                    }
                }
            }
            catch { }
            return ("", "");
        }
    }
}
