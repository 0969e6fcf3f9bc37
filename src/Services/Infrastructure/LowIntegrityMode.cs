namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>run_python 低完整性（Low IL）启动方式：自动（可用则用）、必须、关闭。</summary>
public enum LowIntegrityMode
{
    Auto,
    Required,
    Off
}
