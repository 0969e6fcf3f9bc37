/*
 * Defines the phases of a wiki compilation and a mutable status object for reporting progress. The
 * status holds the current phase, a message, page counters and the time and error of the last run.
 */
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// Wiki 编译阶段
/// </summary>
public enum WikiCompilePhase
{
    Idle,
    Starting,
    CompilingCategories,
    CompilingConcepts,
    CrossLinking,
    GeneratingIndex,
    Complete,
    Error
}

/// <summary>
/// Wiki 编译状态信息
/// </summary>
public class WikiCompileStatus
{
    /// <summary>尚未编译时的状态。</summary>
    public static WikiCompileStatus Idle => new();

    /// <summary>
    /// Idle is the first enum member and therefore the default, so a new status starts idle with
    /// zero page counts.
    /// </summary>
    public WikiCompilePhase Phase { get; set; }
    public string? Message { get; set; }
    public int CompletedPages { get; set; }
    public int TotalPages { get; set; }
    public DateTime? LastCompileTime { get; set; }
    public string? LastError { get; set; }
}
