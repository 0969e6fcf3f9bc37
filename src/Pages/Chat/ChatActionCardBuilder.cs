/*
 * Turns one assistant turn into at most eight clickable cards for the chat UI. BuildActionCards
 * first scans the turn's tool call records for written files, plot images and diagrams. It then
 * appends cards the model embedded in the turn and in tool outputs, and finally URLs and existing
 * local paths found in the reply text. One case-insensitive set shared by every pass holds both
 * plain paths and "action|path|label" keys, so whichever pass claims a path first keeps it. A last
 * pass drops open_file cards whose path a tool output already named in backticks, then keeps the
 * first eight.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Pages;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Pages.Chat;

public static class ChatActionCardBuilder
{
    /// <summary>从工具调用记录和助手回复中构建操作卡片列表（≤8 个）。
    /// 先扫描工具调用记录，再追加 LLM 发出的 action_card 和正文中的路径。</summary>
    public static List<object> BuildActionCards(TurnResult turnResult, string response)
    {
        var actions = new List<object>();
        // Holds raw paths and composite card keys together; case-insensitive, so C:\Out\A.png and
        // c:\out\a.png count as one.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var outputReferenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 先收集工具输出里用反引号标出的本地文件路径（用于最后过滤：
        // 路径在此集合中的 open_file 卡片会被跳过）。
        foreach (var tool in turnResult.ToolCallRecords)
        {
            if (tool.IsError || string.IsNullOrEmpty(tool.Output)) continue;
            // Only the first backticked drive-letter path per output is taken, e.g.
            // `D:\out\fig1.png`, and only if that file exists at this moment.
            var m = System.Text.RegularExpressions.Regex.Match(
                tool.Output, @"`([A-Za-z]:[\\/][^\s`]+\.\w{2,7})`");
            if (m.Success && File.Exists(m.Groups[1].Value))
                outputReferenced.Add(m.Groups[1].Value);
        }

        foreach (var tool in turnResult.ToolCallRecords)
        {
            if (tool.IsError) continue;
            // For writer tools the path comes from the call's input JSON, so a bare name such as
            // paper.tex produces no card.
            if (tool.ToolName is "fs_write" or "fs_edit" or "fs_section")
            {
                var writePath = ExtractFilePathFromInput(tool.Input);
                if (!string.IsNullOrEmpty(writePath) && seenFiles.Add(writePath))
                {
                    var fileName = Path.GetFileName(writePath);
                    actions.Add(new { icon = "📝", label = fileName, action = "open_file", path = writePath, title = writePath });
                }
            }
            if (McpToolGate.IsPlotTool(tool.ToolName))
            {
                // PNG is tried before SVG; unlike diagrams, the plot path is not checked against
                // the disk.
                var plotPath = ExtractFilePathFromOutput(tool.Output, ".png")
                            ?? ExtractFilePathFromOutput(tool.Output, ".svg");
                if (!string.IsNullOrEmpty(plotPath) && seenFiles.Add(plotPath))
                {
                    // 如果图表文件名出现在助手正文里，按正常卡片展示；
                    // 否则加 ⚠️ 提醒"生成了但没引用"（常见问题：生成了图但忘了在正文中引用）。
                    var referenced = IsReferencedInResponse(response, plotPath);
                    var prefix = referenced ? "" : "⚠️ ";
                    var suffix = referenced ? plotPath : plotPath + "（正文未引用，请补图注或删除）";
                    actions.Add(new { icon = "🖼", label = prefix + "打开图表 " + Path.GetFileName(plotPath), action = "open_file", path = plotPath, title = suffix, style = referenced ? "" : "warning" });
                }
            }
            // Diagram paths come from free text rather than JSON and must exist on disk, with the
            // same referenced/warning rule as plots.
            if (tool.ToolName is "display_diagram" or "edit_diagram" or "diagram")
            {
                var diagramPath = ExtractDiagramPath(tool.Output);
                if (!string.IsNullOrEmpty(diagramPath) && seenFiles.Add(diagramPath))
                {
                    var referenced = IsReferencedInResponse(response, diagramPath);
                    var prefix = referenced ? "" : "⚠️ ";
                    var suffix = referenced ? diagramPath : diagramPath + "（正文未引用，请补图注或删除）";
                    actions.Add(new { icon = "📐", label = prefix + "打开图表 " + Path.GetFileName(diagramPath), action = "open_file", path = diagramPath, title = suffix, style = referenced ? "" : "warning" });
                }
            }
        }

        // 追加 LLM 发出的 action_card
        foreach (var ac in turnResult.EmbeddedActionCards)
        {
            if (string.IsNullOrEmpty(ac.Label) && string.IsNullOrEmpty(ac.Action)) continue;
            // Open_file cards labelled like run buttons (starting with ▶, or exactly 运行/执行) are
            // dropped; the same rule is applied in ExtractEmbeddedActionCards.
            if (ac.Action == "open_file" && (ac.Label.StartsWith("▶") || ac.Label == "运行" || ac.Label == "执行")) continue;
            // The key combines action, path and label, so one path may appear under different
            // actions or labels, but once claimed here the bare path also blocks later plain
            // open_file cards.
            var key = $"{ac.Action}|{ac.Path}|{ac.Label}";
            if (seenFiles.Add(key))
            {
                // 把路径也加入 seenFiles 防止同一文件再以 open_file 卡片出现。
                if (!string.IsNullOrEmpty(ac.Path)) seenFiles.Add(ac.Path);
                actions.Add(new { icon = ac.Icon, label = ac.Label, action = ac.Action, path = ac.Path, title = ac.Title ?? "", style = ac.Style });
            }
        }

        // 从工具调用输出中提取嵌入的 action_card
        foreach (var tool in turnResult.ToolCallRecords)
        {
            if (tool.IsError) continue;
            ExtractEmbeddedActionCards(tool.Output, actions, seenFiles);
        }

        // 扫描助手正文中的 URL 和本地文件路径
        ExtractFilePathsFromText(response, seenFiles, actions);

        // 二次过滤：路径已在工具输出中被引用的 open_file 卡片跳过
        var filtered = new List<object>();
        foreach (var act in actions)
        {
            try
            {
                // Cards are anonymous objects of different shapes; round-tripping through JSON
                // reads action and path uniformly, and any failure keeps the card unfiltered.
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(act));
                var actionStr = doc.RootElement.TryGetProperty("action", out var a) ? a.GetString() : "";
                var pathStr = doc.RootElement.TryGetProperty("path", out var p) ? p.GetString() ?? "" : "";
                if (actionStr == "open_file" && outputReferenced.Contains(pathStr))
                    continue;
            }
            catch { }
            filtered.Add(act);
        }

        // The cap is applied after filtering, so pass order decides which cards survive:
        // tool-derived cards first, text-scan cards last.
        return filtered.Take(8).ToList();
    }

    /// <summary>
    /// Empty response or path counts as referenced, so no warning appears then. The full file name
    /// is tried first, then the stem: for C:\out\fig_loss.png a reply mentioning "fig_loss"
    /// anywhere, in any case, is enough.
    /// </summary>
    private static bool IsReferencedInResponse(string? response, string path)
    {
        if (string.IsNullOrEmpty(response) || string.IsNullOrEmpty(path)) return true;
        var fileName = Path.GetFileName(path);
        if (!string.IsNullOrEmpty(fileName) && response.Contains(fileName, StringComparison.OrdinalIgnoreCase))
            return true;
        var stem = Path.GetFileNameWithoutExtension(path);
        return !string.IsNullOrEmpty(stem) && response.Contains(stem, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 从图表工具输出文本中提取第一个 drawio / png / svg 路径，
    /// 文件存在时返回该路径，否则返回 null。
    /// </summary>
    private static string? ExtractDiagramPath(string? output)
    {
        if (string.IsNullOrEmpty(output)) return null;
        // The path stops at whitespace, backtick, angle bracket or quote; only the first match is
        // considered and the extension match ignores case.
        var m = Regex.Match(output, @"([A-Za-z]:[\\/][^\s`<>""]+\.(?:drawio|png|svg))", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        var p = m.Groups[1].Value;
        return File.Exists(p) ? p : null;
    }

    /// <summary>从工具调用输入 JSON 中提取 filePath/path/file_path 等参数。
    /// 只返回包含路径分隔符的值，避免把纯文件名（camera.png, paper.tex）误判为路径。</summary>
    public static string? ExtractFilePathFromInput(string inputJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(inputJson);
            // Keys are tried in this order and the first string value containing a separator wins;
            // property lookup is case-sensitive, hence both filepath and filePath. Invalid JSON
            // falls into the catch and yields null.
            foreach (var key in new[] { "filepath", "path", "file_path", "filePath", "filename", "name" })
            {
                if (doc.RootElement.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String)
                {
                    var s = val.GetString();
                    // 只接受包含路径分隔符的值（绝对路径或相对路径）
                    if (!string.IsNullOrEmpty(s) && (s.Contains('\\') || s.Contains('/')))
                        return s;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>从工具输出 JSON 中按扩展名提取文件路径。</summary>
    public static string? ExtractFilePathFromOutput(string? output, string extension)
    {
        try
        {
            // A null output becomes "", which fails to parse and returns null through the catch; a
            // non-object root also lands there.
            using var doc = JsonDocument.Parse(output ?? "");
            foreach (var key in new[] { "pdf_path", "image_path", "output_path", "project_path", "path", "latex" })
            {
                if (doc.RootElement.TryGetProperty(key, out var val) && val.ValueKind == JsonValueKind.String)
                {
                    var s = val.GetString();
                    // Only the ending is checked, e.g. {"image_path":"C:\\a\\p.png"} with ".png"
                    // returns C:\a\p.png whether or not the file exists.
                    if (!string.IsNullOrEmpty(s) && s.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
                        return s;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>从工具输出文本中提取嵌入的 action_card 卡片。</summary>
    private static void ExtractEmbeddedActionCards(string? output, List<object> actions, HashSet<string> seenFiles)
    {
        if (string.IsNullOrEmpty(output)) return;
        try
        {
            // Each match marks the opening brace of a wrapper object; brace counting from there
            // finds its end.
            foreach (Match m in Regex.Matches(output, @"\{""action_card""\s*:\s*\{"))
            {
                var startIdx = m.Index;
                var depth = 0;
                var endIdx = -1;
                for (int i = startIdx; i < output.Length; i++)
                {
                    if (output[i] == '{') depth++;
                    else if (output[i] == '}') { depth--; if (depth == 0) { endIdx = i + 1; break; } }
                }
                // If the output ends before depth returns to zero, this match is skipped.
                if (endIdx == -1) continue;
                var cardJson = output[startIdx..endIdx];
                // A parse failure here reaches the outer catch and abandons the remaining matches
                // in this output.
                using var doc = JsonDocument.Parse(cardJson);
                var root = doc.RootElement;
                if (!root.TryGetProperty("action_card", out var ac)) continue;
                if (!ac.TryGetProperty("actions", out var arr)) continue;
                foreach (var item in arr.EnumerateArray())
                {
                    var label = item.TryGetProperty("label", out var lp) ? lp.GetString() ?? "" : "";
                    var act = item.TryGetProperty("action", out var ap) ? ap.GetString() ?? "" : "";
                    var path = item.TryGetProperty("path", out var pp) ? pp.GetString() ?? "" : "";
                    var icon = item.TryGetProperty("icon", out var ip) ? ip.GetString() ?? "" : "";
                    var style = item.TryGetProperty("style", out var sp) ? sp.GetString() ?? "" : "";
                    if (string.IsNullOrEmpty(label) && string.IsNullOrEmpty(act)) continue;
                    // 跳过以 open_file 形式出现的运行类按钮
                    if (act == "open_file" && (label.StartsWith("▶") || label == "运行" || label == "执行")) continue;
                    var key = $"{act}|{path}|{label}";
                    if (seenFiles.Add(key))
                    {
                        if (!string.IsNullOrEmpty(path)) seenFiles.Add(path);
                        // The title is read from the enclosing action_card, not the item, so every
                        // item in one card shares it.
                        actions.Add(new { icon, label, action = act, path, title = ac.TryGetProperty("title", out var tp) ? tp.GetString() ?? "" : "", style });
                    }
                }
            }
        }
        catch { }
    }

    /// <summary>从文本中正则提取文件路径和 URL 并加入操作卡片列表。</summary>
    public static void ExtractFilePathsFromText(string text, HashSet<string> seen, List<object> actions)
    {
        // URL（必须优先提取，防止 URL 内的路径子串被误判）
        foreach (Match m in Regex.Matches(text, @"https?://[^\s,;，；。<>*]+"))
        {
            var url = m.Value;
            if (seen.Add(url))
            {
                // Only the label is shortened: an 80-character URL shows its first 50 characters
                // plus "...", while path and title keep the full URL. URLs are not checked for
                // reachability.
                var display = url.Length > 50 ? url[..50] + "..." : url;
                actions.Add(new { icon = "🔗", label = "打开 " + display, action = "open_file", path = url, title = url });
            }
        }

        // 本地文件路径：匹配 Windows 和 Unix 风格，以 2~7 个字符的扩展名结尾
        var pathPattern = @"([A-Za-z]:[\\/][^\s,;，；。]+\.\w{2,7})|(/[^\s,;，；。]+/[^\s,;，；。]*\.\w{2,7})";
        foreach (Match m in Regex.Matches(text, pathPattern))
        {
            var p = m.Value;
            // Matches that look like URLs are skipped; everything else becomes a card only if the
            // file exists and no earlier pass claimed it.
            if (p.StartsWith("http", StringComparison.OrdinalIgnoreCase) || p.Contains("://")) continue;
            if (File.Exists(p) && seen.Add(p))
            {
                var ext = Path.GetExtension(p).ToLowerInvariant();
                // Icon is chosen by lowercased extension; unlisted types get 📎.
                var icon = ext switch { ".pdf" => "📄", ".png" or ".jpg" or ".svg" => "🖼", ".tex" or ".md" => "📝", ".docx" => "📋", ".drawio" => "📐", _ => "📎" };
                actions.Add(new { icon, label = "打开 " + Path.GetFileName(p), action = "open_file", path = p, title = p });
            }
        }
    }
}
