/*
 * Holds a process-wide catalogue of feature descriptors keyed by Id and maps an Id to a page that
 * `WindowManager` opens. `Initialize` fills the catalogue through `Register`. Lookups, listings
 * and both navigate methods read that same static dictionary. Before anything is registered,
 * lookups return null or empty and the navigate methods return false. Related features come from a
 * fixed Id-to-Ids table inside `GetRelatedFeatures`, and each Id in it is resolved back through
 * the catalogue when the method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace AcademicPaperAssistant.Services
{
    /// <summary>
    /// Plain mutable descriptor. Every string property defaults to "" rather than null, and `Icons`
    /// defaults to an empty map, so a half-filled instance can still be read without null checks.
    /// </summary>
    public class FeatureDefinition
    {
        /// <summary>
        /// Registry key. Registering a second descriptor with the same Id replaces the first one.
        /// </summary>
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// Compared by exact ordinal equality in `GetFeaturesByCategory`. The distinct values make
        /// up `GetAllCategories`, so a one-character difference creates a separate category.
        /// </summary>
        public string Category { get; set; } = "";
        /// <summary>
        /// Passed as the page identifier, together with `Name`, to both
        /// `WindowManager.OpenToolWindow` and `WindowManager.NavigateInShell`. It is independent of
        /// `Id`, for example Id "ai_chat" opens page "Chat".
        /// </summary>
        public string PageName { get; set; } = "";
        public string Description { get; set; } = "";
        /// <summary>
        /// Free-form map. Every built-in entry sets exactly the keys "emoji" and "color", with
        /// color as a hex RGB string such as "#FFA000".
        /// </summary>
        public Dictionary<string, string> Icons { get; set; } = new();
        /// <summary>
        /// Only stored here; no method in this class reads it.
        /// </summary>
        public bool IsFree { get; set; }
    }

    /// <summary>
    /// All state lives in one static field, so the catalogue is shared by every caller for the life
    /// of the process.
    /// </summary>
    public static class FeatureNavigationService
    {
        /// <summary>
        /// Uses the default string comparer, which is case-sensitive, so "AI_CHAT" does not find
        /// "ai_chat".
        /// </summary>
        private static readonly Dictionary<string, FeatureDefinition> _features = new();

        /// <summary>
        /// Registers 29 entries with distinct Ids across seven categories. Calling it again
        /// replaces each entry with a fresh instance, so the count stays the same. Any descriptor
        /// registered elsewhere under one of these Ids is overwritten.
        /// </summary>
        public static void Initialize()
        {
            // Ids registered here are the same strings used in the relation table of
            // `GetRelatedFeatures`. Renaming one here without updating that table makes it
            // silently disappear from related lists, because unresolved Ids are filtered out
            // there.
            Register(new FeatureDefinition
            {
                Id = "ai_topic_selection",
                Name = "AI智能选题",
                Category = "论文写作",
                PageName = "TopicSelection",
                Description = "基于学科研究方向，AI推荐合适的论文选题",
                IsFree = false,
                Icons = new() { ["emoji"] = "🎓", ["color"] = "#FFA000" }
            });

            Register(new FeatureDefinition
            {
                Id = "diagram_generation",
                Name = "图表生成",
                Category = "论文写作",
                PageName = "DiagramGeneration",
                Description = "AI辅助生成流程图、架构图等多种图表",
                IsFree = false,
                Icons = new() { ["emoji"] = "📊", ["color"] = "#E65100" }
            });

            Register(new FeatureDefinition
            {
                Id = "local_chart_generation",
                Name = "科研图表生成",
                Category = "论文写作",
                PageName = "LocalChartGeneration",
                Description = "流程图、架构图、UML、思维导图与数据图表，自然语言生成并在线编辑",
                IsFree = false,
                Icons = new() { ["emoji"] = "🎨", ["color"] = "#2E7D32" }
            });

            Register(new FeatureDefinition
            {
                Id = "ai_humanizer",
                Name = "文本去AI化",
                Category = "论文写作",
                PageName = "AiHumanizer",
                Description = "检测并降低文本AI味，接近人类写作风格",
                IsFree = false,
                Icons = new() { ["emoji"] = "🤖", ["color"] = "#2E7D32" }
            });

            Register(new FeatureDefinition
            {
                Id = "paper_review",
                Name = "毕业论文评审",
                Category = "论文评审",
                PageName = "PaperReview",
                Description = "分段评审论文内容，导出带批注的Word文档",
                IsFree = false,
                Icons = new() { ["emoji"] = "📋", ["color"] = "#D32F2F" }
            });

            Register(new FeatureDefinition
            {
                Id = "academic_review",
                Name = "学术论文评审",
                Category = "论文评审",
                PageName = "AcademicPaperReview",
                Description = "同行评审专家视角，生成结构化评审报告",
                IsFree = false,
                Icons = new() { ["emoji"] = "🎓", ["color"] = "#4F46E5" }
            });

            Register(new FeatureDefinition
            {
                Id = "defense_simulation",
                Name = "论文答辩模拟",
                Category = "论文评审",
                PageName = "DefenseSimulation",
                Description = "AI生成答辩问题并模拟评委追问，支持导出Word",
                IsFree = false,
                Icons = new() { ["emoji"] = "🎤", ["color"] = "#D32F2F" }
            });

            Register(new FeatureDefinition
            {
                Id = "word_translation",
                Name = "Word文档翻译",
                Category = "文档处理",
                PageName = "WordTranslation",
                Description = "导入Word文档，AI翻译全文，保持格式不变",
                IsFree = false,
                Icons = new() { ["emoji"] = "🌐", ["color"] = "#2E7D32" }
            });

            Register(new FeatureDefinition
            {
                Id = "word_format",
                Name = "Word 排版（论文自动排版）",
                Category = "文档处理",
                PageName = "WordFormat",
                Description = "模板驱动排版：解析 DOCX/JSON 模板，生成可审阅计划后执行样式、页面、编号、引用、目录和前后置件装配；兼容 AI 分析后导出",
                IsFree = false,
                Icons = new() { ["emoji"] = "📀", ["color"] = "#EA580C" }
            });

            // The Id and the page name differ here ("batch_numbering_tool" versus
            // "NumberingTool"); navigation always goes by `PageName`.
            Register(new FeatureDefinition
            {
                Id = "batch_numbering_tool",
                Name = "批量重新编号",
                Category = "文档处理",
                PageName = "NumberingTool",
                Description = "独立工具：配置五级标题编号方式，导入 Word 解析全部标题，自动编号预览（可手动修改）后导出；排版默认不动标题编号",
                IsFree = false,
                Icons = new() { ["emoji"] = "🔢", ["color"] = "#0EA5E9" }
            });

            // Free entry; its Id "markdown_to_word" is the most frequently referenced target in
            // the relation table and opens page "MarkdownExport".
            Register(new FeatureDefinition
            {
                Id = "markdown_to_word",
                Name = "Markdown转Word",
                Category = "格式转换",
                PageName = "MarkdownExport",
                Description = "AI生成内容直接转换为Word文档",
                IsFree = true,
                Icons = new() { ["emoji"] = "📝", ["color"] = "#0097A7" }
            });

            Register(new FeatureDefinition
            {
                Id = "math_formula",
                Name = "数学公式转换",
                Category = "格式转换",
                PageName = "MathFormula",
                Description = "LaTeX/MathML公式转换，一键复制为Word格式",
                IsFree = true,
                Icons = new() { ["emoji"] = "∑", ["color"] = "#3B3FD4" }
            });

            Register(new FeatureDefinition
            {
                Id = "table_convert",
                Name = "表格转换",
                Category = "格式转换",
                PageName = "TableConverter",
                Description = "Markdown表格转换为带样式的Word表格",
                IsFree = true,
                Icons = new() { ["emoji"] = "⊞", ["color"] = "#0284C7" }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_search",
                Name = "引用多源聚合检索",
                Category = "引用管理",
                PageName = "CitationSearch",
                Description = "同步检索8大学术数据源，自动生成引用格式",
                IsFree = true,
                Icons = new() { ["emoji"] = "📚", ["color"] = "#8B5CF6" }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_verify",
                Name = "引用真实性验证",
                Category = "引用管理",
                PageName = "CitationVerify",
                Description = "联合多源学术数据库交叉核验引用",
                IsFree = true,
                Icons = new() { ["emoji"] = "🔍", ["color"] = "#F59E0B" }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_intelligent",
                Name = "引用智能检测与修正",
                Category = "引用管理",
                PageName = "IntelligentCitation",
                Description = "自动解析引用并验真，生成修正建议",
                IsFree = false,
                Icons = new() { ["emoji"] = "🧠", ["color"] = "#2563EB" }
            });

            Register(new FeatureDefinition
            {
                Id = "citation_format",
                Name = "引用格式化",
                Category = "引用管理",
                PageName = "CitationFormat",
                Description = "检测文档引用标注，统一格式、重新编号、压缩连续引用",
                IsFree = true,
                Icons = new() { ["emoji"] = "📝", ["color"] = "#059669" }
            });

            // Not every entry is a tool; this one opens a list page ("TopicList") through the same
            // navigation path.
            Register(new FeatureDefinition
            {
                Id = "my_topics",
                Name = "我的选题",
                Category = "其他",
                PageName = "TopicList",
                Description = "查看已保存的选题",
                IsFree = true,
                Icons = new() { ["emoji"] = "📝", ["color"] = "#FFA000" }
            });

            Register(new FeatureDefinition
            {
                Id = "mcp_server",
                Name = "MCP服务管理",
                Category = "服务",
                PageName = "McpServer",
                Description = "启动MCP服务，开放功能供第三方调用",
                IsFree = true,
                Icons = new() { ["emoji"] = "🔌", ["color"] = "#2E7D32" }
            });

            // Id "python_service" navigates to page "SkillManagement", so callers must use this
            // exact Id even though it does not match the page name.
            Register(new FeatureDefinition
            {
                Id = "python_service",
                Name = "技能管理",
                Category = "服务",
                PageName = "SkillManagement",
                Description = "管理技能安装和本地 Python 服务（图表生成 + Word/LaTeX 格式转换），安装依赖、启动/停止",
                IsFree = true,
                Icons = new() { ["emoji"] = "🐍", ["color"] = "#1565C0" }
            });

            // Registered after the service entries but placed in category "论文写作". Category
            // grouping is done by value, not by registration position.
            Register(new FeatureDefinition
            {
                Id = "patent_disclosure",
                Name = "专利交底书生成",
                Category = "论文写作",
                PageName = "PatentDisclosure",
                Description = "多轮交互式专利挖掘与交底书生成：打开智能助手自动激活专利技能，引导你完成项目扫描→专利点挖掘→国知局查新→交底书起草→自检完善→导出Word的全流程",
                IsFree = false,
                Icons = new() { ["emoji"] = "📜", ["color"] = "#7C3AED" }
            });

            // Shares the "⚙" emoji with the next entry; icons are not required to be unique.
            Register(new FeatureDefinition
            {
                Id = "api_settings",
                Name = "API 设置",
                Category = "其他",
                PageName = "ApiSettings",
                Description = "配置 AI Provider 和 API Key",
                IsFree = true,
                Icons = new() { ["emoji"] = "⚙", ["color"] = "#6B7280" }
            });

            Register(new FeatureDefinition
            {
                Id = "app_settings",
                Name = "应用设置",
                Category = "其他",
                PageName = "Settings",
                Description = "管理数据存储目录、工作区、知识库同步、Python/Node.js 运行时等应用配置",
                IsFree = true,
                Icons = new() { ["emoji"] = "⚙", ["color"] = "#5B5FED" }
            });

            Register(new FeatureDefinition
            {
                Id = "ai_chat",
                Name = "学术智能助手",
                Category = "服务",
                PageName = "Chat",
                Description = "多轮AI对话助手，支持Markdown渲染和对话历史管理",
                IsFree = true,
                Icons = new() { ["emoji"] = "💬", ["color"] = "#5B5FED" }
            });

            // `PageName` is passed verbatim, including the "Page" suffix that other entries lack.
            Register(new FeatureDefinition
            {
                Id = "credential_manager",
                Name = "凭证管理",
                Category = "服务",
                PageName = "CredentialManagerPage",
                Description = "加密存储服务器密码、API 密钥等敏感信息，主密码保护",
                IsFree = true,
                Icons = new() { ["emoji"] = "🔐", ["color"] = "#DC2626" }
            });

            Register(new FeatureDefinition
            {
                Id = "literature_library",
                Name = "文献库",
                Category = "服务",
                PageName = "LiteratureLibrary",
                Description = "管理可引用的文献、PDF、元数据、阅读状态与引用导出",
                IsFree = true,
                Icons = new() { ["emoji"] = "📚", ["color"] = "#4F46E5" }
            });

            Register(new FeatureDefinition
            {
                Id = "knowledge_base",
                Name = "个人知识库",
                Category = "服务",
                PageName = "KnowledgeBase",
                Description = "管理笔记、摘录、概念与 Wiki，支持语义检索、知识图谱",
                IsFree = true,
                Icons = new() { ["emoji"] = "📚", ["color"] = "#7C3AED" }
            });

            Register(new FeatureDefinition
            {
                Id = "memory_visualization",
                Name = "记忆可视化",
                Category = "服务",
                PageName = "MemoryVisualization",
                Description = "可视化查看和管理 AI 助手的记忆数据，监控自学习状态",
                IsFree = true,
                Icons = new() { ["emoji"] = "🧠", ["color"] = "#8B5CF6" }
            });

            // Registered last yet referenced by earlier rows of the relation table. That works
            // because relations are resolved when `GetRelatedFeatures` runs, not when entries are
            // registered.
            Register(new FeatureDefinition
            {
                Id = "literature_review",
                Name = "文献综述生成",
                Category = "论文写作",
                PageName = "LiteratureReview",
                Description = "AI自动检索文献并生成结构化综述，支持导出Word",
                IsFree = false,
                Icons = new() { ["emoji"] = "📖", ["color"] = "#7C3AED" }
            });
        }

        /// <summary>
        /// Uses the indexer rather than `Add`, so a duplicate Id replaces the existing entry
        /// instead of throwing. A null feature throws `NullReferenceException` on `feature.Id`, and
        /// a null Id throws `ArgumentNullException` from the dictionary. The instance is stored by
        /// reference, so later edits to its properties show up in every lookup.
        /// </summary>
        public static void Register(FeatureDefinition feature)
        {
            _features[feature.Id] = feature;
        }

        /// <summary>
        /// Opens the feature as a separate tool window. It returns false without touching
        /// `WindowManager` for an unknown Id. True only means the call was made, not anything about
        /// the resulting window. A null Id throws from `TryGetValue`.
        /// </summary>
        public static bool NavigateTo(string featureId)
        {
            if (!_features.TryGetValue(featureId, out var feature))
                return false;

            WindowManager.OpenToolWindow(feature.PageName, feature.Name);
            return true;
        }

        /// <summary>
        /// Same lookup as `NavigateTo`, but navigates inside the shell. For example "word_format"
        /// becomes `NavigateInShell("WordFormat", &lt;its Name&gt;)`.
        /// </summary>
        public static bool NavigateInShell(string featureId)
        {
            if (!_features.TryGetValue(featureId, out var feature))
                return false;

            WindowManager.NavigateInShell(feature.PageName, feature.Name);
            return true;
        }

        /// <summary>
        /// Returns the registered instance itself, so changes the caller makes to it affect the
        /// catalogue.
        /// </summary>
        public static FeatureDefinition? GetFeature(string featureId)
        {
            return _features.TryGetValue(featureId, out var feature) ? feature : null;
        }

        /// <summary>
        /// Returns the dictionary's live `Values` view rather than a snapshot. Calling `Register`
        /// while a caller is still enumerating it makes that enumeration throw
        /// `InvalidOperationException`.
        /// </summary>
        public static IEnumerable<FeatureDefinition> GetAllFeatures()
        {
            return _features.Values;
        }

        /// <summary>
        /// Evaluated lazily on each enumeration with exact ordinal matching. An unknown category
        /// yields an empty sequence, not null.
        /// </summary>
        public static IEnumerable<FeatureDefinition> GetFeaturesByCategory(string category)
        {
            return _features.Values.Where(f => f.Category == category);
        }

        /// <summary>
        /// Builds a new set on every call, so the result is detached from the registry. With the
        /// built-in catalogue it holds seven categories, and the order is not defined by `HashSet`.
        /// </summary>
        public static IEnumerable<string> GetAllCategories()
        {
            var categories = new HashSet<string>();
            foreach (var feature in _features.Values)
            {
                categories.Add(feature.Category);
            }
            return categories;
        }

        /// <summary>
        /// Relations are one-directional and rebuilt on every call. For example
        /// "diagram_generation" lists "local_chart_generation", but "local_chart_generation" lists
        /// only "patent_disclosure". Ids absent from the table, such as "math_formula", get an
        /// empty list.
        /// </summary>
        public static List<FeatureDefinition> GetRelatedFeatures(string featureId)
        {
            var relations = new Dictionary<string, string[]>
            {
                ["ai_topic_selection"] = new[] { "literature_review", "citation_search" },
                ["literature_review"] = new[] { "paper_review", "citation_verify", "markdown_to_word" },
                ["paper_review"] = new[] { "academic_review", "word_format", "ai_humanizer" },
                ["academic_review"] = new[] { "paper_review", "word_format" },
                ["citation_search"] = new[] { "citation_verify", "citation_intelligent", "citation_format", "literature_review" },
                ["citation_verify"] = new[] { "citation_intelligent", "citation_format", "citation_search" },
                ["citation_intelligent"] = new[] { "citation_verify", "citation_format", "paper_review" },
                ["citation_format"] = new[] { "citation_search", "citation_verify", "citation_intelligent" },
                ["patent_disclosure"] = new[] { "citation_search", "markdown_to_word", "local_chart_generation" },
                ["ai_humanizer"] = new[] { "paper_review", "markdown_to_word", "word_format" },
                ["markdown_to_word"] = new[] { "word_format", "ai_humanizer" },
                ["word_format"] = new[] { "markdown_to_word", "paper_review" },
                ["diagram_generation"] = new[] { "local_chart_generation", "patent_disclosure" },
                ["local_chart_generation"] = new[] { "patent_disclosure" },
                ["word_translation"] = new[] { "markdown_to_word" },
                ["defense_simulation"] = new[] { "paper_review", "academic_review" }
            };

            // Trace: "word_format" gives ["markdown_to_word", "paper_review"], and each Id is
            // looked up with `GetFeature`. Ids not currently registered, for example before
            // `Initialize`, are dropped, so the list can be shorter than the table row while
            // keeping its order.
            if (relations.TryGetValue(featureId, out var relatedIds))
            {
                // `Cast` only changes the static type from nullable to non-nullable after the null
                // filter; it does not convert anything.
                return relatedIds.Select(id => GetFeature(id)).Where(f => f != null).Cast<FeatureDefinition>().ToList();
            }

            return new List<FeatureDefinition>();
        }

        public static async Task<object?> ExecuteFeatureAsync(string featureId, Dictionary<string, object> parameters)
        {
            if (GetFeature(featureId) is null)
            {
                throw new ArgumentException($"功能未找到: {featureId}");
            }

            throw new NotImplementedException($"功能执行尚未实现: {featureId}");
        }
    }
}
