/*
 * Stores which character ranges of an entry's text belong to which page, as a compact "start:end"
 * list, and answers page-number queries against it. Encode and Decode round-trip the list, and
 * Decode rejects the whole string if any span is malformed. PageAt maps one offset to a 1-based
 * page while skipping empty spans. PageRange applies PageAt to both ends of a half-open range. A
 * page number is a list position, so empty spans still take up a page slot.
 */
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 「条目原文里哪几段字符属于第几页」的编解码。
    ///
    /// <para><b>存储形态</b>：每页一个字符跨度，格式 <c>起:止</c>，用 <c>,</c> 分隔，
    /// 例如 <c>0:812,812:1604</c> 表示两页，原文的 0–812 是第 1 页、812–1604 是第 2 页。</para>
    /// </summary>
    public static class KnowledgePageSpans
    {
        public const string EmptyValue = "";

        /// <summary>编码成 "start:end,start:end,..."；空表返回空串。</summary>
        public static string Encode(IReadOnlyList<CharSpan>? spans)
        {
            if (spans == null || spans.Count == 0)
            {
                return EmptyValue;
            }
            var sb = new System.Text.StringBuilder(spans.Count * 12);
            for (int i = 0; i < spans.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // Nothing is validated here; Decode later rejects the whole string if any span has
                // a negative start or an end before its start.
                sb.Append(spans[i].Start).Append(':').Append(spans[i].End);
            }
            return sb.ToString();
        }

        /// <summary>解码；任何一段格式不对都返回空表。</summary>
        public static List<CharSpan> Decode(string? raw)
        {
            var result = new List<CharSpan>();
            if (string.IsNullOrWhiteSpace(raw))
            {
                return result;
            }
            foreach (string part in raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                int colon = part.IndexOf(':');
                // colon <= 0 rejects ":5" and a part with no colon. An extra colon, as in "1:2:3",
                // fails because "2:3" does not parse as an int.
                if (colon <= 0 || !int.TryParse(part[..colon], out int start) || !int.TryParse(part[(colon + 1)..], out int end)
                    || start < 0 || end < start)
                {
                    return new List<CharSpan>();
                }
                result.Add(new CharSpan(start, end));
            }
            return result;
        }

        /// <summary>是否至少有一页的跨度不为空。</summary>
        public static bool HasText(IReadOnlyList<CharSpan>? spans)
        {
            if (spans == null)
            {
                return false;
            }
            for (int i = 0; i < spans.Count; i++)
            {
                if (!spans[i].IsEmpty)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>偏移所在的页（从 1 开始）：起点不超过偏移的最后一个非空跨度；恰好落在页界上时
        /// 报后一页。偏移在所有跨度之前时报第一个非空跨度；没有映射时为 null。</summary>
        public static int? PageAt(IReadOnlyList<CharSpan>? spans, int offset)
        {
            if (spans == null || spans.Count == 0)
            {
                return null;
            }
            int? last = null;
            for (int i = 0; i < spans.Count; i++)
            {
                // Empty spans are skipped but still occupy a slot, so the page number stays i + 1.
                if (spans[i].IsEmpty)
                {
                    continue;
                }
                if (spans[i].Start > offset)
                {
                    // Stopping at the first start past the offset requires spans to be in
                    // ascending order. With 0:812,812:1604, offset 812 gives page 2, and offset
                    // 2000 also gives page 2.
                    break;
                }
                last = i + 1;
            }
            // Fallback for an offset before every non-empty start. With spans 100:200 and offset
            // 50 this gives page 1; if all spans are empty the result is null.
            if (last == null)
            {
                for (int i = 0; i < spans.Count; i++)
                {
                    if (!spans[i].IsEmpty)
                    {
                        return i + 1;
                    }
                }
            }
            return last;
        }

        /// <summary><c>[start, end)</c> 所跨的首页和末页，规则同 <see cref="PageAt"/>。
        /// 没有映射或区间为空时两者都是 null。</summary>
        public static (int? FirstPage, int? LastPage) PageRange(IReadOnlyList<CharSpan>? spans, int start, int end)
        {
            if (spans == null || spans.Count == 0 || end <= start)
            {
                return (null, null);
            }
            int? first = PageAt(spans, start);
            if (first == null)
            {
                return (null, null);
            }
            // end - 1 is used because the range is half-open. With 0:812,812:1604, the range [0,
            // 812) gives (1, 1), not (1, 2).
            int? last = PageAt(spans, end - 1) ?? first;
            // Clamps the result so LastPage is never below FirstPage.
            return last < first ? (first, first) : (first, last);
        }
    }
}
