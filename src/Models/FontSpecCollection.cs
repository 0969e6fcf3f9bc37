/*
 * Maps Chinese named font sizes to points and back, and steps a size down one rung on a descending
 * ladder built from that table. Also holds the default font for each part of a paper. FontSpec is
 * a mutable record of typeface, western typeface, size, size name, weight, italic, colour and
 * alignment, and FontSpecCollection gives each part its own FontSpec instance. Ladder is built
 * once from NameToPt, so the two cannot drift apart. A size missing from the table is returned
 * unchanged by StepDownOne and gets an empty name from ToSizeName.
 */
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 字号名（中文国标）↔ 磅值（pt）映射。
    /// </summary>
    public static class ChineseFontSizes
    {
        /// <summary>
        /// Keyed by size name with a case-insensitive comparer. All sixteen values are distinct, so
        /// a point value maps back to at most one name.
        /// </summary>
        public static readonly Dictionary<string, float> NameToPt = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["初号"] = 42f,
            ["小初"] = 36f,
            ["一号"] = 26f,
            ["小一"] = 24f,
            ["二号"] = 22f,
            ["小二"] = 18f,
            ["三号"] = 16f,
            ["小三"] = 15f,
            ["四号"] = 14f,
            ["小四"] = 12f,
            ["五号"] = 10.5f,
            ["小五"] = 9f,
            ["六号"] = 7.5f,
            ["小六"] = 6.5f,
            ["七号"] = 5.5f,
            ["八号"] = 5f,
        };

        /// <summary>按磅值降序排列的去重字号阶梯</summary>
        private static readonly float[] Ladder = NameToPt.Values
            .Distinct().OrderByDescending(v => v).ToArray();

        /// <summary>取比给定磅值低一档的字号；不在阶梯范围内时返回原值。</summary>
        public static float StepDownOne(float pt)
        {
            // The loop stops one short of the end because it reads Ladder[i + 1]. So the smallest
            // size, 5, is never matched exactly here and falls through to be returned unchanged.
            for (int i = 0; i < Ladder.Length - 1; i++)
            {
                // A hit within 0.01 pt returns the next smaller rung: 14 gives 12, 10.5 gives 9,
                // and 42 gives 36.
                if (System.Math.Abs(Ladder[i] - pt) < 0.01f) return Ladder[i + 1];
                // A value between two rungs drops to the lower one: 13 lies between 14 and 12 and
                // gives 12.
                if (Ladder[i] > pt && Ladder[i + 1] < pt) return Ladder[i + 1];
            }
            // Reached only for values above 42 or at or below 5, such as 50 or 4, which are
            // returned unchanged.
            return pt;
        }

        /// <summary>由磅值得到字号名（如 12 -&gt; '小四'），无匹配时返回空串。</summary>
        public static string ToSizeName(float pt)
        {
            // Compares within 0.01 pt, so 10.5 cast from double still finds its name. 13 matches
            // nothing and yields the empty string.
            foreach (var kv in NameToPt)
                if (System.Math.Abs(kv.Value - pt) < 0.01f) return kv.Key;
            return "";
        }
    }

    /// <summary>
    /// The defaults describe a 12 pt, left-aligned run that is neither bold nor italic, with empty
    /// colour and size name.
    /// </summary>
    public class FontSpec
    {
        public string FontName { get; set; } = "宋体";
        public string FontNameWestern { get; set; } = "Times New Roman";
        /// <summary>
        /// Stored as double while the size table uses float, so lookups cast, as ResolveStyle does.
        /// </summary>
        public double FontSize { get; set; } = 12;
        /// <summary>
        /// Kept by hand next to FontSize, since nothing in this class ties the two together. The
        /// defaults below pair each size with its table name, e.g. 14 with 四号.
        /// </summary>
        public string FontSizeName { get; set; } = "";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public string Color { get; set; } = "";
        /// <summary>
        /// Free-form string. ResolveStyle treats a blank value as unset and fills in Center or Left
        /// for captions and notes.
        /// </summary>
        public string Alignment { get; set; } = "Left";
    }

    /// <summary>
    /// Each collection creates its own FontSpec per property, so editing one collection's fonts
    /// never reaches another's. ResolveStyle hands these same objects out and clones one before
    /// changing it.
    /// </summary>
    public class FontSpecCollection
    {
        public FontSpec CoverType { get; set; } = new FontSpec { FontName = "宋体", FontSize = 42, FontSizeName = "初号", Bold = true, Alignment = "Center" };
        public FontSpec CoverTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 26, FontSizeName = "一号", Bold = true, Alignment = "Center" };
        public FontSpec CoverInfo { get; set; } = new FontSpec { FontName = "楷体", FontSize = 14, FontSizeName = "四号", Bold = false };

        public FontSpec Heading1 { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec Heading2 { get; set; } = new FontSpec { FontName = "黑体", FontSize = 14, FontSizeName = "四号", Bold = true };
        public FontSpec Heading3 { get; set; } = new FontSpec { FontName = "黑体", FontSize = 12, FontSizeName = "小四", Bold = true };
        public FontSpec Heading4 { get; set; } = new FontSpec { FontName = "黑体", FontSize = 12, FontSizeName = "小四", Bold = true };
        public FontSpec Heading5 { get; set; } = new FontSpec { FontName = "黑体", FontSize = 12, FontSizeName = "小四", Bold = true };

        /// <summary>
        /// The body size also steers captions and notes. Any of them set to this same size is
        /// stepped one rung smaller when resolved, so with 14 here a 14 pt caption comes out at 12.
        /// </summary>
        public FontSpec BodyText { get; set; } = new FontSpec { FontName = "宋体", FontSize = 14, FontSizeName = "四号", Bold = false, Alignment = "Justify" };

        public FontSpec AbstractTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec AbstractBody { get; set; } = new FontSpec { FontName = "宋体", FontSize = 14, FontSizeName = "四号" };
        public FontSpec AbstractTitleEn { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec AbstractBodyEn { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 14, FontSizeName = "四号" };

        public FontSpec KeywordLabel { get; set; } = new FontSpec { FontName = "黑体", FontSize = 14, FontSizeName = "四号", Bold = true };
        public FontSpec KeywordContent { get; set; } = new FontSpec { FontName = "宋体", FontSize = 14, FontSizeName = "四号" };
        public FontSpec KeywordLabelEn { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 14, FontSizeName = "四号", Bold = true };
        public FontSpec KeywordContentEn { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 14, FontSizeName = "四号" };

        /// <summary>
        /// Captions default to 9 pt against the 14 pt body, so the step-down in ResolveStyle leaves
        /// them as they are.
        /// </summary>
        public FontSpec TableCaption { get; set; } = new FontSpec { FontName = "黑体", FontSize = 9, FontSizeName = "小五", Bold = true, Alignment = "Center" };
        public FontSpec TableHeader { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五", Bold = true, Alignment = "Center" };
        public FontSpec TableBody { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五", Alignment = "Center" };
        public FontSpec Equation { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 12, FontSizeName = "小四", Alignment = "Center" };
        public FontSpec FigureCaption { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五", Alignment = "Center" };

        public FontSpec TocTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec ReferenceTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec ReferenceBody { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五" };

        /// <summary>致谢：标题与正文字体</summary>
        public FontSpec AcknowledgementTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec AcknowledgementBody { get; set; } = new FontSpec { FontName = "宋体", FontSize = 14, FontSizeName = "四号" };

        /// <summary>附录：标题与正文字体</summary>
        public FontSpec AppendixTitle { get; set; } = new FontSpec { FontName = "黑体", FontSize = 15, FontSizeName = "小三", Bold = true, Alignment = "Center" };
        public FontSpec AppendixBody { get; set; } = new FontSpec { FontName = "宋体", FontSize = 14, FontSizeName = "四号" };

        public FontSpec Header { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五", Alignment = "Center" };
        public FontSpec PageNumber { get; set; } = new FontSpec { FontName = "Times New Roman", FontSize = 9, FontSizeName = "小五", Alignment = "Center" };
        /// <summary>
        /// No Alignment is set, so the FontSpec default of Left applies.
        /// </summary>
        public FontSpec Footnote { get; set; } = new FontSpec { FontName = "宋体", FontSize = 7.5, FontSizeName = "小六" };
        public FontSpec CaptionNote { get; set; } = new FontSpec { FontName = "宋体", FontSize = 9, FontSizeName = "小五", Alignment = "Left" };
    }
}
