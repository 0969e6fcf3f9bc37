namespace AcademicPaperAssistant.Windows;

/// <summary>
/// 启动步骤状态。编排器报告 Ok，窗口按 Done 计完成：Done 与 Ok 是同一个值。
/// </summary>
public enum StartupStepStatus
{
    Running,
    Ok,
    Done = Ok,
    Warning,
    Skipped,
    Failed
}
