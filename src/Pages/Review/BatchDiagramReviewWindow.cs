/*
 * Shows a WPF window with one card per pending draw.io diagram and gathers a confirm-or-skip
 * decision for each. Each card's review button calls MediaPreviewPage.ShowDrawioReview for that
 * entry and stores the returned result in an array indexed like the entry list. The batch is
 * finalized once every entry has a result, when the user clicks the skip-remaining button, or when
 * the window is closed. Finalizing sends one BatchReviewPageResult, with results in entry order,
 * and closes the window after a short delay. The _resultSent flag stops the batch callback from
 * firing more than once across these three paths.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services.Agent.Interaction;
using System.Windows.Input;
using System.Linq;
using System.IO;
using Media = System.Windows.Media;

namespace AcademicPaperAssistant.Pages.Review;

/// <summary>
/// 批量 drawio 图表审核窗口 — 用户可分别查看每张图表并决定接受/跳过。
/// 点击「审核」按钮打开独立的审核窗口进行单张审核。
/// </summary>
public class BatchDiagramReviewWindow : Window
{
    /// <summary>
    /// Receives the whole batch exactly once. FinalizeResults sets _resultSent before calling it,
    /// so later finalize attempts return early.
    /// </summary>
    private readonly Action<BatchReviewPageResult> _onResult;
    private bool _resultSent;

    /// <summary>
    /// _entries, _reviewResults, _cardBorders, _statusIndicators and _reviewButtons are parallel:
    /// index i in each refers to the same diagram. A null in _reviewResults means that entry has
    /// not been reviewed yet.
    /// </summary>
    private readonly List<PendingDiagramEntry> _entries;
    private readonly ReviewPageResult?[] _reviewResults;
    private readonly Border[] _cardBorders;
    private readonly TextBlock[] _statusIndicators;
    private readonly Button[] _reviewButtons;
    private readonly TextBlock _globalStatusLabel;
    private readonly Button _skipRemainingBtn;

    public BatchDiagramReviewWindow(List<PendingDiagramEntry> entries, Action<BatchReviewPageResult> onResult)
    {
        _entries = entries;
        _onResult = onResult;
        _reviewResults = new ReviewPageResult?[entries.Count];
        _cardBorders = new Border[entries.Count];
        _statusIndicators = new TextBlock[entries.Count];
        _reviewButtons = new Button[entries.Count];

        Title = $"批量图表审核 ({entries.Count} 张)";
        Width = 720;
        Height = 620;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // WindowStartupLocation.CenterOwner centers the window on this owner.
        Owner = Application.Current.MainWindow;
        MinWidth = 520;
        MinHeight = 420;

        var dock = new DockPanel();

        // 顶部说明
        var topBorder = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0F4FF")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D0D8F0")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 14, 16, 14),
            Child = new TextBlock
            {
                Text = $"📊 共 {entries.Count} 张图表 — 逐张点击「审核」按钮查看并确认，全部审核完成后自动提交",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A5F")),
                TextWrapping = TextWrapping.Wrap
            }
        };
        DockPanel.SetDock(topBorder, Dock.Top);

        // 面板列表（滚动区域）
        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var panelList = new StackPanel { Margin = new Thickness(12, 8, 12, 8) };

        for (int i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            // A for-loop variable is one variable shared by all iterations. Without this
            // per-iteration copy, every click lambda would see the final value entries.Count and
            // StartReview would index past the arrays.
            int idx = i; // capture for lambda

            // 状态指示器
            var indicator = new TextBlock
            {
                Text = "⏳",
                FontSize = 20,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                ToolTip = "待审核"
            };
            _statusIndicators[idx] = indicator;

            // 标题
            var titleBlock = new TextBlock
            {
                Text = entry.Title,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            var headerRow = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            // The indicator is docked left and added first. The title, added last, fills the
            // remaining width because DockPanel's last child fills by default, so long titles trim
            // with an ellipsis instead of pushing the icon out.
            DockPanel.SetDock(indicator, Dock.Left);
            headerRow.Children.Add(indicator);
            headerRow.Children.Add(titleBlock);

            // 描述
            var descText = entry.Description.Length > 80
                ? entry.Description[..80] + "…"
                : entry.Description;
            var descBlock = new TextBlock
            {
                Text = descText,
                FontSize = 11,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(30, 0, 0, 4)
            };

            // 底部行：文件路径 + 审核按钮
            var pathPanel = new DockPanel { Margin = new Thickness(30, 2, 0, 0) };

            var pathText = new TextBlock
            {
                Text = Path.GetFileName(entry.FilePath),
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF")),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };

            var reviewBtn = new Button
            {
                Content = "🔍 审核",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2563EB")),
                Foreground = Media.Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            reviewBtn.Click += (_, _) => StartReview(idx);
            _reviewButtons[idx] = reviewBtn;

            // The button is docked right and added before the file name, so the file name is the
            // last child and takes the leftover space.
            DockPanel.SetDock(reviewBtn, Dock.Right);
            pathPanel.Children.Add(reviewBtn);
            pathPanel.Children.Add(pathText);

            // 外层边框
            var cardBorder = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFBFC")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E4E7EB")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 6),
                Padding = new Thickness(10, 8, 10, 8),
                Tag = idx
            };

            var cardContent = new StackPanel();
            cardContent.Children.Add(headerRow);
            cardContent.Children.Add(descBlock);
            cardContent.Children.Add(pathPanel);
            cardBorder.Child = cardContent;

            _cardBorders[idx] = cardBorder;
            panelList.Children.Add(cardBorder);
        }

        scrollViewer.Content = panelList;

        // 底部：全局状态 + 跳过按钮
        var bottomBorder = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F9FAFB")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E5E7EB")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };

        var bottomDock = new DockPanel();
        _globalStatusLabel = new TextBlock
        {
            Text = $"⏳ 待审核: {entries.Count} / 已审核: 0",
            FontSize = 12,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280")),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(_globalStatusLabel, Dock.Left);

        _skipRemainingBtn = new Button
        {
            Content = "跳过剩余",
            FontSize = 12,
            Padding = new Thickness(14, 5, 14, 5),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1D5DB")),
            BorderThickness = new Thickness(1)
        };
        _skipRemainingBtn.Click += (_, _) => FinalizeWithRemainingSkipped();
        DockPanel.SetDock(_skipRemainingBtn, Dock.Right);

        bottomDock.Children.Add(_globalStatusLabel);
        bottomDock.Children.Add(_skipRemainingBtn);
        bottomBorder.Child = bottomDock;
        DockPanel.SetDock(bottomBorder, Dock.Bottom);

        // Top and bottom borders are docked before the scroll viewer is added, so the scroll
        // viewer, as last child, fills the space between them and only the card list scrolls.
        dock.Children.Add(topBorder);
        dock.Children.Add(bottomBorder);
        dock.Children.Add(scrollViewer);
        Content = dock;

        // Closing the window by any means before a result is sent counts every unreviewed entry as
        // skipped and still delivers the batch. A close started by FinalizeResults's timer finds
        // _resultSent already true and does nothing here.
        Closed += (_, _) =>
        {
            if (!_resultSent)
                FinalizeWithRemainingSkipped();
        };
    }

    /// <summary>打开独立的审核窗口进行单张审核</summary>
    private void StartReview(int idx)
    {
        // A card that already has a result cannot be reviewed again. After finalizing, no review
        // can start.
        if (_reviewResults[idx] != null) return; // 已审核，不重复打开
        if (_resultSent) return;

        var entry = _entries[idx];
        // If the diagram file is missing, the method returns without recording a result. The entry
        // stays pending and only the skip-remaining or close path will resolve it.
        if (!File.Exists(entry.FilePath)) return;

        // The button is disabled and relabelled before the review opens, so it cannot be clicked
        // again while this review is in progress.
        _reviewButtons[idx].Content = "⏳ 审核中...";
        _reviewButtons[idx].IsEnabled = false;
        _reviewButtons[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF"));

        try
        {
            var drawioXml = File.ReadAllText(entry.FilePath);
            // The review callback writes into this local. The value is read as soon as
            // ShowDrawioReview returns, so a callback that has not run by then leaves it null.
            ReviewPageResult? capturedResult = null;

            MediaPreviewPage.ShowDrawioReview(
                drawioXml,
                result => capturedResult = result,
                entry.Title,
                null,
                entry.FilePath,
                entry.Description);

            // 审核返回后立即读取结果，未返回结果视为跳过
            var result = capturedResult ?? new ReviewPageResult { Confirmed = false };
            _reviewResults[idx] = result;

            if (result.Confirmed)
            {
                _statusIndicators[idx].Text = "✅";
                _statusIndicators[idx].ToolTip = "已确认";
                _cardBorders[idx].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#86EFAC"));
                _cardBorders[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0FDF4"));
                // A non-null OutputPath on a confirmed result gets the "confirmed and exported"
                // label instead of plain "confirmed".
                _reviewButtons[idx].Content = result.OutputPath != null ? "✅ 已确认并导出" : "✅ 已确认";
                _reviewButtons[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));
                _reviewButtons[idx].Foreground = Media.Brushes.White;
            }
            else
            {
                _statusIndicators[idx].Text = "⏭️";
                _statusIndicators[idx].ToolTip = "已跳过";
                _cardBorders[idx].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5"));
                _cardBorders[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF2F2"));
                _reviewButtons[idx].Content = "⏭️ 已跳过";
                _reviewButtons[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
                _reviewButtons[idx].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6B7280"));
            }
        }
        catch (Exception ex)
        {
            // Any exception, such as a failed file read or a failed review call, is recorded as
            // unconfirmed. The entry then counts as reviewed and does not block the automatic
            // submit.
            _reviewResults[idx] = new ReviewPageResult { Confirmed = false };
            _statusIndicators[idx].Text = "⚠️";
            _statusIndicators[idx].ToolTip = $"审核出错: {ex.Message}";
            _reviewButtons[idx].Content = "⚠️ 出错";
            _reviewButtons[idx].IsEnabled = false;
            _reviewButtons[idx].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7"));
            _reviewButtons[idx].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#92400E"));
        }

        // The button is disabled whatever the outcome, so each entry gets at most one review
        // attempt.
        _reviewButtons[idx].IsEnabled = false;

        // 更新状态计数
        var reviewedCount = _reviewResults.Count(r => r != null);
        var confirmedCount = _reviewResults.Count(r => r?.Confirmed == true);
        _globalStatusLabel.Text = $"⏳ 待审核: {_entries.Count - reviewedCount} / 已审核: {reviewedCount} (✅{confirmedCount})";

        // 全部审核完毕 → 自动提交
        if (reviewedCount >= _entries.Count)
            FinalizeResults();
    }

    /// <summary>跳过剩余未审核的图表并提交当前结果</summary>
    private void FinalizeWithRemainingSkipped()
    {
        // Gives each entry still null an unconfirmed result and marks its card as not reviewed.
        // Entries already reviewed keep their results.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (_reviewResults[i] == null)
            {
                _reviewResults[i] = new ReviewPageResult { Confirmed = false };
                _statusIndicators[i].Text = "⏭️";
                _reviewButtons[i].Content = "⏭️ 未审核";
                _reviewButtons[i].IsEnabled = false;
                _reviewButtons[i].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3F4F6"));
                _reviewButtons[i].Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9CA3AF"));
            }
        }
        FinalizeResults();
    }

    /// <summary>汇总所有审核结果，回调发送，关闭窗口</summary>
    private void FinalizeResults()
    {
        // All three finalize paths end here. Setting the flag before any other work ensures a
        // second call, for example from the Closed handler, sends nothing.
        if (_resultSent) return;
        _resultSent = true;

        var results = new List<ReviewPageResult>();
        var confirmedCount = 0;
        for (int i = 0; i < _entries.Count; i++)
        {
            // The null fallback keeps the list the same length and order as _entries, so the
            // receiver can match results to diagrams by index.
            var result = _reviewResults[i] ?? new ReviewPageResult { Confirmed = false };
            results.Add(result);
            if (result.Confirmed) confirmedCount++;
        }

        // 禁用所有按钮
        _skipRemainingBtn.IsEnabled = false;
        foreach (var rb in _reviewButtons)
            rb.IsEnabled = false;

        // The skipped count includes explicitly skipped, errored and never-reviewed entries. For
        // example, 4 entries with 1 confirmed give "确认 1 张, 跳过 3 张".
        var skippedCount = _entries.Count - confirmedCount;
        _globalStatusLabel.Text = confirmedCount > 0
            ? $"✅ 审核完成: 确认 {confirmedCount} 张, 跳过 {skippedCount} 张 — 窗口即将关闭"
            : $"⏭️ 审核完成: 跳过全部 {_entries.Count} 张 — 窗口即将关闭";
        _globalStatusLabel.Foreground = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(confirmedCount > 0 ? "#059669" : "#6B7280"));
        _globalStatusLabel.FontWeight = FontWeights.SemiBold;

        // 先回调发送结果
        _onResult(new BatchReviewPageResult { IndividualResults = results });

        // 短延迟后关闭窗口，让用户看到审核完成状态
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1.5)
        };
        // The timer stops itself on its first tick, so Close runs once, 1.5 seconds after
        // finalizing.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Close();
        };
        timer.Start();
    }
}
