/*
 * Parses, formats and rewrites knowledge-base citation anchors of the form [kb:item#cchunk:ppage]
 * in plain text. Every reading path (Scan, ScanDistinct, Rewrite, TryParse) runs Pattern and then
 * FromMatch, so they all share one rule: an anchor whose item ID overflows long never becomes a
 * Hit. Hit.Canonical re-renders a hit through Format, which folds variant spellings such as
 * leading zeros into one key. ScanDistinct deduplicates on that key in first-appearance order.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>引用锚点 <c>[kb:{itemId}#c{chunkId}:p{page}]</c>：从工具结果带到回答正文，按正文里实际出现的锚点生成真实参考文献。
    /// <para>设计点：锚点以<b>纯文本</b>返回（不复用 <c>tool_contract::Sources</c>）。</para>
    /// <para>格式必须同时在这三处复刻（任一处改动都要一起改）：
    /// <list type="bullet">
    /// <item><description>生产侧：<c>KnowledgeBaseTool::result_line</c>（Rust，单一格式化点）；</description></item>
    /// <item><description>担保条文：<c>ChatAgentToolService.KbAnswerLanguage</c> 末尾那句 of <c>GetToolResultDisciplineAddendum</c>；</description></item>
    /// <item><description>本类的 <see cref="Pattern"/> 与 <c>KB_ANCHOR_PATTERN</c>（Rust）。</description></item></list></para>
    /// <para>Rust 收敛只在**回答正文**里把锚点渲染成 [n]；工具参数与 UI 原文保持不动。格式 v1 写死，不做版本位（YAGNI）。</para>
    /// </summary>
    public static class CitationAnchor
    {
        /// <summary>锚点语法（嵌在工具结果文本里的契约载体）。<see cref="UsageNote"/> 负责命令式转述。</summary>
        public const string SyntaxHint = "[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]";

        /// <summary>本类的显示名。</summary>
        public const string Name = "引用锚点";

        /// <summary>「怎么用这些锚点」的命令式转述，随工具结果一起给到 agent，
        /// 不依赖 agent 去查经验条目（2026-08-23）。
        /// <para>语气是硬要求：措辞一宽，上层普通模型就会在插入锚点**时**顺手改写——那比不给锚点更糟。</para></summary>
        public const string UsageNote =
            "⚠️ 引用以上条目时，把行末反引号里的锚点**原样**抄在那句话后面，不要改动其中的数字、不要自己编号、也不要写参考文献表——编号由系统按锚点分配并渲染。没在结果里出现过的条目不要凭印象编锚点。";

        /// <summary>锚点语法。这是一段**稳定契约**，不是文案：改任何部分都要同步 Rust 的 <c>KB_ANCHOR_PATTERN</c>
        /// 和生产侧输出模板，反过来担保条文是用它的样例写的（`[kb:587#c58542:p19]`）。
        /// CultureInvariant：不跟线程文化走。</summary>
        public static readonly Regex Pattern = new(
            @"\[kb:(\d+)(?:#c(\d+))?(?::p(\d+))?\]",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        public readonly struct Hit
        {
            public Hit(string raw, long itemId, long? chunkId, int? page, int index)
            { Raw = raw; ItemId = itemId; ChunkId = chunkId; Page = page; Index = index; }

            /// <summary>命中的原始文本（可能含前导零等变体写法——见 <see cref="Canonical"/>）。</summary>
            public string Raw { get; }
            public long ItemId { get; }
            /// <summary>
            /// Null when the #c part is absent and also when its digits overflow long. In the
            /// overflow case Canonical just drops the chunk, whereas an overflowing item ID drops
            /// the whole hit.
            /// </summary>
            public long? ChunkId { get; }
            /// <summary>
            /// Null when the :p part is absent or its digits overflow int.
            /// </summary>
            public int? Page { get; }
            /// <summary>
            /// Character offset of the match within the scanned text.
            /// </summary>
            public int Index { get; }

            /// <summary>规范化后的锚点：同一引用的不同写法会归到**同一个** key。</summary>
            public string Canonical => Format(ItemId, ChunkId, Page);
        }

        /// <summary>生产侧格式化（与 Rust <c>result_line</c> 一致：chunkless 条目不带 <c>#c</c>，无页码不带 <c>:p</c>）。</summary>
        public static string Format(long itemId, long? chunkId = null, int? page = null)
        {
            // Parts are appended in the order the Pattern groups expect, so Format output always
            // matches Pattern: Format(587, 58542, 19) gives [kb:587#c58542:p19], and Format(587,
            // page: 19) gives [kb:587:p19].
            var anchor = $"[kb:{itemId}";
            if (chunkId.HasValue) anchor += $"#c{chunkId.Value}";
            if (page.HasValue) anchor += $":p{page.Value}";
            return anchor + "]";
        }

        private static Hit? FromMatch(Match m)
        {
            // Group 1 is required by Pattern and holds only digits, so parsing fails only on
            // overflow. Leading zeros parse away, so [kb:007] yields ItemId 7 and Canonical
            // [kb:7].
            if (!long.TryParse(m.Groups[1].Value, out var itemId)) return null; // 数字溢出
            long? chunk = m.Groups[2].Success && long.TryParse(m.Groups[2].Value, out var c) ? c : null;
            int? page = m.Groups[3].Success && int.TryParse(m.Groups[3].Value, out var p) ? p : null;
            return new Hit(m.Value, itemId, chunk, page, m.Index);
        }

        /// <summary>按出现顺序扫描全部锚点（含重复；条目 ID 无法解析的锚点跳过）。</summary>
        public static List<Hit> Scan(string text)
        {
            var hits = new List<Hit>();
            // Null and empty input return an empty list instead of throwing.
            if (string.IsNullOrEmpty(text)) return hits;
            var ms = Pattern.Matches(text);
            for (int i = 0; i < ms.Count; i++)
                if (FromMatch(ms[i]) is { } h) hits.Add(h);
            return hits;
        }

        /// <summary>逐个改写锚点；<paramref name="replacement"/> 返回 null 表示**删除该锚点**（但不删其含锚点句子的其他文字——那句仍与证据相关）。</summary>
        public static string Rewrite(string text, Func<Hit, string?> replacement)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            // Overflowing matches are written back unchanged. A null replacement deletes only the
            // anchor, so "A [kb:5]." becomes "A .".
            return Pattern.Replace(text, m => FromMatch(m) is { } h ? replacement(h) ?? "" : m.Value);
        }

        /// <summary>按规范化形式去重（首次出现顺序保持），供参考文献编号用。</summary>
        public static List<Hit> ScanDistinct(string text)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<Hit>();
            foreach (var h in Scan(text))
                if (seen.Add(h.Canonical)) result.Add(h);
            return result;
        }

        /// <summary>字符串必须**整体**就是一个锚点（工具参数侧用）：命不中或带多余内容统一返回 false。</summary>
        public static bool TryParse(string? raw, out Hit hit)
        {
            hit = default;
            var m = raw == null ? null : Pattern.Match(raw);
            // Match finds the first anchor anywhere in the string, so comparing m.Value with raw
            // rejects surrounding text such as " [kb:5]" or "[kb:5] x".
            if (m == null || !m.Success || m.Value != raw) return false;
            if (FromMatch(m) is not { } h) return false;
            hit = h;
            return true;
        }
    }
}
