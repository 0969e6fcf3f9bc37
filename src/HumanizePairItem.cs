/*
 * Holds one row of a rewrite list: a source paragraph with its analysis, its translated or
 * rewritten text, a status string and an AI score. Setters of TranslatedText, StatusText and
 * AiScore raise PropertyChanged for themselves and for every computed property that reads the same
 * backing field, so bound labels, brushes, visibility and bar width refresh together. Computed
 * brushes are built anew on each read. An AiScore of -1, the initial value, means no score yet and
 * hides the score visuals.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace AcademicPaperAssistant;

/// <summary>
/// 降AI原文→翻译对已暴露AI分析，改写状态和最终文本的绑定数据项。
/// </summary>
public class HumanizePairItem : INotifyPropertyChanged
{
    public int Index { get; set; }
    /// <summary>
    /// Initialised with null!, so it must be assigned before anything reads it; nothing here
    /// checks.
    /// </summary>
    public AiAnalysisResult Analysis { get; set; } = null!;
    public string SectionName { get; set; } = string.Empty;
    public string OriginalText { get; set; } = string.Empty;
    public bool IsSectionHeader { get; set; }
    private string _translatedText = string.Empty;
    public string TranslatedText
    {
        get => _translatedText;
        set { _translatedText = value; OnPropertyChanged(nameof(TranslatedText)); }
    }
    /// <summary>
    /// The initial status matches no badge arm, so the badge starts in the default grey.
    /// </summary>
    private string _statusText = "等待";
    public string StatusText
    {
        get => _statusText;
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusBadgeBg)); OnPropertyChanged(nameof(StatusBadgeFg)); }
    }
    private int _aiScore = -1;
    public int AiScore
    {
        get => _aiScore;
        // Any new property computed from _aiScore must be added to this notification list, or its
        // binding will not refresh.
        set { _aiScore = value; OnPropertyChanged(nameof(AiScore)); OnPropertyChanged(nameof(AiScoreLabel)); OnPropertyChanged(nameof(AiScoreBrush)); OnPropertyChanged(nameof(AiScoreVisible)); OnPropertyChanged(nameof(AiScoreBarWidth)); }
    }
    /// <summary>
    /// A score of 72 gives "72/100 " followed by GetScoreLabel(72); a negative score gives an empty
    /// string.
    /// </summary>
    public string AiScoreLabel => _aiScore >= 0 ? $"{_aiScore}/100 {AiPatternAnalyzer.GetScoreLabel(_aiScore)}" : "";
    /// <summary>
    /// GetScoreColor must return a string that ColorConverter can parse; otherwise
    /// ConvertFromString throws when this property is read.
    /// </summary>
    public Brush AiScoreBrush => _aiScore >= 0 ? new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(AiPatternAnalyzer.GetScoreColor(_aiScore))) : Brushes.Transparent;
    public System.Windows.Visibility AiScoreVisible => _aiScore >= 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>AI评分转为进度条宽度（0-100px）</summary>
    public double AiScoreBarWidth => _aiScore >= 0 ? _aiScore : 0;
    /// <summary>
    /// Plain auto-property with no notification, so set it before the row is bound.
    /// </summary>
    public System.Windows.Media.Brush RowBackground { get; set; } = System.Windows.Media.Brushes.White;
    /// <summary>
    /// Matches exact status strings first; any other status starting with "低AI" gets its own
    /// colour, and everything else, including "等待", falls to grey. A new status must be added here
    /// and to StatusBadgeFg.
    /// </summary>
    public Brush StatusBadgeBg => _statusText switch
    {
        "完成" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 249, 235)),
        "改写中" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 240, 255)),
        "失败" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 240, 240)),
        "跳过" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 244, 245)),
        "已保护" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 244, 255)),
        "已修改" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 246, 230)),
        "已恢复" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 249, 235)),
        _ when _statusText.StartsWith("低AI") => new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 253, 240)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 244, 245)),
    };
    public Brush StatusBadgeFg => _statusText switch
    {
        "完成" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 194, 58)),
        "改写中" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 58, 237)),
        "失败" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 108, 108)),
        "跳过" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 147, 153)),
        "已保护" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
        "已修改" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 162, 60)),
        "已恢复" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 194, 58)),
        _ when _statusText.StartsWith("低AI") => new SolidColorBrush(System.Windows.Media.Color.FromRgb(39, 174, 96)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 147, 153)),
    };
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscribers, the null-conditional call does nothing.
    /// </summary>
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
