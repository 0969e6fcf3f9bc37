/*
 * Wraps MemoryService to give the agent a long-term memory layer: it maps Chinese section names to
 * memory types, learns from a finished conversation through one AI call, and assembles a system
 * prompt from soul entries plus knowledge-base context. Conversation learning runs
 * AccumulateFromConversationAsync, then BuildExtractionPrompt, the provider,
 * ParseExtractionResult, and finally AppendToSection into AppendToSectionDB (semantic types) or
 * Writer.Skill (lessons and skills), ending with OnLearningEvent. Pruning sends recent entries to
 * the AI, adds entries older than 90 days, and deletes matched texts by exact content when dryRun
 * is false. All state lives in the MemoryService singleton, and most write and parse paths swallow
 * exceptions, returning empty or false results instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.AI.Models;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Infrastructure;

namespace AcademicPaperAssistant.Services.Agent
{
    /// <summary>
    /// Agent 长期记忆服务 (v3.1: DB-only)
    ///
    /// 存储: memory.db (SQLite) 单一数据源。
    /// 由 MemoryService 负责读写，本服务仅提供 Agent 业务层封装。
    /// </summary>
    public class AgentProfileService
    {
        /// <summary>
        /// Shared MemoryService singleton; every read, write and delete in this class goes through
        /// it.
        /// </summary>
        private readonly MemoryService _mem;
        /// <summary>
        /// Resolved once in the constructor from DataDirConfig under the key "soul".
        /// </summary>
        private readonly string _soulDir;

        /// <summary>
        /// Raised only by AccumulateFromConversationAsync, and only when at least one item was
        /// stored, with a short "🧠 已学习" summary of what was learned.
        /// </summary>
        public event Action<string>? OnLearningEvent;
        /// <summary>
        /// Used by IsTrivialMessage: a short user message escapes the trivial filter if the
        /// combined user and assistant text contains any of these words.
        /// </summary>
        private static readonly string[] _meaningfulKeywords = new[] {
            "研究","论文","偏好","习惯","记住","记录","项目","领域",
            "方法","格式","引用","学术","写作","评审","实验","数据",
            "分析","综述","文献","课题"
        };

        /// <summary>记忆 type → 章节名映射</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> LearnTypeToSection =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["research"]    = "研究领域",
                ["preference"]  = "用户偏好",
                ["methodology"] = "工作流与方法论",
                ["fact"]        = "积累知识",
                ["feedback"]    = "用户反馈"
            };

        /// <summary>
        /// System prompt for ReviewAndPruneAsync; the JSON keys it asks for (conflicts, mergeable,
        /// low_quality, stale) are the ones ParsePruneReport reads.
        /// </summary>
        private const string PruneSystemPrompt = @"你是知识质量控制助手。审查以下自动积累的条目，找出:

1. **冲突条目**：语义矛盾的两条记录（如""偏好A"" vs ""偏好非A""）
2. **可合并条目**：表述不同但语义相同的条目
3. **低质量条目**：过于宽泛（如""关注方法论""）、无法操作化、或不适合作为长期记忆的内容
4. **过时条目**：已明显不再适用

输出 JSON（只输出审查结果，不输出其他内容）：
{
  ""conflicts"": [{""a"": ""条目A原文"", ""b"": ""条目B原文"", ""note"": ""冲突说明""}],
  ""mergeable"": [{""keep"": ""保留表述"", ""remove"": [""可删1"", ""可删2""]}],
  ""low_quality"": [""应移除的条目原文""],
  ""stale"": [""已过时的条目原文""]
}";

        /// <summary>
        /// Binds to the process-wide MemoryService instance instead of creating its own store, so
        /// several instances of this service see the same data.
        /// </summary>
        public AgentProfileService()
        {
            _mem = MemoryService.Instance;
            _soulDir = DataDirConfig.GetPath("soul");
        }

        #region Section-specific methods (for LearningManager)

        /// <summary>向指定章节追加多个条目（复用单条 AppendToSection）</summary>
        public void AppendToSection(string sectionName, IEnumerable<string> entries,
            string? project = null)
        {
            // Each entry goes through the single-entry overload, so blank entries are skipped one
            // by one rather than rejecting the whole batch.
            foreach (var entry in entries)
                AppendToSection(sectionName, entry, project);
        }

        /// <summary>追加研究领域（绑定当前项目）</summary>
        public void AppendResearchArea(string area)
        {
            // Stored with the currently active project, so AppendToSectionDB gives it Project
            // scope whenever that name is not blank.
            AppendToSection("研究领域", area, WorkspaceService.ActiveProjectName);
        }

        /// <summary>追加用户偏好（全局）</summary>
        public void AppendUserPreference(string pref)
        {
            // No project is passed, so the preference is written through Writer.Preference without
            // any project binding.
            AppendToSection("用户偏好", pref);
        }

        /// <summary>追加积累知识（绑定当前项目）</summary>
        public void AppendKnowledge(string summary)
        {
            AppendToSection("积累知识", summary, WorkspaceService.ActiveProjectName);
        }

        /// <summary>获取最近学到的研究领域（top N）</summary>
        public System.Collections.Generic.List<string> GetResearchAreas(int max = 5)
        {
            // Returns the Content of the entries ListByType gives back for type "research", at
            // most max of them, in the order MemoryService returns.
            return _mem.ListByType("", "research", max)
                       .Select(e => e.Content)
                       .ToList();
        }

        /// <summary>获取最近学到的用户偏好（top N）</summary>
        public System.Collections.Generic.List<string> GetTopPreferences(int max = 5)
        {
            // Same lookup as GetResearchAreas, but for the "preference" type.
            return _mem.ListByType("", "preference", max)
                       .Select(e => e.Content)
                       .ToList();
        }

        /// <summary>获取已掌握的方法论（top N）</summary>
        public System.Collections.Generic.List<string> GetMethodologies(int max = 5)
        {
            // Same lookup as GetResearchAreas, but for the "methodology" type.
            return _mem.ListByType("", "methodology", max)
                       .Select(e => e.Content)
                       .ToList();
        }

        /// <summary>
        /// 获取最近积累的学习条目（AI 学到的新东西）
        /// 从 MemoryService 中查询对应 type 的条目
        /// </summary>
        public System.Collections.Generic.List<(string Section, string Content)> GetRecentLearnings(int count = 5)
        {
            // Local mapping that extends LearnTypeToSection with "soul", so soul entries appear
            // here as "核心设定" while the snapshot and prune paths leave them out.
            var sectionByType = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["research"]    = "研究领域",
                ["preference"]  = "用户偏好",
                ["methodology"] = "工作流与方法论",
                ["fact"]        = "积累知识",
                ["feedback"]    = "用户反馈",
                ["soul"]        = "核心设定"
            };

            // Only semantic entries among the first 200 that ListAll returns, and only those whose
            // type is in the map above; every other type is dropped.
            var allSemantic = _mem.ListAll(200)
                .Where(e => e.Kind == MemoryKind.Semantic && sectionByType.ContainsKey(e.Type))
                .Select(e => (Section: sectionByType[e.Type], e.Content, e.UpdatedAt));

            // Procedural entries (up to 50) are labelled "经验教训" when their type is "lesson" and
            // "技能经验" otherwise.
            var procedural = _mem.Procedural.List(null, 50)
                .Select(e => (Section: e.Type == "lesson" ? "经验教训" : "技能经验", e.Content, e.UpdatedAt));

            // Both sources are merged and sorted newest-first by UpdatedAt before taking count.
            // With count = 5, for example, a lesson from today outranks a week-old research entry.
            return allSemantic.Concat(procedural)
                .OrderByDescending(x => x.UpdatedAt)
                .Take(count)
                .Select(x => (x.Section, x.Content))
                .ToList();
        }

        #endregion

        #region Learning / Conversation Accumulation

        /// <summary>
        /// 判断消息是否过于简单（问候/短句/闲聊），不具备学习价值
        /// </summary>
        private static bool IsTrivialMessage(string userMsg, string assistantMsg)
        {
            // Purely local check that runs before any API call. For example, user "你好" and
            // assistant "你好！有什么可以帮你？" give under 30 combined characters, so the exchange counts as
            // trivial.
            var combined = userMsg + " " + assistantMsg;
            // 总长度过短 → 跳过
            if (combined.Length < 30) return true;
            // 用户消息过短且无实质关键词 → 跳过
            if (userMsg.Length < 15 && !_meaningfulKeywords.Any(k => combined.Contains(k))) return true;
            return false;
        }

        /// <summary>
        /// 从对话中自动提取学习内容
        /// 判断对话类型: preference | research | task | lesson | skill | trivial
        /// </summary>
        public async System.Threading.Tasks.Task<bool> AccumulateFromConversationAsync(
            string userMessage, string assistantResponse, string? kbContextUsed = null,
            string? project = null)
        {
            try
            {
                // A blank or missing project falls back to the workspace's active project; an
                // explicit name is trimmed before use.
                project = string.IsNullOrWhiteSpace(project) ? WorkspaceService.ActiveProjectName : project.Trim();

                // 本地预过滤：简单问候/短句直接跳过，无需调 API
                if (IsTrivialMessage(userMessage, assistantResponse)) return false;

                var aiProvider = AI.AiProviderFactory.Default;

                // 让 LLM 判断对话类型并提取对应知识
                var extractionPrompt = BuildExtractionPrompt(userMessage, assistantResponse, kbContextUsed);

                // Each side of the exchange is capped at 2000 characters, plus "..." when cut. A
                // low temperature and a 1000-token limit keep the JSON reply short and stable.
                var request = new AI.Models.AiRequest
                {
                    Messages = new System.Collections.Generic.List<AI.Models.AiMessage>
                    {
                        new AI.Models.AiMessage { Role = "system", Content = extractionPrompt },
                        new AI.Models.AiMessage { Role = "user", Content =
                            "用户消息:\n" + Truncate(userMessage, 2000) +
                            "\n\n助手回复:\n" + Truncate(assistantResponse, 2000) }
                    },
                    Temperature = 0.1,
                    MaxTokens = 1000
                };

                var response = await aiProvider.SendAsync(request);
                // A failed or empty provider response ends the attempt with false, and nothing is
                // written.
                if (!response.Success || string.IsNullOrWhiteSpace(response.Content))
                    return false;

                // 解析结果
                var result = ParseExtractionResult(response.Content);
                // An unparsable reply gives a result whose Type is null, not "trivial". It still
                // continues, but every list is empty, so learnedCount stays 0 and the method
                // returns false.
                if (result.Type == "trivial") return false; // AI 判断为无价值对话

                // Running total across all categories; it drives both the event and the return
                // value.
                var learnedCount = 0;
                var learnedSummary = new System.Collections.Generic.List<string>();

                // ── 用户画像类 → 记忆库 ──
                if (result.ResearchAreas.Count > 0)
                {
                    AppendToSection("研究领域", result.ResearchAreas, project);
                    learnedCount += result.ResearchAreas.Count;
                    learnedSummary.AddRange(result.ResearchAreas.Select(r => $"领域: {r}"));
                }
                if (result.Methodologies.Count > 0)
                {
                    AppendToSection("工作流与方法论", result.Methodologies, project);
                    learnedCount += result.Methodologies.Count;
                    learnedSummary.AddRange(result.Methodologies.Select(m => $"方法论: {m}"));
                }
                if (result.UserPreferences.Count > 0)
                {
                    // Preferences are written without a project, so they stay global even when a
                    // project is known.
                    AppendToSection("用户偏好", result.UserPreferences);
                    learnedCount += result.UserPreferences.Count;
                    learnedSummary.AddRange(result.UserPreferences.Select(p => $"偏好: {p}"));
                }
                if (result.KnowledgeItems.Count > 0)
                {
                    AppendToSection("积累知识", result.KnowledgeItems, project);
                    learnedCount += result.KnowledgeItems.Count;
                    learnedSummary.AddRange(result.KnowledgeItems.Select(k => $"知识: {k}"));
                }
                if (result.ImportantNotes.Count > 0)
                {
                    // Important notes are stored in the same "积累知识" section as knowledge items
                    // (type fact); only their summary prefix "备注" tells them apart.
                    AppendToSection("积累知识", result.ImportantNotes, project);
                    learnedCount += result.ImportantNotes.Count;
                    learnedSummary.AddRange(result.ImportantNotes.Select(n => $"备注: {n}"));
                }
                // ── 学习环：lesson / skill 类 ──
                if (result.Lessons.Count > 0)
                {
                    // Lessons bypass the section router and go to procedural memory via
                    // Writer.Skill with importance 7. The key is hashed from "lesson" plus the
                    // text, so repeating a lesson gives the same key.
                    foreach (var l in result.Lessons)
                        _mem.Writer.Skill(MemoryHash.BuildKey("lesson", l), l, project,
                            "lesson", 7, "conversation", "");
                    learnedCount += result.Lessons.Count;
                    learnedSummary.AddRange(result.Lessons.Select(l => $"教训: {l}"));
                }
                if (result.Skills.Count > 0)
                {
                    // Skills go the same way as lessons, but with type "skill" and importance 6.
                    foreach (var s in result.Skills)
                        _mem.Writer.Skill(MemoryHash.BuildKey("skill", s), s, project,
                            "skill", 6, "conversation", "");
                    learnedCount += result.Skills.Count;
                    learnedSummary.AddRange(result.Skills.Select(s => $"经验: {s}"));
                }

                if (learnedCount > 0)
                {
                    // With more than three items, only the first three are listed. For example,
                    // five items give "领域: A；领域: B；方法论: C 等5项".
                    var summary = learnedSummary.Count > 3
                        ? string.Join("；", learnedSummary.Take(3)) + $" 等{learnedSummary.Count}项"
                        : string.Join("；", learnedSummary);
                    OnLearningEvent?.Invoke($"🧠 已学习: {summary}");
                }

                return learnedCount > 0;
            }
            catch (Exception)
            {
                // Any exception, including one raised while writing, is reported as "nothing
                // learned". Items written before the failure stay in the store.
                return false;
            }
        }

        /// <summary>构建知识提取的系统提示（先判断对话类型，再定向提取）</summary>
        private string BuildExtractionPrompt(string userMessage, string assistantResponse, string? kbContext)
        {
            // The prompt asks the model to classify first and then fill only the arrays that match
            // the type. Each item is asked to stay within 30 characters; GetStringArray later
            // drops anything over 80.
            var sb = new StringBuilder();
            sb.AppendLine("你是一个知识提取助手。先判断对话类型，再按需提取。");
            sb.AppendLine();
            sb.AppendLine("## 第一步：判断对话类型（选一个）");
            sb.AppendLine("- **trivial**: 简单问候、确认、感谢等，无需提取");
            sb.AppendLine("- **preference**: 用户表达了偏好、习惯、格式要求");
            sb.AppendLine("- **research**: 涉及具体研究领域、学术主题、方法论讨论");
            sb.AppendLine("- **task**: 涉及项目背景、截止日期、待办事项");
            sb.AppendLine("- **lesson**: 用户纠正了助手做法，或暴露出应避免的错误/踩坑");
            sb.AppendLine("- **skill**: 本轮形成或验证了可复用的多步做法/流程");
            sb.AppendLine();
            sb.AppendLine("## 第二步：根据类型提取（每个条目≤30字，用中文）");
            sb.AppendLine("- trivial → 全部返回空数组");
            sb.AppendLine("- preference → 填 user_preferences，其它留空");
            sb.AppendLine("- research → 填 research_areas + methodologies + knowledge_items");
            sb.AppendLine("- task → 填 important_notes + user_preferences");
            sb.AppendLine("- lesson → 填 lessons（可同时填 user_preferences）");
            sb.AppendLine("- skill → 填 skills（可同时填 methodologies）");
            sb.AppendLine();
            sb.AppendLine("## 提取指引");
            sb.AppendLine("- research_areas: 学科领域、研究方向（如：明清社会经济史、NLP注意力机制）");
            sb.AppendLine("- methodologies: 用户认可的具体工作方法、研究流程（怎么做→方法论）");
            sb.AppendLine("- user_preferences: 工作习惯、格式偏好、引用标准、工具偏好");
            sb.AppendLine("- knowledge_items: 可复用的结论、定义、事实（是什么→知识）");
            sb.AppendLine("- important_notes: 身份线索、项目背景、截止日期");
            sb.AppendLine("- lessons: 应避免的做法、失败原因、被用户纠正的错误（教训→可复用避坑经验）");
            sb.AppendLine("- skills: 可复用的多步做法/流程（怎么完成某类任务→技能），尽量含关键步骤");
            sb.AppendLine();
            // The key names in this template must match what ParseExtractionResult reads; renaming
            // one here without updating the parser silently loses that category.
            sb.AppendLine("输出 JSON：{\"type\":\"类型\",\"research_areas\":[],\"methodologies\":[],\"user_preferences\":[],\"knowledge_items\":[],\"important_notes\":[],\"lessons\":[],\"skills\":[]}");

            // Knowledge-base context used in the reply is appended only when supplied, capped at
            // 800 characters.
            if (!string.IsNullOrWhiteSpace(kbContext))
            {
                sb.AppendLine();
                sb.AppendLine("## 参考：本次使用的知识库内容");
                sb.AppendLine(Truncate(kbContext, 800));
            }

            return sb.ToString();
        }

        private ExtractionResult ParseExtractionResult(string json)
        {
            try
            {
                // 清理可能的 markdown 包裹
                var startIdx = json.IndexOf('{');
                // Using the first '{' and the last '}' removes markdown fences or prose around the
                // JSON object. If no such pair exists, the text is parsed as it is.
                var endIdx = json.LastIndexOf('}');
                if (startIdx >= 0 && endIdx > startIdx)
                    json = json.Substring(startIdx, endIdx - startIdx + 1);

                // A malformed JSON body throws here and lands in the catch below.
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                return new ExtractionResult
                {
                    Type = GetStringProp(root, "type"),
                    ResearchAreas = GetStringArray(root, "research_areas"),
                    Methodologies = GetStringArray(root, "methodologies"),
                    UserPreferences = GetStringArray(root, "user_preferences"),
                    KnowledgeItems = GetStringArray(root, "knowledge_items"),
                    ImportantNotes = GetStringArray(root, "important_notes"),
                    Lessons = GetStringArray(root, "lessons"),
                    Skills = GetStringArray(root, "skills")
                };
            }
            catch (Exception)
            {
                // Returns an empty result (Type null, all lists empty), which the caller treats as
                // nothing to learn.
                return new ExtractionResult();
            }
        }

        private System.Collections.Generic.List<string> GetStringArray(JsonElement root, string propertyName)
        {
            var result = new System.Collections.Generic.List<string>();
            // A missing property, or one that is not an array, yields an empty list. Non-string
            // array items are ignored.
            if (root.TryGetProperty(propertyName, out var prop) && prop.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in prop.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        var val = item.GetString()?.Trim();
                        // Items are trimmed, and blank ones or ones longer than 80 characters are
                        // dropped, so an over-long summary never reaches memory.
                        if (!string.IsNullOrWhiteSpace(val) && val.Length <= 80)
                            result.Add(val);
                    }
                }
            }
            return result;
        }

        /// <summary>按最大长度截断，超出部分以省略号结尾</summary>
        private string Truncate(string text, int maxLen)
        {
            // Null becomes an empty string. A cut result is maxLen characters plus "...", so for
            // example 2000 becomes 2003 characters.
            if (string.IsNullOrEmpty(text) || text.Length <= maxLen) return text ?? "";
            return text.Substring(0, maxLen) + "...";
        }

        /// <summary>按句子边界安全截断（防止在句号中间断开）</summary>
        private static string SentenceAwareTruncate(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLen) return text ?? "";
            // 往回找最近的句子结尾
            int cutPos = -1;
            // Scans backwards at most 200 characters from the limit. With maxLen 800 it checks
            // indexes 799 down to 600 for a Latin or CJK sentence end or a newline.
            for (int i = maxLen - 1; i >= maxLen - 200 && i >= 0; i--)
            {
                if (".!?。！？\n".Contains(text[i]))
                {
                    cutPos = i + 1;
                    break;
                }
            }
            // A cut is rejected if no boundary was found or it would keep less than half the
            // limit. With maxLen 200 and the last boundary at index 80, cutPos 81 is under 100, so
            // the text is cut hard at 200.
            if (cutPos < 0 || cutPos < maxLen / 2) cutPos = maxLen;
            return text.Substring(0, cutPos).TrimEnd() + "...";
        }

        private static string? GetStringProp(JsonElement root, string propName)
        {
            // Returns null both for a missing property and for a non-string value such as a
            // number.
            if (root.TryGetProperty(propName, out var prop) && prop.ValueKind == JsonValueKind.String)
                return prop.GetString();
            return null;
        }

        /// <summary>
        /// Holds one parsed extraction reply. Every list starts empty, so callers can check Count
        /// without null checks.
        /// </summary>
        private class ExtractionResult
        {
            public string? Type { get; set; }
            public System.Collections.Generic.List<string> ResearchAreas { get; set; } = new();
            public System.Collections.Generic.List<string> Methodologies { get; set; } = new();
            public System.Collections.Generic.List<string> UserPreferences { get; set; } = new();
            public System.Collections.Generic.List<string> KnowledgeItems { get; set; } = new();
            public System.Collections.Generic.List<string> ImportantNotes { get; set; } = new();
            public System.Collections.Generic.List<string> Lessons { get; set; } = new();
            public System.Collections.Generic.List<string> Skills { get; set; } = new();
        }

        #endregion

        #region Knowledge Integration

        /// <summary>
        /// 构建知识概览（让 AI 知道有哪些知识可用，而不是直接注入全部内容）
        /// </summary>
        public string BuildKbCompactSummary()
        {
            // Lists only category names and counts, not item content, leaving the model to fetch
            // details through search tools.
            var items = KnowledgeBaseService.Instance.GetItemIndex();
            if (items.Count == 0) return "";

            var sb = new StringBuilder();
            sb.AppendLine("## 知识库概览");
            sb.AppendLine($"_共 {items.Count} 条知识，按需检索。引用其中的内容时在句末内联写锚点（[kb:条目ID]／[kb:条目ID#c子块ID]／[kb:条目ID#c子块ID:p页码]），锚点必须照抄检索工具返回的那一串。_");
            sb.AppendLine();

            // Items with a blank CategoryPath are grouped as "未分类". At most the 15 largest groups
            // are listed.
            var grouped = items
                .GroupBy(i => string.IsNullOrWhiteSpace(i.CategoryPath) ? "未分类" : i.CategoryPath)
                .OrderByDescending(g => g.Count())
                .Take(15);

            foreach (var g in grouped)
            {
                sb.AppendLine($"- {g.Key}: {g.Count()} 条");
            }
            // When there are more than 15 categories, the items outside the listed groups are
            // summed into one "其他" line. For example, 120 items with 100 in the top groups give
            // "及其他 20 条".
            if (items.Count > grouped.Sum(g => g.Count()))
            {
                sb.AppendLine($"- _...及其他 {items.Count - grouped.Sum(g => g.Count())} 条_");
            }

            // Wiki summary
            var wikiDir = DataDirConfig.GetPath("wiki");
            if (System.IO.Directory.Exists(wikiDir))
            {
                // Counts Markdown pages in the wiki folder, leaving out hidden dot-files and
                // "_index.md". The Wiki section is written only when at least one page remains.
                var pages = System.IO.Directory.GetFiles(wikiDir, "*.md")
                    .Where(f => !System.IO.Path.GetFileName(f).StartsWith(".")
                        && System.IO.Path.GetFileName(f) != "_index.md")
                    .Count();
                if (pages > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine($"### Wiki 百科 ({pages} 个页面)");
                    sb.AppendLine("_LLM 编译的结构化百科。搜索时自动纳入 Wiki 结果，通过 open_wiki_page 阅读完整页面。_");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// RAG: 根据用户消息匹配最相关的知识条目，返回展开的详细内容。
        /// 这是实现"像人类一样阅读知识库"的核心：发送给 AI 的不是概要，而是最相关条目的全文。
        /// </summary>
        public string? MatchRelevantKnowledge(string userMessage)
        {
            // Returns null for a blank message, an empty index, no usable keywords, or no item
            // reaching two keyword hits, so callers can skip the block entirely.
            if (string.IsNullOrWhiteSpace(userMessage)) return null;

            var kbService = KnowledgeBaseService.Instance;
            var allItems = kbService.GetItemIndex();
            if (allItems.Count == 0) return null;

            // 从用户消息中提取关键词
            var keywords = ExtractKeywords(userMessage);
            if (keywords.Count == 0) return null;

            // 对每个条目做关键词匹配，取 top-3
            var scored = new System.Collections.Generic.List<(KnowledgeItem item, int score)>();
            foreach (var item in allItems)
            {
                var itemText = item.Title + " " + item.CategoryPath + " " + item.Summary;
                // An item is scored by how many distinct keywords its title, category and summary
                // share with the message. At least 2 shared keywords are needed, so a single
                // common word never pulls in an item.
                var hits = ExtractKeywords(itemText).Intersect(keywords).Count();
                if (hits >= 2)
                    scored.Add((item, hits));
            }

            // Ties keep index order, since OrderByDescending is a stable sort.
            var topMatches = scored.OrderByDescending(x => x.score).Take(3).ToList();
            if (topMatches.Count == 0) return null;

            // 加载这些条目的完整内容
            var fullItems = kbService.GetItemsByIds(topMatches.Select(x => x.item.Id).ToList()
                ).ToDictionary(x => x.Id);

            var sb = new StringBuilder();
            sb.AppendLine("## 相关条目全文");
            sb.AppendLine("_(根据当前话题自动匹配，Wiki 匹配由搜索工具覆盖)_\n");

            foreach (var (rawItem, _) in topMatches)
            {
                // Full content is loaded by id. If GetItemsByIds does not return an item, the
                // index entry is used instead.
                var item = fullItems.TryGetValue(rawItem.Id, out var fi) ? fi : rawItem;

                var metaParts = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrWhiteSpace(item.CategoryPath)) metaParts.Add(item.CategoryPath);
                if (!string.IsNullOrWhiteSpace(item.Authors)) metaParts.Add(item.Authors);
                if (!string.IsNullOrWhiteSpace(item.Year)) metaParts.Add(item.Year);
                var meta = metaParts.Count > 0 ? $" ({string.Join(", ", metaParts)})" : "";
                // Each heading ends with the item's citation anchor, which matches the anchor
                // format that BuildKbCompactSummary tells the model to copy.
                sb.AppendLine($"### {item.Title}{meta} `{CitationAnchor.Format(item.Id, null, null)}`");
                sb.AppendLine(SentenceAwareTruncate(item.Content, 800));
                sb.AppendLine();

                // 关联条目（只展示标题和摘要，用户可以继续追问）
                var related = kbService.GetRelatedItems(item.Id);
                // Up to three related items are listed, each with at most about 200 characters of
                // content cut at a sentence boundary.
                if (related.Count > 0)
                {
                    sb.AppendLine("  **关联条目**:");
                    foreach (var r in related.Take(3))
                    {
                        var relatedSummary = SentenceAwareTruncate(r.Content, 200);
                        sb.AppendLine($"  - **{r.Title}** — {relatedSummary} `{CitationAnchor.Format(r.Id, null, null)}`");
                    }
                    sb.AppendLine();
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 从文本中提取关键词（中文 2-8 字词 + 英文词）
        /// </summary>
        private static HashSet<string> ExtractKeywords(string text)
        {
            // Chinese runs are matched greedily in pieces of up to 8 characters. A 10-character
            // run gives one 8-character word and one 2-character word, while a 9-character run
            // leaves its last character unmatched. Latin letter and digit runs of 3 or more are
            // lowercased.
            var keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 中文 2-8 字词
            foreach (System.Text.RegularExpressions.Match m in Regex.Matches(
                text, @"[\u4e00-\u9fff]{2,8}"))
                keywords.Add(m.Value);

            // 英文词（3+ 字母）
            foreach (System.Text.RegularExpressions.Match m in Regex.Matches(
                text, @"[a-zA-Z0-9]{3,}"))
                keywords.Add(m.Value.ToLower());

            // 过滤停用词
            var stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "这个","那个","一个","什么","怎么","可以","能够","如何","是否",
              "没有","已经","这样","那样","the","and","for","this","that",
              "how","what","can","all","not","are","you","your" };
            // Common function words in both languages are removed so that they cannot count toward
            // the two-hit threshold in MatchRelevantKnowledge.
            keywords.ExceptWith(stopWords);

            return keywords;
        }

        #endregion

        #region System Prompt Building

        /// <summary>
        /// 构建用于对话的系统提示：
        /// 1. soul 身份设定
        /// 2. 知识库概览（名称+分类，按需检索）
        /// 3. RAG 展开的相关知识正文
        /// </summary>
        public async System.Threading.Tasks.Task<string> BuildSystemPromptAsync(
            string? userMessage = null,
            bool includeSoul = true,
            bool includeKb = true)
        {
            // Sections are added in a fixed order (soul, knowledge overview, matched entries), and
            // any part that comes back blank is left out.
            var sb = new StringBuilder();

            if (includeSoul)
            {
                // LoadSoul returns an empty string when there are no soul entries, so the prompt
                // then starts with the knowledge section.
                var soul = LoadSoul();
                if (!string.IsNullOrWhiteSpace(soul)) sb.AppendLine(soul);
            }

            if (includeKb)
            {
                var kbSummary = BuildKbCompactSummary();
                if (!string.IsNullOrWhiteSpace(kbSummary)) sb.AppendLine(kbSummary);

                if (!string.IsNullOrWhiteSpace(userMessage))
                {
                    // RAG matching runs only when a user message is given; the overview above does
                    // not depend on it.
                    var relevantKb = MatchRelevantKnowledge(userMessage);
                    if (!string.IsNullOrWhiteSpace(relevantKb)) sb.AppendLine(relevantKb);
                }
            }

            return sb.ToString();
        }

        #endregion

        #region Learning Snapshot

        /// <summary>
        /// 学习状态快照 — 用于自动上下文显示当前积累的知识
        /// </summary>
        public class LearningSnapshot
        {
            /// <summary>各章节条目数，如 {"用户偏好": 5, "研究领域": 3}</summary>
            public System.Collections.Generic.Dictionary<string, int> SectionCounts { get; set; } = new();
            /// <summary>总条目数</summary>
            public int TotalEntries { get; set; }
            /// <summary>有内容的章节数</summary>
            public int TotalSections { get; set; }
            /// <summary>是否有任何学习条目</summary>
            public bool HasLearnings => TotalEntries > 0;
            /// <summary>最近更新的章节时间</summary>
            public DateTime LastUpdated { get; set; } = DateTime.MinValue;
        }

        /// <summary>
        /// 审查结果 — 包含冲突/低质量/过时条目，由 AI 提出建议
        /// </summary>
        public class PruneReport
        {
            /// <summary>冲突条目描述（原文 + AI 说明）</summary>
            public System.Collections.Generic.List<string> Conflicts { get; set; } = new();
            /// <summary>应移除的低质量条目</summary>
            public System.Collections.Generic.List<string> LowQualityItems { get; set; } = new();
            /// <summary>过时的条目</summary>
            public System.Collections.Generic.List<string> StaleItems { get; set; } = new();
            /// <summary>可合并条目（保留+待删除原文列表）</summary>
            public System.Collections.Generic.List<string> MergeableItems { get; set; } = new();
            /// <summary>是否有需要处理的问题</summary>
            public bool HasActionableItems
            {
                // Conflicts are not counted here, so a report that holds only conflicts does not
                // trigger ExecutePrune.
                get => StaleItems.Count > 0 || LowQualityItems.Count > 0 || MergeableItems.Count > 0;
            }
            /// <summary>所有受影响条目的总数</summary>
            public int TotalAffected
            {
                // Counts report items, not stored entries: one mergeable object may name several
                // texts to remove.
                get => StaleItems.Count + LowQualityItems.Count + MergeableItems.Count;
            }
        }

        /// <summary>
        /// 获取学习状态快照（从 memory.db）
        /// </summary>
        public LearningSnapshot GetLearningSnapshot()
        {
            // Counts semantic entries among the first 500 from ListAll, grouped by the section
            // names in LearnTypeToSection, and records the newest UpdatedAt.
            var snap = new LearningSnapshot();
            foreach (var grp in _mem.ListAll(500).Where(e => e.Kind == MemoryKind.Semantic
                                                       && LearnTypeToSection.ContainsKey(e.Type))
                                  .Select(e => (Section: LearnTypeToSection[e.Type], e.UpdatedAt))
                                  .GroupBy(x => x.Section))
            {
                snap.SectionCounts[grp.Key] = grp.Count();
                snap.TotalEntries += grp.Count();
                var maxDate = grp.Max(x => x.UpdatedAt);
                if (maxDate > snap.LastUpdated)
                    snap.LastUpdated = maxDate;
            }

            // All procedural entries (up to 200), lessons and skills alike, are counted under the
            // single section "经验教训".
            var procedural = _mem.Procedural.List(null, 200);
            if (procedural.Count > 0)
            {
                snap.SectionCounts["经验教训"] = procedural.Count;
                snap.TotalEntries += procedural.Count;
                var maxDate = procedural.Max(e => e.UpdatedAt);
                if (maxDate > snap.LastUpdated) snap.LastUpdated = maxDate;
            }

            // Counts distinct sections that have at least one entry, including the procedural one.
            snap.TotalSections = snap.SectionCounts.Count;
            return snap;
        }

        #endregion

        #region Knowledge Pruning

        /// <summary>
        /// 调用 AI 审查所有学习条目，找出冲突、低质量和过时内容。
        /// 默认 dryRun=true 只生成报告不改写。
        /// </summary>
        public async System.Threading.Tasks.Task<PruneReport> ReviewAndPruneAsync(bool dryRun = true)
        {
            // This empty report is what gets returned when there are too few entries, when an
            // error occurs, or when the AI call fails.
            var report = new PruneReport();

            try
            {
                // 从 DB 收集所有条目
                var allEntries = _mem.ListAll(500).Where(e => e.Kind == MemoryKind.Semantic
                                                        && LearnTypeToSection.ContainsKey(e.Type))
                    .Select(e => (Section: LearnTypeToSection[e.Type], e.UpdatedAt, e.Content)).ToList();
                // With fewer than 10 mapped semantic entries, the method returns at once, without
                // an AI call.
                if (allEntries.Count < 10)
                    return report; // 条目太少，不值得审查

                // 90 天未更新的条目直接标记为过时（不需要 AI）
                var cutoff = DateTime.Now.AddDays(-90);
                // Entries not updated for 90 days are flagged locally as "[section] content". They
                // reach the report only through ParsePruneReport, so they are dropped when the AI
                // reply is missing.
                var localStale = allEntries
                    .Where(e => e.UpdatedAt < cutoff)
                    .Select(e => $"[{e.Section}] {e.Content}")
                    .ToList();

                // 调用 AI 审查
                var entriesText = new StringBuilder();
                // The AI sees at most the 20 newest entries per section, each shown as "-
                // [yyyy-MM-dd] content", while local staleness checks every entry.
                foreach (var grp in allEntries.GroupBy(e => e.Section))
                {
                    entriesText.AppendLine($"## {grp.Key}");
                    foreach (var (_, date, content) in grp.OrderByDescending(x => x.UpdatedAt).Take(20))
                    {
                        entriesText.AppendLine($"- [{date:yyyy-MM-dd}] {content}");
                    }
                    entriesText.AppendLine();
                }

                var request = new AI.Models.AiRequest
                {
                    Messages = new System.Collections.Generic.List<AI.Models.AiMessage>
                    {
                        new AI.Models.AiMessage { Role = "system", Content = PruneSystemPrompt },
                        new AI.Models.AiMessage { Role = "user", Content = entriesText.ToString() }
                    },
                    Temperature = 0.1,
                    MaxTokens = 1500
                };

                // A failed call leaves the report empty; only a non-empty successful reply is
                // parsed.
                var response = await AI.AiProviderFactory.Default.SendAsync(request);
                if (response.Success && !string.IsNullOrWhiteSpace(response.Content))
                {
                    report = ParsePruneReport(response.Content, localStale);
                }

                // 非 dryRun 模式下自动执行清理
                if (!dryRun && report.HasActionableItems)
                {
                    // Deletion happens only with dryRun false and at least one stale, low-quality
                    // or mergeable item.
                    ExecutePrune(report);
                }
            }
            catch (Exception)
            {
            }

            return report;
        }

        /// <summary>解析 AI 返回的 JSON 报告</summary>
        private PruneReport ParsePruneReport(string json, System.Collections.Generic.List<string> localStale)
        {
            // Parse errors are swallowed partway through, so lists filled before the error are
            // kept, and the local stale entries are still merged below.
            var report = new PruneReport();

            try
            {
                // 提取 JSON 对象
                var startIdx = json.IndexOf('{');
                var endIdx = json.LastIndexOf('}');
                if (startIdx >= 0 && endIdx > startIdx)
                    json = json.Substring(startIdx, endIdx - startIdx + 1);

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // Stale and low-quality items keep only string values, which ExecutePrune then
                // matches against stored content.
                if (root.TryGetProperty("stale", out var st) && st.ValueKind == JsonValueKind.Array)
                    foreach (var item in st.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String)
                            report.StaleItems.Add(item.GetString()!);

                // Conflicts and mergeable items are stored as raw JSON text of each element;
                // ExecutePrune parses the mergeable ones again.
                if (root.TryGetProperty("conflicts", out var cf) && cf.ValueKind == JsonValueKind.Array)
                    foreach (var item in cf.EnumerateArray())
                        report.Conflicts.Add(item.ToString());

                if (root.TryGetProperty("low_quality", out var lq) && lq.ValueKind == JsonValueKind.Array)
                    foreach (var item in lq.EnumerateArray())
                        if (item.ValueKind == JsonValueKind.String)
                            report.LowQualityItems.Add(item.GetString()!);

                if (root.TryGetProperty("mergeable", out var mg) && mg.ValueKind == JsonValueKind.Array)
                    foreach (var item in mg.EnumerateArray())
                        report.MergeableItems.Add(item.ToString());
            }
            catch (Exception)
            {
            }

            // 合并本地检测的过时条目
            foreach (var s in localStale)
            {
                // A local entry is added unless some AI stale item contains its first 15
                // characters. Those characters include the "[section] " prefix, so the check
                // matches only AI text that kept that prefix.
                if (!report.StaleItems.Any(x => x.Contains(s.Substring(0, Math.Min(s.Length, 15)))))
                    report.StaleItems.Add($"[本地检测] {s}");
            }

            return report;
        }

        /// <summary>执行清理操作（从记忆库删除条目）</summary>
        private void ExecutePrune(PruneReport report)
        {
            // The section list is the set of distinct memory types, not the Chinese section
            // labels.
            var allSections = GetAllSectionNamesFromDB();
            var removedCount = 0;

            // 移除可合并的重复项（删除 remove 列表中的条目）
            foreach (var mergeStr in report.MergeableItems)
            {
                try
                {
                    // Each mergeable object is parsed on its own. A bad object, a non-array
                    // "remove" or a non-string member throws and skips the rest of that object
                    // only.
                    using var doc = JsonDocument.Parse(mergeStr);
                    if (doc.RootElement.TryGetProperty("remove", out var rm))
                    {
                        foreach (var item in rm.EnumerateArray())
                        {
                            var text = item.GetString();
                            if (string.IsNullOrWhiteSpace(text)) continue;
                            // 在对应章节中查找并移除
                            foreach (var section in allSections)
                            {
                                // Removal matches on exact content alone. The first call either
                                // deletes a match or fails, and the following section iterations
                                // repeat the same lookup.
                                if (RemoveEntryFromSoulDB(section, text))
                                    { removedCount++; break; }
                            }
                        }
                    }
                }
                catch { }
            }

            // 移除低质量和过时条目
            foreach (var item in report.LowQualityItems.Concat(report.StaleItems))
            {
                // Local findings carry a "[本地检测] " marker, which is stripped here, as is the
                // "[section] " prefix added in ReviewAndPruneAsync, so the stored content is
                // handed to the exact-content match.
                var text = item.StartsWith("[本地检测] ") ? item.Substring("[本地检测] ".Length) : item;
                if (item.StartsWith("[本地检测] "))
                {
                    // The label length plus 3 covers "[", "]" and the space. For example, "[研究领域]
                    // X" has a 4-character label, so 7 characters are removed, leaving "X".
                    var label = LearnTypeToSection.Values.FirstOrDefault(v => text.StartsWith($"[{v}] "));
                    if (label != null) text = text.Substring(label.Length + 3);
                }
                foreach (var section in allSections)
                {
                    // AI-sourced items are matched exactly as the model wrote them, so a
                    // paraphrased entry finds no match and is left in place.
                    if (RemoveEntryFromSoulDB(section, text))
                        { removedCount++; break; }
                }
            }
        }

        #endregion

        #region Routing Table & Routed Write API

        /// <summary>
        /// section 路由表：章节名 → MemoryService 类型，以及追加到条目末尾的标签。
        /// </summary>
        private static (MemoryKind Kind, string Type, string Tag) RouteSection(string sectionName) =>
            sectionName switch
            {
                "用户偏好"           => (MemoryKind.Semantic,  "preference", ""),
                "角色定义" or "行为规则" => (MemoryKind.Semantic,  "soul",       ""),
                "工作流与方法论"     => (MemoryKind.Semantic,  "methodology", ""),
                "研究领域"           => (MemoryKind.Semantic,  "research",    ""),
                "积累知识"           => (MemoryKind.Semantic,  "fact",        ""),
                _                    => (MemoryKind.Semantic,  "fact",        "")
            };

        /// <summary>
        /// section 驱动写入：按路由表写入对应类型的记忆。
        /// </summary>
        public void AppendToSectionDB(string sectionName, string entry, string? project = null)
        {
            // Blank entries are ignored before routing, so no empty memory is ever written.
            if (string.IsNullOrWhiteSpace(entry)) return;

            try
            {
                // Sections not in the routing table, such as "用户反馈", fall back to type "fact".
                var (kind, type, tag) = RouteSection(sectionName);
                var importance = EstimateImportance(entry);
                // A trimmed, non-blank project gives Project scope; otherwise the entry is Global
                // with an empty project.
                var proj = string.IsNullOrWhiteSpace(project) ? "" : project.Trim();
                var scope = proj.Length > 0 ? MemoryScope.Project : MemoryScope.Global;

                if (kind != MemoryKind.Semantic)
                {
                    if (kind == MemoryKind.UserModel)
                        _mem.Writer.Profile(tag, entry, importance, "profile");
                    return;
                }

                // The key depends only on type and content, so writing the same text twice under
                // one type gives the same key.
                var key = GenerateMemoryKey(type, entry);
                switch (type)
                {
                    // Soul and preference entries go through dedicated writer methods that take no
                    // scope or project, so the project computed above does not apply to them.
                    case "soul":        _mem.Writer.Soul(key, entry, importance, "profile"); break;
                    case "preference":  _mem.Writer.Preference(key, entry, importance, "profile"); break;
                    // Research, methodology and every other type are written as one full semantic
                    // request that carries the computed scope and project.
                    case "research":    _mem.Writer.Write(new MemoryWriteRequest { Kind = MemoryKind.Semantic, Scope = scope, Project = proj, Type = type, Key = key, Content = entry, Importance = importance, Source = "profile" }); break;
                    case "methodology": _mem.Writer.Write(new MemoryWriteRequest { Kind = MemoryKind.Semantic, Scope = scope, Project = proj, Type = type, Key = key, Content = entry, Importance = importance, Source = "profile" }); break;
                    default:            _mem.Writer.Write(new MemoryWriteRequest { Kind = MemoryKind.Semantic, Scope = scope, Project = proj, Type = type, Key = key, Content = entry, Importance = importance, Source = "profile" }); break;
                }
            }
            catch (Exception)
            {
                // DB 是唯一写入渠道，无回退
            }
        }

        /// <summary>
        /// AppendToSection — DB-only (forwarded to AppendToSectionDB).
        /// </summary>
        public void AppendToSection(string sectionName, string entry, string? project = null)
        {
            // Public entry point that LearningManager and the batch overload use; it checks for
            // blanks before forwarding.
            if (string.IsNullOrWhiteSpace(entry)) return;
            AppendToSectionDB(sectionName, entry, project);
        }

        /// <summary>生成确定性记忆 key</summary>
        private static string GenerateMemoryKey(string type, string content)
        {
            // 确定性 key：跨进程稳定，同一内容不会产生重复 key 条目。
            return MemoryHash.BuildKey(type, content);
        }

        /// <summary>
        /// Starts at 5 and adds 2, 2 and 1 for three keyword groups, capped at 10. For example,
        /// "研究领域偏好" gives 5 + 2 + 2 = 9, and adding "论文" makes it 10.
        /// </summary>
        private static int EstimateImportance(string content)
        {
            var importance = 5;
            if (content.Contains("偏好") || content.Contains("习惯") || content.Contains("格式")) importance += 2;
            if (content.Contains("研究") || content.Contains("领域") || content.Contains("方向")) importance += 2;
            if (content.Contains("项目") || content.Contains("论文") || content.Contains("课题")) importance += 1;
            return Math.Min(10, importance);
        }

        /// <summary>
        /// 从 DB 获取所有存在的章节名（条目类型）。
        /// </summary>
        public System.Collections.Generic.List<string> GetAllSectionNamesFromDB()
        {
            // Distinct Type values among the first 500 listed entries, in no fixed order.
            var sections = new System.Collections.Generic.HashSet<string>();
            foreach (var e in _mem.ListAll(500))
                sections.Add(e.Type);
            return sections.ToList();
        }

        /// <summary>
        /// 从记忆库中删除内容完全匹配的条目 — DB-only。
        /// </summary>
        public bool RemoveEntryFromSoulDB(string section, string text)
        {
            // Only the first 500 entries from ListAll are searched, and only the first exact
            // content match is deleted; the section argument plays no part in the match.
            var entry = _mem.ListAll(500).FirstOrDefault(e => e.Content == text);
            if (entry != null) { _mem.DeleteById(entry.Id); return true; }

            return false;
        }

        /// <summary>
        /// 从 DB 获取按类型分组的学习快照。
        /// </summary>
        public LearningSnapshot GetLearningSnapshotFromDB()
        {
            // Unlike GetLearningSnapshot, this groups every listed entry by raw type, including
            // types outside LearnTypeToSection.
            var snap = new LearningSnapshot();
            foreach (var grp in _mem.ListAll(500).GroupBy(e => e.Type))
            {
                snap.SectionCounts[grp.Key] = grp.Count();
                snap.TotalEntries += grp.Count();
            }
            snap.TotalSections = snap.SectionCounts.Count;
            // LastUpdated is set to the current time whenever any entry exists, not read from the
            // entries.
            if (snap.TotalEntries > 0) snap.LastUpdated = DateTime.Now;
            return snap;
        }

        #endregion

        #region Accessors

        /// <summary>
        /// 加载 Soul 设定记忆，拼成身份设定文本。
        /// </summary>
        public string LoadSoul()
        {
            // Entries are written in the order GetSoulMemories returns, one per line, under a
            // fixed heading.
            var soulEntries = _mem.GetSoulMemories();
            // No soul entries gives an empty string, which BuildSystemPromptAsync leaves out.
            if (soulEntries.Count == 0) return "";
            var sb = new StringBuilder();
            sb.AppendLine("# 学术智能助手 · 设定\n");
            foreach (var e in soulEntries)
                sb.AppendLine(e.Content);
            return sb.ToString();
        }

        /// <summary>归档旧条目 — 转发到 MemoryService。</summary>
        public void ArchiveOlderThanDB(int days) => _mem.ArchiveOlderThan(days);

        /// <summary>
        /// 将偏好/反馈/画像类记忆按主题同步到用户画像。
        /// </summary>
        public static void SyncFromMemory(string type, string content)
        {
            // Static, so it can be called without an instance; every failure, including one inside
            // UserProfile.Update, is swallowed.
            try
            {
                if (string.IsNullOrWhiteSpace(content)) return;
                // Only preference, feedback and profile types are synced; any other type returns
                // without a write.
                bool isPerson = type == "preference" || type == "feedback" || type == "profile";
                if (isPerson)
                {
                    // Topics are checked in order, so the first match wins. For example,
                    // "参考文献用APA格式" contains "APA" and goes to "引用" even though it also mentions
                    // "格式".
                    var section = content.Contains("引用") || content.Contains("GB/T") || content.Contains("APA") ? "引用"
                                : content.Contains("语言") || content.Contains("英文") || content.Contains("中文") ? "语言"
                                : content.Contains("格式") || content.Contains("排版") ? "格式"
                                : "习惯";
                    // Each synced line is written to the chosen user-profile section with
                    // importance 7.
                    MemoryService.Instance.UserProfile.Update(section, content, 7);
                }
            }
            catch { }
        }

        #endregion
    }
}
