/*
 * Lets the user paste or import a reference list, one citation per line, and checks the non-blank
 * lines with CitationVerifyService.VerifyBatchAsync. Each result is drawn as a card as soon as it
 * arrives. When a batch finishes without cancellation, the results are stored in _allResults,
 * which the filter combo and the report export then read. A single CancellationTokenSource is
 * shared by the verify and stop buttons. ClearResults runs before every batch, so filtering and
 * exporting only see the last fully completed run.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AcademicPaperAssistant.Services;
using Microsoft.Win32;

namespace AcademicPaperAssistant;

public partial class CitationVerifyPage : UserControl
{
    /// <summary>
    /// One source per verification run. VerifyButton_Click cancels and disposes the previous one,
    /// and StopVerify_Click cancels the current one. The finally block compares tokens so that only
    /// the newest run resets the loading state.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Filled only after a batch completes without cancellation. ClearResults empties it at the
    /// start of each run, so filter and export do nothing for a run that is still in progress or
    /// was stopped.
    /// </summary>
    private List<VerifyResult> _allResults = new();

    public CitationVerifyPage()
    {
        InitializeComponent();
        // Subscribed in code so the hint tracks every edit, including text set by LoadFile_Click
        // and ClearInput_Click.
        InputBox.TextChanged += InputBox_TextChanged;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
        => WindowManager.GoBack(this);
    // ===== 输入区 =====

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Splits on '\n' only, so a "\r\n" file leaves a trailing '\r' on each piece. Because '\r'
        // counts as whitespace, "a\r\n\r\nb" yields "a\r", "\r" and "b", and the count is 2. This
        // is the same rule VerifyButton_Click uses, so the hint matches the number of lines sent.
        var lines = InputBox.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                                 .Count(l => !string.IsNullOrWhiteSpace(l));
        LineCountHint.Text = $"当前 {lines} 行";
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "导入参考文献文件",
            Filter = "文本文件(*.txt)|*.txt|所有文件(*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
        {
            // Replaces the whole input with the file decoded as UTF-8. Setting Text raises
            // TextChanged, so the line count refreshes.
            InputBox.Text = File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8);
            StatusText.Text = $"已导入：{dlg.FileName}";
        }
    }

    private void ClearInput_Click(object sender, RoutedEventArgs e)
        => InputBox.Text = string.Empty;

    private void StopVerify_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token. The loading state is reset by the finally block in
        // VerifyButton_Click, and the status may later be overwritten with the cancelled message
        // if the service throws OperationCanceledException.
        _cts?.Cancel();
        StatusText.Text = "已停止验证";
    }

    // ===== 验证主流程 =====

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        var text = InputBox.Text;
        // Lines are passed on as they are, with any '\r' or surrounding spaces. The index the
        // service reports back refers to positions in this list.
        var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                        .Where(l => !string.IsNullOrWhiteSpace(l))
                        .ToList();

        if (lines.Count == 0)
        {
            MessageBox.Show("请先在左侧输入参考文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // The access check runs after the empty-input check, so an empty box only shows the
        // prompt.
        if (!AccessControlHelper.Check(FeatureKey.CitationVerify)) return;

        // Any earlier run is cancelled and its source disposed before being replaced. That run's
        // finally then sees a different token and leaves the loading state alone.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // Sets ProgressBar.Maximum to lines.Count, so the Done value reported by the service maps
        // directly onto the bar.
        SetLoadingState(true, lines.Count);
        ClearResults();

        // Progress<T> created here posts its handler through the UI context captured at
        // construction. Dispatcher.Invoke additionally ensures the controls are touched on the UI
        // thread.
        var progress = new Progress<(int Done, int Total, string Msg)>(p =>
        {
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = p.Done;
                ProgressText.Text = p.Msg;
                StatusText.Text = p.Msg;
            });
        });

        try
        {
            // Results are kept in slots by input position, so lines that finish out of order still
            // display in input order. Slots for lines not yet reported stay null.
            var staticResults = new VerifyResult[lines.Count];
            await CitationVerifyService.VerifyBatchAsync(lines, progress, (result, idx) =>
            {
                Dispatcher.Invoke(() =>
                {
                    // Each callback rebuilds the whole panel from every filled slot. For 10 lines
                    // that is 1+2+…+10 = 55 card builds over the run. The filter combo is not
                    // applied during this phase.
                    staticResults[idx] = result;
                    ResultsPanel.Children.Clear();
                    EmptyState.Visibility = Visibility.Collapsed;
                    int count = 0;
                    for (int j = 0; j < staticResults.Length; j++)
                    {
                        if (staticResults[j] != null)
                        {
                            ResultsPanel.Children.Add(CreateResultCard(staticResults[j]));
                            count++;
                        }
                    }
                    // Only results that have arrived are counted, so the badges grow as the batch
                    // proceeds.
                    UpdateBadges(staticResults.Cast<VerifyResult>().Where(r =>r!=null).ToList());
                    ResultCountText.Text = $"已检测 {count}/{lines.Count} 条";
                });
            }, ct);

            // A cancelled run that did not throw stops here. Its partial cards stay visible while
            // _allResults stays empty. The finally block still runs.
            if (ct.IsCancellationRequested) return;

            // The final list is in input order and skips any line the service never reported.
            _allResults = staticResults.Cast<VerifyResult>().Where(r =>r!=null).ToList();
            // The current filter now applies, and the final view replaces the unfiltered
            // progressive one. ResultCountText keeps the last "n/m" value from the callback.
            var filtered = ApplyFilter(_allResults);

            ResultsPanel.Children.Clear();
            EmptyState.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var r in filtered)
                ResultsPanel.Children.Add(CreateResultCard(r));

            int verified = _allResults.Count(r => r.Status == VerifyStatus.Verified);
            // Suspicious and Mismatch form one bucket here, just as in filter index 2,
            // UpdateBadges and the export summary.
            int suspicious = _allResults.Count(r => r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch);
            int notFound = _allResults.Count(r => r.Status == VerifyStatus.NotFound);
            int parseFailed = _allResults.Count(r => r.Status == VerifyStatus.ParseFailed);

            StatusText.Text = $"验证完成：{_allResults.Count} 条 | ✅ {verified} 已验证 | ⚠️ {suspicious} 疑似篡改 | ❌ {notFound} 疑似编造 | 🔶 {parseFailed} 解析失败";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "验证已取消";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"验证失败：{ex.Message}";
        }
        finally
        {
            // Only the run whose source is still current resets the buttons and progress bar. A
            // superseded run leaves the newer run's loading state intact.
            if (_cts?.Token == ct)
                SetLoadingState(false, 0);
        }
    }

    // ===== 结果渲染 =====

    private void RenderResults(List<VerifyResult> results)
    {
        // Used for filter changes. The count text shows the size of the filtered list, not the
        // total.
        ResultsPanel.Children.Clear();
        ResultCountText.Text = $"共 {results.Count} 条结果";

        if (results.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;

        foreach (var vr in results)
            ResultsPanel.Children.Add(CreateResultCard(vr));
    }

    private UIElement CreateResultCard(VerifyResult vr)
    {
        // The border and badge colour come from the result's own hex string. The card background
        // is chosen here by status, with a neutral grey for any other status.
        var statusColor = HexToColor(vr.StatusColor);
        Color bgColor = vr.Status switch
        {
            VerifyStatus.Verified => HexToColor("#F0FDF4"),
            VerifyStatus.Suspicious or VerifyStatus.Mismatch => HexToColor("#FFFBEB"),
            VerifyStatus.NotFound => HexToColor("#FEF2F2"),
            VerifyStatus.ParseFailed => HexToColor("#FFF7ED"),
            _ => HexToColor("#F9FAFB")
        };

        var card = new Border
        {
            Margin = new Thickness(14, 5, 14, 5),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(bgColor),
            BorderBrush = new SolidColorBrush(statusColor) { Opacity = 0.4 },
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(208, 216, 232),
                Direction = 270, ShadowDepth = 1, BlurRadius = 6, Opacity = 0.10
            }
        };

        var inner = new StackPanel { Margin = new Thickness(16, 12, 16, 12) };

        // 顶部：状态角标 + 相似度 + 数据库来源
        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 7) };

        var badge = new Border
        {
            Background = new SolidColorBrush(statusColor),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 3, 8, 3),
            Margin = new Thickness(0, 0, 10, 0)
        };
        badge.Child = new TextBlock
        {
            Text = vr.StatusLabel,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White
        };
        topRow.Children.Add(badge);

        // 相似度标签
        if (vr.TitleSimilarity > 0)
        {
            // Shown only when similarity is above zero. P0 multiplies by 100 and rounds to a whole
            // percent, so 0.857 appears as 86 percent.
            var simBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(0, 0, 6, 0)
            };
            simBadge.Child = new TextBlock
            {
                Text = $"标题相似度 {vr.TitleSimilarity:P0}",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            };
            topRow.Children.Add(simBadge);
        }

        // 数据库来源标签（显示查了几个库）
        if (vr.SearchedSourceCount > 0)
        {
            var srcBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 3, 7, 3)
            };
            srcBadge.Child = new TextBlock
            {
                Text = $"已查 {vr.SearchedSourceCount} 个数据库",
                FontSize = 10,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128))
            };
            // Hovering lists the name of each searched source, separated by " · ".
            srcBadge.ToolTip = string.Join(" · ", vr.SearchedSources);
            topRow.Children.Add(srcBadge);
        }

        inner.Children.Add(topRow);
        // The monospaced family is listed first, with the second family as a fallback for glyphs
        // it lacks.
        inner.Children.Add(MakeSelectable("原文：" + vr.Input.Raw, 12,
            Color.FromRgb(55, 65, 81),
            margin: new Thickness(0, 0, 0, 6),
            fontFamily: "Consolas, Microsoft YaHei UI",
            wrapping: TextWrapping.Wrap));

        // 解析出的关键信息标签行
        var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        if (!string.IsNullOrEmpty(vr.Input.Title))
            infoRow.Children.Add(MakeTag("标题", vr.Input.Title[..Math.Min(60, vr.Input.Title.Length)] + (vr.Input.Title.Length > 60 ? "…" : ""), "#EFF6FF", "#1D4ED8"));
        if (!string.IsNullOrEmpty(vr.Input.Year))
            infoRow.Children.Add(MakeTag("年份", vr.Input.Year, "#F0FDF4", "#15803D"));
        if (!string.IsNullOrEmpty(vr.Input.Doi))
            infoRow.Children.Add(MakeTag("DOI", vr.Input.Doi, "#F5F3FF", "#7C3AED"));
        // The tag row is added only when at least one of title, year or DOI was parsed.
        if (infoRow.Children.Count > 0)
            inner.Children.Add(infoRow);

        // 匹配记录（数据库返回的真实数据）
        if (vr.MatchedRecord != null)
        {
            // Details of the record the service matched, shown in their own inset box below the
            // parsed tags.
            var recTitle = vr.MatchedRecord.Title;
            var recBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };

            var recPanel = new StackPanel();

            // 头部：来源标记
            recPanel.Children.Add(new TextBlock
            {
                Text = $"🔗 数据库记录（来源：{vr.MatchedRecord.Source}）",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            // 数据库标题（可选中复制）
            recPanel.Children.Add(MakeSelectable(recTitle, 12,
                Color.FromRgb(30, 58, 138),
                margin: new Thickness(0, 0, 0, 2)));

            // Builds one metadata line from the first three authors joined by "; ", then the year
            // in parentheses, then the journal after a dot. Authors A, B, C, D with year Y give
            // "A; B; C  (Y)".
            var metaLine = new System.Text.StringBuilder();
            if (vr.MatchedRecord.Authors.Count > 0)
                metaLine.Append(string.Join("; ", vr.MatchedRecord.Authors.Take(3)));
            if (!string.IsNullOrEmpty(vr.MatchedRecord.Year))
                metaLine.Append($"  ({vr.MatchedRecord.Year})");
            if (!string.IsNullOrEmpty(vr.MatchedRecord.Journal))
                metaLine.Append($"  ·  {vr.MatchedRecord.Journal}");
            if (metaLine.Length > 0)
                recPanel.Children.Add(MakeSelectable(metaLine.ToString(), 11,
                    Color.FromRgb(107, 114, 128)));

            if (!string.IsNullOrEmpty(vr.MatchedRecord.Doi))
                recPanel.Children.Add(MakeSelectable("DOI: " + vr.MatchedRecord.Doi, 11,
                    Color.FromRgb(99, 102, 241)));

            recBorder.Child = recPanel;
            inner.Children.Add(recBorder);
        }

        // 不一致字段
        if (vr.Mismatches.Count > 0)
        {
            var mismatchBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 251, 235)),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 5, 0, 0)
            };
            var mp = new StackPanel();
            mp.Children.Add(new TextBlock
            {
                Text = "⚠ 字段不一致：",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
                Margin = new Thickness(0, 0, 0, 3)
            });
            // Each mismatch string is shown unchanged as a wrapped bullet line.
            foreach (var m in vr.Mismatches)
                mp.Children.Add(new TextBlock
                {
                    Text = $"  • {m}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9)),
                    TextWrapping = TextWrapping.Wrap
                });

            mismatchBorder.Child = mp;
            inner.Children.Add(mismatchBorder);
        }

        // 未找到/解析失败 说明
        if (!string.IsNullOrEmpty(vr.NotFoundReason))
        {
            // ParseFailed gets the orange scheme and the 🔶 icon. Any other status that carries a
            // reason gets red with 💡.
            var (reasonBg, reasonFg, reasonIcon) = vr.Status == VerifyStatus.ParseFailed
                ? (Color.FromRgb(255, 247, 237), Color.FromRgb(154, 52, 18), "🔶")
                : (Color.FromRgb(254, 242, 242), Color.FromRgb(185, 28, 28), "💡");

            var reasonBorder = new Border
            {
                Background = new SolidColorBrush(reasonBg),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 5, 0, 0)
            };
            var rp = new StackPanel();
            rp.Children.Add(new TextBlock
            {
                Text = $"{reasonIcon} 说明",
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(reasonFg),
                Margin = new Thickness(0, 0, 0, 3)
            });
            rp.Children.Add(MakeSelectable(vr.NotFoundReason, 11, reasonFg));
            reasonBorder.Child = rp;
            inner.Children.Add(reasonBorder);
        }

        card.Child = inner;
        return card;
    }

    private static Border MakeTag(string label, string val, string bg, string fg)
    {
        // A small rounded chip. Both colours are hex strings parsed by HexToColor, and the label
        // is drawn at 70% opacity before the value at full strength.
        var b = new Border
        {
            Background = new SolidColorBrush(HexToColor(bg)),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 0, 6, 0)
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(new TextBlock { Text = label + "：", FontSize = 10, Foreground = new SolidColorBrush(HexToColor(fg)), Opacity = 0.7 });
        sp.Children.Add(new TextBlock { Text = val, FontSize = 10, Foreground = new SolidColorBrush(HexToColor(fg)) });
        b.Child = sp;
        return b;
    }

    // ===== 过滤 =====

    private void FilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing until a completed run has filled _allResults, so changing the filter
        // mid-run does not disturb the progressive view.
        if (_allResults.Count == 0) return;
        var filtered = ApplyFilter(_allResults);
        RenderResults(filtered);
    }

    private List<VerifyResult> ApplyFilter(List<VerifyResult> src)
    {
        // The null-conditional covers the case where the combo does not exist yet. Index 0, any
        // unlisted index, or null return the source list itself rather than a copy.
        return FilterCombo?.SelectedIndex switch
        {
            1 => src.Where(r => r.Status == VerifyStatus.Verified).ToList(),
            2 => src.Where(r => r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch).ToList(),
            3 => src.Where(r => r.Status == VerifyStatus.NotFound).ToList(),
            4 => src.Where(r => r.Status == VerifyStatus.ParseFailed).ToList(),
            _ => src
        };
    }

    // ===== 导出 =====

    private void ExportReport_Click(object sender, RoutedEventArgs e)
    {
        // The export always covers every result of the last completed run, whatever the current
        // filter.
        if (_allResults.Count == 0)
        {
            MessageBox.Show("暂无验证结果可导出", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var dlg = new SaveFileDialog
        {
            Title = "导出验真报告",
            Filter = "文本报告(*.txt)|*.txt|Markdown(*.md)|*.md",
            FileName = $"引用验真报告_{DateTime.Now:yyyyMMdd_HHmm}"
        };
        if (dlg.ShowDialog() != true) return;

        // The same text is written whether .txt or .md is chosen. Headings use Markdown "#"
        // markers so both read sensibly.
        var sb = new StringBuilder();
        sb.AppendLine("# 引用真实性验证报告");
        sb.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"验证总数：{_allResults.Count}");
        sb.AppendLine($"  ✅ 已验证：{_allResults.Count(r => r.Status == VerifyStatus.Verified)}");
        sb.AppendLine($"  ⚠️ 疑似篡改：{_allResults.Count(r => r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch)}");
        sb.AppendLine($"  ❌ 疑似编造：{_allResults.Count(r => r.Status == VerifyStatus.NotFound)}");
        sb.AppendLine($"  🔶 解析失败：{_allResults.Count(r => r.Status == VerifyStatus.ParseFailed)}");
        sb.AppendLine();
        sb.AppendLine(new string('─', 60));

        for (int i = 0; i < _allResults.Count; i++)
        {
            var r = _allResults[i];
            sb.AppendLine();
            // Similarity is printed even when it is zero, unlike the card, which hides it in that
            // case.
            sb.AppendLine($"## [{i + 1}] {r.StatusLabel}  (相似度 {r.TitleSimilarity:P0})");
            sb.AppendLine($"原文：{r.Input.Raw}");
            sb.AppendLine($"解析标题：{r.Input.Title}");
            if (!string.IsNullOrEmpty(r.Input.Year)) sb.AppendLine($"解析年份：{r.Input.Year}");
            if (!string.IsNullOrEmpty(r.Input.Doi)) sb.AppendLine($"解析 DOI：{r.Input.Doi}");
            if (r.MatchedRecord != null)
            {
                sb.AppendLine($"数据库标题：{r.MatchedRecord.Title}");
                // Empty record fields are printed as blanks after their labels.
                sb.AppendLine($"数据库来源：{r.MatchedRecord.Source}  年份:{r.MatchedRecord.Year}  DOI:{r.MatchedRecord.Doi}");
            }
            if (r.Mismatches.Count > 0)
            {
                sb.AppendLine($"不一致字段：");
                foreach (var m in r.Mismatches) sb.AppendLine($"  • {m}");
            }
            sb.AppendLine(new string('─', 60));
        }

        try
        {
            // Only I/O, permission and security errors are caught. They are reported in the status
            // bar and a warning box, and the early return keeps the success message from showing.
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
        {
            StatusText.Text = "导出失败：" + ex.Message;
            MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        StatusText.Text = $"报告已导出：{dlg.FileName}";
    }

    // ===== UI 状态辅助 =====

    private void SetLoadingState(bool loading, int total)
    {
        // Resets ProgressBar.Value on both transitions. total is used only when loading, to set
        // Maximum.
        VerifyButton.IsEnabled = !loading;
        VerifyBtnText.Text = loading ? "验证中…" : "开始批量验证";
        VerifyBtnIcon.Text = loading ? "⏳" : "🔍";
        ProgressBadge.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        StopButton.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar.Value = 0;
        if (loading) ProgressBar.Maximum = total;
    }

    private void ClearResults()
    {
        // ParseFailed has no badge, so three counters are reset here and in UpdateBadges.
        _allResults.Clear();
        ResultsPanel.Children.Clear();
        EmptyState.Visibility = Visibility.Visible;
        ResultCountText.Text = "共 0 条结果";
        BadgeVerified.Text = "0";
        BadgeSuspicious.Text = "0";
        BadgeNotFound.Text = "0";
    }

    private void UpdateBadges(List<VerifyResult> results)
    {
        // Counts are recomputed from the given list on every call, never accumulated.
        BadgeVerified.Text = results.Count(r => r.Status == VerifyStatus.Verified).ToString();
        BadgeSuspicious.Text = results.Count(r => r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch).ToString();
        BadgeNotFound.Text = results.Count(r => r.Status == VerifyStatus.NotFound).ToString();
    }

    private static Color HexToColor(string hex)
    {
        // Reads the first six hex digits after an optional '#' as red, green and blue. "#F0FDF4"
        // becomes bytes 0xF0, 0xFD and 0xF4. Fewer than six digits makes the slicing throw.
        hex = hex.TrimStart('#');
        return Color.FromRgb(
            Convert.ToByte(hex[..2], 16),
            Convert.ToByte(hex.Substring(2, 2), 16),
            Convert.ToByte(hex.Substring(4, 2), 16));
    }

    /// <summary>
    /// 创建只读 TextBox，使文本可被用户选中复制
    /// </summary>
    private static TextBox MakeSelectable(
        string text,
        double fontSize,
        Color? fg = null,
        FontWeight? weight = null,
        Thickness? margin = null,
        string? fontFamily = null,
        TextWrapping wrapping = TextWrapping.Wrap)
    {
        // MaxHeight 200 with an automatic scrollbar keeps long text scrolling inside the card. The
        // arrow cursor avoids the text I-beam while still allowing selection.
        var tb = new TextBox
        {
            Text = text,
            FontSize = fontSize,
            IsReadOnly = true,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            TextWrapping = wrapping,
            Cursor = Cursors.Arrow,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = 200
        };
        // Parameters left null keep the TextBox defaults, or the values it inherits from its
        // parent.
        if (fg.HasValue) tb.Foreground = new SolidColorBrush(fg.Value);
        if (weight.HasValue) tb.FontWeight = weight.Value;
        if (margin.HasValue) tb.Margin = margin.Value;
        if (fontFamily != null) tb.FontFamily = new FontFamily(fontFamily);
        return tb;
    }
}
