/*
 * Maps a model name to a whole-number points multiplier. A policy value wins, rounded; otherwise
 * names containing "pro" or "reasoner" give 3, and everything else, null or blank included, gives
 * 1.
 */
using AcademicPaperAssistant.Services.AI;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// 模型积分定价。运行期权威策略优先，本类只在策略未覆盖时兜底。
    /// </summary>
    public static class ModelPricing
    {
        /// <summary>
        /// 运行期权威策略优先 → 名称启发式兜底。
        /// </summary>
        public static int GetMultiplier(string? modelName)
        {
            double? official = AiPolicyRegistry.GetMultiplierForModel(modelName);
            if (official.HasValue) return (int)Math.Round(official.Value);
            if (string.IsNullOrWhiteSpace(modelName)) return 1;
            string m = modelName.ToLowerInvariant();
            // Checked before the flash/mini/nano rule, so a name such as "pro-mini" gets 3.
            if (m.Contains("pro") || m.Contains("reasoner"))
                return 3;
            if (m.Contains("flash") || m.Contains("mini") || m.Contains("nano"))
                return 1;
            return 1; // 未知模型默认 1
        }
    }
}
