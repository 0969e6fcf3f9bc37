/*
 * Re-numbers the heading paragraphs of a Word document and saves the result as a new .docx. It
 * works in one of two modes. If a dictionary supplies at least one non-blank level template,
 * headings are loaded, given new prefixes, and written through PaperBatchNumberingTool. Otherwise
 * the numbering rules of a JSON format specification are used. That specification comes from
 * LoadSpecification, which falls back to a default file and then to a built-in rule set.
 * ParseTemplates and TryFillFromValue merge the two accepted template shapes into one five-slot
 * array.
 */
using System.IO;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 批量重新编号服务：一键按模板统一 Word 正文标题编号（支持五级多层编号 + 自动跳过摘要/参考文献等封面区）。
/// 推荐参数：sourcePath + templates（五级模板数组），例如
///   ["一、", "（一）", "1、", "（1）"]
/// 也兼容旧的单一 templatePath（JSON 模板，只决定章节编号格式）。
/// </summary>
public class BatchNumberingService : IFeatureService
{
    public string FeatureId => "batch_numbering";

    /// <summary>
    /// The mode depends on the first parameter. A dictionary gives named keys and may enable
    /// template mode. Any other first value is read positionally and always ends in
    /// JSON-specification mode, because levelTemplates stays null there.
    /// </summary>
    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            string? sourcePath = null;
            string? templatePath = null;
            string? outputPath = null;
            string[]? levelTemplates = null;

            // Missing keys become empty strings rather than null. An empty templatePath therefore
            // lets LoadSpecification skip straight to its fallbacks.
            if (parameters.Length > 0 && parameters[0] is Dictionary<string, object> dict)
            {
                dict.TryGetValue("sourcePath", out var sp);
                dict.TryGetValue("templatePath", out var tp);
                dict.TryGetValue("outputPath", out var o);
                sourcePath = sp?.ToString() ?? "";
                templatePath = tp?.ToString() ?? "";
                outputPath = o?.ToString() ?? "";
                levelTemplates = ParseTemplates(dict);
            }
            else if (parameters.Length > 0)
            {
                sourcePath = parameters[0]?.ToString();
                templatePath = parameters.Length > 1 ? parameters[1]?.ToString() : "";
                outputPath = parameters.Length > 2 ? parameters[2]?.ToString() : "";
            }

            // This check runs before either mode, so a missing or nonexistent source returns usage
            // help instead of throwing.
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return ServiceResult.Fail(
                    "源文件路径不能为空或不存在。请提供 sourcePath（要重新编号的 .docx）。\n\n" +
                    "方式一（推荐）：templates 传五级编号模板数组，一步完成（自动清理旧编号、自动跳过摘要/参考文献等）：\n" +
                    "  tool_call(name=\"batch_numbering\", arguments='{\"sourcePath\":\"论文.docx\",\"templates\":[\"一、\",\"（一）\",\"1、\",\"（1）\"]}')\n" +
                    "  模板占位符：{n}阿拉伯、{cn}中文、{p}父级、{g}祖父级，未用的级别可为空。\n" +
                    "方式二：templatePath 传模板JSON决定编号规则；也可传 outputPath 指定输出。");
            }

            // 方式一：五级多层编号模板（推荐）
            if (levelTemplates != null && levelTemplates.Any(t => !string.IsNullOrWhiteSpace(t)))
            {
                // The order matters here. LoadHeadings reads the headings, BuildPreview fills each
                // item's NewPrefix and Skip flag in place, and ApplyItems writes those same item
                // objects. Applying before the preview step would lose the computed prefixes.
                var items = PaperBatchNumberingTool.LoadHeadings(sourcePath);
                if (items.Count == 0)
                    return ServiceResult.Fail("未识别到标题（Heading1~5 样式）。请先排版，或在 Word 中为标题套用标题样式后重试。");

                PaperBatchNumberingTool.BuildPreview(items, levelTemplates);

                // The default output sits beside the source. For example, docs/thesis.docx becomes
                // docs/thesis_numbered.docx.
                if (string.IsNullOrWhiteSpace(outputPath))
                {
                    string dir = Path.GetDirectoryName(sourcePath) ?? ".";
                    string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                    outputPath = Path.Combine(dir, baseName + "_numbered.docx");
                }
                // Unlike the specification mode below, zero applied headings is still reported as
                // success here.
                int applied = PaperBatchNumberingTool.ApplyItems(sourcePath, outputPath, items);

                // Skipped items are headings BuildPreview marked to leave alone. They are counted
                // separately and left out of the samples.
                int skipped = items.Count(i => i.Skip);
                var samples = items
                    .Where(i => !i.Skip)
                    .Select(i => $"L{i.Level} [{i.NewPrefix}] {i.CurrentText}")
                    .Take(12)
                    .ToList();
                return ServiceResult.Ok(
                    $"批量重新编号完成：识别 {items.Count} 个标题（自动跳过 {skipped} 个摘要/关键词/参考文献/致谢/目录/附录等），" +
                    $"按五级模板重排 {applied} 个，已保存到 {outputPath}。" +
                    (samples.Count > 0 ? "\n编号示例:\n" + string.Join("\n", samples) : ""),
                    new { outputPath, changed = applied, skipped, previewCount = items.Count, chapterExample = samples });
            }

            // 方式二：JSON 模板（只决定章节编号格式）
            var spec = LoadSpecification(templatePath ?? "");
            // Preview and Apply each read the source separately with the same spec.Numbering. The
            // preview only supplies the heading count and the sample lines.
            var previewItems = PaperBatchNumberingTool.Preview(sourcePath, spec.Numbering);
            if (previewItems.Count == 0)
                return ServiceResult.Fail("未识别到标题（Heading1~5 样式）。请先用 tool_word_format 排版，或在 Word 中为标题套用标题样式后重试。");

            if (string.IsNullOrWhiteSpace(outputPath))
            {
                string dir = Path.GetDirectoryName(sourcePath) ?? ".";
                string baseName = Path.GetFileNameWithoutExtension(sourcePath);
                outputPath = Path.Combine(dir, baseName + "_numbered.docx");
            }

            int applied2 = PaperBatchNumberingTool.Apply(sourcePath, outputPath, spec.Numbering);
            // In this mode, zero changed headings counts as failure even though an output path was
            // chosen.
            if (applied2 == 0)
                return ServiceResult.Fail("执行完成但未改动任何标题。");

            var sample2 = previewItems
                .Select(i => $"L{i.Level} [{i.NewPrefix}] {i.CurrentText}")
                .Take(15)
                .ToList();

            return ServiceResult.Ok(
                $"批量重新编号完成：识别 {previewItems.Count} 个标题，按模板规则重排 {applied2} 个，已保存到 {outputPath}。" +
                (sample2.Count > 0 ? "\n章节示例:\n" + string.Join("\n", sample2) : ""),
                new
                {
                    outputPath,
                    changed = applied2,
                    previewCount = previewItems.Count,
                    chapterExample = sample2
                });
        }
        catch (Exception ex)
        {
            // Any exception from either mode ends up here, including one from file access or the
            // numbering tool, and comes back as a failed result.
            return ServiceResult.Fail($"批量重新编号失败: {ex.Message}", ex);
        }
    }

    /// <summary>从任务 JSON 中提取五级编号模板（templates 数组 或 template1~5 字段）。</summary>
    public static string[]? ParseTemplates(Dictionary<string, object> dict)
    {
        // Each index is one heading level, 0 through 4. Slots that no input fills stay null.
        var result = new string[5];
        bool any = false;

        // 方式 1：templates 数组（字符串或 JSON 字符串形式）
        if (dict.TryGetValue("templates", out var rawArr) && TryFillFromValue(rawArr, result)) any = true;

        // 方式 2：template1~template5 单独字段
        for (int i = 0; i < 5; i++)
        {
            // Individual fields override the array slot by slot. For example, templates
            // ["一、","（一）"] plus template3 "1、" gives ["一、","（一）","1、",null,null]. Blank fields are
            // ignored.
            if (dict.TryGetValue($"template{i + 1}", out var v) && v?.ToString() is { } s && !string.IsNullOrWhiteSpace(s))
            {
                result[i] = s;
                any = true;
            }
        }

        // Returns null when neither shape supplied anything, so the caller falls back to the
        // JSON-specification mode.
        return any ? result : null;
    }

    /// <summary>
    /// Accepts a JSON-array string, a plain string, or any enumerable, and fills at most five
    /// leading slots. It returns true only if something was written.
    /// </summary>
    private static bool TryFillFromValue(object? raw, string?[] list)
    {
        if (raw == null) return false;
        if (raw is string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return false;
            // 尝试当成 JSON 数组解析
            if (s.TrimStart().StartsWith("["))
            {
                try
                {
                    var arr = System.Text.Json.JsonSerializer.Deserialize<string[]>(s);
                    if (arr == null) return false;
                    // Entries beyond five are dropped. An empty "[]" returns false, and malformed
                    // JSON is swallowed as false.
                    Array.Copy(arr, list, Math.Min(5, arr.Length));
                    return arr.Length > 0;
                }
                catch { return false; }
            }
            // 单一字符串：作为第 1 级（少见，但鲁棒）
            list[0] = s;
            // A non-JSON string becomes the level-1 template and leaves the other slots untouched.
            return true;
        }
        // Strings are handled above, so this branch only sees real collections. Null elements
        // become empty strings, and other value types return false.
        if (raw is System.Collections.IEnumerable enumerable)
        {
            int i = 0;
            foreach (var item in enumerable)
            {
                if (i >= 5) break;
                list[i] = item?.ToString() ?? "";
                i++;
            }
            return i > 0;
        }
        return false;
    }

    /// <summary>供其他服务复用：加载排版规范（优先专属编号模板）。</summary>
    internal static PaperFormatSpecification LoadSpecification(string templatePath)
    {
        // The given template file is tried first. A parse error or a missing Specification falls
        // through silently to the default file.
        if (!string.IsNullOrEmpty(templatePath) && File.Exists(templatePath))
        {
            try
            {
                var importData = SpecificationParseService.DeserializeTemplateFromJson(File.ReadAllText(templatePath));
                if (importData?.Specification != null)
                {
                    var s = importData.Specification;
                    // Callers read spec.Numbering directly, so a template without numbering rules
                    // gets an empty NumberingSpec instead of null.
                    s.Numbering ??= new NumberingSpec();
                    return s;
                }
            }
            catch { }
        }

        try
        {
            // The default file is looked up under the application base directory, then under a
            // fixed absolute directory. Read or parse errors fall through to the built-in rules.
            var defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Specifications", "default_thesis.json");
            if (!File.Exists(defaultPath))
                defaultPath = Path.Combine(@"G:\LunWenWork\XueShuWork\xueshupingtai", "Specifications", "default_thesis.json");
            if (File.Exists(defaultPath))
            {
                var spec = System.Text.Json.JsonSerializer.Deserialize<PaperFormatSpecification>(
                    File.ReadAllText(defaultPath),
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (spec != null) return spec;
            }
        }
        catch { }

        // This is the last resort when no file could be read. It uses Chinese chapter numbers with
        // 1.1 and 1.1.1 sub-levels, and a space after each number.
        return new PaperFormatSpecification
        {
            Name = "默认学位论文规范",
            Numbering = new NumberingSpec
            {
                ChapterNumberFormat = "ChineseChapter",
                SectionNumberFormat = "1.1",
                SubSectionNumberFormat = "1.1.1",
                SeparatorAfterNumber = " "
            }
        };
    }
}
