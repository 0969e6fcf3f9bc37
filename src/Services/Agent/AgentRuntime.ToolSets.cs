/*
 * Holds case-insensitive sets that sort tool and operation names into groups, and helpers that
 * pull an operation and a file path out of a tool call's JSON arguments. ExtractAnyPath parses a
 * raw argument string and hands the root object to ReadFirstPath, while ReadOperationAndPath reads
 * an already-parsed element. Static fields are shared by every AgentRuntime, except
 * _currentRuntime, whose value follows each async flow separately. PreparedParallelTool carries
 * one call's prepared data for parallel execution.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent;

public partial class AgentRuntime
{
    // 静态字典=会话级：路径 → 最近一次探测时间（路径忽略大小写）。
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _lastCacheProbeAt = new(StringComparer.OrdinalIgnoreCase);
    // ═══ 当前运行时（AsyncLocal，按异步流隔离）═══
    private static readonly AsyncLocal<AgentRuntime> _currentRuntime = new();
    // ═══ Speed: 深度思维工具集合 ═══
    private static readonly HashSet<string> DeepReasoningTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "enter_plan_mode", "todo_write", "paper_review", "academic_review",
        "literature_review", "citation_intelligent", "agent", "agent_parallel",
        "project_create", "defense_simulation", "topic_selection",
        "batch_numbering", "format_plan_create", "format_execute",
        "format_template_generate", "tool_word_format", "tool_markdown_to_word"
    };

    /// <summary>
    /// These are operation names passed inside a tool's arguments, not tool names.
    /// </summary>
    private static readonly HashSet<string> BatchWriteOperations = new(StringComparer.OrdinalIgnoreCase)
    {
        "find_replace", "replace_paragraph", "delete_paragraph", "insert_after",
        "highlight_changes", "batch_format", "format_paragraph", "format_text",
        "replace_table_cell", "insert_image", "header_footer"
    };

    /// <summary>
    /// Every entry here also appears in DeepReasoningTools.
    /// </summary>
    private static readonly HashSet<string> VeryDeepTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "paper_review", "academic_review", "literature_review",
        "defense_simulation"
    };

    // ═══ 工具调用参数提取：operation 与路径（按 filepath/path/input/inputPath 顺序取首个非空）═══
    internal static (string? Op, string? Path) ReadOperationAndPath(JsonElement e)
    {
        // Only a string value counts, so a numeric or missing "operation" yields null.
        string? op = e.TryGetProperty("operation", out var o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
        string? path = null;
        // Keys are tried in this order and the loop stops at the first non-blank string. If every
        // string value is blank, path keeps the last one seen: {"filepath":"  "} returns "  ", not
        // null.
        foreach (var k in new[] { "filepath", "path", "input", "inputPath" })
            if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String) { path = v.GetString(); if (!string.IsNullOrWhiteSpace(path)) break; }
        return (op, path);
    }

    // ═══ 工具调用参数 path 提取（无 operation 键；filepath/path/input/inputPath/source 取首个非空）═══
    internal static string? ReadFirstPath(JsonElement e)
    {
        // Unlike ReadOperationAndPath, this also accepts "source" and never returns a blank string.
        foreach (var k in new[] { "filepath", "path", "input", "inputPath", "source" })
            if (e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String)
            { var s = v.GetString(); if (!string.IsNullOrWhiteSpace(s)) return s; }
        // Reached when no listed key holds a non-blank string.
        return null;
    }

    /// <summary>ReadFirstPath 的字符串入口：解析工具参数 JSON 后取首个路径；非 JSON 返回 null。</summary>
    private static string? ExtractAnyPath(string? argumentsJson)
    {
        // Blank input returns early, before any parsing is attempted.
        if (string.IsNullOrWhiteSpace(argumentsJson)) return null;
        try
        {
            // Only a string leaves this scope, so disposing the document does not affect the
            // result.
            using var doc = JsonDocument.Parse(argumentsJson);
            // TryGetProperty throws on non-object elements, so arrays or bare values such as 42
            // are turned away here.
            return doc.RootElement.ValueKind == JsonValueKind.Object ? ReadFirstPath(doc.RootElement) : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>会写入文件或文档的工具（无 tool_ 前缀形式）。</summary>
    private static readonly HashSet<string> WriteTools = new(StringComparer.OrdinalIgnoreCase)
    {
        "fs_write", "fs_edit", "fs_section", "fs_merge", "fs_mv", "fs_mv_batch", "fs_cp", "fs_mkdir",
        "fs_delete", "doc_convert", "format_convert", "docx_to_md", "style_table", "insert_formula",
        "docx_replace_formulas", "insert_image", "markdown_to_word", "tool_markdown_to_word",
        "format_execute", "export_word", "display_diagram", "edit_diagram"
    };

    /// <summary>并行工具调用的预处理项。</summary>
    private sealed class PreparedParallelTool
    {
        /// <summary>
        /// All members except PreAuthNote are required, so an object initializer must set them when
        /// the item is created.
        /// </summary>
        public required AcademicPaperAssistant.Services.AI.Models.ToolCallData Call { get; init; }
        public required string ToolName { get; init; }
        public required string ToolInput { get; init; }
        public required int BatchIndex { get; init; }
        public required string DisplayName { get; init; }
        public required string DisplayDesc { get; init; }
        public required ToolInvocation Invocation { get; init; }
        /// <summary>
        /// Optional, and null unless set at creation.
        /// </summary>
        public string? PreAuthNote { get; init; }
    }
}
