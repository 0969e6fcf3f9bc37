/*
 * Holds an implementation plan and converts it between forms: FromMarkdown parses AI-written
 * section headings and bullets, FromCompactJson parses snake_case JSON, ToMarkdownSummary renders
 * a view, and ToJson/FromJson round-trip the whole object. Both parsers give steps IDs of the form
 * "stepN", set a missing iteration estimate to 3, and store the sum in EstimatedTotalIterations.
 * GetNextSteps compares DependsOn entries with the IDs of completed steps, so dependencies must be
 * written with those IDs. Progress and completion are computed from step statuses on each read and
 * are left out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models;


/// <summary>
/// 结构化实施计划文档 — 整个计划的顶层容器。
/// 包含背景、目标、步骤 DAG、风险、状态追踪。
/// 设计为丰富的 Markdown 格式，供 AI 阅读分析，前端渲染为可交互 UI。
/// </summary>
public class PlanDocument
{
    /// <summary>计划唯一 ID</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    /// <summary>计划目标</summary>
    public string Goal { get; set; } = "";

    /// <summary>背景/上下文摘要</summary>
    public string Context { get; set; } = "";

    /// <summary>步骤列表（有序，但步骤间可通过依赖声明并行关系）</summary>
    public List<PlanStep> Steps { get; set; } = new();

    /// <summary>预估总轮次</summary>
    public int EstimatedTotalIterations { get; set; }

    /// <summary>风险和注意事项</summary>
    public List<PlanRisk> Risks { get; set; } = new();

    /// <summary>计划涉及的文件</summary>
    public List<string> FilesInvolved { get; set; } = new();

    /// <summary>关联的会话 ID</summary>
    public string SessionId { get; set; } = "";

    /// <summary>创建时间</summary>
    public string CreatedAt { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

    /// <summary>最后更新时间</summary>
    public string UpdatedAt { get; set; } = "";

    /// <summary>
    /// 原始 Markdown 文本（AI 生成后保存，用于展示）。
    /// 丰富格式：目标、背景、每个步骤的完整描述、依赖、工具、风险、文件等。
    /// </summary>
    public string RawMarkdown { get; set; } = "";

    /// <summary>进度百分比</summary>
    [JsonIgnore]
    public double ProgressPercent
    {
        get
        {
            // An empty plan reports 0 rather than dividing by zero.
            if (Steps.Count == 0) return 0;
            // Only Completed steps count, not Skipped ones, even though IsComplete accepts both;
            // for example, 2 of 3 completed gives 66.67, which rounds to 67.
            return Math.Round(Steps.Count(s => s.Status == PlanStepStatus.Completed) * 100.0 / Steps.Count);
        }
    }

    /// <summary>是否全部完成</summary>
    [JsonIgnore]
    public bool IsComplete => Steps.Count > 0 && Steps.All(s => s.Status == PlanStepStatus.Completed || s.Status == PlanStepStatus.Skipped);

    /// <summary>
    /// 输出为 Markdown 摘要视图（供 UI 渲染）。
    /// </summary>
    public string ToMarkdownSummary()
    {
        // The header repeats the completed/total counts next to the rounded percentage.
        var lines = new List<string>
        {
            $"# 实施计划: {Goal}",
            "",
            $"**进度**: {ProgressPercent:F0}% ({Steps.Count(s => s.Status == PlanStepStatus.Completed)}/{Steps.Count} 步骤完成)",
            $"**预估总轮次**: {EstimatedTotalIterations}",
            $"**创建时间**: {CreatedAt}",
            "",
            "## 步骤",
            "",
        };

        foreach (var step in Steps)
        {
            // Dependencies and tools are appended to the step line only when the step has some, so
            // steps without them show no empty brackets.
            var dep = step.DependsOn.Length > 0 ? $" (依赖: {string.Join(", ", step.DependsOn)})" : "";
            var tools = step.ToolsNeeded.Length > 0 ? $" 🔧 {string.Join(", ", step.ToolsNeeded)}" : "";
            // The ⏱ value is the step's EstimatedIterations, which the parsers default to 3 when
            // none was given.
            lines.Add($"- {step.StatusIcon} **{step.Title}** ⏱ {step.EstimatedIterations}轮{dep}{tools}");
            if (!string.IsNullOrEmpty(step.Description))
            {
                // The description is indented two spaces under the bullet; a multi-line
                // description from FromMarkdown keeps its inner newlines as they are.
                lines.Add($"  {step.Description}");
            }
        }

        // The risk and file sections are emitted only when non-empty, so a plan with neither ends
        // after its steps.
        if (Risks.Count > 0)
        {
            lines.Add("");
            lines.Add("## 风险");
            foreach (var risk in Risks)
                lines.Add($"- ⚠ [{risk.Probability}] {risk.Description} → {risk.Mitigation}");
        }

        if (FilesInvolved.Count > 0)
        {
            lines.Add("");
            lines.Add("## 涉及文件");
            foreach (var f in FilesInvolved)
                lines.Add($"- `{f}`");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// 从 AI 输出的丰富 Markdown 中解析计划。
    /// 支持格式：## 目标, ## 步骤, ### 步骤N: 标题, ⏱ 预估, ## 风险
    /// </summary>
    public static PlanDocument FromMarkdown(string md, string sessionId = "")
    {
        // RawMarkdown keeps the input unchanged so the original text can still be shown after
        // parsing.
        var doc = new PlanDocument { SessionId = sessionId, RawMarkdown = md };
        var lines = md.Split('\n');
        // These flags track the current ## section; each section heading sets one of them and
        // clears the others.
        bool inSteps = false, inRisks = false, inFiles = false;
        // A placeholder step that is saved only after a ### heading gives it a title, so bullets
        // before the first step heading are never kept as a step.
        PlanStep current = new PlanStep();

        foreach (var line in lines)
        {
            var t = line.Trim();

            // 目标
            if (t.StartsWith("## 目标") || t.StartsWith("## Goal"))
            {
                // The goal is the first non-blank line after the heading, found by looking up the
                // heading's index in the split array and skipping ahead.
                var idx = Array.IndexOf(lines, line);
                var nextLine = lines.Skip(idx + 1).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l.Trim()));
                if (nextLine != null) doc.Goal = nextLine.Trim();
                continue;
            }

            // 背景
            if (t.StartsWith("## 背景") || t.StartsWith("## Context"))
            {
                // Context text is not parsed; the flags are cleared only so that its bullets are
                // not read as steps, risks or files.
                inSteps = inRisks = inFiles = false;
                continue;
            }

            // 步骤 section
            if (t.StartsWith("## 步骤") || t.StartsWith("## Steps"))
            {
                inSteps = true;
                inRisks = inFiles = false;
                continue;
            }

            // 风险 section
            if (t.StartsWith("## 风险") || t.StartsWith("## Risks"))
            {
                inSteps = inFiles = false;
                inRisks = true;
                continue;
            }

            // 文件 section
            if (t.StartsWith("## 文件") || t.StartsWith("## Files"))
            {
                inSteps = inRisks = false;
                inFiles = true;
                continue;
            }

            // A step heading also switches on step mode, so steps parse correctly even without a
            // preceding ## 步骤 heading.
            if (t.StartsWith("### 步骤"))
            {
                inSteps = true;
                inRisks = inFiles = false;

                // 保存上一个步骤
                if (!string.IsNullOrEmpty(current.Title)) doc.Steps.Add(current);

                current = new PlanStep();
                // 解析：### 步骤1: 标题 ⏱ 预估2轮 🔧 工具1
                var stepNumMatch = System.Text.RegularExpressions.Regex.Match(t, @"### 步骤\s*\d+[:：]\s*(.+?)(?:\s*⏱.*)?$");
                // If the regex fails, the title is the heading with the prefix and any leading
                // ASCII colon removed.
                var title = stepNumMatch.Success ? stepNumMatch.Groups[1].Value.Trim() : t.Replace("### 步骤", "").Trim().TrimStart(':').Trim();
                current.Title = title;
                // The previous step was already added above, so Count+1 is this step's 1-based
                // position; with two steps saved, this one becomes "step3".
                current.Id = $"step{doc.Steps.Count + 1}";

                // 解析预估轮次 ⏱ 预估 N 轮
                var iterMatch = System.Text.RegularExpressions.Regex.Match(t, @"⏱\s*预估\s*(\d+)\s*轮");
                if (iterMatch.Success) current.EstimatedIterations = int.Parse(iterMatch.Groups[1].Value);

                continue;
            }

            if (inSteps)
            {
                // 解析依赖
                if (t.StartsWith("- 依赖:") || t.StartsWith("- 依赖："))
                {
                    // "- 依赖: step1, step2" becomes ["step1","step2"]; empty items from doubled
                    // commas are dropped.
                    current.DependsOn = t.Replace("- 依赖:", "").Replace("- 依赖：", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToArray();
                    continue;
                }
                // 解析工具
                if (t.StartsWith("- 工具:") || t.StartsWith("- 工具："))
                {
                    current.ToolsNeeded = t.Replace("- 工具:", "").Replace("- 工具：", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToArray();
                    continue;
                }
                // 解析步骤描述行
                if (t.StartsWith("- ") && !string.IsNullOrEmpty(current.Title))
                {
                    if (string.IsNullOrEmpty(current.Description))
                        current.Description = t[2..].Trim();
                    else
                        current.Description += "\n" + t[2..].Trim();
                }
                continue;
            }

            if (inRisks && t.StartsWith("|"))
            {
                // Splitting on '|' and dropping empty cells gives columns in the order
                // description, probability, mitigation.
                var cells = t.Split('|').Select(c => c.Trim()).Where(c => !string.IsNullOrEmpty(c)).ToList();
                // Rows with fewer than three cells, and a header row whose first cell starts with
                // 风险, are not recorded.
                if (cells.Count >= 3 && !cells[0].StartsWith("风险"))
                    doc.Risks.Add(new PlanRisk { Description = cells[0], Probability = cells[1], Mitigation = cells[2] });
                continue;
            }

            // 更宽松的风险解析：`- ⚠ 风险描述 → 缓解方案`
            if (inRisks)
            {
                if (t.StartsWith("- ⚠") || t.StartsWith("- ⚠️"))
                {
                    var raw = t[2..];
                    // The text before the first arrow becomes the description and the text after
                    // it becomes the mitigation; without an arrow, the mitigation is empty.
                    var parts = raw.Split('→');
                    doc.Risks.Add(new PlanRisk
                    {
                        Description = parts[0].Trim().TrimStart('[').TrimEnd(']'),
                        Mitigation = parts.Length > 1 ? parts[1].Trim() : ""
                    });
                }
                continue;
            }

            if (inFiles && t.StartsWith("- `"))
            {
                // Only the first backtick-quoted span on the bullet is taken as the path.
                var fm = System.Text.RegularExpressions.Regex.Match(t, @"`(.+?)`");
                if (fm.Success) doc.FilesInvolved.Add(fm.Groups[1].Value);
                continue;
            }
        }

        // 保存最后一个步骤
        if (!string.IsNullOrEmpty(current.Title)) doc.Steps.Add(current);

        // 为没有 ID 的步骤分配 ID
        for (int i = 0; i < doc.Steps.Count; i++)
        {
            // Assigns an ID to any step that still lacks one, and sets any estimate of zero or
            // less to 3 so the total below counts every step.
            if (string.IsNullOrEmpty(doc.Steps[i].Id))
                doc.Steps[i].Id = $"step{i + 1}";
            // 修正预估轮次（未给出时默认 3 轮）
            if (doc.Steps[i].EstimatedIterations <= 0)
                doc.Steps[i].EstimatedIterations = 3;
        }

        // The total is computed after those defaults, so three steps with no estimates give 9.
        doc.EstimatedTotalIterations = doc.Steps.Sum(s => s.EstimatedIterations);
        return doc;
    }

    /// <summary>
    /// 获取当前可以执行的下一步（依赖的步骤已全部完成）。
    /// 支持并行：返回所有依赖已满足的未完成步骤。
    /// </summary>
    public List<PlanStep> GetNextSteps()
    {
        // Only Completed steps satisfy dependencies; a Skipped step's ID is not in this set.
        var completed = Steps.Where(s => s.Status == PlanStepStatus.Completed).Select(s => s.Id).ToHashSet();
        // A step with no dependencies is ready immediately, because All on an empty array is true;
        // a dependency naming an unknown ID keeps its step from ever being returned.
        return Steps.Where(s => s.Status == PlanStepStatus.Pending && s.DependsOn.All(d => completed.Contains(d))).ToList();
    }

    /// <summary>JSON 序列化为结构化 JSON（供 Plan Executor 解析）。</summary>
    public string ToJson()
    {
        // The default PascalCase property names are kept, which is the form FromJson reads back;
        // the two computed properties are not written because of JsonIgnore.
        return System.Text.Json.JsonSerializer.Serialize(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    public static PlanDocument? FromJson(string json)
    {
        // Any deserialization error returns null instead of throwing.
        try { return System.Text.Json.JsonSerializer.Deserialize<PlanDocument>(json); }
        catch { return null; }
    }

    /// <summary>
    /// 从紧凑 JSON 格式解析计划。
    /// 格式：{"goal":"...","steps":[{"title":"...","estimated_iterations":N}],"risks":[],"files_involved":[]}
    /// </summary>
    public static PlanDocument? FromCompactJson(string json, string sessionId = "")
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            // A root that is not an object, such as an array or string, gives null.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

            var doc = new PlanDocument
            {
                SessionId = sessionId,
                RawMarkdown = json,
            };

            if (root.TryGetProperty("goal", out var goalProp) && goalProp.ValueKind == System.Text.Json.JsonValueKind.String)
                doc.Goal = (goalProp.GetString() ?? "").Trim();

            if (root.TryGetProperty("context", out var contextProp) && contextProp.ValueKind == System.Text.Json.JsonValueKind.String)
                doc.Context = contextProp.GetString() ?? "";

            if (root.TryGetProperty("files_involved", out var filesProp) && filesProp.ValueKind == System.Text.Json.JsonValueKind.Array)
                doc.FilesInvolved.AddRange(filesProp.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String).Select(e => e.GetString() ?? ""));

            // A missing or non-array "steps" value rejects the whole document, even when a goal
            // was read.
            if (!root.TryGetProperty("steps", out var stepsProp) || stepsProp.ValueKind != System.Text.Json.JsonValueKind.Array) return null;

            int idx = 0;
            foreach (var stepElem in stepsProp.EnumerateArray())
            {
                // The counter increases before elements are filtered, so IDs follow array
                // position; if the second element is not an object, the third becomes "step3".
                idx++;
                if (stepElem.ValueKind != System.Text.Json.JsonValueKind.Object) continue;

                var title = "";
                if (stepElem.TryGetProperty("title", out var titleProp) && titleProp.ValueKind == System.Text.Json.JsonValueKind.String)
                    title = (titleProp.GetString() ?? "").Trim();
                // Steps without a non-blank title are dropped.
                if (string.IsNullOrEmpty(title)) continue;

                var ps = new PlanStep { Id = $"step{idx}", Title = title };

                if (stepElem.TryGetProperty("description", out var descProp) && descProp.ValueKind == System.Text.Json.JsonValueKind.String)
                    ps.Description = descProp.GetString() ?? "";

                if (stepElem.TryGetProperty("estimated_iterations", out var iterProp) && iterProp.ValueKind == System.Text.Json.JsonValueKind.Number)
                    ps.EstimatedIterations = Math.Max(1, iterProp.GetInt32());

                ps.DependsOn = ReadStringArray(stepElem, "depends_on");
                ps.ToolsNeeded = ReadStringArray(stepElem, "tools_needed");
                ps.FilesInvolved = ReadStringArray(stepElem, "files_involved");

                // This applies only when estimated_iterations is absent or not a number, since the
                // Max above already keeps parsed values at 1 or more.
                if (ps.EstimatedIterations <= 0) ps.EstimatedIterations = 3;
                doc.Steps.Add(ps);
            }

            // A document whose steps were all dropped is treated as unparseable.
            if (doc.Steps.Count == 0) return null;
            doc.EstimatedTotalIterations = doc.Steps.Sum(st => st.EstimatedIterations);
            return doc;
        }
        catch { return null; }
    }

    /// <summary>
    /// Accepts either a JSON array of strings or one comma-separated string; for example, "step1,
    /// step2" gives ["step1","step2"].
    /// </summary>
    private static string[] ReadStringArray(System.Text.Json.JsonElement obj, string propName)
    {
        // A missing property, or one of any other JSON kind, gives an empty array rather than
        // null.
        if (!obj.TryGetProperty(propName, out var prop)) return Array.Empty<string>();
        if (prop.ValueKind == System.Text.Json.JsonValueKind.Array)
            return prop.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String)
                .Select(e => (e.GetString() ?? "").Trim()).Where(x => x.Length > 0).ToArray();
        if (prop.ValueKind == System.Text.Json.JsonValueKind.String)
            return (prop.GetString() ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        return Array.Empty<string>();
    }
}
