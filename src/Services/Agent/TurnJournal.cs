/*
 * Holds the journal's database location and creates its SQLite schema on first use. The schema has
 * an append-only agent_turn_events table keyed by an autoincrement seq, and an agent_turns table
 * with one row per session and turn. A process-wide Instance uses the default data-directory path,
 * while the constructor accepts another path. The static readers turn environment variables into
 * the retention limits that Prune uses.
 */
using System;
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 轮次执行日志。为每一轮 Agent 交互提供结构化的事件流水账，
/// 将「执行状态」与「聊天回答内容」彻底分离，确保每个轮次可回溯、可审计。
/// 底层采用 SQLite WAL 模式，数据库文件为 agent_runtime.db。
/// </summary>
public sealed partial class TurnJournal
{
    /// <summary>
    /// Lazy in its default mode builds the shared instance once, even under concurrent first
    /// access.
    /// </summary>
    private static readonly Lazy<TurnJournal> _instance = new(() => new TurnJournal());
    public static TurnJournal Instance => _instance.Value;

    /// <summary>
    /// agent_runtime.db 的路径。
    /// </summary>
    private readonly string _dbPath;
    private readonly object _initLock = new();
    private bool _initialized;

    /// <summary>
    /// Null or whitespace paths fall back to agent_runtime.db under DataDirConfig's directory.
    /// </summary>
    public TurnJournal(string? dbPath = null)
    {
        _dbPath = string.IsNullOrWhiteSpace(dbPath)
            ? DataDirConfig.GetPath("agent_runtime.db")
            : dbPath;
    }

    public string DbPath => _dbPath;

    /// <summary>
    /// 默认保留窗口读取。只接受正数；0/负数显式关闭时间保留器。
    /// 无效或空白取安全默认值，而不是把已损坏配置静默解释成无限保留。
    /// </summary>
    private static TimeSpan ReadRetention()
    {
        var raw = System.Environment.GetEnvironmentVariable("AP_AGENT_EVENT_RETENTION_DAYS")?.Trim();
        // Missing or unparsable input yields 30, and NaN fails the positive test below. Example:
        // "7" gives seven days, while "0" or "-2" disable time pruning.
        double days = double.TryParse(raw, out var d) ? d : 30.0;
        if (!(days > 0)) return TimeSpan.Zero;       // 显式关闭：time-prune 禁用
        return TimeSpan.FromDays(days);
    }

    /// <summary>
    /// 默认最大事件行数读取。只接受正整数；0/负数显式关闭数量保留器，
    /// 无效或空白恢复安全默认 200000。
    /// </summary>
    private static int ReadMaxEvents()
    {
        var raw = System.Environment.GetEnvironmentVariable("AP_AGENT_EVENT_MAX_ROWS")?.Trim();
        // Example: "50000" keeps 50000; a missing or non-numeric value gives 200000; "0" or below
        // disables the cap.
        int n = int.TryParse(raw, out var v) ? v : 200_000;
        return n <= 0 ? 0 : n;                     // 0 = 显式关闭：count-prune 禁用
    }

    public void EnsureInitialized()
    {
        // Double-checked: the unlocked test skips the lock once setup is done, and the test inside
        // the lock stops a waiting thread from repeating setup.
        if (_initialized) return;
        lock (_initLock)
        {
            if (_initialized) return;
            var dir = Path.GetDirectoryName(_dbPath);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);

            using var conn = new SqliteConnection("Data Source=" + _dbPath + ";Pooling=True;Default Timeout=10");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // WAL lets readers proceed while a writer commits; busy_timeout makes this connection
            // wait up to 5 seconds on a locked database instead of failing at once.
            cmd.CommandText = @"PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;";
            cmd.ExecuteNonQuery();

            // IF NOT EXISTS makes this safe to repeat on an existing file; AUTOINCREMENT keeps seq
            // rising, which Prune's count cap relies on.
            cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS agent_turn_events (
                        seq INTEGER PRIMARY KEY AUTOINCREMENT,
                        session_id TEXT NOT NULL,
                        turn INTEGER NOT NULL,
                        step INTEGER NOT NULL,
                        type TEXT NOT NULL,
                        payload TEXT NOT NULL,
                        created_at TEXT NOT NULL
                    );
                    CREATE INDEX IF NOT EXISTS idx_ate_session_seq ON agent_turn_events(session_id, seq);
                    CREATE INDEX IF NOT EXISTS idx_ate_turn ON agent_turn_events(session_id, turn, step);

                    CREATE TABLE IF NOT EXISTS agent_turns (
                        session_id TEXT NOT NULL,
                        turn INTEGER NOT NULL,
                        status TEXT NOT NULL,
                        end_reason TEXT,
                        model TEXT,
                        input_tokens INTEGER NOT NULL DEFAULT 0,
                        output_tokens INTEGER NOT NULL DEFAULT 0,
                        total_tokens INTEGER NOT NULL DEFAULT 0,
                        started_at TEXT NOT NULL,
                        ended_at TEXT,
                        PRIMARY KEY(session_id, turn)
                    );
                    CREATE INDEX IF NOT EXISTS idx_at_status ON agent_turns(status, session_id);";
            cmd.ExecuteNonQuery();
            // Set only after both commands succeed, so a failed attempt is retried on the next
            // call.
            _initialized = true;
        }
    }
}
