/*
 * Decides whether a skill may run from the capabilities it declares. Evaluate treats network,
 * subprocess or filesystem "any" as high risk, and lets such a skill run only when it is signed or
 * explicitly allowed. ReadSigned supplies the signed flag from the skill folder, and
 * AllowUnsignedRisky supplies the override from the environment. Evaluate takes both as plain
 * arguments, so the caller combines the three.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// 技能清单里声明的能力需求。
///   Network    占用宿主网络栈、可触发外发连接；
///   Subprocess 可拉起任意本机进程；
///   Filesystem 写域：workspace（默认）/ any（可写整机文件系统）。
/// </summary>
public sealed class SkillCapabilities
{
    public bool Network { get; set; }
    public bool Subprocess { get; set; }
    /// <summary>
    /// Compared case-insensitively against "any"; every other value, including null, counts as the
    /// workspace scope and is not risky.
    /// </summary>
    public string Filesystem { get; set; } = "workspace";
}

/// <summary>
/// 能力校验策略（纯函数，无副作用 — 便于单测）。
/// </summary>
public static class SkillCapabilityPolicy
{
    /// <summary>环境变量开关：显式置 1 才放行未签名的高风险技能。</summary>
    public const string AllowUnsignedRiskyEnvVar = "LWT_ALLOW_UNSIGNED_RISKY";

    /// <summary>当前进程是否显式放行未签名高风险技能（默认 false；每次从环境变量读取）。</summary>
    public static bool AllowUnsignedRisky =>
        string.Equals(System.Environment.GetEnvironmentVariable(AllowUnsignedRiskyEnvVar), "1", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 判定某技能能力声明是否可运行。
    /// 无高风险能力（含缺失清单）恒放行；有高风险能力则要求签名或显式 allowUnsignedRisky。
    /// 返回 (Allowed, Reason)，Reason 为 null 表示放行。
    /// </summary>
    public static (bool Allowed, string Reason) Evaluate(SkillCapabilities? capabilities, bool signed, bool allowUnsignedRisky)
    {
        // A null manifest is allowed; a null Reason always means allowed.
        if (capabilities == null) return (true, null!);

        bool risky = capabilities.Network || capabilities.Subprocess
                     || string.Equals(capabilities.Filesystem, "any", StringComparison.OrdinalIgnoreCase);
        if (!risky) return (true, null!);
        if (signed || allowUnsignedRisky) return (true, null!);

        var needs = new List<string>();
        if (capabilities.Network) needs.Add("network");
        if (capabilities.Subprocess) needs.Add("subprocess");
        // Example: Network true, Filesystem "ANY", unsigned and not overridden gives a Reason
        // listing "network,filesystem=any".
        if (string.Equals(capabilities.Filesystem, "any", StringComparison.OrdinalIgnoreCase)) needs.Add("filesystem=any");
        return (false, $"技能声明了高风险能力（{string.Join(",", needs)}），但未通过签名验证；" +
                       $"默认拒绝运行。请让发布者签名，或显式设置 {AllowUnsignedRiskyEnvVar}=1 后重试");
    }

    /// <summary>读取技能完整性清单中的 signed 标记。</summary>
    public static bool ReadSigned(string skillDir)
    {
        try
        {
            var integrityPath = System.IO.Path.Combine(skillDir, ".skill-integrity.json");
            if (!System.IO.File.Exists(integrityPath)) return false;
            using var doc = System.Text.Json.JsonDocument.Parse(System.IO.File.ReadAllText(integrityPath));
            // Only the JSON literal true counts; a string "true", the number 1, a missing file,
            // and unreadable or malformed JSON all yield false.
            return doc.RootElement.TryGetProperty("signed", out var s)
                   && s.ValueKind == System.Text.Json.JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }
}
