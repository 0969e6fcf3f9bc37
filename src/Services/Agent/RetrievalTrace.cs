/*
 * Telemetry model for one retrieval run, filled stage by stage and rendered as text. Callers
 * register each executed path with NewPath and fill it through Record, which numbers hits in
 * enumeration order and derives snippet, lengths and position. Fused entries hold per-path ranks
 * plus RRF, rerank and final scores set by the caller. Render prints the paths in registration
 * order, the entries kept by FinalRank, up to ten cut entries, and the warnings.
 */
using System.Text;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>一条召回路径的一个命中，供 ① 四路卡把每一条都列出来。</summary>
public class PathHit
{
    /// <summary>这条路径内部的名次（从 1 起，与请求里的 top_k 无关）。</summary>
    public int Rank { get; set; }
    /// <summary>
    /// Zero or less for a wiki hit with no source item; IdLabel then omits the source pointer.
    /// </summary>
    public long ItemId { get; set; }
    /// <summary>wiki 命中的任务页 id；非 wiki 命中为 0。见 <see cref="ChunkSearchResult.WikiPageId"/>。</summary>
    public long WikiPageId { get; set; }
    public string Title { get; set; } = "";
    /// <summary>
    /// The score as the path reported it; nothing here normalizes scores across paths.
    /// </summary>
    public float Score { get; set; }
    /// <summary>命中子块的正文预览；没有命中子块时取候选正文。</summary>
    public string Snippet { get; set; } = "";
    /// <summary>命中子块的长度；0 表示这条命中没有块级信息，
    /// 此时候选正文 = <see cref="BodyChars"/>（条目全文）。</summary>
    public int MatchedChars { get; set; }
    /// <summary>候选正文长度。</summary>
    public int BodyChars { get; set; }
    /// <summary>命中子块在文档里的位置："第3–4页 · 正文1890–2041字"；PDF 才有页码；
    /// 没有块级信息时为空。</summary>
    public string Position { get; set; } = "";
    /// <summary>wiki 命中的任务种类（task_outline / task_chapter / task_evidence / wiki_stub_projection）；非 wiki 命中为空。</summary>
    public string WikiKind { get; set; } = "";
}

/// <summary>
/// 单条召回路径一次执行的遥测：它跑出了什么、花了多久。
///
/// 只记录真的执行了的路径，否则 UI 会把"根本没问过"画成"问过但零命中"。
/// </summary>
public class PathTrace
{
    public string Name { get; set; } = "";
    public List<PathHit> Hits { get; } = new();
    /// <summary>
    /// Milliseconds as passed to Record; Render prints them without decimals.
    /// </summary>
    public double ElapsedMs { get; set; }
    /// <summary>这条路径没有产出的原因；Hits 非空时也可能带个说明。</summary>
    public string? Note { get; set; }
}

/// <summary>
/// 融合后、重排前的一条结果。
///
/// 这里保留 <see cref="RankByPath"/> 而不只是一个总分：每条路径内部的名次都能在渲染结果里看到。
/// </summary>
public class FusedEntry
{
    public long ItemId { get; set; }
    /// <summary>wiki 命中的任务页 id；非 wiki 命中为 0。</summary>
    public long WikiPageId { get; set; }
    public string Title { get; set; } = "";
    public string WikiKind { get; set; } = "";             // wiki 命中的种类，与 PathHit.WikiKind 对称
    /// <summary>路径名 → 这条路径内部的名次（1 起）。</summary>
    public Dictionary<string, int> RankByPath { get; } = new();
    public float RrfScore { get; set; }                    // Σ 1/(k+rankᵢ)
    public int FusedRank { get; set; }                     // 按 RrfScore 降序的全局名次
    public float RerankScore { get; set; }                 // 模型相关度分，进重排才有
    public int BodyChars { get; set; }                     // 供模型看的正文长度
    public int MatchedChars { get; set; }                  // 命中片段多长；0 = 块级信息缺失
    /// <summary>供文正文来自哪一条路径。</summary>
    public string BodyFromPath { get; set; } = "";
    public string Position { get; set; } = "";
    public float FinalScore { get; set; }                  // 终分
    public int FinalRank { get; set; }                     // 截断后才有；0 表示被截在 top_k 之外
}

/// <summary>
/// ① 召回链路卡的数据源。把一次统一检索的整条链拍平，
/// 回答的问题是："这次为什么是这几件事，而不是别的？"
///
/// 形状对应四个阶段：召回（各路的名次与分数）→ 融合（并集去重后的 RRF 分）→
/// 重排（模型的相关度分，<see cref="RerankApplied"/>=false 时各条缺分）→ 供文（实拿走的内容长度）。
/// </summary>
public class RetrievalTrace
{
    public string Query { get; set; } = "";
    /// <summary>
    /// Used when the caller sets no scope label.
    /// </summary>
    public string ScopeLabel { get; set; } = "全部分区";
    /// <summary>
    /// Printed only in the header; Render separates kept from cut entries by FinalRank, not by this
    /// value.
    /// </summary>
    public int TopK { get; set; }

    /// <summary>只包含<b>执行过</b>的路径。</summary>
    public List<PathTrace> Paths { get; } = new();

    public List<FusedEntry> Fused { get; } = new();

    /// <summary>
    /// When false, Render leaves out the fused-rank and rerank-score columns.
    /// </summary>
    public bool RerankApplied { get; set; }
    public string RerankNote { get; set; } = "";

    public double TotalMs { get; set; }
    /// <summary>
    /// Each warning becomes one bullet line; an empty list prints a single "none" line.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Adding at creation fixes the order of Paths, which Render numbers ①, ②… in that order; a
    /// path created but never recorded still shows with zero hits.
    /// </summary>
    public PathTrace NewPath(string name)
    {
        var p = new PathTrace { Name = name };
        Paths.Add(p);
        return p;
    }

    public static void Record(PathTrace? path, double elapsedMs, IEnumerable<ChunkSearchResult> hits, string? emptyNote = null)
    {
        // A null path makes the call a no-op, so callers can turn tracing off by passing null.
        if (path == null) return;
        path.ElapsedMs = elapsedMs;
        var i = 0;
        foreach (var h in hits)
        {
            i++;
            // Snippet prefers the matched sub-chunk text and falls back to the chunk body.
            // MatchedChars is 0 when there is no sub-chunk text, which tells Render to skip the
            // sub-chunk note.
            path.Hits.Add(new PathHit
            {
                Rank = i, ItemId = h.ItemId,
                WikiPageId = h.WikiPageId, WikiKind = h.WikiKind,
                Title = h.Title, Score = h.Score,
                Snippet = Snippet(string.IsNullOrEmpty(h.MatchedContent) ? h.ChunkContent : h.MatchedContent),
                MatchedChars = h.MatchedContent?.Length ?? 0,
                BodyChars = h.ChunkContent?.Length ?? 0,
                Position = PositionOf(h),
            });
        }
        // The empty note is set only when no hits were recorded; otherwise any existing note
        // stays.
        if (path.Hits.Count == 0 && emptyNote != null) path.Note = emptyNote;
    }

    /// <summary>命中子块的页码与在全文里的字符偏移，供 UI 画出"这条是在原文哪一块"。</summary>
    public static string PositionOf(ChunkSearchResult? hit)
    {
        if (hit == null) return "";
        var parts = new List<string>(2);
        // Example: PageStart 5, PageEnd 5, CharStart -1 gives "第 5 页". PageStart 0 with chars
        // 10–50 gives only the character range, and neither gives "".
        if (hit.PageStart > 0)
            parts.Add(hit.PageEnd > hit.PageStart ? $"第 {hit.PageStart}–{hit.PageEnd} 页" : $"第 {hit.PageStart} 页");
        if (hit.CharStart >= 0 && hit.CharEnd > hit.CharStart)
            parts.Add($"正文 {hit.CharStart}–{hit.CharEnd} 字");
        return string.Join(" · ", parts);
    }

    /// <summary>统一的来源标签：条目命中 <c>[42]</c>，wiki 命中 <c>[wiki:7/task_outline 源#42]</c>，
    /// 纯 wiki 无源指针 <c>[wiki:7/task_outline]</c>。</summary>
    public static string IdLabel(long itemId, long wikiPageId, string? wikiKind)
    {
        // A positive wiki page id wins; itemId then appears only as the source pointer.
        if (wikiPageId <= 0) return $"[{itemId}]";
        if (itemId <= 0) return $"[wiki:{wikiPageId}/{wikiKind}]";
        return $"[wiki:{wikiPageId}/{wikiKind} 源#{itemId}]";
    }

    /// <summary>命中子块的正文预览（截断）。</summary>
    private static string Snippet(string body, int max = 60)
    {
        if (string.IsNullOrWhiteSpace(body)) return "";
        // Line breaks become spaces so the preview fits one line; past 60 characters it is cut and
        // an ellipsis added.
        var s = body.Replace("\r", " ").Replace("\n", " ").Trim();
        return s.Length > max ? s[..max] + "…" : s;
    }

    /// <summary>渲染为可直接打印的文本（调试 / 日志 / 导出）。</summary>
    public string Render()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"查询「{Query}」 · 分区：{ScopeLabel} · top_k={TopK} · 总耗时 {TotalMs:F0}ms");
        sb.AppendLine();
        sb.AppendLine("━━ 四路召回 ━━");
        sb.AppendLine("（向量路与词面腿给块级命中：命中子块 → 供出它所在的父块；短词分支、图谱扩展节点与 Wiki 页面只能到条目级或句子级）");
        if (Paths.Count == 0) sb.AppendLine("（没有任何一路被执行）");
        for (int i = 0; i < Paths.Count; i++)
        {
            var p = Paths[i];
            // A note gets a warning mark when the path had no hits and a plain separator when it
            // had some.
            var note = p.Note == null ? "" : p.Hits.Count == 0 ? $"   ⚠ {p.Note}" : $"   ｜ {p.Note}";
            // Circled digits cover paths 1 to 6; from 7 on the label becomes "7." and so on.
            sb.AppendLine($"{Circled(i + 1)} {p.Name,-6} {p.Hits.Count,3} 条 {p.ElapsedMs,7:F0}ms{note}");
            foreach (var h in p.Hits)
            {
                // The sub-chunk to parent-block note shows only when MatchedChars is positive.
                var snip = h.MatchedChars > 0 ? $"  ｜命中 {h.MatchedChars} 字子块 → 供出 {h.BodyChars} 字父块" : "";
                var pos = h.Position.Length > 0 ? $"  @ {h.Position}" : "";
                sb.AppendLine($"    #{h.Rank,-2} {IdLabel(h.ItemId, h.WikiPageId, h.WikiKind)} {Trunc(h.Title, 34),-34} score={h.Score:F4}  {h.Snippet}{snip}{pos}");
            }
        }
        sb.AppendLine();

        sb.AppendLine("━━ 融合与重排 ━━");
        if (RerankNote.Length > 0) sb.AppendLine(RerankNote);
        // This message appears only when nothing was fused; if every entry was cut, the section
        // shows just the cut list.
        if (Fused.Count == 0) sb.AppendLine("（融合结果为空）");
        // Only entries kept within top_k (FinalRank > 0) are listed, in final-rank order.
        foreach (var f in Fused.Where(f => f.FinalRank > 0).OrderBy(f => f.FinalRank))
        {
            // Sources are ordered by per-path rank, e.g. {vec:2, bm25:1} prints "bm25#1 vec#2".
            var sources = string.Join(" ", f.RankByPath.OrderBy(kv => kv.Value).Select(kv => $"{kv.Key}#{kv.Value}"));
            var snip = f.MatchedChars > 0 ? $"  供文 {f.BodyChars} 字（命中 {f.MatchedChars} 字）" : $"  供文 {f.BodyChars} 字";
            var pos = f.Position.Length > 0 ? $"  @ {f.Position}" : "";
            var fused = RerankApplied ? $" 融合#{f.FusedRank}" : "";
            var rer = RerankApplied ? $" → 重排 {f.RerankScore:F4}" : "";
            sb.AppendLine($"#{f.FinalRank,-2} {IdLabel(f.ItemId, f.WikiPageId, f.WikiKind)} {Trunc(f.Title, 34),-34} {sources,-26} RRF={f.RrfScore:F4}{fused}{rer} → 终分 {f.FinalScore:F4}  正文来自{f.BodyFromPath}{snip}{pos}");
        }
        // Entries with FinalRank 0 were cut. Their count is printed, then at most ten of them,
        // highest RRF first.
        var cut = Fused.Where(f => f.FinalRank == 0).ToList();
        if (cut.Count > 0)
        {
            sb.AppendLine($"（截在 top_k 之外：{cut.Count} 条）");
            foreach (var f in cut.OrderByDescending(f => f.RrfScore).Take(10))
            {
                var sources = string.Join(" ", f.RankByPath.OrderBy(kv => kv.Value).Select(kv => $"{kv.Key}#{kv.Value}"));
                var fused = RerankApplied ? $" 融合#{f.FusedRank}" : "";
                var rer = RerankApplied ? $" → 重排 {f.RerankScore:F4}" : "";
                sb.AppendLine($"  —  {IdLabel(f.ItemId, f.WikiPageId, f.WikiKind)} {Trunc(f.Title, 34),-34} {sources,-26} RRF={f.RrfScore:F4}{fused}{rer}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("━━ 告警 ━━");
        if (Warnings.Count == 0) sb.AppendLine("无");
        foreach (var w in Warnings) sb.AppendLine("· " + w);
        return sb.ToString();
    }

    private static string Circled(int n) => n switch { 1 => "①", 2 => "②", 3 => "③", 4 => "④", 5 => "⑤", 6 => "⑥", _ => n + "." };
    /// <summary>
    /// Shortens titles to 34 characters plus an ellipsis; Render pads them to 34 so the columns
    /// line up.
    /// </summary>
    private static string Trunc(string s, int max) => string.IsNullOrEmpty(s) ? "" : (s.Length > max ? s[..max] + "…" : s);
}
