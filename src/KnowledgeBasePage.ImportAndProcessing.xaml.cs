/*
 * Imports files into the knowledge base and runs its long batch jobs. The file dialog and
 * drag-and-drop both hand paths to ImportPaths, which expands folders, removes repeated paths,
 * sets aside rejected types, and passes the rest to ImportFilesAsync. ImportFilesAsync parses each
 * file on the thread pool, skips exact duplicates, picks a scope, copies the file into the
 * knowledge base folder and adds the item. Import, reference extraction and categorization share
 * _processingCts as both a one-job-at-a-time gate and the cancel source for the Stop button. Each
 * of these jobs disposes and clears it in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Opens a multi-select picker. FilterIndex is 1-based, so the combined "documents and
        /// literature" entry is selected first.
        /// </summary>
        private void ImportFile_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "文档与文献|*.pdf;*.doc;*.docx;*.pptx;*.xlsx;*.txt;*.md;*.html;*.htm;*.tex;*.bib|Word/PDF 文档 (*.pdf;*.doc;*.docx)|*.pdf;*.doc;*.docx|全部文件 (*.*)|*.*",
                FilterIndex = 1,
                Multiselect = true,
                Title = "导入文档（可多选）"
            };
            // ShowDialog returns bool?, so both Cancel (false) and a dialog closed without a
            // result (null) end here without importing.
            if (dlg.ShowDialog() != true) return;
            ImportPaths(dlg.FileNames);
        }

        private void Root_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops get the copy cursor; any other dragged data gets None, which tells
            // the user a drop will do nothing.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Root_Drop(object sender, DragEventArgs e)
        {
            // The drop is marked handled before any check, so even a non-file drop does not travel
            // on to parent elements.
            e.Handled = true;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // The pattern test covers both a null result and data that is not a string array. An
            // empty array is also ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
                ImportPaths(paths);
        }

        /// <summary>
        /// 路径列表 → 文件列表 → 导入。文件夹会被展开（递归），
        /// 而且只留知识库收的类型。
        /// </summary>
        private async void ImportPaths(IEnumerable<string> paths)
        {
            // The parser is used here only to filter folder contents; paths picked one by one are
            // checked later by IngestRejectionReason.
            var parser = AppServiceProvider.GetService<IDocumentParser>();
            var files = new List<string>();
            foreach (var p in paths)
            {
                // A path that throws while being checked or enumerated is skipped without any
                // message, and the rest of the list is still processed.
                try
                {
                    if (Directory.Exists(p))
                        // 第一道筛是扩展名白名单——形状分流要读文件，候选先收窄。
                        files.AddRange(Directory.EnumerateFiles(p, "*.*", SearchOption.AllDirectories)
                            .Where(f => parser.CanParse(f) && KnowledgeConstants.IngestAllowedExtensions.Contains(Path.GetExtension(f))));
                    else if (File.Exists(p))
                        files.Add(p);
                }
                catch { }
            }
            // The case-insensitive comparison means that dropping a folder together with a file
            // inside it imports that file only once.
            files = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // 不收的文件记上原因，让用户能区分「没导进来的原因」。
            var skipped = new List<(string path, string reason)>();
            // RemoveAll is used with a side effect: IngestRejectionReason returns null to keep a
            // file, and any other value removes the file and records the reason for the summary.
            files.RemoveAll(f =>
            {
                var reason = KnowledgeConstants.IngestRejectionReason(f);
                if (reason == null) return false;
                skipped.Add((f, reason));
                return true;
            });

            if (files.Count == 0)
            {
                // Shows at most 8 reasons plus a total. For example, 12 rejected files give 8
                // lines followed by "…共 12 个".
                var preview = skipped.Count > 0
                    ? string.Join("\n", skipped.Take(8).Select(s => Path.GetFileName(s.path) + "：" + s.reason))
                        + (skipped.Count > 8 ? $"\n…共 {skipped.Count} 个" : "")
                    : string.Empty;
                // When nothing was rejected, the list was empty from the start (no files found),
                // so the allowed types are shown instead.
                MessageBox.Show(
                    skipped.Count > 0 ? preview : "未找到文件。知识库只收：" + KnowledgeConstants.IngestAllowedHint,
                    "导入", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The rejected list travels with the files so that the final summary can report them
            // next to successes and failures.
            await ImportFilesAsync(files, skipped);
        }

        private async Task ImportFilesAsync(List<string> files, List<(string path, string reason)>? skipped = null)
        {
            // Returns silently when no knowledge base is loaded or another job already holds the
            // token. In that case the collected files are not imported.
            if (_kb == null || _processingCts != null) return;
            _processingCts = new CancellationTokenSource();
            var ct = _processingCts.Token;
            var parser = AppServiceProvider.GetService<IDocumentParser>();
            int ok = 0, fail = 0, duplicates = 0;
            var errors = new List<string>();
            var duplicateFiles = new List<string>();
            // When this folder is empty or missing, files are registered at their original path
            // instead of being copied.
            var kbFolder = _watchConfig.FolderPath; // 知识库自己的目录
            // The "all" scope means no target was chosen. That is the only case in which per-file
            // scope advice is asked for.
            string? explicitScope = _activeScopeKey == "all" ? null : _activeScopeKey;
            int autoAcademic = 0, autoOffice = 0, autoUndecided = 0;
            var autoExamples = new List<string>();

            ShowProcessingStatus("📥", "正在导入文件", $"0 / {files.Count}", true);
            try
            {
                for (int i = 0; i < files.Count; i++)
                {
                    // Cancellation is checked once per file. The token given to Task.Run only
                    // stops a parse that has not started, so a file already being parsed when Stop
                    // is pressed is still added.
                    ct.ThrowIfCancellationRequested();
                    var file = files[i];
                    // Reports i, the number of files finished so far, before file i is processed.
                    // The bar therefore reaches 100% only through the final report after the loop.
                    OnProcessingProgress(("正在导入", i, files.Count));
                    try
                    {
                        var result = await Task.Run(() => parser.Parse(file), ct);
                        // A file that yields no text counts as a failure rather than being stored
                        // as an empty item.
                        if (result == null || string.IsNullOrWhiteSpace(result.Content)) { fail++; errors.Add(Path.GetFileName(file) + "：无法提取文本"); continue; }

                        // The lowercased extension also names renamed copies, so a clash on
                        // "Paper.PDF" produces "Paper_1.pdf".
                        var ext = Path.GetExtension(file).ToLower();
                        var type = ext switch
                        {
                            // .pdf/.tex/.bib 按文献入库（大类「文献」）
                            ".pdf" or ".tex" or ".bib" => KnowledgeType.Literature,
                            // Word/Excel/PPT 按文档入库（大类「文档」）
                            ".doc" or ".xls" or ".csv" or ".docx" or ".pptx" or ".xlsx" => KnowledgeType.Document,
                            // .txt/.md/.html 都是知识点笔记
                            _ => KnowledgeType.Concept
                        };

                        // Parsed metadata supplies the title when present; otherwise the file name
                        // without its extension is used.
                        var title = string.IsNullOrWhiteSpace(result.Metadata.Title)
                            ? Path.GetFileNameWithoutExtension(file)
                            : result.Metadata.Title;

                        // 只有确切重复才跳过；按标题判会把不相干的文件错判成重复。
                        var dup = _kb.CheckDuplicate(title, result.Content);
                        // Only exact matches are skipped. When IsExact is true the matching item
                        // is expected to be present, which is why it is dereferenced with !.
                        if (dup.IsExact)
                        {
                            duplicates++;
                            duplicateFiles.Add($"{Path.GetFileName(file)}：{dup.Reason}，已有 #{dup.Item!.Id}「{dup.Item.Title}」");
                            continue;
                        }

                        // 分区归属：只在没指定目标（浏览「全部分区」）时按正文判据给建议；
                        // 没判据就不改写。一律不弹窗问人。
                        var advice = explicitScope == null
                            ? KnowledgeScopeAdvisor.Advise(result.Content, file)
                            : KnowledgeScopeAdvisor.None;
                        // Uses the advised key when there is one, or else the explicit scope,
                        // which is null while browsing all scopes. The summary describes files
                        // with no basis as falling into the academic scope.
                        var scopeId = _kb.GetScopeId(advice.HasSuggestion ? advice.ScopeKey : explicitScope);
                        if (advice.HasSuggestion)
                        {
                            // Any suggestion other than "office" is counted as academic.
                            if (advice.ScopeKey == "office") autoOffice++;
                            else autoAcademic++;
                            // At most 3 example lines are kept, so the summary dialog stays short.
                            if (autoExamples.Count < 3) autoExamples.Add($"「{Path.GetFileName(file)}」→「{ScopeNameOf(advice.ScopeKey)}」：{advice.Basis}");
                        }
                        else if (explicitScope == null)
                        {
                            // Counted only when browsing all scopes. With an explicit target, no
                            // advice is asked for, so nothing counts as undecided.
                            autoUndecided++;
                        }

                        // 把原始文件复制到知识库目录（保留原名；保留目录结构）
                        string storedPath = file;
                        if (!string.IsNullOrWhiteSpace(kbFolder) && Directory.Exists(kbFolder))
                        {
                            // The subfolder comes from the extension, so files are grouped by type
                            // inside the knowledge base folder.
                            var subDir = Path.Combine(kbFolder, GetTargetSubdir(ext));
                            Directory.CreateDirectory(subDir);
                            var dest = Path.Combine(subDir, Path.GetFileName(file));
                            // Renames on a clash. If "a.pdf" exists, a_1.pdf, a_2.pdf and so on
                            // are tried until one is free. This is skipped when the source already
                            // is the destination, for example when re-importing from inside the
                            // knowledge base folder.
                            if (File.Exists(dest) && !string.Equals(file, dest, StringComparison.OrdinalIgnoreCase))
                            {
                                var baseName = Path.GetFileNameWithoutExtension(file);
                                int n = 1;
                                while (File.Exists(dest)) dest = Path.Combine(subDir, $"{baseName}_{n++}{ext}");
                            }
                            // A file that already sits at the destination is not copied onto
                            // itself; it is only recorded at that path.
                            if (!string.Equals(file, dest, StringComparison.OrdinalIgnoreCase))
                                File.Copy(file, dest, overwrite: false);
                            storedPath = dest;
                        }

                        // Page spans from the parser go in with the item, next to the stored path
                        // and chosen scope.
                        _kb.AddItem(new KnowledgeItem { Title = title, Type = type, Content = result.Content, Authors = result.Metadata.Authors, Year = result.Metadata.Year, FilePath = storedPath, ScopeId = scopeId }, pageSpans: result.PageSpans);
                        ok++;
                    }
                    catch (OperationCanceledException)
                    {
                        // 已经入库的不算回退——直接把异常往上抛，finally 负责收尾。
                        throw;
                    }
                    catch (Exception ex)
                    {
                        fail++;
                        // Any other exception is recorded per file and the loop moves on, so one
                        // bad file does not stop the batch.
                        errors.Add(Path.GetFileName(file) + "：" + AiErrorPresenter.Friendly(ex.Message));
                    }
                }

                // Reached only when the loop completes. After a cancellation the bar keeps its
                // last partial value.
                OnProcessingProgress(("导入完成", files.Count, files.Count));
            }
            catch (OperationCanceledException)
            {
                // 把取消吞成正常收尾——已入库的不回退，收尾弹窗照常展示。
            }
            finally
            {
                // The gate is released before the summary dialog, so a new job can start while the
                // dialog is open.
                _processingCts.Dispose();
                _processingCts = null;
                HideProcessingStatus();
                RefreshAll();
            }

            // A single file imported cleanly into an explicit scope shows no dialog. Any batch,
            // failure, rejection, duplicate or "all"-scope import does.
            if (files.Count > 1 || fail > 0 || skipped?.Count > 0 || duplicates > 0 || explicitScope == null)
            {
                var msg = $"导入完成：成功 {ok} 个，失败 {fail} 个，重复跳过 {duplicates} 个。";
                if (explicitScope == null)
                {
                    msg += $"\n\n入库分区（浏览的是「全部分区」，没有指定目标，按正文元数据判）：" +
                        $"「{ScopeNameOf("academic")}」{autoAcademic} 个、" +
                        $"「{ScopeNameOf("office")}」{autoOffice} 个、" +
                        $"没有判据按默认落「{ScopeNameOf("academic")}」{autoUndecided} 个。" +
                        (autoExamples.Count > 0 ? "\n" + string.Join("\n", autoExamples) : "");
                }
                // Failure details are capped at 5 lines, and unlike the duplicate and rejected
                // lists they have no "…另有" tail.
                if (errors.Count > 0) msg += "\n\n失败详情（最多显示 5 条）：\n" + string.Join("\n", errors.Take(5));
                if (duplicateFiles.Count > 0) msg += "\n\n重复跳过（内容/DOI/arXiv 相同，最多显示 5 条）：\n" + string.Join("\n", duplicateFiles.Take(5)) + (duplicateFiles.Count > 5 ? $"\n…另有 {duplicateFiles.Count - 5} 个" : "");
                // The rejected files from ImportPaths are listed here as well, capped at 5 with a
                // count of the rest.
                if (skipped != null && skipped.Count > 0)
                    msg += $"\n\n按类型不收 {skipped.Count} 个（知识库只收 {KnowledgeConstants.IngestAllowedHint}）：\n" +
                        string.Join("\n", skipped.Take(5).Select(s => Path.GetFileName(s.path) + "：" + s.reason))
                        + (skipped.Count > 5 ? $"\n…另有 {skipped.Count - 5} 个" : "");
                MessageBox.Show(msg, "批量导入结果", MessageBoxButton.OK,
                    fail > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Never throws. An empty, whitespace-only or malformed JSON string, or a JSON null, all
        /// give an empty array.
        /// </summary>
        private static string[] DeserializeTags(string tagsJson)
        {
            if (string.IsNullOrWhiteSpace(tagsJson)) return Array.Empty<string>();
            try { return JsonSerializer.Deserialize<string[]>(tagsJson) ?? Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }

        /// <summary>把输入框里的文本序列化成存库用的 JSON 数组（<see cref="KnowledgeItem.Tags"/> 的存储形式）。</summary>
        private static string SerializeTagsFromInput(string text)
        {
            // Splits on ASCII comma, full-width comma, space and tab. Distinct is case-sensitive,
            // so "a, b，a" gives ["a","b"] while "A,a" keeps both.
            if (string.IsNullOrWhiteSpace(text)) return "[]";
            var parts = text.Split(new[] { ',', '，', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToArray();
            return JsonSerializer.Serialize(parts);
        }

        private void OpenFileWithSystemApp(string filePath)
        {
            try
            {
                // A missing file gets a message. Any launch error after that is swallowed without
                // notice.
                if (!File.Exists(filePath)) { MessageBox.Show("文件不存在: " + filePath); return; }
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            }
            catch { }
        }
        /// <summary>
        /// Does not take _processingCts, so it is not blocked by an import and the Stop button does
        /// not cancel it.
        /// </summary>
        private async void BatchEmbed_Click(object sender, RoutedEventArgs e)
        {
            var btn = (Button)sender;
            btn.IsEnabled = false;
            btn.Content = "嵌入中...";
            try
            {
                if (_kb != null)
                {
                    // Each progress message replaces the button text while embedding runs.
                    await _kb.BatchEmbedAsync(new Progress<string>(msg =>
                        Dispatcher.Invoke(() => btn.Content = msg)));
                }
                // Also shown when no knowledge base is loaded, because the null check skips only
                // the embedding call.
                btn.Content = "完成";
                RefreshAll();
            }
            catch (Exception ex) { btn.Content = "批量嵌入"; MessageBox.Show(AiErrorPresenter.Friendly(ex.Message)); }
            finally { btn.IsEnabled = true; }
        }

        /// <summary>
        /// Uses its own _pruneRunning flag rather than _processingCts, so it can run alongside an
        /// import and is not cancelled by Stop.
        /// </summary>
        private async void ReviewPrune_Click(object sender, RoutedEventArgs e)
        {
            if (_pruneRunning) return;
            var btn = (Button)sender;
            var res = MessageBox.Show(
                "将合并重复条目（免费），并对疑似低质的边界条目调用 AI 判定（消耗少量积分）。\n\n" +
                "判定为低质的条目会被排除出搜索，可在「低质待审查」中随时恢复。\n\n是否继续？",
                "去重 + 质量清理", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Asks first because the AI quality check costs credits. Anything other than Yes ends
            // here.
            if (res != MessageBoxResult.Yes) return;

            _pruneRunning = true;
            btn.Content = "⏳ 清理中...";
            // The Progress object is created on the UI thread, so its callbacks come back here
            // even though the work below runs on the thread pool.
            var progress = new Progress<string>(msg => Dispatcher.Invoke(() => btn.Content = msg));
            try
            {
                await Task.Run(() => KnowledgeBaseService.ReviewAndPruneAsync(progress));
                btn.Content = "✅ 清理完成";
                RefreshAll();
            }
            catch (Exception) { btn.Content = "❌ 失败"; }
            finally
            {
                // The flag is cleared before the 2-second pause, so a new run can start while the
                // result label is still showing.
                _pruneRunning = false;
                await Task.Delay(2000);
                btn.Content = "🔍 清理";
            }
        }

        private void StopProcessing_Click(object sender, RoutedEventArgs e)
        {
            // Cancels whichever gated job holds the token: import, reference extraction or
            // categorization.
            _processingCts?.Cancel();
            StopProcessingBtn.Visibility = Visibility.Collapsed;
        }

        /// <summary>长操作的状态条；图标单独传入，不从文案里截字符。</summary>
        private void ShowProcessingStatus(string icon, string title, string detail, bool showProgress)
        {
            WikiStatusBar.Visibility = Visibility.Visible;
            WikiStatusIcon.Text = icon;
            WikiStatusTitle.Text = title;
            WikiStatusDetail.Text = detail;
            WikiProgressBar.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
            WikiProgressText.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;

            StopProcessingBtn.Visibility = Visibility.Visible;
            if (showProgress)
            {
                WikiProgressBar.IsIndeterminate = true;
                WikiProgressText.Text = icon;
            }
        }

        private void OnProcessingProgress((string stage, int done, int total) p)
        {
            // Goes through the dispatcher so that background work can report progress. Example: 3
            // of 12 gives a bar value of 25 and the text "⏳ 3/12".
            Dispatcher.InvokeAsync(() =>
            {
                WikiStatusTitle.Text = p.stage;
                WikiStatusDetail.Text = $"{p.done} / {p.total}";
                // A total of 0 leaves the bar untouched, which avoids dividing by zero.
                if (p.total > 0)
                {
                    WikiProgressBar.IsIndeterminate = false;
                    WikiProgressBar.Value = (double)p.done / p.total * 100;
                    WikiProgressText.Text = $"⏳ {p.done}/{p.total}";
                }
            });
        }

        private void HideProcessingStatus()
        {
            // Only the Stop button is hidden; the status bar itself stays visible with its last
            // text.
            StopProcessingBtn.Visibility = Visibility.Collapsed;
        }

        private async void ExtractReferences_Click(object sender, RoutedEventArgs e)
        {
            if (_kb == null || _processingCts != null) return;
            var btn = (Button)sender;
            var scopeId = ScopeFilter;
            // A scope that cannot be found is not blocked. Only a known scope with the graph
            // turned off stops the extraction here.
            if (scopeId.HasValue)
            {
                var scope = _kb.GetScopes().FirstOrDefault(s => s.Id == scopeId.Value);
                if (scope != null && !scope.GraphEnabled)
                {
                    MessageBox.Show("「" + scope.Name + "」分区没有开启知识图谱，引文边不会出现在任何图里，所以这里不做抽取。\n\n切到「全部」或开了图谱的分区再点这个按钮。", "抽引文", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
            }
            _processingCts = new CancellationTokenSource();
            var ct = _processingCts.Token;
            btn.IsEnabled = false;
            btn.Content = "⏳ 抽引文中...";
            ExtractRefsProgressText.Visibility = Visibility.Visible;
            ShowProcessingStatus("🧬", "引文抽取进行中", "正在解析参考文献段并与库内条目比对...", true);

            // Reorders the service's (done, total, stage) tuple into the (stage, done, total)
            // shape that OnProcessingProgress takes.
            var prog = new Progress<(int, int, string)>(p => OnProcessingProgress((p.Item3, p.Item1, p.Item2)));
            ReferenceBatchResult? result = null;
            string? failure = null;
            try
            {
                // Any exception thrown out of the batch, cancellation included, is turned into a
                // failure message below. A result returned after cancellation is flagged through
                // result.Cancelled.
                result = await Task.Run(() => _kb.ExtractReferencesBatch(scopeId, prog, ct));
            }
            catch (Exception ex)
            {
                failure = AiErrorPresenter.Friendly(ex.Message);
            }
            finally
            {
                _processingCts?.Dispose();
                _processingCts = null;
                HideProcessingStatus();
                ExtractRefsProgressText.Visibility = Visibility.Collapsed;
                btn.IsEnabled = true;
                btn.Content = "🧬 抽引文";
            }

            if (failure != null)
            {
                MessageBox.Show("抽取失败：" + failure, "抽引文", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (result == null) return;

            // Items the service skipped are listed with their reasons, capped at 10 plus a count
            // of the rest.
            var skipped = result.Details.Where(d => d.Skipped).ToList();
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(result.Summary());
            // With no parsed references and no details at all, the message explains that nothing
            // in range had a reference section.
            if (result.ReferencesParsed == 0 && result.Details.Count == 0)
                sb.AppendLine("\n这个范围里没找到带参考文献段的文献/文档（知识点笔记没有参考文献段，属正常）。");
            if (skipped.Count > 0)
            {
                sb.AppendLine($"\n跳过 {skipped.Count} 条：");
                foreach (var d in skipped.Take(10)) sb.AppendLine($"· 《{d.ItemTitle}》：{d.SkipReason}");
                if (skipped.Count > 10) sb.AppendLine($"…另有 {skipped.Count - 10} 条");
            }
            // Counts items that were processed but linked only to external placeholder nodes, with
            // no match inside the library.
            var unmatchedAll = result.Details.Where(d => !d.Skipped && d.Linked == 0 && d.External > 0).ToList();
            if (unmatchedAll.Count > 0)
                sb.AppendLine($"\n其中 {unmatchedAll.Count} 条只连上了外部文献灰节点（引的东西库里都没有）。" +
                    "图谱里点那些灰节点可以看每条引用的原文与未匹配原因。");
            sb.AppendLine("\n打开「🔗 知识图谱」看引文边；在图里单击一个节点可展开它的两跳局部图。");
            MessageBox.Show(sb.ToString(), result.Cancelled ? "抽引文（已取消）" : "抽引文完成", MessageBoxButton.OK, MessageBoxImage.Information);
            RefreshAll();
        }

        // ==================== V2 新功能 ====================

        private async void CategorizeAll_Click(object sender, RoutedEventArgs e) => await RunCategorize((Button)sender, false);
        /// <summary>
        /// The menu entries drive the toolbar buttons, so their labels show progress as if the
        /// button itself had been clicked.
        /// </summary>
        private async void CategorizeMenu_Click(object sender, RoutedEventArgs e) => await RunCategorize(CategorizeAllBtn, false);
        private async void SummarizeMenu_Click(object sender, RoutedEventArgs e) => await RunSummarize(SummarizeAllBtn, false);
        private async void CompileWikiMenu_Click(object sender, RoutedEventArgs e) => await RunWikiCompile(CompileWikiBtn, false);
        /// <summary>
        /// The button is passed as sender because ReviewPrune_Click casts sender to Button for its
        /// label updates.
        /// </summary>
        private void ReviewPruneMenu_Click(object sender, RoutedEventArgs e) => ReviewPrune_Click(ReviewPruneBtn, e);
        private void WatchFolderMenu_Click(object sender, RoutedEventArgs e)
        {
            WatchFolder_Click(WatchFolderBtn, e);
            // Checked after the watch-folder handler returns; the admin panel opens only once a
            // folder has been set.
            if (!string.IsNullOrWhiteSpace(_watchService.Config.FolderPath))
                WatchAdminPanel.Visibility = Visibility.Visible;
        }
        private void ScopeSettingsMenu_Click(object sender, RoutedEventArgs e) => ScopeSettings_Click(sender, e);

        private void CategorizeAll_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Right-click asks for confirmation and then runs with force = true, which
            // recategorizes every item instead of only new ones.
            ConfirmAndRun("全量分类", "将重新分类全部条目，消耗较多积分", () => RunCategorize((Button)sender, true));
        }

        // ==================== V2 新功能实现 ====================

        private async System.Threading.Tasks.Task RunCategorize(Button btn, bool force)
        {
            // Returns without any message while another gated job is running.
            if (_processingCts != null)
            {
                return;
            }
            _processingCts = new CancellationTokenSource();
            string label = force ? "全量" : "增量";
            btn.Content = "⏳ " + label + "分类中...";
            ShowProcessingStatus("📝", label + "分类进行中", "正在分析条目内容并分配分类...", true);
            var progress = new Progress<(string stage, int done, int total)>(OnProcessingProgress);
            try
            {
                await KnowledgeBaseService.AutoCategorizeAsync(force, 0.7f, progress, _processingCts.Token);
                btn.Content = "✅ 分类完成";
            }
            catch (OperationCanceledException) { btn.Content = "📝 分类"; }
            catch (Exception) { btn.Content = "❌ 失败"; }
            finally
            {
                _processingCts?.Dispose();
                _processingCts = null;
                HideProcessingStatus();
                // The result label stays for 2 seconds, and only then is the wiki status
                // refreshed.
                await System.Threading.Tasks.Task.Delay(2000);
                btn.Content = "📝 分类";
                UpdateWikiStatusUI(WikiCompilerService.GetStatus());
            }
        }

        private async void SummarizeAll_Click(object sender, RoutedEventArgs e) => await RunSummarize((Button)sender, false);
        private void SummarizeAll_RightClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Same pattern as categorization: confirm, then run with force = true to resummarize
            // every document.
            ConfirmAndRun("全量摘要", "将重新摘要全部文档，消耗较多积分", () => RunSummarize((Button)sender, true));
        }
    }
}
