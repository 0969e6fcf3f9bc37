/*
 * One prompt section, whose token count is re-estimated from Text on every read.
 */
namespace AcademicPaperAssistant.Services.Agent;

public sealed record PromptSection(
    string Id, PromptScope Scope, int Priority, int TokenBudget, string Text, bool Required = true)
{
    public int EstimatedTokens => ContextTokenEstimator.EstimateText(Text);
}
