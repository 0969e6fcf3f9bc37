/*
 * Keeps the agent's memories in one SQLite file: it hands out connections, builds and upgrades the
 * schema on first use, and offers helpers to supersede rows, recover a damaged file and take
 * snapshots. Open runs a one-time Init, guarded by a lock and a double check, before it returns a
 * connection, so callers of Open and Execute find the tables, indexes, added columns and optional
 * full-text index already there. OverridePath and a successful TryRecover clear the ready flag, so
 * the next Open runs Init again. Init can run any number of times: it uses IF NOT EXISTS, column
 * probes and schema_meta flags to skip steps that are already done. Backups and evidence of
 * corruption are kept side by side in BackupDirectory.
 */
using Microsoft.Data.Sqlite;
using System.IO;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent;

public static class MemoryDb
{
    /// <summary>
    /// Guards both Init and OverridePath, so a path change cannot land in the middle of a running
    /// Init.
    /// </summary>
    private static readonly object _initLock = new();
    /// <summary>
    /// Volatile so that the read outside the lock in EnsureInitialized sees a true that another
    /// thread wrote under the lock.
    /// </summary>
    private static volatile bool _initialized;
    /// <summary>
    /// When set, Path returns this value instead of the file in the data directory.
    /// </summary>
    private static string? _overridePath;
    /// <summary>测试用：把记忆库指到指定文件。生产路径不受影响。</summary>
    public static void OverridePath(string path)
    {
        lock (_initLock)
        {
            _overridePath = path;
            // Clearing the flag makes the next Open run Init against the new file, which creates
            // its tables.
            _initialized = false;
        }
    }
    /// <summary>
    /// How many agent_memory-*.db snapshots TrimSnapshots leaves in place; corrupt-* folders are
    /// not counted.
    /// </summary>
    public const int BackupKeep = 7;
    private static readonly object _snapshotLock = new();
    /// <summary>
    /// The last stamp handed out for a snapshot name. It only moves forward; default means no
    /// snapshot has been taken in this process.
    /// </summary>
    private static DateTime _lastSnapshotStamp;
    /// <summary>
    /// Read again on every access, so an override applies to every connection opened after it is
    /// set.
    /// </summary>
    public static string Path => _overridePath
                                 ?? DataDirConfig.GetPath("agent_memory.db");

    /// <summary>
    /// The caller owns the returned open connection and must dispose it. The schema is in place
    /// before the first one is returned.
    /// </summary>
    public static SqliteConnection Open()
    {
        EnsureInitialized();
        var conn = new SqliteConnection($"Data Source={Path}");
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Each call opens and disposes its own connection, so separate Execute calls share no
    /// transaction. bind receives the command before it runs, which is where parameters are added.
    /// </summary>
    public static void Execute(string sql, Action<SqliteCommand>? bind = null)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        bind?.Invoke(cmd);
        cmd.ExecuteNonQuery();
    }

    private static void EnsureInitialized()
    {
        // Fast path without the lock once Init has finished.
        if (_initialized) return;
        lock (_initLock)
        {
            // Second check, so a thread that waited on the lock does not run Init again.
            if (_initialized) return;
            Init();
            // Set only after Init returns. If Init throws, the flag stays false and the next Open
            // tries again.
            _initialized = true;
        }
    }

    private static void Init()
    {
        // Path is expected to include a directory part; the directory is created so that SQLite
        // can create the file.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        using var conn = new SqliteConnection($"Data Source={Path}");
        conn.Open();
        using var cmd = conn.CreateCommand();

        // ── 基础表：kind/scope 是核心分层 ──
        cmd.CommandText = """
            PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;
            """;
        // WAL mode is stored in the file and lets readers continue while a write is in progress.
        // busy_timeout makes a locked database wait up to 5000 ms before an error; it and
        // synchronous apply only to this connection.
        cmd.ExecuteNonQuery();
        // kind separates soul rows (3 after migration) from facts (0); only kind 0 rows are
        // deduplicated further down. Timestamps are text, and the ISO "o" strings written in this
        // class sort in time order.
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS memories (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                kind INTEGER NOT NULL DEFAULT 0,
                scope TEXT NOT NULL DEFAULT 'global',
                session_id TEXT NOT NULL DEFAULT '',
                project TEXT NOT NULL DEFAULT '',
                type TEXT NOT NULL DEFAULT 'fact',
                key TEXT NOT NULL,
                content TEXT NOT NULL,
                tags TEXT DEFAULT '',
                source TEXT DEFAULT '',
                importance INTEGER DEFAULT 5,
                access_count INTEGER DEFAULT 0,
                last_access_at TEXT DEFAULT '',
                created_at TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                is_archived INTEGER DEFAULT 0,
                is_pinned INTEGER DEFAULT 0,
                content_hash TEXT DEFAULT ''
            );
            """;
        cmd.ExecuteNonQuery();

        // schema 版本：记录这个库做过哪些迁移
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS schema_meta (key TEXT PRIMARY KEY, value TEXT);
            """;
        cmd.ExecuteNonQuery();

        // 变更轨迹:不改 memories 表本身,只在旁边开一张只增不改的账。
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS memory_events (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                memory_id INTEGER NOT NULL,
                event TEXT NOT NULL,
                actor TEXT NOT NULL DEFAULT '',
                source TEXT DEFAULT '',
                before_hash TEXT DEFAULT '',
                after_hash TEXT DEFAULT '',
                payload TEXT DEFAULT '',
                session_id TEXT DEFAULT '',
                project TEXT DEFAULT '',
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_me_mem ON memory_events(memory_id, id);
            CREATE INDEX IF NOT EXISTS idx_me_time ON memory_events(created_at);

            CREATE TABLE IF NOT EXISTS memory_reviews (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                memory_a INTEGER NOT NULL,
                memory_b INTEGER NOT NULL,
                score REAL NOT NULL DEFAULT 0,
                reason TEXT DEFAULT '',
                status TEXT NOT NULL DEFAULT 'open',
                created_at TEXT NOT NULL,
                resolved_at TEXT DEFAULT '',
                UNIQUE(memory_a, memory_b)
            );
            CREATE INDEX IF NOT EXISTS idx_mr_status ON memory_reviews(status, id);

            CREATE TABLE IF NOT EXISTS session_compactions (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id TEXT NOT NULL DEFAULT '',
                trigger TEXT NOT NULL DEFAULT '',
                provider TEXT NOT NULL DEFAULT '',
                model TEXT DEFAULT '',
                summary TEXT DEFAULT '',
                tokens_before INTEGER DEFAULT 0,
                tokens_after INTEGER DEFAULT 0,
                shadowed_start INTEGER DEFAULT 0,
                shadowed_end INTEGER DEFAULT 0,
                kept_recent INTEGER DEFAULT 0,
                status TEXT DEFAULT 'ok',
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_sc_session ON session_compactions(session_id, id);
            CREATE INDEX IF NOT EXISTS idx_sc_time ON session_compactions(created_at);

            -- 缓存探针：记录每次请求的 prompt cache 命中/未命中，phase=post_compaction
            -- 表示压缩后的首个请求。用来验证“压缩后缓存能恢复”而不是只看 token 数。
            CREATE TABLE IF NOT EXISTS session_cache_probes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                session_id TEXT NOT NULL DEFAULT '',
                phase TEXT NOT NULL DEFAULT 'normal',
                hit_tokens INTEGER DEFAULT 0,
                miss_tokens INTEGER DEFAULT 0,
                cached_ratio REAL DEFAULT 0,
                gap_ms INTEGER DEFAULT 0,
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_scp_session ON session_cache_probes(session_id, id);
            CREATE INDEX IF NOT EXISTS idx_scp_phase ON session_cache_probes(phase, id);

            -- P7 dry-run：巩固建议表。只登记「本会合并」的对子，不改 memories。
            -- 不放进 memory_reviews：那些行会让 OpenMemoryIds 把双方踢出注入，
            -- 而 dry-run 的语义恰恰是「先观察，不动现状」。
            CREATE TABLE IF NOT EXISTS memory_consolidation_candidates (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                loser_id INTEGER NOT NULL,
                winner_id INTEGER NOT NULL,
                score REAL NOT NULL DEFAULT 0,
                reason TEXT DEFAULT '',
                status TEXT NOT NULL DEFAULT 'open',
                created_at TEXT NOT NULL,
                resolved_at TEXT DEFAULT ''
            );
            CREATE UNIQUE INDEX IF NOT EXISTS ux_mcc_open
                ON memory_consolidation_candidates(loser_id, winner_id) WHERE status='open';
            CREATE INDEX IF NOT EXISTS idx_mcc_status
                ON memory_consolidation_candidates(status, id);

            -- P9 检索可解释性：采样 trace。只做观测，失败不影响召回。
            CREATE TABLE IF NOT EXISTS memory_recall_traces (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                source TEXT NOT NULL DEFAULT 'sample',
                query TEXT NOT NULL DEFAULT '',
                session_id TEXT DEFAULT '',
                project TEXT DEFAULT '',
                payload TEXT DEFAULT '',
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_mrt_time ON memory_recall_traces(created_at);

            -- P11 晋升建议：session 记忆被反复召回后提示升到 project/global。
            CREATE TABLE IF NOT EXISTS memory_promotion_candidates (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                memory_id INTEGER NOT NULL,
                hit_count INTEGER NOT NULL DEFAULT 0,
                suggested_scope TEXT NOT NULL DEFAULT 'project',
                status TEXT NOT NULL DEFAULT 'tracking',
                created_at TEXT NOT NULL,
                last_hit_at TEXT DEFAULT '',
                resolved_at TEXT DEFAULT ''
            );
            CREATE INDEX IF NOT EXISTS idx_mpc_status ON memory_promotion_candidates(status, id);
            CREATE INDEX IF NOT EXISTS idx_mpc_memory ON memory_promotion_candidates(memory_id);
            """;
        // memory_reviews allows one row per ordered (memory_a, memory_b) pair. For consolidation
        // candidates, uniqueness is a partial index on open rows only, so a pair can be proposed
        // again after it is resolved.
        cmd.ExecuteNonQuery();

        // ── 迁移：旧 agent_memories 表 ──
        // soul 类型迁为 kind=3，其余为 0；作用域按 session/project 推出，已存在的 key 跳过。
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='agent_memories'";
        // ExecuteScalar returns null when no row matches, so a non-null result means the old table
        // exists.
        bool hasLegacy = cmd.ExecuteScalar() != null;
        bool migrated = false;
        if (hasLegacy)
        {
            cmd.CommandText = "SELECT value FROM schema_meta WHERE key='legacy_migrated'";
            // The flag is read only when the old table exists. Without it, migrated stays false
            // and the copy below is skipped anyway.
            migrated = cmd.ExecuteScalar()?.ToString() == "1";
        }

        // 列升级（兼容新旧库）
        foreach (var (col, def) in new[]
        {
            ("kind", "INTEGER DEFAULT 0"),
            ("scope", "TEXT DEFAULT 'global'"),
            ("tags", "TEXT DEFAULT ''"),
            ("source", "TEXT DEFAULT ''"),
            ("last_access_at", "TEXT DEFAULT ''"),
            ("is_pinned", "INTEGER DEFAULT 0"),
            ("content_hash", "TEXT DEFAULT ''"),
            ("project", "TEXT DEFAULT ''"),
            ("embedding", "BLOB"),
            ("embed_dim", "INTEGER DEFAULT 0"),
            ("embed_model", "TEXT DEFAULT ''"),
            ("superseded_by", "INTEGER DEFAULT 0"),
            ("superseded_at", "TEXT DEFAULT ''")
        })
            AddColumnIfMissing(cmd, "memories", col, def);
            // gap_ms 需要在 memories 表之外加到 cache_probes
        AddColumnIfMissing(cmd, "session_cache_probes", "gap_ms", "INTEGER DEFAULT 0");

        // Column upgrades run first, so that rows can be copied into a memories table that already
        // has every column. Scope is derived from the row: a non-empty session_id gives 'session',
        // otherwise a non-empty project gives 'project', otherwise 'global'. For example,
        // session_id 's1' with project 'p' becomes 'session'. Keys that already exist in memories
        // are skipped, so a retry does not duplicate rows.
        if (hasLegacy && !migrated)
        {
            try
            {
                cmd.CommandText = """
                    INSERT INTO memories
                        (kind, scope, session_id, project, type, key, content, importance,
                         access_count, created_at, updated_at, is_archived)
                    SELECT
                        CASE WHEN type='soul' THEN 3 ELSE 0 END,
                        CASE WHEN session_id<>'' THEN 'session' WHEN project<>'' THEN 'project' ELSE 'global' END,
                        session_id, project, type, key, content, importance,
                        access_count, created_at, updated_at, is_archived
                    FROM agent_memories
                    WHERE key NOT IN (SELECT key FROM memories);
                    """;
                cmd.ExecuteNonQuery();
                // Written only after the copy succeeds. If the copy throws, the catch leaves the
                // flag unset and the next Init tries again.
                cmd.CommandText = "INSERT OR REPLACE INTO schema_meta(key,value) VALUES('legacy_migrated','1')";
                cmd.ExecuteNonQuery();
            }
            catch { /* 旧表结构差异不致命,迁移失败就以新表为准 */ }
        }

        // These indexes come after the column upgrades because project and content_hash may be
        // missing from older files until AddColumnIfMissing adds them.
        cmd.CommandText = """
            CREATE INDEX IF NOT EXISTS idx_mem_kind ON memories(kind);
            CREATE INDEX IF NOT EXISTS idx_mem_scope ON memories(scope);
            CREATE INDEX IF NOT EXISTS idx_mem_session ON memories(session_id);
            CREATE INDEX IF NOT EXISTS idx_mem_project ON memories(project);
            CREATE INDEX IF NOT EXISTS idx_mem_type ON memories(type);
            CREATE INDEX IF NOT EXISTS idx_mem_key ON memories(key);
            CREATE INDEX IF NOT EXISTS idx_mem_hash ON memories(content_hash);
            """;
        cmd.ExecuteNonQuery();

        // 活跃 fact 去重：先把同一作用域、同一内容的重复未归档行收束为一条，再建唯一索引。
        try
        {
            // This pass runs once per file; the schema_meta flag records that it is done.
            cmd.CommandText = "SELECT value FROM schema_meta WHERE key='dedup_index_v1'";
            var dedupDone = cmd.ExecuteScalar()?.ToString() == "1";
            if (!dedupDone)
            {
                // 归档输家而不是删除,并把保留下来的那条写进 superseded_by。
                cmd.Parameters.Clear();
                // Every row archived by this statement gets the same superseded_at.
                cmd.Parameters.AddWithValue("@now", DateTime.UtcNow.ToString("o"));
                // Groups of active kind 0 rows with a non-empty hash share kind, scope,
                // session_id, project and content_hash. ROW_NUMBER keeps one row per group, ranked
                // by pinned, then importance, access_count, updated_at and id. Every other row is
                // archived, and superseded_by is set by a subquery with the same ordering.
                // Example: ids 4 and 9, both unpinned with importance 5, access counts 2 and 7:
                // row 9 is kept and row 4 gets superseded_by 9.
                cmd.CommandText = """
                    UPDATE memories
                    SET is_archived=1,
                        superseded_at=@now,
                        superseded_by=(
                          SELECT k.id FROM memories k
                          WHERE k.kind=memories.kind AND k.scope=memories.scope
                            AND k.session_id=memories.session_id AND k.project=memories.project
                            AND k.content_hash=memories.content_hash AND k.is_archived=0
                          ORDER BY k.is_pinned DESC, k.importance DESC,
                                   k.access_count DESC, k.updated_at DESC, k.id DESC
                          LIMIT 1
                        )
                    WHERE kind=0 AND is_archived=0 AND content_hash<>''
                      AND id NOT IN (
                        SELECT keep_id FROM (
                          SELECT id AS keep_id,
                                 ROW_NUMBER() OVER (
                                   PARTITION BY kind, scope, session_id, project, content_hash
                                   ORDER BY is_pinned DESC, importance DESC,
                                            access_count DESC, updated_at DESC, id DESC
                                 ) AS rn
                          FROM memories
                          WHERE kind=0 AND is_archived=0 AND content_hash<>''
                        ) WHERE rn=1
                      )
                    RETURNING id, superseded_by, content_hash;
                    """;
                // 每归档一条都记一笔事件,payload 里带上取代它的那条。
                var archived = new List<(long id, long winner, string hash)>();
                // All returned rows are collected before any event is written. A null winner
                // becomes 0 and a null hash becomes "".
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        archived.Add((r.GetInt64(0), r.IsDBNull(1) ? 0 : r.GetInt64(1),
                                      r.IsDBNull(2) ? "" : r.GetString(2)));
                // Removes @now so it does not carry over into later statements that reuse cmd.
                cmd.Parameters.Clear();
                foreach (var (mid, winner, hash) in archived)
                {
                    // A separate command for each event leaves cmd and its parameters untouched.
                    using var ev = conn.CreateCommand();
                    ev.CommandText = """
                        INSERT INTO memory_events
                            (memory_id,event,actor,source,before_hash,after_hash,payload,created_at)
                            VALUES (@mid,'archived','system','migration-dedup',@h,@h,@p,@at)
                        """;
                    ev.Parameters.AddWithValue("@mid", mid);
                    // before_hash and after_hash are the same because the content does not change;
                    // only the archive flag does.
                    ev.Parameters.AddWithValue("@h", hash);
                    // The JSON is built by hand. winner is a number, e.g.
                    // {"winner":9,"reason":"migration-dedup"}, and 0 when no winner was found.
                    ev.Parameters.AddWithValue("@p", $"{{\"winner\":{winner},\"reason\":\"migration-dedup\"}}");
                    ev.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
                    ev.ExecuteNonQuery();
                }
            }
            // The flag is written only after every event is inserted. An exception before this
            // point is swallowed by the outer catch, so the pass runs again on the next Init.
            if (!dedupDone)
            {
                cmd.CommandText = """
                    INSERT OR REPLACE INTO schema_meta(key,value)
                    VALUES('dedup_index_v1','1')
                    """;
                cmd.ExecuteNonQuery();
            }

            // 唯一索引 v2：按作用域、key 与内容约束未归档的 fact。
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT value FROM schema_meta WHERE key='dedup_index_v2'";
            var dedupV2 = cmd.ExecuteScalar()?.ToString() == "1";
            if (!dedupV2)
            {
                // The index is dropped and recreated so its columns match v2, which adds key. It
                // covers only active kind 0 rows with a hash, so a second active fact with the
                // same scope, session, project, key and hash fails on insert. If duplicates
                // remain, CREATE fails, the flag is not written and the catch lets the next Init
                // retry.
                cmd.CommandText = """
                    DROP INDEX IF EXISTS ux_mem_dedup;
                    CREATE UNIQUE INDEX ux_mem_dedup
                    ON memories(kind, scope, session_id, project, key, content_hash)
                    WHERE kind=0 AND is_archived=0 AND content_hash<>'';
                    INSERT OR REPLACE INTO schema_meta(key,value)
                    VALUES('dedup_index_v2','1');
                    """;
                cmd.ExecuteNonQuery();
            }
        }
        catch (Exception) { }

        // ── FTS5（可选；环境不支持则静默跳过）──
        try
        {
            // An external-content FTS5 table stores only the index; the text is read from
            // memories, matching rowid to id.
            cmd.CommandText = """
                CREATE VIRTUAL TABLE IF NOT EXISTS memories_fts USING fts5(
                    key, content, content='memories', content_rowid='id');
                """;
            cmd.ExecuteNonQuery();
            // Each trigger copies a row change into the index. An update removes the old
            // key/content entry and adds the new one.
            foreach (var trg in new[] {
                """
                CREATE TRIGGER IF NOT EXISTS mem_ai AFTER INSERT ON memories BEGIN
                        INSERT INTO memories_fts(rowid, key, content) VALUES (new.id, new.key, new.content);
                      END;
                """,
                """
                CREATE TRIGGER IF NOT EXISTS mem_ad AFTER DELETE ON memories BEGIN
                        INSERT INTO memories_fts(memories_fts, rowid, key, content) VALUES('delete', old.id, old.key, old.content);
                      END;
                """,
                """
                CREATE TRIGGER IF NOT EXISTS mem_au AFTER UPDATE ON memories BEGIN
                        INSERT INTO memories_fts(memories_fts, rowid, key, content) VALUES('delete', old.id, old.key, old.content);
                        INSERT INTO memories_fts(rowid, key, content) VALUES (new.id, new.key, new.content);
                      END;
                """
            })
            {
                cmd.CommandText = trg;
                cmd.ExecuteNonQuery();
            }
            // 索引为空时把已有的未归档记忆回填一次;之后的写入由触发器同步。
            cmd.CommandText = "SELECT COUNT(*) FROM memories_fts_docsize";
            // memories_fts_docsize is the shadow table FTS5 creates, with one row per indexed
            // document, so a count of 0 means the index is empty. COUNT returns a long, which is
            // why the cast is safe.
            if ((long)cmd.ExecuteScalar()! == 0)
            {
                cmd.CommandText = """
                    INSERT INTO memories_fts(rowid, key, content)
                        SELECT id, key, content FROM memories WHERE is_archived=0
                    """;
                cmd.ExecuteNonQuery();
            }
        }
        catch { /* FTS5 not compiled in; LIKE path remains */ }
    }

    /// <summary>用参数化查询检查列，再 ALTER。查 pragma_table_info 而非靠 ALTER 的异常
    /// 来判断。</summary>
    public static void AddColumnIfMissing(SqliteCommand cmd, string table, string col, string def)
    {
        cmd.Parameters.Clear();
        cmd.CommandText = "SELECT COUNT(*) FROM pragma_table_info(@table) WHERE name=@col";
        cmd.Parameters.AddWithValue("@table", table);
        cmd.Parameters.AddWithValue("@col", col);
        // For a table that does not exist, the check returns 0 rows, so exists is false and the
        // ALTER below then fails.
        bool exists = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        cmd.Parameters.Clear();
        if (exists) return;
        // Identifiers are double-quoted, with any embedded quotes doubled. def is inserted as
        // given. For example, ("embed_dim", "INTEGER DEFAULT 0") gives ALTER TABLE "memories" ADD
        // COLUMN "embed_dim" INTEGER DEFAULT 0, and existing rows take the default.
        cmd.CommandText = $"ALTER TABLE \"{table?.Replace("\"", "\"\"")}\" ADD COLUMN \"{col?.Replace("\"", "\"\"")}\" {def}";
        cmd.ExecuteNonQuery();
    }


    /// <summary>归档一条事实,并记下被谁取代。superseded_by 为 0 表示"被抹除又没有取代物"
    /// (去重的输家)。supersede 写的是正数 winner_id——两者必须可区分。</summary>
    public static void MarkSuperseded(SqliteCommand cmd, long id, long byId, string nowIso)
    {
        // Runs on the caller's command, so it shares that connection and any transaction open on
        // it. It writes no event and leaves updated_at alone; an unknown id changes no rows.
        cmd.Parameters.Clear();
        cmd.CommandText = """
            UPDATE memories SET is_archived=1, superseded_by=@by, superseded_at=@at
                WHERE id=@id
            """;
        cmd.Parameters.AddWithValue("@by", byId);
        cmd.Parameters.AddWithValue("@at", nowIso);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>复活一条被归档的条目:解除归档并清空取代信息,content 和 key 不动。</summary>
    public static void ClearSupersede(long id)
    {
        // Unlike MarkSuperseded, this refreshes updated_at. Because the row becomes active again,
        // the update can fail on ux_mem_dedup if an active twin already exists.
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            UPDATE memories SET is_archived=0, superseded_by=0, superseded_at='',
                updated_at=@ua WHERE id=@id
            """;
        cmd.Parameters.AddWithValue("@ua", DateTime.UtcNow.ToString("o"));
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>返回取代这条记忆、且仍然未归档的那条的 id。只看一跳:
    /// 去向本身也已归档,或没有去向,就返回 0。</summary>
    public static long SupersedingIdOf(long id)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        // Example: row 4 has superseded_by 9. If 9 is active, the result is 9. If 9 was itself
        // archived in favour of 12, the result is 0 and 12 is not followed.
        cmd.CommandText = """
            SELECT superseded_by FROM memories
                WHERE id=@id AND superseded_by>0
                  AND EXISTS(SELECT 1 FROM memories w WHERE w.id=memories.superseded_by AND w.is_archived=0)
            """;
        cmd.Parameters.AddWithValue("@id", id);
        var v = cmd.ExecuteScalar();
        // No matching row makes ExecuteScalar return null, which maps to 0.
        return v == null || v is DBNull ? 0 : Convert.ToInt64(v);
    }

    /// <summary>数据库自检/自愈。损坏就先把原文件复制一份留着,再设法恢复或起一个干净的。
    /// 返回 false 表示没能恢复,调用方应该把这件事说出来而不是静默继续。</summary>
    public static bool TryRecover(string? dbPath = null)
    {
        var path = dbPath ?? Path;
        string? status;
        try
        {
            // Pooling=False so the check leaves no pooled handle on a file that may be deleted
            // further down.
            using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "PRAGMA integrity_check;";
            // A healthy file yields the single value "ok". Damage yields the first problem line. A
            // file that will not open throws, which gives null.
            status = cmd.ExecuteScalar()?.ToString();
        }
        catch { status = null; }

        if (status == "ok") return true;

        // The copy is taken before any repair or delete. The folder label records whether the file
        // opened ("damaged") or not ("unreadable").
        PreserveCorrupt(path, status == null ? "unreadable" : "damaged");
        // 库还能打开、只是完整性检查没通过时,先试 VACUUM 能不能救回来。
        if (status != null)
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={path};Pooling=False");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "VACUUM;";
                cmd.ExecuteNonQuery();
                // Success here is reported as soon as VACUUM completes, without running
                // integrity_check again.
                return true;
            }
            catch (Exception) { /* 确实救不了就往下走 */ }
        }

        // 删掉库文件及其 WAL/SHM,下次打开时重建。
        // Pooled connections still hold the damaged file open; drop them so the rebuilt file is used.
        SqliteConnection.ClearAllPools();
        // Any file that cannot be deleted is recorded with its error message.
        var removeFailures = new List<string>();
        foreach (var suffix in new[] { "", "-wal", "-shm" })
        {
            var f = path + suffix;
            if (!File.Exists(f)) continue;
            try { File.Delete(f); }
            catch (Exception e) { removeFailures.Add(System.IO.Path.GetFileName(f) + ": " + e.Message); }
        }
        // 清空了还删不掉,就没有"干净的"可用,只能说实话。
        if (removeFailures.Count == 0) { _initialized = false; return true; }
        // Reached only when some file could not be deleted. On success, the cleared flag makes the
        // next Open rebuild the schema in a fresh file.
        return false;
    }
    private static string? Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max] + "…";

    // ── 定期快照 ─────────────────────────────────
    public static string BackupDirectory =>
        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path) ?? ".", "memory_backups");

    /// <summary>用 SQLite Online Backup 出一份磁盘上一致的副本,文件名按时间排序,
    /// 只保留最新的 <see cref="BackupKeep"/> 份。失败返回 null。</summary>
    public static string? BackupSnapshot()
    {
        try
        {
            // Snapshots live next to the database file, or under "." when Path has no directory
            // part.
            var dir = BackupDirectory;
            Directory.CreateDirectory(dir);
            var stamp = DateTime.UtcNow;
            string dest;
            // 时间戳的推进放在锁里,连续两次调用不会拿到同一个名字。
            lock (_snapshotLock)
            {
                // 禁止后退:就算墙钟回拨也不会往旧名字上写第二本。
                if (_lastSnapshotStamp != default && stamp <= _lastSnapshotStamp)
                    stamp = _lastSnapshotStamp.AddSeconds(1);
                // Example: the last stamp was 12:00:05 and the clock reads 12:00:03, so this
                // snapshot uses 12:00:06.
                _lastSnapshotStamp = stamp;
            }
            // Names have one-second resolution. Two calls in the same second still differ because
            // of the bump under the lock above.
            dest = System.IO.Path.Combine(dir,
                $"agent_memory-{stamp:yyyyMMdd-HHmmss}.db");
            // 秒级时间戳仍可能重合:绝不覆盖已有快照。
            while (File.Exists(dest))
            {
                // A file with this name may already exist from another process or an earlier run;
                // the stamp keeps moving forward until a free name is found.
                lock (_snapshotLock)
                {
                    stamp = stamp.AddSeconds(1);
                    _lastSnapshotStamp = stamp;
                }
                dest = System.IO.Path.Combine(dir,
                    $"agent_memory-{stamp:yyyyMMdd-HHmmss}.db");
            }
            // Open makes sure the schema exists. BackupDatabase copies a consistent image of the
            // live database. The target has Pooling=False, so its handle closes on dispose and
            // TrimSnapshots can delete old files.
            using (var conn = Open())
            using (var fs = new SqliteConnection($"Data Source={dest};Pooling=False"))
            {
                fs.Open();
                conn.BackupDatabase(fs);
            }
            // Trimming runs after the write, so the new snapshot counts among the ones kept.
            TrimSnapshots(dir);
            return dest;
        }
        catch (Exception) { return null; }
    }

    private static void TrimSnapshots(string dir)
    {
        // 只清快照本身:corrupt-* 目录装的是待查的损坏证据,不能被自动清掉。
        // 文件名带 yyyyMMdd-HHmmss,字符串倒序=时间倒序;
        // 不用文件系统 CreationTime——回拨/恢复后它不代表新鲜度。
        var snapshots = Directory.GetFiles(dir, "agent_memory-*.db");
        // An ordinal descending sort on the name is newest first. Skip(BackupKeep) keeps the
        // newest 7; with 9 files, the two oldest are deleted. A failed delete is ignored, and the
        // file is tried again on the next trim.
        foreach (var extra in snapshots.OrderByDescending(f => System.IO.Path.GetFileName(f), StringComparer.Ordinal).Skip(BackupKeep).ToList())
        { try { File.Delete(extra); } catch (Exception) { } }
    }

    /// <summary>Lays a corrupt file aside instead of overwriting it. The name reflects
    /// what was actually observed, not a guess.</summary>
    private static string? PreserveCorrupt(string dbPath, string why)
    {
        try
        {
            // The folder sits inside BackupDirectory. GetFiles in TrimSnapshots looks only at the
            // top level, so files inside this folder are never trimmed.
            var dir = System.IO.Path.Combine(BackupDirectory,
                $"corrupt-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{why}");
            Directory.CreateDirectory(dir);
            int copied = 0;
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                var f = dbPath + suffix;
                if (!File.Exists(f)) continue;
                // The previous process may have died without closing. Copying must not
                // be held up by, or take part in, that lock.
                CopyShared(f, System.IO.Path.Combine(dir, System.IO.Path.GetFileName(f)));
                // Counts only the files actually copied. A copy that throws jumps to the catch and
                // returns null.
                copied++;
            }
            // 一个文件都没拷上就不留空目录,免得让人以为这里有证据。
            if (copied == 0) { try { Directory.Delete(dir); } catch { } return null; }
            return dir;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Copy a file that another process has open, without affecting it.</summary>
    private static void CopyShared(string source, string dest)
    {
        // FileShare.ReadWrite | FileShare.Delete lets the open succeed while another handle holds
        // the file for writing or deletion. FileMode.Create overwrites any existing file at dest.
        using var fs = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        using var outFs = new FileStream(dest, FileMode.Create, FileAccess.Write);
        fs.CopyTo(outFs);
    }
}
