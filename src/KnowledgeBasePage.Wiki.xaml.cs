/*
 * Drives the Wiki part of the knowledge base page. It shows compile progress in a status bar and
 * in the button tooltip, saves the Wiki and auto-compile switches to config, and shows compiled
 * Wiki pages in a WebView2 overlay. Status updates arrive through OnWikiStatusChanged, which
 * stores the latest status in _currentStatus and queues UpdateWikiStatusUI on the dispatcher.
 * Navigation keeps the current key in _currentWikiPage and earlier keys in _wikiNavStack:
 * NavigateWikiPageAsync pushes onto the stack, WikiBack_Click pops from it, and the breadcrumb
 * builders read it. Links and citations clicked inside a rendered page come back as WIKI: and
 * CITE: web messages.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AcademicPaperAssistant;

public partial class KnowledgeBasePage : UserControl
{
    /// <summary>
    /// Config is reloaded on every call, so a switch saved elsewhere shows on the next status
    /// update. When Wiki is off, the bar and progress text are hidden and the method returns before
    /// the tooltip is rebuilt.
    /// </summary>
    private void UpdateWikiStatusUI(WikiCompileStatus status)
    {
        var config = AssistantConfig.Load();
        var enabled = config.WikiEnabled;
        var autoStatus = config.AutoWikiEnabled ? "自动编译:开" : "自动编译:关";

        if (!enabled)
        {
            WikiStatusBar.Visibility = Visibility.Collapsed;
            WikiProgressText.Visibility = Visibility.Collapsed;
            return;
        }

        WikiStatusBar.Visibility = Visibility.Visible;

        string toolTip, btnTip;
        switch (status.Phase)
        {
            case WikiCompilePhase.Idle:
                // An Idle status with no compile time still counts as ready when the Wiki
                // directory holds at least one .md file; only then does the detail line fall back
                // to the text without a time.
                bool isDefaultLib = Directory.Exists(WikiDir) && Directory.GetFiles(WikiDir, "*.md").Length > 0;
                if (status.LastCompileTime.HasValue || isDefaultLib)
                {
                    WikiStatusIcon.Text = "✅";
                    WikiStatusTitle.Text = $"Wiki 百科已就绪（{autoStatus}）";
                    if (status.LastCompileTime.HasValue)
                        WikiStatusDetail.Text = $"最后编译: {status.LastCompileTime:yyyy-MM-dd HH:mm} · 共 {status.CompletedPages} 页";
                    else
                        WikiStatusDetail.Text = "已编译 · 点击「📖 编译Wiki」可重新编译";
                    WikiProgressBar.Visibility = Visibility.Collapsed;
                    WikiProgressText.Visibility = Visibility.Collapsed;
                }
                else
                {
                    WikiStatusIcon.Text = "📖";
                    WikiStatusTitle.Text = $"Wiki 百科（{autoStatus}）";
                    WikiStatusDetail.Text = config.AutoWikiEnabled ? "尚未编译 — 导入知识条目后将自动触发编译" : "尚未编译 — 点击「📖 编译Wiki」按钮手动触发";
                    WikiProgressBar.Visibility = Visibility.Collapsed;
                    WikiProgressText.Visibility = Visibility.Collapsed;
                }
                break;
            case WikiCompilePhase.Starting:
            case WikiCompilePhase.CompilingCategories:
            case WikiCompilePhase.CompilingConcepts:
            case WikiCompilePhase.GeneratingIndex:
                WikiStatusIcon.Text = "⏳";
                WikiStatusTitle.Text = status.Phase switch
                {
                    WikiCompilePhase.Starting => "正在启动编译...",
                    WikiCompilePhase.CompilingCategories => $"正在编译分类页面 ({status.CompletedPages}/{status.TotalPages})",
                    WikiCompilePhase.CompilingConcepts => $"正在生成概念页面 ({status.CompletedPages}/{status.TotalPages})",
                    WikiCompilePhase.GeneratingIndex => "正在生成索引...",
                    _ => "编译中..."
                };
                WikiStatusDetail.Text = status.Message ?? "";
                WikiProgressBar.Visibility = Visibility.Visible;
                // With TotalPages at 0 the bar is indeterminate and Value is not set, so no
                // division by zero happens; for example, 3 of 12 pages gives 25.
                WikiProgressBar.IsIndeterminate = status.TotalPages == 0;
                if (status.TotalPages > 0)
                    WikiProgressBar.Value = (double)status.CompletedPages / status.TotalPages * 100;
                WikiProgressText.Text = $"⏳ {status.CompletedPages}/{status.TotalPages}";
                WikiProgressText.Visibility = Visibility.Visible;
                break;
            case WikiCompilePhase.Complete:
                WikiStatusIcon.Text = "✅";
                WikiStatusTitle.Text = $"编译完成 · {status.CompletedPages} 页";
                WikiStatusDetail.Text = status.Message ?? $"编译时间: {DateTime.Now:yyyy-MM-dd HH:mm}";
                WikiProgressBar.Visibility = Visibility.Collapsed;
                WikiProgressText.Visibility = Visibility.Collapsed;
                UpdateWikiCard(WikiCompilerService.GetOverview());
                // 8 秒后恢复正常显示
                _ = Task.Delay(8000).ContinueWith(_ => Dispatcher.InvokeAsync(() =>
                {
                    // This runs eight seconds later on the UI thread and checks the newest stored
                    // status, not the captured one, so a compile or error that started meanwhile
                    // is not overwritten. The detail line reads fresh figures from the service.
                    if (_currentStatus?.Phase == WikiCompilePhase.Complete)
                    {
                        WikiStatusIcon.Text = "✅";
                        WikiStatusTitle.Text = "Wiki 百科已就绪";
                        var current = WikiCompilerService.GetStatus();
                        WikiStatusDetail.Text = $"最后编译: {current.LastCompileTime:yyyy-MM-dd HH:mm} · 共 {current.CompletedPages} 页";
                    }
                }));
                break;
            case WikiCompilePhase.Error:
                WikiStatusIcon.Text = "❌";
                WikiStatusTitle.Text = "编译失败";
                WikiStatusDetail.Text = status.LastError ?? "未知错误";
                WikiProgressBar.Visibility = Visibility.Collapsed;
                WikiProgressText.Visibility = Visibility.Collapsed;
                break;
        }

        // The tooltip is rebuilt for every phase. Idle shows the last compile or "not compiled",
        // Complete and Error have fixed labels, and every running phase shows completed/total
        // counts.
        var phaseLabel = status.Phase switch
        {
            WikiCompilePhase.Idle => status.LastCompileTime.HasValue ? $"最后编译: {status.LastCompileTime:yyyy-MM-dd HH:mm} · {status.CompletedPages}页" : "尚未编译",
            WikiCompilePhase.Complete => $"编译完成: {status.CompletedPages}页",
            WikiCompilePhase.Error => "编译失败",
            _ => $"编译中... ({status.CompletedPages}/{status.TotalPages})"
        };
        toolTip = phaseLabel;
        btnTip = config.AutoWikiEnabled ? "自动编译:开" : "自动编译:关";
        WikiBtn.ToolTip = $"左键浏览百科 · {btnTip}\n\n{toolTip}";
    }

    private void OnWikiStatusChanged(WikiCompileStatus status)
    {
        // The status is stored before the UI update is queued, so the delayed Complete check sees
        // the newest phase even while updates wait. InvokeAsync means controls are only touched on
        // the dispatcher thread, whatever thread raised the event.
        _currentStatus = status;
        Dispatcher.InvokeAsync(() => UpdateWikiStatusUI(status));
    }

    // ─── Wiki 百科 Overlay ───

    private async void ShowWiki_Click(object sender, RoutedEventArgs e)
    {
        await OpenWikiOverlayAsync("_index");
    }

    private async Task OpenWikiOverlayAsync(string pageKey)
    {
        WikiOverlay.Visibility = Visibility.Visible;
        // Opening the overlay starts a new history with Back disabled. _currentWikiPage is kept,
        // so if it differs from the target, NavigateWikiPageAsync pushes it onto the new stack.
        _wikiNavStack.Clear();
        WikiBackBtn.IsEnabled = false;
        WikiBreadcrumb.Text = "百科首页";
        await NavigateWikiPageAsync(pageKey);
    }

    private async void ModalItemPage_Click(object sender, RoutedEventArgs e)
    {
        var id = _editingId;
        // An id of zero or less means no item is open in the modal, so nothing happens.
        if (id <= 0) return;
        ModalItemPageBtn.IsEnabled = false;
        ModalItemPageBtn.Content = "⏳ 装配中";
        try
        {
            var res = await WikiCompilerService.EnsureItemPageAsync(id);
            // A null page is reported with the service's reason and leaves the modal open. On
            // success the modal closes and _editingId is cleared before the overlay opens at the
            // page's slug.
            if (res.Page == null)
            {
                MessageBox.Show(res.Reason ?? "条目页装配失败", "条目页", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ModalOverlay.Visibility = Visibility.Collapsed;
            _editingId = 0;
            await OpenWikiOverlayAsync(res.Page.Slug);
        }
        catch (Exception ex)
        {
            MessageBox.Show("条目页装配失败：" + AcademicPaperAssistant.Services.AI.AiErrorPresenter.Friendly(ex.Message), "条目页", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on every path, including the early return and the exception path, so the button
            // never stays disabled.
            ModalItemPageBtn.IsEnabled = true;
            ModalItemPageBtn.Content = "📖 条目页";
        }
    }

    private void WikiToggle_RightClick(object sender, MouseButtonEventArgs e)
    {
        // Handled stops the right-click from going further. Only AutoWikiEnabled is flipped and
        // saved; then the button and the status bar are refreshed, with status fetched from the
        // service.
        e.Handled = true;

        var config = AssistantConfig.Load();
        config.AutoWikiEnabled = !config.AutoWikiEnabled;
        config.Save();
        UpdateWikiToggleUI();
        UpdateWikiStatusUI(WikiCompilerService.GetStatus());
    }

    private void AutoWikiToggle_Changed(object sender, RoutedEventArgs e)
    {
        // UpdateWikiToggleUI sets this flag while it writes IsChecked, so that sync does not write
        // the config back again.
        if (_suppressWikiToggle) return;
        var config = AssistantConfig.Load();
        config.AutoWikiEnabled = AutoWikiToggle.IsChecked == true;
        config.Save();
        UpdateWikiStatusUI(WikiCompilerService.GetStatus());
    }

    private void WikiToggle_Click(object sender, RoutedEventArgs e)
    {
        var config = AssistantConfig.Load();
        var nextState = !config.WikiEnabled;

        // Only switching on asks for consent, because item data will be sent to an AI API. Cancel
        // returns with config unchanged. Switching off saves at once.
        if (nextState)
        {
            var result = MessageBox.Show(
                "开启 Wiki 编译后，知识库条目的标题、内容、分类、关联关系等数据将通过 API 上传给 AI 大模型进行分析总结，生成结构化的百科页面。\n\n" +
                "⚠ 请确认您已获得数据上传授权，且不包含敏感信息。\n\n" +
                "是否继续开启？",
                "确认开启 Wiki 编译",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning);

            if (result != MessageBoxResult.OK)
                return;
        }

        config.WikiEnabled = nextState;
        config.Save();
        UpdateWikiToggleUI();
    }

    private void UpdateWikiToggleUI()
    {
        var config = AssistantConfig.Load();
        // try/finally clears the flag even if setting IsChecked throws, so later user clicks are
        // still saved.
        _suppressWikiToggle = true;
        try
        {
            if (AutoWikiToggle != null)
                AutoWikiToggle.IsChecked = config.AutoWikiEnabled;
        }
        finally { _suppressWikiToggle = false; }

        // There are three looks: darker purple with 🔄 for auto-compile, lighter purple for manual
        // only, and pale for Wiki off. UpdateWikiStatusUI replaces this tooltip when it runs with
        // Wiki on.
        if (config.WikiEnabled)
        {
            WikiBtn.Foreground = Brushes.White;
            if (config.AutoWikiEnabled)
            {
                WikiBtn.Background = new SolidColorBrush(Color.FromRgb(107, 92, 231));
                WikiBtn.Content = "📖 知识百科 🔄";
                WikiBtn.ToolTip = "左键浏览百科\n当前：自动编译已开启，导入条目后自动触发";
            }
            else
            {
                WikiBtn.Background = new SolidColorBrush(Color.FromRgb(139, 124, 247));
                WikiBtn.Content = "📖 知识百科";
                WikiBtn.ToolTip = "左键浏览百科\n当前：仅在手动点击「编译Wiki」时触发";
            }
        }
        else
        {
            WikiBtn.Background = new SolidColorBrush(Color.FromRgb(199, 193, 232));
            WikiBtn.Foreground = Brushes.White;
            WikiBtn.Content = "📖 知识百科（已关闭）";
            WikiBtn.ToolTip = "左键浏览百科\n不支持自动编译（可在「设置」中开启 Wiki）";
        }
    }

    private void CloseWiki_Click(object sender, RoutedEventArgs e)
    {
        WikiOverlay.Visibility = Visibility.Collapsed;
        // Loading an empty document clears the last page from the view; the null check skips views
        // that were never set up.
        WikiView.CoreWebView2?.NavigateToString("<html><body></body></html>");
    }

    private void WikiHome_Click(object sender, RoutedEventArgs e)
    {
        // The call is not awaited; NavigateWikiPageAsync catches its own errors. Because
        // _currentWikiPage is kept, going home from another page pushes that page, so Back returns
        // to it.
        _wikiNavStack.Clear();
        NavigateWikiPageAsync("_index");
    }

    private void WikiBack_Click(object sender, RoutedEventArgs e)
    {
        if (_wikiNavStack.Count == 0) return;
        var prevPage = _wikiNavStack.Pop();
        // The popped key is set as current first, so NavigateWikiPageAsync sees current equal to
        // the target and does not push it back.
        _currentWikiPage = prevPage;
        NavigateWikiPageAsync(prevPage);
    }

    /// <summary>
    /// A Stack enumerates newest first, so Reverse lists history oldest first. Pushes of "A_b" then
    /// "C" with current "D" give "百科首页 &gt; A b &gt; C &gt; D".
    /// </summary>
    private void UpdateWikiBreadcrumb(string pageName)
    {
        if (pageName == "_index") { WikiBreadcrumb.Text = "百科首页"; return; }
        var title = pageName.Replace("_", " ").Trim();
        var parts = new List<string>();
        foreach (var p in _wikiNavStack.Reverse())
            parts.Add(p.Replace("_", " ").Trim());
        parts.Add(title);
        WikiBreadcrumb.Text = "百科首页 > " + string.Join(" > ", parts);
    }

    private void WikiFullscreen_Click(object sender, RoutedEventArgs e)
    {
        _wikiFullscreen = !_wikiFullscreen;
        if (_wikiFullscreen)
        {
            // NaN means auto size, so Stretch fills the overlay less a 20-unit margin. Leaving
            // fullscreen restores the fixed 1100×700 centered box.
            WikiContentBorder.Width = double.NaN;
            WikiContentBorder.Height = double.NaN;
            WikiContentBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            WikiContentBorder.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            WikiContentBorder.Margin = new Thickness(20);
            WikiFullscreenBtn.Content = "🗗";
            WikiFullscreenBtn.ToolTip = "退出全屏";
        }
        else
        {
            WikiContentBorder.Width = 1100;
            WikiContentBorder.Height = 700;
            WikiContentBorder.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            WikiContentBorder.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            WikiContentBorder.Margin = new Thickness(0);
            WikiFullscreenBtn.Content = "🗖";
            WikiFullscreenBtn.ToolTip = "全屏";
        }
    }

    // ─── Wiki 浏览器核心 ───

    private async Task NavigateWikiPageAsync(string pageKey)
    {
        // The previous key is kept so the catch block can undo the push. A push only happens when
        // a page is open and differs from the target, so the first open and reloads add no
        // history.
        var previousPage = _currentWikiPage;
        if (!string.IsNullOrEmpty(_currentWikiPage) && _currentWikiPage != pageKey)
            _wikiNavStack.Push(_currentWikiPage);

        try
        {
            _currentWikiPage = pageKey;
            WikiBackBtn.IsEnabled = _wikiNavStack.Count > 0;

            // WebView2 is set up once, on first navigation, with the shared environment and the
            // assets virtual host. The message handler below is attached only once, so one click
            // never triggers two navigations.
            if (!_wikiReady)
            {
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await WikiView.EnsureCoreWebView2Async(env);
                App.MapAssetsVirtualHost(WikiView.CoreWebView2);
                _wikiReady = true;
            }
            if (WikiView.CoreWebView2 == null) return;

            if (!_wikiHandlerRegistered)
            {
                WikiView.CoreWebView2.WebMessageReceived += OnWikiMessage;
                _wikiHandlerRegistered = true;
            }

            // 页面登记簿是唯一的事实来源。ResolveWikiPage 先按 slug 查，再退到按标题查。
            var page = ResolveWikiPage(pageKey);
            // An unknown key shows a placeholder page with a link back to the index instead of
            // failing. The key still becomes current and stays in history.
            if (page == null)
            {
                WikiBreadcrumb.Text = "📖 页面未编译";
                var html = BuildWikiHtml(
                    $"# 页面未编译\n\nWiki 页面 **{pageKey}** 尚未生成。\n\n请等待后台编译完成。\n\n[[_index]]",
                    null);
                WikiView.CoreWebView2.NavigateToString(html);
                return;
            }

            UpdateWikiBreadcrumb(page);
            var path = WikiPaths.PathFor(page.Slug);
            // The register can list a page whose markdown file is gone. The placeholder names its
            // title, id and expected path.
            if (!File.Exists(path))
            {
                WikiBreadcrumb.Text = "📖 页面文件缺失";
                var html = BuildWikiHtml(
                    $"# 页面文件缺失\n\n登记簿里有 **{page.Title}**（#{page.Id}），但文件不在\n\n`{path}`\n\n重新编译一次 Wiki 可恢复这一页。\n\n[[_index]]",
                    page);
                WikiView.CoreWebView2.NavigateToString(html);
                return;
            }

            var markdown = await File.ReadAllTextAsync(path);
            WikiView.CoreWebView2.NavigateToString(BuildWikiHtml(markdown, page));
        }
        catch (Exception ex)
        {
            // The push is undone under the same condition that made it, restoring history and the
            // current key. TryPop also copes with an empty stack.
            if (!string.IsNullOrEmpty(previousPage) && previousPage != pageKey)
                _wikiNavStack.TryPop(out _);
            _currentWikiPage = previousPage;
            WikiBackBtn.IsEnabled = _wikiNavStack.Count > 0;
            WikiBreadcrumb.Text = "📖 页面加载失败";
            MessageBox.Show("Wiki 页面加载失败：" + ex.Message, "Wiki", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>按页面键解析到登记簿。先按 slug，再按标题 —— 两条都不中就是真没有这一页。</summary>
    private WikiPage? ResolveWikiPage(string pageKey)
    {
        // A missing store or a blank key gives null, which the caller shows as an uncompiled page.
        // The title fallback looks through all pages, ignores case and takes the first match.
        if (_kb == null || string.IsNullOrWhiteSpace(pageKey)) return null;
        var bySlug = _kb.GetWikiPageBySlug(pageKey);
        if (bySlug != null) return bySlug;
        return _kb.GetWikiPages(null).FirstOrDefault(p => string.Equals(p.Title, pageKey, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>面包屑：优先用页面登记簿里的标题。</summary>
    private void UpdateWikiBreadcrumb(WikiPage page)
    {
        // The index page always shows just the home crumb, whatever the history holds.
        if (page.Kind == "index") { WikiBreadcrumb.Text = "百科首页"; return; }
        // Each history key is shown by its registered title, or by the raw key with underscores
        // turned into spaces when it does not resolve.
        var parts = _wikiNavStack.Reverse().Select(k => ResolveWikiPage(k)?.Title ?? k.Replace("_", " ").Trim()).ToList();
        parts.Add(page.Title);
        WikiBreadcrumb.Text = "百科首页 > " + string.Join(" > ", parts);
    }

    /// <summary>Wiki 页内消息：WIKI:&lt;key&gt; 跳转，CITE:&lt;anchor&gt; 打开出处。</summary>
    private void OnWikiMessage(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
    {
        var raw = e.TryGetWebMessageAsString();
        if (string.IsNullOrWhiteSpace(raw)) return;
        // Both prefixes are five characters, so "WIKI:_index" yields "_index". Work runs on the UI
        // thread through Dispatcher.Invoke, and messages with any other prefix are ignored.
        if (raw.StartsWith("WIKI:"))
        {
            var pageName = raw[5..];
            Dispatcher.Invoke(() => NavigateWikiPageAsync(pageName));
            return;
        }
        if (raw.StartsWith("CITE:"))
        {
            var anchorRaw = raw[5..];
            Dispatcher.Invoke(() => OpenAnchorFromWiki(anchorRaw));
        }
    }

    private void OpenAnchorFromWiki(string anchorRaw)
    {
        // An anchor that does not parse is shown raw so the user can see what was clicked.
        if (!AcademicPaperAssistant.Services.Agent.CitationAnchor.TryParse(anchorRaw, out var anchor))
        {
            MessageBox.Show("这个锚点不符合语法，打不开：\n\n" + anchorRaw, "Wiki 锚点", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A false result from OpenCitation is reported as the cited item no longer being in the
        // knowledge base.
        if (!OpenCitation(anchor.ItemId, anchor.ChunkId, anchor.Page))
        {
            MessageBox.Show(
                $"条目 #{anchor.ItemId} 已经不在知识库里了。\n\n" +
                $"这一页是它被删之前编译的，页面上关于它的那段叙述现在没有原文可对。",
                "出处已失效", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
