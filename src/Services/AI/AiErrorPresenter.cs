/*
 * Turns raw AI failure text into an AiErrorInfo. Explain handles blank input itself and hands
 * trimmed text to Classify. For non-blank input it attaches the untouched original as Raw to every
 * result except Local ones. Classify lowercases once, tests keyword groups in a fixed order and
 * returns the first match, so group order decides the category. Friendly, Friendlyize and
 * ShortLabel are thin views over Explain.
 */
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 把底层异常/原始 API 响应归类成「用户看得懂的一句话」，并判断要不要建议换模型。
///
/// 为什么单列一个类：这种分类如果散落在各个入口，字符串模式很容易不一致，维护时只改了一边。
/// 统一到这里之后，所有聊天/写作入口「原始技术信息直接顶到用户脸上」的场景都走这条路：
///   · 用 <see cref="Explain"/> 同时拿到分类和一句话；
///   · 只要那句话时用 <see cref="Friendly"/>。
///
/// 本类是纯归类、无副作用（不写日志），所以可以放心在任何入口调用。
/// </summary>
public static class AiErrorPresenter
{
    /// <summary>把一个异常归类 —— 连异常实例本身都没有、只有它的 Message 文本时用这条。</summary>
    public static AiErrorInfo Explain(string? raw)
    {
        // Null, empty and whitespace-only input all count as an empty reply, and this result
        // carries no Raw because there is nothing to show.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.EmptyResponse,
                Message = "⚠️ AI 服务没有返回内容。请重试一次；连续出现的话，在 设置 → 模型服务 里换一个模型。",
                CanRetry = true,
                SuggestSwitchModel = true,
            };
        }

        // Trimming here means a Local result's Message is the trimmed text, while the Raw attached
        // below for other kinds is the original untrimmed string.
        var info = Classify(raw.Trim());
        // 归类出来的 Raw 只接在「真的来自接口响应」的场景上。纯本地文案（如「已取消」）
        // 没有 Raw 可供忠实展示，保持为空 —— 调用方看到 Raw 为空即可省去那块可折叠区。
        return info.Kind == AiErrorKind.Local
            ? info
            : new AiErrorInfo
            {
                Kind = info.Kind,
                Message = info.Message,
                CanRetry = info.CanRetry,
                SuggestSwitchModel = info.SuggestSwitchModel,
                Raw = raw!,
            };
    }

    /// <summary>只取那句人话 —— 给还不能直接用 <see cref="AiErrorInfo"/> 的调用点用。</summary>
    public static string Friendly(string? raw) => Explain(raw).Message;

    /// <summary>
    /// 按已知模式归类原始错误文本。已经是本地文案（⚠️ 开头或停止/取消提示）的原样放过；
    /// 什么都没命中、也不像服务端错误的，同样当作本地文案。
    /// </summary>
    private static AiErrorInfo Classify(string raw)
    {
        // Lowercased once so every keyword below can be matched case-insensitively. This only
        // works because all tokens are written in lowercase, and the Chinese tokens are unaffected
        // by casing.
        var lower = raw.ToLowerInvariant();
        // The prefix test uses the original text. A message this class produced starts with ⚠️, so
        // it passes straight through if explained again.
        if (raw.StartsWith("⚠️") || raw.StartsWith("已停止") || raw.StartsWith("已取消"))
            return Local(raw);

        // Groups are tested in this order and the first hit wins, so a text holding both "context
        // window" and "429" is reported as ContextOverflow, not RateLimited.
        if (Contains(lower, "exceed_context_size_error", "exceeds the available context size",
                "context_length_exceeded", "maximum context length", "context window"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.ContextOverflow,
                Message = "⚠️ 当前模型的上下文窗口不够用了（这一轮要处理的内容太多）。可以重试，但更有效的是把任务拆小、减少一次性读取的篇幅；本地模型请把上下文调大（如 -c 32768），或改用平台托管模型。",
                SuggestSwitchModel = true,
            };
        }

        if (Contains(lower, "tpm exhausted", "tpm_exhausted", "tpm limit", "rpm limit", "429",
                "toomanyrequests", "too many requests", "rate limit", "rate_limit", "quota exceeded",
                "请求过于频繁", "insufficient_quota"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.RateLimited,
                Message = "⚠️ AI 服务当前繁忙：短时间内请求太多。请等待约 1 分钟后重试，或把长任务拆成几步分别发送。",
                CanRetry = true,
            };
        }

        // Example: "HTTP 503 Service Unavailable" lowercases to text containing "503". It misses
        // the two groups above and becomes Overloaded, with both retry and a model switch
        // suggested.
        if (Contains(lower, "503", "serviceunavailable", "service unavailable", "server is busy",
                "overloaded", "is currently overloaded", "try again later"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.Overloaded,
                Message = "⚠️ AI 服务暂时过载，暂时没有可用容量。请稍等十几秒重试；多次失败时可换用其他模型。",
                CanRetry = true,
                SuggestSwitchModel = true,
            };
        }

        if (Contains(lower, "http 401", "http 403", "status code: 401", "status code: 403",
                "unauthorized", "forbidden", "invalid api key", "invalid_api_key", "authentication",
                "积分不足", "未登录"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.QuotaOrAuth,
                Message = "⚠️ 模型服务拒绝了本次请求（鉴权或额度问题）。请检查账号额度，或在 设置 → 模型服务 里重新选择可用的模型来源。",
                SuggestSwitchModel = true,
            };
        }

        // Checked before the model_not_found group, so a no-provider message gets the broader
        // advice and CanRetry, unlike a wrong model name below.
        if (Contains(lower, "provider均不可用", "所有ai provider", "没有可用的模型服务"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.ModelUnavailable,
                Message = "⚠️ 当前没有可用的模型服务。请到 设置 → 模型服务 检查：平台托管模型需要登录并有积分，本地模型需要先启动；换一个可用的来源再重试。",
                CanRetry = true,
                SuggestSwitchModel = true,
            };
        }

        if (Contains(lower, "model_not_found", "does not exist", "no such model", "unknown model",
                "not supported", "unsupported model"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.ModelUnavailable,
                Message = "⚠️ 当前选择的模型在这个服务上不可用。请到 设置 → 模型服务 检查模型名，或改选平台托管模型后重试。",
                SuggestSwitchModel = true,
            };
        }

        if (Contains(lower, "content policy", "content_filter", "sensitive", "flagged", "违规", "审核不通过"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.ContentPolicy,
                Message = "⚠️ 本次内容被服务的安全策略拦截，无法生成结果。请调整提问或素材内容后重试。",
                SuggestSwitchModel = true,
            };
        }

        if (Contains(lower, "max_tokens", "finish_reason\": \"length", "output token", "token budget",
                "reached the maximum"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.OutputBudget,
                Message = "⚠️ 输出长度达到上限，回复被截断。发送「继续」可以接着写；也可以把任务拆成更小的部分。",
                CanRetry = true,
            };
        }

        // Cancellation is tested before the timeout group, so "The operation was canceled." gets
        // the cancellation wording. Both groups use Kind Timeout, so ShortLabel shows the same
        // timeout label for either. Text that merely starts with 已取消 never gets here, because it
        // was returned as Local at the top.
        if (Contains(lower, "a task was canceled", "operationcanceled", "operation was canceled",
                "已被取消", "已取消"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.Timeout,
                Message = "⚠️ 本次请求已取消，没有生成结果。需要的话请重新发送。",
                CanRetry = true,
            };
        }

        if (Contains(lower, "task canceled", "timeout", "timed out", "超时", "读取超时"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.Timeout,
                Message = "⚠️ 模型服务响应超时（本地模型首次载入权重时尤其慢，可能需要几分钟）。请重试一次；若用的是本地模型，请先确认它已经启动完成。",
                CanRetry = true,
            };
        }

        // SSL and certificate failures are grouped with connection errors, so they get the same
        // connect-failed advice and a model-switch suggestion.
        if (Contains(lower, "no connection", "connection refused", "actively refused", "unable to connect",
                "无法连接到", "target machine", "nodename nor servname", "network is unreachable",
                "getaddrinfo", "ssl", "certificate", "could not establish"))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.Network,
                Message = "⚠️ 连不上模型服务。如果用的是本地模型，它多半没有在运行 —— 请到 设置 → 模型服务 → 本地模型 点「启动本地服务」；如果用的是平台托管模型，请检查网络后重试，或改用本地/其他模型来源。",
                CanRetry = true,
                SuggestSwitchModel = true,
            };
        }

        // Fallback for text that matches no group above but still carries an HTTP status or
        // error-JSON marker.
        if (LooksLikeServiceError(lower))
        {
            return new AiErrorInfo
            {
                Kind = AiErrorKind.Server,
                Message = "⚠️ AI 服务返回了异常，本次没能完成。请重试一次；连续失败的话，在 设置 → 模型服务 里换一个模型（平台托管模型更稳定）。",
                CanRetry = true,
                SuggestSwitchModel = true,
            };
        }

        // Whatever remains is taken as text already meant for the user, shown trimmed and without
        // Raw.
        return Local(raw);
    }

    /// <summary>把一条已经落进 <see cref="AiResponse.ErrorMessage"/> 的原始响应**改写为人话**。</summary>
    /// <remarks>
    /// 返回的是同一个实例，好让调用方可以就地更新。
    /// 已经是人话的（本地文案）原样放过，不重复包一层「⚠️」。
    /// </remarks>
    public static AiResponse Friendlyize(AiResponse response)
    {
        if (response.Success) return response;

        // A null or blank ErrorMessage classifies as EmptyResponse, so a failed response with no
        // text still gets the empty-reply message written into it.
        var info = Explain(response.ErrorMessage);
        // Local text stays as it was, which keeps an existing ⚠️ message from being replaced by
        // another one.
        if (info.Kind == AiErrorKind.Local) return response;

        response.ErrorMessage = info.Message;
        return response;
    }

    /// <summary>
    /// 给「执行进度里看到的那一截错误文本」用：只替换成一个简短标签 ——
    /// 不让用户在紧挨着的代码块里看到同一份原始响应体。
    /// </summary>
    public static string ShortLabel(string? raw)
    {
        // Only Local text is cut down. Every classified kind maps to a fixed label, so the raw
        // response body never appears in the progress line.
        var info = Explain(raw);
        return info.Kind == AiErrorKind.Local ? Shorten(info.Message) : Label(info.Kind);
    }

    public static string ShortLabel(AiErrorInfo info) =>
        info.Kind == AiErrorKind.Local ? Shorten(info.Message) : Label(info.Kind);

    private static string Label(AiErrorKind kind) => kind switch
    {
        AiErrorKind.Network => "无法连接模型服务",
        AiErrorKind.Timeout => "模型服务响应超时",
        AiErrorKind.RateLimited => "请求过于频繁",
        AiErrorKind.QuotaOrAuth => "鉴权或额度异常",
        AiErrorKind.Overloaded => "模型服务过载",
        AiErrorKind.ContextOverflow => "上下文窗口不足",
        AiErrorKind.OutputBudget => "回复达到长度上限",
        AiErrorKind.ModelUnavailable => "所选模型不可用",
        AiErrorKind.ContentPolicy => "内容被安全策略拦截",
        AiErrorKind.EmptyResponse => "服务返回空内容",
        AiErrorKind.Server => "模型服务返回异常",
        _ => "执行异常",
    };

    /// <summary>
    /// Counts UTF-16 chars: a 50-char message becomes its first 40 chars plus "…", 41 in total, and
    /// 40 or fewer are returned unchanged.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 40 ? s : s[..40] + "…";

    /// <summary>像是上游接口给出的错误（含 HTTP 状态码/描述），即便没命中任何已知模式。</summary>
    private static bool LooksLikeServiceError(string lower) =>
        lower.Contains("http 4") || lower.Contains("http 5")
        || lower.Contains("badrequest") || lower.Contains("internalservererror")
        || lower.Contains("badgateway") || lower.Contains("gatewaytimeout")
        || lower.Contains("notfound") || lower.Contains("unsupportedmediatype")
        || lower.Contains("{\"error\"") || lower.Contains("error\":")
        || lower.Contains("api 错误") || lower.Contains("请求异常")
        || lower.Contains("ai 响应") || lower.Contains("响应为空")
        || lower.Contains("所有ai provider") || lower.Contains("provider均不可用");

    private static AiErrorInfo Local(string raw) =>
        new() { Kind = AiErrorKind.Local, Message = raw, CanRetry = false };

    /// <summary>
    /// Expects lowercase tokens, since the text passed in is already lowercased, and returns on the
    /// first token found.
    /// </summary>
    private static bool Contains(string lower, params string[] tokens)
    {
        foreach (var t in tokens)
            if (lower.Contains(t)) return true;
        return false;
    }
}
