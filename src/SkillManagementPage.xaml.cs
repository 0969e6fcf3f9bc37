/*
 * Runs a WPF page that manages the local Python and Node.js runtimes, two built-in MCP servers,
 * third-party MCP servers from a config file, and the list of agent skills. On first load it
 * starts a two-second DispatcherTimer that re-reads client state from ExternalMcpManager and
 * redraws the server rows; the timer pauses while the page is hidden. RefreshSkills_Click rebuilds
 * the skill cards from SkillRegistry. Installs in progress are held in `_installingSkills` and
 * redrawn as tagged cards by RefreshSkillsList, so their progress survives each rebuild. Installs
 * are delegated to the installer services through Progress<string> callbacks, and a modal overlay
 * form writes JSON skill definitions and slash commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using MessageBox = System.Windows.MessageBox;

namespace AcademicPaperAssistant;

public partial class SkillManagementPage : UserControl
{
    /// <summary>
    /// 科研绘图与格式转换（chart-mcp）计入"可用"数量的工具前缀集合：
    /// - plt_*  : 绘图工具
    /// </summary>
    private static readonly HashSet<string> AllowedPlotModules = new(StringComparer.OrdinalIgnoreCase)
    {
        "plt_",
    };

    // ---- Theme colors ----
    private static readonly SolidColorBrush BrushPurple = new((Color)ColorConverter.ConvertFromString("#5B5FED")!);
    private static readonly SolidColorBrush BrushGreen = new((Color)ColorConverter.ConvertFromString("#4CAF50")!);
    private static readonly SolidColorBrush BrushAmber = new((Color)ColorConverter.ConvertFromString("#FFA000")!);
    private static readonly SolidColorBrush BrushMuted = new((Color)ColorConverter.ConvertFromString("#999999")!);
    private static readonly SolidColorBrush BrushWhite = Brushes.White;
    /// <summary>
    /// Label used in the running-status text for chart-mcp; the stopped text repeats the same words
    /// as a literal.
    /// </summary>
    private const string ChartMcpLabel = "科研绘图与格式转换";

    /// <summary>
    /// Created in OnFirstLoad, so it stays null until the page has loaded once; OnVisibleChanged
    /// uses null-conditional calls for that reason.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// True while the page is loaded and visible. OnPoll and RunOnUi check it, so UI updates are
    /// skipped while the page is hidden.
    /// </summary>
    private bool _active;
    /// <summary>
    /// Set only in OnFirstLoad. It keeps visibility changes that fire before the first load from
    /// starting polling early.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Null means the form is creating a new skill. Otherwise it holds the name of the skill being
    /// edited, and SkillFormSave_Click compares it with the saved name to detect a rename.
    /// </summary>
    private string? _editingSkillName;

    /// <summary>
    /// 正在安装的技能名 → 当前状态文本。
    /// 用于在技能列表中保持进度可见（即使依赖页面刷新）。
    /// </summary>
    private readonly Dictionary<string, string> _installingSkills = [];

    /// <summary>
    /// Builds the skill grid at construction time. Runtime detection and MCP polling wait for the
    /// Loaded event, because they need the dispatcher timer and the page's visibility state.
    /// </summary>
    public SkillManagementPage()
    {
        InitializeComponent();
        // The handler ignores its arguments, so passing nulls is just a way to reuse it as a plain
        // rebuild call.
        RefreshSkills_Click(null, null);

        // Visibility handling is wired now, but OnVisibleChanged does nothing until OnFirstLoad
        // has set `_initialized`.
        Loaded += OnFirstLoad;
        IsVisibleChanged += OnVisibleChanged;
    }

    /// <summary>
    /// Unsubscribes itself first. If the page is unloaded and loaded again, no second timer or
    /// second detection run is created.
    /// </summary>
    private void OnFirstLoad(object sender, RoutedEventArgs e)
    {
        Loaded -= OnFirstLoad;
        _initialized = true;
        // Set before the first RefreshMcpStatus and the timer start, so the first OnPoll tick is
        // not skipped.
        _active = true;
        RefreshMcpStatus();
        // Polls every 2 seconds. Each tick rebuilds the MCP status rows and the third-party list,
        // which reloads the config file.
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pollTimer.Tick += OnPoll;
        _pollTimer.Start();

        // Waits 300 ms on the thread pool, then hops back to the dispatcher because detection
        // writes to UI elements. The returned task is discarded so the load handler returns
        // immediately.
        _ = Task.Run(async () =>
        {
            await Task.Delay(300);
            await Dispatcher.InvokeAsync(DetectRuntimesAsync);
        });
    }

    /// <summary>
    /// Stops the timer when the page is hidden. When it is shown again, restarts the timer and
    /// refreshes at once instead of waiting up to 2 s for the next tick.
    /// </summary>
    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_initialized) return;
        if ((bool)e.NewValue)
        {
            // Guards against a second Start and refresh if a visible=true change arrives while the
            // page is already active.
            if (!_active)
            {
                _active = true;
                _pollTimer?.Start();
                RefreshMcpStatus();
            }
        }
        else
        {
            _active = false;
            _pollTimer?.Stop();
        }
    }

    /// <summary>
    /// Also checks `_active`, in case a tick was already queued when the timer was stopped.
    /// </summary>
    private void OnPoll(object? sender, EventArgs e)
    {
        if (!_active) return;
        RefreshMcpStatus();
    }

    // ================================================================
    //  Navigation
    // ================================================================

    private void BackToHome_Click(object sender, RoutedEventArgs e) => Services.WindowManager.GoBack(this);

    private void CloseGuideBanner_Click(object sender, RoutedEventArgs e) => GuideBanner.Visibility = Visibility.Collapsed;

    /// <summary>
    /// 在 UI 线程上安全执行操作（从其他线程调用且页面不可见时跳过）
    /// </summary>
    private void RunOnUi(Action action)
    {
        // On the UI thread the action always runs, whatever `_active` is. From another thread it
        // blocks in Dispatcher.Invoke, and `_active` is read on the UI thread at run time, so a
        // hidden page drops the update. Progress<T> objects created on the UI thread already post
        // their callbacks there, so most calls here take the first branch.
        if (Dispatcher.CheckAccess())
            action();
        else
            Dispatcher.Invoke(() => { if (_active) action(); });
    }

    #region ① Runtime Detection

    /// <summary>
    /// Python is checked first and Node second. Both update their own status dot, text and button
    /// visibility.
    /// </summary>
    private async Task DetectRuntimesAsync()
    {
        await DetectPythonRuntimeAsync();
        await DetectNodeRuntimeAsync();
    }

    /// <summary>
    /// SkillInstallerService.GetPythonExeAsync returns null when no interpreter is found. That null
    /// drives the dot colour, the text, and which of the install and re-detect buttons is shown.
    /// </summary>
    private async Task DetectPythonRuntimeAsync()
    {
        var pythonExe = await SkillInstallerService.GetPythonExeAsync();
        bool available = pythonExe != null;

        PythonRuntimeDot.Fill = available ? BrushGreen : BrushAmber;
        if (available)
        {
            // A null version, meaning the process failed, falls back to a generic "ready" text
            // instead of an error.
            var version = await GetPythonVersionAsync(pythonExe!);
            PythonRuntimeText.Text = $"Python: {version ?? "已就绪"}";
            InstallPythonBtn.Visibility = Visibility.Collapsed;
            RedetectPythonBtn.Visibility = Visibility.Visible;
        }
        else
        {
            PythonRuntimeText.Text = "Python: 未安装 — 点击安装内置环境，或前往系统设置切换";
            InstallPythonBtn.Visibility = Visibility.Visible;
            RedetectPythonBtn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Launches the interpreter with --version and joins stdout and stderr, so the version string
    /// is captured whichever stream the interpreter writes it to. Any launch or read exception
    /// yields null.
    /// </summary>
    private static async Task<string?> GetPythonVersionAsync(string pythonExe)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return null;
            var output = await proc.StandardOutput.ReadToEndAsync();
            output += await proc.StandardError.ReadToEndAsync();
            await proc.WaitForExitAsync();
            return output.Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// Turns any exception from the interpreter lookup into false, so callers can branch without
    /// their own try block.
    /// </summary>
    private static async Task<bool> IsAnyPythonAvailableAsync()
    {
        try
        {
            var pythonExe = await SkillInstallerService.GetPythonExeAsync();
            return pythonExe != null;
        }
        catch { return false; }
    }

    /// <summary>
    /// Runs `python -c "import &lt;module&gt;"`. Exit code 0 means the module is importable; any
    /// non-zero code, a failed launch or an exception counts as missing.
    /// </summary>
    private static async Task<bool> CheckModuleAsync(string pythonExe, string module)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = pythonExe,
                Arguments = $"-c \"import {module}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            await proc.WaitForExitAsync();
            return proc.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// 一键安装全部：确认后自动安装 Python 运行时 + 两个 MCP 服务依赖 + 内置技能依赖
    /// </summary>
    private async void InstallAll_Click(object sender, RoutedEventArgs e)
    {
        // ---- 全局进度指示器 ----
        int currentStep = 0;
        // Four phases: runtime, chart-mcp dependencies, cnki-wanfang-search dependencies, built-in
        // skills.
        int totalSteps = 4;

        // Local function that closes over currentStep and totalSteps, so each call shows the
        // values as they are when the UI action runs. Example: currentStep 2 of 4 gives "2/4" and
        // a bar at 50.
        void UpdateGlobalProgress(string label, string detail)
        {
            RunOnUi(() =>
            {
                ProgressLabel.Text = label;
                ProgressPercent.Text = $"{currentStep}/{totalSteps}";
                InstallProgressBar.Value = (double)currentStep / totalSteps * 100;
                ProgressDetail.Text = detail;
            });
        }

        // ---- 一键安装确认界面 ----
        bool pythonReady = await IsAnyPythonAvailableAsync();

        // Looked up again to get the path itself, because CheckModuleAsync needs the executable.
        // When it is null, both MCP readiness flags stay false and their phases will install.
        var pythonExe = await SkillInstallerService.GetPythonExeAsync();
        bool chartReady = false, cnkiReady = false;
        if (pythonExe != null)
        {
            // `&&` short-circuits, so fastmcp is only probed when figrecipe imports.
            chartReady = await CheckModuleAsync(pythonExe, "figrecipe") &&
                         await CheckModuleAsync(pythonExe, "fastmcp");
            bool hasPlaywright = await CheckModuleAsync(pythonExe, "playwright");
            bool hasBs4 = await CheckModuleAsync(pythonExe, "bs4");
            bool hasFastmcp = await CheckModuleAsync(pythonExe, "fastmcp");
            // Readiness needs playwright, bs4 and fastmcp to be importable. Whether the Chromium
            // browser is present is not checked here.
            cnkiReady = hasPlaywright && hasBs4 && hasFastmcp;
        }

        // Used only to list built-in skills in the confirmation text. Phase 4 queries the registry
        // again after the earlier phases have changed things.
        var builtinSkillsToInstall = SkillRegistry.GetSkillStatuses()
            .Where(s => s.IsBuiltIn)
            .ToList();

        var confirmParts = new List<string>();
        confirmParts.Add("将自动检测并安装以下内容（全程国内镜像）：");
        confirmParts.Add("");
        confirmParts.Add("── 运行时环境 ──");
        confirmParts.Add(pythonReady ? "  ✓ Python 3.12 - 已就绪" : "  ✗ Python 3.12 - 需要安装 (~90MB)");
        confirmParts.Add("");
        confirmParts.Add("  注: 当前所有内置工具均仅需 Python，无需 Node.js");
        confirmParts.Add("── MCP 服务依赖 ──");
        confirmParts.Add(chartReady ? "  ✓ 科研绘图与格式转换 - 已就绪" : "  ○ 科研绘图与格式转换: pip install fastmcp + figrecipe");
        confirmParts.Add(cnkiReady ? "  ✓ cnki-wanfang-search (知网+万方+网页搜索) - 已就绪" : "  ○ cnki-wanfang-search: pip install playwright + Chromium (~150MB)");
        confirmParts.Add("");
        confirmParts.Add("── 内置技能 ──");

        // Keeps the section heading meaningful when the registry reports no built-in skills.
        if (builtinSkillsToInstall.Count == 0)
        {
            confirmParts.Add("  (无内置技能)");
        }
        else
        {
            foreach (var bs in builtinSkillsToInstall)
            {
                // Only the overall InstallState is shown here; per-dependency states are not
                // listed.
                var pre = bs.InstallState == SkillInstallState.Installed ? "✓ 已就绪" : "○ 待安装";
                confirmParts.Add($"  {pre}  {bs.DisplayName}");
            }
        }

        confirmParts.Add("");
        confirmParts.Add("预计时间: 首次安装约 3-8 分钟，已就绪则秒级完成");
        confirmParts.Add("");
        confirmParts.Add("是否继续？");

        // Anything other than OK, including closing the dialog, returns before any button or panel
        // is changed.
        var confirm = MessageBox.Show(
            string.Join("\n", confirmParts),
            "一键安装全部",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.OK)
            return;

        // ---- 开始实际安装 ----
        totalSteps = 4; // 运行时 + chart-mcp 依赖 + cnki-wanfang-search 依赖 + 内置技能
        // Reset after the dialog, so the progress display starts from step 0 when the run begins.
        currentStep = 0;

        try
        {
            // The button stays disabled for the whole run so the sequence cannot be started twice;
            // finally re-enables it and restores its label.
            InstallAllBtn.IsEnabled = false;
            InstallAllBtn.Content = "安装中...";

            ProgressPanel.Visibility = Visibility.Visible;

            // ---- Phase 1: Python 运行时（所有技能的 Python MCP 共用）----
            currentStep = 1;
            // Phase 1 installs the embedded runtime only when no interpreter was found earlier;
            // otherwise it shows a skip message.
            if (!pythonReady)
            {
                UpdateGlobalProgress("安装 Python 运行时", "正在安装内置 Python...");
                PythonProgressPanel.Visibility = Visibility.Visible;
                PythonInstallProgressBar.Value = 0;
                PythonProgressText.Text = "正在安装 Python...";
                PythonRuntimeDot.Fill = BrushAmber;
                PythonRuntimeText.Text = "Python: 安装中...";
                // Keeps the installer's exception message so the failure raised below can include
                // it instead of a generic reason.
                string? pythonError = null;
                try
                {
                    // The Progress is created on the UI thread, so its callback runs there and
                    // updates both the global detail text and the Python panel.
                    await EmbeddedPythonInstaller.InstallAsync(new Progress<string>(msg =>
                    {
                        RunOnUi(() =>
                        {
                            ProgressDetail.Text = msg;
                            PythonProgressText.Text = msg;
                        });
                    }));
                }
                catch (Exception ex)
                {
                    pythonError = ex.Message;
                    ProgressDetail.Text = $"Python 安装失败: {ex.Message}";
                }
                PythonProgressPanel.Visibility = Visibility.Collapsed;
                // Success is decided by detecting an interpreter again, not by whether
                // InstallAsync threw. With none found, the exception jumps to the outer catch and
                // phases 2–4 do not run.
                pythonReady = await IsAnyPythonAvailableAsync();
                if (!pythonReady)
                    throw new InvalidOperationException($"Python 安装失败: {pythonError ?? "未检测到可用的 Python"}");
            }
            else
            {
                UpdateGlobalProgress("Python 运行时", "已就绪，跳过");
                // Short pause so the skip message is readable before the next phase overwrites it.
                await Task.Delay(400);
            }

            // ---- Phase 2: 绘图与格式转换 MCP 依赖 ----
            currentStep = 2;
            var chartProgress = new Progress<string>(msg => RunOnUi(() => ProgressDetail.Text = msg));
            if (!chartReady)
            {
                UpdateGlobalProgress("安装 科研绘图与格式转换 依赖", "pip install fastmcp + figrecipe...");
                // The boolean result is not checked here, so the run moves on to phase 3 whether
                // or not the install reports success.
                await ExternalMcpManager.Instance.InstallChartMcpDepsAsync(chartProgress);
            }
            else
            {
                UpdateGlobalProgress("科研绘图与格式转换 依赖", "已就绪，跳过");
                await Task.Delay(300);
            }

            // ---- Phase 3: cnki-wanfang-search MCP 依赖 ----
            currentStep = 3;
            // Each phase gets its own Progress instance, but all of them write to the same detail
            // line.
            var cnkiProgress = new Progress<string>(msg => RunOnUi(() => ProgressDetail.Text = msg));
            if (!cnkiReady)
            {
                UpdateGlobalProgress("安装 cnki-wanfang-search 依赖", "pip install playwright + Chromium (~150MB)...");
                // As in phase 2, only an exception, not a false result, stops the sequence here.
                await ExternalMcpManager.Instance.InstallCnkiWanfangDepsAsync(cnkiProgress);
            }
            else
            {
                UpdateGlobalProgress("cnki-wanfang-search 依赖", "已就绪，跳过");
                await Task.Delay(300);
            }

            // ---- Phase 4: 内置技能依赖逐个检测安装 ----
            currentStep = 4;
            // Re-queried so earlier phases are reflected. Selects built-in skills that are not
            // Installed or that report any Missing dependency; a dependency in the Failed state
            // alone does not qualify.
            var builtinSkills = SkillRegistry.GetSkillStatuses()
                .Where(s => s.IsBuiltIn &&
                           (s.InstallState != SkillInstallState.Installed ||
                            s.PythonState == DependencyState.Missing ||
                            s.NodeState == DependencyState.Missing ||
                            s.PlaywrightState == DependencyState.Missing))
                .ToList();

            if (builtinSkills.Count == 0)
            {
                UpdateGlobalProgress("内置技能", "所有内置技能已就绪，跳过");
                await Task.Delay(400);
            }
            else
            {
                int skillIdx = 0;
                int okCount = 0, failCount = 0;
                var failNames = new List<string>();

                foreach (var skill in builtinSkills)
                {
                    skillIdx++;
                    // A status entry with no matching agent skill is skipped without being counted
                    // as a success or a failure, though skillIdx still advances.
                    var agentSkill = SkillRegistry.FindAgentSkill(skill.Name);
                    if (agentSkill != null)
                    {
                        UpdateGlobalProgress($"安装技能 ({skillIdx}/{builtinSkills.Count})", skill.DisplayName);
                        var skillProgress = new Progress<string>(msg =>
                            RunOnUi(() => ProgressDetail.Text = $"{skill.DisplayName}: {msg}"));
                        // A true result counts as success. A false result records the display name
                        // for the warning shown afterwards.
                        if (await SkillInstallerService.Instance.InstallSkillAsync(agentSkill, skillProgress))
                            okCount++;
                        else { failCount++; failNames.Add(skill.DisplayName); }
                    }
                }

                // The success line is only ever shown together with failures. An all-success run
                // falls through to the generic completion dialog instead.
                var resultParts = new List<string>();
                if (okCount > 0) resultParts.Add($"✅ {okCount} 个技能安装成功");
                if (failCount > 0) resultParts.Add($"⚠ {failCount} 个技能有问题: {string.Join("、", failNames)}");
                if (failCount > 0)
                {
                    MessageBox.Show(
                        string.Join("\n", resultParts),
                        "安装完成（有错误）",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    // Returns early from inside try; finally still hides the progress panel,
                    // re-enables the button and refreshes detection and the skill list.
                    return;
                }
            }

            // ---- 完成 ----
            UpdateGlobalProgress("安装完成", "");
            // Forced to 100% and a "done" label, overriding the "4/4" numbers that
            // UpdateGlobalProgress just wrote.
            InstallProgressBar.Value = 100;
            ProgressPercent.Text = "完成";

            MessageBox.Show(
                "一键安装全部完成！\n\n运行时环境已就绪，内置技能依赖已安装。\n请重启应用以使用全部功能。",
                "安装完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Catches the phase 1 failure and any exception from the installers. Written directly,
            // because this continuation runs on the UI thread.
            ProgressDetail.Text = $"安装异常: {ex.Message}";
            MessageBox.Show(
                $"安装过程中出现错误：\n{ex.Message}",
                "安装失败",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Always runs after the run, whether it succeeded, failed or returned early.
            ProgressPanel.Visibility = Visibility.Collapsed;
            InstallAllBtn.IsEnabled = true;
            InstallAllBtn.Content = "🚀 一键安装全部";

            // Detection runs again after the install, so the runtime rows match what is now on
            // disk.
            await Dispatcher.InvokeAsync(DetectRuntimesAsync);
            RefreshSkills_Click(null, null);
        }
    }

    /// <summary>
    /// Installs only the embedded Python runtime. The final status text comes from the detection in
    /// finally, not from the installer's messages.
    /// </summary>
    private async void InstallPython_Click(object sender, RoutedEventArgs e)
    {
        InstallPythonBtn.IsEnabled = false;
        PythonProgressPanel.Visibility = Visibility.Visible;
        PythonInstallProgressBar.Value = 0;
        PythonProgressText.Text = "正在安装 Python 运行时...";
        PythonRuntimeDot.Fill = BrushAmber;
        PythonRuntimeText.Text = "Python: 安装中...";

        try
        {
            await EmbeddedPythonInstaller.InstallAsync(new Progress<string>(msg =>
            {
                RunOnUi(() => PythonProgressText.Text = msg);
            }));
        }
        catch (Exception ex)
        {
            PythonProgressText.Text = $"错误: {ex.Message}";
        }
        finally
        {
            PythonProgressPanel.Visibility = Visibility.Collapsed;
            InstallPythonBtn.IsEnabled = true;
            // Decides the dot colour and which buttons are visible after the attempt, whether or
            // not InstallAsync threw.
            await DetectPythonRuntimeAsync();
        }
    }

    /// <summary>
    /// Disables the button around a 200 ms pause and a new detection pass, so repeated clicks
    /// cannot overlap.
    /// </summary>
    private async void RedetectPython_Click(object sender, RoutedEventArgs e)
    {
        RedetectPythonBtn.IsEnabled = false;
        await Task.Delay(200);
        await DetectPythonRuntimeAsync();
        RedetectPythonBtn.IsEnabled = true;
    }

    /// <summary>
    /// Both checks are synchronous reads on SkillInstallerService. A missing Node uses the muted
    /// colour rather than amber, matching the "not required" text.
    /// </summary>
    private async Task DetectNodeRuntimeAsync()
    {
        bool available = SkillInstallerService.IsNodeAvailable();
        NodeRuntimeDot.Fill = available ? BrushGreen : BrushMuted;
        if (available)
        {
            var ver = SkillInstallerService.NodeVersion;
            NodeRuntimeText.Text = $"Node.js: {ver ?? "已就绪"}";
            InstallNodeBtn.Visibility = Visibility.Collapsed;
            RedetectNodeBtn.Visibility = Visibility.Visible;
        }
        else
        {
            NodeRuntimeText.Text = "Node.js: 未安装（非必需）";
            InstallNodeBtn.Visibility = Visibility.Visible;
            RedetectNodeBtn.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Install errors are shown in the Node status text. The detection that follows then rewrites
    /// that text and toggles the install and re-detect buttons.
    /// </summary>
    private async void InstallNode_Click(object sender, RoutedEventArgs e)
    {
        InstallNodeBtn.IsEnabled = false;
        InstallNodeBtn.Content = "下载中...";
        NodeRuntimeDot.Fill = BrushAmber;
        NodeRuntimeText.Text = "Node.js: 下载中 (~32MB)...";

        try
        {
            await SkillInstallerService.Instance.InstallNodeRuntimeAsync(new Progress<string>(msg =>
            {
                RunOnUi(() => NodeRuntimeText.Text = $"Node.js: {msg}");
            }));
        }
        catch (Exception ex)
        {
            NodeRuntimeText.Text = $"Node.js: 安装失败 - {ex.Message}";
        }
        await DetectNodeRuntimeAsync();
    }

    private async void RedetectNode_Click(object sender, RoutedEventArgs e)
    {
        RedetectNodeBtn.IsEnabled = false;
        await Task.Delay(200);
        await DetectNodeRuntimeAsync();
        RedetectNodeBtn.IsEnabled = true;
    }

    #endregion

    #region ② chart-mcp Commands

    /// <summary>
    /// Runs the dependency install through Task.Run. The Progress is built on the UI thread
    /// beforehand, so messages still land on the UI thread.
    /// </summary>
    private async void ChartMcpInstall_Click(object sender, RoutedEventArgs e)
    {
        ChartMcpInstallBtn.IsEnabled = false;
        ChartMcpProgress.Text = "检测依赖...";
        ChartMcpProgress.Visibility = Visibility.Visible;
        ChartMcpDot.Fill = BrushAmber;

        try
        {
            var progress = new Progress<string>(msg => RunOnUi(() => ChartMcpProgress.Text = msg));
            bool ok = await Task.Run(() => ExternalMcpManager.Instance.InstallChartMcpDepsAsync(progress));

            ChartMcpProgress.Text = ok ? "✅ 依赖安装完成" : "❌ 安装失败，请重试";
            // Colours the dot by the install result. The RefreshMcpStatus call in finally then
            // repaints it by running state, so the result persists mainly in the progress text.
            ChartMcpDot.Fill = ok ? BrushGreen : Brushes.Red;
        }
        catch (Exception ex)
        {
            ChartMcpProgress.Text = $"❌ {ex.Message}";
        }
        finally
        {
            ChartMcpInstallBtn.IsEnabled = true;
            RefreshMcpStatus();
        }
    }

    /// <summary>
    /// The start error is saved, RefreshMcpStatus runs, and only then is the error written.
    /// Reversing that order would let the "stopped" text replace the error.
    /// </summary>
    private async void ChartMcpStart_Click(object sender, RoutedEventArgs e)
    {
        ChartMcpStartBtn.IsEnabled = false;
        ChartMcpDot.Fill = BrushAmber;
        ChartMcpText.Text = "科研绘图与格式转换: 启动中...";

        string? startError = null;
        try
        {
            await ExternalMcpManager.Instance.ActivateChartMcpAsync();
        }
        catch (Exception ex)
        {
            startError = $"科研绘图与格式转换: 启动失败 - {ex.Message}";
        }

        RefreshMcpStatus();
        if (startError != null) ChartMcpText.Text = startError;
        ChartMcpStartBtn.IsEnabled = true;
    }

    /// <summary>
    /// Exceptions are swallowed. RefreshMcpStatus then sets the stop button's IsEnabled from the
    /// running state, which re-enables it only if the server is still running.
    /// </summary>
    private async void ChartMcpStop_Click(object sender, RoutedEventArgs e)
    {
        ChartMcpStopBtn.IsEnabled = false;
        try
        {
            await ExternalMcpManager.Instance.DeactivateSkillAsync("chart-mcp");
        }
        catch { }

        RefreshMcpStatus();
    }

    /// <summary>
    /// Same flow as the chart-mcp install, but for the cnki-wanfang-search dependencies and
    /// controls.
    /// </summary>
    private async void CnkiWanfangInstall_Click(object sender, RoutedEventArgs e)
    {
        CnkiWanfangInstallBtn.IsEnabled = false;
        CnkiWanfangProgress.Text = "检测依赖...";
        CnkiWanfangProgress.Visibility = Visibility.Visible;
        CnkiWanfangDot.Fill = BrushAmber;

        try
        {
            var progress = new Progress<string>(msg => RunOnUi(() => CnkiWanfangProgress.Text = msg));
            bool ok = await Task.Run(() => ExternalMcpManager.Instance.InstallCnkiWanfangDepsAsync(progress));

            CnkiWanfangProgress.Text = ok ? "✅ 依赖安装完成" : "❌ 安装失败，请重试";
            CnkiWanfangDot.Fill = ok ? BrushGreen : Brushes.Red;
        }
        catch (Exception ex)
        {
            CnkiWanfangProgress.Text = $"❌ {ex.Message}";
        }
        finally
        {
            CnkiWanfangInstallBtn.IsEnabled = true;
            RefreshMcpStatus();
        }
    }

    /// <summary>
    /// Same save-refresh-overwrite order as ChartMcpStart_Click, so a start error stays visible.
    /// </summary>
    private async void CnkiWanfangStart_Click(object sender, RoutedEventArgs e)
    {
        CnkiWanfangStartBtn.IsEnabled = false;
        CnkiWanfangDot.Fill = BrushAmber;
        CnkiWanfangText.Text = "cnki-wanfang-search: 启动中...";

        string? startError = null;
        try
        {
            await ExternalMcpManager.Instance.ActivateCnkiWanfangMcpAsync();
        }
        catch (Exception ex)
        {
            startError = $"cnki-wanfang-search: 启动失败 - {ex.Message}";
        }

        RefreshMcpStatus();
        if (startError != null) CnkiWanfangText.Text = startError;
        CnkiWanfangStartBtn.IsEnabled = true;
    }

    /// <summary>
    /// Identifies the server by its skill name "cnki-wanfang-search". Errors are swallowed and the
    /// UI is rebuilt from the running state.
    /// </summary>
    private async void CnkiWanfangStop_Click(object sender, RoutedEventArgs e)
    {
        CnkiWanfangStopBtn.IsEnabled = false;
        try
        {
            await ExternalMcpManager.Instance.DeactivateSkillAsync("cnki-wanfang-search");
        }
        catch { }
        RefreshMcpStatus();
    }

    /// <summary>
    /// Reads both built-in servers from ExternalMcpManager.ActiveClients by SkillName. A missing
    /// client or one that is not running counts as stopped with zero tools. The method then also
    /// rebuilds the third-party list.
    /// </summary>
    private void RefreshMcpStatus()
    {
        // ---- chart-mcp 状态 ----
        var chartClient = ExternalMcpManager.Instance.ActiveClients.FirstOrDefault(c => c.SkillName == "chart-mcp");
        bool chartRunning = chartClient?.IsRunning ?? false;
        int chartTotalTools = chartRunning ? chartClient!.DiscoveredTools.Count : 0;
        // Counts tools whose names start with an allowed prefix, case-insensitively, and are not
        // marked broken by McpToolGate. Example: 12 tools discovered, 8 starting with "plt_", 1 of
        // those broken, shows "7 available / 12 total".
        int chartTools = chartRunning
            ? chartClient!.DiscoveredTools.Count(t =>
                AllowedPlotModules.Any(m => t.Name.StartsWith(m, StringComparison.OrdinalIgnoreCase))
                && !McpToolGate.IsBroken(t.Name))
            : 0;

        ChartMcpDot.Fill = chartRunning ? BrushGreen : BrushMuted;
        ChartMcpText.Text = chartRunning
            ? $"{ChartMcpLabel}: 运行中 ({chartTools} 个可用 / {chartTotalTools} 个总计)"
            : $"科研绘图与格式转换: 已停止";
        // Start and stop buttons are mutually exclusive, so exactly one of them is visible.
        ChartMcpStartBtn.Visibility = !chartRunning ? Visibility.Visible : Visibility.Collapsed;
        ChartMcpStopBtn.Visibility = chartRunning ? Visibility.Visible : Visibility.Collapsed;
        ChartMcpStopBtn.IsEnabled = chartRunning;

        // ---- cnki-wanfang-search 状态 ----
        var cnkiClient = ExternalMcpManager.Instance.ActiveClients.FirstOrDefault(c => c.SkillName == "cnki-wanfang-search");
        bool cnkiRunning = cnkiClient?.IsRunning ?? false;
        // Unlike chart-mcp, all discovered tools are counted, with no prefix or broken-tool
        // filter.
        int cnkiTools = cnkiRunning ? cnkiClient!.DiscoveredTools.Count : 0;

        CnkiWanfangDot.Fill = cnkiRunning ? BrushGreen : BrushMuted;
        CnkiWanfangText.Text = cnkiRunning
            ? $"cnki-wanfang-search: 运行中 ({cnkiTools} 个工具可用)"
            : $"cnki-wanfang-search: 已停止";
        CnkiWanfangStartBtn.Visibility = !cnkiRunning ? Visibility.Visible : Visibility.Collapsed;
        CnkiWanfangStopBtn.Visibility = cnkiRunning ? Visibility.Visible : Visibility.Collapsed;
        CnkiWanfangStopBtn.IsEnabled = cnkiRunning;

        // ---- 第三方 MCP 服务器列表 ----
        RefreshThirdPartyMcpList();
    }

    // ================================================================
    //  Third-Party MCP Servers
    // ================================================================

    private void RefreshThirdPartyMcpList()
    {
        // Rebuilt from scratch on every poll: the config is loaded again from disk and all rows
        // are recreated, so any button in this list lives no longer than one 2 s tick.
        ThirdPartyMcpList.Children.Clear();
        var configs = ThirdPartyMcpConfigs.Load();
        if (configs.Servers.Count == 0) return;

        foreach (var (name, cfg) in configs.Servers)
        {
            // Disabled servers get no row at all, so they cannot be started, stopped or deleted
            // from this page.
            if (cfg.Disabled) continue;

            var running = ExternalMcpManager.Instance.ActiveClients.FirstOrDefault(c => c.SkillName == name);
            bool isRunning = running?.IsRunning ?? false;
            int toolCount = isRunning ? running!.DiscoveredTools.Count : 0;
            // A server with a Url is labelled URL; any other server is labelled stdio. The label
            // only appears in the stopped text.
            string transportType = cfg.Url != null ? "URL" : "stdio";
            // Falls back to the config key when there is no description.
            string display = cfg.Description ?? name;

            var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 状态指示 + 名称
            var statusStack = new StackPanel { Orientation = Orientation.Horizontal };
            var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10,
                Fill = isRunning ? BrushGreen : BrushMuted,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            statusStack.Children.Add(dot);
            statusStack.Children.Add(new TextBlock
            {
                Text = isRunning ? $"{display} ● 运行中 ({toolCount} 工具)" : $"{display} ○ 已停止 ({transportType})",
                FontSize = 13, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555")!),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(statusStack, 0);
            grid.Children.Add(statusStack);

            // 按钮
            var btnStack = new StackPanel { Orientation = Orientation.Horizontal };
            if (isRunning)
            {
                // FindResource throws if "SmallButton" cannot be resolved from this element's
                // resource scope.
                var stopBtn = new Button { Content = "停止", Style = FindResource("SmallButton") as Style };
                // Captures this server's name, so each row stops its own client.
                stopBtn.Click += async (_, _) =>
                {
                    await ExternalMcpManager.Instance.DeactivateSkillAsync(name);
                    RefreshMcpStatus();
                };
                btnStack.Children.Add(stopBtn);
            }
            else
            {
                var startBtn = new Button { Content = "启动", Style = FindResource("SmallButton") as Style };
                // Passes the config captured at row-build time, which may be up to one poll
                // interval old.
                startBtn.Click += async (_, _) =>
                {
                    await ExternalMcpManager.Instance.ActivateThirdPartyMcpAsync(name, cfg);
                    RefreshMcpStatus();
                };
                btnStack.Children.Add(startBtn);
            }
            var deleteBtn = new Button
            {
                Content = "删除", Background = Brushes.Red, Foreground = Brushes.White,
                BorderThickness = new Thickness(0), Padding = new Thickness(8, 3, 8, 3), FontSize = 11,
                Cursor = Cursors.Hand, Margin = new Thickness(6, 0, 0, 0),
            };
            // Loads a fresh copy of the config before removing the key, so the save writes the
            // latest file. Only the config entry is removed here; no deactivate call is made.
            deleteBtn.Click += (_, _) =>
            {
                var c = ThirdPartyMcpConfigs.Load();
                c.Servers.Remove(name);
                c.Save();
                RefreshMcpStatus();
            };
            btnStack.Children.Add(deleteBtn);
            Grid.SetColumn(btnStack, 1);
            grid.Children.Add(btnStack);

            ThirdPartyMcpList.Children.Add(grid);
        }
    }

    /// <summary>
    /// The sample text in the prompt shows the expected shape: a top-level mcpServers object keyed
    /// by server name, each with a command and args.
    /// </summary>
    private void ImportMcpJson_Click(object sender, RoutedEventArgs e)
    {
        var dlg = Microsoft.VisualBasic.Interaction.InputBox(
            "粘贴 Claude Code 格式的 mcp.json 内容:\n\n{\n  \"mcpServers\": {\n    \"myserver\": {\n      \"command\": \"npx\",\n      \"args\": [\"-y\", \"@scope/server\"]\n    }\n  }\n}",
            "导入 mcp.json", "", -1, -1);
        // Cancel and an empty entry both come back as empty text and end here.
        if (string.IsNullOrWhiteSpace(dlg)) return;
        try
        {
            var configs = ThirdPartyMcpConfigs.Load();
            // A parse error here skips Save, so a failed import leaves the stored config
            // unchanged.
            configs.ImportFromMcpJson(dlg);
            configs.Save();
            RefreshMcpStatus();
        }
        catch (Exception ex) { MessageBox.Show($"导入失败: {ex.Message}", "导入错误", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    #endregion

    #region ③ Skills

    private void BrowseSkillFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the Windows Forms folder picker; only an OK result starts an install.
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择包含 SKILL.md 的技能文件夹"
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Fire-and-forget. InstallFromFolderAsync handles its own errors and reports them
            // through the installing card.
            _ = InstallFromFolderAsync(dialog.SelectedPath);
        }
    }

    private async void InstallFromUrl_Click(object sender, RoutedEventArgs e)
    {
        // Any non-blank entry goes to InstallFromUrlAsync; the listed formats are interpreted by
        // SkillInstallerService.
        var source = Microsoft.VisualBasic.Interaction.InputBox(
            "输入技能安装来源:\n\nGitHub简写: someuser/sample-skills\nGit URL: https://github.com/...\nnpm包: npx:package-name\n或直接拖放文件夹到下方区域",
            "从链接安装", "", -1, -1);
        if (!string.IsNullOrWhiteSpace(source))
            await InstallFromUrlAsync(source);
    }

    /// <summary>
    /// Tracks the install in `_installingSkills`, keyed by display name, and reports progress
    /// through that entry. Successful entries disappear after 2 s; failed ones stay with their
    /// reason.
    /// </summary>
    private async System.Threading.Tasks.Task InstallFromFolderAsync(string folderPath)
    {
        // Trailing separators are trimmed first, so both "C:\skills\foo" and "C:\skills\foo\" give
        // "foo".
        var displayName = System.IO.Path.GetFileName(folderPath.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar));

        // 如果同名技能正在安装，跳过
        lock (_installingSkills)
        {
            // A second install with the same display name while one is in progress is ignored
            // instead of replacing the first entry.
            if (_installingSkills.ContainsKey(displayName)) return;
            _installingSkills[displayName] = "准备中...";
        }
        RefreshSkillsList();

        try
        {
            // Updates the entry only if it still exists, so a late progress message cannot bring
            // back an entry that has already been removed.
            IProgress<string> progress = new Progress<string>(msg =>
            {
                RunOnUi(() =>
                {
                    lock (_installingSkills)
                    {
                        if (_installingSkills.ContainsKey(displayName))
                            _installingSkills[displayName] = msg;
                    }
                    RefreshSkillsList();
                });
            });
            // Progress.Report posts asynchronously, so this text can appear after the install has
            // already started.
            progress.Report("正在安装...");
            var result = await SkillInstallerService.Instance.IngestFromDirectoryAsync(folderPath, progress);

            lock (_installingSkills)
            {
                // A null result counts as failure, with the reason read from the static
                // SkillInstallerService.LastInstallError. Blank means "unknown reason".
                _installingSkills[displayName] = result != null
                    ? $"✅ 安装成功"
                    : $"❌ 安装失败：{(string.IsNullOrWhiteSpace(SkillInstallerService.LastInstallError) ? "未知原因" : SkillInstallerService.LastInstallError)}";
            }
        }
        catch (Exception ex)
        {
            lock (_installingSkills)
            {
                _installingSkills[displayName] = $"❌ 安装失败：{ex.Message}";
            }
        }
        finally
        {
            // Redraws once with the final ✅ or ❌ state before deciding whether to clear it.
            RefreshSkillsList();
            // 成功则自动消失，失败则让用户看到原因
            if (!_installingSkills.TryGetValue(displayName, out var finalState) || !finalState.Contains("❌"))
            {
                // The entry is removed 2 s after success. A state containing ❌ skips this block
                // and stays in the dictionary, so it is redrawn on every later rebuild.
                await System.Threading.Tasks.Task.Delay(2000);
                lock (_installingSkills) { _installingSkills.Remove(displayName); }
                RefreshSkillsList();
            }
            // Rebuilds the grid so a newly installed skill appears. That rebuild also re-adds any
            // entries still in progress.
            RefreshSkills_Click(null, null);
        }
    }

    /// <summary>
    /// Same lifecycle as InstallFromFolderAsync; only the display name and the service call differ.
    /// </summary>
    private async System.Threading.Tasks.Task InstallFromUrlAsync(string url)
    {
        // For a non-http source containing '/', the last segment is used: "someuser/sample-skills"
        // becomes "sample-skills". A Windows ZIP path has no '/' and is kept whole.
        var displayName = url.Contains('/') && !url.StartsWith("http") ? url.Split('/').Last() : url;
        // Long names are cut to 30 characters plus "...". Two sources sharing the same first 30
        // characters therefore share one key, and the second is ignored while the first runs.
        displayName = displayName.Length > 30 ? displayName.Substring(0, 30) + "..." : displayName;

        // 如果同名技能正在安装，跳过
        lock (_installingSkills)
        {
            if (_installingSkills.ContainsKey(displayName)) return;
            _installingSkills[displayName] = "准备中...";
        }
        RefreshSkillsList();

        try
        {
            IProgress<string> progress = new Progress<string>(msg =>
            {
                RunOnUi(() =>
                {
                    lock (_installingSkills)
                    {
                        if (_installingSkills.ContainsKey(displayName))
                            _installingSkills[displayName] = msg;
                    }
                    RefreshSkillsList();
                });
            });
            progress.Report("正在解析来源...");
            var result = await SkillInstallerService.Instance.InstallFromUrlAsync(url, progress);

            lock (_installingSkills)
            {
                _installingSkills[displayName] = result != null
                    ? $"✅ 安装成功"
                    : $"❌ 安装失败：{(string.IsNullOrWhiteSpace(SkillInstallerService.LastInstallError) ? "未知原因" : SkillInstallerService.LastInstallError)}";
            }
        }
        catch (Exception ex)
        {
            lock (_installingSkills)
            {
                _installingSkills[displayName] = $"❌ 安装失败：{ex.Message}";
            }
        }
        finally
        {
            RefreshSkillsList();
            // 成功则自动消失，失败则让用户看到原因
            if (!_installingSkills.TryGetValue(displayName, out var finalState) || !finalState.Contains("❌"))
            {
                await System.Threading.Tasks.Task.Delay(2000);
                lock (_installingSkills) { _installingSkills.Remove(displayName); }
                RefreshSkillsList();
            }
            RefreshSkills_Click(null, null);
        }
    }

    private void SkillDropZone_DragEnter(object sender, DragEventArgs e)
    {
        // Offers a copy effect only for file drops; other data formats are refused.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            DropHintText.Text = "释放以安装技能";
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
    }

    private void SkillDropZone_DragLeave(object sender, DragEventArgs e)
    {
        DropHintText.Text = "拖放技能文件夹到此处安装";
    }

    /// <summary>
    /// Only the first dropped path is used. A ".zip" suffix (any case) sends the path to the URL
    /// installer, and anything else is treated as a skill folder.
    /// </summary>
    private void SkillDropZone_Drop(object sender, DragEventArgs e)
    {
        DropHintText.Text = "拖放技能文件夹或 ZIP 到此处安装";
        var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (paths == null || paths.Length == 0) return;
        var path = paths[0];
        // 支持文件夹和 ZIP
        if (path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            _ = InstallFromUrlAsync(path);
        else
            _ = InstallFromFolderAsync(path);
    }

    /// <summary>
    /// Clears the whole panel, including installing cards, then lays out all skills sorted by
    /// DisplayName in a fixed three-column grid.
    /// </summary>
    private void RefreshSkills_Click(object? sender, RoutedEventArgs? e)
    {
        SkillsListPanel.Children.Clear();
        var skills = SkillRegistry.GetSkillStatuses();

        // With no skills the method returns before RefreshSkillsList, so this branch does not
        // re-add installing cards.
        if (skills.Count == 0)
        {
            NoSkillsText.Visibility = Visibility.Visible;
            return;
        }

        NoSkillsText.Visibility = Visibility.Collapsed;

        // 按名称排序后排列为网格
        var sorted = skills.OrderBy(x => x.DisplayName).ToList();

        // 固定3列
        const int cols = 3;
        // Rounded up so a partial last row gets space. Example: 7 skills give 3 rows, and index 4
        // lands at row 1, column 1.
        var rows = (int)Math.Ceiling((double)sorted.Count / cols);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        for (int r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < sorted.Count; i++)
        {
            var skillCard = BuildSkillCard(sorted[i]);
            skillCard.VerticalAlignment = VerticalAlignment.Stretch;
            Grid.SetRow(skillCard, i / cols);
            Grid.SetColumn(skillCard, i % cols);
            grid.Children.Add(skillCard);
        }

        SkillsListPanel.Children.Add(grid);

        // 总是在网格后追加安装中条目（网格重建会清除子元素，必须重新添加）
        RefreshSkillsList();
    }

    // ================================================================
    //  Skill Card Builder
    // ================================================================

    private static Brush BrushCardBg() => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F7FA")!);

    /// <summary>
    /// Redraws only the installing cards. Off the UI thread it re-queues itself through RunOnUi,
    /// which means it is skipped while the page is hidden.
    /// </summary>
    private void RefreshSkillsList()
    {
        if (!Dispatcher.CheckAccess())
        {
            RunOnUi(RefreshSkillsList);
            return;
        }

        const string installTag = "installing";

        // 先移除旧的安装中卡片（仅移除带有安装标记的条目）
        var installingElements = new List<UIElement>();
        // Matches are collected first and removed afterwards, because removing from Children while
        // enumerating it would throw.
        foreach (UIElement child in SkillsListPanel.Children)
        {
            // The tag separates these cards from the skill grid, which has no tag and is left in
            // place.
            if (child is FrameworkElement fe && fe.Tag as string == installTag)
                installingElements.Add(child);
        }
        foreach (var el in installingElements)
            SkillsListPanel.Children.Remove(el);

        List<(string name, string state)> installingSnapshot;
        lock (_installingSkills)
        {
            // Copies the dictionary under the lock so cards are built without holding it while
            // install tasks write progress.
            installingSnapshot = _installingSkills.Select(kv => (kv.Key, kv.Value)).ToList();
        }

        // With nothing installing, the stale cards have already been removed and nothing more is
        // needed.
        if (installingSnapshot.Count == 0)
        {
            return;
        }

        // Hidden so an empty registry does not show "no skills" next to an install that is
        // running.
        NoSkillsText.Visibility = Visibility.Collapsed;

        // 输出进行中的安装条目到列表顶部
        foreach (var (skillName, state) in installingSnapshot)
        {
            var installingCard = new Border
            {
                Tag = installTag,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F4FF")!),
                BorderBrush = BrushPurple,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var content = new StackPanel();
            content.Children.Add(new TextBlock
            {
                Text = $"⏳ 正在安装: {skillName}",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A3E")!),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            content.Children.Add(new TextBlock
            {
                Text = state,
                FontSize = 12,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")!),
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            installingCard.Child = content;
            // Each card is inserted at index 0, so cards end up above the grid in reverse snapshot
            // order.
            SkillsListPanel.Children.Insert(0, installingCard);
        }
    }

    /// <summary>
    /// Builds one card from a status snapshot. isEnabled here means "installed", not the skill's
    /// enabled flag. Installed skills get recheck and toggle buttons, plus edit and uninstall for
    /// custom skills; other skills get detect and install-all buttons.
    /// </summary>
    private Border BuildSkillCard(SkillStatusInfo s)
    {
        bool isEnabled = s.InstallState == SkillInstallState.Installed;
        var skillName = s.Name;

        var card = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20, 16, 20, 16),
            Margin = new Thickness(0, 0, 14, 14),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")!),
            BorderThickness = new Thickness(1),
        };

        // ---- Use DockPanel so dependency panel dynamically fits below the header ----
        var rootPanel = new DockPanel { LastChildFill = true };

        // ---- Header: Grid row with [icon+name] [badge] [version] ----
        var headerStack = new StackPanel();

        // Three columns: the name takes the remaining width, and the type and version badges size
        // to their content.
        var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Name + status icon
        var namePanel = new StackPanel { Orientation = Orientation.Horizontal };
        var statusIcon = isEnabled ? "✓" : "○";
        var statusColor = isEnabled ? BrushGreen : BrushMuted;
        namePanel.Children.Add(new TextBlock
        {
            Text = statusIcon, FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = statusColor,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        namePanel.Children.Add(new TextBlock
        {
            Text = s.DisplayName, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A3E")!),
            VerticalAlignment = VerticalAlignment.Center,
        });
        Grid.SetColumn(namePanel, 0);
        headerGrid.Children.Add(namePanel);

        // Type badge
        var typeBadge = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.IsBuiltIn ? "#FFF3E0" : "#E8F5E9")!),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0),
        };
        // The badge label and colours come only from IsBuiltIn: built-in or custom.
        typeBadge.Child = new TextBlock
        {
            Text = s.IsBuiltIn ? "内置" : "自定义", FontSize = 10,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(s.IsBuiltIn ? "#E65100" : "#2E7D32")!),
        };
        Grid.SetColumn(typeBadge, 1);
        headerGrid.Children.Add(typeBadge);

        // Version badge
        if (!string.IsNullOrEmpty(s.Version))
        {
            // Only added when a version string exists; its column then stays empty-width.
            var verBadge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF2FF")!),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 2, 8, 2),
                VerticalAlignment = VerticalAlignment.Center,
            };
            verBadge.Child = new TextBlock
            {
                Text = $"v{s.Version}", FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")!),
            };
            Grid.SetColumn(verBadge, 2);
            headerGrid.Children.Add(verBadge);
        }

        headerStack.Children.Add(headerGrid);

        // Description
        if (!string.IsNullOrWhiteSpace(s.Description))
        {
            headerStack.Children.Add(new TextBlock
            {
                Text = s.Description, FontSize = 12, Foreground = BrushMuted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 0, 0),
            });
        }

        // The header docks to the top. The dependency container, docked to the bottom, becomes the
        // last child and fills the rest.
        DockPanel.SetDock(headerStack, Dock.Top);
        rootPanel.Children.Add(headerStack);

        // ---- Dockable dependency container (flows to bottom, card grows dynamically) ----
        var depContainer = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        depContainer.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0")!),
            Margin = new Thickness(0, 0, 0, 8),
        });

        // Dependency items
        var depPanel = new StackPanel { Margin = new Thickness(8, 0, 0, 2) };
        // All three rows are always added; a dependency the skill does not need shows as "not
        // required" with no button.
        depPanel.Children.Add(BuildDepActionRow(skillName, "Python", s.PythonState,
            missingText: s.PythonMissingText));
        depPanel.Children.Add(BuildDepActionRow(skillName, "Node", s.NodeState,
            missingText: s.NodeMissingText));
        // Playwright has no missing text on the status, so one is supplied when its state is
        // Missing.
        depPanel.Children.Add(BuildDepActionRow(skillName, "Playwright", s.PlaywrightState,
            missingText: s.PlaywrightState == DependencyState.Missing ? "Chromium 浏览器未安装" : ""));
        depContainer.Children.Add(depPanel);

        // Thin divider above the dep action bar to define visual hierarchy
        depContainer.Children.Add(new Border
        {
            Height = 1,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0")!),
            Margin = new Thickness(0, 4, 0, 6),
        });

        // Action buttons bar (left-aligned)
        var actionBar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(8, 0, 0, 0) };
        if (isEnabled)
        {
            // 已安装：重新检测 + 禁用/启用 + 编辑(非内置) + 卸载(非内置)
            var recheckBtn = MakeSmallBtn("🔄 重新检测全部");
            // Re-enables itself afterwards, though after a successful lookup the card it belongs
            // to has already been replaced by the rebuild.
            recheckBtn.Click += async (_, _) =>
            {
                recheckBtn.IsEnabled = false;
                var agentSkill = SkillRegistry.FindAgentSkill(skillName);
                if (agentSkill != null)
                {
                    await SkillInstallerService.Instance.CheckDependenciesAsync(agentSkill);
                    RefreshSkills_Click(null, null);
                }
                recheckBtn.IsEnabled = true;
            };
            actionBar.Children.Add(recheckBtn);

            // The label comes from the snapshot, but the click flips the live agent skill's flag,
            // persists it and notifies listeners before rebuilding.
            var toggleBtn = MakeSmallBtn(s.IsEnabled ? "禁用" : "启用");
            toggleBtn.Click += (_, _) =>
            {
                var agentSkill = SkillRegistry.FindAgentSkill(skillName);
                if (agentSkill != null)
                {
                    agentSkill.IsEnabled = !agentSkill.IsEnabled;
                    SkillRegistry.UpdateSkillState(agentSkill);
                    SkillRegistry.NotifySkillsChanged();
                }
                RefreshSkills_Click(null, null);
            };
            actionBar.Children.Add(toggleBtn);

            if (!s.IsBuiltIn)
            {
                var editBtn = MakeSmallBtn("✏️ 编辑");
                // Reads the prompt and tool list from the registered definition, and the icon and
                // hint from the saved slash command "/" + name, so the form opens with the current
                // values.
                editBtn.Click += (_, _) =>
                {
                    var agentSkill = SkillRegistry.FindAgentSkill(skillName);
                    var prompt = "";
                    var tools = "";
                    if (SkillRegistry.Skills.TryGetValue(skillName, out var def) && def != null)
                    {
                        prompt = def.SystemPrompt ?? "";
                        tools = def.AllowedTools != null ? string.Join(", ", def.AllowedTools) : "";
                    }
                    var cmd = CustomCommandService.LoadCommands().Find(c => c.Cmd == "/" + skillName);
                    EditSkill_Click(skillName, s.DisplayName, s.Description ?? "", prompt, tools,
                        hasCommand: cmd != null, commandIcon: cmd?.Icon, commandHint: cmd?.Hint);
                };
                actionBar.Children.Add(editBtn);

                var uninstallBtn = new Button
                {
                    Content = "卸载", Background = System.Windows.Media.Brushes.Red,
                    Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
                    Padding = new Thickness(12, 5, 12, 5), FontSize = 12, Cursor = Cursors.Hand,
                    Margin = new Thickness(6, 0, 0, 0),
                };
                // After OK it uninstalls the skill, removes the matching slash command and
                // rebuilds. finally re-enables the button even if uninstall throws, and the
                // exception then propagates from this async handler.
                uninstallBtn.Click += async (_, _) =>
                {
                    if (MessageBox.Show($"确定卸载 {s.DisplayName}？", "确认卸载",
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                    uninstallBtn.IsEnabled = false;
                    try
                    {
                        await SkillRegistry.UninstallSkillAsync(skillName);
                        CustomCommandService.RemoveCommand("/" + skillName);
                        RefreshSkills_Click(null, null);
                    }
                    finally { uninstallBtn.IsEnabled = true; }
                };
                actionBar.Children.Add(uninstallBtn);
            }
        }
        else
        {
            // Not installed: show detect + install-all
            var detectBtn = MakeSmallBtn("🔍 检测依赖");
            // The button is not re-enabled, because the rebuild after checking replaces the whole
            // card.
            detectBtn.Click += async (_, _) =>
            {
                detectBtn.IsEnabled = false;
                detectBtn.Content = "检测中...";
                var agentSkill = SkillRegistry.FindAgentSkill(skillName);
                if (agentSkill != null)
                {
                    await SkillInstallerService.Instance.CheckDependenciesAsync(agentSkill);
                    RefreshSkills_Click(null, null);
                }
            };
            actionBar.Children.Add(detectBtn);

            var installAllBtn = new Button
            {
                Content = "📦 安装全部依赖", Background = BrushPurple,
                Foreground = System.Windows.Media.Brushes.White, BorderThickness = new Thickness(0),
                Padding = new Thickness(12, 5, 12, 5), FontSize = 12, Cursor = Cursors.Hand,
            };
            // Checks dependencies again before installing, so stale state cannot cause a needed
            // install to be skipped. Success is judged afterwards from the registry's
            // InstallState, not from InstallSkillAsync's return value.
            installAllBtn.Click += async (_, _) =>
            {
                installAllBtn.IsEnabled = false;
                installAllBtn.Content = "检测中...";

                var agentSkill = SkillRegistry.FindAgentSkill(skillName);
                // The progress key is the manifest display name, falling back to the skill name
                // when the agent skill is not found.
                var displayName = agentSkill?.Manifest.DisplayName ?? skillName;

                try
                {
                    // 显式重检，确保依赖状态是最新的（避免按钮因旧状态被跳过）
                    if (agentSkill != null)
                    {
                        lock (_installingSkills) { _installingSkills[displayName] = "🔍 检测依赖..."; }
                        RefreshSkillsList();
                        await SkillInstallerService.Instance.CheckDependenciesAsync(agentSkill);

                        var deps = agentSkill.Dependencies;
                        // Only a Missing state triggers an install; Failed or NotChecked after the
                        // check does not.
                        bool needsInstall =
                            deps.PythonState == DependencyState.Missing ||
                            deps.NodeState == DependencyState.Missing ||
                            deps.PlaywrightState == DependencyState.Missing;

                        // 依赖都已就绪时不走安装流程
                        if (needsInstall)
                        {
                            installAllBtn.Content = "安装中...";

                            var skillProgress = new Progress<string>(msg =>
                            {
                                // The Progress was created on the UI thread, so this callback runs
                                // there and RunOnUi calls RefreshSkillsList directly.
                                lock (_installingSkills) { _installingSkills[displayName] = msg; }
                                RunOnUi(RefreshSkillsList);
                            });
                            await SkillInstallerService.Instance.InstallSkillAsync(agentSkill, skillProgress);
                        }
                    }

                    // The entry is removed before the grid is rebuilt, so the installing card
                    // disappears together with the old card.
                    lock (_installingSkills) { _installingSkills.Remove(displayName); }
                    RefreshSkillsList();
                    RefreshSkills_Click(null, null);
                    var finalState = SkillRegistry.FindAgentSkill(skillName)?.InstallState;
                    var ok = finalState == SkillInstallState.Installed;
                    MessageBox.Show(
                        ok ? $"✅ {displayName} 全部依赖安装完成！" : $"⚠ {displayName} 部分依赖安装失败，请重试",
                        ok ? "安装成功" : "安装完成（有错误）",
                        MessageBoxButton.OK,
                        ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                }
                catch (Exception ex)
                {
                    // Clears the progress entry on failure too, so no stuck card is left behind.
                    lock (_installingSkills) { _installingSkills.Remove(displayName); }
                    RefreshSkillsList();
                    RefreshSkills_Click(null, null);
                    MessageBox.Show($"❌ {displayName} 安装失败:\n{ex.Message}", "安装失败",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            };
            actionBar.Children.Add(installAllBtn);
        }

        depContainer.Children.Add(actionBar);

        // ---- Dock dependency container to bottom of card ----
        DockPanel.SetDock(depContainer, Dock.Bottom);
        rootPanel.Children.Add(depContainer);

        card.Child = rootPanel;
        return card;
    }

    /// <summary>
    /// Every call builds new brushes, so buttons share no brush instances.
    /// </summary>
    private static Button MakeSmallBtn(string text)
    {
        return new Button
        {
            Content = text,
            FontSize = 11, Padding = new Thickness(10, 4, 10, 4),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8E8E8")!),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#333333")!),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 6, 0),
        };
    }

    /// <summary>
    /// One row per dependency: a status line on the left and, depending on state, an action button
    /// on the right.
    /// </summary>
    private System.Windows.UIElement BuildDepActionRow(string skillName, string label, DependencyState state,
        string missingText = "")
    {
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Arm order matters: the guarded Missing arm must come before the plain Missing arm,
        // otherwise the detailed text would never be chosen. Unlisted values show "?".
        var (statusIcon, statusText, statusColor) = state switch
        {
            DependencyState.NotRequired => ("·", $"{label}: 无需", BrushMuted),
            DependencyState.NotChecked => ("○", $"{label}: 未检测", BrushMuted),
            DependencyState.Checking => ("⏳", $"{label}: 检测中...", BrushPurple),
            DependencyState.Missing when !string.IsNullOrEmpty(missingText)
                => ("⚠", $"{label}: 缺 {missingText}", BrushAmber),
            DependencyState.Missing => ("⚠", $"{label}: 缺失", BrushAmber),
            DependencyState.Installing => ("⏳", $"{label}: 安装中...", BrushPurple),
            DependencyState.Installed => ("✓", $"{label}: 已安装", BrushGreen),
            DependencyState.Failed => ("✗", $"{label}: 失败", System.Windows.Media.Brushes.Red),
            _ => ("?", label ?? "", BrushMuted),
        };

        var tb = new TextBlock
        {
            Text = $"{statusIcon} {statusText}", FontSize = 11,
            Foreground = statusColor,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // The tooltip depends only on missingText being non-empty, not on the state.
        if (!string.IsNullOrEmpty(missingText))
            tb.ToolTip = $"缺失: {missingText}";
        Grid.SetColumn(tb, 0);
        grid.Children.Add(tb);

        // Action button based on state
        var actionBtn = CreateDepActionButton(skillName, state);
        if (actionBtn != null)
        {
            Grid.SetColumn(actionBtn, 1);
            grid.Children.Add(actionBtn);
        }

        return grid;
    }

    /// <summary>
    /// NotChecked and Installed get a detect button, Missing gets install, and Failed gets retry.
    /// Any other state (such as NotRequired, Checking or Installing) gets no button.
    /// </summary>
    private Button? CreateDepActionButton(string skillName, DependencyState state)
    {
        switch (state)
        {
            case DependencyState.NotChecked:
            case DependencyState.Installed:
            {
                var btn = MakeSmallBtn("🔄 检测");
                // Not re-enabled, because RefreshSkills_Click replaces this card once the check
                // finishes.
                btn.Click += async (_, _) =>
                {
                    btn.IsEnabled = false; btn.Content = "检测中...";
                    var s = SkillRegistry.FindAgentSkill(skillName);
                    if (s != null)
                    {
                        await SkillInstallerService.Instance.CheckDependenciesAsync(s);
                        RefreshSkills_Click(null, null);
                    }
                };
                return btn;
            }
            case DependencyState.Missing:
            {
                var btn = MakeSmallBtn("📦 安装");
                // Installs the whole skill, not just this one dependency, so one click can fix
                // several missing dependencies.
                btn.Click += async (_, _) =>
                {
                    btn.IsEnabled = false;
                    var skill = SkillRegistry.FindAgentSkill(skillName);
                    var displayName = skill?.Manifest.DisplayName ?? skillName;
                    try
                    {
                        lock (_installingSkills) { _installingSkills[displayName] = "准备安装..."; }
                        RefreshSkillsList();
                        // The card holding this button is rebuilt here, so later changes to btn
                        // are no longer visible.
                        RefreshSkills_Click(null, null);
                        if (skill != null)
                        {
                            await SkillInstallerService.Instance.InstallSkillAsync(skill,
                                new Progress<string>(msg =>
                                {
                                    lock (_installingSkills) { _installingSkills[displayName] = msg; }
                                    RunOnUi(RefreshSkillsList);
                                }));
                        }
                        lock (_installingSkills) { _installingSkills.Remove(displayName); }
                        RefreshSkillsList();
                        RefreshSkills_Click(null, null);
                        // Success means the registry reports the skill Installed; a missing skill
                        // counts as failure.
                        var ok = SkillRegistry.FindAgentSkill(skillName)?.InstallState == SkillInstallState.Installed;
                        MessageBox.Show(
                            ok ? $"✅ {displayName} 依赖安装完成！" : $"⚠ {displayName} 部分依赖安装失败，请重试",
                            ok ? "安装成功" : "安装完成（有错误）",
                            MessageBoxButton.OK,
                            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    }
                    catch (Exception ex)
                    {
                        lock (_installingSkills) { _installingSkills.Remove(displayName); }
                        RefreshSkillsList();
                        RefreshSkills_Click(null, null);
                        MessageBox.Show($"❌ {displayName} 安装失败:\n{ex.Message}", "安装失败",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                return btn;
            }
            case DependencyState.Failed:
            {
                var btn = MakeSmallBtn("🔄 重试");
                // Same flow as the Missing install button, with retry wording in the progress and
                // result messages.
                btn.Click += async (_, _) =>
                {
                    btn.IsEnabled = false;
                    var skill = SkillRegistry.FindAgentSkill(skillName);
                    var displayName = skill?.Manifest.DisplayName ?? skillName;
                    try
                    {
                        lock (_installingSkills) { _installingSkills[displayName] = "准备重试..."; }
                        RefreshSkillsList();
                        RefreshSkills_Click(null, null);
                        if (skill != null)
                        {
                            await SkillInstallerService.Instance.InstallSkillAsync(skill,
                                new Progress<string>(msg =>
                                {
                                    lock (_installingSkills) { _installingSkills[displayName] = msg; }
                                    RunOnUi(RefreshSkillsList);
                                }));
                        }
                        lock (_installingSkills) { _installingSkills.Remove(displayName); }
                        RefreshSkillsList();
                        RefreshSkills_Click(null, null);
                        var ok = SkillRegistry.FindAgentSkill(skillName)?.InstallState == SkillInstallState.Installed;
                        MessageBox.Show(
                            ok ? $"✅ {displayName} 重试成功！" : $"⚠ {displayName} 重试后仍有依赖未安装，请重试",
                            ok ? "重试成功" : "重试完成（有错误）",
                            MessageBoxButton.OK,
                            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
                    }
                    catch (Exception ex)
                    {
                        lock (_installingSkills) { _installingSkills.Remove(displayName); }
                        RefreshSkillsList();
                        RefreshSkills_Click(null, null);
                        MessageBox.Show($"❌ {displayName} 重试失败:\n{ex.Message}", "重试失败",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                };
                return btn;
            }
            // Returns null, and BuildDepActionRow then leaves the button column empty.
            default:
                return null;
        }
    }

    // ================================================================
    //  Skill Form (new/edit)
    // ================================================================

    private void NewSkill_Click(object sender, RoutedEventArgs e)
    {
        // Null puts the form in create mode: the name is editable and Save rejects names that
        // already exist.
        _editingSkillName = null;
        SkillFormTitle.Text = "新建技能";
        SkillFormName.Text = "";
        SkillFormName.IsReadOnly = false;
        SkillFormName.Background = System.Windows.Media.Brushes.White;
        SkillFormDisplayName.Text = "";
        SkillFormDesc.Text = "";
        SkillFormPrompt.Text = "";
        SkillFormTools.Text = "";
        SkillFormExposeCmd.IsChecked = true;
        SkillFormIcon.Text = "⭐";
        SkillFormHint.Text = " [输入内容]";
        SkillFormError.Visibility = Visibility.Collapsed;
        SkillFormOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens the form in edit mode with the name read-only. Save lowercases the name, so an
    /// existing name with capital letters is saved under the lowercase name and the old skill is
    /// uninstalled.
    /// </summary>
    private void EditSkill_Click(string skillName, string displayName, string description,
        string systemPrompt, string allowedTools, bool hasCommand,
        string? commandIcon, string? commandHint)
    {
        _editingSkillName = skillName;
        SkillFormTitle.Text = "编辑技能: " + displayName;
        SkillFormName.Text = skillName;
        SkillFormName.IsReadOnly = true;
        SkillFormName.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F0F0")!);
        SkillFormDisplayName.Text = displayName;
        SkillFormDesc.Text = description ?? "";
        SkillFormPrompt.Text = systemPrompt ?? "";
        SkillFormTools.Text = allowedTools ?? "";
        SkillFormExposeCmd.IsChecked = hasCommand;
        SkillFormIcon.Text = commandIcon ?? "⭐";
        SkillFormHint.Text = commandHint ?? " [输入内容]";
        SkillFormError.Visibility = Visibility.Collapsed;
        SkillFormOverlay.Visibility = Visibility.Visible;
    }

    private void SkillFormCancel_Click(object sender, RoutedEventArgs e)
        => SkillFormOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// A click on the dimmed overlay closes the form without saving.
    /// </summary>
    private void SkillFormOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        => SkillFormOverlay.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Marks clicks inside the form as handled so they do not bubble up to the overlay and close
    /// it.
    /// </summary>
    private void SkillFormPanel_MouseDown(object sender, MouseButtonEventArgs e)
        => e.Handled = true;

    /// <summary>
    /// Validates the fields, writes `&lt;name&gt;.json` to the data skills folder, removes the old
    /// skill on rename, registers the new definition, then adds or removes the "/" + name slash
    /// command according to the checkbox.
    /// </summary>
    private async void SkillFormSave_Click(object sender, RoutedEventArgs e)
    {
        // Lowercased, so the file name, registry key and command key all use the lowercase form.
        var name = SkillFormName.Text.Trim().ToLower();
        var displayName = SkillFormDisplayName.Text.Trim();
        var desc = SkillFormDesc.Text.Trim();
        var prompt = SkillFormPrompt.Text.Trim();
        var tools = SkillFormTools.Text.Trim();

        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(displayName) ||
            string.IsNullOrWhiteSpace(desc) || string.IsNullOrWhiteSpace(prompt))
        {
            SkillFormError.Text = "英文标识、中文显示名、描述、系统提示词 为必填项";
            SkillFormError.Visibility = Visibility.Visible;
            return;
        }

        // The duplicate check only runs in create mode. Editing writes over the existing file of
        // the same name.
        if (_editingSkillName == null && SkillRegistry.Skills.ContainsKey(name))
        {
            SkillFormError.Text = "技能 '" + name + "' 已存在，请更换英文标识";
            SkillFormError.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            var skillDir = DataDirConfig.GetPath("skills");
            Directory.CreateDirectory(skillDir);
            // The name goes into the path as entered after trimming and lowercasing.
            var filePath = Path.Combine(skillDir, name + ".json");

            string[]? toolsArray = null;
            // Empty pieces and surrounding spaces are dropped: " a, ,b " gives ["a","b"]. Blank
            // input leaves AllowedTools null rather than an empty array.
            if (!string.IsNullOrWhiteSpace(tools))
                toolsArray = tools.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim()).Where(t => !string.IsNullOrEmpty(t)).ToArray();

            var skill = new SkillDefinition
            {
                Name = name, DisplayName = displayName, Description = desc,
                SystemPrompt = prompt, AllowedTools = toolsArray,
            };

            // The new file is written before any old skill is uninstalled, so a failed write
            // leaves the existing skill in place.
            File.WriteAllText(filePath,
                JsonSerializer.Serialize(skill, new JsonSerializerOptions { WriteIndented = true }));

            // 若改了 name，清理旧 .json + 旧斜杠命令 + AgentSkills 下的旧下载缓存
            if (_editingSkillName != null && _editingSkillName != name)
                await SkillRegistry.UninstallSkillAsync(_editingSkillName);

            // Registered after the possible uninstall, so the new definition is what remains in
            // the registry.
            SkillRegistry.Register(skill);

            if (SkillFormExposeCmd.IsChecked == true)
            {
                var cmdKey = "/" + name;
                var cmdIcon = SkillFormIcon.Text.Trim();
                // A blank icon or hint falls back to the same defaults the form uses for new
                // skills.
                if (string.IsNullOrWhiteSpace(cmdIcon)) cmdIcon = "⭐";
                var cmdHint = SkillFormHint.Text.Trim();
                if (string.IsNullOrWhiteSpace(cmdHint)) cmdHint = " [输入内容]";
                CustomCommandService.UpsertCommandFromSkill(cmdKey, desc, cmdHint, prompt, cmdIcon);
            }
            else
            {
                CustomCommandService.RemoveCommand("/" + name);
            }

            // The form only closes once every step has succeeded. Any exception keeps it open with
            // the error message shown.
            SkillFormOverlay.Visibility = Visibility.Collapsed;
            RefreshSkills_Click(null, null);
        }
        catch (Exception ex)
        {
            // Steps that succeeded before the exception, such as the file write, are not rolled
            // back.
            SkillFormError.Text = "保存失败: " + ex.Message;
            SkillFormError.Visibility = Visibility.Visible;
        }
    }

    #endregion
}
