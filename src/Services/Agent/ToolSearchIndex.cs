/*
 * Builds and queries an in-memory keyword index of the tools the agent can call, gathered from the
 * internal tool definitions, the MCP constant tables, registered skills and live external MCP
 * sessions. Search builds the internal and skill entries once under a lock and copies them. It
 * then appends MCP entries, which are rebuilt only when a fingerprint of the active sessions and
 * agent skills changes, scores every entry against the query words and returns the best. Describe
 * turns one name into a text block with its parameter schema by checking the sources in a fixed
 * order. Both results are kept in bounded caches, which InvalidateSearchCache empties while also
 * forcing a rebuild of the internal entries.
 */
using AcademicPaperAssistant.Services.MCP;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 工具搜索索引 - 动态收集内部工具、技能工具、MCP工具
/// </summary>
public static class ToolSearchIndex
{
    /// <summary>
    /// One searchable item; Source is "内部", "技能", "MCP服务" or the MCP session's skill name, and
    /// Keywords add to the name and description when scoring.
    /// </summary>
    public record ToolIndexEntry(
        string Name,
        string Description,
        string Source,
        string[] Keywords);

    /// <summary>
    /// Internal and skill entries, filled once by RebuildIndex and also used as the lock object for
    /// building and clearing them.
    /// </summary>
    private static readonly List<ToolIndexEntry> _entries = new();
    /// <summary>
    /// MCP entries built for the fingerprint held in _mcpFingerprint, reused while that fingerprint
    /// stays the same.
    /// </summary>
    private static readonly List<ToolIndexEntry> _mcpEntries = new();
    private static string _mcpFingerprint = "";
    private static bool _initialized;
    /// <summary>
    /// Search results keyed by the lowercased, trimmed query plus the MCP fingerprint, so a change
    /// in active MCP tools or agent skills produces a different key.
    /// </summary>
    private static readonly Dictionary<string, List<ToolIndexEntry>> _searchCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Describe results per tool name, including null for names not found, so repeated misses are
    /// answered from here.
    /// </summary>
    private static readonly Dictionary<string, string?> _describeCache = new(StringComparer.OrdinalIgnoreCase);
    private const int MaxSearchCacheEntries = 50;
    private const int MaxDescribeCacheEntries = 100;

    /// <summary>
    /// 工具别名映射 - 中英文搜索友好
    /// </summary>
    private static readonly Dictionary<string, string[]> KeywordAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["fs_read"] = new[] { "pdf", "文档", "读取", "查看", "打开", "解析", "预览", "阅读", "提取", "内容", "文本", "word", "docx", "doc", "excel", "xlsx", "xls", "ppt", "pptx", "发票", "ocr" },
        ["fs_glob"] = new[] { "文件", "搜索", "查找", "定位", "列表" },
        ["fs_grep"] = new[] { "搜索", "查找", "内容", "正则", "文本" },
        ["fs_ls"] = new[] { "目录", "列表", "文件" },
        ["fs_section"] = new[] { "章节", "标题", "大纲", "markdown" },
        ["fs_versions"] = new[] { "版本", "历史", "回滚", "撤销", "快照", "备份", "diff", "对比" },
        ["search"] = new[] { "检索", "搜索", "文献", "论文", "知网", "万方", "维普", "cnki", "scholar", "arxiv", "pubmed", "semantic", "openalex", "crossref", "web", "网页", "百度", "360", "bing", "csdn", "掘金" },
        ["diagram"] = new[] { "图表", "画图", "流程图", "架构图", "思维导图", "甘特图", "柱状图", "折线图", "散点图", "饼图", "热力图", "箱线图", "数据图", "drawio", "mermaid" },
        ["image"] = new[] { "图片", "生图", "生成图片", "绘图", "插图", "配图", "封面", "识图", "看图", "截图", "图像", "ocr" },
        ["analyze_image"] = new[] { "图片", "识图", "看图", "截图", "图像", "ocr" },
        ["generate_image"] = new[] { "图片", "生图", "绘图", "插图", "配图" },
        ["docx_edit"] = new[] { "word", "docx", "编辑", "修改", "标红", "批注", "修订", "表格", "公式", "脚注" },
        ["doc_convert"] = new[] { "转换", "格式", "markdown", "word", "docx", "pptx", "xlsx", "latex", "json" },
        ["docx_to_md"] = new[] { "word", "docx", "提取", "转markdown" },
        ["format_convert"] = new[] { "转换", "latex", "tex", "格式", "模板", "word", "docx" },
        ["tool_markdown_to_word"] = new[] { "word", "docx", "markdown", "转换" },
        ["tool_markdown_to_xlsx"] = new[] { "excel", "xlsx", "markdown", "转换" },
        ["tool_markdown_to_pptx"] = new[] { "ppt", "pptx", "markdown", "转换" },
    };

    /// <summary>
    /// 构建/刷新搜索索引（幂等）
    /// </summary>
    public static void RebuildIndex(string? filter = null, int topK = 10)
    {
        // The check and the build happen under one lock, so concurrent first calls index the tools
        // only once.
        lock (_entries)
        {
            if (!_initialized)
            {
                IndexInternalTools();
                IndexSkillTools();
                _initialized = true;
            }
        }
    }

    /// <summary>
    /// 关键词搜索（含缓存）
    /// </summary>
    public static List<ToolIndexEntry> Search(string query, int topK = 10)
    {
        // Only the internal and skill entries are built here; MCP entries are added to each
        // query's copy further down.
        RebuildIndex(null, 10); // 确保内部索引已构建

        // 计算 MCP 指纹用于缓存 key
        var mcpFingerprint = GetCurrentMcpFingerprint();

        // The fingerprint is part of the key, so cached results from before an MCP change are not
        // reused after it.
        var cacheKey = query.ToLower().Trim() + "|" + mcpFingerprint;
        lock (_searchCache)
        {
            // A hit returns the same List instance that was stored, shared by every caller using
            // this key.
            if (_searchCache.TryGetValue(cacheKey, out var cached))
                return cached;
        }

        // Splits on spaces, ASCII and full-width commas and the enumeration comma;
        // RemoveEmptyEntries drops the gaps left by repeated separators.
        var keywords = query.ToLower().Split(new[] { ' ', ',', '，', '、' }, StringSplitOptions.RemoveEmptyEntries).ToList();

        // 自动扩展: web_search/scholar_search 相关查询同时搜 search
        if (keywords.Any(k => k == "web_search" || k == "scholar_search"))
            keywords.Add("search");

        // 中文查询提取 2 字子串，提高召回率 (如 "文献检索" 匹配 "文献" 或 "检索")
        var extra = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kw in keywords)
        {
            // Words of four or more characters that contain a CJK unified ideograph are also
            // broken into every two-character substring: "文献检索" adds "文献", "献检" and "检索".
            if (kw.Length >= 4 && kw.Any(c => c >= 0x4E00 && c <= 0x9FFF))
            {
                for (int i = 0; i <= kw.Length - 2; i++)
                    extra.Add(kw.Substring(i, 2));
            }
        }
        // Substrings that are already full keywords are dropped so they are not counted twice.
        foreach (var kw in keywords) extra.Remove(kw);
        // At most 60 extra substrings are kept, which bounds the scoring work for long Chinese
        // queries.
        var searchKeywords = keywords.Concat(extra.Take(60)).ToList();

        var results = new List<(ToolIndexEntry entry, int score)>();

        // 获取内部索引快照 + 实时 MCP 工具
        List<ToolIndexEntry> mcpSnapshot;
        // Scoring runs on a copy, so the MCP entries appended to it never reach _entries.
        lock (_entries)
        {
            mcpSnapshot = new List<ToolIndexEntry>(_entries);
        }
        IndexMcpTools(mcpSnapshot, mcpFingerprint);

        foreach (var entry in mcpSnapshot)
        {
            int score = 0;
            var nameLower = entry.Name.ToLower();
            var descLower = entry.Description.ToLower();

            foreach (var kw in searchKeywords)
            {
                // The name checks are exclusive, with exact name 10, substring 5 and description
                // 2. Keyword checks add on top: a query word "fs_read" against entry "fs_read"
                // gets 10, plus 2 each for keywords "fs" and "read", which it contains.
                if (nameLower == kw) score += 10;
                else if (nameLower.Contains(kw)) score += 5;
                else if (nameLower.StartsWith(kw)) score += 4;
                else if (descLower.Contains(kw)) score += 2;
                foreach (var k in entry.Keywords)
                {
                    // An equal keyword adds 6 and a partial match either way adds 2, so "文献" gives
                    // the search tool 6 through its alias list.
                    if (string.Equals(k, kw, StringComparison.OrdinalIgnoreCase)) score += 6;
                    else if (k.Contains(kw, StringComparison.OrdinalIgnoreCase) || kw.Contains(k, StringComparison.OrdinalIgnoreCase)) score += 2;
                }
            }

            // 兼容层降权: 保留给老客户端，但不抢回 describe 的主入口
            if (ToolLegacyMap.IsLegacy(entry.Name)) score -= 6;

            // Entries with no positive score are dropped, including legacy tools whose matches add
            // up to 6 or less.
            if (score > 0) results.Add((entry, score));
        }

        // Entries with equal scores keep snapshot order, because OrderByDescending is a stable
        // sort.
        var list = results.OrderByDescending(r => r.score).Take(topK).Select(r => r.entry).ToList();

        // 显式搜索 web_search/scholar_search 时强制把 search 置顶
        if (keywords.Any(k => k == "web_search" || k == "scholar_search"))
        {
            // The search entry is taken from the snapshot when it did not make the ranked list, so
            // it is pinned even with a score of zero.
            var searchEntry = list.FirstOrDefault(e => e.Name.Equals("search", StringComparison.OrdinalIgnoreCase))
                ?? mcpSnapshot.FirstOrDefault(e => e.Name.Equals("search", StringComparison.OrdinalIgnoreCase));
            if (searchEntry != null)
            {
                // Any existing copy is removed before inserting at index 0, so it appears once.
                list.RemoveAll(e => e.Name.Equals("search", StringComparison.OrdinalIgnoreCase));
                list.Insert(0, searchEntry);
                // Inserting can push the list one past topK; the tail is cut back to topK.
                if (list.Count > topK) list.RemoveRange(topK, list.Count - topK);
            }
        }

        lock (_searchCache)
        {
            // Once 50 keys are stored, the first key the dictionary enumerates is evicted before
            // the new one is added.
            if (_searchCache.Count >= MaxSearchCacheEntries)
            {
                var oldestKey = _searchCache.Keys.First();
                _searchCache.Remove(oldestKey);
            }
            _searchCache[cacheKey] = list;
        }

        return list;
    }

    /// <summary>
    /// 计算当前 MCP 可用性指纹
    /// </summary>
    private static string GetCurrentMcpFingerprint()
    {
        // The fingerprint joins, per active session, "SkillName:count" and the names of its first
        // ten discovered tools sorted, then "skill:" plus every agent skill name.
        var mcpMgr = ExternalMcpManager.Instance;
        var fingerprintParts = new List<string>();
        foreach (var s in mcpMgr.ActiveClients)
        {
            var tools = s.DiscoveredTools;
            fingerprintParts.Add($"{s.SkillName}:{tools.Count}");
            // Take runs before OrderBy, so only the first ten discovered names enter the string,
            // put in sorted order.
            foreach (var t in tools.Take(10).OrderBy(t => t.Name))
                fingerprintParts.Add(t.Name);
        }
        foreach (var (skillName, _) in SkillRegistry.AgentSkills)
            fingerprintParts.Add("skill:" + skillName);
        return string.Join("|", fingerprintParts);
    }

    /// <summary>
    /// 使搜索缓存失效（MCP工具启用状态变化时调用）
    /// </summary>
    public static void InvalidateSearchCache()
    {
        // Resetting _initialized makes the next Search rebuild the internal and skill entries from
        // their sources.
        lock (_entries)
        {
            _entries.Clear();
            _initialized = false;
        }
        lock (_searchCache) { _searchCache.Clear(); }
        lock (_describeCache) { _describeCache.Clear(); }
    }

    /// <summary>
    /// 获取工具/技能详细描述
    /// </summary>
    public static string? Describe(string toolName)
    {
        // 检查 Describe 缓存
        lock (_describeCache)
        {
            // Lookups ignore case, so "FS_READ" and "fs_read" share one cached result.
            if (_describeCache.TryGetValue(toolName, out var cached))
                return cached;
        }

        // MCP 隔离：已确认挂掉的 MCP 工具对模型不可见
        if (McpToolGate.IsBroken(toolName))
            return null;

        // 查 MCP 工具
        foreach (var session in ExternalMcpManager.Instance.ActiveClients)
        {
            // The first active session with a matching tool wins; later sessions are not checked.
            var tool = session.DiscoveredTools.FirstOrDefault(x => x.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase));
            if (tool != null)
            {
                var schema = "{}";
                // If the input schema cannot be serialized, the description still goes out with
                // "{}".
                try { schema = System.Text.Json.JsonSerializer.Serialize(tool.InputSchema); } catch { }
                var result = $"**{tool.Name}** [{session.SkillName}]\n{tool.Description}\n\n参数: {schema}";
                lock (_describeCache)
                {
                    // Same eviction as in Search, with a limit of 100 names.
                    if (_describeCache.Count >= MaxDescribeCacheEntries)
                    {
                        var oldestKey = _describeCache.Keys.First();
                        _describeCache.Remove(oldestKey);
                    }
                    _describeCache[toolName] = result;
                }
                return result;
            }
        }

        // 查 MCP 工具描述（补充）
        if (McpConstants.ToolDescriptions.TryGetValue(toolName, out var mcpDesc))
        {
            var paramsDesc = "{}";
            // A JSON-schema-like object with type, properties and required is built only when
            // parameter entries exist; otherwise "{}" stays.
            if (McpConstants.ToolParameterSchemas.TryGetValue(toolName, out var schemas) && schemas.Count > 0)
            {
                var props = new Dictionary<string, object>();
                var required = new List<string>();
                foreach (var p in schemas)
                {
                    // A parameter name listed twice keeps its last definition in properties but
                    // appears twice in required if both are required.
                    props[p.Name] = new { type = p.Type, description = p.Description };
                    if (p.Required) required.Add(p.Name);
                }
                try
                {
                    paramsDesc = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        type = "object",
                        properties = props,
                        required = required
                    });
                }
                catch { }
            }
            var result = $"**{toolName}** [内部]\n{mcpDesc.Description}\n\n参数: {paramsDesc}";
            lock (_describeCache)
            {
                if (_describeCache.Count >= MaxDescribeCacheEntries)
                {
                    var oldestKey = _describeCache.Keys.First();
                    _describeCache.Remove(oldestKey);
                }
                _describeCache[toolName] = result;
            }
            return result;
        }

        // 查内部工具
        foreach (var tool in ChatAgentToolService.GetToolDefinitions())
        {
            // Internal definitions are reached only when neither a live MCP tool nor the MCP
            // constant table has this name.
            if (tool.Function.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase))
            {
                var schema = "{}";
                try { schema = System.Text.Json.JsonSerializer.Serialize(tool.Function.Parameters); } catch { }
                var result = $"**{toolName}** [内部]\n{tool.Function.Description}\n\n参数: {schema}";
                lock (_describeCache)
                {
                    if (_describeCache.Count >= MaxDescribeCacheEntries)
                    {
                        var oldestKey = _describeCache.Keys.First();
                        _describeCache.Remove(oldestKey);
                    }
                    _describeCache[toolName] = result;
                }
                return result;
            }
        }

        // 查技能声明
        var skillInfo = SkillRegistry.FindAgentSkill(toolName);
        string? skillResult = null;
        if (skillInfo != null)
        {
            // Missing display name falls back to Name, missing description to an empty line, and
            // missing AllowedTools to an empty list.
            skillResult = $"**{skillInfo.Manifest.DisplayName ?? skillInfo.Manifest.Name}** [技能]\n{skillInfo.Manifest.Description ?? ""}\n\n可用工具: {string.Join(", ", skillInfo.Manifest.AllowedTools ?? Array.Empty<string>())}";
        }

        // 未找到时同样缓存结果
        lock (_describeCache)
        {
            if (_describeCache.Count >= MaxDescribeCacheEntries)
            {
                var oldestKey = _describeCache.Keys.First();
                _describeCache.Remove(oldestKey);
            }
            // skillResult may be null here, and that null is cached like a found description.
            _describeCache[toolName] = skillResult;
        }
        return skillResult;
    }

    /// <summary>
    /// 收集内部工具
    /// </summary>
    private static void IndexInternalTools()
    {
        var indexed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 从 ChatAgentToolService 动态收集
        foreach (var tool in ChatAgentToolService.GetToolDefinitions())
        {
            // Keywords start with the underscore parts of the name plus the name with its "tool_"
            // prefix toggled: "tool_markdown_to_word" gives "tool", "markdown", "to", "word" and
            // "markdown_to_word".
            var keywords = tool.Function.Name.Split('_').ToList();
            keywords.Add(tool.Function.Name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase) ? tool.Function.Name.Substring(5) : "tool_" + tool.Function.Name);

            // Description words of two or more characters after splitting on spaces, the
            // enumeration comma, colon, parentheses and slash also become keywords.
            foreach (var word in tool.Function.Description.Split(new[] { ' ', '、', ':', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Length >= 2) keywords.Add(word);
            }

            if (KeywordAliases.TryGetValue(tool.Function.Name, out var aliases))
                keywords.AddRange(aliases);

            _entries.Add(new ToolIndexEntry(
                tool.Function.Name,
                tool.Function.Description,
                "内部",
                keywords.Distinct().ToArray()));
            indexed.Add(tool.Function.Name);
        }

        // 从 MCP 工具表补充
        foreach (var (name, desc) in McpConstants.ToolDescriptions)
        {
            // A table entry is skipped when the same name, or the same name with "tool_" in front,
            // was already indexed from the tool definitions.
            if (!indexed.Contains(name) && !indexed.Contains("tool_" + name))
            {
                var keywords = new List<string>();
                // Category, the underscore parts of the name, the table's Name field and any
                // aliases form the keywords.
                if (!string.IsNullOrEmpty(desc.Category)) keywords.Add(desc.Category);
                keywords.AddRange(name.Split('_'));
                if (!string.IsNullOrEmpty(desc.Name)) keywords.Add(desc.Name);
                if (KeywordAliases.TryGetValue(name, out var aliases))
                    keywords.AddRange(aliases);
                _entries.Add(new ToolIndexEntry(
                    name,
                    desc.Description,
                    "内部",
                    keywords.Distinct().ToArray()));
            }
        }
    }

    /// <summary>
    /// 收集技能声明
    /// </summary>
    private static void IndexSkillTools()
    {
        foreach (var (_, skillInfo) in SkillRegistry.AgentSkills)
        {
            var manifest = skillInfo.Manifest;
            var name = manifest.Name;
            var displayName = manifest.DisplayName ?? name;
            var desc = manifest.Description ?? "";
            var allowedTools = manifest.AllowedTools ?? Array.Empty<string>();
            // Keywords come from the skill name split on hyphens and the lowercased display name
            // split on spaces.
            var keywords = name.Split('-').Concat(displayName.ToLower().Split(' ')).ToArray();

            _entries.Add(new ToolIndexEntry(name, desc, "技能", keywords));

            // Each tool a skill allows gets its own entry with the skill's keywords and a "关联工具"
            // description, so a search for the skill also finds its tools.
            foreach (var tool in allowedTools)
            {
                _entries.Add(new ToolIndexEntry(
                    tool,
                    displayName + " 关联工具",
                    "技能",
                    keywords));
            }
        }

        // 也包含普通技能
        foreach (var (_, skill) in SkillRegistry.Skills)
        {
            // Plain skills already registered as agent skills are skipped, as they were indexed
            // above.
            if (!SkillRegistry.AgentSkills.ContainsKey(skill.Name))
            {
                _entries.Add(new ToolIndexEntry(
                    skill.Name,
                    skill.Description,
                    "技能",
                    skill.Name.Split('-').Concat((skill.DisplayName ?? "").ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray()));
            }
        }
    }

    /// <summary>
    /// 实时读取 MCP 工具
    /// </summary>
    private static void IndexMcpTools(List<ToolIndexEntry> target, string fingerprint)
    {
        var mcpMgr = ExternalMcpManager.Instance;

        // With an unchanged fingerprint the cached MCP entries are appended as they are, without
        // reading the sessions again.
        if (fingerprint == _mcpFingerprint)
        {
            target.AddRange(_mcpEntries);
            return;
        }

        // The new fingerprint is stored before rebuilding, and _mcpEntries is emptied so entries
        // from the old state do not carry over.
        _mcpFingerprint = fingerprint;
        _mcpEntries.Clear();

        // 挂掉的 MCP 工具从搜索结果里剔除
        var hiddenMcp = McpToolGate.HiddenNames(
            mcpMgr.ActiveClients.SelectMany(c => c.DiscoveredTools.Select(t => t.Name)));

        foreach (var session in mcpMgr.ActiveClients)
        {
            foreach (var tool in session.DiscoveredTools)
            {
                // Names that McpToolGate hides are left out of the index and so never appear in
                // search results.
                if (hiddenMcp.Contains(tool.Name)) continue;
                // Keywords are the underscore parts of the tool name plus the hyphen parts of the
                // session's skill name.
                var keywords = tool.Name.Split('_')
                    .Concat(session.SkillName.Split('-'))
                    .ToArray();
                var entry = new ToolIndexEntry(
                    tool.Name,
                    tool.Description,
                    session.SkillName,
                    keywords);
                _mcpEntries.Add(entry);
                target.Add(entry);
            }
        }

        // AgentSkill 中 AllowedTools 未声明或包含 "mcp" 的技能作为 MCP 服务收录
        foreach (var (skillName, skillInfo) in SkillRegistry.AgentSkills)
        {
            // The comparison with false is true when AllowedTools is null or contains "mcp" in any
            // case, and false only when a list without "mcp" is declared.
            if (skillInfo.Manifest.AllowedTools?.Contains("mcp", StringComparer.OrdinalIgnoreCase) != false)
            {
                var desc = skillInfo.Manifest.Description ?? "";
                // Descriptions longer than 120 characters are cut to 120 and given "...": a
                // 150-character text becomes 123 characters.
                if (desc.Length > 120) desc = desc.Substring(0, 120) + "...";
                var entry = new ToolIndexEntry(
                    "[MCP服务] " + skillName,
                    desc,
                    "MCP服务",
                    skillName.Split('-').Concat(desc.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToArray());
                _mcpEntries.Add(entry);
                // Each entry goes both into the cache for later calls with this fingerprint and
                // into the current snapshot.
                target.Add(entry);
            }
        }
    }
}
