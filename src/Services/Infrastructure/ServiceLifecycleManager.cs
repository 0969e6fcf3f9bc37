namespace AcademicPaperAssistant.Services.Infrastructure;

/// <summary>
/// 后台服务生命周期：启动时登记各服务的停止动作，退出或迁移数据目录前统一停止。
/// </summary>
public static class ServiceLifecycleManager
{
    private static readonly List<(string Name, Action Stop)> _services = new();
    private static readonly object _lock = new();

    public static void Register(string name, Action stop)
    {
        lock (_lock) _services.Add((name, stop));
    }

    /// <summary>按登记的逆序停止全部服务；单个失败不影响其余。</summary>
    public static void Stop()
    {
        List<(string Name, Action Stop)> services;
        lock (_lock)
        {
            services = new(_services);
            _services.Clear();
        }
        for (var i = services.Count - 1; i >= 0; i--)
        {
            try { services[i].Stop(); }
            catch (Exception ex) { LoggerService.Log("service_stop_failed", $"{services[i].Name}: {ex.Message}", LogLevel.Warning); }
        }
    }
}
