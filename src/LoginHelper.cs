using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant;

/// <summary>登录状态（与 BackendApiClient.IsLoggedIn 同一判定：本地存有用户令牌）。</summary>
public static class LoginHelper
{
    public static bool IsLoggedIn() => BackendApiClient.IsLoggedIn();

    public static bool IsUserLoggedIn() => BackendApiClient.IsLoggedIn();
}
