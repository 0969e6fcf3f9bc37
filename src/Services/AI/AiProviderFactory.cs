/*
 * Keeps a name-keyed registry of IAiProvider instances plus one default provider, all guarded by a
 * single lock. Register and Replace insert or overwrite by provider.Name and may move the default,
 * SetDefault and Clear change it directly, and the query methods read or copy under the same lock.
 */
using System;
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services.AI {
    /// <summary>
    /// 全局 AI Provider 工厂，管理可用的 AI 提供商
    /// </summary>
    public static class AiProviderFactory {
        /// <summary>
        /// Uses the default string comparer, so names must match exactly, including case.
        /// </summary>
        private static readonly Dictionary<string, IAiProvider> _providers = new();
        private static IAiProvider? _defaultProvider;
        private static readonly object _lock = new();

        /// <summary>是否已配置默认 Provider</summary>
        public static bool IsConfigured => _defaultProvider != null;

        /// <summary>获取默认 Provider，未配置时抛出异常</summary>
        public static IAiProvider Default =>
            _defaultProvider ?? throw new InvalidOperationException("未配置默认 AI Provider");

        /// <summary>注册一个 Provider</summary>
        /// <param name="provider">Provider 实例</param>
        /// <param name="asDefault">是否设为默认（首次注册自动设为默认）</param>
        public static void Register(IAiProvider provider, bool asDefault = false) {
            if (provider == null) {
                throw new ArgumentNullException(nameof(provider), "Provider 不能为空");
            }

            lock (_lock) {
                _providers[provider.Name] = provider;
                // The first provider registered becomes default even without asDefault; a later
                // registration with asDefault takes over.
                if (asDefault || _defaultProvider == null) {
                    _defaultProvider = provider;
                }
            }
        }

        /// <summary>替换已注册的 Provider（如配置变更后重新创建）</summary>
        public static void Replace(IAiProvider provider) {
            if (provider == null) {
                throw new ArgumentNullException(nameof(provider), "Provider 不能为空");
            }

            lock (_lock) {
                // Compared by name, so a new instance under the default's name becomes the
                // default; replacing a non-default provider leaves the default as it was, and
                // Replace also adds names not yet registered.
                var wasDefault = _defaultProvider?.Name == provider.Name;
                _providers[provider.Name] = provider;
                if (wasDefault || _defaultProvider == null) {
                    _defaultProvider = provider;
                }
            }
        }

        /// <summary>获取指定名称的 Provider</summary>
        /// <param name="name">Provider 名称</param>
        /// <returns>Provider 实例，不存在时返回 null</returns>
        public static IAiProvider? Get(string name) {
            lock (_lock) {
                return _providers.TryGetValue(name, out var provider) ? provider : null;
            }
        }

        /// <summary>获取所有已注册 Provider 的名称列表</summary>
        public static IEnumerable<string> GetProviderNames() {
            lock (_lock) {
                // Returns a copy so callers can enumerate without holding the lock while others
                // register.
                return new List<string>(_providers.Keys);
            }
        }

        /// <summary>检查指定名称的 Provider 是否已注册</summary>
        public static bool IsRegistered(string name) {
            lock (_lock) {
                return _providers.ContainsKey(name);
            }
        }

        /// <summary>获取所有已注册 Provider 及其支持的模型列表</summary>
        public static IEnumerable<(string Name, IReadOnlyList<string> Models, bool IsDefault)> GetAvailableProviders() {
            // As an iterator, this body runs on first enumeration, so the snapshot reflects the
            // registry at that moment rather than at call time; IsDefault compares instances by
            // reference.
            List<KeyValuePair<string, IAiProvider>> snapshot;
            lock (_lock) {
                snapshot = new List<KeyValuePair<string, IAiProvider>>(_providers);
            }
            foreach (var kv in snapshot) {
                yield return (kv.Key, kv.Value.SupportedModels, kv.Value == _defaultProvider);
            }
        }

        /// <summary>设置默认 Provider</summary>
        /// <param name="name">要设为默认的 Provider 名称</param>
        /// <returns>设置成功返回 true，Provider 不存在返回 false</returns>
        public static bool SetDefault(string name) {
            lock (_lock) {
                if (_providers.TryGetValue(name, out var provider)) {
                    _defaultProvider = provider;
                    return true;
                }
                return false;
            }
        }

        /// <summary>移除所有已注册的 Provider</summary>
        public static void Clear() {
            lock (_lock) {
                _providers.Clear();
                _defaultProvider = null;
            }
        }
    }
}
