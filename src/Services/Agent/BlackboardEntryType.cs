/*
 * Lists the kinds of entry recorded on the shared agent blackboard.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>黑板条目类型。</summary>
public enum BlackboardEntryType
{
    Finding,
    Result,
    Task,
    Error
}
