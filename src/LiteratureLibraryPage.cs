/*
 * Runs the collection tree and the literature detail pane of a WPF page. Collections are fetched
 * from _service and rebuilt into a CollectionNode tree under a synthetic root with Id 0, then
 * reselected after each reload. Tree selection, search, sort and filter events reset
 * _selectedCollectionId or _currentPage and call LoadAsync to reload the grid. Dragging on the
 * tree turns a pointer position into a parent, an index and a status hint before asking the
 * service to move the collection, and batch mode adds check boxes with a count-driven delete
 * button. Grid selection fills the detail pane, then fetches notes, citations and annotations, and
 * drops any result that arrives after the selection has moved on.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Win32;

namespace AcademicPaperAssistant;

public partial class LiteratureLibraryPage : UserControl, IComponentConnector
{
    /// <summary>
    /// Rebuilds both the flat _collections list and _collectionTree from the service. The
    /// _loadingCollections flag makes an overlapping call return at once, and it stops
    /// Collection_Changed from reloading the grid while the tree is being replaced.
    /// </summary>
    private async Task LoadCollectionsAsync(long? selectId = null)
    {
        if (_loadingCollections) return;
        _loadingCollections = true;
        try
        {
            // An explicit selectId wins over the current selection, so callers that have just
            // renamed or moved a collection keep it selected.
            var current = selectId ?? _selectedCollectionId;
            var collections = await _service.GetCollectionsAsync();
            _collections.Clear();
            // Id 0 marks the synthetic root that lists every item. Code throughout this page
            // treats any Id <= 0 as not a real collection.
            _collections.Add(new LiteratureCollection(0, "全部文献", null, 0, 0));
            foreach (var c in collections) _collections.Add(c);

            _collectionTree.Clear();
            var root = new CollectionNode { Id = 0, Name = "全部文献" };
            _collectionTree.Add(root);
            // Nodes are indexed by Id before linking, so a parent is found whatever order the
            // service returns. ToDictionary throws on a duplicate Id, and that exception ends in
            // the catch below.
            var nodes = collections.ToDictionary(c => c.Id, c => new CollectionNode { Id = c.Id, Name = c.Name });
            foreach (var c in collections)
            {
                var node = nodes[c.Id];
                var parent = root;
                // A null or 0 ParentId, or a parent absent from the result, attaches the node to
                // the root. For example, a collection whose parent Id 7 was not returned still
                // appears at top level.
                if (c.ParentId is > 0 && nodes.TryGetValue(c.ParentId.Value, out var p)) parent = p;
                node.Parent = parent;
                // Each new node reports check-box changes so that the batch delete button's count
                // stays current.
                node.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(CollectionNode.IsChecked)) UpdateCollectionBatchUI();
                };
                parent.Children.Add(node);
            }
            // Applies the current batch mode and check visibility to the freshly created nodes.
            ApplyCollectionBatchMode();
            var selected = root;
            // If the wanted Id no longer exists, for example after a delete, selection falls back
            // to the root and _selectedCollectionId becomes null.
            if (current is > 0 && nodes.TryGetValue(current.Value, out var selectedNode)) selected = selectedNode;
            _selectedCollectionId = selected.Id > 0 ? selected.Id : null;
            // The container lookup is queued at Loaded priority, so it runs after the rebuilt tree
            // has had a chance to generate its item containers.
            CollectionTree.Dispatcher.BeginInvoke(() =>
            {
                var item = FindContainer(CollectionTree, selected);
                if (item is not null) item.IsSelected = true;
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch (Exception ex)
        {
            StatusText.Text = "收藏夹加载失败：" + AiErrorPresenter.Friendly(ex.Message);
        }
        finally
        {
            // The queued selection above runs after this reset, so the flag does not suppress a
            // selection change it causes.
            _loadingCollections = false;
        }
    }

    /// <summary>
    /// The root or a non-node value maps to null, which means no collection filter. The handler is
    /// ignored during tree rebuilds and before the control has loaded.
    /// </summary>
    private async void Collection_Changed(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_loadingCollections || !IsLoaded) return;
        _selectedCollectionId = e.NewValue is CollectionNode selected && selected.Id > 0 ? selected.Id : null;
        await LoadAsync();
    }

    private async void RenameCollection_Click(object sender, RoutedEventArgs e)
    {
        // Only real collections (Id > 0) can be renamed; a selected root does nothing.
        if (CollectionTree.SelectedItem is not CollectionNode collection || collection.Id <= 0) return;
        var name = Prompt("重命名收藏夹", "新名称", collection.Name);
        // A cancelled prompt, a blank name or an unchanged name makes no service call.
        if (string.IsNullOrWhiteSpace(name) || name == collection.Name) return;
        try
        {
            // A false result means the service refused the rename. The message shown covers both a
            // same-named sibling and a collection that no longer exists.
            if (!await _service.RenameCollectionAsync(collection.Id, name))
            {
                MessageBox.Show("同级已有同名收藏夹，或收藏夹已不存在。", "重命名收藏夹");
                return;
            }
            // Passing the Id keeps the renamed collection selected after the rebuild.
            await LoadCollectionsAsync(collection.Id);
            StatusText.Text = "已重命名为：" + name;
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "重命名收藏夹失败");
        }
    }

    private async void DeleteCollection_Click(object sender, RoutedEventArgs e)
    {
        if (CollectionTree.SelectedItem is not CollectionNode collection || collection.Id <= 0) return;
        if (MessageBox.Show($"删除收藏夹「{collection.Name}」？\n\n只会删除收藏夹，不会删除文献本身。", "删除收藏夹", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
        try
        {
            await _service.DeleteCollectionAsync(collection.Id);
            // Cleared before reloading, so LoadCollectionsAsync selects the root instead of
            // looking for the deleted Id and LoadAsync lists all items.
            _selectedCollectionId = null;
            await LoadCollectionsAsync();
            await LoadAsync();
            StatusText.Text = "已删除收藏夹：" + collection.Name;
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "删除收藏夹失败");
        }
    }

    /// <summary>
    /// Records where the press started and on which collection, so CollectionTree_MouseMove can
    /// decide when a drag begins.
    /// </summary>
    private void CollectionTree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _collectionDragStart = e.GetPosition(null);
        _collectionDragNode = FindCollectionNode(e.OriginalSource as DependencyObject);
    }

    /// <summary>
    /// Shows or hides check boxes on every node, the root included. Leaving batch mode also
    /// unchecks them all, so stale checks cannot carry into a later batch delete.
    /// </summary>
    private void ApplyCollectionBatchMode()
    {
        foreach (var node in WalkCollections(_collectionTree.FirstOrDefault()))
        {
            node.ShowCheck = _collectionBatchMode;
            if (!_collectionBatchMode) node.IsChecked = false;
        }
        UpdateCollectionBatchUI();
    }

    /// <summary>
    /// Depth-first pre-order walk that yields each parent before its children. A null root yields
    /// nothing, which covers an empty tree.
    /// </summary>
    private static IEnumerable<CollectionNode> WalkCollections(CollectionNode? root)
    {
        if (root is null) yield break;
        yield return root;
        foreach (var child in root.Children)
            foreach (var node in WalkCollections(child))
                yield return node;
    }

    private void ToggleCollectionBatch_Click(object sender, RoutedEventArgs e)
    {
        // Flips batch mode, relabels the toggle button if it exists, and reapplies check
        // visibility to every node.
        _collectionBatchMode = !_collectionBatchMode;
        if (CollectionBatchBtn is not null)
            CollectionBatchBtn.Content = _collectionBatchMode ? "☑ 退出批量" : "☑ 批量";
        ApplyCollectionBatchMode();
        StatusText.Text = _collectionBatchMode ? "勾选要删除的收藏夹，再点「删除选中」。" : "";
    }

    private async void DeleteCheckedCollections_Click(object sender, RoutedEventArgs e)
    {
        // Only checked nodes with Id > 0 count, so a checked root is never sent for deletion.
        var checkedNodes = WalkCollections(_collectionTree.FirstOrDefault())
            .Where(n => n.Id > 0 && n.IsChecked)
            .ToList();
        if (checkedNodes.Count == 0)
        {
            MessageBox.Show("先勾选要删除的收藏夹。", "批量删除收藏夹", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The confirmation names at most five collections. For example, seven checked collections
        // show the first five joined, followed by a suffix signalling more.
        var names = string.Join("、", checkedNodes.Take(5).Select(n => n.Name))
                    + (checkedNodes.Count > 5 ? " 等" : "");
        if (MessageBox.Show($"删除选中的 {checkedNodes.Count} 个收藏夹？\n\n{names}\n\n只删收藏夹，不删文献本身；子收藏夹会移到根级。",
                "批量删除收藏夹", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            // removed is the count the service returns, and the status reports it rather than the
            // number checked.
            var removed = await _service.DeleteCollectionsAsync(checkedNodes.Select(n => n.Id).ToList());
            // The grid reloads here only if it was filtered by a collection that was just deleted;
            // otherwise the current listing stays.
            if (_selectedCollectionId is { } current && checkedNodes.Any(n => n.Id == current))
            {
                _selectedCollectionId = null;
                await LoadAsync();
            }
            await LoadCollectionsAsync();
            StatusText.Text = $"已删除 {removed} 个收藏夹";
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "批量删除收藏夹失败");
        }
    }

    /// <summary>
    /// Returns early while the button reference is null. Outside batch mode the count is 0 and the
    /// button is disabled; inside it, three checked real collections give the label count 3 and
    /// enable the button.
    /// </summary>
    private void UpdateCollectionBatchUI()
    {
        if (DeleteCheckedCollectionsBtn is null) return;
        var count = _collectionBatchMode
            ? WalkCollections(_collectionTree.FirstOrDefault()).Count(n => n.Id > 0 && n.IsChecked)
            : 0;
        DeleteCheckedCollectionsBtn.Content = $"🗑 删除选中 ({count})";
        DeleteCheckedCollectionsBtn.IsEnabled = _collectionBatchMode && count > 0;
    }

    private void CollectionTree_MouseMove(object sender, MouseEventArgs e)
    {
        // A drag starts only while the left button is held and the press began on a real
        // collection.
        if (e.LeftButton != MouseButtonState.Pressed || _collectionDragNode is null || _collectionDragNode.Id <= 0) return;
        var pos = e.GetPosition(null);
        // The drag begins once the pointer moves at least the system minimum on either axis; if
        // both deltas stay below the threshold, it is still a click.
        if (Math.Abs(pos.X - _collectionDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(pos.Y - _collectionDragStart.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        // DoDragDrop blocks until the drop completes. The CollectionNode itself is the payload
        // that CollectionTree_Drop reads back.
        DragDrop.DoDragDrop(CollectionTree, _collectionDragNode, DragDropEffects.Move);
    }

    private void CollectionTree_DragOver(object sender, DragEventArgs e)
    {
        // Only CollectionNode payloads show a move cursor. The event is marked handled so that
        // this effect is the one reported.
        e.Effects = e.Data.GetDataPresent(typeof(CollectionNode)) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private async void CollectionTree_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(CollectionNode)) is not CollectionNode dragged) return;
        if (FindTreeViewItem(e.OriginalSource as DependencyObject)?.DataContext is not CollectionNode target) return;
        if (dragged.Id <= 0) return; // 「全部文献」根不可动
        // Dropping a collection onto itself does nothing.
        if (target.Id == dragged.Id) return;
        // A bound row element is needed because its height is what gets split into drop zones;
        // without one the drop is ignored.
        if (FindCollectionRow(e.OriginalSource as DependencyObject, target) is not { } row) return;

        // The position is taken relative to that row, so the zone depends only on where within the
        // row the drop landed.
        var (dropParent, index, hint) = ResolveCollectionDrop(
            dragged, target, row, e.GetPosition(row));
        try
        {
            // A parent with Id 0, or no parent, becomes null, which means top level. A false
            // result is reported as a move into itself or into one of its own subcollections.
            if (!await _service.MoveCollectionAsync(dragged.Id, dropParent?.Id is > 0 ? dropParent.Id : null, index))
            {
                MessageBox.Show("不能移动到自身或自己的子收藏夹下。", "收藏夹");
                return;
            }
            // Reloading with the dragged Id keeps the moved collection selected.
            await LoadCollectionsAsync(dragged.Id);
            StatusText.Text = hint;
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "移动收藏夹失败");
        }
    }

    /// <summary>
    /// Decides where a dropped collection goes. A drop on the root appends at top level, and the
    /// Into zone appends it as the target's last child. Before and After place it among the
    /// target's siblings, at an index built from IndexExcluding's result. With no parent or a
    /// negative index, it falls back to appending inside the target.
    /// </summary>
    private static (CollectionNode? Parent, int Index, string Hint) ResolveCollectionDrop(
        CollectionNode dragged, CollectionNode target, FrameworkElement row, Point position)
    {
        var zone = CollectionDropTarget.Resolve(position.Y, row.ActualHeight);
        if (target.Id == 0)
            return (null, target.Children.Count, "已移动到收藏夹根级");
        if (zone == CollectionDropZone.Into)
            return (target, target.Children.Count, "已移动到收藏夹：" + target.Name);
        var siblings = target.Parent?.Children;
        if (siblings is null)
            return (target, target.Children.Count, "已移动到收藏夹：" + target.Name);
        var targetIndex = CollectionDropTarget.IndexExcluding(siblings, target, dragged);
        if (targetIndex < 0)
            return (target, target.Children.Count, "已移动到收藏夹：" + target.Name);
        // The index is counted within the target's parent, which is why target.Parent is returned
        // rather than target.
        var insertIndex = CollectionDropTarget.InsertIndex(zone, targetIndex);
        return (target.Parent, insertIndex,
            zone == CollectionDropZone.Before ? $"已插到「{target.Name}」之前" : $"已插到「{target.Name}」之后");
    }

    /// <summary>
    /// Climbs the visual parents from the hit element to the first TreeViewItem and returns null if
    /// it reaches the top without finding one.
    /// </summary>
    private static TreeViewItem? FindTreeViewItem(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is TreeViewItem item) return item;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    /// <summary>
    /// Stops at the enclosing TreeViewItem so that elements of ancestor items are never chosen.
    /// Because row is overwritten at each match, the one kept is the outermost matching element
    /// below that boundary.
    /// </summary>
    private static FrameworkElement? FindCollectionRow(DependencyObject? source, CollectionNode node)
    {
        FrameworkElement? row = null;
        while (source is not null)
        {
            if (source is TreeViewItem) break;
            if (source is FrameworkElement element && ReferenceEquals(element.DataContext, node)) row = element;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return row;
    }

    /// <summary>
    /// Unlike FindTreeViewItem, this skips TreeViewItems whose DataContext is not a CollectionNode
    /// and keeps climbing.
    /// </summary>
    private static CollectionNode? FindCollectionNode(DependencyObject? source)
    {
        while (source is not null)
        {
            if (source is TreeViewItem item && item.DataContext is CollectionNode node) return node;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    private void LiteratureGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // 右键菜单：先右键选中那一行，再弹菜单
        var row = FindVisualAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        if (row?.Item is KnowledgeItem item) LiteratureGrid.SelectedItem = item;
    }

    private static T? FindVisualAncestor<T>(DependencyObject? source) where T : DependencyObject
    {
        while (source is not null)
        {
            if (source is T t) return t;
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        return null;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Clears the full-text cache before reloading, which none of the other reload paths here
        // do.
        InvalidateFullTextCache();
        await LoadAsync();
    }

    private async void Search_Click(object sender, RoutedEventArgs e)
    {
        // Every new query restarts at page 1.
        _currentPage = 1;
        await LoadAsync();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            _currentPage = 1;
            await LoadAsync();
        }
    }

    private async void SearchMode_Changed(object sender, RoutedEventArgs e)
    {
        // Ignored before load and while a load is in progress, so changes made during a load do
        // not start another one.
        if (!IsLoaded || _loading) return;
        _currentPage = 1;
        await LoadAsync();
    }

    private async void Sort_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || _loading) return;
        _currentPage = 1;
        await LoadAsync();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (SearchPlaceholder is null) return;
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async void Filter_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Unlike the sort and mode handlers, this resets the page even when the reload is skipped,
        // so the next load starts at page 1.
        _currentPage = 1;
        if (IsLoaded && !_loading) await LoadAsync();
    }

    /// <summary>
    /// Fills the static parts of the pane immediately, then awaits notes, citations and
    /// annotations. A non-item selection leaves the pane unchanged.
    /// </summary>
    private async void LiteratureGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LiteratureGrid.SelectedItem is not KnowledgeItem item) return;
        _selected = item;
        DetailTitle.Text = string.IsNullOrWhiteSpace(item.Title) ? "(未命名)" : item.Title;

        var parts = new List<string>();
        // Blank metadata fields are skipped, so an item with only authors and a year shows just
        // those two, joined by a middle dot.
        foreach (var p in new[] { item.Authors, item.Year, item.Journal, item.Doi })
            if (!string.IsNullOrWhiteSpace(p)) parts.Add(p!);
        if (item.Rating > 0) parts.Add(item.RatingLabel);
        if (!string.IsNullOrWhiteSpace(item.TagsDisplay)) parts.Add("标签：" + item.TagsDisplay);
        DetailMeta.Text = string.Join(" · ", parts);

        // The abstract falls back to the summary, then to a placeholder.
        DetailAbstract.Text = !string.IsNullOrWhiteSpace(item.AbstractText)
            ? item.AbstractText
            : (string.IsNullOrWhiteSpace(item.Summary) ? "（暂无摘要）" : item.Summary);

        // FilePath takes precedence over Source. A path missing on disk is still shown, with a
        // warning appended.
        var path = string.IsNullOrWhiteSpace(item.FilePath) ? item.Source : item.FilePath;
        DetailPath.Text = string.IsNullOrWhiteSpace(path)
            ? "（无附件路径）"
            : (File.Exists(path) ? path : path + "\n⚠ 文件不存在或已移动，预览/打开会失败");

        UpdateOpenFileButton(item);

        // Placeholders are set before the awaits so the previous item's values are not shown while
        // loading.
        ExcerptBox.Text = "";
        DetailNotes.Text = "正在读取…";
        DetailAnnotations.Text = "正在读取…";
        SetCitationPlaceholder("正在读取…");
        try
        {
            var notes = await _service.GetDerivedNotesAsync(item.Id);
            // If another item was selected during the await, this stale result is discarded.
            if (_selected?.Id != item.Id) return;
            // Lists at most 20 titles; for example, 25 notes show 20 lines plus a line reporting 5
            // more.
            DetailNotes.Text = notes.Count == 0
                ? "（暂无。到知识库中新建笔记/摘录，并把来源指向这篇文献。）"
                : string.Join("\n", notes.Take(20).Select(n => "• " + n.Title))
                  + (notes.Count > 20 ? $"\n…另有 {notes.Count - 20} 条" : "");
        }
        catch (Exception ex)
        {
            DetailNotes.Text = "读取失败：" + AiErrorPresenter.Friendly(ex.Message);
        }

        // These run even after a notes failure, because that failure is caught above.
        await RefreshCitationNetworkAsync();
        await RefreshAnnotationsAsync(item);
    }

    /// <summary>右栏显示这篇文献已有的 PDF 高亮/划线。</summary>
    private async Task RefreshAnnotationsAsync(KnowledgeItem item)
    {
        try
        {
            var annotations = await _service.GetAnnotationsAsync(item.Id);
            // Same stale-selection guard as for notes. Up to 50 entries are listed, each quote is
            // passed through Shorten with 80, and a missing page number shows as a question mark.
            if (_selected?.Id != item.Id) return;
            DetailAnnotations.Text = annotations.Count == 0
                ? "（暂无。在 PDF 预览中选中文字后点「保存选中高亮」。）"
                : string.Join("\n", annotations.Take(50).Select(a => $"• 第 {a.Page?.ToString() ?? "?"} 页：{Shorten(a.Quote, 80)}"))
                  + (annotations.Count > 50 ? $"\n…另有 {annotations.Count - 50} 条，打开预览窗口查看全部" : "");
        }
        catch (Exception ex)
        {
            DetailAnnotations.Text = "读取失败：" + AiErrorPresenter.Friendly(ex.Message);
        }
    }

    /// <summary>按附件类型切换按钮文案/提示，消除「点了没真正预览」的错位预期。</summary>
    private void UpdateOpenFileButton(KnowledgeItem item)
    {
        var path = string.IsNullOrWhiteSpace(item.FilePath) ? item.Source : item.FilePath;
        // The extension is lower-cased, so .PDF matches too. A blank path yields an empty
        // extension and the generic label.
        var ext = string.IsNullOrWhiteSpace(path) ? "" : System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf")
        {
            OpenFileBtn.Content = "📄 预览 PDF";
            OpenFileBtn.ToolTip = "在应用内用 PDF.js 预览，可划词高亮；也可以从预览窗口用系统打开";
        }
        else if (ext is ".doc" or ".docx" or ".xls" or ".xlsx" or ".ppt" or ".pptx")
        {
            OpenFileBtn.Content = "📂 用系统打开";
            OpenFileBtn.ToolTip = "Word/Excel/PPT 不内置查看器，使用系统默认程序打开，保证排版与公式保真";
        }
        else
        {
            OpenFileBtn.Content = "📂 打开文件";
            OpenFileBtn.ToolTip = "使用系统默认程序打开；PDF 会优先使用应用内预览";
        }
    }

    /// <summary>
    /// Resets every detail field and the citation panel to the state shown when nothing is
    /// selected.
    /// </summary>
    private void ShowEmptyDetail()
    {
        DetailTitle.Text = "选择一篇文献";
        DetailMeta.Text = "";
        DetailAbstract.Text = "";
        DetailPath.Text = "";
        DetailNotes.Text = "（暂无）";
        DetailAnnotations.Text = "（暂无）";
        OpenFileBtn.Content = "📂 打开文件";
        SetCitationPlaceholder("（选中文献后加载）");
    }

    private void SetCitationPlaceholder(string text)
    {
        // Replaces the whole citation panel with a single line of gray text.
        CitationNetworkPanel.Children.Clear();
        CitationNetworkPanel.Children.Add(new TextBlock
        {
            Text = text,
            FontSize = 12,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap
        });
    }

    /// <summary>网络面板里任一文献行的「收为文献」按钮。失败时给一句失败原因，不假成功。</summary>
    private async void PromoteExternal_Click(object sender, RoutedEventArgs e)
    {
        // Only buttons whose Tag holds a long id are handled. The button is disabled during the
        // call and re-enabled in finally, whatever the outcome.
        if (sender is not Button { Tag: long candidateId }) return;
        ((Button)sender).IsEnabled = false;
        try
        {
            StatusText.Text = "正在收为文献…";
            var result = await _service.PromoteExternalReferenceAsync(candidateId);
            StatusText.Text = result.Message;
            // Only on success with a positive id does the grid reload, after which FocusItem is
            // called with the new item's id.
            if (result.Success && result.ItemId > 0)
            {
                await LoadAsync();
                FocusItem(result.ItemId);
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "收为文献失败";
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "收为文献", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            ((Button)sender).IsEnabled = true;
        }
    }
}
