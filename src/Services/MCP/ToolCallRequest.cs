/*
 * Argument shapes with lowercase property names: a tool name with a parameter map, and markdown
 * text with an output path and title.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services.MCP
{
    public class ToolCallArgs
    {
        public string tool { get; set; }

        public Dictionary<string, object> parameters { get; set; }
    }

    public class MarkdownToWordArgs
    {
        public string markdown { get; set; }

        public string outputPath { get; set; }

        public string title { get; set; }
    }
}
