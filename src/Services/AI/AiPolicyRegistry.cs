/*
 * Resolves per-feature AI policies from a merged in-memory table built lazily from three sources:
 * a built-in JSON file under the app base directory, remote overrides held in memory or cached in
 * the data directory, and hard-coded defaults used when the built-in file is missing, empty or
 * unreadable. BuildIndex merges the built-in and override lists and keeps, per feature id, the
 * entry with the highest version. Rebuild swaps in a fresh Lazy so the next read rebuilds.
 * ApplyRemoteOverride and ClearRemoteOverride change the shared remote fields, touch the cache
 * file, then call Rebuild, while Get, ResolveForProvider and GetMultiplierForModel read the
 * current table.
 */
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.AI {
    /// <summary>
    /// AI 策略注册表（降级容错 + 热注入）
    ///
    /// 两层结构：
    /// 1. **本地兜底**：Assets/Ai/policy_registry.json（内置默认策略）
    /// 2. **远程覆盖**：ai_policy_override.json（远程策略缓存，写到数据目录）
    ///
    /// 热注入工作流：
    /// 1. 调用方拉取远程策略
    /// 2. 拉到新策略 → 调 ApplyRemoteOverride 更新内存表 + 写回本地缓存
    /// 3. 之后所有调用读内存表，无需重启应用
    ///
    /// 降级流程：
    /// 1. 调用前先查本表（AiPolicyRegistry.Get("chat")）
    /// 2. 如果该模型不支持 capability（如 v2-flash 没有 deep_reasoning），自动
    ///    降级到 chat 策略 + 返回差异说明
    /// 3. 远程失败 → 读本地缓存 → 读内置 JSON → 读代码兜底值（三级兜底）
    /// </summary>
    public static class AiPolicyRegistry {
        /// <summary>
        /// 本地兜底策略文件相对于 AppContext.BaseDirectory 的路径。
        /// </summary>
        public const string BuiltinRelativePath = "Assets/Ai/policy_registry.json";

        /// <summary>
        /// 远程覆盖缓存文件名（写到 DataDirConfig.BaseDirectory）
        /// </summary>
        public const string OverrideCacheFile = "ai_policy_override.json";

        /// <summary>
        /// Serialises swaps of the _policies Lazy between concurrent Rebuild calls; reads of
        /// _policies do not take this lock.
        /// </summary>
        private static readonly object _rebuildLock = new();

        /// <summary>默认回退 featureId（避免 null/empty 时无兜底）</summary>
        public const string DefaultFeatureId = "chat";

        /// <summary>需要深度推理能力的 featureId</summary>
        public const string DeepReasoningFeatureId = "deep_reasoning";

        /// <summary>内存中只读策略字典（featureId → policy）</summary>
        // ⚠️ Rebuild 要整体替换 _policies，而 Lazy<T> 一旦初始化就不能重新计算；
        // 只能替换成新的 Lazy，否则远程策略注入和倍率变更永远不生效。
        private static Lazy<IReadOnlyDictionary<string, AiFeaturePolicy>> _policies =
            new(BuildIndex);

        /// <summary>远程覆盖的策略列表（空 = 未启用远程）</summary>
        private static IReadOnlyList<AiFeaturePolicy> _remoteItems = Array.Empty<AiFeaturePolicy>();

        /// <summary>远程版本号 = RemoteVersion（无远程时为 0）</summary>
        private static int _remoteVersion;

        /// <summary>JSON 反序列化选项（忽略大小写）</summary>
        private static readonly JsonSerializerOptions JsonOpts = new() {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>全部策略（featureId → policy）</summary>
        public static IReadOnlyDictionary<string, AiFeaturePolicy> All => _policies.Value;

        /// <summary>远程覆盖版本号（用于客户端判断是否重新拉取）</summary>
        public static int RemoteVersion => _remoteVersion;


        // ============================================================
        // 获取策略（featureId → policy）
        // ============================================================

        /// <summary>
        /// 获取指定功能的 AI 策略
        /// </summary>
        public static AiFeaturePolicy Get(string featureId) {
            // 先查注册表
            var policy = TryGet(featureId);
            if (policy != null) {
                return policy;
            }

            // 找不到 → 用 chat 策略，没有则用代码兜底值
            if (!_policies.Value.TryGetValue(DefaultFeatureId, out var fallback)) {
                // Reached only when the merged table has no chat entry, e.g. a built-in file
                // listing other features only; a fresh default object is created on each such
                // call, not cached.
                return CreateDefault(DefaultFeatureId);
            }
            return fallback;
        }

        /// <summary>尝试获取策略（找不到返回 null）</summary>
        public static AiFeaturePolicy? TryGet(string featureId) {
            // Null, empty or whitespace ids return null, so Get sends them to the chat policy;
            // lookup is case-insensitive because BuildIndex uses OrdinalIgnoreCase.
            if (string.IsNullOrWhiteSpace(featureId)) return null;
            return _policies.Value.TryGetValue(featureId, out var policy) ? policy : null;
        }


        // ============================================================
        // 能力降级容错
        // ============================================================

        /// <summary>
        /// 根据 provider 能力检查并降级策略。
        /// 如果 provider 不支持某些 capability，自动降级到兜底策略。
        /// </summary>
        /// <param name="featureId">功能 ID</param>
        /// <param name="provider">已获取的 provider 实例</param>
        /// <param name="degraded">输出：是否发生了降级</param>
        /// <param name="reason">输出：降级原因说明</param>
        /// <returns>降级后或原始的策略</returns>
        public static AiFeaturePolicy ResolveForProvider(string featureId,
                                                         IAiProvider? provider,
                                                         out bool degraded,
                                                         out string? reason) {
            // The out values are set first so every early return reports no degradation.
            degraded = false;
            reason = null;

            var policy = Get(featureId);
            // No provider, or a policy listing no required capabilities, skips the capability
            // check entirely.
            if (provider == null || policy.RequiredCapabilities == null || policy.RequiredCapabilities.Count == 0) {
                return policy;
            }

            // 检查是否缺失必需能力
            var missing = policy.RequiredCapabilities
                .Where(cap => !provider.SupportsCapability(cap))
                .ToList();

            if (missing.Count == 0) {
                return policy;
            }

            // 降级到兜底策略
            var fallback = Get(DefaultFeatureId);
            // Example: deep_reasoning requires [deep_reasoning] and the provider lacks it, so
            // missing is [deep_reasoning] and the chat policy is returned. When featureId is chat
            // itself and chat lacks capabilities, the same chat policy comes back with degraded
            // still true.
            degraded = true;

            // 生成差异说明
            var fallbackMissing = fallback.RequiredCapabilities
                .Where(cap => !provider.SupportsCapability(cap))
                .ToList();

            // The message depends on whether the fallback is itself fully supported: nothing
            // missing gives the light-mode notice, otherwise the limited-effect notice; both list
            // the capabilities missing from the original policy.
            reason = fallbackMissing.Count == 0
                ? $"模型缺少能力 [{string.Join(", ", missing)}]，该功能已自动降级为轻量模式"
                : $"模型能力不足（缺少 [{string.Join(", ", missing)}]），功能效果可能受限";

            return fallback;
        }


        // ============================================================
        // 远程覆盖（拉取远程策略后调用）
        // ============================================================

        /// <summary>
        /// 应用远程覆盖策略（同步路径）。
        /// 仅改内存 + 本地缓存文件，不发起网络请求（由调用方自行 fetch）。
        /// </summary>
        public static void ApplyRemoteOverride(int version, IReadOnlyList<AiFeaturePolicy> items) {
            // A null or empty list is ignored and leaves any existing override in place; removal
            // goes through ClearRemoteOverride.
            if (items == null || items.Count == 0) {
                return;
            }

            // Set before Rebuild so the new index takes these items directly instead of reading
            // the cache file.
            _remoteVersion = version;
            _remoteItems = items;

            // 写回本地缓存
            try {
                // The cache holds the version plus an items array in a root object, the shape
                // LoadOverrideCache reads back; names are written as the properties are spelled,
                // which the case-insensitive options accept on load.
                var overridePayload = new {
                    version,
                    items = items.Select(p => new {
                        p.FeatureId, p.Version, p.ProviderId, p.Capability, p.RequiredCapabilities,
                        p.Model, p.Temperature, p.ThinkingEnabled, p.ThinkingBudgetTokens, p.ReasoningEffort,
                        p.AutoEscalateMultiTool, p.AllowIdleDowngrade, p.PointsMultiplier, p.Description
                    }).ToList()
                };
                var path = Path.Combine(DataDirConfig.BaseDirectory, OverrideCacheFile);
                File.WriteAllText(path, JsonSerializer.Serialize(overridePayload,
                    new JsonSerializerOptions { WriteIndented = true }));
            } catch (Exception) {
                // 写缓存失败不影响运行时
            }

            // 重建索引
            Rebuild();
        }

        /// <summary>
        /// 清除远程覆盖（恢复到本地兜底）
        /// </summary>
        public static void ClearRemoteOverride() {
            // Clearing the fields and deleting the cache before Rebuild leaves BuildIndex with no
            // overrides, so it falls back to the built-in table; if the delete fails, the old
            // cache file is read again on rebuild.
            _remoteVersion = 0;
            _remoteItems = Array.Empty<AiFeaturePolicy>();

            // 删除本地缓存文件
            try {
                var cachePath = Path.Combine(DataDirConfig.BaseDirectory, OverrideCacheFile);
                if (File.Exists(cachePath)) File.Delete(cachePath);
            } catch { /* 失败不影响功能 */ }

            Rebuild();
        }


        /// <summary>
        /// 按模型名查找覆盖倍率（供计费用）。
        /// 优先级：远程策略表 > 本地兜底 > null（调用方走启发式）。
        /// model 字段按忽略大小写的字符串匹配。
        /// </summary>
        public static double? GetMultiplierForModel(string? modelName) {
            if (string.IsNullOrWhiteSpace(modelName)) return null;
            // Returns the first policy in dictionary enumeration order whose model matches and
            // whose multiplier is positive; zero or less counts as unset. Which of several same-id
            // policies is present was already decided by BuildIndex.
            foreach (var p in _policies.Value.Values) {
                if (p.PointsMultiplier > 0 &&
                    string.Equals(p.Model, modelName, StringComparison.OrdinalIgnoreCase)) {
                    return p.PointsMultiplier;
                }
            }
            return null;
        }

        // ============================================================
        // 内部实现
        // ============================================================

        /// <summary>
        /// 从 JSON 文件加载兜底策略表
        /// </summary>
        private static List<AiFeaturePolicy> LoadBuiltin() {
            try {
                // Resolved against AppContext.BaseDirectory, so the file is found next to the
                // application binaries whatever the working directory.
                var path = Path.Combine(AppContext.BaseDirectory, BuiltinRelativePath);
                if (File.Exists(path)) {
                    var json = File.ReadAllText(path);
                    var items = JsonSerializer.Deserialize<List<AiFeaturePolicy>>(json, JsonOpts);
                    // A file that deserialises to null or an empty list falls through to the
                    // hard-coded defaults, like a missing file or a parse error.
                    if (items is { Count: > 0 }) {
                        return items;
                    }
                }
            } catch (Exception) {
                // 加载失败 → 用代码兜底
            }
            return CreateDefaults();
        }

        /// <summary>
        /// 从本地缓存文件加载远程覆盖（重启后恢复）
        /// </summary>
        private static List<AiFeaturePolicy> LoadOverrideCache() {
            try {
                var path = Path.Combine(DataDirConfig.BaseDirectory, OverrideCacheFile);
                if (File.Exists(path)) {
                    var json = File.ReadAllText(path);
                    // Only the items array is deserialised; the stored version is not read here,
                    // so RemoteVersion stays 0 after a restart that restores from cache. A file
                    // without an items property throws inside the try and yields an empty list.
                    using var doc = JsonDocument.Parse(json);
                    var itemsElem = doc.RootElement.GetProperty("items");
                    var items = JsonSerializer.Deserialize<List<AiFeaturePolicy>>(itemsElem.GetRawText(), JsonOpts);
                    if (items is { Count: > 0 }) {
                        return items;
                    }
                }
            } catch (Exception) {
                // 无缓存 → 忽略
            }
            return new List<AiFeaturePolicy>();
        }

        /// <summary>
        /// 构建完整索引（合并远程覆盖 + 本地解析优先级：remote > builtin > code fallback）.
        /// 用版本比较：取 version 高的那个。
        /// </summary>
        private static IReadOnlyDictionary<string, AiFeaturePolicy> BuildIndex() {
            // Built-in entries go in before overrides, which decides ties in the loop below.
            var merged = new List<AiFeaturePolicy>(LoadBuiltin());

            // 合并远程覆盖
            var overrides = _remoteItems.Count > 0 ? _remoteItems : LoadOverrideCache();
            if (overrides.Count > 0) {
                merged.AddRange(overrides);
            }

            // 按 featureId 去重，version 高的赢
            var dict = new Dictionary<string, AiFeaturePolicy>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in merged) {
                // Example: built-in chat at version 1 and remote chat at version 2 keeps the
                // remote entry; at equal versions the built-in one stays, because only a strictly
                // higher version replaces. Keys compare case-insensitively, so chat and Chat
                // collapse into one entry.
                if (dict.TryGetValue(p.FeatureId, out var existing)) {
                    if (p.Version > existing.Version) {
                        dict[p.FeatureId] = p;
                    }
                } else {
                    dict[p.FeatureId] = p;
                }
            }

            return dict;
        }

        private static void Rebuild() {
            lock (_rebuildLock) {
                // Only the swap is locked; BuildIndex runs later on the first read of the new
                // Lazy, whose default thread-safety mode lets one thread build it while others
                // wait.
                _policies = new Lazy<IReadOnlyDictionary<string, AiFeaturePolicy>>(BuildIndex);
            }
        }

        /// <summary>为指定功能创建默认策略</summary>
        private static AiFeaturePolicy CreateDefault(string featureId) {
            // 对于 deep_reasoning，给一个默认的 thinking 配置
            if (featureId == DeepReasoningFeatureId || featureId == "review" || featureId == "plan") {
                // deep_reasoning, review and plan get a thinking-enabled, lower-temperature
                // policy; every other id gets the plain one. This comparison is case-sensitive.
                return new AiFeaturePolicy {
                    FeatureId = featureId,
                    Model = "deepseek-v4-flash",
                    Temperature = 0.3,
                    ThinkingEnabled = true,
                    ThinkingBudgetTokens = 1024,
                    ReasoningEffort = "high",
                    Description = "代码兜底策略"
                };
            } else {
                return new AiFeaturePolicy {
                    FeatureId = featureId,
                    Model = "deepseek-v4-flash",
                    Temperature = 0.7,
                    ReasoningEffort = "low",
                    Description = "代码兜底策略"
                };
            }
        }

        /// <summary>代码级兜底策略（最后防线）</summary>
        private static List<AiFeaturePolicy> CreateDefaults() {
            // Used only when the built-in file yields nothing, in which case the table holds chat,
            // deep_reasoning, review and plan.
            return new List<AiFeaturePolicy> {
                CreateDefault(DefaultFeatureId),
                CreateDefault(DeepReasoningFeatureId),
                CreateDefault("review"),
                CreateDefault("plan")
            };
        }
    }
}
