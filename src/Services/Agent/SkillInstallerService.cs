/*
 * Installs and checks the runtime dependencies of agent skills, and imports skills from local
 * folders, ZIP archives, repository URLs or npm packages. Static helpers find or deploy Python and
 * Node.js (bundled archive first, then download), point pip and npm at a mirror, and test tools by
 * running them with --version. Instance methods run pip, npm and Playwright as child processes and
 * either stream or tail their output. Import copies a skill into a staging folder, validates and
 * verifies it, swaps it into the skills directory, registers it, then calls InstallSkillAsync for
 * its dependencies. Static state is shared by all callers: once-per-process flags, a cached Node
 * availability result, NodeVersion/NpmRegistry and LastInstallError, and part of it is cleared
 * when the runtime environment config changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 技能安装服务 - 负责自动检测并安装 Python/Node.js 依赖
/// </summary>
public class SkillInstallerService : IDisposable
{
    /// <summary>
    /// Guards only the lazy creation of the singleton; the static flags and caches further down are
    /// read and written without this lock.
    /// </summary>
    private static readonly object _lock = new();
    private static SkillInstallerService? _instance;
    private readonly HttpClient _httpClient;
    private bool _disposed;

    /// <summary>
    /// Runs once per process and subscribes to config changes. Clearing the cache makes the next
    /// IsNodeAvailable call probe again, and the display values are dropped because they describe
    /// the runtime that was selected before the change.
    /// </summary>
    static SkillInstallerService()
    {
        Models.RuntimeEnvironmentConfig.OnConfigChanged += () =>
        {
            _nodeAvailableCache = null;
            NodeVersion = null;
            NpmRegistry = null;
        };
    }

    /// <summary>
    /// The constructor is private, so this getter is the only way to get an instance. It takes the
    /// lock on every access, and the one HttpClient created here is reused for every download until
    /// Dispose.
    /// </summary>
    public static SkillInstallerService Instance
    {
        get
        {
            lock (_lock)
            {
                _instance ??= new SkillInstallerService();
            }
            return _instance;
        }
    }

    /// <summary>全局安装日志事件</summary>
    public static event Action<string, string>? OnLog;
    /// <summary>全局进度事件</summary>
    public static event Action<string, double>? OnProgress;

    /// <summary>
    /// Used both as the value written into global pip configuration and as the explicit -i index on
    /// every pip install, so packages come from this index even if the config change failed.
    /// </summary>
    private static readonly string PipMirror = "https://pypi.tuna.tsinghua.edu.cn/simple";

    private const string DefaultNodeVersion = "v22.11.0";

    /// <summary>
    /// InstallNodeRuntimeAsync tries these in order and stops at the first that yields a working
    /// node.exe. The index also selects a label in the switch there, so reordering or adding
    /// entries means updating that switch too.
    /// </summary>
    private static readonly string[] NodeDownloadUrls =
    [
        "https://mirrors.huaweicloud.com/nodejs/v22.11.0/node-v22.11.0-win-x64.zip",
        "https://registry.npmmirror.com/-/binary/node/v22.11.0/node-v22.11.0-win-x64.zip",
        "https://mirrors.tencent.com/nodejs-release/v22.11.0/node-v22.11.0-win-x64.zip",
        "https://npmmirror.com/mirrors/node/v22.11.0/node-v22.11.0-win-x64.zip",
        "https://nodejs.org/dist/v22.11.0/node-v22.11.0-win-x64.zip",
    ];

    /// <summary>
    /// Each prefix is put in front of a complete GitHub archive URL, for example prefix + "/" + the
    /// direct URL. GetZipDownloadUrls tries these only after the direct URLs.
    /// </summary>
    private static readonly string[] GitHubMirrorPrefixes =
    [
        "https://gh-proxy.com",
        "https://ghproxy.net",
        "https://mirror.ghproxy.com",
    ];

    /// <summary>
    /// Computed on every access from DataDirConfig, so the three paths follow the current data
    /// directory and are not captured once at startup.
    /// </summary>
    public static string NodeJsDir => DataDirConfig.GetPath("nodejs");
    public static string NodeExe => Path.Combine(NodeJsDir, "node.exe");
    public static string NpmCmd => Path.Combine(NodeJsDir, "npm.cmd");
    /// <summary>
    /// Display-only values. They are filled by the background probe in IsNodeAvailable, by
    /// InstallNodeRuntimeAsync and by ConfigureNpmMirrorAsync, and they are reset to null whenever
    /// Node availability is recomputed or the config changes.
    /// </summary>
    public static string? NodeVersion { get; private set; }
    public static string? NpmRegistry { get; private set; }
    /// <summary>
    /// Reports (fraction 0..1, message) during the Node runtime download and extraction. It is
    /// separate from OnProgress, which carries a step name instead.
    /// </summary>
    public static event Action<double, string>? NodeDownloadProgress;

    /// <summary>最近一次安装失败的原因（供前端展示具体错误）</summary>
    public static string? LastInstallError { get; private set; }

    /// <summary>
    /// The proxy setup is wrapped in try/catch so that an exception while reading system proxy
    /// settings does not stop the client from being created. The handler then keeps whatever
    /// settings it had reached.
    /// </summary>
    private SkillInstallerService()
    {
        var handler = new HttpClientHandler();
        try
        {
            handler.UseProxy = true;
            handler.Proxy = System.Net.WebRequest.GetSystemWebProxy();
            handler.DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials;
        }
        catch { }
        // The ten-minute timeout applies to each whole request, which covers large bodies such as
        // the Node archive and repository ZIPs fetched through this client.
        _httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WeldaNia/1.0");
    }

    // ==================== pip/npm 镜像设置 ====================

    private static readonly string[] ChinesePipMirrors =
    [
        "tuna.tsinghua.edu.cn",
        "pypi.tuna.tsinghua.edu.cn",
        "mirrors.aliyun.com",
        "mirrors.cloud.tencent.com",
        "pypi.mirrors.ustc.edu.cn",
        "mirrors.huaweicloud.com",
        "mirror.baidu.com",
        "pypi.douban.com",
    ];

    /// <summary>
    /// Once-per-process flags. They are set only after a check runs to the end without an
    /// exception. If the process could not be started, the method returns early and leaves the flag
    /// unset, so a later call tries again.
    /// </summary>
    private static bool _pipMirrorChecked;
    private static bool _npmMirrorChecked;
    private const string PlaywrightMirror = "https://npmmirror.com/mirrors/playwright";

    public static async Task EnsurePipMirrorAsync(string pythonExe)
    {
        if (_pipMirrorChecked) return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = "config get global.index-url",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return;
            var stdout = (await proc.StandardOutput.ReadToEndAsync()).Trim();
            await proc.WaitForExitAsync();

            bool isChineseMirror = ChinesePipMirrors.Any(m =>
                stdout.Contains(m, StringComparison.OrdinalIgnoreCase));

            // Empty output (no value reported, or the command failed) is treated as "leave alone"
            // and is not switched.
            if (!isChineseMirror && !string.IsNullOrEmpty(stdout))
            {
                Log("info", $"检测到 pip 源为国外源 ({stdout})，正在切换到清华镜像...");
                var setPsi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = $"config set global.index-url {PipMirror}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var setProc = Process.Start(setPsi);
                if (setProc != null) await setProc.WaitForExitAsync();
                // When setProc is null, ExitCode is compared as null and the failure message is
                // logged. The flag below is still set, so the switch is not retried.
                Log("info", setProc?.ExitCode == 0 ? $"pip 源已切换到 {PipMirror}" : "pip 源切换失败，安装可能较慢");
            }
            _pipMirrorChecked = true;
        }
        catch { }
    }

    /// <summary>
    /// Same pattern as the pip check, except that empty output contains neither marker. So an empty
    /// registry reading does trigger the switch here, unlike pip. A bare "npm" is resolved through
    /// PATH by the process start.
    /// </summary>
    public static async Task EnsureNpmMirrorAsync(string npmExe)
    {
        if (_npmMirrorChecked) return;
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = npmExe == "npm" ? "npm" : npmExe,
                Arguments = "config get registry",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var checkProc = Process.Start(psi);
            if (checkProc == null) return;
            var stdout = (await checkProc.StandardOutput.ReadToEndAsync()).Trim();
            await checkProc.WaitForExitAsync();

            if (!stdout.Contains("npmmirror.com") && !stdout.Contains("taobao"))
            {
                Log("info", $"检测到 npm 源非国内镜像 ({stdout})，正在切换...");
                var setPsi = new ProcessStartInfo
                {
                    FileName = npmExe == "npm" ? "npm" : npmExe,
                    Arguments = "config set registry https://registry.npmmirror.com",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var setProc = Process.Start(setPsi);
                if (setProc != null) await setProc.WaitForExitAsync();
                Log("info", setProc?.ExitCode == 0 ? "npm 源已切换到 https://registry.npmmirror.com" : "npm 源切换失败，安装可能较慢");
            }
            _npmMirrorChecked = true;
        }
        catch { }
    }

    /// <summary>快速执行 python 命令并返回输出（带超时保护）</summary>
    private static async Task<string?> QuickRunAsync(string pythonExe, string args, int timeoutSeconds)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Unbuffered output so that text printed just before exit is not lost in the child's
            // buffer.
            psi.Environment["PYTHONUNBUFFERED"] = "1";
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
            // Both readers start before the wait, so a child that fills one pipe cannot stall
            // while the other side is not being read.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync(timeoutCts.Token);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            var combined = stdout + stderr;
            return proc.ExitCode == 0 ? combined.Trim() : $"exit={proc.ExitCode}: {combined.Trim()}";
        }
        catch (OperationCanceledException) { return "timeout"; }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Returns the trimmed stdout of "pip --version", or null on a non-zero exit, a failed start or
    /// any exception. Only stdout is read.
    /// </summary>
    private static async Task<string?> GetPipVersionAsync(string pythonExe)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = "-m pip --version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return proc.ExitCode == 0 ? stdout.Trim() : null;
        }
        catch { return null; }
    }

    /// <summary>检查 Python 环境中某个模块是否已安装</summary>
    private static async Task<bool> CheckPythonModuleAsync(string pythonExe, string moduleName)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = $"-c \"import {moduleName}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return false;
            await proc.WaitForExitAsync();
            return proc.ExitCode == 0;
        }
        catch { return false; }
    }

    // ==================== Python 依赖安装 ====================

    /// <summary>安装 Python 依赖（按 requirements 文件逐包安装，实时输出进度）</summary>
    public async Task<bool> InstallPythonDepsAsync(
        string skillName,
        string? skillDir,
        List<string> requirementsFiles,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        // No requirements files means nothing to install, which counts as success.
        if (requirementsFiles.Count == 0) return true;

        // A skill directory is required because the environment lives under it. Without one the
        // method refuses to fall back to a shared interpreter and reports failure.
        if (string.IsNullOrWhiteSpace(skillDir))
        {
            Log("error", $"安装 {skillName} 的 Python 依赖时缺少技能目录，拒绝写共享环境");
            return false;
        }

        // The base interpreter is only used to create the per-skill environment. Every pip command
        // below runs with the environment's own python.
        var baseExe = await GetPythonExeAsync();
        if (baseExe is null)
        {
            Log("error", $"未找到 Python 运行时，无法创建技能独立环境");
            return false;
        }

        var pythonExe = await SkillPythonEnv.EnsureAsync(skillDir, baseExe, progress, ct);
        if (pythonExe is null)
        {
            Log("error", $"创建技能独立 Python 环境失败: {SkillPythonEnv.GetDirectory(skillDir)}");
            return false;
        }

        // --- 诊断日志：Python 环境自检 ---
        var pyCheck = await QuickRunAsync(pythonExe, "-c \"print('python_ok')\"", 5);
        Log("info", $"Python 自检: {(pyCheck?.Contains("python_ok") == true ? "OK" : $"失败: {pyCheck ?? "null"}")}");
        var pipCheck = await QuickRunAsync(pythonExe, "-c \"import pip; print('pip_import_ok')\"", 10);
        Log("info", $"pip import: {(pipCheck?.Contains("pip_import_ok") == true ? "OK" : $"失败: {pipCheck ?? "null"}")}");
        var pipVer = await GetPipVersionAsync(pythonExe);
        if (pipVer != null) Log("info", $"pip 版本: {pipVer}");
        else Log("warn", "无法获取 pip 版本，可能未安装");

        // 如果 pip 未安装，自动安装
        if (!await CheckPythonModuleAsync(pythonExe, "pip"))
        {
            Log("info", "pip 模块缺失，正在安装...");
            progress?.Report("安装 pip...");
            try
            {
                // 方法1: 优先使用 ensurepip
                var ensurePsi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = "-m ensurepip --upgrade --default-pip",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                using var bootstrapProc = Process.Start(ensurePsi);
                if (bootstrapProc != null)
                    await bootstrapProc.WaitForExitAsync();
                if (!await CheckPythonModuleAsync(pythonExe, "pip"))
                {
                    // 方法2: ensurepip 不可用，使用 get-pip.py
                    var baseDirPath = Path.GetDirectoryName(pythonExe)!;
                    var getPipPath = Path.Combine(baseDirPath, "get-pip.py");
                    // A separate short-lived client with a two-minute timeout. It does not use the
                    // proxy handler of the shared client.
                    using var client = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
                    var getPipScript = await client.GetStringAsync("https://bootstrap.pypa.io/get-pip.py");
                    await File.WriteAllTextAsync(getPipPath, getPipScript);
                    var getPipPsi = new ProcessStartInfo
                    {
                        FileName = pythonExe,
                        Arguments = $"\"{getPipPath}\" --no-setuptools --no-wheel",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var getPipProc = Process.Start(getPipPsi);
                    if (getPipProc != null)
                        await getPipProc.WaitForExitAsync();
                    // 清理 get-pip.py
                    try { File.Delete(getPipPath); } catch { }
                }
                var pipInstalled = await CheckPythonModuleAsync(pythonExe, "pip");
                Log("info", pipInstalled ? "pip 安装成功" : "pip 安装失败");
            }
            catch (Exception ex)
            {
                Log("error", $"pip 安装异常: {ex.Message}");
            }
        }

        // 确保 pip 使用国内镜像
        await EnsurePipMirrorAsync(pythonExe);

        // --- 升级 pip 到最新版 ---
        try
        {
            Log("info", "升级 pip...");
            // Best-effort upgrade. stdout is drained so the child cannot block on a full pipe, and
            // the exit code is ignored.
            var upgradePipPsi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = $"-m pip install --upgrade pip -i {PipMirror} --trusted-host pypi.tuna.tsinghua.edu.cn",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            upgradePipPsi.Environment["PIP_TRUSTED_HOST"] = "pypi.tuna.tsinghua.edu.cn";
            using var bootstrapProc = Process.Start(upgradePipPsi);
            if (bootstrapProc != null)
            {
                await bootstrapProc.StandardOutput.ReadToEndAsync();
                await bootstrapProc.WaitForExitAsync();
            }
        }
        catch { /* pip upgrade is best-effort */ }

        // --- 收集所有依赖包名 ---
        var packagesToInstall = new List<string>();
        // Requirement files that do not exist are skipped silently. Blank lines, "#" comments and
        // option lines starting with "-" (such as "-r other.txt" or "-e .") are dropped. Other
        // lines such as "requests" or "pandas[excel]" are passed to pip unchanged.
        foreach (var reqFile in requirementsFiles)
        {
            if (File.Exists(reqFile))
            {
                var deps = File.ReadAllLines(reqFile)
                    .Select(l => l.Trim())
                    .Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("-"));
                packagesToInstall.AddRange(deps);
            }
        }
        // If every line was filtered out, success is returned without running pip at all.
        if (packagesToInstall.Count == 0) return true;

        // --- 逐包安装 ---
        int pkgIdx = 0;
        foreach (var pkg in packagesToInstall)
        {
            pkgIdx++;
            ct.ThrowIfCancellationRequested();

            // The progress label cuts the requirement at its first version, extra or marker
            // character. Example: "pandas[excel]" becomes "pandas", shown as "(2/5): pandas".
            progress?.Report($"安装 {skillName} ({pkgIdx}/{packagesToInstall.Count}): {pkg.Split(['=', '>', '<', '~', '!', '[', ';'], 2)[0]}");
            Log("info", $"pip install {pkg}");
            // Only a 0.0 start value is sent per package. Completion is reported through the log
            // and progress messages.
            OnProgress?.Invoke($"pip install {pkgIdx}/{packagesToInstall.Count}", 0.0);

            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes the requirement as one argument, so a line with spaces or shell
            // characters reaches pip unsplit. --no-input keeps pip from waiting for answers.
            foreach (var arg in new[] { "-m", "pip", "install", pkg, "-i", PipMirror, "--trusted-host", "pypi.tuna.tsinghua.edu.cn", "--no-cache-dir", "--no-warn-script-location", "--no-input" })
                psi.ArgumentList.Add(arg);
            psi.Environment["PYTHONUNBUFFERED"] = "1";
            // UTF-8 output settings keep the line-by-line decoding of pip output from garbling
            // non-ASCII text.
            psi.Environment["PYTHONIOENCODING"] = "utf-8";
            psi.Environment["PYTHONUTF8"] = "1";
            psi.Environment["PIP_TRUSTED_HOST"] = "pypi.tuna.tsinghua.edu.cn";

            bool success = await RunPipProcessAsync(psi, pkg, progress, ct);
            if (!success)
            {
                Log("warn", $"pip install 失败: {pkg}");
                return false;
            }
            Log("info", $"安装完成: {pkg}");
        }

        return true;
    }

    // ==================== 强超时运行 pip ====================

    /// <summary>启动 pip 进程，实时流式输出 + 每 3 秒心跳，最长等待 15 分钟</summary>
    private async Task<bool> RunPipProcessAsync(ProcessStartInfo psi, string pkgLabel, IProgress<string>? progress, CancellationToken ct)
    {
        try
        {
            using var process = Process.Start(psi)!;
            // Closing stdin means any prompt that still reads input gets end-of-stream immediately
            // instead of waiting forever.
            process.StandardInput.Close();

            var outputLines = new List<string>();
            var startTime = DateTime.Now;
            using var hbCts = new CancellationTokenSource();

            // The heartbeat stops when hbCts is cancelled below, which happens both after normal
            // completion and after a timeout.
            _ = Task.Run(async () =>
            {
                while (!hbCts.Token.IsCancellationRequested)
                {
                    try { await Task.Delay(3000, hbCts.Token); }
                    catch (OperationCanceledException) { return; }
                    var elapsed = (int)(DateTime.Now - startTime).TotalSeconds;
                    progress?.Report($"⏳ {pkgLabel} ({elapsed}s)");
                }
            }, ct);

            // Read both streams concurrently (prevents deadlock on large output)
            var readBoth = Task.WhenAll(
                Task.Run(async () =>
                {
                    while (await process.StandardError.ReadLineAsync() is { } line)
                    {
                        var trimmed = line.Trim();
                        if (trimmed.Length > 0) { lock (outputLines) outputLines.Add(trimmed); progress?.Report(trimmed); Log("debug", trimmed); }
                    }
                }, ct),
                Task.Run(async () =>
                {
                    while (await process.StandardOutput.ReadLineAsync() is { } line)
                    {
                        var trimmed = line.Trim();
                        if (trimmed.Length > 0) { lock (outputLines) outputLines.Add(trimmed); progress?.Report(trimmed); Log("debug", $"[o] {trimmed}"); }
                    }
                }, ct)
            );

            // The 15 minutes are measured until both streams reach end-of-stream, which normally
            // happens when the child exits.
            var timeout = Task.Delay(TimeSpan.FromMinutes(15));
            var completed = await Task.WhenAny(readBoth, timeout);
            hbCts.Cancel();

            if (completed == timeout)
            {
                Log("warn", $"❌ {pkgLabel}: pip 超过 15 分钟未完成，已终止");
                try { process.Kill(true); } catch { }
                return false;
            }

            // End-of-stream on both pipes does not yet make ExitCode readable, so the method still
            // waits for the process to exit, and the caller's token can abort that wait.
            await process.WaitForExitAsync(ct);

            if (process.ExitCode != 0)
            {
                // Lines from both streams arrive interleaved in the list in arrival order. The
                // last three are joined with " | " as a short failure summary.
                Log("warn", $"❌ {pkgLabel}: {string.Join(" | ", outputLines.TakeLast(3))}");
                return false;
            }

            Log("info", $"✅ {pkgLabel}");
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log("error", $"pip异常: {ex.Message}");
            return false;
        }
    }

    // ==================== Node.js 依赖安装 ====================

    /// <summary>安装 Node.js 依赖 - 运行 npm install 在技能的 tools/ 目录下</summary>
    public async Task<bool> InstallNodeDepsAsync(
        string skillName,
        string? packageJsonPath,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        if (string.IsNullOrEmpty(packageJsonPath) || !File.Exists(packageJsonPath))
        {
            Log("info", $"{skillName}: 未提供 tools/package.json，跳过 Node 依赖安装");
            return true; // No package.json means no deps needed
        }

        // Ensure npm is available
        var npmExe = await GetNpmExeAsync(progress);
        if (npmExe is null)
        {
            Log("warn", "未找到 Node.js/npm，跳过 Node.js 依赖安装。技能部分功能可能不可用。");
            return false;
        }

        // Ensure npm registry is set to a Chinese mirror
        await EnsureNpmMirrorAsync(npmExe);

        // The directory that holds package.json is both the --prefix and the working directory, so
        // node_modules is created beside package.json.
        var toolsDir = Path.GetDirectoryName(packageJsonPath)!;
        progress?.Report($"安装 {skillName} Node.js 依赖 (npm install)...");
        Log("info", $"npm install --prefix {toolsDir}");

        var nodeModulesDir = Path.Combine(toolsDir, "node_modules");
        OnProgress?.Invoke("npm install", 0.0);

        // 构建 PATH 前缀（如果使用内置 npm，确保 child exec 也能找到 node.exe）
        string? pathEnvOverride = null;
        // With the bundled npm, its folder is put first on PATH so that scripts npm runs which
        // call "node" find the bundled node.exe. The separator is the Windows ";".
        if (npmExe != "npm" && Directory.Exists(NodeJsDir))
        {
            var currentPath = Environment.GetEnvironmentVariable("PATH") ?? "";
            pathEnvOverride = NodeJsDir + ";" + currentPath;
        }

        bool useForce = false;
        // Example: attempt 1 exits 1 with "EBUSY" in stderr, so node_modules is cleaned, the loop
        // waits 1 s, and attempt 2 runs with --force. If attempt 2 also fails, false is returned.
        // A non-retryable error on attempt 1 returns false immediately without retrying.
        for (int attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                var forceFlag = useForce ? " --force" : "";
                var psi = new ProcessStartInfo
                {
                    FileName = npmExe == "npm" ? "npm" : npmExe,
                    Arguments = $"install --prefix \"{toolsDir}\" --registry {NpmMirror} --no-audit --no-fund{forceFlag}",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = toolsDir,
                };
                if (pathEnvOverride != null)
                    psi.EnvironmentVariables["PATH"] = pathEnvOverride;

                using var process = Process.Start(psi)!;
                // stderr is read to the end first and only its tail is kept, for the log and the
                // retry decision. stdout is then drained and discarded.
                var stderrTail = await ReadWithTailAsync(process.StandardError, 500, ct);
                await ReadAndDiscardAsync(process.StandardOutput, ct);
                await process.WaitForExitAsync(ct);

                if (process.ExitCode == 0)
                {
                    OnProgress?.Invoke("npm install", 1.0);
                    Log("info", $"[{skillName}] npm install 成功 (exit=0, 第 {attempt} 次尝试)，node_modules: {nodeModulesDir}");
                    return true;
                }

                // Attempt retry on retryable errors
                if (attempt == 1 && IsNpmRetryable(stderrTail))
                {
                    Log("warn", $"[{skillName}] npm 安装失败 (exit={process.ExitCode})，清理后重试: {stderrTail}");
                    TryCleanNodeModules(nodeModulesDir);
                    useForce = true;
                    await Task.Delay(1000, ct);
                    continue;
                }

                Log("warn", $"[{skillName}] npm install 失败 (exit={process.ExitCode}, 第 {attempt} 次尝试): {stderrTail}");
                return false;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                if (attempt == 1)
                {
                    Log("warn", $"[{skillName}] npm install 异常，重试: {ex.Message}");
                    TryCleanNodeModules(nodeModulesDir);
                    useForce = true;
                    await Task.Delay(1000, ct);
                    continue;
                }
                Log("error", $"[{skillName}] npm install 失败: {ex.Message}");
                return false;
            }
        }
        // Every branch of the second attempt returns, so this line is reached only in form; it
        // satisfies the compiler.
        return false;
    }

    // ==================== Playwright 浏览器安装 ====================

    public async Task<bool> InstallPlaywrightAsync(
        string skillName,
        string skillDir,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        var pythonExe = SkillPythonEnv.GetExistingPython(skillDir);
        if (pythonExe is null)
        {
            var baseExe = await GetPythonExeAsync();
            if (baseExe is not null) pythonExe = await SkillPythonEnv.EnsureAsync(skillDir, baseExe, progress, ct);
        }
        if (pythonExe is null)
        {
            Log("warn", "技能独立 Python 环境不可用，跳过 Playwright 浏览器安装");
            return false;
        }

        // --- 先确保 playwright Python 包已安装 ---
        var checkPsi = new ProcessStartInfo
        {
            FileName = pythonExe,
            Arguments = "-c \"import playwright.sync_api; print('ok')\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var checkProc = Process.Start(checkPsi);
            var checkOut = await checkProc!.StandardOutput.ReadToEndAsync();
            await checkProc.WaitForExitAsync(ct);
            // Any output containing "ok" counts as installed. A failed import prints to stderr,
            // which is not read, so stdout stays empty in that case.
            if (!checkOut.Contains("ok"))
            {
                Log("info", "Playwright Python 包未安装，先安装...");
                var pipPsi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    Arguments = $"-m pip install playwright -i {PipMirror} --disable-pip-version-check",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var pipProc = Process.Start(pipPsi);
                _ = await pipProc!.StandardOutput.ReadToEndAsync();
                _ = await pipProc.StandardError.ReadToEndAsync();
                await pipProc.WaitForExitAsync(ct);
            }
        }
        catch (Exception ex)
        {
            Log("warn", $"pip install process failed: {ex.Message}");
        }

        // --- 安装 Chromium ---
        progress?.Report($"安装 {skillName} Playwright Chromium（约150MB，使用国内镜像）...");
        Log("info", $"playwright install chromium (mirror: {PlaywrightMirror})");
        OnProgress?.Invoke("playwright install", 0.0);

        var psi = new ProcessStartInfo
        {
            FileName = pythonExe,
            Arguments = "-m playwright install chromium",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Playwright reads this variable to decide where browser archives are downloaded from.
        psi.Environment["PLAYWRIGHT_DOWNLOAD_HOST"] = PlaywrightMirror;

        try
        {
            using var process = Process.Start(psi)!;
            var stderrTail = await ReadWithTailAsync(process.StandardError, 500, ct);
            await ReadAndDiscardAsync(process.StandardOutput, ct);
            await process.WaitForExitAsync(ct);

            // The 1.0 progress value is sent whether or not the command succeeded, so listeners
            // see the step end in both cases.
            OnProgress?.Invoke("playwright install", 1.0);
            if (process.ExitCode == 0)
            {
                Log("info", "Playwright Chromium 安装完成");
                return true;
            }
            Log("warn", $"playwright install 退出码 {process.ExitCode}: {stderrTail}");
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log("error", $"Playwright 安装失败: {ex.Message}");
            return false;
        }
    }

    // ==================== Python/Node 版本检测 ====================

    private static bool _pythonDeployAttempted;
    private static bool _nodeDeployAttempted;
    private static bool _npmMirrorConfigured;
    private static readonly SemaphoreSlim _deployLock = new(1, 1);

    private static bool? _nodeAvailableCache;
    private static DateTime _nodeCheckTime;

    /// <summary>
    /// Resolution order. With source "system", "python" then "python3" are tried on PATH, and if
    /// neither answers the search falls through. Next the bundled archive is deployed once if its
    /// version marker is missing or different. Then the embedded interpreter is probed. With source
    /// "builtin" the installer runs and the probe is repeated. Example: source "system", no Python
    /// on PATH, embedded interpreter present, so the embedded path is returned.
    /// </summary>
    public static async Task<string?> GetPythonExeAsync(IProgress<string>? progress = null)
    {
        var config = Models.RuntimeEnvironmentConfig.Load();
        if (config.PythonSource == "system")
        {
            if (await IsCmdAvailable("python")) return "python";
            if (await IsCmdAvailable("python3")) return "python3";
        }

        // Double-checked flag. The outer test skips the semaphore after the first attempt, and the
        // inner test stops a caller that waited on the semaphore from deploying again. The flag is
        // set before deploying, so a failed deployment is not retried in this process.
        if (!_pythonDeployAttempted)
        {
            var bundledZip = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.FindZip("python");
            if (bundledZip != null)
            {
                await _deployLock.WaitAsync();
                try
                {
                    if (!_pythonDeployAttempted)
                    {
                        _pythonDeployAttempted = true;
                        try
                        {
                            var version = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.ParseVersion(bundledZip, "python");
                            // IsDeployed compares the version parsed from the bundled archive name
                            // with the marker in the target folder, so a newer bundled archive
                            // causes a fresh deployment.
                            if (!AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.IsDeployed(AcademicPaperAssistant.Services.Infrastructure.PythonEnvironment.EmbeddedPythonDir, version, "python.exe"))
                            {
                                progress?.Report("正在部署内置 Python 运行时...");
                                Log("info", "内置 Python 版本标记缺失或版本不符，触发部署");
                                await AcademicPaperAssistant.Services.Infrastructure.EmbeddedPythonInstaller.InstallAsync(progress);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("warn", "内置 Python 版本检查失败: " + ex.Message);
                        }
                    }
                }
                finally { _deployLock.Release(); }
            }
        }

        var embedded = AcademicPaperAssistant.Services.Infrastructure.PythonEnvironment.EmbeddedPythonExe;
        var embeddedOk = File.Exists(embedded);
        // The cheap existence check runs first, so a process is launched only when the file is
        // there.
        if (embeddedOk) embeddedOk = await IsCmdAvailable(embedded);
        if (embeddedOk)
            return embedded;

        if (config.PythonSource == "builtin")
        {
            progress?.Report("正在安装内置 Python 运行时...");
            Log("info", "开始安装内置 Python...");
            try
            {
                await AcademicPaperAssistant.Services.Infrastructure.EmbeddedPythonInstaller.InstallAsync(progress);
                var okAfter = File.Exists(embedded);
                if (okAfter) okAfter = await IsCmdAvailable(embedded);
                if (okAfter)
                {
                    Log("info", "内置 Python 安装完成");
                    return embedded;
                }
            }
            catch (Exception ex)
            {
                Log("error", "内置 Python 安装失败: " + ex.Message);
            }
        }

        return null;
    }

    /// <summary>
    /// A read-only probe that never extracts or downloads anything. With source "system" it answers
    /// only from PATH and never falls back to the bundled runtime. In the other case both branches
    /// end by probing NodeExe, so the answer is whether the bundled node.exe exists and runs.
    /// </summary>
    public static async Task<string?> ProbeNodeExeAsync()
    {
        var config = Models.RuntimeEnvironmentConfig.Load();
        if (config.NodeSource == "system")
        {
            if (await IsCmdAvailable("node"))
                return "node";
            return null;
        }

        var bundledNodeZip = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.FindZip("node");
        if (bundledNodeZip != null && !_nodeDeployAttempted)
        {
            try
            {
                var version = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.ParseVersion(bundledNodeZip, "node");
                if (AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.IsDeployed(NodeJsDir, version, "node.exe"))
                {
                    var nodeOk = File.Exists(NodeExe);
                    if (nodeOk) nodeOk = await IsCmdAvailable(NodeExe);
                    return nodeOk ? NodeExe : null;
                }
            }
            catch { }
        }

        var embedded = File.Exists(NodeExe);
        if (embedded) embedded = await IsCmdAvailable(NodeExe);
        return embedded ? NodeExe : null;
    }

    /// <summary>
    /// Same order as GetPythonExeAsync. The system PATH comes first, then a one-time extraction of
    /// the bundled archive when its version marker differs, then a probe of the bundled node.exe,
    /// then, for source "builtin", a download through InstallNodeRuntimeAsync. With source "system"
    /// and no node on PATH it still falls through to the bundled copy.
    /// </summary>
    public static async Task<string?> GetNodeExeAsync(IProgress<string>? progress = null)
    {
        var config = Models.RuntimeEnvironmentConfig.Load();
        if (config.NodeSource == "system")
        {
            if (await IsCmdAvailable("node"))
                return "node";
        }

        if (!_nodeDeployAttempted)
        {
            var bundledNodeZip = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.FindZip("node");
            if (bundledNodeZip != null)
            {
                await _deployLock.WaitAsync();
                try
                {
                    if (!_nodeDeployAttempted)
                    {
                        _nodeDeployAttempted = true;
                        try
                        {
                            var version = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.ParseVersion(bundledNodeZip, "node");
                            if (!AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.IsDeployed(NodeJsDir, version, "node.exe"))
                            {
                                progress?.Report("正在部署内置 Node.js 运行时...");
                                Log("info", "内置 Node.js 版本标记缺失或版本不符，触发部署");
                                // Extraction runs on the thread pool so the calling thread is not
                                // held by the archive work.
                                var deployed = await System.Threading.Tasks.Task.Run(() =>
                                    AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.TryExtract(bundledNodeZip, NodeJsDir, version)).ConfigureAwait(false);
                                if (deployed)
                                {
                                    Log("info", "内置 Node.js " + version + " 部署完成");
                                    NodeVersion = await GetNodeVersionAsync(NodeExe);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log("warn", "内置 Node.js 版本检查失败: " + ex.Message);
                        }
                    }
                }
                finally { _deployLock.Release(); }
            }
        }

        var embeddedOk = File.Exists(NodeExe);
        if (embeddedOk) embeddedOk = await IsCmdAvailable(NodeExe);
        if (embeddedOk)
            return NodeExe;

        if (config.NodeSource == "builtin")
        {
            progress?.Report("正在下载 Node.js 运行时...");
            if (await Instance.InstallNodeRuntimeAsync(progress) && File.Exists(NodeExe)) return NodeExe;
        }

        return null;
    }

    /// <summary>
    /// With a system node, it uses "npm" from PATH, or looks for npm.cmd then npm in the folder
    /// where "where node" finds node. If none is found, it falls back to the bundled npm.cmd. The
    /// bundled npm gets the mirror configured once per process before it is first returned.
    /// </summary>
    public static async Task<string?> GetNpmExeAsync(IProgress<string>? progress = null)
    {
        var nodeExe = await GetNodeExeAsync(progress);
        if (nodeExe is null) return null;

        if (nodeExe == "node")
        {
            if (await IsCmdAvailable("npm"))
                return "npm";

            var nodeDir = await FindNodeDirAsync("node");
            if (nodeDir != null)
            {
                var candidate = Path.Combine(nodeDir, "npm.cmd");
                if (File.Exists(candidate)) return candidate;
                candidate = Path.Combine(nodeDir, "npm");
                if (File.Exists(candidate)) return candidate;
            }
        }

        if (File.Exists(NpmCmd))
        {
            if (!_npmMirrorConfigured)
            {
                await ConfigureNpmMirrorAsync(NodeExe, progress);
                _npmMirrorConfigured = true;
            }
            return NpmCmd;
        }
        return null;
    }

    /// <summary>
    /// Uses the Windows "where" command and takes the first line of its output. Example: output
    /// "C:\a\node.exe\r\nC:\b\node.exe" gives "C:\a". It returns null on a non-zero exit, when the
    /// listed file does not exist, or on any exception.
    /// </summary>
    private static async Task<string?> FindNodeDirAsync(string cmd)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "where",
                Arguments = cmd,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0) return null;
            var first = stdout.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim();
            if (first != null && File.Exists(first))
                return Path.GetDirectoryName(first);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// True only if "&lt;cmd&gt; --version" exits with code 0 within 10 seconds. A timeout throws
    /// OperationCanceledException, which is caught and counts as unavailable, the same as a failed
    /// start.
    /// </summary>
    private static async Task<bool> IsCmdAvailable(string cmdPath)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = cmdPath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(psi);
            if (process == null) return false;
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await process.WaitForExitAsync(timeoutCts.Token);
            return process.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Synchronous check cached for two minutes, for true and false alike. With source "builtin"
    /// only the existence of node.exe is checked and nothing is launched. Otherwise "node
    /// --version" is run. Example: false at time t stays false until t+2 min, unless
    /// InstallNodeRuntimeAsync or a config change resets the cache first.
    /// </summary>
    public static bool IsNodeAvailable()
    {
        if (_nodeAvailableCache.HasValue && (DateTime.Now - _nodeCheckTime).TotalMinutes < 2)
            return _nodeAvailableCache.Value;

        var config = Models.RuntimeEnvironmentConfig.Load();
        string? nodePath = null;
        if (config.NodeSource == "builtin")
        {
            if (File.Exists(NodeExe)) nodePath = NodeExe;
        }
        else
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "node",
                    Arguments = "--version",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                // If the process has not exited after 5 seconds, reading ExitCode throws. The
                // catch then leaves nodePath null, so a slow start counts as unavailable.
                p?.WaitForExit(5000);
                if (p?.ExitCode == 0) nodePath = "node";
            }
            catch { }
        }

        if (nodePath != null)
        {
            _nodeAvailableCache = true;
            _nodeCheckTime = DateTime.Now;
            // Version and registry are filled in the background, so this method returns without
            // waiting. Callers reading NodeVersion right away may still see null.
            _ = Task.Run(async () =>
            {
                NodeVersion = await GetNodeVersionAsync(nodePath);
                NpmRegistry = await GetNpmRegistryAsync(nodePath);
            });
            return true;
        }

        _nodeCheckTime = DateTime.Now;
        _nodeAvailableCache = false;
        NodeVersion = null;
        NpmRegistry = null;
        return false;
    }

    /// <summary>
    /// Returns the trimmed stdout of "--version" without checking the exit code, or null if the
    /// process could not start or threw.
    /// </summary>
    private static async Task<string?> GetNodeVersionAsync(string nodePath)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = nodePath,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return stdout?.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// With "node" the npm on PATH is used. For any other path the bundled npm.cmd is used, and
    /// null is returned if that file does not exist.
    /// </summary>
    private static async Task<string?> GetNpmRegistryAsync(string nodePath)
    {
        try
        {
            var npmPath = nodePath == "node" ? "npm" : NpmCmd;
            if (!File.Exists(npmPath) && nodePath != "node") return null;
            var psi = new ProcessStartInfo
            {
                FileName = npmPath,
                Arguments = "config get registry",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return stdout?.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Three stages. If a working node.exe is already present, the display values are refreshed and
    /// true is returned. Otherwise the bundled archive is extracted if present; on success the
    /// cache is set to true and the mirror is configured. Otherwise each download URL is tried in
    /// turn.
    /// </summary>
    public async Task<bool> InstallNodeRuntimeAsync(IProgress<string>? progress = null)
    {
        if (File.Exists(NodeExe) && await IsCmdAvailable(NodeExe))
        {
            Log("info", "Node.js 运行时已存在，跳过安装");
            NodeVersion = await GetNodeVersionAsync(NodeExe);
            NpmRegistry = await GetNpmRegistryAsync(NodeExe);
            return true;
        }

        var bundledNodeZip = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.FindZip("node");
        if (bundledNodeZip != null)
        {
            try
            {
                var version = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.ParseVersion(bundledNodeZip, "node");
                bool deployed = AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.IsDeployed(NodeJsDir, version, "node.exe");
                if (!deployed)
                {
                    deployed = await System.Threading.Tasks.Task.Run(() =>
                        AcademicPaperAssistant.Services.Infrastructure.BundledRuntime.TryExtract(bundledNodeZip, NodeJsDir, version)).ConfigureAwait(false);
                }
                // A deployment that already matches the version marker also counts as deployed
                // here. The mirror is configured again and true is returned.
                if (deployed)
                {
                    Log("info", "内置 Node.js " + version + " 部署完成");
                    _nodeAvailableCache = true;
                    _nodeCheckTime = DateTime.Now;
                    NodeVersion = await GetNodeVersionAsync(NodeExe);
                    NpmRegistry = await GetNpmRegistryAsync(NodeExe);
                    await ConfigureNpmMirrorAsync(NodeExe, progress);
                    NodeDownloadProgress?.Invoke(1.0, "安装完成");
                    return true;
                }
                // After a failed extraction, an existing target folder is taken as locked or
                // damaged, so no download is attempted into it. Only a missing folder falls
                // through to downloading.
                if (Directory.Exists(NodeJsDir))
                {
                    Log("warn", "内置 Node.js 部署失败：目录被占用或磁盘错误，跳过本次安装");
                    return false;
                }
                Log("warn", "内置 Node.js 解压失败，回退联网下载");
            }
            catch (Exception ex)
            {
                Log("warn", "内置 Node.js 部署异常: " + ex.Message);
            }
        }

        // The cache is cleared so the next IsNodeAvailable call probes again after the download
        // instead of returning a stale answer.
        _nodeAvailableCache = null;
        NodeVersion = null;
        NpmRegistry = null;

        Directory.CreateDirectory(NodeJsDir);

        for (int urlIdx = 0; urlIdx < NodeDownloadUrls.Length; urlIdx++)
        {
            var url = NodeDownloadUrls[urlIdx];
            var label = new Uri(url).Host;
            // The label depends only on the index, for example index 1 gives the second label, and
            // any index of 4 or more gives the last one.
            var sourceLabel = urlIdx switch { 0 => "华为云镜像", 1 => "npmmirror 镜像", 2 => "腾讯云镜像", 3 => "npmmirror (旧路径)", _ => "Node.js 官方源" };
            progress?.Report($"尝试从 {sourceLabel} ({label}) 下载 Node.js {DefaultNodeVersion}...");
            Log("info", $"下载 Node.js: {url}");

            var zipPath = Path.Combine(NodeJsDir, $"node-{DefaultNodeVersion}-win-x64.zip");

            try
            {
                NodeDownloadProgress?.Invoke(0.0, $"正在连接 {sourceLabel}...");
                // ResponseHeadersRead streams the body to disk in 8 KB blocks instead of buffering
                // the whole archive in memory.
                var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                if (!response.IsSuccessStatusCode)
                {
                    Log("warn", $"HTTP {response.StatusCode}: {label}");
                    continue;
                }

                // Without a Content-Length header, totalBytes is -1 and no percentage is reported.
                // Example: with 31,457,280 bytes total and 15,728,640 read, 0.5 is reported.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = File.Create(zipPath))
                {
                    var buffer = new byte[8192];
                    long readTotal = 0;
                    int read;
                    while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read);
                        readTotal += read;
                        if (totalBytes > 0)
                        {
                            var pct = (double)readTotal / totalBytes;
                            OnProgress?.Invoke("下载 Node.js", pct);
                            NodeDownloadProgress?.Invoke(pct, $"从 {sourceLabel} 下载中...");
                        }
                    }
                    await fileStream.FlushAsync();
                    // Integer division in MB, so 31,457,280 bytes is logged as 30MB and anything
                    // under 1 MB is logged as 0MB.
                    Log("info", $"Node.js 下载完成 ({readTotal / 1024 / 1024}MB)");
                }

                NodeDownloadProgress?.Invoke(1.0, "解压中...");
                progress?.Report("正在解压 Node.js...");
                var tempDir = Path.Combine(NodeJsDir, "_extract_temp");
                // ExtractToDirectory without overwrite throws on files that already exist, so
                // leftovers from an earlier failed run are removed first.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                ZipFile.ExtractToDirectory(zipPath, tempDir);
                File.Delete(zipPath);

                // The archive normally holds one top-level folder. Its contents are moved up into
                // NodeJsDir, replacing entries with the same name. If there is no subfolder, the
                // temp root itself is used.
                var nodeDir = Directory.GetDirectories(tempDir).FirstOrDefault() ?? tempDir;
                foreach (var item in Directory.GetFileSystemEntries(nodeDir))
                {
                    var dest = Path.Combine(NodeJsDir, Path.GetFileName(item));
                    if (Directory.Exists(item))
                    {
                        if (Directory.Exists(dest)) Directory.Delete(dest, true);
                        Directory.Move(item, dest);
                    }
                    else
                    {
                        if (File.Exists(dest)) File.Delete(dest);
                        File.Move(item, dest);
                    }
                }
                Directory.Delete(tempDir, true);

                // If node.exe is missing or does not run after moving, no exception is raised and
                // the loop simply continues with the next URL.
                var success = File.Exists(NodeExe);
                if (success && await IsCmdAvailable(NodeExe))
                {
                    Log("info", "Node.js 运行时安装成功");
                    NodeVersion = await GetNodeVersionAsync(NodeExe);
                    await ConfigureNpmMirrorAsync(NodeExe, progress);
                    NpmRegistry = await GetNpmRegistryAsync(NodeExe);
                    NodeDownloadProgress?.Invoke(1.0, "安装完成");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log("warn", $"从 {sourceLabel} ({label}) 下载失败: {ex.Message}");
                // Any failure for one source removes the partial archive, so the next source
                // starts with a fresh file.
                try { if (File.Exists(zipPath)) File.Delete(zipPath); } catch { }
            }
        }

        Log("error", "Node.js 运行时安装失败：所有下载源均不可用");
        NodeDownloadProgress?.Invoke(0.0, "安装失败");
        return false;
    }

    // npm registry 常量
    private const string NpmMirror = "https://registry.npmmirror.com";

    /// <summary>配置 npm 使用国内镜像源</summary>
    public static async Task ConfigureNpmMirrorAsync(string nodeExePath, IProgress<string>? progress = null)
    {
        try
        {
            string npmPath;
            if (nodeExePath == "node")
                npmPath = "npm";  // from system PATH
            else if (File.Exists(NpmCmd))
                npmPath = NpmCmd;
            else
                return;

            progress?.Report("配置 npm 国内源...");
            Log("info", "npm config set registry https://registry.npmmirror.com");

            var psi = new ProcessStartInfo
            {
                FileName = npmPath,
                Arguments = "config set registry https://registry.npmmirror.com",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                await proc.StandardOutput.ReadToEndAsync();
                await proc.StandardError.ReadToEndAsync();
                await proc.WaitForExitAsync();
                if (proc.ExitCode == 0)
                {
                    Log("info", "npm 源已设置为 https://registry.npmmirror.com");
                    NpmRegistry = NpmMirror;
                }
                else
                {
                    Log("warn", "npm 源配置失败，将使用默认源");
                }
            }
        }
        catch (Exception ex)
        {
            Log("warn", $"npm 源配置异常: {ex.Message}");
        }
    }

    // ==================== Ingest / Install ====================

    public async Task CheckDependenciesAsync(AgentSkillInfo skillInfo)
    {
        var deps = skillInfo.Dependencies;
        var name = skillInfo.Manifest.DisplayName ?? skillInfo.Manifest.Name;

        if (deps.PythonRequirementsFiles.Count > 0)
        {
            deps.PythonState = DependencyState.Checking;
            Log("info", $"检测 {name} Python 依赖...");
            var (state, missing) = await CheckPythonDepsAsync(skillInfo.InstallDir, deps.PythonRequirementsFiles);
            deps.PythonState = state;
            deps.MissingPythonPackages = missing;
            Log("info", $"{name} Python 依赖: {deps.PythonState}{(missing.Count > 0 ? " (缺失: " + string.Join(", ", missing) + ")" : "")}");
        }
        else deps.PythonState = DependencyState.NotRequired;

        if (deps.RequiresNodeJs)
        {
            deps.NodeState = DependencyState.Checking;
            Log("info", $"检测 {name} Node 依赖...");
            // Node is checked whenever it is required. An empty package.json list gives
            // NotRequired.
            var (state, missing) = await CheckNodeDepsAsync(deps.NodePackageJsonPaths);
            deps.NodeState = state;
            deps.MissingNodeModules = missing;
            Log("info", $"{name} Node 依赖: {deps.NodeState}{(missing.Count > 0 ? " (缺失: " + string.Join(", ", missing.Select(Path.GetFileName)) + ")" : "")}");
        }
        else deps.NodeState = DependencyState.NotRequired;

        if (deps.RequiresPlaywright)
        {
            deps.PlaywrightState = DependencyState.Checking;
            Log("info", $"检测 {name} Playwright...");
            deps.PlaywrightState = await CheckPlaywrightAsync(skillInfo.InstallDir);
            Log("info", $"{name} Playwright: {deps.PlaywrightState}");
        }
        else deps.PlaywrightState = DependencyState.NotRequired;

        if (skillInfo.InstallState != SkillInstallState.Installed &&
            (deps.PythonState == DependencyState.Installed || deps.PythonState == DependencyState.NotRequired) &&
            (deps.NodeState == DependencyState.Installed || deps.NodeState == DependencyState.NotRequired) &&
            (deps.PlaywrightState == DependencyState.Installed || deps.PlaywrightState == DependencyState.NotRequired))
        {
            skillInfo.InstallState = SkillInstallState.Installed;
            skillInfo.LastInstallTime = DateTime.Now;
        }

        SkillRegistry.UpdateSkillState(skillInfo);
        SkillRegistry.NotifySkillsChanged();
    }

    /// <summary>
    /// The skill is enabled before anything is installed. Python, Node and Playwright are installed
    /// in that order, with cancellation checked after the first two. Example: Python succeeds, one
    /// of two package.json installs fails, Playwright fails, so Node is recorded as Installed,
    /// Playwright as Failed, the skill as PartialInstalled, and false is returned.
    /// </summary>
    public async Task<bool> InstallSkillAsync(AgentSkillInfo skillInfo, IProgress<string>? progress, CancellationToken ct = default)
    {
        skillInfo.InstallState = SkillInstallState.Installing;
        SkillRegistry.SetSkillEnabled(skillInfo.Manifest.Name, true);
        Log("info", $"开始安装技能: {skillInfo.Manifest.DisplayName ?? skillInfo.Manifest.Name}");
        var deps = skillInfo.Dependencies;
        var name = skillInfo.Manifest.DisplayName ?? skillInfo.Manifest.Name;

        // 记录各依赖的安装结果
        bool pythonOk = true, nodeOk = true, playwrightOk = true;

        if (deps.PythonRequirementsFiles.Count > 0)
        {
            deps.PythonState = DependencyState.Installing;
            progress?.Report("安装 Python 依赖...");
            pythonOk = await InstallPythonDepsAsync(name, skillInfo.InstallDir, deps.PythonRequirementsFiles, progress, ct);
            deps.PythonState = pythonOk ? DependencyState.Installed : DependencyState.Failed;
        }
        ct.ThrowIfCancellationRequested();

        // Requiring Node is not enough on its own; at least one package.json path must also exist
        // for this stage to run.
        if (deps.RequiresNodeJs && deps.NodePackageJsonPaths.Count > 0)
        {
            deps.NodeState = DependencyState.Installing;
            progress?.Report("安装 Node.js 依赖...");
            // The loop continues after a failing package.json, so every tools folder gets an
            // install attempt.
            foreach (var pkgPath in deps.NodePackageJsonPaths)
            {
                if (!await InstallNodeDepsAsync(name, pkgPath, progress, ct))
                    nodeOk = false;
            }
            deps.NodeState = DependencyState.Installed; // always mark as installed
            if (!nodeOk)
                Log("warn", "部分 Node.js 依赖安装失败，技能可正常使用，但图表渲染等增强功能可能受限");
            nodeOk = true; // treat as always OK for skill state
        }
        ct.ThrowIfCancellationRequested();

        // No cancellation check follows this stage, so a cancellation raised during Playwright
        // surfaces only through the install call itself.
        if (deps.RequiresPlaywright)
        {
            deps.PlaywrightState = DependencyState.Installing;
            progress?.Report("安装 Playwright 浏览器...");
            playwrightOk = await InstallPlaywrightAsync(name, skillInfo.InstallDir, progress, ct);
            deps.PlaywrightState = playwrightOk ? DependencyState.Installed : DependencyState.Failed;
        }

        bool allOk = pythonOk && nodeOk && playwrightOk;
        skillInfo.InstallState = allOk ? SkillInstallState.Installed : SkillInstallState.PartialInstalled;
        skillInfo.LastInstallTime = DateTime.Now;
        SkillRegistry.UpdateSkillState(skillInfo);
        SkillRegistry.NotifySkillsChanged();
        Log("info", allOk ? $"技能 {name} 安装完成" : $"技能 {name} 安装完成（部分依赖未成功，已标注）");
        return allOk;
    }

    // ==================== Ingest / Install ====================

    private async Task<(DependencyState State, List<string> Missing)> CheckPythonDepsAsync(string? skillDir, List<string> requirementsFiles)
    {
        var missing = new List<string>();
        if (requirementsFiles.Count == 0) return (DependencyState.NotRequired, missing);

        var pythonExe = string.IsNullOrWhiteSpace(skillDir)
            ? null
            : SkillPythonEnv.GetExistingPython(skillDir);
        if (pythonExe == null) return (DependencyState.Missing, missing);

        var packages = new List<string>();
        foreach (var reqFile in requirementsFiles)
        {
            if (File.Exists(reqFile))
            {
                try
                {
                    var deps = File.ReadAllLines(reqFile)
                        .Select(l => l.Trim())
                        .Where(l => l.Length > 0 && !l.StartsWith("#") && !l.StartsWith("-"))
                        .Select(l => l.Split(['=', '>', '<', '~', '!', '[', ';'], 2)[0].Trim())
                        .Where(p => p.Length > 0);
                    packages.AddRange(deps);
                }
                catch { missing.Add(Path.GetFileName(reqFile)); }
            }
        }

        // With no parsed packages, the result is Missing only if some file could not be read, and
        // Installed otherwise.
        if (packages.Count == 0)
            return missing.Count > 0 ? (DependencyState.Missing, missing) : (DependencyState.Installed, missing);

        foreach (var pkg in packages)
        {
            try
            {
                // 用 pip show 按发行包名检查是否已安装
                var psi = new ProcessStartInfo
                {
                    FileName = pythonExe,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var arg in new[] { "-m", "pip", "show", pkg })
                    psi.ArgumentList.Add(arg);
                using var proc = Process.Start(psi);
                if (proc == null) { missing.Add(pkg); continue; }
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await proc.WaitForExitAsync(timeoutCts.Token);
                if (proc.ExitCode != 0)
                    missing.Add(pkg);
            }
            catch { missing.Add(pkg); }
        }

        return missing.Count > 0 ? (DependencyState.Missing, missing) : (DependencyState.Installed, missing);
    }

    /// <summary>
    /// Only checks that a node_modules folder exists beside each package.json; its contents are not
    /// inspected. The missing list holds the tools directories, and the caller logs only their last
    /// path segment.
    /// </summary>
    private async Task<(DependencyState State, List<string> Missing)> CheckNodeDepsAsync(List<string> packageJsonPaths)
    {
        var missing = new List<string>();
        if (packageJsonPaths.Count == 0) return (DependencyState.NotRequired, missing);

        foreach (var pkgPath in packageJsonPaths)
        {
            var toolsDir = Path.GetDirectoryName(pkgPath)!;
            if (!Directory.Exists(Path.Combine(toolsDir, "node_modules")))
                missing.Add(toolsDir);
        }

        return missing.Count > 0 ? (DependencyState.Missing, missing) : (DependencyState.Installed, missing);
    }

    /// <summary>
    /// Checks only that the playwright Python package imports in the skill environment. Whether a
    /// browser has been downloaded is not checked.
    /// </summary>
    private async Task<DependencyState> CheckPlaywrightAsync(string skillDir)
    {
        var pythonExe = SkillPythonEnv.GetExistingPython(skillDir);
        if (pythonExe == null) return DependencyState.Missing;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = "-c \"import playwright.sync_api; print('ok')\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc == null) return DependencyState.Missing;
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return stdout.Contains("ok") ? DependencyState.Installed : DependencyState.Missing;
        }
        catch { return DependencyState.Missing; }
    }

    /// <summary>从本地 Skill 目录导入技能（复制到 skills/ 并注册）</summary>
    public async Task<AgentSkillInfo?> IngestFromDirectoryAsync(string sourceDir, IProgress<string>? progress = null)
    {
        // Cleared first so that a value left over from an earlier attempt is not shown for this
        // one.
        LastInstallError = null;
        var manifestPath = Path.Combine(sourceDir, "SKILL.md");
        if (!File.Exists(manifestPath))
        {
            LastInstallError = $"目录中未找到 SKILL.md: {sourceDir}";
            Log("error", LastInstallError);
            return null;
        }

        var manifest = SkillRegistry.ParseSkillMd(manifestPath);
        if (manifest == null)
        {
            LastInstallError = "SKILL.md 解析失败";
            Log("error", LastInstallError);
            return null;
        }

        if (string.IsNullOrWhiteSpace(manifest.Name))
        {
            LastInstallError = "SKILL.md 中缺少 name 字段";
            Log("error", LastInstallError);
            return null;
        }

        if (!SkillSourcePolicy.IsSafeSkillName(manifest.Name))
        {
            LastInstallError = "SKILL.md 的 name 不是安全的单段目录名: " + manifest.Name;
            Log("error", LastInstallError);
            return null;
        }

        // 安装前整目录校验：任一文件导致目录逃逸/特殊文件/超限即整体拒绝，绝不复制
        var dirError = SkillSourcePolicy.ValidateDirectoryTree(sourceDir);
        if (dirError is not null)
        {
            LastInstallError = dirError;
            Log("error", LastInstallError);
            return null;
        }

        var targetDir = Path.Combine(SkillRegistry.SkillsDirectory, manifest.Name);
        progress?.Report($"导入技能: {manifest.DisplayName ?? manifest.Name}");

        // Replace the existing install via a staging copy; the old directory stays until the new tree is complete.
        var stagingRoot = Path.Combine(SkillRegistry.SkillsDirectory, ".staging");
        var trashRoot = Path.Combine(SkillRegistry.SkillsDirectory, ".trash");
        // "N" formatting gives 32 hex digits without hyphens, so concurrent imports get separate
        // staging and trash folders.
        var stagingDir = Path.Combine(stagingRoot, Guid.NewGuid().ToString("N"));
        var trashDir = Path.Combine(trashRoot, Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(trashRoot);
            Directory.CreateDirectory(stagingDir);
            CopyDirectoryRecursive(sourceDir, stagingDir);

            var finalCheck = SkillSourcePolicy.ValidateDirectoryTree(stagingDir);
            if (finalCheck is not null)
            {
                Log("error", finalCheck);
                // Returning from inside the try still runs the finally block, which removes the
                // staging copy.
                return null;
            }

            if (!File.Exists(Path.Combine(stagingDir, "SKILL.md")))
            {
                Log("error", "暂存目录缺少 SKILL.md，已放弃安装");
                return null;
            }

            // 最终落位前校验 manifest 中的 SHA-256 / 署名；校验失败直接中止，
            // 不影响旧目录或已安装记录
            var verify = SkillIntegrity.VerifyInstall(
                stagingDir,
                manifest.Sha256,
                manifest.Publisher,
                manifest.Signature,
                SkillIntegrity.LoadTrustedPublishers(null));
            // A failed verification stops the import here. The existing target directory and its
            // registry record have not been touched yet.
            if (verify.Error != null)
            {
                LastInstallError = verify.Error;
                Log("error", $"技能完整性校验失败: {verify.Error}");
                progress?.Report($"错误: 技能完整性校验失败 - {verify.Error}");
                return null;
            }

            // ── 能力准入：按签名情况评估技能声明的能力 ──
            var gate = SkillCapabilityPolicy.Evaluate(manifest.Capabilities, verify.Signed,
                SkillCapabilityPolicy.AllowUnsignedRisky);
            if (!gate.Allowed)
            {
                LastInstallError = gate.Reason;
                Log("error", "技能能力准入失败: " + gate.Reason);
                progress?.Report("错误: " + gate.Reason);
                return null;
            }

            // Metadata is written into the staging copy, so it moves into place together with the
            // files.
            SkillIntegrity.WriteInstallMetadata(stagingDir, verify);

            // ---- commit: old directory --Move--> trash; then staging --Move--> target ----
            if (Directory.Exists(targetDir))
            {
                Log("info", $"技能目录已存在，将原子替换: {targetDir}");
                // Directory.Move fails if the destination exists, so the old install is moved into
                // trash first. Between the two moves the target path does not exist, and the catch
                // block below restores the old folder if the second move throws.
                Directory.Move(targetDir, trashDir);
            }
            Directory.Move(stagingDir, targetDir);
            TryDeleteDir(trashDir);
        }
        catch (Exception ex)
        {
            Log("error", $"技能安装失败: {ex.Message}");
            TryDeleteDir(stagingDir);
            // try to restore the old one if it is in trash but target is missing
            if (!Directory.Exists(targetDir) && Directory.Exists(trashDir))
            {
                // The old folder is restored only when the target is absent, so a failure after
                // the new tree is in place does not overwrite it.
                try { Directory.Move(trashDir, targetDir); } catch { }
            }
            return null;
        }
        finally
        {
            // After a successful commit the staging path no longer exists, so this call does
            // nothing. It matters for the early returns and failures.
            TryDeleteDir(stagingDir);
        }

        // If loading fails, the copied files stay in place and null is returned.
        var info = SkillRegistry.LoadAgentSkillFromDir(targetDir);
        if (info != null)
        {
            info.InstallState = SkillInstallState.Installed;
            info.IsEnabled = true;
            SkillRegistry.RegisterAgentSkill(info);
            SkillRegistry.UpdateSkillState(info);
            Log("info", $"技能已导入: {info.Manifest.DisplayName ?? info.Manifest.Name}");

            // InstallSkillAsync may change the Installed state set above to PartialInstalled. It
            // runs without a cancellation token, and its exceptions are logged without failing the
            // import.
            if (info.Dependencies.PythonRequirementsFiles.Count > 0 || info.Dependencies.RequiresNodeJs || info.Dependencies.RequiresPlaywright)
            {
                try
                {
                    progress?.Report("安装依赖...");
                    await InstallSkillAsync(info, progress, CancellationToken.None);
                }
                catch (Exception depEx)
                {
                    Log("warn", $"依赖安装失败（技能仍可用）: {depEx.Message}");
                }
            }
        }
        return info;
    }

    /// <summary>从 URL 安装技能（ZIP 下载或 git clone）</summary>
    public async Task<AgentSkillInfo?> InstallFromUrlAsync(string source, IProgress<string>? progress, CancellationToken ct = default)
    {
        LastInstallError = null;
        progress?.Report("正在解析安装来源...");
        source = source.Trim();

        // 从带空格的输入中提取 user/repo 形式的片段
        if (source.Contains(' ') && !source.StartsWith("http"))
        {
            foreach (var part in source.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Contains('/') && !part.Contains("://"))
                {
                    source = part;
                    break;
                }
            }
        }

        // Local ZIP file
        if (File.Exists(source) && source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report("解压 ZIP...");
            // The name is capped at 30 characters: the 10-character "skill-zip-" plus the first 20
            // hex digits of the GUID.
            var tmp = Path.Combine(Path.GetTempPath(), $"skill-zip-{Guid.NewGuid():N}"[..30]);
            Directory.CreateDirectory(tmp);
            try
            {
                // ZIP Slip 预检（未 Extract 前）：拒绝绝对 / .. / 符号链接条目
                var earlyError = SkillSourcePolicy.ValidateZipEntries(source);
                if (earlyError is not null)
                {
                    LastInstallError = earlyError;
                    Log("error", earlyError);
                    return null;
                }
                ZipFile.ExtractToDirectory(source, tmp, overwriteFiles: true);
                var skillDir = FindSkillDir(tmp);
                if (skillDir == null)
                {
                    var found = string.Join(", ", Directory.GetFileSystemEntries(tmp).Select(Path.GetFileName));
                    LastInstallError = $"ZIP 中未找到 SKILL.md。解压内容: {found}";
                    Log("error", LastInstallError);
                    return null;
                }
                // Ingest copies the skill out of tmp before the finally block deletes tmp.
                return await IngestFromDirectoryAsync(skillDir, progress);
            }
            finally { TryDeleteDir(tmp); }
        }

        // Local directory
        if (Directory.Exists(source))
        {
            progress?.Report($"从本地目录安装: {source}");
            return await IngestFromDirectoryAsync(source, progress);
        }

        // 远程来源校验与规范化
        SkillSourceKind kind;
        // Local paths were handled above and never reach this validation. Only remote forms are
        // checked and normalized here.
        var sourceError = SkillSourcePolicy.ValidateRemoteSource(source, out kind, out var normalized);
        if (sourceError is not null)
        {
            LastInstallError = sourceError;
            Log("error", sourceError);
            progress?.Report("错误: " + sourceError);
            return null;
        }
        source = normalized;

        // npm 包
        if (source.StartsWith("npm:") || source.StartsWith("npx:"))
        {
            // Example: "npx:@scope/pkg" gives prefix "npx" and package name "@scope/pkg".
            var prefix = source[..source.IndexOf(':')];
            var rest = source[(source.IndexOf(':') + 1)..];
            var pkgName = rest.Trim();
            if (string.IsNullOrWhiteSpace(pkgName))
            {
                Log("error", "npm 包名不能为空");
                return null;
            }
            progress?.Report($"通过 {prefix} 安装 {pkgName}...");
            return await InstallFromNpmAsync(prefix, pkgName, progress, ct);
        }

        // github:user/repo → https://github.com/user/repo
        if (source.StartsWith("github:") || source.StartsWith("gh:"))
        {
            // Example: "gh:user/repo" becomes the full https GitHub URL for user/repo.
            source = "https://github.com/" + source[(source.IndexOf(':') + 1)..].Trim();
        }
        // GitHub 简写 (user/repo) → 补全为 URL
        else if (IsGitHubShorthand(source))
        {
            source = $"https://github.com/{source}";
        }

        // Git 或 HTTP 仓库 URL
        if (IsRepoUrl(source))
        {
            // A ref written as @ref or #ref is left in the URL on purpose; GetZipDownloadUrls and
            // the git clone path each parse it out again.
            var url = source.TrimEnd('/');

            // 去掉 .git 后缀
            if (url.EndsWith(".git")) url = url[..^4];

            // 尝试 ZIP 下载
            var zipUrls = GetZipDownloadUrls(url);
            // Null is returned only for hosts other than GitHub, GitLab and Gitee, such as a .git
            // URL on another server. Those reach the unsupported-source message below, and git
            // clone is not tried for them.
            if (zipUrls != null)
            {
                // 进度提示中用仓库名代替完整 URL
                var repoName = url.Split('/')[^1];
                // The name is capped at 40 characters. The clone fallback reuses the same folder.
                var tempDir = Path.Combine(Path.GetTempPath(), $"skill-{repoName}-{Guid.NewGuid():N}"[..40]);
                Directory.CreateDirectory(tempDir);

                progress?.Report($"下载 {repoName}...");
                var result = await InstallFromZipAsync(zipUrls, tempDir, progress, ct);
                // A null result covers both a failed download and a downloaded archive without a
                // usable skill. Both cases fall back to git clone.
                if (result != null) return result;

                // ZIP 失败，回退到 git clone
                progress?.Report("ZIP 下载失败，尝试 git clone...");
                Log("warn", $"ZIP 下载失败，回退到 git clone");
                return await InstallFromGitCloneAsync(url, tempDir, progress, ct);
            }
        }

        var reason = "不支持的安装来源。\n\n支持的格式：\n• 仓库地址: https://github.com/user/repo 或 https://gitee.com/user/repo\n• GitHub简写: user/repo\n• npm/npx包: npx:package-name\n• 本地目录: 直接拖放文件夹\n• ZIP压缩包: 拖放 .zip 文件到技能页面";
        Log("error", $"不支持来源格式: {source}");
        progress?.Report($"错误: 不支持的格式「{source}」\n\n{reason}");
        return null;
    }

    /// <summary>判断是否为 GitHub 简写（user/repo，可带 @ref）</summary>
    private static bool IsGitHubShorthand(string s)
    {
        var slashIdx = s.IndexOf('/');
        if (slashIdx <= 0 || slashIdx == s.Length - 1) return false;

        var user = s[..slashIdx];
        var repo = s[(slashIdx + 1)..];
        var atIdx = repo.IndexOf('@');
        if (atIdx >= 0) repo = repo[..atIdx];

        return !string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(repo)
            && !user.Contains(':') && !user.Contains('/')
            && !repo.Contains(' ') && !repo.Contains(':');
    }

    /// <summary>判断是否为支持的仓库 URL</summary>
    private static bool IsRepoUrl(string url)
    {
        return url.StartsWith("https://github.com/") || url.StartsWith("https://gitlab.com/")
            || url.StartsWith("https://gitee.com/") || url.EndsWith(".git");
    }

    /// <summary>
    /// Tries the URLs in order. A non-success status or an exception moves on to the next URL. The
    /// first archive that downloads is extracted into tempDir and decides the result: no SKILL.md
    /// returns null at once, without trying other URLs. Errors are kept in LastInstallError for the
    /// caller to show.
    /// </summary>
    private async Task<AgentSkillInfo?> InstallFromZipAsync(string[] zipUrls, string tempDir, IProgress<string>? progress, CancellationToken ct)
    {
        foreach (var zipUrl in zipUrls)
        {
            try
            {
                var sourceLabel = zipUrl.Split('/')[^1];
                progress?.Report($"下载 ZIP: {sourceLabel}...");
                Log("info", $"尝试 ZIP: {zipUrl}");

                var zipPath = Path.Combine(tempDir, "repo.zip");

                using var response = await _httpClient.GetAsync(zipUrl, ct);
                if (!response.IsSuccessStatusCode)
                {
                    Log("warn", $"ZIP URL 不可用: HTTP {response.StatusCode}");
                    continue; // 尝试下一个 URL
                }

                await using (var fs = File.Create(zipPath))
                {
                    await response.Content.CopyToAsync(fs, ct);
                }

                progress?.Report("解压中...");
                // The archive is extracted beside itself in tempDir and then deleted, so
                // FindSkillDir sees only the extracted tree.
                ZipFile.ExtractToDirectory(zipPath, tempDir, overwriteFiles: true);
                File.Delete(zipPath);

                var skillDir = FindSkillDir(tempDir);
                if (skillDir == null)
                {
                    LastInstallError = "ZIP 中未找到 SKILL.md，该仓库可能不是技能仓库";
                    Log("error", "ZIP 中未找到 SKILL.md");
                    return null;
                }

                progress?.Report("导入技能...");
                var installed = await IngestFromDirectoryAsync(skillDir, progress);

                Log("info", $"ZIP 安装完成: {installed?.Manifest.Name ?? "失败"}");
                return installed;
            }
            catch (Exception ex)
            {
                LastInstallError = $"ZIP 下载异常: {ex.Message}";
                Log("warn", $"ZIP 下载异常 ({zipUrl}): {ex.Message}");
            }
        }

        // 所有 URL 都失败
        if (string.IsNullOrWhiteSpace(LastInstallError))
            LastInstallError = "所有 ZIP URL 均不可用（可能是网络无法访问 GitHub）";
        Log("error", "所有 ZIP URL 均不可用");
        return null;
    }

    /// <summary>
    /// Checks that git starts and exits 0, empties tempDir because git clone needs an empty target,
    /// then does a shallow clone and imports the first SKILL.md folder found. A git that cannot be
    /// started throws, and the catch reports it through LastInstallError.
    /// </summary>
    private async Task<AgentSkillInfo?> InstallFromGitCloneAsync(string gitUrl, string tempDir, IProgress<string>? progress, CancellationToken ct)
    {
        try
        {
            // 检查 git 是否可用
            var gitPsi = new ProcessStartInfo("git", "--version") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var gitCheckProc = Process.Start(gitPsi);
            if (gitCheckProc == null) { Log("warn", "git 不可用，跳过 git clone"); return null; }
            await gitCheckProc.WaitForExitAsync(ct);
            if (gitCheckProc.ExitCode != 0) { Log("warn", "git 不可用，跳过 git clone"); return null; }

            // 清理上次失败可能残留的非空目录，git clone 要求目标为空
            if (Directory.Exists(tempDir))
            {
                try { Directory.Delete(tempDir, true); } catch { /* best effort */ }
            }
            Directory.CreateDirectory(tempDir);

            progress?.Report("git clone 中...");
            Log("info", $"git clone {gitUrl}");

            var psi = new ProcessStartInfo("git")
            {
                WorkingDirectory = tempDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // "--" ends option parsing, so a URL starting with '-' is taken as the repository. "."
            // clones into the working directory itself, and --depth 1 fetches only the latest
            // commit.
            // An @ref or #ref after the repository path is not part of the address; it is cloned
            // with --branch, which takes a branch or a tag.
            var schemeIdx = gitUrl.IndexOf("://");
            var pathIdx = schemeIdx >= 0 ? gitUrl.IndexOf('/', schemeIdx + 3) : -1;
            var refIdx = gitUrl.LastIndexOfAny(new[] { '#', '@' });
            var branchArgs = pathIdx > 0 && refIdx > pathIdx ? new[] { "--branch", gitUrl[(refIdx + 1)..] } : Array.Empty<string>();
            if (branchArgs.Length > 0) gitUrl = gitUrl[..refIdx];
            foreach (var arg in new[] { "clone", "--depth", "1" }.Concat(branchArgs).Concat(new[] { "--", gitUrl, "." }))
                psi.ArgumentList.Add(arg);

            using var proc = Process.Start(psi);
            if (proc == null)
            {
                Log("error", "无法启动 git clone 进程");
                return null;
            }
            // The clone's stdout is read only to drain the pipe. stderr provides the failure text.
            var stdout = await proc.StandardOutput.ReadToEndAsync();
            var error = await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode != 0)
            {
                LastInstallError = "git clone 失败: " + error.Trim();
                Log("error", $"git clone 失败: {error}");
                return null;
            }

            var skillDir = FindSkillDir(tempDir);
            if (skillDir == null)
            {
                LastInstallError = "git clone 成功但仓库中未找到 SKILL.md，该仓库可能不是技能仓库";
                Log("error", "git clone 成功但未找到 SKILL.md");
                progress?.Report("克隆成功但仓库中未找到 SKILL.md，无法作为技能安装");
                return null;
            }

            progress?.Report("导入技能...");
            var installed = await IngestFromDirectoryAsync(skillDir, progress);

            Log("info", $"git clone 安装完成: {installed?.Manifest.Name ?? "失败"}");
            return installed;
        }
        catch (Exception ex)
        {
            LastInstallError = $"git clone 异常: {ex.Message}";
            Log("error", $"git clone 异常: {ex.Message}");
            return null;
        }
    }

    // ==================== Helper Methods ====================

    /// <summary>
    /// 获取仓库的 ZIP 下载 URL 列表
    ///
    /// Gitee URL 格式: https://gitee.com/user/repo
    /// Gitee archive:  https://gitee.com/user/repo/repository/archive/main.zip
    ///
    /// GitHub URL 格式: https://github.com/user/repo[#branch]
    /// GitHub archive: https://github.com/{user}/{repo}/archive/refs/heads/{branch}.zip
    /// 或带镜像前缀: https://gh-proxy.com/https://github.com/...
    ///
    /// GitLab URL 格式: https://gitlab.com/user/repo
    /// GitLab archive: https://gitlab.com/{user}/{repo}/-/archive/{branch}/{repo}-{branch}.zip
    /// </summary>
    private static string[]? GetZipDownloadUrls(string gitUrl)
    {
        var branch = "main";
        var clean = gitUrl;

        // 支持 #branch 或 @branch 指定分支版本
        var hashIdx = clean.LastIndexOf('#');
        var atIdx = clean.LastIndexOf('@');
        var refIdx = Math.Max(hashIdx, atIdx);
        var schemeIdx = clean.IndexOf("://");
        var pathIdx = schemeIdx >= 0 ? clean.IndexOf('/', schemeIdx + 3) : -1;
        if (refIdx > 0 && (schemeIdx < 0 || (pathIdx > 0 && refIdx > pathIdx)))
        {
            branch = clean[(refIdx + 1)..];
            clean = clean[..refIdx];
        }
        else if (hashIdx > 0)
        {
            branch = clean[(hashIdx + 1)..];
            clean = clean[..hashIdx];
        }

        // 清理末尾斜杠
        clean = clean.TrimEnd('/');
        clean = clean.Replace(".git", "");

        if (gitUrl.Contains("github.com"))
        {
            // main 与 master 互为备选分支
            var fallbackBranches = branch == "main" || branch == "master"
                ? new[] { branch == "main" ? "master" : "main" }
                : Array.Empty<string>();

            var urls = new List<string> { $"{clean}/archive/refs/heads/{branch}.zip" };
            foreach (var b in fallbackBranches)
            {
                urls.Add($"{clean}/archive/refs/heads/{b}.zip");
            }

            // 追加镜像前缀 URL
            var mirrored = urls.ToArray();
            // The direct URLs are copied to an array first, so the mirrored URLs are added after
            // all direct ones, and the list is not changed while it is being iterated.
            foreach (var u in mirrored)
            {
                foreach (var mirror in GitHubMirrorPrefixes)
                {
                    urls.Add($"{mirror}/{u}");
                }
            }

            return urls.ToArray();
        }

        if (gitUrl.Contains("gitee.com"))
        {
            // Gitee 需要 user/repo 路径
            return new[] { $"{clean}/repository/archive/{branch}.zip" };
        }

        if (gitUrl.Contains("gitlab.com"))
        {
            // GitLab archive 格式
            var repoName = clean.Split('/')[^1];
            return new[] { $"{clean}/-/archive/{branch}/{repoName}-{branch}.zip" };
        }

        return null; // 不支持自动 ZIP 的仓库
    }

    /// <summary>从 git repo URL 中提取仓库名</summary>
    private static string ExtractRepoName(string url)
    {
        var segments = url.TrimEnd('/').Split('/');
        return segments.LastOrDefault()?.Replace(".git", "") ?? "skill";
    }

    /// <summary>在目录中查找 SKILL.md（支持根目录或嵌套子目录）</summary>
    private static string? FindSkillDir(string rootDir)
    {
        // 根目录直接有 SKILL.md → 单技能仓库
        if (File.Exists(Path.Combine(rootDir, "SKILL.md")))
            return rootDir;

        // 向下查找（最多 3 层）
        return FindSkillDirRecursive(rootDir, 0, 3);
    }

    /// <summary>
    /// Depth 0 checks the root's children, depth 1 their children and depth 2 the next level. A
    /// SKILL.md more than three levels below the root is not found.
    /// </summary>
    private static string? FindSkillDirRecursive(string dir, int depth, int maxDepth)
    {
        if (depth >= maxDepth) return null;

        foreach (var subDir in Directory.GetDirectories(dir))
        {
            if (File.Exists(Path.Combine(subDir, "SKILL.md")))
                return subDir;

            var result = FindSkillDirRecursive(subDir, depth + 1, maxDepth);
            if (result != null) return result;
        }

        return null;
    }

    /// <summary>从 npm/npx 技能包安装：创建 SKILL.md 包装器 + tools/package.json + npm install</summary>
    private async Task<AgentSkillInfo?> InstallFromNpmAsync(string prefix, string pkgName, IProgress<string>? progress, CancellationToken ct)
    {
        // 生成技能名（去掉 scope 前缀的 @ 和 /）
        var skillName = pkgName.Replace("/", "-").Replace("@", "");
        if (skillName.StartsWith("-")) skillName = skillName[1..];

        // 如果已存在同名技能，覆盖（不弹窗）
        var targetDir = Path.Combine(SkillRegistry.SkillsDirectory, skillName);
        if (Directory.Exists(targetDir))
        {
            Log("info", $"技能目录已存在，将被覆盖: {skillName}");
            try { Directory.Delete(targetDir, true); } catch { }
        }

        // 创建技能目录和 tools/ 子目录
        Directory.CreateDirectory(targetDir);
        var toolsDir = Path.Combine(targetDir, "tools");
        Directory.CreateDirectory(toolsDir);

        // 生成 SKILL.md
        var isNpx = prefix == "npx";
        // npx packages are described as MCP servers and limited to the "mcp" tool. Plain npm
        // packages get file and script tools instead, as the allowed-tools line below shows.
        var skillDoc = isNpx
            ? $"通过 `npx {pkgName}` 启动的 MCP 技能。\n\n- 使用 `mcp` 工具调用该 MCP 服务器提供的工具\n- 可用工具列表取决于该 MCP 服务器\n- 详细文档请查看: https://www.npmjs.com/package/{pkgName}\n"
            : $"npm 包 `{pkgName}` 对应的技能。\n\n" +
              $"- 在 `tools/package.json` 中声明为依赖\n" +
              $"- 详细文档: https://www.npmjs.com/package/{pkgName}\n";

        var skillMd =
            "---\r\n" +
            $"name: {skillName}\r\n" +
            $"description: \"npm技能: {pkgName} | Skill installed via {prefix}\"\r\n" +
            "version: \"1.0.0\"\r\n" +
            "user-invocable: true\r\n" +
            "argument-hint: \"[参数]\"\r\n" +
            $"allowed-tools: {(isNpx ? "mcp" : "fs_read, fs_write, run_script")}\r\n" +
            "---\r\n" +
            $"{skillDoc}\r\n";
        await File.WriteAllTextAsync(Path.Combine(targetDir, "SKILL.md"), skillMd, ct);

        // 生成 tools/package.json
        var pkgJson =
            "{\r\n" +
            $"  \"name\": \"academic-assistant-{skillName}\",\r\n" +
            "  \"private\": true,\r\n" +
            $"  \"description\": \"{pkgName} — installed via {prefix}\",\r\n" +
            "  \"dependencies\": {\r\n" +
            $"    \"{pkgName}\": \"latest\"\r\n" +
            "  }\r\n" +
            "}\r\n";
        await File.WriteAllTextAsync(Path.Combine(toolsDir, "package.json"), pkgJson, ct);
        Log("info", $"npm 技能包装已创建: {skillName}");

        // 执行 npm install
        var npmExe = await GetNpmExeAsync(progress);
        if (npmExe != null)
        {
            progress?.Report($"安装 {pkgName}...");
            // InstallNodeDepsAsync resolves npm again on its own. A failure here is only logged,
            // so the wrapper skill stays registered without its package.
            var success = await InstallNodeDepsAsync(skillName, Path.Combine(toolsDir, "package.json"), progress, ct);
            if (!success)
                Log("warn", $"npm 依赖安装失败，技能已创建但需手动安装: {skillName}");
        }
        else
        {
            Log("warn", $"未找到 Node.js 运行时，技能已创建但 npm 依赖需手动安装: {skillName}");
        }

        // 加载并注册
        var info = SkillRegistry.LoadAgentSkillFromDir(targetDir);
        // Unlike directory import, the state is not set to Installed or enabled here; the loaded
        // record is registered as it is.
        if (info != null)
        {
            SkillRegistry.RegisterAgentSkill(info);
            Log("info", $"npm 技能注册成功: {skillName}");
        }

        return info;
    }

    private static void TryDeleteDir(string dir)
    {
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
    }

    /// <summary>
    /// Reads the stream to the end and keeps only the last tailChars characters in a ring buffer;
    /// tailChars must be positive. Example: tailChars 500 and 1200 characters read leave pos = 1200
    /// % 500 = 200. The oldest kept character is at ring[200], so characters 700–1199 come back in
    /// order. With 500 or fewer characters read, they are returned unchanged.
    /// </summary>
    private static async Task<string> ReadWithTailAsync(StreamReader reader, int tailChars, CancellationToken ct)
    {
        var ring = new char[tailChars];
        int pos = 0, total = 0;
        char[] buf = new char[4096];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var c = await reader.ReadAsync(buf, 0, buf.Length);
            if (c == 0) break;
            total += c;
            for (int i = 0; i < c; i++) { ring[pos] = buf[i]; pos = (pos + 1) % tailChars; }
        }
        if (total == 0) return "";
        var result = new char[Math.Min(total, tailChars)];
        for (int i = 0; i < result.Length; i++)
        {
            var idx = total > tailChars ? (pos + i) % tailChars : i;
            result[i] = ring[idx];
        }
        return new string(result);
    }

    /// <summary>
    /// Draining stops the child from blocking on a full stdout pipe. Cancellation is checked only
    /// between reads.
    /// </summary>
    private static async Task ReadAndDiscardAsync(StreamReader reader, CancellationToken ct)
    {
        char[] buffer = new char[4096];
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            int count = await reader.ReadAsync(buffer, 0, buffer.Length);
            if (count == 0) break;
        }
    }

    /// <summary>清理 node_modules 目录，rename 后后台删除，确保下次安装从干净状态开始</summary>
    private static bool TryCleanNodeModules(string nodeModulesDir)
    {
        if (!Directory.Exists(nodeModulesDir)) return true;
        // The trailing separator is trimmed so that ".old" is added to the folder name and does
        // not create a child folder.
        string backupDir = nodeModulesDir.TrimEnd(Path.DirectorySeparatorChar) + ".old";
        try
        {
            if (Directory.Exists(backupDir))
            {
                try { Directory.Delete(backupDir, recursive: true); } catch { /* best effort */ }
            }
            Directory.Move(nodeModulesDir, backupDir);
            // 后台清理 .old，不阻塞主流程
            _ = Task.Run(() =>
            {
                try
                {
                    foreach (var f in Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories))
                    {
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    }
                    Directory.Delete(backupDir, recursive: true);
                }
                catch { }
            });
            return true;
        }
        catch { }
        try
        {
            Directory.Delete(nodeModulesDir, recursive: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>判断 npm 失败原因是否可重试（清理后重试可能解决）</summary>
    private static bool IsNpmRetryable(string stderr)
    {
        if (string.IsNullOrEmpty(stderr)) return true;
        return stderr.Contains("ENOTEMPTY") || stderr.Contains("EPERM")
            || stderr.Contains("EEXIST") || stderr.Contains("File exists")
            || stderr.Contains("EBUSY") || stderr.Contains("EACCES");
    }

    /// <summary>递归复制目录</summary>
    private static void CopyDirectoryRecursive(string source, string target)
    {
        AcademicPaperAssistant.Services.Infrastructure.FileUtils.CopyDirectoryRecursive(
            source, target,
            dir => dir.Contains("__pycache__") || dir.Contains("node_modules"));
    }

    /// <summary>
    /// Every message goes to OnLog subscribers and to the system log. The system log entry always
    /// uses LogLevel.Info, with the original level kept in the tag, and exceptions from the system
    /// logger are swallowed.
    /// </summary>
    private static void Log(string level, string message)
    {
        OnLog?.Invoke(level, message);
        // 同时写入系统级日志，确保即使调用方未订阅也能被记录
        try { LoggerService.Log($"[SkillInstaller:{level}]", message, LogLevel.Info); } catch { }
    }

    /// <summary>
    /// Repeated calls do nothing after the first. This disposes the shared HttpClient, which
    /// Instance keeps handing out after disposal.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _httpClient.Dispose();
        GC.SuppressFinalize(this);
    }
}
