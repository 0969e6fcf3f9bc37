/*
 * Builds a status report of the local runtimes and MCP services for the LLM to read. Only the
 * Python and Node.js checks feed the missing list. When either is absent, the text is wrapped in a
 * JSON object with an action card that points to the skill management page; otherwise the plain
 * text is returned. Both paths report Success = true, because the check itself completed.
 */
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.MCP;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// 环境状态检查工具（LLM 可调用）
/// 返回格式化文本 + 缺失时的操作按钮数据
/// </summary>
public class CheckEnvironmentExecutor : IToolExecutor
{
    public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        var sb = new System.Text.StringBuilder();
        var missing = new List<string>();

        // ── Python ──
        bool pythonOk = false;
        // Any exception from the Python lookup counts as Python not being ready, so a failed probe
        // never aborts the report.
        try
        {
            var py = await SkillInstallerService.GetPythonExeAsync(null);
            pythonOk = py != null;
        }
        catch { }
        sb.AppendLine(pythonOk ? "- ✅ Python: 已就绪" : "- ❌ Python: 未安装");
        if (!pythonOk) missing.Add("Python");

        // ── Node.js ──
        var nodeOk = SkillInstallerService.IsNodeAvailable();
        sb.AppendLine(nodeOk ? "- ✅ Node.js: 已就绪" : "- ❌ Node.js: 未安装");
        if (!nodeOk) missing.Add("Node.js");

        // ── 图表渲染 MCP ──
        var chartOk = ExternalMcpManager.Instance.ActiveSkillNames.Contains("chart-mcp");
        // The chart service only gets a warning line and is never added to missing, so on its own
        // it cannot trigger the install card.
        sb.AppendLine(chartOk ? "- ✅ 图表渲染服务 (figrecipe，技能名 chart-mcp): 运行中" : "- ⚠️ 图表渲染服务 (figrecipe，技能名 chart-mcp): 未启动");

        // ── MCP 内置 Skills ──
        var skillCount = SkillRegistry.AgentSkills.Count + SkillRegistry.Skills.Count;
        sb.AppendLine($"- 📦 已安装技能: {skillCount} 个");

        // ── 外部 MCP ──
        var mcpCount = ExternalMcpManager.Instance.ActiveClients.Count;
        sb.AppendLine($"- 🔌 活跃 MCP 进程: {mcpCount} 个");

        // ── 汇总 + 操作建议 ──
        var result = sb.ToString().TrimEnd();

        if (missing.Count > 0)
        {
            var missingStr = string.Join("、", missing);
            result += $"\n\n⚠️ 缺少运行时: {missingStr}。请打开技能管理页面一键安装全部环境。";

            // 只包含"一键安装"按钮——所有运行时（Python、Node.js、各 MCP skill）都由安装向导统一处理
            var actions = new[]
            {
                new { label = "打开技能管理 - 一键安装全部", icon = "🔧", action = "open_feature", path = "skill_management", style = "accent" }
            };

            return new ToolCallResult
            {
                Success = true,
                Message = JsonSerializer.Serialize(new { action_card = new { title = "🔧 环境安装", actions }, message = result })
            };
        }

        return new ToolCallResult { Success = true, Message = result };
    }
}
