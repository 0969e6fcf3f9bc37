/*
 * Routes memory writes through one class that masks sensitive text before storage and reports
 * results through the OnWritten event. WriteWithOutcome handles semantic entries: it rejects blank
 * content, fills in a missing key, masks, resolves tags, hashes the masked text, and then either
 * bumps a matching unarchived row or saves a new one. Fact, Preference, Feedback and Soul only
 * preset kind, scope, type and importance before calling it. Episode, Skill and Profile go
 * straight to their own stores after masking, skip the duplicate check, and report IsNew whenever
 * they write.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆写入统一入口
/// </summary>
public class MemoryWriter(MemoryService mem)
{
    private readonly MemoryService _mem = mem;

    /// <summary>写入结果：新建 / 去重 / 拒绝</summary>
    public enum MemoryWriteOutcome { Created, Duplicate, Rejected }

    /// <summary>主动记忆闭环：程序化写入的反馈通道。
    /// 成功写入或命中重复时触发，携带本次的 key/scope。不订阅时零成本。
    /// 注意：事件在调用线程触发，后台写入时刷新 UI 须自行 Dispatcher.Invoke。</summary>
    public event Action<MemoryWriteEvent>? OnWritten;

    /// <summary>
    /// Only a newly created row returns true; a duplicate bump and a rejection both return false.
    /// </summary>
    public bool Write(MemoryWriteRequest req) =>
        WriteWithOutcome(req) == MemoryWriteOutcome.Created;

    /// <summary>写入并返回结果 — 主动抽取用来区分「新建 / 去重 / 拒绝」三种情况</summary>
    public MemoryWriteOutcome WriteWithOutcome(MemoryWriteRequest req)
    {
        // Blank content is rejected before any key, tag or database work, and no event is raised.
        if (string.IsNullOrWhiteSpace(req.Content)) return MemoryWriteOutcome.Rejected;

        // key 为空则按类型+内容自动生成
        if (req.Key.Length == 0)
            req.Key = MemoryHash.BuildKey(req.Type, req.Content);

        // 写入前哨兵：敏感信息（密钥/Token/密码）入库前先遮罩
        var sensitivity = MemorySensitivity.Scan(req.Content);
        // Masking comes before tag resolution and hashing, so the tags, the stored text and the
        // duplicate hash all derive from the masked content.
        if (sensitivity.HasFindings) req.Content = sensitivity.Masked;

        // The key is part of the text used for inference, so words in a supplied or generated key
        // can also produce tags.
        req.Tags = MemoryTags.Resolve(req.Tags, req.Key + " " + req.Content);

        string hash = MemoryHash.ContentHash(req.Content);

        // 内容级去重：同 kind+scope+session+project+key+hash 且未归档 → 只抬 importance 不新建
        // （按 scope 分区：两个项目各自写入同一条必要事实不互相吃掉）
        var existing = FindDuplicate(req, hash);
        // A match only raises importance, never lowers it, and counts one access; no new row is
        // inserted.
        if (existing != null)
        {
            Touch(existing.Value, req.Importance);
            // The ledger records the same hash as both before and after, because the content is
            // unchanged.
            MemoryLedger.Append(existing.Value, "deduped", "agent", req.Source,
                hash, hash, MemoryLedger.Json(("key", req.Key), ("type", req.Type),
                    ("scope", MemoryEnums.Wire(req.Scope))), session: req.SessionId,
                project: req.Project);
            // Duplicate writes still notify subscribers, flagged IsDuplicate instead of IsNew.
            OnWritten?.Invoke(new MemoryWriteEvent { Kind = req.Kind, Scope = req.Scope, Type = req.Type, Key = req.Key, Project = req.Project, Source = req.Source, IsDuplicate = true });
            return MemoryWriteOutcome.Duplicate;
        }

        // 并发下「查重后、入库前」另一线程可能抢先写入同键同哈希 — 唯一索引兜底吸收该竞态，
        // 不让异常逃逸（会把调用方的保存循环整个打断）
        try
        {
            // A false result from Save is passed on as Rejected, with no event.
            if (!_mem.Save(req)) return MemoryWriteOutcome.Rejected;
        }
        catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067) // SQLITE_CONSTRAINT_UNIQUE
        {
            // 竞态下按去重处理：抬 importance 并补一条账本记录
            var winner = FindDuplicate(req, hash);
            // If the winning row cannot be found, the write is still reported as a duplicate, but
            // nothing is touched or logged.
            if (winner != null)
            {
                Touch(winner.Value, req.Importance);
                MemoryLedger.Append(winner.Value, "deduped", "agent", req.Source,
                    hash, hash, MemoryLedger.Json(("key", req.Key), ("type", req.Type),
                        ("scope", MemoryEnums.Wire(req.Scope)), ("raced", true)),
                    session: req.SessionId, project: req.Project);
            }
            OnWritten?.Invoke(new MemoryWriteEvent { Kind = req.Kind, Scope = req.Scope, Type = req.Type, Key = req.Key, Project = req.Project, Source = req.Source, IsDuplicate = true });
            return MemoryWriteOutcome.Duplicate;
        }
        // Created is signalled only after Save returned true without a constraint error.
        OnWritten?.Invoke(new MemoryWriteEvent { Kind = req.Kind, Scope = req.Scope, Type = req.Type, Key = req.Key, Project = req.Project, Source = req.Source, IsNew = true });
        return MemoryWriteOutcome.Created;
    }

    /// <summary>便捷 Fact 入口 — 未指定 scope 时按 project 解析后写入</summary>
    public bool Fact(string key, string content, string? project = null,
        MemoryScope? scope = null, int importance = 5, string source = "agent", string tags = "")
    {

        // A missing scope is resolved from the project alone, with no session, and a null project
        // is stored as empty.
        return Write(new MemoryWriteRequest
        {
            Kind = MemoryKind.Semantic,
            Scope = scope ?? MemoryScopes.Resolve(null, project),
            Project = project ?? "",
            Type = "fact",
            Key = key, Content = content, Importance = importance, Source = source,
            Tags = tags
        });
    }

    /// <summary>便捷偏好入口 — 固定全局、type=preference</summary>
    public bool Preference(string key, string content, int importance = 7, string source = "agent")
    {

        // Preference, Feedback and Soul are always global with no project and differ only in type
        // and default importance (7, 6, 9); blank content is left to WriteWithOutcome to reject.
        return Write(new MemoryWriteRequest
        {
            Kind = MemoryKind.Semantic,
            Scope = MemoryScope.Global, Project = "", Type = "preference",
            Key = key, Content = content, Importance = importance, Source = source
        });
    }

    /// <summary>行为反馈（type=feedback）：被否决/认可的决策 + Why + How to apply</summary>
    public bool Feedback(string key, string content, int importance = 6, string source = "agent")
    {

        return Write(new MemoryWriteRequest
        {
            Kind = MemoryKind.Semantic,
            Scope = MemoryScope.Global, Project = "", Type = "feedback",
            Key = key, Content = content, Importance = importance, Source = source
        });
    }

    /// <summary>写入灵魂记忆（type=soul）— 用户对自己的定义 / 价值观</summary>
    public bool Soul(string key, string content, int importance = 9, string source = "agent")
    {

        return Write(new MemoryWriteRequest
        {
            Kind = MemoryKind.Semantic,
            Scope = MemoryScope.Global, Project = "", Type = "soul",
            Key = key, Content = content, Importance = importance, Source = source
        });
    }

    /// <summary>情景：一段完整经历（发生了什么 + 当时处于什么项目/目标）</summary>
    public bool Episode(string key, string title, string detail, string project,
        string sessionId = "", int importance = 6, string source = "agent")
    {
        if (string.IsNullOrWhiteSpace(detail)) return false;
        // Only the detail is masked before it reaches the episodic store; the key and title are
        // stored as given.
        detail = MemorySensitivity.Scan(detail).Masked;
        _mem.Episodic.Append(key, title, detail, project, sessionId, "episode", importance, source);
        // The event's scope is derived here from session and project, while the episodic store
        // receives them unresolved.
        OnWritten?.Invoke(new MemoryWriteEvent { Kind = MemoryKind.Episodic, Scope = MemoryScopes.Resolve(sessionId, project), Type = "episode", Key = key, Project = project ?? "", Source = source, IsNew = true });
        return true;
    }

    /// <summary>写入方法记忆（type=skill/lesson/workflow/procedural）</summary>
    public bool Skill(string key, string content, string? project = null,
        string type = "skill", int importance = 6, string source = "agent", string tags = "")
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        content = MemorySensitivity.Scan(content).Masked;
        // Tags come from the supplied string or are inferred from the key plus the masked content,
        // by the same rule that semantic writes use.
        _mem.Procedural.Save(key, content, type, project, importance, MemoryTags.Resolve(tags, key + " " + content));
        OnWritten?.Invoke(new MemoryWriteEvent { Kind = MemoryKind.Procedural, Scope = MemoryScopes.Resolve(null, project), Type = type, Key = key, Project = project ?? "", Source = source, IsNew = true });
        return true;
    }

    /// <summary>用户模型画像更新</summary>
    public bool Profile(string dimension, string content, int importance = 7,
        string source = "agent")
    {
        if (string.IsNullOrWhiteSpace(content)) return false;
        content = MemorySensitivity.Scan(content).Masked;
        // The dimension serves as the key in the event, and the profile is always global.
        _mem.UserProfile.Update(dimension, content, importance);
        OnWritten?.Invoke(new MemoryWriteEvent { Kind = MemoryKind.UserModel, Scope = MemoryScope.Global, Type = "profile", Key = dimension, Source = source, IsNew = true });
        return true;
    }

    /// <summary>写入内容查重：同 kind+scope+session+project+key+hash 的未归档行，按 scope 隔离</summary>
    private static long? FindDuplicate(MemoryWriteRequest req, string hash)
    {
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // Every identity column must match, including session and project, so the same fact
            // under another project or session is stored again rather than deduplicated; archived
            // rows are ignored.
            cmd.CommandText = @"SELECT id FROM memories
                    WHERE kind=@k AND scope=@s AND session_id=@sid AND project=@proj
                      AND key=@key AND content_hash=@h AND is_archived=0 LIMIT 1";
            cmd.Parameters.AddWithValue("@k", (int)req.Kind);
            cmd.Parameters.AddWithValue("@s", MemoryEnums.Wire(req.Scope));
            cmd.Parameters.AddWithValue("@sid", req.SessionId);
            cmd.Parameters.AddWithValue("@proj", req.Project);
            cmd.Parameters.AddWithValue("@key", req.Key);
            cmd.Parameters.AddWithValue("@h", hash);
            var result = cmd.ExecuteScalar();
            // ExecuteScalar returns null when no row matches; otherwise the id comes back as a
            // 64-bit integer.
            return result == null ? null : (long)result;
        }
        catch
        {
            // Any database error is treated as no duplicate, which sends the write on to Save.
            return null;
        }
    }

    private static void Touch(long id, int importance)
    {
        try
        {
            using var conn = MemoryDb.Open();
            using var cmd = conn.CreateCommand();
            // MAX keeps importance from dropping: a stored 8 touched with 5 stays 8, and a stored
            // 5 touched with 8 becomes 8.
            cmd.CommandText = @"UPDATE memories SET access_count=access_count+1,
                        importance=MAX(importance,@imp), updated_at=@ua WHERE id=@id";
            cmd.Parameters.AddWithValue("@imp", importance);
            // The timestamp is written in UTC in round-trip ISO 8601 form.
            cmd.Parameters.AddWithValue("@ua", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        catch { }
    }
}
