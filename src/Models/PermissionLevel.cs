namespace AcademicPaperAssistant.Models;

/// <summary>
/// 权限级别，按从低到高排序（比较与 (int) 显示 0-4 都依赖此顺序）。
/// </summary>
public enum PermissionLevel
{
    ReadOnly = 0,
    WorkspaceWrite = 1,
    KnowledgeWrite = 2,
    SystemAccess = 3,
    FullAccess = 4
}
