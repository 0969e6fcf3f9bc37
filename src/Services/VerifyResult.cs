using AcademicPaperAssistant.Services;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// The outcome of checking one parsed citation against the searched sources.
/// </summary>
public class VerifyResult
{
    public ParsedCitation Input { get; set; } = new();
    public VerifyStatus Status { get; set; } = VerifyStatus.Pending;
    public Features.CitationResult? MatchedRecord { get; set; }
    public List<string> Mismatches { get; set; } = new();
    public double TitleSimilarity { get; set; }
    public string NotFoundReason { get; set; } = string.Empty;
    public List<string> SearchedSources { get; set; } = new();

    /// <summary>
    /// Label and colour map each status the same way. Pending and any unlisted value fall through
    /// to the hourglass label and grey.
    /// </summary>
    public string StatusLabel => Status switch
    {
        VerifyStatus.Verified => "✅ 已验证",
        VerifyStatus.Suspicious => "⚠\uFE0F 疑似篡改",
        VerifyStatus.NotFound => "❌ 未找到（疑似编造）",
        VerifyStatus.CoverageGap => "🔵 未覆盖（可能真实）",
        VerifyStatus.ParseFailed => "🔶 解析失败",
        VerifyStatus.Mismatch => "⚠\uFE0F 字段不符",
        _ => "⏳ 待验证"
    };

    /// <summary>
    /// Colours are #RRGGBB strings for binding in XAML.
    /// </summary>
    public string StatusColor => Status switch
    {
        VerifyStatus.Verified => "#16A34A",
        VerifyStatus.Suspicious => "#D97706",
        VerifyStatus.NotFound => "#DC2626",
        VerifyStatus.CoverageGap => "#2563EB",
        VerifyStatus.ParseFailed => "#EA580C",
        VerifyStatus.Mismatch => "#D97706",
        _ => "#6B7280"
    };

    /// <summary>已在本次搜索中搜索的数据源数量（用于判断是否为“本轮未覆盖”，而非“真的不存在”）</summary>
    public int SearchedSourceCount { get; set; }

    /// <summary>本轮结果是否由本地文献库命中。库内命中视为可信验证，不受“未覆盖”降级规则影响</summary>
    public bool MatchedFromStore { get; set; }
}

/// <summary>
/// Verified: found with matching fields; Mismatch: found by DOI or a close title, but year,
/// authors or journal differ; Suspicious: only a loosely similar title; NotFound: no candidate;
/// CoverageGap: not found where the sources cover it poorly; ParseFailed: too little to search.
/// </summary>
public enum VerifyStatus
{
    Pending,
    Verified,
    Suspicious,
    NotFound,
    CoverageGap,
    ParseFailed,
    Mismatch
}
