/*
 * Reports export events to the backend's logs/usage endpoint as an action key plus a readable
 * detail string, and skips the call entirely when no user is logged in.
 */
namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 功能使用统计：导出完成后即发即弃地上报到后端 logs/usage（未登录不上报，失败静默）。
    /// </summary>
    public static class UsageLogService
    {
        public static Task RecordWordFormatExportAsync(string fileName)
            => RecordAsync("word_format_export", $"Word 排版导出: {fileName}");

        public static Task RecordMarkdownExportAsync(string fileName, int charCount)
            => RecordAsync("markdown_export", $"Markdown 导出 Word: {fileName}，{charCount} 字符");

        /// <summary>
        /// Both public methods funnel through here, so the login check guards every report.
        /// </summary>
        private static async Task RecordAsync(string action, string details)
        {
            if (!BackendApiClient.IsLoggedIn()) return;
            await BackendApiClient.PostFireAndForgetAsync("logs/usage", new { action, details }, true);
        }
    }
}
