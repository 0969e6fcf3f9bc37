/*
 * Manages the local SQLite knowledge-base file and its queries. QuarantineLegacyDatabase probes
 * the file's schema_version. It keeps a current or version-8 file in place, refuses a newer one,
 * and renames any other file, with its -wal and -shm companions, so the caller can rebuild.
 * BackupBeforeV9Migration copies the file aside, and MigrateV8ToV9 adds the new item columns and
 * the version row in one transaction. EnsureIndexes, SeedScopes and EnsureSearchIndex are
 * rerunnable schema steps that run on a command the caller supplies. The scope and item readers
 * each open their own connection; unfiltered GetItems results are shared through _cachedItems and
 * _cacheTime under _cacheLock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库服务 - 管理论文知识库条目（数据一律落本地 SQLite）
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService
    {
        private static int PurgeOffSpaceRows(SqliteCommand cmd, string model, int keepBytes, string table, string? clearModelColumn)
        {
            // The command is passed in and may still hold parameters from an earlier statement, so
            // they are cleared before @m and @keep are added.
            cmd.Parameters.Clear();
            cmd.CommandText = clearModelColumn == null
                ? // 无清理列：向量长度不符的行直接删除
                  $@"DELETE FROM {table}
                     WHERE embedding IS NOT NULL AND COALESCE(embedding_model, '') = @m AND LENGTH(embedding) <> @keep"
                : // 有清理列：清空向量与模型标记，行保留
                  $@"UPDATE {table} SET embedding = NULL, {clearModelColumn} = NULL
                     WHERE embedding IS NOT NULL AND COALESCE(embedding_model, '') = @m AND LENGTH(embedding) <> @keep";
            cmd.Parameters.AddWithValue("@m", model);
            cmd.Parameters.AddWithValue("@keep", keepBytes);
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns -1 when there is no file, or when the file had no recognisable version and was
        /// renamed to "&lt;path&gt;.legacy-&lt;seconds timestamp&gt;". Returns the version
        /// unchanged when it equals SchemaVersion or is 8, and throws when it is higher. Transient
        /// SQLite errors during the probe are rethrown before any rename, so a busy database is
        /// never archived.
        /// </summary>
        private int QuarantineLegacyDatabase()
        {
            var path = _db.DbPath;
            if (!File.Exists(path)) return -1; // 新装：没有旧库，不需要迁移

            // 先探测是不是本程序的库：打开、读一行元数据、立刻关掉。
            // 暂时性错误（busy / locked / I/O 等）原样往外抛，绝不改名封存一个可能健康的库；
            // 其余打不开、读不到版本的情况按“不是当前 schema 的库”处理。
            int version = -1;
            try
            {
                // Pooling=False means disposing this connection releases the file handle, which
                // the rename further down needs. Default Timeout is a 5-second command timeout.
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Pooling=False;Default Timeout=5"))
                {
                    conn.Open();
                    // 先确认元数据表存在，再读版本行
                    using var checkCmd = conn.CreateCommand();
                    // The outer SELECT always yields one row with the count, so ExecuteScalar
                    // never returns null here; 1 means the metadata table exists.
                    checkCmd.CommandText = "SELECT (SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name='knowledge_meta')";
                    if (Convert.ToInt64(checkCmd.ExecuteScalar()) == 1L)
                    {
                        checkCmd.CommandText = "SELECT value FROM knowledge_meta WHERE key='schema_version'";
                        // A missing row gives null, and a value not stored as text fails the "as
                        // string" cast. Both leave version at -1, so the file is treated as
                        // unrecognised.
                        if (int.TryParse(checkCmd.ExecuteScalar() as string, out int v))
                            version = v;
                    }
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (IsTransientProbeError(ex))
            {
                throw;                        // 暂时性：原样往外抛，绝不随手改名封存
            }
            catch (Exception)
            {
                // 其他异常：视为不是本程序的库，version 保持 -1 继续下面的流程。
            }

            // ==== 当前版本的库：无需处理 ====
            if (version == SchemaVersion) return version;

            // ==== 版本 8 的库：交给 v9 的迁移 ====
            if (version == 8) return version;

            // ==== 新版本的库：绝不动它 ====
            if (version > SchemaVersion)
            {
                // Nothing is renamed or deleted on this path; the exception carries the file path,
                // and the data is left where it is.
                throw new InvalidOperationException(
                    $"知识库文件是 schema v{version}，比当前程序支持的 v9 更新，已拒绝打开。" +
                    $"这个程序不认识新版结构，因此没有改名、没有删除、也没有重建任何文件——数据仍在原处。" +
                    $"请升级到 3.x 中较新的版本后再打开；如果这是在开发机上来回切分支，" +
                    $"请把「设置 → 数据目录」指向与该分支匹配的另一份目录。库文件路径：{path}");
            }

            // 走到这里的文件没有可识别的版本：改名留档，之后重建
            string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The timestamp has one-second resolution. File.Move throws if the destination already
            // exists, and that lands in the catch below as an InvalidOperationException.
            string archived = path + ".legacy-" + ts;

            try
            {
                // Pooled connections elsewhere in the process could still hold the file open and
                // block the rename, so every pool is cleared first.
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // 主库与 -wal/-shm 一起改名：留下孤零零的日志文件会让下次打开时
                // 与新建的空库拼在一起
                MoveWithSidecars(path, archived);
            }
            catch (Exception ex)
            {
                // 还是抛出来比静默返回更妥当，否则用户会看到空知识库却不知道为什么旧数据不见了
                throw new InvalidOperationException(
                    $"知识库需要重建（schema v9），但旧库文件无法改名留档：{ex.Message}。" +
                    $"请关闭占用 {path} 的进程后重试。", ex);
            }
            // Same value as the fresh-install case: the caller sees no usable schema and builds a
            // new database at the original path.
            return -1;
        }

        /// <summary>
        /// Copies the database, plus any -wal and -shm files that remain, to
        /// "&lt;path&gt;.bak-v8-&lt;millisecond timestamp&gt;". File.Copy is called with overwrite
        /// false, so an existing backup name throws rather than being replaced. Any failure becomes
        /// an InvalidOperationException, and the original file is only read, never changed.
        /// </summary>
        private void BackupBeforeV9Migration()
        {
            string path = _db.DbPath;
            string ts = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            string backup = path + ".bak-v8-" + ts;
            try
            {
                Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                // 先做 checkpoint，把 -wal 里还没合并的页归位，再复制文件
                using (var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={path};Pooling=False;Default Timeout=10"))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // TRUNCATE writes committed WAL pages back into the main file and empties the
                    // WAL. The copied main file then holds those commits on its own; sidecars
                    // still present are copied as well.
                    cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
                    cmd.ExecuteNonQuery();
                }
                // Runs after the checkpoint connection's using block ends, so with pooling off its
                // handle is already closed when the copy starts.
                System.IO.File.Copy(path, backup, false);
                foreach (var ext in new[] { "-wal", "-shm" })
                {
                    string side = path + ext;
                    if (System.IO.File.Exists(side))
                        System.IO.File.Copy(side, backup + ext, false);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"知识库需要从 v8 迁移到 v9，但备份失败，已中止迁移（原库未改动）：{ex.Message}。" +
                    $"请关闭占用 {path} 的进程后重试。", ex);
            }
        }

        /// <summary>
        /// Adds the nine literature columns, derives item_kind for old rows and writes
        /// schema_version 9, all inside one transaction, so either all of it lands or none of it
        /// does. Each step is idempotent: existing columns are skipped and only rows with an empty
        /// item_kind are updated, so a rerun after a failure finishes the job.
        /// </summary>
        private static void MigrateV8ToV9(Microsoft.Data.Sqlite.SqliteConnection conn)
        {
            // ALTER TABLE ADD COLUMN 没有 IF NOT EXISTS 语法——必须逐列判定，
            // 否则迁移中途失败一次后，重试会因为列已存在而报错。
            using var tx = conn.BeginTransaction();
            try
            {
                // SQLite's ADD COLUMN only accepts NOT NULL when a non-NULL default is given,
                // which is why every NOT NULL column here carries one. accessed_at is nullable and
                // has no default.
                AddColumnIfMissing(conn, tx, "knowledge_items", "item_kind", "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(conn, tx, "knowledge_items", "reading_status", "TEXT NOT NULL DEFAULT 'unread'");
                AddColumnIfMissing(conn, tx, "knowledge_items", "rating", "INTEGER NOT NULL DEFAULT 0");
                AddColumnIfMissing(conn, tx, "knowledge_items", "citation_key", "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(conn, tx, "knowledge_items", "abstract", "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(conn, tx, "knowledge_items", "url", "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(conn, tx, "knowledge_items", "accessed_at", "TEXT");
                AddColumnIfMissing(conn, tx, "knowledge_items", "literature_meta_json", "TEXT NOT NULL DEFAULT ''");
                AddColumnIfMissing(conn, tx, "knowledge_items", "primary_source_id", "INTEGER NOT NULL DEFAULT 0");

                using (var cmd = conn.CreateCommand())
                {
                    // Microsoft.Data.Sqlite rejects a command that runs on a connection with a
                    // pending transaction unless the command's Transaction is set, so each command
                    // here, including those in AddColumnIfMissing, is bound to tx.
                    cmd.Transaction = tx;
                    // item_kind 缺失的旧行按 type 推导：文献/文档/其余归为笔记。
                    // lower(type)：type 列可能存着大写的旧值。
                    cmd.CommandText = @"
                    UPDATE knowledge_items
                       SET item_kind = CASE lower(type)
                            WHEN 'literature' THEN 'literature'
                            WHEN 'document'   THEN 'document'
                            ELSE 'note'
                       END
                     WHERE COALESCE(item_kind, '') = '';";
                    // Example: type 'Literature' becomes 'literature', 'DOCUMENT' becomes
                    // 'document', and 'paper' or NULL becomes 'note'. Rows that already have a
                    // non-empty item_kind are not touched.
                    cmd.ExecuteNonQuery();

                    // 先写版本行、再提交——崩溃在中间不会把库推成半新半旧
                    cmd.CommandText = "INSERT OR REPLACE INTO knowledge_meta (key, value) VALUES ('schema_version', '9');";
                    cmd.ExecuteNonQuery();

                    // The version row written above becomes visible only with this commit,
                    // together with the new columns.
                    tx.Commit();
                }
            }
            catch
            {
                // Undoes every column added and row changed so far, leaving the version-8 schema;
                // the original exception is then rethrown to the caller.
                tx.Rollback();
                throw;
            }
        }

        private static void AddColumnIfMissing(Microsoft.Data.Sqlite.SqliteConnection conn, Microsoft.Data.Sqlite.SqliteTransaction tx,
            string table, string column, string declaration)
        {
            using (var check = conn.CreateCommand())
            {
                check.Transaction = tx;
                check.CommandText = "SELECT COUNT(*) FROM pragma_table_info('" + table + "') WHERE name=@name";
                check.Parameters.AddWithValue("@name", column);
                // COUNT(*) always returns a row; the ?? 0L only guards the conversion, and any
                // count above zero means the column is already there.
                if (Convert.ToInt64(check.ExecuteScalar() ?? 0L) > 0) return;
            }

            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {declaration}";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Moves the main file first, then any -wal and -shm files to the archived name plus the
        /// same suffix. If the main move throws, nothing has moved. If a sidecar move throws, the
        /// main file and any earlier sidecar are already at the archived name.
        /// </summary>
        public static void MoveWithSidecars(string dbPath, string archived)
        {
            File.Move(dbPath, archived);
            // -wal 里可能还攒着已经提交但尚未合并进主库的页，删掉它就等于只把一半数据留档
            foreach (var sidecar in new[] { "-wal", "-shm" })
            {
                if (File.Exists(dbPath + sidecar))
                    File.Move(dbPath + sidecar, archived + sidecar);
            }
        }

        /// <summary>
        /// 一次性探测里值得“别急着下结论”的错误——busy / locked / IOERR 之类。
        /// 这些意味着“暂时读不了”而不是“这不是我们的库”：拿它们当后者去改名封存一个
        /// 健康的数据库，封存出来的那份是永远回不来的。
        /// </summary>
        private static bool IsTransientProbeError(Microsoft.Data.Sqlite.SqliteException ex)
        {
            // Only the six listed codes count as transient. Anything else, for example a corrupt
            // file or one that is not a database, returns false, so the probe's general catch
            // treats the file as unrecognised and it is archived.
            int code = ex.SqliteErrorCode;
            return code == 5   // SQLITE_BUSY
                || code == 6   // SQLITE_LOCKED
                || code == 8   // SQLITE_READONLY
                || code == 10  // SQLITE_IOERR
                || code == 13  // SQLITE_FULL
                || code == 14; // SQLITE_CANTOPEN
        }

        /// <summary>索引</summary>
        private static void EnsureIndexes(SqliteCommand cmd)
        {
            // Every statement uses IF NOT EXISTS, so rerunning on an existing database is
            // harmless. Indexes on item_kind, reading_status, citation_key and primary_source_id
            // need those columns to exist, so this must run after MigrateV8ToV9 on an upgraded
            // file. The unique indexes fail to build if the table already holds duplicates. The
            // partial ux_items_citation_key index leaves any number of rows with the default empty
            // citation_key.
            cmd.CommandText = @"
                CREATE INDEX IF NOT EXISTS idx_items_scope        ON knowledge_items(scope_id);
                CREATE INDEX IF NOT EXISTS idx_items_updated_at   ON knowledge_items(updated_at DESC);
                CREATE INDEX IF NOT EXISTS idx_items_created_at   ON knowledge_items(created_at DESC);
                CREATE INDEX IF NOT EXISTS idx_items_content_hash ON knowledge_items(content_hash);
                CREATE INDEX IF NOT EXISTS idx_items_quality      ON knowledge_items(quality_status);
                CREATE INDEX IF NOT EXISTS idx_items_type         ON knowledge_items(type);
                CREATE INDEX IF NOT EXISTS idx_items_category     ON knowledge_items(category_path);
                CREATE INDEX IF NOT EXISTS idx_chunks_item        ON knowledge_chunks(item_id);
                CREATE INDEX IF NOT EXISTS idx_chunks_scope       ON knowledge_chunks(scope_id);
                CREATE INDEX IF NOT EXISTS idx_chunks_parent      ON knowledge_chunks(parent_id);
                CREATE INDEX IF NOT EXISTS idx_relations_src      ON knowledge_relations(source_id);
                CREATE INDEX IF NOT EXISTS idx_relations_tgt      ON knowledge_relations(target_id);
                CREATE INDEX IF NOT EXISTS idx_relations_type     ON knowledge_relations(relation_type);
                CREATE UNIQUE INDEX IF NOT EXISTS idx_relations_unique ON knowledge_relations(source_id, target_id, relation_type);
                CREATE INDEX IF NOT EXISTS idx_tags_tag           ON knowledge_item_tags(tag);
                CREATE INDEX IF NOT EXISTS idx_wiki_pages_item    ON wiki_pages(item_id);
                CREATE INDEX IF NOT EXISTS idx_wiki_pages_kind    ON wiki_pages(kind);
                CREATE INDEX IF NOT EXISTS idx_relations_origin   ON knowledge_relations(origin);
                CREATE INDEX IF NOT EXISTS idx_items_doi          ON knowledge_items(doi);
                CREATE INDEX IF NOT EXISTS idx_items_kind         ON knowledge_items(item_kind);
                CREATE INDEX IF NOT EXISTS idx_items_reading      ON knowledge_items(reading_status);
                CREATE INDEX IF NOT EXISTS idx_items_citation     ON knowledge_items(citation_key);
                CREATE INDEX IF NOT EXISTS idx_items_source       ON knowledge_items(primary_source_id);
                CREATE INDEX IF NOT EXISTS idx_links_source       ON knowledge_links(source_item_id);
                CREATE INDEX IF NOT EXISTS idx_links_target       ON knowledge_links(target_item_id);
                CREATE INDEX IF NOT EXISTS idx_annotations_item   ON literature_annotations(item_id);
                CREATE INDEX IF NOT EXISTS idx_attachments_item   ON literature_attachments(item_id);
                CREATE UNIQUE INDEX IF NOT EXISTS ux_items_citation_key
                    ON knowledge_items(citation_key) WHERE citation_key <> '';
                CREATE UNIQUE INDEX IF NOT EXISTS idx_external_refs_key ON knowledge_external_refs(match_key);
                CREATE INDEX IF NOT EXISTS idx_external_cit_src   ON knowledge_external_citations(source_item_id);
                CREATE INDEX IF NOT EXISTS idx_external_cit_ext   ON knowledge_external_citations(external_id);
                CREATE UNIQUE INDEX IF NOT EXISTS idx_external_cit_unique ON knowledge_external_citations(source_item_id, external_id);";
            // All the CREATE statements in the text are executed by this single call.
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// 内置两个分区：缺行时插入，已有行则把名称、切分策略、图谱开关和排序改回内置值
        /// （top_k / rerank_enabled 不动）。
        /// </summary>
        private static void SeedScopes(SqliteCommand cmd)
        {
            // The INSERT OR IGNORE lines add a missing scope row with top_k 5 and rerank off. The
            // UPDATE lines then reset name, chunk_policy, graph_enabled and sort_order on every
            // run. Values saved through UpdateScopeParams for top_k and rerank_enabled survive
            // reseeding.
            cmd.CommandText = @"
                INSERT OR IGNORE INTO knowledge_scopes (key, name, chunk_policy, graph_enabled, top_k, rerank_enabled, sort_order)
                VALUES ('academic', '学术', 'paper', 1, 5, 0, 0);
                INSERT OR IGNORE INTO knowledge_scopes (key, name, chunk_policy, graph_enabled, top_k, rerank_enabled, sort_order)
                VALUES ('office',   '办公', 'general', 0, 5, 0, 1);
                UPDATE knowledge_scopes SET name='学术', chunk_policy='paper',   graph_enabled=1, sort_order=0 WHERE key='academic';
                UPDATE knowledge_scopes SET name='办公', chunk_policy='general', graph_enabled=0, sort_order=1 WHERE key='office';";
            cmd.ExecuteNonQuery();
        }

        /// <summary>搜索索引：trigram 子串 FTS5，触发器维护同步</summary>
        private static void EnsureSearchIndex(SqliteCommand cmd)
        {
            // content 只放前 100k 字符
            cmd.CommandText = @"
                CREATE VIRTUAL TABLE IF NOT EXISTS knowledge_items_fts USING fts5(
                    title, summary, content,
                    content='knowledge_items', content_rowid='id',
                    tokenize='trigram'
                );
                CREATE TRIGGER IF NOT EXISTS kb_items_fts_ai AFTER INSERT ON knowledge_items BEGIN
                    INSERT INTO knowledge_items_fts(rowid, title, summary, content)
                    VALUES (new.id, new.title, new.summary, substr(new.content, 1, 100000));
                END;
                CREATE TRIGGER IF NOT EXISTS kb_items_fts_ad AFTER DELETE ON knowledge_items BEGIN
                    INSERT INTO knowledge_items_fts(knowledge_items_fts, rowid, title, summary, content)
                    VALUES ('delete', old.id, old.title, old.summary, substr(old.content, 1, 100000));
                END;
                CREATE TRIGGER IF NOT EXISTS kb_items_fts_au AFTER UPDATE OF title, summary, content ON knowledge_items BEGIN
                    INSERT INTO knowledge_items_fts(knowledge_items_fts, rowid, title, summary, content)
                    VALUES ('delete', old.id, old.title, old.summary, substr(old.content, 1, 100000));
                    INSERT INTO knowledge_items_fts(rowid, title, summary, content)
                    VALUES (new.id, new.title, new.summary, substr(new.content, 1, 100000));
                END;";
            // The FTS table is external-content over knowledge_items, keyed by id. An FTS5
            // 'delete' must receive the same values that were indexed, so the delete and update
            // triggers truncate old.content with the same substr(..., 1, 100000) as the insert
            // trigger. The update trigger fires only when title, summary or content change.
            cmd.ExecuteNonQuery();
        }

        #region 分区
        /// <summary>当前知识库（数据库文件名），供日志标明条目写进了哪个库。</summary>
        public string CurrentScope => Path.GetFileNameWithoutExtension(_db.DbPath);

        /// <summary>解析分区 ID（默认学术分区）</summary>
        public long GetScopeId(string scopeKey = null)
        {
            // 入口归一：只有 academic / office 两个内置分区，查不到时退回学术分区。
            string key = KnowledgeScopeKeys.Normalize(scopeKey);
            // Each call opens its own connection and disposes it on return.
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id FROM knowledge_scopes WHERE key=@k";
            cmd.Parameters.AddWithValue("@k", key);
            var result = cmd.ExecuteScalar();
            // ExecuteScalar yields null when no row matches, and DBNull for a NULL id; either case
            // falls through to the academic lookup.
            if (result != null && result != DBNull.Value) return Convert.ToInt64(result);
            cmd.CommandText = "SELECT id FROM knowledge_scopes WHERE key=@k";
            cmd.Parameters.Clear();
            // Parameters are cleared first so @k is not added twice to the same command.
            cmd.Parameters.AddWithValue("@k", "academic");
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        /// <summary>分区过滤：空、"all" 或非内置分区时不过滤</summary>
        public long? ResolveScopeFilter(string scopeKey)
        {
            // Null here means "no scope filter". GetItems also treats a null scopeId as eligible
            // for its cache.
            if (string.IsNullOrWhiteSpace(scopeKey) || scopeKey == "all")
                return null;
            // Unlike GetScopeId, an unknown key is not redirected to the academic scope; it
            // removes the filter, so the search covers all scopes.
            if (!KnowledgeScopeKeys.IsValid(scopeKey))
                return null;
            return GetScopeId(scopeKey);
        }

        /// <summary>读分区列表</summary>
        public List<KnowledgeScope> GetScopes()
        {
            var list = new List<KnowledgeScope>();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id, key, name, chunk_policy, graph_enabled,
                top_k, rerank_enabled, sort_order FROM knowledge_scopes ORDER BY sort_order, id";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // NULL columns fall back to "general", top_k 5 and sort order 0. The two flags are
                // true only when the stored value is exactly 1, so a stored 2 reads as false.
                list.Add(new KnowledgeScope
                {
                    Id = reader.GetInt64(0),
                    Key = reader.GetString(1),
                    Name = reader.GetString(2),
                    ChunkPolicy = reader.IsDBNull(3) ? "general" : reader.GetString(3),
                    GraphEnabled = !reader.IsDBNull(4) && reader.GetInt32(4) == 1,
                    TopK = reader.IsDBNull(5) ? 5 : reader.GetInt32(5),
                    RerankEnabled = !reader.IsDBNull(6) && reader.GetInt32(6) == 1,
                    SortOrder = reader.IsDBNull(7) ? 0 : reader.GetInt32(7)
                });
            }
            return list;
        }

        /// <summary>
        /// 改分区的检索参数。只有 top_k 和 rerank_enabled 两列可改；
        /// key/name/policy/graph 都不在这里动。
        /// </summary>
        public bool UpdateScopeParams(string scopeKey, int topK, bool rerankEnabled, out string? error)
        {
            error = null;
            if (!KnowledgeScopeKeys.IsValid(scopeKey))
            {
                // 写路径不做归一化：非内置分区直接拒绝，而不是悄悄改到学术分区上
                error = $"分区 {scopeKey} 不是内置分区，没有可写的检索参数";
                return false;
            }
            // The same range is expected by callers that read TopK back through GetScopes; 0 or 21
            // is rejected here before any database access.
            if (topK < 1 || topK > 20)
            {
                // 先在这里拦下，给出可读的提示
                error = "返回条数要在 1..20 之间";
                return false;
            }
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE knowledge_scopes SET top_k=@k, rerank_enabled=@r WHERE key=@key";
            cmd.Parameters.AddWithValue("@k", topK);
            cmd.Parameters.AddWithValue("@r", rerankEnabled ? 1 : 0);
            cmd.Parameters.AddWithValue("@key", scopeKey);
            // Zero affected rows means the key is valid but its row is absent, so the method
            // reports failure instead of success.
            if (cmd.ExecuteNonQuery() == 0)
            {
                // 库里缺这个分区行——老实报错比报一个"成功"骗人
                error = $"库里没有分区 {scopeKey}（库版本过旧？重启一次让它补齐内置分区）";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 检索过滤条件。主路走 trigram FTS 子串匹配；
        /// 词太短（trigram 召不回来）时走标题/摘要的 LIKE 回退。
        /// </summary>
        private static string BuildSearchCondition(SqliteCommand cmd, string search)
        {
            // SplitQueryTerms splits the trimmed text into terms for the FTS index and terms for
            // the LIKE fallback; FTS wins whenever it has at least one term.
            string s = search.Trim();
            var (ftsTerms, likeTerms) = SplitQueryTerms(s);
            if (ftsTerms.Count > 0)
            {
                // Each term becomes an FTS5 string literal with inner quotes doubled, and terms
                // are ORed. Example: graph and a"b give "graph" OR "a""b", so any one matching
                // term selects the item.
                string match = string.Join(" OR ", ftsTerms.Select(t => "\"" + t.Replace("\"", "\"\"") + "\""));
                cmd.Parameters.AddWithValue("@fts", match);
                return "id IN (SELECT rowid FROM knowledge_items_fts WHERE knowledge_items_fts MATCH @fts)";
            }
            // When the split produced no LIKE terms, the whole trimmed search text is used as a
            // single term.
            var terms = likeTerms.Count > 0 ? likeTerms : new List<string> { s };
            var conds = new List<string>(terms.Count);
            for (int i = 0; i < terms.Count; i++)
            {
                // Parameter names are @search0, @search1 and so on, formatted with the invariant
                // culture so the digits stay ASCII.
                string p = "@search" + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                cmd.Parameters.AddWithValue(p, "%" + terms[i] + "%");
                // LIKE 回退只扫标题/摘要
                conds.Add($"(title LIKE {p} OR summary LIKE {p})");
            }
            // The result is one parenthesised OR group, so it combines safely with the other
            // conditions that GetItems joins with AND.
            return "(" + string.Join(" OR ", conds) + ")";
        }

        /// <summary>读条目列表（可按类型、标签、搜索词、分区过滤）</summary>
        public List<KnowledgeItem> GetItems(KnowledgeType? typeFilter = null, string? tagFilter = null, string? search = null, long? scopeId = null)
        {
            // 无过滤条件的全量查询走进程内缓存（10 秒）；带条件的直连
            if (typeFilter == null && tagFilter == null && search == null && scopeId == null)
            {
                // The cache is used only when all four filters are null. An empty search string is
                // not null, so it skips the cache even though it adds no condition.
                lock (_cacheLock)
                {
                    // Entries older than 10 seconds are ignored. A hit returns a new list, so
                    // callers can add or remove entries without changing the cache; the item
                    // objects themselves are shared.
                    if (_cachedItems != null && (DateTime.Now - _cacheTime).TotalSeconds < 10)
                        return new List<KnowledgeItem>(_cachedItems);
                }
            }

            var items = new List<KnowledgeItem>();
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();

            var conditions = new List<string>();
            // Returns null when scopeId is null; otherwise the helper adds its own parameter to
            // cmd and returns the SQL fragment.
            string? scopeCond = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId);
            if (scopeCond != null) conditions.Add(scopeCond);
            if (typeFilter != null)
            {
                conditions.Add("type = @typeFilter");
                // The enum member name is lowercased to match the stored type text.
                cmd.Parameters.AddWithValue("@typeFilter", typeFilter.Value.ToString().ToLower());
            }
            if (!string.IsNullOrWhiteSpace(tagFilter))
            {
                conditions.Add("id IN (SELECT item_id FROM knowledge_item_tags WHERE tag=@tagFilter)");
                cmd.Parameters.AddWithValue("@tagFilter", tagFilter.Trim());
            }
            if (!string.IsNullOrWhiteSpace(search))
                conditions.Add(BuildSearchCondition(cmd, search));

            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";
            // Conditions are joined with AND, so an item must pass every filter given; the newest
            // updated_at comes first.
            cmd.CommandText = $"SELECT {KnowledgeDbHelper.KnowledgeItemColumns} FROM knowledge_items {whereClause} ORDER BY updated_at DESC";

            using var reader = cmd.ExecuteReader();
            while (reader.Read()) items.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));

            if (typeFilter == null && tagFilter == null && search == null && scopeId == null)
            {
                // A copy is cached so the list returned to the caller can be changed without
                // affecting later cache hits.
                lock (_cacheLock) { _cachedItems = new List<KnowledgeItem>(items); _cacheTime = DateTime.Now; }
            }
            return items;
        }
        #endregion

        #region 查询

        /// <summary>轻量索引（不含正文与向量）</summary>
        public List<KnowledgeItem> GetItemIndex(KnowledgeType? typeFilter = null, long? scopeId = null)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            var conditions = new List<string>();
            if (typeFilter != null)
            {
                conditions.Add("type = @type");
                cmd.Parameters.AddWithValue("@type", typeFilter.Value.ToString().ToLower());
            }
            if (KnowledgeDbHelper.AddScopeCondition(cmd, scopeId) is { } scopeCond)
                conditions.Add(scopeCond);
            // The type and scope conditions are combined with AND, in the same way as in GetItems.
            var whereClause = conditions.Count > 0 ? "WHERE " + string.Join(" AND ", conditions) : "";

            // content → '' ; embedding → NULL（不复制向量）
            cmd.CommandText = $@"SELECT id, scope_id, title, type, '', summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, NULL, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id FROM knowledge_items {whereClause} ORDER BY updated_at DESC";

            // The '' and NULL placeholders fill the content and embedding positions, so the row
            // has the same shape as the full query and ReadKnowledgeItem can map it. Neither the
            // content nor the vector is read.
            var list = new List<KnowledgeItem>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
            return list;
        }

        /// <summary>按 ID 列表批量取条目</summary>
        public List<KnowledgeItem> GetItemsByIds(IReadOnlyCollection<long> ids)
        {
            var list = new List<KnowledgeItem>();
            // A null or empty collection returns an empty list without opening a connection.
            if (ids == null || ids.Count == 0) return list;
            // Each group gets its own connection and numbered placeholders @i0, @i1 and so on.
            // Results follow database order, not the order of ids. Ids with no row are simply
            // absent, and a duplicate within one group yields the row once.
            foreach (var batch in SplitForInClause(ids, 500)) // 避免 SQLite 参数上限
            {
                using var conn = OpenConnection();
                using var cmd = conn.CreateCommand();
                var ph = new List<string>(batch.Count);
                for (int i = 0; i < batch.Count; i++)
                {
                    string p = $"@i{i}";
                    ph.Add(p);
                    cmd.Parameters.AddWithValue(p, batch[i]);
                }
                cmd.CommandText = $"SELECT {KnowledgeDbHelper.KnowledgeItemColumns} FROM knowledge_items WHERE id IN ({string.Join(",", ph)})";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) list.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
            }
            return list;
        }

        /// <summary>Wiki 目录层级（去重）</summary>
        public List<string> GetCategoryPaths(long? scopeId = null)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // TRIM(COALESCE(...)) drops NULL, empty and whitespace-only paths. DISTINCT compares
            // the untrimmed strings, so paths that differ only by surrounding spaces are listed
            // separately.
            cmd.CommandText = "SELECT DISTINCT category_path FROM knowledge_items WHERE TRIM(COALESCE(category_path,'')) <> ''";
            string? scopeCond = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId);
            if (scopeCond != null)
                cmd.CommandText += " AND " + scopeCond;
            cmd.CommandText += " ORDER BY category_path";

            var list = new List<string>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(reader.GetString(0));
            return list;
        }

        /// <summary>按 ID 查询条目</summary>
        public KnowledgeItem? GetItem(long id)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT {KnowledgeDbHelper.KnowledgeItemColumns} FROM knowledge_items WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = cmd.ExecuteReader();
            // Returns null when no row has this id.
            return reader.Read() ? KnowledgeDbHelper.ReadKnowledgeItem(reader) : null;
        }
        #endregion
    }
}
