/*
 * Writes a literature review in two steps: first an outline, then a full review built from an
 * outline the user has confirmed. Both steps render the same "literature_review" template and
 * differ only in the "outline" variable. The outline goes through PromptService in one request.
 * The full review is rendered from the loaded template and streamed through the default AI
 * provider, and the chunks are collected into the returned text. ExecuteAsync reads a parameter
 * dictionary, applies defaults and sends "full_review" to the second step; every other action goes
 * to the first.
 */
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// AI 文献综述服务（提纲确认 → 全文撰写）
/// </summary>
public class LiteratureReviewService : IFeatureService
{
    public string FeatureId => "literature_review";

    /// <summary>
    /// 生成提纲
    /// </summary>
    public async Task<string> GenerateOutlineAsync(
        string researchField, string keywords, int citationCount,
        string structure, Action<string>? onChunk, CancellationToken ct = default)
    {
        // Instead of a real outline, the "outline" slot holds an instruction asking for an outline
        // only. This is how one template serves both steps.
        var variables = new Dictionary<string, string>
        {
            ["researchField"] = researchField,
            ["keywords"] = keywords,
            ["citationCount"] = citationCount.ToString(),
            ["structure"] = structure,
            ["outline"] = "（请先生成综述提纲，不要撰写全文）"
        };

        var ps = new PromptService();
        var resp = await ps.ExecuteAsync("literature_review", variables, ct);
        if (!resp.Success)
            throw new Exception($"AI 提纲生成失败: {resp.ErrorMessage}");

        return resp.Content;
    }

    /// <summary>
    /// 用确认的提纲生成完整综述（流式）
    /// </summary>
    public async Task<string> GenerateFullReviewAsync(
        string researchField, string keywords, int citationCount,
        string structure, string outline, Action<string>? onChunk = null,
        CancellationToken ct = default)
    {
        // Substitutes a no-op when no callback is given, so the streaming lambda can always call
        // onChunk.
        onChunk ??= _ => { };

        var variables = new Dictionary<string, string>
        {
            ["researchField"] = researchField,
            ["keywords"] = keywords,
            ["citationCount"] = citationCount.ToString(),
            ["structure"] = structure,
            ["outline"] = outline
        };

        var ps = new PromptService();
        // The template is rendered here and not through ExecuteAsync, because the rendered request
        // has to go to the provider's streaming call.
        var template = ps.GetLoader().LoadTemplate("literature_review");
        var request = ps.GetLoader().Render(template, variables);

        // Each chunk is appended as it arrives, and the full text is returned only after streaming
        // completes or ct cancels it.
        var accumulated = "";
        await AiProviderFactory.Default.SendStreamingAsync(request, chunk =>
        {
            accumulated += chunk;
            onChunk(chunk);
        }, ct);

        return accumulated;
    }

    /// <summary>
    /// 导出为 Word
    /// </summary>
    public async Task ExportToWordAsync(string markdown, string outputPath)
    {
        await MarkdownToWordService.ExportMarkdownToWordAsync(markdown, outputPath, new MarkdownToWordService.ExportOptions());
        await LoggerService.LogAsync("lit_review_export", $"综述已导出至: {outputPath}");
    }

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            var dict = parameters.FirstOrDefault() as Dictionary<string, object> ?? new();

            var action = GetStringParam(dict, "action") ?? "outline";
            var researchField = GetStringParam(dict, "researchField");
            if (string.IsNullOrWhiteSpace(researchField))
                return ServiceResult.Fail("研究方向不能为空");

            // Defaults are keywords equal to the research field, 15 citations, and structure
            // "按主题分类".
            var keywords = GetStringParam(dict, "keywords") ?? researchField;
            var citationCount = GetIntParam(dict, "citationCount", 15);
            var structure = GetStringParam(dict, "structure") ?? "按主题分类";

            // Only the exact action "full_review" writes the full text. Anything else, including a
            // missing action, produces an outline.
            if (action == "full_review")
                return await ExecuteFullReview(dict, researchField, keywords, citationCount, structure);

            return await ExecuteOutline(researchField, keywords, citationCount, structure);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"文献综述生成失败: {ex.Message}", ex);
        }
    }

    private async Task<ServiceResult> ExecuteOutline(string researchField, string keywords, int citationCount, string structure)
    {
        // The tool path passes no chunk callback and no cancellation token.
        var outline = await GenerateOutlineAsync(researchField, keywords, citationCount, structure, null, CancellationToken.None);
        return ServiceResult.Ok("提纲生成完成", new
        {
            researchField,
            keywords,
            citationCount,
            structure,
            outline
        });
    }

    private async Task<ServiceResult> ExecuteFullReview(Dictionary<string, object> dict, string researchField, string keywords, int citationCount, string structure)
    {
        // The full review needs the outline from the earlier step to be passed back in.
        var outline = GetStringParam(dict, "outline");
        if (string.IsNullOrWhiteSpace(outline))
            return ServiceResult.Fail("全文生成需要提供 outline 参数（已确认的提纲）");

        var content = await GenerateFullReviewAsync(researchField, keywords, citationCount, structure, outline);
        return ServiceResult.Ok("综述生成完成", new
        {
            researchField,
            keywords,
            citationCount,
            structure,
            fullReview = content
        });
    }

    private static string? GetStringParam(Dictionary<string, object>? dict, string key)
    {
        if (dict != null && dict.TryGetValue(key, out var val))
            return val?.ToString();
        return null;
    }

    /// <summary>
    /// Accepts int, long, double or numeric text. For example, 20 gives 20, 12.9 gives 12 because
    /// the fraction is truncated, "25" gives 25, and "abc" or a missing key gives defaultValue.
    /// </summary>
    private static int GetIntParam(Dictionary<string, object>? dict, string key, int defaultValue)
    {
        if (dict != null && dict.TryGetValue(key, out var val))
        {
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is double d) return (int)d;
            if (int.TryParse(val?.ToString(), out var parsed)) return parsed;
        }
        return defaultValue;
    }
}
