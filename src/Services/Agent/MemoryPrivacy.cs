/*
 * Detects and masks credentials and personal identifiers in text before it is stored, counts the
 * replacements by kind, and reads a memory read-only switch from an environment variable. Scan
 * applies each regex rule in array order to the output of the previous rule, so later rules only
 * see text that earlier rules left unmasked. The export, purge and tag-backfill classes are plain
 * property holders; MemoryExportFilter adds Describe, which renders the set filters as one
 * readable string.
 */
using System.Text.RegularExpressions;

namespace AcademicPaperAssistant.Services.Agent;

// ── 凭证 / 密钥检测与打码（纯函数） ────────────────────────────────

public sealed class SensitivityFinding
{
    /// <summary>类别：API Key / 访问令牌 / 口令 / 身份证号 / 银行卡号 / 手机号。</summary>
    public string Kind { get; init; } = "";
    /// <summary>
    /// Number of matches one rule replaced; two rules share the kind "API Key", so the same Kind
    /// can appear in two findings, e.g. Summary "API Key×1、API Key×2".
    /// </summary>
    public int Count { get; init; }
}

public sealed class SensitivityScan
{
    public string Masked { get; init; } = "";
    public IReadOnlyList<SensitivityFinding> Findings { get; init; } = Array.Empty<SensitivityFinding>();
    public bool HasFindings => Findings.Count > 0;
    /// <summary>
    /// Sums counts across findings, so repeated kinds are added together.
    /// </summary>
    public int TotalCount => Findings.Sum(f => f.Count);
    public string Summary => string.Join("、", Findings.Select(f => $"{f.Kind}×{f.Count}"));
}

/// <summary>
/// 写入前的敏感信息检测与打码。规则刻意保守（前缀锚定优先、长度门槛、边界匹配），
/// 宁可漏判也不误伤正文。
/// </summary>
public static class MemorySensitivity
{
    /// <summary>
    /// Every rule's replacement ends in this mask; the key/value rule keeps the captured name, so
    /// "Password: 'abcd1234'" becomes "Password=***", always with "=" and without quotes.
    /// </summary>
    private const string Mask = "***";

    // 顺序即优先级：先替换较长的数字串规则，再替换较短的，避免已打码片段被二次命中。
    private static readonly (Regex Pattern, string Kind, Func<Match, string> Replace)[] Rules =
    {
        (new Regex(@"\bsk-[A-Za-z0-9_\-]{16,}\b", RegexOptions.Compiled), "API Key", _ => "sk-" + Mask),
        (new Regex(@"\bAKIA[0-9A-Z]{16}\b", RegexOptions.Compiled), "API Key", _ => "AKIA" + Mask),
        (new Regex(@"\bBearer\s+[A-Za-z0-9._\-]{16,}", RegexOptions.IgnoreCase | RegexOptions.Compiled), "访问令牌", _ => "Bearer " + Mask),
        (new Regex(@"(?i)\b(api[_-]?key|access[_-]?token|secret|password|passwd)\b\s*[:=]\s*[""']?[A-Za-z0-9_.\-]{8,}[""']?", RegexOptions.Compiled),
            "密钥/口令", m => $"{m.Groups[1].Value}={Mask}"),
        (new Regex(@"(?<!\d)\d{17}[\dXx](?!\d)", RegexOptions.Compiled), "身份证号", _ => Mask),
        (new Regex(@"(?<!\d)\d{16,19}(?!\d)", RegexOptions.Compiled), "银行卡号", _ => Mask),
        (new Regex(@"(?<!\d)1[3-9]\d{9}(?!\d)", RegexOptions.Compiled), "手机号", _ => Mask),
    };

    /// <summary>
    /// Example: a 19-digit number fails the ID-number rule because the lookahead forbids a
    /// following digit, so the bank-card rule masks it instead.
    /// </summary>
    public static SensitivityScan Scan(string? content)
    {
        // Null input is treated as empty, giving an empty Masked and no findings.
        var text = content ?? "";
        var findings = new List<SensitivityFinding>();
        foreach (var (pattern, kind, replace) in Rules)
        {
            // Reset per rule so each finding counts only its own rule's matches; the lambda below
            // increments this local.
            var count = 0;
            text = pattern.Replace(text, m => { count++; return replace(m); });
            // Rules with no hits add nothing, so Findings is empty when the text is clean.
            if (count > 0) findings.Add(new SensitivityFinding { Kind = kind, Count = count });
        }
        return new SensitivityScan { Masked = text, Findings = findings };
    }
}

/// <summary>MCP 记忆只读开关：环境变量 AP_MCP_MEMORY_READONLY 为 1/true/yes/on 时开启。</summary>
public static class MemoryPrivacySettings
{
    public static bool IsMcpReadOnly
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("AP_MCP_MEMORY_READONLY");
            // Read on every access, not cached; the value is trimmed and lower-cased, so " ON "
            // enables it, while unset or any other value gives false.
            return v is not null && v.Trim().ToLowerInvariant() is "1" or "true" or "yes" or "on";
        }
    }
}

// ── 记忆导出 / 条件清除 / 历史标签补齐：数据实体 ─────

public sealed class MemoryExportFilter
{
    public string? Type { get; set; }
    public string? Scope { get; set; }
    public string? Tags { get; set; }
    public string? Project { get; set; }
    /// <summary>对键名做包含匹配。</summary>
    public string? Key { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    public bool IncludeArchived { get; set; }
    public bool ArchivedOnly { get; set; }
    /// <summary>数量上限。</summary>
    public int Limit { get; set; } = 5000;

    /// <summary>
    /// Whitespace-only strings count as unset; dates print without time of day, and Limit is never
    /// included.
    /// </summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Type)) parts.Add("type=" + Type);
        if (!string.IsNullOrWhiteSpace(Scope)) parts.Add("scope=" + Scope);
        if (!string.IsNullOrWhiteSpace(Tags)) parts.Add("tags=" + Tags);
        if (!string.IsNullOrWhiteSpace(Project)) parts.Add("project=" + Project);
        if (!string.IsNullOrWhiteSpace(Key)) parts.Add("key≈" + Key);
        if (DateFrom is { } df) parts.Add($"from={df:yyyy-MM-dd}");
        if (DateTo is { } dt) parts.Add($"to={dt:yyyy-MM-dd}");
        if (IncludeArchived) parts.Add("含已退场");
        if (ArchivedOnly) parts.Add("仅已退场");
        // With no filter set the text falls back to "全部记忆".
        return parts.Count > 0 ? string.Join("，", parts) : "全部记忆";
    }
}

public sealed class MemoryExportEntry
{
    public string Key { get; set; } = "";
    public string Content { get; set; } = "";
    public string Type { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Tags { get; set; } = "";
    public string Project { get; set; } = "";
    public int Importance { get; set; }
    public string SessionId { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

public sealed class MemoryExportBundle
{
    public string Schema { get; set; } = "memory-export/v1";
    /// <summary>
    /// Defaults to the UTC time when the bundle object is constructed.
    /// </summary>
    public DateTime ExportedAt { get; set; } = DateTime.UtcNow;
    public string Filter { get; set; } = "";
    /// <summary>
    /// Set separately from Entries; nothing here keeps it equal to Entries.Count.
    /// </summary>
    public int Count { get; set; }
    public List<MemoryExportEntry> Entries { get; set; } = new();
}

public sealed class MemoryPurgePlan
{
    public string Filter { get; set; } = "";
    public int Count { get; set; }
    /// <summary>
    /// Holds a subset of the matched keys for preview, while Count gives the full total.
    /// </summary>
    public List<string> SampleKeys { get; set; } = new();
}

public sealed class TagBackfillPlan
{
    public int Total { get; set; }
    public int Missing { get; set; }
    public List<string> SampleKeys { get; set; } = new();
}
