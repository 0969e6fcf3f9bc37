/*
 * Holds the data shapes of paragraph style analysis: where a paragraph's style mapping came from,
 * which paper region it sits in, a progress report, and the per-paragraph results. The base result
 * class is polymorphic with one derived type tagged "enhanced", so System.Text.Json writes a type
 * discriminator and a list typed as the base still reads derived entries back as
 * EnhancedParagraphAnalysis.
 */
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 段落样式映射来源
/// </summary>
public enum MappingSource
{
    /// <summary>未匹配（含目录等跳过的段落）</summary>
    Unmatched,
    /// <summary>样式 ID 直接命中</summary>
    DirectId,
    /// <summary>样式名称匹配</summary>
    NameMatch,
    /// <summary>规则/启发式推断</summary>
    Heuristic,
    /// <summary>AI 判定</summary>
    AI,
    /// <summary>兜底（正文）</summary>
    Fallback
}

/// <summary>
/// 段落所在的论文区域（Phase 0 章节边界识别结果）
/// </summary>
public enum PaperSectionContext
{
    /// <summary>
    /// Unknown is the first member and so value 0, which is what SectionContext holds whenever
    /// nothing assigns it.
    /// </summary>
    Unknown,
    Cover,
    Declaration,
    AbstractChinese,
    AbstractEnglish,
    TableOfContents,
    Body,
    References,
    Acknowledgment,
    Appendix
}

/// <summary>
/// 排版/分析进度
/// </summary>
public class FormatProgress
{
    public string Message { get; set; } = "";

    /// <summary>
    /// Nothing here bounds Percent; any int is accepted.
    /// </summary>
    public int Percent { get; set; }
}

/// <summary>
/// 单个段落的样式映射结果。分析结果以 JSON 保存（FormatPlanService.SaveAnalysis），
/// 派生类型带类型标记，读回后仍是 EnhancedParagraphAnalysis。
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(EnhancedParagraphAnalysis), "enhanced")]
public class ParagraphAnalysis
{
    /// <summary>段落在文档 body 中的序号</summary>
    public int ParagraphIndex { get; set; }

    public string Text { get; set; } = "";

    /// <summary>映射到的格式规则样式键（null = 尚未映射，保持原样式）</summary>
    public string? MappedStyleKey { get; set; }

    /// <summary>映射到的规则显示名</summary>
    public string? MappedRuleName { get; set; }

    /// <summary>
    /// Unmatched is value 0, so a result whose Source is never assigned reads as unmatched.
    /// </summary>
    public MappingSource Source { get; set; }
}

/// <summary>
/// 带文档结构信息的段落分析（区域、图片/公式/表格/目录标记、原样式）
/// </summary>
public class EnhancedParagraphAnalysis : ParagraphAnalysis
{
    public PaperSectionContext SectionContext { get; set; }

    public bool HasDrawing { get; set; }

    public bool HasMath { get; set; }

    public bool IsInsideTable { get; set; }

    public bool IsTocEntry { get; set; }

    public bool IsImageOnly { get; set; }

    public bool IsMathOnly { get; set; }

    /// <summary>图片之后的题注文字</summary>
    public string? ImageCaptionText { get; set; }

    /// <summary>归一化后的样式提示（如 Heading1、Normal、TableHeader）</summary>
    public string? WordStyleHint { get; set; }

    /// <summary>文档中的原始样式 ID</summary>
    public string? OriginalStyleId { get; set; }
}
