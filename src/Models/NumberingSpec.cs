/*
 * Numbering formats for headings, formulas, figures and tables, held as plain strings with
 * defaults. Nothing in this class interprets them.
 */
namespace AcademicPaperAssistant.Models
{
    public class NumberingSpec
    {
        public string ChapterNumberFormat { get; set; } = "ChineseChapter";
        public string SectionNumberFormat { get; set; } = "1.1";
        public string SubSectionNumberFormat { get; set; } = "1.1.1";
        /// <summary>
        /// Has no initializer, so it starts at 0.
        /// </summary>
        public int TocDepth { get; set; }
        public string FormulaNumbering { get; set; } = "ByChapter";
        /// <summary>
        /// {chapter} and {number} are placeholder tokens inside the template string.
        /// </summary>
        public string FormulaNumberFormat { get; set; } = "({chapter}-{number})";
        public string FigureNumbering { get; set; } = "ByChapter";
        public string FigureNumberFormat { get; set; } = "图{chapter}-{number}";
        public string TableNumbering { get; set; } = "ByChapter";
        public string TableNumberFormat { get; set; } = "表{chapter}-{number}";

        public string Heading4NumberFormat { get; set; } = "(1)";
        public string Heading5NumberFormat { get; set; } = "①";
        /// <summary>编号与题目间隔（如空格 " " / 制表符 "\t" / 无间隔 ""）</summary>
        public string SeparatorAfterNumber { get; set; } = " ";
    }
}
