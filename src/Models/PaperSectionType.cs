namespace AcademicPaperAssistant.Models;

/// <summary>
/// 论文结构章节类型。名称与区域角色（LegacyPaperFormatProfileAdapter 中的 camelCase role）一一对应。
/// </summary>
public enum PaperSectionType
{
    Cover,
    Declaration,
    TitleChinese,
    AbstractChinese,
    AbstractEnglish,
    TableOfContents,
    Introduction,
    Body,
    Conclusion,
    References,
    Acknowledgment,
    Appendix
}
