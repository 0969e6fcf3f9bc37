/*
 * Provides one facade over a SQLite-backed long-term memory, with four layers: semantic, episodic,
 * procedural and user profile. Writes are routed to the layer stores, while listing, statistics,
 * privacy export and purge, archiving, promotion and merging run SQL directly against the shared
 * `memories` table, and most changes append a MemoryLedger event. Recall runs RecallAll or
 * RecallTraced, then RecallAllInternal, then RecallAllCore, which joins semantic recall with two
 * procedural legs; an optional second tag-expanded pass is fused by key, then ApplyRerank trims to
 * the limit. BuildInjection collects soul, profile, timeline and recalled segments, and
 * PackSegments fits them under a character cap and records telemetry. Each method opens its own
 * connection through MemoryDb.Open.
 */
using System.Text;
using AcademicPaperAssistant.Services.AI;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 长期记忆服务门面。
/// 语义记忆 + 情景记忆(事件快照) + 程序性记忆(经验/规则) + 用户画像的统一包装。
/// </summary>
public class MemoryService
{
    /// <summary>
    /// Hard cap for the injected block on an ordinary turn; PackSegments first subtracts
    /// OverflowHintReserve, so headings and lines share 2200 - 48 = 2152 characters.
    /// </summary>
    private const int MemoryBlockLimit = 2200;
    /// <summary>
    /// Cap for short "continue" turns, whose block holds only soul and profile segments: 900 - 48 =
    /// 852 usable characters.
    /// </summary>
    private const int GenericTurnBlockLimit = 900;
    /// <summary>
    /// The three budgets below become MemorySegment.Budget and limit one segment, counting each
    /// line as its length plus one newline.
    /// </summary>
    private const int TimelineBudget = 550;
    private const int SoulBudget = 600;
    private const int ProfileBudget = 400;
    /// <summary>
    /// Number of trailing characters a timeline entry keeps after being flattened to one line by
    /// TimelineSnippet.
    /// </summary>
    private const int TimelineSnippetChars = 160;
    /// <summary>
    /// Room held back at the end of the block for the overflow hint. FormatInjectionLine also uses
    /// it as the maximum key length.
    /// </summary>
    private const int OverflowHintReserve = 48;
    /// <summary>
    /// Content length beyond which an injected line is cut and given TruncationMark; InjectionStats
    /// counts such entries as truncated.
    /// </summary>
    public const int InjectionContentLimit = 300;
    /// <summary>
    /// Age in days at which IsStale flags fact and preference entries; they keep being injected,
    /// with a ⏳ prefix.
    /// </summary>
    public const int StaleDays = 180;
    public const string TruncationMark = "…（已截断，recall_memory 取全文）";

    /// <summary>
    /// Lazy&lt;T&gt; with default settings builds the instance once, even under concurrent first
    /// access. The instance uses the default database path.
    /// </summary>
    private static readonly Lazy<MemoryService> _instance = new(() => new MemoryService());
    public static MemoryService Instance => _instance.Value;

    /// <summary>
    /// StringBuilder.AppendLine writes Environment.NewLine, so each line's cost in PackSegments
    /// counts one or two extra characters depending on the platform.
    /// </summary>
    private static readonly int NewLineLength = Environment.NewLine.Length;

    private readonly string _dbPath;

    public SemanticMemoryStore Semantic { get; }
    public EpisodicMemoryStore Episodic { get; }
    public ProceduralMemoryStore Procedural { get; }
    public UserModel UserProfile { get; }
    public MemoryConsolidator Consolidator { get; }
    public MemoryWriter Writer { get; }

    public MemoryService(string? dbPath = null)
    {
        // With no path given, MemoryDb's current path is used. An explicit path is also passed to
        // MemoryDb.OverridePath, and every later MemoryDb.Open call goes through MemoryDb.
        _dbPath = dbPath ?? MemoryDb.Path;
        if (dbPath != null) MemoryDb.OverridePath(dbPath);

        Semantic = new SemanticMemoryStore();
        Episodic = new EpisodicMemoryStore();
        Procedural = new ProceduralMemoryStore();
        UserProfile = new UserModel();
        // The consolidator works over the semantic store and the profile, so both must already
        // exist when it is built.
        Consolidator = new MemoryConsolidator(Semantic, UserProfile);
        // Writer receives this facade, so it is created last, after every store property is
        // assigned.
        Writer = new MemoryWriter(this);
    }

    // ==================== 统一保存 ====================

    /// <summary>按类型路由到对应存储。</summary>
    public bool Save(MemoryWriteRequest req)
    {
        // Only the default branch reports a store result. The episodic, procedural and profile
        // branches return true once the store call returns.
        switch (req.Kind)
        {
            case MemoryKind.Episodic:
                // For entries typed "episode" the title is replaced by an empty string; an empty
                // project becomes null so the row is not tied to a project.
                Episodic.Append(req.Key,
                    req.Type == "episode" ? "" : req.Title, req.Content,
                    string.IsNullOrEmpty(req.Project) ? null : req.Project,
                    req.SessionId, req.Type, req.Importance, req.Source);
                return true;

            // Procedural saves drop Title and SessionId and keep key, content, type, project,
            // importance and tags.
            case MemoryKind.Procedural:
                Procedural.Save(req.Key, req.Content, req.Type,
                    string.IsNullOrEmpty(req.Project) ? null : req.Project,
                    req.Importance, req.Tags);
                return true;

            case MemoryKind.UserModel:
                // 画像键:优先标题,其次 key,最后类型
                string profileKey = req.Title.Length > 0 ? req.Title : (!string.IsNullOrEmpty(req.Key) ? req.Key : req.Type);
                // Example: with an empty Title and Key and Type "preference", the profile key
                // becomes "preference".
                UserProfile.Update(profileKey, req.Content, req.Importance);
                return true;

            // Every other kind, including semantic, goes through Semantic.Save, and its bool
            // result is returned unchanged.
            default:
                return Semantic.Save(req);
        }
    }

    // ==================== 列表 / 搜索 / 详情 ====================

    /// <summary>某会话下指定类型的条目 (Roadmap 面板用)。</summary>
    public List<MemoryEntry> ListByType(string sessionId, string? type = null, int limit = 30,
        string? project = null) => Semantic.List(sessionId ?? "", type, limit, project);

    /// <summary>按标签查询(任一标签命中即可)。</summary>
    public List<MemoryEntry> ListByTags(IReadOnlyCollection<string> tags, string sessionId,
        string? project = null, int limit = 30, string? type = null)
    {
        // Null or empty tag sets return an empty list without opening a connection.
        if (tags == null || tags.Count == 0) return new List<MemoryEntry>();
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // AND binds tighter than OR, so the visibility clause means: session rows of this session,
        // project rows of this project, or any global row. Archived rows are always excluded.
        var where = new List<string> { "is_archived=0",
            "(scope='session' AND session_id=@sid OR scope='project' AND project=@proj OR scope='global')" };
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        cmd.Parameters.AddWithValue("@proj", project ?? "");

        var tagParts = new List<string>();
        int i = 0;
        foreach (var t in tags)
        {
            // The comma-separated tags column has its spaces removed and is wrapped in commas, so
            // only whole tags match. Example: "a, thesis,b" becomes ",a,thesis,b,", which matches
            // "%,thesis,%" but not "%,the,%". The per-tag tests are joined with OR.
            tagParts.Add($"(',' || REPLACE(tags,' ','') || ',') LIKE @tag{i}");
            cmd.Parameters.AddWithValue($"@tag{i}", "%," + t + ",%");
            i++;
        }
        where.Add("(" + string.Join(" OR ", tagParts) + ")");
        if (!string.IsNullOrEmpty(type))
        {
            where.Add("type=@type");
            cmd.Parameters.AddWithValue("@type", type);
        }
        // Ordering puts pinned rows first, then importance, access count and recency; the optional
        // type filter is ANDed with the rest.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE {string.Join(" AND ", where)}
                ORDER BY is_pinned DESC, importance DESC, access_count DESC, updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@lim", limit);

        var list = new List<MemoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        return list;
    }

    /// <summary>核心设定层(永不淹没,独立注入)。</summary>
    public List<MemoryEntry> GetSoulMemories() => Semantic.GetSoulMemories();

    /// <summary>全部活跃长期记忆,供"记忆使用情况"总览。
    /// 按层 (kind) 分组由页面自己做;这里只管全量查询。</summary>
    public List<MemoryEntry> ListAll(int limit = 500)
    {
        // Ordering by kind first keeps each layer contiguous, so the caller can group rows without
        // sorting again; the limit applies across all layers together.
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE is_archived=0 ORDER BY kind, is_pinned DESC, importance DESC, updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@lim", limit);
        var list = new List<MemoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        return list;
    }

    /// <summary>跨会话搜索长期记忆(按 query 关键词过滤)。</summary>
    public List<MemoryEntry> SearchAll(string query, int limit = 30)
    {
        // The request carries only the query and limit, with no session or project, so semantic
        // recall is not narrowed to a session or project here.
        var results = Semantic.Recall(new MemoryRecallRequest { Query = query, Limit = limit });

        // 补充情景/程序性/画像层(按 key 或正文模糊匹配)
        if (!string.IsNullOrWhiteSpace(query))
        {
            // Kinds 1, 2 and 3 are the non-semantic layers, matched by substring on key or
            // content, newest first.
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                    WHERE is_archived=0 AND kind IN (1,2,3) AND (key LIKE @q OR content LIKE @q)
                    ORDER BY updated_at DESC LIMIT @lim";
            // The query is wrapped in % wildcards for a substring LIKE, so LIKE's own wildcard
            // characters inside the query still act as wildcards.
            cmd.Parameters.AddWithValue("@q", "%" + query + "%");
            cmd.Parameters.AddWithValue("@lim", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var e = MemoryMapper.Read(reader);
                // Rows whose key already appears in the results are skipped, so the list can hold
                // the semantic hits plus up to `limit` more rows.
                if (results.All(r => r.Key != e.Key)) results.Add(e);
            }
        }

        return results;
    }

    /// <summary>总条数 (侧边栏徽章用):仅计活跃条目。</summary>
    public int TotalCount()
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0";
        // COUNT(*) comes back from SQLite as a 64-bit integer and is converted to int here.
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>概览页:活跃总数、本周新增/活跃、久未更新数与当前会话条数。</summary>
    public MemoryStats GetStats(string? sessionId = null)
    {
        var s = new MemoryStats();
        var now = DateTime.UtcNow;
        // DayOfWeek has Sunday = 0, so (day + 6) % 7 is the number of days back to Monday: Sunday
        // gives 6 and Wednesday gives 2. `.Date` cuts to midnight UTC.
        var weekStart = now.AddDays(-(((int)now.DayOfWeek + 6) % 7)).Date; // ISO 周:周一起算
        // This 30-day cutoff applies only to the StaleCount statistic and is separate from the
        // 180-day StaleDays used for injection.
        var staleCut = now.AddDays(-30);

        using var conn = MemoryDb.Open();

        // One command is reused for every count. Parameters are cleared after each query that
        // added one, so the next query carries only its own.
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0";
            s.TotalCount = Convert.ToInt32(cmd.ExecuteScalar());

            // Timestamps are compared as ISO-8601 text, so the stored created_at and updated_at
            // must use the same sortable "o" format for these counts to be right.
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND created_at>=@w";
            cmd.Parameters.AddWithValue("@w", weekStart.ToString("o"));
            s.WeekNewCount = Convert.ToInt32(cmd.ExecuteScalar());
            cmd.Parameters.Clear();

            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND updated_at>=@w";
            cmd.Parameters.AddWithValue("@w", weekStart.ToString("o"));
            s.WeekActiveCount = Convert.ToInt32(cmd.ExecuteScalar());
            cmd.Parameters.Clear();

            // Counts entries that were accessed at least once but have not been updated in the
            // last 30 days.
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND access_count>0 AND updated_at<@c";
            cmd.Parameters.AddWithValue("@c", staleCut.ToString("o"));
            s.StaleCount = Convert.ToInt32(cmd.ExecuteScalar());
            cmd.Parameters.Clear();

            // Without a session id, CurrentSessionCount keeps its default value.
            if (!string.IsNullOrEmpty(sessionId))
            {
                cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND session_id=@sid";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                s.CurrentSessionCount = Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        return s;
    }

    /// <summary>
    /// Builds the memory usage dashboard. It runs three groups of queries on one connection
    /// (per-layer totals, per-bucket sizes, and pinned, archived, vector and tag counts), then
    /// attaches the injection telemetry summary.
    /// </summary>
    public MemoryOverview GetOverview()
    {
        // The per-layer character limits are copied from the stores so that the bucket loop below
        // compares against the same values.
        var o = new MemoryOverview
        {
            SemanticCharLimit = Semantic.BucketCharLimit,
            EpisodicCharLimit = Episodic.EpisodeCharLimit,
            ProceduralCharLimit = Procedural.ProceduralCharLimit,
            UserModelCharLimit = UserProfile.CharLimit
        };

        using var conn = MemoryDb.Open();

        // 按层×作域聚合 → 各层的条数与字数
        using (var cmd = conn.CreateCommand())
        {
            // Groups by kind × scope, so each row adds to one layer total and one scope total;
            // COALESCE turns an empty SUM into 0.
            cmd.CommandText = @"SELECT kind, scope, COUNT(*), COALESCE(SUM(LENGTH(content)),0)
                FROM memories WHERE is_archived=0 GROUP BY kind, scope";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                int kind = reader.GetInt32(0);
                // Counts go to a layer by kind and, separately, to a scope by ParseScope, so
                // TotalCount equals both the layer sum and the scope sum.
                var scope = MemoryEnums.ParseScope(reader.GetString(1));
                int cnt = reader.GetInt32(2);
                int chars = reader.GetInt32(3);

                switch ((MemoryKind)kind)
                {
                    case MemoryKind.Semantic:
                        o.SemanticCount += cnt;
                        o.SemanticChars += chars;
                        break;
                    case MemoryKind.Episodic:
                        o.EpisodicCount += cnt;
                        o.EpisodicChars += chars;
                        break;
                    case MemoryKind.Procedural:
                        o.ProceduralCount += cnt;
                        o.ProceduralChars += chars;
                        break;
                    case MemoryKind.UserModel:
                        o.UserModelCount += cnt;
                        o.UserModelChars += chars;
                        break;
                }

                // Any scope other than session or project is counted as global.
                switch (scope)
                {
                    case MemoryScope.Session: o.SessionCount += cnt; break;
                    case MemoryScope.Project: o.ProjectCount += cnt; break;
                    default: o.GlobalCount += cnt; break;
                }
                o.TotalCount += cnt;
            }
        }

        // 超上限桶数:只统计,永远不拦
        using (var cmd = conn.CreateCommand())
        {
            // A bucket is one kind + scope + session + project combination. Only its size is
            // measured: e.g. with a semantic limit of 4000, a 5000-character bucket sets the
            // maximum to 5000 and adds one over-limit bucket.
            cmd.CommandText = @"SELECT kind, scope, session_id, project, COALESCE(SUM(LENGTH(content)),0)
                FROM memories WHERE is_archived=0
                GROUP BY kind, scope, session_id, project";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var kind = (MemoryKind)reader.GetInt32(0);
                int chars = reader.GetInt32(4);
                switch (kind)
                {
                    case MemoryKind.Semantic:
                        o.SemanticBucketMaxChars = Math.Max(o.SemanticBucketMaxChars, chars);
                        if (chars > o.SemanticCharLimit) o.SemanticOverLimitBuckets++;
                        break;
                    case MemoryKind.Episodic:
                        o.EpisodicBucketMaxChars = Math.Max(o.EpisodicBucketMaxChars, chars);
                        if (chars > o.EpisodicCharLimit) o.EpisodicOverLimitBuckets++;
                        break;
                    case MemoryKind.Procedural:
                        o.ProceduralBucketMaxChars = Math.Max(o.ProceduralBucketMaxChars, chars);
                        if (chars > o.ProceduralCharLimit) o.ProceduralOverLimitBuckets++;
                        break;
                    case MemoryKind.UserModel:
                        o.UserModelBucketMaxChars = Math.Max(o.UserModelBucketMaxChars, chars);
                        if (chars > o.UserModelCharLimit) o.UserModelOverLimitBuckets++;
                        break;
                }
            }
        }

        // 钉住数 & 向量层覆盖率
        using (var cmd = conn.CreateCommand())
        {
            // Pinned counts active rows only; the two archived counts cover every layer.
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND is_pinned=1";
            o.PinnedCount = Convert.ToInt32(cmd.ExecuteScalar());

            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=1";
            o.ArchivedCount = Convert.ToInt32(cmd.ExecuteScalar());

            // Superseded rows are the archived ones with a positive superseded_by, i.e. those
            // retired by a merge or a restore.
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=1 AND superseded_by>0";
            o.SupersededCount = Convert.ToInt32(cmd.ExecuteScalar());

            // Vector coverage looks only at active semantic rows (kind 0). Covered rows have an
            // embedding from the current model, stale rows one from a different model, and rows
            // with no embedding make up the rest of the candidate count.
            cmd.CommandText = @"SELECT COUNT(*),
                    COALESCE(SUM(CASE WHEN embedding IS NOT NULL AND embed_model=@model THEN 1 ELSE 0 END),0),
                    COALESCE(SUM(CASE WHEN embedding IS NOT NULL AND embed_model<>@model THEN 1 ELSE 0 END),0)
                FROM memories WHERE kind=0 AND is_archived=0";
            // Coverage is measured against the model name EmbeddingService reports now, so
            // switching models moves earlier embeddings into the stale count.
            cmd.Parameters.AddWithValue("@model", EmbeddingService.GetModelName());
            using (var reader = cmd.ExecuteReader())
            {
                // An aggregate query always returns one row; the check just guards the read.
                if (reader.Read())
                {
                    o.VectorCandidateCount = reader.GetInt32(0);
                    o.VectorCoveredCount = reader.GetInt32(1);
                    o.VectorStaleCount = reader.GetInt32(2);
                }
            }
            cmd.Parameters.Clear();

            // A row counts as tagged when its tags, after trimming, are neither NULL nor empty.
            cmd.CommandText = "SELECT COUNT(*) FROM memories WHERE is_archived=0 AND TRIM(COALESCE(tags,''))<>''";
            o.TaggedCount = Convert.ToInt32(cmd.ExecuteScalar());
        }

        // Telemetry is filled by PackSegments on every injection build, so this summary reflects
        // recent BuildInjection calls.
        o.Injection = MemoryInjectionTelemetry.Summarize();
        return o;
    }

    /// <summary>
    /// Last N days per-layer breakdown for stacked bar chart in stats dashboard.
    /// Fills gaps with zeros so every day has a bar.
    /// </summary>
    public List<DailyLayerBreakdown> GetDailyLayerBreakdown(int daysBack = 30)
    {
        // Dates are UTC calendar days. The range runs from daysBack days ago through today
        // inclusive, so the default 30 gives 31 bars.
        var now = DateTime.UtcNow.Date;
        var start = now.AddDays(-daysBack);
        var rows = new Dictionary<string, DailyLayerBreakdown>();

        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // substr(created_at,1,10) keeps the yyyy-MM-dd part of the ISO timestamp. A full
            // timestamp on the start day sorts after the bare date string, so the whole start day
            // is included.
            cmd.CommandText = @"SELECT substr(created_at,1,10) AS dt, kind, COUNT(*)
                    FROM memories WHERE is_archived=0 AND created_at>=@start GROUP BY dt, kind";
            cmd.Parameters.AddWithValue("@start", start.ToString("yyyy-MM-dd"));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                string date = reader.GetString(0);
                // Each (date, kind) pair appears once after GROUP BY, so plain assignment below is
                // enough; kinds outside the four layers are ignored.
                if (!rows.TryGetValue(date, out var br))
                    rows[date] = br = new DailyLayerBreakdown { Date = date };
                int cnt = reader.GetInt32(2);
                switch ((MemoryKind)reader.GetInt32(1))
                {
                    case MemoryKind.Semantic: br.SemanticCount = cnt; break;
                    case MemoryKind.Episodic: br.EpisodicCount = cnt; break;
                    case MemoryKind.Procedural: br.ProceduralCount = cnt; break;
                    case MemoryKind.UserModel: br.UserModelCount = cnt; break;
                }
            }
        }

        // Fill zeroed entries
        var result = new List<DailyLayerBreakdown>();
        // Walks every day in the range and puts in an all-zero entry where no rows were created,
        // so the chart has no gaps.
        for (int i = 0; i <= daysBack; i++)
        {
            var d = start.AddDays(i);
            string key = d.ToString("yyyy-MM-dd");
            result.Add(rows.TryGetValue(key, out var br) ? br : new DailyLayerBreakdown { Date = key });
        }
        return result;
    }

    /// <summary>Daily growth/activity data for the stats line chart.
    /// Counts memories created per day, split by whether they were later accessed or only updated.
    /// Fills gaps with zeroed entries.</summary>
    public List<DailyActivity> GetDailyActivity(int daysBack = 180)
    {
        // Same day range as the layer breakdown: daysBack + 1 UTC days ending today.
        var now = DateTime.UtcNow.Date;
        var start = now.AddDays(-daysBack);

        // The dictionary is filled with zeroed days first, so the query only overwrites days that
        // have data.
        var days = new Dictionary<string, DailyActivity>();
        for (int i = 0; i <= daysBack; i++)
        {
            var d = start.AddDays(i);
            days[d.ToString("yyyy-MM-dd")] = new DailyActivity { Date = d.ToString("yyyy-MM-dd") };
        }

        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // Only rows updated after creation are split: accessed ones go to access_cnt,
        // never-accessed ones to update_cnt. Rows never updated count only toward new_cnt.
        cmd.CommandText = @"
                SELECT substr(created_at,1,10) AS dt, COUNT(*) AS new_cnt,
                       SUM(CASE WHEN updated_at>created_at AND access_count>0 THEN 1 ELSE 0 END) AS access_cnt,
                       SUM(CASE WHEN updated_at>created_at AND access_count=0 THEN 1 ELSE 0 END) AS update_cnt
                FROM memories WHERE is_archived=0 AND created_at>=@start GROUP BY dt ORDER BY dt";
        cmd.Parameters.AddWithValue("@start", start.ToString("yyyy-MM-dd"));
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string date = reader.GetString(0);
            // Dates the query returns outside the seeded range are ignored.
            if (days.TryGetValue(date, out var row))
            {
                row.NewCount = reader.GetInt32(1);
                row.AccessCount = reader.GetInt32(2);
                row.UpdateCount = reader.GetInt32(3);
                // Weighted activity score: new entries ×3, updated-but-unaccessed ×2, accessed ×1.
                // Example: 2 new, 1 accessed, 1 updated gives 2·3 + 1 + 1·2 = 9.
                row.TotalActivity = row.NewCount * 3 + row.AccessCount + row.UpdateCount * 2;
            }
        }

        // yyyy-MM-dd strings sort chronologically, so ordering by the string yields day order.
        return days.Values.OrderBy(a => a.Date).ToList();
    }

    /// <summary>Daily type breakdown (fact/preference/feedback/soul) for memory trend analysis.</summary>
    public List<DailyTypeBreakdown> GetDailyTypeBreakdown(int daysBack = 30)
    {
        // Same inclusive UTC day range and zero-filling as the other daily series, keyed on the
        // type column.
        var result = new List<DailyTypeBreakdown>();
        var now = DateTime.UtcNow.Date;
        var start = now.AddDays(-daysBack);

        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT substr(created_at,1,10) AS dt, type, COUNT(*) FROM memories
                WHERE is_archived=0 AND created_at>=@start GROUP BY dt, type";
        cmd.Parameters.AddWithValue("@start", start.ToString("yyyy-MM-dd"));
        var byDate = new Dictionary<string, DailyTypeBreakdown>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                string date = reader.GetString(0);
                if (!byDate.TryGetValue(date, out var r)) { r = new DailyTypeBreakdown { Date = date }; byDate[date] = r; }
                // Types other than the four listed are read but not counted in any field.
                int cnt = reader.GetInt32(2);
                switch (reader.GetString(1))
                {
                    case "fact": r.FactCount = cnt; break;
                    case "preference": r.PreferenceCount = cnt; break;
                    case "feedback": r.FeedbackCount = cnt; break;
                    case "soul": r.SoulCount = cnt; break;
                }
            }
        }
        // Produces exactly daysBack + 1 entries in date order, using the grouped row when there is
        // one.
        for (int i = 0; i <= daysBack; i++)
        {
            var d = start.AddDays(i);
            string key = d.ToString("yyyy-MM-dd");
            result.Add(byDate.TryGetValue(key, out var r) ? r : new DailyTypeBreakdown { Date = key });
        }
        return result;
    }

    /// <summary>详情页:一条记忆的全量内容,不受注入与截断限制</summary>
    public MemoryEntry? GetById(long id)
    {
        MemoryEntry? entry;
        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // No is_archived filter, so archived and superseded entries are returned too;
            // RestoreById and MergePair depend on seeing them.
            cmd.CommandText = $"SELECT {MemoryMapper.Columns} FROM memories WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            using var reader = cmd.ExecuteReader();
            entry = reader.Read() ? MemoryMapper.Read(reader) : null;
        }
        // Adds a short excerpt of the superseding entry when that entry is still active.
        if (entry != null) FillWinners(new List<MemoryEntry> { entry });
        return entry;
    }

    /// <summary>数据库损坏时重建</summary>
    public static bool TryRecover(string? dbPath = null) => MemoryDb.TryRecover(dbPath);

    /// <summary>后台维护：缺向量的语义记忆回填（每 30 分钟）与每日快照（留最新 7 份）。启动时登记一次。</summary>
    public static void RegisterBackgroundJobs()
    {
        // The backfill job writes embeddings for semantic rows that lack them, every 30 minutes;
        // the following call takes a daily database snapshot. When rerank assets exist, the hook
        // below returns (false, empty) on any unsuccessful result, and ApplyRerank then keeps the
        // original order.
        Infrastructure.BackgroundScheduler.Register("memory.embedding_backfill", TimeSpan.FromMinutes(30),
            () => MemoryEmbeddingIndex.Backfill(), "记忆向量回填", TimeSpan.FromMinutes(2));
        Infrastructure.BackgroundScheduler.Register("memory.snapshot", TimeSpan.FromDays(1),
            () => MemoryDb.BackupSnapshot(), "记忆库快照", TimeSpan.FromMinutes(10));
        // The recall rerank hook is switched on only when the local rerank model's files are present.
        if (RerankService.AssetsPresent)
            MemoryRerankHook.Rerank = (query, docs) => RerankService.Rerank(query, docs) is { Success: true, Scores: { } s } ? (true, s) : (false, Array.Empty<float>());
    }

    private static string Truncate(string? text, int maxLen)
    {
        // Null or empty input gives "". Otherwise, e.g., Truncate("abcdef", 4) gives "abcd…", one
        // character past the limit.
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length > maxLen ? text[..maxLen] + "…" : text;
    }

    // ==================== 隐私：导出 / 清除 / 归档可见 ====================

    /// <summary>按筛选条件查出匹配条目（活跃 + 已归档可选）。供导出、预览清除、硬清除共用。</summary>
    public List<MemoryEntry> QueryForPrivacy(MemoryExportFilter? filter)
    {
        // A null filter is replaced by a default MemoryExportFilter, whose settings apply as-is.
        filter ??= new MemoryExportFilter();
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        var where = new List<string>();

        // ArchivedOnly takes priority over IncludeArchived; when neither is set, only active rows
        // match.
        if (filter.ArchivedOnly)
            where.Add("is_archived=1");
        else if (!filter.IncludeArchived)
            where.Add("is_archived=0");

        if (!string.IsNullOrWhiteSpace(filter.Type))
        {
            var typeFilter = filter.Type.Trim();
            // A few names map to the raw kind numbers 1, 2 and 3. Any other value is matched
            // exactly against the type column, trimmed but in its original case.
            switch (typeFilter.ToLowerInvariant())
            {
                case "episodic" or "episode":
                    where.Add("kind=1");
                    break;
                case "procedural":
                    where.Add("kind=2");
                    break;
                case "profile" or "user":
                    where.Add("kind=3");
                    break;
                default:
                    where.Add("type=@type");
                    cmd.Parameters.AddWithValue("@type", typeFilter);
                    break;
            }
        }

        // Scope is lowercased before comparison, so the stored scope values must be lowercase to
        // match.
        if (!string.IsNullOrWhiteSpace(filter.Scope))
        {
            where.Add("scope=@scope");
            cmd.Parameters.AddWithValue("@scope", filter.Scope.Trim().ToLowerInvariant());
        }

        // A project filter also lets global rows through, so exporting or purging "by project"
        // includes global memories.
        if (!string.IsNullOrWhiteSpace(filter.Project))
        {
            where.Add("(project=@proj OR scope='global')");
            cmd.Parameters.AddWithValue("@proj", filter.Project.Trim());
        }

        if (!string.IsNullOrWhiteSpace(filter.Key))
        {
            where.Add("key LIKE @key");
            cmd.Parameters.AddWithValue("@key", "%" + filter.Key.Trim() + "%");
        }

        if (!string.IsNullOrWhiteSpace(filter.Tags))
        {
            // Tags may be separated by an ASCII comma, a full-width comma or a space; each one
            // becomes a whole-tag match as in ListByTags, and the matches are joined with OR.
            var tags = filter.Tags.Split(new[] { ',', '，', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var tagParts = new List<string>();
            for (int i = 0; i < tags.Length; i++)
            {
                tagParts.Add($"(',' || REPLACE(tags,' ','') || ',') LIKE @tag{i}");
                cmd.Parameters.AddWithValue($"@tag{i}", "%," + tags[i] + ",%");
            }
            if (tagParts.Count > 0) where.Add("(" + string.Join(" OR ", tagParts) + ")");
        }

        // Both date bounds are inclusive and test updated_at, compared as ISO text.
        if (filter.DateFrom is { } from)
        {
            where.Add("updated_at>=@from");
            cmd.Parameters.AddWithValue("@from", from.ToString("o"));
        }
        if (filter.DateTo is { } to)
        {
            where.Add("updated_at<=@to");
            cmd.Parameters.AddWithValue("@to", to.ToString("o"));
        }

        // The limit is kept between 1 and 10000: 0 becomes 1 and 20000 becomes 10000.
        int limit = Math.Clamp(filter.Limit, 1, 10000);
        // With no conditions the whole table is selected. Ordering by id keeps export, preview and
        // purge on the same rows when the data has not changed.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                {(where.Count == 0 ? "" : "WHERE " + string.Join(" AND ", where))}
                ORDER BY id LIMIT @lim";
        cmd.Parameters.AddWithValue("@lim", limit);

        var list = new List<MemoryEntry>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        return list;
    }

    /// <summary>按筛选条件导出为 <see cref="MemoryExportBundle"/>，供 JSON 序列化。</summary>
    public MemoryExportBundle BuildExport(MemoryExportFilter filter)
    {
        // Uses the same selection as PreviewPurge and Purge, so an export before a purge covers
        // the same entries.
        var entries = QueryForPrivacy(filter);
        // Export entries leave out the row id, kind, pin and archive flags and the content hash;
        // Filter records the filter's own description.
        return new MemoryExportBundle
        {
            Filter = filter.Describe(),
            Count = entries.Count,
            Entries = entries.Select(r => new MemoryExportEntry
            {
                Key = r.Key,
                Content = r.Content,
                Type = r.Type,
                Scope = MemoryEnums.Wire(r.Scope),
                Tags = r.Tags,
                Importance = r.Importance,
                Project = r.Project,
                SessionId = r.SessionId,
                Source = r.Source,
                CreatedAt = r.CreatedAt,
                UpdatedAt = r.UpdatedAt
            }).ToList()
        };
    }

    /// <summary>预览将删除的条目（与导出同一筛选），返回数量与样例 key。</summary>
    public MemoryPurgePlan PreviewPurge(MemoryExportFilter filter)
    {
        // SampleKeys lists the first 10 keys in id order; Count is the full match count, up to the
        // clamped limit.
        var entries = QueryForPrivacy(filter);
        return new MemoryPurgePlan
        {
            Count = entries.Count,
            Filter = filter.Describe(),
            SampleKeys = entries.Take(10).Select(r => r.Key).ToList()
        };
    }

    /// <summary>按筛选条件硬删除记忆（账本 + 正文）。不可逆。</summary>
    public int Purge(MemoryExportFilter filter)
    {
        // Rows are selected again here instead of being reused from a preview, so rows that
        // changed after the preview are included in the purge too.
        var entries = QueryForPrivacy(filter);
        if (entries.Count == 0) return 0;

        using var conn = MemoryDb.Open();
        // The ledger append and the deletes share this command and its transaction, so each purge
        // either commits completely or leaves nothing behind.
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        foreach (var e in entries)
        {
            // The ledger event is written before the delete so the key, type, scope and hash are
            // captured while the row still exists.
            MemoryLedger.Append(cmd, e.Id, "purged", "user", "privacy", e.ContentHash, "",
                MemoryLedger.Json(("key", e.Key), ("type", e.Type), ("scope", MemoryEnums.Wire(e.Scope)),
                    ("reason", "user-purge")), e.SessionId, e.Project);

            // Append may leave parameters on the shared command, so they are cleared before the
            // three-statement delete is set.
            cmd.Parameters.Clear();
            // Review pairs and consolidation candidates that mention the id are deleted before the
            // memory row itself.
            cmd.CommandText = @"DELETE FROM memory_reviews
                    WHERE memory_a=@id OR memory_b=@id;
                    DELETE FROM memory_consolidation_candidates
                    WHERE loser_id=@id OR winner_id=@id;
                    DELETE FROM memories WHERE id=@id;";
            cmd.Parameters.AddWithValue("@id", e.Id);
            cmd.ExecuteNonQuery();
        }

        tx.Commit();
        // Returns the number of rows selected, which equals the number deleted when the
        // transaction commits.
        return entries.Count;
    }

    /// <summary>把一条归档记忆放回活跃层（按 id）。取代它的那条若仍活跃，会改为被它取代。</summary>
    public MemoryRestore RestoreById(long id)
    {
        // GetById also returns archived rows, which is what lets the archived-state check below
        // work.
        var entry = GetById(id);
        if (entry == null) return new(false, 0, "没有这条记忆");
        if (!entry.IsArchived) return new(false, 0, "这条本来就在用");

        // Finds the active entry that superseded this one; 0 means there is none.
        long displaced = MemoryDb.SupersedingIdOf(id);
        var now = DateTime.UtcNow.ToString("o");
        using var conn = MemoryDb.Open();
        using var tx = conn.BeginTransaction();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;

        // Reverses the earlier supersession: the entry that replaced this one is now marked as
        // superseded by it, within the same transaction.
        if (displaced != 0) MemoryDb.MarkSuperseded(cmd, displaced, id, now);

        cmd.Parameters.Clear();
        // Clearing superseded_by and superseded_at lets the restored row be counted as active and
        // unmerged everywhere else.
        cmd.CommandText = @"UPDATE memories SET is_archived=0, superseded_by=0,
                        superseded_at='', updated_at=@ua WHERE id=@id";
        cmd.Parameters.AddWithValue("@ua", now);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        // Hash before and after are the same, since restoring changes only state; the displaced id
        // goes into the event details.
        MemoryLedger.Append(cmd, id, "restored", "user", "manual", entry.ContentHash, entry.ContentHash,
            MemoryLedger.Json(("displaced", displaced)), entry.SessionId, entry.Project);
        tx.Commit();
        // The message tells whether another entry was displaced to make room.
        return new(true, displaced, displaced == 0 ? "已恢复" : "已恢复，取代它的那条已让位");
    }


    /// <summary>
    /// 构建注入块。
    /// 注入顺序: 核心设定 → 用户画像 → 项目进展 → 相关记忆。
    /// 硬上限 2200 字符（通用接续语 900 字符，且只含核心设定与用户画像）。
    /// </summary>
    public MemoryInjection BuildInjection(string sessionId, string? userMessage = null, string? project = null)
    {
        // Segments keep insertion order, which is the injection priority: when the budget runs
        // out, the later segments lose lines first.
        var segments = new List<MemorySegment>();
        // A short "continue"-style message switches to the smaller block with soul and profile
        // only.
        bool generic = IsGenericContinueTurn(userMessage);
        // Ids already injected through soul or profile are tracked so that recalled copies of them
        // are not injected twice.
        var injectedIds = new HashSet<long>();

        // 1. 核心设定(永不淹没:独立预算,最先写入)
        var soulEntries = GetSoulMemories();
        if (soulEntries.Count > 0)
        {
            foreach (var e in soulEntries) injectedIds.Add(e.Id);
            segments.Add(new MemorySegment("## 核心设定", soulEntries.Select(FormatInjectionLine).ToList(), SoulBudget,
                soulEntries.Select(e => e.Id).ToList()));
        }

        // 2. 用户画像(通用接续语也保留)
        var profileEntries = UserProfile.Entries(20);
        if (profileEntries.Count > 0)
        {
            foreach (var e in profileEntries) injectedIds.Add(e.Id);
            segments.Add(new MemorySegment("## 用户画像", profileEntries.Select(FormatInjectionLine).ToList(), ProfileBudget,
                profileEntries.Select(e => e.Id).ToList()));
        }

        // Generic turns return here, so no timeline or recall query runs for them.
        if (generic)
            return PackSegments(segments, GenericTurnBlockLimit, true);

        // 3. 项目相关进展
        if (!string.IsNullOrEmpty(project))
        {
            // The timeline is read only when a project is given, limited to 12 recent entries,
            // each shown as a "- " line from TimelineSnippet.
            var timeline = Episodic.RecentTimeline(sessionId ?? "", project, 12);
            if (timeline.Count > 0)
                segments.Add(new MemorySegment("## 项目进展 · " + project,
                    timeline.Take(12).Select(e => "- " + TimelineSnippet(e.Content)).ToList(), TimelineBudget,
                    timeline.Take(12).Select(e => e.Id).ToList()));
        }

        // These stay zero when the message is blank; they go to PackSegments only as telemetry.
        int staleCount = 0, truncatedCount = 0, openReviewHints = 0, avgAgeDays = 0;

        // 4. 相关记忆
        if (!string.IsNullOrWhiteSpace(userMessage))
        {
            // Tags inferred from the message raise matching entries' ranks in RecallAll, and
            // reranking is requested for this path.
            var turnTags = MemoryTags.Infer(userMessage);
            var recalled = RecallAll(sessionId ?? "", userMessage, 10, project, turnTags, rerank: true);
            // Entries that have an open review are withheld from injection; their number is passed
            // to PackSegments as the conflict-skipped count.
            var openReviewIds = MemoryReviewStore.OpenMemoryIds();
            if (openReviewIds.Count > 0)
            {
                openReviewHints = recalled.Count(e => openReviewIds.Contains(e.Id));
                recalled = recalled.Where(e => !openReviewIds.Contains(e.Id)).ToList();
            }

            // Statistics cover what remains after the review filter and before soul and profile
            // ids are removed.
            var stats = InjectionStats(recalled);
            staleCount = stats.stale;
            truncatedCount = stats.truncated;
            avgAgeDays = stats.avgAgeDays;

            if (recalled.Count > 0)
            {
                // Drops recalled entries already injected as soul or profile; if none are left, no
                // recall segment is added.
                var remaining = recalled.Where(e => !injectedIds.Contains(e.Id)).ToList();
                if (remaining.Count > 0)
                    segments.Add(new MemorySegment("## 相关记忆",
                        remaining.Select(FormatInjectionLine).ToList(), int.MaxValue, // 预算由包装阶段统一裁决
                        remaining.Select(e => e.Id).ToList()));
            }
        }

        // Only this path passes the stale, truncated, conflict and age numbers, so generic turns
        // record zeros for them.
        return PackSegments(segments, MemoryBlockLimit, false, staleCount, truncatedCount,
            openReviewHints, avgAgeDays);
    }

    /// <summary>
    /// 是否像泛化接续语（只看 8 字以内的短句，不误伤带具体任务的长句）。
    /// </summary>
    public static bool IsGenericContinueTurn(string? userMessage)
    {
        // Whitespace is trimmed first, then trailing ASCII and full-width punctuation. Example:
        // "Continue." becomes "Continue", which equals "continue" ignoring case.
        var user = (userMessage ?? "").Trim().TrimEnd('。', '，', '.', ',', '!', '！', '?', '？');
        // Only stripped messages of 1 to 8 characters qualify, so a long message that mentions
        // continuing still gets full recall.
        if (user.Length == 0 || user.Length > 8) return false;
        return user.Contains("继续") || user.Contains("继续吧") || user.Contains("接着") ||
               user.Equals("continue", StringComparison.OrdinalIgnoreCase) ||
               user.Equals("go on", StringComparison.OrdinalIgnoreCase) ||
               user.Contains("再写") || user.Contains("接着写") || user.Contains("继续执行") ||
               user.Contains("下一步") || user.Contains("继续改") || user.Contains("继续优化");
    }

    /// <summary>预算包装:整块硬顶 + 单分区预算 + 溢出提示。
    /// 统计写入 <see cref="MemoryInjectionTelemetry"/>,不在正文夹带。</summary>
    private static MemoryInjection PackSegments(List<MemorySegment> segments, int blockLimit, bool generic,
        int staleCount = 0, int truncatedCount = 0, int conflictSkipped = 0, int avgAgeDays = 0)
    {
        // Example: blockLimit 2200 gives 2152 characters shared by every heading and line; the
        // hint appended later uses the reserved 48.
        var runningBudget = blockLimit - OverflowHintReserve;
        var sb = new StringBuilder();
        int entryCount = 0, dropped = 0;
        var droppedDetails = new List<string>(); // 丢弃明细: ID:原因

        // Records one dropped line together with its id when the segment has one, or "?"
        // otherwise; the details go to telemetry.
        void MarkDropped(MemorySegment seg, int index, string reason)
        {
            dropped++;
            long did = seg.Ids != null && index >= 0 && index < seg.Ids.Count ? seg.Ids[index] : 0;
            droppedDetails.Add($"{(did > 0 ? did.ToString() : "?")}:{reason}");
        }

        foreach (var seg in segments)
        {
            // A heading costs its length plus a newline, plus one more newline for the blank
            // separator when text is already written.
            int headerCost = seg.Heading.Length + NewLineLength + (sb.Length > 0 ? NewLineLength : 0);
            // When even the heading does not fit, every line of the segment is counted as dropped
            // with reason "heading".
            if (headerCost > runningBudget)
            {
                // 分区标题都放不下:整个分区计入丢弃
                for (int i = 0; i < seg.Lines.Count; i++) MarkDropped(seg, i, "heading");
                continue;
            }
            runningBudget -= headerCost;

            var picked = new List<string>();
            int used = 0;
            for (int li = 0; li < seg.Lines.Count; li++)
            {
                var line = seg.Lines[li];
                int cost = line.Length + NewLineLength;
                // A line too long for the overall budget is skipped rather than ending the loop,
                // so shorter lines after it can still fit.
                if (cost > runningBudget) { MarkDropped(seg, li, "budget"); continue; }
                // Segment budget example, with 1-character newlines: SoulBudget 600 and
                // 250-character lines cost 251 each; two use 502, and a third would reach 753, so
                // it is dropped as "segment".
                if (used + cost > seg.Budget) { MarkDropped(seg, li, "segment"); continue; }
                picked.Add(line);
                used += cost;
                runningBudget -= cost;
            }
            if (picked.Count == 0)
            {
                // When no line fits, the heading's cost is returned to the budget so later
                // segments can use it.
                runningBudget += headerCost; // 分区裁空,标题也不留
                continue;
            }

            // A blank line separates segments; this matches the extra newline charged in
            // headerCost.
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine(seg.Heading);
            foreach (var line in picked) sb.AppendLine(line);
            entryCount += picked.Count;
        }

        // TrimEnd removes the last AppendLine's newline, so CharCount reports visible text only.
        var text = sb.ToString().TrimEnd();
        // The overflow hint is counted in CharCount and can exceed the 48-character reserve. It is
        // joined with "\n" rather than Environment.NewLine.
        if (dropped > 0) text += $"\n（记忆容量已满，另有 {dropped} 条未注入，可用 recall_memory 检索）";

        var info = new MemoryInjection
        {
            Text = text, CharCount = text.Length, CharLimit = blockLimit, EntryCount = entryCount,
            DroppedCount = dropped, DroppedDetails = droppedDetails,
            StaleCount = staleCount, TruncatedCount = truncatedCount,
            ConflictSkippedCount = conflictSkipped, AvgAgeDays = avgAgeDays
        };
        // Telemetry keeps at most the first 8 dropped-id details, joined with commas.
        MemoryInjectionTelemetry.Record(new MemoryInjectionTelemetry.Sample(
            info.CharCount, blockLimit, entryCount, info.DroppedCount, generic,
            staleCount, truncatedCount, conflictSkipped, avgAgeDays,
            droppedDetails.Count > 0 ? string.Join(",", droppedDetails.Take(8)) : ""));
        return info;
    }

    /// <summary>单条记忆的注入行:图标 [类型|作用域|日期|key] 正文。
    /// 图标 = <see cref="MemoryEnums.Icon"/>;陈旧条目前缀 ⏳,可见而不压制。</summary>
    private static string FormatInjectionLine(MemoryEntry e)
    {
        // Stale entries are marked but still injected; see IsStale for the rule.
        string staleMark = IsStale(e) ? "⏳ " : "";
        string scope = MemoryEnums.Wire(e.Scope);
        // An entry with no update time shows "-" instead of a date.
        string date = e.UpdatedAt == default ? "-" : e.UpdatedAt.ToString("yyyy-MM-dd");
        // Keys longer than 48 characters are cut to 48 and given "…"; an empty key shows as "-".
        string key = string.IsNullOrEmpty(e.Key) ? "-"
            : e.Key.Length > OverflowHintReserve ? e.Key[..OverflowHintReserve] + "…" : e.Key;
        // Content over 300 characters keeps its first 300 and gets TruncationMark, which points to
        // recall_memory for the full text.
        string content = e.Content.Length > InjectionContentLimit
            ? e.Content[..InjectionContentLimit] + TruncationMark
            : e.Content;
        // The resulting shape is "<stale?><icon> [type|scope|date|key] content", one physical line
        // only if the content has no newlines.
        return $"{staleMark}{MemoryEnums.Icon(e.Type)} [{e.Type}|{scope}|{date}|{key}] {content}";
    }

    /// <summary>项目进展行（时间线层）：压成一行，过长时只保留末尾。</summary>
    private static string TimelineSnippet(string content)
    {
        // Newlines become full-width semicolons so a multi-line event stays one bullet.
        var line = (content ?? "").Replace("\n", "；");
        // The end of the text is kept: a 200-character line becomes "…" plus its last 160
        // characters, 161 characters in total.
        return line.Length > TimelineSnippetChars ? "…" + line[^TimelineSnippetChars..] : line;
    }

    /// <summary>相关记忆行的遥测统计（陈旧 / 截断 / 平均年龄）。</summary>
    private static (int stale, int truncated, int avgAgeDays) InjectionStats(List<MemoryEntry> entries)
    {
        // An empty list gives zeros and avoids dividing by zero.
        if (entries.Count == 0) return (0, 0, 0);
        var now = DateTime.UtcNow;
        int stale = 0, truncated = 0, dated = 0;
        long ageSum = 0;
        foreach (var e in entries)
        {
            // These counters use the same rules as FormatInjectionLine (IsStale and the
            // 300-character cut), so the telemetry matches what was injected.
            if (IsStale(e)) stale++;
            if (e.Content.Length > InjectionContentLimit) truncated++;
            if (e.UpdatedAt != default)
            {
                // Ages are whole days cut down by the cast, and future timestamps count as 0.
                // Example: ages 10.9 and 25 give (10 + 25) / 2 = 17 by integer division.
                ageSum += (long)Math.Max(0, (now - e.UpdatedAt.ToUniversalTime()).TotalDays);
                dated++;
            }
        }
        // The average covers only entries that have an update time.
        return (stale, truncated, dated > 0 ? (int)(ageSum / dated) : 0);
    }

    /// <summary>陈旧判定:档案型(fact/preference) 且超 StaleDays 天未更新。
    /// 陈旧不剔除,只打 ⏳ 标注。</summary>
    private static bool IsStale(MemoryEntry e)
    {
        // An entry with no update time is never stale.
        if (e.UpdatedAt == default) return false;
        // Only the fact and preference types can go stale; every other type stays unmarked
        // whatever its age.
        if (e.Type != "fact" && e.Type != "preference") return false;
        return (DateTime.UtcNow - e.UpdatedAt.ToUniversalTime()).TotalDays >= StaleDays;
    }

    // ==================== R-04:反馈闭环 + 容量仪表 + 标签回填 ====================

    /// <summary>R-04采纳晋升:把会话记忆搬进项目/全局作用域(记忆内容本身不动)。
    /// 目标作用域已有同名记忆会撞唯一约束,此时返回 false,不覆盖用户数据。</summary>
    public bool AdoptPromotion(long candidateId)
    {
        // Only an open candidate can be adopted; any other status returns false with nothing
        // changed.
        var c = MemoryPromotionStore.Get(candidateId);
        if (c == null || !string.Equals(c.Status, "open", StringComparison.OrdinalIgnoreCase)) return false;
        var entry = GetById(c.MemoryId);
        // The memory must still exist, be active and be session-scoped; otherwise the candidate is
        // left as it is.
        if (entry == null || entry.IsArchived || entry.Scope != MemoryScope.Session) return false;

        // With no project, promotion falls back to global scope even when project scope was
        // suggested.
        bool global = c.SuggestedScope == "global" || string.IsNullOrWhiteSpace(c.Project);
        var target = global ? MemoryScope.Global : MemoryScope.Project;
        string project = global ? "" : c.Project;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // The session id is cleared and the project is set ("" for global), so the row leaves
            // its session bucket; content and importance stay the same.
            cmd.CommandText = @"UPDATE memories
                    SET scope=@s, session_id='', project=@proj, updated_at=@ua
                    WHERE id=@id";
            cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(target));
            cmd.Parameters.AddWithValue("@proj", project);
            cmd.Parameters.AddWithValue("@ua", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@id", entry.Id);
            cmd.ExecuteNonQuery();
            // The ledger event records the new project but the entry's old session id, so the
            // event stays findable from the originating session.
            MemoryLedger.Append(cmd, entry.Id, "promoted", "user", "promotion",
                entry.ContentHash, entry.ContentHash,
                MemoryLedger.Json(("key", entry.Key), ("from", "session"),
                    ("to", MemoryEnums.Wire(target)), ("project", project)),
                entry.SessionId, project);
        }
        catch (SqliteException se) when (se.SqliteExtendedErrorCode == 2067) // 唯一约束:目标作用域已有同名记忆
        {
            return false;
        }
        catch (Exception)
        {
            // Any other failure also returns false; the candidate stays open and can be tried
            // again.
            return false;
        }

        // The candidate is marked adopted only after the update and ledger write succeed.
        MemoryPromotionStore.Resolve(candidateId, "adopted");
        return true;
    }

    /// <summary>搁置候选:保留会话记忆,候选不再催促。</summary>
    public bool WaivePromotion(long candidateId)
    {
        // Only open candidates can be waived.
        var c = MemoryPromotionStore.Get(candidateId);
        if (c == null || !string.Equals(c.Status, "open", StringComparison.OrdinalIgnoreCase)) return false;
        // If marking the candidate fails, no ledger event is written.
        if (!MemoryPromotionStore.Resolve(candidateId, "waived")) return false;
        // The ledger event is written only when the memory still exists; the method returns true
        // either way.
        var entry = GetById(c.MemoryId);
        if (entry != null)
            MemoryLedger.Append(entry.Id, "promotion_waived", "user", "promotion",
                entry.ContentHash, entry.ContentHash,
                MemoryLedger.Json(("key", entry.Key)), entry.SessionId, entry.Project);
        return true;
    }

    /// <summary>
    /// Passes through to MemoryPromotionStore, which decides order and filtering.
    /// </summary>
    public List<MemoryPromotionCandidate> ListPromotionCandidates(int limit = 20)
        => MemoryPromotionStore.List(limit);

    public MemoryPromotionStats GetPromotionStats() => MemoryPromotionStore.Stats();

    /// <summary>R-04容量规划预报:扫描语义层所有作域桶,对每个超限桶按"预报时点的有效重要性 + 年龄"
    /// 列出最可能被淘汰的条目(只读预估,最多 10 条)。钉住/核心设定/用户画像不预报。</summary>
    public MemoryCapacityReport GetCapacityReport(int horizonDays = 90)
    {
        // HorizonDays is at least 1, so 0 or a negative value projects one day ahead.
        var report = new MemoryCapacityReport
        {
            HorizonDays = Math.Max(1, horizonDays),
            GeneratedAt = DateTime.UtcNow
        };
        // Effective importance and age are worked out as of the horizon date, not today, so
        // entries that decay by then rank lower.
        var future = DateTime.UtcNow.AddDays(report.HorizonDays);
        // Only semantic buckets are forecast, against the semantic per-bucket character limit.
        int limit = Semantic.BucketCharLimit;

        // 先列出所有作域桶
        var buckets = new List<(string scope, string session, string project)>();
        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // Lists each distinct active semantic bucket; a NULL scope is read as global and NULL
            // ids as "".
            cmd.CommandText = @"SELECT DISTINCT scope, session_id, project FROM memories
                    WHERE kind=0 AND is_archived=0";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                buckets.Add((reader.IsDBNull(0) ? "global" : reader.GetString(0),
                    reader.IsDBNull(1) ? "" : reader.GetString(1),
                    reader.IsDBNull(2) ? "" : reader.GetString(2)));
        }

        foreach (var (scope, session, project) in buckets)
        {
            // Each bucket is reloaded through ListBucket, and its size is the sum of content
            // lengths.
            var entries = Semantic.ListBucket(scope, session, project);
            int chars = entries.Sum(e => e.Content.Length);
            // OverBy is the overage clamped at 0, so buckets under the limit stay in the report
            // with no items.
            var bucket = new MemoryCapacityBucket
            {
                Scope = scope,
                SessionId = session,
                Project = project,
                Chars = chars,
                Limit = limit,
                OverBy = Math.Max(0, chars - limit),
                Label = scope switch
                {
                    "session" => "会话 " + session,
                    "project" => "项目 " + project,
                    _ => "全局"
                }
            };

            if (bucket.OverBy > 0)
            {
                // Candidates exclude pinned, soul and profile entries, sorted by effective
                // importance and then by oldest update, the same order ArchiveLowestValue uses.
                var prunable = entries
                    .Where(e => !e.IsPinned &&
                        e.Type != "soul" && e.Type != "profile")
                    .Select(e => new { Entry = e, Effective = MemoryRetention.EffectiveImportance(e, future) })
                    .OrderBy(x => x.Effective)
                    .ThenBy(x => x.Entry.UpdatedAt)
                    .ToList();

                int freed = 0;
                foreach (var x in prunable)
                {
                    // The overage is checked before each add, so the entry that crosses it is
                    // included. Example: OverBy 500 with entries of 300, 150 and 200 characters
                    // lists all three (freed 300, 450, then 650).
                    if (freed >= bucket.OverBy) break;
                    // At most 10 items per bucket are listed even if they do not cover the
                    // overage.
                    if (bucket.Items.Count >= 10) break; // 样例展示
                    bucket.Items.Add(new MemoryEvictionItem
                    {
                        Id = x.Entry.Id,
                        Key = x.Entry.Key,
                        Type = x.Entry.Type,
                        Chars = x.Entry.Content.Length,
                        Importance = x.Entry.Importance,
                        EffectiveImportance = x.Effective,
                        AgeDays = MemoryRetention.AgeDays(x.Entry, future),
                        Reason = $"预测 {MemoryRetention.Explain(x.Entry, future)}"
                    });
                    freed += x.Entry.Content.Length;
                }
            }

            // Every bucket is added, including those under the limit; the totals count only listed
            // items.
            report.Buckets.Add(bucket);
            report.ForecastCount += bucket.Items.Count;
            report.ForecastChars += bucket.Items.Sum(i => i.Chars);
        }

        // Largest overage first, ties broken by label.
        report.Buckets = report.Buckets
            .OrderByDescending(b => b.OverBy)
            .ThenBy(b => b.Label)
            .ToList();
        return report;
    }

    /// <summary>R-04标签回填预览。</summary>
    public TagBackfillPlan PreviewTagBackfill() => MemoryMaintenance.PreviewTagBackfill();

    /// <summary>应用标签回填计划,返回实际写入条数。</summary>
    public int ApplyTagBackfill() => MemoryMaintenance.ApplyTagBackfill();

    /// <summary>把一条记忆迁到指定作用域（只改 scope/project/session_id，不动内容与 importance）。
    /// 目标作用域已有内容相同的记忆会撞唯一约束，不覆盖用户数据，改为提示。</summary>
    public string MoveScope(long id, string targetScope, string? project, string? sessionId)
    {
        // Returns a message instead of throwing; messages starting with "错误" signal refusal.
        var entry = GetById(id);
        if (entry == null) return "错误: 记忆不存在";
        if (entry.IsArchived) return "错误: 已退场记忆不能迁移作用域，请先恢复";
        // Soul and profile entries are rejected before any scope parsing.
        if (entry.Type is "soul" or "profile")
            return "错误: 核心设定/画像固定为全局，不参与作用域迁移";

        // The target scope is trimmed and lowercased; only project, global and session are
        // accepted.
        var scope = (targetScope ?? "").Trim().ToLowerInvariant();
        if (scope != "project" && scope != "global" && scope != "session")
            return "错误: 目标作用域只能是 project / global / session";

        // Fields that do not belong to the target scope are stored as "", so a global target
        // clears both project and session.
        var p = scope == "project" ? (project ?? "").Trim() : "";
        var s = scope == "session" ? (sessionId ?? "").Trim() : "";
        if (scope == "project" && p.Length == 0) return "错误: 移到项目作用域需要项目名";
        if (scope == "session" && s.Length == 0) return "错误: 移到会话作用域需要会话 ID";

        // A no-op move is detected first. Project is compared ignoring case and session id
        // exactly, the same rules MergePair uses.
        if (MemoryEnums.Wire(entry.Scope) == scope &&
            string.Equals(entry.Project, p, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(entry.SessionId, s, StringComparison.Ordinal))
            return "未变化：已经在目标作用域";

        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // Unlike AdoptPromotion, updated_at is not changed, so the move does not affect
            // recency ordering or date filters.
            cmd.CommandText = @"UPDATE memories SET scope=@s, project=@proj, session_id=@sid
                    WHERE id=@id";
            cmd.Parameters.AddWithValue("@s", scope);
            cmd.Parameters.AddWithValue("@proj", p);
            cmd.Parameters.AddWithValue("@sid", s);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
            // The ledger event is filed under the new session and project.
            MemoryLedger.Append(cmd, id, "scope_moved", "user", "maintenance",
                entry.ContentHash, entry.ContentHash,
                MemoryLedger.Json(("key", entry.Key), ("from", MemoryEnums.Wire(entry.Scope)), ("to", scope),
                    ("project", p), ("session", s)), s, p);
            return $"✅ 已移动到 {scope} 作用域";
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067) // 唯一约束冲突
        {
            return "错误: 目标作用域已有内容相同的记忆，请先合并或删除其中一条";
        }
        catch (Exception ex)
        {
            // Other errors are returned as text with the exception message instead of being
            // rethrown.
            return "错误: 迁移失败: " + ex.Message;
        }
    }

    /// <summary>
    /// Ledger events for one memory, read through MemoryLedger.
    /// </summary>
    public List<MemoryEvent> GetHistory(long memoryId, int limit = 200)
        => MemoryLedger.History(memoryId, limit);

    /// <summary>
    /// Rebuilds the memory's history from its ledger events through MemoryLedger.Replay.
    /// </summary>
    public MemoryReplay ReplayMemory(long memoryId) => MemoryLedger.Replay(memoryId);

    public List<MemoryReview> ListReviews(int limit = 50) => MemoryReviewStore.List(limit);

    /// <summary>
    /// Pass-through to the consolidation candidate store.
    /// </summary>
    public List<MemoryConsolidationCandidate> ListConsolidationCandidates(int limit = 50)
        => MemoryConsolidationCandidateStore.List(limit);

    /// <summary>用户采纳:按候选推荐合并</summary>
    public bool AdoptConsolidationCandidate(long candidateId)
    {
        // Only open candidates are considered.
        var c = MemoryConsolidationCandidateStore.Get(candidateId);
        if (c == null || !string.Equals(c.Status, "open", StringComparison.OrdinalIgnoreCase)) return false;
        // MergePair runs its layer, type and scope checks; when it refuses, the candidate stays
        // open.
        if (!MergePair(c.WinnerId, c.LoserId, "dryrun-adopt")) return false;
        // Resolved only after a successful merge, so a failed merge can be retried later.
        MemoryConsolidationCandidateStore.Resolve(candidateId, "adopted");
        return true;
    }

    /// <summary>R-04反馈闭环:搁置候选 -- 不合并、不删记忆,候选标为 waived 且不再催促,
    /// 账本记一次搁置。</summary>
    public bool WaiveConsolidationCandidate(long candidateId)
    {
        // Only open candidates can be waived.
        var c = MemoryConsolidationCandidateStore.Get(candidateId);
        if (c == null || !string.Equals(c.Status, "open", StringComparison.OrdinalIgnoreCase)) return false;
        // The candidate is marked waived before any ledger write; if that fails, nothing else
        // happens.
        if (!MemoryConsolidationCandidateStore.Resolve(candidateId, "waived")) return false;
        // Both rows are read so the event can hold the winner's hash; it is written only if the
        // loser still exists.
        var e = GetById(c.LoserId);
        var w = GetById(c.WinnerId);
        if (e != null)
            MemoryLedger.Append(e.Id, "waive_merge", "user", "dryrun-waive",
                e.ContentHash, w?.ContentHash ?? "", MemoryLedger.Json(("winner", c.WinnerId)),
                e.SessionId, e.Project);
        return true;
    }

    /// <summary>审核项处置:keep 驳回审核项 / merge 以 winnerId 保留一侧合并。</summary>
    public bool ResolveReview(long reviewId, string action, long winnerId = 0)
    {
        // Only open reviews can be resolved; any other status returns false.
        var review = MemoryReviewStore.Get(reviewId);
        if (review == null || !string.Equals(review.Status, "open", StringComparison.OrdinalIgnoreCase)) return false;
        // "keep" dismisses the review and leaves both memories as they are.
        if (string.Equals(action, "keep", StringComparison.OrdinalIgnoreCase))
        {
            MemoryReviewStore.Resolve(reviewId, "dismissed");
            return true;
        }
        if (string.Equals(action, "merge", StringComparison.OrdinalIgnoreCase))
        {
            // The winner must be one of the two memories in the review; otherwise nothing changes.
            if (winnerId != review.MemoryA && winnerId != review.MemoryB) return false;
            // The loser is the other side of the pair.
            long loserId = winnerId == review.MemoryA ? review.MemoryB : review.MemoryA;
            // MergePair closes this review itself through ResolveByPair after it succeeds.
            return MergePair(winnerId, loserId, "review");
        }
        // Unknown actions are refused.
        return false;
    }

    /// <summary>保留 winner、合并 loser:loser 标记为被 winner 取代,并结清两者之间的审核项。
    /// winner/loser 须为同层/同类型/同作用域,否则拒绝。</summary>
    public bool MergePair(long winnerId, long loserId, string source = "review")
    {
        // Ids must be positive and different.
        if (winnerId <= 0 || loserId <= 0 || winnerId == loserId) return false;
        var winner = GetById(winnerId);
        var loser = GetById(loserId);
        // Both entries must exist and still be active.
        if (winner == null || loser == null || winner.IsArchived || loser.IsArchived) return false;
        // Both must be in the same layer and have the same type (type compared ignoring case).
        if (winner.Kind != loser.Kind || !string.Equals(winner.Type, loser.Type, StringComparison.OrdinalIgnoreCase)) return false;
        // Both must be in the same bucket: scope, project (ignoring case) and session id (exact).
        if (winner.Scope != loser.Scope ||
            !string.Equals(winner.Project, loser.Project, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(winner.SessionId, loser.SessionId, StringComparison.Ordinal))
            return false;

        var now = DateTime.UtcNow.ToString("o");
        using (var conn = MemoryDb.Open())
        using (var tx = conn.BeginTransaction())
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            // The supersede mark and the merge ledger event share one transaction, so they commit
            // together.
            MemoryDb.MarkSuperseded(cmd, loserId, winnerId, now);
            MemoryLedger.Append(cmd, loserId, "merged", "user", source,
                loser.ContentHash, winner.ContentHash,
                MemoryLedger.Json(("winner", winnerId), ("reason", source)),
                loser.SessionId, loser.Project);
            tx.Commit();
        }
        // Open reviews between the two are closed as "merged" only after the commit.
        MemoryReviewStore.ResolveByPair(winnerId, loserId, "merged");
        return true;
    }

    /// <summary>语义搜索 — 主方法：混合 SQL（BM25 + 向量 + RRF 融合）。</summary>
    public List<MemoryEntry> Recall(MemoryRecallRequest req) => Semantic.Recall(req);

    /// <summary>默认召回入口:语义层 + 程序性补充腿,可选多查询合并与跨层重排。
    /// 需要每条候选账本时改走 <see cref="RecallTraced"/>。</summary>
    public List<MemoryEntry> RecallAll(string sessionId, string query, int limit = 10,
        string? project = null, IReadOnlyCollection<string>? boostTags = null,
        IReadOnlyCollection<string>? filterTags = null, MemoryScope? scope = null,
        DateTime? dateFrom = null, DateTime? dateTo = null,
        bool rerank = false, bool multiQuery = false,
        bool includeSuperseded = false, bool includeArchived = false)
    {
        // Item1 is the entry list; the trace is still saved inside if it was sampled.
        var live = RecallAllInternal(sessionId, query, limit, project, boostTags, filterTags, scope,
                dateFrom, dateTo, rerank, multiQuery, forceTrace: false)
            .Item1;
        // Retired entries are searched only when asked for and when live results are short of the
        // limit.
        if ((!includeSuperseded && !includeArchived) || live.Count >= limit) return live;
        // 退场条目（被取代 / 归档）排在现行结果之后补足 limit，按 key 去重。
        foreach (var e in RecallRetired(sessionId, query, limit, project, includeSuperseded, includeArchived))
        {
            // Retired entries fill the remaining slots after all live ones. Example: limit 10 with
            // 7 live hits adds at most 3.
            if (live.Count >= limit) break;
            // Keys are compared ignoring case, so a retired copy of a key already in the live
            // results is skipped.
            if (live.All(r => !string.Equals(r.Key, e.Key, StringComparison.OrdinalIgnoreCase))) live.Add(e);
        }
        return live;
    }

    /// <summary>在可见作用域的退场语义记忆里按关键词查找（仅供 RecallAll 补充）。</summary>
    private static List<MemoryEntry> RecallRetired(string sessionId, string query, int limit, string? project,
        bool superseded, bool archived)
    {
        // Tokens shorter than 2 characters are dropped and duplicates removed before
        // MemoryFts.LimitWords caps the list.
        var words = MemoryFts.LimitWords(SemanticMemoryStore.Tokenize(query).Where(w => w.Length >= 2).Distinct());
        var list = new List<MemoryEntry>();
        // With no usable words, no query runs.
        if (words.Count == 0) return list;
        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // Both flags: any archived row. Superseded only: superseded_by > 0. Archived only:
            // archived rows that were not superseded.
            var which = superseded && archived ? "" : superseded ? "AND superseded_by>0" : "AND superseded_by=0";
            // Each word is tested against both key and content, and the tests are joined with OR,
            // so one matching word is enough.
            var like = string.Join(" OR ", words.Select((_, i) => $"key LIKE @w{i} OR content LIKE @w{i}"));
            for (int i = 0; i < words.Count; i++) cmd.Parameters.AddWithValue($"@w{i}", "%" + words[i] + "%");
            // Searches only semantic archived rows, using the same session, project and global
            // visibility as live recall.
            cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                    WHERE kind=0 AND is_archived=1 {which}
                      AND (scope='session' AND session_id=@sid OR scope='project' AND project=@proj OR scope='global')
                      AND ({like})
                    ORDER BY updated_at DESC LIMIT @lim";
            cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
            cmd.Parameters.AddWithValue("@proj", project ?? "");
            cmd.Parameters.AddWithValue("@lim", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        }
        // Adds the excerpt of each retired row's active successor.
        FillWinners(list);
        return list;
    }

    /// <summary>强制记账本的召回入口(不受采样开关影响)。多查询合并默认开启。</summary>
    public (List<MemoryEntry> Final, MemoryRecallTrace Trace) RecallTraced(
        string sessionId, string query, int limit = 20,
        string? project = null, IReadOnlyCollection<string>? boostTags = null,
        IReadOnlyCollection<string>? filterTags = null, MemoryScope? scope = null,
        DateTime? dateFrom = null, DateTime? dateTo = null,
        bool rerank = false, bool multiQuery = true)
        => RecallAllInternal(sessionId, query, limit, project, boostTags, filterTags, scope,
            dateFrom, dateTo, rerank, multiQuery, forceTrace: true);

    /// <summary>
    /// Shared by RecallAll and RecallTraced: one or two recall passes, optional reranking,
    /// recording promotion hits and finishing the trace.
    /// </summary>
    private (List<MemoryEntry> Entries, MemoryRecallTrace? Trace) RecallAllInternal(
        string sessionId, string query, int limit,
        string? project, IReadOnlyCollection<string>? boostTags, IReadOnlyCollection<string>? filterTags,
        MemoryScope? scope, DateTime? dateFrom, DateTime? dateTo, bool rerank, bool multiQuery, bool forceTrace)
    {
        // A trace is built when forced or when MemoryRecallTraceSettings samples this call;
        // otherwise null disables trace recording.
        MemoryRecallTrace? trace = forceTrace || MemoryRecallTraceSettings.ShouldSample()
            ? new MemoryRecallTrace
            {
                Source = forceTrace ? "debug" : "sample",
                Query = query,
                SessionId = sessionId ?? "",
                Project = project ?? ""
            }
            : null;

        // Setting AP_MEMORY_MULTIQUERY to "0" turns off the second pass even when the caller
        // requests it.
        bool mergeEnabled = multiQuery
            && !string.Equals(Environment.GetEnvironmentVariable("AP_MEMORY_MULTIQUERY"), "0", StringComparison.OrdinalIgnoreCase);
        // Merging widens the candidate pool to twice the limit, capped at 20: limit 5 gives 10,
        // while 10 or 15 give 20. Without merging the pool equals the limit.
        int candidatePool = mergeEnabled ? Math.Min(limit * 2, 20) : limit;
        // Only this first pass writes to the trace.
        var ranked = RecallAllCore(sessionId, query, candidatePool, project, boostTags, filterTags,
            scope, dateFrom, dateTo, trace);
        if (!mergeEnabled)
        {
            var direct = ApplyRerank(ranked, query, limit, rerank);
            MemoryPromotionStore.RecordHits(direct, sessionId, project);
            FinishTrace(trace, direct, limit, multi: false);
            return (direct, trace);
        }

        // Explicit boost tags are used when given; otherwise tags are inferred from the query.
        var boostTerms = boostTags ?? MemoryTags.Infer(query);
        // The second query is the original followed by the tags, separated by spaces.
        string merged = boostTerms.Count > 0
            ? query + " " + string.Join(" ", boostTerms)
            : query;
        // With no tags the merged query equals the original, so the second pass is skipped.
        if (string.Equals(merged, query, StringComparison.Ordinal))
        {
            var direct = ApplyRerank(ranked, query, limit, rerank);
            MemoryPromotionStore.RecordHits(direct, sessionId, project);
            FinishTrace(trace, direct, limit, multi: false);
            return (direct, trace);
        }

        var second = RecallAllCore(sessionId, merged, candidatePool, project, boostTags, filterTags,
            scope, dateFrom, dateTo, trace: null); // 合并腿只出候选,不记账本
        // The two ranked lists are fused by key with reciprocal-rank scores, keeping up to the
        // pool size before reranking and trimming.
        var fused = FuseByKey(new[] { ranked, second }, candidatePool);
        var result = ApplyRerank(fused, query, limit, rerank);
        // Promotion hits are recorded only for the final list returned to the caller.
        MemoryPromotionStore.RecordHits(result, sessionId, project);
        FinishTrace(trace, result, limit, multi: true);
        return (result, trace);
    }

    /// <summary>账本收尾:记下最终 Top-K 及每条的排名,并为未进入的候选补上原因
    /// (多查询合并与重排都会改变排名)。</summary>
    private static void FinishTrace(MemoryRecallTrace? trace, List<MemoryEntry> final, int limit, bool multi)
    {
        // Without a trace there is nothing to record.
        if (trace == null) return;
        trace.Limit = limit;
        trace.MultiQuery = multi;
        // Final is rebuilt from the returned list, with ranks starting at 1.
        trace.Final.Clear();
        for (int i = 0; i < final.Count; i++)
        {
            var f = final[i];
            trace.Final.Add(new RecallTraceCandidate
            {
                Leg = "final", Id = f.Id, Key = f.Key, Type = f.Type,
                Scope = MemoryEnums.Wire(f.Scope), Rank = i + 1, Score = f.RelevanceScore
            });
        }
        // 从"未进入"原因里剔除已进入最终 Top-K 的项
        var finalIds = final.Select(r => r.Id).ToHashSet();
        // Entries that reached the final list lose their earlier "not included" reasons.
        trace.Filtered.RemoveAll(f => finalIds.Contains(f.Id));
        // Ids that already have a reason are tracked so each excluded candidate gets at most one
        // new reason.
        var touchedIds = trace.Filtered.Select(f => f.Id).ToHashSet();
        // Checks candidates from every leg; HashSet.Add returns false for ids already seen, which
        // removes duplicates across legs.
        foreach (var c in trace.Keyword.Concat(trace.Vector).Concat(trace.Procedural).Concat(trace.Tag))
        {
            if (finalIds.Contains(c.Id) || !touchedIds.Add(c.Id)) continue; // 已进入或已记过原因
            trace.Filtered.Add(new RecallTraceFiltered
            {
                Id = c.Id, Key = c.Key,
                Rank = c.Rank, Score = c.Score, // 带回原始腿的排名与分数
                Reason = multi ? "多查询合并后未进入最终 Top-K" : "跨层重排后未进入最终 Top-K"
            });
        }
        // Saved only after Final and Filtered are complete.
        MemoryRecallTraceStore.Save(trace);
    }

    private List<MemoryEntry> RecallAllCore(string sessionId, string query, int limit,
        string? project, IReadOnlyCollection<string>? boostTags, IReadOnlyCollection<string>? filterTags,
        MemoryScope? scope, DateTime? dateFrom, DateTime? dateTo, MemoryRecallTrace? trace)
    {
        // The semantic store does its own recall and trace recording for the main layer, using
        // every filter passed in.
        var kw = Semantic.Recall(new MemoryRecallRequest
        {
            Query = query,
            SessionId = sessionId,
            Project = project,
            Limit = limit,
            BoostTags = boostTags,
            Tags = filterTags,
            Scope = scope,
            DateFrom = dateFrom,
            DateTo = dateTo,
            Trace = trace
        });

        // Same filter as RecallRetired: only tokens of 2 or more characters count as keywords.
        var words = SemanticMemoryStore.Tokenize(query).Where(w => w.Length >= 2).ToList();
        var results = new List<MemoryEntry>();
        var legByKey = new Dictionary<long, string>();

        // The procedural keyword leg runs only when the query has at least one such word.
        if (words.Count > 0)
        {
            // Asks for twice the limit, capped at 50, because duplicates of semantic keys are
            // dropped below.
            var procReq = new MemoryRecallRequest
            {
                Query = query, SessionId = sessionId, Project = project,
                Limit = Math.Min(50, limit * 2),
                Tags = filterTags, Scope = scope, DateFrom = dateFrom, DateTo = dateTo
            };
            foreach (var e in Procedural.Recall(procReq))
            {
                // Procedural hits whose key is already among the semantic results are left out.
                if (kw.All(r => r.Key != e.Key))
                {
                    results.Add(e);
                    legByKey[e.Id] = "procedural-keyword";
                }
            }
        }

        // The tag leg scans up to 50 procedural entries for the project and keeps those whose tags
        // match the boost tags.
        if (boostTags != null && boostTags.Count > 0)
        {
            foreach (var e in Procedural.List(project, 50))
            {
                if (kw.Any(r => r.Key == e.Key)) continue;
                if (results.Any(x => x.Key == e.Key)) continue;
                // A boost of 1.0 or less is treated as no tag match.
                if (MemoryTags.Boost(e.Tags, boostTags) <= 1.0) continue;
                // This leg applies the scope, tag and date filters itself so its results honour
                // the same filters as the other legs.
                if (!MatchesProceduralFilters(e, scope, filterTags, dateFrom, dateTo)) continue;
                results.Add(e);
                legByKey[e.Id] = "procedural-tag";
            }
        }

        // 补充腿没有融合分可读,用排名曲线记分 -- 绝不与 FTS/向量分比较
        StampRankRelevance(results, 0.6);

        // 主层候选由 Semantic.Recall 自行记账;这里只补程序性两条腿。
        if (trace != null)
        {
            // Procedural candidates are logged to the Tag or Procedural trace list by leg, with
            // their rank within the combined procedural list.
            for (int i = 0; i < results.Count; i++)
            {
                var r = results[i];
                // Entries with no recorded leg are labelled as keyword hits.
                var leg = legByKey.GetValueOrDefault(r.Id, "procedural-keyword");
                (legByKey.GetValueOrDefault(r.Id) == "procedural-tag" ? trace.Tag : trace.Procedural).Add(new RecallTraceCandidate
                {
                    Leg = leg, Id = r.Id, Key = r.Key, Type = r.Type,
                    Scope = MemoryEnums.Wire(r.Scope), Rank = i + 1, Score = r.RelevanceScore,
                    Note = legByKey.GetValueOrDefault(r.Id) == "procedural-tag" ? "标签命中补充腿" : "关键词命中"
                });
            }
        }

        // Semantic results come first, followed by procedural results that carry rank-based
        // scores.
        var final = kw.Concat(results).ToList();
        // Access counts rise for every candidate here, before the final limit is applied.
        BoostAccess(final);
        // Final score = relevance × (0.5 + importance / 10). Example: relevance 0.6 at importance
        // 5 scores 0.6, while relevance 0.8 at importance 0 scores 0.4.
        return final.OrderByDescending(r => r.RelevanceScore * (0.5 + r.Importance / 10.0))
            .Take(limit).ToList();
    }

    /// <summary>补充腿自带过滤器,与语义层过滤口径一致。</summary>
    private static bool MatchesProceduralFilters(MemoryEntry p, MemoryScope? scope, IReadOnlyCollection<string>? filterTags,
        DateTime? dateFrom, DateTime? dateTo)
    {
        // An explicit scope must match exactly.
        if (scope.HasValue && p.Scope != scope.Value) return false;
        // With filter tags, at least one must match, using the same greater-than-1.0 test as the
        // boost leg.
        if (filterTags != null && filterTags.Count > 0 && MemoryTags.Boost(p.Tags, filterTags) <= 1.0)
            return false;
        // Both date bounds are inclusive and compared in UTC against UpdatedAt.
        if (dateFrom.HasValue && p.UpdatedAt.ToUniversalTime() < dateFrom.Value.ToUniversalTime()) return false;
        if (dateTo.HasValue && p.UpdatedAt.ToUniversalTime() > dateTo.Value.ToUniversalTime()) return false;
        return true;
    }

    /// <summary>按 Key 去重的 RRF（k=60），用于主查询 + 标签扩展查询合并。</summary>
    private static List<MemoryEntry> FuseByKey(IReadOnlyList<List<MemoryEntry>> lists, int limit)
    {
        // k dampens rank differences: rank 1 scores 1/61 and rank 2 scores 1/62.
        const int k = 60;
        var scores = new Dictionary<string, (MemoryEntry Entry, double Score)>(StringComparer.OrdinalIgnoreCase);
        foreach (var list in lists)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                // Example: a key ranked 2nd in both lists gets 2/62 ≈ 0.0323 and beats a key
                // ranked 1st in only one list at 1/61 ≈ 0.0164.
                double add = 1.0 / (k + i + 1);
                // The entry seen first (from the earlier list) is the one kept, so its fields and
                // relevance come from the main pass.
                if (scores.TryGetValue(e.Key, out var acc))
                    scores[e.Key] = (acc.Entry, acc.Score + add);
                else
                    scores[e.Key] = (e, add);
            }
        }
        // Only the fused score decides the order; the entries' own RelevanceScore values are not
        // changed.
        return scores.Values
            .OrderByDescending(v => v.Score)
            .Take(limit)
            .Select(v => v.Entry)
            .ToList();
    }

    /// <summary>跨层重排钩子(可选、有上限、失败回退不影响主链路;没有模型时保持关闭)。
    /// 只重排前 20 条,其余条目保留原序接在后面;开关 AP_MEMORY_RERANK=0 强制关闭。</summary>
    private static List<MemoryEntry> ApplyRerank(List<MemoryEntry> ranked, string query, int limit, bool rerank)
    {
        // With reranking off or fewer than two candidates, the list is just trimmed to the limit.
        if (!rerank || ranked.Count <= 1)
            return ranked.Take(limit).ToList();
        // Setting AP_MEMORY_RERANK to "0" turns reranking off no matter what callers request.
        if (string.Equals(Environment.GetEnvironmentVariable("AP_MEMORY_RERANK"), "0", StringComparison.OrdinalIgnoreCase))
            return ranked.Take(limit).ToList();
        // The hook is set only by RegisterBackgroundJobs when the rerank model files are present.
        var hook = MemoryRerankHook.Rerank;
        if (hook == null)
            return ranked.Take(limit).ToList(); // 没有模型:保持关闭

        // Only the first 20 are scored; the rest keep their order after the reranked head.
        int pool = Math.Min(20, ranked.Count); // 有上限 -- 前 N 条之外的条目保持原序
        var head = ranked.Take(pool).ToList();
        var tail = ranked.Skip(pool).ToList();
        try
        {
            // Each document sent to the model is the key and the content joined by a newline.
            var docs = head.Select(e => e.Key + "\n" + e.Content).ToList();
            var (ok, scores) = hook(query, docs);
            // Scores are applied only when the call succeeded and there is exactly one score per
            // document; otherwise the head keeps its order.
            if (ok && scores != null && scores.Length > 0 && scores.Length == head.Count)
                head = head.Select((e, i) => (e, score: scores[i]))
                    .OrderByDescending(x => x.score)
                    .Select(x => x.e)
                    .ToList();
        }
        catch
        {
            // 失败回退:跨层重排绝不能拖垮主召回链路
        }
        // Head and tail are joined and trimmed to the caller's limit.
        return head.Concat(tail).Take(limit).ToList();
    }

    /// <summary>补充召回腿(程序性/标签)没有可读的融合分数 -- 按排名曲线记分:
    /// 首位 ceiling,往后按名次线性递减。绝不与 FTS 分/向量分直接比较。</summary>
    public static void StampRankRelevance(List<MemoryEntry> leg, double ceiling)
    {
        // Scores fall in equal steps from the ceiling. Example: 4 entries with ceiling 0.6 get
        // 0.6, 0.45, 0.3 and 0.15. An empty list is left unchanged.
        for (int i = 0; i < leg.Count; i++)
            leg[i].RelevanceScore = ceiling * (1.0 - (double)i / leg.Count);
    }

    public void BoostAccess(List<MemoryEntry> entries)
    {
        // Empty input skips opening a connection.
        if (entries.Count == 0) return;
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // Ids are longs formatted into the IN list, one UPDATE for the whole batch.
            var ids = string.Join(",", entries.Select(e => e.Id.ToString()));
            var now = DateTime.UtcNow.ToString("o");
            // last_access_at set here is what ArchiveOlderThan checks first to decide age.
            cmd.CommandText = $"UPDATE memories\n                    SET access_count=access_count+1, last_access_at=@ua WHERE id IN ({ids})";
            cmd.Parameters.AddWithValue("@ua", now);
            cmd.ExecuteNonQuery();
        }
        catch { /* 加权失败不影响召回 */ }
    }

    /// <summary>检查键是否存在（仅活跃条目）。</summary>
    public bool Exists(string key)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // Matches a key in any scope or session, counting active rows only.
        cmd.CommandText = "SELECT COUNT(1) FROM memories WHERE key=@key AND is_archived=0";
        cmd.Parameters.AddWithValue("@key", key);
        return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
    }

    /// <summary>删除指定键在可见作用域内的记忆。</summary>
    public void Delete(string sessionId, string key, string? project = null)
    {
        // The rows are read, deleted and logged in three steps on one command and connection,
        // without a transaction.
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();

        // 先取待删条目供账本记录
        cmd.CommandText = @"SELECT id, content_hash, session_id, project, key FROM memories WHERE key=@key
                AND ((scope='session' AND session_id=@sid)
                     OR (scope='project' AND project=@proj)
                     OR scope='global')";
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        // The reader inside ReadLedgerRows is disposed before returning, so the command can be
        // reused below.
        var rows = ReadLedgerRows(cmd);

        // Parameters are cleared and added again because the delete reuses the same names on the
        // same command.
        cmd.Parameters.Clear();
        // Same key and visibility filter as the select above, with no is_archived condition, so
        // archived rows with this key are deleted too.
        cmd.CommandText = @"DELETE FROM memories WHERE key=@key
                AND ((scope='session' AND session_id=@sid)
                     OR (scope='project' AND project=@proj)
                     OR scope='global')";
        cmd.Parameters.AddWithValue("@key", key);
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.ExecuteNonQuery();

        // Ledger events use the values captured before the delete, because the rows no longer
        // exist.
        foreach (var (mid, hash, sid, proj, k) in rows)
            MemoryLedger.Append(cmd, mid, "deleted", "user", "manual", hash, "",
                MemoryLedger.Json(("key", k)), sid, proj);
    }

    /// <summary>按 Id 删除（前端点击删除按钮用）。</summary>
    public void DeleteById(long id)
    {
        // Reading first provides the hash and key for the ledger and makes unknown ids a silent
        // no-op.
        var entry = GetById(id);
        if (entry == null) return;
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM memories WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        // The ledger event goes on the same connection after the delete; the new hash is empty
        // because the row is gone.
        MemoryLedger.Append(cmd, id, "deleted", "user", "manual", entry.ContentHash, "",
            MemoryLedger.Json(("key", entry.Key)), entry.SessionId, entry.Project);
    }

    /// <summary>按 Id 更新正文与重要性。
    /// 正文变了重算 content_hash,避免账本出现"内容 A 带内容 B 的哈希"。</summary>
    public void UpdateById(long id, string content, int importance)
    {
        // The previous row is read for its old hash; a missing id still runs the UPDATE, which
        // then changes nothing.
        var before = GetById(id);
        // The hash is worked out from the new content so content_hash always matches the stored
        // content.
        string hash = MemoryHash.ContentHash(content);
        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = @"UPDATE memories SET content=@c, importance=@imp,
                    updated_at=@ua, content_hash=@hash WHERE id=@id";
            cmd.Parameters.AddWithValue("@c", content);
            cmd.Parameters.AddWithValue("@imp", importance);
            cmd.Parameters.AddWithValue("@ua", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@hash", hash);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();

            // A ledger event is written only when a previous row existed, recording old and new
            // hashes.
            if (before != null)
                MemoryLedger.Append(cmd, id, "updated", "user", "manual", before.ContentHash, hash,
                    MemoryLedger.Json(("key", before.Key), ("type", before.Type)),
                    before.SessionId, before.Project);

            // 语义层正文变了:重新入队计算向量
            cmd.Parameters.Clear();
            // The kind is read after the update; SQLite returns integers as long, and a missing
            // row gives null, which skips re-embedding.
            cmd.CommandText = "SELECT kind FROM memories WHERE id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            // Only semantic rows (kind 0) are queued for a new embedding of the updated content.
            if (cmd.ExecuteScalar() is long k && k == 0)
                MemoryEmbeddingIndex.Enqueue(id, content);
        }
    }

    /// <summary>按内容哈希查找仍活跃的语义记忆(去重用)。
    /// excludeId 排除自身(UPDATE 路径)。</summary>
    public MemoryEntry? FindActiveByContentHash(string hash, long excludeId = 0)
    {
        // An empty hash returns null without querying.
        if (string.IsNullOrEmpty(hash)) return null;
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // The default excludeId 0 excludes no row with a positive id; when there are several
        // matches, the most important and then the most recently updated wins.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE kind=0 AND is_archived=0 AND content_hash=@h AND id<>@id
                ORDER BY importance DESC, updated_at DESC LIMIT 1";
        cmd.Parameters.AddWithValue("@h", hash);
        cmd.Parameters.AddWithValue("@id", excludeId);
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? MemoryMapper.Read(reader) : null;
    }



    /// <summary>按 key 归档全局记忆，并写账本。</summary>
    public void Archive(string key)
    {
        // Only global rows with this key are touched; session and project rows with the same key
        // are left alone.
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id, content_hash, session_id, project, key FROM memories
                WHERE key=@key AND scope='global' AND is_archived=0";
        cmd.Parameters.AddWithValue("@key", key);
        // Active rows are captured first so that each gets an "archived" ledger event with an
        // unchanged hash.
        var rows = ReadLedgerRows(cmd);

        cmd.Parameters.Clear();
        // updated_at is not changed, so the archived row keeps its last content update time.
        cmd.CommandText = "UPDATE memories SET is_archived=1 WHERE key=@key AND scope='global'";
        cmd.Parameters.AddWithValue("@key", key);
        cmd.ExecuteNonQuery();

        foreach (var (mid, hash, sid, proj, k) in rows)
            MemoryLedger.Append(cmd, mid, "archived", "user", "manual", hash, hash,
                MemoryLedger.Json(("key", k), ("reason", "manual")), sid, proj);
    }

    /// <summary>按 Id 归档。
    /// source 进账本作为 reason;extra 挂场景特有字段
    /// (如容量治理的有效重要性/年龄/字数)。</summary>
    public void ArchiveById(long id, string actor = "user", string source = "manual",
        params (string Field, object? Value)[] extra)
    {
        // Unknown ids are ignored; the row's key and hash are captured before the update.
        var entry = GetById(id);
        if (entry == null) return;
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "UPDATE memories SET is_archived=1 WHERE id=@id";
        cmd.Parameters.AddWithValue("@id", id);
        cmd.ExecuteNonQuery();
        // The key and the reason come first; scene-specific fields from callers follow in their
        // given order.
        var fields = new List<(string Field, object? Value)> { ("key", entry.Key), ("reason", source) };
        fields.AddRange(extra);
        MemoryLedger.Append(cmd, id, "archived", actor, source,
            entry.ContentHash, entry.ContentHash, MemoryLedger.Json(fields.ToArray()),
            entry.SessionId, entry.Project);
    }

    /// <summary>按时间归档（最后访问或更新早于 days 天前、未钉住、非核心设定/画像）。返回归档条数。</summary>
    public int ArchiveOlderThan(int days)
    {
        // Selecting and updating run as separate statements with the same conditions; the ledger
        // rows come from the select.
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // The cutoff is days before now, as an ISO string compared as text.
        var cut = DateTime.UtcNow.AddDays(-days).ToString("o");
        cmd.CommandText = @"SELECT id, content_hash, session_id, project, key FROM memories
                WHERE is_archived=0 AND is_pinned=0
                  AND type NOT IN ('soul','profile')
                  AND COALESCE(NULLIF(last_access_at,''), updated_at) < @cut";
        cmd.Parameters.AddWithValue("@cut", cut);
        var rows = ReadLedgerRows(cmd);

        cmd.Parameters.Clear();
        cmd.CommandText = @"UPDATE memories SET is_archived=1
                WHERE is_archived=0 AND is_pinned=0
                  AND type NOT IN ('soul','profile')
                  AND COALESCE(NULLIF(last_access_at,''), updated_at) < @cut";
        cmd.Parameters.AddWithValue("@cut", cut);
        // The returned count is the rows the UPDATE changed; the ledger loop covers the rows
        // selected just before.
        int n = cmd.ExecuteNonQuery();
        foreach (var (mid, hash, sid, proj, k) in rows)
            MemoryLedger.Append(cmd, mid, "archived", "system", "retention",
                hash, hash, MemoryLedger.Json(("key", k), ("reason", "retention")), sid, proj);
        return n;
    }

    /// <summary>容量治理:桶内超限时按"有效重要性 + 年龄"从低到高逐条归档,直到释放 excess 字数。
    /// 永不动被钉住的条目,也不动核心设定 / 用户画像类型;只归档,不删除。</summary>
    public void ArchiveLowestValue(string scope, string? sessionId, string? project, long excess)
    {
        // No overage means nothing to do.
        if (excess <= 0) return;
        var now = DateTime.UtcNow;
        // Candidates exclude pinned, soul and profile entries and are sorted by today's effective
        // importance, then by oldest update.
        var candidates = Semantic.ListBucket(scope, sessionId, project)
            .Where(e => !e.IsPinned &&
                e.Type != "soul" && e.Type != "profile")
            .Select(e => new { Entry = e, Effective = MemoryRetention.EffectiveImportance(e, now) })
            .OrderBy(x => x.Effective).ThenBy(x => x.Entry.UpdatedAt)
            .ToList();

        long freed = 0;
        foreach (var x in candidates)
        {
            // The overage is checked before each archive, so the entry that crosses it is archived
            // too. Example: excess 400 with entries of 250, 100 and 300 characters archives all
            // three.
            if (freed >= excess) break;
            // Each archive goes through ArchiveById on its own connection and logs its retention
            // numbers with the "capacity" reason.
            ArchiveById(x.Entry.Id, "system", "capacity",
                ("effective_importance", x.Effective),
                ("importance", x.Entry.Importance),
                ("age_days", MemoryRetention.AgeDays(x.Entry, now)),
                ("access_count", x.Entry.AccessCount),
                ("chars", x.Entry.Content.Length));
            freed += x.Entry.Content.Length;
        }
    }

    /// <summary>预览永久清除已归档条目:
    /// 清除不可逆,先预览数量与样例。</summary>
    public MemoryPurgePlan PreviewArchivedPurge(int olderThanDays = 180)
    {
        // Negative ages are clamped to 0, making the cutoff "now". Age is measured on updated_at,
        // which Archive, ArchiveById and ArchiveOlderThan leave as it was.
        var cut = DateTime.UtcNow.AddDays(-Math.Max(0, olderThanDays));
        // The 20000 limit is clamped to 10000 by QueryForPrivacy, so one call previews at most
        // 10000 rows.
        return PreviewPurge(new MemoryExportFilter { ArchivedOnly = true, DateTo = cut, Limit = 20000 });
    }

    /// <summary>硬删除已归档条目（永久清除）。返回删除条数。</summary>
    public int PurgeArchived(int olderThanDays = 180)
    {
        // Uses the same filter as the preview, so the deleted set matches what
        // PreviewArchivedPurge showed if the data did not change in between.
        var cut = DateTime.UtcNow.AddDays(-Math.Max(0, olderThanDays));
        return Purge(new MemoryExportFilter { ArchivedOnly = true, DateTo = cut, Limit = 20000 });
    }

    /// <summary>取账本所需的字段(id, 哈希, 会话, 项目, key)。</summary>
    private static List<(long Id, string Hash, string Sid, string Proj, string Key)>
        ReadLedgerRows(SqliteCommand cmd)
    {
        // Expects the columns in order id, content_hash, session_id, project, key; NULL text
        // columns become "".
        var rows = new List<(long, string, string, string, string)>();
        // The using disposes the reader at return, which frees the command for the next statement.
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add((reader.GetInt64(0),
                reader.IsDBNull(1) ? "" : reader.GetString(1),
                reader.IsDBNull(2) ? "" : reader.GetString(2),
                reader.IsDBNull(3) ? "" : reader.GetString(3),
                reader.IsDBNull(4) ? "" : reader.GetString(4)));
        return rows;
    }

    /// <summary>已归档条目（供归档视图展示）</summary>
    public List<MemoryEntry> ListArchived(string? sessionId = null, string? project = null, int limit = 50)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // An empty session or project id matches all sessions or projects, so with no arguments
        // every archived row is a candidate.
        cmd.CommandText = $@"SELECT {MemoryMapper.Columns} FROM memories
                WHERE is_archived=1
                  AND (scope='global'
                       OR (scope='session' AND (@sid='' OR session_id=@sid))
                       OR (scope='project' AND (@proj='' OR project=@proj)))
                ORDER BY updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@lim", limit);
        var list = new List<MemoryEntry>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) list.Add(MemoryMapper.Read(reader));
        // Superseded entries get an excerpt of the active entry that replaced them.
        FillWinners(list);
        return list;
    }

    /// <summary>批量填充 SupersedingExcerpt(「被谁取代」提示用):
    /// 按 SupersededBy id 批查仍活跃的取代者正文,截取前 200 字。</summary>
    private static void FillWinners(List<MemoryEntry> list)
    {
        // Distinct winner ids keep the IN list short when many rows were merged into the same
        // winner.
        var ids = list.Where(e => e.SupersededBy > 0).Select(e => e.SupersededBy).Distinct().ToList();
        // With no superseded entries there is no query.
        if (ids.Count == 0) return;
        var winnerContent = new Dictionary<long, string>();
        using (var conn = MemoryDb.Open())
        using (var cmd = conn.CreateCommand())
        {
            // One named parameter per id builds the IN list.
            var ph = string.Join(",", ids.Select((_, i) => $"@i{i}"));
            cmd.CommandText = $@"SELECT id,content FROM memories
                WHERE is_archived=0 AND id IN ({ph})";
            for (int i = 0; i < ids.Count; i++) cmd.Parameters.AddWithValue($"@i{i}", ids[i]);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                winnerContent[reader.GetInt64(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
            foreach (var e in list)
            {
                // The excerpt is cut to 200 characters plus "…" by Truncate.
                if (e.SupersededBy > 0 && winnerContent.TryGetValue(e.SupersededBy, out var c))
                    e.SupersedingExcerpt = Truncate(c, 200);
            }
        }
    }

}
