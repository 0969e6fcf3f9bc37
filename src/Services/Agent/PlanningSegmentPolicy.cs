namespace AcademicPaperAssistant.Services.Agent;

/// <summary>tool-round 增量推送的丢弃阈值（PlanDesign §4.10.1）。</summary>
public static class PlanningSegmentPolicy
{
    /// <summary>单轮规划段上限——超此值视为模型把答案写在工具调用前，丢弃不上屏。</summary>
    public const int MaxDisplayedChars = 600;

    /// <summary>短规划段（≤ 阈值）全展示；超阈值且带 tool_calls 的轮才丢弃。</summary>
    public static bool ShouldDiscard(bool hasToolCalls, int segmentChars) =>
        hasToolCalls && segmentChars > MaxDisplayedChars;
}
