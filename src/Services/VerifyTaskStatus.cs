namespace AcademicPaperAssistant.Services
{
    /// <summary>核心探针计划任务的注册状态：是否已注册、说明文字、上次运行摘要。</summary>
    public record VerifyTaskStatus(bool Installed, string Detail, string LastRun);
}
