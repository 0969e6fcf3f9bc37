/*
 * Splits a Word document's paragraphs into sections, scores each section for AI-like writing
 * patterns, sends a section's whole text to the language model for rewriting, and maps the
 * rewritten lines back onto the original paragraphs. ExtractSectionsAsync prefers the enhanced
 * analysis from PaperAnalysisService and falls back to paragraph style IDs. If no body section
 * comes out, it re-splits on heading cues instead. Every path ends by building FullText with
 * AssembleSectionText, whose 【heading】 lines MapSectionToParagraphs later skips. The prompt sends
 * section.AiScore, which only AnalyzeSections sets here, so that call should come before
 * HumanizeSectionAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 章节级去AI化服务。
    /// 流程：按章节读取完整段落 → 拼接章节文本 → 一次性交给 LLM 整章改写 → 回填。
    /// </summary>
    public static class SectionHumanizerService
    {
        /// <summary>
        /// 段落列表 → 章节列表（每章包含标题、标题下的正文段落、整章文本）
        /// </summary>
        public static async Task<List<HumanizeSection>> ExtractSectionsAsync(string docxPath, List<ParagraphFormatInfo> parsedParagraphs)
        {
            // Sections are appended in document order, so their paragraph lists together follow
            // the order of the analysis list.
            var sections = new List<HumanizeSection>();

            // 优先使用增强解析结果；解析失败或结果为空时退回按段落样式解析。
            List<EnhancedParagraphAnalysis>? analyses;
            // Any exception from the enhanced parse is swallowed, and the null result routes to
            // the style-based fallback.
            try
            {
                analyses = await PaperAnalysisService.GetSectionContextsAsync(docxPath);
            }
            catch
            {
                analyses = null;
            }

            if (analyses == null || analyses.Count == 0)
            {
                // The fallback sees only style IDs, so every paragraph there is treated as body
                // content.
                return ExtractSectionsFallback(parsedParagraphs);
            }

            HumanizeSection? current = null;
            // Stays true once set, so everything before the first Body-context paragraph is kept
            // as non-body, whatever its own context.
            bool bodyStarted = false;
            for (int i = 0; i < analyses.Count; i++)
            {
                var epa = analyses[i];
                var context = epa.SectionContext;

                if (context == PaperSectionContext.Body && !bodyStarted)
                {
                    // 首次遇到正文上下文后，才开始按正文处理。
                    bodyStarted = true;
                }

                // 封面、目录、参考文献、附录等非正文内容保持原文，不纳入模型改写。
                if (!bodyStarted || IsNonBodyContext(context))
                {
                    // Consecutive non-body paragraphs share one section, even across different
                    // contexts. For example, Cover followed by TableOfContents gives one section
                    // headed "Cover". A new one opens only at the start or after body content.
                    if (current == null || current.IsBodyContent)
                    {
                        if (current != null && current.Paragraphs.Count > 0)
                            sections.Add(current);
                        current = new HumanizeSection
                        {
                            Heading = context.ToString(),
                            HeadingLevel = 0,
                            IsBodyContent = false
                        };
                    }

                    current.Paragraphs.Add(epa);
                    continue;
                }

                // 安全标题识别：样式提示为一级/二级标题，且文本非空、长度较短。
                int headingLevel = GetHeadingLevel(epa);
                // Only heading levels 1 and 2 split sections, and only when the trimmed text is
                // non-blank and under 80 characters. A Heading 3 paragraph, or a Heading 1
                // paragraph of 90 characters, stays inside the current section as an ordinary
                // paragraph.
                bool isSafeBodyHeading = (headingLevel == 1 || headingLevel == 2)
                    && !string.IsNullOrWhiteSpace(epa.Text)
                    && epa.Text.Trim().Length < 80;

                if (isSafeBodyHeading)
                {
                    if (current != null && current.Paragraphs.Count > 0)
                    {
                        sections.Add(current);
                    }

                    current = new HumanizeSection
                    {
                        Heading = epa.Text.Trim(),
                        HeadingLevel = GetHeadingLevel(epa),
                        IsBodyContent = true
                    };
                }
                else if (current == null)
                {
                    // Body paragraphs that come before any qualifying heading are gathered under a
                    // level-0 section titled "正文".
                    current = new HumanizeSection
                    {
                        Heading = "正文",
                        HeadingLevel = 0,
                        IsBodyContent = true
                    };
                }

                // The heading paragraph itself is the first paragraph of its own section, so
                // AssembleSectionText and MapSectionToParagraphs see it there.
                current.Paragraphs.Add(epa);
            }

            if (current != null && current.Paragraphs.Count > 0)
                sections.Add(current);

            // 兜底：未识别出任何正文章节时，按标题特征重新切分全部段落。
            if (!sections.Any(s => s.IsBodyContent))
            {
                // Reached, for example, when no paragraph had the Body context. All paragraphs,
                // cover and references included, are then re-split and marked as body. analyses is
                // known to be non-null here because of the early return above.
                return RebuildBodySections(analyses!);
            }

            // 组装每章全文
            foreach (var s in sections)
            {
                s.FullText = AssembleSectionText(s.Paragraphs);
            }

            return sections;
        }

        /// <summary>
        /// Splits purely on IsLikelyHeading and ignores section context, so every resulting section
        /// is body content.
        /// </summary>
        private static List<HumanizeSection> RebuildBodySections(List<EnhancedParagraphAnalysis> analyses)
        {
            var sections = new List<HumanizeSection>();
            HumanizeSection? current = null;

            foreach (var epa in analyses)
            {
                if (IsLikelyHeading(epa))
                {
                    if (current != null && current.Paragraphs.Count > 0)
                    {
                        sections.Add(current);
                    }

                    current = new HumanizeSection
                    {
                        Heading = string.IsNullOrWhiteSpace(epa.Text) ? "正文" : epa.Text.Trim(),
                        HeadingLevel = Math.Max(GetHeadingLevel(epa), 1),
                        IsBodyContent = true
                    };
                }
                else if (current == null)
                {
                    current = new HumanizeSection
                    {
                        Heading = "正文",
                        HeadingLevel = 0,
                        IsBodyContent = true
                    };
                }

                current.Paragraphs.Add(epa);
            }

            if (current != null && current.Paragraphs.Count > 0)
            {
                sections.Add(current);
            }

            foreach (var section in sections)
            {
                section.FullText = AssembleSectionText(section.Paragraphs);
            }

            return sections;
        }

        /// <summary>
        /// A style hint of level 1–3 is enough on its own. Otherwise the trimmed text must be 1–40
        /// characters, must not end in 。，；、 and must start with a numbering pattern. "第三章 实验",
        /// "二、方法", "3.2 结果" and "（一）" match; "12个样本" does not, because digits must be followed by
        /// 、, a period or whitespace.
        /// </summary>
        private static bool IsLikelyHeading(EnhancedParagraphAnalysis epa)
        {
            if (GetHeadingLevel(epa) >= 1)
                return true;

            var text = (epa.Text ?? string.Empty).Trim();
            if (text.Length == 0 || text.Length > 40)
                return false;
            if (text.EndsWith("。") || text.EndsWith("，") || text.EndsWith("；") || text.EndsWith("、"))
                return false;

            return Regex.IsMatch(text,
                @"^(第[一二三四五六七八九十百\d]+[章节部分]|[一二三四五六七八九十]+[、.．]|\d+(\.\d+)*[、.\s]|（[一二三四五六七八九十\d]+）|\([一二三四五六七八九十\d]+\))");
        }

        /// <summary>
        /// The hint is lower-cased first, so "Heading 1", "heading1" and "1" all give 1. A null
        /// hint or any other style gives 0.
        /// </summary>
        private static int GetHeadingLevel(EnhancedParagraphAnalysis epa)
        {
            return epa.WordStyleHint?.ToLower() switch
            {
                "heading1" or "heading 1" or "1" => 1,
                "heading2" or "heading 2" or "2" => 2,
                "heading3" or "heading 3" or "3" => 3,
                _ => 0
            };
        }

        /// <summary>
        /// Unknown is grouped with cover, contents, references and appendix, so unclassified
        /// paragraphs are never sent for rewriting.
        /// </summary>
        private static bool IsNonBodyContext(PaperSectionContext context)
        {
            return context is PaperSectionContext.Cover
                or PaperSectionContext.TableOfContents
                or PaperSectionContext.References
                or PaperSectionContext.Appendix
                or PaperSectionContext.Unknown;
        }

        private static List<HumanizeSection> ExtractSectionsFallback(List<ParagraphFormatInfo> paragraphs)
        {
            var sections = new List<HumanizeSection>();
            HumanizeSection? current = null;

            // Counts every parsed paragraph, headings included, so ParagraphIndex equals the
            // paragraph's position in the input list.
            int index = 0;
            foreach (var p in paragraphs)
            {
                var style = p.StyleId ?? "";
                // A heading is any style starting with Heading or heading, or a single digit 1–9.
                bool isHeading = style.StartsWith("Heading") || style.StartsWith("heading") ||
                                 Regex.IsMatch(style, @"^[1-9]$");
                // Ends with "2" gives level 2; everything else gives level 1. Traces: "Heading3"
                // becomes 1 and so opens a section, and "Heading12" becomes 2.
                int level = isHeading
                    ? (style.EndsWith("1") || style == "1" ? 1 : (style.EndsWith("2") || style == "2" ? 2 : 1))
                    : 0;

                if (isHeading && (level == 1 || level == 2))
                {
                    if (current != null && current.Paragraphs.Count > 0)
                        sections.Add(current);
                    current = new HumanizeSection
                    {
                        Heading = p.Text.Trim(),
                        HeadingLevel = level,
                        IsBodyContent = true
                    };
                }
                else if (current == null)
                {
                    current = new HumanizeSection
                    {
                        Heading = "正文",
                        HeadingLevel = 0,
                        IsBodyContent = true
                    };
                }

                // The synthetic entry gets the hint "Heading{level}", which GetHeadingLevel
                // lower-cases back to the same level. With the table, drawing and math flags
                // false, AssembleSectionText tags these paragraphs by text cues only.
                current.Paragraphs.Add(new EnhancedParagraphAnalysis
                {
                    Text = p.Text,
                    ParagraphIndex = index,
                    WordStyleHint = isHeading ? $"Heading{level}" : "Normal",
                    IsInsideTable = false,
                    HasDrawing = false,
                    HasMath = false,
                    SectionContext = PaperSectionContext.Body
                });
                index++;
            }

            if (current != null && current.Paragraphs.Count > 0)
                sections.Add(current);

            foreach (var s in sections)
                s.FullText = AssembleSectionText(s.Paragraphs);

            return sections;
        }

        /// <summary>
        /// 将段落列表组装为带标记的纯文本，使用分隔符方便 LLM 区分段落
        /// </summary>
        private static string AssembleSectionText(List<EnhancedParagraphAnalysis> paragraphs)
        {
            // Emits one line per non-blank paragraph and drops blank ones, so the line count can
            // be smaller than the paragraph count. The first matching tag wins, in this order:
            // heading, formula, figure, table.
            var sb = new StringBuilder();
            foreach (var p in paragraphs)
            {
                var text = p.Text.Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;

                // 标注特殊内容类型
                int headingLvl = GetHeadingLevel(p);
                if (headingLvl >= 1)
                {
                    // The 【】 wrapper marks heading lines. MapSectionToParagraphs relies on it to
                    // skip these lines when realigning.
                    sb.AppendLine($"【{text}】");
                }
                else if (p.HasMath || ContainsFormulaHint(text))
                {
                    sb.AppendLine($"{text} [含公式内容]");
                }
                else if (p.HasDrawing || ContainsFigureHint(text))
                {
                    sb.AppendLine($"{text} [含图表内容]");
                }
                else if (p.IsInsideTable)
                {
                    sb.AppendLine($"{text} [表格内容]");
                }
                else
                {
                    sb.AppendLine(text);
                }
            }
            // The final Trim removes the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        private static bool ContainsFormulaHint(string text)
        {
            // Matches a math symbol followed by at least five more characters on the same line, a
            // LaTeX \frac, \sum or \int, or the words 公式, 式（ or 方程.
            return Regex.IsMatch(text, @"[∀∂∫∑∏√∞→⇒⇔].{5,}|\\frac|\\sum|\\int") ||
                   text.Contains("公式") || text.Contains("式（") || text.Contains("方程");
        }

        private static bool ContainsFigureHint(string text)
        {
            // Matches a caption start such as "图1 结构" or "Fig. 2", or a cross-reference phrase
            // like "如图" or "见表" anywhere in the text.
            return Regex.IsMatch(text, @"^(图|Figure|Fig\.?)\s*\d") ||
                   text.Contains("如图") || text.Contains("见表");
        }

        /// <summary>
        /// 对所有正文章节做 AI 检测分析
        /// </summary>
        public static List<AiAnalysisResult> AnalyzeSections(List<HumanizeSection> bodySections)
        {
            // Results line up with the input order, and each section's AiScore is overwritten as a
            // side effect.
            var results = new List<AiAnalysisResult>();
            foreach (var s in bodySections)
            {
                var analysis = AiPatternAnalyzer.Analyze(s.FullText);
                s.AiScore = analysis.Score;
                results.Add(analysis);
            }
            return results;
        }

        /// <summary>
        /// 对一章文本执行去AI化改写（一次性整章改写）
        /// </summary>
        public static async Task<HumanizeResult> HumanizeSectionAsync(HumanizeSection section,
            HumanizeIntensity intensity, HumanizeStyle style, CancellationToken ct = default)
        {
            try
            {
                var promptService = new PromptService(null!, null!);

                // 先生成 AI 分析注入
                var analysis = AiPatternAnalyzer.Analyze(section.FullText);
                var injection = AiPatternAnalyzer.BuildPromptInjection(analysis);

                var variables = new Dictionary<string, string>
                {
                    { "intensity_desc", GetIntensityDesc(intensity) },
                    { "style_guide", GetStyleGuide(style) },
                    { "ai_score", section.AiScore.ToString() },
                    { "intensity_guide", GetIntensityGuide(intensity) },
                    { "heading_info", string.IsNullOrEmpty(section.Heading) ? "" : $"小节标题：{section.Heading}" },
                    { "full_text", section.FullText },
                    { "analysis_tips", injection }
                };

                var resp = await promptService.ExecuteAsync("section_humanize", variables, ct);
                if (!resp.Success)
                {
                    return new HumanizeResult
                    {
                        Success = false,
                        ErrorMessage = Services.AI.AiErrorPresenter.Friendly(resp.ErrorMessage)
                    };
                }

                return new HumanizeResult
                {
                    Success = true,
                    HumanizedText = resp.Content.Trim(),
                    TokenCount = resp.TotalTokens
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so a caller looping over sections stops. All other
                // failures are logged and returned as an unsuccessful result.
                throw;
            }
            catch (Exception ex)
            {
                LoggerService.LogError("section_humanize_failed", ex);
                return new HumanizeResult
                {
                    Success = false,
                    ErrorMessage = Services.AI.AiErrorPresenter.Friendly(ex.Message)
                };
            }
        }

        /// <summary>
        /// Fills intensity_desc. GetIntensityGuide below fills the separate intensity_guide
        /// variable, and any undefined enum value gets a generic phrase.
        /// </summary>
        private static string GetIntensityDesc(HumanizeIntensity intensity) => intensity switch
        {
            HumanizeIntensity.Light => "轻度润色：保持原文结构和句式，仅替换AI特征词汇，微调语气",
            HumanizeIntensity.Medium => "中度改写：重组句式，增加句子长短变化，混合语态，去除模式化表达",
            HumanizeIntensity.Strong => "深度改写：重构表达方式，用地道中文重新表达，确保不被AI检测工具识别",
            _ => "去AI化改写"
        };

        /// <summary>
        /// Every style other than Academic gets the plain natural-language guide.
        /// </summary>
        private static string GetStyleGuide(HumanizeStyle style) => style switch
        {
            HumanizeStyle.Academic => "保持学术严谨风格，用词规范，逻辑清晰。",
            _ => "语言自然流畅，适合学术论文阅读，避免生硬表达。"
        };

        private static string GetIntensityGuide(HumanizeIntensity intensity) => intensity switch
        {
            HumanizeIntensity.Light => "轻量润色：替换AI套话，增加词汇多样性，保持原文结构",
            HumanizeIntensity.Medium => "中度改写：重组句式，改变段落节奏，使表达更自然",
            HumanizeIntensity.Strong => "深度改写：完全重构表达，但保留所有学术内容和数据",
            _ => "去AI化"
        };

        /// <summary>
        /// 将 LLM 改写后的章节文本映射回原始段落。
        /// 按顺序逐行对齐：标题和空段落保留原文，跳过标题标记行，改写行不足时用原文补回。
        /// </summary>
        public static List<string> MapSectionToParagraphs(string humanizedFullText,
            List<EnhancedParagraphAnalysis> originalParagraphs)
        {
            var result = new List<string>();
            // Blank lines are removed after trimming, so empty lines in the model's reply never
            // consume a paragraph.
            var lines = humanizedFullText.Split(new[] { "\n", "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList();

            int lineIndex = 0;

            // The result always has exactly one entry per original paragraph, in the same order.
            // Extra model lines are ignored.
            for (int i = 0; i < originalParagraphs.Count; i++)
            {
                int headingLvl = GetHeadingLevel(originalParagraphs[i]);
                // Headings and blank paragraphs keep their original text and consume no line.
                // Because AssembleSectionText emitted a 【heading】 line, the following body
                // paragraph meets that marker in the branch below.
                if (headingLvl >= 1)
                {
                    result.Add(originalParagraphs[i].Text); // 标题保留原文
                }
                else if (string.IsNullOrWhiteSpace(originalParagraphs[i].Text))
                {
                    result.Add(originalParagraphs[i].Text);
                }
                else if (lineIndex < lines.Count && !lines[lineIndex].StartsWith("【"))
                {
                    result.Add(lines[lineIndex]);
                    lineIndex++;
                }
                else if (lineIndex < lines.Count)
                {
                    // Skips a marker line and takes the line after it. Trace: paragraphs [heading,
                    // A, B] with reply "【H】/A'/B'" give [heading, A', B']. A marker as the last
                    // line leaves the paragraph unchanged.
                    lineIndex++;
                    if (lineIndex < lines.Count)
                    {
                        result.Add(lines[lineIndex]);
                        lineIndex++;
                    }
                    else
                    {
                        result.Add(originalParagraphs[i].Text);
                    }
                }
                else
                {
                    // When the reply has fewer lines than paragraphs, the remaining paragraphs
                    // keep their original text.
                    result.Add(originalParagraphs[i].Text);
                }
            }

            return result;
        }
    }
}
