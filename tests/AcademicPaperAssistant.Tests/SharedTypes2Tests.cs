/*
 * Checks that a saved paragraph-analysis list keeps its subclass through a file round trip. An
 * EnhancedParagraphAnalysis written by FormatPlanService.SaveAnalysis must come back from
 * LoadAnalysis as the same type, with every enhanced and base field intact.
 */
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Formatting;
using Xunit;

namespace AcademicPaperAssistant.Tests;

public class SharedTypes2Tests
{
    [Fact]
    public void SavedParagraphAnalysis_KeepsEnhancedFieldsWhenReadBack()
    {
        // The list is typed as the base class, so the round trip must restore the concrete type
        // and not just the base fields.
        var saved = new List<ParagraphAnalysis>
        {
            new EnhancedParagraphAnalysis
            {
                ParagraphIndex = 3, Text = "目录", MappedStyleKey = "toc_title", Source = MappingSource.Heuristic,
                SectionContext = PaperSectionContext.TableOfContents, IsTocEntry = true, HasDrawing = true,
                ImageCaptionText = "图1", OriginalStyleId = "TOC1"
            }
        };

        // The page saves the analysis with FormatPlanService.SaveAnalysis; the plan executor reads it back.
        var path = Path.Combine(Directory.CreateTempSubdirectory("ap-analysis-").FullName, "analysis.json");
        FormatPlanService.SaveAnalysis(saved, path);
        var loaded = FormatPlanService.LoadAnalysis(path);

        // IsType fails if the item comes back as a plain ParagraphAnalysis.
        var e = Assert.IsType<EnhancedParagraphAnalysis>(Assert.Single(loaded));
        Assert.Equal(PaperSectionContext.TableOfContents, e.SectionContext);
        Assert.True(e.IsTocEntry && e.HasDrawing);
        Assert.Equal(("图1", "TOC1", "toc_title", MappingSource.Heuristic, 3),
            (e.ImageCaptionText, e.OriginalStyleId, e.MappedStyleKey, e.Source, e.ParagraphIndex));
    }
}
