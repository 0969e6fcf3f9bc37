/*
 * Defines the first-level item kind and converts it to and from the lowercase strings used for
 * storage. It also derives a kind from a KnowledgeType.
 */
namespace AcademicPaperAssistant.Models
{
    /// <summary>
    /// 知识条目的统一类别（第一层），独立于 KnowledgeType（第二层呈现标签）。
    /// </summary>
    public enum KnowledgeItemKind
    {
        /// <summary>
        /// Each member has an explicit number, so its integer value stays the same if members are
        /// reordered.
        /// </summary>
        Unknown = 0,
        Literature = 1,
        Note = 2,
        Excerpt = 3,
        Document = 4,
        Concept = 5,
    }

    public static class KnowledgeItemKindExtensions
    {
        /// <summary>
        /// Unknown maps to "", and Parse("") maps back to Unknown, so the string round trip holds
        /// for every member.
        /// </summary>
        public static string ToDbValue(this KnowledgeItemKind kind) => kind switch
        {
            KnowledgeItemKind.Literature => "literature",
            KnowledgeItemKind.Note => "note",
            KnowledgeItemKind.Excerpt => "excerpt",
            KnowledgeItemKind.Document => "document",
            KnowledgeItemKind.Concept => "concept",
            _ => ""
        };

        /// <summary>
        /// Null is treated as empty, and the input is trimmed and lowercased before matching.
        /// Example: " Literature " gives Literature, and any unrecognized text gives Unknown
        /// without throwing.
        /// </summary>
        public static KnowledgeItemKind Parse(string value) => (value ?? "").Trim().ToLowerInvariant() switch
        {
            "literature" => KnowledgeItemKind.Literature,
            "note" => KnowledgeItemKind.Note,
            "excerpt" => KnowledgeItemKind.Excerpt,
            "document" => KnowledgeItemKind.Document,
            "concept" => KnowledgeItemKind.Concept,
            _ => KnowledgeItemKind.Unknown,
        };

        /// <summary>
        /// Only Literature and Document keep their own kind. Every other KnowledgeType becomes
        /// Concept, so Note and Excerpt are never produced here.
        /// </summary>
        public static KnowledgeItemKind FromType(this KnowledgeType type) => type switch
        {
            KnowledgeType.Literature => KnowledgeItemKind.Literature,
            KnowledgeType.Document => KnowledgeItemKind.Document,
            _ => KnowledgeItemKind.Concept,
        };
    }
}
