/*
 * Records and reads per-project history entries, and can turn them into a text block that asks for
 * consistency with that history. Writes go through AddMemoryAsync, which resolves the project id
 * to its title and hands the event to MemoryService's episodic store. The Save*Async helpers only
 * format bullet-list text for it. Each reader resolves the same title and reads the episodic store
 * first, falling back to ProjectManager.GetContextAsync when that returns nothing. It then wraps
 * the items into one block, parses them into MemorySummary rows, or filters them by type. The
 * title lookup waits synchronously on ProjectManager, so every reader and writer depends on it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;

namespace AcademicPaperAssistant
{
    public static class MemoryManager
    {
        /// <summary>
        /// Members are recorded by their enum name (type.ToString()) and matched that way in
        /// GetMemoryByTypeAsync, so renaming a member stops matching against entries already
        /// recorded under the old name.
        /// </summary>
        public enum MemoryType
        {
            ProjectCreated,
            TopicSelected,
            OutlineGenerated,
            ProposalGenerated,
            ChapterCompleted,
            ReferenceAdded,
            LiteratureImported,
            UserEdit,
            System
        }

        /// <summary>
        /// Runs synchronously despite the Task signature: the event is recorded before returning,
        /// and any exception from the store is discarded, so awaiting this never throws.
        /// </summary>
        public static Task AddMemoryAsync(string projectId, MemoryType type, string content)
        {
            try
            {
                var projectName = ResolveProjectName(projectId);
                // Events are keyed by project title rather than id, and carry the enum name (e.g.
                // "TopicSelected") as their type, not the Chinese label.
                MemoryService.Instance.Episodic.RecordProjectEvent(projectName, type.ToString(), content);
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Waits on GetAllProjectsAsync and returns the matching project's title; a missing
        /// project, a blank title or any exception falls back to the id itself, e.g. id "p1" titled
        /// "Thesis" gives "Thesis", while an unknown "p9" gives "p9".
        /// </summary>
        private static string ResolveProjectName(string projectId)
        {
            try
            {
                var projects = ProjectManager.GetAllProjectsAsync().GetAwaiter().GetResult();
                var project = projects.FirstOrDefault(p => p.Id == projectId);
                if (project != null && !string.IsNullOrWhiteSpace(project.Title))
                {
                    return project.Title;
                }
            }
            catch { }
            return projectId;
        }

        private static string BuildStructuredMemory(MemoryType type, string content)
        {
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var typeName = type.ToChinese();
            return $"[{timestamp}] [{typeName}] {content}";
        }

        public static async Task<string> GetStructuredContextAsync(string projectId, int limit = 20)
        {
            var projectName = ResolveProjectName(projectId);
            // Episodic entries take priority; ProjectManager's context is read only when the store
            // returns none for this title.
            var memories = MemoryService.Instance.Episodic.List(projectName, null, limit).Select(e => e.Content).ToList();
            if (memories.Count == 0)
                memories = await ProjectManager.GetContextAsync(projectId, limit);

            // A null result from the fallback is treated like an empty list, so an empty string
            // means there is no history at all.
            if (memories == null || memories.Count == 0)
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== 项目历史记录 ===");
            sb.AppendLine("以下是该项目的历史信息，请保持内容一致性和连贯性：");
            sb.AppendLine("");
            // Entries are appended one per line in the order the source returned them, between a
            // fixed header and a footer asking to reuse recorded references.
            foreach (var memory in memories)
            {
                sb.AppendLine(memory);
            }
            sb.AppendLine("");
            sb.AppendLine("=== 生成要求 ===");
            sb.AppendLine("请根据以上项目历史，确保当前工作与之前内容保持一致。");
            sb.AppendLine("如果涉及引用，请使用项目中已记录的文献和资料。");
            return sb.ToString();
        }

        public static async Task<List<MemorySummary>> GetMemorySummaryAsync(string projectId, int limit = 10)
        {
            var projectName = ResolveProjectName(projectId);
            // Same two-source read as GetStructuredContextAsync, with a default limit of 10.
            var memories = MemoryService.Instance.Episodic.List(projectName, null, limit).Select(e => e.Content).ToList();
            if (memories.Count == 0)
                memories = await ProjectManager.GetContextAsync(projectId, limit);

            var summary = new List<MemorySummary>();
            // Items not of the form "[yyyy-MM-dd HH:mm(:ss)] [type] text" are dropped, so the
            // summary can be shorter than the list read.
            foreach (var item in memories)
            {
                var parsed = ParseMemoryItem(item);
                if (parsed != null)
                {
                    // DisplayText keeps the unparsed original item so a row can show it verbatim,
                    // while Time and Type hold the bracketed text exactly as found.
                    var (time, type, content) = parsed.Value;
                    summary.Add(new MemorySummary
                    {
                        Type = type,
                        Content = content,
                        Time = time,
                        DisplayText = item
                    });
                }
            }
            return summary;
        }

        /// <summary>
        /// Not anchored: the first bracketed timestamp anywhere in the item is taken, then the
        /// first [...] after it becomes the type and the trimmed rest the content, so "[timestamp]
        /// [TopicSelected] Chose X" yields the timestamp text, "TopicSelected" and "Chose X".
        /// </summary>
        private static (string time, string type, string content)? ParseMemoryItem(string item)
        {
            try
            {
                var timeMatch = System.Text.RegularExpressions.Regex.Match(item, @"\[(\d{4}-\d{2}-\d{2} \d{2}:\d{2}(?::\d{2})?)\]");
                if (!timeMatch.Success) return null;

                var remaining = item.Substring(timeMatch.Index + timeMatch.Length).Trim();
                // The lazy match stops at the first ']', so "[]" gives an empty type and a label
                // containing ']' is cut short.
                var typeMatch = System.Text.RegularExpressions.Regex.Match(remaining, @"\[(.*?)\]");
                if (!typeMatch.Success) return null;

                var type = typeMatch.Groups[1].Value;
                var content = remaining.Substring(typeMatch.Index + typeMatch.Length).Trim();

                return (timeMatch.Groups[1].Value, type, content);
            }
            catch { return null; }
        }

        public static async Task<List<string>> GetMemoryByTypeAsync(string projectId, MemoryType type, int limit = 5)
        {
            // Reads the episodic store first, falling back to ProjectManager's context, at most
            // 100 items, and matches the bracketed enum name (e.g. "[TopicSelected]") or the Chinese label.
            var projectName = ResolveProjectName(projectId);
            var allMemories = MemoryService.Instance.Episodic.List(projectName, null, 100).Select(e => e.Content).ToList();
            if (allMemories.Count == 0)
                allMemories = await ProjectManager.GetContextAsync(projectId, 100);
            // Take keeps the first matches in stored order; since Contains is a substring test, an
            // entry whose body merely quotes a bracketed label also matches.
            return allMemories
                .Where(m => m.Contains($"[{type}]") || m.Contains($"[{type.ToChinese()}]"))
                .Take(limit)
                .ToList();
        }

        public static void ClearMemory(string projectId)
        {
        }

        /// <summary>
        /// Formats the topic as a multi-line bullet block recorded as TopicSelected; like every
        /// Save*Async helper it inherits AddMemoryAsync's silent handling of failures.
        /// </summary>
        public static async Task SaveTopicMemoryAsync(string projectId, string topicTitle, string description, string keywords, string difficulty)
        {
            var content = $"选题已确定：\n" +
                         $"• 题目：{topicTitle}\n" +
                         $"• 描述：{description}\n" +
                         $"• 关键词：{keywords}\n" +
                         $"• 难度：{difficulty}";
            await AddMemoryAsync(projectId, MemoryType.TopicSelected, content);
        }

        public static async Task SaveOutlineMemoryAsync(string projectId, string templateName, int chapterCount, int totalWords)
        {
            // N0 inserts group separators per the current culture, e.g. 12000 becomes "12,000"
            // under en-US.
            var content = $"大纲已生成：\n" +
                         $"• 模板：{templateName}\n" +
                         $"• 章节数：{chapterCount}\n" +
                         $"• 目标字数：{totalWords:N0}";
            await AddMemoryAsync(projectId, MemoryType.OutlineGenerated, content);
        }

        public static async Task SaveChapterMemoryAsync(string projectId, string chapterTitle, int wordCount, string summary)
        {
            var content = $"章节已完成：\n" +
                         $"• 标题：{chapterTitle}\n" +
                         $"• 字数：约{wordCount}字\n" +
                         $"• 摘要：{summary}";
            await AddMemoryAsync(projectId, MemoryType.ChapterCompleted, content);
        }

        public static async Task SaveLiteratureMemoryAsync(string projectId, string title, string category, string keywords)
        {
            var content = $"文献已导入：\n" +
                         $"• 标题：{title}\n" +
                         $"• 分类：{category}\n" +
                         $"• 关键词：{keywords}";
            await AddMemoryAsync(projectId, MemoryType.LiteratureImported, content);
        }

        public static async Task SaveReferenceMemoryAsync(string projectId, string chapterTitle, string referenceTitle)
        {
            var content = $"已添加引用：\n" +
                         $"• 章节：{chapterTitle}\n" +
                         $"• 文献：{referenceTitle}";
            await AddMemoryAsync(projectId, MemoryType.ReferenceAdded, content);
        }
    }

    /// <summary>
    /// One parsed history row produced by GetMemorySummaryAsync.
    /// </summary>
    public class MemorySummary
    {
        public string Type { get; set; }
        public string Content { get; set; }
        public string Time { get; set; }
        public string DisplayText { get; set; }
    }

    public static class MemoryTypeExtensions
    {
        /// <summary>
        /// The default arm returns the enum's ToString(), which for an undefined value such as
        /// (MemoryType)99 is "99".
        /// </summary>
        public static string ToChinese(this MemoryManager.MemoryType type)
        {
            return type switch
            {
                MemoryManager.MemoryType.ProjectCreated => "项目创建",
                MemoryManager.MemoryType.TopicSelected => "选题确定",
                MemoryManager.MemoryType.OutlineGenerated => "大纲生成",
                MemoryManager.MemoryType.ProposalGenerated => "开题报告",
                MemoryManager.MemoryType.ChapterCompleted => "章节完成",
                MemoryManager.MemoryType.ReferenceAdded => "添加引用",
                MemoryManager.MemoryType.LiteratureImported => "文献导入",
                MemoryManager.MemoryType.UserEdit => "用户编辑",
                MemoryManager.MemoryType.System => "系统信息",
                _ => type.ToString()
            };
        }
    }
}
