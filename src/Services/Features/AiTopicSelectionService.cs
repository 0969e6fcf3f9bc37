/*
 * Asks the AI for thesis topic suggestions in a research field and returns them with the request's
 * inputs and the number of tokens used. The inputs are read either from one dictionary or from
 * positional arguments and are mapped onto the "topic_selection" prompt template, which
 * PromptService renders and runs. When the reply parses as JSON, the parsed value is returned;
 * otherwise the raw text is returned. Any exception is turned into a failed ServiceResult, so
 * callers never see a throw.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// AI 智能选题服务
/// </summary>
public class AiTopicSelectionService : IFeatureService
{
    /// <summary>
    /// Key under which this service is registered and dispatched.
    /// </summary>
    public string FeatureId => "ai_topic_selection";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // The tool executor passes one dictionary (researchField, keywords, degree); direct
            // callers may pass the same values in that order. A missing research field becomes an
            // empty string, so it fails the check below instead of passing null on.
            string? researchField, keywords, degree;
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
            {
                researchField = dict.TryGetValue("researchField", out var rf) ? rf?.ToString() : "";
                keywords = dict.TryGetValue("keywords", out var kw) ? kw?.ToString() : null;
                degree = dict.TryGetValue("degree", out var dg) ? dg?.ToString() : null;
            }
            else
            {
                researchField = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                keywords = parameters.Length > 1 ? parameters[1]?.ToString() : null;
                degree = parameters.Length > 2 ? parameters[2]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(researchField))
                return ServiceResult.Fail("研究方向不能为空");

            // Template variables come from only three inputs. For example, research field "机器学习"
            // with no keywords and no degree gives keywords and background and discipline of
            // "机器学习", difficulty "本科", and innovations fixed at "不限".
            var variables = new Dictionary<string, string>
            {
                ["keywords"] = keywords ?? researchField,
                ["background"] = researchField,
                ["discipline"] = researchField,
                ["difficulty"] = degree ?? "本科",
                ["innovations"] = "不限"
            };

            var ps = new PromptService();
            var resp = await ps.ExecuteAsync("topic_selection", variables);

            if (!resp.Success)
                return ServiceResult.Fail($"AI 选题失败: {resp.ErrorMessage}");

            // 解析 JSON 返回
            object? result;
            try
            {
                // Valid JSON becomes a JsonElement. A reply that is exactly the JSON literal null
                // yields null, so the raw text is used instead. Text that is not JSON throws and
                // is caught below.
                result = JsonSerializer.Deserialize<object>(resp.Content) ?? resp.Content;
            }
            catch
            {
                result = resp.Content;
            }

            // The echoed keywords and degree are the caller's values, which may be null. The
            // defaults were filled in only for the prompt.
            return ServiceResult.Ok("选题分析完成", new { researchField, keywords, degree, topics = result, tokensUsed = resp.TotalTokens });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"选题失败: {ex.Message}", ex);
        }
    }
}
