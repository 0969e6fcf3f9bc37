/*
 * Checks how well a paper's analysed paragraphs fit a template profile and returns counts, missing
 * and unused lists, and warning text for the diagnostics UI. Analyze skips blank paragraphs and
 * resolves each remaining paragraph's style key through TemplateStyleMapping.Resolve. It maps the
 * paragraph's section context to a region name and checks that name against the regions the
 * profile declares. After the loop it works out which template styles and required regions the
 * paper never used. It then builds the warnings, using Join to shorten long name lists.
 */
namespace AcademicPaperAssistant.Services.Formatting;

public static class TemplateMappingCompatibility
{
    /// <summary>
    /// Keys in this set are never reported as unused template styles; the lookup ignores case.
    /// </summary>
    private static readonly HashSet<string> NonParagraphStyleKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "header_text",
        "page_number",
        "footnote",
        "toc_title",
        "cover_type",
        "cover_info",
        "table_header",
        "table_body",
        "caption_note",
        "equation",
    };

    public static TemplateMappingCompatibilityResult Analyze(
        Models.Formatting.FormatProfile profile,
        IEnumerable<EnhancedParagraphAnalysis> analyses)
    {
        var result = new TemplateMappingCompatibilityResult();
        var usedStyles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var usedRegions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Maps each non-blank region role to the Required flag of its first region. Roles that
        // differ only in case fall into one group, so a later duplicate's Required flag is
        // ignored.
        var templateRegions = profile.Regions
            .Where(region => !string.IsNullOrWhiteSpace(region.Role))
            .GroupBy(region => region.Role, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group.First().Required,
                StringComparer.OrdinalIgnoreCase);
        result.TemplateHasRegions = templateRegions.Count > 0;

        foreach (var analysis in analyses)
        {
            // Blank paragraphs are left out of every count, including TotalParagraphs.
            if (string.IsNullOrWhiteSpace(analysis.Text))
                continue;

            result.TotalParagraphs++;
            // Each counted paragraph increments exactly one of StyleUnmapped, StyleMatched or
            // StyleMissing.
            if (string.IsNullOrWhiteSpace(analysis.MappedStyleKey))
            {
                result.StyleUnmapped++;
            }
            else if (TemplateStyleMapping.Resolve(profile, analysis.MappedStyleKey) is var match && match is not null)
            {
                result.StyleMatched++;
                // Records the template key that Resolve returned, not the paragraph's key; for
                // example, "body_text" resolving to "body" marks "body" as used.
                usedStyles.Add(match.Value.Key);
            }
            else
            {
                result.StyleMissing++;
                // Missing keys are de-duplicated ignoring case, so the first spelling seen is the
                // one kept.
                if (!result.MissingTemplateStyles.Contains(analysis.MappedStyleKey, StringComparer.OrdinalIgnoreCase))
                    result.MissingTemplateStyles.Add(analysis.MappedStyleKey);
            }

            // An Unknown section skips only the region check; the style counts above are already
            // updated.
            if (analysis.SectionContext == PaperSectionContext.Unknown)
                continue;

            var region = TemplateStyleMapping.MapSectionToRegion(analysis.SectionContext);
            // When the template declares no regions, neither SectionMatched nor SectionMissing
            // changes, so only the no-regions warning below reports on sections.
            if (!result.TemplateHasRegions)
                continue;

            if (templateRegions.ContainsKey(region))
            {
                result.SectionMatched++;
                usedRegions.Add(region);
            }
            else
            {
                result.SectionMissing++;
                if (!result.MissingTemplateRegions.Contains(region, StringComparer.OrdinalIgnoreCase))
                    result.MissingTemplateRegions.Add(region);
            }
        }

        // A style counts as unused only if no paragraph resolved to it and it is not a
        // "wordStyle:"-prefixed key, a listed non-paragraph key, or heading6 to heading9.
        result.UnusedTemplateStyles = profile.Styles.Keys
            .Where(key => !key.StartsWith("wordStyle:", StringComparison.OrdinalIgnoreCase) &&
                          !NonParagraphStyleKeys.Contains(key) &&
                          !IsHeadingBeyondFive(key) &&
                          !usedStyles.Contains(key))
            .ToList();

        // Only regions marked Required are reported as unused; optional regions the paper lacks
        // produce no warning.
        result.UnusedTemplateRegions = templateRegions
            .Where(pair => pair.Value && !usedRegions.Contains(pair.Key))
            .Select(pair => pair.Key)
            .ToList();

        if (!result.TemplateHasRegions)
        {
            result.Warnings.Add(
                "当前模板未声明区域结构，无法判断章节级匹配；" +
                "请改用包含结构声明的 JSON 规范模板，或在模板解析阶段补充区域。");
        }

        if (result.StyleMissing > 0)
        {
            result.Warnings.Add(
                $"{result.StyleMissing} 个段落映射到了模板未声明的样式：" +
                $"{Join(result.MissingTemplateStyles.Select(TemplateStyleMapping.RoleDisplayName), 8)}。" +
                "请在「样式规范」中补充这些样式，或更换包含它们的模板。");
        }

        if (result.StyleUnmapped > 0)
            result.Warnings.Add($"{result.StyleUnmapped} 个段落尚未匹配到任何样式。");

        if (result.TemplateHasRegions && result.SectionMissing > 0)
        {
            result.Warnings.Add(
                "论文识别到模板未声明的区域：" +
                Join(result.MissingTemplateRegions.Select(TemplateStyleMapping.RegionDisplayName), 8));
        }

        if (result.TemplateHasRegions && result.UnusedTemplateRegions.Count > 0)
        {
            result.Warnings.Add(
                "模板必需区域未被论文识别：" +
                Join(result.UnusedTemplateRegions.Select(TemplateStyleMapping.RegionDisplayName), 8));
        }

        return result;
    }

    /// <summary>
    /// Drops blank names and case-insensitive duplicates, then joins the first max names. With 10
    /// distinct names and max 8, it returns 8 names followed by "…".
    /// </summary>
    private static string Join(IEnumerable<string> values, int max = 8)
    {
        var list = values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var joined = string.Join("、", list.Take(max));
        return list.Count <= max ? joined : joined + "…";
    }

    /// <summary>heading6+ 已归一为正文，不应在模板诊断中当作「未使用样式」提示。</summary>
    private static bool IsHeadingBeyondFive(string key)
    {
        // Only keys exactly eight characters long qualify, so "heading6" returns true while
        // "heading10" returns false.
        if (key.Length != 8 || !key.StartsWith("heading", StringComparison.OrdinalIgnoreCase))
            return false;

        return key[7] >= '6' && key[7] <= '9';
    }
}
