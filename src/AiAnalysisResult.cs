/*
 * Holds the scores, text statistics and pattern-match lists for one analysis as plain settable
 * properties. It has no logic, and it checks no ranges or consistency between values.
 */
namespace AcademicPaperAssistant;

/// <summary>AI 特征库分析结果。</summary>
public class AiAnalysisResult
{
    public int Score { get; set; }
    public int PatternScore { get; set; }
    public int UniformityScore { get; set; }
    public int TotalMatches { get; set; }
    /// <summary>
    /// Starts as an empty list. A result with no findings can therefore be iterated without a null
    /// check, unless a caller assigns null.
    /// </summary>
    public List<PatternMatch> Findings { get; set; } = new();
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string Summary { get; set; } = string.Empty;

    public double Burstiness { get; set; }
    public double TypeTokenRatio { get; set; }
    public double TrigramRepetition { get; set; }
    public double SentenceLengthVariation { get; set; }
    public double AvgSentenceLength { get; set; }
    public int WordCount { get; set; }
    public int SentenceCount { get; set; }
    /// <summary>
    /// Like the other lists, this is empty until a caller fills it.
    /// </summary>
    public List<string> ProtectedSpans { get; set; } = new();

    public double TemplateDensityPer1000 { get; set; }
    public int TemplateCount { get; set; }
    public double PassivePerSentence { get; set; }
    public int ParagraphSymmetryRuns { get; set; }
    public int NestedNumberCount { get; set; }
    public int ColonListCount { get; set; }
    public double CommasPerSentence { get; set; }
    public int ColloquialCount { get; set; }
    public int DashOverLimitParagraphs { get; set; }
    public int DimensionRiskCount { get; set; }
    /// <summary>
    /// Holds a separate collection from Findings.
    /// </summary>
    public List<PatternMatch> RegisterWarnings { get; set; } = new();
}
