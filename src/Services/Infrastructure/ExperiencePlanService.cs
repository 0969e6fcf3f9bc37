using System.Text.Json;

namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>体验计划授权级别：None 不收集；其余级别依次收集更多内容。</summary>
public enum ExperienceConsentLevel
{
    None = 0,
    Anonymous = 1,
    Metadata = 2,
    FullContent = 3
}

/// <summary>
/// 体验计划：保存用户的授权级别与上传记录（DataDir/experience_plan.json）。
/// </summary>
public class ExperiencePlanService
{
    private sealed class PlanState
    {
        public ExperienceConsentLevel ConsentLevel { get; set; }
        public DateTime? LastUploadTime { get; set; }
        public int TotalUploadedLines { get; set; }
        public int TotalPointsEarned { get; set; }
    }

    // 服务容器每次重建（AppServiceProvider.RegisterAiProvider）都会生成新实例：状态全程序只有一份，
    // 启动时已开始运行的上传队列也能看到设置页改过的授权级别。
    private static readonly object _lock = new();
    private static PlanState? _shared;
    private readonly PlanState _state;

    public event Action? OnStateChanged;

    public ExperiencePlanService()
    {
        lock (_lock) _state = _shared ??= Load();
    }

    private static PlanState Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<PlanState>(File.ReadAllText(FilePath)) ?? new PlanState()
                : new PlanState();
        }
        catch
        {
            return new PlanState();
        }
    }

    private static string FilePath => DataDirConfig.GetPath("experience_plan.json");

    public ExperienceConsentLevel ConsentLevel => _state.ConsentLevel;

    /// <summary>上次成功上传的时间（UTC）。</summary>
    public DateTime? LastUploadTime => _state.LastUploadTime;

    /// <summary>修改授权级别并保存；保存失败返回 false，级别不变。</summary>
    public Task<bool> SetConsentLevelAsync(ExperienceConsentLevel level)
    {
        lock (_lock)
        {
            var previous = _state.ConsentLevel;
            _state.ConsentLevel = level;
            if (!Save())
            {
                _state.ConsentLevel = previous;
                return Task.FromResult(false);
            }
        }
        OnStateChanged?.Invoke();
        return Task.FromResult(true);
    }

    public void RecordUpload(int lines, int points)
    {
        lock (_lock)
        {
            _state.LastUploadTime = DateTime.UtcNow;
            _state.TotalUploadedLines += lines;
            _state.TotalPointsEarned += points;
            Save();
        }
        OnStateChanged?.Invoke();
    }

    public string GetStatusSummary()
    {
        var level = _state.ConsentLevel switch
        {
            ExperienceConsentLevel.None => "未加入体验计划",
            ExperienceConsentLevel.Anonymous => "已加入（匿名统计）",
            ExperienceConsentLevel.Metadata => "已加入（元数据）",
            _ => "已加入（完整内容）"
        };
        var last = _state.LastUploadTime.HasValue
            ? _state.LastUploadTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : "尚未上传";
        return $"{level} · 累计上传 {_state.TotalUploadedLines} 条 · 获得 {_state.TotalPointsEarned} 积分 · 上次上传：{last}";
    }

    private bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_state));
            return true;
        }
        catch (Exception ex)
        {
            LoggerService.Log("experience_plan_save_failed", ex.Message, LogLevel.Warning);
            return false;
        }
    }
}
