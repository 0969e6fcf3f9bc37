/*
 * Shows a paragraph-by-paragraph analysis of a document as an editable table beside a heading
 * tree, so the user can change each paragraph's target style before formatting runs. The
 * constructor builds the layout, turns each analysis dictionary into a StructureReviewRow and
 * fills `_rows`, which the grid, the tree and the confirm button all share. Editing a target style
 * recomputes that row's heading flag and rebuilds the tree. Selecting a tree node scrolls the grid
 * to its paragraph. Confirm, cancel and closing the window all pass through the `_resultSent`
 * flag, so the callback receives at most one result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AcademicPaperAssistant.Services.Agent.Interaction;

namespace AcademicPaperAssistant.Pages.Review;

/// <summary>
/// 文档结构审核窗口 —— 类似目录树 + 映射表格。确认后按修改后的映射执行排版，取消则中断。
/// </summary>
public class DocumentStructureReviewWindow : Window
{
    /// <summary>
    /// Dropdown choices for the target column, returned verbatim as TargetStyle on confirm.
    /// IsHeadingStyle and the level switch in BuildTocTree match these exact strings, so renaming
    /// an entry here needs the same change in both places.
    /// </summary>
    private static readonly List<string> StyleOptions = new()
    {
        "一级标题", "二级标题", "三级标题", "四级标题", "五级标题",
        "正文", "摘要标题", "摘要正文", "英文摘要标题", "英文摘要正文",
        "关键词", "英文关键词", "目录标题", "目录1级", "目录2级", "目录3级",
        "参考文献标题", "参考文献正文", "致谢标题", "致谢正文",
        "附录标题", "附录正文", "图/表题注", "表格表头", "表格正文",
        "封面标题", "封面信息", "页眉", "页码", "脚注"
    };

    /// <summary>
    /// Receives the review outcome; the `_resultSent` guard makes it fire at most once.
    /// </summary>
    private readonly Action<ReviewPageResult> _onResult;
    /// <summary>
    /// Set before the callback runs, both in SendResult and in the Closing handler, so a Close
    /// triggered by SendResult cannot send a second cancel.
    /// </summary>
    private bool _resultSent;
    private readonly TreeView _tocTree;
    private readonly DataGrid _mappingGrid;
    private readonly TextBlock _statusLabel;
    /// <summary>
    /// Stays empty when analysis is null, in which case confirming returns an empty mapping list.
    /// </summary>
    private List<StructureReviewRow> _rows = new();

    public DocumentStructureReviewWindow(
        List<Dictionary<string, object?>> analysis,
        Action<ReviewPageResult> onResult)
    {
        _onResult = onResult;
        Title = "文档结构审核";
        Width = 1050;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // CenterOwner positioning on the previous line depends on this owner being set.
        Owner = Application.Current.MainWindow;
        MinWidth = 800;
        MinHeight = 500;

        // ---- 布局: DockPanel ----
        var dock = new DockPanel();

        // 顶部
        var topBar = new Border
        {
            Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#F5F5F8")),
            BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12)
        };
        // Only a boxed boolean true counts as a heading, so values such as the string "true" are
        // ignored. A null analysis yields 0.
        var headings = analysis?.Count(a => a.TryGetValue("is_heading", out var h) && h is true) ?? 0;
        _statusLabel = new TextBlock
        {
            Text = $"📄 文档结构审核 — {analysis?.Count ?? 0} 段（{headings} 标题），点击目录跳转，排版目标列可下拉修改。",
            FontSize = 13, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#1F2937")),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        topBar.Child = _statusLabel;
        DockPanel.SetDock(topBar, Dock.Top);
        dock.Children.Add(topBar);

        // 底部
        var bottomBar = new Border
        {
            Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FAFAFC")),
            BorderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };
        var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancelBtn = new Button { Content = "取消", Width = 90, Height = 34, FontSize = 13, Margin = new Thickness(0, 0, 10, 0) };
        cancelBtn.Click += (_, _) => SendResult(new ReviewPageResult { Confirmed = false });
        btnPanel.Children.Add(cancelBtn);
        var confirmBtn = new Button
        {
            Content = "✓ 确认并排版", Width = 130, Height = 34, FontSize = 13, FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#5B5FED")),
            Foreground = Brushes.White, BorderThickness = new Thickness(0)
        };
        // Each paragraph's index and chosen target style go back with the confirm, so the
        // formatting follows the choices made here.
        confirmBtn.Click += (_, _) => SendResult(new ReviewPageResult
        {
            Confirmed = true,
            Data = _rows.Select(r => (r.Index, r.TargetStyle)).ToList()
        });
        btnPanel.Children.Add(confirmBtn);
        bottomBar.Child = btnPanel;
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        dock.Children.Add(bottomBar);

        // 主区域: 左侧目录 + 分割线 + 右侧映射表
        var mainGrid = new System.Windows.Controls.Grid();
        mainGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(250) });
        mainGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(5) });
        mainGrid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        // ---- 左侧: TreeView 目录 ----
        _tocTree = new TreeView
        {
            FontSize = 12,
            Margin = new Thickness(8, 8, 0, 8),
            BorderThickness = new Thickness(0)
        };
        _tocTree.SelectedItemChanged += TocTree_SelectedItemChanged;
        System.Windows.Controls.Grid.SetColumn(_tocTree, 0);
        mainGrid.Children.Add(_tocTree);

        // ---- 分割线 ----
        var splitter = new System.Windows.Controls.GridSplitter
        {
            Width = 5,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Background = Brushes.Transparent
        };
        System.Windows.Controls.Grid.SetColumn(splitter, 1);
        mainGrid.Children.Add(splitter);

        // ---- 右侧: DataGrid 段落表 ----
        _mappingGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            FontSize = 12,
            RowHeight = 28,
            Margin = new Thickness(0, 8, 8, 8)
        };
        // Columns bind to StructureReviewRow properties by name string, so renaming a property
        // breaks the binding without a compile error.
        _mappingGrid.Columns.Add(new DataGridTextColumn { Header = "#", Binding = new System.Windows.Data.Binding("Index"), Width = 45, IsReadOnly = true });
        _mappingGrid.Columns.Add(new DataGridTextColumn { Header = "段落内容", Binding = new System.Windows.Data.Binding("Text"), Width = new System.Windows.Controls.DataGridLength(1.5, System.Windows.Controls.DataGridLengthUnitType.Star), IsReadOnly = true });
        _mappingGrid.Columns.Add(new DataGridTextColumn { Header = "Word样式ID", Binding = new System.Windows.Data.Binding("StyleId"), Width = 80, IsReadOnly = true });
        // This is the only editable column. PropertyChanged writes the picked value into
        // row.TargetStyle as soon as the selection changes.
        var styleCombo = new DataGridComboBoxColumn
        {
            Header = "排版目标", SelectedValueBinding = new System.Windows.Data.Binding("TargetStyle") { UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged },
            Width = 120
        };
        styleCombo.ItemsSource = StyleOptions;
        _mappingGrid.Columns.Add(styleCombo);
        _mappingGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "标题", Binding = new System.Windows.Data.Binding("IsHeading"), Width = 50, IsReadOnly = true });

        // Heading rows get a pale yellow background when their row container is loaded.
        _mappingGrid.LoadingRow += (_, e) =>
        {
            if (e.Row.Item is StructureReviewRow row && row.IsHeading)
                e.Row.Background = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#FFFDE7"));
        };

        // Only combo edits matter here. For example, switching a 正文 row to 二级标题 makes IsHeading
        // true, and the rebuilt tree nests the row under the nearest earlier level-1 heading.
        _mappingGrid.CellEditEnding += (_, e) =>
        {
            if (e.Column is DataGridComboBoxColumn)
            {
                // 延迟刷新读取编辑后的值，避免 Binding 尚未提交
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (e.Row.Item is StructureReviewRow row)
                    {
                        row.IsHeading = IsHeadingStyle(row.TargetStyle);
                        BuildTocTree();
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        };

        System.Windows.Controls.Grid.SetColumn(_mappingGrid, 2);
        mainGrid.Children.Add(_mappingGrid);

        dock.Children.Add(mainGrid);
        Content = dock;

        // ---- 加载数据 ----
        if (analysis != null)
        {
            // Missing keys fall back to defaults: index 0, empty text, and 正文 as the target.
            // Convert.ToInt32 throws if index holds a non-numeric value. The initial heading flag
            // comes from the analysis itself, not from IsHeadingStyle, so it can disagree with the
            // target style until that cell is edited.
            _rows = analysis.Select(a => new StructureReviewRow
            {
                Index = a.TryGetValue("index", out var i) ? Convert.ToInt32(i) : 0,
                Text = a.TryGetValue("text", out var t) ? t?.ToString() ?? "" : "",
                StyleId = a.TryGetValue("style_id", out var s) ? s?.ToString() ?? "" : "",
                TargetStyle = a.TryGetValue("display_name", out var d) ? d?.ToString() ?? "正文" : "正文",
                StyleKey = a.TryGetValue("style_key", out var k) ? k?.ToString() ?? "" : "",
                IsHeading = a.TryGetValue("is_heading", out var h) && h is true
            }).ToList();

            _mappingGrid.ItemsSource = _rows;
            BuildTocTree();
        }

        // Closing through the title bar counts as a cancel.
        Closing += (_, _) =>
        {
            if (!_resultSent)
            {
                _resultSent = true;
                _onResult(new ReviewPageResult { Confirmed = false });
            }
        };
    }

    /// <summary>
    /// 根据映射列表重建 TreeView 目录。
    /// </summary>
    private void BuildTocTree()
    {
        // Every call discards and rebuilds the whole tree from the current heading flags. If no
        // row is a heading, a single placeholder node without a Tag is shown instead.
        _tocTree.Items.Clear();
        var headings = _rows.Where(r => r.IsHeading).ToList();
        if (headings.Count == 0)
        {
            _tocTree.Items.Add(new TreeViewItem { Header = "(无标题)" });
            return;
        }

        // The stack holds the chain of open ancestors. Entries at the same or a deeper level are
        // popped, and the new item attaches to the remaining top, or to the root if the stack is
        // empty. For levels 1, 2, 3, 2, the second level-2 item pops the 3 and the 2 and lands
        // under the 1. A jump from 1 straight to 3 nests the level-3 item directly under the
        // level-1 item.
        var stack = new System.Collections.Generic.Stack<(TreeViewItem Item, int Level)>();
        foreach (var h in headings)
        {
            // Any heading whose style is not listed, such as a row flagged as a heading in the
            // analysis but styled 正文, is placed at level 1.
            int level = h.TargetStyle switch
            {
                "一级标题" or "摘要标题" or "目录标题" or "目录1级" or "致谢标题"
                or "附录标题" or "封面标题" or "英文摘要标题" or "参考文献标题" => 1,
                "目录2级" or "二级标题" => 2,
                "目录3级" or "三级标题" => 3,
                "四级标题" => 4,
                "五级标题" => 5,
                _ => 1
            };

            // Text longer than 35 characters is cut. A 40-character paragraph shows its first 35
            // characters followed by "...".
            string preview = h.Text.Length > 35 ? h.Text[..35] + "..." : h.Text;
            // The Tag holds the paragraph Index that TocTree_SelectedItemChanged uses to find the
            // row. Only levels 1 and 2 start expanded.
            var item = new TreeViewItem
            {
                Header = preview,
                Tag = h.Index,
                FontSize = 12,
                IsExpanded = level <= 2
            };

            while (stack.Count > 0 && stack.Peek().Level >= level) stack.Pop();
            if (stack.Count == 0) _tocTree.Items.Add(item);
            else stack.Peek().Item.Items.Add(item);
            stack.Push((item, level));
        }
    }

    private void TocTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // The placeholder node has no int Tag, so selecting it does nothing. If several rows share
        // an Index, the first one is selected.
        if (e.NewValue is TreeViewItem item && item.Tag is int targetIndex)
        {
            var row = _rows.FirstOrDefault(r => r.Index == targetIndex);
            if (row != null)
            {
                _mappingGrid.SelectedItem = row;
                _mappingGrid.ScrollIntoView(row);
            }
        }
    }

    /// <summary>
    /// Recognises the same 15 style names that BuildTocTree assigns explicit levels to.
    /// </summary>
    private static bool IsHeadingStyle(string style) => style switch
    {
        "一级标题" or "二级标题" or "三级标题" or "四级标题" or "五级标题" => true,
        "摘要标题" or "目录标题" or "目录1级" or "目录2级" or "目录3级" or "英文摘要标题" => true,
        "致谢标题" or "附录标题" or "封面标题" or "参考文献标题" => true,
        _ => false
    };

    /// <summary>
    /// Sends the result, then closes the window. Because the flag is already set, the Closing
    /// handler skips its own cancel.
    /// </summary>
    private void SendResult(ReviewPageResult result)
    {
        if (_resultSent) return;
        _resultSent = true;
        _onResult(result);
        Close();
    }
}

/// <summary>
/// DataGrid 数据行模型。
/// </summary>
public class StructureReviewRow
{
    /// <summary>
    /// Paragraph position taken from the analysis. It is sent back with the target style on confirm
    /// and used as the tree node Tag.
    /// </summary>
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public string StyleId { get; set; } = "";
    /// <summary>
    /// Also the fallback when the analysis has no display_name.
    /// </summary>
    public string TargetStyle { get; set; } = "正文";
    public string StyleKey { get; set; } = "";
    public bool IsHeading { get; set; }
}
