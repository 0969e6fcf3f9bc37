/*
 * Holds one selectable candidate text with a label and an AI score; only IsSelected raises change
 * notifications.
 */
using System.ComponentModel;

namespace AcademicPaperAssistant;

public class TextVariantItem : INotifyPropertyChanged
{
    public string Label { get; set; } = "";
    public string Content { get; set; } = "";
    public int AiScore { get; set; }
    /// <summary>
    /// AiScore defaults to 0, so "AI指数: 0" is shown unless the score is set negative, which hides
    /// it.
    /// </summary>
    public string ScoreText => AiScore >= 0 ? $"AI指数: {AiScore}" : "";

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
