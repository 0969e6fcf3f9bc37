/*
 * Builds small .docx files with the Open XML SDK and runs the formatting features over them. The
 * features covered are template-driven format plans, heading renumbering, rule validation,
 * structure checks, JSON template round trips and missing-font detection. Each WordFormatTests
 * instance owns a unique temp folder, which Dispose deletes. WordFormatAnalysisTests borrows
 * instances of it only as a document factory, through using. The analysis tests share one AI
 * server fixture and point the services at it before calling analysis, then assert the mappings
 * and the exported documents.
 */
using AcademicPaperAssistant.Models;
using AcademicPaperAssistant.Models.Formatting;
using AcademicPaperAssistant.Services;
using AcademicPaperAssistant.Services.AI;
using AcademicPaperAssistant.Services.Agent.Interaction;
using AcademicPaperAssistant.Services.Features;
using AcademicPaperAssistant.Services.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Xunit;

namespace AcademicPaperAssistant.Tests;

/// <summary>Word formatting jobs on .docx files the tests build.</summary>
public class WordFormatTests : IDisposable
{
    /// <summary>
    /// The GUID per instance keeps the test class and the factory instances borrowed by the
    /// analysis tests from writing into the same folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "apa-wordformat-" + Guid.NewGuid().ToString("N"));

    public WordFormatTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        // Errors are swallowed so that a failed cleanup never turns a passing test into a failing
        // one.
        try { Directory.Delete(_dir, true); } catch { }
    }

    // ─── .docx builders ───────────────────────────────────────────

    private static Style ParaStyle(string id, string name, string? eastAsia = null, int? halfPoints = null, bool bold = false, JustificationValues? jc = null)
    {
        // Chinese text uses the East Asian font and Latin text uses Times New Roman. The size is
        // in half-points, so 21 means 10.5pt and 32 means 16pt.
        var rPr = new StyleRunProperties();
        if (eastAsia != null) rPr.Append(new RunFonts { EastAsia = eastAsia, Ascii = "Times New Roman", HighAnsi = "Times New Roman" });
        if (bold) rPr.Append(new Bold());
        if (halfPoints != null) rPr.Append(new FontSize { Val = halfPoints.ToString() });
        var style = new Style(new StyleName { Val = name }) { Type = StyleValues.Paragraph, StyleId = id };
        // Paragraph properties are appended before run properties, following the schema order of a
        // style element.
        if (jc != null) style.Append(new StyleParagraphProperties(new Justification { Val = jc.Value }));
        style.Append(rPr);
        return style;
    }

    /// <summary>A document whose paragraphs are (styleId or null, text) pairs.</summary>
    private string MakeDocx(string name, IEnumerable<(string? Style, string Text)> paragraphs, params Style[] styles)
    {
        var path = Path.Combine(_dir, name);
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new Body();
        foreach (var (style, text) in paragraphs)
        {
            var p = new Paragraph();
            if (style != null) p.Append(new ParagraphProperties(new ParagraphStyleId { Val = style }));
            // Preserve keeps leading and trailing spaces in the text from being dropped when the
            // file is read.
            p.Append(new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve }));
            body.Append(p);
        }
        // The section properties form the body's last child, which is where a document's final
        // section settings belong. Sizes and margins are in twentieths of a point.
        body.Append(new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 1701, Bottom = 1417, Left = 1701, Right = 1417, Header = 851, Footer = 992 }));
        main.Document = new Document(body);
        var stylesPart = main.AddNewPart<StyleDefinitionsPart>();
        // The styles are deep-cloned because an Open XML element can have only one parent, and the
        // PaperStyles array is reused across many documents.
        stylesPart.Styles = new Styles(styles.Select(s => (Style)s.CloneNode(true)));
        main.Document.Save();
        return path;
    }

    /// <summary>
    /// Sizes in half-points: Normal is 10.5pt, Heading1 14pt and Heading2 12pt.
    /// </summary>
    private static readonly Style[] PaperStyles =
    {
        ParaStyle("Normal", "Normal", "宋体", 21),
        ParaStyle("Heading1", "heading 1", "宋体", 28),
        ParaStyle("Heading2", "heading 2", "宋体", 24),
    };

    /// <summary>
    /// Two chapters, each with Heading2 children, sit between an abstract heading and a references
    /// heading; several tests look paragraphs up by these exact texts.
    /// </summary>
    internal string MakePaper(string name = "paper.docx") => MakeDocx(name, new (string?, string)[]
    {
        ("Heading1", "摘要"),
        (null, "本文研究了论文排版的自动化方法。"),
        ("Heading1", "1 引言"),
        (null, "论文格式要求繁多，人工排版容易出错。"),
        ("Heading2", "研究背景"),
        (null, "学位论文的格式由学校规定。"),
        ("Heading2", "研究内容"),
        (null, "本文实现模板驱动的排版。"),
        ("Heading1", "相关工作"),
        (null, "已有工作主要依赖人工。"),
        ("Heading2", "模板方法"),
        (null, "模板方法从样板文档提取样式。"),
        ("Heading1", "参考文献"),
        (null, "[1] 张三. 论文排版[J]. 计算机学报, 2020."),
    }, PaperStyles);

    /// <summary>A thesis with a cover title, both abstracts (no English title), a keyword line and a table of decimals set in Arial 10pt.</summary>
    internal string MakeThesis()
    {
        var path = MakeDocx("thesis.docx", new (string?, string)[]
        {
            (null, "基于模板的论文自动排版方法研究"),
            ("Heading1", "摘要"),
            (null, "本文研究论文排版。"),
            (null, "关键词：排版；模板"),
            ("Heading1", "Abstract"),
            (null, "This thesis studies automatic formatting."),
            ("Heading1", "1 引言"),
            (null, "各方法的精度见下表。"),
            ("Heading1", "参考文献"),
            (null, "[1] 张三. 论文排版[J]. 计算机学报, 2020."),
        }, PaperStyles);
        // The file is reopened for writing to add a table, which MakeDocx cannot build.
        using var doc = WordprocessingDocument.Open(path, true);
        // Each cell sets Arial in all three font slots at size 20 half-points, that is 10pt, as
        // direct run formatting.
        var cell = (string text) => new TableCell(new Paragraph(new Run(
            new RunProperties(new RunFonts { Ascii = "Arial", HighAnsi = "Arial", EastAsia = "Arial" }, new FontSize { Val = "20" }), new Text(text))));
        // ElementAt counts body paragraphs from zero: cover title 0, 摘要 1 and so on. Index 7 is
        // 各方法的精度见下表。, so the table follows the sentence that introduces it.
        doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ElementAt(7).InsertAfterSelf(new Table(
            new TableRow(cell("方法"), cell("精度")), new TableRow(cell("A"), cell("0.91")), new TableRow(cell("B"), cell("0.88"))));
        return path;
    }

    internal static List<Paragraph> Paragraphs(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        // Cloning detaches the paragraphs from the package, so they stay usable after the using
        // block closes the file.
        return doc.MainDocumentPart!.Document.Body!.Descendants<Paragraph>().Select(p => (Paragraph)p.CloneNode(true)).ToList();
    }

    /// <summary>
    /// Joins every Text descendant, so a paragraph split across several runs still compares as one
    /// string.
    /// </summary>
    internal static string TextOf(Paragraph p) => string.Concat(p.Descendants<Text>().Select(t => t.Text));

    /// <summary>
    /// Callers pass only paragraphs found by their text, so the paragraph has a run and First does
    /// not throw.
    /// </summary>
    private static RunProperties? FirstRunProps(Paragraph p) => p.Descendants<Run>().First().RunProperties;

    // ─── template-driven formatting (format plan) ─────────────────

    /// <summary>Inspect a .docx template, plan, validate and execute, as the page and the format_* tools do.</summary>
    private async Task<string> RunPlanAsync(string templatePath, string paperPath, params string[] operations)
    {
        // Each call works in its own subfolder, so a profile, plan or output from an earlier call
        // in the same test cannot be picked up.
        var work = Path.Combine(_dir, "plan-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);
        var profilePath = Path.Combine(work, "profile.json");
        var planPath = Path.Combine(work, "plan.json");
        var outputPath = Path.Combine(work, "out.docx");
        // Steps run in this order: inspect the template into a profile and save it. Then create a
        // plan that records the paper, output and profile paths, check that it is valid and has no
        // blockers, and save it. Execution reads both files back from disk.
        var profile = FormatTemplateInspector.Inspect(templatePath);
        FormatPlanService.SaveProfile(profile, profilePath);
        var plan = FormatPlanService.Create(profile, paperPath, outputPath, profilePath, operations);
        Assert.True(FormatPlanService.ValidatePlan(plan, profile).IsValid);
        Assert.Empty(FormatPlanExecutor.GetExecutionBlockers(plan, profile));
        FormatPlanService.SavePlan(plan, planPath);
        bool confirmed = false;
        // The confirm callback records that the executor asked; the refusal test shows that a
        // false answer stops it.
        await FormatPlanExecutor.ExecuteAsync(planPath, profilePath, paperPath, outputPath, null,
            confirmAsync: _ => { confirmed = true; return Task.FromResult(true); });
        Assert.True(confirmed);
        return outputPath;
    }

    /// <summary>
    /// Every font and size differs from PaperStyles, so a value read from the output shows whether
    /// it came from the template. Heading1 is 16pt, bold and centered.
    /// </summary>
    private string MakeTemplate() => MakeDocx("template.docx", new (string?, string)[]
    {
        ("Heading1", "第一章 绪论"),
        (null, "正文示例。"),
    },
        ParaStyle("Normal", "Normal", "仿宋", 24),
        ParaStyle("Heading1", "heading 1", "黑体", 32, bold: true, jc: JustificationValues.Center),
        ParaStyle("Heading2", "heading 2", "楷体", 28, bold: true));

    [Fact]
    public async Task PlanFromDocxTemplate_AppliesHeadingAndBodyStyles()
    {
        // The paper's own Heading1 has 宋体 at 14pt and no justification, so each heading assert
        // below passes only if the template's values were applied.
        var output = await RunPlanAsync(MakeTemplate(), MakePaper(), "apply_styles", "apply_page_layout");

        var paragraphs = Paragraphs(output);
        var heading = paragraphs.First(p => TextOf(p) == "1 引言");
        var headingRun = FirstRunProps(heading)!;
        Assert.Equal("黑体", headingRun.RunFonts?.EastAsia?.Value);
        Assert.Equal("32", headingRun.FontSize?.Val?.Value);
        Assert.Equal(JustificationValues.Center, heading.ParagraphProperties?.Justification?.Val?.Value);

        var body = paragraphs.First(p => TextOf(p).StartsWith("论文格式要求"));
        Assert.Equal("仿宋", FirstRunProps(body)!.RunFonts?.EastAsia?.Value);
        Assert.Equal("24", FirstRunProps(body)!.FontSize?.Val?.Value);

        var sub = paragraphs.First(p => TextOf(p) == "研究背景");
        Assert.Equal("楷体", FirstRunProps(sub)!.RunFonts?.EastAsia?.Value);
    }

    [Fact]
    public async Task PlanWithBuildToc_InsertsTocField()
    {
        var output = await RunPlanAsync(MakeTemplate(), MakePaper(), "apply_styles", "build_toc");

        using var doc = WordprocessingDocument.Open(output, false);
        // Field codes are trimmed because the instruction text usually carries a leading space.
        var codes = doc.MainDocumentPart!.Document.Body!.Descendants<FieldCode>().Select(f => f.Text.Trim()).ToList();
        Assert.Contains(codes, c => c.StartsWith("TOC", StringComparison.OrdinalIgnoreCase));
    }

    [Fact]
    public async Task PlanExecution_RefusedWhenNotConfirmedOrInputChanged()
    {
        var template = MakeTemplate();
        var paper = MakePaper();
        var work = Path.Combine(_dir, "refuse");
        Directory.CreateDirectory(work);
        var profilePath = Path.Combine(work, "profile.json");
        var planPath = Path.Combine(work, "plan.json");
        var output = Path.Combine(work, "out.docx");
        var profile = FormatTemplateInspector.Inspect(template);
        FormatPlanService.SaveProfile(profile, profilePath);
        // The plan is saved without validation, since only the executor's refusals are under test
        // here.
        FormatPlanService.SavePlan(FormatPlanService.Create(profile, paper, output, profilePath, new[] { "apply_styles" }), planPath);

        // With confirmation denied, execution must throw and must not create the output file.
        await Assert.ThrowsAnyAsync<Exception>(() => FormatPlanExecutor.ExecuteAsync(planPath, profilePath, paper, output, null,
            confirmAsync: _ => Task.FromResult(false)));
        Assert.False(File.Exists(output));

        // The paper changes after planning: the fingerprint no longer matches.
        using (var doc = WordprocessingDocument.Open(paper, true))
        {
            doc.MainDocumentPart!.Document.Body!.PrependChild(new Paragraph(new Run(new Text("新增"))));
            // The explicit Save writes the change to disk before the executor fingerprints the
            // file.
            doc.MainDocumentPart.Document.Save();
        }
        await Assert.ThrowsAnyAsync<Exception>(() => FormatPlanExecutor.ExecuteAsync(planPath, profilePath, paper, output, null,
            confirmAsync: _ => Task.FromResult(true)));
        Assert.False(File.Exists(output));
    }

    // ─── heading renumbering ──────────────────────────────────────

    [Fact]
    public async Task BatchNumbering_NumbersHeadingsAndSkipsAbstractAndReferences()
    {
        var paper = MakePaper();
        var output = Path.Combine(_dir, "numbered.docx");
        // There is one pattern per heading level, five levels; empty strings leave levels 3 to 5
        // unnumbered. {cn} becomes a Chinese numeral and {p}.{n} joins the parent and own
        // counters, so the first Heading2 under chapter one becomes 1.1 研究背景.
        var result = await new BatchNumberingService().ExecuteAsync(new Dictionary<string, object>
        {
            ["sourcePath"] = paper,
            ["outputPath"] = output,
            ["templates"] = new[] { "第{cn}章", "{p}.{n}", "", "", "" },
        });
        Assert.True(result.Success, result.Message);

        // Headings are the paragraphs with a style id, since MakePaper leaves body text unstyled.
        // 摘要 and 参考文献 keep their text and take no number, so 相关工作 becomes 第二章.
        var headings = Paragraphs(output).Where(p => p.ParagraphProperties?.ParagraphStyleId != null).Select(TextOf).ToList();
        Assert.Equal(new[]
        {
            "摘要", "第一章 引言", "1.1 研究背景", "1.2 研究内容", "第二章 相关工作", "2.1 模板方法", "参考文献"
        }, headings);
    }

    [Fact]
    public void NumberingPreview_SkipsChildrenOfAppendixAndKeepsCountersForSkipped()
    {
        var paper = MakeDocx("appendix.docx", new (string?, string)[]
        {
            ("Heading1", "绪论"),
            ("Heading1", "附录"),
            ("Heading2", "附录A 数据"),
            ("Heading1", "方法"),
        }, PaperStyles);
        var items = PaperBatchNumberingTool.LoadHeadings(paper);
        // null patterns also leave a level unnumbered. 附录 and its child stay as they are, and 方法
        // still gets 2 because the skipped appendix did not advance the level-one counter.
        PaperBatchNumberingTool.BuildPreview(items, new[] { "{n}", "{p}.{n}", null, null, null });
        Assert.Equal(new[] { "1 绪论", "附录", "附录A 数据", "2 方法" }, items.Select(i => i.ResultPreview));
    }

    [Fact]
    public void NumberingSpecApply_ReplacesOldNumbersAndUsesChineseChapters()
    {
        var paper = MakeDocx("old-numbers.docx", new (string?, string)[]
        {
            ("Heading1", "1 绪论"),
            ("Heading2", "1.1 背景"),
            ("Heading1", "二、方法"),
        }, PaperStyles);
        var output = Path.Combine(_dir, "spec-numbered.docx");
        // The default NumberingSpec drops old prefixes such as 1 and 二、 and gives level one the
        // Chinese chapter form. 1.1 背景 ends with its original text, yet the count is 3, so every
        // rewritten heading is counted.
        var changed = PaperBatchNumberingTool.Apply(paper, output, new NumberingSpec());
        Assert.Equal(3, changed);
        Assert.Equal(new[] { "第一章 绪论", "1.1 背景", "第二章 方法" }, Paragraphs(output).Select(TextOf));
    }

    // ─── validation ───────────────────────────────────────────────

    [Fact]
    public void ValidateFormat_ListsViolationsOfABadlyFormattedFile()
    {
        // Every run gets direct formatting of 楷体 at 40 half-points, that is 20pt, which takes
        // precedence over both paragraph styles.
        var spec = new PaperFormatSpecification();
        var path = MakeDocx("bad.docx", new (string?, string)[] { ("Heading1", "第一章 绪论"), (null, "正文内容。") }, PaperStyles);
        using (var doc = WordprocessingDocument.Open(path, true))
        {
            foreach (var run in doc.MainDocumentPart!.Document.Body!.Descendants<Run>())
                run.PrependChild(new RunProperties(new RunFonts { EastAsia = "楷体" }, new FontSize { Val = "40" }));
            doc.MainDocumentPart.Document.Save();
        }
        // The mapping is passed in directly, so validation runs without AI analysis.
        // ParagraphIndex ties each entry to a paragraph in the file.
        var mapping = new List<ParagraphAnalysis>
        {
            new EnhancedParagraphAnalysis { ParagraphIndex = 0, Text = "第一章 绪论", MappedStyleKey = "heading1", SectionContext = PaperSectionContext.Body },
            new EnhancedParagraphAnalysis { ParagraphIndex = 1, Text = "正文内容。", MappedStyleKey = "body_text", SectionContext = PaperSectionContext.Body },
        };

        var violations = PaperFormatEngine.ValidateFormat(path, spec, mapping);

        // For the heading, the default spec expects 15pt and 黑体 but finds 20pt, and an alignment
        // mismatch is reported as well. The body paragraph reports 楷体 as its actual font.
        Assert.Contains(violations, v => v.ParagraphIndex == 0 && v.Field == "字号" && v.Expected == "15pt" && v.Actual == "20pt");
        Assert.Contains(violations, v => v.ParagraphIndex == 0 && v.Field == "中文字体" && v.Expected == "黑体");
        Assert.Contains(violations, v => v.ParagraphIndex == 1 && v.Field == "中文字体" && v.Actual == "楷体");
        Assert.Contains(violations, v => v.ParagraphIndex == 0 && v.Field == "对齐方式");
    }

    [Fact]
    public void StructureCheck_FindsIntroductionBodyAndConclusionInOneBodySection()
    {
        // Each paragraph has only its text and the Body section; the validator has to recognise
        // introduction, body and conclusion from chapter titles such as 绪论 and 结论.
        var analyses = new[] { "第一章 绪论", "研究背景。", "第二章 方法", "方法说明。", "第三章 结论", "全文总结。" }
            .Select((t, i) => new EnhancedParagraphAnalysis { ParagraphIndex = i, Text = t, SectionContext = PaperSectionContext.Body }).ToList();
        var structure = new PaperStructureSpec();
        // Order values 1 to 3 set the expected sequence of the three section types.
        foreach (var (type, order) in new[] { (PaperSectionType.Introduction, 1), (PaperSectionType.Body, 2), (PaperSectionType.Conclusion, 3) })
            structure.Sections.Add(new SectionDefinition { Type = type, DisplayName = type.ToString(), Order = order });

        var result = StructureOrderValidator.Validate(analyses, structure);

        Assert.Empty(result.MissingRequired);
        Assert.True(result.IsValid);
    }

    // ─── JSON template export / import ────────────────────────────

    [Fact]
    public void JsonTemplate_ExportThenImportGivesTheSameRules()
    {
        // Heading1 and the chapter format are changed from the defaults, so the round trip has to
        // carry non-default values.
        var spec = new PaperFormatSpecification { Name = "测试大学" };
        spec.Fonts.Heading1 = new FontSpec { FontName = "方正小标宋", FontSize = 22, FontSizeName = "二号", Bold = true, Alignment = "Center" };
        spec.Numbering.ChapterNumberFormat = "ChineseChapter";
        var export = new FormatTemplateExport
        {
            FormatDescription = SpecificationParseService.GenerateSpecMarkdown(spec),
            Specification = spec,
            Profile = LegacyPaperFormatProfileAdapter.FromSpecification(spec),
        };

        // A single JSON text carries the specification, a profile derived from it and a Markdown
        // description.
        var json = SpecificationParseService.SerializeTemplateToJson(export);
        var imported = SpecificationParseService.DeserializeTemplateFromJson(json);

        Assert.NotNull(imported);
        Assert.Equal(spec.Name, imported!.Specification.Name);
        // Each style key's font is compared as serialized JSON, which checks every property
        // without needing a custom equality.
        foreach (var (key, _, _) in StyleKeys.AllEntries)
            Assert.Equal(System.Text.Json.JsonSerializer.Serialize(spec.GetFontByKey(key)),
                         System.Text.Json.JsonSerializer.Serialize(imported.Specification.GetFontByKey(key)));
        Assert.Equal("方正小标宋", imported.Profile!.Styles["heading1"].FontCn);
        // The ChineseChapter setting becomes the level-one pattern 第{cn}章 in the derived profile.
        Assert.Equal("第{cn}章", imported.Profile.Numbering.HeadingLevels[0]);
        Assert.Contains("方正小标宋", imported.FormatDescription);

        // The same file read as a plan template (FormatTemplateInspector) carries the rules too.
        var jsonPath = Path.Combine(_dir, "template.json");
        File.WriteAllText(jsonPath, json);
        // The inspector accepts this JSON file as a template source, just as it accepts a .docx
        // template.
        Assert.Equal("方正小标宋", FormatTemplateInspector.Inspect(jsonPath).Styles["heading1"].FontCn);
    }

    [Fact]
    public void JsonTemplate_BareSpecificationAndInvalidText()
    {
        var bare = System.Text.Json.JsonSerializer.Serialize(new PaperFormatSpecification { Name = "裸规范" });
        // A bare specification without the export wrapper is still read. Plain text and a JSON
        // array give null rather than throwing.
        Assert.Equal("裸规范", SpecificationParseService.DeserializeTemplateFromJson(bare)!.Specification.Name);
        Assert.Null(SpecificationParseService.DeserializeTemplateFromJson("not json"));
        Assert.Null(SpecificationParseService.DeserializeTemplateFromJson("[1,2]"));
    }

    // ─── style rules editing ──────────────────────────────────────

    [Fact]
    public void MissingFonts_AreDetectedAndFilledRowsWriteBackToTheSpec()
    {
        var spec = new PaperFormatSpecification();
        // Clearing this one name makes figure_caption the only missing entry, because the other
        // rules keep their default fonts.
        spec.Fonts.FigureCaption.FontName = "";
        var missing = SpecificationParseService.DetectMissingFonts(spec);
        Assert.Equal(new[] { "figure_caption" }, missing.Select(m => m.StyleKey));

        // The row is filled as the rule editor fills it, then written back. The size label 小五 is
        // stored as 9.
        var row = EditableRuleRow.FromMissing(missing[0].RuleName, missing[0].StyleKey, missing[0].MatchHint);
        row.FontNameCN = "楷体";
        row.FontSizeLabel = "小五";
        row.ApplyToSpec(spec);
        Assert.Equal("楷体", spec.Fonts.FigureCaption.FontName);
        Assert.Equal(9, spec.Fonts.FigureCaption.FontSize);
        Assert.Empty(SpecificationParseService.DetectMissingFonts(spec));
    }

    [Fact]
    public async Task PlanWithBuildToc_KeepsAnExistingPageBreakAfterTheContentsWithoutAddingAnEmptyPage()
    {
        // An unstyled 目录 paragraph is followed by a paragraph holding only a page break, as an
        // existing contents page would be.
        var paper = MakeDocx("toc-break.docx", new (string?, string)[]
        {
            (null, "目录"),
            ("Heading1", "1 引言"),
            (null, "论文格式要求繁多。"),
        }, PaperStyles);
        // Disposing the package at the end of this statement saves the inserted break before the
        // plan reads the file.
        using (var doc = WordprocessingDocument.Open(paper, true))
            doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().First()
                .InsertAfterSelf(new Paragraph(new Run(new Break { Type = BreakValues.Page })));

        var output = await RunPlanAsync(MakeTemplate(), paper, "build_toc");

        var heading = Paragraphs(output).First(p => TextOf(p) == "1 引言");
        // The first heading has no page-break-before, so the TOC step relied on the existing break
        // and did not add its own.
        Assert.Null(heading.ParagraphProperties?.PageBreakBefore);
    }
}

/// <summary>AI paragraph analysis through the ai-server stand-in, in custom API mode.</summary>
public class WordFormatAnalysisTests : IClassFixture<AiServerFixture>
{
    /// <summary>
    /// IClassFixture creates the AI server once and shares it with every test in this class.
    /// </summary>
    private readonly AiServerFixture _server;

    public WordFormatAnalysisTests(AiServerFixture server) => _server = server;

    [Fact]
    public async Task ParagraphAnalysis_MapsEveryParagraph_FallingBackToRulesWhenTheAiAnswerCannotBeRead()
    {
        // Each test calls this first so that analysis reaches the fixture's server.
        WritingTests.UseStandIn(_server);

        // The instance serves only to build the paper; disposing it deletes its temp folder when
        // the test ends.
        using var paperFactory = new WordFormatTests();
        var (analyses, _) = await PaperAnalysisService.AnalyzeParagraphsAsync(paperFactory.MakePaper(), new PaperFormatSpecification());

        // The stand-in answers with the prompt's JSON example, which names no paragraph, so every
        // paragraph is placed by the section-aware rules.
        Assert.All(analyses, a => Assert.False(string.IsNullOrEmpty(a.MappedStyleKey)));
        string KeyOf(string text) => analyses.Single(a => a.Text == text).MappedStyleKey!;
        Assert.Equal("abstract_title_cn", KeyOf("摘要"));
        Assert.Equal("abstract_body_cn", KeyOf("本文研究了论文排版的自动化方法。"));
        Assert.Equal("heading1", KeyOf("1 引言"));
        Assert.Equal("heading2", KeyOf("研究背景"));
        Assert.Equal("body_text", KeyOf("学位论文的格式由学校规定。"));
        Assert.Equal("ref_item", KeyOf("[1] 张三. 论文排版[J]. 计算机学报, 2020."));
        // Source Heuristic confirms that the rules produced this mapping, not the AI reply.
        Assert.Equal(MappingSource.Heuristic, analyses.Single(a => a.Text == "1 引言").Source);
    }

    [Fact]
    public async Task ThesisExport_FormatsDecimalTableCells_AndItsValidationChecksEachParagraphAgainstItsOwnRule()
    {
        WritingTests.UseStandIn(_server);
        using var factory = new WordFormatTests();
        var paper = factory.MakeThesis();
        var spec = new PaperFormatSpecification();
        var (analyses, _) = await PaperAnalysisService.AnalyzeParagraphsAsync(paper, spec);
        // A decimal in a table cell is not taken for a numbered table-of-contents entry.
        Assert.Equal("table_body", analyses.Single(a => a.Text == "0.91").MappedStyleKey);
        // The keyword line maps to keyword_content even though it sits inside the Chinese
        // abstract.
        Assert.Equal("keyword_content", analyses.Single(a => a.Text == "关键词：排版；模板").MappedStyleKey);

        // ApplyFormatAsync takes base ParagraphAnalysis items, so the enhanced results are cast.
        var mapping = analyses.Cast<ParagraphAnalysis>().ToList();
        var export = Path.ChangeExtension(paper, ".formatted.docx");
        await PaperFormatEngine.ApplyFormatAsync(paper, export, spec, mapping);
        // The export inserts the English title before the English abstract, so later paragraphs move.
        Assert.Equal(2, WordFormatTests.Paragraphs(export).Count(p => WordFormatTests.TextOf(p) == "基于模板的论文自动排版方法研究"));
        // An empty result shows that validation still pairs each paragraph with its own rule after
        // the inserted title shifted the paragraph positions.
        Assert.Empty(PaperFormatEngine.ValidateFormat(export, spec, mapping));
    }

    [Fact]
    public async Task ThesisExport_OfAPaperThatAlreadyHasAList_KeepsItsNumberingPartValid()
    {
        WritingTests.UseStandIn(_server);
        using var factory = new WordFormatTests();
        var paper = factory.MakePaper();
        using (var doc = WordprocessingDocument.Open(paper, true))
        {
            // The document is given a bullet list whose abstract id and instance id are both 1, so
            // the export has to add its own list to an existing numbering part.
            var numbering = doc.MainDocumentPart!.AddNewPart<NumberingDefinitionsPart>();
            numbering.Numbering = new Numbering(
                new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }, new LevelText { Val = "•" }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });
        }
        var spec = new PaperFormatSpecification();
        var (analyses, _) = await PaperAnalysisService.AnalyzeParagraphsAsync(paper, spec);

        var export = Path.ChangeExtension(paper, ".formatted.docx");
        await PaperFormatEngine.ApplyFormatAsync(paper, export, spec, analyses.Cast<ParagraphAnalysis>().ToList());

        // The references get a list of their own, whose definition must stand before every list instance.
        using var formatted = WordprocessingDocument.Open(export, false);
        var part = formatted.MainDocumentPart!.NumberingDefinitionsPart!;
        // One definition is the document's bullet list and the other is the list added for the
        // references.
        Assert.Equal(2, part.Numbering.Elements<AbstractNum>().Count());
        // The validator enforces schema order in the numbering part, where every abstractNum must
        // come before every num element.
        Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(part));
    }

    [Fact]
    public async Task WordFormat_FollowsTheTargetStyleChangedInTheStructureReview()
    {
        WritingTests.UseStandIn(_server);
        using var factory = new WordFormatTests();
        var paper = factory.MakePaper();
        var output = Path.ChangeExtension(paper, ".reviewed.docx");
        // The review answers as its window does on confirm, with the heading 研究背景 set to 正文.
        AgentInteractionService.Instance.RegisterHandlers(
            q => Task.FromResult(new QuestionResult { SelectedOption = q.DefaultOption }),
            r => Task.FromResult(r.PageType != ReviewPageType.DocumentStructure ? new ReviewPageResult() : new ReviewPageResult
            {
                Confirmed = true,
                Data = ((List<Dictionary<string, object?>>)r.Context!)
                    .Select(d => ((int)d["index"]!, (string)d["text"]! == "研究背景" ? "正文" : (string)d["display_name"]!)).ToList()
            }));
        try
        {
            // The review handler answers only the document structure page. It returns each
            // paragraph index with its display name, except 研究背景, which is set to 正文; every other
            // page gets an empty result.
            Assert.True((await new WordFormatService().ExecuteAsync("", paper, output)).Success);
        }
        finally
        {
            // The interaction service is a singleton, so the handlers are cleared to stop later
            // tests from receiving these answers.
            AgentInteractionService.Instance.RegisterHandlers(null!, null!);
        }

        var paragraphs = WordFormatTests.Paragraphs(output);
        // Reads the first run properties in each paragraph, which holds the fonts the export wrote
        // directly onto runs.
        RunFonts? FontsOf(string text) => paragraphs.First(p => WordFormatTests.TextOf(p) == text).Descendants<RunProperties>().First().RunFonts;
        // The reviewed heading ends up with the same East Asian font as ordinary body text.
        Assert.Equal(FontsOf("学位论文的格式由学校规定。")?.EastAsia?.Value, FontsOf("研究背景")?.EastAsia?.Value);
    }
}

