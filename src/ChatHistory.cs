using System;
using System.Collections.Generic;
using System.Text.Json;

namespace AcademicPaperAssistant;

/// <summary>
/// 流式会话状态管理（内存中，与 HTTP 请求下沉解耦）
/// 即使前端断开 SSE 连接，会话进程继续运行，结果完整保存到 state 中。
/// 支持重连：前端断开后可通过 sessionId 重新建立 SSE 连接，
/// 已积累的内容和待推送的 chunk 会通过快照消息立即回放。
/// </summary>
public class SessionStreamState
{
    /// <summary>
    /// 已生成的响应文本（不含推理/思考过程）
    /// </summary>
    public string AccumulatedText { get; set; } = "";

    /// <summary>
    /// 当前工具调用状态文本
    /// </summary>
    public string ToolStatus { get; set; } = "";

    /// <summary>
    /// 工具状态上次推送的时间戳（用于节流）
    /// </summary>
    public DateTime? LastToolStatusPush { get; set; }

    /// <summary>
    /// 是否仍在生成中（用于判断重连时是否需要重新建立监听）
    /// </summary>
    public bool IsRunning { get; set; }

    /// <summary>
    /// 会话开始时间
    /// </summary>
    public DateTime StartedAt { get; set; } = DateTime.Now;

    // ---- 重连支持 ----

    /// <summary>
    /// 已推送给前端但按顺序尚未消费的内容块（用于重连后快速回放）
    /// </summary>
    public List<string> PendingChunks { get; set; } = new();

    /// <summary>
    /// 已推送给前端但尚未消费的推理/思考过程内容块
    /// </summary>
    public List<string> PendingReasoningChunks { get; set; } = new();

    // ---- 分段实时存储 ----

    /// <summary>
    /// 当前正在累积的输出段 seq（为 0 时按第 1 段处理）。
    /// 工具调用前调用 DiscardCurrentSegment 丢弃无效片段。
    /// </summary>
    public int CurrentSegment { get; set; }

    /// <summary>
    /// 输出段列表，每段带 seq 序号。
    /// </summary>
    public List<StreamSegment> Segments { get; set; } = new();

    /// <summary>
    /// 丢弃当前正在累积的输出段（用于工具调用循环中断时清理无效片段）。
    /// 从 AccumulatedText 末尾截断当前段的文本，并从 Segments 列表中移除对应条目。
    /// </summary>
    public void DiscardCurrentSegment()
    {
        // Seq 0 is treated as segment 1, the same mapping AppendToSegment uses, so both methods
        // act on the same entry.
        var seg = CurrentSegment == 0 ? 1 : CurrentSegment;
        // 从 Segments 列表尾部移除当前段
        if (Segments.Count > 0 && Segments[Segments.Count - 1].Seq == seg)
        {
            // Only the last entry is checked, so earlier entries with the same seq stay in place.
            var last = Segments[Segments.Count - 1].Text;
            // This assumes AccumulatedText ends with the last segment's text. For example,
            // "abcdef" with a last segment of "def" becomes "abc". If the segment is longer than
            // the whole text, the text is cleared.
            AccumulatedText = last.Length <= AccumulatedText.Length
                ? AccumulatedText.Substring(0, AccumulatedText.Length - last.Length)
                : "";
            Segments.RemoveAt(Segments.Count - 1);
        }
    }

    /// <summary>
    /// 追加内容到当前段。
    /// </summary>
    public void AppendToSegment(string chunk)
    {
        var seg = CurrentSegment == 0 ? 1 : CurrentSegment;
        // A new entry starts whenever the last seq differs, so returning to an earlier seq adds a
        // separate entry instead of merging. This method does not touch AccumulatedText.
        if (Segments.Count == 0 || Segments[Segments.Count - 1].Seq != seg)
        {
            Segments.Add(new StreamSegment { Seq = seg, Text = chunk });
        }
        else
        {
            Segments[Segments.Count - 1].Text += chunk;
        }
    }
}

/// <summary>
/// 单个输出段，带 seq 序号。
/// </summary>
public class StreamSegment
{
    public int Seq { get; set; }
    public string Text { get; set; } = "";
}
