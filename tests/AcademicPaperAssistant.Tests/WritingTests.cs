/*
 * Tests the writing features against a local AI server supplied by the shared class fixture.
 * Covered here are stock-phrase and sentence-rhythm scoring with auto-fix, stage-based whole-paper
 * review exported as Word comments, a prompt template that keeps its thinking setting, the topic
 * tool's argument handling, and project storage. xUnit builds a new instance for each test, so
 * every test gets its own temp directory, removed in Dispose. Tests that rely on the default
 * provider must call UseStandIn before they build their services.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Services;
using System.Text.Json;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Writing jobs: AI-trace scoring, thesis review by stage with Word comments, project storage.</summary>
public class WritingTests : IClassFixture<AiServerFixture>, IDisposable
{
    /// <summary>
    /// One fixture instance is shared by every test in the class and provides the server's base
    /// URL.
    /// </summary>
    private readonly AiServerFixture _server;
    /// <summary>
    /// Created when the instance is built; holds the .docx files and YAML templates that a single
    /// test writes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apa-writing-").FullName;

    /// <summary>
    /// The first test expects this text to score at least 60, to report the 套话开头 and 首先其次最后
    /// findings, and to lose three phrases to AutoFix.
    /// </summary>
    internal const string StockText =
        "随着人工智能技术的快速发展，深度学习在图像识别领域发挥着重要作用。值得注意的是，该方法具有重要的理论意义和实践价值。" +
        "首先，我们构建了数据集；其次，设计了网络结构；最后，进行了深入的研究。综上所述，本研究为后续工作奠定了坚实的基础。";

    /// <summary>
    /// Written without stock phrases; the tests expect no findings and no fixes for it.
    /// </summary>
    internal const string PlainText =
        "我们在三个公开数据集上训练了一个卷积网络。最小的数据集只有两千张图，训练二十分钟就收敛了。" +
        "最大的那个花了整整两天，显存还不够，只好把批大小减半。结果比基线高了1.8个百分点，但在夜间图像上反而更差。原因还没查清。";

    public WritingTests(AiServerFixture server) => _server = server;

    public void Dispose()
    {
        // Only IOException is ignored, so a directory that cannot be removed does not fail the
        // run; other exceptions still surface.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>Custom API mode with the ai-server stand-in as the default provider, as a signed-out user would set it up.</summary>
    internal static void UseStandIn(AiServerFixture server)
    {
        // The settings are written only when they are not already in custom mode, so repeated
        // calls do not save each time.
        var settings = ApiSettings.Load();
        if (!settings.IsCustomMode)
        {
            settings.KeySource = ApiSettings.ModeCustom;
            settings.Save();
        }
        // asDefault makes this provider the one that services built without an explicit provider
        // use; the 2048-token context is set here.
        AiProviderFactory.Register(new OpenAiProvider(new ProviderConfig
        {
            Id = "custom-1", DisplayName = "本机服务", BaseUrl = server.Open.BaseUrl,
            SelectedModel = AiServerFixture.Model, Protocol = ApiProtocolType.OpenAiChat, MaxContextTokens = 2048,
        }), asDefault: true);
    }

    /// <summary>
    /// Each tuple becomes one paragraph holding one run. Empty text still yields a paragraph, which
    /// keeps Word paragraph positions aligned with the lines array.
    /// </summary>
    internal static string MakeDocx(string path, params (string? Style, string Text)[] paragraphs)
    {
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var body = new Body();
        foreach (var (style, text) in paragraphs)
        {
            var p = new Paragraph(new Run(new Text(text)));
            // Paragraph properties go first because the OOXML schema requires them before the
            // runs.
            if (style != null) p.PrependChild(new ParagraphProperties(new ParagraphStyleId { Val = style }));
            body.AppendChild(p);
        }
        // The package is saved when the using declaration disposes it, on return.
        doc.AddMainDocumentPart().Document = new Document(body);
        return path;
    }

    [Fact]
    public void StockPhrases_ScoreHigherThanPlainText_AndAutoFixRemovesThem()
    {
        var stock = AiPatternAnalyzer.Analyze(StockText);
        var plain = AiPatternAnalyzer.Analyze(PlainText);

        Assert.True(stock.Score > plain.Score, $"stock {stock.Score} vs plain {plain.Score}");
        Assert.True(stock.Score >= 60);
        // Checks the colour the analyzer returns for this score.
        Assert.Equal("#E74C3C", AiPatternAnalyzer.GetScoreColor(stock.Score));
        Assert.Contains(stock.Findings, f => f.PatternName == "套话开头");
        Assert.Contains(stock.Findings, f => f.PatternName == "首先其次最后");
        Assert.Empty(plain.Findings);
        Assert.Contains("套话开头", AiPatternAnalyzer.BuildPromptInjection(stock));
        // When there are no findings the injection is an empty string, not a heading with no
        // entries.
        Assert.Equal("", AiPatternAnalyzer.BuildPromptInjection(plain));

        var fixedText = AiPatternAnalyzer.AutoFix(StockText);
        Assert.DoesNotContain("值得注意的是", fixedText.Text);
        Assert.DoesNotContain("综上所述", fixedText.Text);
        Assert.DoesNotContain("深入的研究", fixedText.Text);
        // One fix for each of the three removed phrases.
        Assert.Equal(3, fixedText.Fixes.Count);
        Assert.True(AiPatternAnalyzer.Analyze(fixedText.Text).TotalMatches < stock.TotalMatches);
        // Facts and plain sentences stay as they are.
        Assert.Contains("深度学习在图像识别领域", fixedText.Text);
        Assert.Empty(AiPatternAnalyzer.AutoFix(PlainText).Fixes);
    }

    [Fact]
    public void UniformSentences_RaiseTheScore_OnlyWithThreeOrMoreSentences()
    {
        // Same words, no stock phrase: even sentence lengths read as machine rhythm.
        var even = AiPatternAnalyzer.Analyze("模型在测试集上表现稳定。数据经过清洗后再训练。参数设置参考已有工作。结果与预期基本一致。");
        var varied = AiPatternAnalyzer.Analyze("模型稳定。数据先清洗，去掉重复和明显标错的样本之后再训练，前后花了一周。参数照搬。结果嘛，差不多。");
        // A zero pattern score shows that the score difference below comes only from sentence
        // uniformity.
        Assert.Equal(0, even.PatternScore);
        Assert.True(even.UniformityScore > varied.UniformityScore);
        Assert.True(even.Score > varied.Score);

        // With only two sentences, uniformity is not scored, so even identical rhythm gives a
        // total of zero.
        var two = AiPatternAnalyzer.Analyze("模型在测试集上表现稳定。数据经过清洗后再训练。");
        Assert.Equal(2, two.SentenceCount);
        Assert.Equal(0, two.Score);
    }

    [Fact]
    public async Task ThesisReview_ReturnsIssuesForTheChosenStage_AndExportsThemAsWordComments()
    {
        UseStandIn(_server);
        // The blank paragraph at Word index 1 checks that the review and the export keep the two
        // indexes apart.
        var lines = new (string? Style, string Text)[]
        {
            ("Heading1", "1 引言"), (null, ""), (null, "本文研究校园共享单车的调度问题。"), (null, "现有调度依赖人工经验，效率较低。"),
            ("Heading1", "2 方法"), (null, "我们用历史订单训练需求预测模型。"), (null, "调度方案由整数规划求解。"),
            ("Heading1", "3 结论"), (null, "实验表明调度成本下降了两成。"),
        };
        var source = MakeDocx(Path.Combine(_dir, "thesis.docx"), lines);
        // As PaperParser reads a .docx: blank paragraphs are skipped but keep their Word index.
        var paragraphs = lines.Select((l, i) => (l, i)).Where(x => x.l.Text.Length > 0)
            .Select((x, n) => new ParagraphInfo { Index = n, Text = x.l.Text, WordDocumentIndex = x.i, PageNumber = 1 + n / 4 })
            .ToList();

        // The reviewer name passed here must appear later as the Word comment author.
        var review = await new WholePaperReviewService().ReviewAsync(paragraphs, null!, ReviewStage.FinalDraft, "王老师", new ReviewOptions());

        // The server's answer produces exactly one review item.
        var issue = Assert.Single(review.ReviewItems);
        Assert.True(issue.HasIssues);
        Assert.False(string.IsNullOrWhiteSpace(review.OverallComment));
        // The final-draft template was used: the answer is built from its request.
        Assert.Contains("终稿评审", issue.Comment);
        Assert.InRange(issue.ParagraphIndex, 0, paragraphs.Count - 1);
        Assert.Equal(paragraphs[issue.ParagraphIndex].PageNumber, issue.PageNumber);
        // EndsWith allows OriginalText to carry a prefix before the paragraph text.
        Assert.EndsWith(paragraphs[issue.ParagraphIndex].Text, issue.OriginalText);

        var output = Path.Combine(_dir, "thesis-reviewed.docx");
        // Export returns the number of comments it wrote.
        Assert.Equal(1, ReviewCommentExporter.Export(source, output, paragraphs, review.ReviewItems, "王老师"));
        using var doc = WordprocessingDocument.Open(output, false);
        var comment = Assert.Single(doc.MainDocumentPart!.WordprocessingCommentsPart!.Comments.Elements<Comment>());
        Assert.Equal("王老师", comment.Author?.Value);
        // Body paragraphs are counted including the blank one, so a match proves the export used
        // WordDocumentIndex rather than Index.
        var commented = doc.MainDocumentPart.Document.Body!.Elements<Paragraph>().ElementAt(paragraphs[issue.ParagraphIndex].WordDocumentIndex);
        Assert.Equal(comment.Id?.Value, commented.Elements<CommentRangeStart>().Single().Id?.Value);
        // Anchoring the comment must leave the paragraph's text unchanged.
        Assert.Equal(paragraphs[issue.ParagraphIndex].Text, string.Concat(commented.Descendants<Text>().Select(t => t.Text)));
    }

    [Fact]
    public async Task PromptTemplate_WithItsOwnThinkingSetting_KeepsIt_WhenTheFeatureFallsBackToChat()
    {
        // A feature that needs vision, on a service that can think but not see: its policy falls back to chat's.
        File.WriteAllText(Path.Combine(_dir, "outline.yaml"),
            "name: outline\nfeature: image_understand\nthinking: enabled\nmessages:\n  - role: user\n    content: 为{{topic}}列出论文大纲\n");
        // Thinking is enabled and no vision support is set, which forces the template's feature
        // onto the chat fallback.
        var provider = new OpenAiProvider(new ProviderConfig
        {
            Id = "custom-1", DisplayName = "本机服务", BaseUrl = _server.Open.BaseUrl, SelectedModel = AiServerFixture.Model,
            Protocol = ApiProtocolType.OpenAiChat, MaxContextTokens = 2048, SupportsThinking = true,
        });

        // The loader reads outline.yaml from the test directory and fills {{topic}} from the
        // dictionary.
        var response = await new Services.Prompt.PromptService(provider, new Services.Prompt.PromptLoader(_dir))
            .ExecuteAsync("outline", new Dictionary<string, string> { ["topic"] = "共享单车调度" });
        Assert.True(response.Success, response.ErrorMessage);
        // Non-empty reasoning shows that the template's thinking setting survived the fallback.
        Assert.False(string.IsNullOrEmpty(response.ReasoningContent));
    }

    [Fact]
    public async Task TopicTool_ReadsTheToolArguments_AndReturnsTopicsThePageCanRead()
    {
        UseStandIn(_server);
        // FeatureServiceExecutor hands the tool arguments over as one dictionary.
        var result = await new AiTopicSelectionService().ExecuteAsync(new Dictionary<string, object>
        {
            ["researchField"] = "校园共享单车调度", ["degree"] = "硕士"
        });
        Assert.True(result.Success, result.Message);
        // Data is read by property name through JSON, so the test does not depend on its CLR type.
        var data = JsonSerializer.SerializeToElement(result.Data);
        Assert.Equal("校园共享单车调度", data.GetProperty("researchField").GetString());
        // Parsed as TopicSelectionPage.ParseStreamingResponse does.
        var topics = JsonSerializer.Deserialize<List<TopicItem>>(data.GetProperty("topics").GetRawText(),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var topic = Assert.Single(topics);
        Assert.False(string.IsNullOrWhiteSpace(topic.Title));
        Assert.Contains("校园共享单车调度", topic.Description);

        // Without researchField the service reports failure rather than calling the model.
        var missing = await new AiTopicSelectionService().ExecuteAsync(new Dictionary<string, object> { ["keywords"] = "调度" });
        Assert.False(missing.Success);
    }

    [Fact]
    public async Task PaperProjects_AndTheirMemories_RoundTripThroughTheDatabase()
    {
        // A fresh id keeps this row apart from other data in the shared database.
        var id = Guid.NewGuid().ToString("N");
        await ProjectManager.SaveProjectAsync(new PaperProject { Id = id, Title = "共享单车调度", Discipline = "管理科学", TotalProgress = 40 });
        await ProjectManager.AddMemoryAsync(id, "user", "选题已确定");
        await ProjectManager.AddMemoryAsync(id, "assistant", "大纲已生成");

        var project = Assert.Single(await ProjectManager.GetAllProjectsAsync(), p => p.Id == id);
        Assert.Equal("共享单车调度", project.Title);
        Assert.Equal(40, project.TotalProgress);
        // Context comes back as "role: content" strings in the order the memories were added.
        Assert.Equal(new[] { "user: 选题已确定", "assistant: 大纲已生成" }, await ProjectManager.GetContextAsync(id));

        // Deleting the project also removes its memories, as the empty context below shows.
        await ProjectManager.DeleteProjectAsync(id);
        Assert.Null(await ProjectManager.GetProjectByIdAsync(id));
        Assert.Empty(await ProjectManager.GetContextAsync(id));
    }
}
