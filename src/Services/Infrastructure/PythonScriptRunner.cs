// 统一的 Python 子进程执行器：统一设 UTF-8 编码、CreateNoWindow(不闪控制台)、
// 输出重定向，并以具名结果返回退出码与输出。
//
// 脚本源码加密时，本类把加密脚本所在目录建一镜像、解密后把真脚本跑起来；另外可选地
// 给子进程做一个 Job(资源限制/统一终止)，或用最低完整性级起进程
// (见 LowIntegrityProcess、ProcessJobObject)。

using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// Runs a Python script as a hidden child process and returns its exit code and captured output as
/// a PythonRunResult. RunAsync first calls MaterializeAsync, which picks the plain or encrypted
/// copy through ResolveScript. For an encrypted copy, MirrorTreeAsync decrypts the script's whole
/// directory into a fresh mirror folder. The process is then started at low integrity if asked and
/// possible, otherwise normally under an optional job object. Both output streams are drained
/// through ReadCappedAsync. The mirror is deleted in a finally block once the run ends or throws;
/// CleanupMirrors sweeps every leftover mirror under the root.
/// </summary>
public static class PythonScriptRunner
{
    /// 流式收尾：读到的输出封顶，避免常驻脚本无休输出占内存。
    private const int MaxCaptureChars = 200_000;

    /// 选出实际要跑的脚本路径。
    /// 明文/密文并存时取较新者(同时刻优先密文)；
    /// 否则用存在的那一个。两者都没有返回 null。
    public static string? ResolveScript(string scriptPath)
    {
        // A path already in encrypted form is used as is or not at all; it never falls back to a
        // plain sibling.
        if (PythonSourceProtection.IsEncryptedPath(scriptPath))
            return File.Exists(scriptPath) ? scriptPath : null;

        var enc = PythonSourceProtection.ToEncryptedPath(scriptPath);
        var encExists = File.Exists(enc);
        var plainExists = File.Exists(scriptPath);
        if (plainExists && encExists)
            return File.GetLastWriteTimeUtc(enc) >= File.GetLastWriteTimeUtc(scriptPath) ? enc : scriptPath;
        if (encExists) return enc;
        return plainExists ? scriptPath : null;
    }

    /// <summary>把任意路径(明文或密文)物化成可直接交给 python 执行的真实明文文件。
    /// 密文来源会整棵目录树镜像 + 解密到 <see cref="DataDirConfig"/> 的 temp/pyrun/ 下，
    /// 脚本自身与同目录兄弟文件(若其 import 的模块)都会落到镜像里。
    /// 返回的对象在 <see cref="MaterializedScript.Cleanup"/> 后作废(同步调用)。</summary>
    public static async Task<MaterializedScript> MaterializeAsync(string scriptPath,
        string? mirrorRoot = null, CancellationToken ct = default)
    {
        var real = ResolveScript(scriptPath)
            ?? throw new FileNotFoundException("脚本未找到: " + scriptPath, scriptPath);
        if (!PythonSourceProtection.IsEncryptedPath(real))
            return new MaterializedScript(real, null);

        // The whole directory is mirrored, not just the script, so sibling modules it imports are
        // found next to the decrypted file.
        var srcDir = Path.GetDirectoryName(real)!;
        var plainName = Path.GetFileName(PythonSourceProtection.ToPlainPath(real));
        var root = mirrorRoot ?? DataDirConfig.GetPath("temp", "pyrun");
        // Each call gets its own GUID-named folder ("N" gives 32 hex digits, no hyphens), so
        // concurrent runs never share or delete each other's mirror.
        var mirror = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(mirror);
        try
        {
            await MirrorTreeAsync(srcDir, mirror, ct).ConfigureAwait(false);
        }
        catch
        {
            // A half-built mirror is removed before the original exception is rethrown, so callers
            // only clean up mirrors they actually received.
            try { Directory.Delete(mirror, true); } catch { }
            throw;
        }
        return new MaterializedScript(Path.Combine(mirror, plainName), mirror);
    }

    /// 执行一次 Python 调用。进程的失败体现在 <see cref="PythonRunResult.ExitCode"/>；
    /// 脚本缺失、进程无法启动或被取消时抛异常。
    /// lowIntegrity = true 时先尝试以最低完整性级启动，失败则回落到普通启动。
    public static async Task<PythonRunResult> RunAsync(
        string pythonExe,
        string scriptPath,
        string arguments,
        string? workingDir = null,
        Dictionary<string, string>? env = null,
        CancellationToken ct = default,
        PythonJobLimits? jobLimits = null,
        bool lowIntegrity = false)
    {
        // Stays outside the try because a failed materialization has already removed its own
        // mirror, and there is nothing for the finally to release.
        var materialized = await MaterializeAsync(scriptPath, ct: ct).ConfigureAwait(false);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = ("\"" + materialized.RealPath + "\" " + arguments).TrimEnd(),
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                CreateNoWindow = true,            // 绝不弹控制台窗
                WorkingDirectory = workingDir ?? Path.GetDirectoryName(materialized.RealPath) ?? ""
            };
            // Caller entries overwrite variables inherited from the current process.
            if (env != null)
                foreach (var kv in env)
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
            // 调用方有 env 字典但漏掉 PYTHONIOENCODING 时兜底，避免 GBK 默认编码在日志里出乱码
            if (env == null || !env.ContainsKey("PYTHONIOENCODING"))
                psi.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

            if (lowIntegrity)
            {
                // The low-integrity launcher does not use psi, so it gets a fully merged
                // environment block and the same command line; its error detail is discarded.
                var lowIl = LowIntegrityProcess.Start(
                    pythonExe,
                    ("\"" + materialized.RealPath + "\" " + arguments).TrimEnd(),
                    psi.WorkingDirectory,
                    BuildEffectiveEnvironment(env),
                    jobLimits,
                    out _);
                // A null result means the low-integrity start failed, and control falls through to
                // the normal start below.
                if (lowIl != null)
                    using (lowIl)
                    {
                        // Both readers start before waiting for exit; otherwise a child that fills
                        // a pipe buffer would block and never exit.
                        var ob = ReadCappedAsync(lowIl.Stdout);
                        var eb = ReadCappedAsync(lowIl.Stderr);
                        try
                        {
                            await lowIl.WaitForExitAsync(ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            lowIl.Terminate();
                            throw;
                        }
                        var (lowOut, lowOutTruncated) = await ob.ConfigureAwait(false);
                        var (lowErr, lowErrTruncated) = await eb.ConfigureAwait(false);
                        // JobLimited reports whether the launcher managed to place the process in
                        // a job.
                        return new PythonRunResult(lowIl.ExitCode, lowOut, lowErr, lowOutTruncated, lowErrTruncated, lowIl.JobAssigned, LowIntegrity: true);
                    }
                // 拉低失败：回落到普通启动。
            }

            // TryCreate may return null; a using declaration accepts null, and the run goes ahead
            // without limits.
            using var job = ProcessJobObject.TryCreate(jobLimits, out _);
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("无法启动 Python 进程");
            // The process is assigned after it starts; JobLimited is false when no job exists or
            // Assign fails.
            bool jobLimitsOk = job != null && job.Assign(p, out _);

            var outBuf = ReadCappedAsync(p.StandardOutput);
            var errBuf = ReadCappedAsync(p.StandardError);
            try
            {
                await p.WaitForExitAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The job is terminated first, then the process tree is killed; failures in either
                // are ignored so the cancellation still propagates.
                try { job?.Terminate(1); } catch { }
                // CancellationToken 不杀进程，长跑 API 请求会一直挂到客户端超时
                try { p.Kill(entireProcessTree: true); } catch { }
                throw;
            }
            // Both readers have been running since the start, so these awaits just collect their
            // text once the streams end.
            var (o, otr) = await outBuf.ConfigureAwait(false);
            var (e, etr) = await errBuf.ConfigureAwait(false);
            return new PythonRunResult(p.ExitCode, o, e, otr, etr, jobLimitsOk, LowIntegrity: false);
        }
        finally
        {
            materialized.Cleanup();
        }
    }

    /// 组装子进程真实要见到的环境变量：继承 + 显式覆盖 + PYTHONIOENCODING 兜底。
    /// 键按 OrdinalIgnoreCase 比较，避免 "path"/"PATH" 这类同义键重复。
    private static Dictionary<string, string> BuildEffectiveEnvironment(Dictionary<string, string>? overrides)
    {
        // Case-insensitive keys mean an override "path" replaces the inherited "PATH" instead of
        // adding a second entry.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Entries whose key or value is not a string are skipped.
        foreach (System.Collections.DictionaryEntry e in Environment.GetEnvironmentVariables())
            if (e.Key is string k && e.Value is string v)
                merged[k] = v;
        if (overrides != null)
            foreach (var kv in overrides)
                merged[kv.Key] = kv.Value;
        if (!merged.ContainsKey("PYTHONIOENCODING"))
            merged["PYTHONIOENCODING"] = "utf-8";
        return merged;
    }

    /// 读取输出流并把保留的字数封顶：每读一块就追加，超过封顶后丢弃(仍读到流尾)，
    /// 最后补一句截断提示。
    private static async Task<(string text, bool truncated)> ReadCappedAsync(StreamReader reader)
    {
        var sb = new System.Text.StringBuilder();
        var chunk = new char[8192];
        bool truncated = false;
        while (true)
        {
            int n;
            // A read failure ends capture quietly and keeps what was read so far.
            try { n = await reader.ReadAsync(chunk.AsMemory()).ConfigureAwait(false); }
            catch { break; }
            if (n == 0) break;
            // Example: with 199,000 chars kept and n = 8192, room is 1,000, so 1,000 are appended
            // and truncated is set. Later chunks have room 0 and are read but dropped, which keeps
            // the pipe drained.
            int room = MaxCaptureChars - sb.Length;
            if (room > 0) sb.Append(chunk, 0, Math.Min(n, room));
            if (n > room) truncated = true;
        }
        if (truncated)
            sb.Append($"\n…(进程输出超过 {MaxCaptureChars} 字，已截断)");
        return (sb.ToString(), truncated);
    }

    /// 清理物化出来的密文镜像目录。
    public static void CleanupMirrors(string? mirrorRoot = null)
    {
        var root = mirrorRoot ?? DataDirConfig.GetPath("temp", "pyrun");
        if (!Directory.Exists(root)) return;
        // Only subdirectories are removed; loose files under the root stay, and folders that
        // cannot be deleted are skipped.
        foreach (var dir in Directory.GetDirectories(root))
            try { Directory.Delete(dir, true); } catch { }
    }

    /// 镜像一整棵目录树：密文脚本解密到对应明文路径，
    /// 有对应密文的明文文件不拷贝，其余文件原样拷贝。
    private static async Task MirrorTreeAsync(string src, string dst, CancellationToken ct)
    {
        // Files are handled before subdirectories, and cancellation is checked once per file.
        foreach (var file in Directory.GetFiles(src))
        {
            ct.ThrowIfCancellationRequested();
            var target = Path.Combine(dst, Path.GetFileName(file));
            if (PythonSourceProtection.IsEncryptedPath(file))
            {
                // The decrypted output takes the plain name inside the mirror, matching the path
                // MaterializeAsync returns.
                PythonSourceProtection.DecryptFile(file, PythonSourceProtection.ToPlainPath(target));
            }
            else
            {
                var enc = PythonSourceProtection.ToEncryptedPath(file);
                // A plain file with an encrypted twin is left out, so the decrypted version is the
                // only copy in the mirror.
                if (!File.Exists(enc)) File.Copy(file, target, true);
            }
        }
        foreach (var sub in Directory.GetDirectories(src))
        {
            var name = Path.GetFileName(sub);
            // Exact, case-sensitive name match.
            if (name == "__pycache__") continue; // 运行期产物，镜像无意义
            var subDst = Path.Combine(dst, name);
            Directory.CreateDirectory(subDst);
            await MirrorTreeAsync(sub, subDst, ct).ConfigureAwait(false);
        }
    }
}

/// <summary>一次物化的结果。RealPath 一定是真实的明文脚本(源未加密时就是原路径)。
/// MirrorDir 为 null 表示没建镜像(脚本本来就是明文)；否则用 <see cref="Cleanup"/>
/// 释放镜像目录。</summary>
public sealed class MaterializedScript
{
    public string RealPath { get; }
    public string? MirrorDir { get; }

    public MaterializedScript(string realPath, string? mirrorDir)
    {
        RealPath = realPath;
        MirrorDir = mirrorDir;
    }

    public void Cleanup()
    {
        // Plain scripts have no mirror, so this is a no-op for them; repeated calls are harmless
        // and delete errors are swallowed.
        if (MirrorDir == null) return;
        try { if (Directory.Exists(MirrorDir)) Directory.Delete(MirrorDir, true); }
        catch { }
    }
}

/// <summary>
/// JobLimited and LowIntegrity default to false; RunAsync always sets both explicitly.
/// </summary>
public sealed record PythonRunResult(
    int ExitCode,
    string Stdout,
    string Stderr,
    bool StdoutTruncated = false,
    bool StderrTruncated = false,
    bool JobLimited = false,
    bool LowIntegrity = false);
