/*
 * Hosts the diagrams.net embed editor inside a WebView2 control and moves diagram XML between
 * disk, this page and the editor. OnLoaded picks the file and reads it into _xmlContent.
 * LoadEditorAsync writes that XML into a generated HTML page whose iframe trades JSON messages
 * with the editor, and the script keeps its own xmlContent current from the editor's save events.
 * Save and export first call SyncFromDrawio, which sends Ctrl+S and reads the script's copy back,
 * so both need LoadEditorAsync to have created the WebView2 core and the script functions.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Wpf;

namespace AcademicPaperAssistant
{
    public partial class DrawioViewerPage : UserControl
    {
        /// <summary>
        /// Loading waits for the Loaded event, so OpenFile can set _filePath after construction and
        /// before the page is shown.
        /// </summary>
        public DrawioViewerPage()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        /// <summary>
        /// Opens a separate non-modal 1200×800 window with this page as its content; _filePath is
        /// set before Show, so OnLoaded sees the path and skips the open dialog.
        /// </summary>
        public static void OpenFile(string filePath)
        {
            var page = new DrawioViewerPage();
            page._filePath = filePath;
            var win = new Window
            {
                Title = "📐 " + System.IO.Path.GetFileName(filePath),
                Width = 1200, Height = 800,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = page, MinWidth = 700, MinHeight = 500
            };
            win.Show();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is attached to a visual tree again, so this
            // flag lets the file prompt and editor setup run only on the first one.
            if (_loaded) return;
            _loaded = true;
            try
            {
                // Opened by page name there is no path: the user picks a file, or cancels and starts
                // a new diagram that Save asks a path for. A missing file stops here with a status
                // message. An existing file loads even when empty.
                if (_filePath == null)
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Title = "打开 draw.io 图表",
                        Filter = "draw.io 文件 (*.drawio;*.xml)|*.drawio;*.xml|所有文件 (*.*)|*.*" };
                    if (dlg.ShowDialog() == true) _filePath = dlg.FileName;
                    else { TitleText.Text = "新建图表"; await LoadEditorAsync(); return; }
                }
                if (System.IO.File.Exists(_filePath))
                {
                    // The text is read as UTF-8 and kept as it is in _xmlContent, which becomes
                    // the XML the editor loads and the text that Refresh reuses.
                    _xmlContent = System.IO.File.ReadAllText(_filePath, System.Text.Encoding.UTF8);
                    TitleText.Text = System.IO.Path.GetFileName(_filePath);
                    FilePathText.Text = _filePath;
                }
                else { StatusText.Text = "⚠️ 文件不存在或为空"; return; }
                await LoadEditorAsync();
            }
            catch (Exception ex) { StatusText.Text = "⚠️ 加载失败: " + ex.Message; }
        }

        /// <summary>
        /// Creates the WebView2 core with the shared App environment, registers the host object
        /// under the name drawio, then navigates to the generated page; the core must exist before
        /// the script or the later ExecuteScriptAsync calls can run.
        /// </summary>
        private async Task LoadEditorAsync()
        {
            StatusText.Text = "正在加载编辑器...";
            await DrawioWebView.EnsureCoreWebView2Async(App.WebView2Environment);

            _exportHost = new DrawioExportHost(this);
            // Script reaches this object as window.chrome.webview.hostObjects.drawio, calling
            // NotifyModified after each editor save and ReceiveExport after each export.
            DrawioWebView.CoreWebView2.AddHostObjectToScript("drawio", _exportHost);

            // Serializing to a JSON string literal gives a valid JavaScript string, and the
            // default encoder escapes characters such as < and >, so XML that holds a closing
            // script tag cannot end the inline script early; an empty _xmlContent becomes the
            // literal "".
            var jsXml = System.Text.Json.JsonSerializer.Serialize(_xmlContent);
            // With no path yet the name falls back to diagram; the script uses it as the page
            // title and as the file name for a browser download.
            var exportName = System.Text.Json.JsonSerializer.Serialize(System.IO.Path.GetFileNameWithoutExtension(_filePath ?? "diagram"));

            // The page answers the editor's init event by setting a white background and loading
            // xmlContent with autosave on, and each save event replaces xmlContent and marks the
            // page modified. Messages from any source but the iframe, or that are not JSON, are
            // ignored. doExport adds a one-shot listener for the final export event, keeps only
            // the text after a data-URL comma, and hands the base64 to the host, falling back to a
            // browser download if that call throws.
            var html = $@"<!DOCTYPE html><html><head><meta charset=""UTF-8""><style>
*{{margin:0;padding:0;box-sizing:border-box}} body{{background:#1a1a2e;height:100vh;display:flex;flex-direction:column}}
#iframe{{flex:1;border:none;background:#fff}}
</style></head><body>
<iframe id=""iframe""></iframe>
<script>
var xmlContent = {jsXml};
var exportName = {exportName};

(function() {{
    document.title = exportName;
    initDrawio();
}})();

function initDrawio() {{
  var iframe = document.getElementById('iframe');
  iframe.src = 'https://embed.diagrams.net/?embed=1&proto=json&spin=1&lhs=1&ui=atlas&bg=ffffff&noExitBtn=1';

  window.addEventListener('message', function(evt) {{
    if (evt.source !== iframe.contentWindow) return;
    try {{ var msg = JSON.parse(evt.data); }} catch(e) {{ return; }}

    if (msg.event === 'init') {{
      // 设置白色背景
      iframe.contentWindow.postMessage(JSON.stringify({{
        action: 'configure', config: {{ defaultBackgroundColor: '#ffffff' }}
      }}), '*');
      iframe.contentWindow.postMessage(JSON.stringify({{
        action: 'load', autosave: 1, xml: xmlContent
      }}), '*');
    }}
    else if (msg.event === 'save') {{
      xmlContent = msg.xml;
      try {{ window.chrome.webview.hostObjects.drawio.NotifyModified(); }} catch(e) {{}}
    }}
  }});
}}

function getXml() {{ return xmlContent; }}

// 导出：draw.io 返回 base64 → 传给 C# 选择保存路径
function doExport(format) {{
  var iframe = document.getElementById('iframe');
  var handler = function(evt) {{
    if (evt.source !== iframe.contentWindow) return;
    try {{ var msg = JSON.parse(evt.data); }} catch(e) {{ return; }}
    if (msg.event === 'export' && !msg.spin) {{
      window.removeEventListener('message', handler);
      var base64 = msg.data;
      if (base64.indexOf(',') > 0) base64 = base64.split(',')[1];
      try {{
        window.chrome.webview.hostObjects.drawio.ReceiveExport(format, base64);
      }} catch(ex) {{
        // 回退：浏览器下载
        var byteStr = atob(base64);
        var bytes = new Uint8Array(byteStr.length);
        for (var i = 0; i < byteStr.length; i++) bytes[i] = byteStr.charCodeAt(i);
        var mime = format === 'svg' ? 'image/svg+xml' : 'image/png';
        var blob = new Blob([bytes], {{ type: mime }});
        var url = URL.createObjectURL(blob);
        var a = document.createElement('a');
        a.href = url; a.download = exportName + '.' + format;
        document.body.appendChild(a); a.click(); document.body.removeChild(a);
        URL.revokeObjectURL(url);
      }}
    }}
  }};
  window.addEventListener('message', handler);
  // bg=#ffffff 确保导出白色背景
  iframe.contentWindow.postMessage(JSON.stringify({{
    action: 'export', format: format, xml: xmlContent, bg: '#ffffff', scale: 2, spin: '导出中...'
  }}), '*');
}}
</script></body></html>";
            // NavigateToString replaces the whole page, so the editor restarts from the XML
            // serialized into it.
            DrawioWebView.NavigateToString(html);
            // This status is set as soon as navigation starts; it does not wait for the editor's
            // init message.
            StatusText.Text = "✅ 已加载，双击元素即可编辑";
        }

        /// <summary>Host Object：JS 通过它回调 C#</summary>
        [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
        [System.Runtime.InteropServices.ComVisible(true)]
        public class DrawioExportHost
        {
            /// <summary>
            /// Host methods reach back into the page through this reference; the class is
            /// COM-visible with an auto-dispatch interface because WebView2 hands host objects to
            /// script through IDispatch.
            /// </summary>
            private readonly DrawioViewerPage _page;
            public DrawioExportHost(DrawioViewerPage page) => _page = page;

            /// <summary>JS 调用此方法传递导出数据（base64）</summary>
            public void ReceiveExport(string format, string base64)
            {
                _page.OnExportReceived(format, base64);
            }

            /// <summary>
            /// Only sets the flag; ExportWithSync and Save_Click clear it after they take the
            /// synced XML.
            /// </summary>
            public void NotifyModified() => _page._hasUnsavedChanges = true;
        }

        /// <summary>
        /// Null until a file is chosen or a new diagram is first saved; Save_Click uses null to
        /// decide between writing in place and asking for a path.
        /// </summary>
        private string? _filePath;
        private bool _loaded;
        private string _xmlContent = "";
        private bool _hasUnsavedChanges;
        private DrawioExportHost? _exportHost;

        /// <summary>C# 端接收导出数据并弹出保存对话框</summary>
        private void OnExportReceived(string format, string base64)
        {
            // BeginInvoke queues the save dialog on the UI dispatcher and returns at once, so the
            // script's ReceiveExport call finishes before the modal dialog opens.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Invalid base64 throws here and ends in the status text instead of a dialog;
                    // cancelling the dialog writes nothing and leaves the status as it was.
                    var bytes = Convert.FromBase64String(base64);
                    // For C:\d\flow.drawio the suggested name becomes flow.png or flow.svg; with
                    // no path it is diagram.png or diagram.svg.
                    var defaultName = string.IsNullOrEmpty(_filePath)
                        ? "diagram" : Path.GetFileNameWithoutExtension(_filePath);

                    var sfd = new Microsoft.Win32.SaveFileDialog
                    {
                        Title = "导出 " + format.ToUpper() + " 图片",
                        Filter = format == "svg"
                            ? "SVG 矢量图 (*.svg)|*.svg"
                            : "PNG 图片 (*.png)|*.png",
                        FileName = defaultName + "." + format
                    };
                    if (sfd.ShowDialog() == true)
                    {
                        File.WriteAllBytes(sfd.FileName, bytes);
                        StatusText.Text = "✅ 已导出: " + Path.GetFileName(sfd.FileName);
                    }
                }
                catch (Exception ex)
                {
                    StatusText.Text = "⚠️ 导出失败: " + ex.Message;
                }
            });
        }

        /// <summary>
        /// Event handlers must be async void; ExportWithSync catches its own errors, so none reach
        /// the dispatcher.
        /// </summary>
        private async void ExportPng_Click(object sender, RoutedEventArgs e)
            => await ExportWithSync("png");

        private async void ExportSvg_Click(object sender, RoutedEventArgs e)
            => await ExportWithSync("svg");

        /// <summary>
        /// Syncs first so the export shows the diagram as drawn now: a valid synced XML is written
        /// into the script's xmlContent and into _xmlContent before doExport reads xmlContent. When
        /// the sync yields nothing, the export still runs with whatever the script already holds.
        /// </summary>
        private async Task ExportWithSync(string format)
        {
            try
            {
                var latestXml = await SyncFromDrawio();
                if (!string.IsNullOrWhiteSpace(latestXml))
                {
                    var jsXml = System.Text.Json.JsonSerializer.Serialize(latestXml);
                    await DrawioWebView.CoreWebView2.ExecuteScriptAsync("xmlContent = " + jsXml + ";");
                    _xmlContent = latestXml;
                    _hasUnsavedChanges = false;
                }
                // The two buttons only ever pass png or svg, which is spliced into the call as a
                // quoted literal.
                await DrawioWebView.CoreWebView2.ExecuteScriptAsync("doExport('" + format + "')");
            }
            catch (Exception ex) { StatusText.Text = "⚠️ 导出失败: " + ex.Message; }
        }

        /// <summary>
        /// Returns the editor's latest XML, or null. Ctrl+S is sent to the focused editor, whose
        /// save event the page script stores in xmlContent; the 100 ms and 600 ms delays give the
        /// focus change and that message round trip time before the read. Focus or key failures are
        /// swallowed so the read still happens.
        /// </summary>
        private async Task<string?> SyncFromDrawio()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    DrawioWebView.Focus();
                    System.Windows.Input.Keyboard.Focus(DrawioWebView);
                });
                await Task.Delay(100);
                // SendWait types into whichever window has keyboard focus, which is why the
                // WebView is focused first.
                System.Windows.Forms.SendKeys.SendWait("^(s)");
                await Task.Delay(600);
            }
            catch (Exception) { }

            try
            {
                // ExecuteScriptAsync returns the result as JSON, so a string comes back quoted and
                // Deserialize unwraps it, while a null xmlContent gives null. Only text starting
                // with < is accepted, so an empty or non-XML value returns null.
                var jsonEnc = await DrawioWebView.CoreWebView2.ExecuteScriptAsync("getXml()");
                var xml = System.Text.Json.JsonSerializer.Deserialize<string>(jsonEnc);
                if (!string.IsNullOrWhiteSpace(xml) && xml.StartsWith("<"))
                    return xml;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A failed sync stops before any write. With a path the XML overwrites the file; without
        /// one the user picks a name, by default diagram_yyyyMMdd_HHmmss.drawio from the current
        /// time, and the path, title and header text are then updated.
        /// </summary>
        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var xml = await SyncFromDrawio();
                if (string.IsNullOrWhiteSpace(xml)) { StatusText.Text = "⚠️ 获取 XML 失败"; return; }
                if (_filePath != null)
                {
                    var dir = System.IO.Path.GetDirectoryName(_filePath);
                    // Creates a missing parent folder so the write does not fail when the file's
                    // directory no longer exists.
                    if (dir != null) System.IO.Directory.CreateDirectory(dir);
                    System.IO.File.WriteAllText(_filePath, xml, System.Text.Encoding.UTF8);
                    _xmlContent = xml; _hasUnsavedChanges = false;
                    StatusText.Text = "✅ 已保存: " + System.IO.Path.GetFileName(_filePath);
                }
                else
                {
                    var dlg = new Microsoft.Win32.SaveFileDialog { Title = "保存 draw.io 图表",
                        Filter = "draw.io 文件 (*.drawio)|*.drawio", FileName = $"diagram_{DateTime.Now:yyyyMMdd_HHmmss}.drawio" };
                    if (dlg.ShowDialog() == true)
                    {
                        _filePath = dlg.FileName;
                        System.IO.File.WriteAllText(_filePath, xml, System.Text.Encoding.UTF8);
                        _xmlContent = xml; _hasUnsavedChanges = false;
                        FilePathText.Text = _filePath; TitleText.Text = System.IO.Path.GetFileName(_filePath);
                        StatusText.Text = "✅ 已保存: " + System.IO.Path.GetFileName(_filePath);
                    }
                }
            }
            catch (Exception ex) { StatusText.Text = "⚠️ 保存失败: " + ex.Message; }
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            StatusText.Text = "🔄 正在刷新...";
            // Rebuilds the editor from _xmlContent, the text last read from disk or taken by a
            // Save or export sync. Clearing _loaded lets a later Loaded event run OnLoaded again.
            try { _loaded = false; await LoadEditorAsync(); }
            catch (Exception ex) { StatusText.Text = "⚠️ 刷新失败: " + ex.Message; }
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the page is not hosted in a window, and then nothing is
            // closed.
            var win = Window.GetWindow(this); win?.Close();
        }
    }
}
