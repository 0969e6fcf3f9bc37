/*
 * Opens account pages of the backend site in the default browser, passing the user's token as a
 * query parameter. Each public method reads the token through BackendApiClient and shows a warning
 * box and stops if it is empty. Otherwise it builds the page URL and hands it to the shell; a
 * launch failure is shown as an error box.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using AcademicPaperAssistant.Services;
using System.Windows;

namespace AcademicPaperAssistant
{
    public static class WebBrowserHelper
    {
        static readonly string BASE_URL = "http://www.paperportal.example";

        public static void OpenUserCenter()
        {
            string token = GetUserToken();
            // GetUserToken maps a null token to empty, so this check covers both.
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // EscapeDataString percent-encodes characters such as '+', '/' and '=' so the token
            // stays a single query value.
            OpenUrlInBrowser(BASE_URL + "/index/user/index.html?token=" + Uri.EscapeDataString(token));
        }

        public static void OpenRechargePage()
        {
            string token = GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            OpenUrlInBrowser(BASE_URL + "/index/packages/index.html?token=" + Uri.EscapeDataString(token));
        }

        public static void OpenPointsPage()
        {
            string token = GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            OpenUrlInBrowser(BASE_URL + "/index/user/points.html?token=" + Uri.EscapeDataString(token));
        }

        public static void OpenAccountSettings()
        {
            string token = GetUserToken();
            if (string.IsNullOrEmpty(token))
            {
                MessageBox.Show("未找到登录信息，请先登录", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Same page as OpenUserCenter, with a "#/profile" fragment appended after the query.
            OpenUrlInBrowser(BASE_URL + "/index/user/index.html?token=" + Uri.EscapeDataString(token) + "#/profile");
        }

        private static string GetUserToken()
        {
            return BackendApiClient.GetUserToken() ?? "";
        }

        private static void OpenUrlInBrowser(string url)
        {
            try
            {
                // UseShellExecute true lets the OS open the URL with the registered browser; with
                // false, Process.Start would try to run the URL as an executable.
                var psi = new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开网页失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
