/*
 * Shows a startup progress window that outside startup code drives, and on first run asks the user
 * to choose a data folder first. The caller reports each step through SetStep, SetStatus,
 * SetOverall or ShowFailure, which can be called from any thread because they re-post themselves
 * to the UI thread. The percentage shown is the share of registered step ids that have finished.
 * Two TaskCompletionSources link the folder and retry buttons to the caller's awaits, and closing
 * the window is blocked until CloseAfterStartup or the close button allows it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace AcademicPaperAssistant.Windows
{
    /// <summary>
    /// 启动引导窗口：显示启动进度；首次启动时先让用户选择数据目录。
    /// </summary>
    public partial class StartupWindow : Window
    {
        /// <summary>
        /// Registered step ids, compared case-insensitively; its count is the denominator of the
        /// percentage.
        /// </summary>
        private readonly HashSet<string> _steps = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ids reported as Done, Warning or Skipped; cleared by ResetForRetry so a retry starts
        /// again from 0%.
        /// </summary>
        private readonly HashSet<string> _finished = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set only by CloseAfterStartup and Close_Click; OnClosing cancels every other close.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// Pending retry decision: true from the retry button, false when the window closes.
        /// </summary>
        private TaskCompletionSource<bool>? _retryTcs;
        /// <summary>
        /// Pending folder choice; set only on first run, by WaitForDirectoryAsync.
        /// </summary>
        private TaskCompletionSource<string?>? _directoryTcs;
        /// <summary>
        /// Text of the step last reported as Running, shown again when a later step finishes but
        /// others remain.
        /// </summary>
        private string? _currentPhase;

        private readonly bool _firstRun;

        /// <summary>没有可选步骤，始终为 false。</summary>
        public bool SkipOptionalRequested => false;

        /// <summary>
        /// The constructor only sets the initial text and visibility; no step runs until the caller
        /// reports it.
        /// </summary>
        public StartupWindow(bool firstRun = true)
        {
            InitializeComponent();
            _firstRun = firstRun;

            // 窗口尺寸随启动模式变化：
            //   非首启动：只有启动进度条。
            //   首启动：额外显示数据目录选择。
            Height = firstRun ? 510 : 350;

            TitleText.Text = "瞭望塔科研";
            SubtitleText.Text = firstRun ? "首次启动，正在准备你的工作台…" : "正在启动…";
            FirstRunHint.Visibility = firstRun ? Visibility.Visible : Visibility.Collapsed;
            FirstRunHint.Text = "首次启动需要一点时间，之后启动会更快。";
            PhaseText.Text = "正在检查运行环境…";
            DirectoryPanel.Visibility = firstRun ? Visibility.Visible : Visibility.Collapsed;
            ProgressPanel.Visibility = firstRun ? Visibility.Collapsed : Visibility.Visible;

            if (firstRun)
            {
                // Falls back to DefaultDirectory when no suggested directory is returned.
                var rec = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetSmartDefaultDirectory()
                          ?? AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.DefaultDirectory;
                DirectoryPathText.Text = rec;
                try
                {
                    // A missing or relative root makes DriveInfo throw, and the catch leaves the
                    // space text empty. Example: 53,687,091,200 free bytes / 1024³ = 50, shown as
                    // 50 GB.
                    var d = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(rec)!);
                    DirectorySpaceText.Text = d.IsReady
                        ? $"可用空间约 {d.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0:F0} GB"
                        : "";
                }
                catch { /* 目录还不存在也没关系 */ }
            }

            // Five distinct ids, so each finished step adds 20%. The title and required arguments
            // do not affect progress.
            AddStep("base", "", required: true);
            AddStep("python", "", required: false);
            AddStep("node", "", required: false);
            AddStep("mcp", "", required: false);
            AddStep("kb", "", required: true);

            Loaded += (_, _) =>
            {
                // Fades the window from invisible to fully opaque over 220 ms.
                var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
                BeginAnimation(OpacityProperty, fade);

                // 脉冲点：启动中持续呼吸，给用户"还在动"的信号。
                var pulse = new DoubleAnimation(0.25, 1, TimeSpan.FromMilliseconds(850))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                };
                PulseDot.BeginAnimation(OpacityProperty, pulse);
            };
        }

        /// <summary>
        /// Blank ids are ignored, and an id added twice counts once.
        /// </summary>
        public void AddStep(string id, string title, bool required)
        {
            if (!string.IsNullOrWhiteSpace(id))
                _steps.Add(id);
        }

        public void SetStep(string id, StartupStepStatus status, string message = "", double progress = -1)
        {
            // Called from a background thread, the method re-posts itself with BeginInvoke and
            // returns at once, so the UI changes later.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetStep(id, status, message, progress)));
                return;
            }

            var phase = PhaseName(id);
            // Running stores the phase text and switches the bar to indeterminate without changing
            // the finished count.
            if (status == StartupStepStatus.Running)
            {
                _currentPhase = phase;
                PhaseText.Text = phase;
                StartupProgress.IsIndeterminate = true;
                ProgressPercent.Text = "";
                return;
            }

            // Done, Warning and Skipped all count as finished. Reporting the same id twice is
            // counted once because _finished is a set.
            if (status is StartupStepStatus.Done or StartupStepStatus.Warning or StartupStepStatus.Skipped)
            {
                _finished.Add(id);
                UpdateProgress();
            }
            else if (status == StartupStepStatus.Failed)
            {
                // A failure hides the caller's raw message behind a fixed hint from
                // FriendlyFailure. Any other status changes nothing.
                SubtitleText.Text = "启动遇到一点问题";
                PhaseText.Text = "需要再试一次才能继续。";
                StartupProgress.IsIndeterminate = false;
                StartupProgress.Value = 0;
                ProgressPercent.Text = "";
                RetryBtn.Visibility = Visibility.Visible;
                FailureHint.Text = FriendlyFailure(message);
            }
        }

        public void SetStatus(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetStatus(text)));
                return;
            }
            // Blank text is ignored so the current phase stays visible.
            if (string.IsNullOrWhiteSpace(text)) return;
            PhaseText.Text = text;
        }

        public void ShowFailure(string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ShowFailure(message)));
                return;
            }

            SubtitleText.Text = "启动遇到一点问题";
            // Unlike SetStep with Failed, this shows the caller's message itself.
            PhaseText.Text = string.IsNullOrWhiteSpace(message) ? "请重试一次。" : message;
            StartupProgress.IsIndeterminate = false;
            StartupProgress.Value = 0;
            ProgressPercent.Text = "";
            RetryBtn.Visibility = Visibility.Visible;
            FailureHint.Text = "如果重试后仍无法进入，请稍后再试。";
        }

        public void SetOverall(double percent)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => SetOverall(percent)));
                return;
            }

            // Only 100 or more shows a definite value. Any lower value puts the bar back to
            // indeterminate and is not displayed.
            if (percent >= 100)
            {
                StartupProgress.IsIndeterminate = false;
                StartupProgress.Value = 100;
                ProgressPercent.Text = "100%";
                SubtitleText.Text = "准备完成，正在进入…";
                return;
            }

            StartupProgress.IsIndeterminate = true;
            ProgressPercent.Text = "";
        }

        public void AllowSkipOptional()
        {
            // 没有“跳过可选步骤”的入口了，保持兼容即可。
        }

        /// <summary>
        /// Must run on the UI thread, since it changes panel visibility without going through the
        /// dispatcher.
        /// </summary>
        public Task<string?> WaitForDirectoryAsync()
        {
            // After the first run the stored folder is returned at once, and the panel is never
            // shown.
            if (!_firstRun)
                return Task.FromResult<string?>(
                    AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.BaseDirectory);

            // A second call (the chosen folder was refused) shows the choice again.
            DirectoryPanel.Visibility = Visibility.Visible;
            ProgressPanel.Visibility = Visibility.Collapsed;
            // RunContinuationsAsynchronously keeps the awaiting startup code from running inside
            // the button's click handler.
            _directoryTcs = new TaskCompletionSource<string?>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            return _directoryTcs.Task;
        }

        private void UseRecommendedDir_Click(object sender, RoutedEventArgs e)
        {
            // Recomputes the suggestion rather than reading DirectoryPathText.
            CompleteDirectory(
                AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetSmartDefaultDirectory()
                ?? AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.DefaultDirectory);
        }

        private void UseDefaultDir_Click(object sender, RoutedEventArgs e)
        {
            CompleteDirectory(AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.DefaultDirectory);
        }

        private void BrowseDir_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog starts at the path currently shown. Cancelling leaves the pending
                // choice open.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = "选择瞭望塔科研的数据目录",
                    SelectedPath = DirectoryPathText.Text
                };
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    CompleteDirectory(dlg.SelectedPath);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("无法打开目录选择器：" + ex.Message, "选择数据目录");
            }
        }

        private void CompleteDirectory(string path)
        {
            // An empty path leaves the choice open and the panel visible.
            if (string.IsNullOrWhiteSpace(path))
                return;
            DirectoryPathText.Text = path;
            DirectoryPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            SubtitleText.Text = "正在准备你的工作台…";
            // With no pending wait, only the UI changes. TrySetResult makes a second completion a
            // no-op.
            _directoryTcs?.TrySetResult(path);
        }

        public Task<bool> WaitForRetryAsync()
        {
            // Each call replaces the earlier source. Resolves true from Retry_Click, or false from
            // CloseAfterStartup or Close_Click.
            _retryTcs = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            RetryBtn.Visibility = Visibility.Visible;
            FailureHint.Text = "可以重试，或退出后再打开。";
            return _retryTcs.Task;
        }

        public void ResetForRetry()
        {
            // Must run on the UI thread. Clearing _finished restarts the percentage at 0 for the
            // next round of SetStep calls.
            _finished.Clear();
            _currentPhase = null;
            SubtitleText.Text = "正在重新准备…";
            PhaseText.Text = "正在重新检查…";
            StartupProgress.IsIndeterminate = true;
            StartupProgress.Value = 0;
            ProgressPercent.Text = "";
            RetryBtn.Visibility = Visibility.Collapsed;
            FailureHint.Text = "";
        }

        public void CloseAfterStartup()
        {
            // Allows the close before calling Close, otherwise OnClosing would cancel it. A
            // pending retry wait is released with false.
            _allowClose = true;
            _retryTcs?.TrySetResult(false);
            Close();
        }

        private void UpdateProgress()
        {
            // No registered steps would mean dividing by zero, so nothing is shown.
            if (_steps.Count == 0)
                return;

            var done = _finished.Count;
            // Example: 2 of 5 finished gives round(40.0) = 40%, and 5 of 5 gives 100% and the
            // ready text.
            var percent = (int)Math.Round(done * 100.0 / _steps.Count);
            ProgressPercent.Text = percent + "%";
            StartupProgress.IsIndeterminate = false;
            StartupProgress.Value = percent;

            if (done >= _steps.Count)
            {
                SubtitleText.Text = "准备完成，正在进入…";
                PhaseText.Text = "准备完成，正在进入…";
            }
            else if (_currentPhase != null)
            {
                PhaseText.Text = _currentPhase;
            }
        }

        /// <summary>
        /// Ids are matched case-sensitively here, unlike the step sets. Unknown ids get a generic
        /// preparing text.
        /// </summary>
        private static string PhaseName(string id) => id switch
        {
            "base" => "正在检查运行环境…",
            "python" => "正在准备文档与图表组件…",
            "node" => "正在准备网络检索组件…",
            "mcp" => "正在连接智能工具…",
            "kb" => "正在打开知识库…",
            _ => "正在准备…"
        };

        /// <summary>
        /// Returns one of three fixed texts and never the message itself. The ordinal Contains
        /// picks the knowledge-base text only when that word appears in the message.
        /// </summary>
        private static string FriendlyFailure(string? message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return "请重试一次。";

            // 内部错误码/中文内部消息一律不给用户看。
            if (message!.Contains("知识库", StringComparison.Ordinal))
                return "知识库暂时没有打开，请重试。";

            return "有组件没有准备好，请重试。";
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            // Resets the UI at once; the caller is expected to run ResetForRetry and restart the
            // steps.
            RetryBtn.Visibility = Visibility.Collapsed;
            FailureHint.Text = "";
            StartupProgress.IsIndeterminate = true;
            PhaseText.Text = "正在重新检查…";
            _retryTcs?.TrySetResult(true);
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            _allowClose = true;
            _retryTcs?.TrySetResult(false);
            // Shuts down the whole application instead of only closing this window.
            Application.Current?.Shutdown();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, so the error is ignored.
            try { DragMove(); } catch { /* 拖拽失败静默忽略 */ }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowClose)
            {
                // Blocks Alt+F4 and system closes while startup is still running.
                e.Cancel = true;
                return;
            }
            base.OnClosing(e);
        }
    }
}
