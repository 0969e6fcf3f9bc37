/*
 * Models a task list for display. Each item carries an id, a status string and a comma-separated
 * dependency string. IdFromCaller is marked JsonIgnore, so System.Text.Json neither writes nor
 * reads it.
 */
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 单条待办事项。
    /// </summary>
    public class TodoItem
    {
        /// <summary>唯一标识。</summary>
        public string Id { get; set; } = "";

        /// <summary>可读主题。</summary>
        public string Subject { get; set; } = "";

        /// <summary>详细描述；有依赖时写清所需的输出。</summary>
        public string Description { get; set; } = "";

        /// <summary>执行状态：pending / in_progress / completed / cancelled。</summary>
        public string Status { get; set; } = "pending";

        /// <summary>依赖的 Todo ID（逗号分隔）。</summary>
        public string DependsOn { get; set; } = "";

        /// <summary>需要的工具类别。</summary>
        public string ToolsNeeded { get; set; } = "";

        /// <summary>预估需要的迭代轮次。</summary>
        public int EstimatedIterations { get; set; }

        /// <summary>ID 是否显式来自调用方。</summary>
        [JsonIgnore]
        public bool IdFromCaller { get; set; }
    }

    /// <summary>
    /// 完整的待办事项列表，用于输出以在前端展示。
    /// </summary>
    public class TodoList
    {
        public List<TodoItem> Todos { get; set; } = new();
    }
}
