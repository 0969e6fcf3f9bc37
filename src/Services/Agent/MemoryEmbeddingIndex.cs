/*
 * Keeps vector embeddings for stored memories and ranks memories by cosine similarity to a query
 * vector. Writes go through Enqueue into a bounded single-reader channel. One background worker,
 * started on the first Enqueue, embeds each text and stores the vector blob, its dimension and the
 * model name on the memory row. Query vectors come from EmbedQuery, which runs embedder calls one
 * at a time behind a timed lock and caches the results; NearestIds then filters candidate rows and
 * scores them. Backfill selects rows whose vector is missing or was made with another model or
 * dimension and sends them back through Enqueue, while a shared failure streak stops new work
 * after five failures in a row.
 */
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>M4 阶段 1（v4.0）：记忆向量索引。
/// 1) 后台队列异步算 embedding → UPDATE memories.embedding（只增不删 schema，两列本就存在）；
/// 2) 查询时 embedding(query) → 候选集（kind=0 记忆，作用域/标签/日期过滤）内做 cosine →
///    与 FTS5 候选做 RRF 融合（k=60）。FTS5 永不减损：本类任何失败/不可用都返回空向量集，调用方退回纯 FTS。
/// 不变量：不阻塞聊天首包（FTS 先发，向量异步补注入）；写路径只入队，worker 单线程消费。</summary>
internal static class MemoryEmbeddingIndex
{
    public const int RrfK = 60;      // RRF 常数（Cormack 2009，业界默认）
    public const int VectorTake = 20; // 向量侧候选数
    /// <summary>
    /// Applied in NearestIds before the top-take cut unless includeBelowThreshold is set.
    /// </summary>
    public const float MinCosine = 0.42f; // v5.1 F12：余弦下限（Top-K 前先过滤；弱语义把 RRF/MMR 噪声一起抬高）
    private const int CandidateCap = 2000; // 候选集上限（ORDER BY importance/pinned DESC，免全表扫+全量反序列化）
    /// <summary>
    /// Texts for both stored memories and queries are cut to their first 1000 characters, so a
    /// 1500-character memory is embedded from characters 0–999 only.
    /// </summary>
    private const int EmbedCharLimit = 1000;
    private const int MaxConsecutiveFailures = 5;
    /// <summary>
    /// Holds 0 until EnsureWorker flips it to 1, and nothing resets it, so at most one worker loop
    /// starts per process.
    /// </summary>
    private static int _workerStarted;
    private static int _inFlight;          // 已出队、正在 EmbedOne 的条数
    /// <summary>
    /// Failure streak of the worker; Enqueue and Backfill read it to decide whether to feed the
    /// queue.
    /// </summary>
    private static int _consecutiveFailures;

    /// <summary>队列剩余 + 正在处理中的条数。WaitForIdleAsync 改为查此值——
    /// worker 的 `foreach (var job in Queue.Reader.ReadAllAsync())` 会把条目立刻出队再算向量，
    /// 出队→落库中间窗口 Reader.Count==0 就假性放行，WaitForIdleAsync 退化为"队列空"而非"真正完成"。</summary>
    public static int PendingCount => Queue.Reader.Count + Volatile.Read(ref _inFlight);

    private readonly record struct EmbedJob(long Id, string Text);

    /// <summary>
    /// Capacity 512 with DropOldest: writing to a full queue evicts the oldest pending job instead
    /// of failing, and that memory keeps its old or NULL vector until a later Backfill selects it
    /// again.
    /// </summary>
    private static readonly Channel<EmbedJob> Queue = Channel.CreateBounded<EmbedJob>(
        new BoundedChannelOptions(512) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    /// <summary>M4：写记忆时入队（非阻塞；队列满则丢弃最旧——丢一条向量不丢正文）。
    /// 空白/id<=0 忽略。</summary>
    public static void Enqueue(long id, string text)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(text)) return;
        // After 5 failures in a row, Enqueue and Backfill stop feeding the queue. One later
        // success in the worker, or a working embedder at Backfill's probe, resets the count to 0.
        if (Volatile.Read(ref _consecutiveFailures) >= MaxConsecutiveFailures) return; // embedder 不可用就不再消耗 CPU
        var t = text.Length > EmbedCharLimit ? text[..EmbedCharLimit] : text;
        EnsureWorker();
        Queue.Writer.TryWrite(new EmbedJob(id, t));
    }

    private static void EnsureWorker()
    {
        // CompareExchange lets only the first of several concurrent callers start the loop.
        if (Interlocked.CompareExchange(ref _workerStarted, 1, 0) != 0) return;
        // Fire-and-forget; the writer is never completed in this class, so ReadAllAsync keeps
        // waiting for new jobs.
        _ = Task.Run(WorkerLoopAsync);
    }

    private static async Task WorkerLoopAsync()
    {
        await foreach (var job in Queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // Raised before embedding and lowered in finally, so PendingCount stays above zero
            // from dequeue until the database write ends.
            Interlocked.Increment(ref _inFlight);
            try
            {
                // Any success resets the streak to 0; a false result or an exception adds one.
                if (EmbedOne(job)) Volatile.Write(ref _consecutiveFailures, 0);
                else Interlocked.Increment(ref _consecutiveFailures);
            }
            catch { Interlocked.Increment(ref _consecutiveFailures); }
            finally { Interlocked.Decrement(ref _inFlight); }
        }
    }

    /// <summary>算一条 embedding 并写库。embedder 不可用/算不出 → 返回 false（不落空值，保留 NULL 以便日后回填）。</summary>
    private static bool EmbedOne(EmbedJob job)
    {
        // A null or empty vector counts as a failure and leaves the row untouched.
        var v = EmbeddingService.EmbedLocal(job.Text);
        if (v == null || v.Length == 0) return false;
        var model = EmbeddingService.GetModelName();
        var blob = EmbeddingService.SerializeEmbedding(v);
        // The stored model name and dimension are what NearestIds and Backfill compare against to
        // decide whether this vector is still usable.
        MemoryDb.Execute(
            "UPDATE memories SET embedding=@e, embed_dim=@d, embed_model=@m WHERE id=@id",
            cmd =>
            {
                cmd.Parameters.AddWithValue("@e", blob);
                cmd.Parameters.AddWithValue("@d", v.Length);
                cmd.Parameters.AddWithValue("@m", model);
                cmd.Parameters.AddWithValue("@id", job.Id);
            });
        return true;
    }

    // 查询侧 embedding 超时化 + 等价查询缓存。
    // query 侧走同一把锁（`_queryGate`）串行化 embedder 调用（防上下文争用/双倍内存），
    // 且以 EmbedWaitMs 为上限——等不到锁就返回 null，调用方退回 FTS-only。
    // 同 query → 缓存 64 键（模型名 + query）。写入侧 Enqueue 走异步队列。
    public const int EmbedWaitMs = 1200; // query embedding 等锁上限（毫秒）
    private static readonly object _queryGate = new();            // query 侧 embedder 串行化
    private static readonly object _cacheLock = new();
    /// <summary>
    /// The dictionary and the insertion-order queue together form a first-in-first-out cache; both
    /// are only touched under _cacheLock.
    /// </summary>
    private static readonly Dictionary<string, float[]> _queryCache = new();
    private static readonly Queue<string> _queryOrder = new();
    private const int QueryCacheCap = 64;

    /// <summary>可测试计数器：EmbedQuery 真调用次数 / 缓存命中 / 超时降级次数。</summary>
    public static int QueryEmbedCalls => Volatile.Read(ref _embedCalls);
    public static int QueryCacheHits => Volatile.Read(ref _cacheHits);
    public static int QueryDegradedCount => Volatile.Read(ref _degraded);
    private static int _embedCalls, _cacheHits, _degraded;

    /// <summary>v5.9.1 测试：清空 query 侧缓存 + 计数器（不影响写入侧队列/库）。</summary>
    public static void ResetQueryCache()
    {
        lock (_cacheLock) { _queryCache.Clear(); _queryOrder.Clear(); }
        Interlocked.Exchange(ref _embedCalls, 0);
        Interlocked.Exchange(ref _cacheHits, 0);
        Interlocked.Exchange(ref _degraded, 0);
    }

    /// <summary>embedding(query) 外加超时围栏 + 等价查询缓存（见上方字段注释）。
    /// **超时返回 null、不挂调用线程**——调用方继续 FTS-only（v4.0 不变量：FTS 兜底永不减损）。
    /// 注：缓存键含模型名（换模型/改维度不串缓存）。</summary>
    public static float[]? EmbedQuery(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var t = text.Length > EmbedCharLimit ? text[..EmbedCharLimit] : text;
        // With model "m" and query "hi" the key is "m\nhi", so a model change never returns a
        // vector from the old model.
        var key = EmbeddingService.GetModelName() + "\n" + t; // 模型名入键：换模型/改维度自动分桶，不串味

        // 1) 缓存命中（同 query 多轮）→ 不再调真 embedder
        lock (_cacheLock)
        {
            if (_queryCache.TryGetValue(key, out var cached)) { Interlocked.Increment(ref _cacheHits); return cached; }
        }

        // 2) 串行化 embedder + 超时围栏
        if (!Monitor.TryEnter(_queryGate, EmbedWaitMs))
        {
            // TryEnter waits up to 1200 ms; if another query or Backfill's probe holds the gate
            // longer, the call counts as degraded and returns null.
            Interlocked.Increment(ref _degraded); // 挂起 embedder → 降级 FTS-only
            return null;
        }
        try
        {
            // double-checked（拿到锁后复查缓存，避免同 query 重复 embed）
            lock (_cacheLock) { if (_queryCache.TryGetValue(key, out var cached2)) { Interlocked.Increment(ref _cacheHits); return cached2; } }
            var v = EmbeddingService.EmbedLocal(t);
            // An empty result is neither cached nor counted, so the next identical query calls the
            // embedder again.
            if (v == null || v.Length == 0) return null;
            Interlocked.Increment(ref _embedCalls); // 真调用（非缓存命中、非超时降级）
            lock (_cacheLock)
            {
                // Keys are only inserted while holding _queryGate after a cache miss. When the
                // 65th distinct key arrives, the earliest inserted key is dequeued and removed.
                _queryCache[key] = v;
                _queryOrder.Enqueue(key);
                while (_queryOrder.Count > QueryCacheCap) _queryCache.Remove(_queryOrder.Dequeue());
            }
            return v;
        }
        finally { Monitor.Exit(_queryGate); }
    }

    /// <summary>候选集向量相似度。
    /// 过滤：kind=0 · is_archived=0 · 同模型+等维 · 作用域/标签/日期。
    /// 返回 id+cosine，降序，取前 take。查询向量由调用方先算好传入。</summary>
    public static List<(long Id, float Cosine)> NearestIds(SqliteConnection conn, float[] queryVec,
        string? sessionId, string? project, IReadOnlyCollection<string>? tags = null,
        MemoryScope? scope = null, DateTime? dateFrom = null, DateTime? dateTo = null, int take = VectorTake,
        bool includeBelowThreshold = false)
    {
        var result = new List<(long Id, float Cosine)>();
        // An empty query vector or a non-positive take returns an empty list without touching the
        // database.
        if (queryVec.Length == 0 || take <= 0) return result;

        // 作用域子句（与 FTS 侧保持同语义）
        var scopeClause = new System.Text.StringBuilder();
        // With no scope, rows from the current session, the current project or global scope are
        // all allowed.
        if (scope == MemoryScope.Session) scopeClause.Append(" AND scope='session' AND session_id=@sid");
        else if (scope == MemoryScope.Project) scopeClause.Append(" AND scope='project' AND project=@proj");
        else if (scope == MemoryScope.Global) scopeClause.Append(" AND scope='global'");
        else scopeClause.Append(" AND (scope='session' AND session_id=@sid OR scope='project' AND project=@proj OR scope='global')");

        using var cmd = conn.CreateCommand();

        if (tags is { Count: > 0 })
        {
            int pi = 0;
            scopeClause.Append(" AND (");
            foreach (var tag in tags)
            {
                if (pi > 0) scopeClause.Append(" OR ");
                // Spaces are stripped and commas added at both ends of the stored tags, so tags
                // "a, b" become ",a,b,", which matches the pattern "%,b,%" for tag b; several tags
                // are OR-ed.
                scopeClause.Append($"(',' || REPLACE(tags,' ','') || ',') LIKE @ftag{pi}");
                cmd.Parameters.AddWithValue($"@ftag{pi}", "%," + tag + ",%");
                pi++;
            }
            scopeClause.Append(')');
        }
        // Bounds are converted to UTC round-trip strings and compared as text against updated_at.
        if (dateFrom.HasValue) { scopeClause.Append(" AND updated_at >= @ffrom"); cmd.Parameters.AddWithValue("@ffrom", dateFrom.Value.ToUniversalTime().ToString("o")); }
        if (dateTo.HasValue) { scopeClause.Append(" AND updated_at <= @fto"); cmd.Parameters.AddWithValue("@fto", dateTo.Value.ToUniversalTime().ToString("o")); }

        // The ordering keeps pinned, important and often-used rows when the 2000-row cap cuts the
        // set; cosine is computed in memory only afterwards.
        cmd.CommandText = $@"SELECT id, embedding, embed_dim FROM memories
                WHERE kind=0 AND is_archived=0
                  AND embedding IS NOT NULL AND embed_dim=@qdim AND embed_model=@model
                  {scopeClause}
                ORDER BY is_pinned DESC, importance DESC, access_count DESC
                LIMIT @cap";
        cmd.Parameters.AddWithValue("@qdim", queryVec.Length);
        cmd.Parameters.AddWithValue("@model", EmbeddingService.GetModelName()); // 模型不一致的向量不可混比
        // @sid and @proj are added only for the scopes whose clause references them; a null id
        // becomes an empty string.
        if (scope is null or MemoryScope.Session) cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        if (scope is null or MemoryScope.Project) cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@cap", CandidateCap);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var blob = reader["embedding"] as byte[];
            if (blob == null || blob.Length == 0) continue;
            var v = EmbeddingService.DeserializeEmbedding(blob);
            // Skips blobs that deserialize to a different length even though embed_dim matched.
            if (v.Length != queryVec.Length) continue; // blob 损坏保护
            var id = reader.GetInt64(0);
            result.Add((id, EmbeddingService.CosineSimilarity(queryVec, v)));
        }
        if (includeBelowThreshold) return result.OrderByDescending(h => h.Cosine).Take(take).ToList();
        // With cosines 0.9, 0.5 and 0.4 and take 2, the result is 0.9 then 0.5; 0.4 is below 0.42
        // and is dropped first.
        return result.Where(h => h.Cosine >= MinCosine).OrderByDescending(h => h.Cosine).Take(take).ToList();
    }

    /// <summary>M4：向量缺失时的回填。
    /// 选「embedding 为空 或 embed_model 与当前不符/embed_dim 与当前维不符」的记忆入队。
    /// 纯复用入队→同队列→同 embedder，M4 不增额外算力峰值。</summary>
    public static int Backfill(int limit = 200)
    {
        // While the streak is at its limit nothing is queued, so a direct embedder call decides
        // whether to clear it.
        if (Volatile.Read(ref _consecutiveFailures) >= MaxConsecutiveFailures)
        {
            // No job runs while the queue is not fed, so the embedder itself is asked whether it works again.
            if (EmbeddingService.EmbedLocal("维度探针") is not { Length: > 0 }) return 0;
            Volatile.Write(ref _consecutiveFailures, 0);
        }
        // The dimension comes through EmbedQuery, so it may be a cached vector; a gate timeout
        // yields null, then 0, and nothing is backfilled.
        var curDim = EmbedQuery("维度探针")?.Length ?? 0; // 维度探针
        if (curDim <= 0) return 0; // embedder 不可用 → 不回填

        var toEnqueue = new List<(long id, string text)>();
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id, content FROM memories
                    WHERE kind=0 AND is_archived=0
                      AND (embedding IS NULL OR embed_model<>@model OR embed_dim<>@dim)
                    ORDER BY importance DESC, updated_at DESC
                    LIMIT @lim";
            cmd.Parameters.AddWithValue("@model", EmbeddingService.GetModelName());
            cmd.Parameters.AddWithValue("@dim", curDim);
            cmd.Parameters.AddWithValue("@lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read())
                toEnqueue.Add((r.GetInt64(0), r.IsDBNull(1) ? "" : r.GetString(1)));
        }
        catch { return 0; }

        foreach (var (id, content) in toEnqueue) Enqueue(id, content);
        // Returns the number of rows selected; Enqueue may still skip some of them, for example
        // blank texts.
        return toEnqueue.Count;
    }

    /// <summary>v5.9.1：测试/运维——等 worker 把所有待写 embedding 都消化完。timeoutMs 到点返回 false。</summary>
    public static async Task<bool> WaitForIdleAsync(int timeoutMs = 30000)
    {
        // TickCount64 is a monotonic millisecond counter, so clock changes do not move the
        // deadline.
        var deadline = Environment.TickCount64 + timeoutMs;
        while (PendingCount > 0)
        {
            if (Environment.TickCount64 > deadline) return false;
            // Polls every VectorTake milliseconds, that is 20 ms, until the queue is empty and no
            // job is in flight.
            await Task.Delay(MemoryEmbeddingIndex.VectorTake).ConfigureAwait(false);
        }
        return true;
    }
}
