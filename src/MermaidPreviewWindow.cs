/*
 * Opens a separate window that renders a Mermaid diagram file in WebView2 and saves exports the
 * page sends back. Show reads the file and builds the window. InitAsync fills an HTML template
 * with the escaped title and code, then navigates to it. The template is cached after its first
 * read from disk, with a built-in fallback. The page posts export requests as strings prefixed
 * "X:" or "S:". HandleExportMessage decodes their base64 payload, writes it where the user chooses
 * and opens the saved image.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace AcademicPaperAssistant;

public static class MermaidPreviewWindow
{
    /// <summary>
    /// Holds the template only after a successful read from disk; the fallback string is never
    /// cached, so a missing file is checked again on every call.
    /// </summary>
    private static string? _cachedTemplate;

    public static void Show(string mmdPath)
    {
        // A missing path returns quietly, with no window and no message.
        if (!File.Exists(mmdPath)) return;
        try
        {
            string code = File.ReadAllText(mmdPath);
            string fileName = Path.GetFileName(mmdPath);
            var win = new Window
            {
                Title = $"Mermaid - {fileName}",
                Width = 900, Height = 700,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                MinWidth = 400, MinHeight = 300
            };
            var wv = new WebView2();
            win.Content = wv;
            // Not awaited, so the window appears at once and the page loads once the core is
            // ready; any failure inside InitAsync is swallowed and leaves the window blank.
            _ = InitAsync(wv, code, fileName);
            win.Show();
        }
        catch (Exception ex) { MessageBox.Show($"预览失败: {ex.Message}", "Mermaid 预览"); }
    }

    private static async Task InitAsync(WebView2 wv, string code, string title)
    {
        try
        {
            await wv.EnsureCoreWebView2Async(App.WebView2Environment);
            App.MapAssetsVirtualHost(wv.CoreWebView2);
            string html = GetTemplate()
                .Replace("{{TITLE}}", EscapeHtml(title))
                .Replace("{{CODE}}", EscapeHtml(code))
                .Replace("{{SOURCE_DISPLAY}}", EscapeHtml(code).Replace("</script>", @"</scr""+""ipt>"));

            // The handler is attached before navigation, so no message from the freshly loaded
            // page can arrive unhandled.
            wv.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                var msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(msg)) return;
                HandleExportMessage(msg, title);
            };

            wv.CoreWebView2.NavigateToString(html);
        }
        catch { }
    }

    private static void HandleExportMessage(string message, string title)
    {
        try
        {
            bool isPng;
            string svgContent, pngContent;
            // "X:" carries PNG then SVG base64 joined by '|', e.g. "X:iVBO|PHN2" gives png "iVBO"
            // and svg "PHN2"; base64 never contains '|', so the split is unambiguous.
            if (message.StartsWith("X:"))
            {
                var parts = message[2..].Split('|');
                pngContent = parts.Length > 0 ? parts[0] : "";
                svgContent = parts.Length > 1 ? parts[1] : "";
                isPng = true;
            }
            else if (message.StartsWith("S:"))
            {
                svgContent = message[2..];
                pngContent = "";
                isPng = false;
            }
            else return;

            string defaultName = Path.GetFileNameWithoutExtension(title);
            var dlg = new SaveFileDialog { Title = "导出图表", FileName = defaultName + (isPng ? ".png" : ".svg"), Filter = isPng ? "PNG|*.png|SVG|*.svg" : "SVG|*.svg", FilterIndex = 1 };
            if (dlg.ShowDialog() != true) return;
            // In the two-entry PNG filter list, index 2 means SVG; an SVG-only request always
            // saves as SVG.
            bool isSvg = dlg.FilterIndex == 2 || !isPng;

            if (isSvg)
            {
                // The base64 payload is decoded to bytes and then to UTF-8 text before it is
                // written.
                File.WriteAllText(dlg.FileName, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(svgContent)), System.Text.Encoding.UTF8);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    MediaPreviewPage.ShowImage(dlg.FileName, Path.GetFileName(dlg.FileName)));
            }
            else
            {
                byte[] bytes = Convert.FromBase64String(pngContent);
                File.WriteAllBytes(dlg.FileName, bytes);
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    MediaPreviewPage.ShowImage(dlg.FileName, Path.GetFileName(dlg.FileName)));
            }
        }
        catch (Exception ex) { MessageBox.Show($"导出失败: {ex.Message}", "导出图表"); }
    }

    private static string GetTemplate()
    {
        if (_cachedTemplate != null) return _cachedTemplate;
        string p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "mermaid-preview", "mermaid-preview.html");
        if (File.Exists(p)) { _cachedTemplate = File.ReadAllText(p, System.Text.Encoding.UTF8); return _cachedTemplate; }
        return "<!DOCTYPE html><html><head><meta charset='UTF-8'><script src='https://appassets.local/mermaid.min.js'></script><style>body{font-family:'Microsoft YaHei',sans-serif;padding:20px;}#d{padding:20px;text-align:center;}</style></head><body><h2>{{TITLE}}</h2><div id='d' class='mermaid'>{{CODE}}</div><script>mermaid.initialize({startOnLoad:true,theme:'default',securityLevel:'loose'});</script></body></html>";
    }

    /// <summary>
    /// Ampersands are replaced first so the entities added by the later replacements are not
    /// escaped twice; quotes are left unchanged.
    /// </summary>
    private static string EscapeHtml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
}
