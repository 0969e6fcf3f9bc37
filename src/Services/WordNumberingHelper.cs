/*
 * Rebuilds the visible text of Word's automatic list numbering, which is stored as numbering
 * definitions rather than as paragraph text. BuildNumberingPrefixMap visits paragraphs in document
 * order and asks ComputePrefix for each one. ComputePrefix resolves the numId and level, either
 * directly or through the style map from BuildStyleNumbering. It then advances shared counters and
 * fills the level's template via FormatNumber. Because counters advance on every call, prefixes
 * are correct only when each paragraph is visited once, in order, within one map build.
 * GetFullText joins a stored prefix with a paragraph's text.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Word 自动编号：把段落的列表编号（numPr，段落上或样式上）按文档顺序算成可见的前缀文本，
    /// 例如 "第一章"、"1.2"、"(3)"，供按文本识别标题的逻辑使用。
    /// </summary>
    public static class WordNumberingHelper
    {
        /// <summary>
        /// Walks the body in document order and returns paragraph index → visible numbering prefix
        /// for every paragraph that carries Word list numbering. The index counts body paragraphs
        /// and, in place of each table, the direct paragraphs of its cells row by row, the order
        /// PaperAnalysisService reads them in.
        /// </summary>
        public static Dictionary<int, string> BuildNumberingPrefixMap(Body body, WordprocessingDocument doc)
        {
            var map = new Dictionary<int, string>();
            var numbering = doc.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
            if (numbering == null) return map;

            // Built once per map so ComputePrefix can fall back to style-defined numbering without
            // rescanning the styles part.
            var styleNumbering = BuildStyleNumbering(doc);
            // Counters are kept per abstract numbering definition, as Word does for lists that
            // share one.
            var counters = new Dictionary<int, int[]>();
            // The index advances for every visited paragraph, numbered or not, so the keys line up
            // with the reader's paragraph positions.
            int index = 0;

            void Visit(Paragraph para)
            {
                var prefix = ComputePrefix(para, numbering, styleNumbering, counters);
                if (!string.IsNullOrEmpty(prefix)) map[index] = prefix;
                index++;
            }

            // Only tables that are direct children of the body are expanded. A table nested inside
            // a cell is not visited, and its paragraphs get no index.
            foreach (var child in body.ChildElements)
            {
                if (child is Paragraph p) Visit(p);
                else if (child is Table table)
                {
                    foreach (var row in table.Elements<TableRow>())
                        foreach (var cell in row.Elements<TableCell>())
                            foreach (var cellPara in cell.Elements<Paragraph>())
                                Visit(cellPara);
                }
            }
            return map;
        }

        /// <summary>
        /// The paragraph's text (w:t runs) with its automatic numbering prefix in front. The prefix
        /// is followed by a space unless the level's suffix is "nothing".
        /// </summary>
        public static string GetFullText(Paragraph para, Dictionary<int, string>? numberingPrefixMap, int index)
        {
            // Only w:t text is joined, so tabs and breaks add nothing. Any trailing space after
            // the prefix is already part of the stored prefix.
            var text = string.Concat(para.Descendants<Text>().Select(t => t.Text));
            if (numberingPrefixMap == null || !numberingPrefixMap.TryGetValue(index, out var prefix) || string.IsNullOrEmpty(prefix))
                return text;
            return prefix + text;
        }

        private static Dictionary<string, (int NumId, int Level)> BuildStyleNumbering(WordprocessingDocument doc)
        {
            // Style IDs are matched ignoring case. Style numbering without an explicit level is
            // taken as level 0.
            var result = new Dictionary<string, (int, int)>(StringComparer.OrdinalIgnoreCase);
            var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
            if (styles == null) return result;
            foreach (var style in styles.Elements<Style>())
            {
                var numPr = style.StyleParagraphProperties?.NumberingProperties;
                if (numPr?.NumberingId?.Val?.Value is int numId && style.StyleId?.Value is { } id)
                    result[id] = (numId, numPr.NumberingLevelReference?.Val?.Value ?? 0);
            }
            return result;
        }

        private static string? ComputePrefix(Paragraph para, Numbering numbering,
            Dictionary<string, (int NumId, int Level)> styleNumbering, Dictionary<int, int[]> counters)
        {
            var pPr = para.ParagraphProperties;
            int? numId = pPr?.NumberingProperties?.NumberingId?.Val?.Value;
            int? ilvl = pPr?.NumberingProperties?.NumberingLevelReference?.Val?.Value;
            var styleId = pPr?.ParagraphStyleId?.Val?.Value;
            // Direct paragraph values win, and the style fills only what the paragraph leaves
            // unset. So a paragraph with its own numId but no ilvl takes the style's level.
            if (styleId != null && styleNumbering.TryGetValue(styleId, out var fromStyle))
            {
                numId ??= fromStyle.NumId;
                ilvl ??= fromStyle.Level;
            }
            // numId 0 switches numbering off.
            if (numId is null or 0) return null;
            // Out-of-range levels are clamped; for example, ilvl 12 is treated as level 8.
            int level = Math.Clamp(ilvl ?? 0, 0, 8);

            // The chain runs from the paragraph's numId to a w:num instance and then to its
            // abstractNum. A missing link at either step gives no prefix.
            var num = numbering.Elements<NumberingInstance>().FirstOrDefault(n => n.NumberID?.Value == numId);
            var abstractId = num?.AbstractNumId?.Val?.Value;
            if (abstractId == null) return null;
            var abstractNum = numbering.Elements<AbstractNum>().FirstOrDefault(a => a.AbstractNumberId?.Value == abstractId);
            if (abstractNum == null) return null;

            var levels = new Level?[9];
            for (int l = 0; l < 9; l++)
                levels[l] = abstractNum.Elements<Level>().FirstOrDefault(x => x.LevelIndex?.Value == l);
            // A level override in the instance replaces the abstract level; a start override sets
            // the start value.
            var starts = new int[9];
            // Levels without a start value start at 1.
            for (int l = 0; l < 9; l++)
                starts[l] = levels[l]?.StartNumberingValue?.Val?.Value ?? 1;
            // num cannot be null here, because abstractId was read from it.
            foreach (var ov in num!.Elements<LevelOverride>())
            {
                var l = ov.LevelIndex?.Value ?? -1;
                if (l < 0 || l > 8) continue;
                if (ov.Level != null) levels[l] = ov.Level;
                if (ov.StartOverrideNumberingValue?.Val?.Value is int s) starts[l] = s;
            }

            var lvl = levels[level];
            if (lvl == null) return null;

            // The first paragraph seen for an abstract list seeds every level to start−1, so the
            // increment below yields the start value.
            if (!counters.TryGetValue(abstractId.Value, out var c))
            {
                c = new int[9];
                for (int l = 0; l < 9; l++) c[l] = starts[l] - 1;
                counters[abstractId.Value] = c;
            }
            c[level]++;
            // Deeper levels reset after each item. After 1.1 and 1.2, a new level-0 item 2 makes
            // the next level-1 item 2.1.
            for (int l = level + 1; l < 9; l++) c[l] = starts[l] - 1;

            var format = lvl.NumberingFormat?.Val?.Value;
            var lvlText = lvl.LevelText?.Val?.Value ?? "";
            // The counter has already advanced, so bullet and unnumbered items still count toward
            // their list.
            if (format == NumberFormatValues.Bullet || format == NumberFormatValues.None) return null;

            // Under legal numbering, parent levels render as decimal. For example, level text
            // "%1.%2" with a Chinese-counting level 0 gives "1.2" rather than "一.2".
            bool legal = lvl.IsLegalNumberingStyle != null;
            var text = lvlText;
            for (int l = 0; l <= level; l++)
            {
                var placeholder = "%" + (l + 1);
                if (!text.Contains(placeholder)) continue;
                var fmt = legal && l < level ? NumberFormatValues.Decimal : (levels[l]?.NumberingFormat?.Val?.Value ?? NumberFormatValues.Decimal);
                // Math.Max stops an unused parent level from showing start−1. A first level-1 item
                // under an untouched level 0 (start 1) renders as "1.1", not "0.1".
                text = text.Replace(placeholder, FormatNumber(Math.Max(c[l], starts[l]), fmt));
            }
            if (string.IsNullOrWhiteSpace(text)) return null;

            var suffix = lvl.LevelSuffix?.Val?.Value;
            // A tab suffix, or no suffix at all, becomes a single space.
            return suffix == LevelSuffixValues.Nothing ? text : text + " ";
        }

        private static string FormatNumber(int n, NumberFormatValues format)
        {
            // All of these East Asian counting formats share one converter.
            if (format == NumberFormatValues.ChineseCounting || format == NumberFormatValues.ChineseCountingThousand
                || format == NumberFormatValues.IdeographTraditional || format == NumberFormatValues.TaiwaneseCounting
                || format == NumberFormatValues.JapaneseCounting)
                return ToChinese(n);
            if (format == NumberFormatValues.UpperLetter) return ToLetter(n).ToUpperInvariant();
            if (format == NumberFormatValues.LowerLetter) return ToLetter(n);
            if (format == NumberFormatValues.UpperRoman) return ToRoman(n);
            if (format == NumberFormatValues.LowerRoman) return ToRoman(n).ToLowerInvariant();
            if (format == NumberFormatValues.DecimalEnclosedCircle || format == NumberFormatValues.DecimalEnclosedCircleChinese)
                return n >= 1 && n <= 20 ? ((char)(0x2460 + n - 1)).ToString() : n.ToString();
            // Zero-padded to two digits, so 7 becomes "07" and 123 stays "123".
            if (format == NumberFormatValues.DecimalZero) return n.ToString("00");
            return n.ToString();
        }

        private static string ToChinese(int n)
        {
            const string digits = "零一二三四五六七八九";
            // Examples: 7 → 七, 10 → 十, 15 → 十五, 35 → 三十五. Zero and negatives give 零, and 100 or
            // more falls back to Arabic digits.
            if (n <= 0) return "零";
            if (n < 10) return digits[n].ToString();
            if (n < 20) return "十" + (n % 10 == 0 ? "" : digits[n % 10].ToString());
            if (n < 100) return digits[n / 10] + "十" + (n % 10 == 0 ? "" : digits[n % 10].ToString());
            return n.ToString();
        }

        private static string ToLetter(int n)
        {
            if (n <= 0) return "";
            // Word repeats the letter after z: 27 → aa.
            char ch = (char)('a' + (n - 1) % 26);
            // The letter repeats once per full cycle of 26, so 28 → bb and 53 → aaa. Zero and
            // negatives give an empty string.
            return new string(ch, (n - 1) / 26 + 1);
        }

        private static string ToRoman(int n)
        {
            // Values outside 1–3999 are returned as plain digits.
            if (n <= 0 || n >= 4000) return n.ToString();
            var values = new[] { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            var symbols = new[] { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new System.Text.StringBuilder();
            // Greedy subtraction over the paired tables; for example, 14 takes X and then IV,
            // giving "XIV".
            for (int i = 0; i < values.Length; i++)
                while (n >= values[i]) { sb.Append(symbols[i]); n -= values[i]; }
            return sb.ToString();
        }
    }
}
