using System.Collections.Generic;
using AcademicPaperAssistant.Models;
namespace AcademicPaperAssistant.Services.Features
{
public sealed record KnowledgeWorkspaceQuery
    {
        public int Page { get; init; } = 1;
        public int PageSize { get; init; } = 20;
        public long? ScopeId { get; init; }
        public KnowledgeType? Type { get; init; }
        public string? Search { get; init; }
        /// <summary>只显示文献锚点（孤立批注不算知识）；为 true 时 ExcludeLiterature 自动忽略。</summary>
        public bool AnchorOnly { get; init; }
        /// <summary>按 Category 精确匹配（文献分区用；为空跳过）。</summary>
        public string? Category { get; init; }
        /// <summary>扫描 pending 过滤：00 待整理/写回失败；01 处理中/等待中；02 已处理回填卡片；03 已跳过。</summary>
        public string? PendingFilter { get; init; }
        /// <summary>排序：ch=中文, en=英文, cat=按分类, time=按时间（默认）。</summary>
        public string? Sort { get; init; }
        /// <summary>按 ID 列表直接取记录（优先级最高，跳过 ScopeId/Type/Search）；为空跳过。</summary>
        public IReadOnlyList<long>? Ids { get; init; }
        /// <summary>为 true 时剔除「文献」锚点（内部 AnnLiterature* sentinel）：供概念/模式/证据等 KnowledgePanel 使用，避免 ZoteroLibraryPanel 自己渲染的「文献条目」把概念列表撑成怪异形状；默认 true，文献仍走自己的 ZoteroLibraryPanel。</summary>
        public bool ExcludeLiterature { get; init; } = true;

        /// <summary>
        /// Zero or negative pages become page 1, e.g. Page = -3 gives 1.
        /// </summary>
        public int SafePage => Page >= 1 ? Page : 1;
        /// <summary>
        /// Out-of-range sizes fall back to the default 20 rather than being clamped, so 0 and 500
        /// both give 20, while 200 is kept.
        /// </summary>
        public int SafePageSize => PageSize is >= 1 and <= 200 ? PageSize : 20;
    }

/// <summary>
/// Abstract is optional and defaults to an empty string.
/// </summary>
public sealed record OnlineCitationItem(string Key, string Title, string Authors, string Year, string Doi, string Venue, int CitedBy, string Url, string Abstract = "");

/// <summary>一次在线查询的结果包：参考文献 + 被引用 + 相关文献（并附解析到的原文标题/DOI）。
/// 参考文献往往不全（OpenAlex referenced_works 太弱 / CrossRef 只回传先进的一部分）；
/// 被引用 / "Related works" 通常更丰富，两者互补。</summary>
public sealed class OnlineCitationBundle
{
    /// <summary>
    /// The lists have no setter, so they are filled in place and can never be replaced or null.
    /// </summary>
    public List<OnlineCitationItem> References { get; } = new();
    public List<OnlineCitationItem> Citations { get; } = new();
    public List<OnlineCitationItem> Related { get; } = new();
    public string Source { get; set; } = "";        // 参考文献数据来源（CrossRef / OpenAlex / Semantic Scholar / 本地库）
    public string ResolvedTitle { get; set; } = "";
    public string ResolvedDoi { get; set; } = "";
    /// <summary>
    /// True when any one of the three lists has an item.
    /// </summary>
    public bool HasAny => References.Count + Citations.Count + Related.Count > 0;
}
}
