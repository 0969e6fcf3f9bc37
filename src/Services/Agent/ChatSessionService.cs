/*
 * Stores chat sessions and their messages in a local SQLite database and runs agent turns over
 * them. SendMessageWithAgentAsync sets up a per-turn session scope and permission policy, handles
 * slash commands and automatic skill matching, then hands off to RunAgentTurn. RunAgentTurn builds
 * an AgentRuntime from a scene-pinned, cached tool set, the stored history (or a checkpoint
 * summary plus recent messages) and tuning values, runs it, and in a finally block persists the
 * new messages, any compaction summary and handoff state. Per-session dictionaries cache scene
 * pins, tool sets and permission levels across turns, while pending compaction requests live in a
 * static set shared by every instance. Session titles are generated in the background by a model
 * call after a turn, with a heuristic fallback built from the user's first message, and a startup
 * pass can regenerate old titles once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent.Tools;
using AcademicPaperAssistant.Services.Infrastructure;
using Microsoft.Data.Sqlite;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// Implements IFeatureService, but its real surface is the public session, message, title and
    /// agent-turn methods. Each database method opens its own pooled connection to _dbPath rather
    /// than holding one open.
    /// </summary>
    public class ChatSessionService : IFeatureService
    {
        /// <summary>
        /// Resolved once in the constructor from DataDirConfig. Every query in the class builds the
        /// same pooled connection string from it.
        /// </summary>
        private readonly string _dbPath;

        /// <summary>
        /// AI 服务：优先使用构造函数注入的值，否则从 ProviderRouter 动态获取。
        /// ProviderRouter 延迟初始化，确保 AiProviderFactory.Configure() 在 UI 线程就绪后再取。
        /// </summary>
        private AI.IAiProvider? _aiProvider;
        /// <summary>
        /// Created lazily on the first AiProvider access that finds nothing cached, and never
        /// replaced afterwards.
        /// </summary>
        private AI.ProviderRouter? _router;

        // 当前会话权限策略
        private PermissionPolicy? _currentPolicy;

        // ===== 上一轮指标缓存（供数据飞轮消费）=====
        private string? _lastModelUsed;
        /// <summary>
        /// These metrics are written only by SetLastTurnMetrics and read only in
        /// PersistTurnMessages. PersistTurnMessages runs in RunAgentTurn's finally block, so the
        /// collector receives whatever the most recent SetLastTurnMetrics call stored before that
        /// point.
        /// </summary>
        private long _lastInputTokens;
        private long _lastOutputTokens;
        private long _lastCacheHitTokens;
        private long _lastTtfbMs;
        private long _lastTotalMs;
        private int _lastIterations;
        /// <summary>
        /// Stays null until the first SetLastTurnMetrics call. PersistTurnMessages substitutes an
        /// empty list in that case.
        /// </summary>
        private List<(string name, long latencyMs, bool isError)>? _lastToolCalls;

        /// <summary>
        /// RunAgentTurn compares this with the count of real user messages after each turn. A
        /// generated title is rewritten only when that count equals exactly 3, so the rewrite
        /// normally fires once per session.
        /// </summary>
        private const int ThirdTurnRenameIndex = 3;

        /// <summary>会话标题生成的系统提示词</summary>
        private const string TitleSystemPrompt =
            "你是会话标题生成器。读完对话后给出一个标题，让用户在几十条历史里一眼认出这个会话。要求：\n" +
            "1. 6~14 个汉字的名词短语，概括「在做什么事」，不复述整句原话；\n" +
            "2. 不带任何标点、引号、书名号、冒号前缀、序号、Markdown"
            + "；不要写「关于」「帮我」「标题：」；\n" +
            "3. 保留可辨识的专名：项目名、文件名主干（不含扩展名与路径）、版本号、模型名、学校/期刊名、人名；\n" +
            "4. 用户用什么语言就用什么语言；信息不足时用最具体的主题词，不要编造内容。\n" +
            "只输出标题本身。";

        /// <summary>
        /// 请求压缩（外部入口：触发器 / UI 按钮调用）。
        /// 下一轮 Agent 开始前由运行时消费该请求。
        /// </summary>
        public void RequestCompaction(string sessionId)
        {
            // Blank ids are ignored. Because the store is a set, several requests for the same
            // session collapse into one pending request.
            if (string.IsNullOrWhiteSpace(sessionId)) return;
            // The lock object and the set are static, so a request made through one service
            // instance can be consumed through another.
            lock (_pendingCompactLock) _pendingCompaction.Add(sessionId);
        }

        /// <summary>
        /// 取走待压缩请求（带会话归属）：只有真正使用它的会话消费该请求，
        /// 避免"一个会话压缩、另一个会话误消费"。
        /// </summary>
        public bool ConsumeCompactionRequest(string sessionId)
        {
            // Remove returns true only when the id was present, so a request is consumed exactly
            // once. A second call returns false until RequestCompaction is called again.
            if (string.IsNullOrWhiteSpace(sessionId)) return false;
            lock (_pendingCompactLock) return _pendingCompaction.Remove(sessionId);
        }

        /// <summary>
        /// RunAgentTurn uses this token budget only when a compact summary exists. It decides how
        /// many of the newest messages are loaded after the checkpoint.
        /// </summary>
        private int HistoryTokenBudgetAfterCompaction
        {
            get
            {
                // Both the current and the legacy threshold are read live from the tuning
                // singleton, so a settings change applies on the next turn.
                var tuning = AgentTuningConfig.Instance;
                int compactThreshold = tuning.CompactionThresholdTokens;
                int legacyThreshold = tuning.CompactTokenThreshold;
                try
                {
                    // The AiProvider getter can throw when no provider is available yet. A
                    // provider that reports no context size passes 0 here.
                    return Compaction.CompactionPolicy.ThresholdTokens(AiProvider?.MaxContextTokens ?? 0, compactThreshold, legacyThreshold);
                }
                catch
                {
                    // Retries with 0 as the context size, so a provider failure still yields a
                    // budget computed from the configured thresholds alone.
                    return Compaction.CompactionPolicy.ThresholdTokens(0, compactThreshold, legacyThreshold);
                }
            }
        }

        // ═══ 会话级摘要持久化（压缩结果跨轮复用）═══

        /// <summary>
        /// 读会话已落盘的 handoff 摘要（chat_sessions.compact_summary）。
        /// 兼容存量：旧版压缩结果存成 role=system、带「## 📦 历史对话摘要」首行的消息，
        /// 找不到列值时回退读它。
        /// </summary>
        public string GetCompactSummary(string sessionId)
        {
            // Every failure, including a missing database or column, is swallowed and reported as
            // an empty summary.
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // COALESCE turns a NULL column into '' so the cast to string succeeds. An empty
                // value then falls through to the legacy lookup below.
                cmd.CommandText = "SELECT COALESCE(compact_summary,'') FROM chat_sessions WHERE id = @id";
                cmd.Parameters.AddWithValue("@id", sessionId);
                var summary = cmd.ExecuteScalar() as string;
                // A non-blank column value always wins over any legacy system message.
                if (!string.IsNullOrWhiteSpace(summary)) return summary;

                // The command object is reused, so the old @id parameter must be removed before it
                // is added again.
                cmd.Parameters.Clear();
                // Legacy fallback: the newest system message in the session whose content begins
                // with the summary heading.
                cmd.CommandText = @"SELECT content FROM chat_messages
                                    WHERE session_id=@id AND role='system'
                                      AND content LIKE '## 📦 历史对话摘要%'
                                    ORDER BY id DESC LIMIT 1";
                cmd.Parameters.AddWithValue("@id", sessionId);
                var legacy = cmd.ExecuteScalar() as string;
                // No legacy message either yields "", which RunAgentTurn treats as having no
                // summary.
                if (string.IsNullOrWhiteSpace(legacy)) return "";
                const string marker = "## 📦 历史对话摘要";
                // Removes the heading and the line breaks after it. For example, "## 📦
                // 历史对话摘要\n\nabc" becomes "abc". Any other match is returned trimmed but otherwise
                // unchanged.
                return legacy.StartsWith(marker, StringComparison.Ordinal)
                    ? legacy[marker.Length..].TrimStart('\r', '\n')
                    : legacy.Trim();
            }
            catch { return ""; }
        }

        /// <summary>写回会话摘要。压缩很贵（一次 LLM 调用），每次压缩只写这一处，不往消息表里插系统消息。</summary>
        public void SetCompactSummary(string sessionId, string summary)
        {
            // Blank summaries are skipped, so this method never clears a summary that is already
            // stored.
            if (string.IsNullOrWhiteSpace(summary)) return;
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // An unknown session id updates zero rows, and nothing reports it.
                cmd.CommandText = "UPDATE chat_sessions SET compact_summary = @s WHERE id = @id";
                cmd.Parameters.AddWithValue("@s", summary);
                cmd.Parameters.AddWithValue("@id", sessionId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// 手动压缩入口（/compact 与「整理对话」按钮的执行点）。
        /// 用当前会话历史构建运行时并立即压缩，成功后落盘为会话级摘要。
        /// </summary>
        public async Task<Compaction.CompactionResult> CompactSessionNowAsync(string sessionId, CancellationToken ct = default)
        {
            // Returned for a blank id or a short history. Applied is false, so the caller stores
            // nothing.
            var noop = new Compaction.CompactionResult { SessionId = sessionId, Trigger = "manual", Applied = false };
            if (string.IsNullOrWhiteSpace(sessionId)) return noop;

            // Drafts are excluded, so a half-streamed assistant reply is not compacted into the
            // summary.
            var messages = GetMessages(sessionId, includeDrafts: false);
            // Histories with fewer than four stored messages are returned as a no-op without
            // making any LLM call.
            if (messages.Count < 4) return noop;

            // Uses the full tool catalogue instead of a scene-trimmed set, because there is no
            // user message here to detect a scene from.
            var allTools = ChatAgentToolService.GetToolDefinitions();
            // Unlike RunAgentTurn, this policy does not raise the agent meta-tool to SystemAccess.
            var policy = new PermissionPolicy(GetSessionPermissionLevel(sessionId));
            // The executor reads AiProvider on each call, so a provider swapped mid-compaction is
            // picked up.
            var runtime = new AgentRuntime(AiProvider, allTools,
                (name, input, taskCt) => ChatAgentToolService.ExecuteAsync(name, input, AiProvider, taskCt), policy);
            var session = GetSession(sessionId);
            // A missing session gives an empty system prompt rather than an error.
            runtime.AddSystemPrompt(session?.SystemPrompt ?? "");
            var tuning = AgentTuningConfig.Instance;
            // These four thresholds mirror the ones RunAgentTurn sets, so manual and automatic
            // compaction behave the same.
            runtime.CompactTokenThreshold = tuning.CompactTokenThreshold;
            runtime.ResumeTokenThreshold = tuning.ResumeTokenThreshold;
            runtime.CompactionThresholdTokens = tuning.CompactionThresholdTokens;
            runtime.CompactionRetainTokens = tuning.CompactionRetainTokens;
            // History must be loaded after the system prompt and thresholds are set and before
            // CompactNowAsync runs.
            runtime.LoadHistory(messages);

            // ConfigureAwait(false) lets the continuation run off the UI thread. SetCompactSummary
            // needs no UI context.
            var result = await runtime.CompactNowAsync().ConfigureAwait(false);
            // Only an applied compaction with a non-blank summary is written back. The result is
            // returned to the caller either way.
            if (result.Applied && !string.IsNullOrWhiteSpace(result.Summary))
                SetCompactSummary(sessionId, result.Summary);
            return result;
        }

        /// <summary>
        /// Identifier reported to the feature-service layer.
        /// </summary>
        public string FeatureId => "chat";

        // ===== 标题更新事件 =====
        public event Action<string, string>? OnTitleUpdated;
        /// <summary>全部标题刷新完成（启动一次性回刷后触发，UI 重载会话列表）。</summary>
        public event Action? OnTitlesRefreshed;
        /// <summary>
        /// Raised from RunAgentTurn's handler for runtime permission changes, after the new level
        /// is already cached and written to the database.
        /// </summary>
        public event Action<string, Models.PermissionLevel>? OnSessionPermissionChanged;

        /// <summary>
        /// Resolution order: refresh a cached provider from the service container, return the
        /// cached value, otherwise route through the lazily built router, and fall back to the
        /// factory default.
        /// </summary>
        private AI.IAiProvider AiProvider
        {
            get
            {
                // The resolved provider is cached, but follows the service container, which
                // App.ReapplyProvidersAsync rebuilds with the provider now chosen when the API
                // settings change or the user signs in.
                if (_aiProvider != null && AI.AiProviderFactory.IsConfigured
                    && AppServiceProvider.TryGetService<AI.IAiProvider>() is { } current)
                    _aiProvider = current;
                // Every path that caches a value returns here from then on. The container refresh
                // above runs only once something is cached, so the first resolution always goes
                // through the router or the default.
                if (_aiProvider != null) return _aiProvider;

                // 懒取：第一次进入时创建 Router 并同步默认 provider
                if (_router == null)
                {
                    // Built at most once. If the factory is not configured at that moment, nothing
                    // is registered, and later calls depend on the catch block below.
                    _router = new AI.ProviderRouter();
                    // The default provider is registered under its own Name, so the router has at
                    // least one entry whenever the factory was ready.
                    if (AI.AiProviderFactory.IsConfigured)
                    {
                        var defaultProvider = AI.AiProviderFactory.Default;
                        _router.RegisterProvider(defaultProvider.Name, defaultProvider);
                    }
                }

                try
                {
                    // The routed provider is cached, so the router is consulted only until a
                    // provider has been resolved once.
                    _aiProvider = _router.Route().Provider;
                    return _aiProvider;
                }
                catch (InvalidOperationException)
                {
                    // Router 无可用 provider 时直接用默认
                    if (AI.AiProviderFactory.IsConfigured)
                    {
                        // Fallback when routing finds no provider but the factory has since become
                        // configured.
                        _aiProvider = AI.AiProviderFactory.Default;
                        return _aiProvider;
                    }

                    // The message is meant for the user, and callers such as RunAgentTurn let it
                    // propagate.
                    throw new InvalidOperationException(
                        "AI 服务正在初始化中，请稍后再试。如持续出现此提示，请检查网络连接后重启程序。");
                }
            }
        }
        /// <summary>权限提升确认回调（由 ChatView 设置）</summary>
        public Func<Models.PermissionRequest, Task<Models.PermissionElevationChoice>>? PermissionPrompter { get; set; }

        /// <summary>
        /// 获取当前会话权限级别。
        /// 从内存缓存读取；缺失时从 DB 读取并缓存。
        /// </summary>
        public Models.PermissionLevel GetSessionPermissionLevel(string sessionId)
        {
            // The cache answers first, so a level written to the database by something else is not
            // seen once the session is cached.
            if (_sessionPermissionLevels.TryGetValue(sessionId, out var cached))
                return cached;

            try
            {
                // A session that does not exist gets WorkspaceWrite, and that default is cached
                // like a real value.
                var session = GetSession(sessionId);
                var level = session?.PermissionLevel ?? Models.PermissionLevel.WorkspaceWrite;
                // Only successful reads are cached. After a failed read, the next call tries the
                // database again.
                _sessionPermissionLevels[sessionId] = level;
                return level;
            }
            catch (Exception ex)
            {
                // Logged under a fixed event key before the ReadOnly fallback is returned without
                // caching.
                LoggerService.LogError("perm_db_read_failed", ex);
                // 读取 DB 失败时回退到最严格级别，避免越权
                return Models.PermissionLevel.ReadOnly;
            }
        }

        /// <summary>
        /// 设置当前会话权限级别，并写入 DB + 内存缓存。
        /// </summary>
        public void SetSessionPermissionLevel(string sessionId, Models.PermissionLevel level)
        {
            // The cache is updated before the write, so the new level applies in memory even if
            // the database update fails silently below.
            _sessionPermissionLevels[sessionId] = level;
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE chat_sessions SET permission_level = @lv, updated_at = @ua WHERE id = @id";
                cmd.Parameters.AddWithValue("@lv", (int)level);
                // Also bumps updated_at, which moves the session up in GetSessions, since that
                // query orders by updated_at descending.
                cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
                cmd.Parameters.AddWithValue("@id", sessionId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }
        /// <summary>每会话钉住的场景（首次检测到后固定，后续请求不再漂移）</summary>
        private readonly Dictionary<string, ToolCategory> _sessionScenePins = new(StringComparer.OrdinalIgnoreCase);

        // ★ 缓存每会话的渐进式披露工具集，确保 prompt cache 前缀稳定
        private readonly Dictionary<string, (string Scene, List<ToolDefinition> Tools)> _sessionToolSets = new(StringComparer.OrdinalIgnoreCase);

        // ★ 缓存每会话的权限级别
        private readonly Dictionary<string, PermissionLevel> _sessionPermissionLevels = new();

        /// <summary>当前权限级别（默认 workspace-write）——保留向后兼容，实际值从会话 DB 读取</summary>
        public Models.PermissionLevel CurrentPermissionLevel { get; set; } = Models.PermissionLevel.WorkspaceWrite;

        /// <summary>斜杠命令路由器</summary>
        private readonly SlashCommandRouter _slashRouter = new();

        /// <summary>
        /// Passing null leaves provider resolution to the lazy AiProvider getter.
        /// </summary>
        public ChatSessionService(AI.IAiProvider? aiProvider = null)
        {
            _aiProvider = aiProvider;
            // The parent directory is created first because SQLite does not create missing folders
            // for the database file.
            _dbPath = DataDirConfig.GetPath("chat.db");
            Directory.CreateDirectory(Path.GetDirectoryName(_dbPath)!);
            // InitDatabase runs before the blob sweep below, so the blob_ref column it may add
            // already exists when the sweep queries it.
            InitDatabase();

            // 清理过期的会话级交接文件
            ConversationHandoffService.CleanupStale(30);

            // 清理孤儿 blob：任何消息行都引用的保留，其余的删（含上次启动后用户删的会话）
            try
            {
                // Hashes are compared case-insensitively, so a hash stored in a different letter
                // case still protects its blob.
                var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // A separate connection is opened and disposed before CleanupOrphans runs, so no
                // reader stays open during the file deletes.
                using (var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;"))
                {
                    conn.Open();
                    using var cmd = conn.CreateCommand();
                    // DISTINCT keeps each hash once, even when many messages share a blob.
                    cmd.CommandText = "SELECT DISTINCT blob_ref FROM chat_messages WHERE blob_ref IS NOT NULL";
                    using var rd = cmd.ExecuteReader();
                    while (rd.Read()) if (!rd.IsDBNull(0)) referenced.Add(rd.GetString(0));
                }
                // The predicate returns true for hashes that must be kept. If the query fails, the
                // catch skips the whole sweep, so no blob is deleted.
                BlobStore.CleanupOrphans(h => referenced.Contains(h));
            }
            catch { }
        }

        /// <summary>
        /// Runs on every construction. Each step is idempotent (IF NOT EXISTS, or a column check
        /// before ALTER), and the later blocks are wrapped so that one failure does not stop the
        /// others.
        /// </summary>
        private void InitDatabase()
        {
            // Unlike the later blocks, failures in this part are not caught, so a database that
            // cannot be opened makes the constructor throw.
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // WAL lets readers proceed while a write is in progress, and synchronous=NORMAL cuts
            // fsync calls. The WAL mode is stored in the database file itself.
            cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;";
            cmd.ExecuteNonQuery();

            // 仅创建初始表，不包含任何 ALTER TABLE
            cmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS chat_sessions (
                    id TEXT PRIMARY KEY,
                    title TEXT NOT NULL DEFAULT '新对话',
                    system_prompt TEXT DEFAULT '',
                    active_project TEXT DEFAULT '',
                    permission_level INTEGER DEFAULT 1,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                CREATE TABLE IF NOT EXISTS chat_messages (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    session_id TEXT NOT NULL,
                    role TEXT NOT NULL,
                    content TEXT NOT NULL,
                    tool_call_id TEXT DEFAULT NULL,
                    tool_calls_json TEXT DEFAULT NULL,
                    created_at TEXT NOT NULL,
                    FOREIGN KEY (session_id) REFERENCES chat_sessions(id)
                );
                CREATE INDEX IF NOT EXISTS idx_messages_session
                    ON chat_messages(session_id, id);";
            // Creates both base tables and the (session_id, id) index used by every per-session
            // ordered message query.
            cmd.ExecuteNonQuery();

            // ★ 引用链存储：citation_records 表（EnsureTable 在 CitationRecorder 中）
            CitationRecorder.EnsureTable(conn);

            // 监控审计表：每轮一行，会话/轮次/模型/工具/token/耗时
            using (var cmdTrace = conn.CreateCommand())
            {
                // Audit table filled only by RecordTrace, one row per agent turn.
                cmdTrace.CommandText = @"
                    CREATE TABLE IF NOT EXISTS agent_traces (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        session_id TEXT NOT NULL,
                        trace_id TEXT NOT NULL,
                        model TEXT DEFAULT '',
                        iterations INTEGER DEFAULT 0,
                        tool_calls INTEGER DEFAULT 0,
                        tool_errors INTEGER DEFAULT 0,
                        input_tokens INTEGER DEFAULT 0,
                        output_tokens INTEGER DEFAULT 0,
                        cache_hit_tokens INTEGER DEFAULT 0,
                        total_ms INTEGER DEFAULT 0,
                        was_compressed INTEGER DEFAULT 0,
                        was_truncated INTEGER DEFAULT 0,
                        created_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_traces_session ON agent_traces(session_id, id);
                    CREATE INDEX IF NOT EXISTS idx_traces_trace ON agent_traces(trace_id);";
                // Runs on its own command object so the shared cmd keeps its text for the
                // migration step that follows.
                cmdTrace.ExecuteNonQuery();
            }

            // 迁移：向 chat_sessions 添加缺失列
            MigrateColumns(cmd, "chat_sessions", new[] {
                ("active_project", "TEXT DEFAULT ''"),
                ("permission_level", "INTEGER DEFAULT 0"),
                ("title_source", "TEXT NOT NULL DEFAULT 'auto'"),
                ("compact_summary", "TEXT DEFAULT ''")
            });

            // 迁移：向 chat_messages 添加缺失列
            MigrateColumns(cmd, "chat_messages", new[] {
                ("tool_call_id", "TEXT DEFAULT NULL"),
                ("tool_calls_json", "TEXT DEFAULT NULL"),
                ("is_draft", "INTEGER DEFAULT 0"),
                ("reasoning_content", "TEXT DEFAULT NULL"),
                ("raw_content", "TEXT DEFAULT NULL"),   // ★ 折叠前的原始完整内容
                ("blob_ref", "TEXT DEFAULT NULL"),      // ★ 大内容溢出：正文写 blob 文件，此处存哈希
                ("raw_size", "INTEGER DEFAULT 0")       // ★ raw_content 的原始字符数
            });

            // blob 存储表
            try
            {
                // Created inside its own try so a failure here does not abort startup or the
                // archive step.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS chat_blobs (
                        id TEXT PRIMARY KEY,
                        path TEXT NOT NULL,
                        size INTEGER NOT NULL,
                        created_at TEXT NOT NULL
                    );";
                cmd.ExecuteNonQuery();
            }
            catch { }

            // 归档表
            try
            {
                // Archive rows keep their original ids as the primary key. DeleteSession clears
                // them together with the live messages.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS chat_messages_archive (
                        id INTEGER PRIMARY KEY,
                        session_id TEXT NOT NULL,
                        role TEXT NOT NULL,
                        content TEXT NOT NULL,
                        tool_call_id TEXT DEFAULT NULL,
                        tool_calls_json TEXT DEFAULT NULL,
                        created_at TEXT NOT NULL,
                        archived_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_archive_session
                        ON chat_messages_archive(session_id, id);";
                cmd.ExecuteNonQuery();
            }
            catch { }

            // 清理重复的用户消息（同一会话同一内容同一时间，仅保留最早一条）
            try
            {
                // For user rows only, numbers duplicates within each (session, role, content,
                // created_at) group in id order and deletes all but the first. For example, ids 10
                // and 11 with the same text and timestamp leave only 10. Timestamps are ISO "o"
                // strings, so only identical ticks count as duplicates.
                cmd.CommandText = @"DELETE FROM chat_messages WHERE id IN (
                    SELECT id FROM (
                        SELECT id, ROW_NUMBER() OVER (PARTITION BY session_id, role, content, created_at ORDER BY id) AS rn
                        FROM chat_messages WHERE role = 'user'
                    ) WHERE rn > 1)";
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// 请使用 <see cref="SendMessageWithAgentAsync"/>（支持工具调用、权限控制和 Agent 循环）。
        /// 此方法仅做纯文本对话，不支持任何工具调用和权限管理。
        /// </summary>
        [Obsolete("请使用 SendMessageWithAgentAsync（支持工具/权限/Agent循环），此方法将在后续版本移除")]
        public async Task<string> SendMessageStreamingAsync(
            string sessionId, string userMessage, Action<string> onChunk, CancellationToken ct = default)
        {
            // A null callback becomes a no-op so the streaming lambda can call it unconditionally.
            if (onChunk == null) onChunk = _ => { };

            // 保存用户消息
            var userMsg = new Models.ChatMessage
            {
                SessionId = sessionId,
                Role = "user",
                Content = userMessage
            };
            // Saved before the history is loaded, so the history sent to the model already ends
            // with this message.
            SaveMessage(userMsg);

            // 加载完整历史
            var history = GetMessages(sessionId);
            // The session is read only for its system prompt. A missing session simply sends no
            // system message.
            var session = GetSession(sessionId);

            // 构建 AI 消息
            var messages = new List<AiMessage>();
            // A blank system prompt is left out instead of being sent as an empty system message.
            if (!string.IsNullOrWhiteSpace(session?.SystemPrompt))
            {
                messages.Add(new AiMessage { Role = "system", Content = session.SystemPrompt });
            }
            // Only role and content are forwarded. Tool calls, reasoning and raw content in stored
            // messages are not sent.
            foreach (var msg in history)
            {
                messages.Add(new AiMessage { Role = msg.Role, Content = msg.Content });
            }

            // Fixed sampling settings with no tool definitions, so the model can only answer in
            // plain text.
            var request = new AiRequest
            {
                Messages = messages,
                Temperature = 0.7,
                MaxTokens = 8000
            };

            // Collects the full reply so it can be saved as one assistant message after streaming
            // ends.
            string accumulated = "";
            // If streaming throws or is cancelled, the method exits here. Only the user message
            // stays saved and no title is generated.
            await AiProvider.SendStreamingAsync(request,
                chunk =>
                {
                    // Each chunk is appended before being forwarded, so the saved reply matches
                    // exactly what the UI received.
                    accumulated += chunk;
                    onChunk(chunk);
                }, ct);

            // 保存 AI 回复
            var assistantMsg = new Models.ChatMessage
            {
                SessionId = sessionId,
                Role = "assistant",
                Content = accumulated
            };
            // Saved only after the stream completes, so there is never a partial assistant row
            // from this path.
            SaveMessage(assistantMsg);

            // 自动更新标题（第一轮对话结束后）
            if (history.Count <= 1)
            {
                // The history was read after the user message was saved, so a count of at most one
                // means this was the session's first exchange.
                var firstSession = GetSession(sessionId);
                // Only auto titles that are empty or still the default placeholder are replaced. A
                // manual title is never touched.
                if (firstSession != null && firstSession.TitleSource != "manual" &&
                    (string.IsNullOrEmpty(firstSession.Title) || firstSession.Title == "新对话"))
                {
                    // Awaited on this path, so the caller waits for title generation, unlike the
                    // fire-and-forget call in RunAgentTurn.
                    await TryRenameFromSeedAsync(sessionId, BuildTitleSeed(userMessage, accumulated), userMessage);
                }
            }

            // Returns the concatenated stream, which is also what was persisted.
            return accumulated;
        }

        /// <summary>带 Agent 工具能力的流式发送</summary>
        public async Task<Models.TurnResult> SendMessageWithAgentAsync(
            string sessionId, string userMessage, string systemPrompt, Action<string> onChunk, Action<string>? onReasoningChunk = null,
            Action<string>? onToolStatus = null,
            CancellationToken ct = default, bool persistUserMessage = true)
        {
            // Only the reasoning callback gets a no-op default here. The chunk callback is
            // defaulted later inside RunAgentTurn.
            if (onReasoningChunk == null) onReasoningChunk = _ => { };
            // ★ 建立 agent 活动范围
            using var _turnActivity = AgentActivity.BeginTurn();

            // 按会话权限建立本轮策略；agent 元工具单独提级到 SystemAccess
            var permLevel = GetSessionPermissionLevel(sessionId);
            // The session's active_project value decides below whether a temporary write base is
            // used.
            var workspacePath = GetSessionProject(sessionId);
            // Base policy from the session's stored level. The agent meta-tool is then raised to
            // SystemAccess for this turn.
            var turnPolicy = new PermissionPolicy(permLevel);
            turnPolicy = turnPolicy.WithTool("agent", PermissionLevel.SystemAccess);
            // Sets the ambient scope that tools read during the turn. The finally block clears it
            // whatever path returns. A temp write base is set only when no project is bound.
            SessionContext.Current = new SessionScope
            {
                SessionId = sessionId,
                ActiveProjectName = string.IsNullOrWhiteSpace(workspacePath) ? null : workspacePath,
                TempWriteBase = string.IsNullOrWhiteSpace(workspacePath)
                    ? Services.Features.WorkspaceService.GetSessionTempWriteBase(sessionId) : null,
                PermissionPolicy = turnPolicy,
                Unattended = SessionContext.CurrentUnattended
            };
            // Everything from here runs inside the scope, and the finally block resets it even
            // when a slash command or the agent throws.
            try

            {
                // === 斜杠命令拦截 ===
                _slashRouter.RegisterSkillCommands();
                // Skill commands are registered again on every call, so newly installed skills
                // become slash commands without a restart.
                var slashResult = await _slashRouter.ExecuteAsync(userMessage, this);
                // A handled command never reaches skill matching or project tracking below.
                if (slashResult.Handled)
                {
                    if (slashResult.Message != null)
                        onChunk(slashResult.Message);

                    // When the command asks for a model turn, its Message becomes the user text
                    // that RunAgentTurn saves and sends.
                    if (slashResult.ShouldSendToAi)
                    {
                        // /skill-name 激活后，用激活提示词替换 systemPrompt + 应用 allowed-tools
                        if (slashResult.ActivateSkill != null)
                        {
                            // A returned prompt that starts with "未找到" means activation failed.
                            // The code then falls through to a normal turn with the original
                            // system prompt.
                            var activationPrompt = SkillRegistry.ActivateSkillAndApplyAllowlist(slashResult.ActivateSkill);
                            if (!activationPrompt.StartsWith("未找到"))
                            {
                                // External MCP activation runs in the background, and its errors
                                // are swallowed, so the turn never waits for it or fails because
                                // of it.
                                _ = Task.Run(async () =>
                                {
                                    try { await Services.MCP.ExternalMcpManager.Instance.ActivateForSkillAsync(slashResult.ActivateSkill); }
                                    catch { }
                                });
                                var skillSystemPrompt = systemPrompt + "\n\n" + activationPrompt;
                                // The skill's allowed-tools list is passed explicitly, so
                                // RunAgentTurn adds those tools to the scene set.
                                return await RunAgentTurn(sessionId, slashResult.Message!, skillSystemPrompt, onChunk, onReasoningChunk, onToolStatus, ct, SkillRegistry.LastActivatedAllowedTools, persistUserMessage);
                            }
                        }
                        // Reached when the command wants a model turn but activates no skill, or
                        // activation failed.
                        return await RunAgentTurn(sessionId, slashResult.Message!, systemPrompt, onChunk, onReasoningChunk, onToolStatus, ct, persistUserMessage: persistUserMessage);
                    }
                    // Handled without the model: the command text, or "", is the whole result, and
                    // nothing is persisted on this path.
                    return new Models.TurnResult { FinalContent = slashResult.Message ?? "" };
                }

                // === 自动技能匹配：判断用户意图是否匹配已安装技能 ===
                var projectName = GetSessionProject(sessionId);
                // Matching uses both the message and the session's project.
                var skillMatches = await SkillMatcher.MatchAsync(userMessage, projectName);

                // ★ 评测/测试性用语不自动激活技能
                if (!IsToolTestMessage(userMessage) && skillMatches.Count > 0)
                {
                    // Only the first match is considered. Lower-ranked matches are ignored.
                    var topMatch = skillMatches[0];
                    // Confidence must be strictly above 0.7 to activate a skill automatically.
                    if (topMatch.Confidence > 0.7)
                    {
                        // Same activation and failure check as the slash-command path above.
                        var activationPrompt = SkillRegistry.ActivateSkillAndApplyAllowlist(topMatch.SkillName);
                        if (!activationPrompt.StartsWith("未找到"))
                        {
                            _ = Task.Run(async () =>
                            {
                                try { await Services.MCP.ExternalMcpManager.Instance.ActivateForSkillAsync(topMatch.SkillName); }
                                catch { }
                            });

                            // The activation notice is streamed to the UI before the agent starts,
                            // so it appears at the top of the reply.
                            var autoMessage = SkillMatcher.GetAutoActivateMessage(topMatch.SkillName);
                            onChunk($"{autoMessage}\n\n");

                            var matchedSystemPrompt = systemPrompt + "\n\n" + activationPrompt;
                            // Runs with the original user text, not a command message. The
                            // activated skill's allowed tools come from the registry.
                            return await RunAgentTurn(sessionId, userMessage, matchedSystemPrompt, onChunk, onReasoningChunk, onToolStatus, ct, SkillRegistry.LastActivatedAllowedTools, persistUserMessage);
                        }
                    }
                    else if (topMatch.Confidence >= 1.0 && SkillMatcher.ShouldSuggest(topMatch.SkillName))
                    {
                        var suggestion = SkillMatcher.GetSuggestionMessage(topMatch.SkillName);
                        onChunk(suggestion);
                    }
                }

                // === 智能项目推荐（技能匹配之后、AI 执行之前）===
                // ★ 跟踪本轮对话用于项目推荐
                var sessionTrackingName = Services.Features.WorkspaceService.ActiveProjectName;
                // The raw user message is passed as the tracking snippet.
                var sessionSnip = userMessage;
                // The skill list is taken from the slash result, and that result was not handled
                // if execution reaches this line.
                var sessionSkills = slashResult.ActivateSkill != null
                    ? new List<string> { slashResult.ActivateSkill }
                    : new List<string>();
                // Tracking is recorded before the turn runs, so it happens even if the turn later
                // fails.
                ProjectRecommender.TrackSession(sessionTrackingName, sessionSnip, sessionSkills);

                // The ordinary path: no skill was activated, or activation failed.
                var toolTurn = await RunAgentTurn(sessionId, userMessage, systemPrompt, onChunk, onReasoningChunk, onToolStatus, ct, persistUserMessage: persistUserMessage);

                // ★ AI 生成了成品文件后，发布到黑板
                if (!ct.IsCancellationRequested && !string.IsNullOrWhiteSpace(toolTurn.FinalContent))
                {
                    // A turn is publishable when it was not cancelled, produced text, and either
                    // succeeded with a tool or wrote more than 200 characters.
                    var hasSuccessfulTool = toolTurn.ToolCallRecords.Any(r => !r.IsError);
                    if (hasSuccessfulTool || toolTurn.FinalContent.Length > 200)
                    {
                        // Only successful fs_write or fs_section calls actually trigger a publish.
                        if (toolTurn.ToolCallRecords.Any(r => !r.IsError && (r.ToolName == "fs_write" || r.ToolName == "fs_section")))
                        {
                            // The outputs of up to three successful write calls are joined into
                            // the message.
                            var generatedFiles = toolTurn.ToolCallRecords
                                .Where(r => !r.IsError && (r.ToolName == "fs_write" || r.ToolName == "fs_section"))
                                .Select(r => r.Output).Where(o => !string.IsNullOrWhiteSpace(o)).Take(3);
                            // Published as a Result entry under the task_completed topic, with
                            // chat_agent as the source.
                            BlackboardService.Instance.Publish("task_completed",
                                $"Agent 生成了文件: {string.Join(", ", generatedFiles)}", "chat_agent", BlackboardEntryType.Result);
                        }
                    }
                }

                // The turn result is returned unchanged. Publishing only adds a side effect.
                return toolTurn;
            }
            finally
            {
                // Cleared even when an exception propagates, so the next turn cannot inherit this
                // session's scope or policy.
                SessionContext.Current = null;
            }
        }

        // ★ RunAgentTurn：构建运行时并执行一轮 Agent 对话
        private async Task<Models.TurnResult> RunAgentTurn(
            string sessionId, string userMessage, string systemPrompt,
            Action<string> onChunk, Action<string>? onReasoningChunk, Action<string>? onToolStatus,
            CancellationToken ct,
            string[]? allowedTools = null,
            bool persistUserMessage = true)
        {
            // Defaults here cover callers that reach RunAgentTurn with null callbacks.
            if (onChunk == null) onChunk = _ => { };
            if (onReasoningChunk == null) onReasoningChunk = _ => { };
            // ★ 设置会话 ID（handoff 状态文件隔离，确保多会话不会串话）
            ConversationHandoffService.CurrentSessionId = sessionId;

            // 保存用户消息
            if (persistUserMessage)
            {
                // Skipped when the caller has already stored the message, for example through
                // AppendUserMessage.
                var userMsg = new Models.ChatMessage
                {
                    SessionId = sessionId,
                    Role = "user",
                    Content = userMessage
                };
                // The message is written before any model call, so it survives a failed turn.
                SaveMessage(userMsg);
            }

            // ★ 注入活跃项目上下文
            var activeProject = SessionContext.CurrentProjectName;
            // The project name comes from the scope set in SendMessageWithAgentAsync and is
            // appended to the system prompt as plain instructions.
            if (!string.IsNullOrWhiteSpace(activeProject))
            {
                systemPrompt += $"\n\n## 当前活跃项目\n" +
                    $"当前项目：**{activeProject}**\n" +
                    $"相对路径的 fs_* 文件操作会自动在项目目录 `{activeProject}/` 下进行。\n" +
                    $"如需在项目外操作，请使用绝对路径。\n" +
                    $"使用 project(action=list) 查看所有项目，project(action=switch) 切换项目，project(action=create) 创建新项目。";
            }
            else
            {
                // Without a project, the prompt gets one of two blocks depending on whether a
                // temporary write base is set.
                var tempBase = Services.Features.WorkspaceService.CurrentTempWriteBase;
                systemPrompt += !string.IsNullOrWhiteSpace(tempBase)
                    ? "\n\n## 文件归属（本会话未绑定项目）\n" +
                      "本会话已确认临时归属目录：`" + tempBase + "`，相对路径的读写以此为基准。\n" +
                      "若用户希望改为正式项目，用 project(action=create|switch) 绑定；绑定后临时归属自动失效。\n" +
                      "读取、整理工作区既有文件请用绝对路径。"
                    : "\n\n## 文件归属（本会话未绑定项目）\n" +
                      "未绑定项目时，禁止在工作区根新建文件或顶层目录：fs_write / fs_mkdir / fs_merge 等会被拦截。\n" +
                      "被拦截后用 tool_ask_user 询问用户文件归属，三个选项：现有项目（project(action=switch)）、"
                    + "新建项目（project(action=create)）、临时目录（fs_set_temp_base，路径约定在 _temp/ 下）。\n" +
                      "读取与整理既有文件不受限制（可用绝对路径）。";
            }

            // Resolved once per turn. After the first detection, the session keeps the same scene
            // unless pinning is disabled.
            var sceneHint = ResolveStickyScene(sessionId, userMessage);

            // 场景钉住提示：让模型知晓其已钉住场景，不必自行推断
            var sceneLine = new System.Text.StringBuilder();
            // General, or no scene at all, produces no hint line.
            if (sceneHint.HasValue && sceneHint.Value != ToolCategory.General)
            {
                // Known scenes get a Chinese label for the prompt. Any other value uses its enum
                // name.
                var cat = sceneHint.Value switch
                {
                    ToolCategory.Writing => "写作",
                    ToolCategory.Review => "评审",
                    ToolCategory.Format => "格式转换",
                    ToolCategory.Diagram => "图表",
                    ToolCategory.System => "系统管理",
                    _ => sceneHint.Value.ToString()
                };
                // The hint is kept in a separate builder and added to the user-turn suffix later,
                // not to the system prompt.
                sceneLine.AppendLine("【运行时提示 · 非用户输入】");
                sceneLine.AppendLine($"当前会话按 **{cat}** 场景钉住，已激活对应场景工具。如需其他场景工具，请使用 `find_tools` 按关键词查找。");
            }

            // 有会话摘要则模型只见「摘要 + 预算内的最近消息」
            var compactSummary = GetCompactSummary(sessionId);
            // Chosen below: the full history, or the budgeted tail behind a checkpoint.
            List<Models.ChatMessage> messages;
            // An empty summary means the session was never compacted, so every non-draft message
            // is loaded.
            if (string.IsNullOrWhiteSpace(compactSummary))
            {
                // Drafts are excluded by GetMessages' default.
                messages = GetMessages(sessionId);
            }
            else
            {
                // With a summary, only the newest messages that fit the budget are loaded. Older
                // turns are represented only by the checkpoint.
                messages = GetMessagesByTokenBudget(sessionId, HistoryTokenBudgetAfterCompaction, includeDrafts: false);
                // The checkpoint is inserted as the first message with role user, ahead of the
                // loaded tail.
                messages.Insert(0, new Models.ChatMessage
                {
                    SessionId = sessionId,
                    Role = "user",
                    Content = Compaction.SummaryCompactor.BuildCheckpointContent(compactSummary),
                    CreatedAt = System.DateTime.Now,
                });
            }


            // The scene-trimmed tool list is modified below with Add, so it must be a fresh list.
            var tools = ChatAgentToolService.GetToolDefinitionsForScene(sceneHint);

            // ★★ 技能激活后把 allowed-tools 并入场景裁剪结果
            var activeAllowed = allowedTools ?? SkillRegistry.LastActivatedAllowedTools;
            // An explicit allowed-tools argument takes precedence over the registry's last
            // activated list.
            if (activeAllowed != null && activeAllowed.Length > 0)
            {
                // Normalized names are matched together with the stripped base names built next.
                var allowedNames = ToolCatalog.Instance.NormalizeNames(activeAllowed);
                // 容错：去掉 tool_ 前缀后的基础名也并入
                var baseNames = new HashSet<string>(
                    activeAllowed.Select(n => n.StartsWith("tool_", StringComparison.OrdinalIgnoreCase)
                        ? n[5..] : n),
                    StringComparer.OrdinalIgnoreCase);
                // Names already in the scene set, so each tool is added at most once.
                var included = new HashSet<string>(
                    tools.Select(t => t.Function?.Name ?? "").Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
                // Scans the full catalogue. A tool whose name matches either form is added. For
                // example, an allowed "tool_fs_read" also admits a tool named "fs_read".
                foreach (var tool in ChatAgentToolService.GetToolDefinitions())
                {
                    var name = tool.Function?.Name;
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    if (!allowedNames.Contains(name) && !baseNames.Contains(name)) continue;
                    // HashSet.Add returns false for names already present, which prevents
                    // duplicate definitions.
                    if (included.Add(name)) tools.Add(tool);
                }
            }

            // 不向根对话暴露 edit_diagram
            tools = tools.Where(t => t.Function.Name != "edit_diagram").ToList();

            // ★ 缓存工具集，确保跨轮次 prompt cache 前缀稳定
            var toolSetKey = $"{sceneHint}|{string.Join(",", (activeAllowed ?? System.Array.Empty<string>()).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))}";
            // The cache key is the scene plus the sorted allowed list, for example
            // "Writing|fs_read,fs_write". When it matches the cached key, the cached list replaces
            // the freshly built one, so the tool block stays identical across turns.
            lock (_sessionToolSets)
            {
                if (_sessionToolSets.TryGetValue(sessionId, out var cached) && cached.Scene == toolSetKey)
                {
                    // A copy is handed to the runtime so changes it makes cannot alter the cached
                    // list.
                    tools = new List<ToolDefinition>(cached.Tools);
                }
                else
                {
                    // A new key replaces the session's entry, so only the latest tool set is kept
                    // per session.
                    _sessionToolSets[sessionId] = (toolSetKey, new List<ToolDefinition>(tools));
                }
            }

            // 从会话读取当前权限
            var currentPolicy = GetSessionPermissionLevel(sessionId);
            // Rebuilt from the same stored level as the caller's scope policy, including the agent
            // elevation. This is the instance the runtime enforces.
            var policy = new PermissionPolicy(currentPolicy).WithTool("agent", PermissionLevel.SystemAccess);

            // Kept so SetPermissionLevel can change the policy while a turn is running. It belongs
            // to the most recent turn, whatever its session.
            _currentPolicy = policy;
            // Mirrors the runtime's starting level into the legacy public property.
            CurrentPermissionLevel = policy.CurrentLevel;

            // The tool executor reads AiProvider on each call, as in CompactSessionNowAsync.
            var runtime = new AgentRuntime(AiProvider, tools,
                async (name, input, toolCt) => await ChatAgentToolService.ExecuteAsync(name, input, AiProvider, toolCt),
                policy);

            // ★ 场景钉住：本会话内轮次不漂移
            runtime.PinnedScene = sceneHint;

            // 注入当前权限变化事件
            runtime.OnPermissionLevelChanged += (newLevel) =>
            {
                // A level change requested inside the runtime is pushed to the legacy property,
                // the cache, the database, and finally the event, in that order.
                CurrentPermissionLevel = newLevel;
                _sessionPermissionLevels[sessionId] = newLevel;
                SetSessionPermissionLevel(sessionId, newLevel);
                OnSessionPermissionChanged?.Invoke(sessionId, newLevel);
            };

            // 轮次计数
            int userTurn = CountUserMessages(sessionId);

            // 上一轮已交付汇总型答复 → 本轮提示只补差异，除非用户明确要求重发
            var lastDelivery = DeliveryLedger.GetLast(sessionId);
            // The ledger stores the user-message count at delivery. The count now includes this
            // turn's message, so Turn == userTurn - 1 means the delivery came from the previous
            // turn. For example, a delivery recorded at 2 matches when the count is 3.
            if (lastDelivery != null && lastDelivery.Turn == userTurn - 1 && DeliveryAudit.IsSummaryLike(lastDelivery.Content))
            {
                // The explicit-repeat check decides both the hint wording and whether duplicates
                // are folded.
                bool explicitRepeat = DeliveryAudit.IsExplicitRepeatRequest(userMessage);
                sceneLine.AppendLine("【上一轮已交付 · 非用户输入】");
                // Gives the model the previous reply's length and first line so it can avoid
                // re-sending the same summary.
                sceneLine.AppendLine($"上一轮已完整交付过 {lastDelivery.CharCount} 字的汇总，首行是：「{lastDelivery.Head}」。"
                    + (explicitRepeat
                        ? "用户本轮明确要求重发，可以原样再交付一次。"
                        : "本轮只补差异、缺项或用户新问的部分；禁止把同一份汇总/表格整份重发。若没有新内容，一句话说明「上一轮已交付，本轮无新增」即可。"));
                // The previous content is handed to the runtime, and folding is disabled when the
                // user explicitly asked for a repeat.
                runtime.PreviousDeliveredContent = lastDelivery.Content;
                runtime.FoldDuplicateDelivery = !explicitRepeat;
            }

            // 组装本轮上下文
            var ctxRules = Services.Agent.SystemPrompts.BuildWorkspaceRule(
                Models.PermissionDisplayMeta.GetName(currentPolicy), (int)currentPolicy,
                Services.Features.WorkspaceService.GetWorkspaceDir(),
                Services.Infrastructure.TempFileManager.TempDir);
            // Collects the system prompt, project, workspace rules, history length and scene into
            // the base prompt, the variable prompt, prompt sections and the user-turn suffix used
            // below.
            var ctx = ContextAssembler.Assemble(
                new ContextRequest(
                    sessionId, userMessage, systemPrompt, activeProject, ctxRules,
                    messages.Count, sceneHint));

            // 易变数据进本轮用户消息后缀，不入 System 前缀
            var userTurnSuffix = ctx.UserTurnSuffix;
            // 场景提示也在本轮用户消息后缀尾部
            var head = sceneLine.ToString().Trim();
            // The scene and delivery hints go after the assembler's suffix, separated by a blank
            // line.
            if (head.Length > 0)
            {
                // If the assembler produced no suffix, the hints become the whole suffix.
                userTurnSuffix = string.IsNullOrWhiteSpace(userTurnSuffix) ? head : userTurnSuffix + "\n\n" + head;
            }
            // Left unset when there is nothing to append.
            if (!string.IsNullOrWhiteSpace(userTurnSuffix))
                runtime.UserTurnMemorySuffix = userTurnSuffix;

            // Sections and scene are passed through from the assembler unchanged.
            runtime.PromptSections = ctx.PromptSections;
            runtime.PromptScene = ctx.Scene;

            // ★ 设置运行时会话 ID（供 ConversationHandoffService 使用）
            Services.Agent.ConversationHandoffService.SetSessionId(sessionId);
            // The base prompt is added before the variable prompt.
            runtime.AddSystemPrompt(ctx.BasePrompt);
            // The per-turn parts go in a separate, later system prompt.
            runtime.AddSystemPrompt(ctx.VariablePrompt);

            // 技能白名单
            if (allowedTools != null && allowedTools.Length > 0)
            {
                // The skill allowlist is applied only when it was passed explicitly, not when it
                // came from the registry fallback.
                runtime.SetActiveSkillTools(allowedTools);
            }

            // 加载历史消息
            runtime.LoadHistory(messages);

            // ★ 消费压缩请求——只有真正用它的会话才拿走（带会话归属）
            runtime.ForceCompactNextTurn = ConsumeCompactionRequest(sessionId);

            // 所有数值可调参数从 AgentTuningConfig 实时取
            var tuning = AgentTuningConfig.Instance;
            // All limits are read from the tuning singleton on every turn, so changed settings
            // apply without a restart.
            runtime.MaxIterations = tuning.MaxIterations;
            runtime.MaxBudgetTokens = tuning.MaxBudgetTokens;
            // HardBudgetStop decides whether MaxBudgetTokens is enforced.
            runtime.EnforceBudgetLimit = tuning.HardBudgetStop;
            // The same four compaction thresholds as CompactSessionNowAsync.
            runtime.CompactTokenThreshold = tuning.CompactTokenThreshold;
            runtime.ResumeTokenThreshold = tuning.ResumeTokenThreshold;
            runtime.CompactionThresholdTokens = tuning.CompactionThresholdTokens;
            runtime.CompactionRetainTokens = tuning.CompactionRetainTokens;

            // 工具执行状态回调（供 UI 显示）
            if (onToolStatus != null)
            {
                // The UI callback is attached before the internal tracker below.
                runtime.OnToolStatus += onToolStatus;
            }

            // ★ 新分段开始回调
            if (onToolStatus != null)
            {
                // Each new iteration is sent to the UI as "segment:<seq>:<ts>".
                runtime.OnIterationStart += (seq, ts) =>
                {
                    onToolStatus($"segment:{seq}:{ts}");
                };
            }

            // 跟踪已执行工具 → 更新 ConversationHandoffService
            var trackedTools = new HashSet<string>();
            // Always attached, even without a UI callback. It parses "tool:done:<name>…" statuses
            // and records the third field. For example, "tool:done:fs_read:ok" records fs_read.
            runtime.OnToolStatus += (status) =>
            {
                if (status.StartsWith("tool:done:"))
                {
                    // Split on ':' means a name is taken only when at least three fields exist.
                    var parts = status.Split(':');
                    if (parts.Length >= 3) trackedTools.Add(parts[2]);
                }
            };

            // ★ TodoList 更新回调：将 Todo 列表推送到 UI（序列化为 "todo:{JSON}" 格式）
            if (onToolStatus != null)
            {
                runtime.OnTodoUpdated += (todos) =>
                {
                    try
                    {
                        var json = System.Text.Json.JsonSerializer.Serialize(todos);
                        onToolStatus($"todo:{json}");
                    }
                    catch { }
                };
            }

            // Generated after the history is loaded, so sub-agents started from this scope see a
            // summary of the current context.
            SessionContext.EnsureScope().ParentContextSummary = runtime.GenerateContextSummary();

            Models.TurnResult turnResult;
            try
            {
                // The permission prompter set by the view is passed in, so elevation requests
                // reach the user during the turn.
                turnResult = await runtime.RunTurnAsync(userMessage, onChunk, onReasoningChunk, PermissionPrompter, ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs even on cancellation or an exception, so everything produced before an
                // interruption is saved. MarkAllPersisted follows so the same messages are not
                // written twice.
                PersistTurnMessages(sessionId, runtime.GetNewMessages());
                runtime.MarkAllPersisted();

                // 会话摘要落盘：压缩是一次付费 LLM 调用，结果必须跨轮存活
                var produced = runtime.LastCompactSummary;
                // Any summary produced by automatic compaction in this turn is stored, so the next
                // turn can load the checkpoint instead of the full history.
                if (!string.IsNullOrWhiteSpace(produced)) SetCompactSummary(sessionId, produced);

                // 持久化本轮累积的 ResearchNotes
                Services.Agent.ConversationHandoffService.SaveResearchNotes(runtime.TakeResearchNotes());

                // 上报本轮实际使用的工具
                foreach (var toolName in trackedTools)
                {
                    // Only tools seen in tool:done statuses are reported.
                    Services.Agent.ConversationHandoffService.TrackToolUsage(toolName);
                }

                // 从运行时消息中补全 handoff
                ExtractAndUpdateHandoff(sessionId, runtime);
            }

            // Reached only when RunTurnAsync returned. If it threw, the finally block ran and the
            // exception propagates to the caller.
            var finalContent = turnResult.FinalContent;

            // Read after persistence, so the title logic sees the current title source.
            var session = GetSession(sessionId);
            // This count becomes the ledger turn that the previous-delivery check compares with on
            // the next turn.
            int userMessageCount = CountUserMessages(sessionId);

            // 成功交付的汇总型回答入台账
            if (!turnResult.WasTruncated && !turnResult.Aborted && !string.IsNullOrWhiteSpace(turnResult.FinalContent)
                && !turnResult.DuplicateOfPrevious && DeliveryAudit.IsSummaryLike(turnResult.FinalContent))
                DeliveryLedger.Record(sessionId, turnResult.FinalContent, userMessageCount);

            // 不碰用户手改过的标题
            if (session != null && session.TitleSource != "manual")
            {
                // First-turn naming is fire-and-forget, so the caller is not delayed.
                // RequestTitleAsync catches model errors itself.
                if (string.IsNullOrEmpty(session.Title) || session.Title == "新对话")
                {
                    // 首轮：生成标题
                    _ = TryRenameFromSeedAsync(sessionId, BuildTitleSeed(userMessage, finalContent ?? ""), userMessage);
                }
                else if (session.TitleSource == "generated" && userMessageCount == ThirdTurnRenameIndex)
                {
                    // ★ 第 3 轮素材更丰富，只覆盖我们自己生成过的标题
                    _ = TryRenameFromSeedAsync(sessionId, BuildConversationSeed(sessionId), userMessage, allowFallback: false);
                }
            }

            // The runtime's result is returned unchanged. Ledger and title work are side effects
            // only.
            return turnResult;
        }

        /// <summary>评测/测试性用语命中判定。</summary>
        internal static bool IsToolTestMessage(string message)
        {
            // Each phrase is matched as a plain substring anywhere in the message.
            if (string.IsNullOrWhiteSpace(message)) return false;
            return message.Contains("回归测试", StringComparison.OrdinalIgnoreCase)
                || message.Contains("复测", StringComparison.OrdinalIgnoreCase)
                || message.Contains("工具链测试", StringComparison.OrdinalIgnoreCase)
                || message.Contains("工具测试", StringComparison.OrdinalIgnoreCase)
                || message.Contains("不要激活技能", StringComparison.OrdinalIgnoreCase)
                || message.Contains("禁用技能", StringComparison.OrdinalIgnoreCase)
                || message.Contains("仅测试工具", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 解析本轮应使用的场景：每会话钉住——
        /// 已钉住的场景保持不变；首次检测到场景时钉住。
        /// 通过环境变量 <c>AP_PIN_SESSION_SCENE=0</c> 可关闭钉住（回到每轮重检测）。
        /// </summary>
        private ToolCategory? ResolveStickyScene(string sessionId, string userMessage)
        {
            // Detection runs on every call, even when the session is already pinned and the result
            // will be ignored.
            var detected = ToolExposureConfig.DetectScene(userMessage);
            // Without a session id there is nothing to pin, so the detected scene is used for this
            // turn only.
            if (string.IsNullOrWhiteSpace(sessionId)) return detected;
            // The environment variable is read on each call, so it can be toggled without a
            // restart.
            if (string.Equals(Environment.GetEnvironmentVariable("AP_PIN_SESSION_SCENE"), "0", StringComparison.OrdinalIgnoreCase))
                return detected;

            // Locked because turns for different sessions may resolve scenes at the same time.
            lock (_sessionScenePins)
            {
                // A pinned scene wins over whatever this message would detect.
                if (_sessionScenePins.TryGetValue(sessionId, out var pinned))
                    return pinned;
                // Only a non-null detection is pinned. Messages with no scene leave the session
                // unpinned, so a later message can still pin it.
                if (detected.HasValue) _sessionScenePins[sessionId] = detected.Value;
                return detected;
            }
        }

        /// <summary>设置会话权限级别（统一接口）</summary>
        public void SetPermissionLevel(string sessionId, Models.PermissionLevel level)
        {
            // Writes the legacy property, then the session cache and database.
            CurrentPermissionLevel = level;
            SetSessionPermissionLevel(sessionId, level);

            // Also changes the policy of the most recently started turn, so a running runtime sees
            // the new level.
            if (_currentPolicy != null)
                _currentPolicy.SetLevel(level);
        }

        /// <summary>IFeatureService 兼容执行入口</summary>
        public Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            // A readiness marker only. The parameters are ignored.
            return Task.FromResult(ServiceResult.Ok("chat_session_service_ready"));
        }

        // ===== 向已有表添加缺失列 =====
        private static void MigrateColumns(SqliteCommand cmd, string table, (string name, string def)[] columns)
        {
            // Column names are compared case-insensitively, as SQLite treats them.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // In table_info output, the second column is the column name.
            cmd.CommandText = $"PRAGMA table_info({table})";
            using (var rd = cmd.ExecuteReader())
            {
                while (rd.Read()) existing.Add(rd.GetString(1));
                rd.Dispose();

                // Only missing columns are added. Each ALTER is tried on its own, so one failure
                // does not skip the others.
                foreach (var (name, def) in columns)
                {
                    if (!existing.Contains(name))
                    {
                        try
                        {
                            // Table and column names are interpolated into the SQL. The callers
                            // pass only constants from InitDatabase.
                            cmd.CommandText = $"ALTER TABLE {table} ADD COLUMN {name} {def}";
                            cmd.ExecuteNonQuery();
                        }
                        catch { }
                    }
                }
            }
        }

        // ===== 引用链查询 =====
        public Dictionary<string, object> GetCitationMarkers(string sessionId)
        {
            // Any failure yields an empty dictionary instead of an exception.
            try { return CitationRecorder.LoadMarkers(_dbPath, sessionId); }
            catch { return new(); }
        }

        // ===== 导出功能 =====

        /// <summary>以 JSONL 格式导出会话（每行一个消息）</summary>
        public string ExportToJsonl(string sessionId, bool includeReasoning = true)
        {
            // Drafts are excluded, and an empty session exports as "".
            var messages = GetMessages(sessionId);
            if (messages.Count == 0) return "";

            var session = GetSession(sessionId);
            var sb = new System.Text.StringBuilder();
            // 首行为元数据
            sb.AppendLine(JsonSerializer.Serialize(new
            {
                type = "session",
                id = sessionId,
                title = session?.Title ?? "",
                exportedAt = DateTime.Now.ToString("o")
            }));
            // The session metadata is the first line. Each message follows as one JSON object.
            foreach (var msg in messages)
            {
                // Raw content is preferred, but only the tool branch below uses it. The other
                // roles export Content.
                var content = string.IsNullOrEmpty(msg.RawContent) ? msg.Content : msg.RawContent;
                // Any role not listed is exported with type "user".
                object body = msg.Role switch
                {
                    "assistant" => new
                    {
                        type = "assistant",
                        toolCalls = string.IsNullOrWhiteSpace(msg.ToolCallsJson) ? null : msg.ToolCallsJson,
                        content = msg.Content,
                        reasoning = includeReasoning ? msg.ReasoningContent : null
                    },
                    "tool" => new { type = "tool_result", toolCallId = msg.ToolCallId, content },
                    "system" => new { type = "system", content = msg.Content },
                    _ => new { type = "user", content = msg.Content }
                };
                // One serialized object per line, which is what makes the output JSONL.
                sb.AppendLine(JsonSerializer.Serialize(body));
            }
            return sb.ToString();
        }

        /// <summary>以 Markdown 格式导出会话</summary>
        public string ExportToMarkdown(string sessionId)
        {
            // An empty session returns "" instead of a header with no messages.
            var messages = GetMessages(sessionId);
            if (messages.Count == 0) return "";

            var md = "# 瞭望塔智能助手对话记录\n\n";
            foreach (var msg in messages)
            {
                // Every role other than user, including tool and system, is labeled as AI.
                var rolePrefix = msg.Role == "user" ? "**你**" : "**AI**";
                // Each message becomes a level-3 heading, its content and a horizontal rule.
                md += $"### {rolePrefix}\n\n{msg.Content}\n\n---\n\n";
            }
            return md;
        }

        /// <summary>
        /// 从运行时消息中提取文件路径、TODO 进度和 AI 回复，写入交接状态
        /// </summary>
        private static void ExtractAndUpdateHandoff(string sessionId, AgentRuntime agentRuntime)
        {
            // The whole extraction is wrapped in a try, so handoff failures never affect the turn
            // result.
            try
            {
                // 1. 收集本轮中所有文件操作工具调用中的路径
                var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string? lastAssistantContent = null;
                string? lastReasoning = null;

                // Walks the runtime's messages in order, so later assistant messages overwrite
                // earlier values.
                foreach (var msg in agentRuntime.GetMessages())
                {
                    if (msg.Role == "assistant")
                    {
                        // The latest non-blank reasoning wins.
                        if (!string.IsNullOrWhiteSpace(msg.ReasoningContent))
                            lastReasoning = msg.ReasoningContent;
                        // A final reply without tool calls always replaces the recorded content.
                        if (msg.ToolCalls == null || msg.ToolCalls.Count == 0)
                        {
                            if (!string.IsNullOrWhiteSpace(msg.Content))
                                lastAssistantContent = msg.Content;
                        }
                        else
                        {
                            // A message that carries tool calls supplies content only if nothing
                            // has been recorded yet and its text is longer than 20 characters.
                            if (lastAssistantContent == null && !string.IsNullOrWhiteSpace(msg.Content) && msg.Content.Length > 20)
                                lastAssistantContent = msg.Content;
                        }
                    }

                    // Only assistant messages with tool calls go on to path extraction.
                    if (msg.Role != "assistant" || msg.ToolCalls == null) continue;

                    foreach (var tc in msg.ToolCalls)
                    {
                        // Tools outside IsFileTouchingTool are skipped before any JSON parsing.
                        if (!IsFileTouchingTool(tc.Function?.Name ?? "")) continue;
                        try
                        {
                            // Missing arguments parse as an empty object. Malformed JSON is
                            // swallowed for this call only.
                            using var doc = System.Text.Json.JsonDocument.Parse(tc.Function.Arguments ?? "{}");
                            var root = doc.RootElement;

                            // tool_call 是间接执行工具，文件路径在 arguments 字段里
                            if (tc.Function?.Name == "tool_call" &&
                                root.TryGetProperty("arguments", out var argEl) &&
                                argEl.ValueKind == System.Text.Json.JsonValueKind.String)
                            {
                                // For tool_call, the real arguments are a JSON string nested
                                // inside the outer arguments, so they are parsed a second time.
                                using var innerDoc = System.Text.Json.JsonDocument.Parse(argEl.GetString() ?? "{}");
                                // Paths come from the inner arguments of the indirectly executed
                                // tool.
                                TryExtractPath(innerDoc.RootElement, filePaths);
                            }
                            else
                            {
                                // Direct tools keep their path keys at the top level.
                                TryExtractPath(root, filePaths);
                            }
                        }
                        catch { }
                    }
                }

                // 2. 从运行时 TODO 状态提取进度
                var todos = Services.Agent.Tools.TodoStore.Get(sessionId)
                    .Where(t => t.Status != "completed")
                    .Select(t => $"[{t.Id}] {(string.IsNullOrWhiteSpace(t.Subject) ? t.Description : t.Subject)} ({t.Status})")
                    .ToList();

                if (todos.Count > 0 || filePaths.Count > 0 || lastAssistantContent != null || lastReasoning != null)
                {
                    if (todos.Count > 0)
                    {
                        ConversationHandoffService.UpdateTodos(
                            todos.TakeLast(3).ToList(), todos.Last());
                    }
                    else
                    {
                        ConversationHandoffService.ClearTaskState(sessionId);
                    }

                    // At most four paths are tracked per turn.
                    foreach (var fp in filePaths.Take(4))
                    {
                        long size = 0;
                        // A missing or unreadable file is tracked with size 0.
                        try { size = new FileInfo(fp).Length; } catch { }
                        ConversationHandoffService.TrackFileAccess(fp, size);
                    }

                    // The reply is shortened with ToSummary before it is stored.
                    if (lastAssistantContent != null)
                        ConversationHandoffService.TrackLastReply(ToSummary(lastAssistantContent));

                    if (lastReasoning != null)
                    {
                        // The full reasoning goes to the handoff. Only the memory episode below is
                        // truncated.
                        ConversationHandoffService.TrackReasoning(lastReasoning);
                        // 推理过程写入本地层级内存
                        try
                        {
                            // Reasoning is capped at 3000 characters, with an ellipsis added when
                            // cut.
                            var truncated = lastReasoning.Length > 3000
                                ? lastReasoning[..3000] + "…" : lastReasoning;
                            // The key has one-second resolution, so two episodes written in the
                            // same second share a key.
                            var episodeKey = $"reasoning-{DateTime.Now:yyyyMMdd-HHmmss}";
                            var content = !string.IsNullOrWhiteSpace(lastAssistantContent)
                                ? $"{ToSummary(lastAssistantContent)}\n\n[思考过程]\n{truncated}"
                                : $"[未产出结果] 上轮思考过程如下：\n{truncated}";
                            // Stored as a session-scoped episode under the current project, with
                            // the fixed value 6 passed to the writer.
                            MemoryService.Instance.Writer.Episode(episodeKey, "思考记录", content, SessionContext.CurrentProjectName, "", 6, "session");
                        }
                        catch { }
                    }

                    // Marks the turn as interrupted only when reasoning exists but no reply
                    // content was found.
                    if (lastReasoning != null)
                        ConversationHandoffService.MarkInterrupted(lastAssistantContent == null);
                }
            }
            catch { }
        }

        /// <summary>
        /// Explicit names first, then prefix rules. "docx" has no underscore, so any name starting
        /// with docx matches.
        /// </summary>
        private static bool IsFileTouchingTool(string toolName)
        {
            return toolName switch
            {
                "fs_read" or "fs_edit" or "fs_glob" or "fs_write" or "fs_section" or "fs_ls" or "tool_call" => true,
                _ => toolName.StartsWith("fs_") || toolName.StartsWith("docx") ||
                    toolName.StartsWith("xlsx_") || toolName.StartsWith("pptx_") ||
                    toolName.StartsWith("tool_") || toolName == "format_convert",
            };
        }

        /// <summary>
        /// Checks each key in turn. Every string value containing a dot is added. For example,
        /// {"path":"a/b.md"} adds "a/b.md", while a folder value such as "src" is ignored.
        /// </summary>
        private static void TryExtractPath(System.Text.Json.JsonElement root, HashSet<string> filePaths)
        {
            foreach (var key in new[] { "filepath", "path", "input", "inputPath" })
            {
                if (root.TryGetProperty(key, out var pathEl) &&
                    pathEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    var p = pathEl.GetString();
                    if (!string.IsNullOrWhiteSpace(p) && p.Contains('.'))
                        filePaths.Add(p);
                }
            }
        }

        /// <summary>
        /// Text of up to 600 characters is returned trimmed. Longer text keeps the first 400 and
        /// last 200 characters. For example, 1000 characters become 400 + "\n…\n" + 200.
        /// </summary>
        private static string ToSummary(string text)
        {
            text = text.Trim();
            if (text.Length <= 600) return text;
            return text[..400] + "\n…\n" + text[^200..];
        }

        // ===== 消息持久化 =====
        /// <summary>
        /// 获取会话消息。limit&gt;0 时仅返回最近 N 条（按时间正序）。
        /// </summary>
        public List<Models.ChatMessage> GetMessages(string sessionId, bool includeDrafts = false, int? limit = null)
        {
            // Throws on database errors, unlike most of the helpers above.
            var messages = new List<Models.ChatMessage>();
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();

            // Only a positive limit takes the newest-N path. Null, zero or negative values return
            // the full history.
            if (limit is > 0)
            {
                // 新→旧排序+LIMIT 取最新 N 条，外层再排回正序
                cmd.CommandText = @"SELECT id, session_id, role, content, tool_call_id, tool_calls_json, is_draft, reasoning_content, created_at, raw_content, blob_ref, raw_size FROM (
                        SELECT id, session_id, role, content, tool_call_id, tool_calls_json, is_draft, reasoning_content, created_at, raw_content, blob_ref, raw_size FROM chat_messages WHERE session_id = @sid" + (includeDrafts ? "" : " AND is_draft = 0") + @" ORDER BY id DESC LIMIT @lim) ORDER BY id ASC";
                // The inner query takes the newest rows and the outer query sorts them back into
                // chronological order.
                cmd.Parameters.AddWithValue("@lim", limit.Value);
            }
            else
            {
                cmd.CommandText = @"SELECT id, session_id, role, content, tool_call_id, tool_calls_json, is_draft, reasoning_content, created_at, raw_content, blob_ref, raw_size
                FROM chat_messages WHERE session_id = @sid";
                // The draft filter is added before ORDER BY in both branches.
                if (!includeDrafts) cmd.CommandText += " AND is_draft = 0";
                cmd.CommandText += " ORDER BY id ASC";
            }

            // @sid is bound after the text is built and is shared by both query shapes.
            cmd.Parameters.AddWithValue("@sid", sessionId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // ★ 恢复 raw_content（折叠前原始内容），溢出到 blob 的按哈希回读
                var raw = reader.IsDBNull(9) ? null : reader.GetString(9);
                var blob = reader.IsDBNull(10) ? null : reader.GetString(10);
                if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(blob))
                    raw = BlobStore.TryRead(blob);

                // Column indexes must follow the SELECT lists above. ReadChatMessage uses the same
                // mapping.
                messages.Add(new Models.ChatMessage
                {
                    Id = reader.GetInt64(0),
                    SessionId = reader.GetString(1),
                    Role = reader.GetString(2),
                    Content = reader.GetString(3),
                    ToolCallId = reader.IsDBNull(4) ? null : reader.GetString(4),
                    ToolCallsJson = reader.IsDBNull(5) ? null : reader.GetString(5),
                    IsDraft = !reader.IsDBNull(6) && reader.GetInt32(6) == 1,
                    ReasoningContent = reader.IsDBNull(7) ? null : reader.GetString(7),
                    CreatedAt = DateTime.Parse(reader.GetString(8)),
                    RawContent = raw,
                    BlobRef = blob,
                    RawSize = reader.IsDBNull(11) ? 0 : reader.GetInt64(11),
                });
            }
            return messages;
        }

        /// <summary>
        /// Loads the newest messages that fit an estimated token budget, in chronological order.
        /// </summary>
        public List<Models.ChatMessage> GetMessagesByTokenBudget(
            string sessionId,
            int tokenBudget,
            bool includeDrafts = false)
        {
            // A non-positive budget means no limit: the full history.
            if (tokenBudget <= 0)
                return GetMessages(sessionId, includeDrafts);

            var newestFirst = new List<Models.ChatMessage>();

            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Read newest first so the budget keeps the most recent messages.
            cmd.CommandText = @"SELECT id, session_id, role, content, tool_call_id, tool_calls_json, is_draft, reasoning_content, created_at, raw_content, blob_ref, raw_size FROM chat_messages WHERE session_id = @sid" + (includeDrafts ? "" : " AND is_draft = 0") + " ORDER BY id DESC";
            cmd.Parameters.AddWithValue("@sid", sessionId);

            using var reader = cmd.ExecuteReader();
            var estimatedTokens = 0;
            while (reader.Read())
            {
                var message = ReadChatMessage(reader);
                var messageTokens = EstimateChatMessageTokens(message);
                // The newest message is always kept, even when it alone exceeds the budget. The
                // scan stops at the first message that does not fit, without looking for smaller
                // older ones. For example, budget 1000, newest 600, next 500: one message is kept.
                if (newestFirst.Count > 0 && estimatedTokens + messageTokens > tokenBudget)
                    break;

                estimatedTokens += messageTokens;
                newestFirst.Add(message);
            }

            // Reversed back to chronological order for the runtime.
            newestFirst.Reverse();
            // Leading tool results are dropped because the assistant message that issued their
            // calls was cut off by the budget.
            while (newestFirst.Count > 0 && newestFirst[0].Role == "tool")
                newestFirst.RemoveAt(0);
            return newestFirst;
        }

        /// <summary>
        /// Must match the column order of the SELECT in GetMessagesByTokenBudget.
        /// </summary>
        private static Models.ChatMessage ReadChatMessage(SqliteDataReader reader)
        {
            var raw = reader.IsDBNull(9) ? null : reader.GetString(9);
            var blob = reader.IsDBNull(10) ? null : reader.GetString(10);
            if (string.IsNullOrEmpty(raw) && !string.IsNullOrEmpty(blob))
                raw = BlobStore.TryRead(blob);

            return new Models.ChatMessage
            {
                Id = reader.GetInt64(0),
                SessionId = reader.GetString(1),
                Role = reader.GetString(2),
                Content = reader.GetString(3),
                ToolCallId = reader.IsDBNull(4) ? null : reader.GetString(4),
                ToolCallsJson = reader.IsDBNull(5) ? null : reader.GetString(5),
                IsDraft = !reader.IsDBNull(6) && reader.GetInt32(6) == 1,
                ReasoningContent = reader.IsDBNull(7) ? null : reader.GetString(7),
                CreatedAt = DateTime.Parse(reader.GetString(8)),
                RawContent = raw,
                BlobRef = blob,
                RawSize = reader.IsDBNull(11) ? 0 : reader.GetInt64(11),
            };
        }

        /// <summary>
        /// A flat 4 tokens per message plus estimates for content, reasoning and tool-call JSON.
        /// Raw content is not counted because it is not sent to the model.
        /// </summary>
        private static int EstimateChatMessageTokens(Models.ChatMessage message)
        {
            return 4
                + ContextTokenEstimator.EstimateText(message.Content)
                + ContextTokenEstimator.EstimateText(message.ReasoningContent)
                + ContextTokenEstimator.EstimateText(message.ToolCallsJson);
        }

        /// <summary>仅向会话消息列表追加一条 system 角色的消息（不触发 LLM 调用）</summary>
        public void AddSystemMessage(string sessionId, string content)
        {
            // Saved as a normal row. PersistTurnMessages skips only system messages coming from
            // the runtime, not this table entry.
            SaveMessage(new Models.ChatMessage
            {
                SessionId = sessionId,
                Role = "system",
                Content = content,
            });
        }

        /// <summary>立即持久化一条用户消息，避免插话在 Agent 运行结束后才落库。</summary>
        public long AppendUserMessage(string sessionId, string content)
        {
            // Blank input writes nothing and returns 0, which is never a real row id.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(content))
                return 0;
            return SaveMessage(new Models.ChatMessage
            {
                SessionId = sessionId,
                Role = "user",
                Content = content,
            });
        }

        /// <summary>将一轮 Agent 产生的消息写入 DB——在调用方 try/finally 中调用，即使被中断也能持久化</summary>
        private void PersistTurnMessages(string sessionId, List<AI.Models.AiMessage> messages)
        {
            // Any failure while saving messages is swallowed, so the checkpoint and data
            // collection below still run.
            try
            {
                // The streamed draft is removed first so it never sits next to the final messages.
                DeleteDraft(sessionId);

                // tool 消息沿用前一条 assistant 消息的 tool_calls
                string? lastAssistantToolCallsJson = null;
                // There is no transaction: each message is saved with its own connection, so a
                // failure partway leaves the earlier ones stored.
                foreach (var msg in messages)
                {
                    if (msg.Role == "system") continue; // system 消息不持久化
                    // User messages are skipped unless the runtime injected them, because the real
                    // user input was saved at the start of the turn.
                    if (msg.Role == "user" && !msg.RuntimeInjected) continue; // 用户消息已单独保存
                    // Raw content is stored only when it differs from Content. RawSize is taken
                    // from RawContent whenever it exists.
                    var chatMsg = new Models.ChatMessage
                    {
                        SessionId = sessionId,
                        Role = msg.Role,
                        Content = msg.Content ?? "",
                        ToolCallId = msg.ToolCallId,
                        ReasoningContent = msg.ReasoningContent,
                        CreatedAt = DateTime.Now,
                        // ★ 折叠/蒸馏生效时保留原始完整内容
                        RawContent = !string.IsNullOrEmpty(msg.RawContent) && msg.RawContent != msg.Content ? msg.RawContent : null,
                        RawSize = msg.RawContent?.Length ?? 0,
                    };

                    if (msg.Role == "assistant")
                    {
                        if (msg.ToolCalls is { Count: > 0 })
                        {
                            // Tool calls are stored as Id/Name/Arguments objects and remembered
                            // for the tool results that follow.
                            chatMsg.ToolCallsJson = lastAssistantToolCallsJson = JsonSerializer.Serialize(
                                msg.ToolCalls.Select(tc => new { Id = tc.Id, Name = tc.Function?.Name, Arguments = tc.Function?.Arguments }));
                        }
                    }

                    // Each tool result carries the JSON of the most recent assistant tool calls
                    // seen before it.
                    if (msg.Role == "tool" && lastAssistantToolCallsJson != null)
                        chatMsg.ToolCallsJson = lastAssistantToolCallsJson;

                    // SaveMessage may move large raw content into a blob and records citations for
                    // assistant replies.
                    SaveMessage(chatMsg);
                }
            }
            catch { }


            // ★ WAL Checkpoint(TRUNCATE)：回收 -wal 文件
            try
            {
                using var wConn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                wConn.Open();
                using var wCmd = wConn.CreateCommand();
                // TRUNCATE resets the -wal file to zero length after every turn instead of letting
                // it grow.
                wCmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
                wCmd.ExecuteNonQuery();
            }
            catch { }

            // ★ 数据飞轮：每轮对话结束后记录交互数据
            try
            {
                // The collector is optional. Without a registered service, nothing is collected.
                var collector = AppServiceProvider.GetService<Services.Infrastructure.ExperienceDataCollector>();
                if (collector != null)
                {
                    var sess = GetSession(sessionId);
                    // Only user and assistant turns go to the collector, as (role, content,
                    // reasoning) tuples.
                    var msgs = messages
                        .Where(m => m.Role == "user" || m.Role == "assistant")
                        .Select(m => (m.Role, m.Content ?? "", m.ReasoningContent))
                        .ToList();
                    // The model and timing values come from the last SetLastTurnMetrics call, not
                    // from this turn's runtime.
                    collector.CollectTurn(
                        sessionId,
                        sess?.Title ?? "",
                        sess?.CreatedAt.ToString("o") ?? "",
                        msgs,
                        _lastModelUsed ?? "unknown",
                        _lastInputTokens, _lastOutputTokens, _lastCacheHitTokens,
                        _lastTtfbMs, _lastTotalMs, _lastIterations,
                        _lastToolCalls ?? new List<(string, long, bool)>());
                }
            }
            catch { }
        }

        /// <summary>保存消息并返回生成的 ID（用于后续 DeleteMessage）。大内容外置到 BlobStore。</summary>
        private long SaveMessage(Models.ChatMessage msg)
        {
            // ★ 外置：RawContent 超阈值则按哈希写 BlobStore，DB 只留哈希，缓解 chat.db 膨胀
            var blobRef = msg.BlobRef;
            // Only raw content longer than 8192 characters is moved out, and only if no blob
            // reference is already set.
            if (string.IsNullOrEmpty(blobRef) && !string.IsNullOrEmpty(msg.RawContent) && msg.RawContent.Length > 8192)
            {
                // If TryWrite yields no hash, blobRef stays null and the raw content is stored
                // inline further down.
                blobRef = BlobStore.TryWrite(msg.RawContent, out _);
            }

            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO chat_messages
                (session_id, role, content, tool_call_id, tool_calls_json, is_draft, reasoning_content, raw_content, blob_ref, raw_size, created_at)
                VALUES (@sid, @role, @content, @tcid, @tcjson, @isDraft, @reasoning, @raw, @blob, @rawSize, @ca)";
            cmd.Parameters.AddWithValue("@sid", msg.SessionId);
            cmd.Parameters.AddWithValue("@role", msg.Role);
            cmd.Parameters.AddWithValue("@content", msg.Content);
            cmd.Parameters.AddWithValue("@tcid", (object?)msg.ToolCallId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@tcjson", (object?)msg.ToolCallsJson ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@isDraft", msg.IsDraft ? 1 : 0);
            cmd.Parameters.AddWithValue("@reasoning", (object?)msg.ReasoningContent ?? DBNull.Value);
            // Raw content is stored inline only when no blob holds it, so a row never stores both.
            cmd.Parameters.AddWithValue("@raw", (object?)(blobRef == null ? msg.RawContent : null) ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@blob", (object?)blobRef ?? DBNull.Value);
            // A RawSize given by the caller wins. Otherwise the length of the raw content is used,
            // or 0.
            cmd.Parameters.AddWithValue("@rawSize", msg.RawSize > 0 ? msg.RawSize : (msg.RawContent?.Length ?? 0));
            cmd.Parameters.AddWithValue("@ca", msg.CreatedAt.ToString("o"));
            cmd.ExecuteNonQuery();
            // Cleared so the next statement runs without the insert's parameters.
            cmd.Parameters.Clear();

            // 使用 last_insert_rowid() 取同一连接上的新 ID
            cmd.CommandText = "SELECT last_insert_rowid()";
            // last_insert_rowid is per connection, so it returns this insert's id.
            long msgId = Convert.ToInt64(cmd.ExecuteScalar());


            // ★ 引用链：存储 assistant 回复文本（供后续引用查询）
            if (msg.Role == "assistant" && !string.IsNullOrWhiteSpace(msg.Content))
            {
                // Citation recording failures are swallowed, and the message stays saved.
                try { CitationRecorder.RecordAnswer(_dbPath, msg.SessionId, msgId, msg.Content); }
                catch { }
            }

            return msgId;
        }

        /// <summary>增量保存流式中断部分的草稿（支持从上次中断点恢复）</summary>
        public void SaveIncrementalDraft(string sessionId, string partialContent, string? reasoning = null)
        {
            // Delete and insert run on one connection without a transaction. Failures are
            // swallowed.
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // 先清除该会话旧草稿，避免重复
                cmd.CommandText = "DELETE FROM chat_messages WHERE session_id = @sid AND is_draft = 1";
                // @sid stays bound for the insert below because the parameters are not cleared.
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.ExecuteNonQuery();

                cmd.CommandText = @"INSERT INTO chat_messages (session_id, role, content, reasoning_content, is_draft, created_at)
                    VALUES (@sid, 'assistant', @content, @reasoning, 1, @ca)";
                // Stored with role assistant and is_draft = 1, which the default reads filter out.
                cmd.Parameters.AddWithValue("@content", partialContent);
                cmd.Parameters.AddWithValue("@reasoning", (object?)reasoning ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ca", DateTime.Now.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>清除会话的所有草稿消息</summary>
        public void DeleteDraft(string sessionId)
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Removes every draft row of the session, whatever its role.
                cmd.CommandText = "DELETE FROM chat_messages WHERE session_id = @sid AND is_draft = 1";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>
        /// 删除指定消息及之后所有消息（用于编辑重发）
        /// </summary>
        public void DeleteFromMessage(string sessionId, long messageId)
        {
            // Deletes the message with this id and every later row of the session, drafts
            // included, and bumps updated_at. Errors propagate. Blob files of deleted rows are
            // left for the constructor's orphan sweep.
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                DELETE FROM chat_messages
                WHERE session_id = @sid AND id >= @mid;
                UPDATE chat_sessions SET updated_at = @ua WHERE id = @sid;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@mid", messageId);
            cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
            // The handoff is cleared because it may describe messages that no longer exist.
            ConversationHandoffService.Clear(sessionId);
        }

        /// <summary>
        /// 删除会话最后两条消息（一轮对话）
        /// </summary>
        public void DeleteLastMessagePair(string sessionId)
        {
            // Removes the two highest ids whatever their roles. If a turn also produced tool
            // messages, only its last two rows are removed.
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                DELETE FROM chat_messages WHERE id IN (
                    SELECT id FROM chat_messages
                    WHERE session_id = @sid
                    ORDER BY id DESC LIMIT 2
                );
                UPDATE chat_sessions SET updated_at = @ua WHERE id = @sid;";
            cmd.Parameters.AddWithValue("@sid", sessionId);
            cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
            ConversationHandoffService.Clear(sessionId);
        }

        // ===== 会话管理 =====
        public Models.ChatSession? GetSession(string sessionId)
        {
            // Returns null for an unknown id. Database errors propagate.
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COALESCE supplies 'auto' for rows created before the title_source column existed.
            cmd.CommandText = "SELECT id, title, system_prompt, active_project, permission_level, created_at, updated_at, COALESCE(title_source,'auto') FROM chat_sessions WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", sessionId);
            using var reader = cmd.ExecuteReader();
            // Only the first row is read, which is enough because id is the primary key.
            if (reader.Read())
            {
                return new Models.ChatSession
                {
                    Id = reader.GetString(0),
                    Title = reader.GetString(1),
                    SystemPrompt = reader.GetString(2),
                    ActiveProject = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    PermissionLevel = (Models.PermissionLevel)(reader.IsDBNull(4) ? 1 : reader.GetInt32(4)),
                    CreatedAt = DateTime.Parse(reader.GetString(5)),
                    UpdatedAt = DateTime.Parse(reader.GetString(6)),
                    TitleSource = reader.IsDBNull(7) ? "auto" : reader.GetString(7),
                };
            }
            // An unknown id returns null.
            return null;
        }

        /// <summary>
        /// Sessions are ordered by updated_at, so methods that bump it move a session to the top.
        /// </summary>
        public List<Models.ChatSession> GetSessions()
        {
            var sessions = new List<Models.ChatSession>();
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // The message count leaves out empty user rows and injected interjection or context
            // messages.
            cmd.CommandText = @"SELECT s.id, s.title, s.system_prompt, s.active_project, s.permission_level, s.created_at, s.updated_at,
                (SELECT COUNT(*) FROM chat_messages WHERE session_id = s.id AND role = 'user' AND content != ''
                   AND content NOT LIKE '【用户中途插话%' AND content NOT LIKE '【补充上下文%') as msg_count,
                COALESCE(s.title_source,'auto')
                FROM chat_sessions s ORDER BY s.updated_at DESC";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                sessions.Add(new Models.ChatSession
                {
                    Id = reader.GetString(0),
                    Title = reader.GetString(1),
                    SystemPrompt = reader.GetString(2),
                    ActiveProject = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    PermissionLevel = (Models.PermissionLevel)(reader.IsDBNull(4) ? 1 : reader.GetInt32(4)),
                    CreatedAt = DateTime.Parse(reader.GetString(5)),
                    UpdatedAt = DateTime.Parse(reader.GetString(6)),
                    MessageCount = reader.GetInt32(7),
                    TitleSource = reader.IsDBNull(8) ? "auto" : reader.GetString(8),
                });
            }
            // Returns every session in one list, without paging.
            return sessions;
        }

        /// <summary>
        /// The id and both timestamps come from the new ChatSession instance.
        /// </summary>
        public Models.ChatSession CreateSession(string title = "新对话", string systemPrompt = "")
        {
            // 会话切换时重置智能推荐状态
            SkillMatcher.ResetSuggestions();

            // A blank title becomes the default placeholder, which the title logic later treats as
            // unnamed.
            var session = new Models.ChatSession
            {
                Title = string.IsNullOrWhiteSpace(title) ? "新对话" : title,
                SystemPrompt = systemPrompt ?? ""
            };
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Starts at level 1 with title source 'auto', so automatic naming applies.
            cmd.CommandText = "INSERT INTO chat_sessions (id, title, system_prompt, permission_level, title_source, created_at, updated_at) VALUES (@id, @title, @sp, 1, 'auto', @ca, @ua)";
            cmd.Parameters.AddWithValue("@id", session.Id);
            cmd.Parameters.AddWithValue("@title", session.Title);
            cmd.Parameters.AddWithValue("@sp", session.SystemPrompt);
            cmd.Parameters.AddWithValue("@ca", session.CreatedAt.ToString("o"));
            cmd.Parameters.AddWithValue("@ua", session.UpdatedAt.ToString("o"));
            cmd.ExecuteNonQuery();
            // 开始会话级遥测
            AgentTelemetryService.BeginSession(session.Id);
            return session;
        }

        /// <summary>
        /// In-memory state is cleared first, then the blob hashes are read, the rows deleted, and
        /// the files and per-session stores purged.
        /// </summary>
        public void DeleteSession(string sessionId)
        {
            // 先结束遥测会话
            AgentTelemetryService.EndSession(sessionId);

            // 从内存清理场景钉住和工具缓存
            lock (_sessionScenePins) _sessionScenePins.Remove(sessionId);
            // The cached tool set is dropped so a new session with the same id would start fresh.
            lock (_sessionToolSets) _sessionToolSets.Remove(sessionId);
            DeliveryLedger.Clear(sessionId);
            Compaction.CompactionCache.Clear(sessionId);

            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();

            // ★ 先读出本会话所有 blob 哈希
            var refs = new List<string>();
            // Hashes are read before the delete, because afterwards no rows remain to name them.
            try
            {
                using var rcmd = conn.CreateCommand();
                rcmd.CommandText = "SELECT blob_ref FROM chat_messages WHERE session_id = @id AND blob_ref IS NOT NULL";
                rcmd.Parameters.AddWithValue("@id", sessionId);
                using var rd = rcmd.ExecuteReader();
                while (rd.Read()) if (!rd.IsDBNull(0)) refs.Add(rd.GetString(0));
            }
            catch { }

            // Messages, the session row and archived messages are removed in one multi-statement
            // command.
            cmd.CommandText = "DELETE FROM chat_messages WHERE session_id = @id; DELETE FROM chat_sessions WHERE id = @id; DELETE FROM chat_messages_archive WHERE session_id = @id;";
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();

            // ★ 删除本会话的 blob 文件
            foreach (var h in refs.Distinct()) BlobStore.Delete(h);

            // 清理该会话的交接文件
            ConversationHandoffService.Clear(sessionId);

            // 清理该会话的 TODO、临时文件和运行时沙箱输出目录
            Services.Agent.Tools.TaskPlanTools.PurgeSession(sessionId);
            // Temporary outputs and sandbox output directories are purged by their own services.
            Services.Agent.Tools.TempOutputService.PurgeSession(sessionId);
            // Called after the database delete, so a purge failure leaves no orphaned rows behind.
            Services.Agent.Tools.PythonExecutionTool.PurgeSession(sessionId);

            // ★ 清理会话的轮次日志
            try { TurnJournal.Instance.PurgeSession(sessionId); } catch { }
        }

        /// <summary>设置会话的活跃项目</summary>
        public void SetSessionProject(string sessionId, string projectName)
        {
            // A null project name is stored as "", which GetSessionProject returns as "no
            // project".
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE chat_sessions SET active_project = @ap, updated_at = @ua WHERE id = @id";
            cmd.Parameters.AddWithValue("@ap", projectName ?? "");
            cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>获取会话的活跃项目</summary>
        public string GetSessionProject(string sessionId)
        {
            // A missing session and an unbound session both yield "".
            return GetSession(sessionId)?.ActiveProject ?? "";
        }

        /// <summary>
        /// Matches titles and user or assistant message text with LIKE. Percent and underscore in
        /// the query act as wildcards.
        /// </summary>
        public List<Models.ChatSession> SearchSessions(string query, int limit = 20)
        {
            var sessions = new List<Models.ChatSession>();
            if (string.IsNullOrWhiteSpace(query)) return sessions;
            // Wrapped in percent signs, so the query can match anywhere in the text.
            var pattern = "%" + query + "%";
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT s.id, s.title, s.system_prompt, s.active_project, s.created_at, s.updated_at,
                (SELECT COUNT(*) FROM chat_messages WHERE session_id = s.id AND role = 'user' AND content != ''
                   AND content NOT LIKE '【用户中途插话%' AND content NOT LIKE '【补充上下文%') as msg_count,
                COALESCE(s.title_source,'auto'),
                (SELECT m.content FROM chat_messages m
                   WHERE m.session_id = s.id AND m.role IN ('user','assistant') AND m.content != '' AND m.content LIKE @q
                   ORDER BY m.id LIMIT 1) as hit
                FROM chat_sessions s
                WHERE s.title LIKE @q OR EXISTS (SELECT 1 FROM chat_messages m WHERE m.session_id = s.id AND m.role IN ('user','assistant') AND m.content LIKE @q)
                ORDER BY s.updated_at DESC LIMIT @limit";
            // One @q parameter serves the title filter, the EXISTS filter and the hit subquery.
            cmd.Parameters.AddWithValue("@q", pattern);
            cmd.Parameters.AddWithValue("@limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The hit is the earliest matching message. It is null when only the title
                // matched.
                var hit = reader.IsDBNull(8) ? null : reader.GetString(8);
                sessions.Add(new Models.ChatSession
                {
                    Id = reader.GetString(0),
                    Title = reader.GetString(1),
                    SystemPrompt = reader.GetString(2),
                    ActiveProject = reader.IsDBNull(3) ? "" : reader.GetString(3),
                    CreatedAt = DateTime.Parse(reader.GetString(4)),
                    UpdatedAt = DateTime.Parse(reader.GetString(5)),
                    MessageCount = reader.GetInt32(6),
                    TitleSource = reader.IsDBNull(7) ? "auto" : reader.GetString(7),
                    Snippet = BuildSnippet(hit, query),
                });
            }
            return sessions;
        }

        /// <summary>
        /// 构造搜索结果摘要：命中语句归一化后截取匹配词前 24、后 60 个字符，首尾加省略号。
        /// </summary>
        internal static string? BuildSnippet(string? hitContent, string query)
        {
            // No hit text gives no snippet.
            if (string.IsNullOrWhiteSpace(hitContent)) return null;
            var flat = NormalizeForTitle(hitContent);
            if (string.IsNullOrWhiteSpace(flat)) return null;
            // The query is searched again in the normalized text. If normalization removed the
            // match, for example markdown characters inside it, no snippet is made.
            var idx = flat.IndexOf(query, 0, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return null;
            var start = Math.Max(0, idx - 24);
            var end = Math.Min(flat.Length, idx + query.Length + 60);
            var frag = flat.Substring(start, end - start).Trim();
            // For example, a match at index 50 in 200 characters keeps characters 26 to 50+len+60,
            // with an ellipsis added at each end that was cut.
            return (start > 0 ? "…" : "") + frag + (end < flat.Length ? "…" : "");
        }

        /// <summary>
        /// With touch set to false, updated_at is left alone, so a background rename does not
        /// reorder the session list.
        /// </summary>
        public void UpdateTitle(string sessionId, string title, string source = "generated", bool touch = true)
        {
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = touch
                ? "UPDATE chat_sessions SET title = @title, title_source = @src, updated_at = @ua WHERE id = @id"
                : "UPDATE chat_sessions SET title = @title, title_source = @src WHERE id = @id";
            cmd.Parameters.AddWithValue("@title", title);
            // A blank source is stored as "generated".
            cmd.Parameters.AddWithValue("@src", string.IsNullOrWhiteSpace(source) ? "generated" : source);
            if (touch) cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        public void UpdateSystemPrompt(string sessionId, string systemPrompt)
        {
            using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // Bumps updated_at like other user-driven edits.
            cmd.CommandText = "UPDATE chat_sessions SET system_prompt = @sp, updated_at = @ua WHERE id = @id";
            cmd.Parameters.AddWithValue("@sp", systemPrompt ?? "");
            cmd.Parameters.AddWithValue("@ua", DateTime.Now.ToString("o"));
            cmd.Parameters.AddWithValue("@id", sessionId);
            cmd.ExecuteNonQuery();
        }

        // ===== 文本兜底工具调用解析 =====
        internal static List<ToolCallData> TryParseTextToolCalls(string text)
        {
            // Tries each text format in turn and returns the results of the first format that
            // yields any call, so later formats are never mixed in.
            var results = new List<ToolCallData>();
            if (string.IsNullOrWhiteSpace(text)) return results;

            // 格式1: DSML 格式
            string dsmlPrefix = @"[｜\|]DSML[｜\|]";
            // The delimiter may be an ASCII bar or a full-width bar. Singleline with lazy groups
            // lets bodies span lines and stop at the first closing tag.
            string dsmlPattern = $@"<{dsmlPrefix}invoke\s+name\s*=\s*""([^""]+)""[^>]*>\s*(.*?)\s*</{dsmlPrefix}invoke\s*>";
            // Each invoke block becomes at most one call.
            var dsmlMatches = Regex.Matches(text, dsmlPattern, RegexOptions.Singleline);
            foreach (Match dm in dsmlMatches)
            {
                try
                {
                    var toolName = dm.Groups[1].Value;
                    var paramBlock = dm.Groups[2].Value;
                    var parameters = new Dictionary<string, object?>();

                    // 提取所有参数
                    var paramPattern = $@"<{dsmlPrefix}parameter\s+name\s*=\s*""([^""]+)""\s+string\s*=\s*""(true|false)""[^>]*>\s*(.*?)\s*</{dsmlPrefix}parameter\s*>";
                    // A parameter matches only if it has string="true" or string="false". Other
                    // parameter tags are skipped.
                    var paramMatches = Regex.Matches(paramBlock, paramPattern, RegexOptions.Singleline);
                    foreach (Match pm in paramMatches)
                    {
                        var pname = pm.Groups[1].Value;
                        var isString = pm.Groups[2].Value == "true";
                        var pvalue = pm.Groups[3].Value;
                        // Non-string values are parsed as long, then double, otherwise kept as
                        // text. For example, start_line="0" becomes the number 0.
                        if (!isString)
                        {
                            // 非字符串参数（如 start_line="0"），尝试解析为数字
                            if (long.TryParse(pvalue, out var numVal))
                                parameters[pname] = numVal;
                            else if (double.TryParse(pvalue, out var dblVal))
                                parameters[pname] = dblVal;
                            else
                                parameters[pname] = pvalue;
                        }
                        else
                        {
                            parameters[pname] = pvalue;
                        }
                    }
                    // With no tagged parameters, the body is tried as a JSON object. Non-string
                    // values keep their raw JSON text and are serialized as strings.
                    if (parameters.Count == 0)
                    {
                        // ★ DSML JSON 格式兜底：<|DSML|invoke name="xxx"> {"key": "value"} </invoke>
                        try
                        {
                            var jsonPart = paramBlock.Trim();
                            var jsonDoc = JsonDocument.Parse(jsonPart);
                            foreach (var prop in jsonDoc.RootElement.EnumerateObject())
                            {
                                parameters[prop.Name] = prop.Value.ValueKind == JsonValueKind.String
                                    ? prop.Value.GetString() : (object?)prop.Value.GetRawText();
                            }
                        }
                        catch { }
                    }

                    // Calls with no parameters are dropped in this format.
                    if (parameters.Count > 0)
                    {
                        var argsJson = JsonSerializer.Serialize(parameters);
                        results.Add(new ToolCallData
                        {
                            Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                            Function = new FunctionCallData
                            {
                                Name = toolName,
                                Arguments = argsJson
                            }
                        });
                    }
                }
                catch { }
            }
            // DSML results take priority over every other format.
            if (results.Count > 0) return results;

            // 格式2: 竖线格式 <|invoke|>...<|parameter|>...
            string pipePrefix = @"<[｜\|]";
            // This pattern matches only the ASCII bar.
            string pipePattern = @"<\|invoke\s+name\s*=\s*""([^""]+)""[^|>]*\|>\s*(.*?)\s*</\|invoke\|?>";
            var pipeMatches = Regex.Matches(text, pipePattern, RegexOptions.Singleline);
            foreach (Match pipeMatch in pipeMatches)
            {
                try
                {
                    var toolName = pipeMatch.Groups[1].Value;
                    var body = pipeMatch.Groups[2].Value;
                    var parameters = new Dictionary<string, object?>();

                    // 解析 parameter
                    var paramPattern = pipePrefix + @"parameter\s+name\s*=\s*""([^""]+)""[^|>]*\|>\s*(.*?)\s*</\|parameter\|?>";
                    // Bodies are scanned for parameter tags that close with </|parameter> or
                    // </|parameter|>.
                    var paramMatches = Regex.Matches(body, paramPattern, RegexOptions.Singleline);
                    foreach (Match pm in paramMatches)
                    {
                        var pname = pm.Groups[1].Value;
                        var pvalue = pm.Groups[2].Value;
                        // 检查是否被标记为非字符串类型
                        var fullTag = pm.Value[..pm.Value.IndexOf("|>")];
                        // A value is parsed as a number only when its opening tag says
                        // string="false". Everything else stays text.
                        if (fullTag.Contains("string=\"false\"") && long.TryParse(pvalue, out var numVal))
                            parameters[pname] = numVal;
                        else if (fullTag.Contains("string=\"false\"") && double.TryParse(pvalue, out var dblVal))
                            parameters[pname] = dblVal;
                        else
                            parameters[pname] = pvalue;
                    }

                    // As with DSML, an invoke with no parameters produces no call.
                    if (parameters.Count > 0)
                    {
                        var argsJson = JsonSerializer.Serialize(parameters);
                        results.Add(new ToolCallData
                        {
                            Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                            Function = new FunctionCallData
                            {
                                Name = toolName,
                                Arguments = argsJson
                            }
                        });
                    }
                }
                catch { }
            }
            if (results.Count > 0) return results;

            // 格式3: 无竖线工具调用标记
            // <invoke name="xxx"> <parameter name="key">value</parameter> </invoke>
            string noPipePattern = @"<invoke\s+name\s*=\s*""([^""]+)""[^>]*>\s*(.*?)\s*</invoke\s*>";
            // Plain XML-like tags. Every parameter value is kept as a string.
            var noPipeMatches = Regex.Matches(text, noPipePattern, RegexOptions.Singleline);
            foreach (Match npm in noPipeMatches)
            {
                try
                {
                    var toolName = npm.Groups[1].Value;
                    var body = npm.Groups[2].Value;
                    var parameters = new Dictionary<string, object?>();

                    // 解析 <parameter name="xxx">value</parameter>
                    var paramPattern = @"<parameter\s+name\s*=\s*""([^""]+)""[^>]*>\s*(.*?)\s*</parameter\s*>";
                    // Attributes after name in the parameter tag are ignored.
                    var paramMatches = Regex.Matches(body, paramPattern, RegexOptions.Singleline);
                    foreach (Match pm in paramMatches)
                    {
                        var pname = pm.Groups[1].Value;
                        var pvalue = pm.Groups[2].Value;
                        parameters[pname] = pvalue;
                    }

                    if (parameters.Count > 0)
                    {
                        var argsJson = JsonSerializer.Serialize(parameters);
                        results.Add(new ToolCallData
                        {
                            Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                            Function = new FunctionCallData
                            {
                                Name = toolName,
                                Arguments = argsJson
                            }
                        });
                    }
                }
                catch { }
            }
            if (results.Count > 0) return results;

            // 格式5: <function_call> 或 <tool_call> 或 <invoke> 标签内的 JSON
            string tagPattern = @"<(?:function_call|tool_call|invoke)[^>]*>\s*(\{[^<]+\})\s*</(?:function_call|tool_call|invoke)>";
            // The JSON must sit directly between the tags and contain no '<', so bodies with
            // embedded markup are not matched.
            var tagMatches = Regex.Matches(text, tagPattern, RegexOptions.Singleline);
            foreach (Match tm in tagMatches)
            {
                try
                {
                    // Any JSON error skips just this tag.
                    var json = JsonDocument.Parse(tm.Groups[1].Value.Trim()).RootElement;
                    var name = "";
                    var arguments = "{}";
                    // The name comes from "name", or else from a string "function" field.
                    if (json.TryGetProperty("name", out var nameEl))
                        name = nameEl.GetString() ?? "";
                    else if (json.TryGetProperty("function", out var funcEl))
                        name = funcEl.GetString() ?? "";
                    // Arguments come from "arguments" or "parameters". A string is used as is,
                    // anything else as raw JSON text. Without either, "{}" is used.
                    if (json.TryGetProperty("arguments", out var argsEl))
                        arguments = argsEl.ValueKind == JsonValueKind.String ? argsEl.GetString()! : argsEl.GetRawText();
                    else if (json.TryGetProperty("parameters", out var paramsEl))
                        arguments = paramsEl.ValueKind == JsonValueKind.String ? paramsEl.GetString()! : paramsEl.GetRawText();
                    // Entries without a name are dropped. Empty arguments are allowed in this
                    // format.
                    if (!string.IsNullOrWhiteSpace(name))
                    {
                        results.Add(new ToolCallData
                        {
                            Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                            Function = new FunctionCallData { Name = name, Arguments = arguments }
                        });
                    }
                }
                catch { }
            }
            if (results.Count > 0) return results;

            // 格式6: {"name":"t","arguments":{"k":"v"}} 纯 JSON
            string fmt6Pattern = @"\{[^{}]*""(?:name|function)""\s*:\s*""([^""]+)""[^{}]*""(?:arguments|parameters)""\s*:\s*(\{[^}]+\})[^{}]*\}";
            // Matches flat objects only. The arguments object may not contain a closing brace, so
            // nested arguments do not match. For example,
            // {"name":"fs_ls","arguments":{"path":"a"}} matches.
            var fmt6Matches = Regex.Matches(text, fmt6Pattern, RegexOptions.Singleline);
            foreach (Match fm6 in fmt6Matches)
            {
                try
                {
                    var toolName = fm6.Groups[1].Value;
                    var argsJson = fm6.Groups[2].Value;
                    // Rejects captures where a JSON key was picked up as the tool name.
                    if (toolName == "function" || toolName == "name" || toolName == "type") continue;
                    results.Add(new ToolCallData
                    {
                        Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                        Function = new FunctionCallData { Name = toolName, Arguments = argsJson }
                    });
                }
                catch { }
            }
            if (results.Count > 0) return results;

            // 格式7: 裸工具调用 — 如 fs_ls()（无 <invoke> 标签）
            // 匹配已知工具名前缀 + 括号参数
            string barePattern = @"(?<!\w)([a-zA-Z_][a-zA-Z0-9_]*)\(((?:[^()""']|""[^""]*""|'[^']*')*)\)";
            // Matches identifier(args). Double- or single-quoted strings inside the parentheses
            // may contain parentheses.
            var bareMatches = Regex.Matches(text, barePattern, RegexOptions.Singleline);
            foreach (Match bm in bareMatches)
            {
                try
                {
                    var toolName = bm.Groups[1].Value;
                    var argsRaw = bm.Groups[2].Value.Trim();

                    // 排除代码关键字和内置函数
                    switch (toolName)
                    {
                        // Common language keywords and built-ins are skipped before the name
                        // check.
                        case "if": case "for": case "var": case "let": case "new": case "while":
                        case "const": case "print": case "function": case "return": case "typeof":
                        case "console": case "instanceof":
                            continue;
                    }

                    // 只有匹配已注册工具名前缀的才算工具调用
                    bool isKnownToolFormat = toolName.StartsWith("fs_") || toolName.StartsWith("tool_") ||
                        toolName.StartsWith("mcp") ||
                        toolName == "Read" || toolName == "Write" || toolName == "WebSearch" ||
                        toolName == "WebFetch" || toolName == "Glob" || toolName == "Grep" || toolName == "Bash" ||
                        toolName == "Edit" || toolName == "ask_user" || toolName == "project_create" ||
                        toolName == "scholar_search" || toolName == "skill" ||
                        toolName == "cnki_search" || toolName == "wanfang_search" || toolName == "cqvip_search" ||
                        toolName == "Read";
                    // Only names with a known tool prefix or an exact known name count as calls.
                    if (!isKnownToolFormat) continue;

                    // 解析键值对参数
                    var parameters = new Dictionary<string, object?>();
                    // Accepts key="v" or key='v'. For example, fs_ls(path="docs") gives
                    // {"path":"docs"}. Positional arguments are ignored.
                    string pattern = @"(\w+)\s*=\s*""([^""]*)""|(\w+)\s*=\s*'([^']*)'";
                    foreach (Match pm in Regex.Matches(argsRaw, pattern))
                    {
                        var key = pm.Groups[1].Success ? pm.Groups[1].Value : pm.Groups[3].Value;
                        var val = pm.Groups[1].Success ? pm.Groups[2].Value : pm.Groups[4].Value;
                        if (!string.IsNullOrEmpty(key))
                            parameters[key] = val;
                    }

                    // A bare call without any key=value pair is dropped.
                    if (parameters.Count > 0)
                    {
                        var argsJson = JsonSerializer.Serialize(parameters);
                        results.Add(new ToolCallData
                        {
                            Id = $"text_{Guid.NewGuid().ToString("N")[..8]}",
                            Function = new FunctionCallData { Name = toolName, Arguments = argsJson }
                        });
                    }
                }
                catch { }
            }

            // Empty when no format matched.
            return results;
        }

        // ══════════════════════ 标题自动生成 ══════════════════════

        /// <summary>
        /// 用模型从对话素材生成并落库标题。失败时（允许的话）用用户原话的去噪摘要兜底。
        /// </summary>
        /// <returns>是否成功生成（含兜底）。</returns>
        private async Task<bool> TryRenameFromSeedAsync(
            string sessionId, string seed, string fallbackMessage, bool allowFallback = true)
        {
            string? title = null;
            string? reason = null;
            // Without a configured factory, no model call is made and only the fallback can apply.
            if (AiProviderFactory.IsConfigured)
            {
                var (text, failReason) = await RequestTitleAsync(seed).ConfigureAwait(false);
                // Cleaning may reject the model's text and yield null, which leads to the
                // fallback.
                title = CleanTitleCandidate(text);
                reason = failReason;
            }
            else
            {
                reason = "AI 未配置";
            }

            // A cleaned title is stored as generated and announced to the UI.
            if (title != null)
            {
                UpdateTitle(sessionId, title, source: "generated");
                OnTitleUpdated?.Invoke(sessionId, title);
                return true;
            }

            // The fallback runs only when allowed. The third-turn rename disables it so a good
            // earlier title is not replaced by a heuristic one.
            return allowFallback && ApplyFallbackTitle(sessionId, fallbackMessage);
        }

        /// <summary>兜底：用用户原话生成去噪短标题。</summary>
        private bool ApplyFallbackTitle(string sessionId, string userMessage)
        {
            // An empty heuristic result leaves the title unchanged and reports failure.
            var fallback = HeuristicTitleFromMessage(userMessage);
            if (string.IsNullOrWhiteSpace(fallback)) return false;
            UpdateTitle(sessionId, fallback, source: "generated");
            OnTitleUpdated?.Invoke(sessionId, fallback);
            return true;
        }

        private async Task<(string? Content, string? Reason)> RequestTitleAsync(string seed)
        {
            try
            {
                // Low temperature and 48 output tokens keep the answer to a short, stable title.
                var request = new AiRequest
                {
                    Temperature = 0.2,
                    MaxTokens = 48,  // 6-14 汉字约 30-60 token
                    Messages = new List<AiMessage>
                    {
                        new() { Role = "system", Content = TitleSystemPrompt },
                        new() { Role = "user", Content = seed }
                    }
                };
                // Sent without a cancellation token, so title requests always run to completion or
                // failure.
                var resp = await AiProvider.SendAsync(request, default);
                // Failures are returned as diagnostic text instead of being thrown.
                if (!resp.Success)
                    return (null, $"success=false err={resp.ErrorMessage} finish={resp.FinishReason}");
                if (string.IsNullOrWhiteSpace(resp.Content))
                    return (null, $"content=empty finish={resp.FinishReason} tokens={resp.TotalTokens}");
                return (resp.Content, null);
            }
            catch (Exception ex)
            {
                // Exceptions, including a provider that cannot be resolved, become a failure
                // reason.
                return (null, $"ex={ex.Message}");
            }
        }

        /// <summary>
        /// 仅用第一轮（用户问 + 助手答）作素材。
        /// </summary>
        internal static string BuildTitleSeed(string userMessage, string aiResponse)
        {
            // Attachments are removed and the text normalized before the 240-character cap is
            // applied.
            var u = NormalizeForTitle(StripAttachmentBlock(userMessage));
            u = u.Length > 240 ? u[..240] : u;
            var a = NormalizeForTitle(aiResponse);
            // The assistant reply is capped at 320 normalized characters.
            a = a.Length > 320 ? a[..320] : a;
            return "【用户】" + u + "\n【助手回应】" + a;
        }

        /// <summary>第 3 轮 rename 用：取该会话已落库的前几条与最近几条用户消息及最近一条助手回应作素材。</summary>
        private string BuildConversationSeed(string sessionId)
        {
            // Any database failure yields an empty seed.
            var parts = new List<string>();
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                // 剔除注入合成消息，每条限 160 字；首尾重叠的行去重
                var firstUsers = QuerySeedRows(conn, sessionId,
                    "role = 'user' AND content NOT LIKE '【用户中途插话%' AND content NOT LIKE '【补充上下文%'", "ORDER BY id ASC LIMIT 4");
                // The two newest user messages, read newest first.
                var latestUsers = QuerySeedRows(conn, sessionId,
                    "role = 'user' AND content NOT LIKE '【用户中途插话%' AND content NOT LIKE '【补充上下文%'", "ORDER BY id DESC LIMIT 2");
                // Reversed to chronological order and appended. Distinct then removes overlap. For
                // example, with three user messages, the two newest repeat entries from the first
                // four and are dropped. Distinct compares the truncated text, so identical
                // messages merge too.
                latestUsers.Reverse();
                firstUsers.AddRange(latestUsers);
                foreach (var u in firstUsers.Distinct())
                {
                    // Each user line is cleaned and capped at 120 characters. Lines that end up
                    // empty are skipped.
                    var t = NormalizeForTitle(StripAttachmentBlock(u));
                    if (t.Length > 120) t = t[..120];
                    if (t.Length > 0) parts.Add("【用户】" + t);
                }
                // Only the newest assistant reply is used.
                var lastA = QuerySeedRows(conn, sessionId, "role = 'assistant'", "ORDER BY id DESC LIMIT 1").FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(lastA))
                {
                    var a = NormalizeForTitle(lastA);
                    // Capped at 260 characters after normalization.
                    if (a.Length > 260) a = a[..260];
                    parts.Add("【助手最近回应】" + a);
                }
            }
            catch { }
            // Lines are joined with newlines. No rows gives "".
            return string.Join("\n", parts);
        }

        /// <summary>
        /// The filter and ordering strings are concatenated into the SQL. Only this class's
        /// constants are passed in.
        /// </summary>
        private static List<string> QuerySeedRows(SqliteConnection conn, string sessionId, string roleFilter, string orderAndLimit)
        {
            var rows = new List<string>();
            using var cmd = conn.CreateCommand();
            // The SQL cuts content to 160 characters, and drafts and empty rows are excluded.
            cmd.CommandText = "SELECT substr(content, 1, 160) FROM chat_messages WHERE session_id = @sid AND " + roleFilter + " AND is_draft = 0 AND content != '' " + orderAndLimit;
            cmd.Parameters.AddWithValue("@sid", sessionId);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                if (!rd.IsDBNull(0)) rows.Add(rd.GetString(0));
            }
            return rows;
        }

        /// <summary>
        /// 去除夹在用户原话之后、供模型理解的文件正文块。
        /// 按已知附件区块标题切分，不依赖附件中的自然语言句式，避免误删用户自己的话。
        /// </summary>
        internal static string StripAttachmentBlock(string text)
        {
            // Null or empty input gives "".
            if (string.IsNullOrEmpty(text)) return "";
            var s = text;
            // The first marker found wins, and the text is cut before it. A marker at index 0 is
            // not cut, so the text stays whole.
            foreach (var marker in new[] { "引用的文件/文件夹", "引用的文件", "附件列表" })
            {
                var i = s.IndexOf(marker, StringComparison.Ordinal);
                if (i > 0) { s = s[..i]; break; }
            }
            s = s.TrimEnd();
            // A trailing --- separator left before the attachment block is removed.
            if (s.EndsWith("---")) s = s[..^3];
            // 去掉「<emoji> 」前缀样式标题
            foreach (var k in new[] { "🔍 ", "✨ ", "📊 ", "📑 ", "🔎 ", "✍️ ", "📝 ", "📚 ", "📈 ", "📄 ", "📋 ", "✅ ", "💡 ", "🗂 ", "📁 ", "📂 ", "🔄 " })
                if (s.StartsWith(k)) { s = s[k.Length..]; break; }
            // At most one emoji prefix is removed, then the result is trimmed.
            return s.Trim();
        }

        /// <summary>
        /// 归一化文本：去 markdown 符号/换行/全角空格，空白去重。
        /// </summary>
        internal static string NormalizeForTitle(string text)
        {
            // Blank input gives "".
            if (string.IsNullOrWhiteSpace(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            char? lastC = null;
            // Carriage returns are dropped so \r\n counts as a single break.
            var t = text.Replace("\r", "");
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // Newlines, tabs and full-width spaces become ordinary spaces.
                if (c == '\n' || c == '\t' || c == ' ' || c == '　') c = ' ';
                // Markdown marker characters are dropped entirely.
                if (c == '#' || c == '*' || c == '`' || c == '>' || c == '|' || c == '~') continue;
                // Runs of spaces collapse to one. For example, "## 标题\n\n**重点**" becomes "标题 重点".
                if (c == ' ' && lastC == ' ') continue;
                sb.Append(c);
                lastC = c;
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// 清洗模型返回的标题候选。只剥最外层包裹、标签、序号和句末标点，
        /// 不替换词语、不做术语映射、不把模型输出改写成兜底意图。
        /// </summary>
        internal static string? CleanTitleCandidate(string? raw)
        {
            // Blank input is rejected as null.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = NormalizeForTitle(raw);

            // 剥首尾引号与标点
            s = s.TrimStart('「', '『', '"', '\'', '“', '”', '`', ' ', '　');
            // For example, "“论文综述写作”。" loses the closing full stop and quotes on both sides and
            // becomes "论文综述写作".
            s = s.TrimEnd('」', '』', '"', '\'', '“', '”', '`', ' ', '　', '。', '！', '？', '；', '：', '.', '!', '?', ';', ':');

            // 剥冒号前缀标签
            foreach (var prefix in new[] { "标题是", "标题：", "标题:", "建议标题：", "会话标题：", "题目：", "标题" })
                if (s.StartsWith(prefix, StringComparison.Ordinal)) { s = s[prefix.Length..].Trim(); break; }

            // Bracket and paren pairs around the remaining text are removed.
            s = s.Trim('《', '》', '【', '】', '(', ')', '（', '）', '“', '”');

            // 剥编号前缀
            if (s.Length > 2 && char.IsDigit(s[0]) && (s[1] == '.' || s[1] == '、' || s[1] == ')'))
                s = s[2..].Trim();

            // Normalized again because stripping can expose doubled spaces.
            s = NormalizeForTitle(s);
            // One-character results are rejected.
            if (s.Length < 2) return null;

            // "新对话"是默认站位语，返回它没有任何意义，当失败处理
            if (s == "新对话") return null;

            // 超长标题优先按语义边界截取
            if (s.Length > 24)
            {
                // Titles over 24 characters are cut at a boundary within the first 20. A cut
                // shorter than 4 characters rejects the title.
                var cut = CutAtBoundary(s, 20);
                if (cut.Length < 4) return null;
                s = cut;
            }

            return s;
        }

        /// <summary>把长问题去壳成可读标题：只剥问候/请求壳，不改写专名。</summary>
        internal static string HeuristicTitleFromMessage(string userMessage)
        {
            // Example: "请帮我写一篇文献综述" loses the "请帮我" prefix and becomes "写一篇文献综述".
            var s = NormalizeForTitle(StripAttachmentBlock(userMessage));
            if (s.Length == 0) return "";

            // 剥开头的问候/请求壳
            foreach (var p in new[] { "请帮我", "能不能帮我", "麻烦帮我", "能不能", "可以不可以", "可不可以",
                "请问", "请你", "现在需要", "我现在需要", "我需要", "我想", "我要", "我现在",
                "麻烦", "帮我", "可以", "现在", "我们", "请", "我" })
            {
                // Longer prefixes are listed first, so "请帮我" is tried before "请".
                if (s.StartsWith(p, StringComparison.Ordinal))
                {
                    var rest = s[p.Length..].TrimStart('，', ',', '、', ' ', ':', '：');
                    // A prefix is removed only if at least 4 characters remain. Otherwise the next
                    // prefix is tried.
                    if (rest.Length >= 4) { s = rest; break; }
                }
            }

            // 只取第一句
            var sentEnd = s.IndexOfAny(new[] { '。', '！', '？', '；', '\n' });
            // Cut at the first sentence end only if it comes after index 3, so very short openings
            // are kept whole.
            if (sentEnd > 3) s = s[..sentEnd];

            // Capped at 18 characters, cut at a boundary.
            if (s.Length > 18) s = CutAtBoundary(s, 18);

            // Trailing punctuation and particles are removed.
            return TrimTrailingPunct(s);
        }

        /// <summary>
        /// Keeps the first limit characters and cuts at the last boundary character if it is at
        /// index 4 or later. For example, with limit 18, a comma at index 10 leaves 10 characters.
        /// </summary>
        private static string CutAtBoundary(string s, int limit)
        {
            if (s.Length <= limit) return s;
            var head = s[..limit];
            // Common particles such as 的 and 了 count as boundaries along with punctuation.
            var br = head.LastIndexOfAny(new[] { '，', ',', '、', '：', ':', '（', '(', '·', '/', '的', '了', '和', '与', ' ' });
            return TrimTrailingPunct(br >= 4 ? head[..br] : head);
        }

        /// <summary>
        /// The same particles are trimmed from the end so a title does not end on one.
        /// </summary>
        private static string TrimTrailingPunct(string s)
            => s.TrimEnd('，', ',', '、', '：', ':', '；', ';', '。', '！', '？', '的', '了', '和', '与', '（', '(', ' ', '　');

        /// <summary>
        /// Counts the same real user messages that GetSessions shows. Failures return 0.
        /// </summary>
        private int CountUserMessages(string sessionId)
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT COUNT(*) FROM chat_messages
                    WHERE session_id = @id AND role = 'user' AND content != ''
                      AND content NOT LIKE '【用户中途插话%'
                      AND content NOT LIKE '【补充上下文%'";
                cmd.Parameters.AddWithValue("@id", sessionId);
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch { return 0; }
        }

        // ══════════════════════ 启动期一次性修复 ══════════════════════

        /// <summary>
        /// 重新生成历史会话标题（一次性，靠标志文件幂等）。只处理 auto 来源、且标题仍是用户原话的会话；
        /// AI 未配置时不落标志，下次启动再试。
        /// </summary>
        /// <returns>本次重命名的会话数</returns>
        public async Task<int> RebuildFallbackTitlesOnceAsync(CancellationToken ct = default)
        {
            // The marker file makes the pass run once per data directory.
            var marker = DataDirConfig.GetPath("title_rebuild.done");
            if (File.Exists(marker)) return 0;
            // Without AI, no marker is written, so the next start tries again.
            if (!AiProviderFactory.IsConfigured) return 0;

            int renamed = 0;
            int aiMisses = 0;
            try
            {
                // Rows with blank ids are skipped.
                var sessions = GetSessions().Where(s => !string.IsNullOrWhiteSpace(s.Id)).ToList();
                foreach (var s in sessions)
                {
                    if (ct.IsCancellationRequested) break;
                    // Only auto titles are considered. Manual and generated titles are left alone.
                    if (s.TitleSource != "auto") continue;
                    // Skips titles that already differ from the first user message.
                    if (!LooksLikeRawMessageTitle(s.Title, GetFirstUserMessage(s.Id))) continue;

                    // Uses the conversation seed, as the third-turn rename does.
                    var seed = BuildConversationSeed(s.Id);
                    if (string.IsNullOrWhiteSpace(seed)) continue;

                    // 不 touch updated_at：标题回填不是会话活动，避免打乱会话列表排序
                    var (raw, _) = await RequestTitleAsync(seed).ConfigureAwait(false);
                    // A rejected or failed answer counts as a miss.
                    var cleaned = CleanTitleCandidate(raw);
                    if (cleaned is not null)
                    {
                        // Rewritten without touching updated_at, and marked generated so it is not
                        // processed again.
                        UpdateTitle(s.Id, cleaned, source: "generated", touch: false);
                        renamed++;
                    }
                    else
                    {
                        // AI 没返回有效标题：记下未命中
                        aiMisses++;
                    }
                }

                // 有改进或全部成功时才落标志，否则下次启动重试
                if (renamed > 0 || aiMisses == 0)
                {
                    // Written when at least one rename succeeded or there were no misses. For
                    // example, five candidates that all fail leave no marker, so the pass retries.
                    File.WriteAllText(marker, DateTime.Now.ToString("o"));
                }
                // The UI reloads the list only when something actually changed.
                if (renamed > 0) OnTitlesRefreshed?.Invoke();
            }
            catch { }
            return renamed;
        }

        /// <summary>
        /// Uses the same filter as CountUserMessages. Failures return "".
        /// </summary>
        private string GetFirstUserMessage(string sessionId)
        {
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"SELECT content FROM chat_messages
                    WHERE session_id = @id AND role = 'user' AND content != ''
                      AND content NOT LIKE '【用户中途插话%'
                      AND content NOT LIKE '【补充上下文%'
                    ORDER BY id LIMIT 1";
                cmd.Parameters.AddWithValue("@id", sessionId);
                return (cmd.ExecuteScalar() as string) ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// 判断标题是否仍是用户原话的头部片段或默认占位。
        /// </summary>
        internal static bool LooksLikeRawMessageTitle(string? title, string firstUserMessage)
        {
            // An empty title counts as raw.
            var t = NormalizeForTitle(title ?? "");
            if (t.Length == 0) return true;
            // "新对话"是默认占位
            if (t == "新对话") return true;

            // Without a usable first message, the title cannot be compared and is kept.
            var f = NormalizeForTitle(StripAttachmentBlock(firstUserMessage));
            if (f.Length == 0) return false;

            // 标题是用户消息的头部片段 = 仍是默认兜底
            return f.StartsWith(t, StringComparison.Ordinal) && f.Length > t.Length;
        }

        // ══════════════════════ Agent 轮次审计 ══════════════════════

        /// <summary>
        /// 每个 agent 轮次落一条审计（agent_traces）：用于按会话/轮次复盘工具调用、token 消耗与耗时。
        /// </summary>
        public void RecordTrace(string sessionId, string traceId, string model,
            int iterations, int toolCalls, int toolErrors,
            long inputTokens, long outputTokens, long cacheHitTokens,
            long totalMs, bool wasCompressed, bool wasTruncated)
        {
            // Rows without a session or trace id are not written.
            if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(traceId)) return;
            try
            {
                using var conn = new SqliteConnection($"Data Source={_dbPath};Pooling=True;");
                conn.Open();
                using var cmd = conn.CreateCommand();
                // One row per turn. Booleans are stored as 0 or 1.
                cmd.CommandText = @"INSERT INTO agent_traces
                    (session_id, trace_id, model, iterations, tool_calls, tool_errors,
                     input_tokens, output_tokens, cache_hit_tokens, total_ms,
                     was_compressed, was_truncated, created_at)
                    VALUES (@sid, @tid, @model, @it, @tc, @te, @in, @out, @ch, @ms, @wc, @wt, @at)";
                cmd.Parameters.AddWithValue("@sid", sessionId);
                cmd.Parameters.AddWithValue("@tid", traceId);
                cmd.Parameters.AddWithValue("@model", model ?? "");
                cmd.Parameters.AddWithValue("@it", iterations);
                cmd.Parameters.AddWithValue("@tc", toolCalls);
                cmd.Parameters.AddWithValue("@te", toolErrors);
                cmd.Parameters.AddWithValue("@in", inputTokens);
                cmd.Parameters.AddWithValue("@out", outputTokens);
                cmd.Parameters.AddWithValue("@ch", cacheHitTokens);
                cmd.Parameters.AddWithValue("@ms", totalMs);
                cmd.Parameters.AddWithValue("@wc", wasCompressed ? 1 : 0);
                cmd.Parameters.AddWithValue("@wt", wasTruncated ? 1 : 0);
                cmd.Parameters.AddWithValue("@at", DateTime.Now.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            catch { }
        }

        /// <summary>更新上一轮的遥测数据（_lastModelUsed 等），供数据飞轮消费。</summary>
        public void SetLastTurnMetrics(string? model, long inputTokens, long outputTokens, long cacheHitTokens,
            long ttfbMs, long totalMs, int iterations, List<(string name, long latencyMs, bool isError)> toolCalls)
        {
            // Plain field writes with no lock. Values persist until the next call.
            _lastModelUsed = model;
            _lastInputTokens = inputTokens;
            _lastOutputTokens = outputTokens;
            _lastCacheHitTokens = cacheHitTokens;
            _lastTtfbMs = ttfbMs;
            _lastTotalMs = totalMs;
            _lastIterations = iterations;
            _lastToolCalls = toolCalls;
        }

        // ══════════════════════ 私有：压缩请求 ══════════════════════

        private static readonly object _pendingCompactLock = new();
        /// <summary>
        /// Static and ordinal, so request ids are case-sensitive, unlike the case-insensitive
        /// per-instance session dictionaries.
        /// </summary>
        private static readonly HashSet<string> _pendingCompaction = new(StringComparer.Ordinal);
    }
}
