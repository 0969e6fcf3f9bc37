/*
 * Hosts feature pages in one window, with a category-grouped navigation column on the left and a
 * content host on the right. Pages are built on demand by name from WindowManager.PageFactories.
 * Show swaps the host content, pushes the previous entry onto a back stack and retitles the
 * window. Before any page is replaced, or the window closes, LeaveCurrent runs the credential
 * page's leave hook. Feature buttons route through FeatureNavigationService instead of calling
 * Navigate directly.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Windows;

/// <summary>
/// 功能中心 Shell：左侧按分类竖排列出 FeatureNavigationService 的功能，右侧承载
/// WindowManager.PageFactories 构建的页面，并保留后退历史。
/// </summary>
public class FeatureShellWindow : Window
{
    private readonly ContentControl _host = new();
    private readonly StackPanel _nav = new() { Margin = new Thickness(8) };
    /// <summary>
    /// Each entry keeps the built page instance, so going back restores that page with its state
    /// instead of rebuilding it.
    /// </summary>
    private readonly Stack<(string PageName, string Title, object Content)> _history = new();
    /// <summary>
    /// Null until the first page is shown; Navigate relies on this to avoid pushing an empty
    /// history entry.
    /// </summary>
    private (string PageName, string Title, object Content)? _current;

    public FeatureShellWindow()
    {
        Title = "瞭望塔科研 - 功能中心";
        Width = 1400;
        Height = 850;
        MinWidth = 900;
        MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var navBorder = new Border
        {
            Background = Brush("#F7F7FB"),
            BorderBrush = Brush("#E5E7EB"),
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };
        grid.Children.Add(navBorder);
        Grid.SetColumn(_host, 1);
        grid.Children.Add(_host);
        Content = grid;

        BuildNavigation();
        // Closing the window runs the leave hook too, so a credential page that is open at close
        // is handled like one being navigated away from.
        Closed += (_, _) => LeaveCurrent();
    }

    public bool CanGoBack => _history.Count > 0;

    /// <summary>显示功能中心首页（PageFactories 的 "Home" 页）。</summary>
    public void ShowHome()
    {
        // Choosing Home while already on it does nothing, so no duplicate history entries pile up.
        if (_current is { PageName: "Home" }) return;
        Navigate("Home", "功能中心");
    }

    public void Navigate(string pageName, string title)
    {
        // Unknown page names are ignored without any message.
        if (!WindowManager.PageFactories.TryGetValue(pageName, out var factory)) return;
        UserControl page;
        // A factory that throws is logged and reported, and the current page stays shown.
        try
        {
            page = factory();
        }
        catch (Exception ex)
        {
            LoggerService.Log("window_open_error", $"创建页面失败 pageName={pageName} title={title}: {ex}");
            MessageBox.Show($"无法打开「{title}」页面。\n\n异常信息：{ex.Message}", "打开失败",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // The first page ever shown is not pushed to history.
        Show((pageName, title, page), pushHistory: _current != null);
    }

    public void GoBack()
    {
        if (_history.Count == 0) return;
        // The outgoing page is not pushed, so it is discarded and history only moves backward.
        Show(_history.Pop(), pushHistory: false);
    }

    private void Show((string PageName, string Title, object Content) entry, bool pushHistory)
    {
        // Must run before _current is reassigned, while it still points at the outgoing page.
        LeaveCurrent();
        if (pushHistory && _current != null) _history.Push(_current.Value);
        _current = entry;
        _host.Content = entry.Content;
        Title = $"瞭望塔科研 - {entry.Title}";
    }

    private void LeaveCurrent()
    {
        // 凭证管理页离开时锁定金库
        if (_current?.Content is Pages.CredentialManagerPage credentialPage)
            credentialPage.OnLeaving();
    }

    private void BuildNavigation()
    {
        _nav.Children.Add(NavButton("🧭", "功能中心", (_, _) => ShowHome()));
        foreach (var category in FeatureNavigationService.GetAllCategories())
        {
            _nav.Children.Add(new TextBlock
            {
                Text = category,
                Foreground = Brush("#6B7280"),
                FontSize = 12,
                Margin = new Thickness(8, 12, 0, 4)
            });
            foreach (var feature in FeatureNavigationService.GetFeaturesByCategory(category))
            {
                // Each button's lambda captures this feature's id.
                var id = feature.Id;
                // Features without an "emoji" icon get an empty icon slot.
                _nav.Children.Add(NavButton(feature.Icons.GetValueOrDefault("emoji", ""), feature.Name,
                    (_, _) => FeatureNavigationService.NavigateInShell(id)));
            }
        }
    }

    private static Button NavButton(string emoji, string text, RoutedEventHandler click)
    {
        var button = new Button
        {
            Content = $"{emoji}  {text}",
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0, 1, 0, 1),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand
        };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Parses hex colour strings such as "#F7F7FB", creating a new converter on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
