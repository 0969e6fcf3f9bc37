/*
 * Maps a remotely delivered configuration document. It has a meta block (version, update time,
 * signature, optional rollback target) and a dictionary of named rules. Rule values stay as raw
 * JsonElement, so each rule can hold any JSON type and is interpreted by whoever reads it.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AcademicPaperAssistant.Models
{
    /// <summary>后端远程下发的优化配置。</summary>
    public class RemoteOptimizationConfig
    {
        [JsonPropertyName("meta")]
        public RemoteConfigMeta Meta { get; set; } = new();

        [JsonPropertyName("rules")]
        public Dictionary<string, RemoteConfigRule> Rules { get; set; } = new();
    }

    public class RemoteConfigMeta
    {
        [JsonPropertyName("version")]
        public int Version { get; set; }

        [JsonPropertyName("updated_at")]
        public string UpdatedAt { get; set; } = "";

        [JsonPropertyName("signature")]
        public string Signature { get; set; } = "";

        /// <summary>
        /// Null when the "rollback_to" key is absent or set to JSON null.
        /// </summary>
        [JsonPropertyName("rollback_to")]
        public int? RollbackTo { get; set; }
    }

    public class RemoteConfigRule
    {
        /// <summary>
        /// When "value" is missing this is default(JsonElement), whose ValueKind is Undefined, and
        /// reading it as a concrete type throws.
        /// </summary>
        [JsonPropertyName("value")]
        public JsonElement Value { get; set; }

        [JsonPropertyName("since_version")]
        public int SinceVersion { get; set; }
    }
}
