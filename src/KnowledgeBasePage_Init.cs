/*
 * Drives the knowledge-base page's startup, teardown, wiki-page HTML, and the sort and scope
 * pickers. The constructor only hooks Loaded and Unloaded. OnLoaded subscribes to service events,
 * then on the dispatcher fetches the knowledge-base service off the UI thread, runs a one-time
 * cleanup, fills the scope combos and refreshes, hiding the loading overlay only on success.
 * OnUnloaded cancels the token sources and detaches those subscriptions. Combos are filled with
 * _suppressFilterEvents set so programmatic selection never triggers a refresh. Wiki markdown has
 * its links and citations swapped for placeholder tokens before conversion and for clickable
 * anchors that post messages to the WebView2 host afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage
    {
        /// <summary>
        /// Holds the Tag of the chosen SortCombo item, so it must use the same three strings
        /// InitSortCombo puts in the tags.
        /// </summary>
        private string _sortMode = "updated";      // "updated" | "created" | "title"
        /// <summary>
        /// Ids of cards the user has ticked; cleared on unload together with the card list and its
        /// checkbox map.
        /// </summary>
        private readonly HashSet<long> _selectedIds = new();

        // UI 状态与组件
        private readonly ObservableCollection<UIElement> _cardItems = new();
        private readonly List<KnowledgeItem> _visibleItems = new();
        /// <summary>
        /// Maps an item id to its card's checkbox so selection can be shown or changed without
        /// searching the visual tree.
        /// </summary>
        private readonly Dictionary<long, CheckBox> _cardCheckboxes = new();
        /// <summary>
        /// Page number passed to BuildWorkspaceQuery; the sort and scope handlers reset it to 1 so
        /// a new result set starts at its first page.
        /// </summary>
        private int _currentPage = 1;
        private int _pageSize = 20;

        public KnowledgeBasePage()
        {
            InitializeComponent();
            // The domain filter panel always starts hidden, whatever the markup says.
            DomainFilterPanel.Visibility = Visibility.Collapsed;
            // Only Loaded and Unloaded are hooked here; they stay attached, so a page that is
            // unloaded and shown again re-runs OnLoaded's subscriptions.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Returns a full standalone HTML document; wiki links and citation anchors become links
        /// whose onclick posts "WIKI:" or "CITE:" messages to the WebView2 host.
        /// </summary>
        private string BuildWikiHtml(string markdown, WikiPage? page)
        {
            var wikiLinks = new Dictionary<string, string>();
            // Matches [[...]] with no ']' inside. For "see [[Neural Nets]]" the text becomes "see
            // WIKILINKPLACEHOLDER0WIKILINKPLACEHOLDER" and the dictionary maps that key to "Neural
            // Nets". Keys number from Count, so a repeated title gets its own key.
            string withLinks = Regex.Replace(markdown, @"\[\[([^\]]+)\]\]", match =>
            {
                // The closing marker after the number keeps key 1 from matching inside key 10 when
                // the keys are replaced later.
                string key = $"WIKILINKPLACEHOLDER{wikiLinks.Count}WIKILINKPLACEHOLDER";
                wikiLinks[key] = match.Groups[1].Value;
                return key;
            });

            var anchors = new Dictionary<string, CitationAnchor.Hit>();
            // Citations are taken from the text after wiki links were removed, and the result goes
            // through the markdown converter. A match that TryParse rejects is left as typed.
            string html = MarkdownPreviewRenderer.ConvertMarkdown(CitationAnchor.Pattern.Replace(withLinks, m =>
            {
                if (!CitationAnchor.TryParse(m.Value, out CitationAnchor.Hit hit)) return m.Value;
                string key = $"KBANCHORPLACEHOLDER{anchors.Count}KBANCHORPLACEHOLDER";
                anchors[key] = hit;
                return key;
            }));

            // Replacement happens after conversion, so each placeholder has to come through the
            // converter unchanged for its link to appear.
            foreach (var link in wikiLinks)
            {
                string title = link.Value;
                // The title is escaped for the double-quoted JavaScript string, then the whole
                // value is HTML-encoded because it sits inside a single-quoted onclick attribute.
                // The browser decodes entities before it runs the script.
                string jsTitle = EscHtml(EscapeJsString(title));
                html = html.Replace(link.Key,
                    $"<a href='javascript:void(0)' onclick='window.chrome.webview.postMessage(\"WIKI:{jsTitle}\");return false;' style='color:#4338CA;text-decoration:none;border-bottom:1px dashed #4338CA;'>{EscHtml(title)}</a>");
            }

            // Each citation becomes a small superscript link whose tooltip names the item and, if
            // present, the chunk.
            foreach (var anchor in anchors)
            {
                CitationAnchor.Hit hit = anchor.Value;
                // With ItemId 12 and ChunkId 3 the tooltip reads "跳到条目 #12 的块 #3 原文位置"; with no
                // chunk the " 的块 #" part is left out.
                string chunk = hit.ChunkId.HasValue ? " 的块 #" + hit.ChunkId : "";
                html = html.Replace(anchor.Key,
                    "<a href='javascript:void(0)' onclick='window.chrome.webview.postMessage(\"CITE:" + EscapeJsString(hit.Raw) +
                    "\");return false;' title='跳到条目 #" + hit.ItemId + chunk +
                    " 原文位置' style='color:#4338CA;text-decoration:none;border-bottom:1px solid #C7D2FE;font-size:0.78em;vertical-align:super;'>" +
                    EscHtml(hit.Raw) + "</a>");
            }

            // A null page or an unknown Kind falls to the generic "百科页" label.
            string kindLabel = page?.Kind switch
            {
                "category" => "分类页",
                "concept" => "概念页",
                "index" => "索引页",
                "item" => "条目页",
                _ => "百科页",
            };

            // The source count and compile time are joined with " · "; when neither is present no
            // meta span is emitted.
            var metaParts = new List<string>();
            if (page != null)
            {
                if (page.SourceItemIds.Count > 0) metaParts.Add($"来源 {page.SourceItemIds.Count} 条");
                if (page.CompiledAt.HasValue) metaParts.Add($"编译于 {page.CompiledAt:yyyy-MM-dd HH:mm}");
            }
            string metaHtml = metaParts.Count > 0 ? "<span>" + EscHtml(string.Join(" · ", metaParts)) + "</span>" : "";

            // Assembles the page: inline CSS, a top bar with the chips and meta, the converted
            // body, then the source panel.
            return "<!DOCTYPE html>\r\n" +
                "<html><head><meta charset='utf-8'>\r\n" +
                "<style>\r\n" +
                "  * { box-sizing:border-box; }\r\n" +
                "  body {\r\n" +
                "    font-family:'Microsoft YaHei', 'Segoe UI', sans-serif; margin:0; padding:28px 24px 44px;\r\n" +
                "    color:#2F2A45; line-height:1.85; font-size:15px;\r\n" +
                "    background:\r\n" +
                "      radial-gradient(circle at 12% 0%, rgba(139,92,246,.10), transparent 32%),\r\n" +
                "      radial-gradient(circle at 92% 100%, rgba(16,185,129,.06), transparent 30%),\r\n" +
                "      linear-gradient(180deg,#FBFAFF 0%,#F6F4FC 100%);\r\n" +
                "    min-height:100vh;\r\n" +
                "  }\r\n" +
                "  .wiki-shell {\r\n" +
                "    max-width:920px; margin:0 auto; padding:30px 42px 38px;\r\n" +
                "    background:rgba(255,255,255,.9); border:1px solid #E8E1FA; border-radius:18px;\r\n" +
                "    box-shadow:0 18px 50px rgba(59,49,104,.08);\r\n" +
                "  }\r\n" +
                "  .wiki-top { display:flex; align-items:center; flex-wrap:wrap; gap:10px; margin-bottom:18px;\r\n" +
                "    font-size:12px; color:#8F88A8; }\r\n" +
                "  .wiki-chip { display:inline-flex; align-items:center; gap:5px; padding:4px 11px;\r\n" +
                "    border-radius:999px; background:#F3F0FF; border:1px solid #E4DDFB; color:#6B5CE7; font-weight:600; }\r\n" +
                "  h1 { font-size:28px; line-height:1.35; color:#2F2A45; margin:0 0 18px; padding:0; border:0; }\r\n" +
                "  h1::after { content:''; display:block; width:58px; height:3px; margin-top:12px; border-radius:3px;\r\n" +
                "    background:linear-gradient(90deg,#6B5CE7,#A78BFA); }\r\n" +
                "  h2 { margin-top:32px; color:#4B3FA8; font-size:20px; }\r\n" +
                "  h3 { color:#3B3168; font-size:16px; }\r\n" +
                "  p { margin:10px 0; }\r\n" +
                "  a { color:#5B4BC4; text-decoration:none; border-bottom:1px dashed rgba(91,75,196,.35); }\r\n" +
                "  a:hover { color:#4338CA; border-bottom-style:solid; }\r\n" +
                "  blockquote { margin:14px 0; padding:10px 16px; color:#6B6480;\r\n" +
                "    background:#F8F6FF; border-left:3px solid #C4B5FD; border-radius:0 10px 10px 0; }\r\n" +
                "  code { padding:2px 6px; border-radius:5px; background:#F4F1FB; color:#5B4BC4; font-size:.9em; }\r\n" +
                "  pre { padding:16px 18px; border-radius:12px; overflow-x:auto; background:#2B2547; color:#E9E5FF;\r\n" +
                "    box-shadow:inset 0 0 0 1px rgba(255,255,255,.06); }\r\n" +
                "  pre code { background:transparent; color:inherit; padding:0; }\r\n" +
                "  hr { border:0; border-top:1px solid #EDE8F8; margin:28px 0; }\r\n" +
                "  ul, ol { padding-left:24px; }\r\n" +
                "  li { margin:4px 0; }\r\n" +
                "  .wiki-link { cursor:pointer; }\r\n" +
                "  table { width:100%; border-collapse:separate; border-spacing:0; margin:14px 0;\r\n" +
                "    border:1px solid #EDE8F8; border-radius:10px; overflow:hidden; font-size:.94em; }\r\n" +
                "  th { background:#F6F3FF; color:#4B3FA8; text-align:left; }\r\n" +
                "  th, td { padding:8px 12px; border:0; border-bottom:1px solid #F0ECF9; }\r\n" +
                "  tr:last-child td { border-bottom:0; }\r\n" +
                "  .src-panel { margin-top:34px; padding:18px 20px; border-radius:14px;\r\n" +
                "    background:linear-gradient(180deg,#FAF8FF,#F5F1FF); border:1px solid #E8E1FA; }\r\n" +
                "  .src-panel h2 { margin:0 0 10px; font-size:16px; }\r\n" +
                "  .src-item { display:flex; align-items:baseline; gap:8px; padding:7px 10px; margin:3px -10px;\r\n" +
                "    border-radius:8px; border-bottom:0; color:#4B3FA8; }\r\n" +
                "  .src-item:hover { background:#EFEAFF; }\r\n" +
                "  .src-meta { color:#8F88A8; font-size:12px; }\r\n" +
                "  .src-gone { color:#B45309; }\r\n" +
                "  .src-note { color:#8F88A8; font-size:12px; margin:10px 0 0; }\r\n" +
                "</style></head><body>\r\n" +
                "<div class='wiki-shell'>\r\n" +
                "  <div class='wiki-top'>\r\n" +
                "    <span class='wiki-chip'>📖 知识百科</span>\r\n" +
                "    <span class='wiki-chip'>" + EscHtml(kindLabel) + "</span>\r\n" +
                "    " + metaHtml + "\r\n" +
                "  </div>\r\n" +
                "  <article class='wiki-body'>\r\n" +
                html + "\r\n" +
                "  </article>\r\n" +
                "  " + BuildSourcePanel(page) + "\r\n" +
                "</div>\r\n" +
                "</body></html>";
        }

        /// <summary>
        /// Lists the page's source items as clickable rows, or returns an empty string when there
        /// is no page or no sources.
        /// </summary>
        private string BuildSourcePanel(WikiPage? page)
        {
            IReadOnlyList<long> ids = page?.SourceItemIds ?? Array.Empty<long>();
            if (page == null || ids.Count == 0) return "";

            // The whole item index is loaded and grouped by Id, so a repeated id keeps its first
            // item and does not make ToDictionary throw. With _kb null every source shows as
            // missing.
            var items = (_kb?.GetItemIndex(null, null) ?? new List<KnowledgeItem>())
                .GroupBy(i => i.Id)
                .ToDictionary(g => g.Key, g => g.First());

            var sb = new StringBuilder();
            sb.Append("<div class='src-panel'><h2>📚 来源条目（").Append(ids.Count).Append(" 条）</h2>");
            // At most 200 rows are written: 250 sources give 200 rows plus a note that 50 more
            // exist.
            foreach (long id in ids.Take(200))
            {
                if (items.TryGetValue(id, out var item))
                {
                    // The meta line drops blank parts, so an item with no year shows only its type
                    // and category, and an empty category shows "未分类".
                    string meta = string.Join(" · ", new[]
                    {
                        item.Type.ToString(),
                        string.IsNullOrWhiteSpace(item.Year) ? "" : item.Year,
                        string.IsNullOrWhiteSpace(item.CategoryPath) ? "未分类" : item.CategoryPath,
                    }.Where(s => !string.IsNullOrEmpty(s)));
                    // Uses the same "CITE:" message as inline citations, with no chunk or
                    // position, so one host handler serves both.
                    sb.Append("<a class='src-item' href='javascript:void(0)' onclick='window.chrome.webview.postMessage(\"CITE:")
                      .Append(CitationAnchor.Format(id, null, null))
                      .Append("\");return false;'>")
                      .Append(EscHtml(item.Title))
                      .Append("<span class='src-meta'>").Append(EscHtml(meta)).Append("</span></a>");
                }
                else
                {
                    // An id that no longer resolves gets a plain, non-clickable row instead of
                    // being skipped, so the row count still matches the header count.
                    sb.Append("<span class='src-item src-gone'>条目 #").Append(id).Append(" 已不存在（编译这一页时还在）</span>");
                }
            }
            if (ids.Count > 200)
                sb.Append("<p class='src-note'>仅列出前 200 条，其余 ").Append(ids.Count - 200).Append(" 条见页脚清单。</p>");
            else
                sb.Append("<p class='src-note'>点任意一条跳到它的原文位置。</p>");
            sb.Append("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so callers can pass optional fields
        /// directly.
        /// </summary>
        private static string EscHtml(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Packs the current page, page size and search box text with the given filters.
        /// Whitespace-only search becomes null, and literature is always excluded.
        /// </summary>
        private KnowledgeWorkspaceQuery BuildWorkspaceQuery(KnowledgeType? typeFilter, bool anchorFilter, string? categoryFilter,
            string? pendingFilter, string? sort, IReadOnlyList<long>? ids, long? scopeId)
        {
            return new KnowledgeWorkspaceQuery
            {
                Page = _currentPage,
                PageSize = _pageSize,
                ScopeId = scopeId,
                Type = typeFilter,
                Search = string.IsNullOrWhiteSpace(SearchBox?.Text) ? null : SearchBox.Text,
                AnchorOnly = anchorFilter,
                Category = categoryFilter,
                PendingFilter = pendingFilter,
                Sort = sort,
                Ids = ids,
                ExcludeLiterature = true,
            };
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The overlay is shown before anything else so the page stays covered until
            // initialization finishes or fails.
            LoadingOverlay.Visibility = Visibility.Visible;
            LoadingStatus.Text = "正在启动...";
            InitSortCombo();
            CardList.ItemsSource = _cardItems;
            // Every subscription made here is removed again in OnUnloaded.
            ModalContent.TextChanged += ModalContent_TextChanged;

            _watchService = KnowledgeWatchService.Instance;
            _watchService.StatusChanged += OnWatchStatusChanged;
            _watchService.ItemsImported += OnItemsImported;
            KnowledgeBaseService.ItemsChanged += OnKnowledgeItemsChanged;
            WikiCompilerService.CompileStatusChanged += OnWikiStatusChanged;
            // Queued, not run inline, so the wiki and extension indicators update after the
            // current load pass.
            Dispatcher.InvokeAsync(() =>
            {
                UpdateWikiStatusUI(WikiCompilerService.GetStatus());
                UpdateWikiToggleUI();
                UpdateExtensionInstallUI();
            });

            // Runs at Loaded priority so the overlay can paint first. All failures inside the
            // async body land in the catch below.
            _ = Dispatcher.BeginInvoke(new Action(async () =>
            {
                try
                {
                    LoadingStatus.Text = "正在初始化数据库...";
                    // The service instance is first obtained on a thread-pool thread, so any
                    // database setup it does keeps the UI thread free.
                    _kb = await Task.Run(() => KnowledgeBaseService.Instance);

                    LoadingStatus.Text = "正在加载知识条目...";
                    // 演示占位条目只该出现一次：以标记文件判定，而不是每次启动都查一遍标题
                    await Task.Run(() =>
                    {
                        // The cleanup runs only while the marker file is absent in the data
                        // directory.
                        string flag = DataDirConfig.GetPath(".demo_cleanup_v1");
                        if (!System.IO.File.Exists(flag))
                        {
                            _kb.RemoveLegacyDemoItems();
                            // A failed write is ignored, which just means the cleanup runs again
                            // at the next start.
                            try { System.IO.File.WriteAllText(flag, "1"); } catch { }
                        }
                    });

                    LoadingStatus.Text = "正在渲染界面...";
                    // Needs _kb, so it has to come after the await above; it returns early while
                    // _kb is null.
                    InitScopeCombos();
                    await RefreshAllAsync();

                    Dispatcher.Invoke(() =>
                    {
                        RefreshCategoryNav();
                        UpdateWatchUI();

                        // The scan waits 500 ms on the thread pool and is not awaited, so the
                        // overlay hides at once while scanning continues.
                        if (_watchService.IsWatching)
                        {
                            WatchStatusLabel.Text = "正在扫描文件夹...";
                            // 后台扫描，不阻塞 UI
                            _ = Task.Run(async () =>
                            {
                                await Task.Delay(500);
                                await _watchService.ScanExistingAsync();
                            });
                        }

                        // 加载完成，隐藏蒙版
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                    });
                }
                catch (Exception ex)
                {
                    // On failure the overlay stays visible with the error text, keeping the
                    // half-loaded page covered.
                    Dispatcher.Invoke(() =>
                    {
                        LoadingStatus.Text = "知识库初始化失败：" + ex.Message;
                        LoadingOverlay.Visibility = Visibility.Visible;
                    });
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// 页面卸载时释放所有残留资源：搜索 CTS、事件订阅、内存数据结构。
        /// 不调用 Instance = null，保持 KnowledgeBaseService 全局单例存活。
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Each token source is cancelled before disposal and then set to null, so later ?.
            // calls skip it.
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = null;
            _searchCts?.Cancel();
            _searchCts?.Dispose();
            _searchCts = null;

            _filterCts?.Cancel();
            _filterCts?.Dispose();
            _filterCts = null;

            _watchService.StatusChanged -= OnWatchStatusChanged;
            _watchService.ItemsImported -= OnItemsImported;
            KnowledgeBaseService.ItemsChanged -= OnKnowledgeItemsChanged;
            WikiCompilerService.CompileStatusChanged -= OnWikiStatusChanged;
            ModalContent.TextChanged -= ModalContent_TextChanged;

            // CoreWebView2 is null if the wiki view never initialized, so there is then no handler
            // to remove.
            if (WikiView?.CoreWebView2 != null)
                WikiView.CoreWebView2.WebMessageReceived -= OnWikiMessage;

            _cardItems.Clear();
            _cardCheckboxes.Clear();
            _selectedIds.Clear();
            // After this, members guarded with _kb?. such as ScopeFilter yield null instead of
            // touching the service.
            _kb = null!;
        }

        private void OnWatchStatusChanged(string msg, bool isErr)
        {
            // Runs on the UI thread via Invoke. Normal messages show in green (0x10B981) and
            // errors in red.
            Dispatcher.Invoke(() =>
            {
                WatchStatusLabel.Text = msg;
                WatchStatusLabel.Foreground = isErr ? Brushes.Red : new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
            });
        }

        private void OnItemsImported()
        {
            // Invoke blocks the raising thread until the refresh finishes.
            Dispatcher.Invoke(RefreshAll);
        }

        private void OnKnowledgeItemsChanged()
        {
            // Queued at Background priority and returns at once, so bursts of change events do not
            // stall the caller.
            _ = Dispatcher.BeginInvoke(new Action(RefreshAll), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Sets _suppressFilterEvents while filling, so SelectedIndex = 0 does not run
        /// SortCombo_SelectionChanged; finally clears the flag even if filling throws.
        /// </summary>
        private void InitSortCombo()
        {
            if (SortCombo is null) return;
            _suppressFilterEvents = true;
            try
            {
                SortCombo.Items.Clear();
                SortCombo.Items.Add(new ComboBoxItem { Content = "最近更新", Tag = "updated" });
                SortCombo.Items.Add(new ComboBoxItem { Content = "最近创建", Tag = "created" });
                SortCombo.Items.Add(new ComboBoxItem { Content = "标题排序", Tag = "title" });
                SortCombo.SelectedIndex = 0;
            }
            finally { _suppressFilterEvents = false; }
        }

        private void SortCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            // Only items whose Tag is a string count; the tag becomes the sort mode and paging
            // restarts at page 1.
            if (SortCombo.SelectedItem is ComboBoxItem { Tag: string sort })
            {
                _sortMode = sort;
                _currentPage = 1;
                // Sort changes go through the debounced refresh, unlike scope changes, which
                // refresh immediately.
                DebouncedFilterRefresh();
            }
        }

        /// <summary>
        /// The wiki view starts on the "_index" page; the stack keeps earlier pages for back
        /// navigation.
        /// </summary>
        private string? _currentWikiPage = "_index";
        private readonly Stack<string> _wikiNavStack = new();

        // ========== 分区筛选状态 ==========

        /// <summary>当前分区筛选ID，null=全部</summary>
        private long? ScopeFilter => _kb?.ResolveScopeFilter(_activeScopeKey);

        // ========== 分区初始化 ==========
        private void InitScopeCombos()
        {
            // Returns without changes if either the combo or the service is missing.
            if (ScopeCombo == null || _kb == null) return;
            _suppressFilterEvents = true;
            try
            {
                var scopes = _kb.GetScopes();

                // 知识库页分区筛选
                ScopeCombo.Items.Clear();
                // The first entry always has Tag "all", which SelectScopeItem falls back to.
                ScopeCombo.Items.Add(new ComboBoxItem { Content = "🌐 全部分区", Tag = "all" });
                foreach (var s in scopes)
                {
                    ScopeCombo.Items.Add(new ComboBoxItem
                    {
                        Content = ScopeIcon(s.Key) + " " + s.Name,
                        Tag = s.Key,
                    });
                }
                // Restores the current scope; an unknown key resets the selection and
                // _activeScopeKey to "all".
                SelectScopeItem(_activeScopeKey);

                // 监视文件夹的分区判定：首项"按元数据判"，余下每个分区一项
                WatchScopeCombo.Items.Clear();
                // "auto" here is a mode, not a scope key, so WatchEchoKey keeps it as it is.
                WatchScopeCombo.Items.Add(new ComboBoxItem { Content = "🧭 按元数据判", Tag = "auto", ToolTip = "每个文件入库前按正文里的学术标识判一次：有 DOI/期刊/卷页/arXiv/参考文献表 → 学术；演示与表格类文件 → 办公；都判不出来 → 落下面这些分区里的学术。判据会写进日志。" });
                foreach (var s in scopes)
                    WatchScopeCombo.Items.Add(new ComboBoxItem { Content = ScopeIcon(s.Key) + " " + s.Name, Tag = s.Key });
                SelectWatchScopeItem(WatchEchoKey(_watchService?.Config.ScopeKey));
            }
            finally { _suppressFilterEvents = false; }
            // Called after the flag is cleared so the hint shows the selection just restored.
            UpdateScopeHint();
        }

        /// <summary>
        /// "office" gets the briefcase icon and every other key the mortarboard.
        /// </summary>
        private static string ScopeIcon(string scopeKey) => scopeKey == "office" ? "💼" : "🎓";

        private string ScopeNameOf(string scopeKey)
        {
            // The key is normalized before comparison. A missing scope or a null _kb gives "未知".
            return _kb?.GetScopes().FirstOrDefault(s => s.Key == KnowledgeScopeKeys.Normalize(scopeKey))?.Name ?? "未知";
        }

        private void SelectScopeItem(string? scopeKey)
        {
            for (int i = 0; i < ScopeCombo.Items.Count; i++)
            {
                if (ScopeCombo.Items[i] is ComboBoxItem item && (string?)item.Tag == scopeKey)
                {
                    ScopeCombo.SelectedIndex = i;
                    return;
                }
            }
            // No matching tag: select the "all" entry and reset the field, so combo and state
            // agree.
            ScopeCombo.SelectedIndex = 0;
            _activeScopeKey = "all";
        }

        /// <summary>
        /// Tries the exact key, then the "academic" entry, and leaves nothing selected (-1) if
        /// neither exists.
        /// </summary>
        private void SelectWatchScopeItem(string? scopeKey)
        {
            for (int i = 0; i < WatchScopeCombo.Items.Count; i++)
            {
                if (WatchScopeCombo.Items[i] is ComboBoxItem item && (string?)item.Tag == scopeKey)
                {
                    WatchScopeCombo.SelectedIndex = i;
                    return;
                }
            }
            // 回退：选学术分区
            for (int i = 0; i < WatchScopeCombo.Items.Count; i++)
            {
                if (WatchScopeCombo.Items[i] is ComboBoxItem item && (string?)item.Tag == "academic")
                {
                    WatchScopeCombo.SelectedIndex = i;
                    return;
                }
            }
            WatchScopeCombo.SelectedIndex = -1;
        }

        private static string WatchEchoKey(string? configKey)
        {
            // Any key except "auto" is normalized so it matches the scope Tags added to the watch
            // combo.
            return configKey == "auto" ? "auto" : KnowledgeScopeKeys.Normalize(configKey);
        }

        private void UpdateScopeHint()
        {
            if (ScopeHintText == null || _kb == null) return;
            // For all scopes the hint lists each name with the first value of GetStats, so scopes
            // A and B with 30 and 5 items read "A 30 · B 5".
            if (_activeScopeKey == "all")
            {
                // 全部分区：列每个分区的条目数
                var parts = _kb.GetScopes().Select(s => $"{s.Name} {_kb.GetStats(s.Id).Item1}");
                ScopeHintText.Text = string.Join(" · ", parts);
                return;
            }
            var scope = _kb.GetScopes().FirstOrDefault(s => s.Key == _activeScopeKey);
            // An unknown key gives an empty hint; otherwise it shows whether the citation graph is
            // built and the chunk policy.
            ScopeHintText.Text = scope == null ? "" : (scope.GraphEnabled ? "建引文图谱 · " : "不建图谱 · ") + "分块策略 " + scope.ChunkPolicy;
        }

        private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressFilterEvents) return;
            if (ScopeCombo.SelectedItem is not ComboBoxItem { Tag: string scopeKey }) return;
            // Re-selecting the active scope is ignored, so no needless refresh runs.
            if (scopeKey == _activeScopeKey) return;
            _activeScopeKey = scopeKey;
            // Paging restarts at 1 and the refresh runs immediately, not through the debounce used
            // for sorting.
            _currentPage = 1;
            UpdateScopeHint();
            RefreshAll();
        }
    }
}
