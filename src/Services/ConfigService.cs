/*
 * Keeps a local key/value configuration in a JSON cache file under the data directory and in a
 * static in-memory dictionary, loaded once and then served from memory. Keys in SensitiveKeys are
 * AES-encrypted on write and decrypted on load. The same Encrypt and Decrypt pair also protects
 * the user token stored by BackendApiClient, and TryDecryptServerKey handles keys sent by the
 * backend. UpdateCachedApiKeyAsync is the only writer: it changes the dictionary and rewrites the
 * whole file.
 */
using System.Text.Json;
using System.Text;

using System.Security.Cryptography;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// 配置服务 - 纯本地模式
/// </summary>
public class ConfigService
{
    private static readonly string CONFIG_CACHE_FILE =
        AcademicPaperAssistant.Services.Infrastructure.DataDirConfig.GetPath("config_cache.json");

    // AES 加密密钥/IV 的派生原文
    private static readonly string CRYPTO_KEY_RAW = "your-secret-key-32-characters!!";
    private static readonly string CRYPTO_IV_RAW = "your-iv-16-chars!";
    // 哈希后截取，保证密钥/IV 字节数固定（32/16）
    private static readonly byte[] _aesKey = Encoding.UTF8.GetBytes(
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(CRYPTO_KEY_RAW))).ToLowerInvariant()[..32]);
    /// <summary>
    /// Taking 16 lowercase hex characters gives exactly 16 ASCII bytes for the AES block-size IV;
    /// the key's 32 hex characters likewise give the 32 bytes of an AES-256 key.
    /// </summary>
    private static readonly byte[] _aesIV = Encoding.UTF8.GetBytes(
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(CRYPTO_IV_RAW))).ToLowerInvariant()[..16]);

    private static readonly string _cacheFileVersion = "1.0.0";
    /// <summary>
    /// Null means not loaded yet or cleared; GetConfigAsync then loads from the file.
    /// </summary>
    private static Dictionary<string, ConfigItem>? _cachedConfig = null;

    /// <summary>
    /// 初始化配置服务（纯本地模式，无需网络连接）
    /// </summary>
    public static async Task InitializeAsync()
    {
        try
        {
            // A missing or unparseable file leaves this null; load errors are logged and swallowed
            // inside LoadConfigFromFileAsync.
            _cachedConfig = await LoadConfigFromFileAsync();
            if (_cachedConfig != null)
                await LoggerService.LogAsync("config_loaded_from_cache", "从本地加载配置成功", LogLevel.Info);
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("config_initialize_failed", ex);
            throw;
        }
    }

    /// <summary>
    /// 获取配置（从本地缓存/文件）
    /// </summary>
    public static async Task<Dictionary<string, ConfigItem>> GetConfigAsync(bool forceRefresh = false)
    {
        if (!forceRefresh && _cachedConfig != null)
            return _cachedConfig;

        if (_cachedConfig == null)
            _cachedConfig = await LoadConfigFromFileAsync();

        // Never returns null. When no file exists, a new empty dictionary is returned without
        // being stored, so the next call tries the file again.
        return _cachedConfig ?? new Dictionary<string, ConfigItem>();
    }

    /// <summary>
    /// 获取特定配置项的值
    /// </summary>
    public static async Task<T?> GetConfigValueAsync<T>(string key, T? defaultValue = default)
    {
        try
        {
            var config = await GetConfigAsync();
            if (config.ContainsKey(key))
            {
                var item = config[key];
                // Values loaded from the file are JsonElements. Values set by
                // UpdateCachedApiKeyAsync, or decrypted on load, are plain strings and take the
                // direct cast below.
                if (item.Value is JsonElement jsonElem)
                {
                    if (typeof(T) == typeof(string)) return (T?)(object?)jsonElem.GetString();
                    if (typeof(T) == typeof(int)) return (T?)(object?)jsonElem.GetInt32();
                    if (typeof(T) == typeof(bool)) return (T?)(object?)jsonElem.GetBoolean();
                    if (typeof(T) == typeof(double)) return (T?)(object?)jsonElem.GetDouble();
                    // Other types go through a JSON round trip, for example the Dictionary<string,
                    // object> of a paper template. A kind mismatch, such as GetInt32 on a string,
                    // throws and returns defaultValue via the catch.
                    return JsonSerializer.Deserialize<T>(jsonElem.GetRawText());
                }
                // A direct cast; for example, a string value requested as int throws
                // InvalidCastException, which the catch turns into defaultValue.
                return (T?)item.Value;
            }
            return defaultValue;
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("get_config_value_" + key, ex);
            return defaultValue;
        }
    }

    /// <summary>
    /// 获取 DeepSeek API Key：读取本地配置缓存中平台下发的 Key，未找到时返回空字符串。
    /// </summary>
    public static async Task<string> GetDeepSeekApiKeyAsync()
    {
        // 本地缓存（平台下发的 Key，已解密存储）
        try
        {
            // Sensitive keys are decrypted when the file is loaded, so this is already the
            // plain-text key.
            var cachedKey = await GetConfigValueAsync<string>("deepseek_api_key");
            if (!string.IsNullOrEmpty(cachedKey))
            {
                await LoggerService.LogAsync("get_apikey_cache", $"使用本地缓存 Key, length={cachedKey.Length}", LogLevel.Info);
                return cachedKey;
            }
        }
        catch (Exception ex) { await LoggerService.LogErrorAsync("get_apikey_cache_error", ex); }
        // Reached both when the key is missing and when reading it threw.
        await LoggerService.LogAsync("get_apikey_none", "未找到 DeepSeek API Key（缓存/配置文件/环境变量均未设置）", LogLevel.Info);
        return "";
    }

    public static async Task<Dictionary<string, object>?> GetPaperTemplateAsync(string templateType)
    {
        // For example, templateType "thesis" reads "paper_template_thesis"; a missing entry
        // returns the empty dictionary passed as the default.
        return await GetConfigValueAsync<Dictionary<string, object>>("paper_template_" + templateType, new Dictionary<string, object>());
    }

    public static async Task<string?> GetPromptAsync(string promptType)
    {
        return await GetConfigValueAsync<string>("prompt_" + promptType, "");
    }

    // 敏感字段需要加密存储
    private static readonly HashSet<string> SensitiveKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "deepseek_api_key", "openai_api_key", "azure_api_key"
    };

    /// <summary>
    /// AES-CBC with PKCS7 padding and the fixed key and IV above; returns the ciphertext as Base64.
    /// </summary>
    internal static string Encrypt(string plainText)
    {
        using var aes = Aes.Create();
        aes.Key = _aesKey;
        aes.IV = _aesIV;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var encryptor = aes.CreateEncryptor();
        var data = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
    }

    /// <summary>
    /// Returns "" instead of throwing on bad Base64 or bad padding, so callers treat an empty
    /// result as failure.
    /// </summary>
    internal static string Decrypt(string encryptedText)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = _aesKey;
            aes.IV = _aesIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            var data = Convert.FromBase64String(encryptedText);
            var decrypted = decryptor.TransformFinalBlock(data, 0, data.Length);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// 尝试解密服务端下发的加密 API Key（AES-CBC 密文，或再经 Base64 包裹的密文）
    /// 返回 null 表示解密失败
    /// </summary>
    public static string? TryDecryptServerKey(string encryptedText)
    {
        // Tries the text first as Base64 AES ciphertext, then as Base64 wrapping that ciphertext,
        // and returns null if both fail.
        if (string.IsNullOrEmpty(encryptedText)) return null;
        // 兼容方式1：服务端直接用 CRYPTO_KEY/CRYPTO_IV 做 AES 加密
        var result = TryAesDecrypt(encryptedText);
        if (result != null) return result;
        // 兼容方式2：AES 密文外再包一层 Base64
        try
        {
            var b64Data = Convert.FromBase64String(encryptedText);
            // The outer Base64 is decoded to UTF-8 text, which is then treated as the inner Base64
            // ciphertext.
            result = TryAesDecrypt(Encoding.UTF8.GetString(b64Data));
            if (result != null) return result;
        }
        catch (Exception) { } // 非 Base64 输入，跳过

        return null; // 无法解密，调用方降级到本地配置缓存
    }

    /// <summary>
    /// Unlike Decrypt, failure gives null, so an empty decrypted string can be told apart from
    /// failure. Only format and padding errors are caught.
    /// </summary>
    private static string? TryAesDecrypt(string base64Cipher)
    {
        try
        {
            var encryptedBytes = Convert.FromBase64String(base64Cipher);
            using var aes = Aes.Create();
            aes.Key = _aesKey;
            aes.IV = _aesIV;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            using var decryptor = aes.CreateDecryptor();
            var decrypted = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (CryptographicException)
        {
            return null; // 密文格式不合法（长度不对或填充错误）
        }
        catch (FormatException)
        {
            return null; // Base64 格式错误
        }
    }

    private static async Task SaveConfigToFileAsync(Dictionary<string, ConfigItem> config)
    {
        try
        {
            var directory = Path.GetDirectoryName(CONFIG_CACHE_FILE);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            // 创建加密副本，不修改原始数据
            var encryptedConfig = new Dictionary<string, ConfigItem>();
            foreach (var kvp in config)
            {
                // Works on copies, so the plain-text values in _cachedConfig stay readable in
                // memory. Only non-empty string values of sensitive keys are encrypted.
                var item = new ConfigItem { Type = kvp.Value.Type, Description = kvp.Value.Description };
                if (SensitiveKeys.Contains(kvp.Key) && kvp.Value.Value is string str && !string.IsNullOrEmpty(str))
                    item.Value = Encrypt(str);
                else
                    item.Value = kvp.Value.Value;
                encryptedConfig[kvp.Key] = item;
            }
            // File layout is {version, updateTime, config}; LoadConfigFromFileAsync reads the
            // version and config properties back.
            var json = JsonSerializer.Serialize(new
            {
                version = _cacheFileVersion,
                updateTime = DateTime.Now,
                config = encryptedConfig
            }, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            // Failures are logged and not rethrown, so UpdateCachedApiKeyAsync carries on as if
            // the file was written.
            await File.WriteAllTextAsync(CONFIG_CACHE_FILE, json);
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("save_config_cache", ex);
        }
    }

    private static async Task<Dictionary<string, ConfigItem>?> LoadConfigFromFileAsync()
    {
        try
        {
            if (File.Exists(CONFIG_CACHE_FILE))
            {
                var json = await File.ReadAllTextAsync(CONFIG_CACHE_FILE);
                // A file without "version" or "config" makes GetProperty throw; the catch logs it
                // and the method returns null.
                var cacheData = JsonSerializer.Deserialize<JsonElement>(json);
                var version = cacheData.GetProperty("version").GetString() ?? "1.0.0";
                var config = JsonSerializer.Deserialize<Dictionary<string, ConfigItem>>(cacheData.GetProperty("config").GetRawText());
                if (config != null)
                {
                    // 解密敏感字段
                    foreach (var key in SensitiveKeys)
                    {
                        // Only string JsonElements are decrypted. Decrypt returns "" for text it
                        // cannot decrypt, so such a key then reads as missing in
                        // GetDeepSeekApiKeyAsync.
                        if (config.TryGetValue(key, out var item) && item.Value is JsonElement je && je.GetString() is {} encStr && !string.IsNullOrEmpty(encStr))
                        {
                            try { item.Value = Decrypt(encStr); } catch { item.Value = encStr; }
                        }
                    }
                }
                return config;
            }
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("load_config_cache", ex);
        }
        return null;
    }

    /// <summary>
    /// 把平台下发的 Key（明文态）写入本地配置缓存并落盘。
    /// </summary>
    public static async Task UpdateCachedApiKeyAsync(string key, string value)
    {
        // An empty value is ignored, so this method cannot erase a cached key.
        if (string.IsNullOrEmpty(value)) return;

        // If nothing was loaded yet, a new dictionary is created and the save replaces the file
        // with this single entry. Call InitializeAsync or GetConfigAsync first to keep the
        // existing entries.
        _cachedConfig ??= new Dictionary<string, ConfigItem>();
        _cachedConfig[key] = new ConfigItem { Value = value, Type = "string", Description = "平台下发" };

        await SaveConfigToFileAsync(_cachedConfig);
        await LoggerService.LogAsync("config_key_updated", $"已更新本地缓存: {key}", LogLevel.Info);
    }

    /// <summary>
    /// Clears memory and deletes the file; the next GetConfigAsync finds no file and returns an
    /// empty dictionary.
    /// </summary>
    public static void ClearCache()
    {
        _cachedConfig = null;
        if (File.Exists(CONFIG_CACHE_FILE))
        {
            try { File.Delete(CONFIG_CACHE_FILE); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Value is a JsonElement after a file load and a string after an update or a decryption.
    /// </summary>
    public class ConfigItem
    {
        public object? Value { get; set; }
        public string? Type { get; set; }
        public string? Description { get; set; }
    }
}
