namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// run_python 子进程的 Job 配额：整个 Job 的内存上限（字节）与用户态 CPU 时间上限（秒），
/// 0 表示该项不限。Job 关闭时其中的进程一并结束。仅 Windows 生效（见 <see cref="ProcessJobObject"/>）。
/// </summary>
public sealed record PythonJobLimits(long MemoryLimitBytes, int CpuLimitSeconds);
