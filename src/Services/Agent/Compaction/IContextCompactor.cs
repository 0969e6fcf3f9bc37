/*
 * Defines the one operation every context compactor provides: turning a compaction request into a
 * result asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>上下文压缩器（规则、摘要、AI 三种实现）。</summary>
public interface IContextCompactor
{
    Task<CompactionResult> CompactAsync(CompactionRequest request, CancellationToken ct);
}
