/*
 * Decides how a research-tree subdirectory is styled: reserved names come from
 * ProjectTools.IsExcludedDirName, projects from the caller's registered set, and all others are
 * plain. The answer is an Info record bundling colour, weight, tooltip and badge.
 */
using System.Collections.Generic;
using AcademicPaperAssistant.Services.Agent.Tools;

namespace AcademicPaperAssistant.Pages;

/// <summary>
/// 研究文件树里「已登记项目 vs 未登记普通目录」的纯样式判定（无 UI 依赖）。
/// </summary>
internal static class ProjectTreeStyle
{
    /// <summary>项目目录样式。</summary>
    internal const string ProjectBrush = "#6B5CE7";

    /// <summary>普通子目录样式。</summary>
    internal const string PlainBrush = "#666";

    /// <summary>项目徽记。</summary>
    internal const string ProjectBadge = "项目";

    /// <param name="dirName">子目录名（不带路径前缀）。</param>
    /// <param name="registered">已登记项目名集合；无登记数据的场景可传 <c>null</c>。</param>
    internal static Info Of(string dirName, ISet<string>? registered)
    {
        var reserved = ProjectTools.IsExcludedDirName(dirName);
        // 登记集合由调用端按其平台口径构建，这里不再二次折叠。
        var isProject = !reserved && registered is not null && registered.Contains(dirName);
        var tooltip = reserved
            ? "系统保留目录（_temp=临时产出，不参与项目管理）"
            : (isProject ? "已登记项目" : "未登记为项目——Agent 写入不会以此为基准（右键可登记为项目）");
        return new Info(IsProject: isProject, IsReserved: reserved, Brush: isProject ? ProjectBrush : PlainBrush,
                        SemiBold: isProject, Tooltip: tooltip, Badge: isProject ? ProjectBadge : null);
    }

    /// <summary>
    /// Badge is null for every non-project directory.
    /// </summary>
    internal readonly record struct Info(bool IsProject, bool IsReserved, string Brush, bool SemiBold,
                                         string Tooltip, string? Badge);
}
