/*
 * Holds the knowledge-base service's class-wide static state and the plain result types its
 * operations hand back: citation targets, duplicate verdicts, passage blocks, and
 * reference-extraction counters. Because the fields are static, every service instance shares
 * them. The two result classes build their Chinese summary text from their counters and add
 * clauses only for nonzero counts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>"知识库"统一模块（项目→论文→章节→段落）的进程内服务。实现 <see cref="IFeatureService"/>。</summary>
public partial class KnowledgeBaseService : IFeatureService
{
    private static int _pendingNewItems = 0;
    private static DateTime _lastBatchRun = DateTime.MinValue;
    private static readonly object _batchLock = new();
    private static readonly object _instanceLock = new();

    private static DateTime _cacheTime = DateTime.MinValue;
    private static readonly object _cacheLock = new();

    /// <summary>
    /// Keys are compared case-insensitively, so two names that differ only in letter case get the
    /// same lock object.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> _initLocks
        = new(StringComparer.OrdinalIgnoreCase);

    private static readonly JsonSerializerOptions TagJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}

public sealed class CitationTarget
{
    public long ItemId { get; set; }
    public long ScopeId { get; set; }
    public long? ChunkId { get; set; }
    public int? PageStart { get; set; }
    public int? PageEnd { get; set; }
    public bool IsAnchored { get; set; }
    public string Title { get; set; } = "";
    public string Authors { get; set; } = "";
    public string Year { get; set; } = "";
    public string Source { get; set; } = "";
    public string Journal { get; set; } = "";
    public string VolumePages { get; set; } = "";
    public string Doi { get; set; } = "";
    public string ArxivId { get; set; } = "";
    /// <summary>
    /// -1 is never a valid string index, so an unset offset can't be mistaken for offset 0.
    /// </summary>
    public int CharStart { get; set; } = -1;
    public int CharEnd { get; set; } = -1;
    public string QuoteHash { get; set; } = "";
}

public readonly record struct DuplicateCheck(DuplicateKind Kind, KnowledgeItem Item, string Reason)
{
    /// <summary>
    /// Both flags derive from Kind, so a None verdict reports false for each.
    /// </summary>
    public bool IsExact => Kind == DuplicateKind.Exact;
    public bool IsSuspected => Kind == DuplicateKind.Suspected;
}

public sealed class BlockPassage
{
    public long ItemId { get; set; }
    public long ChildId { get; set; }
    public long ParentId { get; set; }
    public int ChildIndex { get; set; }
    public int? PageStart { get; set; }
    public int? PageEnd { get; set; }
    public string ChildContent { get; set; } = "";
    public string ParentContent { get; set; } = "";
    public int CharStart { get; set; } = -1;
    public int CharEnd { get; set; } = -1;
}

public class ReferenceExtractionResult
{
    public long ItemId { get; set; }
    public int Parsed { get; set; }
    public int Linked { get; set; }
    public int External { get; set; }
    public int SelfSkipped { get; set; }
    public int Dropped { get; set; }
    public int Truncated { get; set; }
    public string? SkipReason { get; set; }
    /// <summary>
    /// Any non-null reason counts as skipped, including an empty string.
    /// </summary>
    public bool Skipped => SkipReason != null;

    public string Summary()
    {
        // A skipped result reports only its reason and ignores all counters.
        if (Skipped)
            return "《" + ItemTitle + "》：" + SkipReason;

        string text = $"《{ItemTitle}》：解析 {Parsed} 条参考文献 → 库内引文边 {Linked} 条、外部文献灰边 {External} 条";
        // With the defaults of 0, these optional clauses stay out: Parsed 10, Linked 3, External 7
        // gives just the base sentence.
        if (SelfSkipped > 0)
            text += $"、自引跳过 {SelfSkipped} 条";
        if (Dropped > 0)
            text += $"、过短丢弃 {Dropped} 行";
        // The 400 here is fixed text in the message and is not read from any field.
        if (Truncated > 0)
            text += $"；超出单条上限 {400} 条，还有 {Truncated} 条这一轮没解析";
        return text;
    }

    public string ItemTitle { get; set; } = "";
}

public class ReferenceBatchResult
{
    public int ItemsScanned { get; set; }
    public int ItemsSkipped { get; set; }
    public int ReferencesParsed { get; set; }
    public int EdgesLinked { get; set; }
    public int ExternalEdges { get; set; }
    public int OrphanRefsPruned { get; set; }
    public bool Cancelled { get; set; }

    public string Summary()
    {
        // When Cancelled is set, the counts still describe the work finished before cancellation,
        // and the prefix says so.
        string prefix = Cancelled ? "已取消（下面是取消前真实完成的部分）：" : "";
        return $"{prefix}扫了 {ItemsScanned} 条条目（{ItemsSkipped} 条没有参考文献段），"
            + $"解析 {ReferencesParsed} 条参考文献 → 库内引文边 {EdgesLinked} 条、外部文献灰边 {ExternalEdges} 条，"
            + $"清理无人引用的灰节点 {OrphanRefsPruned} 个。";
    }

    /// <summary>
    /// The list is get-only and starts empty, so callers add to it rather than replace it. Summary
    /// does not read it.
    /// </summary>
    public List<ReferenceExtractionResult> Details { get; } = new();
}

/// <summary>CheckDuplicate 的结论：不重复 / 确凿重复（DOI、arXiv、正文哈希）/ 疑似重复（仅标题相同）。</summary>
public enum DuplicateKind { None, Exact, Suspected }
