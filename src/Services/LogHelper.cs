namespace AcademicPaperAssistant.Services
{
    /// <summary>按「类别 + 消息」记日志，写入 <see cref="LoggerService"/>。</summary>
    public static class LogHelper
    {
        public static void Info(string category, string message) => LoggerService.Log(category, message, LogLevel.Info);
        public static void Warn(string category, string message) => LoggerService.Log(category, message, LogLevel.Warning);
        public static void Debug(string category, string message) => LoggerService.Debug($"[{category}] {message}");
    }
}
