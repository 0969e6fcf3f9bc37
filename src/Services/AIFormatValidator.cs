/*
 * Checks a paper's paragraph sequence against a structure spec, reporting required sections that
 * never appear and sections whose first appearance breaks the spec's order. Validate reduces the
 * per-paragraph section contexts to a list of section types in first-seen order. It compares that
 * list with the spec sorted by Order, then rescans the leading front-matter paragraphs for order
 * inversions. Body runs are split into introduction, body and conclusion by matching heading words
 * in their first and last few paragraphs. Findings collect in a StructureValidationResult, whose
 * validity is derived from its two lists; FormatViolation is a separate record for per-paragraph
 * format findings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 格式问题描述 - 统一的违规输出模型
    /// </summary>
    public class FormatViolation
    {
        public int ParagraphIndex { get; set; }
        public string Text { get; set; } = string.Empty;
        public string RuleName { get; set; } = string.Empty;
        public string Field { get; set; } = string.Empty;
        public string Expected { get; set; } = string.Empty;
        public string Actual { get; set; } = string.Empty;

        /// <summary>
        /// Renders all six fields on one line, with the paragraph index first and the paragraph
        /// text last.
        /// </summary>
        public override string ToString()
            => $"[段落{ParagraphIndex}] {RuleName} - {Field}: 期望={Expected}, 实际={Actual} | {Text}";
    }

    /// <summary>
    /// 论文结构顺序校验器
    /// </summary>
    public static class StructureOrderValidator
    {

        /// <summary>
        /// 校验段落序列是否符合论文结构规范。
        /// 更松模式：不要求各段落在范围内完全连续（有些学校可能没有某些段），
        /// 只校验**已出现**的元素之间的相对顺序。
        /// 必填元素缺失仍然检测。
        /// </summary>
        public static StructureValidationResult Validate(
            List<EnhancedParagraphAnalysis> analyses,
            PaperStructureSpec structureSpec)
        {
            var result = new StructureValidationResult();

            // A null spec, a null section list or an empty list yields an empty result, which
            // reports IsValid as true.
            if (structureSpec?.Sections == null || structureSpec.Sections.Count == 0)
                return result;

            // 1. 提取段落中各元素的首次出现位置
            var detectedOrder = ExtractSectionSequence(analyses);

            // 2. 按规范 Order 排序期望元素
            var expectedSections = structureSpec.Sections.OrderBy(s => s.Order).ToList();

            // 3. 检查缺失的必填元素
            var detectedTypes = detectedOrder.ToHashSet();
            // Presence is checked by type but reported by the spec's DisplayName, so a required
            // section whose paragraphs were all Unknown counts as missing.
            foreach (var section in expectedSections.Where(s => s.IsRequired))
            {
                if (!detectedTypes.Contains(section.Type))
                {
                    result.MissingRequired.Add(section.DisplayName);
                }
            }

            // 4. 检查已出现元素的相对顺序必须与规范一致
            int lastExpectedIndex = 0;
            // lastExpectedIndex is one past the furthest spec position seen so far. Example: for
            // spec Cover, AbstractChinese, TableOfContents (positions 0, 1, 2) and detected Cover,
            // TableOfContents, AbstractChinese, Cover sets it to 1 and TableOfContents sets it to
            // 3. AbstractChinese is then at 1, below 3, so an issue is raised that names
            // TableOfContents (position 3-1=2) as the expected section.
            foreach (var detected in detectedOrder)
            {
                // 找在规范列表中的位置
                int expectedIdx = FindIndexInExpected(expectedSections, detected);
                // Types absent from the spec neither raise issues nor move lastExpectedIndex
                // forward.
                if (expectedIdx < 0) continue; // 不在规范里，没法校验

                if (expectedIdx < lastExpectedIndex)
                {
                    // 当前出现的元素在规范中应在更靠前的位置 → 顺序违规
                    result.OrderIssues.Add(new SectionOrderIssue
                    {
                        ExpectedSection = expectedSections[lastExpectedIndex - 1].DisplayName,
                        ActualSection = GetSectionDisplayName(expectedSections, detected),
                        ParagraphIndex = FindFirstParagraphOfType(analyses, detected),
                        Description = $"{GetSectionDisplayName(expectedSections, detected)}" +
                                      $"出现在{expectedSections[lastExpectedIndex - 1].DisplayName}之前，不符合规范顺序"
                    });
                }

                // 更新最大期望索引（取最靠后的那个，允许后续元素在本段之后出现）
                lastExpectedIndex = Math.Max(lastExpectedIndex, expectedIdx + 1);
            }

            // 5. 特殊检查：摘要. 目录等前辅文的先后位置
            CheckFrontMatterOrder(analyses, expectedSections, result);

            // One front-matter inversion can appear twice in the result: once from the sequence
            // check and once from the paragraph scan, each with its own paragraph index.
            return result;
        }

        /// <summary>
        /// 从段落分析中提取元素出现序列。
        /// 返回各元素首次出现顺序（而非按规范排序），供更松的验证逻辑使用。
        /// </summary>
        private static List<PaperSectionType> ExtractSectionSequence(
            List<EnhancedParagraphAnalysis> analyses)
        {
            // Each type is held once, in the order it was first seen.
            var sequence = new List<PaperSectionType>();
            // Only non-Unknown paragraphs update lastContext, so Unknown paragraphs inside a run
            // do not split it. For example, Body, Unknown, Body is treated as one run and
            // classified once.
            PaperSectionContext? lastContext = null;

            for (int i = 0; i < analyses.Count; i++)
            {
                var ctx = analyses[i].SectionContext;
                // A context that returns after another one (Body, References, Body) starts a new
                // run but adds no new type unless its classification differs.
                if (ctx == lastContext) continue;
                if (ctx == PaperSectionContext.Unknown) continue;

                // A Body run is classified from its first paragraphs as Introduction, Body or
                // Conclusion. A run that opens with the introduction goes on with the body and,
                // when its last paragraphs hold one, the conclusion.
                var type = MapContextToType(ctx, analyses, i);
                var types = type == PaperSectionType.Introduction
                    ? new[] { type, PaperSectionType.Body, DetermineBodySubType(analyses, i, lookForIntroduction: false) }
                    : new[] { type };
                // The filter is evaluated lazily as sequence grows, so in {Introduction, Body,
                // Body} the second Body is skipped after the first one is added.
                foreach (var t in types.Where(t => !sequence.Contains(t)))
                {
                    sequence.Add(t);
                }
                lastContext = ctx;
            }

            return sequence;
        }

        /// <summary>
        /// Body paragraphs are subclassified from their own index. Any other context, including
        /// Unknown, falls back to Body.
        /// </summary>
        private static PaperSectionType MapContextToType(
            PaperSectionContext ctx,
            List<EnhancedParagraphAnalysis> analyses,
            int index)
        {
            return ctx switch
            {
                PaperSectionContext.Cover => PaperSectionType.Cover,
                PaperSectionContext.Declaration => PaperSectionType.Declaration,
                PaperSectionContext.AbstractChinese => PaperSectionType.AbstractChinese,
                PaperSectionContext.AbstractEnglish => PaperSectionType.AbstractEnglish,
                PaperSectionContext.TableOfContents => PaperSectionType.TableOfContents,
                PaperSectionContext.Body => DetermineBodySubType(analyses, index),
                PaperSectionContext.References => PaperSectionType.References,
                PaperSectionContext.Appendix => PaperSectionType.Appendix,
                PaperSectionContext.Acknowledgment => PaperSectionType.Acknowledgment,
                _ => PaperSectionType.Body
            };
        }

        /// <summary>
        /// 在正文上下文中进一步区分：绪论/正文/结论
        /// 在 Body 类型内判断具体子类型（简化版，不依赖标题样式）
        /// </summary>
        private static PaperSectionType DetermineBodySubType(
            List<EnhancedParagraphAnalysis> analyses, int index, bool lookForIntroduction = true)
        {
            // 向前看 3 个段落，若包含"绪论/引言/第一章"，判为绪论
            for (int j = index; lookForIntroduction && j < Math.Min(index + 3, analyses.Count); j++)
            {
                // Only the paragraph at index and the next two are scanned. Both 第一章 and 第1章
                // match, and whitespace between the two characters of 绪论 or 引言 is allowed.
                var text = analyses[j].Text.Trim();
                if (Regex.IsMatch(text, @"绪\s*论|引\s*言|第[一1]章"))
                    return PaperSectionType.Introduction;
            }

            // 向后找 Body 区间的最后一个段落
            int bodyEnd = index;
            // The forward scan stops at the first non-Body paragraph, Unknown included. If the
            // paragraph at index is not Body itself, bodyEnd stays at index.
            for (int j = index; j < analyses.Count; j++)
            {
                if (analyses[j].SectionContext != PaperSectionContext.Body) break;
                bodyEnd = j;
            }

            // 检查最后几个段落中是否有结论文字（最后4个段落）
            for (int j = Math.Max(index, bodyEnd - 3); j <= bodyEnd; j++)
            {
                if (j >= 0 && j < analyses.Count)
                {
                    // Example: for a Body run from 10 to 20, paragraphs 10–12 are checked for
                    // introduction words and 17–20 for conclusion words. A run shorter than four
                    // paragraphs is checked from index onward.
                    var text = analyses[j].Text.Trim();
                    if (Regex.IsMatch(text, @"结\s*论|总结与展望|结论与展望"))
                        return PaperSectionType.Conclusion;
                }
            }

            // Reached when neither scan matches; when both would match, the introduction check
            // returns first.
            return PaperSectionType.Body;
        }

        /// <summary>
        /// 检查前辅文顺序（封面→声明→摘要→目录→正文）
        /// </summary>
        private static void CheckFrontMatterOrder(
            List<EnhancedParagraphAnalysis> analyses,
            List<SectionDefinition> expectedSections,
            StructureValidationResult result)
        {
            var frontMatterTypes = new[]
            {
                PaperSectionType.Cover,
                PaperSectionType.Declaration,
                PaperSectionType.AbstractChinese,
                PaperSectionType.AbstractEnglish,
                PaperSectionType.TableOfContents,
            };

            PaperSectionType? lastFrontType = null;
            var frontExpected = expectedSections
                .Where(s => frontMatterTypes.Contains(s.Type))
                .OrderBy(s => s.Order)
                .ToList();

            // The scan stops at the first paragraph that maps outside front matter, and an Unknown
            // paragraph maps to Body, so it ends the scan too.
            for (int i = 0; i < analyses.Count; i++)
            {
                var ctx = analyses[i].SectionContext;
                var mapped = MapContextToType(ctx, analyses, i);

                if (!frontMatterTypes.Contains(mapped)) break;

                // Orders are compared only when the type changes, so returning to an earlier type
                // (A, B, A) is compared again.
                if (lastFrontType != null && mapped != lastFrontType)
                {
                    // A type missing from the spec gets order 0. It is flagged when it follows any
                    // section with a positive order, and nothing that follows it is flagged.
                    var lastExpectedOrder = frontExpected
                        .FirstOrDefault(d => d.Type == lastFrontType)?.Order ?? 0;
                    var currentExpectedOrder = frontExpected
                        .FirstOrDefault(d => d.Type == mapped)?.Order ?? 0;

                    if (currentExpectedOrder < lastExpectedOrder)
                    {
                        // Here ParagraphIndex is the paragraph where the type switch happens, not
                        // the first paragraph of that type.
                        result.OrderIssues.Add(new SectionOrderIssue
                        {
                            ExpectedSection = GetSectionDisplayName(expectedSections, lastFrontType.Value),
                            ActualSection = GetSectionDisplayName(expectedSections, mapped),
                            ParagraphIndex = i,
                            Description = $"前辅文顺序异常：{GetSectionDisplayName(expectedSections, mapped)}" +
                                          $"顺序不符合规范"
                        });
                    }
                }
                lastFrontType = mapped;
            }
        }

        /// <summary>
        /// Returns the first position in the Order-sorted list, so when types repeat only the
        /// earliest counts; returns -1 when the type is absent.
        /// </summary>
        private static int FindIndexInExpected(
            List<SectionDefinition> sections, PaperSectionType type)
        {
            for (int i = 0; i < sections.Count; i++)
            {
                if (sections[i].Type == type) return i;
            }
            return -1;
        }

        private static int FindFirstParagraphOfType(
            List<EnhancedParagraphAnalysis> analyses, PaperSectionType type)
        {
            for (int i = 0; i < analyses.Count; i++)
            {
                // Each paragraph is classified from its own position, so a Body paragraph in
                // mid-run may map differently from how its run was classified in
                // ExtractSectionSequence; returns -1 when nothing maps to the type.
                if (MapContextToType(analyses[i].SectionContext, analyses, i) == type)
                    return i;
            }
            return -1;
        }

        private static string GetSectionDisplayName(
            List<SectionDefinition> sections, PaperSectionType type)
        {
            // Falls back to the enum name when the spec has no entry for the type.
            return sections.FirstOrDefault(s => s.Type == type)?.DisplayName
                   ?? type.ToString();
        }
    }

    /// <summary>
    /// 论文结构顺序校验结果
    /// </summary>
    public class StructureValidationResult
    {
        /// <summary>
        /// Derived on each read, so later additions to either list change it.
        /// </summary>
        public bool IsValid => MissingRequired.Count == 0 && OrderIssues.Count == 0;
        public List<string> MissingRequired { get; set; } = new();
        public List<SectionOrderIssue> OrderIssues { get; set; } = new();
    }

    /// <summary>
    /// 结构顺序问题
    /// </summary>
    public class SectionOrderIssue
    {
        public string ExpectedSection { get; set; } = string.Empty;
        public string ActualSection { get; set; } = string.Empty;
        /// <summary>
        /// Index into the analyses list, or -1 when FindFirstParagraphOfType finds no matching
        /// paragraph.
        /// </summary>
        public int ParagraphIndex { get; set; }
        public string Description { get; set; } = string.Empty;
    }
}
