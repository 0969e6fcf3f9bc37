/*
 * Runs a named prompt template end to end: loads it through PromptLoader, renders it into a
 * request, re-applies the feature policy as resolved for the configured provider, sends it and
 * logs the outcome. When nothing is injected, the provider defaults to the factory's default
 * provider and the loader uses the default templates path. The overload taking a model override
 * bypasses the provider policy step and the logging.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Prompt
{
    /// <summary>
    /// 提示词执行服务 - 协调模板加载和 AI 调用
    /// </summary>
    public class PromptService
    {
        private readonly IAiProvider _provider;
        private readonly PromptLoader _loader;

        public PromptService(IAiProvider? provider = null, PromptLoader? loader = null)
        {
            _provider = provider ?? AiProviderFactory.Default;
            _loader = loader ?? new PromptLoader();
        }

        /// <summary>
        /// 执行提示词模板并返回 AI 响应
        /// </summary>
        public async Task<AiResponse> ExecuteAsync(
            string templateName,
            Dictionary<string, string> variables,
            System.Threading.CancellationToken ct = default)
        {
            try
            {
                // Missing files and parse errors thrown here reach the catch below, are logged,
                // and are rethrown to the caller.
                var template = _loader.LoadTemplate(templateName);
                var request = _loader.Render(template, variables);

                // 模型/温度/thinking 由功能注册表统一注入（调用方未显式覆盖时）
                if (!string.IsNullOrEmpty(template.Feature))
                {
                    // Resolves again for the actual provider after Render has already applied the
                    // registry. When the provider lacks a capability the policy needs, the fallback
                    // policy's values replace model, temperature, thinking and reasoning effort from
                    // Render; a thinking setting taken from the template is kept.
                    var feature = AiPolicyRegistry.ResolveForProvider(template.Feature!, _provider,
                        out bool hadPolicy, out string? reason);
                    // When hadPolicy is false, the request keeps everything Render set.
                    if (hadPolicy)
                    {
                        request.Model = feature.Model;
                        request.Temperature = feature.Temperature;
                        if (string.IsNullOrEmpty(template.Thinking))
                            request.ExtendedThinking = new ExtendedThinkingConfig
                            {
                                Type = feature.ThinkingEnabled ? "enabled" : "disabled",
                                BudgetTokens = feature.ThinkingBudgetTokens
                            };
                        request.ReasoningEffort = feature.ReasoningEffort;
                    }
                }

                // The cancellation token goes straight to the provider; loading and rendering run
                // synchronously before it.
                var response = await _provider.SendAsync(request, ct);

                // A failed response is returned, not thrown; only exceptions reach the catch.
                if (response.Success)
                {
                    await LoggerService.LogAsync("prompt_execute_success",
                        $"模板 [{templateName}] 执行成功，消耗 Token: {response.TotalTokens}", LogLevel.Info);
                }
                else
                {
                    await LoggerService.LogAsync("prompt_execute_failed",
                        $"模板 [{templateName}] 执行失败: {response.ErrorMessage}", LogLevel.Warning);
                }

                return response;
            }
            catch (Exception ex)
            {
                await LoggerService.LogErrorAsync("prompt_execute_exception", ex);
                // A bare rethrow keeps the original stack trace after logging.
                throw;
            }
        }

        /// <summary>
        /// 使用指定模型执行
        /// </summary>
        public async Task<AiResponse> ExecuteAsync(
            string templateName,
            Dictionary<string, string> variables,
            string? overrideModel,
            System.Threading.CancellationToken ct = default)
        {
            // A non-empty override skips the provider-specific policy step and the success or
            // failure logging, and exceptions are not logged here. A null or empty override falls
            // back to the first overload.
            if (!string.IsNullOrEmpty(overrideModel))
            {
                var template = _loader.LoadTemplate(templateName);
                var request = _loader.Render(template, variables, overrideModel);
                return await _provider.SendAsync(request, ct);
            }

            return await ExecuteAsync(templateName, variables, ct);
        }

        /// <summary>
        /// 获取模板加载器（用于高级场景）
        /// </summary>
        public PromptLoader GetLoader() => _loader;
    }
}
