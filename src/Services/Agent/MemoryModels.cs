/*
 * Defines the stored shape of a memory and the request used to create one. MemoryKind's numbers
 * and MemoryScope's members are what the memories table keeps, so both enums act as a storage
 * format. MemoryEntry carries everything a row has plus two fields filled only at read time.
 * MemoryWriteRequest is the input side: it has a Title but no id, timestamps, hash or supersession
 * fields, which exist only on MemoryEntry.
 */
using System;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>记忆层（数值即 memories.kind 列：0..3）</summary>
public enum MemoryKind
{
    /// <summary>
    /// The numbers are written to the kind column, so changing or reordering them would make
    /// existing rows read back as a different layer.
    /// </summary>
    Semantic = 0,
    Episodic = 1,
    Procedural = 2,
    UserModel = 3
}

/// <summary>记忆作用域：会话 / 项目 / 全局（库中以 MemoryEnums.Wire 的小写串保存）</summary>
public enum MemoryScope
{
    Session,
    Project,
    Global
}

/// <summary>一条记忆（memories 表一行，列见 MemoryMapper.Columns），也直接序列化给记忆面板。</summary>
public sealed class MemoryEntry
{
    public long Id { get; set; }
    public MemoryKind Kind { get; set; }
    public MemoryScope Scope { get; set; }
    public string SessionId { get; set; } = "";
    public string Project { get; set; } = "";
    public string Type { get; set; } = "fact";
    public string Key { get; set; } = "";
    public string Content { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Source { get; set; } = "";
    /// <summary>
    /// Five is the default for both entries and write requests, and it is the starting value that
    /// MemoryRetention halves over idle time.
    /// </summary>
    public int Importance { get; set; } = 5;
    public int AccessCount { get; set; }
    public DateTime? LastAccessAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsArchived { get; set; }
    public bool IsPinned { get; set; }
    public string ContentHash { get; set; } = "";
    /// <summary>取代本条的记忆 id（0 = 现行）</summary>
    public long SupersededBy { get; set; }
    public DateTime? SupersededAt { get; set; }

    /// <summary>召回相关度（检索时填写，不入库）</summary>
    public double RelevanceScore { get; set; }
    /// <summary>取代本条的现行记忆摘录（仅列出已取代条目时填写）</summary>
    public string SupersedingExcerpt { get; set; } = "";
    /// <summary>
    /// Derived only, never stored; any id above zero counts, so both 0 and a negative value read as
    /// current.
    /// </summary>
    public bool IsSuperseded => SupersededBy > 0;
}

/// <summary>写入请求：MemoryService.Save / MemoryWriter 按 Kind 路由到对应存储。</summary>
public sealed class MemoryWriteRequest
{
    public MemoryKind Kind { get; set; }
    public MemoryScope Scope { get; set; }
    public string SessionId { get; set; } = "";
    public string Project { get; set; } = "";
    public string Type { get; set; } = "fact";
    /// <summary>为空时由 MemoryWriter 按类型+内容生成</summary>
    public string Key { get; set; } = "";
    public string Title { get; set; } = "";
    public string Content { get; set; } = "";
    public int Importance { get; set; } = 5;
    public string Source { get; set; } = "agent";
    public string Tags { get; set; } = "";
    public bool Pinned { get; set; }
}
