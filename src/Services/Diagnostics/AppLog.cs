/*
 * Thin static wrappers that send diagnostic messages to LoggerService at a fixed level each. Info
 * and Warn pass an empty second argument, Exception forwards its context to LogError, and Trace
 * goes to Debug.
 */
namespace AcademicPaperAssistant.Services.Diagnostics
{
    /// <summary>服务内部的诊断日志（事件名 + 说明），写入 <see cref="LoggerService"/>。</summary>
    public static class AppLog
    {
        public static void Info(string message) => LoggerService.Log(message, "", LogLevel.Info);
        public static void Warn(string message) => LoggerService.Log(message, "", LogLevel.Warning);
        public static void Exception(string context, Exception ex) => LoggerService.LogError(context, ex);
        public static void Trace(string message) => LoggerService.Debug(message);
    }
}
