/*
 * Row objects that data grids bind to. EditableRuleRow carries one style's fonts out of a
 * PaperFormatSpecification and back into it, MappingRowItem carries one paper paragraph with the
 * rule and template style it is mapped to, and the Profile*Row classes are plain rows for the
 * template overview. Only the members a grid may change after loading raise PropertyChanged. The
 * other properties are set once when the row is built, and a later change to them does not refresh
 * a bound view. String setters that notify store null as an empty string, so bindings and
 * ApplyToSpec never see null text.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using System.ComponentModel;

namespace AcademicPaperAssistant;

/// <summary>
/// 样式规范表格的一行：字体、字号可在表格中直接修改，ApplyToSpec 写回格式规范。
/// </summary>
public sealed class EditableRuleRow : INotifyPropertyChanged
{
    private string _fontNameCN = "";
    private string _fontNameEN = "";
    private string _fontSizeLabel = "";
    private double? _fontSizePt;
    private bool _isMissing;
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises PropertyChanged for the given property name; the setters pass nameof so the raised
    /// name always matches the property.
    /// </summary>
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public string RuleName { get; set; } = "";
    public string StyleKey { get; set; } = "";
    /// <summary>缺失项的识别提示（模板中应出现该样式的位置）</summary>
    public string MatchHint { get; set; } = "";

    /// <summary>
    /// A cleared cell stores an empty string, which ApplyToSpec's blank checks treat as "keep the
    /// spec's current font name".
    /// </summary>
    public string FontNameCN { get => _fontNameCN; set { _fontNameCN = value ?? ""; Notify(nameof(FontNameCN)); } }
    public string FontNameEN { get => _fontNameEN; set { _fontNameEN = value ?? ""; Notify(nameof(FontNameEN)); } }
    public string FontSizeLabel { get => _fontSizeLabel; set { _fontSizeLabel = value ?? ""; Notify(nameof(FontSizeLabel)); } }
    /// <summary>
    /// Null, or a value of 0 or less, means no explicit size; ApplyToSpec then derives the point
    /// value from the size name instead.
    /// </summary>
    public double? FontSizePt { get => _fontSizePt; set { _fontSizePt = value; Notify(nameof(FontSizePt)); } }
    public bool IsMissing { get => _isMissing; set { _isMissing = value; Notify(nameof(IsMissing)); } }

    /// <summary>
    /// A blank DisplayName falls back to the key. A FontSize of 0 or less becomes null, so the size
    /// cell is empty rather than showing 0. MatchHint stays empty and IsMissing stays false.
    /// </summary>
    public static EditableRuleRow FromStyle(string key, ResolvedParagraphStyle style) => new()
    {
        RuleName = string.IsNullOrWhiteSpace(style.DisplayName) ? key : style.DisplayName,
        StyleKey = key,
        FontNameCN = style.Font.FontName,
        FontNameEN = style.Font.FontNameWestern,
        FontSizeLabel = style.Font.FontSizeName,
        FontSizePt = style.Font.FontSize > 0 ? style.Font.FontSize : null,
    };

    /// <summary>
    /// The fonts and size stay empty. ApplyToSpec on such a row therefore keeps the spec's names
    /// and only re-derives FontSize from the spec's existing size name, when that name is known.
    /// </summary>
    public static EditableRuleRow FromMissing(string ruleName, string styleKey, string matchHint) => new()
    {
        RuleName = ruleName,
        StyleKey = styleKey,
        MatchHint = matchHint,
        IsMissing = true,
    };

    /// <summary>
    /// Writes the row's fonts into spec.Fonts. Keys with no font slot (rules added by hand) change
    /// nothing; a size name without a point value takes the point value of that name.
    /// </summary>
    public void ApplyToSpec(PaperFormatSpecification spec)
    {
        var font = spec.GetFontByKey(StyleKey);
        if (font == null) return;
        // Each field is written only when its cell holds non-blank text, and the text is trimmed
        // first; blank cells leave the spec's value untouched.
        if (!string.IsNullOrWhiteSpace(FontNameCN)) font.FontName = FontNameCN.Trim();
        if (!string.IsNullOrWhiteSpace(FontNameEN)) font.FontNameWestern = FontNameEN.Trim();
        if (!string.IsNullOrWhiteSpace(FontSizeLabel)) font.FontSizeName = FontSizeLabel.Trim();
        // An explicit positive point size wins. Otherwise the lookup uses font.FontSizeName, which
        // by now holds the row's label if one was given and the spec's old name if not. Example:
        // label set and FontSizePt null gives the point value for that label. A name missing from
        // NameToPt leaves FontSize unchanged. A label and a point size that disagree are both
        // stored as given.
        if (FontSizePt is > 0)
            font.FontSize = FontSizePt.Value;
        else if (ChineseFontSizes.NameToPt.TryGetValue(font.FontSizeName, out var pt))
            font.FontSize = pt;
    }
}

/// <summary>
/// 映射表格的一行：论文段落 ↔ 规则 ↔ 模板样式。
/// </summary>
public sealed class MappingRowItem : INotifyPropertyChanged
{
    private string _mappedRuleName = "";
    private string _templateStyleKey = "";
    private string _templateStyleName = "";
    private string _templateStatus = "";
    private bool _isUnmatched;
    private bool _isHighlighted;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int Index { get; set; }
    public string TextPreview { get; set; } = "";
    public string FullText { get; set; } = "";
    public string SectionContext { get; set; } = "";
    public string SourceDesc { get; set; } = "";
    public string StructureHint { get; set; } = "";
    public bool IsMergedCell { get; set; }
    public int MergedCount { get; set; }
    public EnhancedParagraphAnalysis? Analysis { get; set; }

    /// <summary>
    /// These mapping fields notify, so a bound grid refreshes when they are reassigned after the
    /// row is shown. The paragraph fields above do not notify.
    /// </summary>
    public string MappedRuleName { get => _mappedRuleName; set { _mappedRuleName = value ?? ""; Notify(nameof(MappedRuleName)); } }
    public string TemplateStyleKey { get => _templateStyleKey; set { _templateStyleKey = value ?? ""; Notify(nameof(TemplateStyleKey)); } }
    public string TemplateStyleName { get => _templateStyleName; set { _templateStyleName = value ?? ""; Notify(nameof(TemplateStyleName)); } }
    public string TemplateStatus { get => _templateStatus; set { _templateStatus = value ?? ""; Notify(nameof(TemplateStatus)); } }
    public bool IsUnmatched { get => _isUnmatched; set { _isUnmatched = value; Notify(nameof(IsUnmatched)); } }
    public bool IsHighlighted { get => _isHighlighted; set { _isHighlighted = value; Notify(nameof(IsHighlighted)); } }
}

/// <summary>模板概览：能力一行</summary>
public sealed class ProfileCapabilityRow
{
    public string Capability { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// State and StateLabel are separate strings, and nothing here keeps them in step.
    /// </summary>
    public string State { get; set; } = "";
    public string StateLabel { get; set; } = "";
    public string Description { get; set; } = "";
}

/// <summary>模板概览：区域一行</summary>
public sealed class ProfileRegionPreviewRow
{
    public string Role { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string RequiredLabel { get; set; } = "";
    public int Order { get; set; }
    public string NewPageLabel { get; set; } = "";
}

/// <summary>模板概览：整页材料一行</summary>
public sealed class ProfilePartPreviewRow
{
    public string Role { get; set; } = "";
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string SourceFile { get; set; } = "";
    public string Status { get; set; } = "";
}

/// <summary>模板概览：来源一行</summary>
public sealed class ProfileSourcePreviewRow
{
    public string Kind { get; set; } = "";
    public string File { get; set; } = "";
    /// <summary>
    /// Stored as given; nothing in this class computes or checks the hash.
    /// </summary>
    public string Sha256 { get; set; } = "";
}
