/*
 * Translates the paper analyser's paragraph keys and section contexts into template style keys and
 * region names, and turns both into readable labels. Resolve tries a series of fallbacks in order:
 * an exact key, the same key ignoring case, a headingN key for a parsed heading level, and then an
 * ordered alias list. It returns null when none of these exists in the profile. TryGetHeadingLevel
 * supplies the heading level from English or Chinese forms. RoleDisplayName and RegionDisplayName
 * return an unknown role unchanged.
 */
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Formatting;

/// <summary>旧版论文段落样式 key 与模板 JSON Role 的映射与可读名称。</summary>
public static class TemplateStyleMapping
{
    /// <summary>
    /// Within each array, order is priority: Resolve returns the first role the profile contains.
    /// For example, "cover_title" uses "title" if it exists, otherwise "heading1", otherwise
    /// "body".
    /// </summary>
    private static readonly Dictionary<string, string[]> LegacyToRoleAliases =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["cover_title"] = new[] { "title", "heading1", "body" },
            ["cover_type"] = new[] { "subtitle", "cover_type", "body" },
            ["cover_info"] = new[] { "authors", "affiliations", "cover_info", "body" },
            ["author"] = new[] { "authors", "affiliations", "body" },
            ["abstract_title_cn"] = new[] { "abstract_title", "abstract", "heading1", "title" },
            ["abstract_body_cn"] = new[] { "abstract", "body" },
            ["abstract_title_en"] = new[] { "abstract_title", "abstract", "heading1", "title" },
            ["abstract_body_en"] = new[] { "abstract", "body" },
            ["keyword_label"] = new[] { "keywords", "body" },
            ["keyword_content"] = new[] { "keywords", "body" },
            ["keyword_label_en"] = new[] { "keywords", "body" },
            ["keyword_content_en"] = new[] { "keywords", "body" },
            ["body_text"] = new[] { "body" },
            ["figure_caption"] = new[] { "caption", "figure_caption" },
            ["table_caption"] = new[] { "caption", "table_caption" },
            ["table_header"] = new[] { "body", "table_header" },
            ["table_body"] = new[] { "body", "table_body" },
            ["ref_title"] = new[] { "references_title", "references", "heading1" },
            ["ref_item"] = new[] { "references", "body" },
            ["toc_title"] = new[] { "heading1", "body" },
            ["acknowledgement_title"] = new[] { "acknowledgment_title", "heading1", "body" },
            ["acknowledgement"] = new[] { "body" },
            ["appendix_title"] = new[] { "appendix_title", "heading1", "body" },
            ["appendix_body"] = new[] { "body" },
            ["caption_note"] = new[] { "caption", "body" },
            ["equation"] = new[] { "body" },
        };

    /// <summary>在模板 Styles 中解析论文段落 key；归一 heading6+ 等无法降级时返回 null。</summary>
    public static (string Key, string RoleName)? Resolve(Models.Formatting.FormatProfile? profile, string? legacyKey)
    {
        // A null profile or blank key gives null, which the compatibility check counts as unmapped
        // only when the key is blank.
        if (profile is null || string.IsNullOrWhiteSpace(legacyKey))
            return null;

        // This first lookup uses whatever comparer the Styles dictionary has; the scan after it
        // catches case-only differences when that comparer is case-sensitive.
        if (profile.Styles.ContainsKey(legacyKey))
            return (legacyKey, RoleDisplayName(legacyKey));

        var caseInsensitive = profile.Styles.Keys.FirstOrDefault(
            key => string.Equals(key, legacyKey, StringComparison.OrdinalIgnoreCase));
        if (caseInsensitive is not null)
            return (caseInsensitive, RoleDisplayName(caseInsensitive));

        // For example, "Heading_2" parses to level 2 and resolves to "heading2" if the profile has
        // it. If "heading2" is absent, resolution continues to the alias table.
        var headingLevel = TryGetHeadingLevel(legacyKey);
        if (headingLevel > 0)
        {
            var headingKey = $"heading{headingLevel}";
            if (profile.Styles.ContainsKey(headingKey))
                return (headingKey, RoleDisplayName(headingKey));
        }

        // Each alias is tried as an exact key first and then ignoring case before moving to the
        // next alias.
        if (LegacyToRoleAliases.TryGetValue(legacyKey, out var aliases))
        {
            foreach (var role in aliases)
            {
                if (profile.Styles.ContainsKey(role))
                    return (role, RoleDisplayName(role));

                var alias = profile.Styles.Keys.FirstOrDefault(
                    key => string.Equals(key, role, StringComparison.OrdinalIgnoreCase));
                if (alias is not null)
                    return (alias, RoleDisplayName(alias));
            }
        }

        // Null here covers keys such as "heading7" when the profile has no "heading7" and no alias
        // entry exists.
        return null;
    }

    /// <summary>
    /// Any context not listed, including Unknown, gives "unknown".
    /// </summary>
    public static string MapSectionToRegion(PaperSectionContext context) => context switch
    {
        PaperSectionContext.Cover => "cover",
        PaperSectionContext.AbstractChinese => "abstractChinese",
        PaperSectionContext.AbstractEnglish => "abstractEnglish",
        PaperSectionContext.TableOfContents => "tableOfContents",
        PaperSectionContext.Body => "body",
        PaperSectionContext.References => "references",
        PaperSectionContext.Acknowledgment => "acknowledgment",
        PaperSectionContext.Appendix => "appendix",
        PaperSectionContext.Declaration => "declaration",
        _ => "unknown",
    };

    /// <summary>将模板样式 role 转为用户可读名称，用于规范映射诊断 UI。</summary>
    public static string RoleDisplayName(string role)
    {
        // Matching is case-sensitive. Any role not listed is returned as-is, so a custom template
        // key still shows up in the warnings.
        return role switch
        {
            "title" => "标题",
            "subtitle" => "副标题",
            "authors" => "作者",
            "affiliations" => "单位",
            "abstract_title" => "摘要标题",
            "abstract" => "摘要正文",
            "keywords" => "关键词",
            "body" => "正文",
            "heading1" => "一级标题",
            "heading2" => "二级标题",
            "heading3" => "三级标题",
            "heading4" => "四级标题",
            "heading5" => "五级标题",
            "caption" => "题注",
            "references_title" => "参考文献标题",
            "references" => "参考文献",
            "acknowledgment_title" => "致谢标题",
            "appendix_title" => "附录标题",
            "cover_title" => "封面标题",
            "cover_type" => "封面类型",
            "cover_info" => "封面信息",
            "body_text" => "正文",
            "abstract_title_cn" => "中文摘要标题",
            "abstract_body_cn" => "中文摘要正文",
            "abstract_title_en" => "英文摘要标题",
            "abstract_body_en" => "英文摘要正文",
            "keyword_label" => "关键词标签",
            "keyword_content" => "关键词内容",
            "keyword_label_en" => "英文关键词标签",
            "keyword_content_en" => "英文关键词内容",
            "figure_caption" => "图题注",
            "table_caption" => "表题注",
            "table_header" => "表头",
            "table_body" => "表格正文",
            "ref_title" => "参考文献标题",
            "ref_item" => "参考文献条目",
            "toc_title" => "目录标题",
            "acknowledgement_title" => "致谢标题",
            "acknowledgement" => "致谢正文",
            "appendix_body" => "附录正文",
            "caption_note" => "图注/表注",
            "equation" => "公式",
            "header_text" => "页眉",
            "page_number" => "页码",
            "footnote" => "脚注",
            _ => role,
        };
    }

    /// <summary>
    /// Matching is case-sensitive, and unlisted region names are returned unchanged.
    /// </summary>
    public static string RegionDisplayName(string role)
    {
        return role switch
        {
            "cover" => "封面",
            "titlePage" => "提名页",
            "declaration" => "原创性声明",
            "abstractChinese" => "中文摘要",
            "keywordsChinese" => "中文关键词",
            "abstractEnglish" => "英文摘要",
            "keywordsEnglish" => "英文关键词",
            "tableOfContents" => "目录",
            "symbolList" => "符号表",
            "introduction" => "绪论",
            "body" => "正文",
            "conclusion" => "结论",
            "references" => "参考文献",
            "appendix" => "附录",
            "acknowledgment" => "致谢",
            "authorInfo" => "作者简介",
            "publications" => "发表成果",
            "titleChinese" => "中文题目",
            "titleEnglish" => "英文题目",
            _ => role,
        };
    }

    private static int TryGetHeadingLevel(string key)
    {
        var normalized = key.Trim();
        // The pattern is not anchored and captures one digit, so it matches anywhere in the key:
        // "Heading 3" and "标题-3" give 3, and "heading12" gives 1.
        var match = Regex.Match(normalized, @"(?:heading|标题)\s*[_-]?\s*([1-9])", RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, out var level))
            return level;

        // This pattern must match the whole key, as in "三级标题" or "12级标题"; the latter parses as the
        // number 12.
        match = Regex.Match(normalized, @"^([一二三四五六七八九十1-9]+)级标题$");
        if (!match.Success)
            return 0;

        var raw = match.Groups[1].Value;
        if (int.TryParse(raw, out level))
            return level;

        // Only a single Chinese numeral maps to a level, so "十二级标题" matches the pattern but
        // returns 0.
        return raw switch
        {
            "一" => 1,
            "二" => 2,
            "三" => 3,
            "四" => 4,
            "五" => 5,
            "六" => 6,
            "七" => 7,
            "八" => 8,
            "九" => 9,
            "十" => 10,
            _ => 0,
        };
    }
}
