/*
 * Builds the prompt context for one request, in a fixed order. It settles the scene first, either
 * the explicit one or one detected from the user message, and every later layer reads that single
 * value. It then gathers the project context, the handoff summary and the memory injection, and
 * merges them into one user-turn suffix. The system prompt, project context and onboarding rules
 * go into a session-level variable prompt. The workspace rules and the mapped scene go through
 * PromptCatalog to make the base prompt. The composed strings and the raw pieces they came from
 * are returned together in one ContextAssembly.
 */
using System.Text;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent;

/// <summary>
/// PlanDesign §4.3/§4.5 的落地收口点：
/// 先确定场景（后续各层都消费同一份场景判断）→ 收集各长度层原材料 →
/// 交给 PromptCatalog 排布（长度层自上而下、权威自高而低）。
/// </summary>
public static class ContextAssembler
{
    /// <summary>
    /// Every ContextAssembly field is filled here, so callers get both the composed prompts and the
    /// separate inputs (memory text, project context, handoff, fragments).
    /// </summary>
    public static ContextAssembly Assemble(ContextRequest request)
    {
        // 1. 先定场景：显式优先，否则探测；后续各层只读这一个结果。
        var scene = request.Scene ?? ToolExposureConfig.DetectScene(request.UserMessage);

        // 2. 收集各长度层原材料。
        var agentsContent = WorkspaceService.LoadProjectContext();
        // The handoff prompt is built from the user message here, while BuildUserTurnMemorySuffix
        // separately calls ConversationHandoffService.Load for the reasoning tail.
        var handoff = ConversationHandoffService.BuildContextPrompt(request.UserMessage);
        var memory = MemoryService.Instance.BuildInjection(
            request.SessionId, request.UserMessage, request.Project);
        // The suffix may be null when no memory, reasoning or nudge section applies.
        var memorySuffix = BuildUserTurnMemorySuffix(request.SessionId, request.UserMessage, memory.Text);

        // 会话交接摘要属于当前用户轮次的上下文输入，和记忆后缀同层；只在这里
        // 收口，调用方无法通过显式 Scene 或布局分支绕开。
        if (!string.IsNullOrWhiteSpace(handoff))
        {
            // The handoff goes ahead of the memory suffix with a blank line between, so "H" and
            // "M" give "H\n\nM". A null or blank suffix leaves the handoff alone.
            memorySuffix = string.IsNullOrWhiteSpace(memorySuffix)
                ? handoff
                : handoff + "\n\n" + memorySuffix;
        }

        // 3. 会话层：系统提示 + 项目上下文（AGENTS）+ 新会话的引导规则。
        var variablePrompt = ContextPromptComposer.ComposeVariablePrompt(
            request.SystemPrompt,
            agentsContent,
            request.HistoryCount,
            SystemPrompts.OnboardingRules);

        // 4. 交给 PromptCatalog 排布：工作区规则 + 场景层。
        var fragments = PromptCatalog.Build(
            request.WorkspaceRules,
            scene: ToPromptScene(scene));

        // BasePrompt is the composed text of the fragments, and PromptSections keeps those same
        // fragments.
        return new ContextAssembly(
            BasePrompt: PromptCatalog.Compose(fragments),
            VariablePrompt: variablePrompt,
            UserTurnSuffix: memorySuffix,
            Scene: scene,
            MemoryContext: memory.Text,
            ProjectContext: agentsContent,
            HandoffContext: handoff,
            PromptSections: fragments);
    }

    /// <summary>公开工具类别到 PromptCatalog 场景的映射：其余或无场景 → General。</summary>
    private static PromptScene ToPromptScene(ToolCategory? scene) => scene switch
    {
        ToolCategory.Writing => PromptScene.Writing,
        ToolCategory.Review => PromptScene.Review,
        ToolCategory.Format => PromptScene.Format,
        ToolCategory.Diagram => PromptScene.Diagram,
        ToolCategory.System => PromptScene.System,
        _ => PromptScene.General,
    };

    /// <summary>当前用户轮次后缀（PlanDesign §4.3 第 6 层）：记忆注入 + 思考续接 + 铺垫提醒。</summary>
    private static string? BuildUserTurnMemorySuffix(
        string? sessionId,
        string? userMessage,
        string memoryContext)
    {
        // Sections are joined with a blank line only when an earlier section was written. An empty
        // builder at the end yields null.
        var sb = new StringBuilder();
        // This copy is only used for keyword matching. For example, "继续。" becomes "继续", while
        // wantsContinue checks the raw message.
        var msg = (userMessage ?? "").Trim().TrimEnd('。', '，', '.', ',', '!', '！', '?', '？');

        // 是否为"继续/接上"类请求——决定注入思考链
        bool wantsContinue = MemoryService.IsGenericContinueTurn(userMessage);

        // The memory block is written only for non-blank text and is trimmed under a low-authority
        // header.
        if (!string.IsNullOrWhiteSpace(memoryContext))
        {
            sb.AppendLine("## 记忆参考（低权威，仅作背景，不得与用户当前明确要求冲突）");
            sb.AppendLine(memoryContext.Trim());
        }

        // Load may return null, and then the reasoning section is skipped.
        var handoff = ConversationHandoffService.Load();

        // 思考链续接：被中断时的 reasoning 尾部——恢复"思路记忆"（仅在用户表达续接意图或上轮被中断时注入）
        if (handoff?.LastReasoning is { Length: > 0 } lastReasoning
            && (wantsContinue
                || msg.Contains("继续")
                || msg.Contains("刚才")
                || msg.Contains("上次")
                || msg.Contains("中断")
                || msg.Contains("接着")
                || msg.Contains("未完成")
                || msg.Contains("没写完")
                || handoff.LastTurnInterrupted))
        {
            // The blank line keeps this section apart from the memory block only when that block
            // exists.
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine("## 上次思考续接（低权威参考——基于上次未完成的工作，可直接沿用其中的分析与结论，不要重新推演）");
            sb.AppendLine(lastReasoning);
        }

        // 记忆铺垫提醒（按会话获取）。
        var nudge = MemoryNudge.Next(sessionId);
        // A nudge is appended as it is, with no header of its own.
        if (!string.IsNullOrWhiteSpace(nudge))
        {
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine(nudge);
        }

        // Null rather than an empty string lets Assemble treat "no suffix" through its
        // IsNullOrWhiteSpace check.
        return sb.Length > 0 ? sb.ToString() : null;
    }
}

/// <summary>
/// PlanDesign §4.3 第 1 层的组合：系统提示 → 项目上下文（AGENTS.md）→ 新会话引导规则。
/// 纯函数，便于不依赖运行时环境地测试组合顺序。
/// </summary>
public static class ContextPromptComposer
{
    /// <summary>
    /// The order is fixed: system prompt, then the project section, then the onboarding rules. A
    /// null system prompt starts from "".
    /// </summary>
    public static string ComposeVariablePrompt(
        string systemPrompt,
        string? projectContext,
        int historyCount,
        string onboardingRules)
    {
        var prompt = systemPrompt ?? "";
        if (!string.IsNullOrWhiteSpace(projectContext))
            prompt += "\n\n## 项目上下文 (AGENTS.md)\n" + projectContext;
        // Onboarding rules are added only while historyCount is 4 or less, so 4 includes them and
        // 5 does not. They are appended directly, with no separator added here.
        if (historyCount <= 4 && !string.IsNullOrWhiteSpace(onboardingRules))
            prompt += onboardingRules;
        return prompt;
    }
}
