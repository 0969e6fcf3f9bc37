/*
 * Fetches the backend's AI feature-policy list and passes it to AiPolicyRegistry as a remote
 * override. Every failure path returns false, so callers keep the built-in policies. The response
 * data must be an object with an "items" array. A missing or non-numeric "version" becomes 0.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services;

/// <summary>
/// AI 功能策略运行时覆盖服务 —— 拉取后端策略并覆盖内置基线。
/// 失败静默，后端未配置/网络异常时继续使用内置基线。
/// </summary>
public static class AiPolicySyncService
{
    /// <summary>
    /// Case-insensitive, so lower-case backend field names still bind to the AiFeaturePolicy
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// 拉取并应用后端策略配置。静默执行，失败不影响主流程。
    /// </summary>
    public static async Task<bool> TrySyncFromServerAsync(CancellationToken ct = default)
    {
        try
        {
            // GetRawAsync throws BackendApiException when no token is stored or the envelope code
            // is not 1; the catch below turns that into false.
            var data = await BackendApiClient.GetRawAsync("ai/getPolicies");
            if (data is null || !data.Value.TryGetProperty("items", out var itemsEl) ||
                itemsEl.ValueKind != JsonValueKind.Array)
                return false; // 后端未配置/无 items 键 → 静默，继续内置基线

            var items = JsonSerializer.Deserialize<List<AiFeaturePolicy>>(itemsEl.GetRawText(), JsonOpts);
            // An empty list returns before ApplyRemoteOverride, so the registry is only touched
            // when at least one policy arrived.
            if (items is null || items.Count == 0) return false;

            // For example, "version":3 gives 3 and "version":"3" gives 0; a non-integer number
            // such as 3.5 makes GetInt32 throw, which the catch handles.
            var version = data.Value.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetInt32() : 0;

            AiPolicyRegistry.ApplyRemoteOverride(version, items);
            await LoggerService.LogAsync("ai_policy_synced",
                $"后台策略覆盖层已应用: version={AiPolicyRegistry.RemoteVersion}, items={items.Count}", LogLevel.Info);
            return true;
        }
        catch (Exception ex)
        {
            await LoggerService.LogErrorAsync("ai_policy_sync_failed", ex);
            return false;
        }
    }
}
