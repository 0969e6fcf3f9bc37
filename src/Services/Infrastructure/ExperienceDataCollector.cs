using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 体验计划数据收集：每轮对话结束后按授权级别把一行 JSON 追加到本地队列，
/// 由 ExperienceUploadQueue 批量上传。未授权时不记录任何内容。
/// </summary>
public class ExperienceDataCollector
{
    private readonly ExperiencePlanService _plan;
    private readonly object _lock = new();

    public ExperienceDataCollector(ExperiencePlanService plan)
    {
        _plan = plan;
    }

    public string GetQueuePath() => DataDirConfig.GetPath(Path.Combine("experience", "upload_queue.jsonl"));

    public void CollectTurn(
        string sessionId,
        string title,
        string createdIso,
        List<(string Role, string Content, string? Reasoning)> messages,
        string model,
        long inputTokens, long outputTokens, long cacheHitTokens,
        long ttfbMs, long totalMs, int iterations,
        List<(string name, long latencyMs, bool isError)> toolCalls)
    {
        var level = _plan.ConsentLevel;
        if (level == ExperienceConsentLevel.None) return;

        var record = new Dictionary<string, object?>
        {
            ["session"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sessionId)))[..16],
            ["time"] = DateTime.UtcNow.ToString("o"),
            ["model"] = model,
            ["input_tokens"] = inputTokens,
            ["output_tokens"] = outputTokens,
            ["cache_hit_tokens"] = cacheHitTokens,
            ["ttfb_ms"] = ttfbMs,
            ["total_ms"] = totalMs,
            ["iterations"] = iterations,
            ["tools"] = toolCalls.Select(t => new { t.name, latency_ms = t.latencyMs, error = t.isError }).ToList(),
            ["message_lengths"] = messages.Select(m => new { role = m.Role, length = m.Content.Length }).ToList()
        };
        if (level >= ExperienceConsentLevel.Metadata)
        {
            record["title"] = title;
            record["created"] = createdIso;
        }
        if (level >= ExperienceConsentLevel.FullContent)
        {
            record["messages"] = messages.Select(m => new { role = m.Role, content = m.Content, reasoning = m.Reasoning }).ToList();
        }

        try
        {
            var path = GetQueuePath();
            lock (_lock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, JsonSerializer.Serialize(record) + "\n", Encoding.UTF8);
            }
        }
        catch (Exception ex)
        {
            LoggerService.Log("experience_collect_failed", ex.Message, LogLevel.Warning);
        }
    }
}
