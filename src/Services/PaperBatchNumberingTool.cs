using System.ComponentModel;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 批量重新编号：读取 Heading1~5 标题，按五级模板生成新编号并写回 Word。
    /// 模板占位符：{n} 阿拉伯、{cn} 中文、{p} 父级、{g} 祖父级、{c} 或 ① 带圈数字。
    /// 摘要、关键词、参考文献、致谢、目录、附录（及其下级标题）自动跳过。
    /// </summary>
    public static class PaperBatchNumberingTool
    {
        /// <summary>一个标题：位置、层级、当前文本与新编号。</summary>
        public sealed class HeadingItem : INotifyPropertyChanged
        {
            private int _level = 1;
            private string _newPrefix = "";
            private bool _skip;
            public event PropertyChangedEventHandler? PropertyChanged;
            private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

            /// <summary>段落在正文全部段落（含表格内）中的序号</summary>
            public int Index { get; set; }
            public int Level { get => _level; set { _level = value; Notify(nameof(Level)); } }
            public string CurrentText { get; set; } = "";
            public string NewPrefix { get => _newPrefix; set { _newPrefix = value ?? ""; Notify(nameof(NewPrefix)); Notify(nameof(ResultPreview)); } }
            public bool Skip { get => _skip; set { _skip = value; Notify(nameof(Skip)); Notify(nameof(ResultPreview)); } }
            public string ContextBefore { get; set; } = "";
            public string ContextAfter { get; set; } = "";

            /// <summary>编号后的标题文本；跳过或无编号时为当前文本</summary>
            public string ResultPreview => Skip || string.IsNullOrEmpty(NewPrefix)
                ? CurrentText
                : ComposeTitle(NewPrefix, StripNumberPrefix(CurrentText));
        }

        private static readonly Regex HeadingStyleRe = new(@"(?:Heading|标题)\s*([1-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex SkipTitleRe = new(
            @"^(摘\s*要|abstract|关\s*键\s*词|key\s*words?|参\s*考\s*文\s*献|references?|bibliography|致\s*谢|acknowledge?ments?|目\s*录|contents|附\s*录|appendix)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private const string CnDigits = "零一二三四五六七八九十百千";

        /// <summary>Old numbering at the start of a heading, removed before the new prefix is written.</summary>
        private static readonly Regex OldPrefixRe = new(
            @"^\s*(?:第\s*[0-9" + CnDigits + @"]+\s*[章节部分篇]" +
            @"|[（(]\s*[0-9" + CnDigits + @"]+\s*[）)]" +
            @"|[" + CnDigits + @"]+\s*[、．.]" +
            @"|\d+(?:[.．]\d+)+[、．.]?" +
            @"|\d+(?:[、．.]|\s+)" +
            @"|[\u2460-\u2473])\s*",
            RegexOptions.Compiled);

        /// <summary>读取 Heading1~5 样式的标题（样式 ID 或样式名均可识别）。</summary>
        public static List<HeadingItem> LoadHeadings(string docxPath)
        {
            using var doc = WordprocessingDocument.Open(docxPath, false);
            var body = doc.MainDocumentPart?.Document?.Body;
            var result = new List<HeadingItem>();
            if (body == null) return result;

            var styleLevels = BuildHeadingStyleMap(doc);
            var paragraphs = body.Descendants<Paragraph>().ToList();
            for (int i = 0; i < paragraphs.Count; i++)
            {
                int level = ResolveLevel(paragraphs[i], styleLevels);
                if (level < 1 || level > 5) continue;
                var text = ReadText(paragraphs[i]);
                if (string.IsNullOrWhiteSpace(text)) continue;
                result.Add(new HeadingItem
                {
                    Index = i,
                    Level = level,
                    CurrentText = text,
                    ContextBefore = NeighbourText(paragraphs, i, -1),
                    ContextAfter = NeighbourText(paragraphs, i, +1),
                });
            }
            return result;
        }

        /// <summary>
        /// Sets NewPrefix and Skip on each item in place, level counters running in document order.
        /// Skipped headings (and headings below a skipped one) leave the counters untouched; a level
        /// with a blank template gets no prefix. Returns the same items.
        /// </summary>
        public static IList<HeadingItem> BuildPreview(IList<HeadingItem> items, string?[] templates)
        {
            var counters = new int[6];
            int skipBelowLevel = 0;
            foreach (var item in items)
            {
                int level = Math.Clamp(item.Level, 1, 5);
                if (skipBelowLevel > 0 && level > skipBelowLevel)
                {
                    item.Skip = true;
                    item.NewPrefix = "";
                    continue;
                }
                skipBelowLevel = 0;

                if (SkipTitleRe.IsMatch(StripNumberPrefix(item.CurrentText).Trim()))
                {
                    item.Skip = true;
                    item.NewPrefix = "";
                    skipBelowLevel = level;
                    continue;
                }

                item.Skip = false;
                counters[level]++;
                for (int l = level + 1; l < counters.Length; l++) counters[l] = 0;

                var template = level - 1 < templates.Length ? templates[level - 1] : null;
                item.NewPrefix = string.IsNullOrWhiteSpace(template)
                    ? ""
                    : FormatPrefix(template, counters[level],
                        level >= 2 ? counters[level - 1] : 0,
                        level >= 3 ? counters[level - 2] : 0);
            }
            return items;
        }

        /// <summary>
        /// Copies src to dst and rewrites each heading that is not skipped and has a prefix: the old
        /// numbering is removed and the new prefix written. Returns the number of headings changed.
        /// </summary>
        public static int ApplyItems(string srcPath, string dstPath, IList<HeadingItem> items)
        {
            if (!string.Equals(Path.GetFullPath(srcPath), Path.GetFullPath(dstPath), StringComparison.OrdinalIgnoreCase))
                File.Copy(srcPath, dstPath, overwrite: true);

            int changed = 0;
            using var doc = WordprocessingDocument.Open(dstPath, true);
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body == null) return 0;
            var numberedStyles = BuildNumberedStyleSet(doc);
            var paragraphs = body.Descendants<Paragraph>().ToList();
            foreach (var item in items)
            {
                if (item.Skip || string.IsNullOrEmpty(item.NewPrefix)) continue;
                if (item.Index < 0 || item.Index >= paragraphs.Count) continue;
                var paragraph = paragraphs[item.Index];
                RewriteHeading(paragraph, item.NewPrefix, numberedStyles);
                changed++;
            }
            doc.MainDocumentPart!.Document.Save();
            return changed;
        }

        /// <summary>按格式规范（NumberingSpec）预览编号。</summary>
        public static List<HeadingItem> Preview(string srcPath, NumberingSpec spec)
        {
            var items = LoadHeadings(srcPath);
            BuildPreview(items, TemplatesFromSpec(spec));
            return items;
        }

        /// <summary>按格式规范（NumberingSpec）重新编号并保存到 dst。</summary>
        public static int Apply(string srcPath, string dstPath, NumberingSpec spec)
            => ApplyItems(srcPath, dstPath, Preview(srcPath, spec));

        private static string?[] TemplatesFromSpec(NumberingSpec spec)
        {
            spec ??= new NumberingSpec();
            return new[]
            {
                Formatting.LegacyPaperFormatProfileAdapter.ToNumberingTemplate(spec.ChapterNumberFormat, 1),
                Formatting.LegacyPaperFormatProfileAdapter.ToNumberingTemplate(spec.SectionNumberFormat, 2),
                Formatting.LegacyPaperFormatProfileAdapter.ToNumberingTemplate(spec.SubSectionNumberFormat, 3),
                Formatting.LegacyPaperFormatProfileAdapter.ToNumberingTemplate(spec.Heading4NumberFormat, 4),
                Formatting.LegacyPaperFormatProfileAdapter.ToNumberingTemplate(spec.Heading5NumberFormat, 5),
            };
        }

        private static string FormatPrefix(string template, int n, int parent, int grand)
        {
            var t = template.Contains('{') ? template : template.Replace("①", "{c}");
            return t.Replace("{cn}", ToChinese(n))
                    .Replace("{n}", n.ToString())
                    .Replace("{p}", parent.ToString())
                    .Replace("{g}", grand.ToString())
                    .Replace("{c}", ToCircled(n));
        }

        private static string ComposeTitle(string prefix, string title)
        {
            if (prefix.Length == 0) return title;
            char last = prefix[^1];
            bool needsSpace = char.IsAsciiLetterOrDigit(last) || last == '章' || last == '节';
            return prefix + (needsSpace ? " " : "") + title;
        }

        /// <summary>Removes old numbering (第一章, 1.2, 一、, （1）, ①...) from the start of a title.</summary>
        public static string StripNumberPrefix(string text)
        {
            var m = OldPrefixRe.Match(text ?? "");
            // A title that is only a number keeps its text.
            return m.Success && m.Length < text!.Length ? text[m.Length..] : (text ?? "");
        }

        private static string ToChinese(int n)
        {
            if (n <= 0) return "零";
            if (n < 10) return CnDigits[n].ToString();
            if (n < 20) return "十" + (n % 10 == 0 ? "" : CnDigits[n % 10].ToString());
            if (n < 100) return CnDigits[n / 10] + "十" + (n % 10 == 0 ? "" : CnDigits[n % 10].ToString());
            return n.ToString();
        }

        private static string ToCircled(int n) => n >= 1 && n <= 20 ? ((char)(0x2460 + n - 1)).ToString() : $"({n})";

        private static void RewriteHeading(Paragraph paragraph, string prefix, HashSet<string> numberedStyles)
        {
            var texts = paragraph.Descendants<Text>().ToList();
            var full = string.Concat(texts.Select(t => t.Text));
            var stripped = StripNumberPrefix(full);
            int remove = full.Length - stripped.Length;
            var newStart = ComposeTitle(prefix, "");

            // Delete the old prefix character by character across runs, then put the new one in
            // front of the first text, so the runs keep their formatting.
            foreach (var t in texts)
            {
                if (remove <= 0) break;
                int cut = Math.Min(remove, t.Text.Length);
                t.Text = t.Text[cut..];
                remove -= cut;
            }
            var first = texts.FirstOrDefault();
            if (first == null)
            {
                paragraph.AppendChild(new Run(new Text(newStart) { Space = SpaceProcessingModeValues.Preserve }));
            }
            else
            {
                first.Text = newStart + first.Text;
                first.Space = SpaceProcessingModeValues.Preserve;
            }

            // Automatic Word numbering on the paragraph or its heading style would print a second
            // number, so it is switched off for this paragraph.
            var pPr = paragraph.ParagraphProperties;
            var styleId = pPr?.ParagraphStyleId?.Val?.Value;
            if (pPr?.NumberingProperties != null)
                pPr.NumberingProperties.Remove();
            if (styleId != null && numberedStyles.Contains(styleId))
            {
                pPr ??= paragraph.PrependChild(new ParagraphProperties());
                var numPr = new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 0 });
                if (pPr.ParagraphStyleId != null) pPr.ParagraphStyleId.InsertAfterSelf(numPr);
                else pPr.PrependChild(numPr);
            }
        }

        private static Dictionary<string, int> BuildHeadingStyleMap(WordprocessingDocument doc)
        {
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null) return map;
            foreach (var style in styles.Elements<Style>())
            {
                var id = style.StyleId?.Value;
                var name = style.StyleName?.Val?.Value;
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) continue;
                var m = HeadingStyleRe.Match(name);
                if (m.Success) map[id] = int.Parse(m.Groups[1].Value);
            }
            return map;
        }

        private static HashSet<string> BuildNumberedStyleSet(WordprocessingDocument doc)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null) return set;
            foreach (var style in styles.Elements<Style>())
            {
                if (style.StyleParagraphProperties?.NumberingProperties != null && style.StyleId?.Value is { } id)
                    set.Add(id);
            }
            return set;
        }

        private static int ResolveLevel(Paragraph paragraph, Dictionary<string, int> styleLevels)
        {
            var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
            if (string.IsNullOrWhiteSpace(styleId)) return 0;
            if (styleLevels.TryGetValue(styleId, out var level)) return level;
            var m = HeadingStyleRe.Match(styleId);
            return m.Success ? int.Parse(m.Groups[1].Value) : 0;
        }

        private static string ReadText(Paragraph paragraph)
            => string.Concat(paragraph.Descendants<Text>().Select(t => t.Text)).Trim();

        private static string NeighbourText(List<Paragraph> paragraphs, int index, int step)
        {
            for (int i = index + step; i >= 0 && i < paragraphs.Count; i += step)
            {
                var text = ReadText(paragraphs[i]);
                if (!string.IsNullOrWhiteSpace(text))
                    return text.Length > 40 ? text[..40] + "…" : text;
            }
            return "";
        }
    }
}
