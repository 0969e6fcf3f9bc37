/*
 * Checks tool parameter schemas against a small subset of JSON Schema rules and removes tools
 * whose schema fails, returning one message per removed tool. Each schema is serialized to a
 * JsonElement and walked recursively. The walk stops at the first problem and reports it with a
 * path rooted at $.
 */
using System.Collections.Generic;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI.Models;

namespace AcademicPaperAssistant.Services.Agent
{
    public static class ToolSchemaValidator
    {
        private static readonly HashSet<string> AllowedTypes = new(System.StringComparer.OrdinalIgnoreCase)
        {
            "object", "array", "string", "number", "integer", "boolean", "null"
        };

        public static IReadOnlyList<string> ValidateAndFilter(List<ToolDefinition> tools)
        {
            var issues = new List<string>();
            // Walking from the end keeps RemoveAt from shifting entries not yet visited. As a
            // result, issues come out in reverse list order.
            for (int i = tools.Count - 1; i >= 0; i--)
            {
                var t = tools[i];
                var issue = Validate(t.Function.Parameters);
                if (issue != null)
                {
                    issues.Add($"{(string.IsNullOrWhiteSpace(t.Function.Name) ? "(unnamed)" : t.Function.Name)}: {issue}");
                    tools.RemoveAt(i);
                }
            }
            return issues;
        }

        /// <summary>
        /// Returns null when the schema is valid, otherwise a message. Null parameters are checked
        /// as {"type":"object"} and therefore pass, and serialization exceptions become messages
        /// instead of propagating.
        /// </summary>
        public static string? Validate(object? parameters)
        {
            try
            {
                var el = JsonSerializer.SerializeToElement(parameters ?? new { type = "object" });
                return ValidateSchema(el, "$");
            }
            catch (System.Exception ex) { return "schema 无法序列化: " + ex.Message; }
        }

        /// <summary>
        /// Unknown keywords are ignored, and type is optional but must be an allowed name when
        /// present. Properties are checked whatever the type. Items is accepted only with type
        /// "array", and an array must have items. For example, {"type":"array"} under a property
        /// named tags fails at $.properties.tags.
        /// </summary>
        private static string? ValidateSchema(JsonElement schema, string path)
        {
            if (schema.ValueKind != JsonValueKind.Object) return $"{path} 必须是对象";

            string? type = null;
            if (schema.TryGetProperty("type", out var typeEl))
            {
                if (typeEl.ValueKind != JsonValueKind.String) return $"{path}.type 必须是字符串";
                type = typeEl.GetString();
                if (string.IsNullOrWhiteSpace(type) || !AllowedTypes.Contains(type)) return $"{path}.type 非法: {type}";
            }

            if (schema.TryGetProperty("properties", out var props))
            {
                if (props.ValueKind != JsonValueKind.Object) return $"{path}.properties 必须是对象";
                foreach (var prop in props.EnumerateObject())
                {
                    var err = ValidateSchema(prop.Value, $"{path}.properties.{prop.Name}");
                    if (err != null) return err;
                }
            }

            if (schema.TryGetProperty("items", out var items))
            {
                if (type != "array") return $"{path}.items 只能用于 type=array";
                var err = ValidateSchema(items, $"{path}.items");
                if (err != null) return err;
            }
            else if (type == "array") return $"{path} 是 array 但缺少 items";

            if (schema.TryGetProperty("required", out var required))
            {
                if (required.ValueKind != JsonValueKind.Array) return $"{path}.required 必须是数组";
                // Required names are only checked to be strings, not matched against properties.
                foreach (var item in required.EnumerateArray())
                    if (item.ValueKind != JsonValueKind.String) return $"{path}.required 只能包含字符串";
            }

            return null;
        }
    }
}
