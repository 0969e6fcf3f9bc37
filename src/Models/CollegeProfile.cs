/*
 * Configuration models for a paper-format profile: figure and table, formula, header and footer,
 * section layout, writing-style and plagiarism rules, plus the wrapper that bundles them for JSON
 * export. ResolvedParagraphStyle stores spacing in points and indents in characters, and converts
 * them into the twip integers and line-rule strings a DOCX writer consumes, using its Font size
 * for the character indents. StyleKeys supplies the shared string keys and an ordered table that
 * pairs each key with a Chinese display name and a category. Two lenient JSON converters let
 * integer fields read digits embedded in strings instead of failing the whole read.
 */
namespace AcademicPaperAssistant.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

// ========== 图表格式 ==========

/// <summary>
/// 图表格式要求
/// </summary>
public class FigureTableSpec
{
    /// <summary>
    /// Caption positions are free strings with defaults "Below" for figures and "Above" for tables;
    /// nothing here checks other values.
    /// </summary>
    public string FigureCaptionPosition { get; set; } = "Below";
    public string TableCaptionPosition { get; set; } = "Above";
    public string TableStyle { get; set; } = "";
    public bool BilingualCaption { get; set; }
    public bool RequireTextReference { get; set; } = true;
    public int MinImageDpi { get; set; } = 300;
    public double SingleColumnMaxWidth { get; set; } = 85.0;
    public double DoubleColumnMaxWidth { get; set; } = 170.0;
    public string TopBottomBorderStyle { get; set; } = "";
    /// <summary>
    /// These two nullable doubles stay null unless set, unlike the column width fields, which
    /// always carry a default.
    /// </summary>
    public double? TableInnerLineSpacing { get; set; }
    public double? FigureMaxWidthCm { get; set; }
}

/// <summary>
/// 公式格式要求
/// </summary>
public class FormulaSpec
{
    public string Editor { get; set; } = "MathType";
    public string FontName { get; set; } = "Cambria Math";
    public bool FontSizeFollowBody { get; set; } = true;
    public string Alignment { get; set; } = "Center";
    public string NumberPosition { get; set; } = "Right";
    public bool RequireVariableExplanation { get; set; } = true;
    public string VariableExplanationPrefix { get; set; } = "式中：";
    public string MultiplicationSign { get; set; } = "×";
}

/// <summary>
/// 页眉页脚格式要求
/// </summary>
public class HeaderFooterSpec
{
    public bool EnableHeader { get; set; } = true;
    public bool DifferentOddEven { get; set; } = true;
    public string EvenPageHeader { get; set; } = "";
    /// <summary>
    /// The odd-page default is a brace-wrapped token rather than literal header text, while the
    /// even-page default is empty.
    /// </summary>
    public string OddPageHeader { get; set; } = "{chapter_title}";
    public double? HeaderFontSizePt { get; set; }
    public string HeaderBorderStyle { get; set; } = "Single";
    /// <summary>
    /// Page numbering settings are plain strings, defaulting to Roman numerals for front matter and
    /// Arabic numerals for the body, starting at the introduction.
    /// </summary>
    public string PageNumberStartFrom { get; set; } = "Introduction";
    public string FrontMatterPageNumberFormat { get; set; } = "Roman";
    public string BodyPageNumberFormat { get; set; } = "Arabic";
    public string PageNumberPosition { get; set; } = "Bottom-Center";
}

// ========== 规则定义（新模型） ==========

/// <summary>
/// Section-level header/footer and page number configuration.
/// </summary>
public class SectionLayoutSpec
{
    public string Name { get; set; } = "";
    /// <summary>
    /// JsonPropertyName makes the JSON use the short names header, footer, pageNumber and
    /// pageNumberStart; Name has no attribute and keeps its property name.
    /// </summary>
    [JsonPropertyName("header")]
    public bool HeaderEnabled { get; set; } = true;
    [JsonPropertyName("footer")]
    public bool FooterEnabled { get; set; } = true;
    [JsonPropertyName("pageNumber")]
    public string PageNumberFormat { get; set; } = "";
    [JsonPropertyName("pageNumberStart")]
    public int? PageNumberStart { get; set; }
}
/// <summary>
/// 已解析的段落样式（用于DOCX写入）
/// </summary>
public class ResolvedParagraphStyle
{
    /// <summary>
    /// The computed properties below derive their twip values from these fields and from
    /// Font.FontSize, using 1 pt = 20 twips.
    /// </summary>
    public string StyleKey { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public FontSpec Font { get; set; } = new();

    // Spacing
    public double SpacingBefore { get; set; }
    public double SpacingAfter { get; set; }

    // Line spacing
    public string LineSpacingType { get; set; } = "Multiple"; // Multiple, Exact, AtLeast
    /// <summary>
    /// LineSpacingTwips reads this as a multiple of 240 for Multiple (1.5 → 360) and as points
    /// times 20 for Exact and AtLeast (20 → 400); Single and Double ignore it, an unknown type
    /// falls back to the multiple rule, and the int cast truncates fractions.
    /// </summary>
    public double LineSpacingValue { get; set; } = 1.5;

    // Indentation
    public double FirstLineIndentChars { get; set; }
    public double LeftIndentChars { get; set; }
    public double HangingIndentChars { get; set; }

    // Page break
    public bool PageBreakBefore { get; set; }
    public bool SectionBreakNextPage { get; set; }

    /// <summary>行距（twips: 240=单倍, 480=双倍）</summary>
    public int LineSpacingTwips => LineSpacingType switch
    {
        "Single" => 240,
        "Double" => 480,
        "Multiple" => (int)(LineSpacingValue * 240),
        "Exact" => (int)(LineSpacingValue * 20.0),
        "AtLeast" => (int)(LineSpacingValue * 20.0),
        _ => (int)(LineSpacingValue * 240)
    };

    /// <summary>
    /// Single, Double, Multiple and any unknown type all map to "auto", which matches the 240-based
    /// values LineSpacingTwips produces for them; only Exact and AtLeast get their own rule.
    /// </summary>
    public string LineSpacingRule => LineSpacingType switch
    {
        "Exact" => "exact",
        "AtLeast" => "atLeast",
        _ => "auto"
    };

    /// <summary>首行缩进twips (2 chars ≈ 2 × fontSize in twips)</summary>
    public int FirstLineIndentTwips => (int)(FirstLineIndentChars * Font.FontSize * 20.0);
    /// <summary>
    /// Character indents treat one character as wide as the font size in points, so 2 chars at 12
    /// pt gives 2 × 12 × 20 = 480 twips; a zero font size makes every indent zero.
    /// </summary>
    public int LeftIndentTwips => (int)(LeftIndentChars * Font.FontSize * 20.0);
    public int HangingIndentTwips => (int)(HangingIndentChars * Font.FontSize * 20.0);

    /// <summary>间距twips (1pt = 20twips)</summary>
    public int SpacingBeforeTwips => (int)(SpacingBefore * 20);
    /// <summary>
    /// For example, 6 pt of spacing becomes 120 twips; fractional twips are truncated, so 0.33 pt
    /// gives 6.
    /// </summary>
    public int SpacingAfterTwips => (int)(SpacingAfter * 20);
}

/// <summary>
/// 统一样式键名常量 — 所有格式引擎和校对引擎共用
/// </summary>
public static class StyleKeys
{
    // 封面
    public const string CoverType = "cover_type";
    public const string CoverTitle = "cover_title";
    public const string CoverInfo = "cover_info";
    // 标题
    public const string Heading1 = "heading1";
    public const string Heading2 = "heading2";
    public const string Heading3 = "heading3";
    public const string Heading4 = "heading4";
    public const string Heading5 = "heading5";
    // 正文
    public const string BodyText = "body_text";
    // 摘要
    public const string AbstractTitleCn = "abstract_title_cn";
    public const string AbstractBodyCn = "abstract_body_cn";
    public const string AbstractTitleEn = "abstract_title_en";
    public const string AbstractBodyEn = "abstract_body_en";
    public const string KeywordLabel = "keyword_label";
    public const string KeywordContent = "keyword_content";
    public const string KeywordLabelEn = "keyword_label_en";
    public const string KeywordContentEn = "keyword_content_en";
    // 图表
    public const string FigureCaption = "figure_caption";
    public const string TableCaption = "table_caption";
    public const string TableHeader = "table_header";
    public const string TableBody = "table_body";
    // 参考文献
    public const string RefTitle = "ref_title";
    public const string RefItem = "ref_item";
    // 页眉页脚
    public const string HeaderText = "header_text";
    public const string PageNumber = "page_number";
    // 注释
    public const string Footnote = "footnote";
    public const string CaptionNote = "caption_note";
    // 目录
    public const string TocTitle = "toc_title";
    public const string Acknowledgement = "acknowledgement";
    public const string AcknowledgementTitle = "acknowledgment_title";
    public const string AppendixBody = "appendix_body";
    public const string AppendixTitle = "appendix_title";
    /// <summary>
    /// AllEntries lists each of the 33 constants exactly once; its order follows the constants,
    /// except that the acknowledgement and appendix pairs put the title before the body.
    /// </summary>
    public const string Equation = "equation";

    /// <summary>
    /// 所有样式键的有序列表
    /// 每项: (key, displayName, category)
    /// </summary>
    public static readonly (string Key, string Name, string Category)[] AllEntries =
    [
        // 封面
        (CoverType,      "封面论文类型",   "封面"),
        (CoverTitle,     "封面标题",       "封面"),
        (CoverInfo,      "封面信息",       "封面"),
        // 标题
        (Heading1,       "一级标题",       "标题"),
        (Heading2,       "二级标题",       "标题"),
        (Heading3,       "三级标题",       "标题"),
        (Heading4,       "四级标题",       "标题"),
        (Heading5,       "五级标题",       "标题"),
        // 正文
        (BodyText,       "正文",           "正文"),
        // 摘要
        (AbstractTitleCn,"中文摘要标题",   "摘要"),
        (AbstractBodyCn, "中文摘要正文",   "摘要"),
        (AbstractTitleEn,"英文摘要标题",   "摘要"),
        (AbstractBodyEn, "英文摘要正文",   "摘要"),
        (KeywordLabel,   "关键词标签",     "摘要"),
        (KeywordContent, "关键词内容",     "摘要"),
        (KeywordLabelEn,   "英文关键词标签", "摘要"),
        (KeywordContentEn, "英文关键词内容", "摘要"),
        // 图表
        (FigureCaption,  "图题注",         "图表"),
        (TableCaption,   "表题注",         "图表"),
        (TableHeader,    "表头",           "图表"),
        (TableBody,      "表格正文",       "图表"),
        // 参考文献
        (RefTitle,       "参考文献标题",   "文献"),
        (RefItem,        "参考文献条目",   "文献"),
        // 页眉页脚
        (HeaderText,     "页眉",           "页面"),
        (PageNumber,     "页码",           "页面"),
        // 注释
        (Footnote,       "脚注",           "注释"),
        (CaptionNote,    "图注/表注",      "注释"),
        // 目录
        (TocTitle,       "目录标题",       "目录"),
        (AcknowledgementTitle, "致谢标题",   "致谢"),
        (Acknowledgement, "致谢正文",      "致谢"),
        (AppendixTitle,  "附录标题",       "附录"),
        (AppendixBody,   "附录正文",       "附录"),
        (Equation,       "公式",           "公式"),
    ];
}

// ========== 写作规范 ==========

/// <summary>写作规范</summary>
public class WritingStyleSpec
{
    /// <summary>
    /// The rule fields hold descriptive Chinese text rather than codes, and Plagiarism stays null
    /// unless it is provided.
    /// </summary>
    public string PersonRequirement { get; set; } = "ThirdPerson";
    public List<ForbiddenWordRule> ForbiddenWords { get; set; } = new();
    public bool AbbreviationFullFormRequired { get; set; } = true;
    public string NumberUsageRule { get; set; } = "除习惯用中文数字表示的以外，一般均采用阿拉伯数字";
    public string UnitStandard { get; set; } = "GB3100-3102";
    public string SymbolFormatRule { get; set; } = "变量和量符号用斜体，单位和缩写用正体";
    public PlagiarismRule? Plagiarism { get; set; }
    public List<WordCountByDisciplineRule> WordCountByDiscipline { get; set; } = new();
}

/// <summary>
/// 按学科设置的最低字数要求
/// </summary>
public class WordCountByDisciplineRule
{
    public List<string> Disciplines { get; set; } = new(); // 学科类别，如 "工学", "理学", "医学"
    /// <summary>
    /// The loose converter lets a string such as "8000字" load as 8000 instead of failing the read.
    /// </summary>
    [JsonConverter(typeof(LooseIntConverter))]
    public int MinWords { get; set; }              // 最低字数（除去参考文献）
}

/// <summary>
/// 论文查重率规则
/// </summary>
public class PlagiarismRule
{
    /// <summary>
    /// Both caps use the nullable loose converter, so a missing or unparsable value stays null
    /// rather than becoming 0.
    /// </summary>
    [JsonConverter(typeof(LooseNullableIntConverter))]
    public int? MaxRatePct { get; set; }            // 单篇论文总文字复制比上限（%）
    [JsonConverter(typeof(LooseNullableIntConverter))]
    public int? DegreeMaxRatePct { get; set; }      // 学位论文复制比上限（%）
}

/// <summary>兼容旧模板中将数字误写成字符串的情况。</summary>
public class LooseIntConverter : JsonConverter<int>
{
    /// <summary>
    /// Numbers go through GetInt32, which throws for non-integers or for values outside the int
    /// range. Strings keep only their digit characters before parsing, so "8,000" → 8000, "-5" → 5
    /// and "1.5" → 15. Empty, digitless or overflowing strings give 0, as do booleans and other
    /// tokens.
    /// </summary>
    public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt32(),
            JsonTokenType.String => int.TryParse(new string((reader.GetString() ?? "").Where(char.IsDigit).ToArray()), out var value) ? value : 0,
            _ => 0,
        };

    /// <summary>
    /// A value that was read from a string is always written back as a JSON number.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options) => writer.WriteNumberValue(value);
}

/// <summary>兼容旧模板中将可空数字误写成字符串的情况。</summary>
public class LooseNullableIntConverter : JsonConverter<int?>
{
    /// <summary>
    /// This applies the same digit stripping as LooseIntConverter, but a failed parse or a token
    /// that is neither a number nor a string yields null instead of 0.
    /// </summary>
    public override int? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.TokenType switch
        {
            JsonTokenType.Number => reader.GetInt32(),
            JsonTokenType.String => int.TryParse(new string((reader.GetString() ?? "").Where(char.IsDigit).ToArray()), out var value) ? value : null,
            _ => null,
        };

    public override void Write(Utf8JsonWriter writer, int? value, JsonSerializerOptions options)
    {
        // A missing value is written as JSON null, so the property round-trips as null.
        if (value.HasValue) writer.WriteNumberValue(value.Value);
        else writer.WriteNullValue();
    }
}

/// <summary>禁用词条目</summary>
public class ForbiddenWordRule
{
    /// <summary>
    /// Scope defaults to "All" and Suggestion to empty; the model places no limit on which scope
    /// strings are accepted.
    /// </summary>
    public string Word { get; set; } = "";
    public string Scope { get; set; } = "All";
    public string Suggestion { get; set; } = "";
}

// ========== 导出/导入格式 ==========

/// <summary>
/// 格式模板导出/导入完整格式 — JSON序列化用
/// </summary>
public class FormatTemplateExport
{
    /// <summary>
    /// Both are nullable, so a deserialized export may lack either one, while Specification always
    /// defaults to a new instance.
    /// </summary>
    public AcademicPaperAssistant.Models.Formatting.FormatProfile? Profile { get; set; }
    public FormatTemplateAssets? Assets { get; set; }

    // 兼容旧格式的字段
    public int ExportVersion { get; set; } = 3;
    /// <summary>
    /// ExportVersion starts at 3 on new instances; when JSON is read, a present value overrides it
    /// and an absent one leaves 3.
    /// </summary>
    public string FormatDescription { get; set; } = "";
    public PaperFormatSpecification Specification { get; set; } = new();
}
