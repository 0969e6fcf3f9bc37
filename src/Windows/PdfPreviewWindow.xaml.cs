/*
 * Shows a PDF in a PDF.js viewer hosted in WebView2 and keeps a side list of the paper's saved
 * highlights in step with it. On load the window copies the original file to a per-window cache
 * file and maps the app assets to a virtual host. It then navigates to viewer.html, waits for the
 * navigation and a viewerReady message, posts the file bytes as base64, and only then loads the
 * highlights. The viewer posts back annotation messages, which are saved through LiteratureService
 * and followed by a refresh. Each refresh rebuilds the rows, carries checkbox state over by id and
 * pushes every highlight back to the viewer; the cache copy is deleted when the window closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Windows
{
    /// <summary>
    /// PDF 原文预览：把原始 PDF 复制到缓存目录，
    /// 再用 WebView2 打开缓存副本。不修改、不锁定原始 PDF。
    ///
    /// 布局：左侧是 PDF.js 阅读器；右侧是高亮列表面板 ——
    /// 可以勾选几条高亮、点击(按页码)跳转、删除，或只把勾选的那几条导出，
    /// 不用再导出整篇。高亮的读写由文献服务完成。
    /// </summary>
    public partial class PdfPreviewWindow : Window
    {
        /// <summary>
        /// 右侧面板里的一行。勾选状态和数据库解耦 —— 列表重载时勾选集合会保留。
        /// </summary>
        private sealed class HighlightRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing field for IsChecked, whose setter raises PropertyChanged only when the value
            /// really changes.
            /// </summary>
            private bool _isChecked;

            public HighlightRow(LiteratureAnnotation source)
            {
                Id = source.Id;
                // A null page is stored as 0, which the rest of the window treats as "no page":
                // the label becomes 无页码 and jumping is refused.
                Page = source.Page ?? 0;
                PageLabel = Page > 0 ? $"第 {Page} 页" : "无页码";
                Quote = source.Quote ?? "";
                // Line breaks become spaces before truncating, so previews stay on one line, while
                // Quote keeps the original text.
                var text = Quote.Replace("\r", " ").Replace("\n", " ").Trim();
                // Example: a 150-character quote becomes its first 120 characters plus an
                // ellipsis, and one of exactly 120 is kept whole. ShortQuote uses the same rule at
                // 40 for the delete confirmation.
                QuoteText = text.Length > 120 ? text.Substring(0, 120) + "…" : text;
                ShortQuote = text.Length > 40 ? text.Substring(0, 40) + "…" : text;
            }

            public long Id { get; }
            public int Page { get; }
            public string PageLabel { get; }
            public string Quote { get; }
            public string QuoteText { get; }
            public string ShortQuote { get; }

            public bool IsChecked
            {
                get => _isChecked;
                set
                {
                    // Because of this guard, SetAllChecked on rows already in the requested state
                    // raises no events and triggers no label updates.
                    if (_isChecked == value) return;
                    _isChecked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        //64MB，超过此大小提示用系统程序打开，避免把过大的文件 base64 推进 WebView2。
        private const long MaxInlinePdfBytes = 64L * 1024 * 1024;

        /// <summary>
        /// The original file is only read: copied to the cache, used as the password lookup key and
        /// opened externally.
        /// </summary>
        private readonly string _path;
        /// <summary>
        /// A value of 0 or less means there is no library id, so the list shows a hint. A highlight
        /// from the viewer is saved only if its message carries its own id.
        /// </summary>
        private readonly long _literatureId;
        private readonly LiteratureService _service = new(null);
        private string _cacheFile;
        /// <summary>
        /// Replaced wholesale on every refresh; only the checked ids survive the swap.
        /// </summary>
        private List<HighlightRow> _rows = new();
        /// <summary>
        /// Non-null only while LoadPdfAsync waits for the viewer. OnWebMessage completes it on
        /// viewerReady, and the null-conditional there ignores later viewerReady messages once this
        /// is cleared.
        /// </summary>
        private TaskCompletionSource<bool> _viewerReady;

        public PdfPreviewWindow(string path, string title, long literatureId = 0)
        {
            InitializeComponent();
            _path = path;
            _literatureId = literatureId;
            TitleText.Text = string.IsNullOrWhiteSpace(title) ? "PDF 预览" : title;
            Title = "PDF 预览 - " + (string.IsNullOrWhiteSpace(title) ? "" : title);
            // Errors inside LoadPdfAsync are caught there and shown as a warning, so this async
            // lambda does not throw.
            Loaded += async (_, _) => await LoadPdfAsync();
            // Deleting the cache copy on close keeps the cache directory from growing with every
            // preview.
            Closed += (_, _) => CleanupCache();
        }

        private async Task LoadPdfAsync()
        {
            try
            {
                // RunContinuationsAsynchronously keeps the code after await nav.Task from running
                // inline inside the NavigationCompleted handler.
                var nav = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await PdfView.EnsureCoreWebView2Async(env);
                // If the core could not be created, loading stops without a message.
                if (PdfView.CoreWebView2 == null) return;

                //把 PDF.js 资产映射成虚拟域名供 iframe 加载 —— 比 file: 更稳,
                //虚拟主机走 WebView2 自己的 https scheme, 不会被 file 协议被拦的策略影响。
                //用户论文副本通过同一 host 的 /cache/<guid>.pdf 访问。
                App.MapAssetsVirtualHost(PdfView.CoreWebView2);
                //bundle 的入口位于 wwwroot/PdfJs/viewer.html，相对路径必须回到这个子目录解析。
                //监听 viewer.js 推过来的消息：viewerReady（页面就绪）、annotation（划词保存高亮）
                PdfView.CoreWebView2.WebMessageReceived += OnWebMessage;

                var cacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LiaoWangTa", "cache", "pdf");
                Directory.CreateDirectory(cacheDir);
                // A new GUID name per window means two previews of the same file never share a
                // cache file, so one closing cannot delete the other's copy.
                _cacheFile = Path.Combine(cacheDir, Guid.NewGuid().ToString("N") + ".pdf");
                File.Copy(_path, _cacheFile, true);

                // The relative cache URL is passed as the file parameter, but with inline=1 the
                // bytes still arrive by message.
                var fileUrl = "cache/" + Path.GetFileName(_cacheFile);
                //inline=1：让 viewer.js 直接读 postMessage 推过来的字节，绕开 pdf.js 对 file: 协议的兼容问题
                //挂个 NavigationCompleted 等到 viewer.html 真的加载完，避免推字节过早被丢弃。
                var viewerUrl = $"https://appassets.local/PdfJs/viewer.html?file={Uri.EscapeDataString(fileUrl)}&id={_literatureId}&mode=continuous&inline=1";
                EventHandler<CoreWebView2NavigationCompletedEventArgs> onDone = (_, e) =>
                {
                    if (e.IsSuccess)
                    {
                        nav.TrySetResult(true);
                    }
                    else
                    {
                        // A failed navigation faults the task, so await nav.Task throws into the
                        // outer catch and the warning box is shown.
                        nav.TrySetException(new InvalidOperationException("PDF.js 页面加载失败"));
                    }
                };
                PdfView.CoreWebView2.NavigationCompleted += onDone;
                try
                {
                    //viewerReady 同样用 TCS 等：NavigationCompleted 是 Navigate 最终落地的一次点 (顶层文档),
                    //pdfBytes 必须在 viewer.js 安装好消息监听器之后再推。
                    _viewerReady = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    // _viewerReady is created before Navigate so that a viewerReady message
                    // arriving right after navigation starts is still captured.
                    PdfView.CoreWebView2.Navigate(viewerUrl);
                    await nav.Task;
                    try
                    {
                        await _viewerReady.Task.WaitAsync(TimeSpan.FromSeconds(5));
                    }
                    catch (TimeoutException)
                    {
                        //没收到 ready 也继续：兼容旧 viewer.html（没有 Ready 钩子）的退路。
                    }
                    //把 PDF 字节直接推进 WebView2 内存，让 PDF.js 走 ArrayBuffer 加载，
                    //绕过 file: 协议。只做一次。
                    await PushPdfBytesAsync();
                    //稍等片刻再把高亮渲染到画布 + 右侧列表。
                    await Task.Delay(150);
                    // This also runs when there is no library id; in that case it only shows the
                    // hint text.
                    await RefreshAnnotationsAsync();
                }
                finally
                {
                    // Removing the handler and clearing the TCS in finally happens even on
                    // failure, so later navigations and stray viewerReady messages have nothing to
                    // complete.
                    PdfView.CoreWebView2.NavigationCompleted -= onDone;
                    _viewerReady = null;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("PDF 预览失败：" + ex.Message + "\n\n可以用系统打开。", "PDF 预览", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// 把 PDF 文件读成 base64 推进 WebView2。
        /// 文件超过 <see cref="MaxInlinePdfBytes"/> 时给出 pdfUnavailable 消息，让 viewer 显示"用系统打开"提示。
        /// </summary>
        private async Task PushPdfBytesAsync()
        {
            // The core is captured once so the catch block can still post through the same
            // instance.
            var core = PdfView.CoreWebView2;
            if (core == null) return;
            try
            {
                if (string.IsNullOrEmpty(_cacheFile) || !File.Exists(_cacheFile))
                {
                    // Problems are reported to the viewer as pdfUnavailable messages instead of
                    // being thrown, so LoadPdfAsync still goes on to load the highlights.
                    await core.ExecuteScriptAsync("window.chrome?.webview?.postMessage({type:'pdfUnavailable',message:'缓存文件不存在'})");
                    return;
                }
                var fi = new FileInfo(_cacheFile);
                // The size check uses the cache copy. At exactly 64 MB (67,108,864 bytes) the file
                // is still pushed; one byte more and it is not.
                if (fi.Length > MaxInlinePdfBytes)
                {
                    await core.ExecuteScriptAsync("window.chrome?.webview?.postMessage({type:'pdfUnavailable',message:'文件过大，请用系统程序打开'})");
                    return;
                }
                var bytes = await File.ReadAllBytesAsync(_cacheFile);
                var b64 = Convert.ToBase64String(bytes);
                // Base64 grows the data by about 4/3, so a 64 MB file becomes a string of roughly
                // 85 MB inside the JSON. The password is looked up by the original path, not the
                // cache path.
                core.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "pdfBytes", base64 = b64, password = AcademicPaperAssistant.Services.Documents.PdfPasswordStore.Get(_path) }));
            }
            catch (Exception ex)
            {
                _ = ex; //常见失败：CoreWebView2 已经 closed。吞掉，不影响预览主流程。
                try
                {
                    // This is a best-effort notice; if the webview itself is gone, the inner catch
                    // drops it.
                    await core.ExecuteScriptAsync("window.chrome?.webview?.postMessage({type:'pdfUnavailable',message:'读取失败'})");
                }
                catch { /* webview 已经被回收时忽略 */ }
            }
        }

        private async Task RefreshAnnotationsAsync()
        {
            // Without a library id only the hint changes; the existing rows and the viewer
            // overlays are left untouched.
            if (_literatureId <= 0)
            {
                AnnotationPanelTitle.Text = "高亮列表";
                AnnotationEmptyHint.Text = "这篇文献没有库内 id，划词高亮不会保存。";
                AnnotationEmptyHint.Visibility = Visibility.Visible;
                return;
            }

            List<LiteratureAnnotation> list;
            try
            {
                // If loading fails, the previous rows and viewer overlays stay as they were.
                list = await _service.GetAnnotationsAsync(_literatureId);
            }
            catch (Exception ex)
            {
                AnnotationPanelTitle.Text = "高亮列表";
                AnnotationEmptyHint.Text = "读取失败：" + ex.Message;
                AnnotationEmptyHint.Visibility = Visibility.Visible;
                return;
            }

            // 勾选状态在这个窗口里维持：重载列表时按 id 把勾选状态带到新的 HighlightRow 上。
            var checkedIds = _rows.Where(r => r.IsChecked).Select(r => r.Id).ToHashSet();
            // The object initializer sets IsChecked before the handler is attached, so building
            // the rows raises no per-row label updates; the single update follows.
            _rows = list.Select(a => new HighlightRow(a) { IsChecked = checkedIds.Contains(a.Id) }).ToList();
            foreach (var row in _rows)
            {
                row.PropertyChanged += OnHighlightRowChanged;
            }
            UpdateExportButtonLabel(list.Count);

            AnnotationList.ItemsSource = null;
            AnnotationList.ItemsSource = _rows;
            AnnotationPanelTitle.Text = $"高亮列表（{list.Count}）";
            AnnotationEmptyHint.Text = "还没有高亮。在左侧选中文字后点「保存选中高亮」。";
            AnnotationEmptyHint.Visibility = list.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            PushAnnotationsToViewer(list);
        }

        private void UpdateExportButtonLabel(int total)
        {
            // Example: with 2 of 5 checked the label reads 导出选中（2/5）, and with none checked it
            // reads 导出全部（5）.
            var selected = _rows.Count(r => r.IsChecked);
            ExportSelectedButton.Content = selected > 0
                ? $"导出选中（{selected}/{total}）"
                : $"导出全部（{total}）";
        }

        private void OnHighlightRowChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HighlightRow.IsChecked))
            {
                // _rows.Count serves as the total, which equals the list count from the last
                // refresh.
                UpdateExportButtonLabel(_rows.Count);
            }
        }

        /// <summary>把批注通过 postMessage 推给 viewer.js，让它重画高亮叠加层。</summary>
        private void PushAnnotationsToViewer(IReadOnlyList<LiteratureAnnotation> annotations)
        {
            try
            {
                // Every refresh sends the full list with page (0 when missing), quote, color and
                // rectangles, so the viewer can redraw all overlays from scratch.
                PdfView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new
                {
                    type = "annotations",
                    annotations = annotations.Select(a => new
                    {
                        page = a.Page ?? 0,
                        quote = a.Quote,
                        color = a.Color,
                        rects = a.Rects.Select(r => new { x = r.X, y = r.Y, w = r.W, h = r.H }),
                    })
                }));
            }
            catch (Exception)
            {
                //viewer 可能还没有监听器，忽略即可
            }
        }

        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // Malformed JSON throws into the catch, which replies to the viewer with
                // annotationFailed.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("type", out var typeProp) && typeProp.GetString() == "viewerReady")
                {
                    // After loading has finished _viewerReady is null, so a later viewerReady
                    // message does nothing.
                    _viewerReady?.TrySetResult(true);
                    return;
                }
                if (!root.TryGetProperty("type", out var kindProp) || kindProp.GetString() != "annotation")
                {
                    return;
                }
                var quote = root.TryGetProperty("quote", out var qProp) ? qProp.GetString() ?? "" : "";
                // A missing or non-integer page becomes 0, which the list then shows as 无页码.
                var pageLocal = root.TryGetProperty("page", out var pProp) && pProp.TryGetInt32(out var pInt) ? pInt : 0;
                // An id carried in the message takes precedence over the window's own id.
                var litId = root.TryGetProperty("literatureId", out var idProp) && idProp.TryGetInt64(out var idVal) ? idVal : _literatureId;
                // An empty quote or a missing id drops the message without any reply to the
                // viewer.
                if (litId <= 0 || string.IsNullOrWhiteSpace(quote))
                {
                    return;
                }
                var rects = new List<LiteratureAnnotationRect>();
                if (root.TryGetProperty("rects", out var rProp) && rProp.ValueKind == JsonValueKind.Array)
                {
                    foreach (var r in rProp.EnumerateArray())
                    {
                        // A rectangle missing any of the four keys is skipped. A non-numeric value
                        // makes GetDouble throw, which fails the whole save.
                        if (r.TryGetProperty("x", out var rx) && r.TryGetProperty("y", out var ry)
                            && r.TryGetProperty("w", out var rw) && r.TryGetProperty("h", out var rh))
                        {
                            rects.Add(new LiteratureAnnotationRect(rx.GetDouble(), ry.GetDouble(), rw.GetDouble(), rh.GetDouble()));
                        }
                    }
                }
                // Highlights saved from the viewer always get the color yellow and no note.
                await _service.AddAnnotationWithRectsAsync(litId, pageLocal, quote, note: null, color: "yellow", rects: rects);
                PdfView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "annotationSaved", message = $"已保存第 {pageLocal} 页高亮" }));
                // The refresh shows the new highlight in the list and redraws the overlays.
                await RefreshAnnotationsAsync();
            }
            catch (Exception ex)
            {
                PdfView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "annotationFailed", message = "保存失败：" + ex.Message }));
            }
        }

        // ---- 右侧高亮列表面板 ----

        /// <summary>点击一条高亮行：让 viewer.js 跳到那一页。</summary>
        private void JumpToAnnotation_Click(object sender, RoutedEventArgs e)
        {
            // The row is taken from the sender's Tag; any other sender or tag is ignored.
            if (!(sender is System.Windows.FrameworkElement fe) || !(fe.Tag is HighlightRow row))
            {
                return;
            }
            if (row.Page <= 0)
            {
                MessageBox.Show("这条高亮没有记页码（可能是早期只存了正文的批注），跳不了页。", "跳到该页", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                PdfView.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { type = "goto", page = row.Page }));
            }
            catch (Exception)
            {
                // viewer 没 ready 时忽略
            }
        }

        /// <summary>删除一条高亮。</summary>
        private async void DeleteAnnotation_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is System.Windows.FrameworkElement fe) || !(fe.Tag is HighlightRow row))
            {
                return;
            }

            // The confirmation shows the page label and the 40-character preview, so the user can
            // tell which highlight is meant.
            if (MessageBox.Show("删除这条高亮吗？\n\n" + row.PageLabel + "：" + row.ShortQuote, "删除高亮", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // False means no stored highlight had this id; the list is refreshed either way.
                var removed = await _service.DeleteAnnotationAsync(row.Id);
                if (!removed)
                {
                    // DB 里已经没这条了,照常刷新让面板追上数据
                    MessageBox.Show("这条高亮已经不在了，正在刷新列表。", "删除高亮", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                //刷新列表并重推高亮给 viewer。
                //不 Reload 整个 PDF.js —— 那会丢当前滚动位置。
                await RefreshAnnotationsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message, "删除高亮", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>批量勾选/清空勾选按钮（顺便控制导出按钮文字）。</summary>
        private void SelectAllAnnotations_Click(object sender, RoutedEventArgs e)
        {
            SetAllChecked(true);
        }

        private void ClearAnnotationSelection_Click(object sender, RoutedEventArgs e)
        {
            SetAllChecked(false);
        }

        private void SetAllChecked(bool value)
        {
            foreach (var row in _rows)
            {
                // Each row that actually changes raises PropertyChanged, so the export label is
                // updated once per changed row.
                row.IsChecked = value;
            }
        }

        /// <summary>只把勾选的高亮导出成一个 .md 文件保存给用户选。不勾选时引导去勾。</summary>
        private async void ExportSelected_Click(object sender, RoutedEventArgs e)
        {
            // The ids come from the rows of the last refresh, not from a new database read.
            var ids = _rows.Where(r => r.IsChecked).Select(r => r.Id).ToList();
            if (ids.Count == 0)
            {
                MessageBox.Show("先在右侧勾选要高亮，再点「导出选中」。", "导出选中", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            await ExportAsync(ids);
        }

        /// <summary>导出全部高亮。</summary>
        private Task ExportAllLegacyAsync() => ExportAsync(null);

        private async Task ExportAsync(IReadOnlyCollection<long> onlyIds)
        {
            try
            {
                // A null id list asks for all highlights, and a non-null one restricts the export
                // to those ids.
                var md = await _service.ExportAnnotationsMarkdownAsync(_literatureId, onlyIds);
                var isEmpty = string.IsNullOrWhiteSpace(md);
                if (isEmpty)
                {
                    // The Count > 0 pattern tells a selected export apart from a full one, both
                    // here and in the file name and dialog title.
                    MessageBox.Show(onlyIds is { Count: > 0 } ? "勾选的高亮都读不到了。" : "这篇文献还没有高亮。", "导出高亮", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                var selectedTag = onlyIds is { Count: > 0 } ? $"-选中{onlyIds.Count}条" : "";
                var save = new Microsoft.Win32.SaveFileDialog
                {
                    Title = onlyIds is { Count: > 0 } ? "导出选中的高亮" : "导出全部高亮",
                    Filter = "Markdown|*.md|文本|*.txt",
                    FileName = (TitleText.Text ?? "literature").Replace("/", "_").Replace("\\", "_") + "-高亮" + selectedTag + ".md",
                };
                if (!save.ShowDialog().GetValueOrDefault())
                {
                    return;
                }
                // Encoding.UTF8 makes File.WriteAllText write a byte order mark before the text.
                File.WriteAllText(save.FileName, md, Encoding.UTF8);
                MessageBox.Show("高亮已导出：\n" + save.FileName, "导出高亮", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "导出高亮", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CleanupCache()
        {
            // Only this window's cache file is removed; the cache directory stays.
            try { if (!string.IsNullOrWhiteSpace(_cacheFile) && File.Exists(_cacheFile)) File.Delete(_cacheFile); }
            catch { /* 缓存清理失败不影响主流程 */ }
        }

        private void OpenExternal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute opens the original file with the program the system associates
                // with it; any failure is ignored.
                Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
