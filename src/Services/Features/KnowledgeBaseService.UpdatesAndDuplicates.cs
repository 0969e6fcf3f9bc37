/*
 * Updates knowledge items stored in SQLite and finds or merges duplicate items. UpdateItem is the
 * full save path: it reads the stored row first and compares content hashes to decide whether to
 * re-embed, regenerate the summary, reset page spans and rebuild chunks. It then fills blank
 * fields from the stored row, writes every column, invalidates the semantic cache, syncs tags and
 * raises the change notification. The narrower updaters (scholarly metadata, quality, embedding)
 * touch only their own columns. Duplicate checks try DOI, arXiv id and content hash as exact
 * matches before a normalized-title suspect. DeduplicateItemsAsync merges hash groups and then
 * near-identical embeddings, moving relations to the kept item before deleting the others.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Helpers;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Features;

public partial class KnowledgeBaseService : IFeatureService
{
    /// <summary>
    /// Mutates the passed item in place, so the caller's object ends up holding what was written.
    /// The stored row is read before any field is changed, so every fallback and comparison below
    /// uses the database values rather than the caller's edits.
    /// </summary>
    public void UpdateItem(KnowledgeItem item, IReadOnlyList<CharSpan>? pageSpans = null, bool clearEmptyLiteratureFields = false)
    {
        // Local time, written below in round-trip "o" format.
        item.UpdatedAt = DateTime.Now;

        // 文本规范化（换行符等）
        item.Content = KnowledgeDbHelper.NormalizeNewlines(item.Content);

        // 判断内容是否变化，用于触发重向量化
        var existing = GetItem(item.Id);
        // With no stored row, existing is null and the content counts as changed. The new content
        // is hashed only after the newline normalization above.
        bool contentChanged = existing == null ||
            KnowledgeDbHelper.ComputeContentHash(existing.Content) != KnowledgeDbHelper.ComputeContentHash(item.Content);

        // A scope id of zero or below is treated as unset: the stored scope is used, or
        // GetScopeId(null) when there is no stored row.
        if (item.ScopeId <= 0)
        {
            item.ScopeId = existing?.ScopeId ?? GetScopeId(null);
        }

        // 重新向量化
        if (item.QualityStatus == "rejected")
        {
            // Rejected items keep no vector. The chunk rebuild at the end is also skipped for
            // them.
            item.Embedding = null;
            item.EmbeddingModel = null;
        }
        else if (contentChanged && !string.IsNullOrWhiteSpace(item.Content))
        {
            try
            {
                // The async call runs on the thread pool and the caller blocks until it finishes.
                // Its continuation therefore does not need the caller's synchronization context
                // while that thread waits.
                var embTask = Task.Run(async () => await EmbeddingService.GetEmbeddingAsync(item.Content));
                var emb = embTask.GetAwaiter().GetResult();
                if (emb != null)
                {
                    item.Embedding = EmbeddingService.SerializeEmbedding(emb);
                    item.EmbeddingModel = EmbeddingService.GetModelName();
                }
                else
                {
                    // A null result clears the vector instead of keeping one computed from the old
                    // text.
                    item.Embedding = null;
                    item.EmbeddingModel = null;
                }
            }
            catch
            {
                // Any embedding failure clears the vector, and the save still goes ahead.
                item.Embedding = null;
                item.EmbeddingModel = null;
            }
        }
        else if (!contentChanged && existing != null)
        {
            // 文本未变时保留已有向量，避免更新其他字段时误清
            item.Embedding = existing.Embedding;
            item.EmbeddingModel = existing.EmbeddingModel;
        }

        // 摘要：先用规则摘要保底
        if (contentChanged)
        {
            // The rule-based summary replaces the old one, and the status is reset to empty.
            item.Summary = KnowledgeDbHelper.GenerateSummary(item.Content);
            item.SummaryStatus = "";
        }
        else if (string.IsNullOrWhiteSpace(item.Summary))
        {
            item.Summary = KnowledgeDbHelper.GenerateSummary(item.Content);
        }
        // Three cases. If spans are given, they are encoded. If none are given and the content
        // changed, "" clears the stored spans, since their offsets no longer fit the new text.
        // Otherwise null leaves page_spans out of the UPDATE, so the stored value stays.
        var encodedPageSpans = pageSpans != null
            ? KnowledgePageSpans.Encode(pageSpans)
            : (contentChanged ? "" : null);

        // 合并 meta_provenance：读取数据库中的最新值再合并，防止并发覆盖
        var latestMetaRaw = ReadMetaProvenanceRaw(item.Id);
        // Provenance is merged with a fresh read of the row rather than with existing alone.
        var mergedMetaProvenance = KnowledgeMetaProvenance.Encode(
            MergeProvenanceOnUpdate(item, existing, KnowledgeMetaProvenance.Decode(latestMetaRaw), contentChanged));

        // Note counts as the unset kind here. An incoming Note keeps the stored kind, or takes the
        // kind derived from Type when there is no stored row.
        if (item.ItemKind == KnowledgeItemKind.Note)
        {
            item.ItemKind = existing?.ItemKind ?? KnowledgeItemKindExtensions.FromType(item.Type);
        }
        if (string.IsNullOrWhiteSpace(item.ReadingStatus))
        {
            item.ReadingStatus = existing?.ReadingStatus ?? "unread";
        }
        // 部分保存（如确认摘要弹窗只编辑了标题/正文）会构造出全默认的 item，
        // 直接 UPDATE 会把文献扩展字段清空，所以先保留库里已有值。
        if (!clearEmptyLiteratureFields)
        {
            if (string.IsNullOrWhiteSpace(item.CitationKey)) item.CitationKey = existing?.CitationKey ?? "";
            if (string.IsNullOrWhiteSpace(item.AbstractText)) item.AbstractText = existing?.AbstractText ?? "";
            if (string.IsNullOrWhiteSpace(item.Url)) item.Url = existing?.Url ?? "";
        }
        // The item's own id is excluded, so re-saving an unchanged key keeps it. If another row
        // already holds "smith2020", this item gets "smith2020a".
        if (!string.IsNullOrWhiteSpace(item.CitationKey))
            item.CitationKey = EnsureUniqueCitationKey(item.CitationKey, item.Id);
        // These three fields fall back to stored values whatever clearEmptyLiteratureFields says.
        item.AccessedAt ??= existing?.AccessedAt;
        if (string.IsNullOrWhiteSpace(item.LiteratureMetaJson))
            item.LiteratureMetaJson = existing?.LiteratureMetaJson ?? "";
        if (item.PrimarySourceId == 0)
            item.PrimarySourceId = existing?.PrimarySourceId ?? 0;

        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Every column is overwritten. page_spans is appended only when encodedPageSpans is
        // non-null, matching the parameter added just below.
        cmd.CommandText = @"UPDATE knowledge_items SET scope_id=@sc, title=@t, content=@c, summary=@sm, authors=@a, source=@s, year=@y,
                doi=@doi, journal=@jn, volume_pages=@vp, arxiv_id=@ax, meta_provenance=@mp,
                tags=@tg, is_anchored=@ia, category_path=@cp, file_path=@fp, embedding=@em, embedding_model=@eml, content_hash=@ch, summary_status=@ss, quality_status=@qs, quality_reason=@qr, updated_at=@ua,
                item_kind=@kind, reading_status=@reading, rating=@rating, citation_key=@citekey, abstract=@abstract, url=@url, accessed_at=@accessed, literature_meta_json=@litmeta, primary_source_id=@primary" + (encodedPageSpans != null ? ", page_spans=@ps" : "") + " WHERE id=@id";
        if (encodedPageSpans != null)
            cmd.Parameters.AddWithValue("@ps", encodedPageSpans);
        cmd.Parameters.AddWithValue("@sc", item.ScopeId);
        cmd.Parameters.AddWithValue("@t", item.Title);
        cmd.Parameters.AddWithValue("@c", item.Content);
        cmd.Parameters.AddWithValue("@sm", item.Summary ?? "");
        cmd.Parameters.AddWithValue("@a", item.Authors ?? "");
        cmd.Parameters.AddWithValue("@s", item.Source ?? "");
        cmd.Parameters.AddWithValue("@y", item.Year ?? "");
        cmd.Parameters.AddWithValue("@doi", item.Doi ?? "");
        cmd.Parameters.AddWithValue("@jn", item.Journal ?? "");
        cmd.Parameters.AddWithValue("@vp", item.VolumePages ?? "");
        cmd.Parameters.AddWithValue("@ax", item.ArxivId ?? "");
        cmd.Parameters.AddWithValue("@mp", mergedMetaProvenance);
        cmd.Parameters.AddWithValue("@tg", item.Tags ?? "[]");
        cmd.Parameters.AddWithValue("@ia", item.IsAnchored ? 1 : 0);
        cmd.Parameters.AddWithValue("@cp", item.CategoryPath ?? "");
        cmd.Parameters.AddWithValue("@fp", item.FilePath ?? "");
        // DBNull stores SQL NULL for a missing vector or model rather than an empty value.
        cmd.Parameters.AddWithValue("@em", (object?)item.Embedding ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eml", (object?)item.EmbeddingModel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ss", item.SummaryStatus ?? "");
        cmd.Parameters.AddWithValue("@qs", item.QualityStatus ?? "");
        cmd.Parameters.AddWithValue("@qr", item.QualityReason ?? "");
        // content_hash is recomputed from the content actually saved, so hash lookups match this
        // row.
        cmd.Parameters.AddWithValue("@ch", KnowledgeDbHelper.ComputeContentHash(item.Content) ?? "");
        cmd.Parameters.AddWithValue("@ua", item.UpdatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@kind", item.ItemKind.ToDbValue());
        cmd.Parameters.AddWithValue("@reading", item.ReadingStatus ?? "unread");
        cmd.Parameters.AddWithValue("@rating", item.Rating);
        cmd.Parameters.AddWithValue("@citekey", item.CitationKey ?? "");
        cmd.Parameters.AddWithValue("@abstract", item.AbstractText ?? "");
        cmd.Parameters.AddWithValue("@url", item.Url ?? "");
        cmd.Parameters.AddWithValue("@accessed", (object?)item.AccessedAt?.ToString("o") ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@litmeta", item.LiteratureMetaJson ?? "");
        cmd.Parameters.AddWithValue("@primary", item.PrimarySourceId);
        cmd.Parameters.AddWithValue("@id", item.Id);
        // If no row has this id, nothing changes and no exception is raised, yet the steps below
        // still run.
        cmd.ExecuteNonQuery();
        // 编辑后须作废语义检索缓存
        InvalidateCache();

        // 同步映射表
        SyncItemTags(conn, item.Id, item.Tags, null);

        // 内容或 scope 变化时需要重建 chunks（这两个因素影响 chunk 文本/可见性）
        var scopeChanged = existing != null && existing.ScopeId != item.ScopeId;
        // scopeChanged can only be true when a stored row existed.
        if ((contentChanged || scopeChanged) && item.QualityStatus != "rejected")
        {
            ChunkAndEmbedItem(item);
        }

        // Raised last, after every write, including the chunk rebuild.
        NotifyItemsChanged();
    }

    /// <summary>
    /// 增强落库路径（library source）：只覆盖增强相关的 5 列（doi/journal/volume_pages/arxiv_id/year）+ meta_provenance，
    /// 绝不碰 title/content/summary/authors/source/citation_key/rating/reading_status/file_path 等用户字段。
    /// 这个入口**不触发** chunk/embedding 重建，纯做元数据落库。
    /// </summary>
    public void UpdateItemScholarlyMetadata(long id, string? doi, string? journal, string? volumePages, string? arxivId, string? year, string? metaProvenance)
    {
        // Only non-null arguments become SET clauses. Null leaves a column untouched, while an
        // empty string overwrites it with empty.
        var sets = new List<string>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        void Add(string col, string param, string? v)
        {
            if (v == null) return;
            sets.Add($"{col}={param}");
            cmd.Parameters.AddWithValue(param, v);
        }
        Add("doi", "@doi", doi);
        Add("journal", "@jn", journal);
        Add("volume_pages", "@vp", volumePages);
        Add("arxiv_id", "@ax", arxivId);
        Add("year", "@y", year);
        // meta_provenance is always written; a null argument stores "".
        cmd.CommandText = "UPDATE knowledge_items SET meta_provenance=@mp" + (sets.Count > 0 ? ", " + string.Join(", ", sets) : "") + " WHERE id=@id";
        cmd.Parameters.AddWithValue("@mp", metaProvenance ?? "");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        InvalidateCache();
        NotifyItemsChanged();
    }

    /// <summary>
    /// Writes only the two quality columns. Unlike the rejected path in UpdateItem, this does not
    /// clear the embedding or touch chunks.
    /// </summary>
    public void UpdateItemQuality(long id, string status, string reason)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET quality_status=@qs, quality_reason=@qr WHERE id=@id";
        cmd.Parameters.AddWithValue("@qs", status ?? "");
        cmd.Parameters.AddWithValue("@qr", reason ?? "");
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        InvalidateCache();
        NotifyItemsChanged();
    }

    /// <summary>
    /// Sets the status back to 'ok' and empties the reason; other columns keep their values.
    /// </summary>
    public void RestoreItemQuality(long id)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET quality_status='ok', quality_reason='' WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        InvalidateCache();
        NotifyItemsChanged();
    }

    /// <summary>列出所有存在重复 content_hash 的组</summary>
    public List<string> GetDuplicateHashGroups()
    {
        var hashes = new List<string>();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // Null and empty hashes are excluded, so rows without a hash never form one large
            // group.
            cmd.CommandText = "SELECT content_hash FROM knowledge_items WHERE COALESCE(content_hash,'') <> '' GROUP BY content_hash HAVING COUNT(*) > 1";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                hashes.Add(reader.GetString(0));
        }
        catch { }
        // Any database error is swallowed, and the hashes read so far (possibly none) are
        // returned.
        return hashes;
    }

    /// <summary>给定 content_hash 取该组所有条目</summary>
    public List<KnowledgeItem> GetItemsByContentHash(string hash)
    {
        var items = new List<KnowledgeItem>();
        try
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "SELECT id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id " +
                "FROM knowledge_items WHERE content_hash=@h";
            cmd.Parameters.AddWithValue("@h", hash);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                items.Add(KnowledgeDbHelper.ReadKnowledgeItem(reader));
        }
        catch { }
        // Errors are swallowed here too. An empty list can mean either no match or a failed query.
        return items;
    }

    /// <summary>
    /// Writes only the vector, model and timestamp. It raises no cache invalidation and no change
    /// notification.
    /// </summary>
    public void UpdateItemEmbeddingOnly(KnowledgeItem item)
    {
        item.UpdatedAt = DateTime.Now;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE knowledge_items SET embedding=@em, embedding_model=@eml, updated_at=@ua WHERE id=@id";
        cmd.Parameters.AddWithValue("@em", (object?)item.Embedding ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@eml", (object?)item.EmbeddingModel ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@ua", item.UpdatedAt.ToString("o"));
        cmd.Parameters.AddWithValue("@id", item.Id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Takes raw content, not a hash, and hashes it with the same helper used when saving.
    /// </summary>
    public KnowledgeItem? FindByContentHash(string content)
    {
        // Null or empty content never matches.
        if (string.IsNullOrEmpty(content)) return null;
        var hash = KnowledgeDbHelper.ComputeContentHash(content);
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id FROM knowledge_items WHERE content_hash=@h LIMIT 1";
        cmd.Parameters.AddWithValue("@h", hash);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? KnowledgeDbHelper.ReadKnowledgeItem(reader) : null;
    }

    /// <summary>
    /// 三层去重检测：精确(doi/arxiv/content_hash) → 疑似(相同 title) → none
    /// </summary>
    public DuplicateCheck CheckDuplicate(string? title, string? content, string? doi = null, string? arxiv = null)
    {
        // 1. 精确：DOI
        if (!string.IsNullOrWhiteSpace(doi))
        {
            // The checks run in a fixed order and the first hit wins. A row matching by DOI is
            // returned even if another row matches by content hash.
            var byDoi = FindByExactColumn("doi", doi!);
            if (byDoi != null) return new DuplicateCheck(DuplicateKind.Exact, byDoi, "DOI 相同");
        }
        // 2. 精确：arXiv
        if (!string.IsNullOrWhiteSpace(arxiv))
        {
            var byArxiv = FindByExactColumn("arxiv_id", arxiv!);
            if (byArxiv != null) return new DuplicateCheck(DuplicateKind.Exact, byArxiv, "arXiv 编号相同");
        }
        // 3. 精确：content_hash
        if (!string.IsNullOrWhiteSpace(content))
        {
            var byHash = FindByContentHash(content!);
            if (byHash != null) return new DuplicateCheck(DuplicateKind.Exact, byHash, "正文内容哈希相同");
        }
        // 4. 疑似：相同 title（忽略大小写与首尾空白）
        if (!string.IsNullOrWhiteSpace(title))
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id FROM knowledge_items WHERE lower(TRIM(title)) = lower(TRIM(@t)) ORDER BY updated_at DESC LIMIT 1";
            // The title is trimmed on both sides of the comparison. SQLite's lower() folds ASCII
            // letters only.
            cmd.Parameters.AddWithValue("@t", title.Trim());
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                var item = KnowledgeDbHelper.ReadKnowledgeItem(reader);
                return new DuplicateCheck(DuplicateKind.Suspected, item, $"标题相同（#{item.Id}），但 DOI/arXiv/正文均不同");
            }
        }
        return new DuplicateCheck(DuplicateKind.None, null, "");
    }

    /// <summary>兼容旧接口：只看 content_hash 精确重复</summary>
    public KnowledgeItem? FindDuplicate(string? title, string? content)
    {
        // No DOI or arXiv id is passed, and a title match is only Suspected. So only a
        // content-hash match yields an item here.
        var check = CheckDuplicate(title, content);
        return check.IsExact ? check.Item : null;
    }

    /// <summary>按单列精确匹配（column 由调用方保证是受控枚举，非用户直接输入）</summary>
    private KnowledgeItem? FindByExactColumn(string column, string value)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, scope_id, title, type, content, summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id FROM knowledge_items " +
            $"WHERE lower(COALESCE({column},'')) = @v LIMIT 1";
        cmd.Parameters.AddWithValue("@v", value.Trim().ToLowerInvariant());
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? KnowledgeDbHelper.ReadKnowledgeItem(reader) : null;
    }

    /// <summary>
    /// 确保 citation_key 在全库内唯一；冲突则依次追加 a…z，之后改用数字后缀。
    /// excludeId 用于更新已有条目时排除自身。
    /// </summary>
    public string EnsureUniqueCitationKey(string key, long excludeId = 0)
    {
        // A null or blank key returns "" without querying.
        var trimmed = (key ?? "").Trim();
        if (trimmed.Length == 0) return "";
        var candidate = trimmed;
        // Each attempt opens its own connection. Attempt 0 checks the key itself, and attempt n
        // checks the key plus CitationKeySuffix(n-1).
        for (int attempt = 0; attempt < 1000; attempt++)
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM knowledge_items WHERE citation_key = @k AND id <> @id LIMIT 1";
            cmd.Parameters.AddWithValue("@k", candidate);
            cmd.Parameters.AddWithValue("@id", excludeId);
            if (cmd.ExecuteScalar() == null)
                return candidate;
            candidate = trimmed + CitationKeySuffix(attempt);
        }
        // Reached only after 1000 taken candidates. The tick suffix is not checked against the
        // table.
        return trimmed + DateTime.Now.Ticks;
    }

    /// <summary>
    /// Indexes 0 to 25 give "a" to "z"; index 26 gives "27". So the numeric suffixes start at 27,
    /// right after "z".
    /// </summary>
    private static string CitationKeySuffix(int index)
    {
        if (index < 26)
            return ((char)('a' + index)).ToString();
        return (index + 1).ToString();
    }

    /// <summary>
    /// Builds at most 8 tags as a JSON array. Sources are category segments of 2 to 10 characters
    /// (length checked before trimming), uppercase acronyms of 2 to 6 letters from the title, and
    /// runs of 2 to 4 Chinese characters: up to 5 from the title and 3 from the first 200 content
    /// characters. The set ignores case, so "NLP" and "nlp" count once.
    /// </summary>
    private static string ExtractTags(string title, string content, string categoryPath)
    {
        var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(categoryPath))
        {
            foreach (var cat in categoryPath.Split('/'))
                if (cat.Length >= 2 && cat.Length <= 10) tags.Add(cat.Trim());
        }
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(title ?? "", @"\b[A-Z]{2,6}\b"))
            tags.Add(m.Value);
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(title ?? "", @"[一-龥]{2,4}").Take(5))
            if (m.Value.Length >= 2) tags.Add(m.Value);
        var excerpt = (content ?? "").Length > 200 ? content!.Substring(0, 200) : content ?? "";
        foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(excerpt, @"[一-龥]{2,4}").Take(3))
            tags.Add(m.Value);
        return JsonSerializer.Serialize(tags.Take(8).ToArray());
    }

    // ==================== 去重 ====================

    /// <summary>
    /// 去重：先按内容哈希分组，重复组中保留得分最高的条目（质量等级优先，其次 embedding、锚定、summary、
    /// 关联条目、文件路径），其余条目的关系迁移到保留条目后删除；再对 embedding 余弦相似度 > 0.98 的条目做同样处理。
    /// </summary>
    public static async Task DeduplicateItemsAsync(CancellationToken ct = default)
    {
        // Uses the shared Instance. Every exception is swallowed, including the one Task.Delay
        // throws on cancellation.
        try
        {
            var kb = Instance;
            var allItems = kb.GetItems();
            // Fewer than two items cannot contain a duplicate.
            if (allItems.Count < 2) return;

            var merged = 0;
            var deletedIds = new HashSet<long>();

            // ---- 内容哈希去重 ----
            var hashGroups = allItems
                .Where(it => !string.IsNullOrWhiteSpace(it.Content))
                .GroupBy(it => string.IsNullOrWhiteSpace(it.ContentHash) ? KnowledgeDbHelper.ComputeContentHash(it.Content) : it.ContentHash)
                .Where(g => g.Count() > 1)
                .ToList();
            foreach (var group in hashGroups)
            {
                if (ct.IsCancellationRequested) break;

                // Quality rank is scaled by 100, and the bonuses add up to at most 15, so a rank
                // difference of 1 or more always decides. For example, rank 2 with no bonuses
                // scores 200 and beats rank 1 with every bonus at 115. The sort is stable, so ties
                // keep GetItems order.
                var ranked = group.OrderByDescending(item =>
                    QualityRank(item) * 100
                    + (item.Embedding != null ? 5 : 0)
                    + (!string.IsNullOrWhiteSpace(item.Summary) ? 3 : 0)
                    + (kb.GetRelatedItems(item.Id).Count > 0 ? 2 : 0)
                    + (item.IsAnchored ? 4 : 0)
                    + (!string.IsNullOrWhiteSpace(item.FilePath) ? 1 : 0)
                ).ToList();
                var survivor = ranked[0];

                // 其余条目的关系迁移到保留条目后删除
                foreach (var dup in ranked.Skip(1))
                {
                    // Relations move before the delete, so links held by the duplicate survive on
                    // the kept item.
                    MigrateRelations(kb, dup.Id, survivor.Id);
                    kb.DeleteItem(dup.Id);
                    deletedIds.Add(dup.Id);
                    merged++;
                }
            }

            // ---- 相似度去重 (> 0.98) ----
            var withEmb = allItems.Where(it => it.Embedding != null && it.Embedding.Length > 0).Take(500).ToList();
            var toCheck = withEmb.Where(it => !deletedIds.Contains(it.Id)).ToList();
            var vectors = toCheck.ToDictionary(it => it.Id, it => EmbeddingService.DeserializeEmbedding(it.Embedding!));

            var comps = 0;
            for (int i = 0; i < toCheck.Count; i++)
            {
                if (ct.IsCancellationRequested) break;
                if (deletedIds.Contains(toCheck[i].Id)) continue;
                var embA = vectors[toCheck[i].Id];
                for (int j = i + 1; j < toCheck.Count; j++)
                {
                    // Yields every 5000 comparisons. With a cancelled token the delay throws,
                    // which ends the whole method.
                    if (++comps % 5000 == 0) await Task.Delay(1, ct);
                    if (ct.IsCancellationRequested) break;
                    var b = toCheck[j];
                    if (deletedIds.Contains(b.Id)) continue;
                    var sim = EmbeddingService.CosineSimilarity(embA, vectors[b.Id]);
                    // The threshold is strict, so a similarity of exactly 0.98 is kept as
                    // distinct.
                    if (sim > 0.98f)
                    {
                        // 保留质量更高者
                        var keep = toCheck[i];
                        var remove = b;
                        // The outer item is kept unless the other has a higher quality rank, or
                        // the same rank and is anchored while the outer one is not.
                        if (QualityRank(remove) > QualityRank(keep) || (QualityRank(remove) == QualityRank(keep) && remove.IsAnchored && !keep.IsAnchored))
                        {
                            (keep, remove) = (remove, keep);
                        }

                        MigrateRelations(kb, remove.Id, keep.Id);
                        kb.DeleteItem(remove.Id);
                        deletedIds.Add(remove.Id);
                        merged++;
                        // Once the outer item is deleted, its inner loop stops, and the outer loop
                        // moves on to the next index.
                        if (remove.Id == toCheck[i].Id) break;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception) { }
    }

}
