/*
 * Paragraph spacing, line spacing and indent settings that PaperFormatSpecification.ResolveStyle
 * reads by style key. SpacingBeforeLines counts lines rather than points. For heading1 to heading5
 * and the reference title it replaces the fixed spacing-before value, converted as lines × font
 * size × 1.2. Indents are counted in characters.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models
{
    public class ParagraphSpecCollection
    {
        public double BodySpacingBefore { get; set; } = 0;

        public double BodySpacingAfter { get; set; } = 0;

        /// <summary>
        /// Type and value work as a pair: Multiple with 1.5 means one-and-a-half spacing.
        /// ResolveStyle uses Single with 1 for equations, captions and notes instead.
        /// </summary>
        public string BodyLineSpacingType { get; set; } = "Multiple";
        public double BodyLineSpacingValue { get; set; } = 1.5;
        public double BodyFirstLineIndent { get; set; } = 2;

        public double ChapterTitleSpacingBefore { get; set; } = 24;
        public double ChapterTitleSpacingAfter { get; set; } = 18;

        public double SectionTitleSpacingBefore { get; set; } = 12;
        public double SectionTitleSpacingAfter { get; set; } = 6;

        public double SubSectionTitleSpacingBefore { get; set; } = 6;
        public double SubSectionTitleSpacingAfter { get; set; } = 6;

        /// <summary>
        /// 0 turns the hanging indent off, and abstracts use BodyFirstLineIndent instead. Only
        /// positive values are applied.
        /// </summary>
        public double AbstractHangingIndentChars { get; set; } = 0;

        public string ReferenceLineSpacingType { get; set; } = "Multiple";
        public double ReferenceLineSpacingValue { get; set; } = 1.25;
        /// <summary>
        /// Applied only when positive. Otherwise reference items get no indent at all from
        /// ResolveStyle.
        /// </summary>
        public double ReferencesHangingIndentChars { get; set; } = 0;

        // 按样式键配置的段前行数与段前分页
        public Dictionary<string, double> SpacingBeforeLines { get; set; } = new Dictionary<string, double>();
        /// <summary>
        /// Applied after every other rule in ResolveStyle, so an entry here wins for its key. Keys
        /// match exactly, since the dictionary uses the default comparer.
        /// </summary>
        public Dictionary<string, bool> PageBreakStyles { get; set; } = new Dictionary<string, bool>();

        /// <summary>一级标题首行缩进字符数</summary>
        public double Heading1FirstLineIndentChars { get; set; }

        /// <summary>二级标题首行缩进字符数</summary>
        public double Heading2FirstLineIndentChars { get; set; }

        /// <summary>三级标题首行缩进字符数</summary>
        public double Heading3FirstLineIndentChars { get; set; }

        /// <summary>四级标题首行缩进字符数</summary>
        public double Heading4FirstLineIndentChars { get; set; }

        /// <summary>五级标题首行缩进字符数</summary>
        public double Heading5FirstLineIndentChars { get; set; }

        /// <summary>一级标题左缩进字符数</summary>
        public double Heading1LeftIndentChars { get; set; }

        /// <summary>二级标题左缩进字符数</summary>
        public double Heading2LeftIndentChars { get; set; }


        /// <summary>三级标题左缩进字符数</summary>
        public double Heading3LeftIndentChars { get; set; }

        /// <summary>四级标题左缩进字符数</summary>
        public double Heading4LeftIndentChars { get; set; }

        /// <summary>五级标题左缩进字符数</summary>
        public double Heading5LeftIndentChars { get; set; }

        /// <summary>取各级标题首行缩进字符数</summary>
        public double GetHeadingFirstLineIndentChars(string styleKey)
        {
            // Keys other than heading1 to heading5 get 0. The indent properties have no
            // initializers, so they also start at 0.
            return styleKey switch
            {
                "heading1" => Heading1FirstLineIndentChars,
                "heading2" => Heading2FirstLineIndentChars,
                "heading3" => Heading3FirstLineIndentChars,
                "heading4" => Heading4FirstLineIndentChars,
                "heading5" => Heading5FirstLineIndentChars,
                _ => 0
            };
        }

        /// <summary>取各级标题左缩进字符数</summary>
        public double GetHeadingLeftIndentChars(string styleKey)
        {
            return styleKey switch
            {
                "heading1" => Heading1LeftIndentChars,
                "heading2" => Heading2LeftIndentChars,
                "heading3" => Heading3LeftIndentChars,
                "heading4" => Heading4LeftIndentChars,
                "heading5" => Heading5LeftIndentChars,
                _ => 0
            };
        }
    }
}
