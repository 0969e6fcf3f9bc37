/*
 * Caches successful text results for a fixed set of tool names, keyed by a SHA-256 hash of the
 * tool name, the current scope and the input. Entries expire after one or five minutes, and a
 * per-tool index of keys lets Invalidate drop a single tool's entries. A static version counter is
 * shared by all instances, so an invalidation on any instance clears every instance's entries the
 * next time that instance runs TryGet or Set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace AcademicPaperAssistant.Services.Agent
{
    public class ToolResultCache
    {
        /// <summary>
        /// Process-wide instance. Other instances can still be created, but they share only the
        /// version counter and ScopeProvider with it.
        /// </summary>
        public static readonly ToolResultCache Shared = new ToolResultCache();

        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();
        /// <summary>
        /// Maps each tool name to its cache keys. Invalidate reads it, and it is pruned when
        /// expired entries are removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentHashSet<string>> _toolIndex = new();

        /// <summary>
        /// Incremented by Invalidate and InvalidateAll. Each instance compares its
        /// _seenInvalidationVersion against this value before reading or writing.
        /// </summary>
        private static long _globalInvalidationVersion;
        private long _seenInvalidationVersion;

        /// <summary>
        /// Supplies a scope string that is mixed into every key, so identical calls under different
        /// scopes never share entries. A missing provider, or one that throws, falls back to an
        /// empty scope.
        /// </summary>
        public static Func<string>? ScopeProvider { get; set; }

        private static string CurrentScope()
        {
            try { return ScopeProvider?.Invoke() ?? ""; }
            catch { return ""; }
        }

        private static readonly HashSet<string> CachedTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "web_search", "web_fetch", "search_kb", "search_content", "get_item",
            "list_category", "get_stats", "fs_read", "fs_ls", "open_wiki_page",
            "summarize_topic", "scholar_search", "search", "recall_memory", "list_memory",
            "image", "analyze_image"
        };

        private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan FastExpireTtl = TimeSpan.FromMinutes(1);

        private static string ComputeKey(string toolName, string input)
        {
            // The '|' separators keep name, scope and input apart before hashing. The 32-byte hash
            // becomes a 64-character lowercase hex key.
            var raw = $"{toolName}|{CurrentScope()}|{input}";
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
        }

        public static bool ShouldCache(string toolName) => CachedTools.Contains(toolName);

        /// <summary>
        /// Clears the whole local cache rather than one tool's entries, because the counter does
        /// not record which tool was invalidated.
        /// </summary>
        private void SyncInvalidationVersion()
        {
            long global = Interlocked.Read(ref _globalInvalidationVersion);
            if (Interlocked.Read(ref _seenInvalidationVersion) != global)
            {
                _cache.Clear();
                _toolIndex.Clear();
                Interlocked.Exchange(ref _seenInvalidationVersion, global);
            }
        }

        public bool TryGet(string toolName, string input, out string result)
        {
            result = "";
            if (!ShouldCache(toolName)) return false;

            SyncInvalidationVersion();

            var key = ComputeKey(toolName, input);
            if (_cache.TryGetValue(key, out var entry))
            {
                // Expired entries are removed only here, lazily; nothing sweeps them otherwise. A
                // hit appends a note with the remaining seconds, rounded, so the returned text
                // differs from the stored result.
                if (DateTime.UtcNow < entry.ExpiresAt && !entry.IsError)
                {
                    result = entry.Result + $"\n\n> 📦 [缓存命中 · {(entry.ExpiresAt - DateTime.UtcNow).TotalSeconds:F0}s 后过期]";
                    return true;
                }

                _cache.TryRemove(key, out _);
                RemoveFromIndex(toolName, key);
            }
            return false;
        }

        public void Set(string toolName, string input, string result, bool isError)
        {
            // Errors are never stored, so a failing call is retried on the next request.
            if (!ShouldCache(toolName) || isError) return;

            SyncInvalidationVersion();

            var key = ComputeKey(toolName, input);
            // Names starting with web_search or scholar_, and the listed search and listing tools,
            // expire after one minute. Every other cached tool expires after five minutes; for
            // example, fs_read lives five minutes.
            var ttl = toolName.StartsWith("web_search") || toolName.StartsWith("scholar_")
                ? FastExpireTtl
                : (toolName == "search_kb" || toolName == "search_content" ||
                   toolName == "list_category" || toolName == "get_item" ||
                   toolName == "get_stats" || toolName == "hybrid_search")
                    ? FastExpireTtl
                    : DefaultTtl;

            // Writing the same key again overwrites the entry and restarts its TTL.
            _cache[key] = new CacheEntry
            {
                Result = result,
                ExpiresAt = DateTime.UtcNow + ttl,
                IsError = false,
                ToolName = toolName
            };

            AddToIndex(toolName, key);
        }

        public void Invalidate(string toolName)
        {
            if (_toolIndex.TryGetValue(toolName, out var keys))
            {
                foreach (var key in keys) _cache.TryRemove(key, out _);
                _toolIndex.TryRemove(toolName, out _);
            }
            // Besides the local removal, the version bump makes every instance, this one included,
            // clear all of its entries on its next TryGet or Set.
            Interlocked.Increment(ref _globalInvalidationVersion);
        }

        public void InvalidateAll()
        {
            _cache.Clear();
            _toolIndex.Clear();
            Interlocked.Increment(ref _globalInvalidationVersion);
        }

        /// <summary>
        /// Clears only this instance and leaves the version counter untouched, so other instances
        /// keep their entries.
        /// </summary>
        public void InvalidateLocal()
        {
            _cache.Clear();
            _toolIndex.Clear();
        }

        public int Count => _cache.Count;

        private void AddToIndex(string toolName, string key)
        {
            _toolIndex.GetOrAdd(toolName, _ => new ConcurrentHashSet<string>()).Add(key);
        }

        private void RemoveFromIndex(string toolName, string key)
        {
            if (_toolIndex.TryGetValue(toolName, out var set))
            {
                set.Remove(key);
                // Dropping the empty set stops the index from keeping names of tools that no
                // longer have entries.
                if (set.Count == 0) _toolIndex.TryRemove(toolName, out _);
            }
        }

        private class CacheEntry
        {
            public string Result { get; set; } = "";
            public DateTime ExpiresAt { get; set; }
            public bool IsError { get; set; }
            public string ToolName { get; set; } = "";
        }

        /// <summary>
        /// Minimal set built on ConcurrentDictionary. Add returns false for a duplicate, and
        /// GetEnumerator lets foreach walk the keys.
        /// </summary>
        private class ConcurrentHashSet<T>
        {
            private readonly ConcurrentDictionary<T, byte> _dict = new();
            public int Count => _dict.Count;
            public bool Add(T item) => _dict.TryAdd(item, 0);
            public bool Remove(T item) => _dict.TryRemove(item, out _);
            public IEnumerator<T> GetEnumerator() => _dict.Keys.GetEnumerator();
        }
    }
}
