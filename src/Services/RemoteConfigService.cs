namespace AcademicPaperAssistant.Services;

/// <summary>
/// 远程配置与功能开关：读取本地配置缓存中由服务端下发的开关（键 feature_&lt;名称&gt;），未下发时用默认值。
/// </summary>
public class RemoteConfigService
{
    public async Task<bool> IsFeatureEnabledAsync(string feature, bool defaultValue = true) =>
        await ConfigService.GetConfigValueAsync($"feature_{feature}", defaultValue);
}
