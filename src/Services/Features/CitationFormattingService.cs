/*
 * Formats numeric citation markers in plain text (.txt/.md) and Word (.docx) files. ExecuteAsync
 * collects the input path, output path and settings, then takes one of two paths. For text,
 * FormatPlainText renumbers markers by first appearance and rebuilds each one through
 * FormatMarkerText and CompressConsecutive. For Word, WordCitationParser builds an analysis,
 * ApplyFormatting runs DetectCitations and RenumberCitations on it to produce warnings and change
 * notes, and GenerateFormattedDocxAsync passes a numeric citation profile to
 * NumericCitationRenderer to write the output copy. ParseRefNumbers supports both paths, and
 * ReplaceCitationMarkersInParagraph with AppendRun rebuilds a Word paragraph's runs around new
 * markers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Summary returned by detection and formatting: counts taken from the analysis, user-facing
/// warnings and change notes, both in Chinese.
/// </summary>
public class CitationFormatResult
{
    public int TotalInTextMarks { get; set; }
    public int TotalRefEntries { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> Changes { get; set; } = new();
    public string FormattedPlainText { get; set; } = string.Empty;
}

/// <summary>
/// Stateless apart from its two static compiled regexes, so one instance can serve repeated calls;
/// the text path keeps its numbering state in locals of FormatPlainText.
/// </summary>
public class CitationFormattingService : IFeatureService
{
    public string FeatureId => "citation_format";

    // --- Bracket marker helpers ---
    // Matches citation markers using any of the 4 supported bracket families:
    //   [1], [1,3], (1), (1,3), （1）, （1,3）, 【1】, 【1,3】
    // Excludes document-type marks like [J], [M], [C], [D], [R], [S], [N], [P], [A]
    // Note: [\s\u00A0] whitespace around, and support 、 (Chinese list separator)
    // Adjacent markers such as [1][2][3] form one match, one group-1 capture each.
    private static readonly Regex _citeMarkerRe = new(@"(?:[\[\(（【]\s*(\d[\d,，、\-–—~～\s]*)\s*[\]\)）】])+", RegexOptions.Compiled);
    /// <summary>
    /// Anchored to the whole string and case-insensitive, so it only accepts a single listed letter
    /// in square brackets, such as "[j]", and never a longer marker.
    /// </summary>
    private static readonly Regex _docTypeMarkRe = new(@"^\[[JMCDRSNPA]\]$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

    // --- Phase A2: Detection ---

    public CitationFormatResult DetectCitations(WordDocumentAnalysis doc)
    {
        var result = new CitationFormatResult
        {
            TotalInTextMarks = doc.InTextMarks.Count,
            TotalRefEntries = doc.RefList.Count
        };

        // DefaultIfEmpty(0) keeps Max from throwing when there are no positive numbers, so an
        // empty document yields 0 and no warning.
        int maxCiteNum = doc.InTextMarks.Select(m => m.RefNumber).Where(n => n > 0).DefaultIfEmpty(0).Max();
        if (maxCiteNum > doc.RefList.Count)
        {
            result.Warnings.Add($"正文引用编号最大为 [{maxCiteNum}]，但参考文献列表只有 {doc.RefList.Count} 条");
        }

        // Distinct positive numbers cited in the body; zero or negative numbers, presumably
        // unparsed marks, are ignored here and in the list set below.
        var allTextRefs = doc.InTextMarks
            .Select(m => m.RefNumber)
            .Where(n => n > 0)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        var listNums = doc.RefList
            .Select(r => r.Number)
            .Where(n => n > 0)
            .ToHashSet();

        var missingFromList = allTextRefs.Where(n => !listNums.Contains(n)).ToList();
        if (missingFromList.Count > 0)
        {
            result.Warnings.Add($"正文引用了但参考文献列表缺失的编号: {string.Join(", ", missingFromList)}");
        }

        // Each Contains call scans the cited list, so this check grows with the product of the two
        // sizes.
        var missingFromText = listNums.Where(n => !allTextRefs.Contains(n)).ToList();
        if (missingFromText.Count > 0)
        {
            result.Warnings.Add($"参考文献列表中有但正文未引用的编号: {string.Join(", ", missingFromText)}");
        }

        // Check for mixed annotation styles
        var detectedStyles = new HashSet<string>();
        // The style is classified by the marker's first character only; markers opening with any
        // other character add no style.
        foreach (var m in doc.InTextMarks)
        {
            var text = m.MarkerText;
            if (string.IsNullOrEmpty(text)) continue;
            if (text.StartsWith("[")) detectedStyles.Add("方括号");
            else if (text.StartsWith("(")) detectedStyles.Add("圆括号");
            else if (text.StartsWith("【")) detectedStyles.Add("中文括号");
        }
        // Mixing is only reported when at least two of the three recognised opening brackets
        // occur.
        if (detectedStyles.Count > 1)
        {
            result.Warnings.Add($"检测到混用标注格式: {string.Join("、", detectedStyles)}");
        }

        return result;
    }

    // --- Phase A3: Renumbering ---

    public void RenumberCitations(WordDocumentAnalysis doc, CitationFormatSettings settings)
    {
        // Old number to new number. Only the "ByAppearance" branch (case-sensitive) fills it; for
        // any other value it stays empty and the loops below change nothing.
        var refNumberMap = new Dictionary<int, int>();

        // Example: marks cite 3, 1, 3, 2 in that order, so the map becomes 3→1, 1→2, 2→3, and the
        // repeated 3 keeps its first assignment.
        if (settings.NumberOrdering == "ByAppearance")
        {
            int counter = 1;
            foreach (var mark in doc.InTextMarks)
            {
                if (mark.RefNumber > 0 && !refNumberMap.ContainsKey(mark.RefNumber))
                {
                    refNumberMap[mark.RefNumber] = counter++;
                }
            }
        }

        // Marks are rewritten only after the whole map is built, so a newly assigned number is
        // never looked up again as an old one.
        foreach (var mark in doc.InTextMarks)
        {
            if (mark.RefNumber > 0 && refNumberMap.TryGetValue(mark.RefNumber, out int newNum))
            {
                mark.RefNumber = newNum;
            }
        }

        // Entries whose number was never cited in the body have no map entry and keep their old
        // number.
        foreach (var refItem in doc.RefList)
        {
            if (refItem.Number > 0 && refNumberMap.TryGetValue(refItem.Number, out int newNum))
            {
                refItem.Number = newNum;
            }
        }
    }

    // --- Phase A4: Consecutive Compression ---

    public List<string> CompressConsecutive(List<int> refNumbers, CitationFormatSettings settings)
    {
        // With compression off, or one number or fewer, the numbers come back in their original
        // order, including duplicates.
        if (!settings.CompressConsecutive || refNumbers.Count <= 1)
        {
            return refNumbers.Select(n => n.ToString()).ToList();
        }

        // Compression dedupes and sorts. Example: 5,1,2,3,7,8 becomes 1,2,3,5,7,8, which yields
        // "1<connector>3", "5", "7", "8".
        var sorted = refNumbers.Distinct().OrderBy(n => n).ToList();
        var result = new List<string>();

        for (int i = 0; i < sorted.Count; i++)
        {
            int start = sorted[i];
            int end = start;

            // The inner loop advances i itself, so the outer loop resumes just after the end of
            // the run.
            while (i + 1 < sorted.Count && sorted[i + 1] == end + 1)
            {
                end = sorted[++i];
            }

            if (end - start >= 2)
            {
                // Range of 3+: compress to "start<sep>end"
                result.Add($"{start}{settings.ConsecutiveConnector}{end}");
            }
            else if (end - start == 1)
            {
                // Two consecutive numbers stay separate
                result.Add(start.ToString());
                result.Add(end.ToString());
            }
            else
            {
                result.Add(start.ToString());
            }
        }

        return result;
    }

    // --- Phase A5: Format markers ---

    public string FormatMarkerText(List<int> refNumbers, CitationFormatSettings settings)
    {
        // Numbers are used as given; any renumbering must already have happened in the caller.
        var compressed = CompressConsecutive(refNumbers, settings);
        var left = settings.GetLeftBracket();
        var right = settings.GetRightBracket();
        // Items are always joined with a plain comma, whatever separator the source marker used.
        return left + string.Join(",", compressed) + right;
    }

    // --- Phase A6: Format plain text ---
    // Lines starting with [N] are left untouched, and so is everything after a
    // reference-list heading.

    public string FormatPlainText(string text, CitationFormatSettings settings)
    {
        // The counter and map span the whole text, so the same source marker gets the same new
        // number on every line.
        int refCounter = 1;
        var refMap = new Dictionary<string, int>();

        // Normalises CRLF and lone CR to LF first, so the output always uses "\n" line endings.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        bool inRefList = false;

        for (int lineIdx = 0; lineIdx < lines.Length; lineIdx++)
        {
            var line = lines[lineIdx];

            // Detect reference-list heading
            if (IsReferenceHeading(line)) { inRefList = true; continue; }

            // Skip lines starting with reference entry marks [N], [11], etc.
            if (Regex.IsMatch(line, @"^\s*\[\d+\]")) continue;

            // In body: replace citation markers
            if (!inRefList)
            {
                // The lambda sees the original line, so match.Index and the prefix check below
                // refer to that line's text.
                lines[lineIdx] = _citeMarkerRe.Replace(line, match =>
                {
                    var markerText = match.Value;
                    if (_docTypeMarkRe.IsMatch(markerText)) return markerText;
                    // Heuristic: skip matches that look like VOLUME (ISSUE) reference format
                    // e.g. "22(5)" in "《中国第四纪研究》22(5):106-116"
                    if (IsVolumeIssue(match, line)) return markerText;
                    // A label opening the line such as "（1）" is an enumeration, and numbers above
                    // 999 such as a year are no reference numbers.
                    if (string.IsNullOrWhiteSpace(line[..match.Index])) return markerText;

                    // Adjacent markers such as "[1][2]" form one match with one capture each;
                    // joining them with commas lets ParseRefNumbers treat the group as a single
                    // list.
                    var nums = ParseRefNumbers(string.Join(",", match.Groups[1].Captures.Select(c => c.Value)));
                    // The check is on the whole marker, so one year-like number such as 2020
                    // leaves every number in that match untouched.
                    if (nums.Any(n => n > 999)) return markerText;

                    var newNums = new List<int>();
                    foreach (var n in nums)
                    {
                        // The key uses the match's first and last characters, so "[3]" and "(3)"
                        // count as different sources. For "see [2] and [5,2]", [2] gets 1 and
                        // [5,2] becomes 2 and 1, then is re-bracketed, compressed or not, by the
                        // settings.
                        var key = $"{match.Value[0]}{n}{match.Value[^1]}";
                        if (!refMap.ContainsKey(key))
                            refMap[key] = refCounter++;
                        newNums.Add(refMap[key]);
                    }
                    // The new marker takes the configured brackets, so markers in different source
                    // styles come out in one style.
                    return FormatMarkerText(newNums, settings);
                });
            }
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Check if a line is a "参考文献" heading that marks the start of the reference list.
    /// Matches atx headings (## 参考文献) and standalone "参考文献" line.
    /// </summary>
    private static bool IsReferenceHeading(string line)
    {
        // A blank line is never a heading. The text tests below search the trimmed text, so
        // indentation does not matter.
        var t = line.Trim();
        if (t.Length == 0) return false;
        if (!t.Contains("参考文献") && !t.Contains("引用文献") &&
            !t.Equals("References", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("References", StringComparison.OrdinalIgnoreCase))
            return false;

        // A line containing a keyword counts only when it is an atx heading or at most 20
        // characters long, so a body sentence that mentions 参考文献 does not end citation processing.
        return t.StartsWith("#") || t.Length <= 20;
    }

    /// <summary>
    /// Check if a [N] match is likely a VOLUME(ISSUE) reference pattern rather than
    /// a citation marker. Heuristic: directly preceded by a digit and followed by ":" or "，".
    /// </summary>
    private static bool IsVolumeIssue(Match match, string line)
    {
        // A match at the very start of the line, or one ending at the line end, has no neighbour
        // on one side and is never treated as volume/issue.
        if (match.Index == 0 || match.Index + match.Length >= line.Length) return false;
        var before = line[match.Index - 1];
        var after = line[match.Index + match.Length];
        // Example: in "22(5):106", the character before "(5)" is the digit '2' and the one after
        // is ':', so the marker stays as written.
        return char.IsDigit(before) && (after == ':' || after == '：' || after == ',' || after == '，');
    }

    // --- ApplyFormatting: in-place modifications ---

    public CitationFormatResult ApplyFormatting(WordDocumentAnalysis doc, CitationFormatSettings settings)
    {
        // Warnings come from the numbering as it was before renumbering; changes are cleared so
        // only notes from this call remain.
        var result = DetectCitations(doc);
        result.Changes.Clear();

        // The "ByAuthor" check ignores case, but RenumberCitations only acts on the exact value
        // "ByAppearance".
        if (string.Equals(settings.NumberOrdering, "ByAuthor", StringComparison.OrdinalIgnoreCase))
        {
            result.Warnings.Add("按作者字母重排尚未实现；本次未重新编号，请改用「按出现顺序」。");
        }
        else
        {
            RenumberCitations(doc, settings);
            result.Changes.Add("已按出现顺序重新编号");
        }

        // These two flags only add notes here; the markers themselves are restyled by the renderer
        // in GenerateFormattedDocxAsync.
        if (settings.UnifyMarkers)
        {
            result.Changes.Add($"已统一标注为 '{settings.BracketType}' 格式");
        }

        if (settings.CompressConsecutive)
        {
            result.Changes.Add($"已启用连续引用压缩（连接符: {settings.ConsecutiveConnector}）");
        }

        return result;
    }

    // --- Phase A7: Generate formatted docx ---
    // Builds a numeric citation profile from the settings and lets
    // NumericCitationRenderer write the formatted copy.

    public async System.Threading.Tasks.Task<string> GenerateFormattedDocxAsync(
        WordDocumentAnalysis doc,
        CitationFormatSettings settings,
        string outputPath)
    {
        // The file work runs on a worker thread so callers can await it; any exception thrown
        // inside surfaces from the await.
        await Task.Run(() =>
        {
            if (string.Equals(settings.NumberOrdering, "ByAuthor", StringComparison.OrdinalIgnoreCase))
            {
                throw new NotSupportedException("按作者字母重排尚未实现；请改用「按出现顺序」。");
            }

            // The input itself is never deleted: the renderer refuses to write over it.
            if (File.Exists(outputPath) && !string.Equals(Path.GetFullPath(outputPath), Path.GetFullPath(doc.FilePath), StringComparison.OrdinalIgnoreCase))
            {
                // An existing output file is removed first, but only when its full path differs
                // from the input's, compared ignoring case.
                File.Delete(outputPath);
            }

            // Ordering is always "appearance" here; unknown bracket types fall back to square, and
            // any marker style other than "Superscript" is inline.
            var profile = new AcademicPaperAssistant.Models.Formatting.FormatProfile
            {
                Id = "citation-format-page",
                Name = "Citation format page",
                Citations = new AcademicPaperAssistant.Models.Formatting.FormatCitationProfile
                {
                    System = "numeric",
                    MarkerStyle = settings.MarkerStyle == "Superscript"
                        ? "superscript"
                        : "inline",
                    Brackets = settings.BracketType switch
                    {
                        "Round" => "round",
                        "ChineseAngle" => "chineseAngle",
                        "None" => "none",
                        _ => "square"
                    },
                    Ordering = "appearance",
                    CompressConsecutive = settings.CompressConsecutive,
                    ConsecutiveConnector = settings.ConsecutiveConnector
                }
            };

            // Only the two paths and the profile are passed, so the renderer works from the input
            // file on disk, not from the renumbered in-memory analysis.
            AcademicPaperAssistant.Services.Formatting.NumericCitationRenderer.Apply(
                doc.FilePath,
                outputPath,
                profile);
        });

        return outputPath;
    }

    /// <summary>Rewrite the paragraph's runs, replacing citation markers with formatted ones.</summary>
    private void ReplaceCitationMarkersInParagraph(Paragraph para, CitationFormatSettings settings, Dictionary<int, int> refNumberMap)
    {
        // Markers are found in the paragraph's combined text, so a marker split across several
        // runs is still matched.
        var fullText = para.InnerText;
        if (string.IsNullOrEmpty(fullText)) return;

        var matches = _citeMarkerRe.Matches(fullText);
        if (matches.Count == 0) return;

        // The first run that has properties provides formatting for every rebuilt run, so
        // differing formatting between the original runs is lost.
        var baselineRpr = para.Elements<Run>()
            .Select(r => r.Elements<RunProperties>().FirstOrDefault())
            .FirstOrDefault(rp => rp != null);

        // ToList copies the runs before removal so the collection is not changed while being
        // enumerated; only direct Run children are removed.
        foreach (var run in para.Elements<Run>().ToList())
        {
            run.Remove();
        }

        // Tracks the end of the previous match, so the text between markers is re-emitted
        // unchanged as plain runs.
        int lastIndex = 0;
        foreach (Match match in matches)
        {
            if (match.Index > lastIndex)
            {
                AppendRun(para, fullText.Substring(lastIndex, match.Index - lastIndex), false, baselineRpr);
            }

            string replacement;
            var markerText = match.Value;
            if (_docTypeMarkRe.IsMatch(markerText))
            {
                replacement = markerText;
            }
            else
            {
                // Numbers missing from the map keep their original value.
                var nums = ParseRefNumbers(string.Join(",", match.Groups[1].Captures.Select(c => c.Value)))
                    .Select(n => refNumberMap.TryGetValue(n, out int mapped) ? mapped : n)
                    .ToList();
                var left = settings.GetLeftBracket();
                var right = settings.GetRightBracket();
                // Unlike FormatMarkerText, the separate-runs path joins numbers directly when
                // compression is off, keeping their order and duplicates.
                var body = settings.CompressConsecutive
                    ? string.Join(",", CompressConsecutive(nums, settings))
                    : string.Join(",", nums);
                replacement = left + body + right;
            }

            // Only marker runs can get superscript; surrounding text is always written at the
            // baseline.
            AppendRun(para, replacement, settings.IsSuperscript, baselineRpr);
            lastIndex = match.Index + match.Length;
        }

        if (lastIndex < fullText.Length)
        {
            AppendRun(para, fullText.Substring(lastIndex), false, baselineRpr);
        }
    }

    /// <summary>Append a Word run with text, optionally marked superscript.</summary>
    private static void AppendRun(Paragraph para, string text, bool isSuperscript, RunProperties? baselineRpr)
    {
        // Each run gets its own deep clone of the baseline properties, because one element cannot
        // sit in two runs.
        var run = new Run();
        if (baselineRpr != null)
        {
            run.AppendChild(baselineRpr.CloneNode(true));
        }
        if (isSuperscript)
        {
            // Run properties must precede the text in a Word run, so new properties are prepended
            // rather than appended.
            var rp = run.Elements<RunProperties>().FirstOrDefault();
            if (rp == null)
            {
                rp = new RunProperties();
                run.PrependChild(rp);
            }
            // Any existing vertical alignment is removed first, so a run never carries two
            // alignment settings.
            var existing = rp.Elements<VerticalTextAlignment>().FirstOrDefault();
            if (existing != null) existing.Remove();
            rp.AppendChild(new VerticalTextAlignment { Val = VerticalPositionValues.Superscript });
        }
        // Preserve keeps leading and trailing spaces next to markers, which Word would otherwise
        // drop.
        run.AppendChild(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
        para.AppendChild(run);
    }

    // --- Main execution entry (HiddenTask) ---

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // Paths and settings stay null until found; settings fall back to the stored defaults
            // further down.
            string? filePath = null;
            string? outputPath = null;
            CitationFormatSettings? settings = null;

            // First try to extract from dictionary parameter (HiddenTask passes JSON dict)
            if (parameters.Length >= 1 && parameters[0] is Dictionary<string, object?> dict)
            {
                // Alternative key names are tried in a fixed order, and a later key is only used
                // while the path is still null or empty.
                if (dict.TryGetValue("inputPath", out var ip))
                    filePath = ip?.ToString();
                if (string.IsNullOrEmpty(filePath) && dict.TryGetValue("file_path", out var fp2))
                    filePath = fp2?.ToString();
                if (string.IsNullOrEmpty(filePath) && dict.TryGetValue("filepath", out var fpp))
                    filePath = fpp?.ToString();
                if (string.IsNullOrEmpty(filePath) && dict.TryGetValue("path", out var p))
                    filePath = p?.ToString();

                if (dict.TryGetValue("outputPath", out var op))
                    outputPath = op?.ToString();
                if (string.IsNullOrEmpty(outputPath) && dict.TryGetValue("output_path", out var op2))
                    outputPath = op2?.ToString();
                if (string.IsNullOrEmpty(outputPath) && dict.TryGetValue("output", out var op3))
                    outputPath = op3?.ToString();

                // The value's ToString text is deserialized as JSON; a deserialization error is
                // caught by the outer handler and returned as a failure.
                if (dict.TryGetValue("settings", out var sObj) && sObj != null)
                {
                    var json = sObj.ToString();
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        settings = JsonSerializer.Deserialize<CitationFormatSettings>(json);
                    }
                }
            }
            else
            {
                // Fallback: extract from first parameter directly
                filePath = parameters.Length >= 1 ? parameters[0]?.ToString() : null;
                // Positional form: the first argument is the input and the optional second is the
                // output; settings then always come from Load.
                outputPath = parameters.Length >= 2 ? parameters[1]?.ToString() : null;
            }

            // Settings are filled before the path check, so the ByAuthor check below always has a
            // value to read.
            settings ??= CitationFormatSettings.Load();

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return ServiceResult.Fail("文件路径不能为空");
            }

            // Resolve relative input paths (project dir, workspace root, etc.).
            var resolvedInput = Citation.CitationPathResolver.ResolveExistingFile(filePath!);
            // If nothing is resolved and the string does not look like a path, it is kept as is;
            // in text mode the string itself is then formatted as the text.
            if (resolvedInput != null)
            {
                filePath = resolvedInput;
            }
            else if (Citation.CitationPathResolver.LooksLikePath(filePath))
            {
                return ServiceResult.Fail("输入文件不存在：" + filePath + "。相对路径按「活跃项目 → 工作区根目录」解析。");
            }

            // Output resolution needs the already-resolved input path, which is why it comes after
            // input resolution.
            if (!string.IsNullOrWhiteSpace(outputPath))
            {
                // ResolveOutputPath anchors relative names to the INPUT file's directory.
                outputPath = Citation.CitationPathResolver.ResolveOutputPath(outputPath!, filePath);
            }

            // Rejected before either mode runs, so no output file is written for author ordering.
            if (string.Equals(settings.NumberOrdering, "ByAuthor", StringComparison.OrdinalIgnoreCase))
            {
                return ServiceResult.Fail("按作者字母重排尚未实现；请改用「按出现顺序」。");
            }

            // Text file mode
            if (filePath.EndsWith(".txt") || filePath.EndsWith(".md"))
            {
                // When no file exists at the given path, the string itself is formatted. The
                // .txt/.md test above is case-sensitive, unlike the .docx test.
                var text = File.Exists(filePath)
                    ? await File.ReadAllTextAsync(filePath)
                    : filePath;

                var formatted = FormatPlainText(text, settings);

                if (!string.IsNullOrWhiteSpace(outputPath))
                {
                    await File.WriteAllTextAsync(outputPath, formatted);
                }

                // totalChanges is always reported as 1, however many markers changed.
                return ServiceResult.Ok($"纯文本引用格式化完成", new
                {
                    totalChanges = 1,
                    formattedText = formatted
                });
            }

            // Word mode
            if (filePath.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                // Renumbering in ApplyFormatting changes only this parsed analysis; its warnings
                // and notes go into the response.
                var doc = WordCitationParser.Parse(filePath);
                var result = ApplyFormatting(doc, settings);

                // With no output path, a copy named "formatted_<original name>" is written next to
                // the input, so the input itself is never replaced by default.
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    var dir = Path.GetDirectoryName(filePath) ?? ".";
                    outputPath = Path.Combine(dir, $"formatted_{Path.GetFileName(filePath)}");
                }

                // Exceptions from the renderer, including NotSupportedException, reach the catch
                // below and become a failure result.
                await GenerateFormattedDocxAsync(doc, settings, outputPath);

                return ServiceResult.Ok($"Word 文档引用格式化完成", new
                {
                    totalInTextMarks = result.TotalInTextMarks,
                    totalRefEntries = result.TotalRefEntries,
                    changes = result.Changes,
                    warnings = result.Warnings,
                    outputPath
                });
            }

            return ServiceResult.Fail($"不支持的文件格式: {Path.GetExtension(filePath)}");
        }
        catch (Exception ex)
        {
            // Every exception, including parsing, file I/O and JSON errors, becomes a failed
            // ServiceResult that carries the exception.
            return ServiceResult.Fail($"引用格式化失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Parse reference number list inside a citation marker, handling ranges like "1-3".
    /// </summary>
    private static List<int> ParseRefNumbers(string inner)
    {
        var nums = new List<int>();
        // Whitespace is removed first, so "1 - 3" parses like "1-3". Splitting on the ASCII comma,
        // full-width comma and 、 handles mixed separators.
        var parts = Regex.Replace(inner, @"\s+", "").Split(new[] { ',', '，', '、' });
        foreach (var part in parts)
        {
            if (string.IsNullOrWhiteSpace(part)) continue;
            // A range is two digit runs joined by one dash, tilde or dash variant. Example:
            // "1-3,5" yields 1, 2, 3, 5.
            var rm = Regex.Match(part, @"^(\d+)[\-–—~～](\d+)$");
            if (rm.Success)
            {
                // int.Parse throws on digit runs beyond the int range; the single-number branch
                // below simply drops them instead.
                int a = int.Parse(rm.Groups[1].Value), b = int.Parse(rm.Groups[2].Value);
                // Bounds are inclusive. A reversed range such as "5-3" adds nothing, because the
                // loop never runs.
                for (int k = a; k <= b; k++) nums.Add(k);
            }
            else if (int.TryParse(part.Trim(), out int n))
            {
                nums.Add(n);
            }
        }
        return nums;
    }
}
