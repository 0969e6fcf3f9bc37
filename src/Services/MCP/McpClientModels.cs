/*
 * Declares the transport and status enums for external MCP clients, plus Truncate: with max 4, a
 * ten-character string becomes its first four characters followed by "...".
 */
namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>外部 MCP 客户端的传输方式</summary>
    public enum McpTransportType
    {
        Stdio,
        Sse,
        Http
    }

    /// <summary>外部 MCP 客户端状态</summary>
    public enum McpClientStatus
    {
        Stopped,
        Starting,
        Running,
        Error
    }
}

namespace AcademicPaperAssistant.Services.MCP
{
    internal static class McpStringExtensions
    {
        /// <summary>超过 max 个字符时截断并加省略号</summary>
        public static string Truncate(this string s, int max) => s.Length <= max ? s : s.Substring(0, max) + "...";
    }
}
