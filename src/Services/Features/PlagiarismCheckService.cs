/*
 * Estimates duplication in a paper in three stages. First, it splits the text into chunks of about
 * four sentences and compares every pair by cosine similarity of character-bigram frequency
 * vectors. In full mode it then queries literature search sources with up to five sentences spread
 * across the paper, scoring returned titles and abstracts the same way. Finally, it asks an AI
 * prompt for a verdict only when an internal pair exceeds 0.75 or an external hit exceeds 0.6. The
 * matches, a duplicate rate over all chunk pairs and a tiered suggestion are returned together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features
{
    public class PlagiarismCheckService : IFeatureService
    {
        public string FeatureId => "plagiarism_check";

        /// <summary>
        /// Takes one Dictionary&lt;string, object&gt; with content and mode keys, or content and
        /// mode positionally. Any mode other than exactly full skips the external search, leaving
        /// only the internal check and the optional AI verdict.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                string mode = "full";
                string? content = null;

                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> dict)
                {
                    content = dict.TryGetValue("content", out var c) ? c?.ToString() : null;
                    mode = dict.TryGetValue("mode", out var m) ? m?.ToString() ?? "full" : "full";
                }
                else
                {
                    content = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                    mode = parameters.Length > 1 ? parameters[1]?.ToString() ?? "full" : "full";
                }

                // A short string naming an existing file is swapped for the parsed document text.
                // A parse that yields nothing or throws ends the call with a failure.
                if (!string.IsNullOrWhiteSpace(content) && content.Length < 500 && File.Exists(content))
                {
                    try
                    {
                        var parser = AppServiceProvider.GetService<Documents.IDocumentParser>();
                        if (parser != null && parser.CanParse(content))
                        {
                            var parseResult = parser.Parse(content);
                            content = parseResult.Content;
                            if (string.IsNullOrWhiteSpace(content))
                                return ServiceResult.Fail(parseResult.Error ?? "无法从文档提取内容，请确认文件包含可复制的文字");
                        }
                    }
                    catch (Exception ex)
                    {
                        return ServiceResult.Fail("文档解析失败：" + ex.Message);
                    }
                }

                if (string.IsNullOrWhiteSpace(content))
                    return ServiceResult.Fail("论文内容不能为空");

                // Phase 1: Internal self-similarity check using local TF-IDF
                var internalResults = RunInternalCheck(content);

                // Phase 2: External database search (only if mode == "full")
                var externalHits = new List<ExternalMatch>();
                if (mode == "full")
                {
                    // Extract key sentences for external search
                    var keySentences = ExtractKeySentences(content, 5);
                    foreach (var sentence in keySentences)
                    {
                        // Each sentence's search is wrapped separately, so an exception drops only
                        // that sentence's hits and the loop continues with the next sentence.
                        try
                        {
                            // The query is only the sentence's first 120 characters, but the score
                            // below compares the whole sentence against the result's title plus
                            // abstract.
                            var results = await CitationSearchService.MultiSourceSearchAsync(
                                sentence.Substring(0, Math.Min(sentence.Length, 120)), 3,
                                new[] { "SemanticScholar", "OpenAlex", "CrossRef" }
                            );
                            foreach (var r in results)
                            {
                                var similarity = ComputeSimilarity(sentence, r.Title + " " + r.Abstract);
                                if (similarity > 0.4) // Threshold for potential match
                                {
                                    externalHits.Add(new ExternalMatch
                                    {
                                        QuerySentence = sentence.Substring(0, Math.Min(sentence.Length, 200)),
                                        MatchedTitle = r.Title,
                                        MatchedSource = r.Source,
                                        MatchedUrl = r.Url,
                                        Similarity = Math.Round(similarity, 3)
                                    });
                                }
                            }
                        }
                        catch { }
                    }
                }

                // Phase 3: LLM-assisted analysis (only if suspicious matches found)
                var hasSuspicious = internalResults.Any(r => r.Similarity > 0.75) ||
                                    externalHits.Any(h => h.Similarity > 0.6);

                string aiVerdict = "";
                // The AI step runs only when a suspicious match exists. A failed response or an
                // exception leaves aiVerdict empty, which the result reports as null.
                if (hasSuspicious)
                {
                    var aiInput = BuildAiInput(content, internalResults, externalHits);
                    var truncatedAi = aiInput.Length > 120000 ? aiInput.Substring(0, 120000) : aiInput;
                    try
                    {
                        var promptService = new PromptService();
                        var promptParameters = new Dictionary<string, string>
                        {
                            ["content"] = truncatedAi
                        };
                        var aiResponse = await promptService.ExecuteAsync(
                            "plagiarism_check", promptParameters);
                        if (aiResponse.Success)
                            aiVerdict = aiResponse.Content ?? "";
                    }
                    catch { }
                }

                // Compile final report
                var topSegments = internalResults
                    .OrderByDescending(r => r.Similarity)
                    .Take(10)
                    .Select(r => new { r.SegmentA, r.SegmentB, Similarity = Math.Round(r.Similarity, 3), r.RiskLevel })
                    .ToList();

                var totalInternalSimilarities = internalResults.Count;
                // highRiskCount uses the same 0.75 cut as the AI trigger, which is lower than the
                // 0.85 needed for the top RiskLevel label.
                var highRiskCount = internalResults.Count(r => r.Similarity > 0.75);
                // Gives the percentage of all compared chunk pairs scoring above 0.5. It is zero
                // when there are fewer than two chunks or no pair reached 0.5.
                var chunkCount = (double)SplitIntoChunks(content, 4).Count;
                // Example: 5 chunks give 5 × 4 / 2 = 10 pairs; if 3 pairs score above 0.5, the
                // rate is 3 / 10 × 100 = 30. The split is recomputed with the same arguments
                // RunInternalCheck used, so both counts refer to the same chunks.
                var totalPairs = chunkCount * (chunkCount - 1) / 2;
                var overallRate = totalInternalSimilarities > 0 && totalPairs > 0
                    ? internalResults.Count(r => r.Similarity > 0.5) / totalPairs * 100
                    : 0;

                return ServiceResult.Ok("查重完成", new
                {
                    mode,
                    estimatedDuplicateRate = Math.Round(overallRate, 1),
                    totalSegments = internalResults.Count,
                    highRiskSegments = highRiskCount,
                    internalCheck = topSegments,
                    externalMatches = externalHits.OrderByDescending(h => h.Similarity).Take(10).ToList(),
                    aiVerdict = string.IsNullOrEmpty(aiVerdict) ? null : aiVerdict,
                    suggestion = GetSuggestion(overallRate, highRiskCount, externalHits.Count)
                });
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail("查重失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Compares every chunk with every later chunk, so n chunks cost n(n−1)/2 comparisons. Only
        /// pairs scoring at least 0.5 are kept, each side cut to 150 characters for display, and
        /// fewer than two chunks yields an empty list. A score above 0.85 is labelled high, above
        /// 0.7 medium and anything else low, so exactly 0.7 is low.
        /// </summary>
        private static List<InternalMatch> RunInternalCheck(string content)
        {
            var segments = SplitIntoChunks(content, 4); // ~4 sentences per chunk
            if (segments.Count < 2) return new List<InternalMatch>();

            var vectors = segments.Select(BuildTfidfVector).ToList();
            var results = new List<InternalMatch>();

            for (int i = 0; i < vectors.Count; i++)
            {
                for (int j = i + 1; j < vectors.Count; j++)
                {
                    var similarity = CosineSimilarity(vectors[i], vectors[j]);
                    if (similarity >= 0.5)
                    {
                        results.Add(new InternalMatch
                        {
                            SegmentA = TruncateText(segments[i], 150),
                            SegmentB = TruncateText(segments[j], 150),
                            Similarity = similarity,
                            RiskLevel = similarity > 0.85 ? "高风险" : similarity > 0.7 ? "中风险" : "低风险"
                        });
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// The regex splits after each Chinese or ASCII sentence terminator or newline, keeping the
        /// terminator with its sentence and dropping the whitespace that follows. Fragments of 10
        /// characters or fewer are discarded before grouping. Groups are joined with no separator,
        /// and a group of 30 characters or fewer, such as a short trailing remainder, is dropped.
        /// </summary>
        private static List<string> SplitIntoChunks(string text, int sentencesPerChunk)
        {
            // Split by sentence delimiters
            var sentences = Regex.Split(text, @"(?<=[。！？.!?\n])\s*")
                .Select(s => s.Trim())
                .Where(s => s.Length > 10)
                .ToList();

            var chunks = new List<string>();
            for (int i = 0; i < sentences.Count; i += sentencesPerChunk)
            {
                var chunk = string.Join("", sentences.Skip(i).Take(sentencesPerChunk));
                if (chunk.Length > 30)
                    chunks.Add(chunk);
            }
            return chunks;
        }

        /// <summary>
        /// Maps each bigram to its share of all bigrams in the text. For example, ABAB yields AB,
        /// BA, AB, so AB maps to 2/3 and BA to 1/3. Text with fewer than two non-punctuation
        /// characters gives an empty map, and the division loop never runs.
        /// </summary>
        private static Dictionary<string, double> BuildTfidfVector(string text)
        {
            var tokens = Tokenize(text);
            var freq = new Dictionary<string, double>();
            var docLength = (double)tokens.Count;

            foreach (var t in tokens)
            {
                freq[t] = freq.GetValueOrDefault(t) + 1;
            }

            // Normalize by document length
            foreach (var key in freq.Keys.ToList())
            {
                freq[key] = freq[key] / docLength;
            }

            return freq;
        }

        /// <summary>
        /// Punctuation and whitespace are stripped first, so bigrams span word and sentence
        /// boundaries; for example, AB, CD becomes ABCD and yields AB, BC and CD.
        /// </summary>
        private static List<string> Tokenize(string text)
        {
            // Character bigrams
            var tokens = new List<string>();
            // Remove punctuation and whitespace
            var cleaned = Regex.Replace(text, @"[\p{P}\s]+", "");

            for (int i = 0; i < cleaned.Length - 1; i++)
            {
                tokens.Add(cleaned.Substring(i, 2));
            }

            return tokens;
        }

        /// <summary>
        /// Missing keys count as zero, so only shared bigrams add to the dot product, and with
        /// non-negative values the result lies between 0 and 1. A vector with near-zero norm, such
        /// as an empty one, returns 0 instead of dividing by zero.
        /// </summary>
        private static double CosineSimilarity(Dictionary<string, double> a, Dictionary<string, double> b)
        {
            var allKeys = new HashSet<string>(a.Keys);
            allKeys.UnionWith(b.Keys);

            double dot = 0, normA = 0, normB = 0;
            foreach (var key in allKeys)
            {
                var va = a.GetValueOrDefault(key);
                var vb = b.GetValueOrDefault(key);
                dot += va * vb;
                normA += va * va;
                normB += vb * vb;
            }

            if (normA < 1e-10 || normB < 1e-10) return 0;
            return dot / (Math.Sqrt(normA) * Math.Sqrt(normB));
        }

        /// <summary>
        /// Keeps sentences longer than 20 characters. When there are more than maxSentences, it
        /// samples them at a stride of count / maxSentences: 12 sentences with 5 wanted give stride
        /// 2 and indices 0, 2, 4, 6, 8, 10, and the final Take keeps the first five. With
        /// maxSentences or fewer, all are returned in order; with none, the list is empty.
        /// </summary>
        private static List<string> ExtractKeySentences(string content, int maxSentences)
        {
            var sentences = new List<string>();
            var allSentences = Regex.Split(content, @"(?<=[。！？.!?\n])\s*")
                .Select(s => s.Trim())
                .Where(s => s.Length > 20)
                .ToList();

            // Pick sentences spread across the document
            var indices = new List<int>();
            if (allSentences.Count > maxSentences)
            {
                for (int i = 0; i < allSentences.Count; i += allSentences.Count / maxSentences)
                {
                    if (sentences.Count < maxSentences)
                        indices.Add(i);
                }
            }
            else
            {
                indices = Enumerable.Range(0, allSentences.Count).ToList();
            }

            foreach (var idx in indices)
            {
                if (idx < allSentences.Count)
                    sentences.Add(allSentences[idx]);
            }

            return sentences.Take(maxSentences).ToList();
        }

        /// <summary>
        /// Scores two arbitrary strings with the same bigram vectors and cosine measure as the
        /// internal check, so the external thresholds use the same 0 to 1 scale.
        /// </summary>
        private static double ComputeSimilarity(string a, string b)
        {
            var vecA = BuildTfidfVector(a);
            var vecB = BuildTfidfVector(b);
            return CosineSimilarity(vecA, vecB);
        }

        /// <summary>
        /// Builds the AI prompt body from three parts: the paper's first 2,000 characters, up to
        /// five internal pairs above 0.75, and the first five external hits in the order they were
        /// found rather than by score.
        /// </summary>
        private static string BuildAiInput(string content, List<InternalMatch> internalResults, List<ExternalMatch> externalHits)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== 论文内容摘要 ===");
            sb.AppendLine(content.Substring(0, Math.Min(content.Length, 2000)));
            sb.AppendLine();

            if (internalResults.Any(r => r.Similarity > 0.75))
            {
                sb.AppendLine("=== 内部高相似度段落 ===");
                foreach (var r in internalResults.Where(r => r.Similarity > 0.75).Take(5))
                {
                    sb.AppendLine($"[相似度: {r.Similarity:F2}]");
                    sb.AppendLine($"A: {r.SegmentA}");
                    sb.AppendLine($"B: {r.SegmentB}");
                    sb.AppendLine();
                }
            }

            if (externalHits.Any())
            {
                sb.AppendLine("=== 外部检索匹配 ===");
                foreach (var h in externalHits.Take(5))
                {
                    sb.AppendLine($"[相似度: {h.Similarity:F2}, 来源: {h.MatchedSource}]");
                    sb.AppendLine($"查询: {h.QuerySentence}");
                    sb.AppendLine($"匹配: {h.MatchedTitle}");
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Checks tiers in order. The all-clear message needs a rate under 5 with no high-risk
        /// pairs and no external hits; otherwise the rate alone picks the tier. For example, rate 3
        /// with one external hit gets the under-15 message, and 30 or more gets the strongest
        /// warning.
        /// </summary>
        private static string GetSuggestion(double rate, int highRiskCount, int externalCount)
        {
            if (rate < 5 && highRiskCount == 0 && externalCount == 0)
                return "论文原创性良好，未发现明显重复内容。建议使用知网/维普等专业系统做最终验证。";
            if (rate < 15)
                return "存在少量相似内容，可能是合理引用或常见表述。建议检查标记段落，确保正确引用。";
            if (rate < 30)
                return "存在较明显重复，建议仔细审查高相似度段落，添加引用标注或进行改写。";
            return "重复率偏高，强烈建议在提交前进行大幅修改并降重处理。";
        }

        /// <summary>
        /// The appended ellipsis means the result can be up to maxLen + 3 characters long.
        /// </summary>
        private static string TruncateText(string text, int maxLen)
            => text.Length > maxLen ? text.Substring(0, maxLen) + "..." : text;

        private class InternalMatch
        {
            public string SegmentA { get; set; } = "";
            public string SegmentB { get; set; } = "";
            public double Similarity { get; set; }
            public string RiskLevel { get; set; } = "";
        }

        /// <summary>
        /// Similarity here is rounded to three decimals when stored, whereas InternalMatch keeps
        /// the raw score and is rounded only in the report.
        /// </summary>
        private class ExternalMatch
        {
            public string QuerySentence { get; set; } = "";
            public string MatchedTitle { get; set; } = "";
            public string MatchedSource { get; set; } = "";
            public string MatchedUrl { get; set; } = "";
            public double Similarity { get; set; }
        }
    }
}
