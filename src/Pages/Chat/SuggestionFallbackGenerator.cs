/*
 * Builds up to two fallback follow-up suggestions, each a label and a prompt text, for a reply
 * that has no suggestions block. ResponseHasSuggestions is the check that tells a caller whether
 * the fallback is needed. Generate then looks at the turn's successful tool calls, the reply
 * length and the project name. Its rules run in a fixed priority order, so earlier rules win the
 * two slots.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Pages.Chat;

/// <summary>
/// 回复里没有 ```suggestions 块时，按本轮做过的事给出 1-2 条后续建议（标签, 填入输入框的文本）。
/// </summary>
public static class SuggestionFallbackGenerator
{
    /// <summary>
    /// This is a case-insensitive substring test for the fence marker, so a null or empty reply
    /// counts as having no suggestions.
    /// </summary>
    public static bool ResponseHasSuggestions(string? response)
        => !string.IsNullOrEmpty(response) && response.Contains("```suggestions", StringComparison.OrdinalIgnoreCase);

    public static List<(string, string)> Generate(TurnResult? result, string? response, string? projectName)
    {
        var list = new List<(string, string)>();
        // Failed tool calls are dropped, so a failed write or search never produces a suggestion.
        // A null result or a null record list gives an empty list.
        var records = result?.ToolCallRecords?.Where(r => !r.IsError).ToList() ?? new List<ToolCallRecord>();

        // Only the first usable path from the file-writing tools is kept, in call order.
        // ExtractPath returns null for input it cannot read, and FirstOrDefault skips those and
        // blank paths.
        var written = records
            .Where(r => r.ToolName is "fs_write" or "fs_edit" or "fs_section" or "docx_edit" or "markdown_to_word" or "tool_markdown_to_word")
            .Select(r => ExtractPath(r.Input))
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (written != null)
        {
            var name = Path.GetFileName(written);
            // A .docx output gets a format-check prompt, and any other file gets a prompt to keep
            // improving it.
            list.Add(written.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)
                ? ("检查格式", $"检查 {name} 的格式是否符合论文规范")
                : ("继续完善", $"继续完善 {name}，补充不足的部分"));
        }

        // Any successful tool whose name contains "search", in any case, qualifies.
        if (records.Any(r => r.ToolName.Contains("search", StringComparison.OrdinalIgnoreCase)))
            list.Add(("整理文献", "把刚才检索到的文献整理成带引用的综述段落"));

        // A reply longer than 800 characters gets a summarize suggestion only if a slot is still
        // free. For example, a write plus a search already fills both slots.
        if (list.Count < 2 && (response?.Length ?? 0) > 800)
            list.Add(("提炼要点", "把上面的回答提炼成 3-5 条要点"));

        // The project summary is the last resort: it is added only when no other rule fired and at
        // least one tool call succeeded.
        if (list.Count == 0 && !string.IsNullOrWhiteSpace(projectName) && records.Count > 0)
            list.Add(("项目进展", $"总结项目「{projectName}」目前的进展和下一步"));

        return list.Take(2).ToList();
    }

    /// <summary>
    /// Returns the first string-valued property among filepath, path, output and outputPath, in
    /// that order. Malformed JSON, a missing key or a non-string value yields null.
    /// </summary>
    private static string? ExtractPath(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return null;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(input);
            foreach (var key in new[] { "filepath", "path", "output", "outputPath" })
                if (doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                    return v.GetString();
        }
        catch (System.Text.Json.JsonException) { }
        return null;
    }
}
