/*
 * Opens a local HTML help page in a non-modal window owned by this page's window. The file is read
 * first, the window is shown, and the HTML is then loaded into a WebView2 that uses the app's
 * shared environment.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage : UserControl
    {
        // 「使用帮助」：用 WebView2 弹窗显示本地帮助页
        private async void HelpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var helpPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                "Assets", "kb-help.html");
            // If the help file is missing, the click does nothing and no window opens.
            if (!File.Exists(helpPath)) return;

            var html = File.ReadAllText(helpPath, Encoding.UTF8);

            var win = new Window
            {
                Title  = "知识库使用帮助",
                Width  = 900, Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                MinWidth = 400, MinHeight = 300,
                Owner  = Window.GetWindow(this)
            };
            var wv2 = new Microsoft.Web.WebView2.Wpf.WebView2();
            win.Content = wv2;
            // Show returns at once, so the window is visible but blank until WebView2 finishes
            // initializing.
            win.Show();

            try
            {
                // Any failure during setup or navigation is swallowed, so the window stays open
                // and empty.
                var env = await AcademicPaperAssistant.App.GetOrCreateWebView2EnvironmentAsync();
                await wv2.EnsureCoreWebView2Async(env);
                wv2.CoreWebView2?.NavigateToString(html);
            }
            catch (Exception) { }
        }
    }
}
