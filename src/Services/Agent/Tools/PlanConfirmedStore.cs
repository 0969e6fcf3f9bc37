/*
 * Records which sessions have a confirmed plan. It keeps a flag in memory and a marker file per
 * session in the plans data directory, so the flag survives restarts. Reads check memory first and
 * fall back to the file; MarkConfirmed sets both, and Reset clears both.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 计划确认持久化标记（内存 + 文件）。
/// </summary>
internal static class PlanConfirmedStore
{
    /// <summary>
    /// Values are only ever set to true; a missing key means unconfirmed or not yet read from disk.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _map =
        new(StringComparer.Ordinal);

    private static readonly string _dir = Infrastructure.DataDirConfig.EnsureDir("plans");

    public static bool IsConfirmed(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return false;
        if (_map.TryGetValue(sessionId, out var v) && v) return true;
        // 再读文件（跨重启保留）
        try
        {
            var f = FilePath(sessionId);
            // Only the file's existence counts and its timestamp content is never read. A hit is
            // cached so later calls skip the disk.
            if (File.Exists(f))
            {
                _map[sessionId] = true;
                return true;
            }
        }
        catch { }
        return false;
    }

    public static void MarkConfirmed(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        _map[sessionId] = true;
        try
        {
            Directory.CreateDirectory(_dir);
            var f = FilePath(sessionId);
            File.WriteAllText(f, DateTime.Now.ToString("O"));
        }
        catch (Exception) { }
    }

    public static void Reset(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        _map.TryRemove(sessionId, out _);
        try
        {
            var f = FilePath(sessionId);
            if (File.Exists(f)) File.Delete(f);
        }
        catch { }
    }

    /// <summary>
    /// Drops only the memory entry and leaves the marker file, so IsConfirmed reports true again
    /// from disk if that file exists.
    /// </summary>
    public static void ForgetKey(string sanitizedSessionKey)
    {
        if (string.IsNullOrWhiteSpace(sanitizedSessionKey)) return;
        _map.TryRemove(sanitizedSessionKey, out _);
    }

    private static string FilePath(string sessionId) =>
        Path.Combine(_dir, "_confirmed_" + TaskPlanTools.SanitizePlanKey(sessionId) + ".txt");
}
