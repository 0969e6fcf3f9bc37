/*
 * Lets the user load or paste a paper, choose reviewer or researcher mode, and stream an AI review
 * report into ReportBox. ImportFile_Click fills ContentBox, and StartReview_Click builds the
 * request from that text and owns _cts for the run. Cancel_Click, the Unloaded handler and the
 * finally block all act on that same token source, so a run stops either from the button or when
 * the page unloads.
 */
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;

namespace AcademicPaperAssistant;

/// <summary>
/// 学术论文评审 — 审稿人或研究者视角的结构化评审报告（AcademicReviewService.BuildReviewRequest，流式输出）。
/// </summary>
public partial class AcademicPaperReviewPage : UserControl
{
    /// <summary>
    /// Non-null only while a review is running; the finally block in StartReview_Click disposes it
    /// and sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;

    public AcademicPaperReviewPage()
    {
        InitializeComponent();
        Unloaded += (_, _) => _cts?.Cancel();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

    private async void ImportFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "论文 (*.docx;*.pdf;*.doc;*.txt;*.md)|*.docx;*.pdf;*.doc;*.txt;*.md", Title = "选择要评审的论文" };
        if (dlg.ShowDialog() != true) return;
        var path = dlg.FileName;
        StatusText.Text = "正在读取文件...";
        try
        {
            // Only .txt and .md files are read as plain text. Every other extension, including
            // .pdf and .doc, goes through WordDocumentOperationService.ExtractFullText. The read
            // runs on the thread pool so a large file does not block the UI thread.
            ContentBox.Text = await Task.Run(() => path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".md", StringComparison.OrdinalIgnoreCase)
                ? File.ReadAllText(path)
                : WordDocumentOperationService.ExtractFullText(path));
            FileNameText.Text = $"📄 {Path.GetFileName(path)}";
            StatusText.Text = $"已读取 {ContentBox.Text.Length} 字";
        }
        catch (Exception ex)
        {
            StatusText.Text = "读取失败：" + ex.Message;
        }
    }

    private async void StartReview_Click(object sender, RoutedEventArgs e)
    {
        // The trimmed text is what gets reviewed. Whitespace-only input stops here, before the
        // access check is made.
        var content = ContentBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(content))
        {
            MessageBox.Show("请先导入论文或粘贴论文内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!AccessControlHelper.Check(FeatureKey.AcademicReview)) return;

        var mode = ModeResearcher.IsChecked == true ? "researcher" : "reviewer";
        var request = AcademicReviewService.BuildReviewRequest(content, mode);
        var report = new StringBuilder();
        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        CancelBtn.IsEnabled = true;
        CopyBtn.IsEnabled = false;
        ReportBox.Text = "";
        StatusText.Text = "AI 正在评审...";
        try
        {
            // Chunks may arrive off the UI thread, so each one is marshalled through
            // Dispatcher.Invoke. The box is reset to the whole accumulated report each time rather
            // than appended to.
            var response = await AiProviderFactory.Default.SendStreamingAsync(request, chunk => Dispatcher.Invoke(() =>
            {
                report.Append(chunk);
                ReportBox.Text = report.ToString();
                ReportBox.ScrollToEnd();
            }), _cts.Token);
            // If no chunks were streamed but the response carries content, that content is shown
            // instead.
            if (report.Length == 0 && !string.IsNullOrEmpty(response.Content)) ReportBox.Text = response.Content;
            // A run counts as complete when it succeeded or when any text was shown, so partial
            // output after an error still reports completion.
            StatusText.Text = response.Success || ReportBox.Text.Length > 0
                ? $"评审完成（{(mode == "researcher" ? "研究者" : "审稿人")}视角），消耗 {response.TotalTokens} tokens"
                : "评审失败：" + AiErrorPresenter.Friendly(response.ErrorMessage);
            CopyBtn.IsEnabled = ReportBox.Text.Length > 0;
        }
        catch (OperationCanceledException) { StatusText.Text = "已取消"; }
        catch (Exception ex) { StatusText.Text = "评审失败：" + AiErrorPresenter.Friendly(ex.Message); }
        finally
        {
            StartBtn.IsEnabled = true;
            CancelBtn.IsEnabled = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(ReportBox.Text)) Clipboard.SetText(ReportBox.Text);
    }
}
