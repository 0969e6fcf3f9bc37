/*
 * Defines how an agent pauses to ask the user a question, open a single review page, or open a
 * batch review of pending diagrams. The three delegate types share the signatures of the three
 * interface methods. CurrentState and IsBusy expose whether an exchange is under way.
 */
namespace AcademicPaperAssistant.Services.Agent.Interaction;

public enum InteractionState
{
    Idle,
    WaitingForAnswer,
    WaitingForReview
}

/// <summary>提问形式（以小写名称传给聊天页）。</summary>
public enum QuestionType
{
    TextInput,
    Confirm,
    Choice,
    SingleChoice
}

public enum ReviewPageType
{
    MarkdownPreview,
    Drawio,
    FormatTemplate,
    DocumentStructure
}

public delegate Task<QuestionResult> AskQuestionHandler(QuestionRequest request);
public delegate Task<ReviewPageResult> OpenReviewPageHandler(ReviewPageRequest request);
public delegate Task<BatchReviewPageResult> OpenBatchReviewHandler(List<PendingDiagramEntry> entries);

/// <summary>Agent 与用户之间的提问/审核交互。</summary>
public interface IInteractionHandler
{
    InteractionState CurrentState { get; }
    bool IsBusy { get; }
    Task<QuestionResult> AskQuestionAsync(QuestionRequest request);
    Task<ReviewPageResult> OpenReviewPageAsync(ReviewPageRequest request);
    Task<BatchReviewPageResult> OpenBatchReviewPageAsync(List<PendingDiagramEntry> entries);
}
