/*
 * Suggests existing registered projects and feature tool names from short Chinese or English text
 * by pulling keywords out with one regex. RecommendRelatedProjects scores each project folder on
 * disk by keyword overlap with its name. RecommendFeaturesForProject matches the name against a
 * fixed substring table, then applies paper, format and LaTeX rules. Both depend on
 * ProjectRecommender_ExtractKeywords, and no state is kept between calls.
 */
using AcademicPaperAssistant.Services.Agent.Tools;
using System.IO;
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent;

public static class ProjectRecommenderExtensions
{
    /// <summary>
    /// Scores by set overlap divided by set union. For example, topic keywords {a,b,c} and project
    /// keywords {b,c,d} give 2/4 = 0.5 and are kept, while a score of exactly 0.2 is dropped. Any
    /// exception leaves the matches collected so far, which are still sorted and trimmed.
    /// </summary>
    public static List<ExistingProjectMatch> RecommendRelatedProjects(string topicKeywords, int maxResults = 5)
    {
        var results = new List<ExistingProjectMatch>();
        try
        {
            var selectedKeywords = new HashSet<string>(ProjectRecommender_ExtractKeywords(topicKeywords));
            // With no usable keywords, no project can overlap, so the empty list returns early.
            if (selectedKeywords.Count == 0) return results;
            var projects = ProjectTools.GetRegisteredProjects();
            foreach (var proj in projects)
            {
                var path = proj.Path;
                // Registered projects whose folder no longer exists are skipped, so
                // Directory.GetLastWriteTime below only runs on real paths.
                if (!Directory.Exists(path)) continue;
                var name = proj.Name;
                var projKeywords = new HashSet<string>(ProjectRecommender_ExtractKeywords(name));
                var overlap = selectedKeywords.Intersect(projKeywords).Count();
                var union = selectedKeywords.Union(projKeywords).Count();
                var topicScore = union == 0 ? 0 : (double)overlap / union;
                if (topicScore <= 0.2) continue;
                results.Add(new ExistingProjectMatch { ProjectName = name, ProjectPath = path, RelevanceScore = topicScore, LastModified = Directory.GetLastWriteTime(path) });
            }
        }
        catch { }
        // Equal scores are ordered by most recent folder write time.
        return results.OrderByDescending(r => r.RelevanceScore).ThenByDescending(r => r.LastModified).Take(maxResults).ToList();
    }

    public static List<string> RecommendFeaturesForProject(string projectName)
    {
        var matches = new List<string>();
        // Only these two spellings count as LaTeX, and the same rule applies to the map keys,
        // since Contains is case-sensitive.
        var isLatex = projectName.Contains("LaTeX") || projectName.Contains("latex");

        foreach (var kvp in FeatureKeywordMap)
        {
            if (projectName.Contains(kvp.Key))
                matches.AddRange(kvp.Value);
        }

        // 中文论文项目（非LaTeX）补充交付类功能
        if (projectName.Contains("论文") && !isLatex && matches.Count < 3)
        {
            if (!matches.Contains("word_format")) matches.Add("word_format");
            if (!matches.Contains("ai_humanizer")) matches.Add("ai_humanizer");
        }
        // 格式类项目
        if ((projectName.Contains("格式") || projectName.Contains("排版")) && !isLatex && !matches.Contains("word_format"))
            matches.Add("word_format");

        // LaTeX项目强制优先公式+引用相关功能
        if (isLatex)
        {
            // Insert at index 0 makes math_formula lead only when no map key added it. If a key
            // did add it, the feature keeps its earlier position.
            if (!matches.Contains("math_formula")) matches.Insert(0, "math_formula");
            if (!matches.Contains("citation_search")) matches.Add("citation_search");
        }

        // Distinct keeps each first occurrence in order, then the list is cut to four. A name
        // containing only "LaTeX" gives citation_search, citation_verify, math_formula.
        return matches.Distinct().Take(4).ToList();
    }

    private static List<string> ProjectRecommender_ExtractKeywords(string text)
    {
        var words = new List<string>();
        // A CJK run longer than four characters is split greedily. Six characters yield a
        // 4-character and a 2-character keyword, and a lone leftover character is lost. Digits
        // never match.
        var allMatches = Regex.Matches(text, @"[一-鿿]{2,4}|[a-zA-Z]{3,}");
        foreach (Match m in allMatches)
        {
            var w = m.Value.ToLowerInvariant();
            // 过滤英文停用词
            if (w is "the" or "and" or "for" or "with") continue;
            words.Add(w);
        }
        // Only the first eight distinct keywords are used, which bounds both the set sizes and the
        // score.
        return words.Distinct().Take(8).ToList();
    }

    /// <summary>
    /// Keys are tested as plain substrings of the project name, and every value is a feature name
    /// returned to the caller.
    /// </summary>
    private static readonly Dictionary<string, string[]> FeatureKeywordMap = new()
    {
        ["综述"] = new[] { "literature_review" },
        ["专利"] = new[] { "patent_disclosure", "citation_search" },
        ["答辩"] = new[] { "defense_simulation" },
        ["文献"] = new[] { "citation_search", "citation_verify", "literature_review" },
        ["实验"] = new[] { "local_chart_generation" },
        ["选题"] = new[] { "ai_topic_selection" },
        ["翻译"] = new[] { "word_translation" },
        ["图表"] = new[] { "local_chart_generation" },
        ["LaTeX"] = new[] { "citation_search", "citation_verify", "math_formula" },
        ["latex"] = new[] { "citation_search", "citation_verify", "math_formula" },
    };
}
