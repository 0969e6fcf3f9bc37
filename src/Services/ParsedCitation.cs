/*
 * Holds what CitationParser.Parse extracts. All strings default to empty and Authors to an empty
 * list, so readers need no null checks.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Services;

public class ParsedCitation
{
    public string Raw { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public List<string> Authors { get; set; } = new();
    public string Year { get; set; } = string.Empty;
    public string Journal { get; set; } = string.Empty;
    public string Doi { get; set; } = string.Empty;
}
