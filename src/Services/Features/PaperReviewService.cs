/*
 * Reviews a thesis draft with an AI prompt chosen by draft stage. The input is raw text or a short
 * document path; a file is parsed if needed. The text is truncated to 120,000 characters and
 * rendered with the draft type and an optional teacher name. ExecuteAsync sends the prompt and
 * returns the review and token usage in a ServiceResult. BuildReviewRequest shares GetTemplateName
 * and the same parameter layout but only returns the rendered AiRequest.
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
    public class PaperReviewService : IFeatureService
    {
        public string FeatureId => "paper_review";

        /// <summary>
        /// Takes either one Dictionary&lt;string, object&gt; keyed content, draftType and
        /// teacherName, or the same three values positionally. Missing entries fall back to the
        /// first-draft label and no teacher name.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                string? content = null;
                string draftType = "初稿";
                string? teacherName = null;

                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
                {
                    content = dict.TryGetValue("content", out var c) ? c?.ToString() : null;
                    draftType = dict.TryGetValue("draftType", out var dt) ? dt?.ToString() ?? "初稿" : "初稿";
                    teacherName = dict.TryGetValue("teacherName", out var tn) ? tn?.ToString() : null;
                }
                else
                {
                    content = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                    draftType = parameters.Length > 1 ? parameters[1]?.ToString() ?? "初稿" : "初稿";
                    teacherName = parameters.Length > 2 ? parameters[2]?.ToString() : null;
                }

                // A string under 500 characters that names an existing file is replaced by the
                // parser's extracted text. An empty extraction fails with the parser's error, and
                // a parser exception becomes a failure result instead of propagating.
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
                var templateName = GetTemplateName(draftType);

                var promptService = new PromptService();
                var parameters2 = new Dictionary<string, string>
                {
                    ["fullPaper"] = truncatedContent,
                    ["draftType"] = draftType
                };
                // teacherName is added only when non-empty, so the template sees the key absent
                // rather than blank.
                if (!string.IsNullOrEmpty(teacherName))
                    parameters2["teacherName"] = teacherName;

                var response = await promptService.ExecuteAsync(templateName, parameters2);

                if (!response.Success)
                    return ServiceResult.Fail("评审失败: " + response.ErrorMessage);

                return ServiceResult.Ok("评审完成", new { draftType, templateName, review = response.Content, tokensUsed = response.TotalTokens });
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail("评审失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Maps Chinese or English draft-stage labels to template names. For example, final_draft
        /// gives paper_review_final_draft. An unknown label such as draft2 falls back to the
        /// first-draft template, yet the raw label is still passed to the prompt as draftType.
        /// </summary>
        private static string GetTemplateName(string draftType)
        {
            return draftType switch
            {
                "初稿" or "first_draft" => "paper_review_first_draft",
                "修改稿" or "revised_draft" => "paper_review_revised_draft",
                "终稿" or "final_draft" => "paper_review_final_draft",
                _ => "paper_review_first_draft"
            };
        }

        /// <summary>
        /// Stays in step with ExecuteAsync: same 120,000-character cap, template choice and
        /// parameter keys. It differs in that it renders through PromptLoader and never parses
        /// files or calls the model.
        /// </summary>
        public static AiRequest BuildReviewRequest(
            string content,
            string draftType = "初稿",
            string? teacherName = null)
        {
            var truncatedContent = content.Length > 120000 ? content.Substring(0, 120000) : content;
            var templateName = GetTemplateName(draftType);
            var loader = new PromptLoader();
            var parameters = new Dictionary<string, string>
            {
                ["fullPaper"] = truncatedContent,
                ["draftType"] = draftType
            };
            if (!string.IsNullOrEmpty(teacherName))
                parameters["teacherName"] = teacherName;
            return loader.LoadAndRender(templateName, parameters);
        }
    }
}
