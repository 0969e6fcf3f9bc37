/*
 * Defines the result object a text-rewriting service returns, and two enums for choosing rewrite
 * intensity and style. The result carries a success flag, the rewritten text, an error message, a
 * token count and two optional analysis results.
 */
using System.Net.Http;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Prompt;

namespace AcademicPaperAssistant.Services.Features
{
    // ============================================================
    // HumanizeResult ── 息化结果数据模型
    // ============================================================

    /// <summary>
    /// 息化服务处理结果
    /// </summary>
    public class HumanizeResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// HumanizedText and ErrorMessage default to empty strings, so a fresh instance never hands
        /// out null for them.
        /// </summary>
        public string HumanizedText { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
        public int TokenCount { get; set; }
        public AiAnalysisResult? AnalysisResult { get; set; }
        public AiAnalysisResult? AfterAnalysisResult { get; set; }
    }

    /// <summary>去AI化改写强度（选模板 humanize_强度_风格）</summary>
    public enum HumanizeIntensity { Light, Medium, Strong }

    /// <summary>去AI化改写风格</summary>
    public enum HumanizeStyle { Academic, Colloquial }
}
