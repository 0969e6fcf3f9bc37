using System;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 聊天消息
    /// </summary>
    public class ChatMessage
    {
        /// <summary>消息ID</summary>
        public long Id { get; set; } = 0;

        /// <summary>所属会话ID</summary>
        public string SessionId { get; set; } = "";

        /// <summary>消息角色：system/user/assistant/tool</summary>
        public string Role { get; set; } = "user";

        /// <summary>消息内容</summary>
        public string Content { get; set; } = "";

        /// <summary>创建时间</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>工具调用ID（用于tool角色的消息）</summary>
        public string? ToolCallId { get; set; } = null;

        /// <summary>
        /// 本条 assistant 消息发起的工具调用（JSON）；纯文本回复为 null。
        /// </summary>
        public string? ToolCallsJson { get; set; } = null;

        /// <summary>
        /// 推理内容（思考模式 reasoning_content）；无此字段时为 null。
        /// </summary>
        public string? ReasoningContent { get; set; } = null;

        /// <summary>是否为草稿消息</summary>
        public bool IsDraft { get; set; } = false;

        /// <summary>原始内容 blob 文件名；无 blob 时为 null。</summary>
        public string? BlobRef { get; set; } = null;

        /// <summary>原始内容 blob 的字节大小；无 blob 时为 0。</summary>
        public long RawSize { get; set; } = 0;

        /// <summary>原始全文（blob 读取结果）。</summary>
        public string? RawContent { get; set; } = null;
    }

    /// <summary>
    /// 流式输出状态
    /// </summary>
    public class StreamState
    {
        /// <summary>是否正在流式输出</summary>
        public bool IsStreaming { get; set; } = false;

        /// <summary>当前累积的内容</summary>
        public string AccumulatedContent { get; set; } = "";

        /// <summary>流式回调（接收新chunk时调用）</summary>
        public Action<string>? OnChunk { get; set; } = null;
    }
}
