using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 会话级环境状态：一次 agent 轮次（及其工具、子 Agent、后台任务）所属的会话。
/// Held in an AsyncLocal, so a scope set in a flow follows that flow across awaits and into the
/// tasks it starts, while flows of other sessions never see it.
/// </summary>
public sealed class SessionScope
{
    public string? SessionId { get; set; }
    public string? ActiveProjectName { get; set; }
    public string? TempWriteBase { get; set; }
    public PermissionPolicy? PermissionPolicy { get; set; }
    /// <summary>定时任务/后台执行：不弹任何交互窗口。</summary>
    public bool Unattended { get; set; }
    /// <summary>父轮次上下文摘要（sub_agent/task 注入）。</summary>
    public string? ParentContextSummary { get; set; }
    /// <summary>本会话已采集信息摘要（子 Agent 复用，避免重复采集）。</summary>
    public string? HarvestSummary { get; set; }
    /// <summary>最近激活技能的工具白名单。</summary>
    public string[]? ActiveSkillAllowedTools { get; set; }
}

public static class SessionContext
{
    private static readonly AsyncLocal<SessionScope?> AsyncScoped = new();

    /// <summary>当前异步流的会话范围；无会话时为 null。</summary>
    public static SessionScope? Current
    {
        get => AsyncScoped.Value;
        set => AsyncScoped.Value = value;
    }

    public static string? CurrentSessionId => Current?.SessionId;
    public static string? CurrentProjectName => Current?.ActiveProjectName;
    public static string? CurrentTempWriteBase => Current?.TempWriteBase;
    public static bool CurrentUnattended => Current?.Unattended ?? false;
    public static PermissionPolicy? CurrentPermissionPolicy => Current?.PermissionPolicy;
    public static string? CurrentParentContextSummary => Current?.ParentContextSummary;
    public static string? CurrentHarvestSummary => Current?.HarvestSummary;

    /// <summary>
    /// Returns the current scope, creating one when there is none. A scope of another session is
    /// never reused: asking for a different session id starts a fresh scope for this flow, so
    /// nothing of the other session (policy, project, unattended flag) carries over.
    /// </summary>
    public static SessionScope EnsureScope(string? sessionId = null, PermissionPolicy? policy = null)
    {
        var s = Current;
        if (s != null && (sessionId == null || s.SessionId == null
                          || string.Equals(s.SessionId, sessionId, StringComparison.Ordinal)))
        {
            s.SessionId ??= sessionId;
            s.PermissionPolicy ??= policy;
            return s;
        }
        s = new SessionScope { SessionId = sessionId, PermissionPolicy = policy };
        Current = s;
        return s;
    }

    /// <summary>把当前流标记为该会话的无人值守执行（定时任务）。</summary>
    public static void MarkUnattended(string sessionId) => EnsureScope(sessionId).Unattended = true;
}
