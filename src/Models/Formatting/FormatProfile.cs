/*
 * Serializable formatting profile for a paper. It records where the rules came from, how document
 * regions are recognised and ordered, the cover and front and back parts, and page layout. It also
 * holds named paragraph styles, numbering and citation rules, plus evidence records and open
 * unknowns. The top-level lists, dictionaries and sub-profiles start empty rather than null,
 * except Cover. Most leaf settings are nullable, so an unset value can be told apart from an
 * explicit one. Units are carried in property names: millimetres for layout distances, points for
 * font size and spacing, characters for first-line indent.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models.Formatting
{
    /// <summary>
    /// 论文排版档案：模型在转换前审阅和编辑的持久化规范。
    /// 它将分析、报告指导、内置基线和权威 OOXML 片段保持为独立数据。
    /// </summary>
    public sealed class FormatProfile
    {
        /// <summary>
        /// Default for Schema on a new profile. System.Text.Json keeps this value when the field is
        /// missing from the JSON and overwrites it when present.
        /// </summary>
        public const string CurrentSchema = "format-profile/v1";

        public string Schema { get; set; } = CurrentSchema;
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public int Version { get; set; } = 1;
        public string DocumentKind { get; set; } = "custom";
        public string Backend { get; set; } = "docx";
        public List<FormatProfileSource> Sources { get; set; } = new();
        public List<FormatRegionProfile> Regions { get; set; } = new();
        public FormatPartProfile? Cover { get; set; }
        public List<FormatPartProfile> FrontParts { get; set; } = new();
        public List<FormatPartProfile> BackParts { get; set; } = new();
        /// <summary>页面布局。</summary>
        public FormatLayoutProfile Layout { get; set; } = new();
        /// <summary>
        /// The dictionary uses the default string comparer, so style keys are matched
        /// case-sensitively, both when created here and when deserialized.
        /// </summary>
        public Dictionary<string, FormatStyleProfile> Styles { get; set; } = new();
        public FormatNumberingProfile Numbering { get; set; } = new();
        public FormatCitationProfile Citations { get; set; } = new();
        /// <summary>
        /// Like Styles, capability names compare case-sensitively; values are plain strings.
        /// </summary>
        public Dictionary<string, string> Capabilities { get; set; } = new();
        public List<FormatEvidence> Evidence { get; set; } = new();
        public List<string> Unknowns { get; set; } = new();
    }

    public sealed class FormatProfileSource
    {
        /// <summary>项目相对路径。禁止用绝对本机路径成为规范。</summary>
        public string Path { get; set; } = "";
        /// <summary>一般是 "report"、"zh-ctex-shell" 或 "user-sample"。</summary>
        public string Kind { get; set; } = "";
        /// <summary>
        /// Only the hash is nullable; Path and Kind default to empty strings.
        /// </summary>
        public string? Sha256 { get; set; }
    }

    public sealed class FormatPartProfile
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SourcePath { get; set; } = "";
        public string Role { get; set; } = "front"; // section, annex, back.
        /// <summary>是否为由程序控制的基线产物。</summary>
        public bool Baseline { get; set; }
    }

    public sealed class FormatRegionProfile
    {
        public string Role { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public List<string> Patterns { get; set; } = new();
        /// <summary>
        /// Order defaults to 0, so regions that leave it unset all share the same value.
        /// </summary>
        public int Order { get; set; }
        /// <summary>
        /// Required, AllowMultiple and StartsNewPage all default to false when omitted from the
        /// JSON.
        /// </summary>
        public bool Required { get; set; }
        public bool AllowMultiple { get; set; }
        public bool StartsNewPage { get; set; }
    }

    public sealed class FormatLayoutProfile
    {
        /// <summary>A4、Letter、A3，或 "mm:297x210" 等自定义值。</summary>
        public string? PageSize { get; set; }
        /// <summary>
        /// Columns and ColumnGapMm are nullable; null means the profile states no column setting,
        /// which differs from an explicit 1.
        /// </summary>
        public int? Columns { get; set; }
        public double? ColumnGapMm { get; set; }
        /// <summary>auto、continuous 或 nextColumn。</summary>
        public string ColumnSpanMode { get; set; } = "auto";
        /// <summary>
        /// MarginsMm is created by default, yet every side inside it may be null, so each value
        /// must be checked, not just the object.
        /// </summary>
        public FormatMarginsProfile MarginsMm { get; set; } = new();
        public double? HeaderDistanceMm { get; set; }
        public double? FooterDistanceMm { get; set; }
        /// <summary>
        /// Unlike MarginsMm, HeaderFooter defaults to null, so callers must test it before reading
        /// its flags.
        /// </summary>
        public FormatHeaderFooterProfile? HeaderFooter { get; set; }
        /// <summary>多节位置。当属性计数与段落部件位置对应时，应优先于平面页眉/页脚字段。</summary>
        public List<FormatSectionLayoutProfile> Sections { get; set; } = new();
    }

    public sealed class FormatHeaderFooterProfile
    {
        /// <summary>
        /// Enabled and FooterEnabled are separate flags, both false by default.
        /// </summary>
        public bool Enabled { get; set; }
        public bool FooterEnabled { get; set; }
        public bool DifferentOddEven { get; set; }
        public bool DifferentFirstPage { get; set; }
        public string? EvenHeader { get; set; }
        public string? OddHeader { get; set; }
        public string? BorderStyle { get; set; }
        /// <summary>off、left、center、right 或 inside/outside。</summary>
        public string? PageNumberPosition { get; set; }
        /// <summary>
        /// Here the starting page number is text, while FormatSectionLayoutProfile.PageNumberStart
        /// is a nullable int.
        /// </summary>
        public string? PageNumberStartFrom { get; set; }
        public string? FrontMatterPageNumberFormat { get; set; }
        public string? BodyPageNumberFormat { get; set; }
    }

    public sealed class FormatMarginsProfile
    {
        public double? Top { get; set; }
        public double? Bottom { get; set; }
        public double? Left { get; set; }
        public double? Right { get; set; }
        public double? Gutter { get; set; }
    }

    public sealed class FormatSectionLayoutProfile
    {
        /// <summary>Stable section key such as front-body, body, references, or back-body.</summary>
        public string Name { get; set; } = "";
        public bool HeaderEnabled { get; set; }
        public bool FooterEnabled { get; set; }
        /// <summary>A Word number format, e.g. roman, decimal, lowerRoman, upperRoman.</summary>
        public string? PageNumberFormat { get; set; }
        public int? PageNumberStart { get; set; }
        public string? HeaderEven { get; set; }
        public string? HeaderOdd { get; set; }
    }

    public sealed class FormatStyleProfile
    {
        public string? FontCn { get; set; }
        public string? FontLatin { get; set; }
        public double? SizePt { get; set; }
        /// <summary>
        /// Bold and Italic are nullable: false states that the style is not bold or italic, while
        /// null states nothing.
        /// </summary>
        public bool? Bold { get; set; }
        public bool? Italic { get; set; }
        public string? Alignment { get; set; }
        /// <summary>
        /// LineSpacingType is free text and LineSpacingValue is read together with it; this type
        /// does not fix the unit of the value.
        /// </summary>
        public string? LineSpacingType { get; set; }
        public double? LineSpacingValue { get; set; }
        public double? SpaceBeforePt { get; set; }
        public double? SpaceAfterPt { get; set; }
        public double? FirstLineIndentChars { get; set; }
        public bool? PageBreakBefore { get; set; }
    }

    public sealed class FormatNumberingProfile
    {
        public string? FigureMode { get; set; }
        public string? FigureFormat { get; set; }
        public string? TableMode { get; set; }
        public string? TableFormat { get; set; }
        public string? EquationMode { get; set; }
        public string? EquationFormat { get; set; }
        public string? SeparatorAfterNumber { get; set; }
        /// <summary>
        /// TocDepth is the only non-nullable scalar here and defaults to 3 when the JSON omits it.
        /// </summary>
        public int TocDepth { get; set; } = 3;
        public List<string> HeadingLevels { get; set; } = new();
    }

    public sealed class FormatCitationProfile
    {
        public string? System { get; set; }
        public string? MarkerStyle { get; set; }
        public string? Brackets { get; set; }
        public string? Ordering { get; set; }
        public bool? CompressConsecutive { get; set; }
        public string? ConsecutiveConnector { get; set; }
        public string? BibliographyStyle { get; set; }
    }

    public sealed class FormatEvidence
    {
        public string Field { get; set; } = "";
        public string Source { get; set; } = "";
        public string Method { get; set; } = "";
        /// <summary>
        /// Confidence may be null when no score was given, and this type enforces no range on it.
        /// </summary>
        public double? Confidence { get; set; }
    }
}
