using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent.Tools;

/// <summary>
/// 共享任务列表存储——以 sessionId 隔离的内存缓存，并持久化到文件。
/// </summary>
public static class TodoStore
{
    private static readonly ConcurrentDictionary<string, List<TodoItem>> _cache = new(StringComparer.Ordinal);
    private static readonly string _dir = Infrastructure.DataDirConfig.EnsureDir("plans");
    private static readonly object _lock = new();

    public static List<TodoItem> Get(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return new List<TodoItem>();
        // Callers get a copy, so edits to the returned list are neither cached nor saved; Mutate
        // or Set is needed for that.
        lock (_lock) return Clone(GetLive(sessionId));
    }

    // 直接返回活对象（非克隆快照），供锁内修改使用
    private static List<TodoItem> GetLive(string sessionId)
    {
        // A cache miss calls Load, which takes _lock again; Monitor locks are reentrant, so this
        // does not deadlock when called inside the lock.
        return _cache.TryGetValue(sessionId, out var items) ? items : Load(sessionId);
    }

    internal static List<TodoItem> Clone(List<TodoItem> items) => items.Select(i => new TodoItem
    {
        Id = i.Id, Subject = i.Subject, Description = i.Description, Status = i.Status,
        DependsOn = i.DependsOn, EstimatedIterations = i.EstimatedIterations, ToolsNeeded = i.ToolsNeeded
    }).ToList();

    /// <summary>当前会话无任务时，回退到最近写入的非空计划文件。</summary>
    public static List<TodoItem> GetEffective(string sessionId)
    {
        var current = Get(sessionId);
        if (current.Count > 0) return current;
        try
        {
            if (!Directory.Exists(_dir)) return current;
            var latest = Directory.GetFiles(_dir, "todos_*.json")
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .FirstOrDefault(f =>
                {
                    // Files of two bytes or less are skipped. Clear saves an empty list, which
                    // serializes as [] and is exactly two bytes.
                    try { return new FileInfo(f).Length > 2; } catch { return false; }
                });
            if (latest == null) return current;
            var file = Path.GetFileName(latest);
            if (file.StartsWith("todos_")) file = file["todos_".Length..].Replace(".json", "");
            // The current session's own file is skipped, since Get already found that list empty.
            if (string.IsNullOrWhiteSpace(file) || file == Sanitize(sessionId)) return current;
            // Load caches the result under the key taken from the file name, and this branch
            // returns that cached list itself rather than a clone.
            var loaded = Load(file);
            return loaded;
        }
        catch { return current; }
    }

    /// <summary>在锁内修改活列表并保存，返回回调结果。</summary>
    public static T Mutate<T>(string sessionId, Func<List<TodoItem>, T> fn)
    {
        // With no session id, the callback runs on a throwaway list and nothing is cached or
        // saved.
        if (string.IsNullOrWhiteSpace(sessionId)) return fn(new List<TodoItem>());
        lock (_lock)
        {
            var items = GetLive(sessionId);
            var result = fn(items);
            Save(sessionId, items);
            return result;
        }
    }

    public static void Mutate(string sessionId, Action<List<TodoItem>> mutate) =>
        Mutate<object?>(sessionId, l => { mutate(l); return null; });

    public static void Set(string sessionId, List<TodoItem> items)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        lock (_lock)
        {
            // A null list is stored as empty, and otherwise the caller's list instance becomes the
            // cached one.
            _cache[sessionId] = items ?? new List<TodoItem>();
            Save(sessionId, _cache[sessionId]);
        }
    }

    public static void Clear(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        Set(sessionId, new List<TodoItem>());
    }

    /// <summary>会话删除时清盘。</summary>
    public static void Purge(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId)) return;
        lock (_lock) _cache.TryRemove(sessionId, out _);
        try
        {
            var f = Path.Combine(_dir, $"todos_{Sanitize(sessionId)}.json");
            if (File.Exists(f)) File.Delete(f);
        }
        catch (Exception) { }
    }

    private static List<TodoItem> Load(string sessionId)
    {
        var file = Path.Combine(_dir, $"todos_{Sanitize(sessionId)}.json");
        var items = new List<TodoItem>();
        try
        {
            if (File.Exists(file))
            {
                var json = File.ReadAllText(file);
                var parsed = JsonSerializer.Deserialize<List<TodoItem>>(json);
                if (parsed != null) items = parsed;
            }
        }
        catch (Exception) { }
        // A missing or unreadable file still caches an empty list, so the file is not read again
        // until Purge removes the entry.
        lock (_lock) _cache[sessionId] = items;
        return items;
    }

    private static void Save(string sessionId, List<TodoItem> items)
    {
        try
        {
            // Write errors are swallowed, so the in-memory change stays in place even when the
            // file is not updated.
            System.IO.Directory.CreateDirectory(_dir);
            var file = System.IO.Path.Combine(_dir, $"todos_{Sanitize(sessionId)}.json");
            System.IO.File.WriteAllText(file, JsonSerializer.Serialize(items));
        }
        catch (Exception) { }
    }

    /// <summary>去除文件名中的非法字符。</summary>
    private static string Sanitize(string sessionId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(sessionId.Where(c => !invalid.Contains(c)).ToArray());
    }
}
