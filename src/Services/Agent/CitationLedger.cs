/*
 * Plain data holders for the citation ledger. CitationEntry is one numbered citation tied to a
 * message, an item, an optional chunk and an optional page range. CitationResolution reports one
 * anchor's outcome, with an empty Reason meaning success. CitationRecordResult gathers a written
 * count plus resolved, unresolved and quote-changed lists.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>引用台账的一行。
/// <para>AI 永远看不到 messageId/chunkId——这两个字段只在 C# 与 Rust 之间流，绝不进工具结果。</para></summary>
public sealed class CitationEntry
{
    /// <summary>消息挂钩———<b>数字永不回用</b>，保证编辑旧消息不会把新引用按号拼进上下文。</summary>
    public long MessageId { get; set; }
    public int Ordinal { get; set; }
    public long ItemId { get; set; }
    public long? ChunkId { get; set; }
    public int? PageStart { get; set; }
    public int? PageEnd { get; set; }
    /// <summary>对应 <c>CitationAnchor.Format()</c> 的产物（传输用，从不显示给用户）。</summary>
    public string Anchor { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>审计钩子：取证时被引句子正规化后的 hash，后续对账能看出「同一个锚点当时引的是哪句话」。</summary>
    public string QuoteHash { get; set; } = "";
}

/// <summary>收敛结果：哪些成功拆成真实引用、哪些没收进（保存时不静默丢）。</summary>
public sealed class CitationResolution
{
    public long ItemId { get; set; }
    public int Ordinal { get; set; }
    /// <summary>传输用锚点；缺席时为空——展示侧此时整行不显示。</summary>
    public string Anchor { get; set; } = "";
    /// <summary>空 = 成功；否则是原因，调用方必须记日志。</summary>
    public string Reason { get; set; } = "";
}

public sealed class CitationRecordResult
{
    public int Written { get; set; }
    /// <summary>
    /// These lists are get-only and created with the object, so they are never null and callers add
    /// to them rather than replace them.
    /// </summary>
    public List<CitationResolution> Resolved { get; } = new();
    public List<CitationResolution> Unresolved { get; } = new();
    /// <summary>这条引用当时被怎么用的——下一轮对账的线索。</summary>
    public List<string> QuoteChanged { get; } = new();
}
