/*
 * Shared SQLite helpers for memory lookups: MemoryFts turns search words into one FTS5 OR query
 * and returns the matching row ids, and MemoryMapper converts a selected row into a MemoryEntry.
 * Rows passed to Read must be selected with exactly the Columns list in that order, because Read
 * reads every field by position.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// SQLite 全文检索构造器
/// </summary>
internal static class MemoryFts
{
    public const string Table = "memories_fts";

    public const int MaxQueryWords = 24;

    // 去掉空白词；超过上限时按长度倒序取前 MaxQueryWords 个，避免 OR 拼接命中过多行。
    public static List<string> LimitWords(IEnumerable<string>? words)
    {
        var list = (words ?? Array.Empty<string>()).Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
        if (list.Count <= MaxQueryWords) return list;
        // OrderByDescending is stable, so among words of equal length the earlier ones survive the
        // cut.
        return list.OrderByDescending(w => w.Length).Take(MaxQueryWords).ToList();
    }

    /// <summary>FTS5 候选 ID 列表（引号包裹词条用 OR 合并）; 失败返回 null</summary>
    public static HashSet<long>? MatchIds(SqliteConnection conn, string ftsTable, List<string> words)
    {
        try
        {
            var capped = LimitWords(words);
            // Having no usable words gives an empty set rather than null, so callers can tell no
            // candidates apart from a failed query.
            if (capped.Count == 0) return new HashSet<long>();

            // The table name is spliced into the SQL text, so anything other than a plain
            // identifier yields null instead of running.
            if (!System.Text.RegularExpressions.Regex.IsMatch(ftsTable ?? "", @"^[A-Za-z_][A-Za-z0-9_]*$")) return null;

            var ids = new HashSet<long>();
            // Each word becomes a quoted FTS5 string with inner quotes doubled, so operator words
            // and punctuation inside it match literally; for example a"b and 论文 become "a""b" OR
            // "论文".
            string ftsQuery = string.Join(" OR ", capped.Select(w => "\"" + w.Replace("\"", "\"\"") + "\""));

            // 表名先校验为标识符，查询词以参数传入
            using var cmd = conn.CreateCommand();
            // At most 500 ids are read per query.
            cmd.CommandText = $"SELECT rowid FROM {ftsTable} WHERE {ftsTable} MATCH @q LIMIT 500";
            cmd.Parameters.AddWithValue("@q", ftsQuery);
            using var r = cmd.ExecuteReader();
            while (r.Read()) ids.Add(r.GetInt64(0));
            return ids;
        }
        catch
        {
            // Any failure, such as a malformed MATCH expression, is reported as null.
            return null;
        }
    }
}

/// <summary>
/// SqliteDataReader → MemoryEntry（FTS+LIKE 查询共用）
/// </summary>
internal static class MemoryMapper
{
    public const string Columns =
        "id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at";

    public static MemoryEntry Read(SqliteDataReader r)
    {
        // Content is read once and used for both Content and Detail.
        string content = r.IsDBNull(7) ? "" : r.GetString(7);
        // NULL columns get fixed defaults: type fact, importance 5, created and updated dates of
        // MinValue, null access and superseded dates, false flags and a superseded_by of 0.
        return new MemoryEntry
        {
            Id = r.GetInt64(0),
            Kind = (MemoryKind)r.GetInt32(1),
            Scope = MemoryEnums.ParseScope(r.IsDBNull(2) ? "" : r.GetString(2)),
            SessionId = r.IsDBNull(3) ? "" : r.GetString(3),
            Project = r.IsDBNull(4) ? "" : r.GetString(4),
            Type = r.IsDBNull(5) ? "fact" : r.GetString(5),
            Key = r.IsDBNull(6) ? "" : r.GetString(6),
            Content = content,
            Detail = content,
            Tags = r.IsDBNull(8) ? "" : r.GetString(8),
            Source = r.IsDBNull(9) ? "" : r.GetString(9),
            Importance = r.IsDBNull(10) ? 5 : r.GetInt32(10),
            AccessCount = r.IsDBNull(11) ? 0 : r.GetInt32(11),
            LastAccessAt = r.IsDBNull(12) || string.IsNullOrEmpty(r.GetString(12)) ? null : DateTime.Parse(r.GetString(12)),
            CreatedAt = r.IsDBNull(13) ? DateTime.MinValue : DateTime.Parse(r.GetString(13)),
            UpdatedAt = r.IsDBNull(14) ? DateTime.MinValue : DateTime.Parse(r.GetString(14)),
            IsArchived = !r.IsDBNull(15) && r.GetInt32(15) != 0,
            IsPinned = !r.IsDBNull(16) && r.GetInt32(16) != 0,
            ContentHash = r.IsDBNull(17) ? "" : r.GetString(17),
            SupersededBy = r.IsDBNull(18) ? 0 : r.GetInt64(18),
            SupersededAt = r.IsDBNull(19) || string.IsNullOrEmpty(r.GetString(19)) ? null : DateTime.Parse(r.GetString(19)),
        };
    }
}
