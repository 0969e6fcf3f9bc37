/*
 * Maps memory scopes to and from the lowercase strings stored in the database, gives each scope a
 * recall weight, and picks an icon per memory type. It also infers the scope a new memory is
 * written to, and ConsolidationMode lists the consolidation settings.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>作用域在库中的小写串、解析、召回权重与类型图标。</summary>
public static class MemoryEnums
{
    /// <summary>
    /// Any value other than Session or Project is written as global, which ParseScope reads back as
    /// Global.
    /// </summary>
    public static string Wire(MemoryScope scope) => scope switch
    {
        MemoryScope.Session => "session",
        MemoryScope.Project => "project",
        _ => "global"
    };

    /// <summary>库中 scope 列 → 枚举；空或不认识的值按列默认值 global。</summary>
    public static MemoryScope ParseScope(string? raw) => (raw ?? "").Trim().ToLowerInvariant() switch
    {
        "session" => MemoryScope.Session,
        "project" => MemoryScope.Project,
        _ => MemoryScope.Global
    };

    /// <summary>作用域权重（仅 ScopeWeighted 召回）：会话 > 项目 > 全局。</summary>
    public static double ScopeWeight(MemoryScope scope) => scope switch
    {
        MemoryScope.Session => 1.3,
        MemoryScope.Project => 1.15,
        _ => 1.0
    };

    /// <summary>注入行与列表用的类型图标。</summary>
    public static string Icon(string? type) => (type ?? "").ToLowerInvariant() switch
    {
        "soul" => "🧬",
        "profile" or "user" => "👤",
        "preference" => "💡",
        "feedback" => "🔁",
        "fact" => "📌",
        "episode" => "📖",
        "skill" or "lesson" or "workflow" or "procedural" => "🛠",
        _ => "📝"
    };
}

/// <summary>写入作用域推断：有项目进项目，否则有会话进会话，否则全局。</summary>
public static class MemoryScopes
{
    /// <summary>
    /// Project outranks session: with both a session id and a project, the memory goes to Project
    /// scope; empty strings count as absent.
    /// </summary>
    public static MemoryScope Resolve(string? sessionId, string? project)
        => !string.IsNullOrEmpty(project) ? MemoryScope.Project
         : !string.IsNullOrEmpty(sessionId) ? MemoryScope.Session
         : MemoryScope.Global;
}

/// <summary>记忆巩固模式（AP_MEMORY_CONSOLIDATE：off / dry / auto）。</summary>
public enum ConsolidationMode
{
    Off,
    DryRun,
    Auto
}
