/*
 * Settings object for drawing an academic table, with no logic of its own. It sets the three-line
 * table flag, border colour and thickness, which groups of borders are shown, and the header and
 * alternating row colours.
 */
namespace AcademicPaperAssistant.Services.Features;

/// <summary>学术表格样式定义</summary>
public class TableStyle
{
    public string Name { get; set; } = "";
    public bool IsThreeLineTable { get; set; }

    /// <summary>表格边框颜色</summary>
    public string BorderColor { get; set; } = "000000";

    /// <summary>表头背景色</summary>
    public string HeaderBgColor { get; set; } = "";
    /// <summary>
    /// Colour strings are six hex digits with no '#', as in "FFFFFF" for white.
    /// </summary>
    public string HeaderFgColor { get; set; } = "FFFFFF";

    /// <summary>偶数行背景色</summary>
    public string EvenRowBgColor { get; set; } = "";
    public string OddRowBgColor { get; set; } = "FFFFFF";

    /// <summary>偶数行文字颜色</summary>
    public string EvenRowFgColor { get; set; } = "";
    public string OddRowFgColor { get; set; } = "";

    /// <summary>边框粗细</summary>
    public int OuterBorderSize { get; set; } = 4;
    /// <summary>
    /// Outer and inner border thickness are set separately, and both default to 4.
    /// </summary>
    public int InnerBorderSize { get; set; } = 4;

    /// <summary>边框方向</summary>
    public bool HasOuterBorder { get; set; } = true;
    /// <summary>
    /// Inner horizontal and vertical borders are switched separately, so rows can be ruled without
    /// any column lines.
    /// </summary>
    public bool HasInnerHBorder { get; set; } = true;
    public bool HasInnerVBorder { get; set; } = true;

    /// <summary>表头加粗</summary>
    public bool HeaderBold { get; set; } = true;
}
