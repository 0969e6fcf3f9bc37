/*
 * Records citation anchors found in answer or export text into a SQLite citations table, and reads
 * them back for display. RecordAnswer and RecordArtifact both pass into RecordCore. RecordCore
 * scans the text, resolves each anchor through KnowledgeBaseService, assigns an ordinal and writes
 * one row per resolved anchor. Message rows take session-wide ordinals from NextOrdinal, while
 * artifact rows are numbered within a single scan. EnsureTable must run before recording or
 * loading so the table and its partial unique indexes exist. LoadMarkers builds its per-anchor
 * view on top of LoadForSession.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent;

/// 溯源落库（双账本之一）：把已校验的引用写进 citations 表，
/// 点引用就能看原始段落靠的是这里的记录。
/// 消息账本 ordinal 不变式：(session, 文献) ↔ ordinal，口径由 NextOrdinal 独占——
///   老会话已记的文献沿用原号，新文献接 MAX+1；同一文献永远同号。
public static class CitationRecorder
{
    /// 产物账本：按导出目标文件登记，与消息账本解耦。
    /// 扫描逻辑与消息账本完全相同。
    public const string KindMessage = "message";
    public const string KindArtifact = "artifact";
    public const string SourceDocxExport = "docx_export";

    /// kind 区分两本账，message_id 为 NOT NULL DEFAULT 0（产物行无消息），
    /// 另有 artifact_key 与 project 列；两本账各有一个带条件的唯一索引。
    const string Ddl = @"
CREATE TABLE IF NOT EXISTS citations (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id TEXT NOT NULL,
    message_id INTEGER NOT NULL DEFAULT 0,
    kind TEXT NOT NULL DEFAULT 'message',
    artifact_key TEXT NOT NULL DEFAULT '',
    project TEXT NOT NULL DEFAULT '',
    ordinal INTEGER NOT NULL,
    item_id INTEGER NOT NULL,
    chunk_id INTEGER,
    page_start INTEGER,
    page_end INTEGER,
    char_start INTEGER,
    char_end INTEGER,
    quote_hash TEXT NOT NULL DEFAULT '',
    anchor_raw TEXT NOT NULL,
    source TEXT NOT NULL DEFAULT 'chat',
    title TEXT NOT NULL DEFAULT '',
    authors TEXT NOT NULL DEFAULT '',
    year TEXT NOT NULL DEFAULT '',
    scope_id INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL
);
CREATE UNIQUE INDEX IF NOT EXISTS ux_citations_msg_anchor ON citations(message_id, anchor_raw) WHERE kind='message';
CREATE UNIQUE INDEX IF NOT EXISTS ux_citations_artifact_anchor ON citations(artifact_key, anchor_raw) WHERE kind='artifact';
CREATE INDEX IF NOT EXISTS ix_citations_session ON citations(session_id, ordinal);
CREATE INDEX IF NOT EXISTS ix_citations_item ON citations(item_id);
CREATE INDEX IF NOT EXISTS ix_citations_artifact ON citations(artifact_key, ordinal);";

    public static void EnsureTable(SqliteConnection conn)
    {
        // The migration has to run first: CREATE UNIQUE INDEX IF NOT EXISTS would leave an old
        // unconditional index of the same name in place, so that index is dropped here and
        // recreated with its WHERE clause by the DDL below.
        MigrateMessageAnchorIndex(conn);    // 唯一索引先放宽，紧随 DDL 同一连接内落下
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Ddl;
        cmd.ExecuteNonQuery();
    }
    /// 消息账本唯一索引从无条件 (message_id, anchor_raw) 放宽到
    /// WHERE kind='message'。老索引是无条件唯一，产物行的 message_id 都是 0，
    /// 不同文件里的同一锚点会互相撞上。
    /// 一次性、幂等：不存在或已是带条件版则空转；删掉的旧索引由随后的 DDL 重建为带条件版。
    private static void MigrateMessageAnchorIndex(SqliteConnection conn)
    {
        using var check = conn.CreateCommand();
        check.CommandText = "SELECT sql FROM sqlite_master WHERE type='index' AND name='ux_citations_msg_anchor'";
        // ExecuteScalar yields null when no such index exists, so the as-cast gives null and the
        // method returns without changes.
        var existing = check.ExecuteScalar() as string;
        // Detection is a case-insensitive text search for WHERE in the stored index SQL, so any
        // filtered form counts as already migrated.
        if (string.IsNullOrEmpty(existing) || existing.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
            return;     // 不存在（新库会建带条件版）或已是带条件版
        using var drop = conn.CreateCommand();
        drop.CommandText = "DROP INDEX IF EXISTS ux_citations_msg_anchor";
        drop.ExecuteNonQuery();
    }

    /// 记一条消息账本：回答里识别到的每个锚点登记到 kind='message' 账本。
    /// 返回写入行数；没有锚点返回 0（调用方忽略，不影响正文）。
    public static int RecordAnswer(string dbPath, string sessionId, long messageId, string content)
        => RecordCore(dbPath, sessionId, messageId, KindMessage, "", "chat", content).Written;

    /// 记一条产物账本：导出目标文件引用导出前扫过的最终正文，
    /// 与消息账本解耦；异常上抛由调用方决定怎么退化。
    public static CitationRecordResult RecordArtifact(string dbPath, string sessionId,
                                                      string artifactKey, string content,
                                                      string source = SourceDocxExport)
    {
        // A blank key is rejected because the artifact index is keyed by (artifact_key,
        // anchor_raw), so an empty key would merge anchors from unrelated exports into one set of
        // rows.
        if (string.IsNullOrWhiteSpace(artifactKey))
            throw new ArgumentException("产物引用登记必须有 artifact_key（导出目标文件的完整路径），不能是空串",
                                        nameof(artifactKey));
        return RecordCore(dbPath, sessionId, messageId: 0, KindArtifact, artifactKey, source, content);
    }

    private static CitationRecordResult RecordCore(string dbPath, string sessionId, long messageId,
                                                   string kind, string artifactKey,
                                                   string source, string content)
    {
        var result = new CitationRecordResult();
        // Anchors are scanned once up front; with no anchors the empty result returns before any
        // database work, including the project lookup.
        var hits = CitationAnchor.ScanDistinct(content);
        if (hits.Count == 0) return result;

        bool isArtifact = kind == KindArtifact;
        // The project is read on its own short-lived connection before the main one opens, and
        // falls back to an empty string on failure.
        string project = ReadProject(dbPath, sessionId);
        // 产物层 ordinal 按本次扫描内文献首次出现的顺序分配，
        // 同一文献全篇一个号。
        var artifactOrdinals = new Dictionary<long, int>();
        // One pooled connection serves every lookup and insert in the loop; no transaction is
        // used, so rows written before an exception stay written.
        using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=True;");
        conn.Open();
        foreach (var h in hits)
        {
            // Anchors whose item or chunk cannot be resolved are reported in Unresolved with the
            // lookup's reason, and are never written.
            if (!KnowledgeBaseService.Instance.TryGetCitationTarget(h.ItemId, h.ChunkId, out var target, out string? reason))
            {
                result.Unresolved.Add(new CitationResolution { Anchor = h.Raw, ItemId = h.ItemId, Reason = reason });
                continue;
            }
            int ordinal;
            if (isArtifact)
            {
                // Example: items seen in the order A, B, A get ordinals 1, 2, 1; Count + 1 works
                // because the dictionary grows by exactly one entry per new item.
                if (!artifactOrdinals.TryGetValue(h.ItemId, out ordinal))
                    ordinal = artifactOrdinals[h.ItemId] = artifactOrdinals.Count + 1;
            }
            else
            {
                // Each row is inserted before the next anchor is handled, so NextOrdinal sees
                // earlier rows from this same scan, and two new items in one answer get
                // consecutive numbers.
                ordinal = NextOrdinal(conn, sessionId, h.ItemId);
            }
            using var cmd = conn.CreateCommand();
            // 产物层同锚再次登记时比对原文指纹，变了就记下供调用方告警。
            if (isArtifact)
            {
                // The old hash must be read before the upsert below, because the upsert overwrites
                // quote_hash with the new value.
                using var existing = conn.CreateCommand();
                existing.CommandText = @"SELECT quote_hash FROM citations
                    WHERE kind='artifact' AND artifact_key=@akey AND anchor_raw=@anchor LIMIT 1";
                existing.Parameters.AddWithValue("@akey", artifactKey);
                existing.Parameters.AddWithValue("@anchor", h.Raw);
                // A missing or blank stored hash means a first registration or an unhashed row,
                // and is not reported as a change.
                if (existing.ExecuteScalar() is string oldHash && !string.IsNullOrWhiteSpace(oldHash)
                    && !string.Equals(oldHash, target.QuoteHash, StringComparison.Ordinal))
                {
                    // 原文变了（重切后的存量锚点）：仍如实登记，但调用方会告警。
                    result.QuoteChanged.Add(h.Raw);
                }
            }
            // 两本账：索引表达式必须和上面 DDL 逐字一致，ON CONFLICT 才命中。
            cmd.CommandText = isArtifact ? @"INSERT INTO citations
                    (session_id, message_id, kind, artifact_key, project, ordinal, item_id, chunk_id,
                     page_start, page_end, char_start, char_end, quote_hash, anchor_raw, source,
                     title, authors, year, scope_id, created_at)
                    VALUES (@sid, 0, 'artifact', @akey, @project, @ordinal, @item, @chunk,
                     @ps, @pe, @cs, @ce, @qh, @anchor, @source, @title, @authors, @year, @scope, @ca)
                    ON CONFLICT(artifact_key, anchor_raw) WHERE kind='artifact' DO UPDATE SET
                        session_id=excluded.session_id, project=excluded.project, ordinal=excluded.ordinal,
                        item_id=excluded.item_id, chunk_id=excluded.chunk_id,
                        page_start=excluded.page_start, page_end=excluded.page_end,
                        char_start=excluded.char_start, char_end=excluded.char_end,
                        quote_hash=excluded.quote_hash, source=excluded.source,
                        title=excluded.title, authors=excluded.authors, year=excluded.year,
                        scope_id=excluded.scope_id, created_at=excluded.created_at" : @"INSERT INTO citations
                    (session_id, message_id, kind, artifact_key, project, ordinal, item_id, chunk_id,
                     page_start, page_end, char_start, char_end, quote_hash, anchor_raw, source,
                     title, authors, year, scope_id, created_at)
                    VALUES (@sid, @mid, 'message', '', @project, @ordinal, @item, @chunk,
                     @ps, @pe, @cs, @ce, @qh, @anchor, @source, @title, @authors, @year, @scope, @ca)
                    ON CONFLICT(message_id, anchor_raw) WHERE kind='message' DO NOTHING";
            // Both statements get the full parameter set; the message statement ignores @akey and
            // the artifact statement ignores @mid, writing literal '' and 0 for those columns.
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@mid", messageId);
            cmd.Parameters.AddWithValue("@akey", artifactKey);
            cmd.Parameters.AddWithValue("@source", source);
            cmd.Parameters.AddWithValue("@project", project);
            cmd.Parameters.AddWithValue("@ordinal", ordinal);
            cmd.Parameters.AddWithValue("@item", h.ItemId);
            cmd.Parameters.AddWithValue("@chunk", (object?)h.ChunkId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@ps", (object?)target.PageStart ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@pe", (object?)target.PageEnd ?? DBNull.Value);
            // Negative character offsets from the target are stored as NULL rather than as
            // numbers.
            cmd.Parameters.AddWithValue("@cs", target.CharStart < 0 ? DBNull.Value : target.CharStart);
            cmd.Parameters.AddWithValue("@ce", target.CharEnd < 0 ? DBNull.Value : target.CharEnd);
            cmd.Parameters.AddWithValue("@qh", target.QuoteHash);
            cmd.Parameters.AddWithValue("@anchor", h.Raw);
            cmd.Parameters.AddWithValue("@title", target.Title);
            cmd.Parameters.AddWithValue("@authors", target.Authors);
            cmd.Parameters.AddWithValue("@year", target.Year);
            cmd.Parameters.AddWithValue("@scope", target.ScopeId);
            // Timestamps are local time in round-trip ISO 8601 form.
            cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
            // On the message path, a conflicting (message, anchor) keeps the existing row and adds
            // 0 here, so re-recording the same answer writes nothing; the artifact path updates
            // the row and counts it.
            result.Written += cmd.ExecuteNonQuery();
            // The anchor is listed as resolved even when the conflict clause skipped the insert.
            result.Resolved.Add(new CitationResolution { Anchor = h.Raw, ItemId = h.ItemId, Ordinal = ordinal });
        }
        return result;
    }

    /// ordinal 分配口径的唯一实现（同一会话内 (session, item) 唯一、顺序稳定）：
    /// 1) 该会话该文献已有记录 → 沿用其原 ordinal（文献号一经定下永远不变，老会话不重编）；
    /// 2) 否则取 MAX(ordinal)+1。
    static int NextOrdinal(SqliteConnection conn, string sessionId, long itemId)
    {
        using (var reuse = conn.CreateCommand())
        {
            // If several rows for the item carry different ordinals, the smallest one is taken.
            reuse.CommandText = "SELECT ordinal FROM citations WHERE session_id=@sid AND kind='message' AND item_id=@item ORDER BY ordinal LIMIT 1";
            reuse.Parameters.AddWithValue("@sid", sessionId);
            reuse.Parameters.AddWithValue("@item", itemId);
            var existing = reuse.ExecuteScalar();
            if (existing != null && existing != DBNull.Value)
                return Convert.ToInt32(existing);
        }
        using var next = conn.CreateCommand();
        // Only the session's message rows count; an empty session yields 1, and one whose highest
        // ordinal is 4 yields 5.
        next.CommandText = @"SELECT COALESCE(MAX(ordinal), 0) + 1 FROM citations WHERE session_id=@sid AND kind='message'";
        next.Parameters.AddWithValue("@sid", sessionId);
        return Convert.ToInt32(next.ExecuteScalar());
    }

    /// 读会话当前所属项目；读不到记空串。
    static string ReadProject(string dbPath, string sessionId)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT active_project FROM chat_sessions WHERE id=@sid";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            // A missing session makes ExecuteScalar return null, which Convert.ToString turns into
            // an empty string.
            return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
        }
        catch { return ""; }
    }

    /// 消息账本的已标注形态（前端图章 + 导出消费）：anchor → 展示所需字段。
    /// 原始行复用 LoadForSession，不另写一份查询。
    public static Dictionary<string, object> LoadMarkers(string dbPath, string sessionId)
    {
        // Anchor keys compare ordinally, so anchors that differ only in case stay distinct.
        var rows = new Dictionary<string, object>(StringComparer.Ordinal);
        var raw = new List<CitationEntry>();
        foreach (var list in LoadForSession(dbPath, sessionId).Values)
            raw.AddRange(list);
        if (raw.Count == 0) return rows;

        // Existence is checked for all item ids in one call rather than once per row.
        var liveIds = KnowledgeBaseService.Instance.FilterExistingItemIds(raw.Select(e => e.ItemId));
        // Live hashes are cached per (item, chunk), including null for targets that no longer
        // resolve, so repeated anchors on one chunk cause a single lookup.
        var hashCache = new Dictionary<(long I, long? C), string?>();
        string? LiveHash(long itemId, long? chunkId)
        {
            if (hashCache.TryGetValue((itemId, chunkId), out var cached)) return cached;
            string? hash = KnowledgeBaseService.Instance.TryGetCitationTarget(itemId, chunkId, out var t, out _) && t != null
                ? t.QuoteHash : null;
            hashCache[(itemId, chunkId)] = hash;
            return hash;
        }

        foreach (var e in raw)
        {
            // Each anchor appears once in the result; when the same anchor was recorded under
            // several messages, the first row enumerated wins.
            if (string.IsNullOrEmpty(e.Anchor) || rows.ContainsKey(e.Anchor)) continue;
            bool live = liveIds.Contains(e.ItemId);
            // The check runs only for items that still exist and rows that stored a hash; a live
            // item whose chunk no longer resolves yields a null hash and is flagged as changed.
            bool changed = live && !string.IsNullOrEmpty(e.QuoteHash)
                && !string.Equals(LiveHash(e.ItemId, e.ChunkId), e.QuoteHash, StringComparison.Ordinal);
            // Values are anonymous objects, so consumers see the property names below exactly as
            // written.
            rows[e.Anchor] = new
            {
                ordinal = e.Ordinal,        // 前端图章角标：原样渲染
                item = e.ItemId,
                chunk = e.ChunkId,
                page = e.PageStart,
                title = e.Title,
                live = live,
                quoteChanged = changed
            };
        }
        return rows;
    }

    /// 一次取全会话所有消息账本引用行。
    /// 同 (message,anchor) 只会有一行（索引兜底），按 message 分组返回即可。
    public static Dictionary<long, List<CitationEntry>> LoadForSession(string dbPath, string sessionId)
    {
        var result = new Dictionary<long, List<CitationEntry>>();
        // Any failure, such as a missing table, is swallowed, and the caller gets whatever rows
        // were read before it, possibly none.
        try
        {
            using var conn = new SqliteConnection($"Data Source={dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Sorting by message and then ordinal keeps each message's list in citation-number
            // order.
            cmd.CommandText = @"SELECT message_id, anchor_raw, ordinal, item_id, chunk_id,
                                      page_start, page_end, title, quote_hash
                               FROM citations WHERE session_id=@sid AND kind='message'
                               ORDER BY message_id, ordinal";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                long mid = r.GetInt64(0);
                if (!result.TryGetValue(mid, out var list))
                    result[mid] = list = new List<CitationEntry>();
                list.Add(new CitationEntry
                {
                    MessageId = mid,
                    Anchor = r.GetString(1),
                    Ordinal = r.GetInt32(2),
                    ItemId = r.GetInt64(3),
                    ChunkId = r.IsDBNull(4) ? null : r.GetInt64(4),
                    PageStart = r.IsDBNull(5) ? null : r.GetInt32(5),
                    PageEnd = r.IsDBNull(6) ? null : r.GetInt32(6),
                    Title = r.IsDBNull(7) ? "" : r.GetString(7),
                    QuoteHash = r.IsDBNull(8) ? "" : r.GetString(8),
                });
            }
        }
        catch (Exception) { }
        return result;
    }

    static string Short(string id) => id.Length > 8 ? id[..8] : id;
}
