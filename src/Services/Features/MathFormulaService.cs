/*
 * Turns a LaTeX or MathML formula into Office Math markup (OMML) and writes it into a new Word
 * document, returning the file path and the markup. ExecuteAsync reads its arguments, rejects a
 * blank formula, then converts. LaTeX goes first to the shared MarkdownRenderService renderer and
 * falls back to MathOmmlConverter when that yields nothing; MathML goes straight to the converter.
 * CreateDocxWithOmml then writes a title, the formula paragraph and a grey caption holding the
 * source text. Exceptions are reported as failed results instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Infrastructure;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 数学公式服务 - 支持 LaTeX/MathML 转 OMML
/// </summary>
public class MathFormulaService : IFeatureService
{
    public string FeatureId => "math_formula";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? formula;
            string inputFormat;
            string outputFormat;
            string? outputPath;

            // A single Dictionary argument is read by key: "formula" wins over "latex" and
            // "outputPath" over "output", and missing format keys default to LaTeX and OMML. Any
            // other argument shape is read by position: formula, input format, output format,
            // output path.
            if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
            {
                formula = GetDictStr(dict, "formula") ?? GetDictStr(dict, "latex");
                inputFormat = GetDictStr(dict, "inputFormat") ?? "LaTeX";
                outputFormat = GetDictStr(dict, "outputFormat") ?? "OMML";
                outputPath = GetDictStr(dict, "outputPath") ?? GetDictStr(dict, "output");
            }
            else
            {
                // With no parameters the formula is "", and a null first element gives null; both
                // are rejected by the blank check below.
                formula = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                inputFormat = parameters.Length > 1 ? parameters[1]?.ToString() ?? "LaTeX" : "LaTeX";
                outputFormat = parameters.Length > 2 ? parameters[2]?.ToString() ?? "OMML" : "OMML";
                outputPath = parameters.Length > 3 ? parameters[3]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(formula))
                return ServiceResult.Fail("公式内容不能为空");

            string omml;

            // Format names match without regard to case, so "latex" or "MATHML" are accepted; any
            // other value fails before any file is written.
            if (inputFormat.Equals("LaTeX", StringComparison.OrdinalIgnoreCase))
            {
                // 优先使用 WebView2 + MathJax 渲染（高质量）
                omml = await RenderLatexWithMathJaxAsync(formula);
                // The empty check covers a null from the renderer, including an exception
                // swallowed in RenderLatexWithMathJaxAsync, as well as an empty string.
                if (string.IsNullOrEmpty(omml))
                {
                    // 回退：使用内置转换器
                    var mathml = MathOmmlConverter.PreprocessLatex(formula);
                    // The preprocessed fragment is wrapped in a namespaced math element with an
                    // mrow, so the converter always receives a complete MathML document.
                    omml = MathOmmlConverter.MathMLToOmml($"<math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mrow>{mathml}</mrow></math>");
                }
            }
            else if (inputFormat.Equals("MathML", StringComparison.OrdinalIgnoreCase))
            {
                omml = MathOmmlConverter.MathMLToOmml(formula);
            }
            else
            {
                return ServiceResult.Fail($"不支持的输入格式: {inputFormat}");
            }

            // When no path is given, TempFileManager is asked for a workspace path built from
            // "formula" and "docx".
            if (string.IsNullOrEmpty(outputPath))
                outputPath = TempFileManager.GetWorkspacePath("formula", "docx");
            CreateDocxWithOmml(outputPath, omml, formula);

            return ServiceResult.Ok("公式转换完成", new { outputPath, omml, inputFormat, outputFormat });
        }
        catch (Exception ex)
        {
            // Any exception from conversion or file writing becomes a failed result that carries
            // the exception.
            return ServiceResult.Fail($"转换失败: {ex.Message}", ex);
        }
    }

    private static string? GetDictStr(Dictionary<string, object> dict, string key)
    {
        // A missing key and a null value are both treated as absent, so the callers' ?? defaults
        // apply.
        if (!dict.TryGetValue(key, out var val) || val is null) return null;
        // A JSON string element is unwrapped without its quotes. Other kinds give their raw JSON
        // text, so the number 3 becomes "3".
        if (val is JsonElement je) return je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString();
        return val.ToString();
    }

    /// <summary>
    /// 使用 WebView2 + MathJax 将 LaTeX 渲染为 OMML
    /// </summary>
    private static async Task<string?> RenderLatexWithMathJaxAsync(string latex)
    {
        try
        {
            // Any failure of the renderer is mapped to null, which makes the caller use the
            // built-in converter.
            return await MarkdownRenderService.Instance.RenderLatexToOmmlAsync(latex);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 创建包含公式的 Word 文档（带说明段落）
    /// </summary>
    private static void CreateDocxWithOmml(string outputPath, string omml, string originalFormula)
    {
        // A bare file name has no directory part, so folders are only created when the path names
        // one.
        var dir = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = document.AddMainDocumentPart();
        mainPart.Document = new Document();
        var body = mainPart.Document.AppendChild(new Body());

        // 标题
        var titlePara = body.AppendChild(new Paragraph());
        // Spacing is in twentieths of a point, so 200 is 10 pt after the title. Font size is in
        // half-points, so 28 is 14 pt bold.
        titlePara.AppendChild(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { After = "200" }
        ));
        titlePara.AppendChild(new Run(
            new RunProperties(new Bold(), new FontSize { Val = "28" }),
            new Text("数学公式") { Space = SpaceProcessingModeValues.Preserve }
        ));

        // 公式段落
        var formulaPara = body.AppendChild(new Paragraph());
        // The formula paragraph gets 10 pt (200 twentieths) of space above and below.
        formulaPara.AppendChild(new ParagraphProperties(
            new Justification { Val = JustificationValues.Center },
            new SpacingBetweenLines { Before = "200", After = "200" }
        ));
        
        try
        {
            // omml is one m:oMath element (MathOmmlConverter.MathMLToOmml); if parsing fails, the
            // original formula is written as italic 12 pt text instead.
            var omath = new DocumentFormat.OpenXml.Math.OfficeMath(omml);
            // m:oMath is a child of the paragraph; Word does not accept it inside a run.
            formulaPara.AppendChild(omath);
        }
        catch
        {
            // OMML 注入失败时回退为文本
            formulaPara.AppendChild(new Run(
                new RunProperties(new Italic(), new FontSize { Val = "24" }),
                new Text(originalFormula) { Space = SpaceProcessingModeValues.Preserve }
            ));
        }

        // 原始公式说明段落
        var captionPara = body.AppendChild(new Paragraph());
        // The caption sits 20 pt (400) below the formula. Its text is 10 pt (20 half-points) in
        // grey 888888.
        captionPara.AppendChild(new ParagraphProperties(
            new SpacingBetweenLines { Before = "400" }
        ));
        captionPara.AppendChild(new Run(
            new RunProperties(new FontSize { Val = "20" }, new Color { Val = "888888" }),
            new Text($"原始公式: {originalFormula}") { Space = SpaceProcessingModeValues.Preserve }
        ));

        // Saving writes the main part, and disposing the package at the end of the using block
        // closes the file.
        mainPart.Document.Save();
    }
}
