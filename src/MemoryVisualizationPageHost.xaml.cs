/*
 * Hosts an HTML memory visualization in WebView2 and bridges it to MemoryService. The page posts
 * JSON messages carrying a "type" and an optional "data" field. OnWebMessageReceived reads them
 * and queues the matching handler on the UI thread with Dispatcher.InvokeAsync. Handlers call the
 * memory service and answer by calling global page functions such as onItems or showToast through
 * InvokeJS, with JSON-serialized arguments. Shared state is the service reference, the
 * active/archived list choice, and a pending content-conflict edit that update_item stores and
 * merge_content_conflict consumes, so those two messages must arrive in that order. Most failures
 * go to TryRecoverAndRetry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Compaction;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    public partial class MemoryVisualizationPage
    {
        /// <summary>
        /// Used by every handler; stays null until OnLoaded runs, so handlers called before then
        /// return early. TryRecoverAndRetry reassigns it from MemoryService.Instance after a
        /// failure.
        /// </summary>
        private MemoryService? _mem;
        /// <summary>
        /// WPF can raise Loaded more than once, for example when the page is re-added to the visual
        /// tree; this flag keeps WebView2 setup and handler subscription to a single run.
        /// </summary>
        private bool _isLoaded;
        /// <summary>
        /// Written by SendItems when the page sends list_all, and read by RefreshAllData, so a full
        /// refresh keeps showing whichever list the user last picked.
        /// </summary>
        private bool _showArchived;
        /// <summary>
        /// The item being edited and the active item whose content hash it collided with.
        /// HandleUpdateItem fills them on a constraint violation, and HandleMergeContentConflict
        /// reads them.
        /// </summary>
        private long _conflictEditId, _conflictOtherId;
        // 内容冲突时暂存的编辑，等用户确认合并后再写入。
        private string? _conflictEditContent;
        /// <summary>
        /// Importance from the same pending edit, reapplied once the merge succeeds.
        /// </summary>
        private int _conflictEditImportance;

        public MemoryVisualizationPage()
        {
            InitializeComponent();
            // Setup waits for Loaded because creating the WebView2 core is asynchronous and cannot
            // run in the constructor.
            Loaded += OnLoaded;
        }

        private void BackToHome_Click(object sender, RoutedEventArgs e) => WindowManager.GoBack(this);

        // ==================== 页面加载 ====================

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The flag is set before the first await, so a second Loaded raised during
            // initialization also returns here.
            if (_isLoaded) return;
            _isLoaded = true;

            try
            {
                _mem = MemoryService.Instance;

                // CoreWebView2 is null until EnsureCoreWebView2Async completes, so Navigate and
                // the event subscriptions must come after this await.
                var env = await App.GetOrCreateWebView2EnvironmentAsync();
                await vizWebView.EnsureCoreWebView2Async(env);

                var vizPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "memory-viz", "memory-viz.html");
                vizWebView.CoreWebView2.Navigate(new Uri(vizPath).AbsoluteUri);

                // Receives messages the page sends through window.chrome.webview.postMessage.
                vizWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;

                // 页面加载完成后推送数据
                vizWebView.CoreWebView2.NavigationCompleted += (s, args) =>
                {
                    // Pushes the full data set once the page's scripts have loaded. It runs after
                    // every completed navigation, and InvokeAsync queues it on the UI thread.
                    Dispatcher.InvokeAsync(() => RefreshAllData());
                };
            }
            catch (Exception ex)
            {
                // Any failure in WebView2 setup or navigation ends here, leaving the page without
                // the visualization.
                MessageBox.Show($"记忆可视化页面加载失败。\n\n{AiErrorPresenter.Friendly(ex.Message)}",
                    "加载失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ==================== JS → .NET 消息处理 ====================

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // The page must post its message as a string of JSON. An empty or null string is
                // dropped before parsing.
                var json = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(json)) return;

                // Each message needs a "type". A missing property, a value of the wrong JSON kind,
                // or invalid JSON throws, and the empty catch at the end swallows it, so a
                // malformed message is ignored without feedback.
                using var doc = JsonDocument.Parse(json);
                var type = doc.RootElement.GetProperty("type").GetString();

                // Values are copied out of the document into strings and longs before queuing. The
                // JsonDocument is disposed when this method returns, so the queued lambdas must
                // not capture JsonElements. Unknown types match no case and do nothing.
                switch (type)
                {
                    case "refresh":
                        Dispatcher.InvokeAsync(() => RefreshAllData());
                        break;
                    case "recall_trace":
                    {
                        // A null query becomes an empty string, which HandleRecallTrace ignores.
                        var traceQuery = doc.RootElement.GetProperty("data").GetString() ?? "";
                        Dispatcher.InvokeAsync(() => HandleRecallTrace(traceQuery));
                        break;
                    }
                    case "rollback_compaction":
                    {
                        // The compaction id must be a JSON number; a string would make GetInt64
                        // throw.
                        var compactionId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => HandleRollbackCompaction(compactionId));
                        break;
                    }
                    case "tag_backfill":
                        Dispatcher.InvokeAsync(HandleTagBackfill);
                        break;
                    case "archive_cleanup":
                        Dispatcher.InvokeAsync(HandleArchiveCleanup);
                        break;
                    case "move_scope":
                        // Expects data shaped as {id, scope, project?, sessionId?}. Absent
                        // optional fields become null and are passed through unchanged.
                        var msData = doc.RootElement.GetProperty("data");
                        var moveId = msData.GetProperty("id").GetInt64();
                        var moveScope = msData.GetProperty("scope").GetString() ?? "";
                        string? moveProject = msData.TryGetProperty("project", out var mProject) ? mProject.GetString() : null;
                        string? moveSession = msData.TryGetProperty("sessionId", out var mSession) ? mSession.GetString() : null;
                        Dispatcher.InvokeAsync(() => HandleMoveScope(moveId, moveScope, moveProject, moveSession));
                        break;
                    case "get_item":
                        var itemId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => SendItemDetail(itemId));
                        break;
                    case "get_history":
                        var historyId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => SendItemHistory(historyId));
                        break;
                    case "update_item":
                        var uData = doc.RootElement.GetProperty("data");
                        var uId = uData.GetProperty("id").GetInt64();
                        // content is required; only importance has a default.
                        var uContent = uData.GetProperty("content").GetString()!;
                        // If the page leaves importance out, the edit is saved with importance 5.
                        var uImportance = uData.TryGetProperty("importance", out var impEl) ? impEl.GetInt32() : 5;
                        Dispatcher.InvokeAsync(() => HandleUpdateItem(uId, uContent, uImportance));
                        break;
                    case "merge_content_conflict":
                        // Carries no payload; it acts on the edit stored by the last update_item
                        // that hit a content-hash conflict.
                        Dispatcher.InvokeAsync(() => HandleMergeContentConflict());
                        break;
                    case "delete_item":
                        var delId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => HandleDeleteItem(delId));
                        break;
                    case "archive_item":
                        var archId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => HandleArchiveItem(archId));
                        break;
                    case "search":
                        var query = doc.RootElement.GetProperty("data").GetString()!;
                        Dispatcher.InvokeAsync(() => HandleSearch(query));
                        break;
                    case "list_all":
                        // Only the exact string "archived" selects the archived list. An absent
                        // data field, or any other string, lists active items.
                        var archived = doc.RootElement.TryGetProperty("data", out var listData)
                                       && listData.GetString() == "archived";
                        Dispatcher.InvokeAsync(() => SendItems(archived));
                        break;
                    case "restore_item":
                        var restoreId = doc.RootElement.GetProperty("data").GetInt64();
                        Dispatcher.InvokeAsync(() => HandleRestoreItem(restoreId));
                        break;
                    case "consolidate":
                        Dispatcher.InvokeAsync(() => RunConsolidation());
                        break;
                    case "list_reviews":
                        Dispatcher.InvokeAsync(() => SendReviews());
                        break;
                    case "resolve_review":
                        var rData = doc.RootElement.GetProperty("data");
                        var reviewId = rData.GetProperty("id").GetInt64();
                        var reviewAction = rData.GetProperty("action").GetString() ?? "";
                        // winnerId defaults to 0 when absent, and is passed to ResolveReview
                        // as-is.
                        var winnerId = rData.TryGetProperty("winnerId", out var winnerEl) ? winnerEl.GetInt64() : 0L;
                        Dispatcher.InvokeAsync(() => HandleResolveReview(reviewId, reviewAction, winnerId));
                        break;
                    case "list_consolidation_candidates":
                        Dispatcher.InvokeAsync(() => SendConsolidationCandidates());
                        break;
                    case "resolve_consolidation_candidate":
                        var csData = doc.RootElement.GetProperty("data");
                        var candId = csData.GetProperty("id").GetInt64();
                        var candAction = csData.GetProperty("action").GetString() ?? "";
                        Dispatcher.InvokeAsync(() => HandleResolveConsolidationCandidate(candId, candAction));
                        break;
                    case "list_promotion_candidates":
                        Dispatcher.InvokeAsync(() => SendPromotionCandidates());
                        break;
                    case "resolve_promotion_candidate":
                        var pmData = doc.RootElement.GetProperty("data");
                        var promId = pmData.GetProperty("id").GetInt64();
                        var promAction = pmData.GetProperty("action").GetString() ?? "";
                        Dispatcher.InvokeAsync(() => HandleResolvePromotion(promId, promAction));
                        break;
                    case "capacity_report":
                        Dispatcher.InvokeAsync(() => SendCapacityReport());
                        break;
                }
            }
            catch
            {
            }
        }

        // ==================== WebView2 通信辅助 ====================

        private void InvokeJS(string script)
        {
            try
            {
                // The null check covers calls made before WebView2 is initialized.
                // ExecuteScriptAsync is not awaited, so script errors and return values are not
                // observed. Callers build arguments with JsonSerializer.Serialize, whose output is
                // a valid JavaScript literal, so quotes and newlines in strings reach the page
                // intact.
                if (vizWebView?.CoreWebView2 != null)
                    vizWebView.CoreWebView2.ExecuteScriptAsync(script);
            }
            catch
            {
            }
        }

        // ==================== 数据操作 ====================

        private void RefreshAllData()
        {
            // Called from NavigationCompleted as well as from handlers, so it tolerates an
            // uninitialized service.
            if (_mem is null) return;

            try
            {
                // Gathers 180 days of activity, a 30-day layer breakdown and up to 300 items;
                // SendItems uses a limit of 200 instead.
                var overview = _mem.GetOverview();
                var stats = _mem.GetStats(null);
                var dailyActivity = _mem.GetDailyActivity(180);
                var dailyBreakdown = _mem.GetDailyLayerBreakdown(30);
                // _showArchived decides whether the item list shows archived or active entries,
                // matching the user's last list_all choice.
                var items = _showArchived ? _mem.ListArchived(null, null, 300) : _mem.ListAll(300);

                // All reads finish before any push, so a failing query sends nothing from this
                // batch. The following Send* calls catch their own failures, and SendCompactions
                // swallows its failure.
                InvokeJS($"onOverview({JsonSerializer.Serialize(overview)})");
                InvokeJS($"onStats({JsonSerializer.Serialize(stats)})");
                SendSystemStatus();
                InvokeJS($"onDailyActivity({JsonSerializer.Serialize(dailyActivity)})");
                InvokeJS($"onLayerBreakdown({JsonSerializer.Serialize(dailyBreakdown)})");
                InvokeJS($"onItems({JsonSerializer.Serialize(items)})");
                SendReviews();
                SendConsolidationCandidates();
                SendPromotionCandidates();
                SendCapacityReport();
                SendCompactions();
            }
            catch (Exception ex)
            {
                // After the recovery attempt, only the overview is re-sent. The other panels stay
                // stale until the next refresh.
                TryRecoverAndRetry(ex);
                // 恢复后重试一次
                try
                {
                    // _mem has just been reassigned by TryRecoverAndRetry, so this read goes to
                    // the recovered instance.
                    if (_mem != null)
                        InvokeJS($"onOverview({JsonSerializer.Serialize(_mem.GetOverview())})");
                }
                catch
                {
                }
            }
        }

        private void RunConsolidation()
        {
            if (_mem is null) return;
            try
            {
                // 另一条路正在运行时不巩固，避免和正在进行的写入交错。
                if (AgentActivity.BlockReason(TimeSpan.Zero) is { } reason)
                {
                    InvokeJS($"showToast({JsonSerializer.Serialize($"巩固暂未执行：{reason}。等本轮结束后再点。")})");
                    return;
                }
                // Run returns the number of merged items. Conflicts are counted from a review
                // listing capped at 200, so a larger backlog is reported as 200.
                var merged = _mem.Consolidator.Run();
                var conflicts = _mem.ListReviews(200).Count;
                // 必须按当前模式给出状态文案，不能把关闭和试运行显示成 0，
                // 否则用户会把“什么都没动”误判为“没有重复”。
                var mode = MemoryConsolidationSettings.Mode;
                // For example, in auto mode with 3 merged and 2 conflicts, the toast reads
                // "自动整理完成：3 条重复记忆已归档，2 对待复核冲突". In dry-run mode, the count comes from
                // LastDryRunCount instead of the merged result.
                string suffix = mode == ConsolidationMode.Off
                    ? "自动整理已关闭（AP_MEMORY_CONSOLIDATE=off），本轮什么都没做"
                    : mode == ConsolidationMode.DryRun
                        ? $"自动整理 dry-run 完成：{_mem.Consolidator.LastDryRunCount} 对建议合并，活动集未改动"
                        : $"自动整理完成：{merged} 条重复记忆已归档";
                if (conflicts > 0) suffix += $"，{conflicts} 对待复核冲突";
                InvokeJS($"showToast({JsonSerializer.Serialize(suffix)})");
                // Refreshes after every mode, including Off, so counts and candidates on the page
                // match the store.
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void SendItemDetail(long id)
        {
            if (_mem is null) return;
            // There is no try block here, so a failure is not routed to TryRecoverAndRetry. An id
            // that matches nothing sends no reply.
            var item = _mem.GetById(id);
            if (item is not null) InvokeJS($"onItemDetail({JsonSerializer.Serialize(item)})");
        }

        private void SendCompactions()
        {
            try
            {
                // Sends at most 10 ledger entries, with no filter on the first argument. The
                // ledger is static and does not depend on _mem.
                InvokeJS($"onCompactions({JsonSerializer.Serialize(CompactionLedger.List(null, 10))})");
            }
            catch
            {
                // 压缩记录读不到时不影响主流程。
            }
        }

        /// <summary>审阅队列。同 key 异内容的记忆在这里等用户下判断。</summary>
        private void SendReviews()
        {
            if (_mem is null) return;
            try
            {
                // Sends at most 20 pending reviews, fewer than the 200 that RunConsolidation
                // counts.
                InvokeJS($"onReviews({JsonSerializer.Serialize(_mem.ListReviews(20))})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void HandleResolveReview(long reviewId, string action, long winnerId)
        {
            if (_mem is null) return;
            try
            {
                // A false result triggers no refresh, so a stale review stays visible until the
                // next refresh.
                var done = _mem.ResolveReview(reviewId, action, winnerId);
                InvokeJS($"showToast({JsonSerializer.Serialize(done ? "冲突已处理" : "处理失败或该冲突已失效")})");
                if (done) RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        // ==================== 巩固候选 ====================
        private void SendConsolidationCandidates()
        {
            if (_mem is null) return;
            try
            {
                // Sends at most 50 candidates, together with the consolidation settings
                // description.
                var items = _mem.ListConsolidationCandidates(50);
                // 状态文案随每次刷新一并送出，dry-run 的说明就不会只出现在按钮的 toast 里一闪而过。
                var status = MemoryConsolidationSettings.Describe();
                InvokeJS($"onConsolidationCandidates({JsonSerializer.Serialize(items)}, {JsonSerializer.Serialize(status)})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        // ==================== 数据维护 ====================

        /// <summary>为缺标签的记忆补齐标签。两步：先预览、再确认。预览不写任何东西。</summary>
        private void HandleTagBackfill()
        {
            if (_mem is null) return;
            try
            {
                var plan = _mem.PreviewTagBackfill();
                // When nothing is missing, no dialog is shown and nothing is written.
                if (plan.Missing == 0)
                {
                    InvokeJS($"onMaintenanceResult({JsonSerializer.Serialize("标签已完整，没有需要回填的条目")})");
                    return;
                }
                // Shows up to 6 sample keys joined with "、", or nothing when the plan has no
                // samples.
                var sample = plan.SampleKeys.Count == 0
                    ? ""
                    : "\n\n样例：" + string.Join("、", plan.SampleKeys.Take(6));
                // The dialog is modal on the UI thread, and any answer other than Yes leaves the
                // store unchanged.
                if (MessageBox.Show(
                        $"活动记忆 {plan.Total} 条，其中 {plan.Missing} 条没有标签。\n" +
                        $"将根据 key + 内容自动推断并补齐，已有标签不动，推断不出的保持空。\n{sample}\n\n继续？",
                        "标签回填", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                // The count written is whatever ApplyTagBackfill reports, which can differ from
                // the previewed Missing count.
                var done = _mem.ApplyTagBackfill();
                InvokeJS($"onMaintenanceResult({JsonSerializer.Serialize($"已为 {done} 条记忆补齐标签")})");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>清理过期归档。先把将要删掉的条目写成 JSON 备份，再真正 DELETE。</summary>
        private void HandleArchiveCleanup()
        {
            if (_mem is null) return;
            // One retention window drives the preview, the export cutoff and the purge, so all
            // three use the same 180-day bound.
            const int keepDays = 180;
            try
            {
                var plan = _mem.PreviewArchivedPurge(keepDays);
                // An empty plan ends here, before the dialog and before any export file is
                // created.
                if (plan.Count == 0)
                {
                    InvokeJS($"onMaintenanceResult({JsonSerializer.Serialize($"{keepDays} 天前没有可清理的退场记忆")})");
                    return;
                }
                if (MessageBox.Show(
                        $"将永久删除 {plan.Count} 条已退场、且最后更新时间早于 {keepDays} 天的记忆。\n\n" +
                        $"删除前会先导出一份 JSON 备份，删除后不会再出现在「已退场」里。\n\n继续？",
                        "退场清理", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;

                // Export and file write both happen before PurgeArchived. If the export or the
                // write throws, the catch is reached before anything is deleted. The cutoff is in
                // UTC, while the file name uses local time.
                var cutoffUtc = DateTime.UtcNow.AddDays(-keepDays);
                var bundle = _mem.BuildExport(new MemoryExportFilter
                {
                    ArchivedOnly = true,
                    DateTo = cutoffUtc,
                    Limit = 20000
                });
                var dir = DataDirConfig.GetPath("exports");
                // Creating a directory that already exists does nothing.
                Directory.CreateDirectory(dir);
                // The time-stamped name, to the second, keeps earlier backups from being
                // overwritten except within the same second.
                var path = Path.Combine(dir, $"archived-{DateTime.Now:yyyyMMdd-HHmmss}.json");
                File.WriteAllText(path, JsonSerializer.Serialize(bundle,
                    new JsonSerializerOptions { WriteIndented = true }));

                var purged = _mem.PurgeArchived(keepDays);
                // The exported count and the purged count come from separate calls and are
                // reported side by side.
                InvokeJS($"onMaintenanceResult({JsonSerializer.Serialize($"已导出 {bundle.Count} 条到 {path}，永久删除 {purged} 条退场记忆")})");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        // ==================== 可编辑作用域 ====================

        /// <summary>修改作用域。这里只负责结果提示。</summary>
        private void HandleMoveScope(long id, string scope, string? project, string? sessionId)
        {
            if (_mem is null) return;
            try
            {
                // MoveScope returns a message string that is shown as-is.
                var result = _mem.MoveScope(id, scope, project, sessionId);
                InvokeJS($"onMaintenanceResult({JsonSerializer.Serialize(result)})");
                // The page is refreshed only when the message starts with the ✅ marker; any other
                // message leaves the page as it was.
                if (result.StartsWith("✅", StringComparison.Ordinal)) RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        // ==================== 系统状态 ====================

        /// <summary>当前生效的巩固模式、溯源开关与抽样率等设置。</summary>
        private void SendSystemStatus()
        {
            // Any mode other than Off or DryRun is reported as "auto".
            var consolidation = MemoryConsolidationSettings.Mode switch
            {
                ConsolidationMode.Off => "off",
                ConsolidationMode.DryRun => "dry",
                _ => "auto"
            };
            // An anonymous object is serialized with its PascalCase property names unchanged, so
            // the page must read keys such as ConsolidateMode and TraceRate.
            var status = new
            {
                ConsolidateMode = consolidation,
                TraceEnabled = MemoryRecallTraceSettings.Enabled,
                TraceRate = MemoryRecallTraceSettings.Rate,
                McpReadOnly = MemoryPrivacySettings.IsMcpReadOnly,
                PromotionHits = MemoryPromotionStore.Threshold,
                SpillThreshold = ToolResultSpill.Threshold
            };
            // Reads only static settings, so it runs even when _mem is null and has no try block
            // of its own.
            InvokeJS($"onSystemStatus({JsonSerializer.Serialize(status)})");
        }

        /// <summary>容量报告。</summary>
        private void SendCapacityReport()
        {
            if (_mem is null) return;
            try
            {
                // The capacity report covers a 90-day window.
                InvokeJS($"onCapacityReport({JsonSerializer.Serialize(_mem.GetCapacityReport(90))})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>晋升候选及其统计，等用户点晋升。</summary>
        private void SendPromotionCandidates()
        {
            if (_mem is null) return;
            try
            {
                // Sends up to 20 candidates together with the promotion stats in one call.
                var items = _mem.ListPromotionCandidates(20);
                var stats = _mem.GetPromotionStats();
                InvokeJS($"onPromotionCandidates({JsonSerializer.Serialize(items)}, {JsonSerializer.Serialize(stats)})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>用户点「晋升」或「不用了」。</summary>
        private void HandleResolvePromotion(long candidateId, string action)
        {
            if (_mem is null) return;
            try
            {
                // The comparison ignores case, so "Adopt" and "adopt" both promote; any other
                // action, including an empty string, waives.
                var adopt = string.Equals(action, "adopt", StringComparison.OrdinalIgnoreCase);
                var landed = adopt ? _mem.AdoptPromotion(candidateId) : _mem.WaivePromotion(candidateId);
                var msg = landed
                    ? (adopt ? "已晋升该条记忆" : "已保持会话级")
                    : "处理失败：建议已失效，或目标作用域已有同文记忆";
                InvokeJS($"showToast({JsonSerializer.Serialize(msg)})");
                if (landed) RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>用户点「合并 / 忽略」。处理成功后刷新。</summary>
        private void HandleResolveConsolidationCandidate(long candidateId, string action)
        {
            if (_mem is null) return;
            try
            {
                // Same rule as for promotions: only "adopt", in any case, merges; everything else
                // waives the suggestion.
                var adopt = string.Equals(action, "adopt", StringComparison.OrdinalIgnoreCase);
                var landed = adopt ? _mem.AdoptConsolidationCandidate(candidateId) : _mem.WaiveConsolidationCandidate(candidateId);
                var msg = landed
                    ? (adopt ? "已合并该对记忆" : "已忽略这条建议")
                    : "处理失败：建议已失效或两条已不同步";
                InvokeJS($"showToast({JsonSerializer.Serialize(msg)})");
                if (landed) RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        // ==================== 压缩回滚 + 召回溯源 ====================

        /// <summary>回滚一次压缩事件，下一轮从完整会话历史重建上下文。</summary>
        private void HandleRollbackCompaction(long id)
        {
            // Does not use _mem; the ledger works on its own, so this runs even when the service
            // is null.
            try
            {
                var ok = CompactionLedger.Rollback(id);
                InvokeJS($"showToast({JsonSerializer.Serialize(ok ? "已回滚：下一轮会从完整会话历史重建上下文" : "回滚失败：该记录已回滚或不存在")})");
                // On success only the compactions list is re-sent, not the full data set.
                if (ok) SendCompactions();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>跑一次带溯源的检索，把溯源结果送回页面。query 为空时直接返回。</summary>
        private void HandleRecallTrace(string query)
        {
            // A blank or whitespace-only query returns without a reply to the page.
            if (_mem is null || string.IsNullOrWhiteSpace(query)) return;
            try
            {
                // The first element of the returned tuple is discarded; only the trace is sent.
                // The query is trimmed and results are capped at 20.
                var (_, recallTrace) = _mem.RecallTraced("", query.Trim(), 20, null, null, null, null, null, null, false, true);
                InvokeJS($"onRecallTrace({JsonSerializer.Serialize(recallTrace)})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>生命周期轨迹：同一条记忆经历过的增/改/归档/恢复/合并，按时间剥开。</summary>
        private void SendItemHistory(long itemId)
        {
            if (_mem is null) return;
            try
            {
                var events = _mem.GetHistory(itemId, 200);
                // The item id is sent as the first argument so the page can match the history to
                // the item it asked about. At most 200 events are sent.
                InvokeJS($"onItemHistory({itemId}, {JsonSerializer.Serialize(events)})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void SendItems(bool archived)
        {
            if (_mem is null) return;
            // Recorded before listing, so a later RefreshAllData keeps this choice. Failures here
            // are not caught.
            _showArchived = archived;
            var entries = archived ? _mem.ListArchived(null, null, 200) : _mem.ListAll(200);
            InvokeJS($"onItems({JsonSerializer.Serialize(entries)})");
        }

        private void HandleUpdateItem(long id, string content, int importance)
        {
            if (_mem is null) return;
            try
            {
                // On success the edit is saved at once and the pending-conflict fields are left
                // untouched.
                _mem.UpdateById(id, content, importance);
                InvokeJS("showToast('记忆已更新')");
                RefreshAllData();
                return;
            }
            // 改内容可能撞上已有条目的 content_hash 约束；找到那条后送 JS 弹窗让用户选。
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteExtendedErrorCode is 1555 or 2067)
            {
                // The hash is recomputed from the new content, and the lookup excludes the edited
                // item's own id, so it finds the other active holder of the same content.
                var newHash = MemoryHash.ContentHash(content);
                var other = _mem.FindActiveByContentHash(newHash, id);
                // No active holder means the clash is with an inactive row, which cannot be
                // merged, so the user is asked to change the content.
                if (other is null)
                {
                    // 冲突方不是活动条目，无法合并。
                    InvokeJS("showToast('已存在内容相同的记忆，无法保存。请修改内容后重试')");
                    return;
                }
                // 记下编辑中的 content/importance，等用户确认合并后再写入。
                _conflictEditId = id;
                _conflictEditContent = content;
                _conflictEditImportance = importance;
                _conflictOtherId = other.Id;
                // Only the other item's Key goes to the page, which shows it in the conflict
                // dialog.
                InvokeJS($"onContentConflict({JsonSerializer.Serialize(other.Key)})");
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void HandleMergeContentConflict()
        {
            // _conflictEditContent 是 string? 而 UpdateById 期望 string——必须守住再传。
            if (_mem is null || _conflictEditContent is null) return;
            try
            {
                // MergePair runs first to resolve the hash clash. If it fails, the stored edit is
                // dropped without being saved, and the user must edit again.
                if (!_mem.MergePair(_conflictEditId, _conflictOtherId, "edit-conflict"))
                {
                    // 类型/作用域不同、或另一条已退场时合并不了，告诉用户改 key。
                    // 不在这里静默 fallback 成 UpdateById——那会再撞一次 content_hash。
                    InvokeJS("showToast('无法合并：两条的类型/作用域不同，或其中一条已退场。请修改 key 后另存')");
                    return;
                }
                // 合并只处理 hash 冲突；用户编辑中的其他字段变更在此补上。
                _mem.UpdateById(_conflictEditId, _conflictEditContent, _conflictEditImportance);
                InvokeJS("showToast('已合并重复条目并保存修改')");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
            finally
            {
                // Cleared whether the merge succeeds, fails or throws, so each stored conflict is
                // consumed at most once.
                _conflictEditContent = null;
                _conflictOtherId = 0;
            }
        }

        private void HandleDeleteItem(long id)
        {
            if (_mem is null) return;
            try
            {
                _mem.DeleteById(id);
                InvokeJS("showToast('记忆已删除')");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void HandleArchiveItem(long id)
        {
            if (_mem is null) return;
            try
            {
                // The two string arguments are passed to ArchiveById unchanged.
                _mem.ArchiveById(id, "user", "manual");
                InvokeJS("showToast('记忆已归档')");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        private void HandleRestoreItem(long id)
        {
            if (_mem is null) return;
            try
            {
                var result = _mem.RestoreById(id);
                // When nothing was restored, the service's own message is shown and no refresh
                // happens.
                if (!result.Restored)
                {
                    InvokeJS($"showToast({JsonSerializer.Serialize(result.Message)})");
                    return;
                }
                // A DisplacedId of 0 means no other item had to give way. Any other value means
                // the item that had replaced this one was moved out and can be found among
                // archived items.
                var note = result.DisplacedId == 0
                    ? "记忆已恢复，重新参与检索"
                    : "记忆已恢复，取代它的那条已让位（可在「已退场」里找回）";
                InvokeJS($"showToast({JsonSerializer.Serialize(note)})");
                RefreshAllData();
            }
            catch (Exception ex)
            {
                TryRecoverAndRetry(ex);
            }
        }

        /// <summary>
        /// Repairs rather than repeats: the failed operation is not run again here, and the success
        /// toast asks the user to retry. It always works on the agent_memory.db path under the data
        /// directory.
        /// </summary>
        private void TryRecoverAndRetry(Exception ex)
        {
            var dbPath = DataDirConfig.GetPath("agent_memory.db");

            if (MemoryService.TryRecover(dbPath))
            {
                // Both branches re-read MemoryService.Instance, so handlers pick up whatever
                // instance exists after the recovery attempt.
                _mem = MemoryService.Instance;
                InvokeJS("showToast('数据库已修复，请重试操作')");
            }
            else
            {
                _mem = MemoryService.Instance;
                // On failure, the toast shows the original exception text passed through
                // AiErrorPresenter.Friendly.
                InvokeJS($"showToast({JsonSerializer.Serialize("操作失败: " + AiErrorPresenter.Friendly(ex.Message))})");
            }
        }

        private void HandleSearch(string query)
        {
            if (_mem is null) return;

            // Returns up to 30 results. There is no try block, so a search failure does not reach
            // TryRecoverAndRetry, and an empty query is passed through as-is.
            var results = _mem.SearchAll(query, 30);
            InvokeJS($"onSearchResults({JsonSerializer.Serialize(results)})");
        }
    }
}
