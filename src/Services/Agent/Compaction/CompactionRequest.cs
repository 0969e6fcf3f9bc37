using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 压缩请求。
/// </summary>
public sealed class CompactionRequest
{
    public string SessionId { get; init; } = "";
    /// <summary>
    /// Copied onto the result and written to the ledger's trigger column.
    /// </summary>
    public string Trigger { get; init; } = "pressure";
    public int TokenBudget { get; init; }
    public int KeepTokens { get; init; }
    /// <summary>
    /// Added on top of every message-token estimate.
    /// </summary>
    public int ToolTokens { get; init; }
    public List<ToolDefinition>? Tools { get; init; }
    public int ContextWindow { get; init; }
    /// <summary>
    /// AiCompactor raises values below 1 to 1.
    /// </summary>
    public int PreserveRecent { get; init; } = 6;
    public int MaxSummaryInputChars { get; init; } = 20_000;
    public bool IsResume { get; init; }
    public string SummaryModel { get; init; } = "";
    public List<AiMessage> Messages { get; init; } = new();

    /// <summary>获取待办清单摘要。</summary>
    public Func<string>? TodoSummary { get; init; }

    /// <summary>从工具调用参数中提取被修改的文件路径。</summary>
    public Func<string, string?>? WriteOpExtractor { get; init; }

    /// <summary>从工具调用参数中收集涉及的文件路径。</summary>
    public Action<string, HashSet<string>>? FilePathExtractor { get; init; }

    /// <summary>调用 AI 生成摘要。</summary>
    public Func<AiRequest, CancellationToken, Task<AiResponse>>? AiCall { get; init; }

    /// <summary>保存续接记忆到磁盘。</summary>
    public Action<string>? SaveContinuationMemory { get; init; }
}
