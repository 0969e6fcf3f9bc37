namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 会话守卫：判定后端响应是否为鉴权失效，用记住的凭据静默续期，续期失败时标记登出。
/// </summary>
public static class SessionGuard
{
    public static bool IsAuthFailure(int code, int httpStatus, string? msg)
    {
        if (code == 401 || httpStatus == 401) return true;
        if (string.IsNullOrEmpty(msg)) return false;
        return msg.Contains("请先登录") || msg.Contains("登录已过期") || msg.Contains("登录失效");
    }

    public static async Task<bool> TrySilentReloginAsync(string endpoint)
    {
        if (!CredentialStore.TryRead(out var account, out var password))
            return false;
        try
        {
            var result = await LoginClient.LoginAsync(account, password);
            if (!result.Success) return false;
            await LoginClient.ApplyAsync(result);
            await LoggerService.LogAsync("session_relogin", $"会话已静默续期: {endpoint}", LogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("session_relogin_failed", ex);
            return false;
        }
    }

    public static void MarkSignedOut(string endpoint, int code, string? msg)
    {
        BackendApiClient.ClearToken();
        LoggerService.Log("session_signed_out", $"接口 {endpoint} 鉴权失效（{code}）：{msg}", LogLevel.Warning);
    }
}
