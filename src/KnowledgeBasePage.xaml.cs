/*
 * Handles batch selection on the knowledge base page. A toggle switches batch mode on or off and
 * empties the selection set. Select-all pages through the current filtered workspace query and
 * adds every matching id to that set. Delete and export each act on a copy of the set, do the
 * service work on a background task, and update the batch bar after the await. A delete leaves
 * batch mode and reloads the list; an export keeps the selection and opens the target folder.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfColor = System.Windows.Media.Color;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfControl = System.Windows.Controls.Control;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WpfKeys = System.Windows.Input.Key;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfPanel = System.Windows.Controls.Panel;
using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfTextBlock = System.Windows.Controls.TextBlock;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfVisibility = System.Windows.Visibility;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

public partial class KnowledgeBasePage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Assigned after construction; every batch handler returns early while it is still null.
    /// </summary>
    private KnowledgeBaseService _kb = null!;
    private long _editingId = 0;
    private long _editingSourceId = 0;
    private KnowledgeItem? _pendingItem = null;
    private KnowledgeType? _activeTypeFilter = null;
    private bool _activeAnchorFilter = false;
    private string? _activeCategoryFilter = null;
    private string? _activePendingFilter = null;
    private List<long>? _activeWikiPendingIds;
    private bool _suppressFilterEvents = false;
    private bool _refreshing = false;
    private int _lookupGeneration;
    private bool _modalPreviewReady = false;
    private bool _batchMode = false;
    private int _totalItemCount = 0;
    private CancellationTokenSource? _previewCts;
    private KnowledgeWatchService? _watchService;
    private bool _wikiReady;
    private string? _scopeAdviceKey;
    private CancellationTokenSource? _diagCts;
    private CancellationTokenSource? _processingCts;
    private bool _wikiFullscreen;
    private bool _wikiCleanupPrompted;
    private bool _pruneRunning;
    private WikiCompileStatus _currentStatus = WikiCompileStatus.Idle;
    private bool _suppressWikiToggle;
    private bool _wikiHandlerRegistered;
    private bool _modalPreviewInitializing;
    private CancellationTokenSource? _searchCts;
    private CancellationTokenSource? _filterCts;

    private (int Total, int Documents, int Concepts, int Pending, int Wiki) _health;
    private (int PageNum, int TotalPages, int PageSize, DateTime? LastCompiled) _wikiOverview;

    // ── 批量选择 ──

    private void BatchSelect_Click(object sender, WpfRoutedEventArgs e)
    {
        // Both entering and leaving batch mode clear the selection, so a new batch always starts
        // empty.
        _batchMode = !_batchMode;
        _selectedIds.Clear();
        ClearCardCheckboxes();

        if (_batchMode)
        {
            BatchSelectBtn.Content = "☑ 退出批量选择";
            BatchSelectBtn.Background = new SolidColorBrush(WpfColor.FromRgb(0xFE, 0xF3, 0xC7));
            BatchActionBar.Visibility = WpfVisibility.Visible;
        }
        else
        {
            BatchSelectBtn.Content = "☑ 批量选择";
            BatchSelectBtn.Background = new SolidColorBrush(WpfColor.FromRgb(0xF3, 0xF4, 0xF6));
            BatchActionBar.Visibility = WpfVisibility.Collapsed;
        }

        RefreshAll();
    }

    private void BatchSelectAll_Click(object sender, WpfRoutedEventArgs e)
    {
        if (_kb == null) return;

        // Uses the same type, anchor, category, pending, sort, wiki-pending and scope filters as
        // the visible list, so select-all picks only matching items, including ones on pages not
        // shown.
        const int pageSize = 200;
        var query = BuildWorkspaceQuery(_activeTypeFilter, _activeAnchorFilter, _activeCategoryFilter,
            _activePendingFilter, _sortMode, _activeWikiPendingIds, ScopeFilter);

        // The 10000-page cap bounds the loop; at 200 per page it covers up to 2,000,000 items.
        for (int page = 1; page <= 10000; page++)
        {
            // The query is called directly, so each page is fetched on the UI thread, unlike the
            // delete and export work.
            var (items, total) = _kb.QueryWorkspace(query with { Page = page, PageSize = pageSize });
            foreach (var item in items)
            {
                _selectedIds.Add(item.Id);
                UpdateCardSelectionVisual(item.Id, true);
            }

            // Stops on an empty page or once the pages read cover the total. With a total of 450,
            // page 1 gives 200 and page 2 gives 400, both under 450, and page 3 gives 600, which
            // stops the loop after three queries.
            if (items.Count == 0 || page * pageSize >= total)
                break;
        }

        UpdateBatchUI();
    }

    private void BatchDeselect_Click(object sender, WpfRoutedEventArgs e)
    {
        // Clears the set and reloads the list but stays in batch mode.
        _selectedIds.Clear();
        ClearCardCheckboxes();
        RefreshAll();
        UpdateBatchUI();
    }

    private void UpdateBatchUI()
    {
        var count = _selectedIds.Count;
        BatchDeleteBtn.Content = $"🗑 删除选中 ({count})";
        // Both buttons are disabled at zero, so delete and export never start with an empty
        // selection.
        BatchDeleteBtn.IsEnabled = count > 0;
        BatchExportBtn.Content = $"⬇ 导出选中 ({count})";
        BatchExportBtn.IsEnabled = count > 0;
        BatchStatusText.Text = count > 0 ? $"已选中 {count} 个条目" : "点击卡片选中条目";
    }

    private async void BatchDelete_Click(object sender, WpfRoutedEventArgs e)
    {
        if (_kb == null || _selectedIds.Count == 0) return;

        var count = _selectedIds.Count;
        var answer = System.Windows.MessageBox.Show(
            $"确定删除选中的 {count} 个条目吗？\n\n此操作不可撤销。",
            "批量删除确认",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        // Closing the box or choosing No cancels the delete.
        if (answer != MessageBoxResult.Yes) return;

        BatchDeleteBtn.IsEnabled = false;
        BatchDeleteBtn.Content = "🗑 删除中...";
        BatchStatusText.Text = $"正在删除 {count} 个条目...";

        // Copies the set so the background task does not read the live collection.
        var ids = _selectedIds.ToList();
        await Task.Run(() => _kb.DeleteItems(ids));

        _selectedIds.Clear();
        ClearCardCheckboxes();
        // Leaves batch mode with the same button text, colour and hidden bar as the toggle's off
        // branch.
        _batchMode = false;
        BatchSelectBtn.Content = "☑ 批量选择";
        BatchSelectBtn.Background = new SolidColorBrush(WpfColor.FromRgb(0xF3, 0xF4, 0xF6));
        BatchActionBar.Visibility = WpfVisibility.Collapsed;

        // Awaits the reload so the list no longer shows deleted items.
        await RefreshAllAsync();
    }

    private async void BatchExport_Click(object sender, WpfRoutedEventArgs e)
    {
        if (_kb == null || _selectedIds.Count == 0) return;

        // Uses the Windows Forms folder picker. Cancelling it exits before anything is changed.
        var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "选择导出目录" };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        var dir = dialog.SelectedPath;
        BatchExportBtn.IsEnabled = false;
        BatchStatusText.Text = "正在导出...";

        var ids = _selectedIds.ToList();
        // Incremented only inside the background task and read after the await completes.
        var exported = 0;
        await Task.Run(() =>
        {
            foreach (var id in ids)
            {
                // An id whose item can no longer be found is skipped and not counted.
                var item = _kb.GetItem(id);
                if (item == null) continue;

                try
                {
                    // Replaces each run of invalid file-name characters with an underscore, so
                    // "a/b:c" becomes "a_b_c".
                    var baseName = string.Join("_", item.Title.Split(System.IO.Path.GetInvalidFileNameChars()));
                    // A title that is empty or only whitespace falls back to item_ plus the id.
                    if (string.IsNullOrWhiteSpace(baseName))
                        baseName = $"item_{item.Id}";

                    var filePath = System.IO.Path.Combine(dir, baseName + ".md");
                    var suffix = 1;
                    // Avoids overwriting existing files, including earlier files from this export
                    // with the same title. If "Note.md" exists it tries "Note_1.md", then
                    // "Note_2.md".
                    while (File.Exists(filePath))
                        filePath = System.IO.Path.Combine(dir, $"{baseName}_{suffix++}.md");

                    var sb = new StringBuilder();
                    sb.AppendLine($"# {item.Title}");
                    if (!string.IsNullOrWhiteSpace(item.Authors)) sb.AppendLine($"**作者**：{item.Authors}");
                    if (!string.IsNullOrWhiteSpace(item.Year)) sb.AppendLine($"**年份**：{item.Year}");
                    if (!string.IsNullOrWhiteSpace(item.Source)) sb.AppendLine($"**来源**：{item.Source}");
                    if (!string.IsNullOrWhiteSpace(item.CategoryPath)) sb.AppendLine($"**分类**：{item.CategoryPath}");
                    sb.AppendLine();
                    sb.AppendLine(item.Content);

                    // Writes UTF-8 without a byte-order mark.
                    File.WriteAllText(filePath, sb.ToString(), new UTF8Encoding(false));
                    // Counts only successful writes; a failed item is passed over by the empty
                    // catch and the loop goes on.
                    exported++;
                }
                catch (Exception)
                {
                }
            }
        });

        BatchStatusText.Text = $"已导出 {exported} 个文件到 {dir}";
        // Re-enables export only while a selection remains.
        BatchExportBtn.IsEnabled = _selectedIds.Count > 0;

        try
        {
            var psi = new ProcessStartInfo("explorer.exe");
            // Passes the folder as a single argument, so a path with spaces reaches Explorer
            // intact.
            psi.ArgumentList.Add(dir);
            // A failed Explorer launch is ignored and the status text already shows the result.
            Process.Start(psi);
        }
        catch
        {
        }
    }
}
