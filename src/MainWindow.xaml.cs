using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant;

/// <summary>
/// 主窗口：承载 AI 对话面板（WindowManager 的 "Chat" 页），顶部是账号控件与功能中心入口。
/// </summary>
public partial class MainWindow : Window
{
    private UserControl? _chatPage;

    public MainWindow()
    {
        InitializeComponent();
        WindowManager.RegisterMainWindow(this);
        ShowHomePage();
    }

    /// <summary>回到主窗口聊天面板；对话页只建一次，切回时保留会话。</summary>
    public void ShowHomePage()
    {
        _chatPage ??= WindowManager.PageFactories["Chat"]();
        ChatHost.Content = _chatPage;
    }

    /// <summary>帮助中心在功能中心 Shell 中打开，其「返回」走 Shell 的历史。</summary>
    public void ShowHelpPage()
    {
        WindowManager.NavigateInShell("Help", "帮助中心");
    }

    private void Chat_Click(object sender, RoutedEventArgs e) => ShowHomePage();

    private void Features_Click(object sender, RoutedEventArgs e) => WindowManager.ShowFeaturesPanel();

    private void Help_Click(object sender, RoutedEventArgs e) => ShowHelpPage();
}
