/*
 * Identifies each feature gated by access control. Pages pass one to AccessControlHelper.Check
 * before using the feature, as StartReview_Click does with AcademicReview.
 */
namespace AcademicPaperAssistant;

/// <summary>受访问控制的功能（规则见 AccessControlHelper.FeatureRegistry）。</summary>
public enum FeatureKey
{
    TopicSelection,
    OutlineDesign,
    PaperWriting,
    ProposalWriting,
    AcademicReview,
    WordTranslation,
    WordFormat,
    AiHumanizer,
    IntelligentCitation,
    AiChat,
    LiteratureReview,
    DefenseSimulation,
    DiagramGeneration,
    LocalChartGeneration,
    PaperReview,
    KnowledgeBaseEmbed,
    PatentDisclosure,
    MathFormula,
    TableConverter,
    CitationSearch,
    CitationVerify,
    CitationFormat,
    MarkdownExport,
    BatchNumbering
}
