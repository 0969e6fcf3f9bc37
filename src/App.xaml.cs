/*
 * Holds the single WebView2 environment shared by all pages and the virtual host mapping for the
 * bundled web assets. Callers await GetOrCreateWebView2EnvironmentAsync, then pass the resulting
 * CoreWebView2 to MapAssetsVirtualHost.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant;

/// <summary>
/// 程序入口。启动流程（数据目录、首次运行、服务与主窗口）见 App.Startup.cs；
/// 这里是各页面共用的 WebView2 环境与静态资源映射。
/// </summary>
public partial class App : Application
{
    private static Task<CoreWebView2Environment>? _webView2EnvironmentTask;
    private static readonly object _webView2Lock = new();

    /// <summary>已创建的共享 WebView2 环境；尚未创建时为 null（EnsureCoreWebView2Async 接受 null）。</summary>
    public static CoreWebView2Environment? WebView2Environment { get; private set; }

    /// <summary>程序只有浅色主题。</summary>
    public static bool IsDarkTheme => false;

    /// <summary>全部 WebView2 共用一个环境，用户数据放在数据目录的 WebView2 文件夹。</summary>
    public static Task<CoreWebView2Environment> GetOrCreateWebView2EnvironmentAsync()
    {
        lock (_webView2Lock)
        {
            // The lock combined with ??= starts the creation task only once; concurrent callers
            // all await that same task.
            return _webView2EnvironmentTask ??= CreateWebView2EnvironmentAsync();
        }
    }

    private static async Task<CoreWebView2Environment> CreateWebView2EnvironmentAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(null, DataDirConfig.GetPath("WebView2"));
        // The property is set only after creation completes, so until then it stays null.
        WebView2Environment = env;
        return env;
    }

    /// <summary>把 https://appassets.local/ 映射到程序目录下的 wwwroot（pdf.js、mermaid、marked、MathJax）。</summary>
    public static void MapAssetsVirtualHost(CoreWebView2 core)
    {
        core.SetVirtualHostNameToFolderMapping("appassets.local",
            Path.Combine(AppContext.BaseDirectory, "wwwroot"),
            CoreWebView2HostResourceAccessKind.Allow);
    }
}
