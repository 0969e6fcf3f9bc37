using System.Text.Json;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 记住的登录凭据：勾选「记住密码」时以 AES 加密存入数据目录，供登录窗口回填与会话静默续期使用。
/// </summary>
public static class CredentialStore
{
    private static string FilePath => DataDirConfig.GetPath("credential.dat");

    public static bool TryRead(out string account, out string password)
    {
        account = "";
        password = "";
        try
        {
            if (!File.Exists(FilePath)) return false;
            var json = ConfigService.Decrypt(File.ReadAllText(FilePath).Trim());
            var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (saved == null || !saved.TryGetValue("account", out var a) || !saved.TryGetValue("password", out var p))
                return false;
            account = a;
            password = p;
            return !string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(password);
        }
        catch
        {
            return false;
        }
    }

    public static void Save(string account, string password, bool remember)
    {
        try
        {
            if (!remember)
            {
                if (File.Exists(FilePath)) File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(new Dictionary<string, string> { ["account"] = account, ["password"] = password });
            File.WriteAllText(FilePath, ConfigService.Encrypt(json));
        }
        catch (Exception ex)
        {
            LoggerService.Log("credential_save_failed", ex.Message, LogLevel.Warning);
        }
    }
}
