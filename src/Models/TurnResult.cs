using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models;

/// <summary>
/// 单轮执行（一次用户消息对应的所有工具调用循环）的结果摘要。
/// 用于记忆系统记录 "本轮做了什么"。
/// </summary>
public class TurnResult
{
    /// <summary>AI 最终输出的纯文本回复（供只读对话 tab 显示）</summary>
    public string FinalContent { get; set; } = string.Empty;

    /// <summary>本轮调用的工具记录</summary>
    public List<ToolCallRecord> ToolCallRecords { get; set; } = new();

    /// <summary>按轮次组织的结构化 trace</summary>
    public List<TurnTrace> Trace { get; set; } = new();

    /// <summary>嵌入的操作卡片</summary>
    public List<ActionCardItem> EmbeddedActionCards { get; set; } = new();

    /// <summary>本轮实际迭代轮次数（1 = 只有一轮纯文本回复，N = 工具调用循环了几轮）</summary>
    public int Iterations { get; set; }

    /// <summary>本轮总 Token 数估计</summary>
    public int TotalTokens { get; set; }

    /// <summary>最终回复是否被截断（达到最大 Token 限制）</summary>
    public bool WasTruncated { get; set; }

    /// <summary>AI 是否在报告内容与上一条消息完全相同（重复输出检测）</summary>
    public bool DuplicateOfPrevious { get; set; }

    /// <summary>ContextPruner 压缩了几个 segment（让 UI 能显示 "🔄 已压缩历史"）</summary>
    public int SummarySegments { get; set; }

    /// <summary>是否被用户/上游中断（true 时 UI 显示 "已取消"）</summary>
    public bool Aborted { get; set; }

    /// <summary>上次截断时 diagnose 的原因</summary>
    public string? TruncationReason { get; set; }

    /// <summary>截断提示文字（前端可直接渲染）</summary>
    public string? TruncationHint { get; set; }

    /// <summary>是否建议启用批量续写</summary>
    public bool CanAutoContinue { get; set; }

    /// <summary>是否从批量写作路径调用（false=标准 ReAct 路径）</summary>
    public bool IsBatchMode { get; set; }

    /// <summary>标准路径：系统提示词本轮发送的 token 数</summary>
    public int PromptSystemTokens { get; set; }

    /// <summary>标准路径：工具 Schema 本轮发送的 token 数</summary>
    public int PromptToolSchemaTokens { get; set; }

    /// <summary>标准路径：对话历史（含工具结果）本轮发送的 token 数</summary>
    public int PromptHistoryTokens { get; set; }

    /// <summary>标准路径：用户消息本轮发送的 token 数</summary>
    public int PromptUserMessageTokens { get; set; }

    /// <summary>标准路径：记忆注入本轮发送的 token 数</summary>
    public int PromptMemoryTokens { get; set; }

    /// <summary>标准路径：焦点区本轮发送的 token 数</summary>
    public int PromptFocusTokens { get; set; }

    /// <summary>标准路径：本轮发送的提示词 token 总数</summary>
    public int PromptTotalTokens => PromptSystemTokens + PromptToolSchemaTokens + PromptHistoryTokens + PromptUserMessageTokens + PromptMemoryTokens + PromptFocusTokens;
}

/// <summary>操作卡片 - 在 DoneEvent / ChatResponse 元数据中携带</summary>
public class ActionCardItem
{
    /// <summary>
    /// All fields default to empty strings except Title, which stays null when unset.
    /// </summary>
    public string Label { get; set; } = "";
    public string Icon { get; set; } = "";
    public string Action { get; set; } = "";
    public string Path { get; set; } = "";
    public string Style { get; set; } = "";
    public string? Title { get; set; }
}

/// <summary>单次工具调用的记录</summary>
public class ToolCallRecord
{
    /// <summary>
    /// Strings default to empty, so a record built without them still serializes them as "" rather
    /// than null. Only CanonicalToolId, ParentCallId and TraceId can be null.
    /// </summary>
    public string ToolName { get; set; } = string.Empty;
    public string CallId { get; set; } = string.Empty;
    public string Input { get; set; } = string.Empty;
    public string Output { get; set; } = string.Empty;
    public bool IsError { get; set; }
    public bool IsTruncated { get; set; }
    public string? CanonicalToolId { get; set; }
    public string? ParentCallId { get; set; }
    /// <summary>
    /// Left at the enum's zero value when not assigned.
    /// </summary>
    public PermissionOutcome PermissionResult { get; set; }
    /// <summary>
    /// Measured in milliseconds, like StartTimestamp, but StartTimestamp is a Unix epoch time
    /// rather than a duration.
    /// </summary>
    public long ElapsedMs { get; set; }
    /// <summary>cancel-during-tool 时填 trace id，UI 可点击跳到 trace.db</summary>
    public string? TraceId { get; set; }
    /// <summary>这次 tool call 属于哪一轮续写（0 = 第一轮，1 = 第一次自动续写，...）。
    /// TaskListPanel 按 (ToolName, SegmentIndex) 去重，避免续写时叠加。</summary>
    public int SegmentIndex { get; set; }
    /// <summary>调用开始时间（Unix 毫秒），用于按时间顺序排序</summary>
    public long StartTimestamp { get; set; }
}

/// <summary>
/// 单轮对话 Trace：每一轮 = LLM 思考(可选) + LLM 回答 + 该轮发起的工具调用。
/// 把"reasoning"/"llm"/"execution"跨角色的扁平导出改成按轮次组织的结构化 trace，
/// 便于训练数据复现推理链，并能看出每轮决策→工具→结果。
/// </summary>
public class TurnTrace
{
    /// <summary>轮次编号，从 1 开始</summary>
    public int TurnNumber { get; set; }

    /// <summary>该轮开始执行的 Unix 毫秒时间戳，用于按时间顺序排序</summary>
    public long StartTimestamp { get; set; }

    /// <summary>深度思考内容（LLM 这一轮的推理链，可空）</summary>
    public string Reasoning { get; set; } = string.Empty;

    /// <summary>LLM 回答内容（该轮的文本输出，可空）</summary>
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// 该轮发起的工具调用（按 LLM 在该轮 emit 的顺序生成 CallId，
    /// 结果顺序 = 执行器返回顺序；CallId 是再次排序的稳健键）。
    /// </summary>
    public List<ToolCallRecord> Tools { get; set; } = new();

    /// <summary>该轮调用的模型标识</summary>
    public string ModelUsed { get; set; } = string.Empty;
}
