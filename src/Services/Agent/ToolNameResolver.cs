/*
 * Turns tool names written in external, legacy or MCP form into names the current tool set
 * actually contains. Expand yields candidate spellings in a fixed order: the trimmed name, then
 * its built-in aliases, then the name with the tool_ prefix added or removed. Resolve returns the
 * first candidate found in the available set, so the name as written wins over its aliases.
 * Normalize resolves a batch and keeps only the hits. MapToClientNames applies the alias table
 * alone and never checks availability.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 工具名的说法别名解析：同一工具在 LWT 客户端叫 fs_read，但 MCP endpoint 暴露成
/// tool_fs_read，Skill 的 allowed-tools 写 fs_read，模型也可能这样写。
/// 约定：MCP endpoint 加 tool_ 前缀，其余名字与 LWT 客户端工具同名。
/// 内置别名只表达"这个名字等同于那个工具"（如 Read→fs_read）；
/// tool_ 前缀由规则派生，自动补全。
/// </summary>
public static class ToolNameResolver
{
    /// <summary>
    /// 内置别名：外部/遗留名 → 对应的工具名组（大小写不敏感）。
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases =
        new(StringComparer.OrdinalIgnoreCase)
    {
        // Claude 系内置工具（项目统一小写无下划线，这些是外部拼法）
        ["Read"] = new[] { "fs_read" },
        ["Write"] = new[] { "fs_write" },
        ["Edit"] = new[] { "fs_edit" },
        ["MultiEdit"] = new[] { "fs_edit" },
        ["Grep"] = new[] { "fs_grep" },
        ["Glob"] = new[] { "fs_glob" },
        ["LS"] = new[] { "fs_ls" },
        ["WebSearch"] = new[] { "search", "web_search" },
        ["WebFetch"] = new[] { "web_fetch" },
        ["Bash"] = new[] { "run_script", "run_python" },
        ["Task"] = new[] { "agent", "agent_parallel" },
        ["TodoWrite"] = new[] { "todo_write" },
        ["TodoRead"] = new[] { "todo_read" },
        ["AskUserQuestion"] = new[] { "ask_user", "tool_ask_user" },
        ["MCP"] = new[] { "mcp" },
    };

    /// <summary>变体枚举：原名 + 内置别名 + tool_ 前缀互转。</summary>
    public static IEnumerable<string> Expand(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            yield break;
        // The trimmed form is what gets yielded and looked up, so " Read " behaves exactly like
        // "Read".
        name = name.Trim();
        yield return name;

        if (Aliases.TryGetValue(name, out var alt))
            foreach (var a in alt)
                yield return a;

        // The prefix swap applies only to the input name, never to its aliases. For example,
        // "Read" yields Read, fs_read, tool_Read, while "tool_fs_read" yields tool_fs_read then
        // fs_read.
        if (name.StartsWith("tool_", StringComparison.OrdinalIgnoreCase))
            yield return name.Substring(5);
        else
            yield return "tool_" + name;
    }

    /// <summary>返回 name 的变体中第一个在 available 中存在的名字；都不存在时返回 null。</summary>
    public static string? Resolve(string name, ISet<string> available)
    {
        foreach (var v in Expand(name))
            if (available.Contains(v))
                return v;
        return null;
    }

    /// <summary>把一批名解析后并集，丢弃无法匹配的项。</summary>
    public static HashSet<string> Normalize(IEnumerable<string> names, IEnumerable<string> available)
    {
        // A set passed in by the caller is used as is, with its own comparer. Any other sequence
        // is copied into a case-insensitive set.
        ISet<string> avail = available as ISet<string> ?? new HashSet<string>(available, StringComparer.OrdinalIgnoreCase);
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var n in names)
        {
            var resolved = Resolve(n, avail);
            if (resolved != null)
                result.Add(resolved);
        }

        return result;
    }

    /// <summary>把别名展开为对应的工具名，其余名字原样保留。</summary>
    public static IReadOnlyList<string> MapToClientNames(IEnumerable<string> names)
    {
        var result = new List<string>();
        // Alias keys match case-insensitively, and unknown names pass through unchanged.
        // Duplicates are kept, so Edit and MultiEdit together add fs_edit twice.
        foreach (var name in names)
            if (Aliases.TryGetValue(name, out var alt))
                result.AddRange(alt);
            else
                result.Add(name);
        return result;
    }
}
