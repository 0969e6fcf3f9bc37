/*
 * Keeps per-run token totals for budget checks and a rolling estimate of the next request's
 * context size. Record adds each response to the totals, refreshes the last prompt/completion
 * pair, and fires OnWarning once at 80% of the budget. NoteEstimatedPrompt overwrites that pair
 * after compression, and EstimateContextTokens and GetStatus read it back.
 */
using System;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 一轮 Agent 执行的 token 记账：累计用量、预算判断，以及最近一次请求的上下文规模
/// （模型报告的 prompt 用量，或压缩后记下的估算值）。
/// </summary>
public sealed class UsageTracker
{
    /// <summary>累计 token 预算，0 或以下表示不限。</summary>
    public int MaxBudgetTokens { get; set; }

    /// <summary>累计用量首次越过预算 80% 时触发一次。</summary>
    public event Action<string>? OnWarning;

    public int TotalTokens { get; private set; }
    public int TotalPromptTokens { get; private set; }

    private int _lastPromptTokens;
    private int _lastCompletionTokens;
    private bool _warned;

    public bool IsOverBudget => MaxBudgetTokens > 0 && TotalTokens > MaxBudgetTokens;

    /// <summary>记录一次响应的用量（总 token 与其中的 prompt token）。</summary>
    public void Record(int totalTokens, int promptTokens)
    {
        // A non-positive total is ignored entirely, including any prompt count passed with it.
        if (totalTokens <= 0) return;
        TotalTokens += totalTokens;
        TotalPromptTokens += Math.Max(0, promptTokens);
        // Without a prompt count, the previous prompt size stays and the whole total counts as
        // output. For example, a prompt of 3000 followed by Record(500, 0) estimates 3500.
        if (promptTokens > 0)
        {
            _lastPromptTokens = promptTokens;
            _lastCompletionTokens = Math.Max(0, totalTokens - promptTokens);
        }
        else
        {
            _lastCompletionTokens = totalTokens;
        }

        // With a budget of 10000, the warning fires the first time the total reaches 8000, and not
        // again until Reset.
        if (!_warned && MaxBudgetTokens > 0 && TotalTokens >= MaxBudgetTokens * 0.8)
        {
            _warned = true;
            OnWarning?.Invoke($"累计 Token 已用 {TotalTokens}/{MaxBudgetTokens}（{TotalTokens * 100 / MaxBudgetTokens}%）");
        }
    }

    /// <summary>记下一次估算的 prompt 规模（如压缩之后），下一次估算以它为准。</summary>
    public void NoteEstimatedPrompt(int estimatedPromptTokens)
    {
        _lastPromptTokens = Math.Max(0, estimatedPromptTokens);
        _lastCompletionTokens = 0;
    }

    /// <summary>下一次请求的上下文规模估算：上次 prompt 加上次输出（输出会进入历史）。</summary>
    public int EstimateContextTokens() => _lastPromptTokens + _lastCompletionTokens;

    /// <summary>
    /// Reset clears the totals and the warning latch but keeps the last prompt/completion pair, so
    /// the context estimate survives.
    /// </summary>
    public void Reset()
    {
        TotalTokens = 0;
        TotalPromptTokens = 0;
        _warned = false;
    }

    public string GetStatus()
    {
        if (MaxBudgetTokens <= 0)
            return $"Token 用量: {TotalTokens}（上下文约 {EstimateContextTokens()}）";
        // The percentage uses integer division, so 2999/10000 shows 29%.
        return $"Token 用量: {TotalTokens}/{MaxBudgetTokens}（{TotalTokens * 100 / MaxBudgetTokens}%，上下文约 {EstimateContextTokens()}）";
    }
}
