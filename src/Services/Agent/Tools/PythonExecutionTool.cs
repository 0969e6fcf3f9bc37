/*
 * Runs model-supplied Python scripts and, separately, screens them before they run. ExecuteAsync
 * refuses unattended sessions and unsupported required low-integrity mode. It archives the script
 * in a per-session data directory, wraps it in a tripwire when one can be created, and runs it
 * with the project root as working directory, a linked timeout and optional job limits. The report
 * holds exit code, capped output, tripwire events and written files, and each written file is
 * recorded in WriteLedger. PythonScriptRiskScanner works only on the raw JSON input, blocking
 * install commands and flagging other risky patterns.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// run_python：把模型给的脚本落盘留档（数据目录 run_python/&lt;会话&gt;/），套上运行时绊线
/// （<see cref="PythonTripwire"/>）后以当前项目目录为工作目录运行，Job 配额与低完整性级按
/// <see cref="PythonRunSettings"/>（Windows 生效，其他系统为普通进程）。返回退出码、输出、绊线事件与写入的文件。
/// 内容风险（pip install 等）由 PermissionPolicy 调 <see cref="PythonScriptRiskScanner"/> 在执行前判定。
/// </summary>
public class PythonExecutionTool : IToolHandler
{
    /// <summary>
    /// The cap applies to stdout and stderr separately, so one report can carry up to twice this
    /// much output.
    /// </summary>
    private const int MaxOutputChars = 12_000;

    public List<ToolDefinition> GetDefinitions() =>
    [
        ChatAgentToolService.ToolDef("run_python",
            "运行一段 Python 脚本（统计检验、科研绘图、表格清洗等计算）。脚本自动落盘留档，工作目录为当前项目目录，相对路径的产物写在项目内。只能 import 本机已装的库，禁止 pip install。返回退出码、stdout/stderr 与写入的文件",
            new
            {
                script = ChatAgentToolService.Str("Python 源码"),
                purpose = ChatAgentToolService.Str("一句话说明要算什么"),
                timeout_seconds = ChatAgentToolService.Int("超时秒数，默认按 CPU 配额的 2 倍"),
            }, "script"),
    ];

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement>? args, IAiProvider provider, CancellationToken ct = default)
    {
        args ??= new();
        var script = ChatAgentToolService.GetStr(args, "script");
        if (string.IsNullOrWhiteSpace(script)) return ChatAgentToolService.ToolError("script 不能为空");
        // This check runs before anything is written, so refused unattended calls leave no
        // archived script.
        if (SessionContext.CurrentUnattended)
            return ChatAgentToolService.ToolError("无人值守（定时任务）场景不执行 run_python 脚本");

        var mode = PythonRunSettings.LowIntegrity;
        // Only Required mode fails early when low integrity is unsupported; every mode except Off
        // still asks the runner for low integrity further down.
        if (mode == LowIntegrityMode.Required && !LowIntegrityProcess.IsSupported)
            return ChatAgentToolService.ToolError("设置要求以低完整性级运行脚本，但本系统不支持");

        var workDir = FileSystemReadTools.GetEffectiveRoot();
        Directory.CreateDirectory(workDir);
        var runDir = SessionRunDir(SessionContext.CurrentSessionId);
        Directory.CreateDirectory(runDir);
        // Millisecond timestamps keep two runs in the same second from overwriting each other's
        // archived script.
        var scriptPath = Path.Combine(runDir, $"run_{DateTime.Now:yyyyMMdd_HHmmss_fff}.py");
        var purpose = ChatAgentToolService.GetStr(args, "purpose");
        // Newlines in purpose are flattened so the header stays a single Python comment line.
        var header = string.IsNullOrWhiteSpace(purpose) ? "" : "# purpose: " + purpose.Replace('\n', ' ') + "\n";
        // UTF-8 is written without a BOM, so the file starts directly with the header or the
        // script.
        await File.WriteAllTextAsync(scriptPath, header + script, new UTF8Encoding(false), ct);

        // Create may return null; the script then runs directly, with no tripwire variable and no
        // protection events or written-file list in the report.
        var tripwire = PythonTripwire.Create(scriptPath, workDir, blockNetwork: PythonRunSettings.BlockNetwork);
        // PYTHONIOENCODING forces UTF-8 on the child's streams, and MPLBACKEND=Agg makes
        // matplotlib draw to files without opening a window.
        var env = new Dictionary<string, string> { ["PYTHONIOENCODING"] = "utf-8", ["MPLBACKEND"] = "Agg" };
        if (tripwire != null) env[PythonTripwire.EnvName] = tripwire.EnvValue;
        var limits = PythonRunSettings.JobObjectEnabled
            ? new PythonJobLimits(PythonRunSettings.MemoryLimitBytes, PythonRunSettings.CpuLimitSeconds)
            : null;

        // The default is twice the CPU quota; for example, a 60 s quota gives a 120 s timeout.
        var timeout = ChatAgentToolService.GetInt(args, "timeout_seconds", PythonRunSettings.CpuLimitSeconds * 2);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A floor of 5 seconds applies to both the default and a supplied value, so 0 or a
        // negative number still allows 5 s.
        cts.CancelAfter(TimeSpan.FromSeconds(Math.Max(5, timeout)));
        var sw = Stopwatch.StartNew();
        PythonRunResult result;
        try
        {
            result = await PythonScriptRunner.RunAsync(PythonEnvironment.ResolveExe(), tripwire?.RunnerPath ?? scriptPath, "",
                workDir, env, cts.Token, limits, lowIntegrity: mode != LowIntegrityMode.Off);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ChatAgentToolService.ToolError($"脚本运行超过 {timeout} 秒已终止。脚本: {scriptPath}");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return ChatAgentToolService.ToolError("无法运行 Python：" + ex.Message + "（解释器: " + PythonEnvironment.ResolveExe() + "）");
        }

        var sb = new StringBuilder();
        sb.AppendLine(result.ExitCode == 0
            ? $"✅ 脚本运行完成（退出码 0，用时 {sw.Elapsed.TotalSeconds:F1}s）"
            : $"错误：脚本运行失败（退出码 {result.ExitCode}，用时 {sw.Elapsed.TotalSeconds:F1}s）");
        sb.AppendLine("脚本: " + scriptPath);
        if (!string.IsNullOrWhiteSpace(result.Stdout)) sb.AppendLine("[stdout]").AppendLine(Cap(result.Stdout.TrimEnd()));
        if (!string.IsNullOrWhiteSpace(result.Stderr)) sb.AppendLine("[stderr]").AppendLine(Cap(result.Stderr.TrimEnd()));
        if (tripwire != null)
        {
            var events = tripwire.ReadEvents();
            if (events.Count > 0) sb.AppendLine("[运行时保护]").AppendLine(string.Join("\n", events));
            var written = tripwire.ReadWrittenFiles();
            // Written files are recorded in the ledger before they are listed, whether or not the
            // script succeeded.
            foreach (var f in written) WriteLedger.Record(f, "run_python");
            if (written.Count > 0) sb.AppendLine("[写入的文件]").AppendLine(string.Join("\n", written));
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>删除会话的脚本留档与运行输出目录。</summary>
    public static void PurgeSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        // Deletion is best effort: a locked or missing directory is ignored silently.
        try
        {
            var dir = SessionRunDir(sessionId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
        catch { }
    }

    private static string SessionRunDir(string? sessionId)
    {
        // Null or blank ids share the "default" directory. Characters invalid in file names become
        // '_', so "a/b" maps to "a_b".
        var id = string.IsNullOrWhiteSpace(sessionId) ? "default" : sessionId;
        foreach (var c in Path.GetInvalidFileNameChars()) id = id.Replace(c, '_');
        return DataDirConfig.GetPath("run_python", id);
    }

    /// <summary>
    /// A 15,000-character stream keeps its first 12,000 characters plus a note that gives the full
    /// length, 15000.
    /// </summary>
    private static string Cap(string s) => s.Length <= MaxOutputChars ? s : s[..MaxOutputChars] + $"\n…(共 {s.Length} 字，已截断)";
}

/// <summary>
/// run_python 脚本内容风险扫描（PermissionPolicy 在授权前调用）：pip install 等装包命令直接拒绝；
/// 删除 / 子进程、越出项目的绝对路径写入、密钥探测、联网各记一项风险标记，迫使弹卡审批。
/// </summary>
public static class PythonScriptRiskScanner
{
    /// <summary>
    /// Case-insensitive. It matches pip, pip3 or pip.exe followed by install, including
    /// list-argument forms with quotes and commas. It also matches "-m pip install", conda install
    /// and ensurepip.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex PipInstall =
        new(@"\bpip3?(\.exe)?['""]?\s*,?\s*['""]?install\b|-m['""]?\s*,?\s*['""]?pip['""]?\s*,?\s*['""]?install|\bconda\s+install\b|\bensurepip\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Each rule adds its flag at most once, and several can fire for one script; only the
    /// secret-probing rule ignores case.
    /// </summary>
    private static readonly (string Flag, System.Text.RegularExpressions.Regex Pattern)[] Rules =
    {
        ("危险命令", new(@"\bshutil\.rmtree\b|\bos\.(remove|unlink|rmdir|removedirs|system|popen|startfile)\b|\bsubprocess\b|\bPath\([^)]*\)\.unlink\b")),
        ("路径覆盖", new(@"open\(\s*r?['""]([A-Za-z]:[\\/]|/)[^'""]*['""]\s*,\s*['""][wax]|\bshutil\.(move|copy\w*)\([^)]*['""]([A-Za-z]:[\\/]|/)")),
        ("密钥探测", new(@"\.ssh\b|id_rsa|\bos\.environ\b[^\n]*(KEY|TOKEN|SECRET|PASSWORD)|api_settings\.json|credentials?\.(db|json)|\bkeyring\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase)),
        ("不可信远程", new(@"\b(requests|httpx|urllib|urllib3|http\.client|socket|ftplib|aiohttp)\b|https?://")),
    };

    /// <summary>input 为 run_python 的参数 JSON（取 script 字段）；解析不出脚本时视作无风险。</summary>
    public static ToolContentRisk ScanToolInput(string input)
    {
        var risk = new ToolContentRisk();
        string script;
        try
        {
            // Blank input is parsed as an empty object, which yields an empty risk.
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(input) ? "{}" : input);
            // A missing or non-string script field gives a risk that is neither blocked nor
            // flagged.
            if (!doc.RootElement.TryGetProperty("script", out var el) || el.ValueKind != JsonValueKind.String) return risk;
            script = el.GetString() ?? "";
        }
        catch { return risk; }

        // The install check runs first and returns at once, so a blocked result carries no flags.
        if (PipInstall.IsMatch(script))
        {
            risk.Blocked = true;
            risk.BlockReason = "run_python 禁止在脚本里安装包（pip/conda install）；只能使用本机已内置的库";
            return risk;
        }
        foreach (var (flag, pattern) in Rules)
            if (pattern.IsMatch(script)) risk.Flags.Add(flag);
        return risk;
    }
}
