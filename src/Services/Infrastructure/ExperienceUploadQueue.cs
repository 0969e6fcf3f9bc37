/*
 * Uploads queued experience records from a local line-per-record file to the backend in batches.
 * Start sets a timer that first fires after 5 minutes and then every 2 hours, and it also makes
 * one immediate attempt. Both routes run UploadLoopAsync. That method checks consent, reads the
 * whole queue and posts up to its first 50 lines as a JSON "payload" string. On a reply with code
 * 1 it rewrites the file without those lines and records the upload with the plan service. Failed
 * replies go through HandleUploadFailureAsync, which waits and re-enters the loop, sharing
 * _retryCount across timer ticks until a success resets it.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 经验匿名上传队列。
/// 后台定时读取本地队列，每批最多 50 条，POST JSON 到服务端 /experience/upload。
/// </summary>
public class ExperienceUploadQueue : IDisposable
{
    private readonly ExperiencePlanService _planService;
    private readonly ExperienceDataCollector _collector;
    private readonly HttpClient _httpClient;
    private System.Threading.Timer? _timer;
    /// <summary>
    /// Index into RetryDelaysMs and count of retries so far. Only a successful upload sets it back
    /// to 0, so failures from separate timer ticks add up toward MaxRetries.
    /// </summary>
    private int _retryCount;
    private CancellationTokenSource? _cts;

    // 网络错误重试延迟（60s, 5min, 30min）
    private static readonly int[] RetryDelaysMs = [60_000, 300_000, 1_800_000];
    /// <summary>
    /// Matches the length of RetryDelaysMs, so the check _retryCount &lt; MaxRetries keeps the
    /// index at 0, 1 or 2.
    /// </summary>
    private const int MaxRetries = 3;

    public ExperienceUploadQueue(
        ExperiencePlanService planService,
        ExperienceDataCollector collector)
    {
        _planService = planService;
        _collector = collector;
        // The 30-second limit applies to each SendAsync, including the response body read that
        // follows it.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    // ---------------------------------------------------------------
    //  公共方法
    // ---------------------------------------------------------------

    /// <summary>
    /// 启动后台上传队列。
    /// 定时检查上传条件，不做频繁轮询。
    /// </summary>
    public void Start()
    {
        _cts = new CancellationTokenSource();
        _timer = new System.Threading.Timer(
            async _ => await UploadLoopAsync(),
            null,
            TimeSpan.FromMinutes(5), // 启动后 5 分钟第一次检查
            TimeSpan.FromHours(2));  // 之后每 2 小时检查一次

        // 启动时立即尝试一次上传（如果有待传数据）
        _ = TryImmediateUploadAsync();
    }

    /// <summary>
    /// 启动时立即尝试上传（如果有数据）。
    /// 避免用户关闭软件后数据丢失。
    /// </summary>
    private async Task TryImmediateUploadAsync()
    {
        // Tries only when the queue file exists, has bytes, and either no upload has been recorded
        // or the last one was over 30 minutes ago. For example, an upload 20 minutes ago leaves
        // the work to the timer. Any exception here is swallowed.
        try
        {
            var queuePath = _collector.GetQueuePath();
            if (!File.Exists(queuePath)) return;

            var info = new FileInfo(queuePath);
            if (info.Length == 0) return;

            // 如果距离上次上传超过30分钟，或从未上传过，就尝试
            if (!_planService.LastUploadTime.HasValue ||
                (DateTime.UtcNow - _planService.LastUploadTime.Value).TotalMinutes > 30)
            {
                await UploadLoopAsync();
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// 停止上传队列。
    /// </summary>
    public void Stop()
    {
        _cts?.Cancel();
        _timer?.Dispose();
        _timer = null;
    }

    // ---------------------------------------------------------------
    //  核心上传逻辑
    // ---------------------------------------------------------------

    private async Task UploadLoopAsync()
    {
        // Below the Anonymous consent level nothing is read or sent, and the queue file is left as
        // it is.
        if (_planService.ConsentLevel < ExperienceConsentLevel.Anonymous) return;

        var queuePath = _collector.GetQueuePath();
        if (!File.Exists(queuePath)) return;

        // 文件为空则跳过
        var fileInfo = new FileInfo(queuePath);
        // A zero-length queue file is deleted. A failed delete is ignored, so the next run simply
        // finds the empty file again.
        if (fileInfo.Length == 0)
        {
            try { File.Delete(queuePath); } catch { }
            return;
        }

        try
        {
            // 读取队列全部行
            var lines = await File.ReadAllLinesAsync(queuePath, Encoding.UTF8);

            if (lines.Length == 0)
            {
                // 空文件，清理
                try { File.Delete(queuePath); } catch { }
                return;
            }

            // 批量条目数：min(50, 可用行数)
            var batch = lines.Take(50).ToArray();
            // ReadAllLinesAsync already strips line breaks, so each line gets exactly one trailing
            // "\n" and the payload ends with a newline.
            var payload = string.Join("", batch.Select(l => l.TrimEnd('\n') + "\n"));
            const int MaxPayloadBytes = 5 * 1024 * 1024; // 5MB
            // The limit is compared against the string's character count. Above it, lines are
            // rebuilt with AppendLine, which uses the platform newline, under a smaller 4 MB
            // budget.
            if (payload.Length > MaxPayloadBytes)
            {
                // 逐行截断，直到 payload 在限制内（小于 4MB 留余量）
                var sb = new System.Text.StringBuilder();
                foreach (var l in batch)
                {
                    // Stops at the first line that would cross the budget, so shorter lines after
                    // it are never tried.
                    if (sb.Length + l.Length > 4 * 1024 * 1024) break;
                    sb.AppendLine(l.TrimEnd('\n'));
                }
                payload = sb.ToString();
            }

            // 构造 API 请求：POST /experience/upload
            var apiBase = await GetApiBaseUrlAsync();
            // The request body is a JSON object with the single string property "payload".
            var body = new StringContent(
                JsonSerializer.Serialize(new { payload }),
                Encoding.UTF8,
                "application/json");

            var request = new HttpRequestMessage(HttpMethod.Post,
                $"{apiBase}/experience/upload");
            // 用户 JWT 通过 token 请求头传递
            var token = GetAuthToken();
            // The "token" header is added only when BackendApiClient returns a non-empty token;
            // otherwise the request goes out without it.
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.TryAddWithoutValidation("token", token);
            }
            request.Content = body;

            // A non-success HTTP status does not throw here. The body is read and judged only by
            // its JSON "code".
            var response = await _httpClient.SendAsync(request);
            var json = await response.Content.ReadAsStringAsync();

            bool success = false;
            string? errorMsg = null;

            int pointsEarned = 0;
            try
            {
                using var doc = JsonDocument.Parse(json);
                // Success requires a root "code" equal to 1. "points_earned" under "data" is
                // optional and defaults to 0. A non-integer "code" makes GetInt32 throw, and the
                // catch below then treats the reply as a failure.
                if (doc.RootElement.TryGetProperty("code", out var code) && code.GetInt32() == 1)
                {
                    success = true;
                    // 成功响应可能包含 "points_earned"
                    if (doc.RootElement.TryGetProperty("data", out var data) &&
                        data.TryGetProperty("points_earned", out var ei))
                        pointsEarned = ei.GetInt32();
                }
                else
                {
                    // Prefers the server's "msg". Otherwise it keeps at most the first 200
                    // characters of the raw body for the log.
                    errorMsg = doc.RootElement.TryGetProperty("msg", out var msg)
                        ? msg.GetString() : json[..Math.Min(200, json.Length)];
                }
            }
            catch
            {
                errorMsg = json[..Math.Min(200, json.Length)];
            }

            if (success)
            {
                // 上传成功：从队列中移走前 N 行
                var remaining = lines.Skip(batch.Length).ToArray();
                var tempPath = queuePath + ".tmp";
                if (remaining.Length > 0)
                {
                    await File.WriteAllLinesAsync(tempPath, remaining, Encoding.UTF8);
                    File.Move(tempPath, queuePath, overwrite: true);
                }
                else
                {
                    File.Delete(queuePath);
                }

                // Reports the full batch line count and the points earned, then clears the retry
                // counter.
                _planService.RecordUpload(batch.Length, pointsEarned);
                _retryCount = 0;
            }
            else
            {
                LoggerService.Log("experience_upload_api_failed",
                    $"Server returned error: {errorMsg}",
                    LogLevel.Error);

                await HandleUploadFailureAsync(response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            LoggerService.Log("experience_upload_error", ex.Message, LogLevel.Error);
        }
    }

    /// <summary>
    /// Waits 60 s, 5 min and then 30 min before the first, second and third retries, each a full
    /// new UploadLoopAsync run. Once _retryCount reaches 3, later failures only log until a success
    /// resets it. Exceptions such as timeouts are handled by the loop's outer catch and never reach
    /// this method.
    /// </summary>
    private async Task HandleUploadFailureAsync(System.Net.HttpStatusCode statusCode)
    {
        // 网络错误自动重试 3 次（60s / 5min / 30min）
        if (_retryCount < MaxRetries)
        {
            var delayMs = RetryDelaysMs[_retryCount];
            _retryCount++;
            await Task.Delay(delayMs);
            await UploadLoopAsync();
        }
        else
        {
            // 超过最大重试次数：保留队列，下次主动触发时再上传
            LoggerService.Log("experience_upload_gave_up",
                $"Failed after {MaxRetries} retries", LogLevel.Warning);
        }
    }

    // ---------------------------------------------------------------
    //  API 基础地址（V3.0.0 内置）
    // ---------------------------------------------------------------

    private static string EmbeddedApiBase => BackendApiClient.ApiBaseUrl;

    /// <summary>
    /// Wraps the base URL from BackendApiClient in an already-completed task.
    /// </summary>
    private static Task<string> GetApiBaseUrlAsync()
    {
        return Task.FromResult(EmbeddedApiBase);
    }

    private static string GetAuthToken()
    {
        return BackendApiClient.GetUserToken();
    }

    // ---------------------------------------------------------------
    //  IDisposable
    // ---------------------------------------------------------------

    public void Dispose()
    {
        // Stops the timer first so no tick starts on a disposed HttpClient.
        Stop();
        _httpClient.Dispose();
        _cts?.Dispose();
    }
}
