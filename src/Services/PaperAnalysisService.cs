/*
 * Classifies every paragraph of a Word document into a style key from a format specification, so
 * that each paragraph knows which spec style it should receive. BuildEnhancedAnalyses reads body
 * paragraphs and table-cell paragraphs in document order and keeps a running section context
 * (cover, abstracts, table of contents, body, references and so on), driven by keyword lines, TOC
 * fields and chapter openings. AnalyzeParagraphsAsync then applies cheap rules and sends the
 * paragraphs those rules cannot settle to an AI prompt in batches of 50. It fills whatever is
 * still unset from section-aware rules or body text, and finally asks the AI again about non-body
 * rule results. Every stage writes into the same list of analysis objects, whose position in the
 * list equals ParagraphIndex.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;
using DocumentFormat.OpenXml.Packaging;
using Wm = DocumentFormat.OpenXml.Wordprocessing;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 论文格式排版服务 —— 段落分析主入口（V3 AI 全量生成重构）
///
/// 工作流:
/// ① Phase 0: 全局章节边界识别
/// ② Phase 2: 章节感知规则匹配（先匹配，不调 AI）
/// ③ Phase 3: AI 识别未匹配段落，并对"非正文"段落做二次校正
/// </summary>
public class PaperAnalysisService
{
    /// <summary>
    /// 异步分析段落格式（UI 调用入口）
    /// </summary>
    public static async Task<(List<EnhancedParagraphAnalysis> Analyses, int TotalTokens)> AnalyzeParagraphsAsync(
        string docPath, PaperFormatSpecification spec,
        IProgress<FormatProgress>? progress = null, CancellationToken ct = default)
    {
        // Percent values climb 5, 10, 20, 25, 50, 55, 90 and 100 across the phases; the AI batch
        // methods receive the same progress object but only pass it along.
        progress?.Report(new FormatProgress { Message = "读取目标文档段落...", Percent = 5 });

        // ========== 读取所有段落 ==========
        List<EnhancedParagraphAnalysis> results;

        // The document is opened read-only and closed at the end of this block, before any AI
        // call, so from here on only the in-memory analyses are used and the file is not held open
        // across network waits.
        using (var doc = WordprocessingDocument.Open(docPath, false))
        {
            var body = doc.MainDocumentPart?.Document?.Body
                       ?? throw new InvalidOperationException("无法读取目标文档");

            // ========== Phase 0: 全局章节边界识别 ==========
            progress?.Report(new FormatProgress { Message = "Phase 0: 章节边界识别...", Percent = 10 });
            // Phase 0 builds one analysis per paragraph, table-cell paragraphs included, each
            // already tagged with its section context.
            results = BuildEnhancedAnalyses(body, doc);
        }

        var total = results.Count;

        progress?.Report(new FormatProgress { Message = $"共 {total} 个段落，Phase 0 完成", Percent = 20 });

        // ========== Phase 2: 章节感知规则匹配 ==========
        progress?.Report(new FormatProgress { Message = "Phase 2: 章节感知规则匹配...", Percent = 25 });
        // styleMap maps style keys such as body_text or heading1 to resolved styles; wherever a
        // key is absent from it, display names below fall back to fixed labels such as 正文.
        var styleMap = spec.BuildStyleMap();
        // unmatched collects list positions, which equal ParagraphIndex, of the paragraphs Phase 2
        // leaves for the AI.
        var unmatched = new List<int>();

        for (int i = 0; i < results.Count; i++)
        {
            // Cancellation is checked per paragraph here and per batch in the AI phase; the
            // resulting OperationCanceledException propagates to the caller.
            ct.ThrowIfCancellationRequested();
            var r = results[i];

            // ---- 目录条目保护：绝不干预 ----
            if (r.IsTocEntry)
            {
                // Paragraphs that are part of a TOC field or use a TOC style keep their original
                // style: Source stays Unmatched, no key is assigned, and because they are never
                // queued the later fallback loop does not reach them either.
                r.MappedRuleName = "目录条目(跳过)";
                r.Source = MappingSource.Unmatched;
                // 不动 MappedStyleKey——保持原始样式
                continue;
            }
            // Paragraphs inside the table-of-contents region that were not themselves detected as
            // TOC entries are skipped the same way.
            if (r?.SectionContext == PaperSectionContext.TableOfContents)
            {
                r.MappedRuleName = "目录区域(跳过)";
                r.Source = MappingSource.Unmatched;
                continue;
            }

            var trimmedText = r.Text.Trim();

            // 1. 疑似目录条目：标题后接点引导线与页码
            bool isDotPageToc = trimmedText.Length <= 30 &&
                System.Text.RegularExpressions.Regex.IsMatch(trimmedText,
                    @"^.{1,26}[.．…]{3,}\s*\d{1,4}\s*$");

            // 2. 编号模式 + 尾部页码
            bool isNumberingWithPageNo = !r.IsInsideTable && trimmedText.Length <= 30 &&
                System.Text.RegularExpressions.Regex.IsMatch(trimmedText,
                    @"^(第\s*[\d一二三四五六七八九十]+\s*[章节]|[\d一二三四五六七八九十]{1,3}\s*[、．.]|[（(【][一二三四五六七八九十]+[）)】])") &&
                System.Text.RegularExpressions.Regex.IsMatch(trimmedText, @"\d+\s*$");

            // Both tests need 30 characters or fewer. Dot-leader example: "绪论......1" has up to 26
            // leading characters, three or more of . ． …, then a 1–4 digit page number. Numbering
            // example: "第一章 绪论 1" or "（三）实验设计 15". "第一章 绪论" without a trailing number falls
            // through to the later rules. A table cell is never a numbered entry: "0.91" is a decimal.
            if (isDotPageToc || isNumberingWithPageNo)
            {
                r.MappedRuleName = "疑似目录条目(跳过)";
                r.Source = MappingSource.Unmatched;
                continue; // 不标记 unmatched
            }

            // Blank or whitespace-only paragraphs get body_text whatever their section; they are
            // not queued, and because their key is body_text Phase 3c leaves them out as well.
            if (string.IsNullOrWhiteSpace(r.Text))
            {
                // 空段落：默认归为正文
                r.MappedStyleKey = "body_text";
                r.MappedRuleName = styleMap!.TryGetValue("body_text", out var emptyStyle) ? emptyStyle.DisplayName : "正文";
                r.Source = MappingSource.Unmatched;
                continue;
            }

            // 超过 60 字的普通长段落按章节启发式归为正文；
            // 含图片/公式/表格、标题样式或结构化模式（章节标题/编号/图表题注/关键词/引用）的段落交给 AI
            bool hasVisualOrStructure = r.HasDrawing || r.HasMath || r.IsInsideTable ||
                                         IsHeadingStyle(r.OriginalStyleId, r.WordStyleHint);
            // A plain paragraph longer than 60 characters is settled here by section. For example,
            // an 80-character sentence in the Chinese abstract gets abstract_body_cn with Source
            // Heuristic. Paragraphs with a drawing, math, a table cell, a heading style or a
            // structural opening such as 1、, （一） or [3] go to the AI even when they are long.
            if (r.Text.Length > 60 && !hasVisualOrStructure && !LooksLikeStructuralLongText(r.Text))
            {
                // The section key is stored even when styleMap lacks it; only the display name
                // falls back, to 英文摘要正文 for abstract_body_en and to 正文 otherwise.
                var hk = GetSectionBodyStyleKey(r.SectionContext);
                r.MappedStyleKey = hk;
                r.MappedRuleName = styleMap!.TryGetValue(hk, out var hStyle) ? hStyle.DisplayName
                                    : (hk == "abstract_body_en" ? "英文摘要正文" : "正文");
                r.Source = MappingSource.Heuristic;
                continue;
            }

            // 需要语义识别
            r.Source = MappingSource.Unmatched;
            unmatched.Add(i);
        }

        progress?.Report(new FormatProgress
        {
            Message = $"匹配完成，{unmatched.Count} 个段落待 AI 识别...",
            Percent = 50
        });

        // ========== Phase 3: AI 全量识别（批次上限 50 段）==========
        int totalTokens = 0;
        // With nothing queued no AI call is made, and totalTokens stays 0 for this phase.
        if (unmatched.Count > 0)
        {
            progress?.Report(new FormatProgress
            {
                Message = $"正在调用 AI 一次性识别 {unmatched.Count} 个段落...",
                Percent = 55
            });

            // The collection expression builds a new list typed as ParagraphAnalysis, but it holds
            // the same objects as results, so mappings written by the AI land in results. Only the
            // queued positions can be changed by this call.
            totalTokens = await AiMatchAllAsync(
                [.. results.Cast<ParagraphAnalysis>()],
                unmatched, styleMap, "body_text", progress, ct);
        }

        // AI 未能识别的段落兜底为正文
        foreach (var idx in unmatched)
        {
            // Paragraphs the AI mapped already carry a key with Source AI and pass through
            // untouched. TrySectionContextMatch only returns keys present in styleMap, so the
            // indexer used for the rule name cannot miss.
            var r = results[idx];
            // The section-aware rules (Word heading style, numbering, captions, section titles)
            // come first; only what they cannot place becomes body text.
            if (r.MappedStyleKey == null && TrySectionContextMatch(r, styleMap!) is { } ruleKey)
            {
                r.MappedStyleKey = ruleKey;
                r.MappedRuleName = styleMap![ruleKey].DisplayName;
                r.Source = MappingSource.Heuristic;
            }
            // Reached when the AI was skipped or failed and the section rules returned null, for
            // example for an image paragraph or a short line under References without a [n]
            // prefix. Source Fallback keeps these out of Phase 3c.
            if (r.MappedStyleKey == null)
            {
                r.MappedStyleKey = "body_text";
                r.MappedRuleName = styleMap!.TryGetValue("body_text", out var s) ? s.DisplayName : "正文";
                r.Source = MappingSource.Fallback;
            }
        }

        // ========== Phase 3c: AI 二次校正 ==========
        // 来源为 Unmatched 或 Heuristic、且样式不是 body_text/空 的非空段落交给 AI 重新判断
        var aiRefindIndices = new List<int>();
        // Phase 3c gathers paragraphs whose key came from rules rather than the AI: long heuristic
        // paragraphs with a section key such as abstract_body_cn, and fallback-loop rule matches
        // such as heading2 or ref_item. AI results and Fallback paragraphs are not rechecked, and
        // Unmatched paragraphs qualify only when they carry a non-body key.
        for (int i = 0; i < results.Count; i++)
        {
            var ms = results[i];
            if (ms.Source == MappingSource.Unmatched || ms.Source == MappingSource.Heuristic)
            {
                if (!string.IsNullOrWhiteSpace(ms.Text))
                {
                    // A null key is treated as empty, so paragraphs left without any key are not
                    // sent.
                    var key = ms.MappedStyleKey ?? "";
                    // body_text 样式不做 AI 二次校正：论文中大部分正文段落都是 body_text，无需 AI 重新判断
                    if (key != "body_text" && key != "")
                    {
                        aiRefindIndices.Add(i);
                    }
                }
            }
        }

        // The second pass may overwrite a rule result with a different AI key and set Source to
        // AI; when the call fails or yields nothing usable, the rule result stays in place.
        if (aiRefindIndices.Count > 0)
        {
            progress?.Report(new FormatProgress
            {
                Message = $"AI 二次校正中（{aiRefindIndices.Count} 个非正文段落）...",
                Percent = 90
            });
            // Tokens from both AI passes are summed into the returned total.
            totalTokens += await AiMatchAllAsync(
                [.. results.Cast<ParagraphAnalysis>()],
                aiRefindIndices, styleMap!, "body_text",
                progress, ct);
        }

        progress?.Report(new FormatProgress
        {
            Message = "段落分析完成",
            Percent = 100
        });

        // The tuple returns the same objects built in Phase 0, now carrying the key, rule name and
        // source set by the phases above.
        return (results, totalTokens);
    }

    // ========== 章节边界关键词 ==========

    /// <summary>
    /// 章节边界关键词——用于章节边界识别
    /// </summary>
    private static readonly string[] AbstractCnKeywords = ["摘要", "摘　要", "摘  要", "内容摘要", "中文摘要"];
    private static readonly string[] AbstractEnKeywords = ["Abstract", "ABSTRACT", "Summary", "SUMMARY", "英文摘要"];
    private static readonly string[] TocKeywords = ["目录", "目　录", "目  录", "Table of Contents", "TABLE OF CONTENTS", "Contents"];
    private static readonly string[] RefKeywords = ["参考文献", "参 考 文 献", "References", "REFERENCES", "Bibliography"];
    private static readonly string[] AckKeywords = ["致谢", "致　谢", "致  谢", "鸣谢", "Acknowledgment", "Acknowledgement", "ACKNOWLEDGMENT"];
    private static readonly string[] AppendixKeywords = ["附录", "附　录", "Appendix", "APPENDIX"];
    /// <summary>
    /// Because matching is by prefix, 声明 makes any short line beginning with it a Declaration
    /// boundary, provided no earlier list matched first.
    /// </summary>
    private static readonly string[] DeclarationKeywords = ["独创性声明", "学位论文原创性声明", "原创性声明", "声明", "Declaration"];

    /// <summary>
    /// 判断样式 ID 或样式提示是否属于标题样式族（Heading / 标题）
    /// </summary>
    internal static bool IsHeadingStyle(string? styleId, string? wordStyleHint)
    {
        // Matching ignores case, so heading1 and HEADING 2 both count, and any style ID starting
        // with 标题 counts even without a level number; the hint is searched anywhere in the string.
        if (styleId != null)
        {
            if (styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ||
                styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase) ||
                styleId.StartsWith("heading ", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        if (wordStyleHint != null)
        {
            if (wordStyleHint.Contains("Heading", StringComparison.OrdinalIgnoreCase) ||
                wordStyleHint.Contains("标题", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// 按章节上下文返回启发式兜底使用的正文样式键
    /// </summary>
    internal static string GetSectionBodyStyleKey(PaperSectionContext ctx)
    {
        // Declaration, TableOfContents, Body and every other context map to body_text. The key is
        // returned whether or not the spec defines it, and callers look it up in styleMap only for
        // display names.
        return ctx switch
        {
            PaperSectionContext.AbstractChinese => "abstract_body_cn",
            PaperSectionContext.AbstractEnglish => "abstract_body_en",
            PaperSectionContext.References => "ref_item",
            PaperSectionContext.Acknowledgment => "acknowledgement",
            PaperSectionContext.Appendix => "appendix_body",
            PaperSectionContext.Cover => "cover_info",
            _ => "body_text",
        };
    }

    /// <summary>
    /// 获取指定章节上下文的段落（调试用）
    /// </summary>
    public static async Task<List<EnhancedParagraphAnalysis>> GetSectionContextsAsync(string docPath)
    {
        // Task.Run moves the synchronous open and scan off the calling thread; the document is
        // disposed inside the lambda before the list is returned.
        return await Task.Run(() =>
        {
            using var doc = WordprocessingDocument.Open(docPath, false);
            var body = doc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("无法读取目标文档");
            return BuildEnhancedAnalyses(body, doc);
        });
    }

    /// <summary>同步获取章节上下文（兼容旧代码）</summary>
    public static List<EnhancedParagraphAnalysis> GetSectionContexts(string docPath)
    {
        // Does the same work as GetSectionContextsAsync, but on the caller's thread.
        using var doc = WordprocessingDocument.Open(docPath, false);
        var body = doc.MainDocumentPart?.Document?.Body
            ?? throw new InvalidOperationException("无法读取目标文档");
        return BuildEnhancedAnalyses(body, doc);
    }

    /// <summary>
    /// 构建增强段落分析——包含章节上下文 + 文档元素检测
    /// </summary>
    private static List<EnhancedParagraphAnalysis> BuildEnhancedAnalyses(Wm.Body body, WordprocessingDocument doc)
    {
        // context starts at Cover, so everything before the first recognised boundary counts as
        // cover material.
        var results = new List<EnhancedParagraphAnalysis>();
        var context = PaperSectionContext.Cover;
        var paraIndex = 0;
        // inTocField carries the open-TOC-field state from one top-level paragraph to the next
        // through IsWithinTocField.
        var inTocField = false; // 是否在 TOC 字段范围内

        // 预扫描 TOC 字段范围
        var tocParaIndices = new HashSet<int>();
        // The pre-scan counts paragraphs exactly as the main loop numbers them, table-cell
        // paragraphs included, so a stored number equals the paraIndex the main loop later sees.
        // It records each top-level paragraph whose complex field starts with a TOC instruction;
        // table paragraphs are counted but not scanned.
        var paraCounter = 0;
        foreach (var child in body.ChildElements)
        {
            if (child is Wm.Table tt)
                paraCounter += tt.Elements<Wm.TableRow>().SelectMany(r => r.Elements<Wm.TableCell>()).SelectMany(c => c.Elements<Wm.Paragraph>()).Count();
            if (child is not Wm.Paragraph tp) continue;
            foreach (var fc in tp.Descendants<Wm.FieldChar>())
            {
                if (fc.FieldCharType?.Value == Wm.FieldCharValues.Begin)
                {
                    // For a complex field, the begin FieldChar sits in a run whose next sibling
                    // run holds the instruction text, such as TOC \o "1-3" \h; leading spaces are
                    // trimmed before the prefix test.
                    var instr = fc.Parent?.NextSibling<Wm.Run>()?.GetFirstChild<Wm.FieldCode>();
                    if (instr?.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        tocParaIndices.Add(paraCounter);
                        // break leaves only the FieldChar loop; paraCounter still advances below.
                        break;
                    }
                }
            }
            paraCounter++;
        }

        // 预建 Word 自动编号前缀映射（一次性扫描，避免逐段解析 XML）
        var numberingMap = WordNumberingHelper.BuildNumberingPrefixMap(body, doc);

        foreach (var child in body.ChildElements)
        {
            if (child is Wm.Paragraph para)
            {
                // Each top-level paragraph is analysed first and then tagged with the context in
                // force after any boundary it opens itself, so a heading such as 参考文献 is tagged
                // References rather than the previous section.
                var analysis = AnalyzeParagraphElement(para, paraIndex, insideTable: false, numberingPrefixMap: numberingMap);

                // TOC 字段范围内
                if (IsWithinTocField(para, ref inTocField))
                {
                    context = PaperSectionContext.TableOfContents;
                    analysis.SectionContext = context;
                    results.Add(analysis);
                    paraIndex++;
                    continue;
                }

                // 设置章节上下文
                analysis.SectionContext = context;

                // Boundary detection runs in every context except the TOC, so any section can jump
                // to any other; from Body, a short line such as 致谢 moves to Acknowledgment.
                if (context != PaperSectionContext.TableOfContents)
                {
                    // 检查章节边界
                    var boundary = DetectSectionBoundary(analysis.Text, analysis.WordStyleHint);
                    if (boundary != null)
                    {
                        context = boundary.Value;
                        analysis.SectionContext = context;
                    }
                }

                // Inside the TOC region there are three ways out: a boundary keyword for another
                // section, a chapter opening without a trailing page number that is not itself a
                // TOC entry, or any line over 40 characters, which is taken as body prose. For
                // example, 第一章 绪论 leaves for Body, while 第一章 绪论 1 stays because IsFirstBodyChapter
                // rejects trailing digits.
                if (context == PaperSectionContext.TableOfContents)
                {
                    // 在目录区——用通用边界检测跳出
                    var boundary = DetectSectionBoundary(analysis.Text, analysis.WordStyleHint);
                    if (boundary != null)
                    {
                        if (boundary.Value != PaperSectionContext.TableOfContents)
                        {
                            context = boundary.Value;
                            analysis.SectionContext = context;
                        }
                    }
                    else if (!analysis.IsTocEntry && IsFirstBodyChapter(analysis.Text))
                    {
                        context = PaperSectionContext.Body;
                        analysis.SectionContext = context;
                    }
                    else if (analysis.Text.Trim().Length > 40)
                    {
                        context = PaperSectionContext.Body;
                        analysis.SectionContext = context;
                    }
                }
                else if (context is PaperSectionContext.Cover or PaperSectionContext.AbstractChinese
                         or PaperSectionContext.AbstractEnglish)
                {
                    // 在摘要/封面区时，也可能进入目录区
                    // 防线1：第一个正文章节出现则进入正文
                    if (IsFirstBodyChapter(analysis.Text))
                    {
                        // From the cover or an abstract, the first chapter opening moves straight
                        // to Body, even when no TOC region was found.
                        context = PaperSectionContext.Body;
                        analysis.SectionContext = context;
                    }
                    // 防线2：仅在段落索引 10-200 范围内检测目录
                    // 防线3：目录关键词 / 点引导线页码 / TOC 字段任一命中
                    else if (paraIndex > 10 && paraIndex < 200)
                    {
                        // Only paragraphs 11 to 199 can open the TOC region this way.
                        // hasTocKeyword uses Contains, so a line such as 图目录 qualifies too;
                        // hasDotPage needs more than 10 characters and either six dots anywhere or
                        // three or more dots followed by a final number.
                        var trimmed = analysis.Text.Trim();
                        var hasTocKeyword = trimmed.Contains("目录") || trimmed.Contains("目  录") ||
                                            trimmed.Contains("Contents") || trimmed.Contains("TABLE OF CONTENTS");
                        var hasDotPage = trimmed.Length > 10 &&
                                         (trimmed.Contains("......") ||
                                          System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"\.{3,}\s*\d+$"));
                        var isFieldTocEntry = tocParaIndices.Contains(paraIndex);

                        if ((hasTocKeyword || hasDotPage || isFieldTocEntry)
                            && context != PaperSectionContext.TableOfContents)
                        {
                            context = PaperSectionContext.TableOfContents;
                            analysis.SectionContext = context;
                        }
                    }
                }

                results.Add(analysis);
                paraIndex++;
            }
            else if (child is Wm.Table table)
            {
                // 表格内段落沿用当前章节上下文，首行标记为表头
                int tabRowIdx = 0;
                // Cell paragraphs inherit the context in force when the table starts and never
                // change it. Those in the first row get the hint TableHeader, replacing their
                // normalized style, and TrySectionContextMatch later turns that hint into
                // table_header. Paragraphs of tables nested inside cells are not visited here,
                // which matches the pre-scan count.
                foreach (var row in table.Elements<Wm.TableRow>())
                {
                    foreach (var cell in row.Elements<Wm.TableCell>())
                    {
                        foreach (var cellPara in cell.Elements<Wm.Paragraph>())
                        {
                            var analysis = AnalyzeParagraphElement(cellPara, paraIndex, insideTable: true, numberingPrefixMap: numberingMap);
                            analysis.SectionContext = context;
                            analysis.IsInsideTable = true;
                            if (tabRowIdx == 0) analysis.WordStyleHint = "TableHeader";
                            results.Add(analysis);
                            paraIndex++;
                        }
                    }
                    tabRowIdx++;
                }
            }
        }

        return results;
    }

    /// <summary>
    /// 解析单个段落元素，映射为 EnhancedParagraphAnalysis
    /// </summary>
    private static EnhancedParagraphAnalysis AnalyzeParagraphElement(
        Wm.Paragraph para, int index, bool insideTable, Dictionary<int, string>? numberingPrefixMap)
    {
        var text = WordNumberingHelper.GetFullText(para, numberingPrefixMap, index);
        var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        var hasDrawing = HasAnyImage(para);
        var hasMath = para.Descendants<Wm.OfficeMath>().Any()
                      || para.Descendants<DocumentFormat.OpenXml.Math.Paragraph>().Any();

        // 检测目录域
        var isTocEntry = IsTocFieldParagraph(para);

        // 图片段落检测
        var isImageOnly = hasDrawing && string.IsNullOrWhiteSpace(text);

        // 公式段落检测
        var isMathOnly = hasMath && (string.IsNullOrWhiteSpace(text) || IsOnlyMathContent(para));

        // 提取图题（图片之后的文字）
        string? imageCaptionText = null;
        // A paragraph with an image and no text is image-only. When an image and text share a
        // paragraph, the text after the image is kept as a possible caption: a picture followed by
        // 图2-1 系统框架 gives ImageCaptionText 图2-1 系统框架. A math paragraph counts as math-only when it
        // has no text or when its direct runs carry no text besides the formula.
        if (hasDrawing && !string.IsNullOrWhiteSpace(text))
        {
            imageCaptionText = ExtractCaptionAfterDrawing(para);
        }

        // SectionContext is not set here; BuildEnhancedAnalyses assigns it after this returns.
        return new EnhancedParagraphAnalysis
        {
            ParagraphIndex = index,
            Text = text,
            OriginalStyleId = styleId,
            IsInsideTable = insideTable,
            HasDrawing = hasDrawing,
            HasMath = hasMath,
            IsTocEntry = isTocEntry,
            IsImageOnly = isImageOnly,
            IsMathOnly = isMathOnly,
            ImageCaptionText = imageCaptionText,
            WordStyleHint = NormalizeStyleHint(styleId)
        };
    }

    /// <summary>检测段落是否为目录段落（TOC 字段 / TOC 样式）</summary>
    private static bool IsTocFieldParagraph(Wm.Paragraph para)
    {
        // Any one of three tests is enough: a complex field whose instruction starts with TOC, a
        // simple field with a TOC instruction, or a paragraph style ID beginning with TOC, such as
        // TOC1 or TOC2. Only the paragraph holding the TOC field's start has the field's begin
        // char, so later entries are caught by the style test here or by IsWithinTocField during
        // the scan.
        foreach (var fc in para.Descendants<Wm.FieldChar>())
        {
            if (fc.FieldCharType?.Value == Wm.FieldCharValues.Begin)
            {
                var instr = fc.Parent?.NextSibling<Wm.Run>()?.GetFirstChild<Wm.FieldCode>();
                if (instr?.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true)
                    return true;
            }
        }
        if (para.Descendants<Wm.SimpleField>().Any(sf =>
            sf.Instruction?.Value?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true))
            return true;

        var styleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        if (styleId != null && styleId.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>逐段检测是否在 TOC 字段范围内（状态追踪）</summary>
    private static bool IsWithinTocField(Wm.Paragraph para, ref bool inTocField)
    {
        // Walks the paragraph's field characters in document order and updates inTocField for the
        // caller. A begin char with a TOC instruction sets the flag; other fields begun while it
        // is set raise nestedDepth, so their end chars are not taken for the TOC's end.
        // nestedDepth restarts at 0 in each paragraph. A simple TOC field marks only its own
        // paragraph and leaves the flag untouched.
        bool changed = false;
        int nestedDepth = 0;
        foreach (var fc in para.Descendants<Wm.FieldChar>())
        {
            if (fc.FieldCharType?.Value == Wm.FieldCharValues.Begin)
            {
                var instr = fc.Parent?.NextSibling<Wm.Run>()?.GetFirstChild<Wm.FieldCode>();
                if (instr?.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true)
                {
                    inTocField = true;
                    changed = true;
                }
                else if (inTocField) nestedDepth++;
            }
            else if (fc.FieldCharType?.Value == Wm.FieldCharValues.Separate)
            {
                if (inTocField) changed = true;
            }
            else if (fc.FieldCharType?.Value == Wm.FieldCharValues.End)
            {
                // The flag is cleared at the first End char met while it is set that does not close
                // a field nested inside the TOC in this paragraph.
                if (inTocField && nestedDepth > 0)
                {
                    nestedDepth--;
                }
                else if (inTocField)
                {
                    inTocField = false;
                    changed = true;
                }
            }
        }
        // SimpleField
        if (para.Descendants<Wm.SimpleField>().Any(sf =>
            sf.Instruction?.Value?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true))
            return true;

        // Example: the paragraph with the TOC begin returns true and leaves the flag set; an entry
        // paragraph with a PAGEREF field (begin, then end) leaves the flag set and returns true;
        // the last paragraph, holding the TOC end, clears the flag but still returns true through
        // changed; the next paragraph returns false.
        return inTocField || changed;
    }

    /// <summary>检测段落是否仅含公式</summary>
    private static bool IsOnlyMathContent(Wm.Paragraph para)
    {
        // Only direct children are examined: formula elements are skipped, and the first direct
        // run with visible text makes the result false. Other children, such as properties or
        // bookmarks, do not count, and a paragraph with no children gives true.
        bool hasOnlyMath = true;
        foreach (var child in para.ChildElements)
        {
            if (child is Wm.OfficeMath || child is DocumentFormat.OpenXml.Math.Paragraph)
                continue;
            if (child is Wm.Run run && !string.IsNullOrWhiteSpace(
                    string.Concat(run.Descendants<Wm.Text>().Select(t => t.Text))))
            {
                hasOnlyMath = false;
                break;
            }
        }
        return hasOnlyMath;
    }

    /// <summary>
    /// 标准化样式 ID 为统一提示名
    /// </summary>
    private static string? NormalizeStyleHint(string? styleId)
    {
        // Turns a style ID into the hint the rules compare against. Heading IDs pass unchanged,
        // and 标题 IDs become HeadingN from the last digit group, so 标题 2 becomes Heading2, while 标题
        // without a digit gives null. Any TOC-prefixed ID becomes TOC. IDs containing Caption or
        // 题注 become Caption, those containing FootnoteText or 脚注 become FootnoteText, and anything
        // else is returned as is.
        if (string.IsNullOrEmpty(styleId)) return null;

        // Heading1 / heading-1 等统一
        if (styleId.StartsWith("Heading", StringComparison.OrdinalIgnoreCase) ||
            styleId.StartsWith("heading", StringComparison.OrdinalIgnoreCase))
            return styleId;

        // 中文样式名
        if (styleId.StartsWith("标题", StringComparison.OrdinalIgnoreCase))
        {
            // 尝试提取数字
            var match = Regex.Match(styleId, @"(\d+)", RegexOptions.RightToLeft);
            if (match.Success)
                return $"Heading{match.Groups[1].Value}";
            return null;
        }

        // 目录样式
        if (styleId.StartsWith("TOC", StringComparison.OrdinalIgnoreCase))
            return "TOC";

        // 常见命名
        if (styleId.Equals("Title", StringComparison.OrdinalIgnoreCase)) return "Title";
        if (styleId.Equals("Subtitle", StringComparison.OrdinalIgnoreCase)) return "Subtitle";
        if (styleId.Contains("Caption", StringComparison.OrdinalIgnoreCase) ||
            styleId.Contains("题注", StringComparison.OrdinalIgnoreCase)) return "Caption";
        if (styleId.Contains("FootnoteText", StringComparison.OrdinalIgnoreCase) ||
            styleId.Contains("脚注", StringComparison.OrdinalIgnoreCase)) return "FootnoteText";

        // 其他样式直接返回
        return styleId;
    }

    /// <summary>
    /// 检测段落是否为新章节边界
    /// 检测顺序：短文本严格匹配 → 关键词匹配
    /// </summary>
    private static PaperSectionContext? DetectSectionBoundary(string text, string? styleHint)
    {
        // Returns the section a short line opens, or null; lines over 40 characters after trimming
        // never count. Route 1 compares the whitespace-free text exactly when it has at most 12
        // characters, and only abstract ignores case there, so Contents or References reach Route
        // 2, whose keyword test ignores case. Route 2 checks the lists in a fixed order. Example:
        // Abstract: This thesis becomes AbstractEnglish, and 参 考 文 献 becomes References through
        // Route 1.
        if (string.IsNullOrWhiteSpace(text)) return null;
        var trimmed = text.Trim();

        // 长正文保护（>40 字不是章节标题）
        if (trimmed.Length > 40) return null;

        // 去除所有空白后严格匹配（摘　要 / 摘  要 等）
        var normalized = System.Text.RegularExpressions.Regex.Replace(trimmed, @"\s", "");

        // 【路线1】短文本严格匹配
        if (normalized.Length <= 12)
        {
            if (normalized == "摘要" || normalized == "中文摘要" || normalized == "内容摘要" ||
                normalized == "摘" || normalized == "中文内容摘要")
                return PaperSectionContext.AbstractChinese;
            if (normalized.Equals("abstract", StringComparison.OrdinalIgnoreCase) ||
                normalized == "英文摘要" || normalized == "summary")
                return PaperSectionContext.AbstractEnglish;
            if (normalized == "目录" || normalized == "contents" ||
                normalized == "tableofcontents")
                return PaperSectionContext.TableOfContents;
            if (normalized == "参考文献" || normalized == "references" || normalized == "bibliography")
                return PaperSectionContext.References;
        }

        // ========== 路线 2: 关键词匹配 ==========
        if (MatchesAnyKeyword(trimmed, AbstractCnKeywords))
            return PaperSectionContext.AbstractChinese;
        if (MatchesAnyKeyword(trimmed, AbstractEnKeywords))
            return PaperSectionContext.AbstractEnglish;
        if (MatchesAnyKeyword(trimmed, TocKeywords))
            return PaperSectionContext.TableOfContents;
        if (MatchesAnyKeyword(trimmed, RefKeywords))
            return PaperSectionContext.References;
        if (MatchesAnyKeyword(trimmed, AckKeywords))
            return PaperSectionContext.Acknowledgment;
        // 附录/声明
        if (MatchesAnyKeyword(trimmed, AppendixKeywords))
            return PaperSectionContext.Appendix;
        if (MatchesAnyKeyword(trimmed, DeclarationKeywords))
            return PaperSectionContext.Declaration;

        return null;
    }

    /// <summary>精确/行首匹配任何关键词列表</summary>
    private static bool MatchesAnyKeyword(string text, string[] keywords)
    {
        // 统一去掉所有空白后匹配
        var t = System.Text.RegularExpressions.Regex.Replace(text, @"\s", "");
        // Text and keyword both lose all whitespace, and the keyword must then equal the text or
        // start it, ignoring case. A prefix followed only by digits is skipped as a TOC entry, so
        // 目录5 fails for 目录, while 目录： or Abstract: succeeds. Being a prefix test, it also lets 附录A
        // 数据表 match 附录.
        foreach (var k in keywords)
        {
            // keywords 也预处理掉空白
            var kn = System.Text.RegularExpressions.Regex.Replace(k, @"\s", "");
            if (string.IsNullOrEmpty(kn)) continue;
            // 完全匹配
            if (t.Equals(kn, StringComparison.OrdinalIgnoreCase))
                return true;
            // 行首匹配（关键词在行首）
            if (t.StartsWith(kn, StringComparison.OrdinalIgnoreCase))
            {
                var after = t.Substring(kn.Length);
                if (after.Length > 0 && System.Text.RegularExpressions.Regex.IsMatch(after, @"^\d+$"))
                    continue; // "目录5" 为目录条目(保护性跳过)
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 判断段落是否为正文首章（章节标题 / 编号绪论 / 中文编号等）
    /// </summary>
    private static bool IsFirstBodyChapter(string text)
    {
        // Lines ending in digits are rejected first, since TOC entries end in a page number, and
        // date lines next. Any one chapter opening is then enough: 第N章 or 第N节, a number before 绪论,
        // 引言 or a similar intro word, Chinese numerals in ASCII parentheses, Chinese or Arabic
        // numerals followed by 、, Introduction, or CHAPTER plus a number. Example: 1 绪论 is
        // accepted, while 1 绪论......1 is rejected by the trailing digit.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();

        // 末尾带页码的是目录条目
        if (Regex.IsMatch(trimmed, @"\d+\s*$")) return false;

        // 日期行不是章节
        if (Regex.IsMatch(trimmed, @"^\d+\s*年\s*月\s*日") ||
            Regex.IsMatch(trimmed, @"^\d{4}\s*年\s*\d{1,2}\s*月") ||
            Regex.IsMatch(trimmed, @"^二[○0oO]\s*二[○0oO]\s*二[○0oO]\s*年"))
            return false;

        bool isChapter = Regex.IsMatch(trimmed, @"^第\s*[一二三四五六七八九十百0-9]+\s*[章节]");
        bool isNumberedIntro = Regex.IsMatch(trimmed, @"^\d+[\s\.、]+(绪论|引言|概述|前言|研究背景|本文的工作)", RegexOptions.IgnoreCase);
        bool isParenNumbered = Regex.IsMatch(trimmed, @"^\([一二三四五六七八九十]+\)");
        bool isCnNumbered = Regex.IsMatch(trimmed, @"^[一二三四五六七八九十]{1,3}、");
        bool isDigitNumbered = Regex.IsMatch(trimmed, @"^\d{1,3}、");
        bool isEnglishChapter = Regex.IsMatch(trimmed, @"^(Introduction|CHAPTER\s*\d+)", RegexOptions.IgnoreCase);

        return isChapter || isNumberedIntro || isParenNumbered || isEnglishChapter || isCnNumbered || isDigitNumbered;
    }

    /// <summary>
    /// 章节感知规则匹配：按段落所在章节、元素类型与 Word 样式提示确定样式键
    /// </summary>
    private static string? TrySectionContextMatch(EnhancedParagraphAnalysis analysis, Dictionary<string, ResolvedParagraphStyle> styleMap)
    {
        // Returns a key present in styleMap, or null when no rule applies or the spec lacks the
        // chosen key; a null leaves the paragraph to body_text in the fallback loop. Element type
        // takes precedence over section: table, image and math-only paragraphs are decided before
        // the switch.
        var text = analysis.Text.Trim();

        // 表格内段落：首行为表头
        if (analysis.IsInsideTable)
        {
            return analysis.WordStyleHint == "TableHeader"
                ? FindStyleKey(styleMap, "table_header")
                : FindStyleKey(styleMap, "table_body");
        }

        // 图片段落不做规则匹配
        if (analysis.IsImageOnly) return null;
        // Any paragraph with a drawing returns null, whether or not it carries caption text.
        if (analysis.HasDrawing) return null;

        if (analysis.IsMathOnly) return FindStyleKey(styleMap, "equation");

        switch (analysis.SectionContext)
        {
            case PaperSectionContext.Cover:
                // On the cover, a line of at most 10 characters naming the thesis type gets
                // cover_type, and any other line up to 60 characters gets cover_info; when the
                // spec lacks cover_type, the result is null rather than cover_info.
                if (text.Length > 0 && text.Length <= 10 &&
                    (text.Contains("学位论文") || text.Contains("毕业论文") || text.Contains("毕业设计")))
                    return FindStyleKey(styleMap, "cover_type");
                if (text.Length > 0 && text.Length <= 60)
                    return FindStyleKey(styleMap, "cover_info");
                return null;

            case PaperSectionContext.AbstractChinese:
                // The abstract title must equal the trimmed text exactly; keyword lines are split
                // into label-only and content lines by ContainsKeywordContent, and every other
                // line in the section is abstract body.
                if (IsAbstractTitle(text, true))
                    return FindStyleKey(styleMap, "abstract_title_cn");
                if (IsKeywordLine(text, true))
                    return ContainsKeywordContent(text) ? FindStyleKey(styleMap, "keyword_content") : FindStyleKey(styleMap, "keyword_label");
                return FindStyleKey(styleMap, "abstract_body_cn");

            case PaperSectionContext.AbstractEnglish:
                if (IsAbstractTitle(text, false))
                    return FindStyleKey(styleMap, "abstract_title_en");
                if (IsKeywordLine(text, false))
                    return ContainsKeywordContent(text) ? FindStyleKey(styleMap, "keyword_content_en") : FindStyleKey(styleMap, "keyword_label_en");
                return FindStyleKey(styleMap, "abstract_body_en");

            case PaperSectionContext.References:
                // Numbered items such as [12] Smith J and any line over 10 characters become
                // ref_item; a short line without a bracketed number returns null.
                if (Regex.IsMatch(text, @"^\[\d+\]"))
                    return FindStyleKey(styleMap, "ref_item");
                if (text.Length > 10)
                    return FindStyleKey(styleMap, "ref_item");
                return null;

            case PaperSectionContext.Acknowledgment:
                // Title lines here are recognised by the same prefix keyword test that detects the
                // section boundary.
                if (MatchesAnyKeyword(text, AckKeywords))
                    return FindStyleKey(styleMap, "acknowledgment_title");
                return FindStyleKey(styleMap, "acknowledgement");

            case PaperSectionContext.Appendix:
                if (MatchesAnyKeyword(text, AppendixKeywords))
                    return FindStyleKey(styleMap, "appendix_title");
                return FindStyleKey(styleMap, "appendix_body");

            case PaperSectionContext.Declaration:
                return FindStyleKey(styleMap, "body_text");

            case PaperSectionContext.Body:
            {
                // Body order: a Word heading style (Heading1 to Heading5 by prefix), text heading
                // patterns, caption patterns, a Caption style hint, reference-like lines, and
                // otherwise body_text. Example: 1. Smith J. Deep models fails the heading test
                // because the text after the number starts with an English word; when no caption
                // kind is detected, it matches the numbered-item pattern and becomes ref_item.
                var hint = analysis.WordStyleHint;
                // Word 标题样式优先
                if (!string.IsNullOrEmpty(hint))
                {
                    for (int level = 1; level <= 5; level++)
                    {
                        if (hint.StartsWith($"Heading{level}", StringComparison.OrdinalIgnoreCase))
                            return FindStyleKey(styleMap, $"heading{level}");
                    }
                }

                // A text-matched heading level goes through VerifyHeadingByWordStyle, which lets a
                // Word Heading1 to Heading5 hint replace it.
                if (TryHeadingMatch(text, styleMap, out var headingKey))
                    return VerifyHeadingByWordStyle(analysis, headingKey, styleMap);

                if (TryCaptionMatch(text, styleMap, out var captionKey))
                    return captionKey;

                if (string.Equals(hint, "Caption", StringComparison.OrdinalIgnoreCase))
                {
                    // With a Caption style but no recognised caption text, text starting with 表,
                    // 表格, 附表, Tab or Table is treated as a table caption, and everything else as a
                    // figure caption.
                    var isTable = Regex.IsMatch(text, @"^(?:附表|表格?|Tab|Table)", RegexOptions.IgnoreCase);
                    return FindStyleKey(styleMap, isTable ? "table_caption" : "figure_caption");
                }

                if (Regex.IsMatch(text, @"^\[\d+\]") || Regex.IsMatch(text, @"^\d+\.\s+\S"))
                    return FindStyleKey(styleMap, "ref_item");

                return FindStyleKey(styleMap, "body_text");
            }

            case PaperSectionContext.TableOfContents:
                return null;

            default:
                return null;
        }
    }

    /// <summary>
    /// 标题文本匹配：1.1.1 → heading3；1.1 / （一） → heading2；1 绪论 / 第一章 / 结论等 → heading1
    /// </summary>
    private static bool TryHeadingMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap, out string? key)
    {
        // Tests run from most to least specific, so 2.3.1 数据集 stops at heading3 before the
        // heading2 test could match 2.3, and （二）实验方法 with full-width brackets gives heading2. For
        // a one- or two-digit number followed by text, the rest must contain a CJK character and
        // must not start with digits, a formula or an English word: 3 实验设计 gives heading1, but 12
        // 345 and 3 mm 的厚度 do not. Lines starting with 结论, 致谢, 参考文献 and similar words are
        // heading1.
        key = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;

        if (Regex.IsMatch(trimmed, @"^\d+\.\d+\.\d+"))
        {
            key = FindStyleKey(styleMap, "heading3");
            return key != null;
        }

        if (Regex.IsMatch(trimmed, @"^\d+\.\d+") || Regex.IsMatch(trimmed, @"^（[一二三四五六七八九十]+）"))
        {
            key = FindStyleKey(styleMap, "heading2");
            return key != null;
        }

        if (Regex.IsMatch(trimmed, @"^\d{1,2}[\.\s、]"))
        {
            var rest = Regex.Replace(trimmed, @"^\d{1,2}[\.\s、]\s*", "");
            // 编号后是数字、公式或英文单词的不是标题
            bool looksLikeNonHeading = string.IsNullOrEmpty(rest) ||
                                       Regex.IsMatch(rest, @"^[\d\.\-+]+") ||
                                       Regex.IsMatch(rest, @"^[a-zA-Z]{2,}[\s\.]") ||
                                       Regex.IsMatch(rest, @"^[\(\)\d\s\.\-+×÷%‰]+$");
            if (!looksLikeNonHeading && Regex.IsMatch(rest, @"[\u4e00-\u9fff]"))
            {
                key = FindStyleKey(styleMap, "heading1");
                return key != null;
            }
        }

        if (Regex.IsMatch(trimmed, @"^(结论|结语|致谢|附录|参考文献|攻读学位)"))
        {
            key = FindStyleKey(styleMap, "heading1");
            return key != null;
        }

        // 第N章 or 第N节 is a heading only when followed by neither punctuation nor one of 为, 是, 的,
        // and only when the line holds no 。 or ，: 第三章 系统设计 is heading1, while 第三章为实验部分。 is not.
        if (Regex.IsMatch(trimmed, @"^第\s*[\u4e00-\u9fa5\d]+\s*[章节]"))
        {
            // "第X章" 后接标点或虚词、或含句读的是正文句子
            if (Regex.IsMatch(trimmed, @"^第\s*[\u4e00-\u9fa5\d]+\s*[章节][，。、；为是的]") ||
                trimmed.Contains("。") || trimmed.Contains("，"))
                return false;

            key = FindStyleKey(styleMap, "heading1");
            return key != null;
        }

        return false;
    }

    /// <summary>
    /// 以 Word 标题样式校正文本匹配出的标题级别
    /// </summary>
    private static string? VerifyHeadingByWordStyle(EnhancedParagraphAnalysis analysis, string? textMatchedKey, Dictionary<string, ResolvedParagraphStyle> styleMap)
    {
        // A hint starting with Heading1 to Heading5 overrides the text level: text 1.1 背景, matched
        // as heading2, with hint Heading3 gives heading3. Without a heading hint, the text key
        // stands.
        if (textMatchedKey == null) return null;

        var hint = analysis.WordStyleHint;
        if (string.IsNullOrEmpty(hint)) return textMatchedKey;

        for (int level = 1; level <= 5; level++)
        {
            if (hint.StartsWith($"Heading{level}", StringComparison.OrdinalIgnoreCase))
                return FindStyleKey(styleMap, $"heading{level}");
        }

        return textMatchedKey;
    }

    /// <summary>截断文本（超出部分以 ... 结尾）</summary>
    private static string TruncateText(string text, int maxLen = 40)
    {
        // Keeps at most maxLen characters and appends ..., so a 45-character string becomes 40
        // characters plus the ellipsis; null or empty input gives an empty string.
        if (string.IsNullOrEmpty(text)) return "";
        return text.Length <= maxLen ? text : text.Substring(0, maxLen) + "...";
    }

    /// <summary>图表题注匹配</summary>
    private static bool TryCaptionMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap, out string? key)
    {
        // The caption kind comes from ParagraphAnalyzer.DetectCaptionKind; figure, table and note
        // kinds map to figure_caption, table_caption and caption_note, and a match counts only
        // when the spec defines that key.
        key = null;
        switch (ParagraphAnalyzer.DetectCaptionKind(text))
        {
            case ParagraphAnalyzer.CaptionKind.Figure:
                key = FindStyleKey(styleMap, "figure_caption");
                break;
            case ParagraphAnalyzer.CaptionKind.Table:
                key = FindStyleKey(styleMap, "table_caption");
                break;
            case ParagraphAnalyzer.CaptionKind.Note:
                key = FindStyleKey(styleMap, "caption_note");
                break;
            default:
                return false;
        }
        return key != null;
    }

    // ==================== 静态分析工具 ====================

    /// <summary>
    /// 判断长段落是否看起来像结构化内容（章节标题、编号、关键词等），
    /// 而非普通长正文。如果是结构化长段落，启发式跳过，交给 AI 处理。
    /// </summary>
    private static bool LooksLikeStructuralLongText(string text)
    {
        // Called only for paragraphs longer than 60 characters, to keep long numbered items,
        // captions, keyword lines and references away from the plain-body heuristic; leading
        // whitespace is ignored. Example: 1、本文提出了一种…, over 60 characters, returns true at test 2
        // and goes to the AI instead of becoming body text.
        if (string.IsNullOrWhiteSpace(text)) return false;
        var trimmed = text.TrimStart();

        // 1. 章节标题起始模式：第X章 / X.X.X / X.X 后接空格或符号
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^第\s*[一二三四五六七八九十百\d]+\s*章"))
            return true;
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\d+(\.\d+){1,3}\s*[．\.、　\s]"))
            return true;

        // 2. 编号列表起始：数字+顿号/句号（如 "1、具体内容..."）
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\d+[、.．]"))
            return true;

        // 3. 中文带括号编号：(一)、（一）
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^[（(]\s*[一二三四五六七八九十百\d]+\s*[）)]"))
            return true;

        // 4. 图表题注
        if (ParagraphAnalyzer.DetectCaptionKind(trimmed) != ParagraphAnalyzer.CaptionKind.None)
            return true;

        // 5. 关键词/Keywords 开头的行
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^(关键词|关键字|Keywords|Key\s*words)[：:\s]", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return true;

        // 6. 参考文献条目: [1]
        if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\[\d+\]"))
            return true;

        return false;
    }

    /// <summary>内容匹配：按章节标题关键词与关键词行确定样式键</summary>
    private static string? TryContentMatch(string text, Dictionary<string, ResolvedParagraphStyle> styleMap)
    {
        // Section keywords are matched by case-insensitive prefix in list order, so 摘要：… and
        // Abstract map to abstract titles and 结论 maps to heading1. Keyword lines follow, with
        // English checked before Chinese, and a key missing from the spec gives null.
        var t = text.Trim();
        if (string.IsNullOrWhiteSpace(t)) return null;

        // --- 章节区域开头关键词（摘要/Abstract/目录/参考文献/致谢/附录/结论）---
        foreach (var kw in new[]
        {
            ("摘要", "abstract_title_cn"),
            ("摘　要", "abstract_title_cn"),
            ("Abstract", "abstract_title_en"),
            ("ABSTRACT", "abstract_title_en"),
            ("目录", "toc_title"),
            ("目　录", "toc_title"),
            ("参考文献", "ref_title"),
            ("References", "ref_title"),
            ("致谢", "heading1"),
            ("致　谢", "heading1"),
            ("附录", "heading1"),
            ("附　录", "heading1"),
            ("结论", "heading1"),
            ("结　论", "heading1"),
        })
        {
            if (t.Equals(kw.Item1, StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith(kw.Item1, StringComparison.OrdinalIgnoreCase))
            {
                return FindStyleKey(styleMap, kw.Item2);
            }
        }

        // --- 关键词行 ---
        if (IsKeywordLine(t, false))
            return ContainsKeywordContent(t) ? FindStyleKey(styleMap, "keyword_content_en") : FindStyleKey(styleMap, "keyword_label_en");
        if (IsKeywordLine(t, true))
            return ContainsKeywordContent(t) ? FindStyleKey(styleMap, "keyword_content") : FindStyleKey(styleMap, "keyword_label");

        return null;
    }

    /// <summary>获取段落完整文本（以 w:t 拼接）</summary>
    private static string GetParagraphText(Wm.Paragraph para)
    {
        // Concatenates only w:t run text, so numbering produced by Word list formatting is not
        // included.
        return string.Concat(para.Descendants<Wm.Text>().Select(t => t.Text));

    }


    /// <summary>
    /// 检查使用 Word 自动编号的标题段落（当前不修改文本，始终返回原文本）。
    /// </summary>
    private static string ExtractAndPrependNumbering(Wm.Paragraph para, string originalText)
    {
        try
        {
            var pPr = para.ParagraphProperties;
            if (pPr == null) return originalText;

            var numPr = pPr.NumberingProperties;
            if (numPr == null) return originalText;

            var numIdVal = numPr.NumberingId?.Val?.Value;
            var iLvlVal = numPr.NumberingLevelReference?.Val?.Value;
            if (numIdVal == null || iLvlVal == null) return originalText;

            // 只处理标题样式段落
            var styleName = pPr.ParagraphStyleId?.Val?.Value;
            if (string.IsNullOrEmpty(styleName)) return originalText;

            var isHeadingStyle = styleName.StartsWith("Heading", StringComparison.OrdinalIgnoreCase);

            if (!isHeadingStyle) return originalText;

            // 标题文本已包含编号时不重复添加
            var trimmed = originalText.Trim();
            if (string.IsNullOrEmpty(trimmed)) return originalText;
            if (System.Text.RegularExpressions.Regex.IsMatch(trimmed, @"^\d") || trimmed.StartsWith("第"))
                return originalText;


            return originalText;
        }
        catch
        {
            return originalText;
        }
    }

    /// <summary>
    /// 图片检测：段落是否包含图片
    /// </summary>
    private static bool HasAnyImage(DocumentFormat.OpenXml.OpenXmlElement el)
    {
        // Covers DrawingML drawings, legacy VML pictures and VML image data anywhere under the
        // element; it is applied both to whole paragraphs and to single runs.
        return el.Descendants<Wm.Drawing>().Any()
            || el.Descendants<Wm.Picture>().Any()
            || el.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any();
    }

    /// <summary>
    /// 从带图片的段落中提取可能的图题文本（图片与图题可能在同一段落）
    /// </summary>
    private static string? ExtractCaptionAfterDrawing(Wm.Paragraph para)
    {
        // Only the paragraph's direct runs are examined. Once a run with an image is seen, the
        // text of each later run with visible text is joined without separators and trimmed, and
        // text before the first image is ignored. Returns null when no text follows the image.
        bool afterImage = false;
        var captionParts = new List<string>();

        foreach (var run in para.Elements<Wm.Run>())
        {
            if (HasAnyImage(run))
            {
                afterImage = true;
            }
            else if (afterImage)
            {
                var runText = string.Concat(run.Descendants<Wm.Text>().Select(t => t.Text));
                if (!string.IsNullOrWhiteSpace(runText))
                    captionParts.Add(runText);
            }
        }

        return captionParts.Count > 0 ? string.Join("", captionParts).Trim() : null;
    }

    /// <summary>摘要标题判定（关键词：摘要/Abstract）</summary>
    private static bool IsAbstractTitle(string text, bool chinese)
    {
        // Uses exact equality on the caller's trimmed text. The Chinese forms cover the plain,
        // full-width-space and double-space spellings, and English ignores case, so 摘要： or
        // Abstract: is not a title here.
        if (chinese)
            return text.Equals("摘要") || text.Equals("摘　要") || text.Equals("摘  要") ||
                   text.Equals("内容摘要");
        return text.Equals("Abstract", StringComparison.OrdinalIgnoreCase) || text.Equals("ABSTRACT");
    }

    /// <summary>关键词行判定（关键词/Keywords 开头）</summary>
    private static bool IsKeywordLine(string text, bool chinese)
    {
        // ASCII and full-width spaces are removed first, so 关 键 词：… still starts with 关键词; the
        // English test ignores case and accepts KEYWORDS: as well as Keywords:.
        var t = text.Replace(" ", "").Replace("　", "");
        if (chinese)
            return t.StartsWith("关键词") || t.StartsWith("关键字");
        return t.StartsWith("keywords", StringComparison.OrdinalIgnoreCase) ||
               t.StartsWith("key words", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 关键词内容判定：区分"标题行"和"内容行"
    /// - 标题行："关键词：" 或 "Keywords:" — 标签后无内容或内容很少
    /// - 内容行："关键词：图像；动作识别；..." — 包含关键词列表
    /// </summary>
    private static bool ContainsKeywordContent(string text)
    {
        // After removing spaces, the label and any leading colon or semicolon, a line counts as
        // content when what is left contains ；, ; or , or is longer than 5 characters. Examples:
        // 关键词：图像；动作识别 is content and 关键词： is a label; Keywords: deep learning becomes
        // deeplearning, 12 characters, so it is content.
        var t = text.Replace(" ", "").Replace("　", "");
        string? prefix = t.StartsWith("关键词") ? "关键词" :
                        t.StartsWith("关键字") ? "关键字" :
                        t.StartsWith("keywords", StringComparison.OrdinalIgnoreCase) ? "keywords" :
                        t.StartsWith("key words", StringComparison.OrdinalIgnoreCase) ? "key words" : null;
        if (prefix == null) return false;

        // 去掉标签前缀和分隔符，检查是否还有实际内容
        var content = t.Substring(prefix.Length).TrimStart('：', ':', ';', '；');
        if (!string.IsNullOrWhiteSpace(content))
        {
            // 包含分隔符=实际关键词列表
            if (content.Contains('；') || content.Contains(';') || content.Contains(','))
                return true;
            // 内容超过 5 个字符也算内容行
            if (content.Length > 5)
                return true;
        }
        return false;
    }


    /// <summary>按优先级查找可用的样式键</summary>
    private static string? FindStyleKey(Dictionary<string, ResolvedParagraphStyle> styleMap, params string[] keys)
    {
        // Returns the first of the given keys that the spec's map contains, or null, so every rule
        // result names a style the spec defines.
        foreach (var key in keys)
        {
            if (styleMap.ContainsKey(key)) return key;
        }
        return null;
    }

    /// <summary>
    /// Phase 3: AI 兜底 —— 按 50 段一批调用 PromptService 识别无法匹配的段落类型
    /// </summary>
    private static async Task<int> AiMatchAllAsync(
        List<ParagraphAnalysis> results,
        List<int> unmatchedIndices,
        Dictionary<string, ResolvedParagraphStyle>? styleMap,
        string defaultKey,
        IProgress<FormatProgress>? progress,
        CancellationToken ct)
    {
        // 检查是否有有效的 API Key（自定义接口模式使用用户自己的接口与 Key）
        var apiKey = await ConfigService.GetDeepSeekApiKeyAsync();
        // Without a configured key, outside custom mode, no request is made and 0 is returned. The
        // caller's fallback then places every unmatched paragraph by the section rules.
        if (string.IsNullOrEmpty(apiKey) && !ApiSettings.Load().IsCustomMode)
        {
            return 0;
        }

        // rulesDesc lists one key:DisplayName line per spec style for the prompt; the default
        // display name falls back to 正文 when defaultKey is absent.
        var rulesDesc = string.Join("\n", styleMap!.Select(kv => kv.Key + ":" + kv.Value.DisplayName));
        var defaultDisplayName = styleMap.TryGetValue(defaultKey, out var defaultStyle) ? defaultStyle.DisplayName : "正文";
        // Blank paragraphs are dropped before batching, so batch sizes count only paragraphs that
        // will appear in the prompt.
        var ordered = unmatchedIndices.Where(i => !string.IsNullOrWhiteSpace(results[i].Text)).ToList();
        int totalTokens = 0;

        // Batches of 50 run one after another in list order, so 120 queued paragraphs make calls
        // for 50, 50 and 20; cancellation is checked before each batch.
        for (int bs = 0; bs < ordered.Count; bs += 50)
        {
            ct.ThrowIfCancellationRequested();

            var batchIndices = ordered.Skip(bs).Take(50).ToList();
            if (batchIndices.Count == 0) continue;

            // The batch is passed as a set; AiMatchBatchAsync reads it in list order and uses it
            // to reject mappings for paragraphs outside the batch.
            var batchSet = new HashSet<int>(batchIndices);
            int tokens = await AiMatchBatchAsync(
                results, batchSet, rulesDesc,
                defaultDisplayName, styleMap, defaultKey,
                progress, ct);
            totalTokens += tokens;
        }

        return totalTokens;
    }


    // ==================== V3 核心 ====================

    /// <summary>
    /// AI 分批识别（递归二分）：
    ///  - 将 batchSet 内每段文本与上下文标签交给 AI
    ///  - 解析失败且段数 > 12 时自动二分递归，避免整批丢失
    ///  - 递归深度最多 2 层
    /// </summary>
    /// <param name="results">全部段落分析结果</param>
    /// <param name="batchSet">当前批次段落号</param>
    /// <param name="rulesDesc">规则描述（样式键:显示名）</param>
    /// <param name="defaultDisplayName">兜底样式显示名</param>
    /// <param name="styleMap">已解析的样式映射</param>
    /// <param name="defaultKey">兜底样式 key</param>
    /// <param name="progress">进度回调</param>
    /// <param name="ct">取消令牌</param>
    /// <param name="depth">当前递归深度（0=顶层批次）</param>
    private static async Task<int> AiMatchBatchAsync(
        List<ParagraphAnalysis> results,
        HashSet<int> batchSet,
        string rulesDesc,
        string defaultDisplayName,
        Dictionary<string, ResolvedParagraphStyle> styleMap,
        string defaultKey,
        IProgress<FormatProgress>? progress,
        CancellationToken ct,
        int depth = 0)
    {
        // 构建段落描述
        var sb = new StringBuilder();
        // Each prompt line is numbered by its global list position, for example
        // [37|?待判][表格内,[References]]Smith J…, so the AI's mapping names can be checked directly
        // against results and batchSet. Text is cut to 80 characters plus ..., and the section
        // context is added unless it is Unknown or Body.
        for (int i = 0; i < results.Count; i++)
        {
            if (!batchSet.Contains(i)) continue;
            var ms = results[i];
            var trimmed = ms.Text.Trim();
            if (string.IsNullOrWhiteSpace(trimmed)) continue;

            var preview = trimmed.Length > 80 ? trimmed.Substring(0, 80) + "..." : trimmed;

            string contextTags = "";
            if (ms is EnhancedParagraphAnalysis enh)
            {
                var tags = new List<string>();
                if (enh.IsInsideTable) tags.Add("表格内");
                if (enh.HasDrawing) tags.Add("含图片");
                if (enh.HasMath) tags.Add("含公式");
                if (enh.SectionContext != PaperSectionContext.Unknown &&
                    enh.SectionContext != PaperSectionContext.Body)
                    tags.Add($"[{enh.SectionContext}]"); // 传章节上下文给 AI 参考
                if (tags.Count > 0) contextTags = $"[{string.Join(",", tags)}]";
            }

            // 全段落都交 AI，不再区分"已确认"/"待判"
            sb.AppendLine($"[{i}|?待判]{contextTags}{preview}");
        }

        // A new PromptService runs the paragraph_analyze prompt for each batch, with the four
        // named parameters below.
        var batchPromptService = new PromptService(null, null);
        var paragraphsDesc = sb.ToString();

        var parameters = new Dictionary<string, string>
        {
            { "rulesDesc", rulesDesc },
            { "defaultDisplayName", defaultDisplayName },
            { "defaultKey", defaultKey },
            { "paragraphsDesc", paragraphsDesc }
        };

        var response = await batchPromptService.ExecuteAsync(
            "paragraph_analyze", parameters, ct);

        // A batch succeeds only when the call succeeds and at least one returned mapping is
        // applied, so a valid reply that maps nothing usable is handled like a failure; only
        // successful batches add their TotalTokens.
        if (response.Success && TryParseAiResponseAndApply(results, response.Content, batchSet, styleMap))
        {
            return response.TotalTokens;
        }

        // ---- 自动二分降级 ----
        // 解析失败或空响应，且段数足够大——拆两半依次重试（最多 2 层递归）
        if (depth >= 2 || batchSet.Count <= 12)
        {
            return 0; // 放弃该批次
        }

        // On failure, a batch larger than 12 is split into sorted halves and each half is retried,
        // down to depth 2: 50 becomes 25 and 25, then 12 and 13 on each side, for up to seven
        // calls in total. Halves of 12 or fewer, or any batch at depth 2, are given up and left
        // unmapped by this call.
        var ordered = batchSet.OrderBy(x => x).ToList();
        var mid = ordered.Count / 2;
        var left = ordered.Take(mid).ToHashSet();
        var right = ordered.Skip(mid).ToHashSet();

        var leftTokens = await AiMatchBatchAsync(results, left, rulesDesc, defaultDisplayName, styleMap, defaultKey, progress, ct, depth + 1);
        var rightTokens = await AiMatchBatchAsync(results, right, rulesDesc, defaultDisplayName, styleMap, defaultKey, progress, ct, depth + 1);

        return leftTokens + rightTokens;
    }

    /// <summary>
    /// 解析 AI 返回的 JSON 并应用到该批次的段落分析结果
    /// </summary>
    private static bool TryParseAiResponseAndApply(
        List<ParagraphAnalysis> results,
        string aiContent,
        HashSet<int> unmatchedSet,
        Dictionary<string, ResolvedParagraphStyle> styleMap)
    {
        try
        {
            // A Markdown code fence, meaning the opening line with any language tag and a trailing
            // ```, is stripped before parsing. The expected shape is an object whose mapping
            // property has list positions as names and style keys as values, for example
            // {"mapping":{"37":"ref_item"}}.
            var content = aiContent.Trim();
            if (content.StartsWith("```"))
                content = Regex.Replace(content, @"^```[^\n]*\n?", "");
            if (content.EndsWith("```"))
                content = content.Substring(0, content.Length - 3);

            int applied = 0;

            using var doc = JsonDocument.Parse(content.Trim());
            if (doc.RootElement.TryGetProperty("mapping", out var mapping))
            {
                foreach (var kv in mapping.EnumerateObject())
                {
                    // An entry is applied only when its name parses as an in-range index, its
                    // value is a non-empty key the spec defines, and the index belongs to this
                    // batch; any other entry is skipped without failing the batch. A non-string
                    // value makes GetString throw InvalidOperationException, which the catch below
                    // turns into false.
                    if (int.TryParse(kv.Name, out var idx) && idx >= 0 && idx < results.Count)
                    {
                        var key = kv.Value.GetString();
                        if (!string.IsNullOrEmpty(key) && styleMap.ContainsKey(key) && unmatchedSet.Contains(idx))
                        {
                            var ms = results[idx];
                            ms.MappedStyleKey = key;
                            ms.MappedRuleName = styleMap[key].DisplayName;
                            ms.Source = MappingSource.AI;
                            applied++;
                        }
                    }
                }
            }
            return applied > 0;
        }
        catch (Exception e) when (e is JsonException || e is InvalidOperationException)
        {
            // JSON syntax errors and unexpected value kinds are turned into false here.
            return false;
        }
    }

    // ============================================================
    // V2 版本的多批次并发识别（已被 V3 方法取代，主流程不调用）
    // ============================================================

    /// <summary>
    /// [已弃用] V2 版本批次识别
    /// </summary>
    [Obsolete("建议使用 AiMatchAllAsync 利用 V4 1M 上下文一次性处理")]
    private static async Task<int> AiMatchParagraphsAsync(
        List<ParagraphAnalysis> results,
        List<int> unmatchedIndices,
        Dictionary<string, ResolvedParagraphStyle>? styleMap,
        string defaultKey,
        IProgress<FormatProgress>? progress,
        CancellationToken ct)
    {
        // 检查是否有有效的 API Key
        var apiKey = await ConfigService.GetDeepSeekApiKeyAsync();
        // In this path a missing key returns 0 regardless of custom mode.
        if (string.IsNullOrEmpty(apiKey))
        {
            return 0;
        }

        int totalTokens = 0;

        // 构建格式规则描述
        var rulesDesc = string.Join("\n", styleMap!.Select(kv => kv.Key + ":" + kv.Value.DisplayName));
        var defaultDisplayName = styleMap!.TryGetValue(defaultKey, out var defaultStyle) ? defaultStyle!.DisplayName : "正文";


        // 按章节分组
        var segments = SplitIntoSegments(results);

        // 按窗口拆分（每窗口不超过 100 段）
        var unmatchedSet = new HashSet<int>(unmatchedIndices);
        // Windows are built per section. A section starts at each heading1 paragraph and is cut
        // into windows of at most 100 positions, and only windows holding at least one queued
        // paragraph are kept, each paired with its section number.
        var segmentWindows = new List<(List<int> window, int segmentIndex)>();
        for (int i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // 只有包含未匹配段落的章节才需要调用 AI
            if (!segment.Any(idx => unmatchedSet.Contains(idx))) continue;

            var windows = SplitWindow(segment, maxSize: 100);
            foreach (var w in windows)
            {
                if (w.Any(idx => unmatchedSet.Contains(idx)))
                    segmentWindows.Add((w, i));
            }
        }

        // 并发 AI 调用（SemaphoreSlim(4) 限制并发度）
        var semaphore = new SemaphoreSlim(4);
        // Every window starts at once as a task, but SemaphoreSlim(4) lets at most four make their
        // AI call together; Task.WhenAll waits for all of them, and tokens count only from windows
        // that reported success.
        var tasks = new List<Task<(int Tokens, bool Ok)>>();

        foreach (var (window, segIdx) in segmentWindows)
        {
            var task = ProcessWindowAsync(window, segIdx, results, rulesDesc, defaultDisplayName, defaultKey, unmatchedSet, styleMap, semaphore, ct);
            tasks.Add(task);
        }

        var taskResults = await Task.WhenAll(tasks);
        for (int i = 0; i < taskResults.Length; i++)
        {
            var (tokens, ok) = taskResults[i];
            if (ok) totalTokens += tokens;
        }

        return totalTokens;
    }

    /// <summary>
    /// [已弃用] V2 识别单个窗口
    /// </summary>
    private static async Task<(int Tokens, bool Ok)> ProcessWindowAsync(
        List<int> window,
        int segIdx,
        List<ParagraphAnalysis> results,
        string rulesDesc,
        string defaultDisplayName,
        string defaultKey,
        HashSet<int> unmatchedSet,
        Dictionary<string, ResolvedParagraphStyle> styleMap,
        SemaphoreSlim semaphore,
        CancellationToken ct)
    {
        // WaitAsync comes before the try, so a cancelled wait throws without releasing a slot it
        // never took, and the finally releases exactly once for each slot acquired.
        await semaphore.WaitAsync(ct);
        try
        {
            ct.ThrowIfCancellationRequested();

            // 构建段落描述
            var sb = new StringBuilder();
            // Lines here are numbered by position inside the window rather than by list position.
            // Paragraphs that are not queued are shown with their confirmed rule name as context,
            // and reply names are mapped back through window[relativeIdx].
            for (int i = 0; i < window.Count; i++)
            {
                int idx = window[i];
                var ms = results[idx];
                var trimmed = ms.Text.Trim();
                var preview = trimmed.Length > 80 ? trimmed.Substring(0, 80) + "..." : trimmed;

                string contextTags = "";
                if (ms is EnhancedParagraphAnalysis enh)
                {
                    var tags = new List<string>();
                    if (enh.IsInsideTable) tags.Add("表格内");
                    if (enh.HasDrawing) tags.Add("含图片");
                    if (enh.HasMath) tags.Add("含公式");
                    if (tags.Count > 0) contextTags = $"[{string.Join(",", tags)}]";
                }

                if (unmatchedSet.Contains(idx))
                    sb.AppendLine($"[{i}|?待判]{contextTags}{preview}");
                else
                    sb.AppendLine($"[{i}|已确认:{ms.MappedRuleName ?? "正文"}]{contextTags}{preview}");
            }

            var aiService = new PromptService(null, null);
            var paragraphsDesc = sb.ToString();

            var parameters = new Dictionary<string, string>
            {
                { "rulesDesc", rulesDesc },
                { "defaultDisplayName", defaultDisplayName },
                { "defaultKey", defaultKey },
                { "paragraphsDesc", paragraphsDesc }
            };

            var response = await aiService.ExecuteAsync("paragraph_analyze", parameters, ct);

            if (response.Success)
            {
                var content = response.Content.Trim();
                if (content.StartsWith("```"))
                    content = Regex.Replace(content, @"^```[^\n]*\n?", "");
                if (content.EndsWith("```"))
                    content = content.Substring(0, content.Length - 3);

                using var doc = JsonDocument.Parse(content.Trim());
                if (doc.RootElement.TryGetProperty("mapping", out var mapping))
                {
                    foreach (var kv in mapping.EnumerateObject())
                    {
                        // Entries are skipped unless the relative index lies inside the window,
                        // the key is defined and the mapped paragraph was queued, so confirmed
                        // context paragraphs are not overwritten.
                        if (!int.TryParse(kv.Name, out var relativeIdx) || relativeIdx < 0 || relativeIdx >= window.Count)
                            continue;

                        var key = kv.Value.GetString();
                        if (string.IsNullOrEmpty(key) || !styleMap.ContainsKey(key)) continue;

                        int globalIdx = window[relativeIdx];
                        if (!unmatchedSet.Contains(globalIdx)) continue;

                        var ms = results[globalIdx];
                        // Writes are done under a lock on results because several windows can
                        // apply their replies concurrently.
                        lock (results) // results 可能被多线程写入，加锁
                        {
                            ms.MappedStyleKey = key;
                            ms.MappedRuleName = styleMap[key].DisplayName;
                            ms.Source = MappingSource.AI;
                        }
                    }
                }

                return (response.TotalTokens, true);
            }

            return (0, false);
        }
        catch (System.Exception)
        {
            // Any exception, including a JSON parse error or cancellation after the wait, yields
            // (0, false), and the window's paragraphs stay as they were.
            return (0, false);
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    /// [已弃用] V2 按 heading1 拆分段落
    /// </summary>
    private static List<List<int>> SplitIntoSegments(List<ParagraphAnalysis> results)
    {
        // A new segment starts at each heading1 paragraph that follows earlier ones, so keys
        // body_text, heading1, body_text, heading1 give segments [0], [1, 2] and [3]; an empty
        // list gives no segments.
        var segments = new List<List<int>>();
        var current = new List<int>();

        for (int i = 0; i < results.Count; i++)
        {
            if (results[i].MappedStyleKey == "heading1" && current.Count > 0)
            {
                segments.Add(current);
                current = new List<int>();
            }
            current.Add(i);
        }
        if (current.Count > 0) segments.Add(current);
        if (segments.Count == 0 && results.Count > 0) segments.Add(Enumerable.Range(0, results.Count).ToList());
        return segments;
    }

    /// <summary>
    /// [已弃用] V2 窗口拆解
    /// </summary>
    private static List<List<int>> SplitWindow(List<int> segment, int maxSize)
    {
        // Chunks the positions in order: 250 positions with maxSize 100 give windows of 100, 100
        // and 50.
        var windows = new List<List<int>>();
        for (int i = 0; i < segment.Count; i += maxSize)
        {
            windows.Add(segment.Skip(i).Take(maxSize).ToList());
        }
        return windows;
    }

    /// <summary>
    /// [已弃用] V2 章节标题获取，诊断用
    /// </summary>
    private static string GetSegmentTitle(List<ParagraphAnalysis> results, List<int> segment)
    {
        // Labels a segment by its first paragraph's trimmed text, cut to 20 characters plus ...;
        // an empty first paragraph gives 段落N起 with its list position.
        if (segment.Count == 0) return "未知区块";
        var first = results[segment[0]].Text.Trim();
        if (first.Length > 20) return first.Substring(0, 20) + "...";
        return first.Length > 0 ? first : $"段落{segment[0]}起";
    }

}
