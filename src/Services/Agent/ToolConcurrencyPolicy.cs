/*
 * Decides whether an agent tool may run alongside other tools. A name is trimmed and stripped of a
 * leading "tool_" prefix, then looked up case-insensitively in a fixed allow-list. Empty names,
 * unknown names and a few dispatcher names are exclusive. Parallel running stays on unless an
 * environment variable is set to "0".
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>工具并发策略。</summary>
    public static class ToolConcurrencyPolicy
    {
        /// <summary>可并行化的工具名（无 tool_ 前缀形式）。</summary>
        private static readonly HashSet<string> ParallelSafeTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "fs_read", "fs_ls", "fs_glob", "fs_grep",
            "search_kb", "kb_search", "get_item", "list_category",
            "get_related_items", "find_path", "recall_memory",
            "list_memory", "get_stats", "open_wiki_page", "web_fetch"
        };

        /// <summary>环境开关。</summary>
        public static bool ParallelEnabled =>
            !string.Equals(
                Environment.GetEnvironmentVariable("LWT_PARALLEL_TOOLS"),
                "0",
                StringComparison.OrdinalIgnoreCase);

        public static ToolConcurrency Classify(string toolName)
        {
            var normalized = Normalize(toolName);
            // Null, empty or whitespace names normalize to "" and are never run in parallel.
            if (normalized.Length == 0)
                return ToolConcurrency.Exclusive;

            // This pattern match is case-sensitive, unlike the set lookup below.
            if (normalized is "tool_call" or "mcp" or "agent" or "agent_parallel")
                return ToolConcurrency.Exclusive;

            if (ParallelSafeTools.Contains(normalized))
                return ToolConcurrency.ParallelSafe;

            return ToolConcurrency.Exclusive;
        }

        /// <summary>
        /// Read-only means exactly membership in the allow-list, e.g. "tool_fs_read" becomes
        /// "fs_read" and returns true.
        /// </summary>
        public static bool IsReadOnly(string toolName) =>
            Classify(toolName) == ToolConcurrency.ParallelSafe;

        private static string Normalize(string toolName)
        {
            if (string.IsNullOrWhiteSpace(toolName))
                return "";

            var trimmed = toolName.Trim();
            // Example: " TOOL_fs_grep " trims to "TOOL_fs_grep", matches the prefix ignoring case,
            // and [5..] yields "fs_grep".
            if (trimmed.StartsWith("tool_", StringComparison.OrdinalIgnoreCase))
                return trimmed[5..];

            return trimmed;
        }
    }
}
