/*
 * Loads and saves the API provider settings as JSON in the data directory, and keeps one cached
 * instance for the whole process. Load reads the file once, runs MigrateIfNeeded on the result and
 * stores it in _cached. Save writes the current object and then makes it the cached instance.
 * Migration turns the old flat fields and the old "user" source value into the provider list, and
 * writes the file back only when something changed. Callers pick a provider through KeySource and
 * DefaultProviderId. GetActiveCustomProvider falls back to the first enabled custom entry when the
 * default is unusable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// API 设置（v2 多提供商）
    ///
    /// 一、来源（KeySource）两态：
    ///   platform — 平台托管：使用内置 DeepSeek 预设
    ///   custom   — 自定义 API：使用下方 Providers 列表中的自定义接口
    /// 旧值 user 由 MigrateIfNeeded 迁移为 custom，其余未知值归为 platform。
    /// 二、自定义模式下支持多份配置（Providers）：DefaultProviderId 指向默认接口。
    /// 三、各接口独立协议、Key、预设模型列表与当前模型。
    /// </summary>
    public class ApiSettings
    {
        /// <summary>密钥来源两态：平台托管 platform / 自定义 API custom（兼容旧值 user，由 MigrateIfNeeded 迁移）</summary>
        public string KeySource { get; set; } = "platform";
        /// <summary>
        /// After a load from file, MigrateIfNeeded leaves only these two values in KeySource; any
        /// other stored string becomes ModePlatform.
        /// </summary>
        public const string ModePlatform = "platform";
        public const string ModeCustom = "custom";
        /// <summary>平台托管内置预设 ID</summary>
        public const string PlatformProviderId = "deepseek";

        /// <summary>自定义模式下当前默认接口 ID</summary>
        public string DefaultProviderId { get; set; } = PlatformProviderId;

        /// <summary>接口列表；自定义接口可多份</summary>
        public List<ProviderConfig> Providers { get; set; } = new List<ProviderConfig>();

        /// <summary>旧版平台 Key 字段</summary>
        public string DeepSeekApiKey { get; set; } = "";

        /// <summary>旧版扁平字段：自定义接口地址（由 MigrateIfNeeded 迁移为自定义接口）</summary>
        public string CustomApiUrl { get; set; } = "";

        /// <summary>旧版扁平字段：自定义接口 Key</summary>
        public string CustomApiKey { get; set; } = "";

        /// <summary>旧版扁平字段：自定义模型名</summary>
        public string CustomModelName { get; set; } = "";

        /// <summary>
        /// 平台托管内置预设（DeepSeek，固定地址 https://api.deepseek.com/v1）。
        /// </summary>
        public static readonly List<ProviderConfig> BuiltInPresets = new List<ProviderConfig>
        {
            new ProviderConfig
            {
                // This Id equals PlatformProviderId, the value GetBuiltInPreset looks up and the
                // value DefaultProviderId is reset to outside custom mode.
                Id = PlatformProviderId,
                DisplayName = "平台托管",
                Protocol = ApiProtocolType.OpenAiChat,
                BaseUrl = "https://api.deepseek.com/v1",
                IsBuiltIn = true,
                AvailableModels = new List<string>
                {
                    "deepseek-v4-flash",
                },
                SelectedModel = "deepseek-v4-flash",
                MaxContextTokens = 1_048_576
            },
        };

        /// <summary>
        /// Searches BuiltInPresets, not Providers, using an exact, case-sensitive id match and
        /// returning null when nothing matches. MigrateIfNeeded strips built-in entries from
        /// Providers on load, so after a load the platform preset is found here rather than through
        /// GetProvider.
        /// </summary>
        public static ProviderConfig? GetBuiltInPreset(string id)
        {
            return BuiltInPresets.FirstOrDefault(p => p.Id == id);
        }

        /// <summary>
        /// _cacheLock guards filling and replacing _cached. Every caller of Load gets the same
        /// mutable instance until Save replaces it.
        /// </summary>
        private static readonly object _cacheLock = new object();
        private static ApiSettings? _cached;

        /// <summary>
        /// The path is recomputed on each access, so it follows whatever DataDirConfig.GetPath
        /// returns at that moment.
        /// </summary>
        private static string FilePath => DataDirConfig.GetPath("api_settings.json");

        public static ApiSettings Load()
        {
            // This is a fast path without the lock. The same check is repeated under the lock, so
            // two threads that both find the cache empty do not both read the file.
            if (_cached != null)
            {
                return _cached;
            }
            lock (_cacheLock)
            {
                if (_cached != null)
                {
                    return _cached;
                }
                try
                {
                    if (File.Exists(FilePath))
                    {
                        string json = File.ReadAllText(FilePath);
                        // A JSON literal null deserializes to null and is replaced with defaults.
                        // MigrateIfNeeded may call Save, which takes _cacheLock again on the same
                        // thread; Monitor locks are reentrant, so this does not block.
                        _cached = JsonSerializer.Deserialize<ApiSettings>(json) ?? new ApiSettings();
                        MigrateIfNeeded(_cached);
                        return _cached;
                    }
                }
                catch (Exception)
                {
                }
                // A missing file or any read or parse exception ends here. Defaults are cached, so
                // a broken file is not read again until Save replaces the cache.
                _cached = new ApiSettings();
                return _cached;
            }
        }

        public void Save()
        {
            // Exceptions from creating the directory, serializing or writing reach the caller.
            // MigrateIfNeeded catches only IOException and UnauthorizedAccessException from this
            // method.
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir!);
                }
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, options);
                File.WriteAllText(FilePath, json);
                // The cache is swapped only after the write succeeds, so a failed write leaves the
                // previous instance as the one Load returns.
                lock (_cacheLock)
                {
                    _cached = this;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>是否使用自定义来源</summary>
        public bool IsCustomMode => KeySource == ModeCustom;

        /// <summary>
        /// Builds a new list on every access, so adding to the result does not change Providers.
        /// </summary>
        public List<ProviderConfig> CustomProviders =>
            Providers.Where(p => !p.IsBuiltIn).ToList();

        /// <summary>
        /// Uses an exact id match; with duplicate ids the first entry wins, and null is returned
        /// when none matches.
        /// </summary>
        public ProviderConfig? GetProvider(string id)
            => Providers.FirstOrDefault(p => p.Id == id);

        /// <summary>自定义模式下当前默认接口（<see cref="DefaultProviderId"/> 缺失或禁用时回落第一个可用的自定义接口）</summary>
        public ProviderConfig? GetActiveCustomProvider()
        {
            // Built-in and disabled entries are never returned. Example: DefaultProviderId is
            // "custom-1", which is disabled, and an enabled "custom-2" follows it, so "custom-2"
            // is returned. When no custom entry is enabled the result is null.
            var active = GetProvider(DefaultProviderId);
            if (active != null && !active.IsBuiltIn && active.IsEnabled)
            {
                return active;
            }
            return CustomProviders.FirstOrDefault(p => p.IsEnabled);
        }

        /// <summary>读取接口自身 Key，接口或 Key 缺失时返回 null</summary>
        public string? GetApiKey(string providerId)
        {
            // A key that is empty or only whitespace counts as missing, so callers get null for
            // both "no provider" and "no usable key".
            var provider = GetProvider(providerId);
            if (provider == null) return null;
            if (!string.IsNullOrWhiteSpace(provider.ApiKey)) return provider.ApiKey;
            return null;
        }

        // ---------------- 旧配置迁移（v1 → v2） ----------------
        private static void MigrateIfNeeded(ApiSettings settings)
        {
            // dirty records whether any step changed the settings, so the file is rewritten only
            // when migration did something.
            var dirty = false;

            // 1) 丢弃本地缓存的过期内置预设（平台 DeepSeek 由 BuiltInPresets 提供）
            dirty |= settings.Providers.RemoveAll(p => p.IsBuiltIn ||
                string.Equals(p.Id, "qwen", StringComparison.OrdinalIgnoreCase)) > 0;

            // 2) 旧版扁平字段迁移为「自定义接口」
            if (!string.IsNullOrWhiteSpace(settings.CustomApiUrl))
            {
                // Trailing slashes are removed from the URL. An empty model name gives an empty
                // AvailableModels list and an empty SelectedModel.
                settings.Providers.Add(new ProviderConfig
                {
                    Id = "custom-1",
                    DisplayName = "自定义接口（已迁移）",
                    Protocol = ApiProtocolType.OpenAiChat,
                    BaseUrl = settings.CustomApiUrl.TrimEnd('/'),
                    ApiKey = settings.CustomApiKey,
                    AvailableModels = string.IsNullOrWhiteSpace(settings.CustomModelName)
                        ? new List<string>()
                        : new List<string> { settings.CustomModelName },
                    SelectedModel = settings.CustomModelName,
                    IsBuiltIn = false,
                    IsEnabled = true,
                });
                // Clearing the flat fields makes this step happen once: on the next load
                // CustomApiUrl is empty and no second entry is added.
                settings.CustomApiUrl = "";
                settings.CustomApiKey = "";
                settings.CustomModelName = "";
                dirty = true;
            }

            // 3) KeySource 旧值归一（"user" → "custom"，其余 → "platform"）
            var normalized = settings.KeySource switch
            {
                ModeCustom => ModeCustom,
                "user" => ModeCustom,
                _ => ModePlatform
            };
            // Custom mode needs at least one enabled custom provider. Example: KeySource "user"
            // with only a disabled migrated entry ends as "platform".
            if (normalized == ModeCustom &&
                !settings.CustomProviders.Any(p => p.IsEnabled))
            {
                normalized = ModePlatform;
            }
            if (normalized != settings.KeySource)
            {
                settings.KeySource = normalized;
                dirty = true;
            }

            // 4) 默认接口归一（自定义模式下指向可用的自定义接口）
            var correctDefault = settings.KeySource == ModeCustom
                ? settings.GetActiveCustomProvider()?.Id ?? PlatformProviderId
                : PlatformProviderId;
            // In custom mode, step 3 has already ensured an enabled custom provider exists, so the
            // default moves to it. Example: a default pointing at a removed "qwen" entry becomes
            // the first enabled custom Id. In platform mode the default is always reset to
            // PlatformProviderId.
            if (correctDefault != settings.DefaultProviderId)
            {
                settings.DefaultProviderId = correctDefault;
                dirty = true;
            }

            // Writes back only when something changed, so a load that needs no migration leaves
            // the file untouched.
            // If the write fails, the migrated values stay in memory and the file is migrated again
            // on a later load.
            if (dirty)
            {
                try
                {
                    // Save also sets _cached to this object, which is the same instance Load has
                    // just assigned.
                    settings.Save();
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
