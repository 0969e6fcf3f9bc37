/*
 * Runs a two-stage vector search over knowledge chunks stored in SQLite. The query embedding is
 * quantised to an int8 code, and every comparable coded chunk gets an approximate score in
 * CoarseRank. The best of those, plus every chunk that cannot be approximated, go to RankExact,
 * which computes true cosine and keeps one chunk per item. The top results are then filled with
 * text and item metadata, with a chunk's parent text used in place of its own when available. An
 * optional VectorRecallReport is filled in along the way, and every query opens its own connection
 * from the shared context.
 */
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Semantic (vector) search over knowledge-base chunks. Two-stage:
/// (1) coarse rank of every coded chunk by an approximate cosine computed from
/// its int8-quantised code; (2) exact cosine re-rank of only a bounded
/// shortlist. Chunks without a usable code are always passed to the exact
/// re-rank, so they are never discarded.
/// </summary>
public class KnowledgeSemanticService
{
    /// <summary>
    /// Holds no open connection; each query method opens and disposes its own, so the steps of one
    /// search run on separate connections.
    /// </summary>
    private readonly IKnowledgeDbContext _db;

    private const string CodedCandidateWhere = @"
                        FROM knowledge_chunks c
                        JOIN knowledge_items i ON c.item_id = i.id
                        WHERE c.embedding IS NOT NULL AND c.parent_id IS NOT NULL
                          AND c.embedding_q8 IS NOT NULL
                          AND LENGTH(c.embedding) = @vecBytes
                          AND LENGTH(c.embedding_q8) = @codeBytes
                          AND (i.quality_status IS NULL OR i.quality_status <> 'rejected')";

    public KnowledgeSemanticService(IKnowledgeDbContext db)
    {
        _db = db;
    }

    public async Task<List<ChunkSearchResult>> SemanticSearchChunksAsync(
        string query, int topK = 5, CancellationToken ct = default,
        long? scopeId = null, VectorRecallReport? recall = null)
    {
        // When no embedding comes back, the method returns an empty list without touching the
        // recall report.
        var queryEmb = await EmbeddingService.GetEmbeddingAsync(query, ct);
        if (queryEmb == null) return new List<ChunkSearchResult>();

        // The byte length of a float32 vector, e.g. 768 dimensions gives 3072 bytes; the SQL
        // filters compare stored blob lengths against it, so vectors of another dimension are
        // never compared.
        var vecBytes = queryEmb.Length * sizeof(float);
        var codeBytes = EmbeddingService.QuantCodeBytes(queryEmb.Length);
        var queryCode = EmbeddingService.QuantizeToInt8(queryEmb);
        // If the query cannot be quantised there is no way to coarse rank, so the search ends with
        // Returned set to 0.
        if (queryCode == null)
        {
            if (recall != null) recall.Returned = 0;
            return new List<ChunkSearchResult>();
        }

        // Worked values: topK 5 gives max(200, 100) = 200; topK 20 gives 400; topK 40 gives 800,
        // capped to 600.
        var coarseWidth = ResolveCoarseWidth(topK);
        if (recall != null)
        {
            recall.CoarseWidth = coarseWidth;
            // Runs an extra COUNT query only when a report is requested.
            recall.CandidateCount = CountCandidates(scopeId, vecBytes);
        }
        var shortlist = CoarseRank(scopeId, vecBytes, codeBytes, queryCode, coarseWidth, recall);
        // Cancellation yields an empty list rather than an exception; counts already written to
        // the report stay as they are.
        if (ct.IsCancellationRequested) return new List<ChunkSearchResult>();

        // One chunk per item survives here, so ranked can hold fewer than topK entries even when
        // many chunks match.
        var ranked = RankExact(shortlist, queryEmb, ct);
        if (ct.IsCancellationRequested) return new List<ChunkSearchResult>();
        // Records the shortlist size, not the number of rows actually scored, which can be lower
        // after a cancel break or when an id no longer matches a row.
        if (recall != null) recall.ExactReranked = shortlist.Count;

        // Only these chunks get payloads and parent text loaded, keeping the later IN lists at
        // most topK long.
        var top = ranked.Take(topK).ToList();
        if (top.Count == 0)
        {
            if (recall != null) recall.Returned = 0;
            return new List<ChunkSearchResult>();
        }

        // A chunk id absent from this map is skipped in the loop below, so results can be shorter
        // than top.
        var payloads = LoadPayloads(top.Select(x => x.Row.Id).ToList());
        var parentIds = top.Select(x => x.Row.ParentId).ToList();
        // Parent ids are deduplicated and nulls dropped inside GetParentContents.
        var parentContents = GetParentContents(parentIds);

        var results = new List<ChunkSearchResult>(top.Count);
        foreach (var x in top)
        {
            if (!payloads.TryGetValue(x.Row.Id, out var payload)) continue;
            // ChunkContent gets the parent's text when a parent row exists with non-blank text,
            // otherwise the chunk's own text; MatchedContent is always the chunk's own text.
            var content = x.Row.ParentId.HasValue && parentContents.TryGetValue(x.Row.ParentId.Value, out var pc) && !string.IsNullOrWhiteSpace(pc)
                ? pc : payload.Content;
            results.Add(new ChunkSearchResult
            {
                ItemId = x.Row.ItemId,
                Title = payload.ItemTitle,
                ChunkContent = content,
                MatchedContent = payload.Content,
                ChunkIndex = x.Row.ChunkIndex,
                ChunkId = x.Row.Id,
                PageStart = payload.PageStart,
                PageEnd = payload.PageEnd,
                CharStart = payload.CharStart,
                CharEnd = payload.CharEnd,
                Score = x.Score,
                CategoryPath = payload.CategoryPath,
                Authors = payload.Authors,
                Year = payload.Year,
            });
        }
        // Counts results after payload skips, so it can be below top.Count.
        if (recall != null) recall.Returned = results.Count;
        return results;
    }

    /// <summary>
    /// How many coded candidates survive the coarse rank into the exact
    /// re-rank: twenty per requested result, at least 200 and at most 600.
    /// </summary>
    internal static int ResolveCoarseWidth(int topK)
        => Math.Min(Math.Max(200, topK * 20), 600);

    /// <summary>
    /// Scores every coded chunk by approximate cosine and keeps the best
    /// <paramref name="coarseWidth"/>, then appends chunks whose code has no
    /// scale and all chunks without a usable code.
    /// </summary>
    private List<CandidateRow> CoarseRank(
        long? scopeId, int vecBytes, int codeBytes, byte[] queryCode, int coarseWidth,
        VectorRecallReport? recall)
    {
        var coded = new List<(float Score, CandidateRow Row)>();
        // Rows whose code carries no positive scale; they bypass the coarse cut.
        var unscaled = new List<CandidateRow>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Selects chunks with an embedding, a parent, and a code, both of the current lengths,
        // from items not marked rejected.
        cmd.CommandText = @"SELECT c.id, c.item_id, c.parent_id, c.chunk_index, c.embedding_q8
                        FROM knowledge_chunks c
                        JOIN knowledge_items i ON c.item_id = i.id
                        WHERE c.embedding IS NOT NULL AND c.parent_id IS NOT NULL
                          AND c.embedding_q8 IS NOT NULL
                          AND LENGTH(c.embedding) = @vecBytes
                          AND LENGTH(c.embedding_q8) = @codeBytes
                          AND (i.quality_status IS NULL OR i.quality_status <> 'rejected')";
        cmd.Parameters.AddWithValue("@vecBytes", vecBytes);
        cmd.Parameters.AddWithValue("@codeBytes", codeBytes);
        // The helper is handed the command; its returned fragment, when non-null, is ANDed onto
        // the WHERE clause.
        var scopeSql = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "c.");
        if (scopeSql != null) cmd.CommandText += " AND " + scopeSql;
        cmd.CommandText += " ORDER BY c.item_id, c.chunk_index";

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            var row = new CandidateRow
            {
                Id = reader.GetInt64(0),
                ItemId = reader.GetInt64(1),
                ParentId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                ChunkIndex = reader.GetInt32(3),
            };
            var code = KnowledgeDbHelper.SafeReadBlob(reader, 4);
            // A code without a positive scale cannot be approximated; such
            // chunks go straight to the exact re-rank.
            if (EmbeddingService.ReadQuantAmax(code) <= 0f) unscaled.Add(row);
            else coded.Add((EmbeddingService.ApproxCosine(queryCode, code), row));
        }
        // Closes the reader before CodelessCandidates opens a second connection, instead of
        // holding it until the method ends.
        reader.Close();

        // Ties on approximate score fall to the smaller chunk id, so the same data always gives
        // the same shortlist; with 1000 coded rows and width 200, 800 are dropped here.
        var shortlist = coded
            .OrderByDescending(x => x.Score).ThenBy(x => x.Row.Id)
            .Take(coarseWidth)
            .Select(x => x.Row)
            .ToList();

        // Unscaled and codeless rows are appended without any limit, so the shortlist can be
        // longer than coarseWidth.
        shortlist.AddRange(unscaled);
        var codeless = CodelessCandidates(scopeId, vecBytes, codeBytes);
        shortlist.AddRange(codeless);
        // The report's Codeless figure covers both bypass groups: zero-scale codes and rows
        // without a code of the current size.
        var codelessCount = unscaled.Count + codeless.Count;
        if (recall != null)
        {
            recall.CodedScanned = coded.Count;
            recall.Codeless = codelessCount;
        }
        return shortlist;
    }

    /// <summary>
    /// Embedded chunks that have no quantised code of the current size.
    /// </summary>
    private List<CandidateRow> CodelessCandidates(long? scopeId, int vecBytes, int codeBytes)
    {
        var shortlist = new List<CandidateRow>();
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The code condition is the complement of CoarseRank's, so a chunk appears in exactly one
        // of the two queries, and CandidateCount equals CodedScanned plus Codeless when the data
        // does not change between queries.
        cmd.CommandText = @"SELECT c.id, c.item_id, c.parent_id, c.chunk_index
                        FROM knowledge_chunks c
                        JOIN knowledge_items i ON c.item_id = i.id
                        WHERE c.embedding IS NOT NULL AND c.parent_id IS NOT NULL
                          AND (c.embedding_q8 IS NULL OR LENGTH(c.embedding_q8) <> @codeBytes)
                          AND LENGTH(c.embedding) = @vecBytes
                          AND (i.quality_status IS NULL OR i.quality_status <> 'rejected')";
        cmd.Parameters.AddWithValue("@vecBytes", vecBytes);
        cmd.Parameters.AddWithValue("@codeBytes", codeBytes);
        var scopeSql = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "c.");
        if (scopeSql != null) cmd.CommandText += " AND " + scopeSql;
        cmd.CommandText += " ORDER BY c.item_id, c.chunk_index";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            shortlist.Add(new CandidateRow
            {
                Id = reader.GetInt64(0),
                ItemId = reader.GetInt64(1),
                ParentId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                ChunkIndex = reader.GetInt32(3),
            });
        return shortlist;
    }

    /// <summary>Corpus stats for the recall status line: (embedded chunks, total items), both scope-filtered.</summary>
    public (int Embedded, int Total) CountEmbedded(long? scopeId)
    {
        using var conn = _db.OpenConnection();
        using (var cmd = conn.CreateCommand())
        {
            // Chunks are counted without the item join or length check, so chunks of rejected
            // items and of other vector sizes are included, unlike CountCandidates.
            var scopeSql = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "c.");
            cmd.CommandText = "SELECT COUNT(*) FROM knowledge_chunks c WHERE c.embedding IS NOT NULL AND c.parent_id IS NOT NULL"
                + (scopeSql == null ? "" : " AND " + scopeSql);
            int embedded = Convert.ToInt32(cmd.ExecuteScalar());
            using var itemCmd = conn.CreateCommand();
            // A separate command with the "i." prefix, since the item count reads knowledge_items
            // alone and applies no rejection filter.
            var itemScope = KnowledgeDbHelper.AddScopeCondition(itemCmd, scopeId, "i.");
            itemCmd.CommandText = "SELECT COUNT(*) FROM knowledge_items i"
                + (itemScope == null ? "" : " WHERE " + itemScope);
            return (embedded, Convert.ToInt32(itemCmd.ExecuteScalar()));
        }
    }

    private int CountCandidates(long? scopeId, int vecBytes)
    {
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Counts comparable chunks whatever their code state: same embedding-length, parent and
        // rejection rules as the two candidate queries.
        cmd.CommandText = @"SELECT COUNT(*)
                        FROM knowledge_chunks c
                        JOIN knowledge_items i ON c.item_id = i.id
                        WHERE c.embedding IS NOT NULL AND c.parent_id IS NOT NULL
                          AND LENGTH(c.embedding) = @vecBytes
                          AND (i.quality_status IS NULL OR i.quality_status <> 'rejected')";
        cmd.Parameters.AddWithValue("@vecBytes", vecBytes);
        var scopeSql = KnowledgeDbHelper.AddScopeCondition(cmd, scopeId, "c.");
        if (scopeSql != null) cmd.CommandText += " AND " + scopeSql;
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Exact cosine for the shortlist ids. One chunk per item (highest score
    /// wins, then the smaller chunk id), strictly descending.
    /// </summary>
    private List<(float Score, CandidateRow Row)> RankExact(
        List<CandidateRow> shortlist, float[] queryEmb, CancellationToken ct)
    {
        // Best (score, row) per item id; this is what limits output to one chunk per item.
        var byItem = new Dictionary<long, (float Score, CandidateRow Row)>();
        // An empty shortlist has nothing to score, so the method returns
        // early.
        if (shortlist.Count == 0) return new List<(float, CandidateRow)>();

        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // The shortlist ids travel as one JSON array parameter, so the statement size does not
        // follow the shortlist length.
        var ids = JsonSerializer.Serialize(shortlist.Select(r => r.Id));
        // No rejection or length filter is needed here because every id already passed one of the
        // candidate queries.
        cmd.CommandText = @"SELECT c.id, c.item_id, c.parent_id, c.chunk_index, c.embedding
                                 FROM knowledge_chunks c WHERE c.id IN (SELECT value FROM json_each(@ids))" + "\n                                 ORDER BY c.item_id, c.chunk_index";
        cmd.Parameters.AddWithValue("@ids", ids);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Breaking leaves a partial map; the caller checks the token afterwards and discards
            // the result.
            if (ct.IsCancellationRequested) break;
            var row = new CandidateRow
            {
                Id = reader.GetInt64(0),
                ItemId = reader.GetInt64(1),
                ParentId = reader.IsDBNull(2) ? null : reader.GetInt64(2),
                ChunkIndex = reader.GetInt32(3),
            };
            var emb = EmbeddingService.DeserializeEmbedding(KnowledgeDbHelper.SafeReadBlob(reader, 4));
            var score = EmbeddingService.CosineSimilarity(queryEmb, emb);
            // Non-positive similarities are dropped, so orthogonal or opposite chunks never appear
            // even when fewer than topK results remain.
            if (score <= 0) continue;
            // Example: item 5 with chunk 30 at 0.8 and chunk 12 at 0.8 keeps chunk 12; a later 0.9
            // chunk would replace it.
            if (!byItem.TryGetValue(row.ItemId, out var prev) || score > prev.Score || score == prev.Score && row.Id < prev.Row.Id)
                byItem[row.ItemId] = (score, row);
        }
        return byItem.Values.OrderByDescending(x => x.Score).ThenBy(x => x.Row.Id).ToList();
    }

    private Dictionary<long, PayloadRow> LoadPayloads(IReadOnlyList<long> chunkIds)
    {
        var result = new Dictionary<long, PayloadRow>();
        if (chunkIds.Count == 0) return result;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        // Placeholders @p0..@pN-1, one per id; N is at most topK here.
        var ph = chunkIds.Select((_, i) => "@p" + i).ToArray();
        cmd.CommandText = @"SELECT c.id, c.content, i.title, i.category_path, i.authors, i.year,
                                        c.page_start, c.page_end, c.char_start, c.char_end
                                 FROM knowledge_chunks c
                                 JOIN knowledge_items i ON c.item_id = i.id
                                 WHERE c.id IN (" + string.Join(",", ph) + ")";
        for (int i = 0; i < chunkIds.Count; i++) cmd.Parameters.AddWithValue(ph[i], chunkIds[i]);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // Null metadata becomes an empty string, null pages stay null and null character
            // offsets become -1; content is read without a null check.
            result[reader.GetInt64(0)] = new PayloadRow
            {
                Content = reader.GetString(1),
                ItemTitle = reader.IsDBNull(2) ? "" : reader.GetString(2),
                CategoryPath = reader.IsDBNull(3) ? "" : reader.GetString(3),
                Authors = reader.IsDBNull(4) ? "" : reader.GetString(4),
                Year = reader.IsDBNull(5) ? "" : reader.GetString(5),
                PageStart = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                PageEnd = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                CharStart = reader.IsDBNull(8) ? -1 : reader.GetInt32(8),
                CharEnd = reader.IsDBNull(9) ? -1 : reader.GetInt32(9),
            };
        }
        return result;
    }

    private Dictionary<long, string> GetParentContents(IReadOnlyList<long?> parentIds)
    {
        // Nulls are skipped and duplicates removed so each id gets one placeholder.
        var ids = parentIds.Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        var result = new Dictionary<long, string>();
        if (ids.Count == 0) return result;
        using var conn = _db.OpenConnection();
        using var cmd = conn.CreateCommand();
        var ph = ids.Select((_, i) => "@p" + i).ToArray();
        cmd.CommandText = "SELECT id, content FROM knowledge_chunks WHERE id IN (" + string.Join(",", ph) + ")";
        for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue(ph[i], ids[i]);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) result[reader.GetInt64(0)] = reader.GetString(1);
        return result;
    }

    /// <summary>
    /// Only identifying columns travel through the ranking stages; embeddings and text are fetched
    /// later, by id.
    /// </summary>
    private class CandidateRow
    {
        public long Id { get; set; }
        public long ItemId { get; set; }
        public long? ParentId { get; set; }
        public int ChunkIndex { get; set; }
    }

    /// <summary>
    /// CharStart and CharEnd use -1 for an offset the row does not store.
    /// </summary>
    private class PayloadRow
    {
        public string Content { get; set; } = "";
        public string ItemTitle { get; set; } = "";
        public string CategoryPath { get; set; } = "";
        public string Authors { get; set; } = "";
        public string Year { get; set; } = "";
        public int? PageStart { get; set; }
        public int? PageEnd { get; set; }
        public int CharStart { get; set; } = -1;
        public int CharEnd { get; set; } = -1;
    }
}

/// <summary>向量腿一次召回的计数，供检索诊断显示：粗筛宽度、可比候选、读码行数、无码直行、精排行数、返回条数。</summary>
public class VectorRecallReport
{
    public int CoarseWidth { get; set; }
    public int CandidateCount { get; set; }
    /// <summary>
    /// Counts only rows whose code has a positive scale, i.e. those that received an approximate
    /// score.
    /// </summary>
    public int CodedScanned { get; set; }
    public int Codeless { get; set; }
    /// <summary>
    /// Equals the shortlist length handed to the exact stage, including the unlimited bypass rows.
    /// </summary>
    public int ExactReranked { get; set; }
    public int Returned { get; set; }
}
