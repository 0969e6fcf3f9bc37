/*
 * Opens the application's pages either as separate tool windows or inside the single feature
 * shell, and sends "Chat" to the main window. OpenToolWindow checks access and reuses a registered
 * singleton window if one exists. Otherwise it builds the page from PageFactories, wraps it in a
 * new Window and records it in _toolWindows, and also in _singletonWindows for singleton pages.
 * Each window's Closed handler removes it from both collections. The shell is created on demand
 * and forgotten when it closes. ShowHomeWindow does nothing until RegisterMainWindow has been
 * called.
 */
using AcademicPaperAssistant.Pages;
using AcademicPaperAssistant.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AcademicPaperAssistant.Services;

public static class WindowManager
{
    /// <summary>
    /// Tool windows that are still open. CloseAllToolWindows iterates over a copy, because closing
    /// a window removes it from this list.
    /// </summary>
    private static readonly List<Window> _toolWindows = new();
    /// <summary>
    /// Null until RegisterMainWindow runs.
    /// </summary>
    private static MainWindow? _mainWindow;
    /// <summary>
    /// Assigned only inside the Closed handler in OpenToolWindow.
    /// </summary>
    private static Window? _backgroundChatWindow;
    /// <summary>
    /// The single shell instance, or null when none is open. Its own Closed handler resets this
    /// field.
    /// </summary>
    private static AcademicPaperAssistant.Windows.FeatureShellWindow? _featureShell;

    /// <summary>
    /// 单例页面：AI 配置、设置、技能、MCP、Python 微服务是系统级配置入口，
    /// 保证全局只有一个窗口实例；打开页面时复用或激活已有窗口，避免重复打开。
    /// </summary>
    private static readonly Dictionary<string, Window> _singletonWindows = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lookups ignore case. Only names listed here are reused; every other page opens a new window
    /// on each call.
    /// </summary>
    private static readonly HashSet<string> SingletonPages = new(StringComparer.OrdinalIgnoreCase)
    {
        "ApiSettings", "Settings", "SkillManagement", "McpServer", "PythonService",
        "KnowledgeBase", "LiteratureLibrary", "MemoryVisualization", "Help", "TopicList",
        "CredentialManagerPage"
    };

    // 页面名到页面实例的工厂
    public static readonly Dictionary<string, Func<UserControl>> PageFactories =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Home"] = () => new HomePage(),
            ["Help"] = () => new HelpPage(),
            ["TopicList"] = () => new TopicListPage(),
            ["TopicSelection"] = () => new TopicSelectionPage(),
            ["Topic"] = () => new TopicSelectionPage(),
            ["PaperReview"] = () => new PaperReviewPage(),
            ["AcademicPaperReview"] = () => new AcademicPaperReviewPage(),
            ["DefenseSimulation"] = () => new DefenseSimulationPage(),
            ["MarkdownExport"] = () => new MarkdownExportPage(),
            ["DiagramGeneration"] = () => new DiagramGenerationPage(),
            ["DrawioViewer"] = () => new DrawioViewerPage(),
            ["LocalChartGeneration"] = () => new LocalChartGenerationPage(),
            ["MathFormula"] = () => new MathFormulaPage(),
            ["TableConverter"] = () => new TableConverterPage(),
            ["CitationSearch"] = () => new CitationSearchPage(),
            ["CitationVerify"] = () => new CitationVerifyPage(),
            ["IntelligentCitation"] = () => new IntelligentCitationPage(),
            ["CitationFormat"] = () => new CitationFormatPage(),
            ["WordTranslation"] = () => new WordTranslationPage(),
            ["WordFormat"] = () => new WordFormatPage(),
            ["NumberingTool"] = () => new Pages.NumberingToolPage(),
            ["AiHumanizer"] = () => new AiHumanizerPage(),
            ["PatentDisclosure"] = () => new PatentDisclosurePage(),
            ["McpServer"] = () => new McpServerPage(),
            ["PythonService"] = () => new SkillManagementPage(),
            ["SkillManagement"] = () => new SkillManagementPage(),
            ["ApiSettings"] = () => new ApiSettingsPage(),
            ["Chat"] = () => new ChatPage(false),
            ["LiteratureReview"] = () => new LiteratureReviewPage(),
            ["KnowledgeBase"] = () => new KnowledgeBasePage(),
            ["LiteratureLibrary"] = () => new LiteratureLibraryPage(),
            ["MemoryVisualization"] = () => new MemoryVisualizationPage(),
            ["CredentialManagerPage"] = () => new Pages.CredentialManagerPage(),
            ["Settings"] = () => new SettingsPage(),
        };

    /// <summary>
    /// A later call replaces the previously registered window.
    /// </summary>
    public static void RegisterMainWindow(MainWindow mainWindow)
    {
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// 检查页面访问权限
    /// </summary>
    private static bool CheckPageAccess(string pageName, string title)
    {
        // API 设置页面需要登录
        if (pageName == "ApiSettings" && !LoginHelper.IsLoggedIn())
        {
            // Returning false stops both OpenToolWindow and NavigateInShell, so ApiSettings never
            // opens without a login.
            MessageBox.Show("API 设置需要登录后才能使用。\n\n请先登录。",
                "需要登录", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    public static void OpenToolWindow(string pageName, string title)
    {
        if (!CheckPageAccess(pageName, title)) return;

        // "Chat" 是 Shell 层的 AI 对话入口：统一回到主窗口聊天面板（非独立窗口）
        if (pageName == "Chat")
        {
            ShowHomeWindow();
            return;
        }

        // 单例页面：已有窗口则复用并激活，不再重复创建
        if (SingletonPages.Contains(pageName) && _singletonWindows.TryGetValue(pageName, out var existing))
        {
            // Restores a minimized window so the reused one becomes visible when it is activated.
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            existing.Focus();
            return;
        }

        // An unknown page name returns without any message.
        if (!PageFactories.TryGetValue(pageName, out var factory)) return;

        UserControl page;
        // If a page constructor throws, the error is logged and shown, and no window is created or
        // registered.
        try
        {
            page = factory();
        }
        catch (Exception ex)
        {
            LoggerService.Log("window_open_error", $"创建页面失败 pageName={pageName} title={title}: {ex}");
            MessageBox.Show(
                $"无法打开「{title}」页面。\n\n异常信息：{ex.Message}\n\n详细信息已写入日志，请联系技术支持。",
                "打开失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var win = new Window
        {
            Title = $"瞭望塔科研 - {title}",
            Width = 1400,
            Height = 850,
            MinWidth = 900,
            MinHeight = 600,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = page
        };

        // Removing the window here means a later request for a singleton page builds a fresh
        // window instead of reusing a closed one.
        win.Closed += (s, e) =>
        {
            _toolWindows.Remove(win);
            _singletonWindows.Remove(pageName);
            if (pageName == "Chat" && win.Tag is string tag && tag == "backgrounded")
            {
                win.Tag = null;
                _backgroundChatWindow = win;
            }
        };

        // 注册单例（Settings 等系统级页面），下次打开直接复用
        if (SingletonPages.Contains(pageName))
            _singletonWindows[pageName] = win;

        _toolWindows.Add(win);
        win.Show();
        // Activation is queued at Background priority so it runs after Show has been processed,
        // which brings the new window to the front.
        win.Dispatcher.BeginInvoke(new Action(() =>
        {
            win.Activate();
            win.Focus();
        }), DispatcherPriority.Background);
    }

    public static void ShowHomeWindow()
    {
        if (_mainWindow == null) return;
        _mainWindow.ShowHomePage();
        // Shows the main window again if it is hidden or minimized; otherwise only activates it.
        if (_mainWindow.Visibility != Visibility.Visible || _mainWindow.WindowState == WindowState.Minimized)
        {
            _mainWindow.Show();
            _mainWindow.WindowState = WindowState.Normal;
        }
        _mainWindow.Activate();
        _mainWindow.Focus();
    }

    #region FeatureShell 集成（菜单路径迁移至 shell）

    /// <summary>确保 FeatureShellWindow 已创建并显示</summary>
    private static AcademicPaperAssistant.Windows.FeatureShellWindow EnsureShell()
    {
        // Creates and shows the shell on first use. The Closed handler clears the field so the
        // next call builds a new shell.
        if (_featureShell == null)
        {
            _featureShell = new AcademicPaperAssistant.Windows.FeatureShellWindow();
            _featureShell.Closed += (_, _) => _featureShell = null;
            _featureShell.Show();
        }
        return _featureShell;
    }

    private static void ActivateShell(AcademicPaperAssistant.Windows.FeatureShellWindow shell)
    {
        if (shell.WindowState == WindowState.Minimized)
            shell.WindowState = WindowState.Normal;
        shell.Activate();
        shell.Focus();
    }

    /// <summary>显示功能中心面板（找功能主入口）</summary>
    public static void ShowFeaturesPanel()
    {
        var shell = EnsureShell();
        shell.ShowHome();
        ActivateShell(shell);
    }

    /// <summary>在 shell 中导航到指定页（左侧竖排切换用）</summary>
    public static void NavigateInShell(string pageName, string title)
    {
        // "Chat" 是 Shell 层的 AI 对话入口：点击「AI助手」菜单应回到主窗口聊天面板。
        if (pageName == "Chat")
        {
            ShowHomeWindow();
            return;
        }
        // The same login rule used for tool windows applies to pages opened in the shell.
        if (!CheckPageAccess(pageName, title)) return;
        var shell = EnsureShell();
        shell.Navigate(pageName, title);
        ActivateShell(shell);
    }

    #endregion

    /// <summary>
    /// This is a read-only wrapper over the live list, so it reflects windows opened or closed
    /// later.
    /// </summary>
    public static IReadOnlyList<Window> GetToolWindows() => _toolWindows.AsReadOnly();

    /// <summary>返回已打开的单例页面实例</summary>
    public static UserControl? GetOpenedPage(string pageName)
    {
        // Only singleton pages are found here. Returns null if the page is not open or the window
        // content is not a UserControl.
        return _singletonWindows.TryGetValue(pageName, out var win)
            ? win.Content as UserControl
            : null;
    }

    /// <summary>退出所有功能窗口</summary>
    public static void CloseAllToolWindows()
    {
        // Exceptions from each Close call are swallowed so that one failing window does not stop
        // the others from closing.
        foreach (var w in _toolWindows.ToArray())
        {
            try { w.Close(); } catch { }
        }
        // Cleared after the loop so that no entry remains even when a Close call threw before its
        // Closed handler ran.
        _toolWindows.Clear();
        _singletonWindows.Clear();
        try { _featureShell?.Close(); } catch { }
        _featureShell = null;
    }

    public static void GoBack(UserControl page)
    {
        // Inside the shell this steps back through its history, or closes the shell at the first
        // page. Otherwise it closes the hosting window; if the page has no window, nothing
        // happens.
        var win = Window.GetWindow(page);
        if (win is AcademicPaperAssistant.Windows.FeatureShellWindow shellWindow)
        {
            if (shellWindow.CanGoBack)
                shellWindow.GoBack();
            else
                shellWindow.Close();
        }
        else
        {
            win?.Close();
        }
    }
}
