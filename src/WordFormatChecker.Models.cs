/*
 * Data classes holding the result of analysing a Word document's citations. They cover in-text
 * markers, reference list entries with their verification result and chosen action, and a summary
 * object tying them together with counts and the reference section position.
 */
using System.Collections.Generic;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    // ── 正文中的引用标记 ──────────────────────────────────────────
    public class InTextCitationMark
    {
        /// <summary>
        /// Index into the document's paragraphs; RefNumber is the reference list number the marker
        /// points to.
        /// </summary>
        public int ParagraphIndex { get; set; }
        public int RefNumber { get; set; }
        public string ParagraphText { get; set; } = string.Empty;
        public string MarkerText { get; set; } = string.Empty;
        public string RefAuthorYear { get; set; } = string.Empty;
        public int Position { get; set; }            // 在段落中的字符位置
        public string Context { get; set; } = string.Empty;
    }

    // ── 参考文献列表条目 ──────────────────────────────────────────
    public class RefListItem
    {
        public int Number { get; set; }
        public string RawText { get; set; } = string.Empty;
        public ParsedCitation Parsed { get; set; } = new ParsedCitation();
        /// <summary>
        /// Null until a verification result is assigned.
        /// </summary>
        public VerifyResult VerifyResult { get; set; }
        public CitationAction Action { get; set; }
        public string SuggestedReplacement { get; set; }
        public bool UserAccepted { get; set; } = true;   // 默认采纳
    }

    /// <summary>引用动作</summary>
    public enum CitationAction
    {
        Keep,       // 保留（真实且字段正确）
        Replace,    // 替换（存在但字段不符）
        Remove,     // 删除（不存在/与上下文无关）
        AddNew,     // 补充（新增文献）
        NeedManual, // 需人工处理
        Recode      // 重排引用编码
    }

    // ── 分析结果汇总 ──────────────────────────────────────────────
    public class WordDocumentAnalysis
    {
        public string FilePath { get; set; } = string.Empty;
        /// <summary>
        /// Derived from FilePath on every read; an empty path gives an empty name.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(FilePath);
        public int TotalParagraphs { get; set; }
        public int TotalWords { get; set; }

        /// <summary>
        /// Both lists start empty rather than null, so entries can be added without a null check.
        /// </summary>
        public List<RefListItem> RefList { get; set; } = new();
        public List<InTextCitationMark> InTextMarks { get; set; } = new();

        /// <summary>参考文献列表之前的正文段落</summary>
        public List<string> BodyParagraphs { get; set; } = new();

        /// <summary>参考文献列表起始段落索引（-1 = 未找到）</summary>
        public int RefSectionStartIndex { get; set; } = -1;

        /// <summary>检测到的引用格式类型，如 "GB/T 7714-2015 顺序制"</summary>
        public string DetectedFormat { get; set; } = "Unknown";

        /// <summary>域引用模式下：EndnoteRef_X → 参考文献编号(1-based)</summary>
        public Dictionary<int, int> EndnoteIdToRefNum { get; set; } = new();
    }
}
