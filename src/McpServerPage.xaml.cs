/*
 * Lets a user start and stop the McpServerService singleton, follow its status, uptime and log,
 * and manage the bearer token that McpAuth holds. The constructor subscribes to the service's
 * static OnStatusChanged and OnLog events and creates a one-second timer; Page_Unloaded stops that
 * timer and removes both handlers. Status arrives two ways: events marshalled onto the UI thread,
 * and UpdateStatusDisplay, which reads the singleton's Status directly. Token actions call McpAuth
 * and then RefreshSecurityState, and every copy action goes through one retrying clipboard helper
 * that briefly relabels the clicked button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant
{
    public partial class McpServerPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Refreshes only the uptime text; StartService_Click starts it after a successful start,
        /// and StopService_Click and Page_Unloaded stop it.
        /// </summary>
        private readonly DispatcherTimer _updateTimer;
        /// <summary>
        /// Set in the start and stop handlers; every other method reads McpServerService.Instance
        /// directly instead.
        /// </summary>
        private McpServerService? _mcpService;

        public McpServerPage()
        {
            InitializeComponent();
            // The events are static, so this instance stays reachable from the service until
            // Page_Unloaded removes the handlers.
            McpServerService.OnStatusChanged += OnStatusChanged;
            McpServerService.OnLog += OnLogReceived;

            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _updateTimer.Tick += UpdateTimer_Tick;

            LoadToolsList();
            RefreshSecurityState();
            // Reads the current status, so a page opened while the service runs shows Running, but
            // the uptime timer is not started here and uptime stays unrefreshed until Start is
            // clicked on this page.
            UpdateStatusDisplay();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            // 使用WindowManager返回
            WindowManager.GoBack(this);
        }

        private void LoadToolsList()
        {
            var tools = McpPointsMiddleware.GetAllTools();
            ToolsList.ItemsSource = tools;
        }

        /// <summary>
        /// The success path does not set the Running text or re-enable Stop; those change only when
        /// OnStatusChanged fires, or on a later UpdateStatusDisplay.
        /// </summary>
        private async void StartService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabling Start before the await stops a second click from starting the service
                // again while the first start is pending.
                StartButton.IsEnabled = false;
                StatusText.Text = "启动中...";
                StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA000"));

                _mcpService = McpServerService.Instance;
                await _mcpService.StartServiceAsync();
                
                // Reached only if StartServiceAsync completed without throwing, so a failed start
                // never runs the uptime timer.
                _updateTimer.Start();
                AddLog("info", "MCP 服务已启动");
            }
            catch (Exception ex)
            {
                // On failure, Start is enabled again and the indicator turns red so the user can
                // retry.
                MessageBox.Show($"启动服务失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                StartButton.IsEnabled = true;
                StatusText.Text = "启动失败";
                StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
            }
        }

        private async void StopService_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StopButton.IsEnabled = false;
                StatusText.Text = "停止中...";
                StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA000"));

                // Falls back to the singleton when Start was never clicked on this page, as when
                // the page opens on a service that is already running.
                _mcpService ??= McpServerService.Instance;
                if (_mcpService != null)
                {
                    await _mcpService.StopServiceAsync();
                }
                
                _updateTimer.Stop();
                // Re-reads the real status; if it is Stopped, this also resets the uptime text to
                // "--", which OnStatusChanged does not.
                UpdateStatusDisplay();
                AddLog("info", "MCP 服务已停止");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"停止服务失败: {ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Replaces the "stopping" placeholder with the real status; Stop is enabled again
                // only if the service still reports Running.
                UpdateStatusDisplay();
            }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            LogText.Text = "";
        }

        private void OnStatusChanged(ServerStatus status)
        {
            // The handler may be called off the UI thread; Invoke runs the update on the UI thread
            // and blocks the calling thread until it finishes.
            Dispatcher.Invoke(() =>
            {
                // Any status other than these three leaves the display as it was.
                switch (status)
                {
                    case ServerStatus.Running:
                        StatusText.Text = "运行中";
                        StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                        StartButton.IsEnabled = false;
                        StopButton.IsEnabled = true;
                        break;
                    case ServerStatus.Stopped:
                        StatusText.Text = "已停止";
                        StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = false;
                        break;
                    case ServerStatus.Error:
                        StatusText.Text = "错误";
                        StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
                        StartButton.IsEnabled = true;
                        StopButton.IsEnabled = false;
                        break;
                }
            });
        }

        private void OnLogReceived(string level, string message)
        {
            Dispatcher.Invoke(() =>
            {
                AddLog(level, message);
            });
        }

        private void AddLog(string level, string message)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            // Matching is exact and case-sensitive, so "ERROR" or "debug" falls through to green.
            // For example, AddLog("warn", "x") at 14:03:07 appends "[14:03:07] [WARN] x" in
            // #FFA000.
            var color = level switch
            {
                "error" => "#F44336",
                "warn" => "#FFA000",
                "info" => "#2196F3",
                _ => "#4CAF50"
            };

            // Each entry is added as a run in its level's colour; the runs grow until ClearLog_Click
            // empties them.
            LogText.Inlines.Add(new System.Windows.Documents.Run($"[{timestamp}] [{level.ToUpper()}] {message}{Environment.NewLine}")
            {
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color))
            });
            // Keeps the newest entry in view after each append.
            LogScrollViewer.ScrollToEnd();
        }

        private void UpdateStatusDisplay()
        {
            var service = McpServerService.Instance;
            
            ServiceUrlText.Text = $"地址: {service.ServerUrl}";
            // Sets the address and version lines on every call, whatever the status.
            VersionText.Text = $"版本: {UpdateService.CurrentVersion}";

            switch (service.Status)
            {
                case ServerStatus.Running:
                    StatusText.Text = "运行中";
                    StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));
                    StartButton.IsEnabled = false;
                    StopButton.IsEnabled = true;
                    break;
                case ServerStatus.Stopped:
                    StatusText.Text = "已停止";
                    StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999999"));
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = false;
                    UptimeText.Text = "运行时间: --";
                    break;
                case ServerStatus.Error:
                    StatusText.Text = "错误";
                    StatusIndicator.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F44336"));
                    StartButton.IsEnabled = true;
                    StopButton.IsEnabled = false;
                    break;
            }
        }

        /// <summary>
        /// Shows only the Hours, Minutes and Seconds components, so a running time of 1 day 2:05:03
        /// displays as 02:05:03.
        /// </summary>
        private void UpdateTimer_Tick(object? sender, EventArgs e)
        {
            var service = McpServerService.Instance;
            if (service.Status == ServerStatus.Running)
            {
                var running = service.RunningTime;
                UptimeText.Text = $"运行时间: {running.Hours:D2}:{running.Minutes:D2}:{running.Seconds:D2}";
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Stopping the timer and removing the static handlers means neither ticks nor service
            // events reach this page after it unloads.
            _updateTimer.Stop();
            McpServerService.OnStatusChanged -= OnStatusChanged;
            McpServerService.OnLog -= OnLogReceived;
        }

        private void CopyConfig_Click(object sender, RoutedEventArgs e)
        {
            // Copies the same /mcp command that RefreshSecurityState puts in ConfigText when a
            // token exists.
            SafeClipboardSetText(BuildCurl("/mcp"), sender as Button);
        }

        private void CopyCurl_Click(object sender, RoutedEventArgs e)
        {
            SafeClipboardSetText(BuildCurl("/call"), sender as Button);
        }

        // 按当前 token 动态构造 curl 示例（无 token 时省略 Authorization 头）
        private string BuildCurl(string path)
        {
            var service = McpServerService.Instance;
            var token = McpAuth.CurrentToken;
            // With token "abc", path "/call" gives: curl -X POST {ServerUrl}/call -H
            // "Content-Type: application/json" -H "Authorization: Bearer abc" -d @request.json;
            // with a null or whitespace token, the header part is empty.
            string auth = string.IsNullOrWhiteSpace(token) ? "" : $" -H \"Authorization: Bearer {token}\"";
            return $"curl -X POST {service.ServerUrl}{path} -H \"Content-Type: application/json\"{auth} -d @request.json";
        }

        // 刷新安全区显示（token 状态 + 示例命令）
        private void RefreshSecurityState()
        {
            var token = McpAuth.CurrentToken;
            bool hasToken = !string.IsNullOrWhiteSpace(token);

            // The token is shown in full in the page.
            TokenText.Text = hasToken ? token : "（未启用）";
            SecurityStatusText.Text = hasToken
                ? "当前：已启用 Bearer 鉴权（外部客户端需带 Authorization 头）"
                : "当前：未启用鉴权（仅本机回环可访问）";
            SecurityStatusText.Foreground = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(hasToken ? "#2E7D32" : "#B45309"));

            // The example commands are rebuilt only when a token exists; otherwise ConfigText and
            // CurlText keep their previous contents.
            if (hasToken)
            {
                ConfigText.Text = BuildCurl("/mcp");
                CurlText.Text = BuildCurl("/call");
            }
        }

        private void GenerateToken_Click(object sender, RoutedEventArgs e)
        {
            // Asks for confirmation only when a token already exists, because generating a new one
            // replaces it.
            if (McpAuth.IsEnabled)
            {
                var confirm = MessageBox.Show(
                    "已存在 token。重新生成会让旧客户端立即失效，继续？",
                    "重新生成令牌", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;
            }

            try
            {
                var t = McpAuth.Generate();
                // Refreshing before copying updates the displayed token and commands even when the
                // clipboard copy then fails.
                RefreshSecurityState();
                SafeClipboardSetText(t, sender as Button);
                AddLog("info", "已生成新的 MCP 访问令牌并复制到剪贴板");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"生成令牌失败: {ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CopyToken_Click(object sender, RoutedEventArgs e)
        {
            var token = McpAuth.CurrentToken;
            // Treats a whitespace-only token as absent, the same test that BuildCurl and
            // RefreshSecurityState use.
            if (string.IsNullOrWhiteSpace(token))
            {
                MessageBox.Show("当前没有启用令牌。先点「生成」。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            SafeClipboardSetText(token, sender as Button);
        }

        private void ClearToken_Click(object sender, RoutedEventArgs e)
        {
            // Returns without a message when auth is already off.
            if (!McpAuth.IsEnabled) return;

            var confirm = MessageBox.Show(
                "清除后所有客户端无需 token 即可访问（仍限本机）。继续？",
                "清除令牌", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            McpAuth.Clear();
            RefreshSecurityState();
            AddLog("warn", "已清除 MCP 访问令牌（鉴权关闭）");
        }

        /// <summary>
        /// 安全地设置剪贴板文本，带重试机制和友好的错误处理
        /// </summary>
        private void SafeClipboardSetText(string text, Button? button)
        {
            // Makes up to three attempts, sleeping 100 ms after the first failure and 200 ms after
            // the second, with no sleep after the last, so the UI thread blocks for at most 300 ms
            // in total.
            const int maxRetries = 3;
            int retryDelayMs = 100;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Only COMException and ThreadStateException are retried; any other exception
                    // propagates to the calling click handler.
                    Clipboard.SetText(text);
                    if (button != null)
                    {
                        ShowCopyFeedback(button);
                    }
                    // The button feedback is shown only after a successful copy.
                    return; // 成功则退出
                }
                catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException || ex is System.Threading.ThreadStateException)
                {
                    // 剪贴板被占用，等待后重试
                    if (i < maxRetries - 1)
                    {
                        System.Threading.Thread.Sleep(retryDelayMs);
                        retryDelayMs *= 2;
                    }
                }
            }

            // 最终失败，显示错误提示
            Dispatcher.InvokeAsync(() =>
            {
                // Reached only after all three attempts failed; the warning is queued on the
                // dispatcher and not shown synchronously.
                MessageBox.Show(
                    "复制失败，剪贴板可能被其他程序占用。\n\n请关闭剪贴板相关程序后重试。",
                    "复制失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// 显示复制成功反馈
        /// </summary>
        private void ShowCopyFeedback(Button button)
        {
            if (button == null) return;

            // The current content is saved so that the timer tick can restore the label.
            object originalContent = button.Content;
            button.Content = "已复制!";
            button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#4CAF50"));

            // Each click creates its own timer, which stops itself in its first tick, so it fires
            // once, after 1.5 s.
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1.5)
            };
            timer.Tick += (s, args) =>
            {
                button.Content = originalContent;
                // The background is reset to this fixed colour, not to a saved original.
                button.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED"));
                timer.Stop();
            };
            timer.Start();
        }
    }
}
