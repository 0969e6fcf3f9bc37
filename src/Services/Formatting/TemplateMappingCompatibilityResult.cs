/*
 * Holds counts and name lists for comparing a template's styles and regions with a document's
 * paragraphs, with no logic of its own. Every property is settable and each list starts empty, so
 * callers can add entries without null checks.
 */
namespace AcademicPaperAssistant.Services.Formatting;

public sealed class TemplateMappingCompatibilityResult
{
    public int TotalParagraphs { get; set; }
    public int StyleMatched { get; set; }
    public int StyleMissing { get; set; }
    public int StyleUnmapped { get; set; }
    public int SectionMatched { get; set; }
    public int SectionMissing { get; set; }
    public bool TemplateHasRegions { get; set; }
    public List<string> MissingTemplateStyles { get; set; } = new();
    public List<string> UnusedTemplateStyles { get; set; } = new();
    public List<string> MissingTemplateRegions { get; set; } = new();
    public List<string> UnusedTemplateRegions { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
