/*
 * Holds an optional, externally assigned delegate that takes a query and candidate texts and
 * returns a success flag with an embedding.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 记忆嵌入重排钩子：由外部注入，接收查询与召回候选文本，
/// 返回（是否成功，嵌入向量）。
/// </summary>
public static class MemoryRerankHook
{
    public static Func<string, IReadOnlyList<string>, (bool ok, float[] embedding)>? Rerank { get; set; }
}
