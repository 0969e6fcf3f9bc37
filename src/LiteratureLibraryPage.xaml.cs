using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using Microsoft.Web.WebView2.Core;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using MessageBox = System.Windows.MessageBox;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using WinMouse = System.Windows.Input.Mouse;
using CoreCursors = System.Windows.Input.Cursors;
using CoreKeyboard = System.Windows.Input.Keyboard;
using CoreModifierKeys = System.Windows.Input.ModifierKeys;
using Timer = System.Threading.Timer;

namespace AcademicPaperAssistant;

public partial class LiteratureLibraryPage : UserControl
{
    private readonly LiteratureService _service = new(null);
    private readonly ObservableCollection<KnowledgeItem> _items = [];
    private readonly ObservableCollection<LiteratureCollection> _collections = [];
    private readonly ObservableCollection<CollectionNode> _collectionTree = [];
    private int _currentPage = 1;
    private int _pageSize = 200;
    private IReadOnlyList<long> _fullTextIds = [];
    private KnowledgeItem? _selected;
    private bool _loading;
    private bool _loadingCollections;
    private bool _collectionBatchMode;
    private bool _citationGraphReady;
    private int _totalCount;
    private string? _fullTextQuery;
    private string? _citationGraphTemplate;
    private long _citationGraphItemId;
    private long? _selectedCollectionId;
    private CollectionNode? _collectionDragNode;
    private Point _collectionDragStart;

    /// <summary>打开页面前要定位的文献 id（0 = 无）。</summary>
    public static long PendingFocusId { get; set; }

    public LiteratureLibraryPage()
    {
        InitializeComponent();
        DomainFilterPanel.Visibility = Visibility.Collapsed;
        LiteratureGrid.ItemsSource = _items;
        CollectionTree.ItemsSource = _collectionTree;
        Loaded += async (_, _) =>
        {
            await LoadCollectionsAsync();
            await LoadAsync();
        };
    }

    /// <summary>从引用提示跳转：定位文献（不在当前页时重新加载）。</summary>
    public void FocusItem(long id)
    {
        PendingFocusId = id;
        if (!IsLoaded) return;
        var matchInView = _items.FirstOrDefault(i => i.Id == id);
        if (matchInView != null)
        {
            LiteratureGrid.SelectedItem = matchInView;
            LiteratureGrid.ScrollIntoView(matchInView);
            PendingFocusId = 0;
        }
        else
        {
            LoadAsync();
        }
    }

    private void UpdatePagingUI(int totalPages)
    {
        if (PageInfoText is null) return;
        PageInfoText.Text = $"第 {_currentPage}/{totalPages} 页 · 共 {_totalCount} 篇";
        PagePrevBtn.IsEnabled = _currentPage > 1;
        PageNextBtn.IsEnabled = _currentPage < totalPages;
    }

    private async void PagePrev_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPage <= 1) return;
        _currentPage--;
        await LoadAsync();
    }

    private async void PageNext_Click(object sender, RoutedEventArgs e)
    {
        _currentPage++;
        await LoadAsync();
    }

    private async void PageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || PageSizeCombo?.SelectedIndex is not int idx) return;
        int size = idx switch { 0 => 100, 1 => 200, _ => 500 };
        if (size == _pageSize) return;
        _pageSize = size;
        _currentPage = 1;
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            StatusText.Text = "正在加载…";
            var (query, preselectedSliceIds) = await BuildQueryAsync(_currentPage, _pageSize);
            var qr = await _service.QueryAsync(query, preselectedSliceIds);
            _items.Clear();
            foreach (var it in qr.Items) _items.Add(it);
            _totalCount = qr.TotalCount;

            int totalPages = Math.Max(1, (int)Math.Ceiling(_totalCount / (double)_pageSize));
            if (_currentPage > totalPages)
            {
                _currentPage = totalPages;
                _loading = false;
                await LoadAsync();
                return;
            }
            UpdatePagingUI(totalPages);

            var searchText = SearchBox.Text?.Trim();
            bool fullTextMode = FullTextToggle.IsChecked == true && !string.IsNullOrWhiteSpace(searchText);
            StatusText.Text = fullTextMode
                ? $"全文命中 {_fullTextIds.Count} 篇 · 当前筛选 {_totalCount} 篇"
                : $"共 {_totalCount} 篇文献";
            ListHint.Text = _items.Count == 0
                ? fullTextMode
                    ? "全文检索没有命中。2 字词只匹配标题/摘要，可换更长、更具体的词组。"
                    : "还没有文献。点右上角「导入 PDF/Word」或「导入 BibTeX」开始。"
                : fullTextMode
                    ? $"全文模式：已按正文命中筛出 {_totalCount} 篇；切回「全文检索」可恢复元数据搜索。"
                    : "双击一行查看详情；选中后可编辑、删除、复制引用或打开 PDF";

            if (_items.Count > 0) LiteratureGrid.SelectedIndex = 0;
            else { _selected = null; ShowEmptyDetail(); }

            if (PendingFocusId > 0)
            {
                var focus = PendingFocusId; PendingFocusId = 0;
                var match = _items.FirstOrDefault(i => i.Id == focus);
                if (match == null)
                {
                    var single = await _service.GetAsync(focus);
                    if (single != null) { _items.Insert(0, single); match = single; }
                }
                if (match != null) LiteratureGrid.SelectedItem = match;
                else StatusText.Text = $"文献 #{focus} 不在当前筛选结果中";
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = "加载失败";
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "文献库", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { _loading = false; }
    }

    private static string? SelectedTag(ComboBox combo)
        => combo.SelectedItem is ComboBoxItem { Tag: string tag } && !string.IsNullOrWhiteSpace(tag) ? tag : null;

    private void InvalidateFullTextCache()
    {
        _fullTextQuery = null;
        _fullTextIds = [];
    }

    private readonly LiteratureCitationOnlineService _onlineCitations = new();
    private readonly Dictionary<string, CitationGraphNode> _citationGraphNodes = new(StringComparer.Ordinal);
    private readonly Dictionary<long, string> _citationGraphExternalInfo = [];

    // ---------------------------------------------------------------------
    // 引文图谱：渲染 + 消息处理 + 详情面板
    // ---------------------------------------------------------------------

    /// <summary>以库内文献为中心：本地解析的引用/被引/未入库参考文献，再补联网（OpenAlex / Semantic Scholar）结果。</summary>
    private async Task OpenCitationGraphAsync(long id)
    {
        try
        {
            var item = await _service.GetAsync(id);
            if (item is null)
            {
                StatusText.Text = "这篇文献已不存在，请刷新列表。";
                return;
            }
            _citationGraphItemId = id;
            CitationGraphOverlay.Visibility = Visibility.Visible;
            CitationGraphSubtitle.Text = item.Title;
            CitationGraphStats.Text = "正在加载…";
            var network = await _service.GetCitationNetworkAsync(id);
            var model = new CitationGraphModel
            {
                Center = new CitationGraphNode
                {
                    Key = "paper", Kind = "center", Title = item.Title, Authors = item.Authors, Year = item.Year,
                    Doi = item.Doi, Venue = item.Journal, Abstract = ShortenForDetail(item.AbstractText), Url = item.Url, LocalId = id,
                },
            };
            model.Nodes.Add(model.Center);
            _citationGraphExternalInfo.Clear();
            foreach (var link in network.References)
            {
                AddGraphEdge(model, "paper", AddLocalGraphNode(model, link), "#10B981", "本文引用");
                model.LocalRefs++;
            }
            foreach (var link in network.CitedBy)
            {
                AddGraphEdge(model, AddLocalGraphNode(model, link), "paper", "#3B82F6", "引用本文");
                model.LocalCited++;
            }
            foreach (var ext in network.ExternalReferences)
            {
                var key = "E" + ext.ExternalId;
                if (model.Nodes.All(n => n.Key != key))
                    model.Nodes.Add(new CitationGraphNode
                    {
                        Key = key, Kind = "external", Title = ext.Title, Authors = ext.Authors, Year = ext.Year,
                        Doi = ext.Doi, Evidence = ext.Evidence, ExternalId = ext.ExternalId,
                    });
                _citationGraphExternalInfo[ext.ExternalId] = BuildExternalEvidence(ext);
                AddGraphEdge(model, "paper", key, "#9CA3AF", "未入库参考文献", dashed: true);
                model.External++;
            }
            model.TitleSuspicious = IsLikelyBadTitle(item.Title);
            if (model.TitleSuspicious)
                model.Warning = "标题疑似不是论文题名（如封面字段），联网匹配可能不准，建议先编辑元数据。";
            // 标题可疑又没有 DOI 时不联网，免得把别的论文当成这篇
            if (!model.TitleSuspicious || !string.IsNullOrWhiteSpace(item.Doi))
                AddOnlineWorks(model, await _onlineCitations.FetchAsync(item));
            await ShowCitationGraphAsync(model);
        }
        catch (Exception ex)
        {
            CitationGraphStats.Text = "加载失败";
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "引文图谱", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>以未入库的论文为中心，只用联网结果。</summary>
    private async Task OpenOnlineCitationGraphAsync(CitationGraphNode node)
    {
        CitationGraphStats.Text = "正在联网查询…";
        try
        {
            var bundle = await _onlineCitations.FetchAsync(new KnowledgeItem { Title = node.Title, Doi = node.Doi });
            if (bundle is null || !bundle.HasAny)
            {
                CitationGraphStats.Text = "联网没有查到这篇论文的引用数据。";
                return;
            }
            _citationGraphItemId = 0;
            CitationGraphSubtitle.Text = node.Title;
            var model = new CitationGraphModel
            {
                Center = new CitationGraphNode
                {
                    Key = "paper", Kind = "center", Title = node.Title, Authors = node.Authors, Year = node.Year, Doi = node.Doi,
                    Venue = node.Venue, Abstract = node.Abstract, Url = node.Url, CitedBy = node.CitedBy,
                },
            };
            model.Nodes.Add(model.Center);
            AddOnlineWorks(model, bundle);
            model.SourceLabel = "联网：" + bundle.Source;
            await ShowCitationGraphAsync(model);
        }
        catch (Exception ex)
        {
            CitationGraphStats.Text = "联网查询失败：" + AiErrorPresenter.Friendly(ex.Message);
        }
    }

    private static string AddLocalGraphNode(CitationGraphModel model, LiteratureCitationLink link)
    {
        var key = "L" + link.ItemId;
        if (model.Nodes.All(n => n.Key != key))
            model.Nodes.Add(new CitationGraphNode
            {
                Key = key, Kind = "local", Title = link.Title, Authors = link.Authors, Year = link.Year, Doi = link.Doi, LocalId = link.ItemId,
            });
        return key;
    }

    private static void AddGraphEdge(CitationGraphModel model, string from, string to, string color, string tooltip, bool dashed = false)
    {
        // 同一篇论文（按 DOI/标题归并到中心）不连自己
        if (from == to) return;
        model.Edges.Add(new CitationGraphEdge { From = from, To = to, Color = color, Tooltip = tooltip, Dashed = dashed });
    }

    /// <summary>联网结果：已在图中的同一篇（DOI 或标题相同）只连边，不重复加点。</summary>
    private static void AddOnlineWorks(CitationGraphModel model, OnlineCitationBundle? bundle)
    {
        if (bundle is null || !bundle.HasAny) return;
        model.SourceLabel = "本地解析 + " + bundle.Source;
        foreach (var work in bundle.References)
        {
            AddGraphEdge(model, "paper", AddOnlineGraphNode(model, work, "online-ref"), "#10B981", "在线：本文引用");
            model.OnlineRefs++;
        }
        foreach (var work in bundle.Citations)
        {
            AddGraphEdge(model, AddOnlineGraphNode(model, work, "online-cited"), "paper", "#3B82F6", "在线：引用本文");
            model.OnlineCited++;
        }
        foreach (var work in bundle.Related)
        {
            AddGraphEdge(model, "paper", AddOnlineGraphNode(model, work, "related"), "#F59E0B", "相关论文", dashed: true);
            model.OnlineRelated++;
        }
    }

    private static string AddOnlineGraphNode(CitationGraphModel model, OnlineCitationItem work, string kind)
    {
        var key = FindNodeKeyByWork(model, work) ?? "O" + work.Key;
        if (model.Nodes.All(n => n.Key != key))
            model.Nodes.Add(new CitationGraphNode
            {
                Key = key, Kind = kind, Title = work.Title, Authors = work.Authors, Year = work.Year, Doi = work.Doi,
                Venue = work.Venue, Abstract = ShortenForDetail(work.Abstract), Url = work.Url, CitedBy = work.CitedBy,
            });
        return key;
    }

    private async Task ShowCitationGraphAsync(CitationGraphModel model)
    {
        CitationGraphOverlay.Visibility = Visibility.Visible;
        if (!_citationGraphReady)
        {
            var env = await App.GetOrCreateWebView2EnvironmentAsync();
            await CitationGraphView.EnsureCoreWebView2Async(env);
            // 模板从 https://appassets.local/ 加载 vis-network
            App.MapAssetsVirtualHost(CitationGraphView.CoreWebView2);
            CitationGraphView.CoreWebView2.WebMessageReceived += OnCitationGraphMessage;
            CitationGraphView.CoreWebView2.NavigationCompleted += OnCitationGraphNavigationCompleted;
            _citationGraphReady = true;
        }
        _citationGraphNodes.Clear();
        foreach (var n in model.Nodes) _citationGraphNodes[n.Key] = n;
        CitationGraphStats.Text = $"库内引用 {model.LocalRefs} · 被库内引用 {model.LocalCited} · 未入库 {model.External} · "
            + $"在线引用 {model.OnlineRefs} · 在线被引 {model.OnlineCited} · 相关 {model.OnlineRelated} · {model.SourceLabel}"
            + (model.HasAnyEdge ? "" : "\n还没有引用关系：点「解析参考文献」从正文提取。")
            + (string.IsNullOrEmpty(model.Warning) ? "" : "\n⚠ " + model.Warning);
        CitationGraphView.CoreWebView2.NavigateToString(RenderGraphHtml(model, _citationGraphNodes, model.Edges));
        ShowNodeDetail("paper");
    }

    /// <summary>详情栏的引用网络：库内引用 / 被引 / 未入库参考文献（可「收为文献」）。</summary>
    private async Task RefreshCitationNetworkAsync()
    {
        var item = _selected;
        if (item is null)
        {
            SetCitationPlaceholder("（选中文献后加载）");
            return;
        }
        try
        {
            var network = await _service.GetCitationNetworkAsync(item.Id);
            if (_selected?.Id != item.Id) return;
            if (network.References.Count + network.CitedBy.Count + network.ExternalReferences.Count == 0)
            {
                SetCitationPlaceholder("（暂无。点「解析参考文献」从正文中提取。）");
                return;
            }
            CitationNetworkPanel.Children.Clear();
            AddCitationSection("引用的库内文献", network.References);
            AddCitationSection("被库内文献引用", network.CitedBy);
            AddCitationSection("未入库的参考文献", network.ExternalReferences);
        }
        catch (Exception ex)
        {
            SetCitationPlaceholder("读取失败：" + AiErrorPresenter.Friendly(ex.Message));
        }
    }

    private void AddCitationSection(string header, IReadOnlyList<LiteratureCitationLink> links)
    {
        if (links.Count == 0) return;
        CitationNetworkPanel.Children.Add(new TextBlock
        {
            Text = $"{header}（{links.Count}）",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 6, 0, 2),
        });
        foreach (var link in links)
        {
            var text = new TextBlock
            {
                Text = "• " + Shorten(link.Title, 80) + (string.IsNullOrWhiteSpace(link.Year) ? "" : $" ({link.Year})"),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
            };
            if (link.ExternalId <= 0)
            {
                CitationNetworkPanel.Children.Add(text);
                continue;
            }
            var promote = new Button { Content = "收为文献", Tag = link.ExternalId, FontSize = 11, Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(6, 0, 0, 0) };
            promote.Click += PromoteExternal_Click;
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            DockPanel.SetDock(promote, Dock.Right);
            row.Children.Add(promote);
            row.Children.Add(text);
            CitationNetworkPanel.Children.Add(row);
        }
    }

    private static string? Prompt(string title, string label, string initial)
    {
        // 取消与空输入都返回空串，按「不改」处理
        var text = Microsoft.VisualBasic.Interaction.InputBox(label, title, initial);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }

    private string RenderGraphHtml(
        CitationGraphModel model,
        Dictionary<string, CitationGraphNode> visible,
        List<CitationGraphEdge> edges)
    {
        // ---- 节点 JSON ----
        var nodes = new StringBuilder("[");
        foreach (var n in visible.Values)
        {
            var (bg, border, shape, size, fontColor, bold) = n.Kind switch
            {
                "center" => ("#EDE9FE", "#6B5CE7", "dot", 34, "#241E3B", true),
                "local" => ("#10B981", "#FFFFFF", "dot", 18, "#064E3B", false),
                "external" => ("#E5E7EB", "#9CA3AF", "box", 14, "#6B7280", false),
                "online-ref" => ("#A7F3D0", "#10B981", "dot", 15, "#065F46", false),
                "online-cited" => ("#BFDBFE", "#3B82F6", "dot", 15, "#1E3A8A", false),
                "related" => ("#FDE68A", "#F59E0B", "diamond", 14, "#78350F", false),
                _ => ("#E5E7EB", "#9CA3AF", "dot", 14, "#374151", false),
            };
            var tooltip = BuildNodeTooltip(n);
            nodes.Append("{id:'").Append(EscapeJs(n.Key)).Append("',");
            nodes.Append("label:'").Append(EscapeJs(Shorten(n.Title, n.Kind == "center" ? 30 : 24))).Append("',");
            nodes.Append("title:'").Append(EscapeJs(tooltip)).Append("',");
            nodes.Append($"color:{{background:'{bg}',border:'{border}'}},");
            nodes.Append($"font:{{color:'{fontColor}',size:{(n.Kind == "center" ? 14 : 12)}{(bold ? ",bold:true" : "")}}},");
            nodes.Append($"size:{size},borderWidth:{(n.Kind == "center" ? 3 : 2)},shape:'{shape}'}},");
        }
        if (nodes.Length > 1) nodes.Length--;
        nodes.Append(']');

        // ---- 边 JSON ----
        var edgesJson = new StringBuilder("[");
        foreach (var e in edges)
        {
            edgesJson.Append($"{{from:'{EscapeJs(e.From)}',to:'{EscapeJs(e.To)}',");
            edgesJson.Append($"label:'{EscapeJs(e.Label)}',");
            edgesJson.Append($"title:'{EscapeJs(e.Tooltip)}',");
            edgesJson.Append($"color:{{color:'{e.Color}',highlight:'{e.Color}'}},width:2,");
            if (e.Dashed) edgesJson.Append("dashes:true,");
            edgesJson.Append($"arrows:{{to:{{enabled:{(e.Arrow ? "true" : "false")},scaleFactor:0.6}}}},");
            edgesJson.Append("smooth:{type:'continuous'}},");
        }
        if (edgesJson.Length > 1) edgesJson.Length--;
        edgesJson.Append(']');

        // ---- 图例 HTML ----
        var legend = new StringBuilder();
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#6B5CE7'></span>当前论文</span>");
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#10B981'></span>库内引用</span>");
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#3B82F6'></span>引用本文</span>");
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#A7F3D0;border:1px solid #10B981'></span>在线引用</span>");
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#FDE68A;border:1px solid #F59E0B'></span>相关论文</span>");
        legend.Append("<span class='legend-item'><span class='legend-dot' style='background:#E5E7EB;border:1px dashed #9CA3AF;border-radius:2px'></span>未入库</span>");
        legend.Append("<br/><span class='legend-item'>箭头 = 引用方向 · 单击节点看详情 · 双击换中心</span>");

        return LoadCitationGraphTemplate()
            .Replace("{{NODES_JSON}}", nodes.ToString())
            .Replace("{{EDGES_JSON}}", edgesJson.ToString())
            .Replace("{{LEGEND_HTML}}", legend.ToString());
    }

    private static string BuildNodeTooltip(CitationGraphNode n)
    {
        var kind = n.Kind switch
        {
            "center" => "当前论文",
            "local" => "库内文献",
            "external" => "未入库参考文献",
            "online-ref" => "在线：本文引用",
            "online-cited" => "在线：引用本文",
            "related" => "在线：相关论文",
            _ => "",
        };
        var sb = new StringBuilder();
        sb.Append("<b>").Append(Esc(n.Title)).Append("</b><br/>").Append(Esc(kind));
        if (!string.IsNullOrWhiteSpace(n.Authors)) sb.Append("<br/>").Append(Esc(n.Authors));
        if (!string.IsNullOrWhiteSpace(n.Year)) sb.Append(" ").Append(Esc(n.Year));
        if (!string.IsNullOrWhiteSpace(n.Venue)) sb.Append("<br/>").Append(Esc(n.Venue));
        if (!string.IsNullOrWhiteSpace(n.Doi)) sb.Append("<br/>DOI: ").Append(Esc(n.Doi));
        if (n.CitedBy > 0) sb.Append($"<br/>被引: {n.CitedBy}");
        sb.Append("<br/><small>单击看详情 · 双击换中心</small>");
        return sb.ToString();
    }

    private void OnCitationGraphMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var msg = e.TryGetWebMessageAsString();
        if (string.IsNullOrWhiteSpace(msg)) return;
        if (msg.StartsWith("sel:", StringComparison.Ordinal))
        {
            var key = msg[4..];
            Dispatcher.Invoke(() => ShowNodeDetail(key));
            return;
        }
        // 双击换中心
        Dispatcher.Invoke(() => HandleNodeDoubleClickAsync(msg));
    }

    private async Task HandleNodeDoubleClickAsync(string key)
    {
        if (key == "paper") return;
        if (!_citationGraphNodes.TryGetValue(key, out var n)) return;
        if (n.LocalId > 0)
            await OpenCitationGraphAsync(n.LocalId);
        else if (!string.IsNullOrWhiteSpace(n.Doi) || !string.IsNullOrWhiteSpace(n.Title))
            await OpenOnlineCitationGraphAsync(n);
    }

    private void ShowNodeDetail(string key)
    {
        if (!_citationGraphNodes.TryGetValue(key, out var n)) return;
        CitationGraphDetailTitle.Text = n.Title;
        CitationGraphDetailMeta.Text = string.Join(" · ", new[]
        {
            n.Kind switch
            {
                "center" => "当前论文",
                "local" => "库内文献",
                "external" => "未入库参考文献",
                "online-ref" => "在线引用",
                "online-cited" => "在线被引",
                "related" => "相关论文",
                _ => "",
            },
            string.IsNullOrWhiteSpace(n.Authors) ? "" : n.Authors,
            string.IsNullOrWhiteSpace(n.Year) ? "" : n.Year,
            n.CitedBy > 0 ? $"被引 {n.CitedBy}" : "",
        }.Where(x => !string.IsNullOrWhiteSpace(x)));
        CitationGraphDetailVenue.Text = string.IsNullOrWhiteSpace(n.Venue) ? "" : n.Venue;
        CitationGraphDetailAbstract.Text = string.IsNullOrWhiteSpace(n.Abstract) ? "—" : n.Abstract;

        CitationGraphDetailActions.Children.Clear();
        // 主操作
        if (n.LocalId > 0 && n.Key != "paper")
        {
            AddDetailButton("以此为中心", primary: true, async () => await OpenCitationGraphAsync(n.LocalId));
            AddDetailButton("在列表中定位", primary: false, () =>
            {
                CitationGraphOverlay.Visibility = Visibility.Collapsed;
                FocusLiteratureRow(n.LocalId);
            });
        }
        else if (n.Key != "paper")
        {
            AddDetailButton("以此为中心（联网）", primary: true, async () => await OpenOnlineCitationGraphAsync(n));
            if (!string.IsNullOrWhiteSpace(n.Doi) || !string.IsNullOrWhiteSpace(n.Title))
                AddDetailButton("加入文献库", primary: false, async () => await ImportGraphNodeAsync(n));
            if (!string.IsNullOrWhiteSpace(n.Url))
                AddDetailButton("打开原文", primary: false, () => OpenUrl(n.Url));
            if (n.IsExternal && _citationGraphExternalInfo.TryGetValue(n.ExternalId, out var evidence))
                AddDetailButton("查看引用证据", primary: false, () =>
                    MessageBox.Show(evidence, "引用证据", MessageBoxButton.OK, MessageBoxImage.Information));
        }
        if (!string.IsNullOrWhiteSpace(n.Doi))
            AddDetailButton("复制 DOI", primary: false, () =>
            { try { System.Windows.Clipboard.SetText(NormalizeDoi(n.Doi)); } catch { } });
    }

    private void AddDetailButton(string text, bool primary, Action action)
    {
        var btn = new Button
        {
            Content = text,
            Style = (Style)FindResource(primary ? "WsPrimaryButton" : "WsSecondaryButton"),
            Padding = new Thickness(10, 6, 10, 6),
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        btn.Click += (_, _) => action();
        CitationGraphDetailActions.Children.Add(btn);
    }

    private async Task ImportGraphNodeAsync(CitationGraphNode n)
    {
        try
        {
            var result = await _service.ImportRecordAsync(new LiteratureRecordDraft(
                n.Title, n.Authors, n.Year, n.Venue,
                n.Doi, "", "", n.Abstract, n.Url));
            StatusText.Text = result.Message;
            if (result.Success)
            {
                await LoadAsync();
                if (result.ItemId > 0) await OpenCitationGraphAsync(result.ItemId);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "加入文献库", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return;
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    private void FocusLiteratureRow(long id)
    {
        var match = _items.FirstOrDefault(i => i.Id == id);
        if (match == null)
        {
            StatusText.Text = "该文献不在当前页，可用搜索定位后再查看。";
            return;
        }
        LiteratureGrid.SelectedItem = match;
        LiteratureGrid.ScrollIntoView(match);
    }

    private void CitationGraphClose_Click(object sender, RoutedEventArgs e)
    {
        CitationGraphOverlay.Visibility = Visibility.Collapsed;
        CitationGraphView.CoreWebView2?.NavigateToString("<html><body></body></html>");
    }

    private async void CitationGraphRefresh_Click(object sender, RoutedEventArgs e)
    {
        if (_citationGraphItemId > 0)
            await OpenCitationGraphAsync(_citationGraphItemId);
    }

    private async void CitationGraphExport_Click(object sender, RoutedEventArgs e)
    {
        if (!_citationGraphReady || CitationGraphView.CoreWebView2 == null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PNG 图片 (*.png)|*.png",
            FileName = $"引文图谱_{DateTime.Now:yyyyMMdd_HHmmss}.png",
        };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        try
        {
            await using var fs = File.Create(dlg.FileName);
            await CitationGraphView.CoreWebView2.CapturePreviewAsync(
                CoreWebView2CapturePreviewImageFormat.Png, fs);
            StatusText.Text = $"图谱已导出：{dlg.FileName}";
        }
        catch (Exception ex)
        {
            MessageBox.Show(AiErrorPresenter.Friendly(ex.Message), "导出图谱失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnCitationGraphNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess) return;
        Dispatcher.Invoke(() => CitationGraphSubtitle.Text = "图谱渲染失败，请重试");
    }

    private string LoadCitationGraphTemplate()
    {
        if (_citationGraphTemplate != null) return _citationGraphTemplate;
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "KnowledgeGraph", "graph-template.html");
        _citationGraphTemplate = File.Exists(path)
            ? File.ReadAllText(path, Encoding.UTF8)
            : "<html><body>模板文件未找到</body></html>";
        return _citationGraphTemplate;
    }

    private static string BuildExternalEvidence(LiteratureCitationLink ext)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"未入库参考文献：{ext.Title}");
        if (!string.IsNullOrWhiteSpace(ext.Doi))
            sb.AppendLine($"DOI：{ext.Doi}");
        if (!string.IsNullOrWhiteSpace(ext.Authors))
            sb.AppendLine($"作者：{ext.Authors}");
        if (!string.IsNullOrWhiteSpace(ext.Year))
            sb.AppendLine($"年份：{ext.Year}");
        if (!string.IsNullOrWhiteSpace(ext.Evidence))
            sb.AppendLine().Append(ext.Evidence);
        return sb.ToString();
    }

    private static bool IsLikelyBadTitle(string title)
    {
        var value = (title ?? "").Trim();
        if (value.Length < 6) return true;
        return BadTitlePattern.IsMatch(value);
    }

    private static string NormalizeDoi(string? doi)
        => (doi ?? "")
            .Trim()
            .Replace("https://doi.org/", "", StringComparison.OrdinalIgnoreCase)
            .Replace("http://doi.org/", "", StringComparison.OrdinalIgnoreCase)
            .Replace("doi:", "", StringComparison.OrdinalIgnoreCase)
            .Trim();

    private static string NormalizeTitle(string? title)
        => new((title ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string? FindNodeKeyByWork(CitationGraphModel model, OnlineCitationItem item)
    {
        var doi = NormalizeDoi(item.Doi);
        var title = NormalizeTitle(item.Title);
        foreach (var node in model.Nodes)
        {
            if (doi.Length > 0 && string.Equals(NormalizeDoi(node.Doi), doi, StringComparison.OrdinalIgnoreCase))
                return node.Key;
            if (title.Length > 8 && string.Equals(NormalizeTitle(node.Title), title, StringComparison.Ordinal))
                return node.Key;
        }
        return null;
    }

    private static string Shorten(string? s, int max)
    {
        s = (s ?? "").Trim();
        return s.Length <= max ? s : s[..max] + "…";
    }

    private static string ShortenForDetail(string? s)
    {
        s = (s ?? "").Trim();
        return s.Length <= 1600 ? s : s[..1600] + "…";
    }

    private static string Esc(string? s) => WebUtility.HtmlEncode(s ?? "");

    private static string EscapeJs(string? s)
        => (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n")
            .Replace("<", "\\x3C").Replace(">", "\\x3E");
}
