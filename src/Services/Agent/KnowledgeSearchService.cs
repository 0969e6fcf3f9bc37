/*
 * Implements the knowledge-base tools an agent calls by name. Each public tool method takes the
 * tool's argument dictionary, reads its inputs through the shared IToolServiceContext, queries the
 * KnowledgeBaseService singleton, and returns text meant to be fed back to the model. SearchKb
 * merges BM25 hits, tag matches and a keyword fallback into one ranked list, then appends wiki
 * pages and workspace file names; SearchContentAsync does the same around semantic chunk search.
 * Most tools accept an optional scope that ScopeKeyOf validates and ResolveScopeFilter turns into
 * a partition filter, with null meaning the whole library. GetItemAsync passes entry text through
 * MaskSensitiveContent, and citation anchors come from CitationAnchor.Format.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>知识库搜索与关联 + Wiki 页面服务（ReAct 工具的知识库能力）。</summary>
public class KnowledgeSearchService
{
    /// <summary>
    /// Supplies the argument readers (GetStr, GetInt, GetLong) and the current permission policy;
    /// every tool reads its inputs through it.
    /// </summary>
    private readonly IToolServiceContext _ctx;
    /// <summary>
    /// Resolved once at construction; OpenWikiPage uses it only for the direct by-name file lookup
    /// and for listing the available pages.
    /// </summary>
    private readonly string _wikiDir;

    // 隐私保护：知识库条目常含账号密码等敏感信息，灌进 LLM 上下文会导致凭证外泄。
    // get_item 输出条目内容前用这些规则做脱敏掩码。
    // 掩码样式：「密码: *** [已脱敏]」。
    private static readonly Regex[] _sensitivePatterns =
    [
        new Regex(
            @"密码\s*[:：=]\s*\S{3,64}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"(?<=password\s*[:：=]\s*)\S{3,64}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"(?<=账号\s*\S+\s*密码\s*[:：=]?\s*)\S{3,64}"),
        new Regex(
            @"(?<=root\s*密码\s*[:：=]?\s*)\S{3,64}"),
        new Regex(
            @"api[_\s]?key\s*[:：=]\s*\S{8,128}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"secret\s*[:：=]\s*\S{4,128}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"token\s*[:：=]\s*\S{8,256}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"access[_\s]?key\s*[:：=]\s*\S{8,128}",
            RegexOptions.IgnoreCase),
        new Regex(
            @"作者[:：]\s*[一-龥]{2,4}\s+(\d{11})",
            RegexOptions.IgnoreCase),
    ];

    public KnowledgeSearchService(IToolServiceContext ctx)
    {
        _ctx = ctx;
        _wikiDir = Infrastructure.DataDirConfig.GetPath("wiki");
    }

    // ========== search_kb ==========
    public string SearchKb(Dictionary<string, JsonElement> args)
    {
        var query = _ctx.GetStr(args, "query");
        // An empty query returns an error string rather than throwing, so the agent sees the
        // message and can retry with a keyword.
        if (string.IsNullOrWhiteSpace(query)) return "错误: query 不能为空，请提供搜索关键词";
        // Defaults to 8; it caps the final list and also sizes the BM25 candidate pool below.
        var topK = _ctx.GetInt(args, "top_k", 8);
        var typeStr = _ctx.GetStr(args, "type");
        var authorFilter = _ctx.GetStr(args, "author");
        var tagFilter    = _ctx.GetStr(args, "tag");
        var yearFilter   = _ctx.GetStr(args, "year");
        var scopeKey     = ScopeKeyOf(args);   // 可选分区范围（缺省=全库）

        var kb = Services.Features.KnowledgeBaseService.Instance;
        // Any unknown or missing type string maps to null, which means no type filter.
        var type = typeStr switch
        {
            "literature" => (KnowledgeType?)KnowledgeType.Literature,
            "document"   => KnowledgeType.Document,
            "concept"    => KnowledgeType.Concept,
            _            => null,
        };
        var scopeId = kb.ResolveScopeFilter(scopeKey);

        // BM25 排序；无命中时回落到关键词查询。
        int hitLimit = Math.Min(500, Math.Max(50, topK * 10));
        // The pool size is topK*10 clamped to 50..500: topK 8 gives 80, topK 3 gives 50, topK 60
        // gives 500. Only Item1 of the returned tuple, the (item, score) list, is used here.
        var bm25Results = kb.Bm25Search(query, hitLimit, scopeId).Item1;
        var rank = new Dictionary<long, int>();
        var bm25Score = new Dictionary<long, float>();
        foreach (var (item, score) in bm25Results)
        {
            // rank keeps the position of an id's first appearance, so a repeated item keeps its
            // best rank, while bm25Score keeps the highest score seen for that id.
            if (!rank.ContainsKey(item.Id)) rank[item.Id] = rank.Count;
            bm25Score[item.Id] = Math.Max(bm25Score.GetValueOrDefault(item.Id), score);
        }

        // 相关度截断阈值：去掉"靠宽口径凑结果"造成的噪音条目。tag 命中不受此阈值影响
        // （用户已经显式表达了分类意图，不该被相关度误杀）。
        double minRelevance = Services.Features.KnowledgeConstants.MinSearchRelevance;
        // Decides which relevance test the filter below applies: the BM25 score threshold when
        // BM25 found anything, a positive rank score otherwise.
        var hasBm25 = bm25Results.Count > 0;

        if (!string.IsNullOrWhiteSpace(tagFilter))
        {
            // Tagged items that BM25 did not return get rank int.MaxValue, which scores 0 below,
            // so they survive only through the tag bonus.
            var tagged = kb.GetItems(type, tagFilter, null, scopeId);
            foreach (var i in tagged)
                if (!rank.ContainsKey(i.Id)) rank[i.Id] = int.MaxValue;
        }

        List<KnowledgeItem> all;
        if (rank.Count > 0)
        {
            // With any BM25 or tag hit, the items are loaded by id in one call.
            all = kb.GetItemsByIds(rank.Keys.ToList());
        }
        else
        {
            // Keyword fallback, reached only when neither BM25 nor the tag produced anything: at
            // most topK*3 items (24 for topK 8), and their list order becomes the rank.
            all = kb.GetItems(type, null, query, scopeId).Take(topK * 3).ToList();
            for (int idx = 0; idx < all.Count; idx++) rank[all[idx].Id] = idx;
        }

        // Type is filtered after loading because the BM25 and by-id lookups above take no type.
        if (type.HasValue) all = all.Where(i => i.Type == type.Value).ToList();

        // 按 (排名 + 标签命中) 综合排序，相关度低于阈值的丢弃
        var scored = all
            .Select(i => {
                var tagHit = !string.IsNullOrWhiteSpace(tagFilter) && TagsContain(i.Tags, tagFilter);
                int r = rank.TryGetValue(i.Id, out var rr) ? rr : int.MaxValue;
                float sim = bm25Score.GetValueOrDefault(i.Id);
                // Rank score is hitLimit minus rank, floored at 1: with hitLimit 80, rank 0 scores
                // 80 and rank 79 or later scores 1; items with rank int.MaxValue score 0.
                double score = r == int.MaxValue ? 0 : Math.Max(1, hitLimit - r);
                // The bonus of hitLimit + 100 (180 when hitLimit is 80) exceeds the largest rank
                // score, so every tag match sorts above every untagged item.
                if (tagHit) score += hitLimit + 100;
                // An entry is then kept if it matched the tag, or reached MinSearchRelevance on
                // its BM25 score when BM25 ran, or has a positive rank score in the keyword
                // fallback; survivors are sorted by score, highest first.
                return (item: i, score, tagHit, sim);
            })
            .Where(x => x.tagHit || (hasBm25 && x.sim >= minRelevance) || (!hasBm25 && x.score > 0))
            .OrderByDescending(x => x.score)
            .ToList();

        // Author, tag and year filters run after ranking. The author check is a case-insensitive
        // substring test, the tag check drops BM25 hits lacking the tag, and year uses plain
        // Contains, so "20" matches any year string containing it.
        if (!string.IsNullOrWhiteSpace(authorFilter))
            scored = scored.Where(x => !string.IsNullOrWhiteSpace(x.item.Authors) && x.item.Authors.Contains(authorFilter, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!string.IsNullOrWhiteSpace(tagFilter))
            scored = scored.Where(x => TagsContain(x.item.Tags, tagFilter)).ToList();
        if (!string.IsNullOrWhiteSpace(yearFilter))
            scored = scored.Where(x => !string.IsNullOrWhiteSpace(x.item.Year) && x.item.Year.Contains(yearFilter)).ToList();

        // 查询包含"最新/近年/latest/recent"时，提高新鲜条目权重
        if (query.Contains("最新", StringComparison.Ordinal) || query.Contains("近年", StringComparison.Ordinal)
            || query.Contains("recent", StringComparison.OrdinalIgnoreCase) || query.Contains("latest", StringComparison.OrdinalIgnoreCase))
            scored = scored.OrderByDescending(x => x.score + FreshnessService.CalculateFreshness(x.item.Year) * 2.0).ThenByDescending(x => x.score).ToList();

        // If the query holds a recency word, the list has been re-sorted by score plus twice the
        // freshness value, ties broken by raw score, before this cut to topK.
        var finalItems = scored.Take(topK).ToList();

        // 按命中条目批量定位块锚（含 ChildId）
        Dictionary<long, Services.Features.BlockPassage> blockHits = new();
        if (finalItems.Count > 0)
        {
            try
            {
                // Passages are located in one batch for the final items only; any exception leaves
                // blockHits empty, and the anchors then carry no child or page.
                blockHits = kb.LocateBlockPassages(query, finalItems.Select(x => x.item.Id).ToList(), scopeId);
            }
            catch (Exception)
            {
                // 定位失败时回退到无锚点输出
            }
        }

        // Wiki 页面：作者/标签/年份筛选天然不是 wiki 的语义，有这些筛选时跳过。
        bool hasEntryFilter = !string.IsNullOrWhiteSpace(authorFilter)
            || !string.IsNullOrWhiteSpace(tagFilter)
            || !string.IsNullOrWhiteSpace(yearFilter);
        // At most three wiki lines, and only when no author, tag or year filter is set.
        var wikiMatches = hasEntryFilter ? new List<string>() : SearchWikiPages(query, maxResults: 3, scopeKey);

        // The no-result message appears only when both entries and wiki pages are empty; its
        // wording depends on whether any filter or scope narrowed the search.
        if (finalItems.Count == 0 && wikiMatches.Count == 0)
        {
            // 区分"没筛出东西"和"真搜不到"——前者是筛选太严，应告诉 Agent 放宽
            var filterDesc = "";
            if (!string.IsNullOrWhiteSpace(authorFilter)) filterDesc += $" 作者'{authorFilter}'";
            if (!string.IsNullOrWhiteSpace(tagFilter)) filterDesc += $" 标签'{tagFilter}'";
            if (!string.IsNullOrWhiteSpace(yearFilter)) filterDesc += $" 年份'{yearFilter}'";
            if (scopeKey != null) filterDesc += $" 分区'{ScopeDisplayName(scopeKey)}'";
            return filterDesc.Length > 0
                ? $"搜索 '{query}'{filterDesc} 无结果。建议放宽筛选条件，或用 list_category 浏览分类。"
                : $"搜索 '{query}' 无结果。建议尝试不同关键词，或用 hybrid_search 进行混合检索。";
        }

        var sb = new System.Text.StringBuilder();
        // The header echoes the query and each active filter so the agent can tell what produced
        // the list.
        var header = $"搜索 '{query}'"
            + (!string.IsNullOrWhiteSpace(authorFilter) ? $" 作者={authorFilter}" : "")
            + (!string.IsNullOrWhiteSpace(tagFilter) ? $" 标签={tagFilter}" : "")
            + (!string.IsNullOrWhiteSpace(yearFilter) ? $" 年份={yearFilter}" : "")
            + (scopeKey != null ? $" 分区={ScopeDisplayName(scopeKey)}" : "");
        sb.AppendLine(header);

        if (wikiMatches.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## 📖 Wiki 综述");
            foreach (var w in wikiMatches) sb.AppendLine(w);
        }

        // 工作区文件名匹配（作者/标签/年份筛选是条目语义，工作区文件没有——同样跳过）
        var wsMatches = hasEntryFilter ? new List<string>() : SearchWorkspaceFiles(query);

        // Workspace matches were collected just above but are written after the entries section.
        if (finalItems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"## 📚 知识库条目 ({finalItems.Count} 条)");
            foreach (var (item, _, tagHit, _) in finalItems)
            {
                // 匹配位置：让 Agent 知道为什么这条被召回
                var hits = new List<string>();
                // Reasons are reported per entry; the author and source checks compare against the
                // whole query string, not against separate words.
                if (bm25Score.GetValueOrDefault(item.Id) > 0) hits.Add("关键词命中");
                if (tagHit) hits.Add("标签匹配");
                if (!string.IsNullOrWhiteSpace(item.Authors) && item.Authors.Contains(query, StringComparison.OrdinalIgnoreCase))
                    hits.Add("作者匹配");
                if (!string.IsNullOrWhiteSpace(item.Source) && item.Source.Contains(query, StringComparison.OrdinalIgnoreCase))
                    hits.Add("来源匹配");

                var freshScore = FreshnessService.CalculateFreshness(item.Year);
                var freshLabel = FreshnessService.GetFreshnessLabel(freshScore);
                // posHint stays null when no passage was located; ChildId is passed only when
                // positive, so a 0 or missing child gives an item-level anchor.
                blockHits.TryGetValue(item.Id, out var posHint);
                var anchor = CitationAnchor.Format(item.Id, posHint?.ChildId > 0 ? posHint.ChildId : null, posHint?.PageStart);
                sb.AppendLine($"- **{item.Title}** `{anchor}` [{item.Type}] ({string.Join(",", hits)}) [新鲜度:{freshScore:F1}/{freshLabel}]");
                if (!string.IsNullOrWhiteSpace(item.Authors))
                    sb.AppendLine($"  作者:{item.Authors}" + (!string.IsNullOrWhiteSpace(item.Year) ? $" ({item.Year})" : ""));
            }
        }

        if (wsMatches.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"## 📂 工作区匹配 ({wsMatches.Count} 个文件)");
            foreach (var f in wsMatches) sb.AppendLine(f);
        }

        // The citation instruction is added only when entries were listed, not for output holding
        // only wiki pages or workspace files.
        if (finalItems.Count > 0)
        {
            sb.AppendLine();
            // 引用提示：锚点原样抄写，只能引用本次结果里出现过的条目。
            sb.AppendLine("⚠️ 引用以上条目时，把行末反引号里的锚点**原样**抄在那句话后面，不要改动其中的数字、不要自己编号、也不要写参考文献表——编号由系统按锚点分配并渲染。没在结果里出现过的条目不要凭印象编锚点。");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Expects a JSON array of strings; non-string elements and blank strings are dropped. Valid
    /// JSON that is not an array, such as "\"ml\"", yields an empty list, while text that fails to
    /// parse, such as "ml, 深度学习，nlp", is split on ASCII and full-width commas into three tags.
    /// </summary>
    private static List<string> ReadTags(string tagsJson)
    {
        if (string.IsNullOrWhiteSpace(tagsJson)) return new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(tagsJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return new List<string>();
            var list = new List<string>();
            foreach (var e in doc.RootElement.EnumerateArray())
                if (e.ValueKind == JsonValueKind.String) list.Add(e.GetString() ?? "");
            return list.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
        }
        catch
        {
            // 旧数据/非JSON：退化为逗号分隔
            return tagsJson.Split(new[] { ',', '，' },
                StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
        }
    }

    /// <summary>
    /// Whole-tag comparison, case-insensitive, after trimming the requested tag; "ml" matches "ML"
    /// but not "mlops".
    /// </summary>
    private static bool TagsContain(string tagsJson, string tag)
        => ReadTags(tagsJson).Any(t => string.Equals(t, tag.Trim(), StringComparison.OrdinalIgnoreCase));

    // ========== search_content ==========
    public async Task<string> SearchContentAsync(Dictionary<string, JsonElement> args)
    {
        var query = _ctx.GetStr(args, "query");
        if (string.IsNullOrWhiteSpace(query)) return "错误: query 不能为空，请提供搜索描述";
        // 默认 3：每条返回的 chunk 全额进 history，命中时 Agent 还能追加调用拿更多。
        var topK = _ctx.GetInt(args, "top_k", 3);
        var scopeKey = ScopeKeyOf(args);   // 可选分区范围（只在该分区内做内容块检索）

        var kb = Services.Features.KnowledgeBaseService.Instance;
        var scopeId = kb.ResolveScopeFilter(scopeKey);
        // Chunk search is limited to the resolved scope; CancellationToken.None means the call
        // cannot be cancelled from here.
        var results = await kb.SemanticSearchChunksAsync(query, topK, CancellationToken.None, scopeId);
        // 同时检索 Wiki 页面
        var wikiMatches = SearchWikiPages(query, maxResults: 3, scopeKey);

        // Wiki pages are searched alongside the chunks, and the not-found text is returned only
        // when both lists are empty.
        if (results.Count == 0 && wikiMatches.Count == 0)
            return $"语义搜索 '{query}'{(scopeKey != null ? $"（分区 {ScopeDisplayName(scopeKey)}）" : "")} 未找到匹配。建议尝试不同描述或使用 search_kb 按标题查找。";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"语义搜索 '{query}'{(scopeKey != null ? $"（分区 {ScopeDisplayName(scopeKey)}）" : "")}:");

        if (wikiMatches.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## 📖 Wiki 综述");
            foreach (var w in wikiMatches) sb.AppendLine(w);
        }

        if (results.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"## 📚 语义匹配 ({results.Count} 条)");
            foreach (var r in results)
            {
                // A chunk id of 0 or less gives an anchor without a child part.
                var anchor = CitationAnchor.Format(r.ItemId, r.ChunkId > 0 ? r.ChunkId : null, r.PageStart);
                // Prefers the matched passage over the whole chunk; the line cuts it to 160
                // characters plus an ellipsis and prints Score as a percentage, so 0.734 shows as
                // 73%.
                var passage = !string.IsNullOrWhiteSpace(r.MatchedContent) ? r.MatchedContent : r.ChunkContent;
                var freshScore = FreshnessService.CalculateFreshness(r.Year);
                sb.AppendLine($"- **{r.Title}** `{anchor}` (相关度:{r.Score * 100:F0}%) [新鲜度:{freshScore:F1}] — {Truncate(passage, 160)}");
            }
            sb.AppendLine();
            // 引用提示：锚点原样抄写，只能引用本次结果里出现过的条目。
            sb.AppendLine("⚠️ 引用以上条目时，把行末反引号里的锚点**原样**抄在那句话后面，不要改动其中的数字、不要自己编号、也不要写参考文献表——编号由系统按锚点分配并渲染。没在结果里出现过的条目不要凭印象编锚点。");
        }

        return sb.ToString();
    }

    // ========== get_item ==========
    public async Task<string> GetItemAsync(Dictionary<string, JsonElement> args)
    {
        var itemId = _ctx.GetLong(args, "item_id");
        var kb = Services.Features.KnowledgeBaseService.Instance;
        // A missing item is checked against wiki pages with the same id before reporting the
        // error.
        var item = kb.GetItem(itemId);
        if (item == null)
        {
            // 条目不存在时，检查这个 id 是否属于某个 Wiki 页面，并说明读取方式。
            var wikiPage = kb.GetWikiPage(itemId);
            return wikiPage != null
                ? $"错误：条目 #{itemId} 不存在。#{itemId} 是 Wiki 页面「{wikiPage.Title}」（{wikiPage.Kind}）的 id，读它请用 open_wiki_page(page_id={itemId})。"
                : $"错误：条目 #{itemId} 不存在";
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## {item.Title}");
        sb.AppendLine($"- ID:{item.Id} | 类型:{item.Type} | 分类:{(string.IsNullOrWhiteSpace(item.CategoryPath) ? "未分类" : item.CategoryPath)}");
        // ReadTags lets JSON and comma-separated tag storage display the same way.
        var tags = ReadTags(item.Tags);
        if (tags.Count > 0) sb.AppendLine($"- 标签:{string.Join(", ", tags)}");
        if (!string.IsNullOrWhiteSpace(item.Authors)) sb.AppendLine($"- 作者:{item.Authors}");
        if (!string.IsNullOrWhiteSpace(item.Year)) sb.AppendLine($"- 年份:{item.Year}");
        sb.AppendLine();

        // 限制内容长度避免爆上下文
        var content = item.Content.Length > 4000 ? item.Content.Substring(0, 4000) + "\n...(已截断)" : item.Content;
        // Content over 4000 characters is cut before masking, so masking runs only on the text
        // actually returned.
        sb.AppendLine(MaskSensitiveContent(content));

        // At most 10 related entries here; the get_related_items tool has its own limit.
        var related = kb.GetRelatedItems(itemId);
        if (related.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("### 关联条目");
            foreach (var r in related.Take(10))
                sb.AppendLine($"- {r.Title} `{CitationAnchor.Format(r.Id)}`");
        }

        return sb.ToString();
    }

    // ========== list_category ==========
    public string ListCategory(Dictionary<string, JsonElement> args)
    {
        // An empty category lists every entry in scope.
        var category = _ctx.GetStr(args, "category");
        // max_items 限制在 1-200，避免大量 id+标题进上下文；更大范围请分页或按分类递归。
        var maxItems = Math.Clamp(_ctx.GetInt(args, "max_items", 30), 1, 200);
        // A negative skip becomes 0.
        var skip     = Math.Max(0, _ctx.GetInt(args, "skip", 0));

        var kb = Services.Features.KnowledgeBaseService.Instance;
        // One index fetch, filtered in memory; the category test is a StartsWith prefix match, so
        // "AI" also matches "AI/NLP" and "AIGC".
        var index = kb.GetItemIndex(null, kb.ResolveScopeFilter(ScopeKeyOf(args)));
        var allInCategory = index
            .Where(i => string.IsNullOrWhiteSpace(category) || (!string.IsNullOrWhiteSpace(i.CategoryPath) && i.CategoryPath.StartsWith(category)))
            .OrderBy(i => i.Title)
            .ToList();
        // The total is counted before paging so the footer can report how many remain.
        var total = allInCategory.Count;
        var items = allInCategory.Skip(skip).Take(maxItems).ToList();
        var catLabel = string.IsNullOrWhiteSpace(category) ? "全部条目" : $"分类 '{category}'";

        if (total == 0)
        {
            // When nothing matches, up to 20 distinct category paths from the same scoped index
            // are offered instead.
            var cats = index.Select(i => i.CategoryPath).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().Take(20);
            return $"{catLabel} 下暂无条目。可用分类: {string.Join(", ", cats)}";
        }

        var sb = new System.Text.StringBuilder();
        // Worked case: total 45, skip 0, max_items 30 prints "1-30" and says 15 remain with
        // skip=30; the next call prints "31-45" and no footer.
        var displayEnd = Math.Min(skip + maxItems, total);
        sb.AppendLine($"{catLabel} 共 {total} 条（显示第 {skip + 1}-{displayEnd} 条）:");
        foreach (var i in items) sb.AppendLine($"- [{i.Id}] {i.Title} [{i.Type}]");
        if (displayEnd < total)
            sb.AppendLine($"\n💡 还有 {total - displayEnd} 条。用 list_category(category=\"{category}\", skip={displayEnd}) 查看下一页。");
        return sb.ToString();
    }

    // ========== get_related_items ==========
    public string GetRelatedItems(Dictionary<string, JsonElement> args)
    {
        var itemId = _ctx.GetLong(args, "item_id");
        // Defaults to 15 and is not clamped, unlike max_items in ListCategory.
        var maxItems = _ctx.GetInt(args, "max_items", 15);

        var related = Services.Features.KnowledgeBaseService.Instance.GetRelatedItems(itemId).Take(maxItems).ToList();
        if (related.Count == 0) return $"条目 #{itemId} 暂无关联条目";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"条目 #{itemId} 有 {related.Count} 个关联:");
        foreach (var r in related) sb.AppendLine($"- **{r.Title}** `{CitationAnchor.Format(r.Id)}` [{r.Type}]");
        return sb.ToString();
    }

    // ========== find_path ==========

    /// <summary>查找两个条目之间的关联路径（BFS 遍历 KnowledgeRelations 图）。
    /// 返回最短路径上的所有条目标题和关联关系。</summary>
    public string FindPath(Dictionary<string, JsonElement> args)
    {
        var fromId = _ctx.GetLong(args, "from_id");
        var toId = _ctx.GetLong(args, "to_id");

        // Equal ids return before any data is loaded.
        if (fromId == toId) return "起始条目和目标条目相同。";

        var kb = Services.Features.KnowledgeBaseService.Instance;
        // 一次拉取条目索引与全部关系，避免逐条 GetItem 的 N+1
        var allItems = kb.GetItemIndex(null, kb.ResolveScopeFilter(ScopeKeyOf(args)));
        var adjacency = new Dictionary<long, List<long>>();
        // Only items in the scoped index get adjacency lists. A relation can still add an
        // out-of-scope neighbour to an in-scope list, but that node has no list of its own and is
        // skipped at TryGetValue, so it can be reached but never passed through.
        foreach (var item in allItems) adjacency[item.Id] = new List<long>();
        // Each relation is added in both directions, so the graph is searched as undirected.
        foreach (var rel in kb.GetAllRelations())
        {
            if (adjacency.ContainsKey(rel.SourceId))
                adjacency[rel.SourceId].Add(rel.TargetId);
            if (adjacency.ContainsKey(rel.TargetId))
                adjacency[rel.TargetId].Add(rel.SourceId);
        }

        // An id missing from the scoped index is reported as not existing, even if it lives in
        // another scope.
        if (!adjacency.ContainsKey(fromId)) return $"条目 #{fromId} 不存在";
        if (!adjacency.ContainsKey(toId)) return $"条目 #{toId} 不存在";

        // BFS
        var visited = new Dictionary<long, long>(); // childid -> parentid
        var queue = new Queue<long>();
        // Nodes are marked when enqueued, so each is enqueued at most once and visited holds one
        // parent per node; breadth-first order then gives a path with the fewest hops.
        var seen = new HashSet<long> { fromId };
        queue.Enqueue(fromId);
        bool found = false;

        while (queue.Count > 0 && !found)
        {
            var current = queue.Dequeue();
            if (!adjacency.TryGetValue(current, out var neighbors)) continue;
            foreach (var neighbor in neighbors)
            {
                if (seen.Contains(neighbor)) continue;
                seen.Add(neighbor);
                visited[neighbor] = current;
                queue.Enqueue(neighbor);
                // The search ends as soon as toId is discovered, without dequeuing it.
                if (neighbor == toId) { found = true; break; }
            }
        }

        if (!found) return $"条目 #{fromId} 和 #{toId} 之间没有关联路径。";

        // 回溯路径
        var path = new List<long>();
        long p = toId;
        // Follows parent links back from toId. With parents 7→3 and 3→1, from 1 to 7 gives [7,3],
        // then 1 is added and the list reversed to [1,3,7], reported as 2 steps.
        while (p != fromId) { path.Add(p); p = visited[p]; }
        path.Add(fromId);
        path.Reverse();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"从 #{fromId} 到 #{toId} 的关联路径 (共 {path.Count - 1} 步):");
        var itemLookup = allItems.ToDictionary(i => i.Id);
        for (int i = 0; i < path.Count; i++)
        {
            var title = itemLookup.TryGetValue(path[i], out var it) ? it.Title : $"#{path[i]}";
            // Every node but the last is followed by an arrow; the last is bolded.
            sb.Append(i == path.Count - 1 ? $"**{title}** `{CitationAnchor.Format(path[i])}`" : $"{title} `{CitationAnchor.Format(path[i])}` → ");
        }

        return sb.ToString();
    }

    // ========== summarize_topic ==========

    /// <summary>选取某分类下所有相关条目，用 LLM 合并成一份结构化主题综述。</summary>
    public async Task<string> SummarizeTopicAsync(
        Dictionary<string, JsonElement> args,
        Services.AI.IAiProvider? provider)
    {
        // Returns an error at once when no provider is configured.
        if (provider == null) return "错误：主题综合需要LLM，当前未配置AI Provider";

        var category    = _ctx.GetStr(args, "category");
        var maxItems    = _ctx.GetInt(args, "max_items", 10);
        var kb = Services.Features.KnowledgeBaseService.Instance;
        // Loads every item in scope, keeps those whose category path starts with the requested
        // category, and takes the first max_items (default 10) in GetItems order.
        var items = kb.GetItems(null, null, null, kb.ResolveScopeFilter(ScopeKeyOf(args)))
            .Where(i => !string.IsNullOrWhiteSpace(i.CategoryPath) && i.CategoryPath.StartsWith(category))
            .Take(maxItems)
            .ToList();

        if (items.Count == 0)
            return $"分类 '{category}' 下暂无条目";

        var sb = new StringBuilder();
        foreach (var item in items)
        {
            sb.AppendLine($"### {item.Title} `{CitationAnchor.Format(item.Id)}`");
            // Each item contributes at most 500 characters of content to the prompt.
            sb.AppendLine(item.Content.Length > 500 ? item.Content[..500] + "..." : item.Content);
            sb.AppendLine();
        }

        // The prompt carries the instructions, the allowed anchor formats and the item texts,
        // whose headings hold the anchors the model is told to copy.
        var prompt = $"请根据以下知识库中 '{category}' 分类的条目内容，撰写一份主题综述。\n\n"
                   + $"要求：用Markdown格式，包含核心概念、关键发现、知识关联和待探索方向。"
                   + $"引用条目时在句末内联写锚点（[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]），"
                   + $"⚠️ 引用以上条目时，把行末反引号里的锚点**原样**抄在那句话后面，不要改动其中的数字、不要自己编号、也不要写参考文献表——编号由系统按锚点分配并渲染。没在结果里出现过的条目不要凭印象编锚点。\n\n{sb}";

        // Low temperature and a 3000-token cap; awaited with no cancellation token.
        var response = await provider.SendAsync(new Services.AI.Models.AiRequest
        {
            Messages = new List<Services.AI.Models.AiMessage>
                { new() { Role = "user", Content = prompt } },
            Temperature = 0.3,
            MaxTokens   = 3000
        });

        // An unsuccessful or blank response becomes a fixed failure message rather than partial
        // text.
        return response.Success && !string.IsNullOrWhiteSpace(response.Content)
            ? response.Content
            : "主题综合失败：LLM 响应异常";
    }

    // ========== open_wiki_page ==========
    public string OpenWikiPage(Dictionary<string, JsonElement> args)
    {
        var kb = Services.Features.KnowledgeBaseService.Instance;
        var pageId  = _ctx.GetLong(args, "page_id");
        var pageName = _ctx.GetStr(args, "page_name");

        // 页面以数据库登记簿为准：按 page_id 或 page_name 查找；
        // 按名称查不到时才按约定文件名直接读取，否则返回可用页面列表。
        Services.Features.WikiCompilerService.EnsurePagesAdopted();

        // EnsurePagesAdopted has already run, so the register is read after it. A positive page_id
        // takes priority, and page_name is used only when no id is given.
        WikiPage? page = null;
        if (pageId > 0)
        {
            page = kb.GetWikiPage(pageId);
            if (page == null)
                return $"Wiki 页面 #{pageId} 不在登记簿里（页面被删过，或这个 id 是编的）。用 search_kb 重新搜一次可拿到当前页面的真实 id。";
        }
        else if (!string.IsNullOrWhiteSpace(pageName))
        {
            page = kb.FindWikiPage(pageName);
            if (page == null)
            {
                // 登记簿查无此名：先按约定文件名直接试一次
                var direct = Path.Combine(_wikiDir, Services.Features.WikiPaths.SlugFor(pageName) + ".md");
                if (File.Exists(direct))
                    return TruncateWiki(File.ReadAllText(direct, Encoding.UTF8), pageName);
                // A missing directory gives an empty list; at most 30 names are printed, and the
                // rest are counted.
                var available = Directory.Exists(_wikiDir)
                    ? Directory.GetFiles(_wikiDir, "*.md").Select(f => Path.GetFileNameWithoutExtension(f)).ToList() : new List<string>();
                return $"Wiki 页面 '{pageName}' 不存在。可用页面: {string.Join(", ", available.Take(30))}"
                    + (available.Count > 30 ? $" ...及 {available.Count - 30} 个" : "");
            }
        }
        else
        {
            return "错误：需要 page_id 或 page_name 其中之一";
        }

        // For a registered page the path comes from its slug; if that file is gone the method
        // reports it rather than falling back to the by-name search.
        var filePath = Services.Features.WikiPaths.PathFor(page.Slug);
        if (!File.Exists(filePath))
            return $"Wiki 页面 {page.Slug}（#{page.Id}）在登记簿里，但文件不在了（{filePath}）。重跑一次 Wiki 编译可恢复。";
        return TruncateWiki(File.ReadAllText(filePath, Encoding.UTF8), page.Slug);
    }

    /// <summary>单篇 Wiki 页面的 5000 字符截断（完整内容留在 wiki/ 目录里可直接读）</summary>
    private static string TruncateWiki(string content, string label)
    {
        // Pages up to 5000 characters pass unchanged; a 12000-character page returns its first
        // 5000 plus a note stating 12000.
        if (content.Length <= 5000) return content;
        return content[..5000] + $"\n\n---\n> ⚠️ 「{label}」全文 {content.Length} 字符，已截断至 5000。";
    }

    // ========== Wiki 页扫描（search_kb / search_content 的 Wiki 覆盖）==========

    /// <summary>按关键词检索 Wiki 页面，返回 Markdown 行。scopeKey 非空时按分区限定。</summary>
    public List<string> SearchWikiPages(string query, int maxResults = 3, string? scopeKey = null)
    {
        // Search is delegated to HybridRAGService.WikiPageSearch; each result becomes one line
        // with a wiki anchor, an open_wiki_page hint and the chunk text, with newlines replaced by
        // spaces.
        var chunks = HybridRAGService.WikiPageSearch(query, maxResults, scopeKey);
        return chunks.Select(r => $"- 📖 **{r.Title}** `[wiki:{r.WikiPageId}/{r.WikiKind}]`（open_wiki_page(page_id={r.WikiPageId}) 看全文） — {r.ChunkContent.Replace("\n", " ").Trim()}").ToList();
    }

    /// <summary>把入参里的 scope 校验成分区键（非法或缺省 → null=全库）</summary>
    private string? ScopeKeyOf(Dictionary<string, JsonElement> args)
    {
        var key = _ctx.GetStr(args, "scope");
        // Callers pass the null from an invalid or missing key to ResolveScopeFilter as the whole
        // library, and use it to leave scope text out of their output.
        return Services.Features.KnowledgeScopeKeys.IsValid(key) ? key : null;
    }

    /// <summary>分区键 → 可读名称（找不到返回键本身，避免在提示里暴露空值）</summary>
    private static string ScopeDisplayName(string scopeKey)
        => Services.Features.KnowledgeBaseService.Instance.GetScopes().FirstOrDefault(s => s.Key == scopeKey)?.Name ?? scopeKey;

    // ========== 当前权限级别、工作区路径与工具权限要求 ==========
    public string GetConfig()
    {
        var policy = _ctx.CurrentPermissionPolicy;
        // When there is no policy, ReadOnly is shown.
        var currentLevel = policy?.CurrentLevel ?? Models.PermissionLevel.ReadOnly;
        var workspaceDir = Services.Features.WorkspaceService.GetWorkspaceDir();
        var tempDir = Infrastructure.TempFileManager.TempDir;
        var projectName = Services.Features.WorkspaceService.ActiveProjectName;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("## 当前配置");
        // The level is printed as its name plus its number out of 4, matching the 0–4 numbers in
        // the list below.
        sb.AppendLine($"- 权限级别: **{Models.PermissionDisplayMeta.GetName(currentLevel)}** ({(int)currentLevel}/4)");
        sb.AppendLine($"- 工作区: `{workspaceDir}`");
        sb.AppendLine($"- 临时目录: `{tempDir}`");
        if (!string.IsNullOrWhiteSpace(projectName))
            sb.AppendLine($"- 活跃项目: **{projectName}**");
        sb.AppendLine();
        sb.AppendLine("### 工具权限要求（fs_* 统一入口，路径感知）");
        sb.AppendLine("- 读工作区/KB/沙盒: `fs_read/glob/grep/ls` → ReadOnly(0)");
        sb.AppendLine("- 读外部路径: `fs_read(filepath='F:\\...')` → SystemAccess(3)");
        sb.AppendLine("- 写工作区/沙盒: `fs_write/edit/section/merge` → WorkspaceWrite(1)");
        sb.AppendLine("- 写知识库目录: `fs_write/edit` → KnowledgeWrite(2)");
        sb.AppendLine("- 写外部路径: `fs_write(filepath='F:\\...')` → FullAccess(4)");
        sb.AppendLine("- 删工作区/KB/沙盒: `fs_delete` → SystemAccess(3)");
        sb.AppendLine("- 删外部: `fs_delete(filepath='F:\\...')` → FullAccess(4)");
        return sb.ToString().TrimEnd();
    }

    public string GetStats(Dictionary<string, JsonElement> args)
    {
        var kb = Services.Features.KnowledgeBaseService.Instance;
        var scopeKey = ScopeKeyOf(args);
        var scopeId = kb.ResolveScopeFilter(scopeKey);
        // Only the count fields of the stats tuple are used; the loop below calls GetStats once
        // more for each scope.
        var (total, lit, doc, con, anchored, _, _, _) = kb.GetStats(scopeId);
        var (pending, _, _, _, _) = kb.GetProcessingStats(scopeId, false);

        // Item2 is the list of (category name, count) pairs, used for the count and the top-10
        // list.
        var cats      = kb.GetCategoryNavigation(scopeId, false).Item2;
        var relCount  = kb.GetRelationCount(scopeId);
        // First page of five items, requested with the "updated" ordering argument; only Item1,
        // the item list, is used.
        var recent    = kb.GetItemsPaged(1, 5, null, null, null, false, null, null, "updated", null, scopeId, false).Item1;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## 知识库统计" + (scopeKey != null ? $"（分区：{ScopeDisplayName(scopeKey)}）" : ""));
        sb.AppendLine($"- 总条目: {total} (文献:{lit} 文档:{doc} 知识点:{con})");
        sb.AppendLine($"- 未嵌入: {pending} 条  |  锚定: {anchored} 条");
        sb.AppendLine($"- 分类数: {cats.Count}  |  关联关系: {relCount} 条");
        sb.AppendLine();
        // 分区分布——只在全库视图里显示（指定分区时那就是重复自己）
        if (scopeKey == null)
        {
            sb.AppendLine("### 分区分布");
            var allScopes = kb.GetScopes();
            foreach (var s in allScopes)
            {
                // Per-scope counts, printed only in the whole-library view.
                var (sTotal, sLit, sDoc, sCon, _, _, _, _) = kb.GetStats(s.Id);
                sb.AppendLine($"- {s.Name} `{s.Key}`: {sTotal} 条 (文献:{sLit} 文档:{sDoc} 知识点:{sCon})");
            }
            sb.AppendLine();
        }
        sb.AppendLine("### 分类分布 (Top 10)");
        // Categories are ordered by count, highest first, and cut to ten.
        foreach (var (name, count) in cats.OrderByDescending(c => c.Item2).Take(10))
            sb.AppendLine($"- {name}: {count} 条");
        sb.AppendLine();
        sb.AppendLine("### 最近更新");
        foreach (var r in recent)
            sb.AppendLine($"- {r.Title} `{CitationAnchor.Format(r.Id)}` ({r.UpdatedAt:MM-dd HH:mm})");

        return sb.ToString();
    }

    // ========== 辅助 ==========

    /// <summary>按查询扫描工作区文件名匹配</summary>
    public List<string> SearchWorkspaceFiles(string query, int maxResults = 4)
    {
        var results = new List<string>();
        var ws = Services.Features.WorkspaceService.GetWorkspaceDir();
        // A missing workspace directory gives an empty list.
        if (!Directory.Exists(ws)) return results;
        var queryLower = query.ToLowerInvariant();
        // Scans all files recursively, then drops paths containing the backslash-delimited .git,
        // node_modules, obj or bin segments.
        var files = Directory.GetFiles(ws, "*.*", SearchOption.AllDirectories)
            .Where(f => !f.Contains("\\.git\\") && !f.Contains("\\node_modules\\") && !f.Contains("\\obj\\") && !f.Contains("\\bin\\"))
            .ToList();
        foreach (var f in files)
        {
            var fn = Path.GetFileName(f);
            // Dot-files are skipped; the query is matched case-insensitively against the file name
            // only, and the scan stops once maxResults (default 4) matches are found.
            if (!fn.StartsWith(".") && fn.Contains(queryLower, StringComparison.OrdinalIgnoreCase))
            {
                // The relative path is formed by removing the workspace directory text and any
                // leading slashes or backslashes.
                var relativePath = f.Replace(ws, "").TrimStart('\\', '/');
                results.Add($"- 📄 `{relativePath}`");
                if (results.Count >= maxResults) break;
            }
        }
        return results;
    }

    /// <summary>
    /// Null or empty input gives an empty string; longer text is cut to max characters plus an
    /// ellipsis.
    /// </summary>
    private static string Truncate(string? s, int max)
        => string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s[..max] + "…");

    /// <summary>脱敏掩码：把敏感字段原地替换为「字段名:*** [已脱敏]」，保留上下文供 LLM 理解。
    /// 用于 Agent 可见输出（get_item）。</summary>
    public static string MaskSensitiveContent(string content)
    {
        // Null or blank content is returned as it is.
        if (string.IsNullOrWhiteSpace(content)) return content;
        // Rules run in array order, each on the previous one's output; the first rule masks "密码:
        // abc123" before the 账号 and root lookbehind rules see it.
        foreach (var re in _sensitivePatterns)
        {
            content = re.Replace(content, m =>
            {
                // Matches holding a key word (the 密码, api key, secret, token and access key rules,
                // checked in lowercase) keep the key; lookbehind rules capture only the value, and
                // the 作者 rule holds no key word, so those matches are replaced whole.
                var hit = m.Value;
                // 匹配里带键名：仅替换值部分，保留键名+分隔符
                if (hit.Contains("密码") || hit.Contains("password")
                    || hit.Contains("secret") || hit.Contains("key") || hit.Contains("token"))
                {
                    // The value starts after the first ':', '：' or '=' in the match. Key names
                    // hold none of these, so this is the separator right after the key.
                    // "密码:abc123" and "密码: abc123" both become "密码: *** [已脱敏]".
                    // If no separator is found past index 0, the whole match is replaced.
                    var colonIdx = hit.IndexOfAny(new[] { ':', '：', '=' });
                    // Requires the separator after position 0, so a match holding a key word but
                    // no separator is replaced whole.
                    if (colonIdx > 0)
                        return hit[..(colonIdx + 1)] + " *** [已脱敏]";
                }
                // 只匹配到值（后顾型规则）：替换整个匹配
                return "*** [已脱敏]";
            });
        }
        // All rules have been applied in turn to the same text.
        return content;
    }
}
