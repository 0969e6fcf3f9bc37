/*
 * Keeps PDF passwords in a thread-safe in-memory map keyed by full path and compared
 * case-insensitively, so later opens of an encrypted file can reuse them.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace AcademicPaperAssistant.Services.Documents;

/// <summary>
/// 进程内"加密 PDF → 密码"缓存（零持久化）。
/// 用户输入的密码只存在于本进程内存，绝不落盘、绝不入库、绝不进日志。
/// 进程退出即失效；用不到密码的项目零干扰（null 分支不触碰任何状态）。
/// </summary>
public static class PdfPasswordStore
{
    private static readonly ConcurrentDictionary<string, string> _map =
        new(StringComparer.OrdinalIgnoreCase);

    public static void Set(string path, string password)
    {
        // Empty passwords are ignored, which leaves any earlier entry in place.
        if (string.IsNullOrEmpty(password)) return;
        _map[Normalize(path)] = password;
    }

    public static string? Get(string path)
        => _map.TryGetValue(Normalize(path), out var p) ? p : null;

    public static void Clear(string path)
        => _map.TryRemove(Normalize(path), out _);

    /// <summary>
    /// Falls back to the raw path when GetFullPath throws, so an odd path still works as a key.
    /// </summary>
    private static string Normalize(string path)
    {
        try { return Path.GetFullPath(path); }
        catch { return path; }
    }
}
