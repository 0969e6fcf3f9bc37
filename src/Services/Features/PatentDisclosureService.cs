/*
 * Writes a patent technical disclosure for a project path, with an optional topic. It takes the
 * text of the "patent-disclosure" skill as the system prompt, adds a user message that names the
 * project, and sends one non-streaming request to the default AI provider. The reply text and the
 * token count are returned, and any exception becomes a failed result.
 */
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Services.Features;

/// <summary>
/// 专利交底书生成服务
/// 加载 patent-disclosure 技能作为系统提示词，
/// 为指定项目生成技术交底书。
/// </summary>
public class PatentDisclosureService : IFeatureService
{
    public string FeatureId => "patent_disclosure";

    public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
    {
        try
        {
            // Arguments are positional: the project path first and the topic second.
            var projectPath = parameters.Length > 0 ? parameters[0]?.ToString() : "";
            var topic = parameters.Length > 1 ? parameters[1]?.ToString() : "";

            if (string.IsNullOrWhiteSpace(projectPath))
                return ServiceResult.Fail("项目路径不能为空");

            // 加载交底书技能作为系统提示词
            var skillInvoke = SkillRegistry.ActivateSkill("patent-disclosure");
            // The skill registry reports a missing skill with text that starts with "未找到", and
            // that prefix is the only check made here.
            if (skillInvoke.StartsWith("未找到"))
                return ServiceResult.Fail("未找到专利交底书技能，请先在「技能管理」页面确认已安装");

            // 构建用户消息
            var userMsg = $"请按照专利交底书技能流程，为以下项目生成技术交底书：\n" +
                          $"- 项目路径: {projectPath}\n";
            if (!string.IsNullOrWhiteSpace(topic))
                userMsg += $"- 技术主题: {topic}\n";
            userMsg += $"\n请严格按照 SKILL.md 中定义的步骤执行完整流程。";

            var messages = new List<AiMessage>
            {
                new() { Role = "system", Content = skillInvoke },
                new() { Role = "user", Content = userMsg }
            };

            // A low temperature keeps the output close to the skill's steps, and 8000 tokens caps
            // the reply length.
            var request = new AiRequest
            {
                Model = "deepseek-v4-flash",
                Messages = messages,
                Temperature = 0.3,
                MaxTokens = 8000
            };

            var resp = await AI.AiProviderFactory.Default.SendAsync(request);
            if (!resp.Success)
                return ServiceResult.Fail($"AI调用失败: {resp.ErrorMessage}");

            return ServiceResult.Ok("交底书生成完成", new { disclosure = resp.Content, tokensUsed = resp.TotalTokens });
        }
        catch (Exception ex)
        {
            return ServiceResult.Fail($"交底书生成失败: {ex.Message}", ex);
        }
    }
}
