/*
 * Defines the knowledge-base records and the types around them. These are KnowledgeItem, the
 * relations between items, external references parsed from reference lists with their citation
 * edges, and the rows returned by chunk semantic search. Besides plain data, the types supply
 * small derived values: a lazily computed content hash, display labels for tags, the other end of
 * a relation and a fallback display title. Properties marked JsonIgnore are runtime state and are
 * left out of JSON.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 知识条目
    /// </summary>
    public class KnowledgeItem
    {
        /// <summary>
        /// Backs ContentHash; null means the hash has not been computed or assigned yet.
        /// </summary>
        private string? _contentHash;

        public long Id { get; set; }
        public string Title { get; set; } = "";
        public KnowledgeType Type { get; set; } = KnowledgeType.Concept;
        public string Content { get; set; } = "";
        public string Authors { get; set; } = "";
        public string Source { get; set; } = "";
        public string Year { get; set; } = "";
        public string Tags { get; set; } = "";
        public string Summary { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string FilePath { get; set; } = "";

        // --- 学科领域树：CategoryPath 存完整路径（空 = 未分类）---
        public string CategoryPath { get; set; } = "";

        // --- 文献专属字段（仅 literature 类条目使用）---
        public string Doi { get; set; } = "";
        public string Journal { get; set; } = "";
        public string VolumePages { get; set; } = "";
        public string ArxivId { get; set; } = "";
        public string ReadingStatus { get; set; } = "unread";
        public string CitationKey { get; set; } = "";
        public string AbstractText { get; set; } = "";
        public string Url { get; set; } = "";

        /// <summary>文献元数据（JSON）。</summary>
        public string LiteratureMetaJson { get; set; } = "";

        /// <summary>Wiki 摘要状态：pending/running/failed</summary>
        [JsonIgnore]
        public string SummaryStatus { get; set; } = "";

        /// <summary>入库质量门状态</summary>
        [JsonIgnore]
        public string QualityStatus { get; set; } = "";  // pending/passed/failed

        /// <summary>质量门失败原因（前端显示）</summary>
        [JsonIgnore]
        public string QualityReason { get; set; } = "";

        /// <summary>访问锚定：true 表示已锚定</summary>
        public bool IsAnchored { get; set; } = false;

        /// <summary>所属知识范围 ID</summary>
        public long ScopeId { get; set; }

        /// <summary>内容哈希缓存，缺失时按当前内容即时计算。</summary>
        [JsonIgnore]
        public string ContentHash
        {
            get
            {
                // The hash is computed on the first read and then kept, so later edits to Content
                // do not change it unless ContentHash is assigned again. Whitespace-only or empty
                // Content is not cached: it returns "" and is retried on each read.
                if (_contentHash == null && !string.IsNullOrWhiteSpace(Content))
                {
                    _contentHash = KnowledgeDbHelper.ComputeContentHash(Content);
                }
                return _contentHash ?? "";
            }
            // Any assigned value, including "", replaces the cache; an assigned "" is returned as
            // is and never recomputed.
            set => _contentHash = value;
        }

        /// <summary>向量缓存</summary>
        public byte[]? Embedding { get; set; }

        /// <summary>Embedding 模型标识</summary>
        public string? EmbeddingModel { get; set; }

        /// <summary>第一层「类别」，独立于 KnowledgeType（第二层呈现标签）。</summary>
        public KnowledgeItemKind ItemKind { get; set; }

        /// <summary>星级 0（未评）~5。</summary>
        public int Rating { get; set; } = 0;

        /// <summary>最近访问时间，null = 从未访问过。</summary>
        public DateTime? AccessedAt { get; set; }

        /// <summary>主来源 ID。</summary>
        public long PrimarySourceId { get; set; }

        // --- UI 只读计算属性 ---

        /// <summary>阅读状态中文标签（UI 显示用）。</summary>
        public string ReadingStatusLabel => ReadingStatus switch
        {
            "read" => "已读",
            "reading" => "在读",
            _ => "未读"
        };

        /// <summary>星级标签（UI 显示用）。</summary>
        public string RatingLabel => Rating > 0 ? new string('★', Math.Clamp(Rating, 0, 5)) : "—";

        /// <summary>标签列表（UI 显示用，解析 JSON TEXT）。</summary>
        public string TagsDisplay
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Tags)) return "";
                try
                {
                    // Tags must be a JSON string array. Example: ["nlp","survey"] shows as "nlp,
                    // survey". Plain text such as nlp, or an array holding non-strings, throws and
                    // shows as empty.
                    var arr = JsonSerializer.Deserialize<string[]>(Tags);
                    return arr == null ? "" : string.Join(", ", arr);
                }
                catch { return ""; }
            }
        }
    }

    /// <summary>
    /// 实体关系
    /// </summary>
    public class KnowledgeRelation
    {
        public long Id { get; set; }
        public string RelationType { get; set; } = "";
        /// <summary>
        /// OtherId, OtherTitle and IsOutgoing compare only against SourceId. Example, for a
        /// relation 3→7: OtherId(3) is 7 and OtherId(7) is 3, while OtherId(9) also gives 3,
        /// because any id other than the source counts as the target.
        /// </summary>
        public long SourceId { get; set; }
        public long TargetId { get; set; }
        public string Origin { get; set; } = "";
        public double? Confidence { get; set; }
        public string SourceTitle { get; set; } = "";
        public string TargetTitle { get; set; } = "";

        /// <summary>图遍历用：获取与指定 ID 关联的另一侧条目 ID。</summary>
        public long OtherId(long itemId) => SourceId == itemId ? TargetId : SourceId;

        /// <summary>获取与指定 ID 关联的另一侧标题。</summary>
        public string OtherTitle(long itemId) => SourceId == itemId ? TargetTitle : SourceTitle;

        /// <summary>判断关系方向：true 表示从 itemId 出发。</summary>
        public bool IsOutgoing(long itemId) => SourceId == itemId;
    }

    /// <summary>
    /// 外部引用（章节"参考文献"解析出的、未必入 KB 的引用）
    /// </summary>
    public class ExternalReference
    {
        public long Id { get; set; }
        public string MatchKey { get; set; } = "";
        public string Doi { get; set; } = "";
        public string Title { get; set; } = "";
        public string Authors { get; set; } = "";
        public string Year { get; set; } = "";
        public string Journal { get; set; } = "";
        public string RawText { get; set; } = "";

        /// <summary>UI 展示用标题（无标题时退到 DOI / 原文首 60 字）。</summary>
        public string DisplayTitle
        {
            // Whitespace-only Title and Doi are skipped. Example: a RawText of 75 characters after
            // trimming shows its first 60 plus "…", while one of exactly 60 shows whole.
            get
            {
                if (!string.IsNullOrWhiteSpace(Title)) return Title;
                if (!string.IsNullOrWhiteSpace(Doi)) return Doi;
                var t = RawText.Trim();
                return t.Length > 60 ? t.Substring(0, 60) + "…" : t;
            }
        }
    }

    /// <summary>
    /// 一条外部引用边（某来源条目 → 某外部引用 + 置信度）
    /// </summary>
    public class ExternalCitationEdge
    {
        public long Id { get; set; }
        public long SourceItemId { get; set; }
        public long ExternalId { get; set; }
        public double Confidence { get; set; }
        public string Evidence { get; set; } = "";
        public string Origin { get; set; } = "";
        /// <summary>
        /// Defaults to an empty ExternalReference rather than null, so Reference.DisplayTitle can
        /// be read directly and returns "".
        /// </summary>
        public ExternalReference Reference { get; set; } = new ExternalReference();
        public string SourceItemTitle { get; set; } = "";
    }

    /// <summary>
    /// 文献 chunk 语义检索结果（分数值越大越相关）
    /// </summary>
    public class ChunkSearchResult
    {
        public long ItemId { get; set; }
        public long WikiPageId { get; set; }
        public string WikiKind { get; set; } = "";
        public long ScopeId { get; set; }
        public string Title { get; set; } = "";
        public long ChunkId { get; set; }
        /// <summary>
        /// ChunkIndex, CharStart and CharEnd default to -1, so a real 0 can be told apart from a
        /// value never assigned.
        /// </summary>
        public int ChunkIndex { get; set; } = -1;
        public int CharStart { get; set; } = -1;
        public int CharEnd { get; set; } = -1;
        public int? PageStart { get; set; }
        public int? PageEnd { get; set; }
        /// <summary>chunk 正文</summary>
        public string ChunkContent { get; set; } = "";
        /// <summary>命中片段原文（UI 展示用）</summary>
        public string MatchedContent { get; set; } = "";
        /// <summary>展示用：所属范围路径</summary>
        public string CategoryPath { get; set; } = "";
        public string Authors { get; set; } = "";
        public string Year { get; set; } = "";
        public float Score { get; set; }
    }
}
