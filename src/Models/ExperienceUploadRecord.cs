/*
 * Defines the JSON shape of a session snapshot: one record with session metadata and a list of
 * turns. Each turn carries the two messages, token counts, timings and the tool calls it made.
 * Every property is tied to a snake_case key through JsonPropertyName, so renaming a C# property
 * leaves the serialized field unchanged, while editing the attribute string changes it. Time
 * values are plain strings, not DateTime, so their format is whatever the producer writes.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models
{
    /// <summary>会话快照记录</summary>
    public class ExperienceUploadRecord
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "1.0";

        [JsonPropertyName("client_version")]
        public string ClientVersion { get; set; } = "";

        [JsonPropertyName("uploaded_at")]
        public string UploadedAt { get; set; } = "";

        [JsonPropertyName("user_id_hash")]
        public string UserIdHash { get; set; } = "";

        [JsonPropertyName("session_id")]
        public string SessionId { get; set; } = "";

        [JsonPropertyName("title")]
        public string Title { get; set; } = "";

        [JsonPropertyName("created_at")]
        public string CreatedAt { get; set; } = "";

        /// <summary>
        /// New records default to "full_content" unless a caller sets another level.
        /// </summary>
        [JsonPropertyName("data_level")]
        public string DataLevel { get; set; } = "full_content";

        [JsonPropertyName("turns")]
        public List<ExperienceTurnRecord> Turns { get; set; } = new();
    }

    public class ExperienceTurnRecord
    {
        [JsonPropertyName("turn_id")]
        public int TurnId { get; set; }

        [JsonPropertyName("user_message")]
        public string UserMessage { get; set; } = "";

        [JsonPropertyName("assistant_message")]
        public string AssistantMessage { get; set; } = "";

        /// <summary>
        /// This is the only nullable field in a turn; with default serializer options a null is
        /// written as JSON null rather than omitted.
        /// </summary>
        [JsonPropertyName("reasoning_content")]
        public string? ReasoningContent { get; set; }

        [JsonPropertyName("model")]
        public string Model { get; set; } = "";

        /// <summary>
        /// When the key is absent from the JSON, the token counts deserialize to 0.
        /// </summary>
        [JsonPropertyName("input_tokens")]
        public long InputTokens { get; set; }

        [JsonPropertyName("output_tokens")]
        public long OutputTokens { get; set; }

        [JsonPropertyName("cache_hit_tokens")]
        public long CacheHitTokens { get; set; }

        [JsonPropertyName("iterations")]
        public int Iterations { get; set; }

        [JsonPropertyName("ttfb_ms")]
        public long TtfbMs { get; set; }

        [JsonPropertyName("total_ms")]
        public long TotalMs { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a turn with no tool calls serializes as an empty array
        /// rather than null.
        /// </summary>
        [JsonPropertyName("tool_calls")]
        public List<ExperienceToolCallRecord> ToolCalls { get; set; } = new();

        [JsonPropertyName("timestamp")]
        public string Timestamp { get; set; } = "";
    }

    /// <summary>单次工具调用</summary>
    public class ExperienceToolCallRecord
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("elapsed_ms")]
        public long ElapsedMs { get; set; }

        [JsonPropertyName("success")]
        public bool Success { get; set; }
    }
}
