/*
 * Formats a Word document against a paper-format specification and writes the result to a separate
 * output file. ExecuteAsync reads paths and a mode from either a dictionary or positional
 * arguments, loads a specification, gets per-paragraph style mappings from PaperAnalysisService,
 * and optionally lets the user review and change them on a review page. The possibly edited
 * mappings then go to PaperFormatEngine.ApplyFormatAsync, which writes the output file. The
 * remaining private helpers map paragraph style ids and text patterns to the same style keys the
 * review page shows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent.Interaction;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Feature entry point: every failure, including exceptions, is returned as a ServiceResult rather
/// than thrown.
/// </summary>
public class WordFormatService : IFeatureService
{
    public string FeatureId => "word_format";

    /// <summary>
    /// Accepts either a Dictionary&lt;string, object?&gt; as the first argument (keys templatePath,
    /// sourcePath, outputPath, mode) or up to three positional values in the order template,
    /// source, output; the mode can only be given through the dictionary.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? templatePath;
            string? sourcePath;
            string? outputPath;
            if (parameters.Length > 0 && parameters[0] is Dictionary<string, object?> dict)
            {
                dict.TryGetValue("templatePath", out var tp);
                dict.TryGetValue("sourcePath", out var sp);
                dict.TryGetValue("outputPath", out var op);
                // Missing dictionary keys or null values become empty strings, so the checks below
                // treat an absent path and an empty path alike.
                templatePath = tp?.ToString() ?? "";
                sourcePath = sp?.ToString() ?? "";
                outputPath = op?.ToString() ?? "";
            }
            else
            {
                // In positional form a null argument stays null, not empty; the
                // string.IsNullOrWhiteSpace checks below cover both.
                templatePath = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                sourcePath = parameters.Length > 1 ? parameters[1]?.ToString() : "";
                outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : "";
            }

            if (string.IsNullOrWhiteSpace(sourcePath))
                return ServiceResult.Fail("源文件路径不能为空。请提供 sourcePath 参数（要排版的 .docx 文件）。\n\n提示：可选 templatePath 模板文件和 outputPath 输出路径。");

            if (!File.Exists(sourcePath))
                return ServiceResult.Fail("源文件不存在: " + sourcePath);

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                var dir = Path.GetDirectoryName(sourcePath) ?? ".";
                var nameNoExt = Path.GetFileNameWithoutExtension(sourcePath);
                var ext = Path.GetExtension(sourcePath);
                // Every branch yields ".docx", so for example C:\p\thesis.doc becomes
                // C:\p\thesis_formatted.docx in the same folder.
                var outExt = (ext.Equals(".docx", StringComparison.OrdinalIgnoreCase) ? ".docx"
                            : ext.Equals(".doc", StringComparison.OrdinalIgnoreCase) ? ".docx"
                            : ext.EndsWith("x", StringComparison.OrdinalIgnoreCase) ? ".docx" : ".docx");
                outputPath = Path.Combine(dir, nameNoExt + "_formatted" + outExt);
            }

            // An empty or missing template path does not fail; LoadSpecification then falls back
            // to the built-in specification or the hard-coded default.
            var spec = LoadSpecification(templatePath ?? "");

            // ── 模式检测 ──
            object? modeParam = null;
            if (parameters.Length > 0 && parameters[0] is Dictionary<string, object?> modeDict)
            {
                modeDict.TryGetValue("mode", out modeParam);
            }
            // Only the exact strings skip_review and require_review change behaviour; any other
            // value runs the review but carries on formatting if it can't be shown.
            var mode = (modeParam?.ToString() ?? "");
            var skipReview = mode == "skip_review";
            var requireReview = mode == "require_review";

            // ── AI 增强分析 ──
            var (aiAnalyses, _) = await PaperAnalysisService.AnalyzeParagraphsAsync(sourcePath, spec);

            // ── HITL 审核 ──
            if (!skipReview)
            {
                try
                {
                    var structureContext = new List<Dictionary<string, object?>>();
                    foreach (var pa in aiAnalyses)
                    {
                        // Blank paragraphs are not shown for review, but their analyses are kept
                        // and still passed to the formatter.
                        if (string.IsNullOrWhiteSpace(pa.Text)) continue;
                        var styleKey = pa.MappedStyleKey ?? "body_text";
                        var styleEntry = StyleKeys.AllEntries.FirstOrDefault(e => e.Item1 == styleKey);
                        // When no style entry matches, the default tuple has a null or empty name,
                        // so the raw key such as body_text is shown instead.
                        var displayName = string.IsNullOrEmpty(styleEntry.Item2) ? styleKey : styleEntry.Item2;
                        // Text is cut to 60 characters plus an ellipsis; for example a
                        // 75-character paragraph shows its first 60 characters and "...". The
                        // is_heading flag is true for keys like heading2 or ref_title.
                        structureContext.Add(new Dictionary<string, object?>
                        {
                            ["index"] = pa.ParagraphIndex,
                            ["text"] = pa.Text.Length > 60 ? pa.Text[..60] + "..." : pa.Text,
                            ["style_id"] = pa.OriginalStyleId ?? "Normal",
                            ["style_key"] = styleKey,
                            ["display_name"] = displayName,
                            ["is_heading"] = styleKey.StartsWith("heading") || styleKey.EndsWith("_title")
                        });
                    }

                    if (structureContext.Count > 0)
                    {
                        var reviewRequest = new ReviewPageRequest
                        {
                            PageType = ReviewPageType.DocumentStructure,
                            FilePath = sourcePath,
                            Title = "文档结构审核 - 确认段落映射后排版",
                            AcceptLabel = "确认并排版",
                            Context = structureContext
                        };

                        // Waits for the user's decision on the review page. An exception here or
                        // anywhere in this block is caught below, where it stops formatting only
                        // in require_review mode.
                        var reviewResult = await AgentInteractionService.Instance.OpenReviewPageAsync(reviewRequest);
                        if (!reviewResult.Confirmed)
                            return ServiceResult.Fail("用户取消了排版操作。");
                        // A target style changed in the review replaces the paragraph's mapping. A
                        // name that no style key carries leaves the paragraph as analysed.
                        if (reviewResult.Data is List<(int Index, string TargetStyle)> chosen)
                        {
                            // A change is applied only if the index matches an analysed paragraph
                            // and the new key differs from the current one, which defaults to
                            // body_text when unset; the rule name is set to the chosen display
                            // name.
                            foreach (var (index, target) in chosen)
                            {
                                var key = StyleKeys.AllEntries.FirstOrDefault(e => e.Name == target).Key;
                                var pa = aiAnalyses.FirstOrDefault(a => a.ParagraphIndex == index);
                                if (key != null && pa != null && key != (pa.MappedStyleKey ?? "body_text"))
                                {
                                    pa.MappedStyleKey = key;
                                    pa.MappedRuleName = target;
                                }
                            }
                        }
                    }
                    else if (requireReview)
                    {
                        // With require_review, a document with no non-blank analysed paragraphs is
                        // refused rather than formatted without review.
                        return ServiceResult.Fail("排版计划要求结构映射审核，但没有可供审核的段落映射；已停止格式化。");
                    }
                }
                catch (Exception ex)
                {
                    // Outside require_review the exception is swallowed and formatting goes ahead
                    // with the unreviewed analyses.
                    if (requireReview)
                        return ServiceResult.Fail("排版计划要求完成结构映射审核，但审核界面不可用，已停止格式化: " + ex.Message, ex);
                }
            }

            // ── 格式化（使用 PaperFormatEngine 的完整样式应用逻辑） ──
            var paragraphAnalyses = aiAnalyses.Cast<ParagraphAnalysis>().ToList();
            // The analyses are cast to ParagraphAnalysis because ApplyFormatAsync takes that type.
            // The source file is only read here, and the output goes to outputPath.
            await PaperFormatEngine.ApplyFormatAsync(sourcePath, outputPath, spec, paragraphAnalyses);

            // The result data carries the output path, the template path as given (possibly empty
            // or null) and the name of the specification actually used.
            return ServiceResult.Ok("格式调整完成", new { outputPath = outputPath, template = templatePath, specName = spec.Name });
        }
        catch (Exception ex)
        {
            // Exceptions from analysis, casting or formatting end up here with their message
            // attached.
            return ServiceResult.Fail("格式调整失败: " + ex.Message, ex);
        }
    }

    // ═══════════════════ 加载规范 ═══════════════════

    private static PaperFormatSpecification LoadSpecification(string templatePath)
    {
        // Tries three sources in order: the given template file, then
        // Specifications/default_thesis.json under the application base directory, then
        // CreateFallbackSpec. An unreadable or unparsable file moves on to the next source, so
        // this never returns null.
        if (!string.IsNullOrEmpty(templatePath) && File.Exists(templatePath))
        {
            try
            {
                var spec = DeserializeSpec(File.ReadAllText(templatePath));
                if (spec != null) return spec;
            }
            catch { }
        }

        try
        {
            var builtin = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "Specifications", "default_thesis.json");
            if (File.Exists(builtin))
            {
                var spec = DeserializeSpec(File.ReadAllText(builtin));
                if (spec != null) return spec;
            }
        }
        catch { }

        return CreateFallbackSpec();
    }

    private static PaperFormatSpecification? DeserializeSpec(string json)
    {
        try
        {
            // First tries the export wrapper; if the JSON parses but has no Specification
            // property, the export's Specification is null and the JSON is tried again as a bare
            // specification.
            var export = JsonSerializer.Deserialize<FormatTemplateExport>(json);
            if (export?.Specification != null) return export.Specification;
        }
        catch { }

        try
        {
            return JsonSerializer.Deserialize<PaperFormatSpecification>(json);
        }
        catch { }

        // Null means the JSON fits neither shape; LoadSpecification then moves on to the next
        // source.
        return null;
    }

    // ═══════════════════ 段落格式化（使用共享逻辑） ═══════════════════

    private static void ApplyParagraphFormatting(Body body, PaperFormatSpecification spec, WordprocessingDocument doc)
    {
        // Applies spec styles straight to paragraphs of an open body, choosing each paragraph's
        // style only from its declared style id and not from any paragraph analysis.
        var styleMap = spec.BuildStyleMap();

        // Descendants also reaches paragraphs inside tables. ToList takes a snapshot, so changing
        // paragraphs does not disturb the enumeration.
        foreach (var para in body.Descendants<Paragraph>().ToList())
        {
            // Paragraphs holding an image only get their alignment set and skip text styling.
            if (PaperFormatEngine.HasAnyImage(para))
            {
                PaperFormatEngine.ApplyImageParagraphAlignment(para);
                continue;
            }

            var styleKey = ResolveStyleKeyFromParagraph(para);
            // A null key marks a table-of-contents paragraph, which is left unchanged; keys
            // missing from the style map are also skipped.
            if (styleKey == null) continue;

            if (styleMap.TryGetValue(styleKey, out var style))
            {
                PaperFormatEngine.ApplyStyleToParagraph(para, style, spec);
            }
        }
    }

    private static string? ResolveStyleKeyFromParagraph(Paragraph para)
    {
        var declaredStyleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
        // A paragraph with no declared style counts as body text.
        if (string.IsNullOrEmpty(declaredStyleId)) return "body_text";

        if (declaredStyleId.StartsWith("Heading"))
        {
            // Heading1 to Heading5 map to their own level, and any other id starting with Heading,
            // such as Heading7, falls back to heading1.
            return declaredStyleId switch
            {
                "Heading1" => "heading1",
                "Heading2" => "heading2",
                "Heading3" => "heading3",
                "Heading4" => "heading4",
                "Heading5" => "heading5",
                _ => "heading1"
            };
        }

        // TOC styles return null so the caller leaves them alone; every other id, including Normal
        // and custom ids, becomes body_text.
        if (declaredStyleId.StartsWith("TOC")) return null;

        return "body_text";
    }

    // ═══════════════════ 结构分析（增强版：支持段落号、内容推断） ═══════════════════

    private static List<Dictionary<string, object?>> ExtractStructureAnalysis(string filePath)
    {
        // Builds the same review rows as ExecuteAsync, but from the file's own style ids and text
        // instead of the analysis service. Any error, such as a missing or invalid file, returns
        // whatever rows were collected so far, possibly none.
        var result = new List<Dictionary<string, object?>>();
        try
        {
            // Opened read-only; the using declaration closes the package when the method returns.
            using var doc = WordprocessingDocument.Open(filePath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return result;

            // Elements returns only paragraphs directly under the body, so table paragraphs are
            // not listed. The index counts blank paragraphs too, so it stays the position among
            // those direct-child paragraphs.
            var paragraphs = body.Elements<Paragraph>().ToList();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                var para = paragraphs[i];
                var text = para.InnerText?.Trim() ?? "";
                if (string.IsNullOrWhiteSpace(text)) continue;

                // A paragraph with no declared style is reported as Normal, which falls through to
                // the text-based rules below.
                var declaredStyleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? "Normal";
                var (styleKey, displayName, isHeading) = ResolveStyleEnhanced(declaredStyleId, text);

                result.Add(new Dictionary<string, object?>
                {
                    ["index"] = i,
                    ["text"] = text.Length > 60 ? text[..60] + "..." : text,
                    ["style_id"] = declaredStyleId,
                    ["style_key"] = styleKey,
                    ["display_name"] = displayName,
                    ["is_heading"] = isHeading
                });
            }
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: style ids, then overrides, then text
    /// patterns, then caption detection, then body text. So a paragraph styled Heading2 stays
    /// heading2 even if its text reads like a chapter title.
    /// </summary>
    private static (string styleKey, string displayName, bool isHeading) ResolveStyleEnhanced(string styleId, string text)
    {
        if (styleId.StartsWith("Heading"))
        {
            return styleId switch
            {
                "Heading1" => ("heading1", "一级标题", true),
                "Heading2" => ("heading2", "二级标题", true),
                "Heading3" => ("heading3", "三级标题", true),
                "Heading4" => ("heading4", "四级标题", true),
                "Heading5" => ("heading5", "五级标题", true),
                _ => ("heading1", "一级标题", true)
            };
        }

        // Bare numeric style ids 1 to 5 are read as heading levels; for example "3" gives
        // heading3, while "10" passes the length check but fails the range and falls through.
        if (styleId.Length <= 2 && int.TryParse(styleId, out var num) && num >= 1 && num <= 5)
        {
            var key = num switch { 1 => "heading1", 2 => "heading2", 3 => "heading3", 4 => "heading4", _ => "heading5" };
            var label = num switch { 1 => "一级标题", 2 => "二级标题", 3 => "三级标题", 4 => "四级标题", _ => "五级标题" };
            return (key, label, true);
        }

        if (styleId.StartsWith("TOC") || styleId.StartsWith("toc"))
        {
            int tocLevel;
            // The level is whatever follows the first three characters: TOC2 gives toc2, plain TOC
            // gives toc1, and TOCHeading fails to parse and also gives toc1.
            if (styleId.Length >= 4)
                tocLevel = int.TryParse(styleId.Substring(3), out var lvl) ? lvl : 1;
            else
                tocLevel = 1;
            return ($"toc{tocLevel}", $"目录{tocLevel}级", true);
        }

        // The lookup ignores case, so abstracttitle matches AbstractTitle; a9 and C3 are forced to
        // body text.
        var styleOverrides = new Dictionary<string, (string key, string display, bool heading)>(StringComparer.OrdinalIgnoreCase)
        {
            ["a9"] = ("body_text", "摘要正文", false),
            ["C3"] = ("body_text", "目录条目", false),
            ["AbstractTitle"] = ("abstract_title_cn", "摘要标题", true),
            ["RefTitle"] = ("ref_title", "参考文献标题", true),
        };
        if (styleOverrides.TryGetValue(styleId, out var mapped))
            return mapped;

        // Matches chapter openings written with Chinese or Arabic numerals, for example 第三章 or
        // 第3章.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^第[一二三四五六七八九十\d]+章"))
            return ("heading1", "一级标题(章)", true);
        // The number must be followed by whitespace: "3.2.1 实验" gives heading3, but "3.2.1实验"
        // matches none of the numbered patterns.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[1-9]\d*\.[1-9]\d*\.[1-9]\d*\s"))
            return ("heading3", "三级标题", true);
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[1-9]\d*\.[1-9]\d*\s"))
            return ("heading2", "二级标题", true);
        // A single leading number counts as a chapter heading only for short lines: "1 绪论" gives
        // heading1, while a 40-character or longer sentence that starts with "1 " is not a
        // heading.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^[1-9]\d*\s") && text.Length < 40)
            return ("heading1", "一级标题(数字)", true);
        // Matches by prefix and is case-sensitive, so any paragraph starting with 结论 is a heading,
        // but "Abstract" is not.
        if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(摘要|ABSTRACT|目录|参考文献|致谢|附录|绪论|结论|展望)"))
            return ("heading1", "一级标题(章节)", true);

        // 图题/表题/图注表注识别
        var captionKind = ParagraphAnalyzer.DetectCaptionKind(text);
        // Caption kinds are not headings, so is_heading stays false for them.
        if (captionKind == ParagraphAnalyzer.CaptionKind.Figure)
            return ("figure_caption", "图题", false);
        if (captionKind == ParagraphAnalyzer.CaptionKind.Table)
            return ("table_caption", "表题", false);
        if (captionKind == ParagraphAnalyzer.CaptionKind.Note)
            return ("caption_note", "图注/表注", false);

        return ("body_text", "正文", false);
    }

    // ═══════════════════ 降级 spec ═══════════════════

    private static PaperFormatSpecification CreateFallbackSpec() => new()
    {
        Name = "默认学位论文规范",
        PageLayout = new PageLayoutSpec { PaperSize = "A4", MarginTop = 33.5, MarginBottom = 33.5, MarginLeft = 27.5, MarginRight = 27.5, HeaderDistance = 15, FooterDistance = 15 },
        Fonts = new FontSpecCollection
        {
            BodyText = new FontSpec { FontName = "宋体", FontNameWestern = "Times New Roman", FontSize = 12, FontSizeName = "小四", Bold = false, Alignment = "Justify" },
            Heading1 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" },
            Heading2 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 14, FontSizeName = "四号", Bold = true },
            Heading3 = new FontSpec { FontName = "黑体", FontNameWestern = "Times New Roman", FontSize = 12, FontSizeName = "小四", Bold = true },
        },
        Paragraphs = new ParagraphSpecCollection
        {
            BodyLineSpacingType = "Multiple", BodyLineSpacingValue = 1.5, BodyFirstLineIndent = 2,
            ChapterTitleSpacingBefore = 24, ChapterTitleSpacingAfter = 18,
            SectionTitleSpacingBefore = 12, SectionTitleSpacingAfter = 6,
            SubSectionTitleSpacingBefore = 6, SubSectionTitleSpacingAfter = 6,
        }
    };
}
