/*
 * Holds the relation type and relation origin strings as constants, plus arrays of the valid
 * values, a set of the types treated as undirected and a validity check. It also gives Chinese
 * display labels for types and origins. Labels fall back to the raw value for unknown strings and
 * to a placeholder for blank ones, so rows with other values still show something.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 知识关系的类型与来源取值。单一真相源：写入校验、菜单、反向文案与图谱溯源都从这里取，
/// 不再散着裸字符串 "cites" / "supports"。
/// </summary>
public static class KnowledgeRelationTypes
{
    // ── 关系类型（knowledge_connections.relation_type）──
    public const string Cites = "cites";
    /// <summary>
    /// IsValid, the Symmetric set and Label all compare ordinally and case-sensitively, so
    /// "Supports" is not the same type as "supports".
    /// </summary>
    public const string Supports = "supports";
    public const string Contradicts = "contradicts";
    public const string RelatedTo = "related_to";
    public const string Extends = "extends";
    /// <summary>
    /// A new type must be added to All and to Label; otherwise IsValid rejects it and the label
    /// shows the raw string.
    /// </summary>
    public const string PartOf = "part_of";

    /// <summary>全部有效类型（界面单选菜单、写入校验、候选列表的唯一来源）。</summary>
    public static readonly string[] All =
    [
        Cites, Supports, Contradicts, RelatedTo, Extends, PartOf,
    ];

    /// <summary>以斜杠分隔的类型清单，供提示文案使用。</summary>
    public static string Hint { get; } = string.Join("/", All);

    /// <summary>「双向」类型：A 与 B 是等价的——由哪一侧发起都是同一条边。
    /// 别的类型都是有向的。</summary>
    public static readonly HashSet<string> Symmetric = new(StringComparer.Ordinal)
    {
        RelatedTo,
    };

    /// <summary>关系来源：用户在知识图谱里手动连的。</summary>
    public const string OriginManual = "manual";
    /// <summary>来源：模型判出来的。</summary>
    public const string OriginLlm = "llm";
    /// <summary>来源：Wiki 正文里的互链自动生成。</summary>
    public const string OriginWiki = "wiki";
    /// <summary>来源：参考文献解析自动匹配。</summary>
    public const string OriginReference = "reference";
    /// <summary>来源：向量相似度自动建边。</summary>
    public const string OriginSimilarity = "similarity";

    /// <summary>全部来源（5 条）。</summary>
    public static readonly string[] OriginAll =
    [
        OriginManual, OriginLlm, OriginWiki, OriginReference, OriginSimilarity,
    ];

    /// <summary>
    /// Checks exact membership in All. Null, empty or whitespace is rejected before the scan, and
    /// padded values such as "cites " fail.
    /// </summary>
    public static bool IsValid(string t) => !string.IsNullOrWhiteSpace(t) && Array.Exists(All, x => x == t);

    // ── 中文标签（把英文取值换成人能看懂的词）──

    /// <summary>关系类型的中文标签。</summary>
    public static string Label(string type) => type switch
    {
        Cites => "引用",
        Supports => "佐证",
        Contradicts => "反驳",
        RelatedTo => "相关",
        Extends => "扩展",
        PartOf => "属于",
        _ => string.IsNullOrWhiteSpace(type) ? "类型未记录" : type, // 旧数据可能是空串或别的写法
    };

    /// <summary>关系来源的中文标签。</summary>
    public static string OriginLabel(string origin) => origin switch
    {
        OriginManual => "人工指定",
        OriginLlm => "模型判定",
        OriginWiki => "Wiki 互链",
        OriginReference => "参考文献解析",
        OriginSimilarity => "向量相似度",
        _ => string.IsNullOrWhiteSpace(origin) ? "来源未记录" : origin,
    };
}
