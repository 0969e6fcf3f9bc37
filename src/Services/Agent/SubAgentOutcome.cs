using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// PlanDesign §4.5 子 agent 契约：<c>SubAgent_Run</c> 的各种终局/截断路径中，
/// 哪些算“成功”。
/// </summary>
public static class SubAgentOutcome
{
    /// <summary>
    /// 主调传输视角的成功性：取消、用户手动停止，或截断且零正文，算失败。
    /// 纯函数化，便于不跑子 agent 内核即可测试各终局分支。
    /// </summary>
    public static bool IsSuccess(TurnResult? result)
    {
        // A null result counts as failure. Truncated with content "x" is success. Truncated with
        // only whitespace is failure. The stop reason must match that exact text ordinally.
        if (result is null)
            return false;

        // 被终局取消一律不算成功。
        if (result.Aborted)
            return false;

        // 用户手动停止同样不算成功。
        if (string.Equals(result.TruncationReason, "用户手动停止", StringComparison.Ordinal))
            return false;

        // truncated 只有在零正文时才算失败。
        // 轮数上限但有正文 → 视为成功(内容已生成、可落盘)。
        return !result.WasTruncated || !string.IsNullOrWhiteSpace(result.FinalContent);
    }
}
