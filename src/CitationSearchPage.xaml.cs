/*
 * A WPF page for searching citations across several literature sources at once. The user ticks
 * sources in a popup, enters a query and starts a search, which goes to CitationSearchService. The
 * page keeps the returned list, sorts it and renders each result as a clickable card. Clicking a
 * card makes it the current selection, which drives the formatted citation preview, the copy
 * action, the save-to-library action and the add-to-favourites action. The favourites list is
 * separate from the results: it survives new searches and can be exported as a numbered reference
 * list in the currently chosen citation style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant
{
    public partial class CitationSearchPage : UserControl
    {
        /// <summary>
        /// The result whose citation is previewed and acted on by copy, collect and save. It is
        /// null until a card is clicked and is cleared again by every new search.
        /// </summary>
        private CitationResult? _selectedResult;
        /// <summary>
        /// Unsorted results of the latest finished search. Re-sorting reads from this list, so
        /// changing the sort order needs no new search.
        /// </summary>
        private List<CitationResult> _allResults = new();
        /// <summary>
        /// Belongs to the newest search only. Each new search cancels and replaces it, which is how
        /// an older search that finishes late knows it is stale.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The favourites list, in the order items were added. Search never clears it, so entries
        /// from different searches build up here.
        /// </summary>
        private readonly List<CitationResult> _collectList = new();
        /// <summary>
        /// Checkboxes created at load, keyed by the source key from the source definitions. The
        /// ticked keys are what get sent to the search service.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _sourceCbs = new();

        // 数据源定义：Key / Display / Color
        private static readonly (string Key, string Display, string Color)[] _sourceDefs =
        {
            ("OpenAlex",        "OpenAlex",       "#4F46E5"),
            ("arXiv",           "arXiv",          "#EA580C"),
            ("CrossRef",        "CrossRef",       "#16A34A"),
            ("SemanticScholar", "S2",             "#7C3AED"),
            ("CORE",            "CORE",           "#E11D48"),
            ("EuropePMC",       "EPMC",           "#0D9488"),
            ("PubMed",          "PubMed",         "#A16207"),
            ("DBLP",            "DBLP",           "#2563EB"),
            ("CNKI",            "知网",           "#C53030"),
            ("Wanfang",         "万方",           "#276749"),
            ("CQVIP",           "维普",           "#B45309"),
        };

        public CitationSearchPage()
        {
            InitializeComponent();
            // The source checkboxes are built on Loaded and not here, because SourceCheckPanel and
            // SearchBox must already exist when they are used.
            Loaded += OnPageLoaded;
        }

        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            // Every source starts ticked, so the first search queries all of them. Each checkbox
            // stores its key in Tag and uses the source's colour for its label text.
            foreach (var (key, display, color) in _sourceDefs)
            {
                var cb = new CheckBox
                {
                    Content   = display,
                    Tag       = key,
                    IsChecked = true,
                    FontSize  = 12,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)),
                    Margin  = new Thickness(0, 2, 16, 2),
                    MinWidth = 100
                };
                _sourceCbs[key] = cb;
                SourceCheckPanel.Children.Add(cb);
            }
            // The button text is set here and again when the popup closes, but not on each tick.
            // Toggling boxes therefore shows in the button only after the popup closes.
            UpdateSourceToggleText();

            // 自动填充 topic
            try
            {
                // Takes a topic shared by another part of the app through the blackboard. It is
                // used only if it is under 30 minutes old and only if the search box is still
                // empty, so typed text is never overwritten.
                var entry = BlackboardService.Instance.GetLatest("selected_topic");
                if (entry != null && (DateTime.UtcNow - entry.Timestamp).TotalMinutes < 30)
                {
                    var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(entry.Content);
                    // Content must be a JSON object with a "title" string property. Malformed
                    // JSON, a missing property or a non-string value is swallowed by the empty
                    // catch, and the box simply stays empty.
                    if (doc.TryGetProperty("title", out var titleProp) && string.IsNullOrWhiteSpace(SearchBox.Text))
                        SearchBox.Text = titleProp.GetString() ?? "";
                }
            }
            catch { }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            WindowManager.GoBack(this);
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // The access check runs before every search, whether it is started by Enter or by
                // the button. When the check fails, nothing is searched.
                if (!AccessControlHelper.Check(FeatureKey.CitationSearch)) return;
                DoSearchAsync();
            }
        }

        private void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            if (!AccessControlHelper.Check(FeatureKey.CitationSearch)) return;
            _ = DoSearchAsync();
        }

        /// <summary>展开/折叠数据源多选面板</summary>
        private void SourceToggleBtn_Click(object sender, RoutedEventArgs e)
        {
            SourcePopup.IsOpen = !SourcePopup.IsOpen;
        }

        /// <summary>Popup 关闭时刷新下拉按钮文案</summary>
        private void SourcePopup_Closed(object? sender, EventArgs e)
        {
            UpdateSourceToggleText();
        }

        /// <summary>全选数据源</summary>
        private void SourceSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _sourceCbs.Values) cb.IsChecked = true;
        }

        /// <summary>全不选</summary>
        private void SourceSelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var cb in _sourceCbs.Values) cb.IsChecked = false;
        }

        /// <summary>获取当前勾选的数据源 Key 数组</summary>
        private string[] GetSelectedSources()
        {
            // Keys come out in the order of the source definitions, because the checkboxes were
            // added to the dictionary in that order.
            return _sourceCbs
                .Where(kv => kv.Value.IsChecked == true)
                .Select(kv => kv.Key)
                .ToArray();
        }

        /// <summary>更新数据源下拉按钮的显示文案，体现已选数量</summary>
        private void UpdateSourceToggleText()
        {
            // Example: with 8 of 11 sources ticked the button reads "已选 8/11 源 ▾". With all 11
            // ticked it switches to the "全部数据源 (11)" form.
            int selected = _sourceCbs.Values.Count(cb => cb.IsChecked == true);
            SourceToggleText.Text = selected == _sourceCbs.Count
                ? $"全部数据源 ({selected}) ▾"
                : $"已选 {selected}/{_sourceCbs.Count} 源 ▾";
        }

        /// <summary>
        /// 执行多源检索：全部数据源返回后渲染结果，未被新检索取消时恢复按钮状态
        /// </summary>
        private async Task DoSearchAsync()
        {
            // An empty or whitespace-only query, or no ticked source, returns before anything
            // changes. The previous results and status stay as they were.
            string query = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(query)) return;

            // 获取已勾选数据源
            string[] selectedSources = GetSelectedSources();
            if (selectedSources.Length == 0) return;

            // Cancelling the previous source marks that search as stale. The token is not passed
            // into the service call, so a stale search still runs to the end and is only checked
            // once it returns.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Maps the combo index to a per-source result count: 0 gives 3 and 1 gives 5. Any
            // other index, including -1 when nothing is selected, gives 10.
            int topK = TopKCombo.SelectedIndex switch { 0 => 3, 1 => 5, _ => 10 };

            // The old results and selection are cleared before awaiting, so the page never shows
            // results from a query other than the one in the status text.
            SetLoadingState(true);
            ClearResultsUI();

            string srcHint = string.Join(" · ", selectedSources);
            StatusText.Text = $"正在检索 {selectedSources.Length} 个数据源（{srcHint}），关键词：{query}";

            try
            {
                var results = await CitationSearchService.MultiSourceSearchAsync(
                    query,
                    topK,
                    selectedSources
                );

                // Trace: search A starts, then search B cancels A's source. When A's results come
                // back, A's token is cancelled and A returns here without overwriting B's results.
                if (token.IsCancellationRequested) return;

                // The raw list is stored and a sorted copy is rendered. Later sort changes re-sort
                // this stored list.
                _allResults = results;
                RenderResults(ApplySort(_allResults));
                StatusText.Text = $"检索完成：共 {results.Count} 条结果（{selectedSources.Length} 源聚合）  ·  耗时 {DateTime.Now:HH:mm:ss}";
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "检索已取消";
            }
            catch (Exception ex)
            {
                StatusText.Text = "检索失败：" + ex.Message;
            }
            finally
            {
                // Only the newest search turns the loading state off. A stale search skips this so
                // the button stays disabled while the newer search is still running.
                if (!token.IsCancellationRequested) SetLoadingState(false);
            }
        }

        /// <summary>
        /// Every card is rebuilt from scratch. An empty list shows a placeholder message instead of
        /// cards, but the count line is still set to 0.
        /// </summary>
        private void RenderResults(List<CitationResult> results)
        {
            ResultsPanel.Children.Clear();
            ResultCountText.Text = $"共 {results.Count} 条结果";
            if (results.Count == 0)
            {
                // 空态
                var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 60, 0, 0) };
                empty.Children.Add(new TextBlock { Text = "😶", FontSize = 40, HorizontalAlignment = HorizontalAlignment.Center });
                empty.Children.Add(new TextBlock { Text = "未找到相关文献，请换个关键词试试", FontSize = 14,
                    Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(156,163,175)), HorizontalAlignment=HorizontalAlignment.Center, Margin=new Thickness(0,10,0,0)});
                ResultsPanel.Children.Add(empty);
                return;
            }
            foreach (var item in results)
                ResultsPanel.Children.Add(CreateResultCard(item));
        }

        /// <summary>
        /// Unknown source names fall back to a grey badge that shows the raw source string. Adding
        /// a source therefore works without touching this table, only with neutral colours.
        /// </summary>
        private Border CreateResultCard(CitationResult item)
        {
            // 来源识别颜色主题
            var (badgeBg, badgeFg, badgeText) = item.Source switch
            {
                "OpenAlex"       => ("#EEF2FF", "#4F46E5", "OpenAlex"),
                "arXiv"          => ("#FFF7ED", "#EA580C", "arXiv"),
                "CrossRef"       => ("#F0FDF4", "#16A34A", "CrossRef"),
                "SemanticScholar"=> ("#F5F3FF", "#7C3AED", "Semantic Scholar"),
                "CORE"           => ("#FFF1F2", "#E11D48", "CORE"),
                "EuropePMC"      => ("#F0FDFA", "#0D9488", "Europe PMC"),
                "PubMed"         => ("#FEF9C3", "#A16207", "PubMed"),
                "DBLP"           => ("#EFF6FF", "#2563EB", "DBLP"),
                "CNKI"           => ("#FFF0F0", "#C53030", "知网"),
                "Wanfang"        => ("#F0FFF5", "#276749", "万方"),
                "CQVIP"          => ("#FFF5F0", "#B45309", "维普"),
                _                => ("#F9FAFB", "#6B7280", item.Source),
            };

            // The border colour set here is the "unselected" colour that SelectResult restores, so
            // the two must stay the same.
            var card = new Border
            {
                Background      = Brushes.White,
                CornerRadius    = new CornerRadius(10),
                Margin          = new Thickness(14, 4, 14, 4),
                Padding         = new Thickness(16, 14, 16, 14),
                Cursor          = Cursors.Hand,
                BorderThickness = new Thickness(1),
                BorderBrush     = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xE5, 0xE7, 0xEB)),
                Effect          = new System.Windows.Media.Effects.DropShadowEffect
                                  { Color = System.Windows.Media.Color.FromRgb(0xD0, 0xD8, 0xE8), Direction = 270, ShadowDepth = 1, BlurRadius = 6, Opacity = 0.10 },
            };

            var stack = new StackPanel();

            // ① 顶部行：数据源徽章 + 年份 + 被引次数
            var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };

            // 数据源徽章
            var badge = new Border
            {
                Background   = new SolidColorBrush(HexToColor(badgeBg)),
                CornerRadius = new CornerRadius(4),
                Padding      = new Thickness(7, 2, 7, 2),
                Margin       = new Thickness(0, 0, 8, 0),
                Child        = new TextBlock
                {
                    Text      = badgeText,
                    FontSize  = 11,
                    Foreground = new SolidColorBrush(HexToColor(badgeFg)),
                },
            };
            headerRow.Children.Add(badge);

            // Year is a string. The line is shown only when the year is non-empty, and a citation
            // count shows only when it is above zero.
            if (!string.IsNullOrEmpty(item.Year))
                headerRow.Children.Add(new TextBlock
                {
                    Text = item.Year,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                });

            if (item.CitedByCount > 0)
            {
                var citedBorder = new Border
                {
                    Background   = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199)),
                    CornerRadius = new CornerRadius(4),
                    Padding      = new Thickness(6, 2, 6, 2),
                    Child = new TextBlock
                    {
                        Text      = $"被引 {item.CitedByCount}",
                        FontSize  = 11,
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9)),
                    },
                };
                headerRow.Children.Add(citedBorder);
            }
            stack.Children.Add(headerRow);

            // ② 标题
            stack.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(17, 24, 39)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
            });

            // ③ 作者 + 期刊/机构
            string authorStr = item.Authors.Count > 0
                ? string.Join("; ", item.Authors.Take(3)) + (item.Authors.Count > 3 ? " 等" : "")
                : "未知作者";
            // The author list is capped at three names with " 等" added when more exist. Example:
            // five authors give "A; B; C 等", and no authors give "未知作者".
            stack.Children.Add(new TextBlock
            {
                Text = $"{authorStr}  |  {item.Journal}",
                FontSize = 12,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // ④ 摘要（最多 120 字）
            if (!string.IsNullOrEmpty(item.Abstract))
            {
                // Example: a 300-character abstract shows its first 120 characters plus "…". An
                // abstract of 120 characters or fewer is shown whole.
                string absSnippet = item.Abstract.Length > 120
                    ? item.Abstract[..120] + "…"
                    : item.Abstract;
                stack.Children.Add(new TextBlock
                {
                    Text = absSnippet,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(156, 163, 175)),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 4),
                });
            }

            // ⑤ DOI（有则显示）
            if (!string.IsNullOrEmpty(item.Doi))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = $"DOI: {item.Doi}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x63, 0x66, 0xF1)),
                    TextWrapping = TextWrapping.Wrap,
                });
            }

            card.Child = stack;
            // The closure captures both this result and its own card, so a click selects exactly
            // this pair even after the list is re-sorted and rebuilt.
            card.MouseLeftButtonDown += (s, e) => SelectResult(item, card);
            return card;
        }

        /// <summary>
        /// Only used to restore the previous card's border. A new search sets it to null so the
        /// removed card is not touched.
        /// </summary>
        private Border? _selectedCard;

        private void SelectResult(CitationResult item, Border card)
        {
            // Highlights one card at a time: the previous card gets the default grey border back,
            // and the clicked card gets the accent colour.
            if (_selectedCard != null)
                _selectedCard.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(229, 231, 235));
            _selectedCard = card;
            card.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(99, 102, 241));
            _selectedResult = item;
            UpdateCitationPreview();
        }

        /// <summary>
        /// Does nothing until a result is selected, so switching citation style beforehand keeps
        /// the placeholder text.
        /// </summary>
        private void UpdateCitationPreview()
        {
            if (_selectedResult == null) return;
            CitationPreview.Text = GetFormattedCitation(_selectedResult);
        }

        /// <summary>
        /// The radio buttons are checked in a fixed order, GB/T then APA then MLA. If none is
        /// checked, GB/T is used.
        /// </summary>
        private string GetFormattedCitation(CitationResult item)
        {
            if (GBTRadio.IsChecked == true)  return item.ToGBT();
            if (APARadio.IsChecked == true)  return item.ToAPA();
            if (MLARadio.IsChecked == true)  return item.ToMLA();
            return item.ToGBT();
        }

        private void CiteFormat_Checked(object sender, RoutedEventArgs e) => UpdateCitationPreview();

        private void CopyCitation_Click(object sender, RoutedEventArgs e)
        {
            string text = CitationPreview.Text;
            // The preview placeholder set by ClearResultsUI starts with "点击", so this prefix means
            // no result has been selected yet.
            if (string.IsNullOrWhiteSpace(text) || text.StartsWith("点击"))
            {
                MessageBox.Show("请先在左侧点击选择一条文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            bool success = false;
            const int maxRetries = 3;
            int delayMs = 100;

            // Tries up to three times. The sleeps only happen between attempts, so the total wait
            // is at most 100 ms plus 200 ms, and the UI thread is blocked during it.
            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    Clipboard.SetText(text);
                    success = true;
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // On the last attempt there is no sleep. The loop ends with success still
                    // false, which leads to the warning that shows the text for manual copying.
                    if (i < maxRetries - 1)
                    {
                        System.Threading.Thread.Sleep(delayMs);
                        delayMs *= 2;  // 指数退避: 100ms → 200ms → 400ms
                    }
                }
                catch (System.Threading.ThreadStateException)
                {
                    if (i < maxRetries - 1)
                    {
                        System.Threading.Thread.Sleep(delayMs);
                        delayMs *= 2;
                    }
                }
            }

            if (success)
            {
                StatusText.Text = "已复制引用格式到剪贴板";
            }
            else
            {
                MessageBox.Show(
                    "复制失败，剪贴板可能被其他程序占用。\n" +
                    "\n" +
                    "请关闭其他程序后重试，或手动复制:\n" +
                    text,
                    "剪贴板访问失败",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void AddToCollect_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedResult == null)
            {
                MessageBox.Show("请先在左侧点击选择一条文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Duplicates are found by exact title match. Two different works with the same title
            // cannot both be collected.
            if (_collectList.Any(r => r.Title == _selectedResult.Title))
            {
                StatusText.Text = "该文献已在收藏列表中";
                return;
            }
            _collectList.Add(_selectedResult);
            RefreshCollectPanel();
            // The title is cut to at most 30 characters for the status line. The "…" is appended
            // even when the title was short enough to show in full.
            StatusText.Text = "已加入收藏：" + _selectedResult.Title[..Math.Min(30, _selectedResult.Title.Length)] + "…";
        }

        private async void SaveToLibrary_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedResult == null)
            {
                MessageBox.Show("请先在左侧点击选择一条文献", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                var literatureService = new LiteratureService(null);
                // Authors are joined with "; " into one string. The empty string fills a field
                // this page has no data for.
                var draft = new LiteratureRecordDraft(
                    _selectedResult.Title,
                    string.Join("; ", _selectedResult.Authors ?? new List<string>()),
                    _selectedResult.Year,
                    _selectedResult.Journal,
                    _selectedResult.Doi,
                    "",
                    _selectedResult.VolumePages,
                    _selectedResult.Abstract,
                    _selectedResult.Url);
                var importResult = await literatureService.ImportRecordAsync(draft);
                // There are three outcomes: stored, reported as already in the library (Success
                // with Duplicate), or failed with the service's message. Thrown exceptions end up
                // in the catch below.
                StatusText.Text = importResult.Success
                    ? (importResult.Duplicate ? "文献库已有：" + importResult.Message : "已存入文献库：" + _selectedResult.Title)
                    : "存入文献库失败：" + importResult.Message;
            }
            catch (Exception ex)
            {
                StatusText.Text = "存入文献库失败：" + ex.Message;
            }
        }

        /// <summary>
        /// The panel is fully rebuilt after every add, remove or clear. This keeps each row's
        /// number and its captured index in line with the current list.
        /// </summary>
        private void RefreshCollectPanel()
        {
            CollectPanel.Children.Clear();
            CollectCountText.Text = $"收藏列表（{_collectList.Count}）";
            for (int i = 0; i < _collectList.Count; i++)
            {
                // Copies the loop variable for the remove handler. Because every removal rebuilds
                // the panel, each stored index stays valid for the row it belongs to.
                int idx = i;
                var item = _collectList[i];
                var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var label = new TextBlock
                {
                    Text = $"{i + 1}. {(item.Title.Length > 28 ? item.Title[..28] + "…" : item.Title)}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(22, 101, 52)),
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                Grid.SetColumn(label, 0);

                var removeBtn = new Button
                {
                    Content          = "✕",
                    FontSize         = 10,
                    Background       = Brushes.Transparent,
                    BorderThickness  = new Thickness(0),
                    Cursor           = Cursors.Hand,
                    Foreground       = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38)),
                    Padding          = new Thickness(4, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                removeBtn.Click += (s, e) => { _collectList.RemoveAt(idx); RefreshCollectPanel(); };
                Grid.SetColumn(removeBtn, 1);

                row.Children.Add(label);
                row.Children.Add(removeBtn);
                CollectPanel.Children.Add(row);
            }
        }

        private void ClearCollect_Click(object sender, RoutedEventArgs e)
        {
            _collectList.Clear();
            RefreshCollectPanel();
            StatusText.Text = "已清空收藏列表";
        }

        private void ExportCollect_Click(object sender, RoutedEventArgs e)
        {
            if (_collectList.Count == 0) { MessageBox.Show("收藏列表为空", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The header label follows the same radio order as GetFormattedCitation, so the label
            // matches the style of each exported entry.
            string format = GBTRadio.IsChecked == true ? "GBT" : APARadio.IsChecked == true ? "APA" : "MLA";
            var sb = new StringBuilder();
            sb.AppendLine($"参考文献（{format} 格式）");
            sb.AppendLine(new string('─', 50));
            // Each entry is numbered from 1 and followed by a blank line. Example: two items give
            // "[1] …", an empty line, "[2] …", and an empty line.
            for (int i = 0; i < _collectList.Count; i++)
            {
                sb.AppendLine($"[{i+1}] {GetFormattedCitation(_collectList[i])}");
                sb.AppendLine();
            }

            // The default file name carries the current date, and the user can choose .txt or .md.
            // The content is the same plain text either way.
            var dialog = new Microsoft.Win32.SaveFileDialog
            { Title = "导出参考文献列表", Filter = "文本文件(*.txt)|*.txt|Markdown(*.md)|*.md", FileName = $"参考文献_{DateTime.Now:yyyyMMdd}" };
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Only I/O, access and security errors are caught, and they are reported in
                    // both the status line and a dialog. Any other exception propagates.
                    System.IO.File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException)
                {
                    StatusText.Text = "导出失败：" + ex.Message;
                    MessageBox.Show("导出失败：" + ex.Message, "导出失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                StatusText.Text = "已导出到：" + dialog.FileName;
                // Opening uses the shell's default handler for the file type. A failure to launch
                // it is ignored, because the file has already been written.
                if (MessageBox.Show("导出完成，是否立即打开文件？", "导出完成", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dialog.FileName, UseShellExecute = true }); }
                    catch { }
                }
            }
        }

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also guards against calls that arrive before any search has finished, when there is
            // nothing to sort.
            if (_allResults.Count == 0) return;
            RenderResults(ApplySort(_allResults));
        }

        /// <summary>
        /// Index 1 sorts by year descending, comparing the year as a string. Index 2 sorts by
        /// source name. Anything else, including a null SortCombo, sorts by citation count
        /// descending. Each branch returns a new list and leaves the source list untouched.
        /// </summary>
        private List<CitationResult> ApplySort(List<CitationResult> source) =>
            SortCombo?.SelectedIndex switch
            {
                1 => source.OrderByDescending(r => r.Year).ToList(),
                2 => source.OrderBy(r => r.Source).ToList(),
                _ => source.OrderByDescending(r => r.CitedByCount).ToList(),
            };

        /// <summary>loading=true 时禁用搜索按钮并展示加载提示</summary>
        private void SetLoadingState(bool loading)
        {
            // While loading, only the button is disabled. Enter in the search box can still start
            // a search, which cancels the one in progress.
            SearchButton.IsEnabled = !loading;
            SearchBtnText.Text = loading ? "检索中…" : "开始检索";
            SearchBtnIcon.Text = loading ? "⏳" : "🔍";
            LoadingBadge.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearResultsUI()
        {
            ResultsPanel.Children.Clear();
            // Clearing the selected result and card means collect, save and copy need a fresh
            // click after each search.
            _allResults.Clear();
            _selectedResult = null;
            _selectedCard   = null;
            ResultCountText.Text = "共 0 条结果";
            CitationPreview.Text = "点击左侧文献条目，在此预览格式化引用";
        }

        /// <summary>
        /// Expects six hex digits after an optional '#', as in the badge colour table. A
        /// three-digit or eight-digit colour string would not be parsed correctly.
        /// </summary>
        private static System.Windows.Media.Color HexToColor(string hex)
        {
            hex = hex.TrimStart('#');
            byte r = System.Convert.ToByte(hex[..2], 16);
            byte g = System.Convert.ToByte(hex[2..4], 16);
            byte b = System.Convert.ToByte(hex[4..6], 16);
            return System.Windows.Media.Color.FromRgb(r, g, b);
        }
    }
}
