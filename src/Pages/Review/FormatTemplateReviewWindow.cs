/*
 * A WPF window, built entirely in code, for reviewing a formatting template loaded from a JSON
 * file. On load it deserializes the template and turns each entry of the specification's style map
 * into an editable grid row. It also renders a Markdown description, generated from the
 * specification, into an embedded browser, with a toggle to edit the raw text. Confirming copies
 * the grid edits back into the specification's font and paragraph fields, writes the specification
 * and description to a sibling "_reviewed.json" file, and reports the path through the callback.
 * Cancelling or closing reports an unconfirmed result, and a shared flag ensures the callback runs
 * only once.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Documents;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent.Interaction;

namespace AcademicPaperAssistant.Pages.Review;

/// <summary>
/// 格式模板审核窗口。
/// 第一页：结构化规则表格（可编辑）；第二页：MD 格式说明文档（可预览/编辑）
/// </summary>
public class FormatTemplateReviewWindow : Window
{
    /// <summary>
    /// Source template path, read in OnLoaded. It also gives the folder and base name of the
    /// reviewed file and serves as the reported path when writing that file fails.
    /// </summary>
    private readonly string _jsonPath;
    /// <summary>
    /// Receives the outcome. Both SendResult and the Closing handler call it, each only while
    /// _resultSent is still false.
    /// </summary>
    private readonly Action<ReviewPageResult> _onResult;
    /// <summary>
    /// Shared guard between SendResult and the Closing handler. SendResult sets it before calling
    /// Close, so the Closing event that Close raises does not report a second, unconfirmed result.
    /// </summary>
    private bool _resultSent;
    /// <summary>
    /// Stays null until OnLoaded deserializes a template that has a specification. While null,
    /// OnConfirm returns at once, so the confirm button neither saves nor closes.
    /// </summary>
    private PaperFormatSpecification? _specification;

    // 规则表格
    private readonly DataGrid _ruleGrid;

    // MD 说明文档
    private readonly WebBrowser _mdBrowser;
    /// <summary>
    /// Starts with the instructions, then OnLoaded overwrites it with the rule count or a failure
    /// message.
    /// </summary>
    private readonly TextBlock _statusLabel;

    // 格式说明编辑
    private bool _isEditingMd = false;
    /// <summary>
    /// Declared nullable although the constructor always assigns it, which is why the toggle
    /// handler and OnLoaded null-check it.
    /// </summary>
    private TextBox? _mdEditBox;
    private Button? _mdToggleBtn;
    private TextBlock? _mdModeLabel;

    /// <summary>
    /// The grid's ItemsSource. Cell edits are written straight into these row objects, and
    /// SyncRowsToSpec reads them back at confirm time.
    /// </summary>
    private List<ReviewRuleRow> _rows = new();
    /// <summary>
    /// Markdown kept for preview and export. In edit mode the text box can be newer until the view
    /// is toggled back or confirm copies it over.
    /// </summary>
    private string _formatDescriptionMd = ""; // 当前格式说明原文

    public FormatTemplateReviewWindow(string jsonPath, Action<ReviewPageResult> onResult)
    {
        _jsonPath = jsonPath;
        _onResult = onResult;

        Title = "排版模板审核";
        Width = 1050; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The application's main window becomes the owner, which CenterOwner uses for positioning.
        Owner = Application.Current.MainWindow;
        MinWidth = 750; MinHeight = 500;

        // 主容器
        var panel = new DockPanel();

        // ── 顶部标题栏 ──
        var header = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F8")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12)
        };
        var headerSp = new StackPanel { Orientation = Orientation.Horizontal };
        headerSp.Children.Add(new TextBlock
        {
            Text = "📋 排版模板审核", FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1F2937")),
            VerticalAlignment = VerticalAlignment.Center
        });
        _statusLabel = new TextBlock
        {
            Text = "可直接在表格中修改规则，确认无误后点击 [确认并排版]。",
            FontSize = 12,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888")),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        headerSp.Children.Add(_statusLabel);
        header.Child = headerSp;
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);

        // ── 底部按钮栏 ──
        var btnPanel = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FAFAFC")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E4")),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10)
        };
        var btnSp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

        var btnCancel = new Button
        {
            Content = "取消", Width = 90, Height = 34, FontSize = 13,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Cancel goes through SendResult, which reports and closes the window.
        btnCancel.Click += (_, _) => SendResult(new ReviewPageResult { Confirmed = false });
        btnSp.Children.Add(btnCancel);

        var btnConfirm = new Button
        {
            Content = "✓ 确认并排版", Width = 130, Height = 34, FontSize = 13,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5B5FED")),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0)
        };
        btnConfirm.Click += OnConfirm;
        btnSp.Children.Add(btnConfirm);

        btnPanel.Child = btnSp;
        DockPanel.SetDock(btnPanel, Dock.Bottom);
        panel.Children.Add(btnPanel);

        // ── 中部：选项卡 ──
        var tabControl = new TabControl { Margin = new Thickness(12, 8, 12, 8) };

        // TAB 1: 规则表格
        _ruleGrid = new DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = false,
            FontSize = 12,
            RowHeight = 28,
            Margin = new Thickness(8)
        };
        // Only the rule name is read-only. The text columns write edits back into the row, and
        // text in the numeric columns (font size, spacing) that does not parse as a number is not
        // stored.
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "规则名称", Binding = new System.Windows.Data.Binding("RuleName"), Width = 110, IsReadOnly = true });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "中文字体", Binding = new System.Windows.Data.Binding("FontNameCN"), Width = 90 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "英文字体", Binding = new System.Windows.Data.Binding("FontNameEN"), Width = 110 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "字号", Binding = new System.Windows.Data.Binding("FontSizeLabel"), Width = 55 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "pt", Binding = new System.Windows.Data.Binding("FontSizePt"), Width = 45 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "对齐", Binding = new System.Windows.Data.Binding("Alignment"), Width = 60 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "行距", Binding = new System.Windows.Data.Binding("LineSpacing"), Width = 60 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "段前(pt)", Binding = new System.Windows.Data.Binding("SpaceBefore"), Width = 55 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "段后(pt)", Binding = new System.Windows.Data.Binding("SpaceAfter"), Width = 55 });
        _ruleGrid.Columns.Add(new DataGridTextColumn { Header = "缩进", Binding = new System.Windows.Data.Binding("IndentFirstLine"), Width = 60 });
        // Check boxes bind straight to the row's bold and page-break flags.
        _ruleGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "加粗", Binding = new System.Windows.Data.Binding("IsBold"), Width = 50 });
        _ruleGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "分页", Binding = new System.Windows.Data.Binding("PageBreakBefore"), Width = 50 });

        var ruleTab = new TabItem { Header = "📋 排版规则（可编辑）", Content = _ruleGrid };
        tabControl.Items.Add(ruleTab);

        // TAB 2: MD 格式说明（Markdown 双向模式：预览 + 编辑）
        _mdBrowser = new WebBrowser { Margin = new Thickness(8) };
        _mdEditBox = new TextBox
        {
            Margin = new Thickness(8),
            Visibility = Visibility.Collapsed,
            FontSize = 13,
            FontFamily = new System.Windows.Media.FontFamily("Consolas, Microsoft YaHei"),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The browser and the text box share one grid cell, and only one is visible at a time. The
        // browser is collapsed rather than just covered because a hosted WebBrowser draws above
        // WPF content.
        var mdOverlayGrid = new Grid();
        mdOverlayGrid.Children.Add(_mdBrowser);
        mdOverlayGrid.Children.Add(_mdEditBox);

        var mdToolPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8, 8, 8, 0)
        };
        _mdToggleBtn = new Button
        {
            Content = "✏️ 编辑", FontSize = 11, Height = 24, Padding = new Thickness(8, 0, 8, 0)
        };
        _mdToggleBtn.Click += MdToggle_Click;
        _mdModeLabel = new TextBlock
        {
            Text = "预览模式", FontSize = 11,
            Foreground = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#888")),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        mdToolPanel.Children.Add(_mdToggleBtn);
        mdToolPanel.Children.Add(_mdModeLabel);

        var mdContainer = new DockPanel();
        DockPanel.SetDock(mdToolPanel, Dock.Top);
        mdContainer.Children.Add(mdToolPanel);
        mdContainer.Children.Add(mdOverlayGrid);

        var spec2Tab = new TabItem { Header = "📝 格式说明", Content = mdContainer };
        tabControl.Items.Add(spec2Tab);

        panel.Children.Add(tabControl);

        Content = panel;

        // OnLoaded unsubscribes itself, so loading runs only on the first Loaded event.
        Loaded += OnLoaded;
        // Handles closing by the title bar or any other path that bypasses SendResult, reporting
        // an unconfirmed result unless one was already sent.
        Closing += (_, _) => { if (!_resultSent) { _resultSent = true; _onResult(new ReviewPageResult { Confirmed = false }); } };
    }

    // ═══════════════════════════════════════════
    //  格式说明编辑切换（预览 ↔ 编辑）
    // ═══════════════════════════════════════════

    private void MdToggle_Click(object sender, RoutedEventArgs e)
    {
        // The guard only matters for the nullable declarations; the constructor sets all four.
        if (_mdEditBox == null || _mdBrowser == null || _mdToggleBtn == null || _mdModeLabel == null) return;

        // Leaving edit mode commits the text box into _formatDescriptionMd before re-rendering.
        // Entering edit mode reloads the box from that field, so the field and the box agree each
        // time the mode changes.
        if (_isEditingMd)
        {
            // 切换到预览：保存编辑并重新渲染
            _formatDescriptionMd = _mdEditBox.Text;
            _mdBrowser.NavigateToString(ConvertMarkdownToHtml(_formatDescriptionMd));
            _mdEditBox.Visibility = Visibility.Collapsed;
            _mdBrowser.Visibility = Visibility.Visible;
            _mdToggleBtn.Content = "✏️ 编辑";
            _mdModeLabel.Text = "预览模式";
            _isEditingMd = false;
        }
        else
        {
            // 切换到编辑：展示原始文本
            _mdEditBox.Text = _formatDescriptionMd;
            _mdEditBox.Visibility = Visibility.Visible;
            _mdBrowser.Visibility = Visibility.Collapsed;
            _mdToggleBtn.Content = "👁 预览";
            _mdModeLabel.Text = "编辑模式";
            _isEditingMd = true;
        }
    }

    /// <summary>
    /// Sets the flag before invoking the callback and closing. A second call, or the Closing event
    /// triggered by Close, then does nothing.
    /// </summary>
    private void SendResult(ReviewPageResult result)
    {
        if (_resultSent) return;
        _resultSent = true;
        _onResult(result);
        Close();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Detaching first prevents a repeated Loaded event, such as one after the window is
        // re-shown, from rebuilding the rows.
        Loaded -= OnLoaded;
        // Any exception, such as a missing file or bad JSON, ends here with its message in the
        // status label. If it happens before the specification is stored, confirm stays inert.
        try
        {
            var template = SpecificationParseService.DeserializeTemplateFromJson(
                File.ReadAllText(_jsonPath));
            if (template?.Specification == null)
            {
                _statusLabel.Text = "✗ 模板加载失败";
                return;
            }
            _specification = template.Specification;

            // 构建表格数据
            _rows.Clear();
            // Each style-map entry becomes one row, and StyleKey lets SyncRowsToSpec find the font
            // and paragraph fields again. Line spacing is shown as "1.5x" for a Multiple of 1.5
            // and as "20pt" for any other type with value 20. An indent of 2 is shown as "2字符",
            // and zero or less as an empty cell.
            var styleMap = _specification.BuildStyleMap();
            foreach (var (key, rule) in styleMap)
            {
                _rows.Add(new ReviewRuleRow
                {
                    StyleKey = key,
                    RuleName = rule.DisplayName,
                    FontNameCN = rule.Font.FontName,
                    FontNameEN = rule.Font.FontNameWestern,
                    FontSizeLabel = rule.Font.FontSizeName,
                    FontSizePt = rule.Font.FontSize,
                    Alignment = rule.Font.Alignment,
                    LineSpacing = rule.LineSpacingType == "Multiple"
                        ? $"{rule.LineSpacingValue}x"
                        : $"{rule.LineSpacingValue}pt",
                    SpaceBefore = rule.SpacingBefore,
                    SpaceAfter = rule.SpacingAfter,
                    IndentFirstLine = rule.FirstLineIndentChars > 0 ? $"{rule.FirstLineIndentChars}字符" : "",
                    IsBold = rule.Font.Bold,
                    PageBreakBefore = rule.PageBreakBefore
                });
            }
            // Assigned after the list is complete. The list raises no change notifications, so
            // rows added later would not appear.
            _ruleGrid.ItemsSource = _rows;
            _statusLabel.Text = $"已加载 {_rows.Count} 条规则。可直接在表格中修改，确认后保存。";

            // 从 spec 生成格式说明
            _formatDescriptionMd = SpecificationParseService.GenerateSpecMarkdown(_specification);
            _mdBrowser.NavigateToString(ConvertMarkdownToHtml(_formatDescriptionMd));
            if (_mdEditBox != null)
                _mdEditBox.Text = _formatDescriptionMd;
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"✗ 加载失败: {ex.Message}";
        }
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        // Nothing to save without a loaded specification, and the window stays open.
        if (_specification == null) return;

        // 如果还在编辑模式，先保存最新内容
        if (_isEditingMd && _mdEditBox != null)
            _formatDescriptionMd = _mdEditBox.Text;

        // 将表格修改同步回规格
        SyncRowsToSpec();

        // 保存到 JSON
        var outPath = Path.Combine(Path.GetDirectoryName(_jsonPath) ?? ".",
            Path.GetFileNameWithoutExtension(_jsonPath) + "_reviewed.json");
        // Example: "templates/a.json" is saved as "templates/a_reviewed.json". A path with no
        // directory part uses ".".
        try
        {
            // The export carries the edited description next to the specification updated by
            // SyncRowsToSpec.
            var export = new FormatTemplateExport
            {
                ExportVersion = 2,
                FormatDescription = _formatDescriptionMd,
                Specification = _specification
            };
            var reviewedJson = SpecificationParseService.SerializeTemplateToJson(export);
            File.WriteAllText(outPath, reviewedJson, Encoding.UTF8);
        }
        catch
        {
            // When writing fails, the original path is reported instead. That file holds the
            // template as it was loaded, without this window's edits.
            outPath = _jsonPath; // 回退
        }

        // Confirmed is true even when the write fell back to the original path.
        SendResult(new ReviewPageResult { Confirmed = true, OutputPath = outPath });
    }

    private void SyncRowsToSpec()
    {
        // Font properties are copied back for every row. The paragraph columns go to the fields
        // ResolveStyle reads for the row's key, and only where the row differs from the rule as
        // loaded, because several keys share one field and an untouched row must not write the
        // old value over an edited one. A value a key reads from no field (such as the fixed
        // caption line spacing) stays as it is, and rows whose key has no font are skipped.
        if (_specification?.Fonts == null) return;
        // The snapshot is taken before the loop writes anything. Each row is therefore compared
        // with the values it was built from, not with fields an earlier row in this pass has
        // already changed.
        var loaded = _specification.BuildStyleMap();
        var p = _specification.Paragraphs;
        foreach (var row in _rows)
        {
            // Font fields are written whether or not the row changed. A key with no font skips the
            // paragraph fields as well.
            var font = _specification.GetFontByKey(row.StyleKey);
            if (font == null) continue;
            font.FontName = row.FontNameCN;
            font.FontNameWestern = row.FontNameEN;
            font.FontSize = row.FontSizePt;
            font.FontSizeName = row.FontSizeLabel;
            font.Alignment = row.Alignment;
            font.Bold = row.IsBold;

            var key = row.StyleKey;
            var was = loaded[key];
            // These groups share one paragraph field per group. A changed value from any key in a
            // group sets that group's field.
            bool body = key is "body_text" or "abstract_body_cn" or "abstract_body_en";
            bool chapter = key is "heading1" or "ref_title" or "toc_title" or "acknowledgment_title" or "appendix_title";
            bool sub = key is "heading3" or "heading4" or "heading5";
            // Page breaks are stored per key in a dictionary that is created on first use, and
            // only when the check box was toggled.
            if (row.PageBreakBefore != was.PageBreakBefore)
                (p.PageBreakStyles ??= new())[key] = row.PageBreakBefore;

            // "1.5x" is a multiple; a value in pt keeps an exact or at-least type and otherwise
            // becomes exact.
            var line = row.LineSpacing.Trim();
            // The cell is compared with the text OnLoaded would have built, so an untouched "1.5x"
            // writes nothing. Example: "22pt" over a loaded Multiple trims to "22" and becomes
            // Exact 22. Text that does not parse is ignored.
            if (line != (was.LineSpacingType == "Multiple" ? $"{was.LineSpacingValue}x" : $"{was.LineSpacingValue}pt")
                && double.TryParse(line.TrimEnd('x', 't', 'p'), out var lineValue))
            {
                var lineType = line.EndsWith('x') ? "Multiple" : was.LineSpacingType is "Exact" or "AtLeast" ? was.LineSpacingType : "Exact";
                // Only the body group and the reference items have a line-spacing target; edits on
                // other keys are not stored.
                if (body) { p.BodyLineSpacingType = lineType; p.BodyLineSpacingValue = lineValue; }
                else if (key == "ref_item") { p.ReferenceLineSpacingType = lineType; p.ReferenceLineSpacingValue = lineValue; }
            }

            // Example: heading1 with a 16pt font and 24pt before stores 24 / (16 × 1.2) = 1.25
            // lines.
            if (row.SpaceBefore != was.SpacingBefore)
            {
                // Headings and the reference title read their own line count before the shared
                // field, one line being 1.2 times the font size in points. A count of 0 is not
                // read, so 0 drops the count and goes to the shared field.
                if ((key is "heading1" or "heading2" or "ref_title" || sub) && row.SpaceBefore > 0 && font.FontSize > 0)
                    (p.SpacingBeforeLines ??= new())[key] = row.SpaceBefore / (font.FontSize * 1.2);
                else
                {
                    // Removing the per-key line count lets the shared point value below take
                    // effect for this key.
                    p.SpacingBeforeLines?.Remove(key);
                    if (body) p.BodySpacingBefore = row.SpaceBefore;
                    else if (chapter) p.ChapterTitleSpacingBefore = row.SpaceBefore;
                    else if (key == "heading2") p.SectionTitleSpacingBefore = row.SpaceBefore;
                    else if (sub) p.SubSectionTitleSpacingBefore = row.SpaceBefore;
                }
            }
            // Space after has only shared fields. Keys outside the four groups, such as ref_item,
            // keep their value.
            if (row.SpaceAfter != was.SpacingAfter)
            {
                if (body) p.BodySpacingAfter = row.SpaceAfter;
                else if (chapter) p.ChapterTitleSpacingAfter = row.SpaceAfter;
                else if (key == "heading2") p.SectionTitleSpacingAfter = row.SpaceAfter;
                else if (sub) p.SubSectionTitleSpacingAfter = row.SpaceAfter;
            }

            // "2字符" is two characters and an empty cell none; the abstract bodies take the body
            // indent only when they have no hanging indent.
            var indentText = row.IndentFirstLine.Replace("字符", "").Trim();
            // Stays 0 when the cell is emptied, so clearing the cell removes the indent.
            double indent = 0;
            if (row.IndentFirstLine != (was.FirstLineIndentChars > 0 ? $"{was.FirstLineIndentChars}字符" : "")
                && (indentText.Length == 0 || double.TryParse(indentText, out indent)))
            {
                // && binds tighter than ||, so body_text always writes here and the abstract
                // bodies write only without a hanging indent. Both write the same body field. Keys
                // not listed here keep their indent.
                if (key == "body_text" || body && p.AbstractHangingIndentChars <= 0) p.BodyFirstLineIndent = indent;
                else if (key == "heading1") p.Heading1FirstLineIndentChars = indent;
                else if (key == "heading2") p.Heading2FirstLineIndentChars = indent;
                else if (key == "heading3") p.Heading3FirstLineIndentChars = indent;
                else if (key == "heading4") p.Heading4FirstLineIndentChars = indent;
                else if (key == "heading5") p.Heading5FirstLineIndentChars = indent;
            }
        }
    }

    /// <summary>简易 MD → HTML（支持标题、表格、列表、段落）</summary>
    private static string ConvertMarkdownToHtml(string md)
    {
        // Converts line by line, with no nesting. Each trimmed line becomes a heading, a bare li
        // element, a table row or a paragraph, under a fixed inline stylesheet.
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE html><html><head><meta charset='utf-8'/><style>");
        sb.Append("body{font-family:'Microsoft YaHei',sans-serif;font-size:13.5px;color:#374151;line-height:1.7;padding:20px;}");
        sb.Append("h1{font-size:20px;color:#1F2937;border-bottom:2px solid #5B5FED;padding-bottom:6px;}");
        sb.Append("h2{font-size:16px;color:#1F2937;}h3{font-size:14px;color:#1F2937;}");
        sb.Append("table{border-collapse:collapse;width:100%;margin:8px 0;font-size:12.5px;}");
        sb.Append("th,td{border:1px solid #E4E7ED;padding:6px 10px;}th{background:#F7F8FA;}");
        sb.Append("ul{padding-left:20px;}li{margin:3px 0;}strong{color:#1F2937;}");
        sb.Append("</style></head><body>");

        // Splitting on '\n' and then trimming also strips the '\r' of CRLF line ends.
        var lines = md.Split('\n');
        bool inTable = false;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            // A blank line adds a break outside tables but is skipped inside one, so it does not
            // end the table.
            if (string.IsNullOrEmpty(line))
            {
                if (!inTable) sb.Append("<br>");
                continue;
            }

            // 标题
            if (line.StartsWith("### ")) sb.Append($"<h3>{Escape(line[4..])}</h3>");
            else if (line.StartsWith("## ")) sb.Append($"<h2>{Escape(line[3..])}</h2>");
            else if (line.StartsWith("# ")) sb.Append($"<h1>{Escape(line[2..])}</h1>");
            // 列表
            else if (line.StartsWith("- ") || line.StartsWith("* ")) sb.Append($"<li>{Escape(line[2..])}</li>");
            // 表格
            else if (line.StartsWith("|") && line.EndsWith("|"))
            {
                // Empty cells are dropped along with the edge splits. Example: "| a | | b |"
                // yields ["a", "b"].
                var cells = line.Split('|').Select(c => c.Trim()).Where(c => c.Length > 0).ToList();
                // A separator row such as "|---|:--:|" is recognised by its first cell alone.
                // Every other row, including the header, is emitted with td cells.
                if (cells.Count >= 1 && cells[0].All(ch => ch == '-' || ch == ':')) continue; // 分隔行
                if (!inTable) { sb.Append("<table>"); inTable = true; }
                sb.Append("<tr>" + string.Join("", cells.Select(c => $"<td>{Escape(c)}</td>")) + "</tr>");
            }
            // 普通段落
            else
            {
                // Only a plain paragraph line, or the end of input, closes an open table.
                if (inTable) { sb.Append("</table>"); inTable = false; }
                // Bold is applied after escaping, so the inserted tags survive. Example:
                // "**Font**: 12pt" becomes "<strong>Font</strong>: 12pt". The lazy match pairs
                // each ** with the next one.
                var bold = Regex.Replace(Escape(line), @"\*\*(.+?)\*\*", "<strong>$1</strong>");
                sb.Append($"<p>{bold}</p>");
            }
        }
        // Closes a table that runs to the last line.
        if (inTable) sb.Append("</table>");

        sb.Append("</body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities produced for "&lt;" and "&gt;" are not escaped
    /// again.
    /// </summary>
    private static string Escape(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}

/// <summary>可编辑的规则表格行</summary>
public class ReviewRuleRow
{
    /// <summary>
    /// Not shown in the grid. It is the key back into BuildStyleMap and GetFontByKey.
    /// </summary>
    public string StyleKey { get; set; } = "";
    public string RuleName { get; set; } = "";
    public string FontNameCN { get; set; } = "";
    public string FontNameEN { get; set; } = "";
    public string FontSizeLabel { get; set; } = "";
    public double FontSizePt { get; set; }
    public string Alignment { get; set; } = "";
    /// <summary>
    /// Display text, for example "1.5x" or "20pt", parsed back by SyncRowsToSpec.
    /// </summary>
    public string LineSpacing { get; set; } = "";
    public double SpaceBefore { get; set; }
    public double SpaceAfter { get; set; }
    /// <summary>
    /// Display text such as "2字符", or empty for no indent.
    /// </summary>
    public string IndentFirstLine { get; set; } = "";
    public bool IsBold { get; set; }
    public bool PageBreakBefore { get; set; }
}
