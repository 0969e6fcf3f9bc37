/*
 * Tracks the user's points balance and charges for AI usage through the backend. GetBalanceAsync
 * fetches the balance and caches it for five minutes. From the same response it syncs the
 * custom-key permission, platform API keys, the Qwen ratio and base URL, and it starts a policy
 * sync. PreCheckPointsAsync and ReportUsageAsync scale tokens by the model multiplier before
 * calling the server. The pre-check falls back to a balance-based estimate when the server returns
 * no data or fails, and usage reports are deduplicated within a 10-second window. The multimodal
 * helpers turn a fixed token base into tokens through the Qwen ratio, and they skip charging when
 * the user has their own key or no platform key is stored.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 积分服务：余额查询、预检、消耗上报
    /// </summary>
    public static class PointsService
    {
        /// <summary>
        /// Cleared after each successful usage report and on any balance error, so the next read
        /// goes to the server.
        /// </summary>
        private static PointsBalance? _cachedBalance;
        private static DateTime _lastRefreshTime;
        /// <summary>
        /// Counts dedup calls so that the cache is swept only on every 50th report.
        /// </summary>
        private static int _dedupCallCount;

        private static readonly TimeSpan CacheExpiration = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(10);
        private static readonly ConcurrentDictionary<string, DateTime> _dedupCache = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Defaults to 3 and is replaced by a positive qwen_ratio from the balance response.
        /// </summary>
        private static double _qwenRatio = 3;

        /// <summary>
        /// 千问(DashScope)积分折算系数：1 DeepSeek Token = N 积分
        /// </summary>
        public static double QwenRatio => _qwenRatio;

        /// <summary>
        /// Raised with the remaining points after each successful usage report.
        /// </summary>
        public static event Action<int>? OnPointsChanged;

        /// <summary>
        /// 获取积分余额（带缓存），同时同步平台下发的 Key 与折算系数
        /// </summary>
        public static async Task<PointsBalance> GetBalanceAsync(bool forceRefresh = false)
        {
            if (!forceRefresh)
            {
                var cached = _cachedBalance;
                // Copies the field into a local first, so a concurrent clear cannot turn a passed
                // null check into a null return.
                if (cached != null && DateTime.Now - _lastRefreshTime < CacheExpiration)
                    return cached;
            }

            try
            {
                // Missing data is treated as a failure and handled by the catch below.
                JsonElement? data = await BackendApiClient.GetRawAsync("points/balance", true);
                if (!data.HasValue)
                    throw new Exception("获取积分余额失败");

                JsonElement root = data.Value;
                // Total, permanent and monthly points are required and throw if absent; the
                // package fields default to 0 and null.
                var balance = new PointsBalance
                {
                    TotalPoints = root.GetProperty("total_points").GetInt32(),
                    PermanentPoints = root.GetProperty("permanent_points").GetInt32(),
                    MonthlyPoints = root.GetProperty("monthly_points").GetInt32(),
                    PackageId = root.TryGetProperty("package_id", out var packageId) ? packageId.GetInt32() : 0,
                    PackageExpireTime = root.TryGetProperty("package_expiretime", out var expireTime) ? expireTime.GetString() : null
                };
                // The balance is cached before the key syncing, while _lastRefreshTime is stamped
                // only later, so an exception in between clears the cache again in the catch.
                _cachedBalance = balance;

                if (root.TryGetProperty("can_use_custom_key", out var canUseCustomKey))
                    SyncCustomKeyPermission(canUseCustomKey.GetInt32() != 0);

                if (root.TryGetProperty("deepseek_key", out var deepseekKey))
                {
                    string? encryptedKey = deepseekKey.GetString();
                    if (!string.IsNullOrEmpty(encryptedKey))
                    {
                        // A key that fails to decrypt is logged and skipped, leaving the stored
                        // key in place.
                        string? newKey = ConfigService.TryDecryptServerKey(encryptedKey);
                        if (newKey == null)
                        {
                            await LoggerService.LogAsync("points_key_decrypt_failed", "AES解密失败，跳过（保留现有 Key）", LogLevel.Info);
                        }
                        else
                        {
                            string currentKey = await ConfigService.GetConfigValueAsync<string>("deepseek_api_key", "");
                            // The provider is rebuilt only when the key changed and custom mode is
                            // off. The new DeepSeek provider is wrapped in the points guard and
                            // registered as the default.
                            if (newKey != currentKey)
                            {
                                await ConfigService.UpdateCachedApiKeyAsync("deepseek_api_key", newKey);
                                if (!ApiSettings.Load().IsCustomMode)
                                {
                                    AiProviderFactory.Replace(new PointsGuardedProvider(new DeepSeekProvider(newKey, null)));
                                    AppServiceProvider.RegisterAiProvider(AiProviderFactory.Default);
                                    await LoggerService.LogAsync("ai_provider_refresh", "积分刷新：平台 DeepSeek Key 已更新", LogLevel.Info);
                                }
                            }
                        }
                    }
                }

                _lastRefreshTime = DateTime.Now;
                // Policy sync is started without awaiting, so its outcome does not affect the
                // returned balance.
                _ = AiPolicySyncService.TrySyncFromServerAsync(default);

                if (root.TryGetProperty("qwen_key", out var qwenKey) && qwenKey.ValueKind == JsonValueKind.String)
                {
                    // A missing or undecryptable Qwen key is ignored; the stored key is replaced
                    // only by a different non-empty one.
                    string? newQwenKey = ConfigService.TryDecryptServerKey(qwenKey.GetString() ?? "");
                    if (!string.IsNullOrEmpty(newQwenKey))
                    {
                        if (await ConfigService.GetConfigValueAsync<string>("qwen_api_key", "") != newQwenKey)
                            await ConfigService.UpdateCachedApiKeyAsync("qwen_api_key", newQwenKey);
                    }
                }

                if (root.TryGetProperty("qwen_ratio", out var qwenRatio) && qwenRatio.ValueKind == JsonValueKind.Number)
                {
                    _qwenRatio = qwenRatio.GetDouble();
                    // A zero or negative ratio reverts to 3, so such a value is never used for
                    // multimodal charges.
                    if (_qwenRatio <= 0)
                        _qwenRatio = 3;
                }

                if (root.TryGetProperty("qwen_base_url", out var qwenBaseUrl) && qwenBaseUrl.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(qwenBaseUrl.GetString()))
                {
                    if (await ConfigService.GetConfigValueAsync<string>("qwen_api_base_url", "") != qwenBaseUrl.GetString())
                        await ConfigService.UpdateCachedApiKeyAsync("qwen_api_base_url", qwenBaseUrl.GetString());
                }

                return balance;
            }
            catch (Exception ex)
            {
                // Any failure wipes the cache so the next call retries the server. Backend errors
                // are logged as warnings and others as errors, and then the exception is rethrown.
                _cachedBalance = null;
                _lastRefreshTime = DateTime.MinValue;
                if (ex is BackendApiException apiEx)
                    await LoggerService.LogAsync("get_points_balance", $"后台返回错误 code={apiEx.Code}: {apiEx.Message}", LogLevel.Warning);
                else
                    await LoggerService.LogErrorAsync("get_points_balance", ex);
                throw;
            }
        }

        /// <summary>
        /// 调用前预检积分是否充足（失败时降级到余额估算）
        /// </summary>
        public static async Task<PreCheckResult> PreCheckPointsAsync(int estimatedTokens, string? modelName = null)
        {
            // For example, 1000 tokens on a model with multiplier 3 become 3000 before being sent.
            int effectiveTokens = ApplyModelMultiplier(estimatedTokens, modelName);
            try
            {
                var body = new { estimated_tokens = effectiveTokens };
                JsonElement? data = await BackendApiClient.PostRawAsync("points/pre_check", body, true);
                if (data.HasValue)
                {
                    // Whenever the server returns data, IsEnough is set true; only the fallback
                    // computes IsEnough from the balance.
                    return new PreCheckResult
                    {
                        IsEnough = true,
                        PointsNeeded = data.Value.GetProperty("points_needed").GetInt32(),
                        CurrentPoints = data.Value.GetProperty("current_points").GetInt32()
                    };
                }
                return await FallbackBalanceCheck(effectiveTokens);
            }
            catch (BackendApiException apiEx)
            {
                // Code 0 falls back without logging, while other codes are logged first; every
                // path here ends in the balance estimate.
                if (apiEx.Code == 0)
                    return await FallbackBalanceCheck(effectiveTokens);
                await LoggerService.LogAsync("points_pre_check_fallback", $"pre_check 失败(code={apiEx.Code})，降级到余额检查: {apiEx.Message}", LogLevel.Info);
                return await FallbackBalanceCheck(effectiveTokens);
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("pre_check_points", ex);
                return await FallbackBalanceCheck(effectiveTokens);
            }
        }

        /// <summary>
        /// Uses the cached balance if it is still fresh and charges one point per started 1000
        /// tokens, so 3000 tokens need 3 points and 3001 need 4. Exceptions from GetBalanceAsync
        /// reach the caller.
        /// </summary>
        private static async Task<PreCheckResult> FallbackBalanceCheck(int estimatedTokens)
        {
            var balance = await GetBalanceAsync();
            int pointsNeeded = (int)Math.Ceiling(estimatedTokens / 1000d);
            return new PreCheckResult
            {
                IsEnough = balance.TotalPoints >= pointsNeeded,
                PointsNeeded = pointsNeeded,
                CurrentPoints = balance.TotalPoints,
                Message = "基于余额的粗略估算"
            };
        }

        /// <summary>
        /// 上报 Token 消耗（短时间内重复上报去重）
        /// </summary>
        public static async Task<ConsumeResult> ReportUsageAsync(int tokenCount, string actionType, string actionDetail = "", string? modelName = null, string? sessionId = null)
        {
            // Custom mode is never charged; the usage is only logged.
            if (ApiSettings.Load().IsCustomMode)
            {
                await LoggerService.LogAsync("usage_custom_endpoint", $"自定义模型服务 - {actionType}: {tokenCount} tokens, detail: {actionDetail}", LogLevel.Info);
                return new ConsumeResult { Success = true, PointsConsumed = 0, RemainingPoints = -1, Message = "当前使用自定义模型服务，不消耗平台积分" };
            }

            // The key includes the raw token count. An identical report for the same action,
            // session and model within 10 seconds is skipped, while a report with a different
            // count goes through.
            string dedupKey = $"{actionType}|{sessionId}|{modelName}|{tokenCount}";
            if (_dedupCache.TryGetValue(dedupKey, out var lastTime) && DateTime.Now - lastTime < DedupWindow)
                return new ConsumeResult { Success = true, PointsConsumed = 0, RemainingPoints = -1, Message = "去重跳过" };
            // The time is recorded before the server call, so a report that fails still blocks an
            // identical retry for 10 seconds.
            _dedupCache[dedupKey] = DateTime.Now;
            CleanupDedupCache();

            int effectiveTokens = ApplyModelMultiplier(tokenCount, modelName);
            try
            {
                var body = new
                {
                    token_count = effectiveTokens,
                    action_type = actionType,
                    action_detail = actionDetail,
                    session_id = sessionId ?? ""
                };
                JsonElement? data = await BackendApiClient.PostRawAsync("points/report_usage", body, true);
                if (!data.HasValue)
                    throw new Exception("上报积分消耗失败");

                var result = new ConsumeResult
                {
                    Success = true,
                    PointsConsumed = data.Value.GetProperty("points_consumed").GetInt32(),
                    RemainingPoints = data.Value.GetProperty("remaining_points").GetInt32()
                };
                // Clears the balance cache so the next GetBalanceAsync sees the deduction.
                _cachedBalance = null;
                await LoggerService.LogAsync("points_consumed", $"{actionType}: 消耗 {result.PointsConsumed} 积分，剩余 {result.RemainingPoints} 积分", LogLevel.Info);
                OnPointsChanged?.Invoke(result.RemainingPoints);
                return result;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("report_usage", ex);
                // A backend error becomes a failed result; any other exception is rethrown after
                // logging.
                if (ex is BackendApiException apiEx)
                    return new ConsumeResult { Success = false, Message = apiEx.Message };
                throw;
            }
        }

        public static void ClearCache()
        {
            _cachedBalance = null;
        }

        private static void CleanupDedupCache()
        {
            // Calls 50, 100, 150 and so on run the sweep; all other calls return at once.
            if (Interlocked.Increment(ref _dedupCallCount) % 50 != 0)
                return;

            var now = DateTime.Now;
            // ConcurrentDictionary allows removal while it is being enumerated, so entries older
            // than the window are dropped in place.
            foreach (var pair in _dedupCache)
            {
                if (now - pair.Value > DedupWindow)
                    _dedupCache.TryRemove(pair.Key, out _);
            }
        }

        private static int ApplyModelMultiplier(int tokenCount, string? modelName)
        {
            int multiplier = ModelPricing.GetMultiplier(modelName);
            return tokenCount * multiplier;
        }

        /// <summary>
        /// Rewrites the custom-key flag in user_info.json only when the file exists, parses, and
        /// holds a different value; any read or write error is ignored.
        /// </summary>
        private static void SyncCustomKeyPermission(bool canUseCustomKey)
        {
            try
            {
                string path = DataDirConfig.GetPath("user_info.json");
                if (!File.Exists(path))
                    return;

                var userInfo = JsonSerializer.Deserialize<UserInfo>(File.ReadAllText(path));
                if (userInfo == null)
                    return;
                if (userInfo.CanUseCustomKey == canUseCustomKey)
                    return;

                userInfo.CanUseCustomKey = canUseCustomKey;
                File.WriteAllText(path, JsonSerializer.Serialize(userInfo));
            }
            catch (Exception)
            {
            }
        }

        public static int GetMultimodalTokenBase(string action)
        {
            // image_generate counts as 4000 base tokens and every other action as 2000.
            return action == "image_generate" ? 4000 : 2000;
        }

        /// <summary>
        /// 多模态调用是否扣平台积分（用户自带千问 Key 或平台未下发 Key 时不扣）
        /// </summary>
        public static bool ShouldChargeMultimodal()
        {
            try
            {
                // A user-set Qwen key means no charge; otherwise charging depends on whether a
                // platform Qwen key is stored, and any error counts as no charge.
                if (!string.IsNullOrWhiteSpace(ApiSettings.Load().GetProvider("qwen")?.ApiKey))
                    return false;
                // Blocks the calling thread on the async config read.
                return !string.IsNullOrWhiteSpace(ConfigService.GetConfigValueAsync<string>("qwen_api_key", "").GetAwaiter().GetResult());
            }
            catch
            {
                return false;
            }
        }

        public static async Task<PreCheckResult> PreCheckMultimodalAsync(string action)
        {
            if (!ShouldChargeMultimodal())
            {
                return new PreCheckResult { IsEnough = true, PointsNeeded = 0, CurrentPoints = -1, Message = "自定义模型服务或未下发平台千问 Key，免积分预检" };
            }
            // With ratio 3, image_generate pre-checks 12000 tokens; no model name is passed.
            return await PreCheckPointsAsync((int)(GetMultimodalTokenBase(action) * _qwenRatio), null);
        }

        public static async Task<ConsumeResult> ConsumeMultimodalAsync(string action, string detail = "")
        {
            if (!ShouldChargeMultimodal())
            {
                return new ConsumeResult { Success = true, PointsConsumed = 0, RemainingPoints = -1, Message = "当前使用自定义模型服务，不消耗平台积分" };
            }
            // Reports the same token amount as the pre-check, under action type ai_multimodal with
            // no session, so identical reports within 10 seconds are deduplicated.
            return await ReportUsageAsync((int)(GetMultimodalTokenBase(action) * _qwenRatio), "ai_multimodal", string.IsNullOrEmpty(detail) ? action : detail, null, null);
        }
    }
}
