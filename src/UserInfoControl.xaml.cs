/*
 * Shows the user's name, points balance and level in a header control and a popup menu, and
 * handles the menu's account actions. Loading and logging in both call UpdateUserInfoDisplay. It
 * checks the stored token, refreshes server-side permission data, fetches the balance and reads
 * the local user_info.json for a display name, falling back to the guest view on failure. Points
 * changes pushed through the static PointsService event update only the points texts.
 * SetUserInfoDisplay writes every label and switches which menu buttons are shown to guests and to
 * logged-in users.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant;

public partial class UserInfoControl : UserControl
{
    /// <summary>
    /// Subscribes to the static points event at construction; the matching unsubscribe is in the
    /// Unloaded handler, so the static event stops referencing this control once it is unloaded.
    /// </summary>
    public UserInfoControl()
    {
        InitializeComponent();

        Loaded += UserInfoControl_Loaded;
        Unloaded += UserInfoControl_Unloaded;

        PointsService.OnPointsChanged += OnPointsServiceChanged;
    }

    private async void UserInfoControl_Loaded(object sender, RoutedEventArgs e)
    {
        await UpdateUserInfoDisplay();
    }

    private void UserInfoControl_Unloaded(object sender, RoutedEventArgs e)
    {
        PointsService.OnPointsChanged -= OnPointsServiceChanged;
    }

    /// <summary>
    /// Writes through Dispatcher.Invoke so the text blocks are updated on the UI thread whichever
    /// thread raises the event; only the header and popup points texts change, never the name,
    /// level or menus.
    /// </summary>
    private void OnPointsServiceChanged(int remainingPoints)
    {
        Dispatcher.Invoke(() =>
        {
            var displayText = $"{remainingPoints} 积分";
            PointsTextBlock.Text = displayText;

            if (PopupPointsTextBlock != null)
            {
                PopupPointsTextBlock.Text = $"剩余积分: {remainingPoints}";
            }
        });
    }

    /// <summary>
    /// Three outcomes: no token gives the guest view without any network call; a token gives the
    /// logged-in view with the fetched balance; any exception escaping these steps gives the guest
    /// view again.
    /// </summary>
    public async Task UpdateUserInfoDisplay()
    {
        try
        {
            if (string.IsNullOrEmpty(GetUserToken()))
            {
                SetUserInfoDisplay("访客用户", "0 积分", false);
                return;
            }

            // Runs before the balance fetch and swallows its own errors, so a failed verify never
            // blocks the display.
            await RefreshUserPermissionAsync();

            var balance = await PointsService.GetBalanceAsync(true);
            // A null balance is shown as 0 points.
            int totalPoints = balance?.TotalPoints ?? 0;

            // The name starts as a generic label; a non-empty nickname wins, otherwise the
            // username is used, and a missing or unparsable file keeps the default because the
            // inner catch ignores the error.
            string userName = "用户";
            try
            {
                var userInfoPath = DataDirConfig.GetPath("user_info.json");
                if (File.Exists(userInfoPath))
                {
                    var json = File.ReadAllText(userInfoPath);
                    var userInfo = System.Text.Json.JsonSerializer.Deserialize<UserInfo>(json);
                    if (userInfo != null)
                    {
                        userName = !string.IsNullOrEmpty(userInfo.Nickname) ? userInfo.Nickname : userInfo.Username;
                    }
                }
            }
            catch { }

            SetUserInfoDisplay(userName, $"{totalPoints} 积分", true);
        }
        catch (Exception)
        {
            SetUserInfoDisplay("访客用户", "0 积分", false);
        }
    }

    /// <summary>
    /// All writes happen inside one Dispatcher.Invoke, so callers on any thread can use it, and
    /// each element is null-checked before it is set.
    /// </summary>
    private void SetUserInfoDisplay(string userName, string pointsText, bool isLoggedIn)
    {
        Dispatcher.Invoke(() =>
        {
            if (PointsTextBlock != null) PointsTextBlock.Text = pointsText;
            if (UserNameTextBlock != null) UserNameTextBlock.Text = userName;
            if (UserLevelTextBlock != null) UserLevelTextBlock.Text = isLoggedIn ? "正式用户" : "访客";

            if (PopupUserNameTextBlock != null) PopupUserNameTextBlock.Text = userName;
            // pointsText arrives with its suffix, which is stripped here: "120 积分" becomes "剩余积分:
            // 120".
            if (PopupPointsTextBlock != null) PopupPointsTextBlock.Text = $"剩余积分: {pointsText.Replace(" 积分", "")}";
            if (PopupVIPStatusTextBlock != null) PopupVIPStatusTextBlock.Text = $"会员状态: {(isLoggedIn ? "正式用户" : "访客")}";

            UpdateMenuVisibility(isLoggedIn);
        });
    }

    /// <summary>
    /// Logged-in users see recharge, settings, API settings, help and logout; guests see only
    /// register and login, and every other listed button is collapsed.
    /// </summary>
    private void UpdateMenuVisibility(bool isLoggedIn)
    {
        if (isLoggedIn)
        {
            if (RegisterButton != null) RegisterButton.Visibility = Visibility.Collapsed;
            if (LoginButton != null) LoginButton.Visibility = Visibility.Collapsed;
            if (RechargeButton != null) RechargeButton.Visibility = Visibility.Visible;
            if (SettingsButton != null) SettingsButton.Visibility = Visibility.Visible;
            if (ApiSettingsButton != null) ApiSettingsButton.Visibility = Visibility.Visible;
            if (HelpButton != null) HelpButton.Visibility = Visibility.Visible;
            if (LogoutSeparator != null) LogoutSeparator.Visibility = Visibility.Visible;
            if (LogoutButton != null) LogoutButton.Visibility = Visibility.Visible;
        }
        else
        {
            if (RegisterButton != null) RegisterButton.Visibility = Visibility.Visible;
            if (LoginButton != null) LoginButton.Visibility = Visibility.Visible;
            if (RechargeButton != null) RechargeButton.Visibility = Visibility.Collapsed;
            if (SettingsButton != null) SettingsButton.Visibility = Visibility.Collapsed;
            if (ApiSettingsButton != null) ApiSettingsButton.Visibility = Visibility.Collapsed;
            if (HelpButton != null) HelpButton.Visibility = Visibility.Collapsed;
            if (LogoutSeparator != null) LogoutSeparator.Visibility = Visibility.Collapsed;
            if (LogoutButton != null) LogoutButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Maps a null token to an empty string, so callers need only the IsNullOrEmpty check.
    /// </summary>
    private static string GetUserToken() => BackendApiClient.GetUserToken() ?? "";

    /// <summary>
    /// Calls the user/verify endpoint and applies two independent updates from the returned JSON
    /// object: a server-issued key and the custom-key permission flag. Anything other than a JSON
    /// object is ignored, and every exception is swallowed, so this method never fails its caller.
    /// </summary>
    private static async Task RefreshUserPermissionAsync()
    {
        try
        {
            var data = await BackendApiClient.GetRawAsync("user/verify", true);
            if (data == null) return;
            var root = data.Value;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return;

            if (root.TryGetProperty("deepseek_key", out var keyProp))
            {
                var rawKey = keyProp.GetString();
                if (!string.IsNullOrEmpty(rawKey))
                {
                    // Only the key's length is logged, never its value.
                    await LoggerService.LogAsync("verify_key_raw", $"/user/verify 返回 deepseek_key, length={rawKey.Length}", LogLevel.Info);
                    // A null result means decryption failed; in that case the cached key is left
                    // unchanged.
                    var key = ConfigService.TryDecryptServerKey(rawKey);
                    if (key != null)
                    {
                        await LoggerService.LogAsync("verify_key_decrypted", "AES解密成功", LogLevel.Info);
                        await ConfigService.UpdateCachedApiKeyAsync("deepseek_api_key", key);
                    }
                    else
                    {
                        await LoggerService.LogAsync("verify_key_decrypt_failed", "AES解密失败，跳过", LogLevel.Info);
                    }
                }
            }

            if (root.TryGetProperty("user", out var userProp) &&
                userProp.TryGetProperty("can_use_custom_key", out var ucProp))
            {
                // Any nonzero integer means allowed: 0 gives false, 1 or 2 gives true; a
                // non-integer value throws and is swallowed by the catch below.
                var newVal = ucProp.GetInt32() != 0;
                var userInfoPath = DataDirConfig.GetPath("user_info.json");
                UserInfo? userInfo = null;
                if (File.Exists(userInfoPath))
                    userInfo = System.Text.Json.JsonSerializer.Deserialize<UserInfo>(File.ReadAllText(userInfoPath));
                // The file is rewritten only when it already exists, parses, and holds a different
                // flag, so a repeated verify with the same value causes no write.
                if (userInfo != null && userInfo.CanUseCustomKey != newVal)
                {
                    userInfo.CanUseCustomKey = newVal;
                    File.WriteAllText(userInfoPath, System.Text.Json.JsonSerializer.Serialize(userInfo));
                }
            }
        }
        catch (BackendApiException) { }
        catch (Exception) { }
    }

    private void UserInfoButton_Click(object sender, MouseButtonEventArgs e)
    {
        if (UserMenuPopup != null)
        {
            // Toggles the popup, and marks the mouse event handled so it does not route further.
            UserMenuPopup.IsOpen = !UserMenuPopup.IsOpen;
            e.Handled = true;
        }
    }

    private void RechargePoints_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        WebBrowserHelper.OpenRechargePage();
    }

    private void RegisterAccount_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "http://www.paper-portal.example/index/user/register.html",
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"打开注册页面失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        var loginWindow = new LoginWindow();
        // ShowDialog returns a nullable bool; only an explicit true triggers the refresh, so
        // closing or cancelling leaves the display unchanged.
        if (loginWindow.ShowDialog() == true)
        {
            // 登录回复已存入平台 Key，重建 AI 提供商后再刷新显示
            await App.ReapplyProvidersAsync();
            await UpdateUserInfoDisplay();
        }
    }

    private void AccountSettings_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        WebBrowserHelper.OpenAccountSettings();
    }

    private void ApiSettings_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        var parentWindow = Window.GetWindow(this);
        AcademicPaperAssistant.Services.WindowManager.OpenToolWindow("ApiSettings", "API设置");
    }

    private void HelpCenter_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;
        var parentWindow = Window.GetWindow(this) as MainWindow;
        // The help page opens only when the hosting window is a MainWindow; otherwise nothing
        // happens.
        parentWindow?.ShowHelpPage();
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;

        try
        {
            var (hasUpdate, versionInfo) = await UpdateService.CheckForUpdatesAsync();
            // A reported update whose version info is null is treated as no update and shows the
            // up-to-date message.
            if (hasUpdate && versionInfo != null)
            {
                // Whether the update is forced comes from the version info itself.
                var updateWindow = new UpdateWindow(versionInfo, versionInfo.ForceUpdate);
                updateWindow.ShowDialog();
            }
            else
            {
                MessageBox.Show(
                    $"当前已是最新版本！\n\n当前版本：{UpdateService.CurrentVersion}",
                    "检查更新",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("manual_check_update_failed", ex);
            MessageBox.Show(
                $"检查更新失败：{ex.Message}\n\n请检查网络连接后重试。",
                "错误",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        if (UserMenuPopup != null) UserMenuPopup.IsOpen = false;

        // Nothing is cleared unless the user confirms with Yes.
        var result = MessageBox.Show("确定要退出登录吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // The token, config cache and points cache are cleared before the login prompt, so
                // the old account's data is gone whether or not the user logs back in.
                BackendApiClient.ClearToken();
                ConfigService.ClearCache();
                PointsService.ClearCache();

                MessageBox.Show("已退出当前账号，部分功能将受限，请重新登录以获得完整体验。",
                    "提示", MessageBoxButton.OK, MessageBoxImage.Information);

                var loginWindow = new LoginWindow();
                if (loginWindow.ShowDialog() == true)
                {
                    // Same order as Login_Click: rebuild the providers first, then refresh the
                    // display.
                    await App.ReapplyProvidersAsync();
                    await UpdateUserInfoDisplay();
                }
                else
                {
                    // Declining to log in again sets the guest view directly.
                    SetUserInfoDisplay("访客用户", "0 积分", false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("退出登录失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
