/*
 * Holds the name-to-executor table that routes agent tool calls, plus the FeaturePages table used
 * for page navigation. Initialize has to run before CallAsync, because lookups only see names
 * registered by then. CallAsync answers ask_user itself by posing a question through
 * AgentInteractionService and forwards every other name to its executor. The private helpers read
 * loosely typed parameters that may be plain CLR values or JsonElements. FeatureServiceExecutor
 * creates a feature service for each call, runs it, and adds Markdown embed fields to successful
 * results; document exports also get an open-file card.
 */
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Features;
using System.IO;
using System.Text.Json;

namespace AcademicPaperAssistant.Services.MCP.Tools;

/// <summary>
/// MCP 工具注册表 - 管理所有可用的工具
/// </summary>
public static class ToolRegistry
{
    /// <summary>
    /// Keyed by exact tool name; filled by Register and read by CallAsync and GetAllToolNames.
    /// </summary>
    private static readonly Dictionary<string, IToolExecutor> _tools = new();

    /// <summary>
    /// 可由 AI 打开的功能页面：功能 ID → (页面名, 显示名称)
    /// </summary>
    public static readonly Dictionary<string, (string Page, string Name)> FeaturePages = new()
    {
        ["diagram_generation"] = ("DiagramGeneration", "图表生成"),
        ["local_chart_generation"] = ("LocalChartGeneration", "科研图表生成"),
        ["skill_management"] = ("SkillManagement", "技能与MCP服务管理"),
        ["topic_selection"] = ("TopicSelection", "AI智能选题"),
        ["my_topics"] = ("TopicList", "我的选题"),
        ["knowledge_base"] = ("KnowledgeBase", "个人知识库"),
        ["literature_library"] = ("LiteratureLibrary", "文献库"),
        ["memory_visualization"] = ("MemoryVisualization", "记忆可视化"),
        ["api_settings"] = ("ApiSettings", "API设置"),
        ["citation_verify"] = ("CitationVerify", "引用真实性验证"),
        ["credential_manager"] = ("CredentialManagerPage", "凭证管理"),
    };

    /// <summary>
    /// 注册工具
    /// </summary>
    public static void Register(string name, IToolExecutor executor)
    {
        // Registering the same name again replaces the earlier executor instead of throwing.
        _tools[name] = executor;
    }

    /// <summary>
    /// 调用工具
    /// </summary>
    public static async Task<ToolCallResult> CallAsync(string toolName, Dictionary<string, object> parameters)
    {
        // ── ask_user 提问工具：通过 AskQuestionAsync 等待用户真实回答 ──
        if (toolName == "ask_user")
        {
            // A missing question becomes an empty string, and a missing or non-string type falls
            // back to confirm.
            var question = GetDictStr(parameters, "question") ?? string.Empty;
            var typeStr = GetDictStr(parameters, "type") ?? "confirm";
            // Optional fields are looked up under the snake_case key first and then the camelCase
            // key; allow_custom and multi_select become false when neither key holds a readable
            // boolean.
            var defaultOption = GetDictStr(parameters, "default_option") ?? GetDictStr(parameters, "defaultOption");
            var allowCustom = GetDictBool(parameters, "allow_custom") ?? GetDictBool(parameters, "allowCustom") ?? false;
            var multiSelect = GetDictBool(parameters, "multi_select") ?? GetDictBool(parameters, "multiSelect") ?? false;
            var placeholder = GetDictStr(parameters, "placeholder");

            // Any type other than choice or text, including typos, becomes a confirm question.
            var qtype = typeStr switch
            {
                "choice" => QuestionType.Choice,
                "text" => QuestionType.TextInput,
                _ => QuestionType.Confirm,
            };

            // 解析 options：可能是 JsonElement 数组 或 字符串数组 或 JSON 字符串
            var options = ParseOptionsFromDict(parameters);

            // 如果 defaultOption 为空，尝试从 options 中找 is_recommended 的项
            if (string.IsNullOrEmpty(defaultOption))
            {
                // Only used when no default was given; for example, options
                // [{"label":"A"},{"label":"B","is_recommended":true}] yield default B. The
                // displayed option may read "B (desc)" when a description exists, while the
                // default stays the bare label.
                defaultOption = FindRecommendedLabel(parameters);
            }

            var request = new QuestionRequest
            {
                Question = question,
                Type = qtype,
                Options = options,
                DefaultOption = defaultOption,
                AllowCustom = allowCustom,
                MultiSelect = multiSelect,
                Placeholder = placeholder,
            };

            var answer = await AgentInteractionService.Instance.AskQuestionAsync(request);

            // A cancel is still returned as Success = true, so the model receives the refusal as
            // an ordinary answer rather than a tool error.
            if (!answer.Confirmed)
            {
                return new ToolCallResult { Success = true, Message = "用户取消了该操作。" };
            }
            return new ToolCallResult { Success = true, Message = $"用户回答：{answer.FinalAnswer}" };
        }

        // ── 常规工具执行逻辑 ──
        if (!_tools.TryGetValue(toolName, out var executor))
        {
            // Names never passed to Register end here with a failure result rather than an
            // exception.
            return new ToolCallResult
            {
                Success = false,
                Message = $"工具未找到: {toolName}"
            };
        }

        return await executor.ExecuteAsync(parameters);
    }

    /// <summary>
    /// 获取所有已注册的工具名称
    /// </summary>
    public static IEnumerable<string> GetAllToolNames() => _tools.Keys;

    /// <summary>
    /// 初始化并注册所有工具
    /// </summary>
    public static void Initialize()
    {
        // 注册功能服务工具
        Register("ai_topic_selection", new FeatureServiceExecutor("ai_topic_selection"));
        Register("diagram_generation", new FeatureServiceExecutor("diagram_generation"));
        Register("ai_humanizer", new FeatureServiceExecutor("ai_humanizer"));
        Register("markdown_to_word", new FeatureServiceExecutor("markdown_to_word"));
        Register("markdown_to_pptx", new FeatureServiceExecutor("markdown_to_pptx"));
        Register("pptx_edit", new FeatureServiceExecutor("pptx_edit"));
        Register("markdown_to_xlsx", new FeatureServiceExecutor("markdown_to_xlsx"));
        Register("xlsx_edit", new FeatureServiceExecutor("xlsx_edit"));
        Register("paper_review", new FeatureServiceExecutor("paper_review"));
        Register("academic_review", new FeatureServiceExecutor("academic_review"));
        Register("plagiarism_check", new FeatureServiceExecutor("plagiarism_check"));
        Register("word_translation", new FeatureServiceExecutor("word_translation"));
        Register("word_format", new FeatureServiceExecutor("word_format"));
        Register("math_formula", new FeatureServiceExecutor("math_formula"));
        Register("table_convert", new FeatureServiceExecutor("table_convert"));
        Register("citation_search", new FeatureServiceExecutor("citation_search"));
        Register("citation_intelligent", new FeatureServiceExecutor("citation_intelligent"));
        // citation_verify is a second tool name backed by the citation_intelligent service, so
        // both names run the same feature.
        Register("citation_verify", new FeatureServiceExecutor("citation_intelligent"));
        Register("defense_simulation", new FeatureServiceExecutor("defense_simulation"));
        Register("literature_review", new FeatureServiceExecutor("literature_review"));
        Register("format_template_generate", new FeatureServiceExecutor("format_template_generate"));
        Register("citation_format", new FeatureServiceExecutor("citation_format"));
        Register("batch_numbering", new FeatureServiceExecutor("batch_numbering"));

        // 用户交互工具 ask_user
        Register("ask_user", new FeatureServiceExecutor("__nop__"));

        // 应用控制工具
        Register("open_feature_page", new OpenFeaturePageExecutor());
        Register("check_environment", new CheckEnvironmentExecutor());

        // MCP 服务管理
        Register("mcp_service_add", new McpServiceAddExecutor());
        Register("mcp_service_remove", new McpServiceRemoveExecutor());
        Register("mcp_service_list", new McpServiceListExecutor());

        // 记忆 MCP 工具
        Register("save_memory", new McpMemoryExecutor("save_memory"));
        Register("recall_memory", new McpMemoryExecutor("recall_memory"));
        Register("list_memory", new McpMemoryExecutor("list_memory"));
        Register("delete_memory", new McpMemoryExecutor("delete_memory"));
        Register("restore_memory", new McpMemoryExecutor("restore_memory"));
        Register("export_memory", new McpMemoryExecutor("export_memory"));
        Register("purge_memory", new McpMemoryExecutor("purge_memory"));
    }

    // ── Dictionary<string, object> 辅助方法 ──

    private static string? GetDictStr(Dictionary<string, object> d, string k)
    {
        // Returns text only for a plain string or a JSON string element; numbers, booleans and
        // other JSON kinds give null, so the caller's default applies.
        if (!d.TryGetValue(k, out var v)) return null;
        if (v is string s) return s;
        if (v is JsonElement je && je.ValueKind == JsonValueKind.String) return je.GetString();
        return null;
    }

    private static bool? GetDictBool(Dictionary<string, object> d, string k)
    {
        // Accepts a real bool, JSON true/false, or text that bool.TryParse understands, such as
        // "False" in any letter case; values like 1 or "yes" give null so the caller's fallback
        // applies.
        if (!d.TryGetValue(k, out var v)) return null;
        if (v is bool b) return b;
        if (v is string s && bool.TryParse(s, out var bb)) return bb;
        if (v is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
            if (je.ValueKind == JsonValueKind.String && bool.TryParse(je.GetString(), out var jb)) return jb;
        }
        return null;
    }

    private static string[]? ParseOptionsFromDict(Dictionary<string, object> parameters)
    {
        // A missing or null options value gives null, so the question carries no option list.
        if (!parameters.TryGetValue("options", out var raw) || raw == null) return null;

        string json;
        // Both accepted shapes are reduced to JSON text so that one parser handles them; any other
        // runtime type, such as a CLR list, gives null.
        if (raw is string s) json = s;
        else if (raw is JsonElement je) json = je.GetRawText();
        else return null;

        if (string.IsNullOrEmpty(json)) return null;

        // 尝试解析为字符串数组
        try
        {
            // First pass: a plain string array like ["A","B"] is returned as is. An empty array or
            // a parse error falls through to the next pass.
            var arr = JsonSerializer.Deserialize<string[]>(json);
            if (arr != null && arr.Length > 0) return arr;
        }
        catch { }

        // 尝试解析为对象数组 [{label,description,is_recommended}]
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                var list = new List<string>();
                // Mixed arrays are allowed. String items are kept, and objects contribute their
                // label plus any non-blank description, so {label:"A",description:"fast"} becomes
                // "A (fast)". Objects without a label are skipped.
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.String)
                        list.Add(el.GetString()!);
                    else if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("label", out var l))
                    {
                        var entry = l.GetString() ?? "";
                        if (el.TryGetProperty("description", out var desc) && desc.ValueKind == JsonValueKind.String
                            && !string.IsNullOrWhiteSpace(desc.GetString()))
                            entry += " (" + desc.GetString() + ")";
                        list.Add(entry);
                    }
                }
                // If nothing usable was collected or the text is not JSON, the whole raw text
                // becomes one option; "Yes or No" gives a single option, and [] gives the literal
                // "[]".
                if (list.Count > 0) return list.ToArray();
            }
        }
        catch { }

        // 最终兜底：把原始 JSON 当作单个 label（如纯文本选项）
        return new[] { json };
    }

    /// <summary>
    /// 从 options 数组中找出 is_recommended=true 的项，返回其 label
    /// </summary>
    private static string? FindRecommendedLabel(Dictionary<string, object> parameters)
    {
        // Reads the same options value as ParseOptionsFromDict but separately, and looks only at
        // object items.
        if (!parameters.TryGetValue("options", out var raw) || raw == null) return null;

        string json;
        if (raw is string s) json = s;
        else if (raw is JsonElement je) json = je.GetRawText();
        else return null;

        if (string.IsNullOrEmpty(json)) return null;

        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return null;

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Both is_recommended and isRecommended count, but only a JSON true does, not the
                // string "true". The first match with a string label wins, so later recommended
                // items are ignored.
                if (el.ValueKind == JsonValueKind.Object
                    && (el.TryGetProperty("is_recommended", out var rec) && rec.ValueKind == JsonValueKind.True
                        || el.TryGetProperty("isRecommended", out var rec2) && rec2.ValueKind == JsonValueKind.True))
                {
                    if (el.TryGetProperty("label", out var l) && l.ValueKind == JsonValueKind.String)
                        return l.GetString();
                }
            }
        }
        catch { }

        // A non-array value, no recommended item, or unparsable JSON all leave the default unset.
        return null;
    }
}

    /// <summary>
    /// 功能服务执行器 - 将 AI 工具调用转换为功能服务调用
    /// </summary>
    public class FeatureServiceExecutor : IToolExecutor
{
    /// <summary>
    /// The ID is stored as given and resolved through FeatureServiceFactory on each call, so every
    /// execution gets a new service instance.
    /// </summary>
    private readonly string _featureId;
    public FeatureServiceExecutor(string featureId) => _featureId = featureId;

    public async Task<ToolCallResult> ExecuteAsync(Dictionary<string, object> parameters)
    {
        // An ID the factory does not know fails here at call time, not when it is registered.
        var service = FeatureServiceFactory.CreateService(_featureId);
        if (service == null)
        {
            return new ToolCallResult { Success = false, Message = $"未找到服务: {_featureId}" };
        }

        // The whole parameter dictionary is passed as the only element of the argument array.
        var result = await service.ExecuteAsync(new object[] { parameters });

        // 自动添加导出操作卡片（导出类工具）
        if (result.Success && result.Data != null && IsExportFeature(_featureId))
        {
            // Only successful export results that have data are checked, and the card is added
            // only when outputPath names an existing file.
            EnrichWithExportPrompt(result);
        }

        return new ToolCallResult
        {
            Success = result.Success,
            Message = result.Message,
            // 深拷贝时附加 markdownEmbed_* 字段，让 LLM 知道如何在回复中嵌入图片/代码块
            Data = result.Success ? EnrichWithMarkdownEmbeds(result.Data) : result.Data,
        };
    }

    /// <summary>
    /// 将服务返回的 Data 中的图片路径 / Mermaid 代码转换为 Markdown 嵌入字段
    /// </summary>
    private static object? EnrichWithMarkdownEmbeds(object? data)
    {
        // Reads the data through a JSON round trip, so anonymous types and dictionaries are
        // handled alike. Non-object data, or data with no image or Mermaid field, is returned as
        // the original object.
        if (data == null) return null;

        try
        {
            var json = JsonSerializer.Serialize(data);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return data;

            var extras = new List<(string key, string value)>();

            // 图片路径 → ![caption](path)
            string[] imageKeys = { "imagePath", "pngPath", "svgPath", "image_path" };
            foreach (var ik in imageKeys)
            {
                if (doc.RootElement.TryGetProperty(ik, out var ipe) && ipe.ValueKind == JsonValueKind.String)
                {
                    var path = ipe.GetString();
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // Only these extensions count, compared in lowercase; for example,
                        // imagePath "out/fig1.PNG" adds markdownEmbed_imagePath =
                        // ![fig1](out/fig1.PNG).
                        var ext = Path.GetExtension(path).ToLower();
                        var isImage = ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".svg" or ".webp";
                        if (isImage)
                            extras.Add(("markdownEmbed_" + ik, $"![{Path.GetFileNameWithoutExtension(path)}]({path})"));
                    }
                }
            }

            // Mermaid 代码 → ```mermaid 代码块
            if (doc.RootElement.TryGetProperty("mermaidCode", out var mce) && mce.ValueKind == JsonValueKind.String)
            {
                var code = mce.GetString();
                if (!string.IsNullOrWhiteSpace(code))
                    extras.Add(("markdownEmbed_mermaid", "```mermaid\n" + code + "\n```"));
            }

            if (extras.Count == 0) return data;

            // When embeds exist, the data is rebuilt as a flat dictionary. Strings, numbers (as
            // double) and booleans keep their values, while null, nested objects and arrays become
            // raw JSON text, so callers get a different type than the service returned.
            var dict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json)!;
            var newDict = new Dictionary<string, object?>();
            foreach (var kvp in dict)
                newDict[kvp.Key] = kvp.Value.ValueKind switch
                {
                    JsonValueKind.String => kvp.Value.GetString(),
                    JsonValueKind.Number => kvp.Value.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => kvp.Value.GetRawText()
                };
            // Embed keys are written after the copy, so they replace any field of the same name
            // from the service.
            foreach (var (key, embed) in extras)
                newDict[key] = embed;

            return newDict;
        }
        catch
        {
            // Any serialization failure returns the original data, so enrichment never turns a
            // success into an error.
            return data;
        }
    }

    /// <summary>
    /// 判断功能 ID 是否是导出类（生成真实 .docx / .pptx / .xlsx 文件）
    /// </summary>
    private static bool IsExportFeature(string featureId)
    {
        // Only these seven IDs get the open-file card check; a new export feature needs an entry
        // here to receive it.
        return featureId switch
        {
            "markdown_to_word" or "markdown_to_pptx" or "markdown_to_xlsx"
                or "word_translation" or "pptx_edit" or "xlsx_edit" or "word_format" => true,
            _ => false,
        };
    }

    /// <summary>
    /// 为文档导出类操作追加「打开文件」操作卡片。
    /// 检查 result.Data 中的 outputPath 是否指向真实文件（避免虚假路径）。
    /// </summary>
    private static void EnrichWithExportPrompt(ServiceResult result)
    {
        try
        {
            string? path = null;

            // A Dictionary<string, object> is read directly; any other data goes through a JSON
            // round trip. There, an outputPath that is not a JSON string makes GetString throw,
            // and the catch skips the card.
            if (result.Data is Dictionary<string, object> dict)
            {
                if (dict.TryGetValue("outputPath", out var op))
                    path = op?.ToString();
            }
            else
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result.Data));
                if (doc.RootElement.TryGetProperty("outputPath", out var pathElem))
                    path = pathElem.GetString();
            }

            // The file must exist on disk at this moment, so a path that was reported but never
            // written produces no card.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;

            var fileName = Path.GetFileName(path);

            EmbeddedActionCardCollector.Add(
                "✅ 导出完成",
                $"打开 {fileName}",
                "open_file", path, "📄", "accent");
        }
        catch { }
    }
}
