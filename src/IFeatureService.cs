namespace AcademicPaperAssistant;

/// <summary>
/// 功能服务统一接口
/// 所有核心业务服务必须实现此接口，以便统一管理和调度
/// </summary>
public interface IFeatureService
{
    /// <summary>
    /// 功能标识（用于注册和调度）
    /// </summary>
    string FeatureId { get; }
    
    /// <summary>
    /// 执行功能
    /// </summary>
    /// <param name="parameters">功能参数</param>
    /// <returns>执行结果</returns>
    Task<AcademicPaperAssistant.Services.ServiceResult> ExecuteAsync(params object[] parameters);
}
