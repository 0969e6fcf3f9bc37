/*
 * Wraps ToolRegistry calls with a points check. The tool's rule in McpConstants.ToolPointsRules
 * decides how many tokens are pre-checked. A failed or insufficient check returns a failed
 * ToolCallResult without running the tool. Tools with no rule run unchecked. Only successful
 * Fixed-rule calls are reported afterwards, and GetAllTools labels each tool from the same rule
 * table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AcademicPaperAssistant.Services.MCP.Tools;

namespace AcademicPaperAssistant.Services.MCP
{
    /// <summary>
    /// 外部客户端经本机 MCP 服务调用工具时的算力关口：按 McpConstants.ToolPointsRules 先预检积分，
    /// 不足（或无法确认，例如未登录）即拒绝；按次计费（Fixed）的工具成功后上报一次用量，
    /// 按 Token 计费（ByToken）的工具由其调用的 AI 服务按实际用量扣费。
    /// </summary>
    public static class McpPointsMiddleware
    {
        /// <summary>按次计费工具每次调用折算的 Token 数</summary>
        public const int FixedCallTokens = 1000;
        /// <summary>按 Token 计费工具调用前预检的估算量</summary>
        public const int ByTokenEstimate = 2000;

        /// <summary>MCP 页工具列表：每项一行「工具名 — 显示名（计费方式）」</summary>
        public static List<string> GetAllTools()
        {
            // Initialize runs first so the registry holds its tools before their names are read.
            ToolRegistry.Initialize();
            return ToolRegistry.GetAllToolNames().OrderBy(n => n).Select(name =>
            {
                var display = McpConstants.ToolDescriptions.TryGetValue(name, out var d) ? d.Name : name;
                // Any rule type other than ByToken is shown as per-call billing, and a tool
                // missing from the rule table is shown as free.
                var billing = McpConstants.ToolPointsRules.TryGetValue(name, out var rule)
                    ? (rule.Type == PointsRuleType.ByToken ? "按Token计费" : "按次计费")
                    : "免费";
                return $"{name} — {display}（{billing}）";
            }).ToList();
        }

        /// <summary>带积分检查地调用工具</summary>
        public static async Task<ToolCallResult> ExecuteAsync(string toolName, Dictionary<string, object> parameters)
        {
            McpConstants.ToolPointsRules.TryGetValue(toolName, out var rule);
            if (rule != null)
            {
                PreCheckResult check;
                try
                {
                    // ByToken tools are checked against 2000 tokens and Fixed ones against 1000,
                    // the same 1000 later reported on success.
                    check = await PointsService.PreCheckPointsAsync(rule.Type == PointsRuleType.ByToken ? ByTokenEstimate : FixedCallTokens);
                }
                catch (Exception ex)
                {
                    // An exception from the check, for example when the balance can't be fetched,
                    // refuses the call instead of letting it through.
                    return new ToolCallResult { Success = false, Message = $"无法确认算力余额，已拒绝调用 {toolName}：{ex.Message}" };
                }
                if (!check.IsEnough)
                    return new ToolCallResult { Success = false, Message = $"算力不足：调用 {toolName} 需要 {check.PointsNeeded}，当前 {check.CurrentPoints}" };
            }

            var result = await ToolRegistry.CallAsync(toolName, parameters);

            // Failed calls and ByToken calls report nothing here.
            if (result.Success && rule?.Type == PointsRuleType.Fixed)
            {
                // A reporting failure doesn't undo a successful result; its text is appended to
                // the message instead.
                try { await PointsService.ReportUsageAsync(FixedCallTokens, "mcp_" + toolName, "MCP 外部调用"); }
                catch (Exception ex) { result.Message += $"\n（用量上报失败：{ex.Message}）"; }
            }
            return result;
        }
    }
}
