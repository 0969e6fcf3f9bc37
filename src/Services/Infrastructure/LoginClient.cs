/*
 * Logs an account in against the backend and saves the result. LoginAsync checks connectivity,
 * then posts account and password to /user/login. It rejects HTML replies and replies whose code
 * is not 1, and it requires a userinfo object carrying a token. It may also decrypt a
 * server-issued key. Every failure returns a LoginResult from Fail instead of throwing. ApplyAsync
 * is the separate step that stores the token, caches the key and writes user_info.json, and a
 * later LoginAsync reads that file back.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 登录客户端 V3.0.0
/// 使用固化 API 地址发送登录请求
/// </summary>
public static class LoginClient
{
    private static string EmbeddedApiBase => BackendApiClient.ApiBaseUrl;

    /// <summary>
    /// Lets the reply's properties bind to ApiResponse regardless of letter case.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNameCaseInsensitive = true };

    public static async Task<LoginResult> LoginAsync(string account, string password)
    {
        // 步骤1: 检查网络连接
        var (isConnected, connectError) = await BackendApiClient.CheckConnectivityAsync();
        if (!isConnected)
        {
            // The connectivity error text is returned as-is, and no login request is sent.
            return Fail(connectError);
        }

        // 步骤2: 发送登录请求（30秒超时）
        try
        {
            var loginUrl = $"{EmbeddedApiBase}/user/login";
            var body = new { account, password };

            await LoggerService.LogAsync("login_request",
                $"POST {loginUrl}, account={account}",
                LogLevel.Info);

            var response = await HttpClientManager.PostJsonAsync(
                loginUrl, body, token: null, timeout: TimeSpan.FromSeconds(30));

            var json = await response.Content.ReadAsStringAsync();

            await LoggerService.LogAsync("login_response",
                $"状态码: {response.StatusCode}, Content-Type: {response.Content.Headers.ContentType}, 长度: {json.Length}",
                LogLevel.Info);

            // 检查是否是 HTML（API 被错误路由到 Web 服务器）
            if (json.TrimStart().StartsWith("<"))
            {
                await LoggerService.LogAsync("login_error",
                    $"API 返回 HTML 而非 JSON。状态码：{response.StatusCode}\n响应内容：{Trunc(json, 500)}",
                    LogLevel.Info);
                return Fail(
                    $"服务器错误（{response.StatusCode}）：API 返回了 HTML 页面而非 JSON 数据。\n" +
                    $"请检查：\n" +
                    $"1. 后端服务是否正常运行\n" +
                    $"2. API 地址是否正确：{EmbeddedApiBase}\n" +
                    $"3. 查看日志文件获取详细信息");
            }

            // 解析登录响应
            var result = JsonSerializer.Deserialize<ApiResponse>(json, _json);

            // Fails when the reply is null, its code is not 1, or data is absent. The server's msg
            // is used when present.
            if (result == null || result.Code != 1 || result.Data == null)
            {
                var msg = result?.Msg ?? "登录失败，请检查账号和密码";
                return Fail(msg);
            }

            var data = result.Data.Value;

            // userinfo 是必须字段 — 解析用户信息
            if (!data.TryGetProperty("userinfo", out var userinfo))
            {
                return Fail("登录响应缺少 userinfo 字段，请联系管理员");
            }

            // API端密钥下发（加密传输）
            string? decryptedKey = null;
            // Handled only when the property is a non-empty string. A non-string value makes
            // GetString throw, and the generic catch below handles it.
            if (data.TryGetProperty("deepseek_key", out var keyProp) &&
                !string.IsNullOrEmpty(keyProp.GetString()))
            {
                var rawKey = keyProp.GetString()!;
                await LoggerService.LogAsync("login_key_raw",
                    $"登录返回 deepseek_key, length={rawKey.Length}",
                    LogLevel.Info);
                // Stays null when decryption fails, so the result carries no key and ApplyAsync
                // skips caching it.
                decryptedKey = ConfigService.TryDecryptServerKey(rawKey);
                await LoggerService.LogAsync("login_key_" + (decryptedKey != null ? "decrypted" : "decrypt_failed"),
                    decryptedKey != null ? "AES解密成功" : "AES解密失败，Key 不保存",
                    LogLevel.Info);
            }

            // Missing or wrongly typed fields become "" or 0 through the helpers below, so only a
            // missing token stops the login.
            var user = new UserInfo
            {
                Id = ReadInt(userinfo, "id"),
                Username = ReadString(userinfo, "username"),
                Nickname = ReadString(userinfo, "nickname"),
                Email = ReadString(userinfo, "email"),
                Mobile = ReadString(userinfo, "mobile"),
                Avatar = ReadString(userinfo, "avatar"),
                CanUseCustomKey = userinfo.TryGetProperty("can_use_custom_key", out var ckv) && ToBool(ckv)
            };

            // 保留本地已知的 can_use_custom_key（服务端 userinfo 可能不返回此字段）
            // 只在字段不存在时才使用旧值，避免 false 覆盖已有的 true
            if (!userinfo.TryGetProperty("can_use_custom_key", out _))
            {
                // Any read or parse error is ignored, leaving CanUseCustomKey false.
                try
                {
                    var savedInfoPath = DataDirConfig.GetPath("user_info.json");
                    if (File.Exists(savedInfoPath))
                    {
                        var savedInfo = System.Text.Json.JsonSerializer.Deserialize<UserInfo>(File.ReadAllText(savedInfoPath));
                        if (savedInfo != null && savedInfo.CanUseCustomKey)
                        {
                            user.CanUseCustomKey = true;
                        }
                    }
                }
                catch { }
            }

            // V3.0.0: 登录 JWT 为必需字段，缺失时告知用户而非静默降级
            var token = ReadString(userinfo, "token");
            // The token is read from inside userinfo, not from the top level of data.
            if (string.IsNullOrEmpty(token))
            {
                return Fail("登录响应缺少 token，请重试或联系管理员");
            }

            var loginResult = new LoginResult
            {
                Success = true,
                Message = "",
                Token = token,
                DeepSeekApiKey = decryptedKey,
                UserInfo = user
            };

            return loginResult;
        }
        catch (HttpRequestException httpEx)
        {
            // Order matters: network and JSON failures get specific messages before the catch-all
            // handles everything else.
            await LoggerService.LogErrorAsync("login_network_error", httpEx);
            return Fail(
                $"网络请求失败：{httpEx.Message}\n\n服务器地址：{EmbeddedApiBase}\n请检查网络连接与防火墙。");
        }
        catch (JsonException jsonEx)
        {
            await LoggerService.LogErrorAsync("login_json_error", jsonEx);
            return Fail($"JSON 解析失败：{jsonEx.Message}\n\n这通常表示后端返回了非 JSON 数据，请查看日志。");
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("login_unknown_error", ex);
            return Fail($"登录请求异常：{ex.Message}\n\n服务器地址：{EmbeddedApiBase}");
        }
    }

    public static async Task ApplyAsync(LoginResult result)
    {
        // Expects a successful LoginAsync result. The token is saved first, then the key only when
        // non-empty, then the user info.
        BackendApiClient.SaveToken(result.Token);

        // 存储从服务端下发的方案密钥
        if (!string.IsNullOrEmpty(result.DeepSeekApiKey))
        {
            await ConfigService.UpdateCachedApiKeyAsync("deepseek_api_key", result.DeepSeekApiKey);
        }

        // 保存到本地文件供离线使用
        if (result.UserInfo != null)
        {
            var infoPath = DataDirConfig.GetPath("user_info.json");
            var infoDir = Path.GetDirectoryName(infoPath);
            if (!string.IsNullOrEmpty(infoDir)) Directory.CreateDirectory(infoDir);
            // Overwrites the whole file. LoginAsync reads this file back when the server omits
            // can_use_custom_key.
            File.WriteAllText(infoPath, JsonSerializer.Serialize(result.UserInfo));
        }
    }

    /// <summary>
    /// Token is "" and UserInfo is an empty object rather than null, so callers can read both
    /// without null checks.
    /// </summary>
    private static LoginResult Fail(string message) => new()
    {
        Success = false,
        Message = message,
        Token = "",
        UserInfo = new UserInfo()
    };

    /// <summary>
    /// Example: an 800-character body is cut to its first 500 characters.
    /// </summary>
    private static string Trunc(string s, int max) => s.Length <= max ? s : s[..max];

    // 安全读取 JSON 字符串属性（缺失或 null 返回空字符串）
    private static string ReadString(JsonElement obj, string name)
    {
        // Returns "" when the property is absent or is not a JSON string, so for example a numeric
        // value also yields "".
        if (!obj.TryGetProperty(name, out var v)) return "";
        if (v.ValueKind != JsonValueKind.String) return "";
        return v.GetString() ?? "";
    }

    // 安全读取 JSON 整数属性（缺失返回 0）
    private static int ReadInt(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var v)) return 0;
        if (v.ValueKind != JsonValueKind.Number) return 0;
        // GetInt32 throws for fractional or out-of-range numbers, and LoginAsync's generic catch
        // handles that.
        return v.GetInt32();
    }

    // JSON 值转 C# bool — 服务端可能返回 1/true 或 0/false
    private static bool ToBool(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => v.GetInt32() != 0,
        JsonValueKind.String => v.GetString() is "1" or "true",
        _ => false
    };
}
