/*
 * Rewrites text through a prompt template chosen by intensity and style, after a local pattern
 * analysis whose findings become hint text for that template. ExecuteAsync accepts either a single
 * options dictionary or positional values, may load the text from a file, and hands it to
 * HumanizeSingleParagraphAsync. That method analyzes the text, then CallDeepSeekHumanizeAsync
 * auto-fixes it, builds the template variables and executes the prompt. Headings take a shorter
 * path that falls back to the auto-fixed text when the prompt fails or throws, unless the call was
 * cancelled. ExtractParagraphsOnly and ExportHumanizedDocumentAsync form a Word round trip that
 * pairs paragraphs purely by their position in body.Descendants<Paragraph>(), so the list must
 * come from the same source file and keep its order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features
{
    public class AiHumanizerService : IFeatureService
    {
        public string FeatureId => "ai_humanizer";

        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                string text;
                string intensity = "medium";  // 默认中
                string style = "academic";

                // A single dictionary argument is read by the keys text, intensity and style. A
                // present key with a null value falls back to the default for intensity and style,
                // but it leaves text null. Any other shape, including one non-dictionary argument,
                // is read positionally.
                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> opts)
                {
                    text = opts.TryGetValue("text", out var t) ? t?.ToString() : null;
                    intensity = opts.TryGetValue("intensity", out var i) ? i?.ToString() ?? "medium" : "medium";
                    style = opts.TryGetValue("style", out var s) ? s?.ToString() ?? "academic" : "academic";
                }
                else
                {
                    // With no parameters at all, text is empty and is rejected by the emptiness
                    // check below.
                    text = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                    intensity = parameters.Length > 1 ? (parameters[1]?.ToString() ?? "medium") : "medium";
                    style = parameters.Length > 2 ? (parameters[2]?.ToString() ?? "academic") : "academic";
                }

                // 如果 text 是文件路径，读取内容
                if (!string.IsNullOrWhiteSpace(text) && text.Length < 500 && File.Exists(text))
                    text = File.ReadAllText(text);

                // The file probe above only tries strings shorter than 500 characters, so long
                // pasted text is never looked up on disk. An existing path has already been
                // replaced by the file contents by the time this check runs.
                if (string.IsNullOrWhiteSpace(text))
                    return ServiceResult.Fail("文本内容不能为空");

                // Matching ignores case, and anything unrecognised becomes Medium: "Strong" gives
                // Strong, while "heavy" gives Medium. The returned payload echoes the raw strings,
                // not these normalized values.
                var intensityEnum = intensity.ToLower() switch
                {
                    "light" => HumanizeIntensity.Light,
                    "strong" => HumanizeIntensity.Strong,
                    _ => HumanizeIntensity.Medium
                };
                // Only "colloquial", in any case, selects the colloquial style; every other value
                // is academic.
                var styleEnum = style.ToLower() == "colloquial" ? HumanizeStyle.Colloquial : HumanizeStyle.Academic;

                var result = await HumanizeSingleParagraphAsync(text, intensityEnum, styleEnum);
                if (!result.Success)
                    return ServiceResult.Fail(result.ErrorMessage);
                // originalAiScore comes from the analysis made before the rewrite, and is 0 when
                // no analysis is attached.
                return ServiceResult.Ok("去AI化完成", new 
                { 
                    intensity, 
                    style, 
                    originalAiScore = result.AnalysisResult?.Score ?? 0, 
                    humanizedText = result.HumanizedText 
                });
            }
            catch (Exception ex)
            {
                // Any exception, including a failed file read, becomes a failed result that
                // carries the exception.
                return ServiceResult.Fail($"处理失败: {ex.Message}", ex);
            }
        }

        #region 段落提取（与 WordTranslationService 共享）

        /// <summary>
        /// 从论文样文中提取段落格式信息（与 WordTranslationService 相同的逻辑，确保格式一致性）
        /// </summary>
        public static List<ParagraphFormatInfo> ExtractParagraphsOnly(string docxPath)
        {
            var paragraphs = new List<ParagraphFormatInfo>();
            // The document is opened read-only and disposed when the method returns.
            using var doc = WordprocessingDocument.Open(docxPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return paragraphs;

            // Descendants walks paragraphs in document order, including those nested inside
            // tables. The export step relies on this same traversal to match its list index to a
            // paragraph.
            foreach (var para in body.Descendants<Paragraph>())
            {
                var paraInfo = new ParagraphFormatInfo();
                var paraProps = para.ParagraphProperties;

                if (paraProps != null)
                {
                    if (paraProps.ParagraphStyleId != null)
                    {
                        paraInfo.StyleId = paraProps.ParagraphStyleId.Val?.Value;
                        // StyleName receives the style id as well; the styles part is not
                        // consulted for a display name.
                        paraInfo.StyleName = paraProps.ParagraphStyleId.Val?.Value;
                    }
                    if (paraProps.Justification != null)
                        paraInfo.Justification = paraProps.Justification.Val;
                    if (paraProps.Indentation != null)
                    {
                        var firstLine = paraProps.Indentation.FirstLine?.Value;
                        // Indentation values arrive as strings, and a value that is not a plain
                        // integer leaves the property unset.
                        if (firstLine != null && int.TryParse(firstLine, out var fl))
                            paraInfo.IndentationFirstLine = fl;
                        var left = paraProps.Indentation.Left?.Value;
                        if (left != null && int.TryParse(left, out var l))
                            paraInfo.IndentationLeft = l;
                        var right = paraProps.Indentation.Right?.Value;
                        if (right != null && int.TryParse(right, out var ri))
                            paraInfo.IndentationRight = ri;
                    }
                }

                // Only direct child runs are read, so text held inside wrapper elements such as
                // hyperlinks does not reach paraInfo.Text.
                foreach (var run in para.Elements<Run>())
                {
                    var runInfo = new RunFormatInfo();
                    runInfo.Text = run.InnerText;

                    var runProps = run.RunProperties;
                    if (runProps != null)
                    {
                        runInfo.IsBold = runProps.Bold?.Val ?? false;
                        runInfo.IsItalic = runProps.Italic?.Val ?? false;
                        runInfo.IsStrike = runProps.Strike?.Val ?? false;
                        if (runProps.Underline != null)
                        {
                            runInfo.IsUnderline = true;
                            runInfo.UnderlineValue = runProps.Underline.Val;
                        }

                        if (runProps.RunFonts != null)
                        {
                            runInfo.FontName = runProps.RunFonts.Ascii?.Value;
                            runInfo.FontNameEastAsia = runProps.RunFonts.EastAsia?.Value;
                            runInfo.FontNameHighAnsi = runProps.RunFonts.HighAnsi?.Value;
                        }

                        // The size is stored as written in the document (OOXML half-points) and is
                        // not converted.
                        var sizeVal = runProps.FontSize?.Val?.Value;
                        if (sizeVal != null && int.TryParse(sizeVal, out var sz))
                            runInfo.FontSize = sz;

                        if (runProps.Color != null)
                            runInfo.FontColor = runProps.Color.Val?.Value;

                        if (runProps.Highlight != null)
                            runInfo.HighlightColor = runProps.Highlight.Val?.Value;

                        var vertAlign = runProps.GetFirstChild<VerticalTextAlignment>();
                        if (vertAlign != null)
                        {
                            runInfo.IsSubscript = vertAlign.Val?.Value == VerticalPositionValues.Subscript;
                            runInfo.IsSuperscript = vertAlign.Val?.Value == VerticalPositionValues.Superscript;
                        }
                    }

                    paraInfo.Runs.Add(runInfo);
                }

                // Run texts are joined with no separator; a paragraph with no direct runs gets an
                // empty Text.
                paraInfo.Text = string.Join("", paraInfo.Runs.Select(r => r.Text));
                paragraphs.Add(paraInfo);
            }
            return paragraphs;
        }

        #endregion

        #region 核心去AI化逻辑

        /// <summary>
        /// 分析单个段落的AI痕迹
        /// </summary>
        public static AiAnalysisResult AnalyzeParagraph(string text)
        {
            return AiPatternAnalyzer.Analyze(text);
        }

        /// <summary>
        /// 对单个段落进行去AI化处理
        /// [去AI化增强] 预分析优化：在 DeepSeek 改写前，先用本地分析器提取高 AI 句，
        /// 在 Prompt 中注入具体的改进建议，提升改写针对性。
        /// </summary>
        public static async Task<HumanizeResult> HumanizeSingleParagraphAsync(
            string text,
            HumanizeIntensity intensity,
            HumanizeStyle style,
            CancellationToken ct = default,
            AiAnalysisResult analysisResult = null)
        {
            // [去AI化增强] 如果调用方已经做过分析，复用其结果
            var analysis = analysisResult ?? AiPatternAnalyzer.Analyze(text);

            // [去AI化增强] AutoFix 已在 CallDeepSeekHumanizeAsync 内部执行，
            // 此处不再重复调用，避免二次处理覆盖改写结果。

            // [去AI化增强] 直接调用 DeepSeek 进行去AI化重写。
            var result = await CallDeepSeekHumanizeAsync(text, intensity, style, ct, analysis);

            // 始终附加分析结果
            result.AnalysisResult = analysis;

            return result;
        }

        /// <summary>
        /// 标题去AI化（只做风格调整，保留核心术语）
        /// </summary>
        public static async Task<HumanizeResult> HumanizeHeadingAsync(
            string text, CancellationToken ct = default)
        {
            // The auto-fix runs first so that a fallback text exists for every exit path below.
            var autoFixed = AiPatternAnalyzer.AutoFix(text);
            try
            {
                var promptService = new PromptService(null, null);
                var vars = new Dictionary<string, string> { ["text"] = autoFixed.Text };
                var aiResult = await promptService.ExecuteAsync("humanize_heading", vars, ct);
                if (aiResult.Success && !string.IsNullOrEmpty(aiResult.Content))
                {
                    var result = aiResult.Content.Trim();
                    // A reply more than 1.5 times the original length is discarded. For a
                    // 10-character heading, a 16-character reply falls back to the auto-fixed
                    // text, while a 15-character reply is kept.
                    if (result.Length > text.Length * 1.5)
                        result = autoFixed.Text;
                    // TokenCount is a rough estimate: the average of the input and output
                    // character counts.
                    return new HumanizeResult { Success = true, HumanizedText = result, TokenCount = (text.Length + result.Length) / 2 };
                }
                // An unsuccessful or empty reply still reports success. Callers can tell this
                // fallback apart only by TokenCount being 0.
                return new HumanizeResult { Success = true, HumanizedText = autoFixed.Text, TokenCount = 0 };
            }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // Every other exception is absorbed the same way, while cancellation was rethrown
                // above so it still reaches the caller.
                return new HumanizeResult { Success = true, HumanizedText = autoFixed.Text, TokenCount = 0 };
            }
        }

        /// <summary>
        /// 调用 DeepSeek API 进行段落去AI化
        /// [去AI化增强] 集成预分析注入：将本地分析器的检测结果（高AI句、统计指标、Prompt片段）
        /// 注入到 DeepSeek 的 {{analysis_tips}} 变量中，让 LLM 在改写时能针对性处理识别出的痕迹。
        /// </summary>
        private static async Task<HumanizeResult> CallDeepSeekHumanizeAsync(
            string sourceText,
            HumanizeIntensity intensity,
            HumanizeStyle style,
            CancellationToken ct,
            AiAnalysisResult analysis = null)
        {
            try
            {
                // 先用 AutoFix 预处理
                var autoFixed = AiPatternAnalyzer.AutoFix(sourceText);
                // The auto-fixed text is used only when at least one fix was applied; otherwise
                // the source goes through unchanged.
                var processedText = autoFixed.Fixes.Count > 0 ? autoFixed.Text : sourceText;

                // 构建提示词变量
                var promptService = new PromptService(null, null);
                // The template is picked by intensity and style, for example
                // humanize_light_academic.
                var templateName = GetHumanizeTemplateName(intensity, style);

                // [去AI化增强] 构建预分析变量
                var analysisVars = new Dictionary<string, string>
                {
                    ["text"] = processedText,
                    ["analysis_tips"] = BuildAnalysisTips(analysis)
                };

                // analysis_tips may be an empty string, so the template must tolerate an empty
                // hint block.
                var response = await promptService.ExecuteAsync(templateName, analysisVars, ct);

                if (!response.Success)
                {
                    // Failure messages from the prompt call are passed through
                    // AiErrorPresenter.Friendly before reaching the caller.
                    return new HumanizeResult { Success = false, ErrorMessage = AiErrorPresenter.Friendly(response.ErrorMessage) };
                }

                var result = response.Content.Trim();

                // 估算 Token 消耗
                var tokenCount = (sourceText.Length + result.Length) / 2;

                // An empty trimmed reply falls back to the original source, not to the auto-fixed
                // text. The token estimate averages the source and reply lengths: 400 and 360
                // characters give 380.
                return new HumanizeResult
                {
                    Success = true,
                    HumanizedText = string.IsNullOrEmpty(result) ? sourceText : result,
                    TokenCount = tokenCount
                };
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Non-cancellation failures are logged and returned as a failed result, which
                // HumanizeSingleParagraphAsync still decorates with the analysis.
                LoggerService.LogError("humanize_failed", ex);
                return new HumanizeResult { Success = false, ErrorMessage = AiErrorPresenter.Friendly(ex.Message) };
            }
        }

        /// <summary>
        /// 按强度和风格获取提示词模板名称（humanize_强度_风格）
        /// </summary>
        private static string GetHumanizeTemplateName(HumanizeIntensity intensity, HumanizeStyle style)
        {
            // For example, Strong with Colloquial yields "humanize_strong_colloquial"; any
            // unlisted intensity maps to medium.
            var intString = intensity switch
            {
                HumanizeIntensity.Light => "light",
                HumanizeIntensity.Strong => "strong",
                _ => "medium"
            };
            var styleString = style == HumanizeStyle.Colloquial ? "colloquial" : "academic";

            return $"humanize_{intString}_{styleString}";
        }

        /// <summary>
        /// [去AI化增强] 构建预分析提示文本，嵌入 Prompt 的 {{analysis_tips}} 变量。
        /// 包含：分析器生成的 Prompt 片段、统计指标解读。
        /// </summary>
        private static string BuildAnalysisTips(AiAnalysisResult analysis)
        {
            // Without an analysis the tips are empty, but the variable is still supplied to the
            // template.
            if (analysis == null) return "";

            var sb = new StringBuilder();

            // 使用 AiPatternAnalyzer 的预分析 Prompt 片段
            var injection = AiPatternAnalyzer.BuildPromptInjection(analysis);
            if (!string.IsNullOrEmpty(injection))
            {
                sb.AppendLine(injection);
                sb.AppendLine();
            }

            // 补充统计指标解读
            if (analysis.SentenceCount >= 3)
            {
                // The statistical tips are considered only when the analysis counted at least
                // three sentences, because the metrics are unreliable on shorter text.
                var statTips = new List<string>();

                // The thresholds are: burstiness below 0.25; type-token ratio below 0.4, but only
                // above 60 words; trigram repetition above 0.08, printed as a whole percentage
                // such as "12%" for 0.12; and average sentence length above 35.
                if (analysis.Burstiness < 0.25)
                    statTips.Add($"句式节奏极度均匀（变化指数{analysis.Burstiness:F2}），请大幅增加句子长短变化，穿插3~8字短句");
                if (analysis.TypeTokenRatio < 0.4 && analysis.WordCount > 60)
                    statTips.Add($"词汇重复率偏高（TTR={analysis.TypeTokenRatio:F2}），请换用不同词语表达相同意思");
                if (analysis.TrigramRepetition > 0.08)
                    statTips.Add($"三字组合重复（{analysis.TrigramRepetition:P0}），请变换句式结构");
                if (analysis.AvgSentenceLength > 35)
                    statTips.Add($"平均句长{analysis.AvgSentenceLength:F0}字偏长，请适当切分为短句");

                // The section heading is written only when at least one tip applies, so that no
                // empty section is emitted.
                if (statTips.Count > 0)
                {
                    sb.AppendLine("【节奏与统计建议】");
                    foreach (var tip in statTips) sb.AppendLine($"   {tip}");
                    sb.AppendLine();
                }
            }

            // TrimEnd drops the trailing blank lines, so the result is empty when neither the
            // injection nor any tip applied.
            return sb.ToString().TrimEnd();
        }

        #endregion

        #region Word导出

        /// <summary>
        /// 将去AI化后的段落导出为 Word 文档
        /// 复制原始样文，逐段替换文字内容，保持格式不变
        /// </summary>
        public static async Task ExportHumanizedDocumentAsync(
            string sourcePath,
            string destPath,
            List<ParagraphFormatInfo> paragraphs,
            IProgress<(int percent, string status)> progress = null)
        {
            progress?.Report((5, "复制原始模板..."));

            // The copy overwrites destPath and runs on the thread pool so that the caller is not
            // blocked.
            await Task.Run(() => File.Copy(sourcePath, destPath, overwrite: true));

            progress?.Report((20, "正在写入改写内容..."));

            await Task.Run(() =>
            {
                // The copy is opened for editing; all changes are persisted by the Save call at
                // the end.
                using var doc = WordprocessingDocument.Open(destPath, true);
                var body = doc.MainDocumentPart?.Document?.Body;
                if (body == null) return;

                var allParas = body.Descendants<Paragraph>().ToList();
                // Paragraphs are paired by position only, and extra items on either side are
                // ignored.
                int count = Math.Min(allParas.Count, paragraphs.Count);

                for (int i = 0; i < count; i++)
                {
                    var para = allParas[i];
                    var info = paragraphs[i];

                    // The rewritten text is read from TranslatedText. Empty or unchanged entries
                    // leave the paragraph exactly as copied.
                    if (string.IsNullOrEmpty(info.TranslatedText)) continue;
                    if (info.TranslatedText == info.Text) continue; // 跳过未改变的

                    var runs = para.Elements<Run>().ToList();
                    if (runs.Count == 0) continue;

                    var runsToProcess = new List<Run>();
                    var runsToRemove = new List<Run>();

                    foreach (var run in runs)
                    {
                        // Runs holding images or field codes are treated as special and left
                        // untouched so that they survive the rewrite.
                        bool isSpecial =
                            run.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any() ||
                            run.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Any() ||
                            run.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Anchor>().Any() ||
                            run.Descendants<FieldCode>().Any() ||
                            run.Descendants<FieldChar>().Any() ||
                            run.Descendants<SimpleField>().Any();

                        if (isSpecial)
                            runsToProcess.Add(run);
                        else
                            runsToRemove.Add(run);
                    }

                    // A paragraph made up entirely of special runs receives no new text.
                    if (runsToRemove.Count == 0) continue;

                    // The first plain run keeps its formatting and receives the whole new text,
                    // and the other plain runs are deleted. Mixed formatting within the paragraph
                    // therefore collapses to that of the first plain run.
                    var mainRun = runsToRemove[0];
                    for (int j = 1; j < runsToRemove.Count; j++)
                        runsToRemove[j].Remove();

                    // Extra Text elements are removed, but other children of the run such as tabs
                    // or breaks stay in place.
                    var textElements = mainRun.Elements<Text>().ToList();
                    foreach (var extraText in textElements.Skip(1))
                        extraText.Remove();

                    // A reused Text element keeps its existing Space attribute. A newly created
                    // one preserves spaces explicitly.
                    if (textElements.Count > 0)
                        textElements[0].Text = info.TranslatedText;
                    else
                        mainRun.AppendChild(new Text(info.TranslatedText) { Space = SpaceProcessingModeValues.Preserve });

                    // Progress is reported every 20 paragraphs and scaled into the 20 to 95 range.
                    // For i = 40 with count = 100, pct = 20 + 3000 / 100 = 50.
                    if (i % 20 == 0)
                    {
                        int pct = 20 + (i * 75 / count);
                        progress?.Report((pct, $"写入段落 {i + 1}/{count}..."));
                    }
                }

                // Without this save the edits to the copy would be lost when the document is
                // disposed.
                doc.MainDocumentPart.Document.Save();
            });

            progress?.Report((100, "导出完成！"));
        }

        #endregion
    }

    #region 辅助类

    /// <summary>
    /// 段落分段（用于章节级识别）
    /// </summary>
    public class HumanizeSection
    {
        /// <summary>
        /// Heading, FullText and HumanizedFullText default to empty strings and Paragraphs to an
        /// empty list, so they are never null unless a caller assigns null.
        /// </summary>
        public string Heading { get; set; } = "";
        public int HeadingLevel { get; set; }
        public List<EnhancedParagraphAnalysis> Paragraphs { get; set; } = new();
        public int AiScore { get; set; }
        public string FullText { get; set; } = "";
        public string HumanizedFullText { get; set; } = "";
        public bool IsBodyContent { get; set; }
    }

    #endregion
}
