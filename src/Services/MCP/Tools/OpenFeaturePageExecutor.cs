/*
 * Lets the model ask for navigation to an app page. It checks the feature ID against
 * ToolRegistry.FeaturePages, queues an open_feature action card for that ID, and returns text
 * telling the user to click the button, so the page is not opened directly.
 */
using AcademicPaperAssistant.Services.Agent;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// AI 可调用的应用页面导航工具
/// </summary>
public class OpenFeaturePageExecutor : IToolExecutor
{
    public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var feature = parameters.TryGetValue("feature", out var f) ? f?.ToString() : null;
        if (string.IsNullOrEmpty(feature))
        {
            return new ToolCallResult { Success = false, Message = "请指定要打开的功能页面（feature 参数）" };
        }

        // Unknown IDs get the full list of valid keys in the error, so the model can retry with a
        // correct value.
        if (!ToolRegistry.FeaturePages.TryGetValue(feature, out var page))
        {
            return new ToolCallResult
            {
                Success = false,
                Message = $"未知的功能页面: {feature}，可用值: {string.Join(", ", ToolRegistry.FeaturePages.Keys)}"
            };
        }

        EmbeddedActionCardCollector.Add(
            $"📂 {page.Name}",
            $"打开 {page.Name}",
            "open_feature",
            feature,
            "📂", "accent");

        return new ToolCallResult
        {
            Success = true,
            Message = $"需要使用 **{page.Name}** 功能，请在下方点击按钮打开页面进行操作。"
        };
    }
}
