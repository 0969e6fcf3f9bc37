/*
 * Translates Word documents and plain text into a target language through an AI provider and
 * writes the result as .docx. ExecuteAsync is the entry point. A .docx path is extracted by
 * ExtractDocumentStructure, translated paragraph by paragraph by concurrent TranslateTextAsync
 * calls that fill TranslatedText, and then written by ExportTranslatedDocumentAsync onto a copy of
 * the source. Any other input is translated as one block and written by CreateTranslationDocument.
 * TranslateDocumentAsync is a sequential variant: it overwrites each paragraph's Text and returns
 * a WordDocumentStructure, which SaveTranslatedDocumentAsync rebuilds into a new document through
 * BuildParagraph. The public static helpers let a scheduler run extraction, per-paragraph
 * translation and export as separate steps, in that order, on one shared list.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Holds no fields: every helper is static, and ExecuteAsync keeps all its working data in locals.
/// </summary>
public class WordTranslationService : IFeatureService
{
    public string FeatureId => "word_translation";
    
    /// <summary>翻译文档（支持 docx 结构保持，保留所有格式）</summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            var contentOrPath = "";
            // These defaults apply when the caller leaves a value out. sourceLang is only echoed
            // back in the result and never reaches the translation prompt.
            var sourceLang = "中文";
            var targetLang = "英文";
            string? outputPath = null;

            // Two calling styles are accepted. One is a dictionary keyed by content or text,
            // sourceLang, targetLang and outputPath, whose values may be JsonElement. The other is
            // positional arguments in that order. content is used whenever it holds a non-null
            // value, even an empty one, so text is only a fallback.
            if (parameters.Length > 0 && parameters[0] is Dictionary<string, object> dict)
            {
                contentOrPath = GetDictStr(dict, "content") ?? GetDictStr(dict, "text") ?? "";
                sourceLang = GetDictStr(dict, "sourceLang") ?? "中文";
                targetLang = GetDictStr(dict, "targetLang") ?? "英文";
                outputPath = GetDictStr(dict, "outputPath");
            }
            else
            {
                // A null positional argument falls back to the same default as a missing one. An
                // empty params array leaves contentOrPath empty, which fails at the next check.
                contentOrPath = parameters.Length > 0 ? parameters[0]?.ToString() ?? "" : "";
                sourceLang = parameters.Length > 1 ? parameters[1]?.ToString() ?? "中文" : "中文";
                targetLang = parameters.Length > 2 ? parameters[2]?.ToString() ?? "英文" : "英文";
                outputPath = parameters.Length > 3 ? parameters[3]?.ToString() : null;
            }

            if (string.IsNullOrWhiteSpace(contentOrPath))
                return ServiceResult.Fail("内容或文件路径不能为空");

            // 如果是 docx 文件，执行结构保持的文档级翻译
            if (File.Exists(contentOrPath) && contentOrPath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // 提取段落
                var paragraphs = ExtractParagraphsOnly(contentOrPath);
                // The list is empty when the body is missing or has no paragraphs. A document
                // whose paragraphs are all blank passes this check and is exported with its text
                // unchanged.
                if (paragraphs.Count == 0)
                    return ServiceResult.Fail("未能从文档中提取到文本内容");

                // 翻译每个段落（步骤内并发，最多 3 路；按文档段落位置索引回写，保证译文序与原文一一对应）
                int totalParas = paragraphs.Count;
                // The concurrent lambdas share these counters, hence Interlocked. Blank paragraphs
                // are skipped without being counted, so the two can sum to less than totalParas.
                // For example, 12 paragraphs with 2 empty, 9 translated and 1 failed report total
                // 12, translated 9, failed 1.
                int translatedCount = 0, failedCount = 0;
                // At most three translation requests run at once. The semaphore is disposed at the
                // end of this branch, after WhenAll has awaited every task.
                using var sem = new SemaphoreSlim(3, 3);
                var tasks = paragraphs.Select(async (para, i) =>
                {
                    // Blank paragraphs return before WaitAsync, so they never occupy a slot. They
                    // keep TranslatedText null, and the export then falls back to their original
                    // Text.
                    if (string.IsNullOrWhiteSpace(para.Text)) return;
                    await sem.WaitAsync();
                    try
                    {
                        // Each task writes only to its own ParagraphFormatInfo, so no lock is
                        // needed. Output order holds because the export matches by list position,
                        // not by completion order. TranslateTextAsync returns failures instead of
                        // throwing, so one bad paragraph does not fault WhenAll. Passing
                        // CancellationToken.None makes this path uncancellable.
                        var result = await TranslateTextAsync(para.Text, targetLang, CancellationToken.None);
                        if (result.Success)
                        {
                            para.TranslatedText = result.TranslatedText;
                            Interlocked.Increment(ref translatedCount);
                        }
                        else
                        {
                            Interlocked.Increment(ref failedCount);
                        }
                    }
                    finally { sem.Release(); }
                });
                await Task.WhenAll(tasks);

                // 导出翻译后的文档
                var finalOutput = outputPath;
                // The default output sits beside the source. For example, docs/paper.docx with
                // target 英文 becomes docs/paper_translated_英文.docx. A bare file name yields an
                // empty directory, so the result stays relative to the current directory.
                if (string.IsNullOrEmpty(finalOutput))
                {
                    var sourceDir = Path.GetDirectoryName(contentOrPath) ?? ".";
                    var baseName = Path.GetFileNameWithoutExtension(contentOrPath);
                    finalOutput = Path.Combine(sourceDir, $"{baseName}_translated_{targetLang}.docx");
                }

                // Failed paragraphs are still exported with their source text, so the output keeps
                // one paragraph for each source paragraph.
                await ExportTranslatedDocumentAsync(contentOrPath, finalOutput, paragraphs);
                
                // The counters are read only after WhenAll, so every increment is visible here.
                return ServiceResult.Ok("翻译并导出完成", new
                {
                    outputPath = finalOutput,
                    sourceLang,
                    targetLang,
                    totalParagraphs = totalParas,
                    translatedCount,
                    failedCount
                });
            }
            else
            {
                // 纯文本翻译（使用 PromptLoader）
                string sourceText = contentOrPath;
                // A .docx path that does not exist also lands in this branch. File.Exists is false
                // again, so the path string itself is sent for translation.
                if (File.Exists(contentOrPath))
                    sourceText = await File.ReadAllTextAsync(contentOrPath);

                // The whole text goes out as a single request; nothing here splits it by length.
                TranslationResult translation = await TranslateTextAsync(sourceText, targetLang, CancellationToken.None);

                if (!translation.Success)
                    return ServiceResult.Fail($"翻译失败: {translation.ErrorMessage}");

                // Without an outputPath, the file goes to a path that TempFileManager produces for
                // a "translation" workspace with a docx extension. Document creation runs on the
                // thread pool because the Open XML writes are synchronous.
                string outputFile = string.IsNullOrEmpty(outputPath) ? TempFileManager.GetWorkspacePath("translation", "docx") : outputPath;

                // 创建 Word 文档保存翻译结果
                await Task.Run(() => CreateTranslationDocument(outputFile, translation.TranslatedText));

                // wordCount is the character length of the input argument exactly as passed.
                return ServiceResult.Ok("翻译完成", new
                {
                    outputPath = outputFile,
                    sourceLang,
                    targetLang,
                    wordCount = contentOrPath.Length,
                    translatedText = translation.TranslatedText
                });
            }
        }
        catch (Exception ex)
        {
            // Exceptions from extraction, copying or document writing end here, and the exception
            // object travels with the message.
            return ServiceResult.Fail($"翻译失败: {ex.Message}", ex);
        }
    }
    
    /// <summary>翻译文档（支持结构保持）</summary>
    public static async Task<WordDocumentStructure> TranslateDocumentAsync(
        string sourcePath, 
        string targetLanguage, 
        IProgress<(int percent, string status)>? progress = null,
        CancellationToken ct = default)
    {
        // Paragraphs are collected in document order, blank ones included, so
        // SaveTranslatedDocumentAsync can reproduce the layout.
        var structure = new WordDocumentStructure();
        
        // 步骤1: 读取原始文档并提取结构
        progress?.Report((0, "正在读取文档..."));
        // The full paragraph list is read up front, and the source file is closed before any
        // translation starts.
        var paragraphs = ExtractDocumentStructure(sourcePath);
        
        int totalParas = paragraphs.Count;
        int translatedCount = 0;
        
        // 步骤2: 逐段翻译并保持结构 (0-90%)
        for (int i = 0; i < totalParas; i++)
        {
            // Cancellation is checked once per paragraph. TranslateTextAsync catches
            // OperationCanceledException with everything else, so a cancel during a request
            // becomes a failed result. It is then thrown here at the start of the next iteration,
            // which means a cancel during the last paragraph is not thrown.
            ct.ThrowIfCancellationRequested();
            
            // Progress rises to 90 by integer division. For example, with 20 paragraphs the first
            // report is 4 (90/20 = 4.5, truncated) and the last is 90. The loop body runs only
            // when totalParas is above zero, so this never divides by zero.
            int percent = (i + 1) * 90 / totalParas;
            progress?.Report((percent, $"正在翻译段落 {i + 1}/{totalParas}..."));
            
            var para = paragraphs[i];
            
            if (string.IsNullOrWhiteSpace(para.Text))
            {
                // Blank paragraphs are kept but do not advance translatedCount, so intermediate
                // saves count only non-blank paragraphs.
                structure.Content.Add(para); // 保持空段落
                continue;
            }
            
            // 翻译段落文本
            var result = await TranslateTextAsync(para.Text, targetLanguage, ct);
            
            if (result.Success)
            {
                // On failure the source text is kept, and the paragraph is still added and
                // counted. On success the translation goes into the first run and later runs are dropped.
                para.Text = result.TranslatedText;
                if (para.Runs.Count > 0)
                {
                    // The translation overwrites Text rather than TranslatedText, mutating the
                    // extracted objects. SaveTranslatedDocumentAsync writes from Runs, so the
                    // whole translation takes on the first run's formatting.
                    para.Runs[0].Text = result.TranslatedText;
                    para.Runs.RemoveRange(1, para.Runs.Count - 1);
                }
            }
            
            structure.Content.Add(para);
            // Every non-blank paragraph is counted, whether its translation succeeded or not.
            translatedCount++;
            
            // 每10段保存一次进度
            if (translatedCount % 10 == 0)
            {
                // After every tenth non-blank paragraph, the partial structure is saved next to
                // the source. Path.ChangeExtension inserts a dot, so paper.docx becomes
                // paper._translating_10.docx, then paper._translating_20.docx.
                await SaveIntermediateResult(sourcePath, structure, $"_translating_{translatedCount}");
            }
        }
        
        // Reaching 100 means only that the loop finished; failed paragraphs are not reported
        // separately.
        progress?.Report((100, "翻译完成！"));
        return structure;
    }
    
    /// <summary>从 Word 文档提取段落（供自定义翻译调度器使用）</summary>
    public static List<ParagraphFormatInfo> ExtractParagraphsOnly(string docxPath)
    {
        // The returned list must reach ExportTranslatedDocumentAsync in the same order and count,
        // because the export matches paragraphs by position.
        return ExtractDocumentStructure(docxPath);
    }

    /// <summary>翻译单个段落文本（供自定义翻译步骤调度器逐段调用）</summary>
    public static async Task<TranslationResult> TranslateSingleParagraphAsync(
        string text, string targetLanguage, CancellationToken ct = default)
    {
        // Same contract as TranslateTextAsync: errors come back as Success false with a friendly
        // message, not as exceptions.
        return await TranslateTextAsync(text, targetLanguage, ct);
    }

    /// <summary>导出翻译后的文档（基于原文档模板覆写段落文本）</summary>
    public static async Task ExportTranslatedDocumentAsync(
        string sourcePath,
        string destPath,
        List<ParagraphFormatInfo> paragraphs,
        IProgress<(int percent, string status)>? progress = null)
    {
        // 基于原始文档模板复制，保留源文件的样式定义及字体/间距
        progress?.Report((5, "复制模板..."));
        // The copy carries over styles, images, headers and every other part; only paragraph text
        // is rewritten afterwards. The true argument overwrites an existing destination.
        await Task.Run(() => File.Copy(sourcePath, destPath, true));

        progress?.Report((20, "正在覆写段落..."));
        await Task.Run(() =>
        {
            // The copy is opened read-write and disposed after the Save at the end of this lambda.
            using var wpDoc = WordprocessingDocument.Open(destPath, true);
            var body = wpDoc.MainDocumentPart?.Document?.Body;
            // With no body, the lambda returns without saving. destPath is left as an unmodified
            // copy, and progress still reports 100.
            if (body == null) return;

            // Descendants uses the same document-order walk as ExtractDocumentStructure, including
            // paragraphs inside tables, and pIdx moves in step with i. The list must therefore
            // come from this same source file, or text lands in the wrong paragraphs.
            var paraElements = body.Descendants<Paragraph>().ToList();
            int pIdx = 0;
            int total = paraElements.Count;

            for (int i = 0; i < total; i++)
            {
                // A shorter list leaves the remaining paragraphs untouched instead of failing.
                if (pIdx >= paragraphs.Count) break;

                var wPara = paraElements[i];
                var info = paragraphs[pIdx];
                pIdx++;

                // An empty TranslatedText, from a blank paragraph or a failed translation, falls
                // back to the source text.
                var replaceText = !string.IsNullOrEmpty(info.TranslatedText) ? info.TranslatedText : info.Text;
                
                // Only whitespace leaves a paragraph alone. Non-blank source text without a
                // translation still passes here and is collapsed to its first run below.
                if (!string.IsNullOrWhiteSpace(replaceText))
                {
                    // Only direct child runs are considered, matching the extraction. Runs wrapped
                    // in other containers, such as hyperlinks, are neither read nor changed.
                    var runs = wPara.Elements<Run>().ToList();
                    if (runs.Count > 0)
                    {
                        // 含图片/公式/域代码的段落完全保留原样，不合并/删除 Run，
                        // 否则公式、配图会在翻译导出时消失
                        bool hasMedia = runs.Any(r => r.Descendants<DocumentFormat.OpenXml.Drawing.Blip>().Any()
                                                   || r.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline>().Any());
                        bool hasField = runs.Any(r => r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldCode>().Any()
                                                   || r.Descendants<DocumentFormat.OpenXml.Wordprocessing.FieldChar>().Any());
                        // Without media or fields, the runs are merged. For example, bold "Hello",
                        // plain " world" and italic "!" become one bold run holding the
                        // translation, because the first run's properties now cover all the text.
                        if (!hasMedia && !hasField)
                        {
                            var firstRun = runs[0];

                            for (int r = 1; r < runs.Count; r++)
                                runs[r].Remove();

                            var texts = firstRun.Elements<Text>().ToList();
                            // Extra Text elements in the first run are removed so no source
                            // fragments trail the translation. Other children, such as tabs or
                            // breaks, stay.
                            foreach (var t in texts.Skip(1))
                            {
                                t.Remove();
                            }

                            if (texts.Count > 0)
                            {
                                texts[0].Text = replaceText;
                            }
                            else
                            {
                                // A first run without a Text element gets one. Space is preserved
                                // so leading and trailing spaces survive.
                                firstRun.AppendChild(new Text(replaceText) { Space = SpaceProcessingModeValues.Preserve });
                            }
                        }
                    }
                }
            }

            // A single save happens after all paragraphs have been rewritten.
            wpDoc.MainDocumentPart!.Document!.Save();
        });

        progress?.Report((100, "导出完成！"));
    }

    /// <summary>导出翻译后的文档（从 structure 重新生成）</summary>
    public static async Task SaveTranslatedDocumentAsync(
        string destPath,
        WordDocumentStructure structure,
        IProgress<(int percent, string status)>? progress = null)
    {
        // Starts at 90 to continue the 0–90 range that TranslateDocumentAsync reports. The method
        // contains no await, so it runs synchronously on the caller's thread.
        progress?.Report((90, "正在保存文档..."));
        
        // 创建新的 Word 文档
        using var wordDoc = WordprocessingDocument.Create(destPath, WordprocessingDocumentType.Document);
        // A new package is built from scratch. Nothing from the source document survives except
        // what BuildParagraph reconstructs from the captured data.
        var mainPart = wordDoc.AddMainDocumentPart();
        mainPart.Document = new Document();
        // The styles part defines only Normal, Heading1 and Heading2. Any other StyleId copied
        // from the source refers to a style this document does not define.
        var body = mainPart.Document.AppendChild(new Body());
        
        // 添加样式定义
        AddStylesToDocument(mainPart);
        
        // 逐段写入翻译后的内容
        for (int i = 0; i < structure.Content.Count; i++)
        {
            // Entries that are not ParagraphFormatInfo are skipped; TranslateDocumentAsync adds
            // only ParagraphFormatInfo.
            if (structure.Content[i] is ParagraphFormatInfo para)
            {
                var docPara = BuildParagraph(para);
                body.AppendChild(docPara);
                
                // For example, with 50 paragraphs, i = 25 reports 90 + 250/50 = 95, and the last
                // paragraph reports 99, not 100.
                progress?.Report((90 + i * 10 / structure.Content.Count, $"保存段落 {i + 1}/{structure.Content.Count}..."));
            }
        }
        
        mainPart.Document.Save();
    }
    
    #region 私有辅助方法
    
    /// <summary>提取文档结构（段落级）</summary>
    private static List<ParagraphFormatInfo> ExtractDocumentStructure(string docxPath)
    {
        // An empty list, not null, is returned when there is no body.
        var result = new List<ParagraphFormatInfo>();
        
        // The file is opened read-only and disposed on return, after every value has been copied
        // into plain objects.
        using var wpDoc = WordprocessingDocument.Open(docxPath, false);
        var body = wpDoc.MainDocumentPart?.Document?.Body;
        if (body == null) return result;
        
        // Descendants includes nested paragraphs, such as those in table cells, in document order.
        // ExportTranslatedDocumentAsync depends on this exact order.
        foreach (var para in body.Descendants<Paragraph>())
        {
            var paraInfo = new ParagraphFormatInfo();
            
            // 获取段落样式
            var pProps = para.ParagraphProperties;
            if (pProps != null)
            {
                if (pProps.ParagraphStyleId != null)
                {
                    paraInfo.StyleId = pProps.ParagraphStyleId.Val?.Value;
                    // StyleName also receives the style id; the display name is not looked up.
                    paraInfo.StyleName = pProps.ParagraphStyleId.Val?.Value;
                }
                
                // 对齐方式
                if (pProps.Justification != null)
                {
                    paraInfo.Justification = pProps.Justification.Val?.Value;
                }
                
                // 缩进
                if (pProps.Indentation != null)
                {
                    var firstLine = pProps.Indentation.FirstLine?.Value;
                    // Indentation values are kept as raw twentieths of a point, so 420 means 21pt.
                    // A value that is not a plain integer fails TryParse and stays null.
                    if (firstLine != null && int.TryParse(firstLine, out int fl))
                        paraInfo.IndentationFirstLine = fl;
                    
                    var left = pProps.Indentation.Left?.Value;
                    if (left != null && int.TryParse(left, out int l))
                        paraInfo.IndentationLeft = l;
                    
                    var right = pProps.Indentation.Right?.Value;
                    if (right != null && int.TryParse(right, out int r))
                        paraInfo.IndentationRight = r;
                }
            }
            
            // 获取每个 Run 的格式
            var runs = para.Elements<Run>();
            // Only direct child runs are read, so text inside other containers, such as
            // hyperlinks, is not captured.
            foreach (var run in runs)
            {
                var runInfo = new RunFormatInfo();
                
                // 获取文本
                var texts = run.InnerText;
                // InnerText joins the text of all of the run's descendants; tabs and breaks add
                // nothing.
                runInfo.Text = texts;
                
                // 获取字体格式
                var rProps = run.RunProperties;
                if (rProps != null)
                {
                    // 粗体/斜体/删除线
                    runInfo.IsBold = rProps.Bold != null && (rProps.Bold.Val == null || rProps.Bold.Val.Value);
                    runInfo.IsItalic = rProps.Italic != null && (rProps.Italic.Val == null || rProps.Italic.Val.Value);
                    runInfo.IsStrike = rProps.Strike != null && (rProps.Strike.Val == null || rProps.Strike.Val.Value);
                    
                    var underline = rProps.Underline;
                    if (underline != null)
                    {
                        // Any underline element counts as underlined, even one whose value is
                        // none. The value is kept so BuildParagraph can write it back.
                        runInfo.IsUnderline = true;
                        runInfo.UnderlineValue = underline.Val?.Value;
                    }
                    
                    // 字体名
                    if (rProps.RunFonts != null)
                    {
                        runInfo.FontName = rProps.RunFonts.Ascii?.Value;
                        runInfo.FontNameEastAsia = rProps.RunFonts.EastAsia?.Value;
                        runInfo.FontNameHighAnsi = rProps.RunFonts.HighAnsi?.Value;
                    }
                    
                    // 字号（半磅值）
                    var fontSize = rProps.FontSize?.Val?.Value;
                    // Font size is in half-points, so 24 is 12pt; a non-integer value is skipped.
                    if (fontSize != null && int.TryParse(fontSize, out int size))
                        runInfo.FontSize = size;
                    
                    // 颜色
                    if (rProps.Color != null)
                    {
                        runInfo.FontColor = rProps.Color.Val?.Value;
                    }
                    
                    // 高亮
                    if (rProps.Highlight != null)
                    {
                        runInfo.HighlightColor = rProps.Highlight.Val?.Value;
                    }
                    
                    // 上标/下标
                    var vertAlign = rProps.GetFirstChild<DocumentFormat.OpenXml.Wordprocessing.VerticalTextAlignment>();
                    if (vertAlign != null)
                    {
                        runInfo.IsSubscript = vertAlign.Val?.Value == DocumentFormat.OpenXml.Wordprocessing.VerticalPositionValues.Subscript;
                        // At most one of these is true; other vertical alignments leave both
                        // false.
                        runInfo.IsSuperscript = vertAlign.Val?.Value == DocumentFormat.OpenXml.Wordprocessing.VerticalPositionValues.Superscript;
                    }
                }
                
                paraInfo.Runs.Add(runInfo);
            }
            
            // 合并段落完整文本
            paraInfo.Text = string.Join("", paraInfo.Runs.Select(r => r.Text));
            
            result.Add(paraInfo);
        }
        
        return result;
    }
    
    /// <summary>翻译文本</summary>
    private static async Task<TranslationResult> TranslateTextAsync(string sourceText, string targetLanguage, CancellationToken ct)
    {
        // Every failure, including exceptions and cancellation, is returned as Success false;
        // callers never receive an exception from here.
        try
        {
            // 使用 PromptLoader 加载翻译 prompt
            var loader = new PromptLoader();
            // The template receives only the target language and the text.
            var request = loader.LoadAndRender("translation", new Dictionary<string, string>
            {
                ["targetLanguage"] = targetLanguage,
                ["sourceText"] = sourceText
            });
            
            var response = await AiProviderFactory.Default.SendAsync(request, ct);
            
            // A successful response with empty content counts as a failure. Trim removes
            // surrounding whitespace, so a paragraph's leading spaces do not survive translation.
            if (response.Success && !string.IsNullOrEmpty(response.Content))
            {
                return new TranslationResult
                {
                    Success = true,
                    TranslatedText = response.Content.Trim(),
                    TokenCount = response.TotalTokens
                };
            }
            
            return new TranslationResult
            {
                Success = false,
                ErrorMessage = AiErrorPresenter.Friendly(response.ErrorMessage)
            };
        }
        catch (Exception ex)
        {
            // The exception is logged under a fixed key, and the caller gets only the friendly
            // message.
            LoggerService.LogError("word_translation_failed", ex);
            return new TranslationResult { Success = false, ErrorMessage = AiErrorPresenter.Friendly(ex.Message) };
        }
    }
    
    /// <summary>构建段落（保留原格式）</summary>
    private static Paragraph BuildParagraph(ParagraphFormatInfo paraInfo)
    {
        var paragraph = new Paragraph();
        var paraProps = new ParagraphProperties();
        
        // 样式
        if (paraInfo.StyleId != null)
            paraProps.AppendChild(new ParagraphStyleId { Val = paraInfo.StyleId });
        
        // 对齐
        if (paraInfo.Justification != null)
            paraProps.AppendChild(new Justification { Val = paraInfo.Justification.Value });
        
        // 缩进
        if (paraInfo.IndentationFirstLine != null || paraInfo.IndentationLeft != null || paraInfo.IndentationRight != null)
        {
            var indent = new Indentation();
            if (paraInfo.IndentationFirstLine != null)
                indent.FirstLine = paraInfo.IndentationFirstLine.Value.ToString();
            if (paraInfo.IndentationLeft != null)
                indent.Left = paraInfo.IndentationLeft.Value.ToString();
            if (paraInfo.IndentationRight != null)
                indent.Right = paraInfo.IndentationRight.Value.ToString();
            paraProps.AppendChild(indent);
        }
        
        // Empty ParagraphProperties are not attached, so a paragraph with no captured formatting
        // has no properties element.
        if (paraProps.HasChildren)
            paragraph.AppendChild(paraProps);
        
        // 写入 Run（保留格式）
        if (paraInfo.Runs.Count > 0)
        {
            foreach (var runInfo in paraInfo.Runs)
            {
                var run = new Run();
                var runProps = new RunProperties();
                bool hasProps = false;
                
                // 粗体
                if (runInfo.IsBold ?? false)
                {
                    runProps.AppendChild(new Bold());
                    hasProps = true;
                }
                
                // 斜体
                if (runInfo.IsItalic ?? false)
                {
                    runProps.AppendChild(new Italic());
                    hasProps = true;
                }
                
                // 删除线
                if (runInfo.IsStrike ?? false)
                {
                    runProps.AppendChild(new Strike());
                    hasProps = true;
                }
                
                // 下划线
                if (runInfo.IsUnderline ?? false)
                {
                    // Falls back to a single underline when no value was captured.
                    runProps.AppendChild(new Underline { Val = runInfo.UnderlineValue ?? UnderlineValues.Single });
                    hasProps = true;
                }
                
                // 字体名
                if (!string.IsNullOrEmpty(runInfo.FontName))
                {
                    // RunFonts is added only when the Ascii name is set. The EastAsia and HighAnsi
                    // names go inside that same element and may be null.
                    runProps.AppendChild(new RunFonts
                    {
                        Ascii = runInfo.FontName,
                        EastAsia = runInfo.FontNameEastAsia,
                        HighAnsi = runInfo.FontNameHighAnsi
                    });
                    hasProps = true;
                }
                
                // 字号
                if (runInfo.FontSize != null)
                {
                    runProps.AppendChild(new FontSize { Val = new StringValue(runInfo.FontSize.Value.ToString()) });
                    hasProps = true;
                }
                
                // 颜色
                if (!string.IsNullOrEmpty(runInfo.FontColor))
                {
                    runProps.AppendChild(new Color { Val = runInfo.FontColor });
                    hasProps = true;
                }
                
                // 高亮
                if (runInfo.HighlightColor != null)
                {
                    runProps.AppendChild(new Highlight { Val = runInfo.HighlightColor.Value });
                    hasProps = true;
                }
                
                if (hasProps)
                    run.AppendChild(runProps);
                
                // Spaces are preserved so run boundaries such as "Hello" followed by " world" keep
                // their spacing.
                run.AppendChild(new Text(runInfo.Text) { Space = SpaceProcessingModeValues.Preserve });
                paragraph.AppendChild(run);
            }
        }
        else
        {
            // 无 Run 时添加文本
            paragraph.AppendChild(new Run(new Text(paraInfo.Text)));
        }
        
        return paragraph;
    }
    
    /// <summary>添加样式到文档</summary>
        private static void AddStylesToDocument(MainDocumentPart mainPart)
        {
            // Adds a new styles part whose content is replaced wholesale by the Styles object
            // assigned at the end.
            var stylesPart = mainPart.AddNewPart<StyleDefinitionsPart>();
            var styles = new Styles();
            
            // 基本样式
            var normalStyle = new Style { Type = StyleValues.Paragraph, StyleId = "Normal", Default = true };
            normalStyle.AppendChild(new StyleName { Val = "Normal" });
            styles.AppendChild(normalStyle);
            
            // 标题样式
            var heading1 = new Style { Type = StyleValues.Paragraph, StyleId = "Heading1" };
            heading1.AppendChild(new StyleName { Val = "heading 1" });
            var h1Props = new StyleRunProperties();
            h1Props.AppendChild(new Bold());
            h1Props.AppendChild(new FontSize { Val = "32" }); // 16pt
            heading1.AppendChild(h1Props);
            styles.AppendChild(heading1);
            
            var heading2 = new Style { Type = StyleValues.Paragraph, StyleId = "Heading2" };
            heading2.AppendChild(new StyleName { Val = "heading 2" });
            var h2Props = new StyleRunProperties();
            h2Props.AppendChild(new Bold());
            h2Props.AppendChild(new FontSize { Val = "28" }); // 14pt
            heading2.AppendChild(h2Props);
            styles.AppendChild(heading2);
            
            stylesPart.Styles = styles;
        }

        /// <summary>保存中间结果</summary>
        private static async Task SaveIntermediateResult(string basePath, WordDocumentStructure structure, string suffix)
        {
            try
            {
                // Saves without a progress reporter. Any exception is swallowed here so
                // translation continues; see the path example at the call site.
                var intermediatePath = Path.ChangeExtension(basePath, suffix + ".docx");
                await SaveTranslatedDocumentAsync(intermediatePath, structure);
            }
            catch (Exception)
            {
                // 保存失败不影响主流程
            }
        }
        
    /// <summary>
    /// Reads a dictionary value as a string. A missing key or null value gives null, and a string
    /// is returned as is. A JSON string element is unquoted through GetString, and anything else
    /// goes through ToString, so a number 3 yields "3".
    /// </summary>
    private static string? GetDictStr(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var value))
        {
            if (value == null) return null;
            if (value is string s) return s;
            if (value is System.Text.Json.JsonElement jsonElem)
            {
                if (jsonElem.ValueKind == System.Text.Json.JsonValueKind.String)
                    return jsonElem.GetString();
            }
            return value.ToString();
        }
        return null;
    }

    /// <summary>创建翻译文档（纯文本方式）</summary>
    private static void CreateTranslationDocument(string outputPath, string translatedText)
    {
        using (WordprocessingDocument wordDocument = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document))
        {
            MainDocumentPart mainPart = wordDocument.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // 将翻译文本按段落分割并保留基本格式
            var paragraphs = translatedText.Split('\n');
            foreach (var para in paragraphs)

            {
                var paragraph = body.AppendChild(new Paragraph());
                
                // New RunProperties are created for each paragraph because an Open XML element can
                // have only one parent.
                var runProps = new RunProperties(
                    new RunFonts
                    {
                        Ascii = "宋体",
                        EastAsia = "宋体"
                    },
                    new FontSize { Val = "24" } // 12磅
                );

                paragraph.AppendChild(new Run(
                    runProps, 
                    new Text(para.Trim()) 
                    { 
                        Space = SpaceProcessingModeValues.Preserve 
                    }
                ));
            }
            
            mainPart.Document.Save();
        }
    }
    
    #endregion
}

#region 数据结构

/// <summary>Word 文档结构（保留原始格式）</summary>
public class WordDocumentStructure
{
    /// <summary>
    /// Typed as object, but SaveTranslatedDocumentAsync writes only ParagraphFormatInfo entries.
    /// </summary>
    public List<object> Content { get; set; } = new();
}

/// <summary>段落格式信息</summary>
public class ParagraphFormatInfo
{
    public string? StyleId { get; set; }
    public string? StyleName { get; set; }
    public JustificationValues? Justification { get; set; }
    /// <summary>
    /// The indentation values are raw twentieths of a point from the file; null means the attribute
    /// was absent or not an integer.
    /// </summary>
    public int? IndentationFirstLine { get; set; }
    public int? IndentationLeft { get; set; }
    public int? IndentationRight { get; set; }
    /// <summary>
    /// Holds the joined run text; TranslateDocumentAsync overwrites it with the translation.
    /// </summary>
    public string Text { get; set; } = "";
    /// <summary>
    /// Filled by ExecuteAsync's concurrent pass. When it is null or empty,
    /// ExportTranslatedDocumentAsync writes Text instead.
    /// </summary>
    public string? TranslatedText { get; set; }
    /// <summary>
    /// Holds the direct child runs in document order.
    /// </summary>
    public System.Collections.Generic.List<RunFormatInfo> Runs { get; set; } = new();
}

/// <summary>Run 格式信息</summary>
public class RunFormatInfo
{
    public string Text { get; set; } = "";
    /// <summary>
    /// The formatting flags are null when the run had no properties, and BuildParagraph treats null
    /// as off.
    /// </summary>
    public bool? IsBold { get; set; }
    public bool? IsItalic { get; set; }
    public bool? IsStrike { get; set; }
    public bool? IsUnderline { get; set; }
    public UnderlineValues? UnderlineValue { get; set; }
    public string? FontName { get; set; }
    public string? FontNameEastAsia { get; set; }
    public string? FontNameHighAnsi { get; set; }
    /// <summary>
    /// Font size in half-points, so 24 means 12pt.
    /// </summary>
    public int? FontSize { get; set; }
    public string? FontColor { get; set; }
    public HighlightColorValues? HighlightColor { get; set; }
    public bool? IsSubscript { get; set; }
    public bool? IsSuperscript { get; set; }
}
#endregion

/// <summary>
/// 翻译结果
/// </summary>
public class TranslationResult
{
    public bool Success { get; set; }
    public string TranslatedText { get; set; } = string.Empty;
    /// <summary>
    /// Comes from the response's TotalTokens on success and stays zero on failure.
    /// </summary>
    public int TokenCount { get; set; }
    /// <summary>
    /// Holds the message produced by AiErrorPresenter.Friendly on failure and stays empty on
    /// success.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}
