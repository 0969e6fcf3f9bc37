/*
 * Maps a policy string to one of two fixed chunking presets. Paper and general share child size
 * and overlap but differ in parent size and in the cap on children.
 */
using System;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 子块切分策略。
/// 子块尺寸不必等于父块尺寸：精细检索用较小的子块，召回更准。
/// </summary>
public static class KnowledgeChunkPolicy
{
    public const string Paper = "paper";
    public const string General = "general";

    public record Settings(int ChildSize, int Overlap, int ParentSize, int MaxChildren);

    public static readonly Settings PaperSettings = new(500, 50, 1800, 200);
    public static readonly Settings GeneralSettings = new(500, 50, 1200, 50);

    // 两种策略中较大的子块数上限 × 500：超过它说明切分结果必然不完整
    public static int EstimatedTruncationChars => Math.Max(PaperSettings.MaxChildren, GeneralSettings.MaxChildren) * 500;

    /// <summary>
    /// Only the exact, case-sensitive "paper" selects the paper preset. Null, empty or any other
    /// value falls back to general.
    /// </summary>
    public static Settings Resolve(string policy) => policy == Paper ? PaperSettings : GeneralSettings;
}
