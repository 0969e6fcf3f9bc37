using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using Italic = DocumentFormat.OpenXml.Wordprocessing.Italic;
using Underline = DocumentFormat.OpenXml.Wordprocessing.Underline;
using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
using RunFonts = DocumentFormat.OpenXml.Wordprocessing.RunFonts;

namespace AcademicPaperAssistant.Services.Features
{
    public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
    {
        /// <summary>
        /// 向 Run 追加文本，把 \uE001 占位符转换为 <w:br/> 换行。
        /// </summary>
        private static void AppendTextWithBreaks(Run run, string text)
        {
            if (text.IndexOf('\uE001') >= 0)
            {
                var segments = text.Split('\uE001');
                for (int si = 0; si < segments.Length; si++)
                {
                    if (segments[si].Length > 0)
                        run.AppendChild(new Text(segments[si]) { Space = SpaceProcessingModeValues.Preserve });
                    if (si < segments.Length - 1)
                        run.AppendChild(new Break());
                }
            }
            else
            {
                // Preserve keeps leading and trailing spaces, which Word would otherwise drop from
                // the text node.
                run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        /// <summary>
        /// A paragraph parent gets separate coloured runs so that embedded sub/sup tags can carry
        /// their own vertical alignment. A run parent is recoloured in place, and its content is
        /// then parsed for further inline markup.
        /// </summary>
        private void ProcessColorFormat(OpenXmlCompositeElement parent, string color, string content)
        {
            if (parent is Paragraph para)
            {
                ProcessSegmentedColor(para, color, content);
            }
            else if (parent is Run run)
            {
                var runProps = run.GetFirstChild<RunProperties>();
                if (runProps == null)
                {
                    runProps = new RunProperties();
                    // Index 0 keeps RunProperties as the run's first child, because the schema
                    // requires properties to come before any text or break.
                    run.InsertAt(runProps, 0);
                }
                // Existing Color elements are removed first, so the run holds a single Color and
                // the innermost colour span wins.
                if (runProps.GetFirstChild<Color>() != null)
                    runProps.RemoveAllChildren<Color>();
                runProps.AppendChild(new Color() { Val = color });
                ProcessInlineFormat(run, content);
            }
        }

        /// <summary>
        /// 带颜色的片段拆分：内嵌 &lt;sub&gt;/&lt;sup&gt; 作为独立 Run 输出（即使在颜色范围内），
        /// 确保上下标格式在带颜色语境下依然生效。
        /// </summary>
        private void ProcessSegmentedColor(Paragraph para, string color, string content)
        {
            // Empty content emits nothing and also ends the recursion on the remaining tail.
            if (string.IsNullOrEmpty(content))
                return;

            // The lazy groups take only the first sub or sup pair. Group 1 is filled for sub and
            // group 2 for sup. Singleline lets the tag content span newlines.
            var match = Regex.Match(content,
                @"<sub\b[^>]*>(.*?)</sub>|<sup\b[^>]*>(.*?)</sup>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!match.Success)
            {
                EmitColorRun(para, color, null, content);
                return;
            }

            // Example: "a<sub>2</sub>b" gives a coloured run "a", a coloured subscript run "2",
            // and then a recursive call on "b". That call finds no tag and emits a plain coloured
            // run. Each tag pair adds one recursion level.
            if (match.Index > 0)
                EmitColorRun(para, color, null, content.Substring(0, match.Index));

            bool isSub = match.Groups[1].Success;
            string innerContent = isSub ? match.Groups[1].Value : match.Groups[2].Value;
            EmitColorRun(para, color, isSub, innerContent);
            int endPos = match.Index + match.Length;
            if (endPos < content.Length)
                ProcessSegmentedColor(para, color, content.Substring(endPos));
        }

        /// <summary>
        /// A null subscript means a plain coloured run; true means subscript and false means
        /// superscript. Empty text emits no run, so an empty tag pair disappears.
        /// </summary>
        private void EmitColorRun(Paragraph para, string color, bool? subscript, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var run = para.AppendChild(new Run());
            var rp = new RunProperties();
            run.AppendChild(rp);
            rp.AppendChild(new Color() { Val = color });
            if (subscript.HasValue)
            {
                rp.AppendChild(new VerticalTextAlignment()
                {
                    Val = subscript.Value
                        ? VerticalPositionValues.Subscript
                        : VerticalPositionValues.Superscript
                });
            }
            // Text goes in through AppendTextWithBreaks rather than ProcessInlineFormat, so
            // coloured text keeps its line-break placeholders but receives no further inline
            // parsing.
            ApplyBodyFontToRun(run);
            AppendTextWithBreaks(run, text);
        }

        /// <summary>
        /// The vertical alignment sits on the new run's properties before the content is parsed
        /// into it, so every text node added to this run shares that alignment.
        /// </summary>
        private void ProcessSubSupFormat(OpenXmlCompositeElement parent, string content, bool subscript)
        {
            if (parent is Paragraph para)
            {
                var run = para.AppendChild(new Run());
                var runProps = new RunProperties();
                run.AppendChild(runProps);
                runProps.AppendChild(new VerticalTextAlignment()
                {
                    Val = subscript
                        ? VerticalPositionValues.Subscript
                        : VerticalPositionValues.Superscript
                });
                ApplyBodyFontToRun(run);
                ProcessInlineFormat(run, content);
            }
        }

        private void ProcessCodeFormat(OpenXmlCompositeElement parent, string codeContent)
        {
            // A paragraph parent gets a separate run using a monospace font and light grey
            // shading. It does not call the body-font helper, so the monospace font is the run's
            // only font setting.
            if (parent is Paragraph para)
            {
                // 行内代码作为独立的 Run
                var codeRun = para.AppendChild(new Run());
                var codeProps = codeRun.AppendChild(new RunProperties());
                codeProps.AppendChild(new RunFonts() { Ascii = "Consolas", HighAnsi = "Consolas", EastAsia = "Consolas" });
                codeProps.AppendChild(new Shading() { Val = ShadingPatternValues.Clear, Fill = "F0F0F0" });
                codeRun.AppendChild(new Text(codeContent) { Space = SpaceProcessingModeValues.Preserve });
            }
            else if (parent is Run run)
            {
                // A run cannot contain another run with different properties, so inside an
                // existing run the code is written back as literal backtick-wrapped text in that
                // run's own formatting.
                var codeText = run.AppendChild(new Text("`" + codeContent + "`") { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        private void ProcessFormulaFormat(OpenXmlCompositeElement parent, string latex)
        {
            // The LaTeX source is not converted to Office Math. It stays as text between dollar
            // signs and is shown in an italic math font, set only for the ASCII and HighAnsi
            // ranges.
            if (parent is Paragraph para)
            {
                // 公式保留为 $...$ 原文，使用 Cambria Math 斜体显示。
                var formulaRun = para.AppendChild(new Run());
                var formulaProps = formulaRun.AppendChild(new RunProperties());
                formulaProps.AppendChild(new RunFonts() { Ascii = "Cambria Math", HighAnsi = "Cambria Math" });
                formulaProps.AppendChild(new Italic());
                formulaRun.AppendChild(new Text("$" + latex + "$") { Space = SpaceProcessingModeValues.Preserve });
            }
            else if (parent is Run run)
            {
                // Within an existing run the formula keeps its dollar signs but takes on whatever
                // formatting that run already has.
                var text = run.AppendChild(new Text("$" + latex + "$") { Space = SpaceProcessingModeValues.Preserve });
            }
        }

        private void ProcessBoldFormat(OpenXmlCompositeElement parent, string boldContent)
        {
            // A new run is bold from the start, and nested markup in the content is applied inside
            // this same run.
            if (parent is Paragraph para)
            {
                var boldRun = para.AppendChild(new Run());
                boldRun.AppendChild(new RunProperties()).AppendChild(new Bold());
                ApplyBodyFontToRun(boldRun);
                ProcessInlineFormat(boldRun, boldContent);
            }
            else if (parent is Run run)
            {
                // Bold is added to the enclosing run's properties, so the whole enclosing run,
                // including text written into it earlier, becomes bold.
                var runProps = run.GetFirstChild<RunProperties>();
                if (runProps == null)
                {
                    runProps = new RunProperties();
                    run.InsertAt(runProps, 0);
                }
                runProps.AppendChild(new Bold());
                ProcessInlineFormat(run, boldContent);
            }
        }

        private void ProcessBoldItalicFormat(OpenXmlCompositeElement parent, string content)
        {
            if (parent is Paragraph para)
            {
                // Bold and Italic are added together on one run, rather than through two nested
                // calls.
                var run = para.AppendChild(new Run());
                var runProps = run.AppendChild(new RunProperties());
                runProps.AppendChild(new Bold());
                runProps.AppendChild(new Italic());
                ApplyBodyFontToRun(run);
                ProcessInlineFormat(run, content);
            }
            else if (parent is Run run)
            {
                // As with bold alone, the enclosing run is changed in place, so both flags apply
                // to all text in that run.
                var runProps = run.GetFirstChild<RunProperties>();
                if (runProps == null)
                {
                    runProps = new RunProperties();
                    run.InsertAt(runProps, 0);
                }
                runProps.AppendChild(new Bold());
                runProps.AppendChild(new Italic());
                ProcessInlineFormat(run, content);
            }
        }

        private void ProcessItalicFormat(OpenXmlCompositeElement parent, string italicContent)
        {
            if (parent is Paragraph para)
            {
                // The paragraph case mirrors the bold path, with Italic as the only property
                // before the body font is applied.
                var italicRun = para.AppendChild(new Run());
                italicRun.AppendChild(new RunProperties()).AppendChild(new Italic());
                ApplyBodyFontToRun(italicRun);
                ProcessInlineFormat(italicRun, italicContent);
            }
            else if (parent is Run run)
            {
                // Italic is appended to the enclosing run's properties, which are created at index
                // 0 if the run has none yet.
                var runProps = run.GetFirstChild<RunProperties>();
                if (runProps == null)
                {
                    runProps = new RunProperties();
                    run.InsertAt(runProps, 0);
                }
                runProps.AppendChild(new Italic());
                ProcessInlineFormat(run, italicContent);
            }
        }

        /// <summary>
        /// Link text may not contain ']' and the URL may not contain ')', so a URL with parentheses
        /// ends at its first ')'.
        /// </summary>
        private void AddLinkProcessedText(Paragraph para, string text)
        {
            // 处理 [文本](url) 链接格式
            string pattern = @"\[([^\]]+)\]\(([^)]+)\)";
            var matches = Regex.Matches(text, pattern);

            if (matches.Count > 0)
            {
                // lastIndex marks the end of the previous match, so the plain text between links
                // is emitted in order. Example: "see [A](u) now" gives runs "see ", "A" and "
                // now".
                int lastIndex = 0;
                foreach (Match match in matches)
                {
                    if (match.Index > lastIndex)
                    {
                        var preRun = para.AppendChild(new Run());
                        ApplyBodyFontToRun(preRun);   // 链接前的文本必须显式设字体
                        preRun.AppendChild(new Text(text.Substring(lastIndex, match.Index - lastIndex))
                        { Space = SpaceProcessingModeValues.Preserve });
                    }

                    string linkText = match.Groups[1].Value;
                    string linkUrl = match.Groups[2].Value;

                    try
                    {
                        // The link run is only styled blue and underlined. The URL is not written
                        // into it and no hyperlink element is created, and the link text is parsed
                        // for nested inline markup.
                        var linkRun = para.AppendChild(new Run());
                        var linkProps = linkRun.AppendChild(new RunProperties());
                        linkProps.AppendChild(new Color() { Val = "0066CC" });
                        linkProps.AppendChild(new Underline() { Val = UnderlineValues.Single });
                        ApplyBodyFontToRun(linkRun);
                        ProcessInlineFormat(linkRun, linkText);
                    }
                    catch
                    {
                        // If building the styled link throws, a plain run shows the text with the
                        // URL in parentheses, so the address is not lost from the output.
                        var linkFallback = para.AppendChild(new Run());
                        ApplyBodyFontToRun(linkFallback);
                        linkFallback.AppendChild(new Text(linkText + " (" + linkUrl + ")"));
                    }

                    lastIndex = match.Index + match.Length;
                }

                // Text after the last link gets its own run. When the final link ends the string,
                // nothing more is emitted.
                if (lastIndex < text.Length)
                {
                    var postRun = para.AppendChild(new Run());
                    ApplyBodyFontToRun(postRun);   // 链接后的文本同样显式设字体
                    postRun.AppendChild(new Text(text.Substring(lastIndex)) { Space = SpaceProcessingModeValues.Preserve });
                }
            }
            else
            {
                // 没有链接格式，直接添加普通文本
                var plainRun = para.AppendChild(new Run());
                ApplyBodyFontToRun(plainRun);   // 普通文本同样必须显式设字体
                plainRun.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            }
        }
    }
}
