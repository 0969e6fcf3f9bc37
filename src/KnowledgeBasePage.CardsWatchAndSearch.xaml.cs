/*
 * Builds and updates the knowledge-base page's item cards, the edit modal's Markdown preview, the
 * browser-extension button, the watched knowledge-base folder, paging, and search and filter
 * controls. Cards are built from KnowledgeItem data by MakeCard and kept in the parallel lists
 * _visibleItems and _cardItems at matching indexes. In batch mode, each card's checkbox is
 * registered in _cardCheckboxes by item id and feeds _selectedIds. Preview edits and filter
 * changes both go through a 300 ms debounce that cancels the previous pending run. Folder-watch
 * handlers save the shared _watchService.Config before starting or stopping the service, then
 * redraw the panel with UpdateWatchUI.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;
using System;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;
using DataFormats = System.Windows.DataFormats;
using ListViewItem = System.Windows.Controls.ListViewItem;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;
using DragDropEffects = System.Windows.DragDropEffects;
using CheckBox = System.Windows.Controls.CheckBox;
using Button = System.Windows.Controls.Button;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Path = System.IO.Path;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Helpers;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage : UserControl
    {
        /// <summary>静默安锚：不弹窗口，直接在卡片内改变视觉状态</summary>
        private void ToggleAnchorAndRefreshCard(KnowledgeItem item)
        {
            // The toggle runs first so that the GetItem call below reads the item with its new
            // anchor state.
            _kb?.ToggleAnchor(item.Id);
            // With the anchor filter on, toggling can remove this item from the filtered set, so
            // the whole list is rebuilt instead of patching one card.
            if (_activeAnchorFilter)
            {
                RefreshAll();
                return;
            }
            var updated = _kb?.GetItem(item.Id);
            // The position found in _visibleItems is reused as the position in _cardItems, because
            // the two lists hold the same items in the same order.
            var idx = _visibleItems.FindIndex(i => i.Id == item.Id);
            // A full refresh is the fallback when the item is gone, is not on the current page, or
            // the card list is shorter than the index; patching in those cases would misplace a
            // card or go out of range.
            if (updated == null || idx < 0 || idx >= _cardItems.Count)
            {
                RefreshAll();
                return;
            }
            _visibleItems[idx] = updated;
            // Replacing the list element swaps out only this one card.
            _cardItems[idx] = MakeCard(updated);
        }

        /// <summary>
        /// Creates a batch-selection checkbox whose Checked and Unchecked events add or remove the
        /// id in _selectedIds and refresh the batch UI. It is registered in _cardCheckboxes so that
        /// card clicks and UpdateCardSelectionVisual can find it by id.
        /// </summary>
        private CheckBox CreateBatchCheckBox(long id)
        {
            var cb = new CheckBox
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0),
                Cursor = Cursors.Hand
            };
            cb.Checked += (s, e) => { _selectedIds.Add(id); UpdateBatchUI(); };
            cb.Unchecked += (s, e) => { _selectedIds.Remove(id); UpdateBatchUI(); };
            // Indexer assignment replaces any checkbox left from an earlier build of the same
            // card, so the id maps to the newest one.
            _cardCheckboxes[id] = cb;
            return cb;
        }
        
        /// <summary>
        /// 一张条目卡片：类型与标题、作者年份分类、摘要（无摘要时取正文开头）、标签、关联数、
        /// 锚定开关与打开原文件；批量模式下右上角带勾选框。点击卡片打开编辑弹窗，批量模式下改为勾选。
        /// </summary>
        private UIElement MakeCard(KnowledgeItem item, int relCount = 0)
        {
            // One gray brush is shared by the meta line and the link-count text.
            var gray = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
            // Any type other than the three listed, Concept included, gets the bulb icon.
            string icon = item.Type switch
            {
                KnowledgeType.Literature => "📄",
                KnowledgeType.Document => "📁",
                KnowledgeType.Note => "📝",
                _ => "💡",
            };

            // The right-docked children are added before the undocked title TextBlock, which is
            // the last child and so fills the width left of them.
            var head = new DockPanel();
            var anchorBtn = new Button
            {
                Content = item.IsAnchored ? "📌" : "📍",
                ToolTip = item.IsAnchored ? "已锚定（点击取消）" : "锚定",
                Opacity = item.IsAnchored ? 1 : 0.4,
                Padding = new Thickness(2, 0, 2, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
            };
            // Marking Click handled stops the routed event from travelling further up the card.
            anchorBtn.Click += (_, e) => { e.Handled = true; ToggleAnchorAndRefreshCard(item); };
            DockPanel.SetDock(anchorBtn, Dock.Right);
            head.Children.Add(anchorBtn);
            // The checkbox exists only in batch mode. Its initial state comes from _selectedIds so
            // that selections survive card rebuilds.
            if (_batchMode)
            {
                var cb = CreateBatchCheckBox(item.Id);
                // Setting IsChecked to true here raises the Checked handler wired in
                // CreateBatchCheckBox.
                cb.IsChecked = _selectedIds.Contains(item.Id);
                DockPanel.SetDock(cb, Dock.Right);
                head.Children.Add(cb);
            }
            head.Children.Add(new TextBlock
            {
                Text = icon + " " + item.Title,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 40,
            });

            // Only non-blank parts are joined. For example, authors "Li", a blank year and
            // category "AI/NLP" give "Li · AI/NLP".
            var meta = string.Join(" · ", new[] { item.Authors, item.Year, item.CategoryPath }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // The summary is preferred and the body text is the fallback. A null Content becomes
            // an empty string on the next line.
            var excerpt = !string.IsNullOrWhiteSpace(item.Summary) ? item.Summary : item.Content;
            // Line breaks become spaces so the excerpt reads as one paragraph.
            excerpt = (excerpt ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // Text longer than 160 characters is cut to 160 plus an ellipsis, so a 200-character
            // excerpt becomes 161 characters.
            if (excerpt.Length > 160) excerpt = excerpt[..160] + "…";

            var foot = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            // The open-file button appears only when a path is set and the file exists at the
            // moment the card is built.
            if (!string.IsNullOrWhiteSpace(item.FilePath) && File.Exists(item.FilePath))
            {
                var open = new Button
                {
                    Content = "打开文件",
                    FontSize = 11,
                    Padding = new Thickness(6, 1, 6, 1),
                    Cursor = Cursors.Hand,
                };
                open.Click += (_, e) => { e.Handled = true; OpenFileWithSystemApp(item.FilePath); };
                DockPanel.SetDock(open, Dock.Right);
                foot.Children.Add(open);
            }
            // The link-count badge is shown only for a positive relCount, so the default of 0
            // hides it.
            if (relCount > 0)
            {
                var rel = new TextBlock { Text = $"🔗 {relCount}", FontSize = 11, Foreground = gray, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = $"{relCount} 条关联" };
                DockPanel.SetDock(rel, Dock.Right);
                foot.Children.Add(rel);
            }
            foot.Children.Add(new TextBlock
            {
                Text = item.TagsDisplay,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(0x4F, 0x46, 0xE5)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            });
            // The footer is docked to the bottom so that the excerpt, added last to body, fills
            // the space between the meta line and the footer.
            DockPanel.SetDock(foot, Dock.Bottom);

            // The add order is head, foot, meta, then excerpt. The excerpt must be the last child
            // because it is the one that fills the remaining space.
            var body = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            body.Children.Add(head);
            body.Children.Add(foot);
            var metaText = new TextBlock { Text = meta, FontSize = 11, Foreground = gray, Margin = new Thickness(0, 4, 0, 4), TextTrimming = TextTrimming.CharacterEllipsis };
            DockPanel.SetDock(metaText, Dock.Top);
            body.Children.Add(metaText);
            body.Children.Add(new TextBlock { Text = excerpt, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis });

            // The fixed card size comes from KnowledgeConstants. The title's MaxHeight and the
            // text trimming keep the content within that box.
            var card = new Border
            {
                Width = KnowledgeConstants.CardWidth,
                Height = KnowledgeConstants.CardHeight,
                Margin = new Thickness(6),
                Padding = new Thickness(12),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)),
                Background = Brushes.White,
                Cursor = Cursors.Hand,
                Child = body,
            };
            // In batch mode, a click flips the card's checkbox, with null counted as unchecked,
            // and that change updates _selectedIds. Otherwise, or when no checkbox is registered
            // for this id, the click opens the edit modal.
            card.MouseLeftButtonUp += (_, _) =>
            {
                if (_batchMode && _cardCheckboxes.TryGetValue(item.Id, out var cb))
                    cb.IsChecked = cb.IsChecked != true;
                else
                    OpenModal(item.Id);
            };
            return card;
        }

        /// <summary>
        /// Only checkboxes registered in _cardCheckboxes are updated, and unknown ids are ignored.
        /// Setting IsChecked runs the same handlers as a user click.
        /// </summary>
        private void UpdateCardSelectionVisual(long id, bool selected)
        {
            if (_cardCheckboxes.TryGetValue(id, out var cb))
                cb.IsChecked = selected;
        }

        /// <summary>
        /// Empties the checkbox registry. Checkboxes in cards still on screen stay visible but can
        /// no longer be reached by id.
        /// </summary>
        private void ClearCardCheckboxes() => _cardCheckboxes.Clear();

        private void BackToHome_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

        /// <summary>
        /// Sets up the modal's WebView2 once and renders the current Markdown, or only re-renders
        /// if setup is done. _modalPreviewInitializing makes overlapping calls return at once, and
        /// finally resets it.
        /// </summary>
        private async Task InitModalPreviewAsync()
        {
            if (_modalPreviewInitializing) return;
            _modalPreviewInitializing = true;
            try
            {
                // Reuse path: a full navigation replaces whatever the previous item's preview
                // showed.
                if (_modalPreviewReady && ModalPreview.CoreWebView2 != null)
                {
                    var currentHtml = MarkdownPreviewRenderer.ConvertToHtml(ModalContent.Text, true);
                    ModalPreview.CoreWebView2.NavigateToString(currentHtml);
                    return;
                }
                // The shared environment from App is awaited first because EnsureCoreWebView2Async
                // creates the core from it.
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await ModalPreview.EnsureCoreWebView2Async(env);
                // 配置 WebView2 资源映射
                App.MapAssetsVirtualHost(ModalPreview.CoreWebView2);
                if (ModalPreview.CoreWebView2 == null)
                    return;
                var html = MarkdownPreviewRenderer.ConvertToHtml(ModalContent.Text, true);
                ModalPreview.CoreWebView2.NavigateToString(html);
                // The flag is set only after the first navigation, so ModalContent_TextChanged
                // sends no script updates until a page is loaded.
                _modalPreviewReady = true;
            }
            catch (Exception)
            {
            }
            finally { _modalPreviewInitializing = false; }
        }

        // ==================== 预览切换 ====================

        private void ModalContent_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Edits made before the preview is ready are not sent to it.
            if (!_modalPreviewReady)
                return;
            // Cancelling the previous token restarts the 300 ms wait, so out of a burst of
            // keystrokes only the last text is rendered.
            _previewCts?.Cancel();
            _previewCts = new CancellationTokenSource();
            DebounceUpdatePreviewAsync(ModalContent.Text, _previewCts.Token);
        }

        private async Task DebounceUpdatePreviewAsync(string markdown, CancellationToken ct)
        {
            try
            {
                // Task.Delay throws OperationCanceledException when cancelled, and the outer catch
                // handles it. The check after the delay covers a cancellation that lands just as
                // the delay completes.
                await Task.Delay(300, ct);
                if (ct.IsCancellationRequested) return;
                // WebView2 must be driven from the UI thread, so the update runs through the
                // Dispatcher and checks the token again there.
                await Dispatcher.InvokeAsync(async () =>
                {
                    if (ct.IsCancellationRequested) return;
                    try
                    {
                        if (ModalPreview?.CoreWebView2 == null) return;
                        var htmlContent = MarkdownPreviewRenderer.ConvertMarkdown(markdown);
                        // JSON serialization turns the HTML into a quoted JavaScript string
                        // literal with quotes and newlines escaped, so it can be assigned to
                        // innerHTML inside the script.
                        var safeHtml = System.Text.Json.JsonSerializer.Serialize(htmlContent);
                        // Only the body is replaced, so scripts already loaded in the page stay in
                        // place. MathJax and mermaid run again if the page defines them, so
                        // formulas and diagrams render in the new content.
                        await ModalPreview.CoreWebView2.ExecuteScriptAsync(
                            $"document.body.innerHTML={safeHtml};" +
                            "if(typeof MathJax!=='undefined'){MathJax.typesetPromise();}" +
                            "if(typeof mermaid!=='undefined'){mermaid.run();}"
                        );
                    }
                    catch (Exception) { }
                });
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Prepares an unsaved Concept item in _pendingItem, resets every modal field to empty,
        /// then shows the overlay.
        /// </summary>
        private void AddItem_Click(object sender, RoutedEventArgs e)
        {
            _pendingItem = new KnowledgeItem
            {
                Title = "新知识条目",
                Type = KnowledgeType.Concept,
                Content = "",
                ScopeId = DefaultNewScopeId
            };
            _editingId = -2;
            _editingSourceId = 0;
            _lookupGeneration++;

            ModalTitle.Text = _pendingItem.Title;
            ModalContent.Text = "";
            ModalAuthors.Text = "";
            ModalSource.Text = "";
            ModalYear.Text = "";
            ModalDoi.Text = "";
            ModalJournal.Text = "";
            ModalVolumePages.Text = "";
            ModalArxivId.Text = "";
            FillMetaProvenance(_pendingItem);
            ModalTags.Text = "";
            ModalCategory.Text = "";
            ModalAnchor.IsChecked = false;

            ModalType.SelectedIndex = 2;
            FillModalScope(_pendingItem.ScopeId);
            UpdateScopeAdvice("", null, "", "", "", "", _pendingItem.ScopeId);
            ModalItemPageBtn.Visibility = Visibility.Collapsed;
            UpdateSourceLiteratureRow();

            ModalOverlay.Visibility = Visibility.Visible;
            // The preview is set up without awaiting, so the overlay appears at once.
            _ = InitModalPreviewAsync();
        }

        // ══════════════════════════════════════════════
        // 浏览器扩展安装
        // ══════════════════════════════════════════════

        private void UpdateExtensionInstallUI()
        {
            // Both states share the purple text color. The installed state has a slightly darker
            // background and a reinstall tooltip.
            if (BrowserExtensionInstaller.IsInstalled())
            {
                InstallExtBtn.Content = "✅ 扩展已装";
                InstallExtBtn.Background = new SolidColorBrush(Color.FromRgb(230, 224, 255));
                InstallExtBtn.Foreground = new SolidColorBrush(Color.FromRgb(91, 75, 196));
                InstallExtBtn.ToolTip = "浏览器扩展已安装，点击可重新安装";
            }
            else
            {
                InstallExtBtn.Content = "🔌 扩展";
                InstallExtBtn.Background = new SolidColorBrush(Color.FromRgb(240, 237, 255));
                InstallExtBtn.Foreground = new SolidColorBrush(Color.FromRgb(91, 75, 196));
                InstallExtBtn.ToolTip = "一键安装浏览器扩展，安装后可在网页右键收藏内容到知识库";
            }
        }

        /// <summary>
        /// The installer runs on a thread-pool thread so the UI stays responsive. The button stays
        /// disabled until the result comes back, so a second install cannot start meanwhile.
        /// </summary>
        private void InstallExtension_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.IsEnabled = false;
            btn.Content = "⏳ 安装中...";

            _ = Task.Run(() =>
            {
                var (success, message) = BrowserExtensionInstaller.Install();
                // The result is handled through Dispatcher.Invoke because the WPF button can only
                // be touched on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    btn.IsEnabled = true;
                    UpdateExtensionInstallUI();
                    MessageBox.Show(message, success ? "安装成功" : "安装失败",
                        MessageBoxButton.OK, success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                });
            });
        }

        // ══════════════════════════════════════════════
        // 下载文件夹监听
        // ══════════════════════════════════════════════

        private WatchFolderConfig _watchConfig => _watchService.Config;

        /// <summary>
        /// Redraws the watch panel from the config and the service state. With no folder, the
        /// choose button shows. A watching service shows the active panel, and a folder with
        /// watching stopped shows the paused panel.
        /// </summary>
        private void UpdateWatchUI()
        {
            var config = _watchConfig;
            var hasFolder = !string.IsNullOrWhiteSpace(config.FolderPath);
            var isActive = _watchService.IsWatching;

            WatchFolderBtn.Visibility = hasFolder ? Visibility.Collapsed : Visibility.Visible;

            // 知识库文件夹（活跃/暂停）
            WatchActivePanel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
            WatchPausedPanel.Visibility = (hasFolder && !isActive) ? Visibility.Visible : Visibility.Collapsed;
            WatchChangeLink.Visibility = hasFolder ? Visibility.Visible : Visibility.Collapsed;

            if (hasFolder)
            {
                WatchPathText.Text = config.FolderPath;
                WatchPausedPath.Text = config.FolderPath;
            }

            // Filter events are suppressed while the scope item is selected in code, so the change
            // is not handled as a user edit. The finally block restores the flag even if selection
            // throws.
            _suppressFilterEvents = true;
            try { SelectWatchScopeItem(WatchEchoKey(config.ScopeKey)); }
            finally { _suppressFilterEvents = false; }

            // 支持格式 chips
            WatchFileTypesPanel.Children.Clear();
            // Chip colors cycle through four entries; for example, the fifth extension reuses the
            // first color (4 % 4 = 0).
            var typeColors = new[] {
                Color.FromRgb(219,231,254), Color.FromRgb(220,252,231),
                Color.FromRgb(254,243,199), Color.FromRgb(252,231,243) };
            int ci = 0;
            // At most eight extensions get chips. With 11 allowed, the remaining three show as
            // "+3".
            foreach (var ext in config.AllowedExtensions.Take(8))
            {
                var chip = new Border
                {
                    Background = new SolidColorBrush(typeColors[ci % typeColors.Length]),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(5, 1, 5, 1),
                    Margin = new Thickness(0, 0, 4, 4),
                    Child = new TextBlock
                    {
                        Text = ext,
                        FontSize = 9,
                        Foreground = new SolidColorBrush(Color.FromRgb(55, 65, 81))
                    }
                };
                WatchFileTypesPanel.Children.Add(chip);
                ci++;
            }
            if (config.AllowedExtensions.Count > 8)
            {
                WatchFileTypesPanel.Children.Add(new TextBlock
                {
                    Text = $"+{config.AllowedExtensions.Count - 8}",
                    FontSize = 9,
                    Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }

            // 显示子文件夹状态（papers / documents / notes / imports）
            if (Directory.Exists(config.FolderPath))
            {
                // Counts files recursively in each of the four standard subfolders that exists,
                // giving text such as "papers/ (12) · notes/ (3)". Missing subfolders are left
                // out, and any IO error blanks the label.
                try
                {
                    var subDirs = new[] { "papers", "documents", "notes", "imports" };
                    var parts = new List<string>();
                    foreach (var sub in subDirs)
                    {
                        var dir = Path.Combine(config.FolderPath, sub);
                        if (Directory.Exists(dir))
                            parts.Add($"{sub}/ ({Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories).Length})");
                    }
                    WatchSubdirsLabel.Text = string.Join(" · ", parts);
                }
                catch { WatchSubdirsLabel.Text = ""; }
            }
        }

        /// <summary>
        /// Creates the four standard subfolders. CreateDirectory does nothing for a folder that
        /// already exists, so repeated calls leave existing content untouched.
        /// </summary>
        private static void InitKbFolderStructure(string folderPath)
        {
            var dirs = new[] { "papers", "documents", "notes", "imports" };
            foreach (var d in dirs)
                Directory.CreateDirectory(Path.Combine(folderPath, d));
        }

        /// <summary>
        /// Writes the item as a Markdown file under notes in the watched folder and records the
        /// file in the config's maps against this item. Nothing is written when no folder is set or
        /// the folder is missing, and any exception ends the method quietly.
        /// </summary>
        private void SaveItemToKbFolder(KnowledgeItem item)
        {
            try
            {
                var folderPath = _watchConfig.FolderPath;
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                    return;
                var notesDir = Path.Combine(folderPath, "notes");
                Directory.CreateDirectory(notesDir);
                // 生成文件名
                var safeTitle = string.Join("_", (item.Title ?? "未命名").Split(Path.GetInvalidFileNameChars()));
                // Names are capped at 60 characters, so two titles that share the same first 60
                // safe characters map to the same path.
                if (safeTitle.Length > 60) safeTitle = safeTitle.Substring(0, 60);
                var filePath = Path.Combine(notesDir, safeTitle + ".md");
                // 生成 Markdown 内容
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"# {item.Title}");
                if (!string.IsNullOrWhiteSpace(item.Authors)) sb.AppendLine($"- 作者: {item.Authors}");
                if (!string.IsNullOrWhiteSpace(item.Year)) sb.AppendLine($"- 年份: {item.Year}");
                if (!string.IsNullOrWhiteSpace(item.Source)) sb.AppendLine($"- 来源: {item.Source}");
                sb.AppendLine($"- 类型: {item.Type}");
                sb.AppendLine($"- 分类: {(string.IsNullOrWhiteSpace(item.CategoryPath) ? "未分类" : item.CategoryPath)}");
                sb.AppendLine();
                sb.AppendLine(item.Content);
                // WriteAllText replaces any existing file at this path.
                File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
                // 记录映射以便后续删除时同步清理
                var config = _watchConfig;
                config.FileItemMap[filePath] = item.Id;
                // The hash and signature are taken after the write, so they describe the file as
                // it was just saved.
                config.FileHashes[filePath] = KnowledgeDbHelper.ComputeFileHash(filePath);
                // A signature failure is ignored so that the map entry and hash are still saved.
                try
                {
                    config.FileMeta[filePath] = AcademicPaperAssistant.Services.Features.KnowledgeWatchService.FileSignature(filePath);
                }
                catch { }
                config.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Maps an extension to its standard subfolder without regard to case, so ".PDF" goes to
        /// papers. Anything unlisted, including an empty string, goes to imports. ext must not be
        /// null.
        /// </summary>
        private static string GetTargetSubdir(string ext)
        {
            return ext.ToLower() switch
            {
                ".pdf" => "papers",
                ".docx" or ".doc" => "documents",
                ".md" or ".txt" => "notes",
                _ => "imports"
            };
        }

        /// <summary>
        /// Cancelling the dialog changes nothing. Otherwise the new path is saved to config first,
        /// the subfolders are created, then watching starts and the existing-file scan runs
        /// unawaited before the panel is redrawn.
        /// </summary>
        private void WatchFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new FolderBrowserDialog
            {
                Description = "选择知识库文件夹 — 建议选择空文件夹或专用文件夹"
            };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var config = _watchConfig;
            config.FolderPath = dlg.SelectedPath;
            config.IsEnabled = true;
            config.Save();

            InitKbFolderStructure(dlg.SelectedPath);
            _watchService.Start(dlg.SelectedPath);
            _ = _watchService.ScanExistingAsync();
            UpdateWatchUI();
        }

        /// <summary>
        /// Opens the folder through the shell. On .NET Core and later, starting a directory path
        /// requires UseShellExecute.
        /// </summary>
        private void OpenWatchFolder_Click(object sender, RoutedEventArgs e)
        {
            var path = _watchConfig.FolderPath;
            if (!string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// The disabled state is saved to config before the service stops, and then the panel
        /// switches to its paused view.
        /// </summary>
        private void WatchPause_Click(object sender, RoutedEventArgs e)
        {
            var config = _watchConfig;
            config.IsEnabled = false;
            config.Save();
            _watchService.Stop();
            UpdateWatchUI();
        }

        /// <summary>
        /// Resumes on the stored path and scans the folder's existing files again in the
        /// background.
        /// </summary>
        private void WatchResume_Click(object sender, RoutedEventArgs e)
        {
            var config = _watchConfig;
            config.IsEnabled = true;
            config.Save();
            _watchService.Start(config.FolderPath);
            _ = _watchService.ScanExistingAsync();
            UpdateWatchUI();
        }

        /// <summary>
        /// Changes folders while keeping the knowledge items but pruning file mappings that no
        /// longer apply. The service is stopped before the config changes and restarted only if it
        /// was watching before.
        /// </summary>
        private void WatchChange_Click(object sender, MouseButtonEventArgs e)
        {
            var confirm = MessageBox.Show(
                "更换知识库文件夹将保留现有知识条目，新文件夹中的文件将自动关联到已有条目（内容相同不会重复导入）。\n\n" +
                "建议：将旧文件夹的内容复制到新文件夹后再更换，实现无缝迁移。\n\n" +
                "确定要更换吗？",
                "更换知识库文件夹", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;

            var dlg = new FolderBrowserDialog { Description = "选择新的知识库文件夹" };
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

            var config = _watchConfig;
            var newPath = dlg.SelectedPath;
            var wasWatching = _watchService.IsWatching;

            _watchService.Stop();

            if (!string.IsNullOrEmpty(newPath) && Directory.Exists(newPath))
            {
                // 清理新文件夹中不存在的文件映射
                var newFolderFiles = new HashSet<string>(
                    Directory.GetFiles(newPath, "*.*", SearchOption.AllDirectories),
                    StringComparer.OrdinalIgnoreCase);
                // ToList snapshots the keys first, so removing entries does not change the
                // dictionary while it is being enumerated.
                foreach (var oldKey in config.FileItemMap.Keys.Where(k => !newFolderFiles.Contains(k)).ToList())
                {
                    config.FileItemMap.Remove(oldKey);
                    config.FileHashes.Remove(oldKey);
                }
            }
            else
            {
                // 路径为空或文件夹不存在 → 全部清理
                config.FileHashes.Clear();
                config.FileItemMap.Clear();
            }

            config.FolderPath = newPath;
            config.Save();

            InitKbFolderStructure(newPath);

            if (wasWatching)
            {
                _watchService.Start(newPath);
                _ = _watchService.ScanExistingAsync();
            }
            UpdateWatchUI();
        }

        // ══════════════════════════════════════════════
        // 分页
        // ══════════════════════════════════════════════

        private async void PagePrev_Click(object sender, RoutedEventArgs e)
        {
            // On page 1 the click does nothing.
            if (_currentPage > 1)
            {
                _currentPage--;
                PageLoadingText.Text = "⏳ 加载中...";
                PagePrevBtn.IsEnabled = false;
                PageNextBtn.IsEnabled = false;
                // The short delay yields to the dispatcher, so the loading text and disabled
                // buttons render before the synchronous RefreshAll holds the UI thread.
                await Task.Delay(50);
                RefreshAll();
                PageLoadingText.Text = "";
                PagePrevBtn.IsEnabled = _currentPage > 1;
                // Total pages is ceil(total / pageSize), with a minimum of 1. For example, 45
                // items at 20 per page give 3 pages, and 0 items still give 1.
                PageNextBtn.IsEnabled = _currentPage < Math.Max(1, (int)Math.Ceiling((double)_totalItemCount / _pageSize));
            }
        }

        private async void PageNext_Click(object sender, RoutedEventArgs e)
        {
            // Computed before the refresh, so the Next button state set below uses the item count
            // from before this page loaded.
            var totalPages = Math.Max(1, (int)Math.Ceiling((double)_totalItemCount / _pageSize));
            if (_currentPage < totalPages)
            {
                _currentPage++;
                PageLoadingText.Text = "⏳ 加载中...";
                PagePrevBtn.IsEnabled = false;
                PageNextBtn.IsEnabled = false;
                await Task.Delay(50);
                RefreshAll();
                PageLoadingText.Text = "";
                PagePrevBtn.IsEnabled = _currentPage > 1;
                PageNextBtn.IsEnabled = _currentPage < totalPages;
            }
        }

        /// <summary>
        /// Applies the page size read from the selected item's text and goes back to page 1. A
        /// non-numeric item or an unchanged size does nothing, and the refresh is skipped while _kb
        /// is null.
        /// </summary>
        private void PageSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PageSizeCombo.SelectedItem is ComboBoxItem item
                && int.TryParse(item.Content.ToString(), out var size)
                && size != _pageSize)
            {
                _pageSize = size;
                _currentPage = 1;
                if (_kb != null)
                    RefreshAll();
            }
        }

        // ══════════════════════════════════════════════
        // 搜索与筛选
        // ══════════════════════════════════════════════

        private async void DebouncedFilterRefresh()
        {
            // Each call cancels the previous pending refresh, so a burst of filter changes runs
            // RefreshAllAsync only once, 300 ms after the last change.
            _filterCts?.Cancel();
            _filterCts = new CancellationTokenSource();
            var ct = _filterCts.Token;
            try
            {
                PageLoadingText.Text = "⏳ 筛选中...";
                await Task.Delay(300, ct);
                if (ct.IsCancellationRequested) return;
                if (_kb != null)
                {
                    await RefreshAllAsync();
                    // The loading text is cleared at Background priority, so it waits behind
                    // higher-priority dispatcher work such as rendering.
                    Dispatcher.Invoke(() => PageLoadingText.Text = "", System.Windows.Threading.DispatcherPriority.Background);
                }
            }
            catch (OperationCanceledException) { }
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter applies the search through the same debounced path as the search button.
            if (e.Key == Key.Enter)
                ApplyFilterAndSearch();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This handler can fire while the XAML is still loading, before the named elements are
            // assigned, hence the null guard.
            if (SearchPlaceholder == null || ClearSearchBtn == null) return;
            var isEmpty = string.IsNullOrEmpty(SearchBox.Text);
            SearchPlaceholder.Visibility = isEmpty ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchBtn.Visibility = isEmpty ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            ApplyFilterAndSearch();
            SearchBox.Focus();
        }

        private void DiagMenu_Click(object sender, RoutedEventArgs e) => DiagBtn_Click(sender, e);

        private void SearchBtn_Click(object sender, RoutedEventArgs e) => ApplyFilterAndSearch();

        /// <summary>
        /// Every search or filter change restarts at page 1 and redraws the chips at once, while
        /// the list itself refreshes through the debounce.
        /// </summary>
        private void ApplyFilterAndSearch()
        {
            _currentPage = 1;
            RefreshFilterChips();
            DebouncedFilterRefresh();
        }

        private void ClearFilter_Click(object sender, MouseButtonEventArgs e)
        {
            // Resets the type, anchor, category, pending and wiki filters, the sort mode and the
            // search text to their defaults.
            _activeTypeFilter = null;
            _activeAnchorFilter = false;
            _activeCategoryFilter = null;
            _activePendingFilter = null;
            _activeWikiPendingIds = null;
            _sortMode = "updated";
            SearchBox.Text = "";
            // Events are suppressed while the controls are reset in code, so their change handlers
            // do not start extra refreshes; finally restores the flag.
            _suppressFilterEvents = true;
            try
            {
                AnchorToggle.IsChecked = false;
                if (SortCombo.Items.Count > 0)
                    SortCombo.SelectedIndex = 0;
            }
            finally { _suppressFilterEvents = false; }
            _currentPage = 1;
            RefreshCategoryNav();
            RefreshFilterChips();
            DebouncedFilterRefresh();
        }

        private void FilterType_Click(object sender, MouseButtonEventArgs e)
        {
            var tag = (sender as Border)?.Tag?.ToString();
            // Tags other than the three listed map to null, which clears the type filter.
            KnowledgeType? type = tag switch
            {
                "literature" => KnowledgeType.Literature,
                "document" => KnowledgeType.Document,
                "concept" => KnowledgeType.Concept,
                _ => null
            };
            // Clicking the active type again turns it off; for example, with Literature active,
            // clicking literature passes null.
            ApplyTypeFilter(_activeTypeFilter == type ? null : type);
        }

        /// <summary>
        /// Escapes text for a single- or double-quoted JavaScript literal. Backslashes are escaped
        /// first so later escapes are not doubled, carriage returns are dropped, newlines become
        /// \n, and "&lt;/" is split so that "&lt;/script&gt;" in the text cannot close an inline
        /// script tag. Null or empty input gives an empty string.
        /// </summary>
        private static string EscapeJsString(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Replace("\\", "\\\\")
                .Replace("'", "\\'")
                .Replace("\"", "\\\"")
                .Replace("\r", "")
                .Replace("\n", "\\n")
                .Replace("</", "<\\/");
        }
    }
}
