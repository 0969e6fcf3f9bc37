/*
 * Wraps every backend call. It builds the URL from ApiBaseUrl, attaches the stored user token,
 * unwraps the {code,msg,data} envelope and throws BackendApiException when code is not 1. All GET
 * and POST helpers go through SendWithSessionRecoveryAsync, which detects an expired session,
 * tries one silent re-login through SessionGuard, retries once and turns HTML pages into a
 * descriptive exception. The token file is re-read on every request, so SaveToken and ClearToken
 * take effect on the next call.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 后端API客户端 - 用于连接 PHP 统一后端
/// </summary>
public static class BackendApiClient
{


    /// <summary>
    /// Shared by the typed and raw readers; case-insensitive so "code", "msg" and "data" bind to
    /// the PascalCase ApiResponse properties.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>后端地址：环境变量 AP_API_BASE_URL，未设置时为内置地址。</summary>
    public static string ApiBaseUrl =>
        Environment.GetEnvironmentVariable("AP_API_BASE_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "http://203.0.113.10:88/api";
    public const string WebBaseUrl = "http://www.paper-helper.example";

    private static string GetTokenFilePath()
    {
        return DataDirConfig.GetPath("user_token.txt");
    }

    /// <summary>
    /// Returns null when the token file is missing, empty or unreadable, which IsLoggedIn treats as
    /// logged out. Any I/O error also yields null.
    /// </summary>
    public static string? GetUserToken()
    {
        try
        {
            var tokenPath = GetTokenFilePath();
            if (!File.Exists(tokenPath)) return null;

            var content = File.ReadAllText(tokenPath).Trim();
            if (string.IsNullOrEmpty(content)) return null;

            try
            {
                // Decrypt returns "" instead of throwing on bad input, so a failed decryption
                // falls through to the plain-text check below.
                var decrypted = ConfigService.Decrypt(content);
                if (!string.IsNullOrEmpty(decrypted)) return decrypted;
            }
            catch { }

            // Accepts the content as a plain-text token only if it has no '/' or '+' and is longer
            // than 10 characters, so Base64 text that failed to decrypt is usually not taken as a
            // token. An accepted token is re-saved, which rewrites it encrypted if encryption now
            // succeeds.
            if (!content.Contains("/") && !content.Contains("+") && content.Length > 10)
            {
                SaveToken(content);
                return content;
            }
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Only checks that a token is stored locally; the server is not asked whether it is still
    /// valid.
    /// </summary>
    public static bool IsLoggedIn() => GetUserToken() != null;

    public static void ClearToken()
    {
        try
        {
            var tokenPath = GetTokenFilePath();
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
        }
        catch { }
    }

    /// <summary>
    /// Creates the data directory if needed, then writes the AES ciphertext. If encryption throws,
    /// the token is written as plain text with a warning so the login still persists. Directory or
    /// write errors propagate to the caller.
    /// </summary>
    public static void SaveToken(string token)
    {
        var tokenPath = GetTokenFilePath();
        var directory = Path.GetDirectoryName(tokenPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        try
        {
            var encrypted = ConfigService.Encrypt(token);
            File.WriteAllText(tokenPath, encrypted);
        }
        catch (Exception ex)
        {
            LoggerService.Log("token_encrypt_failed", $"Token AES 加密失败，降级明文存储: {ex.GetType().Name} - {ex.Message}", LogLevel.Warning);
            File.WriteAllText(tokenPath, token);
        }
    }

    /// <summary>
    /// Returns default when there is no body or the envelope deserializes to null. Any code other
    /// than 1 throws with the server's msg and code; for example {"code":0,"msg":"x"} throws with
    /// Code 0.
    /// </summary>
    public static async Task<T?> GetAsync<T>(string endpoint, bool requireAuth = true)
    {
        var json = await GetRawJsonAsync(endpoint, requireAuth);
        if (json == null) return default;

        var response = JsonSerializer.Deserialize<ApiResponse<T>>(json, _jsonOptions);
        if (response == null) return default;

        if (response.Code != 1)
            throw new BackendApiException(response.Msg ?? "请求失败", response.Code);

        return response.Data;
    }

    /// <summary>
    /// Same envelope handling as GetAsync, with body serialized as the JSON request content.
    /// </summary>
    public static async Task<T?> PostAsync<T>(string endpoint, object body, bool requireAuth = true)
    {
        var json = await PostRawJsonAsync(endpoint, body, requireAuth);
        if (json == null) return default;

        var response = JsonSerializer.Deserialize<ApiResponse<T>>(json, _jsonOptions);
        if (response == null) return default;

        if (response.Code != 1)
            throw new BackendApiException(response.Msg ?? "请求失败", response.Code);

        return response.Data;
    }

    /// <summary>
    /// Returns the data field as an untyped JsonElement, so callers such as the policy sync can
    /// probe properties themselves.
    /// </summary>
    public static async Task<JsonElement?> GetRawAsync(string endpoint, bool requireAuth = true)
    {
        var json = await GetRawJsonAsync(endpoint, requireAuth);
        if (json == null) return null;

        var response = JsonSerializer.Deserialize<ApiResponse<JsonElement>>(json, _jsonOptions);
        if (response == null) return null;

        if (response.Code != 1)
            throw new BackendApiException(response.Msg ?? "请求失败", response.Code);

        return response.Data;
    }

    /// <summary>
    /// POST counterpart of GetRawAsync, with the same envelope checks.
    /// </summary>
    public static async Task<JsonElement?> PostRawAsync(string endpoint, object body, bool requireAuth = true)
    {
        var json = await PostRawJsonAsync(endpoint, body, requireAuth);
        if (json == null) return null;

        var response = JsonSerializer.Deserialize<ApiResponse<JsonElement>>(json, _jsonOptions);
        if (response == null) return null;

        if (response.Code != 1)
            throw new BackendApiException(response.Msg ?? "请求失败", response.Code);

        return response.Data;
    }

    /// <summary>
    /// 统计上报等「即发即弃」调用：HTTP 失败时静默丢弃，不把异常抛给调用方。
    /// </summary>
    public static async Task PostFireAndForgetAsync(string endpoint, object body, bool requireAuth = true)
    {
        try
        {
            // The response envelope is not inspected, so business failures are ignored along with
            // exceptions, including the 401 thrown when no token is stored.
            _ = await PostRawJsonAsync(endpoint, body, requireAuth);
        }
        catch
        {
            // 统计这类上报对用户体验无影响，吞掉异常。
        }
    }

    /// <summary>
    /// Goes straight to HttpClientManager, with no token and no session recovery.
    /// </summary>
    public static async Task<HttpResponseMessage?> DownloadAsync(string url, TimeSpan? timeout = null)
    {
        return await HttpClientManager.GetStreamAsync(url, timeout);
    }

    /// <summary>
    /// 发送 GET 请求（带会话自愈，超时 10 秒）。
    /// </summary>
    private static async Task<string?> GetRawJsonAsync(string endpoint, bool requireAuth)
    {
        return await SendWithSessionRecoveryAsync(endpoint, requireAuth,
            token => HttpClientManager.GetAsync($"{ApiBaseUrl}/{endpoint}", token, TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// 发送 POST JSON 请求（带会话自愈，超时 10 秒）。
    /// </summary>
    private static async Task<string?> PostRawJsonAsync(string endpoint, object body, bool requireAuth)
    {
        return await SendWithSessionRecoveryAsync(endpoint, requireAuth,
            token => HttpClientManager.PostJsonAsync($"{ApiBaseUrl}/{endpoint}", body, token, TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// 统一请求骨架：
    ///   1. 需要鉴权但无 Token → 直接抛 401
    ///   2. 发请求 + 读响应
    ///   3. 检测鉴权失效（业务码 / HTTP 状态 / HTML 响应）→ 首次请求时静默续期，成功则重试一次
    ///   4. 续期失败 → 标记登出；HTML 响应抛出明确异常，否则返回响应正文
    /// </summary>
    private static async Task<string?> SendWithSessionRecoveryAsync(string endpoint, bool requireAuth, Func<string?, Task<HttpResponseMessage?>> send)
    {
        // Counts successful re-logins. It limits the loop to one retry, so a session that keeps
        // failing cannot loop.
        var attempt = 0;
        while (true)
        {
            // The token is re-read on each pass, so the retry picks up any token saved during the
            // silent re-login.
            var token = GetUserToken();
            if (requireAuth && string.IsNullOrEmpty(token))
                throw new BackendApiException("未登录，请先登录", 401);
            // False for anonymous calls, so their failures never trigger a re-login or a sign-out.
            var hadToken = requireAuth && !string.IsNullOrEmpty(token);

            var response = await send(token);
            var body = await response!.Content.ReadAsStringAsync();
            var httpStatus = (int)response.StatusCode;

            // HTML 响应无法解析业务码，以 HTTP 状态码代替
            var isHtml = body.TrimStart().StartsWith("<");
            // For HTML bodies the HTTP status stands in for the business code; for example, an
            // HTML 401 page gives code 401 and msg null to SessionGuard.
            int code;
            string? msg;
            if (isHtml)
            {
                code = httpStatus;
                msg = null;
            }
            else
            {
                var parsed = ReadCodeAndMsg(body);
                code = parsed.Code;
                msg = parsed.Msg;
            }

            bool sessionInvalid = hadToken && SessionGuard.IsAuthFailure(code, httpStatus, msg);

            if (sessionInvalid)
            {
                var recovered = false;
                // Re-login is tried only on the first pass. If the retried request fails
                // authentication again, attempt is 1, recovered stays false and the session is
                // marked signed out.
                if (attempt == 0)
                {
                    recovered = await SessionGuard.TrySilentReloginAsync(endpoint);
                }
                if (recovered)
                {
                    attempt++;
                    continue; // 续期成功后重试一次
                }
                // Execution then falls through: a JSON body is still returned, so the typed caller
                // throws with the server's own msg and code.
                SessionGuard.MarkSignedOut(endpoint, code, msg);
            }

            // HTML 响应 → 抛出带页面详情的明确异常
            if (isHtml)
                throw BuildHtmlBackendException(endpoint, httpStatus, body);

            // Non-2xx JSON responses are returned too; the HTTP status only feeds authentication
            // detection, and errors surface through the envelope code.
            return body;
        }
    }

    /// <summary>从 ApiResponse JSON 中读取 code 与 msg，供鉴权失效判定使用。HTML/解析失败时返回(0,null)。</summary>
    private static (int Code, string? Msg) ReadCodeAndMsg(string json)
    {
        try
        {
            // Used only for authentication detection. For example, {"code":401,"msg":"expired"}
            // gives (401,"expired"), while a non-object or unparseable body gives (0,null) instead
            // of throwing.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return (0, null);

            var code = root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt32() : 0;
            var msg = root.TryGetProperty("msg", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            return (code, msg);
        }
        catch
        {
            return (0, null);
        }
    }

    /// <summary>
    /// 把「返回 HTML 而非 JSON」归因为明确异常：去标签后截取正文前 600 字作为错误详情，
    /// 让日志与弹窗都能指出具体页面。
    /// </summary>
    private static BackendApiException BuildHtmlBackendException(string endpoint, int statusCode, string content)
    {
        // 正文可能很大，截取前 600 字符 + HTML 去标签避免日志爆炸
        var plain = System.Text.RegularExpressions.Regex.Replace(content, @"<[^>]+>", " ");
        // Collapses the whitespace left where tags were removed; for example,
        // "<h1>Bad</h1>\n<p>Gateway</p>" becomes "Bad Gateway".
        plain = System.Text.RegularExpressions.Regex.Replace(plain, @"\s+", " ").Trim();
        if (string.IsNullOrEmpty(plain)) plain = "(空 HTML)";
        // Keeps the first 600 characters plus an ellipsis, so the message length stays bounded
        // whatever the page size.
        if (plain.Length > 600) plain = plain[..600] + "…";

        return new BackendApiException(
            $"服务器返回 HTML 而非 JSON（{statusCode}）。接口 {endpoint}，服务端详情：{plain}",
            statusCode);
    }

    /// <summary>
    /// Probes the login endpoint. Any call that returns without an exception counts as reachable,
    /// and the exception type picks the message shown.
    /// </summary>
    public static async Task<(bool success, string? errorMessage)> CheckConnectivityAsync()
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // WaitAsync with its own 5-second token bounds the wait independently of the timeout
            // passed to HttpClientManager.
            _ = await HttpClientManager.GetAsync($"{ApiBaseUrl}/user/login", null, TimeSpan.FromSeconds(5)).WaitAsync(cts.Token);
            return (true, null);
        }
        catch (TaskCanceledException)
        {
            return (false, $"无法连接到服务器（{ApiBaseUrl}），请检查网络连接。\n\n可能原因：\n1. 网络未连接\n2. 防火墙阻止了连接\n3. 后端服务未启动");
        }
        catch (HttpRequestException ex)
        {
            return (false, $"网络请求失败：{ex.Message}\n\n服务器地址：{ApiBaseUrl}\n请检查网络和防火墙设置。");
        }
        catch (Exception ex)
        {
            return (false, $"连接检测异常：{ex.Message}");
        }
    }

    /// <summary>
    /// Envelope shape shared by every endpoint; Code 1 means success throughout this class.
    /// </summary>
    private class ApiResponse<T>
    {
        public int Code { get; set; }
        public string Msg { get; set; } = "";
        public T? Data { get; set; }
    }
}

/// <summary>
/// Code carries the business code, 401 for a missing login, or the HTTP status when the server
/// returned HTML.
/// </summary>
public class BackendApiException : Exception
{
    public int Code { get; }
    public BackendApiException(string message, int code = 0) : base(message) => Code = code;
}
