/*
 * Implements a WPF page where Markdown is edited, previewed live in a WebView2 control, loaded
 * from a file, and exported to a Word document through MarkdownExportService. The folder of the
 * last loaded file is kept in _lastImportedDirectory and drives four things: the preview's virtual
 * host mapping, its base href, image-path rewriting, and the export's BasePath. On Loaded the page
 * creates the export service, takes any file handed over through PendingFile, then starts the
 * preview browser and the shared formula renderer. Unloaded detaches that renderer and disposes
 * the service. Guests are limited to a fixed number of exports, counted in a small text file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    public partial class MarkdownExportPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// With the count at 0, 1 or 2, a guest may export after confirming, and the count then
        /// rises; once it reaches 3, export is refused. For example, count 2 shows 1 remaining, and
        /// confirming stores 3.
        /// </summary>
        private const int GUEST_MAX_EXPORT_COUNT = 3;  
        /// <summary>
        /// Static, so every page instance reads and writes the same counter file; its content is a
        /// plain integer.
        /// </summary>
        private static readonly string UsageCountFile = AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("markdown_export_count.txt");
        
        /// <summary>
        /// A static hand-off slot that is set only for the duration of OpenFile.
        /// </summary>
        public static string PendingFile { get; set; }

        /// <summary>
        /// The page reads PendingFile in its Loaded handler, so the file reaches only a page whose
        /// Loaded runs before OpenToolWindow returns; the slot is cleared right after.
        /// </summary>
        public static void OpenFile(string filePath)
        {
            PendingFile = filePath;
            AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("MarkdownExport", System.IO.Path.GetFileName(filePath));
            PendingFile = null;
        }
        
        /// <summary>
        /// Reloaded from storage after the settings dialog is saved and again at the start of every
        /// export, so this copy is never edited in place.
        /// </summary>
        private AcademicPaperAssistant.Services.ExportSettings _exportSettings;
        private AcademicPaperAssistant.Services.MarkdownExportService _exportService;

        /// <summary>
        /// Only settings are loaded here; the export service and both browsers are created in the
        /// Loaded handler.
        /// </summary>
        public MarkdownExportPage()
        {
            InitializeComponent();
            _exportSettings = ExportSettings.Load();
            Loaded += MarkdownExportPage_Loaded;
            Unloaded += MarkdownExportPage_Unloaded;
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e)
        {
            var parentWindow = Window.GetWindow(this);
            AcademicPaperAssistant.Services.WindowManager.GoBack(this);
        }

        private void ExportSettings_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new ExportSettingsWindow { Owner = Window.GetWindow(this) };
            // ShowDialog returns true only when the dialog reports a save, so the settings are
            // reloaded from storage just in that case.
            if (settingsWindow.ShowDialog() == true)
            {
                _exportSettings = ExportSettings.Load();
                UpdateDebug("导出设置已更新");
                MessageBox.Show("导出设置已保存，下次导出时将应用新设置。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Order matters here. The pending file is read before InitializeWebView2, so
        /// _lastImportedDirectory is already set when that method maps the workspace host and draws
        /// the first preview. Setting the editor text raises TextChanged, but the preview returns
        /// early because the core does not exist yet.
        /// </summary>
        private void MarkdownExportPage_Loaded(object sender, RoutedEventArgs e)
        {
            InitExportService();
            
            // 检查是否有待导入的文件
            if (PendingFile != null && File.Exists(PendingFile))
            {
                // Read errors on the pending file are swallowed, leaving the editor empty with no
                // message.
                try
                {
                    string content = File.ReadAllText(PendingFile, System.Text.Encoding.UTF8);
                    MarkdownEditor.Text = content;
                    _lastImportedDirectory = Path.GetDirectoryName(PendingFile);
                    UpdateDebug($"已加载: {Path.GetFileName(PendingFile)}");
                }
                catch { }
            }
            
            // Both are async void methods that are not awaited, so Loaded returns before either
            // browser is ready.
            InitializeWebView2();
            InitializeMathRenderer();
        }

        /// <summary>
        /// Starts the shared MathJax/Mermaid renderer in the hidden MathRenderHost. Until it is
        /// ready, exports use the Node fallback.
        /// </summary>
        private async void InitializeMathRenderer()
        {
            // The renderer is a process-wide singleton, so a page opened after it has been
            // initialized creates no second hidden view.
            if (MarkdownRenderService.Instance.IsInitialized || MathRenderHost == null) return;
            try
            {
                // The new view is placed in the hidden host before its core is created. The assets
                // host is mapped before the service receives the core.
                var renderView = new WebView2();
                MathRenderHost.Child = renderView;
                await renderView.EnsureCoreWebView2Async(AcademicPaperAssistant.App.WebView2Environment);
                AcademicPaperAssistant.App.MapAssetsVirtualHost(renderView.CoreWebView2);
                // The service may finish without becoming initialized; the message then shows
                // exports will use the fallback renderer.
                await MarkdownRenderService.Instance.InitializeAsync(renderView.CoreWebView2);
                UpdateDebug(MarkdownRenderService.Instance.IsInitialized ? "公式渲染引擎已就绪" : "公式渲染引擎未就绪，导出时使用兜底渲染");
            }
            catch (Exception ex)
            {
                UpdateDebug($"公式渲染引擎初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// If the constructor throws, the field stays null and ExportToWordAsync reports that the
        /// service is not ready.
        /// </summary>
        private void InitExportService()
        {
            try
            {
                _exportService = new MarkdownExportService();
                // Fire-and-forget: exports can start before InitializeAsync finishes.
                _ = InitializeExportServiceAsync();
            }
            catch (Exception)
            {
                _exportService = null;
            }
        }

        private async Task InitializeExportServiceAsync()
        {
            try
            {
                // Exceptions from InitializeAsync are swallowed, leaving a non-null service that
                // may not be fully initialized.
                if (_exportService != null)
                {
                    await _exportService.InitializeAsync();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each Loaded creates a new service, and this handler disposes it, so an export attempted
        /// after unloading sees a null service.
        /// </summary>
        private void MarkdownExportPage_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Host.Child is non-null only on the page that created the renderer's view, so
                // only that page detaches the shared renderer.
                if (MathRenderHost?.Child != null) MarkdownRenderService.Instance.Detach();
                if (_exportService != null)
                {
                    _exportService.Dispose();
                    _exportService = null;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Uses the same shared environment and assets host as the hidden renderer. After mapping
        /// the workspace folder it renders the editor text once, since all earlier TextChanged
        /// renders returned early.
        /// </summary>
        private async void InitializeWebView2()
        {
            try
            {
                if (PreviewBrowser == null)
                {
                    UpdateDebug("PreviewBrowser 控件未找到");
                    return;
                }
                await PreviewBrowser.EnsureCoreWebView2Async(AcademicPaperAssistant.App.WebView2Environment);
                AcademicPaperAssistant.App.MapAssetsVirtualHost(PreviewBrowser.CoreWebView2);
                // Maps the folder of a pending file that was loaded before the core existed.
                MapMdWorkspaceVirtualHost();
                UpdateDebug("WebView2 初始化成功");
                UpdateMarkdownPreview();
            }
            catch (Exception ex)
            {
                UpdateDebug($"WebView2 初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The literal base href in UpdateMarkdownPreview repeats this host name, so the two must
        /// change together.
        /// </summary>
        private const string MdWorkspaceVirtualHost = "mdworkspace.local";

        /// <summary>
        /// Does nothing until both the core and a folder exist. Import and drop call it again
        /// whenever the folder changes.
        /// </summary>
        private void MapMdWorkspaceVirtualHost()
        {
            if (PreviewBrowser?.CoreWebView2 == null || string.IsNullOrEmpty(_lastImportedDirectory))
            {
                return;
            }

            try
            {
                // Clearing first lets a new folder replace the previous mapping for the same host
                // name. Allow grants access from any origin, which covers the string-navigated
                // preview page.
                PreviewBrowser.CoreWebView2.ClearVirtualHostNameToFolderMapping(MdWorkspaceVirtualHost);
                PreviewBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping(
                    MdWorkspaceVirtualHost,
                    _lastImportedDirectory,
                    CoreWebView2HostResourceAccessKind.Allow);
            }
            catch { }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so callers on background threads wait for the UI
        /// update. The panel keeps only the newest five lines.
        /// </summary>
        private void UpdateDebug(string message)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (DebugPanel != null && DebugText != null)
                    {
                        DebugPanel.Visibility = Visibility.Visible;
                        // The text starts empty, so the first split yields one empty entry. The
                        // first message gives ["", msg], and the empty line is dropped once a
                        // fifth message pushes the count to six.
                        var lines = DebugText.Text.Split('\n').ToList();
                        lines.Add($"[{DateTime.Now:HH:mm:ss}] {message}");
                        // For example, seven entries skip two and keep the last five.
                        if (lines.Count > 5)
                        {
                            lines = lines.Skip(lines.Count - 5).ToList();
                        }
                        DebugText.Text = string.Join("\n", lines);
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Unlike UpdateProgress, the value is not clamped; the detail shows it rounded, for
        /// example 42.6 becomes "43%".
        /// </summary>
        private void ShowProgress(string title, double value)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Visible;
                        ProgressTitle.Text = title;
                        ExportProgressBar.Value = value;
                        // ProgressTitle, ExportProgressBar and ProgressDetail are assumed to exist
                        // whenever ProgressPanel does.
                        ProgressDetail.Text = $"{value:F0}%";
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>更新进度面板（详细消息 + 进度值）</summary>
        private void UpdateProgress(string detail, double value)
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Visible;
                        ProgressTitle.Text = "正在处理...";
                        // This is the export's progress callback, possibly raised off the UI
                        // thread, hence the Invoke. The value is clamped, so 120 shows as 100 and
                        // -5 as 0.
                        ExportProgressBar.Value = Math.Max(0, Math.Min(100, value));
                        ProgressDetail.Text = detail;
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resets the bar and detail text; the title is left as it was and is overwritten by the
        /// next ShowProgress or UpdateProgress.
        /// </summary>
        private void HideProgress()
        {
            try
            {
                Dispatcher.Invoke(() =>
                {
                    if (ProgressPanel != null)
                    {
                        ProgressPanel.Visibility = Visibility.Collapsed;
                        ExportProgressBar.Value = 0;
                        ProgressDetail.Text = "";
                    }
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// TextChanged can fire while InitializeComponent is still assigning fields, hence the null
        /// check. Every change re-renders the whole preview.
        /// </summary>
        private void MarkdownEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MarkdownEditor == null) return;
            
            UpdateMarkdownPreview();
            UpdateWordCount();
        }

        /// <summary>
        /// The count adds CJK ideographs one by one to runs of ASCII letters. For example, "你好
        /// world 3D" gives 2 + 1 = 3. "3D" has no word boundary between the digit and the letter,
        /// so it is not counted, and digits never count.
        /// </summary>
        private void UpdateWordCount()
        {
            try
            {
                if (MarkdownEditor == null || EditorWordCount == null) return;
                
                string text = MarkdownEditor.Text ?? "";
                // The range 0x4E00 to 0x9FA5 covers only the basic CJK ideograph block; other
                // scripts and punctuation are ignored.
                int chineseCount = text.Where(c => c >= 0x4e00 && c <= 0x9fa5).Count();
                int englishWordCount = System.Text.RegularExpressions.Regex.Matches(text, @"\b[a-zA-Z]+\b").Count;
                int totalCount = chineseCount + englishWordCount;
                EditorWordCount.Text = totalCount.ToString();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Set by the pending-file load, Import and Drop, and never reset; clearing the editor
        /// keeps it. It is null until a file has been loaded.
        /// </summary>
        private string _lastImportedDirectory;

        private string NormalizeImagePaths(string markdown)
        {
            if (string.IsNullOrEmpty(_lastImportedDirectory))
            {
                return markdown;
            }
            
            // Only image targets that start with a drive letter and colon are rewritten, and only
            // once a folder is known. A target inside that folder becomes a path relative to it so
            // it resolves against the base href in the preview and against BasePath on export;
            // other targets are left as they are. For example, with folder C:\notes,
            // ![fig](C:\notes\img\a.png) becomes ![fig](img/a.png).
            return System.Text.RegularExpressions.Regex.Replace(
                markdown,
                @"!\[([^\]]*)\]\(([A-Za-z]:[^\)]+)\)",
                m =>
                {
                    // For example, with folder C:\notes, C:\other\b.png becomes "..\other\b.png"
                    // and is kept as written. D:\x.png stays rooted because no relative path
                    // crosses drives, so it is also kept.
                    string path = m.Groups[2].Value;
                    string relative = System.IO.Path.GetRelativePath(_lastImportedDirectory, path);
                    // The rooted and ".." checks send every target outside the folder back
                    // unchanged through m.Value.
                    if (System.IO.Path.IsPathRooted(relative) || relative == ".."
                        || relative.StartsWith(".." + System.IO.Path.DirectorySeparatorChar))
                    {
                        return m.Value;
                    }
                    // Backslashes become forward slashes so the target reads as a URL path under
                    // the base href.
                    return $"![{m.Groups[1].Value}]({relative.Replace('\\', '/')})";
                });
        }

        private void UpdateMarkdownPreview()
        {
            // Returns silently until InitializeWebView2 has created the core; that method then
            // draws the first preview.
            if (PreviewBrowser?.CoreWebView2 == null || MarkdownEditor == null) return;

            try
            {
                var html = AcademicPaperAssistant.Helpers.MarkdownPreviewRenderer.ConvertToHtml(
                    NormalizeImagePaths(MarkdownEditor.Text ?? ""),
                    includeMathJax: true);

                // Relative image targets only resolve when a folder is mapped, so the base tag is
                // added only then.
                if (!string.IsNullOrEmpty(_lastImportedDirectory))
                {
                    html = html.Replace("<head>", "<head><base href=\"https://mdworkspace.local/\">");
                }

                PreviewBrowser.NavigateToString(html);
            }
            catch (Exception ex)
            {
                UpdateDebug($"预览更新失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Setting the text raises TextChanged, which re-renders the empty preview and resets the
        /// word count.
        /// </summary>
        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("确定要清空编辑器内容吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                MarkdownEditor.Text = "";
            }
        }

        /// <summary>
        /// The file is read as UTF-8 and its folder becomes the base for preview images and the
        /// export's BasePath.
        /// </summary>
        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "Markdown文件 (*.md)|*.md|文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
                Title = "选择 Markdown 文件"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    string content = File.ReadAllText(dialog.FileName, System.Text.Encoding.UTF8);
                    MarkdownEditor.Text = content;
                    // The editor text was set first, so the TextChanged render ran with the
                    // previous folder and mapping.
                    _lastImportedDirectory = Path.GetDirectoryName(dialog.FileName);
                    MapMdWorkspaceVirtualHost();
                    UpdateDebug($"已导入: {Path.GetFileName(dialog.FileName)}");
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"导入失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Empty or whitespace text is rejected before any guest check, so it uses no guest export.
        /// </summary>
        private void ExportWord_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(MarkdownEditor.Text))
            {
                MessageBox.Show("编辑器内容为空，请先输入或粘贴 Markdown 内容", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Logged-in users skip counting entirely.
            if (!LoginHelper.IsUserLoggedIn())
            {
                int currentCount = GetUsageCount();
                
                if (currentCount >= GUEST_MAX_EXPORT_COUNT)
                {
                    var loginResult = MessageBox.Show(
                        $"访客模式最多可使用 {GUEST_MAX_EXPORT_COUNT} 次。\n\n您已用完所有次数，请注册登录以无限使用。\n\n是否前往登录？",
                        "使用限制",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Information);

                    if (loginResult == MessageBoxResult.Yes)
                    {
                        var loginWindow = new LoginWindow();
                        // After a successful login at the limit, the export runs without counting,
                        // because the user is now logged in.
                        if (loginWindow.ShowDialog() == true)
                        {
                            _ = ExportToWordAsync();
                        }
                    }
                    return;
                }
                
                int remainingCount = GUEST_MAX_EXPORT_COUNT - currentCount;
                var result = MessageBox.Show(
                    $"访客模式还可使用 {remainingCount} 次。\n\n注册登录后可无限使用。\n\n是否继续导出？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result != MessageBoxResult.Yes) return;
                // The use is counted at confirmation, before the save dialog, so cancelling the
                // dialog or a failed export still uses it.
                IncrementUsageCount();
            }

            _ = ExportToWordAsync();
        }

        /// <summary>
        /// A missing, unreadable or non-numeric file counts as 0.
        /// </summary>
        private int GetUsageCount()
        {
            try
            {
                if (!File.Exists(UsageCountFile)) return 0;
                string content = File.ReadAllText(UsageCountFile);
                return int.TryParse(content, out int count) ? count : 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// A read-increment-write on the shared file. A failed write is ignored, so the count does
        /// not advance.
        /// </summary>
        private void IncrementUsageCount()
        {
            try
            {
                int count = GetUsageCount();
                count++;
                string dir = Path.GetDirectoryName(UsageCountFile);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(UsageCountFile, count.ToString());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Prefers the first .md or .txt file, compared case-insensitively, and otherwise falls
        /// back to the first dropped path. For example, ["a.pdf", "b.MD"] gives "b.MD" and
        /// ["a.pdf"] gives "a.pdf", so null comes back only when the drop holds no files.
        /// </summary>
        private static string GetDroppedFile(DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop))
                return null;

            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
                return null;

            return files.FirstOrDefault(f =>
                       {
                           var ext = Path.GetExtension(f);
                           return ext.Equals(".md", StringComparison.OrdinalIgnoreCase)
                                  || ext.Equals(".txt", StringComparison.OrdinalIgnoreCase);
                       })
                   ?? files[0];
        }

        /// <summary>
        /// Hold the border to restore after a drag highlight; the brush is captured once because of
        /// ??=.
        /// </summary>
        private Brush _editorAreaDefaultBrush;
        private Thickness _editorAreaDefaultThickness;

        private void EditorArea_DragEnter(object sender, DragEventArgs e)
        {
            if (GetDroppedFile(e) != null)
            {
                // ??= keeps the first captured brush, so a repeated DragEnter cannot record the
                // highlight brush as the default.
                _editorAreaDefaultBrush ??= EditorArea.BorderBrush;
                _editorAreaDefaultThickness = EditorArea.BorderThickness;
                EditorArea.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x6E, 0xBB));
                EditorArea.BorderThickness = new Thickness(2);
            }
        }

        /// <summary>
        /// Marks the event handled in both branches; Copy or None only sets the cursor effect shown
        /// for the drag.
        /// </summary>
        private void EditorArea_DragOver(object sender, DragEventArgs e)
        {
            if (GetDroppedFile(e) != null)
            {
                e.Effects = DragDropEffects.Copy;
                e.Handled = true;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void EditorArea_DragLeave(object sender, DragEventArgs e) => RestoreEditorAreaHighlight();

        /// <summary>
        /// The highlight is undone here as well as in DragLeave, so a completed drop restores the
        /// border too.
        /// </summary>
        private void EditorArea_Drop(object sender, DragEventArgs e)
        {
            RestoreEditorAreaHighlight();

            var file = GetDroppedFile(e);
            e.Handled = true;

            if (file == null)
            {
                MessageBox.Show("请拖入 Markdown（.md）或文本（.txt）文件。", "提示",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            LoadDroppedFile(file);
        }

        /// <summary>
        /// The brush is restored only if one was captured; the thickness is always written back
        /// from the stored field.
        /// </summary>
        private void RestoreEditorAreaHighlight()
        {
            if (_editorAreaDefaultBrush != null)
                EditorArea.BorderBrush = _editorAreaDefaultBrush;
            EditorArea.BorderThickness = _editorAreaDefaultThickness;
        }

        /// <summary>
        /// A path that no longer exists is ignored silently. Otherwise it follows the same steps as
        /// Import, including remapping the workspace host.
        /// </summary>
        private void LoadDroppedFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                string content = File.ReadAllText(filePath, System.Text.Encoding.UTF8);
                MarkdownEditor.Text = content;
                _lastImportedDirectory = Path.GetDirectoryName(filePath);
                MapMdWorkspaceVirtualHost();
                UpdateDebug($"已导入: {Path.GetFileName(filePath)}");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导入文件失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the whole export on the UI thread between awaits: it checks the service, picks a
        /// path, rewrites image paths, exports with a progress callback, logs usage and reports the
        /// result. It may call itself once more after a renderer timeout.
        /// </summary>
        private async Task ExportToWordAsync()
        {
            try
            {
                if (_exportService == null)
                {
                    MessageBox.Show("导出服务未初始化，请稍后重试。",
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Settings are reloaded on each export. BasePath is taken from the current folder,
                // which is null when no file has been loaded.
                _exportSettings = ExportSettings.Load();
                _exportSettings.BasePath = _lastImportedDirectory;

                var dialog = new SaveFileDialog
                {
                    Filter = "Word 文档 (*.docx)|*.docx",
                    FileName = $"Markdown 导出_{DateTime.Now:yyyyMMdd_HHmmss}.docx",
                    Title = "保存 Word 文档"
                };

                if (dialog.ShowDialog() != true)
                    return;

                string savePath = dialog.FileName;
                string markdown = NormalizeImagePaths(MarkdownEditor.Text);

                ShowProgress("正在准备导出...", 0);
                ExportWordBtn.IsEnabled = false;

                // Receives the rewritten Markdown, not the raw editor text. The callback feeds
                // UpdateProgress.
                var report = await _exportService.ExportAsync(
                    markdown,
                    savePath,
                    _exportSettings,
                    (message, progress) => UpdateProgress(message, progress));

                string docxFileName = Path.GetFileName(savePath);
                // The logged length is the raw editor text, including markup, not the rewritten
                // Markdown. The log call is fire-and-forget.
                int charCount = MarkdownEditor.Text?.Length ?? 0;
                _ = AcademicPaperAssistant.Services.UsageLogService.RecordMarkdownExportAsync(
                    docxFileName,
                    charCount);

                string resultMessage = $"Word 文档已导出成功！\n\n文件路径：{savePath}" +
                                       $"{(report.Note.Length > 0 ? "\n\n" + report.Note : "")}";

                // A non-empty Failure in the report switches the icon to a warning, while the
                // title still reads success.
                MessageBox.Show(resultMessage, "成功", MessageBoxButton.OK,
                    report.Failure.Length > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);

                if (MessageBox.Show("是否立即打开导出的 Word 文档？", "提示",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = savePath,
                        UseShellExecute = true
                    });
                }
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("超时"))
            {
                // This branch catches only InvalidOperationException whose message contains the
                // timeout word; any other error goes to the general handler below.
                HideProgress();
                var fallbackResult = MessageBox.Show(
                    "公式渲染引擎初始化超时，导出的 Word 文档中的公式将以纯文本形式显示。\n\n是否继续导出？",
                    "提示",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (fallbackResult != MessageBoxResult.Yes) return;
                // Yes runs the export again, save dialog included; with the engine not ready it
                // takes the fallback rendering. The guest use was counted once, before the first
                // try.
                await ExportToWordAsync();
            }
            catch (Exception ex)
            {
                string reason = MarkdownToWordService.ExplainFailure(ex);
                UpdateDebug($"导出失败：{reason}");
                HideProgress();
                MessageBox.Show($"导出失败：{reason}", "错误", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs after every path, including a cancelled save dialog and the awaited retry,
                // so the outer call re-enables the button last.
                HideProgress();
                ExportWordBtn.IsEnabled = true;
            }
        }
    }
}
