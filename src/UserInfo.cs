/*
 * The logged-in user's profile as returned at login and kept locally. CanUseCustomKey is a
 * permission flag carried with it.
 */
namespace AcademicPaperAssistant;

/// <summary>登录用户信息（登录接口 userinfo；本地存 user_info.json）。</summary>
public class UserInfo
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string Email { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Avatar { get; set; } = "";
    public bool CanUseCustomKey { get; set; }
}
