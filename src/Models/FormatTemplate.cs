/*
 * Carries a format template's assets for serialization. These are an optional template .docx as
 * Base64 text, a map of named XML parts, and embedded .docx pieces for the cover and for the front
 * and back parts. The lists and the dictionary start empty rather than null, so they can be
 * enumerated without null checks.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models
{
    public sealed class FormatTemplateAssets
    {
        public string? TemplateFileName { get; set; }
        public string? TemplateDocxBase64 { get; set; }
        public Dictionary<string, string> XmlParts { get; set; } = new();
        public FormatEmbeddedDocxAsset? Cover { get; set; }
        public List<FormatEmbeddedDocxAsset> FrontParts { get; set; } = new();
        public List<FormatEmbeddedDocxAsset> BackParts { get; set; } = new();
    }

    public sealed class FormatEmbeddedDocxAsset
    {
        public string Id { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Role { get; set; } = "";
        /// <summary>
        /// Holds the whole file as Base64 text, which is about a third larger than the raw bytes.
        /// </summary>
        public string DocxBase64 { get; set; } = "";
    }
}
