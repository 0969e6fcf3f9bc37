/*
 * Classifies the paragraphs of an academic paper, in Chinese or English, as headings, special
 * sections, figure or table captions, notes or reference entries, using regular expressions,
 * keyword lists and style ids. AnalyzeAllParagraphs runs AnalyzeParagraph on each input paragraph
 * in order. AnalyzeParagraph combines IsHeading, GetHeadingLevel, DetectParagraphType and the
 * special-heading checks into an EnhancedParagraphInfo and logs the outcome through the injected
 * callback. The resulting list feeds BuildPaperStructureSummary, which renders an indented
 * outline, and the lookup helpers that return headings or the nearest heading at or before an
 * index. The static checks read only static readonly tables and constants, so they keep no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services
{
    public class SpecificationInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string Version { get; set; }
        public string FilePath { get; set; }
        public bool IsLoaded { get; set; }
    }

    public class ParagraphAnalyzer
    {
        /// <summary>
        /// Tried in order by IsHeadingByContent and IsHeadingByContentWithHistory, stopping at the
        /// first match; every pattern is anchored at both ends. Each numbered form requires the
        /// title to begin with a CJK character or a Latin letter, so "1 2024" is rejected. In the
        /// first pattern the (?!\.) lookahead rejects "1. 绪论": backtracking the digits cannot help
        /// because the next character is then a digit, not whitespace.
        /// </summary>
        private static readonly Regex[] HeadingPatterns = new[]
        {
            // 学术论文标题常见格式
            new Regex(@"^(?<num>\d+)(?!\.)[\s\u3000]+(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"), // 1 绪论 (纯数字+空格+标题文字)
            new Regex(@"^(?<num>\d+\.\d+(\.\d+)?)\s+(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"), // 1.1 绪论 或 1.1.1 绪论
            new Regex(@"^(?<num>\d+\.\d+\.\d+)\s+(?<title>[\u4e00-\u9fa5a-zA-Z]+.*)$"), // 3.2.1 方法
            new Regex(@"^[一二三四五六七八九十]+[、.]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"), // 一、 绪论 或 一.绪论
            new Regex(@"^[一二三四五六七八九十]+[、.]\s*\d+\.\d+\s*([\u4e00-\u9fa5a-zA-Z]+.*)$", RegexOptions.IgnoreCase), // 一、1.1 绪论
            new Regex(@"^[（\(]\d+[）\)]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"), // （1）绪论
            new Regex(@"^[（\(][一二三四五六七八九十]+[）\)]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"), // （一）绪论
            new Regex(@"^第[一二三四五六七八九十\d]+[章章节节节]\s*([\u4e00-\u9fa5a-zA-Z]+.*)$"), // 第一章 绪论
            new Regex(@"^(Chapter|Section|Part)\s+\d+\s*[:\.\-]?\s*([\u4e00-\u9fa5a-zA-Z]+.*)$", RegexOptions.IgnoreCase), // Chapter 1 Introduction
        };

        /// <summary>
        /// IsHeadingByContent tests these as ordinal prefixes of the trimmed text, while
        /// IsSpecialHeading tests them as substrings anywhere in it. Under the substring test,
        /// short entries such as "Title" or "Received" mark any paragraph that contains them.
        /// </summary>
        private static readonly string[] SpecialHeadingKeywords = new[]
        {
            "摘要", "摘  要", "中文摘要", "Abstract", "ABSTRACT", "英文摘要",
            "参考文献", "References", "REFERENCE", "REFERENCES", "参考文献:", "参考文献 ", "引用文献", "文 献",
            "关键词", "Keywords", "KEYWORDS", "Keyword", "关键字", "索引词",
            "致谢", "致 谢", "Acknowledgement", "ACKNOWLEDGEMENT", "Acknowledgments", "致谢辞",
            "声明", "Statement", "STATEMENT", "原创性声明", "学位论文原创性声明",
            "目录", "Table of Contents", "CONTENTS", "目 录",
            "附录", "Appendix", "APPENDIX", "APPENDICES", "附 录",
            "作者简介", "Author Info", "作者信息", "Author Information",
            "English Title", "Title",
            "基金项目", "Funding", "支持项目",
            "投稿日期", "Received", "Accepted", "Published"
        };

        // 表题/图题识别：中英文正则
        // 表题关键词：表 1、Table 1、表1.1、表 1-1、表格 1
        // 图题关键词：图 1、Figure 1、Fig.1、图 1.1、图 1-1
        // 如果没有数字，就不去判断
        private static readonly Regex FigureCaptionRx = new Regex(
            @"^(?:图表?|图片|Fig(?:ure)?\.?)\s*(?:\d+(?:[\-－—.．_]\s*\d+)*|[一二三四五六七八九十百千]+(?=[\s\u3000:：、，。（()·\-－—.．]|$))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Same numbering rules as FigureCaptionRx, with 附表, 表, 表格, Tab, Tab. or Table as the
        /// leading word, for example "附表 2 样本统计" or "Table 3.1 Results".
        /// </summary>
        private static readonly Regex TableCaptionRx = new Regex(
            @"^(?:附表|表格?|Tab(?:le)?\.?)\s*(?:\d+(?:[\-－—.．_]\s*\d+)*|[一二三四五六七八九十百千]+(?=[\s\u3000:：、，。（()·\-－—.．]|$))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 资料来源/注释：允许独立成段（"注：…"、"Note：…"、"资料来源…"）
        private static readonly Regex CaptionNoteRx = new Regex(
            @"^(?:注|备注|说明)\s*[：:]|^(?:数据来源|资料来源|出处)|(?:\b(?:Notes?|Source)\b\s*[：:])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // 题注单独占一段；超过该字符数视为正文/分析段落而非题注
        private const int CaptionMaxLen = 120;

        // 表达式中数字部分：支持 1、1.1、1-1、1—1、1.1.1
        private const string Num = @"(?:\d+(?:[\-－—.．_]\s*\d+)*|[一二三四五六七八九十百千]+(?=[\s\u3000:：、，。（()·\-－—.．]|$))";

        public enum CaptionKind
        {
            None,
            Figure,
            Table,
            Note
        }

        /// <summary>
        /// Never null: the constructor substitutes a no-op, so logging calls need no null check.
        /// </summary>
        private readonly Action<string> _log;

        public ParagraphAnalyzer(Action<string> log = null)
        {
            _log = log ?? (msg => { });
        }

        /// <summary>
        /// A matching style id alone makes the paragraph a heading, whatever its text: ids starting
        /// with "Heading" in any case, exactly "Title" or "Subtitle", starting with "标题", or a
        /// single digit 1–9. Otherwise the decision falls through to the text rules.
        /// </summary>
        public static bool IsHeading(string text, string styleId = null)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            var trimmed = text.Trim();

            // 检查样式
            if (!string.IsNullOrEmpty(styleId))
            {
                if (styleId.StartsWith("Heading") || styleId.ToLower().StartsWith("heading") || 
                    styleId == "Title" || styleId == "Subtitle")
                {
                    return true;
                }

                if (styleId.StartsWith("标题"))
                {
                    return true;
                }

                if (Regex.IsMatch(styleId, @"^[1-9]$"))
                {
                    return true;
                }
            }

            return IsHeadingByContent(trimmed);
        }

        public static bool IsHeadingByContent(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            var trimmed = text.Trim();

            // Paragraphs over 60 characters after trimming are treated as body text without trying
            // any pattern.
            if (trimmed.Length > 60) return false;

            // 排除明显的参考文献格式
            if (trimmed.Contains("——") || trimmed.Contains("—"))
            {
                return false;
            }

            foreach (var pattern in HeadingPatterns)
            {
                if (pattern.IsMatch(trimmed))
                {
                    return true;
                }
            }

            // Keywords match only at the start of the trimmed line, as in "附录A" or "Acknowledgements".
            foreach (var keyword in SpecialHeadingKeywords)
            {
                if (trimmed.StartsWith(keyword, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The checks run in a fixed order and the first hit wins, so text containing both 摘要 and
        /// 关键词 is typed 摘要. Substring checks apply to the Chinese words and whole-text,
        /// case-insensitive equality to the English ones. Any other non-blank text returns "其他特殊章节"
        /// rather than null.
        /// </summary>
        public static string GetSpecialHeadingType(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var trimmed = text.Trim();

            if (trimmed.Contains("摘要") || trimmed.Equals("Abstract", StringComparison.OrdinalIgnoreCase))
                return "摘要";
            if (trimmed.Contains("关键词") || trimmed.Equals("Keywords", StringComparison.OrdinalIgnoreCase))
                return "关键词";
            if (trimmed.Contains("参考文献") || trimmed.Equals("References", StringComparison.OrdinalIgnoreCase))
                return "参考文献";
            if (trimmed.Contains("致谢"))
                return "致谢";
            if (trimmed.Contains("声明") || trimmed.Contains("原创性"))
                return "声明";
            if (trimmed.Contains("附录") || trimmed.Equals("Appendix", StringComparison.OrdinalIgnoreCase))
                return "附录";
            if (trimmed.Contains("作者简介") || trimmed.Contains("作者信息"))
                return "作者简介";
            if (trimmed.Contains("目录"))
                return "目录";
            
            return "其他特殊章节";
        }

        /// <summary>
        /// The order decides ambiguous cases: "第二章 方法" → 1, "3.2.1 方法" → 3, "3.2 方法" → 2, "1 绪论" →
        /// 1, "一、绪论" → 1, "第一节" → 2, "Chapter 4" → 1. Text that was a heading only through its
        /// style, such as "Introduction" styled Heading 1, gets 0.
        /// </summary>
        public static int GetHeadingLevel(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;

            var trimmed = text.Trim();

            if (Regex.IsMatch(trimmed, @"^第[一二三四五六七八九十\d]+章")) return 1;
            if (Regex.IsMatch(trimmed, @"^\d+\.\d+\.\d+\s")) return 3;
            if (Regex.IsMatch(trimmed, @"^\d+\.\d+\s")) return 2;
            
            // 匹配一级标题：数字后面直接跟空格，且没有点号
            if (Regex.IsMatch(trimmed, @"^\d+\s") && !Regex.IsMatch(trimmed, @"^\d+\.\s"))
            {
                // 检查数字后面是否直接跟空格，没有点号
                var numberMatch = Regex.Match(trimmed, @"^(\d+)(\.?)\s");
                if (numberMatch.Success && string.IsNullOrEmpty(numberMatch.Groups[2].Value))
                {
                    return 1; // 一级标题，如 "1 绪论"
                }
            }
            if (Regex.IsMatch(trimmed, @"^[一二三四五六七八九十]+[、.]")) return 1;
            if (Regex.IsMatch(trimmed, @"^第[一二三四五六七八九十\d]+节")) return 2;
            if (Regex.IsMatch(trimmed, @"^(Chapter|Section|Part)\s+\d+", RegexOptions.IgnoreCase)) return 1;

            return 0;
        }

        public static string GetHeadingPrefix(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            var trimmed = text.Trim();
            // Only dotted prefixes with two or three parts are returned: "3.2.1 方法" gives "3.2.1",
            // while "1 绪论" and "第一章" give null.
            var match = Regex.Match(trimmed, @"^(\d+\.\d+(?:\.\d+)?)");
            
            return match.Success ? match.Groups[1].Value : null;
        }

        public static bool IsSpecialHeading(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            foreach (var keyword in SpecialHeadingKeywords)
            {
                if (text.Trim().Contains(keyword))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The first four copied fields are read without null checks, so para must not be null.
        /// IsSpecialHeading is computed independently of IsHeading, so a paragraph can be a special
        /// heading without being a heading, and vice versa.
        /// </summary>
        public EnhancedParagraphInfo AnalyzeParagraph(ParagraphInfo para, List<ParagraphInfo> allParagraphs, int index)
        {
            var result = new EnhancedParagraphInfo
            {
                Index = para.Index,
                Text = para.Text,
                PageNumber = para.PageNumber,
                StyleId = para.StyleId,
                OriginalParagraphType = para.ParagraphType,
                OriginalIsHeading = para.IsHeading
            };

            result.IsHeading = IsHeading(para.Text, para.StyleId);

            if (result.IsHeading)
            {
                result.HeadingLevel = GetHeadingLevel(para.Text);
            }

            // A type already set on the input, other than empty or "Normal", is kept; only unset
            // or Normal paragraphs are re-detected as Caption, References or Normal.
            if (string.IsNullOrEmpty(para.ParagraphType) || para.ParagraphType == "Normal")
            {
                result.ParagraphType = DetectParagraphType(para.Text);
            }
            else
            {
                result.ParagraphType = para.ParagraphType;
            }

            if (IsSpecialHeading(para.Text))
            {
                result.IsSpecialHeading = true;
                result.SpecialHeadingType = GetSpecialHeadingType(para.Text);
            }

            // The preview is at most the first 20 characters of the text, so a 5-character
            // paragraph is logged whole, followed by "...".
            _log($"段落分析: '{para.Text.Substring(0, Math.Min(20, para.Text.Length))}...' -> " +
                $"IsHeading={result.IsHeading}, Level={result.HeadingLevel}, Type={result.ParagraphType}");

            return result;
        }

        public List<EnhancedParagraphInfo> AnalyzeAllParagraphs(List<ParagraphInfo> paragraphs)
        {
            var results = new List<EnhancedParagraphInfo>();

            for (int i = 0; i < paragraphs.Count; i++)
            {
                var analyzed = AnalyzeParagraph(paragraphs[i], paragraphs, i);
                results.Add(analyzed);
            }

            _log($"段落分析完成: 共 {results.Count} 个段落，" +
                $"识别标题 {results.Count(r => r.IsHeading)} 个，" +
                $"特殊标题 {results.Count(r => r.IsSpecialHeading)} 个");

            return results;
        }

        /// <summary>
        /// Unlike the static overload, this adds a fallback for short keyword-bearing lines, and
        /// each call starts with an empty set of checked indices.
        /// </summary>
        public bool IsHeadingByContent(string text, int index, List<ParagraphInfo> allParagraphs)
        {
            return IsHeadingByContentWithHistory(text, index, allParagraphs, new HashSet<int>());
        }

        private bool IsHeadingByContentWithHistory(string text, int index, List<ParagraphInfo> allParagraphs, HashSet<int> checkedIndices)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;

            var trimmed = text.Trim();

            // The em-dash exclusion of the static version is not applied on this path.
            if (trimmed.Length > 60) return false;

            foreach (var pattern in HeadingPatterns)
            {
                if (pattern.IsMatch(trimmed))
                {
                    _log($"标题匹配成功: '{trimmed}' 匹配模式 {pattern}");
                    return true;
                }
            }

            if (IsSpecialHeading(trimmed))
            {
                return true;
            }

            // 索引大于5且文本较短时，可能是单独成段的标题
            if (index > 5 && trimmed.Length <= 30 && trimmed.Length >= 2)
            {
                // 排除以句号或冒号结尾的句子
                if (!trimmed.EndsWith("。") && !trimmed.EndsWith("：") && !trimmed.EndsWith(":"))
                {
                    // 检查是否已经检查过这个索引
                    if (checkedIndices.Contains(index)) return false;
                    checkedIndices.Add(index);

                    // 检查是否包含常见的标题关键词
                    var headingKeywords = new[] { "绪论", "引言", "背景", "现状", "分析", "方法", "实验", "结果", "讨论", "结论", "总结", "概述", "理论", "研究" };
                    foreach (var keyword in headingKeywords)
                    {
                        if (trimmed.Contains(keyword))
                        {
                            _log($"短文本标题检测: '{trimmed}' 包含关键词 '{keyword}'");
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike GetHeadingLevel, this also maps some special sections to level 1 and ignores
        /// "Chapter/Section/Part" forms. The two-part check runs first, but "1.1.1 x" cannot match
        /// it, because after "1.1" comes a dot rather than whitespace.
        /// </summary>
        public int DetermineHeadingLevel(string text)
        {
            var trimmed = text.Trim();

            // 二级标题：数字 + 一个点 + 数字
            if (Regex.IsMatch(trimmed, @"^\d+\.\d+\s+")) return 2;
            // 三级标题：数字 + 两个点 + 数字
            if (Regex.IsMatch(trimmed, @"^\d+\.\d+\.\d+\s+")) return 3;
            if (Regex.IsMatch(trimmed, @"^第[一二三四五六七八九十\d]+章")) return 1;
            
            // 一级标题：数字后面直接跟空格，没有点号
            if (Regex.IsMatch(trimmed, @"^\d+\s+") && !Regex.IsMatch(trimmed, @"^\d+\.\s"))
            {
                var numberMatch = Regex.Match(trimmed, @"^(\d+)(\.)?\s");
                if (numberMatch.Success && string.IsNullOrEmpty(numberMatch.Groups[2].Value))
                {
                    return 1; // 一级标题，如 "1 绪论"
                }
                // 如果有点号，不应该是一级标题
                else if (!string.IsNullOrEmpty(numberMatch.Groups[2].Value))
                {
                    return 0; // 不是标题
                }
            }
            if (Regex.IsMatch(trimmed, @"^[一二三四五六七八九十]+[、.]")) return 1;
            if (Regex.IsMatch(trimmed, @"^第[一二三四五六七八九十\d]+节")) return 2;

            // For any non-blank text GetSpecialHeadingType returns a value, so only the listed
            // types decide here: "参考文献" → 1, while "摘要" or "关键词" fall through to 0.
            var specialType = GetSpecialHeadingType(trimmed);
            if (specialType != null)
            {
                if (specialType == "参考文献" || specialType == "致谢" || specialType == "声明" || 
                    specialType == "附录" || specialType == "目录")
                {
                    return 1;
                }
            }

            return 0;
        }

        public string DetectParagraphType(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "Normal";
            var trimmed = text.Trim();
            // Caption detection wins over the reference-entry test, so "[1] 注：…" is classed as
            // Caption.
            if (DetectCaptionKind(trimmed) != CaptionKind.None) return "Caption";
            // 参考文献条目：如 [1] 作者…
            if (Regex.IsMatch(trimmed, @"^\[\d+\]")) return "References";
            return "Normal";
        }

        /// <summary>
        /// 检测题注/备注类型：None / Figure(图题·图注) / Table(表题·表注) / Note(资料来源·注释)。
        /// 规则：
        ///   1. 备注优先匹配，因为它经常直接用“注：”、“备注：”、“说明：”或“数据来源”“资料来源”开头；
        ///   2. 题注（图表题）独立成段，长度 ≤ CaptionMaxLen；
        ///   3. 若文本是引用图表的正文描述（含句号、以分号结尾，或“图3-1显示/展示/表明/反映/表示…”），被排除（不是题注本身）。
        /// </summary>
        public static CaptionKind DetectCaptionKind(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return CaptionKind.None;
            var trimmed = text.Trim();

            if (CaptionNoteRx.IsMatch(trimmed)) return CaptionKind.Note;
            // Over 120 characters the text is treated as analysis prose, not a caption.
            if (trimmed.Length > CaptionMaxLen) return CaptionKind.None;
            if (IsBodyTextAboutFigureOrTable(trimmed)) return CaptionKind.None;

            // Table is tried before Figure; no single text starts with both, so the order only
            // matters for the shared earlier exclusions.
            if (TableCaptionRx.IsMatch(trimmed)) return CaptionKind.Table;
            if (FigureCaptionRx.IsMatch(trimmed)) return CaptionKind.Figure;
            return CaptionKind.None;
        }

        /// <summary>
        /// 判断文本段落是否是引用了图表的正文描述（而不是题注）。
        /// 题注：如 “图 1 总体效果对比”
        /// 正文描述：如 “图 1 展示了总体效果对比”
        /// </summary>
        public static bool IsBodyTextAboutFigureOrTable(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            var trimmed = text.Trim();

            // 如果包含句号，或者以分号结尾，就认为是正文
            if (trimmed.Contains('。') || trimmed.EndsWith("；") || trimmed.EndsWith(";"))
            {
                return true;
            }

            // 检查是否包含 “图3-1/表3-1”+“展示/表明/显示/反映/呈现/描述/给出/列出/归纳…”
            if (Regex.IsMatch(trimmed, @"[图表](?:\s*\d+(?:[\.\-]\d+)?)\s*(?:展示|说明|表明|显示|表示|反映|呈现|描述|给出|列出|归纳|总结|对比|示意|列举|统计|记录|汇总|揭示|阐述)"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Heading lines are indented two spaces per level below 1 and tagged with their level.
        /// Level 0, from a style-only heading, gets no indent, and level 3 gets four spaces. Body
        /// lines are cut to 80 characters plus "…".
        /// </summary>
        public string BuildPaperStructureSummary(List<EnhancedParagraphInfo> analyzedParagraphs)
        {
            var summary = new StringBuilder();
            int currentLength = 0;

            foreach (var para in analyzedParagraphs)
            {
                if (para.IsHeading)
                {
                    var prefix = new string(' ', Math.Max(0, para.HeadingLevel - 1) * 2);
                    var headingLine = $"{prefix}【{para.HeadingLevel}级标题】{para.Text}";
                    summary.AppendLine(headingLine);
                    // The running count adds each line's visible text but not the two-space body
                    // indent or the line breaks, so the output can be somewhat longer than the
                    // count.
                    currentLength += headingLine.Length;
                }
                else
                {
                    var shortText = (para.Text ?? "") ;
                    shortText = shortText.Length > 80 ? shortText.Substring(0, 80) + "…" : shortText;
                    summary.AppendLine($"  {shortText}");
                    currentLength += shortText.Length;
                }

                // The check runs after appending, so the line that crosses 15000 is still included
                // before the omission marker and the loop stops.
                if (currentLength > 15000)
                {
                    summary.AppendLine("\n[... 论文过长，后续内容已省略 ...]");
                    break;
                }
            }

            return summary.ToString();
        }

        public List<EnhancedParagraphInfo> GetAllHeadings(List<EnhancedParagraphInfo> paragraphs)
        {
            return paragraphs.Where(p => p.IsHeading).ToList();
        }

        public List<EnhancedParagraphInfo> GetHeadingsByLevel(List<EnhancedParagraphInfo> paragraphs, int level)
        {
            return paragraphs.Where(p => p.IsHeading && p.HeadingLevel == level).ToList();
        }

        /// <summary>
        /// Walks backwards from index inclusive, so a heading returns itself. Any heading level
        /// counts, so a level-3 heading is returned as the "chapter" of the paragraphs below it.
        /// index must be below the list count, and a negative index returns null.
        /// </summary>
        public EnhancedParagraphInfo FindChapterForParagraph(List<EnhancedParagraphInfo> paragraphs, int index)
        {
            for (int i = index; i >= 0; i--)
            {
                if (paragraphs[i].IsHeading)
                {
                    return paragraphs[i];
                }
            }
            return null;
        }

        /// <summary>
        /// With no heading at or before index, the result is (0, index). Otherwise the heading's
        /// position is its first occurrence by reference: headings at 10 and index 14 give (10, 4),
        /// and a heading passed as index gives offset 0.
        /// </summary>
        public (int chapterIndex, int positionInChapter) GetPositionInChapter(
            List<EnhancedParagraphInfo> paragraphs, int index)
        {
            var chapter = FindChapterForParagraph(paragraphs, index);
            if (chapter == null)
            {
                return (0, index);
            }

            int chapterIndex = paragraphs.IndexOf(chapter);
            int positionInChapter = index - chapterIndex;

            return (chapterIndex, positionInChapter);
        }
    }

    /// <summary>
    /// Original* properties keep the input's values, while IsHeading, HeadingLevel and
    /// ParagraphType hold the analyzer's recomputed results. SpecialHeadingType stays "" unless
    /// IsSpecialHeading is set.
    /// </summary>
    public class EnhancedParagraphInfo
    {
        public int Index { get; set; }
        public string Text { get; set; } = "";
        public int PageNumber { get; set; }
        public string StyleId { get; set; } = "Normal";
        public string OriginalParagraphType { get; set; } = "Normal";
        public bool OriginalIsHeading { get; set; }
        public bool IsHeading { get; set; }
        public int HeadingLevel { get; set; }
        public string ParagraphType { get; set; } = "Normal";
        public bool IsSpecialHeading { get; set; }
        public string SpecialHeadingType { get; set; } = "";
    }
}
