using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Wiki 页种类：写进 wiki_pages.page_kind 与 frontmatter 的 kind 字段。
/// 持久化为字符串而非枚举——schema 不必随新页种迁移。
/// </summary>
public static class WikiPageKind
{
    /// <summary>
    /// Stored as plain strings in wiki_pages.page_kind and the frontmatter kind field. Changing a
    /// value leaves already written pages with a kind that IsValid rejects.
    /// </summary>
    public const string Category = "category";
    public const string Concept = "concept";
    public const string Item = "item";
    public const string Index = "index";
    public const string Note = "note";

    /// <summary>
    /// A new kind must be added here too, since IsValid only accepts members of this array.
    /// </summary>
    public static readonly string[] All = [Category, Concept, Item, Index, Note];

    /// <summary>
    /// The comparison is ordinal and case-sensitive: "Concept" is not a valid kind.
    /// </summary>
    public static bool IsValid(string kind) => !string.IsNullOrWhiteSpace(kind) && Array.Exists(All, k => k == kind);
}

/// <summary>
/// 与知识库相关的全局常量。
/// 数值进一位就是行为变化——只准在这张表里改。
/// </summary>
public static class KnowledgeConstants
{
    // ── 分块 ──

    /// <summary>子块目标大小。</summary>
    public const int ChunkTargetSize = 500;

    /// <summary>重叠字符数。</summary>
    public const int ChunkOverlap = 50;

    /// <summary>父块目标大小（paper 策略：论文段落/Wiki/笔记）。</summary>
    public const int ParentTargetSizePaper = 1800;

    /// <summary>父块目标大小（general 策略：自由文档）。</summary>
    public const int ParentTargetSizeGeneral = 1200;

    /// <summary>切块最短保留长度。短于此视为参考文献条目/噪音，丢弃。</summary>
    public const int MinChunkContentLength = 30;

    /// <summary>单 item 最大块数。超出截断（保护 embed 时间和 DB 体积）。</summary>
    public const int MaxChunksPerItem = 50;

    /// <summary>单次 embed 输入最大字符数（防止超长文本被 tokenizer 截断/浪费）。</summary>
    public const int MaxEmbeddingContentLength = 8000;

    /// <summary>最近项缓存 TTL（秒）。短期缓存避免重复 SELECT。</summary>
    public const int ItemCacheTtlSeconds = 10;

    // ── 关系 / 自动分类阈值 ──

    /// <summary>自动关联文献：相似度阈值。</summary>
    public const float AutoRelationSimilarityThreshold = 0.75f;

    /// <summary>自动分类：相似度阈值。</summary>
    public const float AutoCategorizeSimilarityThreshold = 0.7f;

    /// <summary>AI 分类：批次大小。</summary>
    public const int AiCategorizeBatchSize = 10;

    /// <summary>摘要生成：全局批次大小。</summary>
    public const int SummarizeBatchSize = 10;

    /// <summary>摘要生成：用 LLM 时的小一点批次（避免单批请求超出 prompt 长度）。</summary>
    public const int LlmSummarizeBatchSize = 5;

    /// <summary>embedding 计算批次大小。</summary>
    public const int EmbeddingBatchSize = 20;

    /// <summary>AI 关系判断：上限（避免超长 prompt）。</summary>
    public const int MaxLlmRelationPairs = 20;

    /// <summary>自动关联文献：候选列表上限（避免 O(N²) 爆炸）。</summary>
    public const int AutoRelationMaxItems = 1000;

    /// <summary>知识图谱节点上限。</summary>
    public const int GraphMaxNodes = 200;

    /// <summary>知识图谱边上限。</summary>
    public const int GraphMaxEdges = 500;

    /// <summary>同一分类组单次最多取样多少条边。</summary>
    public const int GraphMaxCatEdgesPerGroup = 30;

    /// <summary>知识图谱分类边总上限。</summary>
    public const int GraphMaxTotalCatEdges = 1500;

    /// <summary>外部节点数上限。</summary>
    public const int GraphMaxExternalNodes = 120;

    /// <summary>外部节点扩展的边上限。</summary>
    public const int GraphMaxExternalEdges = 400;

    /// <summary>图谱边的最细线宽：低于最末一档置信断点的边用它。</summary>
    public const int GraphEdgeWidthFloor = 1;

    /// <summary>图谱边 <c>confidence IS NULL</c>（未记录）时的线宽。</summary>
    public const int GraphEdgeWidthUnrecorded = 2;

    /// <summary>图谱边宽的置信断点，从高到低；低于最末一档归并到 <see cref="GraphEdgeWidthFloor"/>。</summary>
    public static readonly (double Threshold, int Width)[] GraphEdgeWidthTiers =
    [
        (0.9, 5),
        (0.8, 4),
        (0.7, 3),
        (0.5, GraphEdgeWidthUnrecorded),
    ];

    /// <summary>按置信度落档求边宽：未记录 → <see cref="GraphEdgeWidthUnrecorded"/>，
    /// 命中 <see cref="GraphEdgeWidthTiers"/> 中第一档即取其宽度，否则 <see cref="GraphEdgeWidthFloor"/>。</summary>
    public static int GraphEdgeWidth(double? confidence)
    {
        // A missing confidence draws width 2, the same as a recorded value between 0.5 and 0.7.
        if (confidence is null) return GraphEdgeWidthUnrecorded;
        // The first tier whose threshold is met wins, so the tiers must stay sorted from high to
        // low. For example, 0.85 fails 0.9 and passes 0.8, giving 4; 0.95 gives 5.
        foreach (var (threshold, width) in GraphEdgeWidthTiers)
            if (confidence.Value >= threshold) return width;
        // Anything below 0.5 lands here. So does NaN, because every comparison with it is false.
        // Example: 0.3 gives width 1.
        return GraphEdgeWidthFloor;
    }

    /// <summary>各来源的权重，编码「谁更值得信」：参考文献匹配与人工连 1.0；
    /// LLM 判定 0.7；Wiki 互链 0.6；相似度 0.4；空来源 0.3。</summary>
    public static readonly Dictionary<string, float> GraphOriginStrength = new(StringComparer.Ordinal)
    {
        [KnowledgeRelationTypes.OriginReference] = 1.0f,
        [KnowledgeRelationTypes.OriginManual] = 1.0f,
        [KnowledgeRelationTypes.OriginLlm] = 0.7f,
        [KnowledgeRelationTypes.OriginWiki] = 0.6f,
        [KnowledgeRelationTypes.OriginSimilarity] = 0.4f,
        [string.Empty] = 0.3f,
    };

    /// <summary>边的强度 = 来源权重 × 置信度，截 [0,1]。
    /// 来源未知按 <see cref="GraphOriginStrengthFallback"/>，置信度未记录按 <see cref="GraphConfidenceWhenUnrecorded"/> 折算。</summary>
    public static float GraphEdgeStrength(string origin, double? confidence)
    {
        // A null origin skips the lookup, because Dictionary.TryGetValue throws on a null key. The
        // lookup is ordinal, so "Manual" falls back to 0.3, the same weight the empty-string entry
        // gives.
        float originWeight = origin != null && GraphOriginStrength.TryGetValue(origin, out var w) ? w : GraphOriginStrengthFallback;
        // An unrecorded confidence counts as 0.7. A manual edge with no confidence therefore
        // scores 1.0 × 0.7 = 0.7.
        float conf = confidence.HasValue ? (float)confidence.Value : (float)GraphConfidenceWhenUnrecorded;
        // The clamp also absorbs confidences outside 0..1. Example: a similarity edge at 0.8 gives
        // 0.4 × 0.8 = 0.32. GraphNeighbourScore then turns that into 0.2 + 0.28 × 0.32 ≈ 0.29.
        return Math.Clamp(originWeight * conf, 0f, 1f);
    }

    /// <summary>种子节点的得分。</summary>
    public const float GraphSeedScore = 0.5f;

    /// <summary>邻居得分的下限：让极弱邻居也有一个基础值。</summary>
    public const float GraphNeighbourFloor = 0.2f;
    /// <summary>邻居得分的跨度：在 <see cref="GraphNeighbourFloor"/> 与 <c>floor + span</c> 之间按边强度线性插值。</summary>
    public const float GraphNeighbourSpan = 0.28f;

    /// <summary>按边强度求邻居得分。</summary>
    public static float GraphNeighbourScore(float edgeStrength) =>
        GraphNeighbourFloor + GraphNeighbourSpan * Math.Clamp(edgeStrength, 0f, 1f);

    /// <summary>每个种子最多扩展的邻居数。</summary>
    public const int GraphMaxNeighboursPerSeed = 4;

    /// <summary>来源未知时的保守强度。</summary>
    public const float GraphOriginStrengthFallback = 0.3f;

    /// <summary>confidence 列为 NULL 时的折算值。</summary>
    public const double GraphConfidenceWhenUnrecorded = 0.7;

    /// <summary>每文献最多自动关联边数。用户连的边不受此上限限制。</summary>
    public const int MaxAutoRelatedEdgesPerNode = 20;

    /// <summary>单文献最大有效参考文献条数；超出视为超大清单，跳过 LLM 解析。</summary>
    public const int MaxReferencesPerItem = 400;

    /// <summary>单条参考文献最短字符数；过短极可能是 tokenizer 噪音 / OCR 残片。</summary>
    public const int MinReferenceChars = 10;

    /// <summary>候选识别阈值：title token 命中率 ≥ 此值视为「应当解析为引用」候选。</summary>
    public const double ReferenceTitleMatchThreshold = 0.9;

    /// <summary>候选识别阈值：候选 title 与 corpus title 的字符三元组交集 / 候选三元组数 ≥ 此值视为高度重叠。</summary>
    public const double ReferenceCandidateGramRatio = 0.6;

    /// <summary>每条参考候选最多召回的 corpus 文献数量（避免大批量查询）。</summary>
    public const int ReferenceCandidateLimit = 8;

    /// <summary>标识符指纹（DOI/arXiv）匹配：判别式真值，置信 1.0。</summary>
    public const double ReferenceConfidenceIdentifier = 1.0;

    /// <summary>title + authors + year 全命中：置信 0.9。</summary>
    public const double ReferenceConfidenceTitleAuthorsYear = 0.9;

    /// <summary>title 命中但 author/year 缺失：置信 0.75，需人工抽查。</summary>
    public const double ReferenceConfidenceTitleOnly = 0.75;

    /// <summary>外部参考（<c>reference_links.item_id IS NULL</c>）DOI 匹配：置信 0.9，
    /// 比知识库内标识符匹配（<see cref="ReferenceConfidenceIdentifier"/>）让出 0.1。</summary>
    public const double ExternalRefConfidenceDoi = 0.9;

    /// <summary>外部参考 title + year 命中：置信 0.7。</summary>
    public const double ExternalRefConfidenceTitleYear = 0.7;

    /// <summary>外部参考仅 title 命中：置信 0.5。</summary>
    public const double ExternalRefConfidenceTitleOnly = 0.5;

    /// <summary>外部参考无可提取标识符（既无 DOI 也无 arXiv id 也无 title）：置信 0.2，
    /// 远低于 0.5——这类行解析失败，不值得再送去验证。</summary>
    public const double ExternalRefConfidenceUnparsed = 0.2;

    // ── Wiki ──

    /// <summary>概念页：每跑一次只取这些 concept 行（按 id 升序）。</summary>
    public const int WikiConceptPageSize = 10;

    /// <summary>概念派生条件：item 至少有这么多 connections 才成为 item 页（避免只为孤点建页）。</summary>
    public const int WikiConceptMinDegree = 3;

    /// <summary>页面 slug 截断到这个长度。</summary>
    public const int WikiSlugMaxLength = 80;

    /// <summary>DB 游标键名。</summary>
    public const string WikiConceptCursorKey = "wiki_concept_cursor";

    // ── UI 常用 ──

    /// <summary>默认页大小。</summary>
    public const int DefaultPageSize = 20;

    /// <summary>知识库卡片宽度。</summary>
    public const double CardWidth = 314;

    /// <summary>知识库卡片高度。</summary>
    public const double CardHeight = 230;

    // ── Hybrid Search（向量 + FTS5 + RRF 融合）──

    /// <summary>BM25 算法参数 k1：词频饱和系数，典型 1.2。</summary>
    public const double Bm25K1 = 1.2;

    /// <summary>BM25 算法参数 b：文档长度归一化系数，典型 0.75。</summary>
    public const double Bm25B = 0.75;

    /// <summary>RRF (Reciprocal Rank Fusion) 融合参数 k：典型 60（学术界经验值）。</summary>
    public const int RrfFusionK = 60;

    /// <summary>默认搜索返回数量。</summary>
    public const int DefaultSearchTopK = 5;

    /// <summary>调用方传 scopeIds 时的上限保护——防止误传几千个 ID。</summary>
    public const int ScopeTopKMax = 20;

    /// <summary>FTS5 默认 tokenizer 是 trigram；查询关键词长度 &lt; 3 字符时命中率极低，
    /// 降级为 LIKE 子串匹配。</summary>
    public const int FtsMinTrigramLength = 3;

    // ── 文件监视 / 入库管线 ──

    /// <summary>FileWatcher InternalBufferSize（字节）：默认 8KB 在密集编辑时易溢出；64KB 是 .NET 允许的上限。</summary>
    public const int FileWatcherBufferSize = 65536;

    /// <summary>入库管线的并发上限。</summary>
    public const int MaxPipelineConcurrency = 2;

    /// <summary>VectorSearch 用的候选集放大系数（candidateLimit = topK × 此值）。</summary>
    public const int VectorCoarseMultiplier = 20;

    /// <summary>VectorSearch candidateLimit 下限：topK 很小时也要保留足够的候选池。</summary>
    public const int VectorCoarseMinWidth = 200;

    /// <summary>VectorSearch candidateLimit 上限：topK 很大时兜底，防止炸内存。</summary>
    public const int VectorCoarseMaxWidth = 600;

    /// <summary>全量扫描的单文件大小上限（防止扫到 GB 级二进制）。</summary>
    public const long MaxScanFileSizeBytes = 52_428_800;
    public const int MaxItemContentChars = 500_000;

    /// <summary>启动后延迟扫描时间（毫秒）：等初始化等重操作完成后再扫描。</summary>
    public const int StartupScanDelayMs = 3000;

    /// <summary>搜索的最低相关性门槛（0~1）。0 = 任何匹配都返回。
    /// 通过 <c>AP_KB_MIN_RELEVANCE</c> 环境变量控制。</summary>
    public static double MinSearchRelevance =>
        double.TryParse(Environment.GetEnvironmentVariable("AP_KB_MIN_RELEVANCE"), out var v) && v > 0 ? v : 0.0;

    // ── 入库白名单 ──
    // 白名单之外的格式（源码、图片、构建产物等）一律不进知识库。

    /// <summary>入库允许的扩展名白名单（仅放文献与文档；其余格式暂不支持）。</summary>
    public static readonly HashSet<string> IngestAllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".pptx", ".xlsx", ".txt", ".md", ".html", ".htm", ".tex", ".bib",
    };

    /// <summary>白名单摘要，空格分隔。由白名单自动生成。</summary>
    public static string IngestAllowedHint { get; } =
        string.Join(" ", IngestAllowedExtensions.OrderBy(e => e, StringComparer.Ordinal));

    /// <summary>白名单指纹，排序稳定，可据此判断日志里的名单是不是现在的名单。</summary>
    public static string IngestWhitelistFingerprint { get; } =
        string.Join(",", IngestAllowedExtensions.OrderBy(e => e, StringComparer.Ordinal));

    /// <summary>入库拒收原因；能入库返回 null。白名单只收文献与文档，源码与数据文件不进知识库。</summary>
    public static string IngestRejectionReason(string filePath)
    {
        // Null, empty and whitespace-only paths are rejected with a message rather than throwing.
        if (string.IsNullOrWhiteSpace(filePath))
            return "没有可判定的文件路径，不进知识库。";

        // GetExtension includes the leading dot and keeps only the last segment. "a.tar.gz" yields
        // ".gz", and a name ending in a dot yields an empty extension.
        var ext = System.IO.Path.GetExtension(filePath);
        if (string.IsNullOrEmpty(ext))
            return $"「{System.IO.Path.GetFileName(filePath)}」没有扩展名，判不出是不是文档，不进知识库。只收：{IngestAllowedHint}";

        // The set ignores case, so ".PDF" is accepted. Callers treat a null result as "may be
        // imported" and any string as the reason for refusal.
        if (IngestAllowedExtensions.Contains(ext))
            return null;

        return $"{ext} 不进知识库（这里只收文献与文档：{IngestAllowedHint}）。源码与数据文件请在会话里直接指定路径阅读，不必入库。";
    }

    /// <summary>
    /// 绝不进扫描范围的子目录名（按名字匹配，与层级无关）。
    /// 依赖、缓存、构建产物与工具链目录里成千上万的文件会把文献挤出检索结果。
    /// 这份名单与白名单正交；修改它不会改变 <see cref="IngestWhitelistFingerprint"/>。
    /// </summary>
    public static readonly HashSet<string> SkippedDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // 依赖/缓存/构建产物
        "node_modules", "bower_components", "__pycache__", ".venv", "venv", ".tox",
        // 版本控制、编辑器/IDE
        ".git", ".svn", ".hg", ".vs", ".idea", ".vscode",
        // 构建工具产物
        ".gradle", ".m2", "obj", "bin", "build", "build-cache", "dist", "target", "out",
        // Android SDK
        "platform-tools", "build-tools", "cmdline-tools", "ndk-bundle", "emulator", "extras", "sys-images", "patcher",
    };
}
