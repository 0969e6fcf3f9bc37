/*
 * Persists paper projects, their section checkpoints, per-project conversation memories and
 * proposal-report projects in one local SQLite file. A static constructor creates or upgrades the
 * schema once, before any other member runs, and then repairs the Memories table. Every public
 * method opens its own short-lived connection, runs parameterized SQL and closes it, so callers
 * share no connection or transaction state. Project rows are written as whole-row replacements
 * keyed by Id, and reads map NULL text columns back to null properties. Proposal projects keep
 * their nested template, content and export objects as JSON text in the same database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Infrastructure;
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 论文项目与本地记忆持久化管理器
    /// </summary>
    public class ProjectManager
    {
        /// <summary>
        /// Each access calls DataDirConfig.GetPath again rather than caching the result, so the
        /// connection string always follows whatever path that call returns.
        /// </summary>
        private static string DbPath => DataDirConfig.GetPath("data.db");
        private static string ConnectionString => $"Data Source={DbPath}";

        /// <summary>
        /// The runtime runs this once, before the first use of any static member, so every public
        /// method can assume the tables already exist.
        /// </summary>
        static ProjectManager()
        {
            InitializeDatabase();
        }

        /// <summary>
        /// Creates the tables, adds any missing Projects columns, then calls MigrateDatabase; the
        /// order matters because the migration reads the Memories definition this method creates.
        /// </summary>
        private static void InitializeDatabase()
        {
            try
            {
                // The null-forgiving operator assumes DbPath has a directory part;
                // GetDirectoryName returns null for a root path, and the call would then fail.
                var dir = Path.GetDirectoryName(DbPath)!;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                using var connection = new SqliteConnection(ConnectionString);
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Projects (
                            Id TEXT PRIMARY KEY,
                            Title TEXT,
                            Discipline TEXT,
                            Difficulty TEXT,
                            CurrentStage TEXT,
                            Status TEXT,
                            TopicData TEXT,
                            ProposalData TEXT,
                            OutlineData TEXT,
                            TotalProgress REAL,
                            CreateTime TEXT,
                            LastUpdateTime TEXT
                        );
                        -- 检查并添加缺失的列 (针对旧版本数据库)
                        PRAGMA table_info(Projects);";

                // SQLite column names are case-insensitive, so the lookup ignores case, and a
                // column stored as "discipline" counts as present.
                var hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The reader is disposed in its own block before the command is reused; a command
                // cannot run ALTER TABLE while its reader on the same connection is still open.
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        hash.Add(reader.GetString(1));
                    }
                }

                // 动态添加可能缺失的列
                string[] newCols = { "Discipline", "Difficulty", "CurrentStage", "TopicData", "ProposalData", "OutlineData", "TotalProgress" };
                // Only these seven names are checked; on a database that already has all of them,
                // the loop runs no statements, and on one that lacks, say, OutlineData, it adds
                // just that column with NULL in every old row.
                foreach (var col in newCols)
                {
                    if (!hash.Contains(col))
                    {
                        // TotalProgress is the only numeric column in the list, matching the REAL
                        // type in the CREATE statement above; the others are added as TEXT.
                        string type = col == "TotalProgress" ? "REAL" : "TEXT";
                        // Column names cannot be bound as SQL parameters, so the name is put into
                        // the text directly; it always comes from the fixed array above.
                        command.CommandText = $"ALTER TABLE Projects ADD COLUMN {col} {type};";
                        command.ExecuteNonQuery();
                    }
                }

                // Checkpoints references Projects by foreign key, while Memories is declared here
                // without one; IF NOT EXISTS leaves tables that already exist, with their old
                // definitions, untouched.
                command.CommandText = @"
                        CREATE TABLE IF NOT EXISTS Checkpoints (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProjectId TEXT,
                            SectionTitle TEXT,
                            Content TEXT,
                            Status TEXT,
                            OrderIndex INTEGER,
                            FOREIGN KEY(ProjectId) REFERENCES Projects(Id)
                        );
                        CREATE TABLE IF NOT EXISTS Memories (
                            Id INTEGER PRIMARY KEY AUTOINCREMENT,
                            ProjectId TEXT,
                            Role TEXT,
                            Content TEXT,
                            Timestamp TEXT
                        );
                        CREATE TABLE IF NOT EXISTS ProposalProjects (
                            Id TEXT PRIMARY KEY,
                            TopicId TEXT,
                            TopicTitle TEXT,
                            CreatedTime TEXT,
                            LastModifiedTime TEXT,
                            CurrentStep INTEGER,
                            TemplateJson TEXT,
                            ContentConfigsJson TEXT,
                            GeneratedContent TEXT,
                            EditedContent TEXT,
                            ExportJson TEXT
                        )";
                // Runs all three CREATE statements as one command, so on a fresh file the whole
                // remaining schema appears in one call.
                command.ExecuteNonQuery();

                // 迁移旧版本数据库（去除 Memories 表外键约束）
                MigrateDatabase();
            }
            catch (Exception)
            {
                // Rethrowing from code reached by the static constructor surfaces as a
                // TypeInitializationException on first use, and the class stays unusable for the
                // rest of the process.
                throw;
            }
        }

        /// <summary>
        /// 数据库迁移：修复旧版本数据库结构问题
        /// </summary>
        private static void MigrateDatabase()
        {
            // Every failure here is swallowed, so a database whose Memories table keeps its
            // foreign key still loads and the static constructor completes.
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                connection.Open();
                var command = connection.CreateCommand();

                // 检查是否需要迁移：如果 Memories 表带有外键约束，需要重建
                command.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='Memories'";
                // ExecuteScalar returns null when no Memories table exists; the fallback to an
                // empty string makes the Contains check below simply false.
                var tableSql = command.ExecuteScalar()?.ToString() ?? "";

                // 如果表定义中包含外键约束，说明是旧版本，需要迁移
                if (tableSql.Contains("FOREIGN KEY"))
                {
                    // 创建新表
                    command.CommandText = @"PRAGMA foreign_keys=off;CREATE TABLE IF NOT EXISTS Memories_new (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId TEXT, Role TEXT, Content TEXT, Timestamp TEXT);INSERT OR IGNORE INTO Memories_new (Id, ProjectId, Role, Content, Timestamp) SELECT Id, ProjectId, Role, Content, Timestamp FROM Memories;DROP TABLE IF EXISTS Memories;ALTER TABLE Memories_new RENAME TO Memories;PRAGMA foreign_keys=on;";
                    // Rebuilds the table in place: copies every row with its Id into Memories_new,
                    // drops the old table and renames the copy, with foreign key enforcement
                    // switched off while the tables are swapped and on again afterwards.
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                // 迁移失败不影响主流程
            }
        }

        /// <summary>
        /// 保存或更新论文项目流转状态
        /// </summary>
        public static async Task SaveProjectAsync(PaperProject project)
        {
            // Rejects a null project or an empty Id before opening a connection, because Id is the
            // primary key that decides which row gets replaced.
            if (project == null || string.IsNullOrEmpty(project.Id))
            {
                throw new ArgumentException("项目信息不完整或ID为空");
            }

            // INSERT OR REPLACE writes every column, so a property left null on the project clears
            // that column in the stored row instead of keeping the old value.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = @"
                    INSERT OR REPLACE INTO Projects (Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime)
                    VALUES ($id, $title, $discipline, $difficulty, $currentStage, $status, $topicData, $proposalData, $outline, $progress, $createTime, $updateTime)";

            command.Parameters.AddWithValue("$id", project.Id);
            // The cast to object lets the null-coalescing operator choose between a string and
            // DBNull.Value; a null string would not be stored as SQL NULL.
            command.Parameters.AddWithValue("$title", project.Title ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$discipline", project.Discipline ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$difficulty", project.Difficulty ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$currentStage", project.CurrentStage ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$status", project.Status ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$topicData", project.TopicData ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$proposalData", project.ProposalData ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$outline", project.OutlineData ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$progress", project.TotalProgress);
            // The round-trip "o" format keeps the full precision and time-zone offset, which
            // DateTime.Parse in the read methods turns back into a DateTime.
            command.Parameters.AddWithValue("$createTime", project.CreateTime.ToString("o"));
            // The stored update time is always the moment of saving; project.LastUpdateTime is
            // ignored, so GetAllProjectsAsync lists the most recently saved project first.
            command.Parameters.AddWithValue("$updateTime", DateTime.Now.ToString("o"));

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 获取所有项目列表
        /// </summary>
        public static async Task<List<PaperProject>> GetAllProjectsAsync()
        {
            var projects = new List<PaperProject>();
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // LastUpdateTime is sorted as text; round-trip strings written with the same offset
            // compare in time order, so newer saves come first.
            command.CommandText = "SELECT Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime FROM Projects ORDER BY LastUpdateTime DESC";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // The nullable text columns map to null and a NULL progress maps to 0, but both
                // time columns are parsed unconditionally, so a row must have them set to be read.
                projects.Add(new PaperProject
                {
                    Id = reader.GetString(0),
                    Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Discipline = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Difficulty = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CurrentStage = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                    TopicData = reader.IsDBNull(6) ? null : reader.GetString(6),
                    ProposalData = reader.IsDBNull(7) ? null : reader.GetString(7),
                    OutlineData = reader.IsDBNull(8) ? null : reader.GetString(8),
                    TotalProgress = reader.IsDBNull(9) ? 0 : reader.GetDouble(9),
                    CreateTime = DateTime.Parse(reader.GetString(10)),
                    LastUpdateTime = DateTime.Parse(reader.GetString(11))
                });
            }
            return projects;
        }

        /// <summary>
        /// Emulates an upsert keyed by ProjectId and SectionTitle, which have no unique constraint:
        /// the UPDATE changes any matching rows, and the INSERT adds one only when no match exists.
        /// </summary>
        public static async Task UpdateCheckpointAsync(TaskCheckpoint cp)
        {
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // With project "p1" and title "Intro" absent, the UPDATE touches zero rows and the NOT
            // EXISTS is true, so one row is inserted; on a second call the UPDATE rewrites it and
            // the INSERT selects nothing.
            command.CommandText = @"
                    UPDATE Checkpoints SET Content = $content, Status = $status, OrderIndex = $idx
                    WHERE ProjectId = $pid AND SectionTitle = $title;
                    INSERT INTO Checkpoints (ProjectId, SectionTitle, Content, Status, OrderIndex)
                    SELECT $pid, $title, $content, $status, $idx
                    WHERE NOT EXISTS (SELECT 1 FROM Checkpoints WHERE ProjectId = $pid AND SectionTitle = $title)";
            command.Parameters.AddWithValue("$pid", cp.ProjectId);
            command.Parameters.AddWithValue("$title", cp.SectionTitle);
            // A null Content is stored as an empty string, so readers of Checkpoints see text
            // rather than NULL.
            command.Parameters.AddWithValue("$content", cp.Content ?? "");
            command.Parameters.AddWithValue("$status", cp.Status);
            command.Parameters.AddWithValue("$idx", cp.OrderIndex);
            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Appends one conversation turn for a project, stamped with the current time; the outer
        /// catch discards every failure, so the caller cannot tell whether the row was saved.
        /// </summary>
        public static async Task AddMemoryAsync(string projectId, string role, string content)
        {
            try
            {
                using var connection = new SqliteConnection(ConnectionString);
                await connection.OpenAsync();
                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO Memories (ProjectId, Role, Content, Timestamp) VALUES ($pid, $role, $content, $time)";
                command.Parameters.AddWithValue("$pid", projectId);
                command.Parameters.AddWithValue("$role", role);
                command.Parameters.AddWithValue("$content", content);
                command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));

                try
                {
                    // SQLite error code 19 is SQLITE_CONSTRAINT; only that code takes the retry
                    // path below, and any other error goes straight to the outer catch.
                    await command.ExecuteNonQueryAsync();
                }
                catch (SqliteException ex) when (ex.SqliteErrorCode == 19) // Error 19 is Constraint Violation
                {
                    // Attempt a "Self-Healing" INSERT OR IGNORE into Projects first
                    command.Parameters.Clear();
                    // The placeholder project gets an empty title and the same timestamp for both
                    // time columns, which lets GetAllProjectsAsync parse it; OR IGNORE leaves an
                    // existing project row as it is.
                    command.CommandText = "INSERT OR IGNORE INTO Projects (Id, Title, CreateTime, LastUpdateTime) VALUES ($pid, '', $time, $time)";
                    command.Parameters.AddWithValue("$pid", projectId);
                    command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));
                    await command.ExecuteNonQueryAsync();

                    // Retry the memory insertion
                    command.Parameters.Clear();
                    command.CommandText = "INSERT INTO Memories (ProjectId, Role, Content, Timestamp) VALUES ($pid, $role, $content, $time)";
                    command.Parameters.AddWithValue("$pid", projectId);
                    command.Parameters.AddWithValue("$role", role);
                    command.Parameters.AddWithValue("$content", content);
                    command.Parameters.AddWithValue("$time", DateTime.Now.ToString("o"));
                    // This retry runs once; if it also fails, the exception reaches the outer
                    // catch and is discarded like any other.
                    await command.ExecuteNonQueryAsync();
                }
            }
            catch (Exception)
            {
                // 记忆保存失败不应阻塞主流程，静默处理即可
            }
        }

        /// <summary>
        /// Returns at most limit entries, each formatted as "Role: Content", for building a prompt
        /// context from the latest turns.
        /// </summary>
        public static async Task<List<string>> GetContextAsync(string projectId, int limit = 10)
        {
            var history = new List<string>();
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Ordering by Id descending with LIMIT picks the newest rows; with Ids 1 to 15 and
            // limit 10 the reader returns 15 down to 6.
            command.CommandText = "SELECT Role, Content FROM Memories WHERE ProjectId = $pid ORDER BY Id DESC LIMIT $limit";
            command.Parameters.AddWithValue("$pid", projectId);
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                history.Add(reader.GetString(0) + ": " + reader.GetString(1));
            }
            // Reversing restores chronological order, so the list above becomes 6 through 15 with
            // the oldest of the kept turns first.
            history.Reverse();
            return history;
        }

        /// <summary>
        /// 根据ID获取单个项目
        /// </summary>
        public static async Task<PaperProject?> GetProjectByIdAsync(string id)
        {
            // Reads the same twelve columns in the same order as GetAllProjectsAsync and applies
            // the same null handling, so both return identical objects for the same row.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Id, Title, Discipline, Difficulty, CurrentStage, Status, TopicData, ProposalData, OutlineData, TotalProgress, CreateTime, LastUpdateTime FROM Projects WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return new PaperProject
                {
                    Id = reader.GetString(0),
                    Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                    Discipline = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Difficulty = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CurrentStage = reader.IsDBNull(4) ? null : reader.GetString(4),
                    Status = reader.IsDBNull(5) ? null : reader.GetString(5),
                    TopicData = reader.IsDBNull(6) ? null : reader.GetString(6),
                    ProposalData = reader.IsDBNull(7) ? null : reader.GetString(7),
                    OutlineData = reader.IsDBNull(8) ? null : reader.GetString(8),
                    TotalProgress = reader.IsDBNull(9) ? 0 : reader.GetDouble(9),
                    CreateTime = DateTime.Parse(reader.GetString(10)),
                    LastUpdateTime = DateTime.Parse(reader.GetString(11))
                };
            }
            // No row with this Id yields null rather than an exception.
            return null;
        }

        /// <summary>
        /// 计算项目整体进度（基于检查点完成情况）
        /// </summary>
        public static async Task<double> GetProjectProgressAsync(string projectId)
        {
            // Progress is derived from checkpoint rows and is independent of the TotalProgress
            // column that SaveProjectAsync stores.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = @"
                    SELECT 
                        COUNT(*) as total,
                        SUM(CASE WHEN Status = 'Completed' THEN 1 ELSE 0 END) as completed
                    FROM Checkpoints 
                    WHERE ProjectId = $pid";
            command.Parameters.AddWithValue("$pid", projectId);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                int total = reader.GetInt32(0);
                // SUM over zero rows is NULL in SQL, so a project without checkpoints would fail
                // GetInt32 without this check.
                int completed = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);

                // Guards the division: zero checkpoints means 0 progress rather than NaN.
                if (total == 0) return 0;
                // The cast makes the division floating point; 3 completed of 4 gives 0.75, times
                // 100 is 75.0.
                return (double)completed / total * 100;
            }
            return 0;
        }

        // ==================== 开题报告相关方法 ====================

        /// <summary>
        /// 保存或更新开题报告项目
        /// </summary>
        public static async Task SaveProposalProjectAsync(ProposalProject project)
        {
            // Same precondition as SaveProjectAsync: Id is the ProposalProjects primary key that
            // the replace is keyed on.
            if (project == null || string.IsNullOrEmpty(project.Id))
            {
                throw new ArgumentException("开题报告项目信息不完整");
            }

            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = @"
                    INSERT OR REPLACE INTO ProposalProjects 
                    (Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson)
                    VALUES ($id, $topicId, $topicTitle, $createdTime, $lastModifiedTime, $currentStep, $templateJson, $contentConfigsJson, $generatedContent, $editedContent, $exportJson)";

            command.Parameters.AddWithValue("$id", project.Id);
            command.Parameters.AddWithValue("$topicId", project.TopicId ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$topicTitle", project.TopicTitle ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$createdTime", project.CreatedTime.ToString("o"));
            // As with paper projects, the stored modification time is always the save time, which
            // orders GetAllProposalProjectsAsync.
            command.Parameters.AddWithValue("$lastModifiedTime", DateTime.Now.ToString("o"));
            command.Parameters.AddWithValue("$currentStep", project.CurrentStep);
            // Template and Export are stored as System.Text.Json text and read back with the same
            // serializer, so their shape must survive JSON round-tripping.
            command.Parameters.AddWithValue("$templateJson", project.Template != null ? System.Text.Json.JsonSerializer.Serialize(project.Template) : DBNull.Value);
            // An empty ContentConfigs list is stored as NULL, like a null list; both read back as
            // an empty list, so the two cases cannot be told apart after loading.
            command.Parameters.AddWithValue("$contentConfigsJson", project.ContentConfigs != null && project.ContentConfigs.Count > 0 ? System.Text.Json.JsonSerializer.Serialize(project.ContentConfigs) : DBNull.Value);
            command.Parameters.AddWithValue("$generatedContent", project.GeneratedContent ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$editedContent", project.EditedContent ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$exportJson", project.Export != null ? System.Text.Json.JsonSerializer.Serialize(project.Export) : DBNull.Value);

            await command.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// 根据ID获取开题报告项目
        /// </summary>
        public static async Task<ProposalProject?> GetProposalProjectByIdAsync(string id)
        {
            // Column order in the SELECT must match the ordinals used in the initializer below.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson FROM ProposalProjects WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);

            using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // CreatedTime, LastModifiedTime and CurrentStep are read without null checks;
                // every row written by SaveProposalProjectAsync fills all three.
                var project = new ProposalProject
                {
                    Id = reader.GetString(0),
                    TopicId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    TopicTitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CreatedTime = DateTime.Parse(reader.GetString(3)),
                    LastModifiedTime = DateTime.Parse(reader.GetString(4)),
                    CurrentStep = reader.GetInt32(5),
                    Template = reader.IsDBNull(6) ? null : System.Text.Json.JsonSerializer.Deserialize<TemplateInfo>(reader.GetString(6)),
                    ContentConfigs = reader.IsDBNull(7) ? new List<ContentConfigItem>() : System.Text.Json.JsonSerializer.Deserialize<List<ContentConfigItem>>(reader.GetString(7)) ?? new List<ContentConfigItem>(),
                    GeneratedContent = reader.IsDBNull(8) ? null : reader.GetString(8),
                    EditedContent = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Export = reader.IsDBNull(10) ? null : System.Text.Json.JsonSerializer.Deserialize<ExportInfo>(reader.GetString(10))
                };
                return project;
            }
            return null;
        }

        /// <summary>
        /// 获取所有开题报告项目列表
        /// </summary>
        public static async Task<List<ProposalProject>> GetAllProposalProjectsAsync()
        {
            // Mirrors GetProposalProjectByIdAsync row by row, ordered newest first by the stored
            // modification-time text.
            var projects = new List<ProposalProject>();
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "SELECT Id, TopicId, TopicTitle, CreatedTime, LastModifiedTime, CurrentStep, TemplateJson, ContentConfigsJson, GeneratedContent, EditedContent, ExportJson FROM ProposalProjects ORDER BY LastModifiedTime DESC";

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                var project = new ProposalProject
                {
                    Id = reader.GetString(0),
                    TopicId = reader.IsDBNull(1) ? null : reader.GetString(1),
                    TopicTitle = reader.IsDBNull(2) ? null : reader.GetString(2),
                    CreatedTime = DateTime.Parse(reader.GetString(3)),
                    LastModifiedTime = DateTime.Parse(reader.GetString(4)),
                    CurrentStep = reader.GetInt32(5),
                    Template = reader.IsDBNull(6) ? null : System.Text.Json.JsonSerializer.Deserialize<TemplateInfo>(reader.GetString(6)),
                    ContentConfigs = reader.IsDBNull(7) ? new List<ContentConfigItem>() : System.Text.Json.JsonSerializer.Deserialize<List<ContentConfigItem>>(reader.GetString(7)) ?? new List<ContentConfigItem>(),
                    GeneratedContent = reader.IsDBNull(8) ? null : reader.GetString(8),
                    EditedContent = reader.IsDBNull(9) ? null : reader.GetString(9),
                    Export = reader.IsDBNull(10) ? null : System.Text.Json.JsonSerializer.Deserialize<ExportInfo>(reader.GetString(10))
                };
                projects.Add(project);
            }
            return projects;
        }

        /// <summary>
        /// 删除项目及其检查点、记忆和开题报告数据
        /// </summary>
        public static async Task DeleteProjectAsync(string id)
        {
            // Removes every row tied to this id across all four tables, or none of them if any
            // statement fails.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();

            // Commands on a connection with an open transaction must be attached to it, which is
            // why the transaction is assigned to the command before any statement runs.
            using var transaction = connection.BeginTransaction();
            command.Transaction = transaction;

            try
            {
                command.CommandText = "DELETE FROM Checkpoints WHERE ProjectId = $id";
                command.Parameters.Clear();
                // The $id parameter is bound once and stays on the command, so the next three
                // statements reuse the same value.
                command.Parameters.AddWithValue("$id", id);
                await command.ExecuteNonQueryAsync();

                // Child rows in Checkpoints and Memories go before the Projects row, so at no step
                // do they point at a missing project.
                command.CommandText = "DELETE FROM Memories WHERE ProjectId = $id";
                await command.ExecuteNonQueryAsync();

                command.CommandText = "DELETE FROM Projects WHERE Id = $id";
                await command.ExecuteNonQueryAsync();

                // The same id also removes a proposal project whose Id equals the paper project's
                // Id; a proposal project with a different Id is left in place.
                command.CommandText = "DELETE FROM ProposalProjects WHERE Id = $id";
                await command.ExecuteNonQueryAsync();

                transaction.Commit();
            }
            catch
            {
                // Rollback undoes every delete made so far, and the rethrow passes the original
                // error to the caller.
                transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// 删除开题报告项目
        /// </summary>
        public static async Task DeleteProposalProjectAsync(string id)
        {
            // Touches only ProposalProjects; an id with no matching row completes without error.
            using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM ProposalProjects WHERE Id = $id";
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync();
        }
    }
}
