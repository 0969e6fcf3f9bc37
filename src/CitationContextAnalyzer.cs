/*
 * Verifies a parsed Word document's reference list and suggests how to fix each entry, then finds
 * body paragraphs that may need new citations. AnalyzeExistingAsync verifies every reference
 * through CitationVerifyService and attaches each result to its RefListItem. It then builds one
 * CitationFixSuggestion per reference from that item's in-text marks and verification status, and
 * measures paragraph coverage to set TargetAddCount. AnalyzeMissingAsync reads OriginalAnalysis
 * and TargetAddCount from that report, so it must run after AnalyzeExistingAsync. It filters
 * candidate paragraphs by rules, asks an AI model in batches which ones make claims, and searches
 * literature sources for candidates, falling back to regex keyword detection when the AI yields
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant;

/// <summary>单条参考文献修改建议</summary>
public class CitationFixSuggestion
{
    /// <summary>
    /// The same instance taken from analysis.RefList, so the VerifyResult attached during
    /// verification is readable through this property.
    /// </summary>
    public RefListItem RefItem { get; set; } = new();
    /// <summary>
    /// An empty list means the reference is never cited in the body; UnusedRefCount and the
    /// existing-valid count used for TargetAddCount both depend on this count.
    /// </summary>
    public List<InTextCitationMark> RelatedMarks { get; set; } = new();
    /// <summary>
    /// The report's VerifiedCount, FabricatedCount and ReplaceCount tally this value; NeedManual
    /// entries are counted by none of them.
    /// </summary>
    public CitationAction RecommendedAction { get; set; }
    public string ActionReason { get; set; } = "";        // 为什么推荐此操作
    /// <summary>
    /// Only assigned on the Replace paths, from the matched record or the top search result.
    /// </summary>
    public CitationResult? BestCandidate { get; set; }    // 替换/补充推荐的文献
    public string SuggestedFormatted { get; set; } = "";  // 修改后应有的格式化引用
    public string ContextSummary { get; set; } = "";      // 引用上下文摘要
    /// <summary>
    /// Set to true together with the NeedManual action.
    /// </summary>
    public bool IsManualReviewNeeded { get; set; }
    public string ManualHint { get; set; } = "";
}

/// <summary>补充引用建议（针对无引用但需要支撑的段落）</summary>
public class MissingCitationSuggestion
{
    /// <summary>
    /// Index into WordDocumentAnalysis.BodyParagraphs, matching InTextCitationMark.ParagraphIndex.
    /// </summary>
    public int ParagraphIndex { get; set; }
    public string ParagraphText { get; set; } = "";
    public string Claim { get; set; } = "";               // 需要支撑的论断
    public string SearchKeywords { get; set; } = "";      // 建议搜索关键词
    public string InsertAfterText { get; set; } = "";    // AI 提取的定位片段（句号前末尾关键词 或 作者名/文献名）
    /// <summary>
    /// The AI path falls back to "before_period" when the reply omits position; the keyword
    /// fallback path leaves this default unchanged.
    /// </summary>
    public string InsertPosition { get; set; } = "before_period"; // "before_period"（句号前插入）或 "after_author"（作者/文献名后插入）
    /// <summary>
    /// Left empty by the keyword fallback path, which performs no literature search.
    /// </summary>
    public List<CitationResult> SuggestedRefs { get; set; } = new();
}

/// <summary>整份文档的引用分析报告</summary>
public class DocumentCitationReport
{
    /// <summary>
    /// AnalyzeMissingAsync dereferences this with the null-forgiving operator, so a report must
    /// come from AnalyzeExistingAsync before it is passed there.
    /// </summary>
    public WordDocumentAnalysis? OriginalAnalysis { get; set; }
    public List<CitationFixSuggestion> FixSuggestions { get; set; } = new();
    public List<MissingCitationSuggestion> MissingSuggestions { get; set; } = new();
    public int UnusedRefCount { get; set; }               // 仅在正文中从未出现的引用
    /// <summary>
    /// Used as the requested suggestion count in AnalyzeMissingAsync, where DetectMissingCitations
    /// clamps it to the range 1..60.
    /// </summary>
    public int TargetAddCount { get; set; }               // 基于规则算法计算的目标补充数量
    public int TotalParagraphCount { get; set; }          // 正文总段落数
    public int CitedParagraphCount { get; set; }          // 含引用标注的段落数
    /// <summary>
    /// Excludes paragraphs shorter than 30 characters, so this can hold fewer entries than
    /// TotalParagraphCount minus CitedParagraphCount.
    /// </summary>
    public List<int> UncitedParaIndices { get; set; } = new();  // 正文中未被任何引用覆盖的段落索引
    public DateTime GeneratedAt { get; set; }

    /// <summary>
    /// Computed properties that rescan FixSuggestions on every access.
    /// </summary>
    public int VerifiedCount => FixSuggestions.Count(s => s.RecommendedAction == CitationAction.Keep);
    public int FabricatedCount => FixSuggestions.Count(s => s.RecommendedAction == CitationAction.Remove);
    public int ReplaceCount => FixSuggestions.Count(s => s.RecommendedAction == CitationAction.Replace);
    public int MissingCount => MissingSuggestions.Count;
}

/// <summary>
/// 引用上下文分析器
/// - 对文档中每条参考文献，分析正文中对其引用的上下文
/// - 确定修改建议：替换为更恰当的文献 / 删除 / 全部保留
/// - 分析需要补充引用的段落，给出补充建议
/// </summary>
public static class CitationContextAnalyzer
{
    /// <summary>
    /// Progress runs on a 0–100 scale: verification fills 0–50, per-reference suggestions 50–80,
    /// and distribution analysis 80–100. targetFormat overrides the detected citation style when
    /// formatting suggested references.
    /// </summary>
    public static async Task<DocumentCitationReport> AnalyzeExistingAsync(
        WordDocumentAnalysis analysis,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken ct = default,
        string? targetFormat = null)
    {
        var report = new DocumentCitationReport { OriginalAnalysis = analysis };
        var refs = analysis.RefList;
        int totalSteps = 100;

        // ──────────────────────────────────────────────────────
        // 步骤 1/3：批量验真已有参考文献 (0 → 50)
        // ──────────────────────────────────────────────────────
        progress?.Report((0, totalSteps, $"步骤1/3 — 验真已有参考文献…"));

        // Results are attached by position, so verification results are assumed to keep the order
        // of the raw texts. The inner progress rescales the batch's own count into 0–50; for
        // example, item 3 of 6 reports 3*50/6 = 25.
        var verifyResults = await CitationVerifyService.VerifyBatchAsync(
            refs.Select(r => r.RawText).ToList(),
            new Progress<(int Current, int Total, string Message)>(p =>
            {
                // Math.Max avoids division by zero when the batch reports a total of 0.
                progress?.Report((p.Current * 50 / Math.Max(p.Total, 1), totalSteps, $"步骤1 验真 [{p.Current}/{p.Total}]…"));
            }), ct);

        // 将验真结果挂到 RefListItem 上
        for (int i = 0; i < refs.Count && i < verifyResults.Count; i++)
            refs[i].VerifyResult = verifyResults[i];

        // Cancellation is checked once after the whole batch, before any suggestions are built.
        ct.ThrowIfCancellationRequested();

        // ──────────────────────────────────────────────────────
        // 步骤 2/3：对每条文献生成修改建议 (50 → 80)
        // ──────────────────────────────────────────────────────
        progress?.Report((50, totalSteps, "步骤2/3 — 确定修改建议…"));

        // Marks without a positive reference number are dropped, so they neither attach to a
        // reference nor count as paragraph coverage in step 3.
        var marksByRefNum = analysis.InTextMarks
            .Where(m => m.RefNumber > 0)
            .GroupBy(m => m.RefNumber)
            .ToDictionary(g => g.Key, g => g.ToList());

        for (int i = 0; i < refs.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var item = refs[i];
            // Multiplication happens before integer division; with 10 references, i = 5 gives 50 +
            // 150/10 = 65.
            int stepPct = 50 + i * 30 / Math.Max(refs.Count, 1);
            progress?.Report((stepPct, totalSteps, $"步骤2 分析引用 [{i + 1}/{refs.Count}]…"));

            // A reference with no marks receives an empty list, which BuildFixSuggestion turns
            // into a Remove suggestion without looking at its verification result.
            var suggestion = await BuildFixSuggestion(item,
                marksByRefNum.TryGetValue(item.Number, out var marks) ? marks : new(),
                targetFormat ?? analysis.DetectedFormat, ct);
            report.FixSuggestions.Add(suggestion);
        }

        // Counts references with no in-text marks, whatever action was chosen for them.
        report.UnusedRefCount = report.FixSuggestions.Count(s => s.RelatedMarks.Count == 0);
        ct.ThrowIfCancellationRequested();

        // ──────────────────────────────────────────────────────
        // 步骤 3/3：引用分布分析和补充数量计算 (80 → 100)
        // ──────────────────────────────────────────────────────
        progress?.Report((80, totalSteps, "步骤3/3 — 分析引用分布…"));

        // 计算哪些正文段落被引用覆盖
        var citedParaIndices = new HashSet<int>(
            marksByRefNum.SelectMany(kv => kv.Value).Select(m => m.ParagraphIndex));
        // Counts distinct paragraphs that hold at least one numbered mark; several marks in one
        // paragraph count once.
        report.TotalParagraphCount = analysis.BodyParagraphs.Count;
        report.CitedParagraphCount = citedParaIndices.Count;
        report.UncitedParaIndices = analysis.BodyParagraphs
            .Select((p, i) => (p, i))
            .Where(x => !citedParaIndices.Contains(x.i) && x.p.Length >= 30)
            .Select(x => x.i)
            .ToList();

        // ── 规则算法：计算建议补充数量 ──
        // 已有有效（正文中有标注且不建议删除）引用数
        int existingValid = report.FixSuggestions.Count(s =>
            s.RelatedMarks.Count > 0 && s.RecommendedAction != CitationAction.Remove);

        // 基准：每千字 1 条引用
        int totalWords = Math.Max(1, analysis.TotalWords);
        // At least 5 regardless of length; 12,500 words gives 12, and 3,000 words still gives 5.
        int wordBased  = Math.Max(5, (int)(totalWords / 1000.0)); // 每1000字 1条

        // 建议补充数 = 理想总数 - 已有有效引用数，但设上下限
        int rawGap = Math.Max(0, wordBased - existingValid);
        // Example: wordBased 12 and existingValid 4 give rawGap 8 and computedAdd max(5, 9) = 9,
        // so the target is 8. When existingValid reaches wordBased, rawGap is 0 and the target
        // stays 0 unless uncited paragraphs raise it.
        int computedAdd = Math.Max(5, (int)(wordBased * 0.8));    // 打一个 8 折保守系数
        computedAdd = Math.Min(computedAdd, 20);    // 硬上限 20
        report.TargetAddCount = Math.Min(rawGap, computedAdd);

        // 同时考虑未被任何引用覆盖的段落 — 这些通常是最需要补充的
        if (report.UncitedParaIndices.Count > 0)
        {
            // Uncited paragraphs act as a floor of up to 5; a target of 0 with 7 uncited
            // paragraphs becomes 5.
            var uncitedTarget = Math.Min(5, report.UncitedParaIndices.Count);
            // 将未覆盖段落的重要性纳入：补充数不能低于这个值
            report.TargetAddCount = Math.Max(report.TargetAddCount, uncitedTarget);
        }

        ct.ThrowIfCancellationRequested();

        // Local time, not UTC.
        report.GeneratedAt = DateTime.Now;
        progress?.Report((100, totalSteps, "已有引用分析完成"));
        return report;
    }

    /// <summary>
    /// 分离执行：补充引用分析（独立于已有引用分析，可由 /analyze 命令触发重新计算）
    /// </summary>
    public static async Task AnalyzeMissingAsync(
        DocumentCitationReport report,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken ct = default)
    {
        // A report not produced by AnalyzeExistingAsync may have a null analysis here, and the
        // next statement would then throw.
        var analysis = report.OriginalAnalysis!;

        // The report does not store the grouped marks, so they are rebuilt with the same filter as
        // in AnalyzeExistingAsync.
        var marksByRefNum = analysis.InTextMarks
            .Where(m => m.RefNumber > 0)
            .GroupBy(m => m.RefNumber)
            .ToDictionary(g => g.Key, g => g.ToList());

        int totalSteps = 100;
        progress?.Report((0, totalSteps, $"步骤4/6 — AI分析可补充段落（预计需补充 {report.TargetAddCount} 条）…"));

        // The detector reports percentages from 0 to 100, and these are squeezed into 0–85; for
        // example, 50 is reported as 42.
        report.MissingSuggestions = await DetectMissingCitations(
            analysis.BodyParagraphs, marksByRefNum, report.TargetAddCount, ct,
            p => progress?.Report((p * 85 / 100, totalSteps, $"步骤4 AI分析 {p}%…")));

        ct.ThrowIfCancellationRequested();
        // From here to the end, the method only reports progress, checks cancellation and stamps
        // the time.
        progress?.Report((85, totalSteps, "步骤5/6 — 准备引用重编码…"));

        ct.ThrowIfCancellationRequested();

        progress?.Report((95, totalSteps, "步骤6/6 — 生成分析报告…"));

        report.GeneratedAt = DateTime.Now;
        progress?.Report((100, totalSteps, "补充引用分析完成"));
    }

    /// <summary>
    /// 旧入口：同时执行两部分（向下兼容）
    /// </summary>
    public static async Task<DocumentCitationReport> AnalyzeAsync(
        WordDocumentAnalysis analysis,
        IProgress<(int Current, int Total, string Message)>? progress = null,
        CancellationToken ct = default)
    {
        // The order is required because AnalyzeMissingAsync reads TargetAddCount and
        // OriginalAnalysis from the report that the first call fills in.
        var report = await AnalyzeExistingAsync(analysis, progress, ct);
        await AnalyzeMissingAsync(report, progress, ct);
        return report;
    }

    // ── 单条引用的修改建议 ──────────────────────────────────

    private static async Task<CitationFixSuggestion> BuildFixSuggestion(
        RefListItem item,
        List<InTextCitationMark> relatedMarks,
        string docFormat,
        CancellationToken ct)
    {
        // The action is chosen in a fixed order: no in-text marks means Remove before verification
        // is even consulted; a missing verification result means NeedManual; otherwise the
        // verification status decides. Any status not handled in the switch leaves
        // RecommendedAction at its enum default and ActionReason empty.
        var suggestion = new CitationFixSuggestion
        {
            RefItem = item,
            RelatedMarks = relatedMarks,
            ContextSummary = BuildContextSummary(relatedMarks)
        };

        // ── 情况A：正文中完全没有引用该文献 ──
        if (relatedMarks.Count == 0)
        {
            suggestion.RecommendedAction = CitationAction.Remove;
            suggestion.ActionReason = "正文中未检测到对应引用标注，该参考文献未被正文引用，建议删除。";
            // Even a Remove suggestion carries formatted text when verification matched a record.
            if (item.VerifyResult?.MatchedRecord != null)
                suggestion.SuggestedFormatted = FormatByStyle(
                    item.VerifyResult.MatchedRecord, docFormat, item.Number);
            return suggestion;
        }

        var verify = item.VerifyResult;
        if (verify == null)
        {
            suggestion.RecommendedAction = CitationAction.NeedManual;
            suggestion.ActionReason = "未完成验真，建议手动核查。";
            suggestion.IsManualReviewNeeded = true;
            return suggestion;
        }

        switch (verify.Status)
        {
            case VerifyStatus.Verified:
                suggestion.RecommendedAction = CitationAction.Keep;
                suggestion.ActionReason = $"已在 {verify.MatchedRecord?.Source} 数据库中验证为真实文献，建议保留。";
                if (verify.MatchedRecord != null)
                    suggestion.SuggestedFormatted = FormatByStyle(verify.MatchedRecord, docFormat, item.Number);
                break;

            case VerifyStatus.Suspicious:
            case VerifyStatus.Mismatch:
                suggestion.RecommendedAction = CitationAction.Replace;
                // Suspicious and Mismatch are treated alike; the mismatch descriptions are joined
                // with a full-width semicolon into the reason text.
                suggestion.ActionReason = $"文献存在但字段不符（{string.Join("；", verify.Mismatches)}），建议用数据库正确信息替换。";
                if (verify.MatchedRecord != null)
                {
                    suggestion.BestCandidate = verify.MatchedRecord;
                    suggestion.SuggestedFormatted = FormatByStyle(verify.MatchedRecord, docFormat, item.Number);
                }
                break;

            case VerifyStatus.NotFound:
            case VerifyStatus.CoverageGap:
                // 在多个文献数据库中搜索相关文献以提供替换建议
                var searchResults = await TryFindReplacement(item.Parsed, ct);
                if (searchResults.Count > 0)
                {
                    suggestion.RecommendedAction = CitationAction.Replace;
                    suggestion.ActionReason = $"未找到原文献，但根据上下文找到 {searchResults.Count} 条相关真实文献，建议替换。";
                    // The first result is the newest one, with ties broken by citation count,
                    // because of the ordering inside TryFindReplacement.
                    suggestion.BestCandidate = searchResults.First();
                    suggestion.SuggestedFormatted = FormatByStyle(searchResults.First(), docFormat, item.Number);
                }
                else
                {
                    suggestion.RecommendedAction = CitationAction.Remove;
                    suggestion.ActionReason = "疑似编造文献，在所有已知数据库中均未找到，建议删除正文标注和参考文献条目。";
                }
                break;

            case VerifyStatus.ParseFailed:
                suggestion.RecommendedAction = CitationAction.NeedManual;
                suggestion.IsManualReviewNeeded = true;
                suggestion.ActionReason = "引用文本解析失败，无法自动检测真实性，请手动核查格式。";
                suggestion.ManualHint = "请检查引用格式是否符合 GB/T 7714 或 APA 规范。";
                break;
        }

        return suggestion;
    }

    /// <summary>
    /// Shows the total mark count plus at most three contexts, each cut to 80 characters with an
    /// ellipsis; for example, five marks yield "正文 5 处引用；示例：" followed by three excerpts joined by
    /// " | ".
    /// </summary>
    private static string BuildContextSummary(List<InTextCitationMark> marks)
    {
        if (marks.Count == 0) return "正文中无对应标注";
        var excerpts = marks.Take(3).Select(m =>
            m.Context.Length > 80 ? m.Context[..80] + "…" : m.Context);
        return $"正文 {marks.Count} 处引用；示例：" + string.Join(" | ", excerpts);
    }

    /// <summary>
    /// Searches by title, or by the raw reference text when the title is empty, cut to 100
    /// characters. Results must be more than 0.4 similar to the parsed title, and the top three are
    /// kept, newest first and then by citation count. Any exception yields an empty list, which the
    /// caller treats as no replacement.
    /// </summary>
    private static async Task<List<CitationResult>> TryFindReplacement(ParsedCitation parsed, CancellationToken ct)
    {
        try
        {
            var query = !string.IsNullOrEmpty(parsed.Title) ? parsed.Title : parsed.Raw;
            // 截取有意义的查询词（前100字）
            if (query.Length > 100) query = query[..100];
            // Characters in U+4E00–U+9FFF (CJK Unified Ideographs) mark the query as Chinese,
            // which adds the two Chinese databases to the source list.
            var sources = query.Any(c => c >= '\u4e00' && c <= '\u9fff')
                ? new[] { "SemanticScholar", "OpenAlex", "CrossRef", "CNKI", "Wanfang" }
                : new[] { "SemanticScholar", "OpenAlex", "CrossRef" };
            // Asks for five results, before filtering narrows them to at most three.
            var results = await CitationSearchService.MultiSourceSearchAsync(query, 5, sources);
            // 过滤掉完全不相关的（可用 ParsedCitation.Title 相似度简单筛选）
            return results
                .Where(r => CitationVerifyService.TitleSimilarity(parsed.Title, r.Title) > 0.4)
                .OrderByDescending(r => int.TryParse(r.Year, out int y) ? y : 0)
                .ThenByDescending(r => r.CitedByCount)
                .Take(3)
                .ToList();
        }
        catch { return new List<CitationResult>(); }
    }

    /// <summary>
    /// "APA" and "MLA" select those styles, and every other value, including null or an unknown
    /// name, falls back to GB/T. A positive number adds a bracket prefix such as "[3] ".
    /// </summary>
    private static string FormatByStyle(CitationResult r, string format, int number)
    {
        var formatted = format switch
        {
            "APA" => r.ToAPA(),
            "MLA" => r.ToMLA(),
            _ => r.ToGBT()
        };
        return number > 0 ? $"[{number}] {formatted}" : formatted;
    }

    // ── 补充引用检测 ─────────────────────────────────────────

    /// <summary>
    /// 检测正文中需要补充引用的段落：规则过滤 + AI 二次分析
    /// </summary>
    private static async Task<List<MissingCitationSuggestion>> DetectMissingCitations(
        List<string> bodyParas,
        Dictionary<int, List<InTextCitationMark>> marksByNum,
        int targetCount,
        CancellationToken ct,
        Action<int>? onProgress = null)
    {
        // Example: a target of 0 becomes 1 and a target of 75 becomes 60, so the AI is always
        // asked for at least one suggestion.
        targetCount = Math.Max(1, Math.Min(targetCount, 60)); // 上限 60

        // ── 第1步：规则过滤 ──────────────────────────────────
        var citedParaIndices = new HashSet<int>(
            marksByNum.SelectMany(kv => kv.Value).Select(m => m.ParagraphIndex));

        // 文档结构边界：
        //   bodyStart = 第一个正文章节标题（引言/绪论/第一章/1. 等）
        //   skipUntil = 摘要/关键词/Abstract/目录等非正文段落的结束位置
        int bodyStart = 0;
        // -1 means no front-matter heading such as an abstract, contents or acknowledgements
        // heading was seen before the body start.
        int skipUntil = -1;

        var skipSectionRegex = new System.Text.RegularExpressions.Regex(
            @"^(摘\s*要|Abstract)\s*([：:]|$)|^(关\s*键\s*词|Keywords?)\s*[：:]" +
            @"|^(目\s*录|Contents?|Table\s*of\s*Contents)\s*$" +
            @"|^(致\s*谢|Acknowledgements?)\s*$" +
            @"|^(符号|缩略)\s*(说明|表|对照)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled);

        // Matches lines ending in three or more dots, ellipses or dashes followed by a page
        // number, as in a contents line "绪论......1".
        var tocEntryRegex = new System.Text.RegularExpressions.Regex(
            @"[\.…\-–]{3,}\s*\d+$", // 点线 + 页码 ⇒ 目录条目
            System.Text.RegularExpressions.RegexOptions.Compiled);

        // Matches chapter headings (第N章), numbered section names in Chinese or English, and
        // subsection numbers such as "2.3 Method".
        var bodyChapterRegex = new System.Text.RegularExpressions.Regex(
            // 独立章节标题模式（不需要点线页码）
            @"^第[一二三四五六七八九十\d]+\s*章|^第\s*[1-9]\d*\s*章" +
            @"|^[1-9]\d*[\.\s、]+\s*(绪论|引言|前言|研究背景|文献综述|相关理论|理论基础|研究方法|实验研究|结果与讨论|分析与讨论|讨论|结论|总结|展望|Introduction|Background|Literature\s*Review|Method|Experiment|Results?|Discussion|Conclusion)" +
            @"|^[一二三四五六七八九十]+[、\.\s]+\s*(绪论|引言|前言|研究背景|结论|总结)" +
            @"|^[1-9]\d*\.\d+\s+\S" + // 1.1 / 2.3 等小节
            @"|^Introduction\b|^Conclusion\b|^Method\b|^Results?\b|^Literature\s*Review\b|^Background\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled);

        // Only the first 100 paragraphs are scanned, and the scan stops at the first chapter
        // heading, so later front-matter headings are never seen.
        for (int i = 0; i < Math.Min(bodyParas.Count, 100); i++)
        {
            var p = bodyParas[i].Trim();
            if (string.IsNullOrEmpty(p)) continue;

            // 匹配非正文区标题（摘要/Abstract/目录/致谢等）
            if (skipSectionRegex.IsMatch(p))
            {
                // skipUntil only matters when no chapter heading is found; it then decides where
                // the body starts.
                skipUntil = i;  // 此段本身不可补充引用
                // After a keywords line, the next two paragraphs are also treated as front matter.
                if (System.Text.RegularExpressions.Regex.IsMatch(p, @"^(关\s*键\s*词|Keywords?)\s*[：:]",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                {
                    // 关键词后紧跟摘要正文，再跳过2段
                    skipUntil = i + 2;
                }
                continue;
            }

            // 跳过目录条目（有点线+页码）
            if (tocEntryRegex.IsMatch(p)) continue;

            // 检测正文章节标题 → 记录起始位置
            if (bodyChapterRegex.IsMatch(p))
            {
                // A heading at index 0 leaves bodyStart at 0, and skipUntil stays -1 because the
                // loop breaks before reaching any later paragraph.
                bodyStart = i;
                break;
            }
        }

        // 若未找到明确章节标题，取第一个非摘要段落为正文起点
        if (bodyStart == 0 && skipUntil >= 0)
            bodyStart = Math.Min(skipUntil + 1, bodyParas.Count - 1);

        // ── 最终候选：bodyStart 起、长度 ≥30；未被引用的段落，或已有引用但很长的段落 ──
        var allCandidates = new List<(int Idx, string Text, bool HasExisting)>();
        // Without a chapter heading, the body starts just after the last skipped paragraph; for
        // example, keywords at index 2 give skipUntil 4 and a start of 5, clamped to the last
        // paragraph index.
        for (int i = bodyStart; i < bodyParas.Count; i++)
        {
            var p = bodyParas[i];
            // Paragraphs under 30 characters are skipped, which drops most headings and captions.
            if (p.Length < 30) continue;

            bool hasCited = citedParaIndices.Contains(i);
            if (!hasCited)
            {
                // 未被引用 → 候选
                allCandidates.Add((i, p, false));
            }
            else if (p.Length > 200)
            {
                // 长段落且已有引用 → 可能需要补充更多
                allCandidates.Add((i, p, true));
            }
        }

        // With no candidates, no AI call or search is made.
        if (allCandidates.Count == 0)
            return new List<MissingCitationSuggestion>();

        // 候选列表：优先未被覆盖（无引用的段落），其次——避免选已有引用的段落。
        // 检测列表中各段落 HasExisting 标记在本方法操作后不变，
        // 所以仅通过这个列表的顺序即可保证选择策略。
        var noCitationCands = allCandidates.Where(x => !x.HasExisting).ToList();
        // Uncited paragraphs come first in document order, so batches sent to the AI reach them
        // before any already-cited paragraph.
        var hasCitationCands = allCandidates.Where(x => x.HasExisting).ToList();
        var candidates = new List<(int, string)>();
        candidates.AddRange(noCitationCands.Select(x => (x.Idx, x.Text)));
        // 有引用但较长的段落，最后补充（数量有限）
        int hasCitationTake = Math.Min(hasCitationCands.Count, targetCount * 2);
        // At most twice the target of long, already-cited paragraphs is appended; a target of 8
        // allows up to 16.
        candidates.AddRange(hasCitationCands.Take(hasCitationTake).Select(x => (x.Idx, x.Text)));

        onProgress?.Invoke(10); // AI调用前10%

        // ── 第2步：用 DeepSeek V4 做语义论断判断 ──────────────
        var suggestions = await AnalyzeWithDeepSeek(candidates, targetCount, ct, onProgress);

        onProgress?.Invoke(100);
        return suggestions;
    }

    // ── DeepSeek 批量论断识别 ────────────────────────────────

    private static async Task<List<MissingCitationSuggestion>> AnalyzeWithDeepSeek(
        List<(int Idx, string Text)> candidates, int targetCount, CancellationToken ct,
        Action<int>? onProgress = null)
    {
        // Candidates go to the model in batches of 10, and each reply's JSON array is mapped back
        // to paragraphs by its batch-local index. Every accepted item triggers a literature
        // search. An exception anywhere in a batch discards the rest of that batch but not earlier
        // suggestions. If no suggestion is produced at all, the regex fallback result is returned
        // instead.
        var suggestions = new List<MissingCitationSuggestion>();

        // 分批次处理（每批10段，避免超token）
        int batchSize = 10;
        for (int batch = 0; batch * batchSize < candidates.Count; batch++)
        {
            ct.ThrowIfCancellationRequested();

            var batchItems = candidates.Skip(batch * batchSize).Take(batchSize).ToList();
            var prompt = new System.Text.StringBuilder();
            prompt.AppendLine("你是一名学术论文审稿专家。请分析以下论文正文段落，找出哪些段落包含需要引用支撑的论断性陈述——包括数据、统计结论、实验结果、理论依据、外部观点引用等，并给出每段落适合补充的学术文献检索关键词（英文，3-6个词）。");
            prompt.AppendLine("同时，请确定引用标记的插入位置，遵循以下规则：");
            prompt.AppendLine("规则A（常规）：引用标记放在句号前，提取该句的末尾关键词（句号前最后一个短语，不超过15字）作为sentence，position返回\"before_period\"。示例：「实验结果表明该材料的抗拉强度显著提高[N]。」");
            prompt.AppendLine("规则B（作者后）：当句子中明确提到了作者姓名或文献名，标记顶接姓名/文献名后，提取该姓名或文献名称作为sentence，position返回\"after_author\"。示例：「王明[N]的研究发现...」。");
            prompt.AppendLine("返回纯 JSON 数组，不要加其他说明：");
            prompt.AppendLine("[{\"index\": 0, \"claim\": \"该段论断内容摘要\", \"keywords\": \"search keywords\", \"sentence\": \"定位片段\", \"position\": \"before_period或after_author\"}]");
            // The remaining quota shrinks as suggestions from earlier batches accumulate.
            prompt.AppendLine($"如果某段不需要补充引用，跳过该段。最多返回{targetCount - suggestions.Count}条。");
            prompt.AppendLine();
            for (int i = 0; i < batchItems.Count; i++)
            {
                // Each paragraph is cut to 400 characters to keep the prompt bounded.
                var text = batchItems[i].Text.Length > 400 ? batchItems[i].Text[..400] + "…" : batchItems[i].Text;
                prompt.AppendLine($"段落{i}: {text}");
            }

            // Example with 25 candidates: the divisor is 25/10 + 1 = 3, so batches 0, 1 and 2
            // report 20, 33 and 46; values stay between 20 and 60.
            onProgress?.Invoke(20 + batch * 40 / Math.Max(1, (candidates.Count / batchSize) + 1));
            try
            {
                // A failed or empty response returns an empty string, which has no '[' and so adds
                // nothing for this batch.
                var content = await CallDeepSeekOnce(prompt.ToString(), ct);

                // 从回复中提取 JSON 数组
                int start = content.IndexOf('[');
                int end = content.LastIndexOf(']');
                // Taking text from the first '[' to the last ']' removes any prose or code fences
                // around the array.
                if (start >= 0 && end > start)
                {
                    var jsonStr = content[start..(end + 1)];
                    using var doc = JsonDocument.Parse(jsonStr);
                    if (doc.RootElement.ValueKind == JsonValueKind.Array)
                    foreach (var elem in doc.RootElement.EnumerateArray())
                    {
                        // Stops reading this batch as soon as the overall target is met.
                        if (suggestions.Count >= targetCount) break;
                        if (!elem.TryGetProperty("index", out var idxEl)) continue;
                        // A non-integer index makes GetInt32 throw, which the catch turns into
                        // losing the rest of this batch.
                        int localIdx = idxEl.GetInt32();
                        if (localIdx < 0 || localIdx >= batchItems.Count) continue;

                        var claim = elem.TryGetProperty("claim", out var claimEl) ? claimEl.GetString() ?? "" : "";
                        var keywords = elem.TryGetProperty("keywords", out var kwEl) ? kwEl.GetString() ?? "" : "";
                        var sentence = elem.TryGetProperty("sentence", out var sentEl) ? sentEl.GetString() ?? "" : "";
                        var position = elem.TryGetProperty("position", out var posEl) ? posEl.GetString() ?? "before_period" : "before_period";
                        // Items without keywords are dropped, since the keywords are the search
                        // query.
                        if (string.IsNullOrWhiteSpace(keywords)) continue;

                        var candidate = batchItems[localIdx];

                        // 限流：每条检索之间延迟2秒
                        if (suggestions.Count > 0)
                            await Task.Delay(2000, ct);

                        // 多源搜索真实引用文献（语言自适应）
                        var searchSources = keywords.Any(c => c >= '\u4e00' && c <= '\u9fff')
                            ? new[] { "SemanticScholar", "OpenAlex", "CrossRef", "CNKI", "Wanfang" }
                            : new[] { "SemanticScholar", "OpenAlex", "CrossRef" };
                        // Every suggestion after the first waits 2 seconds before searching, and
                        // cancellation during that wait throws out of the method.
                        var refs = await CitationSearchService.MultiSourceSearchAsync(keywords, 5, searchSources);
                        // Keeps the three newest results, using citation count to break ties; an
                        // unparsable year sorts as 0.
                        refs = refs
                            .OrderByDescending(r => int.TryParse(r.Year, out int y) ? y : 0)
                            .ThenByDescending(r => r.CitedByCount)
                            .Take(3)
                            .ToList();

                        suggestions.Add(new MissingCitationSuggestion
                        {
                            ParagraphIndex = candidate.Idx,
                            ParagraphText = candidate.Text.Length > 200 ? candidate.Text[..200] + "…" : candidate.Text,
                            Claim = claim,
                            SearchKeywords = keywords,
                            InsertAfterText = sentence,
                            InsertPosition = position,
                            SuggestedRefs = refs
                        });
                    }
                }
            }
            catch (Exception)
            {
                // DeepSeek 失败时回退到关键词匹配
            }
        }

        // 若 AI 不可用，回退到关键词检测
        if (suggestions.Count == 0)
            return FallbackKeywordDetect(candidates, targetCount, ct);

        return suggestions;
    }

    // ── 回退：关键词检测 ─────────────────────────────────────

    private static List<MissingCitationSuggestion> FallbackKeywordDetect(
        List<(int Idx, string Text)> candidates, int targetCount, CancellationToken ct)
    {
        // The first pass picks candidates containing claim phrases, in candidate order; the second
        // pass fills any remaining quota with the other candidates in order. Neither pass searches
        // for references.
        var suggestions = new List<MissingCitationSuggestion>();
        // Chinese and English phrases that signal a claim drawn from prior research; matching
        // ignores case.
        var claimRegex = new System.Text.RegularExpressions.Regex(
            @"(研究表明|实验证明|数据显示|调查发现|结果表明|分析表明|调查显示|统计表明|有研究表明|已有学者|相关研究|科学研究|在此基础上|综上所述|国内外学者|其研究表明|实证研究|国内外学者|已有研究|studies? (?:show|indicate|suggest)|according to (?:previous )?(?:research|studies))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase
            | System.Text.RegularExpressions.RegexOptions.Compiled);

        foreach (var (idx, para) in candidates)
        {
            ct.ThrowIfCancellationRequested();
            // Checked before each match, so the list never grows past targetCount.
            if (suggestions.Count >= targetCount) break;
            var match = claimRegex.Match(para);
            if (match.Success)
            {
                suggestions.Add(new MissingCitationSuggestion
                {
                    ParagraphIndex = idx,
                    ParagraphText = para.Length > 200 ? para[..200] + "…" : para,
                    Claim = match.Value + "…",
                    SearchKeywords = ExtractSearchQuery(para),
                    SuggestedRefs = new()
                });
            }
        }

        // 如果数量仍不足，按段落顺序补充其余候选段落
        if (suggestions.Count < targetCount)
        {
            // Top-up pass for when claim phrases alone do not reach the target.
            foreach (var (idx, para) in candidates)
            {
                ct.ThrowIfCancellationRequested();
                if (suggestions.Count >= targetCount) break;
                // Skips paragraphs already picked by the first pass, so each paragraph appears at
                // most once.
                if (suggestions.Any(s => s.ParagraphIndex == idx)) continue;
                suggestions.Add(new MissingCitationSuggestion
                {
                    ParagraphIndex = idx,
                    ParagraphText = para.Length > 200 ? para[..200] + "…" : para,
                    Claim = "该段落可能需要补充引用支撑",
                    SearchKeywords = ExtractSearchQuery(para),
                    SuggestedRefs = new()
                });
            }
        }

        return suggestions;
    }

    /// <summary>
    /// Sends a single user message at a low temperature with a 1500-token cap. An unsuccessful or
    /// blank response becomes an empty string rather than an exception; exceptions from SendAsync
    /// itself still reach the caller's catch.
    /// </summary>
    private static async Task<string> CallDeepSeekOnce(string prompt, CancellationToken ct)
    {
        var request = new AiRequest
        {
            Model = "deepseek-v4-flash",
            Messages = new List<AiMessage> {
                new() { Role = "user", Content = prompt }
            },
            Temperature = 0.3,
            MaxTokens = 1500
        };

        var factory = AiProviderFactory.Default;
        var response = await factory.SendAsync(request, ct);
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            return string.Empty;
        return response.Content;
    }

    // ── 工具 ─────────────────────────────────────────────────

    private static string ExtractSearchQuery(string para)
    {
        // 简单提取：去掉虚词，取前8个词
        var stopWords = new[] { "的", "了", "在", "是", "有", "和", "与", "等", "中", "对",
            "the", "a", "an", "is", "are", "was", "were", "in", "of", "to" };
        // Only commas, full stops and spaces separate words, so unspaced Chinese text splits into
        // whole clauses and single-character stop words rarely match; for example, "深度学习，在图像识别中。"
        // yields "深度学习 在图像识别中". Tokens of one character are dropped and at most eight are kept.
        var words = para.Replace("，", " ").Replace("。", " ").Replace(",", " ")
            .Replace(".", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 1 && !stopWords.Contains(w.ToLowerInvariant()))
            .Take(8);
        return string.Join(" ", words);
    }
}
