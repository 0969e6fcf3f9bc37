/*
 * Reviews a whole thesis in one AI request and turns the reply into per-paragraph review items; it
 * can also write such items into a copy of the Word file as comments. ReviewAsync flattens the
 * paragraphs into numbered, section-marked text and renders a stage-specific prompt with the
 * option flags. It then streams the model's reply and parses it. ExtractJson cuts out the first
 * JSON object and patches it if it was truncated; ParseResponse maps its "issues" entries through
 * ParseIssueItem; ParseOverall reads "overall". Parsing never throws, and malformed output becomes
 * one catch-all item. ReviewCommentExporter works apart from the AI call and maps each item to a
 * body paragraph through WordDocumentIndex.
 */
namespace AcademicPaperAssistant.Services;

/// <summary>
/// 全文一次性评审服务 — 将整篇论文发送给 AI 评审
/// </summary>
public class WholePaperReviewService
{
    /// <summary>
    /// Optional sink for diagnostic lines; when it is null, logging is skipped.
    /// </summary>
    private readonly Action<string>? _log;

    public WholePaperReviewService(Action<string>? log = null)
    {
        _log = log;
    }

    /// <summary>
    /// 全文评审：将整篇论文一次性发送给 AI
    /// </summary>
    public async Task<WholePaperReviewResult> ReviewAsync(
        List<ParagraphInfo> paragraphs,
        List<EnhancedParagraphAnalysis> enhancedAnalyses,
        ReviewStage stage,
        string teacherName,
        ReviewOptions options,
        CancellationToken cancellationToken = default)
    {
        // 选择模板
        var templateName = stage switch
        {
            ReviewStage.FirstDraft => "paper_review_first_draft",
            ReviewStage.RevisedDraft => "paper_review_revised_draft",
            ReviewStage.FinalDraft => "paper_review_final_draft",
            _ => "paper_review_first_draft"
        };

        // 构建全文内容
        var fullPaperText = BuildFullPaperText(paragraphs, enhancedAnalyses);

        // 渲染提示词
        var loader = new Prompt.PromptLoader();
        // Each flag is passed as "true" when set and as an empty string when not.
        var variables = new Dictionary<string, string>
        {
            { "teacherName", teacherName },
            { "fullPaper", fullPaperText },
            { "includePraise", options.IncludePraise ? "true" : "" },
            { "checkFigureTable", options.CheckFigureTable ? "true" : "" },
            { "checkFormula", options.CheckFormula ? "true" : "" },
            { "checkTerminology", options.CheckTerminology ? "true" : "" },
            { "checkTransitions", options.CheckTransitions ? "true" : "" },
            { "checkConclusion", options.CheckConclusion ? "true" : "" },
            { "checkEnglishAbstract", options.CheckEnglishAbstract ? "true" : "" },
            { "checkReferenceTimeliness", options.CheckReferenceTimeliness ? "true" : "" },
            { "includeExamples", options.IncludeModificationExamples ? "true" : "" }
        };

        var prompt = loader.LoadAndRender(templateName, variables);

        _log?.Invoke($"[WholePaper] 全文 {paragraphs.Count} 段, 总长度 {fullPaperText.Length} 字符, 模板: {templateName}");

        // 用流式调用，避免超时
        var resultBuilder = new System.Text.StringBuilder();
        // The reply text is built from the streamed chunks; only TotalTokens is taken from the
        // returned response object.
        var response = await AI.AiProviderFactory.Default.SendStreamingAsync(
            prompt,
            chunk => resultBuilder.Append(chunk),
            cancellationToken);

        // The trimmed text is what both parsers see and what RawResponse keeps.
        var responseText = resultBuilder.ToString().Trim();
        _log?.Invoke($"[WholePaper] AI 响应长度: {responseText.Length}, tokens: {response.TotalTokens}");

        // 解析 JSON 响应
        var reviewItems = ParseResponse(responseText, paragraphs);
        // Extracts the JSON again from the same text. A failure here only yields an empty overall
        // comment and does not affect the items.
        var overallComment = ParseOverall(responseText);

        return new WholePaperReviewResult
        {
            TotalTokens = response.TotalTokens,
            OverallComment = overallComment,
            ReviewItems = reviewItems,
            RawResponse = responseText
        };
    }

    /// <summary>
    /// 构建全文文本（带章节标记，每段带序号）
    /// </summary>
    public static string BuildFullPaperText(List<ParagraphInfo> paragraphs, List<EnhancedParagraphAnalysis>? enhancedAnalyses)
    {
        var sb = new System.Text.StringBuilder();
        string? currentSection = null;
        // The limit is checked after each paragraph is appended, so the output can exceed 60000
        // characters by one paragraph line plus the omission note.
        int charLimit = 60000; // 全文总字符限制

        for (int i = 0; i < paragraphs.Count; i++)
        {
            var p = paragraphs[i];
            // Section labels come from the analysis at the same index. When the analysis list is
            // null or shorter, those paragraphs get no section header.
            var section = enhancedAnalyses != null && i < enhancedAnalyses.Count
                ? enhancedAnalyses[i].SectionContext.ToString()
                : "";

            // A header is written only when the section changes: sections A, A, B give headers
            // before P0 and P2 only. An empty label does not reset the current section.
            if (!string.IsNullOrEmpty(section) && section != currentSection)
            {
                currentSection = section;
                sb.AppendLine($"\n--- {currentSection} ---");
            }

            // 标题段落
            if (p.ParagraphType == "Heading1" || p.ParagraphType == "Heading2" || p.ParagraphType == "Heading3")
            {
                // Headings are kept whole, and other paragraphs are cut to 300 characters plus
                // "...". The [P{i}] tag is the list index, which the model is expected to echo
                // back in paragraphIndices.
                sb.AppendLine($"[P{i}] 【标题】{p.Text}");
            }
            else if (!string.IsNullOrWhiteSpace(p.Text))
            {
                // 普通段落，截断
                var text = p.Text.Length > 300 ? p.Text.Substring(0, 300) + "..." : p.Text;
                // Blank non-heading paragraphs are left out but still use up an index, so P
                // numbers stay aligned with the paragraphs list.
                sb.AppendLine($"[P{i}] {text}");
            }

            // 超过字符限制就截断
            if (sb.Length > charLimit)
            {
                // Example: with 100 paragraphs and the limit crossed at i = 79, the note reports
                // 20 omitted.
                sb.AppendLine($"\n[后续 {paragraphs.Count - i - 1} 段已省略]");
                break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// 解析 AI 响应的 JSON
    /// </summary>
    private static List<ReviewResult> ParseResponse(string responseText, List<ParagraphInfo> paragraphs)
    {
        var results = new List<ReviewResult>();

        try
        {
            var jsonStr = ExtractJson(responseText);
            using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;

            // A root that is not an object, or an "issues" value that is not an array, throws and
            // lands in the fallback below.
            if (root.TryGetProperty("issues", out var issues))
            {
                foreach (var item in issues.EnumerateArray())
                {
                    // An item that fails to parse is skipped on its own instead of ending the
                    // whole list.
                    var result = ParseIssueItem(item, paragraphs);
                    if (result != null)
                        results.Add(result);
                }
            }
        }
        catch (Exception)
        {
            // JSON解析失败 → 把整个响应作为一条评论
            if (results.Count == 0 && !string.IsNullOrWhiteSpace(responseText))
            {
                // 尝试清理 JSON 标记
                var cleaned = responseText;
                // Only runs when no issue was added before the exception. It strips code-fence
                // markers such as ```json and keeps at most 2000 characters of the raw reply as a
                // single item.
                cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"```\w*\s*", "");
                cleaned = cleaned.Replace("```", "").Trim();

                // The raw-text item is pinned to paragraph index 1 and page 1.
                results.Add(new ReviewResult
                {
                    ParagraphIndex = 1,
                    PageNumber = 1,
                    OriginalText = "全文评审",
                    Comment = cleaned.Length > 2000 ? cleaned.Substring(0, 2000) + "..." : cleaned,
                    HasIssues = true,
                    IssueType = "综合",
                    TokensUsed = 0
                });
            }
        }

        // 兜底：如果什么都没解析出来
        if (results.Count == 0)
        {
            // Reached when parsing succeeded but produced no issues, or the reply was blank.
            // HasIssues is false, so ReviewCommentExporter skips this item.
            results.Add(new ReviewResult
            {
                ParagraphIndex = 1,
                PageNumber = 1,
                OriginalText = "全文评审",
                Comment = "AI 评审已完成，但未能解析出结构化结果。请尝试重新评审或更换论文文件。",
                HasIssues = false,
                IssueType = "综合",
                TokensUsed = 0
            });
        }

        return results;
    }

    /// <summary>
    /// 解析单条 JSON issue 为 ReviewResult
    /// </summary>
    private static ReviewResult? ParseIssueItem(System.Text.Json.JsonElement item, List<ParagraphInfo> paragraphs)
    {
        try
        {
            // A missing or null severity defaults to "major", and unknown values get the general
            // label. A property that is not a string makes GetString throw, and the item is then
            // dropped.
            var severity = item.TryGetProperty("severity", out var sev) ? sev.GetString() ?? "major" : "major";
            var comment = item.TryGetProperty("comment", out var com) ? com.GetString() ?? "" : "";
            var suggestion = item.TryGetProperty("suggestion", out var sug) ? sug.GetString() ?? "" : "";
            var sectionName = item.TryGetProperty("sectionName", out var sn) ? sn.GetString() ?? "" : "";

            // Example: comment "X" with suggestion "Y" gives "X", a blank line, then the
            // suggestion label followed by "Y".
            var fullComment = string.IsNullOrEmpty(suggestion) ? comment : comment + "\n\n修改建议：" + suggestion;

            var severityLabel = severity switch
            {
                "critical" => "严重",
                "major" => "重要",
                "minor" => "细节",
                _ => "综合"
            };

            // Only the first index is used. A non-integer entry makes GetInt32 throw, and the item
            // is dropped.
            var indices = new List<int>();
            if (item.TryGetProperty("paragraphIndices", out var indicesEl))
            {
                foreach (var idx in indicesEl.EnumerateArray())
                    indices.Add(idx.GetInt32());
            }
            // An issue without indices is attached to paragraph 0.
            var paraIndex = indices.Count > 0 ? indices[0] : 0;

            // For an out-of-range index, the page falls back to 1 and the section name stands in
            // for the text. ParagraphIndex still keeps the out-of-range value, which the exporter
            // maps to the first paragraph.
            var pageNum = paraIndex >= 0 && paraIndex < paragraphs.Count ? paragraphs[paraIndex].PageNumber : 1;
            var origText = paraIndex >= 0 && paraIndex < paragraphs.Count ? paragraphs[paraIndex].Text : sectionName ?? "";

            // With a section name, the text becomes the bracketed name plus the first 80
            // characters; without one, the full paragraph text is kept.
            return new ReviewResult
            {
                ParagraphIndex = paraIndex,
                PageNumber = pageNum,
                OriginalText = string.IsNullOrEmpty(sectionName) ? origText : "【" + sectionName + "】" + origText.Substring(0, Math.Min(80, origText.Length)),
                Comment = fullComment,
                TeacherName = "",
                HasIssues = true,
                IssueType = severityLabel,
                IsCodeParagraph = false,
                TokensUsed = 0
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 尝试解析总评
    /// </summary>
    private static string ParseOverall(string responseText)
    {
        try
        {
            var jsonStr = ExtractJson(responseText);
            using var doc = System.Text.Json.JsonDocument.Parse(jsonStr);
            var root = doc.RootElement;
            if (root.TryGetProperty("overall", out var overall))
                return overall.GetString() ?? "";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// 从文本中提取 JSON 对象
    /// </summary>
    private static string ExtractJson(string text)
    {
        // 移除 markdown 代码标记
        var cleaned = System.Text.RegularExpressions.Regex.Replace(text, @"```(?:json)?\s*\n?", "");
        // The previous pattern removes every ``` with or without "json"; this one targets a
        // closing fence only at the very end.
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\n```\s*$", "");

        // 找第一个 { 的位置
        var start = cleaned.IndexOf('{');
        // With no brace at all the result is "{}", which parses to an empty object with no issues
        // and no overall.
        if (start < 0) return "{}";

        // 简单匹配收集
        int depth = 0;
        // Brackets inside string literals are ignored. The escape flag makes an escaped quote (\")
        // not end the string.
        bool inString = false;
        bool escape = false;
        int end = start;

        for (int i = start; i < cleaned.Length; i++)
        {
            var c = cleaned[i];
            if (escape) { escape = false; continue; }
            if (c == '\\') { escape = true; continue; }
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;

            // Curly and square brackets share one depth counter; their kinds are not matched
            // against each other.
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') depth--;

            // Example: in Note: {"issues":[{"a":1}]} thanks, depth runs 1, 2, 3, 2, 1, 0, so end
            // lands on the final } and the trailing text is dropped.
            if (depth == 0) { end = i; break; }
        }

        // 未闭合时取到文本末尾
        if (depth > 0)
            end = cleaned.Length - 1;

        var jsonStr = cleaned.Substring(start, end + 1 - start);

        // 尝试修复可能的截断
        if (depth > 0)
        {
            // 截断了，尝试补齐
            // 找到最后一个完整的对象/数组
            int lastClose = jsonStr.LastIndexOf('}');
            int lastBracket = jsonStr.LastIndexOf(']');
            // For a reply cut off mid-list, the text is cut after the last } or ] and "]" and "}"
            // are appended. Example: {"issues":[{"a":1},{"b": becomes {"issues":[{"a":1} ] }.
            // Other truncated shapes may still fail to parse and reach ParseResponse's fallback.
            int cutPos = Math.Max(lastClose, lastBracket);
            // If no closing bracket appears past position 10, nothing usable is kept and "{}" is
            // returned.
            if (cutPos > 10)
            {
                jsonStr = jsonStr.Substring(0, cutPos + 1);
                // 补上缺少的大括号/方括号
                jsonStr += "\n  ]\n}";
            }
            else
            {
                jsonStr = "{}";
            }
        }

        return jsonStr;
    }
}

/// <summary>
/// 全文评审结果
/// </summary>
public class WholePaperReviewResult
{
    /// <summary>
    /// Copied from the streaming response's token count.
    /// </summary>
    public int TotalTokens { get; set; }
    public string OverallComment { get; set; } = "";
    /// <summary>
    /// Never empty after ReviewAsync, since ParseResponse always returns at least one item.
    /// </summary>
    public List<ReviewResult> ReviewItems { get; set; } = new();
    public string RawResponse { get; set; } = "";
}

/// <summary>论文评审阶段（选 paper_review_{first|revised|final}_draft 模板）</summary>
public enum ReviewStage
{
    /// <summary>
    /// Also selects the first-draft template for any value outside these three.
    /// </summary>
    FirstDraft,
    RevisedDraft,
    FinalDraft
}

/// <summary>全文评审的检查项（每项作为模板变量传入）</summary>
public class ReviewOptions
{
    /// <summary>
    /// Praise and modification examples default to off; every check defaults to on.
    /// </summary>
    public bool IncludePraise { get; set; }
    public bool CheckFigureTable { get; set; } = true;
    public bool CheckFormula { get; set; } = true;
    public bool CheckTerminology { get; set; } = true;
    public bool CheckTransitions { get; set; } = true;
    public bool CheckConclusion { get; set; } = true;
    public bool CheckEnglishAbstract { get; set; } = true;
    public bool CheckReferenceTimeliness { get; set; } = true;
    public bool IncludeModificationExamples { get; set; }
}

/// <summary>把评审意见写成 Word 批注（毕业论文评审页「导出带批注的Word文档」）</summary>
public static class ReviewCommentExporter
{
    /// <summary>
    /// 复制 sourcePath 到 destPath，并在每条意见所指段落上加一条批注。
    /// item.ParagraphIndex 是 paragraphs 中的序号，对应的 Word 段落由 WordDocumentIndex（正文直接段落的序号）给出；
    /// 找不到段落的意见挂在第一段上。返回写入的批注数。
    /// </summary>
    public static int Export(string sourcePath, string destPath, List<ParagraphInfo> paragraphs,
        List<ReviewResult> items, string author)
    {
        // Overwrites destPath and edits only that copy; the source file is left as it was.
        File.Copy(sourcePath, destPath, overwrite: true);
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(destPath, true);
        var main = doc.MainDocumentPart!;
        // Only direct child paragraphs of the body are indexed; paragraphs inside tables or other
        // containers are not counted.
        var bodyParas = main.Document.Body!.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().ToList();
        // With no body paragraph nothing is annotated, although the copy has already been written.
        if (bodyParas.Count == 0) return 0;
        var commentsPart = main.WordprocessingCommentsPart ?? main.AddNewPart<DocumentFormat.OpenXml.Packaging.WordprocessingCommentsPart>();
        commentsPart.Comments ??= new DocumentFormat.OpenXml.Wordprocessing.Comments();
        // Numbering continues after the highest numeric existing id: ids 0, 1, 5 give 6.
        // Non-numeric ids count as 0, and an empty comments part starts at 0.
        var nextId = commentsPart.Comments.Elements<DocumentFormat.OpenXml.Wordprocessing.Comment>()
            .Select(c => int.TryParse(c.Id?.Value, out var n) ? n : 0).DefaultIfEmpty(-1).Max() + 1;
        int written = 0;
        // Items with HasIssues false or a blank comment, such as the parse-failure placeholder,
        // are skipped.
        foreach (var item in items.Where(i => i.HasIssues && !string.IsNullOrWhiteSpace(i.Comment)))
        {
            var wordIndex = item.ParagraphIndex >= 0 && item.ParagraphIndex < paragraphs.Count
                ? paragraphs[item.ParagraphIndex].WordDocumentIndex : -1;
            // An unmapped or out-of-range item falls back to the first body paragraph.
            var para = wordIndex >= 0 && wordIndex < bodyParas.Count ? bodyParas[wordIndex] : bodyParas[0];
            var id = (nextId++).ToString();
            // Each line of the text becomes its own Word paragraph, and Space=Preserve keeps
            // leading and trailing spaces.
            var commentParas = $"[{item.IssueType}] {item.Comment}".Split('\n')
                .Select(line => new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                    new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text(line)
                    { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })));
            // Initials take the first character of author, or "R" when author is empty. The date
            // is local time.
            commentsPart.Comments.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Comment(commentParas)
            { Id = id, Author = author, Initials = author.Length > 0 ? author[..1] : "R", Date = DateTime.Now });
            // The range start goes after the paragraph properties, because those must stay the
            // paragraph's first child. The end marker and reference run are appended, so the
            // comment spans the whole paragraph.
            var pPr = para.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties>();
            var start = new DocumentFormat.OpenXml.Wordprocessing.CommentRangeStart { Id = id };
            if (pPr != null) pPr.InsertAfterSelf(start); else para.PrependChild(start);
            para.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.CommentRangeEnd { Id = id });
            // Several items on one paragraph each add their own range and reference run to it.
            para.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.CommentReference { Id = id }));
            written++;
        }
        // Both the comments part and the main document are saved before the package is disposed.
        commentsPart.Comments.Save();
        main.Document.Save();
        return written;
    }
}
