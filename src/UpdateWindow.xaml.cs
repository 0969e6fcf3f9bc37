/*
 * Shows the details of an available update, downloads it with progress, and can launch the
 * installer through UpdateService. Two flags steer the window. _isForceUpdate turns Cancel into an
 * application exit and adds a warning. _isDownloading blocks a second download and refuses close
 * requests while a download runs. The buttons are re-enabled when the user declines to install or
 * when anything fails, and stay disabled once installation is chosen.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AcademicPaperAssistant.Services;
using static AcademicPaperAssistant.Services.UpdateService;
using Button = System.Windows.Controls.Button;

namespace AcademicPaperAssistant
{
    public partial class UpdateWindow : System.Windows.Window
    {
        /// <summary>
        /// Set once by the constructor and read for display and for the download.
        /// </summary>
        private UpdateService.VersionInfo _versionInfo;
        private bool _isForceUpdate;
        private bool _isDownloading = false;

        public UpdateWindow(UpdateService.VersionInfo versionInfo, bool isForceUpdate = false)
        {
            InitializeComponent();
            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);

            _versionInfo = versionInfo;
            _isForceUpdate = isForceUpdate;

            InitializeUI();

            // The Closing guard is attached only in forced mode, so only there is a window close
            // during a download cancelled with a message.
            if (_isForceUpdate)
            {
                CancelButton.Content = "退出应用";
                this.Closing += (s, e) =>
                {
                    if (_isDownloading)
                    {
                        System.Windows.MessageBox.Show("正在下载更新，请稍候...", "提示",
                            MessageBoxButton.OK, MessageBoxImage.Information);
                        e.Cancel = true;
                    }
                };
            }
        }

        /// <summary>
        /// Fills the version texts. In forced mode it looks for a root Border holding a Grid and
        /// inserts the warning at the top of the first ScrollViewer's StackPanel. If the layout
        /// does not have that shape, the warning is silently skipped.
        /// </summary>
        private void InitializeUI()
        {
            CurrentVersionText.Text = UpdateService.CurrentVersion;
            NewVersionText.Text = _versionInfo.Version;
            FileSizeText.Text = FormatFileSize(_versionInfo.FileSizeMB);
            UpdateTimeText.Text = _versionInfo.UpdateTime;
            ReleaseNotesText.Text = _versionInfo.ReleaseNotes;

            if (_isForceUpdate)
            {
                Title = "重要更新 - 必须更新";
                var warningText = new System.Windows.Controls.TextBlock
                {
                    Text = "⚠️ 这是一个重要更新，必须安装才能继续使用应用。",
                    FontSize = 13,
                    Foreground = System.Windows.Media.Brushes.OrangeRed,
                    Margin = new Thickness(0, 0, 0, 10),
                    TextWrapping = TextWrapping.Wrap
                };

                if (this.Content is System.Windows.Controls.Border mainBorder &&
                    mainBorder.Child is System.Windows.Controls.Grid mainGrid)
                {
                    foreach (var child in mainGrid.Children)
                    {
                        if (child is System.Windows.Controls.ScrollViewer sv &&
                            sv.Content is System.Windows.Controls.StackPanel sp)
                        {
                            sp.Children.Insert(0, warningText);
                            break;
                        }
                    }
                }
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            // Ignores repeated clicks while a download is already running.
            if (_isDownloading) return;

            try
            {
                _isDownloading = true;
                UpdateButton.IsEnabled = false;
                CancelButton.IsEnabled = false;

                ProgressPanel.Visibility = Visibility.Visible;

                // Progress<T> posts its callback to the context it was created on, here the UI
                // thread, so the labels are updated there. The text switches to the "ready to
                // install" message once percent reaches 100.
                var progress = new Progress<double>(percent =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        DownloadProgressBar.Value = percent;
                        ProgressPercentText.Text = $"{percent:F1}%";

                        ProgressText.Text = percent < 100
                            ? $"正在下载更新... ({percent:F1}%)"
                            : "下载完成，准备安装...";
                    });
                });

                ProgressText.Text = "开始下载...";
                var installPath = await DownloadUpdateAsync(_versionInfo, progress);

                ProgressPanel.Visibility = Visibility.Collapsed;
                ProgressText.Text = "下载完成！";

                var result = System.Windows.MessageBox.Show(
                    $"更新包已下载完成。\n\n文件位置：{installPath}\n\n是否立即运行安装程序？\n安装完成后将自动启动新版本。",
                    "下载完成",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information
                );

                // _isDownloading is cleared before installing so that the close guards stop
                // blocking, while both buttons stay disabled.
                if (result == MessageBoxResult.Yes)
                {
                    _isDownloading = false;
                    UpdateButton.IsEnabled = false;
                    CancelButton.IsEnabled = false;
                    await InstallUpdateAsync(installPath);
                    // 安装成功则保持窗口锁定，不恢复按钮状态
                }
                else
                {
                    _isDownloading = false;
                    UpdateButton.IsEnabled = true;
                    CancelButton.IsEnabled = true;
                    ProgressPanel.Visibility = Visibility.Collapsed;
                }
            }
            catch (System.Exception ex)
            {
                // This also catches failures thrown by InstallUpdateAsync. Every failure restores
                // the idle UI, is logged, and is reported with the exception message.
                _isDownloading = false;
                UpdateButton.IsEnabled = true;
                CancelButton.IsEnabled = true;
                ProgressPanel.Visibility = Visibility.Collapsed;

                await LoggerService.LogErrorAsync("update_window_error", ex);

                System.Windows.MessageBox.Show(
                    $"更新失败：{ex.Message}\n\n请稍后重试或联系技术支持。",
                    "更新失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// In forced mode, confirming shuts down the whole application and declining leaves the
        /// window open. In normal mode the window simply closes.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isForceUpdate)
            {
                var result = System.Windows.MessageBox.Show(
                    "此更新为必须更新，取消将退出应用。\n\n确定要退出吗？",
                    "确认退出",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning
                );

                if (result == MessageBoxResult.Yes)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }
            else
            {
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order. A non-forced idle window closes. A running download blocks
            // closing with a message. A forced, idle window goes through the Cancel confirmation
            // to exit.
            if (!_isForceUpdate && !_isDownloading)
            {
                Close();
            }
            else if (_isDownloading)
            {
                System.Windows.MessageBox.Show("正在下载更新，请稍候...", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (_isForceUpdate)
            {
                CancelButton_Click(sender, e);
            }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Drags the window only when the left button started the press.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// Takes a size in megabytes. Zero or negative values show "--", and values above 1024 are
        /// shown in GB with up to two decimals. So 1536 gives "1.5 GB", 1024 stays "1024 MB" and
        /// 12.5 gives "12.5 MB".
        /// </summary>
        private string FormatFileSize(double mbVal)
        {
            if (mbVal <= 0) return "--";
            if (mbVal > 1024)
            {
                return $"{(mbVal / 1024.0):0.##} GB";
            }

            return $"{mbVal:0.##} MB";
        }
    }
}
