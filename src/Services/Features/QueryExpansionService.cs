/*
 * Asks an AI provider to rewrite a search phrase into a few equivalent phrasings and caches
 * successful answers in memory for 30 minutes. ExpandWithStatusAsync checks the input, returns a
 * fresh cache entry when one exists, and otherwise calls CallAiAsync. CallAiAsync builds the
 * prompt with the "chat" policy model, sends it with one retry, and hands the reply to
 * ParseQueries. ParseQueries reads a {"queries":[...]} object or a bare array, and AddCandidate
 * trims, length-filters and deduplicates each string using CitationSearchStore.NormalizeTitle. A
 * status string tells why a result is empty; ExpandAsync discards it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// 检索词智能扩写服务。
    ///
    /// 思路：
    ///   1. LIKE 本质上是字符串匹配。库里英文、用户输入中文，天然对不上，
    ///      哪怕两边讲的是同一个概念（智慧化 ↔ Intelligence、AI-Powered）。
    ///   2. 解法是：在命中库之前，由 AI 按「同义词、缩写、翻译、上下位词」
    ///      "扩写"出几个等价检索式，叠加命中。
    ///   3. 扩写是可缓存的：同一查询 30 分钟内不会重复调 AI。
    /// </summary>
    public static class QueryExpansionService
    {
        // 缓存最多 256 条扩写结果
        private const int CacheMax = 256;
        /// <summary>
        /// Expiry is compared against DateTime.UtcNow, so local clock changes do not affect it.
        /// </summary>
        private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Keyed by the trimmed query with the dictionary's default comparer, so "GNN" and "gnn"
        /// are separate entries. The stored list is the same object that later callers receive.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (DateTime expires, List<string> value)> _cache
            = new ConcurrentDictionary<string, (DateTime, List<string>)>();

        /// <summary>
        /// 把一个检索句扩展成多个等价检索式。
        /// - 与原句相同的扩写会被排除
        /// - 每个扩写式都尽量"语义等价"，可以并列命中 LIKE 子句
        /// </summary>
        public static async Task<List<string>> ExpandAsync(
            string query,
            IAiProvider? provider,
            CancellationToken ct = default,
            int max = 3)
        {
            // Discards the status and returns an empty list for every failure case.
            var (expanded, _) = await ExpandWithStatusAsync(query, provider, ct, max);
            return expanded;
        }

        /// <summary>
        /// 同 ExpandAsync，但额外返回“失败原因”，供诊断使用。
        /// </summary>
        public static async Task<(List<string> expanded, string status)> ExpandWithStatusAsync(
            string query,
            IAiProvider? provider,
            CancellationToken ct = default,
            int max = 3)
        {
            var q = (query ?? "").Trim();
            if (q.Length == 0) return (new List<string>(), "empty_query");
            // Without a provider nothing is cached or called.
            if (provider == null) return (new List<string>(), "provider_unavailable");

            // 缓存命中（仅限未过期且有结果的情况）
            if (_cache.TryGetValue(q, out var cached) && cached.expires > DateTime.UtcNow)
            {
                if (cached.value is { Count: > 0 }) return (cached.value, "");
            }

            try
            {
                var (expanded, failStatus) = await CallAiAsync(q, provider, max, ct);
                if (expanded.Count > 0)
                {
                    // 简单容量控制：超出上限就整体清空再来
                    if (_cache.Count > CacheMax) _cache.Clear();
                    // The key ignores max, so a list cached for max 3 is returned unchanged to a
                    // later call that asks for 5.
                    _cache[q] = (DateTime.UtcNow.Add(CacheTtl), expanded);
                    return (expanded, "");
                }
                // Empty results are not cached, so the next call with the same query asks the AI
                // again.
                return (new List<string>(), string.IsNullOrWhiteSpace(failStatus) ? "no_queries" : failStatus);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either SendAsync or the retry delay lands here.
                return (new List<string>(), "cancelled");
            }
            catch (Exception ex)
            {
                return (new List<string>(), "ai_call_failed: " + ex.Message);
            }
        }

        // ============================================================
        //  内部：调用 AI 并把回复解析成“若干检索词”
        // ============================================================
        private static async Task<(List<string> queries, string status)> CallAiAsync(
            string query, IAiProvider provider, int max, CancellationToken ct)
        {
            var sb = new StringBuilder();
            // The count shown in the prompt is clamped to 1–5, the same bound AddCandidate
            // enforces on the parsed result.
            sb.AppendLine("你是学术检索词扩写助手。为下面的检索词生成最多 " + Math.Clamp(max, 1, 5) + " 个等价检索式：");
            sb.AppendLine("1. 中文近义词、同义词或上下位词（若检索词是中文）");
            sb.AppendLine("2. 英文翻译（若检索词是中文）；中文翻译（若检索词是英文）");
            sb.AppendLine("3. 常见英文缩写与全称互写（如 machine learning ↔ ML）");
            sb.AppendLine("要求：每个检索式 2–40 字，保留原意，不要解释，不要编号。");
            sb.AppendLine("只输出 JSON：{\"queries\":[\"...\",\"...\"]}");
            sb.AppendLine("检索词：" + query);

            // 复用 chat 入口的模型策略
            var policy = AcademicPaperAssistant.Services.AI.AiPolicyRegistry.Get("chat");
            var request = new AiRequest
            {
                Model = policy.Model,
                Temperature = 0.2,
                MaxTokens = 400,
                Messages = new List<AiMessage>
                {
                    new AiMessage { Role = "system", Content = "只输出合法 JSON，不要 markdown 代码块，不要解释。" },
                    new AiMessage { Role = "user", Content = sb.ToString() }
                }
            };

            var resp = await provider.SendAsync(request, ct);
            // One retry after 300 ms. Cancelling ct during the delay throws, and
            // ExpandWithStatusAsync reports that as "cancelled".
            if (!resp.Success)
            {
                // 失败允许 1 次重试
                await Task.Delay(300, ct);
                resp = await provider.SendAsync(request, ct);
            }
            if (!resp.Success)
                return (new List<string>(), "ai_request_failed: " + (resp.ErrorMessage ?? "unknown"));

            // The original query is passed in so that echoes of it are filtered out.
            var expanded = ParseQueries(resp.Content ?? "", query, max);
            if (expanded.Count == 0)
            {
                // 把 AI 原始回复的前 200 字带回去，方便诊断
                var preview = (resp.Content ?? "").Replace("\r", " ").Replace("\n", " ");
                // Example: a 500-character reply becomes its first 200 characters plus "…", with
                // line breaks already turned into spaces.
                if (preview.Length > 200) preview = preview.Substring(0, 200) + "…";
                return (new List<string>(), "ai_response_no_queries: " + preview);
            }
            return (expanded, "");
        }

        /// <summary>
        /// 解析 AI 返回：优先 JSON 对象 {"queries":[...]}，其次直接的 JSON 数组 [...]。
        /// 所有情形都会按相同的规则过滤：原句排除、长度过滤、去重。
        /// </summary>
        internal static List<string> ParseQueries(string raw, string original, int max)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return list;

            // 1) 试一下标准 JSON 对象
            var trimmed = raw.Trim();
            // Slices from the first '{' to the last '}', so JSON wrapped in prose or a code fence
            // still parses. Example: "```json {"queries":["ML"]} ```" is parsed as
            // {"queries":["ML"]}.
            var bracket = trimmed.IndexOf('{');
            var end = trimmed.LastIndexOf('}');
            if (bracket >= 0 && end > bracket)
            {
                try
                {
                    using var doc = JsonDocument.Parse(trimmed.Substring(bracket, end - bracket + 1));
                    var root = doc.RootElement;
                    // Any other property name or shape is ignored, and non-string array items are
                    // skipped.
                    if (root.TryGetProperty("queries", out var qs) && qs.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var q in qs.EnumerateArray())
                        {
                            if (q.ValueKind == JsonValueKind.String)
                                AddCandidate(list, q.GetString(), original, max);
                        }
                    }
                }
                catch
                {
                    // 解析失败 → 落到下方数组解析
                }
            }

            // 2) 试一下是不是直接是个数组（AI 有时会忘了包壳）
            if (list.Count == 0)
            {
                // Runs whenever the object step produced nothing, including when "queries" existed
                // but every entry was filtered out.
                bracket = trimmed.IndexOf('[');
                end = trimmed.LastIndexOf(']');
                if (bracket >= 0 && end > bracket)
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(trimmed.Substring(bracket, end - bracket + 1));
                        var root = doc.RootElement;
                        if (root.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var q in root.EnumerateArray())
                            {
                                if (q.ValueKind == JsonValueKind.String)
                                    AddCandidate(list, q.GetString(), original, max);
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            return list;
        }

        private static void AddCandidate(List<string> list, string? candidate,
                                         string original, int max)
        {
            // Strips surrounding whitespace, then quotes and ASCII or full-width end punctuation,
            // from both ends before any length check.
            var t = (candidate ?? "").Trim().Trim('"', '\'', '。', '；', ';', ',');
            // Keeps 2–60 characters after trimming, looser than the 2–40 the prompt asks for.
            if (t.Length < 2 || t.Length > 60) return;          // 长度过滤
            if (t.Contains('\n') || t.Contains('\r')) return;   // 禁多行

            // 忽略与原句（或已有扩写）归一化后相同的重复
            var key = CitationSearchStore.NormalizeTitle(t);
            // A candidate with no letters or digits, such as "--", normalizes to empty and is
            // rejected.
            if (key.Length == 0) return;
            // Example: original "Machine Learning" rejects the candidate "machine-learning",
            // because both normalize to "machinelearning".
            if (key == CitationSearchStore.NormalizeTitle(original)) return;
            if (list.Any(x => CitationSearchStore.NormalizeTitle(x) == key)) return;

            // Once the clamped cap is reached, further candidates are silently dropped.
            if (list.Count < Math.Clamp(max, 1, 5)) list.Add(t);
        }
    }
}
