/*
 * Gathers counts and problem lists while citations are processed for final export, and Note turns
 * them into one summary line.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 定稿导出时引用处理的结果：角标、参考文献、锚点数量，以及查不到的锚点、原文已变化的引用和失败原因。
/// </summary>
public sealed class CitationExportReport
{
    public List<string> Entries { get; } = new List<string>();

    public int Markers { get; set; }

    /// <summary>
    /// Derived from Entries, so it always matches the entry list.
    /// </summary>
    public int References => this.Entries.Count;

    public int Anchors { get; set; }

    public List<string> Unresolved { get; } = new List<string>();

    public List<string> QuoteChanged { get; } = new List<string>();

    public string Failure { get; set; } = "";

    public string Note
    {
        get
        {
            // With no anchors, Note is empty even when Failure is set.
            if (this.Anchors == 0) return "";
            if (!string.IsNullOrEmpty(this.Failure)) return "引用没处理：" + this.Failure;
            var parts = new List<string> { $"角标 {Markers} 处、参考文献 {References} 条" };
            if (this.Unresolved.Count > 0)
                parts.Add($"{this.Unresolved.Count} 处锚点在库里查不到，已从正文删除（它们没有被记进参考文献表）");
            if (this.QuoteChanged.Count > 0) parts.Add($"{this.QuoteChanged.Count} 处引用原文已变化，请核对后再提交");
            return "引用：" + string.Join("；", parts);
        }
    }
}
