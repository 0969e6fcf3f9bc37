/*
 * Holds the result of probing the reranking model; Describe gives one line with vocabulary size
 * and model size in megabytes (bytes divided by 1048576) when available, otherwise the error text.
 */
namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>重排模型探针结果。</summary>
    public sealed record RerankStatus(bool Available, string Error, string ModelDir,
        long ModelFileBytes, int VocabSize, int NormMapSize, int IntraOpThreads)
    {
        public string Describe() => Available
            ? string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "重排模型就绪（{0}）：词表 {1:,0}、模型 {2:N0} MB",
                "bge-reranker-base", VocabSize, ModelFileBytes / 1048576.0)
            : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "重排模型不可用：{0}", Error);
    }
}
