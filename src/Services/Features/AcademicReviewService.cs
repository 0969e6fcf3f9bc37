/*
 * Runs an AI review of a paper. The input is either raw text or a short path to a document file; a
 * file is first turned into text by the registered document parser. The text is capped at 120,000
 * characters and rendered into one of two prompt templates, chosen by mode. ExecuteAsync sends the
 * rendered prompt through PromptService and wraps the reply and token count in a ServiceResult.
 * BuildReviewRequest applies the same truncation and template choice but only returns the rendered
 * AiRequest for a caller to send.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 学术论文审稿服务。支持审稿人视角（评估已有论文质量）和研究者视角（提供改进建议）。
    /// </summary>
    public class AcademicReviewService : IFeatureService
    {
        public string FeatureId => "academic_review";

        /// <summary>
        /// Accepts either one Dictionary&lt;string, object&gt; with content, paperType and mode
        /// keys, or positional arguments in that order. A missing key, a null value or an absent
        /// position falls back to the defaults declared below. With no arguments at all, content
        /// becomes empty and the call fails with the empty-content message.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                string? content = null;
                string paperType = "期刊";
                string mode = "reviewer";

                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
                {
                    content = dict.TryGetValue("content", out var c) ? c?.ToString() : null;
                    paperType = dict.TryGetValue("paperType", out var pt) ? pt?.ToString() ?? "期刊" : "期刊";
                    mode = dict.TryGetValue("mode", out var m) ? m?.ToString() ?? "reviewer" : "reviewer";
                }
                else
                {
                    content = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                    paperType = parameters.Length > 1 ? parameters[1]?.ToString() ?? "期刊" : "期刊";
                    mode = parameters.Length > 2 ? parameters[2]?.ToString() ?? "reviewer" : "reviewer";
                }

                // Content is treated as a file path only when it is shorter than 500 characters
                // and names an existing file. Longer text skips the file-system check entirely.
                if (!string.IsNullOrWhiteSpace(content) && content.Length < 500 && File.Exists(content))
                {
                    try
                    {
                        var parser = AppServiceProvider.GetService<Documents.IDocumentParser>();
                        if (parser != null && parser.CanParse(content))
                        {
                            var parseResult = parser.Parse(content);
                            content = parseResult.Content;
                            if (string.IsNullOrWhiteSpace(content))
                                return ServiceResult.Fail(parseResult.Error ?? "无法从文档提取内容，请确认文件包含可复制的文字");
                        }
                    }
                    catch (Exception ex)
                    {
                        return ServiceResult.Fail("文档解析失败：" + ex.Message);
                    }
                }

                if (string.IsNullOrWhiteSpace(content))
                    return ServiceResult.Fail("论文内容不能为空");

                var truncatedContent = content.Length > 120000 ? content.Substring(0, 120000) : content;
                // Any mode other than exactly researcher, including a misspelled one, selects the
                // reviewer template.
                var templateName = mode == "researcher" ? "academic_review_researcher" : "academic_review_reviewer";

                var promptService = new PromptService();
                var parameters2 = new Dictionary<string, string>
                {
                    ["content"] = truncatedContent
                };

                var response = await promptService.ExecuteAsync(templateName, parameters2);

                if (!response.Success)
                    return ServiceResult.Fail("AI 评审失败: " + response.ErrorMessage);

                // paperType never reaches the prompt; it only comes back in the payload next to
                // mode.
                return ServiceResult.Ok("评审完成", new
                {
                    paperType,
                    mode,
                    review = response.Content,
                    tokensUsed = response.TotalTokens
                });
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail("评审失败: " + ex.Message, ex);
            }
        }

        public static AiRequest BuildReviewRequest(string content, string mode = "reviewer")
        {
            var truncatedContent = content.Length > 120000 ? content.Substring(0, 120000) : content;
            var templateName = mode == "researcher" ? "academic_review_researcher" : "academic_review_reviewer";
            var loader = new PromptLoader();
            var parameters = new Dictionary<string, string>
            {
                ["content"] = truncatedContent
            };
            return loader.LoadAndRender(templateName, parameters);
        }
    }
}
