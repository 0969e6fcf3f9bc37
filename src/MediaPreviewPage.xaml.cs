/*
 * Shows a raster image, an SVG file or a draw.io diagram in a window, and in review mode lets the
 * user edit the diagram and export it before closing. The static Show methods put the input in
 * private fields and wrap the page in a window. OnLoaded then picks a loader from those fields:
 * draw.io XML first, then the file extension. The draw.io loader hosts the diagrams.net editor in
 * an iframe inside WebView2 and exposes a host object so the page can report saves and exports
 * back. Save and review confirm first pull the edited XML out of the page, then write it to disk
 * or pass a result to the review callback.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Agent.Interaction;
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace AcademicPaperAssistant;

/// <summary>
/// 多媒体预览页面：图片 / draw.io 图表可视化编辑
/// </summary>
public partial class MediaPreviewPage : UserControl
{
    /// <summary>
    /// Diagram XML given at creation; Save and review confirm replace it with the XML read back
    /// from the editor when that read returns something.
    /// </summary>
    private string? _drawioXml;
    private string? _imagePath;
    /// <summary>
    /// Raw SVG text kept by LoadSvg so that Save can write it back without reading the file again.
    /// </summary>
    private string? _svgContent;
    private bool _isLoaded;
    private bool _isSvgMode;

    // 审核模式
    private bool _isReviewMode;
    /// <summary>
    /// Set by the host object's OnModified when the embedded page reports a save, and cleared by
    /// Refresh and by a successful review confirm.
    /// </summary>
    private bool _hasUnsavedChanges;
    /// <summary>
    /// Called at most once: every caller sets it to null right after calling it, so the Closing
    /// handler reports a cancel only if nothing was reported before.
    /// </summary>
    private Action<ReviewPageResult>? _reviewCallback;
    private string? _defaultFilename;
    private string? _sourceFilePath;
    /// <summary>
    /// Full path of the last review export; the collision check lets this one path be overwritten
    /// instead of renamed.
    /// </summary>
    private string? _lastExportPath;
    private string? _reviewContext;
    /// <summary>
    /// Created on every draw.io load and registered as the "drawio_media" script object; review
    /// confirm attaches its OnExport callback to it for the duration of one PNG export.
    /// </summary>
    private DrawioMediaExportHost? _exportHost;

    public MediaPreviewPage()
    {
        InitializeComponent();
        // Loading waits for the Loaded event because the named controls and the WebView2 it fills
        // only exist after InitializeComponent and being placed in a window.
        Loaded += OnLoaded;
    }

    // ========== 静态工厂 ==========

    /// <summary>显示图片预览窗口</summary>
    public static Window ShowImage(string filePath, string? title = null)
    {
        var window = CreateWindow(new MediaPreviewPage { _imagePath = filePath }, title ?? Path.GetFileName(filePath));
        window.Show();
        return window;
    }

    /// <summary>显示 draw.io 图表窗口</summary>
    public static Window ShowDrawio(string xml, string? title = null)
    {
        var window = CreateWindow(new MediaPreviewPage { _drawioXml = xml }, title ?? "draw.io 图表");
        window.Show();
        return window;
    }

    /// <summary>审核模式：打开 draw.io 编辑器供用户审核/修改，确认后导出</summary>
    public static Window ShowDrawioReview(string xml, Action<ReviewPageResult> onResult,
        string? title = null, string? defaultFilename = null, string? sourceFilePath = null,
        string? reviewContext = null)
    {
        // The default file name comes from the source file's name without extension, for example
        // "fig1" for "C:\docs\fig1.xml", or "图表" when no source is given.
        var page = new MediaPreviewPage
        {
            _drawioXml = xml,
            _isReviewMode = true,
            _reviewCallback = onResult,
            _defaultFilename = defaultFilename ?? (sourceFilePath != null ? Path.GetFileNameWithoutExtension(sourceFilePath) : "图表"),
            _sourceFilePath = sourceFilePath,
            _reviewContext = reviewContext
        };
        var window = CreateWindow(page, title ?? "图表审核 - 预览并确认");
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Centering on the owner only takes effect because Owner is set before ShowDialog.
        window.Owner = Application.Current.MainWindow;
        // Closing the window any other way counts as a cancel; confirm and cancel clear the
        // callback first, so no second result is sent.
        window.Closing += (_, e) =>
        {
            if (page._reviewCallback != null)
            {
                page._reviewCallback(new ReviewPageResult { Confirmed = false });
                page._reviewCallback = null;
            }
        };
        // ShowDialog blocks until the window closes, so the callback has already run when this
        // returns the closed window.
        window.ShowDialog();
        return window;
    }

    private static Window CreateWindow(MediaPreviewPage page, string title)
    {
        var window = new Window
        {
            Title = $"📐 {title}",
            Width = 1100,
            Height = 750,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Content = page,
            MinWidth = 600,
            MinHeight = 400
        };
        return window;
    }

    // ========== 加载 ==========

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once in WPF, for example when the control is placed in the
        // visual tree again, so this flag keeps the content from loading twice.
        if (_isLoaded) return;
        _isLoaded = true;

        // Diagram XML takes precedence, and only an image path with extension ".svg", checked
        // without regard to case, goes to the WebView2 SVG path.
        if (!string.IsNullOrEmpty(_drawioXml))
            await LoadDrawioAsync(_drawioXml);
        else if (!string.IsNullOrEmpty(_imagePath))
        {
            var ext = Path.GetExtension(_imagePath).ToLowerInvariant();
            if (ext == ".svg")
                LoadSvg(_imagePath);
            else
                LoadImage(_imagePath);
        }
    }

    // ========== SVG 加载 ==========

    private async void LoadSvg(string filePath)
    {
        if (!File.Exists(filePath))
        {
            TitleText.Text = "文件不存在";
            return;
        }

        _isSvgMode = true;
        TitleText.Text = Path.GetFileName(filePath);
        // Size in kilobytes to one decimal place, for example 2048 bytes shows as "2.0 KB".
        InfoText.Text = $"{new FileInfo(filePath).Length / 1024.0:F1} KB · SVG 矢量图";

        // 隐藏 draw.io 相关按钮
        EditInDrawioBtn.Visibility = Visibility.Collapsed;
        ExportPngBtn.Visibility = Visibility.Collapsed;
        ExportSvgBtn.Visibility = Visibility.Collapsed;
        DrawioStatusText.Visibility = Visibility.Collapsed;

        // 隐藏 Image 控件，用 WebView2 渲染 SVG
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewBorder.Visibility = Visibility.Collapsed;

        // 显示保存相关按钮
        SaveBtn.Visibility = Visibility.Visible;
        OpenExternalBtn.Visibility = Visibility.Visible;

        try
        {
            // The SVG markup is placed straight into the HTML body, so the page's CSS can scale it
            // to fit the view.
            _svgContent = File.ReadAllText(filePath, Encoding.UTF8);
            SetLoading(true, "正在加载 SVG 预览...");
            // The WebView2 must be initialized with the app's shared environment before
            // NavigateToString can be called.
            await DrawioWebView.EnsureCoreWebView2Async(App.WebView2Environment);

            var svgEscaped = _svgContent.Replace("</script>", "<\\/script>");
            var html = $@"<!DOCTYPE html><html lang=""zh-CN""><head><meta charset=""UTF-8"">
<style>
*{{margin:0;padding:0;box-sizing:border-box;}}
body{{background:#fff;display:flex;align-items:center;justify-content:center;min-height:100vh;padding:16px;}}
svg{{max-width:100%;max-height:100vh;height:auto;}}
</style></head><body>
{svgEscaped}
</body></html>";
            DrawioWebView.NavigateToString(html);
            DrawioWebView.Visibility = Visibility.Visible;
            SetLoading(false);
        }
        catch (Exception ex)
        {
            SetLoading(false);
            // SVG 渲染失败 → fallback 到系统默认程序打开
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch { }
            DrawioStatusText.Text = $"⚠️ SVG 预览失败: {ex.Message}";
            DrawioStatusText.Visibility = Visibility.Visible;
        }
    }

    // ========== 图片加载 ==========

    private void LoadImage(string filePath)
    {
        if (!File.Exists(filePath))
        {
            TitleText.Text = "文件不存在";
            InfoText.Text = filePath;
            return;
        }

        TitleText.Text = Path.GetFileName(filePath);
        InfoText.Text = $"{new FileInfo(filePath).Length / 1024.0:F1} KB";

        // 图片模式：隐藏不需要的按钮
        EditInDrawioBtn.Visibility = Visibility.Collapsed;
        ExportPngBtn.Visibility = Visibility.Collapsed;
        ExportSvgBtn.Visibility = Visibility.Collapsed;
        SaveBtn.Visibility = Visibility.Collapsed;
        CloseBtn.Visibility = Visibility.Collapsed;
        DrawioStatusText.Visibility = Visibility.Collapsed;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open, and Freeze
            // makes the bitmap read-only and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(filePath);
            bitmap.EndInit();
            bitmap.Freeze();
            PreviewImage.Source = bitmap;
            PreviewImage.Visibility = Visibility.Visible;
            PreviewBorder.Visibility = Visibility.Visible;
        }
        catch
        {
            // 格式不支持时用默认程序打开
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true }); } catch { }
            TitleText.Text = "不支持的格式";
            InfoText.Text = "已尝试用默认程序打开";
        }
    }

    // ========== draw.io WebView2 ==========

    private async Task LoadDrawioAsync(string xml)
    {
        TitleText.Text = "draw.io 图表";
        DrawioStatusText.Text = "✏️ 可在线编辑";
        DrawioStatusText.Visibility = Visibility.Visible;
        RefreshBtn.Visibility = Visibility.Visible;  // 显示刷新按钮
        EditInDrawioBtn.Visibility = Visibility.Visible;
        ExportPngBtn.Visibility = Visibility.Visible;
        ExportSvgBtn.Visibility = Visibility.Visible;
        PreviewImage.Visibility = Visibility.Collapsed;
        PreviewBorder.Visibility = Visibility.Collapsed;

        try
        {
            SetLoading(true, "正在加载 draw.io 编辑器...");
            await DrawioWebView.EnsureCoreWebView2Async(App.WebView2Environment);

            _exportHost = new DrawioMediaExportHost();
            _exportHost.OnModified = () => { _hasUnsavedChanges = true; };
            // The name "drawio_media" must match window.chrome.webview.hostObjects.drawio_media in
            // the script below; OnModified is reached through the page's NotifyModified call.
            DrawioWebView.CoreWebView2.AddHostObjectToScript("drawio_media", _exportHost);

            // Serializing yields a quoted, escaped JavaScript string literal; the default encoder
            // also escapes '<' and '>', so a "</script>" inside the XML cannot end the script
            // block.
            var xmlJson = JsonSerializer.Serialize(xml);

            // 使用 iframe 嵌套方式加载 diagrams.net 编辑器，宿主页面可通过 postMessage 调用导出
            var html = @"<!DOCTYPE html><html><head><meta charset=""UTF-8""><style>
*{margin:0;padding:0;box-sizing:border-box} body{background:#1a1a2e;height:100vh;display:flex;flex-direction:column}
#iframe{flex:1;border:none;background:#fff}
</style></head><body>
<iframe id=""iframe""></iframe>
<script>
var xmlContent = " + xmlJson + @";
var iframe = document.getElementById('iframe');
iframe.src = 'https://embed.diagrams.net/?embed=1&proto=json&spin=1&lhs=1&ui=atlas&bg=ffffff&noExitBtn=1';

function getXml() { return xmlContent; }

// 复用 DrawioViewerPage 的 doExport 逻辑，通过宿主对象回传 base64
function doExport(format) {
  var handler = function(evt) {
    if (evt.source !== iframe.contentWindow) return;
    try { var msg = JSON.parse(evt.data); } catch(e) { return; }
    if (msg.event === 'export' && !msg.spin) {
      window.removeEventListener('message', handler);
      var base64 = msg.data;
      if (base64.indexOf(',') > 0) base64 = base64.split(',')[1];
      try {
        window.chrome.webview.hostObjects.drawio_media.ReceiveExport(format, base64);
      } catch(ex) {
        // 回退：浏览器下载
        var byteStr = atob(base64);
        var bytes = new Uint8Array(byteStr.length);
        for (var i = 0; i < byteStr.length; i++) bytes[i] = byteStr.charCodeAt(i);
        var mime = format === 'svg' ? 'image/svg+xml' : 'image/png';
        var blob = new Blob([bytes], { type: mime });
        var url = URL.createObjectURL(blob);
        var a = document.createElement('a');
        a.href = url; a.download = 'diagram.' + format;
        document.body.appendChild(a); a.click(); document.body.removeChild(a);
        URL.revokeObjectURL(url);
      }
    }
  };
  window.addEventListener('message', handler);
  iframe.contentWindow.postMessage(JSON.stringify({
    action: 'export', format: format, xml: xmlContent, bg: '#ffffff', scale: 2, spin: '导出中...'
  }), '*');
}

window.addEventListener('message', function(evt) {
  if (evt.source !== iframe.contentWindow) return;
  try { var msg = JSON.parse(evt.data); } catch(e) { return; }
  if (msg.event === 'init') {
    iframe.contentWindow.postMessage(JSON.stringify({
      action: 'configure', config: { defaultBackgroundColor: '#ffffff' }
    }), '*');
    iframe.contentWindow.postMessage(JSON.stringify({
      action: 'load', autosave: 1, xml: xmlContent
    }), '*');
  }
  if (msg.event === 'save') {
    xmlContent = msg.xml || xmlContent;
    try { window.chrome.webview.hostObjects.drawio_media.NotifyModified(); } catch(e) {}
  }
});
</script></body></html>";

            DrawioWebView.NavigateToString(html);
            DrawioWebView.Visibility = Visibility.Visible;

            // Waits a fixed 2.5 seconds instead of waiting for the editor's init message, so the
            // overlay and review bar can appear before the editor has finished loading.
            await Task.Delay(2500);
            SetLoading(false);

            if (_isReviewMode)
            {
                ReviewBar.Visibility = Visibility.Visible;
                if (!string.IsNullOrEmpty(_defaultFilename))
                    ReviewFilenameBox.Text = _defaultFilename;
                // A long review context is cut to its first 100 characters plus "…", so 150
                // characters show as 100 plus the ellipsis.
                DrawioStatusText.Text = string.IsNullOrEmpty(_reviewContext)
                    ? "✏️ 审核模式：可直接编辑图表，确认后自动导出并返回"
                    : $"📝 原始需求: {(_reviewContext.Length > 100 ? _reviewContext.Substring(0, 100) + "…" : _reviewContext)}";
            }
            else
            {
                DrawioStatusText.Text = "✏️ 可直接在窗口中编辑（双击元素），完成后 File → Export as 导出";
                // Outside review mode the toolbar buttons are shown again here, including Save and
                // Close, which a previous image load may have hidden.
                EditInDrawioBtn.Visibility = Visibility.Visible;
                ExportPngBtn.Visibility = Visibility.Visible;
                ExportSvgBtn.Visibility = Visibility.Visible;
                SaveBtn.Visibility = Visibility.Visible;
                CloseBtn.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            SetLoading(false);
            // Errors from WebView2 initialization or the host object go only to the status text;
            // the overlay is turned off first so the page is not left blocked.
            DrawioStatusText.Text = $"⚠️ 加载失败: {ex.Message}";
        }
    }



    // ========== 事件处理 ==========

    private void EditInDrawio_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_drawioXml))
        {
            // The encoded XML goes after "#R" in the URL fragment. This and the export buttons use
            // _drawioXml, which picks up embedded edits only through the sync in review confirm or Save.
            var encoded = DrawIOTools.EncodeDrawioXml(_drawioXml);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"https://app.diagrams.net/?lightbox=1&edit=_blank#R{encoded}",
                UseShellExecute = true
            });
        }
    }

    /// <summary>
    /// For a diagram, the export is done by diagrams.net in the browser from the stored XML; for an
    /// image path, SaveImageAs copies the file.
    /// </summary>
    private void ExportPng_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_drawioXml))
        {
            var encoded = DrawIOTools.EncodeDrawioXml(_drawioXml);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"https://app.diagrams.net/?export=1&format=png#R{encoded}",
                UseShellExecute = true
            });
        }
        else if (!string.IsNullOrEmpty(_imagePath))
            SaveImageAs("png");
    }

    private void ExportSvg_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_drawioXml))
        {
            var encoded = DrawIOTools.EncodeDrawioXml(_drawioXml);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"https://app.diagrams.net/?export=1&format=svg#R{encoded}",
                UseShellExecute = true
            });
        }
        else if (!string.IsNullOrEmpty(_imagePath))
            SaveImageAs("svg");
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_drawioXml))
        {
            // Pulls edits out of the embedded editor first; a null or blank result leaves the
            // stored XML as it was.
            var latestXml = await SyncFromDrawio();
            if (!string.IsNullOrWhiteSpace(latestXml))
                _drawioXml = latestXml;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存 draw.io 图表",
                Filter = "draw.io XML (*.xml)|*.xml|draw.io (*.drawio)|*.drawio",
                FileName = $"diagram_{DateTime.Now:yyyyMMdd_HHmmss}.xml"
            };
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllText(dlg.FileName, _drawioXml, Encoding.UTF8);
            }
        }
        else if (_isSvgMode && !string.IsNullOrEmpty(_svgContent))
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "保存 SVG",
                Filter = "SVG (*.svg)|*.svg",
                FileName = Path.GetFileName(_imagePath) ?? $"image_{DateTime.Now:yyyyMMdd_HHmmss}.svg"
            };
            if (dlg.ShowDialog() == true)
            {
                File.WriteAllText(dlg.FileName, _svgContent, Encoding.UTF8);
            }
        }
        else if (!string.IsNullOrEmpty(_imagePath) && File.Exists(_imagePath))
        {
            // Extension without its dot, for example ".jpg" becomes "jpg", used only for the
            // dialog filter and default name.
            var ext = Path.GetExtension(_imagePath).TrimStart('.');
            SaveImageAs(ext);
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(_imagePath) && File.Exists(_imagePath))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _imagePath, UseShellExecute = true }); } catch { }
        }
    }

    private void SaveImageAs(string format)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "导出图片",
            Filter = $"图片 (*.{format})|*.{format}",
            FileName = $"preview_{DateTime.Now:yyyyMMdd_HHmmss}.{format}"
        };
        // The file is copied byte for byte; format only sets the dialog filter and suggested
        // extension, and an existing target is overwritten.
        if (dlg.ShowDialog() == true && _imagePath != null)
        {
            File.Copy(_imagePath, dlg.FileName, overwrite: true);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Window.GetWindow(this)?.Close();
    }

    // ========== 加载动画 ==========

    private void SetLoading(bool loading, string? text = null)
    {
        // Invoke runs the update on the UI thread and waits for it, so this can be called from any
        // thread.
        Dispatcher.Invoke(() =>
        {
            LoadingOverlay.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
            if (text != null) LoadingText.Text = text;
        });
    }

    // ========== 刷新按钮 ==========

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_drawioXml))
            return;

        DrawioStatusText.Text = "🔄 正在重新加载 draw.io 编辑器...";
        try
        {
            // Clearing _isLoaded lets a later Loaded event run the load again; the reload itself
            // is started directly below.
            _hasUnsavedChanges = false;
            _isLoaded = false;  // 允许重新加载
            await LoadDrawioAsync(_drawioXml);
        }
        catch (Exception ex)
        {
            DrawioStatusText.Text = $"⚠️ 刷新失败: {ex.Message}";
        }
    }

    // ========== 审核模式 ==========

    /// <summary>从 draw.io 中同步最新 XML</summary>
    private async Task<string?> SyncFromDrawio()
    {
        // 激活 WebView2 + 模拟 Ctrl+S 触发 diagrams.net 内部保存
        try
        {
            // The WebView must have keyboard focus so that the simulated Ctrl+S reaches the
            // diagrams.net editor and triggers its "save" message.
            Dispatcher.Invoke(() =>
            {
                DrawioWebView.Focus();
                System.Windows.Input.Keyboard.Focus(DrawioWebView);
            });
            await Task.Delay(100);

            // 模拟 Ctrl+S
            System.Windows.Forms.SendKeys.SendWait("^(s)");
            await Task.Delay(600); // 等待保存回调
        }
        catch (Exception)
        {
        }

        // 兜底：直接执行 getXml()
        try
        {
            // ExecuteScriptAsync returns the result as JSON, so the string comes back quoted and
            // is unwrapped by deserializing it; this read runs even when the key step failed.
            var xmlRaw = await DrawioWebView.CoreWebView2.ExecuteScriptAsync("getXml()");
            var xml = JsonSerializer.Deserialize<string>(xmlRaw);
            // Only text that looks like markup is accepted; "null", empty results and any
            // exception, such as an uninitialized CoreWebView2, lead to returning null.
            if (!string.IsNullOrWhiteSpace(xml) && xml.StartsWith("<"))
                return xml;
        }
        catch { }

        return null;
    }

    private void ReviewCancel_Click(object sender, RoutedEventArgs e)
    {
        if (_reviewCallback != null)
        {
            _reviewCallback(new ReviewPageResult { Confirmed = false });
            // Cleared before closing so that the window's Closing handler does not report a second
            // cancel.
            _reviewCallback = null;
        }
        Window.GetWindow(this)?.Close();
    }

    private async void ReviewConfirm_Click(object sender, RoutedEventArgs e)
    {
        // A null callback means a result has already been reported, so a repeated click does
        // nothing.
        if (_reviewCallback == null) return;

        var filename = ReviewFilenameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(filename))
            filename = "图表";

        // The combo item's text becomes the format in lower case, for example "SVG" gives "svg";
        // with no selection it falls back to "png".
        var format = ((ReviewFormatCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "PNG").ToLower();
        var ext = format;

        // The extension is added only when missing, without regard to case, so "fig" becomes
        // "fig.svg" and "fig.SVG" stays as it is.
        if (!filename.EndsWith($".{ext}", StringComparison.OrdinalIgnoreCase))
            filename += $".{ext}";

        // 输出目录
        var sourceDir = _sourceFilePath != null
            ? Path.GetDirectoryName(_sourceFilePath)!
            : WorkspaceService.GetWorkspaceDir();
        var outputPath = Path.Combine(sourceDir, filename);
        // Only PNG is written as an image; any other format is stored as XML, so "fig.svg" is
        // saved as "fig.xml".
        if (format != "png")
            outputPath = Path.ChangeExtension(outputPath, ".xml");

        // 避免覆盖已有文件（除非是当前导出路径）
        if (File.Exists(outputPath) && !string.Equals(Path.GetFullPath(outputPath), _lastExportPath, StringComparison.OrdinalIgnoreCase))
        {
            var base_ = Path.GetFileNameWithoutExtension(filename);
            var dir = sourceDir;
            var extOnly = Path.GetExtension(outputPath);
            int i = 1;
            while (File.Exists(outputPath))
                outputPath = Path.Combine(dir, $"{base_} ({++i}){extOnly}");
        }

        try
        {
            SetLoading(true, "正在同步最新修改...");

            // 1. 先同步 draw.io 中的最新 XML
            var latestXml = await SyncFromDrawio();
            if (!string.IsNullOrWhiteSpace(latestXml))
            {
                // Stores the synced XML and writes it back into the page's xmlContent, so doExport
                // sends the latest diagram to the editor.
                _drawioXml = latestXml;

                // 同步 XML 到 draw.io WebView2
                var jsonStr = JsonSerializer.Serialize(latestXml);
                await DrawioWebView.CoreWebView2.ExecuteScriptAsync($"xmlContent = {jsonStr};");
            }

            // 2. 执行导出
            if (!string.IsNullOrEmpty(_drawioXml))
            {
                // PNG 格式：通过宿主对象获取图片数据
                if (format == "png" && DrawioWebView.CoreWebView2 != null && _exportHost != null)
                {
                    // The export result arrives later through the host object, so a
                    // TaskCompletionSource links that callback to this awaiting method;
                    // TrySetResult keeps a second callback from throwing.
                    var tcs = new TaskCompletionSource<byte[]?>();
                    _exportHost.OnExport = (fmt, base64) =>
                    {
                        try { tcs.TrySetResult(Convert.FromBase64String(base64)); }
                        catch { tcs.TrySetResult(null); }
                    };

                    // Returns once the export request has been posted; the image data comes back
                    // later through OnExport.
                    await DrawioWebView.CoreWebView2.ExecuteScriptAsync("doExport('png')");

                    // 等待回调（最多 15 秒）
                    byte[]? pngBytes;
                    // WaitAsync throws TimeoutException after 15 seconds, and that is treated the
                    // same as a failed base64 decode, as a null result.
                    try { pngBytes = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(15)); }
                    catch (TimeoutException) { pngBytes = null; }
                    // Detaches the callback so that a late reply from this export cannot reach a
                    // finished task.
                    _exportHost.OnExport = null;

                    if (pngBytes != null)
                        await File.WriteAllBytesAsync(outputPath, pngBytes);
                    else
                    {
                        // 导出失败，保存 XML 备用
                        outputPath = Path.ChangeExtension(outputPath, ".xml");
                        // When no PNG arrives, the XML is saved under the same name with ".xml",
                        // and that path is what the callback reports.
                        await File.WriteAllTextAsync(outputPath, _drawioXml, Encoding.UTF8);
                    }
                }
                else
                {
                    // SVG/XML：直接写 XML（用户可通过 draw.io 编辑或转换）
                    outputPath = Path.ChangeExtension(outputPath, ".xml");
                    await File.WriteAllTextAsync(outputPath, _drawioXml, Encoding.UTF8);
                }
            }

            // Recorded before the callback so the collision check recognizes this path as the
            // current export next time.
            _lastExportPath = Path.GetFullPath(outputPath);
            _hasUnsavedChanges = false;

            _reviewCallback(new ReviewPageResult
            {
                Confirmed = true,
                OutputPath = outputPath,
                Format = format,
                ModifiedFilePath = outputPath
            });
            _reviewCallback = null;
        }
        catch (Exception ex)
        {
            // After an error the callback is still set, so closing the window below makes the
            // Closing handler report a cancel.
            MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        Window.GetWindow(this)?.Close();
    }
}
