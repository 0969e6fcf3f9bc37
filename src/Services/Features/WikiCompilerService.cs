/*
 * Compiles knowledge-base items into Markdown wiki pages in the wiki directory, registers each
 * page in the knowledge base, and commits the directory with git when git can be run.
 * CompileAllAsync takes an interlocked flag and a 30-minute debounce that is saved to disk. It
 * adopts stray .md files into the page table and compares each item's fingerprint with a JSON
 * compile log to find changed categories. It then asks the AI provider for one page per category,
 * split into part pages when the prompt is too large, and for a rotating window of concept pages.
 * Finally it rewrites _index.md and rebuilds the origin=wiki relation edges from the pages'
 * [[links]]; EnsureItemPageAsync assembles per-item pages without the model. Status is one shared
 * static object that is pushed to CompileStatusChanged subscribers and saved to .status.json when
 * a run completes or errors, and every page write moves a hand-edited file into .trash before
 * overwriting it.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 知识编译器：将原始知识条目通过 LLM 编译为结构化 Wiki 页面
/// 
/// 工作流程：
/// 1. 收集所有知识条目
/// 2. 按分类/主题分组
/// 3. 对每组条目构建 Prompt，发给 LLM 编译为 Wiki 页面
/// 4. 编译出的页面存入数据库和文件系统
/// 5. 自动链接：页面间建双向链接，反哺图谱关联
/// </summary>
public static class WikiCompilerService
{
    /// <summary>
    /// Wiki 编译产物的唯一落盘目录（见 <see cref="WikiPaths"/>）。
    /// 数据库里登记的只是 slug（如 <c>_index</c>），
    /// 落盘时一律经 <see cref="WikiPaths.PathFor"/> 解析成此目录下的绝对路径。
    /// </summary>
    private static string WikiDir => WikiPaths.Dir;

    /// <summary>编译状态缓存（内存）</summary>
    private static WikiCompileStatus _currentStatus = new();

    /// <summary>编译日志路径</summary>
    private static string CompileLogPath => Path.Combine(WikiDir, ".compile_log.json");

    /// <summary>状态持久化路径</summary>
    private static string StatusLogPath => Path.Combine(WikiDir, ".status.json");

    /// <summary>上次编译触发时间（防抖）</summary>
    private static DateTime _lastCompileStart = DateTime.MinValue;

    /// <summary>两次自动编译之间的最短间隔（分钟）</summary>
    private const double MinCompileIntervalMinutes = 30d;

    /// <summary>单次编译 Prompt 的 token 估算上限，超出则分批</summary>
    private const int MaxPromptTokensEstimate = 60000;

    /// <summary>分批编译时每批的 token 目标</summary>
    private const int BatchTokenTarget = 30000;

    /// <summary>编译状态变化通知</summary>
    public static event Action<WikiCompileStatus>? CompileStatusChanged;

    /// <summary>判断当前是否在 30 分钟内触发过编译（防抖），可选项：忽略（手动触发）</summary>
    public static bool IsInDebounceWindow(bool force = false)
    {
        // Reads the start time back from .status.json only while the in-memory value is still
        // MinValue, so the cooldown survives an application restart.
        RestoreLastCompileStart();
        // force skips the check, and an unset start time (no run yet, or an unreadable status
        // file) counts as outside the window. Example: last start 10:00 and now 10:20 gives 20 <
        // 30, so true; at 10:31 it gives false.
        if (!force && _lastCompileStart != DateTime.MinValue)
            return (DateTime.Now - _lastCompileStart).TotalMinutes < MinCompileIntervalMinutes;
        return false;
    }

    /// <summary>获取当前编译状态，若空则从磁盘加载</summary>
    public static WikiCompileStatus GetStatus()
    {
        // Loads from disk only while the in-memory phase is Idle, so the live status of a running
        // compile is never replaced by the saved copy. Each call made while Idle reads the file
        // again.
        if (_currentStatus.Phase == WikiCompilePhase.Idle && File.Exists(StatusLogPath))
        {
            try
            {
                var json = File.ReadAllText(StatusLogPath);
                // The saved copy holds counts, last time and last error but no phase or message,
                // so those two keep the defaults of a new WikiCompileStatus.
                var persisted = JsonSerializer.Deserialize<StatusPersist>(json);
                if (persisted != null)
                {
                    _currentStatus = new WikiCompileStatus
                    {
                        CompletedPages = persisted.CompletedPages,
                        TotalPages = persisted.TotalPages,
                        LastCompileTime = persisted.LastCompileTime,
                        LastError = persisted.LastError
                    };
                }
            }
            catch { }
        }
        // _lastCompileStart 可能是启动时的 Idle，或者是旧的，根据磁盘文件更新
        RestoreLastCompileStart();
        // Callers get the shared instance itself, which later ReportStatus and ReportHeartbeat
        // calls keep changing.
        return _currentStatus;
    }

    /// <summary>获取待编译条目的 ID 列表（新增或内容已变更）</summary>
    public static List<long> GetPendingItemIds()
    {
        // Collects IDs whose current fingerprint differs from the compile log, plus IDs that
        // appear only in the log. If anything throws, the IDs gathered so far are returned.
        var pending = new List<long>();
        try
        {
            var allItems = KnowledgeBaseService.Instance.GetItems();
            var log = LoadCompileLog();
            var existingIds = new HashSet<long>(allItems.Select(i => i.Id));

            foreach (var item in allItems)
            {
                // The fingerprint covers only title, content hash, category path and type, so an
                // edit to authors, summary or tags alone does not make an item pending.
                var currentHash = ComputeItemHash(item);
                // An item absent from the log (never compiled, or the log was lost) is pending
                // just like one whose hash changed.
                if (!log.TryGetValue(item.Id, out var loggedHash) || loggedHash != currentHash)
                    pending.Add(item.Id);
            }

            // 检查日志中存在但条目已删除的项
            foreach (var loggedId in log.Keys)
                if (!existingIds.Contains(loggedId))
                    pending.Add(loggedId); // 需要重建以删除旧页面
        }
        catch (Exception)
        {
            // ignore
        }

        return pending;
    }

    /// <summary>获取 Wiki 统计概览</summary>
    public static (int TotalPages, int PendingPages, int CategoryCount, DateTime? LastCompileTime)
        GetOverview()
    {
        // The page count comes from .md files on disk, not from the page table, so it is still
        // returned when the lookups below fail.
        var pageCount = GetPageCount();
        int pending = 0, catCount = 0;
        DateTime? lastTime = null;
        try
        {
            var allItems = KnowledgeBaseService.Instance.GetItems();
            // Pending IDs can include deleted items, so they count toward pending, but the
            // category count below is taken only from items that still exist.
            var changedIds = new HashSet<long>(GetPendingItemIds());
            pending = changedIds.Count;
            // Blank category paths fall into the 未分类 bucket, the same key the compiler uses for
            // its category pages.
            catCount = allItems.Where(i => changedIds.Contains(i.Id))
                .Select(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath)
                .Distinct().Count();
            var status = GetStatus();
            lastTime = status.LastCompileTime;
        }
        catch (Exception)
        {
            // ignore
        }

        // On an exception, pending, category count and last time keep whatever values they had
        // reached, starting from 0, 0 and null.
        return (pageCount, pending, catCount, lastTime);
    }

    /// <summary>外部心跳报告（只刷新状态消息）</summary>
    public static void ReportHeartbeat(string message)
    {
        // Only the message changes; phase and counts stay as the last ReportStatus left them, and
        // subscribers receive the same mutable instance.
        _currentStatus.Message = message;
        CompileStatusChanged?.Invoke(_currentStatus);
    }

    /// <summary>
    /// Every call overwrites all four fields, so omitting the message or counts clears what was
    /// shown before.
    /// </summary>
    private static void ReportStatus(WikiCompilePhase phase, string? message = null, int completed = 0, int total = 0)
    {
        _currentStatus.Phase = phase;
        _currentStatus.Message = message;
        _currentStatus.CompletedPages = completed;
        _currentStatus.TotalPages = total;

        // Only the terminal phases are saved to disk. Both stamp LastCompileTime, so that time
        // marks the last finished attempt, successful or not.
        if (phase == WikiCompilePhase.Complete)
        {
            _currentStatus.LastCompileTime = DateTime.Now;
            _currentStatus.LastError = null;
            SaveStatus();
        }
        else if (phase == WikiCompilePhase.Error)
        {
            // The error message becomes LastError and stays there until the next Complete clears
            // it.
            _currentStatus.LastError = message;
            _currentStatus.LastCompileTime = DateTime.Now;
            SaveStatus();
        }

        // The event is raised for every phase, including the intermediate progress updates.
        CompileStatusChanged?.Invoke(_currentStatus);
    }

    /// <summary>
    /// Does nothing once a start time is known in memory. Missing, unreadable or unparsable status
    /// files leave the start at MinValue.
    /// </summary>
    private static void RestoreLastCompileStart()
    {
        if (_lastCompileStart != DateTime.MinValue) return;
        try
        {
            if (File.Exists(StatusLogPath))
            {
                var json = File.ReadAllText(StatusLogPath);
                var p = JsonSerializer.Deserialize<StatusPersist>(json);
                if (p != null) _lastCompileStart = p.LastCompileStart;
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves the current status fields together with the debounce start time.
    /// </summary>
    private static void SaveStatus()
    {
        try
        {
            // The directory is created here because CompileAllCoreAsync calls SaveStatus before it
            // creates the wiki directory itself.
            Directory.CreateDirectory(WikiDir);
            var persist = new StatusPersist
            {
                CompletedPages = _currentStatus.CompletedPages,
                TotalPages = _currentStatus.TotalPages,
                LastCompileTime = _currentStatus.LastCompileTime,
                LastError = _currentStatus.LastError,
                LastCompileStart = _lastCompileStart
            };
            var json = JsonSerializer.Serialize(persist);
            File.WriteAllText(StatusLogPath, json);
        }
        catch { }
    }

    // ───────── 编译入口 ─────────

    private static int _compileRunning; // 0=否，1=是，用 Interlocked 原子操作
    /// <summary>
    /// Volatile.Read makes a flag set by another thread visible here.
    /// </summary>
    public static bool IsCompileRunning => Volatile.Read(ref _compileRunning) == 1;

    /// <summary>
    /// A call made while another compile holds the flag returns at once, without running and
    /// without changing status.
    /// </summary>
    public static async Task CompileAllAsync(bool force = false, CancellationToken ct = default, bool ignoreDebounce = false)
    {
        // Interlocked 原子锁：防止多线程/主线程与后台线程并发触发
        if (Interlocked.CompareExchange(ref _compileRunning, 1, 0) != 0) return;
        // The finally block releases the flag whether the core method finishes, throws or is
        // cancelled.
        try { await CompileAllCoreAsync(force, ct, ignoreDebounce); }
        finally { Interlocked.Exchange(ref _compileRunning, 0); }
    }

    /// <summary>
    /// Runs the whole pipeline in order: debounce, adoption, change detection, category pages,
    /// concept window, index and link sync, commit, final status.
    /// </summary>
    private static async Task CompileAllCoreAsync(bool force, CancellationToken ct, bool ignoreDebounce)
    {
        // 1. 防抖：force 或 ignoreDebounce 强制覆盖 30 分钟冷却
        RestoreLastCompileStart();
        if (!ignoreDebounce && !force)
        {
            // With a MinValue start the difference is huge, so a first run is never debounced.
            if ((DateTime.Now - _lastCompileStart).TotalMinutes < MinCompileIntervalMinutes) return;
        }
        // The start is recorded and saved before any work, so a run that later fails or is
        // cancelled still opens a new 30-minute window.
        _lastCompileStart = DateTime.Now;
        SaveStatus();

        try
        {
            Directory.CreateDirectory(WikiDir);
            // Git setup runs before any page is written, so the first commit of this run can
            // include the new files.
            InitGitRepo();                 // git init & .gitignore（幂等）
            // Adoption runs before change detection so that pages already on disk have rows that
            // the write guards and the deleted-item lookup below can see.
            AdoptExistingPages();          // 把旧 .md 纳入数据库管理
            var kb = KnowledgeBaseService.Instance;
            var items = kb.GetItems();
            // An empty knowledge base ends the run as Idle, without touching the index, the log or
            // git.
            if (items.Count == 0) { ReportStatus(WikiCompilePhase.Idle); return; }

            // 2. 变更检测：当前内容 hash 与编译日志对比，找出需要重编的条目 ID
            var log = LoadCompileLog();
            // ToDictionary requires unique item IDs; a duplicate would throw into the outer catch
            // and be reported as Error.
            var currentHashes = items.ToDictionary(i => i.Id, i => ComputeItemHash(i));
            var changedIds = new HashSet<long>();
            foreach (var (id, hash) in currentHashes)
                if (!log.TryGetValue(id, out var old) || old != hash) changedIds.Add(id);
            // IDs that exist only in the log are deleted items, and they count as changes so that
            // pages citing them get rebuilt.
            foreach (var lostId in log.Keys.Except(currentHashes.Keys)) changedIds.Add(lostId);

            // 全量编译时强制重编所有分类
            var affectedCategories = force
                ? new HashSet<string>(items.Select(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath))
                : new HashSet<string>(); // 延后计算

            if (!force)
            {
                // Nothing changed. The index is still refreshed, the links are resynced and a
                // commit is made, and then the run is reported complete with the disk page count
                // as both done and total.
                if (changedIds.Count == 0)
                {
                    // 无变更但需确保索引存在
                    ReportStatus(WikiCompilePhase.GeneratingIndex, "无变更，刷新索引...");
                    await GenerateIndexPageAsync(items, ct);
                    // With no changes the log already matches currentHashes key for key, so this
                    // rewrites the same content.
                    SaveCompileLog(currentHashes);
                    await SyncWikiLinksToRelations(items, ct);
                    CommitWiki("无变更，刷新索引");
                    var gp = GetPageCount();
                    ReportStatus(WikiCompilePhase.Complete, "无变更，已刷新索引", gp, gp);
                    return;
                }

                // In incremental mode only categories holding at least one changed, still-existing
                // item are recompiled; force takes every live category instead.
                var changedItems = items.Where(i => changedIds.Contains(i.Id)).ToList();
                affectedCategories = new HashSet<string>(
                    changedItems.Select(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath));
                // 已删除条目所在的分类页也要重编，去掉页面里的旧条目
                var lostIds = new HashSet<long>(log.Keys.Except(currentHashes.Keys));
                // Blank paths again map to 未分类, so page titles built under that name match this
                // set.
                var liveCategories = new HashSet<string>(
                    items.Select(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath));
                // A category page whose recorded sources include a deleted item is recompiled only
                // if its title is still a live category. A category emptied by deletions keeps its
                // old page. Part pages carry a _partN suffix in their title, so only the aggregate
                // or single page can match here.
                foreach (var p in kb.GetWikiPages().Where(p => p.Kind == "category" && p.SourceItemIds.Any(lostIds.Contains)))
                    if (liveCategories.Contains(p.Title)) affectedCategories.Add(p.Title);
                // Progress totals are counted in categories, not pages.
                ReportStatus(WikiCompilePhase.Starting, $"增量编译 {affectedCategories.Count} 个分类", 0, affectedCategories.Count);
            }
            else
                ReportStatus(WikiCompilePhase.Starting, $"全量编译 {affectedCategories.Count} 个分类", 0, affectedCategories.Count);

            // One provider instance serves every model call in this run.
            var provider = AiProviderFactory.Default;
            var compiled = 0;
            var failedCategories = 0;
            string? lastFailure = null;
            // All relations are loaded once and filtered per category inside
            // CompileCategoryPageAsync.
            var allRelations = kb.GetAllRelations();

            // 3. 逐分类编译（变了的条目要和整类条目一起看——单条编译会丢掉同类上下文）
            foreach (var category in affectedCategories)
            {
                // Cancellation is checked between categories; work already written stays on disk.
                if (ct.IsCancellationRequested) break;
                try
                {
                    // Items are grouped by the same category key used to build affectedCategories.
                    var catItems = items.Where(i =>
                        (string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath) == category).ToList();
                    // This skips a category with no live items, so no empty page is requested.
                    if (catItems.Count == 0) continue;

                    // Completed is the number of successes so far, so failed categories never
                    // advance the progress count.
                    ReportStatus(WikiCompilePhase.CompilingCategories, $"编译分类: {category}", compiled, affectedCategories.Count);

                    // Success means the single-call page got content, or, in batched mode, every
                    // batch produced a part page.
                    if (await CompileCategoryPageAsync(provider, category, catItems, allRelations, ct))
                        compiled++;
                    else
                    {
                        // The failure message is overwritten by each later failure, so only the
                        // last one reaches the final Error status.
                        failedCategories++;
                        lastFailure = $"分类「{category}」没有生成页面（模型未返回或分批全部失败）";
                    }

                    ReportStatus(WikiCompilePhase.CompilingCategories, null, compiled, affectedCategories.Count);
                    // The one-second pause uses ct, so a cancel during it throws
                    // OperationCanceledException and the loop ends through the catch below.
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Any other exception, including the 120-second timeout from SendWikiAsync,
                    // marks this category as failed and the loop moves on.
                    failedCategories++;
                    lastFailure = $"分类「{category}」编译异常：{ex.Message}";
                    // 用户取消不算失败，单域异常记下继续
                }
            }

            // 有失败的分类：保留编译日志，让它在下一轮编译还能被重新选中
            if (failedCategories == 0 && !ct.IsCancellationRequested)
                SaveCompileLog(currentHashes);

            // 4. 概念页面：轮转窗口（用库里真实的高频知识概念，不靠页在不在/数量）
            int conceptPages = 0;
            // Same singleton as kb; the concept stage only uses it through this name.
            var kb2 = KnowledgeBaseService.Instance;
            // 关联数：一次取出，不进循环
            var relCount = kb2.GetRelationCounts(items.Select(i => i.Id));

            // 候选先排序成池子，再按游标轮转取一段
            var ranked = RankConceptCandidates(items, relCount);
            // The rotation cursor is kept in the knowledge base, so each run continues where the
            // last successful one stopped.
            var cursor = kb2.ReadWikiConceptCursor();
            // At most 10 concepts per run, taken from the ranked pool starting at the cursor.
            var conceptWindow = TakeConceptPage(ranked, cursor, 10);
            ReportStatus(WikiCompilePhase.CompilingConcepts,
                ranked.Count == 0 ? "没有够格的概念条目" : $"生成概念页面: {conceptWindow.Count} 个（候选 {ranked.Count}，本轮起点 {cursor}）",
                0, conceptWindow.Count);
            // Concept failures other than cancellation are ignored and do not count as category
            // failures.
            foreach (var concept in conceptWindow)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    await CompileConceptPageAsync(provider, concept, items, kb2, ct);
                    // The count drives both progress reporting and whether the cursor moves.
                    conceptPages++;
                    ReportStatus(WikiCompilePhase.CompilingConcepts, null, conceptPages, conceptWindow.Count);
                    await Task.Delay(TimeSpan.FromSeconds(1), ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { /* 单个概念失败继续 */ }
            }
            // The cursor advances by the full window length modulo the pool size. Example: 25
            // candidates, cursor 20, window 10 gives (20 + 10) % 25 = 5 for the next run.
            if (conceptPages > 0 && ranked.Count > 0 && !ct.IsCancellationRequested)
                kb2.WriteWikiConceptCursor((cursor + conceptWindow.Count) % ranked.Count);

            // g74: 概念编译也堵空编译日志
            if (conceptPages > 0 && failedCategories == 0 && !ct.IsCancellationRequested) SaveCompileLog(currentHashes);

            // 5. 生成/更新索引页并编译日志（反哺图谱，无论增量或全量）
            if (!ct.IsCancellationRequested && (compiled > 0 || conceptPages > 0 || failedCategories > 0))
            {
                // The index and link steps run whenever anything was attempted, including a run
                // where every category failed.
                ReportStatus(WikiCompilePhase.GeneratingIndex, "生成索引...");
                await GenerateIndexPageAsync(items, ct);
                // The log is saved only when no category failed, so the items of a failed category
                // still look changed next run and get picked again.
                if (failedCategories == 0) SaveCompileLog(currentHashes);
                ReportStatus(WikiCompilePhase.GeneratingIndex, "同步 Wiki 链接...");
                await SyncWikiLinksToRelations(items, ct);
                // The commit message records compiled categories, changed-item count and failures.
                CommitWiki($"编译 {compiled} 个分类页面，{changedIds.Count} 条变更" + (failedCategories > 0 ? $"，{failedCategories} 个分类失败" : ""));
            }

            // The final status reports the disk page count as both completed and total.
            var page = GetPageCount();
            // 分类一个都没编出来、概念也没出来且确有分类失败 → 这轮是失败，不能报"完成"让人以为编好了
            if (compiled == 0 && conceptPages == 0 && failedCategories > 0)
            {
                // A run with no page produced and at least one failure is saved as Error rather
                // than Complete, with the last recorded failure as the message.
                ReportStatus(WikiCompilePhase.Error,
                    lastFailure ?? "编译失败：模型没有返回可写入的页面", page, page);
                return;
            }
            var doneMsg = $"编译完成: {compiled} 个分类 + {conceptPages} 个概念";
            if (failedCategories > 0) doneMsg += $"（{failedCategories} 个分类失败，已保留待重试）";
            // Complete also clears LastError and saves the status.
            ReportStatus(WikiCompilePhase.Complete, doneMsg, page, page);
        }
        catch (OperationCanceledException)
        {
            // Cancellation that escapes the loops, for example during index generation, resets to
            // Idle, which is not saved to disk.
            ReportStatus(WikiCompilePhase.Idle);
        }
        catch (Exception ex)
        {
            // Any other uncaught exception is saved as Error with its message.
            ReportStatus(WikiCompilePhase.Error, ex.Message);
        }
    }

    // ───────── 公开：知识条目级 Wiki 页面（L3c 溯源层）─────────

    /// <summary>
    /// 给一条知识条目要它自己的 Wiki 页（slug 为 <c>条目_{itemId}</c>）。
    ///
    /// 与按分类批量合成的页面不同，这里只装配这条条目<b>自己</b>的摘要／元数据／分块概览／关联，
    /// 正文和 <c>[kb:N]</c> 锚点都原样保留，不经任何合成文字。
    ///
    /// 幂等／指纹：条目本身（标题、摘要、元数据、当前分块、关联图）没动且页面登记在、文件在 → 不落盘；
    /// 变了 → 重新装配 .md（不调 LLM）。页面 slug 带 <c>条目_</c> 前缀，不会与分类页互相覆盖。
    /// </summary>
    public static async Task<EnsureItemPageResult> EnsureItemPageAsync(long itemId, CancellationToken ct = default)
    {
        // Builds or reuses the page for one item without calling the model.
        var kb = KnowledgeBaseService.Instance;
        var item = kb.GetItem(itemId);
        // A missing item yields no page, Compiled false, and a reason.
        if (item == null) return new EnsureItemPageResult(null, false, $"条目 #{itemId} 不存在");

        // The directory must exist before the file check and the write below.
        Directory.CreateDirectory(WikiDir);
        // The fingerprint covers item fields, chunk outline and relation edges, so a change to any
        // of them triggers reassembly.
        var sourceHash = ItemPageSourceHash(item, kb);

        var existing = kb.GetItemWikiPage(itemId);
        // The existing page is reused only when the fingerprint matches the stored source hash and
        // the file is still on disk; otherwise the page is rebuilt.
        var existingPath = existing == null ? null : WikiPaths.PathFor(existing.Slug);
        // 指纹没变、页面登记仍在、文件也在 → 直接命中，不动任何东西
        if (existing != null && sourceHash == existing.SourceHash && existingPath != null && File.Exists(existingPath))
            return new EnsureItemPageResult(existing, false, null);

        // The body embeds the fingerprint, so the file text itself changes whenever the
        // fingerprint does.
        var body = BuildItemPageBody(item, sourceHash);

        // 范围：挂在这条条目自己的范围上
        var scopeKeys = ScopeKeysOf(new[] { item });
        // The page is registered under the slug 条目_{id} before writing, so the row exists even if
        // the write guard then refuses to overwrite.
        var page = kb.RegisterWikiPage("item", item.Title, item.Id,
            new[] { item.Id }, scopeKeys,
            WikiPaths.SlugFor($"条目_{item.Id}"));

        // 后台自动装配不得覆盖人工编辑（见 WriteWikiFileAsync 的存档守卫）
        if (!await WriteWikiFileAsync(WikiPaths.PathFor(page.Slug), body, page.ContentHash, ct))
            return new EnsureItemPageResult(page, false, "条目页存在手工修改且备份失败，本次未覆盖");

        // The stored hash is taken from the exact text written, which lets WriteWikiFileAsync
        // recognise the file as unedited next time.
        var contentHash = KnowledgeBaseService.Sha256Short(body);
        kb.MarkWikiPageCompiled(page.Id, contentHash, sourceHash, new[] { item.Id }, scopeKeys);
        // The page is read back to pick up the updated hashes; if that lookup returns null, the
        // locally held row is returned.
        page = kb.GetWikiPage(page.Id) ?? page;

        // Commits the whole wiki directory, not just this page.
        CommitWiki($"条目页 #{item.Id} {TruncateForLog(item.Title)}");

        // Compiled is true only on this path, where a file was actually written.
        return new EnsureItemPageResult(page, true, null);
    }

    /// <summary>
    /// Example: a 50-character title becomes its first 40 characters plus an ellipsis; null or
    /// empty gives an empty string.
    /// </summary>
    private static string TruncateForLog(string s)
        => string.IsNullOrEmpty(s) ? "" : (s.Length > 40 ? s.Substring(0, 40) + "…" : s);

    /// <summary>
    /// 条目页正文：全是确定性字段装配，不调 LLM。
    /// 摘要／正文里的标记和 <c>[kb:N]</c> 锚点一律原样保留，不做任何改写。
    /// </summary>
    private static string BuildItemPageBody(KnowledgeItem item, string sourceHash)
    {
        // Every section is built from stored fields and lookups; summary and excerpts are copied
        // unchanged.
        var kb = KnowledgeBaseService.Instance;
        var sb = new StringBuilder();

        sb.AppendLine($"# {item.Title}");
        sb.AppendLine();
        // AdoptExistingPages finds the item ID by matching the wording 由条目 #N 自动装配 in this header,
        // so changing it stops adoption from recovering the item.
        sb.AppendLine($"> 条目页 · 由条目 #{item.Id} 自动装配，正文未经改写 · 条目指纹 `{sourceHash}`");
        sb.AppendLine();

        sb.AppendLine("## 元数据");
        // Type and category are always listed; the other metadata lines appear only when the field
        // is non-blank.
        sb.AppendLine($"- 类型: {item.Type} | 分类: {(string.IsNullOrWhiteSpace(item.CategoryPath) ? "未分类" : item.CategoryPath)}");
        if (!string.IsNullOrWhiteSpace(item.Authors)) sb.AppendLine($"- 作者: {item.Authors}");
        if (!string.IsNullOrWhiteSpace(item.Year)) sb.AppendLine($"- 年份: {item.Year}");
        if (!string.IsNullOrWhiteSpace(item.Source)) sb.AppendLine($"- 来源: {item.Source}");
        if (!string.IsNullOrWhiteSpace(item.Doi)) sb.AppendLine($"- DOI: {item.Doi}");
        if (!string.IsNullOrWhiteSpace(item.Journal)) sb.AppendLine($"- 期刊: {item.Journal}");
        if (!string.IsNullOrWhiteSpace(item.VolumePages)) sb.AppendLine($"- 卷期页: {item.VolumePages}");
        if (!string.IsNullOrWhiteSpace(item.ArxivId)) sb.AppendLine($"- arXiv: {item.ArxivId}");
        if (!string.IsNullOrWhiteSpace(item.Tags)) sb.AppendLine($"- 标签: {item.Tags}");
        if (!string.IsNullOrWhiteSpace(item.FilePath)) sb.AppendLine($"- 源文件: `{item.FilePath}`");
        // Anchored items are also the ones RankConceptCandidates always accepts.
        sb.AppendLine($"- 锚定原文: {(item.IsAnchored ? "是" : "否")}");
        // Times are formatted to the minute in local form.
        sb.AppendLine($"- 入库: {item.CreatedAt:yyyy-MM-dd HH:mm} · 更新: {item.UpdatedAt:yyyy-MM-dd HH:mm}");
        sb.AppendLine();

        sb.AppendLine("## 摘要");
        // The summary is trimmed but otherwise unchanged, so any [kb:N] anchors in it survive.
        sb.AppendLine(string.IsNullOrWhiteSpace(item.Summary) ? "（尚无摘要）" : item.Summary.Trim());
        sb.AppendLine();

        // 分块概览：字符区间是正文里的字符偏移，对应引用锚点里的子块与页码
        var outline = kb.GetChunkOutline(item.Id);
        // The header shows the number of parent chunks even when it is zero.
        sb.AppendLine($"## 分块概览（{outline.Count} 个父块）");
        if (outline.Count == 0)
            sb.AppendLine("（这条还没有分块，概览无从给出）");
        else
        {
            sb.AppendLine("| 块 | 页 | 正文字符区间 | 起句 |");
            sb.AppendLine("|---|---|---|---|");
            foreach (var c in outline)
            {
                // One page number when the end is missing or not after the start, a range
                // otherwise, and a dash with no start. Example: 3 and 5 give 3–5; 3 and 3 give 3.
                var pageText = c.PageStart is { } p ? (c.PageEnd is { } pe && pe > p ? $"{p}–{pe}" : $"{p}") : "—";
                // A negative character start means no offset is known, shown as a dash.
                var range = c.CharStart >= 0 ? $"{c.CharStart}–{c.CharEnd}" : "—";
                // Line breaks become spaces and pipes are escaped so an excerpt stays inside one
                // Markdown table cell.
                var starter = c.Excerpt.Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();
                sb.AppendLine($"| {c.Index} | {pageText} | {range} | {starter}… |");
            }
            sb.AppendLine();
            // The total chunk length is formatted with thousands separators.
            sb.AppendLine($"共 {outline.Sum(c => c.Length):N0} 字已进入检索索引；引用时用 `[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]`。");
        }
        sb.AppendLine();

        // 关联
        var edges = kb.GetRelationEdges(item.Id);
        sb.AppendLine($"## 关联条目（{edges.Count}）");
        if (edges.Count == 0)
            sb.AppendLine("（一条关联边都没有）");
        else
        {
            // At most 50 edges are listed; ItemPageSourceHash hashes the same first 50, so the two
            // limits must stay equal.
            foreach (var e in edges.Take(50))
            {
                var otherLabel = KnowledgeRelationTypes.OriginLabel(e.Origin);
                // P0 shows the confidence as a whole percentage, e.g. 0.856 as about 86 %, with
                // symbol placement set by the current culture.
                var conf = e.Confidence.HasValue ? $"，置信度 {e.Confidence.Value:P0}" : "";
                // Each edge is shown from this item's side: the other end's title and anchor, the
                // relation label and its origin.
                sb.AppendLine($"- **{e.OtherTitle(item.Id)}** `{CitationAnchor.Format(e.OtherId(item.Id))}` — {KnowledgeRelationTypes.Label(e.RelationType)}（{otherLabel}{conf}）");
            }
            // Edges beyond 50 are only counted here.
            if (edges.Count > 50) sb.AppendLine($"- *…另有 {edges.Count - 50} 条，用 get_related_items 查看*");
        }
        sb.AppendLine();

        sb.AppendLine("---");
        // The assembly time makes each rebuilt body unique, but rebuilding only happens after a
        // fingerprint change.
        sb.AppendLine($"*装配时间: {DateTime.Now:yyyy-MM-dd HH:mm}*");
        // 范围标签必须和登记到页面主表的那一份一致
        sb.AppendLine(ScopeMarkerLine(new[] { item }));
        // 来源条目锚点
        sb.AppendLine(SourceMarkerLine(new[] { item.Id }));
        // The footer's scope and source lines are what TryReadScopeKeys and CitationAnchor
        // scanning read back during adoption.
        return sb.ToString();
    }

    // ───────── 领域核心 ─────────

    private static int GetPageCount()
    {
        // Counts every .md page on disk, including item, concept and part pages, but not
        // dot-prefixed files or _index; any error gives 0.
        try
        {
            if (!Directory.Exists(WikiDir)) return 0;
            return Directory.GetFiles(WikiDir, "*.md").Select(Path.GetFileNameWithoutExtension)
                .Count(name => !string.IsNullOrEmpty(name) &&
                               !name.StartsWith(".", StringComparison.Ordinal) &&
                               !string.Equals(name, "_index", StringComparison.OrdinalIgnoreCase));
        }
        catch { return 0; }
    }

    /// <summary>
    /// 概念编译候选的排序：锚定原文的条目，或关联数不少于 3 的条目入选；
    /// 按关联数降序、更新时间降序、ID 升序排列。
    /// </summary>
    internal static List<KnowledgeItem> RankConceptCandidates(
        List<KnowledgeItem> items, Dictionary<long, int> relationCounts)
    {
        // Keeps anchored items and items with at least 3 relations. Example: A with 5 relations, B
        // with 5 updated later, anchored C with 1, and D with 2 give B, A, C, and D is dropped.
        return items.Where(i => i.IsAnchored || relationCounts.GetValueOrDefault(i.Id, 0) >= 3)
            .DistinctBy(i => i.Id)
            .OrderByDescending(i => relationCounts.GetValueOrDefault(i.Id, 0))
            .ThenByDescending(i => i.UpdatedAt)
            .ThenBy(i => i.Id)
            .ToList();
    }

    /// <summary>从排序后的候选里按 cursor 起切一段（轮转：前几名不再永久霸占窗口）。</summary>
    internal static List<KnowledgeItem> TakeConceptPage(List<KnowledgeItem> ranked, int cursor, int pageSize)
    {
        // An empty pool or non-positive page size yields an empty window.
        if (ranked.Count == 0 || pageSize <= 0) return new List<KnowledgeItem>();
        // Normalises any cursor, even a negative one, into the pool range. Example: 7 candidates
        // and cursor -3 give ((-3 % 7) + 7) % 7 = 4.
        var start = ((cursor % ranked.Count) + ranked.Count) % ranked.Count;
        var page = new List<KnowledgeItem>();
        // The window wraps and never exceeds the pool. Example: 7 candidates, start 4 and size 10
        // give indexes 4, 5, 6, 0, 1, 2, 3, with no repeats.
        for (var k = 0; k < Math.Min(pageSize, ranked.Count); k++)
            page.Add(ranked[(start + k) % ranked.Count]);
        return page;
    }

    /// <summary>
    /// 数据库被重建／换机器时，wiki 目录里的老 .md 还在但登记表是空的，编译引擎会把它们当「没有页面」重写一遍。
    ///
    /// 这里把「磁盘有、登记表没有」的页面补登记下来（按 slug 唯一），让后续编译走指纹变化判定；
    /// 登记了但 .md 已不在的登记行则删除，让下一轮按变更重写。返回本次采纳的页面数。
    /// </summary>
    public static int AdoptExistingPages()
    {
        // First deletes page rows whose file is gone, then registers every unregistered .md file.
        // Errors are swallowed, and the count of files adopted is returned.
        var kb = KnowledgeBaseService.Instance;
        var adopted = 0;
        var dropped = 0;
        try
        {
            // With no wiki directory the file list is empty, so every existing page row is deleted
            // below.
            var files = Directory.Exists(WikiDir) ? Directory.GetFiles(WikiDir, "*.md") : Array.Empty<string>();
            var filenames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                var stem = Path.GetFileNameWithoutExtension(f);
                // Dot-prefixed stems such as hidden files are never treated as pages.
                if (!string.IsNullOrEmpty(stem) && !stem.StartsWith(".")) filenames.Add(stem);
            }
            // 孤儿登记行：登记了但 .md 已没有——清行让下一轮按 changed 重写
            var existingPages = kb.GetWikiPages();
            // Rows are keyed by slug without regard to case, matching the file-name set.
            var pagesBySlug = existingPages.ToDictionary(p => p.Slug, p => p, StringComparer.OrdinalIgnoreCase);
            // This loop reads the original row list, so a deleted row is not registered again from
            // the same list.
            foreach (var row in existingPages)
            {
                if (filenames.Contains(row.Slug)) continue;
                kb.DeleteWikiPage(row.Id);
                dropped++;
            }

            // Title to item ID, used to bind concept pages; titles held by more than one item are
            // marked ambiguous and bind to nothing.
            var existing = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            var ambiguousTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var titleById = new Dictionary<long, string>();
            foreach (var item in kb.GetItems())
            {
                // Items without a title cannot be matched by a page name.
                if (string.IsNullOrWhiteSpace(item.Title)) continue;
                titleById[item.Id] = item.Title;
                if (existing.ContainsKey(item.Title)) ambiguousTitles.Add(item.Title);
                else existing[item.Title] = item.Id;
            }

            foreach (var file in files)
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                if (string.IsNullOrEmpty(stem) || stem.StartsWith(".")) continue;
                // Files that already have a row are left alone; only unregistered files are
                // adopted.
                if (pagesBySlug.ContainsKey(stem)) continue; // 库里已有登记行，指纹每轮验证即可

                try
                {
                    // Reads the content so the source anchors and the scope marker can be
                    // recovered from it.
                    var content = File.ReadAllText(file, Encoding.UTF8);
                    // Source items are the positive item IDs of the [kb:N] anchors in the text,
                    // deduplicated and ascending.
                    var sourceIds = CitationAnchor.ScanDistinct(content).Select(x => x.ItemId).Where(id => id > 0).Distinct().OrderBy(id => id).ToList();
                    // 范围：带 scope 标记的页面按标记归回去；没有标记的不登记范围
                    var scopeKeys = TryReadScopeKeys(content, out var markedKeys)
                        ? markedKeys.OrderBy(k => k, StringComparer.Ordinal).ToList()
                        : new List<string>();

                    string kind, title;
                    long itemId = 0;
                    List<long> pageSourceIds;

                    // The kind is decided in order: the _index stem, the 条目_ prefix, the 概念_
                    // prefix, the direct-writing marker text, and finally category.
                    if (string.Equals(stem, "_index", StringComparison.OrdinalIgnoreCase))
                    {
                        kind = "index";
                        title = "知识库 Wiki 索引";
                        // The index page links to everything, so it records no sources.
                        sourceIds = new List<long>();
                    }
                    else if (stem.StartsWith("条目_", StringComparison.Ordinal))
                    {
                        kind = "item";
                        // The item ID comes from the header BuildItemPageBody writes; without it
                        // itemId stays 0.
                        var m = System.Text.RegularExpressions.Regex.Match(content, @"由条目 #(\d+) 自动装配");
                        if (m.Success) long.TryParse(m.Groups[1].Value, out itemId);
                        // The current item title is preferred; otherwise the title is whatever
                        // follows the prefix in the stem.
                        title = itemId > 0 && titleById.TryGetValue(itemId, out var itemTitle)
                            ? itemTitle
                            : stem.Substring("条目_".Length);
                    }
                    else if (stem.StartsWith("概念_", StringComparison.Ordinal))
                    {
                        kind = "concept";
                        title = stem.Substring("概念_".Length);
                        // A concept page is bound to an item only when its title belongs to
                        // exactly one item.
                        if (existing.TryGetValue(title, out var cid) && !ambiguousTitles.Contains(title)) itemId = cid;
                    }
                    else if (content.Contains("LLM 直接撰写", StringComparison.Ordinal))
                    {
                        // Pages holding the direct-writing marker become notes titled by their
                        // stem.
                        kind = "note";
                        title = stem;
                    }
                    else
                    {
                        // Everything else is treated as a category page titled by its stem.
                        kind = "category";
                        title = stem;
                    }

                    pageSourceIds = sourceIds;
                    // The file stem is passed as the slug, so the row matches the file name
                    // exactly.
                    var page = kb.RegisterWikiPage(kind, title, itemId, pageSourceIds, scopeKeys, stem);
                    // The current file hash is stored as the compiled hash, so a later compile
                    // overwrites this file without archiving it. The source hash is left empty.
                    kb.MarkWikiPageCompiled(page.Id, KnowledgeBaseService.Sha256Short(content), "", pageSourceIds, scopeKeys);
                    // Recording the new row keeps later files with the same slug, in another case,
                    // from being adopted twice.
                    pagesBySlug[page.Slug] = page;
                    adopted++;
                }
                catch (Exception) { /* 单个页面采纳失败继续 */ }
            }
        }
        catch (Exception) { /* 采纳是尽力而为，编译照常继续 */ }

        // The directory is marked adopted even if the work above failed partway, so
        // EnsurePagesAdopted will not retry it.
        _adoptedDir = WikiDir;
        return adopted;
    }

    private static string? _adoptedDir;

    /// <summary>
    /// AdoptExistingPages 的轻量入口：同一 wiki 目录只采纳一次，
    /// 目录变了（如数据桶切换）才会重新采纳。
    /// </summary>
    public static void EnsurePagesAdopted()
    {
        // Checks before and after taking the lock so concurrent callers adopt at most once per
        // directory. CompileAllCoreAsync calls AdoptExistingPages directly and skips this check.
        var dir = WikiDir;
        if (string.Equals(_adoptedDir, dir, StringComparison.OrdinalIgnoreCase)) return;
        lock (AdoptLock)
        {
            if (string.Equals(_adoptedDir, dir, StringComparison.OrdinalIgnoreCase)) return;
            AdoptExistingPages();
        }
    }
    private static readonly object AdoptLock = new();

    /// <summary>
    /// 向模型发请求并加超时。
    /// 需求文档 g38：Wiki 编译必须超时兜底，否则 provider.SendAsync 一旦挂住，编译锁永不复位。
    /// 超时后抛 TimeoutException，让分类失败记入 failedCategories 并触发重试，而不是静默冻住。
    /// </summary>
    private static async Task<AiResponse> SendWikiAsync(IAiProvider provider, AiRequest request, CancellationToken ct)
    {
        try
        {
            // WaitAsync stops waiting after 120 s or on cancel; the provider call itself only
            // receives ct.
            return await provider.SendAsync(request, ct).WaitAsync(TimeSpan.FromSeconds(120), ct);
        }
        catch (TimeoutException)
        {
            // The message is replaced so it reads clearly when it ends up as a category's failure
            // text.
            throw new TimeoutException("Wiki 编译模型调用超过 120 秒未返回");
        }
    }

    private static async Task<bool> CompileCategoryPageAsync(
        IAiProvider provider, string category,
        List<KnowledgeItem> items,
        List<KnowledgeRelation> allRelations,
        CancellationToken ct)
    {
        // Builds the prompt and either makes one model call or hands over to the batched path.
        var kb = KnowledgeBaseService.Instance;

        // 关联关系：只带与本次编译条目相关的边（整库 N² 在 1800+ 条时会爆 token）
        var itemIds = new HashSet<long>(items.Select(i => i.Id));
        // Only edges with both ends inside this category are kept, so the prompt never lists items
        // from other categories.
        var relevantRelations = allRelations
            .Where(r => itemIds.Contains(r.SourceId) && itemIds.Contains(r.TargetId)).ToList();
        var relationMap = new Dictionary<long, List<(long targetId, string targetTitle, string relType)>>();
        // Every item gets an empty list first, so the lookups below never miss.
        foreach (var item in items) relationMap[item.Id] = new List<(long, string, string)>();
        // Each edge is recorded on both ends. Example: an edge 5→9 adds (9, ...) to item 5's list
        // and (5, ...) to item 9's.
        foreach (var r in relevantRelations)
        {
            if (relationMap.ContainsKey(r.SourceId))
                relationMap[r.SourceId].Add((r.TargetId, r.TargetTitle, r.RelationType));
            if (relationMap.ContainsKey(r.TargetId))
                relationMap[r.TargetId].Add((r.SourceId, r.SourceTitle, r.RelationType));
        }

        // 构建该分类的条目清单
        var refMap = new Dictionary<int, long>(); // 编译用引用序号 -> itemId
        // BuildItemsPrompt fills refMap with 1-based ordinal to item ID in prompt order.
        var prompt = BuildItemsPrompt(items, relationMap, refMap);

        // 令牌预估：按 Prompt 总长度除以 2，超限则分批
        var fullPrompt = GetCategoryPrompt(category) + GetCategorySystemPrompt() + prompt;
        // The estimate is length / 2, so the 60000-token limit is reached at about 120000
        // characters of combined prompt.
        if (EstimateTokens(fullPrompt) > MaxPromptTokensEstimate)
            return await CompileCategoryBatchedAsync(provider, category, items, relationMap, refMap, kb, ct);

        // 模型推理可能持续较久，期间挂一个 5s 心跳持续刷新状态消息，避免被误判为卡死
        using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source lets the heartbeat stop on the caller's cancel or when the model call
        // ends.
        var waitStarted = DateTime.UtcNow;
        // While the model runs, a background loop reports the elapsed wait every 5 seconds, so the
        // status keeps changing during a long call.
        var heartbeat = Task.Run(async () =>
        {
            while (!heartbeatCts.IsCancellationRequested)
            {
                try { await Task.Delay(5000, heartbeatCts.Token); }
                catch (OperationCanceledException) { break; }
                // The heartbeat changes only the message, keeping the category progress counts.
                ReportHeartbeat($"编译分类: {category}（等待模型 {(DateTime.UtcNow - waitStarted).TotalSeconds:F0}s）");
            }
        });
        AiResponse response;
        try
        {
            // Temperature 0.3 and at most 4000 output tokens per category page.
            response = await SendWikiAsync(provider, new AiRequest
            {
                Messages = new List<AiMessage>
                {
                    new() { Role = "system", Content = "你是知识编译专家，将原始知识条目编译为结构化 Wiki 页面。使用 [[概念名]] 语法创建双向链接。" },
                    new() { Role = "user", Content = fullPrompt }
                },
                Temperature = 0.3,
                MaxTokens = 4000
            }, ct);
        }
        finally
        {
            // Cancelling in finally stops the heartbeat even on timeout or error; awaiting it
            // afterwards swallows whatever it threw.
            heartbeatCts.Cancel();
            try { await heartbeat; } catch { }
        }

        // An unsuccessful or blank response counts as a category failure for the caller.
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content)) return false;

        // Content is trimmed before WriteCategoryPageAsync adds the footer.
        await WriteCategoryPageAsync(category, items, response.Content.Trim(), ct);
        return true;
    }

    /// <summary>构建条目清单 Prompt（提取公共逻辑）</summary>
    private static string BuildItemsPrompt(
        List<KnowledgeItem> items,
        Dictionary<long, List<(long targetId, string targetTitle, string relType)>> relationMap,
        Dictionary<int, long> refMap)
    {
        var sb = new StringBuilder();
        sb.AppendLine("## 条目列表");
        sb.AppendLine();

        // Items are ordered by type, then newest first; the batched path uses the same order, so
        // ordinals follow batch order.
        var ordered = items.OrderBy(i => i.Type).ThenByDescending(i => i.UpdatedAt).ToList();
        var indexById = new Dictionary<long, int>();
        // Positions are 1-based so relation targets can be written as [n]; a target not in this
        // list, such as one in another batch, shows as [0].
        for (var k = 0; k < ordered.Count; k++) indexById[ordered[k].Id] = k + 1;

        var idx = 1;
        foreach (var item in ordered)
        {
            // Ordinals restart at 1 for each call, so a batch's refMap only covers that batch.
            refMap[idx] = item.Id;
            sb.AppendLine($"### [{idx}] {item.Title}");
            sb.AppendLine($"- 类型: {item.Type}");
            if (!string.IsNullOrWhiteSpace(item.FilePath)) sb.AppendLine($"- 源文件: `{item.FilePath}`");
            if (!string.IsNullOrWhiteSpace(item.Authors)) sb.AppendLine($"- 作者: {item.Authors}");

            var limit = GetContentLimitByType(item.Type);
            // Content is cut to the per-type limit. Example: a 1000-character literature item
            // keeps its first 800 characters followed by an ellipsis.
            sb.AppendLine($"- 内容: {(item.Content.Length > limit ? item.Content[..limit] + "..." : item.Content)}");

            if (relationMap.TryGetValue(item.Id, out var rels) && rels.Count > 0)
            {
                // Each relation shows the target's position, title and relation type.
                sb.AppendLine($"- 关联: {string.Join(", ", rels.Select(r =>
                    $"[{indexById.GetValueOrDefault(r.targetId)}]{r.targetTitle}({r.relType})"))}");
            }

            sb.AppendLine();
            idx++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// The category heading opens the user message in both the single and the batched path.
    /// </summary>
    private static string GetCategoryPrompt(string category) =>
        $"# 分类: {category}\n\n";

    /// <summary>
    /// The rules ask the model for [[links]] and [kb:...] anchors; SyncWikiLinksToRelations and
    /// adoption later read both back from the page.
    /// </summary>
    private static string GetCategorySystemPrompt() =>
        "你是知识编译专家。请将以下分类的知识条目深度理解后，编译为一份结构化的 Wiki 页面。\n\n" +
        "要求:\n" +
        "1. 用 Markdown 格式，层级清晰\n" +
        "2. 核心概念使用 [[概念名]] 双向链接语法\n" +
        "3. 引用条目使用 [[条目名]] 链接\n" +
        "4. 包含: 概述、核心概念、知识点关联、关键洞见\n" +
        "5. 最后附上来源条目列表，每条写引用锚点（[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]，照抄条目后面的那个锚点）\n" +
        "6. 不要自己编号、不要写参考文献表序号，引用编号由系统按锚点分配\n" +
        "7. 用中文撰写\n\n";

    /// <summary>
    /// 写入 Wiki 文件。内容相同直接返回；现有文件与上次编译结果不一致（人工改过）时，
    /// 先把它移到 <c>.trash</c> 存档再写入，存档失败则不覆盖并返回 false。
    /// </summary>
    private static async Task<bool> WriteWikiFileAsync(string path, string text, string? lastCompiledHash, CancellationToken ct)
    {
        // Returns false without writing when an existing file cannot be read or cannot be
        // archived; otherwise writes and returns true.
        if (File.Exists(path))
        {
            string current;
            // An unreadable existing file is never overwritten.
            try { current = await File.ReadAllTextAsync(path, ct); }
            catch (Exception) { return false; }

            // Identical text counts as written and leaves the file untouched.
            if (string.Equals(current, text, StringComparison.Ordinal)) return true;

            // A file whose hash differs from the last compiled hash, or that has no compiled hash
            // at all, is treated as edited by hand.
            var currentHash = KnowledgeBaseService.Sha256Short(current);
            if (string.IsNullOrWhiteSpace(lastCompiledHash) ||
                !string.Equals(currentHash, lastCompiledHash, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Each archive goes to its own millisecond-stamped folder under .trash.
                    var trashDir = Path.Combine(WikiPaths.Dir, ".trash", "manual-" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                    Directory.CreateDirectory(trashDir);
                    var target = Path.Combine(trashDir, Path.GetFileName(path));
                    // A name clash inside the same folder gets a GUID suffix instead of
                    // overwriting.
                    if (File.Exists(target))
                        target = Path.Combine(trashDir, $"{Path.GetFileNameWithoutExtension(path)}_{Guid.NewGuid():N}" + Path.GetExtension(path));
                    // Moving the file rather than copying it leaves the path free for the new
                    // text.
                    File.Move(path, target);
                }
                catch (Exception) { return false; }
            }
        }

        // The new text is written as UTF-8 once any hand edits have been archived.
        await File.WriteAllTextAsync(path, text, Encoding.UTF8, ct);
        return true;
    }

    /// <summary>写入分类页面并返回实际登记结果（供批量/概念编译统计）</summary>
    private static async Task<WikiPage> WriteCategoryPageAsync(string category, List<KnowledgeItem> items, string content, CancellationToken ct, string? suffix = null)
    {
        // Registers the page first so its last compiled hash can guard the write, then records the
        // new hashes only if the write went ahead.
        var kb = KnowledgeBaseService.Instance;
        // Sources are every item of this call, deduplicated and ascending, matching the footer's
        // source line.
        var sourceIds = items.Select(i => i.Id).Distinct().OrderBy(i => i).ToList();
        // 范围与 scope_id 同一来源：页面只列属于这些条目的数据范围，搜索按此过滤防泄露
        var scopeKeys = ScopeKeysOf(items);
        // A suffix such as _part2 goes on both the title and the slug, so each part is its own row
        // and file.
        var page = kb.RegisterWikiPage("category", category + suffix, 0, sourceIds, scopeKeys,
            WikiPaths.SlugFor(category) + suffix);
        // The slug is turned into a path only after registration, so the path always matches the
        // row.
        var path = WikiPaths.PathFor(page.Slug);

        var footer = new StringBuilder();
        footer.AppendLine(content);
        footer.AppendLine();
        footer.AppendLine("---");
        footer.AppendLine($"*编译时间: {DateTime.Now:yyyy-MM-dd HH:mm}*");
        // 范围/来源标记必须和登记到页面主表的那一份一致——不再维护第二套镜像逻辑
        footer.AppendLine(ScopeMarkerLine(items));
        // The source line is built from the same ID list that is registered with the page.
        footer.AppendLine(SourceMarkerLine(sourceIds));

        // Distinct source file paths are appended for readers; they are not parsed back.
        var sourcePaths = items.Where(i => !string.IsNullOrWhiteSpace(i.FilePath))
            .Select(i => i.FilePath!).Distinct().ToList();
        if (sourcePaths.Count > 0)
        {
            footer.AppendLine();
            footer.AppendLine("### 📁 源文件路径");
            foreach (var p in sourcePaths) footer.AppendLine($"- `{p}`");
        }

        // This text is exactly what gets hashed below.
        var text = footer.ToString();
        // 后台自动编译不得覆盖人工编辑（人工改过的先存档）
        if (!await WriteWikiFileAsync(path, text, page.ContentHash, ct)) return kb.GetWikiPage(page.Id) ?? page;
        // The hash is taken from the text written, so the next write can tell whether someone
        // edited the file.
        var contentHash = KnowledgeBaseService.Sha256Short(text);
        // The source hash records the item set and contents used, independent of the model's
        // wording.
        kb.MarkWikiPageCompiled(page.Id, contentHash, SourceHashOf(items), sourceIds, scopeKeys);
        // The row is re-read to return its updated hashes; if the write was refused, the old row
        // comes back.
        return kb.GetWikiPage(page.Id) ?? page;
    }

    /// <summary>
    /// 体量超阈值时采用分页流水线（需求 g12）：
    /// 不截断丢弃剩余知识，而是按 token 预算分片，
    /// 每片独立调用 LLM 编译成子页，末尾生成一个聚合索引页。
    /// </summary>
    private static async Task<bool> CompileCategoryBatchedAsync(
        IAiProvider provider, string category,
        List<KnowledgeItem> items,
        Dictionary<long, List<(long targetId, string targetTitle, string relType)>> relationMap,
        Dictionary<int, long> fullRefMap,
        KnowledgeBaseService kb, CancellationToken ct)
    {
        // 按 token 预算分批：每批单独调用 LLM 编译成子页
        var batches = new List<List<KnowledgeItem>>();
        // Fills batches greedily in prompt order by estimated tokens.
        var current = new List<KnowledgeItem>();
        var tokenCount = 0;
        // Same ordering as BuildItemsPrompt, so batches hold consecutive runs of that order.
        foreach (var i in items.OrderBy(i => i.Type).ThenByDescending(i => i.UpdatedAt))
        {
            var limit = GetContentLimitByType(i.Type);
            // Each item's estimate is the length of title, type and truncated content divided by
            // 2. Example: 800 content characters plus a short title come to roughly 410 tokens.
            var itemTokens = EstimateTokens($"{i.Title}|{i.Type}|{i.Content[..Math.Min(i.Content.Length, limit)]}");
            // A batch closes when the next item would push it past 30000 tokens; a single larger
            // item still forms a batch of its own.
            if (tokenCount + itemTokens > BatchTokenTarget && current.Count > 0)
            {
                batches.Add(current);
                current = new List<KnowledgeItem>();
                tokenCount = 0;
            }
            current.Add(i);
            tokenCount += itemTokens;
        }
        // The last partly filled batch is kept.
        if (current.Count > 0) batches.Add(current);

        // 逐批编译：每批产生一个子页
        var subPages = new List<string>();
        // Batches run one after another.
        for (var bi = 0; bi < batches.Count; bi++)
        {
            if (ct.IsCancellationRequested) break;

            var batch = batches[bi];
            // Each batch gets its own ref map, so ordinals restart at 1.
            var batchRefMap = new Dictionary<int, long>();
            var prompt = BuildItemsPrompt(batch, relationMap, batchRefMap);
            // Same heading and rules as the single-call path, with only this batch's items.
            var batchPrompt = $"{GetCategoryPrompt(category)}{GetCategorySystemPrompt()}{prompt}";

            try
            {
                var response = await SendWikiAsync(provider, new AiRequest
                {
                    Messages = new List<AiMessage>
                    {
                        new() { Role = "system", Content = $"你是知识编译专家，将原始知识条目编译为结构化 Wiki 页面。这是分批编译的第 {bi + 1}/{batches.Count} 批。" },
                        new() { Role = "user", Content = batchPrompt }
                    },
                    Temperature = 0.3,
                    MaxTokens = 4000
                }, ct);

                // Only a non-blank successful response produces a part page.
                if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
                {
                    // The suffix uses the batch number, so if batch 2 fails, the pages _part1 and
                    // _part3 exist.
                    var pageSuffix = $"_part{bi + 1}";
                    var page = await WriteCategoryPageAsync(category, batch, response.Content.Trim(), ct, pageSuffix);
                    // The slugs of the written parts are collected for the aggregate page.
                    subPages.Add(page.Slug);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { /* 单批失败继续下一批 */ }

            // The pause comes only between batches, not after the last.
            if (bi < batches.Count - 1)
                await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        // 生成子页面索引页
        if (subPages.Count > 0 && !ct.IsCancellationRequested)
        {
            // The aggregate page is built without the model and links to each part that was
            // produced.
            var indexSb = new StringBuilder();
            indexSb.AppendLine($"# {category}");
            indexSb.AppendLine();
            indexSb.AppendLine($"> 该分类共有 {items.Count} 条知识，分 {subPages.Count} 个子页面编译");
            indexSb.AppendLine();
            indexSb.AppendLine("## 子页面索引");
            indexSb.AppendLine();
            for (var i = 0; i < subPages.Count; i++)
                indexSb.AppendLine($"- [[{subPages[i]}|{category} — 第 {i + 1} 部分]]");

            // Written without a suffix, so it takes the same slug as a single-call category page
            // and lists every item as its source.
            await WriteCategoryPageAsync(category, items, indexSb.ToString(), ct);
        }

        // Success requires every batch to have produced a part; a partial run still writes pages
        // but reports failure, so the category is retried next run.
        return !ct.IsCancellationRequested && batches.Count > 0 && subPages.Count == batches.Count;
    }

    /// <summary>编译概念页面（高频知识概念 + 关联）</summary>
    private static async Task CompileConceptPageAsync(
        IAiProvider provider, KnowledgeItem concept, List<KnowledgeItem> allItems,
        KnowledgeBaseService kb, CancellationToken ct)
    {
        // At most 20 related items feed the prompt.
        var relations = kb.GetRelatedItems(concept.Id).Take(20).ToList();
        var relatedIds = new HashSet<long>(relations.Select(r => r.Id));
        relatedIds.Add(concept.Id);
        // Only items in the current live list are kept, plus the concept itself if it is in that
        // list; they supply categories and sources.
        var allRelated = allItems.Where(i => relatedIds.Contains(i.Id)).ToList();

        var sb = new StringBuilder();
        // The heading wraps the concept title in link brackets, as the prompt asks for.
        sb.AppendLine($"# [[{concept.Title}]]");
        sb.AppendLine();
        sb.AppendLine($"- 类型: {concept.Type}");
        sb.AppendLine($"- 分类: {(string.IsNullOrWhiteSpace(concept.CategoryPath) ? "未分类" : concept.CategoryPath)}");
        if (!string.IsNullOrWhiteSpace(concept.FilePath)) sb.AppendLine($"- 源文件: `{concept.FilePath}`");
        sb.AppendLine($"- 关联条目: {relations.Count} 个");
        sb.AppendLine();
        sb.AppendLine("## 核心内容");
        // The concept's own content is cut at 1000 characters.
        sb.AppendLine(concept.Content.Length > 1000 ? concept.Content[..1000] + "..." : concept.Content);
        sb.AppendLine();
        sb.AppendLine("## 关联知识");
        foreach (var r in relations)
        {
            // The summary's one-line form is preferred; without a summary the first 60 content
            // characters are used.
            var shortSummary = string.IsNullOrWhiteSpace(r.Summary)
                ? (r.Content.Length > 60 ? r.Content[..60] + "..." : r.Content)
                : ExtractOneLineSummary(r.Summary);
            var fileStr = string.IsNullOrWhiteSpace(r.FilePath) ? "" : $" 📁`{r.FilePath}`";
            sb.AppendLine($"- [[{r.Title}]] — {shortSummary}{fileStr}");
        }
        sb.AppendLine();
        sb.AppendLine("## 相关分类");
        // Lists the distinct non-blank categories of the concept and its related items.
        foreach (var cat in allRelated.Select(i => i.CategoryPath).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct())
            sb.AppendLine($"- [[{cat}]]");

        // The user message is the instructions followed by the built outline.
        var prompt = $"你是知识百科编辑。请基于以下概念及其关联条目，撰写一份结构化的百科页面。\n\n要求: 用 Markdown，包含概述、核心概念阐释、关联知识图谱、应用场景。使用 [[概念名]] 创建交叉引用。用中文。\n\n{sb}";
        // Same 120-second guarded call as for categories, capped at 3000 output tokens.
        var response = await SendWikiAsync(provider, new AiRequest
        {
            Messages = new List<AiMessage>
            {
                new() { Role = "system", Content = "你是知识百科编辑，撰写结构化概念百科页面。" },
                new() { Role = "user", Content = prompt }
            },
            Temperature = 0.3, MaxTokens = 3000
        }, ct);

        // Nothing is written when the model fails or returns blank text.
        if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
        {
            // Appending the concept and then deduplicating keeps it among the sources even when it
            // is missing from the live list.
            var sourceItems = allRelated.Append(concept).DistinctBy(i => i.Id).ToList();
            var sourceIds = sourceItems.Select(i => i.Id).Distinct().OrderBy(i => i).ToList();
            var scopeKeys = ScopeKeysOf(sourceItems);
            // The slug is 概念_ plus the title, so concepts that share a title share a page.
            var page = kb.RegisterWikiPage("concept", concept.Title, concept.Id, sourceIds, scopeKeys,
                WikiPaths.SlugFor("概念_" + concept.Title));
            var path = WikiPaths.PathFor(page.Slug);
            var conceptSourcePaths = sourceItems.Where(i => !string.IsNullOrWhiteSpace(i.FilePath))
                .Select(i => i.FilePath!).Distinct().ToList();
            var fileFooter = conceptSourcePaths.Count > 0
                ? "\n\n### 📁 源文件路径\n" + string.Join("\n", conceptSourcePaths.Select(p => $"- `{p}`"))
                : "";
            // Same footer layout as category pages: time, scope line, source line and then file
            // paths.
            var pageContent = response.Content.Trim() + "\n\n---\n" +
                              $"*编译时间: {DateTime.Now:yyyy-MM-dd HH:mm}*\n" +
                              ScopeMarkerLine(sourceItems) + "\n" +
                              SourceMarkerLine(sourceIds) + fileFooter;
            // A refused write leaves the row's hashes unchanged.
            if (!await WriteWikiFileAsync(path, pageContent, page.ContentHash, ct)) return;
            // The hashes are recorded only after the file was written.
            kb.MarkWikiPageCompiled(page.Id, KnowledgeBaseService.Sha256Short(pageContent), SourceHashOf(sourceItems), sourceIds, scopeKeys);
        }
    }

    // ───────── 来源条目范围（按数据范围隔离的硬边界） ─────────

    /// <summary>范围标记行的前缀。旧版页面没有这行</summary>
    private const string ScopeMarkerPrefix = "*分区: ";

    /// <summary>写在来源条目标记旁边的范围标记行（条目列表里每个 scope_id 对应一个已编目的数据范围）</summary>
    private static string ScopeMarkerLine(IEnumerable<KnowledgeItem> items)
        => ScopeMarkerPrefix + string.Join(",", ScopeKeysOf(items)) + "*";

    /// <summary>条目集合涉及的范围 key（去重排序；无 scope_id 或范围不存在时回落 academic）</summary>
    private static List<string> ScopeKeysOf(IEnumerable<KnowledgeItem> items)
    {
        // Scope IDs are mapped to keys; an unknown ID falls back to academic. Keys are
        // deduplicated and sorted ordinally, so the marker line and the registered list come out
        // the same for the same items.
        var idToKey = KnowledgeBaseService.Instance.GetScopes().ToDictionary(s => s.Id, s => s.Key);
        var keys = items.Select(i => idToKey.TryGetValue(i.ScopeId, out var k) ? k : "academic")
            .Distinct().OrderBy(k => k, StringComparer.Ordinal).ToList();
        // An empty item set still yields academic.
        if (keys.Count == 0) keys.Add("academic");
        return keys;
    }

    /// <summary>
    /// 页面内容里的来源条目锚点行（<c>*来源条目: [kb:1604], [kb:1996]*</c>）。
    ///
    /// 键是条目 id：被改名、被重新分类、被迁进别的范围，锚点不变；只有条目被删了锚点才成孤儿。
    /// </summary>
    internal static string SourceMarkerLine(IEnumerable<long> sourceIds)
        => "*来源条目: " + string.Join(", ", sourceIds.Where(i => i > 0).Distinct().OrderBy(i => i)
            .Select(id => CitationAnchor.Format(id))) + "*";

    /// <summary>
    /// 条目页的 source_hash：条目自己的内容哈希 + 元数据 + 分块概览 + 关联边（前 50 条），
    /// 任何一项变了指纹就变。
    /// </summary>
    private static string ItemPageSourceHash(KnowledgeItem item, KnowledgeBaseService kb)
    {
        // Uses the stored content hash when present and hashes the content only when it is
        // missing.
        var contentHash = !string.IsNullOrWhiteSpace(item.ContentHash)
            ? item.ContentHash : KnowledgeDbHelper.ComputeContentHash(item.Content);
        var head = string.Join("\u0001", new object?[] {
            item.Id, item.Title, contentHash, item.CategoryPath, item.Type, item.Summary,
            item.Authors, item.Year, item.Source, item.Doi, item.Journal, item.VolumePages,
            item.ArxivId, item.Tags, item.FilePath, item.IsAnchored ? "1" : "0",
            item.CreatedAt.ToString("o"), item.UpdatedAt.ToString("o")
        });
        // The outline part changes with any chunk's pages, offsets, length or excerpt.
        var outline = kb.GetChunkOutline(item.Id);
        var cuts = string.Join("\u0002", outline.Select(c =>
            $"{c.Index}:{c.PageStart}:{c.PageEnd}:{c.CharStart}:{c.CharEnd}:{c.Length}:{c.Excerpt}"));
        var edges = kb.GetRelationEdges(item.Id);
        // Only the first 50 edges are hashed, the same limit the body lists; confidence uses four
        // decimals.
        var rels = string.Join("\u0002", edges.Take(50).Select(e =>
            $"{e.OtherId(item.Id)}:{e.OtherTitle(item.Id)}:{e.RelationType}:{e.Origin}:{e.Confidence?.ToString("F4") ?? ""}"));
        // The counts are hashed too, so adding a 51st edge still changes the fingerprint and the
        // body's "more edges" line gets rebuilt.
        return KnowledgeBaseService.Sha256Short(string.Join("\u0003", head,
            $"{outline.Count}:{KnowledgeBaseService.Sha256Short(cuts)}",
            $"{edges.Count}:{KnowledgeBaseService.Sha256Short(rels)}"));
    }

    /// <summary>聚合页 source_hash：源条目集合（含内容）变了才重写，避免无变更时也刷 .md</summary>
    private static string SourceHashOf(IEnumerable<KnowledgeItem> sources)
    {
        // Sorting by ID and deduplicating make the hash independent of input order; non-positive
        // IDs are ignored.
        var parts = sources.Where(i => i.Id > 0).DistinctBy(i => i.Id).OrderBy(i => i.Id)
            .Select(i => $"{i.Id}:{ComputeItemHash(i)}");
        return KnowledgeBaseService.Sha256Short(string.Join("|", parts));
    }

    /// <summary>
    /// 读出页面里的范围标记。返回是否读到了非空标记；读不到（旧版页面）时 keys 为空集。
    /// </summary>
    public static bool TryReadScopeKeys(string content, out HashSet<string> keys)
    {
        // The set is empty whenever false is returned.
        keys = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(content)) return false;
        // Only the first marker in the text is read.
        var idx = content.IndexOf(ScopeMarkerPrefix, StringComparison.Ordinal);
        if (idx < 0) return false;
        var start = idx + ScopeMarkerPrefix.Length;
        // The value runs up to the next asterisk. Example: "*分区: academic, lab*" gives {academic,
        // lab} and true; an empty marker gives false.
        var end = content.IndexOf('*', start);
        if (end < 0) return false;
        // Empty entries are dropped and whitespace is trimmed from each key.
        foreach (var raw in content[start..end].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            keys.Add(raw);
        return keys.Count > 0;
    }

    // ───────── 生成索引 ─────────

    /// <summary>从摘要中提取一句话精华</summary>
    private static string ExtractOneLineSummary(string summary)
    {
        // Blank input gives an empty string.
        if (string.IsNullOrWhiteSpace(summary)) return "";

        // 兼容 [一句话] 格式
        if (summary.StartsWith("[一句话]"))
        {
            // Returns the first tagged line with the tag removed, at its full length, without the
            // 60-character cut.
            return summary.Split('\n')
                .FirstOrDefault(l => l.TrimStart().StartsWith("[一句话]"))
                ?.Replace("[一句话]", "").Trim()
                ?? summary[..Math.Min(summary.Length, 60)];
        }

        // 非结构化摘要：取纯文本前 60 字
        return summary.Length <= 60 ? summary : summary[..60] + "...";
    }

    // ───────── Wiki 链接回写（L3 三层联动：Wiki ⇄ 图谱） ─────────

    /// <summary>提取 [[双向链接]] 目标名（保序；过滤空白与异常长度）</summary>
    internal static List<string> WikiLinkNames(string? content)
    {
        // Returns link targets in order with duplicates kept; callers deduplicate.
        var names = new List<string>();
        if (string.IsNullOrWhiteSpace(content)) return names;
        // The capture stops at a pipe or the closing brackets. Example: "[[A]] and [[slug|Label]]"
        // gives A and slug.
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(
                     content, @"\[\[([^\]|]+?)(?:\|[^\]]+?)?\]\]"))
        {
            var name = m.Groups[1].Value.Trim();
            // Targets that are empty after trimming or longer than 200 characters are skipped.
            if (name.Length == 0 || name.Length > 200) continue;
            names.Add(name);
        }
        return names;
    }

    /// <summary>标题 → 条目 ID 列表（同名多条时全部列出）；无标题的条目跳过</summary>
    private static Dictionary<string, List<long>> TitlesToIds(IEnumerable<KnowledgeItem> items)
    {
        // Title lookup ignores case, so titles differing only in case land in one list and later
        // count as ambiguous.
        var map = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Title)) continue;
            if (!map.TryGetValue(item.Title, out var list)) map[item.Title] = list = new List<long>();
            list.Add(item.Id);
        }
        return map;
    }

    /// <summary>逐条归一化解析并落边；同名多解记歧义、查不到记 unmatched</summary>
    private static WikiLinkSyncResult SyncLinkEdges(
        KnowledgeBaseService kb, IReadOnlyCollection<long> sourceIds,
        IEnumerable<string> linkNames, Dictionary<string, List<long>> titleToIds)
    {
        // Counts each distinct link name once as an edge source, an ambiguous name or an unmatched
        // name.
        var edges = 0;
        var ambiguous = 0;
        var unmatched = 0;
        var seen = new HashSet<(long, long)>();
        // Names are deduplicated without regard to case, matching the title map.
        foreach (var name in linkNames.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // A name with no item of that title counts as unmatched and adds no edge.
            if (!titleToIds.TryGetValue(name, out var ids)) { unmatched++; continue; }
            // 多条同标题无法消歧：如实记歧义，不再全部乱连
            if (ids.Count > 1) { ambiguous++; continue; }
            // Exactly one item has this title, so it is the target.
            var target = ids[0];
            foreach (var src in sourceIds)
            {
                // Self links and non-positive source IDs are skipped.
                if (src <= 0 || src == target) continue;
                // Pairs are stored unordered, so links 7→3 and 3→7 within one call add a single
                // edge.
                if (!seen.Add(src < target ? (src, target) : (target, src))) continue;
                // Every edge is written as related_to with origin wiki, which is what the full
                // sync later deletes and rebuilds.
                kb.AddRelation(src, target, "related_to", "wiki");
                edges++;
            }
        }
        return new WikiLinkSyncResult(edges, ambiguous, unmatched);
    }

    /// <summary>
    /// 编译后生成/更新的 Wiki 页面里的 [[双向链接]]，反哺图谱关联（origin=wiki）：
    /// 页面登记的来源条目 × 页面正文可解析出标题的目标 → 一条 related_to 边。
    /// </summary>
    private static async Task SyncWikiLinksToRelations(List<KnowledgeItem> allItems, CancellationToken ct)
    {
        // Any exception ends the sync quietly; edges written before it stay.
        try
        {
            var kb = KnowledgeBaseService.Instance;
            // Adoption runs first so that pages from disk have rows and source lists.
            EnsurePagesAdopted();
            // The index page is left out because it links to everything and records no sources.
            var pages = kb.GetWikiPages()
                .Where(p => p.Kind != "index").ToList();
            // Without pages the existing wiki edges are left untouched, because the delete below
            // is never reached.
            if (pages.Count == 0) return;

            // Titles map to items across the whole knowledge base, not just this page's category.
            var titleToIds = TitlesToIds(allItems);
            // The set of live IDs used to drop sources deleted since the page was built.
            var alive = kb.FilterExistingItemIds(allItems.Select(i => i.Id));

            // 全量重灌自己的边（origin=wiki）：只删 origin=wiki，
            // 不动 semantic / manual / machine 的边
            kb.DeleteRelationsByOrigin("wiki");

            // These counters feed only the summary message built after the loop.
            var edges = 0;
            var ambiguous = 0;
            var unmatched = 0;
            var missing = 0;
            var noSource = 0;
            // All wiki edges were deleted just before, so a cancel partway leaves only the edges
            // of pages already processed.
            foreach (var page in pages)
            {
                if (ct.IsCancellationRequested) break;
                var path = WikiPaths.PathFor(page.Slug);
                // A registered page without a file is skipped and counted.
                if (!File.Exists(path)) { missing++; continue; }
                var content = await File.ReadAllTextAsync(path, Encoding.UTF8, ct);

                // 页面记录的来源条目必须逐条校验存活性：页面建好之后可能有条目被删掉或合并
                var origins = page.SourceItemIds.Where(alive.Contains).ToList();
                // A page whose sources are all gone adds no edges; its links are all counted as
                // unmatched.
                if (origins.Count == 0)
                {
                    // 来源条目都没了：页面内容保留，只是不再和图谱连边
                    unmatched += WikiLinkNames(content).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                    noSource++;
                    continue;
                }

                // The seen-pair set is per call, so the same pair found on two pages is passed to
                // AddRelation twice.
                var result = SyncLinkEdges(kb, origins, WikiLinkNames(content), titleToIds);
                edges += result.Edges;
                ambiguous += result.Ambiguous;
                unmatched += result.Unmatched;
            }

            // Collects the edge total and any skipped cases.
            var msg = new List<string> { $"{edges} 条边" };
            if (ambiguous > 0) msg.Add($"{ambiguous} 个链接同名、指不出唯一条目，没连");
            if (unmatched > 0) msg.Add($"{unmatched} 个链接在条目里查不到同名条目，没连");
            if (missing > 0) msg.Add($"{missing} 个登记页文件不在，跳过");
            if (noSource > 0) msg.Add($"{noSource} 个页面没有在册来源条目");
        }
        catch (Exception) { /* 关联回写是增强项，不影响编译主流程 */ }
    }

    /// <summary>单页链接回写（溯源层单篇自动装配用，复用全量那一整套）</summary>
    public static async Task<WikiLinkSyncResult> SyncWikiLinksForPageAsync(
        WikiPage? page, IReadOnlyList<KnowledgeItem> allItems)
    {
        // Adds edges for one page without deleting existing wiki edges first.
        var empty = new WikiLinkSyncResult(0, 0, 0);
        if (page == null) return empty;
        try
        {
            // A missing page file yields an empty result.
            var path = WikiPaths.PathFor(page.Slug);
            if (!File.Exists(path)) return empty;
            var content = await File.ReadAllTextAsync(path, Encoding.UTF8);
            // Names are deduplicated here, so the link count matches what gets resolved.
            var linkNames = WikiLinkNames(content).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only positive, distinct source IDs are used; no liveness check is made here.
            var pageSourceIds = page.SourceItemIds.Where(id => id > 0).Distinct().ToList();
            // 没有在册来源条目：不连边，只统计链接的解析情况
            if (pageSourceIds.Count == 0)
            {
                // Without sources nothing is linked, but links are still classified as ambiguous
                // or unmatched.
                var titles = TitlesToIds(allItems);
                var ambig = 0;
                var unm = 0;
                foreach (var n in linkNames)
                {
                    if (!titles.TryGetValue(n, out var ids)) { unm++; continue; }
                    if (ids.Count > 1) ambig++;
                }
                // The link count goes into the NoSource slot, which Describe shows as a note when
                // it is non-zero.
                return new WikiLinkSyncResult(0, ambig, unm, linkNames.Count);
            }
            // A fresh title map is built from the items passed in.
            return SyncLinkEdges(KnowledgeBaseService.Instance, pageSourceIds, linkNames, TitlesToIds(allItems));
        }
        catch (Exception) { return empty; }
    }

    /// <summary>生成并写入索引页面 (_index.md)</summary>
    private static async Task GenerateIndexPageAsync(List<KnowledgeItem> allItems, CancellationToken ct)
    {
        // Groups use the same 未分类 key as the compiler and are sorted by category name.
        var grouped = allItems.GroupBy(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath)
            .OrderBy(g => g.Key);

        var sb = new StringBuilder();
        sb.AppendLine("# 知识库 Wiki 索引");
        sb.AppendLine();
        sb.AppendLine($"> 自动编译 · {DateTime.Now:yyyy-MM-dd HH:mm} · {allItems.Count} 条知识");
        sb.AppendLine();
        sb.AppendLine("## 分类导航");
        sb.AppendLine();

        var kb = KnowledgeBaseService.Instance;
        var allPages = kb.GetWikiPages();
        // Category pages are matched by title; part pages carry a suffix, so only the aggregate or
        // single page gets linked.
        var catPageMap = allPages.Where(p => p.Kind == "category").ToDictionary(p => p.Title, p => p.Slug, StringComparer.Ordinal);
        // For concept items the concept page is preferred, with the item page as fallback.
        var itemPageMap = SlugOfLatestPage(allPages.Where(p => p.Kind == "concept" && p.ItemId > 0));
        var autoPageMap = SlugOfLatestPage(allPages.Where(p => p.Kind == "item" && p.ItemId > 0));

        foreach (var group in grouped)
        {
            var concepts = group.Where(i => i.Type == KnowledgeType.Concept).ToList();
            var papers = group.Where(i => i.Type == KnowledgeType.Literature).ToList();
            var docs = group.Where(i => i.Type == KnowledgeType.Document).ToList();

            // Categories without a compiled page are shown as plain, not-yet-compiled text.
            sb.AppendLine(catPageMap.TryGetValue(group.Key, out var catSlug)
                ? $"### [[{catSlug}]]"
                : $"### {group.Key}（尚未编译）");
            sb.AppendLine($"- {group.Count()} 条记录（概念:{concepts.Count} 文献:{papers.Count} 文档:{docs.Count}）");

            // Only the first five concept items per category are listed, in the input list's
            // order.
            foreach (var item in concepts.Take(5))
            {
                if (itemPageMap.TryGetValue(item.Id, out var aSlug))
                    sb.AppendLine($"  - [[{aSlug}|{item.Title}]]");
                else if (autoPageMap.TryGetValue(item.Id, out var iSlug))
                    sb.AppendLine($"  - [[{iSlug}|{item.Title}]]");
                else
                    sb.AppendLine($"  - {item.Title}（尚未编译）");
            }

            // The remaining concept count is shown as a single line.
            if (concepts.Count > 5) sb.AppendLine($"  - *...还有 {concepts.Count - 5} 个概念*");
            sb.AppendLine();
        }

        sb.AppendLine("---");
        sb.AppendLine("*本索引由 LLM Wiki 编译器自动生成*");

        // The index always takes the fixed slug _index, with no sources or scopes.
        var indexPage = kb.RegisterWikiPage("index", "知识库 Wiki 索引", 0, Array.Empty<long>(), Array.Empty<string>(),
            "_index");
        var text = sb.ToString();
        // A refused write leaves the index row's hashes unchanged.
        if (!await WriteWikiFileAsync(WikiPaths.PathFor(indexPage.Slug), text, indexPage.ContentHash, ct)) return;
        kb.MarkWikiPageCompiled(indexPage.Id, KnowledgeBaseService.Sha256Short(text), "", Array.Empty<long>(), Array.Empty<string>());
    }

    /// <summary>一条条目可能对应好几版页面，索引只能挂一个去处——取最近更新的那版（同时间取 Id 最大）。</summary>
    private static Dictionary<long, string> SlugOfLatestPage(IEnumerable<WikiPage> pages)
        => pages.GroupBy(p => p.ItemId)
            .ToDictionary(g => g.Key,
                g => g.OrderByDescending(p => p.UpdatedAt).ThenByDescending(p => p.Id)
                      .First().Slug);

    // ───────── Git ─────────

    private static bool? _gitAvailable;

    /// <summary>检测 git 是否可用（结果缓存）</summary>
    private static bool IsGitAvailable()
    {
        // The result is cached for the life of the process, including a negative result.
        if (_gitAvailable.HasValue) return _gitAvailable.Value;
        try
        {
            var startInfo = new ProcessStartInfo("git", "--version")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // A process that fails to start counts as git being unavailable.
            using var proc = Process.Start(startInfo);
            if (proc == null) { _gitAvailable = false; return false; }
            // Waits at most 3 seconds; a process still running is killed and git is treated as
            // unavailable.
            proc.WaitForExit(3000);
            if (!proc.HasExited) { proc.Kill(); _gitAvailable = false; return false; }
            // Git counts as available only when the version command exits with 0.
            _gitAvailable = proc.ExitCode == 0;
        }
        catch
        {
            _gitAvailable = false;
        }
        return _gitAvailable.Value;
    }
    
    /// <summary>初始化 wiki 目录的 Git 仓库</summary>
    private static void InitGitRepo()
    {
        // Does nothing when git is unavailable or the directory already has .git.
        if (!IsGitAvailable()) return;
        var gitDir = Path.Combine(WikiDir, ".git");
        if (Directory.Exists(gitDir)) return;
        
        try
        {
            var startInfo = new ProcessStartInfo("git", "init") 
            { 
                WorkingDirectory = WikiDir, 
                CreateNoWindow = true, 
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var proc = Process.Start(startInfo);
            // Waits up to 5 seconds and ignores the exit code.
            proc?.WaitForExit(5000);
            
            // 添加 .gitignore
            var gitignorePath = Path.Combine(WikiDir, ".gitignore");
            // The .gitignore is written only at init and ignores only the compile log.
            File.WriteAllText(gitignorePath, ".compile_log.json\n");
        }
        catch (Exception)
        {
            // ignore
        }
    }
    
    /// <summary>提交 wiki 变更到 Git</summary>
    private static void CommitWiki(string message)
    {
        // Stages everything in the wiki directory and commits it; errors are swallowed.
        if (!IsGitAvailable()) return;
        try
        {
            // 先写入临时文件避免命令行转义问题
            var tmpMsgFile = Path.Combine(WikiDir, ".commit_msg.tmp");
            // Passing the message through a file avoids quoting it on the command line.
            File.WriteAllText(tmpMsgFile, message);
            
            // git add -A
            var addInfo = new ProcessStartInfo("git", "add -A") 
            { 
                WorkingDirectory = WikiDir, 
                CreateNoWindow = true, 
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // add -A also stages deletions and files moved into .trash.
            using (var proc = Process.Start(addInfo)) proc?.WaitForExit(5000);
            
            // git commit -F msg_file
            var commitInfo = new ProcessStartInfo("git", $"commit -F .commit_msg.tmp --allow-empty") 
            { 
                WorkingDirectory = WikiDir, 
                CreateNoWindow = true, 
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // --allow-empty makes a commit even when nothing changed, for example on the no-change
            // refresh.
            using (var proc = Process.Start(commitInfo)) proc?.WaitForExit(5000);
            
            // 清理临时文件
            try { File.Delete(tmpMsgFile); } catch { }
        }
        catch (Exception)
        {
            // ignore
        }
    }
    
    // ───────── 旧格式兼容 ─────────

    /// <summary>计算编译条目的指纹，用于变更检测</summary>
    private static string ComputeItemHash(KnowledgeItem item)
    {
        // g71: 正文指纹优先用 DB 里存好的 ContentHash，
        // 别每轮编译把几千条正文再重新哈希一遍——库大了编译会越跑越慢
        var contentHash = !string.IsNullOrWhiteSpace(item.ContentHash)
            ? item.ContentHash
            : KnowledgeDbHelper.ComputeContentHash(item.Content);
        // Example basis: title A, content hash h, blank category and type Concept give
        // "A|h||Concept".
        var basis = $"{item.Title}|{contentHash}|{item.CategoryPath}|{item.Type}";
        using var sha = SHA256.Create();
        // The result is the full SHA-256 as 64 lowercase hex characters.
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
    }

    /// <summary>加载编译日志（条目 ID → 指纹）</summary>
    private static Dictionary<long, string> LoadCompileLog()
    {
        // A missing, unreadable or null log gives an empty map, which makes every item look
        // changed on the next run.
        try
        {
            if (File.Exists(CompileLogPath))
            {
                var json = File.ReadAllText(CompileLogPath);
                return JsonSerializer.Deserialize<Dictionary<long, string>>(json) ?? new();
            }
        }
        catch { }
        return new();
    }

    /// <summary>保存编译日志</summary>
    private static void SaveCompileLog(Dictionary<long, string> hashes)
    {
        try
        {
            // Serializes item ID to fingerprint; a failed write is ignored and the old log stays.
            var json = JsonSerializer.Serialize(hashes);
            File.WriteAllText(CompileLogPath, json);
        }
        catch { }
    }

    // ───────── 工具方法 ─────────

    /// <summary>按条目类型返回编译时保留的内容长度上限</summary>
    private static int GetContentLimitByType(KnowledgeType type) => type switch
    {
        KnowledgeType.Literature => 800,
        KnowledgeType.Document => 600,
        KnowledgeType.Concept => 400,
        _ => 400
    };

    /// <summary>估算文本的 token 数量（长度除以 2）</summary>
    private static int EstimateTokens(string text) =>
        string.IsNullOrEmpty(text) ? 0 : text.Length / 2;

    // ───────── 数据类型 ─────────

    /// <summary>落盘的编译状态</summary>
    private class StatusPersist
    {
        public int CompletedPages { get; set; }
        public int TotalPages { get; set; }
        public DateTime? LastCompileTime { get; set; }
        public string? LastError { get; set; }
        /// <summary>
        /// Stored with the status so the debounce start survives a restart; SaveStatus writes it at
        /// run start and on terminal phases.
        /// </summary>
        public DateTime LastCompileStart { get; set; }
    }

    /// <summary>条目页装配结果：页面、本次是否写入、未写入的原因</summary>
    public sealed record EnsureItemPageResult(WikiPage? Page, bool Compiled, string? Reason);

    /// <summary>Wiki 链接回写结果</summary>
    public sealed record WikiLinkSyncResult(int Edges, int Ambiguous, int Unmatched, int NoSource = 0)
    {
        /// <summary>
        /// Describes the outcome for a page with the given number of links.
        /// </summary>
        public string Describe(int linkCount)
        {
            // Any edge at all takes priority over the other counts.
            if (Edges > 0) return $"图谱新连 {Edges} 条边";
            if (linkCount == 0) return "页内没有 [[双向链接]]";
            // With links but no edges, the ambiguous and unmatched counts explain why.
            var detail = $"同名指不出唯一条目 {Ambiguous} 个、条目里没有同名条目 {Unmatched} 个";
            if (NoSource > 0) detail += "；这一页正文里还没有引用锚点，因此没有登记来源条目";
            return $"页内 {linkCount} 个 [[链接]] 一条边都没连（{detail}）";
        }
    }
}
