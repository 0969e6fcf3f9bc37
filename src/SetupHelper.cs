/*
 * Locates the app's install folder under the current user and removes files, the registry entry
 * and shortcuts tied to the OldAppId install. InstallDir prefers the InstallLocation value of the
 * NewAppId uninstall key in HKCU and otherwise falls back to
 * LocalApplicationData\Programs\AppName. CleanupOldVersionAsync acts only when the OldAppId key
 * holds a location, then deletes files, the key and shortcuts in that order, logging start and
 * end. GetAppVersion reports the executing assembly's version with a fixed fallback.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using AcademicPaperAssistant.Services;

namespace AcademicPaperAssistant
{
    public static class SetupHelper
    {
        private const string AppName = "瞭望塔科研";
        private const string AppExeName = "瞭望塔科研.exe";
        private const string NewAppId = "{A7F3E2D1-B4C5-4E8A-9F0D-123456789ABC}";
        /// <summary>
        /// Both ids are subkey names under HKCU ...\Uninstall; only the OldAppId entry is ever
        /// deleted here.
        /// </summary>
        private const string OldAppId = "AcademicPaperAssistant_A7F3E2D1";

        public static string InstallDir
        {
            get
            {
                // The registry is read on every access to the property; nothing is cached.
                var installLocation = GetRegistryInstallLocation();
                // An empty location, or one that no longer exists on disk, is ignored in favour of
                // the default path.
                if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
                {
                    return installLocation;
                }
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs",
                    AppName);
            }
        }

        /// <summary>
        /// Follows InstallDir, so it points under LocalApplicationData when no usable registry
        /// location exists; the file itself need not exist.
        /// </summary>
        public static string InstalledExePath => Path.Combine(InstallDir, AppExeName);

        public static async Task CleanupOldVersionAsync()
        {
            try
            {
                var oldInstallLocation = GetOldRegistryInstallLocation();
                // Null covers both a missing key and a failed read, and either case skips the
                // cleanup entirely.
                if (oldInstallLocation != null)
                {
                    LoggerService.Log("cleanup_old_version", "检测到旧版本残留: " + oldInstallLocation, LogLevel.Info);
                    // Pauses half a second before any deletion; this delay is the only awaited
                    // step.
                    await Task.Delay(500);
                    DeleteOldVersionFiles(oldInstallLocation);
                    DeleteOldRegistryKey();
                    DeleteOldStartMenuShortcuts();
                    LoggerService.Log("cleanup_old_version_complete", "旧版本残留清理完成", LogLevel.Info);
                }
            }
            catch (Exception ex)
            {
                // Each delete step catches its own exceptions, so only an exception escaping
                // elsewhere in the block reaches this log.
                LoggerService.LogError("cleanup_old_version_error", ex);
            }
        }

        private static string GetRegistryInstallLocation()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + NewAppId);
                if (key != null)
                {
                    var value = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        // Trailing backslashes are trimmed, e.g. "C:\Apps\X\" becomes "C:\Apps\X".
                        return value.TrimEnd('\\');
                    }
                }
            }
            catch { }
            // Null for a missing key, an empty or non-string value, or any registry exception.
            return null;
        }

        /// <summary>
        /// Same lookup as GetRegistryInstallLocation, but under OldAppId.
        /// </summary>
        private static string GetOldRegistryInstallLocation()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + OldAppId);
                if (key != null)
                {
                    var value = key.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value.TrimEnd('\\');
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Removes only AppExeName, Logs and Cache, each in its own try so one failure doesn't stop
        /// the others; the folder itself goes only if nothing else remains in it.
        /// </summary>
        private static void DeleteOldVersionFiles(string installLocation)
        {
            try
            {
                if (Directory.Exists(installLocation))
                {
                    var exePath = Path.Combine(installLocation, AppExeName);
                    if (File.Exists(exePath))
                    {
                        try { File.Delete(exePath); } catch { }
                    }

                    var logsDir = Path.Combine(installLocation, "Logs");
                    if (Directory.Exists(logsDir))
                    {
                        try { Directory.Delete(logsDir, true); } catch { }
                    }

                    var cacheDir = Path.Combine(installLocation, "Cache");
                    if (Directory.Exists(cacheDir))
                    {
                        try { Directory.Delete(cacheDir, true); } catch { }
                    }

                    try
                    {
                        if (Directory.Exists(installLocation))
                        {
                            var files = Directory.GetFiles(installLocation);
                            var dirs = Directory.GetDirectories(installLocation);
                            if (files.Length == 0 && dirs.Length == 0)
                            {
                                // Non-recursive delete, reached only when the folder has no files
                                // or subfolders.
                                Directory.Delete(installLocation);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static void DeleteOldRegistryKey()
        {
            try
            {
                // Passing false for throwOnMissingSubKey makes a missing key a no-op instead of an
                // ArgumentException.
                Registry.CurrentUser.DeleteSubKeyTree(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + OldAppId,
                    false);
            }
            catch { }
        }

        private static void DeleteOldStartMenuShortcuts()
        {
            try
            {
                // Removes the desktop .lnk and, recursively, the Start Menu Programs folder named
                // AppName.
                var desktopDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var shortcutPath = Path.Combine(desktopDir, "瞭望塔科研.lnk");
                if (File.Exists(shortcutPath))
                {
                    try { File.Delete(shortcutPath); } catch { }
                }

                var programsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), AppName);
                if (Directory.Exists(programsDir))
                {
                    try { Directory.Delete(programsDir, true); } catch { }
                }
            }
            catch { }
        }

        public static string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version?.ToString(3) ?? "1.0.0";
            }
            catch
            {
                return "1.0.0";
            }
        }
    }
}
