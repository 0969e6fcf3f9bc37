/*
 * Keeps a rolling narrative log per key in the SQLite memories table, stored as rows with kind=1.
 * Append builds a timestamped line and picks project, session or global scope. It then inserts a
 * new row, or appends to the row with the same scope and key, trimming from the front once the
 * text passes EpisodeCharLimit. Each write is followed by a MemoryLedger record holding the old
 * and new content hashes. RecordProjectEvent wraps Append with readable labels, and
 * RecentTimeline, List and CountForScope read the non-archived rows back.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 情节记忆存储（episodes）。
///
/// 叙事型、按时间顺序的活动记录。项目/选题/大纲/写作等事件都入 episode。
///
/// <see cref="Append"/> 把同键叙事事件合并为同一行（受 EpisodeCharLimit 截尾）。
/// </summary>
public class EpisodicMemoryStore
{
    /// <summary>叙事记忆的字符上限。环境变量 <c>AP_LAB=1</c> 时放宽。</summary>
    public int EpisodeCharLimit { get; } = Environment.GetEnvironmentVariable("AP_LAB") == "1"
        ? 200_000
        : 4_200;

    /// <summary>
    /// Keys match case-insensitively, so "topicselected" also gets its label; a type with no entry
    /// keeps its raw name as the title in RecordProjectEvent.
    /// </summary>
    private static readonly Dictionary<string, string> TypeLabels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ProjectCreated"] = "项目创建",
        ["TopicSelected"] = "选题确定",
        ["OutlineGenerated"] = "大纲生成",
        ["ProposalGenerated"] = "开题报告",
        ["ChapterCompleted"] = "章节完成",
        ["ReferenceAdded"] = "添加引用",
        ["LiteratureImported"] = "文献导入",
        ["UserEdit"] = "用户编辑",
        ["System"] = "系统信息",
        ["task_conclusion"] = "任务结论",
        ["session_continuation"] = "会话续接",
        ["reasoning"] = "思考记录",
    };

    /// <summary>追加一条叙事事件；同一键合并为滚动窗口。</summary>
    public void Append(string key, string title, string detail, string project,
                       string sessionId = "", string type = "episode", int importance = 5,
                       string source = "system")
    {
        // Blank or whitespace-only detail writes nothing, not even a ledger record.
        if (string.IsNullOrWhiteSpace(detail)) return;
        var entry = BuildPayload(title, detail);
        // The count runs over the whole built entry, timestamp and title included, not over detail
        // alone.
        if (entry.Count(c => !char.IsWhiteSpace(c)) < 15) return;

        // Project beats session, and session beats global. With project "p1" and session "s1" the
        // row is project-scoped with an empty session_id, so the same key from another session of
        // p1 merges into that row.
        var scope = !string.IsNullOrEmpty(project) ? MemoryScope.Project
                  : !string.IsNullOrEmpty(sessionId) ? MemoryScope.Session
                  : MemoryScope.Global;
        // Fields outside the chosen scope are stored as empty strings, and the lookup matches on
        // those exact empty values.
        var projForScope = scope == MemoryScope.Project ? project : "";
        var sidForScope  = scope == MemoryScope.Session ? sessionId : "";

        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();

        // 先查已有同键 episode
        cmd.CommandText = @"SELECT id, content FROM memories
                WHERE kind=1 AND scope=@s AND session_id=@sid AND project=@proj AND key=@key LIMIT 1";
        cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(scope));
        cmd.Parameters.AddWithValue("@sid", sidForScope);
        cmd.Parameters.AddWithValue("@proj", projForScope);
        cmd.Parameters.AddWithValue("@key", key);

        // A NULL content column is read as empty, so the merge below still works.
        long? id = null; string? existing = null;
        using (var rd = cmd.ExecuteReader())
            if (rd.Read()) { id = rd.GetInt64(0); existing = rd.IsDBNull(1) ? "" : rd.GetString(1); }

        // Row timestamps are UTC round-trip strings, while BuildPayload stamps the line itself in
        // local time.
        var now = DateTime.UtcNow.ToString("o");
        if (id == null)
        {
            var createHash = MemoryHash.ContentHash(entry);
            // The command object is reused, so the lookup's parameters must be cleared before
            // rebinding.
            cmd.Parameters.Clear();
            cmd.CommandText = @"INSERT INTO memories
                    (kind, scope, session_id, project, type, key, content, source,
                     importance, created_at, updated_at, content_hash)
                    VALUES (1, @s, @sid, @proj, @t, @key, @c, @src, @imp, @now, @now, @hash)";
            cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(scope));
            cmd.Parameters.AddWithValue("@sid", sidForScope);
            cmd.Parameters.AddWithValue("@proj", projForScope);
            cmd.Parameters.AddWithValue("@t", type);
            cmd.Parameters.AddWithValue("@key", key);
            cmd.Parameters.AddWithValue("@c", entry);
            cmd.Parameters.AddWithValue("@src", source);
            cmd.Parameters.AddWithValue("@imp", importance);
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@hash", createHash);
            cmd.ExecuteNonQuery();
            cmd.Parameters.Clear();
            // last_insert_rowid is per connection, so it must run on this same connection right
            // after the insert.
            cmd.CommandText = "SELECT last_insert_rowid();";
            var newId = Convert.ToInt64(cmd.ExecuteScalar());
            // A new row's ledger record has an empty previous hash.
            MemoryLedger.Append(cmd, newId, "created", "system", source, "",
                createHash,
                MemoryLedger.Json(("key", key), ("type", type)),
                session: sidForScope, project: projForScope);
        }
        else
        {
            // A merge changes only content, updated_at and content_hash; type, importance and
            // source keep the values from the first insert.
            var merged = existing + "\n" + entry;
            if (merged.Length > EpisodeCharLimit)
                merged = TrimTail(merged, EpisodeCharLimit);
            var prevHash = MemoryHash.ContentHash(existing ?? "");
            var newHash = MemoryHash.ContentHash(merged);
            cmd.Parameters.Clear();
            cmd.CommandText = "UPDATE memories SET content=@c, updated_at=@ua, content_hash=@hash WHERE id=@id";
            cmd.Parameters.AddWithValue("@c", merged);
            cmd.Parameters.AddWithValue("@ua", now);
            cmd.Parameters.AddWithValue("@hash", newHash);
            cmd.Parameters.AddWithValue("@id", id.Value);
            cmd.ExecuteNonQuery();
            MemoryLedger.Append(cmd, id.Value, "updated", "system", source, prevHash, newHash,
                MemoryLedger.Json(("key", key), ("type", type)),
                session: sidForScope, project: projForScope);
        }
    }

    /// <summary>
    /// 记一条项目侧事件。
    /// 类型走中文可读标签，便于直接当"过往经历"阅读。
    /// </summary>
    public void RecordProjectEvent(string project, string memoryType, string content)
    {
        var label = TypeLabels.TryGetValue(memoryType, out var l) ? l : memoryType;
        // Session is passed empty, so the row is project-scoped, or global when project is empty.
        // For an unlabelled type "Foo" the key is "project-Foo" and the title "Foo".
        Append("project-" + memoryType, label, content,
               project, "", "episode", 6, "project");
    }

    /// <summary>当前项目（与本会话）最近的记忆，用于时间线展示。</summary>
    public List<MemoryEntry> RecentTimeline(string sessionId, string project, int limit = 12)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        // Returns project rows and this session's rows together, newest update first; global rows
        // never appear.
        cmd.CommandText = @"SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories
                WHERE kind=1 AND is_archived=0
                  AND ((scope='project' AND project=@proj) OR (scope='session' AND session_id=@sid))
                ORDER BY updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@sid", sessionId);
        cmd.Parameters.AddWithValue("@lim", limit);

        var list = new List<MemoryEntry>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(MemoryMapper.Read(rd));
        return list;
    }

    /// <summary>
    /// Unlike RecentTimeline, session rows count only when project is empty: project "p1" returns
    /// only p1's rows, and project "" returns only the session's rows.
    /// </summary>
    public List<MemoryEntry> List(string project, string sessionId, int limit = 50)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT id,kind,scope,session_id,project,type,key,content,tags,source,importance,access_count,last_access_at,created_at,updated_at,is_archived,is_pinned,content_hash,superseded_by,superseded_at FROM memories
                WHERE kind=1 AND is_archived=0
                  AND ((scope='project' AND project=@proj) OR (@proj='' AND scope='session' AND session_id=@sid))
                ORDER BY updated_at DESC LIMIT @lim";
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        cmd.Parameters.AddWithValue("@lim", limit);

        var list = new List<MemoryEntry>();
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) list.Add(MemoryMapper.Read(rd));
        return list;
    }

    /// <summary>
    /// Uses RecentTimeline's filter. A null sessionId becomes empty, and session rows written by
    /// Append always carry a non-empty session_id, so then only project rows are counted.
    /// </summary>
    public int CountForScope(string project, string? sessionId = null)
    {
        using var conn = MemoryDb.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"SELECT COUNT(*) FROM memories
                WHERE kind=1 AND is_archived=0 AND ((scope='project' AND project=@proj) OR (scope='session' AND session_id=@sid))";
        cmd.Parameters.AddWithValue("@proj", project ?? "");
        cmd.Parameters.AddWithValue("@sid", sessionId ?? "");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    private static string BuildPayload(string title, string detail)
    {
        // Local time to the minute, so two events in the same minute share a prefix.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        var head = string.IsNullOrWhiteSpace(title) ? "" : $"[{title}] ";
        // Example: title "T" with detail " a\r\nb " gives "[stamp] [T] a\nb"; an empty title drops
        // the bracketed part.
        return $"[{stamp}] {head}{detail.Replace("\r\n", "\n").Trim()}";
    }

    /// <summary>
    /// Keeps the newest maxLen characters, then drops everything up to the first newline so the
    /// window starts on a whole line. With maxLen 10 on "aaa\nbbbbbbb\ncc" (14 chars) it takes
    /// "bbbbbbb\ncc" and returns "cc", so the result can be far shorter than maxLen. A tail with no
    /// newline is returned as cut.
    /// </summary>
    private static string TrimTail(string text, int maxLen)
    {
        if (text.Length <= maxLen) return text;
        var tail = text[^maxLen..];
        var nl = tail.IndexOf('\n');
        return nl < 0 ? tail : tail[(nl + 1)..];
    }
}
