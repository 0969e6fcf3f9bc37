/*
 * Handles the knowledge base page's scope (分区) features and its filter controls: the watch-scope
 * choice, the scope picker and scope advice in the edit modal, a retrieval diagnostic overlay,
 * per-scope search parameters, the slash-separated category tree, the active-filter chips and the
 * main refresh pass. Most handlers follow the same sequence: they update a filter field, reset
 * `_currentPage` to 1, rebuild the chips and call `DebouncedFilterRefresh`.
 * `_suppressFilterEvents` is raised while code fills combos or sets toggles itself, so the
 * matching change handlers ignore those writes and do not refresh twice. The diagnostic run keeps
 * one `CancellationTokenSource` in `_diagCts`, which closing the overlay or starting a new run
 * cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage : UserControl
    {
        private void WatchScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection changes made while the suppress flag is up are ignored, so
            // repopulating the combo never writes the watch config.
            if (_suppressFilterEvents) return;
            if (WatchScopeCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string key) return;
            var cfg = _watchService?.Config;
            // Nothing is saved when there is no watch service or when the chosen key is already
            // stored, so reselecting the same item causes no disk write.
            if (cfg == null || cfg.ScopeKey == key) return;
            cfg.ScopeKey = key;
            cfg.Save();
        }

        // ==================== 分区归属 ====================

        private long DefaultNewScopeId =>
            _kb?.GetScopeId(_activeScopeKey == "all" ? null : _activeScopeKey) ?? 0;

        /// <summary>
        /// Rebuilds the modal's scope list and tags each item with its numeric scope Id. The item
        /// whose Id equals scopeId is selected, or the first one if none match, or nothing (-1) if
        /// the list is empty. Example: scopes with Ids 3, 7, 9 and scopeId 7 select index 1, and
        /// scopeId 42 selects index 0.
        /// </summary>
        private void FillModalScope(long scopeId)
        {
            ModalScope.Items.Clear();
            var scopes = _kb?.GetScopes() ?? new List<KnowledgeScope>();
            int selected = 0;
            for (int i = 0; i < scopes.Count; i++)
            {
                ModalScope.Items.Add(new ComboBoxItem { Content = $"{ScopeIcon(scopes[i].Key)} {scopes[i].Name}", Tag = scopes[i].Id });
                if (scopes[i].Id == scopeId) selected = i;
            }
            ModalScope.SelectedIndex = scopes.Count == 0 ? -1 : selected;
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the tag is not a long, the same value the scope
        /// lookups use for "no scope".
        /// </summary>
        private long ModalScopeId => ModalScope.SelectedItem is ComboBoxItem item && item.Tag is long id ? id : 0L;

        /// <summary>
        /// Falls back to "未知" when there is no knowledge base or no scope carries that Id.
        /// </summary>
        private string ScopeNameOfId(long scopeId) =>
            _kb?.GetScopes().FirstOrDefault(s => s.Id == scopeId)?.Name ?? "未知";

        // ==================== 归属建议 ====================

        private void UpdateScopeAdvice(string content, string fileName, string doi, string journal, string volumePages, string arxivId, long currentScopeId)
        {
            // The advice key is cleared first, so every early return below leaves
            // ScopeAdvice_Click with nothing stale to apply.
            _scopeAdviceKey = null;
            var advice = KnowledgeScopeAdvisor.Advise(content, fileName, doi, journal, volumePages, arxivId);
            if (!advice.HasSuggestion) { ModalScopeAdviceRow.Visibility = Visibility.Collapsed; return; }

            // A result of 0 covers both a missing knowledge base and a suggested scope that has no
            // Id in the library.
            var targetId = _kb?.GetScopeId(advice.ScopeKey) ?? 0;
            // 建议的分区在库内没有 ID，或当前已经选中该分区：不显示建议
            if (targetId == 0 || targetId == currentScopeId)
            {
                ModalScopeAdviceRow.Visibility = Visibility.Collapsed;
                return;
            }

            // Only the scope key is remembered; ScopeAdvice_Click resolves it to an Id again when
            // the user accepts.
            _scopeAdviceKey = advice.ScopeKey;
            ModalScopeAdvice.Text = $"归属建议：这份内容更像「{ScopeNameOf(advice.ScopeKey)}」资料（{advice.Basis}）；" +
                                    $"当前选的「{ScopeNameOfId(currentScopeId)}」。换分区会按新策略重新分块。";
            ModalScopeAdviceRow.Visibility = Visibility.Visible;
        }

        /// <summary>采纳归属建议：把下拉切到建议的分区，并收起建议行。</summary>
        private void ScopeAdvice_Click(object sender, RoutedEventArgs e)
        {
            var key = _scopeAdviceKey;
            if (key == null) return;
            // Looks up the item whose long tag equals the suggested Id. If no item matches, the
            // selection stays as it was, but the advice is still dismissed.
            var targetId = _kb?.GetScopeId(key) ?? 0;
            for (int i = 0; i < ModalScope.Items.Count; i++)
                if (ModalScope.Items[i] is ComboBoxItem item && item.Tag is long id && id == targetId)
                {
                    ModalScope.SelectedIndex = i;
                    break;
                }
            _scopeAdviceKey = null;
            ModalScopeAdviceRow.Visibility = Visibility.Collapsed;
        }

        // ==================== 检索诊断（开发工具）====================

        private void DiagBtn_Click(object sender, RoutedEventArgs e)
        {
            // The diagnostic opens with whatever is in the main search box and runs at once if
            // that text is not blank; otherwise the query box takes focus.
            DiagQuery.Text = SearchBox.Text ?? "";
            FillDiagScopes();
            DiagOverlay.Visibility = Visibility.Visible;
            if (!string.IsNullOrWhiteSpace(DiagQuery.Text)) _ = RunDiagAsync();
            else DiagQuery.Focus();
        }

        private void CloseDiag_Click(object sender, RoutedEventArgs e) => CloseDiag();

        private void CloseDiag()
        {
            // Cancelling the in-flight run makes RunDiagAsync fall into its cancellation branch
            // and show "已取消".
            _diagCts?.Cancel();
            DiagOverlay.Visibility = Visibility.Collapsed;
        }

        private void DiagQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) _ = RunDiagAsync();
            else if (e.Key == Key.Escape) CloseDiag();
        }

        private void RunDiag_Click(object sender, RoutedEventArgs e) => _ = RunDiagAsync();

        private void FillDiagScopes()
        {
            // The first entry is the "all" sentinel, and every other entry is tagged with its
            // scope key. The active page scope is preselected, with the "all" entry as fallback.
            // The string cast holds because every tag added here is a string.
            if (_kb == null) return;
            DiagScopeCombo.Items.Clear();
            DiagScopeCombo.Items.Add(new ComboBoxItem { Content = "🌐 全部分区", Tag = "all" });
            foreach (var s in _kb.GetScopes())
                DiagScopeCombo.Items.Add(new ComboBoxItem { Content = $"{ScopeIcon(s.Key)} {s.Name}", Tag = s.Key });
            for (int i = 0; i < DiagScopeCombo.Items.Count; i++)
                if (DiagScopeCombo.Items[i] is ComboBoxItem c && (string)c.Tag == _activeScopeKey)
                { DiagScopeCombo.SelectedIndex = i; return; }
            DiagScopeCombo.SelectedIndex = 0;
        }

        /// <summary>跑一次检索并渲染漏斗轨迹。</summary>
        private async Task RunDiagAsync()
        {
            // Empty or whitespace-only queries stop here with a prompt and never touch the
            // cancellation source.
            var query = DiagQuery.Text?.Trim() ?? "";
            if (query.Length == 0) { DiagStatus.Text = "先输入查询词"; return; }
            // The "all" entry maps to a null scope key, which is passed to the search as "no scope
            // restriction".
            var scopeKey = DiagScopeCombo.SelectedItem is ComboBoxItem c && c.Tag is string k && k != "all" ? k : null;
            // Unparsable or non-positive input falls back to 5, so "abc" or "0" both give topK =
            // 5. No upper bound is applied here, unlike the 1–20 rule in the scope settings.
            if (!int.TryParse(DiagTopK.Text, out var topK) || topK <= 0) topK = 5;

            DiagRunBtn.IsEnabled = false;
            DiagStatus.Text = "正在检索…";
            DiagOutput.Text = "";
            // Any previous run is cancelled and its source disposed before the new one is stored,
            // so at most one diagnostic search is live at a time.
            _diagCts?.Cancel();
            _diagCts?.Dispose();
            var cts = new CancellationTokenSource();
            _diagCts = cts;
            try
            {
                // The trace object is handed to the search, which fills it with the retrieval
                // funnel; it is rendered only after the search completes.
                var trace = new RetrievalTrace();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Task.Run moves the search off the UI thread and unwraps its returned task. The
                // token given to Task.Run only stops the work from starting, while the search
                // itself observes cts.Token.
                var results = await Task.Run(() =>
                    new HybridRAGService().HybridSearchAsync(query, topK, cts.Token, scopeKey, trace), cts.Token);
                sw.Stop();

                var sb = new System.Text.StringBuilder();
                sb.Append(trace.Render());
                sb.AppendLine();
                sb.AppendLine($"━━ 交给调用方的 {results.Count} 条 ━━");
                if (results.Count == 0) sb.AppendLine("（空）");
                for (int i = 0; i < results.Count; i++)
                {
                    var r = results[i];
                    // Results are numbered from 1, labelled by their item or wiki ids, and shown
                    // with the score to four decimals.
                    sb.AppendLine($"{i + 1}. {RetrievalTrace.IdLabel(r.ItemId, r.WikiPageId, r.WikiKind)} {r.Title}  score={r.Score:F4}");
                }
                DiagOutput.Text = sb.ToString();
                // The elapsed time covers thread-pool scheduling as well as the search, e.g. "3 条
                // · 412ms".
                DiagStatus.Text = $"{results.Count} 条 · {sw.Elapsed.TotalMilliseconds:F0}ms";
            }
            catch (OperationCanceledException)
            {
                DiagStatus.Text = "已取消";
                DiagOutput.Text = "";
            }
            catch (Exception ex)
            {
                DiagStatus.Text = "";
                // Any other failure clears the status and shows the exception message passed
                // through AiErrorPresenter.Friendly.
                DiagOutput.Text = AiErrorPresenter.Friendly(ex.Message);
            }
            finally
            {
                DiagRunBtn.IsEnabled = true;
                cts.Dispose();
                // The field is cleared only if it still points at this run's source. A newer run
                // may already have replaced it, and its source must stay reachable for cancelling.
                if (ReferenceEquals(_diagCts, cts)) _diagCts = null;
            }
        }

        // ==================== 分区参数 ====================

        private void ScopeSettings_Click(object sender, RoutedEventArgs e)
        {
            FillScopeSettings();
            ScopeSetOverlay.Visibility = Visibility.Visible;
        }

        private void CloseScopeSettings_Click(object sender, RoutedEventArgs e) => ScopeSetOverlay.Visibility = Visibility.Collapsed;

        private void FillScopeSettings()
        {
            if (_kb == null) return;
            // Flag raised so clearing and reselecting the combo does not call LoadScopeParams on
            // each change; it is called once, explicitly, at the end.
            _suppressFilterEvents = true;
            ScopeSetCombo.Items.Clear();
            int selected = 0, idx = 0;
            foreach (var s in _kb.GetScopes())
            {
                ScopeSetCombo.Items.Add(new ComboBoxItem { Content = $"{ScopeIcon(s.Key)} {s.Name}", Tag = s.Key });
                if (s.Key == _activeScopeKey) selected = idx;
                idx++;
            }
            // With no scopes the selection becomes -1, and LoadScopeParams then shows the "restart
            // to add built-in scopes" hint. When the active key is "all" no scope matches, so the
            // first scope is selected.
            ScopeSetCombo.SelectedIndex = idx == 0 ? -1 : selected;
            _suppressFilterEvents = false;
            LoadScopeParams();
        }

        private void ScopeSetCombo_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            LoadScopeParams();
        }

        /// <summary>按当前选中的分区把参数读到输入框。库里找不到的分区显示提示。</summary>
        private void LoadScopeParams()
        {
            // Returns early if there is no knowledge base or the TopK box does not exist yet.
            if (_kb == null || ScopeSetTopK == null) return;
            var key = (ScopeSetCombo.SelectedItem as ComboBoxItem)?.Tag as string;
            // Parameters are re-read from the library on every load rather than cached, so they
            // reflect the last successful save.
            var scope = key == null ? null : _kb.GetScopes().FirstOrDefault(s => s.Key == key);
            if (scope == null)
            {
                ScopeSetTopK.Text = "";
                ScopeSetRerank.IsChecked = false;
                ScopeSetTopKHint.Text = "";
                ScopeSetModelStatus.Text = "库里还没有分区记录，重启一次让内置分区补齐";
                ScopeSetStatus.Text = "";
                return;
            }
            ScopeSetTopK.Text = scope.TopK.ToString();
            ScopeSetRerank.IsChecked = scope.RerankEnabled;
            ScopeSetTopKHint.Text = "1–20；Agent 显式传 top_k 时以它传的为准";
            ScopeSetModelStatus.Text = RerankService.DescribeAssets();
            ScopeSetStatus.Text = "";
        }

        private void SaveScopeParams_Click(object sender, RoutedEventArgs e)
        {
            if (_kb == null) return;
            if (ScopeSetCombo.SelectedItem is not ComboBoxItem item || item.Tag is not string key)
            {
                ScopeSetStatus.Foreground = Brushes.Red;
                ScopeSetStatus.Text = "先选一个分区";
                return;
            }
            // The accepted range is 1 to 20 inclusive, after trimming: " 8 " is accepted, while
            // "25" or "0" show the range message and nothing is saved.
            if (!int.TryParse(ScopeSetTopK.Text?.Trim(), out var topK) || topK < 1 || topK > 20)
            {
                ScopeSetStatus.Foreground = Brushes.Red;
                ScopeSetStatus.Text = "返回条数要填 1–20 的整数";
                return;
            }
            var rerank = ScopeSetRerank.IsChecked == true;
            // UpdateScopeParams reports failure through its return value; a null error text falls
            // back to the generic "保存失败".
            if (!_kb.UpdateScopeParams(key, topK, rerank, out var error))
            {
                ScopeSetStatus.Foreground = Brushes.Red;
                ScopeSetStatus.Text = error ?? "保存失败";
                return;
            }
            ScopeSetStatus.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            // When rerank is on but RerankService.AssetsPresent is false, the message adds that
            // ranking still follows fusion order.
            ScopeSetStatus.Text = rerank
                ? "已保存，下一次检索生效" + (RerankService.AssetsPresent ? "" : "（模型文件不齐，实际仍按融合名次）")
                : "已保存，下一次检索生效";
        }

        // ==================== 筛选 ====================

        private void AnchorToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            // The toggle writes the filter field, resets to page 1, rebuilds the chips, then
            // schedules the debounced list refresh.
            _activeAnchorFilter = AnchorToggle.IsChecked == true;
            _currentPage = 1;
            RefreshFilterChips();
            DebouncedFilterRefresh();
        }

        // ==================== 分类导航 ====================

        private void RefreshCategoryNav()
        {
            if (_kb == null || CategoryNavPanel == null) return;
            CategoryNavPanel.Children.Clear();

            // The navigation gets the total count for the current scope plus a (CategoryPath,
            // Count) pair for each stored category.
            var (allCount, cats) = _kb.GetCategoryNavigation(ScopeFilter, true);

            // "全部" 项
            AddCategoryNavItem("📚 全部", null, allCount, 0);

            // 构建层级分类树（按 / 拆层）
            var tree = new SortedSet<string>(StringComparer.Ordinal);
            // Every prefix of each path becomes a node: "A/B/C" adds "A", "A/B" and "A/B/C".
            // Segments are trimmed and empty ones skipped, so "A//B " yields "A" and "A/B". The
            // ordinal sorted set removes duplicates and puts each parent before its descendants.
            foreach (var (cat, cnt) in cats)
            {
                var parts = cat.Split('/');
                string path = "";
                foreach (var p in parts)
                {
                    var t = p.Trim();
                    // Count() here is the LINQ character count, so this skips segments that are
                    // empty after trimming.
                    if (t.Count() == 0) continue;
                    path = path.Length == 0 ? t : path + "/" + t;
                    tree.Add(path);
                }
            }

            foreach (var node in tree)
            {
                string nodePrefix = node + "/";
                // Depth is the slash count plus one, so "A/B" has depth 2 and is indented 20 px;
                // the "全部" entry uses depth 0.
                int depth = node.Count(c => c == '/') + 1;
                // A node's total adds its exact match and every path under "node/". The trailing
                // slash keeps "A" from counting "AB". Example: A:1, A/B:3, A/C:2 give node A a
                // total of 6.
                var catEntries = cats.Where(c => c.CategoryPath == node || c.CategoryPath.StartsWith(nodePrefix, StringComparison.Ordinal)).ToList();
                int total = catEntries.Sum(c => c.Count);
                int lastSlash = node.LastIndexOf('/');
                string label = "📁 " + (lastSlash >= 0 ? node.Substring(lastSlash + 1) : node);
                string tag = node;

                AddCategoryNavItem(label, tag, total, depth);
            }
        }

        private void AddCategoryNavItem(string label, string tag, int count, int depth)
        {
            // A null tag marks the "全部" entry, which is highlighted only when no category filter
            // is active.
            bool isActive = tag == null ? _activeCategoryFilter == null : _activeCategoryFilter == tag;

            var border = new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(depth * 10, 1, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = isActive ? new SolidColorBrush(Color.FromRgb(230, 224, 255)) : Brushes.Transparent
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lbl = new TextBlock
            {
                Text = label,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = isActive ? new SolidColorBrush(Color.FromRgb(91, 75, 196)) : new SolidColorBrush(Color.FromRgb(95, 99, 104)),
                FontWeight = isActive ? FontWeights.SemiBold : FontWeights.Normal
            };
            Grid.SetColumn(lbl, 0);
            grid.Children.Add(lbl);

            var cntLbl = new TextBlock
            {
                Text = count.ToString(),
                FontSize = 11,
                Margin = new Thickness(6, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175))
            };
            Grid.SetColumn(cntLbl, 1);
            grid.Children.Add(cntLbl);

            border.Child = grid;
            // Each click passes this entry's tag to ApplyCategoryFilter, which toggles the filter
            // on or off.
            border.MouseLeftButtonDown += (s, e) => ApplyCategoryFilter(tag);
            CategoryNavPanel.Children.Add(border);
        }

        private void ApplyCategoryFilter(string tag)
        {
            // A null tag always clears the filter, and clicking the category that is already
            // active also clears it. The category chip relies on this by passing the current
            // filter value back in.
            _activeCategoryFilter = (tag == null || _activeCategoryFilter == tag) ? null : tag;
            _currentPage = 1;
            RefreshCategoryNav();
            RefreshFilterChips();
            DebouncedFilterRefresh();
        }

        private void ApplyTypeFilter(KnowledgeType? type)
        {
            _activeTypeFilter = type;
            _currentPage = 1;
            RefreshFilterChips();
            DebouncedFilterRefresh();
        }

        /// <summary>刷新活动筛选条：每个生效中的筛选一个胶囊、可单独清掉。</summary>
        private void RefreshFilterChips()
        {
            // 同步锚定开关与统计卡边框高亮（卡片不存在时 HighlightCard 直接跳过）
            _suppressFilterEvents = true;
            // The suppress flag keeps the IsChecked write below from re-entering
            // AnchorToggle_Changed. The finally block lowers it even if a highlight update throws.
            try
            {
                AnchorToggle.IsChecked = _activeAnchorFilter;
                HighlightCard(CardDocument, _activeTypeFilter == KnowledgeType.Document);
                HighlightCard(CardConcept, _activeTypeFilter == KnowledgeType.Concept);
                UpdateHealthFilterVisual();
            }
            finally
            {
                _suppressFilterEvents = false;
            }

            if (ActiveFilterPanel == null) return;
            ActiveFilterPanel.Children.Clear();

            if (_activeTypeFilter.HasValue)
                AddChip("类型：" + TypeLabel(_activeTypeFilter.Value), () => ApplyTypeFilter(null));
            if (_activeAnchorFilter)
                AddChip("仅锚定", () => { AnchorToggle.IsChecked = false; });
            if (!string.IsNullOrWhiteSpace(_activeCategoryFilter))
                AddChip("分类：" + _activeCategoryFilter, () => ApplyCategoryFilter(_activeCategoryFilter));
            if (!string.IsNullOrWhiteSpace(_activePendingFilter))
                AddChip("待处理：" + PendingLabel(_activePendingFilter), () => ApplyPendingFilter(_activePendingFilter));
            if (_activeWikiPendingIds != null)
                AddChip($"Wiki 待编译 {_activeWikiPendingIds.Count}", () => { _activeWikiPendingIds = null; _currentPage = 1; RefreshFilterChips(); DebouncedFilterRefresh(); });
            if (!string.IsNullOrWhiteSpace(SearchBox?.Text))
                AddChip("搜索：" + SearchBox.Text, () => { SearchBox.Text = ""; _currentPage = 1; RefreshFilterChips(); DebouncedFilterRefresh(); });

            // The panel collapses when no filter produced a chip.
            ActiveFilterPanel.Visibility = ActiveFilterPanel.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddChip(string text, Action clear)
        {
            var chip = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(238, 242, 255)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(199, 210, 254)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3, 5, 3), Margin = new Thickness(0, 0, 6, 0)
            };
            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(new TextBlock
            {
                Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(55, 52, 200))
            });
            var btn = new Button
            {
                Content = "✕", FontSize = 10, Padding = new Thickness(5, 0, 0, 0), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                Cursor = Cursors.Hand
            };
            btn.Click += (s, e) => clear();
            sp.Children.Add(btn);
            chip.Child = sp;
            ActiveFilterPanel.Children.Add(chip);
        }

        private static void HighlightCard(Border card, bool active)
        {
            if (card == null) return;
            card.BorderBrush = active
                ? new SolidColorBrush(Color.FromRgb(107, 92, 231))
                : new SolidColorBrush(Color.FromRgb(232, 224, 240));
            card.BorderThickness = new Thickness(active ? 2 : 1);
        }

        /// <summary>
        /// Any type other than Literature or Document is labelled "知识点".
        /// </summary>
        private static string TypeLabel(KnowledgeType t) => t switch
        {
            KnowledgeType.Literature => "文献",
            KnowledgeType.Document => "文档",
            _ => "知识点"
        };

        /// <summary>
        /// Unrecognised pending keys fall back to the generic "待处理" label.
        /// </summary>
        private static string PendingLabel(string pending) => pending switch
        {
            "unembedded" => "未索引",
            "uncategorized" => "未分类",
            "unsummarized" => "未摘要",
            "summary_failed" => "摘要失败",
            "lowquality" => "低质待审查",
            _ => "待处理"
        };

        // ==================== 刷新（主循环）====================

        private void RefreshAll()
        {
            // `_refreshing` makes nested calls return at once, so a refresh triggered from inside
            // this pass cannot recurse. The finally block always clears it.
            if (_kb == null || _refreshing) return;
            _refreshing = true;
            try
            {
                var stats = _kb.GetStats(ScopeFilter);
                UpdateStats();
                // The health bar and wiki card are updated only when at least one paper is already
                // embedded. Example: 10 papers with 10 pending gives 0, so both keep their
                // previous display.
                if (stats.PaperCount - stats.PendingEmbedding > 0)
                {
                    UpdateHealthBar(_kb.GetProcessingStats(ScopeFilter, true));
                    UpdateWikiCard(WikiCompilerService.GetOverview());
                }
                RefreshCategoryNav();
                RefreshFilterChips();
                RefreshCards();
                UpdateScopeHint();
            }
            finally
            {
                _refreshing = false;
            }
        }
    }
}
