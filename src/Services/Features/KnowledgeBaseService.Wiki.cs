/*
 * Scores knowledge items against query terms with a BM25-style formula over title plus summary,
 * then reloads the winning rows in score order. The rest keeps the wiki page registry in
 * wiki_pages. A page is registered by its (kind, title, item_id) identity, gets a unique slug on
 * first insert, has its hashes written back after compiling, and can be looked up or deleted.
 * Source item ids and scope keys are stored as comma-joined, deduplicated, sorted strings that the
 * Encode and Decode helpers round-trip. A concept-compile cursor kept in knowledge_meta and a
 * top-level chunk outline are read and written here too.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features;

public partial class KnowledgeBaseService
{
    /// <summary>按标题和摘要两列短文本做 BM25 式打分，返回得分最高的 topK 个条目 id。</summary>
    private List<(long Id, float Score)> RankByShortColumns(List<string> terms, int topK, long? scopeId)
    {
        // Length is the length of the full content column, not of the title-plus-summary text.
        // Length normalization therefore follows body size while term counts come only from the
        // two short columns.
        var docs = new List<(long Id, string Text, int Length)>();
        using (var conn = OpenConnection())
        using (var cmd = conn.CreateCommand())
        {
            // COALESCE makes a NULL quality status count as not rejected; a bare NULL <>
            // 'rejected' would be NULL and drop the row. Items whose content is shorter than 30
            // characters are skipped.
            cmd.CommandText = "SELECT id, title, summary, length(content) FROM knowledge_items WHERE length(content) >= @min AND COALESCE(quality_status, '') <> 'rejected'";
            var scopeCondition = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "");
            // If the helper returns a fragment, it is ANDed onto the filter; a null return adds no
            // scope restriction.
            if (scopeCondition != null) cmd.CommandText += " AND " + scopeCondition;
            cmd.Parameters.AddWithValue("@min", 30);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                docs.Add((reader.GetInt64(0), Str(reader, 1) + " " + Str(reader, 2), reader.GetInt32(3)));
        }
        // An empty corpus returns early, which also keeps Average from running on an empty
        // sequence and throwing.
        if (docs.Count == 0) return new List<(long, float)>();

        var totalDocs = docs.Count;
        // The average is floored at 1 so the normalization below never divides by less than 1.
        var avgLength = System.Math.Max(1d, docs.Average(d => (double)d.Length));
        // The comparer is case-insensitive, so terms that differ only by case are duplicate keys
        // and ToDictionary throws on them.
        var docFreq = terms.ToDictionary(t => t, t => 0, System.StringComparer.OrdinalIgnoreCase);

        var matched = new List<(long Id, int Length, Dictionary<string, int> TermFreq, double Norm)>();
        foreach (var doc in docs)
        {
            var lower = doc.Text.ToLowerInvariant();
            Dictionary<string, int>? termFreq = null;
            foreach (var term in terms)
            {
                var count = KnowledgeTokenizer.CountOccurrences(lower, term);
                if (count == 0) continue;
                // The dictionary is created only on a document's first hit, so documents that
                // match no term never enter matched.
                termFreq ??= new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
                termFreq[term] = count;
                // This counts documents, not occurrences, because each term is incremented at most
                // once per document.
                docFreq[term]++;
            }
            if (termFreq != null)
                matched.Add((doc.Id, doc.Length, termFreq, 0.25 + 0.75 * doc.Length / avgLength));
        }

        // Non-positive scores are dropped and the rest sorted descending before topK are taken.
        // OrderByDescending is stable, so equal scores keep the order rows were read from the
        // database.
        return matched
            .Select(m =>
            {
                double score = 0;
                foreach (var kv in m.TermFreq)
                {
                    var df = docFreq[kv.Key];
                    // The 1 + inside the log keeps idf positive even when a term is in most
                    // documents. Example: 100 documents with df 10 gives log(1 + 90.5 / 10.5) ≈
                    // 2.26.
                    var idf = System.Math.Log(1 + (totalDocs - df + 0.5) / (df + 0.5));
                    // k1 = 1.2, and 2.2 is k1 + 1. Example: tf 3 with Norm 1 gives 3 * 2.2 / 4.2 ≈
                    // 1.57, multiplied by idf.
                    score += idf * kv.Value * 2.2 / (kv.Value + 1.2 * m.Norm);
                }
                return (m.Id, Score: (float)score);
            })
            .Where(s => s.Score > 0)
            .OrderByDescending(s => s.Score)
            .Take(topK)
            .ToList();
    }

    /// <summary>按排名顺序把条目读回来，库里已经不存在的 id 跳过。</summary>
    private List<(KnowledgeItem Item, float Score)> LoadRanked(List<(long Id, float Score)> ranked)
    {
        var result = new List<(KnowledgeItem, float)>();
        // Returning early skips opening a connection and avoids building an empty IN () list.
        if (ranked.Count == 0) return result;

        var byId = new Dictionary<long, KnowledgeItem>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Each id gets its own named parameter (@i0, @i1, …), so no id value is written into the
        // SQL text.
        var names = ranked.Select((_, i) => "@i" + i.ToString()).ToArray();
        for (var i = 0; i < ranked.Count; i++)
            cmd.Parameters.AddWithValue(names[i], ranked[i].Id);
        // Content is cut to its first 300 characters. The embedding is replaced by a one-byte
        // marker or NULL, so only its presence is read, not the vector.
        cmd.CommandText = "SELECT id, scope_id, title, type, substr(content,1,300), summary, authors, source, year, tags, is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, CASE WHEN length(embedding) > 0 THEN X'01' ELSE NULL END, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, primary_source_id"
                          + " FROM knowledge_items WHERE id IN (" + string.Join(",", names) + ")";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var item = KnowledgeDbHelper.ReadKnowledgeItem(reader);
            byId[item.Id] = item;
        }
        // IN returns rows in no guaranteed order, so the ranked list sets the output order; ids
        // whose rows were not found are skipped.
        foreach (var entry in ranked)
        {
            if (byId.TryGetValue(entry.Id, out var item)) result.Add((item, entry.Score));
        }
        return result;
    }

    /// <summary>
    /// A NULL column reads as an empty string so title and summary can be concatenated without null
    /// checks.
    /// </summary>
    private static string Str(SqliteDataReader reader, int ordinal)
        => reader.IsDBNull(ordinal) ? "" : reader.GetString(ordinal);

    // ==================== Wiki 页 ====================
    //
    // 三个写操作各回答一个问题：「登记这页（RegisterWikiPage）」、「编译完了，把哈希写回来
    // （MarkWikiPageCompiled）」、「决定不登记了（DeleteWikiPage）」。

    /// <summary>元数据列是英文逗号分隔的一份 id / key 清单，顺序稳定（排序后再写），
    /// 两次写同一份集合落进库里是同一串字符。</summary>
    public static string EncodeWikiItemIds(IEnumerable<long> ids)
        => ids == null
            ? ""
            : string.Join(",", ids.Where(i => i > 0).Distinct().OrderBy(i => i));

    /// <summary>
    /// Parts that fail to parse, or are zero or negative, are dropped. The result is deduplicated
    /// and sorted to match EncodeWikiItemIds. Example: "5, 3,x,3,-1" gives [3, 5].
    /// </summary>
    public static IReadOnlyList<long> DecodeWikiItemIds(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return System.Array.Empty<long>();
        var ids = new List<long>();
        foreach (var part in text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
        {
            if (long.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id) && id > 0) ids.Add(id);
        }
        return ids.Distinct().OrderBy(i => i).ToList();
    }

    /// <summary>
    /// Blank keys are dropped and the rest trimmed, then deduplicated and sorted with ordinal
    /// comparison, so keys differing only by case stay distinct. A key containing a comma would
    /// come back from DecodeWikiScopeKeys as separate keys.
    /// </summary>
    public static string EncodeWikiScopeKeys(IEnumerable<string> keys)
        => keys == null
            ? ""
            : string.Join(",", keys.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).Distinct(System.StringComparer.Ordinal).OrderBy(k => k, System.StringComparer.Ordinal));

    /// <summary>
    /// Decoding applies the same ordinal dedupe and sort as encoding, so decode(encode(x)) is
    /// stable.
    /// </summary>
    public static IReadOnlyList<string> DecodeWikiScopeKeys(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return System.Array.Empty<string>();
        return text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Distinct(System.StringComparer.Ordinal).OrderBy(k => k, System.StringComparer.Ordinal).ToList();
    }

    #region 登记

    /// <summary>按身份登记一页：(kind, title, item_id) 相同就更新来源清单，不同就生成新行。
    /// 生成的 slug 会避开已占用的名字。
    /// 返回登记好的这一行（含 id / slug）。</summary>
    public WikiPage RegisterWikiPage(string kind, string title, long itemId,
        IEnumerable<long>? sourceItemIds = null, IEnumerable<string>? scopeKeys = null,
        string? preferredSlug = null)
    {
        if (!WikiPageKind.IsValid(kind))
            throw new System.ArgumentException($"未知的 Wiki 页面种类 '{kind}'（只认 {string.Join("/", WikiPageKind.All)}）", nameof(kind));
        title = (title ?? "").Trim();
        if (title.Length == 0) throw new System.ArgumentException("Wiki 页面必须有显示名，空名字登记不了身份", nameof(title));
        // Negative item ids are stored as 0, so -5 and 0 resolve to the same identity row.
        if (itemId < 0) itemId = 0;

        // Both lists are encoded once before the transaction, so the update path and the insert
        // path store identical strings.
        var src = EncodeWikiItemIds(sourceItemIds);
        var scopes = EncodeWikiScopeKeys(scopeKeys);
        // The local time is written in round-trip "o" format, which ReadWikiDate parses back with
        // RoundtripKind.
        var now = System.DateTime.Now.ToString("o");
        WikiPage? page = null;

        // Every step below shares the one command handed in by RunInTransaction, so each step
        // clears its parameters before setting new SQL.
        RunInTransaction((conn, cmd) =>
        {
            // 先按身份查：同 (kind,title,item_id) 已经登记过就沿用原行，只更新来源清单
            cmd.Parameters.Clear();
            cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                       content_hash, source_hash, compiled_at, updated_at FROM wiki_pages
                                WHERE kind=@k AND title=@t AND item_id=@i";
            cmd.Parameters.AddWithValue("@k", kind);
            cmd.Parameters.AddWithValue("@t", title);
            cmd.Parameters.AddWithValue("@i", itemId);
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read()) page = ReadWikiPage(reader);
            }
            // An existing row keeps its slug, hashes and compiled_at; only the two lists and
            // updated_at change.
            if (page != null)
            {
                cmd.Parameters.Clear();
                cmd.CommandText = @"UPDATE wiki_pages SET source_item_ids=@s, scope_keys=@sc, updated_at=@u
                                        WHERE id=@id";
                cmd.Parameters.AddWithValue("@s", src);
                cmd.Parameters.AddWithValue("@sc", scopes);
                cmd.Parameters.AddWithValue("@u", now);
                cmd.Parameters.AddWithValue("@id", page.Id);
                cmd.ExecuteNonQuery();
                // Only the two lists are refreshed on the returned object; its UpdatedAt still
                // holds the value read before this update.
                page.SourceItemIds = DecodeWikiItemIds(src);
                page.ScopeKeys = DecodeWikiScopeKeys(scopes);
                return;
            }

            // 新行：给 slug 找一个不撞名的版本。SlugFor 不知道库里已经有哪些名字，所以撞名在这里才解决。
            var baseName = string.IsNullOrWhiteSpace(preferredSlug) ? title : preferredSlug!;
            var wanted = WikiPaths.SlugFor(baseName);
            // Slug allocation runs on the same connection and command inside the transaction,
            // before the insert.
            var slug = AllocateWikiSlug(conn, cmd, wanted);

            cmd.Parameters.Clear();
            // A new row starts with empty hashes and a NULL compiled_at until MarkWikiPageCompiled
            // fills them. last_insert_rowid in the same command text returns the new id.
            cmd.CommandText = @"INSERT INTO wiki_pages
                    (slug, kind, title, item_id, source_item_ids, scope_keys, content_hash, source_hash, compiled_at, updated_at)
                    VALUES (@slug, @k, @t, @i, @s, @sc, '', '', NULL, @u);
                    SELECT last_insert_rowid();";
            cmd.Parameters.AddWithValue("@slug", slug);
            cmd.Parameters.AddWithValue("@k", kind);
            cmd.Parameters.AddWithValue("@t", title);
            cmd.Parameters.AddWithValue("@i", itemId);
            cmd.Parameters.AddWithValue("@s", src);
            cmd.Parameters.AddWithValue("@sc", scopes);
            cmd.Parameters.AddWithValue("@u", now);
            var newId = System.Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);

            cmd.Parameters.Clear();
            // The row is re-read so the returned object carries the stored values, including the
            // allocated slug.
            cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                       content_hash, source_hash, compiled_at, updated_at FROM wiki_pages WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", newId);
            using var reader2 = cmd.ExecuteReader();
            if (reader2.Read()) page = ReadWikiPage(reader2);
        });

        // page is null here only if the freshly inserted row could not be read back.
        return page ?? throw new System.InvalidOperationException("Wiki 页面 '" + title + "' 登记后读不回来");
    }

    /// <summary>给出一个没被占用的文件名。
    /// 优先用调用方想要的名字，真撞名了再加 __2、__3 …</summary>
    private static string AllocateWikiSlug(SqliteConnection conn, SqliteCommand cmd, string wanted)
    {
        // Taken overwrites the shared command's text and parameters, so callers must set both
        // again after allocation, as RegisterWikiPage does.
        bool Taken(string slug)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "SELECT COUNT(*) FROM wiki_pages WHERE slug=@s";
            cmd.Parameters.AddWithValue("@s", slug);
            return System.Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
        }
        if (!Taken(wanted)) return wanted;
        // Suffixes run from __2 to __9999. Example: if "foo" and "foo__2" are taken, "foo__3" is
        // returned.
        for (var i = 2; i < 10000; i++)
        {
            var attempt = wanted + "__" + i.ToString(CultureInfo.InvariantCulture);
            if (!Taken(attempt)) return attempt;
        }
        throw new System.InvalidOperationException("Wiki 文件名 '" + wanted + "' 撞名超过一万个，拒绝再猜一个");
    }

    public WikiPage? GetWikiPage(long id)
    {
        // Non-positive ids return null without opening a connection.
        if (id <= 0) return null;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                   content_hash, source_hash, compiled_at, updated_at FROM wiki_pages WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadWikiPage(reader) : null;
    }

    public WikiPage? GetWikiPageBySlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug)) return null;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                   content_hash, source_hash, compiled_at, updated_at FROM wiki_pages WHERE slug=@s";
        cmd.Parameters.AddWithValue("@s", slug);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadWikiPage(reader) : null;
    }

    /// <summary>按文件名或显示名找一页：先比文件名，再比显示名，各取找到的第一个。</summary>
    public WikiPage? FindWikiPage(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var pages = GetWikiPages();
        // Slug and title are compared case-insensitively, and a slug match wins over a title
        // match. Among several matches, the first in GetWikiPages order (kind, title, id) is
        // returned.
        return pages.FirstOrDefault(p => string.Equals(p.Slug, name, System.StringComparison.OrdinalIgnoreCase))
            ?? pages.FirstOrDefault(p => string.Equals(p.Title, name, System.StringComparison.OrdinalIgnoreCase));
    }

    public WikiPage? GetItemWikiPage(long itemId)
    {
        // Only pages of kind "item" are searched. If several rows match, the first row read is
        // returned.
        if (itemId <= 0) return null;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                   content_hash, source_hash, compiled_at, updated_at FROM wiki_pages
                            WHERE kind=@k AND item_id=@i";
        cmd.Parameters.AddWithValue("@k", "item");
        cmd.Parameters.AddWithValue("@i", itemId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? ReadWikiPage(reader) : null;
    }

    /// <summary>kind 为 null 就返回全部页面，否则只返回这一种。</summary>
    public List<WikiPage> GetWikiPages(string? kind = null)
    {
        var list = new List<WikiPage>();
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // The fixed ordering makes FindWikiPage's first-match choice repeatable.
        cmd.CommandText = @"SELECT id, slug, kind, title, item_id, source_item_ids, scope_keys,
                                   content_hash, source_hash, compiled_at, updated_at FROM wiki_pages"
                          + (kind == null ? "" : " WHERE kind=@k") + " ORDER BY kind, title, id";
        if (kind != null) cmd.Parameters.AddWithValue("@k", kind);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(ReadWikiPage(reader));
        return list;
    }

    /// <summary>编译成功后把这一页的两个哈希、编译时间和来源清单写回来。</summary>
    public void MarkWikiPageCompiled(long pageId, string contentHash, string sourceHash,
        IEnumerable<long>? sourceItemIds = null, IEnumerable<string>? scopeKeys = null)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // compiled_at and updated_at get the same timestamp. An id with no row updates nothing and
        // raises no error.
        cmd.CommandText = @"UPDATE wiki_pages
                SET content_hash=@ch, source_hash=@sh, compiled_at=@ca, updated_at=@ca,
                    source_item_ids=@s, scope_keys=@sc
                WHERE id=@id";
        cmd.Parameters.AddWithValue("@ch", contentHash ?? "");
        cmd.Parameters.AddWithValue("@sh", sourceHash ?? "");
        cmd.Parameters.AddWithValue("@ca", System.DateTime.Now.ToString("o"));
        // A null list is encoded as "", so omitting either argument clears the stored list instead
        // of keeping it.
        cmd.Parameters.AddWithValue("@s", EncodeWikiItemIds(sourceItemIds));
        cmd.Parameters.AddWithValue("@sc", EncodeWikiScopeKeys(scopeKeys));
        cmd.Parameters.AddWithValue("@id", pageId);
        cmd.ExecuteNonQuery();
    }

    /// <summary>只删登记，不碰磁盘上的那份文件。删了就是删了。</summary>
    public bool DeleteWikiPage(long pageId)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM wiki_pages WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", pageId);
        // Returns true only if a row with this id existed and was removed.
        return cmd.ExecuteNonQuery() > 0;
    }

    /// <summary>概念页后台批编译的继续点，存在 knowledge_meta 这张键值表里。</summary>
    public int ReadWikiConceptCursor()
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT value FROM knowledge_meta WHERE key=@k";
        cmd.Parameters.AddWithValue("@k", "wiki_concept_cursor");
        // A missing key, an unparsable value or a negative number all read as 0.
        return int.TryParse(cmd.ExecuteScalar() as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0;
    }

    public void WriteWikiConceptCursor(int cursor)
    {
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "INSERT OR REPLACE INTO knowledge_meta (key, value) VALUES (@k, @v)";
        cmd.Parameters.AddWithValue("@k", "wiki_concept_cursor");
        // Negative cursors are stored as 0, matching what ReadWikiConceptCursor accepts.
        cmd.Parameters.AddWithValue("@v", System.Math.Max(0, cursor).ToString(CultureInfo.InvariantCulture));
        cmd.ExecuteNonQuery();
    }

    /// <summary>库里存的一个条目的顶层分块结构。</summary>
    public List<(long Id, int Index, int? PageStart, int? PageEnd, int CharStart, int CharEnd, int Length, string Excerpt)> GetChunkOutline(long itemId)
    {
        var list = new List<(long, int, int?, int?, int, int, int, string)>();
        if (itemId <= 0) return list;
        using var conn = OpenConnection();
        using var cmd = conn.CreateCommand();
        // Only top-level chunks (parent_id NULL) are listed, in chunk_index order, each with its
        // length and a 60-character excerpt.
        cmd.CommandText = @"SELECT id, chunk_index, page_start, page_end, char_start, char_end,
                                       length(content), substr(content,1,60)
                                FROM knowledge_chunks WHERE item_id=@i AND parent_id IS NULL
                                ORDER BY chunk_index";
        cmd.Parameters.AddWithValue("@i", itemId);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add((reader.GetInt64(0), reader.GetInt32(1),
                      reader.IsDBNull(2) ? null : reader.GetInt32(2),
                      reader.IsDBNull(3) ? null : reader.GetInt32(3),
                      reader.IsDBNull(4) ? -1 : reader.GetInt32(4),
                      reader.IsDBNull(5) ? -1 : reader.GetInt32(5),
                      reader.GetInt32(6),
                      reader.IsDBNull(7) ? "" : reader.GetString(7)));
        }
        return list;
    }

    /// <summary>
    /// The ordinals follow the 11-column SELECT shared by all wiki_pages queries here; changing
    /// that column order breaks this mapping.
    /// </summary>
    private static WikiPage ReadWikiPage(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Slug = reader.GetString(1),
        Kind = reader.GetString(2),
        Title = reader.GetString(3),
        ItemId = reader.GetInt64(4),
        SourceItemIds = DecodeWikiItemIds(reader.IsDBNull(5) ? null : reader.GetString(5)),
        ScopeKeys = DecodeWikiScopeKeys(reader.IsDBNull(6) ? null : reader.GetString(6)),
        ContentHash = reader.IsDBNull(7) ? "" : reader.GetString(7),
        SourceHash = reader.IsDBNull(8) ? "" : reader.GetString(8),
        CompiledAt = ReadWikiDate(reader.IsDBNull(9) ? null : reader.GetString(9)),
        UpdatedAt = ReadWikiDate(reader.IsDBNull(10) ? null : reader.GetString(10)) ?? System.DateTime.MinValue,
    };

    /// <summary>
    /// A null or unparsable string yields null instead of throwing.
    /// </summary>
    private static System.DateTime? ReadWikiDate(string? text)
        => System.DateTime.TryParse(text, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    #endregion
}
