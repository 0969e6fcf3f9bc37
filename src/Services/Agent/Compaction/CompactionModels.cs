/*
 * Holds the outcome of one compaction pass, filled in by the compactors below, and two settings
 * that are read from environment variables on every access rather than cached.
 */
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent.Compaction;

public sealed class CompactionResult
{
    public bool Applied { get; set; }
    public string SessionId { get; set; } = "";
    public string Provider { get; set; } = "rule";
    public string Model { get; set; } = "";
    public string Trigger { get; set; } = "";
    public List<AiMessage> Messages { get; set; } = new();
    public string Summary { get; set; } = "";
    public int TokensBefore { get; set; }
    public int TokensAfter { get; set; }
    /// <summary>
    /// In the shown compactors this is always 0, and ShadowedEnd is the index of the last original
    /// message before the kept tail.
    /// </summary>
    public int ShadowedStart { get; set; }
    public int ShadowedEnd { get; set; }
    public int KeptRecent { get; set; }
    public string Status { get; set; } = "ok";
}

public static class CompactionSettings
{
    public static bool SummaryEnabled
        => !string.Equals(Environment.GetEnvironmentVariable("AP_COMPACT_SUMMARY"), "0", StringComparison.OrdinalIgnoreCase);

    public static int KeepTokens
    {
        get
        {
            var value = Environment.GetEnvironmentVariable("AP_COMPACT_KEEP_TOKENS");
            // An unset or unparsable value gives 15000, and a parsed value below 500 is raised to
            // 500; for example "200" or "-5" both give 500.
            return int.TryParse(value, out var n) ? Math.Max(500, n) : 15000;
        }
    }
}
