/*
 * Plain settings for a format's abstract and reference list. Every property starts at a default,
 * so a new instance can be used as is. Word and keyword limits come as min/max pairs, and
 * RequiredElements begins with four entries.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models
{
    /// <summary>摘要配置</summary>
    public class AbstractSpec
    {
        public int ChineseMinWords { get; set; } = 500;
        public int ChineseMaxWords { get; set; } = 800;
        public bool RequireEnglishAbstract { get; set; } = true;
        public bool EnglishAbstractWithTitle { get; set; } = true;
        public int KeywordsMin { get; set; } = 3;
        public int KeywordsMax { get; set; } = 8;
        /// <summary>
        /// The default separator is the full-width semicolon, not the ASCII one.
        /// </summary>
        public string KeywordsSeparator { get; set; } = "；";
        public List<string> RequiredElements { get; set; } = new() { "研究目的", "研究方法", "研究结果", "结论" };
        public bool AllowMultipleParagraphs { get; set; } = false;
        public string AffiliationCn { get; set; } = "";
        public string AffiliationEn { get; set; } = "";
    }

    /// <summary>参考文献配置</summary>
    public class ReferenceSpec
    {
        public int MinCount { get; set; } = 40;
        /// <summary>
        /// Ratios are held as fractions, not percentages: 0.33 of the default 40 references is
        /// 13.2.
        /// </summary>
        public double ForeignMinRatio { get; set; } = 0.33;
        public string FormatStandard { get; set; } = "GB/T 7714-2015";
        public string CitationStyle { get; set; } = "Superscript";
        /// <summary>正文引用角标字号（磅），默认 9pt（小五）</summary>
        public double CitationFontSize { get; set; } = 9.0;
        public string NumberOrdering { get; set; } = "ByAppearance";
        public int MaxAuthorsDisplay { get; set; } = 3;
        public double RecentYearsRatio { get; set; } = 0.3;
        public int RecentYearsCount { get; set; } = 5;
        public string NumberingRule { get; set; } = "";
        public string FootnotePolicy { get; set; } = "";
    }
}
