/*
 * Runs citation checking on a document: it takes raw text, or a file path read as .docx, .pdf or
 * plain text, and keeps only lines that look like citations. Those lines go to
 * CitationVerifyService.VerifyBatchAsync in one batch. The returned statuses are counted into
 * buckets, and short warnings are built for unmatched or suspicious entries. Every outcome,
 * including thrown exceptions, comes back as a ServiceResult instead of an exception.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.Documents;
using AcademicPaperAssistant.Services.Features.Citation;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 智能引用服务 — 自动检测并验证文档中的引用（写作页「引用验真」）。
/// 支持参数：字符串（内容或文件路径）；Dictionary 含 content 或 filepath（相对路径按项目/工作区解析）。
/// </summary>
public class CitationIntelligentService : IFeatureService
{
    public string FeatureId => "citation_intelligent";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? filePathOrContent = null;

            if (parameters.Length == 1 && parameters[0] is System.Collections.Generic.Dictionary<string, object?> dict)
            {
                // Key priority is content, then filepath, then path; a key whose value is null
                // falls through to the next, so {content=null, path="a.md"} uses "a.md".
                filePathOrContent = (dict.TryGetValue("content", out var c) ? c?.ToString() : null)
                                  ?? (dict.TryGetValue("filepath", out var fp) ? fp?.ToString() : null)
                                  ?? (dict.TryGetValue("path", out var p) ? p?.ToString() : null);

                if ((dict.TryGetValue("outputPath", out var op1) ? op1?.ToString() : null) is not null)
                {
                    // 保留解析能力：当前服务只做验真不导出，路径参数可忽略或用于日志
                    _ = op1;
                }
                else if (dict.TryGetValue("output", out var op2) && op2 is not null)
                {
                    _ = op2.ToString();
                }
            }
            else
            {
                // Any other call shape uses the first argument's text; a null or missing first
                // argument becomes "" and is rejected by the blank check below.
                filePathOrContent = parameters.Length > 0 ? parameters[0]?.ToString() ?? "" : "";
                if (parameters.Length > 1)
                {
                    _ = parameters[1]?.ToString();
                }
            }

            if (string.IsNullOrWhiteSpace(filePathOrContent))
                return ServiceResult.Fail("内容或文件路径不能为空");

            var content = filePathOrContent;
            // An input that resolves to an existing file is read from disk; one that only looks
            // like a path fails with a hint; anything else is treated as the citation text itself.
            var resolvedPath = CitationPathResolver.ResolveExistingFile(filePathOrContent);
            if (resolvedPath != null)
            {
                var ext = Path.GetExtension(resolvedPath).ToLowerInvariant();
                // The .doc case throws NotSupportedException, which the outer catch turns into a
                // failed result with that message.
                content = ext switch
                {
                    ".docx" => new DocxToMarkdownConverter().Convert(resolvedPath, null),
                    ".pdf" => PdfTextExtractor.Extract(resolvedPath).Text,
                    ".doc" => throw new System.NotSupportedException("旧版 .doc 不支持，请先另存为 .docx"),
                    _ => await File.ReadAllTextAsync(resolvedPath)
                };
            }
            else if (CitationPathResolver.LooksLikePath(filePathOrContent))
            {
                return ServiceResult.Fail(
                    $"文件不存在：{filePathOrContent}。" +
                    "相对路径按「活跃项目 → 工作区根目录」解析；也可直接传纯文本内容。");
            }

            // Trimming also strips a trailing '\r' left by the '\n' split. The filters then drop
            // blank lines, any line starting "<!--" or containing "-->", heading lines starting
            // with '#', and table rows starting or ending with '|', before the citation test runs.
            var lines = content.Split('\n')
                .Select(l => l.Trim())
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Where(l => !l.StartsWith("<!--") && !l.Contains("-->"))
                .Where(l => !l.StartsWith("#"))
                .Where(l => !l.StartsWith("|") && !l.EndsWith("|"))
                .Where(IsCitationLine)
                .ToList();

            // Even with no candidates the payload keeps the same field shape as a success, with
            // zero counts, so callers can read it the same way.
            if (lines.Count == 0)
                return ServiceResult.Ok("未检测到引用内容",
                    new { totalCitations = 0, verified = 0, suspicious = 0, notFound = 0, coverageGap = 0, parseFailed = 0, details = System.Array.Empty<object>(), suggestions = new[] { "文档中未检测到引用标注（如 [1]、参考文献条目）" } });

            // 批量调用 CitationVerifyService 验真
            var results = await CitationVerifyService.VerifyBatchAsync(lines);

            var verified = results.Count(r => r.Status == VerifyStatus.Verified);
            // Suspicious and Mismatch results are both counted as suspicious.
            var suspicious = results.Count(r => r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch);
            var notFound = results.Count(r => r.Status == VerifyStatus.NotFound);
            var parseFailed = results.Count(r => r.Status == VerifyStatus.ParseFailed);

            var warnings = new System.Collections.Generic.List<string>();
            foreach (var r in results)
            {
                // Long entries are shortened for warnings: a 45-character entry shows its first 30
                // characters followed by "...".
                var raw = r.Input.Raw.Length > 30 ? r.Input.Raw[..30] + "..." : r.Input.Raw;
                if (r.Status == VerifyStatus.NotFound)
                    warnings.Add($"「{raw}」未找到匹配，可能为编造引用");
                else if (r.Status is VerifyStatus.Suspicious or VerifyStatus.Mismatch)
                    warnings.Add($"「{raw}」疑似篡改 — {string.Join("；", r.Mismatches)}");
            }

            // totalCitations counts the filtered input lines, and coverageGap is always reported
            // as 0 here.
            return ServiceResult.Ok("引用验真完成", new
            {
                totalCitations = lines.Count,
                verified,
                suspicious,
                notFound,
                coverageGap = 0,
                parseFailed,
                details = results.Select(r => new
                {
                    raw = r.Input.Raw,
                    status = r.StatusLabel,
                    statusColor = r.StatusColor,
                    titleSimilarity = r.TitleSimilarity,
                    mismatches = r.Mismatches,
                    notFoundReason = r.NotFoundReason,
                    searchedSources = r.SearchedSources,
                    fromCache = r.MatchedFromStore
                }),
                suggestions = warnings
            });
        }
        catch (System.Exception ex)
        {
            return ServiceResult.Fail("引用验真失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// A line counts as a citation if it contains '.' and is longer than 20 characters, or starts
    /// with a bracketed number: "[3] Smith" (9 chars, no dot) passes by the pattern, and "See Fig.
    /// 2 for details" passes by the length rule.
    /// </summary>
    private static bool IsCitationLine(string line)
    {
        return (line.Contains(".") && line.Length > 20)
            || System.Text.RegularExpressions.Regex.IsMatch(line, @"^\[\d+\]");
    }
}
