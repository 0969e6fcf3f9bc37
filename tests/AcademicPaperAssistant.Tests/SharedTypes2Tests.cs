using System.Text.Json;
using System.Text.Json.Serialization;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Infrastructure;
using Xunit;

namespace AcademicPaperAssistant.Tests;

public class SharedTypes2Tests
{
    [Fact]
    public void SavedParagraphAnalysis_KeepsEnhancedFieldsWhenReadBack()
    {
        // The options FormatPlanService.SaveAnalysis/LoadAnalysis use for analysis files.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };
        var saved = new List<ParagraphAnalysis>
        {
            new EnhancedParagraphAnalysis
            {
                ParagraphIndex = 3, Text = "目录", MappedStyleKey = "toc_title", Source = MappingSource.Heuristic,
                SectionContext = PaperSectionContext.TableOfContents, IsTocEntry = true, HasDrawing = true,
                ImageCaptionText = "图1", OriginalStyleId = "TOC1"
            }
        };

        var loaded = JsonSerializer.Deserialize<List<ParagraphAnalysis>>(JsonSerializer.Serialize(saved, options), options)!;

        var e = Assert.IsType<EnhancedParagraphAnalysis>(Assert.Single(loaded));
        Assert.Equal(PaperSectionContext.TableOfContents, e.SectionContext);
        Assert.True(e.IsTocEntry && e.HasDrawing);
        Assert.Equal(("图1", "TOC1", "toc_title", MappingSource.Heuristic, 3),
            (e.ImageCaptionText, e.OriginalStyleId, e.MappedStyleKey, e.Source, e.ParagraphIndex));
    }

    [Fact]
    public void AgentTuning_SavedToDataDirectoryAndReloaded()
    {
        var tuning = AgentTuningConfig.Instance;
        var (iterations, threshold) = (tuning.MaxIterations, tuning.CompactTokenThreshold);
        tuning.MaxIterations = 42;
        tuning.CompactTokenThreshold = 90_000;
        tuning.Save();

        Assert.True(File.Exists(Path.Combine(DataDirConfig.BaseDirectory, "agent_tuning.json")));
        var reloaded = AgentTuningConfig.Load();
        Assert.Equal(42, reloaded.MaxIterations);
        Assert.Equal(90_000, reloaded.CompactTokenThreshold);
        (tuning.MaxIterations, tuning.CompactTokenThreshold) = (iterations, threshold);
        tuning.Save();
    }
}
