using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    public partial class KnowledgeBasePage : UserControl
    {
        #region Document Processing

        /// <summary>
        /// Runs one summary pass, either incremental or full. _processingCts is shared with
        /// RunWikiCompile and acts as a single-run guard: while it is non-null, both methods return
        /// at once without touching the button. The Progress instance is created here on the UI
        /// thread, so OnProcessingProgress callbacks are posted back to that thread.
        /// </summary>
        private async Task RunSummarize(System.Windows.Controls.Button btn, bool force)
        {
            if (_processingCts != null) return;
            _processingCts = new System.Threading.CancellationTokenSource();
            var mode = force ? "全量" : "增量";
            btn.Content = "⏳ " + mode + "摘要中...";
            ShowProcessingStatus("📋", mode + "摘要进行中", "正在对文档生成三层智能摘要...", true);

            var progress = new Progress<(string Phase, int Current, int Total)>(OnProcessingProgress);
            try
            {
                // Success, cancellation and any other exception each leave a different label on
                // the button. The finally block then puts the normal label back.
                await KnowledgeBaseService.GenerateSummariesAsync(10, force, progress, _processingCts.Token);
                btn.Content = "✅ 摘要完成";
            }
            catch (OperationCanceledException) { btn.Content = "📋 摘要"; }
            catch (Exception) { btn.Content = "❌ 失败"; }
            finally
            {
                // The guard is disposed and cleared before the 2-second pause, so another
                // operation can start while the result label is still showing.
                _processingCts?.Dispose();
                _processingCts = null;
                HideProcessingStatus();
                // Keeps the result label ("done", "failed") visible for two seconds before it is
                // reset and the wiki status is read again.
                await Task.Delay(2000);
                btn.Content = "📋 摘要";
                UpdateWikiStatusUI(WikiCompilerService.GetStatus());
            }
        }

        private async void CompileWiki_Click(object sender, RoutedEventArgs e)
        {
            // A left click always runs the incremental compile with no confirmation.
            await RunWikiCompile((System.Windows.Controls.Button)sender, force: false);
        }

        /// <summary>右键 = 全量编译</summary>
        private void CompileWiki_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Marking the routed event handled stops the right-click from bubbling to parent
            // elements. The full compile only starts if the user confirms.
            e.Handled = true;
            ConfirmAndRun("全量编译Wiki", "将重新编译所有分类的 Wiki 页面，消耗积分较多",
                () => RunWikiCompile((System.Windows.Controls.Button)sender, force: true));
        }

        /// <summary>▾ = 弹出增量/全量选择</summary>
        private void CategorizeMore_Click(object s, System.Windows.RoutedEventArgs e)
        {
            // The menu opens at the ▾ button, but both actions update the label of the main
            // categorize button, CategorizeAllBtn.
            ShowAiMenu(CategorizeMoreBtn, "增量分类（仅未分类条目）",
                () => RunCategorize(CategorizeAllBtn, false),
                "全量分类（重新分类全部条目，消耗较多积分）",
                () => RunCategorize(CategorizeAllBtn, true));
        }

        /// <summary>
        /// Same pattern as categorizing: the incremental item runs directly, and the full item asks
        /// for confirmation first.
        /// </summary>
        private void SummarizeMore_Click(object s, System.Windows.RoutedEventArgs e)
        {
            ShowAiMenu(SummarizeMoreBtn, "增量摘要（仅未摘要文档）",
                () => RunSummarize(SummarizeAllBtn, false),
                "全量摘要（重新摘要全部文档，消耗较多积分）",
                () => RunSummarize(SummarizeAllBtn, true));
        }

        /// <summary>
        /// The compile menu also reports progress through the main compile button's label, not the
        /// ▾ button.
        /// </summary>
        private void CompileWikiMore_Click(object s, System.Windows.RoutedEventArgs e)
        {
            ShowAiMenu(CompileWikiMoreBtn, "增量编译（仅重建有变更的分类）",
                () => RunWikiCompile(CompileWikiBtn, false),
                "全量编译（重建所有分类，消耗较多积分）",
                () => RunWikiCompile(CompileWikiBtn, true));
        }

        /// <summary>
        /// Builds a two-item popup menu at the anchor. The incremental action runs as soon as it is
        /// clicked. The full action goes through ConfirmAndRun, using its own label as the warning
        /// text. The Task from inc() is discarded, so any errors must be handled inside the action
        /// itself.
        /// </summary>
        private static void ShowAiMenu(Button anchor,
            string incLabel, Func<Task> inc, string fullLabel, Func<Task> full)
        {
            var menu = ThemedMenu(anchor);
            var mInc = new MenuItem { Header = MenuRow("✅", incLabel) };
            mInc.Click += (s, e) => inc();
            // The full option gets its own foreground colour so it stands out from the cheaper
            // incremental option.
            var mFull = new MenuItem
            {
                Header = MenuRow("♻", fullLabel),
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(180, 83, 9))
            };
            mFull.Click += (s, e) => ConfirmAndRun("确认全量操作", fullLabel, full);
            menu.Items.Add(mInc);
            menu.Items.Add(MenuSeparator());
            menu.Items.Add(mFull);
            // Setting IsOpen shows the menu immediately. Nothing else keeps a reference to it
            // after this.
            menu.IsOpen = true;
        }

        /// <summary>
        /// Runs the action only when the user presses OK. The returned Task is discarded, so the
        /// action has to catch its own exceptions, as RunSummarize and RunWikiCompile do.
        /// </summary>
        private static void ConfirmAndRun(string title, string desc, Func<Task> action)
        {
            if (MessageBox.Show($"⚠ {title}\n\n{desc}\n\n是否继续？", "确认操作",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK)
                _ = action();
        }

        /// <summary>
        /// Follows the same guard and reset sequence as RunSummarize. The difference is that it
        /// does not call ShowProcessingStatus or pass progress; it only reveals StopProcessingBtn,
        /// which HideProcessingStatus handles again in finally.
        /// </summary>
        private async Task RunWikiCompile(System.Windows.Controls.Button btn, bool force)
        {
            if (_processingCts != null) return;
            _processingCts = new System.Threading.CancellationTokenSource();
            var mode = force ? "全量" : "增量";
            btn.Content = "⏳ " + mode + "编译中...";
            StopProcessingBtn.Visibility = Visibility.Visible;
            try
            {
                // The token comes from the shared guard, so cancelling it ends this compile in the
                // OperationCanceledException branch, which restores the normal label.
                await WikiCompilerService.CompileAllAsync(force, _processingCts.Token);
                btn.Content = "✅ 编译完成";
            }
            catch (OperationCanceledException) { btn.Content = "📖 编译Wiki"; }
            catch (Exception) { btn.Content = "❌ 失败"; }
            finally
            {
                _processingCts?.Dispose();
                _processingCts = null;
                HideProcessingStatus();
                await Task.Delay(2000);
                btn.Content = "📖 编译Wiki";
                UpdateWikiStatusUI(WikiCompilerService.GetStatus());
            }
        }

        #endregion

        #region Help

        private async void Help_Click(object sender, RoutedEventArgs e)
        {
            await AcademicPaperAssistant.Services.HelpService.ShowHelpAsync("知识库", this);
        }

        #endregion

        #region Modal

        // 元数据来路记录（KnowledgeMetaProvenance）在这里只做展示：打开弹窗时查一次、
        // 点"联网补全"后刷新。

        /// <summary>
        /// 元数据行下面那句小字的文案：有值的字段写出记录下的来路（没记录就写"来路未记录"），
        /// 空着的字段列为未识别。
        /// </summary>
        private string MetaProvenanceText(KnowledgeItem item, bool saved = true)
        {
            // Sorts each metadata field into "seen" (with its recorded source) or "missing". For
            // example, if only DOI and year have values and only DOI has a provenance entry, the
            // result is "出处：<DOI label> <described source> ｜ <year label> 来路未记录 ｜ 未识别：" followed
            // by the other labels.
            var seen = new System.Collections.Generic.List<string>();
            var missing = new System.Collections.Generic.List<string>();
            // 新条目在保存前没有 Id，不去库里读来路。
            var provenance = new System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry>(System.StringComparer.Ordinal);
            // If the provenance read throws, the empty dictionary is kept, so every filled field
            // falls back to "来路未记录" instead of failing to open the modal.
            if (saved && _kb != null)
            {
                try { provenance = _kb.GetItemMetaProvenance(item.Id); }
                catch (Exception) { }
            }
            foreach (var field in KnowledgeMetaProvenance.Fields)
            {
                // A field counts as missing when its value is null, empty or only whitespace.
                if (string.IsNullOrWhiteSpace(KnowledgeBaseService.MetaValue(item, field)))
                {
                    missing.Add(KnowledgeMetaProvenance.Label(field));
                    continue;
                }
                var src = provenance.TryGetValue(field, out var entry)
                    ? KnowledgeMetaProvenance.Describe(entry)
                    : "来路未记录";
                seen.Add(KnowledgeMetaProvenance.Label(field) + " " + src);
            }
            // For an unsaved draft the loop's results are not used; a fixed hint is returned
            // instead.
            if (!saved)
                return "出处：保存后由正文自动识别；空着的字段可以点右侧按钮联网补全。";
            string head = seen.Count > 0 ? string.Join(" ｜ ", seen) : "五个元数据字段都还空着";
            // The "未识别" suffix is added only when at least one field has a value. When none do,
            // the head text already says every field is empty.
            return "出处：" + head + (missing.Count > 0 && seen.Count > 0
                ? " ｜ 未识别：" + string.Join("、", missing) : "");
        }

        /// <summary>两条打开弹窗的路都回落到这里（OpenModal / OpenCitation）。</summary>
        private void FillMetaProvenance(KnowledgeItem item, bool saved = true)
            => ModalMetaProvenance.Text = MetaProvenanceText(item, saved);

        /// <summary>
        /// 联网补全元数据：按标题和 DOI 检索，结果落库后刷新弹窗里的元数据字段和来路说明。
        /// 检索期间弹窗关闭或重开（_lookupGeneration 变了）就丢弃结果。
        /// </summary>
        private async void MetaLookup_Click(object sender, RoutedEventArgs e)
        {
            // _editingId is 0 after closing and -2 for an unsaved draft, so any value that is not
            // positive means there is no stored item to look up.
            if (_kb == null) return;
            if (_editingId <= 0)
            {
                ModalMetaProvenance.Text =
                    "出处：先保存这一条再联网补全——补全认的是库里的条目。";
                return;
            }
            // The id is captured before any await, because closing or reopening the modal changes
            // _editingId while the lookup is running.
            long editingId = _editingId;

            var item = _kb.GetItem(editingId);
            if (item == null)
            {
                ModalMetaProvenance.Text = "出处：条目已经不在了，请刷新列表。";
                return;
            }

            // Compared with _lookupGeneration after the await. OpenModal, CloseModal_Click and
            // SaveModal_Click each increment it, so a result that arrives for a modal that has
            // since been closed or reopened is dropped.
            int generation = _lookupGeneration;
            ModalLookupBtn.IsEnabled = false;
            ModalLookupBtn.Content = "⏳ 检索中…";
            ModalMetaProvenance.Text =
                "出处：正在 CNKI、万方、CrossRef、OpenAlex、arXiv 上找这一篇" +
                "（中文源要本机浏览器服务在跑）…";
            KnowledgeMetadataLookup.Plan plan;
            KnowledgeItem? snapshot;
            int filled;
            string summary;
            KnowledgeItem final;
            try
            {
                var provenance = _kb.GetItemMetaProvenance(editingId);
                // Sends the values the item currently has in the database, not the unsaved text
                // boxes, so the plan is worked out against stored data.
                var current = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal);
                foreach (var field in KnowledgeMetaProvenance.Fields)
                    current[field] = KnowledgeBaseService.MetaValue(item, field);
                plan = await KnowledgeMetadataLookup.FetchAndPlanAsync(
                    item.Title, item.Doi, provenance, current);
            }
            catch (Exception ex)
            {
                // An error is shown only if the same modal is still open; otherwise it would
                // overwrite the text of a different item.
                if (generation == _lookupGeneration)
                    ModalMetaProvenance.Text =
                        "出处：" + AiErrorPresenter.Friendly(ex.Message);
                return;
            }
            finally
            {
                // The button is restored even when the result is later discarded as stale, so a
                // reopened modal never stays stuck in the "searching" state.
                ModalLookupBtn.IsEnabled = true;
                ModalLookupBtn.Content = "🔎 联网补全元数据";
            }
            if (generation != _lookupGeneration) return;

            // Read again after the await to check whether the item was deleted during the search,
            // before anything is written.
            snapshot = _kb.GetItem(editingId);
            if (snapshot == null)
            {
                ModalMetaProvenance.Text = "出处：条目在检索期间被删除，结果没有落库。";
                return;
            }
            try
            {
                // Apply writes the plan to the database and returns how many fields it filled.
                // That count decides below whether the text boxes are refreshed.
                filled = KnowledgeMetadataLookup.Apply(_kb, editingId, plan);
            }
            catch (Exception ex)
            {
                ModalMetaProvenance.Text =
                    "出处：" + AiErrorPresenter.Friendly(ex.Message);
                return;
            }
            summary = KnowledgeMetadataLookup.Describe(plan, filled);

            // 只回填元数据字段，标题和作者保持用户正在编辑的内容。
            final = _kb.GetItem(editingId) ?? snapshot;
            if (filled > 0)
            {
                ModalDoi.Text = final.Doi;
                ModalJournal.Text = final.Journal;
                ModalVolumePages.Text = final.VolumePages;
                ModalArxivId.Text = final.ArxivId;
                ModalYear.Text = final.Year;
            }
            ModalMetaProvenance.Text = "补全：" + summary + "\n" + MetaProvenanceText(final);
        }

        /// <summary>
        /// Loads one item into the modal and resets state tied to the previous item. The generation
        /// increment makes any metadata lookup still running for the earlier item get ignored.
        /// </summary>
        private void OpenModal(long id)
        {
            var item = _kb?.GetItem(id);
            if (item == null) return;

            _editingId = id;
            _editingSourceId = item.PrimarySourceId;
            UpdateSourceLiteratureRow();
            // The page button shows only for positive ids.
            ModalItemPageBtn.Visibility = id > 0 ? Visibility.Visible : Visibility.Collapsed;
            _lookupGeneration++;
            ModalTitle.Text = item.Title;
            ModalAuthors.Text = item.Authors;
            ModalSource.Text = item.Source;
            ModalYear.Text = item.Year;
            ModalDoi.Text = item.Doi;
            ModalJournal.Text = item.Journal;
            ModalVolumePages.Text = item.VolumePages;
            ModalArxivId.Text = item.ArxivId;
            ModalContent.Text = item.Content;
            ModalAnchor.IsChecked = item.IsAnchored;
            ModalSubtitle.Text = string.IsNullOrWhiteSpace(item.FilePath) ? "Markdown 格式，实时预览" : "📁 " + item.FilePath;
            ModalFilePath.Text = string.IsNullOrWhiteSpace(item.FilePath) ? "" : item.FilePath;

            // Set Type
            ModalType.SelectedIndex = item.Type switch
            {
                KnowledgeType.Literature => 0,
                KnowledgeType.Document => 1,
                _ => 2
            };

            // Set Scope
            FillModalScope(item.ScopeId);

            // Set scope advice
            UpdateScopeAdvice(item.Content, item.FilePath, item.Doi, item.Journal,
                item.VolumePages, item.ArxivId, item.ScopeId);

            // Set Tags
            ModalTags.Text = string.Join(", ", DeserializeTags(item.Tags));

            // Populate and select CategoryPath
            ModalCategory.Items.Clear();
            // If _kb is null, an empty list is used, so the category box just stays empty.
            foreach (var path in _kb?.GetCategoryPaths(item.ScopeId) ?? new System.Collections.Generic.List<string>())
                ModalCategory.Items.Add(path);
            // Text is set after the items are filled. A null CategoryPath becomes an empty string.
            ModalCategory.Text = item.CategoryPath ?? "";

            FillMetaProvenance(item);
            // Hidden here so a plain open never shows a stale citation note. OpenCitation makes it
            // visible again after calling this method.
            ModalCitationNote.Visibility = Visibility.Collapsed;
            ModalOverlay.Visibility = Visibility.Visible;
            // Not awaited, so the preview setup runs on after the modal is already visible.
            InitModalPreviewAsync();
        }

        /// <summary>
        /// 笔记里的🔖徽章跳这儿：打开弹窗、滚到引用位置；条目不在就返回 false、不打开。
        /// <para>
        /// 页码优先用库里这段记下的；库里没有时，拿锚点自带的页码补上。
        /// </para>
        /// </summary>
        public bool OpenCitation(long itemId, long? chunkId, int? pageFromAnchor)
        {
            // The field is copied into a local first, so the null check and later calls use the
            // same service instance.
            var kb = _kb;
            if (kb?.GetItem(itemId) == null) return false;
            // The modal has to be filled first, because SelectCitedRange works on the text already
            // loaded into ModalContent.
            OpenModal(itemId);
            // The bool result is ignored. A null target alone decides whether the location is
            // described or a failure reason is shown.
            kb.TryGetCitationTarget(itemId, chunkId, out var target, out var reason);

            var notes = new System.Collections.Generic.List<string>();
            if (target != null)
            {
                // A page range shows both ends only when they differ. For example, start 3 and end
                // 5 gives "第 3–5 页", while start 3 and end 3 (or no end) gives "第 3 页". The
                // anchor's page is used only when the database chunk has no start page.
                if (target.PageStart != null)
                    notes.Add(target.PageEnd != null && target.PageEnd != target.PageStart
                        ? $"第 {target.PageStart}–{target.PageEnd} 页"
                        : $"第 {target.PageStart} 页");
                else if (pageFromAnchor != null)
                    notes.Add($"第 {pageFromAnchor} 页（锚点自带；库里这段没记页码）");

                // The text is selected only for a real chunk with a non-empty, non-negative
                // character span. A chunk without one gets a page-only note, and a missing chunk
                // id means the citation is for the whole item.
                if (target.ChunkId != null && target.CharStart >= 0 &&
                    target.CharEnd > target.CharStart)
                {
                    notes.Add($"正文第 {target.CharStart}–{target.CharEnd} 字");
                    SelectCitedRange(target.CharStart, target.CharEnd);
                }
                else if (target.ChunkId != null)
                    notes.Add("这段没有字符坐标，只能给页码");
                else
                    notes.Add("条目级引用，未定位到具体段落");
            }
            else notes.Add("定位失败：" + (string.IsNullOrWhiteSpace(reason) ? "子块已不存在" : reason));

            // Each note found above is joined with " · " after the bookmark prefix.
            ModalCitationNote.Text = "🔖 引用位置 " + string.Join(" · ", notes);
            ModalCitationNote.Visibility = Visibility.Visible;
            return true;
        }

        /// <summary>选中引用覆盖区间、滚到视口 30% 处，停在上下文里而不是顶到极限。</summary>
        private void SelectCitedRange(int charStart, int charEnd)
        {
            // A null Text is treated as empty, so any start offset fails the range check and
            // nothing is selected.
            string full = ModalContent.Text ?? "";
            if (charStart < 0 || charStart >= full.Length) return;
            // The end is clamped to the text length. For example, text of length 100 and a span of
            // 90–120 gives a length of 10.
            int len = Math.Min(charEnd, full.Length) - charStart;
            if (len <= 0) return;
            ModalContent.Select(charStart, len);
            ModalContent.CaretIndex = charStart;
            ModalContent.Focus();
            // Scrolling is deferred to Loaded priority so layout has run and
            // GetRectFromCharacterIndex returns real coordinates for the newly loaded text.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                try
                {
                    var rect = ModalContent.GetRectFromCharacterIndex(charStart);
                    if (rect.IsEmpty) return;
                    ModalContent.ScrollToVerticalOffset(Math.Max(0,
                        ModalContent.VerticalOffset + rect.Top - ModalContent.ActualHeight * 0.3));
                }
                catch (Exception) { }
            }));
        }

        /// <summary>
        /// Hides the source-literature row when the item has no positive source id or the source
        /// item can't be loaded. Otherwise it builds "title（year） · authors", leaving out empty
        /// parts.
        /// </summary>
        private void UpdateSourceLiteratureRow()
        {
            if (_editingSourceId <= 0)
            {
                ModalSourceLiteratureRow.Visibility = Visibility.Collapsed;
                return;
            }
            var src = _kb?.GetItem(_editingSourceId);
            if (src == null)
            {
                ModalSourceLiteratureRow.Visibility = Visibility.Collapsed;
                return;
            }
            ModalSourceLiteratureText.Text = "来源文献：" + src.Title
                + (string.IsNullOrWhiteSpace(src.Year) ? "" : "（" + src.Year + "）")
                + (string.IsNullOrWhiteSpace(src.Authors) ? "" : " · " + src.Authors);
            ModalSourceLiteratureRow.Visibility = Visibility.Visible;
        }

        private void OpenSourceLiterature_Click(object sender, RoutedEventArgs e)
        {
            if (_editingSourceId <= 0) return;
            // The pending focus id is set before navigating in both branches. If the library page
            // is already open, it is also focused directly.
            LiteratureLibraryPage.PendingFocusId = _editingSourceId;
            // 文献库页已打开就直接定位
            if (WindowManager.GetOpenedPage("LiteratureLibrary") is LiteratureLibraryPage libPage)
            {
                libPage.FocusItem(_editingSourceId);
                FeatureNavigationService.NavigateInShell("literature_library");
            }
            else FeatureNavigationService.NavigateInShell("literature_library");
        }

        /// <summary>
        /// Cancels and disposes the preview token and clears the preview flags, so a preview that
        /// is still loading does not act on a closed modal. It also increments the generation to
        /// discard any running lookup and drops the unsaved draft.
        /// </summary>
        private void CloseModal_Click(object sender, RoutedEventArgs e)
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = null;
            _modalPreviewReady = false;
            _modalPreviewInitializing = false;
            _lookupGeneration++;
            ModalOverlay.Visibility = Visibility.Collapsed;
            _editingId = 0;
            _pendingItem = null;
        }

        /// <summary>
        /// All control values are read on the UI thread before any await, because the Task.Run
        /// bodies below must not touch controls. Only the DOI, journal, volume/pages, arXiv and
        /// category values are trimmed.
        /// </summary>
        private async void SaveModal_Click(object sender, RoutedEventArgs e)
        {
            string title = string.IsNullOrWhiteSpace(ModalTitle.Text) ? "未命名" : ModalTitle.Text;
            string content = ModalContent.Text;
            string authors = ModalAuthors.Text;
            string source = ModalSource.Text;
            string year = ModalYear.Text;
            string doi = ModalDoi.Text.Trim();
            string journal = ModalJournal.Text.Trim();
            string volumePages = ModalVolumePages.Text.Trim();
            string arxivId = ModalArxivId.Text.Trim();
            bool anchored = ModalAnchor.IsChecked ?? false;
            KnowledgeType type = ModalType.SelectedIndex switch
            {
                0 => KnowledgeType.Literature,
                1 => KnowledgeType.Document,
                _ => KnowledgeType.Concept
            };
            string tags = SerializeTagsFromInput(ModalTags.Text);
            string categoryPath = ModalCategory.Text.Trim();

            try
            {
                // An id of -1 skips saving entirely and just closes the modal. An id of -2 with a
                // draft adds a new item. Any other id updates the stored item with that id.
                if (_editingId != -1)
                {
                    if (_editingId == -2 && _pendingItem != null)
                    {
                        // New item drafted before save
                        var pending = _pendingItem;
                        pending.Title = title;
                        pending.Content = content;
                        pending.Authors = authors;
                        pending.Source = source;
                        pending.Year = year;
                        pending.IsAnchored = anchored;
                        pending.Type = type;
                        pending.Doi = doi;
                        pending.Journal = journal;
                        pending.VolumePages = volumePages;
                        pending.ArxivId = arxivId;
                        pending.Tags = tags;
                        pending.CategoryPath = categoryPath;
                        pending.ScopeId = ModalScopeId;
                        // If _kb is null, the result is null and the folder copy is skipped. The
                        // draft is cleared below either way.
                        var newItem = await Task.Run(() => _kb?.AddItem(pending));

                        if (newItem != null)
                        {
                            await Task.Run(() => SaveItemToKbFolder(newItem));
                        }
                        _pendingItem = null;
                    }
                    else
                    {
                        // Captured so the background lambda uses the id as it was when Save was
                        // clicked.
                        var editingId = _editingId;
                        var item = await Task.Run(() => _kb?.GetItem(editingId));
                        // If the item has disappeared, nothing is written, but the modal still
                        // closes and the list refreshes.
                        if (item != null)
                        {
                            item.Title = title;
                            item.Content = content;
                            item.Authors = authors;
                            item.Source = source;
                            item.Year = year;
                            item.Doi = doi;
                            item.Journal = journal;
                            item.VolumePages = volumePages;
                            item.ArxivId = arxivId;
                            item.IsAnchored = anchored;
                            item.Type = type;
                            item.Tags = tags;
                            item.CategoryPath = categoryPath;
                            item.ScopeId = ModalScopeId;
                            // The database update finishes before the folder copy is written, and
                            // both run off the UI thread.
                            await Task.Run(() => _kb?.UpdateItem(item));

                            await Task.Run(() => SaveItemToKbFolder(item));
                        }
                    }
                }

                // Reached only when nothing threw. On failure the catch leaves the modal open with
                // the user's input intact.
                ModalOverlay.Visibility = Visibility.Collapsed;
                _editingId = 0;
                _lookupGeneration++;
                RefreshAll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + AiErrorPresenter.Friendly(ex.Message), "知识库",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion
    }
}
