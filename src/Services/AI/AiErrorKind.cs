/*
 * Declaration only: members take implicit values from zero with Unknown, so reordering them
 * changes their numbers.
 */
namespace AcademicPaperAssistant.Services.AI;

/// <summary>AI 调用失败的类别，由 <see cref="AiErrorPresenter"/> 归类。</summary>
public enum AiErrorKind
{
    Unknown,
    Local,
    Network,
    Timeout,
    RateLimited,
    QuotaOrAuth,
    Overloaded,
    ContextOverflow,
    OutputBudget,
    ModelUnavailable,
    ContentPolicy,
    EmptyResponse,
    Server
}
