/*
 * Derives compaction threshold, retain and resume token counts. An explicit positive value wins;
 * otherwise a fixed share of a known window is used with a floor; otherwise a capped fallback
 * applies.
 */
namespace AcademicPaperAssistant.Services.Agent.Compaction;

/// <summary>
/// 压缩策略：阈值与保留量计算。
/// 核心公式：threshold = window × 0.8，retain = window × 0.16。
/// 占比由代码固定。
/// </summary>
public static class CompactionPolicy
{
    /// <summary>默认压缩阈值占上下文窗口的比例</summary>
    public const double ThresholdRatio = 0.80;

    /// <summary>默认压缩后保留额度占上下文窗口的比例</summary>
    public const double RetainRatio = 0.16;

    /// <summary>阈值和保留量的绝对下限 / 未知窗口时的保守固定值</summary>
    public const int MinimumThreshold = 8_000;
    public const int MinimumRetain = 2_000;
    public const int UnknownWindowThreshold = 32_000;
    public const int UnknownWindowResume = 64_000;

    /// <summary>
    /// A 128000 window gives 102400. A 5000 window gives 4000, raised to the 8000 floor. With no
    /// window, a fallback of 50000 is capped to 32000.
    /// </summary>
    public static int ThresholdTokens(int contextWindow, int explicitTokens, int fallbackThreshold)
    {
        if (explicitTokens > 0) return explicitTokens;
        if (contextWindow > 0)
            return Math.Max(MinimumThreshold, (int)(contextWindow * ThresholdRatio));
        return Math.Min(fallbackThreshold > 0 ? fallbackThreshold : UnknownWindowThreshold,
            UnknownWindowThreshold);
    }

    /// <summary>
    /// A 128000 window gives 20480. With no window and no fallback the result is 15000; this
    /// fallback is not capped.
    /// </summary>
    public static int RetainTokens(int contextWindow, int explicitTokens, int fallbackKeep)
    {
        if (explicitTokens > 0) return explicitTokens;
        if (contextWindow > 0)
            return Math.Max(MinimumRetain, (int)(contextWindow * RetainRatio));
        return fallbackKeep > 0 ? fallbackKeep : 15_000;
    }

    /// <summary>
    /// Resume sits above the threshold: a 128000 window gives max(102401, 117760) = 117760. An
    /// explicit 50000 with no window gives 50001.
    /// </summary>
    public static int ResumeTokens(int contextWindow, int explicitTokens, int fallbackResume)
    {
        if (contextWindow > 0 || explicitTokens > 0)
        {
            var threshold = ThresholdTokens(contextWindow, explicitTokens, fallbackResume);
            var nearFull = contextWindow > 0 ? (int)(contextWindow * 0.92) : threshold + 1;
            return Math.Max(threshold + 1, nearFull);
        }
        return Math.Min(fallbackResume > 0 ? fallbackResume : UnknownWindowResume, UnknownWindowResume);
    }
}
