namespace AcademicPaperAssistant.Models;

/// <summary>用户对权限请求的答复。</summary>
public enum PermissionElevationChoice
{
    AllowOnce,
    ElevateSession,
    TemporaryAllowTurn,
    Deny
}

/// <summary>一次授权的结果。</summary>
public enum PermissionOutcome
{
    Allow,
    Deny
}

/// <summary>执行计划中一个步骤的状态。</summary>
public enum PlanStepStatus
{
    Pending,
    InProgress,
    Completed,
    Failed,
    Skipped
}
