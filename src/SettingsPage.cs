/*
 * Backs the settings page. On each load it fills every section from stored configs and services.
 * Each control handler writes one setting back by loading the config, changing one field and
 * saving it. A per-load cancellation source is recreated in OnLoaded and cancelled in OnUnloaded,
 * so the async runtime probe stops writing into the page once the page leaves. The consent radios
 * follow the experience-plan service through its state-changed event, and they go back to the last
 * confirmed level when a change fails to sync. Changing the data directory can stop background
 * services, migrate files in a modal progress window, record the new directory and offer a
 * restart, while dev-only cards show startup timings and a scheduled verify task.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.MCP;
using AcademicPaperAssistant.Services.Startup;
using AcademicPaperAssistant.Windows;

namespace AcademicPaperAssistant;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Cancellation source for one Loaded/Unloaded cycle. It is null while the page is unloaded,
    /// which is why the source-change handlers fall back to CancellationToken.None.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set once the runtime radios have been filled from config. Until then the source-change
    /// handlers return early, so the programmatic IsChecked assignments do not save the config
    /// again or start another refresh.
    /// </summary>
    private bool _settingsUiReady;
    /// <summary>
    /// Resolved from the service provider on every load. It may be null, in which case every
    /// consent handler returns without doing anything.
    /// </summary>
    private ExperiencePlanService? _experiencePlanService;
    /// <summary>
    /// Last consent level known to be in effect. When SetConsentLevelAsync reports failure, the
    /// radio for this level is checked again.
    /// </summary>
    private ExperienceConsentLevel _previousConsentLevel;

    public SettingsPage()
    {
        InitializeComponent();

        // Developer diagnostics are not a normal user's setting; they are only shown
        // when dev tools are enabled or a debugger is attached.
        StartupDiagnosticsCard.Visibility = DevToolsVisible ? Visibility.Visible : Visibility.Collapsed;
        VerifyTaskCard.Visibility = DevToolsVisible ? Visibility.Visible : Visibility.Collapsed;

        // Subscriptions and the cancellation source are handled per cycle, since a page that is
        // navigated to again gets Loaded and Unloaded more than once.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Cancels any previous cycle, starts the fire-and-forget refresh of all sections and the
    /// dev-only cards, then subscribes to consent changes.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Cancel any per-load async work from a previous Loaded cycle.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();

        // The task is discarded, so only the cancellation checks inside RefreshAllAsync keep it
        // from touching the page after unload.
        _ = RefreshAllAsync(_cts.Token);
        if (DevToolsVisible)
        {
            RefreshStartupDiagnostics();
            // The verify-task refresh takes no token, so it runs to completion even if the page
            // unloads first.
            _ = RefreshVerifyTaskSectionAsync();
        }

        _experiencePlanService = AppServiceProvider.GetService<ExperiencePlanService>();
        if (_experiencePlanService != null)
        {
            // Added here and removed in OnUnloaded, so each load cycle holds exactly one
            // subscription.
            _experiencePlanService.OnStateChanged += OnExperienceStateChanged;
            // Called directly once so the radios show the service's current level before any event
            // fires.
            OnExperienceStateChanged();
        }
    }

    private void OnExperienceStateChanged()
    {
        // Wrapped in Dispatcher.Invoke so the radios are only touched on the page's UI thread,
        // whichever thread raises the event. _previousConsentLevel is updated before a radio is
        // checked, so any change handler that check triggers already sees this level as the
        // previous one.
        Dispatcher.Invoke(() =>
        {
            // Take the service's current level as the authority.
            var level = _experiencePlanService!.ConsentLevel;
            _previousConsentLevel = level;
            // A level outside these three cases leaves the radios as they are.
            switch (level)
            {
                case ExperienceConsentLevel.None:
                    rbConsentNone.IsChecked = true;
                    break;
                case ExperienceConsentLevel.Metadata:
                    rbConsentMetadata.IsChecked = true;
                    break;
                case ExperienceConsentLevel.FullContent:
                    rbConsentFull.IsChecked = true;
                    break;
            }

            RefreshExperienceStatus();
        });
    }

    /// <summary>
    /// Mirror of OnLoaded: it cancels this cycle's token, drops the source and unsubscribes, so the
    /// next Loaded starts with none of them.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Cancel in-flight async work for this load cycle.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        if (_experiencePlanService != null)
            _experiencePlanService.OnStateChanged -= OnExperienceStateChanged;
    }

    /// <summary>
    /// Maps the checked radio to a level and disables all three radios while the service syncs. On
    /// success it records the new level; on failure it checks the previous radio again and warns.
    /// </summary>
    private async void OnConsentLevelChanged(object sender, RoutedEventArgs e)
    {
        if (_experiencePlanService == null)
        {
            return;
        }

        // Only a radio whose IsChecked is true continues. Any other sender or state returns with
        // nothing changed.
        if (sender is not RadioButton rb || !rb.IsChecked.GetValueOrDefault())
        {
            return;
        }

        ExperienceConsentLevel targetLevel;
        if (ReferenceEquals(rb, rbConsentNone)) targetLevel = ExperienceConsentLevel.None;
        else if (ReferenceEquals(rb, rbConsentMetadata)) targetLevel = ExperienceConsentLevel.Metadata;
        else if (ReferenceEquals(rb, rbConsentFull)) targetLevel = ExperienceConsentLevel.FullContent;
        else return;

        // Captured before the await, because OnExperienceStateChanged can also write
        // _previousConsentLevel while the sync is pending.
        var previous = _previousConsentLevel;
        // Disabling the radios keeps a second selection from starting an overlapping sync.
        SetConsentRadiosEnabled(false);
        var success = await _experiencePlanService.SetConsentLevelAsync(targetLevel);
        if (success)
        {
            _previousConsentLevel = targetLevel;
            RefreshExperienceStatus();
        }
        else
        {
            // Checks the radio of the level that was in effect before the attempt. For example, if
            // None → FullContent fails, rbConsentNone is checked again.
            switch (previous)
            {
                case ExperienceConsentLevel.None:
                    rbConsentNone.IsChecked = true;
                    break;
                case ExperienceConsentLevel.Metadata:
                    rbConsentMetadata.IsChecked = true;
                    break;
                case ExperienceConsentLevel.FullContent:
                    rbConsentFull.IsChecked = true;
                    break;
            }
            MessageBox.Show("同步参与状态失败，请检查网络连接后重试。",
                "同步失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Runs on both the success and the failure path.
        SetConsentRadiosEnabled(true);
    }

    private void SetConsentRadiosEnabled(bool enabled)
    {
        rbConsentNone.IsEnabled = enabled;
        rbConsentMetadata.IsEnabled = enabled;
        rbConsentFull.IsEnabled = enabled;
    }

    private void RefreshExperienceStatus()
    {
        if (_experiencePlanService == null)
        {
            return;
        }

        txtExperienceStatus.Text = _experiencePlanService.GetStatusSummary();
        txtNextUpload.Text = GetNextUploadText();
    }

    /// <summary>
    /// The next upload is LastUploadTime plus a fixed two hours, converted with ToLocalTime. For
    /// example, a last upload at 09:30 local time shows 下次上传时间: 11:30 until 11:30; after that the
    /// periodic-cycle text is shown. The null-forgiving access relies on the null check in
    /// RefreshExperienceStatus, the only caller.
    /// </summary>
    private string GetNextUploadText()
    {
        if (_experiencePlanService!.LastUploadTime == null)
        {
            return "有新数据启动后立即上传";
        }

        var interval = TimeSpan.FromHours(2);
        var nextUpload = _experiencePlanService.LastUploadTime.Value.Add(interval).ToLocalTime();
        var now = DateTime.Now;

        if (nextUpload > now)
        {
            return $"下次上传时间: {nextUpload:HH:mm}";
        }
        return "下次定时周期自动上传";
    }

    /// <summary>
    /// Evaluated on every access. It is true when AP_DEV_TOOLS equals "1" (case-insensitive) or a
    /// debugger is attached, and the constructor and OnLoaded each read it separately.
    /// </summary>
    private static bool DevToolsVisible =>
        string.Equals(Environment.GetEnvironmentVariable("AP_DEV_TOOLS"), "1", StringComparison.OrdinalIgnoreCase)
        || Debugger.IsAttached;

    private void BackToHome_Click(object sender, RoutedEventArgs e)
    {
        WindowManager.GoBack(this);
    }

    // ==================== Refresh All ====================

    private async Task RefreshAllAsync(CancellationToken ct)
    {
        // The data section fills synchronously. After the awaited runtime probe, the agent and
        // app-info sections are skipped if the page unloaded in the meantime.
        RefreshDataSection();
        await RefreshRuntimeSectionAsync(ct);
        if (!ct.IsCancellationRequested) RefreshAgentSection();
        if (!ct.IsCancellationRequested) RefreshAppInfoSection();
    }

    /// <summary>
    /// Shows the data directory, offers cleanup of the old default directory when a custom one is
    /// in use, and shows the workspace and watch-folder paths.
    /// </summary>
    private void RefreshDataSection()
    {
        DataDirBox.Text = DataDirConfig.BaseDirectory;
        // Only a custom directory is coloured green. A default path keeps the foreground it
        // already has, since this method never resets it.
        if (DataDirConfig.IsCustomDirectory)
            DataDirBox.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));

        // Show cleanup panel if the old default directory has content and user chose custom data dir
        var oldDir = DataDirConfig.DefaultDirectory;
        if (DataDirConfig.IsCustomDirectory && Directory.Exists(oldDir))
        {
            var hasContent = false;
            try
            {
                // A lone WebView2 folder does not count as leftover content; any other entry makes
                // the cleanup panel visible.
                hasContent = Directory.EnumerateFileSystemEntries(oldDir)
                    .Any(e => Path.GetFileName(e) != "WebView2");
            }
            catch { }
            // If enumeration throws, the error is swallowed and hasContent stays false, so the
            // panel is not shown.
            if (hasContent)
            {
                CleanupPanel.Visibility = Visibility.Visible;
                CleanupPathText.Text = oldDir;
            }
        }

        var ws = WorkspaceConfig.Load();
        // Without a configured workspace, the default directory plus \workspace is displayed as
        // the path.
        WorkspaceDirBox.Text = ws.FolderPath ?? DataDirConfig.DefaultDirectory + "\\workspace";

        var watch = WatchFolderConfig.Load();
        WatchDirBox.Text = string.IsNullOrWhiteSpace(watch.FolderPath) ? "(未设置)" : watch.FolderPath;
        WatchStatusText.Text = watch.IsEnabled ? "状态: 监控中" : "状态: 已暂停";
    }

    // ==================== Startup diagnostics ====================

    // Dev-only: shows the recent StartupOrchestrator timings persisted by
    // StartupStateStore. Read-only — no navigation, no actions.
    private void RefreshStartupDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        RefreshStartupDiagnostics();
    }

    /// <summary>
    /// With the service unavailable, it shows that state and disables the time box. Otherwise it
    /// shows whether the task is registered and its detail, adding LastRun on a new line when
    /// present. A query error shows its message instead.
    /// </summary>
    private async Task RefreshVerifyTaskSectionAsync()
    {
        if (!VerifyTaskService.Available)
        {
            VerifyTaskStateText.Text = "不可用";
            VerifyTaskDetailText.Text = "只在开发仓内可用：从程序目录向上没找到 scripts\\verify-core.ps1。";
            VerifyTaskTimeBox.IsEnabled = false;
            return;
        }
        try
        {
            var s = await VerifyTaskService.QueryAsync();
            VerifyTaskStateText.Text = s.Installed ? "已注册" : "未注册";
            VerifyTaskDetailText.Text = string.IsNullOrWhiteSpace(s.LastRun)
                ? s.Detail
                : s.Detail + "\n" + s.LastRun;
        }
        catch (Exception ex)
        {
            VerifyTaskStateText.Text = "读取失败";
            VerifyTaskDetailText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Install, uninstall and run-now all reload the card in finally, so its state text is rebuilt
    /// even when the service call throws.
    /// </summary>
    private async void InstallVerifyTask_Click(object sender, RoutedEventArgs e)
    {
        VerifyTaskDetailText.Text = "正在注册…";
        try
        {
            // The time box text is passed as typed. The returned flag only chooses the message
            // icon, and the message is shown either way.
            var (ok, msg) = await VerifyTaskService.InstallAsync(VerifyTaskTimeBox.Text);
            MessageBox.Show(msg, "每日自动核验", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            await RefreshVerifyTaskSectionAsync();
        }
    }

    private async void UninstallVerifyTask_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("取消每天的自动核验吗？", "每日自动核验",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            var (ok, msg) = await VerifyTaskService.UninstallAsync();
            MessageBox.Show(msg, "每日自动核验", MessageBoxButton.OK,
                ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            await RefreshVerifyTaskSectionAsync();
        }
    }

    private async void RunVerifyTaskNow_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("立即跑一遍全部核心探针？大约需要 2–3 分钟，期间可以继续用其它页面。",
                "每日自动核验", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        // The running text stays until the refresh in finally replaces both lines with the queried
        // state.
        VerifyTaskStateText.Text = "正在跑…";
        VerifyTaskDetailText.Text = "";
        try
        {
            var (_, summary) = await VerifyTaskService.RunNowAsync();
            VerifyTaskDetailText.Text = summary;
        }
        finally
        {
            await RefreshVerifyTaskSectionAsync();
        }
    }

    private void ShowVerifyTaskLog_Click(object sender, RoutedEventArgs e)
    {
        // Requests a tail of 8 from the service and shows it, or a hint when the result is empty
        // or whitespace.
        var tail = VerifyTaskService.ReadLogTail(8);
        VerifyTaskDetailText.Text = string.IsNullOrWhiteSpace(tail)
            ? "还没有核验记录。可以点「立即跑一次」，或等计划任务到点运行。"
            : tail;
    }

    /// <summary>
    /// Lists at most the first five history entries, in stored order, with seconds shown to one
    /// decimal. For example, TotalMs 3400 and OrchestratorMs 1200 give 总计 3.4s · 环境准备 1.2s. Any
    /// load error is shown as text instead of thrown.
    /// </summary>
    private void RefreshStartupDiagnostics()
    {
        try
        {
            var state = StartupStateStore.Load();
            // A null history is treated the same as an empty one.
            var history = state.StartupHistory ?? new List<StartupTiming>();
            if (history.Count == 0)
            {
                StartupDiagnosticsText.Text = "还没有启动记录；下次启动后这里会显示最近 5 次耗时。";
                return;
            }
            var lines = history.Take(5).Select(h =>
                $"{h.At.ToLocalTime():MM-dd HH:mm} · 总计 {h.TotalMs/1000.0:F1}s · 环境准备 {h.OrchestratorMs/1000.0:F1}s");
            StartupDiagnosticsText.Text = string.Join("\n", lines);
        }
        catch (Exception ex)
        {
            StartupDiagnosticsText.Text = "读取启动记录失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Resets the stored component list and the module probe cache, then runs the startup
    /// orchestrator behind a startup window in which optional steps may be skipped. The final
    /// message depends on whether the run reports healthy.
    /// </summary>
    private async void RecheckEnvironment_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var state = StartupStateStore.Load();
            // Cleared and saved before the run, so the orchestrator starts from an empty stored
            // component list.
            state.Components.Clear();
            StartupStateStore.Save(state);
            EnvironmentProbe.InvalidateModules();

            var progress = new StartupWindow(false);
            progress.Show();
            progress.AllowSkipOptional();
            var orchestrator = new StartupOrchestrator(progress);
            var healthy = await orchestrator.RunAsync();
            progress.CloseAfterStartup();
            MessageBox.Show(
                healthy ? "运行环境检查完成。Python/Node/MCP 将在后台按需准备。" : "有必需项未通过，请查看启动日志或技能管理。",
                "环境检查", MessageBoxButton.OK, healthy ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show("环境检查失败：" + ex.Message, "环境检查", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Asks for confirmation, then cleans the old default directory. A nonzero count from
    /// CleanOldDefaultDirectory is reported as files skipped because they were locked, and zero
    /// gives the plain done message. The panel is hidden either way.
    /// </summary>
    private void CleanupOldDir_Click(object sender, RoutedEventArgs e)
    {
        var oldDir = DataDirConfig.DefaultDirectory;
        if (!Directory.Exists(oldDir)) return;

        var result = MessageBox.Show(
            $"将删除旧数据目录下的所有残留文件:\n{oldDir}\n\n当前数据在新位置，删除不影响使用。",
            "确认清理",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.OK) return;

        var cleaned = DataDirConfig.CleanOldDefaultDirectory();
        if (cleaned > 0)
            MessageBox.Show($"清理完成（{cleaned} 个文件因锁定被跳过）。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
        else
            MessageBox.Show("旧数据已清理。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);

        CleanupPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Loads the source choices into the radios, then probes Python and then Node. A found
    /// executable gets a green dot, its path and the output of running it with --version. A missing
    /// Python gets a red dot and a missing Node a grey one. Cancellation is checked after each
    /// await.
    /// </summary>
    private async Task RefreshRuntimeSectionAsync(CancellationToken ct)
    {
        var runtimeConfig = RuntimeEnvironmentConfig.Load();
        PyBuiltinRadio.IsChecked = runtimeConfig.PythonSource == "builtin";
        PySystemRadio.IsChecked = runtimeConfig.PythonSource == "system";
        NodeBuiltinRadio.IsChecked = runtimeConfig.NodeSource == "builtin";
        NodeSystemRadio.IsChecked = runtimeConfig.NodeSource == "system";
        // Set after the assignments above so their change events are ignored, and it stays true
        // for later refreshes.
        _settingsUiReady = true;

        // Python
        try
        {
            var pyExe = await SkillInstallerService.GetPythonExeAsync();
            if (ct.IsCancellationRequested) return;
            if (pyExe != null)
            {
                SetDot(PythonStatusDot, "#4CAF50");
                // The bare name python is shown as system Python; any other value is shown as the
                // full path.
                PythonPathText.Text = pyExe == "python" ? "系统 Python" : pyExe;
                try
                {
                    using var verProc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = pyExe, Arguments = "--version",
                            RedirectStandardOutput = true, RedirectStandardError = true,
                            UseShellExecute = false, CreateNoWindow = true
                        }
                    };
                    verProc.Start();
                    // Registered only after Start, so cancelling kills the running version process
                    // tree. The using removes the registration when the block exits, and Kill
                    // failures, such as the process having already exited, are ignored.
                    using var pyReg = ct.Register(() => { try { verProc.Kill(entireProcessTree: true); } catch { } });
                    var stdout = await verProc.StandardOutput.ReadToEndAsync();
                    // Both streams are read and joined, because some Python versions print their
                    // version on stderr.
                    var stderr = await verProc.StandardError.ReadToEndAsync();
                    var output = (stdout + stderr).Trim();
                    await verProc.WaitForExitAsync();
                    if (!ct.IsCancellationRequested)
                        PythonVerText.Text = output;
                }
                catch { }
            }
            else
            {
                SetDot(PythonStatusDot, "#F44336");
                PythonPathText.Text = "未安装";
                PythonVerText.Text = "";
            }
        }
        catch { }

        // Node
        if (ct.IsCancellationRequested) return;
        try
        {
            var nodeExe = await SkillInstallerService.GetNodeExeAsync();
            if (ct.IsCancellationRequested) return;
            if (nodeExe != null)
            {
                SetDot(NodeStatusDot, "#4CAF50");
                // Unlike the Python branch, any value other than the bare name node displays
                // SkillInstallerService.NodeExe rather than the resolved nodeExe.
                NodePathText.Text = nodeExe == "node" ? "系统 Node.js" : SkillInstallerService.NodeExe;
                try
                {
                    using var nodeProc = new Process
                    {
                        StartInfo = new ProcessStartInfo
                        {
                            FileName = nodeExe, Arguments = "--version",
                            RedirectStandardOutput = true, RedirectStandardError = true,
                            UseShellExecute = false, CreateNoWindow = true
                        }
                    };
                    nodeProc.Start();
                    using var nodeReg = ct.Register(() => { try { nodeProc.Kill(entireProcessTree: true); } catch { } });
                    // Only stdout is read for Node.
                    var output = await nodeProc.StandardOutput.ReadToEndAsync();
                    await nodeProc.WaitForExitAsync();
                    if (!ct.IsCancellationRequested)
                        NodeVerText.Text = output.Trim();
                }
                catch { }
            }
            else
            {
                SetDot(NodeStatusDot, "#999");
                NodePathText.Text = "未安装（在「技能与Python服务管理」中安装）";
                NodeVerText.Text = "";
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves builtin when the builtin radio is checked and system otherwise. It then reruns the
    /// runtime probe with the current cycle's token, or with none while unloaded.
    /// </summary>
    private void SettingsPySource_Changed(object sender, RoutedEventArgs e)
    {
        if (!_settingsUiReady) return;
        var config = RuntimeEnvironmentConfig.Load();
        config.PythonSource = PyBuiltinRadio.IsChecked == true ? "builtin" : "system";
        config.Save();
        _ = RefreshRuntimeSectionAsync(_cts?.Token ?? CancellationToken.None);
    }

    private void SettingsNodeSource_Changed(object sender, RoutedEventArgs e)
    {
        if (!_settingsUiReady) return;
        var config = RuntimeEnvironmentConfig.Load();
        config.NodeSource = NodeBuiltinRadio.IsChecked == true ? "builtin" : "system";
        config.Save();
        _ = RefreshRuntimeSectionAsync(_cts?.Token ?? CancellationToken.None);
    }

    /// <summary>
    /// Copies the assistant config flags into the toggles, then fills the sandbox section from the
    /// same loaded config instance.
    /// </summary>
    private void RefreshAgentSection()
    {
        var config = AssistantConfig.Load();
        MemoryToggle.IsChecked = config.SoulEnabled;
        KnowledgeBaseToggle.IsChecked = config.KbEnabled;
        WikiToggle.IsChecked = config.WikiEnabled;
        AutoWikiToggle.IsChecked = config.AutoWikiEnabled;
        NotifyToggle.IsChecked = config.NotifyEnabled;
        NotifyAwaitingToggle.IsChecked = config.NotifyAwaitingInput;
        NotifyCompleteToggle.IsChecked = config.NotifyTurnComplete;
        NotifySoundToggle.IsChecked = config.NotifySound;

        RefreshSandboxSection(config);
    }

    // ==================== Sandbox ====================

    private bool _sandboxUiReady;

    /// <summary>
    /// Maps the parsed low-integrity mode onto combo indexes: Required→1, Off→2, anything else→0.
    /// The quota text shows the current PythonRunSettings values, and the ready flag is set last so
    /// the changes made above skip the live-apply step.
    /// </summary>
    private void RefreshSandboxSection(AssistantConfig config)
    {
        PythonJobToggle.IsChecked = config.PythonJobEnabled;
        var mode = PythonRunSettings.ParseLowIntegrity(config.PythonLowIntegrity);
        LowIntegrityCombo.SelectedIndex = mode switch
        {
            LowIntegrityMode.Required => 1,
            LowIntegrityMode.Off => 2,
            _ => 0
        };
        SandboxLimitsText.Text =
            $"当前配额：内存 {PythonRunSettings.MemoryLimitMb} MB、" +
            $"CPU {PythonRunSettings.CpuLimitSeconds} 秒、" +
            $"沙箱子 Agent 禁止派生子进程。文件隔离仅在沙箱子 Agent 中生效。";
        _sandboxUiReady = true;
    }

    /// <summary>
    /// Always saves the toggle, but only pushes the value into PythonRunSettings once the section
    /// is filled. The initial IsChecked assignment therefore just saves the value it already had.
    /// </summary>
    private void PythonJobToggle_Changed(object sender, RoutedEventArgs e)
    {
        var cfg = AssistantConfig.Load();
        cfg.PythonJobEnabled = PythonJobToggle.IsChecked == true;
        cfg.Save();
        if (_sandboxUiReady) PythonRunSettings.JobObjectEnabled = cfg.PythonJobEnabled;
    }

    /// <summary>
    /// Ignores changes made before the section is ready, including the one caused by setting
    /// SelectedIndex. It stores the selected item's Tag and applies it live, using auto when the
    /// Tag is missing.
    /// </summary>
    private void LowIntegrityCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_sandboxUiReady) return;
        var tag = (LowIntegrityCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "auto";
        var cfg = AssistantConfig.Load();
        cfg.PythonLowIntegrity = tag;
        cfg.Save();
        PythonRunSettings.LowIntegrity = PythonRunSettings.ParseLowIntegrity(tag);
    }

    /// <summary>
    /// Each toggle handler loads the config fresh, changes one flag and saves, so each save starts
    /// from the latest stored values. The assignments in RefreshAgentSection also trigger these
    /// handlers, which save the same values again.
    /// </summary>
    private void MemoryToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.SoulEnabled = MemoryToggle.IsChecked == true;
        config.Save();
    }

    private void KnowledgeBaseToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.KbEnabled = KnowledgeBaseToggle.IsChecked == true;
        config.Save();
    }

    private void WikiToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.WikiEnabled = WikiToggle.IsChecked == true;
        config.Save();
    }

    private void AutoWikiToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.AutoWikiEnabled = AutoWikiToggle.IsChecked == true;
        config.Save();
    }

    private void NotifyToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.NotifyEnabled = NotifyToggle.IsChecked == true;
        config.Save();
    }

    private void NotifyAwaitingToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.NotifyAwaitingInput = NotifyAwaitingToggle.IsChecked == true;
        config.Save();
    }

    private void NotifyCompleteToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.NotifyTurnComplete = NotifyCompleteToggle.IsChecked == true;
        config.Save();
    }

    private void NotifySoundToggle_Changed(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        config.NotifySound = NotifySoundToggle.IsChecked == true;
        config.Save();
    }

    /// <summary>
    /// Shows the install folder, the assembly version and the number of installed skills.
    /// </summary>
    private void RefreshAppInfoSection()
    {
        // Install dir
        InstallDirText.Text = AppDomain.CurrentDomain.BaseDirectory;

        // Version
        var ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionText.Text = ver != null ? $"v{ver.Major}.{ver.Minor}.{ver.Build}" : "未知";

        // Skills count
        var skills = SkillRegistry.GetSkillStatuses();
        SkillCountText.Text = $"{skills.Count} 个已安装";
    }

    // ==================== Data Directory ====================

    private async void ChangeDataDir_Click(object sender, RoutedEventArgs e)
    {
        // Picks a new data directory and rejects paths that fail IsAsciiPath. It then either
        // migrates existing data through a modal progress window or just records the new
        // directory, and each path ends with a restart offer.
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择数据存储目录（所有技能、数据库、运行时将存储在此目录）",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        var newDir = dialog.SelectedPath;
        var current = DataDirConfig.BaseDirectory;

        // Exact string comparison, so a path that differs only in case or a trailing separator
        // still goes ahead.
        if (newDir == current)
            return;

        if (!DataDirConfig.IsAsciiPath(newDir))
        {
            MessageBox.Show(
                "数据目录路径不能包含中文字符。\n请选择纯英文路径，例如 E:\\LWT_Data。",
                "路径包含中文", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Check if there's data to migrate
        bool hasData = DataDirConfig.DirectoryHasContent(current);
        bool migrating = false;

        // With data present, Yes migrates, No switches the directory without moving files, and
        // Cancel aborts. Without data, there is only an OK/Cancel confirmation.
        if (hasData)
        {
            var currentDesc = current == DataDirConfig.DefaultDirectory
                ? "默认位置"
                : current;
            var result = MessageBox.Show(
                $"新目录: {newDir}\n\n" +
                $"是否将现有数据从当前目录迁移到新目录？\n" +
                $"当前目录: {currentDesc}\n" +
                $"(迁移完成后需重启应用)",
                "迁移数据",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Cancel)
                return;
            migrating = result == MessageBoxResult.Yes;
        }
        else
        {
            var confirm = MessageBox.Show(
                $"数据目录将更改为:\n{newDir}\n\n需重启应用生效。",
                "确认更改", MessageBoxButton.OKCancel, MessageBoxImage.Information);
            if (confirm != MessageBoxResult.OK) return;
        }

        if (migrating)
        {
            // Migrate with progress window
            int migratedCount = 0;
            // These locals are shared with the window's event handlers and read after ShowDialog
            // returns to decide the outcome.
            bool migrateOk = false;
            bool userCancelled = false;
            bool migrationDone = false;
            string migrateErr = "";
            using var cts = new CancellationTokenSource();

            // Release runtime locks first so the data files can be moved.
            await StopServicesForMigrationAsync();

            // Built in code as a fixed-size tool window, centred on and owned by the page's
            // window.
            Window w = new()
            {
                Title = "数据迁移",
                Width = 420, Height = 200,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Window.GetWindow(this),
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.ToolWindow,
                ShowInTaskbar = false
            };
            StackPanel sp = new() { Margin = new Thickness(20) };
            TextBlock label = new() { Text = "正在迁移数据，请勿关闭应用...", FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
            ProgressBar bar = new() { Height = 20, IsIndeterminate = false, Minimum = 0, Maximum = 100 };
            TextBlock detail = new() { Text = "准备中...", FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)), Margin = new Thickness(0, 8, 0, 0) };
            Button btnCancel = new() { Content = "取消", Width = 80, Height = 28, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(label);
            sp.Children.Add(bar);
            sp.Children.Add(detail);
            sp.Children.Add(btnCancel);
            w.Content = sp;

            // The owner window is disabled while the dialog is up and enabled again when it
            // closes.
            w.Loaded += (_, _) => { w.Owner.IsEnabled = false; };
            w.Closed += (_, _) => { w.Owner.IsEnabled = true; };
            // Closing is refused until the user has cancelled, the migration succeeded or the run
            // finished, so the title-bar close cannot abandon a migration in progress.
            w.Closing += (_, e) => { if (!userCancelled && !migrateOk && !migrationDone) e.Cancel = true; };
            // Sets the flag, signals the token and disables the button so a second press does
            // nothing.
            btnCancel.Click += (_, _) => { userCancelled = true; cts.Cancel(); btnCancel.IsEnabled = false; btnCancel.Content = "正在取消..."; };

            // Progress<T> posts reports to the context it was created on, here the UI thread. Each
            // (done, total, name) report drives the bar; for example, (30, 120, name) shows
            // 30/120: name.
            IProgress<(int Item1, int Item2, string Item3)> progress = new Progress<(int, int, string)>(p =>
            {
                bar.Maximum = p.Item2;
                bar.Value = p.Item1;
                detail.Text = $"{p.Item1}/{p.Item2}: {p.Item3}";
            });

            // Start migration after window is visible
            w.ContentRendered += async (_, _) =>
            {
                try
                {
                    var srcDir = current;
                    // A false result is reported as the target already holding data. If the user
                    // cancelled during the call, the cancel message replaces that.
                    migrateOk = await DataDirConfig.MigrateDirectoryAsync(srcDir, newDir, progress, cts.Token);
                    if (userCancelled) { migrateErr = "用户取消迁移。"; return; }
                    if (!migrateOk) migrateErr = "目标目录已有数据，请清空目标目录后重试。";
                }
                catch (Exception ex) { migrateErr = ex.Message; }
                finally
                {
                    if (userCancelled)
                    {
                        label.Text = "正在取消...";
                        bar.IsIndeterminate = true;
                    }
                    else
                    {
                        // The file count is read from the bar's last reported value, so it is zero
                        // when no progress was reported.
                        migratedCount = (int)bar.Value;
                        label.Text = migrateOk ? (migratedCount > 0 ? $"迁移完成，共 {migratedCount} 个文件。" : "当前目录无数据，无需迁移。") : "迁移已取消。";
                    }
                    // Lets the Closing guard allow the delayed close below, including after an
                    // exception.
                    migrationDone = true;
                    // Waits 600 ms when files were counted and 1200 ms otherwise. The close goes
                    // through the dispatcher because the delay runs on a pool thread.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(migratedCount > 0 ? 600 : 1200);
                        w.Dispatcher.Invoke(() => w.Close());
                    });
                }
            };

            // Blocks this handler until the window closes; the flags set by the handlers then
            // choose the message and outcome.
            w.ShowDialog();

            if (userCancelled) { MessageBox.Show("迁移已取消，目录未更改。", "已取消", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (!migrateOk) { MessageBox.Show(string.IsNullOrEmpty(migrateErr) ? "迁移失败。" : migrateErr, "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // The new directory is recorded only after a successful, uncancelled migration.
            DataDirConfig.SetDirectory(newDir);
            DataDirBox.Text = newDir;
            DataDirBox.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));

            if (migratedCount > 0)
            {
                var oldDir = current;
                // The old directory is cleaned in the background only when files were counted; a
                // zero count leaves it untouched.
                _ = Task.Run(() => DataDirConfig.CleanDirectory(oldDir));
            }

            var restartResult = MessageBox.Show(
                migratedCount > 0
                    ? $"数据迁移完成（{migratedCount} 个文件），是否立即重启？"
                    : "当前目录无数据，是否立即重启以启用新目录？",
                "迁移完成", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (restartResult == MessageBoxResult.Yes)
                RestartApp();
        }
        else if (DataDirConfig.SetDirectory(newDir))
        {
            // Reached when no migration was chosen and SetDirectory succeeded. A false result goes
            // to the failure message below.
            DataDirBox.Text = newDir;
            DataDirBox.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));

            var restartResult = MessageBox.Show("数据目录已更改，是否立即重启以生效？",
                "完成", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (restartResult == MessageBoxResult.Yes)
                RestartApp();
        }
        else
        {
            MessageBox.Show("设置数据目录失败，请检查路径权限。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Starts a new process from the current executable path, then shuts this application down even
    /// if starting it failed.
    /// </summary>
    private static void RestartApp()
    {
        try
        {
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(exe))
                Process.Start(exe);
        }
        catch { }
        Application.Current.Shutdown();
    }

    /// <summary>Stop all background services that may hold file handles in the data directory.</summary>
    private static async Task StopServicesForMigrationAsync()
    {
        // Each stop has its own try, so one failing service does not prevent the rest from
        // stopping. The MCP server is only stopped when its status is Running.
        try { KnowledgeWatchService.Instance.Stop(); } catch { }
        try { KnowledgeBaseApiService.Instance.Stop(); } catch { }
        try { await ExternalMcpManager.Instance.DeactivateAllAsync(); } catch { }
        try
        {
            if (McpServerService.Instance.Status == Services.MCP.ServerStatus.Running)
                await McpServerService.Instance.StopServiceAsync(default);
        }
        catch { }
        try { Services.Infrastructure.ServiceLifecycleManager.Stop(); } catch { }
        try { BackgroundScheduler.Stop(); } catch { }
    }

    /// <summary>
    /// Saves the chosen workspace path, then clears PermissionPolicy's path cache once the new
    /// value is stored.
    /// </summary>
    private void ChangeWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择 AI 助手工作区目录",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        var cfg = WorkspaceConfig.Load();
        cfg.FolderPath = dialog.SelectedPath;
        cfg.Save();

        WorkspaceDirBox.Text = cfg.FolderPath;
        PermissionPolicy.InvalidatePathCache();
    }

    /// <summary>
    /// Same flow for the watch folder: save the chosen path, show it and clear PermissionPolicy's
    /// path cache.
    /// </summary>
    private void ChangeWatchDir_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "选择知识库同步目录（设置后自动监控该目录的文件变更）",
            ShowNewFolderButton = true
        };

        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            return;

        var cfg = WatchFolderConfig.Load();
        cfg.FolderPath = dialog.SelectedPath;
        cfg.Save();

        WatchDirBox.Text = cfg.FolderPath;
        PermissionPolicy.InvalidatePathCache();
    }

    /// <summary>
    /// Parses a colour string such as #4CAF50 or the short #999 into a new brush. An unparseable
    /// string makes ColorConverter throw.
    /// </summary>
    private static void SetDot(System.Windows.Shapes.Ellipse dot, string color)
    {
        dot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
