/*
 * Finds a named prompt template file in a templates directory, preferring .yaml, then .yml, then
 * .json, deserializes it into a PromptTemplate and renders it into an AiRequest. Rendering merges
 * model settings from an explicit model override, the feature policy looked up by the template's
 * feature key, and the template's own fields. It then runs every message body through
 * Jinja2Renderer with one shared variable dictionary. The directory is fixed at construction,
 * falling back to a search of likely locations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace AcademicPaperAssistant.Services.Prompt;

/// <summary>
/// 提示词加载器 - 从 YAML/JSON 模板文件加载并渲染（YAML 优先）
/// </summary>
public class PromptLoader
{
    private readonly string _templatesDirectory;

    public PromptLoader(string? templatesDirectory = null)
    {
        _templatesDirectory = templatesDirectory ?? GetDefaultTemplatesPath();
    }

    /// <summary>
    /// 模板目录
    /// </summary>
    public string TemplatesDirectory => _templatesDirectory;

    /// <summary>
    /// 加载提示词模板（自动检测 .yaml/.yml/.json）
    /// </summary>
    public PromptTemplate LoadTemplate(string templateName)
    {
        string yamlPath = Path.Combine(_templatesDirectory, $"{templateName}.yaml");
        string ymlPath = Path.Combine(_templatesDirectory, $"{templateName}.yml");
        string jsonPath = Path.Combine(_templatesDirectory, $"{templateName}.json");

        string filePath;
        bool isYaml = false;

        // Extension order sets precedence: when both name.yaml and name.json exist, only the YAML
        // file is read.
        if (File.Exists(yamlPath))
        {
            filePath = yamlPath;
            isYaml = true;
        }
        else if (File.Exists(ymlPath))
        {
            filePath = ymlPath;
            isYaml = true;
        }
        else if (File.Exists(jsonPath))
        {
            filePath = jsonPath;
        }
        else
        {
            throw new FileNotFoundException($"Prompt 模板文件不存在: {templateName} (支持 .yaml/.yml/.json)");
        }

        try
        {
            return isYaml ? LoadYamlTemplate(filePath) : LoadJsonTemplate(filePath);
        }
        catch (Exception ex) when (ex is not FileNotFoundException)
        {
            // Parse errors are rewrapped as InvalidDataException carrying the path;
            // FileNotFoundException passes through unchanged.
            throw new InvalidDataException($"模板文件解析失败: {filePath}, 错误: {ex.Message}", ex);
        }
    }

    private PromptTemplate LoadYamlTemplate(string filePath)
    {
        string yamlContent = File.ReadAllText(filePath);
        // The camel-case convention maps keys such as maxTokens and responseFormat onto the
        // PascalCase properties, so YAML keys match the JSON property names.
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .Build();

        var template = deserializer.Deserialize<PromptTemplate>(yamlContent);
        // A null result, as from an empty document, is reported as a format error.
        if (template == null)
        {
            throw new InvalidDataException($"YAML模板文件格式错误: {filePath}");
        }
        return template;
    }

    private PromptTemplate LoadJsonTemplate(string filePath)
    {
        string jsonContent = File.ReadAllText(filePath);
        // System.Text.Json matches the JsonPropertyName keys case-sensitively by default, so a key
        // written "Model" instead of "model" is ignored and the default stays.
        var template = System.Text.Json.JsonSerializer.Deserialize<PromptTemplate>(jsonContent);
        if (template == null)
        {
            throw new InvalidDataException($"JSON模板文件格式错误: {filePath}");
        }
        return template;
    }

    /// <summary>
    /// 渲染提示词模板
    /// </summary>
    public AiRequest Render(PromptTemplate template, Dictionary<string, string> variables, string? overrideModel = null)
    {
        // 功能级模型/预算配置：调用方显式覆盖模型（TryExecute tier）优先，否则走注册表
        AiFeaturePolicy? feature = string.IsNullOrEmpty(template.Feature)
            ? null
            : AiPolicyRegistry.TryGet(template.Feature);
        // The policy applies only when the feature key resolves and the override is null or empty.
        // Example: with a feature set and a null override, the request gets the policy's model and
        // temperature. With an override given, it gets that model, the template's temperature, and
        // no registry thinking or reasoning effort.
        bool usePolicy = feature != null && string.IsNullOrEmpty(overrideModel);

        var request = new AiRequest
        {
            Model = overrideModel ?? (usePolicy ? feature!.Model : template.Model),
            Temperature = usePolicy ? feature!.Temperature : template.Temperature,
            MaxTokens = template.MaxTokens,
            ResponseFormat = template.ResponseFormat
        };

        if (usePolicy)
        {
            request.ExtendedThinking = new ExtendedThinkingConfig
            {
                Type = feature!.ThinkingEnabled ? "enabled" : "disabled",
                BudgetTokens = feature.ThinkingBudgetTokens
            };
        }
        // Reasoning effort comes only from the policy; without the policy the field is set to
        // null.
        request.ReasoningEffort = usePolicy ? feature!.ReasoningEffort : null;

        // 模板中的显式 thinking 字段覆盖注册表的 thinking 配置
        if (!string.IsNullOrEmpty(template.Thinking))
        {
            // Any non-empty value other than "disabled" turns thinking on with a fixed budget of
            // 2000 tokens, replacing whatever the policy set.
            request.ExtendedThinking = new ExtendedThinkingConfig
            {
                Type = template.Thinking == "disabled" ? "disabled" : "enabled",
                BudgetTokens = 2000
            };
        }

        // Copied into a new object dictionary because the renderer adds and removes loop variables
        // in it; null values become empty strings.
        var jinja2Vars = new Dictionary<string, object>();
        foreach (var kvp in variables)
        {
            jinja2Vars[kvp.Key] = kvp.Value ?? "";
        }

        // Messages keep the template's order and role, and each content string is rendered
        // separately with the same variables.
        foreach (var msg in template.Messages)
        {
            string renderedContent = Jinja2Renderer.Render(msg.Content, jinja2Vars);
            request.Messages.Add(new AiMessage
            {
                Role = msg.Role,
                Content = renderedContent
            });
        }

        return request;
    }

    /// <summary>
    /// 一次性加载和渲染
    /// </summary>
    public AiRequest LoadAndRender(string templateName, Dictionary<string, string> variables, string? overrideModel = null)
    {
        var template = LoadTemplate(templateName);
        return Render(template, variables, overrideModel);
    }

    private string GetDefaultTemplatesPath()
    {
        // Candidates are tried in order: beside the executable, under the current working
        // directory, then three levels above the executable directory. If none exists, the first
        // is returned anyway, so a later load fails with FileNotFoundException rather than here.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        string[] candidates = new[]
        {
            Path.Combine(baseDir, "Prompts", "templates"),
            Path.Combine(Directory.GetCurrentDirectory(), "Prompts", "templates"),
            Path.Combine(baseDir, "..", "..", "..", "Prompts", "templates")
        };

        foreach (var path in candidates)
        {
            if (Directory.Exists(path)) return path;
        }

        return candidates[0];
    }

    /// <summary>
    /// 检查模板是否存在（支持 .yaml/.yml/.json）
    /// </summary>
    public bool TemplateExists(string templateName)
    {
        string yamlPath = Path.Combine(_templatesDirectory, $"{templateName}.yaml");
        string ymlPath = Path.Combine(_templatesDirectory, $"{templateName}.yml");
        string jsonPath = Path.Combine(_templatesDirectory, $"{templateName}.json");
        return File.Exists(yamlPath) || File.Exists(ymlPath) || File.Exists(jsonPath);
    }

    /// <summary>
    /// 获取所有可用模板列表
    /// </summary>
    public List<string> GetAvailableTemplates()
    {
        if (!Directory.Exists(_templatesDirectory))
        {
            return new List<string>();
        }

        // A set, so a name present as both .yaml and .json is listed once.
        var templates = new HashSet<string>();

        foreach (var file in Directory.GetFiles(_templatesDirectory, "*.yaml"))
        {
            templates.Add(Path.GetFileNameWithoutExtension(file));
        }
        foreach (var file in Directory.GetFiles(_templatesDirectory, "*.yml"))
        {
            templates.Add(Path.GetFileNameWithoutExtension(file));
        }
        foreach (var file in Directory.GetFiles(_templatesDirectory, "*.json"))
        {
            templates.Add(Path.GetFileNameWithoutExtension(file));
        }

        return new List<string>(templates);
    }
}
