/*
 * Runs a WPF page that rewrites a Word document section by section through the AI services, with a
 * second mode that rewrites pasted text into several variants and merges them. In document mode
 * the steps run in a fixed order. LoadFile records the path. ParseDoc_Click builds
 * _parsedParagraphs, _sections and one SectionWorkItem row per section. StartHumanize_Click or
 * RewriteSection_Click rewrite the selected body rows and map each result back onto paragraph
 * entries through SyncSectionParagraphs. ExportDoc_Click hands that same paragraph list to the
 * exporter. _parsedParagraphs is the shared state that every edit path writes into and export
 * reads, so parsing must finish before rewriting or exporting.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class AiHumanizerPage : UserControl
    {
        /// <summary>
        /// Stays empty until LoadFile runs; ParseDoc_Click checks that it is set and that the file
        /// still exists.
        /// </summary>
        private string _currentFilePath = string.Empty;
        /// <summary>
        /// Bound to SectionList in the constructor, so adding, clearing or changing rows updates
        /// the list on screen.
        /// </summary>
        private readonly ObservableCollection<SectionWorkItem> _sectionItems = new ObservableCollection<SectionWorkItem>();
        private List<HumanizeSection> _sections = new List<HumanizeSection>();
        private bool _inProtectedSection;
        /// <summary>
        /// One token source shared by the batch run and the single-row rewrite; each finally block
        /// disposes it and sets it to null, and the constructor's Unloaded handler and
        /// Page_Unloaded cancel it.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Paragraph list from the last parse; SyncSectionParagraphs and RestoreSection_Click write
        /// TranslatedText into it by ParagraphIndex, and ExportDoc_Click passes the whole list to
        /// the exporter.
        /// </summary>
        private List<ParagraphFormatInfo>? _parsedParagraphs;
        /// <summary>
        /// Re-entry guard: setting SelectAllCheck.IsChecked from code fires SelectAll_Changed
        /// again, and this flag makes that nested call return at once.
        /// </summary>
        private bool _suppressSelectAll;

        // 不可改写的章节（参考文献、致谢等）
        private static readonly string[] ProtectedSectionKeywords =
            { "参考文献", "参考资料", "references", "bibliography", "致谢", "致谢词",
              "acknowledgement", "acknowledgment", "附录", "附件", "appendix" };

        /// <summary>
        /// Flags short headings that name a section which must not be rewritten, matching any
        /// keyword from ProtectedSectionKeywords as a substring, ignoring case.
        /// </summary>
        private static bool IsProtectedSection(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();
            // Text over 15 characters is taken as body text, so a sentence that merely mentions
            // "references" is not flagged; "5. References" (13 characters) still matches.
            if (trimmed.Length > 15) return false;
            foreach (var kw in ProtectedSectionKeywords)
                if (trimmed.Contains(kw, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // 章节编号 / 说明 / 小标题识别
        private static readonly Regex _headingNumberRx = new Regex(
            @"^(\d+(\.\d+)*\.?\s|[一二三四五六七八九十]+[、.．]\s*|第[一二三四五六七八九十\d]+[章节部分])",
            RegexOptions.Compiled);

        /// <summary>
        /// Checks three rules in order and returns true on the first that holds: a numbered heading
        /// prefix, a figure/table/note caption, or a short line ending with a section-type word.
        /// </summary>
        private static bool IsHeadingOrCaption(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();
            
            // 1. 编号匹配（最常见的标题形式）
            if (trimmed.Length <= 50 && _headingNumberRx.IsMatch(trimmed))
                return true;
            
            // 2. 说明性文本（图/表/注）
            if (ParagraphAnalyzer.DetectCaptionKind(trimmed) != ParagraphAnalyzer.CaptionKind.None)
                return true;
            
            // 3. 短文本且无句句号，可能是隐含标题（如"引言"、"小结"）
            if (trimmed.Length <= 25 && !trimmed.EndsWith("。") && !trimmed.EndsWith(".") && !trimmed.EndsWith("；"))
            {
                // 检查特定关键词结尾（表明这不是完整的句子）
                string[] sectionEndMarkers = { "引言", "绪论", "结论", "结语", "摘要", "概述", "总结", "分析", "研究", "综述", "introduction", "conclusion", "abstract", "summary" };
                foreach (var marker in sectionEndMarkers)
                {
                    // "研究现状分析" ends with 分析 and counts as a heading; "Introduction" matches
                    // "introduction" because the comparison ignores case.
                    if (trimmed.EndsWith(marker, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            
            return false;
        }

        public AiHumanizerPage()
        {
            InitializeComponent();
            SectionList.ItemsSource = _sectionItems;
            // Leaving the page cancels any running section rewrite, so its loop stops at the next
            // cancellation check instead of updating a page that is gone.
            Unloaded += (s, e) =>
            {
                if (_cts != null && !_cts.IsCancellationRequested)
                    _cts.Cancel();
            };
        }

        #region File Selection

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            WindowManager.GoBack(this);
        }

        private void DropZone_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops show the copy cursor; any other dragged data is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void DropZone_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                // Takes the first .docx among the dropped files and ignores the rest; with none,
                // the user is warned and nothing changes.
                var docx = Array.Find(files, f => f.EndsWith(".docx", StringComparison.OrdinalIgnoreCase));
                if (docx != null)
                    LoadFile(docx);
                else
                    MessageBox.Show("请选择 .docx 格式的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void DropZone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the drop zone opens the same file dialog as the select button.
            SelectFile_Click(sender, e);
        }

        private void SelectFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx|所有文件 (*.*)|*.*",
                Title = "选择要去AI化的 Word 文档"
            };

            if (dlg.ShowDialog() != true) return;
            LoadFile(dlg.FileName);
        }

        /// <summary>
        /// Records the new path and resets the page to a "file chosen, not parsed" state: parse is
        /// enabled, rewrite and export are disabled, and old rows and scores are cleared.
        /// </summary>
        private void LoadFile(string path)
        {
            _currentFilePath = path;
            var fileName = Path.GetFileName(path);
            FileNameText.Text = $"📄 {fileName}";
            FileInfoArea.Visibility = Visibility.Visible;
            ParseDocBtn.IsEnabled = true;
            StartHumanizeBtn.IsEnabled = false;
            ExportBtn.IsEnabled = false;
            _sectionItems.Clear();
            SectionEmptyHint.Visibility = Visibility.Visible;
            DocScorePanel.Visibility = Visibility.Collapsed;
            ParagraphCountText.Text = "";
            ProgressTitle.Text = "文件已选择，点击「解析文档」开始";
        }

        #endregion

        #region Parse Document

        /// <summary>
        /// Parses the chosen file into paragraphs and sections, scores each body section, and fills
        /// the section list; the parse button stays disabled until this finishes or fails.
        /// </summary>
        private async void ParseDoc_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_currentFilePath) || !File.Exists(_currentFilePath))
            {
                MessageBox.Show("请先选择有效的 Word 文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            ParseDocBtn.IsEnabled = false;
            ProgressTitle.Text = "正在解析文档...";
            SetProgress(0, "");

            try
            {
                // Copies the path to a local so the background task keeps using this file even if
                // LoadFile changes the field while it runs.
                var filePath = _currentFilePath;

                // Paragraph extraction runs off the UI thread; the section extraction below
                // receives this same list, so section paragraphs refer back to it by
                // ParagraphIndex.
                _parsedParagraphs = await Task.Run(() =>
                    AiHumanizerService.ExtractParagraphsOnly(filePath));

                ProgressTitle.Text = "正在提取章节结构...";
                _sections = await SectionHumanizerService.ExtractSectionsAsync(filePath, _parsedParagraphs);

                var bodySectionsForAnalysis = _sections.Where(s => s.IsBodyContent).ToList();
                ProgressTitle.Text = "正在分析文档AI痕迹...";
                SectionHumanizerService.AnalyzeSections(bodySectionsForAnalysis);

                _sectionItems.Clear();
                int idx = 1;
                foreach (var s in _sections)
                {
                    bool isBody = s.IsBodyContent;
                    // Only body sections are analysed here, and the result overwrites AiScore on
                    // the section; protected sections get no analysis and a row score of -1.
                    AiAnalysisResult? analysis = isBody ? AiPatternAnalyzer.Analyze(s.FullText) : null;
                    if (isBody && analysis != null) s.AiScore = analysis.Score;

                    var item = new SectionWorkItem
                    {
                        Index = idx++,
                        Section = s,
                        IsBodyContent = isBody,
                        MetaText = $"{s.Paragraphs.Count}段 · {s.FullText.Length}字",
                        OriginalText = s.FullText,
                        TranslatedText = s.HumanizedFullText,
                        AiScore = isBody ? s.AiScore : -1,
                        StatusText = isBody ? "等待" : "已保护",
                        RowBackground = isBody
                            ? new SolidColorBrush(Color.FromRgb(0xE3, 0xF2, 0xFD))
                            : new SolidColorBrush(Color.FromRgb(0xFF, 0xF3, 0xE0))
                    };
                    if (analysis != null)
                    {
                        // Shows at most four distinct pattern names, heaviest first; a pattern
                        // found with several weights appears only once.
                        item.IssuesText = string.Join("、",
                            analysis.Findings.OrderByDescending(f => f.Weight).Select(f => f.PatternName)
                                .Distinct().Take(4));
                    }
                    _sectionItems.Add(item);
                }

                // Rows are preselected from the threshold slider only after every row exists,
                // since ApplyDefaultSelection walks the full list.
                ApplyDefaultSelection();
                UpdateDocumentScoreSummary(bodySectionsForAnalysis);
                SectionEmptyHint.Visibility = Visibility.Collapsed;
                // Counts only non-blank paragraphs, while each row's MetaText counts all of them,
                // so the two totals can differ.
                var totalParas = _sections.Sum(s => s.Paragraphs.Count(p => !string.IsNullOrWhiteSpace(p.Text)));
                ParagraphCountText.Text = $"共 {_sections.Count} 节 · {totalParas} 段 · 正文 {bodySectionsForAnalysis.Count} 节";
                ProgressTitle.Text = $"解析完成：{_sections.Count} 节，勾选后点击「改写勾选小节」";
                StartHumanizeBtn.IsEnabled = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"解析失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                ProgressTitle.Text = "解析失败";
            }
            finally
            {
                // The parse button is re-enabled on success and on failure; the rewrite button is
                // enabled only when parsing succeeds.
                ParseDocBtn.IsEnabled = true;
            }
        }

        #endregion

        #region AI Humanize

        /// <summary>
        /// Rewrites every selected body row in list order, one section at a time, writing each
        /// result into the row, the section and the paragraph list.
        /// </summary>
        private async void StartHumanize_Click(object sender, RoutedEventArgs e)
        {
            if (_parsedParagraphs == null || _parsedParagraphs.Count == 0)
            {
                MessageBox.Show("请先解析文档", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The list of rows is fixed here, so ticking or unticking boxes during the run does
            // not change which sections are processed.
            var toProcess = _sectionItems.Where(it => it.IsBodyContent && it.IsSelected).ToList();
            if (toProcess.Count == 0)
            {
                MessageBox.Show("请至少勾选一个正文小节", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Stops without a message of its own when the access check refuses the feature.
            if (!AccessControlHelper.Check(FeatureKey.AiHumanizer)) return;

            var intensity = GetSelectedIntensity();
            var style = GetSelectedStyle();

            var confirm = MessageBox.Show(
                $"将对 {toProcess.Count} 个勾选小节进行去AI化。\n" +
                $"改写强度：{(intensity == HumanizeIntensity.Light ? "轻度" : intensity == HumanizeIntensity.Strong ? "深度" : "中度")}\n\n" +
                "确认开始？",
                "确认去AI化", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            // A fresh token per run; the cancel button and page unload both act on it through
            // _cts.
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            StartHumanizeBtn.IsEnabled = false;
            ParseDocBtn.IsEnabled = false;
            CancelBtn.IsEnabled = true;
            ExportBtn.IsEnabled = false;

            try
            {
                // One failed section only marks that row 失败 and the loop goes on; an exception or
                // cancellation ends the whole run.
                for (int i = 0; i < toProcess.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var item = toProcess[i];
                    var sec = item.Section;
                    // Integer division; with 3 sections the bar shows 33, 66 and then 100, and it
                    // is set before the await, so it shows the section now in progress.
                    int percent = (i + 1) * 100 / toProcess.Count;
                    SetProgress(percent, $"{i + 1}/{toProcess.Count}");
                    ProgressTitle.Text = $"正在改写「{Truncate(sec.Heading, 18)}」...";
                    item.StatusText = "改写中";

                    var result = await SectionHumanizerService.HumanizeSectionAsync(sec, intensity, style, ct);
                    if (result.Success)
                    {
                        sec.HumanizedFullText = result.HumanizedText;
                        item.TranslatedText = result.HumanizedText;
                        item.IsExpanded = true;

                        // The section result is split back over its original paragraphs, so the
                        // export keeps the document's paragraph structure.
                        var mapped = SectionHumanizerService.MapSectionToParagraphs(result.HumanizedText, sec.Paragraphs);
                        SyncSectionParagraphs(sec, mapped);

                        var analysis = await Task.Run(() => AiPatternAnalyzer.Analyze(result.HumanizedText));
                        // The before value is the score from parsing or from the row's last
                        // rewrite, so a second run compares with the previous rewrite, not with
                        // the original.
                        int before = item.AiScore;
                        item.AiScore = analysis.Score;
                        item.AfterScoreText = $"改写前 {before} → 改写后 {analysis.Score}";
                        // A drop from 72 to 40 shows "完成 ↓32"; an equal or higher score shows
                        // plain 完成.
                        item.StatusText = before > analysis.Score ? $"完成 ↓{before - analysis.Score}" : "完成";
                    }
                    else item.StatusText = "失败";
                }
                SetProgress(100, $"{toProcess.Count}/{toProcess.Count}");
                ProgressTitle.Text = "去AI化完成！可展开对比或手动编辑后导出";
                ExportBtn.IsEnabled = true;
            }
            catch (OperationCanceledException) 
            { 
                // Rows already finished keep their status; any row still showing 等待 or 改写中 is
                // relabelled, whether or not it was part of this run.
                ProgressTitle.Text = "已取消";
                // 将当前处理项标记为已取消
                foreach (var it in _sectionItems)
                    if (it.StatusText == "等待" || it.StatusText == "改写中") it.StatusText = "已取消";
            }
            catch (Exception ex) { ProgressTitle.Text = "改写出错"; MessageBox.Show($"改写过程出错：{AiErrorPresenter.Friendly(ex.Message)}", "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
            finally
            {
                StartHumanizeBtn.IsEnabled = true; ParseDocBtn.IsEnabled = true; CancelBtn.IsEnabled = false;
                // Setting the field to null lets the single-row rewrite and the unload handlers
                // see that no run is active.
                _cts?.Dispose(); _cts = null;
            }
        }

        /// <summary>
        /// Disables itself straight away so a second click does nothing; the loop stops at its next
        /// check or when the service honours the token.
        /// </summary>
        private void CancelHumanize_Click(object sender, RoutedEventArgs e) { _cts?.Cancel(); CancelBtn.IsEnabled = false; }

        #endregion

        #region Export

        /// <summary>
        /// Writes a new .docx from the original file plus the TranslatedText values in
        /// _parsedParagraphs; it needs only a finished parse, not a finished rewrite.
        /// </summary>
        private async void ExportDoc_Click(object sender, RoutedEventArgs e)
        {
            if (_parsedParagraphs == null)
            {
                MessageBox.Show("请先完成去AI化", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dlg = new SaveFileDialog
            {
                Filter = "Word 文档 (*.docx)|*.docx",
                FileName = $"[去AI化]_{Path.GetFileNameWithoutExtension(_currentFilePath)}_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
                Title = "保存去AI化文档"
            };

            if (dlg.ShowDialog() != true) return;
            var outputPath = dlg.FileName;

            ExportBtn.IsEnabled = false;
            ProgressTitle.Text = "正在导出...";

            try
            {
                // Each progress report updates the bar and switches the title to the finished text
                // once the percent reaches 100.
                var progress = new Progress<(int Percent, string Message)>(p =>
                {
                    // Dispatcher.Invoke puts the control updates on the UI thread whichever thread
                    // raises the report.
                    Dispatcher.Invoke(() =>
                    {
                        SetProgress(p.Percent, p.Message);
                        ProgressTitle.Text = p.Percent >= 100 ? "导出完成！" : "正在导出...";
                    });
                });

                await AiHumanizerService.ExportHumanizedDocumentAsync(
                    _currentFilePath, outputPath, _parsedParagraphs, progress);

                MessageBox.Show(
                    $"Word 文档已导出成功！\n\n文件路径：{outputPath}",
                    "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                var openResult = MessageBox.Show("是否立即打开导出的 Word 文档？",
                    "提示", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (openResult == MessageBoxResult.Yes)
                    Process.Start(new ProcessStartInfo { FileName = outputPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导出失败：{ex.Message}", "错误",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                ProgressTitle.Text = "导出失败";
            }
            finally
            {
                ExportBtn.IsEnabled = true;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Medium is the default whenever neither the light nor the strong option is checked.
        /// </summary>
        private HumanizeIntensity GetSelectedIntensity()
        {
            if (IntensityLight.IsChecked == true) return HumanizeIntensity.Light;
            if (IntensityStrong.IsChecked == true) return HumanizeIntensity.Strong;
            return HumanizeIntensity.Medium;
        }

        private HumanizeStyle GetSelectedStyle()
        {
            return StyleAcademic.IsChecked == true ? HumanizeStyle.Academic : HumanizeStyle.Colloquial;
        }

        private void StyleSwitch_Checked(object sender, RoutedEventArgs e)
        {
            // no-op
        }



        /// <summary>
        /// Pairs the i-th mapped text with the i-th paragraph of the section and stops at the
        /// shorter list; with 3 paragraphs and 2 texts, the third paragraph keeps its previous
        /// TranslatedText.
        /// </summary>
        private void SyncSectionParagraphs(HumanizeSection section, List<string> mappedTexts)
        {
            if (_parsedParagraphs == null) return;
            for (int i = 0; i < section.Paragraphs.Count && i < mappedTexts.Count; i++)
            {
                var paraIdx = section.Paragraphs[i].ParagraphIndex;
                // Indexes outside the parsed list are skipped instead of throwing.
                if (paraIdx >= 0 && paraIdx < _parsedParagraphs.Count)
                    _parsedParagraphs[paraIdx].TranslatedText = mappedTexts[i];
            }
        }
        // ---- 单小节：改写 / 恢复 / 展开 ----

        private async void RewriteSection_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose button Tag is not a row and clicks on protected rows.
            if (sender is not Button btn || btn.Tag is not SectionWorkItem item || !item.IsBodyContent) return;
            btn.IsEnabled = false;
            item.StatusText = "改写中";
            // Replaces the shared token source with one for this row; the finally block disposes
            // it and sets _cts to null.
            _cts = new System.Threading.CancellationTokenSource();
            var ct = _cts.Token;
            try
            {
                var intensity = GetSelectedIntensity();
                var style = GetSelectedStyle();
                int before = item.AiScore;
                var result = await SectionHumanizerService.HumanizeSectionAsync(item.Section, intensity, style, ct);
                if (result.Success)
                {
                    item.Section.HumanizedFullText = result.HumanizedText;
                    item.TranslatedText = result.HumanizedText;
                    item.IsExpanded = true;
                    var mapped = SectionHumanizerService.MapSectionToParagraphs(result.HumanizedText, item.Section.Paragraphs);
                    SyncSectionParagraphs(item.Section, mapped);
                    var analysis = await Task.Run(() => AiPatternAnalyzer.Analyze(result.HumanizedText));
                    item.AiScore = analysis.Score;
                    item.AfterScoreText = $"改写前 {before} → 改写后 {analysis.Score}";
                    item.StatusText = before > analysis.Score ? $"完成 ↓{before - analysis.Score}" : "完成";
                    // Export is enabled as soon as any single row is rewritten, without a batch
                    // run.
                    ExportBtn.IsEnabled = true;
                }
                else
                {
                    item.StatusText = "失败";
                    MessageBox.Show($"改写失败：{AiErrorPresenter.Friendly(result.ErrorMessage)}", "错误");
                }
            }
            catch (Exception ex) { item.StatusText = "失败"; MessageBox.Show($"改写失败：{AiErrorPresenter.Friendly(ex.Message)}", "错误"); }
            finally { btn.IsEnabled = true; _cts?.Dispose(); _cts = null; }
        }
        /// <summary>
        /// Clears the rewritten text from the row, the section and every paragraph entry of the
        /// section, and resets the score comparison.
        /// </summary>
        private void RestoreSection_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.Tag is not SectionWorkItem item) return;
            item.TranslatedText = string.Empty;
            item.Section.HumanizedFullText = string.Empty;
            item.AfterScoreText = string.Empty;
            item.StatusText = "已恢复";
            if (_parsedParagraphs != null)
                foreach (var p in item.Section.Paragraphs)
                    if (p.ParagraphIndex >= 0 && p.ParagraphIndex < _parsedParagraphs.Count)
                        _parsedParagraphs[p.ParagraphIndex].TranslatedText = string.Empty;
        }
        private void ToggleExpand_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is SectionWorkItem item) item.IsExpanded = !item.IsExpanded;
        }

        // 改写后小节文本区失焦 → 同步回段落，可导出
        private void TranslatedBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox tb || tb.Tag is not SectionWorkItem item) return;
            item.Section.HumanizedFullText = item.TranslatedText ?? string.Empty;
            // An emptied box updates only the section text; the paragraph entries keep their last
            // mapped values.
            if (!item.IsBodyContent || string.IsNullOrEmpty(item.TranslatedText)) return;
            var mapped = SectionHumanizerService.MapSectionToParagraphs(item.TranslatedText, item.Section.Paragraphs);
            SyncSectionParagraphs(item.Section, mapped);
            item.StatusText = "已修改";
            ExportBtn.IsEnabled = true;
        }

        // ---- AI阈值默认勾选 ----
        private void ApplyDefaultSelection()
        {
            int threshold = (int)AiThresholdSlider.Value;
            foreach (var it in _sectionItems.ToList())
                it.IsSelected = it.IsBodyContent && it.AiScore >= threshold;
        }

        // ---- 全选 / 全不选 ----
        private void SelectAll_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressSelectAll) return;
            bool chk = SelectAllCheck.IsChecked == true;
            _suppressSelectAll = true;
            try { foreach (var it in _sectionItems.ToList()) if (it.IsBodyContent) it.IsSelected = chk; }
            finally { _suppressSelectAll = false; }
        }
        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            _suppressSelectAll = true;
            // Setting IsChecked here fires SelectAll_Changed, which returns at once because the
            // flag is set.
            try { foreach (var it in _sectionItems.ToList()) it.IsSelected = false; SelectAllCheck.IsChecked = false; }
            finally { _suppressSelectAll = false; }
        }

        /// <summary>
        /// Keeps the first max characters; null or empty input gives an empty string, so headings
        /// shorter than max are unchanged.
        /// </summary>
        private static string Truncate(string s, int max) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max));

        private void SetProgress(int value, string detail)
        {
            HumanizeProgress.Value = value;
            ProgressDetailText.Text = detail;
        }

        /// <summary>
        /// Maps known style ids to display names; other Heading ids give a generic label, and
        /// anything else is cut to 8 characters, so "BodyTextIndent" becomes "BodyText".
        /// </summary>
        private static string FormatStyleName(string styleId)
        {
            return styleId switch
            {
                "Normal" or "normal" or "正文" => "正文",
                "Heading1" or "1" => "标题1",
                "Heading2" or "2" => "标题2",
                "Heading3" or "3" => "标题3",
                "Heading4" or "4" => "标题4",
                "Caption" => "题注",
                "Abstract" => "摘要",
                _ => styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ? "标题" :
                     styleId.Length > 8 ? styleId[..8] : styleId
            };
        }
        #endregion

        #region Document Scoring

        private static readonly System.Windows.Media.SolidColorBrush[] _altColors = new System.Windows.Media.SolidColorBrush[]
        {
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White),
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFA, 0xFB, 0xFC))
        };

        /// <summary>
        /// Fills the document score panel from a fresh analysis of the body sections, and hides the
        /// panel when there is nothing to score.
        /// </summary>
        private void UpdateDocumentScoreSummary(List<HumanizeSection> bodySections)
        {
            if (bodySections == null || bodySections.Count == 0)
            {
                DocScorePanel.Visibility = Visibility.Collapsed;
                return;
            }

            // 只分析有足够文字的章节
            var textSections = bodySections.Where(s => s.FullText.Length >= 10).ToList();
            if (textSections.Count == 0)
            {
                DocScorePanel.Visibility = Visibility.Collapsed;
                return;
            }

            var analyses = textSections.Select(s => AiPatternAnalyzer.Analyze(s.FullText)).ToList();
            // The cast truncates the average; scores of 70, 55 and 62 give 62.33 and show as 62.
            int avgScore = (int)analyses.Average(a => a.Score);
            int totalFindings = analyses.Sum(a => a.TotalMatches);
            int aiPatternCount = analyses.SelectMany(a => a.Findings).Select(f => f.PatternName).Distinct().Count();

            DocScoreBar.Value = avgScore;
            DocScoreText.Text = $"{avgScore}/100";
            DocScoreLevelText.Text = AiPatternAnalyzer.GetScoreLabel(avgScore);
            // The analyzer gives a colour as a string, which is parsed into a brush shared by the
            // label and the bar.
            var levelColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(AiPatternAnalyzer.GetScoreColor(avgScore)));
            DocScoreLevelText.Foreground = levelColor;
            DocScoreBar.Foreground = levelColor;

            // 摘要：整体问题分类
            var mergedFindings = analyses.SelectMany(a => a.Findings)
                .GroupBy(f => f.PatternName)
                .OrderByDescending(g => g.Sum(f => f.Matches.Count * f.Weight))
                .Take(3)
                .Select(g => $"• {g.Key} ({g.Sum(f => f.Matches.Count)}处)")
                .ToList();
            DocScoreMatchText.Text = mergedFindings.Count > 0
                ? string.Join("\n", mergedFindings)
                : "未发现明显问题";

            DocScorePanel.Visibility = Visibility.Visible;
        }

        #endregion

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cancels any running section rewrite when the page is unloaded, alongside the handler
            // set in the constructor.
            _cts?.Cancel();
            _cts?.Dispose();
        }

        #region Tab Switch + AI阈值滑块 + 文本去AI化

        /// <summary>
        /// Token source for text mode only, separate from _cts, so cancelling one mode does not
        /// affect the other.
        /// </summary>
        private System.Threading.CancellationTokenSource? _textCts;
        private readonly ObservableCollection<TextVariantItem> _textVariants = new();

        private void AiThresholdSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while the XAML is still loading, before the label exists, so a
            // null label means return.
            if (AiThresholdValueText == null) return;
            int val = (int)e.NewValue;
            AiThresholdValueText.Text = val.ToString();
            // Three colour bands: 60 and above, 30 to 59, and below 30; a value of 45 gets the
            // middle brush.
            AiThresholdValueText.Foreground = val >= 60
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE7, 0x4C, 0x3C))
                : val >= 30
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE6, 0x7E, 0x22))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x27, 0xAE, 0x60));
        }

        /// <summary>
        /// Analyses the pasted text once, asks for several rewrites at the same time with the same
        /// settings and that analysis, then scores each result.
        /// </summary>
        private async void TextHumanize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var inputText = TextInputBox.Text?.Trim();
            if (string.IsNullOrWhiteSpace(inputText))
            {
                MessageBox.Show("请先输入要去AI化的文本", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!AccessControlHelper.Check(FeatureKey.AiHumanizer)) return;

            _textCts = new System.Threading.CancellationTokenSource();
            var ct = _textCts.Token;
            TextHumanizeBtn.IsEnabled = false;
            TextCancelBtn.IsEnabled = true;
            TextCopyBtn.IsEnabled = false;
            // Old variants and any merged text are cleared before the new run, so results from two
            // runs never mix.
            _textVariants.Clear();
            TextMergeBox.Text = "";
            TextStatusText.Text = "正在生成多版本改写...";

            try
            {
                // 预先分析文本的AI特征
                var analysis = await Task.Run(() => AiPatternAnalyzer.Analyze(inputText));
                TextStatusText.Text = $"分析完成 AI指数:{analysis.Score}，生成变体中...";

                var style = TextStyleAcademic.IsChecked == true ? HumanizeStyle.Academic : HumanizeStyle.Colloquial;
                var intensity = TextIntensityLight.IsChecked == true ? HumanizeIntensity.Light
                              : TextIntensityStrong.IsChecked == true ? HumanizeIntensity.Strong
                              : HumanizeIntensity.Medium;
                int variantCount = (int)TextVariantCount.Value;
                string styleName = style == HumanizeStyle.Academic ? "学术化" : "口语化";
                string intensityName = intensity == HumanizeIntensity.Strong ? "深度" : intensity == HumanizeIntensity.Light ? "轻度" : "中度";

                // The labels list has the same length and order as tasks, so labels[t] names
                // results[t].
                var tasks = new List<Task<HumanizeResult>>();
                var labels = new List<string>();
                for (int i = 0; i < variantCount; i++)
                {
                    tasks.Add(AiHumanizerService.HumanizeSingleParagraphAsync(inputText, intensity, style, ct, analysis));
                    labels.Add($"{styleName}·{intensityName}·变体{i + 1}");
                }

                // All variant requests run together; if any of them throws, including on
                // cancellation, WhenAll throws and no variant is shown.
                var results = await Task.WhenAll(tasks);
                for (int t = 0; t < results.Length; t++)
                {
                    // Variants that report failure without throwing are dropped silently, so fewer
                    // items than requested can appear.
                    if (results[t].Success)
                    {
                        var variantAnalysis = await Task.Run(() => AiPatternAnalyzer.Analyze(results[t].HumanizedText));
                        _textVariants.Add(new TextVariantItem
                        {
                            Label = labels[t],
                            Content = results[t].HumanizedText,
                            AiScore = variantAnalysis.Score
                        });
                    }
                }

                // Assigning the same collection again after every run keeps the list bound to it.
                TextVariantsList.ItemsSource = _textVariants;
                TextStatusText.Text = _textVariants.Count > 0
                    ? $"生成 {_textVariants.Count} 个{styleName}·{intensityName}微调版本，原始AI指数 {analysis.Score}"
                    : "未能生成改写结果";
                TextCopyBtn.IsEnabled = _textVariants.Count > 0;
            }
            catch (OperationCanceledException) { TextStatusText.Text = "已取消"; }
            catch (Exception ex) { TextStatusText.Text = "出错：" + AiErrorPresenter.Friendly(ex.Message); }
            finally
            {
                TextHumanizeBtn.IsEnabled = true;
                TextCancelBtn.IsEnabled = false;
                _textCts?.Dispose();
                _textCts = null;
            }
        }

        private void TextCopyVariant_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string text && !string.IsNullOrWhiteSpace(text))
            {
                System.Windows.Clipboard.SetText(text);
                TextStatusText.Text = "已复制选中版本";
            }
        }

        private void TextVariantCount_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (TextVariantCountLabel != null)
            {
                TextVariantCountLabel.Text = ((int)e.NewValue).ToString();
            }
        }

        /// <summary>
        /// Builds one prompt from the original text and every variant with its label and score,
        /// sends it through the default AI provider, and puts the reply in the merge box.
        /// </summary>
        private async void TextMergeVariants_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_textVariants.Count == 0) return;

            var btn = sender as Button;
            if (btn != null)
            {
                btn.IsEnabled = false;
            }

            try
            {
                TextMergeBox.Text = "AI 正在智能分析各版本，组合最佳表达...";

                // 将只构建 prompt 的同步文本操作保留在 UI 线程
                var inputText = TextInputBox.Text?.Trim() ?? "";
                var mergeInput = new System.Text.StringBuilder();
                mergeInput.AppendLine("原始文本：");
                mergeInput.AppendLine(inputText);
                mergeInput.AppendLine();
                for (int i = 0; i < _textVariants.Count; i++)
                {
                    mergeInput.AppendLine($"版本{i + 1}（{_textVariants[i].Label} AI指数:{_textVariants[i].AiScore}）：");
                    mergeInput.AppendLine(_textVariants[i].Content);
                    mergeInput.AppendLine();
                }
                mergeInput.AppendLine("请分析以上各版本，组合成一篇最优版本。");

                var loader = new AcademicPaperAssistant.Services.Prompt.PromptLoader();
                var request = loader.LoadAndRender("humanize_merge", new Dictionary<string, string>
                {
                    { "mergePrompt", mergeInput.ToString() }
                });
                // Raises the token limit to at least the input's character count, so a long input
                // is not cut short by a small template default.
                request.MaxTokens = Math.Max(request.MaxTokens, inputText.Length);

                // 执行网络请求
                var response = await AcademicPaperAssistant.Services.AI.AiProviderFactory.Default.SendAsync(request);
                
                // 结果更新回 UI 线程
                if (response.Success && !string.IsNullOrEmpty(response.Content))
                {
                    TextMergeBox.Text = response.Content.Trim();
                }
                else
                {
                    TextMergeBox.Text = "智能合并失败，请手动选择版本组合。";
                }
            }
            catch (Exception ex)
            {
                TextMergeBox.Text = "合并出错：" + AiErrorPresenter.Friendly(ex.Message);
            }
            finally
            {
                // The button is found by casting the sender; when the cast fails, the button is
                // simply not disabled or re-enabled.
                if (btn != null)
                {
                    btn.IsEnabled = true;
                }
            }
        }

        private void TextCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        { _textCts?.Cancel(); TextCancelBtn.IsEnabled = false; }

        /// <summary>
        /// Copies the merged text, or the first variant when the merge box is empty; with neither,
        /// nothing is copied.
        /// </summary>
        private void TextCopy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var mergeText = TextMergeBox.Text;
            if (string.IsNullOrWhiteSpace(mergeText))
            {
                // 合并结果为空时复制第一个变体
                mergeText = _textVariants.FirstOrDefault()?.Content ?? "";
            }
            if (!string.IsNullOrWhiteSpace(mergeText))
            {
                System.Windows.Clipboard.SetText(mergeText);
                TextCopyBtn.Content = "✔ 已复制";
                // Changes the button caption for 1.5 seconds; the timer's handler restores the
                // caption and stops the timer, so it runs only once.
                var timer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(1.5)
                };
                timer.Tick += (s, _) =>
                {
                    TextCopyBtn.Content = "📋 复制结果";
                    timer.Stop();
                };
                timer.Start();
            }
        }

        /// <summary>
        /// Clears the input, merged text and status but leaves the variant list as it is.
        /// </summary>
        private void TextClear_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            TextInputBox.Text = "";
            TextMergeBox.Text = "";
            TextStatusText.Text = "";
            TextCopyBtn.IsEnabled = false;
        }

        /// <summary>
        /// Switches between the document panels and the text panels; checks for null because
        /// Checked can fire while the XAML is still loading.
        /// </summary>
        private void ModeTab_Checked(object sender, RoutedEventArgs e)
        {
            if (WordModeContent == null || TextModeResultPanel == null) return;
            if (sender == ModeWord)
            {
                TextModeInputPanel.Visibility = Visibility.Collapsed;
                TextModeResultPanel.Visibility = Visibility.Collapsed;
                WordModeContent.Visibility = Visibility.Visible;
                SectionWorkArea.Visibility = Visibility.Visible;
            }
            else
            {
                WordModeContent.Visibility = Visibility.Collapsed;
                SectionWorkArea.Visibility = Visibility.Collapsed;
                TextModeInputPanel.Visibility = Visibility.Visible;
                TextModeResultPanel.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}
