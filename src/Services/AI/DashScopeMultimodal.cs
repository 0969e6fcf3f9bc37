/*
 * Gives the app two image abilities over HTTP: describing a local image with a chat-style vision
 * model, and turning a text prompt into image bytes. Image understanding reads the file and embeds
 * it as a base64 data URL. It then tries DeepSeek when the "image_understand" policy names that
 * provider, or walks a list of Qwen vision models on the OpenAI-compatible chat endpoint. Image
 * generation submits an asynchronous task to the native endpoint, polls the task URL every two
 * seconds and downloads the resulting image. Keys and base URLs are re-read from the settings
 * store and SQLite on every call, and many failures come back as user-facing Chinese strings
 * rather than exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// 阿里百炼 DashScope 的多模态直连封装，给「图片理解」「图片生成」两项能力使用。
    ///
    /// 鉴权：DashScope 全线使用 `Authorization: Bearer {API Key}`。
    /// </summary>
    public static class DashScopeMultimodal
    {
        // 阿里百炼 OpenAI 兼容接口（视觉理解走这里，含 qwen-vl 系列）
        private const string DashScopeChatUrl =
            "https://dashscope.aliyuncs.com/compatible-mode/v1/chat/completions";

        // DashScope 原生接口根路径，用于文生图（万相 wan2.x）
        // 文生图走「原生」接口：X-DashScope-Async 提交 services/aigc/text2image/image-synthesis，再轮询 tasks。
        private const string DefaultNativeApiBase = "https://dashscope.aliyuncs.com/api/v1";

        /// <summary>
        /// Upper bound, in seconds, on polling one submitted generation task; with a two-second
        /// delay per pass the loop makes no more than 90 status queries.
        /// </summary>
        private const int MaxPollSeconds = 180;

        // ------------------------------------------------------------------
        //   API Key：先读一站式「模型服务设置」，再回退到 SQLite 配置。
        // ------------------------------------------------------------------
        public static string GetConfiguredApiKey()
        {
            // Any exception while loading the settings is swallowed so the SQLite lookup still
            // gets a chance.
            try
            {
                // 1) 一站式设置
                string fromSettings = ApiSettings.Load().GetProvider("qwen")?.ApiKey;
                if (!string.IsNullOrWhiteSpace(fromSettings)) return fromSettings!;
            }
            catch { }
            // The SQLite read is async but is blocked on with GetAwaiter().GetResult(), so this
            // getter stays synchronous and holds the calling thread until the lookup finishes.
            try
            {
                // 2) SQLite 里的 qwen api key（向导 / 旧设置页 遗留）
                string sqliteKey = ConfigService.GetConfigValueAsync<string>("qwen_api_key", "")
                    .GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(sqliteKey)) return sqliteKey;
            }
            catch { }
            // An empty string, never null, means no key; callers test the result with
            // IsNullOrWhiteSpace.
            return "";
        }

        /// <summary>
        /// Same two-step lookup as GetConfiguredApiKey, but for the "deepseek" provider and the
        /// "deepseek_api_key" config entry.
        /// </summary>
        private static string GetDeepSeekApiKey()
        {
            try
            {
                string fromSettings = ApiSettings.Load().GetProvider("deepseek")?.ApiKey;
                if (!string.IsNullOrWhiteSpace(fromSettings)) return fromSettings!;
            }
            catch { }
            try
            {
                string sqliteKey = ConfigService.GetConfigValueAsync<string>("deepseek_api_key", "")
                    .GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(sqliteKey)) return sqliteKey;
            }
            catch { }
            return "";
        }

        // ------------------------------------------------------------------
        //   DeepSeek Base URL 读取（视觉理解需要）
        // ------------------------------------------------------------------
        private static string GetDeepSeekBaseUrl()
        {
            // Only the settings store is consulted here; this URL has no SQLite fallback.
            try
            {
                string? fromSettings = ApiSettings.Load().GetProvider("deepseek")?.BaseUrl;
                if (!string.IsNullOrWhiteSpace(fromSettings)) return fromSettings!;
            }
            catch { }

            // Default used when the settings fail to load or hold a blank base URL.
            return "https://api.deepseek.com/v1";
        }

        /// <summary>
        /// 当前是否已配置可用于视觉理解的 Key（千问或 DeepSeek）。
        /// </summary>
        public static bool IsVisionConfigured
        {
            get
            {
                // True if either key is present, because image understanding can run through
                // either provider; IsConfigured below checks only the Qwen key, the one image
                // generation needs.
                return !string.IsNullOrWhiteSpace(GetConfiguredApiKey())
                    || !string.IsNullOrWhiteSpace(GetDeepSeekApiKey());
            }
        }

        public static bool IsConfigured
        {
            get { return !string.IsNullOrWhiteSpace(GetConfiguredApiKey()); }
        }

        // ------------------------------------------------------------------
        //   视觉理解：把本地图片交给多模态大模型用自然语言描述/回答问题
        // ------------------------------------------------------------------
        public static async Task<string> AnalyzeImageAsync(
            string imagePath,
            string question,
            CancellationToken ct = default)
        {
            // The whole file is loaded into memory and base64-encoded, so the request grows to
            // about four thirds of the file size; a missing file throws here instead of returning
            // a message.
            byte[] bytes = await File.ReadAllBytesAsync(imagePath, ct).ConfigureAwait(false);
            // The MIME type comes only from the extension, not from the file's contents.
            string mime = GetMime(Path.GetExtension(imagePath));
            string b64 = Convert.ToBase64String(bytes);
            // A blank or whitespace question is replaced by a default request to describe the
            // image's content, text, structure and any charts.
            string prompt = string.IsNullOrWhiteSpace(question)
                ? "请详细描述这张图片的内容、文字与结构，并说明图中数据或图表的含义如果存在。"
                : question;

            // 经由策略层选定视觉理解模型，按 providerId 分发。
            var policy = AiPolicyRegistry.TryGet("image_understand");
            // The provider comparison ignores case; a missing policy or any other provider goes
            // straight to the Qwen path.
            if (string.Equals(policy?.ProviderId, "deepseek", StringComparison.OrdinalIgnoreCase))
            {
                // Null from the DeepSeek helper means skip (no key or a non-success HTTP status);
                // any string, even an error message, is final and stops the fallback.
                string? dsResult = await AnalyzeWithDeepSeekAsync(mime, b64, prompt, policy.Model, ct)
                    .ConfigureAwait(false);
                // 仅当 DeepSeek 返回非 null 才认为成功；失败则降级到 qwen-vl。
                if (dsResult != null) return dsResult;
            }

            // Reached when the policy is not DeepSeek or the DeepSeek attempt returned null.
            return await AnalyzeWithQwenAsync(mime, b64, prompt, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null only to ask for fallback; otherwise returns the parsed answer or a readable
        /// error text.
        /// </summary>
        private static async Task<string?> AnalyzeWithDeepSeekAsync(
            string mime, string b64, string prompt, string? model, CancellationToken ct)
        {
            string deepSeekKey = GetDeepSeekApiKey();
            if (string.IsNullOrWhiteSpace(deepSeekKey))
            {
                return null; // 静默跳过，让调用方降级到 qwen
            }

            string deepSeekBase = GetDeepSeekBaseUrl();
            // Example: a base of ".../v1/" trims to ".../v1" and gains "/chat/completions"; a base
            // already ending in "/chat/completions" is used as it is.
            string dsUrl = deepSeekBase.TrimEnd('/').EndsWith(
                "/chat/completions", StringComparison.OrdinalIgnoreCase)
                ? deepSeekBase.TrimEnd('/')
                : deepSeekBase.TrimEnd('/') + "/chat/completions";

            // This default model name is used when the policy gives none.
            string effectiveModel = string.IsNullOrWhiteSpace(model) ? "deepseek-v4-flash" : model!;

            // Same message shape as the Qwen request: one user turn whose content holds the image
            // as a data URL, then the prompt text.
            var payload = new
            {
                model = effectiveModel,
                messages = new object[]
                {
                    new
                    {
                        role = "user",
                        content = new object[]
                        {
                            new { type = "image_url", image_url = new { url = $"data:{mime};base64,{b64}" } },
                            new { type = "text", text = prompt }
                        }
                    }
                }
            };

            // Each request gets a 180-second timeout, the same as the Qwen call.
            using var resp = await HttpClientManager.PostJsonWithBearerAsync(
                dsUrl,
                payload,
                deepSeekKey,
                TimeSpan.FromSeconds(180)).ConfigureAwait(false);

            // The body is read before the status check; on failure it is discarded.
            string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null; // 静默降级到 qwen
            }

            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only the first choice is used.
            if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                if (choices[0].TryGetProperty("message", out var msg)
                    && msg.TryGetProperty("content", out var content))
                {
                    // String content is returned directly; any other shape, such as an array of
                    // parts, comes back as raw JSON text.
                    return content.ValueKind == JsonValueKind.String
                        ? content.GetString()
                        : content.GetRawText();
                }
            }

            // A 2xx body carrying an "error" object still yields a message, so this case does not
            // fall back to Qwen.
            if (root.TryGetProperty("error", out var err))
            {
                return "图片理解失败：" + AiErrorPresenter.Friendly(err.GetRawText());
            }

            return "图片理解失败：服务返回的内容无法解析，请稍后重试或更换模型。";
        }

        private static async Task<string> AnalyzeWithQwenAsync(
            string mime, string b64, string prompt, CancellationToken ct)
        {
            // Unlike the DeepSeek helper, a missing key ends with a message here, because no
            // further provider remains to fall back to.
            string apiKey = GetConfiguredApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return "未配置千问(阿里百炼 DashScope) API Key，无法进行图片理解。请在「模型服务设置」中确认配置。";
            }

            // 先试策略绑定的视觉模型，再依次回退到候选视觉模型，
            // 只有「模型不存在 / 不可用 / 不支持」这类错误才会换下一个；其它错误直接返回。
            foreach (string model in BuildVisionCandidates())
            {
                // The payload is rebuilt for each candidate, since only the model name changes
                // between attempts.
                var payload = new
                {
                    model = model,
                    messages = new object[]
                    {
                        new
                        {
                            role = "user",
                            content = new object[]
                            {
                                new { type = "image_url", image_url = new { url = $"data:{mime};base64,{b64}" } },
                                new { type = "text", text = prompt }
                            }
                        }
                    }
                };

                // BuildChatUrl re-reads the configured base URL on every attempt.
                using var resp = await HttpClientManager.PostJsonWithBearerAsync(
                    BuildChatUrl(),
                    payload,
                    apiKey,
                    TimeSpan.FromSeconds(180)).ConfigureAwait(false);

                string json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A 2xx response always ends the loop, with an answer, the error object's message
                // or an unparseable-content message.
                if (resp.IsSuccessStatusCode)
                {
                    using var doc = JsonDocument.Parse(json);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
                    {
                        var first = choices[0];
                        if (first.TryGetProperty("message", out var msg) && msg.TryGetProperty("content", out var content))
                        {
                            // content 可能是字符串或数组片段，统一取纯文本
                            return content.ValueKind == JsonValueKind.String ? content.GetString() : content.GetRawText();
                        }
                    }
                    if (root.TryGetProperty("error", out var err))
                    {
                        return "图片理解失败：" + AiErrorPresenter.Friendly(err.GetRawText());
                    }
                    return "图片理解失败：服务返回的内容无法解析，请稍后重试或更换模型。";
                }

                // 模型不存在/不可用 → 换下一个候选视觉模型；其它错误（Key 失效、欠费、限流等）直接返回不在此接着试。
                if (LooksLikeMissingModel(json)) continue;
                // A non-2xx response whose body does not look like a missing-model error stops the
                // loop and reports the status code and body through the friendly error presenter.
                return "图片理解失败：" + AiErrorPresenter.Friendly($"HTTP {(int)resp.StatusCode}: {json}");
            }

            // Reached only when every candidate was rejected as missing, unavailable or
            // unsupported.
            return "图片理解失败：所有候选视觉模型均不可用（请确认账号已开通 qwen-vl 模型权限）。";
        }

        // ------------------------------------------------------------------
        //   文生图：文本描述 -> 图片字节
        // ------------------------------------------------------------------
        public static async Task<(bool ok, string message, byte[]? bytes)> GenerateImageRawAsync(
            string prompt,
            string size,
            CancellationToken ct = default)
        {
            // Image generation runs only through DashScope, so only the Qwen key is checked.
            string apiKey = GetConfiguredApiKey();
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return (false, "未配置千问(阿里百炼 DashScope) API Key，无法进行图片生成。", null);
            }

            // 逐个尝试候选模型，只有「模型不存在/不可用」这类错误会换下一个候选模型；
            // 其它错误（Key 失效、欠费、内容审核等）直接返回。
            foreach (string model in BuildImageCandidates())
            {
                // A blank size falls back to "1024*1024"; n = 1 asks for one image, and only the
                // first result is read later.
                var payload = new
                {
                    model = model,
                    input = new { prompt = prompt },
                    parameters = new { size = string.IsNullOrWhiteSpace(size) ? "1024*1024" : size, n = 1 }
                };

                // 1) 提交异步任务（必须带 X-DashScope-Async 头）
                using var submitReq = new HttpRequestMessage(HttpMethod.Post, BuildImageSynthesisUrl());
                submitReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
                // This header marks the submission as asynchronous, which is why a task id is
                // expected back; TryAddWithoutValidation adds the custom header without format
                // checks.
                submitReq.Headers.TryAddWithoutValidation("X-DashScope-Async", "enable");
                submitReq.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");

                // The submission has a 60-second timeout, shorter than the 180 seconds given to
                // chat calls.
                using var submitResp = await HttpClientManager.SendAsync(
                    submitReq,
                    TimeSpan.FromSeconds(60)).ConfigureAwait(false);

                string submitJson = await submitResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

                // Only a failed submission whose body looks like a missing model moves on to the
                // next candidate; every later failure in this pass, polling errors and timeouts
                // included, returns without trying another model.
                if (!submitResp.IsSuccessStatusCode)
                {
                    // 模型不存在 → 继续试下一个候选模型；其它错误 → 直接返回
                    if (LooksLikeMissingModel(submitJson)) continue;
                    return (false, "图片生成提交失败：" + AiErrorPresenter.Friendly($"HTTP {(int)submitResp.StatusCode}: {submitJson}"), null);
                }

                // Both values come from the submit response: taskId for polling, imageUrl for the
                // case where the result is already present.
                string? taskId = null;
                string? imageUrl = null;
                using (var doc = JsonDocument.Parse(submitJson))
                {
                    var root = doc.RootElement;
                    if (root.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Object)
                    {
                        if (output.TryGetProperty("task_id", out var tid)) taskId = tid.GetString();
                        // 提交任务时就已直接返回结果的情况
                        if (output.TryGetProperty("results", out var results)
                            && results.ValueKind == JsonValueKind.Array
                            && results.GetArrayLength() > 0)
                        {
                            var first = results[0];
                            if (first.TryGetProperty("url", out var urlEl)) imageUrl = urlEl.GetString();
                        }
                    }
                }

                // A result URL in the submit response wins over the task id, and polling is
                // skipped.
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    return await DownloadImageAsync(imageUrl, ct).ConfigureAwait(false);
                }

                // With neither a URL nor a task id there is nothing to poll.
                if (string.IsNullOrEmpty(taskId))
                {
                    return (false, "图片生成失败：服务没有返回图片地址，请稍后重试或更换模型。", null);
                }

                // 2) 轮询异步任务
                DateTime timeoutAt = DateTime.UtcNow.AddSeconds(MaxPollSeconds);
                string finalStatus = "";
                // Each pass first honours cancellation (which exits by exception, not by a tuple),
                // then waits two seconds, so the first status check comes about two seconds after
                // submission.
                while (DateTime.UtcNow < timeoutAt)
                {
                    ct.ThrowIfCancellationRequested();
                    await Task.Delay(2000, ct).ConfigureAwait(false);

                    string statusJson;
                    // The poll response is disposed as soon as its body is read; its HTTP status
                    // is not checked, and the JSON body alone decides what happens next.
                    using (var pollResp = await HttpClientManager.GetWithBearerAsync(
                        BuildTaskUrl(taskId),
                        apiKey,
                        TimeSpan.FromSeconds(30)).ConfigureAwait(false))
                    {
                        statusJson = await pollResp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    }

                    using var statusDoc = JsonDocument.Parse(statusJson);
                    var statusRoot = statusDoc.RootElement;
                    // A body without an "output" object ends the whole generation instead of
                    // polling again.
                    if (!statusRoot.TryGetProperty("output", out var statusOutput) || statusOutput.ValueKind != JsonValueKind.Object)
                    {
                        return (false, "图片生成状态查询失败：服务返回的内容无法解析，请稍后重试。", null);
                    }

                    // A missing "task_status" becomes an empty string, which matches none of the
                    // cases below and so keeps polling.
                    string taskStatus = statusOutput.TryGetProperty("task_status", out var tst) ? tst.GetString() ?? "" : "";
                    // Kept for the timeout message, so the user sees the last status returned.
                    finalStatus = taskStatus;

                    if (taskStatus == "SUCCEEDED")
                    {
                        // A succeeded task with no results array, or an empty one, is reported
                        // apart from a failed task.
                        if (!statusOutput.TryGetProperty("results", out var statusResults)
                            || statusResults.ValueKind != JsonValueKind.Array
                            || statusResults.GetArrayLength() == 0)
                        {
                            return (false, "图片生成成功但结果里没有图片，请换一种描述或换模型重试。", null);
                        }
                        var first = statusResults[0];
                        string? url = first.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
                        // A result item without a URL goes to DescribeTaskFailure, which reads
                        // that item's own code and message fields.
                        if (string.IsNullOrEmpty(url))
                        {
                            return (false, "图片生成失败：" + DescribeTaskFailure(first), null);
                        }
                        return await DownloadImageAsync(url, ct).ConfigureAwait(false);
                    }

                    // These statuses are terminal failures; any other value, empty included, means
                    // keep waiting.
                    if (taskStatus == "FAILED" || taskStatus == "CANCELED" || taskStatus == "UNKNOWN")
                    {
                        return (false, "图片生成失败：" + DescribeTaskFailure(statusOutput), null);
                    }
                }

                // Example: a task that reports the same status for the full 180 seconds ends here
                // with that status named in the message.
                return (false, $"图片生成超时：等了 {MaxPollSeconds} 秒任务还停在「{finalStatus}」，请稍后重试或更换模型。", null);
            }

            // Reached when every candidate model's submission was rejected as missing or
            // unsupported.
            return (false, "图片生成失败：所有候选模型均不可用（请确认账号已开通相应文生图模型）。", null);
        }

        // ------------------------------------------------------------------
        //   候选模型列表（供「试下一个模型」逐个回退）
        // ------------------------------------------------------------------
        // 千问图像理解模型候选：先试策略绑定的，再依次回退到下面的千问模型。
        private static readonly string[] QwenVlFallbacks = new[] { "qwen3.8-max", "qwen3.7-plus", "qwen-vl-max", "qwen-vl-plus" };
        // 万相文生图模型候选：先试策略绑定的，再依次回退到下面的万相模型，挨个试到有可用的为止。
        private static readonly string[] WanModelFallbacks = new[] { "wan2.7-t2i-flash", "wan2.5-t2i-flash", "wan2.2-t2i-flash", "wanx-v1" };

        /// <summary>
        /// The policy-bound model goes first, then the fixed fallbacks in order, with duplicates
        /// skipped; the policy's model is placed first whatever provider the policy names.
        /// </summary>
        private static System.Collections.Generic.List<string> BuildVisionCandidates()
        {
            var list = new System.Collections.Generic.List<string>();
            var policyModel = AiPolicyRegistry.TryGet("image_understand")?.Model;
            // Example: if the policy model equals the third fallback, the list holds it once, at
            // the front, followed by the other three fallbacks.
            if (!string.IsNullOrWhiteSpace(policyModel) && !list.Contains(policyModel!))
            {
                list.Add(policyModel!);
            }
            foreach (string fallback in QwenVlFallbacks)
            {
                if (!list.Contains(fallback)) list.Add(fallback);
            }
            return list;
        }

        /// <summary>
        /// Built the same way as BuildVisionCandidates, using the "image_generate" policy and the
        /// generation fallbacks.
        /// </summary>
        private static System.Collections.Generic.List<string> BuildImageCandidates()
        {
            var list = new System.Collections.Generic.List<string>();
            var policyModel = AiPolicyRegistry.TryGet("image_generate")?.Model;
            if (!string.IsNullOrWhiteSpace(policyModel) && !list.Contains(policyModel!))
            {
                list.Add(policyModel!);
            }
            foreach (string fallback in WanModelFallbacks)
            {
                if (!list.Contains(fallback)) list.Add(fallback);
            }
            return list;
        }

        // ------------------------------------------------------------------
        //   Base URL：读取用户在「模型服务设置」里填的自定义地址
        // ------------------------------------------------------------------
        private static string GetConfiguredBaseUrl()
        {
            // 1) SQLite 里的 qwen_api_base_url（向导 / 旧设置页 遗留）
            try
            {
                // The order is the reverse of the key lookup: a base URL in SQLite takes priority
                // over the one in the settings store.
                string sqliteBase = ConfigService.GetConfigValueAsync<string>("qwen_api_base_url", "")
                    .GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(sqliteBase)) return sqliteBase;
            }
            catch { }
            // 2) 一站式设置
            try
            {
                string? settingsBase = ApiSettings.Load().GetProvider("qwen")?.BaseUrl;
                if (!string.IsNullOrWhiteSpace(settingsBase)) return settingsBase!;
            }
            catch { }
            // Empty means no custom address; BuildChatUrl and BuildNativeApiBase then use their
            // built-in defaults.
            return "";
        }

        // 把生成好的图片从临时 URL 下载成本地文件字节
        // 区分 HTTP 失败与异常，给出明确原因，方便用户重试。
        private static async Task<(bool ok, string message, byte[]? bytes)> DownloadImageAsync(string url, CancellationToken ct)
        {
            try
            {
                // The download gets a 120-second timeout.
                using var imgResp = await HttpClientManager.GetStreamAsync(
                    url,
                    TimeSpan.FromSeconds(120)).ConfigureAwait(false);

                // A non-2xx status becomes a message carrying the code, not an exception.
                if (!imgResp.IsSuccessStatusCode)
                {
                    return (false, $"图片下载失败（HTTP {(int)imgResp.StatusCode}）", null);
                }

                // The whole image is buffered in memory before it is returned as a byte array.
                using var ms = new MemoryStream();
                await imgResp.Content.CopyToAsync(ms).ConfigureAwait(false);
                return (true, "生成成功", ms.ToArray());
            }
            catch (Exception ex)
            {
                // Any exception during the request or the copy is turned into a failure tuple
                // carrying its message.
                return (false, $"图片下载失败: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Maps whatever base URL the user entered to a full OpenAI-compatible chat endpoint; the
        /// rules are checked in order and the first match wins.
        /// </summary>
        private static string BuildChatUrl()
        {
            string baseUrl = GetConfiguredBaseUrl();
            if (!string.IsNullOrWhiteSpace(baseUrl))
            {
                // Examples: ".../compatible-mode/v1" gains "/chat/completions"; ".../api/v1"
                // becomes ".../compatible-mode/v1/chat/completions"; a generic ".../v1" gains
                // "/chat/completions"; a bare host gains the full compatible-mode path.
                string b = baseUrl.TrimEnd('/');
                // 已经是完整端点就直接用
                if (b.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) return b;
                // 已经包含 compatible-mode 的 Base URL，只补 /chat/completions
                if (b.Contains("compatible-mode", StringComparison.OrdinalIgnoreCase)) return b + "/chat/completions";
                // 原生接口根路径（.../api/v1）：换成兼容模式路径
                if (b.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
                    return b.Substring(0, b.Length - "/api/v1".Length) + "/compatible-mode/v1/chat/completions";
                // 已带版本路径的通用 OpenAI 兼容基础 URL，只补 /chat/completions
                if (b.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) return b + "/chat/completions";
                // 否则当成通用 OpenAI 兼容基础 URL，补完整路径
                return b + "/compatible-mode/v1/chat/completions";
            }

            // With no custom base URL, the default DashScope compatible-mode endpoint is used.
            return DashScopeChatUrl;
        }

        /// <summary>
        /// Counterpart of BuildChatUrl for the native API root that image synthesis and task
        /// polling build on.
        /// </summary>
        private static string BuildNativeApiBase()
        {
            string baseUrl = GetConfiguredBaseUrl();
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                return DefaultNativeApiBase;
            }

            string b = baseUrl.TrimEnd('/');

            // 已填的是 OpenAI 兼容基础路径（.../compatible-mode/v1）：把 /compatible-mode 及其后部分换成 /api/v1。
            int compatIdx = b.IndexOf("/compatible-mode", StringComparison.OrdinalIgnoreCase);
            // The index must lie past the scheme prefix, so the match is in the path; example:
            // "host/compatible-mode/v1" keeps "host" and becomes "host/api/v1".
            if (compatIdx > 8) // 比 "https://" 之后的位置靠后，避免被域名里的子串误命中
            {
                return b.Substring(0, compatIdx) + "/api/v1";
            }

            // 已经是原生接口根路径就直接用
            if (b.Contains("/api/v1", StringComparison.OrdinalIgnoreCase))
            {
                // Anything containing "/api/v1" is taken as the native root already and returned
                // unchanged.
                return b;
            }

            // 无法安全推断（比如用户只填了域名），退回非兼容模式的常见形态
            try
            {
                // Keeps only the scheme and authority (host and port) and drops any path; a string
                // that is not an absolute URI throws and falls through to the default.
                var uri = new Uri(b);
                return $"{uri.Scheme}://{uri.Authority}/api/v1";
            }
            catch
            {
                return DefaultNativeApiBase;
            }
        }

        /// <summary>
        /// Path of the asynchronous text-to-image submission under the native root.
        /// </summary>
        private static string BuildImageSynthesisUrl()
        {
            return BuildNativeApiBase() + "/services/aigc/text2image/image-synthesis";
        }

        /// <summary>
        /// Task status URL that GenerateImageRawAsync polls; the task id is appended as it is.
        /// </summary>
        private static string BuildTaskUrl(string taskId)
        {
            return BuildNativeApiBase() + "/tasks/" + taskId;
        }


        // 关键词判断：只有「模型不存在 / 不可用 / 不支持」类错误才应该去试下一个候选模型。
        // Key 失效、余量不足、限流、内容审核等其它错误一律直接返回，不能当成"模型名写错了"接着试下一个。
        private static bool LooksLikeMissingModel(string? json)
        {
            // A null or empty body never counts as a missing-model error, so it stops the fallback
            // loops.
            if (string.IsNullOrEmpty(json)) return false;
            string lower = json!.ToLowerInvariant();
            // The word "model" must appear somewhere in the body; example: "Model not exist"
            // matches, while a rate-limit or invalid-key message that never mentions a model does
            // not.
            if (!lower.Contains("model")) return false;
            return lower.Contains("not exist")
                || lower.Contains("not found")
                || lower.Contains("not support")
                || lower.Contains("unsupported")
                || lower.Contains("unavailable")
                || lower.Contains("invalidparameter");
        }

        /// <summary>
        /// Expects the extension with its leading dot, as Path.GetExtension returns it; the
        /// comparison ignores case.
        /// </summary>
        private static string GetMime(string? extension)
        {
            switch ((extension ?? "").ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".bmp": return "image/bmp";
                // Any other or missing extension, such as ".gif" or none at all, is labelled PNG.
                default: return "image/png";
            }
        }

        // 给个具体原因，方便用户判断：是内容审核拦了、余额不足了、还是模型名写错了
        private static string DescribeTaskFailure(JsonElement node)
        {
            // Missing code or message fields become empty strings.
            string code = node.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            string message = node.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

            // Example: code "X" with an empty message gives "X" after the trim; when both are
            // empty the no-reason message is returned.
            string combined = (code + " " + message).Trim();
            if (string.IsNullOrWhiteSpace(combined))
                return "服务没有给出失败原因，请稍后重试或更换模型。";

            string lower = combined.ToLowerInvariant();
            if (lower.Contains("datainspection") || lower.Contains("data inspection") || lower.Contains("green"))
                return "描述或生成结果没有通过内容安全审核。请把画面描述改中性（避开真实人物、品牌、暴力等元素）后重试。";
            if (lower.Contains("infring"))
                return "描述可能涉及他人形象或版权内容。请改成原创的画面描述后重试。";

            // 余额不足、模型不可用等，交给统一错误说明翻译
            AiErrorInfo info = AiErrorPresenter.Explain(combined);
            // When the explainer classifies the text as a local kind, a generic hint that the task
            // did not finish replaces its message.
            return info.Kind == AiErrorKind.Local
                ? "图片生成任务没有完成。可以换一种画面描述、换模型，或稍后重试。"
                : info.Message;
        }

        /// <summary>
        /// Cuts strings longer than max to their first max characters plus an ellipsis; example:
        /// "abcdefg" with max 5 gives "abcde…", and null or empty input gives "".
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > max ? s.Substring(0, max) + "…" : s;
        }
    }
}
