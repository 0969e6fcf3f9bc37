/*
 * Turns a Word document that describes formatting requirements into a JSON format template. A .doc
 * source is converted to .docx first. The document's text is extracted, and its rules are parsed
 * into a specification under a three-minute limit. Both go into the saved template. The saved file
 * is then opened in a review page, which may replace the output path, and the result includes a
 * hint to use the template with tool_word_format.
 */
using System.IO;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent.Interaction;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 排版模板生成服务
/// </summary>
public class FormatTemplateGenerateService : IFeatureService
{
    public string FeatureId => "format_template_generate";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string sourcePath, outputPath;

            // A dictionary supplies named keys. Otherwise the first two positional values are
            // used, and missing or null values become empty strings.
            if (parameters.Length > 0 && parameters[0] is Dictionary<string, object> dict)
            {
                dict.TryGetValue("sourcePath", out var sp);
                dict.TryGetValue("outputPath", out var o);
                sourcePath = sp?.ToString() ?? "";
                outputPath = o?.ToString() ?? "";
            }
            else
            {
                sourcePath = parameters.Length > 0 ? parameters[0]?.ToString() ?? "" : "";
                outputPath = parameters.Length > 1 ? parameters[1]?.ToString() ?? "" : "";
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
                return ServiceResult.Fail("sourcePath 不能为空。请提供格式说明文档路径（.docx/.doc）。\n\n示例：把学校的学位论文格式要求.docx 传入，AI 将自动解析为排版模板。");

            if (!File.Exists(sourcePath))
                return ServiceResult.Fail($"文件不存在: {sourcePath}");

            // The extension check ignores case, so .DOCX and .Doc are accepted.
            var sourceExt = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (sourceExt != ".docx" && sourceExt != ".doc")
                return ServiceResult.Fail($"格式要求文档需为 .docx 或 .doc 格式，当前: {sourceExt}");

            string fileToParse = sourcePath;
            // Later steps read the converted copy, but the default output name is still taken from
            // the original source path.
            if (sourceExt == ".doc")
            {
                try { fileToParse = WordDocumentOperationService.ConvertDocToDocx(sourcePath); }
                catch (Exception ex) { return ServiceResult.Fail($".doc 转换失败: {ex.Message}"); }
            }

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                string dir = Path.GetDirectoryName(sourcePath) ?? ".";
                string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                outputPath = Path.Combine(dir, $"{baseName}_format_template.json");
            }

            // 提取原文档全文用于保存和后续精排比对
            string specDescription = "";
            // The text extraction is best-effort. On failure the template is saved with an empty
            // description and parsing still runs.
            try { specDescription = WordDocumentOperationService.ExtractFullText(fileToParse); }
            catch { }

            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // If parsing exceeds three minutes, the token cancels it and the outer catch returns a
            // failure. In that case no template file is written.
            var (spec, tokensUsed) = await SpecificationParseService.ParseSpecDocumentAsync(fileToParse, null, cts.Token);

            // 保存模板时携带原文描述，确保精排时使用真实格式说明
            string templateContent = SpecificationParseService.SerializeTemplateToJson(new FormatTemplateExport
            {
                ExportVersion = 2,
                FormatDescription = specDescription.Length > 6000
                    ? specDescription.Substring(0, 6000) + "\n\n...(原文已截断)"
                    : specDescription,
                Specification = spec
            });

            // The file is written before review, so it exists even if the review is declined. The
            // saved description is capped at 6000 characters plus a truncation marker.
            await File.WriteAllTextAsync(outputPath, templateContent, System.Text.Encoding.UTF8);

            ReviewPageResult? reviewResult = null;
            // Execution waits here until the review page returns a result.
            reviewResult = await AgentInteractionService.Instance.OpenReviewPageAsync(new ReviewPageRequest
            {
                PageType = ReviewPageType.FormatTemplate,
                FilePath = outputPath,
                Title = "排版模板审核 - 请确认后继续排版",
                AcceptLabel = "确认并排版"
            });
            // The path is replaced only when the user confirms and the page returns a non-empty
            // path. Otherwise the originally written file is reported.
            if (reviewResult?.Confirmed == true && !string.IsNullOrEmpty(reviewResult.OutputPath))
                outputPath = reviewResult.OutputPath;

            // reviewed is false both when the review is declined and when no review result comes
            // back.
            return ServiceResult.Ok("模板生成完成", new
            {
                outputPath,
                templateName = spec.Name ?? "未命名",
                category = spec.Category ?? "",
                version = spec.Version ?? "",
                tokensUsed,
                reviewed = reviewResult?.Confirmed ?? false,
                nextStep = $"模板已生成。使用 tool_word_format 工具，传入 sourcePath（待排版的.docx）和 templatePath（{outputPath}）即可自动排版。"
            });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"模板生成失败: {ex.Message}", ex);
        }
    }
}
