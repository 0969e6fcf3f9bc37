/*
 * Records a generated wiki page tied to a knowledge item. It keeps the source item ids and scope
 * keys it was built from, two hash strings and timestamps, and CompiledAt stays null until it is
 * set. Both collections default to empty arrays rather than null.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models;

/// <summary>一个综合简介 / 专题概述页面（KnowledgeItem 之上的可重建派生物）。</summary>
public class WikiPage
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public string Slug { get; set; } = "";
    /// <summary>comprehensive_brief（综合简介）/ thematic_review（专题概述）。</summary>
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public IReadOnlyList<long> SourceItemIds { get; set; } = Array.Empty<long>();
    public IReadOnlyList<string> ScopeKeys { get; set; } = Array.Empty<string>();
    /// <summary>
    /// Both hash fields default to an empty string.
    /// </summary>
    public string ContentHash { get; set; } = "";
    public string SourceHash { get; set; } = "";
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
    public DateTime? CompiledAt { get; set; }
}
