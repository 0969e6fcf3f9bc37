/*
 * Holds one row of the section list: a HumanizeSection, whether it is rewritable body content or
 * protected, selection and expand state, source and translated text, a before score, after-score
 * text and a status. Like HumanizePairItem, the setters notify every computed property that shares
 * their backing field. Unlike HumanizePairItem, it has no "低AI" badge arm and no score bar width,
 * so such statuses show in grey.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace AcademicPaperAssistant;

public class SectionWorkItem : INotifyPropertyChanged
{
    public int Index { get; set; }
    /// <summary>
    /// Initialised with null!, and HeadingDisplay dereferences it, so reading HeadingDisplay before
    /// this is assigned throws.
    /// </summary>
    public Services.Features.HumanizeSection Section { get; set; } = null!;
    public bool IsBodyContent { get; set; }
    /// <summary>
    /// Body sections get a "§ " prefix; the others get a lock icon and the "（保护）" suffix.
    /// IsBodyContent raises no notification, so changing it after binding leaves this text stale.
    /// </summary>
    public string HeadingDisplay => IsBodyContent ? $"§ {Section.Heading}" : $"🔒 {Section.Heading}（保护）";
    public Brush RowBackground { get; set; } = Brushes.White;
    public string MetaText { get; set; } = string.Empty;
    public string IssuesText { get; set; } = string.Empty;
    /// <summary>
    /// True when IssuesText is neither null nor empty; IssuesText does not notify, so set it before
    /// binding.
    /// </summary>
    public bool HasIssues => !string.IsNullOrEmpty(IssuesText);

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        // ExpandButtonText is derived from _isExpanded and is notified here: "收起" while expanded,
        // "对比" otherwise.
        set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); OnPropertyChanged(nameof(ExpandButtonText)); }
    }
    public string ExpandButtonText => _isExpanded ? "收起" : "对比";

    // 原文和翻译文本（需要变更通知）
    private string _originalText = string.Empty;
    public string OriginalText
    {
        get => _originalText;
        set { _originalText = value; OnPropertyChanged(nameof(OriginalText)); }
    }

    private string _translatedText = string.Empty;
    public string TranslatedText
    {
        get => _translatedText;
        set { _translatedText = value; OnPropertyChanged(nameof(TranslatedText)); }
    }

    // AI 指数（需要变更通知）
    private int _aiScore = -1;
    public int AiScore
    {
        get => _aiScore;
        // Raises the label, brush and visibility that derive from _aiScore; -1 means unscored and
        // collapses them.
        set { _aiScore = value; OnPropertyChanged(nameof(AiScore)); OnPropertyChanged(nameof(AiScoreLabel)); OnPropertyChanged(nameof(AiScoreBrush)); OnPropertyChanged(nameof(AiScoreVisible)); }
    }
    /// <summary>
    /// A score of 40 gives "40/100 " followed by GetScoreLabel(40); a negative score gives an empty
    /// string.
    /// </summary>
    public string AiScoreLabel => _aiScore >= 0 ? $"{_aiScore}/100 {AiPatternAnalyzer.GetScoreLabel(_aiScore)}" : "";
    /// <summary>
    /// GetScoreColor must return a string that ColorConverter can parse, or reading this property
    /// throws.
    /// </summary>
    public System.Windows.Media.Brush AiScoreBrush => _aiScore >= 0 ? new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(AiPatternAnalyzer.GetScoreColor(_aiScore))) : System.Windows.Media.Brushes.Transparent;
    public System.Windows.Visibility AiScoreVisible => _aiScore >= 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    // 改写后的 AI 指数
    private string _afterScoreText = "";
    /// <summary>
    /// A free-form string set by the caller, not derived from AiScore, so the two can disagree.
    /// </summary>
    public string AfterScoreText
    {
        get => _afterScoreText;
        set { _afterScoreText = value; OnPropertyChanged(nameof(AfterScoreText)); }
    }

    private string _statusText = "等待";
    public string StatusText
    {
        get => _statusText;
        // Both badge brushes are derived from _statusText, so both are notified along with it.
        set { _statusText = value; OnPropertyChanged(nameof(StatusText)); OnPropertyChanged(nameof(StatusBadgeBg)); OnPropertyChanged(nameof(StatusBadgeFg)); }
    }

    /// <summary>Tag 背景色</summary>
    public Brush StatusBadgeBg => _statusText switch
    {
        "完成" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 249, 235)),
        "改写中" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 240, 255)),
        "失败" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 240, 240)),
        "跳过" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 244, 245)),
        "已保护" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(232, 244, 255)),
        "已修改" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 246, 230)),
        "已恢复" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(240, 249, 235)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 244, 245)),
    };

    /// <summary>Tag 前景色</summary>
    public Brush StatusBadgeFg => _statusText switch
    {
        "完成" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 194, 58)),
        "改写中" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(124, 58, 237)),
        "失败" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 108, 108)),
        "跳过" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 147, 153)),
        "已保护" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(64, 158, 255)),
        "已修改" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 162, 60)),
        "已恢复" => new SolidColorBrush(System.Windows.Media.Color.FromRgb(103, 194, 58)),
        _ => new SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 147, 153)),
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscribers, the null-conditional call does nothing.
    /// </summary>
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
