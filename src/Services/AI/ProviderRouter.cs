/*
 * Keeps a list of provider entries and picks the routable entry with the lowest Priority value for
 * each request. Consecutive failures reported per provider name put that name into a timed
 * cool-down and mark it unhealthy, and a reported success clears both. The three routing methods
 * share the same provider filter and differ only in how they pick the model: an explicit request,
 * a per-feature policy, or the user's assistant-page choice, each falling back to one hard-coded
 * default model. Failure counts and cool-down deadlines are kept in concurrent dictionaries keyed
 * by provider name.
 */
using System.Collections.Concurrent;

namespace AcademicPaperAssistant.Services.AI
{
    /// <summary>
    /// Provider 路由器 — 健康检查 + 自动降级链
    /// </summary>
    public class ProviderRouter
    {
        /// <summary>
        /// Three failures with no success in between start a 30-second cool-down.
        /// </summary>
        private const int MaxFailures = 3;
        private const int CoolDownSeconds = 30;

        /// <summary>
        /// Counts are cleared only by ReportSuccess, not when a cool-down ends. After a cool-down,
        /// one more failure makes the count 4, which is still at least 3, so the provider goes
        /// straight back into cool-down.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _failureCounts = new();
        private readonly ConcurrentDictionary<string, DateTime> _coolDownUntil = new();
        /// <summary>
        /// Names stay unique because RegisterProvider updates an existing entry with the same name
        /// instead of adding a second one.
        /// </summary>
        private readonly List<ProviderEntry> _providers = new();

        /// <summary>
        /// 用户助手页选中的模型覆盖全部自动路由（"助手选什么模型就用什么"）。
        /// null = 跟随自动路由。
        /// </summary>
        public static string? UserModelPreference { get; set; }

        /// <summary>
        /// 用户助手页选中的思考强度。
        /// "high" / "max" / null = 跟随自动设置。
        /// </summary>
        public static string? UserEffortPreference { get; set; }

        public IReadOnlyList<ProviderEntry> Providers => _providers;

        /// <summary>
        /// If the factory is not configured, the list starts empty and every Route call throws
        /// until RegisterProvider adds an entry.
        /// </summary>
        public ProviderRouter()
        {
            // 注册默认 Provider（统一由 AiProviderFactory 选择）
            if (AiProviderFactory.IsConfigured)
            {
                var provider = AiProviderFactory.Default;
                _providers.Add(new ProviderEntry
                {
                    Name = provider.Name,
                    Provider = provider,
                    Priority = 0,
                    IsHealthy = true,
                    PreferredModels = AiModelNames.ReasoningModels
                });
            }
        }

        /// <summary>
        /// 注册新的 Provider
        /// </summary>
        public void RegisterProvider(string name, IAiProvider provider,
            int priority = 1, string[]? preferredModels = null)
        {
            // Matching is by exact name. Registering under the default provider's name replaces
            // that entry's provider and priority in place.
            var existing = _providers.FirstOrDefault(p => p.Name == name);
            if (existing != null)
            {
                existing.Provider = provider;
                existing.Priority = priority;
                // Passing no models keeps the existing list on an update, but gives a new entry an
                // empty list.
                existing.PreferredModels = preferredModels ?? existing.PreferredModels;
            }
            else
            {
                _providers.Add(new ProviderEntry
                {
                    Name = name,
                    Provider = provider,
                    Priority = priority,
                    IsHealthy = true,
                    PreferredModels = preferredModels ?? Array.Empty<string>()
                });
            }
        }

        /// <summary>
        /// 路由请求到最佳可用 Provider
        /// </summary>
        /// <returns>可用的 Provider + 选定的模型</returns>
        public (IAiProvider Provider, string Model) Route(string? requestedModel = null)
        {
            // OrderBy is stable, so entries with equal priority keep their registration order, and
            // the earliest registered one wins.
            var healthy = _providers
                .Where(IsRoutable)
                .OrderBy(p => p.Priority)
                .ToList();

            // This is reached when the list is empty, or when every entry is unhealthy or still
            // cooling down.
            if (healthy.Count == 0)
                throw new InvalidOperationException("所有AI Provider均不可用。请检查网络连接和API配置。");

            // 选择优先级最高的健康 Provider
            var selected = healthy[0];

            // 选择模型：1) 用户指定 → 2) Provider 偏好 → 3) 默认
            var model = requestedModel
                ?? (selected.PreferredModels.Length > 0
                    ? selected.PreferredModels[0]
                    : "deepseek-v4-flash");

            return (selected.Provider, model);
        }

        /// <summary>
        /// 按任务类型路由：用户偏好模型优先，否则使用默认模型
        /// </summary>
        public (IAiProvider Provider, string Model) RouteForTask(string taskType)
        {
            // The model here comes only from UserModelPreference, or the default when it is null
            // or empty. The provider is always the first routable entry.
            var healthy = _providers
                .Where(IsRoutable)
                .OrderBy(p => p.Priority)
                .ToList();

            if (healthy.Count == 0)
                throw new InvalidOperationException("所有AI Provider均不可用。");

            var selected = healthy[0];

            // "助手选什么模型就用什么"：用户在助手页显式选的模型覆盖全部自动路由
            if (!string.IsNullOrEmpty(UserModelPreference))
                return (selected.Provider, UserModelPreference);
            return (selected.Provider, "deepseek-v4-flash");
        }

        /// <summary>
        /// 按功能策略路由（Provider / 模型都可由策略按功能覆盖）。
        /// 策略里没填 = 跟随默认。
        /// </summary>
        public (IAiProvider Provider, string Model) RouteForFeature(string featureId)
        {
            var healthy = _providers
                .Where(IsRoutable)
                .OrderBy(p => p.Priority)
                .ToList();

            if (healthy.Count == 0)
                throw new InvalidOperationException("所有AI Provider均不可用。");

            // A missing policy, or one with no ProviderId, falls back to the first routable
            // provider and the default model.
            var policy = AiPolicyRegistry.TryGet(featureId);

            // 按 providerId 找 provider（未指定/找不到 → 优先级最高的健康 provider）
            IAiProvider provider;
            if (policy != null && !string.IsNullOrEmpty(policy.ProviderId))
            {
                // The name match is case-insensitive and only looks at routable entries, so a
                // policy naming a provider that is cooling down falls back to the first routable
                // one.
                var byId = healthy.FirstOrDefault(p =>
                    string.Equals(p.Name, policy.ProviderId, StringComparison.OrdinalIgnoreCase));
                provider = byId?.Provider ?? healthy[0].Provider;
            }
            else
            {
                provider = healthy[0].Provider;
            }

            // 模型：策略指定 → 否则默认模型
            var model = policy?.Model ?? "deepseek-v4-flash";

            return (provider, model);
        }

        /// <summary>
        /// 报告某个 Provider 调用失败（自动降级）
        /// </summary>
        public void ReportFailure(string providerName)
        {
            // AddOrUpdate increments the count atomically. The first report stores 1, and the
            // third report sets a deadline of now + 30 s and clears IsHealthy.
            var failures = _failureCounts.AddOrUpdate(providerName, 1, (_, c) => c + 1);
            if (failures >= MaxFailures)
            {
                _coolDownUntil[providerName] = DateTime.UtcNow.AddSeconds(CoolDownSeconds);
                MarkUnhealthy(providerName);
            }
        }

        /// <summary>
        /// 报告 Provider 调用成功（重置失败计数，标记健康）
        /// </summary>
        public void ReportSuccess(string providerName)
        {
            // Removing the deadline matters as well as resetting the flag: IsRoutable lets an
            // unhealthy entry through only while it has a deadline entry.
            _failureCounts.TryRemove(providerName, out _);
            _coolDownUntil.TryRemove(providerName, out _);
            MarkHealthy(providerName);
        }

        /// <summary>
        /// Once its cool-down expires a provider is routed again, while IsHealthy stays false
        /// until ReportSuccess sets it back to true.
        /// </summary>
        private bool IsRoutable(ProviderEntry p)
            => (p.IsHealthy || _coolDownUntil.ContainsKey(p.Name)) && !IsInCoolDown(p.Name);

        /// <summary>
        /// The comparison is strict, so once the current time reaches the deadline the cool-down is
        /// over.
        /// </summary>
        private bool IsInCoolDown(string name)
            => _coolDownUntil.TryGetValue(name, out var until) && DateTime.UtcNow < until;

        private void MarkUnhealthy(string name)
        {
            var entry = _providers.FirstOrDefault(p => p.Name == name);
            if (entry != null) entry.IsHealthy = false;
        }

        private void MarkHealthy(string name)
        {
            var entry = _providers.FirstOrDefault(p => p.Name == name);
            if (entry != null) entry.IsHealthy = true;
        }

        /// <summary>
        /// 获取当前所有 Provider 的健康状态摘要
        /// </summary>
        public string GetStatus()
        {
            // A provider that has never failed shows 0 failures. The remaining cool-down appears
            // in whole seconds only while the deadline is still in the future.
            var lines = _providers.Select(p =>
                $"- {p.Name}: {(p.IsHealthy ? "✅" : "❌")} 优先级={p.Priority}, " +
                $"失败={_failureCounts.GetValueOrDefault(p.Name)}, " +
                $"冷却={(_coolDownUntil.TryGetValue(p.Name, out var cd) && cd > DateTime.UtcNow ? $"{(cd - DateTime.UtcNow).TotalSeconds:F0}s" : "无")}");
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// Provider 注册条目
    /// </summary>
    public class ProviderEntry
    {
        /// <summary>
        /// The name is the key used by the failure and cool-down dictionaries and by
        /// RegisterProvider. RouteForFeature alone compares it case-insensitively.
        /// </summary>
        public string Name { get; set; } = "";
        public IAiProvider Provider { get; set; } = null!;
        public bool IsHealthy { get; set; } = true;
        public int Priority { get; set; }
        public DateTime LastUsed { get; set; }
        public string[] PreferredModels { get; set; } = Array.Empty<string>();
    }
}
