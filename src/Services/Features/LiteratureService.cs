/*
 * Serves the literature side of a SQLite knowledge base: paged listing and full-text search of
 * literature rows in knowledge_items, metadata edits, deletion, a tree of collections with sort
 * order, PDF annotations with rectangles, excerpts and notes derived from a paper, citation
 * networks, and BibTeX/RIS/file import and export. Nearly every public method runs its work on the
 * thread pool through Task.Run and opens its own connection through
 * KnowledgeBaseService.OpenConnectionForLiterature; the file import is the one place that passes a
 * single connection and transaction to both AddItem and AddAttachment. A row counts as literature
 * when item_kind is 'literature', or when item_kind is empty and type is literature; IsLiterature
 * and GetAsync apply the same idea in C#, falling back to the type when ItemKind is Unknown. Every
 * importer calls FindDuplicate first and stores the raw bibliographic fields as JSON so the
 * exporters can write them back.
 */
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>文献服务：literature 语义层、收藏、导入、引用导出。文件本体仍由知识库/文档解析服务兜底。</summary>
public sealed class LiteratureService
{
    /// <summary>
    /// The knowledge base that every read and write in this class goes through; the constructor
    /// falls back to the shared KnowledgeBaseService.Instance when none is passed.
    /// </summary>
    private readonly KnowledgeBaseService _kb;
    /// <summary>
    /// Literature test used in SQL: rows with an empty or NULL item_kind still count when their
    /// type column is literature in any letter case. SearchFullTextIds, MigrateAttachmentsAsync and
    /// FindDuplicate spell out the same condition inline, so a change here has to be copied there
    /// too.
    /// </summary>
    private const string LiteratureWhere =
        "(item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature'))";
    /// <summary>
    /// Projection for list pages: content is cut to its first 300 characters, and the embedding is
    /// replaced by a one-byte blob X'01' or NULL, so a page does not load vectors yet can still
    /// tell whether one exists. The column order matches FullColumns because both are read by
    /// KnowledgeDbHelper.ReadKnowledgeItem by position.
    /// </summary>
    private const string ListColumns =
        "id, scope_id, title, type, substr(content,1,300), summary, authors, source, year, tags, is_anchored, " +
        "category_path, file_path, doi, journal, volume_pages, arxiv_id, " +
        "CASE WHEN length(embedding) > 0 THEN X'01' ELSE NULL END, content_hash, created_at, updated_at, " +
        "summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, " +
        "abstract, url, accessed_at, literature_meta_json, primary_source_id";
    /// <summary>
    /// Complete row projection for places that need the whole item, such as duplicate lookup and
    /// derived notes; ScalarItem puts it into the {0} slot of its SQL template.
    /// </summary>
    private const string FullColumns =
        "id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, " +
        "category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, " +
        "created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, " +
        "rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id";
    public LiteratureService(KnowledgeBaseService? kb = null) => _kb = kb ?? KnowledgeBaseService.Instance;

    /// <summary>
    /// Runs the synchronous Query on the thread pool; the token can stop the task before it starts
    /// and is also checked for each row read.
    /// </summary>
    public Task<LiteratureListResult> QueryAsync(LiteratureQuery? query, CancellationToken ct = default) =>
        Task.Run(() => Query(query, null, ct), ct);

    /// <summary>
    /// Same as the overload above, but a non-null ids list limits the results to those ids; null
    /// means no id restriction.
    /// </summary>
    public Task<LiteratureListResult> QueryAsync(LiteratureQuery? query, IReadOnlyList<long>? ids,
        CancellationToken ct = default) => Task.Run(() => Query(query, ids, ct), ct);

    /// <summary>
    /// Builds one list of WHERE conditions shared by a COUNT query and a paged SELECT, so total is
    /// the number of all matching rows while items holds only the requested page.
    /// </summary>
    private LiteratureListResult Query(LiteratureQuery? q, IReadOnlyList<long>? ids, CancellationToken ct)
    {
        // A null query means no filters, sorted by last update, first page of 50.
        q ??= new LiteratureQuery(null, null, null, null, null, null, null, "updated", 1, 50);
        // Page numbers below 1 become 1.
        int page = Math.Max(1, q.Page);
        // A zero or negative page size becomes 50 and anything above 500 is cut to 500; the offset
        // is then (page - 1) * pageSize, so page 3 with 50 per page skips 100 rows.
        int pageSize = Math.Clamp(q.PageSize <= 0 ? 50 : q.PageSize, 1, 500);
        using var conn = _kb.OpenConnectionForLiterature();
        var filters = new List<string> { LiteratureWhere };
        // 参数要同时挂到计数和数据两条命令上：SqliteCommand 不共享参数集合。
        using var count = conn.CreateCommand();
        using var data = conn.CreateCommand();
        void Param(string name, object value) { count.Parameters.AddWithValue(name, value); data.Parameters.AddWithValue(name, value); }

        // The domain label, English or Chinese, is turned into a scope key, and ResolveScopeFilter
        // decides whether any scope restriction applies.
        long? scope = _kb.ResolveScopeFilter(DomainToScopeKey(q.Domain));
        if (scope.HasValue)
        {
            // The scope helper is called on both commands so each gets its own parameters; only
            // the SQL text from this first call goes into the filter list and is used for both
            // statements.
            var cond = KnowledgeDbHelper.AddScopeCondition(count, scope, "");
            if (cond != null) filters.Add(cond);
            KnowledgeDbHelper.AddScopeCondition(data, scope, "");
        }
        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // Substring match across title, authors, journal and DOI; COALESCE turns NULL columns
            // into empty text so they simply fail to match. The search text is wrapped in % on
            // both sides, so "graph" finds "Graph Neural Networks" since SQLite LIKE ignores ASCII
            // case.
            filters.Add("(title LIKE @search OR COALESCE(authors,'') LIKE @search OR COALESCE(journal,'') LIKE @search OR COALESCE(doi,'') LIKE @search)");
            Param("@search", "%" + q.Search.Trim() + "%");
        }
        if (!string.IsNullOrWhiteSpace(q.ReadingStatus))
        {
            // Reading status is an exact match on the trimmed value, unlike the substring filters
            // for author and venue.
            filters.Add("reading_status = @reading");
            Param("@reading", q.ReadingStatus.Trim());
        }
        if (!string.IsNullOrWhiteSpace(q.Year))
        {
            // Year is compared as text, so "2020" matches only rows whose year is exactly that
            // string.
            filters.Add("year = @year");
            Param("@year", q.Year.Trim());
        }
        if (!string.IsNullOrWhiteSpace(q.Author))
        {
            filters.Add("COALESCE(authors,'') LIKE @author");
            Param("@author", "%" + q.Author.Trim() + "%");
        }
        if (!string.IsNullOrWhiteSpace(q.Venue))
        {
            filters.Add("COALESCE(journal,'') LIKE @venue");
            Param("@venue", "%" + q.Venue.Trim() + "%");
        }
        // The pattern skips both a null CollectionId and ids of zero or below.
        if (q.CollectionId is > 0)
        {
            // Membership is looked up through the collection join table, so an item in several
            // collections appears once.
            filters.Add("id IN (SELECT item_id FROM literature_collection_items WHERE collection_id = @collection)");
            Param("@collection", q.CollectionId.Value);
        }
        // The id restriction is appended to the same filter list, so it applies to both the count
        // and the page.
        if (ids != null) KnowledgeDbHelper.AddIdFilter(conn, ids, filters, "id");

        // Any unknown or null sort value falls back to newest update first; title sorting uses
        // NOCASE so letter case does not split the order.
        string order = q.Sort switch
        {
            "title" => "title COLLATE NOCASE ASC",
            "year" => "year DESC, title COLLATE NOCASE ASC",
            "created" => "created_at DESC",
            _ => "updated_at DESC",
        };
        string where = string.Join(" AND ", filters);
        // The count runs without LIMIT so it reports the full number of matches for the pager.
        count.CommandText = $"SELECT COUNT(*) FROM knowledge_items WHERE {where}";
        int total = Convert.ToInt32(count.ExecuteScalar() ?? 0);
        data.CommandText = $"SELECT {ListColumns} FROM knowledge_items WHERE {where} " +
            $"ORDER BY {order} LIMIT @limit OFFSET @offset";
        // Paging parameters go only on the data command; the count command has no @limit or
        // @offset in its SQL.
        data.Parameters.AddWithValue("@limit", pageSize);
        data.Parameters.AddWithValue("@offset", (page - 1) * pageSize);
        var items = new List<KnowledgeItem>(pageSize);
        using var reader = data.ExecuteReader();
        while (reader.Read())
        {
            // A cancelled request throws OperationCanceledException in the middle of reading
            // instead of returning a partial page.
            ct.ThrowIfCancellationRequested();
            items.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
        }
        return new LiteratureListResult(items, total);
    }

    /// <summary>
    /// Maps "academic"/"学术" and "office"/"办公" after trimming and lower-casing, so " Academic "
    /// becomes "academic"; anything else, including null, yields null.
    /// </summary>
    private static string? DomainToScopeKey(string? domain) => domain?.Trim().ToLowerInvariant() switch
    {
        "academic" or "学术" => "academic",
        "office" or "办公" => "office",
        _ => null
    };

    public async Task<KnowledgeItem?> GetAsync(long id, CancellationToken ct = default)
    {
        // Reads the item on the thread pool; a missing id returns null.
        var item = await Task.Run(() => _kb.GetItem(id), ct);
        if (item == null) return null;
        // Legacy rows whose ItemKind is Unknown are classified from their Type, so old literature
        // rows still pass.
        var kind = item.ItemKind == KnowledgeItemKind.Unknown
            ? KnowledgeItemKindExtensions.FromType(item.Type) : item.ItemKind;
        // Items of any other kind are reported as null, the same as a missing id.
        return kind == KnowledgeItemKind.Literature ? item : null;
    }

    /// <summary>全文检索文献 ID；3 个及以上字符走 FTS，短词做标题/摘要 LIKE。</summary>
    public Task<IReadOnlyList<long>> SearchFullTextIdsAsync(string query, int limit = 5000, CancellationToken ct = default) =>
        Task.Run(() => SearchFullTextIds(query, limit, ct), ct);

    /// <summary>
    /// An empty or blank query returns an empty array without opening a connection.
    /// </summary>
    private IReadOnlyList<long> SearchFullTextIds(string? query, int limit, CancellationToken ct)
    {
        string q = (query ?? "").Trim();
        if (q.Length == 0) return Array.Empty<long>();
        // The limit is clamped to 1..20000, so 0 becomes 1 and 50000 becomes 20000.
        limit = Math.Clamp(limit, 1, 20000);
        var ids = new List<long>();
        using var conn = _kb.OpenConnectionForLiterature();
        using var cmd = conn.CreateCommand();
        // Queries of three or more characters use the FTS index; shorter ones fall back to LIKE
        // below.
        if (q.Length >= 3)
        {
            // Tokens shorter than three characters are dropped and duplicates removed ignoring
            // case; if nothing remains, the whole trimmed query becomes the only term.
            var terms = KnowledgeTokenizer.Tokenize(q, int.MaxValue)
                .Where(t => t.Length >= 3).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (terms.Count == 0) terms.Add(q);
            // Each term becomes an FTS5 quoted phrase with inner quotes doubled, so characters
            // like - or * are not read as query syntax; terms are joined with OR, so the terms
            // graph and neural give "graph" OR "neural" and a row needs only one of them.
            string match = string.Join(" OR ", terms.Select(t => "\"" + t.Replace("\"", "\"\"") + "\""));
            // The FTS rowid is joined back to knowledge_items to apply the literature test and
            // drop rows whose quality_status is rejected; ordering by bm25 ascending puts the best
            // FTS5 matches first.
            cmd.CommandText = @"
                SELECT knowledge_items_fts.rowid
                  FROM knowledge_items_fts
                  JOIN knowledge_items i ON i.id = knowledge_items_fts.rowid
                 WHERE knowledge_items_fts MATCH @match
                   AND (i.item_kind = 'literature' OR (COALESCE(i.item_kind,'') = '' AND lower(i.type) = 'literature'))
                   AND COALESCE(i.quality_status,'') <> 'rejected'
                 ORDER BY bm25(knowledge_items_fts)
                 LIMIT @limit";
            cmd.Parameters.AddWithValue("@match", match);
        }
        else
        {
            // Short queries search title and summary by substring instead, newest first, with the
            // same literature and rejected filters.
            cmd.CommandText = @"
                SELECT i.id
                  FROM knowledge_items i
                 WHERE (i.item_kind = 'literature' OR (COALESCE(i.item_kind,'') = '' AND lower(i.type) = 'literature'))
                   AND (i.title LIKE @like OR COALESCE(i.summary,'') LIKE @like)
                   AND COALESCE(i.quality_status,'') <> 'rejected'
                 ORDER BY i.updated_at DESC
                 LIMIT @limit";
            cmd.Parameters.AddWithValue("@like", "%" + q + "%");
        }
        // The limit parameter is shared by both query shapes.
        cmd.Parameters.AddWithValue("@limit", limit);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            ct.ThrowIfCancellationRequested();
            // Only ids are returned; callers load the items themselves, for example through the
            // ids overload of QueryAsync.
            ids.Add(reader.GetInt64(0));
        }
        return ids;
    }

    /// <summary>编辑文献元数据。事中校验：只有确认是 literature 才写。</summary>
    public Task<bool> UpdateMetadataAsync(long id, LiteratureMetadataDraft draft, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Reads the current item first so that fields the draft does not carry keep their
            // stored values.
            var item = _kb.GetItem(id);
            // Returns false without writing when the item is missing, is not literature, or the
            // draft is null.
            if (item == null || !IsLiterature(item) || draft == null) return false;
            // A blank title keeps the old one; every other field below is overwritten, and a null
            // draft field clears it to an empty string.
            if (!string.IsNullOrWhiteSpace(draft.Title)) item.Title = draft.Title.Trim();
            item.Authors = draft.Authors?.Trim() ?? "";
            item.Year = draft.Year?.Trim() ?? "";
            item.Journal = draft.Journal?.Trim() ?? "";
            item.Doi = draft.Doi?.Trim() ?? "";
            item.ArxivId = draft.ArxivId?.Trim() ?? "";
            item.VolumePages = draft.VolumePages?.Trim() ?? "";
            item.AbstractText = draft.AbstractText?.Trim() ?? "";
            item.Url = draft.Url?.Trim() ?? "";
            // Any status other than read or reading, including null, is stored as unread.
            item.ReadingStatus = NormalizeReadingStatus(draft.ReadingStatus);
            // Rating is clamped to 0..5, so 7 is saved as 5 and -1 as 0.
            item.Rating = Math.Clamp(draft.Rating, 0, 5);
            // Tags are stored as a JSON array string, see NormalizeTags.
            item.Tags = NormalizeTags(draft.Tags);
            item.CitationKey = draft.CitationKey?.Trim() ?? "";
            _kb.UpdateItem(item);
            return true;
        }, ct);

    /// <summary>批量删除文献，并清理本模块托管附件。</summary>
    public Task<int> DeleteAsync(IReadOnlyList<long> ids, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var toDelete = new List<long>();
            var attachments = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Resolved once so each path can be tested for lying under the managed attachment
            // folder.
            string managedRoot = Path.GetFullPath(ManagedAttachmentRoot);
            // Distinct ids so an id listed twice is looked up and counted once.
            foreach (long id in (ids ?? Array.Empty<long>()).Distinct())
            {
                ct.ThrowIfCancellationRequested();
                var item = _kb.GetItem(id);
                // Ids that are missing or not literature are skipped and not counted.
                if (!IsLiterature(item) || item == null) continue;
                toDelete.Add(id);
                // FilePath is preferred; Source is the fallback path when FilePath is blank.
                string path = string.IsNullOrWhiteSpace(item.FilePath) ? item.Source : item.FilePath;
                // Only files under the managed folder are candidates for removal; paths outside it
                // are left on disk.
                if (!string.IsNullOrWhiteSpace(path) &&
                    Path.GetFullPath(path).StartsWith(managedRoot, StringComparison.OrdinalIgnoreCase))
                    attachments.Add(path);
            }
            // Rows are deleted before files so the reference count below sees only rows that
            // remain.
            if (toDelete.Count > 0) _kb.DeleteItems(toDelete);
            foreach (string path in attachments)
            {
                try
                {
                    using var conn = _kb.OpenConnectionForLiterature();
                    using var cmd = conn.CreateCommand();
                    // Managed copies are named by content hash, so several items can share one
                    // file; it is deleted only when no remaining row has that file_path.
                    cmd.CommandText = "SELECT COUNT(*) FROM knowledge_items WHERE file_path = @p";
                    cmd.Parameters.AddWithValue("@p", path);
                    // Errors for one file are swallowed so the other files are still processed and
                    // the returned count is not affected.
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0 && File.Exists(path)) File.Delete(path);
                }
                catch (Exception)
                {
                }
            }
            // Returns the number of literature rows deleted, not the number of files removed.
            return toDelete.Count;
        }, ct);

    /// <summary>附件文件被删除后，把保留的元数据指向用户新选择的文件，并复制成托管副本。</summary>
    public Task<string?> RelinkAttachmentAsync(long id, string newPath, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Returns null when the item is missing or not literature.
            var item = _kb.GetItem(id);
            if (!IsLiterature(item) || item == null) return null;
            // Also returns null when the new path is blank or the file does not exist.
            if (string.IsNullOrWhiteSpace(newPath) || !File.Exists(newPath)) return null;
            // Copies the chosen file into the managed folder; the hash is reused for the
            // attachment row.
            string stored = StoreManagedAttachment(newPath, out string hash);
            item.FilePath = stored;
            // Source keeps the path the user picked while FilePath points at the managed copy.
            item.Source = newPath;
            _kb.UpdateItem(item, null, false);
            using (var conn = _kb.OpenConnectionForLiterature())
            using (var cmd = conn.CreateCommand())
            {
                // All existing attachment rows for the item are removed so it ends with a single
                // row for the new file.
                cmd.CommandText = "DELETE FROM literature_attachments WHERE item_id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            // The new attachment row is written on its own connection; AddAttachment reports a
            // failure by returning false, and that value is not checked here.
            AddAttachment(id, stored, hash);
            return stored;
        }, ct);

    /// <summary>批量写入评分/标签。仅做确认过的 literature 项。</summary>
    public Task<int> BatchUpdateMetadataAsync(IReadOnlyList<long> ids, int? rating, string? tags,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Duplicate ids are removed so each item is updated once.
            var unique = (ids ?? Array.Empty<long>()).Distinct().ToList();
            // With no ids, or neither a rating nor tags supplied, nothing is written and 0 is
            // returned.
            if (unique.Count == 0 || (rating == null && tags == null)) return 0;
            // Tags are normalized once for all items; a null stays null and is passed on as such
            // to UpdateItemRatingTags.
            string? normalizedTags = tags == null ? null : NormalizeTags(tags);
            int updated = 0;
            foreach (long id in unique)
            {
                ct.ThrowIfCancellationRequested();
                // Only items for which UpdateItemRatingTags reports true are counted.
                if (_kb.UpdateItemRatingTags(id, rating, normalizedTags)) updated++;
            }
            return updated;
        }, ct);

    /// <summary>把旧版散落路径附件重新复制到托管目录。</summary>
    public Task<LiteratureAttachmentMigrationResult> MigrateAttachmentsAsync(
        IReadOnlyList<long>? ids = null, IProgress<string>? progress = null, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            string managedRoot = Path.GetFullPath(ManagedAttachmentRoot);
            // An explicit list is used as given after removing duplicates, so an empty list
            // migrates nothing.
            var candidateIds = (ids ?? Array.Empty<long>()).Distinct().ToList();
            // Only a null list triggers a scan of all literature rows.
            if (ids == null)
            {
                using var conn = _kb.OpenConnectionForLiterature();
                using var cmd = conn.CreateCommand();
                // file_path <> '' excludes empty paths, and NULL paths fall out too because the
                // comparison with NULL is not true.
                cmd.CommandText = "SELECT id FROM knowledge_items WHERE file_path <> '' " +
                    "AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature'))";
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) candidateIds.Add(reader.GetInt64(0));
            }
            int migrated = 0;
            int skipped = 0;
            int failed = 0;
            foreach (long id in candidateIds)
            {
                ct.ThrowIfCancellationRequested();
                var item = _kb.GetItem(id);
                // Missing or non-literature items count as skipped.
                if (!IsLiterature(item) || item == null) { skipped++; continue; }
                string path = string.IsNullOrWhiteSpace(item.FilePath) ? item.Source : item.FilePath;
                // A row whose file is gone counts as failed and is reported by title through
                // progress.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    failed++;
                    progress?.Report("跳过（文件不存在）：" + item.Title);
                    continue;
                }
                // Files already inside the managed folder are skipped.
                if (Path.GetFullPath(path).StartsWith(managedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }
                string stored = StoreManagedAttachment(path, out string hash);
                // StoreManagedAttachment returns the input path when copying fails, so equal paths
                // mean nothing was copied and the item is left unchanged.
                if (string.Equals(stored, path, StringComparison.OrdinalIgnoreCase)) { skipped++; continue; }
                item.FilePath = stored;
                // Only FilePath moves to the managed copy; Source still holds the original path.
                _kb.UpdateItem(item, null, false);
                // Replaces any existing attachment rows with one for the managed copy.
                ReplaceAttachmentRow(id, stored, hash);
                migrated++;
                progress?.Report("已迁移：" + item.Title);
            }
            return new LiteratureAttachmentMigrationResult(migrated, skipped, failed);
        }, ct);

    /// <summary>
    /// Deletes every attachment row of the item and then adds one for the given path; the delete
    /// and the insert run on separate connections.
    /// </summary>
    private void ReplaceAttachmentRow(long itemId, string path, string hash)
    {
        using (var conn = _kb.OpenConnectionForLiterature())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM literature_attachments WHERE item_id=@id";
            cmd.Parameters.AddWithValue("@id", itemId);
            cmd.ExecuteNonQuery();
        }
        AddAttachment(itemId, path, hash);
    }

    public Task<LiteratureImportItem> ImportRecordAsync(LiteratureRecordDraft? draft,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A missing draft or blank title yields a failed result labelled "citation-search",
            // since there is no title to label it with.
            if (draft == null || string.IsNullOrWhiteSpace(draft.Title))
                return new LiteratureImportItem("citation-search", false, false, "缺少标题");
            // Content is the abstract when present, otherwise the title, so the item always has
            // text for hashing and search.
            string content = string.IsNullOrWhiteSpace(draft.Abstract)
                ? draft.Title.Trim()
                : draft.Abstract.Trim();
            // Duplicate lookup tries DOI, arXiv id, title plus year, then the content hash of this
            // content.
            var dup = FindDuplicate(draft.Doi, draft.ArxivId, draft.Title, draft.Year, content);
            // A duplicate is reported with both flags true and the existing item's id.
            if (dup != null)
                return new LiteratureImportItem(draft.Title, true, true,
                    $"已存在：{dup.Title} (#{dup.Id})", dup.Id);
            try
            {
                // New records start as unread literature with Source "citation-search" and a
                // citation key built from title, authors and year.
                var item = _kb.AddItem(new KnowledgeItem
                {
                    Title = draft.Title.Trim(),
                    Type = KnowledgeType.Literature,
                    ItemKind = KnowledgeItemKind.Literature,
                    ReadingStatus = "unread",
                    Content = content,
                    Authors = draft.Authors?.Trim() ?? "",
                    Year = draft.Year?.Trim() ?? "",
                    Journal = draft.Journal?.Trim() ?? "",
                    Doi = draft.Doi?.Trim() ?? "",
                    ArxivId = draft.ArxivId?.Trim() ?? "",
                    VolumePages = draft.VolumePages?.Trim() ?? "",
                    AbstractText = draft.Abstract?.Trim() ?? "",
                    Url = draft.Url?.Trim() ?? "",
                    Source = "citation-search",
                    CitationKey = BuildCitationKey(draft.Title, draft.Authors, draft.Year)
                });
                return new LiteratureImportItem(draft.Title, true, false,
                    "已存入文献库：" + item.Title, item.Id);
            }
            catch (Exception ex)
            {
                // Any exception from AddItem becomes a failed result carrying the exception
                // message.
                return new LiteratureImportItem(draft.Title, false, false, ex.Message);
            }
        }, ct);

    public Task<ReferenceExtractionResult> ExtractReferencesAsync(long id, CancellationToken ct = default) =>
        Task.Run(() => _kb.ExtractReferences(id), ct);

    /// <summary>
    /// A null item is not literature; Unknown kinds fall back to the Type, as in GetAsync.
    /// </summary>
    private static bool IsLiterature(KnowledgeItem? item)
    {
        if (item == null) return false;
        var kind = item.ItemKind == KnowledgeItemKind.Unknown
            ? KnowledgeItemKindExtensions.FromType(item.Type)
            : item.ItemKind;
        return kind == KnowledgeItemKind.Literature;
    }

    /// <summary>
    /// Lower-cases and trims, so " Reading " becomes "reading"; "done" or null becomes "unread".
    /// </summary>
    private static string NormalizeReadingStatus(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "read" => "read",
        "reading" => "reading",
        _ => "unread"
    };

    // ====== M3 增补：元数据补全 / 引用网络 / 外部文献 ======

    /// <summary>仅在 DOI 或标题验证该条目本身时写入。</summary>
    public async Task<LiteratureEnrichmentResult> EnrichMetadataAsync(
        long id, CancellationToken ct = default)
    {
        // A missing item returns a failed result with zero fields written.
        var item = _kb.GetItem(id);
        if (item == null) return new LiteratureEnrichmentResult(false, "文献不存在", 0);
        // The stored provenance and the current values of the five fields are handed to
        // FetchAndPlanAsync, which builds the plan of what to write.
        var provenance = _kb.GetItemMetaProvenance(id);
        var current = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["doi"] = item.Doi ?? "",
            ["journal"] = item.Journal ?? "",
            ["volume_pages"] = item.VolumePages ?? "",
            ["arxiv_id"] = item.ArxivId ?? "",
            ["year"] = item.Year ?? ""
        };
        // WaitAsync(ct) only stops waiting when cancelled; the lookup itself is not given the
        // token.
        var plan = await KnowledgeMetadataLookup.FetchAndPlanAsync(
            item.Title, item.Doi, provenance, current).WaitAsync(ct);
        // Apply performs the write and returns how many fields changed.
        int written = KnowledgeMetadataLookup.Apply(_kb, id, plan);
        // Counts as success when the plan was admissible or at least one field was written.
        return new LiteratureEnrichmentResult(plan.Admissible || written > 0,
            KnowledgeMetadataLookup.Describe(plan, written), written);
    }

    /// <summary>无显式边数量限制；界面按双向链接、论文自带、外部文献分层。</summary>
    public Task<LiteratureCitationNetwork> GetCitationNetworkAsync(
        long literatureId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Outgoing references, incoming citations and external references go into three
            // separate lists.
            var cited = new List<LiteratureCitationLink>();
            var citedBy = new List<LiteratureCitationLink>();
            var external = new List<LiteratureCitationLink>();
            using var conn = _kb.OpenConnectionForLiterature();
            using (var cmd = conn.CreateCommand())
            {
                // Both endpoint items are joined so each row carries the title, authors, year and
                // DOI of whichever side is the other paper.
                cmd.CommandText = @"
                    SELECT r.source_id, r.target_id, r.origin, r.confidence,
                           s.title, s.authors, s.year, s.doi,
                           t.title, t.authors, t.year, t.doi
                      FROM knowledge_relations r
                      JOIN knowledge_items s ON s.id=r.source_id
                      JOIN knowledge_items t ON t.id=r.target_id
                     WHERE r.relation_type='cites' AND (r.source_id=@id OR r.target_id=@id)
                     ORDER BY r.id";
                cmd.Parameters.AddWithValue("@id", literatureId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // When this paper is the source, the link describes the target (columns 8 to
                    // 11) as a "reference"; otherwise it describes the source (columns 4 to 7) as
                    // "cited_by". A row where the paper cites itself lands in the outgoing list.
                    bool outgoing = r.GetInt64(0) == literatureId;
                    var link = outgoing
                        ? new LiteratureCitationLink(r.GetInt64(1), Str(r, 8), Str(r, 9), Str(r, 10),
                            Str(r, 11), "reference", Str(r, 2), r.IsDBNull(3) ? null : r.GetDouble(3), "")
                        : new LiteratureCitationLink(r.GetInt64(0), Str(r, 4), Str(r, 5), Str(r, 6),
                            Str(r, 7), "cited_by", Str(r, 2), r.IsDBNull(3) ? null : r.GetDouble(3), "");
                    (outgoing ? cited : citedBy).Add(link);
                }
            }
            using (var cmd = conn.CreateCommand())
            {
                // External references are unmatched citations stored outside knowledge_items,
                // ordered by insertion.
                cmd.CommandText = @"
                    SELECT e.id,e.title,e.authors,e.year,e.doi,e.journal,c.confidence,c.evidence,c.origin
                      FROM knowledge_external_citations c
                      JOIN knowledge_external_refs e ON e.id=c.external_id
                     WHERE c.source_item_id=@id
                     ORDER BY c.id";
                cmd.Parameters.AddWithValue("@id", literatureId);
                using var r = cmd.ExecuteReader();
                // Their item id is 0 because there is no knowledge item yet; ExternalId carries
                // the id that PromoteExternalReferenceAsync expects.
                while (r.Read())
                    external.Add(new LiteratureCitationLink(0, Str(r, 1), Str(r, 2), Str(r, 3), Str(r, 4),
                        "external", Str(r, 8), r.IsDBNull(6) ? null : r.GetDouble(6), Str(r, 7))
                    { ExternalId = r.GetInt64(0) });
            }
            return new LiteratureCitationNetwork(cited, citedBy, external);
        }, ct);

    public Task<LiteraturePromotionResult> PromoteExternalReferenceAsync(
        long externalId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            using var conn = _kb.OpenConnectionForLiterature();
            string title = "", authors = "", year = "", doi = "", journal = "";
            string raw = "";
            long ownerId = 0;
            using (var cmd = conn.CreateCommand())
            {
                // The subquery picks the citation with the lowest id as the owner, which decides
                // the new item's scope and the cites relation.
                cmd.CommandText = @"
                    SELECT e.title,e.authors,e.year,e.doi,e.journal,e.raw_text,
                           (SELECT c.source_item_id FROM knowledge_external_citations c
                             WHERE c.external_id=e.id ORDER BY c.id LIMIT 1)
                      FROM knowledge_external_refs e WHERE e.id=@id";
                cmd.Parameters.AddWithValue("@id", externalId);
                using var r = cmd.ExecuteReader();
                // An unknown external id leaves title empty, which leads to the failure result
                // below.
                if (r.Read())
                {
                    title=Str(r,0); authors=Str(r,1); year=Str(r,2); doi=Str(r,3); journal=Str(r,4); raw=Str(r,5);
                    ownerId=r.IsDBNull(6) ? 0 : r.GetInt64(6);
                }
            }
            if (string.IsNullOrWhiteSpace(title))
                return new LiteraturePromotionResult(false, 0, "外部文献没有标题，无法收为正式文献。");
            long existing=0;
            using (var cmd = conn.CreateCommand())
            {
                // An existing row matches when the DOI is non-empty and equal, or the title and
                // year are both exactly equal; only rows with item_kind 'literature' are searched.
                cmd.CommandText = @"
                    SELECT id FROM knowledge_items
                     WHERE item_kind='literature'
                       AND ((@doi<>'' AND doi=@doi) OR (title=@title AND year=@year))
                     LIMIT 1";
                cmd.Parameters.AddWithValue("@doi", doi.Trim());
                cmd.Parameters.AddWithValue("@title", title.Trim());
                cmd.Parameters.AddWithValue("@year", year.Trim());
                // ExecuteScalar gives null when no row matches, which becomes 0.
                existing = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            }
            // An existing match is reported as success with that item's id, so calling this twice
            // does not create two items.
            if (existing > 0) return new LiteraturePromotionResult(true, existing, "「"+title+"」已经在文献库中。");
            // The owner supplies the scope; without one, scope 1 is used.
            var owner = ownerId > 0 ? _kb.GetItem(ownerId) : null;
            // Content is the raw reference text or, failing that, the title, and the item is
            // tagged with a JSON array holding one tag.
            var saved = _kb.AddItem(new KnowledgeItem
            {
                Title=title.Trim(), Authors=authors.Trim(), Year=year.Trim(), Doi=doi.Trim(), Journal=journal.Trim(),
                Content=string.IsNullOrWhiteSpace(raw)?title.Trim():raw.Trim(),
                Type=KnowledgeType.Literature, ItemKind=KnowledgeItemKind.Literature,
                Source="external-ref", ScopeId=owner?.ScopeId ?? 1L,
                Tags="[\"外部文献\"]"
            }, false);
            if (ownerId>0)
            {
                // Adds a cites relation from the owner to the new item; a failure here is ignored
                // so the promotion still succeeds.
                try { _kb.AddRelation(ownerId, saved.Id, "cites", "reference", 1.0); } catch { }
            }
            return new LiteraturePromotionResult(true, saved.Id, "已收为文献：「"+title+"」。");
        }, ct);

    // ====== M3 增补：批注 ======

    public Task<long> AddAnnotationAsync(long literatureId, int? page, string quote,
        string? note = null, string color = "yellow", CancellationToken ct = default) =>
        AddAnnotationCoreAsync(literatureId, page, quote, note, color, null, ct);

    /// <summary>带 PDF 视口矩形的批注。</summary>
    public Task<long> AddAnnotationWithRectsAsync(long literatureId, int? page, string quote,
        string? note, string color, IReadOnlyList<LiteratureAnnotationRect>? rects,
        CancellationToken ct = default) =>
        AddAnnotationCoreAsync(literatureId, page, quote, note, color, rects, ct);

    /// <summary>
    /// Shared by both public overloads; a null rects list stores an annotation without rectangles.
    /// </summary>
    private Task<long> AddAnnotationCoreAsync(long literatureId, int? page, string quote,
        string? note, string color, IReadOnlyList<LiteratureAnnotationRect>? rects, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            // A blank quote throws inside the task, so the caller sees ArgumentException when
            // awaiting.
            if (string.IsNullOrWhiteSpace(quote))
                throw new ArgumentException("高亮内容不能为空", nameof(quote));
            using var conn = _kb.OpenConnectionForLiterature();
            // The annotation and its rectangles are written in one transaction; an exception
            // before Commit disposes the transaction uncommitted, which rolls back both.
            using var transaction = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            // last_insert_rowid() in the same batch returns the id of the row just inserted.
            cmd.CommandText = @"
                INSERT INTO literature_annotations(item_id,page,quote,note,color,created_at)
                VALUES (@item,@page,@quote,@note,@color,@created);
                SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@item", literatureId);
            // A missing page is stored as NULL.
            cmd.Parameters.AddWithValue("@page", page.HasValue ? page.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@quote", quote.Trim());
            cmd.Parameters.AddWithValue("@note", (note ?? "").Trim());
            // A blank color becomes yellow; other values are stored as given.
            cmd.Parameters.AddWithValue("@color", string.IsNullOrWhiteSpace(color) ? "yellow" : color);
            // Local time as text in a sortable year-first format.
            cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            long annId = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
            // Rectangles are written only when the annotation got a positive id and rectangles
            // were supplied.
            if (annId > 0 && rects != null && rects.Count > 0)
            {
                foreach (var rc in rects)
                {
                    // The same command is reused for each rectangle, so the previous parameters
                    // must be cleared before binding again.
                    cmd.Parameters.Clear();
                    cmd.CommandText = @"INSERT INTO literature_annotation_rects(annotation_id,x,y,w,h)
                        VALUES (@ann,@x,@y,@w,@h)";
                    cmd.Parameters.AddWithValue("@ann", annId);
                    cmd.Parameters.AddWithValue("@x", rc.X);
                    cmd.Parameters.AddWithValue("@y", rc.Y);
                    cmd.Parameters.AddWithValue("@w", rc.W);
                    cmd.Parameters.AddWithValue("@h", rc.H);
                    cmd.ExecuteNonQuery();
                }
            }
            transaction.Commit();
            return annId;
        }, ct);
    }

    public Task<List<LiteratureAnnotation>> GetAnnotationsAsync(long literatureId,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var list = new List<LiteratureAnnotation>();
            using var conn = _kb.OpenConnectionForLiterature();
            using (var cmd = conn.CreateCommand())
            {
                // NULL pages sort first in SQLite, so annotations without a page come before page
                // 1.
                cmd.CommandText =
                    "SELECT id,item_id,page,quote,note,color,created_at " +
                    "  FROM literature_annotations WHERE item_id=@id ORDER BY page,id";
                cmd.Parameters.AddWithValue("@id", literatureId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    // An unparseable timestamp leaves created at DateTime.MinValue.
                    DateTime.TryParse(Str(r, 6), out var created);
                    list.Add(new LiteratureAnnotation(r.GetInt64(0), r.GetInt64(1),
                        r.IsDBNull(2) ? null : r.GetInt32(2),
                        Str(r, 3), Str(r, 4), Str(r, 5), created));
                }
            }
            // 载入每条批注的矩形
            var result = new List<LiteratureAnnotation>(list.Count);
            // One command serves all annotations; each one runs its own rectangle query.
            using var rcmd = conn.CreateCommand();
            foreach (var a in list)
            {
                // Parameters are cleared before rebinding @id for the next annotation.
                rcmd.Parameters.Clear();
                rcmd.CommandText = "SELECT x,y,w,h FROM literature_annotation_rects WHERE annotation_id=@id ORDER BY id";
                rcmd.Parameters.AddWithValue("@id", a.Id);
                var rects = new List<LiteratureAnnotationRect>();
                using var rr = rcmd.ExecuteReader();
                while (rr.Read())
                    rects.Add(new LiteratureAnnotationRect(rr.GetDouble(0), rr.GetDouble(1), rr.GetDouble(2), rr.GetDouble(3)));
                // The record is copied with its rectangles attached rather than changed in place.
                result.Add(a with { Rects = rects });
            }
            return result;
        }, ct);

    public Task<bool> DeleteAnnotationAsync(long annotationId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Ids of zero or below return false without opening a connection.
            if (annotationId <= 0) return false;
            using var conn = _kb.OpenConnectionForLiterature();
            using var transaction = conn.BeginTransaction();
            // Rectangles are deleted first, in the same transaction as the annotation, so no
            // rectangle outlives its annotation.
            using (var rectCmd = conn.CreateCommand())
            {
                rectCmd.Transaction = transaction;
                rectCmd.CommandText = "DELETE FROM literature_annotation_rects WHERE annotation_id=@id";
                rectCmd.Parameters.AddWithValue("@id", annotationId);
                rectCmd.ExecuteNonQuery();
            }
            using var cmd = conn.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = "DELETE FROM literature_annotations WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", annotationId);
            int changed = cmd.ExecuteNonQuery();
            transaction.Commit();
            // True only when an annotation row was actually deleted.
            return changed > 0;
        }, ct);

    public Task<string> ExportAnnotationsMarkdownAsync(long literatureId, CancellationToken ct = default) =>
        ExportAnnotationsMarkdownAsync(literatureId, null, ct);

    /// <summary>按指定 ID 列表导出批注；onlyIds 为空即全部。</summary>
    public Task<string> ExportAnnotationsMarkdownAsync(long literatureId,
        IReadOnlyCollection<long>? onlyIds, CancellationToken ct = default) =>
        Task.Run(async () =>
        {
            // A missing item still exports, with a fallback heading.
            var item = _kb.GetItem(literatureId);
            var anns = await GetAnnotationsAsync(literatureId, ct);
            // A null or empty id list exports all annotations; otherwise only those ids are kept.
            if (onlyIds != null && onlyIds.Count > 0)
            {
                var keep = new HashSet<long>(onlyIds);
                anns = anns.Where(a => keep.Contains(a.Id)).ToList();
            }
            // With no annotations left the result is an empty string, not a heading alone.
            if (anns.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine($"# {item?.Title ?? "文献"} — PDF 高亮");
            sb.AppendLine();
            foreach (var a in anns)
            {
                // A missing page prints as "?", and newlines in the quote become spaces so each
                // highlight stays on one bullet line.
                sb.AppendLine($"- 第 {a.Page?.ToString() ?? "?"} 页：{a.Quote.Replace("\n", " ")}");
                if (!string.IsNullOrWhiteSpace(a.Note))
                    sb.AppendLine($"  - 笔记：{a.Note}");
            }
            // Trim drops the trailing newline after the last bullet.
            return sb.ToString().Trim();
        }, ct);

    // ====== M1' 补：批量写入 ======

    public Task<int> SetReadingStatusAsync(IReadOnlyList<long> ids, string status,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Input is trimmed and lower-cased, so "Read" is accepted as "read".
            string canonical = (status ?? "").Trim().ToLowerInvariant();
            // Any other value throws ArgumentException, unlike NormalizeReadingStatus which falls
            // back to unread.
            if (canonical is not ("unread" or "reading" or "read"))
                throw new ArgumentException("阅读状态只能是 unread/reading/read", nameof(status));
            // An empty list returns 0 before a connection is opened.
            if (ids.Count == 0) return 0;
            using var conn = _kb.OpenConnectionForLiterature();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Only rows matching LiteratureWhere are touched. Other ids add nothing to the
            // count.
            cmd.CommandText =
                "UPDATE knowledge_items SET reading_status=@s, updated_at=@u " +
                "WHERE id=@id AND " + LiteratureWhere;
            cmd.Parameters.AddWithValue("@s", canonical);
            cmd.Parameters.AddWithValue("@u", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // One typed parameter is created once and only its value changes per id, so the same
            // statement is reused for the whole batch.
            var pId = cmd.Parameters.Add("@id", SqliteType.Integer);
            int updated = 0;
            foreach (long id in ids)
            {
                pId.Value = id;
                // Each execution changes one row for a literature id and none otherwise, so the
                // sum is the count of items updated.
                updated += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return updated;
        }, ct);

    public Task<int> MoveToCollectionAsync(long collectionId, IReadOnlyList<long> ids,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A non-positive collection id or empty list returns 0.
            if (collectionId <= 0 || ids.Count == 0) return 0;
            using var conn = _kb.OpenConnectionForLiterature();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            int moved = 0;
            foreach (long id in ids)
            {
                // Parameters are cleared per item because the insert adds @c and @at, which would
                // be added again on the next pass.
                cmd.Parameters.Clear();
                // The item is first removed from every collection, so this moves rather than adds:
                // an item in A and B moved to C ends up only in C.
                cmd.CommandText = "DELETE FROM literature_collection_items WHERE item_id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                // INSERT OR IGNORE adds the membership; the return value counts rows actually
                // inserted.
                cmd.CommandText = "INSERT OR IGNORE INTO literature_collection_items(collection_id,item_id,added_at) " +
                                  "VALUES (@c,@id,@at)";
                cmd.Parameters.AddWithValue("@c", collectionId);
                cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                moved += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return moved;
        }, ct);

    public Task<bool> SetCollectionParentAsync(long id, long? parentId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A non-positive id or a collection made its own parent is refused.
            if (id <= 0 || parentId == id) return false;
            using var conn = _kb.OpenConnectionForLiterature();
            // 父链回溯防环，深度上限 100
            var cursor = parentId;
            // Walks up at most 100 ancestors from the proposed parent; reaching id would create a
            // cycle. Example: B is the parent of A, and setting B's parent to A visits A, then B,
            // and returns false.
            for (int depth = 0; cursor != null && cursor > 0 && depth < 100; depth++)
            {
                if (cursor == id) return false; // 禁止成环
                using var pCmd = conn.CreateCommand();
                pCmd.CommandText = "SELECT parent_id FROM literature_collections WHERE id=@id";
                pCmd.Parameters.AddWithValue("@id", cursor.Value);
                object? pr = pCmd.ExecuteScalar();
                cursor = (pr == null || pr is DBNull) ? null : Convert.ToInt64(pr);
            }
            // The parent is written first, and the sort order is computed afterwards.
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE literature_collections SET parent_id=@p WHERE id=@id";
            cmd.Parameters.AddWithValue("@p", parentId.HasValue ? parentId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            using var oCmd = conn.CreateCommand();
            // The new sort order is one above the largest at the new level; because the parent was
            // written first, that maximum includes this row's own old order. Siblings at 0, 1, 2
            // and a moved row at 5 give 6; a moved row at 0 gives 3.
            oCmd.CommandText = parentId == null
                ? "SELECT COALESCE(MAX(sort_order),0)+1 FROM literature_collections WHERE parent_id IS NULL"
                : "SELECT COALESCE(MAX(sort_order),0)+1 FROM literature_collections WHERE parent_id=@p";
            if (parentId != null) oCmd.Parameters.AddWithValue("@p", parentId.Value);
            // An empty level gives COALESCE(NULL,0)+1, that is 1.
            int order = Convert.ToInt32(oCmd.ExecuteScalar() ?? 0);
            using var uCmd = conn.CreateCommand();
            uCmd.CommandText = "UPDATE literature_collections SET sort_order=@s WHERE id=@id";
            uCmd.Parameters.AddWithValue("@s", order);
            uCmd.Parameters.AddWithValue("@id", id);
            uCmd.ExecuteNonQuery();
            return true;
        }, ct);

    public Task<bool> DeleteCollectionAsync(long id, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Ids of zero or below return false.
            if (id <= 0) return false;
            using var conn = _kb.OpenConnectionForLiterature();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Child collections become root collections instead of being deleted, and memberships
            // are removed, but the literature items themselves stay.
            cmd.CommandText = "UPDATE literature_collections SET parent_id=NULL WHERE parent_id=@id";
            // The @id parameter is bound once and reused by all three statements on this command.
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DELETE FROM literature_collection_items WHERE collection_id=@id";
            cmd.ExecuteNonQuery();
            cmd.CommandText = "DELETE FROM literature_collections WHERE id=@id";
            // True when the collection row existed and was removed.
            bool removed = cmd.ExecuteNonQuery() > 0;
            tx.Commit();
            return removed;
        }, ct);

    public Task<bool> MoveCollectionAsync(long id, long? newParentId, int newIndex, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A non-positive id or a collection moved under itself is refused.
            if (id <= 0 || newParentId == id) return false;
            using var conn = _kb.OpenConnectionForLiterature();
            // Every return before Commit disposes the transaction uncommitted, so a refused move
            // writes nothing.
            using var tx = conn.BeginTransaction();
            // 环检测：沿新父链回溯，遇自身则拒绝
            var cursor = newParentId;
            // Same ancestor walk as in SetCollectionParentAsync, run inside the transaction.
            for (int depth = 0; cursor != null && cursor > 0 && depth < 100; depth++)
            {
                if (cursor == id) return false;
                using var pCmd = conn.CreateCommand();
                pCmd.Transaction = tx;
                pCmd.CommandText = "SELECT parent_id FROM literature_collections WHERE id=@id";
                pCmd.Parameters.AddWithValue("@id", cursor.Value);
                object? pr = pCmd.ExecuteScalar();
                cursor = (pr == null || pr is DBNull) ? null : Convert.ToInt64(pr);
            }
            // 读目标层级的兄弟并重排
            var siblings = new List<long>();
            // Reads the target level without the moved collection, in current order with id as
            // tie-breaker.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = newParentId == null
                    ? "SELECT id FROM literature_collections WHERE parent_id IS NULL AND id<>@self ORDER BY sort_order,id"
                    : "SELECT id FROM literature_collections WHERE parent_id=@p AND id<>@self ORDER BY sort_order,id";
                if (newParentId != null) cmd.Parameters.AddWithValue("@p", newParentId.Value);
                cmd.Parameters.AddWithValue("@self", id);
                using var r = cmd.ExecuteReader();
                while (r.Read()) siblings.Add(r.GetInt64(0));
            }
            // The index is clamped, so siblings [A, B, C] with index 1 become [A, X, B, C], and
            // index 99 puts X last.
            siblings.Insert(Math.Clamp(newIndex, 0, siblings.Count), id);
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The parent is updated inside the same transaction as the reordering.
                cmd.CommandText = "UPDATE literature_collections SET parent_id=@p WHERE id=@id";
                cmd.Parameters.AddWithValue("@p", newParentId.HasValue ? newParentId.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
            }
            // The whole target level is renumbered 0..n-1; the level the collection left is not
            // renumbered, so gaps can remain there.
            for (int i = 0; i < siblings.Count; i++)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE literature_collections SET sort_order=@s WHERE id=@id";
                cmd.Parameters.AddWithValue("@s", i);
                cmd.Parameters.AddWithValue("@id", siblings[i]);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return true;
        }, ct);

    public Task<int> DeleteCollectionsAsync(IReadOnlyList<long> ids, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // Non-positive ids are dropped and duplicates removed.
            var unique = ids.Where(i => i > 0).Distinct().ToList();
            if (unique.Count == 0) return 0;
            using var conn = _kb.OpenConnectionForLiterature();
            using var tx = conn.BeginTransaction();
            int removed = 0;
            // Each collection gets the same three steps as DeleteCollectionAsync, all inside one
            // transaction.
            foreach (long id in unique)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "UPDATE literature_collections SET parent_id=NULL WHERE parent_id=@id";
                cmd.Parameters.AddWithValue("@id", id);
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM literature_collection_items WHERE collection_id=@id";
                cmd.ExecuteNonQuery();
                cmd.CommandText = "DELETE FROM literature_collections WHERE id=@id";
                // Counts collection rows actually deleted.
                removed += cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return removed;
        }, ct);

    // ====== M1 增补：摘录/笔记 ======

    private static string Str(Microsoft.Data.Sqlite.SqliteDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);
    /// <summary>
    /// An excerpt's body is the quote with the optional note appended, titled from the source
    /// paper.
    /// </summary>
    public Task<long> CreateExcerptAsync(long literatureId, string quote, string? note,
        string? tags, CancellationToken ct = default) =>
        Task.Run(() => CreateDerived(literatureId, quote, note, tags, KnowledgeItemKind.Excerpt, null), ct);

    /// <summary>
    /// A note uses the explicit title and the given content; there is no separate note text.
    /// </summary>
    public Task<long> CreateNoteAsync(long literatureId, string title, string content,
        string? tags, CancellationToken ct = default) =>
        Task.Run(() => CreateDerived(literatureId, content, null, tags, KnowledgeItemKind.Note, title), ct);

    private long CreateDerived(long literatureId, string content, string? note, string? tags,
        KnowledgeItemKind kind, string? explicitTitle)
    {
        // A missing source item throws InvalidOperationException; its kind is not checked.
        var origin = _kb.GetItem(literatureId)
            ?? throw new InvalidOperationException($"文献 #{literatureId} 不存在");
        // Blank content throws ArgumentException.
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("内容不能为空", nameof(content));
        string body = content.Trim();
        // The note follows the content after a blank line.
        if (!string.IsNullOrWhiteSpace(note)) body += "\n\n" + note.Trim();
        // Used both in the generated title and as the Source of the new item.
        string sourceTitle = string.IsNullOrWhiteSpace(origin.Title) ? $"文献 #{literatureId}" : origin.Title;
        // 保留「来源文献」在标题中：只有「摘录 · Title」「阅读笔记 · Title」前缀；
        // 不另开第二条来源条。
        string title = string.IsNullOrWhiteSpace(explicitTitle)
            ? (kind == KnowledgeItemKind.Excerpt ? "摘录 · " : "阅读笔记 · ") +
              (sourceTitle.Length > 36 ? sourceTitle[..36] + "…" : sourceTitle)
            : explicitTitle.Trim();
        // The new item inherits scope, authors, year and category path from the source; Summary
        // holds the first 200 characters of the untrimmed content, and PrimarySourceId is what
        // GetDerivedNotesAsync looks up.
        var draft = new KnowledgeItem
        {
            ScopeId = origin.ScopeId,
            Title = title,
            Type = KnowledgeType.Concept,      // 与旧数据兼容，kind 才是真相
            ItemKind = kind,
            Content = body,
            Summary = content.Length > 200 ? content[..200] : content,
            Source = sourceTitle,
            Authors = origin.Authors,
            Year = origin.Year,
            CategoryPath = origin.CategoryPath,
            Tags = NormalizeTags(tags),
            PrimarySourceId = literatureId,
            ReadingStatus = "read"            // 摘录/笔记默认视为已读
        };
        // AddItem returns the saved item carrying its new id.
        var saved = _kb.AddItem(draft);
        // The derived_from link is added after saving; if it fails, the item still exists and
        // PrimarySourceId still ties it to the paper.
        LinkDerived(saved.Id, literatureId);
        return saved.Id;
    }

    /// <summary>
    /// Errors are swallowed, so a failed link never undoes the saved note.
    /// </summary>
    private void LinkDerived(long noteId, long literatureId)
    {
        try
        {
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE keeps a repeated link from raising an error.
            cmd.CommandText = @"INSERT OR IGNORE INTO knowledge_links
                (source_item_id,target_item_id,relation_type,created_at)
                VALUES (@s,@t,'derived_from',@at)";
            cmd.Parameters.AddWithValue("@s", noteId);
            cmd.Parameters.AddWithValue("@t", literatureId);
            // Timestamp in the round-trip "o" format.
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }
        catch (Exception)
        {
        }
    }

    private static string NormalizeTags(string? tags)
    {
        // Blank or null input becomes an empty JSON array.
        if (string.IsNullOrWhiteSpace(tags)) return "[]";
        // Splits on ASCII and full-width commas and semicolons, spaces and tabs, so "ml, 深度学习；ml"
        // gives ["ml","深度学习"]; a tag containing a space is split in two, and duplicates are
        // removed case-sensitively.
        var values = tags.Split(new[] { ',', '，', ';', '；', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToArray();
        return JsonSerializer.Serialize(values);
    }

    public Task<IReadOnlyList<LiteratureCollection>> GetCollectionsAsync(CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var items = new List<LiteratureCollection>();
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // Returns a flat list with parent ids and per-collection item counts; callers build
            // the tree themselves.
            cmd.CommandText = @"SELECT c.id,c.name,c.parent_id,c.sort_order,
                       (SELECT COUNT(*) FROM literature_collection_items i WHERE i.collection_id=c.id)
                  FROM literature_collections c ORDER BY c.sort_order,c.name";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                items.Add(new LiteratureCollection(r.GetInt64(0), r.GetString(1),
                    r.IsDBNull(2) ? null : r.GetInt64(2), r.GetInt32(3), r.GetInt32(4)));
            return (IReadOnlyList<LiteratureCollection>)items;
        }, ct);

    /// <summary>创建收藏夹（可指定父级；根级父为 null）。</summary>
    public Task<long> CreateCollectionAsync(string name, long? parentId = null,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A blank name throws ArgumentException.
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("收藏夹名称不能为空", nameof(name));
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // New collections start at sort order 0 under the given parent or at root;
            // last_insert_rowid() returns the new id.
            cmd.CommandText = @"INSERT INTO literature_collections (name,parent_id,sort_order,created_at)
                VALUES (@n,@p,0,@at); SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@n", name.Trim());
            cmd.Parameters.AddWithValue("@p", parentId.HasValue ? parentId.Value : DBNull.Value);
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            return Convert.ToInt64(cmd.ExecuteScalar());
        }, ct);

    public Task<bool> RenameCollectionAsync(long id, string name, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            // A non-positive id or blank name returns false.
            if (id <= 0 || string.IsNullOrWhiteSpace(name)) return false;
            try
            {
                using var conn = _kb.OpenConnectionForLiterature();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE literature_collections SET name=@n WHERE id=@id";
                cmd.Parameters.AddWithValue("@n", name.Trim());
                cmd.Parameters.AddWithValue("@id", id);
                return cmd.ExecuteNonQuery() > 0;
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex) when (ex.SqliteErrorCode == 19) // UNIQUE
            {
                // Error code 19 is SQLite's constraint violation; it is reported as false instead
                // of an exception.
                return false;
            }
        }, ct);

    public Task AddToCollectionAsync(long collectionId, long itemId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // INSERT OR IGNORE makes adding the same item twice a no-op.
            cmd.CommandText = @"INSERT OR IGNORE INTO literature_collection_items (collection_id,item_id,added_at)
                VALUES (@c,@i,@at)";
            cmd.Parameters.AddWithValue("@c", collectionId);
            cmd.Parameters.AddWithValue("@i", itemId);
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }, ct);

    public Task RemoveFromCollectionAsync(long collectionId, long itemId, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // Removing a membership that does not exist changes nothing and does not throw.
            cmd.CommandText = "DELETE FROM literature_collection_items WHERE collection_id=@c AND item_id=@i";
            cmd.Parameters.AddWithValue("@c", collectionId);
            cmd.Parameters.AddWithValue("@i", itemId);
            cmd.ExecuteNonQuery();
        }, ct);

    public Task<LiteratureImportReport> ImportFilesAsync(IReadOnlyList<string> paths, CancellationToken ct = default) =>
        Task.Run(() => ImportFiles(paths, ct), ct);

    private LiteratureImportReport ImportFiles(IReadOnlyList<string> paths, CancellationToken ct)
    {
        var results = new List<LiteratureImportItem>();
        // The document parser is resolved once per import call.
        var parser = AppServiceProvider.GetService<IDocumentParser>();
        foreach (string path in paths ?? Array.Empty<string>())
        {
            ct.ThrowIfCancellationRequested();
            // Missing or blank paths are recorded as failures and the loop continues.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                results.Add(new LiteratureImportItem(path ?? "", false, false, "文件不存在"));
                continue;
            }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            // Bibliography files are routed to the text importers by lower-cased extension, and
            // their per-entry results are merged into this report.
            if (ext is ".bib" or ".bibtex")
            {
                var report = ImportBibTeX(File.ReadAllText(path), ct);
                results.AddRange(report.Items);
                continue;
            }
            if (ext == ".ris")
            {
                var report = ImportRis(File.ReadAllText(path), ct);
                results.AddRange(report.Items);
                continue;
            }
            try
            {
                // Other files go through the document parser; empty extracted text is a failure
                // with the parser's error or a default message.
                DocumentParseResult parsed = parser.Parse(path);
                if (string.IsNullOrWhiteSpace(parsed.Content))
                {
                    results.Add(new LiteratureImportItem(path, false, false, parsed.Error ?? "未能提取正文"));
                    continue;
                }
                // The title comes from the document metadata, else the file name without
                // extension.
                string title = !string.IsNullOrWhiteSpace(parsed.Metadata.Title)
                    ? parsed.Metadata.Title.Trim() : Path.GetFileNameWithoutExtension(path);
                // DOI, arXiv id, journal and volume/pages are pulled from the text; a year from
                // the parser's metadata wins over one found in the text.
                var ex = KnowledgeMetadataExtractor.Extract(parsed.Content);
                string doi = ex.Has("doi") ? ex.Value("doi") : "";
                string arxiv = ex.Has("arxiv_id") ? ex.Value("arxiv_id") : "";
                string year = !string.IsNullOrWhiteSpace(parsed.Metadata.Year) ? parsed.Metadata.Year
                    : ex.Has("year") ? ex.Value("year") : "";
                string journal = ex.Has("journal") ? ex.Value("journal") : "";
                // The duplicate check runs before any copying, so a duplicate file creates no
                // managed copy.
                var duplicate = FindDuplicate(doi, arxiv, title, year, parsed.Content);
                if (duplicate != null)
                {
                    results.Add(new LiteratureImportItem(path, true, true,
                        $"已存在：{duplicate.Title} (#{duplicate.Id})", duplicate.Id));
                    continue;
                }
                // The file is copied before the transaction; on copy failure the original path
                // comes back and is stored instead.
                string stored = StoreManagedAttachment(path, out string attachmentHash);
                // Source keeps the original path while FilePath holds the managed copy.
                var item = new KnowledgeItem
                {
                    Title = title,
                    Type = KnowledgeType.Literature,
                    ItemKind = KnowledgeItemKind.Literature,
                    ReadingStatus = "unread",
                    Content = parsed.Content,
                    Authors = parsed.Metadata.Authors ?? "",
                    Source = path,
                    FilePath = stored,
                    Year = year,
                    Doi = doi,
                    ArxivId = arxiv,
                    Journal = journal,
                    VolumePages = ex.Has("volume_pages") ? ex.Value("volume_pages") : "",
                    CitationKey = BuildCitationKey(title, parsed.Metadata.Authors, year),
                    AbstractText = ""
                };
                // The item insert and its attachment row share one connection and transaction.
                using var conn = _kb.OpenConnectionForLiterature();
                using var tx = conn.BeginTransaction();
                var stored1 = _kb.AddItem(item, true, parsed.PageSpans, conn, tx);
                // AddAttachment reports failure by returning false rather than throwing, so the
                // rollback and exception here turn it into a failed result in the catch below.
                if (!AddAttachment(stored1.Id, stored, attachmentHash, conn, tx))
                {
                    tx.Rollback();
                    throw new InvalidOperationException("附件登记失败，已回滚文献「" + stored1.Title + "」");
                }
                tx.Commit();
                // Chunking and embedding run after commit and are skipped for items whose quality
                // status came back as rejected.
                if (stored1.QualityStatus != "rejected")
                    _kb.ChunkAndEmbedItem(stored1);
                results.Add(new LiteratureImportItem(path, true, false, "已导入：" + stored1.Title, stored1.Id));
            }
            catch (Exception ex)
            {
                // Any exception for this path becomes a failed result and the loop moves on to the
                // next file.
                results.Add(new LiteratureImportItem(path, false, false, ex.Message));
            }
        }
        return new LiteratureImportReport(results);
    }

    public Task<LiteratureImportReport> ImportBibTeXAsync(TextReader reader, CancellationToken ct = default) =>
        Task.Run(() => ImportBibTeX(reader.ReadToEnd(), ct), ct);

    private LiteratureImportReport ImportBibTeX(string text, CancellationToken ct)
    {
        var results = new List<LiteratureImportItem>();
        // Each parsed entry is handled on its own, so one bad entry does not stop the rest.
        foreach (var entry in BibTeXParser.Parse(text))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The eprint field is used as the arXiv id for duplicate lookup and storage.
                string doi = entry.Field("doi");
                // The content passed for hashing is the title, a newline and the abstract.
                var dup = FindDuplicate(doi, entry.Field("eprint"), entry.Field("title"), entry.Field("year"),
                    entry.Field("title") + "\n" + entry.Field("abstract"));
                if (dup != null)
                {
                    results.Add(new LiteratureImportItem(entry.Key, true, true,
                        $"已存在：{dup.Title} (#{dup.Id})", dup.Id));
                    continue;
                }
                // Title falls back to the entry key; content is the abstract or, without one, the
                // key and title; booktitle stands in for a missing journal, and all parsed fields
                // plus the entry type are kept as JSON for export.
                var item = new KnowledgeItem
                {
                    Title = string.IsNullOrWhiteSpace(entry.Field("title")) ? entry.Key : entry.Field("title"),
                    Type = KnowledgeType.Literature,
                    ItemKind = KnowledgeItemKind.Literature,
                    ReadingStatus = "unread",
                    Content = string.IsNullOrWhiteSpace(entry.Field("abstract"))
                        ? entry.Key + "\n" + entry.Field("title")
                        : entry.Field("abstract"),
                    Authors = entry.Field("author"),
                    Source = "bibtex",
                    Year = entry.Field("year"),
                    Doi = doi,
                    ArxivId = entry.Field("eprint"),
                    Journal = string.IsNullOrWhiteSpace(entry.Field("journal"))
                        ? entry.Field("booktitle") : entry.Field("journal"),
                    VolumePages = JoinVolumePages(entry.Field("volume"), entry.Field("number"), entry.Field("pages")),
                    CitationKey = string.IsNullOrWhiteSpace(entry.Key) ? BuildCitationKey(entry.Field("title"), entry.Field("author"), entry.Field("year")) : entry.Key,
                    AbstractText = entry.Field("abstract"),
                    LiteratureMetaJson = SerializeBibFields(entry.Fields, entry.Type),
                    Url = entry.Field("url")
                };
                // Any exception from AddItem is caught below and recorded against the entry key.
                var saved = _kb.AddItem(item);
                results.Add(new LiteratureImportItem(entry.Key, true, false, "已导入：" + saved.Title, saved.Id));
            }
            catch (Exception ex)
            {
                results.Add(new LiteratureImportItem(entry.Key, false, false, ex.Message));
            }
        }
        return new LiteratureImportReport(results);
    }

    public Task<LiteratureImportReport> ImportRisAsync(TextReader reader, CancellationToken ct = default) =>
        Task.Run(() => ImportRis(reader.ReadToEnd(), ct), ct);

    private LiteratureImportReport ImportRis(string text, CancellationToken ct)
    {
        var results = new List<LiteratureImportItem>();
        foreach (var record in RisParser.Parse(text))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // TI is preferred over T1; a record with neither is reported as a failure.
                string title = record.First("TI", "T1");
                if (string.IsNullOrWhiteSpace(title))
                {
                    results.Add(new LiteratureImportItem(record.Id, false, false, "RIS 记录缺少标题"));
                    continue;
                }
                // AU values come before A1 values, joined with "; ", which SplitAuthors splits
                // again on export.
                var authors = string.Join("; ", record.Values("AU").Concat(record.Values("A1")));
                // Takes the first four-digit run, so "2019/05/01/" gives "2019"; no digits gives
                // an empty year.
                string year = System.Text.RegularExpressions.Regex.Match(record.First("PY", "Y1"), @"\d{4}").Value;
                // Venue is the first non-blank of JO, JF, T2 and T3, in that order.
                string venue = record.First("JO", "JF", "T2", "T3");
                string doi = record.First("DO");
                string abstractText = record.First("AB", "N2");
                string volume = record.First("VL");
                string issue = record.First("IS");
                // Start and end pages are joined with "-", so SP 45 and EP 67 give "45-67", and a
                // lone SP gives "45".
                string pages = string.Join("-", new[] { record.First("SP"), record.First("EP") }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // RIS records have no arXiv id to check.
                var dup = FindDuplicate(doi, null, title, year, abstractText);
                if (dup != null)
                {
                    results.Add(new LiteratureImportItem(record.Id, true, true,
                        $"已存在：{dup.Title} (#{dup.Id})", dup.Id));
                    continue;
                }
                // The raw tags are stored, with the RIS type mapped to a BibTeX type, so TY JOUR
                // stores "article"; both exporters read that value back.
                var fields = record.ToFields();
                fields["_entryType"] = RisToBibType(record.First("TY"));
                // Content falls back to the title when there is no abstract.
                var item = new KnowledgeItem
                {
                    Title = title.Trim(),
                    Type = KnowledgeType.Literature,
                    ItemKind = KnowledgeItemKind.Literature,
                    ReadingStatus = "unread",
                    Content = string.IsNullOrWhiteSpace(abstractText) ? title.Trim() : abstractText.Trim(),
                    Authors = authors,
                    Source = "ris",
                    Year = year,
                    Doi = doi,
                    Journal = venue,
                    VolumePages = JoinVolumePages(volume, issue, pages),
                    CitationKey = BuildCitationKey(title, authors, year),
                    AbstractText = abstractText,
                    Url = record.First("UR"),
                    LiteratureMetaJson = System.Text.Json.JsonSerializer.Serialize(fields)
                };
                var saved = _kb.AddItem(item);
                results.Add(new LiteratureImportItem(record.Id, true, false, "已导入：" + saved.Title, saved.Id));
            }
            catch (Exception ex)
            {
                results.Add(new LiteratureImportItem(record.Id, false, false, ex.Message));
            }
        }
        return new LiteratureImportReport(results);
    }

    public Task<string> ExportRisAsync(IReadOnlyList<long> ids, CancellationToken ct = default) =>
        Task.Run(() => ExportRis(ids, ct), ct);

    private string ExportRis(IReadOnlyList<long> ids, CancellationToken ct)
    {
        var sb = new StringBuilder();
        foreach (long id in ids ?? Array.Empty<long>())
        {
            ct.ThrowIfCancellationRequested();
            var item = _kb.GetItem(id);
            // Missing ids are skipped silently.
            if (item == null) continue;
            // Stored fields come from LiteratureMetaJson in either JSON shape ReadBibFields
            // accepts.
            var fields = ReadBibFields(item.LiteratureMetaJson);
            // A stored entry type is mapped back through BibToRisType, so a RIS import of JOUR
            // round-trips as JOUR and CONF comes back as CPAPER; without one, JOUR is used when
            // there is a journal and GEN otherwise.
            string risType = fields.TryGetValue("_entryType", out var bibType)
                ? BibToRisType(bibType)
                : string.IsNullOrWhiteSpace(item.Journal) ? "GEN" : "JOUR";
            // "12(3), 45-67" gives VL 12, IS 3, and pages "45-67", which SplitPages turns into SP
            // 45 and EP 67.
            var (volume, issue, pages) = SplitVolumePages(item.VolumePages);
            var (startPage, endPage) = SplitPages(pages);
            sb.AppendLine($"TY  - {risType}");
            AppendRis(sb, "TI", item.Title);
            // One AU line per author.
            foreach (string author in SplitAuthors(item.Authors))
                AppendRis(sb, "AU", author);
            AppendRis(sb, "PY", item.Year);
            AppendRis(sb, "JO", item.Journal);
            AppendRis(sb, "VL", volume);
            AppendRis(sb, "IS", issue);
            AppendRis(sb, "SP", startPage);
            AppendRis(sb, "EP", endPage);
            AppendRis(sb, "DO", item.Doi);
            AppendRis(sb, "AB", item.AbstractText);
            AppendRis(sb, "UR", item.Url);
            // SN, PB and ET are read from the stored raw tags, which RIS imports keep; a missing
            // value is null and AppendRis writes nothing.
            AppendRis(sb, "SN", fields.GetValueOrDefault("SN"));
            AppendRis(sb, "PB", fields.GetValueOrDefault("PB"));
            AppendRis(sb, "ET", fields.GetValueOrDefault("ET"));
            // ER closes the record and a blank line separates records.
            sb.AppendLine("ER  - ");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private static void AppendRis(StringBuilder sb, string tag, string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // Writes "TAG  - value" with two spaces, the same shape RisParser matches.
        sb.AppendLine($"{tag}  - {value.Trim()}");
    }

    /// <summary>
    /// Wraps one parsed record: its id plus the list of values for each tag, with tag lookup
    /// ignoring case as set up by the parser.
    /// </summary>
    private sealed class RisRecord(string id, Dictionary<string, List<string>> fields)
    {
        public string Id { get; } = id;
        /// <summary>
        /// Returns the first non-blank value of the first tag that has one, so First("TI", "T1")
        /// uses T1 only when TI has no non-blank value, and "" when neither does.
        /// </summary>
        public string First(params string[] tags)
        {
            foreach (string tag in tags)
                if (fields.TryGetValue(tag, out var values))
                    if (values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) is { } value) return value;
            return "";
        }
        /// <summary>
        /// All non-blank values of one tag, in file order.
        /// </summary>
        public IEnumerable<string> Values(string tag) =>
            fields.TryGetValue(tag, out var values) ? values.Where(v => !string.IsNullOrWhiteSpace(v)) : Enumerable.Empty<string>();
        /// <summary>
        /// Flattens the record to one string per tag for JSON storage, joining repeated values with
        /// "; ".
        /// </summary>
        public Dictionary<string, string> ToFields()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in fields)
            {
                // TY and ER are structural and not stored as fields.
                if (pair.Key is "TY" or "ER") continue;
                string joined = string.Join("; ", pair.Value.Where(v => !string.IsNullOrWhiteSpace(v)));
                if (joined.Length > 0) result[pair.Key] = joined;
            }
            return result;
        }
    }

    private static class RisParser
    {
        /// <summary>
        /// Parses line by line: TY opens a record, ER closes it, known tag lines add values, and
        /// other non-blank lines extend the last value.
        /// </summary>
        public static List<RisRecord> Parse(string? text)
        {
            var records = new List<RisRecord>();
            Dictionary<string, List<string>> fields = new(StringComparer.OrdinalIgnoreCase);
            string? lastTag = null;
            bool inRecord = false;
            int counter = 0;
            // Adds the current record when one is open and has fields.
            void Flush()
            {
                if (!inRecord || fields.Count == 0) return;

                // The record id is its ID tag, else "ris" plus the record's ordinal, so the first
                // record without an ID is "ris1".
                string id = fields.TryGetValue("ID", out var ids) && ids.Count > 0 && !string.IsNullOrWhiteSpace(ids[0])
                    ? ids[0].Trim() : $"ris{counter}";
                records.Add(new RisRecord(id, fields));
            }
            // Splitting on \n and trimming \r handles both LF and CRLF files.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                // A tag is an uppercase letter followed by an uppercase letter or digit, one or
                // two spaces, a hyphen and an optional space, so "PY  - 2019" gives PY and "2019";
                // lowercase tags do not match and are treated as text.
                var match = Regex.Match(line, @"^([A-Z][A-Z0-9])\s{1,2}-\s?(.*)$");
                if (match.Success)
                {
                    string tag = match.Groups[1].Value.ToUpperInvariant();
                    string value = match.Groups[2].Value.Trim();
                    // A TY flushes any unterminated record first; a new dictionary is needed
                    // because the flushed record keeps a reference to the old one.
                    if (tag == "TY") { if (inRecord) Flush(); counter++; fields = new(StringComparer.OrdinalIgnoreCase); inRecord = true; }
                    // Tag lines before the first TY or between an ER and the next TY are dropped.
                    if (!inRecord) continue;
                    // ER is not stored as a field.
                    if (tag == "ER") { Flush(); inRecord = false; lastTag = null; fields = new(StringComparer.OrdinalIgnoreCase); continue; }
                    // Repeated tags, such as several AU lines, add values to one list.
                    if (!fields.TryGetValue(tag, out var values)) fields[tag] = values = new List<string>();
                    values.Add(value);
                    lastTag = tag;
                    continue;
                }
                // A continuation line is appended with a space to the last value of the last tag,
                // so a wrapped abstract is joined back into one value.
                if (inRecord && lastTag != null && line.Trim().Length > 0 &&
                    fields.TryGetValue(lastTag, out var last) && last.Count > 0)
                    last[^1] = (last[^1] + " " + line.Trim()).Trim();
            }
            // A final record without ER is still emitted.
            Flush();
            return records;
        }
    }

    private static IEnumerable<string> SplitAuthors(string? authors)
    {
        string value = (authors ?? "").Trim();
        if (value.Length == 0) yield break;
        // Splits on ASCII or full-width semicolons and the whole word "and", so "Smith, J. and
        // Doe, A.; 王伟" gives "Smith, J.", "Doe, A." and "王伟"; commas do not split, and the word
        // boundaries keep names like "Anderson" intact.
        foreach (string part in System.Text.RegularExpressions.Regex.Split(value, @"\s*(?:;|；|\band\b)\s*"))
        {
            string name = part.Trim();
            if (name.Length > 0) yield return name;
        }
    }

    private static (string First, string Last) SplitPages(string? pages)
    {
        string value = (pages ?? "").Trim();
        if (value.Length == 0) return ("", "");
        // Splits at the first hyphen, en dash or em dash, so "45–67" gives ("45", "67"); without a
        // separator the whole value is the first page.
        var match = System.Text.RegularExpressions.Regex.Match(value, @"^(.+?)\s*[-–—]\s*(.+)$");
        return match.Success ? (match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim()) : (value, "");
    }

    /// <summary>
    /// Unknown or blank RIS types become misc.
    /// </summary>
    private static string RisToBibType(string? risType) => (risType ?? "").Trim().ToUpperInvariant() switch
    {
        "JOUR" => "article",
        "CPAPER" or "CONF" => "inproceedings",
        "BOOK" => "book",
        "THES" => "phdthesis",
        "RPRT" => "techreport",
        _ => "misc"
    };

    /// <summary>
    /// Unknown or blank BibTeX types become GEN.
    /// </summary>
    private static string BibToRisType(string? bibType) => (bibType ?? "").Trim().ToLowerInvariant() switch
    {
        "article" => "JOUR",
        "inproceedings" or "conference" => "CPAPER",
        "book" => "BOOK",
        "mastersthesis" or "phdthesis" => "THES",
        "techreport" => "RPRT",
        _ => "GEN"
    };

    /// <summary>
    /// Tries DOI, then arXiv id, then title plus year, then the content hash, returning the first
    /// literature row found.
    /// </summary>
    private KnowledgeItem? FindDuplicate(string? doi, string? arxiv, string? title, string? year, string? content)
    {
        if (!string.IsNullOrWhiteSpace(doi))
        {
            // Both sides are lower-cased, so "10.1000/ABC" matches a stored "10.1000/abc".
            var item = ScalarItem("SELECT {0} FROM knowledge_items WHERE lower(COALESCE(doi,''))=@v " +
                 "AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature')) LIMIT 1", doi.Trim().ToLowerInvariant());
            if (item != null) return item;
        }
        if (!string.IsNullOrWhiteSpace(arxiv))
        {
            var item = ScalarItem("SELECT {0} FROM knowledge_items WHERE lower(COALESCE(arxiv_id,''))=@v " +
                 "AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature')) LIMIT 1", arxiv.Trim().ToLowerInvariant());
            if (item != null) return item;
        }
        // Used only when both title and year are given; title comparison ignores case and outer
        // spaces, year must be equal.
        if (!string.IsNullOrWhiteSpace(title) && !string.IsNullOrWhiteSpace(year))
        {
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // Uses FullColumns so the duplicate comes back as a complete item.
            cmd.CommandText = "SELECT " + FullColumns + " FROM knowledge_items " +
                              "WHERE lower(TRIM(title))=lower(TRIM(@title)) AND year=@year " +
                              "AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature')) LIMIT 1";
            cmd.Parameters.AddWithValue("@title", title.Trim());
            cmd.Parameters.AddWithValue("@year", year.Trim());
            using var r = cmd.ExecuteReader();
            if (r.Read()) return KnowledgeDbHelper.ReadKnowledgeItem(r);
        }
        // Blank content ends the search with no duplicate.
        if (string.IsNullOrWhiteSpace(content)) return null;
        string hash = KnowledgeDbHelper.ComputeContentHash(content);
        return ScalarItem("SELECT {0} FROM knowledge_items WHERE content_hash=@v " +
                 "AND (item_kind = 'literature' OR (COALESCE(item_kind,'') = '' AND lower(type) = 'literature')) LIMIT 1", hash);
    }

    private KnowledgeItem? ScalarItem(string sqlTemplate, string value)
    {
        using var conn = _kb.OpenConnectionForLiterature();
        using var cmd = conn.CreateCommand();
        // string.Format puts FullColumns into {0}, so templates must not contain any other braces.
        cmd.CommandText = string.Format(sqlTemplate, FullColumns);
        cmd.Parameters.AddWithValue("@v", value);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? KnowledgeDbHelper.ReadKnowledgeItem(reader) : null;
    }

    public Task<string> ExportBibTeXAsync(IReadOnlyList<long> ids, CancellationToken ct = default) =>
        Task.Run(() => ExportBibTeX(ids, ct), ct);

    private string ExportBibTeX(IReadOnlyList<long> ids, CancellationToken ct)
    {
        var sb = new StringBuilder();
        foreach (long id in ids ?? Array.Empty<long>())
        {
            ct.ThrowIfCancellationRequested();
            var item = _kb.GetItem(id);
            if (item == null) continue;
            // Without a stored key, one is built and passed through EnsureUniqueCitationKey; it is
            // not saved back to the item.
            string key = string.IsNullOrWhiteSpace(item.CitationKey)
                ? _kb.EnsureUniqueCitationKey(BuildCitationKey(item.Title, item.Authors, item.Year), 0)
                : item.CitationKey;
            var fields = ReadBibFields(item.LiteratureMetaJson);
            // The stored type is removed from the dictionary so it is not written as a field;
            // without one, article is used when there is a journal and misc otherwise.
            string entryType = fields.Remove("_entryType", out var storedType) && !string.IsNullOrWhiteSpace(storedType)
                ? storedType.Trim().ToLowerInvariant()
                : string.IsNullOrWhiteSpace(item.Journal) ? "misc" : "article";
            // The type must be lowercase letters only, so a stored "in-proceedings" is written as
            // misc.
            if (!System.Text.RegularExpressions.Regex.IsMatch(entryType, "^[a-z]+$")) entryType = "misc";
            // 导入时保存的原始字段优先；编辑后覆盖旧应用字段，清空后删除该字段。
            SetField(fields, "title", item.Title);
            // Authors are rejoined with " and ", the BibTeX separator.
            SetField(fields, "author", string.Join(" and ", SplitAuthors(item.Authors)));
            SetField(fields, "year", item.Year);
            // For articles the journal field is set; other types get booktitle only when none was
            // stored; a blank journal removes both fields.
            if (!string.IsNullOrWhiteSpace(item.Journal))
            {
                if (entryType == "article") SetField(fields, "journal", item.Journal);
                else if (!fields.ContainsKey("booktitle")) SetField(fields, "booktitle", item.Journal);
            }
            else { fields.Remove("journal"); fields.Remove("booktitle"); }
            // "12(3), 45-67" becomes volume 12, number 3 and pages 45-67; a blank value removes
            // all three fields.
            if (!string.IsNullOrWhiteSpace(item.VolumePages))
            {
                var (volume, number, pages) = SplitVolumePages(item.VolumePages);
                SetField(fields, "volume", volume);
                SetField(fields, "number", number);
                SetField(fields, "pages", pages);
            }
            else
            {
                fields.Remove("volume"); fields.Remove("number"); fields.Remove("pages");
            }
            SetField(fields, "doi", item.Doi);
            SetField(fields, "url", item.Url);
            SetField(fields, "abstract", item.AbstractText);
            // Writes the entry header, such as "@article{Smith2020Deep,".
            sb.Append('@').Append(entryType).Append('{').Append(key).AppendLine(",");
            // Tracks which fields the preferred order already wrote, so the second pass does not
            // repeat them.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Known fields come first in this fixed order. The rest follow in stored order with
            // their names lowercased, except the raw tags a RIS import stored.
            foreach (string name in PreferredBibFieldOrder)
                if (fields.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    AppendField(sb, name, value);
                    written.Add(name);
                }
            foreach (var pair in fields)
                if (!written.Contains(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value) && item.Source != "ris")
                    AppendField(sb, pair.Key.ToLowerInvariant(), pair.Value);
            sb.AppendLine("}");
            sb.AppendLine();
        }
        return sb.ToString();
    }

    /// <summary>
    /// Fields written first, in this order; anything else follows.
    /// </summary>
    private static readonly string[] PreferredBibFieldOrder = new[] {
 "title", "author", "editor", "year", "month", "journal", "booktitle",
 "publisher", "address", "volume", "number", "pages", "edition", "isbn", "issn",
 "doi", "url", "eprint", "archiveprefix", "abstract", "note"
 };

    /// <summary>
    /// A blank value removes the field, so clearing a value in the editor also drops it from the
    /// export.
    /// </summary>
    private static void SetField(Dictionary<string, string> fields, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) fields.Remove(name);
        else fields[name] = value.Trim();
    }

    /// <summary>
    /// The fields are copied into a new case-insensitive dictionary before _entryType is added, so
    /// the caller's dictionary is not changed.
    /// </summary>
    private static string SerializeBibFields(Dictionary<string, string> fields, string type) =>
        JsonSerializer.Serialize(new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase)
        { ["_entryType"] = type });

    /// <summary>
    /// Accepts either a flat object of fields or an object with "fields" and "entryType"; invalid
    /// JSON or a non-object root leaves the dictionary empty or as far as it got.
    /// </summary>
    private static Dictionary<string, string> ReadBibFields(string? json)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return result;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return result;
            // In the nested shape the entry type is copied under the same _entryType key the flat
            // shape uses.
            if (root.TryGetProperty("fields", out var fields) && fields.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("entryType", out var type)) result["_entryType"] = type.GetString() ?? "";
                CopyJsonFields(fields, result);
            }
            else CopyJsonFields(root, result);
        }
        catch (JsonException) { }
        return result;
    }

    private static void CopyJsonFields(JsonElement obj, Dictionary<string, string> fields)
    {
        foreach (var property in obj.EnumerateObject())
        {
            // Non-string JSON values are kept as their raw JSON text, so a number 12 becomes "12";
            // blank values are skipped.
            string value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() ?? ""
                : property.Value.ToString();
            if (!string.IsNullOrWhiteSpace(value)) fields[property.Name] = value;
        }
    }

    private static (string Volume, string Number, string Pages) SplitVolumePages(string? value)
    {
        string trimmed = (value ?? "").Trim();
        // Blank input gives three empty parts.
        if (trimmed.Length == 0) return ("", "", "");
        // 纯页码（不含括号/逗号）只能写入 pages。它是最常见的 BibTeX 单字段格式，
        // 不能把「3-12」误识别成卷号，也不能在导出重排时丢掉。
        if (!trimmed.Contains('(') && !trimmed.Contains(',') && trimmed.Contains('-')) return ("", "", trimmed);
        // Matches a volume without spaces, an optional number in parentheses and optional pages
        // after a comma: "12(3), 45-67" gives 12, 3 and 45-67, "12, 45" gives 12, empty and 45; a
        // value like "Suppl 2" does not match and is kept whole as pages.
        var match = System.Text.RegularExpressions.Regex.Match(trimmed,
            @"^\s*([^(),\s]+)\s*(?:\(([^)]*)\))?(?:\s*,\s*(.+))?\s*$");
        return match.Success
            ? (match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim(), match.Groups[3].Value.Trim())
            : ("", "", trimmed);
    }

    private static void AppendField(StringBuilder sb, string name, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        // 保留外层大括号语义；值里不配对的裸花括号必须转义，否则一个结果会污染整个引用文件。
        string text = HasBalancedBraces(value) ? value : value.Replace("{", "\\{").Replace("}", "\\}");
        // A value with unbalanced braces has every brace escaped, so "a{b" is written as "a\{b";
        // balanced values such as "{DNA} repair" are written as they are.
        sb.Append("  ").Append(name).Append(" = {")
            .Append(text).AppendLine("},");
    }

    /// <summary>
    /// A backslash skips the next character, so escaped braces are not counted; "}{" fails at the
    /// first closing brace.
    /// </summary>
    private static bool HasBalancedBraces(string value)
    {
        int depth = 0;
        for (int i = 0; i < value.Length; i++)
        {
            // The skip also jumps past a trailing backslash at the end of the string.
            if (value[i] == '\\') { i++; continue; }
            if (value[i] == '{') depth++;
            else if (value[i] == '}' && --depth < 0) return false;
        }
        return depth == 0;
    }

    /// <summary>BibTeX 条目解析：字段值可由大括号或引号包裹，也可为裸值。</summary>
    private static class BibTeXParser
    {
        public static List<Entry> Parse(string? text)
        {
            var result = new List<Entry>();
            // A header needs a comma after the key, so entries such as @string{...} without one
            // are not matched.
            foreach (Match match in Regex.Matches(text ?? "", @"@(\w+)\s*\{\s*([^,\s]+)\s*,", RegexOptions.IgnoreCase))
            {
                // 从当前匹配项（Match.Index 指向 @）起找左大括号，避免命中前文的大括号。
                int open = text!.IndexOf('{', match.Index);
                // Skipped when no opening brace follows the header.
                if (open < 0) continue;
                // Unbalanced bodies return -1 and the entry is skipped.
                int close = FindMatchingBrace(text, open);
                if (close < 0) continue;
                // The body between the outer braces is taken, then cut after the first comma to
                // drop the key.
                string content = text.Substring(open + 1, close - open - 1);
                int comma = content.IndexOf(',');
                if (comma >= 0) content = content[(comma + 1)..];
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A value is a braced block with at most one nested level, a double-quoted string,
                // or a bare value up to a comma or line end, so title = {A {B} C} gives "A {B} C".
                foreach (Match field in Regex.Matches(content, @"(?<name>[A-Za-z][A-Za-z0-9_-]*)\s*=\s*(?<value>\{(?:[^{}]|\{[^{}]*\})*\}|""[^""]*""|[^,\r\n]+)",
                    RegexOptions.IgnoreCase))
                {
                    // Names are lower-cased; a repeated name overwrites the earlier value.
                    string name = field.Groups["name"].Value.Trim().ToLowerInvariant();
                    string value = field.Groups["value"].Value.Trim();
                    // One pair of outer braces or quotes is stripped, inner braces are kept.
                    if (value.StartsWith("{") && value.EndsWith("}")) value = value[1..^1];
                    if (value.StartsWith("\"") && value.EndsWith("\"")) value = value[1..^1];
                    // Runs of whitespace, including line breaks, collapse to single spaces; empty
                    // values are not stored.
                    value = Regex.Replace(value, @"\s+", " ").Trim();
                    if (value.Length > 0) fields[name] = value;
                }
                // The entry type is lower-cased and the key kept as written.
                result.Add(new Entry(match.Groups[2].Value.Trim(), fields, match.Groups[1].Value.Trim().ToLowerInvariant()));
            }
            return result;
        }

        /// <summary>
        /// Counts every brace from the opening one and returns the index where depth returns to
        /// zero, or -1 if it never does; braces inside quoted values are counted too.
        /// </summary>
        private static int FindMatchingBrace(string text, int openIndex)
        {
            int depth = 0;
            for (int i = openIndex; i < text.Length; i++)
            {
                if (text[i] == '{') depth++;
                else if (text[i] == '}') { depth--; if (depth == 0) return i; }
            }
            return -1;
        }

        /// <summary>
        /// One parsed entry: citation key, fields by lower-case name and lower-case type.
        /// </summary>
        public sealed record Entry(string Key, Dictionary<string, string> Fields, string Type)
        {
            /// <summary>
            /// Missing fields read as empty strings, so callers can test with IsNullOrWhiteSpace.
            /// </summary>
            public string Field(string name) => Fields.TryGetValue(name, out var value) ? value : "";
        }
    }

    /// <summary>
    /// Returns an empty string for a missing item, otherwise the anchor built from its id.
    /// </summary>
    public Task<string> FormatAnchorAsync(long id, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var item = _kb.GetItem(id);
            return item == null ? "" : CitationAnchor.Format(item.Id);
        }, ct);
    /// <summary>
    /// Exports one item through the same path as the batch export.
    /// </summary>
    public Task<string> ExportBibTeXItemAsync(long id, CancellationToken ct = default) =>
        ExportBibTeXAsync(new[] { id }, ct);

    /// <summary>
    /// Returns an empty string for a missing item.
    /// </summary>
    public Task<string> FormatCitationAsync(long id, CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var item = _kb.GetItem(id);
            if (item == null) return "";
            // The citation target copies the item's bibliographic fields and anchored flag for the
            // formatter.
            var target = new CitationTarget
            {
                ItemId = item.Id, ScopeId = item.ScopeId, Title = item.Title, Authors = item.Authors,
                Year = item.Year, Journal = item.Journal, VolumePages = item.VolumePages,
                Doi = item.Doi, ArxivId = item.ArxivId, IsAnchored = item.IsAnchored
            };
            return CitationReferenceFormatter.FormatEntry(0, target, false);
        }, ct);

    /// <summary>
    /// Finds notes and excerpts by primary_source_id, newest first; the derived_from link rows are
    /// not consulted.
    /// </summary>
    public Task<IReadOnlyList<KnowledgeItem>> GetDerivedNotesAsync(long literatureId,
        CancellationToken ct = default) =>
        Task.Run(() =>
        {
            var list = new List<KnowledgeItem>();
            using var conn = _kb.OpenConnectionForLiterature();
            using var cmd = conn.CreateCommand();
            // Items of other kinds that point at this paper are left out.
            cmd.CommandText = "SELECT " + FullColumns + @"
                FROM knowledge_items
                WHERE primary_source_id=@id
                  AND item_kind IN ('note','excerpt')
                ORDER BY updated_at DESC";
            cmd.Parameters.AddWithValue("@id", literatureId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
            return (IReadOnlyList<KnowledgeItem>)list;
        }, ct);

    // ====== M1 增补：附件 ======

    private static string ManagedAttachmentRoot => AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.EnsureDir(
        "literature-attachments");

    /// <summary>
    /// Stores the file under the managed folder as its content hash plus the original extension, so
    /// importing identical content twice shares one file: a.pdf and a copy of it both map to the
    /// same hash-named file.
    /// </summary>
    private static string StoreManagedAttachment(string path, out string hash)
    {
        hash = "";
        try
        {
            // The out hash stays empty if hashing throws, and the original path is returned by the
            // catch.
            hash = KnowledgeDbHelper.ComputeFileHash(path);
            // An empty hash is replaced by a random GUID, so such a file gets its own name and is
            // not shared.
            if (string.IsNullOrWhiteSpace(hash)) hash = Guid.NewGuid().ToString("N");
            string ext = Path.GetExtension(path);
            string stored = Path.Combine(ManagedAttachmentRoot, hash + ext);
            // A file that already is the managed copy is returned without copying.
            if (string.Equals(Path.GetFullPath(path), Path.GetFullPath(stored), StringComparison.OrdinalIgnoreCase))
                return stored;
            // An existing managed copy is reused, never overwritten.
            if (!File.Exists(stored)) File.Copy(path, stored, overwrite: false);
            return stored;
        }
        catch (Exception)
        {
            // Any failure returns the input path, which callers compare against to detect that
            // nothing was copied.
            return path;
        }
    }

    /// <summary>
    /// Inserts one attachment row and returns true, or false on any exception; when a connection
    /// and transaction are passed, the row joins that transaction.
    /// </summary>
    private bool AddAttachment(long itemId, string path, string? hash = null, SqliteConnection? connection = null, SqliteTransaction? transaction = null)
    {
        try
        {
            // A connection is opened and disposed here only when the caller gave none; a using on
            // null is allowed.
            using var ownedConnection = connection == null ? _kb.OpenConnectionForLiterature() : null;
            using var cmd = (connection ?? ownedConnection!).CreateCommand();
            if (transaction != null) cmd.Transaction = transaction;
            string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            // MIME type comes from the lower-cased extension; anything not listed is
            // application/octet-stream.
            string mime = ext switch
            {
                "pdf" => "application/pdf",
                "docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                "doc" => "application/msword",
                "pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
                "xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                _ => "application/octet-stream"
            };
            // Kind is the extension without its dot, or "file" when there is none.
            string kind = string.IsNullOrWhiteSpace(ext) ? "file" : ext;
            cmd.CommandText = @"INSERT INTO literature_attachments (item_id,file_path,mime,kind,file_hash,page_count,created_at)
                VALUES (@id,@path,@mime,@kind,@hash,0,@at)";
            cmd.Parameters.AddWithValue("@id", itemId);
            cmd.Parameters.AddWithValue("@path", path);
            cmd.Parameters.AddWithValue("@mime", mime);
            cmd.Parameters.AddWithValue("@kind", kind);
            // The file hash is computed here only when the caller did not supply one.
            cmd.Parameters.AddWithValue("@hash", string.IsNullOrWhiteSpace(hash) ? KnowledgeDbHelper.ComputeFileHash(path) : hash);
            cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Builds the combined volume/pages text that SplitVolumePages reads back: ("12", "3", "45-67")
    /// gives "12(3), 45-67", ("12", "", "") gives "12", and ("", "3", "45") gives "45" because a
    /// number without a volume is dropped.
    /// </summary>
    private static string JoinVolumePages(string volume, string number, string pages)
    {
        string v = volume.Trim(), n = number.Trim(), p = pages.Trim();
        // Volume alone, or volume with the number in parentheses.
        string loc = v.Length == 0 ? "" : n.Length == 0 ? v : v + "(" + n + ")";
        // Pages follow after ", " when there is a volume part, otherwise they stand alone.
        return p.Length == 0 ? loc : (loc.Length == 0 ? p : loc + ", " + p);
    }

    /// <summary>
    /// Authors "Smith, John", year "2020" and title "Deep learning for X" give "Smith2020Deep".
    /// </summary>
    public static string BuildCitationKey(string? title, string? authors, string? year)
    {
        // The first author token is split on commas, semicolons and spaces, so "Zhang San" gives
        // "Zhang"; no authors gives "anon".
        string first = (authors ?? "").Split(new[] { ',', ';', '，', '；', ' ' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "anon";
        // The first run of at least two ASCII letters, digits or CJK characters in the title; a
        // title without one adds nothing.
        string word = Regex.Match(title ?? "", @"[A-Za-z0-9\u4e00-\u9fff]{2,}").Value;
        string key = (first + year + word).Replace(" ", "");
        if (key.Length == 0) key = "ref" + DateTime.Now.Ticks;
        // Characters that are not letters or digits are dropped, so "O'Brien2020Data" becomes
        // "OBrien2020Data"; CJK characters count as letters and are kept.
        return new string(key.Where(char.IsLetterOrDigit).ToArray());
    }
}
