namespace AcademicPaperAssistant.Models;

/// <summary>知识条目的呈现类型（第二层标签；库中以小写名称存储）。</summary>
public enum KnowledgeType
{
    Literature,
    Document,
    Concept,
    Note
}
