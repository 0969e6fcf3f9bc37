namespace AcademicPaperAssistant.Services;

// 静态服务（ConfigService / PointsService / LoggerService）的接口与适配器，供服务容器注册。

public interface IConfigService
{
    Task<T?> GetConfigValueAsync<T>(string key, T? defaultValue = default);
}

public interface IPointsService
{
    Task<PointsBalance> GetBalanceAsync(bool forceRefresh = false);
}

public interface ILoggerService
{
    void Log(string action, string details = "", LogLevel level = LogLevel.Info);
    void LogError(string action, Exception ex);
}

public class ConfigServiceAdapter : IConfigService
{
    public Task<T?> GetConfigValueAsync<T>(string key, T? defaultValue = default) =>
        ConfigService.GetConfigValueAsync(key, defaultValue);
}

public class PointsServiceAdapter : IPointsService
{
    public Task<PointsBalance> GetBalanceAsync(bool forceRefresh = false) => PointsService.GetBalanceAsync(forceRefresh);
}

public class LoggerServiceAdapter : ILoggerService
{
    public void Log(string action, string details = "", LogLevel level = LogLevel.Info) =>
        LoggerService.Log(action, details, level);

    public void LogError(string action, Exception ex) => LoggerService.LogError(action, ex);
}
