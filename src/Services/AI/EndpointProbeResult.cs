using System.Net.Http;
using System.Text.Json;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.AI;

/// <summary>
/// 端点探测结果，供 UI 展示 / 用户确认。
///
/// 字段语义：
/// - Ok          — 端点可达
/// - Models      — 解析到的模型名
/// - ContextTokens — 端点报告的上下文窗口，null=未知
/// - ServerKind  — 粗分类，默认 "unknown"
/// - Notes       — 人类可读附加信息
/// - Error       — Ok==false 时的失败原因
/// </summary>
public class EndpointProbeResult
{
    public bool Ok { get; set; }
    public List<string> Models { get; set; } = new();
    public int? ContextTokens { get; set; }
    /// <summary>
    /// null means the probe did not determine support, which is distinct from false.
    /// </summary>
    public bool? SupportsToolCall { get; set; }
    public bool? SupportsThinking { get; set; }
    /// <summary>
    /// This default holds even when no thinking support was detected.
    /// </summary>
    public ThinkingParamStyle ThinkingStyle { get; set; } = ThinkingParamStyle.ChatTemplateKwargs;
    public string ServerKind { get; set; } = "unknown";
    public List<string> Notes { get; set; } = new();
    /// <summary>
    /// Empty, not null, when there is no failure.
    /// </summary>
    public string Error { get; set; } = "";
}
