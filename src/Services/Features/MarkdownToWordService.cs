/*
 * Converts Markdown text, or a Markdown file, into a .docx package built with the OpenXML SDK.
 * ExecuteAsync resolves the parameters and paths, then hands off to an initialized renderer or to
 * the static ExportMarkdownToWordAsync. The static method pre-renders Mermaid diagrams, optional
 * EMF copies of them and formulas, runs ConvertMarkdownToWord on a worker thread, and then patches
 * formulas into the saved file. ConvertMarkdownToWord resets the per-conversion fields, rewrites
 * citation anchors, parses the body, adds a reference list and an A4 section, and publishes the
 * document through a staging file. Those fields are shared with other code through the explicit
 * IMarkdownExportContext members.
 */
using AcademicPaperAssistant.Services.Agent;
using AcademicPaperAssistant.Services.Infrastructure;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Word = DocumentFormat.OpenXml.Wordprocessing;
using System.Text.RegularExpressions;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;

namespace AcademicPaperAssistant.Services.Features
{
    /// <summary>
    /// Markdown 转 Word 服务
    ///
    /// 基于 OpenXML SDK，纯代码生成 Word 文档
    /// 不需要依赖 Microsoft Word 应用程序
    /// </summary>
    public partial class MarkdownToWordService : IFeatureService, IMarkdownExportContext
    {
        /// <summary>
        /// Mermaid diagram source mapped to rendered image bytes. It is null unless the cache
        /// constructor supplied it.
        /// </summary>
        private Dictionary<string, byte[]>? _mermaidCache;
        /// <summary>
        /// EMF renderings keyed by the same Mermaid source. The static export fills this only when
        /// PreferVectorGraphics is set, and otherwise passes null.
        /// </summary>
        private Dictionary<string, byte[]>? _emfCache;
        /// <summary>
        /// Set only by the renderer constructor. ExecuteAsync uses it only while its IsInitialized
        /// is true.
        /// </summary>
        private MarkdownRenderService? _renderService;
        private ExportOptions? _currentOptions;
        /// <summary>
        /// When non-null, copies of its child elements replace the default body font and size in
        /// ApplyBodyFontToRun.
        /// </summary>
        private Word.RunProperties? _cellRunPropsOverride;
        private MainDocumentPart? _currentMainDocPart;
        private Body? _currentBody;
        private string? _currentMarkdownBasePath;

        #region IMarkdownExportContext 显式实现

        Dictionary<string, byte[]>? IMarkdownExportContext.MermaidCache => _mermaidCache;
        Dictionary<string, byte[]>? IMarkdownExportContext.EmfCache => _emfCache;
        /// <summary>
        /// These accessors suppress null with "!", so the non-nullable members hold real values
        /// only after ConvertMarkdownToWord has assigned options and the main part and body have
        /// been set through the setters.
        /// </summary>
        ExportOptions IMarkdownExportContext.CurrentOptions => _currentOptions!;
        Word.RunProperties? IMarkdownExportContext.CellRunPropsOverride { get => _cellRunPropsOverride; set => _cellRunPropsOverride = value; }
        MainDocumentPart IMarkdownExportContext.CurrentMainDocPart { get => _currentMainDocPart!; set => _currentMainDocPart = value; }
        Body IMarkdownExportContext.CurrentBody { get => _currentBody!; set => _currentBody = value; }
        string? IMarkdownExportContext.CurrentMarkdownBasePath { get => _currentMarkdownBasePath; set => _currentMarkdownBasePath = value; }

        #endregion

        #region 字段

        /// <summary>
        /// Supplies the DocProperties and picture ids in AppendDrawing, and is reset to 1 per
        /// conversion. The third image in a document gets id 3 and the name "Picture 3".
        /// </summary>
        private uint _nextImageId = 1;

        #endregion

        #region 构造函数

        public MarkdownToWordService()
        {
        }

        /// <summary>
        /// Used by the static export once the Mermaid and EMF caches have been built.
        /// </summary>
        public MarkdownToWordService(Dictionary<string, byte[]> mermaidCache, Dictionary<string, byte[]>? emfCache = null)
        {
            _mermaidCache = mermaidCache;
            _emfCache = emfCache;
        }

        public MarkdownToWordService(MarkdownRenderService renderService)
        {
            _renderService = renderService ?? throw new ArgumentNullException(nameof(renderService));
        }

        #endregion

        #region 公共方法

        /// 按本轮登记命中的编号把正文锚点画成 <sup>[N]</sup>，并收集文献表条目。
        private string ApplyDocumentCitations(string markdown, string outputPath, ExportOptions options, CitationExportReport report)
        {
            // Splits on all three line-ending styles so that the fence flags index line by line.
            // The rewritten result is rejoined with "\n", so CRLF input comes back as LF.
            var lines = markdown.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            // Lines inside code fences are left out of scanning and registration, and are never
            // rewritten.
            var inFence = FenceFlags(lines);
            var searchable = OutsideFences(lines, inFence);
            // With no anchors at all, the markdown is returned untouched and the report stays
            // empty. Anchors counts every occurrence, including repeats of one item.
            if (CitationAnchor.ScanDistinct(searchable).Count == 0) return markdown;
            report.Anchors = CitationAnchor.Scan(searchable).Count;

            string targetPath;
            // The full path serves as the artifact identity for registration. Any exception falls
            // back to the raw path, and an empty path ends in the failure branch below.
            try { targetPath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(outputPath) ? "" : outputPath); }
            catch { targetPath = outputPath ?? ""; }
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                report.Failure = "没给出输出文件路径，这份稿子的引用没有产物身份可登记";
                return markdown;
            }
            CitationRecordResult result;
            try
            {
                // Registers the fence-free text for this session, using an empty id when none is
                // set, under the "docx_export" kind.
                result = CitationRecorder.RecordArtifact(DataDirConfig.GetPath("chat.db"), options.ExportSessionId ?? "",
                    targetPath, searchable, "docx_export");
            }
            catch (Exception ex)
            {
                // When registration fails, the anchors stay in the text as they were, and no
                // superscripts or reference list are produced.
                report.Failure = $"引用登记写不进去（{ex.Message}），锚点已原样保留在正文里，没有角标和文献表";
                return markdown;
            }
            // Item id mapped to its reference number. If an item id repeats, the later entry wins.
            var ordinalByItem = new Dictionary<long, int>();
            foreach (var r in result.Resolved) ordinalByItem[r.ItemId] = r.Ordinal;
            foreach (var u in result.Unresolved) report.Unresolved.Add(u.Anchor);
            foreach (var id in result.QuoteChanged) report.QuoteChanged.Add(id);
            // Markers counts anchor occurrences whose item received a number. Two anchors to one
            // resolved item plus one unresolved anchor give Markers = 2.
            report.Markers = CitationAnchor.Scan(searchable).Count(h => ordinalByItem.ContainsKey(h.ItemId));

            // Resolved anchors become <sup>[n]</sup>, which the sup group of InlinePattern later
            // renders as a superscript run. Lines inside fences pass through as they are.
            var rewritten = string.Join("\n", lines.Select((l, i) =>
                inFence[i] ? l : CitationAnchor.Rewrite(l, h =>
                    ordinalByItem.TryGetValue(h.ItemId, out var n) ? $"<sup>[{n}]</sup>" : null)));

            // Entries are added in ascending ordinal order. An item whose target record is missing
            // goes to Unresolved with a note and gets no entry, so its number is skipped in the
            // list.
            var targets = KnowledgeBaseService.Instance.LoadReferenceTargets(ordinalByItem.Keys);
            foreach (var kv in ordinalByItem.OrderBy(kv => kv.Value))
            {
                if (!targets.TryGetValue(kv.Key, out var t))
                {
                    report.Unresolved.Add(CitationAnchor.Format(kv.Key) + "（登记后条目即消失）");
                    continue;
                }
                report.Entries.Add(CitationReferenceFormatter.FormatEntry(kv.Value, t, true));
            }
            return rewritten;
        }

        /// 文献表。没有可编号引用时这里什么都不产生。
        private void AppendReferenceSection(Body body, ExportOptions options, CitationExportReport report)
        {
            // Without entries, not even the heading is written.
            if (report.Entries.Count == 0) return;
            // The heading uses level 1 and the Heading1FontSize from the options, converted to
            // half-points.
            AddHeadingToWord(body, "参考文献", PtToHalfPt(options.Heading1FontSize), 1, options);
            foreach (var entry in report.Entries)
            {
                var para = body.AppendChild(new Paragraph());
                // Zeroes both the absolute and the character-based first-line indent on each entry
                // paragraph, overriding any first-line indent from its style.
                para.InsertAt(new ParagraphProperties(new OpenXmlElement[]
                {
                    new Indentation { FirstLine = "0", FirstLineChars = 0 },
                }), 0);
                // Preserve keeps leading and trailing spaces of the formatted entry.
                var run = para.AppendChild(new Run(new Text(entry) { Space = SpaceProcessingModeValues.Preserve }));
                ApplyBodyFontToRun(run);
            }
            // Warns only when some cited source text changed after it was quoted.
            if (report.QuoteChanged.Count > 0)
            {
                var warn = body.AppendChild(new Paragraph()).AppendChild(new Run(
                    new Text($"⚠ 有 {report.QuoteChanged.Count} 处引用所依据的原文已经变化，请核对后再提交/引用。")
                    { Space = SpaceProcessingModeValues.Preserve }));
                ApplyBodyFontToRun(warn);
            }
        }

        /// <summary>
        /// Flags every line inside a fenced block, including both fence lines. Any line starting
        /// with ``` or ~~~ after leading whitespace toggles the same state.
        /// ["a","```","x","```","b"] gives [F,T,T,T,F], and an unclosed fence flags everything to
        /// the end.
        /// </summary>
        private static bool[] FenceFlags(string[] lines)
        {
            var flags = new bool[lines.Length];
            bool open = false;
            for (int i = 0; i < lines.Length; i++)
            {
                var t = lines[i].TrimStart();
                if (t.StartsWith("```", StringComparison.Ordinal) || t.StartsWith("~~~", StringComparison.Ordinal))
                {
                    flags[i] = true;
                    open = !open;
                }
                else flags[i] = open;
            }
            return flags;
        }

        /// <summary>
        /// Joins the unflagged lines with "\n". The result is used only for anchor scanning and
        /// registration, not for output.
        /// </summary>
        private static string OutsideFences(string[] lines, bool[] inFence)
        {
            var kept = new List<string>();
            for (int i = 0; i < lines.Length; i++)
                if (!inFence[i]) kept.Add(lines[i]);
            return string.Join("\n", kept);
        }

        /// <summary>
        /// 快捷方法：直接传入 Markdown 文本和输出路径
        /// </summary>
        public static async Task<CitationExportReport> ExportMarkdownToWordAsync(string markdown, string outputPath, ExportOptions? options = null, CitationExportReport? citations = null)
        {
            options ??= new ExportOptions();
            citations ??= new CitationExportReport();

            // Runs before both export paths, so either renderer receives the same text.
            markdown = AutoWrapMathExpressions(markdown);

            // 有全局渲染器就复用；
            // 没有才临时构造
            var renderer = MarkdownRenderService.Instance;
            // An initialized global renderer performs the whole export and fills the given report.
            // The code below runs only without one.
            if (renderer.IsInitialized)
            {
                await renderer.ExportAsync(markdown, outputPath, options, citations);
                return citations;
            }

            Dictionary<string, byte[]> mermaidCache;
            try
            {
                // A Mermaid failure leaves an empty cache instead of aborting the export.
                mermaidCache = await MermaidRenderService.Instance.ExtractAndRenderAllAsync(markdown);
            }
            catch
            {
                mermaidCache = new Dictionary<string, byte[]>();
            }

            Dictionary<string, string> ommlCache;
            try
            {
                // Formulas are pre-rendered to OMML strings. On any failure the cache is empty,
                // and the replacement pass after saving is skipped.
                await NodeMathJaxFallbackService.Instance.InitializeAsync();
                ommlCache = await NodeMathJaxFallbackService.Instance.PreRenderFormulasAsync(MarkdownRenderService.ExtractFormulas(markdown));
            }
            catch
            {
                ommlCache = new Dictionary<string, string>();
            }

            // 矢量图：把每个 Mermaid 图另渲染成 SVG，再转成 EMF。
            Dictionary<string, byte[]>? emfCache = null;
            // Each diagram is converted independently, with SVG turned into EMF at 300f. A null
            // result or an exception only leaves that diagram out of the EMF cache.
            if (options.PreferVectorGraphics)
            {
                emfCache = new Dictionary<string, byte[]>();
                foreach (var (code, _) in mermaidCache)
                {
                    try
                    {
                        var svg = await MermaidRenderService.Instance.RenderSvgAsync(code);
                        if (svg != null)
                        {
                            var emf = SvgToEmfConverter.ConvertSvgToEmf(svg, 300f);
                            if (emf != null) emfCache[code] = emf;
                        }
                    }
                    catch { }
                }
            }

            var service = new MarkdownToWordService(mermaidCache, emfCache);
            // The synchronous conversion runs off the caller's thread and fills the report object
            // in place.
            await Task.Run(() => service.ConvertMarkdownToWord(markdown, outputPath, options, citations));
            // Formula replacement rewrites the already published file. Its errors are swallowed,
            // so the saved document stays as written.
            if (ommlCache.Count > 0)
            {
                try
                {
                    var replacer = new WordFormulaReplacementService(ommlCache);
                    await replacer.ReplaceFormulasInWordAsync(outputPath);
                }
                catch { }
            }
            return citations;
        }

        #endregion

        #region IFeatureService 接口实现

        public string FeatureId => "markdown_to_word";

        /// <summary>
        /// Returns Fail instead of throwing. Every exception in the body is turned into a failure
        /// result.
        /// </summary>
        public async Task<ServiceResult> ExecuteAsync(params object[] parameters)
        {
            try
            {
                string? markdownContent;
                string? outputPath;
                ExportOptions? options;

                // 单个 Dictionary<string, object> 参数
                if (parameters.Length == 1 && parameters[0] is Dictionary<string, object> paramsDict)
                {
                    // The first key yielding a non-null value wins, in this order. The value may
                    // be a file path or Markdown text, and the File.Exists checks below decide
                    // which.
                    markdownContent = GetDictStr(paramsDict, "inputPath")
                                      ?? GetDictStr(paramsDict, "filepath")
                                      ?? GetDictStr(paramsDict, "markdown")
                                      ?? GetDictStr(paramsDict, "markdownContent");

                    outputPath = GetDictStr(paramsDict, "outputPath")
                                 ?? GetDictStr(paramsDict, "output")
                                 ?? GetDictStr(paramsDict, "output_path");

                    options = paramsDict.TryGetValue("options", out var optObj) ? optObj as ExportOptions : null;
                }
                else
                {
                    // 按位置传入的独立参数
                    markdownContent = parameters.Length > 0 ? parameters[0]?.ToString() : "";
                    outputPath = parameters.Length > 1 ? parameters[1]?.ToString() : null;
                    options = parameters.Length > 2 ? parameters[2] as ExportOptions : null;
                }

                if (string.IsNullOrWhiteSpace(markdownContent))
                {
                    // The received dictionary keys are echoed to show which key names were
                    // actually passed.
                    var keys = parameters.Length == 1 && parameters[0] is Dictionary<string, object> d ? string.Join(", ", d.Keys) : "N/A";
                    return ServiceResult.Fail($"Markdown 内容不能为空（收到的参数keys: [{keys}]）");
                }

                // Missing options come from the saved export settings.
                options ??= ExportSettings.LoadSilent().ToWordExportOptions();

                // An existing .md file gets a sibling output, so notes/ch1.md becomes
                // notes/ch1.docx. Anything else goes to a generated workspace path.
                if (string.IsNullOrEmpty(outputPath))
                {
                    if (File.Exists(markdownContent) && Path.GetExtension(markdownContent).Equals(".md", StringComparison.OrdinalIgnoreCase))
                    {
                        outputPath = Path.ChangeExtension(markdownContent, ".docx");
                    }
                    else
                    {
                        outputPath = Infrastructure.TempFileManager.GetWorkspacePath("export", "docx");
                    }
                }

                if (!Path.IsPathRooted(outputPath))
                {
                    // Relative output paths are anchored at the effective workspace directory. If
                    // that fails, the path is kept as given.
                    try { outputPath = Path.GetFullPath(Path.Combine(WorkspaceService.GetEffectiveDir(), outputPath)); } catch { }
                }
                outputPath = ResolveOutputPath(outputPath);

                // A relative .md path is tried under the active project first, then under the
                // workspace root. If neither exists, the value is kept and is read as a file only
                // if it exists relative to the current directory.
                if (LooksLikeMarkdownPath(markdownContent) && !Path.IsPathRooted(markdownContent))
                {
                    var workspaceDir = WorkspaceService.GetWorkspaceDir();
                    var projectName = WorkspaceService.ActiveProjectName;
                    string? resolved = null;
                    if (!string.IsNullOrWhiteSpace(projectName))
                    {
                        var fullPath = Path.Combine(workspaceDir, projectName, markdownContent);
                        if (File.Exists(fullPath)) resolved = fullPath;
                    }
                    if (resolved == null)
                    {
                        var fallbackPath = Path.Combine(workspaceDir, markdownContent);
                        if (File.Exists(fallbackPath)) resolved = fallbackPath;
                    }
                    if (resolved != null)
                    {
                        markdownContent = resolved;
                    }
                }

                if (File.Exists(markdownContent))
                {
                    // Defaults the base path to the Markdown file's directory.
                    // ConvertMarkdownToWord uses it as the base path for the current Markdown.
                    if (options.BasePath == null)
                    {
                        try { options.BasePath = Path.GetDirectoryName(markdownContent); } catch { }
                    }
                    markdownContent = await File.ReadAllTextAsync(markdownContent);
                }

                // 优先复用全局 MarkdownRenderService
                CitationExportReport report;
                // The instance renderer is preferred. The static fallback still checks the global
                // renderer itself.
                if (_renderService?.IsInitialized == true)
                {
                    report = await _renderService.ExportAsync(markdownContent, outputPath, options);
                }
                else
                {
                    report = await ExportMarkdownToWordAsync(markdownContent, outputPath, options);
                }

                // fileSize reads the published file, so a missing output throws into the catch
                // below. lineCount is the number of "\n"-separated segments of the Markdown
                // content.
                var message = report.Note.Length > 0 ? $"转换完成｜{report.Note}" : "转换完成";
                return ServiceResult.Ok(message, new
                {
                    outputPath,
                    fileSize = new FileInfo(outputPath).Length,
                    lineCount = markdownContent.Split('\n').Length,
                    citationMarkers = report.Markers,
                    citationReferences = report.References,
                    citationUnresolved = report.Unresolved.Count,
                    citationFailure = report.Failure,
                });
            }
            catch (Exception ex)
            {
                return ServiceResult.Fail($"转换失败: {ExplainFailure(ex)}", ex);
            }
        }

        #endregion

        #region 核心转换逻辑

        /// <summary>
        /// 将 Markdown 转换为 Word 文档，返回引用登记报告。
        /// </summary>
        public CitationExportReport ConvertMarkdownToWord(
            string markdown,
            string outputPath,
            ExportOptions? options = null,
            CitationExportReport? citations = null)
        {
            // Per-conversion fields are reset first, so state from a previous run on this instance
            // does not carry over.
            options ??= new ExportOptions();
            citations ??= new CitationExportReport();
            _currentOptions = options;
            _nextImageId = 1;
            // Relative resources use options.BasePath, then the output directory, or null when
            // there is no output path.
            _currentMarkdownBasePath = options.BasePath ?? (string.IsNullOrEmpty(outputPath) ? null : Path.GetDirectoryName(outputPath));

            // 确保输出目录存在
            var dir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // 名字里带 Guid，否则并发/快速重试会踩到彼此。
            var folder = Path.GetDirectoryName(outputPath);
            // out/paper.docx stages as out/paper.partial-<32 hex digits>.docx in the same folder,
            // or in "." when the path has no folder.
            var staging = Path.Combine(
                string.IsNullOrEmpty(folder) ? "." : folder,
                Path.GetFileNameWithoutExtension(outputPath) + ".partial-" + Guid.NewGuid().ToString("N") + ".docx");

            // 先在内存里把文档写完：直接 Create(outputPath) 会在文件被打开时就截成 0 字节，
            // 若紧接着的渲染抛了异常，就会留下一个 0 字节的「假成功」。
            using var buffer = new MemoryStream();
            using (var wordDocument = WordprocessingDocument.Create(buffer, WordprocessingDocumentType.Document))
            {
            var mainPart = wordDocument.AddMainDocumentPart();
            mainPart.Document = new Document();
            var body = mainPart.Document.AppendChild(new Body());

            // 初始化文档样式(与前端 .md-markdown 预览 CSS 精确对齐)
            EnsureDocumentStyles(mainPart, options);
            SetupMathProperties(mainPart, options);

            // 把命中登记的锚点改写成 <sup>[N]</sup> 画进正文。
            markdown = ApplyDocumentCitations(markdown, outputPath, options, citations);

            // 解析 Markdown
            ParseMarkdownToWord(mainPart, body, markdown, options);

            // 仅在真有可编号引用时生成（文献表），否则不出现。
            AppendReferenceSection(body, options, citations);

            // 设置页面属性
            body.AppendChild(new SectionProperties(
                new PageSize { Width = 11906, Height = 16838 }, // A4
                new PageMargin
                {
                    Top = 1440,
                    Bottom = 1440,
                    Left = 1440,
                    Right = 1440,
                    Header = 720,
                    Footer = 720
                }
            ));

            mainPart.Document.Save();
            }
            // 出了 using 块 wordDocument 已 Dispose，缓冲区里才是完整的文档包

            File.WriteAllBytes(staging, buffer.ToArray());
            PublishStaging(staging, outputPath);
            return citations;
        }

        /// 把写好的 .docx 原子地挂到目标路径上。
        /// 暂存文件就在同一目录、同一卷上。
        private static void PublishStaging(string stagingPath, string outputPath)
        {
            // The move replaces any existing target. A failure becomes an IOException with a
            // readable reason, and the finally removes a staging file that the move left behind.
            try
            {
                File.Move(stagingPath, outputPath, overwrite: true);
            }
            catch (Exception ex)
            {
                throw new IOException(TargetBlockedReason(outputPath) ?? $"目标文件写不进去：{outputPath}", ex);
            }
            finally
            {
                TryDeleteQuietly(stagingPath);
            }
        }

        /// 目标写不进去时翻译成一句人话。
        private static string? TargetBlockedReason(string outputPath)
        {
            // Opens the target for exclusive write. Success returns null, and the caller then uses
            // the generic message. Each caught exception type maps to one message.
            try { using var probe = new FileStream(outputPath, FileMode.Open, FileAccess.Write, FileShare.None); return null; }
            catch (FileNotFoundException) { return $"目标位置写不进去（那个目录可能已经不在了）：{outputPath}"; }
            catch (IOException) { return $"目标文件正由另一进程使用，写不进去：{outputPath}"; }
            catch (UnauthorizedAccessException) { return $"没有权限写入目标位置：{outputPath}"; }
        }

        /// <summary>
        /// A value counts as a Markdown path only if it is non-blank, under 500 characters, has no
        /// line breaks, and ends in .md or .markdown, ignoring case.
        /// </summary>
        private static bool LooksLikeMarkdownPath(string value)
        {
            return !string.IsNullOrWhiteSpace(value) &&
                   value.Length < 500 &&
                   !value.Contains('\n') &&
                   !value.Contains('\r') &&
                   (value.EndsWith(".md", StringComparison.OrdinalIgnoreCase) ||
                    value.EndsWith(".markdown", StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region 行内格式与图片

        /// <summary>
        /// 正文字体：表格单元格内用 _cellRunPropsOverride，否则用导出选项的正文字体和字号。
        /// Properties the run already carries (bold, colour, ...) are kept; the result is put in
        /// schema order.
        /// </summary>
        private void ApplyBodyFontToRun(Run run)
        {
            // Outside a conversion, default options supply the font.
            var options = _currentOptions ?? new ExportOptions();
            var rPr = run.GetFirstChild<RunProperties>();
            if (rPr == null)
            {
                rPr = new RunProperties();
                run.InsertAt(rPr, 0);
            }
            // Override elements are cloned because an OpenXML element can have only one parent,
            // and the override is shared by many runs.
            var wanted = _cellRunPropsOverride?.ChildElements.Select(e => e.CloneNode(true)).ToList()
                ?? new List<OpenXmlElement>
                {
                    new RunFonts { Ascii = options.BodyFontName, HighAnsi = options.BodyFontName, EastAsia = options.BodyFontName },
                    new FontSize { Val = PtToHalfPt(options.BodyFontSize) },
                    new FontSizeComplexScript { Val = PtToHalfPt(options.BodyFontSize) },
                };
            // Only property types the run lacks are added, so an existing RunFonts or size on the
            // run wins over the body font.
            foreach (var element in wanted)
            {
                if (!rPr.ChildElements.Any(e => e.GetType() == element.GetType()))
                    rPr.AppendChild(element);
            }
            // Sorts by position in RunPropsOrder, and unlisted types go last. OrderBy is stable,
            // so ties keep their current order.
            var ordered = rPr.ChildElements
                .OrderBy(e => { int i = Array.IndexOf(RunPropsOrder, e.GetType()); return i < 0 ? RunPropsOrder.Length : i; })
                .ToList();
            rPr.RemoveAllChildren();
            foreach (var e in ordered) rPr.AppendChild(e);
        }

        /// <summary>段落文本：按行内 Markdown 格式拆成多个 Run 追加到段落。</summary>
        private void AddFormattedTextToRun(Paragraph paragraph, string text)
        {
            ProcessInlineFormat(paragraph, text);
        }

        /// <summary>
        /// Inline Markdown, earliest match first: colour spans (ProtectColorSpans markers),
        /// &lt;sub&gt;/&lt;sup&gt;, `code`, $$math$$ / $math$, ***bold italic***, **bold**, *italic*,
        /// images and [links](url). Text between matches is written plain.
        /// </summary>
        private static readonly Regex InlinePattern = new Regex(
            "\uE100(?<color>[0-9A-F]{6})\uE101(?<colored>.*?)\uE102" +
            @"|<sub\b[^>]*>(?<sub>.*?)</sub>|<sup\b[^>]*>(?<sup>.*?)</sup>" +
            @"|`(?<code>[^`]+)`" +
            @"|\$\$(?<dmath>.+?)\$\$|(?<!\$)\$(?!\$)(?<math>[^\$\n]+?)\$(?!\$)" +
            @"|\*\*\*(?<bi>.+?)\*\*\*|\*\*(?<bold>.+?)\*\*|(?<!\*)\*(?!\*)(?<italic>[^*]+?)\*(?!\*)" +
            @"|!\[(?<alt>[^\]]*)\]\((?<img>[^)]+)\)|\[(?<ltext>[^\]]+)\]\((?<lurl>[^)]+)\)",
            RegexOptions.Singleline | RegexOptions.IgnoreCase);

        /// <summary>
        /// Scans with InlinePattern, which takes matches leftmost first; at the same position the
        /// earlier alternative wins, so "***x***" is bold italic, not bold. Colour spans use
        /// private-use marker characters. IgnoreCase also lets lowercase hex match the colour, and
        /// Singleline lets spans cross newlines.
        /// </summary>
        private void ProcessInlineFormat(OpenXmlCompositeElement parent, string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            int last = 0;
            foreach (Match m in InlinePattern.Matches(text))
            {
                // Text between matches is written plain, keeping the original order.
                if (m.Index > last) OutputPlainText(parent, text.Substring(last, m.Index - last));
                last = m.Index + m.Length;

                // Dispatch follows the group that matched, and both $$ and $ go to the same
                // formula handler. A link inside a Paragraph passes its whole match on; under any
                // other parent only the link text is written.
                if (m.Groups["color"].Success) ProcessColorFormat(parent, m.Groups["color"].Value, m.Groups["colored"].Value);
                else if (m.Groups["sub"].Success) ProcessSubSupFormat(parent, m.Groups["sub"].Value, true);
                else if (m.Groups["sup"].Success) ProcessSubSupFormat(parent, m.Groups["sup"].Value, false);
                else if (m.Groups["code"].Success) ProcessCodeFormat(parent, m.Groups["code"].Value);
                else if (m.Groups["dmath"].Success) ProcessFormulaFormat(parent, m.Groups["dmath"].Value);
                else if (m.Groups["math"].Success) ProcessFormulaFormat(parent, m.Groups["math"].Value);
                else if (m.Groups["bi"].Success) ProcessBoldItalicFormat(parent, m.Groups["bi"].Value);
                else if (m.Groups["bold"].Success) ProcessBoldFormat(parent, m.Groups["bold"].Value);
                else if (m.Groups["italic"].Success) ProcessItalicFormat(parent, m.Groups["italic"].Value);
                else if (m.Groups["img"].Success) ProcessInlineImage(parent, m.Groups["alt"].Value, m.Groups["img"].Value);
                else if (parent is Paragraph para) AddLinkProcessedText(para, m.Value);
                else OutputPlainText(parent, m.Groups["ltext"].Value);
            }
            // Writes the remainder after the final match, or the whole text when nothing matched.
            if (last < text.Length) OutputPlainText(parent, text.Substring(last));
        }

        /// <summary>纯文本：段落里另起一个正文字体的 Run，Run 里直接追加文字。</summary>
        private void OutputPlainText(OpenXmlCompositeElement parent, string text)
        {
            // Inside an existing Run, text is appended with that run's formatting. Otherwise a new
            // run with the body font is created.
            if (string.IsNullOrEmpty(text)) return;
            if (parent is Run run)
            {
                AppendTextWithBreaks(run, text);
                return;
            }
            var newRun = parent.AppendChild(new Run());
            ApplyBodyFontToRun(newRun);
            AppendTextWithBreaks(newRun, text);
        }

        /// <summary>
        /// 插入位图：没给段落时在正文末尾另起一个居中段落。宽度按像素（96 DPI）换算，超过版心宽度时等比缩小。
        /// </summary>
        private void InsertImageToWord(byte[] imageBytes, string altText, Paragraph? paragraph = null)
        {
            // Pixels become EMU at 9525 per pixel (96 DPI). 800 × 600 gives 7,620,000 × 5,715,000,
            // which AppendDrawing scales to 5,486,400 × 4,114,800.
            var (contentType, _) = DetectImageType(imageBytes);
            ReadImageDimensions(imageBytes, out int width, out int height);
            AppendDrawing(imageBytes, contentType, width * 9525L, height * 9525L, altText, paragraph);
        }

        /// <summary>插入 EMF 矢量图，尺寸取 EMF 头里的 rclFrame（0.01 mm）。</summary>
        private void InsertEmfToWord(byte[] emfBytes, string altText)
        {
            // The default is 6 × 4 inches. Bytes 24–39 of the EMF header hold the frame's left,
            // top, right and bottom, and 0.01 mm equals 360 EMU, so a 15000-unit width gives
            // 5,400,000.
            long cx = 5486400, cy = 3657600;
            if (emfBytes.Length >= 40)
            {
                long w = BitConverter.ToInt32(emfBytes, 32) - BitConverter.ToInt32(emfBytes, 24);
                long h = BitConverter.ToInt32(emfBytes, 36) - BitConverter.ToInt32(emfBytes, 28);
                if (w > 0 && h > 0) { cx = w * 360; cy = h * 360; }
            }
            AppendDrawing(emfBytes, "image/x-emf", cx, cy, altText, null);
        }

        private void AppendDrawing(byte[] bytes, string contentType, long cx, long cy, string altText, Paragraph? paragraph)
        {
            // Without an assigned main part and body, nothing is inserted.
            if (_currentMainDocPart == null || _currentBody == null) return;
            const long maxWidth = 5486400; // 6 inch
            // A non-positive size falls back to 600 × 400 pixels in EMU.
            if (cx <= 0 || cy <= 0) { cx = 600 * 9525L; cy = 400 * 9525L; }
            // Scales the height by the same ratio as the width, with integer truncation.
            if (cx > maxWidth)
            {
                cy = cy * maxWidth / cx;
                cx = maxWidth;
            }

            // Every call adds a separate image part, even for identical bytes.
            var imagePart = _currentMainDocPart.AddImagePart(contentType);
            using (var stream = new MemoryStream(bytes)) imagePart.FeedData(stream);
            var relId = _currentMainDocPart.GetIdOfPart(imagePart);
            // Post-increment: this drawing takes the current value, and the next one gets the
            // value after it.
            uint id = _nextImageId++;

            // An inline picture with no text spacing and a locked aspect ratio, pointing at the
            // image part through its relationship id.
            var drawing = new Drawing(new DW.Inline(
                new DW.Extent { Cx = cx, Cy = cy },
                new DW.EffectExtent { LeftEdge = 0L, TopEdge = 0L, RightEdge = 0L, BottomEdge = 0L },
                new DW.DocProperties { Id = id, Name = $"Picture {id}", Description = altText },
                new DW.NonVisualGraphicFrameDrawingProperties(new A.GraphicFrameLocks { NoChangeAspect = true }),
                new A.Graphic(new A.GraphicData(
                    new PIC.Picture(
                        new PIC.NonVisualPictureProperties(
                            new PIC.NonVisualDrawingProperties { Id = id, Name = $"image{id}" },
                            new PIC.NonVisualPictureDrawingProperties()),
                        new PIC.BlipFill(
                            new A.Blip { Embed = relId },
                            new A.Stretch(new A.FillRectangle())),
                        new PIC.ShapeProperties(
                            new A.Transform2D(new A.Offset { X = 0L, Y = 0L }, new A.Extents { Cx = cx, Cy = cy }),
                            new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle })))
                { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))
            {
                DistanceFromTop = 0U, DistanceFromBottom = 0U, DistanceFromLeft = 0U, DistanceFromRight = 0U
            });

            // Without a target paragraph, a new centred paragraph is appended at the end of the
            // body.
            if (paragraph == null)
            {
                paragraph = _currentBody.AppendChild(new Paragraph(
                    new ParagraphProperties(new Justification { Val = JustificationValues.Center })));
            }
            paragraph.AppendChild(new Run(drawing));
        }

        #endregion
    }
}
