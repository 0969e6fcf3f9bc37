/*
 * Plain data for one detected pattern issue in a paragraph, including its severity badge brushes;
 * nothing notifies, so set values before binding.
 */
using System.Windows.Media;

namespace AcademicPaperAssistant;

public class IssueItem
{
    public int ParagraphIndex { get; set; }
    public string PatternName { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string MatchesText { get; set; } = string.Empty;
    public string Suggestion { get; set; } = string.Empty;
    public Brush SeverityBrush { get; set; } = Brushes.Gray;
    public Brush SeverityBg { get; set; } = Brushes.LightGray;
}
