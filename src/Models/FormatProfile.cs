/*
 * JSON-bound models for a paper's section structure and for the steps and risks of an execution
 * plan. LenientSectionTypeConverter reads each SectionDefinition's type, mapping unexpected names
 * to a fallback instead of aborting deserialization. PlanStep derives its blocked flag and status
 * icon from its stored fields.
 */
namespace AcademicPaperAssistant.Models;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// 兼容旧模板中将章节类型写成非法字符串（例如 WritingGuidelines）的情况。
/// 未知章节回退为 Body，模板不会导入失败。
/// </summary>
public class LenientSectionTypeConverter : JsonConverter<PaperSectionType>
{
    public override PaperSectionType Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers are cast without a range check, so 99 becomes an undefined enum value rather
        // than Body.
        if (reader.TokenType == JsonTokenType.Number) return (PaperSectionType)reader.GetInt32();
        if (reader.TokenType == JsonTokenType.String)
        {
            var s = reader.GetString() ?? "";
            // Enum.TryParse also accepts numeric strings and comma-separated names; a non-member
            // such as "main_title" contains "title" and becomes TitleChinese, while
            // "WritingGuidelines" falls through to Body.
            if (Enum.TryParse<PaperSectionType>(s, ignoreCase: true, out var parsed)) return parsed;
            // 含 title 的名称映射到 TitleChinese
            if (s.Contains("title", StringComparison.OrdinalIgnoreCase))
                return PaperSectionType.TitleChinese;
            return PaperSectionType.Body;
        }
        // Null, boolean and any other tokens also fall back to Body.
        return PaperSectionType.Body;
    }

    /// <summary>
    /// Members are written by name, while an undefined numeric value is written as its number in
    /// string form.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, PaperSectionType value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

/// <summary>
/// 章节定义 — 定义一篇论文具有哪些结构章节
/// </summary>
public class SectionDefinition
{
    /// <summary>章节类型</summary>
    [JsonConverter(typeof(LenientSectionTypeConverter))]
    public PaperSectionType Type { get; set; }

    /// <summary>显示名称</summary>
    public string DisplayName { get; set; } = "";

    /// <summary>英文名称</summary>
    public string DisplayNameEnglish { get; set; } = "";

    /// <summary>排列顺序</summary>
    public int Order { get; set; }

    /// <summary>是否为必选章节</summary>
    public bool IsRequired { get; set; } = true;

    /// <summary>标题识别模式列表</summary>
    public List<string> TitlePatterns { get; set; } = new();

    /// <summary>该章节的标题格式要求</summary>
    public FontSpec? TitleFont { get; set; }

    /// <summary>该章节的正文格式要求</summary>
    public FontSpec? BodyFont { get; set; }

    /// <summary>是否另起一页</summary>
    public bool StartsNewPage { get; set; }

    /// <summary>最少出现次数</summary>
    public int MinOccurrences { get; set; } = 1;

    /// <summary>最大允许出现次数</summary>
    public int MaxOccurrences { get; set; } = 1;

    /// <summary>是否允许出现多次</summary>
    public bool AllowMultiple { get; set; }

    /// <summary>备注说明</summary>
    public string Notes { get; set; } = "";
}

/// <summary>
/// 执行计划步骤 — 记录计划步骤的进度状态
/// </summary>
public class PlanStep
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public string[] DependsOn { get; set; } = Array.Empty<string>();
    public string[] ToolsNeeded { get; set; } = Array.Empty<string>();
    public string[] FilesInvolved { get; set; } = Array.Empty<string>();
    /// <summary>
    /// StatusIcon shows ⬜ for any status without its own case, and the Skipped icon appends U+FE0F
    /// to request emoji rendering.
    /// </summary>
    public PlanStepStatus Status { get; set; }
    public int EstimatedIterations { get; set; }
    /// <summary>
    /// IsBlocked is true whenever DependsOn names any id other than this step's own, whatever the
    /// other steps' Status; a step "s2" that depends on a completed "s1" still reports blocked,
    /// while an empty list or a self-reference does not.
    /// </summary>
    public string? CompletedAt { get; set; }

    /// <summary>是否被阻塞（存在依赖其他步骤）</summary>
    public bool IsBlocked => DependsOn.Any(id => id != Id);

    /// <summary>显示的状态图标</summary>
    public string StatusIcon => Status switch
    {
        PlanStepStatus.Completed => "✅",
        PlanStepStatus.InProgress => "🔄",
        PlanStepStatus.Failed => "❌",
        PlanStepStatus.Skipped => "⏭\uFE0F",
        _ => "⬜"
    };
}

/// <summary>
/// 风险点 — 执行计划中可能出现的问题及应对措施
/// </summary>
public class PlanRisk
{
    public string Description { get; set; } = "";
    /// <summary>
    /// Probability is a free string that defaults to "中".
    /// </summary>
    public string Probability { get; set; } = "中";
    public string Mitigation { get; set; } = "";
}
