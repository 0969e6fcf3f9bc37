namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// Agent 工具的输入：创建一个子 Agent 来处理委派的任务
    /// </summary>
    public class SubAgentInput
    {
        /// <summary>子 Agent 的唯一名称，用于追踪进度</summary>
        public string? Name { get; set; }

        /// <summary>任务的简短描述（3-5 个词）</summary>
        public string Description { get; set; } = "";

        /// <summary>发送给子 Agent 的任务提示（必须完整描述子 Agent 需要做什么）</summary>
        public string Prompt { get; set; } = "";

        /// <summary>子 Agent 的类型，默认 general-purpose</summary>
        public string SubagentType { get; set; } = "general-purpose";
    }
}
