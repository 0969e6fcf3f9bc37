/*
 * Maps a feature ID string to a newly created feature service on every call, and returns null for
 * any ID not listed, which callers report as an unknown service. Only markdown_to_word gets a
 * constructor argument: the shared MarkdownRenderService instance.
 */
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// 功能服务工厂
/// </summary>
public static class FeatureServiceFactory
{
    /// <summary>
    /// Matching is exact and case-sensitive, and these IDs are a separate set from the FeaturePages
    /// keys in ToolRegistry; for example, ai_topic_selection here versus topic_selection there.
    /// </summary>
    public static IFeatureService? CreateService(string featureId) => featureId switch
    {
        "markdown_to_word" => new MarkdownToWordService(MarkdownRenderService.Instance),
        "markdown_to_pptx" => new MarkdownToPptxService(),
        "pptx_edit" => new PptxEditService(),
        "markdown_to_xlsx" => new MarkdownToXlsxService(),
        "xlsx_edit" => new XlsxEditService(),
        "table_convert" => new TableConvertService(),
        "math_formula" => new MathFormulaService(),
        "ai_topic_selection" => new AiTopicSelectionService(),
        "diagram_generation" => new DiagramGenerationService(),
        "ai_humanizer" => new AiHumanizerService(),
        "paper_review" => new PaperReviewService(),
        "academic_review" => new AcademicReviewService(),
        "plagiarism_check" => new PlagiarismCheckService(),
        "word_translation" => new WordTranslationService(),
        "word_format" => new WordFormatService(),
        "citation_search" => new CitationSearchService(),
        "citation_intelligent" => new CitationIntelligentService(),
        "defense_simulation" => new DefenseSimulationService(),
        "literature_review" => new LiteratureReviewService(),
        "format_template_generate" => new FormatTemplateGenerateService(),
        "citation_format" => new CitationFormattingService(),
        "batch_numbering" => new BatchNumberingService(),
        _ => null
    };
}
