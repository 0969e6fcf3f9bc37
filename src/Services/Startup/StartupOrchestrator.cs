/*
 * Drives the startup window through its steps in a fixed order: base, then Python, Node and MCP,
 * and finally the knowledge base. Each of the three middle steps can be skipped when the window
 * reports a skip request. These optional steps report problems as warnings and never stop the run;
 * only a knowledge-base failure makes RunAsync return false. Every step reads and updates its
 * component in the single StartupState loaded by the constructor. That state is saved once, and
 * only after the knowledge base opens, so cache updates from a failed run are not written to disk.
 */
namespace AcademicPaperAssistant.Services.Startup;

using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Windows;

/// <summary>
/// Runs startup preparation steps with progress updates to the UI.
/// Optional steps (Python/Node/MCP) never fail the whole app.
/// </summary>
public sealed class StartupOrchestrator
{
    private readonly StartupWindow _ui;
    /// <summary>
    /// Loaded once per orchestrator; the step methods change this instance, and RunAsync writes it
    /// back at the end.
    /// </summary>
    private readonly StartupState _state;

    public StartupOrchestrator(StartupWindow ui)
    {
        _ui = ui;
        _state = StartupStateStore.Load();
    }

    /// <summary>Returns false if knowledge base could not be opened after retries.</summary>
    public async Task<bool> RunAsync(CancellationToken ct = default)
    {
        // Set on every run so the saved file holds the version and data directory of the last
        // successful startup.
        _state.AppVersion = StartupStateStore.AppVersion;
        _state.DataDir = DataDirConfig.BaseDirectory;

        _ui.SetStep("base", StartupStepStatus.Ok, "数据目录与 WebView2 已就绪");
        _ui.SetOverall(10);

        // The skip flag is read before each optional step, so a skip requested while Python is
        // being prepared still skips Node and MCP.
        if (_ui.SkipOptionalRequested)
            _ui.SetStep("python", StartupStepStatus.Skipped, "已跳过");
        else
            await RunPythonAsync(ct);

        if (_ui.SkipOptionalRequested)
            _ui.SetStep("node", StartupStepStatus.Skipped, "已跳过");
        else
            await RunNodeAsync(ct);

        if (_ui.SkipOptionalRequested)
            _ui.SetStep("mcp", StartupStepStatus.Skipped, "已跳过");
        else
            await RunMcpAsync(ct);

        var kbOk = await RunKnowledgeBaseAsync(ct);
        if (!kbOk)
        {
            // Progress is set to 90, not 100, before the failure is shown; no state is saved on
            // this path.
            _ui.SetOverall(90);
            _ui.ShowFailure("知识库暂时没有打开，请重试。");
            return false;
        }

        _state.FirstRunCompleted = true;
        _state.LastFullCheck = DateTime.UtcNow;
        // Save is best effort: a write failure is swallowed, and the run still reports success.
        StartupStateStore.Save(_state);

        _ui.SetOverall(100);
        _ui.SetStatus("运行环境已就绪，正在打开主界面…");
        return true;
    }

    private async Task RunPythonAsync(CancellationToken ct)
    {
        var pythonExe = PythonEnvironment.EmbeddedPythonExe;
        var fingerprint = EnvironmentProbe.PythonFingerprint();
        var cached = StartupStateStore.GetComponent(_state, "python");
        // Uses IsFresh's default seven-day TTL. A cache hit skips even the file-existence check.
        if (StartupStateStore.IsFresh(cached, fingerprint))
        {
            _ui.SetStep("python", StartupStepStatus.Ok, "已就绪（缓存）", 100);
            return;
        }

        // An existing interpreter whose cache entry is stale or missing is re-stamped without
        // running the installer.
        if (File.Exists(pythonExe))
        {
            cached.Status = "ok";
            cached.Fingerprint = fingerprint;
            cached.CheckedAt = DateTime.UtcNow;
            cached.Detail = "已存在";
            StartupStateStore.SetComponent(_state, "python", cached);
            _ui.SetStep("python", StartupStepStatus.Ok, "已就绪", 100);
            return;
        }

        _ui.SetStep("python", StartupStepStatus.Running, "正在准备内置 Python…", 0);

        // Installer progress comes as a fraction and is scaled to percent and clamped: 0.42
        // becomes 42, and 1.3 becomes 100.
        Action<string, double> handler = (msg, p) =>
            _ui.SetStep("python", StartupStepStatus.Running, msg, Math.Clamp(p * 100, 0, 100));

        // The handler is attached to a static event, so the finally block must detach it;
        // otherwise later installer progress would keep updating this window.
        SkillInstallerService.OnProgress += handler;
        try
        {
            var progress = new Progress<string>(m => _ui.SetStep("python", StartupStepStatus.Running, m));
            var exe = await SkillInstallerService.GetPythonExeAsync(progress);
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
            {
                _ui.SetStep("python", StartupStepStatus.Warning,
                    "Python 未准备好；图表/检索/格式转换暂不可用，可在技能管理中重试");
                return;
            }

            cached.Status = "ok";
            // Recomputed after installation, because the earlier fingerprint was taken while the
            // file was absent and reads "python:missing".
            cached.Fingerprint = EnvironmentProbe.PythonFingerprint();
            cached.CheckedAt = DateTime.UtcNow;
            cached.Detail = exe;
            StartupStateStore.SetComponent(_state, "python", cached);
            _ui.SetStep("python", StartupStepStatus.Ok, "已就绪", 100);
        }
        catch (Exception ex)
        {
            _ui.SetStep("python", StartupStepStatus.Warning,
                "Python 准备失败：" + ex.Message + "（可稍后在技能管理中重试）");
        }
        finally
        {
            SkillInstallerService.OnProgress -= handler;
        }
    }

    private async Task RunNodeAsync(CancellationToken ct)
    {
        try
        {
            // When Node is already available, its entry is re-stamped but no cache is consulted,
            // so this check runs on every startup.
            if (SkillInstallerService.IsNodeAvailable())
            {
                var nodeCached = StartupStateStore.GetComponent(_state, "node");
                nodeCached.Status = "ok";
                nodeCached.Fingerprint = EnvironmentProbe.NodeFingerprint();
                nodeCached.CheckedAt = DateTime.UtcNow;
                StartupStateStore.SetComponent(_state, "node", nodeCached);
                _ui.SetStep("node", StartupStepStatus.Ok, "已就绪", 100);
                return;
            }

            _ui.SetStep("node", StartupStepStatus.Running, "正在准备 Node.js…", 0);
            var progress = new Progress<string>(m => _ui.SetStep("node", StartupStepStatus.Running, m));
            // An empty path means Node is not ready. Unlike the Python step, the returned path is
            // not checked for existence.
            var path = await SkillInstallerService.GetNodeExeAsync(progress);
            if (string.IsNullOrWhiteSpace(path))
            {
                _ui.SetStep("node", StartupStepStatus.Warning,
                    "Node.js 未准备好；网页检索/上下文服务暂不可用");
                return;
            }

            var cached = StartupStateStore.GetComponent(_state, "node");
            cached.Status = "ok";
            cached.Fingerprint = EnvironmentProbe.NodeFingerprint();
            cached.CheckedAt = DateTime.UtcNow;
            cached.Detail = path;
            StartupStateStore.SetComponent(_state, "node", cached);
            _ui.SetStep("node", StartupStepStatus.Ok, "已就绪", 100);
        }
        catch (Exception ex)
        {
            _ui.SetStep("node", StartupStepStatus.Warning, "Node.js 准备失败：" + ex.Message);
        }
    }

    private async Task RunMcpAsync(CancellationToken ct)
    {
        var cached = StartupStateStore.GetComponent(_state, "mcp");
        // MCP freshness is keyed on both the Node and Python fingerprints, so a change in either
        // runtime makes it stale. The flag only chooses the status shown first; InitializeAsync is
        // called either way.
        var fresh = StartupStateStore.IsFresh(cached, EnvironmentProbe.NodeFingerprint() + "|" + EnvironmentProbe.PythonFingerprint());
        _ui.SetStep("mcp",
            fresh ? StartupStepStatus.Ok : StartupStepStatus.Running,
            fresh ? "已登记，主界面后后台启动" : "正在登记 MCP 服务（不阻塞主界面）…",
            fresh ? 100 : 0);

        try
        {
            // On a fresh cache the window shows Ok before this call and Ok again, with a different
            // message, afterwards.
            await ExternalMcpManager.Instance.InitializeAsync();
            cached.Status = "ok";
            cached.Fingerprint = EnvironmentProbe.NodeFingerprint() + "|" + EnvironmentProbe.PythonFingerprint();
            cached.CheckedAt = DateTime.UtcNow;
            cached.Detail = "已登记，后台预热";
            StartupStateStore.SetComponent(_state, "mcp", cached);
            _ui.SetStep("mcp", StartupStepStatus.Ok, "已登记，主界面打开后后台启动", 100);
        }
        catch (Exception ex)
        {
            _ui.SetStep("mcp", StartupStepStatus.Warning, "MCP 登记失败：" + ex.Message);
        }
    }

    private async Task<bool> RunKnowledgeBaseAsync(CancellationToken ct)
    {
        _ui.SetStep("kb", StartupStepStatus.Running, "正在打开知识库…", 0);
        try
        {
            // Only reads the Instance property, on a thread-pool thread. The step counts as ready
            // if that read does not throw; any exception comes back through the await.
            await Task.Run(() => KnowledgeBaseService.Instance, ct);
            _ui.SetStep("kb", StartupStepStatus.Ok, "已就绪", 100);
            return true;
        }
        catch (Exception ex)
        {
            _ui.SetStep("kb", StartupStepStatus.Failed, "知识库初始化失败：" + ex.Message);
            return false;
        }
    }
}
