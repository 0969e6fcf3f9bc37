/*
 * Describes one recall request and the optional trace that records how each candidate fared on
 * each retrieval leg. Environment settings decide per call whether to sample a trace. The store
 * writes a finished trace as a JSON payload, with its source, query, session and project also
 * copied into their own columns. Tracing is observation only: saving swallows any failure.
 */
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>一次召回的条件。</summary>
public sealed class MemoryRecallRequest
{
    public string Query { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string? Project { get; set; }
    /// <summary>
    /// Ten results unless the caller asks otherwise.
    /// </summary>
    public int Limit { get; set; } = 10;
    /// <summary>硬过滤：任一标签命中才保留</summary>
    public IReadOnlyCollection<string>? Tags { get; set; }
    /// <summary>软加权：命中标签的条目加分</summary>
    public IReadOnlyCollection<string>? BoostTags { get; set; }
    /// <summary>只查该作用域；null = 会话 → 项目 → 全局</summary>
    public MemoryScope? Scope { get; set; }
    public DateTime? DateFrom { get; set; }
    public DateTime? DateTo { get; set; }
    /// <summary>按 <see cref="MemoryEnums.ScopeWeight"/> 给近作用域加权</summary>
    public bool ScopeWeighted { get; set; }
    /// <summary>非 null 时记录每条候选的去留</summary>
    public MemoryRecallTrace? Trace { get; set; }
}

/// <summary>召回溯源：各召回腿的候选、最终 Top-K 与未入选原因。</summary>
public sealed class MemoryRecallTrace
{
    /// <summary>
    /// "sample" is also what Save writes when Source is null.
    /// </summary>
    public string Source { get; set; } = "sample";
    public string Query { get; set; } = "";
    public string SessionId { get; set; } = "";
    public string Project { get; set; } = "";
    public string? Scope { get; set; }
    public string FilterTags { get; set; } = "";
    public string BoostTags { get; set; } = "";
    public int Limit { get; set; }
    public bool MultiQuery { get; set; }
    public List<string> Words { get; set; } = new();
    public List<string> Filters { get; set; } = new();
    public List<RecallTraceCandidate> Keyword { get; set; } = new();
    public List<RecallTraceCandidate> Vector { get; set; } = new();
    public List<RecallTraceCandidate> Procedural { get; set; } = new();
    public List<RecallTraceCandidate> Tag { get; set; } = new();
    public List<RecallTraceCandidate> Final { get; set; } = new();
    public List<RecallTraceFiltered> Filtered { get; set; } = new();
}

/// <summary>某条召回腿上的一个候选。</summary>
public sealed class RecallTraceCandidate
{
    public string Leg { get; set; } = "";
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public string Type { get; set; } = "";
    public string Scope { get; set; } = "";
    public int Rank { get; set; }
    public double Score { get; set; }
    /// <summary>RRF 融合乘子（1.0 = 未参与融合）</summary>
    public double Rrf { get; set; } = 1.0;
    public string Note { get; set; } = "";
}

/// <summary>未进入最终结果的候选及原因。</summary>
public sealed class RecallTraceFiltered
{
    public long Id { get; set; }
    public string Key { get; set; } = "";
    public int Rank { get; set; }
    public double Score { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>召回溯源抽样：AP_MEMORY_TRACE=0 关闭；AP_MEMORY_TRACE_RATE 为抽样率（0..1，默认 0.05）。</summary>
public static class MemoryRecallTraceSettings
{
    /// <summary>
    /// Used when the rate variable is missing, unparsable, or outside 0..1.
    /// </summary>
    public const double DefaultRate = 0.05;

    public static bool Enabled
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("AP_MEMORY_TRACE");
            // Unset means enabled. Only 0, false, off or no (trimmed, any case) disable tracing;
            // any other value, such as "1" or "yes", leaves it on.
            return v is null || v.Trim().ToLowerInvariant() is not ("0" or "false" or "off" or "no");
        }
    }

    public static double Rate
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("AP_MEMORY_TRACE_RATE");
            // Invariant culture, so "0.2" parses on any locale; "1.5" or "-1" fall back to 0.05.
            return double.TryParse(v, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var r) && r >= 0 && r <= 1 ? r : DefaultRate;
        }
    }

    /// <summary>
    /// Both variables are re-read on every call. A rate of 0 never samples, and a rate of 1 always
    /// does, because NextDouble is below 1.
    /// </summary>
    public static bool ShouldSample() => Enabled && Rate > 0 && Random.Shared.NextDouble() < Rate;
}

/// <summary>召回溯源落库（memory_recall_traces）。只做观测：写失败不影响召回。</summary>
public static class MemoryRecallTraceStore
{
    public static void Save(MemoryRecallTrace trace)
    {
        try
        {
            MemoryDb.Execute("""
                INSERT INTO memory_recall_traces (source, query, session_id, project, payload, created_at)
                    VALUES (@src, @q, @sid, @proj, @p, @at)
                """, cmd =>
            {
                // Null strings are replaced so the inserted columns never receive null.
                cmd.Parameters.AddWithValue("@src", trace.Source ?? "sample");
                cmd.Parameters.AddWithValue("@q", trace.Query ?? "");
                cmd.Parameters.AddWithValue("@sid", trace.SessionId ?? "");
                cmd.Parameters.AddWithValue("@proj", trace.Project ?? "");
                // The full trace, including the fields already stored in separate columns, goes
                // into payload.
                cmd.Parameters.AddWithValue("@p", JsonSerializer.Serialize(trace));
                cmd.Parameters.AddWithValue("@at", DateTime.UtcNow.ToString("o"));
            });
        }
        catch { }
    }
}
