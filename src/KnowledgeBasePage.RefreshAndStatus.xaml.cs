/*
 * Keeps the knowledge-base page's stat cards, health and wiki status, dropdown menus and paged
 * card grid in step with the knowledge-base service. RefreshAllAsync snapshots the current filters
 * and gathers stats, processing health, the wiki overview and one page of items off the UI thread.
 * It then applies them in a single dispatcher pass through the Update methods and
 * RefreshCardsFromItems. The health and wiki cards cache their last tuples in _health and
 * _wikiOverview, and the click handlers read those caches to build themed context menus whose
 * items change filters, start a background fix loop or launch wiki compilation. Filter changes
 * reset paging to page one before a debounced refresh, and the fix loop ends with a full refresh.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

public partial class KnowledgeBasePage : UserControl
{
    /// <summary>
    /// Reload pipeline for the whole page. The _refreshing flag drops any call that arrives while a
    /// refresh is in flight, so overlapping requests are skipped rather than queued; the flag is
    /// cleared in finally even if a query throws.
    /// </summary>
    private async Task RefreshAllAsync()
    {
        if (_kb == null || _refreshing) return;
        _refreshing = true;
        try
        {
            // Filter and sort state is copied into locals before any await, so every background
            // query sees one consistent snapshot even if the user changes a filter mid-refresh.
            var anchorFilter = _activeAnchorFilter;
            var categoryFilter = _activeCategoryFilter;
            var typeFilter = _activeTypeFilter;
            var pendingFilter = _activePendingFilter;
            var wikiIds = _activeWikiPendingIds;
            var sort = _sortMode;
            var scopeId = ScopeFilter;

            // The service calls run on the thread pool one after another; each is awaited before
            // the next starts, not in parallel.
            var stats = await Task.Run(() => _kb.GetStats(scopeId));
            var health = await Task.Run(() => _kb.GetProcessingStats(scopeId, true));
            var wiki = await Task.Run(() => WikiCompilerService.GetOverview());
            // The query is built from the snapshot rather than the live fields, so the item page
            // matches the stats gathered above.
            var query = BuildWorkspaceQuery(
                typeFilter, anchorFilter, categoryFilter, pendingFilter, sort, wikiIds, scopeId);
            var (items, totalCount) = await Task.Run(() => _kb.QueryWorkspace(query));

            // All control updates are marshalled to the UI thread at Background priority, so they
            // run after pending input and render work.
            await Dispatcher.InvokeAsync(() =>
            {
                // Intake entries are excluded from the visible count and the result is clamped at
                // zero: Total 12 with Intake 5 shows 7, and Total 3 with Intake 5 shows 0 rather
                // than -2.
                var visibleTotal = Math.Max(0, stats.Total - stats.Intake);
                StatTotal.Text = visibleTotal.ToString();
                StatDocument.Text = stats.Document.ToString();
                StatConcept.Text = stats.Concept.ToString();

                // An empty visible base resets every card to zero and may offer the leftover wiki
                // cleanup, instead of showing health and wiki numbers.
                if (visibleTotal == 0)
                {
                    ApplyZeroStats();
                }
                else
                {
                    // Re-arms the one-shot cleanup prompt so it can appear again if the base later
                    // becomes empty.
                    _wikiCleanupPrompted = false;
                    UpdateHealthBar(health);
                    UpdateWikiCard(wiki);
                }
                // Navigation, chips, cards and the scope hint are refreshed on both branches,
                // after the stat cards.
                RefreshCategoryNav();
                RefreshFilterChips();
                RefreshCardsFromItems(items, totalCount);
                UpdateScopeHint();
            }, System.Windows.Threading.DispatcherPriority.Background);
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// Synchronous, stats-only variant of the refresh that queries on the calling thread. With no
    /// knowledge base loaded it falls back to an all-zero tuple, which makes the visible total 0
    /// and leads straight to ApplyZeroStats.
    /// </summary>
    private void UpdateStats()
    {
        var stats = _kb?.GetStats(ScopeFilter) ?? (0, 0, 0, 0, 0, 0, 0, 0);
        var visibleTotal = Math.Max(0, stats.Total - stats.Intake);
        StatTotal.Text = visibleTotal.ToString();
        StatDocument.Text = stats.Document.ToString();
        StatConcept.Text = stats.Concept.ToString();

        if (visibleTotal == 0)
        {
            ApplyZeroStats();
        }
    }

    /// <summary>
    /// Resets the stat, health and wiki cards to zero and hides the wiki status bar. It then
    /// offers, once until re-armed by a non-empty refresh, to move leftover wiki page files into a
    /// timestamped backup folder and delete their records.
    /// </summary>
    private void ApplyZeroStats()
    {
        StatTotal.Text = "0";
        StatDocument.Text = "0";
        StatConcept.Text = "0";
        UpdateHealthBar((0, 0, 0, 0, 0));
        UpdateWikiCard((0, 0, 0, null));
        WikiStatusBar.Visibility = Visibility.Collapsed;

        // 知识库为空但磁盘上残留 Wiki 页面时，提示备份并清理这些遗留页面。
        if (ScopeFilter != null || _wikiCleanupPrompted || _kb == null) return;
        if (!Dispatcher.CheckAccess()) return;  // 防御：只在 UI 线程 MessageBox
        var wikiPages = _kb.GetWikiPages(null);
        if (wikiPages.Count == 0) return;
        // The flag is set before the dialog opens and stays set whatever the user answers, so
        // later refreshes do not raise the question again.
        _wikiCleanupPrompted = true;

        // The default button is No, so pressing Enter leaves the pages untouched.
        var answer = MessageBox.Show(
            $"知识库当前没有可显示的条目，但磁盘上仍有 {wikiPages.Count} 个 Wiki 页面。\n\n" +
            $"是否备份并清理这些遗留页面？\n备份目录：{Path.Combine(WikiPaths.Dir, ".trash")}",
            "清理遗留 Wiki",
            MessageBoxButton.YesNo, MessageBoxImage.Question,
            MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return;

        // Each cleanup gets its own folder under .trash, named by local time to the second, so
        // repeated cleanups do not overwrite earlier backups.
        var backup = Path.Combine(
            WikiPaths.Dir, ".trash", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
        try { Directory.CreateDirectory(backup); }
        catch (Exception) { return; }  // 无法建备份目录时保留全部页面

        var removed = 0;
        foreach (var page in wikiPages)
        {
            try
            {
                // A page whose file is already missing is still deleted from the store; only files
                // that exist are moved.
                var path = WikiPaths.PathFor(page.Slug);
                if (File.Exists(path))
                {
                    var backupTarget = Path.Combine(backup, Path.GetFileName(path));
                    // If two pages map to the same file name, the later one is renamed with its
                    // page id. For example, if topic.md is already in the backup, page 42 is saved
                    // as topic_42.md.
                    if (File.Exists(backupTarget))
                        backupTarget = Path.Combine(
                            backup, $"{Path.GetFileNameWithoutExtension(path)}_{page.Id}.md");
                    // The record is deleted only after the move succeeds; if the move throws, the
                    // catch skips the delete and that page stays in the store.
                    File.Move(path, backupTarget);
                }
                _kb.DeleteWikiPage(page.Id);
                removed++;
            }
            catch (Exception) { /* 单个失败不影响其它页 */ }
        }
    }

    // ==================== 状态栏 ====================

    private void UpdateHealthBar((int needEmbed, int needCategory, int needSummary, int failedSummary, int lowQuality) h)
    {
        // Cached so HealthCard_Click can build its menu counts without re-querying.
        _health = h;
        // The pending total sums four of the five counters, and failed summaries go into the label
        // instead. For example, (3, 1, 0, 2, 4) shows 8 pending with a failure note of 2.
        StatPending.Text = (h.needEmbed + h.needCategory + h.needSummary + h.lowQuality).ToString();
        // Any failed summary takes precedence over the quiet or busy colouring below.
        if (h.failedSummary > 0)
        {
            StatPendingLabel.Text = $"待处理 · ⚠失败{h.failedSummary}";
            StatPendingLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xB9, 0x1C, 0x1C));
        }
        else
        {
            StatPendingLabel.Text = "待处理";
            // Quiet means nothing at all is pending, which picks the muted brush; otherwise the
            // label uses the same accent brush that marks an active health filter.
            var quiet = h.needEmbed + h.needCategory + h.needSummary + h.lowQuality == 0;
            StatPendingLabel.Foreground = new SolidColorBrush(quiet
                ? Color.FromRgb(0x8A, 0x84, 0x99)
                : Color.FromRgb(0xD9, 0x77, 0x06));
        }
        // Called last, so the border reflects the current pending filter each time the counts
        // change.
        UpdateHealthFilterVisual();
    }

    /// <summary>
    /// While a pending filter is active, the health card gets a thicker accent border, so the card
    /// itself shows that the grid is filtered.
    /// </summary>
    private void UpdateHealthFilterVisual()
    {
        var hasFilter = _activePendingFilter != null;
        HealthCard.BorderBrush = hasFilter
            ? new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06))
            : new SolidColorBrush(Color.FromRgb(0xE8, 0xE0, 0xF0));
        HealthCard.BorderThickness = new Thickness(hasFilter ? 2 : 1);
    }

    private void UpdateWikiCard((int pages, int dirtyEntries, int dirtyDomains, DateTime? lastCompiled) ov)
    {
        // Cached for CardWiki_Click and HealthCard_Click, which read the dirty-entry count (Item2)
        // and the dirty-category count (Item3).
        _wikiOverview = ov;
        StatWiki.Text = ov.pages.ToString();
        // The label switches on dirty categories, not dirty entries; entry counts appear only in
        // the tooltip.
        if (ov.dirtyDomains > 0)
        {
            WikiCardLabel.Text = $"待编译 {ov.dirtyDomains} 分类";
            WikiCardLabel.Foreground = new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x06));
            CardWiki.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xE0, 0xF0));
        }
        else
        {
            WikiCardLabel.Text = "百科页数";
            WikiCardLabel.Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x84, 0x99));
            CardWiki.BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xE0, 0xF0));
        }
        CardWiki.BorderThickness = new Thickness(1);
        // The tooltip has three parts: the page count, the last compile time or a not-yet-compiled
        // note, and a summary of pending work.
        CardWiki.ToolTip =
            $"Wiki 百科：{ov.pages} 页\n" +
            (ov.lastCompiled is { } lc ? $"最后编译：{lc:yyyy-MM-dd HH:mm}\n" : "尚未编译\n") +
            (ov.dirtyDomains > 0
                ? $"待编译：{ov.dirtyDomains} 个分类（{ov.dirtyEntries} 条变更）"
                : "所有分类均已编译");
    }

    // ==================== 状态卡 → 下拉 ====================

    private void CardWiki_Click(object sender, MouseButtonEventArgs e)
    {
        // The menu is rebuilt on every click from the cached overview, so its counts are those of
        // the last refresh, not live values.
        var menu = ThemedMenu(CardWiki);
        var show = new MenuItem { Header = MenuRow("📖", "浏览百科") };
        show.Click += (_, _) => ShowWiki_Click(CardWiki, new RoutedEventArgs());
        menu.Items.Add(show);
        // Disabled when the cached dirty-entry count is zero. The click still re-reads the pending
        // ids, since they may have changed since that refresh.
        var browse = new MenuItem
        {
            Header = MenuRow("🔎", "查看待编译条目", _wikiOverview.Item2),
            IsEnabled = _wikiOverview.Item2 > 0,
        };
        browse.Click += (_, _) =>
        {
            var ids = WikiCompilerService.GetPendingItemIds();
            if (ids.Count == 0)
            {
                MessageBox.Show("当前没有待编译的条目。", "Wiki",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Browsing wiki-pending items replaces the health pending filter instead of combining
            // with it, and paging restarts at page one.
            _activeWikiPendingIds = ids;
            _activePendingFilter = null;
            _currentPage = 1;
            RefreshFilterChips();
            DebouncedFilterRefresh();
        };
        menu.Items.Add(browse);
        menu.Items.Add(MenuSeparator());
        // Unlike the browse item, incremental compile stays enabled; its badge shows the cached
        // dirty-category count.
        var inc = new MenuItem { Header = MenuRow("⚡", "增量编译待变更分类", _wikiOverview.Item3) };
        inc.Click += (_, _) => RunWikiCompile(CompileWikiBtn, force: false);
        menu.Items.Add(inc);
        // Full compile asks for confirmation before running, because it rebuilds every category.
        var full = new MenuItem { Header = MenuRow("♻", "全量编译（消耗较多积分）") };
        full.Click += (_, _) => ConfirmAndRun("全量编译Wiki", "将重新编译所有分类的 Wiki 页面，消耗积分较多",
            () => RunWikiCompile(CompileWikiBtn, force: true));
        menu.Items.Add(full);
        menu.IsOpen = true;
    }

    // ==================== 菜单视觉工厂（走主题资源） ====================

    private static Style? MenuStyle(string key)
        => (Style?)Application.Current.Resources[key];

    /// <summary>
    /// A missing resource key yields null, so styles fall back to the default and brushes are left
    /// unset.
    /// </summary>
    private static Brush? MenuBrush(string key)
        => (Brush?)Application.Current.Resources[key];

    /// <summary>
    /// Menus open below the clicked card; callers add their items and then set IsOpen.
    /// </summary>
    private static ContextMenu ThemedMenu(FrameworkElement target)
    {
        var menu = new ContextMenu { PlacementTarget = target, Placement = PlacementMode.Bottom };
        menu.Style = MenuStyle("AppContextMenuStyle");
        return menu;
    }

    private static Separator MenuSeparator()
        => new() { Style = MenuStyle("AppMenuSeparatorStyle") };

    /// <summary>
    /// Group headings are plain MenuItems set apart only by their style.
    /// </summary>
    private static MenuItem MenuGroup(string label)
        => new() { Header = label, Style = MenuStyle("AppMenuGroupLabelStyle") };

    /// <summary>菜单行：图标 · 标签 · [计数胶囊] · [选中标记]</summary>
    private static FrameworkElement MenuRow(string icon, string label, int? count = null, bool selected = false)
    {
        // Four columns: the icon (auto), the label (remaining width), an optional count badge
        // (auto) and a fixed 20-unit slot for the check mark. The fixed slot keeps labels aligned
        // whether or not a row is selected.
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });

        var iconText = new TextBlock
        {
            Text = icon,
            FontSize = 13,
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(iconText, 0);
        grid.Children.Add(iconText);

        // Labels longer than 420 units are cut with an ellipsis, which bounds the menu width.
        var labelText = new TextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 420,
        };
        Grid.SetColumn(labelText, 1);
        grid.Children.Add(labelText);

        // A null count omits the badge, while zero still shows a badge reading 0. N0 adds culture
        // group separators, so 1234 shows as 1,234 under en-US.
        if (count != null)
        {
            var badge = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = MenuBrush("BadgeBackground"),
                BorderBrush = MenuBrush("BorderColor"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(8, 1, 8, 1),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = count.Value.ToString("N0"),
                    FontSize = 11,
                    Foreground = MenuBrush("SecondaryText"),
                },
            };
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }

        // The check column exists in every row; unselected rows simply leave it empty.
        if (selected)
        {
            var check = new TextBlock
            {
                Text = "✔",
                FontSize = 11,
                Foreground = MenuBrush("AccentColor"),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(check, 3);
            grid.Children.Add(check);
        }
        return grid;
    }

    /// <summary>
    /// Adds one pending-filter row. A row with a zero count is disabled unless it is the active
    /// filter, so the active filter can always be clicked again to toggle it off through
    /// ApplyPendingFilter.
    /// </summary>
    private MenuItem FilterItem(ContextMenu menu, string icon, string label, int count, string pending)
    {
        var active = _activePendingFilter == pending;
        var item = new MenuItem { Header = MenuRow(icon, label, count, selected: active), IsEnabled = count > 0 || active };
        if (active)
        {
            item.Background = MenuBrush("AccentSoft");
            item.Foreground = MenuBrush("AccentColor");
        }
        item.Click += (_, _) => ApplyPendingFilter(pending);
        menu.Items.Add(item);
        return item;
    }

    // ==================== 状态栏 → 待处理下拉 ====================

    private void HealthCard_Click(object sender, MouseButtonEventArgs e)
    {
        // The five counts come from the cached _health tuple in field order: unembedded,
        // uncategorized, unsummarized, failed summaries, low quality.
        var menu = ThemedMenu(HealthCard);
        menu.Items.Add(MenuGroup("按类型筛选"));
        FilterItem(menu, "🕳", "未索引（无向量）", _health.Item1, "unembedded");
        FilterItem(menu, "🏷", "未分类", _health.Item2, "uncategorized");
        FilterItem(menu, "📝", "未摘要", _health.Item3, "unsummarized");
        FilterItem(menu, "⚠", "摘要失败（可重试）", _health.Item4, "summary_failed");
        FilterItem(menu, "🗑", "低质待审查（已排除搜索）", _health.Item5, "lowquality");

        menu.Items.Add(MenuSeparator());
        menu.Items.Add(MenuGroup("批量操作"));

        var fix = new MenuItem { Header = MenuRow("⚡", "一键处理（补全索引 / 分类 / 摘要）") };
        fix.Click += (_, _) => RunHealthFix();
        menu.Items.Add(fix);

        var retry = new MenuItem { Header = MenuRow("♻", "重试摘要失败项", _health.Item4) };
        // The fix starts only when at least one failed summary was reset, and RunHealthFix still
        // asks for confirmation. With no knowledge base the count falls back to 0 and the
        // information box is shown.
        retry.Click += (_, _) =>
        {
            if ((_kb?.ResetFailedSummaries() ?? 0) > 0)
                RunHealthFix();
            else
                MessageBox.Show("没有需要重试的摘要失败项。", "摘要失败项",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        };
        menu.Items.Add(retry);

        var compileWiki = new MenuItem { Header = MenuRow("📖", "编译待变更分类", _wikiOverview.Item3) };
        // Re-reads the overview at click time instead of trusting the cached badge, so a stale
        // count cannot start a compile with nothing to do.
        compileWiki.Click += (_, _) =>
        {
            if (WikiCompilerService.GetOverview().Item3 == 0)
            {
                MessageBox.Show("所有分类均已编译，无需编译。", "Wiki 编译",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            RunWikiCompile(CompileWikiBtn, force: false);
        };
        menu.Items.Add(compileWiki);

        // The clear row is offered only while a pending filter is active.
        if (_activePendingFilter != null)
        {
            menu.Items.Add(MenuSeparator());
            var clear = new MenuItem { Header = MenuRow("✖", "清除待处理筛选") };
            clear.Click += (_, _) => ApplyPendingFilter(null);
            menu.Items.Add(clear);
        }
        menu.IsOpen = true;
    }

    private void ApplyPendingFilter(string? tag)
    {
        // Null clears the filter, picking the active tag again toggles it off, and any other tag
        // replaces it. With unsummarized active, clicking unsummarized gives null and clicking
        // lowquality gives lowquality.
        _activePendingFilter = tag == null ? null : _activePendingFilter == tag ? null : tag;
        _currentPage = 1;
        RefreshFilterChips();
        DebouncedFilterRefresh();
    }

    // ==================== 待处理修复（后台，可取消） ====================

    private void RunHealthFix()
    {
        // A non-null _processingCts marks a run in progress, so a second request is ignored rather
        // than starting a parallel loop.
        if (_processingCts != null || _kb == null) return;
        var answer = MessageBox.Show(
            "将自动为所有条目补全：向量索引（免费）、分类与摘要（消耗积分）。\n\n是否继续？",
            "一键处理待办", MessageBoxButton.OKCancel, MessageBoxImage.Question);
        if (answer != MessageBoxResult.OK) return;
        // Fire-and-forget: the task handles its own exceptions and its cleanup in its finally
        // block.
        _ = RunHealthFixAsync();
    }

    private async Task RunHealthFixAsync()
    {
        // The token source created here is disposed in finally; its presence is what RunHealthFix
        // checks.
        _processingCts = new CancellationTokenSource();
        var ct = _processingCts.Token;
        ShowProcessingStatus("⚡", "正在一键处理待办", "补全索引 / 分类 / 摘要...", true);
        // These Progress objects are created on the UI thread and post their reports back to it.
        // The per-round message inside the loop instead calls OnProcessingProgress directly from
        // the pool thread, and embedding messages carry zero counts.
        var prog = new Progress<(string, int, int)>(OnProcessingProgress);
        var embedProg = new Progress<string>(m => OnProcessingProgress((m, 0, 0)));
        try
        {
            await Task.Run(async () =>
            {
                // 循环多轮直到全部处理完；一轮无进展则收手，剩余留待下次。
                for (var round = 0; round < 500 && !ct.IsCancellationRequested; round++)
                {
                    // The cache is invalidated at the start of each round, so the stats include
                    // what the previous round wrote. At most 500 rounds run.
                    KnowledgeBaseService.InvalidateCache();
                    var st = _kb!.GetProcessingStats(null, false);
                    // Low-quality items are not counted, so they never keep the loop going.
                    var pending = st.EmbeddingPending + st.CategoryPending + st.SummaryPending;
                    if (pending == 0) break;

                    OnProcessingProgress(($"剩余待处理 {pending}", 0, 0));
                    // The steps run in a fixed order, embedding then categorizing then
                    // summarizing, and cancellation is checked between them.
                    await _kb.BatchEmbedAsync(embedProg, ct);
                    if (ct.IsCancellationRequested) break;

                    await KnowledgeBaseService.AutoCategorizeAsync(false, 0.7f, prog, ct);
                    if (ct.IsCancellationRequested) break;

                    await KnowledgeBaseService.GenerateSummariesAsync(30, false, prog, ct);

                    var after = _kb.GetProcessingStats(null, false);
                    // Progress means a drop in the three pending counts. A round that goes from 40
                    // to 40 stops the loop, while 40 to 25 runs another round.
                    if ((after.EmbeddingPending + after.CategoryPending + after.SummaryPending) >= pending)
                        break;  // 本轮无进展 → 收手
                }
            }, ct);
        }
        catch (OperationCanceledException) { /* 用户中止 */ }
        catch (Exception) { }
        finally
        {
            // This cleanup runs on every exit, whether by cancellation, error or completion. The
            // pending filter is cleared before the full refresh.
            _processingCts.Dispose();
            _processingCts = null;
            HideProcessingStatus();
            _activePendingFilter = null;
            RefreshAll();
        }
    }

    // ==================== 卡片网格 ====================

    private void RefreshCards()
    {
        // Synchronous reload of the current page that uses the live filter fields and treats
        // whitespace-only search text as no search. Unlike RefreshAllAsync it leaves the stat
        // cards alone, and it returns silently when called off the UI thread.
        if (_kb == null) return;
        if (!Dispatcher.CheckAccess()) return;
        try
        {
            ClearCardCheckboxes();

            var search = string.IsNullOrWhiteSpace(SearchBox?.Text) ? null : SearchBox.Text;
            var (pageItems, totalCount) = _kb.GetItemsPaged(
                _currentPage, _pageSize,
                _activeTypeFilter, null, search,
                _activeAnchorFilter, _activeCategoryFilter,
                _activePendingFilter, _sortMode, _activeWikiPendingIds,
                ScopeFilter, true);
            RefreshCardsFromItems(pageItems, totalCount);
        }
        catch (Exception) { /* 刷新失败静默 */ }
    }

    /// <summary>
    /// Renders one page of items into the card collections and updates the pager; it does nothing
    /// when called off the UI thread.
    /// </summary>
    private void RefreshCardsFromItems(List<KnowledgeItem> pageItems, int totalCount)
    {
        if (!Dispatcher.CheckAccess()) return;
        try
        {
            _totalItemCount = totalCount;
            // There is always at least one page, and the current page is clamped into range. For
            // example, 45 items at page size 20 give 3 pages, so page 5 becomes page 3.
            var totalPages = Math.Max(1, (int)Math.Ceiling(totalCount / (double)_pageSize));
            if (_currentPage > totalPages) _currentPage = totalPages;

            // Relation counts for the whole page come from one call; an empty page or a missing
            // service skips the query.
            var relCounts = _kb != null && pageItems.Count > 0
                ? _kb.GetRelationCounts(pageItems.Select(i => i.Id))
                : new Dictionary<long, int>();

            ClearCardCheckboxes();
            _cardItems.Clear();
            _visibleItems.Clear();

            // An empty page shows the general empty-state panel only when no filter or search is
            // active; when filtered, a hint text is placed in the grid instead.
            if (pageItems.Count == 0)
            {
                var filtered = _activeTypeFilter != null || _activeAnchorFilter
                    || _activeCategoryFilter != null || _activePendingFilter != null
                    || _activeWikiPendingIds != null
                    || !string.IsNullOrWhiteSpace(SearchBox?.Text);
                EmptyStatePanel.Visibility = filtered ? Visibility.Collapsed : Visibility.Visible;
                // The hint follows precedence: a known pending tag first, then any other pending
                // tag, then the type filter, then the search text, otherwise a generic message.
                var emptyHint = _activePendingFilter switch
                {
                    "unembedded" => "🎉 没有未索引的条目",
                    "uncategorized" => "🎉 没有未分类的条目",
                    "unsummarized" => "🎉 没有未摘要的条目",
                    "summary_failed" => "🎉 没有摘要失败的条目",
                    "lowquality" => "🎉 没有待审查的低质条目",
                    not null => "暂无条目",
                    _ when _activeTypeFilter != null => "该类型下暂无条目",
                    _ when !string.IsNullOrWhiteSpace(SearchBox?.Text) =>
                        "未找到与「" + SearchBox.Text + "」相关的条目",
                    _ => "暂无条目",
                };
                if (filtered)
                {
                    _cardItems.Add(new TextBlock
                    {
                        Text = emptyHint,
                        FontSize = 15,
                        Foreground = new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)),
                        Margin = new Thickness(40, 60, 0, 0),
                        Width = 400,
                    });
                }
            }
            else
            {
                EmptyStatePanel.Visibility = Visibility.Collapsed;
                _visibleItems.AddRange(pageItems);
                foreach (var item in pageItems)
                {
                    // Items with no relation entry get 0 through GetValueOrDefault.
                    var card = MakeCard(item, relCounts.GetValueOrDefault(item.Id));
                    _cardItems.Add(card);
                }
            }

            PageInfoText.Text = $"第 {_currentPage}/{totalPages} 页 · 共 {totalCount} 条";
            PagePrevBtn.IsEnabled = _currentPage > 1;
            PageNextBtn.IsEnabled = _currentPage < totalPages;
            // Selects the page-size entry whose text equals the current size; if none matches, the
            // selection becomes null.
            PageSizeCombo.SelectedItem = PageSizeCombo.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => i.Content.ToString() == _pageSize.ToString());
        }
        catch (Exception) { /* 刷新失败静默 */ }
    }
}
