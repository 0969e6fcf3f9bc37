/*
 * Finds and creates a separate Python virtual environment inside each skill directory, under
 * .venv, with the interpreter path chosen by platform. EnsureAsync reuses an interpreter that
 * already exists. Otherwise it runs the given base Python with -m venv and returns the new
 * interpreter path only when creation succeeds.
 */
using System.IO;
using System.Diagnostics;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 技能专属 Python 虚拟环境管理。
/// 每个技能目录下一套 .venv，互不污染，
/// 主 AcademicPaperAssistant 环境不变。
/// </summary>
public static class SkillPythonEnv
{
    /// <summary>venv 目录名。</summary>
    public const string DirectoryName = ".venv";

    public static string GetDirectory(string skillDir)
        => Path.Combine(skillDir, DirectoryName);

    /// <summary>
    /// On Windows the venv keeps its interpreter in Scripts\python.exe; on other systems it is in
    /// bin/python.
    /// </summary>
    public static string GetPythonExe(string skillDir)
    {
        var dir = GetDirectory(skillDir);
        return OperatingSystem.IsWindows()
            ? Path.Combine(dir, "Scripts", "python.exe")
            : Path.Combine(dir, "bin", "python");
    }

    /// <summary>venv 是否已存在（不做深入语义校验）</summary>
    public static string? GetExistingPython(string skillDir)
    {
        var py = GetPythonExe(skillDir);
        return File.Exists(py) ? py : null;
    }

    /// <summary>
    /// 若 venv 不存在则创建。<paramref name="basePython"/> 是主依赖环境的 python.exe 路径，
    /// 由调用方传入。
    /// </summary>
    public static async Task<string?> EnsureAsync(string skillDir, string basePython,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Returns null instead of throwing for blank inputs, a process that fails to start, a
        // non-zero exit, a timeout or cancellation.
        if (string.IsNullOrWhiteSpace(skillDir) || string.IsNullOrWhiteSpace(basePython))
            return null;

        var existing = GetExistingPython(skillDir);
        if (existing != null) return existing;

        var venvDir = GetDirectory(skillDir);
        progress?.Report("创建技能独立 Python 环境...");

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = basePython,
                Arguments = $"-m venv \"{venvDir}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Makes the child process write unbuffered UTF-8 to the redirected streams.
            psi.Environment["PYTHONUNBUFFERED"] = "1";
            psi.Environment["PYTHONIOENCODING"] = "utf-8";

            using var process = Process.Start(psi);
            if (process == null) return null;

            // Waits at most five minutes or until the caller cancels, whichever comes first;
            // either one ends the wait with an exception that lands in the catch.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            await process.WaitForExitAsync(linked.Token).ConfigureAwait(false);

            // The exit code alone is not enough: the interpreter file must also exist.
            return process.ExitCode == 0 ? GetExistingPython(skillDir) : null;
        }
        catch
        {
            return null;
        }
    }
}
