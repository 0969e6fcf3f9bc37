/*
 * Stores and retrieves reusable agent memories as rows with kind 2 in the SQLite memories table,
 * each change also appended to the memory ledger. Save first loads every visible row through List
 * (sized by Count) to decide between updating a same-key row and inserting a new one. After an
 * insert it may mark one similar older row as superseded by the new one. List and Count share one
 * filter (project rows plus global rows, not archived). Recall combines full-text ids with LIKE
 * matching under a scope filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// Procedural Memory 存储：可复用的专业规范 / 撰写技巧 / SCI 术语。
    /// </summary>
    public class ProceduralMemoryStore
    {
        /// <summary>
        /// 记忆单条限长。
        /// 实验室：可通过环境变量 AP_LAB=1 放宽到 100000 做长记忆压测。
        /// </summary>
        public int ProceduralCharLimit { get; } =
            Environment.GetEnvironmentVariable("AP_LAB") == "1" ? 100000 : 3000;

        // ══════════════════════════════════════
        // 写入
        // ══════════════════════════════════════

        /// <summary>
        /// 写入一条 Procedural Memory。如果 key 已存在则覆盖（更新）。
        /// 默认重要性 6。
        /// </summary>
        public void Save(string key, string content, string scopeType = "skill",
                         string? project = null, int importance = 6, string tags = "")
        {
            // 最低长度门槛：过短的内容不写入
            if (string.IsNullOrWhiteSpace(content)) return;
            // Content with fewer than 15 non-whitespace characters is dropped silently, with no
            // error and no ledger entry; for example "ab cd" counts 4 and is skipped.
            if (content.Count(c => !char.IsWhiteSpace(c)) < 15) return;

            // 用 SQLite 做覆盖写入
            var all = List(project, Math.Max(200, Count(project)));
            // The limit is at least Count, which uses the same filter as List, so the snapshot
            // holds every visible row. Key matching ignores case, so "Style" and "style" count as
            // the same entry.
            var existing = all.FirstOrDefault(e =>
                e.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            var now = DateTime.UtcNow.ToString("o");
            if (existing != null)
            {
                // 更新旧 agent 记忆，事件账本详情修改
                var newHash = MemoryHash.ContentHash(content);
                cmd.CommandText = @"UPDATE memories SET content=@c, importance=@imp, tags=@tags,
                        updated_at=@ua, content_hash=@hash WHERE id=@id";
                cmd.Parameters.AddWithValue("@c", content);
                // Importance never goes down on update: an existing 8 saved again with 6 stays 8.
                cmd.Parameters.AddWithValue("@imp", Math.Max(existing.Importance, importance));
                // An empty tags argument keeps the stored tags instead of clearing them.
                cmd.Parameters.AddWithValue("@tags", string.IsNullOrEmpty(tags) ? existing.Tags : tags);
                cmd.Parameters.AddWithValue("@ua", now);
                cmd.Parameters.AddWithValue("@hash", newHash);
                cmd.Parameters.AddWithValue("@id", existing.Id);
                cmd.ExecuteNonQuery();
                // The ledger records both the old and the new content hash, so the change between
                // versions can be traced.
                MemoryLedger.Append(cmd, existing.Id, "updated",
                    "agent", "agent", existing.ContentHash, newHash,
                    MemoryLedger.Json(("key", key), ("type", scopeType)),
                    project: project ?? "");
                // The update path returns here, so the similarity merge below applies only to
                // newly inserted rows.
                return;
            }

            // A null or empty project makes the row global and stores the project as an empty
            // string.
            var scope = string.IsNullOrEmpty(project) ? MemoryScope.Global : MemoryScope.Project;
            var hash = MemoryHash.ContentHash(content);
            // Kind 2 is the value that List, Recall and Count filter on, and session_id is empty
            // for every row inserted here.
            cmd.CommandText = @"INSERT INTO memories
                (kind, scope, session_id, project, type, key, content, tags, source,
                 importance, created_at, updated_at, content_hash)
                VALUES (2, @s, '', @proj, @t, @key, @c, @tags, 'agent', @imp, @now, @now, @hash)";
            cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(scope));
            cmd.Parameters.AddWithValue("@proj", string.IsNullOrEmpty(project) ? "" : project);
            cmd.Parameters.AddWithValue("@t", scopeType);
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@c", content);
            cmd.Parameters.AddWithValue("@tags", tags);
            cmd.Parameters.AddWithValue("@imp", importance);
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@hash", hash);
            cmd.ExecuteNonQuery();
            // Parameters are cleared before the command is reused. last_insert_rowid reads the id
            // of the row just inserted on this same connection.
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT last_insert_rowid();";
            var newId = Convert.ToInt64(cmd.ExecuteScalar());
            MemoryLedger.Append(cmd, newId, "created",
                "agent", "agent", "", hash,
                MemoryLedger.Json(("key", key), ("type", scopeType)),
                project: project ?? "");

            // The snapshot was taken before the insert, so the new row cannot match itself. Pinned
            // rows and rows of a different type are never merged, and only the first row scoring
            // 0.85 or more is superseded.
            var similar = all.FirstOrDefault(e => !e.IsPinned
                && string.Equals(e.Type, scopeType, StringComparison.OrdinalIgnoreCase)
                && MemoryHash.Similarity(e.Content, content) >= 0.85);
            if (similar != null)
            {
                // The older row is linked to the winner's id and timestamp, and the ledger entry
                // keeps the loser's hash and the winner's hash.
                MemoryDb.MarkSuperseded(cmd, similar.Id, newId, now);
                MemoryLedger.Append(cmd, similar.Id, "superseded",
                    "agent", "procedural-merge", similar.ContentHash, hash,
                    MemoryLedger.Json(("winner", newId), ("reason", "similar-content")),
                    project: project ?? "");
            }
        }

        // ══════════════════════════════════════
        // 读取
        // ══════════════════════════════════════

        /// <summary>
        /// 返回记忆列表（每次从数据库读取）。
        /// </summary>
        public List<MemoryEntry> List(string? project, int limit = 20)
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // A null project becomes "", so only rows with an empty project or a global scope are
            // returned. Pinned rows come first, then by importance, access count and recency.
            cmd.CommandText = @"SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories
                WHERE kind=2 AND is_archived=0 AND (project=@proj OR scope='global')
                ORDER BY is_pinned DESC, importance DESC, access_count DESC, updated_at DESC LIMIT @lim";
            cmd.Parameters.AddWithValue("@proj", project ?? "");
            cmd.Parameters.AddWithValue("@lim", limit);
            var list = new List<MemoryEntry>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(MemoryMapper.Read(r));
            return list;
        }

        /// <summary>
        /// 搜索记忆（key/content 模糊匹配 + FTS）。
        /// 返回匹配的记忆列表（置顶优先，按重要性降序）。
        /// </summary>
        public List<MemoryEntry> Recall(MemoryRecallRequest req)
        {
            // Tokens shorter than 2 characters and repeats are removed. A null or empty query ends
            // in an empty result before any database work.
            var tokens = SemanticMemoryStore.Tokenize(req.Query ?? "")
                .Where(w => w.Length >= 2)
                .Distinct().ToList();
            var words = MemoryFts.LimitWords(tokens);
            if (words.Count == 0) return new List<MemoryEntry>();

            using var conn = MemoryDb.Open();
            // The full-text lookup may return null or no ids; the LIKE clause below still runs
            // either way.
            var ftsIds = MemoryFts.MatchIds(conn, "memories_fts", words);
            using var cmd = conn.CreateCommand();
            var where = new List<string> { "kind=2", "is_archived=0" };
            switch (req.Scope)
            {
                // Rows here are always inserted with an empty session id, so session scope returns
                // nothing.
                case MemoryScope.Session: return new List<MemoryEntry>();
                case MemoryScope.Project:
                    where.Add("scope='project' AND project=@proj");
                    cmd.Parameters.AddWithValue("@proj", req.Project ?? "");
                    break;
                case MemoryScope.Global: where.Add("scope='global'"); break;
                case null:
                    where.Add("(project=@proj OR scope='global')");
                    cmd.Parameters.AddWithValue("@proj", req.Project ?? "");
                    break;
            }
            SemanticMemoryStore.AppendHardFilters(cmd, where, req);
            // For the words "abc" and "xyz" this builds "(key LIKE @w0 OR content LIKE @w0) OR
            // (key LIKE @w1 OR content LIKE @w1)". Each parameter is wrapped as %word%.
            var like = string.Join(" OR ", words.Select((_, i) => $"(key LIKE @w{i} OR content LIKE @w{i})"));
            for (int i = 0; i < words.Count; i++)
                cmd.Parameters.AddWithValue($"@w{i}", "%" + words[i] + "%");
            // At most 500 full-text ids are written into the SQL as numbers and OR-ed with the
            // LIKE clause, so a row that matches either way qualifies.
            if (ftsIds != null && ftsIds.Count > 0)
                where.Add($"(id IN ({string.Join(",", ftsIds.Take(500))}) OR ({like}))");
            else
                where.Add("(" + like + ")");
            cmd.CommandText = $@"SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories
                WHERE {string.Join(" AND ", where)}
                ORDER BY is_pinned DESC, importance DESC, access_count DESC, updated_at DESC LIMIT @lim";
            // Twice the requested limit is fetched, with a minimum of one row: a limit of 5 reads
            // up to 10 rows, and a limit of 0 reads 1.
            cmd.Parameters.AddWithValue("@lim", Math.Max(1, req.Limit * 2));
            var list = new List<MemoryEntry>();
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(MemoryMapper.Read(r));
            return list;
        }

        /// <summary>记忆条数</summary>
        public int Count(string? project = null)
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // This filter matches the one in List, which lets Save size its snapshot to cover
            // every visible row.
            cmd.CommandText = @"SELECT COUNT(*) FROM memories
                WHERE kind=2 AND is_archived=0 AND (project=@proj OR scope='global')";
            cmd.Parameters.AddWithValue("@proj", project ?? "");
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
