using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant.Services.MCP
{
    public partial class ExternalMcpManager
    {
        /// <summary>
        /// 为技能启动其 MCP 服务：内置服务名走各自的激活，mcp_configs.json 中的名字按配置启动，
        /// 目录型技能按 SKILL.md 的 mcp_command 在技能目录下启动。没有服务可启时返回 null。
        /// </summary>
        public async Task<ExternalMcpClient?> ActivateForSkillAsync(string skillName)
        {
            if (skillName.Equals(ChartMcpName, StringComparison.OrdinalIgnoreCase)) return await ActivateChartMcpAsync();
            if (skillName.Equals(CnkiWanfangMcpName, StringComparison.OrdinalIgnoreCase)) return await ActivateCnkiWanfangMcpAsync();

            var running = FindRunning(skillName);
            if (running != null) return running;

            if (ThirdPartyMcpConfigs.Load().Servers.TryGetValue(skillName, out var cfg) && !cfg.Disabled)
                return await ActivateThirdPartyMcpAsync(skillName, cfg);

            var skill = SkillRegistry.FindAgentSkill(skillName);
            if (skill == null || !skill.IsEnabled || string.IsNullOrWhiteSpace(skill.Manifest.McpCommand))
                return null;
            var dir = Directory.Exists(skill.InstallDir) ? skill.InstallDir : null;
            return await ActivateCommandAsync(skill.Manifest.Name, skill.Manifest.McpCommand, dir);
        }

        // ═══════════ 代理 ═══════════

        /// <summary>为 MCP 子进程设置本机 HTTP 代理端口，并重启正在运行的 stdio 服务使其生效</summary>
        public async Task<string> SetProxyAndRestartAsync(int port)
        {
            _proxyUrl = $"http://127.0.0.1:{port}";
            List<string> restart;
            lock (_lock)
                restart = _clients.Values.Where(c => c.TransportType == McpTransportType.Stdio).Select(c => c.SkillName).ToList();

            var thirdParty = ThirdPartyMcpConfigs.Load().Servers;
            var restarted = new List<string>();
            foreach (var name in restart)
            {
                await DeactivateSkillAsync(name);
                ExternalMcpClient? client = name switch
                {
                    ChartMcpName => await ActivateChartMcpAsync(),
                    CnkiWanfangMcpName => await ActivateCnkiWanfangMcpAsync(),
                    _ => thirdParty.TryGetValue(name, out var cfg) ? await ActivateThirdPartyMcpAsync(name, cfg) : await ActivateForSkillAsync(name),
                };
                restarted.Add(client != null ? name : name + "(重启失败)");
            }
            return restarted.Count == 0
                ? $"已设置 MCP 代理 {_proxyUrl}，之后启动的 MCP 服务将使用该代理。"
                : $"已设置 MCP 代理 {_proxyUrl}，并重启 {restarted.Count} 个服务：{string.Join("、", restarted)}";
        }
    }
}
