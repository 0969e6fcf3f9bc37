/*
 * Lists, adds and edits knowledge items in a SQLite table. GetItemsPaged builds one set of WHERE
 * conditions, binds their parameters on a COUNT command, and copies those parameters to a second
 * command that reads one page of rows. AddItem normalizes the content and fills literature
 * metadata fields and their provenance from the content. It can also fetch an embedding before
 * inserting the row, and it mirrors the tags into knowledge_item_tags through SyncItemTags. The
 * rating, tag and category updates change only a few columns, resync the tag table, then clear the
 * cache and raise change notifications. MergeProvenanceOnUpdate decides, field by field, whether
 * an edited metadata value counts as manual, refilled from the content, or kept.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using AcademicPaperAssistant.Models;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.AI;

using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 知识库服务 — 知识条目 CRUD + 语义检索(分块 / 哈希跳过 / 定时同步)。
    /// </summary>
    public partial class KnowledgeBaseService : IFeatureService
    {
        // ========== Workspace 统一查询 ==========
        /// <summary>共享工作台 <see cref="PaperWorkspaceEngine"/> 使用:按类型 / 分类 / 待处理筛选 + 排序 + 分页。</summary>
        public (List<KnowledgeItem> items, int total) QueryWorkspace(KnowledgeWorkspaceQuery query)
        {
            // A null query becomes a default query object, so SafePage and SafePageSize still
            // supply a usable page and size.
            query ??= new KnowledgeWorkspaceQuery();
            // The tag filter argument is passed as null, so workspace queries never filter by tag
            // here.
            return GetItemsPaged(
                query.SafePage, query.SafePageSize,
                query.Type, null,
                query.Search,
                query.AnchorOnly,
                query.Category,
                query.PendingFilter,
                query.Sort,
                query.Ids,
                query.ScopeId,
                query.ExcludeLiterature);
        }

        // ========== CRUD ==========

        public (List<KnowledgeItem> items, int total) GetItemsPaged(int page, int pageSize, KnowledgeType? typeFilter = null, string tagFilter = null, string search = null, bool anchorFilter = false, string categoryFilter = null, string pendingFilter = null, string sort = null, IEnumerable<long> ids = null, long? scopeId = null, bool excludeLiterature = false)
        {
            // The COUNT and the page query share this one connection and the same WHERE text.
            using var conn = OpenConnection();

            // Each entry is one condition, and they are later joined with AND. Parameters are
            // bound only on countCmd and copied to the data command afterwards.
            var whereConditions = new List<string>();

            // COUNT
            using var countCmd = conn.CreateCommand();
            // The helper binds its parameters on countCmd. When it returns null, no scope
            // condition is added.
            var sc = KnowledgeDbHelper.AddScopeCondition(countCmd, scopeId, "");
            if (sc != null) whereConditions.Add(sc);

            // COALESCE makes rows whose item_kind is NULL compare as '' and therefore stay in the
            // results.
            if (excludeLiterature)
                whereConditions.Add("COALESCE(item_kind, '') <> 'literature'");

            if (typeFilter.HasValue)
            {
                whereConditions.Add("type = @typeFilter");
                // The enum name is lowercased to match how AddItem stores the type column.
                countCmd.Parameters.AddWithValue("@typeFilter", typeFilter.Value.ToString().ToLower());
            }
            if (!string.IsNullOrWhiteSpace(tagFilter))
            {
                // The tag filter reads the knowledge_item_tags table kept by SyncItemTags and
                // matches the trimmed tag exactly.
                whereConditions.Add("id IN (SELECT item_id FROM knowledge_item_tags WHERE tag=@tagFilter)");
                countCmd.Parameters.AddWithValue("@tagFilter", tagFilter.Trim());
            }
            if (!string.IsNullOrWhiteSpace(search))
            {
                // BuildSearchCondition binds its own parameters on countCmd and returns only the
                // condition text.
                whereConditions.Add(BuildSearchCondition(countCmd, search));
            }
            if (anchorFilter)
            {
                whereConditions.Add("is_anchored = 1");
            }
            if (!string.IsNullOrWhiteSpace(categoryFilter))
            {
                // This is a prefix match: a filter of "A/B" binds "A/B%", which also matches
                // "A/B/C".
                whereConditions.Add("category_path LIKE @catFilter");
                countCmd.Parameters.AddWithValue("@catFilter", categoryFilter + "%");
            }
            if (!string.IsNullOrWhiteSpace(pendingFilter))
            {
                // A pendingFilter value that is not listed below adds no condition.
                switch (pendingFilter)
                {
                    case "unembedded":
                        // Unembedded means the embedding is NULL or zero length, the content is
                        // not blank, and the item is not rejected.
                        whereConditions.Add("(embedding IS NULL OR length(embedding) = 0) AND TRIM(content) <> '' AND COALESCE(quality_status, '') <> 'rejected'");
                        break;
                    case "uncategorized":
                        whereConditions.Add("(category_path IS NULL OR TRIM(category_path) = '')");
                        break;
                    case "unsummarized":
                        // Unsummarized means the content is longer than 300 characters, there is
                        // no summary_status, and the summary is blank or lacks the leading "[一句话]"
                        // marker.
                        whereConditions.Add("length(content) > 300 AND COALESCE(summary_status, '') = '' AND (summary IS NULL OR TRIM(summary) = '' OR summary NOT LIKE '[一句话]%')");
                        break;
                    case "summary_failed":
                        whereConditions.Add("COALESCE(summary_status, '') = 'failed'");
                        break;
                    case "lowquality":
                        whereConditions.Add("COALESCE(quality_status, '') = 'rejected'");
                        break;
                }
            }
            // Rejected rows are hidden from every listing except the lowquality filter. Adding
            // this condition next to that filter's condition would match nothing.
            if (pendingFilter != "lowquality")
            {
                whereConditions.Add("(quality_status IS NULL OR quality_status <> 'rejected')");
            }

            // The id filter is appended through the helper, which receives the connection and the
            // condition list.
            if (ids != null) KnowledgeDbHelper.AddIdFilter(conn, ids, whereConditions);
            // With no conditions the WHERE clause is empty, so the whole table is counted and
            // paged.
            string where = whereConditions.Count > 0 ? "WHERE " + string.Join(" AND ", whereConditions) : "";
            countCmd.CommandText = "SELECT COUNT(*) FROM knowledge_items " + where;
            // SQLite returns COUNT(*) as a boxed 64-bit integer, so it is unboxed as long before
            // narrowing to int.
            int total = (int)(long)countCmd.ExecuteScalar();

            // DATA (不读 content，只读前 300 字符用于预览)
            int offset = (page - 1) * pageSize;
            // ORDER BY is chosen from a fixed set, so the sort text itself never reaches the SQL.
            // A null or unknown value falls back to newest update first.
            string orderBy = sort switch
            {
                "created" => "created_at DESC",
                "title" => "title ASC",
                _ => "updated_at DESC"
            };

            // Content is cut to its first 300 characters for previews. The embedding is replaced
            // by a one-byte X'01' marker when present, so callers can tell a vector exists without
            // loading it. The column order here is what ReadKnowledgeItem receives at each
            // position.
            const string selectCols = "id, scope_id, title, type, substr(content,1,300), summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, CASE WHEN length(embedding) > 0 THEN X'01' ELSE NULL END, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id";

            using var cmd = conn.CreateCommand();
            // Only fixed text and the condition strings are put into the SQL. Filter values stay
            // bound as parameters.
            cmd.CommandText = $"SELECT {selectCols} FROM knowledge_items {where} ORDER BY {orderBy} LIMIT @limit OFFSET @offset";
            // A parameter object belongs to one command's collection, so each one is copied by
            // name and value rather than moved.
            foreach (SqliteParameter p in countCmd.Parameters)
                cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value));
            cmd.Parameters.AddWithValue("@limit", pageSize);
            // The offset skips earlier pages: page 3 with a page size of 20 gives (3-1)*20 = 40
            // rows skipped.
            cmd.Parameters.AddWithValue("@offset", offset);

            // The list capacity is preset to the page size, because LIMIT caps the row count at
            // that value.
            var items = new List<KnowledgeItem>(pageSize);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) items.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));

            // total counts every matching row, not just this page, so callers can work out the
            // page count.
            return (items, total);
        }

        // ========== 字段来源 =========================
        // 文献字段的值存放在 doi/journal/year/volume_pages/arxiv_id 这几个专用列，
        // 用 (source, confidence) 记录每个字段的出处。

        /// <summary>读item上某文献元数据字段的当前值（权威来自专用列）。</summary>
        internal static string MetaValue(KnowledgeItem item, string field) => field switch
        {
            "doi" => item.Doi ?? "",
            "journal" => item.Journal ?? "",
            "volume_pages" => item.VolumePages ?? "",
            "arxiv_id" => item.ArxivId ?? "",
            "year" => item.Year ?? "",
            _ => ""
        };

        /// <summary>
        /// A null value is stored as "", and an unknown field name changes nothing.
        /// </summary>
        internal static void SetMetaValue(KnowledgeItem item, string field, string value)
        {
            var v = value ?? "";
            switch (field)
            {
                case "doi": item.Doi = v; break;
                case "journal": item.Journal = v; break;
                case "volume_pages": item.VolumePages = v; break;
                case "arxiv_id": item.ArxivId = v; break;
                case "year": item.Year = v; break;
            }
        }

        /// <summary>新建条目：按优先级（manual > 识别结果）写入字段、记录来源。
        /// 专用列里已有值的字段记为 manual；为空的字段从正文识别结果补写。</summary>
        private static System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry>
            ProvenanceForNewItem(KnowledgeItem item)
        {
            // Field keys compare ordinally, so "doi" and "DOI" are different keys.
            var prov = NewProvenanceMap();
            // The content is parsed once, and the result serves every field in the loop.
            var extracted = KnowledgeMetadataExtractor.Extract(item.Content);
            foreach (var field in KnowledgeMetaProvenance.Fields)
            {
                // A value already set by the caller is kept and marked manual. The content is not
                // consulted for that field.
                if (!string.IsNullOrWhiteSpace(MetaValue(item, field)))
                {
                    // 写入时就在专用列里的值 = manual。
                    prov[field] = new KnowledgeMetaProvenance.Entry("manual");
                }
                else if (extracted.Has(field))
                {
                    // A blank field is filled on the item itself before the insert, for example an
                    // empty Doi taken from a DOI found in the content. Provenance is recorded only
                    // if the extractor gives an entry.
                    SetMetaValue(item, field, extracted.Value(field!));
                    if (extracted.Entry(field) is { } e) prov[field] = e;
                }
            }
            return prov;
        }

        /// <summary>编辑已有条目时的来源合并：
        /// 字段值相对库里变了 → manual；值为空 → 从正文识别结果补写；
        /// 提取值且正文已变 → 按正文重新提取；其余沿用旧来源。</summary>
        private static System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry>
            MergeProvenanceOnUpdate(KnowledgeItem item, KnowledgeItem? oldItem,
                System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry> oldProv,
                bool contentChanged)
        {
            // Each field falls into exactly one case below, checked in order: changed, blank,
            // extracted with changed content, or everything else.
            var merged = NewProvenanceMap();
            var extracted = KnowledgeMetadataExtractor.Extract(item.Content);
            foreach (var field in KnowledgeMetaProvenance.Fields)
            {
                var newVal = MetaValue(item, field);
                // With no old item every old value is "", so any non-blank field counts as changed
                // and becomes manual.
                var oldVal = oldItem != null ? MetaValue(oldItem, field) : "";
                var hadEntry = oldProv.TryGetValue(field, out var oldEntry);
                // Values are compared ordinally, so even a change in letter case counts as an
                // edit.
                if (!string.Equals(newVal, oldVal, System.StringComparison.Ordinal))
                {
                    // A value the user changed to something non-blank becomes manual. A value
                    // cleared to blank gets no entry and is not refilled in this pass.
                    if (!string.IsNullOrWhiteSpace(newVal))
                        merged[field] = new KnowledgeMetaProvenance.Entry("manual");
                    continue;
                }
                // The value is unchanged but blank, so the content may supply it, as it does for
                // new items.
                if (string.IsNullOrWhiteSpace(newVal))
                {
                    // 值为空：从正文识别结果补写
                    if (extracted.Has(field))
                    {
                        SetMetaValue(item, field, extracted.Value(field!));
                        if (extracted.Entry(field) is { } e2) merged[field] = e2;
                    }
                    continue;
                }
                // The value is unchanged but came from extraction and the content has changed, so
                // the new content decides the field.
                if (hadEntry && oldEntry.IsExtract && contentChanged)
                {
                    // 提取出的值 + 正文已变：让正文决定（块还在就重提）
                    if (extracted.Has(field))
                    {
                        SetMetaValue(item, field, extracted.Value(field!));
                        // The field is kept only when the extractor gives both a value and an
                        // entry. Otherwise the step below clears it to "".
                        if (extracted.Entry(field) is { } e) { merged[field] = e; continue; }
                    }
                    SetMetaValue(item, field, "");   // 正文里已无此字段
                    continue;
                }
                // 其余：沿用旧来源，无来源则记为 manual
                if (hadEntry) merged[field] = oldEntry;
                else merged[field] = new KnowledgeMetaProvenance.Entry("manual");
            }
            return merged;
        }

        /// <summary>
        /// This is the single place where provenance maps are created, so every map uses ordinal
        /// keys.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry>
            NewProvenanceMap() =>
            new(System.StringComparer.Ordinal);

        /// <summary>解码条目的字段来源表（当前各字段值请单独读 item 专用列，别看来源表）。</summary>
        public System.Collections.Generic.Dictionary<string, KnowledgeMetaProvenance.Entry>
            GetItemMetaProvenance(long id)
        {
            // The raw JSON is null when the row or the column value is missing. Decode receives
            // that null as is.
            return KnowledgeMetaProvenance.Decode(ReadMetaProvenanceRaw(id));
        }

        /// <summary>单条读取 meta_provenance 原始 JSON（无则 null）。
        /// 只读这一列，不拉整条条目。</summary>
        private string? ReadMetaProvenanceRaw(long id)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT meta_provenance FROM knowledge_items WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            // The as cast turns DBNull or a missing row into null instead of throwing.
            return cmd.ExecuteScalar() as string;
        }

        public KnowledgeItem AddItem(KnowledgeItem item, bool autoEmbed = true,
                                     System.Collections.Generic.IReadOnlyList<CharSpan>? pageSpans = null,
                                     SqliteConnection? connection = null, SqliteTransaction? transaction = null)
        {
            // Oversized content is rejected before any normalizing, embedding or database work.
            // The message formats the character count with group separators.
            if (item.Content?.Length > 500000)
            {
                int total = item.Content.Length;
                throw new System.InvalidOperationException(
                    $"内容有 {total:N0} 字，超过单条上限 {500000:N0} 字。" +
                    "数据库导出、源码包等整份文本不适合作为知识条目，建议只保留其中的说明文档。");
            }
            // Newlines are normalized first, so provenance extraction, the embedding and the
            // content hash all see the stored text.
            item.Content = KnowledgeDbHelper.NormalizeNewlines(item.Content);

            // 字段来源：专用列里已有的值以 manual 入账，其余按正文识别结果补写
            var prov = ProvenanceForNewItem(item);
            // The encoded provenance is bound to @mp in the INSERT below.
            string? provJson = KnowledgeMetaProvenance.Encode(prov);

            if (autoEmbed && !string.IsNullOrWhiteSpace(item.Content))
            {
                // An embedding is requested only in custom API mode or when the backend client is
                // logged in.
                if (ApiSettings.Load().IsCustomMode || BackendApiClient.IsLoggedIn())
                {
                    try
                    {
                        // The async call runs on the thread pool and is waited on synchronously,
                        // so its continuations do not need the calling thread's synchronization
                        // context. Any exception is swallowed, and the item is then inserted
                        // without a vector.
                        var vector = System.Threading.Tasks.Task.Run(
                            () => EmbeddingService.GetEmbeddingAsync(item.Content, default))
                            .GetAwaiter().GetResult();
                        // A null vector leaves the item's existing Embedding and EmbeddingModel
                        // unchanged.
                        if (vector != null)
                        {
                            item.Embedding = EmbeddingService.SerializeEmbedding(vector);
                            item.EmbeddingModel = EmbeddingService.GetModelName();
                        }
                    }
                    catch (System.Exception) { }
                }
            }

            // 文件框架 v3：强制 ID 隔离（万一调用方忘了设 ScopeId 归档）
            if (item.ScopeId <= 0)
                item.ScopeId = GetScopeId();

            // An Unknown kind is derived from Type, so item_kind is always written with a concrete
            // value.
            if (item.ItemKind == KnowledgeItemKind.Unknown)
                item.ItemKind = item.Type.FromType();
            if (string.IsNullOrWhiteSpace(item.ReadingStatus))
                item.ReadingStatus = "unread";

            // Only a non-blank citation key is passed through EnsureUniqueCitationKey. A blank key
            // is stored as "".
            if (!string.IsNullOrWhiteSpace(item.CitationKey))
            {
                item.CitationKey = EnsureUniqueCitationKey(item.CitationKey, 0);
            }

            // A connection is opened only when the caller did not pass one, and only that one is
            // disposed in finally. A caller's connection stays open.
            var conn = connection == null ? OpenConnection() : null;
            try
            {
                var conn2 = connection ?? conn;
                using var cmd = conn2!.CreateCommand();
                // When a transaction is given, the INSERT joins it, so it commits or rolls back
                // with the caller's other work.
                if (transaction != null)
                    cmd.Transaction = transaction;
                // The INSERT and last_insert_rowid() run as one command, so ExecuteScalar returns
                // the new row id.
                cmd.CommandText = @"INSERT INTO knowledge_items (scope_id, title, type, content, page_spans, summary, authors, source, year,
                    doi, journal, volume_pages, arxiv_id, meta_provenance, tags, is_anchored, category_path, file_path,
                    embedding, embedding_model, content_hash, quality_status, quality_reason, created_at, updated_at,
                    item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id)
                VALUES (@sc, @t, @ty, @c, @ps, @sm, @a, @s, @y,
                    @doi, @jn, @vp, @ax, @mp, @tg, @ia, @cp, @fp,
                    @em, @eml, @ch, @qs, @qr, @ca, @ua,
                    @kind, @reading, @rating, @citekey, @abstract, @url, @accessed, @litmeta, @primary);
                SELECT last_insert_rowid();";

                cmd.Parameters.AddWithValue("@sc", item.ScopeId);

                // The hash is computed over the normalized content. A null result is stored as "".
                cmd.Parameters.AddWithValue("@ch", KnowledgeDbHelper.ComputeContentHash(item.Content) ?? "");

                cmd.Parameters.AddWithValue("@t", item.Title);
                cmd.Parameters.AddWithValue("@ty", item.Type.ToString().ToLower());
                cmd.Parameters.AddWithValue("@c", item.Content);
                cmd.Parameters.AddWithValue("@ps", KnowledgePageSpans.Encode(pageSpans));
                // 没有 Summary 的条目会让列表里该条为空白
                if (string.IsNullOrWhiteSpace(item.Summary))
                    item.Summary = KnowledgeDbHelper.GenerateSummary(item.Content);
                // A blank summary was generated just above and written back to item, so the
                // returned object matches the row.
                cmd.Parameters.AddWithValue("@sm", item.Summary);
                cmd.Parameters.AddWithValue("@a", item.Authors ?? "");
                cmd.Parameters.AddWithValue("@s", item.Source ?? "");
                cmd.Parameters.AddWithValue("@y", item.Year ?? "");
                cmd.Parameters.AddWithValue("@doi", item.Doi ?? "");
                cmd.Parameters.AddWithValue("@jn", item.Journal ?? "");
                cmd.Parameters.AddWithValue("@vp", item.VolumePages ?? "");
                cmd.Parameters.AddWithValue("@ax", item.ArxivId ?? "");
                cmd.Parameters.AddWithValue("@mp", provJson);
                cmd.Parameters.AddWithValue("@tg", item.Tags ?? "[]");
                // The row is stored as anchored unless IsAnchored is exactly false.
                cmd.Parameters.AddWithValue("@ia", item.IsAnchored != false ? 1 : 0);
                cmd.Parameters.AddWithValue("@cp", item.CategoryPath ?? "");
                cmd.Parameters.AddWithValue("@fp", item.FilePath ?? "");
                // A missing embedding is stored as NULL, not as an empty blob. The unembedded
                // filter accepts both.
                cmd.Parameters.AddWithValue("@em", (object?)item.Embedding ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@eml", (object?)item.EmbeddingModel ?? System.DBNull.Value);
                cmd.Parameters.AddWithValue("@qs", item.QualityStatus ?? "");
                cmd.Parameters.AddWithValue("@qr", item.QualityReason ?? "");
                // The "o" format writes ISO 8601 round-trip timestamps that keep their time zone
                // kind.
                cmd.Parameters.AddWithValue("@ca", item.CreatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("@ua", item.UpdatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("@kind", item.ItemKind.ToDbValue());
                cmd.Parameters.AddWithValue("@reading", item.ReadingStatus ?? "unread");
                cmd.Parameters.AddWithValue("@rating", item.Rating);
                cmd.Parameters.AddWithValue("@citekey", item.CitationKey ?? "");
                cmd.Parameters.AddWithValue("@abstract", item.AbstractText ?? "");
                cmd.Parameters.AddWithValue("@url", item.Url ?? "");
                // A missing access time becomes a NULL column instead of an empty string.
                cmd.Parameters.AddWithValue("@accessed", item.AccessedAt.HasValue ? item.AccessedAt.Value.ToString("o") : System.DBNull.Value);
                cmd.Parameters.AddWithValue("@litmeta", item.LiteratureMetaJson ?? "");
                cmd.Parameters.AddWithValue("@primary", item.PrimarySourceId);

                // The id is written back to the item before tag sync, chunking and the return all
                // use it.
                item.Id = (long)cmd.ExecuteScalar()!;
                InvalidateCache();

                // Tags are written on the same connection and transaction as the row, so both take
                // effect together.
                SyncItemTags(conn2, item.Id, item.Tags, transaction);

                // With a caller's transaction, chunk embedding and the added and changed
                // notifications are all skipped here.
                if (transaction == null)
                {
                    // 非事务调用：被拒的低质量条目不分块向量化
                    if (autoEmbed && item.QualityStatus != "rejected") ChunkAndEmbedItem(item);
                    NotifyItemsChanged();
                    NotifyItemAdded();
                }
                return item;
            }
            finally { conn?.Dispose(); }
        }

        /// <summary>把条目的标签同步到 knowledge_item_tags 表。标签过滤从这张表读取，
        /// 而不是每次扫描 tags JSON。</summary>
        private static void SyncItemTags(SqliteConnection conn, long itemId, string? tagsJson, SqliteTransaction? transaction = null)
        {
            // A null, blank or unparsable tags string yields no tags, which removes all of the
            // item's tag rows.
            string[] tags;
            try
            {
                tags = string.IsNullOrWhiteSpace(tagsJson)
                    ? System.Array.Empty<string>()
                    : System.Text.Json.JsonSerializer.Deserialize<string[]>(tagsJson) ?? System.Array.Empty<string>();
            }
            catch { tags = System.Array.Empty<string>(); }

            // The tag rows are replaced as a whole: every old row goes first, then the current
            // list is inserted.
            using (var del = conn.CreateCommand())
            {
                if (transaction != null) del.Transaction = transaction;
                del.CommandText = "DELETE FROM knowledge_item_tags WHERE item_id=@id";
                del.Parameters.AddWithValue("@id", itemId);
                del.ExecuteNonQuery();
            }
            // An empty list ends after the delete, leaving the item with no tag rows.
            if (tags.Length == 0) return;

            using var ins = conn.CreateCommand();
            if (transaction != null) ins.Transaction = transaction;
            ins.CommandText = "INSERT OR IGNORE INTO knowledge_item_tags (item_id, tag) VALUES (@id, @tag)";
            ins.Parameters.AddWithValue("@id", itemId);
            // One parameter object is reused, and only its value changes for each tag.
            var p = ins.Parameters.Add("@tag", SqliteType.Text);
            foreach (var t in tags)
            {
                var tag = t?.Trim() ?? "";
                // Tags are trimmed and blanks skipped: ["a"," b ",""] inserts "a" and "b".
                if (tag.Length == 0) continue;
                p.Value = tag;
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>仅更新评分/标签（快速标注，不重算分块与向量）。
        /// rating=null 表示不改评分；tagsJson=null 表示不改标签。</summary>
        public bool UpdateItemRatingTags(long id, int? rating, string? tagsJson)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // Only literature rows are updated: item_kind 'literature', or a blank kind with type
            // 'literature'. Any other id updates nothing, and the method returns false.
            cmd.CommandText = @"UPDATE knowledge_items
                SET rating = COALESCE(@r, rating),
                    tags = CASE WHEN @t IS NULL THEN tags ELSE @t END,
                    updated_at = @u
                WHERE id = @id
                  AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature'))";
            // A rating is clamped to 0..5, so 7 becomes 5 and -1 becomes 0. A null rating binds
            // NULL, and COALESCE keeps the old value.
            cmd.Parameters.AddWithValue("@r", rating.HasValue ? System.Math.Clamp(rating.Value, 0, 5) : System.DBNull.Value);
            // A null tagsJson keeps the stored tags. Passing "[]" clears them instead.
            cmd.Parameters.AddWithValue("@t", (object?)tagsJson ?? System.DBNull.Value);
            cmd.Parameters.AddWithValue("@u", System.DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@id", id);
            // The method reports success only when the id matched a literature row.
            bool done = cmd.ExecuteNonQuery() > 0;
            // The tag table is resynced only when tags were actually supplied.
            if (done && tagsJson != null) SyncItemTags(conn, id, tagsJson);
            if (done) { InvalidateCache(); NotifyItemsChanged(); }
            return done;
        }

        /// <summary>更新分类路径和标签（不重算分块和向量，只更新变动的字段）。</summary>
        public void UpdateItemCategoryOnly(KnowledgeItem item)
        {
            // The timestamp is set on the object too, so the caller's item matches the row.
            item.UpdatedAt = System.DateTime.Now;

            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // This update has no item-kind restriction and does not check the affected row count.
            // The cache is cleared and notifications fire either way.
            cmd.CommandText = "UPDATE knowledge_items SET tags=@tg, category_path=@cp, updated_at=@ua WHERE id=@id";
            cmd.Parameters.AddWithValue("@tg", item.Tags ?? "[]");
            cmd.Parameters.AddWithValue("@cp", item.CategoryPath ?? "");
            cmd.Parameters.AddWithValue("@ua", item.UpdatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@id", item.Id);
            cmd.ExecuteNonQuery();
            // A null item.Tags is treated as no tags, so SyncItemTags removes all of the item's
            // tag rows.
            SyncItemTags(conn, item.Id, item.Tags);

            InvalidateCache();
            NotifyItemsChanged();
        }

    }
}
