/*
 * Holds the run_python isolation options as static properties read from environment variables when
 * the class is first used. RefreshFromEnvironment re-reads the same variables with the same
 * defaults. The parse helpers decide how unset or unrecognised text behaves, so any default
 * changed here must also be changed in the refresh.
 */
using System;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// run_python 进程隔离运行时选项。
/// 各项均可通过环境变量单独调整。
/// </summary>
public static class PythonRunSettings
{
    /// <summary>
    /// Network blocking is opt-in: only an explicit true-like value enables it.
    /// </summary>
    public static bool BlockNetwork { get; set; } = Parse(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_BLOCK_NETWORK"));
    /// <summary>
    /// The job object is opt-out: only an explicit false-like value disables it.
    /// </summary>
    public static bool JobObjectEnabled { get; set; } = ParseEnabled(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_JOB"), fallback: true);
    public static int MemoryLimitMb { get; set; } = ParsePositiveInt(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_MEMORY_MB"), fallback: 4096);
    public static int CpuLimitSeconds { get; set; } = ParsePositiveInt(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_CPU_SECONDS"), fallback: 120);
    public static LowIntegrityMode LowIntegrity { get; set; } = ParseLowIntegrity(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_LOWIL"));

    /// <summary>
    /// The multiplication is done in long, so 4096 MB gives 4,294,967,296 bytes without int
    /// overflow. A value of zero or below, possible only through the setter, yields 0.
    /// </summary>
    public static long MemoryLimitBytes => MemoryLimitMb > 0 ? MemoryLimitMb * 1024L * 1024L : 0;

    public static bool Parse(string? raw)
    {
        var v = raw?.Trim().ToLowerInvariant();
        return v is "1" or "true" or "on" or "yes";
    }

    /// <summary>
    /// Unset or blank input returns fallback, and any other text, including typos, counts as
    /// enabled.
    /// </summary>
    public static bool ParseEnabled(string? raw, bool fallback)
    {
        var v = raw?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(v)) return fallback;
        return v is not ("0" or "off" or "false" or "no");
    }

    /// <summary>
    /// Non-numeric, zero or negative input all fall back, so a limit can't be switched off through
    /// the environment.
    /// </summary>
    public static int ParsePositiveInt(string? raw, int fallback)
        => int.TryParse(raw?.Trim(), out var v) && v > 0 ? v : fallback;

    /// <summary>
    /// auto（默认）：未设置或无法识别时使用；
    /// on/true/yes/required/1：Required；off/false/no/0：Off。
    /// </summary>
    public static LowIntegrityMode ParseLowIntegrity(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "true" or "on" or "yes" or "required" or "1" => LowIntegrityMode.Required,
        "no" or "off" or "false" or "0" => LowIntegrityMode.Off,
        _ => LowIntegrityMode.Auto,
    };

    public static void RefreshFromEnvironment()
    {
        BlockNetwork = Parse(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_BLOCK_NETWORK"));
        JobObjectEnabled = ParseEnabled(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_JOB"), true);
        MemoryLimitMb = ParsePositiveInt(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_MEMORY_MB"), 4096);
        CpuLimitSeconds = ParsePositiveInt(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_CPU_SECONDS"), 120);
        LowIntegrity = ParseLowIntegrity(Environment.GetEnvironmentVariable("AP_RUN_PYTHON_LOWIL"));
    }
}
