/*
 * Runs registered hooks around a tool call. RunPreToolUse and RunPostToolUse each walk their list
 * in insertion order and return the first result that denies, otherwise HookResult.Allowed.
 * CreateDefault registers only the failure audit hook for after tool use, so a default runner
 * allows every call before it runs.
 */
using System.Collections.Generic;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// Hook 链路骨架。
    /// </summary>
    /// <remarks>
    /// - <see cref="PreToolUseHooks"/>：工具执行前拦截，第一个 Denied 即终止。
    /// - <see cref="PostToolUseHooks"/>：工具执行后旁路，默认挂 <see cref="ToolFailureAuditHook"/>。
    /// </remarks>
    public class HookRunner
    {
        /// <summary>
        /// Both lists are mutable and exposed, so hooks added after construction take part in the
        /// next run.
        /// </summary>
        public List<IHook> PreToolUseHooks { get; } = new List<IHook>();
        public List<IHook> PostToolUseHooks { get; } = new List<IHook>();

        public HookResult RunPreToolUse(string toolName, string input)
        {
            foreach (var hook in PreToolUseHooks)
            {
                var result = hook.Execute(toolName, input);
                // Hooks after the first denial are not run.
                if (result.Denied) return result;
            }
            return HookResult.Allowed;
        }

        public HookResult RunPostToolUse(string toolName, string input, string? output, bool isError)
        {
            foreach (var hook in PostToolUseHooks)
            {
                var result = hook.Execute(toolName, input, output, isError);
                if (result.Denied) return result;
            }
            return HookResult.Allowed;
        }

        /// <summary>默认挂载：只挂载 PostToolUse 的失败审计。</summary>
        public static HookRunner CreateDefault()
        {
            var runner = new HookRunner();
            runner.PostToolUseHooks.Add(new ToolFailureAuditHook());
            return runner;
        }
    }

    /// <summary>
    /// Post-ToolUse：失败的工具调用写调试输出，便于溯源。
    /// </summary>
    public class ToolFailureAuditHook : IHook
    {
        public HookResult Execute(string toolName, string input, string? output = null, bool isError = false)
        {
            if (isError)
            {
                try
                {
                    // Output is cut to its first 200 characters for the debug line; null output
                    // prints as empty.
                    var outputPreview = (output ?? "").Length > 200 ? (output ?? "").Substring(0, 200) : (output ?? "");
                    // Debug.WriteLine is only compiled into builds that define the DEBUG symbol.
                    System.Diagnostics.Debug.WriteLine($"[tool_fail:{toolName}] {outputPreview}");
                }
                catch { }
            }
            return HookResult.Allowed;
        }
    }

    /// <summary>
    /// Pre-ToolUse：扣费/配额（占位实现，始终放行）。
    /// </summary>
    public class PointsBillingHook : IHook
    {
        public HookResult Execute(string toolName, string input, string? output = null, bool isError = false)
        {
            return HookResult.Allowed;
        }
    }
}
