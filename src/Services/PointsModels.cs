namespace AcademicPaperAssistant.Services;

/// <summary>积分余额（api/points/balance）。</summary>
public class PointsBalance
{
    public int TotalPoints { get; set; }
    public int PermanentPoints { get; set; }
    public int MonthlyPoints { get; set; }
    public int PackageId { get; set; }
    public string? PackageExpireTime { get; set; }
}

/// <summary>AI 调用前的积分预检结果。</summary>
public class PreCheckResult
{
    public bool IsEnough { get; set; }
    public int PointsNeeded { get; set; }
    public int CurrentPoints { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>积分消耗上报结果。</summary>
public class ConsumeResult
{
    public bool Success { get; set; }
    public int PointsConsumed { get; set; }
    public int RemainingPoints { get; set; }
    public string Message { get; set; } = "";
}
