/*
 * Checks the backend for a newer release, downloads its installer to a temp folder and launches
 * it. CheckForUpdatesAsync sends the running assembly's major.minor.build version. The VersionInfo
 * it returns feeds DownloadUpdateAsync. The file path that DownloadUpdateAsync returns goes to
 * InstallUpdateAsync, which starts the installer and shuts the WPF application down. No state is
 * kept between calls.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 版本更新：向后端查询最新版本（update/check），下载安装包并启动安装。
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// Filled from the update/check response, with the JSON attributes mapping the backend's
    /// snake_case keys. The strings default to empty, so a key missing from the response still
    /// leaves them non-null.
    /// </summary>
    public class VersionInfo
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        [JsonPropertyName("update_time")] public string UpdateTime { get; set; } = "";
        [JsonPropertyName("release_notes")] public string ReleaseNotes { get; set; } = "";
        [JsonPropertyName("file_size_mb")] public double FileSizeMB { get; set; }
        [JsonPropertyName("force_update")] public bool ForceUpdate { get; set; }
        [JsonPropertyName("download_url")] public string DownloadUrl { get; set; } = "";
    }

    public static string CurrentVersion
    {
        get
        {
            var ver = typeof(UpdateService).Assembly.GetName().Version;
            return ver != null ? $"{ver.Major}.{ver.Minor}.{ver.Build}" : "0.0.0";
        }
    }

    /// <summary>查询最新版本；服务端版本高于当前版本时返回 (true, 版本信息)。</summary>
    public static async Task<(bool hasUpdate, VersionInfo? info)> CheckForUpdatesAsync()
    {
        var info = await BackendApiClient.GetAsync<VersionInfo>(
            $"update/check?version={Uri.EscapeDataString(CurrentVersion)}", requireAuth: false);
        if (info == null || string.IsNullOrEmpty(info.Version)) return (false, null);

        // A leading v or V is stripped, so "v1.3.0" parses. If either side fails to parse,
        // hasUpdate is false but info is still returned. Example: server "1.3" against current
        // "1.2.5" compares minor 3 > 2, so the result is true.
        var hasUpdate = System.Version.TryParse(info.Version.TrimStart('v', 'V'), out var latest)
                        && System.Version.TryParse(CurrentVersion, out var current)
                        && latest > current;
        return (hasUpdate, info);
    }

    /// <summary>下载安装包到临时目录，进度以 0-100 报告，返回文件路径。</summary>
    public static async Task<string> DownloadUpdateAsync(VersionInfo info, IProgress<double>? progress = null)
    {
        if (string.IsNullOrEmpty(info.DownloadUrl))
            throw new InvalidOperationException("更新信息缺少下载地址");

        using var response = await BackendApiClient.DownloadAsync(info.DownloadUrl, TimeSpan.FromMinutes(30))
                             ?? throw new InvalidOperationException("下载更新失败：无响应");
        response.EnsureSuccessStatusCode();

        // The name comes from the URL path, so any query string is dropped. A URL ending in "/"
        // gives an empty name, and the version-based name is used instead.
        var fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
        if (string.IsNullOrEmpty(fileName)) fileName = $"AcademicPaperAssistant-{info.Version}-setup.exe";
        var dir = Path.Combine(Path.GetTempPath(), "AcademicPaperAssistant-Update");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);

        // The total prefers the Content-Length header and falls back to the advertised size in MB.
        // When both are zero, only the final 100 is reported. Math.Min keeps an undersized total
        // from reporting past 100.
        var total = response.Content.Headers.ContentLength ?? (long)(info.FileSizeMB * 1024 * 1024);
        // Both streams are disposed at the end of this block, so the file is closed before 100 is
        // reported and the path is returned.
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0) progress?.Report(Math.Min(100.0, received * 100.0 / total));
            }
        }
        progress?.Report(100);
        return path;
    }

    /// <summary>启动安装程序并退出当前程序，由安装程序替换文件后启动新版本。</summary>
    public static Task InstallUpdateAsync(string path)
    {
        // Shell execute opens the installer by its file association. Shutdown follows the start
        // request at once, so the installer works after this process has exited.
        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
        System.Windows.Application.Current?.Shutdown();
        return Task.CompletedTask;
    }
}
