/*
 * Keeps a capped, per-instance list of one-line notes about read-style tool calls, so later
 * prompts can include a short digest instead of raw outputs. Record filters by tool name, takes a
 * target from the JSON input and a first meaningful line from the output, and appends under a
 * lock. BuildSummary renders the newest twelve notes as a Markdown list, and Reset empties the
 * list. Notes beyond forty are dropped oldest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 信息炼制账本：工具输出先炼成结论存账本（一行几十字），
/// 后续 LLM 推理只吃账本不吃原文——避免"工具调越多下一轮越慢"（对话级，不是进程级）。
/// </summary>
public class InfoHarvestLedger
{
    /// <summary>信息采集类工具（读/查/检索类，输出需要炼制）</summary>
    private static readonly HashSet<string> HarvestTools = new(StringComparer.OrdinalIgnoreCase)
    {
        // 读取 / 检索类：输出是信息，需炼制
        "fs_read", "fs_ls", "fs_glob", "fs_grep", "fs_section",
        "web_search", "web_fetch", "search_kb", "search_content", "get_item",
        "get_stats", "get_structure", "get_paragraph", "get_comments",
        "get_table_content", "find_in_table", "list_images", "list_operations",
        "recall_memory", "list_memory", "get_info", "summarize_topic",
        "open_wiki_page", "hybrid_search"
    };

    /// <summary>
    /// One note: bare tool name, quoted target and conclusion line; Timestamp is set at creation
    /// but not read anywhere here.
    /// </summary>
    private sealed class HarvestEntry
    {
        public string Tool { get; set; } = "";
        public string Target { get; set; } = "";
        public string Conclusion { get; set; } = "";
        public DateTime Timestamp { get; set; } = DateTime.Now;
    }
    private readonly List<HarvestEntry> _entries = new();
    private readonly object _lock = new();

    public static bool IsHarvestTool(string? toolName)
    {
        if (string.IsNullOrWhiteSpace(toolName)) return false;
        // A leading tool_ prefix is removed before matching; besides the fixed set, any name
        // containing docx_ or starting with get_ also counts.
        var name = toolName.StartsWith("tool_") ? toolName[5..] : toolName;
        return HarvestTools.Contains(name) || name.Contains("docx_") || name.StartsWith("get_");
    }

    /// <summary>记录一条炼制结论（保存工具名+关键参数+结论前 120 字）</summary>
    public void Record(string toolName, string input, string output)
    {
        if (!IsHarvestTool(toolName)) return;
        if (string.IsNullOrWhiteSpace(output)) return;

        var bare = toolName.StartsWith("tool_") ? toolName[5..] : toolName;
        var target = ExtractTarget(toolName, input);
        var conclusion = ExtractConclusion(output);
        // A note is kept only if it has a target or a conclusion.
        if (string.IsNullOrWhiteSpace(target) && string.IsNullOrWhiteSpace(conclusion)) return;

        lock (_lock)
        {
            // Trimming after each add keeps the newest 40 notes; e.g. adding a 41st note removes
            // the first.
            _entries.Add(new HarvestEntry { Tool = bare, Target = target, Conclusion = conclusion });
            // 账本本身也有上限（最多保留 40 条，超的从头删）
            if (_entries.Count > 40) _entries.RemoveRange(0, _entries.Count - 40);
        }
    }

    /// <summary>账本是否有内容</summary>
    public bool HasEntries
    {
        get { return _entries.Count > 0; }
    }

    /// <summary>当前账本条数</summary>
    public int Count
    {
        get { lock (_lock) return _entries.Count; }
    }

    /// <summary>清空账本</summary>
    public void Reset()
    {
        lock (_lock) _entries.Clear();
    }

    /// <summary>
    /// 生成账本摘要（替代原始工具输出注入后续推理）
    /// 格式走 Markdown 列表 + **bold** 头
    /// </summary>
    public string BuildSummary()
    {
        lock (_lock)
        {
            if (_entries.Count == 0) return "";
            var sb = new StringBuilder();
            // The header reports the total stored count while only the last 12 notes are listed,
            // so it can say 40 above 12 lines.
            sb.AppendLine($"**📚 本轮已收集信息 ({_entries.Count} 条)**: 以下结论直接复用，不要再重复采集 ——");
            // Each line shows the target, or the tool name again when there is none, followed by
            // the conclusion when present.
            foreach (var e in _entries.TakeLast(12))
                sb.AppendLine($"- `{e.Tool}` {(string.IsNullOrWhiteSpace(e.Target) ? e.Tool : e.Target)}{(string.IsNullOrWhiteSpace(e.Conclusion) ? "" : $" → {e.Conclusion}")}");
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>从工具 input JSON 提取关键目标（文件路径 / 查询词 / 页名）</summary>
    private static string ExtractTarget(string toolName, string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "";
        try
        {
            using var doc = JsonDocument.Parse(input);
            var root = doc.RootElement;
            // Keys are tried in this order and the first non-blank string wins, cut to 60
            // characters and wrapped in corner brackets; invalid JSON or a non-object root yields
            // an empty string.
            foreach (var key in new[] { "path", "filepath", "file_path", "query", "pattern", "name", "source", "url" })
            {
                if (root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
                {
                    var s = v.GetString();
                    if (!string.IsNullOrWhiteSpace(s))
                    {
                        var trimmed = s.Length > 60 ? s[..60] + "…" : s;
                        return $"「{trimmed}」";
                    }
                }
            }
        }
        catch { }
        return "";
    }

    /// <summary>从工具输出提取结论 —— 第一行非噪音内容（<= 120 字）</summary>
    private static string ExtractConclusion(string output)
    {
        // 简单的噪音过滤：去掉常见状态 emoji
        var cleaned = output
            .Replace("📋", "").Replace("⚠️", "").Replace("✅", "").Replace("❌", "")
            .Trim();
        // Status emoji are stripped before splitting; lines are trimmed and empty ones dropped.
        var lines = cleaned.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // 从头扫找"有用"第一行（不以噪音前缀开头、长度 >= 4）
        string? best = null;
        // A line is skipped if it is shorter than 4 characters or starts, ignoring case, with one
        // of these prefixes, such as error or success markers, code fences, table rows or
        // separator lines.
        var noise = new[] { "error", "错误", "```", "| ", "---", "id |", "成功", "succ", "已", "警告" };
        foreach (var line in lines)
        {
            var t = line.Trim();
            if (t.Length < 4) continue;
            if (noise.Any(p => t.StartsWith(p, StringComparison.OrdinalIgnoreCase))) continue;
            if (t.Length > 120) t = t[..120] + "…";
            best = t;
            break;
        }
        // 没抓到干净行就保留整段样本做兜底
        if (best == null) best = cleaned.Length > 120 ? cleaned[..120] + "…" : cleaned.Trim();
        // If no line qualified, the result is the first 120 characters of the whole cleaned
        // output, noise included, with an ellipsis when longer.
        return best;
    }
}
