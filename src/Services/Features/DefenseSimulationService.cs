/*
 * Runs a mock thesis defence with an AI model. It can generate categorised questions with
 * reference answers from a paper's text, or evaluate a student's answer to one question.
 * ExecuteAsync picks the mode from an "action" entry in a parameter dictionary and validates
 * inputs. It then calls the public methods, which throw on AI failure, and the outer catch turns
 * those throws into failed results. Each AI call builds a new PromptService. The question set can
 * also be rendered as Markdown and exported to Word.
 */
using System.IO;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 模拟论文答辩服务
/// </summary>
public class DefenseSimulationService : IFeatureService
{
    public string FeatureId => "defense_simulation";

    /// <summary>
    /// 从论文全文生成分类问题清单
    /// </summary>
    public async Task<DefenseQuestionSet> GenerateQuestionsAsync(string paperContent)
    {
        // Text over 12000 characters is cut to its first 12000, and a truncation note is appended
        // before the prompt is built.
        if (string.IsNullOrWhiteSpace(paperContent))
            throw new ArgumentException("论文内容不能为空");

        // 限制输入长度（约 3000 token ≈ 12000 字符）
        var content = paperContent.Length > 12000 ? paperContent[..12000] + "\n\n(内容已截断)" : paperContent;

        var variables = new Dictionary<string, string> { ["paperContent"] = content };

        var ps = new PromptService();
        var resp = await ps.ExecuteAsync("defense_questions", variables);

        if (!resp.Success)
            throw new Exception($"问题生成失败: {resp.ErrorMessage}");

        return ParseQuestions(resp.Content);
    }

    /// <summary>
    /// 评价学生回答（多轮会话第二步）
    /// </summary>
    public async Task<DefenseEvaluation> EvaluateAnswerAsync(string paperSummary, string category, string question, string referenceAnswer, string studentAnswer)
    {
        var variables = new Dictionary<string, string>
        {
            ["paperSummary"] = paperSummary,
            ["category"] = category,
            ["currentQuestion"] = question,
            ["referenceAnswer"] = referenceAnswer,
            ["studentAnswer"] = studentAnswer
        };

        var ps = new PromptService();
        var resp = await ps.ExecuteAsync("defense_simulation", variables);

        if (!resp.Success)
            throw new Exception($"评价失败: {resp.ErrorMessage}");

        return new DefenseEvaluation { Content = resp.Content };
    }

    /// <summary>
    /// 将问题清单导出为 Word
    /// </summary>
    public async Task ExportQuestionsToWordAsync(DefenseQuestionSet questionSet, string outputPath)
    {
        await MarkdownToWordService.ExportMarkdownToWordAsync(
            BuildQuestionsMarkdown(questionSet),
            outputPath,
            new MarkdownToWordService.ExportOptions());
    }

    /// <summary>
    /// Accepts a bare JSON array, an object with a categories array, or either one wrapped in
    /// prose. Everything from the first '[' to the last ']' is wrapped as {"categories":[...]}. For
    /// example, 'Result: [{"name":"方法","questions":[...]}] 完' becomes a set with one category.
    /// Property names match case-insensitively.
    /// </summary>
    private DefenseQuestionSet ParseQuestions(string jsonContent)
    {
        try
        {
            // AI 可能返回 JSON 数组或纯 markdown 表格，需做兼容
            var content = jsonContent;
            var start = content.IndexOf('[');
            var end = content.LastIndexOf(']');
            if (start >= 0 && end > start)
                content = "{\"categories\":" + content[start..(end + 1)] + "}";

            var result = JsonSerializer.Deserialize<DefenseQuestionSet>(content, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // Deserialize returns null only for the JSON literal null, and that case yields an
            // empty set.
            return result ?? new DefenseQuestionSet();
        }
        catch
        {
            // 回退：返回原始内容作为唯一问题分类
            return new DefenseQuestionSet
            {
                Categories = new List<DefenseCategory>
                {
                    new()
                    {
                        // On any parse failure, the raw AI text is kept as the reference answer of
                        // a single placeholder question, so the content still reaches the caller.
                        Name = "解析结果",
                        Questions = new List<DefenseQuestionEntry>
                        {
                            new() { Question = "AI 返回格式异常", ReferenceAnswer = jsonContent }
                        }
                    }
                }
            };
        }
    }

    /// <summary>
    /// Question numbers restart in each category. For example, categories with two questions and
    /// one question produce Q1, Q2 and then Q1 again. Null category or question lists are skipped.
    /// </summary>
    private string BuildQuestionsMarkdown(DefenseQuestionSet set)
    {
        var md = "# 论文答辩问题清单\n\n";
        if (set.Categories != null)
        {
            foreach (var cat in set.Categories)
            {
                md += $"## {cat.Name}\n\n";
                if (cat.Questions != null)
                {
                    var idx = 1;
                    foreach (var q in cat.Questions)
                    {
                        md += $"### Q{idx}: {q.Question}\n\n";
                        md += $"**参考回答**：{q.ReferenceAnswer}\n\n";
                        idx++;
                    }
                }
            }
        }
        return md;
    }

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // A missing or non-dictionary first argument becomes an empty dictionary. That leads
            // to the generate path, which then fails for lack of paper content.
            var dict = parameters.FirstOrDefault() as Dictionary<string, object> ?? new();

            // Every action other than "evaluate_answer", including a missing one, generates
            // questions.
            var action = GetStringParam(dict, "action") ?? "generate_questions";

            if (action == "evaluate_answer")
                return await ExecuteEvaluateAnswer(dict);

            return await ExecuteGenerateQuestions(dict);
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"答辩模拟失败: {ex.Message}", ex);
        }
    }

    private async Task<ServiceResult> ExecuteGenerateQuestions(Dictionary<string, object> dict)
    {
        var paperContent = GetStringParam(dict, "paperContent");

        // A short value (under 500 characters) that names an existing file is treated as a path,
        // and the file's text replaces it. Longer values are always used as the paper text itself.
        if (!string.IsNullOrWhiteSpace(paperContent) && paperContent.Length < 500 && File.Exists(paperContent))
            paperContent = File.ReadAllText(paperContent);

        if (string.IsNullOrWhiteSpace(paperContent))
            return ServiceResult.Fail("论文内容不能为空");

        var result = await GenerateQuestionsAsync(paperContent);

        // Projects the result into lowercase anonymous objects. The null-conditional calls cover
        // lists that the JSON set to null.
        return ServiceResult.Ok("答辩问题生成完成", new
        {
            categories = result.Categories?.ConvertAll(c => new
            {
                name = c.Name,
                questions = c.Questions?.ConvertAll(q => new { question = q.Question, referenceAnswer = q.ReferenceAnswer })
            })
        });
    }

    private async Task<ServiceResult> ExecuteEvaluateAnswer(Dictionary<string, object> dict)
    {
        var paperSummary = GetStringParam(dict, "paperSummary") ?? "";
        var category = GetStringParam(dict, "category") ?? "";
        var question = GetStringParam(dict, "question") ?? "";
        var referenceAnswer = GetStringParam(dict, "referenceAnswer") ?? "";
        var studentAnswer = GetStringParam(dict, "studentAnswer") ?? "";

        // Only the question and the answer are required. The summary, category and reference
        // answer may be empty strings.
        if (string.IsNullOrWhiteSpace(question) || string.IsNullOrWhiteSpace(studentAnswer))
            return ServiceResult.Fail("问题和回答不能为空");

        var result = await EvaluateAnswerAsync(paperSummary, category, question, referenceAnswer, studentAnswer);

        return ServiceResult.Ok("评价完成", new { category, question, evaluation = result.Content });
    }

    /// <summary>
    /// Returns null when the key is absent or its value is null. Otherwise it returns the value's
    /// ToString().
    /// </summary>
    private static string? GetStringParam(Dictionary<string, object>? dict, string key)
    {
        if (dict != null && dict.TryGetValue(key, out var val))
            return val?.ToString();
        return null;
    }
}

/// <summary>
/// 问题清单数据结构
/// </summary>
public class DefenseQuestionSet
{
    /// <summary>
    /// Starts as an empty list, but a JSON null can replace it, which is why readers of Categories
    /// check for null.
    /// </summary>
    public List<DefenseCategory> Categories { get; set; } = new();
}

public class DefenseCategory
{
    public string Name { get; set; } = "";
    public List<DefenseQuestionEntry> Questions { get; set; } = new();
}

public class DefenseQuestionEntry
{
    public string Question { get; set; } = "";
    public string ReferenceAnswer { get; set; } = "";
}

/// <summary>
/// 评价结果
/// </summary>
public class DefenseEvaluation
{
    public string Content { get; set; } = "";
}
