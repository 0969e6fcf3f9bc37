/*
 * Reformats a copy of a Word thesis so that its paragraphs, headings, tables, notes, reference
 * list and sections follow a PaperFormatSpecification, and separately checks a finished file
 * against the same rules. ApplyFormatAsync copies the source to the output path and, inside one
 * Task.Run, works through a fixed sequence of phases before saving once. The phases are
 * English-title insertion, removal of breaks outside the cover/declaration/contents region,
 * per-paragraph formatting by each analysis's MappedStyleKey, punctuation and blank-line cleanup,
 * reference numbering, section breaks, tables, notes, contents, page setup and headers/footers.
 * Paragraphs are tied to their analysis by object reference, so later phases still find them after
 * earlier phases insert or remove paragraphs. Paragraphs created along the way carry no analysis.
 * ValidateFormat opens a file read-only and reports size, East Asian font, alignment and
 * line-spacing mismatches.
 */
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using AcademicPaperAssistant.Models;

namespace AcademicPaperAssistant.Services;
/// <summary>
/// All members are static; the two static read-only fields further down are the only state shared
/// between calls, and every method works on the document, body or element handed to it.
/// </summary>
public class PaperFormatEngine
{
    /// <summary>
    /// 对文档应用格式
    /// </summary>
    public static async Task ApplyFormatAsync(
        string srcPath, string outPath,
        PaperFormatSpecification spec,
        List<ParagraphAnalysis> mapping,
        IProgress<FormatProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The style map is resolved once, before the worker task starts; phase 3 and the
        // blank-line cleanup look styles up in it, while EnsureHeadingStylesExist and
        // ApplyTableStyle build their own maps from the same spec.
        var styleMap = spec.BuildStyleMap();

        // All OOXML editing runs inside Task.Run with the caller's token; apart from the start of
        // the task, cancellation is only checked once per paragraph in the phase 3 loop, so a
        // cancel during the later phases lets them run to the end.
        await Task.Run(() =>
        {
            // 步骤1: 复制文件到输出路径
            progress?.Report(new FormatProgress { Message = "复制文档...", Percent = 5 });
            // The source file is only read; every edit happens on this copy, and any existing file
            // at outPath is replaced.
            File.Copy(srcPath, outPath, overwrite: true);

            progress?.Report(new FormatProgress { Message = "应用格式规则...", Percent = 10 });

            // The package is opened for editing and disposed when the lambda ends; the explicit
            // Save at the end of the task writes the main document part before that.
            using var doc = WordprocessingDocument.Open(outPath, isEditable: true);
            // A package with no main part or no body ends the export here with an exception, after
            // the copy has already been written to outPath.
            var body = doc.MainDocumentPart?.Document?.Body
                ?? throw new InvalidOperationException("无法打开目标文档");

            // 步骤2: 收集所有段落
            var paragraphs = CollectParagraphsFromBody(body);
            int totalParas = paragraphs.Count;

            // 构建段落索引到分析映射
            var analysisMap = mapping.ToDictionary(a => a.ParagraphIndex);

            // 对应段落对象
            var paraIndexMap = new Dictionary<Paragraph, ParagraphAnalysis>();

            // Each analysis is bound to the Paragraph object at its ParagraphIndex in the
            // collected list; indexes outside the list are dropped without notice. Duplicate
            // indexes never get this far, because ToDictionary above throws on them. Since the key
            // is the element itself, the binding survives later insertions and removals, unlike a
            // positional index.
            foreach (var analysis in mapping)
            {
                if (analysis.ParagraphIndex >= 0 && analysis.ParagraphIndex < paragraphs.Count)
                {
                    paraIndexMap[paragraphs[analysis.ParagraphIndex]] = analysis;
                }
            }

            // ============================================================
            // Phase 0.5: 验证论文结构顺序
            // ============================================================
            progress?.Report(new FormatProgress { Message = "验证论文结构...", Percent = 7 });
            // Structure validation only runs when the spec asks for it and lists sections, and
            // only EnhancedParagraphAnalysis entries are passed to it.
            if (spec.Structure.ValidateSectionOrder && spec.Structure.Sections.Count > 0)
            {
                var structureResult = StructureOrderValidator.Validate(
                    mapping.OfType<EnhancedParagraphAnalysis>().ToList(),
                    spec.Structure);
                if (!structureResult.IsValid)
                {
                    // 结构验证发现问题，但不阻止格式化
                    var warnings = new List<string>();
                    if (structureResult.MissingRequired.Count > 0)
                    {
                        warnings.Add($"缺失必要部分: {string.Join(", ", structureResult.MissingRequired)}");
                    }
                    foreach (var oi in structureResult.OrderIssues)
                    {
                        warnings.Add(oi.Description);
                    }
                }
            }

            // ============================================================
            // Phase 0.6: 确保英文标题存在（中文论文要求）
            // ============================================================
            if (spec.Abstract.EnglishAbstractWithTitle)
            {
                progress?.Report(new FormatProgress { Message = "检查英文标题...", Percent = 8 });
                // Runs before breaks are stripped and before the paragraph list is rebuilt, so the
                // inserted title is picked up by the rebuild; having no analysis, it is counted as
                // unmatched in phase 3 and keeps the formatting it was built with.
                EnsureEnglishTitle(body, paraIndexMap, spec);
            }

            // ============================================================
            // Phase 1: 清理非封面区域的分页/分节符
            // ============================================================
            progress?.Report(new FormatProgress { Message = "清理非封面区域的分页/分节符...", Percent = 10 });

            // 补全 Heading1-5 样式并清除样式定义级分页符
            // (分章节模式下 Heading1 不应带 page_break_before)
            EnsureHeadingStylesExist(doc, spec);
            // Page-break-before is cleared from every style definition, not only from the rebuilt
            // headings, so no paragraph inherits a forced break from its style; the breaks wanted
            // in the output are added back as direct properties in phase 3 and as section breaks
            // later.
            var stylesPart0 = doc.MainDocumentPart?.StyleDefinitionsPart;
            if (stylesPart0?.Styles != null)
            {
                foreach (var style in stylesPart0.Styles.Elements<Style>())
                {
                    var pp = style.StyleParagraphProperties;
                    if (pp?.PageBreakBefore != null)
                        pp.PageBreakBefore = null;
                }
            }

            var allParagraphs = new List<Paragraph>();
            int pageBreaksRemoved = 0;
            int sectionPropsRemoved = 0;
            // Phase 1 walks the list collected before any removal. A paragraph whose analysis
            // places it in the cover, declaration or contents region keeps all its breaks; a
            // paragraph with no analysis counts as outside that region and is stripped like the
            // rest.
            for (int pi = 0; pi < paragraphs.Count; pi++)
            {
                bool isCoverPara = false;
                if (paraIndexMap.TryGetValue(paragraphs[pi], out var analysis))
                {
                    if (IsNonFormattedRegion((analysis as EnhancedParagraphAnalysis)?.SectionContext))
                        isCoverPara = true;
                }
                if (!isCoverPara)
                {
                    var candidate = paragraphs[pi];
                    var candidatePPr = candidate.ParagraphProperties;
                    // Direct page-break-before and paragraph-level section properties are removed
                    // here; the section breaks the output needs are recreated afterwards by phase
                    // 3 or ApplySectionBreaksByContext.
                    if (candidatePPr?.PageBreakBefore != null)
                    {
                        candidatePPr.PageBreakBefore = null;
                        pageBreaksRemoved++;
                    }
                    var candidateSectPr = candidatePPr?.GetFirstChild<SectionProperties>();
                    if (candidateSectPr != null)
                    {
                        candidateSectPr.Remove();
                        sectionPropsRemoved++;
                    }

                    // 段落内 Run 中的分页/分栏符必须拆出
                    var runsWithBreaks = candidate.Elements<Run>().Where(r =>
                        r.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column)).ToList();
                    // A run with visible text or an image keeps its content and loses only its
                    // page and column breaks; a run holding nothing else is removed whole. Each
                    // such run adds one to pageBreaksRemoved, however many breaks it held.
                    foreach (var run in runsWithBreaks)
                    {
                        var breaks = run.Descendants<Break>().Where(b =>
                            b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column).ToList();
                        if (run.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)) ||
                            HasAnyImage(run))
                        {
                            foreach (var br in breaks) br.Remove();
                        }
                        else
                        {
                            run.Remove();
                        }
                        pageBreaksRemoved++;
                    }
                    // A paragraph that had break runs is queued for removal when nothing is left
                    // in it: no text, no image and no formula, e.g. one whose only run held a page
                    // break. Paragraphs that were empty without any breaks are not queued here;
                    // the phase 4 cleanup handles them.
                    if (runsWithBreaks.Count > 0)
                    {
                        var allText = string.Concat(candidate.Descendants<Text>().Select(t => t.Text));
                        if (string.IsNullOrWhiteSpace(allText) && !HasAnyImage(candidate) &&
                            !candidate.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any())
                        {
                            allParagraphs.Add(candidate);
                        }
                    }
                }
            }

            // 保留文档最后一个段落，只移除中间因断行符而变空的段落
            var lastPara = body.Descendants<Paragraph>().LastOrDefault();
            // The last paragraph is found among all descendants, so it may sit inside a table, and
            // it is spared even when it emptied out.
            foreach (var ep in allParagraphs)
            {
                if (ep != lastPara)
                    ep.Remove();
            }

            // 重新收集段落
            paragraphs = CollectParagraphsFromBody(body);
            // The list is rebuilt because paragraphs were removed; paraIndexMap still serves every
            // surviving paragraph since it is keyed by the element, and removed ones simply no
            // longer turn up.
            totalParas = paragraphs.Count;

            int formattedCount = 0;
            int skippedCoverCount = 0;
            int unmatchedCount = 0;
            int imageFormattedCount = 0;

            // With per-section rules in the spec, the style-driven next-page breaks below are
            // switched off and ApplySectionBreaksByContext places only the body and
            // acknowledgment/appendix breaks.
            bool sectionModeMulti = spec.Sections != null && spec.Sections.Count > 0;

            // ============================================================
            // Phase 3: 格式化每个段落
            // ============================================================
            for (int i = 0; i < paragraphs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();

                // Progress is reported every 50 paragraphs in the 15–80 band: with 200 paragraphs,
                // i = 100 gives 15 + 6500/200 = 15 + 32 = 47 after integer division; Math.Max
                // keeps an empty list from dividing by zero.
                if (i % 50 == 0)
                {
                    progress?.Report(new FormatProgress
                    {
                        Message = $"格式化段落 {i}/{totalParas}...",
                        Percent = 15 + (i * 65 / Math.Max(totalParas, 1))
                    });
                }

                var para = paragraphs[i];

                // Three cases leave a paragraph as it is and count it as unmatched: no analysis
                // bound to it, an empty MappedStyleKey, or a key the style map doesn't contain.
                if (!paraIndexMap.TryGetValue(para, out var analysis))
                {
                    unmatchedCount++;
                    continue;
                }

                if (string.IsNullOrEmpty(analysis.MappedStyleKey))
                {
                    unmatchedCount++;
                    continue;
                }

                if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var style))
                {
                    unmatchedCount++;
                    continue;
                }

                // 图片/复杂内容段落 → 只应用对齐方式 + 题注字体
                if (analysis is EnhancedParagraphAnalysis hasImageAnalysis && hasImageAnalysis.HasDrawing)
                {
                    // Image paragraphs are handled before the region test below, so an image in
                    // the cover, declaration or contents region is still centred; the mapped style
                    // itself is never applied to them, only the caption style.
                    ApplyImageParagraphFormat(para, styleMap, hasImageAnalysis);
                    imageFormattedCount++;
                    continue;
                }

                // Same test as IsNonFormattedRegion; these paragraphs keep their own formatting
                // and only raise skippedCoverCount.
                bool isNonFormattedRegion =
                    (analysis as EnhancedParagraphAnalysis)?.SectionContext is PaperSectionContext.Cover
                    or PaperSectionContext.Declaration
                    or PaperSectionContext.TableOfContents;

                if (isNonFormattedRegion)
                {
                    skippedCoverCount++;
                    continue;
                }
                
                // The equation key gets the tab-stop formula layout plus line and before/after
                // spacing from its style; every other key goes through full paragraph and run
                // formatting.
                if (analysis.MappedStyleKey == "equation")
                {
                    ApplyMathParagraphFormat(para, style, spec);
                }
                else
                {
                    ApplyStyleToParagraph(para, style, spec);
                }
                formattedCount++;

                // Phase 1 removed direct page-break-before from every paragraph outside the
                // protected region, so this is where a style that asks for a page break gets one
                // back as a direct property.
                if (style.PageBreakBefore)
                {
                    var pPr = para.ParagraphProperties ?? new ParagraphProperties();
                    if (para.ParagraphProperties == null)
                        para.InsertAt(pPr, 0);
                    pPr.PageBreakBefore = new PageBreakBefore();
                }

                // In single-section mode a style with SectionBreakNextPage closes a section on the
                // previous paragraph, so this paragraph starts the new section on a fresh page.
                // The first paragraph can't get one, and a previous paragraph that already carries
                // section properties keeps them as they are.
                if (style.SectionBreakNextPage && !sectionModeMulti)
                {
                    if (i > 0)
                    {
                        var prevPara = paragraphs[i - 1];
                        AddSectionBreakNextPage(prevPara);
                    }
                }
            }

            // Runs after formatting and only rewrites the content of Text nodes, never run
            // properties; the protected regions are skipped using the same map.
            NormalizeChinesePunctuation(body, paraIndexMap);

            // ============================================================
            // Phase 4: 清理格式化后残留的空白段落
            // ============================================================
            progress?.Report(new FormatProgress { Message = "清理多余空行和空页...", Percent = 82 });
            // Cleanup sees the formatted body; its decision to keep blank lines before a heading
            // reads the resolved style of that heading through analysisMap, matched by the first
            // 20 characters of text.
            CleanupBlankParagraphsAndPages(body, analysisMap, styleMap, paraIndexMap);// 清理表格/图片题注与其贴合对象之间插入的无语义空行，确保题注紧贴图表
            ApplyCaptionProximity(body, paraIndexMap);
            progress?.Report(new FormatProgress { Message = "参考文献自动编号...", Percent = 84 });
            // Numbering runs after phase 3 so the hanging indent it writes replaces the
            // indentation ApplyIndentation set from the ref_item rule; in the other order phase 3
            // would overwrite it.
            ApplyReferenceAutoNumbering(doc, body, paraIndexMap, spec);
            // 分节符插入（参考文献/致谢/附录等独立分节，切换页眉页脚内容与编号）
            var phase35Paras = CollectParagraphsFromBody(body);
            // The list is collected again because cleanup and caption proximity removed
            // paragraphs; each break is attached to the paragraph before its target, and a stale
            // list could point at an element no longer in the body.
            ApplySectionBreaksByContext(phase35Paras, paraIndexMap, spec);
            progress?.Report(new FormatProgress { Message = "格式化表格...", Percent = 86 });
            // Tables are formatted after phase 3, so a mapped cell paragraph is first formatted by
            // its own rule and then overridden by the table_header or table_body rule.
            ApplyTableStyle(body, spec, paraIndexMap);
            // Footnote and endnote parts lie outside the body, so no earlier phase touched them;
            // they are formatted here with the footnote rule.
            ApplyNoteStyles(doc, styleMap);// 目录识别与生成必须在正文/参考文献格式化及分节符插入之后执行
            progress?.Report(new FormatProgress { Message = "检查目录...", Percent = 88 });
            EnsureTableOfContents(doc, body, paraIndexMap, spec);
            // 页面设置（纸张大小、页边距）— 必须在所有 OOXML 编辑之后执行，
            // 因为某些操作（如分节符插入）可能会重置 sectPr
            progress?.Report(new FormatProgress { Message = "设置页面版式...", Percent = 90 });
            WordDocumentOperationService.ApplyPageSettings(body, spec);
            // 页眉/页脚：存在段落级分节时按节设置
            progress?.Report(new FormatProgress { Message = "设置页眉页脚...", Percent = 95 });
            // A paragraph-level sectPr left after the section phases means the body has more than
            // one section, so headers and footers are set per section with the original mapping;
            // otherwise ApplyHeaderFooter is used without it.
            var bodySectProps = body.Descendants<Paragraph>()
                .Any(p => p.ParagraphProperties?.GetFirstChild<SectionProperties>() != null);
            if (bodySectProps)
            {
                WordDocumentOperationService.ApplyHeaderFooterPerSection(doc, spec, mapping);
            }
            else
            {
                WordDocumentOperationService.ApplyHeaderFooter(doc, spec);
            }
            // The styles part and the numbering part are saved inside their own methods; this call
            // saves the main document part.
            doc.MainDocumentPart!.Document.Save();
            progress?.Report(new FormatProgress { Message = "格式化完成", Percent = 100 });
        }, ct);
    }

    /// <summary>
    /// 非格式化区域判断 — 封面、声明、目录不应被强制修改段落格式
    /// </summary>
    internal static bool IsNonFormattedRegion(PaperSectionContext? ctx) =>
        ctx is PaperSectionContext.Cover or PaperSectionContext.Declaration or PaperSectionContext.TableOfContents;

    /// <summary>
    /// With no map, or no analysis for the paragraph, the paragraph counts as outside the protected
    /// region and is therefore open to cleanup.
    /// </summary>
    internal static bool IsNonFormattedRegion(Paragraph p, Dictionary<Paragraph, ParagraphAnalysis>? paraMap)
    {
        if (paraMap == null || !paraMap.TryGetValue(p, out var a)) return false;
        return IsNonFormattedRegion((a as EnhancedParagraphAnalysis)?.SectionContext);
    }

    /// <summary>
    /// 判断元素是否包含图片（Drawing/Picture/Vml ImageData）
    /// </summary>
    internal static bool HasAnyImage(OpenXmlElement el)
    {
        // Covers DrawingML drawings, legacy pictures and VML image data, so both kinds of embedded
        // image count; formulas are not included here and callers test for them separately.
        return el.Descendants<Drawing>().Any() || el.Descendants<Picture>().Any() ||
               el.Descendants<DocumentFormat.OpenXml.Vml.ImageData>().Any();
    }

    /// <summary>
    /// 确保 Heading1-5 样式在 Styles.xml 中存在定义
    /// 某些文档不包含完整的样式集, 需要补充
    /// </summary>
    internal static void EnsureHeadingStylesExist(WordprocessingDocument doc, PaperFormatSpecification spec)
    {
        // Creates the styles part when the document has none, then replaces Heading1–Heading5 with
        // definitions built from the heading1–heading5 rules. A level with no rule still gets a
        // bare style based on Normal, so every Heading id handed out by ResolveWordStyleId points
        // at a defined style.
        var stylesPart = doc.MainDocumentPart?.StyleDefinitionsPart;
        if (stylesPart == null)
        {
            stylesPart = doc.MainDocumentPart!.AddNewPart<StyleDefinitionsPart>();
            stylesPart.Styles = new Styles();
        }
        if (stylesPart.Styles == null) stylesPart.Styles = new Styles();

        var fontMap = spec.BuildStyleMap();
        var headingKeys = new[] { "heading1", "heading2", "heading3", "heading4", "heading5" };

        for (int hi = 0; hi < headingKeys.Length; hi++)
        {
            string styleId = $"Heading{hi + 1}";

            // 始终移除已有样式定义并重建
            var old = stylesPart.Styles.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
            // The old definition is removed and a new one appended, so any customisation of these
            // five styles in the source document is discarded.
            if (old != null) old.Remove();

            fontMap.TryGetValue(headingKeys[hi], out var headingStyle);
            var font = headingStyle?.Font;
            var style = new Style
            {
                Type = StyleValues.Paragraph,
                StyleId = styleId,
                Default = false
            };
            style.AppendChild(new StyleName { Val = $"heading {hi + 1}" });
            style.AppendChild(new BasedOn { Val = "Normal" });
            style.AppendChild(new NextParagraphStyle { Val = "Normal" });
            style.AppendChild(new PrimaryStyle());

            // 段落属性：间距与对齐
            if (headingStyle != null)
            {
                var spacingPr = new StyleParagraphProperties();
                // Spacing is written only when at least one side is positive, and then both before
                // and after are written in twips.
                if (headingStyle.SpacingBefore > 0 || headingStyle.SpacingAfter > 0)
                {
                    spacingPr.SpacingBetweenLines = new SpacingBetweenLines
                    {
                        Before = headingStyle.SpacingBeforeTwips.ToString(),
                        After = headingStyle.SpacingAfterTwips.ToString()
                    };
                }
                // This map is narrower than ApplyAlignment: only the English words are recognised
                // and anything else, Chinese names included, becomes Left, whereas ApplyAlignment
                // falls back to justified.
                if (font != null && !string.IsNullOrEmpty(font.Alignment))
                {
                    spacingPr.Justification = new Justification
                    {
                        Val = font.Alignment.ToLower() switch
                        {
                            "center" => JustificationValues.Center,
                            "right" => JustificationValues.Right,
                            "left" => JustificationValues.Left,
                            "justify" => JustificationValues.Both,
                            _ => JustificationValues.Left
                        }
                    };
                }
                style.AppendChild(spacingPr);
            }

            if (font != null)
            {
                var runPr = new StyleRunProperties();
                if (!string.IsNullOrEmpty(font.FontName))
                {
                    // With no western font set, the Chinese font is used for Latin text too; the
                    // complex-script slot is left unset here, unlike ApplyFontToRunProperties.
                    runPr.RunFonts = new RunFonts
                    {
                        // Ascii/HighAnsi 用西文字体（未指定时用中文字体）
                        Ascii = font.FontNameWestern ?? font.FontName,
                        HighAnsi = font.FontNameWestern ?? font.FontName,
                        EastAsia = font.FontName
                    };
                }
                // Sizes are stored in half-points and formatted without decimals, so 16pt gives 32
                // and 10.5pt gives 21; with no size the heading inherits it from Normal.
                if (font.FontSize > 0)
                {
                    runPr.FontSize = new FontSize { Val = (font.FontSize * 2).ToString("F0") };
                    runPr.FontSizeComplexScript = new FontSizeComplexScript { Val = (font.FontSize * 2).ToString("F0") };
                }
                if (font.Bold) runPr.Bold = new Bold();
                if (font.Italic) runPr.Italic = new Italic();
                // Colours are written as bare hex with any leading # removed; the plain value
                // 000000 is not written at all.
                if (!string.IsNullOrEmpty(font.Color) && font.Color != "000000")
                {
                    runPr.Color = new Color { Val = font.Color.TrimStart('#') };
                }
                style.AppendChild(runPr);
            }

            stylesPart.Styles.AppendChild(style);
        }
        stylesPart.Styles.Save();
    }

    /// <summary>
    /// 将逻辑样式键解析为 Word 样式 ID
    /// </summary>
    internal static string ResolveWordStyleId(string styleKey)
    {
        // The five heading keys map to their own level, the abstract, reference, acknowledgment
        // and appendix titles all map to Heading1, and every other key, body text and captions
        // included, maps to Normal, whose look then comes from the direct formatting written
        // afterwards.
        return styleKey switch
        {
            "heading1" => "Heading1",
            "heading2" => "Heading2",
            "heading3" => "Heading3",
            "heading4" => "Heading4",
            "heading5" => "Heading5",
            "abstract_title_cn" or "abstract_title_en" or "ref_title" or "acknowledgment_title" or "appendix_title" => "Heading1",
            _ => "Normal"
        };
    }

    // ================================================================
    // 段落清理和段落格式化
    // ================================================================

    private static readonly Regex ManualRefPrefixRe = new(
        @"^\s*(?:\[\s*\d+\s*\]|[（(【]\s*\d+\s*[）)】]|\d{1,3}\s*[\.．、]\s*|\d{1,3}\s+)\s*",
        RegexOptions.Compiled);

    /// <summary>
    /// Keys are the titles with every half-width and full-width space removed, as
    /// NormalizeTitleSpacing looks them up; each value puts one half-width space between the two
    /// characters.
    /// </summary>
    private static readonly Dictionary<string, string> TitleSpaceMap = new()
    {
        ["摘要"] = "摘 要",
        ["目录"] = "目 录",
        ["致谢"] = "致 谢",
        ["附录"] = "附 录"
    };

    // ================================================================
    // 分节符插入
    // ================================================================

    private static void AddSectionBreakNextPage(Paragraph para)
    {
        // Attaches a next-page section break to the end of the given paragraph, so the section it
        // closes ends there and the following paragraph starts on a new page. Only the section
        // type is written. A paragraph that already carries section properties keeps them
        // unchanged, so repeated calls on one paragraph have no further effect.
        var pPr = para.ParagraphProperties ?? new ParagraphProperties();
        if (para.ParagraphProperties == null)
            para.InsertAt(pPr, 0);

        // 检查是否已有节属性（避免重复）
        if (pPr.GetFirstChild<SectionProperties>() != null)
            return;

        var sectProps = new SectionProperties(
            new SectionType { Val = SectionMarkValues.NextPage }
        );
        pPr.AppendChild(sectProps);
    }

    /// <summary>
    /// 根据节上下文信号在关键节点插入 NextPage 分节符
    /// 使正文/致谢/附录等独立页眉页脚生效
    /// 因为样式级 pageBreakBefore 已被清理,
    /// 部分论文无分节符时 Heading1 不会让章节独立分页,
    /// 此方法确保关键节点强制分节
    /// </summary>
    private static void ApplySectionBreaksByContext(
        List<Paragraph> paragraphs, Dictionary<Paragraph, ParagraphAnalysis> paraMap, PaperFormatSpecification spec)
    {
        // One pass records the first index of the body, the contents, the Chinese abstract and the
        // earlier of acknowledgment or appendix; paragraphs without an EnhancedParagraphAnalysis
        // are ignored. Each break goes on the paragraph before that index, so a region starting at
        // index 0 gets none.
        int? bodyStart = null;
        int? tocStart = null;
        int? abstractCnStart = null;
        int? sectionStart = null;

        for (int i = 0; i < paragraphs.Count; i++)
        {
            if (!paraMap.TryGetValue(paragraphs[i], out var a)) continue;
            if (a is not EnhancedParagraphAnalysis ea) continue;

            if (bodyStart == null && ea.SectionContext == PaperSectionContext.Body)
                bodyStart = i;
            if (tocStart == null && ea.SectionContext == PaperSectionContext.TableOfContents)
                tocStart = i;
            if (abstractCnStart == null && ea.SectionContext == PaperSectionContext.AbstractChinese)
                abstractCnStart = i;
            if (sectionStart == null && (ea.SectionContext == PaperSectionContext.Acknowledgment || ea.SectionContext == PaperSectionContext.Appendix))
                sectionStart = i;
        }

        // 分章节模式：只在正文入口和致谢/附录入口前插入 NextPage 分节符
        if (spec.Sections != null && spec.Sections.Count > 0)
        {
            // In per-section mode only two breaks are placed, before the body and before
            // acknowledgment/appendix; the contents, abstract and chapter breaks below are left
            // out.
            if (bodyStart is > 0)
                AddSectionBreakNextPage(paragraphs[bodyStart.Value - 1]);
            if (sectionStart is > 0)
                AddSectionBreakNextPage(paragraphs[sectionStart.Value - 1]);
            return;
        }

        // ---- 无分章节配置 ----
        if (bodyStart is > 0)
        {
            // The section properties on the paragraph before the body also get a decimal
            // PageNumberType starting at 1; a sectPr or PageNumberType already there is reused
            // rather than duplicated.
            var formula = paragraphs[bodyStart.Value - 1];
            AddSectionBreakNextPage(formula);
            var sp = formula.ParagraphProperties?.GetFirstChild<SectionProperties>();
            if (sp != null)
            {
                var pg = sp.GetFirstChild<PageNumberType>()
                         ?? sp.AppendChild(new PageNumberType());
                pg.Start = 1;
                pg.Format = NumberFormatValues.Decimal;
            }
        }
        if (tocStart is > 0)
            AddSectionBreakNextPage(paragraphs[tocStart.Value - 1]);
        if (abstractCnStart is > 0)
            AddSectionBreakNextPage(paragraphs[abstractCnStart.Value - 1]);

        int bodyHeadingCount = 0;
        // Heading1 paragraphs are counted from the body start, or from the top when there is no
        // body. The first one is skipped and each later one gets a break on the paragraph before
        // it. For example, with the body at 40 and heading1 at 40, 90 and 150, breaks go after
        // paragraphs 89 and 149.
        for (int i = bodyStart ?? 0; i < paragraphs.Count; i++)
        {
            if (!paraMap.TryGetValue(paragraphs[i], out var a)) continue;
            if (a.MappedStyleKey == "heading1")
            {
                bodyHeadingCount++;
                if (bodyHeadingCount > 1 && i > 0)
                    AddSectionBreakNextPage(paragraphs[i - 1]);
            }
        }
    }

    // ================================================================
    // 段落格式设置
    // ================================================================

    public static void ApplyStyleToParagraph(Paragraph para, ResolvedParagraphStyle style, PaperFormatSpecification spec)
    {
        // Order matters: legacy decorations are cleared before anything is written, and headings
        // are trimmed and titles spaced while the original runs still exist. The style id is set
        // before the keyword branch, which rebuilds the runs and returns without touching
        // alignment, line spacing, indentation or before/after spacing.
        var pPr = EnsureParagraphProperties(para);

        // 清理可能残留的原始格式
        ClearLegacyFormatting(para, pPr);

        // 标题段落: 清理前导空白
        if (IsHeadingKey(style.StyleKey))
        {
            TrimLeadingWhitespace(para);
        }

        // 间隔标题（如「摘 要」「目 录」）规范字间空格
        if (spec.SpacedTitleStyles.Count > 0 && spec.SpacedTitleStyles.Contains(style.StyleKey))
        {
            // Only keys listed in SpacedTitleStyles are spaced, and only when a single Text node
            // holds the whole title.
            NormalizeTitleSpacing(para);
        }

        // 设置段落样式 + 对齐 + 间距 + 缩进 + 文本格式
        string wordStyleId = ResolveWordStyleId(style.StyleKey);
        pPr.ParagraphStyleId = new ParagraphStyleId { Val = wordStyleId };

        // 关键词段落需要混合字符级格式（标签和正文使用不同的字体规则），
        // 所以走专用分支；其他段落按整段的 font/size/bold/italic 统一应用。
        if (style.StyleKey is "keyword_content" or "keyword_content_en")
        {
            ApplyKeywordContentFormat(para, pPr, spec, style.StyleKey);
            return;
        }
        ApplyAlignment(pPr, style);
        ApplyLineSpacing(pPr, style);
        ApplyIndentation(pPr, style);
        ApplySpacing(pPr, style);
        // Snap-to-grid is switched off so the line spacing written above is not adjusted to the
        // document grid.
        pPr.SnapToGrid = new SnapToGrid { Val = false };
        ApplyRunFormat(para, pPr, style);
    }

    /// <summary>
    /// 关键词段落专用格式化。把段落内文本按"关键词/关键字："前缀拆成 label 和 content 两个
    /// 运行分别应用规则中指定的字体/字号；label 是 <c>keyword_label*</c>，
    /// content 是 <c>keyword_content*</c>，两个 Run 各自走 <see cref="ApplyFontToRunProperties"/>，
    /// 这样两条规则的字体差异不会互相覆盖。
    /// 找不到冒号时退化为整段使用 content 样式。
    /// </summary>
    private static void ApplyKeywordContentFormat(
        Paragraph para, ParagraphProperties pPr, PaperFormatSpecification spec, string styleKey)
    {
        // 拼出段落全文，定位冒号位置（"：" 或 ":" 都尝试）
        var fullText = string.Concat(para.Descendants<Text>().Select(t => t.Text));
        // The label ends right after the first marker in list order that occurs anywhere in the
        // text, matched case-insensitively, so list order decides, not position. For example,
        // 'Keywords: deep learning; graph' gives the label 'Keywords:' and the content ' deep
        // learning; graph'. Any text before the marker also lands in the label run.
        bool isEnglish = styleKey == "keyword_content_en";
        string[] markers = isEnglish
            ? new[] { "Key words:", "Key Words:", "KEY WORDS:", "Keywords:", "keywords:", "KEYWORDS:" }
            : new[] { "关键词：", "关键词:", "关键字：", "关键字:" };
        int colonIdx = -1;
        foreach (var marker in markers)
        {
            var idx = fullText.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
            {
                colonIdx = idx + marker.Length;
                break;
            }
        }

        // A found marker always makes colonIdx at least its own length, so this branch only runs
        // when no marker matched; the runs then keep their text and all take the content font.
        if (colonIdx <= 0)
        {
            // 无冒号：整段按 content 样式兜底
            var contentStyle = isEnglish ? spec.Fonts.KeywordContentEn : spec.Fonts.KeywordContent;
            ApplyRunFormat(para, pPr, CreateStyleFromFontSpec(styleKey, "关键词内容", contentStyle));
            return;
        }

        var labelFont = isEnglish ? spec.Fonts.KeywordLabelEn : spec.Fonts.KeywordLabel;
        var contentFont = isEnglish ? spec.Fonts.KeywordContentEn : spec.Fonts.KeywordContent;
        var labelStyle = CreateStyleFromFontSpec(isEnglish ? "keyword_label_en" : "keyword_label",
            isEnglish ? "英文关键词标签" : "关键词标签", labelFont);
        var contentStyleR = CreateStyleFromFontSpec(isEnglish ? "keyword_content_en" : "keyword_content",
            isEnglish ? "英文关键词内容" : "关键词内容", contentFont);

        // 重建段落：按冒号切成 label + content 两个 Run 分别设字体
        foreach (var r in para.Elements<Run>().ToList()) r.Remove();

        // The direct child runs are gone and at most two new runs hold the joined text, so per-run
        // formatting, tabs and breaks of the original runs are lost; only font, size, bold and
        // italic are set on the new ones.
        var rLabel = new Run { RunProperties = new RunProperties() };
        ApplyFontToRunProperties(rLabel.RunProperties, labelStyle);
        rLabel.AppendChild(new Text(fullText[..colonIdx]) { Space = SpaceProcessingModeValues.Preserve });
        para.AppendChild(rLabel);

        // When the marker ends the paragraph, e.g. '关键词：' alone, only the label run is added.
        if (colonIdx < fullText.Length)
        {
            var rContent = new Run { RunProperties = new RunProperties() };
            ApplyFontToRunProperties(rContent.RunProperties, contentStyleR);
            rContent.AppendChild(new Text(fullText[colonIdx..]) { Space = SpaceProcessingModeValues.Preserve });
            para.AppendChild(rContent);
        }
    }

    /// <summary>
    /// 把 FontSpec 转换为一个轻量 ResolvedParagraphStyle。
    /// 关键词 label/content 需要独立的字符格式，故提供此辅助。
    /// </summary>
    private static ResolvedParagraphStyle CreateStyleFromFontSpec(string key, string displayName, FontSpec font) => new()
    {
        StyleKey = key,
        DisplayName = displayName,
        Font = font
    };

    /// <summary>
    /// Unlike ApplyCharFormatToRun, this writes FontName into all four font slots and ignores
    /// FontNameWestern. Bold and italic are always written with explicit true/false values, so
    /// inherited settings can't show through. Size is the plain ToString of FontSize × 2, so 10.5
    /// gives 21.
    /// </summary>
    private static void ApplyFontToRunProperties(RunProperties rPr, ResolvedParagraphStyle style)
    {
        if (rPr == null) return;
        var font = style.Font;
        rPr.RemoveAllChildren<RunFonts>();
        rPr.RemoveAllChildren<FontSize>();
        rPr.RemoveAllChildren<FontSizeComplexScript>();
        rPr.RemoveAllChildren<Bold>();
        rPr.RemoveAllChildren<Italic>();
        if (!string.IsNullOrEmpty(font.FontName))
        {
            rPr.AppendChild(new RunFonts
            {
                Ascii = font.FontName,
                HighAnsi = font.FontName,
                EastAsia = font.FontName,
                ComplexScript = font.FontName
            });
        }
        if (font.FontSize > 0)
        {
            var halfPt = (font.FontSize * 2).ToString();
            rPr.AppendChild(new FontSize { Val = halfPt });
            rPr.AppendChild(new FontSizeComplexScript { Val = halfPt });
        }
        rPr.AppendChild(new Bold { Val = font.Bold });
        rPr.AppendChild(new BoldComplexScript { Val = font.Bold });
        rPr.AppendChild(new Italic { Val = font.Italic });
        rPr.AppendChild(new ItalicComplexScript { Val = font.Italic });
    }

    /// <summary>
    /// The whole indentation element is replaced, so any left or hanging indent the image paragraph
    /// had is dropped as well, not only the first-line indent.
    /// </summary>
    internal static void ApplyImageParagraphAlignment(Paragraph para)
    {
        var pPr = EnsureParagraphProperties(para);
        pPr.Justification = new Justification { Val = JustificationValues.Center };
        pPr.Indentation = new Indentation { FirstLine = "0" }; // 图片段落无首行缩进
    }

    /// <summary>
    /// The paragraph is always centred. A caption carried in the same paragraph (ImageCaptionText)
    /// is styled only when ParagraphAnalyzer.DetectCaptionKind reports figure, table or note and
    /// the matching style key exists in the map.
    /// </summary>
    private static void ApplyImageParagraphFormat(
        Paragraph para, Dictionary<string, ResolvedParagraphStyle> styleMap,
        EnhancedParagraphAnalysis enhanced)
    {
        // 1. 图片段落: 居中对齐
        ApplyImageParagraphAlignment(para);

        // 2. 图片段落内附带的题注文本
        var caption = enhanced.ImageCaptionText;
        if (string.IsNullOrWhiteSpace(caption))
            return;

        // 3. 将题注转换为对应的题注样式
        var kind = ParagraphAnalyzer.DetectCaptionKind(caption);
        string? captionKey = kind switch
        {
            ParagraphAnalyzer.CaptionKind.Figure => "figure_caption",
            ParagraphAnalyzer.CaptionKind.Table => "table_caption",
            ParagraphAnalyzer.CaptionKind.Note => "caption_note",
            _ => null
        };
        if (captionKey == null || !styleMap.TryGetValue(captionKey, out var captionStyle))
            return;

        // 4. 在图片之后的文本 Run 上应用题注字体样式
        bool foundDrawing = false;
        // Only text runs after the first image run take the caption font; runs before the image
        // and the image runs themselves are left as they are.
        foreach (var run in para.Elements<Run>())
        {
            // 图片 Run 保持原样
            if (HasAnyImage(run))
            {
                foundDrawing = true;
            }
            else if (foundDrawing)
            {
                // 图片之后的文本 Run → 题注字体
                var hasText = run.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text));
                if (hasText)
                    ApplyCharFormatToRun(run, captionStyle);
            }
        }
    }

    /// <summary>
    /// Existing justification and tab stops are dropped and the first-line indent is zeroed in
    /// every case. A numbered formula is then laid out with tabs, while an unnumbered one is simply
    /// centred. Line and before/after spacing come from the style; fonts are not touched.
    /// </summary>
    private static void ApplyMathParagraphFormat(Paragraph para, ResolvedParagraphStyle style, PaperFormatSpecification spec)
    {
        var pPr = EnsureParagraphProperties(para);
        pPr.RemoveAllChildren<Justification>();
        pPr.RemoveAllChildren<Tabs>();
        
        pPr.Indentation = new Indentation { FirstLine = "0" };
        pPr.SnapToGrid = new SnapToGrid { Val = false };
        
        // 处理右侧公式编号
        string? tagText = ExtractFormulaTag(para);
        // With a tag the paragraph becomes tab, formula, tab, tag, with a centre stop at half the
        // text width and a right stop at the full width. For 30 mm and 25 mm margins the width is
        // 11906 − 1700 − 1417 = 8789 twips, giving stops at 4394 and 8789.
        if (!string.IsNullOrEmpty(tagText))
        {
            int pageTextWidth = ComputePageTextWidth(spec);
            int centerPos = pageTextWidth / 2;
            int rightPos = pageTextWidth;
            
            // 配置制表位：居中 0.5W、右侧 W
            var tabs = new Tabs();
            tabs.AppendChild(new TabStop { Val = TabStopValues.Center, Position = centerPos });
            tabs.AppendChild(new TabStop { Val = TabStopValues.Right, Position = rightPos });
            pPr.AppendChild(tabs);
            
            // Children are snapshotted before clearing. Only math elements and runs holding the
            // whole '(tag)' are put back; any other run, bookmark or element is discarded, and the
            // tag survives only if one run holds it whole.
            var allChildren = para.ChildElements.ToList();
            var mathElements = allChildren
                .Where(c => c is DocumentFormat.OpenXml.Math.OfficeMath || c is DocumentFormat.OpenXml.Math.Paragraph)
                .ToList();
            var textRuns = allChildren.OfType<Run>()
                .Where(r => HasTagText(r, tagText))
                .ToList();
            
            foreach (var child in allChildren)
                child.Remove();
            
            // The paragraph properties were removed with the other children and are put back
            // first, because pPr must be a paragraph's first child.
            para.AppendChild(pPr);
            
            var run1 = new Run(new TabChar());
            para.AppendChild(run1);
            
            foreach (var math in mathElements)
            {
                para.AppendChild(math.CloneNode(true));
            }
            
            var run2 = new Run(new TabChar());
            para.AppendChild(run2);
            
            foreach (var run in textRuns)
            {
                para.AppendChild(run.CloneNode(true));
            }
        }
        else
        {
            pPr.Justification = new Justification { Val = JustificationValues.Center };
        }
        
        ApplyLineSpacing(pPr, style);
        ApplySpacing(pPr, style);
    }

    /// <summary>
    /// Only ordinary Text nodes are read, so the formula's own math text is not searched. The final
    /// half-width parenthesised group must be a number, two numbers joined by '.' or '-', or that
    /// with one leading letter. '(3.1)' gives 3.1, '(2-4)' gives 2-4 and '(A2.1)' gives A2.1; '(a)'
    /// or a full-width '（3.1）' gives null.
    /// </summary>
    private static string? ExtractFormulaTag(Paragraph para)
    {
        string fullText = string.Concat(para.Descendants<Text>().Select(t => t.Text)).Trim();
        if (string.IsNullOrEmpty(fullText)) return null;
        
        var m = System.Text.RegularExpressions.Regex.Match(fullText, @"\(([^)]+)\)\s*$");
        if (m.Success)
        {
            string content = m.Groups[1].Value.Trim();
            if (System.Text.RegularExpressions.Regex.IsMatch(content, @"^[\d]+[.\-][\d]+$|^[\d]+$|^[A-Za-z]?\d+[.\-]\d+$"))
                return content;
        }
        return null;
    }

    /// <summary>
    /// The tag must appear with half-width parentheses inside this one run's text.
    /// </summary>
    private static bool HasTagText(Run run, string tagText)
    {
        string text = string.Concat(run.Descendants<Text>().Select(t => t.Text));
        return text.Contains($"({tagText})");
    }

    /// <summary>
    /// Margins are multiplied by 56.6929 (1440/25.4, twips per millimetre) and truncated, then
    /// subtracted from a fixed page width of 11906 twips; the result is in twips.
    /// </summary>
    private static int ComputePageTextWidth(PaperFormatSpecification spec)
    {
        var p = spec.PageLayout;
        int leftTw = (int)(p.MarginLeft * 56.6929);
        int rightTw = (int)(p.MarginRight * 56.6929);
        return 11906 - leftTw - rightTw;
    }

    /// <summary>
    /// 表格内段落格式化：按样式对齐、无首行缩进、可选独立行距
    /// </summary>
    private static void ApplyTableCellFormat(Paragraph para, ResolvedParagraphStyle style, double? tableLineSpacing = null)
    {
        // Alignment comes from the cell style and the first-line indent is always reset. A
        // positive tableLineSpacing is a multiple of single spacing, e.g. 1.25 × 240 = 300 with
        // the auto rule. That branch replaces the whole spacing element and drops any before/after
        // set earlier; without it, earlier spacing stays.
        var pPr = EnsureParagraphProperties(para);

        ApplyAlignment(pPr, style);
        pPr.Indentation = new Indentation { FirstLine = "0" };

        // 表格内独立行距（当规则中设置了 TableInnerLineSpacing 时覆盖默认行距）
        if (tableLineSpacing is > 0)
        {
            pPr.SpacingBetweenLines = new SpacingBetweenLines
            {
                Line = ((int)(tableLineSpacing.Value * 240)).ToString(),
                LineRule = LineSpacingRuleValues.Auto
            };
        }

        ApplyRunFormat(para, pPr, style);
    }

    /// <summary>
    /// New properties go in at index 0 because pPr must come first among a paragraph's children.
    /// </summary>
    private static ParagraphProperties EnsureParagraphProperties(Paragraph para)
    {
        var pPr = para.ParagraphProperties ?? new ParagraphProperties();
        if (para.ParagraphProperties == null)
            para.InsertAt(pPr, 0);
        return pPr;
    }

    /// <summary>
    /// 清理原始文档中可能干扰段落格式的属性（段落级 + 字符级）
    /// 包括：段落底纹/边框、字符底纹/高亮/删除线/下划线/边框/自定义间距
    /// </summary>
    private static void ClearLegacyFormatting(Paragraph para, ParagraphProperties pPr)
    {
        // 段落级清理
        if (pPr.Shading != null)
        {
            // Each property is detached and its typed slot set to null; runs at any depth,
            // including inside hyperlinks, are cleaned. Underline and character spacing are
            // removed too, so underlines in a mapped paragraph do not survive formatting.
            pPr.Shading.Remove();
            pPr.Shading = null;
        }
        if (pPr.ParagraphBorders != null)
        {
            pPr.ParagraphBorders.Remove();
            pPr.ParagraphBorders = null;
        }

        // 字符级清理 — 逐个 Run 清理
        foreach (var run in para.Descendants<Run>())
        {
            var rPr = run.RunProperties;
            if (rPr == null) continue;

            if (rPr.Shading != null)
            {
                rPr.Shading.Remove();
                rPr.Shading = null;
            }
            if (rPr.Highlight != null)
            {
                rPr.Highlight.Remove();
                rPr.Highlight = null;
            }
            if (rPr.Strike != null)
            {
                rPr.Strike.Remove();
                rPr.Strike = null;
            }
            if (rPr.DoubleStrike != null)
            {
                rPr.DoubleStrike.Remove();
                rPr.DoubleStrike = null;
            }
            if (rPr.Underline != null)
            {
                rPr.Underline.Remove();
                rPr.Underline = null;
            }
            if (rPr.Border != null)
            {
                rPr.Border.Remove();
                rPr.Border = null;
            }
            if (rPr.Spacing != null)
            {
                rPr.Spacing.Remove();
                rPr.Spacing = null;
            }
        }
    }

    /// <summary>
    /// An empty alignment keeps the paragraph's current justification. Otherwise English or Chinese
    /// names for centre, right and left are accepted after trimming and lower-casing, and every
    /// other value, 'justify' included, becomes justified (Both).
    /// </summary>
    private static void ApplyAlignment(ParagraphProperties pPr, ResolvedParagraphStyle style)
    {
        string alignment = style.Font.Alignment;
        if (string.IsNullOrEmpty(alignment)) return;

        switch (alignment.Trim().ToLowerInvariant())
        {
            case "center" or "centre" or "居中" or "中间":
                pPr.Justification = new Justification { Val = JustificationValues.Center };
                break;
            case "right" or "右对齐" or "居右":
                pPr.Justification = new Justification { Val = JustificationValues.Right };
                break;
            case "left" or "左对齐" or "居左":
                pPr.Justification = new Justification { Val = JustificationValues.Left };
                break;
            default:
                pPr.Justification = new Justification { Val = JustificationValues.Both };
                break;
        }
    }

    /// <summary>
    /// A value of 0 or less keeps the current line spacing. Rule names match case-sensitively, so
    /// only 'exact' and 'atLeast' change the rule and anything else is auto, where Line counts
    /// 240ths of a line (360 = 1.5 lines). The existing spacing element is reused, so its
    /// before/after survive until ApplySpacing.
    /// </summary>
    private static void ApplyLineSpacing(ParagraphProperties pPr, ResolvedParagraphStyle style)
    {
        int lineVal = style.LineSpacingTwips;
        if (lineVal <= 0) return;

        var lineRule = style.LineSpacingRule switch
        {
            "exact" => LineSpacingRuleValues.Exact,
            "atLeast" => LineSpacingRuleValues.AtLeast,
            _ => LineSpacingRuleValues.Auto // "auto" 或默认
        };

        var spacing = pPr.SpacingBetweenLines ?? new SpacingBetweenLines();
        spacing.Line = lineVal.ToString();
        spacing.LineRule = lineRule;
        pPr.SpacingBetweenLines = spacing;
    }

    /// <summary>
    /// Cases are tried in order: a hanging indent wins over a left indent, which wins over a plain
    /// first-line indent. Each case replaces the whole Indentation element, so source values never
    /// mix with the rule's; with a hanging indent, any first-line setting in the rule is ignored.
    /// </summary>
    private static void ApplyIndentation(ParagraphProperties pPr, ResolvedParagraphStyle style)
    {
        if (style.HangingIndentChars > 0)
        {
            pPr.Indentation = new Indentation
            {
                Left = style.LeftIndentTwips.ToString(),
                Hanging = style.HangingIndentTwips.ToString()
            };
        }
        else if (style.LeftIndentChars > 0)
        {
            pPr.Indentation = new Indentation
            {
                Left = style.LeftIndentTwips.ToString(),
                FirstLine = style.FirstLineIndentChars > 0
                    ? style.FirstLineIndentTwips.ToString()
                    : "0"
            };
        }
        else if (style.FirstLineIndentChars > 0)
        {
            pPr.Indentation = new Indentation { FirstLine = style.FirstLineIndentTwips.ToString() };
        }
        else
        {
            // 重置无缩进 — 必须显式写入 FirstLine="0" 覆盖 Normal 样式可能带来的首行缩进
            pPr.Indentation = new Indentation { FirstLine = "0" };
        }
    }

    /// <summary>
    /// The element filled by ApplyLineSpacing is reused, so Line and LineRule stay; only
    /// Before/After and their line-based counterparts change.
    /// </summary>
    private static void ApplySpacing(ParagraphProperties pPr, ResolvedParagraphStyle style)
    {
        var spacing = pPr.SpacingBetweenLines ?? new SpacingBetweenLines();
        // 没有指定段前/段后时, 重置为 0 确保 Normal 样式的间距不会泄漏进来
        spacing.Before = style.SpacingBefore > 0 ? style.SpacingBeforeTwips.ToString() : "0";
        spacing.After = style.SpacingAfter > 0 ? style.SpacingAfterTwips.ToString() : "0";
        // 清除按行计的段前/段后（可能从 Normal 样式继承）
        spacing.BeforeLines = null;
        spacing.AfterLines = null;
        pPr.SpacingBetweenLines = spacing;
    }

    private static void ApplyRunFormat(
        Paragraph para, ParagraphProperties pPr, ResolvedParagraphStyle style)
    {
        // 段落级，设置整段统一格式并清理混入的其他格式
        var font = style.Font;
        // A rule with no size, no font names and neither bold nor italic changes nothing, not even
        // the paragraph mark. Otherwise bold and italic are always written explicitly, so a rule
        // without bold removes bold from every non-image run.
        if (font.FontSize <= 0 && string.IsNullOrEmpty(font.FontName) &&
            string.IsNullOrEmpty(font.FontNameWestern) && !font.Bold && !font.Italic)
            return;

        // The size is truncated to whole half-points: 10.5pt gives 21, 10.3pt gives 20.
        int halfPoint = (int)(font.FontSize * 2);

        // 段落标记字符格式
        var rPr = new ParagraphMarkRunProperties();
        if (!string.IsNullOrEmpty(font.FontName) || !string.IsNullOrEmpty(font.FontNameWestern))
        {
            var fonts = new RunFonts();
            if (!string.IsNullOrEmpty(font.FontNameWestern))
            {
                fonts.Ascii = font.FontNameWestern;
                fonts.HighAnsi = font.FontNameWestern;
            }
            if (!string.IsNullOrEmpty(font.FontName))
            {
                fonts.EastAsia = font.FontName;
            }
            rPr.AppendChild(fonts);
        }
        rPr.AppendChild(new Bold { Val = font.Bold });
        rPr.AppendChild(new BoldComplexScript { Val = font.Bold });
        rPr.AppendChild(new Italic { Val = font.Italic });
        rPr.AppendChild(new ItalicComplexScript { Val = font.Italic });
        if (font.FontSize > 0)
        {
            rPr.AppendChild(new FontSize { Val = halfPoint.ToString() });
            rPr.AppendChild(new FontSizeComplexScript { Val = halfPoint.ToString() });
        }

        // The paragraph mark gets a fresh property set in place of the old one, so an empty line's
        // mark takes the same font and size as the text.
        pPr.ParagraphMarkRunProperties = rPr;

        // 对每个运行设置统一格式
        foreach (var run in para.Descendants<Run>())
        {
            // Descendants reaches runs nested in hyperlinks, fields and similar containers, not
            // only direct children.
            ApplyCharFormatToRun(run, style);
        }
    }

    /// <summary>
    /// Font names are merged into the run's existing RunFonts, so slots the rule leaves empty keep
    /// their old values, e.g. Ascii when only FontName is given, or the complex-script font. Size
    /// is written only when positive, and bold and italic are always set. A black rule colour is
    /// not written, so an existing run colour stays.
    /// </summary>
    private static void ApplyCharFormatToRun(Run run, ResolvedParagraphStyle style)
    {
        // 跳过包含图片的 Run
        if (HasAnyImage(run))
            return;

        var font = style.Font;
        var rPr = run.RunProperties ?? new RunProperties();
        if (run.RunProperties == null)
            run.InsertAt(rPr, 0);
        
        // 字体名、字号、加粗、斜体、字色
        if (!string.IsNullOrEmpty(font.FontName) || !string.IsNullOrEmpty(font.FontNameWestern))
        {
            var fonts = rPr.RunFonts ?? new RunFonts();
            if (!string.IsNullOrEmpty(font.FontNameWestern))
            {
                fonts.Ascii = font.FontNameWestern;
                fonts.HighAnsi = font.FontNameWestern;
            }
            if (!string.IsNullOrEmpty(font.FontName))
            {
                fonts.EastAsia = font.FontName;
            }
            rPr.RunFonts = fonts;
        }

        if (font.FontSize > 0)
        {
            int halfPoint = (int)(font.FontSize * 2);
            rPr.FontSize = new FontSize { Val = halfPoint.ToString() };
            rPr.FontSizeComplexScript = new FontSizeComplexScript { Val = halfPoint.ToString() };
        }

        rPr.Bold = new Bold { Val = font.Bold };
        rPr.BoldComplexScript = new BoldComplexScript { Val = font.Bold };
        rPr.Italic = new Italic { Val = font.Italic };
        rPr.ItalicComplexScript = new ItalicComplexScript { Val = font.Italic };
        if (!string.IsNullOrEmpty(font.Color) && !font.Color.TrimStart('#').Equals("000000", StringComparison.OrdinalIgnoreCase))
        {
            rPr.Color = new Color { Val = font.Color.TrimStart('#') };
        }
    }

    // ============================================================
    // Phase 5: 清理连续的空白段落（排除封面区域）
    // ============================================================
    /// <summary>
    /// 清理格式化后页面上遗留的多余空行和空页
    /// 1. 仅含分页/分栏符的空段落 → 移除
    /// 2. 连续空段落 → 按后续段落是否为标题决定保留
    /// 3. 最后再压缩剩余的连续空段落
    /// 封面/元数据区域段落被显式保护
    /// </summary>
    private static void CleanupBlankParagraphsAndPages(
        Body body, Dictionary<int, ParagraphAnalysis> analysisMap,
        Dictionary<string, ResolvedParagraphStyle> styleMap,
        Dictionary<Paragraph, ParagraphAnalysis>? paraMap = null)
    {
        // 从 analysisMap 构建段落文本前 20 字 → 分析结果的映射
        var analysisLookup = analysisMap.Values
            .Where(a => !string.IsNullOrWhiteSpace(a.Text))
            .GroupBy(a => a.Text.Length > 20 ? a.Text[..20] : a.Text, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // 第一步：清理只含分页/分栏符的空段落
        {
            var bodyChildren = body.ChildElements.ToList();
            var removable = new HashSet<Paragraph>();
            foreach (var el in bodyChildren)
            {
                if (el is not Paragraph p) continue;
                if (IsNonFormattedRegion(p, paraMap)) continue;
                var texts = p.Descendants<Text>().Select(t => t.Text ?? "").ToList();
                var joined = string.Concat(texts).Trim();
                var hasOmath = p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any();

                // 含文字、图片或公式的段落不删除
                if (!string.IsNullOrEmpty(joined) || HasAnyImage(p) || hasOmath) continue;

                bool hasPageBreaks = p.Descendants<Break>().ToList().Any(b =>
                    b.Type?.Value == BreakValues.Page || b.Type?.Value == BreakValues.Column);
                bool allRunsEmpty = p.Descendants<Run>().All(r =>
                    r.Descendants<Text>().All(t => string.IsNullOrWhiteSpace(t.Text)) &&
                    r.Descendants<Break>().All(b =>
                        b.Type?.Value != BreakValues.Page &&
                        b.Type?.Value != BreakValues.Column));

                if (hasPageBreaks && allRunsEmpty)
                    removable.Add(p);
            }
            foreach (var p in removable)
                p.Remove();
        }

        // From here on only paragraphs that are direct children of the body are considered; blank
        // paragraphs inside table cells are never removed by this method.
        var bodyChildren2 = body.ChildElements.OfType<Paragraph>().ToList();

        // 预标记需要移除的段落
        var toRemove = new HashSet<Paragraph>();

        // Blank runs are found as [i, j). A run that reaches the end of the body is dropped
        // entirely. One or two blanks directly before a heading-type paragraph whose style has
        // space before are kept; any other run is marked. E.g. blanks at 3 and 4 before a heading
        // at 5 (j − i = 2) stay, while three would all go.
        for (int i = 0; i < bodyChildren2.Count; i++)
        {
            if (IsBlank(bodyChildren2[i]))
            {
                // 向后查找第一个非空段落
                int j = i + 1;
                while (j < bodyChildren2.Count && IsBlank(bodyChildren2[j]))
                {
                    j++;
                }

                // 空行一直到文档末尾 → 全部移除
                if (j >= bodyChildren2.Count)
                {
                    for (int k = i; k < bodyChildren2.Count; k++)
                    {
                        if (IsBlank(bodyChildren2[k]))
                            toRemove.Add(bodyChildren2[k]);
                    }
                    break;
                }

                // 后续为带段前距的标题且空行较少时保留空行
                var nextStyle = GetParagraphStyle(bodyChildren2[j]);
                if (IsHeadingStyle(nextStyle))
                {
                    var headingGap = nextStyle!.SpacingBefore;
                    if (headingGap > 0 && j - i <= 2)
                    {
                        // Setting i to j − 1 lets the loop's i++ land on the heading;
                        // RemoveConsecutiveBlankParagraphs later reduces two kept blanks to the
                        // last one.
                        i = j - 1;
                        continue;
                    }
                }

                // 标记连续空行段落
                for (int k = i; k < j; k++)
                {
                    toRemove.Add(bodyChildren2[k]);
                }

                // 跳过已处理的空行段
                i = j - 1;
            }
        }

        // 第二次遍历真正移除
        foreach (var para in toRemove)
        {
            // Removal waits for this second pass so the index walk above runs over an unchanged
            // list.
            para.Remove();
        }

        // 清理剩余的连续空段落
        RemoveConsecutiveBlankParagraphs(body, paraMap);

        // A protected paragraph is never blank; otherwise blank means no visible text, image or
        // formula and no page break. Column breaks and plain line breaks don't stop a paragraph
        // counting as blank.
        bool IsBlank(Paragraph p)
        {
            if (IsNonFormattedRegion(p, paraMap)) return false;
            var text = string.Concat(p.Descendants<Text>().Select(t => t.Text)).Trim();
            if (!string.IsNullOrEmpty(text) || HasAnyImage(p) ||
                p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any())
                return false;
            return !p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page);
        }

        // The trimmed first 20 characters of the paragraph are looked up in analysisLookup, whose
        // keys are the untrimmed first 20 characters of each non-blank analysis; when several
        // analyses share a prefix the first one wins. A blank paragraph or a miss gives null.
        ResolvedParagraphStyle? GetParagraphStyle(Paragraph p)
        {
            var text = string.Concat(p.Descendants<Text>().Select(t => t.Text)).Trim();
            if (string.IsNullOrEmpty(text)) return null;
            var key = text.Length > 20 ? text[..20] : text;
            if (analysisLookup.TryGetValue(key, out var found) &&
                !string.IsNullOrEmpty(found.MappedStyleKey) &&
                styleMap.TryGetValue(found.MappedStyleKey, out var resolved))
                return resolved;
            return null;
        }

        // Narrower than IsHeadingKey: acknowledgment and appendix titles are left out, toc_title
        // is in, and the heading prefix is case-sensitive.
        static bool IsHeadingStyle(ResolvedParagraphStyle? s) =>
            s != null && (s.StyleKey.StartsWith("heading") || s.StyleKey == "toc_title" ||
                          s.StyleKey == "abstract_title_cn" || s.StyleKey == "abstract_title_en" ||
                          s.StyleKey == "ref_title");
    }

    /// <summary>
    /// 连续空段落只保留最后一个；图片段落之前的空段落全部移除
    /// 封面/声明/目录区域、图片、公式及含分页符的段落不算空段落
    /// </summary>
    private static void RemoveConsecutiveBlankParagraphs(Body body, Dictionary<Paragraph, ParagraphAnalysis>? paraMap = null)
    {
        // Blanks are gathered until the next non-blank paragraph. If that paragraph holds an
        // image, every gathered blank goes; otherwise only the last is kept. So blank, blank, text
        // keeps the second blank; blank, blank, image keeps none; and trailing blanks at the end
        // keep their last one.
        var paragraphs = body.ChildElements.OfType<Paragraph>().ToList();
        var pending = new List<Paragraph>();

        foreach (var p in paragraphs)
        {
            if (IsBlank(p))
            {
                pending.Add(p);
                continue;
            }

            if (HasAnyImage(p) && pending.Count > 0)
            {
                foreach (var blank in pending)
                    blank.Remove();
            }
            else
            {
                KeepLastOnly(pending);
            }
            pending.Clear();
        }

        KeepLastOnly(pending);

        static void KeepLastOnly(List<Paragraph> blanks)
        {
            if (blanks.Count <= 1) return;
            var last = blanks[^1];
            foreach (var blank in blanks)
            {
                if (blank != last)
                    blank.Remove();
            }
        }

        // Protected, image, formula and page-break paragraphs never count as blank; only
        // whitespace text remains to decide.
        bool IsBlank(Paragraph p)
        {
            if (paraMap != null && paraMap.TryGetValue(p, out var a) &&
                IsNonFormattedRegion((a as EnhancedParagraphAnalysis)?.SectionContext))
                return false;
            if (HasAnyImage(p)) return false;
            if (p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any()) return false;
            if (p.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page)) return false;
            return string.IsNullOrWhiteSpace(string.Concat(p.Descendants<Text>().Select(t => t.Text)));
        }
    }

    // ============================================================
    // 规范化中文文本中的英文标点符号
    // ============================================================
    /// <summary>
    /// 中文文字上下文中的 ASCII 标点改为全角形式
    /// 保留小数和英文上下文中的 ASCII 标点
    /// 必须显式设置 Space=Preserve 防止 Word 吃掉首尾空格
    /// </summary>
    private static int NormalizeChinesePunctuation(Body body, Dictionary<Paragraph, ParagraphAnalysis> paraMap)
    {
        // Each Text node of each direct child run is scanned on its own, so a character at a node
        // edge sees '\0' there, which never counts as CJK. Neighbours come from the original text,
        // not the rewritten one: in '中,,' the first comma turns full-width, but the second, whose
        // left neighbour is still the half-width comma, stays.
        int count = 0;
        var paragraphs = CollectParagraphsFromBody(body);

        foreach (var p in paragraphs)
        {
            // 跳过封面、声明、目录区域的段落 — 元数据不应被强制修改
            if (paraMap.TryGetValue(p, out var analysis))
            {
                var ctx = (analysis as EnhancedParagraphAnalysis)?.SectionContext;
                if (ctx is PaperSectionContext.Cover or PaperSectionContext.Declaration or PaperSectionContext.TableOfContents)
                    continue;
            }
            foreach (var r in p.Elements<Run>())
            {
                foreach (var t in r.Elements<Text>())
                {
                    var text = t.Text;
                    if (string.IsNullOrEmpty(text)) continue;

                    var sb = new StringBuilder(text.Length);
                    bool changed = false;

                    for (int i = 0; i < text.Length; i++)
                    {
                        char c = text[i];
                        char left = i > 0 ? text[i - 1] : '\0';
                        char right = i + 1 < text.Length ? text[i + 1] : '\0';

                        // 规范化标点
                        char fixedChar = NormalizePunctChar(c, left, right);
                        if (fixedChar != c) changed = true;
                        sb.Append(fixedChar);
                    }

                    if (changed)
                    {
                        var newText = sb.ToString();
                        if (newText != text)
                        {
                            t.Text = newText;
                            t.Space = SpaceProcessingModeValues.Preserve;
                            count++;
                        }
                    }
                }
            }
        }

        // The count is of changed Text nodes, not of characters.
        return count;
    }

    /// <summary>
    /// 判断字符是否为 CJK 字符或全角标点符号
    /// </summary>
    public static bool IsCjkOrFullWidth(char c)
    {
        // Only these four ranges count. CJK symbols such as U+3001 and U+3002, kana, Hangul and
        // supplementary-plane ideographs do not, so a comma right after '。' changes only if its
        // right neighbour qualifies.
        return (c >= '\u4E00' && c <= '\u9FFF') || // CJK 统一表意文字
               (c >= '\u3400' && c <= '\u4DBF') || // CJK 扩展 A
               (c >= '\uF900' && c <= '\uFAFF') || // CJK 兼容表意文字
               (c >= '\uFF01' && c <= '\uFF5E');  // 全角 ASCII 形式
    }

    /// <summary>
    /// 规范化中文论文中的 ASCII 标点符号
    /// 规则：如果标点在中文文字上下文中 → 转换为中文标点
    /// </summary>
    public static char NormalizePunctChar(char c, char left, char right)
    {
        // 逗号：仅在中文上下文中转换
        if (c == ',')
        {
            // Commas convert when either neighbour is CJK; colons, semicolons, full stops and
            // closing brackets look left, and opening brackets look right. For example, '数据,分析'
            // gives '数据，分析' and 'Fig,图' gives 'Fig，图', while 'a,b' stays.
            if (IsCjkOrFullWidth(left) || IsCjkOrFullWidth(right))
                return '\uFF0C';
        }

        // 冒号：左邻为中文时转换为全角冒号
        if (c == ':')
        {
            if (IsCjkOrFullWidth(left))
                return '\uFF1A';
        }

        // 分号：左邻为中文时转换为全角分号
        if (c == ';')
        {
            if (IsCjkOrFullWidth(left))
                return '\uFF1B';
        }

        // 句点：左边中文且右边不是数字（排除小数）
        if (c == '.')
        {
            // The digit check keeps '年.5' unchanged because a digit follows, while '完成.' at the
            // end of a node (right neighbour '\0') becomes '。'.
            if (IsCjkOrFullWidth(left) && !char.IsDigit(right))
                return '\u3002';
        }

        // 左括号：右邻为中文时转换为全角括号
        if (c == '(')
        {
            // Brackets are judged independently: in '(图1)' the '(' turns full-width because '图'
            // follows, but ')' follows '1' and stays half-width.
            if (IsCjkOrFullWidth(right))
                return '\uFF08';
        }

        // 右括号：左邻为中文时转换为全角括号
        if (c == ')')
        {
            if (IsCjkOrFullWidth(left))
                return '\uFF09';
        }

        return c;
    }

    /// <summary>
    /// Removes at most one blank paragraph between a caption and its object: after a table caption
    /// when a table follows the blank, and before a figure caption when an image paragraph precedes
    /// it. Before a note caption, a preceding table or image counts. Only top-level body elements
    /// are scanned, from a snapshot, so removed paragraphs stay in the list and indexes don't
    /// shift.
    /// </summary>
    private static void ApplyCaptionProximity(
        Body body,
        Dictionary<Paragraph, ParagraphAnalysis> paraMap)
    {
        var children = body.ChildElements.ToList();
        if (paraMap == null) return;

        for (int i = 0; i < children.Count; i++)
        {
            if (children[i] is not Paragraph para) continue;
            if (!paraMap.TryGetValue(para, out var analysis)) continue;
            if (string.IsNullOrEmpty(analysis.MappedStyleKey)) continue;
            if (IsNonFormattedRegion((analysis as EnhancedParagraphAnalysis)?.SectionContext))
                continue;

            string styleKey = analysis.MappedStyleKey;

            if (styleKey == "table_caption")
            {
                if (i + 2 < children.Count)
                {
                    if (children[i + 1] is Paragraph emptyPara && IsBlank(emptyPara) && !IsCoverPara(emptyPara) && children[i + 2] is Table)
                    {
                        emptyPara.Remove();
                    }
                }
            }
            else if (styleKey == "figure_caption")
            {
                if (i - 2 >= 0)
                {
                    if (children[i - 1] is Paragraph emptyPara && IsBlank(emptyPara) && !IsCoverPara(emptyPara))
                    {
                        if (children[i - 2] is Paragraph imagePara && IsImagePara(imagePara))
                        {
                            emptyPara.Remove();
                        }
                    }
                }
            }
            else if (styleKey == "caption_note")
            {
                if (i - 2 >= 0)
                {
                    if (children[i - 1] is Paragraph emptyPara && IsBlank(emptyPara) && !IsCoverPara(emptyPara))
                    {
                        if (children[i - 2] is Table || (children[i - 2] is Paragraph pNote && IsImagePara(pNote)))
                        {
                            emptyPara.Remove();
                        }
                    }
                }
            }
        }

        // Unlike the cleanup tests, this one looks only at text and images; region, formulas and
        // page breaks are judged by the callers' other conditions, if at all.
        bool IsBlank(Paragraph p)
        {
            var text = string.Concat(p.Descendants<Text>().Select(t => t.Text));
            return string.IsNullOrWhiteSpace(text) && !HasAnyImage(p);
        }

        // Falls back to the analysis HasDrawing flag when no image element is found in the
        // paragraph.
        bool IsImagePara(Paragraph p)
        {
            if (!HasAnyImage(p))
            {
                if (paraMap.TryGetValue(p, out var a))
                {
                    return (a as EnhancedParagraphAnalysis)?.HasDrawing ?? false;
                }
                return false;
            }
            return true;
        }

        bool IsCoverPara(Paragraph p) => IsNonFormattedRegion(p, paraMap);
    }

    // ============================================================
    // 格式化脚注/尾注段落
    // ============================================================
    private static int ApplyNoteStyles(
        WordprocessingDocument doc,
        Dictionary<string, ResolvedParagraphStyle> styleMap)
    {
        // Runs only when the spec has a footnote rule, and that rule serves both footnotes and
        // endnotes. Separator and continuation notes are skipped. Every paragraph directly under a
        // remaining note gets the body-text sequence of alignment, spacing, indentation and runs,
        // without style id, legacy cleanup or keyword handling. Returns the number of paragraphs
        // formatted.
        if (!styleMap.TryGetValue("footnote", out var noteStyle)) return 0;

        var mainPart = doc.MainDocumentPart;
        if (mainPart == null) return 0;

        var allNotes = new List<OpenXmlElement>();

        // 脚注
        if (mainPart.FootnotesPart?.Footnotes != null)
        {
            allNotes.AddRange(mainPart.FootnotesPart.Footnotes.Elements<Footnote>());
        }

        // 尾注
        if (mainPart.EndnotesPart?.Endnotes != null)
        {
            allNotes.AddRange(mainPart.EndnotesPart.Endnotes.Elements<Endnote>());
        }

        int count = 0;
        foreach (var note in allNotes)
        {
            // 跳过分隔线和 continuation notice
            var noteType = (note as Footnote)?.Type?.Value
                ?? (note as Endnote)?.Type?.Value;
            if (noteType.HasValue &&
                (object.Equals(noteType, FootnoteEndnoteValues.Separator) ||
                 object.Equals(noteType, FootnoteEndnoteValues.ContinuationSeparator) ||
                 object.Equals(noteType, FootnoteEndnoteValues.ContinuationNotice)))
            {
                continue;
            }

            foreach (var paragraph in note.Elements<Paragraph>())
            {
                var pPr = EnsureParagraphProperties(paragraph);
                ApplyAlignment(pPr, noteStyle);
                ApplyLineSpacing(pPr, noteStyle);
                ApplyIndentation(pPr, noteStyle);
                ApplySpacing(pPr, noteStyle);
                pPr.SnapToGrid = new SnapToGrid { Val = false };
                ApplyRunFormat(paragraph, pPr, noteStyle);
                count++;
            }
        }

        return count;
    }

    // ================================================================
    // 表格格式
    // ================================================================
    /// <summary>
    /// 表格居中、表头行重复、按规则设置边框并格式化单元格段落
    /// 首行全部为题注时，表头从第二行开始
    /// </summary>
    public static void ApplyTableStyle(
        Body body, PaperFormatSpecification spec,
        Dictionary<Paragraph, ParagraphAnalysis>? paraMap = null)
    {
        // Every table at any depth is handled, nested ones included. Centering and header repeat
        // happen whatever the style. An empty or 'None' style (any case) stops there, so cell
        // paragraphs keep the formatting earlier phases gave them.
        string tableStyle = spec.FigureTable?.TableStyle ?? "";
        var tables = body.Descendants<Table>().ToList();
        if (tables.Count == 0) return;

        var styleMap = spec.BuildStyleMap();
        styleMap.TryGetValue("table_header", out var headerStyle);
        styleMap.TryGetValue("table_body", out var bodyStyle);
        bool doubleBorder = !string.IsNullOrEmpty(spec.FigureTable?.TopBottomBorderStyle) &&
            spec.FigureTable!.TopBottomBorderStyle.Equals("double", StringComparison.OrdinalIgnoreCase);
        double? tableLineSpacing = spec.FigureTable?.TableInnerLineSpacing;

        foreach (var table in tables)
        {
            var rows = table.Elements<TableRow>().ToList();
            ApplyTableCentering(table);

            // A first row made only of caption paragraphs counts as a caption row when the table
            // has another row; the header is then row 1, and the caption row gets neither header
            // repeat nor cell formatting.
            int headerRowIndex = rows.Count > 1 && IsCaptionRow(rows[0], paraMap) ? 1 : 0;
            ApplyTableHeaderRepeat(table, headerRowIndex);

            if (string.IsNullOrEmpty(tableStyle) || tableStyle.Equals("None", StringComparison.OrdinalIgnoreCase))
                continue;

            // The switch is case-sensitive: 'Full' and 'Simple' pick their own borders, and any
            // other value, 'full' included, gets the three-line layout.
            switch (tableStyle)
            {
                case "Full":
                    ApplyFullTableBorders(table);
                    break;
                case "Simple":
                    ApplySimpleTableBorders(table);
                    break;
                default:
                    ApplyThreeLineTableBorders(table, doubleBorder, headerRowIndex);
                    break;
            }

            // The header row takes table_header and every later row table_body; a missing rule
            // skips those rows, and caption paragraphs inside cells are never reformatted.
            for (int r = headerRowIndex; r < rows.Count; r++)
            {
                var cellStyle = r == headerRowIndex ? headerStyle : bodyStyle;
                if (cellStyle == null) continue;

                foreach (var cell in rows[r].Elements<TableCell>())
                {
                    foreach (var p in cell.Elements<Paragraph>())
                    {
                        if (!IsCaptionParagraph(p, paraMap))
                            ApplyTableCellFormat(p, cellStyle, tableLineSpacing);
                    }
                }
            }
        }
    }

    private static bool IsCaptionParagraph(Paragraph p, Dictionary<Paragraph, ParagraphAnalysis>? paraMap)
    {
        if (paraMap == null || !paraMap.TryGetValue(p, out var a)) return false;
        return a.MappedStyleKey == "figure_caption" || a.MappedStyleKey == "table_caption" || a.MappedStyleKey == "caption_note";
    }

    /// <summary>
    /// A row with no paragraphs is never a caption row, and with a null map no paragraph counts as
    /// a caption.
    /// </summary>
    private static bool IsCaptionRow(TableRow row, Dictionary<Paragraph, ParagraphAnalysis>? paraMap)
    {
        var paras = row.Elements<TableCell>().SelectMany(c => c.Elements<Paragraph>()).ToList();
        return paras.Count > 0 && paras.All(p => IsCaptionParagraph(p, paraMap));
    }

    /// <summary>
    /// Existing table justifications are removed before the centred one is added, so only one
    /// remains.
    /// </summary>
    private static void ApplyTableCentering(Table table)
    {
        var tblPr = table.GetFirstChild<TableProperties>()
            ?? table.PrependChild(new TableProperties());

        tblPr.RemoveAllChildren<TableJustification>();
        tblPr.AppendChild(
            new TableJustification { Val = TableRowAlignmentValues.Center });
    }

    /// <summary>
    /// Only the single row at headerRowIndex is marked, so a header spanning several rows repeats
    /// just that one.
    /// </summary>
    private static void ApplyTableHeaderRepeat(Table table, int headerRowIndex = 0)
    {
        var headerRow = table.Elements<TableRow>().ElementAtOrDefault(headerRowIndex);
        if (headerRow == null) return;

        var trPr = headerRow.GetFirstChild<TableRowProperties>()
            ?? headerRow.PrependChild(new TableRowProperties());

        if (trPr.GetFirstChild<TableHeader>() == null)
        {
            trPr.AppendChild(new TableHeader());
        }
    }

    // ================================================================
    // 三线表边框设置
    // ================================================================
    private static void ApplyThreeLineTableBorders(Table table, bool doubleBorder = false, int headerRowIndex = 0)
    {
        // Only the top and bottom table borders are drawn; all side and inside lines are turned
        // off.
        var tblPr = table.GetFirstChild<TableProperties>()
            ?? table.PrependChild(new TableProperties());

        var borderValue = doubleBorder ? BorderValues.Double : BorderValues.Single;
        uint borderSize = (uint)(doubleBorder ? 4 : 12);    // 单线 1.5 磅（12 个 1/8 磅），双线各 0.5 磅
        uint insideH = (uint)(doubleBorder ? 4 : 6);         // 表头下横线：单线时 0.75 磅

        tblPr.TableBorders = new TableBorders(
            new TopBorder
            {
                Val = borderValue,
                Size = borderSize,
                Color = "000000",
                Space = 0U
            },
            new LeftBorder
            {
                Val = BorderValues.None,
                Size = 0U,
                Space = 0U
            },
            new BottomBorder
            {
                Val = borderValue,
                Size = borderSize,
                Color = "000000",
                Space = 0U
            },
            new RightBorder
            {
                Val = BorderValues.None,
                Size = 0U,
                Space = 0U
            },
            new InsideHorizontalBorder
            {
                Val = BorderValues.None,
                Size = 0U,
                Space = 0U
            },
            new InsideVerticalBorder
            {
                Val = BorderValues.None,
                Size = 0U,
                Space = 0U
            }
        );

        // The line under the header row is drawn as a bottom border on each of its cells,
        // replacing each cell's whole border set; it stays single even when the outer lines are
        // double.
        var firstRow = table.Elements<TableRow>().ElementAtOrDefault(headerRowIndex);
        if (firstRow != null)
        {
            foreach (var cell in firstRow.Elements<TableCell>())
            {
                var tcPr = cell.GetFirstChild<TableCellProperties>();
                if (tcPr == null)
                {
                    tcPr = cell.PrependChild(new TableCellProperties());
                }
                tcPr.TableCellBorders = new TableCellBorders(
                    new BottomBorder
                    {
                        Val = BorderValues.Single,
                        Size = insideH,
                        Color = "000000",
                        Space = 0U
                    }
                );
            }
        }

        tblPr.TableJustification = new TableJustification
        {
            Val = TableRowAlignmentValues.Center
        };
    }

    /// <summary>
    /// 全框线表格边框 — 内外边框细线
    /// </summary>
    private static void ApplyFullTableBorders(Table table)
    {
        var tblPr = table.GetFirstChild<TableProperties>()
            ?? table.PrependChild(new TableProperties());

        tblPr.TableBorders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new LeftBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new BottomBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new RightBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U, Color = "000000", Space = 0U },
            new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U, Color = "000000", Space = 0U }
        );

        tblPr.TableJustification = new TableJustification
        {
            Val = TableRowAlignmentValues.Center
        };
    }

    /// <summary>
    /// 简单表格边框 — 仅顶部和底部线
    /// </summary>
    private static void ApplySimpleTableBorders(Table table)
    {
        // Top and bottom 1pt lines only; unlike the three-line layout, no line is added under the
        // header row.
        var tblPr = table.GetFirstChild<TableProperties>()
            ?? table.PrependChild(new TableProperties());

        tblPr.TableBorders = new TableBorders(
            new TopBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new LeftBorder { Val = BorderValues.None, Size = 0U, Space = 0U },
            new BottomBorder { Val = BorderValues.Single, Size = 8U, Color = "000000", Space = 0U },
            new RightBorder { Val = BorderValues.None, Size = 0U, Space = 0U },
            new InsideHorizontalBorder { Val = BorderValues.None, Size = 0U, Space = 0U },
            new InsideVerticalBorder { Val = BorderValues.None, Size = 0U, Space = 0U }
        );

        tblPr.TableJustification = new TableJustification
        {
            Val = TableRowAlignmentValues.Center
        };
    }

    /// <summary>
    /// 自动参考文献编号 - 通过 OOXML abstractNum + numId 实现
    /// </summary>
    internal static int ApplyReferenceAutoNumbering(
        WordprocessingDocument doc,
        Body body,
        Dictionary<Paragraph, ParagraphAnalysis> paraMap,
        PaperFormatSpecification spec)
    {
        // Collects paragraphs mapped to ref_item whose context is References or unknown (a plain
        // ParagraphAnalysis, or no context), so a ref_item analysed in another section is left
        // alone. With none found, the numbering part is not touched.
        var refParas = new List<Paragraph>();
        foreach (var p in CollectParagraphsFromBody(body))
        {
            if (paraMap.TryGetValue(p, out var analysis) &&
                analysis.MappedStyleKey == "ref_item" &&
                (analysis as EnhancedParagraphAnalysis)?.SectionContext is null or PaperSectionContext.References)
            {
                refParas.Add(p);
            }
        }

        if (refParas.Count == 0) return 0;

        // 准备 numbering part
        var numberingPart = doc.MainDocumentPart!.NumberingDefinitionsPart;
        if (numberingPart == null)
        {
            numberingPart = doc.MainDocumentPart.AddNewPart<NumberingDefinitionsPart>();
            numberingPart.Numbering = new Numbering();
        }
        else if (numberingPart.Numbering == null)
        {
            numberingPart.Numbering = new Numbering();
        }

        // Ids start at 1000 and climb past any already in use, so existing lists keep their
        // definitions; each call adds a fresh abstractNum and num pair.
        int abstractNumId = 1000;
        while (numberingPart.Numbering.Elements<AbstractNum>().Any(a => a.AbstractNumberId?.Value == abstractNumId))
            abstractNumId++;

        int numId = 1000;
        while (numberingPart.Numbering.Elements<NumberingInstance>().Any(n => n.NumberID?.Value == numId))
            numId++;

        // 计算悬挂缩进（twips）：字符数 × 字号(pt) × 20
        double hangingChars = spec.Paragraphs.ReferencesHangingIndentChars > 0
            ? spec.Paragraphs.ReferencesHangingIndentChars
            : 2.0;
        double refFontPt = spec.GetFontByKey("ref_item")?.FontSize ?? 12;
        // With the default 2 characters and a 10.5pt ref_item font this is 2 × 10.5 × 20 = 420
        // twips; with no ref_item font the size falls back to 12pt, giving 480.
        int hangingTwips = (int)(hangingChars * refFontPt * 20.0);

        // A single level counting 1, 2, 3, shown as '[1]' followed by a space, with equal left and
        // hanging indents so wrapped lines line up under the text after the label.
        var level = new Level
        {
            LevelIndex = 0,
            StartNumberingValue = new StartNumberingValue { Val = 1 },
            NumberingFormat = new NumberingFormat { Val = NumberFormatValues.Decimal },
            LevelText = new LevelText { Val = "[%1]" },
            LevelSuffix = new LevelSuffix { Val = LevelSuffixValues.Space },
            LevelJustification = new LevelJustification { Val = LevelJustificationValues.Left },
            PreviousParagraphProperties = new PreviousParagraphProperties(
                new Indentation { Left = hangingTwips.ToString(), Hanging = hangingTwips.ToString() }
            )
        };

        var abstractNum = new AbstractNum
        {
            AbstractNumberId = abstractNumId,
            MultiLevelType = new MultiLevelType { Val = MultiLevelValues.SingleLevel }
        };
        abstractNum.AppendChild(level);

        var numbering = new NumberingInstance
        {
            NumberID = numId,
            AbstractNumId = new AbstractNumId { Val = abstractNumId }
        };

        // The schema wants all abstractNum elements before the first num, so the new definition is
        // inserted ahead of existing num elements while the new num is appended at the end.
        var firstNumInstance = numberingPart.Numbering.GetFirstChild<NumberingInstance>();
        if (firstNumInstance != null)
            firstNumInstance.InsertBeforeSelf(abstractNum);
        else
            numberingPart.Numbering.AppendChild(abstractNum);
        numberingPart.Numbering.AppendChild(numbering);

        int count = 0;
        foreach (var para in refParas)
        {
            // The typed number is removed first; otherwise it would appear after the automatic
            // label, as in '[1] [1] ...'.
            StripManualReferenceNumber(para);

            var pPr = para.ParagraphProperties ?? new ParagraphProperties();
            if (para.ParagraphProperties == null)
                para.InsertAt(pPr, 0);

            // The direct indent repeats the level's values and replaces the one phase 3 wrote; all
            // items share one numId, so numbering runs on across the whole reference list.
            pPr.Indentation = new Indentation
            {
                Left = hangingTwips.ToString(),
                Hanging = hangingTwips.ToString()
            };

            pPr.NumberingProperties = new NumberingProperties(
                new NumberingLevelReference { Val = 0 },
                new NumberingId { Val = numId }
            );

            count++;
        }

        // 保存 numbering part
        numberingPart.Numbering?.Save();

        return count;
    }

    /// <summary>
    /// 剥离参考文献条目中手动编号前缀（如 [1]、1、(1) 等）
    /// 只从段落开头的文本中移除编号和尾随空格，保留 Run 的格式
    /// </summary>
    private static void StripManualReferenceNumber(Paragraph para)
    {
        var texts = para.Descendants<Text>().ToList();
        if (texts.Count == 0) return;

        string joined = string.Concat(texts.Select(t => t.Text));
        // ManualRefPrefixRe matches, at the very start, a bracketed number such as '[12]', '(3)',
        // '（3）' or '【3】'. It also matches a number of up to three digits followed by '.', '．', '、'
        // or whitespace, plus any spaces after it. A year like '2020 ' does not match, since the
        // fourth digit breaks the pattern.
        var match = ManualRefPrefixRe.Match(joined);
        if (!match.Success || match.Length == 0) return;

        // The match length is removed across Text nodes in order. With nodes '[1' and '] Theory',
        // the match '[1] ' is 4 long: '[1' (2) is deleted and 2 more characters are cut from the
        // second node, leaving 'Theory'. Emptied runs stay; only their Text nodes go.
        int remaining = match.Length;
        foreach (var txt in texts)
        {
            if (remaining <= 0) break;
            if (txt.Text.Length <= remaining)
            {
                remaining -= txt.Text.Length;
                txt.Remove();
            }
            else
            {
                txt.Text = txt.Text.Substring(remaining);
                remaining = 0;
            }
        }

        TrimLeadingWhitespace(para);
    }

    // ================================================================
    // 公共 API — 格式校验
    // 校验字号、中文字体、对齐方式、行距；跳过封面/声明/目录保护区域
    // ================================================================
    public static List<FormatViolation> ValidateFormat(
        string docPath, PaperFormatSpecification spec,
        List<ParagraphAnalysis> mapping)
    {
        var violations = new List<FormatViolation>();
        var styleMap = spec.BuildStyleMap();

        // The file is opened read-only and never saved; a document without a body yields an empty
        // list.
        using var doc = WordprocessingDocument.Open(docPath, false);
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body == null) return violations;

        var paragraphs = CollectParagraphsFromBody(body);
        // The mapping is made on the input, and the export inserts, removes and retouches
        // paragraphs (English title, blank lines, title spacing, punctuation, reference numbers).
        // So each analysis is matched, in order, to the next paragraph whose letters and digits
        // (and image or formula) end its own; blank paragraphs can't be told apart and are skipped.
        static string Key(string text, bool media) => string.Concat(text.Where(char.IsLetterOrDigit)) + (media ? "\uFFFC" : "");
        var keys = paragraphs.Select(p => Key(string.Concat(p.Descendants<Text>().Select(t => t.Text)),
            HasAnyImage(p) || p.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any())).ToList();
        int next = 0;

        foreach (var analysis in mapping.OrderBy(a => a.ParagraphIndex))
        {
            var enhanced = analysis as EnhancedParagraphAnalysis;
            var key = Key(analysis.Text, enhanced?.HasDrawing == true || enhanced?.HasMath == true);
            // The search starts after the previous hit and takes the first paragraph whose key is
            // a suffix of the analysis key. A reference whose '[1]' was stripped still matches,
            // since '1Theory' ends with 'Theory'. An analysis with an empty key is skipped, and a
            // failed search leaves next unchanged.
            int paraIndex = key.Length == 0 ? -1 : keys.FindIndex(next, k => k.Length > 0 && key.EndsWith(k, StringComparison.Ordinal));
            if (paraIndex < 0) continue;
            next = paraIndex + 1;
            if (string.IsNullOrEmpty(analysis.MappedStyleKey)) continue;
            if (!styleMap.TryGetValue(analysis.MappedStyleKey, out var style)) continue;

            // 跳过封面/声明/目录区域 — 这些区域在格式化时被保护
            // 校验时也跳过，确保校验结果和格式化行为一致
            if (enhanced != null && IsNonFormattedRegion(enhanced.SectionContext))
            {
                continue;
            }

            var font = style.Font;
            var para = paragraphs[paraIndex];
            // Violations carry the paragraph's index in the re-collected output list and the
            // analysis text cut to 30 characters plus '...'.
            var text = analysis.Text.Length > 30
                ? analysis.Text.Substring(0, 30) + "..."
                : analysis.Text;
            // Size and font are read from the first run with visible text (in a keyword paragraph
            // the last, its content: the export sets the label run by the label rule), falling
            // back to the paragraph mark. A paragraph with neither is not reported.
            var runs = para.Descendants<Run>()
                .Where(r => r.Descendants<Text>().Any(t => !string.IsNullOrWhiteSpace(t.Text)));
            var textRun = analysis.MappedStyleKey is "keyword_content" or "keyword_content_en"
                ? runs.LastOrDefault() : runs.FirstOrDefault();

            // 校验字号
            if (font.FontSize > 0)
            {
                // Sizes are compared as half-point strings: a 10.5pt rule expects '21', and an
                // actual '24' is reported as 12pt. When neither the run nor the paragraph mark has
                // a size, nothing is reported.
                string? sizeStr = textRun?.RunProperties?.FontSize?.Val?.Value;
                if (sizeStr == null)
                    sizeStr = para.ParagraphProperties?.ParagraphMarkRunProperties
                        ?.GetFirstChild<FontSize>()?.Val?.Value;
                if (sizeStr != null)
                {
                    int expected = (int)(font.FontSize * 2);
                    if (sizeStr != expected.ToString())
                    {
                        violations.Add(new FormatViolation
                        {
                            ParagraphIndex = paraIndex,
                            Text = text,
                            RuleName = style.DisplayName,
                            Field = "字号",
                            Expected = $"{font.FontSize}pt",
                            Actual = $"{(int.Parse(sizeStr)/2.0)}pt"
                        });
                    }
                }
            }

            // 校验字体
            if (!string.IsNullOrEmpty(font.FontName))
            {
                // Only the East Asian font slot is checked, compared exactly with FontName; an
                // unset slot is not reported.
                string? fontAttr = textRun?.RunProperties?.RunFonts?.EastAsia?.Value;
                if (fontAttr == null)
                    fontAttr = para.ParagraphProperties?.ParagraphMarkRunProperties
                        ?.GetFirstChild<RunFonts>()?.EastAsia?.Value;
                if (fontAttr != null && fontAttr != font.FontName)
                {
                    violations.Add(new FormatViolation
                    {
                        ParagraphIndex = paraIndex,
                        Text = text,
                        RuleName = style.DisplayName,
                        Field = "中文字体",
                        Expected = font.FontName,
                        Actual = fontAttr
                    });
                }
            }

            // 校验对齐
            if (!string.IsNullOrEmpty(font.Alignment))
            {
                // A paragraph with no justification counts as left. The expected value is the
                // rule's alignment lower-cased and compared as written, or center for image
                // paragraphs.
                var jcAttr = para.ParagraphProperties?.Justification?.Val?.Value;
                string curr = "left";
                if (jcAttr != null)
                {
                    if (jcAttr == JustificationValues.Center) curr = "center";
                    else if (jcAttr == JustificationValues.Right) curr = "right";
                    else if (jcAttr == JustificationValues.Left) curr = "left";
                    else if (jcAttr == JustificationValues.Both) curr = "justify";
                }

                // 图片段落期望居中
                string exp = enhanced?.HasDrawing == true ? "center" : font.Alignment.ToLower();

                if (curr != exp)
                {
                    violations.Add(new FormatViolation
                    {
                        ParagraphIndex = paraIndex,
                        Text = text,
                        RuleName = style.DisplayName,
                        Field = "对齐方式",
                        Expected = exp,
                        Actual = curr
                    });
                }
            }

            // 校验行距
            if (style.LineSpacingTwips > 0)
            {
                // Differences of up to 4 twips are tolerated, and a missing or non-numeric Line is
                // not reported. For an auto rule of 1.5 lines the expected value is 360, and an
                // actual 240 is shown as '1倍'.
                var lineAttr = para.ParagraphProperties?.SpacingBetweenLines?.Line?.Value;
                if (int.TryParse(lineAttr, out int currValue) && Math.Abs(currValue - style.LineSpacingTwips) > 4)
                {
                    string expDisplay = style.LineSpacingRule == "auto"
                        ? $"{(style.LineSpacingValue):0.##}倍"
                        : $"{style.LineSpacingValue:0.#}pt";
                    string currDisplay = style.LineSpacingRule == "auto"
                        ? $"{(currValue / 240.0):0.##}倍"
                        : $"{currValue / 20.0:0.#}pt";

                    violations.Add(new FormatViolation
                    {
                        ParagraphIndex = paraIndex,
                        Text = text,
                        RuleName = style.DisplayName,
                        Field = "行距",
                        Expected = expDisplay,
                        Actual = currDisplay
                    });
                }
            }
        }

        return violations;
    }

    // ================================================================
    // 从 Body 收集段落（含表格单元格内段落）
    // ================================================================
    private static List<Paragraph> CollectParagraphsFromBody(Body body)
    {
        // Only paragraphs that are direct children of the body or of a cell in a top-level table
        // are listed, in document order; nested tables and content controls are not entered.
        // ParagraphIndex values from the mapping are used as positions in this list.
        var paras = new List<Paragraph>();
        foreach (var child in body.ChildElements)
        {
            switch (child)
            {
                case Paragraph p:
                    paras.Add(p);
                    break;
                case Table table:
                    // 表格单元格内的段落按顺序加入
                    foreach (var row in table.Elements<TableRow>())
                    {
                        foreach (var cell in row.Elements<TableCell>())
                        {
                            paras.AddRange(cell.Elements<Paragraph>());
                        }
                    }
                    break;
            }
        }
        return paras;
    }

    // ================================================================
    // 标题字间空格
    // ================================================================
    /// <summary>
    /// 把"摘要""目录""致谢""附录"等标题规范为字间带空格的形式（如"摘 要"）
    /// </summary>
    private static void NormalizeTitleSpacing(Paragraph para)
    {
        var runs = para.Elements<Run>().ToList();
        foreach (var run in runs)
        {
            var texts = run.Elements<Text>().ToList();
            foreach (var t in texts)
            {
                // 去除半角/全角空格后查表
                var content = t.Text;
                var trimmed = content.Replace(" ", "").Replace("\u3000", "");
                if (TitleSpaceMap.TryGetValue(trimmed, out var spaced))
                {
                    if (content != spaced)
                    {
                        t.Text = spaced;
                        t.Space = SpaceProcessingModeValues.Preserve;
                    }
                }
            }
        }
    }

    
    /// <summary>
    /// The prefix test ignores case; this list decides which paragraphs lose their leading spaces
    /// in ApplyStyleToParagraph.
    /// </summary>
    private static bool IsHeadingKey(string styleKey)
    {
        return styleKey.StartsWith("heading", StringComparison.OrdinalIgnoreCase) ||
               styleKey == "ref_title" || styleKey == "abstract_title_cn" ||
               styleKey == "abstract_title_en" || styleKey == "toc_title" ||
               styleKey == "acknowledgment_title" || styleKey == "appendix_title";
    }

    /// <summary>
    /// Finds the first paragraph in the English-abstract context and inspects the one before it.
    /// Text of 11 to 199 characters that doesn't start like an abstract title or contain a keyword
    /// label counts as an existing title. Otherwise a cover analysis with 6 to 99 characters of
    /// trimmed text is copied into a new bold, centred paragraph placed just before the English
    /// abstract.
    /// </summary>
    private static void EnsureEnglishTitle(Body body, Dictionary<Paragraph, ParagraphAnalysis> paraMap, PaperFormatSpecification spec)
    {
        Paragraph? abstractEnPara = null;
        int abstractEnIndex = -1;
        
        var paragraphs = CollectParagraphsFromBody(body);
        for (int i = 0; i < paragraphs.Count; i++)
        {
            if (paraMap.TryGetValue(paragraphs[i], out var a) && (a as EnhancedParagraphAnalysis)?.SectionContext == PaperSectionContext.AbstractEnglish)
            {
                abstractEnPara = paragraphs[i];
                abstractEnIndex = i;
                break;
            }
        }
        
        if (abstractEnPara == null) return;
        
        // 检查上一个段落是否已有英文标题
        bool hasEnglishTitle = false;
        if (abstractEnIndex > 0)
        {
            var prevPara = paragraphs[abstractEnIndex - 1];
            var text = string.Concat(prevPara.Descendants<Text>().Select(t => t.Text)).Trim();
            // 长度合理且不是摘要标题或关键词行，视为已有英文标题
            if (!string.IsNullOrEmpty(text) && text.Length > 10 && text.Length < 200
                && !text.StartsWith("Abstract", StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith("摘", StringComparison.OrdinalIgnoreCase)
                && !text.Contains("关键词") && !text.Contains("Key words"))
            {
                hasEnglishTitle = true;
            }
        }
        
        if (hasEnglishTitle) return;
        
        string? sourceTitle = null;
        foreach (var kvp in paraMap)
        {
            if ((kvp.Value as EnhancedParagraphAnalysis)?.SectionContext == PaperSectionContext.Cover)
            {
                var titleText = kvp.Value.Text.Trim();
                if (titleText.Length > 5 && titleText.Length < 100)
                {
                    sourceTitle = titleText;
                    break;
                }
            }
        }
        
        if (string.IsNullOrEmpty(sourceTitle)) return;
        
        // Font and size come from the AbstractTitleEn rule, size in half-points without decimals,
        // with 200 twips after; the paragraph has no analysis, so phase 3 leaves it as built.
        var font = spec.Fonts.AbstractTitleEn;
        
        var p = new Paragraph(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { After = "200" }
            ),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = (font.FontSize * 2).ToString("F0") },
                    new RunFonts { Ascii = font.FontName, HighAnsi = font.FontName, EastAsia = font.FontName }
                ),
                new Text(sourceTitle) { Space = SpaceProcessingModeValues.Preserve }
            )
        );
        
        abstractEnPara.InsertBeforeSelf(p);
    }
    
    // ================================================================
    // 目录识别与补充
    // ================================================================
    private static void EnsureTableOfContents(
        WordprocessingDocument doc,
        Body body,
        Dictionary<Paragraph, ParagraphAnalysis> paraMap,
        PaperFormatSpecification spec)
    {
        // The contents region runs from the first to the last paragraph in the TableOfContents
        // context. If none of them holds a TOC field code or a dot leader ('......', or four or
        // more dots before a trailing page number),
        // WordDocumentOperationService.InsertTableOfContents is called with the title, 3 and
        // tocStart − 1, and fields are marked for update.
        var paragraphs = CollectParagraphsFromBody(body);
        int? tocStart = null;
        int? tocEnd = null;

        // 寻找目录区域段落
        for (int i = 0; i < paragraphs.Count; i++)
        {
            if (paraMap.TryGetValue(paragraphs[i], out var a))
            {
                if ((a as EnhancedParagraphAnalysis)?.SectionContext == PaperSectionContext.TableOfContents)
                {
                    tocStart ??= i;
                    tocEnd = i;
                }
            }
        }

        if (tocStart == null)
        {
            return; // 无目录段落，跳过
        }

        // 检查是否已有 TOC 字段或手写点线
        bool hasFieldOrLeader = false;
        for (int i = tocStart.Value; i <= (tocEnd ?? tocStart.Value); i++)
        {
            if (i >= paragraphs.Count) break;
            var p = paragraphs[i];
            
            // 检查现有 TOC 字段
            if (p.Descendants<FieldCode>().Any(fc => fc.Text?.TrimStart()?.StartsWith("TOC", StringComparison.OrdinalIgnoreCase) == true))
            {
                hasFieldOrLeader = true;
                break;
            }
            
            // 检查手写点线
            string text = string.Concat(p.Descendants<Text>().Select(t => t.Text));
            if (text.Contains("......") || System.Text.RegularExpressions.Regex.IsMatch(text, @"\.{4,}\s*\d+$"))
            {
                hasFieldOrLeader = true;
                break;
            }
        }

        if (!hasFieldOrLeader)
        {
            // 插入 Word TOC 字段
            WordDocumentOperationService.InsertTableOfContents(doc, "目  录", 3, tocStart.Value - 1);
            WordDocumentOperationService.MarkUpdateFields(doc);
        }
    }

    /// <summary>
    /// Acts only when the first Text node starts with a half-width space, then strips all leading
    /// whitespace from that node, full-width spaces included, so '  摘要' becomes '摘要'. A node left
    /// empty is kept, and whitespace in the following nodes is not touched.
    /// </summary>
    private static void TrimLeadingWhitespace(Paragraph para)
    {
        // 首个文本以空格开头时删除其前导空白, 确保"摘要"等标题顶格
        var firstText = para.Descendants<Text>().FirstOrDefault();
        if (firstText != null && firstText.Text.Length > 0)
        {
            if (firstText.Text[0] == ' ')
            {
                firstText.Text = firstText.Text.TrimStart();
                if (firstText.Text.Length > 0)
                    firstText.Space = SpaceProcessingModeValues.Preserve;
            }
        }
    }
}
