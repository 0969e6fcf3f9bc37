/*
 * Gives the knowledge database's file path and opens SQLite connections to it.
 */
using Microsoft.Data.Sqlite;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>知识库 SQLite 连接工厂（KnowledgeDbContext 实现）。</summary>
public interface IKnowledgeDbContext
{
    string DbPath { get; }
    SqliteConnection OpenConnection();
}
