/*
 * Holds one external tool's name, description and JSON input schema as plain settable properties.
 */
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP;

/// <summary>
/// 外部工具定义
/// </summary>
public class McpExternalTool
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public JsonElement InputSchema { get; set; }
}
