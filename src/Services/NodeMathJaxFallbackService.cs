/*
 * Renders LaTeX formulas to MathML by running a Node.js script as a child process, then turns the
 * MathML into OMML. InitializeAsync must run first. It finds Node.js and checks that the script
 * sits beside the application. It also makes sure temml can be required from the script's folder,
 * installing it with npm if not. Every render call reuses the found paths and starts a fresh
 * process, which gets the formulas as a JSON array on standard input and writes a JSON array back.
 * Failures give nulls or an empty map instead of exceptions, so callers can fall back to plain
 * text.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// Node.js MathJax 兜底渲染服务（进程级别的 LaTeX→MathML 引擎）。
/// 
/// 依赖来源：
///   - SkillInstallerService.ProbeNodeExeAsync()：探测系统 Node.js 可执行文件路径
///   - Assets/mathjax-cli.js：MathJax CLI 脚本（批量 JSON 输入 → JSON 输出）
/// 
/// 公开成员：
///   - IsAvailable: bool（属性）
///   - InitializeAsync() -> Task
///   - RenderLatexToMathMLBatchAsync(List&lt;string&gt;) -> Task&lt;List&lt;string?&gt;&gt;
///   - PreRenderFormulasAsync(IEnumerable&lt;string&gt;) -> Task&lt;Dictionary&lt;string,string&gt;&gt;
///   - 单例：Instance（按进程唯一实例）
/// </summary>
public class NodeMathJaxFallbackService : IDisposable
{
    /// <summary>
    /// The private constructor keeps this the only instance, so the initialization state is shared
    /// by the whole process.
    /// </summary>
    public static NodeMathJaxFallbackService Instance { get; } = new();

    private string? _nodeExe;
    private string? _cliScript;
    private string? _workingDir;
    /// <summary>
    /// _initialized records that probing was attempted, while _available records its outcome and
    /// can later be cleared by a runtime error or by Dispose.
    /// </summary>
    private bool _available;
    private bool _initialized;

    public bool IsAvailable => _initialized && _available;

    private NodeMathJaxFallbackService() { }

    /// <summary>
    /// 探测 Node.js 和 temml，初始化兜底服务
    /// </summary>
    public async Task InitializeAsync()
    {
        // The flag is set before any await, so a second call returns at once, even while the first
        // is still probing, and probing is never repeated.
        if (_initialized) return;
        _initialized = true;

        try
        {
            // Step 1: 探测 Node.js
            _nodeExe = await SkillInstallerService.ProbeNodeExeAsync();
            // Each early return leaves _available false, so IsAvailable stays false without an
            // exception.
            if (_nodeExe == null) return;

            // Step 2: 检查 MathJax CLI 脚本（使用基目录，不依赖工作目录）
            _cliScript = Path.Combine(AppContext.BaseDirectory, "Assets", "mathjax-cli.js");
            if (!File.Exists(_cliScript)) return;

            // The script folder is also the working directory, so require('temml') and npm install
            // both use the node_modules folder there.
            _workingDir = Path.GetDirectoryName(_cliScript)!;

            // Step 3: 检查 temml 是否已安装
            var nodeReady = await CheckTemmlInstalled();
            if (!nodeReady)
            {
                // 尝试安装 temml（公式渲染）
                nodeReady = await InstallTemml();
            }

            _available = nodeReady;
        }
        catch
        {
            _available = false;
        }
    }

    /// <summary>
    /// 检查 temml 是否已安装（在脚本目录中尝试 require）
    /// </summary>
    private async Task<bool> CheckTemmlInstalled()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = _nodeExe,
                Arguments = "-e \"require('temml')\"",
                WorkingDirectory = _workingDir,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // A run longer than ten seconds throws on cancellation, and the catch turns that into
            // false, the same as a non-zero exit code.
            using var proc = Process.Start(psi)!;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await proc.WaitForExitAsync(cts.Token);
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 安装 temml（优先使用 Node.js 同目录下的 npm.cmd）
    /// </summary>
    private async Task<bool> InstallTemml()
    {
        try
        {
            // npm.cmd next to node is tried first, and otherwise the bare name is resolved through
            // the system PATH.
            var npm = Path.Combine(Path.GetDirectoryName(_nodeExe)!, "npm.cmd");
            if (!File.Exists(npm))
                npm = "npm";

            var psi = new ProcessStartInfo
            {
                FileName = npm,
                Arguments = "install temml --no-save",
                WorkingDirectory = _workingDir,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi)!;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await proc.WaitForExitAsync(cts.Token);
            return proc.ExitCode == 0;
        }
        catch
        {
            return false;
        }
    }

    // ─── MathJax CLI 调用 ───

    /// <summary>
    /// 批量渲染 LaTeX 到 MathML
    /// 
    /// 输入：LaTeX 公式字符串列表
    /// 输出：MathML 字符串列表（对应位置，渲染失败为 null）
    /// </summary>
    public async Task<List<string?>> RenderLatexToMathMLBatchAsync(List<string> formulas)
    {
        // The result always has one entry per input formula, so callers match by index; an empty
        // input gives an empty list.
        if (!IsAvailable || formulas.Count == 0)
            return formulas.Select(_ => (string?)null).ToList();

        try
        {
            // For example, x^2 and \frac{a}{b} are sent as ["x^2","\\frac{a}{b}"], with
            // backslashes escaped by the serializer.
            var json = JsonSerializer.Serialize(formulas);
            var psi = new ProcessStartInfo
            {
                FileName = _nodeExe!,
                Arguments = $"\"{_cliScript}\"",
                WorkingDirectory = _workingDir!,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi)!;

            // 写入 JSON 输入
            await proc.StandardInput.WriteAsync(json);
            // Closing standard input marks the end of the JSON, so the script can start
            // processing.
            proc.StandardInput.Close();

            // 异步读取输出（防死锁 + 缓冲已满后管道仍可交换数据）
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            var errorTask = proc.StandardError.ReadToEndAsync();

            // 超时 30 秒
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            try
            {
                await proc.WaitForExitAsync(timeoutCts.Token);
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed, and a failed kill is ignored
                // because the result is all nulls either way.
                try { proc.Kill(entireProcessTree: true); } catch { }
                return formulas.Select(_ => (string?)null).ToList();
            }

            var output = await outputTask;
            var error = await errorTask;

            // 检查错误标记
            if (!string.IsNullOrEmpty(error) && error.Contains("MATHJAX_ERR"))
            {
                // 运行时错误 — 标记不可用，让调用方走降级
                _available = false;
                return formulas.Select(_ => (string?)null).ToList();
            }

            // 解析 JSON 输出
            try
            {
                var results = JsonSerializer.Deserialize<List<string?>>(output);
                // If the output is the JSON literal null, it becomes a list of nulls; otherwise
                // the script's list is returned unchanged.
                return results ?? formulas.Select(_ => (string?)null).ToList();
            }
            catch
            {
                // JSON 解析失败 → 返回全 null（调用方走纯文本降级）
                return formulas.Select(_ => (string?)null).ToList();
            }
        }
        catch (Exception ex)
        {
            return formulas.Select(_ => (string?)null).ToList();
        }
    }

    /// <summary>
    /// 批量预渲染公式并转换为 OMML
    /// 流程：LaTeX → MathML（MathJax CLI）→ OMML（MathOmmlConverter.MathMLToOmml 转换）
    /// </summary>
    public async Task<Dictionary<string, string>> PreRenderFormulasAsync(IEnumerable<string> formulas)
    {
        var result = new Dictionary<string, string>();

        // A formula with no MathML or OMML is left out of the map, so a missing key tells the
        // caller to fall back.
        if (!IsAvailable) return result;

        var formulaList = formulas.ToList();
        if (formulaList.Count == 0) return result;

        // 批量调用 MathJax CLI
        var mathmlList = await RenderLatexToMathMLBatchAsync(formulaList);

        // 逐个转换 MathML → OMML
        for (int i = 0; i < formulaList.Count; i++)
        {
            var mathml = mathmlList[i];
            if (string.IsNullOrEmpty(mathml)) continue;

            try
            {
                var omml = MathOmmlConverter.MathMLToOmml(mathml);
                if (!string.IsNullOrEmpty(omml))
                    result[formulaList[i]] = omml;
            }
            catch { continue; }
        }

        return result;
    }

    /// <summary>
    /// Only the flag is cleared; since _initialized stays true, InitializeAsync will not turn the
    /// service back on.
    /// </summary>
    public void Dispose()
    {
        // MathJax CLI 每次调用都是独立进程，无需管理资源
        // 仅标记不可用
        _available = false;
    }
}
