/*
 * Drives longer writing workflows through the same AI fixture, configured in the constructor via
 * WritingTests.UseStandIn: Word humanizing by section, the text humanizer tool, publishing a
 * chosen topic on the blackboard, defense questions with answer scoring, and local plagiarism
 * checking. The Word test follows the page's order: extract paragraphs, group them into sections,
 * score, rewrite each section, map the rewrite back onto its paragraphs through TranslatedText,
 * then export. DataOf asserts success before serializing Data, so a failing tool reports its own
 * message.
 */
using System.Text.Json;
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Features;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>
/// Writing jobs through the ai-server stand-in: Word humanizing by section, text humanizer, topic hand-on,
/// defense questions and plagiarism check.
/// </summary>
public class WritingWaitingTests : IClassFixture<AiServerFixture>, IDisposable
{
    private readonly AiServerFixture _server;
    /// <summary>
    /// A separate temp-directory prefix from WritingTests, so the two classes never share output
    /// files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apa-writing2-").FullName;

    public WritingWaitingTests(AiServerFixture server)
    {
        _server = server;
        WritingTests.UseStandIn(server);
    }

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static JsonElement DataOf(Services.ServiceResult result)
    {
        Assert.True(result.Success, result.Message);
        // Serializing Data lets tests read the anonymous or typed result by property name.
        return JsonSerializer.SerializeToElement(result.Data);
    }

    [Fact]
    public async Task WordFile_IsSplitIntoSections_ScoredRewrittenAndExportedInPlace()
    {
        var source = WritingTests.MakeDocx(Path.Combine(_dir, "paper.docx"),
            ("Heading1", "1 引言"), (null, WritingTests.StockText), (null, "值得注意的是，现有方法难以处理夜间图像。"),
            ("Heading1", "2 方法"), (null, "首先，我们采集数据；其次，训练模型；最后，进行评估。"), (null, WritingTests.PlainText));

        // As AiHumanizerPage.ParseDoc_Click, StartHumanize_Click and ExportDoc_Click do.
        var paragraphs = AiHumanizerService.ExtractParagraphsOnly(source);
        var sections = await SectionHumanizerService.ExtractSectionsAsync(source, paragraphs);
        // Only body sections are rewritten; any section with IsBodyContent false is left out.
        var body = sections.Where(s => s.IsBodyContent).ToList();
        Assert.Equal(new[] { "1 引言", "2 方法" }, body.Select(s => s.Heading));
        // AnalyzeSections fills AiScore on each section in place; both sections contain stock
        // phrases, so both must score above zero.
        SectionHumanizerService.AnalyzeSections(body);
        Assert.All(body, s => Assert.True(s.AiScore > 0));

        foreach (var section in body)
        {
            var result = await SectionHumanizerService.HumanizeSectionAsync(section, HumanizeIntensity.Medium, HumanizeStyle.Academic);
            Assert.True(result.Success, result.ErrorMessage);
            // MapSectionToParagraphs returns one string per source paragraph, so mapped[i] pairs
            // with section.Paragraphs[i], whose ParagraphIndex points back into the flat paragraph
            // list.
            var mapped = SectionHumanizerService.MapSectionToParagraphs(result.HumanizedText, section.Paragraphs);
            for (int i = 0; i < section.Paragraphs.Count; i++)
                paragraphs[section.Paragraphs[i].ParagraphIndex].TranslatedText = mapped[i];
        }

        var output = Path.Combine(_dir, "paper-humanized.docx");
        await AiHumanizerService.ExportHumanizedDocumentAsync(source, output, paragraphs);
        using var doc = WordprocessingDocument.Open(output, false);
        var texts = doc.MainDocumentPart!.Document.Body!.Descendants<Paragraph>()
            .Select(p => string.Concat(p.Descendants<Text>().Select(t => t.Text))).ToList();
        Assert.Equal("1 引言", texts[0]);
        Assert.Equal("2 方法", texts[3]);
        // Positions line up because the document has no blank paragraphs; headings are not
        // rewritten, so their TranslatedText is empty and the original text is expected.
        for (int i = 0; i < texts.Count; i++)
            Assert.Equal(string.IsNullOrEmpty(paragraphs[i].TranslatedText) ? paragraphs[i].Text : paragraphs[i].TranslatedText, texts[i]);
        // The paragraph holding StockText must actually change, not just be copied through.
        Assert.NotEqual(paragraphs[1].Text, texts[1]);
    }

    [Fact]
    public async Task TextHumanizer_Tool_RewritesWithTheChosenTemplate_AndRefusesEmptyText()
    {
        var data = DataOf(await new AiHumanizerService().ExecuteAsync(new Dictionary<string, object>
        {
            ["text"] = WritingTests.StockText, ["intensity"] = "strong", ["style"] = "colloquial"
        }));
        // The score is taken on the input before rewriting, matching the 60-or-more bound in
        // WritingTests.
        Assert.True(data.GetProperty("originalAiScore").GetInt32() >= 60);
        var rewritten = data.GetProperty("humanizedText").GetString()!;
        // AutoFix ran before the AI call: the filler phrase never reached the model.
        Assert.DoesNotContain("值得注意的是", rewritten);
        Assert.Contains("深度学习", rewritten);

        // Whitespace-only text is refused as if it were empty.
        var empty = await new AiHumanizerService().ExecuteAsync(new Dictionary<string, object> { ["text"] = " " });
        Assert.False(empty.Success);
    }

    [Fact]
    public void ChosenTopic_IsPublishedOnTheBlackboard_ForLaterPages()
    {
        // SaveTopics_Click / TopicListPage publish the chosen topic; CitationSearchPage reads it back.
        BlackboardService.Instance.Publish("selected_topic", JsonSerializer.Serialize(new { title = "校园共享单车调度研究" }),
            publisher: "topic_selection", entryType: BlackboardEntryType.Result);
        var entry = BlackboardService.Instance.GetLatest("selected_topic")!;
        // Timestamp is compared against UtcNow, so it must be recorded in UTC and recently.
        Assert.True((DateTime.UtcNow - entry.Timestamp).TotalMinutes < 30);
        Assert.Equal("校园共享单车调度研究", JsonDocument.Parse(entry.Content).RootElement.GetProperty("title").GetString());
    }

    [Fact]
    public async Task Defense_QuestionsComeBackForAPaper_AndAnAnswerIsScored()
    {
        var service = new DefenseSimulationService();
        var questions = DataOf(await service.ExecuteAsync(new Dictionary<string, object>
        {
            ["paperContent"] = "摘要：本文研究校园共享单车的调度问题，提出基于需求预测的整数规划调度方法，实验表明调度成本下降两成。"
        }));
        var category = questions.GetProperty("categories")[0];
        Assert.False(string.IsNullOrWhiteSpace(category.GetProperty("name").GetString()));
        var question = category.GetProperty("questions")[0];
        Assert.False(string.IsNullOrWhiteSpace(question.GetProperty("question").GetString()));

        var evaluation = DataOf(await service.ExecuteAsync(new Dictionary<string, object>
        {
            ["action"] = "evaluate_answer", ["paperSummary"] = "共享单车调度", ["category"] = "研究方法",
            ["question"] = question.GetProperty("question").GetString()!, ["referenceAnswer"] = "需求预测加整数规划",
            ["studentAnswer"] = "我们先预测各站点需求，再用整数规划安排调度车辆的路线。"
        }));
        // The evaluation arrives as a JSON string inside Data and has to be parsed a second time.
        var verdict = JsonDocument.Parse(evaluation.GetProperty("evaluation").GetString()!).RootElement;
        Assert.InRange(verdict.GetProperty("score").GetDouble(), 0, 10);

        // Evaluating without a studentAnswer, paper summary or reference must fail.
        var unanswered = await service.ExecuteAsync(new Dictionary<string, object> { ["action"] = "evaluate_answer", ["question"] = "为什么？" });
        Assert.False(unanswered.Success);
    }

    [Fact]
    public async Task PlagiarismCheck_FlagsNearIdenticalParagraphs_AndPassesDistinctOnes()
    {
        const string a = "共享单车在校园内的分布极不均衡。早高峰时宿舍区车辆堆积，教学区却无车可用。人工调度依赖管理员经验，响应很慢。本文据此提出基于需求预测的调度方法。";
        // Differs from a by only a few characters per sentence, so the pair should be flagged high
        // risk.
        const string b = "共享单车在校园里的分布极不均衡。早高峰时宿舍区车辆堆积，教学区却无车可用。人工调度依赖管理员的经验，响应很慢。本文据此提出基于需求预测的调度方法。";
        const string c = "实验数据来自某高校两个学期的订单记录。我们按半小时粒度统计各站点的借还量。预测模型采用梯度提升树，并与历史均值法比较。调度成本以车辆行驶里程计算。";

        // The two paragraphs are joined with a newline so the check compares them as separate
        // segments; local mode compares within the given content.
        var copied = DataOf(await new PlagiarismCheckService().ExecuteAsync(new Dictionary<string, object> { ["content"] = a + "\n" + b, ["mode"] = "local" }));
        Assert.Equal(1, copied.GetProperty("highRiskSegments").GetInt32());
        Assert.Equal("高风险", copied.GetProperty("internalCheck")[0].GetProperty("RiskLevel").GetString());
        // With a high-risk segment present, aiVerdict is a string; with none, it comes back as
        // JSON null.
        Assert.Equal(JsonValueKind.String, copied.GetProperty("aiVerdict").ValueKind);

        var distinct = DataOf(await new PlagiarismCheckService().ExecuteAsync(new Dictionary<string, object> { ["content"] = a + "\n" + c, ["mode"] = "local" }));
        Assert.Equal(0, distinct.GetProperty("highRiskSegments").GetInt32());
        Assert.Equal(0, distinct.GetProperty("estimatedDuplicateRate").GetDouble());
        Assert.Equal(JsonValueKind.Null, distinct.GetProperty("aiVerdict").ValueKind);
    }
}
