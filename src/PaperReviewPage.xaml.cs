/*
 * Lets the user pick a thesis file, parses it into paragraphs, and sends them with the chosen
 * stage, options and reviewer name for whole-paper review. It then lists the results and can
 * export them as Word comments. StartReview_Click fills _paragraphs and _results, and
 * ExportWord_Click relies on both, so export is enabled only after a successful .docx review that
 * found issues. _cts is shared by the start handler, the cancel button and the Unloaded handler.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using Microsoft.Win32;

namespace AcademicPaperAssistant;

/// <summary>
/// 毕业论文评审 — 解析论文（PaperParser），按稿件阶段与检查项整篇评审（WholePaperReviewService），
/// 列出各段意见，并可把意见作为批注导出到 Word 副本。
/// </summary>
public partial class PaperReviewPage : UserControl
{
    private string _filePath = "";
    private List<ParagraphInfo> _paragraphs = new();
    private List<ReviewResult> _results = new();
    private CancellationTokenSource? _cts;

    public PaperReviewPage()
    {
        InitializeComponent();
        // Leaving the page cancels a review that is still running, so it stops requesting AI work
        // after navigation.
        Unloaded += (_, _) => _cts?.Cancel();
    }

    private void BackToHome_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

    private void SelectFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "论文 (*.docx;*.pdf;*.doc)|*.docx;*.pdf;*.doc", Title = "选择要评审的论文" };
        if (dlg.ShowDialog() != true) return;
        _filePath = dlg.FileName;
        FileNameText.Text = $"📄 {Path.GetFileName(_filePath)}";
        StartBtn.IsEnabled = true;
        // Export is disabled because _paragraphs and _results still describe the previously
        // reviewed file.
        ExportBtn.IsEnabled = false;
        ResultList.ItemsSource = null;
        OverallText.Text = StatusText.Text = "";
    }

    private async void StartReview_Click(object sender, RoutedEventArgs e)
    {
        // Returns when no file has been chosen or the file has since been deleted; the initial
        // empty path fails File.Exists.
        if (!File.Exists(_filePath)) return;
        if (!AccessControlHelper.Check(FeatureKey.PaperReview)) return;

        // Index 1 selects the revised draft and 2 the final draft; 0, or no selection (-1), falls
        // back to the first draft.
        var stage = StageBox.SelectedIndex switch { 1 => ReviewStage.RevisedDraft, 2 => ReviewStage.FinalDraft, _ => ReviewStage.FirstDraft };
        var options = new ReviewOptions
        {
            CheckFigureTable = OptFigureTable.IsChecked == true,
            CheckFormula = OptFormula.IsChecked == true,
            CheckTerminology = OptTerminology.IsChecked == true,
            CheckTransitions = OptTransitions.IsChecked == true,
            CheckConclusion = OptConclusion.IsChecked == true,
            CheckEnglishAbstract = OptEnglishAbstract.IsChecked == true,
            CheckReferenceTimeliness = OptReferences.IsChecked == true,
            IncludePraise = OptPraise.IsChecked == true,
            IncludeModificationExamples = OptExamples.IsChecked == true
        };
        var teacher = TeacherNameBox.Text.Trim();
        // The path is captured locally, so choosing another file while this review is awaiting
        // does not change which file is parsed, aligned or checked for .docx.
        var path = _filePath;

        _cts = new CancellationTokenSource();
        StartBtn.IsEnabled = false;
        CancelBtn.IsEnabled = true;
        ExportBtn.IsEnabled = false;
        StatusText.Text = "正在解析论文...";
        try
        {
            // Parsing runs on the thread pool so the UI stays responsive during large documents.
            _paragraphs = await Task.Run(() => new PaperParser().ParseDocument(path));
            if (_paragraphs.Count == 0) { StatusText.Text = "未能从文件中读到段落"; return; }
            // Section contexts are fetched only for .docx files; other formats pass null.
            var analyses = path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                ? AlignSections(_paragraphs, await PaperAnalysisService.GetSectionContextsAsync(path))
                : null;

            StatusText.Text = $"共 {_paragraphs.Count} 段，AI 正在评审...";
            var review = await new WholePaperReviewService().ReviewAsync(_paragraphs, analyses!, stage, teacher, options, _cts.Token);
            _results = review.ReviewItems;
            ResultList.ItemsSource = _results;
            OverallText.Text = string.IsNullOrWhiteSpace(review.OverallComment) ? "" : "总评：" + review.OverallComment;
            StatusText.Text = $"评审完成：{_results.Count(r => r.HasIssues)} 条意见，消耗 {review.TotalTokens} tokens";
            // Export needs a .docx, because the comments are written into a Word copy of the
            // source.
            ExportBtn.IsEnabled = path.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) && _results.Any(r => r.HasIssues);
        }
        catch (OperationCanceledException) { StatusText.Text = "已取消"; }
        catch (Exception ex) { StatusText.Text = "评审失败：" + AiErrorPresenter.Friendly(ex.Message); }
        finally
        {
            StartBtn.IsEnabled = true;
            CancelBtn.IsEnabled = false;
            // _cts is disposed and cleared, so the cancel button and Unloaded do nothing once the
            // review has finished.
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// 把章节上下文按文字顺序对到解析出的段落上（解析器跳过空段，章节分析还含表格内段落），
    /// 再把标题段标成 Heading1~3，供全文评审标注章节与标题。
    /// </summary>
    private static List<EnhancedParagraphAnalysis> AlignSections(List<ParagraphInfo> paragraphs, List<EnhancedParagraphAnalysis> analyses)
    {
        // Two-pointer match: j sits just past the last matched analysis, and each paragraph scans
        // forward from j for equal trimmed text. For example, with analyses [A, "", T, B] and
        // paragraphs [A, B], A matches index 0 (j=1) and B skips "" and T to match index 3. The
        // result always has exactly one entry per paragraph.
        var aligned = new List<EnhancedParagraphAnalysis>();
        int j = 0;
        foreach (var p in paragraphs)
        {
            int k = j;
            while (k < analyses.Count && (analyses[k].Text ?? "").Trim() != p.Text.Trim()) k++;
            if (k < analyses.Count) j = k + 1;
            // An unmatched paragraph leaves j unchanged and gets a placeholder that inherits the
            // previous entry's section context, or Body for the first.
            aligned.Add(k < analyses.Count ? analyses[k] : new EnhancedParagraphAnalysis { SectionContext = aligned.LastOrDefault()?.SectionContext ?? PaperSectionContext.Body });
            // Mutates the parsed paragraph in place for heading levels 1 to 3, whether or not its
            // text matched an analysis.
            if (p.HeadingLevel is >= 1 and <= 3) p.ParagraphType = $"Heading{p.HeadingLevel}";
        }
        return aligned;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

    private void ExportWord_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "Word 文档 (*.docx)|*.docx",
            FileName = $"[评审批注]_{Path.GetFileNameWithoutExtension(_filePath)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // A blank reviewer name falls back to the fixed "AI评审" author label for the comments.
            var author = string.IsNullOrWhiteSpace(TeacherNameBox.Text) ? "AI评审" : TeacherNameBox.Text.Trim();
            var count = ReviewCommentExporter.Export(_filePath, dlg.FileName, _paragraphs, _results, author);
            if (MessageBox.Show($"已导出 {count} 条批注：\n{dlg.FileName}\n\n是否打开？", "导出成功",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo { FileName = dlg.FileName, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
