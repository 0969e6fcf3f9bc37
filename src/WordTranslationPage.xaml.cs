/*
 * WPF page that reads a .docx's paragraphs, translates them one at a time into the language chosen
 * in TargetLangCombo, and saves a translated copy. Open_Click fills _paragraphs and the grid.
 * Translate_Click writes each result into the same ParagraphFormatInfo objects the grid shows.
 * Export_Click passes that list and the source path to the export service. Button states keep the
 * calls in order: translating needs an opened document, and exporting needs at least one
 * translated paragraph.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// Word 文档翻译页：逐段翻译（WordTranslationService.TranslateSingleParagraphAsync），
    /// 译文写回原文档的副本，保留段落与首个 Run 的格式（ExportTranslatedDocumentAsync）。
    /// </summary>
    public partial class WordTranslationPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Null until a document has been read without error; translate and export do nothing while
        /// it is null.
        /// </summary>
        private string? _sourcePath;
        private List<ParagraphFormatInfo> _paragraphs = new();
        /// <summary>
        /// Created at the start of each translation run and disposed and cleared in that run's
        /// finally block, so it is non-null only while a run is going.
        /// </summary>
        private CancellationTokenSource? _cts;

        public WordTranslationPage()
        {
            InitializeComponent();
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            // Stops a running translation before leaving, so the loop ends at its next
            // cancellation check.
            _cts?.Cancel();
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                Title = "选择要翻译的 Word 文档"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // The path and the grid are updated only after the read succeeds, so a failed open
                // leaves the previous document loaded.
                _paragraphs = WordTranslationService.ExtractParagraphsOnly(dialog.FileName);
                _sourcePath = dialog.FileName;
                ParagraphGrid.ItemsSource = _paragraphs;
                TranslateBtn.IsEnabled = _paragraphs.Count > 0;
                // The new list has no translations yet, so export stays off.
                ExportBtn.IsEnabled = false;
                TranslateProgress.Value = 0;
                StatusText.Text = $"{Path.GetFileName(dialog.FileName)}：共 {_paragraphs.Count} 段";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"读取文档失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void Translate_Click(object sender, RoutedEventArgs e)
        {
            if (_sourcePath == null || _paragraphs.Count == 0) return;
            if (!AccessControlHelper.Check(FeatureKey.WordTranslation)) return;

            // The selected item's Content text is passed to the service unchanged as the target
            // language.
            var targetLang = ((ComboBoxItem)TargetLangCombo.SelectedItem).Content.ToString()!;
            _cts = new CancellationTokenSource();
            // Open and Export stay off during the run, so _paragraphs is not replaced or exported
            // part way through the loop.
            TranslateBtn.IsEnabled = OpenBtn.IsEnabled = ExportBtn.IsEnabled = false;
            CancelBtn.IsEnabled = true;
            int failed = 0;
            try
            {
                for (int i = 0; i < _paragraphs.Count; i++)
                {
                    // Cancellation is checked before each paragraph, and the token is also passed
                    // to the service. Either way, the OperationCanceledException is caught below.
                    _cts.Token.ThrowIfCancellationRequested();
                    var para = _paragraphs[i];
                    // Progress counts the paragraph being started, so it reaches 100 as the last
                    // one begins; 4 paragraphs give 25, 50, 75 and 100.
                    TranslateProgress.Value = (i + 1) * 100.0 / _paragraphs.Count;
                    StatusText.Text = $"正在翻译段落 {i + 1}/{_paragraphs.Count}...";
                    // Blank paragraphs still count toward the percentage, but they are never sent
                    // and keep whatever TranslatedText they had.
                    if (string.IsNullOrWhiteSpace(para.Text)) continue;

                    var result = await WordTranslationService.TranslateSingleParagraphAsync(para.Text, targetLang, _cts.Token);
                    // A failed paragraph keeps its previous TranslatedText, which is empty on a
                    // first run. The error shown here is replaced by the next paragraph's progress
                    // text.
                    if (result.Success) para.TranslatedText = result.TranslatedText;
                    else
                    {
                        failed++;
                        StatusText.Text = $"段落 {i + 1} 翻译失败：{result.ErrorMessage}";
                    }
                    // Redraws the grid rows so the newly set TranslatedText appears.
                    ParagraphGrid.Items.Refresh();
                }
                StatusText.Text = failed == 0 ? "翻译完成，可导出译文" : $"翻译完成，{failed} 段失败（导出时保留原文）";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "已取消，已翻译的段落可以导出";
            }
            finally
            {
                _cts.Dispose();
                _cts = null;
                TranslateBtn.IsEnabled = OpenBtn.IsEnabled = true;
                // Export turns on whenever any paragraph has a translation, including after a
                // cancel or after partial failures.
                ExportBtn.IsEnabled = _paragraphs.Any(p => !string.IsNullOrEmpty(p.TranslatedText));
                CancelBtn.IsEnabled = false;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_sourcePath == null) return;
            // Read again at export time, so the file name uses the language selected now, which
            // may differ from the one used for translating.
            var targetLang = ((ComboBoxItem)TargetLangCombo.SelectedItem).Content.ToString();
            var dialog = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"{Path.GetFileNameWithoutExtension(_sourcePath)}_translated_{targetLang}.docx",
                Title = "保存译文"
            };
            if (dialog.ShowDialog() != true) return;
            try
            {
                // Progress<T> created here posts its callback to the UI thread, so the service can
                // report from another thread while these controls are still updated on the UI
                // thread.
                var progress = new Progress<(int percent, string status)>(p =>
                {
                    TranslateProgress.Value = p.percent;
                    StatusText.Text = p.status;
                });
                await WordTranslationService.ExportTranslatedDocumentAsync(_sourcePath, dialog.FileName, _paragraphs, progress);
                StatusText.Text = $"已导出：{dialog.FileName}";
                if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // UseShellExecute opens the file with whatever program the system associates
                    // with .docx.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = dialog.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
