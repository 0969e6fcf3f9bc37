/*
 * Picks which tools are offered for a user message. DetectScene maps the message text to a scene
 * category by keyword. IsVisibleInScene then filters each tool by the category and tier it gets
 * from GetClassification, which reads the descriptor catalog and falls back to name prefixes.
 */
namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 场景工具集裁剪配置。
/// Core 等级工具常驻，不受场景影响；其他工具根据用户消息场景动态裁剪。
/// </summary>
public static class ToolExposureConfig
{
    /// <summary>工具分类和等级（从工具描述器获取，保留对外接口）</summary>
    public static (ToolCategory Category, ToolTier Tier) GetClassification(string toolName)
    {
        // 优先从工具描述器获取
        var descriptor = ToolDescriptorCatalog.TryGet(toolName);
        // The prefix fallbacks below apply only to names the catalog does not know, and each
        // returns Advanced, so the Core and System tiers can come only from the catalog.
        if (descriptor is not null)
            return (descriptor.Category, descriptor.Tier);

        // 兜底：前缀匹配（保证向后兼容）
        if (toolName.StartsWith("scholar_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Writing, ToolTier.Advanced);
        if (toolName.StartsWith("stats_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Writing, ToolTier.Advanced);
        if (toolName.StartsWith("msword_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Format, ToolTier.Advanced);
        // Matching ignores case, so "PLT_bar" yields Diagram/Advanced.
        if (toolName.StartsWith("plt_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Diagram, ToolTier.Advanced);
        if (toolName.StartsWith("fr_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Diagram, ToolTier.Advanced);
        if (toolName.StartsWith("diagram_", StringComparison.OrdinalIgnoreCase))
            return (ToolCategory.Diagram, ToolTier.Advanced);

        // Unknown names become General, which IsVisibleInScene shows in every scene.
        return (ToolCategory.General, ToolTier.Advanced);
    }

    /// <summary>
    /// 判断工具在某一场景下是否可见。
    /// 规则：
    ///   Core 等级 → 始终可见
    ///   System 等级 → 只在系统场景下可见
    ///   其他工具 → 分类为 General 或与场景匹配时可见
    /// </summary>
    public static bool IsVisibleInScene(string toolName, ToolCategory scene)
    {
        // Example: "msword_export", absent from the catalog, gives Format/Advanced, so it is
        // hidden in the Diagram scene and shown in the Format scene.
        var (category, tier) = GetClassification(toolName);

        // 核心工具始终可见
        if (tier == ToolTier.Core)
            return true;

        // 系统工具只在系统场景下可见
        if (tier == ToolTier.System)
            return scene == ToolCategory.System;

        // 分类匹配，或工具分类为 General → 允许
        return category == ToolCategory.General || category == scene;
    }

    /// <summary>根据用户消息检测场景</summary>
    public static ToolCategory? DetectScene(string userMessage)
    {
        // Keyword groups are checked in order and the first match wins, so "用python画图" gives
        // System because "python" is tested before the diagram words.
        if (string.IsNullOrWhiteSpace(userMessage)) return null;

        // 系统/环境场景检测
        if (ContainsAny(userMessage, "检查环境", "环境检查", "mcp服务", "安装环境", "代理", "定时任务", "schedule", "python", "node.js", "nodejs", "运行时", "服务状态"))
            return ToolCategory.System;

        // 绘图场景检测
        if (ContainsAny(userMessage, "画图", "图表", "流程图", "架构图", "uml", "思维导图", "drawio", "draw.io", "diagram", "甘特图", "序列图", "类图", "柱状图", "折线图", "饼图", "散点图", "热力图"))
            return ToolCategory.Diagram;

        // 格式/文档转换场景检测
        if (ContainsAny(userMessage, "转word", "导出word", "markdown转", "排版", "公式", "表格转换", "翻译", "格式", "docx", "模板", "字体", "段落", "页边距"))
            return ToolCategory.Format;

        // 评审场景
        if (ContainsAny(userMessage, "评审", "审稿", "答辩", "review"))
            return ToolCategory.Review;

        // 写作场景
        if (ContainsAny(userMessage, "选题", "文献综述", "引用", "参考文献", "去ai", "降重", "写论文", "开题", "citation", "论文写作"))
            return ToolCategory.Writing;

        // Null is returned when no keyword of any group matches.
        return null;
    }

    private static bool ContainsAny(string text, params string[] keywords)
    {
        foreach (var kw in keywords)
        {
            // This is a substring test, so keywords also match inside longer words. Ignoring case
            // only affects Latin keywords such as "UML" or "docx".
            if (text.Contains(kw, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
