/*
 * Converts Markdown text into WordprocessingML content inside an existing main document part.
 * EnsureDocumentStyles adds a Normal style and Heading1–Heading6 styles when they are absent, and
 * SetupMathProperties writes document-wide math settings. ParseMarkdownToWord first runs a text
 * pipeline: it protects Mermaid and display-math blocks, runs CleanupMarkdown and math wrapping,
 * then restores them. It then walks the result line by line, using state flags for Mermaid blocks,
 * code fences, tables and quoted tables, and hands each construct to an Add/Insert method.
 * _currentMainDocPart and _currentBody are set at the start of parsing, and InsertEmfToWord and
 * InsertImageToWord are called without a body argument.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Markdig;
using Markdig.Syntax;
using Markdig.Extensions.TaskLists;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using M = DocumentFormat.OpenXml.Math;
namespace AcademicPaperAssistant.Services.Features;
public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext{
private static void EnsureDocumentStyles(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart, MarkdownToWordService.ExportOptions options)
{
DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart stylesPart = (mainPart.StyleDefinitionsPart ?? mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.StyleDefinitionsPart>());
if (stylesPart.Styles == null)
{
stylesPart.Styles = new DocumentFormat.OpenXml.Wordprocessing.Styles();
}
DocumentFormat.OpenXml.Wordprocessing.Styles styles = stylesPart.Styles;
// Style ids are compared case-insensitively, and ids that are missing count as "". An existing
// "heading1" therefore also stops a new Heading1 from being added.
HashSet<string> existingStyleIds = new HashSet<string>(from s in styles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>()
select s.StyleId?.Value ?? "", StringComparer.OrdinalIgnoreCase);
if (!existingStyleIds.Contains("Normal"))
{
DocumentFormat.OpenXml.Wordprocessing.Style normalStyle = new DocumentFormat.OpenXml.Wordprocessing.Style
{
Type = DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph,
StyleId = "Normal",
Default = true
};
normalStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.StyleName>(new DocumentFormat.OpenXml.Wordprocessing.StyleName
{
Val = "Normal"
});
normalStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.PrimaryStyle>(new DocumentFormat.OpenXml.Wordprocessing.PrimaryStyle());
styles.AppendChild<DocumentFormat.OpenXml.Wordprocessing.Style>(normalStyle);
existingStyleIds.Add("Normal");
}
// Only levels 1 and 2 have their own options. Levels 3 to 6 all take the Heading3 font, size, bold
// and spacing values through the default arms below.
for (int i = 1; i <= 6; i++)
{
string headingStyleId = $"Heading{i}";
if (existingStyleIds.Contains(headingStyleId))
{
continue;
}
string fontName;
switch (i)
{
case 1:
fontName = options.Heading1FontName;
break;
case 2:
fontName = options.Heading2FontName;
break;
default:
fontName = options.Heading3FontName;
break;
}
double fontSize = i switch
{
1 => options.Heading1FontSize,
2 => options.Heading2FontSize,
_ => options.Heading3FontSize,
};
bool bold = i switch
{
1 => options.Heading1Bold,
2 => options.Heading2Bold,
_ => options.Heading3Bold,
};
double spacingBefore = ((i == 1) ? options.Heading1SpacingBefore : ((i == 2) ? options.Heading2SpacingBefore : options.Heading3SpacingBefore));
double spacingAfter = ((i == 1) ? options.Heading1SpacingAfter : ((i == 2) ? options.Heading2SpacingAfter : options.Heading3SpacingAfter));
DocumentFormat.OpenXml.Wordprocessing.Style headingStyle = new DocumentFormat.OpenXml.Wordprocessing.Style
{
Type = DocumentFormat.OpenXml.Wordprocessing.StyleValues.Paragraph,
StyleId = headingStyleId
};
headingStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.StyleName>(new DocumentFormat.OpenXml.Wordprocessing.StyleName
{
Val = $"heading {i}"
});
headingStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.BasedOn>(new DocumentFormat.OpenXml.Wordprocessing.BasedOn
{
Val = "Normal"
});
headingStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.NextParagraphStyle>(new DocumentFormat.OpenXml.Wordprocessing.NextParagraphStyle
{
Val = "Normal"
});
DocumentFormat.OpenXml.Wordprocessing.StyleParagraphProperties styleParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.StyleParagraphProperties();
styleParagraphProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.KeepNext>(new DocumentFormat.OpenXml.Wordprocessing.KeepNext());
// Before and After are in twentieths of a point, so the option is multiplied by 240 and truncated.
// For example, 0.5 becomes 120, which is 6 pt.
styleParagraphProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines>(new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines
{
Before = ((int)(spacingBefore * 240.0)).ToString(),
After = ((int)(spacingAfter * 240.0)).ToString()
});
// Outline levels are zero-based, so Heading1 gets level 0 and Heading6 gets level 5.
styleParagraphProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.OutlineLevel>(new DocumentFormat.OpenXml.Wordprocessing.OutlineLevel
{
Val = i - 1
});
headingStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.StyleParagraphProperties>(styleParagraphProperties);
DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties styleRunProperties = new DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties();
styleRunProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.RunFonts>(new DocumentFormat.OpenXml.Wordprocessing.RunFonts
{
Ascii = fontName,
HighAnsi = fontName,
EastAsia = fontName
});
if (bold)
{
styleRunProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.Bold>(new DocumentFormat.OpenXml.Wordprocessing.Bold());
}
// WordprocessingML font sizes are in half-points. The same string is used for both the normal and
// the complex-script size.
string halfPoints = PtToHalfPt(fontSize);
styleRunProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.FontSize>(new DocumentFormat.OpenXml.Wordprocessing.FontSize
{
Val = halfPoints
});
styleRunProperties.AppendChild<DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript>(new DocumentFormat.OpenXml.Wordprocessing.FontSizeComplexScript
{
Val = halfPoints
});
headingStyle.AppendChild<DocumentFormat.OpenXml.Wordprocessing.StyleRunProperties>(styleRunProperties);
styles.AppendChild<DocumentFormat.OpenXml.Wordprocessing.Style>(headingStyle);
existingStyleIds.Add(headingStyleId);
}
styles.Save();
}
/// <summary>
/// Any exception is swallowed, so a failure here leaves the document without these math settings
/// and the export carries on.
/// </summary>
private void SetupMathProperties(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainPart, MarkdownToWordService.ExportOptions options)
{
try
{
DocumentFormat.OpenXml.Packaging.DocumentSettingsPart settingsPart = mainPart.DocumentSettingsPart;
if (settingsPart == null)
{
settingsPart = mainPart.AddNewPart<DocumentFormat.OpenXml.Packaging.DocumentSettingsPart>();
settingsPart.Settings = new DocumentFormat.OpenXml.Wordprocessing.Settings();
}
DocumentFormat.OpenXml.Wordprocessing.Settings settings = settingsPart.Settings;
PtToHalfPt(options.BodyFontSize);
DocumentFormat.OpenXml.Math.MathProperties mathProperties = new DocumentFormat.OpenXml.Math.MathProperties();
mathProperties.AppendChild<M.MathFont>(new M.MathFont
{
Val = "Cambria Math"
});
mathProperties.AppendChild<M.LeftMargin>(new M.LeftMargin
{
Val = 0u
});
mathProperties.AppendChild<M.RightMargin>(new M.RightMargin
{
Val = 0u
});
mathProperties.AppendChild<M.DefaultJustification>(new M.DefaultJustification
{
Val = M.JustificationValues.CenterGroup
});
settings.AppendChild<DocumentFormat.OpenXml.Math.MathProperties>(mathProperties);
settingsPart.Settings.Save();
}
catch (Exception)
{
}
}
private void ParseMarkdownToWord(DocumentFormat.OpenXml.Packaging.MainDocumentPart mainDocPart, DocumentFormat.OpenXml.Wordprocessing.Body body, string markdown, MarkdownToWordService.ExportOptions options)
{
_currentMainDocPart = mainDocPart;
_currentBody = body;
Dictionary<string, string> mermaidBlocks = new Dictionary<string, string>();
// The protect and restore pairs wrap CleanupMarkdown and AutoWrapMathExpressions so that those
// steps run on text where Mermaid and display-math blocks are set aside. Restoring happens in the
// reverse order of protecting.
markdown = ProtectMermaidBlocks(markdown, mermaidBlocks);
Dictionary<string, string> mathBlocks = new Dictionary<string, string>();
markdown = ProtectDisplayMathBlocks(markdown, mathBlocks);
markdown = CleanupMarkdown(markdown, options);
markdown = AutoWrapMathExpressions(markdown);
markdown = RestoreDisplayMathBlocks(markdown, mathBlocks);
markdown = RestoreMermaidBlocks(markdown, mermaidBlocks);
markdown = ProtectColorSpans(markdown);
// Splitting on all three line-ending forms lets CRLF, CR-only and LF input produce the same lines.
string[] lines = markdown.Split(new string[3] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
bool inTable = false;
List<string> tableLines = new List<string>();
bool inCodeBlock = false;
List<string> codeLines = new List<string>();
bool inMermaidBlock = false;
List<string> mermaidLines = new List<string>();
bool inQuoteTable = false;
List<string> quoteTableLines = new List<string>();
// The order of the branches sets precedence. Mermaid fences are tested before plain code fences,
// because "```mermaid" also starts with "```". Fenced content is tested before tables and the
// other block types.
for (int i = 0; i < lines.Length; i++)
{
string line = lines[i];
string trimmed = line.Trim();
if (trimmed.StartsWith("```mermaid") || trimmed.StartsWith("~~~mermaid"))
{
inMermaidBlock = true;
mermaidLines.Clear();
}
else if (inMermaidBlock && (trimmed == "```" || trimmed == "~~~"))
{
string code = string.Join("\n", mermaidLines);
bool inserted = false;
// The cache key is the block source joined with "\n". EMF is tried first, and only when vector
// output is preferred. The raster cache is tried next. If neither has an entry, a grey italic
// notice is written and the source is emitted as a code block.
if (options.PreferVectorGraphics && _emfCache != null && _emfCache.TryGetValue(code, out var mermaidEmf) && mermaidEmf != null)
{
InsertEmfToWord(mermaidEmf, "Mermaid 图表（矢量）");
inserted = true;
}
if (!inserted && _mermaidCache != null && _mermaidCache.TryGetValue(code, out var mermaidImage) && mermaidImage != null)
{
InsertImageToWord(mermaidImage, "Mermaid 图表");
inserted = true;
}
if (!inserted)
{
Run noticeRun = body.AppendChild(new Paragraph()).AppendChild(new Run());
RunProperties noticeRunProperties = noticeRun.AppendChild(new RunProperties());
noticeRunProperties.AppendChild(new Italic());
noticeRunProperties.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color
{
Val = "888888"
});
noticeRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text("[Mermaid 流程图 — 渲染服务未就绪，以下为源码参考]")
{
Space = SpaceProcessingModeValues.Preserve
});
AddCodeBlockToWord(body, mermaidLines);
}
inMermaidBlock = false;
mermaidLines.Clear();
}
else if (inMermaidBlock)
{
mermaidLines.Add(line);
}
else if (trimmed.StartsWith("```") && !inCodeBlock)
{
inCodeBlock = true;
codeLines.Clear();
}
else if (inCodeBlock && trimmed == "```")
{
AddCodeBlockToWord(body, codeLines);
inCodeBlock = false;
codeLines.Clear();
}
else if (inCodeBlock)
{
codeLines.Add(line);
}
else if (trimmed.StartsWith("|") && trimmed.EndsWith("|"))
{
if (!inTable)
{
if (inQuoteTable)
{
AddTableToWord(body, quoteTableLines, options);
inQuoteTable = false;
quoteTableLines.Clear();
}
inTable = true;
tableLines.Clear();
}
tableLines.Add(line);
}
else
{
// Any non-row line ends the current table before it is handled, so a blank line emits the table
// and then an empty paragraph.
if (inTable)
{
AddTableToWord(body, tableLines, options);
inTable = false;
tableLines.Clear();
}
if (inQuoteTable && !line.TrimStart().StartsWith(">"))
{
AddTableToWord(body, quoteTableLines, options);
inQuoteTable = false;
quoteTableLines.Clear();
}
if (string.IsNullOrWhiteSpace(line))
{
body.AppendChild<DocumentFormat.OpenXml.Wordprocessing.Paragraph>(new DocumentFormat.OpenXml.Wordprocessing.Paragraph());
}
else if (line.StartsWith("######"))
{
AddHeadingToWord(body, line.Substring(6).Trim(), "18", 6, options);
}
else if (line.StartsWith("#####"))
{
AddHeadingToWord(body, line.Substring(5).Trim(), "20", 5, options);
}
else if (line.StartsWith("####"))
{
AddHeadingToWord(body, line.Substring(4).Trim(), "22", 4, options);
}
else if (line.StartsWith("###"))
{
AddHeadingToWord(body, line.Substring(3).Trim(), PtToHalfPt(options.Heading3FontSize), 3, options);
}
else if (line.StartsWith("##"))
{
AddHeadingToWord(body, line.Substring(2).Trim(), PtToHalfPt(options.Heading2FontSize), 2, options);
}
else if (line.StartsWith("#"))
{
AddHeadingToWord(body, line.Substring(1).Trim(), PtToHalfPt(options.Heading1FontSize), 1, options);
}
else if (Regex.IsMatch(line.Trim(), "^[-*_]{3,}$"))
{
AddHorizontalLineToWord(body);
}
else if (Regex.IsMatch(line, "^\\s*[-*]\\s+"))
{
string itemText = Regex.Replace(line, "^\\s*[-*]\\s+", "");
AddListItemToWord(body, "• " + itemText);
}
else if (Regex.IsMatch(line, "^\\s*\\d+\\.\\s+"))
{
// The source number is kept as written. For example, "  3.   text" becomes "3. text".
Match match = Regex.Match(line, "^\\s*(\\d+)\\.\\s+(.*)");
if (match.Success)
{
string numberedText = match.Groups[1].Value + ". " + match.Groups[2].Value;
AddListItemToWord(body, numberedText);
}
}
else if (line.TrimStart().StartsWith(">"))
{
// All leading ">" characters are stripped, so nested quotes become one level. A quoted line that
// looks like a table row is gathered into quoteTableLines instead of being emitted.
string quoted = Regex.Replace(line, "^\\s*>+\\s*", "").Trim();
if (quoted.StartsWith("|") && quoted.EndsWith("|"))
{
if (!inQuoteTable)
{
inQuoteTable = true;
quoteTableLines.Clear();
}
quoteTableLines.Add(quoted);
}
else
{
if (inQuoteTable)
{
AddTableToWord(body, quoteTableLines, options);
inQuoteTable = false;
quoteTableLines.Clear();
}
AddQuoteToWord(body, quoted);
}
}
else
{
// An image is recognised only when it is the whole trimmed line. An optional quoted title is then
// removed, so ![a](p.png "t") gives the path "p.png".
Match imageMatch = Regex.Match(line.Trim(), "^!\\[([^\\]]*)\\]\\((.+)\\)\\s*$");
if (imageMatch.Success)
{
string altText = imageMatch.Groups[1].Value;
string imagePath = imageMatch.Groups[2].Value.Trim();
Match titleMatch = Regex.Match(imagePath, "^(.+)\\s+\"[^\"]*\"$");
if (titleMatch.Success)
{
imagePath = titleMatch.Groups[1].Value.Trim();
}
// Relative paths are resolved against _currentMarkdownBasePath. When no bytes are returned, a grey
// italic "[图片: alt]" placeholder is written instead of an image.
byte[] imageBytes = LoadImageFromPath(imagePath, _currentMarkdownBasePath);
if (imageBytes != null)
{
string imageAlt;
if (!string.IsNullOrEmpty(altText))
{
imageAlt = altText;
}
else
{
imageAlt = "图片";
}
InsertImageToWord(imageBytes, imageAlt);
}
else
{
Run placeholderRun = body.AppendChild(new Paragraph()).AppendChild(new Run());
RunProperties placeholderRunProperties = placeholderRun.AppendChild(new RunProperties());
placeholderRunProperties.AppendChild(new Italic());
placeholderRunProperties.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color
{
Val = "999999"
});
placeholderRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Text("[图片: " + altText + "]")
{
Space = SpaceProcessingModeValues.Preserve
});
}
}
else
{
Paragraph paragraph = body.AppendChild(new Paragraph());
ParagraphProperties paragraphProperties = new ParagraphProperties();
Indentation indentation = null;
if (options.FirstLineIndent)
{
indentation = new DocumentFormat.OpenXml.Wordprocessing.Indentation();
// FirstLineChars is measured in hundredths of a character, so an indent of 2 characters becomes
// 200.
indentation.FirstLineChars = options.IndentCharacters * 100;
}
SpacingBetweenLines spacingBetweenLines = new SpacingBetweenLines();
string lineSpacing = options.LineSpacing;
// Any LineSpacing value other than these three leaves Line unset, so the line spacing comes from
// the style.
if (lineSpacing == "Single")
{
spacingBetweenLines.Line = "240";
spacingBetweenLines.LineRule = LineSpacingRuleValues.Auto;
}
else if (lineSpacing == "1.5")
{
spacingBetweenLines.Line = "360";
spacingBetweenLines.LineRule = LineSpacingRuleValues.Auto;
}
else if (lineSpacing == "Double")
{
spacingBetweenLines.Line = "480";
spacingBetweenLines.LineRule = LineSpacingRuleValues.Auto;
}
if (options.SpacingBefore > 0.0)
{
// BeforeLines and AfterLines are in hundredths of a line, so 0.5 becomes 50. The point-based value
// is set to "0" so that it adds no extra space.
spacingBetweenLines.BeforeLines = (int)(options.SpacingBefore * 100.0);
spacingBetweenLines.Before = "0";
}
if (options.SpacingAfter > 0.0)
{
spacingBetweenLines.AfterLines = (int)(options.SpacingAfter * 100.0);
spacingBetweenLines.After = "0";
}
paragraphProperties.Append(spacingBetweenLines);
if (indentation != null)
{
paragraphProperties.Append(indentation);
}
// Paragraph properties are placed at index 0 because they must be the first child of the
// paragraph.
paragraph.InsertAt(paragraphProperties, 0);
AddFormattedTextToRun(paragraph, line);
}
}
}
}
// A table or quoted table that is still open at the end of the input is emitted here, since no
// later line remains to trigger the flush.
if (inTable && tableLines.Count > 0)
{
AddTableToWord(body, tableLines, options);
}
if (inQuoteTable && quoteTableLines.Count > 0)
{
AddTableToWord(body, quoteTableLines, options);
}
}
/// <summary>
/// Normalises asterisks outside code fences. It keeps bold and italic pairs, drops unpaired single
/// asterisks, and leaves asterisks inside math unchanged. Empty or null input is returned as it is.
/// </summary>
private string CleanupMarkdown(string markdown, MarkdownToWordService.ExportOptions options)
{
if (string.IsNullOrEmpty(markdown))
{
return markdown;
}
string[] lines = markdown.Split(new string[3] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
List<string> cleaned = new List<string>();
bool inFence = false;
foreach (string rawLine in lines)
{
string line = rawLine;
// Any line that starts with "```" toggles fence state, and fenced lines are copied unchanged.
// Lines that start with "~~~" do not toggle it.
if (line.TrimStart().StartsWith("```"))
{
inFence = !inFence;
cleaned.Add(line);
continue;
}
if (inFence)
{
cleaned.Add(line);
continue;
}
// Lines that start with "* " (bullets) and lines made only of asterisks (rules) are kept
// unchanged, so their asterisks are not removed below.
if (Regex.IsMatch(line.TrimStart(), "^\\*\\s+"))
{
cleaned.Add(line);
continue;
}
if (Regex.IsMatch(line.Trim(), "^\\*{3,}$"))
{
cleaned.Add(line);
continue;
}
// Asterisks inside $$…$$, \[…\], \(…\) and single-dollar math become a placeholder, so the
// emphasis patterns below cannot pair or remove them.
line = Regex.Replace(line, "\\$\\$(.+?)\\$\\$", (Match m) => "$$" + m.Groups[1].Value.Replace("*", "__MATH_STAR__") + "$$");
line = Regex.Replace(line, "\\\\\\[(.+?)\\\\\\]", (Match m) => "\\[" + m.Groups[1].Value.Replace("*", "__MATH_STAR__") + "\\]");
line = Regex.Replace(line, "\\\\\\((.+?)\\\\\\)", (Match m) => "\\(" + m.Groups[1].Value.Replace("*", "__MATH_STAR__") + "\\)");
line = Regex.Replace(line, "(?<!\\$)\\$(?!\\$)([^\\$\\n]+?)\\$(?!\\$)", (Match m) => "$" + m.Groups[1].Value.Replace("*", "__MATH_STAR__") + "$");
// Bold pairs are turned into tokens first, so their asterisks are no longer present when the
// single-asterisk italic patterns run.
line = Regex.Replace(line, "\\*\\*(.+?)\\*\\*", "__BOLD_START__$1__BOLD_END__");
// Italics need text with no surrounding spaces. The next pattern covers a single-character span
// such as "*x*".
line = Regex.Replace(line, "(?<!\\*)\\*([^*\\s][^*]*[^*\\s])\\*(?!\\*)", "__ITALIC_START__$1__ITALIC_END__");
line = Regex.Replace(line, "(?<!\\*)\\*([^*\\s])\\*(?!\\*)", "__ITALIC_START__$1__ITALIC_END__");
// Any lone asterisk left over is removed. For example, "2 * 3" becomes "2  3", while "*b*" has
// already been tokenised and survives.
line = Regex.Replace(line, "(?<!\\*)\\*(?!\\*)", "");
// The placeholders are put back only after all the patterns have run, so the restored asterisks
// are not matched again.
line = line.Replace("__MATH_STAR__", "*");
line = line.Replace("__BOLD_START__", "**");
line = line.Replace("__BOLD_END__", "**");
line = line.Replace("__ITALIC_START__", "*");
line = line.Replace("__ITALIC_END__", "*");
cleaned.Add(line);
}
string result = string.Join("\n", cleaned);
if (options.RemoveExtraBlankLines)
{
// A newline, any whitespace and a newline collapse to one newline, which removes blank lines
// entirely. For example, "a\n\n\nb" becomes "a\nb".
result = Regex.Replace(result, "\\n\\s*\\n", "\n");
result = result.Trim();
}
return result;
}
}
