/*
 * Shared SQLite helpers for knowledge item rows. Three column projections keep one column order,
 * so ReadKnowledgeItem can map any of them by ordinal. AddIdFilter and AddScopeCondition build
 * WHERE fragments that callers collect and join themselves, and Qualify prefixes bare column names
 * with a table alias for joins. The rest hash files and strings with SHA-256 for change detection,
 * normalize newlines and cut a plain-text summary from content.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcademicPaperAssistant.Models;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 与知识库 SQLite 操作相关的全局 helper。
/// </summary>
public static class KnowledgeDbHelper
{
    /// <summary>
    /// ReadKnowledgeItem reads by position, so these 33 columns, and those in the card and index
    /// projections, must keep this order. Embedding sits at ordinal 17 and created_at and
    /// updated_at at 19 and 20.
    /// </summary>
    public const string KnowledgeItemColumns =
        "id, scope_id, title, type, content, summary, authors, source, year, tags, " +
        "is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, " +
        "embedding, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, " +
        "item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, " +
        "primary_source_id";

    /// <summary>
    /// AddScopeCondition binds a parameter under this name on the command and also writes the same
    /// name into the condition string it returns.
    /// </summary>
    public const string ScopeParamName = "@scopeFilter";

    /// <summary>卡片用投影：正文只取前 300 字，embedding 只给「有没有」的标记。列序与 <see cref="KnowledgeItemColumns"/> 一致。</summary>
    public const string KnowledgeItemCardColumns =
        "id, scope_id, title, type, substr(content,1,300), summary, authors, source, year, tags, " +
        "is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, " +
        "CASE WHEN length(embedding) > 0 THEN X'01' ELSE NULL END, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, " +
        "item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, " +
        "primary_source_id";

    /// <summary>索引用投影：不取正文与 embedding。列序与 <see cref="KnowledgeItemColumns"/> 一致。</summary>
    public const string KnowledgeItemIndexColumns =
        "id, scope_id, title, type, '', summary, authors, source, year, tags, " +
        "is_anchored, category_path, file_path, doi, journal, volume_pages, arxiv_id, " +
        "NULL, content_hash, created_at, updated_at, summary_status, quality_status, quality_reason, " +
        "item_kind, reading_status, rating, citation_key, abstract, url, accessed_at, literature_meta_json, " +
        "primary_source_id";

    /// <summary>
    /// 向过滤条件集里加一个「列 IN (…)」谓词。
    /// id 为空时加恒假条件；不超过 <paramref name="inlineLimit"/> 条时内联进 SQL；
    /// 更多时写进连接级临时表再查表，避免撞上变量数与语句长度上限。
    /// id 先去重。
    /// </summary>
    public static void AddIdFilter(
        SqliteConnection conn,
        IEnumerable<long> ids,
        ICollection<string> conditions,
        string column = "id",
        int inlineLimit = 500)
    {
        // Null ids count as an empty list. Distinct keeps the first occurrence of each id, so the
        // count check and the inserts see each id once; for example, [3,3,7] becomes [3,7].
        var idList = (ids ?? Array.Empty<long>()).Distinct().ToList();
        if (idList.Count == 0)
        {
            // With no ids a condition is still added, comparing the column to -1, so the query
            // filters rows out rather than dropping the filter and returning everything.
            conditions.Add($"{column} = -1");
            return;
        }

        // Ids are formatted longs, so the inline list holds only digits, commas and minus signs.
        // With the default limit, 500 ids stay inline and 501 switch to the temp table.
        if (idList.Count <= inlineLimit)
        {
            conditions.Add($"{column} IN ({string.Join(",", idList)})");
            return;
        }

        using (var tmp = conn.CreateCommand())
        {
            // The temp table belongs to this connection and is created once, then emptied on every
            // large call. A query must therefore run before the next large filter is built on the
            // same connection.
            tmp.CommandText = "CREATE TEMP TABLE IF NOT EXISTS temp_id_filter(id INTEGER PRIMARY KEY); DELETE FROM temp_id_filter;";
            tmp.ExecuteNonQuery();
        }

        // All inserts share one transaction and one prepared command with a reused parameter, so a
        // long id list commits once instead of once per row.
        using (var tx = conn.BeginTransaction())
        using (var ins = conn.CreateCommand())
        {
            ins.Transaction = tx;
            ins.CommandText = "INSERT OR IGNORE INTO temp_id_filter(id) VALUES(@id)";
            var p = ins.CreateParameter();
            p.ParameterName = "@id";
            ins.Parameters.Add(p);
            foreach (var id in idList)
            {
                p.Value = id;
                ins.ExecuteNonQuery();
            }
            tx.Commit();
        }

        // The subquery reads the temp table only when the caller's query executes, so its rows
        // must stay untouched until then.
        conditions.Add($"{column} IN (SELECT id FROM temp_id_filter)");
    }

    public static byte[] SafeReadBlob(SqliteDataReader reader, int ordinal)
    {
        try
        {
            // A value that is not a blob, such as text, comes back as null through the as cast
            // rather than throwing.
            return reader.IsDBNull(ordinal) ? null : reader[ordinal] as byte[];
        }
        catch (Exception)
        {
            // 损坏的 blob 列返回 null，让上层视作「无 embedding」，不让一行坏数据掐掉整条查询。
            return null;
        }
    }

    /// <summary>计算文件内容的 SHA256（变更检测用）</summary>
    public static string ComputeFileHash(string filePath)
    {
        try
        {
            // A missing file and any IO failure both return an empty string instead of throwing.
            if (!File.Exists(filePath)) return "";
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fs = File.OpenRead(filePath);
            // Convert.ToHexString gives uppercase, which is lowered here to match
            // ComputeContentHash: 64 lowercase hex characters.
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return ""; }
    }

    /// <summary>
    /// 计算字符串内容（UTF-8）的 SHA256，小写十六进制。null 视作空串。
    /// </summary>
    public static string ComputeContentHash(string content)
    {
        // Hashes the UTF-8 bytes as given, so "a\r\nb" and "a\nb" hash differently unless
        // NormalizeNewlines runs first.
        using var sha = System.Security.Cryptography.SHA256.Create();
        var data = System.Text.Encoding.UTF8.GetBytes(content ?? "");
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant();
    }

    public static string NormalizeNewlines(string content)
    {
        if (string.IsNullOrEmpty(content)) return "";
        // CRLF must be replaced before a lone CR; the reverse order would turn "\r\n" into "\n\n".
        // For example, "a\r\nb\rc" becomes "a\nb\nc".
        return content.Replace("\r\n", "\n").Replace("\r", "\n");
    }

    public static KnowledgeItem ReadKnowledgeItem(SqliteDataReader reader)
    {
        // Columns are read by ordinal in projection order. Title, type, created_at and updated_at
        // are read without NULL checks, and the two dates must parse. An unknown type falls back
        // to Note, and an unparsable accessed_at becomes null.
        var item = new KnowledgeItem
        {
            Id = reader.GetInt64(0),
            ScopeId = reader.IsDBNull(1) ? 0 : reader.GetInt64(1),
            Title = reader.GetString(2),
            Type = Enum.TryParse<KnowledgeType>(reader.GetString(3), true, out var t) ? t : KnowledgeType.Note,
            Content = reader.IsDBNull(4) ? "" : reader.GetString(4),
            Summary = reader.IsDBNull(5) ? "" : reader.GetString(5),
            Authors = reader.IsDBNull(6) ? "" : reader.GetString(6),
            Source = reader.IsDBNull(7) ? "" : reader.GetString(7),
            Year = reader.IsDBNull(8) ? "" : reader.GetString(8),
            Tags = reader.IsDBNull(9) ? "[]" : reader.GetString(9),
            IsAnchored = !reader.IsDBNull(10) && reader.GetInt32(10) == 1,
            CategoryPath = reader.IsDBNull(11) ? "" : reader.GetString(11),
            FilePath = reader.IsDBNull(12) ? "" : reader.GetString(12),
            Doi = reader.IsDBNull(13) ? "" : reader.GetString(13),
            Journal = reader.IsDBNull(14) ? "" : reader.GetString(14),
            VolumePages = reader.IsDBNull(15) ? "" : reader.GetString(15),
            ArxivId = reader.IsDBNull(16) ? "" : reader.GetString(16),
            Embedding = SafeReadBlob(reader, 17),
            ContentHash = reader.IsDBNull(18) ? "" : reader.GetString(18),
            CreatedAt = DateTime.Parse(reader.GetString(19)),
            UpdatedAt = DateTime.Parse(reader.GetString(20)),
            SummaryStatus = reader.IsDBNull(21) ? "" : reader.GetString(21),
            QualityStatus = reader.IsDBNull(22) ? "" : reader.GetString(22),
            QualityReason = reader.IsDBNull(23) ? "" : reader.GetString(23),
            ItemKind = KnowledgeItemKindExtensions.Parse(reader.IsDBNull(24) ? "" : reader.GetString(24)),
            ReadingStatus = reader.IsDBNull(25) ? "unread" : reader.GetString(25),
            Rating = reader.IsDBNull(26) ? 0 : reader.GetInt32(26),
            CitationKey = reader.IsDBNull(27) ? "" : reader.GetString(27),
            AbstractText = reader.IsDBNull(28) ? "" : reader.GetString(28),
            Url = reader.IsDBNull(29) ? "" : reader.GetString(29),
            AccessedAt = !reader.IsDBNull(30) && DateTime.TryParse(reader.GetString(30), out var accessDt) ? accessDt : null,
            LiteratureMetaJson = reader.IsDBNull(31) ? "" : reader.GetString(31),
            PrimarySourceId = reader.IsDBNull(32) ? 0 : reader.GetInt64(32),
        };
        return item;
    }

    /// <summary>
    /// 给投影串里的每个裸列名补上表前缀，避免联表时列名撞车。
    /// 已经带点或是表达式的片段原样保留，所以这是幂等的。
    /// </summary>
    public static string Qualify(string projection, string alias) =>
        string.Join(", ",
            from p in projection.Split(',').Select(s => s.Trim())
            select IsBareColumn(p) ? $"{alias}.{p}" : p);

    /// <summary>
    /// Only identifier-only fragments other than NULL get the alias. Fragments containing a dot, parenthesis, quote
    /// or space stay as they are. Splitting on commas breaks "substr(content,1,300)" into pieces
    /// that all fail this test, and they are rejoined unchanged apart from spacing.
    /// </summary>
    static bool IsBareColumn(string fragment) =>
        fragment.Length > 0
        && (char.IsLetter(fragment[0]) || fragment[0] == '_')
        && fragment.All(c => char.IsLetterOrDigit(c) || c == '_')
        && !fragment.Equals("NULL", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 追加 scopeId 条件（参数化，防 SQL 注入）。scopeId 为空时返回 null，不加参数；
    /// 否则把参数加到 <paramref name="cmd"/> 上并返回条件串。
    /// </summary>
    public static string AddScopeCondition(SqliteCommand cmd, long? scopeId, string columnPrefix = "")
    {
        // A null scope adds neither a parameter nor a condition, so callers must check for null
        // before adding the result to their conditions.
        if (!scopeId.HasValue) return null;
        cmd.Parameters.AddWithValue(ScopeParamName, scopeId.Value);
        // columnPrefix is pasted as is, dot included; for example, "k." gives "k.scope_id =
        // @scopeFilter".
        return columnPrefix + "scope_id = " + ScopeParamName;
    }

    public static string GenerateSummary(string content)
    {
        if (string.IsNullOrWhiteSpace(content)) return "";
        // Markdown marks (#, *, backticks, >, brackets, parentheses and pipes) become spaces
        // before whitespace is collapsed.
        var clean = System.Text.RegularExpressions.Regex.Replace(content.Trim(), @"[#*`>\[\]\(\)\|]", " ");
        clean = clean.Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        // Runs of whitespace, including those left by the removed marks and newlines, shrink to a
        // single space.
        clean = System.Text.RegularExpressions.Regex.Replace(clean, @"\s+", " ").Trim();
        // 优先在第 50 字之后的句末标点处截断；搜不到就按「前 200 字」硬截。
        const string terms = ".!?。！？\n";
        const int maxLen = 200;
        const int minTerm = 50;
        int end = -1;
        int searchLimit = System.Math.Min(maxLen, clean.Length);  // 句末 char 必须落在 maxLen 之内
        // The scan starts at index 50, so sentence ends in the first 50 characters are ignored.
        // For example, a 300-character text whose first period after that is at index 80 yields
        // its first 81 characters, and one with no end mark in 50..199 yields 200.
        for (int i = minTerm; i < searchLimit; i++)
        {
            if (terms.IndexOf(clean[i]) >= 0)
            {
                end = i + 1;
                break;
            }
        }
        if (end < 0) end = searchLimit;  // 没有句末标点：按 min(maxLen, clean.Length) 返回
        // Text shorter than 50 characters skips the loop and comes back whole; for example, a
        // 30-character note is its own summary.
        return clean.Substring(0, System.Math.Min(end, clean.Length));
    }
}
