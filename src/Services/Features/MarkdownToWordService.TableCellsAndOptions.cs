/*
 * Turns Markdown table rows and cell text into Word content, and holds the formatting options for
 * the export. ParseTableRow splits one pipe-delimited row into trimmed cell strings and keeps
 * escaped pipes inside their cell. AddCellTextWithLineBreaks writes a cell's text into a Word
 * paragraph: each <br> tag becomes a line-break run, and each text segment goes through
 * ProcessInlineFormat. RunPropsOrder lists run-property element types in the order OpenXML
 * requires. ExportOptions carries the fonts, sizes, spacing and table settings, with academic
 * defaults.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocxParagraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using DocxRun = DocumentFormat.OpenXml.Wordprocessing.Run;
using DocxText = DocumentFormat.OpenXml.Wordprocessing.Text;
using DocxBreak = DocumentFormat.OpenXml.Wordprocessing.Break;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// Markdown 转 Word 服务 - 生成符合学术规范的 Word 文档
    /// </summary>
    public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
    {
        /// <summary>
        /// Works on one row at a time. For example, "| a | b\|c |" loses its outer pipes, the
        /// escaped pipe is hidden, and the split gives ["a", "b\|c"], with the backslash kept in
        /// the cell. A row that is only "|" gives a single empty cell.
        /// </summary>
        private string[] ParseTableRow(string row)
        {
            string trimmed = row.Trim();
            if (trimmed.StartsWith("|")) trimmed = trimmed.Substring(1);
            if (trimmed.EndsWith("|")) trimmed = trimmed.Substring(0, trimmed.Length - 1);
            // The escaped pipe is swapped for a control-character placeholder before Split so it
            // cannot start a new cell. It is restored as "\|" afterwards.
            trimmed = trimmed.Replace("\\|", "\u0002PIPE\u0002");
            return trimmed.Split('|').Select(c => c.Trim().Replace("\u0002PIPE\u0002", "\\|")).ToArray();
        }

        private void AddCellTextWithLineBreaks(DocxParagraph para, string text)
        {
            // An empty cell still gets one run with the body font and a preserved empty text, so
            // the paragraph is never left without a run.
            if (string.IsNullOrEmpty(text))
            {
                var run0 = para.AppendChild<DocxRun>(new DocxRun());
                ApplyBodyFontToRun(run0);
                run0.AppendChild<DocxText>(new DocxText("") { Space = SpaceProcessingModeValues.Preserve });
                return;
            }
            // Matches <br>, <br/> and <br /> in any letter case. For example, "x<BR/>y" splits
            // into ["x", "y"].
            var parts = System.Text.RegularExpressions.Regex.Split(text, @"<br\s*/?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            for (int i = 0; i < parts.Length; i++)
            {
                // The break run goes before every segment except the first, so n segments give n-1
                // breaks. "<br>" alone gives ["", ""]: one break and no text.
                if (i > 0)
                {
                    var runBreak = para.AppendChild<DocxRun>(new DocxRun());
                    ApplyBodyFontToRun(runBreak);
                    runBreak.AppendChild<DocxBreak>(new DocxBreak());
                }
                // Empty segments add no text, but the breaks around them stay, so "a<br><br>b"
                // keeps two line breaks.
                if (!string.IsNullOrEmpty(parts[i])) ProcessInlineFormat(para, parts[i]);
            }
        }

        /// <summary>Run 和 RunProperties 内元素必须符合 OpenXML 规定的顺序</summary>
        private static readonly Type[] RunPropsOrder = new Type[]
        {
            typeof(RunStyle), typeof(RunFonts), typeof(Bold), typeof(BoldComplexScript), typeof(Italic), typeof(ItalicComplexScript),
            typeof(Caps), typeof(SmallCaps), typeof(Strike), typeof(Outline), typeof(Shadow), typeof(Color),
            typeof(Kern), typeof(FontSize), typeof(FontSizeComplexScript), typeof(Highlight), typeof(Underline), typeof(VerticalTextAlignment)
        };

        /// <summary>
        /// 导出样式选项 - 控制文档格式化参数
        /// </summary>
        public class ExportOptions
        {
            /// <summary>
            /// 图片相对路径的基目录（通常为 Markdown 文件所在目录）。
            /// 相对路径将基于此目录解析，而非进程工作目录，避免点击导出时路径解析失败。
            /// </summary>
            public string BasePath { get; set; }
            public bool FirstLineIndent { get; set; } = true;
            public int IndentCharacters { get; set; } = 2;
            public string LineSpacing { get; set; } = "Single";
            // 段落间距（行）
            public double SpacingBefore { get; set; } = 0.5;
            public double SpacingAfter { get; set; } = 0.5;
            // 各级标题段前段后（行）
            public double Heading1SpacingBefore { get; set; } = 2;
            public double Heading1SpacingAfter { get; set; } = 1;
            public double Heading2SpacingBefore { get; set; } = 1;
            public double Heading2SpacingAfter { get; set; } = 0.5;
            public double Heading3SpacingBefore { get; set; } = 0.5;
            public double Heading3SpacingAfter { get; set; } = 0.5;
            // 标题字体
            public string Heading1FontName { get; set; } = "黑体";
            /// <summary>
            /// The defaults step down 16, 14, 12 across heading levels. Level 3 is the same size as
            /// the body default of 12.
            /// </summary>
            public double Heading1FontSize { get; set; } = 16;
            public bool Heading1Bold { get; set; } = true;
            public string Heading2FontName { get; set; } = "黑体";
            public double Heading2FontSize { get; set; } = 14;
            public bool Heading2Bold { get; set; } = true;
            public string Heading3FontName { get; set; } = "黑体";
            public double Heading3FontSize { get; set; } = 12;
            public bool Heading3Bold { get; set; } = true;
            // 正文字体
            public string BodyFontName { get; set; } = "宋体";
            public double BodyFontSize { get; set; } = 12;

            // 表格样式：Academic（三线表）/ Normal（普通表格）
            public string TableStyle { get; set; } = "Academic";
            public string TableFontName { get; set; } = "宋体";
            /// <summary>
            /// Table text has its own font settings: 10.5 by default, smaller than the body's 12.
            /// </summary>
            public double TableFontSize { get; set; } = 10.5;
            public bool TableHeaderBold { get; set; } = true;
            // 矢量优先
            public bool PreferVectorGraphics { get; set; } = false;
            public bool RemoveExtraBlankLines { get; set; } = true;
            /// <summary>会话级导出根目录，相对图片路径统一基于此解析，与公式/表格缓存共享一套规则。</summary>
            public string? ExportSessionId { get; set; }
        }
    }
}
