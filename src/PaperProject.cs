/*
 * Plain data classes mapped to rows of the Projects, Checkpoints and ProposalProjects tables, with
 * no behaviour of their own. Defaults give empty-string ids and keys, and timestamps in local time
 * taken when the object is constructed.
 */
namespace AcademicPaperAssistant;

/// <summary>论文项目（ProjectManager 的 Projects 表一行）</summary>
public class PaperProject
{
    public string Id { get; set; } = "";
    public string? Title { get; set; }
    public string? Discipline { get; set; }
    public string? Difficulty { get; set; }
    public string? CurrentStage { get; set; }
    public string? Status { get; set; }
    public string? TopicData { get; set; }
    public string? ProposalData { get; set; }
    public string? OutlineData { get; set; }
    public double TotalProgress { get; set; }
    /// <summary>
    /// DateTime.Now captures local time at construction unless the property is assigned afterwards.
    /// </summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;
    public DateTime LastUpdateTime { get; set; } = DateTime.Now;
}

/// <summary>项目章节检查点（Checkpoints 表一行；Status 为 "Completed" 时计入进度）</summary>
public class TaskCheckpoint
{
    public string ProjectId { get; set; } = "";
    public string SectionTitle { get; set; } = "";
    public string? Content { get; set; }
    /// <summary>
    /// Status defaults to empty rather than "Completed", so a newly created checkpoint adds nothing
    /// to progress.
    /// </summary>
    public string Status { get; set; } = "";
    public int OrderIndex { get; set; }
}

/// <summary>开题报告项目（ProposalProjects 表一行；模板、内容配置和导出信息以 JSON 存储）</summary>
public class ProposalProject
{
    public string Id { get; set; } = "";
    public string? TopicId { get; set; }
    public string? TopicTitle { get; set; }
    public DateTime CreatedTime { get; set; } = DateTime.Now;
    public DateTime LastModifiedTime { get; set; } = DateTime.Now;
    public int CurrentStep { get; set; }
    public TemplateInfo? Template { get; set; }
    /// <summary>
    /// The list starts empty, so callers can iterate or add to it without a null check.
    /// </summary>
    public List<ContentConfigItem> ContentConfigs { get; set; } = new();
    public string? GeneratedContent { get; set; }
    public string? EditedContent { get; set; }
    public ExportInfo? Export { get; set; }
}

/// <summary>开题报告所选模板（TemplateJson 列；代码中未读取其成员）</summary>
public class TemplateInfo { }

/// <summary>开题报告的一项内容配置（ContentConfigsJson 列；代码中未读取其成员）</summary>
public class ContentConfigItem { }

/// <summary>开题报告的导出信息（ExportJson 列；代码中未读取其成员）</summary>
public class ExportInfo { }
