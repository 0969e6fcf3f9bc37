/*
 * Opens SQLite connections to one database file. The constructor creates the parent folder if
 * needed. Each OpenConnection call builds a new connection, sets a 5-second busy timeout and turns
 * on foreign keys, and retries opens that fail with transient error codes. The caller owns the
 * returned connection and must dispose it.
 */
using System.IO;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 知识库 SQLite 连接工厂：打开连接时设置 busy_timeout 与外键，瞬时错误最多重试 3 次。
/// </summary>
public class KnowledgeDbContext : IKnowledgeDbContext
{
    public string DbPath { get; }

    public KnowledgeDbContext(string dbPath)
    {
        DbPath = dbPath;
        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
    }

    public SqliteConnection OpenConnection()
    {
        int attempt = 1;
        while (true)
        {
            try
            {
                var conn = new SqliteConnection("Data Source=" + DbPath + ";Default Timeout=10");
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "PRAGMA busy_timeout=5000; PRAGMA foreign_keys=ON;";
                    cmd.ExecuteNonQuery();
                }
                return conn;
            }
            catch (SqliteException ex) when (attempt < 3 && IsTransient(ex.SqliteErrorCode))
            {
                // The back-off grows with each attempt: 100 ms, then 200 ms. A third failure is
                // not caught and propagates, and a non-transient error propagates on the first
                // try.
                Thread.Sleep(100 * attempt);
            }
            attempt++;
        }
    }

    static bool IsTransient(int code) => code switch
    {
        5 or 6 or 8 or 10 or 13 or 14 => true, // BUSY / LOCKED / READONLY / IOERR / FULL / CANTOPEN
        _ => false,
    };
}
