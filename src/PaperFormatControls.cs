/*
 * Holds two data models used inside the assistant: ParagraphInfo describes one paragraph's text,
 * position and style, and derives from its style ID whether it is a heading; ReviewResult carries
 * one paragraph's review outcome.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 段落信息模型（内部使用，供 Markdown 文档结构解析使用）
    /// </summary>
    public class ParagraphInfo
    {
        public int Index { get; set; }
        public string Text { get; set; } = "";
        public string ParagraphId { get; set; } = "";
        public string StyleId { get; set; } = "Normal";
        /// <summary>
        /// Starts at -1, so a paragraph that has not been matched to a Word paragraph can be told
        /// apart from index 0.
        /// </summary>
        public int WordDocumentIndex { get; set; } = -1;
        public int PageNumber { get; set; } = 0;
        public string ParagraphType { get; set; } = "Normal";
        /// <summary>
        /// True when StyleId starts with "Heading" in any letter case, is exactly "Title" or
        /// "Subtitle", starts with "标题", or is a single digit 1 to 9; for example "heading2" and
        /// "3" match, while "10" and "Normal" do not. A null StyleId gives false.
        /// </summary>
        public bool IsHeading =>
            StyleId != null && (
                StyleId.StartsWith("Heading") ||
                StyleId.ToLower().StartsWith("heading") ||
                StyleId == "Title" ||
                StyleId == "Subtitle" ||
                StyleId.StartsWith("标题") ||
                System.Text.RegularExpressions.Regex.IsMatch(StyleId, @"^[1-9]$"));
        /// <summary>
        /// Set apart from IsHeading; nothing here derives the level from StyleId or keeps the two
        /// in step.
        /// </summary>
        public int HeadingLevel { get; set; } = 0;
        public bool IsHeadingByContent { get; set; } = false;
    }

    /// <summary>
    /// 审查结果（内部使用，供 ResolveComment/InsertWordComment 使用）
    /// </summary>
    public class ReviewResult
    {
        public int ParagraphIndex { get; set; }
        public string OriginalText { get; set; } = "";
        public string Comment { get; set; } = "";
        public string TeacherName { get; set; } = "";
        public string IssueType { get; set; } = "";
        public int PageNumber { get; set; } = 0;
        public bool HasIssues { get; set; }
        public bool IsCodeParagraph { get; set; }
        public int TokensUsed { get; set; }
    }
}
