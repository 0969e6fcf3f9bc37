/*
 * Structure rules for a paper: section list, body word-count range, title limits, order checking,
 * and ChapterStartsNewPage, which ResolveStyle uses for chapter and back-matter title page breaks.
 */
using System.Collections.Generic;

namespace AcademicPaperAssistant.Models
{
    public class PaperStructureSpec
    {
        public List<SectionDefinition> Sections { get; set; } = new();
        public int BodyWordCountMin { get; set; } = 30000;
        public int BodyWordCountMax { get; set; } = 50000;
        public bool ChapterStartsNewPage { get; set; } = true;
        public int TitleMaxLength { get; set; } = 30;
        public bool TitleAllowPunctuation { get; set; } = false;
        public bool ValidateSectionOrder { get; set; } = true;
    }
}
