/*
 * Wraps another AI provider so that calls billed in platform points are checked before they are
 * sent and charged after they succeed, while the name, models, vision flag, context size and
 * capability checks pass straight through to the inner provider. Each of the three send methods
 * follows the same order: pre-check first, inner call only if the pre-check returned null, then a
 * usage report. The pre-check and the report both read the settings again on every call, so
 * switching to direct mode takes effect on the next request without rebuilding the wrapper.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// IAiProvider 装饰器 — 在平台积分模式下统一拦截
/// 在发送请求前检查积分余额，如果不足则返回带提示的失败响应。
/// </summary>
public class PointsGuardedProvider : AcademicPaperAssistant.Services.AI.IAiProvider
{
    private readonly AcademicPaperAssistant.Services.AI.IAiProvider _inner;

    public PointsGuardedProvider(AcademicPaperAssistant.Services.AI.IAiProvider inner) => _inner = inner;

    public string Name => _inner.Name;
    public IReadOnlyList<string> SupportedModels => _inner.SupportedModels;
    public bool SupportVision => _inner.SupportVision;
    public int MaxContextTokens => _inner.MaxContextTokens;

    public bool SupportsCapability(string capability) => _inner.SupportsCapability(capability);

    public async Task<AcademicPaperAssistant.Services.AI.Models.AiResponse> SendAsync(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request,
        CancellationToken ct = default)
    {
        // A null result means "go ahead". A non-null result is a ready-made failure response that
        // is returned without ever calling the inner provider.
        var preCheckResult = await PreCheckAsync(request);
        if (preCheckResult != null) return preCheckResult;

        var response = await _inner.SendAsync(request, ct);
        await DeductAsync(request, response);
        return response;
    }

    public async Task<AcademicPaperAssistant.Services.AI.Models.AiResponse> SendStreamingAsync(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request,
        Action<string> onChunk,
        CancellationToken ct = default)
    {
        // A null callback is replaced with a no-op so the refusal text can still be pushed through
        // it below.
        onChunk ??= _ => { };

        var preCheckResult = await PreCheckAsync(request);
        if (preCheckResult != null)
        {
            // Both failure responses built in this class carry an ErrorMessage. Sending it as a
            // chunk lets a UI that only renders streamed text still show the refusal.
            onChunk(preCheckResult.ErrorMessage!);
            return preCheckResult;
        }

        var response = await _inner.SendStreamingAsync(request, onChunk, ct);
        await DeductAsync(request, response);
        return response;
    }

    public async Task<AcademicPaperAssistant.Services.AI.Models.AiResponse> SendStreamingWithReasoningAsync(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request,
        Action<string> onContentChunk,
        Action<string>? onReasoningChunk,
        CancellationToken ct = default)
    {
        onContentChunk ??= _ => { };

        var preCheckResult = await PreCheckAsync(request);
        if (preCheckResult != null)
        {
            onContentChunk(preCheckResult.ErrorMessage!);
            return preCheckResult;
        }

        var response = await _inner.SendStreamingWithReasoningAsync(request, onContentChunk, onReasoningChunk, ct);
        await DeductAsync(request, response);
        return response;
    }

    // ==================== 积分预检 ====================

    /// <summary>
    /// 平台托管模型发请求前先查积分：
    /// 直连模式跳过；未登录直接拦截；余额明显充足则跳过接口；否则 pre-check 服务器。
    /// 不足返回带提示的失败响应；pre-check 服务异常时不拦截（交后端兜底）。
    /// </summary>
    private static async Task<AcademicPaperAssistant.Services.AI.Models.AiResponse?> PreCheckAsync(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request)
    {
        // Direct mode bills nothing here, so it skips the login and balance checks as well.
        if (ApiSettings.Load().IsCustomMode) return null;
        if (!BackendApiClient.IsLoggedIn())
            return BuildLoginRequired();

        // The same token estimate feeds both the local fast path and the server pre-check, so the
        // two work from the same number.
        int estimatedTokens = EstimateTokens(request);

        // 本地预估消耗积分（用于快速失败判断）
        int localEstimate = CalcLocalPoints(estimatedTokens, request.Model);

        // 快速路径：本地余额超过预估的 2 倍时跳过 pre-check
        // 避免高频请求（如润色）每次额外往返后端
        try
        {
            // Any failure reading the balance falls through to the server pre-check instead of
            // blocking. For example, with an estimate of 4 points, a balance of 9 skips the server
            // round trip, while a balance of 8 does not.
            var balance = await PointsService.GetBalanceAsync(false);
            if (balance.TotalPoints > localEstimate * 2) // 2x 安全余量
                return null;
        }
        catch { }

        // Only a definite "not enough" answer, or a login-related error, stops the call. Every
        // other exception lets the request through.
        try
        {
            var preCheck = await PointsService.PreCheckPointsAsync(estimatedTokens, request.Model);
            if (!preCheck.IsEnough)
            {
                return new AcademicPaperAssistant.Services.AI.Models.AiResponse
                {
                    Success = false,
                    ErrorMessage = $"积分不足，无法调用 AI。\n\n" +
                        $"预估消耗：{preCheck.PointsNeeded} 积分\n" +
                        $"当前余额：{preCheck.CurrentPoints} 积分\n\n" +
                        "请充值后重试，或在「模型服务设置」里改用自己的模型服务。"
                };
            }
        }
        catch (BackendApiException ex) when (ex.Code == 401 || ex.Message.Contains("登录"))
        {
            // A 401 code, or a message containing the login word, is treated like being logged
            // out, so the user sees the same login prompt.
            return BuildLoginRequired();
        }
        catch { }
        return null;
    }

    /// <summary>本地积分估算</summary>
    private static int CalcLocalPoints(int estimatedTokens, string? modelName)
    {
        int mul = ModelPricing.GetMultiplier(modelName);
        // The multiplier is applied per 1000 tokens and rounded up. For example, 3500 tokens × 1
        // gives 3.5, which becomes 4 points. 3500 tokens × 2 gives exactly 7 points.
        return (int)Math.Ceiling(estimatedTokens * mul / 1000.0);
    }

    /// <summary>
    /// 平台托管模型未登录时的提示响应（不弹窗，由各调用方 UI 提示登录）。
    /// </summary>
    private static AcademicPaperAssistant.Services.AI.Models.AiResponse BuildLoginRequired()
    {
        return new AcademicPaperAssistant.Services.AI.Models.AiResponse
        {
            Success = false,
            ErrorMessage = "请先登录后再使用 AI 功能。\n\n当前为平台托管模型，需登录账号才能调用；\n或在「模型服务设置」中添加并启用自己的模型服务。"
        };
    }

    // ==================== 积分扣减 ====================

    /// <summary>
    /// 成功响应后扣积分：IsCustomMode 直连模式不扣；只扣本次真实 token 用量，
    /// 上报失败不影响调用结果。
    /// </summary>
    private static async Task DeductAsync(
        AcademicPaperAssistant.Services.AI.Models.AiRequest request,
        AcademicPaperAssistant.Services.AI.Models.AiResponse response)
    {
        // Failed calls, and calls that report zero or negative token totals, are never charged.
        if (!response.Success || (response.TotalTokens <= 0)) return;
        if (ApiSettings.Load().IsCustomMode) return; // 直连模式不扣积分

        try
        {
            var sessionId = AcademicPaperAssistant.Services.Infrastructure.SessionContext.CurrentSessionId;
            // Charges the real token total from the response, not the estimate. The model name is
            // passed both as the description and as the model field.
            await PointsService.ReportUsageAsync(
                response.TotalTokens,
                "ai_call",
                $"{request.Model}",
                request.Model,
                sessionId);

            // 记录本轮已扣积分，供 AI 聊天 UI 区分"已扣/请充值"
            response.PointsDeducted = true;
        }
        catch (Exception)
        {
            // 积分上报失败不影响正常调用结果
        }
    }

    /// <summary>
    /// 估算请求的 token 消耗
    /// </summary>
    private static int EstimateTokens(AcademicPaperAssistant.Services.AI.Models.AiRequest request)
    {
        // Roughly two characters per token. For example, 3000 characters of messages plus
        // MaxTokens 2000 gives 3500. Null content counts as zero, and the result never drops below
        // 100.
        int inputTokens = request.Messages.Sum(m => (m.Content?.Length ?? 0) / 2);
        return Math.Max(inputTokens + request.MaxTokens, 100);
    }
}
