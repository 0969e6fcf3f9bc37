/*
 * Suggests a knowledge scope from the first basis found, in fixed order: caller metadata, an
 * office file extension, then metadata and a reference list extracted from the content.
 */
namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 按正文里的学术标识给分区建议：有 DOI / 期刊 / 卷页 / arXiv / 参考文献表 → 学术；
/// 演示与表格类文件 → 办公；都判不出来 → 没有建议（ScopeKey 落学术）。
/// </summary>
public static class KnowledgeScopeAdvisor
{
    public sealed record Advice(bool HasSuggestion, string ScopeKey, string Basis);

    /// <summary>
    /// No suggestion; the academic scope is only the fallback key.
    /// </summary>
    public static readonly Advice None = new(false, KnowledgeScopeKeys.Academic, "");

    private static readonly string[] OfficeExtensions = { ".ppt", ".pptx", ".xls", ".xlsx", ".csv" };

    public static Advice Advise(string? content, string? fileName,
        string? doi = null, string? journal = null, string? volumePages = null, string? arxivId = null)
    {
        // 调用方已给出的元数据优先
        if (!string.IsNullOrWhiteSpace(doi)) return Academic("有 DOI");
        if (!string.IsNullOrWhiteSpace(arxivId)) return Academic("有 arXiv 编号");
        if (!string.IsNullOrWhiteSpace(journal)) return Academic("有期刊名");
        if (!string.IsNullOrWhiteSpace(volumePages)) return Academic("有卷期页码");

        var ext = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetExtension(fileName).ToLowerInvariant();
        // Checked before the content, so a DOI found inside a .xlsx file's text never counts,
        // though a DOI passed by the caller does.
        if (OfficeExtensions.Contains(ext)) return new Advice(true, KnowledgeScopeKeys.Office, $"{ext} 是演示/表格类文件");

        if (!string.IsNullOrWhiteSpace(content))
        {
            var meta = KnowledgeMetadataExtractor.Extract(content);
            if (meta.Has("doi")) return Academic($"正文首部有 DOI {meta.Value("doi")}");
            if (meta.Has("arxiv_id")) return Academic($"正文首部有 arXiv 编号 {meta.Value("arxiv_id")}");
            if (meta.Has("journal")) return Academic($"正文首部有期刊名「{meta.Value("journal")}」");
            if (meta.Has("volume_pages")) return Academic("正文首部有卷期页码");
            var refs = KnowledgeReferenceExtractor.Extract(content);
            // A heading with no parsed entries gives no suggestion.
            if (refs.SkipReason == null && refs.References.Count > 0) return Academic($"有参考文献表（{refs.References.Count} 条）");
        }
        return None;
    }

    private static Advice Academic(string basis) => new(true, KnowledgeScopeKeys.Academic, basis);
}
