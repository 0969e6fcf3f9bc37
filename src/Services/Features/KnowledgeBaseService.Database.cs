using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库服务
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService
    {
        // ==================== 引用目标核验 ====================

        /// <summary>解析「这个锚点点下去要去哪」。出错的普遍答案是个不存在的页码（正文 S3）。</summary>
        public bool TryGetCitationTarget(long itemId, long? chunkId, out CitationTarget target, out string reason)
        {
            // Both outputs are cleared first so that every return path leaves them defined; on
            // success reason stays null.
            target = null;
            reason = null;
            // AUTOINCREMENT ids start at 1, so a zero or negative id cannot name a row and is
            // rejected without opening a connection.
            if (itemId <= 0) { reason = "条目 ID 非法"; return false; }

            // 条目：锚点写的是 item id（W1 起正文锚点带完整 ID），先认回哪条、属于哪个缩放尺度、
            // 以及现在的标题。条目被删了 → 锚点必然是编的（重分块/删条目都会让旧引用变死）或过期。
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // Only item-level metadata is read here; page and character positions come from
                // the chunk query further down.
                cmd.CommandText =
                    @"SELECT scope_id, title, authors, year, source, content_hash, is_anchored,
                                          journal, volume_pages, doi, arxiv_id
                                    FROM knowledge_items WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", itemId);
                using var r = cmd.ExecuteReader();
                // No row means the id was deleted or never existed; target is still null at this
                // point, so the caller gets false with a reason.
                if (!r.Read())
                {
                    reason = $"条目 {itemId} 不存在（已删除，或锚点是编的）";
                    return false;
                }
                // Nullable text columns become empty strings; title is read directly because the
                // schema declares it NOT NULL. QuoteHash starts as the item's content_hash, and
                // any nonzero is_anchored counts as true.
                target = new CitationTarget
                {
                    ItemId = itemId,
                    ScopeId = r.GetInt64(0),
                    Title = r.GetString(1),
                    Authors = r.IsDBNull(2) ? "" : r.GetString(2),
                    Year = r.IsDBNull(3) ? "" : r.GetString(3),
                    Source = r.IsDBNull(4) ? "" : r.GetString(4),
                    QuoteHash = r.IsDBNull(5) ? "" : r.GetString(5),
                    IsAnchored = !r.IsDBNull(6) && r.GetInt64(6) != 0,
                    Journal = r.IsDBNull(7) ? "" : r.GetString(7),
                    VolumePages = r.IsDBNull(8) ? "" : r.GetString(8),
                    Doi = r.IsDBNull(9) ? "" : r.GetString(9),
                    ArxivId = r.IsDBNull(10) ? "" : r.GetString(10),
                };
            }

            // With no chunk id the item-level target is the result; no page, character range or
            // chunk fields are filled.
            if (!chunkId.HasValue) return true;

            // 子块：锚点可能带块号；带块号就要核验块确实属于这个条目，且页码要读块自己的（块级出处）。
            using (var conn = OpenConnection())
            using (var cmd = conn.CreateCommand())
            {
                // The chunk's own item_id is selected so the next step can confirm the anchor's
                // item and chunk agree.
                cmd.CommandText =
                    @"SELECT item_id, page_start, page_end, char_start, char_end, content
                                    FROM knowledge_chunks WHERE id = @cid";
                cmd.Parameters.AddWithValue("@cid", chunkId.Value);
                using var r = cmd.ExecuteReader();
                // A missing chunk fails the whole lookup, and the item target built above is
                // discarded so a false result never comes with a partly filled target.
                if (!r.Read())
                {
                    reason = $"子块 {chunkId} 不存在（重分块后旧锚点必然这样）";
                    target = null;
                    return false;
                }
                // Ownership check. For example, if chunk 42 belongs to item 7 but the anchor names
                // item 9, the result is false and the reason names both 7 and 9. A NULL item_id
                // skips this check.
                if (!r.IsDBNull(0) && r.GetInt64(0) != itemId)
                {
                    reason = $"子块 {chunkId} 属于条目 {r.GetInt64(0)}，不是锚点写的 {itemId}";
                    target = null;
                    return false;
                }
                // ChunkId is set only after the chunk passed the ownership check.
                target.ChunkId = chunkId;
                // W2 起页码取块级（块跨页时才准）；块上没有就是 null。
                target.PageStart = r.IsDBNull(1) ? null : r.GetInt32(1);
                // Page bounds stay null when the chunk has none, so a missing page never turns
                // into a real page number.
                target.PageEnd = r.IsDBNull(2) ? null : r.GetInt32(2);
                // Character offsets use -1 rather than null to mark a missing value; callers must
                // treat negative offsets as absent.
                target.CharStart = r.IsDBNull(3) ? -1 : r.GetInt32(3);
                target.CharEnd = r.IsDBNull(4) ? -1 : r.GetInt32(4);
                // 块文本的指纹：和锚点写的 qh 比，比的是「这段话还是当年那段吗」
                target.QuoteHash = Sha256Short(r.IsDBNull(5) ? "" : r.GetString(5));
            }
            return true;
        }

        /// <summary>批量核验条目是否存在（参考文献列表用）。</summary>
        public HashSet<long> FilterExistingItemIds(IEnumerable<long> itemIds)
        {
            // Non-positive ids are dropped and duplicates removed, so the result is a subset of
            // the valid distinct ids passed in.
            var ids = itemIds.Where(i => i > 0).Distinct().ToList();
            var exists = new HashSet<long>();
            // Empty or all-invalid input returns an empty set without opening a connection.
            if (ids.Count == 0) return exists;
            using var conn = OpenConnection();
            // Ids go in batches of 900 so each statement stays under SQLite's limit on bound
            // parameters; 2,000 ids become batches of 900, 900 and 200.
            for (int i = 0; i < ids.Count; i += 900)
            {
                var batch = ids.GetRange(i, Math.Min(900, ids.Count - i));
                using var cmd = conn.CreateCommand();
                // Placeholders @p0 … @pN-1 are rebuilt for each batch on a fresh command, so names
                // never clash across batches.
                var ph = new string[batch.Count];
                for (int k = 0; k < batch.Count; k++) ph[k] = "@p" + k.ToString(CultureInfo.InvariantCulture);
                // Ids with no row are simply not returned, so the set holds the input ids that
                // exist.
                cmd.CommandText = "SELECT id FROM knowledge_items WHERE id IN (" + string.Join(",", ph) + ")";
                for (int k = 0; k < batch.Count; k++) cmd.Parameters.AddWithValue(ph[k], batch[k]);
                using var r = cmd.ExecuteReader();
                while (r.Read()) exists.Add(r.GetInt64(0));
            }
            // The result is the union over all batches.
            return exists;
        }

        /// <summary>批量取条目基本信息，用于参考文献列表（出处列）。
        /// 注意：<see cref="CitationTarget.PageStart"/> 不从这里填——它属于子块（W2 起，条目级页码已废弃，恒为 null）。</summary>
        public Dictionary<long, CitationTarget> LoadReferenceTargets(IEnumerable<long> itemIds)
        {
            var result = new Dictionary<long, CitationTarget>();
            // Same filtering as FilterExistingItemIds: positive, distinct ids only.
            var ids = itemIds.Where(i => i > 0).Distinct().ToList();
            // Empty input returns an empty dictionary without opening a connection.
            if (ids.Count == 0) return result;
            using var conn = OpenConnection();
            // Batches of 900 ids, as in FilterExistingItemIds, to stay within SQLite's
            // bound-parameter limit.
            for (int i = 0; i < ids.Count; i += 900)
            {
                var batch = ids.GetRange(i, Math.Min(900, ids.Count - i));
                using var cmd = conn.CreateCommand();
                var ph = new string[batch.Count];
                for (int k = 0; k < batch.Count; k++) ph[k] = "@p" + k.ToString(CultureInfo.InvariantCulture);
                cmd.CommandText =
                    @"SELECT id, scope_id, title, authors, year, journal, volume_pages, doi, arxiv_id
                                    FROM knowledge_items WHERE id IN (" + string.Join(",", ph) + ")";
                // Parameters are bound by the same placeholder names built for this batch.
                for (int k = 0; k < batch.Count; k++) cmd.Parameters.AddWithValue(ph[k], batch[k]);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // Ids not found get no key in the dictionary. Source, QuoteHash, IsAnchored,
                    // chunk and page fields are not filled, unlike TryGetCitationTarget.
                    result[r.GetInt64(0)] = new CitationTarget
                    {
                        ItemId = r.GetInt64(0),
                        ScopeId = r.GetInt64(1),
                        Title = r.IsDBNull(2) ? "" : r.GetString(2),
                        Authors = r.IsDBNull(3) ? "" : r.GetString(3),
                        Year = r.IsDBNull(4) ? "" : r.GetString(4),
                        Journal = r.IsDBNull(5) ? "" : r.GetString(5),
                        VolumePages = r.IsDBNull(6) ? "" : r.GetString(6),
                        Doi = r.IsDBNull(7) ? "" : r.GetString(7),
                        ArxivId = r.IsDBNull(8) ? "" : r.GetString(8),
                    };
                }
            }
            return result;
        }

        /// <summary>短哈希：指纹不需要全长，够消歧即可。</summary>
        public static string Sha256Short(string text)
        {
            // Null or empty text returns an empty string without hashing.
            if (string.IsNullOrEmpty(text)) return "";
            // The text is UTF-8 encoded and hashed with SHA-256; only the first 8 of the 32 digest
            // bytes are kept.
            byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            var sb = new StringBuilder(16);
            // Each byte becomes two lowercase hex digits, so the result is 16 characters; a digest
            // starting 0x0A 0xFF gives "0aff…".
            for (int i = 0; i < 8; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        public string FeatureId => "knowledge_base";
        
        // 线程安全单例
        public static KnowledgeBaseService Instance
        {
            get
            {
                // The lock makes lazy creation happen once across threads; the first caller pays
                // for opening and migrating the database.
                lock (_instanceLock)
                {
                    // Instances built with the public constructor are not stored here; only this
                    // getter fills _instanceCache.
                    return _instanceCache ?? (_instanceCache = new KnowledgeBaseService(true));
                }
            }
        }

        /// <summary>条目变更广播。</summary>
        public static event Action ItemsChanged;
        /// <summary>
        /// The null-conditional makes raising with no subscribers a no-op; handlers run
        /// synchronously on the calling thread.
        /// </summary>
        internal static void NotifyItemsChanged() => ItemsChanged?.Invoke();

        /// <summary>清缓存。</summary>
        public static void InvalidateCache()
        {
            // Both cache fields are reset together under _cacheLock, so another thread holding
            // that lock never sees only one of them cleared.
            lock (_cacheLock) { _cachedItems = null; _cacheTime = DateTime.MinValue; }
        }
        /// <summary>
        /// Chains to the private constructor, so a directly built instance opens and migrates the
        /// same database file but is not cached as Instance.
        /// </summary>
        public KnowledgeBaseService() : this(false) { }

        private KnowledgeBaseService(bool _)
        {
            // The path comes from DataDirConfig; its folder is created because SQLite will not
            // create missing parent directories.
            string dbPath = DataDirConfig.GetPath("knowledge.db");
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
            _db = new KnowledgeDbContext(dbPath);
            // Schema setup must finish before the pruning step, which queries the tables it
            // creates.
            InitDatabase();
            PruneOrphanLiteratureRows();
        }

        /// <summary>
        /// Each call returns a new connection that the caller must dispose.
        /// </summary>
        private SqliteConnection OpenConnection() => _db.OpenConnection();
        /// <summary>
        /// Gives the literature code in this class the same connection factory under internal
        /// access.
        /// </summary>
        internal SqliteConnection OpenConnectionForLiterature() => OpenConnection();

        /// <summary>带 BEGIN IMMEDIATE 的事务：并发写拿不到写锁就明确报 busy（5s 忙等），不在事务中途失败。
        /// 并发评审场景下，多实例/多线程写同一个库时常见。</summary>
        private void RunInTransaction(Action<SqliteConnection, SqliteCommand> action)
        {
            // 1) BEGIN 这一步也要重试：IMMEDIATE 事务在抢锁期间会绕过 busy_timeout 直接
            //    返回 "database is locked"（WAL 升级路径的老毛病）。扫描/写库并发时尤其容易撞上。
            for (int beginAttempt = 1; ; beginAttempt++)
            {
                // A new connection is opened on each attempt, and the using declarations dispose
                // it at the end of that iteration, including on continue.
                using var conn = OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "BEGIN IMMEDIATE";
                // Transient errors on BEGIN are retried: after the first failure it waits 100 ms,
                // after the second 200 ms, and a third failure escapes because the filter requires
                // beginAttempt < 3. Non-transient errors escape at once.
                try { cmd.ExecuteNonQuery(); }
                catch (SqliteException begex) when (beginAttempt < 3 && IsTransientProbeError(begex))
                {
                    System.Threading.Thread.Sleep(100 * beginAttempt);
                    continue; // 用新连接重开事务（半开的连接不能复用来发 ROLLBACK）
                }

                try
                {
                    // The action runs inside the open transaction on the same connection and
                    // command and may change CommandText and parameters; COMMIT then reuses that
                    // command.
                    action(conn, cmd);
                    cmd.CommandText = "COMMIT";
                    cmd.ExecuteNonQuery();
                    // break leaves the retry loop only after a successful COMMIT; a failure once
                    // BEGIN succeeded is never retried.
                    break;
                }
                catch
                {
                    // Failures in the action or in COMMIT both roll back, and the original
                    // exception is rethrown.
                    cmd.CommandText = "ROLLBACK";
                    try { cmd.ExecuteNonQuery(); } catch { /* 连接本就不健康时保留原异常 */ }
                    throw;
                }
            }
        }
        
        /// <summary>
        /// 初始化数据库 - 使用常规表操作方式 - 线程安全（双重检查锁定）
        /// 
        /// schema 版本（一处写死，不要再散落字面量）：
        /// 1 初始 → 5 level 列 → 6 回填 anchored-placeholder item_type → 7 知识库稳定性重建
        /// → 8 知识库内容清理：移除空工具条目，补齐 quality_status 并把确凿降级项物化为 quarantined
        /// → 9 文献库/知识库分层（新表 + knowledge_items 新列）。
        /// 旧库打开即自动迁到 9，不需要用户做任何事（幂等，可重开）。
        /// </summary>
        private void InitDatabase()
        {
            // The lock is keyed by database path, so services opening the same file serialize
            // setup while different files do not block each other.
            lock (_initLocks.GetOrAdd(_db.DbPath, _ => new object()))
            {
                // 瞬态的 SQLITE_BUSY 多半来自同时启动的 MCP 服务/other 实例抢 WAL 锁，
                // 等一下再试几次，比直接给坏库档案好。
                for (var attempt = 1; ; attempt++)
                {
                    try
                    {
                        // The version returned here decides whether InitializeSchema backs up and
                        // migrates from v8.
                        int foundVersion = QuarantineLegacyDatabase();
                        InitializeSchema(foundVersion);
                        // Success returns from both the retry loop and the lock.
                        return;
                    }
                    catch (SqliteException ex) when (attempt < 3 && IsTransientProbeError(ex))
                    {
                        // Transient errors wait 150 ms, then 300 ms; on the third attempt the
                        // filter fails and the error falls to the next catch.
                        System.Threading.Thread.Sleep(150 * attempt);
                    }
                    catch (SqliteException ex)
                    {
                        // Non-transient or repeated errors are wrapped with the file path and
                        // SQLite error code, keeping the original as the inner exception.
                        throw new InvalidOperationException(
                            $"知识库初始化失败：{_db.DbPath}（SQLite #{ex.SqliteErrorCode}: {ex.Message}）。" +
                            $"请确认该文件未被其它进程占用、且数据目录可写；文件没有被改名或删除。", ex);
                    }
                }
            }
        }

        /// <summary>
        /// 建 v9 schema 并写入版本号。从 v8 打开的旧库先备份，建表后再迁到 v9。
        /// </summary>
        private void InitializeSchema(int foundVersion)
        {
            // The backup is taken before this method touches the schema, so it holds the v8 state.
            if (foundVersion == 8)
                BackupBeforeV9Migration();

            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();

            // journal_mode=WAL is stored in the database file; busy_timeout, synchronous and
            // foreign_keys apply to this connection, so cascades here rely on foreign_keys=ON
            // being set.
            cmd.CommandText = @"PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000; PRAGMA wal_autocheckpoint=1000; PRAGMA foreign_keys=ON;";
            cmd.ExecuteNonQuery();

            // CREATE TABLE IF NOT EXISTS leaves existing tables as they are and adds no columns to
            // them; that is why a v8 database still needs MigrateV8ToV9 after this script.
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS knowledge_meta (
                    key   TEXT PRIMARY KEY,
                    value TEXT NOT NULL
                );

                CREATE TABLE IF NOT EXISTS knowledge_scopes (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    key            TEXT NOT NULL UNIQUE,
                    name           TEXT NOT NULL,
                    chunk_policy   TEXT NOT NULL DEFAULT 'general',
                    graph_enabled  INTEGER NOT NULL DEFAULT 0,
                    top_k          INTEGER NOT NULL DEFAULT 5,
                    rerank_enabled INTEGER NOT NULL DEFAULT 0,
                    sort_order     INTEGER NOT NULL DEFAULT 0
                );

                CREATE TABLE IF NOT EXISTS knowledge_items (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    scope_id       INTEGER NOT NULL,
                    title          TEXT NOT NULL,
                    type           TEXT NOT NULL DEFAULT 'concept' COLLATE NOCASE,
                    content        TEXT NOT NULL DEFAULT '',
                    page_spans     TEXT NOT NULL DEFAULT '',
                    summary        TEXT DEFAULT '',
                    authors        TEXT DEFAULT '',
                    source         TEXT DEFAULT '',
                    year           TEXT DEFAULT '',
                    doi            TEXT DEFAULT '',
                    journal        TEXT DEFAULT '',
                    volume_pages   TEXT DEFAULT '',
                    arxiv_id       TEXT DEFAULT '',
                    -- W3：上面四列（连同 year）每个值的出处，编码见 KnowledgeMetaProvenance。
                    -- 故意不进三个投影：出处是我们写入时算的，让调用方把它带回来再写回去，
                    -- 就等于允许一份过期的出处声称一个新值的来源。读它只能走 GetItemMetaProvenance。
                    meta_provenance TEXT NOT NULL DEFAULT '',
                    tags           TEXT DEFAULT '[]',
                    is_anchored    INTEGER NOT NULL DEFAULT 0,
                    category_path  TEXT DEFAULT '',
                    file_path      TEXT DEFAULT '',
                    content_hash   TEXT NOT NULL DEFAULT '',
                    embedding      BLOB,
                    embedding_model TEXT,
                    quality_status TEXT NOT NULL DEFAULT '',
                    quality_reason TEXT NOT NULL DEFAULT '',
                    summary_status TEXT NOT NULL DEFAULT '',
                    -- v9：文献库/知识库分层。item_kind 是工作台归属（literature/note/excerpt/document/concept），
                    -- 与 type（Literature/Document/Concept）并存：type 保留给旧代码与兼容查询。
                    item_kind        TEXT NOT NULL DEFAULT '',
                    reading_status   TEXT NOT NULL DEFAULT 'unread',
                    rating           INTEGER NOT NULL DEFAULT 0,
                    citation_key     TEXT NOT NULL DEFAULT '',
                    abstract         TEXT NOT NULL DEFAULT '',
                    url              TEXT NOT NULL DEFAULT '',
                    accessed_at      TEXT,
                    literature_meta_json TEXT NOT NULL DEFAULT '',
                    primary_source_id INTEGER NOT NULL DEFAULT 0,
                    created_at     TEXT NOT NULL,
                    updated_at     TEXT NOT NULL,
                    FOREIGN KEY (scope_id) REFERENCES knowledge_scopes(id)
                );

                CREATE TABLE IF NOT EXISTS knowledge_chunks (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    item_id     INTEGER NOT NULL,
                    scope_id    INTEGER NOT NULL,
                    parent_id   INTEGER,
                    chunk_index INTEGER NOT NULL,
                    content     TEXT NOT NULL,
                    embedding   BLOB,
                    embedding_q8 BLOB,
                    embedding_model TEXT,
                    -- W2 起这四列是引用溯源的立足点：页码只对分页格式（PDF）成立，
                    -- 字符区间对任何格式都成立。NULL = 这份来源给不出页码，不是「第 1 页」。
                    page_start  INTEGER,
                    page_end    INTEGER,
                    char_start  INTEGER,
                    char_end    INTEGER,
                    token_count INTEGER NOT NULL DEFAULT 0,
                    FOREIGN KEY (item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE,
                    FOREIGN KEY (parent_id) REFERENCES knowledge_chunks(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS knowledge_relations (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    source_id     INTEGER NOT NULL,
                    target_id     INTEGER NOT NULL,
                    relation_type TEXT NOT NULL,
                    origin        TEXT NOT NULL DEFAULT 'manual',
                    confidence    REAL,
                    created_at    TEXT NOT NULL DEFAULT '',
                    FOREIGN KEY (source_id) REFERENCES knowledge_items(id) ON DELETE CASCADE,
                    FOREIGN KEY (target_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS knowledge_item_tags (
                    item_id INTEGER NOT NULL,
                    tag     TEXT NOT NULL,
                    PRIMARY KEY (item_id, tag),
                    FOREIGN KEY (item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );

                -- W5：Wiki 页面身份。正文仍是 wiki 目录下的 .md（派生产物），这张表回答
                -- 「这一页是谁、从哪些条目来、还新不新」。以前检索拿页面名的负 hash 当 ItemId，
                -- 既可能撞号也拿不去 GetItem，页脚来源只写「等 N 条」更无法反查。
                -- item_id 故意不设外键：0 表示没有单一条目来源（分类页/索引页），而来源条目被删时
                -- 页面身份要留着并如实显示「条目已不存在」（与 citations 的 live=false 同口径），
                -- 级联删掉等于把「这句话曾经有出处」这件事一起抹了。
                CREATE TABLE IF NOT EXISTS wiki_pages (
                    id              INTEGER PRIMARY KEY AUTOINCREMENT,
                    slug            TEXT NOT NULL UNIQUE,
                    kind            TEXT NOT NULL,
                    title           TEXT NOT NULL,
                    item_id         INTEGER NOT NULL DEFAULT 0,
                    source_item_ids TEXT NOT NULL DEFAULT '',
                    scope_keys      TEXT NOT NULL DEFAULT '',
                    content_hash    TEXT NOT NULL DEFAULT '',
                    source_hash     TEXT NOT NULL DEFAULT '',
                    compiled_at     TEXT,
                    updated_at      TEXT NOT NULL,
                    UNIQUE (kind, title, item_id)
                );

                -- W6：未入库的外部文献（图谱上的灰节点）。参考文献里引了、但知识库没有这一篇时，
                -- 它不该进 knowledge_items——那会把「库里有什么」和「这篇论文引了什么」混成一谈，
                -- 还会污染检索、分区统计与质量判定。单独一张身份表：match_key 是归一化身份键
                -- （有 doi 用 doi，否则 标题|年份），同一篇被 100 条条目引用也只有一行。
                CREATE TABLE IF NOT EXISTS knowledge_external_refs (
                    id         INTEGER PRIMARY KEY AUTOINCREMENT,
                    match_key  TEXT NOT NULL,
                    doi        TEXT NOT NULL DEFAULT '',
                    title      TEXT NOT NULL DEFAULT '',
                    authors    TEXT NOT NULL DEFAULT '',
                    year       TEXT NOT NULL DEFAULT '',
                    journal    TEXT NOT NULL DEFAULT '',
                    raw_text   TEXT NOT NULL DEFAULT '',
                    created_at TEXT NOT NULL DEFAULT '',
                    updated_at TEXT NOT NULL DEFAULT ''
                );

                -- 灰边：库内条目 → 外部文献。evidence 是「凭什么」的落点：参考文献原文 + 解析出的字段
                -- + 为什么没匹配上库内条目（最佳候选是谁、差在哪）。用户拍板允许灰节点，
                -- 但每条灰边都要说清凭什么，所以写入方必须把这一列填满，不许拿空串糊过去。
                CREATE TABLE IF NOT EXISTS knowledge_external_citations (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    source_item_id INTEGER NOT NULL,
                    external_id    INTEGER NOT NULL,
                    confidence     REAL NOT NULL DEFAULT 0,
                    evidence       TEXT NOT NULL DEFAULT '',
                    origin         TEXT NOT NULL DEFAULT 'reference',
                    created_at     TEXT NOT NULL DEFAULT '',
                    FOREIGN KEY (source_item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE,
                    FOREIGN KEY (external_id) REFERENCES knowledge_external_refs(id) ON DELETE CASCADE
                );

                -- v9：文献库的收藏夹。parent_id 为空表示根收藏夹；
                -- 根级重名由应用层挡（SQLite 的 UNIQUE 把 NULL 视为互不相等，不能只靠约束）。
                CREATE TABLE IF NOT EXISTS literature_collections (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    name        TEXT NOT NULL,
                    parent_id   INTEGER,
                    sort_order  INTEGER NOT NULL DEFAULT 0,
                    created_at  TEXT NOT NULL,
                    UNIQUE (parent_id, name),
                    FOREIGN KEY (parent_id) REFERENCES literature_collections(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS literature_collection_items (
                    collection_id INTEGER NOT NULL,
                    item_id       INTEGER NOT NULL,
                    added_at      TEXT NOT NULL,
                    PRIMARY KEY (collection_id, item_id),
                    FOREIGN KEY (collection_id) REFERENCES literature_collections(id) ON DELETE CASCADE,
                    FOREIGN KEY (item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );

                -- 附件只存路径与哈希，不把 PDF 二进制塞进 SQLite。
                CREATE TABLE IF NOT EXISTS literature_attachments (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    item_id     INTEGER NOT NULL,
                    file_path   TEXT NOT NULL,
                    mime        TEXT NOT NULL DEFAULT '',
                    kind        TEXT NOT NULL DEFAULT 'pdf',
                    file_hash   TEXT NOT NULL DEFAULT '',
                    page_count  INTEGER NOT NULL DEFAULT 0,
                    created_at  TEXT NOT NULL,
                    FOREIGN KEY (item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS literature_annotations (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    item_id     INTEGER NOT NULL,
                    page        INTEGER,
                    quote       TEXT NOT NULL DEFAULT '',
                    note        TEXT NOT NULL DEFAULT '',
                    color       TEXT NOT NULL DEFAULT 'yellow',
                    char_start  INTEGER,
                    char_end    INTEGER,
                    created_at  TEXT NOT NULL,
                    FOREIGN KEY (item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );

                CREATE TABLE IF NOT EXISTS literature_annotation_rects (
                    id            INTEGER PRIMARY KEY AUTOINCREMENT,
                    annotation_id INTEGER NOT NULL,
                    x REAL NOT NULL, y REAL NOT NULL, w REAL NOT NULL, h REAL NOT NULL,
                    FOREIGN KEY (annotation_id) REFERENCES literature_annotations(id) ON DELETE CASCADE
                );
                CREATE INDEX IF NOT EXISTS idx_annotation_rects ON literature_annotation_rects(annotation_id);

                -- 笔记↔文献、笔记↔笔记。主来源另存 knowledge_items.primary_source_id 供列表快查；
                -- 多来源/一般关联放这张表，不把多值塞进主表。
                CREATE TABLE IF NOT EXISTS knowledge_links (
                    id             INTEGER PRIMARY KEY AUTOINCREMENT,
                    source_item_id INTEGER NOT NULL,
                    target_item_id INTEGER NOT NULL,
                    relation_type  TEXT NOT NULL DEFAULT 'derived_from',
                    created_at     TEXT NOT NULL,
                    UNIQUE (source_item_id, target_item_id, relation_type),
                    FOREIGN KEY (source_item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE,
                    FOREIGN KEY (target_item_id) REFERENCES knowledge_items(id) ON DELETE CASCADE
                );";
            // The whole multi-statement script runs in one call.
            cmd.ExecuteNonQuery();

            // Migration runs after the script so the new v9 tables already exist; it shares this
            // connection.
            if (foundVersion == 8)
                MigrateV8ToV9(conn);

            // Indexes, seed scopes, the search index and embedding invalidation all run before the
            // version row is written, so version 9 is stored only if every earlier step succeeded.
            EnsureIndexes(cmd);
            SeedScopes(cmd);
            EnsureSearchIndex(cmd);
            InvalidateStaleEmbeddings(cmd);

            // INSERT OR REPLACE overwrites any earlier schema_version row instead of failing on
            // the primary key.
            cmd.CommandText = @"INSERT OR REPLACE INTO knowledge_meta (key, value) VALUES ('schema_version', @v)";
            cmd.Parameters.AddWithValue("@v", 9.ToString());
            cmd.ExecuteNonQuery();
        }

        private void InvalidateStaleEmbeddings(SqliteCommand cmd)
        {
            // Stored vectors are compared with the embedding model currently configured.
            string currentModel = EmbeddingService.GetModelName();
            cmd.Parameters.Clear();
            // Item vectors from another model, or with no recorded model, are set to NULL but the
            // items are kept. COALESCE turns a NULL model into an empty string so it counts as a
            // mismatch.
            cmd.CommandText = @"UPDATE knowledge_items SET embedding = NULL, embedding_model = NULL
                                WHERE embedding IS NOT NULL AND COALESCE(embedding_model, '') <> @m";
            cmd.Parameters.AddWithValue("@m", currentModel);
            int staleItems = cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            // Chunks whose vectors came from another model are deleted outright rather than
            // cleared. If the model changes from A to B, items keep their rows without vectors,
            // while chunks embedded with A are removed.
            cmd.CommandText = @"DELETE FROM knowledge_chunks
                                WHERE embedding IS NOT NULL AND COALESCE(embedding_model, '') <> @m";
            cmd.Parameters.AddWithValue("@m", currentModel);
            int staleChunks = cmd.ExecuteNonQuery();

            // Once other models are gone, vectors of the current model are reconciled by byte
            // length.
            ConvergeVectorSpaces(cmd, currentModel);
        }

        /// <summary>
        /// One meta key per model name; a model named "m" maps to "vector_bytes:m".
        /// </summary>
        internal static string LiveVectorBytesKey(string model) => "vector_bytes:" + model;

        private (int BoundRows, int DeadSlotRows) ConvergeVectorSpaces(SqliteCommand cmd, string model)
        {
            // This reads the byte length registered for the model; 0 means none is registered.
            int liveBytes = ReadLiveVectorBytes(cmd, model);
            // With no registered length, nothing is purged and (0, 0) is returned.
            if (liveBytes <= 0)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"SELECT COUNT(DISTINCT LENGTH(embedding)) FROM knowledge_chunks
                                    WHERE embedding IS NOT NULL AND COALESCE(embedding_model, '') = @m";
                cmd.Parameters.AddWithValue("@m", model);
                Convert.ToInt32(cmd.ExecuteScalar());
                return (0, 0);
            }

            // Chunks, then items, go through PurgeOffSpaceRows with the registered length. Items
            // also pass their model column name, while chunks pass null.
            int boundRows = PurgeOffSpaceRows(cmd, model, liveBytes, "knowledge_chunks", null);
            int deadSlots = PurgeOffSpaceRows(cmd, model, liveBytes, "knowledge_items", "embedding_model");
            return (boundRows, deadSlots);
        }

        /// <summary>读当前模型登记的向量字节数；没有登记时返回 0。</summary>
        private static int ReadLiveVectorBytes(SqliteCommand cmd, string model)
        {
            // Parameters left by earlier statements on this shared command are cleared before
            // binding @k.
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT value FROM knowledge_meta WHERE key=@k";
            cmd.Parameters.AddWithValue("@k", LiveVectorBytesKey(model));
            // A missing row makes ExecuteScalar return null and the cast give null. That, or a
            // non-numeric value, fails TryParse and yields 0.
            return int.TryParse(cmd.ExecuteScalar() as string, out var v) ? v : 0;
        }
    }
}
