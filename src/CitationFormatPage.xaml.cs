/*
 * Runs a WPF page that loads a .docx, .txt or .md file, reports its citation marks, applies
 * citation-formatting settings, and exports or reverts the result. After a successful load,
 * exactly one of _docAnalysis (Word files) or _plainTextContent (text files) is set, and that
 * choice steers every later step: detection, formatting, the export format and whether undo does
 * anything. Settings flow one way: LoadSettings pushes the persisted values into the controls, and
 * CollectSettings reads the controls back into _settings before previewing, formatting, exporting
 * or saving. Loading must come before formatting, since FormatBtn is only enabled once a document
 * has loaded.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class CitationFormatPage : UserControl
    {
        /// <summary>
        /// Parsed Word document. It is non-null only while a .docx is loaded, and it is cleared
        /// when a text file is loaded.
        /// </summary>
        private WordDocumentAnalysis? _docAnalysis;
        /// <summary>
        /// Result of the latest detection or formatting. It feeds the summary, warnings and change
        /// lists.
        /// </summary>
        private CitationFormatResult? _lastResult;
        private CitationFormatSettings _settings = CitationFormatSettings.Load();
        /// <summary>
        /// Raw text of a loaded .txt/.md file. After formatting it holds the formatted text, which
        /// is what export writes.
        /// </summary>
        private string? _plainTextContent;
        /// <summary>
        /// Gate for Setting_Changed, so that change events raised while the page is still being
        /// built are ignored.
        /// </summary>
        private bool _initialized;

        public CitationFormatPage()
        {
            InitializeComponent();
            LoadSettings();
            // Setting this only after InitializeComponent and LoadSettings matters because XAML
            // defaults such as IsSelected and IsChecked raise Setting_Changed during loading, while
            // controls declared later may still be unassigned, and each value LoadSettings sets
            // would otherwise collect the other controls' XAML defaults over the loaded settings.
            _initialized = true;
        }

        #region Navigation & Import

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        private void ImportBtn_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = "选择文档",
                Filter = "支持的文档 (*.docx;*.txt;*.md)|*.docx;*.txt;*.md|" +
                         "Word 文档 (*.docx)|*.docx|" +
                         "文本文件 (*.txt)|*.txt|" +
                         "Markdown (*.md)|*.md",
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both Cancel
            // (false) and null as no selection.
            if (dlg.ShowDialog() == true)
            {
                LoadDocument(dlg.FileName);
            }
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Advertising Copy only for file drops gives the user an accept cursor for files and a
            // reject cursor for anything else. Marking the event handled stops the default drag
            // handling from overriding this.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;
                // Only the first dropped file with a supported extension is loaded, and the
                // extension match ignores case. Dropping a.pdf and b.DOCX loads b.DOCX and
                // silently ignores the rest.
                var file = files.FirstOrDefault(f =>
                    f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ||
                    f.EndsWith(".md", StringComparison.OrdinalIgnoreCase));

                if (file != null)
                {
                    LoadDocument(file);
                }
                else
                {
                    MessageBox.Show("请选择 .docx / .txt / .md 格式的文件", "提示",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        private void LoadDocument(string path)
        {
            try
            {
                // Lowercasing lets ".DOCX" or ".Md" take the same branches. Every extension other
                // than .docx falls through to the plain-text path.
                var ext = Path.GetExtension(path).ToLowerInvariant();
                StatusText.Text = $"正在加载：{Path.GetFileName(path)}…";

                if (ext == ".docx")
                {
                    _docAnalysis = WordCitationParser.Parse(path);
                    // Clearing the text content makes Format and Export take the Word path from
                    // now on.
                    _plainTextContent = null;

                    FileNameText.Text = Path.GetFileName(path);
                    FileStatsText.Text = $"段落: {_docAnalysis.TotalParagraphs}  |  " +
                                         $"参考文献: {_docAnalysis.RefList.Count} 条  |  " +
                                         $"正文引用标注: {_docAnalysis.InTextMarks.Count} 处  |  " +
                                         $"检测格式: {_docAnalysis.DetectedFormat}";
                    FileStatsText.Visibility = Visibility.Visible;

                    var service = new CitationFormattingService();
                    // Detection here only inspects the parsed document. The settings are not
                    // involved until ApplyFormatting.
                    _lastResult = service.DetectCitations(_docAnalysis);
                    UpdateDetectionUI();
                }
                else
                {
                    // Dropping any earlier Word analysis switches Format, Export and Undo to
                    // plain-text behaviour.
                    _docAnalysis = null;
                    _plainTextContent = File.ReadAllText(path);

                    FileNameText.Text = Path.GetFileName(path);
                    FileStatsText.Text = $"文本长度: {_plainTextContent.Length} 字符";
                    FileStatsText.Visibility = Visibility.Visible;

                    // Count marks in plain text using regex for stats
                    var regex = new System.Text.RegularExpressions.Regex(@"\[\d+[\d,\-]*\]");
                    var matches = regex.Matches(_plainTextContent);
                    _lastResult = new CitationFormatResult { TotalInTextMarks = matches.Count };
                    UpdateDetectionUI();
                }

                FormatBtn.IsEnabled = true;
                StatusText.Text = "文档加载完成，可执行格式化";
            }
            catch (Exception ex)
            {
                // If an exception is thrown, FormatBtn keeps its previous state, and fields that
                // were assigned before the failure stay assigned.
                StatusText.Text = $"加载失败：{ex.Message}";
                MessageBox.Show($"文档加载失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Detection & UI

        private void UpdateDetectionUI()
        {
            // Without a result there is nothing to show, so the panels keep their current
            // contents.
            if (_lastResult == null) return;

            // Summary
            DetectionSummary.Text = _docAnalysis != null
                ? $"检测到 {_lastResult.TotalInTextMarks} 处正文引用标注，{_lastResult.TotalRefEntries} 条参考文献"
                : $"检测到约 {_lastResult.TotalInTextMarks} 处引用标注";

            // Citation list
            var items = new System.Collections.Generic.List<CitationDisplayItem>();
            // Only Word documents produce per-mark entries. For plain text the list stays empty
            // and the summary calls the count approximate.
            if (_docAnalysis != null)
            {
                // The list is capped at 50 marks, and each context is cut to 100 characters plus
                // "...". A 140-character context therefore shows its first 100 characters and
                // "...".
                foreach (var mark in _docAnalysis.InTextMarks.Take(50))
                {
                    items.Add(new CitationDisplayItem
                    {
                        DisplayText = mark.MarkerText,
                        Context = mark.Context.Length > 100 ? mark.Context[..100] + "..." : mark.Context,
                    });
                }
            }
            CitationListBox.ItemsSource = items;

            // Warnings
            if (_lastResult.Warnings.Count > 0)
            {
                WarningsList.ItemsSource = _lastResult.Warnings;
                NoWarnings.Visibility = Visibility.Collapsed;
            }
            else
            {
                WarningsList.ItemsSource = null;
                NoWarnings.Visibility = Visibility.Visible;
            }

            // Changes (will be populated after format)
            ChangesList.ItemsSource = null;
            // Detection resets the change list and hides the action buttons, so results from an
            // earlier format run never appear against a newly loaded or reloaded document.
            NoChanges.Visibility = Visibility.Visible;

            // Action buttons
            ActionButtons.Visibility = Visibility.Collapsed;
        }

        #endregion

        #region Settings

        private void LoadSettings()
        {
            // Reloads the persisted settings, replacing whatever the controls hold.
            _settings = CitationFormatSettings.Load();

            // Each SelectedIndex relies on the combo items being declared in XAML in the order
            // matched here. Any unknown stored value falls back to index 0, the first item.
            MarkerStyleCombo.SelectedIndex = _settings.MarkerStyle == "Inline" ? 1 : 0;
            BracketTypeCombo.SelectedIndex = _settings.BracketType switch
            {
                "Square" => 0,
                "Round" => 1,
                "ChineseAngle" => 2,
                "None" => 3,
                _ => 0
            };
            NumberOrderingCombo.SelectedIndex = _settings.NumberOrdering == "ByAuthor" ? 1 : 0;
            CompressConsecutiveCheck.IsChecked = _settings.CompressConsecutive;
            ConnectorCombo.SelectedIndex = _settings.ConsecutiveConnector switch
            {
                "-" => 0,
                "~" => 1,
                "—" => 2,
                _ => 0
            };
            UnifyMarkersCheck.IsChecked = _settings.UnifyMarkers;

            // The preview is refreshed explicitly because the change events raised by these
            // assignments return early while _initialized is still false.
            UpdatePreview();
        }

        private void CollectSettings()
        {
            // Each value is taken from the selected item's Tag, so the Tag strings must match the
            // strings LoadSettings compares against. When nothing is selected a fixed default is
            // used, and an indeterminate checkbox counts as checked.
            _settings.MarkerStyle = ((ComboBoxItem)MarkerStyleCombo.SelectedItem)?.Tag?.ToString() ?? "Superscript";
            _settings.BracketType = ((ComboBoxItem)BracketTypeCombo.SelectedItem)?.Tag?.ToString() ?? "Square";
            _settings.NumberOrdering = ((ComboBoxItem)NumberOrderingCombo.SelectedItem)?.Tag?.ToString() ?? "ByAppearance";
            _settings.CompressConsecutive = CompressConsecutiveCheck.IsChecked ?? true;
            _settings.ConsecutiveConnector = ((ComboBoxItem)ConnectorCombo.SelectedItem)?.Tag?.ToString() ?? "-";
            _settings.UnifyMarkers = UnifyMarkersCheck.IsChecked ?? true;
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            CollectSettings();
            // Only an explicit save persists the settings. Setting_Changed just updates the
            // in-memory copy and the preview.
            _settings.Save();
            StatusText.Text = "设置已保存";
        }

        private void Setting_Changed(object sender, RoutedEventArgs e)
        {
            if (!_initialized) return;
            CollectSettings();
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            var left = _settings.GetLeftBracket();
            var right = _settings.GetRightBracket();
            var connector = _settings.ConsecutiveConnector;

            // With brackets "[" and "]" and connector "-", the preview reads "[1][2][3] → [1-3]"
            // when compression is on. With compression off, both sides read "[1][2][3]".
            var original = $"{left}1{right}{left}2{right}{left}3{right}";
            var compressed = _settings.CompressConsecutive
                ? $"{left}1{connector}3{right}"
                : $"{left}1{right}{left}2{right}{left}3{right}";

            PreviewExample.Text = $"预览: {original} → {compressed}";
        }

        #endregion

        #region Actions

        private async void FormatBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reading the controls first makes formatting use what is currently on screen, even if
            // it has not been saved.
            CollectSettings();

            try
            {
                FormatBtn.IsEnabled = false;
                StatusText.Text = "正在格式化…";

                var service = new CitationFormattingService();

                if (_docAnalysis != null)
                {
                    _lastResult = service.ApplyFormatting(_docAnalysis, _settings);
                }
                else if (!string.IsNullOrEmpty(_plainTextContent))
                {
                    // The formatted text replaces the loaded content, so formatting again works on
                    // the already-formatted text, and export writes the formatted version.
                    var formatted = service.FormatPlainText(_plainTextContent, _settings);
                    _plainTextContent = formatted;
                    // The mark count reuses the square-bracket pattern, so marks rendered with
                    // other brackets are not counted.
                    var regex = new System.Text.RegularExpressions.Regex(@"\[\d+[\d,\-]*\]");
                    _lastResult = new CitationFormatResult
                    {
                        TotalInTextMarks = regex.Matches(formatted).Count,
                        Changes = { "已格式化纯文本中的引用标注" }
                    };
                }

                ChangesList.ItemsSource = _lastResult?.Changes;
                // When no result exists, the null-conditional comparison yields false and the "no
                // changes" placeholder is shown.
                NoChanges.Visibility = _lastResult?.Changes.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
                ActionButtons.Visibility = Visibility.Visible;
                FormatBtn.IsEnabled = true;
                StatusText.Text = "格式化完成";
            }
            catch (Exception ex)
            {
                StatusText.Text = $"格式化失败：{ex.Message}";
                FormatBtn.IsEnabled = true;
            }
        }

        private async void ExportBtn_Click(object sender, RoutedEventArgs e)
        {
            CollectSettings();

            // Word documents can only be exported as .docx. Text content is offered as .txt or
            // .md, and in both cases the same text is written.
            var ext = _docAnalysis != null ? ".docx" : ".txt";
            var filter = ext == ".docx"
                ? "Word 文档 (*.docx)|*.docx"
                : "文本文件 (*.txt)|*.txt|Markdown (*.md)|*.md";

            var dlg = new SaveFileDialog
            {
                Title = "导出格式化文档",
                Filter = filter,
                FileName = $"formatted_{DateTime.Now:yyyyMMdd_HHmmss}{ext}",
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var service = new CitationFormattingService();

                    if (_docAnalysis != null)
                    {
                        // The Word output is built from the analysis and the settings just
                        // collected, rather than from the earlier _lastResult.
                        await service.GenerateFormattedDocxAsync(_docAnalysis, _settings, dlg.FileName);
                    }
                    else if (!string.IsNullOrEmpty(_plainTextContent))
                    {
                        File.WriteAllText(dlg.FileName, _plainTextContent);
                    }

                    StatusText.Text = $"已导出到：{Path.GetFileName(dlg.FileName)}";

                    var result = MessageBox.Show("导出完成！是否打开文件？", "导出成功",
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        // UseShellExecute hands the path to the shell, so the file opens in the
                        // application registered for its extension.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = dlg.FileName,
                            UseShellExecute = true
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Export errors are only reported in the status line, not in a message box.
                    StatusText.Text = $"导出失败：{ex.Message}";
                }
            }
        }

        private void UndoBtn_Click(object sender, RoutedEventArgs e)
        {
            // Undo only applies to Word documents. For plain text the formatted content stays in
            // memory, and the click has no effect.
            if (_docAnalysis != null)
            {
                // Re-load original
                LoadDocument(_docAnalysis.FilePath);
                StatusText.Text = "已撤销，恢复原始状态";
            }
        }

        #endregion
    }

    /// <summary>
    /// Child item for citation list display.
    /// </summary>
    public class CitationDisplayItem
    {
        /// <summary>
        /// Shown as the citation text in the list, taken from the mark's MarkerText.
        /// </summary>
        public string DisplayText { get; set; } = string.Empty;
        /// <summary>
        /// Surrounding text of the mark, at most 100 characters plus "...".
        /// </summary>
        public string Context { get; set; } = string.Empty;
    }
}
