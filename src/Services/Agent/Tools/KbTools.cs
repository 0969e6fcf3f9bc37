/*
 * Serves the knowledge-base tools that an LLM agent calls: search, item writes, tags and
 * relations, Wiki page editing, file import and long background jobs. GetDefinitions publishes
 * each tool's name, description, parameter schema and required keys. ExecuteAsync routes a call by
 * tool name to a handler here or to a static helper on ChatAgentToolService. Handlers read the raw
 * JSON argument dictionary, work through the shared KnowledgeBaseService instance and return a
 * text receipt for the model, and most of them turn exceptions into that text too. Every
 * successful write clears the read-only tool caches. Long jobs start on background tasks, and
 * static flags let a later call of the same tool report progress instead of starting a second run.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Documents;

namespace AcademicPaperAssistant.Services.Agent.Tools;

using static ChatAgentToolService;

/// <summary>
/// 知识库工具
///
/// 统一入口：
///   kb_search  — hybrid / keyword / vector
///   kb_item    — upsert / delete / list / get / tag / relate / import
/// 以及 summarize_topic、open_wiki_page、get_stats、kb_compile_wiki、kb_edit_wiki、kb_create_wiki 等综合工具。
/// </summary>
public class KbTools : IToolHandler
{
    // 后台长任务（分类/摘要）在飞标记：Agent 会反复调用 kb_* 工具轮询，避免重复启动
    private static int _categorizeRunning;
    /// <summary>
    /// Each flag is 0 when idle and 1 while a background run is active, switched only through
    /// Interlocked. The fields are static, so they are shared by every KbTools instance.
    /// </summary>
    private static int _summarizeRunning;

    // ===== 分区参数 =====

    /// <summary>分区参数（scope）——模型写「academic」或「office」，不要让它查 ID 表再转译</summary>
    private static object ScopeArg(string omitMeaning) =>
        Str("分区:academic=学术/office=办公。省略=" + omitMeaning);

    /// <summary>JSON 参数里的分区参数；不认识的分区键按未指定处理（返回 null）</summary>
    private static string? ScopeKey(Dictionary<string, JsonElement> args)
    {
        // A missing key and an unrecognised key both come back as null, and callers treat null as
        // "no scope given", which means all scopes for reads and the metadata decision for writes.
        var key = GetStr(args, "scope");
        return KnowledgeScopeKeys.IsValid(key) ? key : null;
    }

    /// <summary>
    /// Looks the id up in the scope list on every call and falls back to "未知" when no scope has
    /// that id, so a receipt can still be built for an item whose scope row is gone.
    /// </summary>
    private static string ScopeName(long scopeId) =>
        KnowledgeBaseService.Instance.GetScopes().FirstOrDefault(s => s.Id == scopeId)?.Name ?? "未知";

    /// <summary>
    /// 写入时决定归哪个分区。explicitKey 是模型传的 scope，优先级最高；
    /// 为空时按正文元数据（文件名/DOI/期刊/卷页/arXiv）给出的建议落分区，判不出则落默认分区。
    /// 返回的 decision 是附在写入回执里的分区依据说明；显式指定与元数据建议冲突时按指定的落，并在回执里提示。
    /// </summary>
    private static (long scopeId, string decision) DecideWriteScope(
        KnowledgeBaseService kb, string? explicitKey,
        string content, string? fileName,
        string? doi = null, string? journal = null,
        string? volumePages = null, string? arxivId = null)
    {
        // Runs the advisor even when the model gave a scope, because the advice is still needed to
        // detect and report a conflict.
        var advice = KnowledgeScopeAdvisor.Advise(content, fileName, doi, journal, volumePages, arxivId);
        // An explicit key always wins. Without one, the advisor's key is used when it has a
        // suggestion, and otherwise null is passed and GetScopeId resolves it.
        var intended = explicitKey ?? (advice.HasSuggestion ? advice.ScopeKey : null);
        // This id is the one stored on the item in every branch below. The branches only differ in
        // the explanation text returned alongside it.
        var scopeId = kb.GetScopeId(intended);

        // Case one, no suggestion. With no explicit key the receipt names the scope GetScopeId
        // gave for null; with an explicit key the receipt stays silent.
        if (!advice.HasSuggestion)
        {
            // 判不出：只有模型没指定分区时才说明落了默认分区
            var cue = explicitKey == null
                ? $"\n- 分区依据: 正文里没有可判的学术标识（DOI/期刊/卷页/arXiv/参考文献表），按默认落「{ScopeName(scopeId)}」"
                : "";
            // The decision string starts with a newline so callers can append it directly after
            // the main receipt line.
            return (scopeId, cue);
        }

        // Case two, the explicit key matches the advice, so there is nothing to explain and an
        // empty string is returned.
        if (explicitKey != null && explicitKey == advice.ScopeKey)
        {
            // 显式指定 + 元数据一致：安静落，不写回执
            return (scopeId, "");
        }

        // Only looked up here so the conflict message can name the scope the metadata pointed to.
        var adviceId = kb.GetScopeId(advice.ScopeKey);
        // Case three, explicit key differs from the advice. The explicit scope is kept and the
        // warning quotes the advisor's Basis text. Example: scope "office" on content carrying a
        // DOI stores the item in office and names academic in the warning.
        if (explicitKey != null)
        {
            // 元数据 vs 显式冲突：不报错，按指定的落，在回执里告知元数据的判断
            return (scopeId, $"\n⚠ 元数据判的是「{ScopeName(adviceId)}」（{advice.Basis}），" +
                             $"但这次指定了「{ScopeName(scopeId)}」，已按指定的落。");
        }

        // 没写 scope，但正文显式给了学术标识：按元数据落
        return (scopeId, $"\n- 分区依据: 按元数据判——{advice.Basis}");
    }

    /// <summary>可直接解析为工具定义（LLM function calling 用）</summary>
    public List<ToolDefinition> GetDefinitions() => new()
    {
        // ===== 统一入口 =====
        ToolDef("kb_search", "知识库检索统一入口。mode=hybrid（默认，BM25+向量+图谱+Wiki）/ keyword（多字段过滤）/ vector（语义向量）；支持 query/top_k/scope，keyword 额外支持 type/author/tag/year",
            new
            {
                mode = Str("hybrid / keyword / vector，默认 hybrid"),
                query = Str("检索关键词"),
                type = Str("keyword 模式：literature/document/concept"),
                author = Str("keyword 模式：作者"),
                tag = Str("keyword 模式：标签"),
                year = Str("keyword 模式：年份"),
                top_k = Int("返回数量"),
                scope = ScopeArg("全部分区"),
            },
            new[] { "query" }),
        ToolDef("kb_item", "知识库条目管理统一入口。action=upsert（有 item_id 更新，否则新增）/ delete / list / get / tag / relate / import",
            new
            {
                action = Str("upsert / delete / list / get / tag / relate / import"),
                item_id = Int("条目ID（upsert 更新 / delete / get / tag）"),
                item_ids = Str("逗号分隔条目ID（批量 delete/get）"),
                title = Str("标题（upsert）"),
                content = Str("内容（upsert）"),
                type = Str("类型：literature/document/concept（upsert）"),
                authors = Str("作者"),
                source = Str("来源"),
                year = Str("年份"),
                doi = Str("DOI"),
                journal = Str("期刊名"),
                volume_pages = Str("卷期页码"),
                arxiv_id = Str("arXiv 编号"),
                tags = Str("标签，逗号分隔；tag 动作也可传多个"),
                category_path = Str("upsert/update：分类路径，如「评测/检索」；category 是别名"),
                scope = ScopeArg("按正文元数据判（DOI/期刊/卷页/arXiv/参考文献表→学术，演示表格→办公），判不出落学术"),
                category = Str("list：按分类筛选；upsert/update：等同 category_path"),
                max_items = Int("list：每页条数"),
                skip = Int("list：跳过条数"),
                tag = Str("tag：标签名称，可逗号分隔多个；tags 是别名"),
                source_id = Int("relate：源ID（别名 from_id / item_id）"),
                target_id = Int("relate：目标ID（别名 to_id / related_id）"),
                relation_type = Str("relate：cites/supports/contradicts/related_to/extends/part_of"),
                filepath = Str("import：文件路径"),
            },
            new[] { "action" }),

        // ===== 特殊工具 =====
        ToolDef("search_kb", "多字段过滤搜索知识库（含Wiki页面结果）",
            new
            {
                query = Str("搜索关键词"),
                type = Str("类型:literature/document/concept"),
                author = Str("作者(可选)"),
                tag = Str("标签(可选)"),
                year = Str("年份(可选)"),
                top_k = Int("返回数量"),
                scope = ScopeArg("全部分区"),
            },
            new[] { "query" }),
        ToolDef("search_content", "语义向量搜索知识库内容（含Wiki页面结果）",
            new
            {
                query = Str("搜索描述"),
                top_k = Int("返回数量"),
                scope = ScopeArg("全部分区"),
            },
            new[] { "query" }),
        ToolDef("hybrid_search", "混合RAG检索：BM25+向量+知识图谱+Wiki四路召回",
            new
            {
                query = Str("搜索查询"),
                top_k = Int("返回数量，省略=用该分区配置值"),
                scope = ScopeArg("全部分区"),
            },
            new[] { "query" }),
        ToolDef("get_item", "通过ID获取知识库条目", new { item_id = Int("条目ID") }, new[] { "item_id" }),
        ToolDef("list_category", "列出指定分类下条目（支持翻页）",
            new
            {
                category = Str("分类路径"),
                max_items = Int("每页条数，默认30"),
                skip = Int("跳过条数，用于翻页"),
                scope = ScopeArg("全部分区"),
            },
            new[] { "category" }),
        ToolDef("get_related_items", "获取指定条目的关联条目", new { item_id = Int("条目ID"), max_items = Int("最大返回数") }, new[] { "item_id" }),
        ToolDef("find_path", "查找两个条目之间的关联路径", new { from_id = Int("起始ID"), to_id = Int("目标ID") }, new[] { "from_id", "to_id" }),
        ToolDef("summarize_topic", "综合指定分类生成主题综述", new { category = Str("分类路径"), max_items = Int("最大条目数"), scope = ScopeArg("全部分区") }, new[] { "category" }),
        ToolDef("open_wiki_page", "读取已编译的Wiki百科页面（LLM深度编译的结构化知识页）",
            new
            {
                page_id = Int("Wiki 页面 id（检索结果 [wiki:id/kind] 里的那个 id，推荐）"),
                page_name = Str("页面名称或文件名 slug（Wiki 索引里 [[...]] 的写法）；与 page_id 二选一"),
            },
            new string[0]),
        ToolDef("get_stats", "获取知识库统计概览，返回总条目数、分类分布、最近更新时间和存储空间", new { scope = ScopeArg("全部分区（并列出各分区分布）") }, new string[0]),

        // ===== 写操作 =====
        ToolDef("kb_add_item", "添加条目到知识库，自动触发embedding",
            new
            {
                title = Str("标题"),
                content = Str("内容(Markdown)"),
                type = Str("类型:literature/document/concept"),
                authors = Str("作者(可选)"),
                source = Str("来源(可选)"),
                year = Str("年份(可选)"),
                doi = Str("DOI(可选，形如 10.xxxx/yyyy)"),
                journal = Str("期刊名(可选)"),
                volume_pages = Str("卷期页码(可选，形如 12(3), 45-67)"),
                arxiv_id = Str("arXiv 编号(可选，形如 2105.11111v2)"),
                tags = Str("标签(可选)"),
                category_path = Str("分类路径(可选)"),
                scope = ScopeArg("按正文元数据判（DOI/期刊/卷页/arXiv/参考文献表→学术，演示表格→办公），判不出落学术"),
            },
            new[] { "title", "content", "type" }),
        ToolDef("kb_update_item", "更新已有知识库条目",
            new
            {
                item_id = Int("条目ID"),
                title = Str("标题(可选)"),
                content = Str("内容(可选)"),
                authors = Str("作者(可选)"),
                year = Str("年份(可选)"),
                doi = Str("DOI(可选)"),
                journal = Str("期刊名(可选)"),
                volume_pages = Str("卷期页码(可选)"),
                arxiv_id = Str("arXiv 编号(可选)"),
                tags = Str("标签(可选)"),
                category_path = Str("分类路径(可选)"),
            },
            new[] { "item_id" }),
        ToolDef("kb_delete_item", "删除知识库条目（含关联和分块）", new { item_id = Int("条目ID") }, new[] { "item_id" }),
        ToolDef("kb_delete_items", "批量删除知识库条目（单次事务，高效清理）", new { item_ids = Str("逗号分隔的条目ID列表，如 '1,2,3'") }, new[] { "item_ids" }),
        ToolDef("kb_update_items", "批量更新条目分类（一次调用移动任意数量条目到新分类）",
            new
            {
                item_ids = Str("逗号分隔的条目ID列表"),
                category_path = Str("目标分类路径"),
            },
            new[] { "item_ids", "category_path" }),
        ToolDef("kb_get_items", "批量读取条目（一次获取多条目的标题+分类+内容摘要，用于快速筛查）", new { item_ids = Str("逗号分隔的条目ID列表，如 '1,2,3'") }, new[] { "item_ids" }),
        ToolDef("kb_add_relation", "添加两个条目之间的关联",
            new
            {
                source_id = Int("源ID"),
                target_id = Int("目标ID"),
                relation_type = Str($"关联类型，只能是: {KnowledgeRelationTypes.Hint}"),
            },
            new[] { "source_id", "target_id", "relation_type" }),
        ToolDef("kb_add_tag", "给指定条目打标签", new { item_id = Int("条目ID"), tag = Str("标签名称") }, new[] { "item_id", "tag" }),
        ToolDef("kb_get_tags", "列出知识库中所有标签及其使用次数，按使用频率降序排列", new { scope = ScopeArg("全部分区") }, new string[0]),
        ToolDef("kb_get_categories", "列出知识库分类树", new { parent = Str("父分类路径（可选，查看子分类）"), scope = ScopeArg("全部分区") }, new string[0]),
        ToolDef("kb_compile_wiki", "编译知识库为Wiki页面。首次调用启动增量编译；再次调用返回进度或上次结果（10 分钟内）。需要重新增量编译传 restart=true；force=true 全量重建所有分类",
            new
            {
                force = Bool("全量编译（默认false=增量）"),
                restart = Bool("重新启动一轮增量编译（默认false=查询上次结果/进度）"),
            },
            new string[0]),
        ToolDef("kb_categorize", "对知识库条目执行AI自动分类（默认增量仅未分类条目；force=true全量重新分类全部条目）", new { force = Bool("全量分类（默认false=增量）") }, new string[0]),
        ToolDef("kb_summarize", "对长文档生成三层智能摘要（默认增量仅无摘要文档；force=true全量重新摘要全部文档）", new { force = Bool("全量摘要（默认false=增量）") }, new string[0]),
        ToolDef("kb_extract_references", "从参考文献段抽真实引文边（origin=reference，有原文可核验）。" +
                                         "给 item_id 只抽这一条并当场返回结果；不给则后台批量扫开了引文图的分区里的文献与文档，再调用一次报进度/结果。" +
                                         "引了但库里没有的文献留成图谱灰节点，每条灰边都带参考文献原文与未匹配原因。重跑幂等，不会攒重复边。",
            new
            {
                item_id = Int("条目ID（省略=批量）"),
                scope = ScopeArg("所有开了引文图的分区"),
            },
            new string[0]),
        ToolDef("kb_edit_wiki", "编辑知识库Wiki页面的正文（只改 wiki 目录里这一页，条目原文不动）。改完后页内引用锚点会重新记入该页的来源集合",
            new
            {
                page_id = Int("Wiki 页面 id（检索结果 [wiki:id/kind] 里的那个，推荐）"),
                page_name = Str("页面名称或文件名 slug；与 page_id 二选一"),
                new_content = Str("完整的新Markdown内容（替换整个页面，与section二选一）"),
                section = Str("要替换的章节标题（如 '## 核心概念'），与new_content二选一"),
                section_content = Str("替换后的章节内容（与section配合使用）"),
            },
            new string[0]),
        ToolDef("kb_create_wiki", "创建新的Wiki百科页面（LLM直接撰写，不依赖编译器）",
            new
            {
                page_name = Str("Wiki页面名称（用作文件名，不含扩展名）"),
                content = Str("完整的Markdown内容。使用[[条目名]]创建双向链接，引用KB条目用 [kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]"),
            },
            new[] { "page_name", "content" }),
        ToolDef("kb_import_file", "将工作区文件导入知识库（md/txt/docx/pdf等），自动解析、去重、embedding",
            new
            {
                filepath = Str("工作区文件路径（相对路径或绝对路径）"),
                title = Str("知识库条目标题（可选，默认取文件名）"),
                type = Str("类型:literature/document/concept（可选，自动推断）"),
                category_path = Str("分类路径（可选）"),
                tags = Str("标签，逗号分隔（可选）"),
                scope = ScopeArg("按正文元数据判（DOI/期刊/卷页/arXiv/参考文献表→学术，演示表格→办公），判不出落学术"),
            },
            new[] { "filepath" }),
    };

    /// <summary>
    /// The provider is only used by summarize_topic, and the token only reaches the hybrid search
    /// paths. An unknown name returns a plain message instead of throwing.
    /// </summary>
    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args,
        IAiProvider provider, CancellationToken ct = default)
    {
        // kb_search and kb_item are the combined entry points; the other names map one-to-one onto
        // the same handlers, so both spellings share validation and receipts.
        return toolName switch
        {
            // ===== 统一入口 =====
            "kb_search" => await HandleKbSearchAsync(args, ct),
            "kb_item" => await HandleKbItemAsync(args, ct),

            // ===== 特殊工具 =====
            "search_kb" => ChatAgentToolService.SearchKb(args),
            "get_item" => await ChatAgentToolService.GetItemAsync(args),
            "list_category" => ChatAgentToolService.ListCategory(args),
            "search_content" => await ChatAgentToolService.SearchContentAsync(args),
            "hybrid_search" => await HandleHybridSearchAsync(args, ct),
            "get_related_items" => ChatAgentToolService.GetRelatedItems(args),
            "find_path" => ChatAgentToolService.FindPath(args),
            "summarize_topic" => await ChatAgentToolService.SummarizeTopicAsync(args, provider),
            "open_wiki_page" => ChatAgentToolService.OpenWikiPage(args),
            "get_stats" => ChatAgentToolService.GetStats(args),

            // ===== 写操作 =====
            "kb_add_item" => HandleAddItem(args),
            "kb_update_item" => HandleUpdateItem(args),
            "kb_delete_item" => HandleDeleteItem(args),
            "kb_delete_items" => HandleDeleteItems(args),
            "kb_update_items" => HandleUpdateItems(args),
            "kb_get_items" => HandleGetItems(args),
            "kb_add_relation" => HandleAddRelation(args),
            "kb_add_tag" => HandleAddTag(args),
            "kb_get_tags" => HandleGetTags(args),
            "kb_get_categories" => HandleGetCategories(args),
            "kb_compile_wiki" => HandleCompileWiki(args),
            "kb_categorize" => HandleCategorizeAll(args),
            "kb_summarize" => HandleSummarizeAll(args),
            "kb_extract_references" => HandleExtractReferences(args),
            "kb_edit_wiki" => await HandleEditWikiAsync(args),
            "kb_create_wiki" => await HandleCreateWikiAsync(args),
            "kb_import_file" => await HandleImportFileAsync(args),
            _ => "未知知识库工具",
        };
    }

    // ================================================================
    // kb_search 统一入口（hybrid / keyword / vector）
    // ================================================================
    private static async Task<string> HandleKbSearchAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        // A missing mode defaults to hybrid, and case and surrounding spaces are ignored, so "
        // Vector " selects vector search. keyword and vector reuse the same args dictionary, so
        // their extra filters are read by the helpers from the same keys.
        var mode = (GetStr(args, "mode") ?? "hybrid").Trim().ToLowerInvariant();
        return mode switch
        {
            "keyword" => ChatAgentToolService.SearchKb(args),
            "vector" => await ChatAgentToolService.SearchContentAsync(args),
            "hybrid" => await HandleHybridSearchAsync(args, ct),
            _ => $"未知 mode: {mode}（支持 hybrid/keyword/vector）",
        };
    }

    // ================================================================
    // kb_item 统一入口（upsert / delete / list / get / tag / relate / import）
    // ================================================================
    private static async Task<string> HandleKbItemAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        // A missing action becomes an empty string and falls to the help message listing the valid
        // actions.
        var action = (GetStr(args, "action") ?? "").Trim().ToLowerInvariant();
        return action switch
        {
            "upsert" => GetInt(args, "item_id") > 0
                ? HandleUpdateItem(args)      // 有 item_id → 更新
                : HandleAddItem(args),         // 无 item_id → 新增
            "delete" => !string.IsNullOrWhiteSpace(GetStr(args, "item_ids"))
                ? HandleDeleteItems(args)      // 有 item_ids → 批量
                : HandleDeleteItem(args),       // 单条
            "list" => ChatAgentToolService.ListCategory(args),
            "get" => !string.IsNullOrWhiteSpace(GetStr(args, "item_ids"))
                ? HandleGetItems(args)
                : await ChatAgentToolService.GetItemAsync(args),
            "tag" => HandleAddTag(args),
            "relate" => HandleAddRelation(args),
            "import" => await HandleImportFileAsync(args),
            _ => "请指定 action：upsert / delete / list / get / tag / relate / import",
        };
    }

    // ================================================================
    // 混合检索（BM25+Vector+Graph+Wiki 四路）
    // ================================================================
    private static async Task<string> HandleHybridSearchAsync(Dictionary<string, JsonElement> args, CancellationToken ct)
    {
        // top_k is read as an int, so a missing or non-numeric value becomes whatever GetInt
        // returns for it and is passed through unchanged.
        var query = GetStr(args, "query");
        var count = GetInt(args, "top_k");
        var scopeKey = ScopeKey(args);
        // Validation happens after reading all arguments but before constructing the search
        // service, so an empty query costs no work.
        if (string.IsNullOrWhiteSpace(query)) return "错误: query 不能为空";

        try
        {
            // A new service object is created for every call; nothing from it is kept between
            // searches.
            var svc = new HybridRAGService();
            // count<=0 时交给服务按分区配置取
            var results = await svc.HybridSearchAsync(query, count, ct, scopeKey, null);

            // Identifier-like queries get an exact-substring check because semantic and BM25
            // recall would otherwise return the nearest neighbours of a code that does not exist
            // in the library.
            if (LooksLikeOpaqueIdentifier(query))
            {
                // 编号/唯一标识只接受原文确实包含它的结果，否则报「未找到」而不是返回近似条目
                var needle = query.Trim();
                // Matches against title, matched text and chunk text joined together, ignoring
                // case. Results whose text lacks the trimmed query are dropped entirely, not just
                // ranked lower.
                var verified = results.Where(r => SearchableText(r).Contains(needle, StringComparison.OrdinalIgnoreCase)).ToList();
                // The weak_match: false wording tells the model the miss is definite for this
                // identifier, as opposed to the generic empty result below.
                if (verified.Count == 0)
                    return $"混合检索 '{query}'{(scopeKey != null ? "（分区 " + scopeKey + "）" : "")}" +
                        $" 未找到匹配结果（weak_match: false）。" +
                        $"该查询是编号/唯一标识，知识库中没有条目原文包含它；" +
                        $"请确认标识是否写错，或改用主题关键词检索。";
                results = verified;
            }

            // Reached for a natural-language query with no hits, or never after the identifier
            // branch, since that branch already returned when nothing survived.
            if (results.Count == 0)
                return $"混合检索 '{query}'{(scopeKey != null ? "（分区 " + scopeKey + "）" : "")} 未找到匹配结果。建议尝试不同关键词或使用 search_kb。";

            // 区分 Wiki 结果
            var wikiResults = results.Where(r => r.WikiPageId > 0).ToList();
            // A WikiPageId of 0 marks a knowledge-base chunk; anything positive is a Wiki page
            // hit. The two lists keep the service's order within each group.
            var kbOnlyResults = results.Where(r => r.WikiPageId == 0).ToList();

            // Output order is fixed: Wiki summaries, then item hits with the anchor instructions,
            // then workspace file matches. A section is omitted when its list is empty.
            var sb = new StringBuilder();
            sb.AppendLine($"混合检索 '{query}' (BM25+向量+图谱+Wiki):");

            // Wiki 综述优先展示
            if (wikiResults.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("## 📖 Wiki 综述");
                foreach (var r in wikiResults)
                {
                    sb.AppendLine($"- 📖 **{r.Title}** `[wiki:{r.WikiPageId}/{r.WikiKind}]` (得分:{r.Score:F4}) " +
                        $"open_wiki_page(page_id={r.WikiPageId})");
                    sb.AppendLine($"  {r.ChunkContent.Substring(0, Math.Min(r.ChunkContent.Length, 120))}");
                }
            }

            // KB 条目结果
            if (kbOnlyResults.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"## 📚 知识库条目 ({kbOnlyResults.Count} 条)");
                foreach (var r in kbOnlyResults)
                {
                    // 引用锚点：[kb:id#c子块ID:p页码]，子块 ID 与页码有则带上
                    var snippet = !string.IsNullOrWhiteSpace(r.MatchedContent) ? r.MatchedContent : r.ChunkContent;
                    // The chunk id goes into the anchor only when positive, so a hit with no chunk
                    // id yields an item-level anchor such as [kb:12].
                    var anchor = CitationAnchor.Format(r.ItemId, r.ChunkId > 0 ? r.ChunkId : null, r.PageStart);
                    // The page cue shows a range only when the end page exists and differs.
                    // PageStart 3 with PageEnd 5 gives " 第3–5页"; PageEnd null or 3 gives " 第3页";
                    // no PageStart gives nothing.
                    var pageCue = r.PageStart.HasValue
                        ? (r.PageEnd != null && r.PageEnd != r.PageStart ? $" 第{r.PageStart}–{r.PageEnd}页" : $" 第{r.PageStart}页")
                        : "";
                    // 作者和年份是判断条目相不相关的主要依据之一
                    var who = string.IsNullOrWhiteSpace(r.Authors)
                        ? "" : " — " + r.Authors;
                    // Year is added even when authors are empty, giving " (2020)" alone after the
                    // title.
                    if (!string.IsNullOrWhiteSpace(r.Year)) who += $" ({r.Year})";
                    // The anchor is wrapped in backticks so the model can copy it verbatim, which
                    // the instructions printed below require.
                    sb.AppendLine($"- **{r.Title}**{who} `{anchor}` (得分:{r.Score:F4}){pageCue}");
                    sb.AppendLine($"  {Truncate(snippet, 200)}…");
                }
                sb.AppendLine();
                sb.AppendLine("锚点语法：[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]");
                sb.AppendLine("⚠️ 引用以上条目时，把行末反引号里的锚点**原样**抄在那句话后面，" +
                              "不要改动其中的数字、不要自己编号、也不要写参考文献表——编号由系统按锚点分配并渲染。" +
                              "没在结果里出现过的条目不要凭印象编锚点。");
            }

            // 工作区文件匹配（文件名模糊搜索）
            var workspaceHits = ChatAgentToolService.SearchWorkspaceFiles(query, 4);
            // Workspace matching runs after the knowledge-base results and only on file names,
            // capped at four lines.
            if (workspaceHits.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"## 📂 工作区匹配 ({workspaceHits.Count} 个文件)");
                foreach (var line in workspaceHits)
                    sb.AppendLine(line);
            }

            return sb.ToString();
        }
        catch (Exception ex) { return $"混合检索失败: {ex.Message}"; }
    }

    /// <summary>
    /// 整个查询只有字母数字（可夹 - . _）、至少 6 个字符、且含数字或下划线
    /// =大概率编号/PMID/DOI/ISBN，须原文核对命中；带空白的自然语言短语始终走语义。
    /// </summary>
    private static bool LooksLikeOpaqueIdentifier(string query)
    {
        // Example: "PMC12345" is 8 characters, has no whitespace, contains digits and only allowed
        // characters, so it counts as an identifier. "abcdef" has no digit or underscore and "deep
        // learning 2020" has whitespace, so both go through normal ranking.
        var q = (query ?? "").Trim();
        // Fewer than 6 characters after trimming is treated as ordinary text, so short codes like
        // "BM25" are not filtered.
        if (q.Length < 6 || q.Any(char.IsWhiteSpace)) return false;
        if (!q.Any(char.IsDigit) && !q.Contains('_')) return false;
        // Any character outside letters, digits, '-', '.' and '_' disqualifies the query, so a
        // string containing '/' returns false here.
        return q.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_');
    }

    /// <summary>
    /// 原文核对用的文本：标题 + 命中文本 + 命中文本块。
    /// </summary>
    private static string SearchableText(ChunkSearchResult r) =>
        string.Join("\n", new[] { r.Title, r.MatchedContent, r.ChunkContent }.Where(s => !string.IsNullOrEmpty(s)));

    // ================================================================
    // 通用 upsert 实现 — 带严格校验
    // ================================================================
    private static string HandleAddItem(Dictionary<string, JsonElement> args)
    {
        // Both title and content are checked for blank text, not just presence, so "  " is
        // rejected like a missing value.
        var title = GetStr(args, "title");
        var content = GetStr(args, "content");
        // Type is lower-cased before matching, so "Literature" works, and any unknown or missing
        // value becomes Concept rather than an error.
        var typeStr = GetStr(args, "type")?.ToLowerInvariant() ?? "";

        if (string.IsNullOrWhiteSpace(title) || string.IsNullOrWhiteSpace(content))
            return "错误：title 和 content 为必填参数";

        // Only literature and document are matched explicitly; concept and everything else share
        // the default arm.
        var type = typeStr switch
        {
            "literature" => KnowledgeType.Literature,
            "document" => KnowledgeType.Document,
            _ => KnowledgeType.Concept,
        };

        try
        {
            var kb = KnowledgeBaseService.Instance;
            var doi = GetStr(args, "doi");
            var journal = GetStr(args, "journal");
            var volumePages = GetStr(args, "volume_pages");
            var arxivId = GetStr(args, "arxiv_id");
            // category_path wins; category is accepted as an alias only when category_path is
            // absent. A missing value ends up stored as an empty string below.
            var categoryPath = GetStr(args, "category_path") ?? GetStr(args, "category");
            // No file name is passed, so scope advice here comes only from the content and the
            // explicit metadata fields.
            var (scopeId, decision) = DecideWriteScope(kb, ScopeKey(args), content, null, doi, journal,
                volumePages, arxivId);
            var item = new KnowledgeItem
            {
                ScopeId = scopeId,
                Title = title,
                Content = content,
                Type = type,
                Authors = GetStr(args, "authors"),
                Source = GetStr(args, "source"),
                Year = GetStr(args, "year"),
                Doi = doi,
                Journal = journal,
                VolumePages = volumePages,
                ArxivId = arxivId,
                Tags = GetStr(args, "tags"),
                CategoryPath = categoryPath ?? "",
            };
            // The receipt reads Id, Type and ScopeId from the returned object, so it reports what
            // the service actually stored.
            var saved = kb.AddItem(item);
            // Caches are cleared only after the add succeeded; an exception skips straight to the
            // error text and leaves caches intact.
            InvalidateKbCaches();
            return $"✅ 已添加条目 ID={saved.Id}：{saved.Title}" +
                   $"（类型: {saved.Type}，分区: {ScopeName(saved.ScopeId)}，字数: {content.Length}）{decision}" +
                   $"\n💡 此条目可纳入 Wiki。用 kb_create_wiki 或 kb_edit_wiki 更新相关 Wiki 页面。";
        }
        catch (Exception ex) { return $"添加条目失败：{ex.Message}"; }
    }

    private static string HandleUpdateItem(Dictionary<string, JsonElement> args)
    {
        // Fails fast before touching the service when item_id is missing or not positive.
        var itemId = GetInt(args, "item_id");
        if (itemId <= 0) return "错误：item_id 为必填参数";

        try
        {
            var kb = KnowledgeBaseService.Instance;
            // The existing item is loaded and modified in place, so any field the call does not
            // mention keeps its stored value.
            var item = kb.GetItem(itemId);
            if (item == null) return $"条目 ID={itemId} 不存在";

            // Tracks whether any setter ran, and is written from inside the local function below.
            var changed = false;

            // Applies a field only when the key exists with a JSON string value. A JSON null,
            // number or boolean is ignored, while an empty string counts and clears the field.
            void SetIfPresent(string key, Action<string> setter)
            {
                if (args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    // GetString cannot return null here because the value kind was checked to be
                    // String just above.
                    setter(v.GetString()!);
                    changed = true;
                }
            }

            SetIfPresent("title", v => item.Title = v);
            SetIfPresent("content", v => item.Content = v);
            SetIfPresent("authors", v => item.Authors = v);
            SetIfPresent("year", v => item.Year = v);
            SetIfPresent("doi", v => item.Doi = v);
            SetIfPresent("journal", v => item.Journal = v);
            SetIfPresent("volume_pages", v => item.VolumePages = v);
            SetIfPresent("arxiv_id", v => item.ArxivId = v);
            SetIfPresent("tags", v => item.Tags = v);
            SetIfPresent("category_path", v => item.CategoryPath = v);
            // The category alias is consulted only when the category_path key is absent
            // altogether. A category_path given as a non-string value still blocks the alias.
            if (!args.ContainsKey("category_path"))
                SetIfPresent("category", v => item.CategoryPath = v);

            // Returns before UpdateItem, so a call that names no updatable field writes nothing
            // and leaves caches untouched.
            if (!changed) return "未提供任何需要更新的字段";

            kb.UpdateItem(item);
            InvalidateKbCaches();
            return $"✅ 已更新条目 ID={item.Id}：{item.Title}" +
                   $"\n💡 如涉及 Wiki 页面，用 kb_edit_wiki 同步更新。";
        }
        catch (Exception ex) { return $"更新条目失败：{ex.Message}"; }
    }

    private static string HandleDeleteItem(Dictionary<string, JsonElement> args)
    {
        // No existence check is made before deleting; what happens for an unknown id is up to
        // DeleteItem, and a throw is reported as a failure.
        var itemId = GetInt(args, "item_id");
        if (itemId <= 0) return "错误：item_id 为必填参数";

        try
        {
            // Per the receipt text, the service removes the item together with its relations and
            // chunks in this one call.
            KnowledgeBaseService.Instance.DeleteItem(itemId);
            InvalidateKbCaches();
            return $"✅ 已删除条目 ID={itemId}（含关联关系和分块）" +
                   $"\n💡 如 Wiki 页面引用了此条目，用 kb_edit_wiki 移除对应引用。";
        }
        catch (Exception ex) { return $"删除条目失败：{ex.Message}"; }
    }

    private static string HandleDeleteItems(Dictionary<string, JsonElement> args)
    {
        var rawIds = GetStr(args, "item_ids");
        if (string.IsNullOrWhiteSpace(rawIds)) return "错误: item_ids 不能为空，格式如 '1,2,3'";

        // Unparseable pieces become 0 and are filtered with negatives, and duplicates collapse.
        // Example: "1, x,3,3,-2" becomes [1, 3].
        var ids = rawIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => { long.TryParse(s.Trim(), out var id); return id; })
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        // Reached when every piece was invalid, for instance "a,b" or ",,", so nothing is deleted.
        if (ids.Count == 0) return "错误: item_ids 无有效 ID";

        try
        {
            var kb = KnowledgeBaseService.Instance;
            var deleted = 0;
            foreach (var id in ids)
            {
                // Each id is deleted independently; an exception only leaves that id out of the
                // deleted count, and the rest of the list still runs.
                try { kb.DeleteItem(id); deleted++; }
                catch (Exception) { }
            }
            // Caches are cleared even when every delete failed, because some earlier ids in the
            // loop may already have been removed.
            InvalidateKbCaches();
            return $"✅ 批量删除完成: {deleted}/{ids.Count} 条（含关联关系和分块）。" +
                   $"{(deleted < ids.Count ? $"\n⚠️ {ids.Count - deleted} 条删除失败，详见日志。" : "")}";
        }
        catch (Exception ex) { return $"批量删除失败：{ex.Message}"; }
    }

    private static string HandleUpdateItems(Dictionary<string, JsonElement> args)
    {
        var rawIds = GetStr(args, "item_ids");
        var newCat = GetStr(args, "category_path");
        if (string.IsNullOrWhiteSpace(rawIds)) return "错误: item_ids 不能为空，格式如 '1,2,3'";
        // Only null is rejected, so an empty string passes and is applied, which moves the listed
        // items into no category.
        if (newCat == null) return "错误: category_path 不能为空";

        // Same id parsing as batch delete: invalid, non-positive and repeated ids are dropped
        // before any update.
        var ids = rawIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => { long.TryParse(s.Trim(), out var id); return id; })
            .Where(id => id > 0)
            .Distinct()
            .ToList();

        if (ids.Count == 0) return "错误: item_ids 无有效 ID";

        var kb = KnowledgeBaseService.Instance;
        var updated = 0;
        foreach (var id in ids)
        {
            try
            {
                // Missing items are skipped silently and, like failed updates, count toward the
                // failure number in the receipt.
                var item = kb.GetItem(id);
                if (item == null) continue;
                // Only the category path changes; the whole item is written back with its other
                // fields as loaded.
                item.CategoryPath = newCat;
                kb.UpdateItem(item);
                updated++;
            }
            catch (Exception) { }
        }

        InvalidateKbCaches();
        return $"✅ 批量更新完成: {updated}/{ids.Count} 条 → 分类 '{newCat}'。" +
               $"{(updated < ids.Count ? $"\n⚠️ {ids.Count - updated} 条失败。" : "")}";
    }

    private static string HandleGetItems(Dictionary<string, JsonElement> args)
    {
        var rawIds = GetStr(args, "item_ids");
        if (string.IsNullOrWhiteSpace(rawIds)) return "错误: item_ids 不能为空，格式如 '1,2,3'";

        // Parsing and de-duplication happen before Take(50), so "1,1,2" counts as two ids and the
        // cap applies to distinct ids in input order.
        var ids = rawIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => { long.TryParse(s.Trim(), out var id); return id; })
            .Where(id => id > 0)
            .Distinct()
            .Take(50)  // 上限50条，防上下文爆炸
            .ToList();

        // No service call is made when no valid id remains.
        if (ids.Count == 0) return "错误: item_ids 无有效 ID";

        var kb = KnowledgeBaseService.Instance;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## 批量查询 ({ids.Count} 条)\n");

        foreach (var id in ids)
        {
            var item = kb.GetItem(id);
            if (item == null)
            {
                // Missing ids still print their anchor, so the model sees which requested ids do
                // not exist.
                sb.AppendLine($"- `{CitationAnchor.Format(id)}` ❌ 不存在");
                continue;
            }

            // 截短后脱敏：摘要里的敏感内容不能原文拼进返回值
            var contentPreview = item.Content.Length > 150
                ? item.Content[..150] + "…"
                : item.Content;
            // Newlines are flattened so each item stays on one list line, and the masking runs on
            // this shortened text, not on the full content.
            contentPreview = contentPreview.Replace("\n", " ");
            contentPreview = KnowledgeSearchService.MaskSensitiveContent(contentPreview);

            sb.AppendLine($"- `{CitationAnchor.Format(id)}` **{item.Title}** [{item.Type}] `{item.CategoryPath}` — {contentPreview}");
        }

        return sb.ToString();
    }

    /// <summary>KB 写操作后清理全部只读工具缓存（防止缓存返回过时数据）</summary>
    private static void InvalidateKbCaches()
    {
        // Only these seven cached read tools are cleared, each by tool name, so any cached result
        // of them is dropped after a write.
        foreach (var tool in new[] { "search_kb", "search_content", "list_category",
            "get_item", "get_stats", "open_wiki_page", "hybrid_search" })
            ToolResultCache.Shared.Invalidate(tool);
    }

    private static string HandleAddRelation(Dictionary<string, JsonElement> args)
    {
        // 兼容多种别名：source_id/from_id/item_id, target_id/to_id/related_id
        var sourceId = GetInt(args, "source_id");
        // Aliases are tried in order source_id, from_id, item_id; a later alias is read only while
        // the earlier value is not positive. Target follows the same pattern with target_id,
        // to_id, related_id.
        if (sourceId <= 0) sourceId = GetInt(args, "from_id");
        if (sourceId <= 0) sourceId = GetInt(args, "item_id");
        var targetId = GetInt(args, "target_id");
        if (targetId <= 0) targetId = GetInt(args, "to_id");
        if (targetId <= 0) targetId = GetInt(args, "related_id");
        // Surrounding whitespace is trimmed before validation, so " cites " is accepted as cites.
        var relationType = GetStr(args, "relation_type")?.Trim();
        if (sourceId <= 0 || targetId <= 0)
            return "错误：relate 需要源条目和目标条目，例如 source_id=38, target_id=6（也可用 from_id/to_id 或 item_id/related_id）";
        // A missing or blank type defaults to related_to, which must itself pass the validity
        // check below.
        if (string.IsNullOrWhiteSpace(relationType)) relationType = "related_to";

        // 校验必须在 try 之前：让模型收到可选类型清单，而不是笼统的「添加关联失败」
        if (!KnowledgeRelationTypes.IsValid(relationType))
            return $"错误：关联类型「{relationType}」不认识，这条边没有添加。" +
                   $"只能是：{KnowledgeRelationTypes.Hint}";

        try
        {
            // The relation is recorded with the "manual" origin, as opposed to relations produced
            // by the automatic passes.
            KnowledgeBaseService.Instance.AddRelation(sourceId, targetId, relationType, "manual");
            return $"✅ 已添加关联：{sourceId} --[{relationType}]--> {targetId}";
        }
        catch (Exception ex) { return $"添加关联失败：{ex.Message}"; }
    }

    private static string HandleAddTag(Dictionary<string, JsonElement> args)
    {
        var itemId = GetInt(args, "item_id");
        if (itemId <= 0) return "错误：item_id 为必填参数";
        // tag 单数和 tags 复数都接受
        var rawTags = GetStr(args, "tag") ?? GetStr(args, "tags");
        // When both keys are present, tag wins and tags is ignored, because the null-coalescing
        // picks the first non-null value.
        if (string.IsNullOrWhiteSpace(rawTags)) return "错误：tag（或 tags）为必填参数，例如 tag=\"回归测试,临时\"";

        // Parsing may still yield nothing, for example "[]" or ",,", which is caught by the next
        // check.
        var tags = ParseTagList(rawTags);
        if (tags.Count == 0) return "错误：没有有效标签";

        try
        {
            var kb = KnowledgeBaseService.Instance;
            var item = kb.GetItem(itemId);
            if (item == null) return $"❌ 条目 ID={itemId} 不存在。";

            // AddItemTag 已幂等（已存在则跳过），这里按结果统计
            var added = new List<string>();
            var exists = new List<string>();
            foreach (var tag in tags)
            {
                // AddItemTag returns false for a tag the item already has, and that tag is
                // reported under "已存在" instead of being treated as an error.
                if (kb.AddItemTag(itemId, tag)) added.Add(tag);
                else exists.Add(tag);
            }
            InvalidateKbCaches();
            // Only non-empty groups appear in the receipt, so a call whose tags all existed shows
            // just the "已存在" part.
            var parts = new List<string>();
            if (added.Count > 0) parts.Add("已添加：" + string.Join(", ", added));
            if (exists.Count > 0) parts.Add("已存在：" + string.Join(", ", exists));
            return $"✅ 条目「{item.Title}」标签处理完成（{string.Join("；", parts)}）";
        }
        catch (Exception ex) { return $"添加标签失败：{ex.Message}"; }
    }

    /// <summary>
    /// 把模型传来的标签参数解析成干净列表。模型可能传 JSON 数组字符串 '["回归测试","临时"]'，
    /// 这里先尝试当 JSON 数组解析，失败再按逗号/中文逗号/分号切，并清掉残留的括号和引号。
    /// </summary>
    private static List<string> ParseTagList(string raw)
    {
        // Null becomes an empty string, which ends as an empty list from the split path.
        var s = (raw ?? "").Trim();

        // 1) JSON 数组格式：["a","b"]
        if (s.StartsWith("["))
        {
            try
            {
                // Only a well-formed JSON array takes this path; non-string elements are skipped
                // and duplicates are removed ignoring case. Example: ["a","B","a",1] becomes [a,
                // B].
                using var doc = JsonDocument.Parse(s);
                if (doc.RootElement.ValueKind == JsonValueKind.Array)
                {
                    return doc.RootElement.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.String)
                        .Select(e => e.GetString() ?? "")
                        .Select(t => t.Trim())
                        .Where(t => t.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch { /* 非法 JSON 就按字符串切 */ }
        }

        // 2) 字符串切分，顺手剔除残留的括号和引号（模型有时写成 [回归测试,临时]）
        s = s.Trim('[', ']');
        // Splits on ASCII and full-width commas and semicolons, then strips quotes. Example:
        // [回归测试,临时] is not valid JSON, loses its brackets and becomes [回归测试, 临时]; "a；b, A" becomes
        // [a, b] because the first spelling wins.
        return s.Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim().Trim('"', '\'', ' '))
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static string HandleGetTags(Dictionary<string, JsonElement> args)
    {
        var kb = KnowledgeBaseService.Instance;
        // ResolveScopeFilter turns the scope key into the filter value the tag query expects; a
        // null key is passed through for the all-scopes case.
        var all = kb.GetAllTags(kb.ResolveScopeFilter(ScopeKey(args)));
        if (all.Count == 0) return "知识库暂无标签。用 kb_add_tag 给条目打标签。";
        var sb = new StringBuilder();
        sb.AppendLine($"## 知识库标签 ({all.Count} 个)\n");
        // Shows the first 30 tags in the order returned by GetAllTags, and the line after reports
        // how many more exist.
        foreach (var (tag, count) in all.Take(30))
            sb.AppendLine($"- 🏷 {tag} ({count} 条)");
        if (all.Count > 30) sb.AppendLine($"\n...及其他 {all.Count - 30} 个");
        return sb.ToString();
    }

    private static string HandleGetCategories(Dictionary<string, JsonElement> args)
    {
        // A missing parent becomes an empty string, which means no prefix filter below.
        var parent = GetStr(args, "parent") ?? "";
        var kb = KnowledgeBaseService.Instance;
        // 直接取聚合计数，不把全部条目读回来再分组
        var (totalItems, allCategories) = kb.GetCategoryNavigation(kb.ResolveScopeFilter(ScopeKey(args)));
        // Sorted by ordinal comparison so a parent path sorts directly before its children, such
        // as "A" before "A/B", which keeps the indented tree readable.
        var categories = allCategories
            .Select(c => (Path: c.CategoryPath, c.Count))
            .OrderBy(c => c.Path, StringComparer.Ordinal)
            .ToList();

        // Items with no category are not part of the counts, so the difference gives them.
        // Example: 50 items total with category counts summing to 42 puts a "未分类" row of 8 at the
        // top.
        var uncategorized = totalItems - categories.Sum(c => c.Count);
        if (uncategorized > 0) categories.Insert(0, ("未分类", uncategorized));
        // The parent filter is a case-insensitive prefix match on the path string and runs after
        // the "未分类" row is inserted, so that row survives only when it matches the prefix too.
        if (!string.IsNullOrWhiteSpace(parent))
            categories = categories.Where(c => c.Path.StartsWith(parent, StringComparison.OrdinalIgnoreCase)).ToList();

        if (categories.Count == 0)
            return string.IsNullOrWhiteSpace(parent) ? "知识库暂无分类。添加条目时指定 category_path 即可创建分类。" : $"'{parent}' 下无子分类。";

        var sb = new StringBuilder();
        sb.AppendLine(string.IsNullOrWhiteSpace(parent) ? $"## 知识库分类树 ({categories.Count} 个)\n" : $"## '{parent}' 下的分类 ({categories.Count} 个)\n");
        foreach (var (path, count) in categories.Take(30))
        {
            // Depth is the number of '/' separators: "评测/检索/BM25" has depth 2 and is indented by 4
            // spaces.
            var level = path.Split('/').Length - 1;
            var indent = new string(' ', Math.Max(0, level * 2));
            sb.AppendLine($"{indent}- 📂 {path} ({count} 条)");
        }
        if (categories.Count > 30) sb.AppendLine($"\n...及其他 {categories.Count - 30} 个");
        return sb.ToString();
    }

    private static string HandleCompileWiki(Dictionary<string, JsonElement> args)
    {
        // The setting is checked before anything else, so with Wiki disabled neither status nor
        // results are reported.
        if (!AssistantConfig.Load().WikiEnabled)
            return "⚠️ Wiki 编译功能已在设置中关闭。如需使用，请在知识库页面开启 Wiki 编译开关。";

        var force = GetBool(args, "force");
        var restart = GetBool(args, "restart");
        var strategy = force ? "全量编译（重建所有分类）" : "增量编译（仅变更的分类）";

        // Status is read once, and every branch below decides from this single snapshot.
        var current = WikiCompilerService.GetStatus();
        // A compile counts as running if the service flag says so or the phase is anything other
        // than Idle, Complete or Error. In that state only progress is returned and no new compile
        // is started.
        if (WikiCompilerService.IsCompileRunning ||
            (current.Phase != WikiCompilePhase.Idle &&
             current.Phase != WikiCompilePhase.Complete &&
             current.Phase != WikiCompilePhase.Error))
        {
            var percent = current.TotalPages > 0
                ? $"({current.CompletedPages}/{current.TotalPages})"
                : "";
            return $"🔄 Wiki 编译进行中 {percent}\n" +
                   $"阶段: {current.Phase}\n" +
                   $"{current.Message ?? ""}\n\n" +
                   $"再次调用 kb_compile_wiki 查询最新进度。";
        }

        // Example: a compile that finished 7 minutes ago is "recent", and a plain repeat call
        // returns its result; after 10 minutes the same call starts a new incremental run.
        var wasRecentlyCompiled = current.Phase == WikiCompilePhase.Complete &&
                                  current.LastCompileTime.HasValue &&
                                  (DateTime.Now - current.LastCompileTime.Value).TotalMinutes < 10;
        if (wasRecentlyCompiled && !restart && !force)
        {
            return $"✅ 上次编译完成: {current.LastCompileTime:yyyy-MM-dd HH:mm}，共 {current.TotalPages} 个页面。\n" +
                   $"需要重新增量编译请传 restart=true；全量重建传 force=true。";
        }

        // A recent failure is reported once per call for 10 minutes instead of retrying
        // automatically; restart or force bypasses both this and the recent-success check.
        if (current.Phase == WikiCompilePhase.Error &&
            !restart && !force &&
            current.LastCompileTime.HasValue &&
            (DateTime.Now - current.LastCompileTime.Value).TotalMinutes < 10)
        {
            return $"❌ 上次编译失败: {current.LastError}\n" +
                   $"需要立即重试传 restart=true（增量）或 force=true（全量）。";
        }

        // Fire-and-forget: the call returns immediately and the next kb_compile_wiki call observes
        // progress through GetStatus.
        _ = Task.Run(async () =>
        {
            // CancellationToken.None keeps the compile running after this tool call ends; the
            // final true argument is passed through as the service defines it.
            try { await WikiCompilerService.CompileAllAsync(force, CancellationToken.None, true); }
            catch (Exception) { }
        });
        return $"🔄 {strategy}已在后台启动。再次调用 kb_compile_wiki 会返回进度或最终结果。";
    }

    private static string HandleCategorizeAll(Dictionary<string, JsonElement> args)
    {
        // 后台长任务：已有一轮在跑就别再叠一轮（Agent 会反复轮询这个工具）
        if (Interlocked.CompareExchange(ref _categorizeRunning, 1, 0) != 0)
            return "⏳ AI 分类正在后台运行中，请稍后再次调用 kb_categorize 查询进度。";

        // force is true only for a JSON true literal; the string "true" or a missing key gives
        // incremental mode.
        var force = GetBool(args, "force");
        var strategy = force ? "全量分类（重新分类全部条目）" : "增量分类（仅未分类条目）";

        // The flag was set to 1 before this task is queued, and the finally below resets it on
        // success or failure, so a failed run never blocks the next call.
        _ = Task.Run(async () =>
        {
            try
            {
                await KnowledgeBaseService.AutoCategorizeAsync(force);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _categorizeRunning, 0); }
        });
        return $"🔄 {strategy}已在后台启动。再次调用 kb_categorize 查询进度。";
    }

    private static string HandleSummarizeAll(Dictionary<string, JsonElement> args)
    {
        // Same one-run-at-a-time guard as categorization, using its own flag, so a categorize run
        // and a summarize run can proceed together.
        if (Interlocked.CompareExchange(ref _summarizeRunning, 1, 0) != 0)
            return "⏳ 智能摘要正在后台运行中，请稍后再次调用 kb_summarize 查询进度。";

        var force = GetBool(args, "force");
        var strategy = force ? "全量摘要（重新摘要全部文档）" : "增量摘要（仅无摘要文档）";

        _ = Task.Run(async () =>
        {
            try
            {
                // The literal 10 is passed straight to the summary service alongside force; this
                // handler does not interpret it.
                await KnowledgeBaseService.GenerateSummariesAsync(10, force);
            }
            catch (Exception) { }
            finally { Interlocked.Exchange(ref _summarizeRunning, 0); }
        });
        return $"🔄 {strategy}已在后台启动。再次调用 kb_summarize 查询进度。";
    }

    /// <summary>
    /// 从参考文献段抽真实引文边。给 item_id ⇒ 抽这一条并当场返回结果；
    /// 不给 ⇒ 后台批量扫开了引文图的分区，轮询调用报进度，跑完后的那次调用报结果。
    /// </summary>
    private static string HandleExtractReferences(Dictionary<string, JsonElement> args)
    {
        // The handler has three outcomes: a synchronous run for one item, a progress report while
        // a batch runs, and a one-time result report after a batch.
        var kb = KnowledgeBaseService.Instance;
        var itemId = GetInt(args, "item_id");

        // 单条：模型显式指名，直接跑、直接报
        if (itemId > 0)
        {
            try
            {
                // The single-item path ignores the batch flag entirely, so it can run while a
                // batch is in progress.
                var result = kb.ExtractReferences(itemId);
                InvalidateKbCaches();
                // A skipped item gets a warning prefix, while the summary text itself comes from
                // the result object.
                return (result.Skipped ? "⚠️ " : "✅ ") + result.Summary();
            }
            catch (Exception ex) { return $"引文抽取失败：{ex.Message}"; }
        }

        // 批量：后台运行，同一时间只跑一轮。再次调用报进度/结果。
        if (Interlocked.CompareExchange(ref _extractRefsRunning, 1, 0) != 0)
        {
            // Reads the tuple last written by the progress callback; before the first callback it
            // shows the (0, 0, "准备中") values set at launch.
            var (done, total, cur) = _extractRefsProgress;
            return $"⏳ 引文抽取进行中：{done}/{total}（当前《{cur}》）。跑完再调用一次就能看到结果。";
        }

        // 上一轮完成后的这次调用 = 读结果（读完即清）
        var last0 = _extractRefsLastSummary;
        // Reaching here means the flag was 0 and this call has just set it to 1. A stored summary
        // means a finished batch has not been reported yet, so this call reports it instead of
        // starting a new one.
        if (last0 != null)
        {
            // Cleared after reading, so the summary is shown once and the following call starts a
            // fresh batch.
            _extractRefsLastSummary = null;
            // Releases the flag this call just took, because no batch is launched on the reporting
            // path.
            Interlocked.Exchange(ref _extractRefsRunning, 0);
            return "上一轮引文抽取的结果：" + last0;
        }

        // Resolved on the calling thread before the task starts, so the scope choice is fixed for
        // the whole batch.
        var scopeId = kb.ResolveScopeFilter(ScopeKey(args));
        // Reset before the task starts so a poll that arrives before the first progress callback
        // does not show the previous batch's numbers.
        _extractRefsProgress = (0, 0, "准备中");
        _ = Task.Run(() =>
        {
            try
            {
                // Each progress report overwrites the shared tuple, and polling calls read
                // whatever was written last.
                var progress = new Progress<(int done, int total, string current)>(p => _extractRefsProgress = p);
                var result = kb.ExtractReferencesBatch(scopeId, progress);
                // Set on success and also, in the catch, on failure, so the next idle call always
                // finds a summary to report after a batch ends.
                _extractRefsLastSummary = result.Summary();
                InvalidateKbCaches();
            }
            catch (Exception ex)
            {
                _extractRefsLastSummary = "引文抽取失败：" + ex.Message;
            }
            finally { Interlocked.Exchange(ref _extractRefsRunning, 0); }
        });
        return "🔄 引文抽取已在后台启动（只扫开了引文图的分区里的文献与文档）。" +
               "再调用一次 kb_extract_references 报进度，跑完那次报结果。";
    }

    // 批量引文抽取的运行标记、进度与上次结果
    private static int _extractRefsRunning;
    /// <summary>
    /// Written by the batch's progress callback and read by polling calls.
    /// </summary>
    private static (int done, int total, string current) _extractRefsProgress;
    /// <summary>
    /// Holds the finished batch's summary until one call reports and clears it; null means there is
    /// nothing to report.
    /// </summary>
    private static string? _extractRefsLastSummary;

    private static async Task<string> HandleEditWikiAsync(Dictionary<string, JsonElement> args)
    {
        var kb = KnowledgeBaseService.Instance;
        // Runs before lookup so a page file that exists on disk but has no record can still be
        // found by id or name below.
        WikiCompilerService.EnsurePagesAdopted(); // 孤儿文件就地补登记

        // 两种定位方式：page_id 或 page_name（slug，Wiki 索引 [[...]] 里的写法）
        var pageId = GetLong(args, "page_id");
        var pageName = GetStr(args, "page_name");
        WikiPage? page;
        // page_id takes precedence; page_name is consulted only when page_id is missing or not
        // positive.
        if (pageId > 0)
        {
            // An unknown id is not retried by name, so the message steers the model to search
            // again for a real id.
            page = kb.GetWikiPage(pageId);
            if (page == null)
                return $"Wiki 页面 #{pageId} 不在登记簿里（页面被删过，或这个 id 是编的）。" +
                       "用 search_kb 重新搜一次能拿到当前页面的真实 id。";
        }
        else if (!string.IsNullOrWhiteSpace(pageName))
        {
            // A name miss returns the list of available slugs instead of a bare error.
            page = kb.FindWikiPage(pageName);
            if (page == null) return NotFoundPagesHint(pageName);
        }
        else
        {
            return "错误: 需要 page_id 或 page_name 其中之一";
        }

        // A registered page can still lack its file, and editing stops here rather than creating a
        // new file from nothing.
        var filePath = WikiPaths.PathFor(page.Slug);
        if (!File.Exists(filePath))
            return $"Wiki 页面 {page.Slug}（#{page.Id}）在登记簿里，但正文文件不在了（{filePath}）。" +
                   "重跑 kb_compile_wiki 可恢复。";

        var newContent = GetStr(args, "new_content");
        var section = GetStr(args, "section");
        var sectionContent = GetStr(args, "section_content");

        // new_content takes priority: when both new_content and section are given, the whole-page
        // branch below runs and section is ignored.
        if (string.IsNullOrWhiteSpace(newContent) && string.IsNullOrWhiteSpace(section))
            return "错误: 必须提供 new_content（完整替换）或 section+section_content（章节替换）";
        // 章节替换缺 section_content 不能当成「替换成空」，直接报错、不写盘
        if (string.IsNullOrWhiteSpace(newContent) &&
            !string.IsNullOrWhiteSpace(section) && sectionContent == null)
            return $"错误: 指定了 section='{section}' 却没给 section_content，页面不会有任何改动。";

        try
        {
            // The current text is always read, since both modes need it: full replacement for its
            // footer, section replacement for the surrounding lines.
            var content = await File.ReadAllTextAsync(filePath, Encoding.UTF8);

            // 要写进磁盘的内容，回执按它来报
            var writtenContent = content;
            // Initialised to the old text so the receipt, hash and anchor scan below use exactly
            // what was written in either branch.
            if (!string.IsNullOrWhiteSpace(newContent))
            {
                // 新内容保留原页面的 footer（构建信息 + KB 引用）：模型传的 new_content 常漏掉它
                var footerIdx = content.LastIndexOf("\n---\n");
                // The footer is everything from the last "\n---\n" to the end of the old text. If
                // there is no separator, nothing is carried over and new_content is written as
                // given with trailing whitespace removed.
                var footer = footerIdx < 0 ? "" : content[footerIdx..];
                // The new body is right-trimmed before the footer is added, so "body\n\n" followed
                // by "\n---\n*built…*" becomes "body\n---\n*built…*".
                writtenContent = newContent.TrimEnd() + footer;
                await File.WriteAllTextAsync(filePath, writtenContent, Encoding.UTF8);
            }
            else if (!string.IsNullOrWhiteSpace(section) && sectionContent != null)
            {
                // The section is accepted with or without the "## " prefix: "核心概念" and "## 核心概念"
                // both target the line "## 核心概念".
                var sectionHeader = section.StartsWith("## ") ? section : "## " + section;
                // Both spellings are kept so the match below can compare against either form after
                // trimming.
                var bareTitle = section.StartsWith("## ") ? section[3..] : section;

                // 找到目标 ## 章节，替换其正文直到下一个 # / ## 标题
                var lines = content.Split('\n');
                var result = new List<string>();
                var inTarget = false;
                var found = false;
                // Walks the lines once, copying everything outside the target section and
                // replacing the target's body with section_content.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i];
                    // "### " lines match neither test, because their third character is '#', so
                    // sub-headings inside the target section are replaced along with its body.
                    var isH2 = line.StartsWith("## ");
                    var isH1 = line.StartsWith("# ") && !line.StartsWith("## ");
                    // Trim on both sides lets a trailing space or '\r' on the heading still match.
                    // Every H2 with the same title is treated as a target.
                    if (isH2 && (line.Trim() == sectionHeader.Trim() || line.Trim() == ("## " + bareTitle).Trim()))
                    {
                        result.Add(line);
                        result.Add(sectionContent.TrimEnd());
                        inTarget = true;
                        found = true;
                        // Skips forward to the next line starting with "# " or "## ". The second
                        // clause of the condition reduces to "not an H1", so together they stop at
                        // the first H1 or H2.
                        var next = i + 1;
                        while (next < lines.Length && !lines[next].StartsWith("## ") &&
                               (!lines[next].StartsWith("# ") || lines[next].StartsWith("## ")))
                            next++;
                        // Setting i to next - 1 means the loop's increment lands exactly on the
                        // stopping heading, which is then copied by the branch below. At the end
                        // of the file the loop simply finishes.
                        i = next - 1;
                        continue;
                    }

                    // Clears inTarget when the next heading is reached and keeps that heading; the
                    // skip above has already jumped past the old body lines.
                    if (inTarget && (isH2 || isH1))
                    {
                        inTarget = false;
                        result.Add(line);
                    }
                    else if (!inTarget)
                    {
                        result.Add(line);
                    }
                }

                // Nothing is written when no heading matched, so the file is left unchanged.
                if (!found)
                    return $"未找到章节 '{section}'。用 open_wiki_page 查看页面结构后重试。";

                writtenContent = string.Join("\n", result);
                await File.WriteAllTextAsync(filePath, writtenContent, Encoding.UTF8);
            }

            // 本次编辑体里引用的 KB 条目，记为页面来源
            var sourceIds = CitationAnchor.ScanDistinct(writtenContent).Select(h => h.ItemId).ToList();

            // Records the new text's hash and the item ids cited anywhere in the written text,
            // footer included, while reusing the page's existing source hash and scope keys.
            kb.MarkWikiPageCompiled(page.Id, KnowledgeBaseService.Sha256Short(writtenContent), page.SourceHash, sourceIds, page.ScopeKeys);
            // Re-fetched so the link sync works on the updated record, keeping the old object if
            // the lookup returns null.
            page = kb.GetWikiPage(page.Id) ?? page;

            // 编辑后重算页面的 [[...]] 链接
            var allItems2 = kb.GetItems();
            // Link sync receives every item from GetItems, and the line built after it compares
            // the result with the number of distinct [[...]] names in the written text, ignoring
            // case.
            var synced = await WikiCompilerService.SyncWikiLinksForPageAsync(page, allItems2);
            var linkLine = synced.Describe(WikiCompilerService.WikiLinkNames(writtenContent).Distinct(StringComparer.OrdinalIgnoreCase).Count());

            InvalidateKbCaches();

            return
                $"✅ Wiki 页面 {page.Slug}（#{page.Id}）已更新，正文 {writtenContent.Length} 字。" +
                $"页内引用 {sourceIds.Count} 条 KB 条目{(sourceIds.Count > 0 ? $"（#{string.Join(", #", sourceIds.Take(10))}" + (sourceIds.Count > 10 ? " …" : "") + "）" : "")}，" +
                $"已记入页面来源，条目原文未改。{linkLine}";
        }
        catch (Exception ex) { return $"编辑 Wiki 页面失败：{ex.Message}"; }
    }

    /// <summary>页面不存在时列出可用页面（最多 20 个）</summary>
    private static string NotFoundPagesHint(string pageName)
    {
        // Builds the full slug list first so the message can say how many pages lie beyond the 20
        // shown.
        var candidates = KnowledgeBaseService.Instance.GetWikiPages()
            .Select(p => p.Slug)
            .ToList();

        // Example: 25 pages show 20 slugs followed by " ...及 5 个".
        return $"Wiki 页面 '{pageName}' 不存在。可用页面: {string.Join(", ", candidates.Take(20))}" +
               (candidates.Count > 20 ? $" ...及 {candidates.Count - 20} 个" : "");
    }

    private static async Task<string> HandleCreateWikiAsync(Dictionary<string, JsonElement> args)
    {
        var pageName = GetStr(args, "page_name");
        var content = GetStr(args, "content");
        // Blank values are rejected before any lookup or disk access.
        if (string.IsNullOrWhiteSpace(pageName)) return "错误: page_name 不能为空";
        if (string.IsNullOrWhiteSpace(content)) return "错误: content 不能为空";

        var wikiDir = WikiPaths.Dir;
        var kb = KnowledgeBaseService.Instance;
        // The duplicate check compares titles only among "note" pages, ignoring case, so a
        // compiled page with the same title does not block creation.
        if (kb.GetWikiPages("note").Any(p => string.Equals(p.Title, pageName, StringComparison.OrdinalIgnoreCase)))
            return $"Wiki 页面 '{pageName}' 已存在。使用 kb_edit_wiki 修改，或换个名称。";

        try
        {
            // CreateDirectory has no effect when the directory already exists, so this is safe to
            // repeat on every call.
            Directory.CreateDirectory(wikiDir);

            // 正文里引用的 KB 条目，记为页面来源
            var sourceIds = CitationAnchor.ScanDistinct(content)
                .Select(h => h.ItemId)
                .Where(id => id > 0)
                .Distinct()
                .OrderBy(id => id)
                .ToList();

            // The footer starts with the "\n---\n" separator that kb_edit_wiki looks for, so a
            // later full-page edit keeps this creation line and the source marker.
            var fullContent = content.TrimEnd() + "\n\n---\n" +
                              $"*创建时间: {DateTime.Now:yyyy-MM-dd HH:mm} · LLM 直接撰写*\n" +
                              WikiCompilerService.SourceMarkerLine(sourceIds) + "\n";

            // The page is registered first because the file name comes from the slug the registry
            // assigns.
            var page = kb.RegisterWikiPage("note", pageName, 0, sourceIds, null, null);
            // Writes the footer-bearing text, which is also what gets hashed and scanned for links
            // below.
            await File.WriteAllTextAsync(WikiPaths.PathFor(page.Slug), fullContent, Encoding.UTF8);
            // An empty string is passed as the source hash for hand-written pages, alongside the
            // content hash and the cited item ids.
            kb.MarkWikiPageCompiled(page.Id, KnowledgeBaseService.Sha256Short(fullContent), "", sourceIds, null);

            // Link sync runs after the file exists so it works on the saved page.
            var synced = await WikiCompilerService.SyncWikiLinksForPageAsync(page, kb.GetItems());
            var linkLine = synced.Describe(WikiCompilerService.WikiLinkNames(fullContent).Distinct(StringComparer.OrdinalIgnoreCase).Count());

            InvalidateKbCaches();
            return $"✅ Wiki 页面 '{page.Slug}'（#{page.Id}）已创建。可通过 open_wiki_page(page_id={page.Id}) 阅读，kb_edit_wiki 编辑。搜索时自动纳入结果。{linkLine}";
        }
        catch (Exception ex) { return $"创建 Wiki 页面失败：{ex.Message}"; }
    }

    private static async Task<string> HandleImportFileAsync(Dictionary<string, JsonElement> args)
    {
        var filePath = GetStr(args, "filepath");
        if (string.IsNullOrWhiteSpace(filePath)) return "错误: filepath 不能为空";

        // 相对路径先按当前项目目录解析，找不到再按工作区根目录
        var workspaceDir = WorkspaceService.GetWorkspaceDir();
        // An absolute path is kept as given and only goes through the containment check below.
        var resolvedPath = filePath;
        // Relative paths try the active project folder first, then the workspace root. Example:
        // "notes/a.md" with project "P" tries <workspace>/P/notes/a.md and falls back to
        // <workspace>/notes/a.md.
        if (!Path.IsPathRooted(filePath))
        {
            var projectName = WorkspaceService.ActiveProjectName;
            if (!string.IsNullOrWhiteSpace(projectName))
                resolvedPath = Path.Combine(workspaceDir, projectName, filePath);
            if (!File.Exists(resolvedPath))
                resolvedPath = Path.Combine(workspaceDir, filePath);
        }

        // Containment is checked on the final resolved path, so a relative path with ".." that
        // climbs out of the workspace is rejected before any file is read.
        if (!IsInsideDir(resolvedPath, workspaceDir))
            return $"错误: 只能导入工作区内的文件: {filePath}\n工作区: {workspaceDir}";

        // The message shows both the path as given and the resolved one, since resolution may have
        // changed it.
        if (!File.Exists(resolvedPath))
            return $"文件不存在: {filePath}\n工作区: {workspaceDir}\n解析路径: {resolvedPath}";

        var ext = Path.GetExtension(resolvedPath).ToLowerInvariant();
        // A non-null reason means the file is refused for ingestion, and its text is returned to
        // the model unchanged.
        var rejection = KnowledgeConstants.IngestRejectionReason(resolvedPath);
        if (rejection != null) return "错误: " + rejection;

        try
        {
            // The parser comes from the service provider, so its output shape (content, metadata,
            // page spans) is what the rest of this method relies on.
            var parsed = AppServiceProvider.GetService<IDocumentParser>().Parse(resolvedPath);
            if (string.IsNullOrWhiteSpace(parsed.Content))
                return $"无法解析文件内容: {filePath}。文件可能为空或损坏。";

            var title = GetStr(args, "title");
            // Title priority: the argument, then the parsed metadata title, then the file name
            // without extension.
            if (string.IsNullOrWhiteSpace(title))
                title = string.IsNullOrWhiteSpace(parsed.Metadata.Title)
                    ? Path.GetFileNameWithoutExtension(resolvedPath)
                    : parsed.Metadata.Title;

            // Explicit types are matched exactly as given. Without one the extension decides: .pdf
            // gives Literature, .docx or .doc gives Document, and everything else gives Concept.
            var type = GetStr(args, "type") switch
            {
                "literature" => KnowledgeType.Literature,
                "document" => KnowledgeType.Document,
                "concept" => KnowledgeType.Concept,
                _ => ext switch
                {
                    ".pdf" => KnowledgeType.Literature,
                    ".docx" or ".doc" => KnowledgeType.Document,
                    _ => KnowledgeType.Concept,
                },
            };

            var kb = KnowledgeBaseService.Instance;
            // Duplicate detection uses the title and parsed content only; no DOI or arXiv id is
            // passed at this point.
            var duplicate = kb.CheckDuplicate(title, parsed.Content, null, null);
            // An exact duplicate creates nothing: the existing item keeps its scope and fields,
            // and only FilePath and Source are pointed at the new file.
            if (duplicate.IsExact)
            {
                // 精确重复：只把文件路径合并进已有条目，不新建
                var existing = duplicate.Item;
                existing.FilePath = resolvedPath;
                existing.Source = resolvedPath;
                kb.UpdateItem(existing);
                return $"📎 精确去重合并（{duplicate.Reason}）: **{title}** → 已有条目 `{CitationAnchor.Format(existing.Id)}`（该条目在「{ScopeName(existing.ScopeId)}」分区，未新建条目）";
            }

            // A suspected duplicate is saved as a new item; the note only tells the model which
            // existing item shares the title.
            var duplicateNote = duplicate.IsSuspected
                ? $"\n- ⚠ 标题与已有条目 #{duplicate.Item.Id}「{duplicate.Item.Title}」相同，但内容/DOI/arXiv 均不同，已按新条目保存，原条目未被覆盖"
                : "";

            // Passing the resolved path lets the advisor use the file name as well as the parsed
            // text and any metadata arguments.
            var (scopeId, decision) = DecideWriteScope(kb, ScopeKey(args), parsed.Content, resolvedPath,
                GetStr(args, "doi"), GetStr(args, "journal"),
                GetStr(args, "volume_pages"), GetStr(args, "arxiv_id"));

            // Authors prefer the parsed metadata over the argument, while Year prefers the
            // argument over the metadata. Category uses the argument, then the metadata subject.
            var item = new KnowledgeItem
            {
                ScopeId = scopeId,
                Title = title,
                Type = type,
                Content = parsed.Content,
                Authors = parsed.Metadata.Authors ?? GetStr(args, "authors"),
                Year = FirstNonEmpty(GetStr(args, "year"), parsed.Metadata.Year),
                Source = resolvedPath,
                FilePath = resolvedPath,
                Doi = GetStr(args, "doi"),
                Journal = GetStr(args, "journal"),
                VolumePages = GetStr(args, "volume_pages"),
                ArxivId = GetStr(args, "arxiv_id"),
                Tags = GetStr(args, "tags"),
                CategoryPath = GetStr(args, "category_path") ?? parsed.Metadata.Subject,
            };
            // Page spans from the parser are handed to AddItem so chunks can keep their page
            // numbers for the p-anchors shown in search results.
            var saved = kb.AddItem(item, true, parsed.PageSpans, null, null);
            // A null result is reported directly, because the receipt below needs saved.Id.
            if (saved == null) return "导入失败：AddItem 返回 null";

            // 后台补 embedding 与自动关联
            _ = Task.Run(async () =>
            {
                try
                {
                    // Runs after AddItem so the new item is among the pending embeddings; 5 and
                    // the 0.75f relation threshold below are passed through as is.
                    await KnowledgeBaseService.ProcessPendingEmbeddingsAsync(5);
                    // Relations are generated after embeddings in the same task, so the new item
                    // has vectors before similarity is computed.
                    await KnowledgeBaseService.AutoGenerateRelationsAsync(0.75f);
                }
                catch (Exception) { }
            });

            InvalidateKbCaches();
            return $"✅ 已导入知识库: **{title}** `{CitationAnchor.Format(saved.Id)}`\n" +
                   $"- 类型: {saved.Type}  |  分区: {ScopeName(saved.ScopeId)}  |  字数: {parsed.Content.Length}" +
                   decision +
                   duplicateNote +
                   "\n- 来源: `" + filePath + "`\n" +
                   "- 后台处理: embedding + 关联已触发（分类/摘要将在积累 10 条后自动批量执行）\n" +
                   "💡 可用 kb_create_wiki 为此条目创建 Wiki 综述页面。";
        }
        catch (Exception ex) { return $"导入失败: {ex.Message}"; }
    }

    #region 辅助

    /// <summary>
    /// Null or empty input gives "", and cut text gets a trailing "…". Example: max 5 turns
    /// "abcdefg" into "abcde…".
    /// </summary>
    private static string Truncate(string s, int max)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Length > max ? s.Substring(0, max) + "…" : s;
    }

    /// <summary>规范化后的 path 是否落在 baseDir 目录之内</summary>
    private static bool IsInsideDir(string path, string baseDir)
    {
        try
        {
            // An empty base directory is treated as the current directory before normalising.
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator stops a sibling with a longer name from passing: root "/ws/"
            // does not prefix "/ws2/x".
            if (!root.EndsWith(Path.DirectorySeparatorChar) && !root.EndsWith(Path.AltDirectorySeparatorChar))
                root += Path.DirectorySeparatorChar;
            // GetFullPath collapses ".." segments, so "/ws/a/../../etc" becomes "/etc" and fails
            // the prefix check.
            var full = Path.GetFullPath(path);
            // The comparison ignores case. Any exception from path normalisation makes the method
            // return false, which rejects the path.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Returns the first value that is not blank, or an empty string (never null) when all are
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }

    /// <summary>
    /// Only a JSON true literal counts; a missing key, false, or the string "true" all give false.
    /// </summary>
    private static bool GetBool(Dictionary<string, JsonElement> args, string key) =>
        args.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Builds the JSON-schema fragment for a boolean parameter, matching the Str and Int helpers
    /// used in the definitions.
    /// </summary>
    private static object Bool(string desc) => new { type = "boolean", description = desc };

    #endregion
}
