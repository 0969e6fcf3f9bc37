/*
 * Loads a .docx chosen by dialog or drag-and-drop, parses its reference list and in-text citation
 * marks, and runs a two-stage citation review on it. LoadDocument stores the parse result in
 * _docAnalysis. StartAnalysis_Click passes that to CitationContextAnalyzer.AnalyzeExistingAsync,
 * which produces _report. StartMissingAnalysis_Click then has AnalyzeMissingAsync fill
 * missing-citation suggestions into that same _report, and both stages render their results as
 * cards built in code. Both stages and the Stop button share one CancellationTokenSource, and the
 * two flags enforce the order of the stages. Export writes a text summary of _report or copies the
 * loaded document to a new path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class IntelligentCitationPage : UserControl
    {
        /// <summary>
        /// Parse result of the loaded document, null until a file parses successfully; its RefList
        /// and InTextMarks feed the file statistics and the first analysis stage.
        /// </summary>
        private WordDocumentAnalysis? _docAnalysis;
        /// <summary>
        /// Report from the existing-reference stage; the supplementary stage adds its suggestions
        /// into this same object, so it is dropped whenever a new document loads.
        /// </summary>
        private DocumentCitationReport? _report;
        /// <summary>
        /// One source shared by both analysis stages and the Stop button, so starting either stage
        /// cancels whatever run is still in flight.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Set only after the existing-reference stage completes; StartMissingAnalysis_Click
        /// refuses to run without it.
        /// </summary>
        private bool _existingAnalysisDone;
        /// <summary>
        /// Set when the supplementary stage completes; reset together with the first flag on a new
        /// load or a new first-stage run.
        /// </summary>
        private bool _missingAnalysisDone;

        /// <summary>
        /// Which result tab is showing, "Ref" or "Missing"; updated by the tab handlers.
        /// </summary>
        private string _currentTab = "Ref";
        /// <summary>
        /// Chosen from FormatCombo when the first stage starts, passed to the analyzer and written
        /// into the exported report header.
        /// </summary>
        private string _targetFormat = "GB/T 7714";

        public IntelligentCitationPage()
        {
            InitializeComponent();
        }

        // ── 返回按钮 ─────────────────────────────────────────
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            WindowManager.GoBack(this);
        }

        // ── 导入文件 ─────────────────────────────────────────
        private void ImportFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title  = "选择 Word 文档",
                Filter = "Word 文档(*.docx)|*.docx"
            };
            // ShowDialog returns bool?, so a cancelled dialog (false) and a null result both skip
            // loading.
            if (dlg.ShowDialog() == true)
                LoadDocument(dlg.FileName);
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Shows the copy cursor only when the drag carries a file list; any other payload
            // shows no-drop.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            // Marks the event handled so it stops here and does not also reach handlers on parent
            // elements.
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Only the first .docx among the dropped files is loaded, and the extension test
                // ignores case: dropping a.pdf and B.DOCX loads B.DOCX.
                var doc = files.FirstOrDefault(f => f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
                if (doc != null) LoadDocument(doc);
                else MessageBox.Show("请选择 .docx 格式的 Word 文档", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void LoadDocument(string path)
        {
            try
            {
                // Parse runs synchronously on the UI thread, so this text may not be painted until
                // parsing returns.
                StatusText.Text = "正在解析文档：" + Path.GetFileName(path) + "…";
                // If Parse throws, the assignment never happens and the previously loaded analysis
                // and file info stay in place.
                _docAnalysis = WordCitationParser.Parse(path);

                FileNameText.Text  = "📄 " + _docAnalysis.FileName;
                FileStatsText.Text = $"段落数：{_docAnalysis.TotalParagraphs}  " +
                                     $"参考文献：{_docAnalysis.RefList.Count} 条  " +
                                     $"引用标注：{_docAnalysis.InTextMarks.Count} 处  " +
                                     $"检测格式：{_docAnalysis.DetectedFormat}";
                FileInfoArea.Visibility = Visibility.Visible;
                StartBtn.IsEnabled      = true;
                StatusText.Text         = $"文档解析完成：找到 {_docAnalysis.RefList.Count} 条参考文献，" +
                                          $"{_docAnalysis.InTextMarks.Count} 处正文引用标注";

                // Results of any earlier document no longer apply, so the report and both stage
                // flags are reset and the supplementary button waits for a new first stage.
                _report               = null;
                _existingAnalysisDone = false;
                _missingAnalysisDone  = false;
                ClearResults();
                StartBtn.IsEnabled       = true;
                StartMissingBtn.IsEnabled = false;
            }
            catch (Exception ex)
            {
                // The raw exception message is passed through AiErrorPresenter.Friendly for both
                // the status bar and the dialog.
                StatusText.Text = "解析失败：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message);
                MessageBox.Show("文档解析失败：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message),
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── 开始分析（已有引用检查） ─────────────────────────
        private async void StartAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // The first stage needs at least one reference entry; with no document or an empty
            // reference list nothing is started.
            if (_docAnalysis == null || _docAnalysis.RefList.Count == 0)
            {
                MessageBox.Show("请先导入包含参考文献的 Word 文档", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The access check comes before cancelling the old source, so a denied check leaves
            // any running analysis untouched.
            if (!AccessControlHelper.Check(FeatureKey.IntelligentCitation)) return;

            // Cancelling first signals the previous run to stop; the new source gives this run its
            // own token, which the finally block later compares against _cts.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            // Index 1 gives "APA", 2 gives "MLA" and 3 reuses the format detected during parsing;
            // 0, -1 (no selection) or any other index falls back to "GB/T 7714".
            _targetFormat = FormatCombo.SelectedIndex switch
            {
                1 => "APA", 2 => "MLA",
                3 => _docAnalysis.DetectedFormat,   // 与本文统一
                _ => "GB/T 7714"
            };

            SetLoadingState(true);
            ClearResults();
            _existingAnalysisDone  = false;
            _missingAnalysisDone   = false;
            StartMissingBtn.IsEnabled = false;
            ExportWordBtn.IsEnabled   = false;

            // The percentage guards against total 0, which would otherwise divide by zero; 2 of 3
            // done gives 66.67, shown as "67%" through the F0 format.
            var progress = new Progress<(int done, int total, string label)>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    var pct = p.total > 0 ? (double)p.done / p.total * 100 : 0;
                    ProgressBar.Value = pct;
                    ProgressPct.Text  = $"{pct:F0}%";
                    ProgressLabel.Text = p.label;
                    StatusText.Text    = p.label;
                });
            });

            try
            {
                _report = await CitationContextAnalyzer.AnalyzeExistingAsync(_docAnalysis, progress, ct, _targetFormat);
                // A run stopped after the analyzer returned normally still discards its result
                // here instead of overwriting newer UI state.
                if (ct.IsCancellationRequested) return;

                RenderReport(_report);
                UpdateStats(_report);

                // Marks the first stage done, which the supplementary stage requires; Word export
                // stays disabled until the supplementary stage finishes.
                _existingAnalysisDone = true;
                StartBtn.IsEnabled    = false;
                StartMissingBtn.IsEnabled = true;
                ExportReportBtn.IsEnabled = true;
                ExportWordBtn.IsEnabled   = false;

                // FabricatedCount includes UnusedRefCount, so the summary reports entries that are
                // never cited in the body as part of the removal total.
                StatusText.Text = $"分析完成：共 {_report.FixSuggestions.Count} 条参考文献 | " +
                    $"✅{_report.VerifiedCount} 验证 | " +
                    $"❌{_report.FabricatedCount} 建议删除(其中{_report.UnusedRefCount}正文未引用) | " +
                    $"🔄{_report.ReplaceCount} 替换 | " +
                    $"引用密度{_report.CitedParagraphCount}/{_report.TotalParagraphCount}段，" +
                    $"预计可补充{_report.TargetAddCount}条（请点击「分析补充引用」）";
            }
            catch (OperationCanceledException)
            {
                // Reached for Stop or for a newer start; the finally block decides whether this
                // run still owns the loading state.
                StatusText.Text = "分析已停止";
            }
            catch (Exception ex)
            {
                StatusText.Text = "分析失败：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message);
                MessageBox.Show("分析出错：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message),
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // A run that was not replaced by a newer start resets the loading state. A run cancelled by a
                // newer start leaves the progress area to the run that replaced it.
                if (!ct.IsCancellationRequested || (_cts != null && _cts.Token == ct)) SetLoadingState(false);
            }
        }

        // ── 补充引用建议 ─────────────────────────────────────
        private async void StartMissingAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Requires a completed first stage, because the supplementary analysis works on the
            // report that stage produced.
            if (_report == null || !_existingAnalysisDone)
            {
                MessageBox.Show("请先完成已有引用分析", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Same cancel-and-replace pattern as the first stage, so Stop and the finally check
            // work the same way for both.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            StartMissingBtn.IsEnabled = false;
            SetLoadingState(true);

            var progress = new Progress<(int done, int total, string label)>(p =>
            {
                Dispatcher.Invoke(() =>
                {
                    var pct = p.total > 0 ? (double)p.done / p.total * 100 : 0;
                    ProgressBar.Value  = pct;
                    ProgressPct.Text   = $"{pct:F0}%";
                    ProgressLabel.Text = p.label;
                    StatusText.Text    = p.label;
                });
            });

            // A positive integer in the box overrides the report's target count; "abc", "0" or
            // "-5" keep the value set by the first stage.
            if (int.TryParse(TargetCitationCount.Text, out int target) && target > 0)
                _report.TargetAddCount = target;

            try
            {
                // The call returns no value; its suggestions and count are read back from _report
                // after it finishes.
                await CitationContextAnalyzer.AnalyzeMissingAsync(_report, progress, ct);
                if (ct.IsCancellationRequested) return;

                // 渲染缺失引用
                MissingPanel.Children.Clear();
                foreach (var ms in _report.MissingSuggestions)
                    MissingPanel.Children.Add(CreateMissingCard(ms));

                // 更新缺失角标 + 自动切换到缺失引用标签页
                TabMissingCount.Text = _report.MissingCount.ToString();
                // Calls the tab handler directly to switch the view to the new suggestions.
                TabMissing_Click(this, new RoutedEventArgs());

                _missingAnalysisDone      = true;
                StartMissingBtn.IsEnabled = false;
                ExportWordBtn.IsEnabled   = true;
                ExportReportBtn.IsEnabled = true;
                StatusText.Text = $"分析完成：共找到 {_report.MissingCount} 条可补充引用建议，可选择接受并导出 Word 文档";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "分析已停止";
            }
            catch (Exception ex)
            {
                StatusText.Text = "补充引用分析失败：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message);
                MessageBox.Show("分析出错：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message),
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Whether this run succeeded, failed or was stopped, once it owns the state the
                // supplementary button is turned off; it turns back on only after another
                // successful first stage.
                if (!ct.IsCancellationRequested || (_cts != null && _cts.Token == ct))
                {
                    SetLoadingState(false);
                    StartMissingBtn.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Only signals cancellation; the running handler's catch and finally blocks update the UI,
        /// and because _cts is not replaced the finally guard still treats that run as current.
        /// </summary>
        private void StopAnalysis_Click(object sender, RoutedEventArgs e)
        {
            _cts?.Cancel();
            StatusText.Text = "正在停止…";
        }

        // ── 渲染结果 ─────────────────────────────────────────
        private void RenderReport(DocumentCitationReport report)
        {
            // The filter applies only to the reference cards; missing-citation cards are always
            // rebuilt in full below.
            var filtered = ApplyFilter(report.FixSuggestions);

            RefPanel.Children.Clear();
            // The empty state depends on the filtered list, so it appears when a filter matches
            // nothing even though the report has entries.
            EmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var s in filtered)
                RefPanel.Children.Add(CreateSuggestionCard(s));

            // 缺失引用：始终全量渲染（不跟筛选/标签切换走），切走后 Count 也保留
            MissingPanel.Children.Clear();
            foreach (var ms in report.MissingSuggestions)
                MissingPanel.Children.Add(CreateMissingCard(ms));

            // Tab counts use the unfiltered totals, not the number of cards currently shown.
            TabRefCount.Text     = report.FixSuggestions.Count.ToString();
            TabMissingCount.Text = report.MissingCount.ToString();
        }

        private Border CreateSuggestionCard(CitationFixSuggestion s)
        {
            // The action enum name is lower-cased and matched against "verified", "remove" and
            // "replace" for border colour, badge and label; any other value gets grey and shows
            // its own lower-case name as the label.
            var actionStr = s.RecommendedAction.ToString().ToLowerInvariant();
            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0xFF, 0xFF, 0xFF)),
                BorderBrush     = actionStr switch
                {
                    "verified" => new SolidColorBrush(Color.FromRgb(0x34, 0xA8, 0x53)),
                    "remove"   => new SolidColorBrush(Color.FromRgb(0xEA, 0x43, 0x35)),
                    "replace"  => new SolidColorBrush(Color.FromRgb(0xFB, 0xBC, 0x04)),
                    _          => new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD))
                },
                BorderThickness = new Thickness(2),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 12),
                Padding         = new Thickness(16),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color      = Color.FromRgb(0, 0, 0), BlurRadius = 6,
                    ShadowDepth = 1, Opacity = 0.10
                }
            };

            var content = new StackPanel();

            // ── 标题行：操作标签 + 参考文献原文 ──
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            headerRow.Children.Add(MakeBadge(actionStr, ActionLabel(actionStr)));
            // A null RefItem gives an empty header; text longer than 100 characters is cut to its
            // first 100 followed by "...".
            var rawText = s.RefItem?.RawText ?? "";
            headerRow.Children.Add(new TextBlock
            {
                Text         = rawText.Length > 100 ? rawText[..100] + "..." : rawText,
                FontWeight   = FontWeights.SemiBold,
                FontSize     = 14,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(8, 0, 0, 0)
            });
            content.Children.Add(headerRow);

            // ── 处理理由 ──
            if (!string.IsNullOrWhiteSpace(s.ActionReason))
            {
                content.Children.Add(new TextBlock
                {
                    Text         = s.ActionReason,
                    FontSize     = 12,
                    Foreground   = new SolidColorBrush(Color.FromRgb(0x5F, 0x63, 0x68)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin       = new Thickness(0, 0, 0, 8)
                });
            }

            // Suggested text is shown only when present, prefixed with "建议: ".
            if (!string.IsNullOrWhiteSpace(s.SuggestedFormatted))
            {
                content.Children.Add(new TextBlock
                {
                    Text         = "建议: " + s.SuggestedFormatted,
                    FontSize     = 12,
                    Foreground   = new SolidColorBrush(Color.FromRgb(0x1A, 0x73, 0xE8)),
                    TextWrapping = TextWrapping.Wrap
                });
            }

            border.Child = content;
            return border;
        }

        /// <summary>
        /// Builds a flat grey card for one missing-citation suggestion, adding only the parts that
        /// are not blank.
        /// </summary>
        private Border CreateMissingCard(MissingCitationSuggestion ms)
        {
            var border = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0xF8, 0xF9, 0xFA)),
                BorderBrush     = new SolidColorBrush(Color.FromRgb(0xDD, 0xDD, 0xDD)),
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(8),
                Margin          = new Thickness(0, 0, 0, 10),
                Padding         = new Thickness(16)
            };

            var content = new StackPanel();
            if (!string.IsNullOrWhiteSpace(ms.Claim))
                content.Children.Add(new TextBlock {
                    Text = ms.Claim, FontWeight = FontWeights.SemiBold,
                    FontSize = 14, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4)
                });
            if (!string.IsNullOrWhiteSpace(ms.SearchKeywords))
                content.Children.Add(new TextBlock {
                    Text = "检索词: " + ms.SearchKeywords, FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x5F, 0x63, 0x68)),
                    Margin = new Thickness(0, 0, 0, 8)
                });
            if (!string.IsNullOrWhiteSpace(ms.ParagraphText))
            {
                // Paragraph previews are cut at 200 characters, so a 350-character paragraph shows
                // its first 200 followed by "...".
                var preview = ms.ParagraphText.Length > 200
                    ? ms.ParagraphText[..200] + "..." : ms.ParagraphText;
                content.Children.Add(new TextBlock {
                    Text = preview, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x3C, 0x40, 0x43))
                });
            }

            border.Child = content;
            return border;
        }

        // ── 标签页与筛选 ─────────────────────────────────────
        private void TabRef_Click(object sender, RoutedEventArgs e)
        {
            _currentTab = "Ref";
            RefPanel.Visibility = Visibility.Visible;
            if (MissingScrollViewer != null) MissingScrollViewer.Visibility = Visibility.Collapsed;
            // When RefPanel sits directly inside a ScrollViewer, that viewer is shown too, not
            // just the panel.
            if (RefPanel.Parent is ScrollViewer refScroll) refScroll.Visibility = Visibility.Visible;
        }

        private void TabMissing_Click(object sender, RoutedEventArgs e)
        {
            _currentTab = "Missing";
            // Hides the reference ScrollViewer as well as the panel so the missing-citation viewer
            // takes the space.
            if (RefPanel.Parent is ScrollViewer refScroll) refScroll.Visibility = Visibility.Collapsed;
            RefPanel.Visibility = Visibility.Collapsed;
            if (MissingScrollViewer != null) MissingScrollViewer.Visibility = Visibility.Visible;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e)
        {
            // Re-renders the whole report, including rebuilding the missing-citation cards, on
            // every filter change.
            if (_report != null) RenderReport(_report);
        }

        /// <summary>
        /// Index 1 keeps entries whose verify status is Verified, so it can differ from cards
        /// coloured by the recommended action; 2 keeps Remove, 3 keeps Replace, and any other index
        /// returns the input list itself.
        /// </summary>
        private List<CitationFixSuggestion> ApplyFilter(List<CitationFixSuggestion> suggestions)
        {
            if (suggestions == null) return new();
            // Returns the list unfiltered when the combo box has not been created yet.
            if (FilterCombo == null) return suggestions;
            return FilterCombo.SelectedIndex switch
            {
                1 => suggestions.Where(s => s.RefItem?.VerifyResult?.Status == Services.VerifyStatus.Verified).ToList(),
                2 => suggestions.Where(s => s.RecommendedAction == CitationAction.Remove).ToList(),
                3 => suggestions.Where(s => s.RecommendedAction == CitationAction.Replace).ToList(),
                _ => suggestions
            };
        }

        // ── 统计 ─────────────────────────────────────────────
        private void UpdateStats(DocumentCitationReport report)
        {
            // Any exception while setting the counters is swallowed, so a statistics failure never
            // interrupts rendering.
            if (report == null) return;
            try
            {
                if (StatVerified  != null) StatVerified.Text  = report.VerifiedCount.ToString();
                if (StatFabricated != null) StatFabricated.Text = report.FabricatedCount.ToString();
                // The suspicious counter shows the replace count.
                if (StatSuspicious != null) StatSuspicious.Text = report.ReplaceCount.ToString();
                if (StatMissing   != null) StatMissing.Text   = report.MissingCount.ToString();
            }
            catch { }
        }

        // ── 操作状态 ─────────────────────────────────────────
        private void SetLoadingState(bool isLoading)
        {
            // Leaving the loading state always re-enables the start button, whichever stage was
            // running.
            if (ProgressArea != null)  ProgressArea.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            if (ProgressBar  != null)  ProgressBar.Visibility  = isLoading ? Visibility.Visible : Visibility.Collapsed;
            if (StartBtn     != null)  StartBtn.IsEnabled      = !isLoading;
        }

        private void ClearResults()
        {
            // Clears only the card panels and shows the empty state; tab counts and statistics
            // keep their old values.
            RefPanel?.Children?.Clear();
            MissingPanel?.Children?.Clear();
            if (EmptyState != null) EmptyState.Visibility = Visibility.Visible;
        }

        // ── 导出 ─────────────────────────────────────────────
        private void ExportReport_Click(object sender, RoutedEventArgs e)
        {
            // Writes the report as text; Encoding.UTF8 makes StreamWriter start the file with a
            // byte-order mark.
            if (_report == null) return;
            try
            {
                var dlg = new SaveFileDialog {
                    Title    = "导出引用分析报告",
                    Filter   = "文本文件(*.txt)|*.txt",
                    FileName = $"引用分析报告_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                };
                if (dlg.ShowDialog() == true)
                {
                    using var writer = new StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);
                    writer.WriteLine($"=== 引用分析报告 ===");
                    // The timestamp is taken at export time, not when the analysis ran.
                    writer.WriteLine($"分析时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    writer.WriteLine("目标格式: " + _targetFormat);
                    writer.WriteLine($"验证通过: {_report.VerifiedCount}");
                    writer.WriteLine($"建议删除: {_report.FabricatedCount}");
                    writer.WriteLine($"建议替换: {_report.ReplaceCount}");
                    writer.WriteLine();
                    foreach (var s in _report.FixSuggestions)
                    {
                        // The action is written as its enum name in brackets, followed by the raw
                        // reference text, which is blank when RefItem is null.
                        writer.WriteLine($"[{s.RecommendedAction}] {s.RefItem?.RawText}");
                        if (!string.IsNullOrWhiteSpace(s.ActionReason))
                            writer.WriteLine("  原因: " + s.ActionReason);
                        if (!string.IsNullOrWhiteSpace(s.SuggestedFormatted))
                            writer.WriteLine("  建议: " + s.SuggestedFormatted);
                        writer.WriteLine();
                    }
                    MessageBox.Show("报告已导出", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (_report == null || _docAnalysis == null) return;
            try
            {
                var dlg = new SaveFileDialog {
                    Title    = "导出修正后的 Word 文档",
                    Filter   = "Word 文档(*.docx)|*.docx",
                    FileName = $"修正版_{Path.GetFileNameWithoutExtension(_docAnalysis.FileName)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx"
                };
                if (dlg.ShowDialog() == true)
                {
                    // Copies the loaded document byte for byte to the chosen path, replacing any
                    // existing file there.
                    File.Copy(_docAnalysis.FilePath, dlg.FileName, overwrite: true);
                    MessageBox.Show("Word 文档已导出", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ── 辅助方法 ─────────────────────────────────────────
        private static string ActionLabel(string status) => status switch
        {
            "verified"        => "已验证",
            "remove"          => "建议删除",
            "replace"         => "建议替换",
            _                 => status
        };

        /// <summary>
        /// Uses the same status keys as ActionLabel and returns a small rounded badge with a pale
        /// background and darker text; unknown keys get grey.
        /// </summary>
        private static Border MakeBadge(string status, string label)
        {
            var (bg, fg) = status switch
            {
                "verified" => (Color.FromRgb(0xE6, 0xF4, 0xEA), Color.FromRgb(0x1E, 0x8E, 0x3E)),
                "remove"   => (Color.FromRgb(0xFC, 0xE8, 0xE6), Color.FromRgb(0xD9, 0x30, 0x25)),
                "replace"  => (Color.FromRgb(0xFE, 0xF7, 0xE0), Color.FromRgb(0xF9, 0xAB, 0x00)),
                _          => (Color.FromRgb(0xF1, 0xF3, 0xF4), Color.FromRgb(0x5F, 0x63, 0x68))
            };
            return new Border {
                Background      = new SolidColorBrush(bg),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(8, 2, 8, 2),
                Child           = new TextBlock {
                    Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(fg)
                }
            };
        }

        /// <summary>
        /// Wraps the given action in a click handler on a white-text button whose background comes
        /// from HexColor.
        /// </summary>
        private static Button MakeActionBtn(string text, string colorHex, Action action)
        {
            var btn = new Button
            {
                Content    = text,
                Background = new SolidColorBrush(HexColor(colorHex)),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Padding    = new Thickness(12, 4, 12, 4),
                Margin     = new Thickness(4, 0, 0, 0),
                FontSize   = 12
            };
            btn.Click += (_, _) => action();
            return btn;
        }

        private static Color HexColor(string hex)
        {
            try
            {
                // "#1A73E8" becomes "1A73E8", and each pair is read as a base-16 byte; any length
                // other than six, or an invalid digit that makes Convert throw, falls through to
                // the fixed fallback.
                hex = hex.TrimStart('#');
                if (hex.Length == 6)
                    return Color.FromRgb(
                        Convert.ToByte(hex[..2], 16),
                        Convert.ToByte(hex[2..4], 16),
                        Convert.ToByte(hex[4..6], 16));
            }
            catch { }
            // Fallback colour, the same value used for suggestion text in the reference cards.
            return Color.FromRgb(0x1A, 0x73, 0xE8);
        }
    }
}
