/*
 * Holds one stored credential record with its name, account, password, optional URL, category,
 * notes and source file. Only IsPasswordVisible carries JsonIgnore, so Password is serialized
 * along with the other properties.
 */
using System;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 凭证条目模型
    /// </summary>
    public class CredentialEntry
    {
        public long Id { get; set; } = 0;
        public string Name { get; set; } = "";
        public string? Url { get; set; }
        public string Account { get; set; } = "";
        public string Password { get; set; } = "";
        public string? Category { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Both timestamps default to the local time of construction, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime UpdatedAt { get; set; } = DateTime.Now;
        public string? SourceFile { get; set; }

        /// <summary>
        /// 密码是否可见（临时 UI 状态，不序列化）
        /// </summary>
        [JsonIgnore]
        public bool IsPasswordVisible { get; set; } = false;
    }
}
