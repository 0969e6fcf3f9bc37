/*
 * Collects an account and password, checks them locally, sends them to LoginClient and, on
 * success, applies the result and exposes it to the caller through LoginSuccess, CurrentUser and
 * UserToken before closing with DialogResult true. The constructor fills both fields from
 * CredentialStore when a saved pair exists, and it sends Enter in the password box to the same
 * handler as the button. ShowLoading, ShowError and HideError are the only methods that change the
 * busy overlay and the error panel. LoginResult is the outcome the window reads, and ApiResponse
 * is a code, message and JSON data shape.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant
{
    public partial class LoginWindow : Window
    {
        /// <summary>
        /// Stays false unless the success branch runs, so a caller can tell a real login from the
        /// window simply being closed.
        /// </summary>
        public bool LoginSuccess { get; private set; } = false;
        public UserInfo? CurrentUser { get; private set; }
        public string UserToken { get; private set; } = "";
        
        public LoginWindow()
        {
            InitializeComponent();
            // 登录窗口信号机制：Loaded 时机窗口可能尚未创建 HWND
            SourceInitialized += (s, e) => WindowCaptionHelper.ApplyDefault(this);
            
            // 确保数据目录存在
            Directory.CreateDirectory(DataDirConfig.BaseDirectory);
            
            // 读取已记住的账号
            if (CredentialStore.TryRead(out var savedAccount, out var savedPwd))
            {
                // A stored pair also ticks the remember box, so the next successful login passes
                // true to CredentialStore.Save unless the user unticks it.
                AccountBox.Text = savedAccount;
                PasswordBox.Password = savedPwd;
                RememberCheckBox.IsChecked = true;
            }
            
            // 绑定回车键登录
            PasswordBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // The handler never reads sender or the event args, so nulls are passed; Enter
                    // then goes through exactly the same checks and login path as the button.
                    Login_Click(null!, null!);
                }
            };
        }
        
        private async void Login_Click(object sender, RoutedEventArgs e)
        {
            // Both values are trimmed before the checks, so input of only spaces counts as empty
            // and shows the matching error and moves focus.
            string account = AccountBox.Text.Trim();
            string password = PasswordBox.Password.Trim();
            
            if (string.IsNullOrEmpty(account))
            {
                ShowError("请输入账号");
                AccountBox.Focus();
                return;
            }
            
            if (string.IsNullOrEmpty(password))
            {
                ShowError("请输入密码");
                PasswordBox.Focus();
                return;
            }
            
            // The overlay and disabled inputs stop a second submission while the request runs; the
            // finally block turns them back on for every outcome, exceptions included.
            ShowLoading(true);
            HideError();
            
            try
            {
                var result = await LoginClient.LoginAsync(account, password);
                
                if (result.Success)
                {
                    // 保存登录凭据
                    CredentialStore.Save(account, password, RememberCheckBox.IsChecked == true);
                    
                    // 统一应用登录结果
                    await LoginClient.ApplyAsync(result);
                    
                    // 设置局部状态
                    UserToken = result.Token;
                    // These are set only after ApplyAsync completes, so if it throws, the catch
                    // shows the error and LoginSuccess stays false.
                    CurrentUser = result.UserInfo;
                    LoginSuccess = true;
                    
                    await LoggerService.LogAsync("user_login", $"用户登录: {CurrentUser.Username}", LogLevel.Info);
                    
                    MessageBox.Show($"欢迎回来，{CurrentUser.Nickname ?? CurrentUser.Username}！", 
                        "登录成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    
                    // Setting DialogResult on a window opened with ShowDialog ends the modal loop
                    // and returns true to the caller.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    // A failed result keeps the window open with the service's message, and the
                    // fields stay filled for another try.
                    ShowError(result.Message);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the login call, from applying the result or from logging all end
                // here and leave the window open.
                ShowError($"登录失败：{ex.Message}");
            }
            finally
            {
                ShowLoading(false);
            }
        }
        
        private void ForgotPassword_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "请联系管理员重置密码。", 
                "忘记密码", 
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        
        private void Register_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var registerUrl = "http://www.paper-portal.example/index/user/register.html";
                // UseShellExecute passes the address to the shell so the default browser opens it;
                // a launch failure is shown in a message box instead of being thrown.
                Process.Start(new ProcessStartInfo
                {
                    FileName = registerUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开注册页面：{ex.Message}", "错误", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorPanel.Visibility = Visibility.Visible;
        }
        
        private void HideError()
        {
            ErrorPanel.Visibility = Visibility.Collapsed;
        }
        
        private void ShowLoading(bool show)
        {
            // The overlay and the inputs change together, so the enabled state always matches
            // whether a request is running.
            LoadingOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            LoginButton.IsEnabled = !show;
            AccountBox.IsEnabled = !show;
            PasswordBox.IsEnabled = !show;
        }
    }

    /// <summary>
    /// 登录结论：窗口只消费结论，不处理网络细节。
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        /// <summary>
        /// Token and UserInfo are nullable; the window reads them only after Success is true.
        /// </summary>
        public string? Token { get; set; }
        public string? DeepSeekApiKey { get; set; }
        public UserInfo? UserInfo { get; set; }
    }

    public class ApiResponse
    {
        public int Code { get; set; }
        public string? Msg { get; set; }
        /// <summary>
        /// Data is kept as a raw JsonElement so each caller can decode its own payload shape.
        /// </summary>
        public JsonElement? Data { get; set; }
    }
}
