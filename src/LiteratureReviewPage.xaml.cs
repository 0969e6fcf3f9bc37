/*
 * Builds a literature review in three steps on one WPF page. Step 1 sends the research field,
 * keywords, citation count and structure to LiteratureReviewService to get an outline. Step 2 lets
 * the user edit that outline while a WebView2 shows a live Markdown preview of it. Step 3 writes
 * the full review from the edited outline, shows it in a second WebView2, and can export it to
 * Word. The private fields keep the step 1 inputs and the generated texts so that later steps and
 * the export reuse them. Each generation gets a new CancellationTokenSource, which the back and
 * edit buttons cancel.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;

namespace AcademicPaperAssistant
{
    public partial class LiteratureReviewPage : UserControl
    {
        private string _currentOutline = "";
        private string _fullReviewContent = "";
        private string _researchField = "";
        private string _keywords = "";
        /// <summary>
        /// This value is overwritten in StartBtn_Click before any service call; 20 is what that
        /// formula gives for index 1.
        /// </summary>
        private int _citationCount = 20;
        private string _structure = "";
        private LiteratureReviewService _service;
        /// <summary>
        /// A new source is created each time a generation starts, and BackToStep1_Click and
        /// EditOutline_Click cancel whichever one is current.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// This is set only after the outline preview page has finished its first navigation. Until
        /// then, text changes are not rendered. Because a failed setup leaves it false, the next
        /// SetStep(2) tries the setup again.
        /// </summary>
        private bool _outlinePreviewReady;

        public LiteratureReviewPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Steps 1 and 2 show their own panel, and any value of 3 or more shows panel 3. For step
        /// 2, badge 1 is green (done), badge 2 is purple (active) and badge 3 is grey; badge 1 is
        /// never grey.
        /// </summary>
        private void SetStep(int step)
        {
            Step1Panel.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2Panel.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3Panel.Visibility = step >= 3 ? Visibility.Visible : Visibility.Collapsed;

            var activeBg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F3F0FF");
            var activeFg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#7C3AED");
            var doneBg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F0FDF4");
            var doneFg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#15803D");
            var defaultBg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F5F5F5");
            var defaultFg = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#909399");

            UpdateBadge(Step1Badge, step == 1 ? activeBg : doneBg, step == 1 ? activeFg : doneFg);
            UpdateBadge(Step2Badge, step == 2 ? activeBg : (step > 2 ? doneBg : defaultBg), step == 2 ? activeFg : (step > 2 ? doneFg : defaultFg));
            UpdateBadge(Step3Badge, step >= 3 ? activeBg : defaultBg, step >= 3 ? activeFg : defaultFg);

            // 第二步打开时初始化大纲预览
            if (step == 2 && !_outlinePreviewReady)
            {
                // This is not awaited, so SetStep returns at once; InitOutlinePreviewAsync catches
                // its own failures.
                _ = InitOutlinePreviewAsync();
            }
        }

        /// <summary>
        /// Only the background is changed when the badge's child is not a TextBlock.
        /// </summary>
        private static void UpdateBadge(Border badge, System.Windows.Media.Color bg, System.Windows.Media.Color fg)
        {
            badge.Background = new System.Windows.Media.SolidColorBrush(bg);
            if (badge.Child is TextBlock tb)
            {
                tb.Foreground = new System.Windows.Media.SolidColorBrush(fg);
            }
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        /// <summary>
        /// Loads a full HTML page once, with a placeholder if the editor is empty. Later renders
        /// only replace the body through script, so they must wait until this page has loaded.
        /// </summary>
        private async Task InitOutlinePreviewAsync()
        {
            try
            {
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await OutlinePreviewWebView.EnsureCoreWebView2Async(env);
                // TrySetResult is used because the handler stays attached, and NavigationCompleted
                // can fire again after the first result has been set.
                var navTcs = new TaskCompletionSource<bool>();
                OutlinePreviewWebView.CoreWebView2.NavigationCompleted += (s, e) =>
                {
                    if (e.IsSuccess) navTcs.TrySetResult(true);
                    else navTcs.TrySetResult(false);
                };
                var initialHtml = MarkdownPreviewRenderer.ConvertToHtml(
                    string.IsNullOrWhiteSpace(OutlineEditor.Text) ? "_（空）_" : OutlineEditor.Text, true);
                OutlinePreviewWebView.CoreWebView2.NavigateToString(initialHtml);
                // A failed navigation also completes the task, so the flag is set whether the
                // navigation succeeded or not.
                await navTcs.Task;
                _outlinePreviewReady = true;
            }
            catch { }
        }

        private async void OutlineEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!_outlinePreviewReady) return;
            await RenderOutlinePreviewAsync(OutlineEditor.Text);
        }

        private async Task RenderOutlinePreviewAsync(string markdown)
        {
            try
            {
                // Returns quietly if the control has no core yet.
                if (OutlinePreviewWebView?.CoreWebView2 == null) return;
                string body = MarkdownPreviewRenderer.ConvertMarkdown(markdown);
                // Serializing the HTML to JSON gives a quoted, escaped JavaScript string literal,
                // so quotes and line breaks in the outline cannot break the script.
                var bodyJs = JsonSerializer.Serialize(body);
                // Replaces only the body of the page loaded earlier, then runs MathJax typesetting
                // again on the new content.
                await OutlinePreviewWebView.CoreWebView2.ExecuteScriptAsync(
                    "document.body.innerHTML=" + bodyJs + ";MathJax.typesetPromise();");
            }
            catch { }
        }

        private async void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            _researchField = ResearchFieldBox.Text.Trim();
            _keywords = KeywordsBox.Text.Trim();
            // Index 0 gives 10 and index 2 gives 30. With no selection the index is -1, which
            // gives 0.
            _citationCount = 10 + CitationCountBox.SelectedIndex * 10;
            // Becomes an empty string when no structure item is selected.
            _structure = (StructureBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            if (string.IsNullOrWhiteSpace(_researchField))
            {
                MessageBox.Show("请输入研究方向", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Empty keywords fall back to the research field.
            if (string.IsNullOrWhiteSpace(_keywords)) _keywords = _researchField;

            StartBtn.IsEnabled = false;
            Step1Status.Text = "正在生成提纲...";

            _cts = new CancellationTokenSource();
            _service = new LiteratureReviewService();

            try
            {
                // Streamed chunks are ignored; only the returned full outline is used.
                _currentOutline = await _service.GenerateOutlineAsync(
                    _researchField, _keywords, _citationCount, _structure,
                    chunk => { }, _cts.Token);

                OutlineEditor.Text = _currentOutline;
                SetStep(2);
            }
            catch (Exception ex)
            {
                Step1Status.Text = "生成失败: " + AiErrorPresenter.Friendly(ex.Message);
            }
            finally
            {
                // The button is enabled again whether generation succeeded or failed.
                StartBtn.IsEnabled = true;
            }
        }

        private void BackToStep1_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            SetStep(1);
            Step1Status.Text = "";
        }

        private async void ConfirmOutline_Click(object sender, RoutedEventArgs e)
        {
            // Takes the editor text as the confirmed outline, so the user's manual edits are what
            // the full review is built from.
            _currentOutline = OutlineEditor.Text;
            SetStep(3);

            // A fresh source for this run, so cancelling an earlier run does not stop this one,
            // while EditOutline_Click can still cancel it.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            GeneratingStatus.Visibility = Visibility.Visible;
            DoneStatus.Visibility = Visibility.Collapsed;
            CharCountLabel.Text = " (0 字)";

            try
            {
                if (_service == null) _service = new LiteratureReviewService();

                // Task.Run moves the service call off the UI thread. Passing ct to Task.Run as
                // well means the work does not start if it is cancelled first.
                _fullReviewContent = await Task.Run(async () =>
                {
                    return await _service.GenerateFullReviewAsync(
                        _researchField, _keywords, _citationCount, _structure, _currentOutline,
                        chunk => { }, ct);
                }, ct);

                // Render preview
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                // The review preview is set up here, on completion, not when the page is built.
                await PreviewWebView.EnsureCoreWebView2Async(env);
                string html = MarkdownPreviewRenderer.ConvertToHtml(_fullReviewContent, true);
                PreviewWebView.CoreWebView2.NavigateToString(html);

                GeneratingStatus.Visibility = Visibility.Collapsed;
                DoneStatus.Visibility = Visibility.Visible;
                // Length counts UTF-16 characters, and that count is shown as the character total.
                DoneCharCountLabel.Text = $" ({_fullReviewContent.Length} 字)";
            }
            catch (OperationCanceledException)
            {
                // User went back — silently ignore
            }
            catch (Exception ex)
            {
                // The message box is shown through the dispatcher, on the UI thread.
                await Dispatcher.InvokeAsync(() => MessageBox.Show($"生成失败: {AiErrorPresenter.Friendly(ex.Message)}",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error));
            }
        }

        private void EditOutline_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the running full-review generation. If the service throws
            // OperationCanceledException, ConfirmOutline_Click ignores it.
            _cts?.Cancel();
            SetStep(2);
        }

        private async void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            // Export is refused until a full review has been generated.
            if (string.IsNullOrWhiteSpace(_fullReviewContent))
            {
                MessageBox.Show("没有可导出的内容", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"文献综述_{_researchField}.docx",
                DefaultExt = ".docx"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Creates the service lazily, the same way the other handlers do.
                    if (_service == null) _service = new LiteratureReviewService();
                    await _service.ExportToWordAsync(_fullReviewContent, dialog.FileName);
                    MessageBox.Show($"导出成功！文件保存至: {dialog.FileName}", "完成",
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    // After a successful export, posts a result entry to the shared blackboard
                    // singleton under the key "review_completed".
                    AcademicPaperAssistant.Services.Agent.BlackboardService.Instance.Publish(
                        "review_completed", $"文献综述已导出至: {dialog.FileName}",
                        "literature_review", AcademicPaperAssistant.Services.Agent.BlackboardEntryType.Result);

                    var openResult = MessageBox.Show("是否立即打开导出的 Word 文档？", "导出完成",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (openResult == MessageBoxResult.Yes)
                    {
                        try
                        {
                            // UseShellExecute opens the file in its associated application. A
                            // failure here is ignored because the export itself already succeeded.
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                            {
                                FileName = dialog.FileName,
                                UseShellExecute = true
                            });
                        }
                        catch { }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from the export, the blackboard publish and the dialogs
                    // inside the try.
                    MessageBox.Show($"导出失败: {ex.Message}", "错误",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
