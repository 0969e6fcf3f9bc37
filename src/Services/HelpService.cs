using System.Windows;

namespace AcademicPaperAssistant.Services
{
    /// <summary>功能页的「帮助」按钮入口：打开程序的帮助页，窗口标题注明是哪个功能的帮助。</summary>
    public static class HelpService
    {
        public static Task ShowHelpAsync(string topic, FrameworkElement? owner)
        {
            WindowManager.OpenToolWindow("Help", string.IsNullOrWhiteSpace(topic) ? "帮助" : $"帮助 · {topic}");
            return Task.CompletedTask;
        }
    }
}
