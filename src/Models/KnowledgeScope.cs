/*
 * Holds one knowledge scope's settings. A new scope defaults to the "general" chunk policy, 5
 * results, graph and rerank off, and sort position 0.
 */
namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 知识库范围：唯一 Key + 显示名 + chunk 策略/TopK/开关。
    /// </summary>
    public class KnowledgeScope
    {
        public long Id { get; set; } = 0;
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string ChunkPolicy { get; set; } = "general";
        public int TopK { get; set; } = 5;
        public bool GraphEnabled { get; set; } = false;
        public bool RerankEnabled { get; set; }
        public int SortOrder { get; set; } = 0;
    }
}
