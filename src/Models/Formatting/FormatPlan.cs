/*
 * Data shapes for a formatting plan: which profile and input document it targets, each identified
 * by path plus SHA-256 hash, where the output copy goes, and an ordered list of capability
 * operations with options and per-operation status. A separate result type collects contract-check
 * errors and warnings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models.Formatting
{
    /// <summary>论文排版意图：编辑 profile 后用来构造完整副本的事务计划。</summary>
    public sealed class FormatPlan
    {
        public const string CurrentSchema = "format-plan/v1";

        public string Schema { get; set; } = CurrentSchema;
        public string PlanId { get; set; } = "";
        public string ProfileId { get; set; } = "";
        public string ProfilePath { get; set; } = "";
        public string ProfileSha256 { get; set; } = "";
        public int ProfileVersion { get; set; }
        public string InputPath { get; set; } = "";
        public string InputSha256 { get; set; } = "";
        public string OutputPath { get; set; } = "";
        public string? AnalysisPath { get; set; }
        public string? AnalysisSha256 { get; set; }
        public List<FormatPlanOperation> Operations { get; set; } = new();
        public List<string> UnresolvedQuestions { get; set; } = new();
        public string Status { get; set; } = "draft"; // draft, validated, applied, failed
    }

    public sealed class FormatPlanOperation
    {
        public string Id { get; set; } = "";
        public string Capability { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public List<string> Scope { get; set; } = new();
        public List<string> DependsOn { get; set; } = new();
        /// <summary>
        /// Options is a free-form JSON object, so each capability defines its own keys.
        /// </summary>
        public JsonObject Options { get; set; } = new();
        public bool RequiresConfirmation { get; set; }
        /// <summary>
        /// An optional per-operation output path, kept apart from the plan's own OutputPath.
        /// </summary>
        public string? OutputPath { get; set; }
        public string Status { get; set; } = "pending"; // pending, success, failed, skipped
        public List<string> Messages { get; set; } = new();
    }

    public sealed class FormatContractValidation
    {
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        /// <summary>
        /// Warnings never make a validation invalid; only a non-empty Errors list does.
        /// </summary>
        public bool IsValid => Errors.Count == 0;
    }
}
