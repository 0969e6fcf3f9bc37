/*
 * Checks parsed citations against reference data and labels each as verified, mismatched,
 * suspicious, not found or unparseable. Each citation first goes to the local search store, then
 * to a CrossRef DOI lookup, then to staged multi-source title searches that widen only while the
 * best title score stays low. The best candidate's title similarity picks the status, and
 * CompareFields decides between Verified and Mismatch. Verified and mismatched matches are saved
 * back to the store and marked. The batch entry point runs single checks three at a time and
 * reports progress as each one finishes.
 */
using System;
using System.Text.Json;
using System.Net.Http;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Features;
namespace AcademicPaperAssistant.Services;
/// <summary>
/// 有源文献校验：解析 → 真实检索 → 比对，使每个引用都带“这条文献是否真存在”的证据
/// </summary>
public class CitationVerifyService
{
/// <summary>
/// Title similarity at or above this value counts as the same paper, so field comparison decides
/// between Verified and Mismatch.
/// </summary>
private const double VerifiedThreshold = 0.82; // 高匹配=verified
/// <summary>
/// Similarity in [0.55, 0.82) gives Suspicious with a note for manual review. Below 0.55 a
/// candidate is treated as no match.
/// </summary>
private const double SuspiciousThreshold = 0.55; // 中匹配=suspicious
/// <summary>批量校验（带并发控制，避免触发目标站风控）</summary>
    public static Task<List<VerifyResult>> VerifyBatchAsync(
        IEnumerable<string> lines,
        IProgress<(int done, int total, string text)>? progress = null,
        CancellationToken ct = default)
    {
        // Forwards with no per-item callback, so only progress is reported.
        return VerifyBatchAsync(lines, progress, onEachResult: null, ct);
    }
/// <summary>批量校验（带每条回调，校验完一条立刻通知调用方）</summary>
public static async Task<List<VerifyResult>> VerifyBatchAsync(
IEnumerable<string> lines,
IProgress<(int done, int total, string text)>? progress,
Action<VerifyResult, int>? onEachResult,
CancellationToken ct = default)
        {
            // Blank lines are dropped before parsing, so result indexes and callback indexes count
            // non-blank lines, not positions in the original input.
            var inputs = lines.Where(l => !string.IsNullOrWhiteSpace(l))
                              .Select(CitationParser.Parse)
                              .ToList();
            // Each task writes its own slot, so the returned list keeps input order whatever order
            // the lookups finish in.
            var results = new VerifyResult[inputs.Count];
            int done = 0;
            // 并发3
using var sem = new SemaphoreSlim(3, 3);
// Every task is created at once. The semaphore lets at most three run VerifySingleAsync together,
// which means onEachResult can be called concurrently from different threads.
var tasks = inputs.Select(async (parsed, i) =>
{
// If cancellation fires while waiting, the exception is thrown before the try, so no Release or
// progress report happens for that item.
await sem.WaitAsync(ct);
try
{
ct.ThrowIfCancellationRequested();
results[i] = await VerifySingleAsync(parsed, ct);
onEachResult?.Invoke(results[i], i);
}
finally
{
sem.Release();
// The counter is shared by concurrent tasks, hence Interlocked. It sits in finally, so failed
// items still advance progress.
int d = Interlocked.Increment(ref done);
progress?.Report((d, inputs.Count, $"正在验证第 {d}/{inputs.Count} 条"));
}
}).ToArray();
// An exception from any item surfaces here and the batch result is not returned.
await Task.WhenAll(tasks);
return results.ToList();
}
/// <summary>单条：先查本地综合检索库（含已核验记录），再判定</summary>
public static async Task<VerifyResult> VerifySingleAsync(ParsedCitation parsed, CancellationToken ct = default)
{
// Status is filled in by the first stage that settles it; every early return leaves later stages
// unrun.
var vr = new VerifyResult { Input = parsed };
    // ── ① 输入长度前置校验（任何规则之前，短于6字符直接拒绝）──
    var queryTitle = string.IsNullOrEmpty(parsed.Title) ? parsed.Raw : parsed.Title;
    // An empty Title falls back to the raw line. Under 6 non-blank characters there is too little
    // text to search, so the check stops here.
    if (queryTitle.Trim().Length < 6)
    {
        vr.Status = VerifyStatus.ParseFailed;
        vr.NotFoundReason = "标题解析内容过短（< 6 字符），无法进行文献检索。建议手动检查该引用。";
        return vr;
    }

    // ── ② 本地综合检索库先查（已核验优先，知网/万方等也会累积到本地）──
    var hit = CitationSearchStore.FindBest(parsed.Doi, parsed.Title, parsed.Year);
// The store hit is scored against parsed.Title, not queryTitle. With no parsed title the score is
// 0, so only an exact DOI match can accept it.
if (hit != null)
{
    var found = hit.Record;
    var sim = TitleSimilarity(parsed.Title, found.Title);
    var exactDoi = !string.IsNullOrEmpty(parsed.Doi) && !string.IsNullOrEmpty(found.Doi) && parsed.Doi.Equals(found.Doi, System.StringComparison.OrdinalIgnoreCase);
    // A hit below 0.55 without a DOI match is ignored and the flow continues to the online
    // lookups.
    if (exactDoi || sim >= SuspiciousThreshold)
    {
        vr.MatchedRecord = found;
        vr.TitleSimilarity = exactDoi ? 1 : sim;
        vr.MatchedFromStore = true;
        vr.SearchedSources.Add("LocalCache");
vr.SearchedSourceCount = 1;
        if (exactDoi || sim >= VerifiedThreshold)
        {
            vr.Mismatches = CompareFields(parsed, found);
            vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Mismatch;
        }
        else
        {
            vr.Status = VerifyStatus.Suspicious;
            vr.Mismatches.Add($"本地检索库找到标题相似度 {sim:P0} 的文献：「{found.Title}」\n建议人工核对是否为同一篇文献（标题可能存在录入差异或翻译差异）");
        }
        return vr;
    }
}
    // ── ③ DOI 定向查询（零歧义：CrossRef API 直接返回该 DOI 的记录）──
    if (!string.IsNullOrEmpty(parsed.Doi) && !parsed.Doi.StartsWith("arXiv:", StringComparison.OrdinalIgnoreCase))
    {
        // arXiv identifiers skip this stage because the condition excludes them; they reach the
        // multi-source search instead.
        vr.SearchedSources.Add("CrossRef-DOI");
        // Returns null on any failure or missing record, which falls through to the title search.
        var byDoi = await LookupByDoiAsync(parsed.Doi, ct);
        if (byDoi != null)
        {
            vr.MatchedRecord = byDoi;
            // Similarity is recorded for display only. A DOI hit's status depends solely on the
            // field comparison.
            vr.TitleSimilarity = TitleSimilarity(parsed.Title, byDoi.Title);
            vr.Mismatches = CompareFields(parsed, byDoi);
            vr.SearchedSourceCount = 1;
            vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Mismatch;
            return vr;
        }
    }

    // ── ④ 多源检索（英文学术 + 中文库）──
    var query = queryTitle.Length > 120 ? queryTitle[..120] : queryTitle;
    // The query was cut to at most 120 characters above.
    var candidates = new List<CitationResult>();

    // 第一轮：核心英文学术源
    var round1Sources = new[] { "SemanticScholar", "OpenAlex", "CrossRef" };
    // If round one throws, candidates stays empty and its sources are not listed as searched,
    // which triggers round two.
    try
    {
        candidates = await CitationSearchService.MultiSourceSearchAsync(query, 5, round1Sources);
        vr.SearchedSources.AddRange(round1Sources);
    }
    catch { /* 检索失败不影响后续 */ }

    // 首轮无命中或匹配度低时，追加第二轮（其余英文源）
    if (candidates.Count == 0 || BestSimilarity(candidates, parsed.Title) < SuspiciousThreshold)
    {
        // Round two runs only when round one found nothing or nothing scored at least 0.55 against
        // the parsed title.
        var round2Sources = new[] { "arXiv", "CORE", "EuropePMC", "PubMed", "DBLP" };
        try
        {
            var more = await CitationSearchService.MultiSourceSearchAsync(query, 3, round2Sources);
            candidates.AddRange(more);
            vr.SearchedSources.AddRange(round2Sources);
        }
        catch { }
    }

    // 如果标题含中文，追加中文数据库检索（CNKI/Wanfang/CQVIP）
    var isChineseQuery = queryTitle.Count(c => c >= 0x4E00 && c <= 0x9FFF) > 3;
    // Chinese sources are added when the query has more than 3 characters in U+4E00–U+9FFF and
    // nothing reached 0.82 yet. Unlike the English rounds, they are listed as searched only when
    // they return results.
    if (isChineseQuery && (candidates.Count == 0 || BestSimilarity(candidates, parsed.Title) < VerifiedThreshold))
    {
        var chineseSources = new[] { "CNKI", "Wanfang", "CQVIP" };
        try
        {
            var chResults = await CitationSearchService.MultiSourceSearchAsync(query, 3, chineseSources);
            if (chResults.Count > 0)
            {
                candidates.AddRange(chResults);
                vr.SearchedSources.AddRange(chineseSources);
            }
        }
        catch { }
    }

// Counts every source listed as searched, not the ones that returned candidates.
vr.SearchedSourceCount = vr.SearchedSources.Count;

// 所有数据源均无候选 → 查无此文
if (candidates.Count == 0)
{
        // Reached when every round returned nothing or threw.
        vr.Status = VerifyStatus.NotFound;
        vr.NotFoundReason = BuildNotFoundReason(parsed, vr.SearchedSources);
        return vr;
    }

    // 选匹配度最高的候选
    var best = candidates
    .Select(c => (c, sim: TitleSimilarity(queryTitle, c.Title)))
    .OrderByDescending(x => x.sim).First();
    // Ranking uses queryTitle, which may be the raw line, while the round gates used parsed.Title.
    // On ties OrderByDescending keeps the earlier candidate, so round-one sources win.
    vr.MatchedRecord = best.c;
    vr.TitleSimilarity = best.sim;
    // Example: best.sim 0.9 with matching fields gives Verified; 0.7 gives Suspicious; 0.4 gives
    // NotFound even though candidates existed.
    if (best.sim >= VerifiedThreshold)
    {
        vr.Mismatches = CompareFields(parsed, best.c);
        vr.Status = vr.Mismatches.Count == 0 ? VerifyStatus.Verified : VerifyStatus.Mismatch;
    }
    else if (best.sim >= SuspiciousThreshold)
    {
        vr.Status = VerifyStatus.Suspicious;
        vr.Mismatches.Add($"数据库找到标题相似度 {best.sim:P0} 的文献：「{best.c.Title}」\n建议人工核对是否为同一篇文献（标题可能存在录入差异或翻译差异）");
    }
    else
    {
            vr.Status = VerifyStatus.NotFound;
            vr.NotFoundReason = BuildNotFoundReason(parsed, vr.SearchedSources);
    }

    // verified/mismatch 写回本地检索库（mismatch 标 suspicious）
    if (vr.Status == VerifyStatus.Verified || vr.Status == VerifyStatus.Mismatch)
        {
            // Store failures are swallowed so they cannot change the verdict already computed.
            try
            {
                // MatchedRecord was set to best.c above, so that is what gets saved. Mismatch is
                // stored with the "suspicious" mark.
                var store = vr.MatchedRecord ?? best.c;
                CitationSearchStore.Save(new[] { store }, queryTitle);
                CitationSearchStore.MarkVerified(store, vr.Status == VerifyStatus.Verified ? "verified" : "suspicious");
            }
            catch { }
        }
        return vr;
    }
/// <summary>候选里匹配度最高的标题相似度</summary>
private static double BestSimilarity(List<CitationResult> candidates, string title)
{
        // Returns 0 for an empty list or blank title, so callers treat that as below every
        // threshold.
        if (candidates.Count == 0 || string.IsNullOrWhiteSpace(title)) return 0;
        return candidates.Max(c => TitleSimilarity(title, c.Title));
    }
/// <summary>判断是否可能属于已知网站覆盖缺口：查无此文但引用信息较完整</summary>
private static bool IsPossibleCoverageGap(ParsedCitation parsed)
{
// 中文文献 → 知网/万方/维普
var chineseCharCount = (parsed.Title + parsed.Raw).Count(c => c >= 0x4E00 && c <= 0x9FFF);
// Citations with more than 5 CJK characters in title plus raw text are treated as falling in the
// Chinese databases' coverage.
if (chineseCharCount > 5) return true;
    // 年份在 2000 年前 → 可能是纯印刷期刊，OpenAlex 未收录
    if (!string.IsNullOrEmpty(parsed.Year) && int.TryParse(parsed.Year, out var yr) && yr < 2000)
        return true;

    // 含 Proceedings/学报/期刊 等关键词表明正式会议/期刊
    var lowerRaw = parsed.Raw.ToLowerInvariant();
    // Lowercasing only affects the ASCII keywords; Chinese keywords are matched as is.
    if (lowerRaw.Contains("中国") || lowerRaw.Contains("china") ||
        lowerRaw.Contains("日本") ||
        lowerRaw.Contains("proceedings of") || lowerRaw.Contains("学报") ||
        lowerRaw.Contains("期刊"))
        return true;

    // No condition held, so the citation has no known coverage-gap sign.
    return false;
}
/// <summary>构建"查无此文"详细原因（告诉用户去哪里找/怎么进一步确认）</summary>
private static string BuildCoverageGapReason(ParsedCitation parsed, List<string> sources)
{
var sb = new System.Text.StringBuilder();
// Lists every searched source name, joined with the Chinese enumeration comma.
sb.Append($"已在 {sources.Count} 个数据库中检索（{string.Join("、", sources)}），未找到匹配结果。\n");
sb.Append("可能原因：");

// Collects one reason per condition met; conditions mirror IsPossibleCoverageGap but only
// "proceedings" is checked among the keywords.
var reasons = new List<string>();
var chineseCharCount = (parsed.Title + parsed.Raw).Count(c => c >= 0x4E00 && c <= 0x9FFF);
if (chineseCharCount > 5) reasons.Add("中文三大库（知网/万方/维普）均未收录该文献");
    if (!string.IsNullOrEmpty(parsed.Year) && int.TryParse(parsed.Year, out var yr) && yr < 2000)
        reasons.Add("较老文献可能未被开放获取库收录");
    if (parsed.Raw.ToLowerInvariant().Contains("proceedings")) reasons.Add("会议论文在部分数据库中覆盖较差");
    // Guarantees at least one reason so the text never ends after the label.
    if (reasons.Count == 0) reasons.Add("小众期刊或类型文献覆盖不足");

    sb.Append(string.Join("、", reasons));
    sb.Append("\n建议：系统已自动检索知网/万方/维普，如仍存疑可手动核查。");
        return sb.ToString();
    }
/// <summary>查无此文详细原因</summary>
    private static string BuildNotFoundReason(ParsedCitation parsed, List<string> sources)
{
    // Gives the source count and names, then a fixed recommendation.
    var sb = new System.Text.StringBuilder();
sb.Append($"已在 {sources.Count} 个数据库（{string.Join("、", sources)}）中检索，均未找到匹配。\n");
sb.Append("11 个数据源覆盖中英文学术核心库，未收录的文献大概率不存在，建议标记为编造或手动核实原始出处。");
return sb.ToString();
    }
/// <summary>DOI 定向查询 CrossRef API（精确解析无模糊匹配风险）</summary>
private static async Task<CitationResult?> LookupByDoiAsync(string doi, CancellationToken ct)
{
        try
        {
            // The whole DOI is escaped, so its slash is sent as %2F within one path segment.
            var url = $"https://api.crossref.org/works/{Uri.EscapeDataString(doi)}";
            // A non-success HTTP status makes GetStringAsync throw, which the catch turns into
            // null.
            var resp = await CitationSearchService.SharedHttpClient.GetStringAsync(url, ct);
            using var json = JsonDocument.Parse(resp);
            // A response without "message" counts as no record.
            if (!json.RootElement.TryGetProperty("message", out var msg)) return null;

            var result = new CitationResult
            {
                Source = "CrossRef",
                Doi = doi
            };

            // CrossRef gives titles as arrays; only the first entry is used.
            if (msg.TryGetProperty("title", out var titleArr) && titleArr.GetArrayLength() > 0)
                result.Title = titleArr[0].GetString() ?? "";

            if (msg.TryGetProperty("container-title", out var jArr) && jArr.GetArrayLength() > 0)
                result.Journal = jArr[0].GetString() ?? "";

            if (msg.TryGetProperty("published", out var pub) && pub.TryGetProperty("date-parts", out var dp))
            {
                // Year comes from the first element of the first date-parts entry, e.g. [[2019, 5,
                // 3]] gives "2019".
                var first = dp.EnumerateArray().FirstOrDefault();
                if (first.ValueKind == JsonValueKind.Array && first.GetArrayLength() > 0)
                    result.Year = first[0].GetInt32().ToString();
            }

            if (msg.TryGetProperty("author", out var authorsArr))
            {
                foreach (var a in authorsArr.EnumerateArray())
                {
                    // A missing name part becomes empty and Trim removes the leftover space; an
                    // author with neither part is added as an empty string.
                    var given = a.TryGetProperty("given", out var g) ? g.GetString() : "";
                    var family = a.TryGetProperty("family", out var f) ? f.GetString() : "";
                    result.Authors.Add((given + " " + family).Trim());
                }
            }

            return result;
        }
        catch { return null; }
    }
/// <summary>比对字段差异</summary>
private static List<string> CompareFields(ParsedCitation input, CitationResult found)
{
var mismatches = new List<string>();
    // Years are compared as exact strings, and only when both sides have one.
    if (!string.IsNullOrEmpty(input.Year) && !string.IsNullOrEmpty(found.Year) && input.Year != found.Year)
        mismatches.Add($"年份不符（引用:{input.Year} / 数据库:{found.Year}）");
    if (input.Authors.Count > 0 && found.Authors.Count > 0)
    {
        // Authors agree if any cited name shares a word with any found name, so one matching
        // co-author is enough.
        var any = input.Authors.Any(ia => found.Authors.Any(fa => AuthorSimilar(ia, fa)));
        if (!any)
            mismatches.Add($"作者不符（引用: {string.Join(", ", input.Authors.Take(2))} ≠ 数据库: {string.Join(", ", found.Authors.Take(2))}）");
    }
    if (!string.IsNullOrEmpty(input.Journal) && !string.IsNullOrEmpty(found.Journal))
    {
var iJ = Normalize(input.Journal);
var fJ = Normalize(found.Journal);
// Journals agree if either normalized name contains the other (abbreviation vs full name) or their
// similarity reaches 0.6.
if (!iJ.Contains(fJ) && !fJ.Contains(iJ) && TitleSimilarity(iJ, fJ) < 0.6)
{
mismatches.Add($"期刊不符（引用:{input.Journal} / 数据库:{found.Journal}）");
}
}
// An empty list means no field conflicts, which callers turn into Verified.
return mismatches;
}
/// <summary>标题相似度 0~1（归一化后词集 Jaccard 与 Bi-gram 加权）</summary>
public static double TitleSimilarity(string? a, string? b)
{
// Blank input on either side scores 0, never a match.
if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return 0;
var na = Normalize(a);
var nb = Normalize(b);
// Identical normalized titles short-circuit to 1.0 before any suffix stripping.
if (na == nb) return 1.0;
// Each side is stripped against the other. Example: "deep learning" vs "deep learning models"
// loses "models", the two become equal and the result is 1.0.
na = StripJournalSuffix(na, nb);
nb = StripJournalSuffix(nb, na);
if (na == nb) return 1.0;
var sa = new HashSet<string>(na.Split(' ', StringSplitOptions.RemoveEmptyEntries));
var sb = new HashSet<string>(nb.Split(' ', StringSplitOptions.RemoveEmptyEntries));
var inter = sa.Intersect(sb).Count();
var union = sa.Union(sb).Count();
// Word-set Jaccard: shared distinct words over all distinct words.
double jaccard = union == 0 ? 0 : (double)inter / union;
double bigram = BigramSimilarity(na, nb);
// 针对中英文采用不同权重（中文以 Bi-gram 为主，英文 Jaccard 更灵敏）
bool isCJK = IsMostlyCJK(a) || IsMostlyCJK(b);
// Weights depend on the raw strings. Example: Jaccard 0.5 and bigram 0.8 give 0.635 for English
// (0.55/0.45) and 0.74 for CJK (0.2/0.8).
double jw = isCJK ? 0.2 : 0.55;
double bw = isCJK ? 0.8 : 0.45;
return jw * jaccard + bw * bigram;
}
/// <summary>剥离末尾明显的期刊/会议缩写（如 Inform Softw Technol → 剥离 Technol 后保留 Inform Softw）</summary>
private static string StripJournalSuffix(string title, string other)
{
var parts = title.Split(' ', StringSplitOptions.RemoveEmptyEntries);
// A single word is never stripped.
if (parts.Length <= 1) return title;
// 只尝试剥离最后一个单词
var lastWord = parts[parts.Length-1];
// Only a last word of 2–10 characters is considered, and only if the other string is longer than
// it.
if (lastWord.Length >= 2 && lastWord.Length <= 10 && other.Length > lastWord.Length)
{
var stripped = string.Join(" ", parts[..^1]);
// The shorter title is kept only if it strictly raises bigram similarity with the other string.
if (BigramSimilarity(stripped, other) > BigramSimilarity(title, other))
return stripped;
}
return title;
}
/// <summary>是否以中日韩文为主（决定相似度算法权重分配）</summary>
private static bool IsMostlyCJK(string s)
{
if (string.IsNullOrEmpty(s)) return false;
// True when more than 30% of all characters, spaces included, fall in U+4E00–U+9FFF.
return s.Count(c => c >= 0x4E00 && c <= 0x9FFF) > s.Length * 0.3;
}

/// <summary>Bi-gram 相似度（类 Dice 系数）</summary>
private static double BigramSimilarity(string a, string b)
{
// Strings too short for any bigram match only if identical.
if (a.Length < 2 || b.Length < 2) return a == b ? 1.0 : 0;
var biA = Bigrams(a);
var biB = Bigrams(b);
int match = 0;
foreach (var bg in biA)
{
// Each matched bigram is removed from biB so repeats pair once. Example: "aaa" vs "aa" gives 1
// match and 2*1/(2+1) ≈ 0.67.
if (biB.Contains(bg)) { match++; biB.Remove(bg); }
}
// The denominator recomputes b's bigrams because biB has been emptied by the matching.
return 2.0 * match / (biA.Count + Bigrams(b).Count);
}

private static List<string> Bigrams(string s)
{
    var result = new List<string>();
    // Overlapping pairs: "abc" gives ["ab", "bc"]; strings under 2 characters give an empty list.
    for (int i = 0; i < s.Length - 1; i++)
        result.Add(s.Substring(i, 2));
    return result;
}
private static bool AuthorSimilar(string a, string b)
{
    var na = Normalize(a);
    var nb = Normalize(b);
    if (na.Length == 0 || nb.Length == 0) return false;
    // 以单词为粒度做交集判定，避免纯子串包含导致不同作者名误匹配
    var wa = na.Split(' ', StringSplitOptions.None);
    var wb = nb.Split(' ', StringSplitOptions.None);
    // Example: "J. Smith" and "Smith John" both normalize to contain "smith", so they count as
    // similar.
    return wa.Any(p => p.Length > 1 && wb.Contains(p)) || wb.Any(p => p.Length > 1 && wa.Contains(p));
}
/// <summary>多值域字符归一化（全角转半角/破折号统一/引号/空白折叠）</summary>
private static string Normalize(string s)
{
// Lowercases, turns quotes, dashes, underscores and listed ASCII and full-width punctuation into
// spaces, trims, then collapses runs of whitespace into single spaces.
return CollapseSpaces(s.ToLowerInvariant()
// 引号归一（弯引号→直引号）
.Replace("“", "\"").Replace("”", "\"")
.Replace("‘", "'").Replace("’", "'")
.Replace("＂", "\"").Replace("＇", "'")
// 破折号/连字符归一
.Replace("—", " ").Replace("―", " ").Replace("–", " ")
.Replace("‒", " ").Replace("─", " ").Replace("－", " ")
.Replace("-", " ")
.Replace("_", " ")
// 标点去除
.Replace(":", " ").Replace(",", " ").Replace(".", " ").Replace(";", " ")
.Replace("\"", " ").Replace("'", " ")
.Replace("、", " ").Replace("，", " ").Replace("。", " ").Replace("．", " ")
.Trim());
}
private static string CollapseSpaces(string s)
{
return System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ");
}
/// <summary>调用中文文献检索工具（CNKI/Wanfang/CQVIP）</summary>
private static async Task<List<CitationResult>> SearchChineseSourceAsync(string toolName, string queryTitle, int maxResults)
{
    // Any exception is absorbed below, so callers get whatever results were collected before it.
    var results = new List<CitationResult>();
try
{
var argsDict = new System.Collections.Generic.Dictionary<string, object>
{
["query"] = queryTitle,
["max_results"] = maxResults
};
var resultJson = await AcademicPaperAssistant.Services.MCP.ExternalMcpManager.Instance.CallToolAsync(toolName, argsDict, 60);
// Any response containing an "error" key text is treated as failure and yields an empty list.
if (string.IsNullOrWhiteSpace(resultJson) || resultJson.Contains("\"error\""))
return results;
using var doc = System.Text.Json.JsonDocument.Parse(resultJson);
System.Text.Json.JsonElement? arr = null;
// Two response shapes are accepted: a top-level "results" array, or a "content" array whose "text"
// items hold JSON with "results".
if (doc.RootElement.TryGetProperty("results", out var results1))
arr = results1;
else if (doc.RootElement.TryGetProperty("content", out var content) && content.ValueKind == System.Text.Json.JsonValueKind.Array)
{
foreach (var item in content.EnumerateArray())
{
if (item.TryGetProperty("text", out var text))
{
try
{
    // A text item that is not valid JSON is skipped and the next one tried.
    using var inner = JsonDocument.Parse(text.GetString() ?? "");
    if (inner.RootElement.TryGetProperty("results", out var results2))
    {
        // Clone is needed because inner is disposed when this block exits, which would invalidate
        // the element.
        arr = results2.Clone();
        break;
    }
}
catch { }
}
}
}
if (arr == null) return results;
// Maps known tool names to source labels; any other name is used as the label.
string sourceName = toolName switch
{
"cnki_search" => "CNKI",
"wanfang_search" => "Wanfang",
"cqvip_search" => "CQVIP",
_ => toolName
};
foreach (var el in arr.Value.EnumerateArray())
{
var r = new CitationResult
{
Source = sourceName,
Title = GetStringProp(el, "title"),
Journal = GetStringProp(el, "journal"),
Year = GetStringProp(el, "year"),
Url = GetStringProp(el, "url"),
Abstract = GetStringProp(el, "abstract")
};
var authorStr = GetStringProp(el, "authors");
if (!string.IsNullOrWhiteSpace(authorStr))
{
// Authors arrive as one string split on ASCII and full-width commas and semicolons.
r.Authors = authorStr.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
.Select(a => a.Trim())
.Where(a => a.Length > 0)
.ToList();
}
// Entries without a title are dropped since they cannot be scored.
if (!string.IsNullOrWhiteSpace(r.Title))
results.Add(r);
}
}
catch { /* 忽略出错 */ }
return results;

}
/// <summary>
/// Missing properties give an empty string. A value that is neither a JSON string nor null makes
/// GetString throw, and the caller's catch absorbs it.
/// </summary>
private static string GetStringProp(JsonElement el, string name)
{
if (!el.TryGetProperty(name, out var v)) return "";
return v.GetString() ?? "";
}
}
