/*
 * Exposes one agent tool, synthesize, which merges several sources' raw text into one output
 * through a single AI call. ExecuteAsync checks cancellation and dispatches by name.
 * HandleSynthesizeAsync validates and trims the results array, builds the prompt with
 * BuildSynthesizePrompt and sends it. It replies with a header, the merged text and the token
 * count. When save_to is given, the text is written only inside the workspace, after a version
 * snapshot, and is followed by a ledger entry and a blackboard notice. The two small classes at
 * the top are plain data shapes for a question prompt and its options.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Agent.Runtime;
using AcademicPaperAssistant.Services.Features;

namespace AcademicPaperAssistant.Services.Agent.Tools;

public class AskQuestionPrompt
{
    public string Id { get; set; } = "";
    public string Question { get; set; } = "";
    public string Header { get; set; } = "";
    public List<AskOption> Options { get; set; } = new();
    public bool MultiSelect { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AskOption
{
    public string Label { get; set; } = "";
    public string Description { get; set; } = "";
}

public class WorkflowExecutionTools : IToolHandler
{
    public List<ToolDefinition> GetDefinitions()
    {
        // Only results and goal are required. format, save_to and max_chars_per_item are optional
        // and get defaults in HandleSynthesizeAsync.
        return new List<ToolDefinition>
        {
            // ===== 聚合/汇总（与 agent_parallel / sub_agent 搭配的收口）=====
            ChatAgentToolService.ToolDef("synthesize",
                "把多个子Agent（agent_parallel）或分步执行收集到的原始结果整合为统一、可用的最终产出。" +
                "用于：并行搜索结果合并去重、多章节草稿拼装、多来源信息归纳、并行产出报告汇总。" +
                "results 数组传各来源的原始内容；format 指定产出形态；save_to 可选保存到工作区文件并返回路径。" +
                "调用 AI 完成整合",
                new
                {
                    results = ChatAgentToolService.Arr("各子Agent/来源的原始结果",
                        new
                        {
                            name = ChatAgentToolService.Str("来源名称（如'文献搜索A'、'章节2草稿'）"),
                            content = ChatAgentToolService.Str("该来源的原始内容")
                        }),
                    goal = ChatAgentToolService.Str("汇总目标：把这些结果整合成什么（一句话，如'合并去重后输出文献综述'）"),
                    format = ChatAgentToolService.Str("产出格式：summary(要点归纳,默认)/report(完整报告)/markdown(直接拼装成Markdown文档)/paper_section(论文章节)"),
                    save_to = ChatAgentToolService.Str("可选：保存到工作区的相对/绝对路径（如'文献综述.md'），传此参数会把整合结果写入文件并返回路径"),
                    max_chars_per_item = ChatAgentToolService.Int("每个来源最多截取字符数（默认8000，防止上下文溢出）")
                },
                "results", "goal"),
        };
    }

    public async Task<string> ExecuteAsync(string toolName, Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (toolName == "synthesize")
            return await HandleSynthesizeAsync(args, provider, ct);

        // Any other tool name yields a tool error string, not an exception.
        return ChatAgentToolService.ToolError("未知工具");
    }

    /// <summary>
    /// 聚合/汇总：把 agent_parallel 的各子任务结果（或任意多来源产出）整合为统一、
    /// 可用的最终产出。保存到文件时同时发布到 BlackboardService，
    /// 便于人类/后续 Agent 查看。
    /// </summary>
    private static async Task<string> HandleSynthesizeAsync(Dictionary<string, JsonElement> args, IAiProvider provider, CancellationToken ct)
    {
        if (provider == null) return "错误: synthesize 需要 AI Provider";
        // A missing or non-array results argument returns an error string before any AI call is
        // made.
        if (!args.TryGetValue("results", out var resultsEl) || resultsEl.ValueKind != JsonValueKind.Array)
            return ChatAgentToolService.ToolError("缺少 results 数组参数（每项含 name + content）");

        // Defaults when arguments are absent: goal is empty, format is summary, and the limit is
        // 8000 characters per item.
        var goal = ChatAgentToolService.GetStr(args, "goal") ?? "";
        var format = ChatAgentToolService.GetStr(args, "format") ?? "summary";
        var saveTo = ChatAgentToolService.GetStr(args, "save_to");
        var maxPer = ChatAgentToolService.GetInt(args, "max_chars_per_item", 8000);

        // 收集各来源，超长则截断（防止拼出超大 prompt）
        var items = new List<(string Name, string Content)>();
        foreach (var item in resultsEl.EnumerateArray())
        {
            // A source without a name is labelled 来源. A source with missing, null or blank content
            // is dropped, so the count in the header covers only non-empty sources.
            var name = item.TryGetProperty("name", out var nEl) ? (nEl.GetString() ?? "来源") : "来源";
            var content = item.TryGetProperty("content", out var cEl) ? (cEl.GetString() ?? "") : "";
            if (string.IsNullOrWhiteSpace(content)) continue;
            // For example, with the default limit, a 10000-character content keeps its first 8000
            // characters plus a note giving the original length of 10000.
            if (content.Length > maxPer)
                content = content.Substring(0, maxPer) + $"\n...(截断，原文 {item.GetProperty("content").GetString()?.Length} 字符)";
            items.Add((name, content));
        }

        if (items.Count == 0)
            return ChatAgentToolService.ToolError("results 中没有任何非空内容可汇总");

        var prompt = BuildSynthesizePrompt(items, goal, format);

        var request = new AiRequest
        {
            Model = "deepseek-v4-flash",
            Messages = new List<AiMessage> { new() { Role = "user", Content = prompt } },
            Temperature = 0.3,
            MaxTokens = 8000
        };

        // A failed call or an empty reply ends the tool with an error string, and nothing is
        // written to disk.
        var response = await provider.SendAsync(request, ct);
        if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
            return $"错误: AI 汇总失败: {AiErrorPresenter.Friendly(response.ErrorMessage)}";

        var synthesized = response.Content.Trim();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"## 📋 汇总完成（{items.Count} 个来源 → {FormatName(format)}）\n");
        sb.AppendLine(synthesized);

        // 可选保存到工作区
        if (!string.IsNullOrWhiteSpace(saveTo))
        {
            var wsDir = WorkspaceService.GetWorkspaceDir();
            // An absolute save_to is used as it is, and a relative one is joined to the workspace.
            // With no workspace directory, the current directory stands in as the root. Both forms
            // must pass the containment check.
            var savePath = Path.IsPathRooted(saveTo) ? saveTo : Path.Combine(wsDir, saveTo);
            var wsRoot = string.IsNullOrWhiteSpace(wsDir) ? "." : wsDir;
            if (!PathContainment.IsUnder(wsRoot, savePath))
            {
                sb.AppendLine($"\n⚠️ 保存失败: 路径不在工作区内: {saveTo}");
            }
            else
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath)!);
                // 覆盖前快照（需求三）
                FileVersionStore.SnapshotIfVersioned(savePath, "synthesize_overwrite");
                // The snapshot just above runs before this write, so the previous content is kept
                // before it is replaced. The ledger records the write only after it succeeds.
                File.WriteAllText(savePath, synthesized, System.Text.Encoding.UTF8);
                WriteLedger.Record(savePath, "synthesize");
                // A failing blackboard publish just below is swallowed, so it never turns a
                // completed save into a reported failure.
                sb.AppendLine($"\n**已保存**: `{savePath}`");
                // 同时发布到黑板
                try { BlackboardService.Instance.Publish("files_created", savePath, "synthesize", BlackboardEntryType.Result); } catch { }
            }
            catch (Exception ex)
            {
                // Save errors are reported inside the reply, and the merged text is still
                // returned.
                sb.AppendLine($"\n⚠️ 保存失败: {ex.Message}");
            }
        }

        sb.AppendLine($"\n*(Token: {response.TotalTokens})*");
        return sb.ToString();
    }

    private static string BuildSynthesizePrompt(List<(string Name, string Content)> items, string goal, string format)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<task>");
        sb.AppendLine("你是并行任务结果整合器。把下面多个来源的原始结果整合为一个统一、可直接使用的产出。");
        sb.AppendLine($"汇总目标：{goal}");
        sb.AppendLine($"产出格式：{FormatName(format)}");
        sb.AppendLine("</task>");
        sb.AppendLine("<rules>");
        // Unknown formats fall through to the summary rule, which matches FormatName, so the
        // header and the rules agree.
        switch (format)
        {
            case "report":
                sb.AppendLine("- 输出完整报告：标题 + 概述 + 分节内容 + 关键结论 + 缺口/后续建议");
                break;
            case "markdown":
                sb.AppendLine("- 直接把各来源内容按逻辑结构拼装成一份 Markdown 文档，保留有价值细节，去除重复和冗余");
                break;
            case "paper_section":
                sb.AppendLine("- 以论文章节的学术口吻输出：首段概述，主体分层论述，引用来源时标注【来源名】，结尾小结");
                break;
            default: // summary
                sb.AppendLine("- 输出要点归纳：核心结论 3-8 条 + 各来源亮点 + 冲突/矛盾点 + 建议下一步");
                break;
        }
        sb.AppendLine("- 去除各来源间重复内容；保留具体数据、路径、结论，不空泛概括");
        sb.AppendLine("- 不虚构来源中不存在的信息；输出用中文");
        sb.AppendLine("</rules>");
        sb.AppendLine("<sources>");
        // Sources are numbered from 1, in the order they survived filtering.
        for (int i = 0; i < items.Count; i++)
        {
            sb.AppendLine($"\n【来源{i + 1}: {items[i].Name}】\n{items[i].Content}");
        }
        sb.AppendLine("\n</sources>");
        sb.AppendLine("\n请输出整合结果：");
        return sb.ToString();
    }

    private static string FormatName(string format) => format switch
    {
        "report" => "完整报告",
        "markdown" => "Markdown 文档",
        "paper_section" => "论文章节",
        _ => "要点归纳"
    };
}
