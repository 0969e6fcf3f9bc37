/*
 * Holds one chat session's metadata and list-preview fields. A new instance gets an Id made of the
 * first 12 hex characters of a GUID, the default title, and both timestamps set to the local time
 * of creation.
 */
using System;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 会话
    /// </summary>
    public class ChatSession
    {
        /// <summary>会话唯一标识</summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N").Substring(0, 12);

        /// <summary>会话标题</summary>
        public string Title { get; set; } = "新对话";

        /// <summary>创建时间</summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>最后更新时间</summary>
        public DateTime UpdatedAt { get; set; } = DateTime.Now;

        /// <summary>系统提示词</summary>
        public string SystemPrompt { get; set; } = "";

        /// <summary>标题来源：auto（自动生成）/ manual（用户手动命名）</summary>
        public string TitleSource { get; set; } = "auto";

        /// <summary>会话级知识边界</summary>
        public PermissionLevel PermissionLevel { get; set; }

        /// <summary>约定激活项目（空 = 无约定）</summary>
        public string ActiveProject { get; set; } = "";

        // 派生字段（列表预览用）
        public int MessageCount { get; set; } = 0;

        /// <summary>
        /// Snippet is left out of the JSON when it is null. MessageCount has no such attribute and
        /// is always written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Snippet { get; set; }
    }
}
