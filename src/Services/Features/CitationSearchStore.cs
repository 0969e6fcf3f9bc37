/*
 * Stores citation search results in a local SQLite database and reads them back for deduplication
 * and browsing. SaveWithStats gives each result a key (DOI, or else normalized title plus year)
 * and upserts the whole batch in one transaction, so a repeat hit raises times_seen and fills in
 * blank fields. FindBest looks up one record by DOI, then by exact normalized title, then by a
 * scored title-prefix match. Search runs an AND query over keywords from ExtractTerms and falls
 * back to matching the whole string. Each public method that touches the database calls
 * EnsureSchema first and opens its own connection, and failures come back as zero, null or empty
 * results.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Microsoft.Data.Sqlite;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>一条已落库的条目</summary>
    public sealed class StoredCitation
    {
        public long Id { get; set; }
        public string RecordKey { get; set; } = "";
        public CitationResult Record { get; set; } = new();
        public string Query { get; set; } = "";
        /// <summary>
        /// FirstSeen and LastSeen are parsed from the stored round-trip text by ParseTime and
        /// become DateTime.MinValue if that text cannot be parsed.
        /// </summary>
        public DateTime FirstSeen { get; set; }
        public DateTime LastSeen { get; set; }
        /// <summary>
        /// Starts at 1 on insert and goes up by one each time SaveWithStats meets the same
        /// record_key again.
        /// </summary>
        public int TimesSeen { get; set; }
        /// <summary>
        /// Stays empty until MarkVerified writes the status of the last verification to this row.
        /// </summary>
        public string LastVerifiedStatus { get; set; } = "";
    }

    /// <summary>
    /// 文献检索结果本地库
    ///
    /// 落库策略：
    ///   * 以 (doi) 或 (normalized_title + year) 作为键去重
    ///   * 同一文献多次命中会增加 times_seen 和 last_seen
    ///   * 表本身就是“云端检索记忆”，下次同样的查询可以先命中本地 → 直接展示
    /// 本类提供写入、查找和本地搜索接口，调用方可以自己决定何时先读库、再回退网络。
    /// </summary>
    public static class CitationSearchStore
    {
        /// <summary>
        /// Guards the double-checked initialization in EnsureSchema together with _initialized.
        /// </summary>
        private static readonly object _initLock = new();
        private static bool _initialized;

        /// <summary>
        /// Recomputed on every access, so EnsureSchema's file-existence check and Open always use
        /// the current data directory.
        /// </summary>
        static string DbPath => DataDirConfig.GetPath("citation_store.db");

        /// <summary>
        /// record_key UNIQUE is the conflict target of the upsert in SaveWithStats. authors holds a
        /// JSON array of strings with '[]' as its empty value, and first_seen and last_seen hold
        /// round-trip ("o") timestamp text.
        /// </summary>
        private const string Ddl = @"
CREATE TABLE IF NOT EXISTS search_results (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    record_key TEXT NOT NULL UNIQUE,
    title TEXT NOT NULL DEFAULT '',
    title_norm TEXT NOT NULL DEFAULT '',
    authors TEXT NOT NULL DEFAULT '[]',
    year TEXT NOT NULL DEFAULT '',
    journal TEXT NOT NULL DEFAULT '',
    doi TEXT NOT NULL DEFAULT '',
    volume_pages TEXT NOT NULL DEFAULT '',
    url TEXT NOT NULL DEFAULT '',
    abstract TEXT NOT NULL DEFAULT '',
    source TEXT NOT NULL DEFAULT '',
    cited_by INTEGER NOT NULL DEFAULT 0,
    query TEXT NOT NULL DEFAULT '',
    first_seen TEXT NOT NULL,
    last_seen TEXT NOT NULL,
    times_seen INTEGER NOT NULL DEFAULT 1,
    last_verified_status TEXT NOT NULL DEFAULT ''
);
CREATE INDEX IF NOT EXISTS ix_search_results_title_norm ON search_results(title_norm);
CREATE INDEX IF NOT EXISTS ix_search_results_doi ON search_results(doi);
CREATE INDEX IF NOT EXISTS ix_search_results_seen ON search_results(last_seen);";

        /// <summary>
        /// Compact JSON used both to write the authors column and to read it back in QueryMany.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = false };

        // ============================================================
        //  构造 record_key：DOI 优先，否则用归一化标题+年份
        // ============================================================
        public static string BuildKey(CitationResult r)
        {
            // A DOI always wins over the title, e.g. " 10.1000/ABC " becomes "doi:10.1000/abc". A
            // record saved once without a DOI and once with one therefore produces two rows with
            // different keys.
            if (!string.IsNullOrWhiteSpace(r.Doi)) return "doi:" + r.Doi.Trim().ToLowerInvariant();
            // Example: Title "Deep Learning: A Review" with Year "2020 " gives
            // "title:deeplearningareview|2020". A null year leaves a trailing "|".
            return "title:" + NormalizeTitle(r.Title) + "|" + (r.Year ?? "").Trim();
        }

        public static string NormalizeTitle(string? s)
        {
            // Lowercases and keeps only char.IsLetterOrDigit characters, so CJK ideographs survive
            // while spaces and punctuation go, e.g. "Graph-Neural Nets!" becomes
            // "graphneuralnets". QueryExpansionService uses the same function for its duplicate
            // check.
            return new string((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        // ============================================================
        //  写入
        // ============================================================
        /// <summary>把检索结果去重写入本地库。返回新增条数。</summary>
        public static int Save(IEnumerable<CitationResult> items, string? query = "")
            => SaveWithStats(items, query).saved;

        /// <summary>
        /// 保存并返回 (新增条数, 去重命中条数)。
        /// </summary>
        public static (int saved, int hits) SaveWithStats(IEnumerable<CitationResult> items, string? query = "")
        {
            // Drops null items and items with neither a title nor a DOI. A null sequence makes
            // list null, which returns (0, 0) like an empty one.
            var list = items?.Where(r => r != null && (!string.IsNullOrWhiteSpace(r.Title) || !string.IsNullOrWhiteSpace(r.Doi)))
                              .ToList();
            if (list == null || list.Count == 0) return (0, 0);

            try
            {
                EnsureSchema();
                // One local-time stamp is shared by every row in the batch. It fills both
                // first_seen and last_seen on insert.
                var nowStr = DateTime.Now.ToString("o", CultureInfo.InvariantCulture);
                int saved = 0, hits = 0;
                using var conn = Open();
                // The batch commits as a whole. An exception before Commit leaves the transaction
                // disposed uncommitted, which rolls back every row of this call.
                using var tx = conn.BeginTransaction();

                foreach (var r in list)
                {
                    var key = BuildKey(r);
                    // Checked inside the same transaction, before the upsert, so the counts can
                    // tell new rows from repeats. A key that appears twice in one batch counts
                    // once as saved and then as a hit, because the first insert is already
                    // visible.
                    var existed = Exists(conn, tx, key);
                    using var cmd = conn.CreateCommand();
                    cmd.Transaction = tx;
                    // On conflict, each non-empty incoming value replaces the stored one and an
                    // empty one keeps it ('[]' counts as empty for authors). cited_by keeps the
                    // larger value, query and last_seen always take the new values, and first_seen
                    // is never touched.
                    cmd.CommandText = @"
INSERT INTO search_results
    (record_key, title, title_norm, authors, year, journal, doi, volume_pages,
     url, abstract, source, cited_by, query, first_seen, last_seen, times_seen)
VALUES (@key, @title, @norm, @authors, @year, @journal, @doi, @vp,
        @url, @abs, @source, @cited, @query, @now, @now, 1)
ON CONFLICT(record_key) DO UPDATE SET
    title = CASE WHEN excluded.title <> '' THEN excluded.title ELSE title END,
    title_norm = CASE WHEN excluded.title_norm <> '' THEN excluded.title_norm ELSE title_norm END,
    authors = CASE WHEN excluded.authors <> '[]' THEN excluded.authors ELSE authors END,
    year = CASE WHEN excluded.year <> '' THEN excluded.year ELSE year END,
    journal = CASE WHEN excluded.journal <> '' THEN excluded.journal ELSE journal END,
    doi = CASE WHEN excluded.doi <> '' THEN excluded.doi ELSE doi END,
    volume_pages = CASE WHEN excluded.volume_pages <> '' THEN excluded.volume_pages ELSE volume_pages END,
    url = CASE WHEN excluded.url <> '' THEN excluded.url ELSE url END,
    abstract = CASE WHEN excluded.abstract <> '' THEN excluded.abstract ELSE abstract END,
    source = CASE WHEN excluded.source <> '' THEN excluded.source ELSE source END,
    cited_by = MAX(excluded.cited_by, cited_by),
    query = excluded.query,
    last_seen = excluded.last_seen,
    times_seen = times_seen + 1";
                    cmd.Parameters.AddWithValue("@key", key);
                    cmd.Parameters.AddWithValue("@title", r.Title ?? "");
                    cmd.Parameters.AddWithValue("@norm", NormalizeTitle(r.Title));
                    // A null author list is serialized as "[]", which matches the empty sentinel
                    // the upsert checks for, so it never wipes stored authors.
                    cmd.Parameters.AddWithValue("@authors",
                        JsonSerializer.Serialize(r.Authors ?? new List<string>(), JsonOpts));
                    cmd.Parameters.AddWithValue("@year", r.Year ?? "");
                    cmd.Parameters.AddWithValue("@journal", r.Journal ?? "");
                    cmd.Parameters.AddWithValue("@doi", r.Doi ?? "");
                    cmd.Parameters.AddWithValue("@vp", r.VolumePages ?? "");
                    cmd.Parameters.AddWithValue("@url", r.Url ?? "");
                    cmd.Parameters.AddWithValue("@abs", r.Abstract ?? "");
                    cmd.Parameters.AddWithValue("@source", r.Source ?? "");
                    cmd.Parameters.AddWithValue("@cited", r.CitedByCount);
                    cmd.Parameters.AddWithValue("@query", query ?? "");
                    cmd.Parameters.AddWithValue("@now", nowStr);
                    cmd.ExecuteNonQuery();

                    // existed was read before this row's upsert, so a hit means the key was
                    // already stored.
                    if (existed) hits++;
                    else saved++;
                }

                tx.Commit();
                return (saved, hits);
            }
            catch (Exception)
            {
                // Any failure, whether in the schema, the connection or a row, reports (0, 0) even
                // if earlier rows were processed, because nothing was committed.
                return (0, 0);
            }
        }

        // ============================================================
        //  去重查找：DOI / 标题模糊匹配
        // ============================================================
        /// <summary>按 DOI（最精确）或归一化标题前缀（模糊）查找本地库。</summary>
        public static StoredCitation? FindBest(string? doi, string? title, string? year = null)
        {
            try
            {
                EnsureSchema();
                // The DOI is tried first and compared case-insensitively with lower() on both
                // sides. A miss falls through to the title steps.
                if (!string.IsNullOrWhiteSpace(doi))
                {
                    var hit = QueryOne("SELECT * FROM search_results WHERE lower(doi)=lower(@v) LIMIT 1",
                                       ("@v", doi.Trim()));
                    if (hit != null) return hit;
                }
                var norm = NormalizeTitle(title);
                // Titles that normalize to fewer than 6 letters or digits stop here, e.g. "AI"
                // gives null when no DOI matched.
                if (norm.Length < 6) return null;
                // Exact equality on the indexed title_norm column, which SaveWithStats fills with
                // the same NormalizeTitle output.
                var exact = QueryOne("SELECT * FROM search_results WHERE title_norm=@v LIMIT 1",
                                     ("@v", norm));
                if (exact != null) return exact;

                // 标题前缀匹配（最多取 20 条候选，再用 TitleSimilarity 评分挑最高分）
                var pivot = norm.Length > 24 ? norm.Substring(0, 24) : norm;
                // Takes at most 20 candidates, the most frequently seen first, for the similarity
                // scoring below.
                var candidates = QueryMany("SELECT * FROM search_results WHERE title_norm LIKE @v ORDER BY times_seen DESC LIMIT 20",
                                           ("@v", pivot + "%"));
                // Candidates scoring below 0.82 against the raw title are dropped, and the highest
                // score wins. OrderByDescending is stable, so on a tie the row with the larger
                // times_seen from the SQL order wins.
                return candidates
                    .Select(r => (row: r, score: CitationVerifyService.TitleSimilarity(title ?? "", r.Record.Title)))
                    .Where(x => x.score >= 0.82)
                    .OrderByDescending(x => x.score)
                    .Select(x => x.row)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                // Errors return null, the same as no match.
                return null;
            }
        }

        // ============================================================
        //  本地搜索接口（让 UI 面板可以直接浏览已积累的文献）
        // ============================================================
        public static List<StoredCitation> Search(string query, int limit = 20)
        {
            var q = (query ?? "").Trim();
            // A blank query returns an empty list without opening the database.
            if (q.Length == 0) return new List<StoredCitation>();
            try
            {
                EnsureSchema();
                // AND-with-fallback：拆多语言多词，先试 AND，0 命中再退回整串
                var terms = ExtractTerms(q, 6);
                if (terms.Count > 0)
                {
                    var clauses = new List<string>();
                    var args = new List<(string, object)>();
                    for (int i = 0; i < terms.Count; i++)
                    {
                        // Each term gets its own parameter, @w0 to @w5. The clauses are joined
                        // with AND, so every term must appear in at least one of the five columns.
                        // For example, "graph neural network" needs all three words somewhere in
                        // each row.
                        var key = "@w" + i;
                        // 全局搜完整标题 / 摘要 / 作者 / 期刊 / DOI，而不仅是 title_norm
                        clauses.Add($"(title LIKE {key} OR abstract LIKE {key} OR authors LIKE {key} OR journal LIKE {key} OR doi LIKE {key})");
                        // The term is wrapped in % for a substring match. A % or _ inside a term
                        // acts as a LIKE wildcard, and SQLite LIKE ignores case only for ASCII
                        // letters.
                        args.Add((key, "%" + terms[i] + "%"));
                    }
                    // Example: limit 0 becomes 1 and limit 500 becomes 100.
                    args.Add(("@n", Math.Clamp(limit, 1, 100)));
                    var andHits = QueryMany(
                        "SELECT * FROM search_results WHERE " + string.Join(" AND ", clauses) + @"
                           ORDER BY times_seen DESC, last_seen DESC LIMIT @n",
                        args.ToArray());
                    // The AND result is returned only when it is non-empty. Otherwise the
                    // whole-string fallback below runs.
                    if (andHits.Count > 0) return andHits;
                }
                // 整串 LIKE：拆不出关键词或 AND 无命中时的 fallback
                return QueryMany(@"SELECT * FROM search_results
                      WHERE title LIKE @v OR abstract LIKE @v OR authors LIKE @v OR journal LIKE @v
                      ORDER BY times_seen DESC, last_seen DESC LIMIT @n",
                                 ("@v", "%" + q + "%"), ("@n", Math.Clamp(limit, 1, 100)));
            }
            catch (Exception)
            {
                // Errors return an empty list, the same as no hits.
                return new List<StoredCitation>();
            }
        }

        // ============================================================
        //  查询抽词：把用户的检索句（含多语）拆成简洁关键词
        // ------------------------------------------------------------
        //  规则：
        //   * 按空白 / 逗号 / 分号 / 顿号 / 斜杠 / 竖线 / 括号切分
        //   * 非中日韩 token 保留长度 ≥ 3 的；中日韩 token 保留长度 ≥ 2 的
        //   * 中日韩长度 > 4 的连续段改为生成 2-gram，覆盖“智慧化检索”
        //     这种无空格的整句：能切出“智慧”“化检”“检索”等多个 token
        //   * 去重 + 总数上限，避免 SQL 子句过长
        // ============================================================
        private static List<string> ExtractTerms(string query, int max)
        {
            // Used as an ordered set: Contains checks keep terms unique while preserving the order
            // they were found in.
            var set = new List<string>();
            // 1. 按显式分隔符切（空格 / 逗号 / 全角逗号 / 分号 / 顿号 / 斜杠 / 反斜杠 / 竖线 / 括号）
            var rawParts = query.Split(new[] { ' ', '\t', '\r', '\n', ',', '，', ';', '；', '、', '|', '/', '\\', '(', ')', '[', ']', '（', '）' },
                                       StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in rawParts)
            {
                var t = p.Trim();
                // Single-character parts are dropped whatever their script.
                if (t.Length < 2) continue;

                // 2. CJK 2-gram 切割：解决“全无空格长句”场景
                if (t.Any(c => c >= 0x4E00 && c <= 0x9FFF))
                {
                    // 长度 ≤ 4 的段整段作为一个 token 保留；更长的段只用下面的 2-gram
                    if (t.Length <= 4 && !set.Contains(t)) set.Add(t);

                    // 再切 2-gram，直到达到总数上限
                    if (t.Length > 4)
                    {
                        // "智慧化检索" (5 characters) yields 智慧, 慧化, 化检 and 检索, without the whole token.
                        // Tokens of 2–4 characters are kept whole with no 2-grams.
                        for (int i = 0; i + 2 <= t.Length && set.Count < max; i++)
                        {
                            // For a mixed part longer than 4, pieces can include Latin characters,
                            // e.g. "AI治理研究" yields "AI", "I治", "治理" and so on.
                            var piece = t.Substring(i, 2);
                            if (!set.Contains(piece)) set.Add(piece);
                            if (set.Count >= max) break;
                        }
                    }
                    // Stops reading further parts once the cap is reached. The early breaks mean
                    // the list never grows past max.
                    if (set.Count >= max) break;
                }
                else
                {
                    // Non-CJK parts need at least 3 characters and are deduplicated ignoring case.
                    // For example, "of" is dropped, and "gnn" after "GNN" is skipped.
                    if (t.Length >= 3 && !set.Contains(t, StringComparer.OrdinalIgnoreCase))
                        set.Add(t);
                    if (set.Count >= max) break;
                }
            }
            return set.Take(max).ToList();
        }

        /// <summary>
        /// 校验后回写：把最近一次校验的状态写到本地条目，便于下次跳过。
        /// </summary>
        public static void MarkVerified(CitationResult record, string? status)
        {
            // The row is found by BuildKey, so record must carry the same DOI, or the same
            // normalized title and year, as when it was saved. No matching row means nothing
            // changes; no row is inserted. last_seen is refreshed but times_seen is not, and
            // errors are ignored.
            try
            {
                EnsureSchema();
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE search_results SET last_verified_status=@s, last_seen=@now WHERE record_key=@k";
                cmd.Parameters.AddWithValue("@s", status ?? "");
                cmd.Parameters.AddWithValue("@now", DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                cmd.Parameters.AddWithValue("@k", BuildKey(record));
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>首页统计用：当前本地文献数量</summary>
        public static int Count()
        {
            try
            {
                EnsureSchema();
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM search_results";
                // COUNT(*) comes back as a 64-bit integer and is converted to int. Any failure
                // reports 0.
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }

        private static void EnsureSchema()
        {
            // Fast path without the lock. The file check means that if the database file has been
            // deleted, the next call runs the DDL again.
            if (_initialized && File.Exists(DbPath)) return;
            lock (_initLock)
            {
                // Re-checked under the lock so only one thread runs the DDL when several arrive at
                // once.
                if (_initialized && File.Exists(DbPath)) return;
                try
                {
                    // Directory creation errors are ignored here. If the directory is still
                    // missing, Open throws, and the caller's catch turns that into its empty
                    // result.
                    var dir = Path.GetDirectoryName(DbPath);
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                }
                catch { /* ignore */ }
                using var conn = Open();
                using var cmd = conn.CreateCommand();
                // Every statement uses IF NOT EXISTS, so running the DDL again on an existing
                // database changes nothing.
                cmd.CommandText = Ddl;
                cmd.ExecuteNonQuery();
                // Set only after the DDL succeeded. An exception leaves it false so the next call
                // tries again.
                _initialized = true;
            }
        }

        private static SqliteConnection Open()
        {
            // Every call builds a new connection that the caller must dispose. Pooling=True lets
            // repeated opens reuse the underlying handle, and Default Timeout=5 sets the command
            // timeout in seconds.
            var conn = new SqliteConnection($"Data Source={DbPath};Pooling=True;Default Timeout=5;");
            conn.Open();
            return conn;
        }

        private static bool Exists(SqliteConnection conn, SqliteTransaction tx, string key)
        {
            using var cmd = conn.CreateCommand();
            // The command must be enlisted in the open transaction; Microsoft.Data.Sqlite rejects
            // commands on a connection with an active transaction otherwise.
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT 1 FROM search_results WHERE record_key=@k LIMIT 1";
            cmd.Parameters.AddWithValue("@k", key);
            return cmd.ExecuteScalar() != null;
        }

        /// <summary>
        /// Reads every row QueryMany returns before taking the first, so callers put LIMIT 1 in the
        /// SQL.
        /// </summary>
        private static StoredCitation? QueryOne(string sql, params (string, object)[] args)
            => QueryMany(sql, args).FirstOrDefault();

        /// <summary>
        /// Opens its own connection and lets exceptions propagate; each public caller catches them.
        /// Every SELECT passed in must return all search_results columns, because the mapping reads
        /// them by name.
        /// </summary>
        private static List<StoredCitation> QueryMany(string sql, params (string, object)[] args)
        {
            var list = new List<StoredCitation>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (k, v) in args) cmd.Parameters.AddWithValue(k, v);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                // An unreadable authors value becomes an empty list, and the row is still
                // returned.
                List<string> authors;
                try
                {
                    var raw = rdr["authors"] as string ?? "[]";
                    authors = string.IsNullOrWhiteSpace(raw) ? new List<string>()
                              : JsonSerializer.Deserialize<List<string>>(raw, JsonOpts) ?? new List<string>();
                }
                catch { authors = new List<string>(); }

                // Null text columns map to "", and null counts map to 0.
                list.Add(new StoredCitation
                {
                    Id = Convert.ToInt64(rdr["id"], CultureInfo.InvariantCulture),
                    RecordKey = Convert.ToString(rdr["record_key"], CultureInfo.InvariantCulture) ?? "",
                    Record = new CitationResult
                    {
                        Title = Convert.ToString(rdr["title"], CultureInfo.InvariantCulture) ?? "",
                        Authors = authors,
                        Year = Convert.ToString(rdr["year"], CultureInfo.InvariantCulture) ?? "",
                        Journal = Convert.ToString(rdr["journal"], CultureInfo.InvariantCulture) ?? "",
                        Doi = Convert.ToString(rdr["doi"], CultureInfo.InvariantCulture) ?? "",
                        VolumePages = Convert.ToString(rdr["volume_pages"], CultureInfo.InvariantCulture) ?? "",
                        Url = Convert.ToString(rdr["url"], CultureInfo.InvariantCulture) ?? "",
                        Abstract = Convert.ToString(rdr["abstract"], CultureInfo.InvariantCulture) ?? "",
                        Source = Convert.ToString(rdr["source"], CultureInfo.InvariantCulture) ?? "",
                        CitedByCount = rdr["cited_by"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["cited_by"], CultureInfo.InvariantCulture)
                    },
                    Query = Convert.ToString(rdr["query"], CultureInfo.InvariantCulture) ?? "",
                    FirstSeen = ParseTime(rdr["first_seen"]),
                    LastSeen = ParseTime(rdr["last_seen"]),
                    TimesSeen = rdr["times_seen"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["times_seen"], CultureInfo.InvariantCulture),
                    LastVerifiedStatus = Convert.ToString(rdr["last_verified_status"], CultureInfo.InvariantCulture) ?? ""
                });
            }
            return list;
        }

        /// <summary>
        /// Parses with DateTime.TryParse. The round-trip strings written by SaveWithStats and
        /// MarkVerified parse, and anything else yields DateTime.MinValue.
        /// </summary>
        private static DateTime ParseTime(object value)
        {
            var s = Convert.ToString(value, CultureInfo.InvariantCulture);
            return DateTime.TryParse(s, out var dt) ? dt : DateTime.MinValue;
        }
    }
}
